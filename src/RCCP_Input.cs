using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The vehicle's input stage. Its steering limiter settings are read by the wheel solver.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Input : RCCP_Component
    {
        [Tooltip("Limits the steering of grounded steering wheels to the tires' peak slip angle at speed, so the front does not wash out.")]
        public bool steeringLimiter = true;

        [Tooltip("How much of the limit applies, from 0 (none) to 1 (all).")]
        [Range(0f, 1f)]
        public float steeringLimiterMultiplier = 1f;
    }
}
