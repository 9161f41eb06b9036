/*
 * Types for turning a legacy wheel description into the newer wheel settings. The legacy input
 * holds the radius, suspension values and a two-point friction curve per axis. The converted
 * result bundles contact, suspension and tire settings, with flags naming what the conversion
 * clamped or found invalid. The serialized per-wheel data is edited in the Inspector and carries a
 * hidden copy of the source curve.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    [Flags]
    public enum RCCP_ConversionFlags
    {
        /// <summary>
        /// Bit flags that combine; for example PeakSlipClamped with InvalidCurve is 8 + 32 = 40,
        /// and None (0) means no flag is set.
        /// </summary>
        None = 0,
        PeakSlipRelative = 1,
        SharpnessRelative = 2,
        SlideGripClamped = 4,
        PeakSlipClamped = 8,
        BumpStopClamped = 16,
        InvalidCurve = 32
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_ConvertedWheel
    {
        public RCCP_ContactSettings contact;
        public RCCP_SuspensionSettings suspension;
        public RCCP_TireAuthoring tire;
        public float inertia;
        public float forceAppPointDistance;
        public RCCP_ConversionFlags flags;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_LegacyWheelData
    {
        public float radius;
        public float suspensionDistance;
        public float targetPosition;
        public float spring;
        public float damper;
        public float forceAppPointDistance;
        public float lossyScaleY;
        public float wheelMass;
        /// <summary>
        /// Each curve axis, forward and sideways, is stored as an extremum pair and an asymptote
        /// pair of slip and value.
        /// </summary>
        public float fwdExtremumSlip;
        public float fwdExtremumValue;
        public float fwdAsymptoteSlip;
        public float fwdAsymptoteValue;
        public float sideExtremumSlip;
        public float sideExtremumValue;
        public float sideAsymptoteSlip;
        public float sideAsymptoteValue;
    }

    [Serializable]
    [MovedFrom(true, "", null, null)]
    public struct RCCP_TireSource
    {
        public float fwdExtremumSlip;
        public float fwdExtremumValue;
        public float fwdAsymptoteSlip;
        public float fwdAsymptoteValue;
        public float sideExtremumSlip;
        public float sideExtremumValue;
        public float sideAsymptoteSlip;
        public float sideAsymptoteValue;
    }

    [Serializable]
    [MovedFrom(true, "", null, null)]
    public struct RCCP_WheelData
    {
        /// <summary>
        /// Range and Min only limit the Inspector field; values assigned from code are not clamped.
        /// A default-constructed struct holds 0 in every field, which lies below the Inspector
        /// minimum of 1 for damperReboundRatio, 0.08 for contactPatchWidth and 0.02 for
        /// maxStepHeight.
        /// </summary>
        [Tooltip("Sets the spring rate increase at full compression, from 0 to 3 (unitless). A value of 0 gives a linear spring.")]
        [Range(0f, 3f)]
        public float springProgression;

        [Tooltip("Sets rebound damping divided by bump damping, from 1 to 4 (unitless). A value of 1 gives equal damping.")]
        [Range(1f, 4f)]
        public float damperReboundRatio;

        [Tooltip("Sets the bump stop zone, from 0 to 0.10 m in world space. A value of 0 disables the stop.")]
        [Range(0f, 0.1f)]
        public float bumpStopZone;

        [Tooltip("Sets the droop stop zone, from 0 to 0.08 m in world space. A value of 0 disables the stop.")]
        [Range(0f, 0.08f)]
        public float droopStopZone;

        [Tooltip("Sets the sprung mass override, in kg. Use 0 for automatic mass, or a positive value for a manual mass.")]
        [Min(0f)]
        public float sprungMassOverride;

        [Tooltip("Sets the contact patch width, from 0.08 to 0.45 m in world space. Transform scale does not change this value.")]
        [Range(0.08f, 0.45f)]
        public float contactPatchWidth;

        [Tooltip("Sets the maximum step height that the wheel detects, from 0.02 to 0.5 m in world space. Transform scale does not change this value.")]
        [Range(0.02f, 0.5f)]
        public float maxStepHeight;

        [Tooltip("Tire values use the units and ranges shown in each field. If a legacy friction curve changes, the tire values for that axis are derived again. Hand-edited values stay while that curve is unchanged.")]
        public RCCP_TireAuthoring tire;

        /// <summary>
        /// HideInInspector removes this from the Inspector but keeps it serialized; it holds the
        /// eight forward and sideways curve values in the same layout as the legacy wheel data.
        /// </summary>
        [HideInInspector]
        public RCCP_TireSource tireSource;
    }
}
