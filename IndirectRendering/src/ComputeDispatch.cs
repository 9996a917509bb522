/*
 * Computes compute-shader group counts by ceiling division (1000 threads in groups of 64 give 16).
 * It splits the groups over X and Y with X capped at 65535, so 70000 groups dispatch as 65535 by
 * 2.
 */
using UnityEngine;

namespace IndirectRendering
{
    public static class ComputeDispatch
    {
        const int MaximumGroupsPerDimension = 65535;

        public static int GetThreadGroupCount(int threadCount, int groupSize)
            => (threadCount + groupSize - 1) / groupSize;

        public static void GetDimensions(int groupCount, out int dispatchX, out int dispatchY)
        {
            var count = Mathf.Max(1, groupCount);
            dispatchX = Mathf.Min(count, MaximumGroupsPerDimension);
            dispatchY = (int)(((long)count + MaximumGroupsPerDimension - 1) /
                              MaximumGroupsPerDimension);
        }
    }
}
