/*
 * Tests the crash camera in the track scene by driving the player car into spawned walls. A hard
 * hit must start a crash shot that slows time to 0.25 with a 0.005 s physics step and puts the
 * player camera in crash mode. When the shot ends, time returns to 1 with a 0.02 s step and the
 * third-person camera. A second test checks that a light hit starts nothing, then calls
 * EvaluateImpact directly to test the threshold and the retrigger cooldown. A third runs the
 * scene's probe and reads the one report it writes under the session's data directory.
 */
using System;
using System.IO;
using System.Linq;
using QualeVo;
using QualeVo.Host;
using UnityEngine;
using Xunit;

namespace QualeVo.Tests
{
    // Left out of the test build (Tests.csproj) while RCCP_CrashCamera is left out of the project's build.
    public class CrashCameraTests
    {
        /// <summary>
        /// Each call yields a new directory under the temp folder, named by a GUID in 32-digit
        /// form, so no two sessions share saved data or probe reports.
        /// </summary>
        static string DataPath() => Path.Combine(Path.GetTempPath(), "qualevo-tests", Guid.NewGuid().ToString("N"));

        [Fact]
        public void HardCrashIntoTheWallSlowsTimeForTheCrashShotUntilItEnds()
        {
            using var session = new Session("track", DataPath());
            RCCP_Camera camera = RCCP_SceneManager.Instance.activePlayerCamera;
            RCCP_CrashCamera crash = RCCP_CrashCamera.Instance;
            session.Run("call Spawner Spawn wall", "wait 1", "hold W");
            while (!crash.InSequence && Time.unscaledTime < 12f) session.Run("wait 0.02");
            Assert.True(crash.InSequence, "no crash shot; last speed loss " + crash.LastDeltaV);
            Assert.True(crash.LastDeltaV >= crash.minimumDeltaV);
            Assert.Equal(0.25f, Time.timeScale);
            // The step is 0.02 × 0.25, so physics runs 0.25 / 0.005 = 50 steps per real second,
            // the same rate as 1 / 0.02 at normal speed.
            Assert.Equal(0.005f, Time.fixedDeltaTime, 6);
            Assert.Equal(RCCP_Camera.CameraMode.CRASH, camera.cameraMode);
            session.Run("release W", "wait 0.5");
            // Half a second into the shot, the rendering camera must sit within 0.6 m of the crash
            // camera's own transform and use its crash field of view, compared to one decimal.
            Assert.True(Vector3.Distance(camera.actualCamera.transform.position, crash.transform.position) < 0.6f);
            Assert.Equal(crash.crashFOV, camera.actualCamera.fieldOfView, 1);

            session.Run("wait 3.5");
            Assert.False(crash.InSequence);
            // The body settles after the hit, which ends the shot once its minimum time has passed.
            Assert.Equal("settled", crash.LastExitReason);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(0.02f, Time.fixedDeltaTime);
            Assert.Equal(RCCP_Camera.CameraMode.TPS, camera.cameraMode);
        }

        [Fact]
        public void LightHitStartsNoShotAndAShotWaitsOutTheCooldown()
        {
            using var session = new Session("track", DataPath());
            RCCP_CrashCamera crash = RCCP_CrashCamera.Instance;
            session.Run("call Spawner Spawn nearwall", "wait 1", "hold W", "wait 3", "release W");
            // The near-wall spawn gives a hit that does register a speed loss above 1, but one
            // still under the threshold.
            Assert.True(crash.LastDeltaV > 1f && crash.LastDeltaV < crash.minimumDeltaV, crash.LastDeltaV.ToString());
            Assert.False(crash.InSequence);
            Assert.Equal(1f, Time.timeScale);

            RCCP_CarController car = RCCP_SceneManager.Instance.activePlayerVehicle;
            Vector3 point = car.transform.position + car.transform.forward * 2.2f + Vector3.up * 0.8f;
            // Mass × minimum × 1.5 is an impulse that, divided back by mass, means a speed change
            // half again above the threshold. For example, 1000 kg and a 4 m/s minimum give 6000.
            float strong = car.Rigid.mass * crash.minimumDeltaV * 1.5f;
            Assert.True(crash.EvaluateImpact(car, strong, point, -car.transform.forward));
            // Ending the shot at once does not clear the cooldown, so the same strong impact is
            // refused straight after.
            crash.EndSequenceImmediate();
            Assert.False(crash.EvaluateImpact(car, strong, point, -car.transform.forward));
            // Formatted with the invariant culture so that the decimal point in the command does
            // not depend on the machine's locale.
            session.Run("wait " + crash.retriggerCooldown.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Assert.True(crash.EvaluateImpact(car, strong, point, -car.transform.forward));
        }

        [Fact]
        public void CrashCameraProbeWritesItsNamedChecks()
        {
            string data = DataPath();
            using var session = new Session("track", data);
            string log = session.Run("wait 1", "call CrashProbe RunAll", "wait 60");
            Assert.Contains("RCCP_CrashCamProbe: DONE", log);
            // Single requires exactly one file in the probe's folder, which the fresh data path
            // guarantees.
            string report = File.ReadAllText(Directory.GetFiles(Path.Combine(data, "RCCP_CrashCamProbe")).Single());
            // Each check must appear as a JSON name field prefixed with crashcam-, and no entry
            // may be named setup.
            foreach (string check in new[] { "enters-crash-mode", "slows-time", "restores-timescale", "ignores-scrape", "triggers-above-threshold", "cooldown-blocks-retrigger", "facade-trigger-works", "shot-moves", "exits-on-duration", "cancel-on-input", "photomode-during-sequence-restores-timescale" })
                Assert.Contains("\"name\": \"crashcam-" + check + "\"", report);
            Assert.DoesNotContain("\"setup\"", report);
        }
    }
}
