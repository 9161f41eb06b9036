/*
 * Drives the minibus route with timed key presses and reads the HUD status line to check its flow.
 * The bus stops in a bay, boards passengers with control taken away, then shows the next stop, and
 * the route completes after two stops. Other tests check that braking hard lowers comfort, that
 * boarding lasts until the passengers are seated and the rear door is locked, and that a route
 * with no stops stays unavailable. The stopping points depend on the bus's physics, so retuning
 * the vehicle can move the bus out of a bay.
 */
using System.Text.RegularExpressions;
using QualeVo.DrivingSandbox.MinibusRoute;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The minibus route: bays, boarding with the rear doors and passengers, comfort.</summary>
    public class MinibusTests
    {
        // Full throttle for 2 s, a coast and a second of braking stop the bus inside the first bay; from there the same
        // with a longer coast stop it inside the second.
        static readonly string[] ToFirstBay = { "wait 1", "hold W", "wait 2", "release W", "wait 3.5", "hold S", "wait 1", "release S" };
        /// <summary>
        /// Unlike the first drive, this one starts with no settling wait, because the bus is
        /// already standing in the first bay.
        /// </summary>
        static readonly string[] ToSecondBay = { "hold W", "wait 2", "release W", "wait 10.5", "hold S", "wait 1", "release S" };

        /// <summary>
        /// Takes the text after "HUD/Status: " up to the end of that line. Multi-line statuses come
        /// through as a literal backslash-n, as the verbatim strings below show. A missing line
        /// gives an empty string.
        /// </summary>
        static string Status(string shown) => Regex.Match(shown, @"HUD/Status: (.*)").Groups[1].Value;

        /// <summary>
        /// int.Parse throws a FormatException when the text has no COMFORT figure, so a missing
        /// readout fails the test loudly.
        /// </summary>
        static int Comfort(string shown) => int.Parse(Regex.Match(shown, @"COMFORT (\d+)").Groups[1].Value);

        /// <summary>
        /// Looks the bus up by name on every access, so each read sees the current scene's object.
        /// </summary>
        static RCCP_CarController Bus => GameObject.Find("Minibus").GetComponent<RCCP_CarController>();

        [Fact]
        public void RouteServesBothStopsAndCompletes()
        {
            using var session = new Session("minibus", MenuTests.TempData());
            Assert.StartsWith("NEXT STOP  Market Square", Status(session.Run("wait 0.5", "show")));

            session.Run(ToFirstBay);
            string boarding = Status(session.Run("wait 0.5", "show"));
            Assert.StartsWith("BOARDING", boarding);
            // Control is taken away from the driver while passengers board.
            Assert.False(Bus.canControl);

            string next = Status(session.Run("wait 7", "show"));
            // The comfort figure is read from the same text, so this exact match checks only the
            // layout, the stop counter and the three riders.
            Assert.Equal(@"NEXT STOP  Harbour\nSTOPS 1/2   RIDERS 3   COMFORT " + Comfort(next), next);
            Assert.True(Bus.canControl);

            session.Run(ToSecondBay);
            string done = session.Run("wait 12", "show");
            Assert.Contains(@"ROUTE COMPLETE  -  SELECT RETRY</color>\nSTOPS 2/2   RIDERS 5", Status(done));
            Assert.Contains("HUD/Task Banner/Title: TASK COMPLETE", done);
            Assert.True(Bus.canControl);
        }

        [Fact]
        public void HarshBrakingLowersComfort()
        {
            // Each call drives in a fresh session on its own data folder, so the two comfort
            // readings don't affect each other.
            int ComfortAfter(string stop)
            {
                using var session = new Session("minibus", MenuTests.TempData());
                return Comfort(session.Run("wait 1", "hold W", "wait 2", "release W", stop, "wait 1.5", "release S", "wait 1", "show"));
            }
            // "wait 0" does nothing and keeps both command lists the same length, so the only
            // difference is the brake held for 1.5 s.
            int coasting = ComfortAfter("wait 0");
            int braking = ComfortAfter("hold S");
            Assert.True(braking < coasting - 5, $"braking {braking}, coasting {coasting}");
        }

        [Fact]
        public void BoardingHoldsTheStopUntilThePassengersSitAndTheDoorsLatch()
        {
            using var session = new Session("minibus", MenuTests.TempData());
            var challenge = Object.FindFirstObjectByType<MinibusRouteChallenge>();
            var door = Bus.transform.Find("Door_Rear_L").GetComponent<ConfigurableJoint>();
            session.Run(ToFirstBay);
            // Three boarders after nobody got off: the doors open 0.6 s, two 0.9 s intervals, a 2.5 s walk and a
            // 0.8 s step, then 1.15 s of closing; far past the route's plain 2 s.
            Assert.Equal(6.85f, challenge.DwellDuration, 3);

            // Partway through the dwell the door joint is still Limited, so the door can swing,
            // and the last boarder is still more than 2.5 m behind the bus.
            Assert.StartsWith("BOARDING  3.", Status(session.Run("wait 3", "show")));
            Assert.Equal(ConfigurableJointMotion.Limited, door.angularXMotion);
            Assert.True(GameObject.Find("Stop 1 Passenger 3").transform.position.z < Bus.transform.position.z - 2.5f, "the last boarder is still behind the bus");

            // A further 4.5 s brings the total to 7.5 s after the drive, past the 6.85 s dwell, so
            // the stop is counted and the door locks.
            session.Run("wait 4.5");
            Assert.Equal(1, challenge.StopsServed);
            Assert.Equal(ConfigurableJointMotion.Locked, door.angularXMotion);
            // The seat check is made in the bus's local space, so it holds wherever the bus
            // stands, with a tolerance of 1 cm.
            Vector3 seat = Bus.transform.InverseTransformPoint(GameObject.Find("Stop 1 Passenger 3").transform.position);
            Assert.True(Vector3.Distance(new Vector3(0f, -0.133f, -1.54f), seat) < 0.01f, "seated: " + seat);
        }

        [Fact]
        public void EmptyStopListWarnsAndStaysUnavailable()
        {
            using var session = new Session("minibus", MenuTests.TempData());
            var go = new GameObject("Empty Route");
            // The object stays inactive until the vehicle is assigned, because Unity runs a
            // component's Awake and OnEnable only once its object becomes active.
            go.SetActive(false);
            var challenge = go.AddComponent<MinibusRouteChallenge>();
            Build.Set(challenge, "vehicle", Bus);
            go.SetActive(true);
            session.Run("wait 1");
            Assert.Contains("warning: Minibus Route Challenge on 'Empty Route': Stops is empty.", session.Output);
            Assert.Equal(MinibusRouteState.Unavailable, challenge.State);
        }
    }
}
