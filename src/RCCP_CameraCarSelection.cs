using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
    /// <summary>
    /// Simple orbit camera. Keeps looking at target.
    /// </summary>
    [AddComponentMenu ("BoneCracker Games/Realistic Car Controller Pro 2/Camera/RCCP Camera Car Selection")]
    [MovedFromAttribute (true, "", null, null)]
    public class RCCP_CameraCarSelection : RCCP_GenericComponent {

        #region INSPECTOR

        /// <summary>
        /// Target object to follow in car selection.
        /// </summary>
        [Tooltip ("The Transform that the camera turns around. If this field is empty, the camera does not move.")]
        public Transform target = null;

        /// <summary>
        /// Orbit radius, in meters. The distance from the camera to the target.
        /// </summary>
        [Min (0f)]
        [Tooltip ("Sets the orbit radius, in meters. This value is the distance from the camera to the target.")]
        public float distance = 5f;

        /// <summary>
        /// Horizontal orbit speed. The camera turns at half of this value, in degrees per second.
        /// </summary>
        [Min (0f)]
        [Tooltip ("Sets the horizontal orbit speed. The camera turns at half of this value, in degrees per second. For example, 25 turns the camera 12.5 degrees per second.")]
        public float speed = 25f;

        /// <summary>
        /// Fixed pitch angle of the camera, in degrees. A higher value moves the camera higher above the target.
        /// </summary>
        [Min (0f)]
        [Tooltip ("Sets the fixed pitch angle of the camera, in degrees. A higher value moves the camera higher above the target and makes the camera look down more.")]
        public float angle = 10f;

        #endregion

        #region PRIVATE

        /// <summary>
        /// Current horizontal angle of the camera, read from the transform when enabled.
        /// </summary>
        private float x = 0f;

        /// <summary>
        /// Current vertical angle of the camera, read from the transform when enabled.
        /// </summary>
        private float y = 0f;

        #endregion

        /// <summary>
        /// Moves the camera near the target and turns it to look at the target. Reads the current angles.
        /// </summary>
        private void OnEnable () {

            if (target) {

                // The start offset uses the camera's own forward and right axes. With distance 5
                // the camera starts about 5.6 m away (5 forward, 2.5 right). The first LateUpdate
                // snaps it to exactly 5 m.
                transform.position = target.position;
                transform.position += transform.forward * distance;
                transform.position += transform.right * distance / 2f;
                transform.LookAt (target);

            }

            // Read after LookAt, so the orbit continues from the heading set above. Without a
            // target, it continues from the current rotation.
            x = transform.eulerAngles.y;
            y = transform.eulerAngles.x;

        }

        /// <summary>
        /// Orbits the camera around the target. Turns the heading. Keeps the distance and the angle.
        /// </summary>
        private void LateUpdate () {

            if (!target)
                return;

            // Turns at half the speed field, in degrees per second. The default 25 gives 12.5
            // degrees per second. Time.deltaTime is scaled, so the orbit stops while timeScale is
            // 0.
            x += (speed / 2f) * Time.deltaTime;
            // The pitch read in OnEnable is replaced here on the first frame, so only the heading
            // read there carries over.
            y = angle;

            Quaternion rotation = Quaternion.Euler (y, x, 0f);
            // Puts the camera exactly distance meters from the target, on the far side of the
            // rotated forward axis, so the camera faces the target.
            Vector3 position = rotation * new Vector3 (0f, 0f, -distance) + target.position;

            transform.SetPositionAndRotation (position, rotation);

        }

    }

}
