/*
 * Lets a drag that starts on this object move the timeline slider. It resends the pointer-down,
 * drag and pointer-up events to the slider's object, so the slider behaves as if it had been
 * grabbed directly.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualeVo {

    [UnityEngine.Scripting.APIUpdating.MovedFrom( true , "" , null , null )]
    [AddComponentMenu( "" )]
    [DisallowMultipleComponent]
    public sealed class RCCP_UI_ReplayMarkerDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {

        internal Slider timeline;

        private bool dragging;
        private PointerEventData pointer;

        public void OnBeginDrag( PointerEventData eventData ) {
            // Unity's object comparison is true here both when the slider is unassigned and when
            // it has been destroyed.
            if ( timeline == false )
                return;

            // Keeps the drag from also firing a click when it is released.
            eventData.eligibleForClick = false;
            dragging = true;
            // The event is stored so OnDisable can finish a drag that is still in progress.
            pointer = eventData;

            ExecuteEvents.Execute( timeline.gameObject , eventData , ExecuteEvents.pointerDownHandler );
        }

        public void OnDrag( PointerEventData eventData ) {
            if ( !dragging || timeline == false )
                return;

            ExecuteEvents.Execute( timeline.gameObject , eventData , ExecuteEvents.dragHandler );
        }

        public void OnEndDrag( PointerEventData eventData ) {
            if ( dragging && timeline != false )
                ExecuteEvents.Execute( timeline.gameObject , eventData , ExecuteEvents.pointerUpHandler );

            dragging = false;
            pointer = null;
        }

        private void OnDisable() {
            // If the object is disabled mid-drag, this sends the slider its pointer-up so it does
            // not stay pressed.
            if ( dragging )
                OnEndDrag( pointer );
        }

    }

}
