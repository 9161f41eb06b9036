using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QualeVo
{
    /// <summary>
    /// A control held with the pointer, such as the winch's pay-out and reel-in buttons: isPressing is true from the
    /// press to the release, and PressChanged is raised at both. Disabling the control releases it.
    /// </summary>
    [DisallowMultipleComponent]
    public class RCCP_UIController : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [Tooltip("True while the pointer holds this control. The code sets it; a script may clear it to let go.")]
        public bool isPressing;

        /// <summary>
        /// Raised when the control is pressed or released.
        /// </summary>
        public event Action PressChanged;

        public void OnPointerDown(PointerEventData eventData) => SetPressing(true);

        public void OnPointerUp(PointerEventData eventData) => SetPressing(false);

        private void OnDisable() => SetPressing(false);

        private void SetPressing(bool state)
        {
            if (isPressing == state)
                return;

            isPressing = state;
            PressChanged?.Invoke();
        }
    }
}
