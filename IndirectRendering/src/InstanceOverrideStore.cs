using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace IndirectRendering
{
    /// <summary>
    /// One table of per-source GPU instance overrides. Each table supplies its own
    /// payload struct for its own mod; the renderer shares this allocation logic
    /// without knowing what the payload means. An instance is routed at a slot of the table by
    /// <see cref="IndirectInstance.SetOverrideIndex"/>.
    /// </summary>
    public abstract class InstanceOverrideStore : IDisposable
    {
        readonly Stack<int> freeSlots = new Stack<int>();
        int highWaterMark = 1; // slot 0 is reserved as no override

        internal abstract GraphicsBuffer Buffer { get; }

        internal int Allocate()
        {
            // Freed slots are reused, most recent first, before the high-water mark grows. The
            // mark only goes back down on Reset.
            if (freeSlots.Count != 0) return freeSlots.Pop();
            return highWaterMark++;
        }
        internal void Release(int index)
        {
            if (index <= 0) return;
            // The slot is cleared to default before it returns to the free list, so a reallocated
            // slot starts with a default payload.
            ClearSlot(index);
            freeSlots.Push(index);
        }
        internal bool TryUpload()
        {
            // Uploads every slot up to the high-water mark, including reserved slot 0 and freed
            // slots.
            return Upload(highWaterMark); // True when the buffer changed: rebind the overridden draws.
        }
        internal void Reset()
        {
            freeSlots.Clear();
            highWaterMark = 1;
            ClearSlots();
        }
        public void Dispose()
        {
            // Reset clears the slots and the free list before the GPU buffer is disposed.
            Reset();
            DisposeBuffer();
        }

        private protected abstract void ClearSlot(int index);
        private protected abstract bool Upload(int count);
        private protected abstract void ClearSlots();
        private protected abstract void DisposeBuffer();
    }

    /// <summary>
    /// A typed override table backed by a <see cref="StagedGraphicsBuffer{T}"/> rebuilt wholesale
    /// whenever slots are edited. Rebuilding is acceptable while the set is small and edits are rare.
    /// </summary>
    public sealed class InstanceOverrideStore<T> : InstanceOverrideStore where T : struct
    {
        readonly StagedGraphicsBuffer<T> overrides = new StagedGraphicsBuffer<T>(64);

        internal override GraphicsBuffer Buffer => overrides.Buffer;

        internal void Update(int index, in T data)
        {
            overrides.Set(index, data);
        }

        private protected override void ClearSlot(int index) => overrides.Set(index, default);
        private protected override bool Upload(int count) => overrides.Upload(count);
        private protected override void ClearSlots() => overrides.Clear();
        private protected override void DisposeBuffer() => overrides.Dispose();
    }
}
