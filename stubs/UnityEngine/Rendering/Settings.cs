// Stand-in for the engine's API: QualitySettings, RenderSettings, GraphicsSettings and the render-pipeline asset
// types, storing their values. No pipeline is set unless the host sets one, so callers take the built-in path.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ShadowQuality { Disable, HardOnly, All }

    public static class QualitySettings
    {
        static readonly string[] levelNames = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static int level;

        static QualitySettings() => ResetState();

        public static bool realtimeReflectionProbes { get; set; }
        public static float shadowDistance { get; set; }
        public static ShadowQuality shadows { get; set; }
        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        public static float lodBias { get; set; }
        public static int maximumLODLevel { get; set; }
        public static int pixelLightCount { get; set; }
        /// <summary>
        /// This stub keeps one asset for every quality level, and the stored level never selects
        /// it; in Unity the value belongs to the current quality level.
        /// </summary>
        public static RenderPipelineAsset renderPipeline { get; set; }

        internal static void ResetState()
        {
            level = levelNames.Length - 1;
            realtimeReflectionProbes = true;
            shadowDistance = 150f;
            shadows = ShadowQuality.All;
            vSyncCount = 1;
            antiAliasing = 0;
            lodBias = 1f;
            maximumLODLevel = 0;
            pixelLightCount = 4;
            renderPipeline = null;
        }
    }

    public static class RenderSettings
    {
        static RenderSettings() => ResetState();

        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; }
        public static Color ambientLight { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static float ambientIntensity { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static float reflectionIntensity { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }

        internal static void ResetState()
        {
            fog = false;
            fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            fogDensity = 0.01f;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
            ambientMode = AmbientMode.Skybox;
            ambientIntensity = 1f;
            skybox = null;
            sun = null;
            reflectionIntensity = 1f;
            defaultReflectionMode = DefaultReflectionMode.Skybox;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox, Custom }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        /// <summary>The quality level's pipeline, else the default one; null means the built-in renderer.</summary>
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public abstract class RenderPipeline
    {
        public sealed class StandardRequest
        {
            public RenderTexture destination;
        }

        /// <summary>Nothing renders; the request is accepted.</summary>
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }

        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => data is StandardRequest;
    }
}
