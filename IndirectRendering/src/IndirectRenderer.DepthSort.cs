/*
 * Runs the depth-sort compute kernel over the per-row visible instance lists. The main camera view
 * is sorted at once with a direct dispatch. The directional shadow cascades are sorted later,
 * through a dispatch recorded into a command buffer. Both paths bind the same instance, batch,
 * indirect-argument, visible-index and scratch buffers, and they size their dispatch from the
 * batch count. The file also holds a helper that replaces a camera draw's bounds with a tiny box
 * at the nearest distance along the view axis. Its DEBUG-only validators run at most once per
 * DiagnosticsFrameInterval frames.
 */
using System;
using IndirectRendering.Extensions;
using UnityEngine;
using UnityEngine.Rendering;

namespace IndirectRendering
{
    public sealed partial class IndirectRenderer
    {
        /// <summary>
        /// Sorts the main camera's visible lists right away with one work item per batch.
        /// ComputeDispatch.GetDimensions splits that count into X and Y thread groups. It returns
        /// early when there are no batches, so an empty scene issues no dispatch.
        /// </summary>
        private void DispatchDepthSortCameraView(Camera camera)
        {
            var batchCount = runtimeBatches.Count;
            if (batchCount == 0)
                return;
            // The far distance is clamped to at least twice the near distance, so the log2 ratio
            // below is at least 1 and the division stays finite. With a near distance of 1 and a
            // far clip of 0.5, far becomes 2 and the ratio is log2(2) = 1.
            var farDistance = Mathf.Max(camera.farClipPlane, DepthSortNearDistance * 2);
            // The x component is log2 of the near distance and the y component is buckets per
            // doubling of distance. With near 1 and far 1000, x = 0 and y = 32 / 9.97 ≈ 3.21. So
            // (log2(d) − x) · y runs from 0 at distance 1 to 32 at distance 1000.
            var bucketScale = new Vector2(
                Mathf.Log(DepthSortNearDistance, 2),
                DepthSortBucketCount / Mathf.Log(farDistance / DepthSortNearDistance, 2));
            var shader = shaders.DepthSortShader;
            var kernel = shaders.DepthSortCameraViewKernel;
            shader.SetInt(BatchCountId, batchCount);
            shader.SetVector(DepthSortCameraPositionId,
                (Vector4)camera.transform.position);
            shader.SetVector(DepthSortBucketScaleId, bucketScale);
            shader.SetBuffer(kernel, InputInstancesId, gpuInstances.Buffer);
            shader.SetBuffer(kernel, BatchDataId, batchDataBuffer);
            shader.SetBuffer(kernel, IndirectArgumentsId, indirectArgumentsBuffer);
            shader.SetBuffer(kernel, CullVisibleInstanceIndicesId, visibleInstanceIndicesBuffer);
            shader.SetBuffer(kernel, DepthSortScratchId, depthSortScratchBuffer);
            ComputeDispatch.GetDimensions(batchCount, out var groupsX, out var groupsY);
            shader.Dispatch(kernel, groupsX, groupsY, 1);
        }

        /// <summary>
        /// This is the shadow-cascade version of the sort. It is recorded into the command buffer,
        /// so it runs when that buffer executes, not at the time of the call. It also binds the
        /// visible stride, the cascade count and the shadow receiver map. It gets one work item per
        /// batch per cascade, so 10 batches and 4 cascades give 40 items.
        /// </summary>
        private void RecordDepthSortShadowCascades(CommandBuffer commandBuffer)
        {
            var batchCount = runtimeBatches.Count;
            if (batchCount == 0)
                return;
            // The sort is wrapped in a profiler sample whose begin and end names must match for
            // the GPU profiler to pair them.
            commandBuffer.BeginSample("PRITAZO Shadow Depth Sort");
            var shader = shaders.DepthSortShader;
            var kernel = shaders.DepthSortShadowCascadesKernel;
            commandBuffer.SetComputeIntParam(shader, BatchCountId, batchCount);
            commandBuffer.SetComputeIntParam(shader, VisibleStrideId, visibleStride);
            commandBuffer.SetComputeIntParam(shader, ShadowCascadeCountId, shadowCascadeCount);
            commandBuffer.SetComputeBufferParam(
                shader, kernel, InputInstancesId, gpuInstances.Buffer);
            commandBuffer.SetComputeBufferParam(shader, kernel, BatchDataId, batchDataBuffer);
            commandBuffer.SetComputeBufferParam(
                shader, kernel, IndirectArgumentsId, indirectArgumentsBuffer);
            commandBuffer.SetComputeBufferParam(
                shader, kernel, CullVisibleInstanceIndicesId, visibleInstanceIndicesBuffer);
            commandBuffer.SetComputeBufferParam(
                shader, kernel, DepthSortScratchId, depthSortScratchBuffer);
            shadowReceiverMap.Bind(commandBuffer, shader, kernel);
            ComputeDispatch.GetDimensions(batchCount * shadowCascadeCount,
                out var groupsX, out var groupsY);
            commandBuffer.DispatchCompute(shader, kernel, groupsX, groupsY, 1);
            commandBuffer.EndSample("PRITAZO Shadow Depth Sort");
        }

        /// <summary>
        /// Replaces a draw's bounds with a 0.01-sized cube placed along the camera forward axis at
        /// the distance of the nearest point of the real bounds. That distance is floored at
        /// minDistance. With the camera inside the bounds, SqrDistance is 0, so the cube sits at
        /// minDistance ahead of the camera. With the bounds 12 units away, it sits 12 units ahead.
        /// </summary>
        private static Bounds GetNearestPointSortBounds(
            Bounds bounds, Vector3 cameraPosition, Vector3 cameraForward, float minDistance)
        {
            var distance = Mathf.Max(
                Mathf.Sqrt(bounds.SqrDistance(cameraPosition)), minDistance);
            return new Bounds(cameraPosition + cameraForward * distance, Vector3.one * 0.01f);
        }

        /// <summary>
        /// Conditional("DEBUG") removes calls to this method from non-DEBUG builds, so the blocking
        /// GPU readback below never runs in release builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void ValidateVisibleRangesPeriodically()
        {
            if (Time.frameCount < nextVisibleRangeValidationFrame)
                return;
            nextVisibleRangeValidationFrame = Time.frameCount + DiagnosticsFrameInterval;
            var batchCount = runtimeBatches.Count;
            // Rows are capped at allocatedViewCapacity, so the readback never asks for more
            // argument entries than the buffer was created with.
            var validRows = Mathf.Min(viewRowCount, allocatedViewCapacity);
            if (indirectArgumentsBuffer == null || batchCount == 0 || validRows == 0)
                return;

            // GetData is a synchronous readback of every argument word for the valid rows and
            // batches, so it stalls until the GPU has finished writing them.
            var counts = new uint[validRows * batchCount * IndirectArgumentWordCount];
            indirectArgumentsBuffer.GetData(counts);
            var overflowCount = 0;
            var report = new System.Text.StringBuilder();
            for (var row = 0; row < validRows; row++)
            {
                for (var batchIndex = 0; batchIndex < batchCount; batchIndex++)
                {
                    // Word 1 of each IndirectDrawIndexedArgs entry is the instance count. Entries
                    // are laid out row by row, with batchCount entries per row.
                    var instanceCount = counts[
                        (row * batchCount + batchIndex) * IndirectArgumentWordCount + 1];
                    var runtimeBatch = runtimeBatches[batchIndex];
                    // A batch counts as overflowed only when the GPU wrote more visible instances
                    // than the range reserved for it in EnsureBatchLayout.
                    if (instanceCount <= runtimeBatch.VisibleCapacity)
                        continue;
                    overflowCount++;
                    // Overflows are still counted past 12, but only the first 12 get a detailed
                    // entry in the report.
                    if (overflowCount <= 12)
                    {
                        var meshName = runtimeBatch.Mesh ? runtimeBatch.Mesh.name : "null";
                        report.Append($" row{row}/batch{batchIndex} ({meshName}): ")
                            .Append($"count={instanceCount} capacity={runtimeBatch.VisibleCapacity} registered={runtimeBatch.RegisteredInstanceCount};");
                    }
                }
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private static void ValidateShadowBufferStrides()
        {
        }

        /// <summary>
        /// Once per DiagnosticsFrameInterval frames, this sums RegisteredInstanceCount over all
        /// batches. Like the other validators, calls to it are dropped outside DEBUG builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void ValidateBatchesPeriodically()
        {
            if (Time.frameCount < nextTopologyValidationFrame)
                return;
            nextTopologyValidationFrame = Time.frameCount + DiagnosticsFrameInterval;
            var total = 0;
            for (var batchIndex = 0; batchIndex < runtimeBatches.Count; batchIndex++)
            {
                var runtimeBatch = runtimeBatches[batchIndex];
                total += runtimeBatch.RegisteredInstanceCount;
            }
        }

        [System.Diagnostics.Conditional("DEBUG")]
        private static void ValidateShadowSubmission(Bounds bounds)
        {
        }
    }
}
