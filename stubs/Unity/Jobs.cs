// Stand-in of Unity.Jobs for building and testing IndirectRendering off Unity.
// Jobs run synchronously on the calling thread: Schedule executes the job before returning, so
// every JobHandle is already complete. Execute runs on the passed copy of the job struct; results
// leave it through native containers, which share storage between copies.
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

    public struct JobHandle
    {
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
    }

    public static class IJobExtensions
    {
        public static void Run<T>(this T jobData) where T : struct, IJob => jobData.Execute();
    }

    public static class IJobParallelForExtensions
    {
        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobParallelFor
        {
            for (var index = 0; index < arrayLength; index++)
                jobData.Execute(index);
        }

        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount,
            JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            dependsOn.Complete();
            Run(jobData, arrayLength);
            return default;
        }
    }
}
