// Stand-in for the engine's API: Material, Shader (Find, property ids and global keywords) and
// MaterialPropertyBlock, storing their values. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    /// <summary>One stored shader value, keyed by its property id.</summary>
    internal struct ShaderValue
    {
        public int id;
        public int kind;
        public Vector4 vector;
        public Object texture;
    }

    /// <summary>The values of a material, a property block or the globals. A list so Instantiate copies it.</summary>
    internal sealed class PropertyTable
    {
        internal const int Float = 0, Vector = 1, Texture = 2;

        internal List<ShaderValue> values = new List<ShaderValue>();

        internal int IndexOf(int id, int kind)
        {
            for (int i = 0; i < values.Count; i++)
                if (values[i].id == id && values[i].kind == kind) return i;
            return -1;
        }

        internal void Set(ShaderValue v)
        {
            int i = IndexOf(v.id, v.kind);
            if (i >= 0) values[i] = v; else values.Add(v);
        }

        internal bool TryGet(int id, int kind, out ShaderValue v)
        {
            int i = IndexOf(id, kind);
            v = i >= 0 ? values[i] : default;
            return i >= 0;
        }

        internal void SetFloat(int id, float value) => Set(new ShaderValue { id = id, kind = Float, vector = new Vector4(value, 0f, 0f, 0f) });
        internal void SetVector(int id, Vector4 value) => Set(new ShaderValue { id = id, kind = Vector, vector = value });
        internal void SetTexture(int id, Object value) => Set(new ShaderValue { id = id, kind = Texture, texture = value });

        internal void CopyFrom(PropertyTable other)
        {
            if (ReferenceEquals(values, other.values)) return;
            values.Clear();
            values.AddRange(other.values);
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly PropertyTable globals = new PropertyTable();
        internal static readonly HashSet<string> globalKeywords = new HashSet<string>();

        /// <summary>Names the host marks as missing from the build, so Find returns null for them.</summary>
        internal static readonly HashSet<string> missing = new HashSet<string>();

        Shader() { }

        internal Shader(string shaderName)
        {
            name = shaderName;
        }

        public static int globalMaximumLOD { get; set; } = int.MaxValue;

        public static Shader Find(string name)
        {
            // Any other non-empty name gets a shader, created on the first request and reused
            // after that. Unity instead returns null for a name that matches no shader in the
            // build.
            if (string.IsNullOrEmpty(name) || missing.Contains(name)) return null;
            if (!found.TryGetValue(name, out Shader shader) || !shader)
            {
                shader = new Shader(name);
                found[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            if (!ids.TryGetValue(name, out int id))
            {
                id = idNames.Count + 1;
                ids[name] = id;
                idNames.Add(name);
            }
            return id;
        }

        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);

        internal static void ResetState()
        {
            found.Clear();
            missing.Clear();
            globals.values.Clear();
            globalKeywords.Clear();
            globalMaximumLOD = int.MaxValue;
        }
    }

    public class Material : Object
    {
        static readonly int colorId = Shader.PropertyToID("_Color");
        static readonly int baseColorId = Shader.PropertyToID("_BaseColor");

        Shader shaderValue;
        internal PropertyTable properties = new PropertyTable();
        List<string> keywords = new List<string>();
        List<string> tags = new List<string>();
        int renderQueueValue = -1;

        Material() { }

        public Material(Shader shader)
        {
            shaderValue = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException(nameof(source));
            shaderValue = source.shaderValue;
            name = source.name;
            CopyAll(source);
        }

        void CopyAll(Material source)
        {
            properties.CopyFrom(source.properties);
            keywords = new List<string>(source.keywords);
            tags = new List<string>(source.tags);
            renderQueueValue = source.renderQueueValue;
            enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Color color
        {
            get
            {
                if (properties.TryGet(colorId, PropertyTable.Vector, out ShaderValue v)) return v.vector;
                if (properties.TryGet(baseColorId, PropertyTable.Vector, out v)) return v.vector;
                return Color.white;
            }
            set
            {
                properties.SetVector(colorId, value);
                properties.SetVector(baseColorId, value);
            }
        }

        public void SetFloat(int id, float value) => properties.SetFloat(id, value);
        public void SetTexture(int id, Texture value) => properties.SetTexture(id, value);
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyTable properties = new PropertyTable();

        public void Clear() => properties.values.Clear();

        public void SetColor(int id, Color value) => properties.SetVector(id, value);
        public void SetFloat(int id, float value) => properties.SetFloat(id, value);
    }
}
