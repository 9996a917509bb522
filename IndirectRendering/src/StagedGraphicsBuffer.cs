using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Mathematics;
using UnityEngine;

namespace IndirectRendering
{
    // CPU-side staging for a structured GraphicsBuffer. Changed slots are
    // coalesced into runs so updates avoid one upload per slot.
    internal sealed class StagedGraphicsBuffer<T> : IDisposable where T : struct
    {
        const int MaxMergedGapBytes = 16384;

        /// <summary>
        /// Dirty runs separated by at most this many slots are merged, re-sending the unchanged
        /// slots between them to save SetData calls. For example, a 64-byte T gives 256 slots; a
        /// 512-byte T gives 32, raised to the floor of 64.
        /// </summary>
        static readonly int MaxMergedGapSlots = Math.Max(
            64, MaxMergedGapBytes / Marshal.SizeOf<T>());

        T[] values;
        ulong[] dirtyBits;
        int bufferCapacity;
        readonly List<int> ranges = new();
        /// <summary>
        /// These bound the scan to the dirty words; MaxValue and -1 mean nothing is dirty.
        /// </summary>
        int dirtyMinWord = int.MaxValue;
        int dirtyMaxWord = -1;

        internal StagedGraphicsBuffer(int capacity)
        {
            values = new T[capacity];
            dirtyBits = new ulong[WordCount(capacity)];
        }

        internal GraphicsBuffer Buffer { get; private set; }

        /// <summary>
        /// Grows the CPU arrays as needed; the GPU buffer changes only in Upload. For example,
        /// index 130 marks word 2, bit 2.
        /// </summary>
        internal void Set(int index, in T value)
        {
            EnsureCapacity(index + 1);
            values[index] = value;
            var word = index >> 6;
            dirtyBits[word] |= 1UL << (index & 63);
            dirtyMinWord = math.min(dirtyMinWord, word);
            dirtyMaxWord = math.max(dirtyMaxWord, word);
        }

        // Returns true only when the GPU buffer was allocated during this call
        // and therefore has no valid contents to preserve.
        internal bool Upload(int count)
        {
            // On reallocation the first count slots are sent in one call and their dirty bits are
            // dropped; set slots past count stay dirty. Capacity is a power of two with a minimum
            // of 1, for example 300 becomes 512.
            if (Buffer == null || bufferCapacity < count)
            {
                Buffer?.Release();
                EnsureCapacity(count);
                bufferCapacity = Mathf.NextPowerOfTwo(math.max(count, 1));
                Buffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured, bufferCapacity,
                    Marshal.SizeOf<T>());
                Buffer.SetData(values, 0, 0, count);
                ClearDirtyBits(count);
                return true;
            }

            if (dirtyMaxWord < 0) return false;

            int rangeStart = -1;
            int rangeEnd = -1;
            for (var word = dirtyMinWord; word <= dirtyMaxWord; word++)
            {
                // Slots past the GPU buffer's end stay dirty for the Upload that grows it.
                var bits = dirtyBits[word] & SlotsBelow(word, bufferCapacity);
                if (bits == 0) continue;
                // Trailing zeros give the first dirty slot in the word and leading zeros give the
                // last. For example, bits 0b1010 in word 1 give slots 65 through 67.
                var first = (word << 6) + math.tzcnt(bits);
                if (rangeStart < 0)
                    rangeStart = first;
                else if (first - rangeEnd > MaxMergedGapSlots)
                {
                    ranges.Add(rangeStart);
                    ranges.Add(rangeEnd - rangeStart + 1);
                    rangeStart = first;
                }
                rangeEnd = (word << 6) + 63 - math.lzcnt(bits);
            }
            // A run exists unless every dirty slot lies past the GPU buffer's end.
            if (rangeStart < 0) return false;
            ranges.Add(rangeStart);
            ranges.Add(rangeEnd - rangeStart + 1);
            ClearDirtyBits(bufferCapacity);
            for (var range = 0; range < ranges.Count; range += 2)
                Buffer.SetData(values, ranges[range], ranges[range], ranges[range + 1]);
            ranges.Clear();
            return false;
        }

        // Creates the GPU buffer if it is missing and reports whether it was
        // newly created.
        internal bool EnsureBuffer() => Buffer == null && Upload(1);

        /// <summary>
        /// The CPU arrays keep their length. The GPU buffer is released, and the next Upload
        /// recreates it.
        /// </summary>
        internal void Clear()
        {
            Array.Clear(values, 0, values.Length);
            ClearDirtyBits(int.MaxValue);
            Buffer?.Release();
            Buffer = null;
            bufferCapacity = 0;
        }

        public void Dispose()
        {
            Clear();
            values = Array.Empty<T>();
            dirtyBits = Array.Empty<ulong>();
        }

        void ClearDirtyBits(int limit)
        {
            // Only the span of words that may hold set bits is cleared, and in it only the slots
            // below limit. The last word keeps a set bit exactly when some slot stays dirty.
            for (var word = dirtyMinWord; word <= dirtyMaxWord; word++)
                dirtyBits[word] &= ~SlotsBelow(word, limit);
            if (dirtyMaxWord >= 0 && dirtyBits[dirtyMaxWord] != 0)
                dirtyMinWord = math.max(dirtyMinWord, limit >> 6);
            else
            {
                dirtyMinWord = int.MaxValue;
                dirtyMaxWord = -1;
            }
        }

        /// <summary>
        /// The bits of a dirty word whose slots lie below limit. For example, limit 70 gives bits
        /// 0 through 5 of word 1.
        /// </summary>
        static ulong SlotsBelow(int word, int limit) =>
            limit >= (word + 1) << 6 ? ulong.MaxValue : limit <= word << 6 ? 0UL : (1UL << (limit & 63)) - 1;

        void EnsureCapacity(int capacity)
        {
            if (capacity <= values.Length) return;
            var newCapacity = Mathf.NextPowerOfTwo(capacity);
            Array.Resize(ref values, newCapacity);
            // New words come zeroed, so new slots start clean.
            Array.Resize(ref dirtyBits, WordCount(newCapacity));
        }

        static int WordCount(int capacity) => (capacity + 63) >> 6;
    }
}
