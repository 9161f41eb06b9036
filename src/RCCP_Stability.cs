using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Driver assists: TCS closes the engine's throttle while a driven wheel spins past its tire's peak slip; after the
    /// brakes are set, ABS eases a wheel's brake when it slides past the peak, ESP brakes one wheel when the car turns
    /// faster (oversteer) or slower (understeer) than the steering asks, and the traction helper damps the yaw of a
    /// sliding car. The Engaged flags tell whether each assist acted in the last step.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Stability : RCCP_Component
    {
        [Tooltip("Anti-lock brakes.")]
        public bool ABS = true;

        [Tooltip("Electronic stability program.")]
        public bool ESP = true;

        [Tooltip("Traction control.")]
        public bool TCS = true;

        [Tooltip("How much of a locking wheel's brake ABS may take away, from 0 to 1.")]
        [Range(0f, 1f)]
        public float ABSIntensity = 1f;

        [Tooltip("How much of the throttle TCS may take away while a wheel spins, from 0 to 1.")]
        [Range(0f, 1f)]
        public float TCSIntensity = 1f;

        [Tooltip("Brake torque in N m ESP applies per rad/s of yaw error, up to maxESPBrakeTorque.")]
        [Min(0f)]
        public float ESPStrength = 2000f;

        [Tooltip("Most brake torque in N m ESP applies to one wheel.")]
        [Min(0f)]
        public float maxESPBrakeTorque = 1500f;

        [Tooltip("Yaw error in rad/s that ESP lets pass.")]
        [Min(0f)]
        public float ESPThreshold = 0.15f;

        [Tooltip("Damps the yaw of a car that slides sideways.")]
        public bool tractionHelper = true;

        [Tooltip("Strength of the traction helper, from 0 to 1.")]
        [Range(0f, 1f)]
        public float tractionHelperStrength = 0.1f;

        /// <summary>
        /// Whether each assist acted in the last step.
        /// </summary>
        [System.NonSerialized] public bool ABSEngaged, ESPEngaged, TCSEngaged;

        /// <summary>
        /// ESPEngaged held for half a second after its last act, so an indicator stays lit between the short acts.
        /// </summary>
        public bool ESPIndicatorEngaged => Time.time - lastESPTime < 0.5f;

        private float lastESPTime = float.NegativeInfinity;

        /// <summary>
        /// TCS: the share of the throttle left for the engine this step. Each driven wheel's drive fraction falls while
        /// it spun past its tire's peak slip in the last step; the engine gets the lowest.
        /// </summary>
        internal float TractionControl(float dt, float throttle)
        {
            float fraction = 1f;

            foreach (RCCP_WheelCollider wheel in CarController.AllWheelColliders)
            {
                if (!wheel || !wheel.isActiveAndEnabled || !wheel.connectedAxle || !wheel.connectedAxle.isPower)
                    continue;

                // Only slip in the direction of the last step's drive counts as spin.
                bool spinning = wheel.solverDrive * wheel.published.slipRatio > 0f;
                float longitudinal = Mathf.Abs(wheel.published.forwardSlipLegacy) / RCCP_WheelSolverMath.LegacyForwardPeakReadout;
                wheel.tcsDriveFraction = TCS ? RCCP_WheelSolverMath.TcsDriveFraction(wheel.tcsDriveFraction, spinning ? longitudinal : 0f, throttle, wheel.IsGrounded, dt) : 1f;
                fraction = Mathf.Min(fraction, wheel.tcsDriveFraction);
            }

            float cut = RCCP_WheelSolverMath.TcsModulatedCut(fraction, TCSIntensity * RCCP_WheelSolverMath.TcsFullAuthorityIntensity);
            TCSEngaged = cut > 0.01f;
            return 1f - cut;
        }

        /// <summary>
        /// ABS, ESP and the traction helper on the wheels' solver brake for this step.
        /// </summary>
        internal void Step(float dt, float brake, float handbrake, float steerDeg)
        {
            RCCP_CarController car = CarController;
            ABSEngaged = ESPEngaged = false;

            foreach (RCCP_WheelCollider wheel in car.AllWheelColliders)
            {
                if (!wheel || !wheel.isActiveAndEnabled)
                    continue;

                bool grounded = wheel.IsGrounded;
                float longitudinal = Mathf.Abs(wheel.published.forwardSlipLegacy) / RCCP_WheelSolverMath.LegacyForwardPeakReadout;
                float lateral = Mathf.Abs(wheel.published.sidewaysSlipLegacy) / RCCP_WheelSolverMath.LegacySidewaysPeakReadout;

                if (ABS && wheel.solverBrake > 0f)
                {
                    wheel.absBrakeFraction = RCCP_WheelSolverMath.AbsBrakeFraction(wheel.absBrakeFraction, RCCP_WheelSolverMath.AbsCombinedSlip(longitudinal, lateral), brake, grounded, dt);
                    float cut = RCCP_WheelSolverMath.AbsModulatedCut(wheel.absBrakeFraction, RCCP_WheelSolverMath.AbsCutRequest(ABSIntensity, handbrake));
                    wheel.solverBrake *= 1f - cut;
                    ABSEngaged |= cut > 0.01f;
                }
                else
                {
                    wheel.absBrakeFraction = 1f;
                }
            }

            if (car.IsGrounded)
                Yaw(car, steerDeg);

            if (ESPEngaged)
                lastESPTime = Time.time;
        }

        private void Yaw(RCCP_CarController car, float steerDeg)
        {
            Rigidbody rigid = car.Rigid;
            Vector3 velocity = car.transform.InverseTransformDirection(rigid.linearVelocity);
            float yawRate = car.transform.InverseTransformDirection(rigid.angularVelocity).y;
            float speed = velocity.magnitude;

            if (speed < 5f)
                return;

            if (tractionHelper && tractionHelperStrength > 0f)
            {
                float slide = Mathf.Clamp01(Mathf.Abs(velocity.x) / speed);
                rigid.AddTorque(car.transform.up * (-yawRate * slide * tractionHelperStrength * 10f), ForceMode.Acceleration);
            }

            RCCP_Axle front = car.FrontAxle, rear = car.RearAxle;

            if (!ESP || front == null || rear == null || velocity.z < 5f)
                return;

            // The yaw rate the steering asks for, no more than the grip allows.
            float wheelbase = Mathf.Max(0.5f, car.Along(front) - car.Along(rear));
            float grip = 0.85f * Physics.gravity.magnitude / velocity.z;
            float desired = Mathf.Clamp(velocity.z * Mathf.Tan(steerDeg * Mathf.Deg2Rad) / wheelbase, -grip, grip);
            float error = yawRate - desired;

            if (Mathf.Abs(error) < ESPThreshold)
                return;

            // Turning too fast: brake the outer front wheel. Turning too slowly: brake the inner rear wheel.
            bool turningRight = Mathf.Abs(desired) > 0.01f ? desired > 0f : yawRate > 0f;
            bool oversteer = Mathf.Abs(yawRate) > Mathf.Abs(desired) && (yawRate > 0f) == turningRight;
            RCCP_WheelCollider wheel = oversteer
                ? (turningRight ? front.leftWheelCollider : front.rightWheelCollider)
                : (turningRight ? rear.rightWheelCollider : rear.leftWheelCollider);

            if (!wheel)
                return;

            wheel.solverBrake += Mathf.Min(maxESPBrakeTorque, (Mathf.Abs(error) - ESPThreshold) * ESPStrength);
            ESPEngaged = true;
        }
    }
}
