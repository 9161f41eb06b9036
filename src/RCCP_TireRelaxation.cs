using UnityEngine;

namespace QualeVo {
    /// <summary>
    /// Analytic decay/gain terms for the contact-patch relaxation state. Coefficients are recomputed per substep from speed.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    public static class RCCP_TireRelaxation {

        /// <summary>
        /// Rolling damping ratio at which the authored tread damping has faded to zero.
        /// </summary>
        public const float TreadDampingRollingFloor = 0.25f;

        /// <summary>
        /// Scale applied to the tread damping at standstill.
        /// </summary>
        public const float StandstillTreadDampingScale = 2f;

        /// <summary>
        /// Longitudinal speed (m/s) at and above which the stored-slip cap is inactive.
        /// </summary>
        public const float StoredSlipCapSpeed = 2f;

        /// <summary>
        /// Kinematic forward-speed floor for the stored-slip cap (m/s), keeping the kinematic ratio finite at zero speed. It is lower than <see cref="StoredSlipCapSpeed"/>.
        /// </summary>
        public const float StoredSlipKinematicFloor = 0.1f;

        /// <summary>
        /// Hard clamp of the stored patch state.
        /// </summary>
        public const float StateLimit = 4f;

        /// <summary>
        /// Time constant (s) with which the stored state decays while the wheel has no road contact.
        /// </summary>
        public const float AirborneTimeConstant = 0.19f;

        /// <summary>Series boundary between the exact exponential coefficient form and the cancellation-free series expression.</summary>
        private const float SeriesThreshold = 0.01f;

        /// <summary>Exponent at and above which the decay is treated as zero.</summary>
        private const float ExponentCap = 88f;

        /// <summary>Denominator guard for the relaxation length.</summary>
        private const float MinSigma = 1e-4f;

        /// <summary>Fades the authored tread damping ratio out as the rolling damping grows.</summary>
        public static float TreadDampingRatio(float authoredRatio, float absVx, float sigma, float stiffness, float mass) {

            // Degenerate spring inputs, including NaN, return the authored ratio unfaded.
            if (!(stiffness > 0f) || !(mass > 0f) || !(sigma > 0f)) return authoredRatio;

            // rollingDamping is |Vx| / (2 sigma omega), with omega = sqrt(k/m).
            float rollingDamping = absVx / (2f * sigma * RCCP_Math.Sqrt(stiffness / mass));
            // Damping fades linearly and reaches zero once rolling damping hits the 0.25 floor; it
            // never goes negative.
            return authoredRatio * RCCP_Math.Max(0f, 1f - (rollingDamping / TreadDampingRollingFloor));
        }

        /// <summary>
        /// Below StoredSlipCapSpeed, caps the stored state to the larger of the spring limit 1/(B·C) and the kinematic bound |Vy| / max(|Vx|, StoredSlipKinematicFloor). Non-finite inputs leave the state unchanged.
        /// </summary>
        public static float LimitStoredSlip(float state, float absVx, float absVy, float B, float C) {

            // The cap applies only at low speed; at 2 m/s and above, or with any non-finite or
            // non-positive-stiffness input, the state passes through unchanged.
            if (absVx >= StoredSlipCapSpeed || !(B * C > 0f) || float.IsNaN(absVx) || float.IsInfinity(absVx)
                || float.IsNaN(absVy) || float.IsInfinity(absVy) || float.IsNaN(B) || float.IsInfinity(B)
                || float.IsNaN(C) || float.IsInfinity(C)) return state;

            float springLimit = 1f / (B * C);
            // The 0.1 m/s floor keeps the ratio finite at standstill.
            float kinematicLimit = absVy / RCCP_Math.Max(absVx, StoredSlipKinematicFloor);
            float limit = RCCP_Math.Max(springLimit, kinematicLimit);
            return state > limit ? limit : (state < -limit ? -limit : state);
        }

        /// <summary>
        /// Computes decay = exp(-h·|Vx|/sigma) and the integration factor phi = (1 - decay)/(h·|Vx|/sigma) = 1 - (h·|Vx|/sigma)/2 + (h·|Vx|/sigma)²/6 - ..., using the series below SeriesThreshold and saturating at ExponentCap.
        /// </summary>
        public static void Coefficients(float absLongitudinalSpeed, float substep, float sigma, out float decay, out float phi) {

            float x = (RCCP_Math.Abs(absLongitudinalSpeed) * RCCP_Math.Max(0f, substep)) / RCCP_Math.Max(sigma, MinSigma);
            // An infinite or NaN ratio is forced to twice ExponentCap, which takes the saturated
            // branch.
            if (!(x < float.PositiveInfinity)) x = 176f;
            if (x < SeriesThreshold) {
                decay = RCCP_Math.Exp(-x);
                // The Taylor series avoids cancellation in (1 - e^-x)/x for small x. At x = 0, phi
                // = 1 and decay = 1.
                phi = 1f - x * (0.5f - x * (0.16666667f - x * 0.041666668f));
            } else if (x >= ExponentCap) {
                decay = 0f;
                // Decay is zero past the cap, so phi reduces to 1/x.
                phi = 1f / x;
            } else {
                decay = RCCP_Math.Exp(-x);
                phi = (1f - decay) / x;
            }
        }

        /// <summary>
        /// One per-substep update with the precomputed coefficients: state' = decay*state + gain*slipVelocity, clamped to StateLimit.
        /// </summary>
        public static float Step(float state, float decay, float phi, float substep, float sigma, float slipVelocity) {

            return ClampState(state * decay + Gain(substep, sigma, phi) * slipVelocity);
        }

        public static float Gain(float substep, float sigma, float phi) {

            // Gain times slip velocity integrates the slip input over the substep; phi corrects
            // for decay within the substep.
            return (RCCP_Math.Max(0f, substep) / RCCP_Math.Max(sigma, MinSigma)) * phi;
        }

        /// <summary>Decays the stored state with AirborneTimeConstant.</summary>
        public static float Bleed(float state, float deltaTime) {

            // Negative deltaTime is treated as zero, so the state is never amplified.
            return state * RCCP_Math.Exp(-RCCP_Math.Max(0f, deltaTime) / AirborneTimeConstant);
        }

        public static float ClampState(float state) {

            // NaN resets the state to zero instead of propagating.
            return float.IsNaN(state) ? 0f : (state > StateLimit ? StateLimit : (state < -StateLimit ? -StateLimit : state));
        }
    }
}
