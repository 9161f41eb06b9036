using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;
using TMPro;

namespace QualeVo
{

    /// <summary>
    /// Applies themes to RCCP dashboard, and saves the selected index. Selection 0 keeps the default look. Selection 1 uses the first element of the Themes list, and the next numbers use the next elements in order. The applier remembers the default sprites when a theme is first applied, and gives the themed sprites to each Image under this GameObject. Put the files in the Themes list in the same order as the options of the theme dropdown, and connect the On Value Changed event of the dropdown to SetTheme().
    /// </summary>
    [MovedFrom(true, sourceNamespace: "")]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/RCCP UI Theme Applier")]
    public class RCCP_UI_ThemeApplier : MonoBehaviour
    {

        /// <summary>
        /// OnEnable only reads this key, so renaming it loses every saved selection.
        /// </summary>
        const string themePrefKey = "RCCP_ModernUITheme";

        [Tooltip("The available themes. Selection 0 keeps the default look. Selection 1 uses the first element of this list, selection 2 the second, and so on. The code changes the sprites of each Image under this GameObject.")]
        public RCCP_UI_Theme[] themes;

        [Min(0), Tooltip("Sets the selected theme. 0 keeps the default look. 1 and higher select an element of Themes (1 is the first element). If PlayerPrefs has a saved theme, the saved value replaces this value when the component is enabled.")]
        public int activeTheme = 0;

        [Tooltip("Optional. The settings dropdown that selects the theme. The code sets its value to Active Theme without an event. Option 0 must be the default look. Connect its On Value Changed event to SetTheme().")]
        public TMP_Dropdown themeDropdown;

        /// <summary>
        /// Maps each Image to the sprite it had before the first theme changed it. The map is never
        /// cleared, so the first recorded sprite stays the default across later theme switches.
        /// </summary>
        [System.NonSerialized]
        readonly Dictionary<Image, Sprite> defaultSprites = new Dictionary<Image, Sprite>();

        void OnEnable()
        {

            // The saved value replaces the Inspector value without a clamp. ApplyTheme uses the
            // default look for a value outside 1..themes.Length.
            if (PlayerPrefs.HasKey(themePrefKey))
                activeTheme = PlayerPrefs.GetInt(themePrefKey, activeTheme);

            ApplyTheme();

        }

        /// <summary>
        /// Sets the theme. 0 restores the default look. 1 and higher select an element of Themes (1 is the first element).
        /// </summary>
        public void SetTheme(int themeIndex)
        {

            // With 3 themes, 7 becomes 3 and -1 becomes 0. With no list, every index becomes 0.
            activeTheme = Mathf.Clamp(themeIndex, 0, themes != null ? themes.Length : 0);
            PlayerPrefs.SetInt(themePrefKey, activeTheme);
            ApplyTheme();

        }

        /// <summary>
        /// Applies the active theme: every Image under this GameObject gets its default sprite back, and then the themed sprite of that sprite when the theme has a match. The default sprites are remembered when an Image is first themed.
        /// </summary>
        public void ApplyTheme()
        {

            // Restoring first means a switch from one theme to another leaves no old sprites on
            // Images the new theme does not map. The lookup below then matches default sprites.
            foreach (KeyValuePair<Image, Sprite> pair in defaultSprites)
            {

                if (pair.Key)
                    pair.Key.sprite = pair.Value;

            }

            RCCP_UI_Theme theme = (activeTheme > 0 && themes != null && activeTheme <= themes.Length) ? themes[activeTheme - 1] : null;

            if (theme != null && theme.spritePairs != null)
            {

                // Original -> Themed sprite dictionary. The first pair wins when two pairs have the same Original sprite.
                Dictionary<Sprite, Sprite> map = new Dictionary<Sprite, Sprite>();

                for (int i = 0; i < theme.spritePairs.Length; i++)
                {

                    RCCP_UI_Theme.SpritePair pair = theme.spritePairs[i];

                    if (pair == null || !pair.original || !pair.themed)
                        continue;

                    if (!map.ContainsKey(pair.original))
                        map.Add(pair.original, pair.themed);

                }

                // Includes inactive children, so hidden panels are themed too and look right when
                // they open later.
                Image[] images = GetComponentsInChildren<Image>(true);

                for (int i = 0; i < images.Length; i++)
                {

                    Image image = images[i];

                    if (!image)
                        continue;

                    if (!image.sprite)
                        continue;

                    Sprite themed;

                    if (!map.TryGetValue(image.sprite, out themed))
                        continue;

                    if (!defaultSprites.ContainsKey(image))
                        defaultSprites.Add(image, image.sprite);

                    image.sprite = themed;

                }

            }

            // Without notify, so syncing the dropdown does not call SetTheme again and rewrite
            // PlayerPrefs.
            if (themeDropdown)
                themeDropdown.SetValueWithoutNotify(activeTheme);

        }

    }

}
