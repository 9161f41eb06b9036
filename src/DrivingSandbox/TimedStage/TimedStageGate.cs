/*
 * Defines a rectangular opening centred on the gate's transform, with width along local X and
 * height along local Y. The timed stage counts it as crossed when the vehicle moves through it
 * from local -Z to +Z.
 */
using UnityEngine;

namespace QualeVo.DrivingSandbox.TimedStage
{
    /// <summary>
    /// World-space timing window facing local +Z.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Driving Sandbox/Timed Stage/Timed Stage Gate")]
    public sealed class TimedStageGate : MonoBehaviour
    {
        [Header("Gate Size")]
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Width of the opening along local X in metres. The opening is centred on the gate position.")]
        private float width = 8f;

        [SerializeField]
        [Min(0.1f)]
        [Tooltip("Height of the opening along local Y in metres. The opening is centred on the gate position, so half of it is below the pivot. Keep the vehicle's Rigidbody position inside the green frame.")]
        private float height = 6f;

        /// <summary>Gate width.</summary>
        public float Width { get { return width; } }

        /// <summary>Gate height.</summary>
        public float Height { get { return height; } }

        private void OnDrawGizmos()
        {
            // Drawing with the gate's local matrix shows the frame with its rotation and scale.
            // The blue line marks the +Z side a crossing must end on.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = Color.green;
            Gizmos.DrawWireCube(Vector3.zero, new Vector3(width, height, 0f));
            Gizmos.color = Color.blue;
            Gizmos.DrawLine(Vector3.zero, Vector3.forward * 3f);
        }
    }
}
