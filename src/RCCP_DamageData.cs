using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Copies of a vehicle's whole damage state, for a replay to store as the damage base of its clips.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public static class RCCP_DamageData
    {
        /// <summary>
        /// One vehicle's damage at one moment: dented vertices, wheel positions, side health and parts. Every array
        /// is a copy, so later hits do not change it.
        /// </summary>
        public class RCCP_DamageSnapshot
        {
            public Vector3[][] meshVertices;
            public RCCP_Damage.DamageData.SkinnedMeshState[] skinnedMeshes;
            public Vector3[] wheelPositions;
            public bool[] wheelsDetached;
            public float[] zoneHealth;
            public float[] partStrengths;
            public bool[] partsBroken;

            /// <summary>
            /// Memory the snapshot holds, in bytes (array contents only).
            /// </summary>
            public long ApproximateBytes
            {
                get
                {
                    const long vector = 12;
                    long bytes = 0;

                    foreach (Vector3[] vertices in meshVertices)
                        bytes += vertices.Length * vector;

                    foreach (RCCP_Damage.DamageData.SkinnedMeshState state in skinnedMeshes)
                        bytes += (state.originalVertices.Length + state.vertices.Length + state.normals.Length) * vector + 2 * (state.rendererPath ?? "").Length;

                    bytes += wheelPositions.Length * vector + wheelsDetached.Length + zoneHealth.Length * 4 + partStrengths.Length * 4 + partsBroken.Length;
                    return bytes;
                }
            }
        }

        /// <summary>
        /// The vehicle's damage now, or null when it has no RCCP_Damage.
        /// </summary>
        public static RCCP_DamageSnapshot CaptureSnapshot(RCCP_CarController car)
        {
            RCCP_Damage damage = car ? car.Damage : null;
            if (damage == null || damage.damagedMeshData == null)
                return null;

            var snapshot = new RCCP_DamageSnapshot
            {
                meshVertices = new Vector3[damage.damagedMeshData.Length][],
                skinnedMeshes = new RCCP_Damage.DamageData.SkinnedMeshState[damage.SkinnedMeshes.Length],
                wheelPositions = new Vector3[damage.damagedWheelData.Length],
                wheelsDetached = (bool[])damage.WheelDetached.Clone(),
                zoneHealth = (float[])damage.zoneHealth.Clone(),
                partStrengths = new float[damage.Parts.Length],
                partsBroken = new bool[damage.Parts.Length]
            };

            for (int i = 0; i < snapshot.meshVertices.Length; i++)
                snapshot.meshVertices[i] = (Vector3[])damage.damagedMeshData[i].meshVerts.Clone();

            // The skinned helper hands out its live arrays, so they are copied here.
            for (int i = 0; i < snapshot.skinnedMeshes.Length; i++)
            {
                RCCP_Damage.DamageData.SkinnedMeshState live = damage.SkinnedMeshes[i].Capture(car.transform);
                snapshot.skinnedMeshes[i] = new RCCP_Damage.DamageData.SkinnedMeshState
                {
                    rendererPath = live.rendererPath,
                    originalVertices = (Vector3[])live.originalVertices.Clone(),
                    vertices = (Vector3[])live.vertices.Clone(),
                    normals = (Vector3[])live.normals.Clone()
                };
            }

            for (int i = 0; i < snapshot.wheelPositions.Length; i++)
                snapshot.wheelPositions[i] = damage.damagedWheelData[i].wheelPosition;

            for (int i = 0; i < damage.Parts.Length; i++)
            {
                RCCP_DetachablePart part = damage.Parts[i];
                snapshot.partStrengths[i] = part ? part.strength : 0f;
                snapshot.partsBroken[i] = !part || part.Broken;
            }

            return snapshot;
        }
    }
}
