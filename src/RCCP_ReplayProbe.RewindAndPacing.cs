/*
 * Runs replay experiments on the scene's player vehicle and turns what it measures into checks and
 * metrics for a report. Each experiment clears the result collections, finds the active player
 * vehicle, takes control of its inputs and drives a scripted pattern through SetDrive, sampling
 * once per fixed step. Samples are indexed by the director's frame minus the first frame seen. The
 * experiment then releases control, starts a replay, seeks back into the recorded stretch and
 * samples again, either rewinding or playing forward. State is shared through probe fields such as
 * car, director, probeWheels, controlHandle, pacingRun and the per-wheel counters, and each
 * finally block restores settings and writes the report.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;

namespace QualeVo
{
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Rewind experiment: drives forward long enough to build a live recording,
        /// starts the replay at the clip's last frame and rewinds it twice, once with
        /// the stability assists as authored and once with ESP off.
        /// </summary>
        IEnumerator RunRewindExperimentRoutine()
        {
            // Results, timeouts and metrics from an earlier run are dropped so the report covers
            // only this run.
            results.Clear();
            waitTimeouts.Clear();
            metrics.Clear();
            directorProvisionedByUs = false;

            RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;
            car = sceneManager != null ? sceneManager.activePlayerVehicle : null;

            // Without a vehicle the try block is never entered, so its finally never runs; the
            // report is written here before leaving.
            if (car == null || car.Inputs == null || car.Rigid == null)
            {
                Check("experiment-setup", false, "no player vehicle", "The scene has no active player vehicle.");
                WriteReport();
                yield break;
            }

            Debug.Log("RCCP_ReplayProbe: rewind experiment on '" + car.name + "' drivetrain=" + DescribeDrivetrain(car));

            DisableAIForRun();
            EnsureDirector();

            try
            {
                // WaitGameSeconds with one second runs before any sampling starts.
                yield return WaitGameSeconds(1f, false, null);

                probeWheels = car.AllWheelColliders;
                float step = director.Buffer.StepSeconds;
                // Number of fixed steps in the drive; for example 12 s of drive at a 0.02 s step
                // rounds to 600 samples.
                int steps = Mathf.RoundToInt(DRIVE_SECONDS / step);
                Track live = new Track(steps);
                long probeStart = -1L;

                // Input control is held only for the live drive and handed back by ReleaseControl
                // before the replay starts.
                controlHandle = car.Inputs.AcquireControl(this, true);
                // The input for time zero is applied before the first sample.
                SetDrive(0f);

                float realStart = Time.realtimeSinceStartup;

                // A real-time cap of 70 s ends the loop even if the director never reports enough
                // frames.
                while (Time.realtimeSinceStartup - realStart < 70f)
                {
                    yield return waitFixed;

                    long frame = director.currentFrame;

                    // A negative frame is skipped, so sampling starts only once the director
                    // reports a frame number.
                    if (frame < 0L)
                        continue;

                    // The first valid frame is latched, so index counts from zero regardless of
                    // the director's absolute frame number.
                    if (probeStart < 0L)
                        probeStart = frame;

                    int index = (int)(frame - probeStart);

                    // After steps samples, indices 0 to steps - 1, the drive is complete.
                    if (index >= steps)
                        break;

                    SampleTrack(live, index);
                    // The sample for index is taken first, then the input for the next step's time
                    // is set; index 0 gives SetDrive(step).
                    SetDrive((index + 1) * step);
                }

                ReleaseControl();

                RCCP_ReplayStartResult result = director.StartReplay();

                // Leaving with yield break inside the try still runs the finally, which restores
                // and writes the report.
                if (result != RCCP_ReplayStartResult.Started)
                {
                    Check("experiment-start", false, "result=" + result + " '" + director.LastStartMessage + "'", "StartReplay refused.");
                    yield break;
                }

                RCCP_Stability stability = car.GetComponentInChildren<RCCP_Stability>(true);
                // Absolute frame of the last sample; with probeStart 1000 and 600 steps this is
                // 1599.
                long lastFrame = probeStart + steps - 1L;

                // Seek takes seconds from the playback window start. With WindowStart 1200 and a
                // 0.02 s step, (1599 - 1200) * 0.02 = 7.98 s.
                director.Seek((lastFrame - director.Playback.WindowStart) * step);
                yield return RewindLog("assistsAsAuthored", live, probeStart, steps, stability);

                // The ESP value as authored is kept so it can be put back after the ESP-off pass;
                // with no stability component it reads as false.
                bool authoredEsp = stability != null ? stability.ESP : false;

                if (stability != null)
                    stability.ESP = false;

                // The second pass seeks back to the same last frame, so both rewinds cover the
                // same stretch and differ only in the ESP setting.
                director.Seek((lastFrame - director.Playback.WindowStart) * step);
                yield return RewindLog("espOff", live, probeStart, steps, stability);

                // ESP is restored here, before the finally, so the metric below can report the
                // restored value.
                if (stability != null)
                    stability.ESP = authoredEsp;

                AddMetric("rewind.stability", stability != null
                    ? "authored ESP=" + authoredEsp + " ABS=" + stability.ABS + " TCS=" + stability.TCS + "; ESP restored to " + stability.ESP
                    : "no RCCP_Stability");

                director.StopReplay();
            }
            finally
            {
                RestoreAll();
                WriteReport();
            }
        }

        /// <summary>
        /// Rewinds the active replay from its current frame and counts, per sampled
        /// wheel step, how often the wheels spin against the recorded direction.
        /// </summary>
        IEnumerator RewindSpinGate(long probeStart, int steps, Track live)
        {
            // The run object carries the coroutine state that the Steps iterator reads and updates
            // while RunReplaySteps drives it.
            RewindSpinRun spin = new RewindSpinRun();
            spin.probe = this;
            spin.probeStart = probeStart;
            spin.steps = steps;
            spin.live = live;

            // The gate needs a replay that is still active; if it has ended, a failed check is
            // recorded and nothing is sampled.
            if (!RCCP_ReplayDirector.IsActive)
            {
                Check("replay-rewind-spin", false, "no active replay", "The replay ended before the rewind gate could run.");
                yield break;
            }

            spin.playback = director.Playback;
            // Playback is unpaused before rewinding is switched on, so frames actually move during
            // the measured window.
            director.SetPaused(false);
            director.SetRewinding(true);

            long startFrame = spin.playback.Frame;
            spin.gameStart = Time.time;
            spin.realStart = Time.realtimeSinceStartup;
            spin.counted = 0;
            spin.flipped = 0;
            // Sampling is limited to TRACK_MAX_WHEELS because the track and counter arrays use
            // that fixed stride per step.
            spin.wheelCount = Mathf.Min(probeWheels != null ? probeWheels.Length : 0, TRACK_MAX_WHEELS);

            // Per-wheel counters are shared probe fields and are zeroed so earlier gates do not
            // leak into this one.
            Array.Clear(rewindWheelCounted, 0, rewindWheelCounted.Length);
            Array.Clear(rewindWheelFlipped, 0, rewindWheelFlipped.Length);

            yield return RunReplaySteps(spin.Steps(), "replay-rewind-spin", "the rewind physics step", 20f);

            // The start and end frames go into the check detail, showing whether the rewind moved
            // the playback backward at all.
            long endFrame = spin.playback.Frame;
            director.SetRewinding(false);

            // Share of counted wheel-steps whose spin is opposite to live; 45 flipped out of 50
            // counted gives 0.9. With nothing counted it is 0 and the check fails.
            float fraction = spin.counted > 0 ? (float)spin.flipped / spin.counted : 0f;

            StringBuilder perWheel = new StringBuilder(" perWheel=[");

            for (int w = 0; w < spin.wheelCount; w++)
            {
                RCCP_WheelCollider wheel = probeWheels[w];
                // A wheel is labelled driven when its connected axle is powered, so the per-wheel
                // breakdown separates powered and free wheels.
                bool driven = wheel != null && wheel.connectedAxle != null && wheel.connectedAxle.isPower;

                perWheel.Append(w > 0 ? " " : "")
                    .Append(wheel != null ? wheel.name : "null")
                    .Append(driven ? "(driven)" : "(free)")
                    .Append('=').Append(rewindWheelFlipped[w])
                    .Append('/').Append(rewindWheelCounted[w]);
            }

            perWheel.Append(']');

            // The gate passes only if at least one wheel-step was counted and the flipped fraction
            // reaches REWIND_MIN_FLIP.
            Check("replay-rewind-spin", spin.counted > 0 && fraction >= REWIND_MIN_FLIP,
                "flipped=" + spin.flipped + "/" + spin.counted
                + " (" + (fraction * 100f).ToString("F1") + "%, limit >= " + 90f.ToString() + "%) wheel-steps with |live rpm| > " + 20f.ToString()
                + "; rewound frames " + startFrame + " -> " + endFrame
                + " over " + 3f.ToString() + "s (first " + 0.5f.ToString() + "s settle not sampled)"
                + perWheel,
                "Rewind does not negate the pinned velocities (or steps frames forward), so the wheels keep rolling the recorded way.");
        }

        /// <summary>
        /// Skid pacing experiment: records a live drive, replays it twice and compares
        /// on which steps the skid sound is audible, live against each replay and
        /// replay against replay.
        /// </summary>
        IEnumerator RunSkidPacingExperimentRoutine(bool fixedPacing, bool assistsOff)
        {
            // The run object holds the sample rows for live and both replays, filled here for the
            // live drive and by its Steps iterator during each replay.
            SkidPacingRun pacing = new SkidPacingRun();
            pacing.probe = this;

            results.Clear();
            waitTimeouts.Clear();
            metrics.Clear();
            directorProvisionedByUs = false;

            RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;
            car = sceneManager != null ? sceneManager.activePlayerVehicle : null;

            if (car == null || car.Inputs == null)
            {
                Check("experiment-setup", false, "no player vehicle", "No player vehicle in the scene.");
                WriteReport();
                yield break;
            }

            DisableAIForRun();
            EnsureDirector();
            probeWheels = car.AllWheelColliders;

            // Capture delta time and all three assist flags are saved first so the finally block
            // can put them back however the run ends.
            float savedCaptureDeltaTime = Time.captureDeltaTime;
            RCCP_Stability stability = car.Stability;
            bool savedEsp = stability != null ? stability.ESP : false;
            bool savedTcs = stability != null ? stability.TCS : false;
            bool savedAbs = stability != null ? stability.ABS : false;

            // With captureDeltaTime equal to fixedDeltaTime, each rendered frame advances game
            // time by exactly one fixed step, whatever real time passes.
            if (fixedPacing)
                Time.captureDeltaTime = Time.fixedDeltaTime;

            if (assistsOff && stability != null)
            {
                stability.ESP = false;
                stability.TCS = false;
                stability.ABS = false;
            }

            // pacingStability is shared with the sampling code and cleared again in the finally.
            pacingStability = stability;

            try
            {
                // A 2.5 s game-time wait runs before audio sources are collected and sampling
                // begins.
                yield return WaitGameSeconds(2.5f, false, null);

                CollectAudioSources();

                float step = director.Buffer.StepSeconds;
                pacing.steps = Mathf.RoundToInt(DRIVE_SECONDS / step);
                pacing.wheelCount = Mathf.Min(probeWheels.Length, TRACK_MAX_WHEELS);
                // Three rows: 0 for the live drive, 1 and 2 for the two replays of the same
                // recording.
                pacing.raw = new float[3][];
                pacing.filtered = new float[3][];
                pacing.audible = new bool[3][];
                pacing.frameOf = new int[3][];
                pacing.valid = new bool[3][];

                for (int n = 0; n < 3; n++)
                {
                    // Slip arrays are step-major with TRACK_MAX_WHEELS slots per step, so a wheel
                    // at step s is at s * TRACK_MAX_WHEELS + w.
                    pacing.raw[n] = new float[pacing.steps * TRACK_MAX_WHEELS];
                    pacing.filtered[n] = new float[pacing.steps * TRACK_MAX_WHEELS];
                    pacing.audible[n] = new bool[pacing.steps];
                    pacing.frameOf[n] = new int[pacing.steps];
                    pacing.valid[n] = new bool[pacing.steps];
                }

                // Engagement counters and per-phase extras accumulate across all three runs, so
                // they are zeroed once before the live drive.
                Array.Clear(pacingEngaged, 0, pacingEngaged.Length);
                Array.Clear(pacingExtraByPhase, 0, pacingExtraByPhase.Length);
                // pacingRun marks which row the sampling code is filling: 0 during the live drive,
                // then 1 and 2, and -1 once sampling is over.
                pacingRun = 0;
                pacing.probeStart = -1L;

                controlHandle = car.Inputs.AcquireControl(this, true);
                SetDrive(0f);

                pacing.realStart = Time.realtimeSinceStartup;

                // The live drive gets at most 106 real seconds, matching the budget later given to
                // each replay.
                while (Time.realtimeSinceStartup - pacing.realStart < 106f)
                {
                    yield return waitFixed;

                    long frame = director.currentFrame;

                    if (frame < 0L)
                        continue;

                    if (pacing.probeStart < 0L)
                        pacing.probeStart = frame;

                    int index = (int)(frame - pacing.probeStart);

                    if (index >= pacing.steps)
                        break;

                    // Live samples go only into row 0; the replays fill rows 1 and 2 through
                    // SkidPacingRun.Steps.
                    SamplePacing(pacing.raw[0], pacing.filtered[0], pacing.audible[0], pacing.frameOf[0], pacing.valid[0], index, pacing.wheelCount);
                    SetDrive((index + 1) * step);
                }

                ReleaseControl();

                if (director.StartReplay() != RCCP_ReplayStartResult.Started)
                {
                    Check("experiment-start", false, "StartReplay refused: " + director.LastStartMessage, "The experiment could not start its replay.");
                    yield break;
                }

                for (pacing.replayIndex = 1; pacing.replayIndex < 3; pacing.replayIndex++)
                {
                    // Each replay starts the same way: paused, normal speed, chase camera, and
                    // sought to the first recorded probe frame.
                    pacingRun = pacing.replayIndex;
                    director.SetPaused(true);
                    director.SetPlaybackSpeed(1f);
                    director.SelectShot(RCCP_ReplayDirector.ReplayShot.Chase);
                    director.Seek((pacing.probeStart - director.Playback.WindowStart) * step);

                    // One frame passes while paused after the seek, before playback resumes.
                    yield return null;

                    director.SetPaused(false);
                    // The real-time start is reset per replay, so each one gets its own 106 s
                    // budget in Steps.
                    pacing.realStart = Time.realtimeSinceStartup;

                    yield return RunReplaySteps(pacing.Steps(), "experiment-start", "the skid pacing replay physics step", 106f);
                }

                director.StopReplay();

                // Audibility is compared against the first ground material's slip value, or 0.25
                // when no ground materials are configured.
                float skidThreshold = RCCP_GroundMaterials.Instance != null && RCCP_GroundMaterials.Instance.frictions != null && RCCP_GroundMaterials.Instance.frictions.Length > 0
                    ? RCCP_GroundMaterials.Instance.frictions[0].slip
                    : 0.25f;

                AddMetric("pacing.setup",
                    "fixedPacing=" + fixedPacing
                    + " captureDeltaTime=" + (fixedPacing ? Time.fixedDeltaTime : savedCaptureDeltaTime)
                    + " fixedDeltaTime=" + Time.fixedDeltaTime
                    + " steps=" + pacing.steps
                    + " wheels=" + pacing.wheelCount
                    + " skid threshold (ground material 0 slip)=" + skidThreshold
                    + " vehicle=" + car.name);

                string[] runNames = { "live", "replay#1", "replay#2" };

                // How many physics steps fell into each rendered frame, per run, from the frame
                // number recorded with each sample.
                for (int t = 0; t < 3; t++)
                    AddMetric("pacing.stepsPerRenderedFrame." + runNames[t], StepsPerFrame(pacing.frameOf[t], pacing.valid[t], pacing.steps));

                for (int v = 1; v < 3; v++)
                {
                    int recorded = 0;
                    int hit = 0;
                    int extra = 0;
                    int extraSameRaw = 0;
                    int extraFilteredAbove = 0;
                    int[] perWheelAbove = new int[pacing.wheelCount];

                    for (int s = 0; s < pacing.steps; s++)
                    {
                        // A step is compared only when both the live row and this replay row hold
                        // a valid sample there.
                        if (!pacing.valid[0][s] || !pacing.valid[v][s])
                            continue;

                        // recorded counts steps that were audible live, and hit counts those also
                        // audible in the replay. extra counts steps audible only in the replay.
                        if (pacing.audible[0][s])
                        {
                            recorded++;

                            if (pacing.audible[v][s])
                                hit++;
                        }
                        else if (pacing.audible[v][s])
                        {
                            extra++;

                            // Phase attribution is tallied only for the first replay, and the
                            // phase-breakdown metric reports only that replay.
                            if (v == 1)
                                pacingExtraByPhase[DrivePhase(s, step)]++;

                            float maxRawDiff = 0f;
                            bool filteredAbove = false;

                            for (int w = 0; w < pacing.wheelCount; w++)
                            {
                                // Same step-major index used when the rows were filled.
                                int k = s * TRACK_MAX_WHEELS + w;
                                maxRawDiff = Mathf.Max(maxRawDiff, Mathf.Abs(pacing.raw[v][k] - pacing.raw[0][k]));

                                // A wheel counts as crossing when its filtered slip is above the
                                // skid threshold in the replay but at or below it live.
                                if (pacing.filtered[v][k] > skidThreshold && pacing.filtered[0][k] <= skidThreshold)
                                {
                                    filteredAbove = true;
                                    perWheelAbove[w]++;
                                }
                            }

                            // An extra step whose raw slip stays within 0.02 of live on every
                            // wheel points to the filtering, not the physics, as the source of the
                            // difference.
                            if (maxRawDiff < 0.02f)
                                extraSameRaw++;

                            if (filteredAbove)
                                extraFilteredAbove++;
                        }
                    }

                    StringBuilder wheels = new StringBuilder();

                    for (int w = 0; w < pacing.wheelCount; w++)
                    {
                        wheels.Append(w > 0 ? " " : "")
                            .Append(probeWheels[w] != null ? probeWheels[w].name : "null")
                            .Append('=').Append(perWheelAbove[w]);
                    }

                    AddMetric("pacing.liveVs" + runNames[v],
                        "recordedSkidSteps=" + recorded
                        + " hit=" + hit
                        + " extra=" + extra
                        + " (" + (recorded > 0 ? (extra * 100f / recorded).ToString("F1") : "n/a")
                        + "%) | extra steps whose max per-wheel RAW slip differs from live by < 0.02: " + extraSameRaw
                        + "; extra steps where a wheel's FILTERED TotalSlip is above the threshold in the replay but not live: " + extraFilteredAbove
                        + " | per wheel (filtered above in replay, not live): " + wheels);
                }

                int audibilityDiffers = 0;
                int identicalRaw = 0;
                int filteredStillDiffers = 0;
                float maxRawDifference = 0f;
                float maxFilteredDifference = 0f;

                // This second pass compares the two replays with each other, so the live row plays
                // no part.
                for (int s = 0; s < pacing.steps; s++)
                {
                    if (!pacing.valid[1][s] || !pacing.valid[2][s])
                        continue;

                    if (pacing.audible[1][s] != pacing.audible[2][s])
                        audibilityDiffers++;

                    float rawDiff = 0f;
                    float filteredDiff = 0f;

                    for (int w = 0; w < pacing.wheelCount; w++)
                    {
                        int k = s * TRACK_MAX_WHEELS + w;
                        // Per step, the largest difference across wheels is kept for raw and for
                        // filtered slip.
                        rawDiff = Mathf.Max(rawDiff, Mathf.Abs(pacing.raw[2][k] - pacing.raw[1][k]));
                        filteredDiff = Mathf.Max(filteredDiff, Mathf.Abs(pacing.filtered[2][k] - pacing.filtered[1][k]));
                    }

                    maxRawDifference = Mathf.Max(maxRawDifference, rawDiff);
                    maxFilteredDifference = Mathf.Max(maxFilteredDifference, filteredDiff);

                    // Raw slip under 1e-4 apart on every wheel counts as identical; if the
                    // filtered value still differs by more than 1e-3, the difference arose in the
                    // filtering.
                    if (rawDiff < 0.0001f)
                    {
                        identicalRaw++;

                        if (filteredDiff > 0.001f)
                            filteredStillDiffers++;
                    }
                }

                // With sampling done, pacingRun is set to -1 so later sampling calls are not tied
                // to any row.
                pacingRun = -1;

                AddMetric("pacing.extraByPhase.replay#1",
                    "launch(0-4 s)=" + pacingExtraByPhase[0]
                    + " steer+throttle(4-6 s)=" + pacingExtraByPhase[1]
                    + " handbrake(6-7 s)=" + pacingExtraByPhase[2]
                    + " brake(7-9 s)=" + pacingExtraByPhase[3]
                    + " cruise(9-12 s)=" + pacingExtraByPhase[4]
                    + " (no impact in this drive)");

                AddMetric("pacing.assistSteps",
                    "assistsOff=" + assistsOff
                    + " | steps with ESP / TCS / ABS engaged: live " + pacingEngaged[0] + "/" + pacingEngaged[1] + "/" + pacingEngaged[2]
                    + ", replay#1 " + pacingEngaged[3] + "/" + pacingEngaged[4] + "/" + pacingEngaged[5]
                    + ", replay#2 " + pacingEngaged[6] + "/" + pacingEngaged[7] + "/" + pacingEngaged[8]);

                AddMetric("pacing.replay1VsReplay2",
                    "steps where skid audibility differs=" + audibilityDiffers + "/" + pacing.steps
                    + " | max per-wheel RAW slip difference=" + maxRawDifference.ToString("G4")
                    + " max FILTERED TotalSlip difference=" + maxFilteredDifference.ToString("G4")
                    + " | steps with identical raw slip (< 1e-4 on every wheel)=" + identicalRaw
                    + ", of which the filtered TotalSlip still differs by > 1e-3=" + filteredStillDiffers);
            }
            finally
            {
                // Capture delta time is restored unconditionally, since the saved value equals the
                // current one when fixedPacing was off.
                Time.captureDeltaTime = savedCaptureDeltaTime;

                // Assists are written back only when this run switched them off, so authored
                // values changed elsewhere are left alone.
                if (assistsOff && stability != null)
                {
                    stability.ESP = savedEsp;
                    stability.TCS = savedTcs;
                    stability.ABS = savedAbs;
                }

                pacingStability = null;
                RestoreAll();
                WriteReport();
            }
        }

        /// <summary>
        /// The rewind spin gate's run: the rewound stretch, the live track it is judged against and
        /// the wheel-steps counted and flipped.
        /// </summary>
        sealed class RewindSpinRun
        {
            /// <summary>
            /// Back reference through which Steps reaches the director, waitFixed, probeWheels and
            /// the per-wheel counters.
            /// </summary>
            public RCCP_ReplayProbe probe;
            public RCCP_ReplayPlayback playback;
            public long probeStart;
            public int steps;
            public Track live;
            public float gameStart;
            public float realStart;
            public int counted;
            public int flipped;
            public int wheelCount;

            /// <summary>
            /// Counts, on each rewound step after a half second settle (3 game seconds, 20 real at
            /// most), the wheels that turn against their live direction where the live wheel turned
            /// faster than REWIND_MIN_RPM.
            /// </summary>
            internal IEnumerator Steps()
            {
                // Sampling stops when the replay ends, rewinding stops, the game-time window
                // passes or 20 real seconds elapse, whichever comes first.
                while (RCCP_ReplayDirector.IsActive && probe.director.IsRewinding && Time.time - gameStart < REWIND_SECONDS && Time.realtimeSinceStartup - realStart < 20f)
                {
                    yield return probe.waitFixed;
                    // Steps inside the settle window are still waited through, but nothing is
                    // counted.
                    if (Time.time - gameStart < REWIND_SETTLE_SECONDS)
                        continue;

                    // The playback frame is mapped to the live track index; frames outside the
                    // recorded stretch or with no valid live sample are skipped.
                    int step = (int)(playback.Frame - probeStart);
                    if (step < 0 || step >= steps || !live.valid[step])
                        continue;

                    for (int w = 0; w < wheelCount; w++)
                    {
                        float liveRpm = live.wheelRpm[step * TRACK_MAX_WHEELS + w];
                        // Wheels that were nearly still live, or that no longer exist, are left
                        // out, since their direction says little.
                        if (Mathf.Abs(liveRpm) <= REWIND_MIN_RPM || probe.probeWheels[w] == null)
                            continue;

                        counted++;
                        probe.rewindWheelCounted[w]++;
                        // A negative product means the current and live rpm have opposite signs; a
                        // current rpm of exactly zero counts as not flipped.
                        if (probe.probeWheels[w].Rpm * liveRpm < 0f)
                        {
                            flipped++;
                            probe.rewindWheelFlipped[w]++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The skid pacing experiment's run: one row per run (0 live, 1 and 2 the replays) of raw
        /// and filtered slip, skid audibility and the rendered frame of each step.
        /// </summary>
        sealed class SkidPacingRun
        {
            /// <summary>
            /// Back reference for the director, waitFixed and SamplePacing.
            /// </summary>
            public RCCP_ReplayProbe probe;
            public long probeStart;
            public int steps;
            /// <summary>
            /// Each array is indexed by run first (0 live, 1 and 2 replays), then by step or
            /// step-major wheel slot.
            /// </summary>
            public float[][] raw;
            public float[][] filtered;
            public bool[][] audible;
            public int[][] frameOf;
            public bool[][] valid;
            public int wheelCount;
            public float realStart;
            /// <summary>
            /// Selects which row Steps fills; the experiment loop sets it to 1 and then 2.
            /// </summary>
            public int replayIndex;

            /// <summary>
            /// Samples the replay run replayIndex on each step, until its last step, a pause, or
            /// 106 real seconds.
            /// </summary>
            internal IEnumerator Steps()
            {
                while (RCCP_ReplayDirector.IsActive && Time.realtimeSinceStartup - realStart < 106f)
                {
                    yield return probe.waitFixed;
                    // Steps are counted from the recorded probe start, so the replay rows line up
                    // with the live row; frames before it are skipped without stopping.
                    int step = (int)(probe.director.Playback.Frame - probeStart);
                    if (step >= 0 && step < steps)
                        probe.SamplePacing(raw[replayIndex], filtered[replayIndex], audible[replayIndex], frameOf[replayIndex], valid[replayIndex], step, wheelCount);

                    // The last step is sampled before the loop ends; a pause also ends sampling
                    // for this replay.
                    if (step >= steps - 1 || probe.director.IsPaused)
                        break;
                }
            }
        }
    }
}
