using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Speed upgrade: raises the engine's top speed. Level 0 is the stock value, level 5 the stock value times the efficiency.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_VehicleUpgrade_Speed : RCCP_Component, IRCCP_UpgradeComponent
    {
        [Tooltip("The upgrade level, 0 (stock) to 5.")]
        [Range(0, 5)]
        public int level;

        [Tooltip("The stock top speed, in km/h; 0 or less takes the vehicle's value when it starts.")]
        public float defMaxSpeed = -1f;

        [Tooltip("The multiplier of the stock value at the highest level.")]
        [Min(1f)]
        public float efficiency = 1.1f;

        public void Initialize(RCCP_CarController connectedCarController)
        {
            if (defMaxSpeed <= 0f && connectedCarController.Engine)
                defMaxSpeed = connectedCarController.Engine.maximumSpeed;
        }

        /// <summary>
        /// Sets the level (kept within 0..5) and puts its value on the vehicle.
        /// </summary>
        public void UpdateLevel(int newLevel)
        {
            level = Mathf.Clamp(newLevel, 0, RCCP_VehicleUpgrade_UpgradeManager.MaximumLevel);

            if (defMaxSpeed > 0f && CarController.Engine)
                CarController.Engine.maximumSpeed = RCCP_VehicleUpgrade_UpgradeManager.ValueAt(defMaxSpeed, efficiency, level);
        }
    }
}
