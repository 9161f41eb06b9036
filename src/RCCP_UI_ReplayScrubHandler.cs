using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Passes the press and the release of a pointer on its object (the replay bar's timeline or rewind button) to the
    /// replay panel, which adds it at runtime and sets the callbacks.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_UI_ReplayScrubHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>Called when a pointer presses the object.</summary>
        public Action onDown;

        /// <summary>Called when the pointer that pressed the object is released.</summary>
        public Action onUp;

        public void OnPointerDown(PointerEventData eventData)
        {
            onDown?.Invoke();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            onUp?.Invoke();
        }
    }
}
