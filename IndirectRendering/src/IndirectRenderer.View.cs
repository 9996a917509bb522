/*
 * Public entry points for extra views. QueueView defers a render callback to the next Render or
 * SkipFrame. CullViewsNow culls an explicit list of views at once and returns the row of the
 * first. SubmitViewDraws and RenderViewWithShader issue a culled row's batch draws through
 * Graphics or a command buffer. Each draw binds the per-batch, per-row property block from
 * GetViewMaterialProperties.
 */
using System;
using System.Runtime.InteropServices;
using IndirectRendering.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace IndirectRendering
{
    public sealed partial class IndirectRenderer
    {
        /// <summary>
        /// While disabled, the callback runs immediately with −1 instead of waiting for a frame.
        /// </summary>
        public void QueueView(in IndirectView view, Action<int> render)
        {
            if (!Enabled)
            {
                render(-1);
                return;
            }

            queuedViews.Add(new QueuedView { View = view, Render = render });
        }

        /// <summary>
        /// Returns −1 when disabled, given no views, when Render already ran this frame, or when no
        /// instance is live. Otherwise the requested views take rows FixedViewCount onward and the
        /// return is FixedViewCount. Three views use rows 5, 6 and 7, and the call returns 5. The
        /// batch cull job is completed before returning, so draws can be read right away.
        /// </summary>
        public int CullViewsNow(ReadOnlySpan<IndirectView> requestedViews)
        {
            if (!Enabled || requestedViews.Length == 0 ||
                lastRenderedFrame == Time.frameCount)
                return -1;

            // Shadow command buffers are detached because the rows they draw from are about to be
            // overwritten.
            DetachShadowCommandBuffers();
            ApplyMovedInstances();
            UploadInstanceChanges();
            views.Clear();
            viewRows.Clear();
            foreach (ref readonly var view in requestedViews)
            {
                viewRows.Add(FixedViewCount + views.Count);
                views.Add(view);
            }
            viewRowCount = FixedViewCount + views.Count;
            CalculateViewFrustumPlanes();
            EnsureViewCapacity();
            EnsureBatchLayout();
            // The high-water mark covers every slot ever used, including freed gaps, because the
            // GPU kernel walks slot indices.
            var instanceCount = instanceSlots.LiveCount != 0 ?
                instanceSlots.HighWaterMark : 0;
            if (instanceCount != 0)
            {
                ScheduleBatchCull(viewsOnly: true);
                CompleteBatchCull();
                DispatchViewCull(default, instanceCount, viewsOnly: true);
            }
            return instanceCount == 0 ? -1 : FixedViewCount;
        }

        /// <summary>
        /// Returns the number of draws submitted for the row, or 0 for −1. Row 0 is never in
        /// viewRows, so the camera row uses camera render params. The argument index is row ×
        /// batchCount + batch, counted in entries rather than bytes.
        /// </summary>
        public int SubmitViewDraws(int viewIndex, Camera camera)
        {
            if (viewIndex < 0)
                return 0;
            var viewSlot = viewRows.IndexOf(viewIndex);
            var shadowCastersOnly = viewSlot >= 0 && views[viewSlot].ShadowCastersOnly;
            var count = CopyViewDraws(viewIndex, ref viewDrawsScratch);
            var draws = viewDrawsScratch;
            var argumentOffset = viewIndex * runtimeBatches.Count;
            var cameraTransform = camera.transform;
            var cameraPosition = cameraTransform.position;
            var cameraForward = cameraTransform.forward;
            // The sort cube for the camera row stays at least 0.1 past the near clip plane.
            var nearPlaneDistance = camera.nearClipPlane + 0.1f;
            var submitted = 0;
            for (var drawIndex = 0; drawIndex < count; drawIndex++)
            {
                var batchIndex = draws[drawIndex].BatchIndex;
                var runtimeBatch = runtimeBatches[batchIndex];
                var renderParams = shadowCastersOnly ?
                    runtimeBatch.ShadowRenderParams : runtimeBatch.CameraRenderParams;
                // Only the camera row swaps in nearest-point bounds. Other rows use the bounds
                // produced by the batch cull.
                renderParams.worldBounds = viewIndex == 0 ? GetNearestPointSortBounds(
                    draws[drawIndex].Bounds, cameraPosition, cameraForward,
                    nearPlaneDistance) : draws[drawIndex].Bounds;
                renderParams.camera = camera;
                renderParams.matProps = GetViewMaterialProperties(runtimeBatch, viewIndex);
                Graphics.RenderMeshIndirect(
                    in renderParams, runtimeBatch.Mesh, indirectArgumentsBuffer, 1,
                    argumentOffset + batchIndex);
                submitted++;
            }
            return submitted;
        }

        /// <summary>
        /// Draws a culled row with a replacement shader into the camera's target texture, or into
        /// the camera target when it has none, and executes the buffer at once. The command buffer
        /// is created once and cleared on each use.
        /// </summary>
        public void RenderViewWithShader(int viewIndex, Camera camera, Shader shader)
        {
            if (viewIndex < 0)
                return;
            replacementCommandBuffer ??= new CommandBuffer { name = "Indirect Replacement Shader View" };
            var commandBuffer = replacementCommandBuffer;
            commandBuffer.Clear();
            commandBuffer.SetRenderTarget(camera.targetTexture ?
                (RenderTargetIdentifier)camera.targetTexture :
                BuiltinRenderTextureType.CameraTarget);
            commandBuffer.SetViewProjectionMatrices(
                camera.worldToCameraMatrix, camera.projectionMatrix);
            commandBuffer.SetGlobalVector(ViewPositionId, (Vector4)camera.transform.position);
            RecordViewDraws(viewIndex, commandBuffer, shader, camera.cullingMask);
            Graphics.ExecuteCommandBuffer(commandBuffer);
        }

        private void RecordViewDraws(
            int viewIndex, CommandBuffer commandBuffer, Shader shader,
            int cullingMask)
        {
            var count = CopyViewDraws(viewIndex, ref viewDrawsScratch);
            var draws = viewDrawsScratch;
            for (var drawIndex = 0; drawIndex < count; drawIndex++)
            {
                var batchIndex = draws[drawIndex].BatchIndex;
                var runtimeBatch = runtimeBatches[batchIndex];
                var renderParams = runtimeBatch.CameraRenderParams;
                // Batches on layers the camera excludes are skipped.
                if ((cullingMask & (1 << renderParams.layer)) == 0)
                    continue;

                // Pass 0 of the replacement material is drawn, whatever pass the original material
                // would have used.
                commandBuffer.DrawMeshInstancedIndirect(
                    runtimeBatch.Mesh, runtimeBatch.SubMeshIndex,
                    replacementMaterials.Get(renderParams.material, shader), 0,
                    indirectArgumentsBuffer,
                    (viewIndex * runtimeBatches.Count + batchIndex) *
                        Marshal.SizeOf<GraphicsBuffer.IndirectDrawIndexedArgs>(),
                    GetViewMaterialProperties(runtimeBatch, viewIndex));
            }
        }

        /// <summary>
        /// Each batch keeps one property block per row, and the list is grown up to the row on
        /// demand. The block is rebound only when materialBindingsVersion has changed. It gets the
        /// batch index and a row base of row × visibleStride, so row 6 with a stride of 4096 reads
        /// from 24576.
        /// </summary>
        private MaterialPropertyBlock GetViewMaterialProperties(
            RuntimeBatch runtimeBatch, int viewIndex)
        {
            var properties = runtimeBatch.ViewProperties;
            while (properties.Count <= viewIndex)
                properties.Add(new BoundProperties());
            return BindInstanceBuffers(
                properties[viewIndex], visibleOffsetsBuffer, runtimeBatch.Index,
                viewIndex * visibleStride);
        }
    }
}
