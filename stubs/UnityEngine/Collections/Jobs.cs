// Stand-in for the engine's API: the job types (IJob, IJobParallelFor, IJobFor, JobHandle) and their Schedule /
// Run extensions, which run the job at once on the calling thread; TransformAccessArray as a plain list.
using System;
using System.Collections.Generic;

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public struct JobHandle : IEquatable<JobHandle>
    {
        public bool IsCompleted => true;
        public void Complete() { }
        public bool Equals(JobHandle other) => true;
        public override bool Equals(object obj) => obj is JobHandle;
        public override int GetHashCode() => 0;
    }

    public static class IJobExtensions
    {
        public static void Run<T>(this T jobData) where T : struct, IJob => jobData.Execute();
    }
}

namespace UnityEngine.Jobs
{
    public struct TransformAccessArray : IDisposable
    {
        List<Transform> transforms;

        public int length => transforms?.Count ?? 0;
        public void Add(Transform transform) => transforms.Add(transform);
        public void Dispose() => transforms = null;
    }
}
