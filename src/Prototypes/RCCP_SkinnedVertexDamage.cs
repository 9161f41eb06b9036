/*
 * Gives a boneless skinned mesh renderer its own copy of its mesh so impacts can dent the
 * vertices, and lets that damage be repaired, saved and loaded again. The constructor records the
 * original vertices, normals and bounds, clones the shared mesh and assigns the clone. Dent,
 * Restore and Repair then edit one working vertex array and push it into the clone, and Dispose
 * puts the source mesh back. When any blend shape has a non-zero weight, Dent tests hits against a
 * baked posed mesh, and a cached reach for each shape lets it skip the bake when the impact lies
 * out of range. Matches checks a saved state against this renderer's hierarchy path and original
 * vertices before Restore applies it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QualeVo.Prototypes
{
    /// <summary>Non-persistent per-instance final-mesh damage field for a readable SkinnedMeshRenderer without bones.
    /// Repair restores this field only.</summary>
    internal sealed class RCCP_SkinnedVertexDamage : IDisposable
    {
        private readonly SkinnedMeshRenderer renderer;
        /// <summary>
        /// The shared mesh that Dispose puts back on the renderer; it is only read and never
        /// edited.
        /// </summary>
        private readonly Mesh source;
        /// <summary>
        /// The clone the renderer draws while damage is active. Methods compare renderer.sharedMesh
        /// with it to detect that something else replaced the mesh.
        /// </summary>
        private readonly Mesh mesh;
        private readonly Mesh posedMesh;
        /// <summary>
        /// The undamaged positions, used as the baseline for the displacement limit, for Repair and
        /// for the Matches check.
        /// </summary>
        private readonly Vector3[] originalVertices;
        private readonly Vector3[] originalNormals;
        /// <summary>
        /// The working positions in the renderer's local space; every change is copied into
        /// mesh.vertices.
        /// </summary>
        private readonly Vector3[] vertices;
        private readonly List<Vector3> posedVertices;
        /// <summary>
        /// Damaged bounds always enclose this box, so a dent never shrinks the renderer's culling
        /// bounds.
        /// </summary>
        private readonly Bounds originalBounds;
        /// <summary>
        /// Built on the first use, with one entry per blend shape: the longest vertex delta across
        /// all of that shape's frames.
        /// </summary>
        private float[] shapeReach;

        /// <summary>
        /// Dent maps vertices with the renderer transform alone, so meshes with bones or bind poses
        /// are rejected with an ArgumentException.
        /// </summary>
        internal RCCP_SkinnedVertexDamage(SkinnedMeshRenderer target)
        {
            if (target == null || target.sharedMesh == null || !target.sharedMesh.isReadable)
                throw new ArgumentException("A readable skinned mesh is required.", "target");
            if (target.bones.Length != 0 || target.sharedMesh.bindposes.Length != 0)
                throw new ArgumentException("The vertex-damage pilot supports meshes without bones.", "target");

            renderer = target;
            source = target.sharedMesh;
            originalBounds = target.localBounds;
            originalVertices = source.vertices;
            originalNormals = source.normals;
            vertices = (Vector3[])originalVertices.Clone();
            posedVertices = new List<Vector3>(vertices.Length);
            // Edits go to this per-instance clone, and MarkDynamic prepares it for repeated vertex
            // uploads.
            mesh = Object.Instantiate(source);
            mesh.name = source.name + " (Runtime Vertex Damage)";
            mesh.MarkDynamic();
            mesh.RecalculateBounds();
            posedMesh = new Mesh();
            renderer.sharedMesh = mesh;
        }

        /// <summary>
        /// Returns true only if at least one vertex moved. Non-finite input, a zero amount or
        /// radius, a near-zero normal, a replaced mesh and a disabled or inactive renderer all
        /// return false.
        /// </summary>
        internal bool Dent(Vector3 point, Vector3 normal, float amount, float radius, float limit, bool recalculateNormals)
        {
            if (renderer == null || renderer.sharedMesh != mesh || !renderer.enabled ||
                !renderer.gameObject.activeInHierarchy || !Finite(point) || !Finite(normal) ||
                !Finite(amount) || !Finite(radius) || !Finite(limit) || amount <= 0f || radius <= 0f ||
                normal.sqrMagnitude < 0.000001f)
                return false;

            Matrix4x4 toWorld = renderer.transform.localToWorldMatrix;
            float reach = 0f;
            bool hasShapeWeight = false;
            for (var shape = 0; shape < mesh.blendShapeCount; shape++)
            {
                float weight = renderer.GetBlendShapeWeight(shape);
                if (weight == 0f)
                    continue;
                hasShapeWeight = true;
                reach += ShapeReach(shape, weight);
            }
            // A conservative bound avoids both the expensive bake and silently missing posed geometry.
            if (!float.IsInfinity(reach))
            {
                // Bounds.Expand grows the size, so reach*2 widens each side by reach. When reach
                // is infinite the cull is skipped and the dent always goes on.
                Bounds culling = mesh.bounds;
                culling.Expand(reach * 2f);
                if (WorldBounds(culling, toWorld).SqrDistance(point) >= radius * radius)
                    return false;
            }

            if (hasShapeWeight)
            {
                // Posed positions only decide which vertices lie inside the radius. The offset is
                // still added to the unposed working vertices.
                renderer.BakeMesh(posedMesh, true);
                posedMesh.GetVertices(posedVertices);
                if (posedVertices.Count != vertices.Length)
                    return false;
            }

            Matrix4x4 toLocal = renderer.transform.worldToLocalMatrix;
            // The world push vector is converted into local space, so the local offset reflects
            // the transform's scale.
            Vector3 localNormal = toLocal.MultiplyVector(normal.normalized * amount);
            float sqrRadius = radius * radius;
            bool changed = false;
            for (var vertex = 0; vertex < vertices.Length; vertex++)
            {
                Vector3 worldVertex = toWorld.MultiplyPoint3x4(
                    hasShapeWeight ? posedVertices[vertex] : vertices[vertex]);
                float sqrDistance = (worldVertex - point).sqrMagnitude;
                if (sqrDistance >= sqrRadius)
                    continue;
                // Linear falloff: with radius 0.5, a vertex 0.2 away gets influence 0.6.
                float influence = 1f - Mathf.Sqrt(sqrDistance) / radius;
                Vector3 next = vertices[vertex] + localNormal * influence;
                // Caps the total world-space displacement from the original position, and a limit
                // of zero or less disables the cap. With limit 0.1, an offset of 0.15 is shortened
                // to 0.1 in the same direction.
                if (limit > 0f)
                {
                    Vector3 offset = toWorld.MultiplyVector(next - originalVertices[vertex]);
                    if (offset.sqrMagnitude > limit * limit)
                        next = originalVertices[vertex] + toLocal.MultiplyVector(offset.normalized * limit);
                }
                // Moves shorter than 1e-6 units are ignored, so tiny dents do not count as
                // changes.
                if ((next - vertices[vertex]).sqrMagnitude < 1e-12f)
                    continue;
                vertices[vertex] = next;
                changed = true;
            }
            if (!changed)
                return false;
            mesh.vertices = vertices;
            if (recalculateNormals)
                mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Bounds changedBounds = originalBounds;
            changedBounds.Encapsulate(mesh.bounds);
            renderer.localBounds = changedBounds;
            return true;
        }

        private float ShapeReach(int shape, float weight)
        {
            int frames = mesh.GetBlendShapeFrameCount(shape);
            // Negative weights, weights above the last frame's weight and shapes with no frames
            // return infinity, which turns off the bounds cull in Dent.
            if (frames < 1 || weight < 0f || weight > mesh.GetBlendShapeFrameWeight(shape, frames - 1))
                return float.PositiveInfinity;
            if (shapeReach == null)
            {
                shapeReach = new float[mesh.blendShapeCount];
                var deltas = new Vector3[mesh.vertexCount];
                for (var candidate = 0; candidate < shapeReach.Length; candidate++)
                {
                    float squared = 0f;
                    for (var frame = 0; frame < mesh.GetBlendShapeFrameCount(candidate); frame++)
                    {
                        mesh.GetBlendShapeFrameVertices(candidate, frame, deltas, null, null);
                        for (var vertex = 0; vertex < deltas.Length; vertex++)
                            squared = Mathf.Max(squared, deltas[vertex].sqrMagnitude);
                    }
                    shapeReach[candidate] = Mathf.Sqrt(squared);
                }
            }
            return shapeReach[shape];
        }

        /// <summary>
        /// Builds an axis-aligned box that holds the transformed box by summing the absolute world
        /// components of each rotated half-extent.
        /// </summary>
        private static Bounds WorldBounds(Bounds local, Matrix4x4 toWorld)
        {
            Vector3 x = toWorld.MultiplyVector(new Vector3(local.extents.x, 0f, 0f));
            Vector3 y = toWorld.MultiplyVector(new Vector3(0f, local.extents.y, 0f));
            Vector3 z = toWorld.MultiplyVector(new Vector3(0f, 0f, local.extents.z));
            var extent = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(toWorld.MultiplyPoint3x4(local.center), extent * 2f);
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate in edit mode.
        /// </summary>
        private static void Release(Mesh value)
        {
            if (value == null)
                return;
            if (Application.isPlaying)
                Object.Destroy(value);
            else
                Object.DestroyImmediate(value);
        }
        /// <summary>
        /// The source mesh and bounds are put back only if the clone is still assigned, but both
        /// meshes are released either way.
        /// </summary>
        public void Dispose()
        {
            if (renderer != null && renderer.sharedMesh == mesh)
            {
                renderer.sharedMesh = source;
                renderer.localBounds = originalBounds;
            }
            Release(mesh);
            Release(posedMesh);
        }

        internal RCCP_Damage.DamageData.SkinnedMeshState Capture(Transform carRoot)
        {
            return new RCCP_Damage.DamageData.SkinnedMeshState { rendererPath = RendererPath(carRoot), originalVertices = originalVertices, vertices = vertices, normals = mesh.normals };
        }

        internal bool Matches(RCCP_Damage.DamageData.SkinnedMeshState data, Transform carRoot)
        {
            // Rejects a saved state whose path or array lengths do not fit this renderer, or whose
            // original vertices differ even slightly. An empty normals array is allowed.
            if (renderer == null || renderer.sharedMesh != mesh ||
                string.IsNullOrEmpty(data.rendererPath) ||
                !string.Equals(data.rendererPath, RendererPath(carRoot), StringComparison.Ordinal) ||
                data.originalVertices == null || data.vertices == null || data.normals == null ||
                data.originalVertices.Length != vertices.Length ||
                data.vertices.Length != vertices.Length ||
                (data.normals.Length != 0 && data.normals.Length != vertices.Length))
                return false;
            for (var i = 0; i < vertices.Length; i++)
            {
                if (!Finite(data.originalVertices[i]) || !data.originalVertices[i].Equals(originalVertices[i]) ||
                    !Finite(data.vertices[i]))
                    return false;
            }
            for (var i = 0; i < data.normals.Length; i++)
                if (!Finite(data.normals[i]))
                    return false;
            return true;
        }

        // A Unity sibling index is identity only beside its siblings. Sibling name length delimits the name and
        // prevents embedded delimiters from colliding; the root path remains part of the value used for binding.
        private string RendererPath(Transform carRoot)
        {
            // Also returns null when carRoot is not an ancestor, because the walk reaches a null
            // parent first.
            if (renderer == null || carRoot == null)
                return null;

            // A renderer "Body" at sibling index 2 under a child "Mesh" at index 0 of the root
            // gives "/0:4:Mesh/2:4:Body.".
            string path = ".";
            Transform current = renderer.transform;
            while (current != carRoot)
            {
                if (current == null)
                    return null;
                string name = current.name;
                path = "/" + current.GetSiblingIndex().ToString() + ":" + name.Length.ToString() + ":" + name + path;
                current = current.parent;
            }
            return path;
        }

        /// <summary>
        /// Expects a state that has already passed Matches. It copies vertices.Length entries and
        /// takes the normals from the saved state unchanged.
        /// </summary>
        internal void Restore(RCCP_Damage.DamageData.SkinnedMeshState data)
        {
            System.Array.Copy(data.vertices, vertices, vertices.Length);
            mesh.vertices = vertices;
            mesh.normals = data.normals;
            mesh.RecalculateBounds();
            Bounds changedBounds = originalBounds;
            changedBounds.Encapsulate(mesh.bounds);
            renderer.localBounds = changedBounds;
        }

        /// <summary>
        /// Brings back the original vertices, normals and bounds. It does nothing if the clone is
        /// no longer assigned.
        /// </summary>
        internal void Repair()
        {
            if (renderer == null || renderer.sharedMesh != mesh)
                return;

            System.Array.Copy(originalVertices, vertices, vertices.Length);
            mesh.vertices = vertices;
            mesh.normals = originalNormals;
            mesh.RecalculateBounds();
            renderer.localBounds = originalBounds;
        }
    }
}
