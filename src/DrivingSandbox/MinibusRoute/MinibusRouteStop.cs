using UnityEngine;

namespace QualeVo.DrivingSandbox.MinibusRoute
{
    /// <summary>One local-space boarding bay. Its forward arrow is the required direction of travel.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Minibus Route/Minibus Route Stop")]
    public sealed class MinibusRouteStop : MonoBehaviour
    {
        [SerializeField, Tooltip("Local bay width, height and length in meters. The origin is at the center.")]
        private Vector3 size = new Vector3(4.20f, 2.00f, 11f);
        [Header("Bay")]
        [SerializeField, Tooltip("Name shown to the driver. Leave blank to use the GameObject name.")]
        private string stopName;

        [Header("Boarding")]
        [SerializeField, Min(0), Tooltip("Passengers who board after one uninterrupted stop.")]
        private int passengers = 3;
        [SerializeField, Min(0f), Tooltip("Boarding time for this stop. Zero uses the route duration.")]
        private float dwellOverride;

        /// <summary>Display name shown in the HUD.</summary>
        public string StopName => string.IsNullOrWhiteSpace(stopName) ? name : stopName;

        /// <summary>Passengers added after the uninterrupted dwell time.</summary>
        public int Passengers => Mathf.Max(0, passengers);
        /// <summary>
        /// Zero means use the route's dwell duration.
        /// </summary>
        internal float DwellOverride => dwellOverride;

        internal bool Contains(Vector3 position, Quaternion rotation, Vector2 footprint)
        {
            // The vehicle centre and half-extents are moved into bay space, so bay scale and
            // rotation are taken into account.
            var local = transform.InverseTransformPoint(position);
            // These are the vehicle's half-width and half-length axes expressed in bay units.
            var right = transform.InverseTransformVector(rotation * Vector3.right) * (footprint.x * 0.5f);
            var forward = transform.InverseTransformVector(rotation * Vector3.forward) * (footprint.y * 0.5f);
            var half = size * 0.5f;

            // Project the vehicle footprint onto the bay axes. Tilted bays remain correct, and the bounding
            // box prevents the front and rear corners of a rotated vehicle from extending outside the bay.
            return Fits(local.x, right.x, forward.x, half.x)
                && Fits(local.y, right.y, forward.y, half.y)
                && Fits(local.z, right.z, forward.z, half.z);
        }

        /// <summary>
        /// The centre offset plus the projected half-extents must stay within the bay half-size.
        /// For example, with centre 0.5, right 1.0, forward 0.2 and a half-size of 2.1, the total
        /// is 1.7 and the footprint fits.
        /// </summary>
        private static bool Fits(float center, float right, float forward, float halfSize)
            => Mathf.Abs(center) + Mathf.Abs(right) + Mathf.Abs(forward) <= halfSize;

        private void OnDrawGizmosSelected()
        {
            var oldMatrix = Gizmos.matrix;
            var oldColor = Gizmos.color;
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireCube(Vector3.zero, size);
            // The arrow shows the required direction of travel. Its head is 0.7 m long, with a 0.5
            // m half-width.
            var arrowLength = size.z * 0.4f;
            Gizmos.DrawLine(Vector3.zero, Vector3.forward * arrowLength);
            Gizmos.DrawLine(Vector3.forward * arrowLength, new Vector3(-0.5f, 0f, arrowLength - 0.7f));
            Gizmos.DrawLine(Vector3.forward * arrowLength, new Vector3(0.5f, 0f, arrowLength - 0.7f));
            // Gizmo state is shared with other drawers, so it is restored after drawing.
            Gizmos.matrix = oldMatrix;
            Gizmos.color = oldColor;
        }
    }
}
