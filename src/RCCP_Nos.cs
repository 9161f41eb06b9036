using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Nitrous: while its control and the throttle are held and the bottle is not empty, the engine's torque is
    /// multiplied. The bottle lasts durationTime seconds and refills after a pause in use. Running it empty raises
    /// RCCP_Events.OnRCCPNosEmpty once, until it holds some again.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Nos : RCCP_Component
    {
        [Tooltip("Seconds of boost a full bottle gives.")]
        [Min(0.1f)]
        public float durationTime = 5f;

        [Tooltip("Seconds of boost left.")]
        [Min(0f)]
        public float timer = 5f;

        [Tooltip("Engine torque multiplier while the nitrous flows.")]
        [Min(1f)]
        public float torqueMultiplier = 1.5f;

        [Tooltip("Seconds without use before the bottle refills.")]
        [Min(0f)]
        public float regenerateTime = 2f;

        [Tooltip("Share of the bottle refilled per second.")]
        [Min(0f)]
        public float regenerateRate = 0.1f;

        /// <summary>
        /// True in a step the nitrous flows.
        /// </summary>
        [System.NonSerialized] public bool used;

        private bool _nosEmptyFired;
        private float idleTime;

        /// <summary>
        /// How full the bottle is, from 0 to 1.
        /// </summary>
        public float amount
        {
            get => Mathf.Clamp01(timer / durationTime);
            set => timer = Mathf.Clamp01(value) * durationTime;
        }

        /// <summary>
        /// Runs the bottle for this step and returns the engine torque multiplier.
        /// </summary>
        internal float Step(float nosInput, float throttle, float dt)
        {
            if (!isActiveAndEnabled)
                return 1f;

            used = nosInput > 0.5f && throttle > 0.5f && timer > 0f;

            if (used)
            {
                timer = Mathf.Max(0f, timer - dt);
                idleTime = 0f;
            }
            else if ((idleTime += dt) >= regenerateTime)
            {
                timer = Mathf.Min(durationTime, timer + regenerateRate * durationTime * dt);
            }

            if (timer > 0f)
            {
                _nosEmptyFired = false;
            }
            else if (!_nosEmptyFired)
            {
                _nosEmptyFired = true;
                RCCP_Events.Event_OnRCCPNosEmpty(CarController);
            }

            return used ? torqueMultiplier : 1f;
        }

        /// <summary>
        /// Lets the next time the bottle runs empty raise its empty event again (after the bottle was refilled from
        /// outside).
        /// </summary>
        internal void ClearEmptyLatch()
        {
            _nosEmptyFired = false;
        }
    }
}
