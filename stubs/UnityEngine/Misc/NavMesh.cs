// Stand-in for the engine's API: navigation (NavMesh, NavMeshBuilder, NavMeshData and the build and query types).
// A build keeps the top faces of the Box sources (and the top faces of Mesh sources' bounds) as the walkable area;
// added data becomes active; SamplePosition projects onto the nearest active face and CalculatePath gives the
// straight path where the line between both ends stays over the walkable area.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID;
        public float agentRadius, agentHeight, agentSlope, agentClimb, ledgeDropHeight, maxJumpAcrossDistance;
        public float minRegionArea, voxelSize;
        public int tileSize;
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape;
        public Vector3 size;
        public Matrix4x4 transform;
        public int area;
        public Object sourceObject;
    }

    public struct NavMeshHit
    {
        public Vector3 position;
        public Vector3 normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] cornerList = new Vector3[0];

        public Vector3[] corners => (Vector3[])cornerList.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners()
        {
            cornerList = new Vector3[0];
            status = NavMeshPathStatus.PathInvalid;
        }
    }

    /// <summary>A walkable parallelogram: origin corner and two edges, with the agent values it was built for.</summary>
    internal struct NavFace
    {
        public Vector3 origin, edgeA, edgeB, normal;
        public int area;
        public float agentRadius, agentHeight, agentClimb;

        public NavFace Moved(Matrix4x4 m) => new NavFace
        {
            origin = m.MultiplyPoint3x4(origin), edgeA = m.MultiplyVector(edgeA), edgeB = m.MultiplyVector(edgeB),
            normal = m.MultiplyVector(normal).normalized, area = area,
            agentRadius = agentRadius, agentHeight = agentHeight, agentClimb = agentClimb
        };

        /// <summary>Face coordinates of the point's projection on the face plane (inside when both lie in 0..1).</summary>
        void Coordinates(Vector3 p, out float s, out float t)
        {
            Vector3 d = p - origin;
            float aa = Vector3.Dot(edgeA, edgeA), ab = Vector3.Dot(edgeA, edgeB), bb = Vector3.Dot(edgeB, edgeB);
            float da = Vector3.Dot(d, edgeA), db = Vector3.Dot(d, edgeB);
            float det = aa * bb - ab * ab;
            s = det != 0f ? (da * bb - db * ab) / det : 0f;
            t = det != 0f ? (db * aa - da * ab) / det : 0f;
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            Coordinates(p, out float s, out float t);
            if (s >= 0f && s <= 1f && t >= 0f && t <= 1f) return origin + edgeA * s + edgeB * t;
            Vector3 a = origin, b = origin + edgeA, c = origin + edgeA + edgeB, d = origin + edgeB;
            Vector3 best = ClosestOnSegment(p, a, b);
            Closer(ref best, ClosestOnSegment(p, b, c), p);
            Closer(ref best, ClosestOnSegment(p, c, d), p);
            Closer(ref best, ClosestOnSegment(p, d, a), p);
            return best;
        }

        static void Closer(ref Vector3 best, Vector3 q, Vector3 p)
        {
            if ((q - p).sqrMagnitude < (best - p).sqrMagnitude) best = q;
        }

        /// <summary>The face's height straight below or above (x, z), when the face covers that spot.</summary>
        public bool HeightAt(float x, float z, out float y)
        {
            y = 0f;
            if (normal.y <= 1e-4f) return false;
            y = origin.y - (normal.x * (x - origin.x) + normal.z * (z - origin.z)) / normal.y;
            Coordinates(new Vector3(x, y, z), out float s, out float t);
            const float tolerance = 1e-4f;
            return s >= -tolerance && s <= 1f + tolerance && t >= -tolerance && t <= 1f + tolerance;
        }

        static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            float k = len > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len) : 0f;
            return a + ab * k;
        }
    }

    public sealed class NavMeshData : Object
    {
        /// <summary>The walkable faces in the data's own space (relative to position and rotation).</summary>
        internal List<NavFace> faces = new List<NavFace>();

        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }

        internal int agentTypeID;
        public Bounds sourceBounds { get; internal set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public struct NavMeshDataInstance
    {
        internal int id;

        public bool valid => NavMesh.IsActive(id);

        public void Remove() => NavMesh.RemoveInstance(id);
    }

    public static class NavMeshBuilder
    {
        /// <summary>Builds the walkable faces of the sources (world space) into data placed at position/rotation;
        /// faces steeper than agentSlope or wholly outside localBounds are left out.</summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources,
            Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            if (sources == null) throw new ArgumentNullException(nameof(sources));
            var data = new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation, sourceBounds = localBounds };
            Matrix4x4 toLocal = Matrix4x4.TRS(position, rotation, Vector3.one).inverse;
            foreach (NavMeshBuildSource source in sources)
            {
                Vector3 center, size;
                // Only Box sources and the bounds of Mesh sources become walkable area here. Each
                // becomes a single rectangle: the top face of its box. Other shapes, Terrain
                // included, are skipped. Unity instead voxelizes the real geometry of every
                // supported source shape, so slopes, holes and steps inside a mesh are lost in
                // this stub.
                if (source.shape == NavMeshBuildSourceShape.Box) { center = Vector3.zero; size = source.size; }
                else if (source.shape == NavMeshBuildSourceShape.Mesh && source.sourceObject is Mesh mesh && mesh)
                {
                    center = mesh.bounds.center;
                    size = mesh.bounds.size;
                }
                else continue;
                Matrix4x4 m = toLocal * source.transform;
                Vector3 corner = m.MultiplyPoint3x4(center + new Vector3(-size.x, size.y, -size.z) * 0.5f);
                Vector3 edgeA = m.MultiplyVector(new Vector3(size.x, 0f, 0f));
                Vector3 edgeB = m.MultiplyVector(new Vector3(0f, 0f, size.z));
                Vector3 normal = Vector3.Cross(edgeB, edgeA).normalized;
                if (normal.y < 0f) normal = -normal;
                if (normal.sqrMagnitude < 0.5f || Vector3.Angle(normal, Vector3.up) > buildSettings.agentSlope + 0.01f) continue;
                // The face keeps its full extent, and the agent values are only stored on it.
                // Unity's build shrinks the walkable area inward from its edges by the agent
                // radius and splits it into polygons and tiles. Here an agent can stand right up
                // to the edge of a box.
                var face = new NavFace
                {
                    origin = corner, edgeA = edgeA, edgeB = edgeB, normal = normal, area = source.area,
                    agentRadius = buildSettings.agentRadius, agentHeight = buildSettings.agentHeight, agentClimb = buildSettings.agentClimb
                };
                var faceBounds = new Bounds(corner, Vector3.zero);
                faceBounds.Encapsulate(corner + edgeA);
                faceBounds.Encapsulate(corner + edgeB);
                faceBounds.Encapsulate(corner + edgeA + edgeB);
                faceBounds.Expand(0.001f);
                if (!faceBounds.Intersects(localBounds)) continue;
                data.faces.Add(face);
            }
            return data;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        sealed class Instance
        {
            public int id;
            public NavMeshData data;
            public NavFace[] faces;
        }

        static readonly List<Instance> instances = new List<Instance>();
        static readonly List<NavMeshBuildSettings> settings = new List<NavMeshBuildSettings> { DefaultSettings() };
        static int nextId;

        static NavMeshBuildSettings DefaultSettings() => new NavMeshBuildSettings
        {
            agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f,
            ledgeDropHeight = 0f, maxJumpAcrossDistance = 0f, minRegionArea = 2f, voxelSize = 1f / 6f, tileSize = 256
        };

        public static int GetSettingsCount() => settings.Count;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => settings[index];

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (!navMeshData) throw new ArgumentNullException(nameof(navMeshData));
            return AddNavMeshData(navMeshData, navMeshData.position, navMeshData.rotation);
        }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData, Vector3 position, Quaternion rotation)
        {
            if (!navMeshData) throw new ArgumentNullException(nameof(navMeshData));
            Matrix4x4 m = Matrix4x4.TRS(position, rotation, Vector3.one);
            var faces = new NavFace[navMeshData.faces.Count];
            for (int i = 0; i < faces.Length; i++) faces[i] = navMeshData.faces[i].Moved(m);
            var instance = new Instance { id = ++nextId, data = navMeshData, faces = faces };
            instances.Add(instance);
            return new NavMeshDataInstance { id = instance.id };
        }

        internal static void RemoveInstance(int id) => instances.RemoveAll(i => i.id == id);
        internal static bool IsActive(int id) => Find(id) != null;

        static Instance Find(int id)
        {
            foreach (Instance i in instances) if (i.id == id && i.data) return i;
            return null;
        }

        internal static void ResetStatics()
        {
            instances.Clear();
            settings.Clear();
            settings.Add(DefaultSettings());
        }

        static bool InMask(NavFace face, int areaMask) => (areaMask & (1 << face.area)) != 0;

        /// <summary>The nearest point of any active face within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = Vector3.positiveInfinity, normal = Vector3.zero, distance = float.PositiveInfinity };
            float best = maxDistance;
            foreach (Instance instance in instances)
            {
                if (!instance.data) continue;
                foreach (NavFace face in instance.faces)
                {
                    if (!InMask(face, areaMask)) continue;
                    Vector3 q = face.ClosestPoint(sourcePosition);
                    float d = Vector3.Distance(q, sourcePosition);
                    if (d > best) continue;
                    best = d;
                    hit = new NavMeshHit { position = q, normal = face.normal, distance = d, mask = 1 << face.area, hit = true };
                }
            }
            return hit.hit;
        }

        /// <summary>The straight path between the ends put onto the walkable area: complete when both ends lie on it
        /// (within the agent's radius sideways and height up or down) and the line between stays over it; partial up to
        /// where it leaves it or when the target is off the area; invalid (false) when the start is off the area.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            path.ClearCorners();
            if (!Nearest(sourcePosition, areaMask, out Vector3 from, out NavFace fromFace) || !OnArea(sourcePosition, from, fromFace))
                return false;
            bool targetOn = Nearest(targetPosition, areaMask, out Vector3 to, out NavFace toFace) && OnArea(targetPosition, to, toFace);
            if (!targetOn) to = fromFace.ClosestPoint(targetPosition);
            Vector3 end = March(from, to, areaMask, fromFace.agentClimb, out bool reached);
            // The path here always has exactly two corners, the start and the point where the
            // straight line ends. Unity searches the navmesh polygon graph and returns as many
            // corners as the route needs to go around gaps and obstacles. A target that needs a
            // detour therefore gives a partial path in this stub.
            path.cornerList = new[] { from, end };
            path.status = targetOn && reached ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        static bool Nearest(Vector3 p, int areaMask, out Vector3 point, out NavFace nearest)
        {
            point = Vector3.zero;
            nearest = default;
            float best = float.PositiveInfinity;
            foreach (Instance instance in instances)
            {
                if (!instance.data) continue;
                foreach (NavFace face in instance.faces)
                {
                    if (!InMask(face, areaMask)) continue;
                    Vector3 q = face.ClosestPoint(p);
                    float d = (q - p).sqrMagnitude;
                    if (d >= best) continue;
                    best = d;
                    point = q;
                    nearest = face;
                }
            }
            return best < float.PositiveInfinity;
        }

        static bool OnArea(Vector3 p, Vector3 onFace, NavFace face)
        {
            Vector3 d = p - onFace;
            return new Vector2(d.x, d.z).magnitude <= face.agentRadius + 1e-3f && Mathf.Abs(d.y) <= face.agentHeight;
        }

        /// <summary>Walks the line from..to in short steps over the faces; returns the last point still over the area.</summary>
        static Vector3 March(Vector3 from, Vector3 to, int areaMask, float climb, out bool reached)
        {
            const float step = 0.25f;
            Vector3 last = from;
            float horizontal = new Vector2(to.x - from.x, to.z - from.z).magnitude;
            int steps = Mathf.Max(1, Mathf.CeilToInt(horizontal / step));
            for (int i = 1; i <= steps; i++)
            {
                float k = i / (float)steps;
                float x = Mathf.Lerp(from.x, to.x, k), z = Mathf.Lerp(from.z, to.z, k);
                if (!SurfaceAt(x, z, last.y, areaMask, climb + step, out float y))
                {
                    reached = false;
                    return last;
                }
                last = new Vector3(x, y, z);
            }
            reached = true;
            return to;
        }

        static bool SurfaceAt(float x, float z, float nearY, int areaMask, float maxRise, out float y)
        {
            y = 0f;
            float best = float.PositiveInfinity;
            foreach (Instance instance in instances)
            {
                if (!instance.data) continue;
                foreach (NavFace face in instance.faces)
                {
                    if (!InMask(face, areaMask) || !face.HeightAt(x, z, out float h)) continue;
                    float d = Mathf.Abs(h - nearY);
                    if (d > maxRise || d >= best) continue;
                    best = d;
                    y = h;
                }
            }
            return best < float.PositiveInfinity;
        }
    }
}
