using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// A body part (door, hood, trunk, bumper) held on the vehicle by a ConfigurableJoint. Hits wear its strength down:
    /// below the loose point the joint lets the part swing within its authored limits, and at zero strength a
    /// detachable part breaks off and falls away. A repair puts it back through the joint values stored in Awake.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ConfigurableJoint))]
    [MovedFrom(true, "", null, null)]
    public class RCCP_DetachablePart : RCCP_Component
    {
        [Tooltip("The joint values of the part as authored, stored in Awake and written back when the part is repaired.")]
        public RCCP_Joint jointProperties = new RCCP_Joint();

        [Tooltip("If on, the joint is locked on all axes in Awake, so the part stays shut until hits loosen it. Parts opened by an inspection hinge or a boarding door need it on.")]
        public bool lockAtStart = true;

        [Tooltip("How much the part takes before it breaks off. Each hit removes a share of its impulse (see Damage per impulse). The strength at Awake is the value a repair restores.")]
        [Min(0f)]
        public float strength = 100f;

        [Tooltip("Below this strength the part hangs loose: the joint goes back to its authored motions and limits, so a door swings on its hinge.")]
        [Min(0f)]
        public float loosePoint = 35f;

        [Tooltip("If on, the part breaks off the vehicle once its strength reaches 0. If off, it only hangs loose.")]
        public bool isDetachable = true;

        [Tooltip("Strength lost per 1000 N s of hit impulse. With 4, a hit of 10000 N s (a 1350 kg car stopped from about 27 km/h) takes 40.")]
        [Min(0f)]
        public float damagePerImpulse = 4f;

        /// <summary>
        /// True once the part has broken off, until the next repair.
        /// </summary>
        public bool Broken { get; private set; }

        /// <summary>
        /// True while the part hangs loose on its joint (or has broken off).
        /// </summary>
        public bool Loose { get; private set; }

        private ConfigurableJoint joint;
        private Rigidbody body;
        private Collider[] partColliders;
        private float orgStrength;

        private void Awake()
        {
            joint = GetComponent<ConfigurableJoint>();
            body = GetComponent<Rigidbody>();
            orgStrength = strength;

            // Captured while the joint is still as authored, before the lock below changes its motions.
            jointProperties.GetProperties(joint);

            if (lockAtStart)
                RCCP_Joint.LockPart(joint);
        }

        /// <summary>
        /// Picks up the part's colliders again and keeps them from colliding with the rest of its vehicle, which
        /// they overlap while the part sits in place. Toggling the component refreshes this after a joint change.
        /// </summary>
        public override void OnEnable()
        {
            base.OnEnable();

            partColliders = GetComponentsInChildren<Collider>(true);
            IgnoreVehicle();
        }

        /// <summary>
        /// Takes a hit of the given impulse (N s): lowers the strength, loosens the part below the loose point and
        /// breaks a detachable part off at zero.
        /// </summary>
        public void OnCollision(float impulse)
        {
            if (Broken || !enabled || impulse <= 0f)
                return;

            strength = Mathf.Max(0f, strength - impulse * 0.001f * damagePerImpulse);

            if (strength <= 0f && isDetachable)
                Detach();
            else if (strength < loosePoint && !Loose)
                Loosen();
        }

        /// <summary>
        /// Gives the joint back its authored motions and limits, so the part swings on them.
        /// </summary>
        private void Loosen()
        {
            Loose = true;

            joint.angularXMotion = jointProperties.jointMotionAngularX;
            joint.angularYMotion = jointProperties.jointMotionAngularY;
            joint.angularZMotion = jointProperties.jointMotionAngularZ;
            joint.xMotion = jointProperties.jointMotionX;
            joint.yMotion = jointProperties.jointMotionY;
            joint.zMotion = jointProperties.jointMotionZ;
        }

        /// <summary>
        /// Frees the joint on every axis and lets go of the vehicle: the part keeps its velocity and falls away.
        /// </summary>
        private void Detach()
        {
            RCCP_CarController vehicle = CarController;

            Loose = true;
            Broken = true;

            RCCP_Joint.LoosePart(joint);
            joint.connectedBody = null;
            transform.SetParent(null, true);

            RCCP_Events.Event_OnRCCPPartDetached(vehicle, this);
        }

        /// <summary>
        /// Puts the part back as it was in Awake: parent, pose, joint and strength, locked again when Lock At Start
        /// is on.
        /// </summary>
        public void OnRepair()
        {
            if (!joint)
                return;

            jointProperties.SetProperties(joint);

            if (lockAtStart)
                RCCP_Joint.LockPart(joint);

            strength = orgStrength;
            Broken = false;
            Loose = false;

            if (body && !body.isKinematic)
            {
                Rigidbody vehicleBody = CarController ? CarController.Rigid : null;
                body.position = transform.position;
                body.rotation = transform.rotation;
                body.linearVelocity = vehicleBody ? vehicleBody.linearVelocity : Vector3.zero;
                body.angularVelocity = vehicleBody ? vehicleBody.angularVelocity : Vector3.zero;
            }
        }

        private void IgnoreVehicle()
        {
            RCCP_CarController vehicle = CarController;

            if (vehicle == null || partColliders == null)
                return;

            foreach (Collider vehicleCollider in vehicle.GetComponentsInChildren<Collider>(true))
            {
                foreach (Collider partCollider in partColliders)
                {
                    if (vehicleCollider && partCollider && vehicleCollider != partCollider)
                        Physics.IgnoreCollision(partCollider, vehicleCollider, true);
                }
            }
        }
    }
}
