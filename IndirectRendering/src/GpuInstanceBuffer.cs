/*
 * Keeps one structured GraphicsBuffer of IndirectInstanceData per mesh batch and batches CPU
 * writes to it. Write and WriteOverrideIndex stage entries keyed by slot, merging repeated writes
 * to a slot into a single entry. Flush grows the device buffer if needed, uploads the staged slots
 * and data, and dispatches the scatter kernel to write them into place. After that the staging is
 * emptied. Unstaged slots keep their previous device contents, and Reset drops the staging and
 * every device buffer.
 */
using IndirectRendering.Burst;
using IndirectRendering.Extensions;
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace IndirectRendering
{
    /// <summary>
    /// Admin state for one device-owned instance buffer.
    ///
    /// One buffer per mesh batch; spare capacity is reserved headroom for instances
    /// added later.
    /// </summary>
    sealed class GpuInstanceBuffer
    {
        /// <summary>
        /// Floor for the device buffer and the initial size of the slot lookup; device capacity is
        /// rounded up to a power of two from here.
        /// </summary>
        internal const int MinimumCapacity = 256;
        const int InitialScatterCapacity = 64;

        // Modified slots are staged here and applied by a compute scatter before cull. Absent slots
        // keep their last uploaded contents in the device-owned buffer.
        static readonly int ScatterSlotsId = Shader.PropertyToID("_ScatterSlots");
        static readonly int ScatterInstancesId = Shader.PropertyToID("_ScatterInstances");
        static readonly int ScatterOutputInstancesId = Shader.PropertyToID("_ScatterOutputInstances");
        static readonly int ScatterCountId = Shader.PropertyToID("_ScatterCount");
        static readonly int CopySourceInstancesId = Shader.PropertyToID("_CopySourceInstances");

        readonly IndirectRendererShaders shaders;

        uint[] scatterSlots = new uint[InitialScatterCapacity];
        IndirectInstanceData[] scatterInstances = new IndirectInstanceData[InitialScatterCapacity];
        GraphicsBuffer scatterSlotsBuffer;
        GraphicsBuffer scatterInstancesBuffer;
        int scatterCount;
        /// <summary>
        /// High bit of a staged slot number, marking an entry that carries only an override index;
        /// the slot itself is recovered by masking with int.MaxValue.
        /// </summary>
        const uint OverrideOnlyScatterFlag = 0x80000000u;
        /// <summary>
        /// Indexed by slot and holding the staged position plus one, so the zero left by
        /// Array.Clear or Array.Resize means the slot is not staged.
        /// </summary>
        int[] scatterIndices = new int[MinimumCapacity];

        GraphicsBuffer buffer;

        internal GpuInstanceBuffer(IndirectRendererShaders shaders)
        {
            this.shaders = shaders;
        }

        internal GraphicsBuffer Buffer => buffer;
        internal void Write(int slot, in IndirectInstanceData data)
        {
            QueueScatter(slot, in data, false);
        }
        /// <summary>
        /// If full data is already staged for the slot, only its m30 is patched so the staged
        /// transform survives; otherwise a flagged entry with default data and the index in
        /// WorldToObject.m30 is queued.
        /// </summary>
        internal void WriteOverrideIndex(int slot, int overrideIndex)
        {
            int staged = scatterIndices[slot] - 1;
            if (staged >= 0)
            {
                scatterInstances[staged].WorldToObject.m30 = overrideIndex;
                return;
            }
            var data = new IndirectInstanceData();
            data.WorldToObject.m30 = overrideIndex;
            QueueScatter(slot, in data, true);
        }
        /// <summary>
        /// Queueing an already staged slot overwrites that entry, data and flag alike, so a later
        /// Write replaces an earlier override-only entry. Slot 300 grows the lookup to 512 entries;
        /// a full staging array doubles, 64 to 128.
        /// </summary>
        void QueueScatter(int slot, in IndirectInstanceData data, bool overrideOnly)
        {
            if (slot >= scatterIndices.Length)
            {
                Array.Resize(ref scatterIndices, Mathf.NextPowerOfTwo(slot + 1));
            }
            int index = scatterIndices[slot] - 1;
            if (index < 0)
            {
                if (scatterCount == scatterSlots.Length)
                {
                    Array.Resize(ref scatterSlots, scatterCount * 2);
                    Array.Resize(ref scatterInstances, scatterCount * 2);
                }
                index = scatterCount++;
                scatterIndices[slot] = index + 1;
            }
            scatterSlots[index] = (uint)slot | (overrideOnly ? OverrideOnlyScatterFlag : 0u);
            scatterInstances[index] = data;
        }
        /// <summary>
        /// The device buffer is sized before the scatter so staged slots have somewhere to land;
        /// the reallocation flag is returned even when nothing was staged.
        /// </summary>
        internal bool Flush(int slotCount)
        {
            bool reallocated = EnsureBuffer(slotCount);
            if (scatterCount == 0) return reallocated;

            // Both staging buffers are recreated together at the next power of two, so 300 staged
            // entries allocate 512; they only ever grow.
            if (scatterSlotsBuffer == null || scatterSlotsBuffer.count < scatterCount)
            {
                GraphicsBufferX.Release(ref scatterSlotsBuffer);
                GraphicsBufferX.Release(ref scatterInstancesBuffer);
                int capacity = Mathf.NextPowerOfTwo(scatterCount);
                scatterSlotsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, capacity, sizeof(uint));
                scatterInstancesBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured, capacity, Marshal.SizeOf<IndirectInstanceData>());
            }
            scatterSlotsBuffer.SetData(scatterSlots, 0, 0, scatterCount);
            scatterInstancesBuffer.SetData(scatterInstances, 0, 0, scatterCount);

            ComputeShader shader = shaders.FrustumCullShader;
            int kernel = shaders.ScatterInstancesKernel;
            shader.SetBuffer(kernel, ScatterSlotsId, scatterSlotsBuffer);
            shader.SetBuffer(kernel, ScatterInstancesId, scatterInstancesBuffer);
            shader.SetBuffer(kernel, ScatterOutputInstancesId, buffer);
            shader.SetInt(ScatterCountId, scatterCount);
            Dispatch(kernel, scatterCount, shaders.ScatterInstancesGroupSize);

            // Masking strips the override-only flag before the slot is used as an index, and
            // zeroing the lookup marks each flushed slot unstaged again.
            for (int i = 0; i < scatterCount; i++)
            {
                scatterIndices[(int)scatterSlots[i] & int.MaxValue] = 0;
            }
            scatterCount = 0;
            return reallocated;
        }
        // Grows the buffer when the mesh batch needs more slots. Existing slot contents are
        // carried over to the new buffer by a compute copy.
        //
        // Returns whether the buffer was reallocated.
        bool EnsureBuffer(int slotCount)
        {
                // A slotCount of 100 gives 256 slots and one of 300 gives 512.
                int needed = Math.Max(slotCount, MinimumCapacity);
                if (buffer == null || buffer.count < needed)
                {
                    var fresh = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Mathf.NextPowerOfTwo(needed), Marshal.SizeOf<IndirectInstanceData>());
                    if (buffer != null)
                    {
                        ComputeShader shader = shaders.FrustumCullShader;
                        int kernel = shaders.CopyInstancesKernel;
                        shader.SetBuffer(kernel, CopySourceInstancesId, buffer);
                        shader.SetBuffer(kernel, ScatterOutputInstancesId, fresh);
                        shader.SetInt(ScatterCountId, buffer.count);
                        Dispatch(kernel, buffer.count, shaders.CopyInstancesGroupSize);
                        buffer.Release();
                    }
                    buffer = fresh;
                    return true;
                }
                return false;
        }
        // Maps a thread count onto thread groups and dispatches the kernel.
        void Dispatch(int kernel, int threadCount, int groupSize)
        {
            // The group count needed for threadCount threads at groupSize per group is spread over
            // X and Y, with Z fixed at 1.
            var groups = ComputeDispatch.GetThreadGroupCount(threadCount, groupSize);
            ComputeDispatch.GetDimensions(groups, out int groupsX, out int groupsY);
            shaders.FrustumCullShader.Dispatch(kernel, groupsX, groupsY, 1);
        }
        internal void Reset()
        {
            // The lookup must be zeroed because the staging arrays keep their size; after Reset
            // the next Flush allocates a fresh device buffer.
            Array.Clear(scatterIndices, 0, scatterIndices.Length);
            scatterCount = 0;
            GraphicsBufferX.Release(ref buffer);
            GraphicsBufferX.Release(ref scatterSlotsBuffer);
            GraphicsBufferX.Release(ref scatterInstancesBuffer);
        }
    }
}
