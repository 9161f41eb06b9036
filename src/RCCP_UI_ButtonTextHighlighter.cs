/*
 * Hover and selection are tracked as two separate flags, each set by its own pointer or selection
 * event, and every change calls Apply, which recolours the label from both flags together.
 * Disabling clears both flags and restores the rest colour.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Tints the label of a button while the pointer is over it or it is selected. A button with this component keeps
    /// this feedback only; RCCP_UI_ButtonTransition leaves it alone.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_UI_ButtonTextHighlighter : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        [Tooltip("The label to tint. Empty takes the first text below this object.")]
        public TMP_Text label;

        [Tooltip("The label colour at rest.")]
        public Color normalColor = new Color(0.76f, 0.78f, 0.8f, 1f);

        [Tooltip("The label colour while the pointer is over the button or it is selected.")]
        public Color highlightColor = new Color(1f, 0.71f, 0.39f, 1f);

        /// <summary>
        /// Kept apart so the pointer leaving a still-selected button keeps the highlight until it
        /// is deselected too.
        /// </summary>
        private bool hovered, selected;

        private void Awake()
        {
            // Passing true lets the search also find a label on an inactive child.
            if (!label)
                label = GetComponentInChildren<TMP_Text>(true);
        }

        private void OnEnable() => Apply();

        private void OnDisable()
        {
            // Both cleared so the label goes back to normalColor now and is not tinted when the
            // button is enabled again.
            hovered = selected = false;
            Apply();
        }

        public void OnPointerEnter(PointerEventData eventData) { hovered = true; Apply(); }

        public void OnPointerExit(PointerEventData eventData) { hovered = false; Apply(); }

        public void OnSelect(BaseEventData eventData) { selected = true; Apply(); }

        public void OnDeselect(BaseEventData eventData) { selected = false; Apply(); }

        private void Apply()
        {
            // With no label found, Apply does nothing.
            if (label)
                label.color = hovered || selected ? highlightColor : normalColor;
        }
    }
}
