using UnityEngine;

namespace QualeVo
{

    /// <summary>
    /// Current RCCP UI fonts. TextFont is the TMP font APIs use; LegacyFont is its Font source; DiagnosticSkin is the Font setup for the diagnostics panel.
    /// </summary>
    public static class RCCP_UIFonts
    {

        private static TMPro.TMP_FontAsset textFont;
        private static Font legacyFont;
        private static GUISkin diagnosticSkin;

        /// <summary>
        /// TMP_FontAsset for RCCP UI text.
        /// </summary>
        public static TMPro.TMP_FontAsset TextFont
        {
            get
            {
                // Unity's null check reloads the asset if it was destroyed or unloaded. A failed
                // load leaves null, and the load is retried on every access.
                if (!textFont)
                    textFont = Resources.Load<TMPro.TMP_FontAsset>("RCCP Fonts/SairaCondensed-Regular SDF");

                return textFont;
            }
        }

        /// <summary>
        /// Legacy Font source for RCCP UI text.
        /// </summary>
        public static Font LegacyFont
        {
            get
            {
                // Cached like TextFont. A missing asset returns null and is reloaded on each
                // access.
                if (!legacyFont)
                    legacyFont = Resources.Load<Font>("RCCP Fonts/SairaCondensed-Regular");

                return legacyFont;
            }
        }

        /// <summary>
        /// GUISkin for the diagnostics panel.
        /// </summary>
        public static GUISkin DiagnosticSkin
        {
            get
            {
                // Cached the same way. A null result is retried on the next access.
                if (!diagnosticSkin)
                    diagnosticSkin = Resources.Load<GUISkin>("RCCP Fonts/RCCP_Diagnostics");

                return diagnosticSkin;
            }
        }

    }

}
