using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace QualeVo
{
    /// <summary>
    /// Detects pressing an object and releasing. This class is mostly using for touch controls to turn on or off dragging.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/UI/Mobile/RCCP UI Drag")]
    [MovedFrom(true, "", null, null)]
    public class RCCP_UI_Drag : RCCP_UIComponent, IEndDragHandler, IDragHandler
    {

        /// <summary>
        /// Forwards the drag to the active player camera so dragging over this UI element orbits
        /// the view.
        /// </summary>
        public void OnDrag(PointerEventData data)
        {

            RCCP_Camera activeCam = RCCPSceneManager.activePlayerCamera;

            if (activeCam)
            {

                activeCam.OnDrag(data);
                // Marks the orbit as held, so the camera can tell a finger drag is in progress.
                activeCam.orbitHolding = true;

            }

        }

        /// <summary>
        /// Without this release the camera would keep holding the orbit after the finger lifts.
        /// </summary>
        public void OnEndDrag(PointerEventData data)
        {

            RCCP_Camera activeCam = RCCPSceneManager.activePlayerCamera;

            if (activeCam)
                activeCam.orbitHolding = false;

        }

    }

}
