/*
 * Hands out handles for reusable slots kept in three parallel arrays: a generation, an occupied
 * flag and a free-list link per slot. Released slots are pushed on a singly linked free list and
 * reused first, most recent first; otherwise Allocate takes a new slot at HighWaterMark. Release
 * and Clear bump a slot's generation, so handles made before then stop matching that slot.
 */
using System;
using UnityEngine;

namespace IndirectRendering.Collections
{
    // A handle is invalidated by its owner's removal; reusing the vacated
    // slot therefore never revives an older identity.
    sealed class GenerationalSlotAllocator
    {
        uint[] generations = Array.Empty<uint>();
        byte[] occupied = Array.Empty<byte>();
        int[] nextFree = Array.Empty<int>();
        /// <summary>
        /// Head of the free list threaded through nextFree; -1 means the list is empty.
        /// </summary>
        int freeHead = -1;

        internal GenerationalSlotAllocator(int capacity = 0)
        {
            if (capacity > 0) EnsureCapacity(capacity);
        }

        internal int HighWaterMark { get; private set; }
        internal int LiveCount { get; private set; }

        internal GenerationalHandle Allocate()
        {
            int index;
            if (freeHead >= 0)
            {
                index = freeHead;
                freeHead = nextFree[index];
            }
            else
            {
                index = HighWaterMark;
                EnsureCapacity(index + 1);
                HighWaterMark++;
                // Slots fresh from EnsureCapacity are zero and start at generation 1; slots below
                // an old mark keep the generation that Clear bumped.
                if (generations[index] == 0) generations[index] = 1;
            }

            occupied[index] = 1;
            nextFree[index] = -1;
            LiveCount++;
            return new GenerationalHandle((uint)index, generations[index]);
        }

        internal bool Release(GenerationalHandle handle)
          => Release(handle, out _);

        internal bool Release(GenerationalHandle handle, out int index)
        {
            if (!TryGetIndex(handle, out index)) return false;
            occupied[index] = 0;
            // For example, releasing handle 3:1 leaves slot 3 at generation 2, so 3:1 is then
            // stale.
            generations[index] = NextGeneration(generations[index]);
            nextFree[index] = freeHead;
            freeHead = index;
            LiveCount--;
            return true;
        }

        internal bool Contains(GenerationalHandle handle)
          => TryGetIndex(handle, out _);

        internal int GetSlotIndex(GenerationalHandle handle)
        {
            if (!TryGetIndex(handle, out var index))
                throw new InvalidOperationException(
                    $"Unknown or stale slot handle: {handle}.");
            return index;
        }

        internal void Clear()
        {
            freeHead = -1;
            LiveCount = 0;
            for (var index = 0; index < HighWaterMark; index++)
            {
                generations[index] = NextGeneration(generations[index]);
                occupied[index] = 0;
                nextFree[index] = -1;
            }
            // Resetting the mark makes Allocate reuse indices from 0 upward, with their
            // generations already bumped.
            HighWaterMark = 0;
        }

        void EnsureCapacity(int capacity)
        {
            if (capacity <= generations.Length) return;
            var previous = generations.Length;
            // Capacity grows to a power of two, so needing 6 slots gives 8.
            var newCapacity = Mathf.NextPowerOfTwo(capacity);
            Array.Resize(ref generations, newCapacity);
            Array.Resize(ref occupied, newCapacity);
            Array.Resize(ref nextFree, newCapacity);
            for (var index = previous; index < newCapacity; index++)
                nextFree[index] = -1;
        }

        bool TryGetIndex(GenerationalHandle handle, out int index)
        {
            // Indices above int.MaxValue would turn negative when cast, so they are rejected
            // first.
            if (!handle.IsValid || handle.Index > int.MaxValue)
            {
                index = -1;
                return false;
            }
            index = (int)handle.Index;
            return index < HighWaterMark && occupied[index] != 0 &&
                   generations[index] == handle.Generation;
        }

        static uint NextGeneration(uint generation)
        {
            generation++;
            // Zero is skipped on wraparound so that a live slot never carries the invalid
            // generation.
            return generation == 0 ? 1u : generation;
        }
    }
}
