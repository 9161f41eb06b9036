/*
 * Sorts each wheel mesh vertex into rubber or rigid by the material of the submeshes that use it,
 * and maps every vertex into the model's right/up/forward frame divided by the wheel radius.
 * Rubber vertices are joined with union-find, both where they sit at the same rounded position and
 * where a triangle is entirely rubber, so each connected tire surface forms one group. Groups that
 * are large, wide and reach the tread become rings keyed by their axial center, and centers that
 * lie close together share one ring. The returned WheelProfile keeps per-mesh rest vertices,
 * rubber weights and ring centers, plus a bead ratio taken from the outermost rigid vertex. Build
 * throws on unreadable meshes, missing materials, no usable ring, or rigid geometry near the
 * tread.
 */
using QualeVo;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QualeVo
{
    /// <summary>
    /// Wheel mesh analysis for the tire deformation addon.
    /// Uses material slots to separate rubber from steel wheel geometry.
    /// </summary>
    internal static class RCCP_TireMeshSetup
    {
        internal static bool IsRubber(Material material)
        {
            // A null material is never rubber.
            return material != null && HasRubberName(material.name);
        }

        private static bool HasRubberName(string name)
        {
            // Each test is a case-insensitive substring match, and any one match is enough, so
            // "Front_TYRE_01" counts as rubber.
            return name.IndexOf("Tire", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Tyre", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Rubber", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("_Side_DeepDish", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static WheelProfile Build(Transform model, MeshFilter[] filters, float radius, List<Material> rubberMaterials, bool useMaterialNames)
        {
            if (model == null || radius <= 0f)
                throw new ArgumentException("A wheel model and positive radius are required.");

            WheelProfile profile = new WheelProfile();
            List<Vector3> positions = new List<Vector3>();
            List<int> parents = new List<int>();
            List<bool> isTire = new List<bool>();
            // Keys are positions rounded to 1e-5 of the radius, so seam duplicates with split
            // normals or UVs weld into one node.
            Dictionary<(int, int, int), int> vertexNodes = new Dictionary<(int, int, int), int>();
            // Start index of each mesh's vertices in the shared positions, parents and isTire
            // lists.
            List<int> offsets = new List<int>();
            // Largest distance from the axle of any rigid vertex, in radius units.
            float maxHub = 0f;

            foreach (MeshFilter filter in filters)
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || !mesh.isReadable || !filter.TryGetComponent(out MeshRenderer renderer))
                    throw new InvalidOperationException("Tire deformation requires readable LOD0 wheel meshes: " + filter.name);

                MeshProfile meshProfile = new MeshProfile { filter = filter, rest = mesh.vertices, weights = new float[mesh.vertexCount], centers = new float[mesh.vertexCount] };
                Material[] slots = renderer.sharedMaterials;
                // Marks vertices used by any non-rubber submesh.
                bool[] hasSteel = new bool[mesh.vertexCount];

                for (int slot = 0; slot < mesh.subMeshCount; slot++)
                {
                    if (slot >= slots.Length || slots[slot] == null)
                        throw new InvalidOperationException("Missing wheel material: " + filter.name);
                    Material material = slots[slot];
                    bool rubber = (rubberMaterials != null && rubberMaterials.Contains(material)) ||
                        (useMaterialNames && IsRubber(material));
                    // A vertex shared by rubber and rigid submeshes gets both weight 1 and a steel
                    // mark.
                    foreach (int vertex in mesh.GetIndices(slot))
                    {
                        if (rubber)
                            meshProfile.weights[vertex] = 1f;
                        else
                            hasSteel[vertex] = true;
                    }
                }

                int start = positions.Count;
                offsets.Add(start);
                for (int i = 0; i < meshProfile.rest.Length; i++)
                {
                    // Example: with radius 0.35, a vertex 0.35 above the model origin along
                    // model.up maps to (0, 1, 0). x is axial and y, z span the wheel plane.
                    Vector3 localPosition = filter.transform.TransformPoint(meshProfile.rest[i]) - model.position;
                    Vector3 sectionPosition = new Vector3(
                        Vector3.Dot(localPosition, model.right),
                        Vector3.Dot(localPosition, model.up),
                        Vector3.Dot(localPosition, model.forward)) / radius;

                    // Steel overrides rubber, so shared border vertices stay rigid.
                    if (hasSteel[i])
                        meshProfile.weights[i] = 0f;
                    bool tire = meshProfile.weights[i] > 0f;
                    positions.Add(sectionPosition);
                    // Every node starts as its own root.
                    parents.Add(start + i);
                    isTire.Add(tire);
                    if (!tire)
                        maxHub = Mathf.Max(maxHub, new Vector2(sectionPosition.y, sectionPosition.z).magnitude);
                    else
                    {
                        meshProfile.deform = true;
                        (int, int, int) key = (
                            (int)Math.Round(sectionPosition.x * 100000f),
                            (int)Math.Round(sectionPosition.y * 100000f),
                            (int)Math.Round(sectionPosition.z * 100000f));
                        // Example: x = 0.123456 rounds to 12346.
                        if (vertexNodes.TryGetValue(key, out int duplicate))
                            Union(parents, duplicate, start + i);
                        else
                            vertexNodes.Add(key, start + i);
                    }
                }

                int[] triangles = mesh.triangles;
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    int ia = start + triangles[i];
                    int ib = start + triangles[i + 1];
                    int ic = start + triangles[i + 2];
                    // Only all-rubber triangles link nodes, so rigid parts never bridge separate
                    // tire surfaces.
                    if (isTire[ia] && isTire[ib] && isTire[ic])
                    {
                        Union(parents, ia, ib);
                        Union(parents, ib, ic);
                    }
                }

                profile.meshes.Add(meshProfile);
            }

            Dictionary<int, Group> groups = new Dictionary<int, Group>();
            for (int i = 0; i < parents.Count; i++)
            {
                if (!isTire[i])
                    continue;
                int root = Find(parents, i);
                if (!groups.TryGetValue(root, out Group group))
                    groups.Add(root, group = new Group());
                Vector3 p = positions[i];
                group.count++;
                group.min = Mathf.Min(group.min, p.x);
                group.max = Mathf.Max(group.max, p.x);
                // Radial reach ignores the axial x coordinate.
                group.radial = Mathf.Max(group.radial, new Vector2(p.y, p.z).magnitude);
            }

            List<float> rings = new List<float>();
            Dictionary<int, float> ringByGroup = new Dictionary<int, float>();
            foreach (KeyValuePair<int, Group> pair in groups)
            {
                Group group = pair.Value;
                // Skips groups with fewer than 32 vertices, a reach below 0.9 of the radius, or an
                // axial width under 0.2.
                if (group.count < 32 || group.radial < 0.9f || group.max - group.min < 0.2f)
                    continue;
                // Example: groups centered at 0.30 and 0.35 share ring 0.30, but centers at 0.30
                // and 0.45 form two rings. The first ring within 0.1 wins.
                float axle = (group.min + group.max) * 0.5f;
                bool found = false;
                foreach (float candidate in rings)
                {
                    if (Math.Abs(candidate - axle) < 0.1f) { axle = candidate; found = true; break; }
                }
                if (!found)
                    rings.Add(axle);
                ringByGroup.Add(pair.Key, axle);
            }

            if (rings.Count == 0)
                throw new InvalidOperationException("No complete rubber tire surface found under " + model.name + ". Check Rubber Materials and the tire material slots.");
            // Rigid vertices at or beyond 0.95 of the radius would overlap the deforming tread.
            if (maxHub >= 0.95f)
                throw new InvalidOperationException("Rigid wheel geometry reaches the tire tread under " + model.name);

            // Example: maxHub 0.6 gives 0.616, and with no rigid vertices the floor gives 0.05.
            profile.beadRatio = Mathf.Max(0.05f, maxHub + 0.016f);
            profile.tireCount = rings.Count;

            for (int m = 0; m < profile.meshes.Count; m++)
            {
                MeshProfile meshProfile = profile.meshes[m];
                for (int i = 0; i < meshProfile.rest.Length; i++)
                {
                    // Rigid vertices keep center 0.
                    if (meshProfile.weights[i] == 0f)
                        continue;
                    int node = offsets[m] + i;
                    // Rubber in groups rejected above takes the ring nearest along x. On a tie the
                    // strict comparison keeps the earlier ring.
                    if (!ringByGroup.TryGetValue(Find(parents, node), out float center))
                    {
                        center = rings[0];
                        foreach (float candidate in rings)
                        {
                            if (Math.Abs(positions[node].x - candidate) < Math.Abs(positions[node].x - center))
                                center = candidate;
                        }
                    }
                    meshProfile.centers[i] = center;
                }
            }

            return profile;
        }

        private static int Find(List<int> parents, int value)
        {
            while (parents[value] != value)
            {
                // Path halving: each visited node is pointed at its grandparent, which shortens
                // later lookups.
                parents[value] = parents[parents[value]];
                value = parents[value];
            }
            return value;
        }

        private static void Union(List<int> parents, int a, int b)
        {
            a = Find(parents, a);
            b = Find(parents, b);
            // b's root goes under a's root, with no rank, so Find's halving keeps trees shallow.
            if (a != b)
                parents[b] = a;
        }

        /// <summary>
        /// Collects statistics for one union-find root. min and max start at the infinities so the
        /// first vertex sets both.
        /// </summary>
        private sealed class Group
        {
            internal int count;
            internal float min = float.PositiveInfinity;
            internal float max = float.NegativeInfinity;
            internal float radial;
        }

        /// <summary>
        /// One entry per filter. rest holds mesh-local vertices, weights is 1 for rubber and 0 for
        /// rigid, centers holds ring axial positions in radius units, and deform is set when any
        /// vertex is rubber.
        /// </summary>
        internal sealed class MeshProfile
        {
            internal MeshFilter filter;
            internal Vector3[] rest;
            internal float[] weights;
            internal float[] centers;
            internal bool deform;
        }

        internal sealed class WheelProfile
        {
            /// <summary>
            /// Kept in the same order as filters, so index m matches offsets[m].
            /// </summary>
            internal readonly List<MeshProfile> meshes = new List<MeshProfile>();
            internal float beadRatio;
            internal int tireCount;
        }
    }
}
