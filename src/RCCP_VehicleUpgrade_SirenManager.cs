using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The sirens the vehicle can carry on its roof: at most one is shown, and the loadout saves which.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_VehicleUpgrade_SirenManager : RCCP_Component, IRCCP_LoadoutComponent
    {
        [Tooltip("The siren slots; the stock vehicle shows none of them.")]
        public RCCP_VehicleUpgrade_Siren[] sirens = new RCCP_VehicleUpgrade_Siren[0];

        /// <summary>
        /// Shows the siren at the index, hides the others, and saves the choice.
        /// </summary>
        public void Upgrade(int index)
        {
            Show(index);

            RCCP_Customizer customizer = CarController.Customizer;

            if (!customizer)
                return;

            customizer.loadout.siren = index;
            customizer.Save();
        }

        public void UpdateLoadout(MonoBehaviour component)
        {
            if (component is RCCP_Customizer customizer)
                Show(customizer.loadout.siren);
        }

        private void Show(int index)
        {
            for (int i = 0; i < sirens.Length; i++)
            {
                if (sirens[i])
                    sirens[i].gameObject.SetActive(i == index);
            }
        }
    }
}
