/*
 * Holds the five numbers of a wheel friction curve in a serializable struct and copies them field
 * by field to and from Unity's WheelFrictionCurve. A value makes the round trip through ToCurve
 * and FromCurve without change, including stiffness.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [Serializable]
    [MovedFrom(true, "", null, null)]
    public struct RCCP_WheelFriction
    {
        [Min(0f), Tooltip("Slip at peak grip.")] public float extremumSlip;
        [Min(0f), Tooltip("Peak grip multiplier.")] public float extremumValue;
        [Min(0f), Tooltip("Slip at sliding grip.")] public float asymptoteSlip;
        [Min(0f), Tooltip("Sliding grip multiplier.")] public float asymptoteValue;
        /// <summary>
        /// Stiffness is not read by any other code in this struct. It is still copied both ways, so
        /// a curve that is imported keeps its value.
        /// </summary>
        [Min(0f), Tooltip("Legacy curve stiffness retained for import compatibility.")]
        public float stiffness;

        public WheelFrictionCurve ToCurve()
        {
            return new WheelFrictionCurve
            {
                extremumSlip = extremumSlip, extremumValue = extremumValue,
                asymptoteSlip = asymptoteSlip, asymptoteValue = asymptoteValue,
                stiffness = stiffness
            };
        }

        public static RCCP_WheelFriction FromCurve(WheelFrictionCurve curve)
        {
            return new RCCP_WheelFriction
            {
                extremumSlip = curve.extremumSlip, extremumValue = curve.extremumValue,
                asymptoteSlip = curve.asymptoteSlip, asymptoteValue = curve.asymptoteValue,
                stiffness = curve.stiffness
            };
        }
    }
}
