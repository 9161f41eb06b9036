// Stand-in for the engine's API: the job types (IJob, JobHandle) and the Run extension, which runs the job at once
// on the calling thread; TransformAccessArray as a plain list.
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
        public void Dispose() => transforms = null;
    }
}
