/*
 * Applies a decal material to the active player vehicle through its customizer's decal manager, on
 * the side index held in location. SetLocation only stores the index, so it must run before
 * Upgrade for a new side to take effect. RCCP_UI_DecalSetLocation calls SetLocation on every such
 * button.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Decal modification.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/Modification/RCCP UI Decal Button")]
    [MovedFrom(true, "", null, null)]
    public class RCCP_UI_Decal : RCCP_UIComponent
    {

        [Tooltip("Sets the side of the vehicle for the decal. Value 0 is the front, 1 the back, 2 the left side, and 3 the right side. Other values do nothing. RCCP_UI_DecalSetLocation can change this value at runtime.")]
        [Min(0)] public int location = 0;

        [Tooltip("The material with the decal texture. Upgrade() applies this material at Location on the player vehicle. The vehicle must have a decal manager.")]
        public Material material;

        /// <summary>
        /// Decal meterial applies to texture on the target index.
        /// </summary>
        public void Upgrade()
        {

            RCCP_CarController activeVehicle = RCCPSceneManager.activePlayerVehicle;

            // Each check below ends the call silently, so a missing vehicle, customizer or decal
            // manager leaves the vehicle unchanged.
            if (!activeVehicle)
                return;

            if (!activeVehicle.Customizer)
                return;

            if (activeVehicle.Customizer.DecalManager == null)
                return;

            activeVehicle.Customizer.DecalManager.Upgrade(location, material);

        }

        /// <summary>
        /// Sets the decal part.
        /// </summary>
        public void SetLocation(int _location)
        {

            location = _location;

        }

    }

}
