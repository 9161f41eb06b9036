using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Handling upgrade: raises the strength of the traction helper. Level 0 is the stock value, level 5 the stock value times the efficiency.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_VehicleUpgrade_Handling : RCCP_Component, IRCCP_UpgradeComponent
    {
        [Tooltip("The upgrade level, 0 (stock) to 5.")]
        [Range(0, 5)]
        public int level;

        [Tooltip("The stock traction helper strength; 0 or less takes the vehicle's value when it starts.")]
        public float defHandling = -1f;

        [Tooltip("The multiplier of the stock value at the highest level.")]
        [Min(1f)]
        public float efficiency = 1.5f;

        public void Initialize(RCCP_CarController connectedCarController)
        {
            if (defHandling <= 0f && connectedCarController.Stability)
                defHandling = connectedCarController.Stability.tractionHelperStrength;
        }

        /// <summary>
        /// Sets the level (kept within 0..5) and puts its value on the vehicle.
        /// </summary>
        public void UpdateLevel(int newLevel)
        {
            level = Mathf.Clamp(newLevel, 0, RCCP_VehicleUpgrade_UpgradeManager.MaximumLevel);

            if (defHandling > 0f && CarController.Stability)
                CarController.Stability.tractionHelperStrength = RCCP_VehicleUpgrade_UpgradeManager.ValueAt(defHandling, efficiency, level);
        }
    }
}
