/*
 * Runs the native multi-draw path for shadow casters. TryPrepareMultiDrawCasters decides each
 * frame whether the path can be used, SetMultiDrawActive switches modes, and
 * EnsureMultiDrawBuffers sizes the argument and count buffers to the current view capacity. The
 * prepare kernel turns the per-batch indirect arguments into grouped multi-draw arguments and
 * per-group counts. Local shadow rows run it at once through Dispatch, while cascades record it
 * into cascade 0's command buffer. RecordMultiDraws then records one counted draw per group found
 * in a view's sorted key list. UpdateMultiDrawMaxCounts caps each group's draw count using the CPU
 * cull's per-group counts, so EnsureMultiDrawBuffers has to run before any prepare or record that
 * binds its buffers.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using IndirectRendering.Burst;
using IndirectRendering.Collections;
using IndirectRendering.Extensions;

namespace IndirectRendering
{
    public sealed partial class IndirectRenderer
    {
        /// <summary>
        /// Multi-draw state for one face or cascade; PreviousCountByGroup holds last frame's
        /// per-group counts.
        /// </summary>
        private sealed class MultiDrawPass
        {
            /// <summary>
            /// Per-group counted-draw parameters: WriteCounted fills a group's slot, and
            /// SetMaxDrawCount caps how many draws that slot may issue.
            /// </summary>
            internal readonly MultiDraw.ParamsBlock Params = new MultiDraw.ParamsBlock();
            internal readonly MaterialPropertyBlock Properties = new MaterialPropertyBlock();
            /// <summary>
            /// The empty array matches no nonzero group count, so the first
            /// UpdateMultiDrawMaxCounts on this pass seeds it from the full group sizes.
            /// </summary>
            internal int[] PreviousCountByGroup = Array.Empty<int>();
        }

        /// <summary>
        /// One pass per index, each with its own parameter block and property block, so recordings
        /// of different cascades or faces never share state.
        /// </summary>
        private static MultiDrawPass[] CreateMultiDrawPasses(int count)
        {
            var passes = new MultiDrawPass[count];
            for (var index = 0; index < count; index++)
                passes[index] = new MultiDrawPass();
            return passes;
        }

        /// <summary>
        /// Recorded shadow buffers differ between the two paths, so switching redoes them.
        /// </summary>
        private void SetMultiDrawActive(bool active)
        {
            // Returning early keeps the recording versions untouched while the mode stays the
            // same, so recordings are not redone every frame.
            if (multiDrawActive == active)
                return;
            multiDrawActive = active;
            InvalidateShadowRecordings();
        }
        /// <summary>
        /// Multi-draw needs platform support, a caster resolver, and a visible stride within
        /// MultiDraw.MaxInstanceCount. An oversized stride is logged once and shadows then draw per
        /// batch.
        /// </summary>
        private bool TryPrepareMultiDrawCasters()
        {
            // Without platform support or a resolver this returns false, and Render passes false
            // on to SetMultiDrawActive, so shadows draw per batch.
            if (!MultiDraw.Supported || !multiDrawCasters.HasResolver)
                return false;
            // A non-negative result is a batch whose caster state changed. Lowering the dirty
            // start makes UploadBatchCullFlags refresh that batch and every later one before the
            // next cull.
            var changedBatch = multiDrawCasters.Scan(runtimeBatches);
            if (changedBatch >= 0)
                MarkBatchCullFlagsDirty(changedBatch);
            // A true result bumps both the directional and the local recording versions, so
            // recordings are rebuilt against the newly uploaded caster data.
            if (multiDrawCasters.TryUpload())
                InvalidateShadowRecordings();
            var casterCount = multiDrawCasters.BatchCount;
            // With no caster batches the result is false and no warning is logged, because the
            // second test also needs a nonzero caster count.
            var representable =
                casterCount != 0 && visibleStride <= MultiDraw.MaxInstanceCount;
            if (!representable && casterCount != 0 && !multiDrawOverflowLogged)
            {
                // The flag is set before logging, so every later frame with an oversized stride
                // falls back to per-batch drawing without a message.
                multiDrawOverflowLogged = true;
                Debug.LogWarning(
                    $"IndirectRendering: {visibleStride} visible instances per view exceed native multi-draw's " +
                    $"{MultiDraw.MaxInstanceCount}; shadows draw each batch instead.");
            }
            return representable;
        }

        /// <summary>
        /// Arguments hold one 5-word entry per caster batch per view row; counts hold one uint per
        /// group per view row. Rebuilding detaches local shadow buffers, because their recordings
        /// reference the old buffers.
        /// </summary>
        private void EnsureMultiDrawBuffers()
        {
            // Nothing is allocated while inactive. Buffers from an earlier active period stay
            // until ReleaseMultiDrawBuffers runs.
            if (!multiDrawActive)
                return;
            // The cache key is the identity of the caster batch buffer plus the view capacity. A
            // new batch buffer object or a different allocatedViewCapacity forces a rebuild.
            if (multiDrawBuffersCasterBatches == multiDrawCasters.BatchBuffer &&
                multiDrawBuffersViewCapacity == allocatedViewCapacity)
                return;
            ReleaseMultiDrawBuffers();
            multiDrawBuffersCasterBatches = multiDrawCasters.BatchBuffer;
            multiDrawBuffersViewCapacity = allocatedViewCapacity;
            var groupCount = multiDrawCasters.Groups.Count;
            // Example: 21 view rows and 8 caster batches give 21 * 8 * 5 = 840 argument words.
            // With 3 groups the counts buffer below holds 21 * 3 = 63 uints.
            multiDrawArgumentsBuffer = new GraphicsBuffer(
                GraphicsBuffer.Target.IndirectArguments | GraphicsBuffer.Target.Structured,
                allocatedViewCapacity * multiDrawCasters.BatchCount *
                    IndirectArgumentWordCount, sizeof(uint));
            multiDrawCountsBuffer = new GraphicsBuffer(
                GraphicsBuffer.Target.IndirectArguments | GraphicsBuffer.Target.Structured,
                allocatedViewCapacity * groupCount, sizeof(uint));
            // Slot 0 holds the arguments buffer and slot 1 the counts buffer, and
            // RecordMultiDrawBarriers reads the same two slots.
            multiDrawPrepareParams.EnsureCapacity(2);
            multiDrawPrepareParams.WritePrepare(0, multiDrawArgumentsBuffer);
            multiDrawPrepareParams.WritePrepare(1, multiDrawCountsBuffer);
            // Detaching clears each local buffer and sets its RecordedVersion to -1. The version
            // bump below does the same for the directional recording.
            foreach (var buffer in localShadowBuffers)
                DetachLocalShadowBuffer(buffer);
            InvalidateShadowRecordings();
        }

        /// <summary>
        /// One thread group per local shadow row, starting at row 5, issued immediately ahead of
        /// the local shadow command buffers.
        /// </summary>
        private void PrepareLocalMultiDraws()
        {
            // End 0 means no local shadow rows are allocated, so no row needs preparing.
            if (!multiDrawActive || localShadowRows.End == 0)
                return;

            var shader = shaders.FrustumCullShader;
            var kernel = shaders.PrepareMultiDrawArgumentsKernel;
            shader.SetBuffer(kernel, MultiDrawBatchesId,
                multiDrawCasters.BatchBuffer);
            shader.SetBuffer(kernel, MultiDrawArgumentsId, multiDrawArgumentsBuffer);
            shader.SetBuffer(kernel, MultiDrawCountsId, multiDrawCountsBuffer);
            shader.SetBuffer(kernel, IndirectArgumentsId,
                indirectArgumentsBuffer);
            shader.SetBuffer(kernel, BatchDataId, batchDataBuffer);
            shader.SetInt(MultiDrawBatchCountId,
                multiDrawCasters.BatchCount);
            shader.SetInt(MultiDrawGroupCountId,
                multiDrawCasters.Groups.Count);
            // The first row is FixedViewCount and one group runs per row. With End 7 that is 7
            // groups preparing rows 5 to 11.
            shader.SetInt(MultiDrawFirstViewId, FixedViewCount);
            shader.SetInt(BatchCountId, runtimeBatches.Count);
            // Unlike the cascade version, this is dispatched now. In Render it follows the view
            // cull and camera depth sort and comes before the local shadow command buffers
            // execute.
            shader.Dispatch(kernel, localShadowRows.End, 1, 1);
        }

        /// <summary>
        /// Cascade version: first row 1, one thread group per cascade, followed by barriers on both
        /// buffers.
        /// </summary>
        private void RecordCascadeMultiDrawPrepare(CommandBuffer commandBuffer)
        {
            var shader = shaders.FrustumCullShader;
            var kernel = shaders.PrepareMultiDrawArgumentsKernel;
            commandBuffer.BeginSample("PRITAZO Prepare Multi-Draw Arguments");
            commandBuffer.SetComputeBufferParam(shader, kernel, MultiDrawBatchesId,
                multiDrawCasters.BatchBuffer);
            commandBuffer.SetComputeBufferParam(shader, kernel, MultiDrawArgumentsId,
                multiDrawArgumentsBuffer);
            commandBuffer.SetComputeBufferParam(shader, kernel, MultiDrawCountsId,
                multiDrawCountsBuffer);
            commandBuffer.SetComputeBufferParam(shader, kernel, IndirectArgumentsId,
                indirectArgumentsBuffer);
            commandBuffer.SetComputeBufferParam(shader, kernel, BatchDataId, batchDataBuffer);
            commandBuffer.SetComputeIntParam(shader, MultiDrawBatchCountId,
                multiDrawCasters.BatchCount);
            commandBuffer.SetComputeIntParam(shader, MultiDrawGroupCountId,
                multiDrawCasters.Groups.Count);
            // Cascade rows start at DirectionalShadowCullRow, so 3 cascades prepare rows 1, 2 and
            // 3.
            commandBuffer.SetComputeIntParam(shader, MultiDrawFirstViewId, DirectionalShadowCullRow);
            commandBuffer.SetComputeIntParam(shader, BatchCountId, runtimeBatches.Count);
            // This is recorded in cascade 0's buffer after RecordShadowCull, so it runs after the
            // shadow cull and depth sort have written the cascade argument entries.
            commandBuffer.DispatchCompute(shader, kernel, shadowCascadeCount, 1, 1);
            RecordMultiDrawBarriers(commandBuffer);
            commandBuffer.EndSample("PRITAZO Prepare Multi-Draw Arguments");
        }

        private void RecordMultiDrawBarriers(CommandBuffer commandBuffer)
        {
            // The order follows the slots written in EnsureMultiDrawBuffers: 0 is the arguments
            // buffer, 1 the counts buffer.
            MultiDraw.RecordPrepare(commandBuffer, multiDrawPrepareParams.ParamsAt(0));
            MultiDraw.RecordPrepare(commandBuffer, multiDrawPrepareParams.ParamsAt(1));
        }

        /// <summary>
        /// One counted multi-draw per group present in drawKeys, looked up as ~group, so the list
        /// must be sorted. Arguments start at row * caster batch count + the group's first batch.
        /// The count is at byte (row * group count + group) * 4.
        /// </summary>
        private void RecordMultiDraws(
            CommandBuffer commandBuffer, MultiDrawPass pass, int viewIndex,
            List<int> drawKeys, Vector4 lightOrigin)
        {
            var groups = multiDrawCasters.Groups;
            var buffer = multiDrawCasters.GeometryBuffer;
            var properties = pass.Properties;
            // The pass's block has no binding version like BoundProperties, so the buffers are set
            // again on every recording.
            BindMultiDrawProperties(properties);
            // Visible indices for this row start at row * stride: cascade row 2 with a stride of
            // 512 starts at 1024.
            properties.SetInteger(VisibleViewBaseId, viewIndex * visibleStride);
            properties.SetVector(ShadowLightOriginId, lightOrigin);
            // At least one slot is reserved, so an empty group list still yields a usable block.
            pass.Params.EnsureCapacity(Mathf.Max(1, groups.Count));
            // Entry index of the row's first caster batch in the arguments buffer. Each row holds
            // one entry per caster batch.
            var argumentRow = viewIndex * multiDrawCasters.BatchCount;
            // DrawOrder sets the submission order. Groups with no key in drawKeys are skipped.
            foreach (var group in multiDrawCasters.DrawOrder)
            {
                // Groups are keyed as ~group, the same negative key used by the cull output and
                // NoteLocalShadowCasterChange: group 0 is looked up as -1.
                if (drawKeys.BinarySearch(~group) < 0)
                    continue;
                var groupData = groups[group];
                // Example count offset: row 6 with 3 groups, group 2 → (6 * 3 + 2) * 4 = 80 bytes.
                var paramsPointer = pass.Params.WriteCounted(
                    group, multiDrawArgumentsBuffer, argumentRow + groupData.FirstBatch,
                    groupData.Batches.Count, buffer.IndexBuffer, multiDrawCountsBuffer,
                    (viewIndex * groups.Count + group) * sizeof(uint));
                MultiDraw.Record(
                    commandBuffer, paramsPointer, buffer.IndexBuffer, groupData.Material,
                    0, properties);
            }
        }

        private void UpdateCascadeMultiDrawCounts()
        {
            // The shared scratch is filled by FillRowGroupCounts before any read.
            var counts = GetMultiDrawCountScratch();
            // The CPU cull produces one directional row, so every cascade is capped from row 1's
            // counts.
            FillRowGroupCounts(DirectionalShadowCullRow, counts);
            // shadowCascadeCount is at most MaxDirectionalCascades, the length of
            // cascadeMultiDrawPasses.
            for (var cascade = 0; cascade < shadowCascadeCount; cascade++)
                UpdateMultiDrawMaxCounts(cascadeMultiDrawPasses[cascade], counts);
        }

        private void UpdateLocalMultiDrawCounts(LocalShadowBuffer buffer)
        {
            var counts = GetMultiDrawCountScratch();
            for (var face = 0; face < buffer.ViewCount; face++)
            {
                // Each face has its own row and pass, so the scratch is refilled before every
                // face.
                FillRowGroupCounts(buffer.FirstRow + face, counts);
                UpdateMultiDrawMaxCounts(buffer.Views[face].MultiDraw, counts);
            }
        }

        /// <summary>
        /// The max draw count is the larger of this frame's and last frame's count, never above the
        /// group size: previous 3, current 1, group of 5 → 3. A new or resized pass starts from the
        /// full group sizes.
        /// </summary>
        private void UpdateMultiDrawMaxCounts(
            MultiDrawPass pass, int[] countByGroup)
        {
            var groups = multiDrawCasters.Groups;
            // A length mismatch means a new pass, a released pass or a changed group count.
            if (pass.PreviousCountByGroup.Length != groups.Count)
            {
                pass.PreviousCountByGroup = new int[groups.Count];
                for (var group = 0; group < groups.Count; group++)
                    pass.PreviousCountByGroup[group] = groups[group].Batches.Count;
            }

            for (var group = 0; group < groups.Count; group++)
            {
                // The scratch has one entry per group, since GetMultiDrawCountScratch sizes it to
                // the group count.
                var count = countByGroup[group];
                var retainedCount = Mathf.Min(
                    groups[group].Batches.Count,
                    Mathf.Max(count, pass.PreviousCountByGroup[group]));
                // The raw count is stored, not the retained one, so a drop lasts at most one extra
                // frame: previous 3, current 1 gives 3; next frame at 1 gives 1.
                pass.PreviousCountByGroup[group] = count;
                pass.Params.SetMaxDrawCount(group, retainedCount);
            }
        }

        /// <summary>
        /// Shared scratch, reallocated only when the group count changes.
        /// </summary>
        private int[] GetMultiDrawCountScratch()
        {
            var count = multiDrawCasters.Groups.Count;
            // Shared by the cascade and local updates. Each caller overwrites it before use, so no
            // contents carry over.
            if (multiDrawCountByGroupScratch.Length != count)
                multiDrawCountByGroupScratch = new int[count];
            return multiDrawCountByGroupScratch;
        }

        private void BindMultiDrawProperties(MaterialPropertyBlock properties)
        {
            var geometry = multiDrawCasters.GeometryBuffer;
            properties.SetBuffer(CasterVerticesId, geometry.VertexBuffer);
            properties.SetBuffer(CasterTexcoordsId, geometry.TexcoordBuffer);
            properties.SetBuffer(
                CasterBatchParametersId, multiDrawCasters.BatchParameterBuffer);
            // These are the same instance, override and visible index buffers that
            // BindInstanceBuffers puts on per-batch blocks.
            properties.SetBuffer(InstanceDataId, gpuInstances.Buffer);
            properties.SetBuffer(InstanceOverridesId, overrideStore.Buffer);
            properties.SetBuffer(VisibleInstanceIndicesId, visibleInstanceIndicesBuffer);
        }

        private static void ReleaseMultiDrawPass(MultiDrawPass pass)
        {
            // Clearing the previous counts makes a reused pass reseed from full group sizes.
            pass.Params.Dispose();
            pass.PreviousCountByGroup = Array.Empty<int>();
        }

        private void ReleaseMultiDrawBuffers()
        {
            // Nulling the cached caster buffer and zeroing the capacity make the next
            // EnsureMultiDrawBuffers rebuild both buffers.
            GraphicsBufferX.Release(ref multiDrawArgumentsBuffer);
            GraphicsBufferX.Release(ref multiDrawCountsBuffer);
            multiDrawBuffersCasterBatches = null;
            multiDrawBuffersViewCapacity = 0;
        }

        private void ReleaseMultiDrawShadows()
        {
            multiDrawCasters.Release();
            ReleaseMultiDrawBuffers();
            multiDrawPrepareParams.Dispose();
            // Only cascade passes are released here. Local shadow views release their passes in
            // DisposeLocalShadowBuffers.
            foreach (var pass in cascadeMultiDrawPasses)
                ReleaseMultiDrawPass(pass);
        }
    }
}
