// Stand-in for the engine's API: InputField and TMP_InputField's shared part, InputFieldBase<TText> over the label
// text type, and the legacy InputField with a Text label: text notifying onValueChanged only on a change
// (SetTextWithoutNotify never), the character limit and single-line rule applied on set, label and placeholder kept
// in step, focus by selection or click with onEndEdit when editing ends. No keyboard typing.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : InputFieldBase<Text>
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public OnValidateInput onValidateInput { get; set; }

        private protected override void SetLabel(Text label, string text) => label.text = text;
    }

    /// <summary>InputField and TMP_InputField, told apart only by the text type of their label (and TMP's select events).</summary>
    public abstract class InputFieldBase<TText> : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler where TText : Graphic
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] protected TText m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] ContentType m_ContentType = ContentType.Standard;
        [SerializeField] LineType m_LineType = LineType.SingleLine;
        [SerializeField] int m_CharacterLimit;
        [SerializeField] bool m_ReadOnly;
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();

        [NonSerialized] bool m_Focused;
        [NonSerialized] int m_CaretPosition;

        public TText textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public bool multiLine => m_LineType != LineType.SingleLine;
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); SetText(m_Text, false); } }
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public bool isFocused => m_Focused;
        public int caretPosition { get => m_CaretPosition; set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        public int stringPosition { get => caretPosition; set => caretPosition = value; }

        public string text { get => m_Text; set => SetText(value, true); }

        private protected abstract void SetLabel(TText label, string text);

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected virtual void SetText(string value, bool sendCallback)
        {
            value ??= string.Empty;
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", string.Empty).Replace("\r", string.Empty).Replace("\t", string.Empty);
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (m_CaretPosition > m_Text.Length) m_CaretPosition = m_Text.Length;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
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
            m_OnEndEdit.Invoke(m_Text);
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

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!m_Focused) { ActivateInputField(); return; }
            m_OnSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        public virtual void OnCancel(BaseEventData eventData) => DeactivateInputField();
    }
}
