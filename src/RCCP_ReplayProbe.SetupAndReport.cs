/*
 * Sets up the replay probe against a replay director, runs two of its checks (driving with the
 * director's host deactivated, and skidmark suppression during a replay), undoes what the probe's
 * sections changed, and writes the collected results as a JSON report. Checks add rows to the
 * results list, and WriteReport turns that list into a ProbeReport whose allPass is cleared only
 * by a provoked check that failed. RestoreAll runs from OnDisable and ends by destroying a
 * director the probe created itself. RunFleet spawns each named vehicle in turn, puts a fresh
 * probe on a new host, polls its Finished flag, then destroys both before moving on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using Object = UnityEngine.Object;

namespace QualeVo
{
    /// <summary>
    /// Replay acceptance probe. Runs its checks against the scene's <see cref="RCCP_ReplayDirector"/> (provisioning one when the scene
    /// has none), writes one result row per check to a JSON report under <c>persistentDataPath/RCCP_ReplayProbe</c>, and puts back
    /// everything it changed or created when it is disabled.
    /// </summary>
    [DefaultExecutionOrder(-12)]
    [MovedFrom(true, "", null, null)]
    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Set only at the end of WriteReport. RunFleetRoutine polls it to tell when a probe's run
        /// is over.
        /// </summary>
        public bool Finished { get; private set; }

        /// <summary>
        /// One report row per check. It is a [Serializable] class with public fields because
        /// JsonUtility serializes fields, not properties.
        /// </summary>
        [Serializable]
        public class CheckResult
        {
            public string name;
            public bool pass;
            public string detail;
            /// <summary>
            /// Explains which faults a failure points to, shown next to detail.
            /// </summary>
            public string whatFails;

            // false when the check never reached its action; such a check does not count against allPass.
            public bool provoked = true;
        }
        /// <summary>
        /// A name/value pair for the report. The value is text, so a measurement of any type can be
        /// recorded.
        /// </summary>
        [Serializable]
        public class Metric
        {
            public string name;
            public string value;
        }
        /// <summary>
        /// The root object passed to JsonUtility.ToJson in WriteReport. allPass starts true and is
        /// cleared only there.
        /// </summary>
        [Serializable]
        public class ProbeReport
        {
            public bool directorProvisionedByProbe;
            public string vehicle;
            public float fixedDeltaTime;
            public CheckResult[] checks;
            public Metric[] metrics;
            public bool allPass = true;
        }

        /// <summary>
        /// Records the car's state across a run, one slot per step. The per-wheel, per-channel and
        /// per-engine-layer arrays are sized steps times the matching maximum, which gives every
        /// step a fixed block of slots.
        /// </summary>
        sealed class Track
        {
            public readonly int steps;
            public readonly bool[] valid;
            public readonly Vector3[] position;
            public readonly float[] speedKmh;
            public readonly float[] wheelRpm;
            public readonly float[] compression;
            public readonly bool[] grounded;
            public readonly float[] vInputs;
            public readonly float[] enginePitch;
            public readonly float[] engineVolume;
            public readonly bool[] skidAudible;
            public readonly int[] gear;
            public readonly bool[] blowOut;

            /// <summary>One body state (CopyState), for runs that compare a single moment.</summary>
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Velocity;
            public Vector3 AngularVelocity;

            /// <summary>
            /// The default constructor builds a one-step track, which is enough for the
            /// single-moment body-state fields.
            /// </summary>
            public Track() : this(1)
            {
            }

            /// <summary>
            /// Allocates every array up front. A negative steps throws OverflowException when the
            /// arrays are created, and zero gives empty arrays.
            /// </summary>
            public Track(int steps)
            {
                this.steps = steps;
                valid = new bool[steps];
                position = new Vector3[steps];
                speedKmh = new float[steps];
                wheelRpm = new float[steps * TRACK_MAX_WHEELS];
                compression = new float[steps * TRACK_MAX_WHEELS];
                grounded = new bool[steps * TRACK_MAX_WHEELS];
                vInputs = new float[steps * TRACK_V_CHANNELS];
                enginePitch = new float[steps * TRACK_MAX_ENGINE_LAYERS];
                engineVolume = new float[steps * TRACK_MAX_ENGINE_LAYERS];
                skidAudible = new bool[steps];
                gear = new int[steps];
                blowOut = new bool[steps];
            }
        }

        /// <summary>
        /// Bookkeeping for waiting on replay physics steps: the deadline, when the wait began, when
        /// progress was last seen, and whether the wait completed.
        /// </summary>
        sealed class ReplayStepWait
        {
            public float deadline;
            public float start;
            public float lastProgress;
            public bool completed;
        }

        /// <summary>
        /// A single cached WaitForFixedUpdate shared by every per-step loop, so yielding each step
        /// allocates nothing.
        /// </summary>
        readonly WaitForFixedUpdate waitFixed = new WaitForFixedUpdate();
        [NonSerialized] readonly Dictionary<string, CheckResult> waitTimeouts = new Dictionary<string, CheckResult>();
        /// <summary>
        /// Both arrays start empty rather than null, so loops over them work before any sources are
        /// gathered.
        /// </summary>
        AudioSource[] engineSources = new AudioSource[0];
        AudioSource[] skidSources = new AudioSource[0];
        readonly List<Collider> overlapPairA = new List<Collider>();
        readonly List<Collider> overlapPairB = new List<Collider>();
        readonly int[] rewindWheelCounted = new int[8];
        readonly int[] rewindWheelFlipped = new int[8];
        readonly List<CheckResult> results = new List<CheckResult>();
        readonly List<Metric> metrics = new List<Metric>();
        /// <summary>
        /// One inputs instance that the drive loops refill every fixed step and hand to
        /// controlHandle.Set.
        /// </summary>
        readonly RCCP_Inputs driveInputs = new RCCP_Inputs();
        readonly long[] baselineFrames = new long[12];
        readonly object[] controlSink = new object[2000];
        string overlapMaxWho = "";
        float overlapMaxRecordedStep = -1f;
        string trimMessage = "";
        /// <summary>
        /// A frame value of -1 means no event has been recorded yet.
        /// </summary>
        long trimEventFrame = -1;
        /// <summary>
        /// Positive only while the probe has replaced the director's damage budget. RestoreAll
        /// writes it back and resets this field to -1.
        /// </summary>
        float trimSavedBudget = -1f;
        RCCP_ReplayStartResult midShiftResult = RCCP_ReplayStartResult.Failed;
        long wallEventFrame = -1;
        int wallEventSnapshotId = -1;
        readonly List<string> probeClipFiles = new List<string>();
        /// <summary>
        /// Positive only while the probe has changed Time.fixedDeltaTime. RestoreAll puts the saved
        /// value back and resets this field to -1.
        /// </summary>
        float savedFixedDeltaTime = -1f;
        readonly List<double> clipSamplePositions = new List<double>();
        readonly RaycastHit[] probeHits = new RaycastHit[32];
        readonly int[] pacingEngaged = new int[9];
        readonly int[] pacingExtraByPhase = new int[5];
        int pacingRun = -1;
        string teardownFirstError = "";
        float uiSavedAutoHide = -1f;
        string uiFirstLog = "";
        string edgeCaseFirstLog = "";
        readonly List<GameObject> spawnedObjects = new List<GameObject>();

        /// <summary>
        /// Optional tag for the written report's file name. RunFleet sets it per vehicle.
        /// </summary>
        [NonSerialized] public string reportLabel = "";

        static readonly string[] V_CHANNEL_NAMES = { "throttleV", "brakeV", "steerV", "handbrakeV", "clutchV", "gearInputV", "fuelV" };

        /// <summary>
        /// When positive, replaces the director's damage snapshot budget (MB) for the run.
        /// </summary>
        public static float BudgetOverrideMB = -1f;

        /// <summary>
        /// Deactivates the director's host and drives for 20 game seconds with a cycling input
        /// pattern. It then requires no new errors or warnings, a hidden settings Replay button,
        /// and the facade returning NoDirector with exactly one warning and stopping with none.
        /// Finally it re-activates the host and requires this director to be Current again a frame
        /// later. deactivatedDirectorHost holds the host only while it is off.
        /// </summary>
        IEnumerator RunNoDirectorGate()
        {
            GameObject host = director.gameObject;
            host.SetActive(false);
            deactivatedDirectorHost = host;
            // Current is read a frame after deactivation. The error and warning counters are then
            // recorded so that only this section's logs are counted.
            yield return null;

            bool currentNull = RCCP_ReplayDirector.Current == null;
            int errorsBefore = edgeCaseErrors;
            int warningsBefore = edgeCaseWarnings;

            controlHandle = car.Inputs.AcquireControl(this, true);
            float t0 = Time.time;
            float realStart = Time.realtimeSinceStartup;
            // Stops after 20 game seconds, or after 80 real seconds if game time runs slowly, so a
            // low timeScale cannot stall the section.
            while (Time.time - t0 < 20f && Time.realtimeSinceStartup - realStart < 80f)
            {
                float elapsed = Time.time - t0;
                // The pattern repeats every 10 s: from 0 to 6 s, throttle 0.7 with a sine steer of
                // up to ±0.6; from 6 to 8 s, full steer with handbrake; from 8 to 10 s, brake
                // only. For example, at elapsed 13 s the phase is 3, so throttle is 0.7 and steer
                // is sin(16.9)·0.6 ≈ -0.56.
                float phase = elapsed % 10f;
                driveInputs.throttleInput = phase < 6f ? 0.7f : 0f;
                driveInputs.brakeInput = phase >= 8f ? 1f : 0f;
                driveInputs.steerInput = phase < 6f ? Mathf.Sin(elapsed * 1.3f) * 0.6f : phase < 8f ? 1f : 0f;
                driveInputs.handbrakeInput = phase >= 6f && phase < 8f ? 1f : 0f;
                driveInputs.clutchInput = 0f;
                driveInputs.nosInput = 0f;
                // Inputs are pushed only when AcquireControl returned a handle.
                if (controlHandle != null)
                    controlHandle.Set(driveInputs);
                yield return waitFixed;
            }
            // A further game second passes before control is released.
            yield return WaitGameSeconds(1f, true, null);
            ReleaseControl();

            int driveErrors = edgeCaseErrors - errorsBefore;
            int driveWarnings = edgeCaseWarnings - warningsBefore;
            // Taken as a snapshot for the detail text.
            string firstLog = edgeCaseFirstLog;

            RCCP_UI_ReplayPanel panel = Object.FindAnyObjectByType<RCCP_UI_ReplayPanel>(FindObjectsInactive.Include);
            // A missing panel or a missing button counts as hidden, and the detail notes when the
            // scene has no panel.
            bool buttonHidden = panel == null || panel.settingsReplayButton == null || !panel.settingsReplayButton.activeSelf;

            // Each facade call gets its own warning baseline, so StartReplay must add exactly one
            // warning and StopReplay none.
            int warningsBeforeFacade = edgeCaseWarnings;
            RCCP_ReplayStartResult facade = RCCP.StartReplay();
            int facadeWarnings = edgeCaseWarnings - warningsBeforeFacade;

            int warningsBeforeStop = edgeCaseWarnings;
            RCCP.StopReplay();
            int stopWarnings = edgeCaseWarnings - warningsBeforeStop;
            bool inactive = !RCCP.IsReplayActive;

            // The host is re-activated and given a frame before Current is compared with this
            // director.
            host.SetActive(true);
            deactivatedDirectorHost = null;
            yield return null;
            bool directorBack = RCCP_ReplayDirector.Current == director;

            Check("replay-no-director",
                currentNull && driveErrors == 0 && driveWarnings == 0 && buttonHidden && facade == RCCP_ReplayStartResult.NoDirector
                    && facadeWarnings == 1 && stopWarnings == 0 && inactive && directorBack,
                "director deactivated, Current null=" + currentNull + " | 20 s of driving: errors " + driveErrors + " warnings " + driveWarnings
                    + (firstLog.Length > 0 ? " (first logged in the section: " + firstLog + ")" : "")
                    + " | settings Replay button hidden=" + buttonHidden + (panel == null ? " (no RCCP_UI_ReplayPanel in the scene)" : "")
                    + " | RCCP.StartReplay()=" + facade + " with " + facadeWarnings + " warning(s) (must be 1) | RCCP.StopReplay() warnings=" + stopWarnings
                    + " | IsReplayActive=" + !inactive + " | director back as Current after re-activation=" + directorBack,
                "Replay code (a core hook, the HUD, the settings button, the facade) assumes a director exists: an error or warning while driving without one, the Replay button visible, or the facade not returning NoDirector with exactly one warning.");
        }

        /// <summary>
        /// Adds up the private numMarks field of every RCCP_Skidmarks, inactive ones included, read
        /// by reflection. The FieldInfo is cached in skidmarkCountField once found. Returns -1 when
        /// the field is absent, which RunSkidmarkGate treats as a setup failure. The (int) unboxing
        /// cast requires numMarks to be an int field.
        /// </summary>
        static long CountSkidmarks()
        {
            if (skidmarkCountField == null)
                skidmarkCountField = typeof(RCCP_Skidmarks).GetField("numMarks", BindingFlags.Instance | BindingFlags.NonPublic);
            if (skidmarkCountField == null)
                return -1;

            RCCP_Skidmarks[] skidmarks = Object.FindObjectsByType<RCCP_Skidmarks>(FindObjectsInactive.Include);
            long total = 0;
            for (int i = 0; i < skidmarks.Length; i++)
            {
                if (skidmarks[i] != null)
                    total += (int)skidmarkCountField.GetValue(skidmarks[i]);
            }
            return total;
        }

        /// <summary>
        /// Snapshots each wheel's drawSkid flag. A null wheel reads as false, and a null array
        /// gives an empty snapshot.
        /// </summary>
        static bool[] CopyDrawSkid(RCCP_WheelCollider[] wheels)
        {
            bool[] flags = new bool[wheels != null ? wheels.Length : 0];
            for (int i = 0; i < flags.Length; i++)
                flags[i] = wheels[i] != null && wheels[i].drawSkid;
            return flags;
        }

        /// <summary>
        /// Compares element by element. Any null array or a length mismatch counts as different, so
        /// a missing snapshot never passes as restored.
        /// </summary>
        static bool SameFlags(bool[] first, bool[] second)
        {
            if (first == null || second == null || first.Length != second.Length)
                return false;
            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Renders the flags as a 0/1 string for the detail text. For example, {true, false, true,
        /// true} gives "1011". The array must not be null.
        /// </summary>
        static string Flags(bool[] flags)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < flags.Length; i++)
                builder.Append(flags[i] ? '1' : '0');
            return builder.ToString();
        }

        /// <summary>
        /// Drives a skidding manoeuvre twice and replays each span. Replay A uses whatever LOD
        /// level the car has; replay B first forces RCCP_Lod to its latest level. The check passes
        /// only if both live drives added skidmarks, both replays started and added none, every
        /// wheel's drawSkid matches its pre-replay value after StopReplay, and the forced LOD level
        /// was at least 1.
        /// </summary>
        IEnumerator RunSkidmarkGate()
        {
            const string whatFails = "Participants draw skidmarks during a replay, doubling the live run's marks: Freeze sets drawSkid = false but then forces LOD level 0, and a car that was at LOD >= 1 transitions on RCCP_Lod's next Update, whose LODLevelChanged(0) writes drawSkid = true again (the replay must re-assert drawSkid = false after the LOD settles, or every step); or Restore does not put each wheel's live drawSkid back. Also fails when the drive left no skidmark live (not provoked) or the LOD >= 1 case could not be set up.";

            RCCP_WheelCollider[] wheels = car.AllWheelColliders;
            RCCP_Lod lod = car.GetComponentInChildren<RCCP_Lod>(true);
            if (director == null || RCCP_ReplayDirector.IsActive || wheels == null || wheels.Length == 0 || CountSkidmarks() < 0)
            {
                Check("replay-no-skidmarks-during-replay", false, "no director, a replay still active, no wheels, or RCCP_Skidmarks.numMarks not found", whatFails);
                yield break;
            }

            // This home pose is used again to place the car before drive B and after both replays.
            Vector3 homePosition = car.Rigid.position;
            Quaternion homeRotation = car.Rigid.rotation;

            // Replay A: the car at whatever LOD level it has.
            yield return SkidDrive();
            // SkidDrive leaves its results in shared fields, so they are copied here before the
            // next drive overwrites them.
            long liveMarksA = skidDriveMarks;
            long startA = skidDriveStart;
            long endA = skidDriveEnd;
            int lodLevelA = lod != null ? lod.currentLODLevel : -1;
            long marksA = -1;
            bool restoredA = false;
            // Taken before StartReplay. restoredA compares it with the flags read after
            // StopReplay.
            bool[] preA = CopyDrawSkid(wheels);
            RCCP_ReplayStartResult resultA = director.StartReplay();
            if (resultA == RCCP_ReplayStartResult.Started)
            {
                yield return ReplaySpanCountingMarks(startA, endA, value => marksA = value);
                director.StopReplay();
                restoredA = SameFlags(preA, CopyDrawSkid(wheels));
            }

            // Replay B: the car forced to its latest LOD level first.
            PlaceBody(car, homePosition, homeRotation);
            yield return SkidDrive();
            long liveMarksB = skidDriveMarks;
            long startB = skidDriveStart;
            long endB = skidDriveEnd;
            int lodLevelB = -1;
            long marksB = -1;
            bool restoredB = false;
            bool[] preB = null;
            RCCP_ReplayStartResult resultB = RCCP_ReplayStartResult.Failed;
            if (lod != null)
            {
                lod.forceToLatestLevel = true;
                skidLodForced = lod;
                // Two frames let RCCP_Lod change level before the level is read and drawSkid is
                // snapshotted.
                yield return null;
                yield return null;
                lodLevelB = lod.currentLODLevel;
                preB = CopyDrawSkid(wheels);
                resultB = director.StartReplay();
                if (resultB == RCCP_ReplayStartResult.Started)
                {
                    yield return ReplaySpanCountingMarks(startB, endB, value => marksB = value);
                    director.StopReplay();
                    restoredB = SameFlags(preB, CopyDrawSkid(wheels));
                }
                // The force is cleared, and two frames pass, whether or not replay B started.
                lod.forceToLatestLevel = false;
                skidLodForced = null;
                yield return null;
                yield return null;
            }

            // Diagnostic only: true when every wheel draws skids again. An empty wheel array gives
            // false.
            bool[] drawSkidNow = CopyDrawSkid(wheels);
            bool drawSkidBackOn = drawSkidNow.Length != 0 && Array.IndexOf(drawSkidNow, false) < 0;

            PlaceBody(car, homePosition, homeRotation);
            // After the car is placed home, the probe holds it under control for one second before
            // releasing it.
            controlHandle = car.Inputs.AcquireControl(this, true);
            yield return WaitGameSeconds(1f, true, null);
            ReleaseControl();

            Check("replay-no-skidmarks-during-replay",
                liveMarksA > 0 && liveMarksB > 0 && resultA == RCCP_ReplayStartResult.Started && marksA == 0 && restoredA
                    && lod != null && lodLevelB >= 1 && resultB == RCCP_ReplayStartResult.Started && marksB == 0 && restoredB,
                "replay A: live drive added " + liveMarksA + " skidmark sections (must be > 0), LOD level " + lodLevelA + " at start, result=" + resultA
                    + ", marks added during the replay=" + marksA + " (must be 0), drawSkid pre=" + Flags(preA) + " restored=" + restoredA
                    + " | replay B: live drive added " + liveMarksB + " (must be > 0), LOD level " + lodLevelB + " at start (must be >= 1), result=" + resultB
                    + ", marks added during the replay=" + marksB + " (must be 0), drawSkid pre=" + (preB != null ? Flags(preB) : "n/a") + " restored=" + restoredB
                    + " | diagnostic, not gated: drawSkid all on again once the probe's LOD force is cleared=" + drawSkidBackOn
                    + " (RCCP_Lod caches level 0 from the replay's forced level, so it sees no transition back to 0) | frames A " + startA + ".." + endA
                    + " B " + startB + ".." + endB,
                whatFails);
        }

        /// <summary>
        /// Settles for one game second under probe control, then records the buffer's next frame
        /// and the skidmark count. It drives 4 game seconds: 2 s straight at full throttle, then 2
        /// s at half throttle with full steer and handbrake. The frame span and the marks added are
        /// stored in skidDriveStart, skidDriveEnd and skidDriveMarks. A real-time cap of 20 s keeps
        /// a slowed clock from stalling the drive.
        /// </summary>
        IEnumerator SkidDrive()
        {
            controlHandle = car.Inputs.AcquireControl(this, true);
            yield return WaitGameSeconds(1f, true, null);

            long marksBefore = CountSkidmarks();
            skidDriveStart = director.Buffer.NextFrame;
            float t0 = Time.time;
            float realStart = Time.realtimeSinceStartup;
            while (Time.time - t0 < 4f && Time.realtimeSinceStartup - realStart < 20f)
            {
                float elapsed = Time.time - t0;
                driveInputs.throttleInput = elapsed < 2f ? 1f : 0.5f;
                driveInputs.brakeInput = 0f;
                driveInputs.steerInput = elapsed < 2f ? 0f : 1f;
                driveInputs.handbrakeInput = elapsed < 2f ? 0f : 1f;
                driveInputs.clutchInput = 0f;
                driveInputs.nosInput = 0f;
                if (controlHandle != null)
                    controlHandle.Set(driveInputs);
                yield return waitFixed;
            }
            skidDriveEnd = director.Buffer.NextFrame;
            // The gate has already confirmed that numMarks is readable, so neither count is the -1
            // failure value.
            skidDriveMarks = CountSkidmarks() - marksBefore;

            yield return WaitGameSeconds(1f, true, null);
            ReleaseControl();
        }

        /// <summary>
        /// Plays forward until the playhead reaches the frame, the replay pauses or ends, or
        /// 30 real seconds pass.
        /// </summary>
        IEnumerator SpanSteps(long to, RCCP_ReplayPlayback playback, float realStart)
        {
            // IsActive is tested first, so a replay that has stopped ends the loop. realStart
            // comes from the caller, so the 30 s cap covers the whole span.
            while (RCCP_ReplayDirector.IsActive && playback.Frame < to && !director.IsPaused && Time.realtimeSinceStartup - realStart < 30f)
                yield return waitFixed;
        }

        /// <summary>
        /// Seeks the running replay to frame from, plays forward to frame to, and reports through
        /// the callback how many skidmark sections were added meanwhile. Seek takes seconds from
        /// the window start: with WindowStart 100, from 340 and StepSeconds 0.02 it seeks to 4.8 s,
        /// and a from before the window is clamped to 0.
        /// </summary>
        IEnumerator ReplaySpanCountingMarks(long from, long to, Action<long> report)
        {
            var playback = director.Playback;
            float stepSeconds = director.Buffer.StepSeconds;
            director.Seek(Mathf.Max(0f, (from - playback.WindowStart) * stepSeconds));

            long before = CountSkidmarks();
            float realStart = Time.realtimeSinceStartup;
            yield return RunReplaySteps(SpanSteps(to, playback, realStart), "replay-no-skidmarks-during-replay", "the skidmark replay physics step", 30f);
            // Two more step waits come before the count, so marks from the last replayed steps are
            // included.
            yield return WaitForReplayStep("replay-no-skidmarks-during-replay", "the final skidmark physics steps");
            yield return WaitForReplayStep("replay-no-skidmarks-during-replay", "the final skidmark physics steps");
            report(CountSkidmarks() - before);
        }

        /// <summary>
        /// Uses the scene's current director, or creates one on a new GameObject and sets
        /// directorProvisionedByUs so that RestoreAll destroys it. Both paths apply
        /// BudgetOverrideMB when it is positive, then call PlayFromTheStart.
        /// </summary>
        void EnsureDirector()
        {
            director = RCCP_ReplayDirector.Current;
            if (director != null)
            {
                if (BudgetOverrideMB > 0f)
                    director.damageSnapshotBudgetMB = BudgetOverrideMB;
                PlayFromTheStart();
                return;
            }

            GameObject host = new GameObject("RCCP_ReplayDirector (probe)");
            director = host.AddComponent<RCCP_ReplayDirector>();
            directorProvisionedByUs = true;
            if (BudgetOverrideMB > 0f)
                director.damageSnapshotBudgetMB = BudgetOverrideMB;
            PlayFromTheStart();
            Debug.Log("RCCP_ReplayProbe: no RCCP_ReplayDirector in the scene — provisioned one for this run.");
        }

        /// <summary>
        /// Saves openAtCurrentMoment only on the first call, so repeated calls keep the scene's
        /// value for RestoreAll. It then forces the setting off.
        /// </summary>
        void PlayFromTheStart()
        {
            if (!openAtCurrentMomentSaved)
            {
                savedOpenAtCurrentMoment = director.openAtCurrentMoment;
                openAtCurrentMomentSaved = true;
            }
            director.openAtCurrentMoment = false;
        }

        /// <summary>
        /// Nulling the handle after Release makes further calls do nothing until a new handle is
        /// acquired.
        /// </summary>
        void ReleaseControl()
        {
            if (controlHandle != null)
            {
                controlHandle.Release();
                controlHandle = null;
            }
        }

        /// <summary>
        /// Undoes what the probe's sections changed: director settings, an extra teardown director,
        /// crash-camera state, spawned cars, walls and props, log and event hooks, fixedDeltaTime,
        /// clip prefabs and files, collision-ignore pairs and disabled components. Each step is
        /// guarded by its own saved value, flag or null check and then resets it, so a second call
        /// skips work already undone.
        /// </summary>
        void RestoreAll()
        {
            if (openAtCurrentMomentSaved && director != null)
                director.openAtCurrentMoment = savedOpenAtCurrentMoment;
            openAtCurrentMomentSaved = false;

            if (RCCP_ReplayDirector.IsActive && director != null)
                director.StopReplay();

            RestoreUISection();
            RestoreEdgeCaseSection();

            Application.logMessageReceived -= OnTeardownLog;
            // Stops any replay on the extra director before destroying its host.
            if (probeTeardownDirector != null)
            {
                RCCP_ReplayDirector teardownDirector = probeTeardownDirector.GetComponent<RCCP_ReplayDirector>();
                if (teardownDirector != null)
                    teardownDirector.StopReplay();
                Object.Destroy(probeTeardownDirector);
                probeTeardownDirector = null;
            }
            if (teardownDisabledDirector != null)
            {
                teardownDisabledDirector.enabled = true;
                teardownDisabledDirector = null;
            }

            if (crashFlagCamera != null)
            {
                crashFlagCamera.useCrashCameraMode = crashFlagSaved;
                crashFlagCamera = null;
            }
            // Ends any crash-camera sequence that is running, including one the probe did not
            // start.
            if (RCCP_CrashCamera.IsActive)
            {
                RCCP_CrashCamera crashCamera = Object.FindAnyObjectByType<RCCP_CrashCamera>();
                if (crashCamera != null)
                    crashCamera.EndSequenceImmediate();
            }
            if (probeCrashCamera != null)
            {
                Object.Destroy(probeCrashCamera.gameObject);
                probeCrashCamera = null;
            }

            if (cameraSecondCar != null)
            {
                // Deactivated first so the car drops out of the scene at once, since Destroy only
                // takes effect at the end of the frame.
                cameraSecondCar.gameObject.SetActive(false);
                Object.Destroy(cameraSecondCar.gameObject);
                cameraSecondCar = null;
            }
            cameraClip = null;
            if (cameraWall != null)
            {
                Object.Destroy(cameraWall);
                cameraWall = null;
            }
            if (cameraShell != null)
            {
                Object.Destroy(cameraShell);
                cameraShell = null;
            }
            if (cameraSlowMoOverridden)
            {
                if (director != null)
                    director.slowMoOnCrashes = cameraSavedSlowMo;
                cameraSlowMoOverridden = false;
            }

            clipSampling = false;
            Application.logMessageReceived -= OnClipLog;
            if (savedFixedDeltaTime > 0f)
            {
                Time.fixedDeltaTime = savedFixedDeltaTime;
                savedFixedDeltaTime = -1f;
            }
            if (clipPrefabsOverridden)
            {
                // A null saved list is restored as an empty list.
                if (director != null)
                    director.clipVehiclePrefabs = savedClipPrefabs ?? new List<RCCP_CarController>();
                savedClipPrefabs = null;
                clipPrefabsOverridden = false;
            }
            DeleteProbeClipFiles();

            // Removing an event handler that was never added has no effect, so these removals run
            // without a guard.
            countImpacts = false;
            RCCP_Events.OnRCCPCollisionEnter -= OnProbeCollisionEnter;
            restoreSampleRequested = false;
            trimArmed = false;
            RCCP_Events.OnRCCPCollisionEnter -= OnTrimCollision;
            if (trimSavedBudget > 0f && director != null)
            {
                director.damageSnapshotBudgetMB = trimSavedBudget;
                trimSavedBudget = -1f;
            }

            if (RCCP_PhotoMode.IsActive)
            {
                RCCP_PhotoMode photoMode = Object.FindAnyObjectByType<RCCP_PhotoMode>(FindObjectsInactive.Include);
                if (photoMode != null)
                    photoMode.ExitPhotoMode();
            }
            if (probePhotoModeHost != null)
            {
                Object.Destroy(probePhotoModeHost);
                probePhotoModeHost = null;
            }

            if (probeWall != null)
            {
                Object.Destroy(probeWall);
                probeWall = null;
            }
            if (partCar != null)
            {
                Object.Destroy(partCar.gameObject);
                partCar = null;
            }
            if (detachedPartObject != null)
            {
                Object.Destroy(detachedPartObject);
                detachedPartObject = null;
            }

            // Collision-ignore pairs are re-enabled only when the probe itself set them.
            if (overlapIgnoredByProbe)
            {
                SetOverlapPairsIgnored(false, false);
                overlapIgnoredByProbe = false;
            }
            if (overlapCar != null)
            {
                Object.Destroy(overlapCar.gameObject);
                overlapCar = null;
            }
            if (dropBox != null)
            {
                Object.Destroy(dropBox);
                dropBox = null;
            }
            if (aiDisabledByProbe != null)
            {
                aiDisabledByProbe.enabled = true;
                aiDisabledByProbe = null;
            }

            ReleaseControl();
            if (scratchCapture != null)
            {
                scratchCapture.Dispose();
                scratchCapture = null;
            }
            if (propCube != null)
            {
                Object.Destroy(propCube);
                propCube = null;
            }

            UndoPlayerSection();

            // The provisioned director is destroyed last, because the earlier steps still read and
            // write director.
            if (directorProvisionedByUs && director != null)
            {
                Object.Destroy(director.gameObject);
                director = null;
            }
        }

        /// <summary>
        /// Disabling or destroying the probe runs the full restore.
        /// </summary>
        void OnDisable()
        {
            RestoreAll();
        }

        /// <summary>
        /// Describes the first RCCP_Differential found, inactive ones included, as "type/name", or
        /// returns "unknown" when the vehicle has none.
        /// </summary>
        static string DescribeDrivetrain(RCCP_CarController vehicle)
        {
            RCCP_Differential differential = vehicle.GetComponentInChildren<RCCP_Differential>(true);
            if (differential == null)
                return "unknown";
            return differential.differentialType + "/" + differential.name;
        }

        /// <summary>
        /// Builds the report from results and metrics and writes it to
        /// persistentDataPath/RCCP_ReplayProbe as report_ plus a local timestamp, then _label when
        /// reportLabel is set. A failed check with provoked false does not clear allPass. Finished
        /// is set only after the file is written, so an IO exception leaves it false.
        /// </summary>
        void WriteReport()
        {
            ProbeReport report = new ProbeReport();
            report.checks = results.ToArray();
            report.metrics = metrics.ToArray();
            report.directorProvisionedByProbe = directorProvisionedByUs;
            report.vehicle = car != null ? car.name : "none";
            report.fixedDeltaTime = Time.fixedDeltaTime;
            foreach (CheckResult result in results)
            {
                if (result.provoked && !result.pass)
                    report.allPass = false;
            }

            string folder = Path.Combine(Application.persistentDataPath, "RCCP_ReplayProbe");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (!string.IsNullOrEmpty(reportLabel) ? "_" + reportLabel : "") + ".json");
            File.WriteAllText(path, JsonUtility.ToJson(report, true));
            Debug.Log("RCCP_ReplayProbe: DONE allPass=" + report.allPass + " -> " + path);
            Finished = true;
        }

        /// <summary>
        /// Splits on commas. Each name is trimmed later in the routine, so "a, b" names two
        /// vehicles.
        /// </summary>
        public void RunFleet(string commaSeparatedNames)
        {
            StartCoroutine(RunFleetRoutine(commaSeparatedNames.Split(',')));
        }

        /// <summary>
        /// Hides the current player vehicle. For each name, it spawns that template at the player's
        /// pose 0.3 m higher, waits 3 real seconds, and runs a fresh probe labelled with the name.
        /// It waits up to 900 real seconds for that probe to finish, and an unfinished probe gets a
        /// fleet-timeout check and a forced report. The probe host and the vehicle are then
        /// destroyed, and after the last name the original vehicle is re-activated and registered
        /// as player again.
        /// </summary>
        IEnumerator RunFleetRoutine(string[] names)
        {
            RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;
            RCCP_CarController original = sceneManager != null ? sceneManager.activePlayerVehicle : null;
            Vector3 position = original != null ? original.transform.position : Vector3.zero;
            Quaternion rotation = original != null ? original.transform.rotation : Quaternion.identity;
            if (original != null)
                original.gameObject.SetActive(false);

            for (int n = 0; n < names.Length; n++)
            {
                string vehicleName = names[n].Trim();
                // "prototype" is resolved by PrototypeTemplate; every other name goes to
                // FindDemoVehicle.
                RCCP_CarController template = vehicleName == "prototype" ? PrototypeTemplate() : FindDemoVehicle(vehicleName);
                if (template == null)
                {
                    Debug.LogWarning("RCCP_ReplayProbe: FLEET no template '" + vehicleName + "'");
                    continue;
                }

                RCCP_CarController spawned = RCCP.SpawnRCC(template, position + Vector3.up * 0.3f, rotation, true, true, true);
                yield return new WaitForSecondsRealtime(3f);

                GameObject host = new GameObject("RCCP_ReplayProbe_Fleet_" + vehicleName);
                RCCP_ReplayProbe probe = host.AddComponent<RCCP_ReplayProbe>();
                // Spaces become underscores for the file name, so "Police Car" gives "Police_Car".
                probe.reportLabel = vehicleName.Replace(' ', '_');
                RCCP_CarController player = sceneManager != null ? sceneManager.activePlayerVehicle : null;
                Debug.Log("RCCP_ReplayProbe: FLEET " + (n + 1) + "/" + names.Length + " '" + vehicleName + "' player=" + (player != null ? player.name : "null"));
                probe.RunAll();

                float realStart = Time.realtimeSinceStartup;
                // A destroyed probe compares equal to null through Unity's object equality, which
                // also ends the wait.
                while (probe != null && !probe.Finished && Time.realtimeSinceStartup - realStart < 900f)
                    yield return null;

                if (probe != null && !probe.Finished)
                {
                    probe.Check("fleet-timeout", false, "the RunAll coroutine did not finish within 15 minutes (an exception inside a section abandons Unity's nested coroutine)", "A section threw or hung.");
                    probe.WriteReport();
                }

                // Destroying the host disables the probe, so its OnDisable runs RestoreAll before
                // the spawned vehicle is removed.
                if (host != null)
                    Object.Destroy(host);
                yield return null;

                if (spawned != null)
                {
                    // Deactivated before Destroy so the vehicle leaves the scene at once, and the
                    // next spawn waits 2 real seconds after it.
                    spawned.gameObject.SetActive(false);
                    Object.Destroy(spawned.gameObject);
                }
                yield return new WaitForSecondsRealtime(2f);
            }

            if (original != null)
            {
                original.gameObject.SetActive(true);
                RCCP.RegisterPlayerVehicle(original);
            }
            Debug.Log("RCCP_ReplayProbe: FLEET DONE");
        }
    }
}
