using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace IndirectRendering.Burst {
    /// <summary>
    /// Batch merge job: reduces visibility ORs and bounds min/max across LOD rows into
    /// per-batch aggregates.
    ///
    /// <see cref="BoundsMinimum"/> / <see cref="BoundsMaximum"/> are kept as separate arrays.
    /// <see cref="RowOffsets"/> must have length <see cref="RowCount"/>; the caller is
    /// responsible for building it.
    ///
    /// Thread-safety: orthogonal outputs; no cross-batch dependency.
    /// </summary>
    [BurstCompile]
    public struct MergeBatchVisibilityJob : IJobParallelFor {
        [ReadOnly] public NativeArray<byte> Visibility;
        [ReadOnly] public NativeArray<float3> BoundsMinimum;
        [ReadOnly] public NativeArray<float3> BoundsMaximum;
        [ReadOnly] public NativeArray<int> RowOffsets;
        [ReadOnly] public int RowCount;

        [WriteOnly] public NativeArray<byte> Result;
        [WriteOnly] public NativeArray<float3> ResultMinimum;
        [WriteOnly] public NativeArray<float3> ResultMaximum;

        public void Execute(int batchIndex) {
            byte combinedVisibility = 0;
            // Inverted seeds let the first row replace them. If RowCount is zero, the batch stays
            // invisible with a box whose minimum lies above its maximum.
            float3 combinedMinimum = new float3(float.MaxValue);
            float3 combinedMaximum = new float3(float.MinValue);

            for (int row = 0; row < RowCount; row++) {
                // Rows are stored back to back. With RowOffsets {0, 64}, batch 3 reads indices 3
                // and 67, so every row block must cover all batch indices.
                int i = RowOffsets[row] + batchIndex;
                // A batch is visible if any row is nonzero.
                combinedVisibility |= Visibility[i];
                combinedMinimum = math.min(combinedMinimum, BoundsMinimum[i]);
                combinedMaximum = math.max(combinedMaximum, BoundsMaximum[i]);
            }

            Result[batchIndex] = combinedVisibility;
            ResultMinimum[batchIndex] = combinedMinimum;
            ResultMaximum[batchIndex] = combinedMaximum;
        }
    }
}
