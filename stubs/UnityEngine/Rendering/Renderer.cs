// Stand-in for the engine's API: Renderer and its kinds (MeshRenderer, SkinnedMeshRenderer, LineRenderer,
// TrailRenderer, ParticleSystemRenderer) and LODGroup. Values are stored, and bounds is the real world box of the
// mesh (or line) bounds.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class Renderer : Component
    {
        static readonly Material[] NoMaterials = new Material[0];

        bool enabledValue = true;
        Material[] sharedMats = NoMaterials;
        bool localBoundsSet;
        Bounds localBoundsValue;
        bool worldBoundsSet;
        Bounds worldBoundsValue;
        [NonSerialized] MaterialPropertyBlock block;

        public bool enabled { get => enabledValue; set => enabledValue = value; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;

        // ---------------------------------------------------------------- materials

        public Material sharedMaterial
        {
            get => sharedMats.Length > 0 ? sharedMats[0] : null;
            set
            {
                if (sharedMats.Length == 0) sharedMats = new Material[1];
                sharedMats[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])sharedMats.Clone();
            set => sharedMats = value != null ? (Material[])value.Clone() : NoMaterials;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(sharedMats);
        }

        public void SetSharedMaterials(List<Material> materials) => sharedMats = materials != null ? materials.ToArray() : NoMaterials;

        // ---------------------------------------------------------------- property block

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block ??= new MaterialPropertyBlock();
            block.properties.CopyFrom(properties.properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            if (block != null) dest.properties.CopyFrom(block.properties);
            else dest.Clear();
        }

        // ---------------------------------------------------------------- bounds

        /// <summary>The bounds in the renderer's own space (the mesh bounds), unless set.</summary>
        public Bounds localBounds
        {
            get
            {
                if (localBoundsSet) return localBoundsValue;
                return DefaultLocalBounds(out Bounds b) ? b : new Bounds(Vector3.zero, Vector3.zero);
            }
            set { localBoundsValue = value; localBoundsSet = true; }
        }

        /// <summary>The world axis-aligned box around the local bounds carried by the transform, unless set.</summary>
        public Bounds bounds
        {
            get
            {
                if (worldBoundsSet) return worldBoundsValue;
                return WorldBounds();
            }
            set { worldBoundsValue = value; worldBoundsSet = true; }
        }

        internal virtual bool DefaultLocalBounds(out Bounds b)
        {
            b = default;
            return false;
        }

        internal virtual Transform BoundsSpace => transform;

        internal virtual Bounds WorldBounds()
        {
            Transform t = BoundsSpace;
            if (t == null) return new Bounds(Vector3.zero, Vector3.zero);
            if (!localBoundsSet && !DefaultLocalBounds(out _)) return new Bounds(t.position, Vector3.zero);
            return Transformed(localBounds, t.localToWorldMatrix);
        }

        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            var extents = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(c, extents * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override bool DefaultLocalBounds(out Bounds b)
        {
            Mesh mesh = owner != null && owner.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
            b = mesh != null ? mesh.bounds : default;
            return mesh != null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        static readonly Transform[] NoBones = new Transform[0];

        Transform[] bonesValue = NoBones;
        List<float> blendWeights = new List<float>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }

        public Transform[] bones
        {
            get => (Transform[])bonesValue.Clone();
            set => bonesValue = value != null ? (Transform[])value.Clone() : NoBones;
        }

        internal override bool DefaultLocalBounds(out Bounds b)
        {
            b = sharedMesh != null ? sharedMesh.bounds : default;
            return sharedMesh != null;
        }

        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;

        public float GetBlendShapeWeight(int index) => index >= 0 && index < blendWeights.Count ? blendWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            while (blendWeights.Count <= index) blendWeights.Add(0f);
            blendWeights[index] = value;
        }

        /// <summary>Only the bounds are carried over for now: the mesh's vertex data is the physics part's.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh == null) return;
            mesh.bounds = sharedMesh.bounds;
        }
    }

    public class LineRenderer : Renderer
    {
        List<Vector3> positions = new List<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => positions.Count;
            set
            {
                if (value < 0) value = 0;
                if (value < positions.Count) positions.RemoveRange(value, positions.Count - value);
                while (positions.Count < value) positions.Add(Vector3.zero);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Count) throw new ArgumentOutOfRangeException(nameof(index));
            positions[index] = position;
        }

        public int GetPositions(Vector3[] dest)
        {
            if (dest == null) return 0;
            int n = Math.Min(dest.Length, positions.Count);
            for (int i = 0; i < n; i++) dest[i] = positions[i];
            return n;
        }

        internal override Bounds WorldBounds() => LineBounds(positions, useWorldSpace, transform, Mathf.Max(startWidth, endWidth) * widthMultiplier);

        internal static Bounds LineBounds(List<Vector3> points, bool world, Transform t, float width)
        {
            if (points.Count == 0) return new Bounds(t != null ? t.position : Vector3.zero, Vector3.zero);
            Matrix4x4 m = world || t == null ? Matrix4x4.identity : t.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(points[0]), Vector3.zero);
            for (int i = 1; i < points.Count; i++) b.Encapsulate(m.MultiplyPoint3x4(points[i]));
            b.Expand(width);
            return b;
        }
    }

    public class TrailRenderer : Renderer
    {
        List<Vector3> positions = new List<Vector3>();

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;

        /// <summary>
        /// No points are ever recorded in this stub, unlike Unity, where the trail grows as the
        /// object moves. The empty list makes LineBounds return a zero-size box at the transform's
        /// position, or at the origin when there is no transform.
        /// </summary>
        internal override Bounds WorldBounds() => LineRenderer.LineBounds(positions, true, transform, Mathf.Max(startWidth, endWidth) * widthMultiplier);
    }

    /// <summary>
    /// Particle bounds are not computed here. Without local bounds, bounds falls back to a
    /// zero-size box at the transform's position, while in Unity it encloses the live particles.
    /// </summary>
    public class ParticleSystemRenderer : Renderer { }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        // Kept as plain arrays so Instantiate maps the renderers into the clone.
        float[] heights = new float[0];
        float[] fades = new float[0];
        Renderer[][] lodRenderers = new Renderer[0][];

        public bool enabled { get; set; } = true;

        public LOD[] GetLODs()
        {
            var lods = new LOD[heights.Length];
            for (int i = 0; i < lods.Length; i++)
                lods[i] = new LOD(heights[i], (Renderer[])lodRenderers[i]?.Clone()) { fadeTransitionWidth = fades[i] };
            return lods;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}
