// Stand-in for the engine's API: InputField and TMP_InputField's shared part, InputFieldBase<TText> over the label
// text type, and the legacy InputField with a Text label: the character limit and single-line rule applied when the
// text is set, label and placeholder kept in step, focus by selection or click. No keyboard typing.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : InputFieldBase<Text>
    {
        private protected override void SetLabel(Text label, string text) => label.text = text;
    }

    /// <summary>InputField and TMP_InputField, told apart only by the text type of their label (and TMP's select events).</summary>
    public abstract class InputFieldBase<TText> : Selectable, IPointerClickHandler where TText : Graphic
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }


        [SerializeField] protected TText m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] protected string m_Text = string.Empty;

        [NonSerialized] bool m_Focused;
        [NonSerialized] int m_CaretPosition;

        public bool isFocused => m_Focused;

        public string text { get => m_Text; set => SetText(value); }

        private protected abstract void SetLabel(TText label, string text);

        /// <summary>
        /// Unlike Unity's InputField, setting text here sends no onValueChanged event and does no
        /// character validation for the content type; only the line rule and the character limit
        /// apply.
        /// </summary>
        protected virtual void SetText(string value)
        {
            value ??= string.Empty;
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("\t", string.Empty);
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (m_CaretPosition > m_Text.Length) m_CaretPosition = m_Text.Length;
            UpdateLabel();
        }

        protected void UpdateLabel()
        {
            if (m_TextComponent) SetLabel(m_TextComponent, m_ContentType == ContentType.Password || m_ContentType == ContentType.Pin ? new string('*', m_Text.Length) : m_Text);
            if (m_Placeholder) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        protected override void Start()
        {
            base.Start();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            if (m_Focused) m_Focused = false;
            base.OnDisable();
        }

        /// <summary>
        /// Focus takes effect at once here, while Unity's ActivateInputField only marks the field
        /// and focuses it on the next frame's update.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || m_Focused) return;
            m_Focused = true;
            m_CaretPosition = m_Text.Length;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }
    }
}
