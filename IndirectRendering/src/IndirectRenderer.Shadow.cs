/*
 * Drives directional shadows. Each frame, Render builds the shadow volume and cascade count,
 * refreshes the receiver map and cascade spheres, and uploads cull parameters and dispatch group
 * counts. It then attaches one command buffer per cascade to the directional light and records
 * into it. Cascade 0's buffer carries the cascade sphere capture, the GPU shadow cull, the depth
 * sort and the multi-draw prepare for all cascades. Every buffer draws its own cascade row from
 * the CPU cull's row 1 key list. A recording is reused until the version, the culling mask or that
 * key list changes, and detaching also releases the local shadow buffers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using IndirectRendering.Burst;
using IndirectRendering.Extensions;

namespace IndirectRendering
{
    public sealed partial class IndirectRenderer
    {
        /// <summary>
        /// Sets the cascade count before building the volume, so ScheduleBatchCull and
        /// UploadShadowBuffers read both from the same frame.
        /// </summary>
        private void BuildShadowCullingPlanes(
            Camera camera, Light directionalLight)
        {
            // QualitySettings.shadowCascades is clamped to 1–4, so a setting of 0 still culls one
            // cascade.
            shadowCascadeCount = Mathf.Clamp(QualitySettings.shadowCascades, 1, MaxDirectionalCascades);
            // Build supplies the Planes, PlaneCount, EncodedPlanes and ShadowFar read later in the
            // frame.
            shadowVolume.Build(camera, directionalLight);
        }

        /// <summary>
        /// The sphere buffer is reset every frame before the capture rewrites it. A changed
        /// receiver map forces the directional recording to be redone.
        /// </summary>
        private void UpdateShadowReceiverResources(
            Camera camera, Light directionalLight, bool hasShadowWork)
        {
            if (!hasShadowWork)
                return;
            // The upload happens now, before the recorded capture in cascade 0's buffer runs
            // during the shadow pass.
            shadowCascadeSpheresBuffer.SetData(shadowCascadeSpheresReset);
            // ShadowFar comes from the Build just done in BuildShadowCullingPlanes. A true result
            // means the map changed.
            if (shadowReceiverMap.TryUpdate(camera, directionalLight, shadowVolume.ShadowFar))
                InvalidateDirectionalShadowRecording();
        }

        /// <summary>
        /// Reattaches only when the light or the cascade count changed. Each cascade buffer runs
        /// before its own cascade pass.
        /// </summary>
        private void UpdateShadowCommandBufferAttachments(
            Light directionalLight, bool hasShadowWork)
        {
            if (!hasShadowWork)
            {
                // Detaching also releases every local shadow buffer and its rows, not only the
                // cascade buffers.
                DetachShadowCommandBuffers();
                return;
            }

            // Same light and cascade count means the buffers are already attached. Whether to
            // re-record is decided later from the version.
            if (shadowCommandBufferLight == directionalLight &&
                attachedShadowCascadeCount == shadowCascadeCount)
                return;

            // This removes the buffers attached for the previous light and cascade count before
            // attaching the new set.
            DetachShadowCommandBuffers();
            for (var cascade = 0; cascade < shadowCascadeCount; cascade++)
            {
                // Buffers are created lazily, kept across detaches and named by cascade index.
                shadowCommandBuffers[cascade] ??= new CommandBuffer
                    { name = ShadowCascadeCommandBufferNames[cascade] };
                // shadowCascadeCount is clamped to MaxDirectionalCascades, so GetShadowMapPass
                // never receives an index it rejects.
                directionalLight.AddCommandBuffer(
                    LightEvent.BeforeShadowMapPass, shadowCommandBuffers[cascade],
                    GetShadowMapPass(cascade));
            }
            shadowCommandBufferLight = directionalLight;
            attachedShadowCascadeCount = shadowCascadeCount;
            // Freshly attached buffers must be recorded, so the version bump fails the check in
            // RecordShadowPreparationCommandBuffers.
            InvalidateDirectionalShadowRecording();
        }

        /// <summary>
        /// Re-records only when the version, culling mask or row 1 key list changed. Every cascade
        /// draws from the row 1 key list at its own row 1 + cascade.
        /// </summary>
        private void RecordShadowPreparationCommandBuffers()
        {
            // The scratch list is filled each frame. It is only kept when a recording happens.
            var batches = shadowBatchesScratch;
            CollectDrawKeys(DirectionalShadowCullRow, batches);
            if (recordedShadowVersion == directionalShadowRecordingVersion &&
                recordedShadowCullingMask == directionalCullingMask &&
                ListX.SequenceEquals(recordedShadowBatches, batches))
                return;

            (shadowBatchesScratch, recordedShadowBatches) = (recordedShadowBatches, batches);
            // After the swap, batches is the list now held as recordedShadowBatches, so the next
            // frame compares against exactly the keys recorded here.
            for (var cascade = 0; cascade < shadowCascadeCount; cascade++)
            {
                var commandBuffer = shadowCommandBuffers[cascade];
                // Clearing drops the previous recording, so every command is rebuilt against the
                // current buffers and offsets.
                commandBuffer.Clear();
                commandBuffer.BeginSample(ShadowCascadeCommandBufferNames[cascade]);
                // Cascade 0's buffer runs first, so it carries the capture, cull, depth sort and
                // multi-draw prepare for all cascades.
                if (cascade == 0)
                {
                    RecordShadowCascadeCapture(commandBuffer);
                    RecordShadowCull(commandBuffer);
                    if (multiDrawActive)
                        RecordCascadeMultiDrawPrepare(commandBuffer);
                }
                // Negative group keys in batches are drawn here. RecordCascadeDraws skips them.
                if (multiDrawActive)
                {
                    RecordMultiDraws(
                        commandBuffer, cascadeMultiDrawPasses[cascade],
                        DirectionalShadowCullRow + cascade, batches, Vector4.zero);
                }
                // The keys come from row 1, but each cascade draws its own row's argument entries,
                // which the GPU shadow cull filled per cascade.
                RecordCascadeDraws(
                    commandBuffer, DirectionalShadowCullRow + cascade, batches);
                commandBuffer.EndSample(ShadowCascadeCommandBufferNames[cascade]);
            }
            // Versions are stored only after every cascade is recorded.
            recordedShadowVersion = directionalShadowRecordingVersion;
            recordedShadowCullingMask = directionalCullingMask;
        }

        /// <summary>
        /// Clears rows 1 to the cascade count (entries from batchCount on), dispatches the shadow
        /// cull with group counts read from shadowDispatchArgumentsBuffer, then depth sorts each
        /// cascade.
        /// </summary>
        private void RecordShadowCull(CommandBuffer commandBuffer)
        {
            var batchCount = runtimeBatches.Count;
            // Entries from batchCount on are rows 1 up. Example: 40 batches and 3 cascades clear
            // entries 40 to 159 and leave row 0's camera entries alone.
            RecordClearInstanceCounts(commandBuffer, indirectArgumentsBuffer,
                batchCount, shadowCascadeCount * batchCount);
            commandBuffer.BeginSample("PRITAZO Shadow Cull All");
            var shader = shaders.FrustumCullShader;
            commandBuffer.SetComputeIntParam(shader, ShadowCascadeCountId, shadowCascadeCount);
            // Records the receiver map's work ahead of the cull dispatch, passing the cascade
            // count and the sphere buffer written by the capture.
            shadowReceiverMap.Record(
                commandBuffer, shader, shadowCascadeCount, shadowCascadeSpheresBuffer);
            var kernel = shaders.ShadowFrustumCullKernel;
            commandBuffer.SetComputeBufferParam(
                shader, kernel, InputInstancesId, gpuInstances.Buffer);
            commandBuffer.SetComputeBufferParam(
                shader, kernel, ShadowCullingPlanesId, shadowCullingPlanesBuffer);
            commandBuffer.SetComputeBufferParam(shader, kernel, BatchDataId, batchDataBuffer);
            commandBuffer.SetComputeBufferParam(
                shader, kernel, ShadowCullParametersId,
                shadowCullParametersBuffer);
            commandBuffer.SetComputeBufferParam(
                shader, kernel, CullVisibleInstanceIndicesId,
                visibleInstanceIndicesBuffer);
            commandBuffer.SetComputeBufferParam(
                shader, kernel, IndirectArgumentsId, indirectArgumentsBuffer);
            shadowReceiverMap.Bind(commandBuffer, shader, kernel);
            commandBuffer.SetComputeBufferParam(
                shader, kernel, ShadowCascadeSpheresId, shadowCascadeSpheresBuffer);
            // The group counts are read on the GPU from offset 0. UploadShadowBuffers rewrites
            // them on change, so a reused recording follows a new instance count without
            // re-recording.
            commandBuffer.DispatchCompute(shader, kernel, shadowDispatchArgumentsBuffer, 0);
            commandBuffer.EndSample("PRITAZO Shadow Cull All");
            // Recorded after the cull in the same buffer, so the sort runs on this frame's cascade
            // results.
            RecordDepthSortShadowCascades(commandBuffer);
        }

        /// <summary>
        /// A 3-vertex procedural draw writes the cascade spheres through random write register 1,
        /// which has to match the capture shader.
        /// </summary>
        private void RecordShadowCascadeCapture(CommandBuffer commandBuffer)
        {
            commandBuffer.BeginSample("PRITAZO Shadow Cascade Capture");
            // The target is register ShadowCascadeCaptureWriteTarget (1).
            commandBuffer.SetRandomWriteTarget(
                ShadowCascadeCaptureWriteTarget, shadowCascadeSpheresBuffer);
            // A procedural triangle with no mesh, using pass 0 of the capture material.
            commandBuffer.DrawProcedural(Matrix4x4.identity, shadowCascadeCaptureMaterial, 0,
                MeshTopology.Triangles, 3);
            // Unbinding stops later draws in the cascade pass from keeping the sphere buffer bound
            // as a write target.
            commandBuffer.ClearRandomWriteTargets();
            commandBuffer.EndSample("PRITAZO Shadow Cascade Capture");
        }

        private void RecordCascadeDraws(
            CommandBuffer commandBuffer, int viewIndex, List<int> batches)
        {
            foreach (var batchIndex in batches)
            {
                // Negative keys are multi-draw groups, drawn by RecordMultiDraws.
                if (batchIndex < 0)
                    continue;
                var runtimeBatch = runtimeBatches[batchIndex];
                // Example byte offset: row 2, 40 batches, batch 5 → (80 + 5) * 20 = 1700.
                commandBuffer.DrawMeshInstancedIndirect(
                    runtimeBatch.Mesh, runtimeBatch.SubMeshIndex,
                    runtimeBatch.ShadowRenderParams.material,
                    runtimeBatch.ShadowCasterPass, indirectArgumentsBuffer,
                    (viewIndex * runtimeBatches.Count + batchIndex) *
                        Marshal.SizeOf<GraphicsBuffer.IndirectDrawIndexedArgs>(),
                    GetViewMaterialProperties(runtimeBatch, viewIndex));
            }
        }

        /// <summary>
        /// Submits a zero-instance shadow draw with the directional row's bounds, but only when
        /// that row culled something.
        /// </summary>
        private void SubmitDirectionalShadowPlaceholder(Camera camera)
        {
            // GetRowBounds gives BatchIndex -1 when the row culled nothing or the last cull did
            // not cover it.
            var bounds = GetRowBounds(DirectionalShadowCullRow);
            if (bounds.BatchIndex >= 0)          
                SubmitEmptyShadowDraw(camera, runtimeBatches[bounds.BatchIndex], bounds.Bounds);
        }

        private void SubmitEmptyShadowDraw(Camera camera, RuntimeBatch runtimeBatch, Bounds bounds)
        {
            // RenderParams is a struct, so these edits change a local copy and leave the batch's
            // stored params untouched.
            var renderParams = runtimeBatch.ShadowRenderParams;
            renderParams.camera = camera;
            // The draw uses row 0's property block.
            renderParams.matProps = GetViewMaterialProperties(runtimeBatch, 0);
            renderParams.worldBounds = bounds;
            // The arguments buffer has one all-zero entry, so the single command draws no
            // instances.
            Graphics.RenderMeshIndirect(in renderParams, runtimeBatch.Mesh,
                GetEmptyShadowArgumentsBuffer(), 1);
        }

        /// <summary>
        /// Created once and kept until DisposeGpuResources. The 18 plane slots bound the shadow
        /// volume's plane count.
        /// </summary>
        private void EnsureShadowFixedBuffers()
        {
            // shadowCullParametersBuffer acts as the marker for the whole set. DisposeGpuResources
            // nulls it, so the next call rebuilds everything.
            if (shadowCullParametersBuffer != null)
                return;

            shadowCullParametersBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                1, Marshal.SizeOf<ShadowCullParameters>());
            // One float4 per plane, with MaxPlanes slots.
            shadowCullingPlanesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                DirectionalShadowVolume.MaxPlanes, 4 * sizeof(float));
            // Three uints hold the x, y and z group counts for the indirect dispatch.
            shadowDispatchArgumentsBuffer = new GraphicsBuffer(
                GraphicsBuffer.Target.IndirectArguments, 3, sizeof(uint));
            // Forces the dispatch arguments to be uploaded into the new buffer.
            shadowDispatchArguments[0] = 0;
            shadowReceiverMap.EnsureBuffers();
            shadowCascadeSpheresBuffer = new GraphicsBuffer(
                GraphicsBuffer.Target.Structured, ShadowCascadeSphereCaptureCount,
                Marshal.SizeOf<Vector4>());
            // HideAndDontSave keeps the material out of the hierarchy and unsaved.
            // DisposeGpuResources destroys it.
            shadowCascadeCaptureMaterial = new Material(shaders.ShadowCascadeCaptureShader)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The new buffers are not referenced by any recording yet, so the directional buffers
            // must be re-recorded.
            InvalidateDirectionalShadowRecording();
        }

        private void UploadShadowBuffers(int instanceCount)
        {
            // checked casts throw on negative or oversized counts.
            shadowCullParameters[0] = new ShadowCullParameters
            {
                InstanceCount = checked((uint)instanceCount),
                BatchCount = checked((uint)runtimeBatches.Count),
                VisibleStride = checked((uint)visibleStride),
                PlaneCount = checked((uint)shadowVolume.PlaneCount),
                LodParameters = cameraLodParameters,
                CullingMask = (uint)directionalCullingMask
            };
            // Group counts come from the instance count and group size, spread over x and y by
            // GetDimensions.
            ComputeDispatch.GetDimensions(
                ComputeDispatch.GetThreadGroupCount(
                    instanceCount, shaders.ShadowFrustumCullGroupSize),
                out var groupsX, out var groupsY);
            // Dispatch group counts are uploaded only when they change.
            if (shadowDispatchArguments[0] != groupsX ||
                shadowDispatchArguments[1] != groupsY)
            {
                // These casts are also checked.
                shadowDispatchArguments[0] = checked((uint)groupsX);
                shadowDispatchArguments[1] = checked((uint)groupsY);
                shadowDispatchArgumentsBuffer.SetData(shadowDispatchArguments);
            }
            // Parameters are uploaded every frame, while the dispatch counts above are uploaded
            // only on change.
            shadowCullParametersBuffer.SetData(shadowCullParameters);
            // Only the first PlaneCount of the MaxPlanes slots are written.
            shadowCullingPlanesBuffer.SetData(shadowVolume.EncodedPlanes, 0, 0,
                shadowVolume.PlaneCount);
        }

        /// <summary>
        /// Indexes above 3 throw; callers clamp to MaxDirectionalCascades.
        /// </summary>
        private static ShadowMapPass GetShadowMapPass(int cascadeIndex)
        {
            // Maps a cascade index to its shadow map pass, so each buffer runs before its own
            // cascade.
            return cascadeIndex switch
            {
                0 => ShadowMapPass.DirectionalCascade0,
                1 => ShadowMapPass.DirectionalCascade1,
                2 => ShadowMapPass.DirectionalCascade2,
                3 => ShadowMapPass.DirectionalCascade3,
                _ => throw new ArgumentOutOfRangeException(nameof(cascadeIndex)),
            };
        }

        /// <summary>
        /// Also releases local shadow buffers and their rows. The directional recording is redone
        /// on the next attach.
        /// </summary>
        private void DetachShadowCommandBuffers()
        {
            // A destroyed or missing light fails this test and has nothing to remove.
            if (shadowCommandBufferLight)
            {
                // The loop uses attachedShadowCascadeCount, so it removes exactly the buffers
                // attached even after shadowCascadeCount has changed.
                for (var cascade = 0; cascade < attachedShadowCascadeCount; cascade++)
                {
                    shadowCommandBufferLight.RemoveCommandBuffer(
                        LightEvent.BeforeShadowMapPass, shadowCommandBuffers[cascade]);
                }
            }

            // Local shadow buffers come off their lights and return their rows to the free pool.
            ReleaseLocalShadowBuffers();
            shadowCommandBufferLight = null;
            attachedShadowCascadeCount = 0;
            // Whatever is attached next must be re-recorded.
            InvalidateDirectionalShadowRecording();
        }

        private void DisposeShadowCommandBuffers()
        {
            // Detaching comes before release, so no light keeps a released buffer.
            DetachShadowCommandBuffers();
            // All four slots are checked, whatever cascade count was last attached.
            for (var cascade = 0; cascade < MaxDirectionalCascades; cascade++)
            {
                shadowCommandBuffers[cascade]?.Release();
                shadowCommandBuffers[cascade] = null;
            }
            DisposeLocalShadowBuffers();
            // RenderViewWithShader creates this buffer lazily, so it may still be null.
            replacementCommandBuffer?.Release();
            replacementCommandBuffer = null;
        }
    }
}
