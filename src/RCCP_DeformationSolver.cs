using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Partitions and paces the body deformation of the vehicle's RCCP_Damage. It splits each deformable mesh into
    /// islands, cells of nearby vertices, built a few per frame, so a dent only visits the islands near the hit; and
    /// it eases a dented mesh into its new shape over a few frames instead of snapping it.
    /// </summary>
    [DisallowMultipleComponent]
    [MovedFrom(true, "", null, null)]
    public class RCCP_DeformationSolver : RCCP_Component
    {
        [Tooltip("Islands built per frame after the vehicle spawns. A small budget spreads the build over more frames, each with a smaller hitch. 0 builds every island in one frame.")]
        [Min(0)]
        public int islandsPerBuildStep = 16;

        [Tooltip("Edge length, in metres, of the cells that group vertices into islands.")]
        [Min(0.05f)]
        public float islandSize = 0.5f;

        [Tooltip("How fast a dented mesh moves into its new shape, per second. Higher settles sooner. 0 shows dents at once.")]
        [Min(0f)]
        public float settleSpeed = 15f;

        /// <summary>
        /// True once every deformable mesh has its islands (or the vehicle has nothing to deform).
        /// </summary>
        public bool IslandsBuilt { get; private set; }

        /// <summary>
        /// True when no dent is still moving the meshes.
        /// </summary>
        public bool IsFullySettled => CarController == null || CarController.Damage == null || !CarController.Damage.deformingNow;

        private struct Island
        {
            public int[] indices;
            public Bounds bounds;
        }

        private readonly List<List<Island>> islands = new List<List<Island>>();
        private readonly Queue<Island> pending = new Queue<Island>();
        private int nextMesh;

        private void Update()
        {
            if (!IslandsBuilt)
                BuildStep();
        }

        /// <summary>
        /// Builds up to islandsPerBuildStep islands (all when 0): the vertices of the next mesh are sorted into cells,
        /// and the cells become islands with bounds grown by how far a dent can move their vertices.
        /// </summary>
        public void BuildStep()
        {
            RCCP_Damage damage = CarController ? CarController.Damage : null;
            MeshFilter[] filters = damage ? damage.MeshFilters : null;

            if (filters == null)
            {
                // Nothing to deform, so nothing to wait for.
                IslandsBuilt = damage == null;
                return;
            }

            int budget = islandsPerBuildStep > 0 ? islandsPerBuildStep : int.MaxValue;
            while (budget > 0)
            {
                if (pending.Count == 0)
                {
                    if (nextMesh >= filters.Length)
                    {
                        IslandsBuilt = true;
                        return;
                    }

                    Split(filters[nextMesh], damage.originalMeshData[nextMesh].meshVerts, damage.maximumDamage);
                    islands.Add(new List<Island>());
                    nextMesh++;
                }

                while (budget > 0 && pending.Count > 0)
                {
                    islands[islands.Count - 1].Add(pending.Dequeue());
                    budget--;
                }
            }
        }

        private void Split(MeshFilter filter, Vector3[] vertices, float reach)
        {
            Vector3 scale = filter ? filter.transform.lossyScale : Vector3.one;
            float minScale = Mathf.Max(1e-4f, Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z))));
            Vector3 cell = new Vector3(islandSize / Mathf.Max(1e-4f, Mathf.Abs(scale.x)), islandSize / Mathf.Max(1e-4f, Mathf.Abs(scale.y)), islandSize / Mathf.Max(1e-4f, Mathf.Abs(scale.z)));

            var cells = new Dictionary<Vector3Int, List<int>>();
            for (int v = 0; v < vertices.Length; v++)
            {
                var key = new Vector3Int(Mathf.FloorToInt(vertices[v].x / cell.x), Mathf.FloorToInt(vertices[v].y / cell.y), Mathf.FloorToInt(vertices[v].z / cell.z));
                if (!cells.TryGetValue(key, out List<int> members))
                    cells.Add(key, members = new List<int>());
                members.Add(v);
            }

            foreach (List<int> members in cells.Values)
            {
                var bounds = new Bounds(vertices[members[0]], Vector3.zero);
                foreach (int v in members)
                    bounds.Encapsulate(vertices[v]);

                // A dent can carry a vertex up to the damage limit away, in the mesh's own units.
                bounds.Expand(2f * reach / minScale);
                pending.Enqueue(new Island { indices = members.ToArray(), bounds = bounds });
            }
        }

        /// <summary>
        /// The vertex indices of the islands of a mesh whose bounds reach within the radius of a point, both in the
        /// mesh's own space.
        /// </summary>
        internal IEnumerable<int[]> IslandsNear(int mesh, Vector3 localPoint, float localRadius)
        {
            if (mesh < 0 || mesh >= islands.Count)
                yield break;

            foreach (Island island in islands[mesh])
            {
                if (island.bounds.SqrDistance(localPoint) < localRadius * localRadius)
                    yield return island.indices;
            }
        }

        /// <summary>
        /// The share of the way to its dented shape a mesh moves in a frame of the given length.
        /// </summary>
        internal float SettleShare(float deltaTime)
        {
            return settleSpeed > 0f ? 1f - Mathf.Exp(-settleSpeed * deltaTime) : 1f;
        }
    }
}
