/*
 * Runs replay probe gates that check how the player camera behaves when a replay starts, stops or
 * loses its director, and records the test drive those gates replay. Each gate reports through
 * Check; the drive reports through AddMetric. The gates share the director, car and
 * cameraSecondCar fields. RunCameraFollowsNewPlayerGate needs cameraSecondCar already set, and
 * RecordCameraDrive spawns it when it is null. The teardown gate builds throwaway directors and
 * counts logged errors through OnTeardownLog. TvCoversPlayhead and EvaluateTvPlan read the camera
 * director's planned TV segments, and ExpectedCameraMode maps each replay shot to the camera mode
 * it should produce.
 */
using System.Collections;
using UnityEngine;

namespace QualeVo
{
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Starts a replay, registers cameraSecondCar as player mid-replay, stops the replay and
        /// checks where the camera points. It then re-registers car so later gates run with the
        /// original player, even when the replay never started.
        /// </summary>
        IEnumerator RunCameraFollowsNewPlayerGate()
        {
            var sceneManager = RCCP_SceneManager.Instance;
            var cam = sceneManager != null ? sceneManager.activePlayerCamera : null;
            // Any missing piece or a replay still running fails the gate at once, and the
            // coroutine stops before touching the camera.
            if (director == null || RCCP_ReplayDirector.IsActive || cam == null || cameraSecondCar == null)
            {
                Check("replay-camera-follows-new-player", false, "no director / camera / second car, or a replay still active",
                "End() restores the camera target saved at Begin instead of the current player: a RegisterPlayer during the replay is gated in RCCP_SceneManager, whose change detection is consumed during the replay and never fires again, so after StopReplay the camera watches the old car while activePlayerVehicle is the new one. Also fails when the camera is yanked onto the new player mid-replay.");
                yield break;
            }

            // Waits 1.5 game seconds so the director has frames to replay before StartReplay.
            yield return WaitGameSeconds(1.5f);

            // The mode is read before the replay so the gate can check that StopReplay puts the
            // same mode back.
            RCCP_Camera.CameraMode preMode = cam.cameraMode;
            var result = director.StartReplay();
            bool started = result == RCCP_ReplayStartResult.Started;
            RCCP_CarController duringTarget = null, afterTarget = null, afterPlayer = null;
            RCCP_Camera.CameraMode afterMode = preMode;
            if (started)
            {
                // One frame passes after StartReplay so the player switch lands while the replay
                // is already running.
                yield return null;
                RCCP.RegisterPlayerVehicle(cameraSecondCar);
                // Two frames let the scene manager and camera react to the new player before the
                // camera target is sampled.
                yield return null;
                yield return null;
                duringTarget = cam.cameraTarget != null ? cam.cameraTarget.playerVehicle : null; // the new player's car mid-replay would fail this

                director.StopReplay();
                // Two more frames after StopReplay give the replay's end handling time to apply
                // before the target, player and mode are read.
                yield return null;
                yield return null;
                afterTarget = cam.cameraTarget != null ? cam.cameraTarget.playerVehicle : null;
                afterPlayer = sceneManager.activePlayerVehicle;
                afterMode = cam.cameraMode;
            }

            // Runs whether or not the replay started, so car is always the player again when this
            // gate finishes.
            RCCP.RegisterPlayerVehicle(car);
            yield return null;
            yield return null;
            // The camera must follow the re-registered original player within two frames.
            bool originalBack = cam.cameraTarget != null && cam.cameraTarget.playerVehicle == car;

            // Passes only if the replay started, the camera stayed off the new car during it, the
            // new car is both player and camera target afterwards, the mode is unchanged and the
            // camera returns to car.
            bool pass = started
                        && duringTarget != cameraSecondCar
                        && afterPlayer == cameraSecondCar
                        && afterTarget == cameraSecondCar
                        && afterMode == preMode
                        && originalBack;
            Check("replay-camera-follows-new-player", pass,
                "result=" + result + " | new player registered mid-replay: camera target during the replay=" + (duringTarget != null ? duringTarget.name : "null") + " (must not be the new player)"
                + " | after StopReplay: activePlayerVehicle=" + (afterPlayer != null ? afterPlayer.name : "null") + " cameraTarget=" + (afterTarget != null ? afterTarget.name : "null") + " mode " + preMode + "->" + afterMode
                + " | original player re-registered, camera back on it=" + originalBack,
                "End() restores the camera target saved at Begin instead of the current player: a RegisterPlayer during the replay is gated in RCCP_SceneManager, whose change detection is consumed during the replay and never fires again, so after StopReplay the camera watches the old car while activePlayerVehicle is the new one. Also fails when the camera is yanked onto the new player mid-replay.");
        }

        /// <summary>
        /// Log handler that is subscribed only around the teardown step of each teardown pass. It
        /// ignores warnings and plain logs and counts errors, exceptions and asserts.
        /// </summary>
        void OnTeardownLog(string condition, string stackTrace, LogType type)
        {
            if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) return;
            // Keeps only the first error text. The gate resets the count to 0 and the text to ""
            // before each pass.
            if (teardownErrors == 0) teardownFirstError = condition;
            teardownErrors++;
        }

        /// <summary>
        /// Tears down a throwaway replay director mid-replay in two passes, first by
        /// SetActive(false) and then by Destroy. It checks that the player camera comes out alive,
        /// active, outside any replay rig, on car, in its old mode, with Time.timeScale restored
        /// and no errors logged.
        /// </summary>
        IEnumerator RunCameraTeardownGate()
        {
            var sceneManager = RCCP_SceneManager.Instance;
            var cam = sceneManager != null ? sceneManager.activePlayerCamera : null;
            if (RCCP_ReplayDirector.IsActive || cam == null)
            {
                Check("replay-camera-survives-director-teardown", false, "no camera, or a replay still active",
                    "The camera rig is part of the director's own hierarchy: deactivating or destroying the director mid-replay runs StopReplay → End() while Unity refuses hierarchy changes under a GameObject being deactivated ('Cannot change GameObject hierarchy while activating or deactivating the parent'), so the camera stays under the rig and is deactivated or destroyed with the director. Also fails when End() does not restore the target / mode or Time.timeScale on that path.");
                yield break;
            }

            // The camera's mode, parent and Time.timeScale are snapshotted here as the values each
            // pass must find afterwards. preParent is also where pass 0 puts the camera back.
            RCCP_Camera.CameraMode preMode = cam.cameraMode;
            Transform preParent = cam.transform.parent;
            float preScale = Time.timeScale;
            GameObject camObject = cam.gameObject;

            // The scene's own director is disabled for the whole gate so only the throwaway
            // director drives the camera. teardownDisabledDirector remembers it so it can be
            // re-enabled after the loop.
            if (director != null && director.enabled)
            {
                teardownDisabledDirector = director;
                director.enabled = false;
            }

            // Pass index 0 means deactivation and 1 means destruction; the index also picks the
            // extra checks each pass makes.
            string[] passNames = { "SetActive(false)", "Destroy" };
            bool pass = true;
            var detail = new System.Text.StringBuilder();
            for (int p = 0; p < passNames.Length; p++)
            {
                // A new director object is built each pass and kept in probeTeardownDirector until
                // the pass ends.
                probeTeardownDirector = new GameObject("RCCP_ReplayProbe_TeardownDirector");
                var teardown = probeTeardownDirector.AddComponent<RCCP_ReplayDirector>();
                yield return WaitGameSeconds(1.5f);

                // Only on the first pass, the disabled director must refuse StartReplay with
                // Failed and leave no replay active.
                if (p == 0 && teardownDisabledDirector != null)
                {
                    var refused = teardownDisabledDirector.StartReplay();
                    bool refusedOk = refused == RCCP_ReplayStartResult.Failed && !RCCP_ReplayDirector.IsActive;
                    pass &= refusedOk;
                    detail.Append(" | non-Current director StartReplay=" + refused + " refused=" + refusedOk + " '" + teardownDisabledDirector.LastStartMessage + "'");
                }

                var result = teardown.StartReplay();
                bool started = result == RCCP_ReplayStartResult.Started;
                if (started)
                    teardown.SelectShot(RCCP_ReplayDirector.ReplayShot.Orbit); // avoid making the probe depend on the configured first shot
                yield return null;
                yield return null;

                // Sampled before teardown: the camera must sit under the director's rig and the
                // rig must be a root object, or the teardown tests nothing.
                Transform rig = teardown.ExistingCameraRig;
                bool underRigBefore = cam != null && rig != null && cam.transform.IsChildOf(rig);
                bool rigWasRoot = rig != null && rig.parent == null;

                // Counters are reset and the handler is attached just before teardown, so only
                // errors raised by the teardown are counted.
                teardownErrors = 0;
                teardownFirstError = "";
                Application.logMessageReceived += OnTeardownLog;

                // Destroy takes effect at the end of the frame, so two frames pass before the
                // handler is removed and the camera is inspected.
                if (p == 0) probeTeardownDirector.SetActive(false);
                else UnityEngine.Object.Destroy(probeTeardownDirector);
                yield return null;
                yield return null;
                Application.logMessageReceived -= OnTeardownLog;

                bool camAlive = cam != null;
                bool camActive = camAlive && camObject != null && camObject.activeInHierarchy;
                bool inReplayRig = false;
                // Walks every ancestor of the camera. Any one named with "CameraRig" or carrying a
                // director marks it as still inside a replay rig.
                if (camAlive)
                    for (Transform t = cam.transform.parent; t != null; t = t.parent)
                        if (t.name.Contains("CameraRig") || t.GetComponent<RCCP_ReplayDirector>() != null) inReplayRig = true;

                RCCP_CarController target = camAlive && cam.cameraTarget != null ? cam.cameraTarget.playerVehicle : null;
                // Besides the common checks, the destroy pass also needs the rig gone; after
                // deactivation the rig object still exists.
                bool ok = started && underRigBefore && rigWasRoot && teardownErrors == 0 && camActive && !inReplayRig
                          && target == car && camAlive && cam.cameraMode == preMode && Time.timeScale == preScale && !RCCP_ReplayDirector.IsActive
                          && (p == 0 || rig == null);
                pass &= ok;
                // (char)('a' + p) labels the passes "(a)" and "(b)" in the detail text.
                detail.Append(" | (" + (char)('a' + p) + ") " + passNames[p] + ": result=" + result
                              + " cameraUnderRigBefore=" + underRigBefore + " errorsLogged=" + teardownErrors
                              + (teardownErrors > 0 ? " first='" + teardownFirstError + "'" : "")
                              + " cameraAlive=" + camAlive + " activeInHierarchy=" + camActive
                              + " inAnyReplayRig=" + inReplayRig
                              + " parent=" + (camAlive && cam.transform.parent != null ? cam.transform.parent.name : "null")
                              + " target=" + (target != null ? target.name : "null")
                              + " mode=" + (camAlive ? cam.cameraMode.ToString() : "n/a") + " (pre " + preMode + ")"
                              + " timeScale=" + Time.timeScale + " replayActive=" + RCCP_ReplayDirector.IsActive
                              + (p == 1 ? " rigDestroyed=" + (rig == null) : "")
                              + " rigIsRoot=" + rigWasRoot);

                // After the deactivation pass the throwaway object still exists. A camera left
                // under it is moved back to preParent, keeping its world pose, before the object
                // is destroyed, so the camera is not destroyed with it.
                if (p == 0 && probeTeardownDirector != null)
                {
                    if (cam != null && cam.transform.IsChildOf(probeTeardownDirector.transform))
                        cam.transform.SetParent(preParent, true);
                    UnityEngine.Object.Destroy(probeTeardownDirector);
                    yield return null;
                }
                probeTeardownDirector = null;
                // If the camera is gone, a second pass has nothing to measure, so the loop stops.
                if (cam == null) break;
            }

            // Re-enables the scene's director and clears the field, so it is restored once
            // whatever path the passes took.
            if (teardownDisabledDirector != null) { teardownDisabledDirector.enabled = true; teardownDisabledDirector = null; }
            Check("replay-camera-survives-director-teardown", pass,
                "pre mode=" + preMode + " parent=" + (preParent != null ? preParent.name : "null") + " timeScale=" + preScale + detail,
                "The camera rig is part of the director's own hierarchy: deactivating or destroying the director mid-replay runs StopReplay → End() while Unity refuses hierarchy changes under a GameObject being deactivated ('Cannot change GameObject hierarchy while activating or deactivating the parent'), so the camera stays under the rig and is deactivated or destroyed with the director. Also fails when End() does not restore the target / mode or Time.timeScale on that path.");
        }

        /// <summary>
        /// Records the drive that later replays use. The player settles, then drives at full
        /// throttle into a wall placed ahead until it hits it, and the director's buffer is
        /// captured into cameraClip. cameraClip is cleared first, so an early return or a failed
        /// capture leaves it null.
        /// </summary>
        IEnumerator RecordCameraDrive()
        {
            cameraClip = null;
            if (director == null) yield break;
            if (RCCP_ReplayDirector.IsActive) yield break;

            if (cameraSecondCar == null)
            {
                var template = PrototypeTemplate();
                // The second car is offset to the player's right by 12 m and lifted 0.3
                // up.
                cameraSecondCar = RCCP.SpawnRCC(template, car.transform.position + car.transform.right * 12f + Vector3.up * 0.3f,
                    car.transform.rotation, false, false, true);
                if (cameraSecondCar != null) cameraSecondCar.name = "RCCP_ReplayProbe_SecondCar";
            }

            // Any existing dropBox is destroyed before the drive.
            if (dropBox != null) { UnityEngine.Object.Destroy(dropBox); dropBox = null; }
            // Input control of car is taken here. The finally block releases it and unhooks the
            // collision handler when the drive ends or the iterator is disposed.
            controlHandle = car.Inputs.AcquireControl(this, true);
            liveImpacts = 0;
            countImpacts = true;
            RCCP_Events.OnRCCPCollisionEnter += OnProbeCollisionEnter;
            float peakKmh = 0f;
            try
            {
                float settleStart = Time.realtimeSinceStartup;
                // Holds the car until it is under 0.5 m/s or 15 real seconds pass. Real time is
                // used so a slowed game clock cannot stretch the wait.
                while (car.Rigid.linearVelocity.magnitude > 0.5f && Time.realtimeSinceStartup - settleStart < 15f)
                {
                    SetHold();
                    yield return waitFixed;
                }
                yield return WaitGameSeconds(2f, true);
                liveImpacts = 0; // count only the wall impact below

                if (cameraWall == null)
                {
                    // Forward is flattened onto the horizontal plane so the wall stands upright
                    // even if the car is pitched. The 8×3×1 m cube goes WALL_DISTANCE + 20 m
                    // ahead, 1 m up, facing along the drive. It is built only once and reused.
                    Vector3 flat = Vector3.ProjectOnPlane(car.transform.forward, Vector3.up).normalized;
                    cameraWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    cameraWall.name = "RCCP_ReplayProbe_CameraWall";
                    cameraWall.transform.localScale = new Vector3(8f, 3f, 1f);
                    cameraWall.transform.SetPositionAndRotation(car.transform.position + flat * (WALL_DISTANCE + 20f) + Vector3.up * 1f,
                        Quaternion.LookRotation(flat, Vector3.up));
                }

                float start = Time.time;
                float realStart = Time.realtimeSinceStartup;
                // Ends on the first impact, after 8 game seconds, or after 30 real
                // seconds, whichever comes first.
                while (liveImpacts == 0 && Time.time - start < 8f && Time.realtimeSinceStartup - realStart < 30f)
                {
                    // Inputs are re-set every fixed step: full throttle, no brake, steering,
                    // handbrake, clutch or nitro.
                    driveInputs.throttleInput = 1f;
                    driveInputs.brakeInput = 0f;
                    driveInputs.steerInput = 0f;
                    driveInputs.handbrakeInput = 0f;
                    driveInputs.clutchInput = 0f;
                    driveInputs.nosInput = 0f;
                    if (controlHandle != null) controlHandle.Set(driveInputs);
                    // Converts m/s to km/h; for example 20 m/s × 3.6 = 72 km/h.
                    peakKmh = Mathf.Max(peakKmh, car.Rigid.linearVelocity.magnitude * 3.6f);
                    yield return waitFixed;
                }
                // Keeps recording for 1.5 game seconds after the loop so the aftermath of the
                // impact is in the buffer.
                yield return WaitGameSeconds(1.5f, true);
            }
            finally
            {
                countImpacts = false;
                RCCP_Events.OnRCCPCollisionEnter -= OnProbeCollisionEnter;
                ReleaseControl();
            }

            string error;
            // Captured after control is released. When the clip is null, the returned error text
            // goes into the metric.
            cameraClip = director.CaptureClip("RCCP_ReplayProbe camera", out error);
            AddMetric("camera.drive", "impactsOnPlayer=" + liveImpacts + " peakSpeedBeforeWall=" + peakKmh.ToString("F1") + "km/h"
                      + " recordedSeconds=" + director.RecordedSeconds.ToString("F1")
                      + " playerSlot=" + director.Capture.SlotOf(car)
                      + " secondCarSlot=" + (cameraSecondCar != null ? director.Capture.SlotOf(cameraSecondCar).ToString() : "none")
                      + " clip=" + (cameraClip != null ? "" + cameraClip.frameCount + " frames, " + cameraClip.VehicleCount + " vehicles, " + cameraClip.events.Length + " events" : "none (" + error + ")"));
        }

        /// <summary>
        /// Returns whether the segment containing the current playback frame has a camera position.
        /// It checks from the lowest index up, with both ends inclusive. For segments 0..99 and
        /// 100..199 with frame 100, the second one decides. It returns false when no segment
        /// contains the frame.
        /// </summary>
        bool TvCoversPlayhead(RCCP_ReplayCameraDirector cameraDirector)
        {
            long frame = director.Playback.Frame;
            for (int segmentIndex = 0; segmentIndex < cameraDirector.DebugTvPlannedSegments; segmentIndex++)
            {
                cameraDirector.DebugTvSegment(segmentIndex, out bool hasPosition, out _, out long start, out long end,
                    out _, out _, out _, out _);
                if (start <= frame && frame <= end) return hasPosition;
            }
            return false;
        }

        /// <summary>
        /// Chase, Hood, Top and Cinematic map to their own modes; Orbit and any other shot fall to
        /// REPLAY.
        /// </summary>
        static RCCP_Camera.CameraMode ExpectedCameraMode(RCCP_ReplayDirector.ReplayShot shot)
        {
            switch (shot)
            {
                case RCCP_ReplayDirector.ReplayShot.Chase: return RCCP_Camera.CameraMode.TPS;
                case RCCP_ReplayDirector.ReplayShot.Hood: return RCCP_Camera.CameraMode.FPS;
                case RCCP_ReplayDirector.ReplayShot.Top: return RCCP_Camera.CameraMode.TOP;
                case RCCP_ReplayDirector.ReplayShot.Cinematic: return RCCP_Camera.CameraMode.CINEMATIC;
                default: return RCCP_Camera.CameraMode.REPLAY;
            }
        }
        /// <summary>
        /// Rechecks every planned TV segment that has a position and explains the result in detail.
        /// It returns true only if the camera director reports at least one positioned segment and
        /// none of them fails the window, sightline or buried-position checks. With no camera
        /// director both counts are 0, so the result is false but detail is still built.
        /// </summary>
        bool EvaluateTvPlan(RCCP_ReplayCameraDirector cameraDirector, out string detail)
        {
            var playback = director.Playback;
            var buffer = director.Buffer;
            int focusSlot = director.FocusSlot;
            var focusVehicle = director.FocusVehicle;
            int planned = cameraDirector != null ? cameraDirector.DebugTvPlannedSegments : 0;
            int withPosition = cameraDirector != null ? cameraDirector.DebugTvSegmentCount : 0;
            int badSightlines = 0;   // blocked between the anchor frame's car and the point
            int outsideWindow = 0;   // outside the effective window, or a bad segment frame/anchor
            int insideGeometry = 0;  // a CheckSphere recheck says the position is buried
            float minDistance = float.PositiveInfinity;
            float maxDistance = 0f;
            float minScore = float.PositiveInfinity;
            int totalClear = 0, totalSamples = 0;
            var report = new System.Text.StringBuilder();
            for (int i = 0; i < planned; i++)
            {
                // Segments that DebugTvSegment does not return are skipped without counting as
                // failures.
                if (!cameraDirector.DebugTvSegment(i, out bool hasPosition, out Vector3 position,
                        out long start, out long end, out long anchorFrame, out float score, out int clear, out int samples))
                    continue;
                // Only the first eight segments go into the report, which keeps the detail string
                // bounded.
                if (i < 8) report.Append(" [" + i + "] " + start + ".." + end + (hasPosition ? " anchor " + anchorFrame + " pos " + position.ToString("F1") : " NO POSITION"));
                if (!hasPosition) continue;
                // The segment must lie within the playback window, its anchor frame must lie
                // within the segment, and the buffer must still hold that frame.
                if (start < playback.WindowStart || end > playback.WindowEnd || anchorFrame < start || anchorFrame > end
                    || !buffer.Contains(anchorFrame))
                {
                    outsideWindow++;
                    continue;
                }
                // The focus car's recorded position at the anchor frame, raised 0.8 m, is the
                // point the camera must see.
                Vector3 anchorPosition = buffer.Vehicle(anchorFrame, focusSlot).position;
                Vector3 sightlineTarget = anchorPosition + Vector3.up * 0.8f;
                bool adjacentProblem;
                // Sightlines are tested in both directions, ignoring the focus car's own
                // transform. A block either way counts once for the segment.
                bool badPathToCar = RCCP_ShotScoring.IsSightlineBlocked(position, sightlineTarget, -1,
                    focusVehicle != null ? focusVehicle.transform : null, probeHits, out adjacentProblem);
                bool badPathFromCar = RCCP_ShotScoring.IsSightlineBlocked(sightlineTarget, position, -1,
                    focusVehicle != null ? focusVehicle.transform : null, probeHits, out adjacentProblem);
                if (badPathToCar || badPathFromCar) badSightlines++;
                // A 0.25 m sphere against all layers, ignoring triggers, counts the position as
                // buried if it touches any collider.
                if (Physics.CheckSphere(position, 0.25f, ~0, QueryTriggerInteraction.Ignore)) insideGeometry++;
                // Distance is measured to the raised target, not the car's origin, and only
                // positioned segments inside the window feed the min/max range.
                float distance = (position - sightlineTarget).magnitude;
                minDistance = Mathf.Min(minDistance, distance);
                maxDistance = Mathf.Max(maxDistance, distance);
                minScore = Mathf.Min(minScore, score);
                totalClear += clear;
                totalSamples += samples;
                if (i < 8) report.Append(" dist " + distance.ToString("F1") + " score " + score.ToString("F2") + " clear " + clear + "/" + samples);
            }
            detail = "focusSlot=" + focusSlot
                     + " segmentsPlanned=" + planned
                     + " withPosition=" + withPosition
                     + " candidatesEvaluated=" + (cameraDirector != null ? cameraDirector.DebugTvCandidatesEvaluated : 0)
                     + " planMs=" + (cameraDirector != null ? cameraDirector.DebugTvPlanMilliseconds.ToString("F2") : "n/a")
                     + (cameraDirector != null ? " (columnsWithoutGround=" + cameraDirector.DebugTvNoGroundColumns
                         + " rejected: path " + cameraDirector.DebugTvRejectedPath
                         + " / insideGeometry " + cameraDirector.DebugTvRejectedInside
                         + " / carHiddenAtMidFrame " + cameraDirector.DebugTvRejectedAnchor + "; scored candidates' sample sightlines blocked "
                         + cameraDirector.DebugTvSightlinesBlocked + "/" + cameraDirector.DebugTvSightlinesTested + ")" : "")
                     + " midFrameSightlineBlocked=" + badSightlines
                     + " outOfWindow=" + outsideWindow + " insideGeometry=" + insideGeometry
                     + " distance " + (withPosition > 0 ? minDistance.ToString("F1") + ".." + maxDistance.ToString("F1") : "n/a") + " m"
                     + ", minScore " + (withPosition > 0 ? minScore.ToString("F2") : "n/a")
                     + " clearSightlines " + totalClear + "/" + totalSamples
                     + " | window " + playback.WindowStart + ".." + playback.WindowEnd
                     + " |" + report;
            // withPosition comes from the camera director's own count, so a plan with positioned
            // segments only outside the window still fails, through outsideWindow.
            return withPosition > 0 && badSightlines == 0 && outsideWindow == 0 && insideGeometry == 0;
        }
    }
}
