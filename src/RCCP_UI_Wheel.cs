/*
 * Button handler that passes its wheel index to the wheel manager of the active player vehicle's
 * customizer when OnClick is called. If the vehicle, its customizer or its wheel manager is
 * missing, the click does nothing.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Upgrades selected wheel from the RCCP UI.
    /// </summary>
    [MovedFrom(true, sourceNamespace: "")]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/Modification/RCCP UI Wheel Button")]
    public class RCCP_UI_Wheel : RCCP_UIComponent
    {

        [Min(0), Tooltip("The index of the wheel set in the Wheels list of the RCCP_ChangableWheels asset. A click on this button puts this wheel set on the player vehicle.")]
        public int wheelIndex = 0;     // Index of the wheel.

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

            if (!vehicle.Customizer.WheelManager)
                return;

            // The index goes through unchecked. Any range handling is left to the wheel manager's
            // UpdateWheel.
            vehicle.Customizer.WheelManager.UpdateWheel(wheelIndex);

        }

    }

}
