// Stand-in for the engine's scene query structure: the colliders' world shapes binned in a grid over x and z,
// refreshed once per physics step or frame, when colliders are added or changed, and on SyncTransforms (as the
// engine's queries see moved transforms after the next simulation or sync).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class QueryIndex
    {
        const float Cell = 8f;
        const int MaxSpan = 16;
        const int MaxCells = 96;

        static readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
        static readonly List<Collider> entries = new List<Collider>();
        static readonly List<Prim> prims = new List<Prim>();
        static readonly List<int> large = new List<int>();
        static readonly List<Prim> copies = new List<Prim>();
        static int[] seen = new int[0];
        static int queryStamp;
        static bool dirty = true;
        static int builtFrame = -1, builtStep = -1;
        internal static int stepCount;

        internal static void MarkDirty() => dirty = true;

        static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        static void Refresh()
        {
            if (!dirty && builtFrame == Time.frameCount && builtStep == stepCount) return;
            dirty = false;
            builtFrame = Time.frameCount;
            builtStep = stepCount;
            foreach (List<int> list in cells.Values) list.Clear();
            entries.Clear();
            prims.Clear();
            large.Clear();
            foreach (Collider c in PhysicsWorld.colliders)
            {
                Prim p = c.WorldPrim();
                if (p == null) continue;
                int index = entries.Count;
                entries.Add(c);
                prims.Add(p.kind == PrimKind.Mesh ? p : Copy(index, p));
                int x0 = Floor(p.min.x), x1 = Floor(p.max.x), z0 = Floor(p.min.z), z1 = Floor(p.max.z);
                if (x1 - x0 >= MaxSpan || z1 - z0 >= MaxSpan) { large.Add(index); continue; }
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                    {
                        long key = Key(x, z);
                        if (!cells.TryGetValue(key, out List<int> list)) cells[key] = list = new List<int>();
                        list.Add(index);
                    }
            }
            if (seen.Length < entries.Count) seen = new int[entries.Count * 2];
        }

        /// <summary>The index's own copy of a collider's shape as it was at the refresh (the collider redescribes its
        /// shape in place when it moves); the copies are reused.</summary>
        static Prim Copy(int index, Prim p)
        {
            while (copies.Count <= index) copies.Add(new Prim());
            copies[index].CopyFrom(p);
            return copies[index];
        }

        static int Floor(float v) => v < -1e9f ? -125000000 : v > 1e9f ? 125000000 : (int)System.Math.Floor(v / Cell);

        /// <summary>The colliders whose bounds may touch the box [min, max], with their world shapes.</summary>
        internal static void Candidates(Vector3 min, Vector3 max, List<Collider> colliders, List<Prim> shapes)
        {
            Refresh();
            colliders.Clear();
            shapes.Clear();
            if (++queryStamp == int.MaxValue) { queryStamp = 1; System.Array.Clear(seen, 0, seen.Length); }
            int x0 = Floor(min.x), x1 = Floor(max.x), z0 = Floor(min.z), z1 = Floor(max.z);
            if ((long)(x1 - x0 + 1) * (z1 - z0 + 1) > MaxCells)
            {
                for (int i = 0; i < entries.Count; i++) Add(i, min, max, colliders, shapes);
                return;
            }
            foreach (int i in large) Add(i, min, max, colliders, shapes);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                    if (cells.TryGetValue(Key(x, z), out List<int> list))
                        foreach (int i in list) Add(i, min, max, colliders, shapes);
            if (colliders.Count > 1) Sort(colliders, shapes);
        }

        static void Add(int i, Vector3 min, Vector3 max, List<Collider> colliders, List<Prim> shapes)
        {
            if (seen[i] == queryStamp) return;
            seen[i] = queryStamp;
            Prim p = prims[i];
            if (p.min.x > max.x || p.max.x < min.x || p.min.y > max.y || p.max.y < min.y || p.min.z > max.z || p.max.z < min.z) return;
            colliders.Add(entries[i]);
            shapes.Add(p);
        }

        /// <summary>Keeps the candidates in registration order, so the results do not depend on the grid.</summary>
        static void Sort(List<Collider> colliders, List<Prim> shapes)
        {
            for (int i = 1; i < colliders.Count; i++)
            {
                Collider c = colliders[i];
                Prim p = shapes[i];
                int j = i - 1;
                while (j >= 0 && colliders[j].state.order > c.state.order)
                {
                    colliders[j + 1] = colliders[j];
                    shapes[j + 1] = shapes[j];
                    j--;
                }
                colliders[j + 1] = c;
                shapes[j + 1] = p;
            }
        }
    }
}
