/*
 * Passes pointer drags on a touch control to its layout manager, converting screen positions into
 * the container's local space. Initialize must run first, and every drag callback does nothing
 * until then or while the manager isn't editing. The offset recorded at drag start keeps the
 * grabbed point under the finger: with the control at (100,50) and the touch at (90,40), the
 * offset is (10,10), so a later touch at (200,40) sends (210,50). The end of a drag asks the
 * manager to commit the position.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace QualeVo
{

    /// <summary>
    /// Lets the player move one available touch control during mobile UI customization.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/Mobile/RCCP UI Draggable Control")]
    [DisallowMultipleComponent]
    public class RCCP_UI_DraggableControl : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {

        private RCCP_UI_MobileLayoutManager manager;
        private RectTransform rectTransformCached;
        private RectTransform container;
        private Vector2 grabOffset = Vector2.zero;

        /// <summary>
        /// Called by RCCP_UI_MobileLayoutManager when this control is enabled.
        /// </summary>
        public void Initialize(RCCP_UI_MobileLayoutManager owner)
        {

            manager = owner;
            rectTransformCached = transform as RectTransform;
            // Falls back to the parent when there is no manager or it has no controls container.
            // The fallback is null if the parent isn't a RectTransform, which makes IsUsable
            // false.
            container = manager && manager.controlsContainer ? manager.controlsContainer : transform.parent as RectTransform;

        }

        public void OnBeginDrag(PointerEventData eventData)
        {

            if (!IsUsable())
                return;

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(container, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
                grabOffset = (Vector2)rectTransformCached.localPosition - localPoint;
            else
                grabOffset = Vector2.zero;

        }

        public void OnDrag(PointerEventData eventData)
        {

            if (!IsUsable())
                return;

            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(container, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
                manager.DragTo(rectTransformCached, localPoint + grabOffset);

        }

        public void OnEndDrag(PointerEventData eventData)
        {

            if (!IsUsable())
                return;

            manager.CommitDrag(rectTransformCached);

        }

        private bool IsUsable()
        {

            return manager && manager.IsEditing && rectTransformCached && container;

        }

    }

}
