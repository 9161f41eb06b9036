using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo
{
    /// <summary>
    /// Dropdown whose open popup never makes gamepad navigation leave it.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/RCCP UI Dropdown")]
    public sealed class RCCP_UI_Dropdown : TMP_Dropdown
    {
        private GameObject pendingList;

        /// <summary>
        /// Keeps the list that was just built so CreateBlocker can reach its items.
        /// </summary>
        protected override GameObject CreateDropdownList(GameObject template)
        {
            pendingList = base.CreateDropdownList(template);
            return pendingList;
        }

        /// <summary>
        /// Depends on the base dropdown building the list before the blocker, so pendingList is set
        /// here.
        /// </summary>
        protected override GameObject CreateBlocker(Canvas rootCanvas)
        {
            // Items only link to their neighbours, so gamepad input can't move selection out of the
            // open list.
            DropdownItem[] items = pendingList.GetComponentsInChildren<DropdownItem>();

            for (int i = 0; i < items.Length; i++)
            {
                Navigation isolated = new Navigation { mode = Navigation.Mode.Explicit };
                if (i > 0)
                {
                    isolated.selectOnUp = items[i - 1].toggle;
                    isolated.selectOnLeft = items[i - 1].toggle;
                }
                if (i < items.Length - 1)
                {
                    isolated.selectOnDown = items[i + 1].toggle;
                    isolated.selectOnRight = items[i + 1].toggle;
                }
                items[i].toggle.navigation = isolated;
            }

            // Cleared so a later list never reuses the old items.
            pendingList = null;
            return base.CreateBlocker(rootCanvas);
        }
    }
}
