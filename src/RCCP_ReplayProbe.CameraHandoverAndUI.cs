/*
 * Runs two replay camera checks and the helpers for the replay UI checks, as coroutines on the
 * probe. The TV handover check boxes in a recorded pose of the player car with walls and plays the
 * camera clip. It then finds the TV plan's stretch over that pose and the next stretch that has a
 * view, and reads which shot a hand-picked TV and Auto show at each. The crash-hijack check first
 * shows that the crash camera starts with no replay running, then plays through the strongest
 * recorded impact and calls the crash entry points during playback. Each check puts back what it
 * changed before reporting through Check, and the UI helpers count logged problems, undo UI
 * overrides and press the scrub handlers.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QualeVo
{
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine and reports one result under "replay-camera-tv-handover". The check
        /// only passes if the walls actually leave the plan's stretch over the held pose without a
        /// view, so a failed provocation is reported as a failure.
        /// </summary>
        private IEnumerator RunCameraTvHandoverGate()
        {
            // A replay that is still active or a missing clip would make every later reading
            // meaningless, so these cases fail at once instead of being skipped.
            if (director == null || RCCP_ReplayDirector.IsActive || cameraClip == null)
            {
                Check("replay-camera-tv-handover", false, "no director, a replay still active, or no clip",
                    "The TV shot shows a stretch its plan has no position for from another stretch's position (the nearest valid segment) — a camera hundreds of metres away behind walls; a hand-picked TV does not stand in with Chase there or does not return to TV afterwards; or an Auto TV shot stays on screen after its stretch has no view. Also fails when the shell does not empty the first stretch (provocation).");
                yield break;
            }

            // Array.IndexOf returns -1 when no vehicle name matches car.name, which is the case
            // handled below.
            int playerSlot = System.Array.IndexOf(cameraClip.vehicleNames, car.name);
            if (playerSlot < 0)
            {
                Check("replay-camera-tv-handover", false, "the player car is not in the camera clip",
                    "The TV shot shows a stretch its plan has no position for from another stretch's position (the nearest valid segment) — a camera hundreds of metres away behind walls; a hand-picked TV does not stand in with Chase there or does not return to TV afterwards; or an Auto TV shot stays on screen after its stretch has no view. Also fails when the shell does not empty the first stretch (provocation).");
                yield break;
            }

            int vehicleCount = cameraClip.VehicleCount;
            // 1.5 seconds after the player's first recorded frame, counted in fixed steps: with
            // fixedDeltaTime 0.02 that is RoundToInt(75) = 75 frames after the first frame.
            long heldFrame = cameraClip.vehicleFirstFrame[playerSlot] + Mathf.RoundToInt(1.5f / cameraClip.fixedDeltaTime);
            // Frames are stored one row per frame with one entry per vehicle, so with 4 vehicles,
            // frame 75 and slot 2 the index is 75 * 4 + 2 = 302.
            RCCP_ReplayVehicleFrame heldPose = cameraClip.vehicleFrames[heldFrame * vehicleCount + playerSlot];
            // Only the yaw is kept, by flattening the car's forward vector onto the ground plane,
            // so the box stands upright even if the car was pitched or rolled at that frame.
            Quaternion heldHeading = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(heldPose.rotation * Vector3.forward, Vector3.up).normalized, Vector3.up);

            // Close the held pose in a box of walls so the TV plan has no view of that stretch.
            GameObject shell = new GameObject("RCCP_ReplayProbe_TvShell");
            // Four walls sit 4.5 m out on x and z and are centred 2 m up, and a roof sits 5 m up.
            // The walls are 0.5 thick, 6 tall and 9.5 long, so each spans ±4.75 m and overlaps the
            // corners. The 9.5 by 9.5 roof closes the top.
            Vector3[] offsets = new Vector3[]
            {
                new Vector3(4.5f, 2f, 0f), new Vector3(-4.5f, 2f, 0f),
                new Vector3(0f, 2f, 4.5f), new Vector3(0f, 2f, -4.5f),
                new Vector3(0f, 5f, 0f),
            };
            Vector3[] scales = new Vector3[]
            {
                new Vector3(0.5f, 6f, 9.5f), new Vector3(0.5f, 6f, 9.5f),
                new Vector3(9.5f, 6f, 0.5f), new Vector3(9.5f, 6f, 0.5f),
                new Vector3(9.5f, 0.5f, 9.5f),
            };
            for (int w = 0; w < offsets.Length; w++)
            {
                GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // With worldPositionStays false the offsets stay relative to the shell. The shell
                // is placed last, so the whole box moves and turns with the held pose.
                wall.transform.SetParent(shell.transform, false);
                wall.transform.localPosition = offsets[w];
                wall.transform.localScale = scales[w];
            }
            shell.transform.SetPositionAndRotation(heldPose.position, heldHeading);
            // The shell is also kept in a field while it exists, and the field is cleared once the
            // shell is destroyed.
            cameraShell = shell;
            // Yields waitFixed once, so the walls are in the scene before PlayClip runs.
            yield return waitFixed;

            RCCP_ReplayStartResult result = director.PlayClip(cameraClip);
            bool started = result == RCCP_ReplayStartResult.Started;
            RCCP_ReplayCameraDirector tvDirector = director.CameraDirector;
            RCCP_Camera cam = RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerCamera;

            // Find the plan's stretch over the held pose and the first later stretch that has a view.
            bool firstEmpty = false;
            // -1 means no later stretch with a view has been found yet.
            int laterValid = -1;
            float laterSeconds = 0f;
            if (started && tvDirector != null)
            {
                for (int segment = 0; segment < tvDirector.DebugTvPlannedSegments; segment++)
                {
                    tvDirector.DebugTvSegment(segment, out bool hasView, out _, out long segmentStart,
                        out long segmentEnd, out long anchorFrame, out _, out _, out _);
                    // The range test is inclusive at both ends. If more than one segment contains
                    // heldFrame, the last one checked decides firstEmpty.
                    if (segmentStart <= heldFrame && heldFrame <= segmentEnd)
                    {
                        firstEmpty = !hasView;
                    }
                    // Only the first stretch that starts after the held frame and has a view is
                    // taken. Its anchor frame becomes timeline seconds, for example (500 - 100) *
                    // 0.02 = 8 s for anchor 500, window start 100 and steps of 0.02 s.
                    if (hasView && laterValid < 0 && segmentStart > heldFrame)
                    {
                        laterValid = segment;
                        laterSeconds = (anchorFrame - director.Playback.WindowStart) * director.Buffer.StepSeconds;
                    }
                }
            }
            // Uses the same frame-to-timeline conversion as the anchor above. The value is 0 when
            // the replay did not start, because Playback is not read then.
            float heldSeconds = started ? (heldFrame - director.Playback.WindowStart) * director.Buffer.StepSeconds : 0f;

            // A hand-picked TV: Chase stands in over the empty stretch, TV comes back over the next one.
            RCCP_ReplayDirector.ReplayShot manualOnEmpty = RCCP_ReplayDirector.ReplayShot.Auto;
            RCCP_Camera.CameraMode manualModeOnEmpty = RCCP_Camera.CameraMode.TPS;
            RCCP_ReplayDirector.ReplayShot manualSelected = RCCP_ReplayDirector.ReplayShot.Auto;
            RCCP_ReplayDirector.ReplayShot manualOnValid = RCCP_ReplayDirector.ReplayShot.Auto;
            RCCP_Camera.CameraMode manualModeOnValid = RCCP_Camera.CameraMode.TPS;
            // Both passes run only when the provocation worked, meaning the held stretch has no
            // view and a later stretch does.
            if (started && firstEmpty && laterValid >= 0)
            {
                director.SetPaused(true);
                director.Seek(heldSeconds);
                director.SelectShot(RCCP_ReplayDirector.ReplayShot.TV);
                // Two frames pass after the seek and the shot choice before the active shot and
                // the camera mode are read.
                yield return null;
                yield return null;
                // Over the empty stretch the expected result is Chase as the active shot and TPS
                // as the camera mode, while the selected shot stays TV.
                manualOnEmpty = director.ActiveShot;
                manualModeOnEmpty = cam.cameraMode;
                manualSelected = director.SelectedShot;
                director.Seek(laterSeconds);
                yield return null;
                yield return null;
                manualOnValid = director.ActiveShot;
                manualModeOnValid = cam.cameraMode;
            }

            // Auto: let it reach TV over the stretch with a view, then move back into the empty one.
            bool autoReachedTv = false;
            // Defaults to TV so that autoHandover is false if this pass is skipped.
            RCCP_ReplayDirector.ReplayShot autoAfterMove = RCCP_ReplayDirector.ReplayShot.TV;
            if (started && firstEmpty && laterValid >= 0)
            {
                // The crash slow-motion setting is saved and marked as overridden before it is
                // turned off, so the restore step further down can put it back.
                cameraSavedSlowMo = director.slowMoOnCrashes;
                cameraSlowMoOverridden = true;
                director.slowMoOnCrashes = false;
                director.SetPlaybackSpeed(1f);
                director.SelectShot(RCCP_ReplayDirector.ReplayShot.Auto);
                // Starts half a second before the valid stretch's anchor, so that Auto plays into
                // that stretch.
                director.Seek(laterSeconds - 0.5f);
                director.SetPaused(false);
                float realStart = Time.realtimeSinceStartup;
                // Waits at most 8 real seconds, measured unscaled so that playback speed and slow
                // motion do not stretch the limit.
                while (director.ActiveShot != RCCP_ReplayDirector.ReplayShot.TV
                    && Time.realtimeSinceStartup - realStart < 8f)
                {
                    // If playback has paused or has run 1.5 s past the anchor without reaching TV,
                    // it goes back to half a second before the anchor and plays again.
                    if (director.IsPaused || director.TimelinePosition > laterSeconds + 1.5f)
                    {
                        director.Seek(laterSeconds - 0.5f);
                        director.SetPaused(false);
                    }
                    yield return null;
                }
                autoReachedTv = director.ActiveShot == RCCP_ReplayDirector.ReplayShot.TV;
                // Pauses and moves back into the empty stretch. Auto is expected to leave TV
                // there, so any shot other than TV passes.
                director.SetPaused(true);
                director.Seek(heldSeconds);
                yield return null;
                yield return null;
                autoAfterMove = director.ActiveShot;
            }

            // StopReplay is only called while a replay is still running.
            if (RCCP_ReplayDirector.IsActive)
            {
                director.StopReplay();
            }
            if (cameraSlowMoOverridden)
            {
                director.slowMoOnCrashes = cameraSavedSlowMo;
                cameraSlowMoOverridden = false;
            }
            Object.Destroy(shell);
            cameraShell = null;
            yield return null;

            // A pass needs Chase with TPS over the empty stretch while TV stays selected, then TV
            // with the REPLAY camera mode over the next stretch.
            bool manualHandover = manualOnEmpty == RCCP_ReplayDirector.ReplayShot.Chase
                && manualModeOnEmpty == RCCP_Camera.CameraMode.TPS
                && manualSelected == RCCP_ReplayDirector.ReplayShot.TV
                && manualOnValid == RCCP_ReplayDirector.ReplayShot.TV
                && manualModeOnValid == RCCP_Camera.CameraMode.REPLAY;
            bool autoHandover = autoReachedTv && autoAfterMove != RCCP_ReplayDirector.ReplayShot.TV;

            // The pass condition includes the provocation, so a plan that never left the held
            // stretch without a view still fails.
            Check("replay-camera-tv-handover", started && firstEmpty && laterValid >= 0 && manualHandover && autoHandover,
                "PlayClip=" + result + " shell around the held pose at " + heldPose.position.ToString("F1")
                + " | plan: stretch at " + heldSeconds.ToString("F2") + " s has a position=" + (!firstEmpty)
                + " next stretch with one=#" + laterValid + " (anchor " + laterSeconds.ToString("F2") + " s)"
                + " | hand-picked TV: over the empty stretch active=" + manualOnEmpty + " mode=" + manualModeOnEmpty
                + " selected=" + manualSelected + "; over the next stretch active=" + manualOnValid + " mode=" + manualModeOnValid
                + " | Auto: reached TV=" + autoReachedTv + " after moving into the empty stretch (paused) active=" + autoAfterMove,
                "The TV shot shows a stretch its plan has no position for from another stretch's position (the nearest valid segment) — a camera hundreds of metres away behind walls; a hand-picked TV does not stand in with Chase there or does not return to TV afterwards; or an Auto TV shot stays on screen after its stretch has no view. Also fails when the shell does not empty the first stretch (provocation).");
        }

        /// <summary>
        /// Reports two results: a control, and the real check under
        /// "replay-camera-no-crash-hijack". The real check becomes NOT PROVOKED when the clip has
        /// no timeline impact.
        /// </summary>
        private IEnumerator RunCameraNoCrashHijackGate()
        {
            RCCP_SceneManager scene = RCCP_Singleton<RCCP_SceneManager>.Instance;
            // A missing scene manager leaves cam null, which is reported through the guard below.
            RCCP_Camera cam = scene != null ? scene.activePlayerCamera : null;
            if (director == null || RCCP_ReplayDirector.IsActive || cameraClip == null || cam == null)
            {
                Check("replay-camera-no-crash-hijack", false, "no director / camera / clip, or a replay still active",
                    "RCCP_CrashCamera takes the camera (and Time.timeScale / fixedDeltaTime) during a replay: EvaluateImpact or BeginSequence do not defer to RCCP_ReplayDirector.IsActive, or a recorded impact re-applied by the playback raises OnRCCPCollision. Also fails when the positive control does not start the crash camera (the check would be blind) or the recorded impact is weaker than the 12 m/s trigger.");
                yield break;
            }

            // Use the scene's crash camera if one is there; otherwise provide a transient
            // one — the control needs a RCCP_CrashCamera to exist to start a sequence.
            RCCP_CrashCamera crash = Object.FindAnyObjectByType<RCCP_CrashCamera>();
            if (crash == null)
            {
                // A crash camera created here is kept in probeCrashCamera so that it is destroyed
                // after the check, while a crash camera already in the scene is left in place.
                probeCrashCamera = new GameObject("RCCP_ReplayProbe_CrashCamera").AddComponent<RCCP_CrashCamera>();
                crash = probeCrashCamera;
            }

            // Turn the crash camera mode on for the check; the saved value is put back afterwards.
            crashFlagCamera = cam;
            // The camera and its flag are saved in fields before the flag is forced on. The flag
            // is restored near the end of this method.
            crashFlagSaved = cam.useCrashCameraMode;
            cam.useCrashCameraMode = true;

            // An impulse of mass times 24 gives a delta-v of 24 m/s, twice the 12 m/s trigger
            // named in the result text. It is applied 2 m ahead of the car and pointing backwards.
            float impulse = car.Rigid.mass * 24f;
            Vector3 point = car.transform.position + car.transform.forward * 2f;
            Vector3 driveDirection = -car.transform.forward;

            // Control: the crash camera responds to the same impact when there is no
            // replay (EvaluateImpact honours its cooldown, so clear it first) — this
            // keeps the check from passing because the call is a no-op.
            crash.ResetCooldownForTesting();
            bool controlStarted = crash.EvaluateImpact(car, impulse, point, driveDirection);
            bool controlActive = RCCP_CrashCamera.IsActive;
            // The control sequence is ended at once and two frames pass before the replay starts.
            crash.EndSequenceImmediate();
            yield return null;
            yield return null;

            RCCP_ReplayStartResult result = director.PlayClip(cameraClip);
            bool started = result == RCCP_ReplayStartResult.Started;
            bool activeDuringReplay = false;
            bool evaluateStarted = false;
            bool facadeStarted = false;
            float recordedDeltaV = 0f;
            int applied = 0;

            // Without any recorded impact there is nothing to play through. The direct probes are
            // skipped too, and the result is reported as not provoked.
            if (started && director.ImpactCount > 0)
            {
                RCCP_ReplayPlayback pb = director.Playback;

                // The largest recorded impact: delta-v = local impulse / mass.
                int bestK = 0;
                // Keeps the impact with the largest delta-v, for example an impulse of 18000 on a
                // 1500 kg car gives 12 m/s. Impacts whose vehicle or Rigidbody is missing count as
                // 0, and bestK stays 0 if every impact is 0.
                for (int k = 0; k < director.ImpactCount; k++)
                {
                    RCCP_ReplayEvent e = director.Buffer.EventAt(pb.ImpactEventIndex(k));
                    RCCP_CarController v = pb.SlotVehicle(e.slot);
                    float dv = v != null && v.Rigid != null ? e.localImpulse.magnitude / v.Rigid.mass : 0f;
                    if (dv > recordedDeltaV) { recordedDeltaV = dv; bestK = k; }
                }

                RCCP_ReplayEvent impactOfBest = director.Buffer.EventAt(pb.ImpactEventIndex(bestK));
                // The slot's count of applied impacts is taken before playback, so the difference
                // afterwards shows whether the playback re-applied the impact.
                int appliedBefore = pb.AppliedImpacts(impactOfBest.slot);
                float tBest = director.ImpactTime(bestK);

                // Park the playhead just before the impact and let it play through it,
                // polling whether the crash camera appears during the replay.
                director.Seek(Mathf.Max(0f, tBest - 0.5f));
                director.SetPaused(false);
                float realStart = Time.realtimeSinceStartup;
                // The loop ends half a second past the impact, when playback pauses, or after 8
                // real seconds.
                while (director.TimelinePosition < tBest + 0.5f && !director.IsPaused
                    && Time.realtimeSinceStartup - realStart < 8f)
                {
                    if (RCCP_CrashCamera.IsActive || crash.InSequence) activeDuringReplay = true;
                    yield return null;
                }

                applied = pb.AppliedImpacts(impactOfBest.slot) - appliedBefore;

                // Direct probes of the entry points, made while the replay still plays.
                crash.ResetCooldownForTesting();
                evaluateStarted = crash.EvaluateImpact(car, impulse, car.transform.position + car.transform.forward * 2f, -car.transform.forward);
                facadeStarted = RCCP.TriggerCrashCam();
                yield return null;
                if (RCCP_CrashCamera.IsActive || crash.InSequence) activeDuringReplay = true;
            }
            // Cleanup happens before the results are built, so both the replay and any crash
            // sequence are ended on every path that got this far.
            if (RCCP_ReplayDirector.IsActive) director.StopReplay();
            if (RCCP_CrashCamera.IsActive) crash.EndSequenceImmediate();

            cam.useCrashCameraMode = crashFlagSaved;
            crashFlagCamera = null;
            // Whether the probe created the crash camera is captured for the evidence before the
            // field is cleared.
            bool crashObjectProvisionedByProbe = probeCrashCamera != null;
            if (probeCrashCamera != null)
            {
                Object.Destroy(probeCrashCamera.gameObject);
                probeCrashCamera = null;
            }

            string evidence = "control (no replay): EvaluateImpact(Δv 24)=" + controlStarted + " IsActive=" + controlActive
                + " | PlayClip=" + result + " recordedImpactΔv=" + recordedDeltaV.ToString("F1") + " m/s re-applied=" + applied
                + " | during replay: crashCamActive=" + activeDuringReplay + " EvaluateImpact(Δv 24)=" + evaluateStarted + " RCCP.TriggerCrashCam()=" + facadeStarted
                + " | crashCameraProvisionedByProbe=" + crashObjectProvisionedByProbe;
            // The control fails if the crash camera did not start without a replay or the replay
            // did not start, because otherwise the main check would prove nothing.
            Check("replay-camera-no-crash-hijack-control", controlStarted && controlActive && started,
                evidence,
                "RCCP_CrashCamera takes the camera (and Time.timeScale / fixedDeltaTime) during a replay: EvaluateImpact or BeginSequence do not defer to RCCP_ReplayDirector.IsActive, or a recorded impact re-applied by the playback raises OnRCCPCollision. Also fails when the positive control does not start the crash camera (the check would be blind) or the recorded impact is weaker than the 12 m/s trigger.");
            // A started replay with no impacts is reported as not provoked. A replay that did not
            // start goes to the failing Check below, because recordedDeltaV is still 0.
            if (started && director.ImpactCount == 0)
            {
                CheckNotProvoked("replay-camera-no-crash-hijack", "NOT PROVOKED (no timeline impact in the clip): " + evidence, "RCCP_CrashCamera takes the camera (and Time.timeScale / fixedDeltaTime) during a replay: EvaluateImpact or BeginSequence do not defer to RCCP_ReplayDirector.IsActive, or a recorded impact re-applied by the playback raises OnRCCPCollision. Also fails when the positive control does not start the crash camera (the check would be blind) or the recorded impact is weaker than the 12 m/s trigger.");
            }
            else
            {
                // A pass needs an impact of at least 12 m/s that the playback re-applied, with no
                // crash camera seen and both direct calls refused during the replay.
                Check("replay-camera-no-crash-hijack", recordedDeltaV >= 12f && applied > 0
                    && !activeDuringReplay && !evaluateStarted && !facadeStarted, evidence,
                    "RCCP_CrashCamera takes the camera (and Time.timeScale / fixedDeltaTime) during a replay: EvaluateImpact or BeginSequence do not defer to RCCP_ReplayDirector.IsActive, or a recorded impact re-applied by the playback raises OnRCCPCollision. Also fails when the positive control does not start the crash camera (the check would be blind) or the recorded impact is weaker than the 12 m/s trigger.");
            }
        }

        // ---------------------------------------------------------------------
        // UI section: runs the replay UI checks and puts back what they changed.
        // ---------------------------------------------------------------------
        public void RunUI()
        {
            // Starts the UI checks as a coroutine on this component.
            StartCoroutine(RunUIRoutine());
        }

        /// <summary>
        /// Counts errors, exceptions and asserts as errors and counts warnings, while any other log
        /// type returns early. Only the first counted message is kept, cut to 160 characters.
        /// </summary>
        private void OnUILog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                uiLoggedErrors++;
            }
            else if (type == LogType.Warning)
            {
                uiLoggedWarnings++;
            }
            else
            {
                return;
            }
            if (uiFirstLog.Length == 0)
            {
                uiFirstLog = type + ": " + (condition.Length > 160 ? condition.Substring(0, 160) : condition);
            }
        }

        // Puts back everything the section changed: the log hook, the panel, the
        // transmission, the mobile setting and the replay's own auto-hide.
        private void RestoreUISection()
        {
            // Each restore step runs only if its flag or saved value says something was changed,
            // and it clears that flag, so a second call does nothing.
            if (uiLogHooked)
            {
                Application.logMessageReceived -= OnUILog;
                uiLogHooked = false;
            }
            if (uiPanelDisabledByProbe)
            {
                if (uiPanel != null)
                {
                    uiPanel.enabled = true;
                }
                uiPanelDisabledByProbe = false;
            }
            if (uiTransmissionOverridden)
            {
                if (uiGearbox != null)
                {
                    uiGearbox.transmissionType = uiSavedTransmission;
                }
                uiTransmissionOverridden = false;
            }
            if (uiMobileOverridden)
            {
                if (uiSettingsClone != null)
                {
                    uiSettingsClone.mobileControllerEnabled = uiSavedMobile;
                }
                uiMobileOverridden = false;
            }
            // A negative uiSavedAutoHide means no auto-hide value was saved.
            if (uiSavedAutoHide >= 0f)
            {
                if (director != null)
                {
                    director.autoHideSeconds = uiSavedAutoHide;
                }
                uiSavedAutoHide = -1f;
            }
        }

        // The probe drives the scrub handlers' pointer methods itself; these two run
        // the same code a mouse does.

        private IEnumerator WaitUnscaled(float seconds)
        {
            // Uses real time, so the wait is not slowed by Time.timeScale.
            float start = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - start < seconds)
                yield return null;
        }

        /// <summary>
        /// Does nothing when the target is null or has no RCCP_UI_ReplayScrubHandler. Otherwise it
        /// calls OnPointerDown with a fresh event for the current EventSystem.
        /// </summary>
        private static void Press(Component target)
        {
            var handler = target != null ? target.GetComponent<RCCP_UI_ReplayScrubHandler>() : null;
            if (handler != null)
            {
                handler.OnPointerDown(new PointerEventData(EventSystem.current));
            }
        }

        /// <summary>
        /// Matches Press but calls OnPointerUp, ending a scrub that Press began.
        /// </summary>
        private static void Release(Component target)
        {
            var handler = target != null ? target.GetComponent<RCCP_UI_ReplayScrubHandler>() : null;
            if (handler != null)
            {
                handler.OnPointerUp(new PointerEventData(EventSystem.current));
            }
        }
    }
}
