// Stand-in for the engine's API: the legacy UI Text (text, font size, rich text) and the text size estimate
// shared with TMP_Text: characters are half the font size wide, lines 1.2 times the font size high, words wrap
// greedily at the wrap width, and rich text tags take no room.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    internal static class TextMetrics
    {
        static readonly Regex Tags = new Regex("<[^<>]*>", RegexOptions.Compiled);

        public static string Visible(string text, bool richText) => string.IsNullOrEmpty(text) ? string.Empty : richText ? Tags.Replace(text, string.Empty) : text;

        /// <summary>Size of the text block: the widest line and the height of all lines.</summary>
        /// <param name="charExtra">Extra width per character (character spacing).</param>
        /// <param name="lineHeight">Height of one line.</param>
        /// <param name="wrapWidth">Wrap width, or infinity for no wrapping.</param>
        public static Vector2 Measure(string text, bool richText, float fontSize, float charExtra, float lineHeight, float wrapWidth)
        {
            string visible = Visible(text, richText).Replace("\r", string.Empty);
            if (visible.Length == 0 || fontSize <= 0f) return Vector2.zero;
            float charWidth = Mathf.Max(0f, fontSize * 0.5f + charExtra);
            bool wrap = !float.IsInfinity(wrapWidth) && wrapWidth > 0f && charWidth > 0f;
            int maxChars = wrap ? Mathf.Max(1, Mathf.FloorToInt(wrapWidth / charWidth + 1e-4f)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (string paragraph in visible.Split('\n'))
            {
                if (!wrap || paragraph.Length <= maxChars)
                {
                    lines++;
                    widest = Math.Max(widest, paragraph.Length);
                    continue;
                }
                int current = 0;
                foreach (string word in paragraph.Split(' '))
                {
                    int length = word.Length;
                    if (current > 0 && current + 1 + length <= maxChars) { current += 1 + length; continue; }
                    if (current > 0) { lines++; widest = Math.Max(widest, current); }
                    while (length > maxChars) { lines++; widest = maxChars; length -= maxChars; }
                    current = length;
                }
                lines++;
                widest = Math.Max(widest, current);
            }
            return new Vector2(widest * charWidth, lines * lineHeight);
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public class Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] float m_LineSpacing = 1f;
        [SerializeField] bool m_RichText = true;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;

        public virtual string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public int fontSize { get => m_FontSize; set { if (m_FontSize == value) return; m_FontSize = value; SetLayoutDirty(); } }
        public bool supportRichText { get => m_RichText; set => m_RichText = value; }

        float LineHeight => m_FontSize * 1.2f * m_LineSpacing;

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float preferredWidth => TextMetrics.Measure(m_Text, m_RichText, m_FontSize, 0f, LineHeight, float.PositiveInfinity).x;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;

        /// <summary>Height of the text wrapped at the rectangle's width (unwrapped when it overflows horizontally).</summary>
        public virtual float preferredHeight
        {
            get
            {
                float width = m_HorizontalOverflow == HorizontalWrapMode.Wrap && rectTransform ? rectTransform.rect.width : float.PositiveInfinity;
                return TextMetrics.Measure(m_Text, m_RichText, m_FontSize, 0f, LineHeight, width).y;
            }
        }

        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        public override string ToString() => m_Text;
    }
}
