using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Highlights a button's label while a pointer is over it; such a button keeps its own look, so the button
    /// transitions leave it alone.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_UI_ButtonTextHighlighter : RCCP_UIComponent, IPointerEnterHandler, IPointerExitHandler
    {
        [Tooltip("The label color while a pointer is over the button.")]
        public Color highlightColor = new Color(1f, 0.706f, 0.227f, 1f);

        private TMP_Text label;
        private Color normalColor;

        public void OnPointerEnter(PointerEventData eventData)
        {
            label = label ? label : GetComponentInChildren<TMP_Text>(true);
            if (!label)
                return;

            normalColor = label.color;
            label.color = highlightColor;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (label)
                label.color = normalColor;
        }
    }
}
