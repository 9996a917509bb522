/*
 * Buckets render instances into square cells on the horizontal XZ plane and keeps, per cell, one
 * cull entry per batch with an instance count, merged bounds and the widest LOD distance range.
 * Add, Remove and TryMove edit Cell objects that are reachable through both a key dictionary and
 * an ordered list, and set a dirty flag on any change. Pack later flattens the list into two
 * native arrays in which each cell points at a contiguous run of entries, and it rebuilds them
 * only when dirty. Callers must pass Remove the same position they used in Add, because the cell
 * is found from that position alone.
 */
using System;
using System.Collections.Generic;
using IndirectRendering.Burst;
using IndirectRendering.Extensions;
using Unity.Collections;
using Unity.Mathematics;

namespace IndirectRendering;

internal sealed class BatchCellGrid : IDisposable
{
    /// <summary>
    /// Reciprocal of the cell size; GetCellKey multiplies by it.
    /// </summary>
    private readonly float inverseCellSize;
    /// <summary>
    /// Both collections hold the same Cell objects: the dictionary finds a cell by key, the list
    /// fixes the packing order, and each cell's Index is its slot in the list.
    /// </summary>
    private readonly Dictionary<int2, Cell> cellByKey = new();
    private readonly List<Cell> cells = new();
    /// <summary>
    /// Set by every edit; Pack clears it after rebuilding the native arrays.
    /// </summary>
    private bool dirty;
    private NativeArray<BatchCullCell> packedCells;
    private NativeArray<BatchCullEntry> packedEntries;

    internal BatchCellGrid(float cellSize) => inverseCellSize = 1f / cellSize;

    internal int CellCount => cells.Count;

    internal void Add(int batchIndex, float3 position, float3 boundsMinimum, float3 boundsMaximum, float4 lodRange)
    {
        int2 key = GetCellKey(position);
        if (!cellByKey.TryGetValue(key, out Cell cell))
        {
            cell = new Cell { Key = key, Index = cells.Count };
            cellByKey.Add(key, cell);
            cells.Add(cell);
        }

        // A new cell starts with zero bounds, so seeding them from this instance keeps the origin
        // out of the union below.
        if (cell.InstanceCount == 0)
        {
            cell.BoundsMinimum = boundsMinimum;
            cell.BoundsMaximum = boundsMaximum;
        }

        // Cell bounds also enclose the LOD reference point held in lodRange.xyz, and they only
        // ever grow; Remove does not shrink them.
        cell.BoundsMinimum = math.min(
            cell.BoundsMinimum,
            math.min(boundsMinimum, lodRange.xyz)
        );
        cell.BoundsMaximum = math.max(
            cell.BoundsMaximum,
            math.max(boundsMaximum, lodRange.xyz)
        );
        cell.InstanceCount += 1;
        dirty = true;

        // lodRange.w carries two half floats in its bits: the low 16 bits give the start distance
        // and the high 16 bits give the end distance.
        uint packedStartEnd = math.asuint(lodRange.w);
        float startDistance = math.f16tof32(packedStartEnd);
        float endDistance = math.f16tof32(packedStartEnd >> 16);
        // Each batch has one entry per cell; repeat instances widen it to the smallest start
        // distance, the largest end distance and the union of bounds.
        if (!cell.EntryIndexByBatch.TryGetValue(batchIndex, out int entryIndex))
        {
            // Batches doubles when full, from its initial 8 slots to 16 and so on; only the first
            // BatchCount slots are live.
            if (cell.BatchCount == cell.Batches.Length)
                Array.Resize(ref cell.Batches, cell.BatchCount * 2);

            cell.EntryIndexByBatch.Add(batchIndex, cell.BatchCount);
            cell.Batches[cell.BatchCount++] = new BatchCullEntry
            {
                BatchIndex = batchIndex,
                InstanceCount = 1,
                MinimumStartDistance = startDistance,
                MaximumEndDistance = endDistance,
                BoundsMinimum = boundsMinimum,
                BoundsMaximum = boundsMaximum,
            };
        }
        else
        {
            ref BatchCullEntry entry = ref cell.Batches[entryIndex];
            entry.InstanceCount += 1;
            entry.MinimumStartDistance = math.min(entry.MinimumStartDistance, startDistance);
            entry.MaximumEndDistance = math.max(entry.MaximumEndDistance, endDistance);
            entry.BoundsMinimum = math.min(entry.BoundsMinimum, boundsMinimum);
            entry.BoundsMaximum = math.max(entry.BoundsMaximum, boundsMaximum);
        }
    }

    internal void Remove(int batchIndex, float3 position)
    {
        // Nothing changes if the position maps to a missing cell or batch entry, so the cell's
        // instance count is lowered only when an entry was found.
        if (!cellByKey.TryGetValue(GetCellKey(position), out Cell cell))
            return;

        if (!cell.EntryIndexByBatch.TryGetValue(batchIndex, out int entryIndex))
            return;

        dirty = true;
        cell.Batches[entryIndex].InstanceCount -= 1;
        // Swap-remove: the last live entry fills the freed slot and its dictionary index is
        // rewritten, which keeps slots dense; removing slot 1 of 3 moves slot 2 into slot 1.
        if (cell.Batches[entryIndex].InstanceCount == 0)
        {
            cell.EntryIndexByBatch.Remove(batchIndex);
            cell.BatchCount -= 1;
            int moved = cell.BatchCount;
            if (entryIndex != moved)
            {
                BatchCullEntry movedEntry = cell.Batches[moved];
                cell.Batches[entryIndex] = movedEntry;
                cell.EntryIndexByBatch[movedEntry.BatchIndex] = entryIndex;
            }
        }

        // Cell bounds are not shrunk here; a cell that becomes empty is dropped from both
        // collections instead.
        if (--cell.InstanceCount != 0)
            return;

        cellByKey.Remove(cell.Key);
        // Same swap-remove on the cell list; when the removed cell is the last one, it is written
        // onto itself and then cut off.
        Cell lastCell = cells[^1];
        cells[cell.Index] = lastCell;
        lastCell.Index = cell.Index;
        cells.RemoveAt(cells.Count - 1);
    }

    internal bool TryMove(
        int batchIndex,
        float3 oldPosition,
        float3 newPosition,
        float3 boundsMinimum,
        float3 boundsMaximum,
        float4 lodRange
    )
    {
        int2 key = GetCellKey(newPosition);
        // Crossing into another cell becomes a full Remove plus Add, which also records the LOD
        // distances in the new cell.
        if (!key.Equals(GetCellKey(oldPosition)))
        {
            Remove(batchIndex, oldPosition);
            Add(batchIndex, newPosition, boundsMinimum, boundsMaximum, lodRange);
            return true;
        }

        // Within one cell, false means nothing changed: either the batch is not tracked here, or
        // the new bounds already fit inside the entry and the reference point fits inside the
        // cell.
        if (
            !cellByKey.TryGetValue(key, out Cell cell)
            || !cell.EntryIndexByBatch.TryGetValue(batchIndex, out int entryIndex)
        )
            return false;

        ref BatchCullEntry entry = ref cell.Batches[entryIndex];
        float3 referencePoint = lodRange.xyz;
        if (
            math.all(boundsMinimum >= entry.BoundsMinimum)
            & math.all(boundsMaximum <= entry.BoundsMaximum)
            & math.all(referencePoint >= cell.BoundsMinimum)
            & math.all(referencePoint <= cell.BoundsMaximum)
        )
            return false;

        // Bounds are only widened; LOD distances and counts keep their values.
        entry.BoundsMinimum = math.min(entry.BoundsMinimum, boundsMinimum);
        entry.BoundsMaximum = math.max(entry.BoundsMaximum, boundsMaximum);
        cell.BoundsMinimum = math.min(
            cell.BoundsMinimum,
            math.min(boundsMinimum, referencePoint)
        );
        cell.BoundsMaximum = math.max(
            cell.BoundsMaximum,
            math.max(boundsMaximum, referencePoint)
        );
        dirty = true;
        return true;
    }

    internal void Clear()
    {
        // The native arrays are kept; the dirty flag makes the next Pack rewrite them with zero
        // cells.
        cellByKey.Clear();
        cells.Clear();
        dirty = true;
    }

    /// <summary>
    /// Hands out the grid's own arrays, which stay owned by the grid and are released in Dispose;
    /// if nothing has changed since the last call, the same contents are returned.
    /// </summary>
    internal void Pack(out NativeArray<BatchCullCell> cellArray, out NativeArray<BatchCullEntry> entryArray)
    {
        if (dirty)
        {
            int entryCount = 0;
            foreach (Cell cell in cells)
                entryCount += cell.BatchCount;

            packedCells.EnsureCapacity(cells.Count, 16);
            packedEntries.EnsureCapacity(entryCount, 16);
            // Entries are copied cell by cell in list order; two cells holding 2 and 3 batches get
            // starts 0 and 2, and five entries are written.
            int entryStart = 0;
            for (int i = 0; i < cells.Count; i += 1)
            {
                Cell cell = cells[i];
                NativeArray<BatchCullEntry>.Copy(cell.Batches, 0, packedEntries, entryStart, cell.BatchCount);
                // Center and Extents are the midpoint and half size of the min/max box; min
                // (0,0,0) and max (4,2,6) give center (2,1,3) and extents (2,1,3).
                packedCells[i] = new BatchCullCell
                {
                    Center = (cell.BoundsMinimum + cell.BoundsMaximum) * 0.5f,
                    Extents = (cell.BoundsMaximum - cell.BoundsMinimum) * 0.5f,
                    EntryStart = entryStart,
                    EntryCount = cell.BatchCount,
                };
                entryStart += cell.BatchCount;
            }

            dirty = false;
        }

        cellArray = packedCells;
        entryArray = packedEntries;
    }

    public void Dispose()
    {
        packedCells.DisposeIfCreated();
        packedEntries.DisposeIfCreated();
        // Marking dirty makes a Pack after disposal rebuild the arrays instead of returning the
        // released ones.
        dirty = true;
    }

    /// <summary>
    /// The key uses only X and Z: a cell size of 10 gives an inverse of 0.1, so position (25, y,
    /// -3) becomes floor(2.5, -0.3) = (2, -1); negative values floor downward into cell -1, not 0.
    /// </summary>
    private int2 GetCellKey(float3 position) => (int2)math.floor(position.xz * inverseCellSize);

    /// <summary>
    /// Mutable per-cell state shared by reference between the dictionary and the list; Index must
    /// match the cell's slot in the list.
    /// </summary>
    private sealed class Cell
    {
        internal int2 Key;
        internal int Index;
        internal int InstanceCount;
        internal float3 BoundsMinimum;
        internal float3 BoundsMaximum;
        internal int BatchCount;
        internal BatchCullEntry[] Batches = new BatchCullEntry[8];
        /// <summary>
        /// Maps a batch index to its live slot in Batches; the swap-removes in Remove keep it in
        /// step.
        /// </summary>
        internal readonly Dictionary<int, int> EntryIndexByBatch = new();
    }
}
