// Stand-in for the Unity engine: Unity.Jobs and Unity.Burst. A scheduled job runs at once, single-threaded,
// before Schedule returns; every JobHandle is therefore already complete.
using System;
using Unity.Collections;

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public void Complete()
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;
    }

    public interface IJob
    {
        void Execute();
    }

    public static class IJobExtensions
    {
        /// <summary>
        /// Runs Execute on a copy of jobData inside Schedule and ignores dependsOn. Unity instead
        /// queues the job for worker threads and runs it after dependsOn completes.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            jobData.Execute();
            return default;
        }
    }

    public interface IJobParallelForDefer
    {
        void Execute(int index);
    }

    public static class IJobParallelForDeferExtensions
    {
        // The list's Length is read once, at the call (the job runs now).
        public static JobHandle Schedule<T, U>(this T jobData, NativeList<U> list, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelForDefer
            where U : unmanaged
        {
            int length = list.Length;
            for (int i = 0; i < length; i++)
                jobData.Execute(i);
            return default;
        }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class JobProducerTypeAttribute : Attribute
    {
        public JobProducerTypeAttribute(Type producerType)
        {
        }
    }

    public enum ScheduleMode
    {
        Parallel,
        Single,
        Batched,
    }

    public struct JobRanges
    {
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
    }
}
