/*
 * Keeps one used flag per slot and hands out runs of consecutive free slots. The list grows at the
 * end when no interior gap fits and shrinks when trailing slots are freed, so End is one past the
 * last slot in use.
 */
using System;
using System.Collections.Generic;

namespace IndirectRendering.Collections
{
    // Allocates contiguous slot ranges, first fit from the low end; freeing
    // trims unused tail space.
    sealed class ContiguousRangeAllocator
    {
        readonly List<bool> usedByIndex = new List<bool>();

        internal int End => usedByIndex.Count;

        internal int Allocate(int count)
        {
            var freeCount = 0;
            for (var index = 0; index < usedByIndex.Count; index++)
            {
                freeCount = usedByIndex[index] ? 0 : freeCount + 1;
                if (freeCount == count)
                    return Mark(index - count + 1, count, true);
            }

            // A free run touching the end is reused: with flags [used, free, free] and count 3,
            // appendStart is 1 and only one slot is added.
            var appendStart = usedByIndex.Count - freeCount;
            while (usedByIndex.Count < appendStart + count)
                usedByIndex.Add(false);
            return Mark(appendStart, count, true);
        }

        internal void Free(int start, int count)
        {
            Mark(start, count, false);
            while (usedByIndex.Count != 0 && !usedByIndex[usedByIndex.Count - 1])
                usedByIndex.RemoveAt(usedByIndex.Count - 1);
        }

        int Mark(int start, int count, bool used)
        {
            for (var i = start; i < start + count; i++)
                usedByIndex[i] = used;
            return start;
        }
    }
}
