/*
 * Upgrade button for one stat of the active player vehicle. OnClick calls the upgrade method that
 * matches upgradeClass on the vehicle's upgrade manager, then RefreshUI reads that stat's level
 * again and redraws each optional control that is assigned. OnEnable runs the same refresh, so the
 * controls match the stored state when the button appears. GetStatText builds the current and
 * next-level value from the vehicle's live value and the upgrade module's default and efficiency.
 * Both entry points do nothing when the vehicle, customizer or upgrade manager is missing.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;
using TMPro;

namespace QualeVo
{
    /// <summary>
    /// Upgrades selected part for the car from the RCCP UI. Button input upgrades the selected stat and shows the result on the optional controls. The legacy UI Text shows the level, the slider shows the filled levels, the preview fill shows the next level, and the TextMeshPro text shows the stat change (for example, 380 > 391 Nm).
    /// </summary>
    [MovedFrom(true, sourceNamespace: "")]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/Modification/RCCP UI Upgrade Button")]
    public class RCCP_UI_Upgrade : RCCP_UIComponent
    {

        /// <summary>
        /// One cap shared by the slider range, the preview fill divisor, the next-value
        /// interpolation and the check that drops the arrow from the stat text. The level itself
        /// comes from the upgrade manager, so this value only shapes the display.
        /// </summary>
        const int maximumLevel = 5; // maximum upgrade level (0-5)

        /// <summary>
        /// Upgradable classes.
        /// </summary>
        public enum UpgradeClass { Engine, Handling, Brake, Speed }

        [Tooltip("Selects the stat that this button upgrades (Engine, Handling, Brake or Speed). A click increases the stat of the player vehicle by one level, to a maximum of 5.")]
        public UpgradeClass upgradeClass = UpgradeClass.Engine;     // Upgradable component selection.

        [Tooltip("Optional. The legacy UI Text that shows the current upgrade level of this stat (0–5). The code updates the text when the button is enabled and after each click.")]
        public Text levelText;

        [Tooltip("Optional. The Slider that shows the current upgrade level of this stat. The code makes the slider non-interactable and sets its range to 0–5 with whole numbers.")]
        public Slider levelSlider;

        [Tooltip("Optional. The filled Image behind the slider fill that shows the next upgrade level as a preview. Set Image Type to Filled and Fill Method to Horizontal. At the maximum level, the code hides the preview.")]
        public Image previewFill;

        [Tooltip("Optional. The TextMeshPro text that shows the current stat value and the value at the next level (for example, 380 > 391 Nm). Engine shows torque, Brake shows front brake torque, and Speed shows maximum speed in km/h. Handling shows the traction helper strength as a percentage of the stock value.")]
        public TMP_Text statText;

        // Refreshes the visuals when the button is enabled.
        void OnEnable()
        {

            RCCP_CarController vehicle = RCCPSceneManager.activePlayerVehicle;

            if (!vehicle)
                return;

            if (!vehicle.Customizer)
                return;

            if (!vehicle.Customizer.UpgradeManager)
                return;

            RefreshUI(vehicle.Customizer.UpgradeManager);

        }

        /// <summary>
        /// Called on user input.
        /// </summary>
        public void OnClick()
        {

            RCCP_CarController vehicle = RCCPSceneManager.activePlayerVehicle;

            if (!vehicle)
                return;

            if (!vehicle.Customizer)
                return;

            if (!vehicle.Customizer.UpgradeManager)
                return;

            // There is no default case: a value outside the four enum names upgrades nothing, but
            // the refresh below still runs.
            switch (upgradeClass)
            {

                case UpgradeClass.Engine:

                    vehicle.Customizer.UpgradeManager.UpgradeEngine();
                    break;

                case UpgradeClass.Handling:

                    vehicle.Customizer.UpgradeManager.UpgradeHandling();
                    break;

                case UpgradeClass.Brake:

                    vehicle.Customizer.UpgradeManager.UpgradeBrake();
                    break;

                case UpgradeClass.Speed:

                    vehicle.Customizer.UpgradeManager.UpgradeSpeed();
                    break;

            }

            // Updates the visuals.
            RefreshUI(vehicle.Customizer.UpgradeManager);

        }

        /// <summary>
        /// Refreshes the visual upgrade controls from the saved upgrade state.
        /// </summary>
        public void RefreshUI(RCCP_VehicleUpgrade_UpgradeManager upgradeManager)
        {

            // RefreshUI is public, so this guard covers a missing manager passed by any caller.
            if (!upgradeManager)
                return;

            // Reads the current upgrade level of the selected stat.
            int currentLevel = 0;

            // currentLevel stays 0 when upgradeClass matches none of the cases.
            switch (upgradeClass)
            {

                case UpgradeClass.Engine:

                    currentLevel = upgradeManager.EngineLevel;
                    break;

                case UpgradeClass.Handling:

                    currentLevel = upgradeManager.HandlingLevel;
                    break;

                case UpgradeClass.Brake:

                    currentLevel = upgradeManager.BrakeLevel;
                    break;

                case UpgradeClass.Speed:

                    currentLevel = upgradeManager.SpeedLevel;
                    break;

            }

            if (levelText)
                levelText.text = currentLevel.ToString();

            if (levelSlider)
            {

                // Makes the slider display-only.
                levelSlider.interactable = false;
                levelSlider.minValue = 0f;
                levelSlider.maxValue = maximumLevel;
                levelSlider.wholeNumbers = true;
                // SetValueWithoutNotify keeps the refresh from firing the slider's onValueChanged
                // listeners.
                levelSlider.SetValueWithoutNotify(currentLevel);

            }

            if (previewFill)
            {

                // A capped level has no next level to preview.
                previewFill.enabled = currentLevel < maximumLevel;
                // The fill runs one step ahead of the current level. For example, level 2 gives
                // (2+1)/5 = 0.6. At level 5, (5+1)/5 = 1.2 clamps to 1, but the image is already
                // disabled by the line above.
                previewFill.fillAmount = Mathf.Clamp01((currentLevel + 1f) / maximumLevel);

            }

            if (statText)
                statText.text = GetStatText(upgradeManager, currentLevel);

        }

        string GetStatText(RCCP_VehicleUpgrade_UpgradeManager upgradeManager, int level)
        {

            // Values come from the car controller that the upgrade manager reports, not from the
            // scene manager's active vehicle.
            RCCP_CarController cc = upgradeManager.CarController;

            if (!cc)
                return "";

            // Reads the current vehicle value and the upgrade settings.
            float currentValue = 0f;
            // -1 means no default was read. Any default at or below zero is replaced later by the
            // live value, so the first level-up preview starts from the current value.
            float defaultValue = -1f;
            float efficiency = 1f;
            string unit = "";

            switch (upgradeClass)
            {

                case UpgradeClass.Engine:

                    // Each case returns an empty string when the vehicle part or the upgrade
                    // module it needs is missing, which leaves the stat text blank.
                    if (!cc.Engine || !upgradeManager.Engine)
                        return "";

                    currentValue = cc.Engine.maximumTorqueAsNM;
                    defaultValue = upgradeManager.Engine.defEngine;
                    efficiency = upgradeManager.Engine.efficiency;
                    unit = " Nm";
                    break;

                case UpgradeClass.Handling:

                    if (!cc.Stability || !upgradeManager.Handling)
                        return "";

                    currentValue = cc.Stability.tractionHelperStrength;
                    defaultValue = upgradeManager.Handling.defHandling;
                    efficiency = upgradeManager.Handling.efficiency;
                    break;

                case UpgradeClass.Brake:

                    if (!cc.FrontAxle || !upgradeManager.Brake)
                        return "";

                    // Brake reads only the front axle's maximum brake torque.
                    currentValue = cc.FrontAxle.maxBrakeTorque;
                    defaultValue = upgradeManager.Brake.defBrake;
                    efficiency = upgradeManager.Brake.efficiency;
                    unit = " Nm";
                    break;

                case UpgradeClass.Speed:

                    if (!cc.Engine || !upgradeManager.Speed)
                        return "";

                    currentValue = cc.Engine.maximumSpeed;
                    defaultValue = upgradeManager.Speed.defMaxSpeed;
                    efficiency = upgradeManager.Speed.efficiency;
                    unit = " km/h";
                    break;

            }

            // A new default vehicle uses its current value if no saved default exists yet.
            if (defaultValue <= 0f)
                defaultValue = currentValue;

            // Value at the next level.
            float nextValue = Mathf.Lerp(defaultValue, defaultValue * efficiency, (level + 1f) / maximumLevel);

            // Handling shows a percentage of the stock value.
            if (upgradeClass == UpgradeClass.Handling && defaultValue > 0f)
            {

                // Both values are divided by the default. A stock value of 0.5 with efficiency 1.2
                // at level 0 gives next = Lerp(0.5, 0.6, 0.2) = 0.52, so the text shows "100% >
                // 104%".
                currentValue = currentValue / defaultValue * 100f;
                nextValue = nextValue / defaultValue * 100f;
                unit = "%";

            }

            // At or above the cap there is no next level, so only the current value and its unit
            // are returned.
            if (level >= maximumLevel)
                return FormatStatValue(currentValue) + unit;

            // Example: default 380, efficiency 1.15, level 0 gives Lerp(380, 437, 0.2) = 391.4,
            // and the text reads "380 > 391 Nm".
            return FormatStatValue(currentValue) + " > " + FormatStatValue(nextValue) + unit;

        }

        // Keeps non-zero handling fractions visible.
        string FormatStatValue(float value)
        {

            // Values below 10 in magnitude keep two decimals, so 0.75 does not round away. Larger
            // values are rounded to whole numbers, for example 391.4 becomes 391.
            if (Mathf.Abs(value) < 10f)
                return value.ToString("F2");

            return Mathf.RoundToInt(value).ToString();

        }

    }

}
