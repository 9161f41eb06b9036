using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The vehicle's four decal slots (front, back, left, right). A decal is one of the Decals materials; the loadout
    /// saves its index per slot, and a slot without one shows the settings' default decal material.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_VehicleUpgrade_DecalManager : RCCP_Component, IRCCP_LoadoutComponent
    {
        [Tooltip("The decal slots: 0 front, 1 back, 2 left, 3 right.")]
        public RCCP_VehicleUpgrade_Decal[] slots = new RCCP_VehicleUpgrade_Decal[4];

        [Tooltip("The decal materials the vehicle can take. The loadout saves the index in this list.")]
        public Material[] decals = new Material[0];

        /// <summary>
        /// Puts the material on the slot at the location (0 front, 1 back, 2 left, 3 right) and saves the choice.
        /// Other locations do nothing.
        /// </summary>
        public void Upgrade(int location, Material material)
        {
            if (location < 0 || location >= slots.Length || !slots[location])
                return;

            slots[location].SetDecal(material);

            RCCP_Customizer customizer = CarController.Customizer;

            if (!customizer)
                return;

            customizer.loadout.decals[location] = Array.IndexOf(decals, material);
            customizer.Save();
        }

        public void UpdateLoadout(MonoBehaviour component)
        {
            if (!(component is RCCP_Customizer customizer))
                return;

            Material stock = RCCP_Settings.Instance ? RCCP_Settings.Instance.defaultDecalMaterial : null;

            for (int i = 0; i < slots.Length && i < customizer.loadout.decals.Length; i++)
            {
                int index = customizer.loadout.decals[i];

                if (slots[i])
                    slots[i].SetDecal(index >= 0 && index < decals.Length ? decals[index] : stock);
            }
        }
    }
}
