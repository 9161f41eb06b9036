using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// One axle: its left and right wheel, whether it steers, brakes or is driven, and its anti-roll bar. Each physics
    /// step the vehicle has it set its wheels' steer angle and brake torque from the steer, brake and handbrake inputs.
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

        [Tooltip("Steer angle in degrees at full steer, at a standstill.")]
        [Range(0f, 60f)]
        public float maxSteerAngle = 35f;

        [Tooltip("Share of maxSteerAngle left at highSpeedSteerSpeed and above, so a key press does not throw the car sideways at speed.")]
        [Range(0.05f, 1f)]
        public float highSpeedSteerAngle = 0.4f;

        [Tooltip("Speed in km/h from which the steer angle is at its high-speed share.")]
        [Min(1f)]
        public float highSpeedSteerSpeed = 120f;

        [Tooltip("The brake pedal brakes the wheels of this axle.")]
        public bool isBrake = true;

        [Tooltip("Brake torque in N m on each wheel at full brake.")]
        [Min(0f)]
        public float maxBrakeTorque = 2000f;

        [Tooltip("The handbrake brakes the wheels of this axle.")]
        public bool isHandbrake = false;

        [Tooltip("Brake torque in N m on each wheel at full handbrake; enough to lock the wheels.")]
        [Min(0f)]
        public float maxHandbrakeTorque = 5000f;

        public override void OnEnable()
        {
            base.OnEnable();

            if (leftWheelCollider)
                leftWheelCollider.connectedAxle = this;

            if (rightWheelCollider)
                rightWheelCollider.connectedAxle = this;
        }

        /// <summary>
        /// Sets this step's steer angle and brake torque of the axle's wheels.
        /// </summary>
        internal void Step(float steer, float brake, float handbrake, float speedKmh)
        {
            float angle = isSteer ? steer * maxSteerAngle * Mathf.Lerp(1f, highSpeedSteerAngle, Mathf.Abs(speedKmh) / highSpeedSteerSpeed) : 0f;
            float torque = (isBrake ? brake * maxBrakeTorque : 0f) + (isHandbrake ? handbrake * maxHandbrakeTorque : 0f);

            Set(leftWheelCollider);
            Set(rightWheelCollider);

            // Drive comes after, from the differential.
            void Set(RCCP_WheelCollider wheel)
            {
                if (!wheel)
                    return;

                // A bent wheel's toe error and a flat tire's drag come on top.
                wheel.solverSteerDeg = angle + wheel.damageSteerBias;
                wheel.solverBrake = torque + wheel.TakeAddedBrakeTorque();
                wheel.solverDrive = 0f;
            }
        }
    }
}
