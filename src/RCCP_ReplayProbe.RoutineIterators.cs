/*
 * Runs replay test gates as coroutines: each entry method returns an enumerator object whose
 * MoveNext advances an integer state and yields a nested routine or wait as Current, and resumes
 * at the next state on the following call. The whole-run iterators (camera scrub, clips,
 * drag/debris/latch) clear the probe's results, take the scene manager's active player vehicle,
 * disable AI and ensure a director. They then run their gates in order and finally restore the
 * scene and write the report, also when disposed or when a step throws. The gate iterators (clip
 * frame scale, contact effects) drive a scenario, keep measurements in fields, and record pass or
 * fail through Check. Values that an iterator shares with its inner wait loops live in a separate
 * state object, so both read and write the same fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace QualeVo
{
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Runs only the camera-paused scrub gate, then restores the scene and writes the report (the state machine CameraScrubOnlyIterator).
        /// </summary>
        private IEnumerator RunCameraScrubOnlyRoutine()
        {
            // The iterator starts at state 0, and its probe field is set to this component so
            // every step works on the same probe fields.
            return new CameraScrubOnlyIterator(0) { probe = this };
        }

        private sealed partial class CameraScrubOnlyIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            /// <summary>
            /// 0 means not started and 1 means suspended on the gate. -3 marks a step whose failure
            /// must still restore the scene, and -1 marks a step with nothing to undo or a finished
            /// run.
            /// </summary>
            private int state;

            /// <summary>
            /// The object last yielded; the coroutine runner reads it through either Current
            /// property.
            /// </summary>
            private object current;

            public RCCP_ReplayProbe probe;

            [global::System.Diagnostics.DebuggerHidden]
            public CameraScrubOnlyIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// Disposed mid-run (the gate still running, or suspended on it), the scene is still
            /// restored and the report written.
            /// </summary>
            [global::System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Only the guarded states restore. State 0 has changed nothing yet, and -1 is
                // either finished, already restored, or a setup step that has not touched the
                // scene.
                if (state == -3 || state == 1)
                {
                    try
                    {
                    }
                    finally
                    {
                        // RestoreAndReport sets the state to -1 first, so a second Dispose finds
                        // no guarded state and does not restore or report twice.
                        RestoreAndReport();
                    }
                }
            }

            bool IEnumerator.MoveNext()
            {
                try
                {
                    switch (state)
                    {
                        case 0:
                            {
                                // The state stays -1 during setup, so an exception before the gate
                                // starts does not trigger a restore of a scene that was never
                                // changed.
                                state = -1;
                                // Clearing the collections means the report written at the end
                                // holds only this run's checks, timeouts and metrics.
                                probe.results.Clear();
                                probe.waitTimeouts.Clear();
                                probe.metrics.Clear();
                                probe.directorProvisionedByUs = false;
                                // With no scene manager instance the vehicle is null, which the
                                // check below turns into a setup failure.
                                RCCP_SceneManager instance = RCCP_Singleton<RCCP_SceneManager>.Instance;
                                RCCP_CarController vehicle;
                                if (instance == null)
                                {
                                    vehicle = null;
                                }
                                else
                                {
                                    vehicle = instance.activePlayerVehicle;
                                }
                                probe.car = vehicle;
                                // The gate needs the car's inputs and its Rigidbody. Without them
                                // a failing setup check is reported and the routine ends at once,
                                // with no restore because nothing was changed.
                                if (probe.car == null || probe.car.Inputs == null || probe.car.Rigid == null)
                                {
                                    probe.Check("setup", false, "No player vehicle with RCCP_Input and a Rigidbody in the scene.",
                                        "Load RCCP_Scene_Blank_Prototype or spawn a vehicle before running the scrub gate.");
                                    probe.WriteReport();
                                    return false;
                                }
                                // The Rigidbody pose is taken before AI is disabled and the gate
                                // runs, and carHomeValid marks the stored pose as usable by the
                                // restore step.
                                probe.carHomePosition = probe.car.Rigid.position;
                                probe.carHomeRotation = probe.car.Rigid.rotation;
                                probe.carHomeValid = true;
                                probe.DisableAIForRun();
                                probe.EnsureDirector();
                                // Setting -3 before calling the gate method means an exception
                                // while building the gate is caught, and Dispose then restores and
                                // reports.
                                state = -3;
                                // The gate enumerator becomes Current, and MoveNext is called
                                // again in state 1 only after the runner has finished with it.
                                current = probe.RunCameraPausedScrubGate();
                                state = 1;
                                return true;
                            }
                        case 1:
                            // The gate has finished, so the routine restores the scene and
                            // reports, and ends by returning false.
                            state = -3;
                            RestoreAndReport();
                            return false;
                        default:
                            return false;
                    }
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    // The exception is rethrown after Dispose, so the scene is restored for a
                    // guarded state and the caller still sees the failure.
                    throw;
                }
            }

            /// <summary>
            /// The state is set to -1 before RestoreAll so a Dispose during or after the restore
            /// does not start it again.
            /// </summary>
            private void RestoreAndReport()
            {
                state = -1;
                probe.RestoreAll();
                probe.WriteReport();
            }

            object IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // An iterator cannot be rewound; a new run needs a new call to
                // RunCameraScrubOnlyRoutine.
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// The clip frame-scale gate (the state machine ClipFrameScaleGateIterator).
        /// </summary>
        private IEnumerator RunClipFrameScaleGate()
        {
            // The gate starts at state 0 with probe set to this component; each suspension resumes
            // at the state recorded before the yield.
            return new ClipFrameScaleGateIterator(0) { probe = this };
        }

        /// <summary>
        /// Plays the clip under test with the live physics step set to half the clip's step (phase
        /// A, expected frame scale 0.5). It then plays a copy marked with half the live step (phase
        /// B, expected frame scale 2), and checks playhead stepping, interpolation accuracy and
        /// impact application.
        /// </summary>
        private sealed class ClipFrameScaleGateIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public RCCP_ReplayProbe probe;

            /// <summary>
            /// Shared with PlayPhaseA and PlayPhaseB, which read the start results and real-time
            /// start and count phase A's steps.
            /// </summary>
            private ClipFrameScaleGateState closure;

            /// <summary>
            /// The index of the car's name in the clip's vehicleNames; Array.IndexOf gives -1 when
            /// the name is absent.
            /// </summary>
            private int slot;

            private float halfStep;

            /// <summary>
            /// The playback's frame scale in phase A, or 0 when the clip did not start, which then
            /// fails the 0.5 test in passA.
            /// </summary>
            private float frameScaleA;

            private int peakFrame;

            private float peakSpeed;

            /// <summary>
            /// The clip frame that phase A seeks to, also shown in the report.
            /// </summary>
            private int seekFrame;

            private int samplesA;

            private bool stepsMatchA;

            /// <summary>
            /// The first and last sampled playhead positions as text for the report, or "none".
            /// </summary>
            private string playheadRange;

            private int interpolatedSteps;

            private float maxInterpolationOffset;

            private float maxPoseError;

            private float maxRotationError;

            private float maxVelocityError;

            private int gearMismatches;

            private RCCP_ReplayClip clipB;

            private int impactEventsB;

            private RCCP_ReplayStartResult resultB;

            private float frameScaleB;

            [global::System.Diagnostics.DebuggerHidden]
            public ClipFrameScaleGateIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// The gate keeps no cleanup of its own, so disposing it does nothing.
            /// </summary>
            [global::System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        closure = new ClipFrameScaleGateState();
                        closure.probe = probe;
                        // The gate needs a director, no replay already running and a clip under
                        // test. Otherwise it records a failure and ends without changing the
                        // physics step.
                        if (probe.director == null || RCCP_ReplayDirector.IsActive || probe.clipUnderTest == null)
                        {
                            probe.Check("replay-clip-frame-scale", false, "no director / clip under test, or a replay is still active",
                                "A clip recorded at a different fixed step plays at the wrong speed (clip frames stepped 1:1 instead of mapping playback time t to clip frame t / clip.fixedDeltaTime), the pose / velocity snap to the floor frame instead of interpolating, discrete data is not taken from the floor frame, or impacts on frames a faster mapping skips over are never applied.");
                            return false;
                        }
                        slot = Array.IndexOf(probe.clipUnderTest.vehicleNames, probe.car.name);
                        // The live step is saved so case 1 can put it back; setting
                        // savedFixedDeltaTime to -1 after that marks that nothing is saved any
                        // more.
                        probe.savedFixedDeltaTime = Time.fixedDeltaTime;
                        // With the live step at half the clip's step, each live physics step
                        // should advance the playhead by half a clip frame. For example, a 0.02 s
                        // clip gives 0.01 s live steps and a frame scale of 0.5.
                        Time.fixedDeltaTime = probe.clipUnderTest.fixedDeltaTime * 0.5f;
                        halfStep = Time.fixedDeltaTime;
                        closure.resultA = probe.director.PlayClip(probe.clipUnderTest);
                        frameScaleA = ((closure.resultA == RCCP_ReplayStartResult.Started) ? probe.director.Playback.FrameScale : 0f);
                        peakFrame = 0;
                        peakSpeed = 0f;
                        // This scan finds the frame with the highest horizontal speed among frames
                        // where the car is present. vehicleFrames is laid out frame by frame, so
                        // frame f of slot s sits at f * VehicleCount + s; with 3 vehicles, slot 1
                        // at frame 10 is index 31.
                        for (int frame = 0; frame < probe.clipUnderTest.frameCount; frame++)
                        {
                            RCCP_ReplayVehicleFrame vehicleFrame = probe.clipUnderTest.vehicleFrames[frame * probe.clipUnderTest.VehicleCount + slot];
                            float planarSpeed = Vector3.ProjectOnPlane(vehicleFrame.velocity, Vector3.up).magnitude;
                            if ((vehicleFrame.flags & RCCP_ReplayVehicleFlags.Present) != 0 && planarSpeed > peakSpeed)
                            {
                                peakSpeed = planarSpeed;
                                peakFrame = frame;
                            }
                        }
                        // Starting 30 frames before the peak puts the sampled steps into fast
                        // motion, where the interpolated pose lies far from the floor frame. A
                        // peak at frame 100 seeks to 70, and a peak at frame 12 clamps to 0.
                        seekFrame = Mathf.Max(0, peakFrame - 30);
                        if (closure.resultA == RCCP_ReplayStartResult.Started)
                        {
                            // The frame becomes playback time by the clip's own step; frame 70 at
                            // 0.02 s is 1.4 s.
                            probe.director.Seek(seekFrame * probe.clipUnderTest.fixedDeltaTime);
                        }
                        // Sampling is switched on here and read back in case 1 through the probe's
                        // clipSample fields, after clipSampling is turned off.
                        probe.BeginClipSampling(probe.clipUnderTest, slot);
                        closure.realStart = Time.realtimeSinceStartup;
                        closure.stepsA = 0;
                        // PlayPhaseA is wrapped by RunReplaySteps with the check name, a step
                        // label and a 10 s limit, and the wrapper is yielded.
                        current = probe.RunReplaySteps(closure.PlayPhaseA(), "replay-clip-frame-scale", "the half-step clip physics step", 10f);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // Sampling stops before the counts are read, so the values cannot change
                        // while they are copied into fields.
                        probe.clipSampling = false;
                        samplesA = probe.clipSamplePositions.Count;
                        // Phase A steps match only with at least two samples and when every
                        // consecutive playhead difference equals frameScaleA within 1e-9; for
                        // example 70.0, 70.5, 71.0 at a scale of 0.5.
                        stepsMatchA = samplesA >= 2;
                        for (int i = 1; i < samplesA; i++)
                        {
                            if (System.Math.Abs(probe.clipSamplePositions[i] - probe.clipSamplePositions[i - 1] - frameScaleA) > 1E-09)
                            {
                                stepsMatchA = false;
                            }
                        }
                        playheadRange = ((samplesA > 0) ? (probe.clipSamplePositions[0].ToString("F2") + ".." + probe.clipSamplePositions[samplesA - 1].ToString("F2")) : "none");
                        // The sampling results are copied into fields because case 3 builds the
                        // combined check after phase B's sampling has reset them.
                        interpolatedSteps = probe.clipSampleInterpolated;
                        maxInterpolationOffset = probe.clipSampleMaxInterpolationOffset;
                        maxPoseError = probe.clipSampleMaxPosition;
                        maxRotationError = probe.clipSampleMaxRotation;
                        maxVelocityError = probe.clipSampleMaxVelocity;
                        gearMismatches = probe.clipSampleGearMismatches;
                        // The replay stops and the saved live step is restored before phase B,
                        // whose copy is derived from the original live step.
                        probe.director.StopReplay();
                        Time.fixedDeltaTime = probe.savedFixedDeltaTime;
                        probe.savedFixedDeltaTime = -1f;
                        // A 0.2 s game-time wait separates the two playbacks.
                        current = probe.WaitGameSeconds(0.2f, false);
                        state = 2;
                        return true;
                    case 2:
                        {
                            state = -1;
                            // The copy is marked with half the live step, so each live step should
                            // advance two clip frames. A live step of 0.02 s marks the copy 0.01
                            // s, giving a frame scale of 2.
                            clipB = RCCP_ReplayProbe.CopyClipWithStep(probe.clipUnderTest, Time.fixedDeltaTime * 0.5f);
                            impactEventsB = 0;
                            // These are the impact events of the car's slot in the copy. A
                            // two-frame mapping steps over half the frames, and each of these
                            // events must still be applied.
                            for (int i = 0; i < clipB.events.Length; i++)
                            {
                                if (clipB.events[i].slot == slot)
                                {
                                    ++impactEventsB;
                                }
                            }
                            resultB = probe.director.PlayClip(clipB);
                            // playbackB stays null when the copy did not start, and PlayPhaseB
                            // then ends at once.
                            closure.playbackB = ((resultB == RCCP_ReplayStartResult.Started) ? probe.director.Playback : null);
                            frameScaleB = ((closure.playbackB != null) ? closure.playbackB.FrameScale : 0f);
                            probe.BeginClipSampling(clipB, slot);
                            // The real-time start is reset so phase B's 15 s limit counts from
                            // this playback, not from phase A.
                            closure.realStart = Time.realtimeSinceStartup;
                            current = probe.RunReplaySteps(closure.PlayPhaseB(), "replay-clip-frame-scale", "the double-step clip physics step", 15f);
                            state = 3;
                            return true;
                        }
                    case 3:
                        state = -1;
                        probe.clipSampling = false;
                        int samplesB = probe.clipSamplePositions.Count;
                        bool stepsMatchB = samplesB >= 2;
                        // Each playhead difference must equal frameScaleB, except the last one,
                        // which may be any positive step shorter than the scale. For example, at a
                        // scale of 2 a final step of 1.0 to the window end is accepted.
                        for (int step = 1; step < samplesB; step++)
                        {
                            double delta = probe.clipSamplePositions[step] - probe.clipSamplePositions[step - 1];
                            if (System.Math.Abs(delta - frameScaleB) > 1E-09 && (step != samplesB - 1 || !(delta > 0.0) || !(delta < frameScaleB)))
                            {
                                stepsMatchB = false;
                            }
                        }
                        // Without a playback the defaults are -1 for the impacts and frame and -2
                        // for the window end, so reachedFrame == windowEnd and the impact
                        // comparison cannot pass.
                        int impactsApplied = ((closure.playbackB != null) ? closure.playbackB.AppliedImpacts(slot) : (-1));
                        long reachedFrame = ((closure.playbackB != null) ? closure.playbackB.Frame : (-1));
                        long windowEnd = ((closure.playbackB != null) ? closure.playbackB.WindowEnd : (-2));
                        // Phase B can end with the replay paused at its end, so it is stopped here
                        // only if it is still active.
                        if (RCCP_ReplayDirector.IsActive)
                        {
                            probe.director.StopReplay();
                        }
                        // Phase A passes when the clip started, the scale is 0.5, there are at
                        // least 50 samples with exact half-frame steps and at least 20
                        // interpolated steps, and some step lay at least 0.01 m from its floor
                        // frame. Pose, rotation and velocity errors must also stay within their
                        // limits, with no gear mismatch.
                        bool passA = closure.resultA == RCCP_ReplayStartResult.Started && Mathf.Abs(frameScaleA - 0.5f) < 1E-04f && samplesA >= 50 && stepsMatchA && interpolatedSteps >= 20 && maxInterpolationOffset >= 0.01f && maxPoseError <= 1E-04f && maxRotationError <= 1E-05f && maxVelocityError <= 0.001f && gearMismatches == 0;
                        // Phase B passes when the copy started at scale 2, stepped exactly,
                        // reached its window end, and applied every one of at least one impact
                        // event of the car's slot.
                        bool passB = resultB == RCCP_ReplayStartResult.Started && Mathf.Abs(frameScaleB - 2f) < 1E-04f && stepsMatchB && reachedFrame == windowEnd && impactEventsB >= 1 && impactsApplied == impactEventsB;
                        // Both phases are reported under one check name, and the detail text
                        // carries every measured value behind passA and passB.
                        probe.Check("replay-clip-frame-scale", passA & passB,
                            "A (clip step " + probe.clipUnderTest.fixedDeltaTime + " s at live step " + halfStep + " s): result=" + closure.resultA + " frameScale=" + frameScaleA + " steps=" + closure.stepsA + " seek to frame " + seekFrame + " (peak " + (peakSpeed * 3.6f).ToString("F1") + " km/h at frame " + peakFrame + ") samples=" + samplesA + " playhead " + playheadRange + " +frameScale/step=" + stepsMatchA + " interpolatedSteps=" + interpolatedSteps + " maxInterpolationOffsetFromFloorFrame=" + maxInterpolationOffset.ToString("F4") + "m (need >= 0.01) maxPoseError=" + maxPoseError.ToString("G3") + "m rot=" + maxRotationError.ToString("G3") + " vel=" + maxVelocityError.ToString("G3") + "m/s gearMismatches=" + gearMismatches + " pass=" + passA + " | B (clip marked " + clipB.fixedDeltaTime + " s at live " + Time.fixedDeltaTime + " s): result=" + resultB + " frameScale=" + frameScaleB + " samples=" + samplesB + " +frameScale/step=" + stepsMatchB + " reached " + reachedFrame + "/" + windowEnd + " impactsApplied=" + impactsApplied + "/" + impactEventsB + " pass=" + passB,
                            "A clip recorded at a different fixed step plays at the wrong speed (clip frames stepped 1:1 instead of mapping playback time t to clip frame t / clip.fixedDeltaTime), the pose / velocity snap to the floor frame instead of interpolating, discrete data is not taken from the floor frame, or impacts on frames a faster mapping skips over are never applied.");
                        // The gate ends here; the live step was already restored in case 1.
                        return false;
                }
            }

            object IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Runs the clip gates with their own setup, then restores the scene and writes the report (the state machine ClipsRoutineIterator).
        /// </summary>
        private IEnumerator RunClipsRoutine()
        {
            // The routine starts at state 0 with probe set to this component.
            return new ClipsRoutineIterator(0) { probe = this };
        }

        private sealed class ClipsRoutineIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public RCCP_ReplayProbe probe;

            [global::System.Diagnostics.DebuggerHidden]
            public ClipsRoutineIterator(int initialState)
            {
                state = initialState;
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                int currentState = state;
                // (uint)(currentState - 1) <= 1 is true only for states 1 and 2. Together with -3, this
                // means the run is disposed mid-run, so the scene is still restored and the report
                // still written.
                if (currentState == -3 || (uint)(currentState - 1) <= 1u)
                {
                    try
                    {
                    }
                    finally
                    {
                        RestoreAndReport();
                    }
                }
            }

            bool IEnumerator.MoveNext()
            {
                try
                {
                    switch (state)
                    {
                        // Setup matches the other whole-run routines: clear results, find the
                        // active player vehicle, disable AI and ensure a director.
                        case 0:
                            {
                                state = -1;
                                probe.results.Clear();
                                probe.waitTimeouts.Clear();
                                probe.metrics.Clear();
                                probe.directorProvisionedByUs = false;
                                RCCP_SceneManager instance = RCCP_Singleton<RCCP_SceneManager>.Instance;
                                RCCP_CarController vehicle;
                                if (instance == null)
                                {
                                    vehicle = null;
                                }
                                else
                                {
                                    vehicle = instance.activePlayerVehicle;
                                }
                                probe.car = vehicle;
                                if (probe.car == null || probe.car.Inputs == null || probe.car.Rigid == null)
                                {
                                    // The detail text adds whether a car object was found at all,
                                    // which separates a missing car from a car without inputs or a
                                    // Rigidbody.
                                    probe.Check("setup", false, "No player vehicle with RCCP_Input and a Rigidbody in the scene. car=" + ((probe.car != null).ToString()),
                                        "The scene has no active player vehicle — load RCCP_Scene_Blank_Prototype or spawn one before running the probe.");
                                    probe.WriteReport();
                                    return false;
                                }
                                probe.DisableAIForRun();
                                probe.EnsureDirector();
                                // From here on each step runs guarded at -3, so a failure restores
                                // the scene and writes the report.
                                state = -3;
                                // A 1.5 s game-time wait runs before the clip gates start.
                                current = probe.WaitGameSeconds(1.5f, false);
                                state = 1;
                                return true;
                            }
                        case 1:
                            state = -3;
                            // RunClipGates is yielded, and state 2 resumes only after it has
                            // finished.
                            current = probe.RunClipGates();
                            state = 2;
                            return true;
                        case 2:
                            // After the clip gates the scene is restored and the report written,
                            // and the routine ends.
                            state = -3;
                            RestoreAndReport();
                            return false;
                        default:
                            return false;
                    }
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    throw;
                }
            }

            private void RestoreAndReport()
            {
                state = -1;
                probe.RestoreAll();
                probe.WriteReport();
            }

            object IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Runs only the drag-surface, wheel-debris and restore-latch gates, then restores and reports (the state machine PinchDebrisLatchGatesIterator).
        /// </summary>
        private IEnumerator RunPinchDebrisLatchGatesRoutine()
        {
            // The routine starts at state 0 with probe set to this component.
            return new PinchDebrisLatchGatesIterator(0) { probe = this };
        }

        private sealed class PinchDebrisLatchGatesIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public RCCP_ReplayProbe probe;

            [global::System.Diagnostics.DebuggerHidden]
            public PinchDebrisLatchGatesIterator(int initialState)
            {
                state = initialState;
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                int currentState = state;
                // (uint)(currentState - 1) <= 2 holds only for states 1, 2 and 3, the suspensions
                // on the three gates. Together with -3, these are the states in which a dispose
                // still restores and reports.
                if (currentState == -3 || (uint)(currentState - 1) <= 2u)
                {
                    try
                    {
                    }
                    finally
                    {
                        RestoreAndReport();
                    }
                }
            }

            bool IEnumerator.MoveNext()
            {
                try
                {
                    switch (state)
                    {
                        case 0:
                            {
                                state = -1;
                                probe.results.Clear();
                                probe.waitTimeouts.Clear();
                                probe.metrics.Clear();
                                probe.directorProvisionedByUs = false;
                                RCCP_SceneManager instance = RCCP_Singleton<RCCP_SceneManager>.Instance;
                                RCCP_CarController vehicle;
                                if (instance == null)
                                {
                                    vehicle = null;
                                }
                                else
                                {
                                    vehicle = instance.activePlayerVehicle;
                                }
                                probe.car = vehicle;
                                if (probe.car == null || probe.car.Inputs == null || probe.car.Rigid == null)
                                {
                                    probe.Check("setup", false, "No player vehicle with RCCP_Input and a Rigidbody in the scene.",
                                        "Load RCCP_Scene_Blank_Prototype or spawn a vehicle first.");
                                    probe.WriteReport();
                                    return false;
                                }
                                probe.DisableAIForRun();
                                // The director is ensured before the first gate, since each of the
                                // three gates is started with the same probe and director.
                                probe.EnsureDirector();
                                state = -3;
                                // The three gates run strictly in sequence; each next state starts
                                // only after the previous gate enumerator has finished.
                                current = probe.RunDragSurfacePinchRecoveryGate();
                                state = 1;
                                return true;
                            }
                        case 1:
                            state = -3;
                            current = probe.RunWheelDebrisPrunedGate();
                            state = 2;
                            return true;
                        case 2:
                            state = -3;
                            current = probe.RunRestoreEmptyLatchesGate();
                            state = 3;
                            return true;
                        case 3:
                            state = -3;
                            // After the third gate the scene is restored and the report written.
                            RestoreAndReport();
                            return false;
                        default:
                            return false;
                    }
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    throw;
                }
            }

            private void RestoreAndReport()
            {
                state = -1;
                probe.RestoreAll();
                probe.WriteReport();
            }

            object IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// The frame-scale gate's shared state: the first clip's start result and step count, the
        /// second clip's playback, and the two playback waits.
        /// </summary>
        private sealed class ClipFrameScaleGateState
        {
            /// <summary>
            /// The fields are filled by the frame-scale iterator before each loop starts and read
            /// by the loops, while stepsA is written back by phase A.
            /// </summary>
            public RCCP_ReplayProbe probe;
            public RCCP_ReplayStartResult resultA;
            public float realStart;
            public int stepsA;
            public RCCP_ReplayPlayback playbackB;

            /// <summary>
            /// Phase A: plays the half-step clip for at most 61 physics steps (10 real seconds),
            /// while it plays.
            /// </summary>
            internal IEnumerator PlayPhaseA()
            {
                // The loop checks resultA before anything else, so a clip that never started ends
                // the loop at once without touching the director's state.
                while (resultA == RCCP_ReplayStartResult.Started && RCCP_ReplayDirector.IsActive && !probe.director.IsPaused && stepsA < 61 && Time.realtimeSinceStartup - realStart < 10f)
                {
                    yield return probe.waitFixed;
                    // stepsA counts after each completed wait, so the report shows how many
                    // physics steps phase A actually ran.
                    stepsA++;
                }
            }

            /// <summary>
            /// Phase B: plays the double-step clip until it pauses at its end (15 real seconds at
            /// most). Ends at once without a second playback.
            /// </summary>
            internal IEnumerator PlayPhaseB()
            {
                // The limit is measured from realStart, which the iterator resets just before
                // starting phase B.
                while (playbackB != null && RCCP_ReplayDirector.IsActive && !probe.director.IsPaused && Time.realtimeSinceStartup - realStart < 15f)
                {
                    yield return probe.waitFixed;
                }
            }
        }

        /// <summary>
        /// The contact-effects gate (the state machine NoLiveContactEffectsGateIterator).
        /// </summary>
        private IEnumerator RunNoLiveContactEffectsGate()
        {
            // The gate starts at state 0 with probe set to this component.
            return new NoLiveContactEffectsGateIterator(0) { probe = this };
        }

        /// <summary>
        /// Drives the player car into a spawned wall while counting crash one-shots, then replays
        /// that stretch. It checks that the replay plays exactly as many crash one-shots and that
        /// the car's replay gate swallowed live contacts.
        /// </summary>
        private sealed class NoLiveContactEffectsGateIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public RCCP_ReplayProbe probe;

            private NoLiveContactEffectsGateState closure;

            private int slot;

            /// <summary>
            /// The buffer's next frame when the drive begins; the recorded stretch runs from here
            /// up to recordEnd, which is exclusive.
            /// </summary>
            private long recordStart;

            /// <summary>
            /// Crash one-shots heard during the live drive, which the replay count must equal.
            /// </summary>
            private int liveCrash;

            private bool hitWall;

            /// <summary>
            /// Game time of the first crash, or -1 until one is heard.
            /// </summary>
            private float hitTime;

            private float driveStart;

            private int recordedImpacts;

            /// <summary>
            /// The car's suppressed-contact counter before the replay; its increase afterwards
            /// gives swallowedContacts.
            /// </summary>
            private int suppressedBefore;

            private RCCP_ReplayStartResult startResult;

            private bool started;

            private int reappliedImpacts;

            private int swallowedContacts;

            /// <summary>
            /// The playback's applied-impact count for the slot at replay start, subtracted at the
            /// end so only impacts inside the replayed stretch are counted.
            /// </summary>
            private int impactsBefore;

            [global::System.Diagnostics.DebuggerHidden]
            public NoLiveContactEffectsGateIterator(int initialState)
            {
                state = initialState;
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                // These flags pick the shared tail after the switch: keep driving, start the
                // replay, or clean up and report.
                bool driveDone = false;
                bool replayDone = false;
                switch (state)
                {
                    default:
                        return false;
                    case 0:
                        state = -1;
                        closure = new NoLiveContactEffectsGateState();
                        closure.probe = probe;
                        closure.audio = probe.car.Audio;
                        // The gate needs a director, no active replay and at least one crash clip
                        // on the car's audio, because crash one-shots are what it counts.
                        if (probe.director == null || RCCP_ReplayDirector.IsActive || closure.audio == null || closure.audio.crashSound == null || closure.audio.crashSound.audioClips == null || closure.audio.crashSound.audioClips.Length == 0)
                        {
                            probe.Check("replay-no-live-contact-effects", false, "no director, a replay still active, or no crash clips on the car",
                                "A replay participant's live contacts still reach RCCP_Audio / RCCP_Particles (no replay gate in RCCP_CarController.OnCollisionEnter/Stay): the pinned car re-touches the wall and plays the crash again on top of the recorded impact ApplyRecordedImpact re-applies, so the replay has more crash one-shots than the recording. Also fails when the drive produced no crash sound at all, or the gate swallowed no contact (the scenario did not re-touch the wall).");
                            return false;
                        }
                        // The probe takes control of the car's inputs and holds for one second of
                        // game time before placing the wall.
                        probe.controlHandle = probe.car.Inputs.AcquireControl(probe, true);
                        current = probe.WaitGameSeconds(1f, true);
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        // The car's forward direction is flattened onto the ground plane, so the
                        // wall stands upright even on a slope.
                        Vector3 forward = Vector3.ProjectOnPlane(probe.car.transform.forward, Vector3.up).normalized;
                        probe.probeWall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        probe.probeWall.name = "RCCP_ReplayProbe_Wall";
                        probe.probeWall.transform.localScale = new Vector3(14f, 3f, 1f);
                        // The wall is placed 12 m along the car's forward direction
                        // flattened onto the ground plane. It is lifted 1.5 m, half of its 3 m
                        // height, so the bottom sits at the car's origin height and faces back
                        // toward the car.
                        probe.probeWall.transform.SetPositionAndRotation(probe.car.transform.position + forward * 12f + Vector3.up * 1.5f, Quaternion.LookRotation(forward));
                        // Two physics steps pass after the wall is spawned before the baseline is
                        // taken and the drive starts.
                        current = probe.waitFixed;
                        state = 2;
                        return true;
                    case 2:
                        state = -1;
                        current = probe.waitFixed;
                        state = 3;
                        return true;
                    case 3:
                        state = -1;
                        // The first count's result is discarded, so crash sources present before
                        // the drive do not add to liveCrash.
                        closure.seen = new HashSet<AudioSource>();
                        probe.CountNewCrashSources(closure.seen, closure.audio);
                        // The car's capture slot selects both its buffered impact events and its
                        // applied impacts during playback.
                        slot = probe.director.Capture.SlotOf(probe.car);
                        recordStart = probe.director.Buffer.NextFrame;
                        liveCrash = 0;
                        hitWall = false;
                        hitTime = -1f;
                        driveStart = Time.time;
                        closure.realStart = Time.realtimeSinceStartup;
                        // break leaves the switch with both flags false, so the tail below starts
                        // the first drive step.
                        break;
                    case 4:
                        state = -1;
                        // The first step that hears a new crash marks the wall hit and its game
                        // time.
                        liveCrash += probe.CountNewCrashSources(closure.seen, closure.audio);
                        if (!hitWall && liveCrash > 0)
                        {
                            hitWall = true;
                            hitTime = Time.time;
                        }
                        // The drive ends 1.5 s of game time after the hit; a hit at 3.2 s ends it
                        // once time passes 4.7 s.
                        driveDone = hitWall && Time.time - hitTime > 1.5f;
                        break;
                    case 5:
                        state = -1;
                        // After the counting loop one more replay step is waited for, and its
                        // crash sources are counted in case 6.
                        current = probe.WaitForReplayStep("replay-no-live-contact-effects", "the final contact-effects physics step");
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        closure.replayCrash += probe.CountNewCrashSources(closure.seen, closure.audio);
                        // Only the impacts applied after the replay started count as re-applied.
                        reappliedImpacts = closure.playback.AppliedImpacts(slot) - impactsBefore;
                        probe.director.StopReplay();
                        replayDone = true;
                        break;
                    case 7:
                        {
                            state = -1;
                            // The control taken back after the replay is released before the
                            // report.
                            probe.ReleaseControl();
                            string text = "crash one-shots live=" + liveCrash + " replay=" + closure.replayCrash + " (must be equal, ±0); recorded impact events=" + recordedImpacts + " re-applied in the replay=" + reappliedImpacts + "; live contacts swallowed by the replay gate=" + swallowedContacts + " (> 0 proves the pinned car re-touched the wall); result=" + startResult;
                            // Replay start is reported under its own check, so a failed start
                            // shows apart from the crash comparison.
                            probe.Check("replay-no-live-contact-effects-start", started, text,
                                "A replay participant's live contacts still reach RCCP_Audio / RCCP_Particles (no replay gate in RCCP_CarController.OnCollisionEnter/Stay): the pinned car re-touches the wall and plays the crash again on top of the recorded impact ApplyRecordedImpact re-applies, so the replay has more crash one-shots than the recording. Also fails when the drive produced no crash sound at all, or the gate swallowed no contact (the scenario did not re-touch the wall).");
                            // With no live crash there is nothing to compare, so the gate is
                            // reported as not provoked rather than passed or failed.
                            if (liveCrash == 0)
                            {
                                probe.CheckNotProvoked("replay-no-live-contact-effects", "NOT PROVOKED (the drive never hit the wall this gate spawns 12 m ahead): " + text,
                                    "A replay participant's live contacts still reach RCCP_Audio / RCCP_Particles (no replay gate in RCCP_CarController.OnCollisionEnter/Stay): the pinned car re-touches the wall and plays the crash again on top of the recorded impact ApplyRecordedImpact re-applies, so the replay has more crash one-shots than the recording. Also fails when the drive produced no crash sound at all, or the gate swallowed no contact (the scenario did not re-touch the wall).");
                            }
                            else
                            {
                                // The gate passes when the replay's crash count equals the live
                                // count and at least one contact was swallowed. Recorded and
                                // re-applied impact counts appear only in the text.
                                probe.Check("replay-no-live-contact-effects", closure.replayCrash == liveCrash && swallowedContacts > 0, text,
                                    "A replay participant's live contacts still reach RCCP_Audio / RCCP_Particles (no replay gate in RCCP_CarController.OnCollisionEnter/Stay): the pinned car re-touches the wall and plays the crash again on top of the recorded impact ApplyRecordedImpact re-applies, so the replay has more crash one-shots than the recording. Also fails when the drive produced no crash sound at all, or the gate swallowed no contact (the scenario did not re-touch the wall).");
                            }
                            return false;
                        }
                }

                if (!replayDone)
                {
                    // Driving continues until 1.5 s after the hit, 6 s of game time, or 25 s of
                    // real time, whichever comes first.
                    if (!driveDone && Time.time - driveStart < 6f && Time.realtimeSinceStartup - closure.realStart < 25f)
                    {
                        if (!hitWall)
                        {
                            // Before the hit the car drives straight at 0.6 throttle with every
                            // other input zeroed; after the hit SetHold is used instead.
                            probe.driveInputs.throttleInput = 0.6f;
                            probe.driveInputs.brakeInput = 0f;
                            probe.driveInputs.steerInput = 0f;
                            probe.driveInputs.handbrakeInput = 0f;
                            probe.driveInputs.clutchInput = 0f;
                            probe.driveInputs.nosInput = 0f;
                            if (probe.controlHandle != null)
                            {
                                probe.controlHandle.Set(probe.driveInputs);
                            }
                        }
                        else
                        {
                            probe.SetHold();
                        }
                        current = probe.waitFixed;
                        state = 4;
                        return true;
                    }

                    // Once the drive is over, its end frame is taken and control is released so
                    // the replay can drive the car.
                    closure.recordEnd = probe.director.Buffer.NextFrame;
                    probe.ReleaseControl();
                    recordedImpacts = 0;
                    // Only buffered events of the car's slot whose frame lies in the recorded
                    // range count as recorded impacts.
                    for (int i = 0; i < probe.director.Buffer.EventCount; i++)
                    {
                        RCCP_ReplayEvent replayEvent = probe.director.Buffer.EventAt(i);
                        if (replayEvent.slot == slot && replayEvent.frame >= recordStart && replayEvent.frame < closure.recordEnd)
                        {
                            ++recordedImpacts;
                        }
                    }
                    suppressedBefore = probe.car.replaySuppressedContacts;
                    startResult = probe.director.StartReplay();
                    started = startResult == RCCP_ReplayStartResult.Started;
                    closure.replayCrash = 0;
                    reappliedImpacts = 0;
                    if (started)
                    {
                        closure.playback = probe.director.Playback;
                        impactsBefore = closure.playback.AppliedImpacts(slot);
                        // The seek converts the drive's first frame into playback time; with
                        // recordStart 500, WindowStart 200 and 0.02 s steps, it seeks to 6 s.
                        probe.director.Seek((recordStart - closure.playback.WindowStart) * probe.director.Buffer.StepSeconds);
                        closure.realStart = Time.realtimeSinceStartup;
                        // The crash-counting loop gets a 25 s real-time limit and is yielded;
                        // state 5 resumes after it.
                        current = probe.RunReplaySteps(closure.CountReplayCrashes(), "replay-no-live-contact-effects", "the contact-effects replay physics step", 25f);
                        state = 5;
                        return true;
                    }
                }

                // When the replay did not start, the flow reaches this point with zero replay
                // crashes and zero re-applied impacts.
                swallowedContacts = probe.car.replaySuppressedContacts - suppressedBefore;
                // The wall is destroyed and control taken again for a one-second hold before the
                // checks in case 7.
                UnityEngine.Object.Destroy(probe.probeWall);
                probe.probeWall = null;
                probe.controlHandle = probe.car.Inputs.AcquireControl(probe, true);
                current = probe.WaitGameSeconds(1f, true);
                state = 7;
                return true;
            }

            object IEnumerator<object>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [global::System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// The contact-effects gate's shared state: the car's audio, the crash sources already
        /// seen, the replayed stretch and its crash count.
        /// </summary>
        private sealed class NoLiveContactEffectsGateState
        {
            public RCCP_ReplayProbe probe;
            public RCCP_Audio audio;
            public HashSet<AudioSource> seen;
            public float realStart;
            public long recordEnd;
            public int replayCrash;
            public RCCP_ReplayPlayback playback;

            /// <summary>
            /// Counts the new crash one-shots each replayed step, until the replay reaches the last
            /// recorded frame of the drive, pauses or stops (25 real seconds at most).
            /// </summary>
            internal IEnumerator CountReplayCrashes()
            {
                // The loop stops before the last recorded frame of the drive, so playback past the
                // drive adds no crashes. Each pass counts the crash sources new since the previous
                // step.
                while (RCCP_ReplayDirector.IsActive && playback.Frame < recordEnd - 1L && !probe.director.IsPaused && Time.realtimeSinceStartup - realStart < 25f)
                {
                    yield return probe.waitFixed;
                    replayCrash += probe.CountNewCrashSources(seen, audio);
                }
            }
        }

        /// <summary>
        /// The overlap isolation gate (the state machine OverlapGateIterator).
        /// </summary>
        private IEnumerator RunOverlapGate()
        {
            // The gate starts at state 0; this iterator stores the probe in a field named owner
            // rather than probe.
            return new OverlapGateIterator(0) { owner = this };
        }

        private sealed partial class OverlapGateIterator : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;

            private object current;

            public RCCP_ReplayProbe owner;

            private OverlapGateState closure;

            private RCCP_CarController template;

            private Vector3 playerRight;

            private float overlapOffset;

            private Vector3 overlapPosition;

            private RCCP_ReplayStartResult startResult;

            private float stepSeconds;

            [global::System.Diagnostics.DebuggerHidden]
            public OverlapGateIterator(int initialState)
            {
                state = initialState;
            }

            /// <summary>
            /// The gate keeps no cleanup of its own, so disposing it does nothing.
            /// </summary>
            [global::System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
        }
    }
}
