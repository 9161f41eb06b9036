/*
 * Turns a legacy wheel's friction curves, transform scale and suspension values into the custom
 * solver's wheel data and runtime settings. FromLegacy fills the extras with fixed defaults,
 * converts the tire against the RoadCar baseline and keeps a snapshot of the eight curve values.
 * Convert then builds contact, suspension, tire and inertia from the legacy wheel plus that data.
 * SyncTire compares current curves with the snapshot and reconverts only the axis that changed.
 * Problems are reported as RCCP_ConversionFlags bits, not exceptions.
 */
using System;
using UnityEngine;

namespace QualeVo {
    /// <summary>
    /// Conversion from legacy friction curve values into the tire model.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true)]
    public static class RCCP_WheelConversion {
        // Scales applied to the legacy peak grip values.
        public const float LegacyGripScaleLongitudinal = 0.98f;
        public const float LegacyGripScaleLateral = 0.69f;
        /// <summary>
        /// Multiplies RoadCar's peak slip angle; a sideways extremum slip of 0.35 gives exactly
        /// this factor, and other slips scale it by their ratio to 0.35, clamped to 0.5..2.
        /// </summary>
        public const float LegacyPeakSlipAngleScale = 1.4f;
        public const float LegacyPeakSlipRatioScale = 2f;
        /// <summary>
        /// Not a scale: ConvertTire assigns it directly as loadSensitivity, while SyncTire keeps
        /// whatever loadSensitivity the tire already has.
        /// </summary>
        public const float LegacyLoadSensitivity = 0.25f;

        public static RCCP_TireSource SourceOf(in RCCP_LegacyWheelData w) {
            return new RCCP_TireSource {
                fwdExtremumSlip = w.fwdExtremumSlip,
                fwdExtremumValue = w.fwdExtremumValue,
                fwdAsymptoteSlip = w.fwdAsymptoteSlip,
                fwdAsymptoteValue = w.fwdAsymptoteValue,
                sideExtremumSlip = w.sideExtremumSlip,
                sideExtremumValue = w.sideExtremumValue,
                sideAsymptoteSlip = w.sideAsymptoteSlip,
                sideAsymptoteValue = w.sideAsymptoteValue
            };
        }

        public static RCCP_WheelData FromLegacy(in RCCP_LegacyWheelData w, out RCCP_ConversionFlags flags) {
            return new RCCP_WheelData {
                springProgression = 0f,
                damperReboundRatio = 1f,
                bumpStopZone = 0.03f,
                droopStopZone = 0.02f,
                sprungMassOverride = 0f,
                contactPatchWidth = 0.2f,
                maxStepHeight = 0.15f,
                tire = ConvertTire(in w, out flags),
                tireSource = SourceOf(in w)
            };
        }

        public static RCCP_ConvertedWheel Convert(in RCCP_LegacyWheelData w, float sprungMass) {
            RCCP_WheelData data = FromLegacy(in w, out RCCP_ConversionFlags tireFlags);
            RCCP_ConvertedWheel result = Convert(in w, in data, sprungMass);
            result.flags |= tireFlags;
            return result;
        }

        public static RCCP_ConvertedWheel Convert(in RCCP_LegacyWheelData w, in RCCP_WheelData d, float sprungMass) {
            // Only the Y component sizes radius, travel and force point, with its sign dropped, so
            // X or Z scale has no effect here.
            float scale = Math.Abs(w.lossyScaleY);
            float radius = w.radius * scale;
            float travel = w.suspensionDistance * scale;
            RCCP_ConversionFlags tireFlags = RCCP_ConversionFlags.None;
            // Runs only for its flags; the tire placed in the result is d.tire, so an edited
            // d.tire is kept while the flags describe w's curves.
            ConvertTire(in w, out tireFlags);
            // Inertia is that of a solid disc, 0.5 m r²: a 20 kg wheel of radius 0.5 at scale 1
            // gives 2.5.
            var result = new RCCP_ConvertedWheel {
                contact = RCCP_ContactSettings.Create(radius, travel),
                suspension = RCCP_SuspensionSettings.Create(
                    travel,
                    w.targetPosition,
                    w.spring,
                    w.damper,
                    RCCP_WheelSolverMath.SprungMassOrOverride(sprungMass, d.sprungMassOverride)),
                tire = d.tire,
                inertia = 0.5f * w.wheelMass * radius * radius,
                forceAppPointDistance = w.forceAppPointDistance * scale
            };
            result.suspension.springProgression = d.springProgression;
            result.suspension.damperReboundRatio = d.damperReboundRatio;
            result.suspension.bumpStopZone = d.bumpStopZone;
            result.suspension.droopStopZone = d.droopStopZone;
            result.contact.contactPatchWidth = d.contactPatchWidth;
            result.contact.maxStepHeight = d.maxStepHeight;
            // Flags a bump-stop zone wider than half of the (1 - targetPosition) share of scaled
            // travel; only the flag is set. Travel 0.2 with targetPosition 0.4 gives a limit of
            // 0.06, so the default 0.03 passes; at travel 0.1 the limit equals 0.03 and still
            // passes, as the test is strict.
            if (d.bumpStopZone > 0.5f * (1f - w.targetPosition) * travel) {
                tireFlags |= RCCP_ConversionFlags.BumpStopClamped;
            }
            result.flags = tireFlags;
            return result;
        }

        public static bool SyncTire(ref RCCP_WheelData d, in RCCP_LegacyWheelData w) {
            // Exact comparison with the snapshot; a NaN field never equals itself, so such a curve
            // counts as changed on every call.
            bool fwdChanged = w.fwdExtremumSlip != d.tireSource.fwdExtremumSlip ||
                              w.fwdExtremumValue != d.tireSource.fwdExtremumValue ||
                              w.fwdAsymptoteSlip != d.tireSource.fwdAsymptoteSlip ||
                              w.fwdAsymptoteValue != d.tireSource.fwdAsymptoteValue;
            bool sideChanged = w.sideExtremumSlip != d.tireSource.sideExtremumSlip ||
                               w.sideExtremumValue != d.tireSource.sideExtremumValue ||
                               w.sideAsymptoteSlip != d.tireSource.sideAsymptoteSlip ||
                               w.sideAsymptoteValue != d.tireSource.sideAsymptoteValue;
            if (!fwdChanged && !sideChanged) {
                return false;
            }
            RCCP_TireAuthoring road = RCCP_TireAuthoring.RoadCar();
            RCCP_ConversionFlags ignored = RCCP_ConversionFlags.None;
            // Only the changed axis is rewritten in place; the other axis and remaining tire
            // fields keep their values, and the flags are discarded.
            if (fwdChanged) {
                ConvertLongitudinal(in w, in road, ref d.tire, ref ignored);
            }
            if (sideChanged) {
                ConvertLateral(in w, in road, ref d.tire, ref ignored);
            }
            d.tireSource = SourceOf(in w);
            return true;
        }

        public static RCCP_TireAuthoring ConvertTire(in RCCP_LegacyWheelData w, out RCCP_ConversionFlags flags) {
            flags = RCCP_ConversionFlags.PeakSlipRelative | RCCP_ConversionFlags.SharpnessRelative;
            RCCP_TireAuthoring road = RCCP_TireAuthoring.RoadCar();
            // A copy of RoadCar, so fields the legacy curve cannot express keep baseline values
            // while road stays the unmodified reference for both axes.
            RCCP_TireAuthoring t = road;
            t.loadSensitivity = LegacyLoadSensitivity;
            ConvertLongitudinal(in w, in road, ref t, ref flags);
            ConvertLateral(in w, in road, ref t, ref flags);
            return t;
        }

        static void ConvertLongitudinal(in RCCP_LegacyWheelData w, in RCCP_TireAuthoring road, ref RCCP_TireAuthoring t,
            ref RCCP_ConversionFlags flags) {
            // Default curve, extremum (0.4, 1) and asymptote (0.8, 0.5): peak grip 0.98, slip
            // factor 0.4/0.4 = 1 so peakSlipRatio is twice RoadCar's, slide grip 0.5 if inside the
            // range, sharpness unchanged since 0.8/0.4 - 2 = 0.
            t.peakGripLongitudinal = w.fwdExtremumValue * LegacyGripScaleLongitudinal;
            t.peakSlipRatio = road.peakSlipRatio * LegacyPeakSlipRatioScale *
                              Clamp(w.fwdExtremumSlip / 0.4f, 0.5f, 2f,
                                out RCCP_ConversionFlags peakFlags, RCCP_ConversionFlags.PeakSlipClamped);
            flags |= peakFlags;
            t.slideGripLongitudinal = Clamp(w.fwdAsymptoteValue / w.fwdExtremumValue, RCCP_Tire.MinSlideGrip, RCCP_Tire.MaxSlideGrip,
                out RCCP_ConversionFlags gripFlags, RCCP_ConversionFlags.SlideGripClamped);
            flags |= gripFlags;
            // Each unit of asymptote-to-extremum slip ratio above 2 lowers sharpness by 0.1 from
            // RoadCar's, so ratio 3 gives road - 0.1; clamped without a flag.
            t.sharpnessLongitudinal = Math.Min(RCCP_Tire.MaxSharpness, Math.Max(RCCP_Tire.MinSharpness,
                road.sharpnessLongitudinal - 0.2f * (w.fwdAsymptoteSlip / w.fwdExtremumSlip - 2f) / 2f));
            // Runs after the divisions so it overwrites any infinity or NaN from a zero, negative
            // or NaN extremum; the negated test also catches NaN.
            if (!(w.fwdExtremumValue > 0f)) {
                t.peakGripLongitudinal = 0f;
                t.slideGripLongitudinal = road.slideGripLongitudinal;
                flags |= RCCP_ConversionFlags.InvalidCurve;
            }
            if (!(w.fwdExtremumSlip > 0f)) {
                t.peakSlipRatio = road.peakSlipRatio;
                t.sharpnessLongitudinal = road.sharpnessLongitudinal;
                flags |= RCCP_ConversionFlags.InvalidCurve;
            }
        }

        static void ConvertLateral(in RCCP_LegacyWheelData w, in RCCP_TireAuthoring road, ref RCCP_TireAuthoring t,
            ref RCCP_ConversionFlags flags) {
            // Default sideways curve, extremum (0.35, 1) and asymptote (0.5, 0.75): peak grip
            // 0.69, peakSlipAngleDeg 1.4 times RoadCar's, slide grip 0.75 if in range, sharpness
            // raised by about 0.057 before clamping.
            t.peakGripLateral = w.sideExtremumValue * LegacyGripScaleLateral;
            t.peakSlipAngleDeg = road.peakSlipAngleDeg * LegacyPeakSlipAngleScale *
                                 Clamp(w.sideExtremumSlip / 0.35f, 0.5f, 2f,
                out RCCP_ConversionFlags peakFlags, RCCP_ConversionFlags.PeakSlipClamped);
            flags |= peakFlags;
            t.slideGripLateral = Clamp(w.sideAsymptoteValue / w.sideExtremumValue, RCCP_Tire.MinSlideGrip, RCCP_Tire.MaxSlideGrip,
                out RCCP_ConversionFlags gripFlags, RCCP_ConversionFlags.SlideGripClamped);
            flags |= gripFlags;
            t.sharpnessLateral = Math.Min(RCCP_Tire.MaxSharpness, Math.Max(RCCP_Tire.MinSharpness,
                road.sharpnessLateral - 0.2f * (w.sideAsymptoteSlip / w.sideExtremumSlip - 2f) / 2f));
            if (!(w.sideExtremumValue > 0f)) {
                t.peakGripLateral = 0f;
                t.slideGripLateral = road.slideGripLateral;
                flags |= RCCP_ConversionFlags.InvalidCurve;
            }
            if (!(w.sideExtremumSlip > 0f)) {
                t.peakSlipAngleDeg = road.peakSlipAngleDeg;
                t.sharpnessLateral = road.sharpnessLateral;
                flags |= RCCP_ConversionFlags.InvalidCurve;
            }
        }

        /// <summary>Scales the lateral relaxation length and inversely the longitudinal relaxation ratio.</summary>
        public static void ScaleLateralRelaxation(ref RCCP_TireAuthoring t, float scale) {
            // Zero, negative, NaN or infinite scales leave t unchanged; otherwise the product of
            // length and ratio is kept, so scale 2 doubles one and halves the other.
            if (scale <= 0f || float.IsNaN(scale) || float.IsInfinity(scale)) {
                return;
            }
            t.relaxationLengthLateral *= scale;
            t.relaxationRatioLongitudinal /= scale;
        }

        /// <summary>Converts authored anti-roll force per suspension travel into stiffness.</summary>
        public static float AntiRollStiffness(float antirollForce, float suspensionDistance) {
            // Example: 1000 over 0.2 gives 5000; zero or negative travel returns 0 instead of
            // dividing.
            return suspensionDistance > 0f ? antirollForce / suspensionDistance : 0f;
        }

        static float Clamp(float value, float min, float max, out RCCP_ConversionFlags localFlags, RCCP_ConversionFlags flag) {
            localFlags = RCCP_ConversionFlags.None;
            // Values exactly on a bound are not flagged; NaN fails both tests, raises no flag and
            // comes back as NaN from Math.Max and Math.Min.
            if (value < min || value > max) {
                localFlags = flag;
            }
            return Math.Min(max, Math.Max(min, value));
        }
    }
}
