/*
 * Pushes one stored side index into every RCCP_UI_Decal in the scene, so those buttons apply their
 * material to that side the next time their Upgrade runs.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Decal modification.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/Modification/RCCP UI Decal Set LocationButton")]
    [MovedFrom(true, "", null, null)]
    public class RCCP_UI_DecalSetLocation : RCCP_UIComponent
    {

        [Tooltip("Sets the decal side that Upgrade() sends to every RCCP_UI_Decal button in the scene. Value 0 is the front, 1 the back, 2 the left side, and 3 the right side.")]
        [Min(0)] public int location = 0;

        /// <summary>
        /// Sends the location to every decal button in the scene.
        /// </summary>
        public void Upgrade()
        {

            // Inactive objects are included, so decal buttons on hidden panels also receive the
            // new index. Search order doesn't matter because every button gets the same value.
            RCCP_UI_Decal[] buttons = FindObjectsByType<RCCP_UI_Decal>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            if (buttons == null)
                return;

            if (buttons.Length < 1)
                return;

            foreach (var button in buttons)
            {

                button.SetLocation(location);

            }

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
