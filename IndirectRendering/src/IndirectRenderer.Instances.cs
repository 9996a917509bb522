/*
 * Handles each instance's life from registration to removal. The generational slot index from
 * instanceSlots is the shared key into transformTracker, gpuInstances and the batch cell grid.
 * Register packs the matrices, tracks the slot for movement, uploads its data and adds its bounds
 * to the batch. Unregister clears the caller's handle and undoes each of those steps.
 * ApplyMovedInstances drains the tracker's moved list into the cell grid, the batch bounds and the
 * GPU buffer.
 */
using System;
using IndirectRendering.Burst;
using IndirectRendering.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace IndirectRendering
{
    public sealed partial class IndirectRenderer
    {
        /// <summary>
        /// Returns GenerationalHandle.Invalid when registrations are closed, and throws when
        /// componentId is 0. A batchId beyond the known runtime batches triggers SyncRuntimeBatches
        /// through GetRuntimeBatch.
        /// </summary>
        public GenerationalHandle Register(
            int batchId, int componentId, Matrix4x4 objectToWorld, Vector4 lodRange,
            int overrideIndex)
        {
            if (!AcceptsRegistrations)
                return GenerationalHandle.Invalid;
            if (componentId == 0)
                throw new ArgumentException(
                    "An instance needs a component id.", nameof(componentId));

            var runtimeBatch = GetRuntimeBatch(batchId);
            var data = PackInstance(runtimeBatch, objectToWorld, lodRange, overrideIndex);
            var handle = instanceSlots.Allocate();
            var instanceIndex = instanceSlots.GetSlotIndex(handle);
            // LocalLodReference is the xyz of lodRange mapped into object space by the inverse
            // matrix. Position is what RemoveFromBatch later uses to find the instance's cell.
            transformTracker.Track(instanceIndex, new InstanceSlot
            {
                ComponentId = componentId,
                BatchIndex = runtimeBatch.Index,
                OverrideIndex = overrideIndex,
                LodDistances = lodRange.w,
                LocalLodReference = data.WorldToObject.MultiplyPoint3x4((Vector3)lodRange),
                Position = objectToWorld.GetPosition(),
            });
            gpuInstances.Write(instanceIndex, data);
            // This adds the instance to the batch's cell grid and world bounds. It may mark the
            // layout dirty when the batch outgrows its visible capacity.
            AddToBatch(runtimeBatch, objectToWorld, lodRange);
            return handle;
        }

        /// <summary>
        /// Does nothing when registrations are closed, when the handle is stale, or when the
        /// override is unchanged. Otherwise it keeps the tracker and the GPU copy in step.
        /// </summary>
        public void SetInstanceOverride(GenerationalHandle instanceHandle, int overrideIndex)
        {
            if (!AcceptsRegistrations || !instanceSlots.Contains(instanceHandle))
                return;
            var instanceIndex = instanceSlots.GetSlotIndex(instanceHandle);
            if (transformTracker.Get(instanceIndex).OverrideIndex == overrideIndex)
                return;
            transformTracker.SetOverrideIndex(instanceIndex, overrideIndex);
            gpuInstances.WriteOverrideIndex(instanceIndex, overrideIndex);
        }

        public void Unregister(ref GenerationalHandle instanceHandle)
        {
            // The caller's handle is cleared before any check, so it ends up invalid even when
            // nothing is released. Calling Unregister twice is therefore a no-op the second time.
            var handle = instanceHandle;
            instanceHandle = GenerationalHandle.Invalid;
            if (!AcceptsRegistrations || !instanceSlots.Release(handle, out var instanceIndex))
                return;

            var tracked = transformTracker.Untrack(instanceIndex);
            // Zeroing the GPU slot also zeroes the batch marker that PackInstance stores, so the
            // slot no longer matches any live batch.
            gpuInstances.Write(instanceIndex, default(IndirectInstanceData));
            // The tracker's last known position is the key the cell grid uses to find and remove
            // the entry.
            RemoveFromBatch(runtimeBatches[tracked.BatchIndex], tracked.Position);
        }

        /// <summary>
        /// Applies every move the tracker collected since its last Collect call. This must run
        /// before GPU upload and culling in a frame, so that culling sees current positions.
        /// </summary>
        private void ApplyMovedInstances()
        {
            var movedInstances = transformTracker.Collect(out var movedCount);
            for (var index = 0; index < movedCount; index++)
            {
                var moved = movedInstances[index];
                var objectToWorld = moved.ObjectToWorld;
                var runtimeBatch = runtimeBatches[moved.BatchIndex];
                var boundsMinimum = moved.BoundsCenter - moved.BoundsExtents;
                var boundsMaximum = moved.BoundsCenter + moved.BoundsExtents;
                // The float4 is row 3 of the moved matrix, read as the w of each column, which is
                // the row where PackInstance stores the LOD range. A true result from TryMove is
                // reported as a local shadow caster change over the new bounds.
                if (batchCells.TryMove(runtimeBatch.Index, moved.PreviousPosition,
                        objectToWorld.c3.xyz, boundsMinimum, boundsMaximum,
                        new float4(objectToWorld.c0.w, objectToWorld.c1.w,
                            objectToWorld.c2.w, objectToWorld.c3.w)))
                    NoteLocalShadowCasterChange(runtimeBatch, boundsMinimum, boundsMaximum);
                // Batch world bounds only grow, so moving an instance away never shrinks them.
                GrowWorldBounds(runtimeBatch, boundsMinimum, boundsMaximum);
                var data = new IndirectInstanceData
                    { ObjectToWorld = objectToWorld, WorldToObject = moved.WorldToObject };
                gpuInstances.Write(moved.Slot, data);
            }
        }

        /// <summary>
        /// Clears the slot allocator, the tracker and the GPU instance data together, so that no
        /// handle, tracked slot or GPU entry outlives the others.
        /// </summary>
        private void ResetInstances()
        {
            instanceSlots.Clear();
            transformTracker.Clear();
            gpuInstances.Reset();
        }
    }
}
