/*
 * Button handler that passes its index to the siren manager of the active player vehicle when
 * Upgrade is called. If the vehicle, its customizer or its siren manager is missing, the call
 * returns with no change.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Upgrades selected siren from the RCCP UI.
    /// </summary>
    [MovedFrom(true, sourceNamespace: "")]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/Modification/RCCP UI Siren Button")]
    public class RCCP_UI_Siren : RCCP_UIComponent
    {

        [Min(0), Tooltip("The index of the siren in the Sirens list of the siren manager on the player vehicle. A click on this button shows this siren and hides the others. The index must be inside the Sirens list.")]
        public int index = 0;          // Index of the selected siren.

        /// <summary>
        /// Selected siren.
        /// </summary>
        public void Upgrade()
        {

            // The vehicle is looked up on every call and not cached, so the button acts on
            // whichever vehicle is the active player vehicle at click time.
            RCCP_CarController vehicle = RCCPSceneManager.activePlayerVehicle;

            if (!vehicle)
                return;

            if (!vehicle.Customizer)
                return;

            if (!vehicle.Customizer.SirenManager)
                return;

            vehicle.Customizer.SirenManager.Upgrade(index);

        }

    }

}
