using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
namespace QualeVo {

    /// <summary>
    /// Applies a neon material to the player vehicle's neon underglow via its RCCP_Customizer's
    /// RCCP_Neon_Manager. Attach to each UI button and assign a Material.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/Modification/RCCP UI Neon Button")]
    [MovedFrom(true)]
    public class RCCP_UI_Neon : RCCP_UIComponent {

        [Tooltip("The material that this button applies to the neon underglow of the player vehicle. The vehicle must have an RCCP_Customizer with a neon manager. Use a material from the Neons list of the neon manager, because the loadout saves the list index.")]
        public Material material;

        /// <summary>
        /// Silently does nothing unless a player vehicle with a customizer and a neon manager
        /// exists, so buttons can stay wired when no car is loaded.
        /// </summary>
        public void Upgrade() {

            RCCP_CarController vehicle = RCCPSceneManager.activePlayerVehicle;
            if (!vehicle)
                return;

            if (!vehicle.Customizer)
                return;

            if (!vehicle.Customizer.NeonManager)
                return;

            vehicle.Customizer.NeonManager.Upgrade(material);

        }

    }

}
