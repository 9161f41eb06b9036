/*
 * Coroutine helpers that step once per fixed update of a replay, either waiting for a playback
 * condition or collecting measurements from it. Each class keeps its inputs and accumulators as
 * public fields, so its counts, sums and maxima stay readable on the object after its iterator
 * ends. Every loop yields the probe's shared waitFixed instruction and stops when its condition
 * fails or a real-time cap runs out, so it ends even if game time stalls. Several samplers turn
 * playback.Frame minus probeStart into a step index that addresses per-step arrays or Track data,
 * and they read shared probe state such as director, probeWheels and skidSources.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace QualeVo {
    public partial class RCCP_ReplayProbe : MonoBehaviour {
        // Waits the given game seconds (bounded in real time), holding the car if asked.
        private sealed partial class WaitState {
            public RCCP_ReplayProbe probe;
            public float seconds;
            public bool hold;
            /// <summary>
            /// Time.time when the wait began; the game-time target is measured from here.
            /// </summary>
            public float start;
            /// <summary>
            /// Time.realtimeSinceStartup at the start; it bounds the wait when game time runs
            /// slowly or stops.
            /// </summary>
            public float realStart;

            internal IEnumerator Run() {
                // The real-time cap grows with the requested wait: seconds = 2 ends after 2 game
                // seconds or at most 2 * 4 + 5 = 13 real seconds, whichever comes first.
                while (Time.time - start < seconds && Time.realtimeSinceStartup - realStart < seconds * 4f + 5f) {
                    if (hold) {
                        // Hold is applied again on every pass rather than once, so it stays in
                        // force for the whole wait.
                        probe.SetHold();
                    }
                    yield return probe.waitFixed;
                }
            }
        }

        // Waits until the replay reaches its window end, pauses or stops.
        private sealed class ReplayEndWait {
            public RCCP_ReplayProbe probe;
            public float wait;
            public RCCP_ReplayPlayback playback;
            public float replayRealStart;

            internal IEnumerator WaitForReplayEnd() {
                // Ends on the first of these: the director becomes inactive, playback pauses,
                // Frame reaches WindowEnd, or wait * 4 + 5 real seconds pass.
                while (RCCP_ReplayDirector.IsActive && !probe.director.IsPaused && playback.Frame < playback.WindowEnd && Time.realtimeSinceStartup - replayRealStart < wait * 4f + 5f) {
                    yield return probe.waitFixed;
                }
            }
        }

        // Samples how far the partner car drifts from its recorded position.
        private sealed class PartDriftSampler {
            public RCCP_ReplayProbe probe;
            public int samples;
            public Rigidbody partBody;
            public int kinematicSteps;
            public int partSlot;
            public double driftSum;
            public float driftMax;
            public int driftCount;
            public float gameStart;
            public float realStart;
            public RCCP_ReplayPlayback playback;
            public RCCP_ReplayBuffer buffer;

            internal IEnumerator Sample() {
                // The sampling window is a fixed 1.2 game seconds or 8 real seconds, and it also
                // ends on pause or when the director stops.
                while (RCCP_ReplayDirector.IsActive && !probe.director.IsPaused && Time.time - gameStart < 1.2f && Time.realtimeSinceStartup - realStart < 8f) {
                    yield return probe.waitFixed;
                    // Counted after each yield whether or not a drift value is taken, so samples
                    // can be larger than driftCount.
                    samples++;
                    // Counts the steps on which the partner body is kinematic; a null partBody
                    // adds nothing.
                    if (partBody != null && partBody.isKinematic) {
                        kinematicSteps++;
                    }
                    // Drift is measured against the buffered frame after the current one, and only
                    // when the buffer holds that frame.
                    long next = playback.Frame + 1L;
                    if (partSlot >= 0 && probe.partCar != null && buffer.Contains(next)) {
                        RCCP_ReplayVehicleFrame frame = buffer.Vehicle(next, partSlot);
                        // Frames whose Present flag is clear are skipped, so driftCount counts
                        // only frames where the vehicle was recorded.
                        if ((frame.flags & RCCP_ReplayVehicleFlags.Present) != 0) {
                            // Distance times 100: a gap of 0.015 units gives 1.5. Sum, maximum and
                            // count are kept in these units.
                            float drift = (probe.partCar.Rigid.position - frame.position).magnitude * 100f;
                            // A double is used so long runs keep precision; the mean is driftSum /
                            // driftCount, which is undefined when driftCount stays 0.
                            driftSum += drift;
                            driftMax = Mathf.Max(driftMax, drift);
                            driftCount++;
                        }
                    }
                }
            }
        }

        // Counts crash sounds started during the replay.
        private sealed class CrashSoundCounter {
            public RCCP_ReplayProbe probe;
            public int replayCrash;
            public HashSet<AudioSource> seen;
            public RCCP_Audio audio;
            public long recordEnd;
            public float realStart;
            public RCCP_ReplayPlayback playback;

            internal IEnumerator Count() {
                // Counting stops one frame before recordEnd, on pause, or after 25 real seconds.
                while (RCCP_ReplayDirector.IsActive && playback.Frame < recordEnd - 1L && !probe.director.IsPaused && Time.realtimeSinceStartup - realStart < 25f) {
                    yield return probe.waitFixed;
                    // The same seen set is handed in on every step, so it carries over across the
                    // loop, and each step adds the returned count to replayCrash.
                    replayCrash += probe.CountNewCrashSources(seen, audio);
                }
            }
        }

        // Samples stability aids, wheel torques and wheel direction while rewinding.
        private sealed class RewindWheelSampler {
            public RCCP_ReplayProbe probe;
            public float gameStart;
            public RCCP_ReplayPlayback playback;
            public long probeStart;
            public int steps;
            public Track live;
            public int samples;
            public RCCP_Stability stability;
            public int espSteps;
            public int absSteps;
            public double[] brake;
            public double[] motor;
            public double[] absRpm;
            public int[] counted;
            public int[] flipped;
            public int wheelCount;
            public float realStart;

            internal IEnumerator Sample() {
                // Runs only while rewinding and for at most 3 game seconds, capped at 20 real
                // seconds.
                while (RCCP_ReplayDirector.IsActive && probe.director.IsRewinding && Time.time - gameStart < 3f && Time.realtimeSinceStartup - realStart < 20f) {
                    yield return probe.waitFixed;
                    // The first half second is skipped, so only the later part of the 3-second
                    // window is sampled.
                    if (Time.time - gameStart < 0.5f) {
                        continue;
                    }
                    // Maps the playback frame to a row of the live track: Frame 1050 with
                    // probeStart 1000 gives step 50.
                    int step = (int)(playback.Frame - probeStart);
                    // Steps outside the recorded range, or rows the live run did not mark valid,
                    // are left out, so samples counts only comparable steps.
                    if (step < 0 || step >= steps || !live.valid[step]) {
                        continue;
                    }
                    samples++;
                    if (stability != null && stability.ESPEngaged) {
                        espSteps++;
                    }
                    if (stability != null && stability.ABSEngaged) {
                        absSteps++;
                    }
                    // The brake, motor, absRpm, counted and flipped arrays and probeWheels must
                    // all hold at least wheelCount entries.
                    for (int w = 0; w < wheelCount; w++) {
                        RCCP_WheelCollider wheel = probe.probeWheels[w];
                        if (wheel == null) {
                            continue;
                        }
                        brake[w] += wheel.AppliedBrakeTorque;
                        motor[w] += wheel.AppliedMotorTorque;
                        absRpm[w] += Mathf.Abs(wheel.Rpm);
                        // wheelRpm is flat with a stride of TRACK_MAX_WHEELS per step, so each
                        // step owns a block of that many slots.
                        float liveRpm = live.wheelRpm[step * TRACK_MAX_WHEELS + w];
                        // Wheels that were almost still in the live run are left out, so the sign
                        // comparison counts only clear spins.
                        if (Mathf.Abs(liveRpm) > 20f) {
                            counted[w]++;
                            // A negative product means the two rpm values have opposite signs: 150
                            // and -30 count as flipped. A replayed rpm of exactly 0 gives 0 and is
                            // not flipped.
                            if (wheel.Rpm * liveRpm < 0f) {
                                flipped[w]++;
                            }
                        }
                    }
                }
            }
        }

        // Waits for the first replay request to resolve, then for the second playback to end.
        private sealed class HandoverWaits {
            public RCCP_ReplayProbe probe;
            public int stepsA;
            public RCCP_ReplayStartResult resultA;
            public float realStart;
            public RCCP_ReplayPlayback playbackB;

            internal IEnumerator WaitForResultA() {
                // resultA is read again on each pass, so the loop ends as soon as it leaves
                // Pending. If it never does, the loop ends after 61 fixed steps or 10 real
                // seconds.
                while (resultA == RCCP_ReplayStartResult.Pending && stepsA < 61 && Time.realtimeSinceStartup - realStart < 10f) {
                    yield return probe.waitFixed;
                    stepsA++;
                }
            }

            internal IEnumerator WaitForPlaybackB() {
                // The 15-second cap is measured from the same realStart field as WaitForResultA,
                // unless that field is reset between the two waits. A null playbackB ends the wait
                // at once.
                while (playbackB != null && RCCP_ReplayDirector.IsActive && !probe.director.IsPaused && Time.realtimeSinceStartup - realStart < 15f) {
                    yield return probe.waitFixed;
                }
            }
        }

        // Samples wheel slip and skid sound state per replay pass.
        private sealed class SkidSoundSampler {
            public RCCP_ReplayProbe probe;
            public long probeStart;
            public int steps;
            public float[][] slip;
            public bool[][] playing;
            public bool[][] loud;
            public bool[][] audible;
            public float realStart;
            /// <summary>
            /// Index of the current pass; it selects the row of each per-pass array that this run
            /// fills.
            /// </summary>
            public int p;

            internal IEnumerator Sample() {
                while (RCCP_ReplayDirector.IsActive && Time.realtimeSinceStartup - realStart < 70f) {
                    yield return probe.waitFixed;
                    // Playback is read from the director on every step instead of being held in a
                    // field.
                    int step = (int)(probe.director.Playback.Frame - probeStart);
                    if (step >= 0 && step < steps) {
                        // Adds the absolute forward and sideways slip of every grounded wheel:
                        // slips of 0.2 and -0.1 give 0.3. Wheels without a ground hit add nothing.
                        float totalSlip = 0f;
                        for (int w = 0; w < probe.probeWheels.Length; w++) {
                            WheelHit hit;
                            if (probe.probeWheels[w] != null && probe.probeWheels[w].GetGroundHit(out hit)) {
                                totalSlip += Mathf.Abs(hit.forwardSlip) + Mathf.Abs(hit.sidewaysSlip);
                            }
                        }
                        // Slip overwrites its slot, while the sound flags below are OR-ed in, so a
                        // step seen twice keeps any true flag from either visit.
                        slip[p][step] = totalSlip;
                        for (int s = 0; s < probe.skidSources.Length; s++) {
                            AudioSource source = probe.skidSources[s];
                            if (source == null) {
                                continue;
                            }
                            // Audible needs one source that is both playing and loud; a loud
                            // stopped source plus a quiet playing one set playing and loud but not
                            // audible.
                            bool isPlaying = source.isActiveAndEnabled && source.isPlaying;
                            bool isLoud = source.volume >= 0.05f;
                            playing[p][step] |= isPlaying;
                            loud[p][step] |= isLoud;
                            audible[p][step] |= isPlaying && isLoud;
                        }
                    }
                    // Checked after the step is recorded, so the last step is still sampled before
                    // the loop stops. A step index past the range also ends the loop.
                    if (step >= steps - 1 || probe.director.IsPaused) {
                        break;
                    }
                }
            }
        }

        // Samples sound pacing per replay pass.
        private sealed class PacingSampler {
            public RCCP_ReplayProbe probe;
            public long probeStart;
            public int steps;
            public float[][] raw;
            public float[][] filtered;
            public bool[][] audible;
            public int[][] frameOf;
            public bool[][] valid;
            public int wheelCount;
            public float realStart;
            public int r;

            internal IEnumerator Sample() {
                // The real-time cap of 106 seconds is the longest in this group.
                while (RCCP_ReplayDirector.IsActive && Time.realtimeSinceStartup - realStart < 106f) {
                    yield return probe.waitFixed;
                    int step = (int)(probe.director.Playback.Frame - probeStart);
                    if (step >= 0 && step < steps) {
                        // Passes row r of each per-pass array, so every replay pass fills its own
                        // rows.
                        probe.SamplePacing(raw[r], filtered[r], audible[r], frameOf[r], valid[r], step, wheelCount);
                    }
                    // Ends after the final step has been sampled, or as soon as playback pauses.
                    if (step >= steps - 1 || probe.director.IsPaused) {
                        break;
                    }
                }
            }
        }

        // Rewinds until shortly before the other vehicle's first frame.
        private sealed class RewindPastOtherWait {
            public RCCP_ReplayProbe probe;
            public RCCP_ReplayPlayback playback;
            public long otherFirstAfter;
            public float realStart;

            internal IEnumerator Wait() {
                // Stops five frames before otherFirstAfter: with a value of 500, the rewind wait
                // ends once Frame is 495 or lower. It also ends when rewinding stops or after 5
                // real seconds.
                while (RCCP_ReplayDirector.IsActive && probe.director.IsRewinding && playback.Frame > otherFirstAfter - 5L && Time.realtimeSinceStartup - realStart < 5f) {
                    yield return probe.waitFixed;
                }
            }
        }

        // Compares the pillar prop with its recorded position on even frames.
        private sealed class PillarSampler {
            public RCCP_ReplayProbe probe;
            public int steps;
            public Rigidbody pillarBody;
            public int kinematicSteps;
            public RCCP_ReplayPlayback playback;
            public int propIndex;
            public float maxError;
            public int compared;
            public long endFrame;
            public float realStart;

            internal IEnumerator Sample() {
                // Stops two frames before endFrame, on pause, or after 20 real seconds.
                while (RCCP_ReplayDirector.IsActive && playback.Frame < endFrame - 2L && !probe.director.IsPaused && Time.realtimeSinceStartup - realStart < 20f) {
                    yield return probe.waitFixed;
                    // steps counts every fixed step, but compared counts only even frames with a
                    // present prop, so compared is at most steps.
                    steps++;
                    if (pillarBody.isKinematic) {
                        kinematicSteps++;
                    }
                    long frame = playback.Frame;
                    // Only even frames that are still in the buffer are compared.
                    if (frame % 2L == 0L && probe.director.Buffer.Contains(frame)) {
                        RCCP_ReplayPropFrame prop = probe.director.Buffer.Prop(frame, propIndex);
                        if (prop.present) {
                            // maxError uses the same ×100 scale as the vehicle drift.
                            maxError = Mathf.Max(maxError, (pillarBody.position - prop.position).magnitude * 100f);
                            compared++;
                        }
                    }
                }
            }
        }

        // Plays forward up to a frame.
        private sealed class PlayToWait {
            public RCCP_ReplayProbe probe;
            public RCCP_ReplayPlayback playback;
            public long to;
            public float realStart;

            internal IEnumerator Wait() {
                // The real-time cap is a fixed 30 s.
                while (RCCP_ReplayDirector.IsActive && playback.Frame < to && !probe.director.IsPaused && Time.realtimeSinceStartup - realStart < 30f) {
                    yield return probe.waitFixed;
                }
            }
        }

        // Samples the replayed track and its suppressed contacts.
        private sealed class ContactSampler {
            public RCCP_ReplayProbe probe;
            public RCCP_ReplayPlayback playback;
            public long probeStart;
            public int steps;
            public Track replay;
            public int[] replayContacts;
            public float realStart;

            internal IEnumerator Sample() {
                while (RCCP_ReplayDirector.IsActive && Time.realtimeSinceStartup - realStart < 70f) {
                    yield return probe.waitFixed;
                    int step = (int)(playback.Frame - probeStart);
                    // Only in-range steps are written, so replay and replayContacts are indexed by
                    // the same step as the live track.
                    if (step >= 0 && step < steps) {
                        probe.SampleTrack(replay, step);
                        // Stores the car's suppressed-contact count as it stands on this step.
                        replayContacts[step] = probe.car.replaySuppressedContacts;
                    }
                    if (step >= steps - 1 || probe.director.IsPaused) {
                        break;
                    }
                }
            }
        }

        // Counts wheels spinning against their live direction while rewinding.
        private sealed class RewindFlipSampler {
            public RCCP_ReplayProbe probe;
            public float gameStart;
            public RCCP_ReplayPlayback playback;
            public long probeStart;
            public int steps;
            public Track live;
            public int counted;
            public int flipped;
            public int wheelCount;
            public float realStart;

            internal IEnumerator Sample() {
                while (RCCP_ReplayDirector.IsActive && probe.director.IsRewinding && Time.time - gameStart < 3f && Time.realtimeSinceStartup - realStart < 20f) {
                    yield return probe.waitFixed;
                    if (Time.time - gameStart < 0.5f) {
                        continue;
                    }
                    int step = (int)(playback.Frame - probeStart);
                    // Uses the same skip rules as RewindWheelSampler, including the 0.5-second
                    // start-up skip above.
                    if (step < 0 || step >= steps || !live.valid[step]) {
                        continue;
                    }
                    for (int w = 0; w < wheelCount; w++) {
                        float liveRpm = live.wheelRpm[step * TRACK_MAX_WHEELS + w];
                        if (Mathf.Abs(liveRpm) <= 20f || probe.probeWheels[w] == null) {
                            continue;
                        }
                        counted++;
                        // Also adds to the probe's per-wheel arrays, which this loop never clears,
                        // so they build up over every run that uses them.
                        probe.rewindWheelCounted[w]++;
                        if (probe.probeWheels[w].Rpm * liveRpm < 0f) {
                            flipped++;
                            probe.rewindWheelFlipped[w]++;
                        }
                    }
                }
            }
        }

        // Measures how far replayed vehicles are pushed off their recorded poses.
        private sealed class OverlapPushSampler {
            public RCCP_ReplayProbe probe;
            public int excludedSeekSteps;
            public float excludedSeekPushMax;
            public RCCP_ReplayPlayback playback;
            public int slotA;
            public int slotB;
            public long movedIn;
            public long movedOut;
            public float isolatedMax;
            public long isolatedMaxFrame;
            public string isolatedMaxWho;
            public float isolatedMaxRecordedStep;
            public int isolatedOver1cm;
            public int isolatedSteps;
            public float realStart;
            public float controlMax;
            public int controlSteps;
            public float controlSettledMax;
            public float gameStart;
            public bool firstAfterSeek;

            internal IEnumerator SampleIsolated() {
                while (RCCP_ReplayDirector.IsActive && playback.Frame < movedOut - 2L && Time.realtimeSinceStartup - realStart < 15f) {
                    yield return probe.waitFixed;
                    // The first step after a seek is held apart, and its push goes into
                    // excludedSeekPushMax instead of isolatedMax.
                    if (firstAfterSeek) {
                        firstAfterSeek = false;
                        excludedSeekSteps++;
                        excludedSeekPushMax = Mathf.Max(excludedSeekPushMax, probe.MaxPush(playback.Frame, slotA, slotB, movedIn, movedOut));
                    } else {
                        float push = probe.MaxPush(playback.Frame, slotA, slotB, movedIn, movedOut);
                        // Negative results are skipped and count as no sample, so isolatedSteps
                        // counts only measured steps.
                        if (push >= 0f) {
                            if (push > isolatedMax) {
                                isolatedMax = push;
                                isolatedMaxFrame = playback.Frame;
                                // Copied right after the MaxPush call, so they come from the same
                                // step as the new maximum.
                                isolatedMaxWho = probe.overlapMaxWho;
                                isolatedMaxRecordedStep = probe.overlapMaxRecordedStep;
                            }
                            // Counts steps whose push is over 1, the same scale as the centimetre
                            // drift values.
                            if (push > 1f) {
                                isolatedOver1cm++;
                            }
                            isolatedSteps++;
                        }
                        // The pause check runs only on non-seek steps, so a pause on the first
                        // step after a seek is noticed one step later.
                        if (probe.director.IsPaused) {
                            break;
                        }
                    }
                }
            }

            internal IEnumerator SampleControl() {
                // The control run lasts 0.3 game seconds, capped at 10 real seconds.
                while (RCCP_ReplayDirector.IsActive && Time.time - gameStart < 0.3f && Time.realtimeSinceStartup - realStart < 10f) {
                    yield return probe.waitFixed;
                    float push = probe.MaxPush(playback.Frame, slotA, slotB, movedIn, movedOut);
                    if (push >= 0f) {
                        controlMax = Mathf.Max(controlMax, push);
                        controlSteps++;
                        // The first step counts toward controlMax but not controlSettledMax;
                        // firstAfterSeek is shared with SampleIsolated, which also clears it.
                        if (!firstAfterSeek) {
                            controlSettledMax = Mathf.Max(controlSettledMax, push);
                        }
                    }
                    // Cleared after every step, so only the first sampled step is left out of the
                    // settled maximum.
                    firstAfterSeek = false;
                }
            }
        }
    }
}
