using UnityEngine;

namespace QualeVo.DrivingSandbox.RockCrawl
{
    /// <summary>
    /// Invisible rectangular checkpoint plane identifying one ROCK CRAWL gate.
    /// </summary>
    /// <remarks>
    /// A gate counts when the vehicle's rigidbody path crosses its centered front plane
    /// between two consecutive fixed-step samples. Set Width and Height to the course gap
    /// in meters. The arrow's local +Z side is the approach direction.
    /// </remarks>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Rock Crawl/Rock Crawl Gate")]
    public sealed class RockCrawlGate : MonoBehaviour
    {
        [Header("Gate Size")]
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Total width of the crossing in local meters.")]
        private float width = 4.6f;

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Total height of the crossing in local meters.")]
        private float height = 4f;

        /// <summary>
        /// Width used by the challenge HUD.
        /// </summary>
        public float Width => width;

        /// <summary>
        /// Height used by the challenge HUD.
        /// </summary>
        public float Height => height;

        /// <summary>
        /// Tests whether a movement segment crosses this gate in its approach direction.
        /// </summary>
        /// <param name="previousPosition">Previous rigidbody position in world space.</param>
        /// <param name="position">Current rigidbody position in world space.</param>
        /// <param name="fraction">Accepted point on the movement segment from 0 to 1.</param>
        public bool TryGetCrossing(Vector3 previousPosition, Vector3 position,
                                   out float fraction)
        {
            Vector3 previousLocal = transform.InverseTransformPoint(previousPosition);
            Vector3 currentLocal = transform.InverseTransformPoint(position);
            fraction = 0f;
            // Only a move from the +Z side to z at or below zero counts, so backing through a gate
            // or touching the plane without crossing does not.
            if (previousLocal.z <= 0f || currentLocal.z > 0f)
            {
                return false;
            }

            // The denominator is never zero, since previous z is above zero and current z is not;
            // z from 1 to -3 gives 0.25.
            fraction = -previousLocal.z / (currentLocal.z - previousLocal.z);
            Vector3 local = Vector3.LerpUnclamped(previousLocal, currentLocal, fraction);
            // The gate is centered on its pivot, so a 4.6 m width accepts local x from -2.3 to
            // 2.3.
            return Mathf.Abs(local.x) <= width * 0.5f && Mathf.Abs(local.y) <= height * 0.5f;
        }

        /// <summary>
        /// Draws the selected gate rectangle and a center-line arrow in the scene view.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = new Color(0.95f, 0.65f, 0.15f, 1f);
            Gizmos.DrawWireCube(Vector3.zero, new Vector3(width, height, 0.02f));
            // The arrow points along local +Z.
            Gizmos.DrawLine(Vector3.zero, Vector3.forward);
            Gizmos.DrawLine(Vector3.forward, new Vector3(-0.25f, 0f, 0.65f));
            Gizmos.DrawLine(Vector3.forward, new Vector3(0.25f, 0f, 0.65f));
        }
    }
}
