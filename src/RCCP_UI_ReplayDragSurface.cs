/*
 * Turns touch input on this surface into panel actions. Up to two touches are tracked in slots A
 * and B. While both are held, each drag event sends the change in distance between them to the
 * panel as a pinch. Otherwise a drag is forwarded as a normal drag, and end-drag and scroll are
 * forwarded too. Drag, end-drag and scroll do nothing until panel is assigned.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace QualeVo {

    [UnityEngine.Scripting.APIUpdating.MovedFrom( true , "" , null , null )]
    [AddComponentMenu( "" )]
    [DisallowMultipleComponent]
    public class RCCP_UI_ReplayDragSurface : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler, IEndDragHandler, IScrollHandler {

        internal RCCP_UI_ReplayPanel panel;
        private int pointerA;
        private int pointerB;
        private bool hasA;
        private bool hasB;
        private Vector2 positionA;
        private Vector2 positionB;
        /// <summary>
        /// A value of -1 means there is no baseline distance yet, and a pinch is only reported once
        /// a positive baseline exists.
        /// </summary>
        private float pinchDistance = -1f;

        public void OnPointerDown( PointerEventData eventData ) {
            // Unity gives mouse buttons negative pointer ids, so only touches fill the slots.
            if ( eventData.pointerId < 0 )
                return;

            // When a third touch arrives while both slots are held, any slot whose pointer is no
            // longer over a UI object is freed so the new touch can take it.
            if ( hasA && hasB && eventData.pointerId != pointerA && eventData.pointerId != pointerB ) {
                EventSystem eventSystem = EventSystem.current;
                bool keepA = eventSystem != null && eventSystem.IsPointerOverGameObject( pointerA );
                bool keepB = eventSystem != null && eventSystem.IsPointerOverGameObject( pointerB );
                if ( !keepA || !keepB ) {
                    pinchDistance = -1f;
                    hasA = keepA;
                    hasB = keepB;
                    // Move the surviving touch into slot A so the new touch lands in slot B.
                    if ( !hasA && hasB ) {
                        pointerA = pointerB;
                        positionA = positionB;
                        hasA = true;
                        hasB = false;
                    }
                }
            }

            if ( !hasA ) {
                pointerA = eventData.pointerId;
                positionA = eventData.position;
                hasA = true;
            } else if ( !hasB && eventData.pointerId != pointerA ) {
                pointerB = eventData.pointerId;
                positionB = eventData.position;
                hasB = true;
                // This distance is the baseline that the first two-finger drag measures against.
                pinchDistance = Vector2.Distance( positionA , positionB );
            }
        }

        public void OnPointerUp( PointerEventData eventData ) {
            if ( hasA && eventData.pointerId == pointerA )
                hasA = false;
            else if ( hasB && eventData.pointerId == pointerB )
                hasB = false;

            // Any release that leaves fewer than two touches drops the baseline, so a later pinch
            // starts fresh.
            if ( !hasA || !hasB )
                pinchDistance = -1f;
        }

        public void OnDrag( PointerEventData eventData ) {
            if ( panel == null )
                return;

            if ( hasA && eventData.pointerId == pointerA )
                positionA = eventData.position;
            else if ( hasB && eventData.pointerId == pointerB )
                positionB = eventData.position;

            if ( hasA && hasB ) {
                float currentDistance = Vector2.Distance( positionA , positionB );
                // For example, a baseline of 100 and a current distance of 120 sends +20, so
                // spreading the fingers gives positive values.
                if ( pinchDistance > 0f )
                    panel.OnSurfacePinch( currentDistance - pinchDistance );
                pinchDistance = currentDistance;
                return;
            }

            // Reached only when fewer than two touches are tracked.
            panel.OnSurfaceDrag( eventData );
        }

        public void OnEndDrag( PointerEventData eventData ) {
            if ( panel != null )
                panel.OnSurfaceEndDrag();
        }

        public void OnScroll( PointerEventData eventData ) {
            if ( panel != null )
                panel.OnSurfaceScroll( eventData.scrollDelta.y );
        }

        /// <summary>
        /// Clears the slots so touches from before the disable are not treated as still held.
        /// </summary>
        private void OnDisable() {
            hasA = false;
            hasB = false;
            pinchDistance = -1f;
        }

    }

}
