using UnityEngine;

namespace QualeVo {

    /// <summary>
    /// Waypoint for RCCP's path driver. You can enable/disable the waypoints as you want.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true)]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/AI/RCCP Waypoint")]
    public class RCCP_Waypoint : RCCP_GenericComponent {

        /// <summary>
        /// Optional target speed in km/h when reaching this waypoint.
        /// Zero means waypoint speed is not used.
        /// The AI may brake before the waypoint and can even choose a lower
        /// speed while navigating to it for grip/collision reasons.
        /// </summary>
        [Tooltip("Sets the target speed in km/h at this waypoint. Zero keeps automatic speed planning. The AI brakes before reaching the waypoint and can choose a lower speed for grip or obstacles.")]
        [Min(0f)]
        public float targetSpeed = 0f;

    }

}
