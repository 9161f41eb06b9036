using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Brake upgrade: raises the brake torque of every axle by the same factor. Level 0 is the stock torque, level 5
    /// the stock torque times the efficiency.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_VehicleUpgrade_Brake : RCCP_Component, IRCCP_UpgradeComponent
    {
        [Tooltip("The upgrade level, 0 (stock) to 5.")]
        [Range(0, 5)]
        public int level;

        [Tooltip("The stock brake torque of the front axle, in Nm; 0 or less takes the vehicle's value when it starts.")]
        public float defBrake = -1f;

        [Tooltip("The multiplier of the stock value at the highest level.")]
        [Min(1f)]
        public float efficiency = 1.3f;

        private RCCP_Axle[] axles = new RCCP_Axle[0];
        private float[] stockTorques = new float[0];

        public void Initialize(RCCP_CarController connectedCarController)
        {
            axles = connectedCarController.GetComponentsInChildren<RCCP_Axle>(true);
            stockTorques = new float[axles.Length];

            for (int i = 0; i < axles.Length; i++)
                stockTorques[i] = axles[i].maxBrakeTorque;

            if (defBrake <= 0f && connectedCarController.FrontAxle)
                defBrake = connectedCarController.FrontAxle.maxBrakeTorque;
        }

        /// <summary>
        /// Sets the level (kept within 0..5) and puts its torque on the axles.
        /// </summary>
        public void UpdateLevel(int newLevel)
        {
            level = Mathf.Clamp(newLevel, 0, RCCP_VehicleUpgrade_UpgradeManager.MaximumLevel);
            float factor = RCCP_VehicleUpgrade_UpgradeManager.ValueAt(1f, efficiency, level);

            // The front axle follows the stock torque of the upgrade; the others keep their own stock torques.
            for (int i = 0; i < axles.Length; i++)
                axles[i].maxBrakeTorque = (axles[i] == CarController.FrontAxle && defBrake > 0f ? defBrake : stockTorques[i]) * factor;
        }
    }
}
