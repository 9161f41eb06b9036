// Stand-in for the engine's API: the frame hooks of the audio, constraint, navigation and profiling stand-ins.
using Unity.Profiling;
using UnityEngine.AI;
using UnityEngine.Animations;

namespace UnityEngine
{
    internal static class MiscHooks
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            Engine.beforeFrame += ProfilerRecorder.FrameStarted;
            Engine.afterUpdate += ParentConstraint.EvaluateAll;
            Engine.endOfFrame += AudioSource.Advance;
            Engine.onReset += () =>
            {
                AudioSource.ResetStatics();
                AudioListener.ResetStatics();
                ParentConstraint.ResetStatics();
                NavMesh.ResetStatics();
                ProfilerRecorder.ResetStatics();
            };
        }
    }
}
