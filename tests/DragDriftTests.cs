/*
 * Tests the drag race and the drift run by sending keyboard commands and matching the text that
 * the show command prints. The drag tests stage the car with Stage, read the amber lamps, run the
 * quarter mile while upshifting and keeping the lane, and check that a false start is flagged,
 * that Retry resets the car, and that a missing vehicle is reported. The drift tests score a
 * shortened run and check that the best score reappears in a second session on the same data
 * directory, and that a missing vehicle stops the run. Player and Drag search the scene again on
 * every access.
 */
using System.Linq;
using System.Text.RegularExpressions;
using QualeVo.DrivingSandbox.DragRacing;
using QualeVo.DrivingSandbox.Drift;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    /// <summary>The drag race and the drift run, driven from the keyboard.</summary>
    public class DragDriftTests
    {
        /// <summary>
        /// Both properties search again on each use, so they return whatever objects exist at that
        /// moment.
        /// </summary>
        static RCCP_CarController Player => Object.FindFirstObjectByType<RCCP_CarController>();
        static DragRaceChallenge Drag => Object.FindFirstObjectByType<DragRaceChallenge>();

        // From the spawn behind lane A's box: creep forward on the arming tap, coast with the clutch in and feather the
        // brake until the tree counts down; stopFirst brakes to a standstill in the box instead.
        static string Stage(Session session, bool stopFirst)
        {
            session.Run("wait 0.5", "press Space", "hold W", "wait 0.3", "release W", "hold V");
            // When stopFirst is set, the car coasts for 3.2 s, brakes for 0.6 s, releases both
            // keys and returns the show text.
            if (stopFirst) return session.Run("wait 3.2", "hold S", "wait 0.6", "release S", "release V", "show");
            while (Player.Rigid.position.z < -0.35f) session.Run("wait 0.02");
            // The loop runs for at most 100 steps of 0.02 s, which is 2 s. Each step taps the
            // brake when the speed is above 0.44 m/s, and otherwise sends wait 0 so that every
            // step still sends two commands.
            for (int i = 0; i < 100 && Drag.State != DragRaceState.Countdown; i++)
                session.Run(Player.Rigid.linearVelocity.magnitude > 0.44f ? "press S" : "wait 0", "wait 0.02");
            return session.Run("release V", "show");
        }

        [Fact]
        public void CleanStartRunsTheQuarterMileWithUpshifts()
        {
            using var session = new Session("drag", MenuTests.TempData());
            // The doubled backslash matches the literal \n in the show output, so these strings
            // span HUD lines.
            Assert.Contains("HUD/Status: READY\\nTAP SPACE TO START THE LIGHTS", session.Run("wait 0.5", "show"));
            Assert.Contains("HUD/Status: STAGED\\nGREEN IN", Stage(session, true));
            session.Run("wait 1.2");
            // Reads the private amber lamp renderers of the first lights found. At this point the
            // first two must show the amber material and the third the off material.
            var lamps = Build.Get<Renderer[]>(Object.FindObjectsByType<DragRaceLights>(FindObjectsSortMode.InstanceID)[0], "amberLights");
            Assert.Equal(new[] { "Lamp Amber", "Lamp Amber", "Lamp Off" }, lamps.Select(l => l.sharedMaterial.name));

            session.Run("wait 2", "hold W");
            int shifts = 0;
            string shown = "";
            // The loop polls for up to 240 × 0.1 s, which is 24 s, until the status reads
            // FINISHED.
            for (int i = 0; i < 240 && !shown.Contains("FINISHED"); i++)
            {
                shown = session.Run("wait 0.1", "show");
                if (shown.Contains("SHIFT UP")) { session.Run("press LeftShift"); shifts++; }
                // Without the assists the launch may yaw the car a little: the driver keeps it in its lane.
                float drift = Player.transform.position.x + 0.5f * Mathf.DeltaAngle(0f, Player.transform.eulerAngles.y);
                if (Mathf.Abs(drift) > 0.1f) session.Run(drift > 0f ? "press A" : "press D");
            }
            Assert.True(shifts >= 2, shown);
            // Accepts an elapsed time from 10.000 to 19.999 s and a trap speed from 100.0 to 199.9
            // km/h.
            Assert.Matches(@"FINISHED  \|  SELECT RETRY</color>\\n1\d\.\d{3} s  \|  1\d\d\.\d km/h", shown);
            Assert.Contains("HUD/Task Banner/Title: TASK COMPLETE", shown);

            // A Retry of the moving car leaves it standing at the spawn, and the next attempt stages as a fresh one.
            string retried = session.Run("release W", "wait 3", "click Retry", "wait 2", "show");
            Assert.Contains("HUD/Status: READY", retried);
            // The car must be standing at x = 0 and z between −4 and −5 at 0 km/h.
            Assert.Matches(@"Car: pos \(0\.00, 0\.\d\d, -4\.\d\d\) speed 0\.0 km/h", retried);
            Assert.Contains("HUD/Status: STAGED\\nGREEN IN", Stage(session, true));
        }

        [Fact]
        public void RollingOverTheLineBeforeGreenIsAFalseStart()
        {
            using var session = new Session("drag", MenuTests.TempData());
            // Without the stop, the feathered creep keeps rolling after staging and crosses the
            // line before green.
            Assert.Contains("HUD/Status: STAGED", Stage(session, false));
            string shown = session.Run("wait 2", "show");
            Assert.Contains("HUD/Status: <color=#F07878>FALSE START</color>\\nSELECT RETRY", shown);
            Assert.Contains("HUD/Task Banner/Detail: False start. Select Retry.", shown);
        }
    
        [Fact]
        public void DragRaceWithoutItsVehicleWarnsOnceAndStaysIdle()
        {
            using var session = new Session("drag", MenuTests.TempData());
            Build.Set(Drag, "vehicle", null);
            string shown = session.Run("wait 0.5", "press Space", "wait 1", "show");
            // Exactly one warning is expected, even though Space was pressed and a second of play
            // has passed.
            Assert.Single(Regex.Matches(shown, "warning: Drag Race Challenge on 'Drag Race': Vehicle is not assigned"));
            Assert.Contains("HUD/Status: SETUP NEEDED\\nASSIGN VEHICLE AND START LINE", shown);
            Assert.Equal(DragRaceState.Staging, Drag.State);
        }

        [Fact]
        public void DriftRunScoresWithCombosAndKeepsItsBest()
        {
            string data = MenuTests.TempData();
            string best;
            using (var session = new Session("drift", data))
            {
                var challenge = Object.FindFirstObjectByType<DriftChallenge>();
                // The run length is cut to 9 s. The 0.5 s wait, 4 s, 0.3 s and then 3 s plus 3 s
                // put the final show about 10.3 s after the start, past the end of the run.
                Build.Set(Build.Get<DriftSettings>(challenge, "settings"), "duration", 9f);
                // Four seconds of throttle, then steering left with a 0.3 s handbrake tap, is what
                // starts the slide.
                session.Run("wait 0.5", "click \"Start Run\"", "hold W", "wait 4", "hold A", "hold Space", "wait 0.3", "release Space");
                string sliding = session.Run("wait 3", "show");
                // The leading [1-9] rules out 0 points, so scoring has started with a ×1.25 combo.
                Assert.Matches(@"HUD/Readout: [1-9]\d* PTS   ×1\.25", sliding);
                Assert.Contains("HUD/Guidance: Drift scoring.", sliding);
                string done = session.Run("wait 3", "show");
                Match score = Regex.Match(done, @"HUD/Result/Best: (\d+)");
                Assert.True(score.Success, done);
                best = score.Groups[1].Value;
                Assert.Contains("HUD/Result/Title: NEW PERSONAL BEST", done);
                Assert.Contains("HUD/Result/Score: " + best, done);
                Assert.Contains("HUD/Task Banner/Title: TASK COMPLETE", done);
                Assert.Contains("HUD/Start Run/Text: Retry", done);
            }
            // A new session on the same data directory must show the saved best on the HUD before
            // any run.
            using (var session = new Session("drift", data))
                Assert.Contains("HUD/Best: BEST  " + best + " PTS", session.Run("wait 0.5", "show"));
        }

        [Fact]
        public void DriftRunWithoutItsVehicleWarnsAndDoesNotStart()
        {
            using var session = new Session("drift", MenuTests.TempData());
            var challenge = Object.FindFirstObjectByType<DriftChallenge>();
            Build.Set(challenge, "vehicle", null);
            string shown = session.Run("wait 0.5", "click \"Start Run\"", "wait 2", "show");
            Assert.Single(Regex.Matches(shown, "warning: Drift Challenge on 'Drift Challenge': Vehicle is not assigned"));
            Assert.False(challenge.IsRunning);
            Assert.Contains("HUD/Readout: 0 PTS   ×1   60s", shown);
        }
    }
}
