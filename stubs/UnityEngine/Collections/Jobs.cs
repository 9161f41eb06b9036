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

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public interface IJobFor
    {
        void Execute(int index);
    }

    public struct JobHandle : IEquatable<JobHandle>
    {
        public bool IsCompleted => true;
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
        public static void CompleteAll(ref JobHandle job0, ref JobHandle job1) { }
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;
        public static bool CheckFenceIsDependencyOrDidSyncFence(JobHandle jobHandle, JobHandle dependsOn) => true;
        public bool Equals(JobHandle other) => true;
        public override bool Equals(object obj) => obj is JobHandle;
        public override int GetHashCode() => 0;
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            jobData.Execute();
            return default;
        }

        public static void Run<T>(this T jobData) where T : struct, IJob => jobData.Execute();
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            Run(jobData, arrayLength);
            return default;
        }

        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
        }
    }

    public static class IJobForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, JobHandle dependency) where T : struct, IJobFor
        {
            Run(jobData, arrayLength);
            return default;
        }

        public static JobHandle ScheduleParallel<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependency) where T : struct, IJobFor
        {
            Run(jobData, arrayLength);
            return default;
        }

        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
        }
    }
}

namespace UnityEngine.Jobs
{
    public struct TransformAccessArray : IDisposable
    {
        List<Transform> transforms;

        public TransformAccessArray(Transform[] transforms, int desiredJobCount = -1)
        {
            this.transforms = new List<Transform>(transforms);
        }

        public TransformAccessArray(int capacity, int desiredJobCount = -1)
        {
            transforms = new List<Transform>(capacity);
        }

        public bool isCreated => transforms != null;
        public int length => transforms?.Count ?? 0;
        public Transform this[int index] { get => transforms[index]; set => transforms[index] = value; }
        public void Add(Transform transform) => transforms.Add(transform);
        public void Dispose() => transforms = null;
    }
}
