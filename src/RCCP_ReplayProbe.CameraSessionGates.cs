/*
 * Starts a replay on the director and runs through its camera features: the TV plan, every
 * director shot, the camera-cycle guard, switching focus between cars, then the slow-motion and
 * allocation gates, and finally stops the replay. Before StartReplay it records the camera's mode,
 * target vehicle and parent, and the director's position and rotation; after StopReplay it
 * compares against them. The steps run in a fixed order, and each `yield return null` lets a
 * change take effect for a frame before it is read. Most of the flags are ANDed into the final
 * "replay-camera-restored" check.
 */
using System.Collections;
using System.Text;
using UnityEngine;

namespace QualeVo {

    public partial class RCCP_ReplayProbe : MonoBehaviour {

        /// <summary>
        /// Coroutine that reports "replay-camera-tv-planned" and "replay-camera-restored" exactly
        /// once each on every path, including the early exits, so both checks always appear in the
        /// results.
        /// </summary>
        IEnumerator RunCameraSessionGates() {
            // Exits before touching the camera if a replay is already running, because the
            // snapshot below would otherwise record a camera that is already under replay control.
            if (director == null || RCCP_ReplayDirector.IsActive) {
                Check("replay-camera-tv-planned", false, "no director, or a replay is still active", "The TV plan is empty (Begin does not plan the focus slot, the segment walk ignores the Present flag / the slot's first frame, or every candidate is thrown away), a planned position cannot see the car at its segment's middle frame (the anchor sightline is not a hard reject, or sightlines are cast only camera-to-car so a camera inside a mesh-collider building passes), a planned position sits inside geometry, or the plan reads the wrong buffer / frames outside the playback window.");
                Check("replay-camera-restored", false, "no director, or a replay is still active", "End() does not put back the camera's mode, target or parent (the camera stays in REPLAY under the rig, which is destroyed with the director, or keeps following the last focused car); a director shot does not switch the camera to CameraMode.REPLAY under a dedicated CameraRig child (ruling R25 — moving shots would move the director itself); an RCCP-mode shot sets the wrong CameraMode; or focus switching does not re-target RCCP_Camera.");
                yield break;
            }

            // The camera under test is the scene manager's active player camera; a missing scene
            // manager is treated the same as a missing camera.
            var scene = RCCP_SceneManager.Instance;
            var cam = scene != null ? scene.activePlayerCamera : null;
            if (cam == null) {
                Check("replay-camera-tv-planned", false, "no active RCCP_Camera", "The TV plan is empty (Begin does not plan the focus slot, the segment walk ignores the Present flag / the slot's first frame, or every candidate is thrown away), a planned position cannot see the car at its segment's middle frame (the anchor sightline is not a hard reject, or sightlines are cast only camera-to-car so a camera inside a mesh-collider building passes), a planned position sits inside geometry, or the plan reads the wrong buffer / frames outside the playback window.");
                Check("replay-camera-restored", false, "no active RCCP_Camera", "End() does not put back the camera's mode, target or parent (the camera stays in REPLAY under the rig, which is destroyed with the director, or keeps following the last focused car); a director shot does not switch the camera to CameraMode.REPLAY under a dedicated CameraRig child (ruling R25 — moving shots would move the director itself); an RCCP-mode shot sets the wrong CameraMode; or focus switching does not re-target RCCP_Camera.");
                yield break;
            }

            // Baseline for the restore comparison after StopReplay. The target is stored as the
            // followed vehicle, not as the target component, so a rebuilt target that follows the
            // same car still counts as restored.
            var preMode = cam.cameraMode;
            var preTarget = cam.cameraTarget != null ? cam.cameraTarget.playerVehicle : null;
            var preParent = cam.transform.parent;
            // Compared with exact equality after all shots have run, to show that no shot moved
            // the director's own transform.
            var directorPosition = director.transform.position;
            var directorRotation = director.transform.rotation;

            // Only RCCP_ReplayStartResult.Started counts as a start; any other result fails both
            // checks below.
            var result = director.StartReplay();
            bool started = result == RCCP_ReplayStartResult.Started;

            // A director shot puts the camera into CameraMode.REPLAY under a
            // dedicated rig, so moving shots never move the director itself.
            var cameraDirector = director.CameraDirector;
            string tvDiag = "not started";
            bool tvResult = false;
            // The TV plan is evaluated only after a successful start; otherwise tvDiag stays "not
            // started" and the check fails with the start result and message.
            if (started) tvResult = EvaluateTvPlan(cameraDirector, out tvDiag);
            Check("replay-camera-tv-planned", tvResult,
                "result=" + result + " message='" + director.LastStartMessage + "' " + tvDiag, "The TV plan is empty (Begin does not plan the focus slot, the segment walk ignores the Present flag / the slot's first frame, or every candidate is thrown away), a planned position cannot see the car at its segment's middle frame (the anchor sightline is not a hard reject, or sightlines are cast only camera-to-car so a camera inside a mesh-collider building passes), a planned position sits inside geometry, or the plan reads the wrong buffer / frames outside the playback window.");
            // The metric is recorded even when the start failed, so the diagnostic string is
            // always present in the results.
            AddMetric("camera.tvPlan", tvDiag);
            // Nothing was started, so there is no StopReplay to call; the restore check fails and
            // the coroutine ends here.
            if (!started) {
                Check("replay-camera-restored", false,
                    "StartReplay=" + result + " '" + director.LastStartMessage + "'", "End() does not put back the camera's mode, target or parent (the camera stays in REPLAY under the rig, which is destroyed with the director, or keeps following the last focused car); a director shot does not switch the camera to CameraMode.REPLAY under a dedicated CameraRig child (ruling R25 — moving shots would move the director itself); an RCCP-mode shot sets the wrong CameraMode; or focus switching does not re-target RCCP_Camera.");
                yield break;
            }

            // Auto at a fresh start must still be the chase view (Chase shot, TPS camera).
            bool beganInAuto = director.SelectedShot == RCCP_ReplayDirector.ReplayShot.Auto &&
                               director.ActiveShot == RCCP_ReplayDirector.ReplayShot.Chase &&
                               cam.cameraMode == RCCP_Camera.CameraMode.TPS;

            // Pauses and seeks to 80% of the timeline so every shot is tested on the same frozen
            // frame. For example, a 50 s timeline puts the playhead at 40 s. One frame is then
            // given for the seek to apply.
            director.SetPaused(true);
            director.Seek(director.TimelineLength * 0.80f);
            yield return null;

            // The rig counts as dedicated only if it is a scene root and is neither the director
            // nor one of its descendants. Moving it can then never drag the director along.
            var rig = director.CameraRig;
            bool rigDedicated = rig != null && rig != director.transform && rig.parent == null &&
                                !rig.IsChildOf(director.transform);

            // Every director shot: select it, give it two frames (with orbit / free input where
            // it applies), then check the camera mode, the rig parent and the active shot. TV
            // falls back to Chase where the plan does not cover the playhead.
            var order = new[] {
                RCCP_ReplayDirector.ReplayShot.TV, RCCP_ReplayDirector.ReplayShot.Orbit,
                RCCP_ReplayDirector.ReplayShot.Free, RCCP_ReplayDirector.ReplayShot.Chase,
                RCCP_ReplayDirector.ReplayShot.Top, RCCP_ReplayDirector.ReplayShot.Hood,
                RCCP_ReplayDirector.ReplayShot.Cinematic, RCCP_ReplayDirector.ReplayShot.Impact
            };
            // Collects one log entry per shot; the three flags below fold every iteration into the
            // final check.
            var shots = new StringBuilder();
            bool shotsRight = true;
            bool sawReplayUnderRig = false;
            bool requiredAvailable = true;
            for (int i = 0; i < order.Length; i++) {
                var shot = order[i];
                // TV, Orbit, Free, Chase and Top must always be available. Impact is required only
                // if the director recorded at least one impact. Hood and Cinematic may be missing
                // without failing the check.
                bool required = shot == RCCP_ReplayDirector.ReplayShot.TV ||
                                shot == RCCP_ReplayDirector.ReplayShot.Orbit ||
                                shot == RCCP_ReplayDirector.ReplayShot.Free ||
                                shot == RCCP_ReplayDirector.ReplayShot.Chase ||
                                shot == RCCP_ReplayDirector.ReplayShot.Top ||
                                (shot == RCCP_ReplayDirector.ReplayShot.Impact && director.ImpactCount > 0);
                // An unavailable shot is logged and skipped. It fails requiredAvailable only when
                // it is required.
                if (!director.IsShotAvailable(shot)) {
                    shots.Append(" " + shot + ":unavailable");
                    if (required) requiredAvailable = false;
                    continue;
                }
                // Orbit gets a fixed drag and zoom, and Free gets forward movement, so both shots
                // run with input during their two frames.
                director.SelectShot(shot);
                if (shot == RCCP_ReplayDirector.ReplayShot.Orbit) director.OrbitInput(new Vector2(40f, -10f), 2f);
                if (shot == RCCP_ReplayDirector.ReplayShot.Free) director.FreeInput(new Vector3(0f, 0f, 1f), Vector2.zero);
                yield return null;
                yield return null;
                // Clears the Free input after the two frames so the free camera stops moving
                // before the next shot is selected.
                if (shot == RCCP_ReplayDirector.ReplayShot.Free) director.FreeInput(Vector3.zero, Vector2.zero);

                // If the TV plan has no segment at the playhead, the director is expected to fall
                // back to Chase. The selected shot stays TV while the active shot becomes Chase.
                var expected = shot == RCCP_ReplayDirector.ReplayShot.TV && !TvCoversPlayhead(cameraDirector)
                    ? RCCP_ReplayDirector.ReplayShot.Chase : shot;
                var expectedMode = ExpectedCameraMode(expected);
                // Besides the exact expected mode, Chase also accepts TRUCKTRAILER, and Cinematic
                // also accepts TPS.
                bool modeRight = cam.cameraMode == expectedMode ||
                                 (expected == RCCP_ReplayDirector.ReplayShot.Chase &&
                                  cam.cameraMode == RCCP_Camera.CameraMode.TRUCKTRAILER) ||
                                 (shot == RCCP_ReplayDirector.ReplayShot.Cinematic && cam.cameraMode == RCCP_Camera.CameraMode.TPS);
                // The parent is checked only for shots whose expected mode is REPLAY; RCCP-mode
                // shots may leave the camera wherever RCCP puts it.
                bool underRig = expectedMode != RCCP_Camera.CameraMode.REPLAY ||
                                cam.transform.parent == rig;
                // Needs both values to match, e.g. TV without plan coverage must report
                // selected=TV and active=Chase.
                bool activeShotRight = director.ActiveShot == expected && director.SelectedShot == shot;
                // At least one REPLAY-mode shot has to be seen correctly under the rig; this rules
                // out a run where every REPLAY shot fell back or was unavailable.
                if (expectedMode == RCCP_Camera.CameraMode.REPLAY && modeRight && underRig)
                    sawReplayUnderRig = true;
                if (!(modeRight && underRig && activeShotRight)) shotsRight = false;
                // Each entry gives the shot, the camera mode, a rig marker for REPLAY shots, the
                // active shot when it differs, and the FOV to one decimal ("?" when there is no
                // actual camera).
                shots.Append(" " + shot + ":" + cam.cameraMode + (expectedMode == RCCP_Camera.CameraMode.REPLAY ? (underRig ? "/rig" : "/NOT-RIG") : "")
                    + (activeShotRight ? "" : "/active=" + director.ActiveShot)
                    + " fov=" + (cam.actualCamera != null ? cam.actualCamera.fieldOfView.ToString("F1") : "?"));
            }

            // Checked once after the whole shot loop, against the pose captured before
            // StartReplay.
            bool directorUnmoved = director.transform.position == directorPosition &&
                                   director.transform.rotation == directorRotation;

            // Back to Chase before the camera-cycle check
            director.SelectShot(RCCP_ReplayDirector.ReplayShot.Chase);
            // Gives Chase one frame, so the cycle test starts from TPS under Chase.
            yield return null;

            // ChangeCamera() under a directed shot must neither cycle the game camera nor move
            // cameraSwitchCount. As a control, the same call with the replay guard bypassed must
            // move both; the mode and the count are put back afterwards.
            int replayCountBase = cam.cameraSwitchCount;
            cam.cameraSwitchCount = 0;
            cam.ChangeCamera();
            int switchCountAfter = cam.cameraSwitchCount;
            var modeAfterCycle = cam.cameraMode;
            cam.cameraSwitchCount = 0;
            // IsActive is set back before the next yield, so no frame runs with the replay flagged
            // as inactive.
            RCCP_ReplayDirector.IsActive = false;
            cam.ChangeCamera();
            RCCP_ReplayDirector.IsActive = true;
            var unguardedMode = cam.cameraMode;
            int unguardedCount = cam.cameraSwitchCount;
            cam.cameraMode = RCCP_Camera.CameraMode.TPS;
            cam.cameraSwitchCount = replayCountBase;
            yield return null;
            // This control shows that the same call, unguarded, does cycle away from TPS and
            // changes the count. Without it, a ChangeCamera that never did anything would also
            // pass as suppressed.
            bool controlMoved = unguardedMode != RCCP_Camera.CameraMode.TPS && unguardedCount != 0;
            // Beyond the guarded call leaving mode and count untouched, the camera must still be
            // TPS a frame after the reset, with Chase still the active shot.
            bool cycleSuppressed = modeAfterCycle == RCCP_Camera.CameraMode.TPS && switchCountAfter == 0 &&
                                   controlMoved && cam.cameraMode == RCCP_Camera.CameraMode.TPS &&
                                   director.ActiveShot == RCCP_ReplayDirector.ReplayShot.Chase;
            shots.Append(" | ChangeCamera() from cameraSwitchCount 0 under Chase -> " + modeAfterCycle + " count " + switchCountAfter
                + " (must stay TPS / 0); control with the guard bypassed -> " + unguardedMode + " count " + unguardedCount
                + " (must move); cycle suppressed=" + cycleSuppressed);

            // Focus next/previous retargets the RCCP camera
            var focusBefore = director.FocusVehicle;
            // -1 when no second car is configured. In that case, which car FocusNext lands on is
            // not checked.
            int secondSlot = cameraSecondCar != null ? director.Capture.SlotOf(cameraSecondCar) : -1;
            director.SelectShot(RCCP_ReplayDirector.ReplayShot.Chase);
            director.FocusNext();
            yield return null;
            var focusNext = director.FocusVehicle;
            // After FocusNext, the camera target must follow the vehicle the director now reports
            // as focused.
            bool nextRetargeted = focusNext != null && cam.cameraTarget != null && cam.cameraTarget.playerVehicle == focusNext;
            bool nextIsSecond = secondSlot < 0 || focusNext == cameraSecondCar;
            // Read after focus has moved to the next car; it is only logged and does not affect
            // the check.
            int secondPlanned = cameraDirector.DebugTvPlannedSegments;
            director.FocusPrevious();
            yield return null;
            // FocusPrevious must bring back the original vehicle both in the director and in the
            // camera target.
            bool backRetargeted = director.FocusVehicle == focusBefore &&
                                  cam.cameraTarget != null && cam.cameraTarget.playerVehicle == focusBefore;
            bool focusOk = nextRetargeted && nextIsSecond && backRetargeted;
            string focusDetail = "focus " + (focusBefore != null ? focusBefore.name : "null") +
                " -> " + (focusNext != null ? focusNext.name : "null") +
                " (secondCarSlot=" + secondSlot + ", its TV segments=" + secondPlanned + ", cameraTarget follows=" + nextRetargeted +
                ") -> back=" + backRetargeted;

            // Back to Auto, then the slow-motion and allocation gates.
            director.SelectShot(RCCP_ReplayDirector.ReplayShot.Auto);
            yield return null;
            // Unity runs each nested coroutine to completion before this one continues, so the
            // slow-motion gate and then the allocation gate finish in order while the replay is
            // still running.
            yield return RunCameraSlowMoGates(cam, secondSlot);
            yield return RunCameraAllocGate();

            // Park the focus on the second car under Orbit, so StopReplay has to restore
            // the camera from a director shot.
            director.SetPaused(true);
            // Steps FocusNext until the focus reaches the second car's slot, at most 16 times, so
            // an unreachable slot cannot loop forever.
            if (secondSlot >= 0) for (int guard = 0; guard < 16 && director.FocusSlot != secondSlot; guard++) director.FocusNext();
            // Orbit is a REPLAY-mode shot, so StopReplay has to undo REPLAY mode, the rig parent
            // and the non-default focus all at once.
            director.SelectShot(RCCP_ReplayDirector.ReplayShot.Orbit);
            yield return null;
            // Records the state just before stopping, so a failed restore can be told apart from a
            // shot that never took effect.
            string beforeStop = "before StopReplay mode=" + cam.cameraMode + " target=" + (cam.cameraTarget != null && cam.cameraTarget.playerVehicle != null ? cam.cameraTarget.playerVehicle.name : "null") + " underRig=" + (cam.transform.parent == director.CameraRig);
            // One frame after StopReplay, the camera's mode, target vehicle and parent are
            // compared with the pre-start snapshot.
            director.StopReplay();
            yield return null;
            var mode = cam.cameraMode;
            var target = cam.cameraTarget != null ? cam.cameraTarget.playerVehicle : null;
            bool parentRestored = cam.transform.parent == preParent;
            bool modeRestored = mode == preMode;
            bool targetRestored = target == preTarget;
            // Passes only if every gate flag from this coroutine holds and all three restore
            // comparisons match; the detail string lists each flag so the failing one can be
            // found.
            Check("replay-camera-restored", beganInAuto && rigDedicated && directorUnmoved && sawReplayUnderRig && shotsRight && requiredAvailable && cycleSuppressed && focusOk && modeRestored && targetRestored && parentRestored,
                "pre mode=" + preMode + " target=" + (preTarget != null ? preTarget.name : "null") + " parent=" + (preParent != null ? preParent.name : "null")
                + " | beganInAuto(Chase/TPS)=" + beganInAuto + " rigIsDedicatedRoot=" + rigDedicated
                + " directorTransformUnmoved=" + directorUnmoved
                + " | shots:" + shots + " | sawReplayUnderRig=" + sawReplayUnderRig + " shotsRight=" + shotsRight
                + " requiredAvailable=" + requiredAvailable
                + " | " + focusDetail
                + " | " + beforeStop + " | after StopReplay"
                + " mode=" + mode + " target=" + (target != null ? target.name : "null")
                + (cam.transform.parent != null ? " parent=" + cam.transform.parent.name : " parent=null")
                + " parentRestored=" + parentRestored + " | modeRestored=" + modeRestored + " (pre=" + preMode + " post=" + mode + ")"
                + " targetRestored=" + targetRestored + " (pre=" + (preTarget != null ? preTarget.name : "null") + " post=" + (target != null ? target.name : "null") + ")",
                "End() does not put back the camera's mode, target or parent (the camera stays in REPLAY under the rig, which is destroyed with the director, or keeps following the last focused car); a director shot does not switch the camera to CameraMode.REPLAY under a dedicated CameraRig child (ruling R25 — moving shots would move the director itself); an RCCP-mode shot sets the wrong CameraMode; or focus switching does not re-target RCCP_Camera.");
        }
    }
}
