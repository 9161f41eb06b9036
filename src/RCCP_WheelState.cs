using UnityEngine;

namespace QualeVo {
    /// <summary>
    /// Fast-stage wheel memory.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true)]
    public struct RCCP_WheelState {
        /// <summary>Wheel angular velocity in rad/s about the hub axle.</summary>
        public float omega;
        /// <summary>Signed longitudinal slip.</summary>
        public float slipRatio;
        /// <summary>Signed lateral slip.</summary>
        public float slipLateral;
        /// <summary>Clutch-lock pseudo-drag intensity in 0..1.</summary>
        public float lock01;
        /// <summary>True when the tire is grounded.</summary>
        public bool tireGrounded;
        /// <summary>Rolling spin angle, used for wheel presentation.</summary>
        public float spinAngle;
        /// <summary>
        /// Reset clears these along with the rest, so suspension and contact history restart from
        /// default.
        /// </summary>
        public RCCP_SuspensionMemory suspension;
        public RCCP_ContactMemory contact;

        public void Reset() {
            // Assigning default zeroes every field, giving zero spin, no slip, no lock and an
            // ungrounded tire.
            this = default(RCCP_WheelState);
        }
    }
}
