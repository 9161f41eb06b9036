using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// One axle: its left and right wheel, whether it steers or is driven, and its anti-roll bar.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_Axle : RCCP_Component
    {
        [Tooltip("The wheel on the left side of this axle. The wheel solver takes the left wheel before the right one.")]
        public RCCP_WheelCollider leftWheelCollider;

        [Tooltip("The wheel on the right side of this axle.")]
        public RCCP_WheelCollider rightWheelCollider;

        [Tooltip("The wheels of this axle steer.")]
        public bool isSteer = false;

        [Tooltip("The drivetrain drives the wheels of this axle.")]
        public bool isPower = false;

        [Tooltip("Anti-roll bar force in N over the full suspension travel. It moves load from the less compressed to the more compressed wheel. 0 disables the bar.")]
        [Min(0f)]
        public float antirollForce = 2000f;

        public override void OnEnable()
        {
            base.OnEnable();

            if (leftWheelCollider)
                leftWheelCollider.connectedAxle = this;

            if (rightWheelCollider)
                rightWheelCollider.connectedAxle = this;
        }
    }
}
