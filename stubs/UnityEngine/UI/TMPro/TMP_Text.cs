// Stand-in for the engine's API: TMP_Text and TextMeshProUGUI (text, SetText with the {0} / {0:2} format where
// the digit is the number of decimals, font and layout settings, preferred sizes estimated from the character
// count and the font size), TMP_FontAsset, TMP_Style and the text enums.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512,
    }

    /// <summary>Horizontal flags (1 left, 2 centre, 4 right, 8 justified, 16 flush, 32 geometry) plus vertical ones (256 top ... 8192 capline).</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    [Serializable]
    public class TMP_Style
    {
        [SerializeField] string m_Name;
        [SerializeField] string m_OpeningDefinition = string.Empty;
        [SerializeField] string m_ClosingDefinition = string.Empty;

        public TMP_Style(string styleName, string styleOpeningDefinition, string styleClosingDefinition)
        {
            m_Name = styleName;
            m_OpeningDefinition = styleOpeningDefinition;
            m_ClosingDefinition = styleClosingDefinition;
        }

        public static TMP_Style NormalStyle { get; } = new TMP_Style("Normal", string.Empty, string.Empty);

        public string name { get => m_Name; set => m_Name = value; }
    }

    /// <summary>
    /// Empty in this stub, and Measure never reads the font. Sizes therefore depend only on font
    /// size and spacing, whereas in TextMeshPro the font asset's glyph metrics set them.
    /// </summary>
    public class TMP_FontAsset : ScriptableObject
    {
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected float m_wordSpacing;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected TMP_Style m_TextStyle;

        /// <summary>The text; null is kept as an empty string.</summary>
        public virtual string text
        {
            get => m_text;
            set
            {
                value ??= string.Empty;
                if (m_text == value) return;
                m_text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; SetAllDirty(); } }
        public float fontSize { get => m_fontSize; set { if (m_fontSize == value) return; m_fontSize = value; SetLayoutDirty(); } }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set { m_TextWrappingMode = value; SetLayoutDirty(); } }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public virtual Vector4 margin { get => m_margin; set { m_margin = value; SetLayoutDirty(); } }
        public float characterSpacing { get => m_characterSpacing; set => m_characterSpacing = value; }
        public float wordSpacing { get => m_wordSpacing; set => m_wordSpacing = value; }
        public float lineSpacing { get => m_lineSpacing; set => m_lineSpacing = value; }
        public TMP_Style textStyle { get => m_TextStyle ?? TMP_Style.NormalStyle; set => m_TextStyle = value; }

        public override string ToString() => m_text;

        // ------------------------------------------------------------------ SetText

        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0, 0f, 0f);

        /// <summary>Replaces {i} with argument i and {i:n} with it rounded to n decimals; {i} prints the value as is.</summary>
        static string Format(string format, float arg0, float arg1, float arg2)
        {
            if (format == null) return string.Empty;
            var sb = new StringBuilder(format.Length + 8);
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                int close = c == '{' ? format.IndexOf('}', i + 1) : -1;
                if (close < 0) { sb.Append(c); continue; }
                string spec = format.Substring(i + 1, close - i - 1);
                int colon = spec.IndexOf(':');
                string indexPart = colon < 0 ? spec : spec.Substring(0, colon);
                if (!int.TryParse(indexPart, NumberStyles.None, CultureInfo.InvariantCulture, out int index) || index > 2)
                {
                    sb.Append(c);
                    continue;
                }
                float value = index == 0 ? arg0 : index == 1 ? arg1 : arg2;
                if (colon >= 0 && int.TryParse(spec.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int decimals))
                    sb.Append(Math.Round((double)value, Math.Min(decimals, 15), MidpointRounding.AwayFromZero).ToString("F" + decimals, CultureInfo.InvariantCulture));
                else
                    sb.Append(value.ToString(CultureInfo.InvariantCulture));
                i = close;
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------ size estimate

        bool Wraps => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;

        Vector2 Measure(string s, float width)
        {
            // With auto-sizing on, the estimate always uses the largest allowed size, while
            // TextMeshPro fits the size between the minimum and the maximum to the rectangle.
            float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSize;
            float wrapWidth = Wraps && !float.IsInfinity(width) ? width - m_margin.x - m_margin.z : float.PositiveInfinity;
            // Character and line spacing are taken as hundredths of the font size. At size 36 with
            // character spacing 10, each character widens by 3.6 and a line is 43.2 high plus 0.36
            // per unit of line spacing. Word spacing and font style never enter the estimate,
            // unlike in TextMeshPro.
            Vector2 m = TextMetrics.Measure(s, m_isRichText, size, m_characterSpacing * size * 0.01f, size * 1.2f + m_lineSpacing * size * 0.01f, wrapWidth);
            if (m == Vector2.zero) return m;
            return new Vector2(m.x + m_margin.x + m_margin.z, m.y + m_margin.y + m_margin.w);
        }

        public Vector2 GetPreferredValues(float width, float height) => Measure(m_text, width);
        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;
        public virtual float preferredWidth => Measure(m_text, float.PositiveInfinity).x;
        public virtual float preferredHeight => Measure(m_text, rectTransform ? rectTransform.rect.width : float.PositiveInfinity).y;
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
