/*
 * Value records for the tire and wheel-spin model: per-axis curve parameters; tire parameters that
 * combine a longitudinal and a lateral axis with load, damping and rolling-resistance terms; a
 * force result; the input and result of a wheel spin step; and wheel alignment angles. All of them
 * are plain structs with no behaviour.
 */
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    public struct RCCP_TireAxis
    {
        public float peakGrip;
        public float peakSlip;
        public float B;
        public float C;
        public float E;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_TireForce
    {
        public float longitudinal;
        public float lateral;
        public float longitudinalSlope;
        public float normalizedSlip;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_TireParams
    {
        /// <summary>
        /// Each axis has its own RCCP_TireAxis, so grip and slip peaks can differ between the two
        /// directions.
        /// </summary>
        public RCCP_TireAxis longitudinal;
        public RCCP_TireAxis lateral;
        public float loadSensitivity;
        public float sigmaLongitudinal;
        public float sigmaLateral;
        public float treadDampingRatio;
        public float rollingResistance;
        public float rollingResistanceSpeed;
        public float breakawayResistance;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_SpinInput
    {
        public float omega;
        public float inertia;
        public float radius;
        public float driveTorque;
        public float resistCapacity;
        public float tireForce;
        public float implicitSlipStiffness;
        public float slipGain;
        public float substep;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_SpinResult
    {
        public float omega;
        public float inertiaEffective;
        public float lock01;
        public float appliedResistTorque;
        public bool locked;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_WheelAlignmentInput
    {
        public bool enabled;
        /// <summary>
        /// Alignment angles here are in degrees, unlike camberRadians in RCCP_WheelStepInput; 2
        /// degrees is about 0.0349 radians.
        /// </summary>
        public float camberDeg;
        public float casterDeg;
        public float toeDeg;
        public float camberGain;
        public float camberStiffness;
        public float side;
    }
}
