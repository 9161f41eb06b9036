using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Air on the body: drag against the motion and downforce with the square of the forward speed. It also recomputes
    /// the body's inertia when parts come off.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_AeroDynamics : RCCP_Component
    {
        [Tooltip("Drag in N per (m/s)²: half the air density times the drag coefficient times the frontal area.")]
        [Min(0f)]
        public float airResistance = 0.4f;

        [Tooltip("Downforce in N per (m/s)² of forward speed.")]
        [Min(0f)]
        public float downForce = 0.5f;

        /// <summary>
        /// Pushes the air's forces on the body for this step.
        /// </summary>
        internal void Step()
        {
            Rigidbody rigid = CarController.Rigid;
            Vector3 velocity = rigid.linearVelocity;
            float forward = Vector3.Dot(velocity, transform.forward);
            rigid.AddForce(-velocity * velocity.magnitude * airResistance);
            rigid.AddForce(-CarController.transform.up * forward * forward * downForce);
        }

        /// <summary>
        /// Computes the body's inertia again from its colliders, after its mass moved (a part came off).
        /// </summary>
        public void RecomputeInertia()
        {
            CarController.Rigid.ResetInertiaTensor();
        }
    }
}
