/*
 * Forwards drags on this UI element to the showroom camera found at Awake, which may be an
 * inactive one. With no camera found, drags do nothing, and OnEndDrag never has any effect.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {

    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/Mobile/RCCP UI Mobile Drag")]
    [MovedFrom(true, "", null, null)]
    public class RCCP_UI_MobileDrag : RCCP_UIComponent, IDragHandler, IEndDragHandler {

        RCCP_ShowroomCamera showroomCamera;

        void Awake() {
            showroomCamera = FindAnyObjectByType<RCCP_ShowroomCamera>(FindObjectsInactive.Include);
        }

        public void OnDrag(PointerEventData data) {
            if (showroomCamera)
                showroomCamera.OnDrag(data);
        }

        public void OnEndDrag(PointerEventData data) {
        }

    }

}
