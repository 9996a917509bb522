/*
 * Reports whether the job ran Burst-compiled: Execute writes 1 to Flag[0], and the [BurstDiscard]
 * call, which Burst strips, overwrites it with 0 only in managed execution.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;

namespace IndirectRendering.Burst
{
    [BurstCompile]
    public struct CheckBurstedJob : IJob
    {
        public NativeArray<int> Flag;

        [BurstDiscard]
        void MarkNotBursted()
        {
            Flag[0] = 0;
        }

        public void Execute()
        {
            Flag[0] = 1;
            MarkNotBursted();
        }
    }
}
