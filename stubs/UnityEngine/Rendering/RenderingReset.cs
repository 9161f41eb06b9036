// Stand-in for the engine's runtime: clears the rendering part's statics (cameras, shader globals, settings)
// when the engine resets, and gives a primitive its MeshRenderer with the default material.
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
            GameObject.primitiveBuilder += (go, type) => go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
        }

        static Material defaultMaterial;

        static Material DefaultMaterial => defaultMaterial ?? (defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" });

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
