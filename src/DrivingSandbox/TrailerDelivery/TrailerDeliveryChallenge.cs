/*
 * Checks that one specific trailer is hitched to a tow vehicle and parked inside a box-shaped bay,
 * facing a target direction and nearly stopped. StartDelivery resets the challenge, validates
 * every reference and starts the DeliveryRun only if all checks pass. Each FixedUpdate then
 * measures four conditions (hitch, footprint, heading and speed). It passes them with the step
 * time and hold duration to DeliveryRun.Step, which decides progress and reports success.
 * FootprintInside and HeadingError keep the latest measurements for display.
 */
using UnityEngine;
using UnityEngine.Events;

namespace QualeVo.DrivingSandbox.TrailerDelivery
{
    /// <summary>
    /// Reverse-parks one RCCP trailer in a rectangular bay.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Driving Sandbox/Trailer Delivery/Trailer Delivery Challenge")]
    public sealed class TrailerDeliveryChallenge : MonoBehaviour
    {
        [Header("Vehicles")]
        [SerializeField]
        [Tooltip("RCCP vehicle with the Trailer module. Its RCCP_TrailerAttacher must sit under RCCP_OtherAddons.")]
        private RCCP_CarController towVehicle;

        [SerializeField]
        [Tooltip("The exact trailer to deliver.")]
        private RCCP_TrailerController trailer;

        [SerializeField]
        [Tooltip("Box collider on the trailer or one of its children. Only its size, center and transform are read.")]
        private BoxCollider trailerBounds;

        [Header("Parking Bay")]
        [SerializeField]
        [Tooltip("Trigger box that defines the parking volume.")]
        private BoxCollider bay;

        [SerializeField]
        [Tooltip("Forward direction the trailer must face when parked.")]
        private Transform targetPose;

        [Header("Rules")]
        [SerializeField]
        [Range(0f, 180f)]
        [Tooltip("Maximum heading error in degrees.")]
        private float maximumAngle = 10f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Maximum planar speed of either vehicle in kilometres per hour.")]
        private float maximumSpeedKph = 1f;

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Seconds the parking conditions must remain valid.")]
        private float holdDuration = 1f;

        [SerializeField]
        [Tooltip("Start a delivery when the scene starts.")]
        private bool startOnPlay;

        [Header("Events")]
        [SerializeField]
        [Tooltip("Called once after a delivery succeeds.")]
        private UnityEvent onDelivered = new UnityEvent();

        /// <summary>
        /// Owns the state, instruction and hold timer; this component only feeds it measurements.
        /// </summary>
        private readonly DeliveryRun run = new DeliveryRun();
        /// <summary>
        /// Assigned only by IsSetupValid's component lookup on the trailer. FixedUpdate reads it
        /// for the trailer's speed.
        /// </summary>
        private Rigidbody trailerBody;

        /// <summary>Assigned tow vehicle.</summary>
        public RCCP_CarController TowVehicle
        {
            get { return towVehicle; }
            set
            {
                towVehicle = value;
                // Any reference change calls ResetDelivery and discards progress. Only
                // StartDelivery calls run.Start.
                ResetDelivery();
            }
        }

        /// <summary>Assigned trailer.</summary>
        public RCCP_TrailerController Trailer
        {
            get { return trailer; }
            set
            {
                trailer = value;
                ResetDelivery();
            }
        }

        /// <summary>Trailer body bounds.</summary>
        public BoxCollider TrailerBounds
        {
            get { return trailerBounds; }
            set
            {
                trailerBounds = value;
                ResetDelivery();
            }
        }

        /// <summary>Parking bay.</summary>
        public BoxCollider Bay { get { return bay; } }

        /// <summary>Current challenge state.</summary>
        public DeliveryState State { get { return run.State; } }

        /// <summary>Player-facing task instruction.</summary>
        public DeliveryInstruction Instruction { get { return run.Instruction; } }

        /// <summary>Seconds the current parking proof has been held.</summary>
        public float HeldSeconds { get { return run.HeldSeconds; } }

        /// <summary>Configured hold duration.</summary>
        public float HoldDuration { get { return holdDuration; } }

        /// <summary>True when all four bottom corners are inside.</summary>
        public bool FootprintInside { get; private set; }

        /// <summary>Current heading error in degrees.</summary>
        public float HeadingError { get; private set; }

        /// <summary>Success event.</summary>
        public UnityEvent OnDelivered { get { return onDelivered; } }

        private void Start()
        {
            if (startOnPlay)
            {
                // Without startOnPlay, nothing starts until StartDelivery is called from
                // elsewhere.
                StartDelivery();
            }
        }

        /// <summary>
        /// Resets the challenge and starts a delivery when the setup is valid.
        /// </summary>
        public void StartDelivery()
        {
            ResetDelivery();
            // Validation runs after the reset, so a failed setup leaves the run as Reset left it
            // and logs every problem found.
            if (IsSetupValid())
            {
                run.Start();
            }
        }

        /// <summary>
        /// Returns the challenge to its inactive state.
        /// </summary>
        public void ResetDelivery()
        {
            run.Reset();
            FootprintInside = false;
            HeadingError = 0f;
        }

        private bool IsSetupValid()
        {
            // Each group of checks runs regardless of the others, so one call logs every missing
            // reference at once. Within a group only the first problem is reported.
            bool valid = true;
            if (!towVehicle)
            {
                // Warn logs and returns false, so each failing check both reports the problem and
                // marks the setup invalid.
                valid = Warn("Tow Vehicle is not assigned. Drag the RCCP tow vehicle from the Hierarchy, or set TowVehicle in code.");
            }
            else if (!towVehicle.gameObject.scene.IsValid())
            {
                valid = Warn("Tow Vehicle refers to a prefab asset. Drag the vehicle from the Hierarchy.");
            }
            else if (!towVehicle.Rigid)
            {
                valid = Warn("Tow Vehicle has no Rigidbody. Assign an RCCP vehicle.");
            }
            else if (!towVehicle.OtherAddonsManager || !towVehicle.OtherAddonsManager.TrailAttacher)
            {
                valid = Warn("Tow Vehicle has no Trailer module under RCCP_OtherAddons, so the hitch cannot be detected. Add the Trailer module in the RCCP Car Controller Inspector (Features group), then move its trigger box to the rear bumper.");
            }
            if (!trailer)
            {
                valid = Warn("Trailer is not assigned. Add Prefabs/Pilot Trailer.prefab or your RCCP trailer to the scene, then drag it from the Hierarchy.");
            }
            else if (!trailer.gameObject.scene.IsValid())
            {
                valid = Warn("Trailer refers to a prefab asset. Drag the trailer from the Hierarchy.");
            }
            else if (!trailer.TryGetComponent(out trailerBody))
            {
                valid = Warn("Trailer has no Rigidbody. Assign an RCCP trailer.");
            }
            // Trailer Bounds must sit on the trailer or one of its children, because its corners
            // are read through its own transform.
            if (!trailerBounds)
            {
                valid = Warn("Trailer Bounds is not assigned. Assign the trailer body's Box Collider.");
            }
            else if (trailer && trailerBounds.transform != trailer.transform
                && !trailerBounds.transform.IsChildOf(trailer.transform))
            {
                valid = Warn("Trailer Bounds must belong to the assigned trailer. Assign a Box Collider on the trailer or one of its children.");
            }
            if (!bay)
            {
                valid = Warn("Bay is not assigned. Assign the Parking Bay trigger box.");
            }
            if (!targetPose)
            {
                valid = Warn("Target Pose is not assigned. Assign the Target Pose child of this object.");
            }
            return valid;
        }

        private bool Warn(string problem)
        {
            Debug.LogWarning("Trailer Delivery Challenge on '" + name + "': " + problem, this);
            return false;
        }

        private void OnDisable()
        {
            ResetDelivery();
        }

        private void FixedUpdate()
        {
            // Nothing is measured before a delivery starts or after it succeeds.
            if (run.State == DeliveryState.Idle || run.State == DeliveryState.Delivered)
            {
                return;
            }
            if (RCCP.IsReplayActive)
            {
                // A replay returns without calling ResetDelivery, unlike a missing reference
                // below.
                return;
            }
            // Any reference lost during a delivery resets it instead of letting the reads below
            // fail.
            if (!towVehicle || !towVehicle.Rigid || !trailer || !trailerBody || !trailerBounds || !bay || !targetPose)
            {
                ResetDelivery();
                return;
            }

            // Both sides must agree: the tow vehicle names this trailer, and the trailer's joint
            // is connected to the tow vehicle's Rigidbody.
            bool hitched = towVehicle.ConnectedTrailer == trailer && trailer.Joint.connectedBody == towVehicle.Rigid;
            // Short-circuits to false when unhitched, so a loose trailer's footprint is never
            // tested.
            FootprintInside = hitched && IsFootprintInsideBay();
            // The bay's up axis serves as the ground normal; heading and speed are both measured
            // in its plane.
            Vector3 normal = bay.transform.up;
            Vector3 trailerForward = Vector3.ProjectOnPlane(trailer.transform.forward, normal);
            Vector3 targetForward = Vector3.ProjectOnPlane(targetPose.forward, normal);
            // A forward vector nearly parallel to the normal (projected length 0.01 or less) gives
            // 180 degrees, which fails every maximumAngle below 180.
            HeadingError = trailerForward.sqrMagnitude > 0.0001f && targetForward.sqrMagnitude > 0.0001f
                ? Vector3.Angle(trailerForward, targetForward)
                : 180f;
            // Converts km/h to m/s, so the default 1 km/h allows about 0.278 m/s. Squared lengths
            // avoid a square root, and motion along the normal is ignored.
            float stopped = maximumSpeedKph / 3.6f;
            bool calm = Vector3.ProjectOnPlane(towVehicle.Rigid.linearVelocity, normal).sqrMagnitude <= stopped * stopped
                     && Vector3.ProjectOnPlane(trailerBody.linearVelocity, normal).sqrMagnitude <= stopped * stopped;

            // The heading test is inclusive, so 10 degrees passes with maximumAngle 10. Whether
            // and when the hold completes is decided inside Step.
            if (run.Step(hitched, FootprintInside, HeadingError <= maximumAngle, calm, Time.fixedDeltaTime, holdDuration))
            {
                onDelivered.Invoke();
            }
        }

        private bool IsFootprintInsideBay()
        {
            // Both sizes are in their colliders' local units, so the transforms below account for
            // scale.
            Vector3 trailerHalf = trailerBounds.size * 0.5f;
            Vector3 bayHalf = bay.size * 0.5f;
            // Bit 0 of corner picks the X side and bit 1 picks the Z side; Y is always the bottom
            // face. For example, corner 3 is (+X, -Y, +Z).
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 bottomCorner = trailerBounds.center + new Vector3(
                    (corner & 1) == 0 ? -trailerHalf.x : trailerHalf.x,
                    -trailerHalf.y,
                    (corner & 2) == 0 ? -trailerHalf.z : trailerHalf.z);
                // Takes the trailer-local corner to world space, then into bay-local space
                // relative to the bay's centre, so it can be compared with the half sizes.
                Vector3 inBay = bay.transform.InverseTransformPoint(trailerBounds.transform.TransformPoint(bottomCorner)) - bay.center;
                // All three axes count, so a bottom corner above or below the bay box fails just
                // as one beside it does.
                if (Mathf.Abs(inBay.x) > bayHalf.x || Mathf.Abs(inBay.y) > bayHalf.y || Mathf.Abs(inBay.z) > bayHalf.z)
                {
                    return false;
                }
            }
            return true;
        }

        private void OnDrawGizmosSelected()
        {
            if (bay)
            {
                Gizmos.color = new Color(1f, 0.8f, 0f);
                Gizmos.matrix = bay.transform.localToWorldMatrix;
                Gizmos.DrawWireCube(bay.center, bay.size);
                // Restored so the arrow below is drawn in world space.
                Gizmos.matrix = Matrix4x4.identity;
            }
            if (!targetPose)
            {
                return;
            }
            // Without a bay, the target's own up axis is used as the plane normal.
            Vector3 normal = bay ? bay.transform.up : targetPose.up;
            Vector3 arrow = Vector3.ProjectOnPlane(targetPose.forward, normal);
            if (arrow.sqrMagnitude < 0.0001f)
            {
                return;
            }
            Vector3 origin = bay ? bay.transform.TransformPoint(bay.center) : targetPose.position;
            Vector3 tip = origin + arrow.normalized * 2.5f;
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(origin, tip);
            // Two 0.8-long barbs rotated ±150° about the normal form the arrowhead at the tip of
            // the 2.5-long shaft.
            Gizmos.DrawLine(tip, tip + (Quaternion.AngleAxis(150f, normal) * arrow.normalized) * 0.8f);
            Gizmos.DrawLine(tip, tip + (Quaternion.AngleAxis(-150f, normal) * arrow.normalized) * 0.8f);
        }
    }
}
