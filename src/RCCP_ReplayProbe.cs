/*
 * Runs a sequence of replay checks as a coroutine and reports each result through Check (pass or
 * fail, with detail and a failure explanation) or AddMetric, logging every line to the console. In
 * the recording section, it first waits for the scene director to buffer frames. It then drives
 * the car and measures managed allocations of the recording and refresh paths on a scratch buffer
 * and capture. Next it checks that a one-slot director still records a newly spawned player, and
 * finally reports frame sizes and buffer memory. Fields carry state between steps: scratchBuffer,
 * scratchCapture and propCube exist only inside RunAllocGate, and spawnedPlayer and
 * singleSlotDirector are torn down by UndoPlayerSection. RunAllocGate and RunPlayerAlwaysRecorded
 * need car and director assigned before they run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{

    public partial class RCCP_ReplayProbe : MonoBehaviour
    {
        /// <summary>
        /// Minimum director.Buffer.Count that the recording gate accepts after waiting about two
        /// game seconds.
        /// </summary>
        private const int RECORDING_MIN_FRAMES = 90;

        /// <summary>
        /// Each measured repeat runs this many BeginFrame+SampleEarly+SampleLate triples in one
        /// frame, so even a 1-byte-per-step allocation adds 2000 B and exceeds the 1024 B
        /// tolerance.
        /// </summary>
        private const int ALLOC_SAMPLE_STEPS = 2000;
        /// <summary>
        /// Refresh passes per measured frame: a leak of 3 B per pass adds 1500 B and fails the
        /// gate, but 1 B per pass (500 B) stays under the tolerance.
        /// </summary>
        private const int ALLOC_REFRESH_PASSES = 500;
        /// <summary>
        /// Object count used to turn the positive control's measured bytes into bytes per object.
        /// </summary>
        private const int ALLOC_CONTROL_OBJECTS = 2000;
        /// <summary>
        /// Each allocation measurement keeps the minimum over this many frames, which discards
        /// frames where unrelated code also allocated.
        /// </summary>
        private const int ALLOC_REPEATS = 5;
        /// <summary>
        /// Number of quiet frames read before any measured work; baselineFrames is indexed from 0
        /// up to this count.
        /// </summary>
        private const int ALLOC_BASELINE_FRAMES = 12;
        /// <summary>
        /// Distance in metres to the car's left (negative transform.right) where the prop cube is
        /// spawned.
        /// </summary>
        private const float PROP_CUBE_OFFSET = 8f;
        /// <summary>
        /// Real-time bound in seconds for each slot wait in RunPlayerAlwaysRecorded.
        /// </summary>
        private const float PLAYER_SLOT_TIMEOUT = 2f;
        /// <summary>
        /// Bytes a measured frame may exceed the quietest baseline frame and still count as
        /// allocation-free.
        /// </summary>
        private const long ALLOC_TOLERANCE_BYTES = 1024;

        private const float DRIVE_SECONDS = 12f;
        private const float POSE_DRIFT_MEAN_CM = 0.5f;
        private const float POSE_DRIFT_MAX_CM = 2f;
        private const float WHEEL_RPM_MAX_RELATIVE = 0.15f;
        private const float WHEEL_RPM_MIN_KMH = 20f;
        private const float SUSPENSION_MAX_CM = 1f;
        private const float GROUNDED_MIN_AGREEMENT = 0.95f;
        private const float V_INPUT_MAX_ERROR = 0.05f;
        private const float ENGINE_PITCH_MAX_RELATIVE = 0.03f;
        private const float ENGINE_AUDIBLE_VOLUME = 0.05f;
        private const int ENGINE_MIN_AUDIBLE_STEPS = 10;
        private const float SKID_MIN_HIT = 0.8f;
        private const float SKID_MAX_EXTRA = 0.25f;
        private const float SKID_AUDIBLE_VOLUME = 0.05f;
        private const float EVENTS_TOLERANCE = 0.1f;
        private const float REWIND_MIN_FLIP = 0.9f;
        private const float REWIND_MIN_RPM = 20f;
        private const float REWIND_SECONDS = 3f;
        private const float REWIND_SETTLE_SECONDS = 0.5f;
        private const float OVERLAP_PUSH_MAX_CM = 5f;
        private const float OVERLAP_SIDE_METERS = 0.3f;
        private const float OVERLAP_RECORD_SECONDS = 2f;
        private const float OVERLAP_CONTROL_SECONDS = 0.3f;

        private const int TRACK_MAX_WHEELS = 8;
        private const int TRACK_MAX_ENGINE_LAYERS = 12;
        private const int TRACK_V_CHANNELS = 7;

        // Bounded "wait for the next real fixed step" used by the alloc gate.
        private const float REPLAY_STEP_TIMEOUT = 2f;

        /// <summary>
        /// Failure explanation passed to every Check of "replay-record-alloc-free" in RunAllocGate.
        /// </summary>
        private const string ALLOC_WHAT_FAILS = "A managed allocation on the recording path — even one per N steps or a single List growth: a foreach over a List/interface (enumerator boxing), boxing of the flags enum, a GetComponent/GetComponentsInChildren call per step, a lambda, closure or string concatenation in BeginFrame/SampleEarly/SampleLate, or a non-NonAlloc physics query / GetComponentInParent / TryGetComponent that allocates in RefreshParticipants/RefreshProps. Also fails when the positive control is not detected (instrument dead) or the prop cube is never listed/sampled (prop branch not exercised).";

        private RCCP_WheelCollider[] probeWheels;
        private RCCP_AI aiDisabledByProbe;

        private RCCP_CarController overlapCar;
        private bool overlapIgnoredByProbe;
        private GameObject dropBox;

        private bool countImpacts;
        private int liveImpacts;
        private bool restoreSampleRequested;
        private bool restoreSampled;
        private Vector3 restoredPosition;
        private Quaternion restoredRotation;
        private Vector3 restoredVelocity;
        private Vector3 restoredAngularVelocity;
        private int restoredGear;
        private Vector3 restoreReferencePosition;
        private Quaternion restoreReferenceRotation;
        private Vector3 apiRoundTripPosition;
        private Quaternion apiRoundTripRotation;

        /// <summary>
        /// Scene vehicle under test; driven, slotted and compared against in the recording gates.
        /// </summary>
        private RCCP_CarController car;
        /// <summary>
        /// Scene director whose Buffer and Capture the recording gates read; it is toggled off and
        /// on after the one-slot test.
        /// </summary>
        private RCCP_ReplayDirector director;
        /// <summary>
        /// Only reported in the recording-advances detail string.
        /// </summary>
        private bool directorProvisionedByUs;
        private bool openAtCurrentMomentSaved;
        private bool savedOpenAtCurrentMoment;

        /// <summary>
        /// Handle from car.Inputs.AcquireControl, used to push driveInputs each frame while the
        /// alloc gate drives the car.
        /// </summary>
        private RCCP_Input.ControlHandle controlHandle;

        /// <summary>
        /// Exists only between scratch setup and the finally block of RunAllocGate, so allocation
        /// measurements never touch the director's own buffer.
        /// </summary>
        private RCCP_ReplayBuffer scratchBuffer;
        /// <summary>
        /// Capture bound to the director and the scratch buffer; disposed and nulled in
        /// RunAllocGate's finally block.
        /// </summary>
        private RCCP_ReplayCapture scratchCapture;
        /// <summary>
        /// Dynamic cube that makes the capture's prop branch run; destroyed on both the timeout
        /// path and in the finally block.
        /// </summary>
        private GameObject propCube;

        /// <summary>
        /// Temporary director limited to one vehicle slot; destroyed by UndoPlayerSection.
        /// </summary>
        private RCCP_ReplayDirector singleSlotDirector;
        /// <summary>
        /// Vehicle spawned as the new player during the one-slot test; destroyed by
        /// UndoPlayerSection.
        /// </summary>
        private RCCP_CarController spawnedPlayer;

        private GameObject probePhotoModeHost;
        private GameObject probeWall;

        private RCCP_CarController partCar;
        private GameObject detachedPartObject;

        private bool trimArmed;
        private bool trimCalled;
        private RCCP_ReplayStartResult trimResult;
        private float trimCallMs;
        private float trimWindowSeconds;

        private const float MIDSHIFT_ABS_TOLERANCE_KMH = 1f;
        private const float MIDSHIFT_REL_TOLERANCE = 0.25f;
        private const float MIDSHIFT_MIN_CONTROL_KMH = 1f;
        private float midShiftGain;
        private bool midShiftShiftingAtStart;
        private bool midShiftShiftingAfter;
        private bool midShiftLastFrameShifting;
        private bool midShiftShiftingBeforeExit;
        private int midShiftGearAfter;

        private const float TRIM_PROBE_BUDGET_MB = 0.000001f;

        private GameObject impactWall;
        private const float WALL_DISTANCE = 30f;
        private const float WALL_TARGET_KMH = 40f;
        private bool wallEventFound;
        private bool wallSnapshotFound;
        private float wallSpeedAtImpact;
        private float wallPeakSpeed;

        private bool clipFolderCreatedByProbe;
        private List<RCCP_CarController> savedClipPrefabs;
        private bool clipPrefabsOverridden;

        private RCCP_ReplayClip clipUnderTest;
        private int clipSkipWarnings;
        private int clipDriveImpacts;

        private bool clipSampling;
        private RCCP_ReplayClip clipSampleClip;
        private int clipSampleVehicle;
        private int clipSampleInterpolated;
        private int clipSampleGearMismatches;
        private float clipSampleMaxPosition;
        private float clipSampleMaxRotation;
        private float clipSampleMaxVelocity;
        private float clipSampleMaxInterpolationOffset;

        private const string CLIP_SKIPPED_NAME = "RCCP_ReplayProbe_NoSuchCar";
        private const string CLIP_OTHER_SCENE = "RCCP_ReplayProbe_OtherScene";
        private int clipSceneWarnings;
        private int clipRigWarnings;

        private const float CAMERA_LOOK_HEIGHT = 0.8f;
        private const int CAMERA_ALLOC_TICKS = 1000;

        private RCCP_CarController cameraSecondCar;
        private RCCP_CrashCamera probeCrashCamera;
        private RCCP_Camera crashFlagCamera;
        private bool crashFlagSaved;

        private RCCP_ReplayClip cameraClip;
        private GameObject cameraWall;
        private GameObject cameraShell;

        private bool cameraSavedSlowMo;
        private bool cameraSlowMoOverridden;
        private RCCP_Stability pacingStability;
        private GameObject probeTeardownDirector;
        private RCCP_ReplayDirector teardownDisabledDirector;
        private int teardownErrors;

        // ----- UI / PlaybackPanel -----

        private RCCP_UI_ReplayPanel uiPanel;
        private RCCP_Gearbox uiGearbox;
        private RCCP_Gearbox.TransmissionType uiSavedTransmission;
        private bool uiTransmissionOverridden;
        private RCCP_Settings uiSettingsClone;
        private bool uiSavedMobile;
        private bool uiMobileOverridden;
        private bool uiPanelDisabledByProbe;
        private bool uiLogHooked;
        private int uiLoggedErrors;
        private int uiLoggedWarnings;

        // ----- Camera-system flag independence + SetPlayer rebind rules -----

        private RCCP_Lod skidLodForced;
        private static FieldInfo skidmarkCountField;

        // ----- Edge-case gates (refusals, lifecycle, parking, props, rollback, no director) -----

        // Marker carried by every deliberately injected exception.
        private const string INJECTED_FAILURE_MARKER = "RCCP_ReplayProbe injected failure";

        private int edgeCaseErrors;
        private int edgeCaseWarnings;
        private bool edgeCaseLogHooked;
        private Vector3 carHomePosition;
        private Quaternion carHomeRotation;
        private bool carHomeValid;
        private GameObject legacyRecorderHost;
        private RCCP_ReplayDirector scratchDirector;

        // Director that was enabled before the gate, restored afterwards.
        private RCCP_ReplayDirector disabledDirector;
        // Scene director that was active before the gate, put back afterwards.
        private GameObject deactivatedDirectorHost;
        private RCCP_DeformationSolver disabledSolver;
        private RCCP_Events.onRCCPRepaired throwingRepairHandler;
        // Photon state the gate changed, restored so the scene is left exactly as found.
        private bool photonRoomCreated;
        private bool photonOfflineSaved;
        private long skidDriveStart;
        private long skidDriveEnd;
        private long skidDriveMarks;

        public void RunAll()
        {
            // Runs on this MonoBehaviour, so the whole sequence stops if this object is destroyed
            // or its GameObject is deactivated.
            StartCoroutine(RunAllRoutine());
        }

        /// <summary>Every gate in order (RunProbe).</summary>
        private IEnumerator RunAllRoutine()
        {
            // Returns RunProbe's enumerator directly, so this wrapper adds no frame of its own
            // before the first gate.
            return RunProbe();
        }

        private void Check(string name, bool pass, string detail, string whatFails)
        {
            // A wait that already timed out under this gate name overrides the outcome: the result
            // is forced to fail, its detail gets the timeout's detail as a prefix, and no second
            // result is added for the name.
            if (waitTimeouts.TryGetValue(name, out CheckResult timeout))
            {
                pass = false;
                detail = timeout.detail + " | " + detail;
                timeout.detail = detail;
                timeout.whatFails = whatFails;
            }
            else
            {
                results.Add(new CheckResult
                {
                    name = name,
                    pass = pass,
                    detail = detail,
                    whatFails = whatFails,
                });
            }

            // The log shows FAIL for a timed-out gate even when the caller passed true, because
            // pass was overwritten above.
            Debug.Log("RCCP_ReplayProbe: " + (pass ? "PASS " : "FAIL ") + name + " — " + detail);
        }

        /// <summary>
        /// A gate that this run never provoked — counted as PASS (not failed) and marked as not
        /// provoked in the report, unless a wait for it timed out, which fails it.
        /// </summary>
        private void CheckNotProvoked(string name, string detail, string whatFails)
        {
            // Delegates to Check with pass false, which then merges this detail into the timeout's
            // record.
            if (waitTimeouts.ContainsKey(name))
            {
                // A throw/timeout is a real problem (and covers incidents too).
                Check(name, false, detail, whatFails);
                return;
            }

            // Counted as a pass; provoked=false is what separates a skipped gate from a real pass
            // in the report.
            results.Add(new CheckResult
            {
                name = name,
                pass = true,
                detail = detail,
                whatFails = whatFails,
                provoked = false,
            });
            Debug.Log("RCCP_ReplayProbe: SKIP (not provoked) " + name + " — " + detail);
        }

        private void AddMetric(string name, string value)
        {
            // Metrics are informational and never affect any gate's pass or fail.
            metrics.Add(new Metric { name = name, value = value });
            Debug.Log("RCCP_ReplayProbe: METRIC " + name + " = " + value);
        }

        // ----- Recording gates (director recording path) -----

        /// <summary>
        /// Recording gates: the buffer advances while Recording; the recording path is pinned as
        /// allocation-free; the player vehicle is always recorded; then the memory metrics are reported.
        /// </summary>
        private IEnumerator RunRecordingGates()
        {
            // Wait for the director to have captured a run (bounded at 15 s).
            float startGameTime = Time.time;
            // Two clocks are used because game time can stall (e.g. timeScale 0), while the
            // real-time limit of 15 s still ends the wait.
            float startRealTime = Time.realtimeSinceStartup;
            while (Time.time - startGameTime < 2f && Time.realtimeSinceStartup - startRealTime < 15f)
                yield return null;

            // -1 marks a missing director or buffer, which keeps it distinct from a real but empty
            // buffer in the detail string.
            int buffered = director != null && director.Buffer != null ? director.Buffer.Count : -1;
            int playerSlot = director != null && director.Capture != null ? director.Capture.SlotOf(car) : -1;
            // Both conditions are needed: frames being written does not prove the player car is
            // one of the recorded vehicles.
            bool recordingSignal = buffered >= RECORDING_MIN_FRAMES && playerSlot >= 0;
            Check("replay-recording-advances",
                recordingSignal,
                "buffer.Count=" + buffered + " (need >= " + RECORDING_MIN_FRAMES + ") playerSlot=" + playerSlot +
                " gameSeconds=" + (Time.time - startGameTime).ToString("F2") +
                " provisioned=" + directorProvisionedByUs,
                "The director does not create its buffer in Awake, FixedUpdate does not call BeginFrame/SampleEarly while Recording, or RefreshParticipants never slots the player vehicle (wrong RCCP_SceneManager list, reference point, or IsRecordable test).");

            // The alloc gate runs before the one-slot test, so its driving and prop cube are gone
            // before a second director is created.
            yield return RunAllocGate();

            yield return RunPlayerAlwaysRecorded();

            // Memory metrics come last and only report; they allocate a buffer of their own, which
            // would disturb the allocation gate if run earlier.
            RecordMemoryMetrics();
        }

        /// <summary>
        /// Alloc-free recording gate: drive the player car, park a dynamic physics cube inside the
        /// capture scope (so the prop branch runs), then measure "GC Allocated In Frame" over
        /// BeginFrame + SampleEarly + SampleLate steps and RefreshParticipants + RefreshProps passes
        /// against a scratch buffer/capture. A positive control that allocates one object per slot
        /// proves the instrument is alive. Each measurement keeps the minimum over its repeats and
        /// is compared with the minimum of the quiet baseline frames.
        /// </summary>
        private IEnumerator RunAllocGate()
        {
            // The scratch buffer copies its vehicle, wheel and prop limits from director.Buffer,
            // so nothing can be measured without it.
            if (director == null || director.Buffer == null)
            {
                Check("replay-record-alloc-free",
                    false,
                    "no director / buffer",
                    ALLOC_WHAT_FAILS);
                yield break;
            }

            // Steady throttle 0.35 and steer 0.15 keep the car moving while sampling, so the
            // vehicle path sees changing state. A null handle leaves the car undriven, but the
            // gate still proceeds.
            controlHandle = car.Inputs.AcquireControl(this, true);
            driveInputs.throttleInput = 0.35f;
            driveInputs.steerInput = 0.15f;
            driveInputs.brakeInput = 0f;
            driveInputs.handbrakeInput = 0f;
            if (controlHandle != null) controlHandle.Set(driveInputs);

            float driveStart = Time.time;
            float driveStartReal = Time.realtimeSinceStartup;
            // Drives for one game second, capped at 10 real seconds, and re-applies the inputs
            // every frame.
            while (Time.time - driveStart < 1f && Time.realtimeSinceStartup - driveStartReal < 10f)
            {
                if (controlHandle != null) controlHandle.Set(driveInputs);
                yield return null;
            }

            propCube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            propCube.name = "RCCP_ReplayProbe_PropCube";
            // Placed 8 m to the car's left and 0.6 m up, so the cube drops onto the ground near
            // the car instead of spawning inside it.
            propCube.transform.position = car.transform.position - car.transform.right * PROP_CUBE_OFFSET + Vector3.up * 0.6f;
            Rigidbody propBody = propCube.AddComponent<Rigidbody>();

            // Two real fixed steps let physics simulate the new Rigidbody before the scratch
            // capture scans for props; a timeout in either wait is recorded under this gate's
            // name.
            yield return WaitForReplayStep("replay-record-alloc-free", "the allocation prop physics steps");
            yield return WaitForReplayStep("replay-record-alloc-free", "the allocation prop physics steps");
            // After a timeout the gate stops without measuring and undoes its own setup: any
            // active replay, the input control and the cube.
            if (waitTimeouts.ContainsKey("replay-record-alloc-free"))
            {
                if (RCCP_ReplayDirector.IsActive)
                {
                    director.StopReplay();
                }

                ReleaseControl();
                Destroy(propCube);
                propCube = null;
                yield break;
            }

            RCCP_ReplayBuffer sourceBuffer = director.Buffer;
            // A small 64-frame buffer with the same vehicle, wheel and prop limits as the
            // director's, so the scratch capture fills slots the same way while the real recording
            // stays untouched.
            scratchBuffer = new RCCP_ReplayBuffer(64, sourceBuffer.MaxVehicles, sourceBuffer.MaxWheelsPerVehicle, sourceBuffer.MaxProps, 64, 0f);
            scratchCapture = new RCCP_ReplayCapture(director, scratchBuffer);
            // Slots and props are filled once here, so the warm-up and the measured steps sample
            // an already populated capture.
            scratchCapture.RefreshParticipants();
            scratchCapture.RefreshProps();

            // Warm-up outside every measured region (editor/IL2CPP first-call work lives here).
            RunSampleSteps(8);
            // First-call costs are paid here, before the recorder starts, so they never land in a
            // measured frame.
            RunRefreshPasses(2);

            // A negative slot means the scratch capture did not pick up the player car, which
            // fails the gate.
            int scratchSlot = scratchCapture.SlotOf(car);
            int propIndex = -1;
            // ReferenceEquals compares identity and bypasses UnityEngine.Object's overloaded
            // equality; if the body appeared twice, the last index found would win.
            for (int p = 0; p < scratchCapture.Props.Length; p++) if (ReferenceEquals(scratchCapture.Props[p], propBody)) propIndex = p;
            // Rounds the newest frame down to an even number: 57 becomes 56, and 56 stays 56. The
            // Contains check below then confirms that frame is still held.
            long propStep = scratchBuffer.NewestFrame - (scratchBuffer.NewestFrame % 2);
            // Requires all three: the cube is listed, the chosen frame is in the buffer, and that
            // frame's prop entry is marked present.
            bool propSampled = propIndex >= 0 && scratchBuffer.Contains(propStep) && scratchBuffer.Prop(propStep, propIndex).present;

            // The recorder keeps one sample, so LastValue is the total allocated in the most
            // recently completed frame.
            Unity.Profiling.ProfilerRecorder allocRecorder = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Memory, "GC Allocated In Frame", 1, Unity.Profiling.ProfilerRecorderOptions.Default);
            // Starting values of MaxValue and MinValue make the first comparison take the first
            // reading; baselineMax is used only in the report.
            long baselineMin = long.MaxValue;
            long baselineMax = long.MinValue;
            long controlBest = long.MaxValue;
            long sampleBest = long.MaxValue;
            long refreshBest = long.MaxValue;
            try
            {
                // A yield break inside try still runs the finally block, so the recorder and
                // scratch objects are released on this path too.
                if (!allocRecorder.Valid)
                {
                    Check("replay-record-alloc-free",
                        false,
                        "ProfilerRecorder 'GC Allocated In Frame' is not available in this runtime",
                        ALLOC_WHAT_FAILS);
                    yield break;
                }

                // Warm-up frames.
                yield return null;
                yield return null;

                // QUIET (floor) samples: nothing measured runs during the read, so the clean
                // baseline is the minimum.
                for (int i = 0; i < ALLOC_BASELINE_FRAMES; i++)
                {
                    // The read after the yield returns the frame that just ended, which contained
                    // no probe work.
                    yield return null;
                    baselineFrames[i] = allocRecorder.LastValue;
                }
                for (int i = 0; i < ALLOC_BASELINE_FRAMES; i++)
                {
                    if (baselineFrames[i] < baselineMin) baselineMin = baselineFrames[i];
                    if (baselineFrames[i] > baselineMax) baselineMax = baselineFrames[i];
                }

                // The control's 2000 allocations run in the current frame, and the reading after
                // the yield covers exactly that frame. This proves the recorder sees allocations.
                for (int i = 0; i < ALLOC_REPEATS; i++)
                {
                    RunPositiveControl();
                    yield return null;
                    controlBest = Math.Min(controlBest, allocRecorder.LastValue);
                }

                for (int i = 0; i < ALLOC_REPEATS; i++)
                {
                    // All 2000 triples share one frame, so any per-step allocation is multiplied
                    // before the single reading.
                    RunSampleSteps(ALLOC_SAMPLE_STEPS);
                    yield return null;
                    sampleBest = Math.Min(sampleBest, allocRecorder.LastValue);
                }

                for (int i = 0; i < ALLOC_REPEATS; i++)
                {
                    RunRefreshPasses(ALLOC_REFRESH_PASSES);
                    yield return null;
                    refreshBest = Math.Min(refreshBest, allocRecorder.LastValue);
                }
            }
            finally
            {
                // Cleanup order matters: the recorder is disposed first, then the capture.
                // Clearing controlSink releases the control's objects, and the cube is destroyed
                // even if a measurement threw.
                allocRecorder.Dispose();
                if (scratchCapture != null)
                {
                    scratchCapture.Dispose();
                    scratchCapture = null;
                }

                scratchBuffer = null;
                Array.Clear(controlSink, 0, controlSink.Length);
                if (propCube != null)
                {
                    Destroy(propCube);
                    propCube = null;
                }
            }

            // Speed is read before control is released, as evidence in the detail that the car was
            // actually driven.
            float speedAfter = car.speed;
            ReleaseControl();

            // Example: a controlBest of 64,400 B against a baselineMin of 400 B gives 64,000 /
            // 2000 = 32 B per object, which is at or above 8 and marks the instrument as alive.
            float controlBytesPerObject = (controlBest - baselineMin) / (float)ALLOC_CONTROL_OBJECTS;
            float sampleBytesPerStep = (sampleBest - baselineMin) / (float)ALLOC_SAMPLE_STEPS;
            float refreshBytesPerPass = (refreshBest - baselineMin) / (float)ALLOC_REFRESH_PASSES;
            bool instrumentAlive = controlBytesPerObject >= 8f;
            // Raw bytes are compared, not per-step rates. With a baselineMin of 400, a sampleBest
            // of 1,300 passes (at most 1,424), while a 1 B/step leak would add 2,000 and fail.
            long thresholdBase = baselineMin + ALLOC_TOLERANCE_BYTES;
            bool recordingQuiet = sampleBest <= thresholdBase;
            bool refreshQuiet = refreshBest <= thresholdBase;
            // The gate fails if any one of these is false: a dead instrument, a missing slot, an
            // unlisted or unsampled prop, or a noisy path.
            bool ok = instrumentAlive && scratchSlot >= 0 && propIndex >= 0 && propSampled && recordingQuiet && refreshQuiet;
            Check("replay-record-alloc-free",
                ok,
                "baselineFrame=" + baselineMin + ".." + baselineMax + " B; " +
                "control(" + ALLOC_CONTROL_OBJECTS + " objects)=" + controlBest + " B -> " + controlBytesPerObject.ToString("F1") + " B/object (instrumentAlive=" + instrumentAlive + "); " +
                "recording(" + ALLOC_SAMPLE_STEPS + " BeginFrame+SampleEarly+SampleLate)=" + sampleBest + " B (" + (sampleBest - baselineMin) + " B over floor min, " + sampleBytesPerStep.ToString("F3") + " B/step, zero=" + recordingQuiet + "); " +
                "refresh(" + ALLOC_REFRESH_PASSES + " RefreshParticipants+RefreshProps)=" + refreshBest + " B (" + (refreshBest - baselineMin) + " B over floor min, " + refreshBytesPerPass.ToString("F3") + " B/pass, zero=" + refreshQuiet + "); " +
                "rule (R15): min(amplified) <= min(quiet) + " + ALLOC_TOLERANCE_BYTES + " B; " +
                "playerScratchSlot=" + scratchSlot + " propIndex=" + propIndex + " propSampled=" + propSampled +
                " speed=" + speedAfter.ToString("F1") + "km/h",
                ALLOC_WHAT_FAILS);
        }

        /// <summary>
        /// A one-slot director must still record a player vehicle spawned after its first refresh,
        /// evicting the car that held the slot.
        /// </summary>
        private IEnumerator RunPlayerAlwaysRecorded()
        {
            RCCP_PrototypeContent content = RCCP_PrototypeContent.Instance;
            // Uses the first prototype vehicle when one exists, otherwise the scene car itself as
            // the spawn template.
            RCCP_CarController template = content != null && content.vehicles != null && content.vehicles.Length != 0 && content.vehicles[0] != null ? content.vehicles[0] : car;

            GameObject directorHost = new GameObject("RCCP_ReplayDirector (probe, maxVehicles=1)");
            // The host starts inactive so maxVehicles and recordProps are set before the
            // director's Awake and OnEnable run on activation.
            directorHost.SetActive(false);
            singleSlotDirector = directorHost.AddComponent<RCCP_ReplayDirector>();
            singleSlotDirector.maxVehicles = 1;
            singleSlotDirector.recordProps = false;
            directorHost.SetActive(true);

            bool originalSlotted = false;
            bool newIsPlayer = false;
            int newPlayerSlot = -1;
            float waited = -1f;
            string slotZero = "none";
            try
            {
                float originalStart = Time.realtimeSinceStartup;
                // First, the single slot must go to the original car, within 2 real seconds;
                // otherwise there is nothing for the new player to evict.
                while (singleSlotDirector.Capture.SlotOf(car) < 0 && Time.realtimeSinceStartup - originalStart < PLAYER_SLOT_TIMEOUT)
                    yield return null;

                originalSlotted = singleSlotDirector.Capture.SlotOf(car) >= 0;

                // Spawned 6 m to the car's right and 0.5 m up, so the two cars do not overlap.
                Vector3 spawnPosition = car.transform.position + car.transform.right * 6f + Vector3.up * 0.5f;
                spawnedPlayer = RCCP.SpawnRCC(template, spawnPosition, car.transform.rotation, true, true, true);
                RCCP_SceneManager sceneManager = RCCP_SceneManager.Instance;
                // Passing requires the scene manager's active player to be the spawned car;
                // otherwise the eviction rule would not apply to it.
                newIsPlayer = spawnedPlayer != null && sceneManager != null && sceneManager.activePlayerVehicle == spawnedPlayer;

                float spawnStart = Time.realtimeSinceStartup;
                // With one slot already held by the original car, the spawned player can only be
                // slotted by evicting it.
                while (spawnedPlayer != null && singleSlotDirector.Capture.SlotOf(spawnedPlayer) < 0 && Time.realtimeSinceStartup - spawnStart < PLAYER_SLOT_TIMEOUT)
                    yield return null;

                // Measured whether the wait succeeded or timed out, and reported against the 2 s
                // limit.
                waited = Time.realtimeSinceStartup - spawnStart;
                newPlayerSlot = spawnedPlayer != null ? singleSlotDirector.Capture.SlotOf(spawnedPlayer) : -1;
                // Name of whichever car holds slot 0, reported to show which vehicle won the
                // eviction.
                slotZero = singleSlotDirector.Capture.Slots[0] != null ? singleSlotDirector.Capture.Slots[0].name : "none";
            }
            finally
            {
                // Teardown sits in finally, so it is tied to leaving the try block rather than to
                // the check's outcome.
                UndoPlayerSection();
            }

            Check("replay-player-always-recorded",
                originalSlotted && newIsPlayer && newPlayerSlot >= 0,
                "maxVehicles=1 template=" + template.name + " originalSlotted=" + originalSlotted + " newIsPlayer=" + newIsPlayer +
                " newPlayerSlot=" + newPlayerSlot + " waited=" + waited.ToString("F2") + "s (limit " + PLAYER_SLOT_TIMEOUT + "s) slot0=" + slotZero,
                "RefreshParticipants never evicts a slotted car for the active player vehicle: with every slot held by cars still inside the hysteresis rank (maxVehicles + 4), a newly registered player (car-selection switch, or a player spawned after the first refresh ranked by the camera) is never recorded. Also fails if RCCP.SpawnRCC does not make the new car the player.");
        }

        private void UndoPlayerSection()
        {
            if (spawnedPlayer != null)
            {
                // The original car is registered as player again before the spawned one is
                // destroyed, so the active player never refers to a destroyed vehicle.
                if (car != null)
                    RCCP.RegisterPlayerVehicle(car);

                Destroy(spawnedPlayer.gameObject);
            }

            // Both fields are nulled, so a second call does nothing.
            spawnedPlayer = null;

            if (singleSlotDirector != null)
            {
                Destroy(singleSlotDirector.gameObject);
                singleSlotDirector = null;

                // Re-enable the scene director so it picks its participants up again.
                if (director != null)
                {
                    // Toggling enabled runs the director's OnDisable and OnEnable, making it set
                    // up its participants again after the extra director is gone.
                    director.enabled = false;
                    director.enabled = true;
                }
            }
        }

        private void RunSampleSteps(int steps)
        {
            // Needs scratchBuffer and scratchCapture to exist, so it is only valid between scratch
            // setup and RunAllocGate's finally block. Each step reserves a frame, then fills it
            // with early and late samples.
            for (int i = 0; i < steps; i++)
            {
                long frame = scratchBuffer.BeginFrame();
                scratchCapture.SampleEarly(frame);
                scratchCapture.SampleLate(frame);
            }
        }

        private void RunRefreshPasses(int passes)
        {
            for (int i = 0; i < passes; i++)
            {
                scratchCapture.RefreshParticipants();
                scratchCapture.RefreshProps();
            }
        }

        private void RunPositiveControl()
        {
            // Each element receives a new managed object, a known allocation per slot; the array
            // keeps them referenced until the finally block clears it.
            for (int i = 0; i < controlSink.Length; i++)
                controlSink[i] = new object();
        }

        private void RecordMemoryMetrics()
        {
            // SizeOf gives the unmanaged struct size in bytes, the per-entry cost of each frame
            // type.
            int vehicleFrameBytes = UnsafeUtility.SizeOf<RCCP_ReplayVehicleFrame>();
            int wheelFrameBytes = UnsafeUtility.SizeOf<RCCP_ReplayWheelFrame>();
            int propFrameBytes = UnsafeUtility.SizeOf<RCCP_ReplayPropFrame>();
            // Example: a fixedDeltaTime of 0.02 s gives 50 recorded steps per second.
            float stepsPerSecond = 1f / Time.fixedDeltaTime;

            AddMetric("sizeof.vehicleFrame", vehicleFrameBytes + " B");
            AddMetric("sizeof.wheelFrame", wheelFrameBytes + " B");
            AddMetric("sizeof.propFrame", propFrameBytes + " B");
            // Example: 200 B per vehicle frame and 60 B per wheel frame at 50 steps per second
            // gives (200 + 4 × 60) × 50 / 1024 ≈ 21.48 KB/s.
            AddMetric("perCarSecond.fourWheelsUsed", ((vehicleFrameBytes + 4 * wheelFrameBytes) * stepsPerSecond / 1024f).ToString("F2") + " KB/s");
            AddMetric("perCarSecond.eightWheelSlotsReserved", ((vehicleFrameBytes + 8 * wheelFrameBytes) * stepsPerSecond / 1024f).ToString("F2") + " KB/s");

            // Sixty seconds of fixed steps, rounded up: at 0.02 s that is 3000 frames.
            int capacityFrames = Mathf.CeilToInt(60f / Time.fixedDeltaTime);
            // Heap growth is measured around a single construction; any other managed allocation
            // in between counts too, which is why the struct payload estimate is reported beside
            // it.
            long monoBefore = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong();
            RCCP_ReplayBuffer oneCarBuffer = new RCCP_ReplayBuffer(capacityFrames, 1, 8, 0, 64, 0f);
            long monoGrowth = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() - monoBefore;
            AddMetric("oneCar60s.monoHeapGrowth", monoGrowth + " B (capacity " + oneCarBuffer.CapacityFrames + " frames, 8 wheel slots, 0 props; struct payload " + oneCarBuffer.ApproximateBytes + " B)");
            // Divides the growth over 60 seconds into KB per second for comparison with the
            // struct-based figures above.
            AddMetric("oneCar60s.perCarSecond", (monoGrowth / 60f / 1024f).ToString("F2") + " KB/s");

            // Director figures are reported only when a buffer exists; the MB value uses 1,048,576
            // bytes per MB.
            if (director != null && director.Buffer != null)
            {
                AddMetric("director.capacityFrames", director.Buffer.CapacityFrames.ToString());
                AddMetric("director.bufferBytes", director.Buffer.ApproximateBytes + " B (" + (director.Buffer.ApproximateBytes / 1048576f).ToString("F2") + " MB)");
            }
        }
    }
}
