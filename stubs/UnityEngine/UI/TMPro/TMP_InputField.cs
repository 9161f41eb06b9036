// Stand-in for the engine's API: TMP_InputField, the shared InputFieldBase (UI/InputField.cs) with a TMP_Text label;
// losing the selection ends editing.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : InputFieldBase<TMP_Text>
    {
        private protected override void SetLabel(TMP_Text label, string text) => label.text = text;

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }
    }
}
