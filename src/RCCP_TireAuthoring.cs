/*
 * Holds the authored, Inspector-facing tire values that RCCP_Tire.Bake turns into RCCP_TireParams.
 * Bake replaces any NaN or infinite field with the RoadCar value, except breakawayResistance,
 * which falls back to 0. It then applies its own clamps and floors, so the Range attributes only
 * bound editing in the Inspector and are not relied on at runtime.
 */
using System;
using UnityEngine;

namespace QualeVo {

    /// <summary>
    /// Inspector-friendly Pacejka model values. Indices are unitless; slip angle is in degrees.
    /// </summary>
    [Serializable, UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    public struct RCCP_TireAuthoring {

        [Tooltip("Sets the longitudinal peak force divided by load, from 0 to 3 (unitless), at the reference load."), Range(0f, 3f)]
        public float peakGripLongitudinal;

        [Tooltip("Sets the lateral peak force divided by load, from 0 to 3 (unitless), at the reference load."), Range(0f, 3f)]
        public float peakGripLateral;

        /// <summary>
        /// Bake floors this at 1e-4 and uses it directly as the longitudinal peak slip.
        /// </summary>
        [Tooltip("Sets the slip ratio at the longitudinal peak, from 0.02 to 0.60 (unitless)."), Range(0.02f, 0.6f)]
        public float peakSlipRatio;

        /// <summary>
        /// Bake clamps this to 0.1..89 degrees and uses its tangent as the lateral peak slip; for
        /// example, the preset 9 degrees gives a peak slip of about 0.158.
        /// </summary>
        [Tooltip("Sets the slip angle at the lateral peak, from 2 to 30 degrees."), Range(2f, 30f)]
        public float peakSlipAngleDeg;

        /// <summary>
        /// BakeAxis clamps this to 0.25..0.99 and sets C = 2 - (2/pi)·asin(slideGrip); for example,
        /// 0.55 gives C ≈ 1.63.
        /// </summary>
        [Tooltip("Sets the fraction of longitudinal peak grip during a full slide, from 0.25 to 0.99 (unitless)."), Range(0.25f, 0.99f)]
        public float slideGripLongitudinal;

        [Tooltip("Sets the fraction of lateral peak grip during a full slide, from 0.25 to 0.99 (unitless)."), Range(0.25f, 0.99f)]
        public float slideGripLateral;

        /// <summary>
        /// BakeAxis sets E = -3 + 3.8·sharpness, so 0 gives E = -3 and 0.95 gives E ≈ 0.61.
        /// </summary>
        [Tooltip("Sets the longitudinal peak sharpness, from 0 to 0.95 (unitless). A value of 0 gives a round peak."), Range(0f, 0.95f)]
        public float sharpnessLongitudinal;

        [Tooltip("Sets the lateral peak sharpness, from 0 to 0.95 (unitless). A value of 0 gives a round peak."), Range(0f, 0.95f)]
        public float sharpnessLateral;

        /// <summary>
        /// Used in LoadFactor as 1/(1 + k·(Fz/Fz0 - 1)); with k = 0.1, twice the reference load
        /// gives a factor of about 0.91.
        /// </summary>
        [Tooltip("Sets the grip decrease as load increases, from 0 to 0.35 (unitless). A value of 0 gives constant grip."), Range(0f, 0.35f)]
        public float loadSensitivity;

        [Tooltip("Sets the rolling distance for lateral force to increase, from 0.02 to 1.5 m."), Range(0.02f, 1.5f)]
        public float relaxationLengthLateral;

        /// <summary>
        /// The longitudinal relaxation length is lateral length × this ratio, floored at 0.02 m;
        /// the preset gives 0.5 × 0.5 = 0.25 m.
        /// </summary>
        [Tooltip("Sets the longitudinal relaxation length divided by the lateral relaxation length, from 0.25 to 1 (unitless)."), Range(0.25f, 1f)]
        public float relaxationRatioLongitudinal;

        [Tooltip("Sets the tread damping ratio, from 0 to 1.4 (unitless). This value damps the contact patch spring at standstill."), Range(0f, 1.4f)]
        public float treadDampingRatio;

        [Tooltip("Sets the rolling resistance coefficient at zero speed, from 0 to 0.15 (unitless)."), Range(0f, 0.15f)]
        public float rollingResistance;

        /// <summary>
        /// Bake clamps this to 0..0.30. A non-finite value becomes 0, which turns the threshold
        /// off, rather than the preset 0.07.
        /// </summary>
        [Tooltip("Sets the load-scaled resistance before a stopped tire starts rolling. Default: 0.07. 0 disables the extra threshold. 0.07 holds approximately 4 degrees with sufficient grip."), Range(0f, 0.3f)]
        public float breakawayResistance;

        /// <summary>
        /// RollingResistanceCoefficient adds this × speed²; with the preset values at 30 m/s, 0.012
        /// + 0.000005 × 900 = 0.0165.
        /// </summary>
        [Tooltip("Sets the rolling resistance increase with speed squared, from 0 to 0.00005 s^2/m^2."), Range(0f, 0.00005f)]
        public float rollingResistanceSpeed;

        /// <summary>Road-car preset, also the fallback for non-finite values when baking.</summary>
        public static RCCP_TireAuthoring RoadCar() {

            return new RCCP_TireAuthoring {
                peakGripLongitudinal = 1.05f, peakGripLateral = 0.95f,
                peakSlipRatio = 0.105f, peakSlipAngleDeg = 9f,
                slideGripLongitudinal = 0.55f, slideGripLateral = 0.89f,
                sharpnessLongitudinal = .95f, sharpnessLateral = .6f,
                loadSensitivity = 0.1f,
                relaxationLengthLateral = .5f, relaxationRatioLongitudinal = .5f,
                treadDampingRatio = .7f,
                rollingResistance = 0.012f, breakawayResistance = 0.07f, rollingResistanceSpeed = 0.000005f
            };
        }
    }
}
