/*
 * Drives the player car on the track with keyboard commands and checks the speed, gear and rpm
 * that Car parses from the show output. The tests cover throttle and upshifts, braking into
 * reverse, steering, and the handbrake against coasting. They also check that a throttle rebind
 * saved in one session drives the next one sharing its data directory, that malformed saved rebind
 * text is refused, that a shift cannot start during a shift, and that forced neutral holds the
 * car. Each test opens its own session, and Player reads the scene manager's active vehicle.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using QualeVo.Host;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The player car driven from the keyboard through the drivetrain, on the track.</summary>
    public class DrivingTests
    {
        // speed, gear, rpm of the shown car.
        static (float speed, string gear, float rpm) Car(string shown)
        {
            // Captures a signed speed, a gear token such as a number, R or N, and the rpm, all
            // parsed with the invariant culture. When the text does not match, the assertion fails
            // with the full text.
            Match m = Regex.Match(shown, @"Car: pos \(\S+, \S+, \S+\) speed (-?[\d.]+) km/h gear (\S+) rpm ([\d.]+)");
            Assert.True(m.Success, shown);
            return (float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), m.Groups[2].Value, float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
        }

        static RCCP_CarController Player => RCCP_SceneManager.Instance.activePlayerVehicle;

        [Fact]
        public void ThrottleAcceleratesAndShiftsUp()
        {
            using var session = new Session("track", MenuTests.TempData());
            var car = Car(session.Run("wait 1", "hold W", "wait 6", "show"));
            Assert.True(car.speed > 40f, car.ToString());
            Assert.True(int.TryParse(car.gear, out int gear) && gear >= 2, car.ToString());
            Assert.InRange(car.rpm, Player.Engine.minEngineRPM, Player.Engine.maxEngineRPM);
        }

        [Fact]
        public void BrakeStopsTheCarThenReverses()
        {
            using var session = new Session("track", MenuTests.TempData());
            // Four seconds of throttle and three of braking must bring the car to under 3 km/h.
            // Three more seconds on S must put it in R at below −5 km/h.
            var stopped = Car(session.Run("wait 1", "hold W", "wait 4", "release W", "hold S", "wait 3", "show"));
            Assert.True(Mathf.Abs(stopped.speed) < 3f, stopped.ToString());
            var backwards = Car(session.Run("wait 3", "show"));
            Assert.Equal("R", backwards.gear);
            Assert.True(backwards.speed < -5f, backwards.ToString());
        }

        [Fact]
        public void SteeringLeftTurnsTheCarLeft()
        {
            using var session = new Session("track", MenuTests.TempData());
            session.Run("wait 1", "hold W", "hold A", "wait 2");
            float heading = Player.transform.eulerAngles.y;
            // Euler y runs from 0 to 360, so a left turn from heading 0 reads as 360 minus the
            // turn. The range accepts a left turn of 20 to 180 degrees.
            Assert.InRange(heading, 180f, 340f);
            Assert.True(Player.transform.position.x < -1f, Player.transform.position.ToString());
        }

        [Fact]
        public void HandbrakeLocksTheRearWheelsAndStopsSoonerThanCoasting()
        {
            // Each call opens its own session so that both runs start from the same state. rearRpm
            // adds the absolute rpm of the two wheels on the differential's axle.
            float SpeedAfter(bool handbrake, out float rearRpm)
            {
                using var session = new Session("track", MenuTests.TempData());
                // wait 0 stands in for the handbrake so that both runs send the same sequence of
                // commands.
                session.Run("wait 1", "hold W", "wait 3", "release W", handbrake ? "hold Space" : "wait 0", "wait 1");
                rearRpm = Mathf.Abs(Player.Differential.Axle.leftWheelCollider.Rpm) + Mathf.Abs(Player.Differential.Axle.rightWheelCollider.Rpm);
                return Car(session.Run("show")).speed;
            }

            float coasting = SpeedAfter(false, out _);
            float braked = SpeedAfter(true, out float locked);
            // The braked car must still be moving faster than 5 km/h while its wheels turn under 1
            // rpm combined, which means they are locked and sliding, and it must be at least 10
            // km/h slower than the coasting car.
            Assert.True(braked > 5f && locked < 1f, braked + " km/h, rear " + locked + " rpm");
            Assert.True(braked < coasting - 10f, braked + " vs " + coasting);
        }

        [Fact]
        public void RebindSavedUnderTheKeyDrivesAtTheNextStart()
        {
            string data = MenuTests.TempData();
            using (new Session("track", data))
            {
                InputAction throttle = RCCP_InputActions.Instance.inputActions.FindAction("Vehicle/Throttle");
                // Overrides binding 0 of the throttle action to T and saves it before the first
                // session is disposed.
                throttle.ApplyBindingOverride(0, "<Keyboard>/t");
                RCCP_RebindSaveLoad.Save();
            }

            using var session = new Session("track", data);
            // After the reload, W must no longer move the car and T must drive it above 10 km/h.
            Assert.True(Car(session.Run("wait 1", "hold W", "wait 2", "show")).speed < 1f);
            Assert.True(Car(session.Run("release W", "hold T", "wait 2", "show")).speed > 10f);
        }

        [Fact]
        public void MalformedRebindTextIsRefusedAndTheDefaultsDrive()
        {
            string data = MenuTests.TempData();
            using (new Session("track", data))
                PlayerPrefs.SetString("RCCP_Rebinds", "{\"bindings\":[{\"id\":\"not a guid\",\"path\":\"<Keyboard>/t\"}]}");

            using var session = new Session("track", data);
            // The entry's id is not a GUID, so no override to T may be applied, and W still
            // drives.
            Assert.DoesNotContain("<Keyboard>/t", RCCP_InputActions.Instance.inputActions.SaveBindingOverridesAsJson());
            Assert.True(Car(session.Run("wait 1", "hold W", "wait 2", "show")).speed > 10f);
        }

        [Fact]
        public void NoShiftStartsWhileTheGearboxShifts()
        {
            using var session = new Session("track", MenuTests.TempData());
            RCCP_Gearbox gearbox = Player.Gearbox;
            session.Run("wait 1", "hold W");
            // Waits up to 500 × 0.02 s, which is 10 s, for the first automatic shift to begin.
            for (int i = 0; i < 500 && !gearbox.shiftingNow; i++)
                session.Run("wait 0.02");

            Assert.True(gearbox.shiftingNow);
            Assert.Equal(1, gearbox.TargetGear);
            // A request for fourth gear during the shift is ignored, so the target gear stays at
            // 1.
            gearbox.ShiftToGear(4);
            Assert.Equal(1, gearbox.TargetGear);
            // No drive while shifting: the clutch is open.
            Assert.Equal(1f, Player.Clutch.clutchInput);
            // After shiftingTime the shift has finished, and first gear is the current gear.
            session.Run("wait " + gearbox.shiftingTime.ToString(CultureInfo.InvariantCulture));
            Assert.False(gearbox.shiftingNow);
            Assert.Equal(1, gearbox.currentGear);
        }

        [Fact]
        public void ForcedNeutralHoldsTheCarWhileTheEngineRevs()
        {
            using var session = new Session("track", MenuTests.TempData());
            // Set before the first wait, so the gearbox holds neutral under full throttle. The car
            // must stay under 1 km/h while the engine revs past 5000 rpm.
            Player.Gearbox.forceToNGear = true;
            var car = Car(session.Run("wait 1", "hold W", "wait 3", "show"));
            Assert.Equal("N", car.gear);
            Assert.True(Mathf.Abs(car.speed) < 1f && car.rpm > 5000f, car.ToString());
        }
    }
}
