// Stand-in for the engine's API: Physics (settings, ignored pairs, GetIgnoreLayerCollision, SyncTransforms) and its
// queries (raycasts, linecasts, box casts, sphere overlaps, CheckSphere) against every enabled collider, honouring
// layer masks and triggers, nearest first; PhysicsQueries, the shared loop, also runs the command batches' casts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        static Vector3 gravityValue = new Vector3(0f, -9.81f, 0f);

        public static Vector3 gravity
        {
            get => gravityValue;
            set => gravityValue = value;
        }

        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static float bounceThreshold { get; set; } = 2f;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static float defaultMaxDepenetrationVelocity { get; set; } = 10f;
        public static float defaultMaxAngularSpeed { get; set; } = 50f;
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;

        internal static void ResetSettings()
        {
            gravityValue = new Vector3(0f, -9.81f, 0f);
            defaultSolverIterations = 6;
            defaultSolverVelocityIterations = 1;
            bounceThreshold = 2f;
            sleepThreshold = 0.005f;
            defaultContactOffset = 0.01f;
            defaultMaxAngularSpeed = 50f;
            queriesHitTriggers = true;
            queriesHitBackfaces = false;
            autoSyncTransforms = false;
            simulationMode = SimulationMode.FixedUpdate;
        }

        /// <summary>Pushes moved transforms and changed colliders into the physics world now.</summary>
        public static void SyncTransforms() => PhysicsWorld.Sync();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) throw new ArgumentNullException(collider1 == null ? nameof(collider1) : nameof(collider2));
            PhysicsWorld.IgnoreCollision(collider1, collider2, ignore);
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && PhysicsWorld.GetIgnoreCollision(collider1, collider2);

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => !PhysicsWorld.LayersCollide(layer1, layer2);

        // ---------------------------------------------------------------- raycasts

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQueries.Closest(PhysicsQueries.Cast.Ray(origin, direction, 0f, maxDistance), layerMask, queryTriggerInteraction, false, out hitInfo);

        /// <summary>
        /// Hits come back nearest first here, because All sorts them. Unity gives RaycastNonAlloc
        /// results in no guaranteed order, so code that reads results[0] as the closest hit can
        /// behave differently in the engine.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQueries.Fill(PhysicsQueries.All(PhysicsQueries.Cast.Ray(origin, direction, 0f, maxDistance), layerMask, queryTriggerInteraction, false), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---------------------------------------------------------------- sphere casts

        // ---------------------------------------------------------------- box casts

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQueries.Fill(PhysicsQueries.All(PhysicsQueries.Cast.Box(center, halfExtents, orientation, direction, maxDistance), layerMask, queryTriggerInteraction, true), results);

        // ---------------------------------------------------------------- overlaps

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQueries.Fill(PhysicsQueries.Overlap(PhysicsQueries.Cast.Sphere(position, radius), layerMask, queryTriggerInteraction, false), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsQueries.Overlap(PhysicsQueries.Cast.Sphere(position, radius), layerMask, queryTriggerInteraction, true).Count > 0;
    }

    /// <summary>The shared query loop: candidates by layer, trigger and bounds, then the exact shape test.</summary>
    internal static class PhysicsQueries
    {
        internal struct Cast
        {
            public int kind; // 0 sphere or ray, 1 box
            public Vector3 origin, direction, half;
            public Quaternion rotation;
            public float radius, distance;

            public static Cast Ray(Vector3 origin, Vector3 direction, float radius, float distance) =>
                new Cast { kind = 0, origin = origin, direction = direction, radius = Mathf.Max(0f, radius), distance = distance };

            public static Cast Sphere(Vector3 center, float radius) => Ray(center, Vector3.zero, radius, 0f);

            public static Cast Box(Vector3 center, Vector3 half, Quaternion rotation, Vector3 direction, float distance) =>
                new Cast { kind = 1, origin = center, half = Vector3.Max(half, Vector3.zero), rotation = Valid(rotation), direction = direction, distance = distance };

            static Quaternion Valid(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : Quaternion.Normalize(q);

            public Support ToSupport()
            {
                if (kind == 1)
                    return new Support { kind = 2, c = origin, ax = rotation * new Vector3(half.x, 0f, 0f), ay = rotation * new Vector3(0f, half.y, 0f), az = rotation * new Vector3(0f, 0f, half.z) };
                return new Support { kind = 0, c = origin, r = radius };
            }

            public void Bounds(out Vector3 min, out Vector3 max)
            {
                if (kind == 1)
                {
                    Support s = ToSupport();
                    var e = new Vector3(Mathf.Abs(s.ax.x) + Mathf.Abs(s.ay.x) + Mathf.Abs(s.az.x), Mathf.Abs(s.ax.y) + Mathf.Abs(s.ay.y) + Mathf.Abs(s.az.y), Mathf.Abs(s.ax.z) + Mathf.Abs(s.ay.z) + Mathf.Abs(s.az.z));
                    min = origin - e;
                    max = origin + e;
                }
                else
                {
                    var r = new Vector3(radius, radius, radius);
                    min = origin - r;
                    max = origin + r;
                }
            }
        }

        static bool HitsTriggers(QueryTriggerInteraction q) => q == QueryTriggerInteraction.UseGlobal ? Physics.queriesHitTriggers : q == QueryTriggerInteraction.Collide;

        static bool Candidate(Collider c, int mask, bool triggers)
        {
            GameObject go = c.owner;
            if (go == null || c.destroyed || !c.enabled || c is WheelCollider) return false;
            if (((1 << (go.layer & 31)) & mask) == 0) return false;
            return triggers || !c.isTrigger;
        }

        internal static RaycastHit ToHit(Collider c, ShapeHit h) => new RaycastHit
        {
            m_Collider = c,
            m_Point = h.point,
            m_Normal = h.normal,
            m_Distance = h.t,
            m_FaceID = c is MeshCollider ? h.face : -1,
            m_Barycentric = h.bary
        };

        // Reused by every cast, so the NonAlloc and command queries allocate nothing; callers copy the result out at once.
        static readonly List<RaycastHit> castHits = new List<RaycastHit>();
        static readonly List<(float, int)> castKeys = new List<(float, int)>();
        static readonly List<Collider> castFound = new List<Collider>();
        static readonly List<Prim> castShapes = new List<Prim>();

        /// <summary>Hits of a cast with every candidate collider, nearest first. Sweeps that start inside a collider
        /// give a hit at distance 0 (normal against the sweep) when <paramref name="startHits"/>; rays never do.</summary>
        internal static List<RaycastHit> All(Cast cast, int mask, QueryTriggerInteraction q, bool startHits, bool backfaces = false)
        {
            List<RaycastHit> hits = castHits;
            hits.Clear();
            float length = cast.direction.magnitude;
            if (!(length > 1e-12f) || float.IsNaN(cast.distance) || cast.distance < 0f) return hits;
            Vector3 d = cast.direction / length;
            float maxT = float.IsPositiveInfinity(cast.distance) ? 1e30f : cast.distance;
            bool triggers = HitsTriggers(q);
            backfaces |= Physics.queriesHitBackfaces;
            bool ray = cast.kind == 0 && cast.radius == 0f;
            cast.Bounds(out Vector3 qMin, out Vector3 qMax);
            Vector3 end = d * Mathf.Min(maxT, 1e6f);
            Vector3 sweepMin = Vector3.Min(qMin, qMin + end), sweepMax = Vector3.Max(qMax, qMax + end);
            Support support = cast.ToSupport();
            var g = new Vector3(cast.radius, cast.radius, cast.radius);
            List<(float, int)> keys = castKeys;
            keys.Clear();
            List<Collider> found = castFound;
            List<Prim> shapes = castShapes;
            QueryIndex.Candidates(sweepMin, sweepMax, found, shapes);
            for (int i = 0; i < found.Count; i++)
            {
                Collider c = found[i];
                Prim p = shapes[i];
                if (!Candidate(c, mask, triggers)) continue;
                ShapeHit h;
                if (cast.kind == 0)
                {
                    if (!Geo.RayBox(cast.origin, d, maxT, p.min - g, p.max + g, out _)) continue;
                    if (!c.owner.activeInHierarchy) continue;
                    if (!Geo.Sweep(p, cast.origin, d, cast.radius, maxT, backfaces, out h)) continue;
                }
                else
                {
                    if (!c.owner.activeInHierarchy) continue;
                    if (!Geo.SweepConvex(p, ref support, qMin, qMax, d, maxT, out h)) continue;
                }
                if (h.startInside)
                {
                    if (ray || !startHits) continue;
                    hits.Add(new RaycastHit { m_Collider = c, m_Normal = -d, m_FaceID = -1 });
                }
                else hits.Add(ToHit(c, h));
                keys.Add((hits[hits.Count - 1].m_Distance, c.state.order));
            }
            // Nearest first (then registration order), sorted in place.
            for (int i = 1; i < hits.Count; i++)
            {
                (float, int) key = keys[i];
                RaycastHit hit = hits[i];
                int j = i - 1;
                while (j >= 0 && keys[j].CompareTo(key) > 0)
                {
                    keys[j + 1] = keys[j];
                    hits[j + 1] = hits[j];
                    j--;
                }
                keys[j + 1] = key;
                hits[j + 1] = hit;
            }
            return hits;
        }

        internal static bool Closest(Cast cast, int mask, QueryTriggerInteraction q, bool startHits, out RaycastHit hit)
        {
            List<RaycastHit> hits = All(cast, mask, q, startHits);
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        // Reused by every overlap, so the NonAlloc queries allocate nothing; callers copy the result out at once.
        static readonly List<Collider> overlapResult = new List<Collider>(), overlapFound = new List<Collider>();
        static readonly List<Prim> overlapShapes = new List<Prim>();

        internal static List<Collider> Overlap(Cast shape, int mask, QueryTriggerInteraction q, bool firstOnly)
        {
            List<Collider> result = overlapResult, found = overlapFound;
            List<Prim> shapes = overlapShapes;
            result.Clear();
            found.Clear();
            shapes.Clear();
            bool triggers = HitsTriggers(q);
            shape.Bounds(out Vector3 min, out Vector3 max);
            Support support = shape.ToSupport();
            QueryIndex.Candidates(min, max, found, shapes);
            for (int i = 0; i < found.Count; i++)
            {
                Collider c = found[i];
                Prim p = shapes[i];
                if (!Candidate(c, mask, triggers) || !c.owner.activeInHierarchy) continue;
                bool hit = shape.kind == 0 ? Geo.OverlapSphere(p, shape.origin, shape.radius) : Geo.Overlap(p, ref support, min, max);
                if (!hit) continue;
                result.Add(c);
                if (firstOnly) break;
            }
            return result;
        }

        internal static int Fill<T>(List<T> found, T[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }
}
