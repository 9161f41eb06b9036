/*
 * Runs three replay checks as coroutine iterators that step once per fixed update, staging
 * vehicles live, replaying the recorded stretch through the director and reporting each verdict
 * with Check. The overlap gate pins a second car inside the player's car with collisions ignored,
 * then replays that stretch twice: once isolated and once with collisions back on as a control.
 * The parking gate teleports a second car and checks that its slot is parked while absent and
 * pinned once present. The playback gate drives a fixed script live, replays it and compares the
 * two tracks. Each iterator keeps its progress in `state` and hands the measuring loops a separate
 * state object whose fields both sides read and write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace QualeVo
{
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        private sealed partial class OverlapGateIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Each call resumes at `state` and runs until the next yield. Cases 0 to 3 and 7 only
            /// set `stage` and break into the stage blocks below, which keep re-yielding a fixed
            /// step while they wait. Cases 4 to 6 drive the two replay passes directly. The final
            /// block after the stages tears down and judges.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                RCCP_ReplayProbe probe = owner;
                // `stage` selects which waiting block below resumes: 0 settles the player and
                // spawns, 1 waits for the slot and places the overlap, 2 records, and 3 or higher
                // finalizes.
                int stage;
                switch (state)
                {
                    // Any state not listed, including -1 after an exception or after the final
                    // verdict, ends iteration.
                    default:
                        return false;
                    case 0:
                        state = -1;
                        closure = new OverlapGateState();
                        closure.probe = owner;
                        // The gate needs a director and must not start while another replay runs.
                        // It reports a failure and ends without spawning anything.
                        if (probe.director == null || RCCP_ReplayDirector.IsActive)
                        {
                            probe.Check("replay-overlap-isolated", false, "no director, or a replay is still active", "Freeze does not apply Physics.IgnoreCollision between every pair of participant colliders across different participants (or Restore/Seek re-enables them), so pinned overlapping cars depenetrate and push each other every step. Also fails when the control pass (collisions re-enabled) does NOT push, i.e. the measurement is blind.");
                            return false;
                        }
                        // Falls back to the probe's prototype template when no demo "Sedan" is
                        // found. `template` can still be null here, and the spawn result is
                        // checked later.
                        template = FindDemoVehicle("Sedan");
                        if (template == null)
                        {
                            template = probe.PrototypeTemplate();
                        }
                        // The player's inputs are taken over so SetHold can keep the car still for
                        // the whole recording. ReleaseControl gives them back in case 5 or when
                        // the spawn fails.
                        probe.controlHandle = probe.car.Inputs.AcquireControl(probe, true);
                        probe.SetHold();
                        closure.realStart = Time.realtimeSinceStartup;
                        stage = 0;
                        break;
                    // Cases 1 to 3 are resumption points after a fixed-step wait inside the stage
                    // 0, 1 and 2 blocks. Each maps back to its stage so that block re-tests its
                    // wait condition.
                    case 1:
                        state = -1;
                        stage = 0;
                        break;
                    case 2:
                        state = -1;
                        stage = 1;
                        break;
                    case 3:
                        state = -1;
                        stage = 2;
                        break;
                    // Case 4 comes one fixed step after the overlap car was moved 10 m clear. It
                    // waits a second step before replaying, so the recording holds frames with the
                    // car away.
                    case 4:
                        state = -1;
                        current = probe.waitFixed;
                        state = 5;
                        return true;
                    // Case 5 gives the live world its collisions and inputs back, starts the
                    // replay and resets every measurement. The -1 values mean nothing was measured
                    // yet, so a pass that samples no step keeps its max at -1.
                    case 5:
                        state = -1;
                        probe.SetOverlapPairsIgnored(false, false);
                        probe.overlapIgnoredByProbe = false;
                        probe.ReleaseControl();
                        startResult = probe.director.StartReplay();
                        closure.playback = probe.director.Playback;
                        closure.isolatedMax = -1f;
                        closure.controlMax = -1f;
                        closure.isolatedSteps = 0;
                        closure.controlSteps = 0;
                        closure.isolatedMaxFrame = -1L;
                        closure.isolatedOver1cm = 0;
                        closure.isolatedMaxWho = "";
                        closure.isolatedMaxRecordedStep = -1f;
                        closure.excludedSeekSteps = 0;
                        closure.excludedSeekPushMax = -1f;
                        closure.controlSettledMax = -1f;
                        // A failed start, a missing playback, or an overlap stretch that begins
                        // before the buffer window (already dropped) skips both passes. The
                        // verdict then fails on `startResult` or on zero isolated steps.
                        if (startResult != RCCP_ReplayStartResult.Started || closure.playback == null || closure.movedIn < closure.playback.WindowStart)
                        {
                            stage = 3;
                            break;
                        }
                        // Seek takes seconds from the window start. For example, movedIn 1250,
                        // WindowStart 1000 and StepSeconds 0.02 give a seek of 5 s.
                        stepSeconds = probe.director.Buffer.StepSeconds;
                        probe.director.Seek((closure.movedIn - closure.playback.WindowStart) * stepSeconds);
                        closure.realStart = Time.realtimeSinceStartup;
                        // Marks the first sample after the seek so SampleIsolated sets it aside
                        // instead of gating on it.
                        closure.firstAfterSeek = true;
                        // RunReplaySteps drives the sampler for at most 15 real seconds. The
                        // iterator resumes in case 6 after it ends.
                        current = probe.RunReplaySteps(closure.SampleIsolated(), "replay-overlap-isolated", "the isolated overlap physics step", 15f);
                        state = 6;
                        return true;
                    case 6:
                        // Case 6 rewinds to the same overlap frame for the control pass.
                        // SetOverlapPairsIgnored(false, true) is applied before sampling, which is
                        // the pass the verdict expects to push.
                        state = -1;
                        probe.director.Seek((closure.movedIn - closure.playback.WindowStart) * stepSeconds);
                        probe.SetOverlapPairsIgnored(false, true);
                        closure.gameStart = Time.time;
                        closure.realStart = Time.realtimeSinceStartup;
                        closure.firstAfterSeek = true;
                        // The control pass gets 10 real seconds at most. Inside, SampleControl
                        // also stops after OVERLAP_CONTROL_SECONDS of game time counted from
                        // `gameStart`.
                        current = probe.RunReplaySteps(closure.SampleControl(), "replay-overlap-isolated", "the overlap control physics step", 10f);
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        // After the control pass the pair is set back with
                        // SetOverlapPairsIgnored(true, true) before teardown.
                        probe.SetOverlapPairsIgnored(true, true);
                        stage = 3;
                        break;
                }

                // Waits up to 8 real seconds for the player's speed to drop to 1 or below, holding
                // it each step. It then spawns the second car 10 m to the player's right and 0.3 m
                // up, so it does not touch the player yet.
                if (stage == 0)
                {
                    if (probe.car.speed > 1f && Time.realtimeSinceStartup - closure.realStart < 8f)
                    {
                        probe.SetHold();
                        current = probe.waitFixed;
                        state = 1;
                        return true;
                    }
                    playerRight = probe.car.transform.right;
                    // `playerRight` is saved here because the placement in stage 1 and the
                    // move-out in stage 2 both use this same direction.
                    probe.overlapCar = RCCP.SpawnRCC(template, closure.probe.car.transform.position + playerRight * 10f + Vector3.up * 0.3f, closure.probe.car.transform.rotation, false, false, true);
                    // A null spawn ends the gate at once with a failure. Control is released
                    // first, since teardown further down is not reached.
                    if (probe.overlapCar == null)
                    {
                        probe.ReleaseControl();
                        probe.Check("replay-overlap-isolated", false, "SpawnRCC returned null for template " + ((template != null) ? template.name : "null"), "Freeze does not apply Physics.IgnoreCollision between every pair of participant colliders across different participants (or Restore/Seek re-enables them), so pinned overlapping cars depenetrate and push each other every step. Also fails when the control pass (collisions re-enabled) does NOT push, i.e. the measurement is blind.");
                        return false;
                    }
                    closure.realStart = Time.realtimeSinceStartup;
                    closure.gameStart = Time.time;
                    stage = 1;
                }

                // Waits until the capture has given the new car a slot, and for at least 1.5 game
                // seconds. Either wait gives up after 8 real seconds, and the verdict then catches
                // a negative slot.
                if (stage == 1)
                {
                    if ((probe.director.Capture.SlotOf(probe.overlapCar) < 0 || Time.time - closure.gameStart < 1.5f) && Time.realtimeSinceStartup - closure.realStart < 8f)
                    {
                        probe.SetHold();
                        current = probe.waitFixed;
                        state = 2;
                        return true;
                    }
                    closure.slotA = probe.director.Capture.SlotOf(probe.car);
                    closure.slotB = probe.director.Capture.SlotOf(probe.overlapCar);
                    // Collects both cars' body colliders into the probe's pair lists. From this
                    // point collisions between the two lists are ignored live, and the overlap is
                    // placed.
                    GatherBodyColliders(probe.car, probe.overlapPairA);
                    GatherBodyColliders(probe.overlapCar, probe.overlapPairB);
                    probe.SetOverlapPairsIgnored(true, false);
                    probe.overlapIgnoredByProbe = true;
                    // The lateral offset is the two HalfWidth values added together, less
                    // OVERLAP_SIDE_METERS, so the bodies overlap sideways by that amount. For
                    // example, 0.9 + 0.95 − 0.3 gives an offset of 1.55 m from the player's
                    // rigidbody.
                    overlapOffset = HalfWidth(probe.car, probe.overlapPairA) + HalfWidth(probe.overlapCar, probe.overlapPairB) - OVERLAP_SIDE_METERS;
                    overlapPosition = probe.car.Rigid.position + playerRight * overlapOffset;
                    // Keeps the overlap car's own height so only its sideways position changes,
                    // not its ride height.
                    overlapPosition.y = probe.overlapCar.Rigid.position.y;
                    // `movedIn` is the first frame the buffer will record with the cars
                    // overlapping. Both replay passes seek to it.
                    closure.movedIn = probe.director.Buffer.NextFrame;
                    PlaceBody(probe.overlapCar, overlapPosition, probe.car.Rigid.rotation);
                    closure.gameStart = Time.time;
                    closure.realStart = Time.realtimeSinceStartup;
                    stage = 2;
                }

                // Records the overlapping pair for OVERLAP_RECORD_SECONDS of game time, or 10 real
                // seconds at most. It then notes `movedOut` and moves the car a further 10 m out
                // along `playerRight`.
                if (stage == 2)
                {
                    if (Time.time - closure.gameStart < OVERLAP_RECORD_SECONDS && Time.realtimeSinceStartup - closure.realStart < 10f)
                    {
                        probe.SetHold();
                        current = probe.waitFixed;
                        state = 3;
                        return true;
                    }
                    closure.movedOut = probe.director.Buffer.NextFrame;
                    PlaceBody(probe.overlapCar, overlapPosition + playerRight * 10f, probe.car.Rigid.rotation);
                    current = probe.waitFixed;
                    state = 4;
                    return true;
                }

                // Teardown runs for both the skip path and the completed path. The overlap car is
                // destroyed and the reference cleared before judging.
                if (RCCP_ReplayDirector.IsActive)
                {
                    probe.director.StopReplay();
                }
                Destroy(probe.overlapCar.gameObject);
                probe.overlapCar = null;
                // `isolatedMax` stays -1 when no step was measured, which counts as clean here.
                // The verdict still fails in that case through `isolatedSteps > 0`.
                bool isolatedClean = closure.isolatedMax < OVERLAP_PUSH_MAX_CM;
                // Under the limit the note is empty. Below 100 cm it points at wheel contact with
                // another participant. Above that it reports the magnitude as unexplained.
                string note = (closure.isolatedMax < OVERLAP_PUSH_MAX_CM) ? "" : ((closure.isolatedMax < 100f) ? " | WHEEL-CONTACT ISOLATION REGRESSION (R44): a wheel may be querying another participant's body. Check custom-solver contact filtering and participant isolation. The live world is restored on exit." : (" | UNEXPLAINED MAGNITUDE (fix round 2): " + closure.isolatedMax.ToString("F0") + " cm is far beyond a plausible wheel-grounding push (< " + 100f.ToString() + " cm) — this is NOT the R44 mechanism; see task-12-report.md for the closest known occurrence (a city-scene run where the second participant appeared to fall through/off geometry). The live world is still restored exactly on exit."));
                // Passing needs a started replay, both slots, at least one isolated step and an
                // isolated push under the limit. The control push must also exceed the limit,
                // which shows the measurement can see a push at all.
                probe.Check("replay-overlap-isolated", startResult == RCCP_ReplayStartResult.Started && closure.slotA >= 0 && closure.slotB >= 0 && closure.isolatedSteps > 0 && isolatedClean && closure.controlMax > OVERLAP_PUSH_MAX_CM, "isolatedMaxPush=" + closure.isolatedMax.ToString("F3") + "cm over " + closure.isolatedSteps + " steps (limit < " + OVERLAP_PUSH_MAX_CM.ToString() + ") at frame movedIn+" + (closure.isolatedMaxFrame - closure.movedIn) + " on the " + closure.isolatedMaxWho + ", whose RECORDED move over that same step was " + closure.isolatedMaxRecordedStep.ToString("F3") + "cm; steps over 1cm=" + closure.isolatedOver1cm + "; controlMaxPush(collisions re-enabled)=" + closure.controlMax.ToString("F3") + "cm over " + closure.controlSteps + " steps (must exceed the limit); result=" + startResult + " slots=" + closure.slotA + "/" + closure.slotB + " template=" + ((template != null) ? template.name : "null") + " overlap=" + OVERLAP_SIDE_METERS.ToString() + "m offset=" + overlapOffset.ToString("F2") + "m frames " + closure.movedIn + ".." + closure.movedOut + " pairs=" + probe.overlapPairA.Count + "x" + probe.overlapPairB.Count + "; isolated pass excluded (ruling R23, first step after the seek)=" + closure.excludedSeekSteps + " step, push on it=" + closure.excludedSeekPushMax.ToString("F3") + "cm (not gated); control max on settled steps only=" + closure.controlSettledMax.ToString("F3") + "cm (diagnostic)" + note, "Freeze does not apply Physics.IgnoreCollision between every pair of participant colliders across different participants (or Restore/Seek re-enables them), so pinned overlapping cars depenetrate and push each other every step. Also fails when the control pass (collisions re-enabled) does NOT push, i.e. the measurement is blind.");
                return false;
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            /// <summary>
            /// These iterators run only forward once; rewinding would need a fresh instance.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// The overlap gate's shared state: the overlapping stretch, the two slots and what each
        /// pass measured.
        /// </summary>
        private sealed class OverlapGateState
        {
            public RCCP_ReplayProbe probe;
            public float realStart;
            public float gameStart;
            public RCCP_ReplayPlayback playback;
            /// <summary>
            /// `movedIn` and `movedOut` bound the recorded overlap in buffer frames: the first
            /// frame with the cars overlapping and the first frame after it.
            /// </summary>
            public long movedIn;
            public long movedOut;
            /// <summary>
            /// The frame, side and recorded move belonging to the largest isolated push, kept
            /// together for the report.
            /// </summary>
            public long isolatedMaxFrame;
            public int slotA;
            public int slotB;
            public int isolatedSteps;
            public int controlSteps;
            public int isolatedOver1cm;
            public int excludedSeekSteps;
            /// <summary>
            /// Both maxima start at -1 in the iterator's case 5, so -1 in the report means no step
            /// was measured.
            /// </summary>
            public float isolatedMax;
            public float controlMax;
            /// <summary>
            /// Same as `controlMax` but leaves out the first control step after the seek. It
            /// appears only in the report and is not gated.
            /// </summary>
            public float controlSettledMax;
            public float excludedSeekPushMax;
            public float isolatedMaxRecordedStep;
            public string isolatedMaxWho;
            /// <summary>
            /// Set by the iterator right before each seek. Each sampler clears it after its first
            /// sample.
            /// </summary>
            public bool firstAfterSeek;

            /// <summary>
            /// The isolated pass: samples the push on each replayed step until two frames before
            /// the overlap ended (15 real seconds at most). The first step after the seek is kept
            /// apart.
            /// </summary>
            internal IEnumerator SampleIsolated()
            {
                // Stops two frames short of `movedOut`, so steps next to the move-out are never
                // sampled. For example, movedOut 1400 stops once Frame reaches 1398.
                while (RCCP_ReplayDirector.IsActive && playback.Frame < movedOut - 2L && Time.realtimeSinceStartup - realStart < 15f)
                {
                    yield return probe.waitFixed;
                    // MaxPush also sets `overlapMaxWho` and `overlapMaxRecordedStep` on the probe,
                    // which are copied below when a new maximum is found.
                    float push = probe.MaxPush(playback.Frame, slotA, slotB, movedIn, movedOut);
                    // The step right after a seek is counted and its push kept apart in
                    // `excludedSeekPushMax`, never in `isolatedMax`.
                    if (firstAfterSeek)
                    {
                        firstAfterSeek = false;
                        excludedSeekSteps++;
                        excludedSeekPushMax = Mathf.Max(excludedSeekPushMax, push);
                        continue;
                    }

                    // A negative push means nothing could be measured on this frame.
                    if (push >= 0f)
                    {
                        // A push counts only when it beats the current max; equal pushes keep the
                        // earlier frame.
                        if (push > isolatedMax)
                        {
                            isolatedMax = push;
                            isolatedMaxFrame = playback.Frame;
                            isolatedMaxWho = probe.overlapMaxWho;
                            isolatedMaxRecordedStep = probe.overlapMaxRecordedStep;
                        }

                        // Pushes are in centimetres here: more than 1 cm counts toward the "steps
                        // over 1cm" figure in the report.
                        if (push > 1f)
                            isolatedOver1cm++;
                        isolatedSteps++;
                    }

                    // A paused director would stop frames advancing, so the loop ends rather than
                    // spin until the 15 s limit.
                    if (probe.director.IsPaused)
                        break;
                }
            }

            /// <summary>
            /// The control pass, collisions back on: samples the push for 0.3 game seconds (10
            /// real seconds at most).
            /// </summary>
            internal IEnumerator SampleControl()
            {
                // Times on `gameStart` and `realStart`, which the iterator resets in case 6 before
                // starting this pass.
                while (RCCP_ReplayDirector.IsActive && Time.time - gameStart < OVERLAP_CONTROL_SECONDS && Time.realtimeSinceStartup - realStart < 10f)
                {
                    yield return probe.waitFixed;
                    float push = probe.MaxPush(playback.Frame, slotA, slotB, movedIn, movedOut);
                    if (push >= 0f)
                    {
                        controlMax = Mathf.Max(controlMax, push);
                        controlSteps++;
                        // The first sample is in `controlMax`, which is gated, but is left out of
                        // `controlSettledMax`.
                        if (!firstAfterSeek)
                            controlSettledMax = Mathf.Max(controlSettledMax, push);
                    }

                    // Cleared after the first pass so only that one sample counts as "after the
                    // seek".
                    firstAfterSeek = false;
                }
            }
        }

        /// <summary>
        /// The parking and teleport gate (the state machine ParkingTeleportGateIterator).
        /// </summary>
        private IEnumerator RunParkingTeleportGate()
        {
            // Starts at state 0; `owner` must be set before the first MoveNext, since every state
            // reads it.
            return new ParkingTeleportGateIterator(0) { owner = this };
        }

        private sealed class ParkingTeleportGateIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// 0 starts the gate, 1 to 10 are resumption points after a yield, and -1 means running
            /// or finished.
            /// </summary>
            private int state;
            private object current;
            public RCCP_ReplayProbe owner;
            private ParkingTeleportGateState scope;
            /// <summary>
            /// The next buffer frame before the second car exists. The player's window must start
            /// at or before it.
            /// </summary>
            private long frameBeforeSpawn;
            private RCCP_CarController secondCar;
            private int secondSlot;
            private int playerSlot;
            /// <summary>
            /// The second car's first recorded frame at spawn, and the player's first frame before
            /// the teleport; both are compared after it.
            /// </summary>
            private long secondFirstAtSpawn;
            private long playerFirstBefore;
            private long teleportFrame;
            private Vector3 teleportTarget;
            private long playerFirstAfter;
            /// <summary>
            /// The second car's isKinematic before the replay. It must match again after the replay
            /// exits.
            /// </summary>
            private bool kinematicLive;
            private RCCP_ReplayStartResult result;
            private long windowStart;
            private float stepSeconds;
            private bool parkedAtWindowStart;
            private bool parkedBeforeTeleport;
            private bool pinnedAfterTeleport;
            private bool parkedAfterRewind;
            private float depthUnder;
            /// <summary>
            /// -1 until a present recorded frame is compared; it is reported in centimetres.
            /// </summary>
            private float pinError;
            private long rewoundFrame;

            [System.Diagnostics.DebuggerHidden]
            public ParkingTeleportGateIterator(int initialState)
            {
                state = initialState;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// The sequence: settle, spawn and slot the second car, then teleport it 40 m and
            /// record. The replay then checks parking at the window start and between spawn and
            /// teleport, pinning after the restart, and parking again after rewinding back past the
            /// restart. Stopping the replay, one fixed step and the verdict come last.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                RCCP_ReplayProbe probe = owner;
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        scope = new ParkingTeleportGateState();
                        scope.probe = owner;
                        // 1.5 game seconds of recording before the second car exists, so the
                        // window holds frames without it.
                        current = probe.WaitGameSeconds(1.5f, false, null);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        frameBeforeSpawn = probe.director.Buffer.NextFrame;
                        secondCar = probe.SpawnTrackedCar(probe.SecondCarTemplate(), new Vector3(9f, 0f, 6f));
                        // WaitSlotted returns once the car has a capture slot, after at least 1.5
                        // s and within 8 real seconds, judging by its arguments.
                        current = probe.WaitSlotted(secondCar, 1.5f, 8f);
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        // A null car gets slot -1 without touching the capture. Any missing slot
                        // fails the gate before anything is teleported.
                        secondSlot = ((secondCar != null) ? probe.director.Capture.SlotOf(secondCar) : (-1));
                        playerSlot = probe.director.Capture.SlotOf(probe.car);
                        if (secondCar == null || secondSlot < 0 || playerSlot < 0)
                        {
                            probe.Check("replay-parking-and-teleport", false, "second car not slotted (spawned=" + (secondCar != null) + " slot=" + secondSlot + ")", "A slot absent for part of the window is not parked (it simulates freely, or hangs where it was), is not unparked at its first present frame (or comes back kinematic), or a teleported car cuts the WHOLE buffer (the player's window is truncated) instead of restarting only its own slot; or the parked car is not restored to its live state on exit.");
                            return false;
                        }
                        secondFirstAtSpawn = probe.director.Capture.SlotFirstFrame(secondSlot);
                        playerFirstBefore = probe.director.Capture.SlotFirstFrame(playerSlot);
                        teleportFrame = probe.director.Buffer.NextFrame;
                        // A 40 m jump to the player's right. This is expected to restart only the
                        // second car's slot, within three frames of `teleportFrame`.
                        teleportTarget = secondCar.Rigid.position + probe.car.transform.right * 40f;
                        PlaceBody(secondCar, teleportTarget, secondCar.Rigid.rotation);
                        // The player is held under probe control while the teleported state
                        // records. Its inputs are released in case 3.
                        probe.controlHandle = probe.car.Inputs.AcquireControl(probe, true);
                        current = probe.WaitGameSeconds(1.5f, true, null);
                        state = 3;
                        return true;
                    case 3:
                        state = -1;
                        probe.ReleaseControl();
                        // Read after the teleport: the second car's restarted first frame, and the
                        // player's first frame, which must be unchanged.
                        scope.otherFirstAfter = probe.director.Capture.SlotFirstFrame(secondSlot);
                        playerFirstAfter = probe.director.Capture.SlotFirstFrame(playerSlot);
                        kinematicLive = secondCar.Rigid.isKinematic;
                        // When the start fails, the case breaks to the shared tail, which waits
                        // one step and jumps to the verdict with every replay flag still false.
                        result = probe.director.StartReplay();
                        scope.playback = probe.director.Playback;
                        // -1 when no playback exists; the window check then passes trivially, but
                        // `result` already fails the gate.
                        windowStart = ((scope.playback != null) ? scope.playback.WindowStart : (-1));
                        stepSeconds = probe.director.Buffer.StepSeconds;
                        parkedAtWindowStart = false;
                        parkedBeforeTeleport = false;
                        pinnedAfterTeleport = false;
                        parkedAfterRewind = false;
                        depthUnder = 0f;
                        pinError = -1f;
                        rewoundFrame = -1L;
                        if (result == RCCP_ReplayStartResult.Started)
                        {
                            // Seek(0) goes to the window start, where the second car had no frames
                            // yet, so its slot should be parked.
                            probe.director.SetPaused(false);
                            probe.director.Seek(0f);
                            current = probe.WaitForReplayStep("replay-parking-and-teleport", "the parking window-start physics step");
                            state = 4;
                            return true;
                        }
                        break;
                    case 4:
                        state = -1;
                        // A parked body is expected to be kinematic and more than 5000 m below the
                        // teleport target's height. `depthUnder` reports how far below it actually
                        // sits.
                        parkedAtWindowStart = secondCar.Rigid.isKinematic && secondCar.Rigid.position.y < teleportTarget.y - 5000f;
                        depthUnder = teleportTarget.y - secondCar.Rigid.position.y;
                        // A frame midway between spawn and teleport, while the car was present at
                        // its first position. For example, 1100 and 1300 give 1200; the seek is
                        // clamped at 0 s.
                        long midFrame = (secondFirstAtSpawn + teleportFrame) / 2;
                        probe.director.Seek(Mathf.Max(0f, (midFrame - windowStart) * stepSeconds));
                        current = probe.WaitForReplayStep("replay-parking-and-teleport", "the pre-teleport parking physics step");
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        // The same parking test, now in the stretch before the teleport.
                        parkedBeforeTeleport = secondCar.Rigid.isKinematic && secondCar.Rigid.position.y < teleportTarget.y - 5000f;
                        // Ten frames after the slot's restarted first frame. Two replay steps
                        // follow, so the car has had time to be unparked.
                        probe.director.Seek(Mathf.Max(0f, (scope.otherFirstAfter + 10 - windowStart) * stepSeconds));
                        current = probe.WaitForReplayStep("replay-parking-and-teleport", "the post-teleport physics steps");
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        current = probe.WaitForReplayStep("replay-parking-and-teleport", "the post-teleport physics steps");
                        state = 7;
                        return true;
                    case 7:
                        state = -1;
                        long frame = scope.playback.Frame;
                        RCCP_ReplayBuffer buffer = probe.director.Buffer;
                        // The car is compared with the recorded pose of frame + 1, which is only
                        // available when that frame is still in the buffer and the slot is flagged
                        // Present there.
                        if (buffer.Contains(frame + 1))
                        {
                            RCCP_ReplayVehicleFrame recorded = buffer.Vehicle(frame + 1, secondSlot);
                            if ((recorded.flags & RCCP_ReplayVehicleFlags.Present) != 0)
                            {
                                pinError = (secondCar.Rigid.position - recorded.position).magnitude * 100f;
                            }
                        }
                        // Pinned means dynamic again and within 2 cm of the recorded position. A
                        // pinError still at -1 fails this.
                        pinnedAfterTeleport = (!secondCar.Rigid.isKinematic && pinError >= 0f && pinError < 2f);
                        // Rewinding steps backwards until five frames before the restart, for 5
                        // real seconds at most, then takes one more step before the final read.
                        probe.director.SetRewinding(true);
                        scope.realStart = Time.realtimeSinceStartup;
                        current = probe.RunReplaySteps(scope.RewindToBeforeRestart(), "replay-parking-and-teleport", "the parking rewind physics step", 5f);
                        state = 8;
                        return true;
                    case 8:
                        state = -1;
                        current = probe.WaitForReplayStep("replay-parking-and-teleport", "the final parking rewind physics step");
                        state = 9;
                        return true;
                    case 9:
                        state = -1;
                        rewoundFrame = scope.playback.Frame;
                        // Back before the restart the slot is absent again, so the car should be
                        // parked once more.
                        parkedAfterRewind = secondCar.Rigid.isKinematic && secondCar.Rigid.position.y < teleportTarget.y - 5000f;
                        probe.director.SetRewinding(false);
                        // The replay is stopped here. The tail then waits one fixed step before
                        // case 10 reads isKinematic, so the exit restore has been applied.
                        probe.director.StopReplay();
                        break;
                    case 10:
                        state = -1;
                        {
                            bool kinematicAfter = secondCar.Rigid.isKinematic;
                            // The restart may land from the teleport frame to three frames after
                            // it. For example, teleportFrame 1300 accepts 1300 through 1303.
                            bool slotRestarted = scope.otherFirstAfter >= teleportFrame && scope.otherFirstAfter <= teleportFrame + 3;
                            // The teleport must not cut the whole buffer: the player's first frame
                            // stays the same and the window still covers the moment before the
                            // spawn.
                            bool playerWindowKept = playerFirstAfter == playerFirstBefore && windowStart <= frameBeforeSpawn;
                            // The second car is removed before judging, so it is cleaned up
                            // whether the gate passes or fails.
                            DestroyTracked(probe.spawnedObjects, secondCar.gameObject);
                            probe.Check("replay-parking-and-teleport", result == RCCP_ReplayStartResult.Started && slotRestarted && playerWindowKept && parkedAtWindowStart && parkedBeforeTeleport && pinnedAfterTeleport && parkedAfterRewind && kinematicAfter == kinematicLive, "window starts at " + windowStart + " (player recording from " + playerFirstBefore + "->" + playerFirstAfter + ", must not move; window must start <= " + frameBeforeSpawn + ") | second car slot " + secondSlot + ": first frame at spawn " + secondFirstAtSpawn + ", teleported 40 m at " + teleportFrame + " -> slot first frame " + scope.otherFirstAfter + " (per-slot restart=" + slotRestarted + ") | at window start parked=" + parkedAtWindowStart + " (" + depthUnder.ToString("F0") + " m under) | between spawn and teleport parked=" + parkedBeforeTeleport + " | after the teleport present & pinned=" + pinnedAfterTeleport + " (error " + pinError.ToString("F3") + " cm, limit < " + 2f.ToString() + ") | rewound by stepping to frame " + rewoundFrame + " (before the restart) parked=" + parkedAfterRewind + " | isKinematic live " + kinematicLive + " -> after exit " + kinematicAfter + " result=" + result, "A slot absent for part of the window is not parked (it simulates freely, or hangs where it was), is not unparked at its first present frame (or comes back kinematic), or a teleported car cuts the WHOLE buffer (the player's window is truncated) instead of restarting only its own slot; or the parked car is not restored to its live state on exit.");
                        }
                        return false;
                }
                // Shared tail for the early start failure and for case 9: one fixed step, then the
                // verdict in case 10.
                current = probe.waitFixed;
                state = 10;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// The parking gate's shared state: the second car's restarted first frame and the rewind
        /// back past it.
        /// </summary>
        private sealed class ParkingTeleportGateState
        {
            public RCCP_ReplayProbe probe;
            /// <summary>
            /// The second car's first frame after the teleport, read in case 3 and used as the
            /// rewind target.
            /// </summary>
            public long otherFirstAfter;
            public RCCP_ReplayPlayback playback;
            public float realStart;

            /// <summary>
            /// Rewinds until five frames before the second car's restart (5 real seconds at most).
            /// </summary>
            internal IEnumerator RewindToBeforeRestart()
            {
                // Ends once rewinding stops or Frame reaches five frames before the restart. For
                // example, with a restart at 1300 it stops at frame 1295 or lower.
                while (RCCP_ReplayDirector.IsActive && probe.director.IsRewinding && playback.Frame > otherFirstAfter - 5L && Time.realtimeSinceStartup - realStart < 5f)
                {
                    yield return probe.waitFixed;
                }
            }
        }

        /// <summary>
        /// The playback fidelity gates (the state machine PlaybackGatesIterator).
        /// </summary>
        private IEnumerator RunPlaybackGates()
        {
            // Like the other gates, this needs `owner` set before iteration starts.
            return new PlaybackGatesIterator(0) { owner = this };
        }

        private sealed partial class PlaybackGatesIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public RCCP_ReplayProbe owner;
            private PlaybackGatesState closure;
            private float stepSeconds;
            private Track live;
            private int steps;
            private Rigidbody body;
            private Vector3 startPosition;
            private Quaternion startRotation;
            private Vector3 startVelocity;
            private Vector3 startAngularVelocity;
            private int slot;
            private float[] zonesBefore;
            private bool started;
            private int liveImpacts;
            private float realStart;
            private bool collisionHooked;
            private int impactsBefore;

            [System.Diagnostics.DebuggerHidden]
            public PlaybackGatesIterator(int initialState)
            {
                state = initialState;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                // -3 marks MoveNext running inside the live drive and 1 marks it suspended there.
                // Only those states still hold probe control and the collision hook, so only they
                // need EndLiveDrive on dispose.
                int currentState = state;
                if (currentState == -3 || currentState == 1)
                {
                    try { }
                    finally
                    {
                        EndLiveDrive();
                    }
                }
            }

            /// <summary>
            /// The playback gates: drives the fixed control script live for DRIVE_SECONDS and
            /// samples it step by step, then replays the same stretch from its first frame and
            /// samples it again, and judges the replay against the live run (pose, wheels,
            /// suspension, ground contact, inputs, engine pitch, skid sound, events); then rewinds
            /// from there (the rewind spin gate). The car is put back where the gate found it.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                RCCP_ReplayProbe probe = owner;
                try
                {
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            closure = new PlaybackGatesState();
                            closure.probe = probe;
                            // Fails before taking control or hooking events, so nothing needs
                            // undoing on this path.
                            if (probe.director == null || RCCP_ReplayDirector.IsActive)
                            {
                                probe.Check("replay-pose-drift", false, "no director, or a replay is still active",
                                    "Playback does not pin rb.position/rotation/velocity to the recorded frame each early phase, pins the wrong frame (off by one), negates velocity outside rewind, or a collision / other writer moves the car during the replayed step.");
                                return false;
                            }

                            probe.probeWheels = probe.car.AllWheelColliders;
                            probe.CollectAudioSources();
                            stepSeconds = probe.director.Buffer.StepSeconds;
                            // The number of fixed steps in the drive. For example, DRIVE_SECONDS 6
                            // with 0.02 s steps gives 300 samples in each track.
                            steps = Mathf.RoundToInt(DRIVE_SECONDS / stepSeconds);
                            live = new Track(steps);
                            // The body's state before the drive, to put the car back afterwards,
                            // and its damage, to repair what the drive dented.
                            body = probe.car.Rigid;
                            startPosition = body.position;
                            startRotation = body.rotation;
                            startVelocity = body.linearVelocity;
                            startAngularVelocity = body.angularVelocity;
                            // Damage zones are compared after the gate, and the car is repaired
                            // only if they changed.
                            zonesBefore = CopyZones(probe.car);
                            // -1 until the director reports its first recorded frame during the
                            // drive.
                            closure.probeStart = -1L;
                            probe.liveImpacts = 0;
                            probe.countImpacts = true;
                            // The hook is recorded in `collisionHooked` so EndLiveDrive
                            // unsubscribes once, including from Dispose after an exception.
                            RCCP_Events.OnRCCPCollisionEnter += probe.OnProbeCollisionEnter;
                            collisionHooked = true;
                            probe.controlHandle = probe.car.Inputs.AcquireControl(probe, true);
                            // Drive input at time 0 applies to the first step, before any frame
                            // has been sampled.
                            probe.SetDrive(0f);
                            realStart = Time.realtimeSinceStartup;
                            current = probe.waitFixed;
                            state = 1;
                            return true;

                        case 1:
                            // -3 marks the live drive as running, so a throw from here on reaches
                            // EndLiveDrive through Dispose.
                            state = -3;
                            // The live drive: one sample per recorded frame, keyed by the frame
                            // the director recorded in this step.
                            long frame = probe.director.currentFrame;
                            // Continues while within 70 real seconds and until `steps` frames have
                            // been sampled. Frames before the director records anything, which are
                            // negative, keep waiting without sampling.
                            if (Time.realtimeSinceStartup - realStart < 70f && (frame < 0L || closure.probeStart < 0L || frame - closure.probeStart < steps))
                            {
                                if (frame >= 0L)
                                {
                                    if (closure.probeStart < 0L)
                                        closure.probeStart = frame;
                                    // Index of this frame in the track. For example, probeStart
                                    // 1000 and frame 1005 give index 5, and the next input is
                                    // SetDrive(0.12) at 0.02 s steps.
                                    int index = (int)(frame - closure.probeStart);
                                    probe.SampleTrack(live, index);
                                    // The input is set for the next step, so the sample at index
                                    // reflects the input applied before it.
                                    probe.SetDrive((index + 1) * stepSeconds);
                                }

                                current = probe.waitFixed;
                                state = 1;
                                return true;
                            }

                            EndLiveDrive();
                            liveImpacts = probe.liveImpacts;
                            // The live drive must end before the replay starts, so probe control
                            // and impact counting do not run during playback.
                            RCCP_ReplayStartResult result = probe.director.StartReplay();
                            started = result == RCCP_ReplayStartResult.Started;
                            closure.steps = steps;
                            closure.replay = new Track(steps);
                            // -1 marks a step the replay never sampled, as distinct from a step
                            // with zero suppressed contacts.
                            closure.replayContacts = new int[steps];
                            for (int i = 0; i < steps; i++)
                                closure.replayContacts[i] = -1;
                            slot = probe.director.Capture.SlotOf(probe.car);
                            // Without a started replay or a first frame, the metric records why,
                            // and evaluation proceeds with the empty replay track.
                            if (!started || closure.probeStart < 0L)
                            {
                                probe.AddMetric("playback.start", "result=" + result + " '" + probe.director.LastStartMessage + "' probeStart=" + closure.probeStart);
                                state = 2;
                                goto case 2;
                            }

                            // From the first live frame, playing forward at speed 1 with the chase
                            // shot, so no crash slow motion changes the pacing.
                            closure.playback = probe.director.Playback;
                            // Impacts already applied in this slot before sampling, subtracted in
                            // case 2 so only impacts from this pass are counted.
                            impactsBefore = closure.playback.AppliedImpacts(slot);
                            probe.director.SelectShot(RCCP_ReplayDirector.ReplayShot.Chase);
                            probe.director.SetPlaybackSpeed(1f);
                            // Seeks to the first live frame. For example, probeStart 1000,
                            // WindowStart 900 and 0.02 s steps give a seek of 2 s.
                            probe.director.Seek((closure.probeStart - closure.playback.WindowStart) * stepSeconds);
                            probe.director.SetPaused(false);
                            closure.realStart = Time.realtimeSinceStartup;
                            current = probe.RunReplaySteps(closure.Sample(), "replay-pose-drift", "the replayed drive physics step", 70f);
                            state = 2;
                            return true;

                        case 2:
                            state = -1;
                            // 0 when the replay never started, so the drive gates compare live
                            // impacts against none.
                            int replayImpacts = started && closure.playback != null ? closure.playback.AppliedImpacts(slot) - impactsBefore : 0;
                            probe.liveImpacts = liveImpacts;
                            probe.AddMetric("playback.drive", "steps=" + steps + " probeStart=" + closure.probeStart + " slot=" + slot + " liveImpacts=" + liveImpacts + " replayImpacts=" + replayImpacts);
                            probe.EvaluateDriveGates(live, closure.replay, closure.probeStart, slot, steps, replayImpacts, closure.replayContacts);
                            // The rewind spin gate runs as a nested coroutine from where the
                            // replay left off. Case 3 resumes once it has finished.
                            current = probe.RewindSpinGate(closure.probeStart, steps, live);
                            state = 3;
                            return true;

                        case 3:
                            state = -1;
                            // The rewind gate may have left the replay running, so it is stopped
                            // before the car is touched.
                            if (RCCP_ReplayDirector.IsActive)
                                probe.director.StopReplay();

                            // Back where the gate found the car, repaired if the drive dented it.
                            if (MaxZoneDifference(CopyZones(probe.car), zonesBefore) > 0f)
                                RCCP.Repair(probe.car);
                            // Pose, both velocities and the wheels are put back. A 1 game-second
                            // wait then lets the car settle, and the next MoveNext ends the
                            // iterator.
                            PlaceBody(probe.car, startPosition, startRotation);
                            body.linearVelocity = startVelocity;
                            body.angularVelocity = startAngularVelocity;
                            RCCP_WheelSolver.ResetWheels(probe.car);
                            current = probe.WaitGameSeconds(1f, false);
                            state = 4;
                            return true;

                        default:
                            return false;
                    }
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    // Cleanup runs through Dispose, which releases the live drive only if it was
                    // in progress, and the exception then propagates to the coroutine runner.
                    throw;
                }
            }

            /// <summary>
            /// Ends the live drive: the control goes back and the collision counter is unhooked.
            /// Runs once.
            /// </summary>
            private void EndLiveDrive()
            {
                // Setting -1 stops Dispose from repeating this once the drive has ended.
                state = -1;
                owner.ReleaseControl();
                owner.countImpacts = false;
                if (collisionHooked)
                {
                    RCCP_Events.OnRCCPCollisionEnter -= owner.OnProbeCollisionEnter;
                    collisionHooked = false;
                }
            }

            object IEnumerator<object>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// The playback gates' shared state: the replayed stretch, its track and the contacts the
        /// replay swallowed per step.
        /// </summary>
        private sealed class PlaybackGatesState
        {
            public RCCP_ReplayProbe probe;
            public RCCP_ReplayPlayback playback;
            /// <summary>
            /// The director frame recorded at the first live sample. Both tracks index their steps
            /// from it.
            /// </summary>
            public long probeStart;
            public int steps;
            public Track replay;
            /// <summary>
            /// One value per step, -1 where the replay produced no sample. Otherwise it holds the
            /// car's `replaySuppressedContacts` after that step.
            /// </summary>
            public int[] replayContacts;
            public float realStart;

            /// <summary>
            /// Samples the replayed car after each step at the step's offset from the first live
            /// frame, until the last live step, a pause, or 70 real seconds.
            /// </summary>
            internal IEnumerator Sample()
            {
                while (RCCP_ReplayDirector.IsActive && Time.realtimeSinceStartup - realStart < 70f)
                {
                    yield return probe.waitFixed;
                    // Steps before probeStart or past the drive give an out-of-range index and are
                    // skipped, not sampled.
                    int step = (int)(playback.Frame - probeStart);
                    if (step >= 0 && step < steps)
                    {
                        probe.SampleTrack(replay, step);
                        replayContacts[step] = probe.car.replaySuppressedContacts;
                    }

                    // Ends at the last drive step. It also ends on a pause, which would otherwise
                    // leave the loop waiting until the 70 s limit.
                    if (step >= steps - 1 || probe.director.IsPaused)
                        break;
                }
            }
        }
    }
}
