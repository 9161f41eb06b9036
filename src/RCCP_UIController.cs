using System;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// An on-screen button held with the pointer: isPressing is true while it is held, and PressChanged tells of each
    /// press and release.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_UIController : RCCP_UIComponent, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// True while the pointer holds the button.
        /// </summary>
        public bool isPressing;

        /// <summary>
        /// Raised when the button is pressed or released.
        /// </summary>
        public event Action PressChanged;

        public void OnPointerDown(PointerEventData eventData)
        {
            SetPressing(true);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            SetPressing(false);
        }

        private void OnDisable()
        {
            // A button hidden while held does not stay held.
            SetPressing(false);
        }

        private void SetPressing(bool pressing)
        {
            if (isPressing == pressing)
                return;

            isPressing = pressing;
            PressChanged?.Invoke();
        }
    }
}
