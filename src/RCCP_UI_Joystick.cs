/*
 * Turns drags on a mobile joystick into a two-axis input inside the unit circle, read through
 * inputHorizontal and inputVertical. OnDrag maps the pointer into the background rect, scales its
 * offset from the rect center by half the width, and moves the handle to match. Release, enable
 * and disable reset both input and handle to zero.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {

    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/Mobile/RCCP UI Joystick")]
    [MovedFrom(true, "", null, null)]
    public class RCCP_UI_Joystick : RCCP_UIComponent, IDragHandler, IPointerUpHandler, IPointerDownHandler {

        [Tooltip("The RectTransform of the joystick background circle. The code measures each drag in this rect. The input is full at the edge of the circle (half the rect width from the center).")]
        public RectTransform backgroundSprite;
        [Tooltip("The RectTransform of the joystick handle. The handle follows the drag and stays inside the background circle. The code moves the handle back to the center on release and when the joystick is enabled or disabled.")]
        public RectTransform handleSprite;

        public float inputHorizontal { get { return inputVector.x; } }
        public float inputVertical { get { return inputVector.y; } }

        Vector2 inputVector = Vector2.zero;

        void OnEnable() {
            inputVector = Vector2.zero;
            handleSprite.anchoredPosition = Vector2.zero;
        }

        public void OnDrag(PointerEventData eventData) {
            // If the point cannot be mapped into the rect, the previous input stays unchanged.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    backgroundSprite, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
                return;

            float radius = backgroundSprite.rect.width / 2f;
            // A zero-width background would make the division below undefined, so the drag is
            // ignored.
            if (radius <= 0f)
                return;

            Vector2 offset = localPoint - backgroundSprite.rect.center;
            // Example with radius 100: offset (60, 80) gives (0.6, 0.8). Offset (300, 0) is past
            // the edge, so it is normalized to (1, 0) and the handle sits at (100, 0).
            inputVector = offset.magnitude > radius ? offset.normalized : offset / radius;
            handleSprite.anchoredPosition = inputVector * radius;
        }

        public void OnPointerUp(PointerEventData eventData) {
            inputVector = Vector2.zero;
            handleSprite.anchoredPosition = Vector2.zero;
        }

        public virtual void OnPointerDown(PointerEventData eventData) {
        }

        void OnDisable() {
            inputVector = Vector2.zero;
            handleSprite.anchoredPosition = Vector2.zero;
        }

    }

}
