using UnityEngine;

namespace QualeVo.DrivingSandbox.VehicleInspection
{
    /// <summary>
    /// Positions the static scene camera at one of several editable inspection viewpoints.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Vehicle Inspection/Vehicle Inspection Camera")]
    public sealed class VehicleInspectionCamera : MonoBehaviour
    {
        [Header("Views")]
        [SerializeField, Tooltip("Camera poses in the order used by the view buttons.")]
        private Transform[] views = new Transform[0];

        /// <summary>Move this camera to the authored pose for a view button.</summary>
        public void ShowView(int index)
        {
            // Null elements are rejected along with bad indices, so a button with an empty slot
            // leaves the camera where it is.
            if (index < 0 || index >= views.Length || views[index] == null)
            {
                Debug.LogWarning($"Vehicle Inspection Camera on '{name}': Views has no Transform at element {index}. Assign a pose for each view button.", this);
                return;
            }

            Transform view = views[index];
            transform.SetPositionAndRotation(view.position, view.rotation);
        }
    }
}
