using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
    /// <summary>
    /// Cinematic camera pivot component. Runs the cinematic camera effect.
    /// </summary>
    [AddComponentMenu ("BoneCracker Games/Realistic Car Controller Pro 2/Camera/RCCP Cinematic Camera")]
    [MovedFromAttribute (true, "", null, null)]
    public class RCCP_CinematicCamera : RCCP_Singleton<RCCP_CinematicCamera> {

        #region INSPECTOR

        /// <summary>
        /// Pivot object. Animation is playing on this object.
        /// </summary>
        [Tooltip ("The child object that carries the player camera in Cinematic mode. The animations on this object move the camera. If this field is empty, the code creates a child named Pivot at start.")]
        public GameObject pivot = null;

        /// <summary>
        /// Target FOV of the camera.
        /// </summary>
        [Range (1f, 179f)]
        [Tooltip ("Sets the FOV, in degrees, that the player camera uses in Cinematic mode. If an RCCP_FOVForCinematicCamera component is under this object, that component writes this value each frame.")]
        public float targetFOV = 60f;

        #endregion

        #region PRIVATE

        /// <summary>
        /// Target position of the camera.
        /// </summary>
        private Vector3 targetPosition = new Vector3 (0, 0, 0);

        #endregion

        /// <summary>
        /// Runs once when the scene starts. Creates the Pivot object if the field is empty.
        /// </summary>
        private void Awake () {

            if (!pivot) {

                // Created only when no pivot is assigned. SetParent with false keeps the zero
                // local values set below.
                pivot = new GameObject ("Pivot");
                pivot.transform.SetParent (transform, false);
                pivot.transform.localPosition = Vector3.zero;
                pivot.transform.localRotation = Quaternion.identity;

            }

        }

        /// <summary>
        /// Runs each frame.
        /// </summary>
        private void Update () {

            // Each link of the chain to the player vehicle can be missing between scenes or before
            // spawn, so every step returns early.
            if (!RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerCamera)
                return;

            if (RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerCamera.cameraTarget.playerVehicle == null)
                return;

            Transform target = RCCP_Singleton<RCCP_SceneManager>.Instance.activePlayerCamera.cameraTarget.playerVehicle.transform;
            if (target == null)
                return;

            // Eases only the yaw toward the vehicle's heading plus 180 degrees and keeps this
            // object's own pitch and roll. The fraction per frame is deltaTime * 3, about 0.05 at
            // 60 fps. Slerp clamps it at 1.
            transform.rotation = Quaternion.Slerp (transform.rotation, Quaternion.Euler (transform.eulerAngles.x, target.eulerAngles.y + 180f, transform.eulerAngles.z), Time.deltaTime * 3f);

            targetPosition = target.position;
            // Uses the eased rotation. With zero pitch, this puts the object 10 m ahead of the
            // vehicle, facing back toward it.
            targetPosition -= transform.rotation * Vector3.forward * 10f;
            transform.position = targetPosition;

        }

    }

}
