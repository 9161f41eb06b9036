// Stand-in for the engine's API: the universal render pipeline's asset, renderer data and features as the callers
// inspect them, and DecalProjector storing its values. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderingMode { Forward = 0, Deferred = 1, ForwardPlus = 2 }
    public enum DecalScaleMode { ScaleInvariant, InheritFromHierarchy }

    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        static readonly ScriptableRendererData[] NoData = new ScriptableRendererData[0];

        ScriptableRendererData[] dataList = NoData;

        public bool supportsCameraDepthTexture { get; set; }
        public int defaultRendererIndex { get; set; }

        /// <summary>The renderer data per renderer index; the host sets it to describe a pipeline.</summary>
        public ScriptableRendererData[] rendererDataList
        {
            get => dataList;
            set => dataList = value ?? NoData;
        }

        public ScriptableRenderer[] renderers
        {
            get
            {
                var list = new ScriptableRenderer[dataList.Length];
                for (int i = 0; i < dataList.Length; i++) list[i] = dataList[i] != null ? dataList[i].Renderer : null;
                return list;
            }
        }

        public ScriptableRenderer scriptableRenderer
        {
            get
            {
                int i = defaultRendererIndex;
                return i >= 0 && i < dataList.Length && dataList[i] != null ? dataList[i].Renderer : null;
            }
        }
    }

    public abstract class ScriptableRenderer
    {
        internal ScriptableRenderer(ScriptableRendererData data) => this.data = data;

        internal readonly ScriptableRendererData data;
    }

    internal sealed class DataRenderer : ScriptableRenderer
    {
        internal DataRenderer(ScriptableRendererData data) : base(data) { }
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        [NonSerialized] ScriptableRenderer renderer;

        internal ScriptableRenderer Renderer => renderer ??= new DataRenderer(this);

        public List<ScriptableRendererFeature> rendererFeatures { get; set; } = new List<ScriptableRendererFeature>();
    }

    public class UniversalRendererData : ScriptableRendererData
    {
        public RenderingMode renderingMode { get; set; } = RenderingMode.Forward;
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        bool active = true;

        /// <summary>
        /// In this stub a feature is always active, since nothing can clear the flag; in Unity
        /// SetActive(false) turns a feature off.
        /// </summary>
        public bool isActive => active;
    }

    public class DecalRendererFeature : ScriptableRendererFeature { }

    public class DecalProjector : Behaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);
        public float fadeFactor { get; set; } = 1f;
        public float drawDistance { get; set; } = 1000f;
        public DecalScaleMode scaleMode { get; set; } = DecalScaleMode.ScaleInvariant;
    }
}
