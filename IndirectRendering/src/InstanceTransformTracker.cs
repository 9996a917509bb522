/*
 * Tracks which IndirectInstance components occupy which instance slots and reports the slots whose
 * transforms changed. The constructor enables global TRS tracking in an ObjectDispatcher. Track
 * and Untrack keep a slot array and a component-id-to-slots multimap in step. Collect drains the
 * dispatcher's changes and runs CollectMovedInstancesJob synchronously over them, using the
 * per-batch mesh bounds from SetBatchBounds. It returns the moved entries in a reused persistent
 * array.
 */
using IndirectRendering.Burst;
using IndirectRendering.Extensions;
using System;
using Unity.Mathematics;
using Unity.Collections;
using Unity.Jobs;
using Unity.Burst;
using UnityEngine;

namespace IndirectRendering
{
    sealed class InstanceTransformTracker : IDisposable
    {
        /// <summary>
        /// The dispatcher field initializer runs before this body, so tracking can be enabled at
        /// once.
        /// </summary>
        internal InstanceTransformTracker()
        {
            dispatcher.EnableTransformTracking<IndirectInstance>(ObjectDispatcher.TransformTrackingType.GlobalTRS);

            slotsByComponentId = new NativeParallelMultiHashMap<int, int>(MinimumCapacity, Allocator.Persistent);
            moved = new NativeArray<MovedInstance>(MinimumCapacity, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            movedCount = new NativeArray<int>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
        }

        internal void SetBatchBounds(int batchIndex, Bounds meshBounds)
        {
            batchBoundsCenters.GrowCapacity(batchIndex + 1, MinimumCapacity);
            batchBoundsExtents.GrowCapacity(batchIndex + 1, MinimumCapacity);
            batchBoundsCenters[batchIndex] = meshBounds.center;
            batchBoundsExtents[batchIndex] = meshBounds.extents;
        }

        /// <summary>
        /// A ComponentId of 0 marks an empty slot; an occupied slot is untracked first so the
        /// multimap and count never keep a stale entry. One component id may map to several slots.
        /// </summary>
        internal void Track(int slot, in InstanceSlot data)
        {
            slots.GrowCapacity(slot + 1, MinimumCapacity);
            if (slots[slot].ComponentId != 0)
            {
                Untrack(slot);
            }
            slots[slot] = data;
            slotsByComponentId.Add(data.ComponentId, slot);
            trackedCount++;
        }

        /// <summary>
        /// Expects an occupied slot: the count is decremented unconditionally, and the old data
        /// goes back to the caller.
        /// </summary>
        internal InstanceSlot Untrack(int slot)
        {
            var old = slots[slot];
            slotsByComponentId.Remove(old.ComponentId, slot);
            trackedCount--;
            slots[slot] = default;
            return old;
        }

        internal InstanceSlot Get(int slot) => slots[slot];

        /// <summary>
        /// The NativeArray indexer returns a copy, so the struct is read, changed and written back.
        /// </summary>
        internal void SetOverrideIndex(int slot, int overrideIndex)
        {
            var instance = slots[slot];
            instance.OverrideIndex = overrideIndex;
            slots[slot] = instance;
        }

        /// <summary>
        /// Only the first count entries of the returned array are meaningful, and the next call
        /// reuses it. If the job reports more moves than fit, the array grows and the job reruns
        /// over the same changes, which are still held until the finally block disposes them.
        /// </summary>
        internal NativeArray<MovedInstance> Collect(out int count)
        {
            var changes = dispatcher.GetTransformChangesAndClear<IndirectInstance>(ObjectDispatcher.TransformTrackingType.GlobalTRS, Allocator.TempJob);
            try
            {
                count = 0;
                if (trackedCount == 0 || changes.transformedID.Length == 0) return moved;

                count = RunCollect(in changes);
                if (count > moved.Length)
                {
                    moved.EnsureCapacity(count, MinimumCapacity);
                    count = RunCollect(in changes);
                }
                return moved;
            }
            finally
            {
                changes.Dispose();
            }
        }
        int RunCollect(in TransformDispatchData changes)
        {
            new CollectMovedInstancesJob
            {
                ComponentIds = changes.transformedID,
                LocalToWorld = changes.localToWorldMatrices.Reinterpret<float4x4>(),
                ComponentSlots = slotsByComponentId,
                Slots = slots,
                BatchBoundsCenters = batchBoundsCenters,
                BatchBoundsExtents = batchBoundsExtents,
                Moved = moved,
                MovedCount = movedCount
            }.Run();
            return movedCount[0];
        }
        /// <summary>
        /// Draining pending changes here keeps moves made before the clear out of the next Collect.
        /// </summary>
        internal void Clear()
        {
            slotsByComponentId.Clear();
            trackedCount = 0;
            slots.DisposeIfCreated();
            dispatcher.GetTransformChangesAndClear<IndirectInstance>(ObjectDispatcher.TransformTrackingType.GlobalTRS, Allocator.TempJob).Dispose();
        }
        public void Dispose()
        {
            dispatcher?.Dispose();
            dispatcher = null;
            if (slotsByComponentId.IsCreated) slotsByComponentId.Dispose();
            slots.DisposeIfCreated();
            batchBoundsCenters.DisposeIfCreated();
            batchBoundsExtents.DisposeIfCreated();
            moved.DisposeIfCreated();
            movedCount.DisposeIfCreated();
        }


        const int MinimumCapacity = 256;
        // Maps each tracked component id to its slots.
        NativeParallelMultiHashMap<int, int> slotsByComponentId;
        int trackedCount;
        NativeArray<InstanceSlot> slots;
        NativeArray<float3> batchBoundsCenters;
        NativeArray<float3> batchBoundsExtents;
        NativeArray<MovedInstance> moved;
        NativeArray<int> movedCount;
        ObjectDispatcher dispatcher = new ObjectDispatcher();
    }
}
