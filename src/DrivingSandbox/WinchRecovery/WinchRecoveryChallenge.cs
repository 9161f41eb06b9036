/*
 * Referees a winch recovery in which a truck-mounted winch must pull a separate load Rigidbody
 * forward across a marker Transform. Initialize validates the references, finds the truck's RCCP
 * car controller and records the truck and load start poses; it runs from Awake and again from
 * Configure, leaving the component disabled when setup fails. FixedUpdate records peak cable
 * tension while the load is hooked and raises onRecovered when the load's forward travel reaches
 * the distance to the line. Retry resets the winch, restores both start poses and clears progress,
 * and an optional handbrake holds the truck until throttle is applied.
 */
using UnityEngine;
using UnityEngine.Events;

namespace QualeVo.DrivingSandbox.WinchRecovery
{
    /// <summary>
    /// Supplies the recovery rig, records pull progress, and restores it for a retry.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Winch Recovery/Winch Recovery Challenge")]
    public sealed class WinchRecoveryChallenge : MonoBehaviour
    {
        [Header("Recovery")]
        [SerializeField, Tooltip("The Winch Recovery Equipment on the recovery truck in the scene.")]
        private WinchRecoveryEquipment equipment;
        [SerializeField, Tooltip("The separate, non-kinematic Rigidbody that the winch pulls, for example the Training Sled.")]
        private Rigidbody load;
        /// <summary>
        /// Its forward axis defines both the goal distance and the direction in which load travel
        /// is measured.
        /// </summary>
        [SerializeField, Tooltip("A Transform between the load and the truck. Its blue (Z) axis points toward the truck. The load must cross it in that direction.")]
        private Transform recoveryLine;
        [Header("Options")]
        [SerializeField, Tooltip("Applies the handbrake at the start and after Retry. Press the throttle to release it until the next Retry.")]
        private bool parkUntilThrottle;
        [Header("Events")]
        [SerializeField, Tooltip("Invoked once when the winch pulls the load across the line.")]
        private UnityEvent onRecovered = new UnityEvent();

        /// <summary>
        /// Set as a side effect of FindSetupProblem and cleared at the start of every Initialize.
        /// </summary>
        private RCCP_CarController vehicle;
        private Vector3 truckStart;
        private Quaternion truckRotation;
        private Vector3 loadStart;
        private Quaternion loadRotation;
        /// <summary>
        /// True while the truck's handbrake input is forced on; throttle clears it until the next
        /// Retry or setup.
        /// </summary>
        private bool startingHandbrake;

        /// <summary>True when the challenge resolved the recovery rig and can retry it.</summary>
        public bool IsReady { get; private set; }
        /// <summary>The recovery equipment used by the challenge.</summary>
        public WinchRecoveryEquipment Equipment => equipment;
        /// <summary>The non-kinematic load Rigidbody the winch can pull.</summary>
        public Rigidbody Load => load;
        /// <summary>Invoked once when the winch pulls the load across the recovery line.</summary>
        public UnityEvent OnRecovered => onRecovered;
        /// <summary>True after the load has been pulled across the line until Retry.</summary>
        public bool IsComplete { get; private set; }
        /// <summary>True when the configured load is attached to the winch.</summary>
        public bool IsHooked => equipment && load && equipment.AttachedLoad == load;
        /// <summary>Current rigged line length in meters, or zero without equipment.</summary>
        public float CableMeters => equipment ? equipment.WinchLength : 0f;
        /// <summary>Read-only readout from the winch; this value is not simulated by the challenge.</summary>
        public float CableTension => equipment ? equipment.WinchTension : 0f;
        /// <summary>Maximum readout copied from Winch Tension during the current attempt.</summary>
        public float PeakTension { get; private set; }
        /// <summary>Forward travel of the load from the recovery line to the truck, in meters.</summary>
        public float GoalMeters => recoveryLine
            ? Mathf.Max(0f, Vector3.Dot(recoveryLine.position - loadStart, recoveryLine.forward))
            : 0f;
        /// <summary>Forward travel of the load since its setup pose, without counting sideways motion.</summary>
        public float LoadTravelMeters => load && recoveryLine
            ? Mathf.Max(0f, Vector3.Dot(load.position - loadStart, recoveryLine.forward))
            : 0f;

        private void Awake()
        {
            // A failed setup disables the component, which stops FixedUpdate and LateUpdate;
            // Configure can enable it again.
            if (!Initialize()) enabled = false;
        }

        /// <summary>Assign runtime equipment and load references and set the challenge up again.</summary>
        public void Configure(WinchRecoveryEquipment recoveryEquipment, Rigidbody recoveryLoad)
        {
            // Releases the old load only if it is hooked to the old winch, before the references
            // are replaced.
            if (equipment && load && equipment.AttachedLoad == load)
                equipment.DetachLoad();

            equipment = recoveryEquipment;
            load = recoveryLoad;
            enabled = Initialize();
        }

        private bool Initialize()
        {
            IsComplete = false;
            PeakTension = 0f;
            vehicle = null;
            // Must run before the poses are read, because it assigns vehicle; a non-null problem
            // means a needed reference is missing.
            string problem = FindSetupProblem();

            if (problem == null)
            {
                truckStart = vehicle.transform.position;
                truckRotation = vehicle.transform.rotation;
                loadStart = load.position;
                loadRotation = load.rotation;
                if (GoalMeters <= 0f)
                    problem = $"Winch Recovery Challenge on '{name}': the Load is not behind the Recovery Line. Place the line between the load and the truck. " +
                              "Turn it so that its blue (Z) axis points toward the truck.";
            }

            IsReady = problem == null;
            // The handbrake is armed only when setup succeeded.
            startingHandbrake = IsReady && parkUntilThrottle;
            if (!IsReady) Debug.LogWarning(problem, this);
            return IsReady;
        }

        private string FindSetupProblem()
        {
            string prefix = $"Winch Recovery Challenge on '{name}':";
            if (!equipment)
                return $"{prefix} Equipment is not assigned. Drag the Recovery Truck 6x6 from the Hierarchy.";
            if (!equipment.gameObject.scene.IsValid())
                return $"{prefix} Equipment refers to a prefab asset. Drag the truck from the Hierarchy.";
            if (!equipment.TryGetComponent(out vehicle))
                return $"{prefix} Equipment has no RCCP Car Controller. Use the Recovery Truck 6x6 prefab.";
            if (!equipment.IsReady)
                return $"{prefix} Equipment is not ready. Fix the Winch Recovery Equipment warning on '{equipment.name}', or use the Recovery Truck 6x6 prefab.";
            if (!load)
                return $"{prefix} Load is not assigned. Drag the Training Sled from the Hierarchy.";
            if (!load.gameObject.scene.IsValid())
                return $"{prefix} Load refers to a prefab asset. Drag the load from the Hierarchy.";
            if (load.isKinematic)
                return $"{prefix} Load is kinematic, so the winch cannot hook it. Clear Is Kinematic on the load's Rigidbody.";
            if (!recoveryLine)
                return $"{prefix} Recovery Line is not assigned. Assign a Transform between the load and the truck.";
            return null;
        }

        private void Start()
        {
            // At start the handbrake is applied without the throttle check, so it is set before
            // any release can happen.
            ApplyStartingHandbrake(false);
        }

        private void LateUpdate()
        {
            // LateUpdate reapplies it each frame and releases it once throttle input is positive.
            ApplyStartingHandbrake(true);
        }

        private void ApplyStartingHandbrake(bool allowRelease)
        {
            // Also skipped while an RCCP replay is active.
            if (!startingHandbrake || !vehicle || !vehicle.Inputs || RCCP.IsReplayActive) return;

            if (allowRelease && vehicle.Inputs.throttleInput > 0f)
            {
                startingHandbrake = false;
                return;
            }

            vehicle.Inputs.handbrakeInput = 1f;
        }

        private void FixedUpdate()
        {
            // Progress is tracked only while the configured load is hooked and no replay runs;
            // once complete, nothing updates until Retry, so onRecovered fires once per attempt.
            if (IsComplete || !IsHooked || RCCP.IsReplayActive) return;

            PeakTension = Mathf.Max(PeakTension, CableTension);
            // Travel is projected on the line's forward axis, so sideways drift does not count
            // toward the goal.
            if (GoalMeters <= 0f || LoadTravelMeters < GoalMeters) return;

            IsComplete = true;
            onRecovered.Invoke();
        }

        /// <summary>Restore the truck, load, hook state, and peak readout to their setup pose.</summary>
        public void Retry()
        {
            // Ignored during a replay or when setup has not succeeded.
            if (RCCP.IsReplayActive || !IsReady || !vehicle || !load || !equipment) return;
            // Equipment can become unready after setup; the challenge then switches itself off
            // until Configure succeeds again.
            if (!equipment.IsReady)
            {
                IsReady = false;
                enabled = false;
                Debug.LogWarning($"Winch Recovery Challenge on '{name}': Equipment is not ready, so Retry is ignored. Fix the Winch Recovery Equipment rig fields on '{equipment.name}', or use the Recovery Truck 6x6 prefab.", this);
                return;
            }

            // The winch is reset before the truck is moved, and the load's pose and both
            // velocities are overwritten directly on its Rigidbody.
            equipment.ResetForRetry();
            RCCP.Transport(vehicle, truckStart, truckRotation, true);
            load.position = loadStart;
            load.rotation = loadRotation;
            load.linearVelocity = Vector3.zero;
            load.angularVelocity = Vector3.zero;
            IsComplete = false;
            PeakTension = 0f;

            // Re-arms the handbrake from the option and applies it at once, without the throttle
            // release check.
            startingHandbrake = parkUntilThrottle;
            ApplyStartingHandbrake(false);
        }

        private void OnDrawGizmosSelected()
        {
            if (!recoveryLine) return;

            // Draws the line as an 8 m crossbar with a 2 m arrow along forward, showing the
            // direction the load must cross.
            Gizmos.color = new Color(0.45f, 0.85f, 0.80f);
            Vector3 origin = recoveryLine.position;
            Vector3 width = recoveryLine.right * 4f;
            Vector3 tip = origin + recoveryLine.forward * 2f;
            Gizmos.DrawLine(origin - width, origin + width);
            Gizmos.DrawLine(origin, tip);
            Gizmos.DrawLine(tip, tip - recoveryLine.forward * 0.5f + recoveryLine.right * 0.3f);
            Gizmos.DrawLine(tip, tip - recoveryLine.forward * 0.5f - recoveryLine.right * 0.3f);
        }
    }
}
