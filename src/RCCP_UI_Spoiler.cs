/*
 * Button handler that passes its index to the spoiler manager of the active player vehicle when
 * OnClick is called. If the vehicle, its customizer or its spoiler manager is missing, the click
 * does nothing.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Upgrades selected spoiler from the RCCP UI.
    /// </summary>
    [MovedFrom(true, sourceNamespace: "")]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/Modification/RCCP UI Spoiler Button")]
    public class RCCP_UI_Spoiler : RCCP_UIComponent
    {

        [Min(0), Tooltip("The index of the spoiler in the Spoilers list of the spoiler manager on the player vehicle. A click on this button shows this spoiler and hides the others.")]
        public int index = 0;  // selected spoiler id

        /// <summary>
        /// Called on user input.
        /// </summary>
        public void OnClick()
        {

            // The vehicle is read from the scene manager on each click and not stored, so a
            // vehicle change between clicks is picked up automatically.
            RCCP_CarController vehicle = RCCPSceneManager.activePlayerVehicle;

            if (!vehicle)
                return;

            if (!vehicle.Customizer)
                return;

            if (!vehicle.Customizer.SpoilerManager)
                return;

            vehicle.Customizer.SpoilerManager.Upgrade(index);

        }

    }

}
