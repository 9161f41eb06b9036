// Stand-in for the engine's API: Material, Shader (property ids, global values and keywords) and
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
        public Matrix4x4 matrix;
        public Object texture;
        public object buffer;
    }

    /// <summary>The values of a material, a property block or the globals. A list so Instantiate copies it.</summary>
    internal sealed class PropertyTable
    {
        internal const int Float = 0, Vector = 1, Texture = 2, Matrix = 3, Buffer = 4;

        internal List<ShaderValue> values = new List<ShaderValue>();

        internal int IndexOf(int id, int kind)
        {
            for (int i = 0; i < values.Count; i++)
                if (values[i].id == id && values[i].kind == kind) return i;
            return -1;
        }

        internal bool Has(int id)
        {
            for (int i = 0; i < values.Count; i++)
                if (values[i].id == id) return true;
            return false;
        }

        internal bool Has(int id, int kind) => IndexOf(id, kind) >= 0;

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
        internal void SetMatrix(int id, Matrix4x4 value) => Set(new ShaderValue { id = id, kind = Matrix, matrix = value });
        internal void SetBuffer(int id, object value) => Set(new ShaderValue { id = id, kind = Buffer, buffer = value });

        internal float GetFloat(int id) => TryGet(id, Float, out ShaderValue v) ? v.vector.x : 0f;
        internal Vector4 GetVector(int id, Vector4 fallback) => TryGet(id, Vector, out ShaderValue v) ? v.vector : fallback;
        internal Object GetTexture(int id) => TryGet(id, Texture, out ShaderValue v) ? v.texture : null;
        internal Matrix4x4 GetMatrix(int id) => TryGet(id, Matrix, out ShaderValue v) ? v.matrix : Matrix4x4.identity;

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

        public int maximumLOD { get; set; } = -1;
        public static int globalMaximumLOD { get; set; } = int.MaxValue;
        public int renderQueue { get; internal set; } = 2000;

        public static Shader Find(string name)
        {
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

        internal static string IdToName(int id) => id >= 1 && id <= idNames.Count ? idNames[id - 1] : string.Empty;

        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);

        public static void SetGlobalFloat(string name, float value) => globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) => globals.SetFloat(id, value);
        public static void SetGlobalInt(string name, int value) => globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int id, int value) => globals.SetFloat(id, value);
        public static void SetGlobalInteger(string name, int value) => globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalInteger(int id, int value) => globals.SetFloat(id, value);
        public static void SetGlobalColor(string name, Color value) => globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalColor(int id, Color value) => globals.SetVector(id, value);
        public static void SetGlobalVector(string name, Vector4 value) => globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) => globals.SetVector(id, value);
        public static void SetGlobalTexture(string name, Texture value) => globals.SetTexture(PropertyToID(name), value);
        public static void SetGlobalTexture(int id, Texture value) => globals.SetTexture(id, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => globals.SetMatrix(PropertyToID(name), value);
        public static void SetGlobalMatrix(int id, Matrix4x4 value) => globals.SetMatrix(id, value);

        public static float GetGlobalFloat(string name) => globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => globals.GetFloat(id);
        public static int GetGlobalInt(string name) => (int)globals.GetFloat(PropertyToID(name));
        public static int GetGlobalInt(int id) => (int)globals.GetFloat(id);
        public static Color GetGlobalColor(string name) => globals.GetVector(PropertyToID(name), Vector4.zero);
        public static Color GetGlobalColor(int id) => globals.GetVector(id, Vector4.zero);
        public static Vector4 GetGlobalVector(string name) => globals.GetVector(PropertyToID(name), Vector4.zero);
        public static Vector4 GetGlobalVector(int id) => globals.GetVector(id, Vector4.zero);
        public static Texture GetGlobalTexture(string name) => (Texture)globals.GetTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int id) => (Texture)globals.GetTexture(id);
        public static Matrix4x4 GetGlobalMatrix(string name) => globals.GetMatrix(PropertyToID(name));
        public static Matrix4x4 GetGlobalMatrix(int id) => globals.GetMatrix(id);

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
        static readonly string[] defaultNames = { "_Color", "_BaseColor", "_MainTex", "_BaseMap", "_EmissionColor" };
        static readonly int colorId = Shader.PropertyToID("_Color");
        static readonly int baseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int mainTexId = Shader.PropertyToID("_MainTex");
        static readonly int baseMapId = Shader.PropertyToID("_BaseMap");
        static readonly int mainTexStId = Shader.PropertyToID("_MainTex_ST");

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

        public Shader shader { get => shaderValue; set => shaderValue = value; }
        public int renderQueue { get => renderQueueValue >= 0 ? renderQueueValue : shaderValue != null ? shaderValue.renderQueue : 2000; set => renderQueueValue = value; }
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

        public Texture mainTexture
        {
            get => (Texture)(properties.GetTexture(mainTexId) ?? properties.GetTexture(baseMapId));
            set { properties.SetTexture(mainTexId, value); properties.SetTexture(baseMapId, value); }
        }

        public Vector2 mainTextureOffset { get => GetTextureOffset(mainTexId); set => SetTextureOffset(mainTexId, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(mainTexId); set => SetTextureScale(mainTexId, value); }

        Vector4 St(int textureId) => properties.GetVector(Shader.PropertyToID(Shader.IdToName(textureId) + "_ST"), new Vector4(1f, 1f, 0f, 0f));

        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int id) { Vector4 st = St(id); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int id) { Vector4 st = St(id); return new Vector2(st.x, st.y); }

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int id, Vector2 value)
        {
            Vector4 st = St(id);
            properties.SetVector(Shader.PropertyToID(Shader.IdToName(id) + "_ST"), new Vector4(st.x, st.y, value.x, value.y));
        }

        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int id, Vector2 value)
        {
            Vector4 st = St(id);
            properties.SetVector(Shader.PropertyToID(Shader.IdToName(id) + "_ST"), new Vector4(value.x, value.y, st.z, st.w));
        }

        public void SetColor(string name, Color value) => properties.SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => properties.SetVector(id, value);
        public void SetVector(string name, Vector4 value) => properties.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => properties.SetVector(id, value);
        public void SetFloat(string name, float value) => properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => properties.SetFloat(id, value);
        public void SetInt(string name, int value) => properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int id, int value) => properties.SetFloat(id, value);
        public void SetInteger(string name, int value) => properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetInteger(int id, int value) => properties.SetFloat(id, value);
        public void SetTexture(string name, Texture value) => properties.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => properties.SetTexture(id, value);
        public void SetMatrix(string name, Matrix4x4 value) => properties.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int id, Matrix4x4 value) => properties.SetMatrix(id, value);
        public void SetBuffer(string name, ComputeBuffer value) => properties.SetBuffer(Shader.PropertyToID(name), value);
        public void SetBuffer(int id, ComputeBuffer value) => properties.SetBuffer(id, value);
        public void SetBuffer(string name, GraphicsBuffer value) => properties.SetBuffer(Shader.PropertyToID(name), value);
        public void SetBuffer(int id, GraphicsBuffer value) => properties.SetBuffer(id, value);

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => properties.GetVector(id, id == colorId || id == baseColorId ? (Vector4)Color.white : Vector4.zero);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => properties.GetVector(id, id == colorId || id == baseColorId ? (Vector4)Color.white : Vector4.zero);
        public float GetFloat(string name) => properties.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => properties.GetFloat(id);
        public int GetInt(string name) => (int)properties.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int id) => (int)properties.GetFloat(id);
        public int GetInteger(string name) => (int)properties.GetFloat(Shader.PropertyToID(name));
        public int GetInteger(int id) => (int)properties.GetFloat(id);
        public Texture GetTexture(string name) => (Texture)properties.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => (Texture)properties.GetTexture(id);
        public Matrix4x4 GetMatrix(string name) => properties.GetMatrix(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int id) => properties.GetMatrix(id);

        bool Declared(int id)
        {
            foreach (string n in defaultNames)
                if (Shader.PropertyToID(n) == id) return true;
            return false;
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => properties.Has(id) || Declared(id);
        public bool HasColor(string name) => HasVector(Shader.PropertyToID(name));
        public bool HasColor(int id) => HasVector(id);
        public bool HasVector(string name) => HasVector(Shader.PropertyToID(name));
        public bool HasVector(int id) => properties.Has(id, PropertyTable.Vector) || Declared(id);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasFloat(int id) => properties.Has(id, PropertyTable.Float) || Declared(id);
        public bool HasInt(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasInt(int id) => HasFloat(id);
        public bool HasInteger(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasInteger(int id) => HasFloat(id);
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));
        public bool HasTexture(int id) => properties.Has(id, PropertyTable.Texture) || Declared(id);
        public bool HasMatrix(string name) => properties.Has(Shader.PropertyToID(name), PropertyTable.Matrix);
        public bool HasMatrix(int id) => properties.Has(id, PropertyTable.Matrix);

        public string[] shaderKeywords
        {
            get => keywords.ToArray();
            set => keywords = value != null ? new List<string>(value) : new List<string>();
        }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string value)
        {
            int i = tags.IndexOf(tag);
            while (i >= 0 && i % 2 == 1) i = tags.IndexOf(tag, i + 1);
            if (i >= 0) tags[i + 1] = value;
            else { tags.Add(tag); tags.Add(value); }
        }

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, string.Empty);

        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            for (int i = 0; i + 1 < tags.Count; i += 2)
                if (tags[i] == tag) return tags[i + 1];
            return defaultValue;
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (ReferenceEquals(mat, null)) throw new ArgumentNullException(nameof(mat));
            CopyAll(mat);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyTable properties = new PropertyTable();

        public bool isEmpty => properties.values.Count == 0;
        public void Clear() => properties.values.Clear();

        public void SetColor(string name, Color value) => properties.SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => properties.SetVector(id, value);
        public void SetVector(string name, Vector4 value) => properties.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => properties.SetVector(id, value);
        public void SetFloat(string name, float value) => properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => properties.SetFloat(id, value);
        public void SetInt(string name, int value) => properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int id, int value) => properties.SetFloat(id, value);
        public void SetInteger(string name, int value) => properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetInteger(int id, int value) => properties.SetFloat(id, value);
        public void SetTexture(string name, Texture value) => properties.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => properties.SetTexture(id, value);
        public void SetMatrix(string name, Matrix4x4 value) => properties.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int id, Matrix4x4 value) => properties.SetMatrix(id, value);

        public Color GetColor(string name) => properties.GetVector(Shader.PropertyToID(name), Vector4.zero);
        public Color GetColor(int id) => properties.GetVector(id, Vector4.zero);
        public Vector4 GetVector(string name) => properties.GetVector(Shader.PropertyToID(name), Vector4.zero);
        public Vector4 GetVector(int id) => properties.GetVector(id, Vector4.zero);
        public float GetFloat(string name) => properties.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => properties.GetFloat(id);
        public int GetInt(string name) => (int)properties.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int id) => (int)properties.GetFloat(id);
        public int GetInteger(string name) => (int)properties.GetFloat(Shader.PropertyToID(name));
        public int GetInteger(int id) => (int)properties.GetFloat(id);
        public Texture GetTexture(string name) => (Texture)properties.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => (Texture)properties.GetTexture(id);
        public Matrix4x4 GetMatrix(string name) => properties.GetMatrix(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int id) => properties.GetMatrix(id);

        public bool HasProperty(string name) => properties.Has(Shader.PropertyToID(name));
        public bool HasProperty(int id) => properties.Has(id);
        public bool HasColor(string name) => properties.Has(Shader.PropertyToID(name), PropertyTable.Vector);
        public bool HasColor(int id) => properties.Has(id, PropertyTable.Vector);
        public bool HasVector(string name) => properties.Has(Shader.PropertyToID(name), PropertyTable.Vector);
        public bool HasVector(int id) => properties.Has(id, PropertyTable.Vector);
        public bool HasFloat(string name) => properties.Has(Shader.PropertyToID(name), PropertyTable.Float);
        public bool HasFloat(int id) => properties.Has(id, PropertyTable.Float);
        public bool HasInt(string name) => HasFloat(name);
        public bool HasInt(int id) => HasFloat(id);
        public bool HasTexture(string name) => properties.Has(Shader.PropertyToID(name), PropertyTable.Texture);
        public bool HasTexture(int id) => properties.Has(id, PropertyTable.Texture);
        public bool HasMatrix(string name) => properties.Has(Shader.PropertyToID(name), PropertyTable.Matrix);
        public bool HasMatrix(int id) => properties.Has(id, PropertyTable.Matrix);
    }
}
