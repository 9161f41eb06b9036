/*
 * Serializable inspector settings that Step reads on every call, so edits take effect on the next
 * update. Each travel and angle is reached at 1 g, the cap Step applies to acceleration, and it
 * also serves as that axis's clamp limit. The Min attributes only guard inspector edits; Step
 * separately maps negative or non-finite values to zero.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Optional acceleration-driven hood camera motion. It is disabled by
    /// default so that all existing views remain unchanged until opted in.
    /// </summary>
    [MovedFrom(true)]
    [Serializable]
    public sealed class RCCP_HoodMotionSettings
    {
        /// <summary>
        /// When false, Step resets the view to rest on each call.
        /// </summary>
        [Tooltip("Enable camera movement from vehicle acceleration. Disabled by default to preserve existing views.")]
        public bool enabled = false;
        [Min(0.0f)]
        [InspectorName("Acceleration travel (m)")]
        [Tooltip("Maximum backward travel at 1 g of forward acceleration, in meters. Default: 0.03 m.")]
        public float accelerationTravel = 0.03f;
        [Min(0.0f)]
        [InspectorName("Acceleration pitch (degrees)")]
        [Tooltip("Maximum upward pitch at 1 g of forward acceleration, in degrees. Default: 1 degree.")]
        public float accelerationPitch = 1.0f;
        /// <summary>
        /// Also the forward clamp limit on the z offset, while accelerationTravel bounds the
        /// backward side.
        /// </summary>
        [Min(0.0f)]
        [InspectorName("Braking travel (m)")]
        [Tooltip("Maximum forward travel at 1 g of backward acceleration, in meters. Also applies when accelerating in reverse. Default: 0.04 m.")]
        public float brakingTravel = 0.04f;
        [Min(0.0f)]
        [InspectorName("Braking pitch (degrees)")]
        [Tooltip("Maximum downward pitch at 1 g of backward acceleration, in degrees. Default: 1.5 degrees.")]
        public float brakingPitch = 1.5f;
        [Min(0.0f)]
        [InspectorName("Cornering travel (m)")]
        [Tooltip("Maximum outward travel at 1 g of lateral acceleration, in meters. Default: 0.02 m.")]
        public float corneringTravel = 0.02f;
        [Min(0.0f)]
        [InspectorName("Cornering roll (degrees)")]
        [Tooltip("Maximum outward roll at 1 g of lateral acceleration, in degrees. Default: 1 degree.")]
        public float corneringRoll = 1.0f;
        /// <summary>
        /// Step uses 2 divided by this value as the spring frequency, so 0.12 s gives about 16.7
        /// per second. Non-finite values fall back to 0.12 s.
        /// </summary>
        [Min(0.02f)]
        [InspectorName("Response time (s)")]
        [Tooltip("Controls how quickly movement builds and settles. Smaller values respond faster. Default: 0.12 s, settling in about 0.6 s.")]
        public float responseTime = 0.12f;
    }
}
