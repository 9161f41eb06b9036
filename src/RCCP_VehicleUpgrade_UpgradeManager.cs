/*
 * Finds the four performance upgrade components among its children, raises one level at a time,
 * and after each step writes all four levels into the customizer's loadout. Loading runs the other
 * way: UpdateLoadout passes the saved levels to each component's UpdateLevel, which clamps them to
 * 0..5. ValueAt is the level curve the components use.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The vehicle's performance upgrades: engine torque, handling (traction helper), brake torque and top speed,
    /// each from level 0 (stock) to 5. The loadout saves the levels.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_VehicleUpgrade_UpgradeManager : RCCP_Component, IRCCP_LoadoutComponent
    {
        /// <summary>
        /// The highest upgrade level.
        /// </summary>
        public const int MaximumLevel = 5;

        private RCCP_VehicleUpgrade_Engine engine;
        private RCCP_VehicleUpgrade_Handling handling;
        private RCCP_VehicleUpgrade_Brake brake;
        private RCCP_VehicleUpgrade_Speed speed;

        public RCCP_VehicleUpgrade_Engine Engine => Find(ref engine);
        public RCCP_VehicleUpgrade_Handling Handling => Find(ref handling);
        public RCCP_VehicleUpgrade_Brake Brake => Find(ref brake);
        public RCCP_VehicleUpgrade_Speed Speed => Find(ref speed);

        /// <summary>
        /// A missing component reads as level 0, so Save stores 0 for it.
        /// </summary>
        public int EngineLevel => Engine ? Engine.level : 0;
        public int HandlingLevel => Handling ? Handling.level : 0;
        public int BrakeLevel => Brake ? Brake.level : 0;
        public int SpeedLevel => Speed ? Speed.level : 0;

        /// <summary>
        /// The first match under this object, inactive ones included, is cached; while nothing is
        /// found the search repeats on every access.
        /// </summary>
        private T Find<T>(ref T cached) where T : Component
        {
            if (!cached)
                cached = GetComponentInChildren<T>(true);

            return cached;
        }

        public void UpgradeEngine()
        {
            // UpdateLevel clamps, so upgrading at level 5 leaves 5 but still saves.
            if (Engine)
                Engine.UpdateLevel(Engine.level + 1);

            // Save runs even when the component is missing.
            Save();
        }

        public void UpgradeHandling()
        {
            if (Handling)
                Handling.UpdateLevel(Handling.level + 1);

            Save();
        }

        public void UpgradeBrake()
        {
            if (Brake)
                Brake.UpdateLevel(Brake.level + 1);

            Save();
        }

        public void UpgradeSpeed()
        {
            if (Speed)
                Speed.UpdateLevel(Speed.level + 1);

            Save();
        }

        public void UpdateLoadout(MonoBehaviour component)
        {
            if (!(component is RCCP_Customizer customizer))
                return;

            if (Engine) Engine.UpdateLevel(customizer.loadout.engineLevel);
            if (Handling) Handling.UpdateLevel(customizer.loadout.handlingLevel);
            if (Brake) Brake.UpdateLevel(customizer.loadout.brakeLevel);
            if (Speed) Speed.UpdateLevel(customizer.loadout.speedLevel);
        }

        private void Save()
        {
            RCCP_Customizer customizer = CarController.Customizer;

            if (!customizer)
                return;

            // All four levels are written, not only the changed one, so the loadout always mirrors
            // the components.
            customizer.loadout.engineLevel = EngineLevel;
            customizer.loadout.handlingLevel = HandlingLevel;
            customizer.loadout.brakeLevel = BrakeLevel;
            customizer.loadout.speedLevel = SpeedLevel;
            customizer.Save();
        }

        /// <summary>
        /// The value at the level: the stock value at 0, the stock value times the efficiency at the highest level, in
        /// even steps between.
        /// </summary>
        public static float ValueAt(float stock, float efficiency, int level)
        {
            // Example: stock 300, efficiency 1.2, level 2 gives Lerp(300, 360, 0.4) = 324. Lerp
            // clamps its fraction, so levels past 5 stay at 360 and negative levels stay at 300.
            return Mathf.Lerp(stock, stock * efficiency, level / (float)MaximumLevel);
        }
    }
}
