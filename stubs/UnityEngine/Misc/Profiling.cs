// Stand-in for the engine's API: ProfilerRecorder and ProfilerCategory, and Profiler and CustomSampler. The one
// recorded stat is "GC Allocated In Frame": the bytes this thread allocated from one frame start to the next; other
// stats are not valid and read 0.
using System;
using System.Collections.Generic;

namespace Unity.Profiling
{
    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1,
        KeepAliveDuringDomainReload = 2,
        CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        GpuRecorder = 64,
        Default = StartImmediately | WrapAroundWhenCapacityReached | SumAllSamplesInFrame
    }

    public readonly struct ProfilerCategory
    {
        readonly string categoryName;

        public ProfilerCategory(string categoryName) { this.categoryName = categoryName; }

        public string Name => categoryName ?? string.Empty;
        public override string ToString() => Name;

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Animation => new ProfilerCategory("Animation");
        public static ProfilerCategory Audio => new ProfilerCategory("Audio");
        public static ProfilerCategory Video => new ProfilerCategory("Video");
        public static ProfilerCategory Particles => new ProfilerCategory("Particles");
        public static ProfilerCategory Lighting => new ProfilerCategory("Lighting");
        public static ProfilerCategory Network => new ProfilerCategory("Network");
        public static ProfilerCategory Loading => new ProfilerCategory("Loading");
        public static ProfilerCategory Input => new ProfilerCategory("Input");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    public struct ProfilerRecorder : IDisposable
    {
        internal const string GcAllocatedInFrame = "GC Allocated In Frame";

        internal sealed class Recording
        {
            public bool supported, running, disposed;
            public long[] samples;
            public int count, next;
        }

        static readonly List<Recording> running = new List<Recording>();
        static long frameStartBytes = -1, lastFrameBytes;

        readonly Recording recording;

        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            recording = new Recording { supported = statName == GcAllocatedInFrame, samples = new long[Math.Max(1, capacity)] };
            if ((options & ProfilerRecorderOptions.StartImmediately) != 0) Start();
        }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            var recorder = new ProfilerRecorder(category, statName, capacity, options);
            recorder.Start();
            return recorder;
        }

        public bool Valid => recording != null && !recording.disposed && recording.supported;
        public int Capacity => recording?.samples.Length ?? 0;
        public int Count => Valid ? recording.count : 0;

        /// <summary>The bytes allocated during the last completed frame recorded.</summary>
        public long LastValue => Count > 0 ? recording.samples[(recording.next - 1 + recording.samples.Length) % recording.samples.Length] : 0;

        public void Start()
        {
            if (!Valid || recording.running) return;
            recording.running = true;
            running.Add(recording);
        }

        public void Stop()
        {
            if (recording == null || !recording.running) return;
            recording.running = false;
            running.Remove(recording);
        }

        public void Reset()
        {
            if (recording == null) return;
            recording.count = recording.next = 0;
        }

        public void Dispose()
        {
            if (recording == null || recording.disposed) return;
            Stop();
            recording.disposed = true;
        }

        /// <summary>Closes the previous frame's count and hands it to every running recorder; run at each frame start.</summary>
        internal static void FrameStarted()
        {
            long now = GC.GetAllocatedBytesForCurrentThread();
            if (frameStartBytes < 0) { frameStartBytes = now; return; }
            lastFrameBytes = now - frameStartBytes;
            frameStartBytes = now;
            for (int i = 0; i < running.Count; i++)
            {
                Recording r = running[i];
                r.samples[r.next] = lastFrameBytes;
                // Samples always wrap around here, overwriting the oldest. Unity overwrites old
                // samples only when WrapAroundWhenCapacityReached is set; otherwise it stops
                // adding samples once the capacity is full.
                r.next = (r.next + 1) % r.samples.Length;
                if (r.count < r.samples.Length) r.count++;
            }
        }

        internal static void ResetStatics()
        {
            foreach (Recording r in running) r.running = false;
            running.Clear();
            frameStartBytes = -1;
            lastFrameBytes = 0;
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>The managed heap in use.</summary>
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }

    public class Sampler
    {
        public string name { get; internal set; }
    }

    public sealed class CustomSampler : Sampler
    {
        /// <summary>
        /// collectGpuData is ignored in this stub, while Unity uses it to also collect GPU timings
        /// for the sampler.
        /// </summary>
        public static CustomSampler Create(string name, bool collectGpuData = false) => new CustomSampler { name = name };
    }
}
