using UnityEngine;

namespace QualeVo
{

    /// <summary>
    /// Pure wheel solver math (steering, ABS, TCS, AI planning and contact helpers) kept free of
    /// scene objects so it can be tested off-runtime.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true)]
    public static class RCCP_WheelSolverMath
    {
        #region Internal Constants

        /// <summary>steeringLimitSpeedOff. At or below this forward speed, the steer-vs-slip-peak limiter is skipped entirely.</summary>
        public const float SteerLimitSpeedOff = 4f;

        /// <summary>steeringLimitSpeedFull. At and above this forward speed, the steer-vs-slip-peak limiter applies fully.</summary>
        public const float SteerLimitSpeedFull = 8f;

        /// <summary>How far the aligned steering may pass the zero-slip-angle point.</summary>
        public const float SteerSlipLimitScale = 1.0f;

        /// <summary>At or below this speed, grip-aware steering applies no limit.</summary>
        public const float GripSteerMinSpeed = 1f;

        /// <summary>Forward slip readout normalization.</summary>
        public const float LegacyForwardPeakReadout = 0.4f;

        /// <summary>Sideways slip readout normalization.</summary>
        public const float LegacySidewaysPeakReadout = 0.249f;

        /// <summary>ABS releases the brake when the longitudinal peak-units of a grounded, braked wheel reach this level.</summary>
        public const float AbsReleasePeakUnits = 1.1f;

        /// <summary>ABS reapplies the brake below this peak-units level.</summary>
        public const float AbsReapplyPeakUnits = 1.0f;

        /// <summary>Fixed 50 Hz ABS dump decrease; convert with <c>fraction *= pow(AbsDumpPerStep50Hz, h / 0.02f)</c>.</summary>
        public const float AbsDumpPerStep50Hz = 0.8f;

        /// <summary>ABS reapply rate in brake fraction per second.</summary>
        public const float AbsRisePerSecond = 12f;

        /// <summary>Minimum brake budget for ABS.</summary>
        public const float AbsMinBrakeBudget = 0.5f;

        /// <summary>TCS cuts drive when the driven-wheel peak-units reach this level.</summary>
        public const float TcsCutPeakUnits = 1.1f;

        /// <summary>Peak-units level below which drive authority is restored.</summary>
        public const float TcsRestorePeakUnits = 1.0f;

        /// <summary>Fixed 50 Hz TCS cut decrease; convert with <c>fraction += (2 - peakUnits / TcsCutPeakUnits - fraction) * (1 - pow(TcsDumpPerStep50Hz, h / 0.02f))</c>.</summary>
        public const float TcsDumpPerStep50Hz = 0.6f;

        /// <summary>TCS restore rate in drive fraction per second.</summary>
        public const float TcsRisePerSecond = 4f;

        /// <summary>TCS intensity at which the modulated cut reaches full authority.</summary>
        public const float TcsFullAuthorityIntensity = 0.25f;

        /// <summary>AI slide release point in lateral peak units.</summary>
        public const float AiSlideBrakeReleasePeakUnits = 2f;

        /// <summary>AI cornering speed margin as a fraction of usable lateral grip.</summary>
        public const float AiCornerGripMargin = 1f;

        /// <summary>AI longitudinal-planning fraction of grip used for stopping distance.</summary>
        public const float AiBrakeGripMargin = 0.9f;

        /// <summary>Below this speed the AI slip limiter leaves the throttle alone.</summary>
        public const float AiThrottleEngageSpeed = 3f;

        /// <summary>Speed-scaled AI throttle reduction starts at this normalized combined-slip peak-units.</summary>
        public const float AiThrottleSlipStart = 1f;

        /// <summary>Speed-scaled AI throttle reduction reaches full slope at this normalized combined-slip peak-units.</summary>
        public const float AiThrottleSlipFull = 2f;

        /// <summary>AI slip-limiter throttle-multiplier floor. Never throttles below this.</summary>
        public const float AiThrottleFloor = 0.2f;
        #endregion

        #region Public static helpers

        /// <summary>A positive finite override replaces the solved sprung mass; zero, negative, NaN, or Inf keeps the solved value.</summary>
        public static float SprungMassOrOverride(float solved, float overrideKg)
        {
            // NaN already fails > 0; the infinity check also rejects +Inf.
            if (overrideKg > 0f && !float.IsNaN(overrideKg) && !float.IsInfinity(overrideKg)) return overrideKg;
            return solved;
        }

        /// <summary>
        /// Limits the requested steering to the peak slip around the current velocity slip angle,
        /// blending in between SteerLimitSpeedOff and SteerLimitSpeedFull. Sideways velocity is body-local (+right).
        /// NaN/Inf inputs, peak slip &lt;= 0, scale &lt;= 0 and forward speed &lt;= SteerLimitSpeedOff all pass the request
        /// through unchanged. Returns the limited steer angle in radians.
        /// </summary>
        public static float LimitSteerToPeakSlip(float requestedRad, float vForward, float vRight, float peakSlipTan, float limitScale, float multiplier = 1f)
        {
            if (float.IsNaN(requestedRad) || float.IsInfinity(requestedRad) || float.IsNaN(vForward) || float.IsInfinity(vForward) || float.IsNaN(vRight) || float.IsInfinity(vRight) || float.IsNaN(peakSlipTan) || float.IsInfinity(peakSlipTan) || float.IsNaN(limitScale) || float.IsInfinity(limitScale) || float.IsNaN(multiplier) || float.IsInfinity(multiplier)) return requestedRad;
            if (peakSlipTan <= 0f || limitScale <= 0f) return requestedRad;
            if (vForward <= SteerLimitSpeedOff) return requestedRad;
            // vForward is above SteerLimitSpeedOff here, so it is positive and the slip angle lies
            // in (-pi/2, pi/2).
            float slip = (float)System.Math.Atan2(vRight, vForward);
            float slipLimit = limitScale * (float)System.Math.Atan(peakSlipTan);
            float limitedRad = System.Math.Max(slip - slipLimit, System.Math.Min(slip + slipLimit, requestedRad));
            // The second clamp keeps the result between 0 and the request. The limiter can only
            // shrink the requested steer, never flip its sign or add steer. Example: request 0.1,
            // slip 0.3, slipLimit 0.05 gives 0.25 from the first clamp, then 0.1 here.
            limitedRad = System.Math.Max(System.Math.Min(0f, requestedRad), System.Math.Min(System.Math.Max(0f, requestedRad), limitedRad));
            // This is a linear blend between the off and full speeds. Example: at vForward 6 it
            // gives (6 - 4) / (8 - 4) = 0.5, so half of the limiting is applied.
            float fullDamp = System.Math.Max(0f, System.Math.Min(1f, (vForward - SteerLimitSpeedOff) / (SteerLimitSpeedFull - SteerLimitSpeedOff)));
            return requestedRad + (limitedRad - requestedRad) * fullDamp * UnityEngine.Mathf.Clamp01(multiplier);
        }

        /// <summary>Lateral friction, vehicle speed, and wheelbase give a kinematic cornering angle in degrees, plus the given margin.</summary>
        public static float GripSteerLimitDeg(float wheelbase, float mu, float speed, float gravity, float marginDeg)
        {
            // NaN inputs fail the > tests. Positive infinity means no steer limit at or below the
            // minimum speed or with unusable inputs.
            if (!(wheelbase > 0f) || !(mu > 0f) || !(gravity > 0f) || !(speed > GripSteerMinSpeed) || float.IsInfinity(wheelbase) || float.IsInfinity(mu) || float.IsInfinity(gravity) || float.IsInfinity(speed)) return float.PositiveInfinity;
            float margin = float.IsNaN(marginDeg) || float.IsInfinity(marginDeg) ? 0f : System.Math.Max(0f, marginDeg);
            // This is atan(L·mu·g / v²), computed in double. Example: L 2.5, mu 1, g 9.81 and v 20
            // give atan(0.0613) ≈ 3.5 degrees before the margin is added.
            return (float)(System.Math.Atan(wheelbase * mu * gravity / ((double)speed * speed)) * (180d / System.Math.PI)) + margin;
        }

        /// <summary>Longitudinal peak-units scaled up by the share of grip already used laterally.</summary>
        public static float AbsCombinedSlip(float longitudinalPeakUnits, float lateralPeakUnits)
        {
            // The 0.25 floor caps the divisor at sqrt(0.25) = 0.5, so lateral use can at most
            // double the longitudinal value. It also keeps the root real when lateral peak-units
            // reach or exceed 1. Example: lateral 0.6 gives remaining 0.64 and root 0.8, so
            // longitudinal 0.9 becomes 1.125, past the release point.
            float remaining = System.Math.Max(1f - lateralPeakUnits * lateralPeakUnits, 0.25f);
            return longitudinalPeakUnits / (float)System.Math.Sqrt(remaining);
        }

        /// <summary>ABS brake fraction: dumps while at or above the release point, reapplies below the reapply point.</summary>
        public static float AbsBrakeFraction(float fraction, float longitudinalPeakUnits, float brakeInput, bool grounded, float h)
        {
            // Returning 1 means full brake, and the caller's stored fraction restarts from full
            // when the brake or ground contact returns.
            if (brakeInput <= 0.01f || !grounded) return 1f;
            // The power form keeps the dump rate independent of step size. At h = 0.02 the
            // fraction is multiplied by 0.8. At h = 0.01 it is multiplied by about 0.894, and two
            // such steps also give 0.8. Between 1.0 and 1.1 neither branch runs, so the fraction
            // holds, which gives hysteresis.
            if (longitudinalPeakUnits >= AbsReleasePeakUnits) fraction *= (float)System.Math.Pow(AbsDumpPerStep50Hz, h / 0.02f);
            else if (longitudinalPeakUnits < AbsReapplyPeakUnits) fraction += AbsRisePerSecond * h;
            return System.Math.Min(1f, System.Math.Max(0f, fraction));
        }

        /// <summary>Brake cut requested by ABS for the given fraction and intensity, clamped to [0, 1].</summary>
        public static float AbsModulatedCut(float fraction, float scaledAbsIntensity)
        {
            // Example: fraction 0.6 at intensity 1 requests a 0.4 brake cut.
            return System.Math.Min(1f, System.Math.Max(0f, (1f - fraction) * scaledAbsIntensity));
        }

        /// <summary>TCS drive fraction: cuts toward a target while at or above the cut point, restores below the restore point.
        /// Returns full authority without throttle, off the ground, or on non-finite input.</summary>
        public static float TcsDriveFraction(float fraction, float drivePeakUnits, float throttleInput, bool grounded, float h)
        {
            if (throttleInput <= 0.01f || !grounded || float.IsNaN(fraction) || float.IsInfinity(fraction) || float.IsNaN(drivePeakUnits) || float.IsInfinity(drivePeakUnits) || float.IsNaN(throttleInput) || float.IsInfinity(throttleInput) || float.IsNaN(h) || float.IsInfinity(h)) return 1f;
            fraction = (float)System.Math.Min(1.0, System.Math.Max(0.0, fraction));
            // A negative step is treated as zero, so neither branch can move the fraction
            // backwards.
            h = (float)System.Math.Max(0.0, h);
            if (drivePeakUnits >= TcsCutPeakUnits)
            {
                // The target falls linearly with slip: 1 at peak-units 1.1, 0.5 at 1.65 and 0 at
                // 2.2, and it stays at 0 beyond that.
                float target = (float)System.Math.Max(0.0, 2f - drivePeakUnits / TcsCutPeakUnits);
                // This is the share of the gap closed this step. At h = 0.02 it is 1 - 0.6 = 0.4,
                // and it is frame-rate independent in the same way as the ABS dump.
                float cut = 1f - (float)System.Math.Pow(TcsDumpPerStep50Hz, h / 0.02f);
                fraction += (target - fraction) * cut;
                // Snapping ends the exponential approach once it is within 0.0001. The h > 0 check
                // keeps a zero-length step from jumping to the target.
                if (h > 0f && System.Math.Abs(target - fraction) < 0.0001f) fraction = target;
            }
            else if (drivePeakUnits < TcsRestorePeakUnits) fraction += TcsRisePerSecond * h;
            return (float)System.Math.Min(1.0, System.Math.Max(0.0, fraction));
        }

        /// <summary>Maps a drive fraction into this loop's own capacity range, bounded nonnegatively.</summary>
        public static float TcsModulatedCut(float fraction, float scaledTcsIntensity)
        {
            // Intensity reaches full authority at 0.25. Example: intensity 0.125 gives
            // capacityScale 0.5, so a fraction of 0.6 yields a cut of 0.2.
            float capacityScale = (float)System.Math.Min(1.0, System.Math.Max(0.0, scaledTcsIntensity) / TcsFullAuthorityIntensity);
            return (float)System.Math.Min(1.0, System.Math.Max(0.0, (1f - fraction) * capacityScale));
        }

        /// <summary>AI slide brake authority at a normalized steered lateral peak-units value. Returns exactly one at
        /// lateral peak-units &lt;= 1.0, linearly releases from one at 1.0 to exactly zero at 2.0, and stays
        /// zero beyond 2.0.</summary>
        public static float AiSlideBrakeScale(float steeredLateralPeakUnits)
        {
            // NaN fails the comparison, so it keeps full brake authority.
            if (!(steeredLateralPeakUnits > 1.0f)) return 1f;
            if (steeredLateralPeakUnits >= AiSlideBrakeReleasePeakUnits) return 0f;
            return ((AiSlideBrakeReleasePeakUnits - steeredLateralPeakUnits) / 1f);
        }

        /// <summary>Absolute tangent of the slip angle divided by the peak slip tangent.</summary>
        public static float LateralPeakUnits(float slipAngleDeg, float peakSlipTan)
        {
            if (float.IsNaN(slipAngleDeg) || float.IsInfinity(slipAngleDeg) || !(peakSlipTan > 0f) || float.IsInfinity(peakSlipTan)) return 0f;
            float slip = (float)System.Math.Tan(slipAngleDeg * (System.Math.PI / 180d));
            // A tiny peak tangent or a slip angle near 90 degrees can overflow the ratio, and this
            // caps it at float.MaxValue.
            return RCCP_Math.Min(float.MaxValue, RCCP_Math.Abs(slip) / peakSlipTan);
        }

        /// <summary>Prefer the finite, nonnegative grounded minimum; otherwise use the finite, nonnegative fallback, else zero.</summary>
        public static float AiGripOrFallback(bool hasGroundedWheel, float minGrip, float fallback)
        {
            // NaN fails the >= test, so a NaN grounded minimum falls through to the fallback.
            if (hasGroundedWheel && minGrip >= 0f && !float.IsInfinity(minGrip)) return minGrip;
            if (!(fallback >= 0f) || float.IsInfinity(fallback)) return 0f;
            return fallback;
        }

        /// <summary>Conservative braking distance using a margin-scaled mu on flat ground, plus ten meters.</summary>
        public static float AiStoppingLookAhead(float speed, float muLongitudinal, float minimum)
        {
            // float.MaxValue stands for an unbounded look-ahead when grip is unusable or the speed
            // is non-finite.
            if (!(muLongitudinal > 0f) || float.IsInfinity(muLongitudinal) || float.IsNaN(speed) || float.IsInfinity(speed)) return float.MaxValue;
            if (!(minimum >= 0f) || float.IsInfinity(minimum)) minimum = 0f;
            // This is v² / (2·mu·margin·g) with g = 9.81, plus a fixed 10 m. Example: speed 30 and
            // mu 1 give 900 / 17.658 ≈ 51.0, plus 10 ≈ 61.0 m.
            double distance = (double)speed * speed / (2.0 * muLongitudinal * AiBrakeGripMargin * 9.81) + 10.0;
            return (float)System.Math.Min(float.MaxValue, System.Math.Max(minimum, distance));
        }

        /// <summary>Lateral-friction corner speed with a grip margin. The radius is floored at one meter.</summary>
        public static float AiCornerSpeed(float muLateral, float radius, float margin)
        {
            if (float.IsNaN(muLateral) || float.IsInfinity(muLateral) || float.IsNaN(radius) || float.IsInfinity(radius) || float.IsNaN(margin) || float.IsInfinity(margin)) return 0f;
            // This is v = sqrt(mu·margin·g·r). Example: mu 1, margin 1 and radius 50 give
            // sqrt(490.5) ≈ 22.1 m/s. Negative grip is clamped to zero, which yields speed 0.
            return RCCP_Math.Sqrt(RCCP_Math.Max(0f, muLateral * margin) * 9.81f * RCCP_Math.Max(radius, 1f));
        }

        /// <summary>Speed from which the supplied margin-scaled longitudinal grip can reach a target speed within its distance.</summary>
        public static float AiApproachSpeed(float cornerSpeed, float distance, float muLongitudinal, float margin)
        {
            if (float.IsNaN(cornerSpeed) || float.IsInfinity(cornerSpeed)) return 0f;
            if (float.IsNaN(distance) || float.IsInfinity(distance) || float.IsNaN(muLongitudinal) || float.IsInfinity(muLongitudinal) || float.IsNaN(margin) || float.IsInfinity(margin)) return RCCP_Math.Max(0f, cornerSpeed);
            // This is v0² = vc² + 2·a·d with a = mu·margin·g. Example: corner 20 m/s, mu 0.9,
            // margin 1, distance 50 m give sqrt(400 + 882.9) ≈ 35.8 m/s.
            return RCCP_Math.Sqrt(cornerSpeed * cornerSpeed + 2f * RCCP_Math.Max(0f, muLongitudinal * margin) * 9.81f * RCCP_Math.Max(0f, distance));
        }

        /// <summary>Multiplier from 1.0 down to AiThrottleFloor based on the driven-wheel combined-slip peak above one. Returns one below the AI engage speed.</summary>
        public static float AiThrottleScale(float forwardSpeed, float drivenCombinedPeakUnits)
        {
            if (float.IsNaN(forwardSpeed) || float.IsInfinity(forwardSpeed) || float.IsNaN(drivenCombinedPeakUnits) || float.IsInfinity(drivenCombinedPeakUnits)) return 1f;
            // The absolute value makes reversing above 3 m/s engage the limiter too.
            if (RCCP_Math.Abs(forwardSpeed) < AiThrottleEngageSpeed) return 1f;
            float scale = (drivenCombinedPeakUnits - AiThrottleSlipStart) / (AiThrottleSlipFull - AiThrottleSlipStart);
            // The 0.8 constant serves as the slope. Peak 1.5 gives scale 0.5 and a result of 0.6,
            // and peak 2 reaches the 0.2 floor. Below 1 the scale goes negative and the result is
            // capped at 1.
            return RCCP_Math.Min(1f, RCCP_Math.Max(AiThrottleFloor, 1f - 0.8f * scale));
        }

        /// <summary>True when a grounded, braked wheel's longitudinal peak-units reach the ABS release point.</summary>
        public static bool AbsRelease(float longitudinalPeakUnits, float brakeInput, bool grounded)
        {
            return grounded && brakeInput > 0.01f && longitudinalPeakUnits >= RCCP_WheelSolverMath.AbsReleasePeakUnits;
        }

        /// <summary>ABS intensity scaled by (1 - handbrake), with that factor clamped to [0, 1].</summary>
        public static float AbsCutRequest(float absIntensity, float handbrakeInput)
        {
            // Handbrake 1 removes ABS entirely, and negative handbrake input is clamped so the
            // factor never exceeds 1.
            return absIntensity * System.Math.Min(1f, System.Math.Max(0f, 1f - handbrakeInput));
        }
        #endregion

        #region Wheel-bounds closest-point solver.

        /// <summary>Closest point on the wheel bounds: the position is taken into the steered wheel frame, the lateral offset is clamped to half the width and the radial offset to the radius, then transformed back to world space.</summary>
        public static UnityEngine.Vector3 ClosestPointOnWheelBounds(UnityEngine.Vector3 position, UnityEngine.Vector3 hub, UnityEngine.Quaternion wheelRotation, float steerDeg, float radius, float width)
        {
            float steerRad = steerDeg * (float)(System.Math.PI / 180f);
            // This is local +X rotated by the steer angle about the wheel's local up, giving the
            // axle direction used as the lateral axis.
            UnityEngine.Vector3 steerForward = wheelRotation * new UnityEngine.Vector3(RCCP_Math.Cos(steerRad), 0f, -RCCP_Math.Sin(steerRad));
            UnityEngine.Vector3 local = position - hub;
            float lateral = UnityEngine.Vector3.Dot(local, steerForward);
            UnityEngine.Vector3 radialOffset = local - steerForward * lateral;
            float halfWidth = width * 0.5f;
            // Clamping the axial offset to half the width and the radial offset to the radius
            // bounds the point to a solid cylinder around the hub.
            return hub + steerForward * UnityEngine.Mathf.Clamp(lateral, -halfWidth, halfWidth) + UnityEngine.Vector3.ClampMagnitude(radialOffset, radius);
        }
        #endregion

        #region Teleport guard arithmetic.

        /// <summary>True when the actual motion departs from both the previous-velocity and current-velocity predictions.</summary>
        public static bool IsTeleport(UnityEngine.Vector3 lastPosition, UnityEngine.Vector3 lastVelocity, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity, float h)
        {
            UnityEngine.Vector3 actual = position - lastPosition;
            UnityEngine.Vector3 predictedPrevious = actual - lastVelocity * h;
            // The tolerance is 0.5 m plus half the predicted step length. Motion explained by
            // either the previous or the current velocity counts as no teleport, so a sharp
            // velocity change from a collision within one step is not flagged.
            if (predictedPrevious.magnitude <= 0.5f + 0.5f * lastVelocity.magnitude * h) return false;
            UnityEngine.Vector3 predictedCurrent = actual - velocity * h;
            return predictedCurrent.magnitude > 0.5f + 0.5f * velocity.magnitude * h;
        }
        #endregion

        #region Before-hit raycast tweak.

        /// <summary>Moves a raycast hit distance one ULP toward zero.</summary>
        public static float BeforeHitDistance(float distance) { return System.BitConverter.Int32BitsToSingle(System.BitConverter.SingleToInt32Bits(distance) - 1); }
        #endregion

        #region Solve cache and slip readouts.

        /// <summary>Builds body-local wheel position, anchor, spin axis, forward, and the cached solver constants from the converted wheel.</summary>
        public static RCCP_WheelSolverConstants ComputeConstants(UnityEngine.Vector3 bodyPosition, UnityEngine.Quaternion bodyRotation, UnityEngine.Vector3 wheelPosition, UnityEngine.Quaternion wheelRotation, UnityEngine.Vector3 engineCenter, float lossyScaleY, in RCCP_ConvertedWheel converted, float sprungMass, float antiRoll)
        {
            // The conjugate is the inverse only for a unit quaternion, so bodyRotation must be
            // normalized or every local vector below gets scaled.
            UnityEngine.Quaternion inverse = new UnityEngine.Quaternion(-bodyRotation.x, -bodyRotation.y, -bodyRotation.z, bodyRotation.w);
            UnityEngine.Vector3 anchor = wheelPosition + wheelRotation * (engineCenter * lossyScaleY);
            return new RCCP_WheelSolverConstants {
                localWheelPosition = inverse * (wheelPosition - bodyPosition), localAnchor = inverse * (anchor - bodyPosition),
                localAxis = inverse * wheelRotation * UnityEngine.Vector3.up, localForward = inverse * wheelRotation * UnityEngine.Vector3.forward,
                radius = converted.contact.radius, travel = converted.contact.travel, forceAppPointDistance = converted.forceAppPointDistance,
                inertia = converted.inertia, sprungMass = sprungMass, antiRoll = antiRoll
            };
        }

        /// <summary>Scales the slip ratio for the slip readout relative to its peak. A zero peak gives a zero readout.</summary>
        public static float LegacyForwardSlip(float slipRatio, float peakSlipRatio)
        {
            // Slip equal to its peak reads 0.4. Example: slip 0.1 with peak 0.1 gives 0.4.
            if (peakSlipRatio != 0f) return LegacyForwardPeakReadout * slipRatio / peakSlipRatio;
            return 0f;
        }


        /// <summary>Scales the lateral slip for the slip readout relative to its peak, with inverted sign. A zero peak gives a zero readout.</summary>
        public static float LegacySidewaysSlip(float slipLateral, float peakSlipLateral)
        {
            // The readout sign is opposite to slipLateral, and slip at its peak reads magnitude
            // 0.249.
            if (peakSlipLateral != 0f) return -LegacySidewaysPeakReadout * slipLateral / peakSlipLateral;
            return 0f;
        }
        #endregion

        /// <summary>Wraps an angle into [0, 6.2831855). Non-finite input returns 0.</summary>
        public static float WrapSpin(float radians)
        {
            const float TwoPi = 6.2831855f;
            float m = (radians % TwoPi);
            if (m < 0f) m += TwoPi;
            // Float rounding can make m equal TwoPi, for example when a tiny negative remainder
            // has TwoPi added. NaN from non-finite input also fails this test, so both cases
            // return 0 and the result stays in [0, TwoPi).
            if (!(m < TwoPi)) return 0f;
            return m;
        }
    }
}
