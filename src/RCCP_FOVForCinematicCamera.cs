using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
    /// <summary>
    /// FOV controller for cinematic cameras.
    /// </summary>
    [AddComponentMenu ("BoneCracker Games/Realistic Car Controller Pro 2/Camera/RCCP FOV For Cinematic Camera")]
    [MovedFromAttribute (true, "", null, null)]
    public class RCCP_FOVForCinematicCamera : RCCP_GenericComponent {

        #region INSPECTOR

        /// <summary>
        /// FOV value written to the cinematic camera. The animation clip animates this value.
        /// </summary>
        [Tooltip ("Sets the FOV, in degrees, of the cinematic camera. The animation clip of this shot animates this value. The component copies the value to Target FOV of RCCP_CinematicCamera each frame.")]
        [Range (1f, 179f)]
        public float FOV = 30f;

        #endregion

        #region PRIVATE

        /// <summary>
        /// Parent cinematic camera.
        /// </summary>
        private RCCP_CinematicCamera cinematicCamera;

        #endregion

        /// <summary>
        /// Runs once when the scene starts. Finds the RCCP_CinematicCamera component on a parent object.
        /// </summary>
        private void Awake () {

            // Searches this object and its parents, including inactive ones. The lookup runs once,
            // so a camera added later is never found.
            cinematicCamera = GetComponentInParent<RCCP_CinematicCamera> (true);

        }

        /// <summary>
        /// Runs each frame. Copies FOV to the parent RCCP_CinematicCamera.
        /// </summary>
        private void Update () {

            if (!cinematicCamera)
                return;

            // Overwrites targetFOV every frame, so any other write to it lasts at most until the
            // next Update. An animation on FOV therefore drives the cinematic FOV.
            cinematicCamera.targetFOV = FOV;

        }

    }

}
