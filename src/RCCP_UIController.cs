using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// A hold-to-press control: isPressing is true while a pointer holds it down, and PressChanged is raised when it is
    /// pressed and when it is let go (also when it is disabled while held).
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_UIController : RCCP_UIComponent, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>True while a pointer holds the control down.</summary>
        [NonSerialized] public bool isPressing;

        /// <summary>Raised when the control is pressed or let go.</summary>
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
