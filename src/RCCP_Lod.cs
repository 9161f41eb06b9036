using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Level of detail of a vehicle by its distance to the camera. Level 0 keeps everything; level 1 stops the
    /// skidmarks and the tire squash; level 2 also hides the wheel blur. A change of level switches these features.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Lod : RCCP_Component
    {
        [Tooltip("Sets the camera distances, in meters, past which the vehicle drops to level 1 and to level 2.")]
        public float[] lodDistances = { 60f, 150f };

        [Tooltip("Pins the vehicle to the last level, whatever its distance.")]
        public bool forceToLatestLevel;

        /// <summary>
        /// The level now; -1 before the first update.
        /// </summary>
        [NonSerialized] public int currentLODLevel = -1;

        private void Update()
        {
            int level = lodDistances.Length;
            if (!forceToLatestLevel)
            {
                RCCP_SceneManager sceneManager = RCCP_SceneManager.Instance;
                Camera view = sceneManager.activeMainCamera ? sceneManager.activeMainCamera : Camera.main;
                float distance = view ? Vector3.Distance(view.transform.position, transform.position) : 0f;
                level = 0;
                while (level < lodDistances.Length && distance > lodDistances[level])
                    level++;
            }

            if (level != currentLODLevel)
                LODLevelChanged(level);
        }

        private void LODLevelChanged(int level)
        {
            currentLODLevel = level;
            RCCP_CarController car = CarController;
            if (!car)
                return;

            foreach (RCCP_WheelCollider wheel in car.AllWheelColliders)
                wheel.drawSkid = level == 0;

            foreach (RCCP_TireDeformation squash in car.GetComponentsInChildren<RCCP_TireDeformation>(true))
                squash.enabled = level == 0;

            foreach (RCCP_WheelBlur blur in car.GetComponentsInChildren<RCCP_WheelBlur>(true))
                blur.gameObject.SetActive(level < 2);
        }
    }
}
