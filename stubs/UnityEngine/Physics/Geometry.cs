// Stand-in for the engine's physics queries: the exact shape tests behind them (rays and sphere sweeps against
// boxes, spheres, capsules and triangles, overlaps, closest points), a triangle tree for meshes, and the
// support functions that hand box sweeps and convex overlaps to Jitter2's GJK.
using System;
using System.Collections.Generic;
using Jitter2.Collision;
using Jitter2.LinearMath;

namespace UnityEngine
{
    /// <summary>
    /// Prim holds one collider shape (box, sphere, capsule or triangle mesh) with its axis-aligned
    /// bounds, and Geo answers exact queries against it: ray and sphere sweeps, closest points and
    /// overlaps. Concave meshes are tested triangle by triangle, with candidates picked by the
    /// TriangleTree that Prim.Tree builds on first use and CopyFrom shares. Other convex overlaps
    /// and sweeps go through Support, a support mapping handed to Jitter2's NarrowPhase. Each hit
    /// is a ShapeHit whose t runs along the unit direction; startInside marks a query that begins
    /// overlapping. Geo reuses one candidate list per thread on every call.
    /// </summary>
    internal enum PrimKind { None, Box, Sphere, Capsule, Mesh }

    /// <summary>A collider's shape in one frame (world, or a body's frame): box, sphere, capsule or triangles.</summary>
    internal sealed class Prim
    {
        public PrimKind kind;
        public Vector3 center;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 half;
        public float radius;
        public Vector3 a, b;
        public Vector3[] verts;
        public int[] tris;
        public bool convex;
        public TriangleTree tree;
        public Vector3 min, max;

        public void ComputeBounds()
        {
            switch (kind)
            {
                case PrimKind.Box:
                {
                    Vector3 ax = rotation * new Vector3(half.x, 0f, 0f), ay = rotation * new Vector3(0f, half.y, 0f), az = rotation * new Vector3(0f, 0f, half.z);
                    var e = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
                    min = center - e;
                    max = center + e;
                    break;
                }
                case PrimKind.Sphere:
                    min = center - new Vector3(radius, radius, radius);
                    max = center + new Vector3(radius, radius, radius);
                    break;
                case PrimKind.Capsule:
                    min = Vector3.Min(a, b) - new Vector3(radius, radius, radius);
                    max = Vector3.Max(a, b) + new Vector3(radius, radius, radius);
                    break;
                case PrimKind.Mesh:
                    if (verts.Length == 0) { min = max = center; break; }
                    min = max = verts[0];
                    foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
                    break;
                default:
                    min = max = center;
                    break;
            }
        }

        public Bounds Bounds => new Bounds((min + max) * 0.5f, max - min);

        public TriangleTree Tree => tree ??= new TriangleTree(verts, tris);

        public void CopyFrom(Prim o)
        {
            kind = o.kind; center = o.center; rotation = o.rotation; half = o.half; radius = o.radius; a = o.a; b = o.b;
            verts = o.verts; tris = o.tris; convex = o.convex; tree = o.tree; min = o.min; max = o.max;
        }

        public Support ToSupport()
        {
            var s = new Support { c = center, r = radius, a = a, b = b };
            switch (kind)
            {
                case PrimKind.Sphere: s.kind = 0; break;
                case PrimKind.Capsule: s.kind = 1; s.c = (a + b) * 0.5f; break;
                case PrimKind.Box:
                    s.kind = 2;
                    s.ax = rotation * new Vector3(half.x, 0f, 0f);
                    s.ay = rotation * new Vector3(0f, half.y, 0f);
                    s.az = rotation * new Vector3(0f, 0f, half.z);
                    break;
                default:
                    s.kind = 4;
                    s.pts = verts;
                    s.c = (min + max) * 0.5f;
                    break;
            }
            return s;
        }
    }

    /// <summary>Support mapping of a world-space shape for Jitter2's GJK/MPR routines.</summary>
    internal struct Support : ISupportMappable
    {
        public int kind; // 0 sphere, 1 capsule, 2 box, 3 triangle, 4 point cloud
        public Vector3 c, a, b, ax, ay, az;
        public float r;
        public Vector3[] pts;

        public static Support Triangle(Vector3 p0, Vector3 p1, Vector3 p2) => new Support { kind = 3, a = p0, b = p1, ax = p2, c = (p0 + p1 + p2) / 3f };

        public void SupportMap(in JVector direction, out JVector result)
        {
            var d = new Vector3(direction.X, direction.Y, direction.Z);
            Vector3 p;
            switch (kind)
            {
                case 0: p = c + Unit(d) * r; break;
                case 1: p = (Vector3.Dot(d, b - a) >= 0f ? b : a) + Unit(d) * r; break;
                case 2:
                    p = c + (Vector3.Dot(d, ax) >= 0f ? ax : -ax) + (Vector3.Dot(d, ay) >= 0f ? ay : -ay) + (Vector3.Dot(d, az) >= 0f ? az : -az);
                    break;
                case 3:
                {
                    float da = Vector3.Dot(d, a), db = Vector3.Dot(d, b), dc = Vector3.Dot(d, ax);
                    p = da >= db && da >= dc ? a : db >= dc ? b : ax;
                    break;
                }
                default:
                {
                    p = pts[0];
                    float best = Vector3.Dot(d, p);
                    for (int i = 1; i < pts.Length; i++)
                    {
                        float v = Vector3.Dot(d, pts[i]);
                        if (v > best) { best = v; p = pts[i]; }
                    }
                    break;
                }
            }
            result = new JVector(p.x, p.y, p.z);
        }

        public void GetCenter(out JVector point) => point = new JVector(c.x, c.y, c.z);

        static Vector3 Unit(Vector3 d)
        {
            float m = d.magnitude;
            return m > 1e-20f ? d / m : Vector3.up;
        }
    }

    /// <summary>A bounding-volume tree over a mesh's triangles (median split, up to four triangles a leaf).</summary>
    internal sealed class TriangleTree
    {
        struct Node
        {
            public Vector3 min, max;
            public int start, count, right;
        }

        readonly Vector3[] v;
        readonly int[] t;
        readonly int[] order;
        readonly List<Node> nodes = new List<Node>();
        readonly Vector3[] centroid;

        public TriangleTree(Vector3[] vertices, int[] triangles)
        {
            v = vertices;
            t = triangles;
            int n = t.Length / 3;
            order = new int[n];
            centroid = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
                centroid[i] = (v[t[i * 3]] + v[t[i * 3 + 1]] + v[t[i * 3 + 2]]) / 3f;
            }
            if (n > 0) Build(0, n);
        }

        int Build(int start, int count)
        {
            Vector3 min = v[t[order[start] * 3]], max = min;
            for (int i = start; i < start + count; i++)
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = v[t[order[i] * 3 + k]];
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            int index = nodes.Count;
            nodes.Add(new Node { min = min, max = max, start = start, count = count });
            if (count <= 4) return index;
            Vector3 size = max - min;
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            Array.Sort(order, start, count, Comparer<int>.Create((p, q) => centroid[p][axis].CompareTo(centroid[q][axis])));
            int half = count / 2;
            Build(start, half);
            int right = Build(start + half, count - half);
            nodes[index] = new Node { min = min, max = max, start = start, count = 0, right = right };
            return index;
        }

        /// <summary>Triangles whose box, grown by <paramref name="grow"/>, the segment o + d·[0, maxT] crosses.</summary>
        public void Ray(Vector3 o, Vector3 d, float maxT, float grow, List<int> result)
        {
            result.Clear();
            if (nodes.Count == 0) return;
            var g = new Vector3(grow, grow, grow);
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                int ni = stack.Pop();
                Node n = nodes[ni];
                if (!Geo.RayBox(o, d, maxT, n.min - g, n.max + g, out _)) continue;
                if (n.count > 0) { for (int i = n.start; i < n.start + n.count; i++) result.Add(order[i]); continue; }
                stack.Push(n.right);
                stack.Push(ni + 1);
            }
        }

        /// <summary>Triangles whose box overlaps the box [min, max].</summary>
        public void Overlap(Vector3 min, Vector3 max, List<int> result)
        {
            result.Clear();
            if (nodes.Count == 0) return;
            var stack = new Stack<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                int ni = stack.Pop();
                Node n = nodes[ni];
                if (n.min.x > max.x || n.max.x < min.x || n.min.y > max.y || n.max.y < min.y || n.min.z > max.z || n.max.z < min.z) continue;
                if (n.count > 0) { for (int i = n.start; i < n.start + n.count; i++) result.Add(order[i]); continue; }
                stack.Push(n.right);
                stack.Push(ni + 1);
            }
        }
    }

    /// <summary>A hit of one query against one shape.</summary>
    internal struct ShapeHit
    {
        public float t;
        public Vector3 point, normal, bary;
        public int face;
        public bool startInside;
    }

    internal static class Geo
    {
        [ThreadStatic] static List<int> scratch;
        static List<int> Scratch => scratch ??= new List<int>();

        /// <summary>Slab test of the segment o + d·[0, maxT] against a box; tEnter is negative when o is inside.</summary>
        public static bool RayBox(Vector3 o, Vector3 d, float maxT, Vector3 min, Vector3 max, out float tEnter)
        {
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            tEnter = 0f;
            if (!Slab(o.x, d.x, min.x, max.x, ref t0, ref t1) || !Slab(o.y, d.y, min.y, max.y, ref t0, ref t1) || !Slab(o.z, d.z, min.z, max.z, ref t0, ref t1)) return false;
            if (t1 < 0f || t0 > maxT) return false;
            tEnter = t0;
            return true;
        }

        static bool Slab(float o, float d, float min, float max, ref float t0, ref float t1)
        {
            if (d > -1e-12f && d < 1e-12f) return o >= min && o <= max;
            float inv = 1f / d;
            float ta = (min - o) * inv, tb = (max - o) * inv;
            if (ta > tb) { float x = ta; ta = tb; tb = x; }
            if (ta > t0) t0 = ta;
            if (tb < t1) t1 = tb;
            return t0 <= t1;
        }

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            if (l2 < 1e-20f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        /// <summary>Closest point of a triangle to p (with its barycentric coordinates).</summary>
        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out Vector3 bary)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) { bary = new Vector3(1, 0, 0); return a; }
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) { bary = new Vector3(0, 1, 0); return b; }
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                float w = d1 / (d1 - d3);
                bary = new Vector3(1 - w, w, 0);
                return a + ab * w;
            }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) { bary = new Vector3(0, 0, 1); return c; }
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                float w = d2 / (d2 - d6);
                bary = new Vector3(1 - w, 0, w);
                return a + ac * w;
            }
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                float w = (d4 - d3) / (d4 - d3 + (d5 - d6));
                bary = new Vector3(0, 1 - w, w);
                return b + (c - b) * w;
            }
            float denom = 1f / (va + vb + vc);
            float vv = vb * denom, ww = vc * denom;
            bary = new Vector3(1 - vv - ww, vv, ww);
            return a + ab * vv + ac * ww;
        }

        /// <summary>Closest point of a prim to p; inside a solid prim, p itself.</summary>
        public static Vector3 ClosestPoint(Prim s, Vector3 p, out bool inside)
        {
            inside = false;
            switch (s.kind)
            {
                case PrimKind.Sphere:
                {
                    Vector3 d = p - s.center;
                    if (d.magnitude <= s.radius) { inside = true; return p; }
                    return s.center + d.normalized * s.radius;
                }
                case PrimKind.Capsule:
                {
                    Vector3 q = ClosestOnSegment(p, s.a, s.b), d = p - q;
                    if (d.magnitude <= s.radius) { inside = true; return p; }
                    return q + d.normalized * s.radius;
                }
                case PrimKind.Box:
                {
                    Quaternion inv = Quaternion.Inverse(s.rotation);
                    Vector3 l = inv * (p - s.center);
                    var c = new Vector3(Mathf.Clamp(l.x, -s.half.x, s.half.x), Mathf.Clamp(l.y, -s.half.y, s.half.y), Mathf.Clamp(l.z, -s.half.z, s.half.z));
                    if ((l - c).sqrMagnitude == 0f) { inside = true; return p; }
                    return s.center + s.rotation * c;
                }
                case PrimKind.Mesh:
                {
                    if (s.convex && InsideConvex(s, p)) { inside = true; return p; }
                    Vector3 best = p;
                    float bestD = float.PositiveInfinity;
                    for (int i = 0; i + 2 < s.tris.Length; i += 3)
                    {
                        Vector3 q = ClosestOnTriangle(p, s.verts[s.tris[i]], s.verts[s.tris[i + 1]], s.verts[s.tris[i + 2]], out _);
                        float dd = (q - p).sqrMagnitude;
                        if (dd < bestD) { bestD = dd; best = q; }
                    }
                    return best;
                }
            }
            return p;
        }

        static bool InsideConvex(Prim s, Vector3 p)
        {
            for (int i = 0; i + 2 < s.tris.Length; i += 3)
            {
                Vector3 a = s.verts[s.tris[i]], b = s.verts[s.tris[i + 1]], c = s.verts[s.tris[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude < 1e-20f) continue;
                if (Vector3.Dot(p - a, n) > 0f) return false;
            }
            return s.tris.Length > 0;
        }

        // ---------------------------------------------------------------- sphere (and ray) sweeps

        static bool SweepSphereCore(Vector3 c, float rt, Vector3 o, Vector3 d, float maxT, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float bq = Vector3.Dot(m, d), cq = Vector3.Dot(m, m) - rt * rt;
            if (bq > 0f && cq > 0f) return false;
            float disc = bq * bq - cq;
            if (disc < 0f) return false;
            t = -bq - Mathf.Sqrt(disc);
            if (t < 0f) t = 0f;
            return t <= maxT;
        }

        static bool SweepCapsuleCore(Vector3 a, Vector3 b, float rt, Vector3 o, Vector3 d, float maxT, out float t)
        {
            t = float.PositiveInfinity;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float A = baba - bard * bard;
            if (A > 1e-9f * Mathf.Max(1f, baba))
            {
                float B = baba * Vector3.Dot(oa, d) - baoa * bard;
                float C = baba * Vector3.Dot(oa, oa) - baoa * baoa - rt * rt * baba;
                float h = B * B - A * C;
                if (h >= 0f)
                {
                    float tc = (-B - Mathf.Sqrt(h)) / A;
                    float y = baoa + tc * bard;
                    if (tc >= 0f && y >= 0f && y <= baba) t = tc;
                }
            }
            if (SweepSphereCore(a, rt, o, d, maxT, out float ta) && ta < t) t = ta;
            if (SweepSphereCore(b, rt, o, d, maxT, out float tb) && tb < t) t = tb;
            return t <= maxT;
        }

        /// <summary>Sweeps a sphere of radius r (a ray when r is 0) from o along the unit direction d against a prim.</summary>
        public static bool Sweep(Prim s, Vector3 o, Vector3 d, float r, float maxT, bool backfaces, out ShapeHit hit)
        {
            hit = default;
            hit.face = -1;
            switch (s.kind)
            {
                case PrimKind.Sphere:
                {
                    float rt = s.radius + r;
                    if ((o - s.center).sqrMagnitude <= rt * rt) { hit.startInside = true; return true; }
                    if (!SweepSphereCore(s.center, rt, o, d, maxT, out float t)) return false;
                    Vector3 n = (o + d * t - s.center).normalized;
                    hit.t = t;
                    hit.normal = n;
                    hit.point = s.center + n * s.radius;
                    return true;
                }
                case PrimKind.Capsule:
                {
                    float rt = s.radius + r;
                    if ((o - ClosestOnSegment(o, s.a, s.b)).sqrMagnitude <= rt * rt) { hit.startInside = true; return true; }
                    if (!SweepCapsuleCore(s.a, s.b, rt, o, d, maxT, out float t)) return false;
                    Vector3 pc = o + d * t, q = ClosestOnSegment(pc, s.a, s.b);
                    Vector3 n = (pc - q).normalized;
                    hit.t = t;
                    hit.normal = n;
                    hit.point = q + n * s.radius;
                    return true;
                }
                case PrimKind.Box:
                    return SweepBox(s, o, d, r, maxT, ref hit);
                case PrimKind.Mesh:
                    return SweepMesh(s, o, d, r, maxT, backfaces, ref hit);
            }
            return false;
        }

        static bool SweepBox(Prim s, Vector3 o, Vector3 d, float r, float maxT, ref ShapeHit hit)
        {
            Quaternion inv = Quaternion.Inverse(s.rotation);
            Vector3 lo = inv * (o - s.center), ld = inv * d, h = s.half;
            var clamped = new Vector3(Mathf.Clamp(lo.x, -h.x, h.x), Mathf.Clamp(lo.y, -h.y, h.y), Mathf.Clamp(lo.z, -h.z, h.z));
            if ((lo - clamped).sqrMagnitude <= r * r) { hit.startInside = true; return true; }
            var g = new Vector3(r, r, r);
            if (!RayBox(lo, ld, maxT, -h - g, h + g, out float tEnter)) return false;
            float t = float.PositiveInfinity;
            Vector3 ln = Vector3.zero, lp = Vector3.zero;
            if (tEnter >= 0f)
            {
                Vector3 p = lo + ld * tEnter;
                int outside = 0, axis = 0;
                float bestExcess = -1f;
                for (int i = 0; i < 3; i++)
                {
                    float excess = Mathf.Abs(p[i]) - h[i];
                    if (excess > 1e-6f) outside++;
                    if (excess > bestExcess) { bestExcess = excess; axis = i; }
                }
                if (outside <= 1 || r == 0f)
                {
                    t = tEnter;
                    ln[axis] = p[axis] >= 0f ? 1f : -1f;
                    lp = p - ln * r;
                    for (int i = 0; i < 3; i++) lp[i] = Mathf.Clamp(lp[i], -h[i], h[i]);
                }
            }
            if (float.IsPositiveInfinity(t))
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    int j = (axis + 1) % 3, k = (axis + 2) % 3;
                    for (int sj = -1; sj <= 1; sj += 2)
                        for (int sk = -1; sk <= 1; sk += 2)
                        {
                            Vector3 ea = Vector3.zero, eb = Vector3.zero;
                            ea[axis] = -h[axis]; eb[axis] = h[axis];
                            ea[j] = eb[j] = sj * h[j];
                            ea[k] = eb[k] = sk * h[k];
                            if (SweepCapsuleCore(ea, eb, r, lo, ld, maxT, out float te) && te < t)
                            {
                                t = te;
                                lp = ClosestOnSegment(lo + ld * te, ea, eb);
                                ln = (lo + ld * te - lp).normalized;
                            }
                        }
                }
                if (float.IsPositiveInfinity(t)) return false;
            }
            hit.t = t;
            hit.normal = s.rotation * ln;
            hit.point = s.center + s.rotation * lp;
            return true;
        }

        static bool SweepMesh(Prim s, Vector3 o, Vector3 d, float r, float maxT, bool backfaces, ref ShapeHit hit)
        {
            if (s.convex && r == 0f && InsideConvex(s, o)) { hit.startInside = true; return true; }
            List<int> candidates = Scratch;
            if (r > 0f)
            {
                s.Tree.Overlap(o - new Vector3(r, r, r), o + new Vector3(r, r, r), candidates);
                foreach (int tri in candidates)
                {
                    int i = tri * 3;
                    Vector3 q = ClosestOnTriangle(o, s.verts[s.tris[i]], s.verts[s.tris[i + 1]], s.verts[s.tris[i + 2]], out _);
                    if ((q - o).sqrMagnitude <= r * r) { hit.startInside = true; hit.face = tri; return true; }
                }
                if (s.convex && InsideConvex(s, o)) { hit.startInside = true; return true; }
            }
            s.Tree.Ray(o, d, maxT, r, candidates);
            bool found = false;
            float best = maxT;
            foreach (int tri in candidates)
            {
                int i = tri * 3;
                if (SweepTriangle(s.verts[s.tris[i]], s.verts[s.tris[i + 1]], s.verts[s.tris[i + 2]], o, d, r, best, backfaces, out ShapeHit th))
                {
                    if (found && th.t >= best) continue;
                    best = th.t;
                    hit = th;
                    hit.face = tri;
                    found = true;
                }
            }
            return found;
        }

        public static bool SweepTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 o, Vector3 d, float r, float maxT, bool backfaces, out ShapeHit hit)
        {
            hit = default;
            Vector3 n = Vector3.Cross(b - a, c - a);
            float nm = n.magnitude;
            if (nm < 1e-20f) return false;
            n /= nm;
            float dn = Vector3.Dot(d, n);
            if (dn >= 0f)
            {
                if (!backfaces || dn == 0f) return false;
                n = -n;
                dn = -dn;
            }
            float dist0 = Vector3.Dot(o - a, n);
            if (r == 0f)
            {
                if (dist0 < 0f) return false;
                float t = -dist0 / dn;
                if (t > maxT) return false;
                Vector3 p = o + d * t;
                if (!Barycentric(p, a, b, c, out Vector3 bc)) return false;
                hit.t = t;
                hit.point = p;
                hit.normal = n;
                hit.bary = bc;
                return true;
            }
            float best = float.PositiveInfinity;
            if (dist0 >= r)
            {
                float t = (r - dist0) / dn;
                if (t <= maxT)
                {
                    Vector3 q = o + d * t - n * r;
                    if (Barycentric(q, a, b, c, out Vector3 bc))
                    {
                        hit.t = t;
                        hit.point = q;
                        hit.normal = n;
                        hit.bary = bc;
                        return true;
                    }
                }
            }
            else if (dist0 < 0f) return false;
            Vector3 e0 = a, e1 = b;
            for (int e = 0; e < 3; e++)
            {
                if (e == 1) { e0 = b; e1 = c; }
                else if (e == 2) { e0 = c; e1 = a; }
                if (SweepCapsuleCore(e0, e1, r, o, d, Mathf.Min(maxT, best), out float te) && te < best)
                {
                    best = te;
                    Vector3 pc = o + d * te;
                    Vector3 q = ClosestOnSegment(pc, e0, e1);
                    hit.t = te;
                    hit.point = q;
                    hit.normal = (pc - q).normalized;
                    Barycentric(q, a, b, c, out hit.bary);
                }
            }
            return !float.IsPositiveInfinity(best);
        }

        static bool Barycentric(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out Vector3 bary)
        {
            Vector3 v0 = b - a, v1 = c - a, v2 = p - a;
            float d00 = Vector3.Dot(v0, v0), d01 = Vector3.Dot(v0, v1), d11 = Vector3.Dot(v1, v1);
            float d20 = Vector3.Dot(v2, v0), d21 = Vector3.Dot(v2, v1);
            float den = d00 * d11 - d01 * d01;
            if (Mathf.Abs(den) < 1e-30f) { bary = default; return false; }
            float v = (d11 * d20 - d01 * d21) / den, w = (d00 * d21 - d01 * d20) / den;
            bary = new Vector3(1f - v - w, v, w);
            const float eps = -1e-5f;
            return v >= eps && w >= eps && v + w <= 1f - eps;
        }

        // ---------------------------------------------------------------- overlaps

        public static bool OverlapSphere(Prim s, Vector3 c, float r)
        {
            if (s.kind == PrimKind.Mesh)
            {
                List<int> candidates = Scratch;
                s.Tree.Overlap(c - new Vector3(r, r, r), c + new Vector3(r, r, r), candidates);
                foreach (int tri in candidates)
                {
                    int i = tri * 3;
                    if ((ClosestOnTriangle(c, s.verts[s.tris[i]], s.verts[s.tris[i + 1]], s.verts[s.tris[i + 2]], out _) - c).sqrMagnitude <= r * r) return true;
                }
                return s.convex && InsideConvex(s, c);
            }
            Vector3 q = ClosestPoint(s, c, out bool inside);
            return inside || (q - c).sqrMagnitude <= r * r;
        }

        /// <summary>Convex overlap of a support shape with a prim (per triangle for concave meshes).</summary>
        public static bool Overlap(Prim s, ref Support q, Vector3 qMin, Vector3 qMax)
        {
            if (s.kind == PrimKind.Mesh && !s.convex)
            {
                List<int> candidates = Scratch;
                s.Tree.Overlap(qMin, qMax, candidates);
                foreach (int tri in candidates)
                {
                    int i = tri * 3;
                    Support t = Support.Triangle(s.verts[s.tris[i]], s.verts[s.tris[i + 1]], s.verts[s.tris[i + 2]]);
                    if (Gjk(ref q, ref t)) return true;
                }
                return false;
            }
            Support p = s.ToSupport();
            return Gjk(ref q, ref p);
        }

        public static bool Overlap(Prim p, Prim q)
        {
            if (p.kind == PrimKind.Mesh && !p.convex && q.kind == PrimKind.Mesh && !q.convex) return true;
            if (p.kind == PrimKind.Mesh && !p.convex) (p, q) = (q, p);
            if (p.kind == PrimKind.Sphere) return OverlapSphere(q, p.center, p.radius);
            Support sp = p.ToSupport();
            return Overlap(q, ref sp, p.min, p.max);
        }

        static bool Gjk(ref Support a, ref Support b)
        {
            JQuaternion id = JQuaternion.Identity;
            JVector zero = JVector.Zero;
            return NarrowPhase.Overlap(in a, in b, in id, in id, in zero, in zero);
        }

        /// <summary>Sweeps a convex support shape along the unit direction d against a prim (GJK time of impact).</summary>
        public static bool SweepConvex(Prim s, ref Support q, Vector3 qMin, Vector3 qMax, Vector3 d, float maxT, out ShapeHit hit)
        {
            hit = default;
            hit.face = -1;
            if (s.kind == PrimKind.Mesh && !s.convex)
            {
                List<int> candidates = Scratch;
                Vector3 end = d * maxT;
                s.Tree.Overlap(Vector3.Min(qMin, qMin + end), Vector3.Max(qMax, qMax + end), candidates);
                bool found = false;
                foreach (int tri in candidates)
                {
                    int i = tri * 3;
                    Support t = Support.Triangle(s.verts[s.tris[i]], s.verts[s.tris[i + 1]], s.verts[s.tris[i + 2]]);
                    if (!SweepPair(ref q, ref t, d, maxT, out ShapeHit th)) continue;
                    if (found && th.t >= hit.t) continue;
                    hit = th;
                    hit.face = tri;
                    found = true;
                }
                return found;
            }
            Support p = s.ToSupport();
            return SweepPair(ref q, ref p, d, maxT, out hit);
        }

        static bool SweepPair(ref Support q, ref Support p, Vector3 d, float maxT, out ShapeHit hit)
        {
            hit = default;
            hit.face = -1;
            JQuaternion id = JQuaternion.Identity;
            JVector zero = JVector.Zero, sweep = new JVector(d.x, d.y, d.z);
            if (Gjk(ref q, ref p)) { hit.startInside = true; return true; }
            if (!NarrowPhase.Sweep(in q, in p, in id, in id, in zero, in zero, in sweep, in zero,
                    out JVector pa, out JVector pb, out JVector normal, out float lambda)) return false;
            if (lambda < 0f || lambda > maxT) return false;
            hit.t = lambda;
            hit.point = new Vector3(pb.X, pb.Y, pb.Z);
            hit.normal = -new Vector3(normal.X, normal.Y, normal.Z);
            return true;
        }
    }
}
