// Stand-in for the engine's API: TMP_InputField, the shared InputFieldBase (UI/InputField.cs) with a TMP_Text label,
// plus onSelect / onDeselect sent when the field gains or loses the selection.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : InputFieldBase<TMP_Text>
    {
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();

        private protected override void SetLabel(TMP_Text label, string text) => label.text = text;

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect.Invoke(m_Text);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            m_OnDeselect.Invoke(m_Text);
            base.OnDeselect(eventData);
        }
    }
}
