/*
 * Lets an RCCP detachable panel swing open on its ConfigurableJoint and relocks it once it rests
 * closed again. Start checks the joint setup, records the closed relative rotation, drive and
 * target, and derives the open angle from the joint's X limits. The first open request unlocks
 * angular X, installs a spring drive and pauses an active tilt ParentConstraint; later requests
 * only change the target rotation. FixedUpdate restores the recorded lock, drive and constraint
 * once the panel is back within half a degree and nearly still.
 */
using UnityEngine;
using UnityEngine.Animations;

namespace QualeVo.DrivingSandbox.VehicleInspection
{
    /// <summary>
    /// Opens a detachable RCCP part on its joint hinge and restores its lock once it is closed.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Vehicle Inspection/Vehicle Inspection Hinge")]
    public sealed class VehicleInspectionHinge : MonoBehaviour
    {
        /// <summary>
        /// Components found on this object in Start; they stay unset or unused when its checks
        /// fail.
        /// </summary>
        private RCCP_DetachablePart part;
        private ConfigurableJoint joint;
        private Rigidbody body;
        private Rigidbody connectedBody;
        private ParentConstraint tiltConstraint;
        private bool restoreTiltConstraint;

        [Header("Opening")]
        [SerializeField, Range(0.1f, 1f), Tooltip("Fraction of the hinge travel to use when opening the panel.")]
        private float openingFraction = 0.8f;

        private bool ready;
        /// <summary>
        /// latched tracks the joint's original locked state, separately from IsOpenRequested,
        /// because a close request keeps the joint unlocked until the panel settles.
        /// </summary>
        private bool latched;
        private float signedOpenAngle;
        private Quaternion closedRelativeRotation;
        private Quaternion closedTarget;
        private JointDrive closedDrive;
        private RotationDriveMode closedDriveMode;

        /// <summary>Positive angle requested by the open drive.</summary>
        public float OpenAngle => Mathf.Abs(signedOpenAngle);
        /// <summary>Current angle away from the captured closed orientation.</summary>
        public float CurrentAngle => ready && connectedBody ? Quaternion.Angle(closedRelativeRotation, RelativeRotation()) : 0f;
        /// <summary>True while the hinge is commanded to its open target.</summary>
        public bool IsOpenRequested { get; private set; }
        /// <summary>
        /// Requires a successful Start and a part that is enabled, not broken and with strength
        /// above its loose point.
        /// </summary>
        private bool CanOperate => ready && isActiveAndEnabled && joint && connectedBody && part
            && part.isActiveAndEnabled && !part.Broken && part.strength > part.loosePoint;

        private void Start()
        {
            if (!TryGetComponent(out part) || !TryGetComponent(out joint) || !TryGetComponent(out body))
            {
                Debug.LogWarning($"Vehicle Inspection Hinge on '{name}': the object needs an RCCP_DetachablePart, a ConfigurableJoint and a Rigidbody. Add the hinge to an RCCP door, hood or trunk part that has its joint, or remove the hinge.", this);
                return;
            }

            connectedBody = joint.connectedBody;
            float negative = joint.lowAngularXLimit.limit;
            float positive = joint.highAngularXLimit.limit;
            // Keeps the sign of whichever limit is larger in magnitude, e.g. -70 and 10 give -70,
            // so the panel opens toward its wider side.
            float swingLimit = Mathf.Abs(negative) > Mathf.Abs(positive) ? negative : positive;
            if (!connectedBody || body.isKinematic || joint.configuredInWorldSpace
                || joint.angularXMotion != ConfigurableJointMotion.Locked
                || joint.angularYMotion != ConfigurableJointMotion.Locked
                || joint.angularZMotion != ConfigurableJointMotion.Locked
                || negative > 0f || positive < 0f || Mathf.Approximately(swingLimit, 0f))
            {
                Debug.LogWarning($"Vehicle Inspection Hinge on '{name}': the Configurable Joint needs a Connected Body, local joint space, locked angular X, Y and Z motions at start (enable Lock At Start on the detachable part), angular X limits that include zero, and a non-kinematic Rigidbody.", this);
                return;
            }

            TryGetComponent(out tiltConstraint);
            // Captured while the joint is still locked, so it serves as the closed reference for
            // CurrentAngle and the relock test.
            closedRelativeRotation = RelativeRotation();
            closedTarget = joint.targetRotation;
            closedDrive = joint.angularXDrive;
            closedDriveMode = joint.rotationDriveMode;
            // Example: swing -70 with fraction 0.8 opens to -56 degrees about the joint's X axis.
            signedOpenAngle = swingLimit * openingFraction;
            latched = true;
            ready = true;
        }

        /// <summary>Toggle the panel between closed and open.</summary>
        public void Toggle() => SetOpen(!IsOpenRequested);
        /// <summary>Open the panel.</summary>
        public void Open() => SetOpen(true);
        /// <summary>Close the panel.</summary>
        public void Close() => SetOpen(false);

        private void SetOpen(bool open)
        {
            if (!CanOperate || open == IsOpenRequested) return;

            IsOpenRequested = open;
            // Unlocking happens only from the latched state; an open request before the panel has
            // relocked just retargets the drive.
            if (open && latched)
            {
                restoreTiltConstraint = tiltConstraint && tiltConstraint.constraintActive;
                if (restoreTiltConstraint) tiltConstraint.constraintActive = false;
                joint.rotationDriveMode = RotationDriveMode.XYAndZ;
                // Fixed spring, damper and force values; the part's own drive is kept in
                // closedDrive and restored on relock.
                joint.angularXDrive = new JointDrive { positionSpring = 8000f, positionDamper = 650f, maximumForce = 20000f };
                joint.angularXMotion = ConfigurableJointMotion.Limited;
                RefreshPartColliders();
                latched = false;
            }
            // The open rotation is applied on top of the captured closed target.
            joint.targetRotation = open ? Quaternion.AngleAxis(signedOpenAngle, Vector3.right) * closedTarget : closedTarget;
        }

        private void FixedUpdate()
        {
            // Relocks only after a close request, with the hinge within 0.5 degrees of closed.
            if (latched || IsOpenRequested || !CanOperate || CurrentAngle > 0.5f) return;

            Vector3 relativeVelocity = body.angularVelocity - connectedBody.angularVelocity;
            // 0.04 is a squared limit, so the relative spin must be below 0.2 rad/s.
            if (relativeVelocity.sqrMagnitude > 0.04f) return;

            // Once it has settled closed, restore the original lock.
            joint.angularXMotion = ConfigurableJointMotion.Locked;
            joint.angularXDrive = closedDrive;
            joint.rotationDriveMode = closedDriveMode;
            if (restoreTiltConstraint && tiltConstraint) tiltConstraint.constraintActive = true;
            RefreshPartColliders();
            latched = true;
        }

        private Quaternion RelativeRotation() => Quaternion.Inverse(connectedBody.rotation) * body.rotation;

        private void RefreshPartColliders()
        {
            // Toggling enabled re-runs the part's own disable and enable handling after the joint
            // motion changed.
            part.enabled = false;
            part.enabled = true;
        }
    }
}
