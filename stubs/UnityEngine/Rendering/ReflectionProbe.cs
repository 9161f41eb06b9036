// Stand-in for the engine's API: ReflectionProbe, storing its values; RenderProbe hands out increasing ids that
// count as finished at once. Nothing is rendered.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
}

namespace UnityEngine
{
    public sealed class ReflectionProbe : Behaviour
    {
        static int lastId;

        /// <summary>How many times RenderProbe was called on this probe.</summary>
        [NonSerialized] internal int renderCount;

        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        public int resolution { get; set; } = 128;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float intensity { get; set; } = 1f;
        public bool boxProjection { get; set; }
        public int importance { get; set; } = 1;
        public int cullingMask { get; set; } = -1;
        public bool hdr { get; set; } = true;
        public float shadowDistance { get; set; } = 100f;
        public float blendDistance { get; set; } = 1f;

        public int RenderProbe() => RenderProbe(null);

        public int RenderProbe(RenderTexture targetTexture)
        {
            renderCount++;
            return ++lastId;
        }

        /// <summary>
        /// Unity checks the given render; here any id from 1 up to the latest one handed out, by
        /// any probe, counts as finished.
        /// </summary>
        public bool IsFinishedRendering(int renderId) => renderId > 0 && renderId <= lastId;

        internal static void ResetState() => lastId = 0;
    }
}
