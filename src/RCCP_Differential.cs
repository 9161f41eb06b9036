using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The final drive and the differential of the driven axle: multiplies the gearbox's torque by the final drive
    /// ratio and splits it between the axle's wheels as solver drive torque. Open splits it evenly; Limited moves up to
    /// limitedSlipRatio of it toward the slower wheel; FullLocked moves as much as it takes to turn both alike.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Differential : RCCP_Component
    {
        public enum DifferentialType { Open, Limited, FullLocked }

        [Tooltip("How the torque is split between the two wheels.")]
        public DifferentialType differentialType = DifferentialType.Open;

        [Tooltip("Share of the torque a Limited differential may move to the slower wheel.")]
        [Range(0f, 1f)]
        public float limitedSlipRatio = 0.4f;

        [Tooltip("Final drive ratio; it multiplies every gear ratio.")]
        [Min(0.1f)]
        public float finalDriveRatio = 3.7f;

        [Tooltip("The driven axle. When empty, the first powered axle of the vehicle.")]
        public RCCP_Axle connectedAxle;

        /// <summary>
        /// The driven axle.
        /// </summary>
        public RCCP_Axle Axle
        {
            get
            {
                if (connectedAxle == null && CarController)
                {
                    foreach (RCCP_Axle axle in CarController.GetComponentsInChildren<RCCP_Axle>())
                    {
                        if (axle.isPower)
                        {
                            connectedAxle = axle;
                            break;
                        }
                    }
                }

                return connectedAxle;
            }
        }

        /// <summary>
        /// Mean speed of the driven wheels that take part in the solve, in RPM.
        /// </summary>
        public float DrivenWheelRpm
        {
            get
            {
                float sum = 0f;
                int count = 0;

                for (int i = 0; i < 2; i++)
                {
                    RCCP_WheelCollider wheel = Wheel(i);

                    if (wheel == null)
                        continue;

                    sum += wheel.Rpm;
                    count++;
                }

                return count > 0 ? sum / count : 0f;
            }
        }

        /// <summary>
        /// Spin inertia of the driven wheels together, in kg m².
        /// </summary>
        public float DrivenInertia
        {
            get
            {
                float sum = 0f;

                for (int i = 0; i < 2; i++)
                {
                    RCCP_WheelCollider wheel = Wheel(i);

                    if (wheel != null)
                        sum += 0.5f * wheel.wheelSettings.mass * wheel.Radius * wheel.Radius;
                }

                return sum;
            }
        }

        /// <summary>
        /// Torque in N m with which the road held the driven wheels back in the last step (their tires' forward force
        /// times the radius).
        /// </summary>
        public float LoadTorque
        {
            get
            {
                float sum = 0f;

                for (int i = 0; i < 2; i++)
                {
                    RCCP_WheelCollider wheel = Wheel(i);

                    if (wheel != null)
                        sum += wheel.published.longitudinalForce * wheel.Radius;
                }

                return sum;
            }
        }

        /// <summary>
        /// Radius of the driven wheels in metres.
        /// </summary>
        public float WheelRadius
        {
            get
            {
                RCCP_WheelCollider wheel = Wheel(0) ?? Wheel(1);
                return wheel != null ? wheel.Radius : 0.35f;
            }
        }

        /// <summary>
        /// Gives the driven wheels their share of the torque that leaves the gearbox (N m, signed).
        /// </summary>
        internal void Distribute(float gearboxTorque)
        {
            RCCP_Axle axle = Axle;

            if (axle == null)
                return;

            RCCP_WheelCollider left = Live(axle.leftWheelCollider), right = Live(axle.rightWheelCollider);
            float torque = gearboxTorque * finalDriveRatio;

            if (left == null || right == null)
            {
                // One wheel left on the axle: it takes all of it.
                RCCP_WheelCollider single = left != null ? left : right;

                if (single != null)
                    single.solverDrive += torque;

                return;
            }

            float transfer = 0f;

            if (differentialType != DifferentialType.Open)
            {
                // Torque moves from the faster wheel to the slower one, in proportion to their speed difference.
                float bias = differentialType == DifferentialType.FullLocked ? 1f : limitedSlipRatio;
                float limit = 0.5f * Mathf.Abs(torque) * bias;
                transfer = Mathf.Clamp((left.Rpm - right.Rpm) * 5f, -limit, limit);
            }

            left.solverDrive += 0.5f * torque - transfer;
            right.solverDrive += 0.5f * torque + transfer;
        }

        /// <summary>
        /// The driven axle's left (0) or right (1) wheel when it takes part in the solve, else null; a plain lookup, so
        /// the per-step sums allocate nothing.
        /// </summary>
        private RCCP_WheelCollider Wheel(int side)
        {
            RCCP_Axle axle = Axle;

            if (axle == null)
                return null;

            return Live(side == 0 ? axle.leftWheelCollider : axle.rightWheelCollider);
        }

        private static RCCP_WheelCollider Live(RCCP_WheelCollider wheel) => wheel && wheel.isActiveAndEnabled && wheel.IsLive ? wheel : null;
    }
}
