using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The spoilers the vehicle can carry: at most one is shown, and the loadout saves which.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_VehicleUpgrade_SpoilerManager : RCCP_Component, IRCCP_LoadoutComponent
    {
        [Tooltip("The spoiler models; the stock vehicle shows none of them.")]
        public GameObject[] spoilers = new GameObject[0];

        /// <summary>
        /// Shows the spoiler at the index, hides the others, and saves the choice.
        /// </summary>
        public void Upgrade(int index)
        {
            Show(index);

            RCCP_Customizer customizer = CarController.Customizer;

            if (!customizer)
                return;

            customizer.loadout.spoiler = index;
            customizer.Save();
        }

        public void UpdateLoadout(MonoBehaviour component)
        {
            if (component is RCCP_Customizer customizer)
                Show(customizer.loadout.spoiler);
        }

        private void Show(int index)
        {
            for (int i = 0; i < spoilers.Length; i++)
            {
                if (spoilers[i])
                    spoilers[i].SetActive(i == index);
            }
        }
    }
}
