using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{

    /// <summary>
    /// A UI theme asset. Put a list of sprite pairs in the Sprite Pairs field: each pair replaces the Original sprite (default look) with the matching Themed sprite. The layout and the components do not change. Create an asset with Assets > Create > BoneCracker Games > Realistic Car Controller Pro 2 > UI > UI Theme. Put the asset in the Themes list of the RCCP_UI_ThemeApplier component on the dashboard canvas, and put the element number (starting at 1) in the Active Theme field to select the theme. Type the theme names into the options of the theme dropdown manually.
    /// </summary>
    [MovedFrom(true, sourceNamespace: "")]
    [CreateAssetMenu(fileName = "RCCP_UI_Theme", menuName = "BoneCracker Games/Realistic Car Controller Pro 2/UI/UI Theme")]
    public class RCCP_UI_Theme : ScriptableObject
    {

        /// <summary>
        /// A sprite pair. The code gives the Themed sprite to each Image in the scene that uses Original.
        /// </summary>
        [System.Serializable]
        public class SpritePair
        {

            /// <summary>
            /// The applier matches this sprite by reference, not by name. When two pairs share the
            /// same Original sprite, the first pair in the array wins.
            /// </summary>
            [Tooltip("The default sprite that this pair replaces. When the theme is active, RCCP_UI_ThemeApplier gives the Themed sprite to each Image that uses this sprite.")]
            public Sprite original;

            [Tooltip("The sprite that replaces Original while this theme is active. If Original or Themed is empty, the code ignores this pair.")]
            public Sprite themed;

        }

        /// <summary>
        /// A null or empty array leaves every Image at its default sprite while this theme is
        /// selected.
        /// </summary>
        [Tooltip("The sprite replacements of this theme. Each pair replaces one default sprite with one themed sprite. The layout and the components do not change.")]
        public SpritePair[] spritePairs;

        [Tooltip("The name of the theme, for reference. The code does not read this name. Type the theme names into the options of the theme dropdown manually.")]
        public string themeName = "New Theme";

    }

}
