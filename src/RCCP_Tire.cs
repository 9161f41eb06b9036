using System;
using UnityEngine;

namespace QualeVo {

    /// <summary>
    /// MF6.1/MF-Tyre pure grip model. This class has no Monobehaviour/Unity object dependency and is built once from authored settings; runtime stepping calls only its static value methods.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    public static class RCCP_Tire {

        public const float MinSlideGrip = 0.25f;
        public const float MaxSlideGrip = 0.99f;
        public const float MinSharpness = 0f;
        public const float MaxSharpness = 0.95f;
        public const float MinRelaxationLength = 0.02f;
        public const float MaxLoadSensitivity = 0.35f;
        public const float MaxTreadDampingRatio = 1.4f;

        /// <summary>
        /// Converts authored values to the internal baked representation, replacing non-finite values and applying every range, including the sigma floor.
        /// </summary>
        public static RCCP_TireParams Bake(in RCCP_TireAuthoring a) {

            // Non-finite authored values fall back to the road-car preset field by field, so one
            // corrupt field never poisons the whole bake.
            RCCP_TireAuthoring d = RCCP_TireAuthoring.RoadCar();
            RCCP_TireAuthoring s = a;
            s.peakGripLongitudinal = Finite(a.peakGripLongitudinal, d.peakGripLongitudinal);
            s.peakGripLateral = Finite(a.peakGripLateral, d.peakGripLateral);
            s.peakSlipRatio = Finite(a.peakSlipRatio, d.peakSlipRatio);
            s.peakSlipAngleDeg = Finite(a.peakSlipAngleDeg, d.peakSlipAngleDeg);
            s.slideGripLongitudinal = Finite(a.slideGripLongitudinal, d.slideGripLongitudinal);
            s.slideGripLateral = Finite(a.slideGripLateral, d.slideGripLateral);
            s.sharpnessLongitudinal = Finite(a.sharpnessLongitudinal, d.sharpnessLongitudinal);
            s.sharpnessLateral = Finite(a.sharpnessLateral, d.sharpnessLateral);
            s.loadSensitivity = Finite(a.loadSensitivity, d.loadSensitivity);
            s.relaxationLengthLateral = Finite(a.relaxationLengthLateral, d.relaxationLengthLateral);
            s.relaxationRatioLongitudinal = Finite(a.relaxationRatioLongitudinal, d.relaxationRatioLongitudinal);
            s.treadDampingRatio = Finite(a.treadDampingRatio, d.treadDampingRatio);
            s.rollingResistance = Finite(a.rollingResistance, d.rollingResistance);
            s.rollingResistanceSpeed = Finite(a.rollingResistanceSpeed, d.rollingResistanceSpeed);
            // Breakaway falls back to zero rather than the preset 0.07, so a non-finite value
            // disables the extra standstill threshold.
            s.breakawayResistance = Finite(a.breakawayResistance, 0f);

            RCCP_TireParams result;
            // The lateral axis works in tan(slip angle) rather than degrees; the clamp keeps tan
            // finite. For example 9 degrees gives tan of about 0.158 as the lateral peak slip.
            double angle = Clamp(s.peakSlipAngleDeg, 0.1, 89.0) * Math.PI / 180.0;
            // The 1e-4 floor keeps B = v / peakSlip finite when the authored slip ratio is zero or
            // negative.
            result.longitudinal = BakeAxis(s.peakGripLongitudinal, Math.Max(1e-4, s.peakSlipRatio), s.slideGripLongitudinal, s.sharpnessLongitudinal);
            result.lateral = BakeAxis(s.peakGripLateral, Math.Tan(angle), s.slideGripLateral, s.sharpnessLateral);
            result.loadSensitivity = (float)Clamp(s.loadSensitivity, 0.0, MaxLoadSensitivity);
            result.sigmaLateral = RCCP_Math.Max(MinRelaxationLength, s.relaxationLengthLateral);
            // Longitudinal sigma is derived from the lateral length; with the preset, 0.5 m * 0.5
            // = 0.25 m. Both lengths share the 0.02 m floor so relaxation never divides by
            // near-zero.
            result.sigmaLongitudinal = RCCP_Math.Max(MinRelaxationLength, s.relaxationLengthLateral * s.relaxationRatioLongitudinal);
            result.treadDampingRatio = (float)Clamp(s.treadDampingRatio, 0.0, MaxTreadDampingRatio);
            result.rollingResistance = RCCP_Math.Max(0f, s.rollingResistance);
            result.rollingResistanceSpeed = RCCP_Math.Max(0f, s.rollingResistanceSpeed);
            // The 0.30 ceiling matches the inspector Range on breakawayResistance.
            result.breakawayResistance = (float)Clamp(s.breakawayResistance, 0.0, 0.30);
            return result;
        }

        private static float Finite(float value, float fallback) {

            return !float.IsNaN(value) && !float.IsInfinity(value) ? value : fallback;
        }

        /// <summary>
        /// Solves C, E and B for the MF6.1 curve y = peakGrip * sin(C * atan(B x - E atan(B x))) so that its peak lies at peakSlip.
        /// The slip stiffness is B * C * peakGrip; B is therefore the tangent slope at the origin divided by <c>C * peakGrip</c>.
        /// </summary>
        public static RCCP_TireAxis BakeAxis(float peakGrip, double peakSlip, float slideGrip, float sharpness) {

            // The slide-grip clamp keeps asin defined and C in (1, 2); for example sl = 0.55 gives
            // C of about 1.63.
            double sl = Clamp(slideGrip, MinSlideGrip, MaxSlideGrip);
            double sh = Clamp(sharpness, MinSharpness, MaxSharpness);
            double C = 2.0 - 2.0 / Math.PI * Math.Asin(sl);
            // Sharpness 0 to 0.95 maps E into [-3, 0.61], which keeps E below 1 so the Newton
            // slope 1 - E*k stays positive.
            double E = -3.0 + 3.8 * sh;
            // w = tan(pi / 2C) is where C*atan reaches pi/2, the curve peak. The loop solves v -
            // E(v - atan v) = w for v = B * peakSlip.
            double w = Math.Tan(Math.PI / (2.0 * C));
            double v = w;
            // Newton iteration is capped at 60 steps; it exits early once the step is relatively
            // below 1e-13.
            for (int i = 0; i < 60; i++) {
                double atanV = Math.Atan(v);
                double k = v * v / (1.0 + v * v);
                double dvalue = v - E * (v - atanV) - w;
                double slope = 1.0 - E * k;
                double delta = dvalue / slope;
                v -= delta;
                if (Math.Abs(delta) < 1e-13 * Math.Max(1.0, Math.Abs(v))) break;
            }
            double ps = Math.Max(1e-6, peakSlip);
            return new RCCP_TireAxis { peakGrip = RCCP_Math.Max(0f, peakGrip), peakSlip = (float)ps, B = (float)(v / ps), C = (float)C, E = (float)E };
        }

        /// <summary>Per-axis force as a fraction of peak grip; equals +/- 1 at the corresponding peak slip. Reference form for real-time MF evaluation.</summary>
        public static float Curve(float s, in RCCP_TireAxis axis) {

            float x = axis.B * s;
            return RCCP_Math.Sin(axis.C * RCCP_Math.Atan(x - axis.E * (x - RCCP_Math.Atan(x))));
        }

        /// <summary>Exact equation derivative of the per-axis curve with respect to slip, in per-unit grip per slip.</summary>
        public static float CurveSlope(float s, in RCCP_TireAxis axis) {

            float x = axis.B * s;
            float psi = x - axis.E * (x - RCCP_Math.Atan(x));
            float dPsi = 1f - axis.E * x * x / (1f + x * x);
            float atanPsi = RCCP_Math.Atan(psi);
            return RCCP_Math.Cos(axis.C * atanPsi) * axis.C * dPsi * axis.B / (1f + psi * psi);
        }

        /// <summary>Load-sensitivity factor 1 / (1 + k (Fz / Fz0 - 1)); returns 1 when the reference load or the sensitivity is not positive.</summary>
        public static float LoadFactor(float fz, float referenceLoad, float loadSensitivity) {

            // Zero or negative sensitivity or reference load disables load scaling.
            if (referenceLoad <= 0f || loadSensitivity <= 0f) return 1f;
            // Negative load is treated as zero. For example k = 0.1 at twice the reference load
            // gives 1/1.1, about 0.91.
            return 1f / (1f + loadSensitivity * (RCCP_Math.Max(0f, fz) / referenceLoad - 1f));
        }

        /// <summary>
        /// Evaluates per-unit longitudinal and lateral force and the exact derivative of normalized longitudinal force with respect to slip-ratio.
        /// Both curves consume normalized magnitude s = sqrt((slipRatio / peakSlip)²+(slipLateral / peakSlipAngle)²), so a combined demand at either axis's peak gives |F| = peakGrip.
        /// When slipLateral is exactly zero the longitudinal result and derivative use the pure longitudinal curve.
        /// </summary>
        public static RCCP_TireForce Evaluate(in RCCP_TireParams p, float slipRatio, float slipLateral, float fz, float referenceLoad, float muScaleLongitudinal, float muScaleLateral) {

            RCCP_TireForce r = new RCCP_TireForce();
            // The negated comparison also returns zero force for a NaN load.
            if (!(fz > 0f)) return r;
            float load = LoadFactor(fz, referenceLoad, p.loadSensitivity);
            float gx = p.longitudinal.peakGrip * load * RCCP_Math.Max(0f, muScaleLongitudinal);
            float gy = p.lateral.peakGrip * load * RCCP_Math.Max(0f, muScaleLateral);
            float u = slipRatio / p.longitudinal.peakSlip;
            float v = slipLateral / p.lateral.peakSlip;
            float rho = RCCP_Math.Sqrt(u * u + v * v);
            r.normalizedSlip = rho;
            // The pure-slip path keeps the sign and shape of the 1D curve exactly and avoids
            // dividing by rho.
            if (v == 0f) {
                r.longitudinal = Curve(slipRatio, in p.longitudinal) * gx * fz;
                r.longitudinalSlope = CurveSlope(slipRatio, in p.longitudinal) * gx * fz;
                return r;
            }
            // Near zero combined slip the direction u/rho is undefined, so forces stay zero and
            // only the origin stiffness B*C*gx*fz is reported.
            if (rho < 1e-4f) {
                r.longitudinalSlope = p.longitudinal.B * p.longitudinal.C * gx * fz;
                return r;
            }
            float invRho = 1f / rho;
            float fxShape = Curve(rho * p.longitudinal.peakSlip, in p.longitudinal);
            float fyShape = Curve(rho * p.lateral.peakSlip, in p.lateral);
            r.longitudinal = u * invRho * fxShape * gx * fz;
            r.lateral = v * invRho * fyShape * gy * fz;
            float dFx = CurveSlope(rho * p.longitudinal.peakSlip, in p.longitudinal) * p.longitudinal.peakSlip;
            // This is the chain rule of (u/rho)*f(rho) with respect to u: v²/rho³ * f plus u²/rho²
            // * f'.
            float slopeBracket = v * v * invRho * invRho * invRho * fxShape + u * u * invRho * invRho * dFx;
            // Dividing by peakSlip converts the derivative from normalized u to the raw slip
            // ratio.
            r.longitudinalSlope = slopeBracket * gx * fz / p.longitudinal.peakSlip;
            return r;
        }

        /// <summary>Allocation-free force-only evaluator. It shares the MF curves and load-sensitive grip with Evaluate while skipping the longitudinal slope term.</summary>
        public static RCCP_TireForce EvaluateForces(in RCCP_TireParams p, float slipRatio, float slipLateral, float fz, float referenceLoad, float muScaleLongitudinal, float muScaleLateral) {

            RCCP_TireForce r = new RCCP_TireForce();
            if (!(fz > 0f)) return r;
            float load = LoadFactor(fz, referenceLoad, p.loadSensitivity);
            float gx = p.longitudinal.peakGrip * load * RCCP_Math.Max(0f, muScaleLongitudinal);
            float gy = p.lateral.peakGrip * load * RCCP_Math.Max(0f, muScaleLateral);
            float u = slipRatio / p.longitudinal.peakSlip;
            float v = slipLateral / p.lateral.peakSlip;
            float rho = RCCP_Math.Sqrt(u * u + v * v);
            r.normalizedSlip = rho;
            if (v == 0f) {
                r.longitudinal = Curve(slipRatio, in p.longitudinal) * gx * fz;
                return r;
            }
            // Unlike Evaluate, no slope is reported here, so near-zero combined slip returns all
            // zero.
            if (rho < 1e-4f) return r;
            float invRho = 1f / rho;
            float fxShape = Curve(rho * p.longitudinal.peakSlip, in p.longitudinal);
            float fyShape = Curve(rho * p.lateral.peakSlip, in p.lateral);
            r.longitudinal = u * invRho * fxShape * gx * fz;
            r.lateral = v * invRho * fyShape * gy * fz;
            return r;
        }

        /// <summary>Slope of the MF axis curve at zero slip: the slip stiffness B * C * peakGrip.</summary>
        public static float SlipStiffness(in RCCP_TireAxis axis) {

            return axis.B * axis.C * axis.peakGrip;
        }

        public static float RollingResistanceCoefficient(in RCCP_TireParams p, float speed) {

            // The speed term is quadratic; with the preset, 0.012 + 0.000005 * 20² = 0.014 at 20
            // m/s.
            return p.rollingResistance + p.rollingResistanceSpeed * speed * speed;
        }

        private static double Clamp(double v, double lo, double hi) {

            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
