using UnityEngine;
using UnityEngine.Events;

namespace QualeVo.DrivingSandbox.DragRacing
{
    /// <summary>Controls one vehicle's staging, countdown and lane timing.</summary>
    [DefaultExecutionOrder(-6), DisallowMultipleComponent, AddComponentMenu("ValvoLor Games/Driving Sandbox/Drag Racing/Drag Race Challenge")]
    public sealed class DragRaceChallenge : MonoBehaviour
    {
        [Header("Vehicle and Lane A"), SerializeField, Tooltip("Vehicle that stages and runs the lane. Drag it from the Hierarchy, or set the Vehicle property in code.")]
        private RCCP_CarController vehicle;
        [SerializeField, Tooltip("Start plane at the front of the lane A staging box. Point its blue Z axis toward the finish.")]
        private Transform startLine;
        [SerializeField, Tooltip("Optional spawn used by Retry. Without one, Retry uses the assigned vehicle's starting pose.")]
        private Transform retrySpawn;
        [Header("Rules"), SerializeField, Min(1f), Tooltip("Distance from the start plane to the finish plane, in meters.")]
        private float laneLength = 400f;
        [SerializeField, Min(.25f), Tooltip("Maximum lateral distance from the lane center, in meters.")]
        private float laneHalfWidth = 2.5f;
        [SerializeField, Min(.25f), Tooltip("Length of the staging box behind the start, in meters.")]
        private float stagingDepth = 1.2f;
        [SerializeField, Min(.1f), Tooltip("Time from staging to green, in seconds.")]
        private float countdownSeconds = 3.0f;
        [Header("Lane B (optional)"), SerializeField, Tooltip("Optional start plane for lane B. Assign its Retry Spawn to enable lane switching.")]
        private Transform secondStartLine;
        [SerializeField, Tooltip("Starting pose inside the lane B staging box. Required for lane B.")]
        private Transform secondRetrySpawn;
        [Header("Events"), SerializeField, Tooltip("Invoked once when the assigned vehicle finishes the run.")]
        private UnityEvent onRaceFinished = new UnityEvent();

        private const string NoVehicle = "Vehicle is not assigned. Drag the RCCP vehicle from the Hierarchy, or set the Vehicle property after you spawn it.";
        private const string PrefabVehicle = "Vehicle refers to a prefab asset. Drag the vehicle from the Hierarchy.";
        private const string NoStartLine = "Start Line is not assigned. Assign the Transform at the front of the lane A staging box, with its blue Z axis toward the finish.";

        /// <summary>Vehicle that stages and runs the lane. Assign from the Hierarchy; setting this also resets the run.</summary>
        public RCCP_CarController Vehicle
        {
            get => vehicle;
            set
            {
                // Assigning the same vehicle again is a no-op, so the run in progress and the
                // captured gearbox and assist settings stay untouched.
                if (vehicle == value) return;
                // The old vehicle must get its own gearbox and assist settings back before the
                // reference is replaced, or they would be restored onto the new one.
                ReleaseVehicleRules();
                vehicle = value;
                // A new vehicle always starts in lane A, so its current pose becomes the lane A
                // fallback spawn.
                activeLane = 0;
                RememberSpawn();
                ResetRun();
            }
        }
        /// <summary>Current state of the run.</summary>
        public DragRaceState State { get => run?.State ?? DragRaceState.Staging; }
        /// <summary>Reaction time after green, in seconds.</summary>
        public float ReactionSeconds { get => (float)(run?.ReactionSeconds ?? 0); }
        /// <summary>Run time from the start line, in seconds.</summary>
        public float ElapsedSeconds { get => (float)(run?.ElapsedSeconds ?? 0); }
        /// <summary>Vehicle body speed at the finish line, in km/h.</summary>
        public float FinishSpeedKph { get => (float)(run?.FinishSpeedKph ?? 0); }
        /// <summary>Seconds remaining until green.</summary>
        public float CountdownRemaining { get => (float)(run?.CountdownRemaining ?? 0); }
        /// <summary>Countdown length, in seconds. Read by the lights; configured under 'Rules'.</summary>
        public float CountdownSeconds => countdownSeconds;
        /// <summary>Lane distance, in meters. Read by the HUD; configured under 'Rules'.</summary>
        public float LaneLength => laneLength;
        /// <summary>Distance traveled since the start line, in meters.</summary>
        public float DistanceMeters { get; private set; }
        /// <summary>Race completion from 0 (staging box) to 1 (finish line).</summary>
        public float Progress01 => DistanceMeters / Mathf.Max(1f, laneLength);
        /// <summary>True when lane B has its own start line and retry spawn.</summary>
        public bool HasSecondLane => secondStartLine && secondRetrySpawn;
        /// <summary>0 for lane A or 1 for lane B.</summary>
        public int ActiveLane => activeLane == 1 && HasSecondLane ? 1 : 0;
        /// <summary>True when the lane can be changed. This retries the staged vehicle, so it is not allowed while rolling or replaying.</summary>
        public bool CanSwitchLane => HasSecondLane && startLine && HasSceneVehicle && State != DragRaceState.Racing && !RCCP.IsReplayActive;
        /// <summary>True until the driver has armed the lane.</summary>
        public bool IsWaitingForDriver => !lightsArmed;
        /// <summary>Called once when the run reaches the finish line.</summary>
        public UnityEvent OnRaceFinished { get => onRaceFinished; }
        /// <summary>True when the vehicle and lane A start line are assigned.</summary>
        public bool IsConfigured => SetupProblem == null;
        /// <summary>
        /// A prefab asset has no valid scene, so this is false for a vehicle dragged from the
        /// Project window instead of the Hierarchy.
        /// </summary>
        private bool HasSceneVehicle => vehicle && vehicle.gameObject.scene.IsValid();
        private string SetupProblem
        {
            get
            {
                if (!vehicle) return NoVehicle;
                if (!vehicle.gameObject.scene.IsValid()) return PrefabVehicle;
                if (!startLine) return NoStartLine;
                return null;
            }
        }
        private DragRaceRun run;
        private Vector3 initialPosition;
        private Quaternion initialRotation;
        private Vector3 previousPosition;
        private bool hasPreviousPosition;
        private int activeLane;
        private string loggedProblem;
        private bool lightsArmed;
        private RCCP_Gearbox raceGearbox;
        private RCCP_Stability raceStability;
        private (RCCP_Gearbox.TransmissionType type, bool neutral, bool reverse) originalGearbox;
        private (bool abs, bool esp, bool tcs) originalAssists;
        private bool holdingNeutral;

        private void OnEnable()
        {
            // The pose is remembered only in lane A, so re-enabling while in lane B does not
            // overwrite the lane A fallback with a lane B position.
            if (ActiveLane == 0) RememberSpawn();
            ResetRun();
            bool hasLaneStart = secondStartLine != null;
            bool hasLaneSpawn = secondRetrySpawn != null;
            // One of the two lane B fields alone leaves HasSecondLane false, so lane B stays
            // silently unavailable; this warning points at the half-set pair.
            if (hasLaneStart != hasLaneSpawn) Debug.LogWarning($"Drag Race Challenge on '{name}': Lane B needs both Second Start Line and Second Retry Spawn. Assign both, or clear both for one lane.", this);
        }
        private void OnDisable() => ReleaseVehicleRules();
        /// <summary>Clears the run and waits for the driver to arm the tree again.</summary>
        public void ResetRun()
        {
            SetNeutralHold(false);
            // The clamps repeat the inspector Min limits, because fields set from code bypass
            // them.
            run = new DragRaceRun(Mathf.Max(1f, laneLength), Mathf.Max(.25f, laneHalfWidth), Mathf.Max(.25f, stagingDepth), Mathf.Max(.1f, countdownSeconds));
            DistanceMeters = 0f;
            hasPreviousPosition = false;
            lightsArmed = false;
        }

        /// <summary>
        /// Changes lanes and resets the staged vehicle. Lane 0 is lane A and lane 1 is lane B.
        /// </summary>
        public bool SelectLane(int lane)
        {
            // Lane indexes outside 0..1, or lane B without both of its transforms, are rejected
            // before any state changes.
            if (lane < 0 || lane > 1 || (lane == 1 && !HasSecondLane)) return false;
            // Selecting the current lane reports success without retrying, so a staged run is not
            // thrown away.
            if (lane == ActiveLane) return true;
            if (!CanSwitchLane) return false;
            activeLane = lane;
            Retry();
            return true;
        }
        /// <summary>Moves the staged vehicle to the other lane and retries there. No effect when no second lane is assigned.</summary>
        public void SwitchLane() => SelectLane(ActiveLane == 0 ? 1 : 0);
        /// <summary>Moves the staged vehicle back to its retry spawn and resets the run for a new attempt.</summary>
        public void Retry()
        {
            if (RCCP.IsReplayActive) return;
            if (HasSceneVehicle)
            {
                // Lane B always needs its own spawn; only lane A may fall back to the remembered
                // starting pose.
                Transform spawn = ActiveLane == 1 ? secondRetrySpawn : retrySpawn;
                Vector3 position = spawn ? spawn.position : initialPosition;
                Quaternion rotation = spawn ? spawn.rotation : initialRotation;
                RCCP.Transport(vehicle, position, rotation, true);
                // If a Retry lands outside the neutral hold, the gearbox is reloaded back into a
                // forward gear, which undoes a neutral forced by an earlier countdown.
                if (raceGearbox && !holdingNeutral) SetLaunchGear(false);
            }
            ResetRun();
        }
        private void RememberSpawn()
        {
            if (vehicle) vehicle.transform.GetPositionAndRotation(out initialPosition, out initialRotation);
        }

        private void FixedUpdate()
        {
            string problem = SetupProblem;
            // Logging only when the problem text changes keeps a persistent setup error from
            // warning on every physics step.
            if (problem != loggedProblem)
            {
                loggedProblem = problem;
                if (problem != null) Debug.LogWarning($"Drag Race Challenge on '{name}': {problem}", this);
            }
            if (problem != null) return;
            Transform lane = ActiveLane == 1 ? secondStartLine : startLine;
            // SetupProblem already checks the vehicle and lane A, but lane B's start line and the
            // vehicle's Rigidbody may still be missing.
            if (!vehicle || !lane || !vehicle.Rigid || run == null) return;
            Vector3 position = vehicle.Rigid.position;
            // Replay scrubbing writes the car's position directly: that must neither stage nor ruin a run.
            if (RCCP.IsReplayActive)
            {
                hasPreviousPosition = false;
                return;
            }
            // The rules are reapplied on every step because other code may change the gearbox or
            // assists between steps; the original values are captured only once per vehicle.
            ApplyVehicleRules();
            // Nothing that happened before the tree was armed may stage or ruin the run:
            // wait for a controllable vehicle with throttle or handbrake input.
            if (!lightsArmed)
            {
                // Clearing the previous position while waiting keeps movement before arming from
                // counting as a teleport on the first armed step.
                if (!vehicle.canControl || (vehicle.throttleInput_P < .1f && vehicle.handbrakeInput_P < .1f)) { hasPreviousPosition = false; return; }
                lightsArmed = true;
            }
            float speed = vehicle.Rigid.linearVelocity.magnitude;
            // A motion bigger than the vehicle could travel in one physics step means it was transported
            // while rolling, not that it moved at speed.
            if (hasPreviousPosition && Vector3.Distance(previousPosition, position) > 3f + speed * Time.fixedDeltaTime)
            {
                // For example, at 50 m/s with a 0.02 s step the limit is 3 + 1 = 4 m, so a 10 m
                // jump counts as a transport and restarts staging.
                ResetRun();
            }
            previousPosition = position;
            hasPreviousPosition = true;
            // Forward and lateral are measured in the start plane's axes, so forward is negative
            // inside the staging box and reaches laneLength at the finish.
            Vector3 local = position - lane.position;
            float forward = Vector3.Dot(local, lane.forward);
            float lateral = Vector3.Dot(local, lane.right);
            DragRaceState before = run.State;
            run.Advance(forward, lateral, speed, Time.fixedDeltaTime);
            // Neutral is held through the countdown so the car cannot creep out of the box, and it
            // stays held after a false start until Retry.
            SetNeutralHold(run.State == DragRaceState.Countdown || run.State == DragRaceState.FalseStart);
            // Distance is clamped to 0..laneLength only while racing, so it stays at the last
            // value after a false start or leaving the lane.
            if (run.State == DragRaceState.Racing) DistanceMeters = Mathf.Clamp(forward, 0f, Mathf.Max(1f, laneLength));
            // Comparing against the state before Advance fires the event once on the transition,
            // not on every step spent in Finished.
            if (before != DragRaceState.Finished && run.State == DragRaceState.Finished)
            {
                DistanceMeters = Mathf.Max(1f, laneLength);
                onRaceFinished.Invoke();
            }
        }
        private void ApplyVehicleRules()
        {
            if (!raceGearbox && vehicle.Gearbox) {
                raceGearbox = vehicle.Gearbox;
                // The gearbox settings are captured the first time it is seen, so
                // ReleaseVehicleRules can restore them after the manual override.
                originalGearbox = (raceGearbox.transmissionType, raceGearbox.forceToNGear, raceGearbox.forceToRGear);
            }
            if (raceGearbox) {
                raceGearbox.transmissionType = RCCP_Gearbox.TransmissionType.Manual;
                // Neutral is forced from holdingNeutral and reverse is always cleared, so a launch
                // cannot start in reverse.
                raceGearbox.forceToNGear     = holdingNeutral;
                raceGearbox.forceToRGear     = false;
            }
            if (!raceStability && vehicle.Stability) {
                raceStability = vehicle.Stability;
                originalAssists = (raceStability.ABS, raceStability.ESP, raceStability.TCS);
            }
            if (raceStability) {
                raceStability.ABS = false;
                raceStability.ESP = false;
                raceStability.TCS = false;
            }
        }

        private void ReleaseVehicleRules()
        {
            SetNeutralHold(false);
            if (raceGearbox) {
                raceGearbox.transmissionType = originalGearbox.type;
                raceGearbox.forceToNGear     = originalGearbox.neutral;
                raceGearbox.forceToRGear     = originalGearbox.reverse;
            }
            if (raceStability) {
                raceStability.ABS = originalAssists.abs;
                raceStability.ESP = originalAssists.esp;
                raceStability.TCS = originalAssists.tcs;
            }
            // Clearing the references makes the next ApplyVehicleRules capture fresh originals,
            // whether for this vehicle or another one.
            raceGearbox = null;
            raceStability = null;
        }

        private void SetNeutralHold(bool hold)
        {
            // The gear is changed only on a real change of the hold state, so calling this every
            // step does not reload the gearbox.
            if (holdingNeutral == hold) return;
            holdingNeutral = hold;
            // During replay the flag is still tracked, but the gearbox state is left to the
            // replay.
            if (raceGearbox && !RCCP.IsReplayActive) SetLaunchGear(hold);
        }

        private void SetLaunchGear(bool neutral)
        {
            // The gearbox is reloaded before its gear state is forced, so the chosen neutral or
            // forward gear is not overwritten by the reload.
            raceGearbox.Reload();
            raceGearbox.forceToNGear = neutral;
            raceGearbox.currentGearState.gearState = neutral ? RCCP_Gearbox.CurrentGearState.GearState.InNeutralGear : RCCP_Gearbox.CurrentGearState.GearState.InForwardGear;
        }

        private void OnDrawGizmosSelected()
        {
            DrawLaneGizmo(startLine, retrySpawn);
            DrawLaneGizmo(secondStartLine, secondRetrySpawn);
        }

        private void DrawLaneGizmo(Transform start, Transform spawn)
        {
            if (start)
            {
                float halfWidth = Mathf.Max(.25f, laneHalfWidth);
                float depth = Mathf.Max(.25f, stagingDepth);
                float length = Mathf.Max(1f, laneLength);
                Gizmos.matrix = Matrix4x4.TRS(start.position, start.rotation, Vector3.one);
                Gizmos.color = Color.yellow;
                // The staging box is drawn behind the start plane, centered at -depth/2 in the
                // start line's local Z.
                Gizmos.DrawWireCube(new Vector3(0f, 0f, -depth * .5f), new Vector3(halfWidth * 2f, 0f, depth));
                Gizmos.color = Color.white;
                Gizmos.DrawLine(new Vector3(-halfWidth, 0f, -depth), new Vector3(-halfWidth, 0f, length));
                Gizmos.DrawLine(new Vector3(halfWidth, 0f, -depth), new Vector3(halfWidth, 0f, length));
                Gizmos.color = Color.green;
                Gizmos.DrawLine(new Vector3(-halfWidth, 0f, 0f), new Vector3(halfWidth, 0f, 0f));
                Gizmos.color = Color.red;
                Gizmos.DrawLine(new Vector3(-halfWidth, 0f, length), new Vector3(halfWidth, 0f, length));
                Gizmos.matrix = Matrix4x4.identity;
            }
            if (spawn)
            {
                Gizmos.color = Color.cyan;
                Gizmos.DrawWireSphere(spawn.position, .3f);
                Gizmos.DrawLine(spawn.position, spawn.position + spawn.forward * 2f);
            }
        }
    }
}
