//----------------------------------------------
// Runtime correctness probe for the replay system. Drives a fixed control script on the player
// car, records it live, then runs Playback over the recorded frames and samples the same
// signals back under the same script, comparing live vs replay.
//----------------------------------------------

using System.Collections;
using UnityEngine;

namespace QualeVo
{

    /// <summary>
    /// Replay probe. Samples the player car live and under replay and reports a verdict per gate.
    /// </summary>
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {

        #region Unity

        /// <summary>
        /// Disables the racer's AI controller (if any) for the run. An active AI would add throttle/
        /// steer on top of our pinned Input and we would capture inputs we did not author.
        /// </summary>
        private void DisableAIForRun()
        {
            // Searches the car and its children, including inactive objects, so an AI component on
            // a disabled child is still found.
            RCCP_AI ai = car.GetComponentInChildren<RCCP_AI>(true);

            // An AI that is already disabled is left alone and not remembered, so the later
            // restore will not switch on a controller that was off before the run.
            if (ai != null && ai.enabled)
            {
                ai.enabled = false;
                // Storing this exact instance lets the end of the run re-enable only this
                // component.
                aiDisabledByProbe = ai;

                Debug.Log("RCCP_ReplayProbe: disabled RCCP_AI on '" + car.name + "' for the run (restored at the end).");
            }
        }

        #endregion

        #region Sampling

        // pure reads on already-computed state, so the live pass and the replayed pass are
        // sampled identically
        private void SampleTrack(Track t, int i)
        {
            Rigidbody rb = car.Rigid;
            // Marks step i as sampled. Every gate skips any step where either the live or the
            // replay track lacks this flag.
            t.valid[i] = true;
            t.position[i] = rb.position;
            // Converts m/s to km/h, so 10 m/s becomes 36 km/h. The rpm gate compares this value
            // with WHEEL_RPM_MIN_KMH.
            t.speedKmh[i] = rb.linearVelocity.magnitude * 3.6f;

            int count = probeWheels != null ? probeWheels.Length : 0;
            // Wheels beyond TRACK_MAX_WHEELS are not sampled, so one step's wheel slots never
            // spill into the next step's block.
            int wheels = Mathf.Min(count, TRACK_MAX_WHEELS);
            for (int w = 0; w < wheels; w++)
            {
                // Wheel data is laid out step by step with a fixed stride. If TRACK_MAX_WHEELS
                // were 4, step 3 wheel 1 would land at index 3*4+1 = 13.
                int k = i * TRACK_MAX_WHEELS + w;
                RCCP_WheelCollider wc = probeWheels[w];
                // A missing wheel collider reads as 0 rpm and not grounded in both passes, so it
                // agrees with itself instead of throwing.
                t.wheelRpm[k] = wc != null ? wc.Rpm : 0f;
                t.grounded[k] = wc != null && wc.isGrounded;

                // Compression is written only for an existing collider. For a missing one, the
                // slot keeps whatever the track already held.
                if (wc != null)
                {
                    Vector3 hub = wc.HubPosition;
                    // The hub's height in the wheel collider's own space is the compression
                    // signal. The suspension gate later turns the difference between passes into
                    // centimetres.
                    t.compression[k] = wc.transform.InverseTransformPoint(hub).y;
                }
            }

            // Each step gets seven input channels in the order that V_CHANNEL_NAMES is indexed by
            // the v-input gate. Axis 6 is fuel, which the fuel attribution reads.
            int vb = i * TRACK_V_CHANNELS;
            t.vInputs[vb + 0] = car.throttleInput_V;
            t.vInputs[vb + 1] = car.brakeInput_V;
            t.vInputs[vb + 2] = car.steerInput_V;
            t.vInputs[vb + 3] = car.handbrakeInput_V;
            t.vInputs[vb + 4] = car.clutchInput_V;
            t.vInputs[vb + 5] = car.gearInput_V;
            t.vInputs[vb + 6] = car.fuelInput_V;

            // engineSources must already be filled by CollectAudioSources. Each layer slot uses
            // the TRACK_MAX_ENGINE_LAYERS stride per step.
            for (int l = 0; l < engineSources.Length; l++)
            {
                AudioSource src = engineSources[l];
                int k = i * TRACK_MAX_ENGINE_LAYERS + l;
                t.enginePitch[k] = src != null ? src.pitch : 0f;
                // A source that is disabled or not playing reports volume 0. The pitch gate then
                // treats that layer as silent at this step.
                t.engineVolume[k] = src != null && src.isActiveAndEnabled && src.isPlaying ? src.volume : 0f;
            }

            bool skid = false;
            for (int s = 0; s < skidSources.Length; s++)
            {
                AudioSource a = skidSources[s];

                // One audible source is enough to mark the step as skidding. The loop does not
                // stop early, but the result is the same.
                if (a != null && a.isActiveAndEnabled && a.isPlaying && a.volume >= SKID_AUDIBLE_VOLUME)
                {
                    skid = true;
                }
            }

            t.skidAudible[i] = skid;

            // A missing gearbox or engine reads as gear 0 and no blow-off, which the event
            // counters then see as a constant value.
            t.gear[i] = car.Gearbox != null ? car.Gearbox.currentGear : 0;
            t.blowOut[i] = car.Engine != null && car.Engine.turboBlowOut;
        }

        // caching the arrays avoids an allocating GetComponentsInChildren per sampled step
        private void CollectAudioSources()
        {
            // Inactive children are included, so layers that are switched off now are still cached
            // and can be sampled once they play.
            AudioSource[] all = car.GetComponentsInChildren<AudioSource>(true);
            System.Collections.Generic.List<AudioSource> engines = new System.Collections.Generic.List<AudioSource>();
            System.Collections.Generic.List<AudioSource> skids = new System.Collections.Generic.List<AudioSource>();

            for (int i = 0; i < all.Length; i++)
            {
                string name = all[i].name;

                // Ordinal matching makes the prefix test independent of culture. At most 12 engine
                // layers are kept. Once that is full, further sources fall to the skid test, which
                // an 'Engine_' name cannot pass.
                if (name.StartsWith("Engine_", System.StringComparison.Ordinal) && engines.Count < 12)
                {
                    engines.Add(all[i]);
                }
                else if (name.StartsWith("Skid", System.StringComparison.Ordinal))
                {
                    skids.Add(all[i]);
                }
            }

            // Both arrays replace any earlier cache, so calling this again picks up the car's
            // current sources.
            engineSources = engines.ToArray();
            skidSources = skids.ToArray();
        }

        #endregion

        #region Diagnostics

        private void OnProbeCollisionEnter(RCCP_CarController vehicle, Collision collision)
        {
            // Impacts are counted only while countImpacts is set and only for the probe car. The
            // total is compared with the replay's impact count in the replay-events gate.
            if (countImpacts && vehicle == car)
            {
                liveImpacts++;
            }
        }

        #endregion

        #region Gates

        private void EvaluateDriveGates(Track live, Track replay, long probeStart, int slot, int steps, int replayImpacts,
            int[] replayContacts = null)
        {

            // The journal supplies the recorded frames for the pinning checks, the fuel-cut flags
            // and the event list.
            RCCP_ReplayBuffer journal = director.Buffer;
            int count = probeWheels != null ? probeWheels.Length : 0;
            int wheels = Mathf.Min(count, TRACK_MAX_WHEELS);
            int validSteps = 0;

            // A step counts towards coverage only when both passes sampled it.
            for (int i = 0; i < steps; i++)
            {
                if (live.valid[i] && replay.valid[i])
                {
                    validSteps++;
                }
            }

            string coverage = "coverage=" + validSteps + "/" + steps;
            // At least 90% of steps must be valid in both passes, so with 200 steps, 180 must be
            // valid. Every gate below requires this coverage.
            bool covered = validSteps >= steps * 0.9f;

            // pin drift: the frame pinned during replayed step i must be the frame recorded after
            // step i. The journal stores the body state at pinnedFrame == probeStart + i + 1, so pinning an
            // off-by-one frame or a second body mover during the replayed step shows up as a
            // position disagreement.
            double driftSumCm = 0d;
            float driftMaxCm = 0f;
            int driftSamples = 0;
            // The loop stops one short of the end because step i is compared with recorded frame i
            // + 1.
            for (int i = 0; i < steps - 1; i++)
            {
                if (!replay.valid[i]) continue;

                long pinnedFrame = probeStart + i + 1L;
                // Frames that are no longer in the journal, and frames where the car was absent,
                // are skipped rather than counted as drift.
                if (!journal.Contains(pinnedFrame)) continue;

                RCCP_ReplayVehicleFrame frame = journal.Vehicle(pinnedFrame, slot);
                if ((frame.flags & RCCP_ReplayVehicleFlags.Present) == 0) continue;

                // Converts metres to centimetres, so a 0.004 m gap counts as 0.4 cm.
                float posErrCm = (replay.position[i] - frame.position).magnitude * 100f;
                driftSumCm += posErrCm;
                driftMaxCm = Mathf.Max(driftMaxCm, posErrCm);
                driftSamples++;
            }

            // With no samples the mean becomes float.MaxValue, which cannot pass, and the check
            // also requires driftSamples > 0.
            float meanDriftCm = driftSamples > 0 ? (float)(driftSumCm / driftSamples) : float.MaxValue;
            // Both the mean and the single worst step must stay under their limits, so one large
            // jump fails the gate even when the average is small.
            Check("replay-pose-drift", covered && driftSamples > 0 && meanDriftCm < POSE_DRIFT_MEAN_CM && driftMaxCm < POSE_DRIFT_MAX_CM,
                "mean=" + meanDriftCm.ToString("F3") + "cm (limit < " + POSE_DRIFT_MEAN_CM.ToString() + ") max=" + driftMaxCm.ToString("F3")
                + "cm (limit < " + POSE_DRIFT_MAX_CM.ToString() + ") steps=" + driftSamples + " " + coverage,
                "Playback does not pin rb.position/rotation/velocity to the recorded frame each early phase, "
                + "pins the wrong frame (off by one), negates velocity outside rewind, or a "
                + "collision / other writer moves the car during the replayed step.");

            double rpmErrSum = 0d;
            double rpmAbsSum = 0d;
            double compErrSumCm = 0d;
            int compSamples = 0;
            int groundTotal = 0;
            int groundSame = 0;
            int movingSteps = 0;

            // One pass gathers wheel rpm, suspension and ground-contact agreement over the steps
            // that both runs sampled.
            for (int i = 0; i < steps; i++)
            {
                if (!(live.valid[i] && replay.valid[i]))
                {
                    continue;
                }

                // wheel rpm is only compared while the car moves above 20 km/h
                bool moving = live.speedKmh[i] > WHEEL_RPM_MIN_KMH;
                if (moving)
                {
                    movingSteps++;
                }

                for (int w = 0; w < wheels; w++)
                {
                    int k = i * TRACK_MAX_WHEELS + w;

                    if (moving)
                    {
                        // Errors and magnitudes are summed separately, so faster wheels weigh more
                        // in the ratio. For example, live 1000 and replay 1010 on every sample
                        // gives 10/1000 = 1%.
                        rpmErrSum += Mathf.Abs(replay.wheelRpm[k] - live.wheelRpm[k]);
                        rpmAbsSum += Mathf.Abs(live.wheelRpm[k]);
                    }

                    // Unlike rpm, suspension and grounding are compared at any speed. Each wheel
                    // at each step is one sample.
                    compErrSumCm += Mathf.Abs(replay.compression[k] - live.compression[k]) * 100f;
                    compSamples++;
                    groundTotal++;
                    if (replay.grounded[k] == live.grounded[k])
                    {
                        groundSame++;
                    }
                }
            }

            // An empty denominator gives float.MaxValue, or 0 agreement, so each gate fails
            // instead of passing on no data.
            float rpmErr = rpmAbsSum > 0d ? (float)(rpmErrSum / rpmAbsSum) : float.MaxValue;
            float compErr = compSamples > 0 ? (float)(compErrSumCm / compSamples) : float.MaxValue;
            float groundAgreement = groundTotal > 0 ? groundSame / (float)groundTotal : 0f;

            // The gate also needs at least one moving step, so a drive that never passed the speed
            // threshold fails.
            Check("replay-wheel-rpm", covered && movingSteps > 0 && rpmErr <= WHEEL_RPM_MAX_RELATIVE,
                "relativeError=" + (rpmErr * 100f).ToString("F2") + "% (limit <= " + (WHEEL_RPM_MAX_RELATIVE * 100f) + "%, sum|replay-live|/sum|live| over "
                + movingSteps + " steps above " + WHEEL_RPM_MIN_KMH.ToString() + " km/h, " + wheels + " wheels) " + coverage,
                "Wheels do not follow the pinned body: the drivetrain receives the wrong gear / "
                + "gearInput (OverrideGear not fed gearInputV), the replayed _P lags a step, or the "
                + "pinned velocity is not the recorded one.");

            Check("replay-suspension", covered && compSamples > 0 && compErr <= SUSPENSION_MAX_CM,
                "meanError=" + compErr.ToString("F3") + "cm (limit <= " + SUSPENSION_MAX_CM.ToString() + ") samples=" + compSamples + " "
                + coverage,
                "Suspension compression diverges: the body is pinned at the wrong pose/frame, or the "
                + "pinned rotation is not the recorded one.");

            Check("replay-grounded", covered && groundTotal > 0 && groundAgreement >= GROUNDED_MIN_AGREEMENT,
                "agreement=" + (groundAgreement * 100f).ToString("F2") + "% (limit >= " + (GROUNDED_MIN_AGREEMENT * 100f) + "%) samples=" + groundTotal + " " + coverage,
                "Wheel ground contact differs between the live run and the replay: pose pinned a step off, or the car is parked/kinematic while it should be present.");

            System.Text.StringBuilder vInputDiag = new System.Text.StringBuilder();
            bool vInputsOK = covered;

            // Each of the seven axes gets its own mean absolute error. A single axis above
            // V_INPUT_MAX_ERROR fails the whole gate.
            for (int axis = 0; axis < 7; axis++)
            {
                double errSum = 0d;
                int n = 0;

                for (int i = 0; i < steps; i++)
                {
                    if (!(live.valid[i] && replay.valid[i])) continue;

                    errSum += Mathf.Abs(replay.vInputs[i * TRACK_V_CHANNELS + axis] - live.vInputs[i * TRACK_V_CHANNELS + axis]);
                    n++;
                }

                float axisErr = n > 0 ? (float)(errSum / n) : float.MaxValue;
                // The negated comparison also fails when the error is NaN, which a plain
                // greater-than test would let pass.
                if (!(axisErr <= V_INPUT_MAX_ERROR))
                    vInputsOK = false;

                vInputDiag.Append(V_CHANNEL_NAMES[axis]).Append('=').Append(axisErr.ToString("F4")).Append(' ');
            }

            // attribute the fuelInput_V (axis 6) error to steps recorded with a fuel cut and steps without
            double cutErrSum = 0d, normalErrSum = 0d;
            int cutSteps = 0;
            int bigErrSteps = 0, bigCutSteps = 0;

            for (int i = 0; i < steps; i++)
            {
                // This uses the frame the step was recorded at, probeStart + i, not the next frame
                // as the drift check does. Only the diagnostic text uses this result.
                if (!live.valid[i] || !replay.valid[i] || !journal.Contains(probeStart + i))
                    continue;

                float fuelErr = Mathf.Abs(replay.vInputs[i * TRACK_V_CHANNELS + 6] - live.vInputs[i * TRACK_V_CHANNELS + 6]);
                // The CutFuel flag of the recorded frame decides which sum this step's fuel error
                // joins.
                bool cut = (journal.Vehicle(probeStart + i, slot).flags & RCCP_ReplayVehicleFlags.CutFuel) != 0;

                if (cut) { cutSteps++; cutErrSum += fuelErr; }
                else normalErrSum += fuelErr;

                // A fuel difference above 0.5 counts as a large error, and it is counted again
                // separately when it falls on a cut step.
                if (fuelErr > 0.5f) { bigErrSteps++; if (cut) bigCutSteps++; }
            }

            vInputDiag.Append("[fuelV attribution: recordedCutSteps=").Append(cutSteps)
                .Append(" errorSumOnCut=").Append(cutErrSum.ToString("F2"))
                .Append(" errorSumOffCut=").Append(normalErrSum.ToString("F2"))
                .Append(" stepsOver0.5=").Append(bigErrSteps).Append(" (onCut ").Append(bigCutSteps).Append(")] ");

            Check("replay-v-inputs", vInputsOK,
                vInputDiag + "(limit <= " + (V_INPUT_MAX_ERROR).ToString() + " each) " + coverage,
                "Replayed _P are not what the live step consumed (fed a step late, through the "
                + "deadzone again, or overwritten by cruise control / hill start), the gear-engagement "
                + "argument is not the recorded gearInputV, or canControl/externalControl are not replayed.");

            int heardLayers = 0;
            System.Text.StringBuilder pitchDiag = new System.Text.StringBuilder();
            bool pitchOK = covered;

            // Each engine layer is judged on its own, using only steps where it was audible in
            // both runs.
            for (int lay = 0; lay < engineSources.Length; lay++)
            {
                double layErrSum = 0d;
                int layHeard = 0;

                for (int i = 0; i < steps; i++)
                {
                    if (!(live.valid[i] && replay.valid[i])) continue;

                    int k = i * TRACK_MAX_ENGINE_LAYERS + lay;
                    if (live.engineVolume[k] <= ENGINE_AUDIBLE_VOLUME || replay.engineVolume[k] <= ENGINE_AUDIBLE_VOLUME) continue;

                    // This is the relative pitch error: live 1.20 and replay 1.23 adds 0.025. The
                    // 0.001 floor keeps a zero live pitch from dividing by zero.
                    layErrSum += Mathf.Abs(replay.enginePitch[k] - live.enginePitch[k])
                        / Mathf.Max(live.enginePitch[k], 0.001f);
                    layHeard++;
                }

                string name = engineSources[lay] != null ? engineSources[lay].name : "null";

                // Layers heard for fewer than ENGINE_MIN_AUDIBLE_STEPS steps are listed as quiet
                // and neither pass nor fail the gate.
                if (layHeard < ENGINE_MIN_AUDIBLE_STEPS)
                {
                    pitchDiag.Append(name).Append("=quiet(").Append(layHeard).Append(") ");
                    continue;
                }

                heardLayers++;
                float layErr = (float)(layErrSum / layHeard);
                if (!(layErr <= ENGINE_PITCH_MAX_RELATIVE)) pitchOK = false;
                pitchDiag.Append(name).Append('=').Append((layErr * 100f).ToString("F2")).Append("%/")
                    .Append(layHeard).Append(' ');
            }

            // At least one heard layer is required, so a drive where every layer stayed quiet
            // fails.
            Check("replay-engine-pitch", pitchOK && heardLayers > 0,
                pitchDiag + "(limit <= " + (ENGINE_PITCH_MAX_RELATIVE * 100f) + "% on layers audible > " + ENGINE_AUDIBLE_VOLUME.ToString() + " in both runs for >= " + ENGINE_MIN_AUDIBLE_STEPS.ToString() + " steps) audibleLayers="
                + heardLayers + " sources=" + engineSources.Length + " " + coverage,
                "Engine RPM is not overridden with the recorded engineRPM each step (or OverrideRPM is "
                + "released), so RCCP_Audio pitches the layers from a re-simulated RPM; or the load axis "
                + "differs because the replayed throttle is wrong.");

            int skidRecorded = 0, skidHit = 0, skidExtra = 0;
            for (int i = 0; i < steps; i++)
            {
                if (!(live.valid[i] && replay.valid[i])) continue;

                // Steps are split into recorded skids, where the live run was audible, and extras,
                // which were audible only in the replay.
                if (live.skidAudible[i])
                {
                    skidRecorded++;
                    if (replay.skidAudible[i]) skidHit++;
                }
                else if (replay.skidAudible[i]) skidExtra++;
            }

            // Both ratios use the recorded count as the base: 40 recorded, 34 hit and 8 extra give
            // 85% hit and 20% extra. With no recorded skid, the extra ratio becomes
            // float.MaxValue.
            float skidHitRatio = skidRecorded > 0 ? skidHit / (float)skidRecorded : 0f;
            float skidExtraCap = skidRecorded > 0 ? skidExtra / (float)skidRecorded : float.MaxValue;

            Check("replay-skid-audio", covered && skidRecorded > 0 && skidHitRatio >= SKID_MIN_HIT && skidExtraCap <= SKID_MAX_EXTRA,
                "recordedSkidSteps=" + skidRecorded + " hit=" + skidHit + " (" + (skidHitRatio * 100f).ToString("F1")
                + "%, limit >= " + 80f.ToString() + "%) extra=" + skidExtra + " (" + (skidExtraCap * 100f).ToString("F1") + "% of recorded, limit <= " + 25f.ToString() + "%) audible="
                + "volume >= " + SKID_AUDIBLE_VOLUME.ToString() + " skidSources=" + skidSources.Length + " " + coverage,
                "Replayed wheels slip differently from the live run (spec risk 1): gearInput not the "
                + "recorded gearInputV, _P fed a step late, TCS/ESP reacting to different _V, or a "
                + "skid-audio path that does not follow the pinned state. Also fails when the drive "
                + "provoked no skid at all.");

            // Gear changes and blow-off onsets are counted per pass from the sampled tracks.
            // Impacts come from liveImpacts and the caller's replayImpacts.
            int liveGearChanges = CountGearChanges(live);
            int replayGearChanges = CountGearChanges(replay);
            int liveBlowOffs = CountRisingEdges(live);
            int replayBlowOffs = CountRisingEdges(replay);

            bool eventsOK = covered
                && WithinTolerance(liveGearChanges, replayGearChanges)
                && WithinTolerance(liveBlowOffs, replayBlowOffs)
                && WithinTolerance(liveImpacts, replayImpacts);

            Check("replay-events", eventsOK,
                "gearChanges live=" + liveGearChanges + " replay=" + replayGearChanges
                + "; blowOffs live=" + liveBlowOffs + " replay=" + replayBlowOffs
                + "; impacts live=" + liveImpacts + " replay=" + replayImpacts
                + " (tolerance ±" + (EVENTS_TOLERANCE * 100f).ToString("F0") + "%) " + coverage,
                "Replayed events differ from the recording: gear not overridden from the frame, "
                + "turboBlowOut not written in the late phase (or written before RCCP_Engine at "
                + "-7 overwrites it), or recorded impacts not re-applied exactly once at their "
                + "frame.");

            // Collects this slot's recorded events whose frame lies inside the drive, from
            // probeStart up to but not including probeStart + steps.
            System.Collections.Generic.List<long> eventFrames = new System.Collections.Generic.List<long>();
            int evCount = journal.EventCount;
            for (int k = 0; k < evCount; k++)
            {
                RCCP_ReplayEvent ev = journal.EventAt(k);
                if (ev.slot != slot || ev.frame < probeStart || ev.frame >= probeStart + steps) continue;
                eventFrames.Add(ev.frame);
            }

            float impactDriftMax = 0f;
            float nearDriftMax = 0f;
            float farDriftMax = 0f;
            long impactFarFrame = -1L;
            long impactFarNearestFrame = long.MaxValue;
            double calmRpmErrSum = 0d;
            double calmRpmAbsSum = 0d;
            int calmMovingSteps = 0;

            for (int i = 0; i < steps - 1; i++)
            {
                long stepFrame = probeStart + i;
                long nearest = long.MaxValue;
                // This is the distance in frames to the closest event. With no events it stays
                // long.MaxValue, so no step counts as near.
                for (int k = 0; k < eventFrames.Count; k++) nearest = System.Math.Min(nearest, System.Math.Abs(eventFrames[k] - stepFrame));
                // The impact window is 10 frames here: an event at frame 100 marks frames 90 to 110
                // as near.
                bool near = nearest <= 10;
                // This repeats the pinned-frame comparison of the drift gate, split by closeness
                // to an impact and noting where the worst step happened.
                if (replay.valid[i] && journal.Contains(stepFrame + 1L))
                {
                    RCCP_ReplayVehicleFrame frame = journal.Vehicle(stepFrame + 1L, slot);
                    if ((frame.flags & RCCP_ReplayVehicleFlags.Present) != 0)
                    {
                        float driftCm = (replay.position[i] - frame.position).magnitude * 100f;
                        // The comparison is strictly greater, so a tie keeps the earliest step
                        // with the largest drift.
                        if (driftCm > impactDriftMax)
                        {
                            impactDriftMax = driftCm;
                            impactFarFrame = stepFrame;
                            impactFarNearestFrame = nearest;
                        }
                        if (near) nearDriftMax = Mathf.Max(nearDriftMax, driftCm);
                        else farDriftMax = Mathf.Max(farDriftMax, driftCm);
                    }
                }

                // This uses the same speed rule as the wheel-rpm gate but leaves out steps inside
                // the impact window.
                if (!near && live.valid[i] && replay.valid[i] && live.speedKmh[i] > WHEEL_RPM_MIN_KMH)
                {
                    calmMovingSteps++;
                    for (int w = 0; w < wheels; w++)
                    {
                        int k = i * TRACK_MAX_WHEELS + w;
                        calmRpmErrSum += Mathf.Abs(replay.wheelRpm[k] - live.wheelRpm[k]);
                        calmRpmAbsSum += Mathf.Abs(live.wheelRpm[k]);
                    }
                }
            }

            // contacts counted by the replay at the drift-max step and over the whole replayed drive
            string contactNote = "";
            // replayContacts is read as a running total per replayed step, where a negative value
            // means no reading. impactFarFrame stays -1 when no drift was measured, which skips
            // this note.
            if (replayContacts != null && impactFarFrame >= probeStart)
            {
                int ci = (int)(impactFarFrame - probeStart);
                // Contacts during one step are the difference from the previous step's total, so
                // totals 5 then 7 give 2. Step 0 or a missing reading gives -1.
                int atMax = ci >= 1 && ci < replayContacts.Length && replayContacts[ci] >= 0 && replayContacts[ci - 1] >= 0
                    ? replayContacts[ci] - replayContacts[ci - 1] : -1;
                int firstC = -1, lastC = -1;
                // The spread between the first and last valid totals gives the count over the
                // whole replayed drive.
                for (int n = 0; n < replayContacts.Length; n++)
                {
                    if (replayContacts[n] >= 0)
                    {
                        if (firstC < 0) firstC = replayContacts[n];
                        lastC = replayContacts[n];
                    }
                }
                contactNote = "; live contacts swallowed by the replay gate: "
                    + (atMax >= 0 ? atMax + " during the drift-max step" : "n/a at the drift-max step")
                    + ", " + (firstC >= 0 ? lastC - firstC : 0) + " over the replayed drive";
            }

            // These figures are only reported as a metric; none of them decides a gate.
            AddMetric("drive.impactProximity",
                "recordedImpacts=" + eventFrames.Count + " (window ±10 frames); driftMax=" + impactDriftMax.ToString("F3")
                + "cm at probeStart+" + (impactFarFrame - probeStart) + " ("
                + (impactFarNearestFrame == long.MaxValue ? "no impact in the drive" : impactFarNearestFrame + " frames from the nearest impact")
                + "); driftMax near impacts=" + nearDriftMax.ToString("F3")
                + "cm, away from impacts=" + farDriftMax.ToString("F3")
                + "cm; wheelRpm relative error away from impacts="
                + (calmRpmAbsSum > 0d ? ((calmRpmErrSum / calmRpmAbsSum) * 100d).ToString("F2") + "%" : "n/a")
                + " over " + calmMovingSteps + " steps above " + WHEEL_RPM_MIN_KMH.ToString() + " km/h" + contactNote);
        }

        #endregion

        #region Drive scripts

        private void SetDrive(float t)
        {
            // Every axis is cleared first so that a value from an earlier segment does not carry
            // into the next one. driveInputs is the same object, reused on every call.
            driveInputs.throttleInput = 0f;
            driveInputs.brakeInput = 0f;
            driveInputs.steerInput = 0f;
            driveInputs.handbrakeInput = 0f;
            driveInputs.clutchInput = 0f;
            driveInputs.nosInput = 0f;

            // t is the script time in seconds, and the segments run back to back. For example, t =
            // 6.5 lands in the handbrake skid with full opposite steer, and anything from 9 on is
            // a steady partial-throttle curve.
            if (t < 4f)
            {
                driveInputs.throttleInput = 1f;               // straight pull
            }
            else if (t < 6f)
            {
                driveInputs.throttleInput = 1f;               // full steer
                driveInputs.steerInput = 1f;
            }
            else if (t < 7f)
            {
                driveInputs.handbrakeInput = 1f;              // rear skid
                driveInputs.steerInput = -1f;
            }
            else if (t < 9f)
            {
                driveInputs.brakeInput = 1f;                  // hard stop
            }
            else
            {
                driveInputs.throttleInput = 0.6f;
                driveInputs.steerInput = 0.4f;
            }

            // Without an acquired control handle, only the local driveInputs change and nothing
            // reaches the car.
            if (controlHandle != null)
            {
                controlHandle.Set(driveInputs);
            }
        }

        private void SetHold()
        {
            // Full brake and handbrake, with every other axis zeroed, bring the car to rest and
            // keep it there.
            driveInputs.throttleInput = 0f;
            driveInputs.brakeInput = 1f;
            driveInputs.steerInput = 0f;
            driveInputs.handbrakeInput = 1f;
            driveInputs.clutchInput = 0f;
            driveInputs.nosInput = 0f;

            if (controlHandle != null)
            {
                controlHandle.Set(driveInputs);
            }
        }

        #endregion

        #region Helpers

        private static int CountValid(Track t)
        {
            int valid = 0;

            // The count runs over t.steps, the track's own length, rather than over the steps
            // passed to the gates.
            for (int i = 0; i < t.steps; i++)
            {
                if (t.valid[i])
                {
                    valid++;
                }
            }

            return valid;
        }

        private static int CountGearChanges(Track t)
        {
            int changes = 0;

            // Only pairs of adjacent valid steps are compared, so a change across an unsampled
            // step is not counted. For example, gears 1,1,2,2,3 give 2 changes.
            for (int i = 1; i < t.steps; i++)
            {
                if (t.valid[i] && t.valid[i - 1] && t.gear[i] != t.gear[i - 1])
                {
                    changes++;
                }
            }

            return changes;
        }

        private static int CountRisingEdges(Track t)
        {
            int edges = 0;

            for (int i = 1; i < t.steps; i++)
            {
                // Only false-to-true transitions count, so a blow-off held for several steps
                // counts once. For example, F,T,T,F,T gives 2.
                if (t.valid[i] && t.valid[i - 1] && t.blowOut[i] && !t.blowOut[i - 1])
                {
                    edges++;
                }
            }

            return edges;
        }

        private static bool WithinTolerance(int live, int replay)
        {
            // Tolerance scales with the live count. With EVENTS_TOLERANCE at 0.1, live 10 accepts
            // replay 9 to 11. Live 0 accepts only replay 0.
            return Mathf.Abs(replay - live) <= live * EVENTS_TOLERANCE;
        }

        private static float[] CopyZones(RCCP_CarController vehicle)
        {
            // Returns an empty array when there is nothing to copy. Two empty arrays compare as
            // equal in ZonesEqual.
            if (vehicle == null || vehicle.Damage == null || vehicle.Damage.zoneHealth == null)
            {
                return new float[0];
            }

            // Cloning gives a separate array, so later damage to the car does not change a
            // captured set.
            return (float[])vehicle.Damage.zoneHealth.Clone();
        }

        private static bool ZonesEqual(float[] a, float[] b)
        {
            // A null array or a length mismatch never counts as equal.
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                // This is an exact float comparison with no tolerance, so a restored set must give
                // back the very same values.
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static string Zones(float[] zones)
        {
            if (zones == null)
            {
                return "null";
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder("[");

            for (int i = 0; i < zones.Length; i++)
            {
                // Each zone is printed with three decimals and separated by commas, for example
                // [1.000,0.850].
                sb.Append(i > 0 ? "," : "").Append(zones[i].ToString("F3"));
            }

            return sb.Append(']').ToString();
        }

        private static string V3(Vector3 v)
        {
            // The round-trip format prints each component exactly, so tiny differences between
            // positions stay visible.
            return "(" + v.x.ToString("R") + "," + v.y.ToString("R") + "," + v.z.ToString("R") + ")";
        }

        #endregion

        #region Damage base and overlap gates

        private IEnumerator RunDamageBaseGate()
        {
            // The gate needs a director, a damage component and no active replay. Otherwise it
            // fails at once and the coroutine ends.
            if (director == null || car.Damage == null || RCCP_ReplayDirector.IsActive)
            {
                Check("replay-damage-base", false, "no director, no RCCP_Damage, or a replay is still active", "Playback.Begin does not restore the earliest surviving pre-impact damage snapshot of the window (or restores it without the instant repair first), or the capture never took a snapshot for a damaging impact. Also fails (NOT PROVOKED) when the wall impact did no zone damage.");
                yield break;
            }

            // Brake to a stop first, so the wall drive starts from rest.
            controlHandle = car.Inputs.AcquireControl(this, true);
            SetHold();
            float freeStart = Time.realtimeSinceStartup;
            // The hold is reapplied every fixed step until car.speed drops to 1 or below, or until
            // 8 seconds of real time have passed.
            while (car.speed > 1f && Time.realtimeSinceStartup - freeStart < 8f)
            {
                SetHold();
                yield return waitFixed;
            }
            // Control is given back before the wall drive starts.
            ReleaseControl();

            // measure one damage snapshot of this car for the budget report
            RCCP_DamageData.RCCP_DamageSnapshot snapshot = RCCP_DamageData.CaptureSnapshot(car);
            // A null snapshot is reported as -1 bytes. The reference is dropped right after, since
            // only its size is needed.
            long snapshotBytes = snapshot != null ? snapshot.ApproximateBytes : -1;
            snapshot = null;

            // Zone health before the impact is the value that the replay start should restore.
            float[] hPre = CopyZones(car);
            // The next frame the buffer will write marks where the wall drive begins, and it is
            // printed in the report.
            long dropFrame = director.Buffer.NextFrame;
            yield return WallImpactDrive(dropFrame, false);

            // WallImpactDrive leaves its outcome in the wall fields, which are copied only after
            // that coroutine has finished.
            bool wallImpacted = wallEventFound;
            bool snapshottedAtImpact = wallSnapshotFound;
            long impactFrame = wallEventFrame;
            float[] hLive = CopyZones(car);
            bool damaged = false;

            // Any zone whose health dropped counts as damage. Extra zones in the longer array are
            // ignored.
            for (int i = 0; i < hPre.Length && i < hLive.Length; i++)
            {
                if (hLive[i] < hPre[i])
                {
                    damaged = true;
                    break;
                }
            }

            // Only a started replay is seeked to its beginning and read. Any other result leaves
            // hStart null and seekImpacts at -1.
            RCCP_ReplayStartResult result = director.StartReplay();
            float[] hStart = null;
            int seekImpacts = -1;
            if (result == RCCP_ReplayStartResult.Started)
            {
                director.Seek(0f);
                hStart = CopyZones(car);
                seekImpacts = director.ImpactCount;
                director.StopReplay();
            }

            float[] hEnd = CopyZones(car);
            // The start is based on the snapshot when the zones at replay start exactly equal the
            // pre-impact zones.
            bool basedOnSnapshot = hStart != null && ZonesEqual(hStart, hPre);
            bool provoked = wallImpacted && damaged;
            string basis = (provoked ? "provoked" : "NOT PROVOKED (no damaging impact recorded)") + " by a static wall at " + WALL_DISTANCE.ToString() + " m, hit at " + wallSpeedAtImpact.ToString("F1") + " km/h (closed loop to " + WALL_TARGET_KMH.ToString() + ") | hPre=" + Zones(hPre) + " live(after impact)=" + Zones(hLive)
                + " atReplayStart=" + (hStart != null ? Zones(hStart) : "n/a") + " afterExit=" + Zones(hEnd) + " damaged=" + damaged + " event=" + wallImpacted + "@" + impactFrame
                + " (drive began at " + dropFrame + ") snapshot=" + snapshottedAtImpact + " result=" + result + " timelineImpacts=" + seekImpacts
                + " exitRestoresLive=" + ZonesEqual(hEnd, hLive) + " | one snapshot of this car = " + (snapshotBytes / (1024f * 1024f)).ToString("F2")
                + " MB against damageSnapshotBudgetMB=" + director.damageSnapshotBudgetMB.ToString() + " (stored now: " + director.Capture.SnapshotCount.ToString()
                + " snapshots, " + (director.Capture.SnapshotBytes / (1024f * 1024f)).ToString("F2") + " MB) message='" + director.LastStartMessage + "'";

            // The start result is a gate of its own, whether or not the impact was provoked.
            Check("replay-damage-base-start", result == RCCP_ReplayStartResult.Started, basis, "Playback.Begin does not restore the earliest surviving pre-impact damage snapshot of the window (or restores it without the instant repair first), or the capture never took a snapshot for a damaging impact. Also fails (NOT PROVOKED) when the wall impact did no zone damage.");

            // Without a damaging recorded impact, the base check reports not provoked instead of
            // judging the restore.
            if (!provoked)
            {
                CheckNotProvoked("replay-damage-base", basis, "Playback.Begin does not restore the earliest surviving pre-impact damage snapshot of the window (or restores it without the instant repair first), or the capture never took a snapshot for a damaging impact. Also fails (NOT PROVOKED) when the wall impact did no zone damage.");
            }
            else
            {
                // Passing needs both a snapshot taken at the impact and a replay start that
                // matches the pre-impact zones.
                Check("replay-damage-base", snapshottedAtImpact && basedOnSnapshot, basis, "Playback.Begin does not restore the earliest surviving pre-impact damage snapshot of the window (or restores it without the instant repair first), or the capture never took a snapshot for a damaging impact. Also fails (NOT PROVOKED) when the wall impact did no zone damage.");
            }

        }

        // How far the pin pushed either car away from its recorded frame during the replayed step.
        // Remembers which car moved more and that car's own recorded step length.
        private float MaxPush(long frame, int slotA, int slotB, long movedIn, long movedOut)
        {
            // Only frames from movedIn up to movedOut - 2 are measured, so frame + 1 also lies
            // inside the moved span. Anything else, or a missing second car, returns -1.
            if (frame < movedIn || frame > movedOut - 2L || overlapCar == null)
            {
                return -1f;
            }

            RCCP_ReplayBuffer journal = director.Buffer;
            long next = frame + 1L;

            // Both this frame and the next one must still be in the journal.
            if (!journal.Contains(next) || !journal.Contains(frame))
            {
                return -1f;
            }

            RCCP_ReplayVehicleFrame recordedA = journal.Vehicle(next, slotA);
            RCCP_ReplayVehicleFrame recordedB = journal.Vehicle(next, slotB);

            if ((recordedA.flags & RCCP_ReplayVehicleFlags.Present) == 0 || (recordedB.flags & RCCP_ReplayVehicleFlags.Present) == 0)
            {
                return -1f;
            }

            // Each car's current rigidbody position is compared with the frame recorded after this
            // one, in centimetres.
            float pushA = (car.Rigid.position - recordedA.position).magnitude * 100f;
            float pushB = (overlapCar.Rigid.position - recordedB.position).magnitude * 100f;

            // The larger push decides which car is reported, and ties go to the player. For
            // example, 3 cm for the player and 5 cm for the second car reports the second car and
            // returns 5.
            if (pushA >= pushB)
            {
                overlapMaxWho = "player " + car.name;
                // The recorded step length is how far that car moved between the two recorded
                // frames, which puts the push in scale.
                overlapMaxRecordedStep = (recordedA.position - journal.Vehicle(frame, slotA).position).magnitude * 100f;
            }
            else
            {
                overlapMaxWho = "second car " + overlapCar.name;
                overlapMaxRecordedStep = (recordedB.position - journal.Vehicle(frame, slotB).position).magnitude * 100f;
            }

            return Mathf.Max(pushA, pushB);
        }

        // solid, non-wheel colliders of a car
        private static void GatherBodyColliders(RCCP_CarController vehicle, System.Collections.Generic.List<Collider> into)
        {
            // The list is cleared first so that a reused list holds only this car's colliders.
            into.Clear();
            Collider[] all = vehicle.GetComponentsInChildren<Collider>(true);

            for (int i = 0; i < all.Length; i++)
            {
                // Triggers and Unity WheelColliders are left out, while colliders on inactive
                // children are kept.
                if (!all[i].isTrigger && !(all[i] is WheelCollider))
                {
                    into.Add(all[i]);
                }
            }
        }

        private void SetOverlapPairsIgnored(bool ignored, bool force = false)
        {
            // Re-enabling collisions is skipped unless the probe ignored them or force is set, so
            // pairs the probe never ignored are left as they are.
            if (!force && !ignored && !overlapIgnoredByProbe)
            {
                return;
            }

            // Every collider in one list is paired with every collider in the other, and destroyed
            // colliders are skipped.
            for (int a = 0; a < overlapPairA.Count; a++)
            {
                for (int b = 0; b < overlapPairB.Count; b++)
                {
                    if (overlapPairA[a] != null && overlapPairB[b] != null)
                    {
                        Physics.IgnoreCollision(overlapPairA[a], overlapPairB[b], ignored);
                    }
                }
            }
        }

        // largest lateral extent of the colliders in the car's local space; 1 when nothing measurable
        private static float HalfWidth(RCCP_CarController vehicle, System.Collections.Generic.List<Collider> colliders)
        {
            Transform root = vehicle.transform;
            float half = 0f;

            for (int c = 0; c < colliders.Count; c++)
            {
                Collider col = colliders[c];

                if (col == null)
                {
                    continue;
                }

                Bounds local;
                Transform space = col.transform;

                if (col is BoxCollider box)
                {
                    // Box bounds are built in the collider's own space from its center and size.
                    local = new Bounds(box.center, box.size);
                }
                else if (col is MeshCollider mesh && mesh.sharedMesh != null)
                {
                    // Mesh bounds are in the mesh's local space and are carried through the
                    // collider's transform below.
                    local = mesh.sharedMesh.bounds;
                }
                else
                {
                    // Other shapes use their world-space bounds, so space is cleared and the
                    // corners are taken as world points directly.
                    local = col.bounds;
                    space = null;
                }

                for (int corner = 0; corner < 8; corner++)
                {
                    // The low three bits of corner pick the sign on each axis, so corner 5 (binary
                    // 101) gives (+1,-1,+1). Together they cover all eight box corners.
                    Vector3 sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                    Vector3 point = local.center + Vector3.Scale(local.extents, sign);
                    Vector3 world = space != null ? space.TransformPoint(point) : point;
                    // Each corner is moved into the car root's space and the largest absolute x is
                    // kept, so a collider set off to one side still counts.
                    half = Mathf.Max(half, Mathf.Abs(root.InverseTransformPoint(world).x));
                }
            }

            return half > 0f ? half : 1f;
        }

        #endregion

    }
}
