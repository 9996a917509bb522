/*
 * Picks the runtime batches that can use the multi-draw shadow caster path, registers their
 * geometry in a shared CasterGeometryBuffer, and groups them by resolved caster material. Scan
 * examines only batches added since its previous call and records each accepted batch's parameters
 * by batch index. When something was accepted, TryUpload uploads the geometry, rebuilds the
 * parameter buffer, and builds a flattened batch buffer in which each group's batches are
 * contiguous. It also produces a draw order sorted by render queue. Release resets all state, so
 * the next Scan starts again from the first batch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using IndirectRendering.Extensions;

namespace IndirectRendering
{
    // Shadow-eligible batches whose material resolves to a multi-draw caster material are grouped by that material;
    // groups are drawn in ascending renderQueue order.
    internal sealed class MultiDrawCasterSet
    {
        /// <summary>
        /// FirstBatch is the offset of this group's batches in the flattened batch buffer and is
        /// valid only after TryUpload.
        /// </summary>
        internal sealed class Group
        {
            internal Material Material;
            internal int FirstBatch;
            internal readonly List<Batch> Batches = new List<Batch>();
        }

        /// <summary>
        /// Element layout of the batch buffer, four uints (16 bytes); StartIndex and IndexCount
        /// address the shared geometry IndexBuffer, and GroupIndex indexes groups, not drawOrder.
        /// </summary>
        internal struct Batch
        {
            internal uint BatchIndex;
            internal uint IndexCount;
            internal uint StartIndex;
            internal uint GroupIndex;
        }

        private readonly MultiDrawCasterResolver resolver;
        /// <summary>
        /// Scan resumes here, so a batch already examined is never examined again, even if it was
        /// rejected.
        /// </summary>
        private int scannedBatchCount;
        private bool dirty;
        private GraphicsBuffer batchParameterBuffer;
        private GraphicsBuffer batchBuffer;
        private readonly CasterGeometryBuffer geometryBuffer = new CasterGeometryBuffer();
        private readonly List<Group> groups = new List<Group>();
        private readonly List<int> drawOrder = new List<int>();
        private readonly List<Batch> batchesScratch = new List<Batch>();
        /// <summary>
        /// Indexed by batch Index rather than scan position; slots for batches that were not
        /// accepted keep default values.
        /// </summary>
        private readonly List<MultiDrawCasterParameters> batchParameters = new List<MultiDrawCasterParameters>();

        internal MultiDrawCasterSet(MultiDrawCasterResolver resolver) => this.resolver = resolver;

        internal bool HasResolver => resolver != null;
        internal CasterGeometryBuffer GeometryBuffer => geometryBuffer;
        internal IReadOnlyList<Group> Groups => groups;
        internal IReadOnlyList<int> DrawOrder => drawOrder;
        internal int BatchCount { get; private set; }
        internal GraphicsBuffer BatchBuffer => batchBuffer;
        internal GraphicsBuffer BatchParameterBuffer => batchParameterBuffer;

        /// <summary>
        /// Returns the Index of the first batch accepted in this call, or -1 when none was.
        /// </summary>
        internal int Scan(List<IndirectRenderer.RuntimeBatch> runtimeBatches)
        {
            int earliestBatch = -1;
            while (scannedBatchCount < runtimeBatches.Count)
            {
                IndirectRenderer.RuntimeBatch batch = runtimeBatches[scannedBatchCount];
                // A batch is skipped, yet still counted as scanned, when it is not shadow
                // eligible, the resolver declines or yields null, or its geometry cannot be added.
                if (batch.ShadowEligible && resolver(batch.ShadowRenderParams.material, out Material mdMaterial, out MultiDrawCasterParameters parameters) &&
                    mdMaterial != null && geometryBuffer.TryGetIndexRange(batch.Mesh, batch.SubMeshIndex, out (int Start, int Count) indexRange))
                {
                    // Linear search by material; groups keep first-seen order, so a group's index
                    // never changes until Release.
                    int groupIndex = groups.FindIndex(candidate => candidate.Material == mdMaterial);
                    if (groupIndex < 0)
                    {
                        groupIndex = groups.Count;
                        groups.Add(new Group { Material = mdMaterial });
                    }
                    Group group = groups[groupIndex];
                    // Pads the list so batch.Index is a valid slot: with 2 entries and Index 5,
                    // defaults fill slots 2 to 5 and slot 5 is then overwritten.
                    while (batchParameters.Count <= batch.Index)
                        batchParameters.Add(default);
                    batchParameters[batch.Index] = parameters;
                    group.Batches.Add(new Batch { BatchIndex = (uint)batch.Index, IndexCount = (uint)indexRange.Count, StartIndex = (uint)indexRange.Start,
                        GroupIndex = (uint)groupIndex });
                    batch.MultiDrawCaster = true;
                    batch.MultiDrawGroup = groupIndex;
                    if (earliestBatch < 0)
                        earliestBatch = batch.Index;
                    dirty = true;
                }
                scannedBatchCount++;
            }
            return earliestBatch;
        }

        // Returns true when buffers were reallocated.
        internal bool TryUpload()
        {
            // Nothing was accepted since the last upload, so the existing buffers stay in place.
            if (!dirty)
                return false;
            dirty = false;
            // Geometry and parameter buffers are rebuilt from all accumulated data, not only from
            // what is new.
            geometryBuffer.Upload();
            GraphicsBufferX.Release(ref batchParameterBuffer);
            GraphicsBufferX.Release(ref batchBuffer);
            batchParameterBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, batchParameters.Count, Marshal.SizeOf<MultiDrawCasterParameters>());
            batchParameterBuffer.SetData(batchParameters);
            List<Batch> flattened = batchesScratch;
            flattened.Clear();
            drawOrder.Clear();
            // Insertion sort that steps back only past strictly higher render queues, so equal
            // queues keep group order: queues 2450, 2000, 2450 give drawOrder 1, 0, 2.
            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                Group group = groups[groupIndex];
                int order = drawOrder.Count;
                while (order > 0 && groups[drawOrder[order - 1]].Material.renderQueue > group.Material.renderQueue)
                    order--;
                drawOrder.Insert(order, groupIndex);
                // Batches are flattened in group-index order, so FirstBatch follows group index
                // while drawOrder only decides the order in which groups are drawn.
                group.FirstBatch = flattened.Count;
                flattened.AddRange(group.Batches);
            }
            BatchCount = flattened.Count;
            batchBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, BatchCount, Marshal.SizeOf<Batch>());
            batchBuffer.SetData(flattened);
            return true;
        }

        /// <summary>
        /// Clears groups and counters along with buffers, so a following Scan rebuilds everything
        /// from batch 0.
        /// </summary>
        internal void Release()
        {
            geometryBuffer.Release();
            GraphicsBufferX.Release(ref batchParameterBuffer);
            GraphicsBufferX.Release(ref batchBuffer);
            groups.Clear();
            drawOrder.Clear();
            scannedBatchCount = 0;
            BatchCount = 0;
            dirty = false;
            batchParameters.Clear();
        }
    }
}
