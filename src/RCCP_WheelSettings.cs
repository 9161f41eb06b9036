/*
 * Holds the values the custom solver is configured with for one wheel: geometry, mass, suspension
 * rates, rest position, force height, initial steer and a friction curve per axis. Default
 * supplies a standard road wheel; center and steerAngle, which it does not set, stay zero.
 */
using System;
using UnityEngine;

namespace QualeVo {
    /// <summary>
    /// Custom solver wheel settings.
    /// </summary>
    [Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true)]
    public struct RCCP_WheelSettings {
        /// <summary>
        /// The Min and Range attributes only limit inspector input; values assigned from code are
        /// not clamped.
        /// </summary>
        [Tooltip("Wheel radius in local meters."), Min(0f)] public float radius;
        [Tooltip("Wheel mass in kilograms."), Min(0f)] public float mass;
        [Tooltip("Wheel center relative to its transform, in meters.")] public Vector3 center;
        [Tooltip("Suspension travel in local meters."), Min(0f)] public float suspensionDistance;
        [Tooltip("Suspension spring rate in N/m."), Min(0f)] public float spring;
        [Tooltip("Suspension damper rate in N s/m."), Min(0f)] public float damper;
        [Range(0f, 1f), Tooltip("Suspension rest position, from 0 to 1.")] public float targetPosition;
        [Tooltip("Force application height above the resting wheel bottom, in meters."), Min(0f)] public float forceAppPointDistance;
        [Tooltip("Legacy spin damping. The custom solver uses tire rolling resistance instead."), Min(0f)] public float wheelDampingRate;
        [Tooltip("Sets the initial wheel angle in degrees. A steering axle replaces this angle while driving.")] public float steerAngle;
        /// <summary>
        /// Default curves put forward extremum slip at 0.4 and sideways at 0.35, the same divisors
        /// RCCP_WheelConversion uses, so a default-shaped curve gets a peak-slip factor of exactly
        /// 1.
        /// </summary>
        [Tooltip("Longitudinal friction calibration.")] public RCCP_WheelFriction forwardFriction;
        [Tooltip("Lateral friction calibration.")] public RCCP_WheelFriction sidewaysFriction;

        /// <summary>Standard wheel default.</summary>
        public static RCCP_WheelSettings Default => new RCCP_WheelSettings {
            radius = 0.5f,
            mass = 20f,
            suspensionDistance = 0.2f,
            spring = 50000f,
            damper = 3500f,
            targetPosition = 0.4f,
            forceAppPointDistance = 0.1f,
            wheelDampingRate = 0.25f,
            forwardFriction = new RCCP_WheelFriction {
                extremumSlip = 0.4f,
                extremumValue = 1f,
                asymptoteSlip = 0.8f,
                asymptoteValue = 0.5f,
                stiffness = 1f
            },
            sidewaysFriction = new RCCP_WheelFriction {
                extremumSlip = 0.35f,
                extremumValue = 1f,
                asymptoteSlip = 0.5f,
                asymptoteValue = 0.75f,
                stiffness = 1f
            }
        };
    }
}
