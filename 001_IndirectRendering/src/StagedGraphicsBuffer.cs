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
            // On reallocation the first count slots are sent in one call and all dirty bits are
            // dropped. Capacity is a power of two with a minimum of 1, for example 300 becomes
            // 512.
            if (Buffer == null || bufferCapacity < count)
            {
                Buffer?.Release();
                EnsureCapacity(count);
                bufferCapacity = Mathf.NextPowerOfTwo(math.max(count, 1));
                Buffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured, bufferCapacity,
                    Marshal.SizeOf<T>());
                Buffer.SetData(values, 0, 0, count);
                ClearDirtyBits();
                return true;
            }

            if (dirtyMaxWord < 0) return false;

            int rangeStart = -1;
            int rangeEnd = -1;
            for (var word = dirtyMinWord; word <= dirtyMaxWord; word++)
            {
                var bits = dirtyBits[word];
                if (bits == 0) continue;
                dirtyBits[word] = 0;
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
            // At least one bit is set whenever dirtyMaxWord is non-negative, so a run always
            // exists to flush here.
            ranges.Add(rangeStart);
            ranges.Add(rangeEnd - rangeStart + 1);
            dirtyMinWord = int.MaxValue;
            dirtyMaxWord = -1;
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
            ClearDirtyBits();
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

        void ClearDirtyBits()
        {
            // Only the span of words that may hold set bits is cleared.
            if (dirtyMaxWord >= 0)
                Array.Clear(dirtyBits, dirtyMinWord, dirtyMaxWord - dirtyMinWord + 1);
            dirtyMinWord = int.MaxValue;
            dirtyMaxWord = -1;
        }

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
