using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The vehicle's neon underglow. A neon is one of the Neons materials; the loadout saves its index, and without
    /// one the underglow shows the settings' default neon material.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_VehicleUpgrade_NeonManager : RCCP_Component, IRCCP_LoadoutComponent
    {
        [Tooltip("The underglow projector.")]
        public RCCP_VehicleUpgrade_Neon neon;

        [Tooltip("The neon materials the vehicle can take. The loadout saves the index in this list.")]
        public Material[] neons = new Material[0];

        /// <summary>
        /// Puts the material on the underglow and saves the choice.
        /// </summary>
        public void Upgrade(Material material)
        {
            if (!neon)
                return;

            neon.SetNeonMaterial(material);

            RCCP_Customizer customizer = CarController.Customizer;

            if (!customizer)
                return;

            customizer.loadout.neon = Array.IndexOf(neons, material);
            customizer.Save();
        }

        public void UpdateLoadout(MonoBehaviour component)
        {
            if (!(component is RCCP_Customizer customizer) || !neon)
                return;

            int index = customizer.loadout.neon;
            neon.SetNeonMaterial(index >= 0 && index < neons.Length ? neons[index] : RCCP_Settings.Instance ? RCCP_Settings.Instance.defaultNeonMaterial : null);
        }
    }
}
