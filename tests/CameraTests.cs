/*
 * Each test opens a Session on the "track" scene with a fresh data folder and drives it with
 * script commands such as "wait", "press" and "call". It then reads the scene objects directly to
 * check the player camera's position and mode cycle, a probe's written report, photo mode's hold
 * on time and audio, and how the shot scorer picks a viewpoint.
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
    public class CameraTests
    {
        /// <summary>
        /// Each call gives a new folder, so reports written by one session never show up in
        /// another; the probe test depends on its folder holding exactly one report.
        /// </summary>
        static string DataPath() => Path.Combine(Path.GetTempPath(), "qualevo-tests", Guid.NewGuid().ToString("N"));

        static RCCP_Camera Camera() => UnityEngine.Object.FindFirstObjectByType<RCCP_Camera>();

        static RCCP_CarController Car() => RCCP_SceneManager.Instance.activePlayerVehicle;

        [Fact]
        public void CameraFollowsBehindAndItsModesCycleWithThePivotSettled()
        {
            using var session = new Session("track", DataPath());
            session.Run("wait 2");
            RCCP_Camera camera = Camera();
            Assert.Same(camera, RCCP_SceneManager.Instance.activePlayerCamera);
            Assert.Same(Car(), camera.cameraTarget.playerVehicle);
            Vector3 local = Car().transform.InverseTransformPoint(camera.actualCamera.transform.position);
            // The camera is taken into the car's local space, so z < -4 means behind, y > 1.5
            // means above, and |x| < 0.5 means roughly centred, whichever way the car faces.
            Assert.True(local.z < -4f && local.y > 1.5f && Mathf.Abs(local.x) < 0.5f, local.ToString());

            // Starting in TPS, each press of C must give the next mode in this list, and five
            // presses bring the camera back to TPS. The steps after the loop rely on that.
            foreach (RCCP_Camera.CameraMode mode in new[] { RCCP_Camera.CameraMode.FPS, RCCP_Camera.CameraMode.WHEEL, RCCP_Camera.CameraMode.TOP, RCCP_Camera.CameraMode.CINEMATIC, RCCP_Camera.CameraMode.TPS })
            {
                session.Run("press C", "wait 1");
                Assert.Equal(mode, camera.cameraMode);
                // After one second the pivot must have settled at its base: the origin in every
                // mode except TOP, where the base is pulled back on z by topCameraDistance.
                Vector3 expected = mode == RCCP_Camera.CameraMode.TOP ? new Vector3(0f, 0f, -camera.topCameraDistance) : Vector3.zero;
                Assert.True(Vector3.Distance(camera.pivot.transform.localPosition, expected) < 0.01f, mode + " " + camera.pivot.transform.localPosition);
            }
            Vector3 hood = camera.cameraTarget.HoodCamera.transform.position;
            // From TPS one more press reaches FPS, where the camera must sit within 0.05 of the
            // hood camera point after only 0.1 s.
            session.Run("press C", "wait 0.1");
            Assert.True(Vector3.Distance(camera.actualCamera.transform.position, hood) < 0.05f);

            // A shake moves the pivot off its base, and the spring brings it back.
            session.Run("call \"Main Camera\" ChangeCamera TPS", "call \"Main Camera\" TriggerCollisionShake 1", "wait 0.1");
            Assert.True(camera.pivot.transform.localPosition.magnitude > 0.01f);
            session.Run("wait 3");
            Assert.True(camera.pivot.transform.localPosition.magnitude < 0.01f);
        }

        [Fact]
        public void CameraModeProbeReportsEveryModeSettled()
        {
            string data = DataPath();
            using var session = new Session("track", data);
            // The 34 s wait gives the probe time to run its 8 cases before the log is searched for
            // the summary line.
            string log = session.Run("wait 1", "call Probes RunAll", "wait 34");
            Assert.Contains("RCCP_CameraModeProbe: ALL PASS (8 cases)", log);
            string report = File.ReadAllText(Directory.GetFiles(Path.Combine(data, "RCCP_CameraModeProbe")).Single());
            foreach (string mode in new[] { "TPS", "TOP", "FPS", "WHEEL" })
                Assert.Contains("\"cameraMode\": \"" + mode + "\"", report);
        }

        [Fact]
        public void PhotoModeFreezesTimeAndGivesItBack()
        {
            using var session = new Session("track", DataPath());
            session.Run("wait 2");
            // A scale of 0.5 rather than 1 proves that leaving photo mode restores the earlier
            // scale instead of resetting it.
            Time.timeScale = 0.5f;
            RCCP.EnterPhotoMode();
            float gameTime = Time.time;
            session.Run("wait 1");
            Assert.True(RCCP_PhotoMode.IsActive && UnityEngine.Object.FindFirstObjectByType<RCCP_PhotoMode>().InPhotoMode);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AudioListener.pause);
            // Time.time is unchanged after a one-second wait, so game time really stopped.
            Assert.Equal(gameTime, Time.time);

            RCCP.ExitPhotoMode();
            Assert.False(RCCP_PhotoMode.IsActive);
            Assert.Equal(0.5f, Time.timeScale);
            Assert.False(AudioListener.pause);
        }

        [Fact]
        public void ShotScoringSkipsAnOccludedViewpoint()
        {
            using var session = new Session("track", DataPath());
            session.Run("wait 0.5");
            var buffer = new RaycastHit[32];
            Vector3 anchor = new Vector3(40f, 1f, 0f), normal = Vector3.left, centre = new Vector3(42f, 1f, 0f);
            Assert.True(RCCP_ShotScoring.SelectImpactShot(anchor, normal, centre, 5f, ~0, null, buffer, out Vector3 open));
            // The chosen viewpoint lies more than 3 units out on the normal's side (toward -x) of
            // the anchor at x = 40.
            Assert.True(open.x < anchor.x - 3f, open.ToString());

            // A wall between the anchor and every viewpoint on the open side.
            Host.Build.Box("Wall", new Vector3(38f, 2f, 0f), new Vector3(0.5f, 8f, 12f));
            Assert.True(RCCP_ShotScoring.SelectImpactShot(anchor, normal, centre, 5f, ~0, null, buffer, out Vector3 shot));
            Assert.True(RCCP_ShotScoring.IsSightlineBlocked(open, anchor, ~0, null, buffer, out _));
            // With the wall at x = 38 blocking the first viewpoint, the scorer must move to
            // another one with a clear line to the anchor.
            Assert.NotEqual(open, shot);
            Assert.False(RCCP_ShotScoring.IsSightlineBlocked(shot, anchor, ~0, null, buffer, out _));
        }
    }
}
