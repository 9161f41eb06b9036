// Stand-in for the engine's API: RaycastCommand and SpherecastCommand batches, run at once when scheduled; each
// command fills maxHits results, nearest first, and the unused slots stay default (null collider).
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    /// <summary>
    /// Each batch runs every command at once on the calling thread through PhysicsQueries.All and
    /// returns a default handle, ignoring minCommandsPerJob and dependsOn, whereas Unity schedules
    /// a job. BatchResults gives command i the slots from i·maxHits onward, with maxHits raised to
    /// at least 1.
    /// </summary>
    public struct RaycastCommand
    {
        public Vector3 from { get; set; }
        public Vector3 direction { get; set; }
        public float distance { get; set; }
        public QueryParameters queryParameters;

        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.queryParameters = queryParameters;
        }

        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, int maxHits, JobHandle dependsOn = default)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                RaycastCommand c = commands[i];
                QueryParameters p = c.queryParameters;
                var cast = PhysicsQueries.Cast.Ray(c.from, c.direction, 0f, c.distance);
                BatchResults.Write(PhysicsQueries.All(cast, p.layerMask, p.hitTriggers, false, p.hitBackfaces), results, i, maxHits);
            }
            return default;
        }
    }

    public struct SpherecastCommand
    {
        public Vector3 origin { get; set; }
        public float radius { get; set; }
        public Vector3 direction { get; set; }
        public float distance { get; set; }
        public QueryParameters queryParameters;

        public SpherecastCommand(Vector3 origin, float radius, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.origin = origin;
            this.radius = radius;
            this.direction = direction;
            this.distance = distance;
            this.queryParameters = queryParameters;
        }

        public static JobHandle ScheduleBatch(NativeArray<SpherecastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, int maxHits, JobHandle dependsOn = default)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                SpherecastCommand c = commands[i];
                QueryParameters p = c.queryParameters;
                var cast = PhysicsQueries.Cast.Ray(c.origin, c.direction, c.radius, c.distance);
                BatchResults.Write(PhysicsQueries.All(cast, p.layerMask, p.hitTriggers, true, p.hitBackfaces), results, i, maxHits);
            }
            return default;
        }
    }

    internal static class BatchResults
    {
        internal static void Write(List<RaycastHit> hits, NativeArray<RaycastHit> results, int command, int maxHits)
        {
            maxHits = System.Math.Max(1, maxHits);
            int start = command * maxHits;
            for (int k = 0; k < maxHits && start + k < results.Length; k++)
                results[start + k] = k < hits.Count ? hits[k] : default;
        }
    }
}
