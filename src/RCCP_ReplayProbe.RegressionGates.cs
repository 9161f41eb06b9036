/*
 * Runs the replay probe's regression gates and helpers as coroutines that drive the probe's car
 * through a live drive and a replay, then judge the live state left behind. Each gate acquires car
 * input through controlHandle, pushes driveInputs every physics step, starts and stops the
 * director's replay, and writes a named pass or fail result through Check or CheckNotProvoked.
 * Every wait is capped in real seconds, since a paused replay can stop game time. The first
 * timeout for a gate goes into waitTimeouts, and later waits for that gate give up at once. Fields
 * such as midShiftGain and trimResult carry values from run coroutines and collision callbacks
 * back to the gate that judges them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace QualeVo
{
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Gives a height above the car's body, used to drop a box onto it. The start value is the
        /// car's pivot plus 1.5, so a car with no usable collider still gets a height. Example: a
        /// pivot at y 0.4 with a roof collider topping at 2.3 gives 2.3, while a roof at 1.2 gives
        /// 1.9.
        /// </summary>
        private static float TopOf(RCCP_CarController vehicle)
        {
            float top = vehicle.transform.position.y + 1.5f;
            Collider[] componentsInChildren = vehicle.GetComponentsInChildren<Collider>();
            for (int i = 0; i < componentsInChildren.Length; i++)
            {
                // Triggers and wheel colliders are skipped, so only solid body shapes can raise
                // the top.
                if (!componentsInChildren[i].isTrigger && !(componentsInChildren[i] is WheelCollider))
                {
                    top = Mathf.Max(top, componentsInChildren[i].bounds.max.y);
                }
            }
            return top;
        }

        /// <summary>
        /// Teleports the car to a pose from rest. Velocities are zeroed first, so the body does not
        /// carry its old motion into the new pose.
        /// </summary>
        private static void PlaceBody(RCCP_CarController vehicle, Vector3 position, Quaternion rotation)
        {
            Rigidbody rigid = vehicle.Rigid;
            rigid.linearVelocity = Vector3.zero;
            rigid.angularVelocity = Vector3.zero;
            rigid.position = position;
            rigid.rotation = rotation;
            // The transform is set as well as the rigidbody, so the transform shows the new pose
            // before the next physics step syncs it.
            vehicle.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Picks the first prototype vehicle as a template. It falls back to the probe's own car
        /// when there is no prototype content, no list, an empty list, or an empty first slot.
        /// </summary>
        private RCCP_CarController PrototypeTemplate()
        {
            RCCP_PrototypeContent instance = RCCP_PrototypeContent.Instance;
            // Unity's overloaded != is used here, so a destroyed instance or vehicle counts as
            // missing as well as a null one.
            if (!(instance != null) || instance.vehicles == null || instance.vehicles.Length == 0 || !(instance.vehicles[0] != null))
            {
                return car;
            }
            return instance.vehicles[0];
        }

        /// <summary>
        /// Returns the first demo vehicle whose name matches exactly, case included. It returns
        /// null when there is no demo list or no match, so callers must handle null.
        /// </summary>
        private static RCCP_CarController FindDemoVehicle(string vehicleName)
        {
            RCCP_DemoVehicles instance = RCCP_DemoVehicles.Instance;
            if (instance == null || instance.vehicles == null)
            {
                return null;
            }
            for (int i = 0; i < instance.vehicles.Length; i++)
            {
                if (instance.vehicles[i] != null && instance.vehicles[i].name == vehicleName)
                {
                    return instance.vehicles[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Runs once per physics step, so its samples line up with rigidbody updates rather than
        /// rendered frames.
        /// </summary>
        private void FixedUpdate()
        {
            // Clip sampling is independent of the restore sample below, and both can run in the
            // same step.
            if (clipSampling)
            {
                SampleClipStep();
            }
            // A restore sample is taken only on request and only when the car and its rigidbody
            // exist. Otherwise the request stays pending for a later step.
            if (!restoreSampleRequested || car == null || car.Rigid == null)
            {
                return;
            }
            // Clearing the request first makes each request produce exactly one sample.
            restoreSampleRequested = false;
            Rigidbody rigid = car.Rigid;
            restoredPosition = rigid.position;
            restoredRotation = rigid.rotation;
            restoredVelocity = rigid.linearVelocity;
            restoredAngularVelocity = rigid.angularVelocity;
            // Cars without a gearbox report gear 0.
            restoredGear = ((car.Gearbox != null) ? car.Gearbox.currentGear : 0);
            // The reference pose is written and then read straight back. The two read-back values
            // show what the rigidbody API returns for a pose written in the same step, next to the
            // restored state captured above.
            rigid.position = restoreReferencePosition;
            rigid.rotation = restoreReferenceRotation;
            apiRoundTripPosition = rigid.position;
            apiRoundTripRotation = rigid.rotation;
            // Tells the waiting code that every restored and round-trip value above is filled for
            // this request.
            restoreSampled = true;
        }

        /// <summary>
        /// The regression gates run one after another. Each one skips itself when a replay is still
        /// active, so a gate that leaves a replay running turns the later gates into skips instead
        /// of false results.
        /// </summary>
        private IEnumerator RunRegressionGates()
        {
            // Each gate runs to its end before the next one starts, so the time scale, audio pause
            // and car input one gate restores are in place for the next.
            yield return RunPhotoModeTimeScaleGate();
            yield return RunMidShiftGate();
            yield return RunBrokenPartGate();
            yield return RunNoLiveContactEffectsGate();
            yield return RunTrimTerminatesGate();
        }

        /// <summary>
        /// Gives a value for a coroutine to yield that waits one physics step. A gate that has
        /// already timed out gets null, a single frame, so it exits quickly. With no replay and
        /// time running, the shared waitFixed is enough. Otherwise a real-time polled wait is used,
        /// because a paused replay may never advance fixed time.
        /// </summary>
        private object WaitForReplayStep(string gate, string waitingFor)
        {
            if (waitTimeouts.ContainsKey(gate))
            {
                return null;
            }
            if (!RCCP_ReplayDirector.IsActive && Time.timeScale > 0f)
            {
                return waitFixed;
            }
            // Covers an active replay and a zero time scale, where a physics-step yield could wait
            // forever.
            return PollReplayStep(gate, waitingFor);
        }

        /// <summary>
        /// Polls once per frame until Time.fixedTime changes, meaning a physics step ran, or until
        /// REPLAY_STEP_TIMEOUT real seconds pass. The timeout is then recorded under the gate.
        /// </summary>
        private IEnumerator PollReplayStep(string gate, string waitingFor)
        {
            float previousFixedTime = Time.fixedTime;
            float realStart = Time.realtimeSinceStartup;
            do
            {
                yield return null;
                // A change in fixedTime is the only sign of a completed physics step that works at
                // any time scale.
                if (Time.fixedTime != previousFixedTime)
                {
                    yield break;
                }
            }
            while (Time.realtimeSinceStartup - realStart < REPLAY_STEP_TIMEOUT);
            // Reached only when the loop ran out of real time without seeing a step.
            RecordWaitTimeout(gate, waitingFor, REPLAY_STEP_TIMEOUT);
        }

        /// <summary>
        /// Runs a step enumerator in its own coroutine and watches it from here, so a hung
        /// enumerator cannot block the caller past the real deadline. On timeout, this coroutine
        /// records the failure and returns. The child coroutine is not stopped here.
        /// </summary>
        private IEnumerator RunReplaySteps(IEnumerator steps, string gate, string waitingFor, float timeout)
        {
            ReplayStepWait wait = new ReplayStepWait();
            // The deadline is fixed once at the start. Progress stamps only feed the seconds
            // reported with a timeout.
            wait.deadline = Time.realtimeSinceStartup + timeout;
            wait.lastProgress = Time.realtimeSinceStartup;
            // The shared wait object is how the child reports completion and its last progress
            // time back to this loop.
            StartCoroutine(AdvanceReplaySteps(steps, wait));
            while (!wait.completed)
            {
                if (Time.realtimeSinceStartup > wait.deadline)
                {
                    // The reported seconds are the time since the last step the child finished,
                    // not the full wait.
                    RecordWaitTimeout(gate, waitingFor + " (" + (wait.deadline - wait.start).ToString("F1") + " s without progress or completion)", Time.realtimeSinceStartup - wait.lastProgress);
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Unrolls the enumerator by hand and re-yields each value, so Unity's scheduler honours
        /// nested yield instructions and coroutines the steps produce.
        /// </summary>
        private IEnumerator AdvanceReplaySteps(IEnumerator steps, ReplayStepWait wait)
        {
            while (steps.MoveNext())
            {
                yield return steps.Current;
                // Stamped after each resumption, so lastProgress marks when the last yielded wait
                // finished.
                wait.lastProgress = Time.realtimeSinceStartup;
            }
            // Set only when the enumerator ends on its own. A timed-out watcher has already left
            // by then.
            wait.completed = true;
        }

        /// <summary>
        /// Adds a failing result for the gate the first time it times out. Later timeouts for the
        /// same gate are ignored, so each gate reports at most one timeout. Other waits check the
        /// same entry to stop early.
        /// </summary>
        private void RecordWaitTimeout(string gate, string waitingFor, float seconds)
        {
            if (!waitTimeouts.ContainsKey(gate))
            {
                CheckResult check = new CheckResult();
                check.name = gate;
                check.pass = false;
                check.detail = "timed out waiting for " + waitingFor + " after " + seconds.ToString("F2") + " unscaled seconds; timeScale=" + Time.timeScale.ToString();
                check.whatFails = "The probe wait did not complete before its unscaled deadline.";
                waitTimeouts.Add(gate, check);
                // The same result object goes into the lookup and into the result list, so both
                // refer to one entry.
                results.Add(check);
                Debug.Log("RCCP_ReplayProbe: FAIL " + gate + " — " + check.detail);
            }
        }

        /// <summary>
        /// Waits a number of game seconds by counting physics steps, each worth
        /// Time.fixedDeltaTime. Example: 1.5 s at a 0.02 s step needs 75 steps. The whole wait is
        /// capped at 3 real seconds, and a single step that takes over 3 real seconds ends it. With
        /// hold set, neutral input is pushed every step, so the car coasts instead of keeping its
        /// last input.
        /// </summary>
        private IEnumerator WaitGameSeconds(float seconds, bool hold = false, string gate = null)
        {
            float deadline = Time.realtimeSinceStartup + 3f;
            float elapsed = 0f;
            while (elapsed < seconds && Time.realtimeSinceStartup <= deadline)
            {
                // A timeout already recorded for this gate ends the wait at once.
                if (gate != null && waitTimeouts.TryGetValue(gate, out var _))
                {
                    break;
                }
                float previousFixedTime = Time.fixedTime;
                float lastProgress = Time.realtimeSinceStartup;
                // Spins frame by frame until fixedTime moves on, 3 real seconds pass, or the gate
                // times out elsewhere.
                while (Time.fixedTime == previousFixedTime && Time.realtimeSinceStartup - lastProgress <= 3f && (gate == null || !waitTimeouts.TryGetValue(gate, out var _)))
                {
                    yield return null;
                }
                // A stall on one step ends the whole wait. The check after the loop decides
                // whether to report it.
                if (Time.realtimeSinceStartup - lastProgress > 3f)
                {
                    break;
                }
                if (gate == null || !waitTimeouts.ContainsKey(gate))
                {
                    // driveInputs is reset and pushed each step, so stale throttle from an earlier
                    // phase does not drive the car while the probe waits.
                    if (hold)
                    {
                        driveInputs.Reset();
                        if (controlHandle != null)
                        {
                            controlHandle.Set(driveInputs);
                        }
                    }
                    // Time is counted in fixed steps, not by Time.time, so the count matches
                    // simulated physics even while rendering lags.
                    elapsed += Time.fixedDeltaTime;
                }
            }
            // With a gate, a timeout is recorded when the real deadline passed before enough game
            // time elapsed. Without a gate, one is recorded only when real time ran more than 3 s
            // past the deadline. Nothing is recorded if the gate already has a timeout.
            if ((gate == null || !waitTimeouts.ContainsKey(gate)) && ((gate != null && Time.realtimeSinceStartup > deadline && elapsed < seconds) || Time.realtimeSinceStartup - deadline > 3f))
            {
                // A wait without a gate reports under a shared fallback name, so it still shows up
                // once in the results.
                RecordWaitTimeout(gate ?? "replay-probe-game-seconds", "game seconds " + elapsed.ToString("F2") + " / " + seconds.ToString("F2") + " while timeScale=" + Time.timeScale.ToString(), 3.0001f);
            }
        }

        /// <summary>
        /// Starts a replay, pauses it, enters photo mode, then stops the replay while photo mode is
        /// still on. It checks that the time scale, photo mode and audio pause end up as they were
        /// before the replay.
        /// </summary>
        private IEnumerator RunPhotoModeTimeScaleGate()
        {
            // A replay left running by an earlier gate turns this gate into a failed skip instead
            // of a misleading result.
            if (director == null || RCCP_ReplayDirector.IsActive)
            {
                Check("replay-photomode-timescale", pass: false, "no director, or a replay is still active", "StopReplay restores Time.timeScale while photo mode is still active, so photo mode's own exit later writes back the replay's paused timeScale (0) and the game stays frozen after the replay; or SetPaused writes Time.timeScale while photo mode owns it; or AudioListener.pause is not captured at start and restored at exit.");
                yield break;
            }
            // Lets the live drive record 1.5 game seconds, so StartReplay has frames to play.
            yield return WaitGameSeconds(1.5f, hold: false);
            // An inactive photo-mode component is accepted too. A new host is created only when
            // none exists at all.
            RCCP_PhotoMode found = UnityEngine.Object.FindAnyObjectByType<RCCP_PhotoMode>(FindObjectsInactive.Include);
            bool createdHost = false;
            if (found == null)
            {
                probePhotoModeHost = new GameObject("RCCP_ReplayProbe_PhotoMode");
                found = probePhotoModeHost.AddComponent<RCCP_PhotoMode>();
                createdHost = true;
            }
            // These captures are the reference values the pass check compares against after the
            // stop.
            float timeScaleBefore = Time.timeScale;
            bool audioPausedBefore = AudioListener.pause;
            RCCP_ReplayStartResult result = director.StartReplay();
            bool started = result == RCCP_ReplayStartResult.Started;
            bool entered = false;
            float timeScaleInPhotoWhilePaused = -1f;
            if (started)
            {
                // Pausing before photo mode starts lets photo mode begin while the replay holds
                // the time scale.
                director.SetPaused(true);
                found.EnterPhotoMode();
                entered = RCCP_PhotoMode.IsActive;
                // One frame passes, so photo mode and the paused replay settle before the time
                // scale is read.
                yield return null;
                timeScaleInPhotoWhilePaused = Time.timeScale;
                // The stop happens while photo mode is still active, which is the order the gate
                // is built to check.
                director.StopReplay();
            }
            float timeScaleAfterStop = Time.timeScale;
            bool photoActiveAfterStop = RCCP_PhotoMode.IsActive;
            bool audioPausedAfterExit = AudioListener.pause;
            // Cleanup after the values are read. Photo mode is left and the probe's own host
            // removed, so later gates start without photo mode.
            if (RCCP_PhotoMode.IsActive && found != null)
            {
                found.ExitPhotoMode();
            }
            if (probePhotoModeHost != null)
            {
                UnityEngine.Object.Destroy(probePhotoModeHost);
                probePhotoModeHost = null;
            }
            // The time scale and audio pause are forced back to their start values, so a failing
            // result here does not freeze or mute later gates.
            if (Time.timeScale != timeScaleBefore)
            {
                Time.timeScale = timeScaleBefore;
            }
            AudioListener.pause = audioPausedBefore;
            string detail = "result=" + result.ToString() + " photoEntered=" + entered.ToString() + " timeScale pre=" + timeScaleBefore.ToString() + " inPhotoWhilePaused=" + timeScaleInPhotoWhilePaused.ToString() + " afterStopReplay=" + timeScaleAfterStop.ToString() + " photoActiveAfterStop=" + photoActiveAfterStop.ToString() + " AudioListener.pause pre=" + audioPausedBefore.ToString() + " afterStop=" + audioPausedAfterExit.ToString() + " photoHostCreatedByProbe=" + createdHost.ToString();
            // Passes only when the replay started, photo mode was entered, and after StopReplay
            // the time scale and audio pause match their start values and photo mode is off.
            Check("replay-photomode-timescale", started && entered && timeScaleAfterStop == timeScaleBefore && !photoActiveAfterStop && audioPausedAfterExit == audioPausedBefore, detail, "StopReplay restores Time.timeScale while photo mode is still active, so photo mode's own exit later writes back the replay's paused timeScale (0) and the game stays frozen after the replay; or SetPaused writes Time.timeScale while photo mode owns it; or AudioListener.pause is not captured at start and restored at exit.");
        }

        /// <summary>
        /// Compares a full-throttle second after a replay that began mid-shift with the same second
        /// in a run without a replay. A result counts as provoked only when the run without a
        /// replay gained at least MIDSHIFT_MIN_CONTROL_KMH.
        /// </summary>
        private IEnumerator RunMidShiftGate()
        {
            RCCP_Gearbox gearbox = car.Gearbox;
            if (director == null || gearbox == null || RCCP_ReplayDirector.IsActive)
            {
                Check("replay-restore-mid-shift", pass: false, "no director / gearbox, or a replay is still active", "Restore writes back a captured shiftingNow = true. The ShiftTo coroutine that owned the flag finished during the replay, so nothing clears it again, the gearbox parks in Neutral and RCCP_Clutch holds the clutch pressed — no drive after the replay. Judged against a no-replay control run of the same car (ruling R22): the post-replay full-throttle second must gain what the control gains, within tolerance. Also fails when the control itself did not drive (not provoked).");
                yield break;
            }
            // Normally shifts from gear 1 to gear 0. Example: five ratios give start gear 1 and
            // target 0. A single ratio clamps the start to 0, so the target becomes 1.
            int startGear = Mathf.Clamp(1, 0, Mathf.Max(0, gearbox.gearRatios.Length - 1));
            int target = ((startGear == 0) ? 1 : 0);
            // The settle time is at least half a second. Example: a shiftingTime of 0.1 s gives
            // 0.5 s, and 0.4 s gives 1.2 s.
            float settle = Mathf.Max(0.5f, gearbox.shiftingTime * 3f);
            // The run without a replay goes first. Its gain and shift flags are copied out before
            // the replay run overwrites the shared midShift fields.
            yield return MidShiftRun(startGear, target, settle, withReplay: false);
            float controlGain = midShiftGain;
            bool controlShiftingAtStart = midShiftShiftingAtStart;
            bool controlShiftingAfter = midShiftShiftingAfter;
            yield return MidShiftRun(startGear, target, settle, withReplay: true);
            float replayGain = midShiftGain;
            // The tolerance is the larger of an absolute margin and a share of the control gain.
            // Example: a 20 km/h control gain with a relative factor r gives max(absolute margin,
            // 20·r).
            float tolerance = Mathf.Max(MIDSHIFT_ABS_TOLERANCE_KMH, MIDSHIFT_REL_TOLERANCE * Mathf.Abs(controlGain));
            bool controlProvoked = controlGain >= MIDSHIFT_MIN_CONTROL_KMH;
            bool judged = Mathf.Abs(replayGain - controlGain) <= tolerance;
            bool started = midShiftResult == RCCP_ReplayStartResult.Started;
            string detail = "result=" + midShiftResult.ToString() + " shift " + startGear.ToString() + "->" + target.ToString() + " | replay run: shiftingAtStart=" + midShiftShiftingAtStart.ToString() + " last replayed frame recorded Shifting=" + midShiftLastFrameShifting.ToString() + " (must be true: provoked) shiftingNow just before StopReplay=" + midShiftShiftingBeforeExit.ToString() + " shiftingAfterExit=" + midShiftShiftingAfter.ToString() + " gearAfterExit=" + midShiftGearAfter.ToString() + " full-throttle 1 s gain=" + replayGain.ToString("F2") + " km/h | no-replay control: shiftingAtStart=" + controlShiftingAtStart.ToString() + " shiftingAfterWait=" + controlShiftingAfter.ToString() + " gain=" + controlGain.ToString("F2") + " km/h (must be >= " + MIDSHIFT_MIN_CONTROL_KMH.ToString() + ", else not provoked) | |replay - control|=" + Mathf.Abs(replayGain - controlGain).ToString("F2") + " km/h (limit <= " + tolerance.ToString("F2") + " = max(" + MIDSHIFT_ABS_TOLERANCE_KMH.ToString() + ", " + 25f.ToString() + "% of control))";
            // This separate check judges only the replay run's flags: the shift was under way when
            // the replay started, the last replayed step still showed it, and it had cleared after
            // StopReplay.
            Check("replay-restore-mid-shift-replay-run", started && midShiftShiftingAtStart && midShiftLastFrameShifting && !midShiftShiftingAfter, detail, "Restore writes back a captured shiftingNow = true. The ShiftTo coroutine that owned the flag finished during the replay, so nothing clears it again, the gearbox parks in Neutral and RCCP_Clutch holds the clutch pressed — no drive after the replay. Judged against a no-replay control run of the same car (ruling R22): the post-replay full-throttle second must gain what the control gains, within tolerance. Also fails when the control itself did not drive (not provoked).");
            // When the control never reached the minimum gain, the comparison says nothing about
            // the replay, so the result is marked not provoked instead of pass or fail.
            if (!controlProvoked)
            {
                CheckNotProvoked("replay-restore-mid-shift", "NOT PROVOKED (the no-replay control itself never gained " + MIDSHIFT_MIN_CONTROL_KMH.ToString() + " km/h): " + detail, "Restore writes back a captured shiftingNow = true. The ShiftTo coroutine that owned the flag finished during the replay, so nothing clears it again, the gearbox parks in Neutral and RCCP_Clutch holds the clutch pressed — no drive after the replay. Judged against a no-replay control run of the same car (ruling R22): the post-replay full-throttle second must gain what the control gains, within tolerance. Also fails when the control itself did not drive (not provoked).");
            }
            else
            {
                Check("replay-restore-mid-shift", judged, detail, "Restore writes back a captured shiftingNow = true. The ShiftTo coroutine that owned the flag finished during the replay, so nothing clears it again, the gearbox parks in Neutral and RCCP_Clutch holds the clutch pressed — no drive after the replay. Judged against a no-replay control run of the same car (ruling R22): the post-replay full-throttle second must gain what the control gains, within tolerance. Also fails when the control itself did not drive (not provoked).");
            }
        }

        /// <summary>
        /// One trial, either a control run or a replay run. It seeds the start gear, drives full
        /// throttle for 1 game second, starts a shift to the target gear, then either lets it
        /// finish or replays across it. After committing the gear, it measures the speed gained in
        /// one more full-throttle second into midShiftGain.
        /// </summary>
        private IEnumerator MidShiftRun(int startGear, int target, float wait, bool withReplay)
        {
            RCCP_Gearbox g = car.Gearbox;
            midShiftGain = 0f;
            midShiftShiftingAfter = false;
            if (withReplay)
            {
                // Seeded as not started, so a replay run that exits before StartReplay does not
                // read as a started replay.
                midShiftResult = RCCP_ReplayStartResult.IncompatibleCapture;
            }
            // The probe takes over input, and the values pushed through controlHandle drive the
            // car until ReleaseControl.
            controlHandle = car.Inputs.AcquireControl(this, true);
            yield return WaitForControllerReady(car, 1f, "midshift-" + withReplay.ToString() + "-before-gear");
            // The immediate selection skips a shift, so the start gear is in place without
            // starting a shift.
            bool sel = g.SelectGearExternally(startGear, immediate: true);
            yield return WaitForControllerReady(car, 1f, "midshift-" + withReplay.ToString() + "-after-gear");
            // If the seed fails, this run ends after releasing control, and midShiftGain stays 0.
            if (!sel || g.currentGear != startGear)
            {
                Check("replay-restore-mid-shift-seed-" + withReplay.ToString(), pass: false, "gear request did not settle (sel=" + sel.ToString() + " gear=" + g.currentGear.ToString() + " want=" + startGear.ToString() + ")", "The probe could not seed the stated start gear, so the experiment would judge the wrong gear.");
                ReleaseControl();
                yield break;
            }
            float t0 = Time.time;
            float realStart = Time.realtimeSinceStartup;
            // Both caps apply: 1 game second, or 3 real seconds if game time runs slowly.
            while (Time.time - t0 < 1f && Time.realtimeSinceStartup - realStart < 3f)
            {
                driveInputs.throttleInput = 1f;
                driveInputs.brakeInput = 0f;
                driveInputs.steerInput = 0f;
                driveInputs.handbrakeInput = 0f;
                driveInputs.clutchInput = 0f;
                driveInputs.nosInput = 0f;
                if (controlHandle != null)
                {
                    controlHandle.Set(driveInputs);
                }
                yield return waitFixed;
            }
            // Full throttle must not have shifted the gearbox. Otherwise v0 and the shift would
            // begin from the wrong gear.
            if (g.currentGear != startGear)
            {
                Check("replay-restore-mid-shift-preshift-" + withReplay.ToString(), pass: false, "gear changed while the shift was being provoked (" + startGear.ToString() + " -> " + g.currentGear.ToString() + "); the provocation touched the throttle while the gearbox was still neutralised", "The experiment could not put the gearbox back into a clean first-gear state.");
                ReleaseControl();
                yield break;
            }
            // v0 is taken before the shift, so the gain covers the whole shift and the following
            // second.
            float v0 = Mathf.Abs(car.speed);
            // Starts a real shift. shiftingNow read right after shows whether the shift began.
            g.selectGear(target);
            midShiftShiftingAtStart = g.shiftingNow;
            // Seeds the last-frame flag in case the replay loop below never samples a step.
            midShiftLastFrameShifting = midShiftShiftingAtStart;
            if (withReplay)
            {
                // Control is released before the replay, so the probe's input does not compete
                // with playback.
                ReleaseControl();
                // StartReplay is called on a fresh physics-step boundary, so the replay captures
                // the state right after the shift began.
                yield return WaitForDirectorStepBoundary(2f, "replay-gearbox-pre-start");
                long lastProgress = director.currentFrame;
                // Captured with the shift still running, so the replay restore has a shift in
                // flight to write back.
                midShiftResult = director.StartReplay();
                if (midShiftResult != RCCP_ReplayStartResult.Started)
                {
                    yield break;
                }
                // Waits for the replay's first step. Once the replay is active, that wait ends
                // after one step.
                yield return WaitForDirectorStepProgress(lastProgress, 3f, "replay-gearbox-initial");
                float timeline = director.TimelineLength;
                ReplayStepWait replayWait = new ReplayStepWait();
                replayWait.deadline = Time.realtimeSinceStartup + 5f;
                replayWait.lastProgress = Time.realtimeSinceStartup;
                // Plays the whole timeline unpaused in a child coroutine, capped at 5 real
                // seconds, while this loop samples the gearbox.
                StartCoroutine(AdvanceReplaySteps(DriveReplayUntilAtLeast(timeline, 5f), replayWait));
                float lastShiftSampleTime = -1f;
                while (RCCP_ReplayDirector.IsActive && !replayWait.completed)
                {
                    if (Time.realtimeSinceStartup > replayWait.deadline)
                    {
                        RecordWaitTimeout("replay-gearbox-mid-shift-" + withReplay.ToString(), "completed replay of " + timeline.ToString("F1") + " s without progress for " + 5f.ToString() + " s (timeScale=" + Time.timeScale.ToString() + ")", Time.realtimeSinceStartup - replayWait.lastProgress);
                        break;
                    }
                    yield return null;
                    // Sampling only when game time moved keeps the recorded shift flag tied to a
                    // played step, not a repeated frame.
                    if (Time.time != lastShiftSampleTime)
                    {
                        lastShiftSampleTime = Time.time;
                        midShiftLastFrameShifting = g.shiftingNow;
                    }
                }
                // Read just before the stop, to tell whether the flag was set during playback or
                // written back by the restore.
                midShiftShiftingBeforeExit = g.shiftingNow;
                // StopReplay is also called on a step boundary, so the restore lands between
                // physics steps.
                yield return WaitForDirectorStepBoundary(1f, "replay-gearbox-" + withReplay.ToString() + "-stop");
                director.StopReplay();
                // Read right after StopReplay, so it shows the value the restore left behind.
                midShiftShiftingAfter = g.shiftingNow;
                midShiftGearAfter = g.currentGear;
                // The probe takes input back for the measured full-throttle second.
                controlHandle = car.Inputs.AcquireControl(this, true);
                yield return WaitForControllerReady(car, 1f, "midshift-" + withReplay.ToString() + "-after-restore");
            }
            else
            {
                yield return WaitForControllerReady(car, 1f, "midshift-control-before-shift");
                t0 = Time.time;
                realStart = Time.realtimeSinceStartup;
                // The control run simply lets the shift finish on its own over the settle time,
                // capped at 3 real seconds.
                while (Time.time - t0 < wait && Time.realtimeSinceStartup - realStart < 3f)
                {
                    yield return null;
                }
                midShiftShiftingAfter = g.shiftingNow;
                yield return WaitForControllerReady(car, 1f, "midshift-control-after-shift");
            }
            // CommitGear runs in both branches, so the measured second starts from the same
            // gearbox step.
            g.CommitGear();
            yield return WaitForControllerReady(car, 1f, "midshift-" + withReplay.ToString() + "-after-commit");
            t0 = Time.time;
            realStart = Time.realtimeSinceStartup;
            // The measured second uses the same input and caps as the seeding drive, so both runs
            // get equal conditions.
            while (Time.time - t0 < 1f && Time.realtimeSinceStartup - realStart < 3f)
            {
                driveInputs.throttleInput = 1f;
                driveInputs.brakeInput = 0f;
                driveInputs.steerInput = 0f;
                driveInputs.handbrakeInput = 0f;
                driveInputs.clutchInput = 0f;
                driveInputs.nosInput = 0f;
                if (controlHandle != null)
                {
                    controlHandle.Set(driveInputs);
                }
                yield return waitFixed;
            }
            // Speed is compared as absolute values. Example: 12 km/h before the shift and 30 km/h
            // after the second gives a gain of 18.
            midShiftGain = Mathf.Abs(car.speed) - v0;
            ReleaseControl();
        }

        /// <summary>
        /// Waits at least one physics step, then until the car takes input again: enabled, in
        /// control, its engine running and no shift under way. Records a timeout for the gate
        /// after the given real seconds.
        /// </summary>
        private IEnumerator WaitForControllerReady(RCCP_CarController vehicle, float timeout, string gate)
        {
            float realStart = Time.realtimeSinceStartup;
            yield return WaitForReplayStep(gate, "the car's next physics step");
            // A null vehicle ends the wait at once. A car without an engine or gearbox skips that
            // part of the test.
            while (vehicle != null && !(vehicle.isActiveAndEnabled && vehicle.canControl && (vehicle.Engine == null || vehicle.Engine.engineRunning) && (vehicle.Gearbox == null || !vehicle.Gearbox.shiftingNow)))
            {
                if (Time.realtimeSinceStartup - realStart > timeout)
                {
                    RecordWaitTimeout(gate, "the car to take input again (no shift under way, engine running)", Time.realtimeSinceStartup - realStart);
                    yield break;
                }

                // Each retry waits one more physics step through WaitForReplayStep, so the wait
                // also advances while a replay holds time.
                yield return WaitForReplayStep(gate, "the car's next physics step");
            }
        }

        /// <summary>
        /// Waits until the next physics step has run (the director's step boundary), or records a
        /// timeout for the gate after the given real seconds.
        /// </summary>
        private IEnumerator WaitForDirectorStepBoundary(float timeout, string gate)
        {
            float previousFixedTime = Time.fixedTime;
            float realStart = Time.realtimeSinceStartup;
            // Polled per frame in real time, so a paused replay or zero time scale still ends in a
            // timeout rather than a hang.
            while (Time.fixedTime == previousFixedTime)
            {
                if (Time.realtimeSinceStartup - realStart > timeout)
                {
                    RecordWaitTimeout(gate, "the director's next physics step", Time.realtimeSinceStartup - realStart);
                    yield break;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Waits until the director has stepped past the given recording frame: a later frame
        /// recorded, or a replay step run. Records a timeout for the gate after the given real
        /// seconds.
        /// </summary>
        private IEnumerator WaitForDirectorStepProgress(long lastProgress, float timeout, string gate)
        {
            float realStart = Time.realtimeSinceStartup;
            do
            {
                // Each pass waits one more physics step. If a timeout is recorded, this wait ends
                // too, since that timeout is already reported.
                yield return WaitForDirectorStepBoundary(timeout, gate);
                if (waitTimeouts.ContainsKey(gate))
                    yield break;
            }
            while (!RCCP_ReplayDirector.IsActive && director.currentFrame <= lastProgress && Time.realtimeSinceStartup - realStart <= timeout);

            // No timeout is recorded once the replay is active, since its first step counts as
            // progress.
            if (!RCCP_ReplayDirector.IsActive && director.currentFrame <= lastProgress)
                RecordWaitTimeout(gate, "the director to record past frame " + lastProgress, Time.realtimeSinceStartup - realStart);
        }

        /// <summary>
        /// Plays the running replay forward (unpaused) until its position reaches the given seconds,
        /// it stops at its end, or the real seconds run out; yields once per frame.
        /// </summary>
        private IEnumerator DriveReplayUntilAtLeast(float seconds, float timeout)
        {
            float realStart = Time.realtimeSinceStartup;
            // The replay is unpaused first, or its position would never advance toward the target.
            if (RCCP_ReplayDirector.IsActive)
                director.SetPaused(false);
            // The loop also ends if the director pauses, for example at the end of its timeline.
            while (RCCP_ReplayDirector.IsActive && director.TimelinePosition < seconds && !director.IsPaused && Time.realtimeSinceStartup - realStart < timeout)
                yield return null;
        }

        /// <summary>
        /// Switches a car's broken headlight and exhaust off before the replay, runs and stops the
        /// replay, switches them back on, and checks that the broken-part effect simulates again,
        /// unpaused, under live input.
        /// </summary>
        private IEnumerator RunBrokenPartGate()
        {
            if (director == null || RCCP_ReplayDirector.IsActive || car.BrokenPartEffect == null)
            {
                Check("replay-broken-part-effect-restore", pass: false, "no director / BrokenPartEffect, or a replay is still active", "The broken-part effects are made offline for a replay and must be switched back on for the live drive afterwards; if they stay paused or disabled, the exhaust and broken headlight never run again after the replay.");
                yield break;
            }
            bool partsPresent = car.BrokenPartEffect.headLight != null && car.BrokenPartEffect.exhaust != null;
            // Both parts must exist and both be on. Only then does the probe switch them off and
            // later back on, so the probe never turns on parts that were already off.
            bool recordedDisabled = partsPresent && car.BrokenPartEffect.headLight.enabled && car.BrokenPartEffect.exhaust.gameObject.activeSelf;
            if (recordedDisabled)
            {
                car.BrokenPartEffect.headLight.enabled = false;
                car.BrokenPartEffect.exhaust.gameObject.SetActive(value: false);
            }
            RCCP_ReplayStartResult result = director.StartReplay();
            bool started = result == RCCP_ReplayStartResult.Started;
            // These values are read right after StartReplay, so the effect's during-replay state
            // is captured before any wait.
            string pillarDetail = "result=" + result.ToString() + " partsPresent=" + partsPresent.ToString() + " recordedDisabled=" + recordedDisabled.ToString() + " duringReplay: simulatePause=" + car.BrokenPartEffect.simulatePause.ToString() + " isSimulating=" + car.BrokenPartEffect.isSimulating.ToString() + " headLight.enabled=" + (car.BrokenPartEffect.headLight != null && car.BrokenPartEffect.headLight.enabled).ToString() + " exhaust.activeSelf=" + (car.BrokenPartEffect.exhaust != null && car.BrokenPartEffect.exhaust.gameObject.activeSelf).ToString() + " made framed=" + director.BrokenPartsMadeOfflineLastStart.ToString() + " deferred(snapshot not yet captured)=" + director.BrokenPartsConversionDeferredByLastStart.ToString();
            if (!started)
            {
                // If the replay did not start, the parts the probe switched off are switched back
                // on before reporting, so the car is left as found.
                if (recordedDisabled)
                {
                    car.BrokenPartEffect.headLight.enabled = true;
                    car.BrokenPartEffect.exhaust.gameObject.SetActive(value: true);
                }
                Check("replay-broken-part-effect-restore", pass: false, pillarDetail + " — replay did not start", "The broken-part effects are made offline for a replay and must be switched back on for the live drive afterwards; if they stay paused or disabled, the exhaust and broken headlight never run again after the replay.");
                yield break;
            }
            // The replay stays paused for the wait, so no frame is played back while the effect is
            // inspected.
            director.SetPaused(pause: true);
            bool simWhilePaused = car.BrokenPartEffect.simulatePause;
            yield return WaitGameSeconds(1f, hold: false);
            director.StopReplay();
            // The parts come back on only after StopReplay, matching a live drive that resumes
            // after the replay.
            if (recordedDisabled)
            {
                car.BrokenPartEffect.headLight.enabled = true;
                car.BrokenPartEffect.exhaust.gameObject.SetActive(value: true);
            }
            // Throttle is applied so the car drives live, which the effect needs before it
            // simulates.
            driveInputs.throttleInput = 1f;
            controlHandle = car.Inputs.AcquireControl(this, true);
            if (controlHandle != null)
            {
                controlHandle.Set(driveInputs);
            }
            yield return null;
            float waitReal = Time.realtimeSinceStartup;
            // Waits up to 3 real seconds for the effect to start simulating, so a slow restart is
            // not judged too early.
            while (!car.BrokenPartEffect.isSimulating && Time.realtimeSinceStartup - waitReal < 3f)
            {
                yield return null;
            }
            bool simAfter = car.BrokenPartEffect.isSimulating;
            bool pausedAfter = car.BrokenPartEffect.simulatePause;
            ReleaseControl();
            // Passes only with both parts present, the effect simulating, and its pause cleared
            // after the replay.
            Check("replay-broken-part-effect-restore", partsPresent && simAfter && !pausedAfter, pillarDetail + " pausedWhilePlaying=" + simWhilePaused.ToString() + " simulatingAfterStop=" + simAfter.ToString() + " simulatePauseAfterStop=" + pausedAfter.ToString(), "The broken-part effects are made offline for a replay and must be switched back on for the live drive afterwards; if they stay paused or disabled, the exhaust and broken headlight never run again after the replay.");
        }

        /// <summary>
        /// Places a wall ahead of the car during a replay. It checks that no crash audio sources
        /// appear and no collision events fire from contacts that happen only in playback.
        /// </summary>
        private IEnumerator RunNoLiveContactEffectsDamageAudioGate()
        {
            RCCP_CarController target = car;
            if (director == null || RCCP_ReplayDirector.IsActive || target == null || target.Damage == null || target.Damage.Audio == null || target.Damage.Audio.crashSound == null || target.Damage.Audio.crashSound.audioClips == null)
            {
                Check("replay-no-live-contact-effects", pass: false, "no director / damage collision effects, or a replay is still active", "Contacts that only happen in playback fire live crash effects: the probe placed a wall in the replayed car's path and counted new pooled crash audio sources and collision events during a 1 s replay.");
                yield break;
            }
            HashSet<AudioSource> sources = new HashSet<AudioSource>();
            // The first count marks every existing audio source as seen, so the count after the
            // replay includes only sources created during it.
            int baseline = CountNewCrashSources(sources, target.Damage.Audio);
            RCCP_ReplayStartResult result = director.StartReplay();
            bool started = result == RCCP_ReplayStartResult.Started;
            int collisions = 0;
            // The handler only counts, so any collision event for any car adds to the total while
            // subscribed.
            RCCP_Events.onRCCPCollisionEnter handler = delegate
            {
                collisions++;
            };
            if (started)
            {
                Vector3 forward = Vector3.ProjectOnPlane(target.transform.forward, Vector3.up).normalized;
                // A car pointing nearly straight up or down has no usable flat forward, so world
                // forward is used instead.
                if (forward.sqrMagnitude < 0.01f)
                {
                    forward = Vector3.forward;
                }
                GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "RCCP_ReplayProbe_ContactEffectWall";
                wall.transform.localScale = new Vector3(10f, 6f, 1f);
                // The wall is 10 m wide and 6 m tall, 24 m ahead of the car and 1.3 m up, facing
                // along the car's flat forward.
                wall.transform.SetPositionAndRotation(target.transform.position + forward * 24f + Vector3.up * 1.3f, Quaternion.LookRotation(forward));
                RCCP_Events.OnRCCPCollisionEnter += handler;
                yield return WaitGameSeconds(1f, hold: false, "replay-no-live-contact-effects");
                // The handler is removed before StopReplay, so live contacts after the replay are
                // not counted.
                RCCP_Events.OnRCCPCollisionEnter -= handler;
                director.StopReplay();
                UnityEngine.Object.Destroy(wall);
            }
            int actual = CountNewCrashSources(sources, target.Damage.Audio);
            string detail = "result=" + result.ToString() + " newCrashSources=" + actual.ToString() + " baselineSources=" + baseline.ToString() + " collisionEvents=" + collisions.ToString() + " directorActive=" + RCCP_ReplayDirector.IsActive.ToString();
            // Passes only when the replay started and neither a new crash source nor a collision
            // event appeared.
            Check("replay-no-live-contact-effects", started && actual == 0 && collisions == 0, detail, "Contacts that only happen in playback fire live crash effects: the probe placed a wall in the replayed car's path and counted new pooled crash audio sources and collision events during a 1 s replay.");
        }

        /// <summary>
        /// Counts audio sources under the probe's car that were not seen before and whose clip is
        /// one of the crash clips. Sources are searched under the probe's car, not under the owner
        /// of the given audio component.
        /// </summary>
        private int CountNewCrashSources(HashSet<AudioSource> seen, RCCP_Audio audio)
        {
            AudioSource[] componentsInChildren = car.GetComponentsInChildren<AudioSource>(includeInactive: true);
            int count = 0;
            for (int i = 0; i < componentsInChildren.Length; i++)
            {
                AudioSource audioSource = componentsInChildren[i];
                // Add runs before the clip test, so a source is marked seen even when its clip is
                // null, and is never counted later.
                if (audioSource == null || !seen.Add(audioSource) || audioSource.clip == null)
                {
                    continue;
                }
                AudioClip[] audioClips = audio.crashSound.audioClips;
                foreach (AudioClip audioClip in audioClips)
                {
                    if (audioClip == audioSource.clip)
                    {
                        count++;
                        // Leaving the inner loop after the first match counts each source at most
                        // once.
                        break;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Lowers the damage snapshot budget so impact snapshots get evicted, then drives into a
        /// wall. When a damaging impact with an evicted snapshot lands on the newest recorded
        /// frame, StartReplay is called from the collision callback. The gate checks that the call
        /// returned, and how.
        /// </summary>
        private IEnumerator RunTrimTerminatesGate()
        {
            if (director == null || RCCP_ReplayDirector.IsActive || car.Damage == null)
            {
                Check("replay-trim-terminates", pass: false, "no director / RCCP_Damage, or a replay is still active", "ResolveBaseSnapshots never terminates (WindowStart clamped to WindowEnd and the same evicted event found again) when the first damaging impact's snapshot is gone and the impact sits on the last recorded frame — StartReplay hangs; or StartReplay returns Started with a zero-length window. Also fails when the provocation (a damaging impact with an evicted snapshot on the newest frame) never happened.");
                yield break;
            }
            // The old budget is saved, and restored once the drive ends.
            trimSavedBudget = director.damageSnapshotBudgetMB;
            director.damageSnapshotBudgetMB = TRIM_PROBE_BUDGET_MB;
            controlHandle = car.Inputs.AcquireControl(this, true);
            // The car coasts under neutral input for 1.5 game seconds, so frames are recorded
            // before the impact drive.
            yield return WaitGameSeconds(1.5f, hold: true);
            ReleaseControl();
            // Arms the collision handler and resets its outputs, so values from an earlier run
            // cannot be mistaken for this provocation.
            trimArmed = true;
            trimCalled = false;
            trimResult = RCCP_ReplayStartResult.Started;
            trimMessage = "";
            trimEventFrame = -1L;
            trimWindowSeconds = -1f;
            RCCP_Events.OnRCCPCollisionEnter += OnTrimCollision;
            // Only damage events from the next recorded frame onward count as the wall hit.
            yield return WallImpactDrive(director.Buffer.NextFrame, keepWall: false);
            RCCP_Events.OnRCCPCollisionEnter -= OnTrimCollision;
            trimArmed = false;
            // The budget is put back as soon as the drive ends, and trimSavedBudget set to -1
            // marks that no budget is outstanding.
            director.damageSnapshotBudgetMB = trimSavedBudget;
            trimSavedBudget = -1f;
            // A StartReplay from the callback may have left a replay running, which would turn
            // later gates into skips.
            if (RCCP_ReplayDirector.IsActive)
            {
                director.StopReplay();
            }
            controlHandle = car.Inputs.AcquireControl(this, true);
            yield return WaitGameSeconds(0.3f, hold: true);
            ReleaseControl();
            // Started counts only with a window of at least 1 s. trimWindowSeconds starts at -1
            // and stays -1 for any other result.
            bool gateResult = trimResult == RCCP_ReplayStartResult.Started && trimWindowSeconds >= 1f;
            string detail = (trimCalled ? "provoked" : "NOT PROVOKED") + " (a damaging wall impact at " + wallSpeedAtImpact.ToString("F1") + " km/h whose snapshot was already evicted, on the newest frame): provokedOnNewestFrame=" + trimCalled.ToString() + " eventFrame=" + trimEventFrame.ToString() + " result=" + trimResult.ToString() + " (StartReplay returned in " + trimCallMs.ToString("F2") + " ms) window=" + trimWindowSeconds.ToString("F2") + "s message='" + trimMessage + "' budget=" + TRIM_PROBE_BUDGET_MB.ToString() + " MB (probe-written, live director only)";
            if (!trimCalled)
            {
                CheckNotProvoked("replay-trim-terminates", detail, "ResolveBaseSnapshots never terminates (WindowStart clamped to WindowEnd and the same evicted event found again) when the first damaging impact's snapshot is gone and the impact sits on the last recorded frame — StartReplay hangs; or StartReplay returns Started with a zero-length window. Also fails when the provocation (a damaging impact with an evicted snapshot on the newest frame) never happened.");
            }
            else
            {
                // BufferTooShort is also accepted, since it is a clean refusal rather than an
                // endless loop or an empty window.
                Check("replay-trim-terminates", trimResult == RCCP_ReplayStartResult.BufferTooShort || gateResult, detail, "ResolveBaseSnapshots never terminates (WindowStart clamped to WindowEnd and the same evicted event found again) when the first damaging impact's snapshot is gone and the impact sits on the last recorded frame — StartReplay hangs; or StartReplay returns Started with a zero-length window. Also fails when the provocation (a damaging impact with an evicted snapshot on the newest frame) never happened.");
            }
        }

        /// <summary>
        /// Collision callback for the trim gate. It fires at most once per arming, and only for the
        /// probe's car while the director has a buffer.
        /// </summary>
        private void OnTrimCollision(RCCP_CarController vehicle, Collision collision)
        {
            if (!trimArmed || vehicle != car || director == null || director.Buffer == null)
            {
                return;
            }
            long currentFrame = director.currentFrame;
            // The impact must sit on the newest buffered frame, the case the gate targets, and a
            // negative frame means nothing is recorded yet.
            if (currentFrame < 0 || currentFrame != director.Buffer.NewestFrame)
            {
                return;
            }
            bool provoked = false;
            for (int i = 0; i < director.Buffer.EventCount; i++)
            {
                RCCP_ReplayEvent replayEvent = director.Buffer.EventAt(i);
                // A snapshot id of 0 or more whose snapshot lookup returns null marks an event
                // that referred to a snapshot that is now evicted.
                if (replayEvent.frame == currentFrame && replayEvent.snapshotId >= 0 && director.Capture.GetSnapshot(replayEvent.snapshotId) == null)
                {
                    provoked = true;
                }
            }
            if (provoked)
            {
                // Disarming before StartReplay keeps collisions raised during the call from
                // re-entering this handler.
                trimArmed = false;
                trimEventFrame = currentFrame;
                float callStart = Time.realtimeSinceStartup;
                trimResult = director.StartReplay();
                // The call duration is measured in real time, in milliseconds.
                trimCallMs = (Time.realtimeSinceStartup - callStart) * 1000f;
                trimMessage = director.LastStartMessage;
                // The window length is kept only when the replay started. It stays -1 otherwise.
                trimWindowSeconds = ((trimResult == RCCP_ReplayStartResult.Started) ? director.TimelineLength : (-1f));
                trimCalled = true;
            }
        }

        /// <summary>
        /// Drives the car straight into a new wall at WALL_DISTANCE until the director records a
        /// damage event with a snapshot for this car at or after fromFrame. Impact speed and peak
        /// speed are left in the wall fields.
        /// </summary>
        private IEnumerator WallImpactDrive(long fromFrame, bool keepWall)
        {
            // The event scan below filters by this capture slot, so impacts by other cars are
            // ignored.
            int slot = director.Capture.SlotOf(car);
            wallEventFound = false;
            wallSnapshotFound = false;
            wallEventFrame = -1L;
            wallEventSnapshotId = -1;
            wallSpeedAtImpact = 0f;
            wallPeakSpeed = 0f;
            controlHandle = car.Inputs.AcquireControl(this, true);
            // One held game second lets the car settle before its forward direction is taken.
            yield return WaitGameSeconds(1f, hold: true);
            Vector3 direction = Vector3.ProjectOnPlane(car.transform.forward, Vector3.up).normalized;
            if (impactWall != null)
            {
                UnityEngine.Object.Destroy(impactWall);
            }
            // Any wall left from an earlier drive is destroyed first, so only one impact wall
            // exists.
            impactWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            impactWall.name = "RCCP_ReplayProbe_ImpactWall";
            impactWall.transform.localScale = new Vector3(14f, 4f, 1f);
            impactWall.transform.SetPositionAndRotation(car.transform.position + direction * WALL_DISTANCE + Vector3.up * 1.5f, Quaternion.LookRotation(direction));
            // Two physics steps pass, so the new collider is in the physics scene before the drive
            // starts.
            yield return waitFixed;
            yield return waitFixed;
            float t0 = Time.time;
            float realStart = Time.realtimeSinceStartup;
            float lastKmh = 0f;
            // Capped at 10 game seconds or 40 real seconds, whichever comes first.
            while (!wallEventFound && Time.time - t0 < 10f && Time.realtimeSinceStartup - realStart < 40f)
            {
                float kmh = Mathf.Abs(car.speed);
                wallPeakSpeed = Mathf.Max(wallPeakSpeed, kmh);
                lastKmh = kmh;
                // Full throttle below WALL_TARGET_KMH, coasting above it, so the car holds roughly
                // the target speed into the wall.
                driveInputs.throttleInput = ((kmh < WALL_TARGET_KMH) ? 1f : 0f);
                driveInputs.brakeInput = 0f;
                driveInputs.steerInput = 0f;
                driveInputs.handbrakeInput = 0f;
                driveInputs.clutchInput = 0f;
                driveInputs.nosInput = 0f;
                if (controlHandle != null)
                {
                    controlHandle.Set(driveInputs);
                }
                yield return waitFixed;
                // The event list is scanned after each physics step, and the first matching event
                // ends the drive.
                RCCP_ReplayBuffer buffer = director.Buffer;
                for (int i = 0; i < buffer.EventCount; i++)
                {
                    RCCP_ReplayEvent replayEvent = buffer.EventAt(i);
                    if (replayEvent.slot == slot && replayEvent.frame >= fromFrame && replayEvent.snapshotId >= 0)
                    {
                        wallEventFound = true;
                        wallEventFrame = replayEvent.frame;
                        wallEventSnapshotId = replayEvent.snapshotId;
                        wallSnapshotFound = director.Capture.GetSnapshot(replayEvent.snapshotId) != null;
                        // lastKmh was read before this step, so the impact speed is the speed just
                        // before the hit.
                        wallSpeedAtImpact = lastKmh;
                        break;
                    }
                }
            }
            // One more held second lets the crash settle before control is released.
            yield return WaitGameSeconds(1f, hold: true);
            ReleaseControl();
            // With keepWall set, the wall stays in impactWall for the caller to use or remove.
            if (!keepWall && impactWall != null)
            {
                UnityEngine.Object.Destroy(impactWall);
                impactWall = null;
            }
        }

        /// <summary>
        /// Spawns a heavy box above the car, ready to fall onto its roof.
        /// </summary>
        private GameObject SpawnDropBox()
        {
            float topY = TopOf(car);
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = "RCCP_ReplayProbe_DropBox";
            box.transform.localScale = new Vector3(0.8f, 0.5f, 0.8f);
            // The car position is flattened to the ground plane and moved 1.2 m forward, then the
            // height is set 4 m above the top. Example: a car at (10, 0.5, 20) facing +z with a
            // top of 2 puts the box at (10, 6, 21.2).
            box.transform.position = new Vector3(0f, topY + 4f, 0f) + Vector3.ProjectOnPlane(car.transform.position + car.transform.forward * 1.2f, Vector3.up);
            Rigidbody rigidbody = box.AddComponent<Rigidbody>();
            // A 3000 kg mass makes the landing strong enough to act on the car.
            rigidbody.mass = 3000f;
            return box;
        }

        /// <summary>
        /// Returns the first enabled, active, solid collider under root that is not a wheel, or
        /// null when there is none.
        /// </summary>
        private static Collider FirstBodyCollider(GameObject root)
        {
            // Inactive children are included in the search but then rejected by the
            // active-in-hierarchy test, so only live colliders are returned.
            Collider[] componentsInChildren = root.GetComponentsInChildren<Collider>(includeInactive: true);
            for (int i = 0; i < componentsInChildren.Length; i++)
            {
                if (componentsInChildren[i] != null && componentsInChildren[i].enabled && componentsInChildren[i].gameObject.activeInHierarchy && !componentsInChildren[i].isTrigger && !(componentsInChildren[i] is WheelCollider))
                {
                    return componentsInChildren[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Entry point that starts the rewind experiment as a coroutine on this component.
        /// </summary>
        public void RunRewindExperiment()
        {
            StartCoroutine(RunRewindExperimentRoutine());
        }

        /// <summary>
        /// Records the car's body state, drives full throttle for 5 game seconds while the director
        /// records, then rewinds the same number of steps. The restored state must match the
        /// recorded start exactly.
        /// </summary>
        private IEnumerator RunRewindToOriginRoutine()
        {
            if (!(director != null) || !(car != null) || !(car.Rigid != null))
            {
                CheckNotProvoked("replay-rewind-restores-state", "no car/rigidbody/director — nothing to rewind", "");
                yield break;
            }
            // Two game seconds of settling come first, so the origin state is taken from a car at
            // rest.
            yield return WaitGameSeconds(2f, hold: false);
            RCCP_Stability stability = car.Stability;
            // Rounded up, so the drive covers at least 5 s. Example: a 0.02 f step is slightly
            // below 0.02, so 5 divided by it is just over 250, giving 251 steps.
            int steps = (int)Math.Ceiling(5.0 / Time.fixedDeltaTime);
            long probeStart = director.currentFrame;
            Track live = new Track();
            // The origin is copied before any input is applied, so it is the state the rewind must
            // reproduce.
            CopyState(live, car);
            controlHandle = car.Inputs.AcquireControl(this, true);
            driveInputs.throttleInput = 1f;
            driveInputs.steerInput = 0f;
            driveInputs.brakeInput = 0f;
            driveInputs.handbrakeInput = 0f;
            driveInputs.clutchInput = 0f;
            driveInputs.nosInput = 0f;
            for (int i = 0; i < steps; i++)
            {
                if (controlHandle != null)
                {
                    controlHandle.Set(driveInputs);
                }
                yield return waitFixed;
            }
            ReleaseControl();
            // Recording counts only when the director is still recording and its frame moved past
            // the start.
            bool recorded = RCCP_ReplayDirector.IsRecording && director.currentFrame > probeStart;
            Check("replay-track-recording", recorded, "director recording after 5 s of live drive: IsRecording=" + RCCP_ReplayDirector.IsRecording + ", frame=" + director.currentFrame + " (start " + probeStart + ")", "The director did not record the live drive, so there is nothing to rewind.");
            // Without recorded frames, rewinding would test nothing, so the rewind checks are
            // skipped.
            if (!recorded)
            {
                yield break;
            }
            yield return RewindToOriginLog("F0", live, probeStart, steps, stability);
        }

        /// <summary>
        /// Steps the replay backward by the given count, then checks the frame reached, new
        /// director warnings, underflow below the origin, and an exact state match. The label keeps
        /// each rewind's gate names apart.
        /// </summary>
        private IEnumerator RewindToOriginLog(string label, Track live, long probeStart, int steps, RCCP_Stability stability)
        {
            long warningsBefore = director.WarningCount;
            // The backward steps run as a child coroutine with a 5 real-second cap.
            yield return StartCoroutine(RunReplaySteps(director.StepBackward(steps), "replay-rewind-" + label, "rewind step " + label, 5f));
            if (waitTimeouts.ContainsKey("replay-rewind-" + label))
            {
                yield break;
            }
            // One more physics step lets the rewound pose reach the rigidbody before it is read.
            yield return waitFixed;
            long restoredFrame = director.currentFrame;
            // The warning count is compared with its value before the rewind, so only warnings the
            // rewind raised are counted.
            long attentionFrames = director.WarningCount - warningsBefore;
            // Going below the origin frame is reported on its own, and the state checks are
            // skipped.
            if (restoredFrame < probeStart)
            {
                Check("replay-rewind-underflow-" + label, pass: false, "rewound past the replay origin: currentFrame=" + restoredFrame + " < probeStart=" + probeStart + " (storedFrameCount=" + director.storedFrameCount + ")", "The replay cursor underflowed before user input returned.");
                yield break;
            }
            Track restored = new Track();
            CopyState(restored, car);
            // The frame must land exactly on the origin frame. Ending on any other frame fails
            // this check.
            Check("replay-rewind-restored-" + label, restoredFrame == probeStart, "currentFrame=" + restoredFrame + " expected " + probeStart + " (storedFrameCount=" + director.storedFrameCount + ")", "Stepping back across floor boundaries returned to a different frame.");
            Check("replay-rewind-attention-" + label, attentionFrames == 0, "stepping back raised " + attentionFrames + " new warning(s), last='" + director.LastWarning + "'", "Rewinding raised director warnings while stepping back to the live anchor.");
            // Unity's == on Vector3 and Quaternion compares within a small tolerance, so a tiny
            // float difference still counts as equal here.
            Check("replay-rewind-origin-exact", restored.Position == live.Position && restored.Rotation == live.Rotation && restored.Velocity == live.Velocity && restored.AngularVelocity == live.AngularVelocity, "restored rigidbody vs origin: pos=" + restored.Position + " vs " + live.Position + ", rot=" + restored.Rotation + " vs " + live.Rotation + ", vel=" + restored.Velocity + " vs " + live.Velocity + ", angVel=" + restored.AngularVelocity + " vs " + live.AngularVelocity, "Rewind restored a different origin state than the original drive applied.");
        }

        /// <summary>Copies the car's body state (pose and velocities) into the track's single state.</summary>
        private static void CopyState(Track track, RCCP_CarController vehicle)
        {
            Rigidbody rigid = vehicle.Rigid;
            track.Position = rigid.position;
            track.Rotation = rigid.rotation;
            track.Velocity = rigid.linearVelocity;
            track.AngularVelocity = rigid.angularVelocity;
        }

        /// <summary>
        /// Entry point that starts the clip routine as a coroutine on this component.
        /// </summary>
        public void RunClips()
        {
            StartCoroutine(RunClipsRoutine());
        }

        /// <summary>
        /// Runs the clip gates without any scene setup. It only checks that a director, car and
        /// rigidbody exist, and lets the car settle first.
        /// </summary>
        private IEnumerator RunClipsWithoutSetup()
        {
            if (!(director != null) || !(car != null) || !(car.Rigid != null))
            {
                CheckNotProvoked("replay-clip-chain", "no car/rigidbody/director — nothing to clip", "");
                yield break;
            }
            yield return WaitGameSeconds(1.5f, hold: false);
            yield return RunClipGates();
        }

        /// <summary>
        /// Runs the clip gates in a fixed order. The recorded drive must come first, because the
        /// later round-trip, file, play, seek and validate gates use the clip it records.
        /// </summary>
        private IEnumerator RunClipGates()
        {
            yield return RunPhotoModeInactiveHostGate();
            // Whether the clip folder existed is recorded before any clip is written, so the probe
            // knows whether it created the folder.
            clipFolderCreatedByProbe = !Directory.Exists(RCCP_ReplayClipIO.Folder);
            yield return RecordClipDrive();
            // These two gates run synchronously and take no frames.
            RunClipRoundTripGate();
            RunClipIOGate();
            yield return RunClipPlayGate();
            yield return RunClipSpawnSkipGate();
            yield return RunClipFrameScaleGate();
            yield return RunClipSeekDamageGate();
            yield return RunClipTimelineDamagingGate();
            yield return RunClipValidateGate();
        }

        /// <summary>
        /// Checks the photo-mode timescale case again with the photo-mode host deactivated while
        /// photo mode is on. StopReplay must still leave photo mode off, and the time scale and
        /// audio pause as they were.
        /// </summary>
        private IEnumerator RunPhotoModeInactiveHostGate()
        {
            if (director == null || RCCP_ReplayDirector.IsActive || RCCP_PhotoMode.IsActive)
            {
                Check("replay-photomode-inactive-host", pass: false, "no director, or a replay / photo mode is still active", "StopReplay looks photo mode up with FindAnyObjectByType<RCCP_PhotoMode>(), which skips inactive objects: with the photo-mode host deactivated while the static RCCP_PhotoMode.IsActive is still true, the forced exit is skipped, photo mode stays on after the replay and its own later exit writes back the paused replay's timeScale (0) — the game stays frozen.");
                yield break;
            }
            yield return WaitGameSeconds(1.5f, hold: false);
            // The probe always creates its own host here, so deactivating it cannot affect a
            // scene's photo mode.
            probePhotoModeHost = new GameObject("RCCP_ReplayProbe_PhotoModeInactive");
            RCCP_PhotoMode photo = probePhotoModeHost.AddComponent<RCCP_PhotoMode>();
            float timeScaleBefore = Time.timeScale;
            bool audioPausedBefore = AudioListener.pause;
            RCCP_ReplayStartResult result = director.StartReplay();
            bool started = result == RCCP_ReplayStartResult.Started;
            bool entered = false;
            bool hostInactive = false;
            if (started)
            {
                director.SetPaused(pause: true);
                photo.EnterPhotoMode();
                // Both the static flag and the component's own state must show photo mode on.
                entered = RCCP_PhotoMode.IsActive && photo.InPhotoMode;
                // The host is deactivated while photo mode is on, which is the state this gate
                // sets up.
                probePhotoModeHost.SetActive(value: false);
                hostInactive = !probePhotoModeHost.activeInHierarchy;
                // One frame passes after deactivation, so the stop sees the host already inactive.
                yield return null;
                director.StopReplay();
            }
            float timeScaleAfterStop = Time.timeScale;
            bool audioPausedAfterStop = AudioListener.pause;
            bool photoActiveAfterStop = RCCP_PhotoMode.IsActive;
            bool hostInPhotoMode = photo != null && photo.InPhotoMode;
            // A component still in photo mode is asked to leave it directly, so cleanup works even
            // though its host is inactive.
            if (photo != null && photo.InPhotoMode)
            {
                photo.ExitPhotoMode();
            }
            UnityEngine.Object.Destroy(probePhotoModeHost);
            probePhotoModeHost = null;
            // The time scale and audio pause are forced back unconditionally, so later gates run
            // unfrozen whatever this gate found.
            Time.timeScale = timeScaleBefore;
            AudioListener.pause = audioPausedBefore;
            string detail = "result=" + result.ToString() + " photoEntered=" + entered.ToString() + " hostInactive=" + hostInactive.ToString() + " timeScale pre=" + timeScaleBefore.ToString() + " afterStopReplay=" + timeScaleAfterStop.ToString() + " photoIsActiveAfterStop=" + photoActiveAfterStop.ToString() + " hostStillInPhotoMode=" + hostInPhotoMode.ToString() + " AudioListener.pause pre=" + audioPausedBefore.ToString() + " afterStop=" + audioPausedAfterStop.ToString();
            // Passes only if the replay started, photo mode was entered on an inactive host, and
            // after StopReplay photo mode is off everywhere with the time scale and audio pause
            // unchanged.
            Check("replay-photomode-inactive-host", started && entered && hostInactive && !photoActiveAfterStop && !hostInPhotoMode && timeScaleAfterStop == timeScaleBefore && audioPausedAfterStop == audioPausedBefore, detail, "StopReplay looks photo mode up with FindAnyObjectByType<RCCP_PhotoMode>(), which skips inactive objects: with the photo-mode host deactivated while the static RCCP_PhotoMode.IsActive is still true, the forced exit is skipped, photo mode stays on after the replay and its own later exit writes back the paused replay's timeScale (0) — the game stays frozen.");
        }
    }
}
