// Stand-in for the engine's API: ColorUtility, colours to and from HTML hex strings ("RRGGBB", "#RRGGBBAA", colour names).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        static readonly Dictionary<string, uint> names = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", 0xFF0000FF }, { "cyan", 0x00FFFFFF }, { "blue", 0x0000FFFF }, { "darkblue", 0x0000A0FF },
            { "lightblue", 0xADD8E6FF }, { "purple", 0x800080FF }, { "yellow", 0xFFFF00FF }, { "lime", 0x00FF00FF },
            { "fuchsia", 0xFF00FFFF }, { "white", 0xFFFFFFFF }, { "silver", 0xC0C0C0FF }, { "grey", 0x808080FF },
            { "gray", 0x808080FF }, { "black", 0x000000FF }, { "orange", 0xFFA500FF }, { "brown", 0xA52A2AFF },
            { "maroon", 0x800000FF }, { "green", 0x008000FF }, { "olive", 0x808000FF }, { "navy", 0x000080FF },
            { "teal", 0x008080FF }, { "aqua", 0x00FFFFFF }, { "magenta", 0xFF00FFFF },
        };

        /// <summary>"RRGGBB" in upper case; each channel clamped and rounded to a byte.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        /// <summary>"RRGGBBAA" in upper case; each channel clamped and rounded to a byte.</summary>
        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }

        /// <summary>Parses "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#')
            {
                if (!names.TryGetValue(htmlString, out uint packed)) return false;
                color = new Color32((byte)(packed >> 24), (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
                return true;
            }
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                var expanded = new char[hex.Length * 2];
                for (int i = 0; i < hex.Length; i++) expanded[2 * i] = expanded[2 * i + 1] = hex[i];
                hex = new string(expanded);
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value)) return false;
            if (hex.Length == 6) value = (value << 8) | 0xFF;
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }
    }
}
