// Stand-in for the engine's API: Mesh with its CPU data (vertices, normals, tangents, uvs, colours, sub-mesh
// indices, blend shapes, bounds; RecalculateBounds/Normals/Tangents computed for real) and MeshFilter.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, which rejects a triangle array whose length is not a multiple of 3 and logs an
    /// error, the triangles setter below takes any length, so leftover indices stay in sub-mesh 0.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed partial class Mesh : Object
    {
        Vector3[] vertexData = Array.Empty<Vector3>();
        Vector3[] normalData = Array.Empty<Vector3>();
        Vector4[] tangentData = Array.Empty<Vector4>();
        Color[] colorData = Array.Empty<Color>();
        readonly Vector4[][] uvData = new Vector4[8][];
        List<int[]> subMeshes = new List<int[]> { Array.Empty<int>() };
        List<MeshTopology> topologies = new List<MeshTopology> { MeshTopology.Triangles };
        List<BlendShape> blendShapes = new List<BlendShape>();
        Matrix4x4[] bindposeData = Array.Empty<Matrix4x4>();
        Bounds boundsValue;
        bool readable = true;
        /// <summary>Bumped on every change of the geometry; a MeshCollider compares it when its mesh is set again.</summary>
        [NonSerialized] internal int version;

        [Serializable]
        sealed class BlendShape
        {
            public string name;
            public List<float> weights = new List<float>();
            public List<Vector3[]> deltaVertices = new List<Vector3[]>();
            public List<Vector3[]> deltaNormals = new List<Vector3[]>();
            public List<Vector3[]> deltaTangents = new List<Vector3[]>();
        }

        public Mesh()
        {
            name = string.Empty;
        }

        public Bounds bounds { get => boundsValue; set => boundsValue = value; }
        public bool isReadable => readable;
        public int vertexCount => vertexData.Length;
        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) { subMeshes.Add(Array.Empty<int>()); topologies.Add(MeshTopology.Triangles); }
                if (value >= 1 && subMeshes.Count > value) { subMeshes.RemoveRange(value, subMeshes.Count - value); topologies.RemoveRange(value, topologies.Count - value); }
                version++;
            }
        }

        public Vector3[] vertices
        {
            get => (Vector3[])vertexData.Clone();
            set => SetVertexArray(value ?? Array.Empty<Vector3>(), 0, value?.Length ?? 0);
        }

        public Vector3[] normals { get => (Vector3[])normalData.Clone(); set { normalData = Sized(value, normalData); version++; } }
        public Vector4[] tangents { get => (Vector4[])tangentData.Clone(); set { tangentData = Sized(value, tangentData); version++; } }
        public Color[] colors { get => (Color[])colorData.Clone(); set { colorData = Sized(value, colorData); version++; } }

        public Vector2[] uv { get => GetUV2(0); set => SetUVArray(0, value); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int i = 0; i < subMeshes.Count; i++)
                    if (topologies[i] == MeshTopology.Triangles) all.AddRange(subMeshes[i]);
                return all.ToArray();
            }
            set
            {
                subMeshes = new List<int[]> { CheckIndices(value ?? Array.Empty<int>()) };
                topologies = new List<MeshTopology> { MeshTopology.Triangles };
                version++;
                RecalculateBounds();
            }
        }

        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindposeData.Clone(); set => bindposeData = value == null ? Array.Empty<Matrix4x4>() : (Matrix4x4[])value.Clone(); }

        /// <summary>A copy of the value in the mesh's own array: the one it holds when the length is the same (the
        /// engine keeps the data natively, so a set allocates nothing).</summary>
        T[] Sized<T>(T[] value, T[] current)
        {
            if (value == null || value.Length == 0) return Array.Empty<T>();
            if (value.Length != vertexData.Length)
                Debug.LogError("Mesh.normals/tangents/colors/uv: the supplied array needs to be the same size as the Mesh.vertices array.");
            T[] data = current.Length == value.Length ? current : new T[value.Length];
            Array.Copy(value, data, value.Length);
            return data;
        }

        int[] CheckIndices(int[] indices)
        {
            foreach (int i in indices)
                if (i < 0 || i >= vertexData.Length)
                    throw new ArgumentException("Mesh: the triangle or index array references out-of-bounds vertices (index " + i + ", vertex count " + vertexData.Length + ").");
            return (int[])indices.Clone();
        }

        void SetVertexArray(IReadOnlyList<Vector3> source, int start, int length)
        {
            Vector3[] data = length == vertexData.Length && length > 0 ? vertexData : new Vector3[length];
            if (source is Vector3[] array) Array.Copy(array, start, data, 0, length);
            else for (int i = 0; i < length; i++) data[i] = source[start + i];
            if (data.Length != vertexData.Length)
            {
                if (normalData.Length > 0) Array.Resize(ref normalData, data.Length);
                if (tangentData.Length > 0) Array.Resize(ref tangentData, data.Length);
                if (colorData.Length > 0) Array.Resize(ref colorData, data.Length);
                for (int c = 0; c < uvData.Length; c++) if (uvData[c] != null) Array.Resize(ref uvData[c], data.Length);
            }
            vertexData = data;
            version++;
        }

        Vector2[] GetUV2(int channel)
        {
            Vector4[] src = uvData[channel];
            if (src == null) return Array.Empty<Vector2>();
            var result = new Vector2[src.Length];
            for (int i = 0; i < src.Length; i++) result[i] = new Vector2(src[i].x, src[i].y);
            return result;
        }

        void SetUVArray(int channel, Vector2[] value)
        {
            if (value == null || value.Length == 0) { uvData[channel] = null; return; }
            var data = new Vector4[value.Length];
            for (int i = 0; i < value.Length; i++) data[i] = new Vector4(value[i].x, value[i].y, 0f, 0f);
            uvData[channel] = data;
            version++;
        }

        static T[] Slice<T>(IReadOnlyList<T> source, int start, int length)
        {
            var data = new T[length];
            for (int i = 0; i < length; i++) data[i] = source[start + i];
            return data;
        }

        // ---------------------------------------------------------------- setters with lists and ranges

        public void SetVertices(List<Vector3> inVertices) => SetVertexArray(inVertices, 0, inVertices.Count);
        public void SetVertices(Vector3[] inVertices, int start, int length) => SetVertexArray(inVertices, start, length);

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals, int start, int length) => normals = Slice(inNormals, start, length);

        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents, int start, int length) => tangents = Slice(inTangents, start, length);

        public void SetColors(Color[] inColors, int start, int length) => colors = Slice(inColors, start, length);

        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs, 0, uvs.Count);
        public void SetUVs(int channel, Vector2[] uvs, int start, int length) => SetUVs(channel, (IReadOnlyList<Vector2>)uvs, start, length);
        public void SetUVs(int channel, List<Vector2> uvs, int start, int length) => SetUVs(channel, (IReadOnlyList<Vector2>)uvs, start, length);

        void SetUVs(int channel, IReadOnlyList<Vector2> uvs, int start, int length)
        {
            var data = new Vector4[length];
            for (int i = 0; i < length; i++) data[i] = new Vector4(uvs[start + i].x, uvs[start + i].y, 0f, 0f);
            SetUVs4(channel, data);
        }

        void SetUVs4(int channel, Vector4[] data)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            uvData[channel] = data.Length == 0 ? null : data;
            version++;
        }

        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(vertexData); }

        // ---------------------------------------------------------------- sub-meshes

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), 0, triangles.Count, submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), 0, triangles.Count, submesh, calculateBounds, 0);

        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (trianglesLength % 3 != 0) throw new ArgumentException("Mesh.SetTriangles: the index count must be a multiple of 3.");
            SetIndices(triangles, trianglesStart, trianglesLength, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        }

        public void SetIndices(int[] indices, int indicesStart, int indicesLength, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException("Mesh: sub-mesh index " + submesh + " is out of bounds.");
            var data = new int[indicesLength];
            for (int i = 0; i < indicesLength; i++) data[i] = indices[indicesStart + i] + baseVertex;
            subMeshes[submesh] = CheckIndices(data);
            topologies[submesh] = topology;
            version++;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) => (int[])subMeshes[submesh].Clone();

        /// <summary>Every triangle index of the mesh (all triangle sub-meshes), without copying when there is one.</summary>
        internal IReadOnlyList<int> TriangleIndices() => subMeshes.Count == 1 && topologies[0] == MeshTopology.Triangles ? subMeshes[0] : triangles;
        internal Vector3[] VertexData => vertexData;

        // ---------------------------------------------------------------- computed data

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { boundsValue = default; return; }
            Vector3 min = vertexData[0], max = vertexData[0];
            foreach (Vector3 v in vertexData) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            boundsValue = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            Vector3[] sum = normalData.Length == vertexData.Length ? normalData : new Vector3[vertexData.Length];
            Array.Clear(sum, 0, sum.Length);
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (topologies[s] != MeshTopology.Triangles) continue;
                int[] t = subMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = vertexData[t[i]], b = vertexData[t[i + 1]], c = vertexData[t[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sum[t[i]] += n;
                    sum[t[i + 1]] += n;
                    sum[t[i + 2]] += n;
                }
            }
            for (int i = 0; i < sum.Length; i++)
            {
                float m = sum[i].magnitude;
                sum[i] = m > 1e-20f ? sum[i] / m : Vector3.zero;
            }
            normalData = sum;
            version++;
        }

        // The sums of RecalculateTangents, reused: the tangents in [0, n), the bitangents in [n, 2n).
        static Vector3[] tangentSums = Array.Empty<Vector3>();

        public void RecalculateTangents()
        {
            int n = vertexData.Length;
            if (normalData.Length != n) RecalculateNormals();
            Vector4[] uv0 = uvData[0];
            if (tangentSums.Length < 2 * n) tangentSums = new Vector3[2 * n];
            Vector3[] tan = tangentSums;
            Array.Clear(tan, 0, 2 * n);
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (topologies[s] != MeshTopology.Triangles) continue;
                int[] t = subMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int i0 = t[i], i1 = t[i + 1], i2 = t[i + 2];
                    Vector3 e1 = vertexData[i1] - vertexData[i0], e2 = vertexData[i2] - vertexData[i0];
                    float du1 = 0f, dv1 = 0f, du2 = 0f, dv2 = 0f;
                    if (uv0 != null)
                    {
                        du1 = uv0[i1].x - uv0[i0].x; dv1 = uv0[i1].y - uv0[i0].y;
                        du2 = uv0[i2].x - uv0[i0].x; dv2 = uv0[i2].y - uv0[i0].y;
                    }
                    float det = du1 * dv2 - du2 * dv1;
                    Vector3 sdir, tdir;
                    if (Mathf.Abs(det) < 1e-12f) { sdir = e1; tdir = e2; }
                    else
                    {
                        float r = 1f / det;
                        sdir = (e1 * dv2 - e2 * dv1) * r;
                        tdir = (e2 * du1 - e1 * du2) * r;
                    }
                    tan[i0] += sdir; tan[i1] += sdir; tan[i2] += sdir;
                    tan[n + i0] += tdir; tan[n + i1] += tdir; tan[n + i2] += tdir;
                }
            }
            Vector4[] result = tangentData.Length == n ? tangentData : new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 nrm = normalData[i];
                Vector3 t = tan[i] - nrm * Vector3.Dot(nrm, tan[i]);
                if (t.sqrMagnitude < 1e-20f) t = Vector3.Cross(nrm, Mathf.Abs(nrm.x) < 0.9f ? Vector3.right : Vector3.up);
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(nrm, t), tan[n + i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            tangentData = result;
            version++;
        }

        /// <summary>
        /// Empty body: in Unity this only hints that the mesh will be updated often, which affects
        /// how its GPU buffers are kept and changes no data that is read back on the CPU.
        /// </summary>
        public void MarkDynamic() { }
        /// <summary>
        /// Here only isReadable turns false, and every getter still returns the data. In Unity,
        /// passing true frees the CPU copy after upload, so reading vertices, normals, triangles
        /// and the like from that mesh is no longer possible.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored here, since this stub keeps no vertex format to preserve. In
        /// Unity it decides whether the vertex attribute layout survives the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            vertexData = Array.Empty<Vector3>();
            normalData = Array.Empty<Vector3>();
            tangentData = Array.Empty<Vector4>();
            colorData = Array.Empty<Color>();
            for (int c = 0; c < uvData.Length; c++) uvData[c] = null;
            for (int s = 0; s < subMeshes.Count; s++) subMeshes[s] = Array.Empty<int>();
            boundsValue = default;
            version++;
        }

        // ---------------------------------------------------------------- blend shapes

        public int blendShapeCount => blendShapes.Count;
        public int GetBlendShapeIndex(string blendShapeName) => blendShapes.FindIndex(b => b.name == blendShapeName);
        public int GetBlendShapeFrameCount(int shapeIndex) => blendShapes[shapeIndex].weights.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => blendShapes[shapeIndex].weights[frameIndex];

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            BlendShape b = blendShapes[shapeIndex];
            b.deltaVertices[frameIndex]?.CopyTo(deltaVertices, 0);
            if (deltaNormals != null) b.deltaNormals[frameIndex]?.CopyTo(deltaNormals, 0);
            if (deltaTangents != null) b.deltaTangents[frameIndex]?.CopyTo(deltaTangents, 0);
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        [NonSerialized] Mesh instance;

        public Mesh sharedMesh { get => shared; set => shared = value; }

        /// <summary>The engine's instancing: the first read makes an own copy of the shared mesh and keeps it.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared == null) return null;
                if (!ReferenceEquals(shared, instance))
                {
                    Mesh copy = Instantiate(shared);
                    copy.name = shared.name + " Instance";
                    shared = instance = copy;
                }
                return shared;
            }
            set { shared = value; instance = value; }
        }
    }
}
