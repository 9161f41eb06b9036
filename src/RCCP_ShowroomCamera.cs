using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Orbit camera of the vehicle selection showroom. It turns slowly around the target on its own, and a drag turns it
    /// by hand; after a drag it waits a moment before turning on its own again.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_ShowroomCamera : MonoBehaviour
    {
        [Tooltip("The Transform that the camera turns around. If this field is empty, the camera does not move.")]
        public Transform target;

        [Tooltip("Sets the distance from the camera to the target, in meters.")]
        [Min(0f)]
        public float distance = 8f;

        [Tooltip("Sets the height of the point the camera looks at, above the target, in meters.")]
        public float height = 0.5f;

        [Tooltip("Sets the speed of the turn on its own, in degrees per second. 0 = the camera turns only by drag.")]
        public float autoRotateSpeed = 5f;

        [Tooltip("Sets the degrees of turn per pixel of a drag.")]
        public float dragSpeed = 0.25f;

        [Tooltip("Sets the lowest and highest pitch of the camera, in degrees.")]
        public Vector2 pitchLimits = new Vector2(5f, 60f);

        [Tooltip("Sets the real time, in seconds, after a drag before the camera turns on its own again.")]
        [Min(0f)]
        public float autoRotateDelay = 2f;

        private float orbitX = 180f, orbitY = 15f;
        private float lastDragTime = -999f;

        /// <summary>
        /// Turns the camera by a pointer drag.
        /// </summary>
        public void OnDrag(PointerEventData data)
        {
            orbitX += data.delta.x * dragSpeed;
            orbitY = Mathf.Clamp(orbitY - data.delta.y * dragSpeed, pitchLimits.x, pitchLimits.y);
            lastDragTime = Time.unscaledTime;
        }

        private void LateUpdate()
        {
            if (!target)
                return;

            if (Time.unscaledTime - lastDragTime > autoRotateDelay)
                orbitX += autoRotateSpeed * Time.unscaledDeltaTime;

            Quaternion rotation = Quaternion.Euler(orbitY, orbitX, 0f);
            Vector3 focus = target.position + Vector3.up * height;
            transform.SetPositionAndRotation(focus - rotation * Vector3.forward * distance, rotation);
        }
    }
}
