using System;
using System.Collections.Generic;
using IndirectRendering.Collections;
using IndirectRendering.Extensions;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace IndirectRendering.Tests;

// The containers the renderer keeps its instances, cells, rows and GPU data in.
public class CollectionsTests
{
    static float4 Lod(float3 reference, float start, float end) =>
        new float4(reference, LodRange.PackDistances(start, end));

    static void Add(BatchCellGrid grid, int batch, float3 position, float start = 0, float end = 100, float3? reference = null) =>
        grid.Add(batch, position, position - 1, position + 1, Lod(reference ?? position, start, end));

    [Fact]
    public void CellGridFilesByFloorAndSwapRemovesEntriesAndCells()
    {
        using var grid = new BatchCellGrid(10);
        // (25, -3) and (21, -9) share key (2, -1); the LOD point (25, 5, -12) widens the cell only.
        Add(grid, 0, new float3(25, 0, -3), reference: new float3(25, 5, -12));
        Add(grid, 1, new float3(21, 0, -9), start: 10, end: 50);
        Add(grid, 0, new float3(28, 0, -1), end: 200);
        // Floor puts (-3, 5) in key (-1, 0) and (3, 5) in key (0, 0); truncation would merge them.
        Add(grid, 2, new float3(-3, 0, 5));
        Add(grid, 3, new float3(3, 0, 5));
        Assert.Equal(3, grid.CellCount);

        grid.Pack(out var cells, out var entries);
        Assert.Equal((0, 2), (cells[0].EntryStart, cells[0].EntryCount));
        Assert.Equal((2, 1), (cells[1].EntryStart, cells[1].EntryCount));
        Assert.Equal((3, 1), (cells[2].EntryStart, cells[2].EntryCount));
        Assert.Equal(new float3(24.5f, 2, -6), cells[0].Center);
        Assert.Equal(new float3(4.5f, 3, 6), cells[0].Extents);
        // A new cell's bounds start at its first object, not at the origin.
        Assert.Equal(new float3(1, 1, 1), cells[2].Extents);
        var first = entries[0];
        Assert.Equal((0, 2, 0f, 200f), (first.BatchIndex, first.InstanceCount, first.MinimumStartDistance, first.MaximumEndDistance));
        Assert.Equal(new float3(29, 1, 0), first.BoundsMaximum);
        Assert.Equal((1, 10f, 50f), (entries[1].BatchIndex, entries[1].MinimumStartDistance, entries[1].MaximumEndDistance));

        // A position in another cell removes nothing.
        grid.Remove(1, new float3(99, 0, 99));
        // Emptying batch 0 moves batch 1 to entry 0; adding batch 1 again must find it there.
        grid.Remove(0, new float3(25, 0, -3));
        grid.Remove(0, new float3(28, 0, -1));
        Add(grid, 1, new float3(22, 0, -8));
        // Emptying cell 1 moves cell 2 into its index; removing that cell must then work.
        grid.Remove(2, new float3(-3, 0, 5));
        grid.Remove(3, new float3(3, 0, 5));
        Assert.Equal(1, grid.CellCount);

        grid.Pack(out cells, out entries);
        Assert.Equal((0, 1), (cells[0].EntryStart, cells[0].EntryCount));
        Assert.Equal((1, 2), (entries[0].BatchIndex, entries[0].InstanceCount));

        // A cell grows past its first 8 batch entries.
        for (var batch = 10; batch < 19; batch++)
            Add(grid, batch, new float3(-50, 0, -50));
        grid.Pack(out cells, out entries);
        Assert.Equal((1, 9), (cells[1].EntryStart, cells[1].EntryCount));
        Assert.Equal(18, entries[9].BatchIndex);
    }

    [Fact]
    public void CellGridTryMoveGrowsOrMovesOnlyWhenNeeded()
    {
        using var grid = new BatchCellGrid(10);
        var at = new float3(5, 0, 5);
        Add(grid, 0, at);
        var lod = Lod(at, 0, 100);

        // Same cell, bounds and reference point already inside, or an unknown batch: no change.
        Assert.False(grid.TryMove(0, at, at + 0.5f, at - 0.5f, at + 0.5f, lod));
        Assert.False(grid.TryMove(7, at, at, at - 5, at + 5, lod));

        // Same cell, larger bounds: entry and cell grow.
        Assert.True(grid.TryMove(0, at, at, at - 1, at + new float3(3, 1, 1), lod));
        // Same cell, bounds inside but the reference point outside: only the cell grows.
        Assert.True(grid.TryMove(0, at, at, at - 1, at + 1, Lod(new float3(5, 9, 5), 0, 100)));
        grid.Pack(out var cells, out var entries);
        Assert.Equal(new float3(8, 1, 6), entries[0].BoundsMaximum);
        Assert.Equal(new float3(8, 9, 6), cells[0].Center + cells[0].Extents);

        // Into another cell: the old cell goes and the new one holds the object.
        var next = new float3(15, 0, 5);
        Assert.True(grid.TryMove(0, at, next, next - 1, next + 1, Lod(next, 0, 100)));
        Assert.Equal(1, grid.CellCount);
        grid.Pack(out cells, out entries);
        Assert.Equal(next, cells[0].Center);
        Assert.Equal((0, 1), (entries[0].BatchIndex, entries[0].InstanceCount));
    }

    [Fact]
    public void SlotAllocatorReusesLifoAndStalesOldHandles()
    {
        var slots = new GenerationalSlotAllocator();
        var a = slots.Allocate();
        slots.Allocate();
        var c = slots.Allocate();
        Assert.Equal("0:1", a.ToString());

        Assert.True(slots.Release(a));
        Assert.True(slots.Release(c));
        Assert.False(slots.Release(a));
        Assert.Equal((3, 1), (slots.HighWaterMark, slots.LiveCount));

        // Last released first, at a new generation; the old handle stays stale.
        Assert.Equal("2:2", slots.Allocate().ToString());
        var reused = slots.Allocate();
        Assert.Equal("0:2", reused.ToString());
        Assert.True(reused != a);
        Assert.False(slots.Contains(a));
        Assert.Throws<InvalidOperationException>(() => slots.GetSlotIndex(a));
        Assert.Equal(0, slots.GetSlotIndex(reused));
        Assert.False(slots.Contains(GenerationalHandle.Invalid));
        Assert.Equal("Invalid", GenerationalHandle.Invalid.ToString());

        // After Clear, index 0 comes back at a generation no earlier handle has.
        slots.Clear();
        Assert.Equal((0, 0), (slots.HighWaterMark, slots.LiveCount));
        var fresh = slots.Allocate();
        Assert.Equal("0:3", fresh.ToString());
        Assert.False(slots.Contains(reused));
        Assert.Equal(1, slots.HighWaterMark);
    }

    [Fact]
    public void RangeAllocatorFirstFitsAndTrimsTheEnd()
    {
        var rows = new ContiguousRangeAllocator();
        Assert.Equal(0, rows.Allocate(1));
        Assert.Equal(1, rows.Allocate(1));
        Assert.Equal(2, rows.Allocate(2));
        Assert.Equal(4, rows.Allocate(1));
        rows.Free(0, 1);
        rows.Free(2, 2);
        Assert.Equal(5, rows.End);

        // Free slots 0, 2 and 3: the used slot 1 splits them, so 2 slots fit first at 2.
        Assert.Equal(2, rows.Allocate(2));
        Assert.Equal(0, rows.Allocate(1));
        Assert.Equal(5, rows.Allocate(1));

        // Freeing the tail trims End to one past the last used slot; a middle free does not.
        rows.Free(4, 2);
        Assert.Equal(4, rows.End);
        rows.Free(1, 1);
        Assert.Equal(4, rows.End);
        rows.Free(2, 2);
        Assert.Equal(1, rows.End);
    }

    static int[] Read(GraphicsBuffer buffer)
    {
        var data = new int[buffer.count];
        buffer.GetData(data);
        return data;
    }

    [Fact]
    public void StagedBufferSendsRunsAndMergedGaps()
    {
        using var staged = new StagedGraphicsBuffer<int>(16);
        for (var i = 0; i < 4; i++)
            staged.Set(i, i + 1);
        // Allocation sends the first count slots only.
        Assert.True(staged.Upload(3));
        Assert.Equal(new[] { 1, 2, 3, 0 }, Read(staged.Buffer));
        // Slot 3 stays dirty for an Upload that takes it in, and a slot past the GPU buffer
        // waits for the Upload that grows it.
        Assert.False(staged.Upload(4));
        Assert.Equal(4, Read(staged.Buffer)[3]);
        staged.Set(5, 6);
        Assert.False(staged.Upload(4));

        Assert.True(staged.Upload(6000));
        var buffer = staged.Buffer;
        Assert.Equal(8192, buffer.count);
        Assert.Equal((4, 6), (Read(buffer)[3], Read(buffer)[5]));

        // Mark the GPU copy to see which slots an update re-sends.
        buffer.SetData(Array.ConvertAll(new int[buffer.count], _ => -1));
        staged.Set(10, 11);
        staged.Set(100, 101);
        // An int gives a merge gap of 4096 slots, so 5000 is a run of its own.
        staged.Set(5000, 5001);
        Assert.False(staged.Upload(6000));
        Assert.Same(buffer, staged.Buffer);
        var data = Read(buffer);
        Assert.Equal((-1, 11, 0, 101, -1), (data[9], data[10], data[50], data[100], data[101]));
        Assert.Equal((-1, 5001, -1), (data[3000], data[5000], data[5001]));

        // Sent slots are clean again: only the newly set slot goes, then nothing.
        buffer.SetData(new[] { -1 }, 0, 10, 1);
        staged.Set(11, 12);
        Assert.False(staged.Upload(6000));
        Assert.False(staged.Upload(6000));
        data = Read(buffer);
        Assert.Equal((-1, 12), (data[10], data[11]));
    }

    [Fact]
    public void OverrideStoreReservesZeroReusesLifoAndClearsReleasedSlots()
    {
        using var store = new InstanceOverrideStore<Vector4>();
        for (var i = 1; i <= 3; i++)
        {
            Assert.Equal(i, store.Allocate());
            store.Update(i, new Vector4(i, i, i, i));
        }
        Assert.True(store.TryUpload());

        store.Release(0);
        store.Release(1);
        store.Release(2);
        Assert.False(store.TryUpload());
        var data = new Vector4[4];
        store.Buffer.GetData(data);
        Assert.Equal(new[] { Vector4.zero, Vector4.zero, Vector4.zero, new Vector4(3, 3, 3, 3) }, data);

        // Slot 0 never enters the free list.
        Assert.Equal(2, store.Allocate());
        Assert.Equal(1, store.Allocate());
        Assert.Equal(4, store.Allocate());

        store.Reset();
        Assert.Null(store.Buffer);
        Assert.Equal(1, store.Allocate());
        Assert.True(store.TryUpload());
    }

    [Fact]
    public void SortedListsUnionContainAndCompare()
    {
        var result = new List<int>();
        new List<int> { 1, 3, 5 }.UnionSorted(new List<int> { 3, 4 }, result);
        Assert.Equal(new[] { 1, 3, 4, 5 }, result);
        new List<int> { 1 }.UnionSorted(new List<int> { 2, 7, 9 }, result);
        Assert.Equal(new[] { 1, 2, 7, 9 }, result);

        var list = new List<int> { 1, 3, 4, 5 };
        Assert.True(list.ContainsSorted(new List<int> { 3, 5 }));
        Assert.True(list.ContainsSorted(new List<int>()));
        Assert.False(list.ContainsSorted(new List<int> { 3, 6 }));
        Assert.False(list.ContainsSorted(new List<int> { 0 }));

        Assert.True(list.SequenceEquals(new List<int> { 1, 3, 4, 5 }));
        Assert.False(list.SequenceEquals(new List<int> { 1, 3, 4 }));
        Assert.False(list.SequenceEquals(new List<int> { 1, 3, 4, 6 }));
    }
}
