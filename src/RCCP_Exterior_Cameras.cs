using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Add-on for the vehicle's exterior cameras. This component stores references to the hood camera and wheel camera
    /// that usually live as children of the vehicle.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/Other Addons/RCCP Exterior Cameras")]
    [DisallowMultipleComponent]
    public class RCCP_Exterior_Cameras : RCCP_Component
    {
        #region Backing fields

        /// <summary>
        /// Hidden in the Inspector, so the slot is usually filled by the lazy search in HoodCamera;
        /// reading the field directly can give null before that runs.
        /// </summary>
        [Tooltip("The hood camera of this vehicle (first-person or interior view). If this slot is empty, the code finds the first RCCP_HoodCamera in the children of the vehicle.")]
        [HideInInspector]
        public RCCP_HoodCamera _hoodCamera;

        [Tooltip("The wheel camera of this vehicle, for close views of the wheels. If this slot is empty, the code finds the first RCCP_WheelCamera in the children of the vehicle.")]
        [HideInInspector]
        public RCCP_WheelCamera _wheelCamera;

        #endregion

        #region Public accessors

        /// <summary>
        /// The hood camera for this vehicle. Returns the assigned one, or finds the first RCCP_HoodCamera among this vehicle's children.
        /// Returns null if there is none.
        /// </summary>
        public RCCP_HoodCamera HoodCamera
        {
            get
            {
                // Unity's overloaded == treats a destroyed camera as null, so a camera destroyed
                // at runtime is searched for again on the next read instead of being returned
                // stale.
                if (_hoodCamera == null)
                {
                    // Search the GameObject itself and all of its children for a RCCP_HoodCamera.
                    _hoodCamera = GetComponentInChildren<RCCP_HoodCamera>(true);
                }

                // When no hood camera exists, this stays null and the search runs again on every
                // read, so callers polling each frame pay that cost.
                return _hoodCamera;
            }
        }

        /// <summary>
        /// The wheel camera for this vehicle. Returns the assigned one, or finds the first RCCP_WheelCamera among this vehicle's children.
        /// Returns null if there is none.
        /// </summary>
        public RCCP_WheelCamera WheelCamera
        {
            get
            {
                // Passing true includes inactive children, so a wheel camera kept disabled until
                // its view is selected is still found and cached.
                if (_wheelCamera == null)
                {
                    // Search the GameObject itself and all of its children for a RCCP_WheelCamera.
                    _wheelCamera = GetComponentInChildren<RCCP_WheelCamera>(true);
                }

                return _wheelCamera;
            }
        }

        #endregion
    }
}
