// Stand-in for the engine's runtime: clears the rendering part's statics (cameras, shader globals, settings)
// when the engine resets.
using UnityEngine.Rendering;

namespace UnityEngine
{
    internal static class RenderingReset
    {
#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
#pragma warning restore CA2255
        internal static void Register()
        {
            Engine.onReset += ResetState;
        }

        static void ResetState()
        {
            Camera.ResetState();
            Shader.ResetState();
            QualitySettings.ResetState();
            RenderSettings.ResetState();
            GraphicsSettings.defaultRenderPipeline = null;
            RenderTexture.active = null;
            ReflectionProbe.ResetState();
            Gizmos.ResetState();
        }
    }
}
