/*
 * Runs the replay probe's test sequences as Unity coroutines against the scene's active player
 * vehicle. The two entry routines clear the result lists, pick the vehicle, switch off AI and make
 * sure a director exists. They then run their gates one after another, and in the finally block
 * they call RestoreAll and then WriteReport. The trial and gate routines here follow a pattern:
 * hold or release the car through controlHandle, build up live recording, start a replay on the
 * shared director, and step it with RunReplaySteps. They read the replay buffer or the live
 * bodies, then stop the replay and report through Check or AddMetric. Fields such as car,
 * controlHandle, partCar, detachedPartObject and the midShift values are shared between these
 * routines and the rest of the class.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QualeVo
{
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Sets up a gearbox that is mid-shift, then either replays over it or just waits, and
        /// stores what follows in the midShift fields. The car is held in startGear until that
        /// shift is done. The target shift starts with control released, and shiftingNow is read
        /// two physics steps later. After the replay or the wait, the car gets one second of full
        /// throttle, and midShiftGain records the speed it gained.
        /// </summary>
        private IEnumerator RunMidShiftTrial(float wait, int startGear, int target, bool withReplay)
        {
            RCCP_Gearbox gearbox = car.Gearbox;

            controlHandle = car.Inputs.AcquireControl(this, true);
            gearbox.ShiftToGear(startGear);
            // Waits at least 1.5 game seconds, or longer for slow gearboxes. For example, a
            // shiftingTime of 0.3 gives max(1.5, 0.8) = 1.5, and a shiftingTime of 1.2 gives 1.7.
            yield return WaitGameSeconds(Mathf.Max(1.5f, gearbox.shiftingTime + 0.5f), true, null);

            ReleaseControl();
            yield return waitFixed;

            gearbox.ShiftToGear(target);
            yield return waitFixed;
            yield return waitFixed;

            // Taken two fixed steps after ShiftToGear, so it shows whether the target shift is
            // still running when the replay or the wait begins.
            midShiftShiftingAtStart = gearbox.shiftingNow;
            // Reset here so that the no-replay path, or a replay that fails to start, leaves it
            // false rather than holding an earlier trial's value.
            midShiftLastFrameShifting = false;

            if (withReplay)
            {
                midShiftResult = director.StartReplay();
                if (midShiftResult == RCCP_ReplayStartResult.Started)
                {
                    var playback = director.Playback;
                    director.SetPaused(false);
                    // Seeks so that playback covers about the last wait + 0.1 seconds, which ends
                    // near the moment the shift was started. For example, a 10 s timeline with
                    // wait 2 seeks to 7.9. The value is clamped at 0 for timelines shorter than
                    // that.
                    director.Seek(Mathf.Max(0f, director.TimelineLength - wait - 0.1f));
                    float replayRealStart = Time.realtimeSinceStartup;

                    // The real-time limit grows with wait: wait 2 gives 2 * 4 + 5 = 13 real
                    // seconds. The same expression bounds the local loop below.
                    yield return RunReplaySteps(StepMidShiftReplay(), "replay-restore-mid-shift-replay-run", "the mid-shift replay physics step", wait * 4f + 5f);

                    // Plays until the window's end, a pause or the end of the replay, or wait * 4
                    // + 5 real seconds.
                    IEnumerator StepMidShiftReplay()
                    {
                        while (RCCP_ReplayDirector.IsActive && !director.IsPaused && playback.Frame < playback.WindowEnd && Time.realtimeSinceStartup - replayRealStart < wait * 4f + 5f)
                            yield return waitFixed;
                    }

                    // The Shifting flag is read from the recorded frame where playback stopped. If
                    // the car has no capture slot (-1) or that frame is no longer in the buffer,
                    // the result is false.
                    int slot = director.Capture.SlotOf(car);
                    long frame = playback.Frame;
                    midShiftLastFrameShifting = slot >= 0 && director.Buffer.Contains(frame) && (director.Buffer.Vehicle(frame, slot).flags & RCCP_ReplayVehicleFlags.Shifting) != 0;
                    // Read from the live gearbox just before StopReplay, so it can be compared
                    // with the recorded flag above and with the value after exit.
                    midShiftShiftingBeforeExit = gearbox.shiftingNow;
                    director.StopReplay();
                }
            }
            else
            {
                yield return WaitGameSeconds(wait, false, null);
            }

            // Three fixed steps let the state after the replay (or after the plain wait) settle
            // before the gearbox is read.
            yield return waitFixed;
            yield return waitFixed;
            yield return waitFixed;

            midShiftShiftingAfter = gearbox.shiftingNow;
            midShiftGearAfter = gearbox.currentGear;

            // Control is taken again so the throttle set below is applied each step through the
            // handle. Every other input is zeroed so that only throttle changes the speed.
            controlHandle = car.Inputs.AcquireControl(this, true);
            driveInputs.throttleInput = 1f;
            driveInputs.brakeInput = 0f;
            driveInputs.steerInput = 0f;
            driveInputs.handbrakeInput = 0f;
            driveInputs.clutchInput = 0f;
            driveInputs.nosInput = 0f;

            float startSpeed = car.speed;
            float gameStart = Time.time;
            float realStart = Time.realtimeSinceStartup;

            // Drives for one game second, but stops after 6 real seconds if game time is slowed or
            // paused.
            while (Time.time - gameStart < 1f && Time.realtimeSinceStartup - realStart < 6f)
            {
                if (controlHandle != null)
                    controlHandle.Set(driveInputs);
                yield return waitFixed;
            }

            // Gain in the units car.speed reports. A car stuck in a shift or in neutral would show
            // little or no gain.
            midShiftGain = car.speed - startSpeed;
            yield return WaitGameSeconds(1.5f, true, null);

            ReleaseControl();
        }

        /// <summary>
        /// Samples a rewind and compares each rewound frame with the live Track recorded at the
        /// same step. The step is playback.Frame minus probeStart. Only steps in [0, steps) that
        /// live marks valid are used, so frames before the probe started or after it ended are
        /// skipped. live.wheelRpm is a flat array with TRACK_MAX_WHEELS entries per step; for
        /// example, step 3 and wheel 1 read index 3 * TRACK_MAX_WHEELS + 1.
        /// </summary>
        private IEnumerator RewindLog(string label, Track live, long probeStart, int steps, RCCP_Stability stability)
        {
            director.SetPaused(false);
            director.SetRewinding(true);

            var playback = director.Playback;
            // Clamped to TRACK_MAX_WHEELS because the live track stores no more wheels than that
            // per step. A null probeWheels gives 0 wheels, so only the assist counts are reported.
            int wheelCount = Mathf.Min(probeWheels != null ? probeWheels.Length : 0, TRACK_MAX_WHEELS);
            int[] counted = new int[wheelCount];
            int[] flipped = new int[wheelCount];
            double[] brake = new double[wheelCount];
            double[] motor = new double[wheelCount];
            double[] absRpm = new double[wheelCount];
            int samples = 0;
            int espSteps = 0;
            int absSteps = 0;
            float gameStart = Time.time;
            float realStart = Time.realtimeSinceStartup;

            yield return RunReplaySteps(StepRewind(), "experiment-start", "the rewind experiment physics step", 20f);

            // Samples the assists, the wheel torques and the wheels' turning direction on each
            // rewound step, for at most 3 game seconds (20 real), after a half second settle.
            IEnumerator StepRewind()
            {
                while (RCCP_ReplayDirector.IsActive && director.IsRewinding && Time.time - gameStart < 3f && Time.realtimeSinceStartup - realStart < 20f)
                {
                    yield return waitFixed;
                    if (Time.time - gameStart < 0.5f)
                        continue;

                    int step = (int)(playback.Frame - probeStart);
                    if (step < 0 || step >= steps || !live.valid[step])
                        continue;

                    samples++;
                    if (stability != null && stability.ESPEngaged) espSteps++;
                    if (stability != null && stability.ABSEngaged) absSteps++;

                    for (int w = 0; w < wheelCount; w++)
                    {
                        RCCP_WheelCollider wheel = probeWheels[w];
                        if (wheel == null)
                            continue;

                        brake[w] += wheel.AppliedBrakeTorque;
                        motor[w] += wheel.AppliedMotorTorque;
                        absRpm[w] += Mathf.Abs(wheel.Rpm);
                        float liveRpm = live.wheelRpm[step * TRACK_MAX_WHEELS + w];
                        // Near standstill the sign is noise, so slow live wheels are not counted.
                        if (Mathf.Abs(liveRpm) > REWIND_MIN_RPM)
                        {
                            counted[w]++;
                            // A negative product means the rewound wheel turns opposite to the
                            // live one at that step. A zero rpm on either side gives a product of
                            // 0 and is not counted as a flip.
                            if (wheel.Rpm * liveRpm < 0f)
                                flipped[w]++;
                        }
                    }
                }
            }

            // Rewinding is switched off whichever loop condition ended the sampling, including the
            // time limits.
            director.SetRewinding(false);

            for (int i = 0; i < wheelCount; i++)
            {
                RCCP_WheelCollider wheel = probeWheels[i];
                bool driven = wheel != null && wheel.connectedAxle != null && wheel.connectedAxle.isPower;
                // Max(1, samples) avoids dividing by zero when no step was sampled. The means are
                // taken over all sampled steps, so steps where the wheel was null count as zero.
                float count = Mathf.Max(1, samples);

                AddMetric("rewind." + label + ".wheel" + i,
                    (wheel != null ? wheel.name : "null") + (driven ? "(driven)" : "(free)") +
                    " flip=" + flipped[i] + "/" + counted[i] +
                    " meanBrakeTorque=" + (brake[i] / count).ToString("F1") +
                    "Nm meanMotorTorque=" + (motor[i] / count).ToString("F1") +
                    "Nm mean|rpm|=" + (absRpm[i] / count).ToString("F1"));
            }

            AddMetric("rewind." + label + ".assists", "samples=" + samples + " ESPEngaged=" + espSteps + " ABSEngaged=" + absSteps);
        }

        /// <summary>
        /// Full probe run. The car's rigidbody pose is saved first, and carHomeValid marks it as
        /// usable for restoring. If no usable vehicle is found, a failed setup check is written to
        /// the report and the run stops without touching AI or the director. The gates run in the
        /// listed order on the same car and director.
        /// </summary>
        private IEnumerator RunProbe()
        {
            results.Clear();
            waitTimeouts.Clear();
            metrics.Clear();
            directorProvisionedByUs = false;

            RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;
            car = sceneManager != null ? sceneManager.activePlayerVehicle : null;

            if (car == null || car.Inputs == null || car.Rigid == null)
            {
                Check("setup", false, "No player vehicle with RCCP_Input and a Rigidbody in the scene. car=" + (car != null), "The scene has no active player vehicle — load RCCP_Scene_Blank_Prototype or spawn one before running the probe.");
                WriteReport();
                yield break;
            }

            Debug.Log("RCCP_ReplayProbe: vehicle '" + car.name + "' drivetrain=" + DescribeDrivetrain(car) + " fixedDeltaTime=" + Time.fixedDeltaTime);

            carHomePosition = car.Rigid.position;
            carHomeRotation = car.Rigid.rotation;
            carHomeValid = true;

            DisableAIForRun();
            EnsureDirector();

            try
            {
                yield return RunRecordingGates();
                yield return RunPlaybackGates();
                yield return RunOverlapGate();
                yield return RunDamageBaseGate();
                yield return RunRegressionGates();
                yield return RunClipGates();
                yield return RunCameraGates();
                yield return RunCameraPausedScrubGate();
                yield return RunUIGates();
                yield return RunEdgeCaseGates();
                yield return RunRestoreFidelityGate();
                yield return RunRestoreDetachedWheelGate();
                yield return RunDragSurfacePinchGate();
                yield return RunSnapshotBaseBoundGate();
                yield return RunDragSurfacePinchRecoveryGate();
                yield return RunWheelDebrisPrunedGate();
                yield return RunRestoreEmptyLatchesGate();
                yield return RunPlayerRestartWindowGate();
            }
            finally
            {
                // RestoreAll runs before WriteReport, so the report is written after the scene has
                // been restored.
                RestoreAll();
                WriteReport();
            }
        }

        /// <summary>
        /// Spawns the demo M3_E46 8 m to the player's right and 0.3 m up, and waits until capture
        /// has given it a slot. It then breaks off the first enabled detachable part that has a
        /// Rigidbody and replays the last 1.2 s. The gate passes only if the replay started and the
        /// part broke and was not kinematic live. During replay the part must never be kinematic,
        /// its collider must ignore the player's, and the car's drift must average under 0.5 cm and
        /// peak under 2 cm. After exit, the part's kinematic state must match its live state.
        /// </summary>
        private IEnumerator RunBrokenPartNotFrozenGate()
        {
            const string covers = "Capture finds a participant's broken part through the car hierarchy — but a detached part is unparented, so it is taken for a loose body and frozen kinematic (it hangs in the air, and a snapshot restore re-attaches it still kinematic on its joint, fighting the pinned car); its colliders are also left out of the collision isolation.";

            if (director == null || RCCP_ReplayDirector.IsActive)
            {
                Check("replay-broken-part-not-frozen", false, "no director, or a replay is still active", covers);
                yield break;
            }

            RCCP_CarController prefab = FindDemoVehicle("M3_E46");
            if (prefab == null)
            {
                Check("replay-broken-part-not-frozen", false, "demo M3_E46 (a vehicle with detachable parts) is not available — Demo Content not installed", covers);
                yield break;
            }

            controlHandle = car.Inputs.AcquireControl(this, true);
            // The player car is held through the handle so it stays put while the other vehicle is
            // spawned and recorded.
            SetHold();

            partCar = RCCP.SpawnRCC(prefab, car.transform.position + car.transform.right * 8f + Vector3.up * 0.3f, car.transform.rotation, false, false, true);
            if (partCar == null)
            {
                ReleaseControl();
                Check("replay-broken-part-not-frozen", false, "SpawnRCC returned null for " + prefab.name, covers);
                yield break;
            }

            float gameStart = Time.time;
            float realStart = Time.realtimeSinceStartup;

            // Loops while the new car has no capture slot or less than 1.5 game seconds have
            // passed, so recording runs for at least 1.5 s. It gives up after 8 real seconds and
            // then reads the slot as it stands.
            while ((director.Capture.SlotOf(partCar) < 0 || Time.time - gameStart < 1.5f) && Time.realtimeSinceStartup - realStart < 8f)
            {
                SetHold();
                yield return waitFixed;
            }

            int partSlot = director.Capture.SlotOf(partCar);
            RCCP_DetachablePart part = null;
            Rigidbody partBody = null;
            RCCP_DetachablePart[] parts = partCar.GetComponentsInChildren<RCCP_DetachablePart>(true);

            // Picks the first matching part in hierarchy order; the loop ends as soon as one is
            // found.
            for (int i = 0; i < parts.Length && part == null; i++)
            {
                if (parts[i] != null && parts[i].enabled && parts[i].isDetachable && parts[i].TryGetComponent(out Rigidbody body))
                {
                    part = parts[i];
                    partBody = body;
                }
            }

            if (part == null)
            {
                ReleaseControl();
                Destroy(partCar.gameObject);
                partCar = null;
                Check("replay-broken-part-not-frozen", false, "no enabled detachable part with a Rigidbody on " + prefab.name, covers);
                yield break;
            }

            // A very large collision value is passed so the part breaks at once; the result is
            // read from Broken rather than assumed.
            part.OnCollision(100000f);
            bool broken = part.Broken;
            // Kept in its own field so cleanup can destroy the part separately after the car,
            // since a detached part is no longer under partCar.
            detachedPartObject = part.gameObject;

            // Half a game second lets the loose part fall under physics before its live kinematic
            // state is sampled.
            yield return WaitGameSeconds(0.5f, true, null);

            bool liveIsKinematic = partBody.isKinematic;
            Collider partCollider = FirstBodyCollider(part.gameObject);
            Collider playerCollider = FirstBodyCollider(car.gameObject);

            ReleaseControl();

            RCCP_ReplayStartResult result = director.StartReplay();
            bool started = result == RCCP_ReplayStartResult.Started;
            int samples = 0;
            int kinematicSteps = 0;
            int driftCount = 0;
            bool isolated = false;
            double driftSum = 0d;
            float driftMax = 0f;

            if (started)
            {
                var playback = director.Playback;
                var buffer = director.Buffer;
                director.Seek(Mathf.Max(0f, director.TimelineLength - 1.2f));
                // Collision isolation is checked once, straight after StartReplay and Seek, using
                // the first collider found on the part and on the player car.
                isolated = partCollider != null && playerCollider != null && Physics.GetIgnoreCollision(partCollider, playerCollider);
                gameStart = Time.time;
                realStart = Time.realtimeSinceStartup;

                yield return RunReplaySteps(StepBrokenPartReplay(), "replay-broken-part-not-frozen", "the detached part replay physics step", 8f);

                // For 1.2 game seconds (8 real): whether the loose part is ever kinematic, and how
                // far the part's car drifts from the frame playback applies next.
                IEnumerator StepBrokenPartReplay()
                {
                    while (RCCP_ReplayDirector.IsActive && !director.IsPaused && Time.time - gameStart < 1.2f && Time.realtimeSinceStartup - realStart < 8f)
                    {
                        yield return waitFixed;
                        samples++;
                        if (partBody != null && partBody.isKinematic)
                            kinematicSteps++;

                        long next = playback.Frame + 1L;
                        if (partSlot < 0 || partCar == null || !buffer.Contains(next))
                            continue;

                        RCCP_ReplayVehicleFrame frame = buffer.Vehicle(next, partSlot);
                        if ((frame.flags & RCCP_ReplayVehicleFlags.Present) == 0)
                            continue;

                        // Drift is measured in centimetres: a 0.004 m gap gives 0.4 cm, which is
                        // under the 0.5 cm mean limit.
                        float drift = (partCar.Rigid.position - frame.position).magnitude * 100f;
                        driftSum += drift;
                        driftMax = Mathf.Max(driftMax, drift);
                        driftCount++;
                    }
                }

                director.StopReplay();
            }

            // One fixed step after StopReplay before the exit state is read.
            yield return waitFixed;

            bool kinematicAfterExit = partBody != null && partBody.isKinematic;
            // With no drift samples the mean becomes float.MaxValue, so the drift check fails
            // instead of passing on empty data.
            float driftMean = driftCount > 0 ? (float)(driftSum / driftCount) : float.MaxValue;

            if (partCar != null)
            {
                Destroy(partCar.gameObject);
                partCar = null;
            }

            if (detachedPartObject != null)
            {
                Destroy(detachedPartObject);
                detachedPartObject = null;
            }

            Check("replay-broken-part-not-frozen",
                started && broken && !liveIsKinematic && samples > 0 && kinematicSteps == 0 && isolated && driftCount > 0 && driftMean < 0.5f && driftMax < 2f && kinematicAfterExit == liveIsKinematic,
                "result=" + result + " part=" + part.name + " broken=" + broken + " liveIsKinematic=" + liveIsKinematic +
                " kinematicSteps=" + kinematicSteps + "/" + samples + " isolatedFromPlayer=" + isolated +
                " isKinematicAfterExit=" + kinematicAfterExit + " carDrift mean=" + driftMean.ToString("F3") +
                "cm max=" + driftMax.ToString("F3") + "cm (limits < " + 0.5f + " / < " + 2f + ") slot=" + partSlot +
                " (detached via RCCP_DetachablePart.OnCollision, so it stays loose for the whole replay)",
                covers);
        }

        /// <summary>
        /// Runs only the camera gates. It uses the same setup and cleanup as RunProbe, but it does
        /// not save the car's home pose, and it waits 1.5 game seconds before the gates start.
        /// </summary>
        private IEnumerator RunCameraRoutine()
        {
            results.Clear();
            waitTimeouts.Clear();
            metrics.Clear();
            directorProvisionedByUs = false;

            RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;
            car = sceneManager != null ? sceneManager.activePlayerVehicle : null;

            if (car == null || car.Inputs == null || car.Rigid == null)
            {
                Check("setup", false, "No player vehicle with RCCP_Input and a Rigidbody in the scene. car=" + (car != null), "The scene has no active player vehicle — load RCCP_Scene_Blank_Prototype or spawn one before running the probe.");
                WriteReport();
                yield break;
            }

            Debug.Log("RCCP_ReplayProbe: camera section on '" + car.name + "' in scene '" + SceneManager.GetActiveScene().name + "'");

            DisableAIForRun();
            EnsureDirector();

            try
            {
                yield return WaitGameSeconds(1.5f, false, null);
                yield return RunCameraGates();
            }
            finally
            {
                RestoreAll();
                WriteReport();
            }
        }
    }
}
