// Stand-in for the engine's API: the meshes and colliders of GameObject.CreatePrimitive (cube 1 m, sphere 1 m
// across, capsule and cylinder 2 m tall, plane 10 x 10, quad 1 x 1), set on the GameObject hook.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static void Build(GameObject go, PrimitiveType type)
        {
            // Build adds only a MeshFilter and a collider, while Unity's CreatePrimitive also
            // gives the object a MeshRenderer.
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = MeshOf(type); break;
            }
        }

        internal static Mesh MeshOf(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh m) && m != null) return m;
            switch (type)
            {
                case PrimitiveType.Cube: m = Cube(); break;
                case PrimitiveType.Sphere: m = Revolved(type, 24, 16); break;
                case PrimitiveType.Capsule: m = Revolved(type, 24, 16); break;
                case PrimitiveType.Cylinder: m = Cylinder(24); break;
                case PrimitiveType.Plane: m = Grid(10f, 10); break;
                default: m = Quad(); break;
            }
            m.name = type.ToString();
            m.RecalculateBounds();
            meshes[type] = m;
            return m;
        }

        static Mesh Make(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var m = new Mesh();
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateTangents();
            return m;
        }

        /// <summary>Adds a quad a-b-c-d (clockwise seen from the side its normal points to).</summary>
        static void Quad(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
        {
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            n.Add(normal); n.Add(normal); n.Add(normal); n.Add(normal);
            uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
            t.Add(i); t.Add(i + 1); t.Add(i + 2);
            t.Add(i); t.Add(i + 2); t.Add(i + 3);
        }

        static Mesh Cube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int axis = 0; axis < 3; axis++)
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 normal = Vector3.zero;
                    normal[axis] = s;
                    Vector3 u = Vector3.zero, w = Vector3.zero;
                    u[(axis + 1) % 3] = 0.5f;
                    w[(axis + 2) % 3] = 0.5f;
                    Vector3 c = normal * 0.5f;
                    if (Vector3.Dot(Vector3.Cross(w, u), normal) < 0f) (u, w) = (w, u);
                    Quad(v, n, uv, t, c - u - w, c - u + w, c + u + w, c + u - w, normal);
                }
            return Make(v, n, uv, t);
        }

        static Mesh Grid(float size, int cells)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                {
                    v.Add(new Vector3((x / (float)cells - 0.5f) * size, 0f, (z / (float)cells - 0.5f) * size));
                    n.Add(Vector3.up);
                    uv.Add(new Vector2(x / (float)cells, z / (float)cells));
                }
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int i = z * (cells + 1) + x;
                    t.Add(i); t.Add(i + cells + 1); t.Add(i + cells + 2);
                    t.Add(i); t.Add(i + cells + 2); t.Add(i + 1);
                }
            return Make(v, n, uv, t);
        }

        static Mesh Quad()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Quad(v, n, uv, t, new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), Vector3.back);
            return Make(v, n, uv, t);
        }

        /// <summary>A sphere (radius 0.5) or a capsule (radius 0.5, 2 m tall) from rings of latitude.</summary>
        static Mesh Revolved(PrimitiveType type, int segments, int rings)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            bool capsule = type == PrimitiveType.Capsule;
            for (int r = 0; r <= rings; r++)
            {
                float phi = Mathf.PI * r / rings;
                float y = Mathf.Cos(phi), ring = Mathf.Sin(phi);
                float shift = capsule ? (r < rings / 2 ? 0.5f : r > rings / 2 ? -0.5f : 0f) : 0f;
                for (int s = 0; s <= segments; s++)
                {
                    float theta = 2f * Mathf.PI * s / segments;
                    var dir = new Vector3(ring * Mathf.Cos(theta), y, ring * Mathf.Sin(theta));
                    v.Add(dir * 0.5f + new Vector3(0f, shift, 0f));
                    n.Add(dir);
                    uv.Add(new Vector2(s / (float)segments, 1f - r / (float)rings));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int i = r * (segments + 1) + s, j = i + segments + 1;
                    t.Add(i); t.Add(i + 1); t.Add(j + 1);
                    t.Add(i); t.Add(j + 1); t.Add(j);
                }
            return Make(v, n, uv, t);
        }

        static Mesh Cylinder(int segments)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int s = 0; s <= segments; s++)
            {
                float theta = 2f * Mathf.PI * s / segments;
                var dir = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
                v.Add(dir * 0.5f + Vector3.up); n.Add(dir); uv.Add(new Vector2(s / (float)segments, 1f));
                v.Add(dir * 0.5f + Vector3.down); n.Add(dir); uv.Add(new Vector2(s / (float)segments, 0f));
            }
            for (int s = 0; s < segments; s++)
            {
                int i = s * 2;
                t.Add(i); t.Add(i + 2); t.Add(i + 3);
                t.Add(i); t.Add(i + 3); t.Add(i + 1);
            }
            for (int cap = 0; cap < 2; cap++)
            {
                float y = cap == 0 ? 1f : -1f;
                Vector3 normal = new Vector3(0f, y, 0f);
                int center = v.Count;
                v.Add(new Vector3(0f, y, 0f)); n.Add(normal); uv.Add(new Vector2(0.5f, 0.5f));
                for (int s = 0; s <= segments; s++)
                {
                    float theta = 2f * Mathf.PI * s / segments;
                    v.Add(new Vector3(Mathf.Cos(theta) * 0.5f, y, Mathf.Sin(theta) * 0.5f)); n.Add(normal);
                    uv.Add(new Vector2(Mathf.Cos(theta) * 0.5f + 0.5f, Mathf.Sin(theta) * 0.5f + 0.5f));
                }
                for (int s = 0; s < segments; s++)
                {
                    if (cap == 0) { t.Add(center); t.Add(center + s + 2); t.Add(center + s + 1); }
                    else { t.Add(center); t.Add(center + s + 1); t.Add(center + s + 2); }
                }
            }
            return Make(v, n, uv, t);
        }
    }
}
