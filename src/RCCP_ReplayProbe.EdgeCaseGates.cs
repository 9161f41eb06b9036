/*
 * Runs the replay system's edge-case checks as coroutines on a probe MonoBehaviour. Each section
 * sets up a scenario around the player car, drives the RCCP_ReplayDirector through StartReplay,
 * Seek, SetPaused and StopReplay, and samples the world state. It then reports a named pass or
 * fail through Check, with a detail string and a hint. RunEdgeCaseGates runs the sections in
 * order, returns the car to its home pose before each, and counts console errors and warnings
 * through a log hook so a final check can demand none. Changes that must be undone are held in
 * fields (spawnedObjects, disabledDirector, scratchDirector and others) for
 * RestoreEdgeCaseSection. ReadWorld and SameWorld compare the state before a start with the state
 * after an exit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace QualeVo
{

    public partial class RCCP_ReplayProbe : MonoBehaviour
    {

        /// <summary>
        /// Checks that the dashboard's replay indicator stays hidden while a shown replay panel
        /// covers the replay, in both desktop and mobile layouts. It must also return to its
        /// pre-replay active state after StopReplay, and it must show during a replay when the
        /// panel component is disabled. The indicator comes from the caller; director, uiPanel and
        /// uiSettingsClone are fields.
        /// </summary>
        IEnumerator RunIndicatorOverlapGate(GameObject indicator)
        {
            // Without an indicator or a director there is nothing to measure. The check is
            // reported as failed rather than skipped, so a missing dashboard shows up in the
            // results.
            if (indicator == null || director == null)
            {

                Check("replay-ui-no-indicator-overlap", false,
                    "no dashboard replayingIndicator or no director",
                    "RCCP_UI_ModernDashboard shows ReplayIndicator during a replay although the replay " +
                    "panel is shown (it must defer to a shown RCCP_UI_ReplayPanel — on a 4:3 screen the " +
                    "mobile top bar sits on top of it), the two fight over it frame to frame, it is not " +
                    "given back its pre-replay state after StopReplay, or it no longer shows during a " +
                    "replay on a canvas without a working replay panel.");
                yield break;
            }



            // Lets game time pass before the first start. RunRefusalGates shows that a start made
            // 0.3 s after an exit is refused as BufferTooShort, so starts here follow a longer
            // wait.
            yield return WaitGameSeconds(1.5f, false);



            // activeSelf is the indicator's own flag, and it is the state compared after each
            // exit. The samples taken during the replay use activeInHierarchy instead, which also
            // reports the indicator hidden when a parent is inactive.
            bool before = indicator.activeSelf;
            // shownFrames counts the sampled replay frames in which the indicator is visible. It
            // must stay 0 across all 30 samples (10 desktop, 20 mobile), so a flicker on one frame
            // reads as 1/30 and fails the check.
            int shownFrames = 0;
            int sampledFrames = 0;



            // The desktop layout is selected by turning the mobile controller off on the settings
            // clone before the start. desktopShown later confirms the panel really came up shown
            // and not in its mobile layout.
            uiSettingsClone.mobileControllerEnabled = false;
            RCCP_ReplayStartResult first = director.StartReplay();
            // Every rendered frame is sampled so the dashboard and the panel switching the
            // indicator back and forth is caught; a single read after the loop could land on a
            // frame where it happens to be off.
            for (int f = 0; f < 10; f++)
            {

                yield return null;

                sampledFrames++;

                if (indicator.activeInHierarchy) shownFrames++;

            }
            // Read after the ten frames, once the panel has had time to appear. If the panel is
            // hidden or its layout does not match the setting, desktopShown is false.
            bool desktopShown = uiPanel.IsShown && !uiPanel.IsMobileLayout;
            bool hiddenDesktop = !indicator.activeInHierarchy;



            // Switching the setting mid-replay moves the panel to its mobile layout. The wait is
            // in unscaled seconds because game time during a replay follows the replay's time
            // scale, which the pause case shows can be 0.
            uiSettingsClone.mobileControllerEnabled = true;
            yield return WaitUnscaled(0.7f);
            // The panel and the indicator are read once right after the switch, then sampled over
            // 20 more frames. This covers both the switch itself and the steady mobile state.
            bool mobileShown = uiPanel.IsShown && uiPanel.IsMobileLayout;
            bool hiddenMobile = !indicator.activeInHierarchy;
            for (int f = 0; f < 20; f++)
            {

                yield return null;

                sampledFrames++;

                if (indicator.activeInHierarchy) shownFrames++;

            }

            // Puts the mobile setting back to false before stopping. The indicator's flag is
            // compared with its pre-replay value half a real second after the exit.
            uiSettingsClone.mobileControllerEnabled = false;
            director.StopReplay();
            yield return WaitUnscaled(0.5f);
            bool restored = indicator.activeSelf == before;



            // A second game-time wait before the next start, for the same reason as the first.
            yield return WaitGameSeconds(1.5f, false);



            // With the panel component disabled, the canvas has no working replay panel, so the
            // dashboard must show the indicator itself. uiPanelDisabledByProbe records that the
            // probe turned the panel off until it is enabled again below.
            uiPanel.enabled = false;
            uiPanelDisabledByProbe = true;
            RCCP_ReplayStartResult second = director.StartReplay();
            for (int f = 0; f < 5; f++) yield return null;

            // Read after five frames of the second replay. Here the indicator must be visible, the
            // opposite of what the first replay required.
            bool shownWithoutPanel = indicator.activeInHierarchy;

            director.StopReplay();
            yield return WaitUnscaled(0.3f);



            bool restoredWithoutPanel = indicator.activeSelf == before;

            // Re-enables the panel and clears the flag before reporting, then waits one frame
            // before the check.
            uiPanel.enabled = true;
            uiPanelDisabledByProbe = false;
            yield return null;



            // Both starts must return Started and the panel must have shown in each layout. The
            // indicator must be hidden at both reads and in every sample, visible when the panel
            // is off, and back to its pre-replay flag after both exits.
            Check("replay-ui-no-indicator-overlap",
                first == RCCP_ReplayStartResult.Started &&
                second == RCCP_ReplayStartResult.Started &&

                desktopShown && mobileShown &&

                hiddenDesktop && hiddenMobile && shownFrames == 0 &&

                restored && shownWithoutPanel && restoredWithoutPanel,

                "pre-replay indicator=" + before +
                " | desktop: start=" + first +
                " panelShown=" + desktopShown + " indicatorHidden=" + hiddenDesktop +
                " | mobile: panelShown=" + mobileShown + " indicatorHidden=" + hiddenMobile +
                " | indicator on in " + shownFrames + "/" + sampledFrames + " sampled replay frames" +
                " | after StopReplay back to pre-replay=" + restored +
                " | panel component disabled: start=" + second +
                " indicator shown during the replay=" + shownWithoutPanel +
                " back after StopReplay=" + restoredWithoutPanel,

                "RCCP_UI_ModernDashboard shows ReplayIndicator during a replay although the replay " +
                "panel is shown (it must defer to a shown RCCP_UI_ReplayPanel — on a 4:3 screen the " +
                "mobile top bar sits on top of it), the two fight over it frame to frame, it is not " +
                "given back its pre-replay state after StopReplay, or it no longer shows during a " +
                "replay on a canvas without a working replay panel.");
        }



        /// <summary>
        /// Starts RunEdgeCaseRoutine as a coroutine on this component. The call returns at once,
        /// and the work runs over later frames and physics steps.
        /// </summary>
        public void RunTask12()
        {
            StartCoroutine(RunEdgeCaseRoutine());
        }



        /// <summary>
        /// Runs the edge-case sections one after another. Counters are reset and the log hook
        /// installed first, so an error or warning raised in any section is counted. Objects left
        /// by earlier sections are removed so they cannot take part in these replays. The home pose
        /// is captured only if none was set before. GoHome before each section stops a running
        /// replay and puts the car back, so one section's leftovers do not carry into the next.
        /// </summary>
        IEnumerator RunEdgeCaseGates()
        {



            edgeCaseErrors = 0;
            edgeCaseWarnings = 0;
            edgeCaseFirstLog = "";
            HookEdgeCaseLog();
            ClearEarlierSectionObjects();

            if (!carHomeValid)
            {
                carHomePosition = car.Rigid.position;
                carHomeRotation = car.Rigid.rotation;
                carHomeValid = true;
            }

            yield return GoHome();
            yield return RunSkidmarkGate();

            yield return GoHome();
            yield return RunRefusalGates();

            yield return GoHome();
            yield return RunLifecycleGates();

            yield return GoHome();
            yield return RunParkingTeleportGate();

            yield return GoHome();
            yield return RunPropPosingGate();

            yield return GoHome();
            yield return RunPlayingAllocGate();

            yield return GoHome();
            yield return RunMidReplayJoinGate();

            yield return GoHome();
            yield return RunSnapshotPerCarAndRollbackGates();

            yield return GoHome();
            yield return RunPropPurgeGate();

            yield return GoHome();
            yield return RunNoDirectorGate();



            // The final check fails on any error, exception or assert logged during the sections;
            // warnings are reported but do not fail it. The first counted message is appended to
            // help locate the cause.
            Check("replay-t12-no-console-errors",
                edgeCaseErrors == 0,
                "errors/exceptions logged during the Task 12 sections (the one exception the rollback " +
                "gate injects on purpose excluded): " + edgeCaseErrors +
                " (warnings " + edgeCaseWarnings + ")" +
                (edgeCaseFirstLog.Length > 0 ? " first: " + edgeCaseFirstLog : ""),
                "Replay code throws or logs an error on one of the covered paths (refusals, disable / " +
                "destroy / quit / pause mid-replay, parking, teleport, prop posing, a car joining or a " +
                "participant destroyed mid-replay, the failed-start rollback, no director).");

            // The hook is removed only after the final check has read the counters.
            UnhookEdgeCaseLog();
        }

        /// <summary>
        /// The edgeCaseLogHooked flag prevents a second subscription, which would count every
        /// message twice. The same flag lets both RunEdgeCaseGates and RestoreEdgeCaseSection call
        /// UnhookEdgeCaseLog without harm.
        /// </summary>
        void HookEdgeCaseLog()
        {
            if (!edgeCaseLogHooked)
            {
                Application.logMessageReceived += OnEdgeCaseLog;
                edgeCaseLogHooked = true;
            }
        }

        void UnhookEdgeCaseLog()
        {
            if (edgeCaseLogHooked)
            {
                Application.logMessageReceived -= OnEdgeCaseLog;
                edgeCaseLogHooked = false;
            }
        }

        /// <summary>
        /// Counts console messages for the no-errors check. Messages containing
        /// INJECTED_FAILURE_MARKER are skipped, so the exception the rollback gate provokes on
        /// purpose does not fail the check. Plain Log messages return early: they are neither
        /// counted nor kept as the first message.
        /// </summary>
        void OnEdgeCaseLog(string condition, string stackTrace, LogType type)
        {



            if (condition != null && condition.Contains(INJECTED_FAILURE_MARKER)) return;

            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                edgeCaseErrors++;
            }
            else if (type == LogType.Warning)
            {
                edgeCaseWarnings++;
            }
            else
            {
                return;
            }

            // Keeps only the first counted message, cut to 200 characters. A 350-character error
            // is stored as its type, a colon and its first 200 characters. A null condition is
            // stored as the type followed by ": ".
            if (edgeCaseFirstLog.Length == 0)
                edgeCaseFirstLog = type + ": " + (condition != null && condition.Length > 200 ? condition.Substring(0, 200) : condition);
        }



        /// <summary>
        /// Undoes everything the edge-case sections changed. Each field is null-checked and cleared,
        /// so a second call does nothing.
        /// </summary>
        void RestoreEdgeCaseSection()
        {

            // Unhooking is guarded by the flag, so calling it here after RunEdgeCaseGates already
            // did changes nothing.
            UnhookEdgeCaseLog();

            if (skidLodForced != null)
            {
                skidLodForced.forceToLatestLevel = false;
                skidLodForced = null;
            }

            if (throwingRepairHandler != null)
            {
                RCCP_Events.OnRCCPRepaired -= throwingRepairHandler;
                throwingRepairHandler = null;
            }

            // The scratch director's replay is stopped before its object is destroyed, so its
            // world restore runs now. Unity defers Destroy to the end of the frame, so relying on
            // it would leave the restore for later.
            if (scratchDirector != null)
            {
                scratchDirector.StopReplay();
                Destroy(scratchDirector.gameObject);
                scratchDirector = null;
            }

            if (disabledDirector != null)
            {
                disabledDirector.enabled = true;
                disabledDirector = null;
            }

            if (deactivatedDirectorHost != null)
            {
                deactivatedDirectorHost.SetActive(true);
                deactivatedDirectorHost = null;
            }

            if (disabledSolver != null)
            {
                disabledSolver.enabled = true;
                disabledSolver = null;
            }

            // The recorder is set back to Neutral before its host is destroyed, so it is not left
            // in Record mode during the frame before the deferred destroy takes effect.
            if (legacyRecorderHost != null)
            {
                RCCP_Recorder recorder = legacyRecorderHost.GetComponent<RCCP_Recorder>();
                if (recorder != null) recorder.mode = RCCP_Recorder.RecorderMode.Neutral;
                Destroy(legacyRecorderHost);
                legacyRecorderHost = null;
            }









            if (impactWall != null)
            {
                Destroy(impactWall);
                impactWall = null;
            }

            // Each tracked object is deactivated before Destroy because Destroy only takes effect
            // at the end of the frame; deactivating takes it out of physics and rendering at once.
            // Entries already destroyed compare equal to null under Unity's equality and are
            // skipped. The list is then cleared.
            for (int i = 0; i < spawnedObjects.Count; i++)
            {
                if (spawnedObjects[i] == null) continue;
                spawnedObjects[i].SetActive(false);
                Destroy(spawnedObjects[i]);
            }
            spawnedObjects.Clear();
        }

        /// <summary>
        /// Removes the second camera car and the objects that earlier sections may have left, so
        /// none of them is present to collide with the car or be recorded while these sections run.
        /// Each field is cleared after its object is destroyed.
        /// </summary>
        void ClearEarlierSectionObjects()
        {
            if (cameraSecondCar != null)
            {
                // The car is deactivated before its deferred destroy, as in
                // RestoreEdgeCaseSection.
                cameraSecondCar.gameObject.SetActive(false);
                Destroy(cameraSecondCar.gameObject);
                cameraSecondCar = null;
            }
            if (cameraWall != null)
            {
                Destroy(cameraWall);
                cameraWall = null;
            }
            if (cameraShell != null)
            {
                Destroy(cameraShell);
                cameraShell = null;
            }
            if (probeWall != null)
            {
                Destroy(probeWall);
                probeWall = null;
            }
            if (dropBox != null)
            {
                Destroy(dropBox);
                dropBox = null;
            }
            if (impactWall != null)
            {
                Destroy(impactWall);
                impactWall = null;
            }
        }






        /// <summary>
        /// Returns the car to its home pose between sections. A running replay is stopped first,
        /// because its exit restores poses and would undo a placement made while it runs. The probe
        /// then holds control of the car for one game second so it settles before handing control
        /// back.
        /// </summary>
        IEnumerator GoHome()
        {
            if (RCCP_ReplayDirector.IsActive && director != null) director.StopReplay();

            if (carHomeValid) PlaceBody(car, carHomePosition, carHomeRotation);

            controlHandle = car.Inputs.AcquireControl(this, true);
            yield return WaitGameSeconds(1f, true);
            ReleaseControl();
        }



        /// <summary>
        /// Spawns a copy of template beside the player car. localOffset is in the car's own frame:
        /// (9, 0, 0) is 9 m to its right and (0, 0, 14) is 14 m ahead. The height is replaced by
        /// the car's height plus 0.3 m, whatever the offset's y. A spawned car is added to
        /// spawnedObjects for RestoreEdgeCaseSection; a null result is returned as is, and callers
        /// check for it.
        /// </summary>
        RCCP_CarController SpawnTrackedCar(RCCP_CarController template, Vector3 localOffset)
        {
            Vector3 position = car.transform.TransformPoint(localOffset);
            position.y = car.transform.position.y + 0.3f;
            RCCP_CarController result = RCCP.SpawnRCC(template, position, car.transform.rotation, false, false, true);
            if (result != null) spawnedObjects.Add(result.gameObject);
            return result;
        }



        /// <summary>
        /// Prefers the demo vehicle found under the name "Sedan" and falls back to
        /// PrototypeTemplate when there is none.
        /// </summary>
        RCCP_CarController SecondCarTemplate()
        {
            RCCP_CarController result = FindDemoVehicle("Sedan");
            return result != null ? result : PrototypeTemplate();
        }



        /// <summary>
        /// Keeps the player car held under probe control until other has a capture slot and at
        /// least minimumSeconds of game time have passed, or until timeout real seconds run out.
        /// With 2 and 8, a car slotted after 0.5 s still waits until 2 s, and one never slotted
        /// stops the wait after 8 real seconds. A null other runs to the timeout. The wait reports
        /// nothing, so callers read the slot themselves.
        /// </summary>
        IEnumerator WaitSlotted(RCCP_CarController other, float minimumSeconds, float timeout)
        {
            float gameStart = Time.time;
            float realStart = Time.realtimeSinceStartup;
            controlHandle = car.Inputs.AcquireControl(this, true);
            while ((other == null || director.Capture.SlotOf(other) < 0 || Time.time - gameStart < minimumSeconds) &&
                   Time.realtimeSinceStartup - realStart < timeout)
            {

                // SetHold is applied every physics step so the car stays held for the whole wait.
                SetHold();
                yield return waitFixed;
            }
            ReleaseControl();
        }

        /// <summary>
        /// Removing the object from the list keeps RestoreEdgeCaseSection from destroying it a second
        /// time.
        /// </summary>
        static void DestroyTracked(List<GameObject> tracked, GameObject go)
        {
            // A null object is ignored. Otherwise the object is deactivated before Destroy for the
            // same deferred-destroy reason as in RestoreEdgeCaseSection.
            if (go == null) return;
            tracked.Remove(go);
            go.SetActive(false);
            Destroy(go);
        }



        /// <summary>
        /// Checks that StartReplay refuses each case it must refuse, and that a refused start
        /// leaves the world live: no replay, the same Time.timeScale, no input lock and no
        /// kinematic car. The cases run in order with game-time waits between them. Their results
        /// are joined into one detail string for a single replay-refusals check.
        /// </summary>
        IEnumerator RunRefusalGates()
        {
            StringBuilder detail = new StringBuilder();
            bool pass = true;
            yield return WaitGameSeconds(1.5f, false);



            // preScale is the live time scale before any attempt. Each refused start is required
            // to leave Time.timeScale exactly equal to it.
            float preScale = Time.timeScale;
            int warningsBefore = edgeCaseWarnings;
            // disabledDirector is set while the director is off, so RestoreEdgeCaseSection can
            // re-enable it.
            director.enabled = false;
            disabledDirector = director;
            // Goes through the facade. Exactly one new warning is expected, counted by the log
            // hook installed in RunEdgeCaseGates.
            RCCP_ReplayStartResult noDirector = RCCP.StartReplay();
            // warningsFresh is 1 when the facade logged exactly one warning; 0 or 2 fail gate A.
            // The director is re-enabled and the field cleared right after, before any yield.
            int warningsFresh = edgeCaseWarnings - warningsBefore;
            director.enabled = true;
            disabledDirector = null;
            bool gateA = noDirector == RCCP_ReplayStartResult.NoDirector &&
                         warningsFresh == 1 &&
                         !RCCP_ReplayDirector.IsActive;
            pass &= gateA;
            detail.Append("NoDirector: facade=" + noDirector + " warnings=" + warningsFresh +
                          " (must be 1) ok=" + gateA);



            yield return WaitGameSeconds(1.5f, false);
            // Two starts in a row: the first must start, and the second must be refused as
            // AlreadyActive while the first keeps running, so stillOne must be true.
            RCCP_ReplayStartResult first = director.StartReplay();
            RCCP_ReplayStartResult second = director.StartReplay();
            bool stillOne = RCCP_ReplayDirector.IsActive;
            director.StopReplay();
            // A start in the same frame as the exit is recorded only as a diagnostic and does not
            // affect pass. Any replay it starts is stopped before the wait.
            RCCP_ReplayStartResult sameFrame = director.StartReplay();
            if (RCCP_ReplayDirector.IsActive) director.StopReplay();
            yield return WaitGameSeconds(0.3f, false);
            // 0.3 game seconds after the exit, the start must return BufferTooShort, with
            // LastStartMessage giving the reason, and Time.timeScale must be unchanged.
            RCCP_ReplayStartResult tooShort = director.StartReplay();
            string tooShortMessage = director.LastStartMessage;
            if (RCCP_ReplayDirector.IsActive) director.StopReplay();
            bool gateB = first == RCCP_ReplayStartResult.Started &&
                         second == RCCP_ReplayStartResult.AlreadyActive &&
                         stillOne;
            bool gateD2 = tooShort == RCCP_ReplayStartResult.BufferTooShort &&
                          Time.timeScale == preScale;
            pass &= gateB && gateD2;
            detail.Append(" | AlreadyActive: first=" + first + " second=" + second + " ok=" + gateB +
                          " | BufferTooShort 0.3 s after an exit's cut: " + tooShort +
                          " '" + tooShortMessage + "' ok=" + gateD2 +
                          " (diagnostic: in the exit's own frame, before the pending cut lands, StartReplay=" +
                          sameFrame + ")");



            yield return WaitGameSeconds(1.5f, false);
            // Uses the scene's photo mode, including an inactive one. If there is none, a
            // temporary one is created and tracked in spawnedObjects so RestoreEdgeCaseSection can
            // remove it.
            RCCP_PhotoMode photoMode = FindAnyObjectByType<RCCP_PhotoMode>(FindObjectsInactive.Include);
            GameObject fakePhotoModeObject = null;
            if (photoMode == null)
            {
                fakePhotoModeObject = new GameObject("RCCP_ReplayProbe_T12PhotoMode");
                spawnedObjects.Add(fakePhotoModeObject);
                photoMode = fakePhotoModeObject.AddComponent<RCCP_PhotoMode>();
            }
            photoMode.EnterPhotoMode();
            bool photoOn = RCCP_PhotoMode.IsActive;
            // A start while photo mode is on must return PhotoModeActive. Photo mode is exited
            // before the gate is evaluated, so the time scale compared is the one after the exit.
            RCCP_ReplayStartResult duringPhoto = director.StartReplay();
            photoMode.ExitPhotoMode();
            if (fakePhotoModeObject != null) DestroyTracked(spawnedObjects, fakePhotoModeObject);
            bool gateC = photoOn &&
                         duringPhoto == RCCP_ReplayStartResult.PhotoModeActive &&
                         !RCCP_ReplayDirector.IsActive &&
                         Time.timeScale == preScale;
            pass &= gateC;
            detail.Append(" | PhotoModeActive: photoOn=" + photoOn + " result=" + duringPhoto +
                          " timeScale after exit=" + Time.timeScale + " ok=" + gateC);



            // The legacy recorder case needs the car's add-ons manager to host a recorder. Without
            // one, gateE stays false and replay-refusals fails.
            RCCP_OtherAddons addons = car.OtherAddonsManager;
            bool gateE = false;
            if (addons != null)
            {
                RCCP_Recorder recorder = addons.Recorder;
                bool created = false;
                // When the car has no recorder, one is added on a child of the add-ons object.
                // legacyRecorderHost holds it so RestoreEdgeCaseSection can set it to Neutral and
                // destroy it. One frame passes before it is used.
                if (recorder == null)
                {
                    legacyRecorderHost = new GameObject("RCCP_ReplayProbe_LegacyRecorder");
                    legacyRecorderHost.transform.SetParent(addons.transform, false);
                    recorder = legacyRecorderHost.AddComponent<RCCP_Recorder>();
                    created = true;
                    yield return null;

                }

                // The recorder's mode is saved, set to Record for the single StartReplay call, and
                // put back straight after, so a real recorder keeps the mode it had.
                RCCP_Recorder.RecorderMode modeBefore = recorder.mode;
                recorder.mode = RCCP_Recorder.RecorderMode.Record;
                RCCP_ReplayStartResult duringRecord = director.StartReplay();
                recorder.mode = modeBefore;
                // A recorder the probe created is destroyed and unset on the add-ons manager, so
                // the car keeps no reference to the dead component. The field is cleared so the
                // restore does not destroy it again.
                if (created)
                {
                    Destroy(legacyRecorderHost);
                    legacyRecorderHost = null;
                    addons.Recorder = null;
                }
                gateE = duringRecord == RCCP_ReplayStartResult.LegacyRecorderBusy &&
                        !RCCP_ReplayDirector.IsActive &&
                        !car.Inputs.ReplayLocked;
                detail.Append(" | LegacyRecorderBusy: recorderAddedByProbe=" + created +
                              " result=" + duringRecord + " ok=" + gateE);
            }
            else
            {
                detail.Append(" | LegacyRecorderBusy: NOT RUN — the car has no RCCP_OtherAddons to host a recorder");
            }
            pass &= gateE;
            // The multiplayer case is not built in, so it is reported as unverified and pass is
            // set to false. With this line, replay-refusals reports a failure even when every
            // other case passes.
            detail.Append(" | Multiplayer: NOT COMPILED (RCCP_PHOTON && PHOTON_UNITY_NETWORKING not defined) — unverified");
            pass = false;



            // After all cases the world must still be live: no replay, the original time scale, no
            // input lock and a dynamic car body.
            bool worldUntouched = !RCCP_ReplayDirector.IsActive &&
                                  Time.timeScale == preScale &&
                                  !car.Inputs.ReplayLocked &&
                                  !car.Rigid.isKinematic;
            pass &= worldUntouched;

            Check("replay-refusals",
                pass,
                detail + " | world untouched afterwards=" + worldUntouched,
                "A StartReplay guard is missing or in the wrong order (a refused start still freezes / " +
                "locks / changes timeScale), the facade does not report NoDirector with one warning, " +
                "the multiplayer check does not see a Photon room (wrong define or property), or the " +
                "legacy recorder check does not see an RCCP_Recorder that is recording.");
        }



        /// <summary>
        /// Captures the state a replay freezes and its exit must restore. other, prop and either
        /// collider may be null. In that case the other-car and prop fields keep their defaults, so
        /// two snapshots taken with the same nulls compare equal on them, and pairIgnored is false.
        /// A car without Damage reads a filter of 0.
        /// </summary>
        WorldSnapshot ReadWorld(RCCP_CarController other, Rigidbody prop, Collider a, Collider b)
        {
            WorldSnapshot state = new WorldSnapshot();
            state.active = RCCP_ReplayDirector.IsActive;
            state.timeScale = Time.timeScale;
            state.audioPause = AudioListener.pause;
            state.carKinematic = car.Rigid.isKinematic;
            state.carLocked = car.Inputs.ReplayLocked;
            state.carGate = car.replaySuppressLiveContacts;
            state.carFilter = car.Damage != null ? car.Damage.damageFilter.value : 0;
            state.carPosition = car.Rigid.position;
            if (other != null)
            {
                state.otherKinematic = other.Rigid.isKinematic;
                state.otherLocked = other.Inputs != null && other.Inputs.ReplayLocked;
                state.otherGate = other.replaySuppressLiveContacts;
                state.otherPosition = other.Rigid.position;
            }
            if (prop != null)
            {
                state.propKinematic = prop.isKinematic;
                state.propPosition = prop.position;
            }
            state.pairIgnored = a != null && b != null && Physics.GetIgnoreCollision(a, b);
            return state;
        }

        /// <summary>
        /// Compares two snapshots field by field and appends each difference to diff as " name
        /// before-&gt;after"; it returns true only when diff is empty. Flags, time scale and the
        /// damage filter must match exactly, and positions must agree within 0.1 mm. A car that
        /// moved 0.0003 m adds " car moved 0.0003m".
        /// </summary>
        static bool SameWorld(WorldSnapshot x, WorldSnapshot y, out string diff)
        {
            StringBuilder sb = new StringBuilder();
            if (x.active != y.active) sb.Append(" active " + x.active + "->" + y.active);
            if (x.timeScale != y.timeScale) sb.Append(" timeScale " + x.timeScale + "->" + y.timeScale);
            if (x.audioPause != y.audioPause) sb.Append(" AudioListener.pause " + x.audioPause + "->" + y.audioPause);
            if (x.carKinematic != y.carKinematic) sb.Append(" car.isKinematic " + x.carKinematic + "->" + y.carKinematic);
            if (x.otherKinematic != y.otherKinematic) sb.Append(" other.isKinematic " + x.otherKinematic + "->" + y.otherKinematic);
            if (x.propKinematic != y.propKinematic) sb.Append(" prop.isKinematic " + x.propKinematic + "->" + y.propKinematic);
            if (x.carLocked != y.carLocked) sb.Append(" car.inputLock " + x.carLocked + "->" + y.carLocked);
            if (x.otherLocked != y.otherLocked) sb.Append(" other.inputLock " + x.otherLocked + "->" + y.otherLocked);
            if (x.carGate != y.carGate) sb.Append(" car.contactGate " + x.carGate + "->" + y.carGate);
            if (x.otherGate != y.otherGate) sb.Append(" other.contactGate " + x.otherGate + "->" + y.otherGate);
            if (x.carFilter != y.carFilter) sb.Append(" car.damageFilter " + x.carFilter + "->" + y.carFilter);
            if (x.pairIgnored != y.pairIgnored) sb.Append(" IgnoreCollision(car, other) " + x.pairIgnored + "->" + y.pairIgnored);
            if ((x.carPosition - y.carPosition).magnitude > 0.0001f) sb.Append(" car moved " + (x.carPosition - y.carPosition).magnitude.ToString("G3") + "m");
            if ((x.otherPosition - y.otherPosition).magnitude > 0.0001f) sb.Append(" other moved " + (x.otherPosition - y.otherPosition).magnitude.ToString("G3") + "m");
            if ((x.propPosition - y.propPosition).magnitude > 0.0001f) sb.Append(" prop moved " + (x.propPosition - y.propPosition).magnitude.ToString("G3") + "m");
            diff = sb.ToString();
            return diff.Length == 0;
        }



        /// <summary>
        /// Checks that each way a replay can be ended from outside restores the world: disabling
        /// the director, destroying it, OnApplicationQuit and OnApplicationPause. A second car and
        /// a loose cube add another car, a prop and a collision pair to compare. Each case starts
        /// its own replay, checks that the world froze, and compares the state before the start
        /// with the state after the ending.
        /// </summary>
        IEnumerator RunLifecycleGates()
        {
            RCCP_CarController other = SpawnTrackedCar(SecondCarTemplate(), new Vector3(9f, 0f, 0f));

            // A cube 7 m to the car's left and 0.6 m up, with its own Rigidbody, is the loose prop
            // the replay must hold kinematic.
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = "RCCP_ReplayProbe_T12Cube";
            cube.transform.position = car.transform.position - car.transform.right * 7f + Vector3.up * 0.6f;
            Rigidbody cubeBody = cube.AddComponent<Rigidbody>();
            spawnedObjects.Add(cube);
            yield return WaitSlotted(other, 2f, 8f);

            Collider carCollider = FirstBodyCollider(car.gameObject);
            Collider otherCollider = other != null ? FirstBodyCollider(other.gameObject) : null;
            StringBuilder detail = new StringBuilder("second car slotted=" + (other != null && director.Capture.SlotOf(other) >= 0));
            // pass starts false if the second car never got a slot, since the collision pair and
            // the other car's fields would then go untested.
            bool pass = other != null && director.Capture.SlotOf(other) >= 0;

            string[] cases = { "director disabled", "director destroyed", "OnApplicationQuit", "OnApplicationPause(true)" };
            for (int c = 0; c < cases.Length; c++)
            {
                RCCP_ReplayDirector target = director;
                // Case 1 must not destroy the scene's director, so that one is disabled and a
                // fresh scratch director on a new object is tested instead. disabledDirector and
                // scratchDirector let RestoreEdgeCaseSection undo both. The wait lasts at least
                // two game seconds before the scratch director's start.
                if (c == 1)
                {
                    director.enabled = false;
                    disabledDirector = director;
                    GameObject scratchObject = new GameObject("RCCP_ReplayProbe_T12ScratchDirector");
                    scratchDirector = scratchObject.AddComponent<RCCP_ReplayDirector>();
                    target = scratchDirector;
                    yield return WaitSlotted(other, 2f, 8f);
                }
                else
                {
                    yield return WaitGameSeconds(1.5f, false);
                }

                WorldSnapshot pre = ReadWorld(other, cubeBody, carCollider, otherCollider);
                RCCP_ReplayStartResult result = target.StartReplay();
                // Two frames let the start take effect before the frozen state is read.
                yield return null;
                yield return null;
                WorldSnapshot during = ReadWorld(other, cubeBody, carCollider, otherCollider);
                // frozen requires, two frames in, a running replay, a kinematic cube, a locked
                // player input and an ignored collision pair between the two cars.
                bool frozen = during.active && during.propKinematic && during.carLocked && during.pairIgnored;

                string why;
                bool same;
                if (c == 0)
                {
                    // Case 0: the state is read while the director is disabled, before it is
                    // turned back on.
                    target.enabled = false;
                    WorldSnapshot after = ReadWorld(other, cubeBody, carCollider, otherCollider);
                    same = SameWorld(pre, after, out why);
                    target.enabled = true;
                }
                else if (c == 1)
                {
                    // DestroyImmediate runs the scratch director's teardown now, so the next line
                    // reads the state after it. Destroy would act only at the end of the frame,
                    // and the read would still see the frozen world.
                    DestroyImmediate(scratchDirector.gameObject);
                    scratchDirector = null;
                    WorldSnapshot after = ReadWorld(other, cubeBody, carCollider, otherCollider);
                    same = SameWorld(pre, after, out why);
                    director.enabled = true;
                    disabledDirector = null;
                }
                else if (c == 2)
                {
                    // SendMessage calls the director's OnApplicationQuit handler directly, as if
                    // the application were quitting, without ending play.
                    target.SendMessage("OnApplicationQuit");
                    WorldSnapshot after = ReadWorld(other, cubeBody, carCollider, otherCollider);
                    same = SameWorld(pre, after, out why);
                }
                else
                {
                    // Case 3 expects a pause rather than an ending: the pause event must pause the
                    // replay with Time.timeScale at 0 while it stays active. Whether it is still
                    // paused after the resume event is reported but not required. The replay is
                    // then stopped explicitly and the world compared.
                    target.SendMessage("OnApplicationPause", true);
                    bool pausedByAppEvent = target.IsPaused && Time.timeScale == 0f && RCCP_ReplayDirector.IsActive;
                    target.SendMessage("OnApplicationPause", false);
                    bool pausedAfterResume = target.IsPaused;
                    target.StopReplay();
                    WorldSnapshot after = ReadWorld(other, cubeBody, carCollider, otherCollider);
                    bool worldSame = SameWorld(pre, after, out why);
                    same = pausedByAppEvent && worldSame;
                    // why is rebuilt so the detail shows the pause results first and any world
                    // difference after them.
                    why = "paused=" + pausedByAppEvent + " stillPausedAfterResumeFocus=" + pausedAfterResume +
                          (why.Length > 0 ? " diff:" + why : "");
                }

                // Every case also needs a Started result and a frozen world; without this, a case
                // whose start did nothing would pass its before/after comparison trivially.
                same &= result == RCCP_ReplayStartResult.Started && frozen;
                pass &= same;
                // Cases are labelled (a) to (d) from their index; for example, 'a' + 2 is 'c'.
                detail.Append(" | (" + (char)('a' + c) + ") " + cases[c] +
                              ": start=" + result + " froze(prop kinematic, input lock, pair ignored)=" + frozen +
                              " restored=" + same + (why.Length > 0 ? " [" + why + "]" : ""));
            }

            // The cube and the second car are removed, and dropped from spawnedObjects, before the
            // check is reported.
            DestroyTracked(spawnedObjects, cube);
            if (other != null) DestroyTracked(spawnedObjects, other.gameObject);



            Check("replay-lifecycle-restores",
                pass,
                detail.ToString(),
                "OnDisable / OnDestroy / OnApplicationQuit do not run the full world restore (time, " +
                "input lock, collision pairs, frozen bodies, contact gate, damageFilter, poses), so a " +
                "scene unload, a disabled director or quitting mid-replay leaves the game frozen or cars " +
                "locked; or OnApplicationPause(true) does not pause a playing replay.");
        }

        /// <summary>
        /// A loose prop near the car (a pillar knocked over) is recorded and replayed: on every
        /// replayed step it is held kinematic on its recorded pose (even frames compared), and the
        /// exit gives it back its live pose and its non-kinematic body.
        /// </summary>
        IEnumerator RunPropPosingGate()
        {
            GameObject pillar = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pillar.name = "RCCP_ReplayProbe_Pillar";
            pillar.transform.localScale = new Vector3(0.5f, 2f, 0.5f);
            pillar.transform.position = car.transform.position + car.transform.forward * 6f + car.transform.right * 3f + Vector3.up * 1f;
            Rigidbody pillarBody = pillar.AddComponent<Rigidbody>();
            pillarBody.mass = 20f;
            spawnedObjects.Add(pillar);
            // A push at its top topples it, so the recorded frames move.
            yield return WaitGameSeconds(1.2f, false);
            pillarBody.AddForceAtPosition(car.transform.forward * 150f, pillar.transform.position + Vector3.up, ForceMode.Impulse);
            yield return WaitGameSeconds(2f, false);

            // -1 when the capture has not listed the pillar as a prop. In that case no playback is
            // sampled and the check fails.
            int propIndex = System.Array.IndexOf(director.Capture.Props, pillarBody);
            // The pillar's live position before the start; after the exit it must be back within 1
            // mm.
            Vector3 livePosition = pillarBody.position;
            RCCP_ReplayStartResult result = director.StartReplay();
            int steps = 0, kinematicSteps = 0, compared = 0;
            float maxError = 0f;
            if (result == RCCP_ReplayStartResult.Started && propIndex >= 0)
            {
                RCCP_ReplayPlayback playback = director.Playback;
                long endFrame = playback.WindowEnd;
                // Plays the last 2.5 s of the timeline, or all of it if it is shorter. The push
                // happened 2 game seconds before the start, so this stretch includes the topple.
                director.Seek(Mathf.Max(0f, director.TimelineLength - 2.5f));
                director.SetPaused(false);
                float realStart = Time.realtimeSinceStartup;
                // The loop ends two frames before the window end, when the replay pauses, when it
                // ends, or after 20 real seconds.
                while (RCCP_ReplayDirector.IsActive && playback.Frame < endFrame - 2L && !director.IsPaused && Time.realtimeSinceStartup - realStart < 20f)
                {
                    // Read before the step's physics, right after the playback posed the prop.
                    yield return waitFixed;
                    steps++;
                    if (pillarBody.isKinematic)
                        kinematicSteps++;
                    long frame = playback.Frame;
                    // Odd frames and frames no longer in the buffer are skipped, as are steps
                    // where the prop has no recorded frame.
                    if (frame % 2L != 0L || !director.Buffer.Contains(frame))
                        continue;
                    RCCP_ReplayPropFrame recorded = director.Buffer.Prop(frame, propIndex);
                    if (!recorded.present)
                        continue;
                    // The error is in centimetres: a pillar 0.004 m off its recorded position
                    // gives 0.4, within the 1 cm limit.
                    maxError = Mathf.Max(maxError, (pillarBody.position - recorded.position).magnitude * 100f);
                    compared++;
                }
            }

            if (RCCP_ReplayDirector.IsActive)
                director.StopReplay();
            // restored needs a dynamic body again and a position within 1 mm of the one read
            // before the start.
            bool restored = !pillarBody.isKinematic && (pillarBody.position - livePosition).magnitude < 0.001f;
            DestroyTracked(spawnedObjects, pillar);

            // The posed prop is checked where it stands after the step's physics, so a kinematic
            // body held on the recorded even frame differs from it by less than a centimetre.
            Check("replay-prop-posing",
                result == RCCP_ReplayStartResult.Started && propIndex >= 0 && compared > 0 && maxError < 1f && kinematicSteps == steps && restored,
                "result=" + result + " propIndex=" + propIndex + " steps=" + steps + " kinematic=" + kinematicSteps +
                " even frames compared=" + compared + " maxError=" + maxError.ToString("F3") + "cm (limit < 1) | exit: live pose and body back=" + restored,
                "A recorded prop is not posed from its frames during the replay (it falls or drifts by its own physics), is not held kinematic while posed, or does not get its live pose and its dynamic body back on exit.");
        }

        /// <summary>
        /// Stepping a running replay allocates nothing: many playback steps (early, late and held)
        /// in one frame must stay within ALLOC_TOLERANCE_BYTES of the quiet frames.
        /// </summary>
        IEnumerator RunPlayingAllocGate()
        {
            yield return WaitGameSeconds(1.5f, false);
            RCCP_ReplayStartResult result = director.StartReplay();
            if (result != RCCP_ReplayStartResult.Started)
            {
                // A refused start fails the check at once. No replay is running, so there is
                // nothing to stop.
                Check("replay-playing-alloc-free", false, "result=" + result + " '" + director.LastStartMessage + "'", "StartReplay refused, so playback allocations could not be measured.");
                yield break;
            }

            RCCP_ReplayPlayback playback = director.Playback;
            // Pausing keeps playback from advancing during the quiet frames, so the explicit
            // batches below are the stepping being measured.
            director.SetPaused(true);
            // Records the engine's "GC Allocated In Frame" counter with room for one sample.
            // LastValue is the byte count of the last completed frame, so each read follows a
            // yield.
            Unity.Profiling.ProfilerRecorder recorder = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Memory, "GC Allocated In Frame", 1, Unity.Profiling.ProfilerRecorderOptions.Default);
            long quiet = long.MaxValue, control = long.MaxValue, stepping = long.MaxValue;
            try
            {
                // Two frames pass before measuring, so allocations made by the start and the pause
                // are not counted.
                yield return null;
                yield return null;
                // The quiet baseline is the minimum over ALLOC_BASELINE_FRAMES idle frames. Taking
                // the minimum ignores frames in which something else happened to allocate.
                for (int i = 0; i < ALLOC_BASELINE_FRAMES; i++)
                {
                    yield return null;
                    quiet = System.Math.Min(quiet, recorder.LastValue);
                }

                // The positive control allocates on purpose, and control is its smallest frame.
                // alive below requires control to exceed quiet by at least 8 bytes per control
                // object, which shows the counter sees allocations at all.
                for (int i = 0; i < ALLOC_REPEATS; i++)
                {
                    RunPositiveControl();
                    yield return null;
                    control = System.Math.Min(control, recorder.LastValue);
                }

                // Each batch plays a stretch without recorded impacts (re-applying a dent is not a
                // per-step cost), from a seek in a frame of its own (a seek raises the state events),
                // short of the window's end (reaching it pauses the replay).
                int batch = (int)System.Math.Min(200L, playback.WindowEnd - playback.WindowStart - 2L);
                long from = playback.WindowStart;
                // Moves the start past any recorded event inside the stretch. With a window from 0
                // to 1000 and an event at frame 150, from becomes 151. The batch is then cut to
                // fit the window, here min(200, 1000 − 151 − 2) = 200, and it never goes below 0.
                for (int e = 0; e < director.Buffer.EventCount; e++)
                {
                    long eventFrame = director.Buffer.EventAt(e).frame;
                    if (eventFrame >= from && eventFrame <= from + batch)
                        from = eventFrame + 1L;
                }

                batch = (int)System.Math.Max(0L, System.Math.Min(batch, playback.WindowEnd - from - 2L));
                for (int i = 0; i < ALLOC_REPEATS; i++)
                {
                    // Seek takes seconds, so the frame offset from the window start is multiplied
                    // by the buffer's step length. The yield that follows gives the seek a frame
                    // of its own.
                    director.Seek((from - playback.WindowStart) * director.Buffer.StepSeconds);
                    yield return null;
                    // All steps of one batch run inside a single frame, so that frame's total
                    // covers the whole batch. stepping keeps the smallest total over ALLOC_REPEATS
                    // batches.
                    for (int s = 0; s < batch; s++)
                    {
                        playback.EarlyStep();
                        playback.LateStep();
                        playback.HoldStep();
                    }

                    yield return null;
                    stepping = System.Math.Min(stepping, recorder.LastValue);
                }
            }
            finally
            {
                // The finally disposes the profiler recorder and clears the references in
                // controlSink that the positive control filled.
                recorder.Dispose();
                System.Array.Clear(controlSink, 0, controlSink.Length);
            }

            director.StopReplay();
            // Example: if control exceeds quiet by 4000 bytes and ALLOC_CONTROL_OBJECTS is 100,
            // that is 40 bytes each, so alive is true. If stepping is still long.MaxValue, no
            // batch was measured and the check fails.
            bool alive = (control - quiet) / (float)ALLOC_CONTROL_OBJECTS >= 8f;
            Check("replay-playing-alloc-free", alive && stepping <= quiet + ALLOC_TOLERANCE_BYTES && stepping != long.MaxValue,
                "quiet=" + quiet + " B control=" + control + " B (alive=" + alive + ") impact-free early+late+hold steps per frame=" + stepping + " B (limit " + (quiet + ALLOC_TOLERANCE_BYTES) + " B)",
                "The playback step allocates (a GetComponent, a list, a closure or boxing per step), so a replay feeds the garbage collector every physics step.");
        }

        /// <summary>
        /// A car that joins while a replay plays is left alone (not recorded, not frozen, not locked),
        /// and a participant destroyed mid-replay neither stops the replay nor breaks its exit.
        /// </summary>
        IEnumerator RunMidReplayJoinGate()
        {
            // A car spawned 9 m to the right is recorded for at least 1.5 game seconds, so it
            // takes part in the replay.
            RCCP_CarController doomed = SpawnTrackedCar(SecondCarTemplate(), new Vector3(9f, 0f, 0f));
            yield return WaitSlotted(doomed, 1.5f, 8f);
            bool doomedSlotted = doomed != null && director.Capture.SlotOf(doomed) >= 0;
            // errorsBefore lets the check count only errors raised from this point on.
            int errorsBefore = edgeCaseErrors;

            RCCP_ReplayStartResult result = director.StartReplay();
            bool started = result == RCCP_ReplayStartResult.Started;
            RCCP_CarController joined = null;
            bool joinedFree = false, joinedUnrecorded = false, keptPlaying = false;
            if (started)
            {
                // Playback runs from the timeline start, so it is playing while a car joins and
                // the participant is removed.
                director.Seek(0f);
                director.SetPaused(false);
                // The joining car is spawned 9 m to the left and checked half a game second later.
                // It must have no capture slot, and it must be dynamic, unlocked and with live
                // contacts on.
                joined = SpawnTrackedCar(SecondCarTemplate(), new Vector3(-9f, 0f, 0f));
                yield return WaitGameSeconds(0.5f, false);
                joinedUnrecorded = joined != null && director.Capture.SlotOf(joined) < 0;
                joinedFree = joined != null && !joined.Rigid.isKinematic && !joined.Inputs.ReplayLocked && !joined.replaySuppressLiveContacts;

                // The participant is destroyed mid-playback. One frame later the timeline position
                // is read, and it must advance over the next half second.
                if (doomed != null)
                    DestroyTracked(spawnedObjects, doomed.gameObject);
                yield return null;
                float before = director.TimelinePosition;
                yield return WaitGameSeconds(0.5f, false);
                keptPlaying = RCCP_ReplayDirector.IsActive && director.TimelinePosition > before;
                director.StopReplay();
            }

            // One physics step passes after the exit before the player car is checked.
            yield return waitFixed;
            bool carLive = !car.Rigid.isKinematic && !car.Inputs.ReplayLocked && !RCCP_ReplayDirector.IsActive;
            int errors = edgeCaseErrors - errorsBefore;
            if (joined != null)
                DestroyTracked(spawnedObjects, joined.gameObject);

            Check("replay-mid-replay-join",
                started && doomedSlotted && joinedUnrecorded && joinedFree && keptPlaying && carLive && errors == 0,
                "result=" + result + " participant slotted=" + doomedSlotted + " | joined mid-replay: unrecorded=" + joinedUnrecorded + " live (not kinematic, not locked, contacts on)=" + joinedFree +
                " | participant destroyed mid-replay: replay kept playing=" + keptPlaying + " | after exit the player car is live=" + carLive + " errors=" + errors,
                "A car spawned during a replay is taken into it (slotted, frozen or locked), or a participant destroyed mid-replay throws in playback, stops the replay or breaks its restore.");
        }

        /// <summary>
        /// Two cars collide under a tiny damage snapshot budget: each keeps its own newest snapshot
        /// (the floor), and the over-budget warning latches once. Then a start that fails half way
        /// (a repair listener throws during the damage restore) is rolled back: the world is as
        /// before, no replay runs.
        /// </summary>
        IEnumerator RunSnapshotPerCarAndRollbackGates()
        {
            // The budget is saved here and put back after the snapshot check.
            float savedBudget = director.damageSnapshotBudgetMB;
            RCCP_CarController other = SpawnTrackedCar(SecondCarTemplate(), new Vector3(0f, 0f, 14f));
            yield return WaitSlotted(other, 1f, 8f);
            // The tiny budget is set only after the second car has a slot.
            director.damageSnapshotBudgetMB = TRIM_PROBE_BUDGET_MB;

            // The player drives into the parked car ahead until they touch, then holds.
            liveImpacts = 0;
            // liveImpacts counts collisions through OnProbeCollisionEnter while countImpacts is
            // on. The player drives at full throttle until the first impact, 6 game seconds or 20
            // real seconds, whichever comes first.
            countImpacts = true;
            RCCP_Events.OnRCCPCollisionEnter += OnProbeCollisionEnter;
            controlHandle = car.Inputs.AcquireControl(this, true);
            float gameStart = Time.time, realStart = Time.realtimeSinceStartup;
            while (liveImpacts == 0 && Time.time - gameStart < 6f && Time.realtimeSinceStartup - realStart < 20f)
            {
                driveInputs.Reset();
                driveInputs.throttleInput = 1f;
                controlHandle.Set(driveInputs);
                yield return waitFixed;
            }

            RCCP_Events.OnRCCPCollisionEnter -= OnProbeCollisionEnter;
            countImpacts = false;
            yield return WaitGameSeconds(1.5f, true);
            ReleaseControl();

            // Under the small budget, each car must still hold its own damage snapshot.
            bool playerKept = director.Capture.HasSnapshotFor(car);
            bool otherKept = other != null && director.Capture.HasSnapshotFor(other);
            // The over-budget latch is a private field of RCCP_ReplayCapture, read by reflection.
            // If the field is not found, latched is false and the check fails.
            System.Reflection.FieldInfo latch = typeof(RCCP_ReplayCapture).GetField("budgetExceededByFloorWarned", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            bool latched = latch != null && (bool)latch.GetValue(director.Capture);
            director.damageSnapshotBudgetMB = savedBudget;
            Check("replay-snapshot-per-car",
                liveImpacts > 0 && playerKept && otherKept && latched,
                "impacts=" + liveImpacts + " snapshots=" + director.Capture.SnapshotCount + " (" + director.Capture.SnapshotBytes + " B, budget " + TRIM_PROBE_BUDGET_MB + " MB) player kept=" + playerKept + " other kept=" + otherKept + " over-budget warning latched=" + latched,
                "The budget eviction drops a vehicle's only (newest) snapshot, so its pre-impact damage can no longer be replayed, or the floor over the budget is not reported once.");

            // The rollback: a repair listener that throws makes the start fail while it restores
            // the window's damage base.
            Collider carCollider = FirstBodyCollider(car.gameObject);
            Collider otherCollider = other != null ? FirstBodyCollider(other.gameObject) : null;
            RCCP_DeformationSolver solver = car.DeformationSolver;
            // The car's deformation solver is turned off for the rollback start, if it was on, and
            // recorded in disabledSolver so RestoreEdgeCaseSection can turn it back on if the
            // re-enable below is not reached.
            if (solver != null && solver.enabled)
            {
                solver.enabled = false;
                disabledSolver = solver;
            }

            // The handler throws with INJECTED_FAILURE_MARKER in its message. OnEdgeCaseLog skips
            // messages containing the marker, and the check looks for it in LastStartMessage to
            // confirm this exception caused the failure.
            throwingRepairHandler = vehicle => throw new System.InvalidOperationException(INJECTED_FAILURE_MARKER + " (repair listener)");
            RCCP_Events.OnRCCPRepaired += throwingRepairHandler;
            // No prop is passed, so the comparison covers the cars, time, audio pause, damage
            // filter and collision pair.
            WorldSnapshot pre = ReadWorld(other, null, carCollider, otherCollider);
            RCCP_ReplayStartResult result = director.StartReplay();
            WorldSnapshot after = ReadWorld(other, null, carCollider, otherCollider);
            // The handler is removed straight after the start so no later repair throws.
            RCCP_Events.OnRCCPRepaired -= throwingRepairHandler;
            throwingRepairHandler = null;
            if (disabledSolver != null)
            {
                disabledSolver.enabled = true;
                disabledSolver = null;
            }

            bool same = SameWorld(pre, after, out string why);
            Check("replay-failed-start-rollback",
                result == RCCP_ReplayStartResult.Failed && !RCCP_ReplayDirector.IsActive && same && director.LastStartMessage.Contains(INJECTED_FAILURE_MARKER),
                "result=" + result + " '" + director.LastStartMessage + "' world as before=" + same + (why.Length > 0 ? " [" + why + "]" : ""),
                "An exception during StartReplay leaves the world frozen (time, input lock, collision pairs, kinematic bodies, contact gate) or a replay half running, instead of rolling back to the live state and returning Failed.");

            // Removes the second car and repairs the player car, which the collision damaged,
            // before the next section.
            if (other != null)
                DestroyTracked(spawnedObjects, other.gameObject);
            RCCP.Repair(car);
        }

        /// <summary>
        /// A recorded prop destroyed mid-replay is dropped from the replay without an error, the
        /// exit restores everything else, and the next discovery no longer lists it.
        /// </summary>
        IEnumerator RunPropPurgeGate()
        {
            // A box 5 m to the right waits two game seconds so a discovery pass lists it among the
            // props.
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = "RCCP_ReplayProbe_PurgedProp";
            box.transform.position = car.transform.position + car.transform.right * 5f + Vector3.up * 0.6f;
            Rigidbody body = box.AddComponent<Rigidbody>();
            spawnedObjects.Add(box);
            yield return WaitGameSeconds(2f, false);

            bool listed = System.Array.IndexOf(director.Capture.Props, body) >= 0;
            int errorsBefore = edgeCaseErrors;
            RCCP_ReplayStartResult result = director.StartReplay();
            bool keptPlaying = false;
            if (result == RCCP_ReplayStartResult.Started)
            {
                // The replay plays from the start for 0.3 game seconds before the box is destroyed
                // during playback.
                director.Seek(0f);
                director.SetPaused(false);
                yield return WaitGameSeconds(0.3f, false);
                DestroyTracked(spawnedObjects, box);
                yield return null;
                float before = director.TimelinePosition;
                yield return WaitGameSeconds(0.5f, false);
                keptPlaying = RCCP_ReplayDirector.IsActive && director.TimelinePosition > before;
                director.StopReplay();
            }

            // A discovery pass runs once a second.
            yield return WaitGameSeconds(1.2f, false);
            bool purged = true;
            // ReferenceEquals matches this exact object. Unity's == treats every destroyed object
            // as null, so it would also match any other destroyed entry in Props.
            for (int p = 0; p < director.Capture.Props.Length; p++)
                if (ReferenceEquals(director.Capture.Props[p], body)) purged = false;
            int errors = edgeCaseErrors - errorsBefore;
            // After the exit, the player car must be dynamic and unlocked.
            bool carLive = !car.Rigid.isKinematic && !car.Inputs.ReplayLocked;

            Check("replay-prop-purge",
                result == RCCP_ReplayStartResult.Started && listed && keptPlaying && purged && carLive && errors == 0,
                "result=" + result + " prop listed=" + listed + " replay kept playing after the prop was destroyed=" + keptPlaying + " purged from the props=" + purged + " car live after exit=" + carLive + " errors=" + errors,
                "A recorded prop destroyed during a replay throws in playback or in the restore, stops the replay, or stays listed (a dead reference) in the capture's props.");
        }
    }
}
