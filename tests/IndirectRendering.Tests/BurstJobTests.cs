/*
 * Runs the culling, moved-instance, merge and Burst-check jobs on small hand-built inputs and
 * checks their outputs against numbers traced by hand. Run builds one cull cell per entry and
 * sizes every per-row output from the highest view row and the batch count. It then schedules
 * MarkVisibleBatchesJob with one view per work item and hands back the arrays wrapped in Cull,
 * whose helpers read the used prefix of each row. MovedJob and Slots share one fixed scene in
 * which component 7 maps to slots 0 and 2, so each moved-instance test changes only the output
 * capacity.
 */
using IndirectRendering.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace IndirectRendering.Tests;

// The Burst jobs, run as managed code on the stand-in through Run/Schedule as the main
// assembly calls them.
public class BurstJobTests
{
    /// <summary>
    /// Builds a one-instance entry whose bounds are a cube of half-size 1 around the center, with
    /// an LOD window from 0 to end; a center of (50,0,0) therefore spans x 49 to 51.
    /// </summary>
    static BatchCullEntry Entry(int batch, float3 center, float end = 1000f) => new BatchCullEntry
    {
        BatchIndex = batch, InstanceCount = 1, MinimumStartDistance = 0, MaximumEndDistance = end,
        BoundsMinimum = center - 1, BoundsMaximum = center + 1,
    };

    /// <summary>
    /// Holds the job's outputs. Draws and Keys are row-major with a stride of BatchCount per row,
    /// and GroupCounts has a stride of GroupCount. DrawCounts and KeyCounts say how much of each
    /// row is used.
    /// </summary>
    sealed class Cull
    {
        public NativeArray<BatchDraw> Draws;
        public NativeArray<int> DrawCounts, Keys, KeyCounts, GroupCounts;
        public NativeArray<BatchDraw> RowBounds;
        public int BatchCount, GroupCount;

        public int[] RowKeys(int row)
        {
            // Only the first KeyCounts[row] keys of the row are read, so the rest of the row's
            // BatchCount-wide slice is ignored.
            var keys = new int[KeyCounts[row]];
            for (var i = 0; i < keys.Length; i++)
                keys[i] = Keys[row * BatchCount + i];
            return keys;
        }

        public int[] RowDraws(int row)
        {
            // Returns batch indexes rather than whole records, so tests compare plain int arrays;
            // for row 1 the slice starts at index BatchCount.
            var draws = new int[DrawCounts[row]];
            for (var i = 0; i < draws.Length; i++)
                draws[i] = Draws[row * BatchCount + i].BatchIndex;
            return draws;
        }
    }

    // One cell per entry, so each entry is tested on its own.
    static Cull Run(BatchCullEntry[] entries, BatchCullView[] views, float4[] planes,
        BatchCullFlags[] flags, int[] groups, int[] layerBits, int groupCount)
    {
        // Center and extents are recovered from the entry bounds: min −1 and max 1 give center 0
        // and extents 1, and each cell owns exactly its own entry.
        var cells = new BatchCullCell[entries.Length];
        for (var i = 0; i < entries.Length; i++)
            cells[i] = new BatchCullCell
            {
                Center = (entries[i].BoundsMinimum + entries[i].BoundsMaximum) * 0.5f,
                Extents = (entries[i].BoundsMaximum - entries[i].BoundsMinimum) * 0.5f,
                EntryStart = i, EntryCount = 1,
            };
        // The row count is the highest Row plus one, so views with rows 0 and 1 give two rows and
        // a view may reuse a row.
        var rows = 0;
        foreach (var view in views)
            rows = math.max(rows, view.Row + 1);
        // Flags has one element per batch, so its length sets the stride of the Draws and Keys
        // rows.
        var batchCount = flags.Length;
        // GroupCounts gets at least one element, so a group count of 0, as in the sphere and plane
        // test, still allocates a valid array.
        var result = new Cull
        {
            BatchCount = batchCount, GroupCount = groupCount,
            Draws = new NativeArray<BatchDraw>(rows * batchCount, Allocator.Persistent),
            DrawCounts = new NativeArray<int>(rows, Allocator.Persistent),
            Keys = new NativeArray<int>(rows * batchCount, Allocator.Persistent),
            KeyCounts = new NativeArray<int>(rows, Allocator.Persistent),
            GroupCounts = new NativeArray<int>(math.max(1, rows * groupCount), Allocator.Persistent),
            RowBounds = new NativeArray<BatchDraw>(rows, Allocator.Persistent),
        };
        // Scheduled with one view per work item and completed at once, so the returned arrays are
        // filled before any assertion reads them.
        new MarkVisibleBatchesJob
        {
            Cells = new NativeArray<BatchCullCell>(cells, Allocator.Persistent),
            Entries = new NativeArray<BatchCullEntry>(entries, Allocator.Persistent),
            Views = new NativeArray<BatchCullView>(views, Allocator.Persistent),
            Planes = new NativeArray<float4>(planes, Allocator.Persistent),
            BatchFlags = new NativeArray<BatchCullFlags>(flags, Allocator.Persistent),
            BatchGroups = new NativeArray<int>(groups, Allocator.Persistent),
            BatchLayerBits = new NativeArray<int>(layerBits, Allocator.Persistent),
            CellCount = cells.Length,
            BatchCount = batchCount,
            GroupCount = groupCount,
            Draws = result.Draws,
            DrawCounts = result.DrawCounts,
            Keys = result.Keys,
            KeyCounts = result.KeyCounts,
            GroupCounts = result.GroupCounts,
            RowBounds = result.RowBounds,
        }.Schedule(views.Length, 1).Complete();
        return result;
    }

    [Fact]
    public void MarkVisibleBatches_AppliesLayerFlagAndGroupRules()
    {
        const BatchCullFlags caster = BatchCullFlags.ShadowCaster;
        // Multi-draw batches are also shadow casters, so they pass the shadow row's required flag
        // and only its excluded flag removes them.
        const BatchCullFlags multiDraw = BatchCullFlags.ShadowCaster | BatchCullFlags.MultiDrawCaster;
        // Batch 4 lies far away on layer 5; batch 5 is no shadow caster.
        var result = Run(
            new[]
            {
                Entry(0, 0), Entry(1, 0), Entry(2, 0), Entry(3, 0), Entry(4, new float3(50, 0, 0)),
                Entry(5, 0),
            },
            new[]
            {
                new BatchCullView { Row = 0, LodScale = 1, CullingMask = -1 },
                new BatchCullView
                {
                    Row = 1, LodScale = 1, CullingMask = 1,
                    RequiredFlags = BatchCullFlags.ShadowCaster,
                    ExcludedFlags = BatchCullFlags.MultiDrawCaster,
                },
            },
            new float4[0],
            new[] { caster, multiDraw, multiDraw, multiDraw, caster, BatchCullFlags.None },
            new[] { -1, 0, 1, 1, -1, -1 },
            new[] { 1, 1, 1, 1, 1 << 5, 1 },
            2);

        // The plain row draws and keys every batch; its group counts still count members.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, result.RowDraws(0));
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, result.RowKeys(0));
        // GroupCounts is indexed by row × GroupCount + group: batch 1 alone in group 0 and batches
        // 2 and 3 in group 1 give 1 and 2.
        Assert.Equal(new[] { 1, 2 }, new[] { result.GroupCounts[0], result.GroupCounts[1] });
        // The shadow row: layer 5 and the non-caster are skipped, excluded members give one
        // ascending ~group key per group ahead of the drawn batch.
        Assert.Equal(new[] { 0 }, result.RowDraws(1));
        // Keys ~1 and ~0 are −2 and −1, so in ascending order they come before batch index 0.
        Assert.Equal(new[] { ~1, ~0, 0 }, result.RowKeys(1));
        // Row 1 starts at index 2 with a GroupCount of 2, and its counts equal row 0's because
        // excluded members are counted even when not drawn.
        Assert.Equal(new[] { 1, 2 }, new[] { result.GroupCounts[2], result.GroupCounts[3] });
        // Excluded batches widen the row bounds; the skipped far batch does not.
        Assert.Equal(0, result.RowBounds[1].BatchIndex);
        // Batches 0 to 3 all span −1 to 1, so the shadow row's bounds stop at 1, while the far
        // batch 4 stretches row 0 to 51.
        Assert.Equal(new Vector3(1, 1, 1), result.RowBounds[1].Bounds.max);
        Assert.Equal(new Vector3(51, 1, 1), result.RowBounds[0].Bounds.max);
    }

    [Fact]
    public void MarkVisibleBatches_TestsSpherePlanesAndPaddedLodWindow()
    {
        var none = BatchCullFlags.None;
        // Batch 2 sits 49 units from the origin with an LOD end of 10.
        var result = Run(
            new[] { Entry(0, 0), Entry(1, new float3(100, 0, 0)), Entry(2, new float3(0, 0, 50), 10) },
            new[]
            {
                new BatchCullView { Row = 0, LodScale = 1, CullingMask = -1, Sphere = new float4(0, 0, 0, 20) },
                new BatchCullView { Row = 1, LodScale = 1, CullingMask = -1, PlaneStart = 0, PlaneCount = 1 },
                new BatchCullView { Row = 2, LodScale = 1, CullingMask = -1 },
                new BatchCullView { Row = 3, LodScale = 1, CullingMask = -1, LodPadding = 45 },
                new BatchCullView { Row = 4, LodScale = 6, CullingMask = -1 },
            },
            new[] { new float4(1, 0, 0, -50) },
            new[] { none, none, none }, new[] { -1, -1, -1 }, new[] { 1, 1, 1 }, 0);

        // The sphere of radius 20 keeps only batch 0; batch 1 at 100 and batch 2, whose nearest
        // face is at 49, both lie outside it.
        Assert.Equal(new[] { 0 }, result.RowDraws(0));
        // The plane x − 50 ≥ 0 passes batch 1, which spans x 99 to 101, and cuts batches 0 and 2,
        // whose x reaches only 1.
        Assert.Equal(new[] { 1 }, result.RowDraws(1));
        // With no sphere or planes only the LOD window cuts, and batch 2 at 49 lies past its end
        // of 10.
        Assert.Equal(new[] { 0, 1 }, result.RowDraws(2));
        // A padding of 45 covers the 39 units between that end and the distance of 49, so batch 2
        // comes back.
        Assert.Equal(new[] { 0, 1, 2 }, result.RowDraws(3));
        // A LodScale of 6 also admits batch 2 without any padding, so a larger scale widens the
        // LOD window.
        Assert.Equal(new[] { 0, 1, 2 }, result.RowDraws(4));
    }

    /// <summary>
    /// Builds the job over one fixed scene. Component 7 maps to slots 0 and 2 and gets the turn,
    /// while component 8 gets the identity and has no slots, so at most two records come out. Batch
    /// 0's bounds have center 0 and extents (2,1,0); batch 1's have center (1,0,0) and extents 1.
    /// </summary>
    static CollectMovedInstancesJob MovedJob(int movedCapacity, NativeArray<InstanceSlot> slots,
        out NativeArray<MovedInstance> moved, out NativeArray<int> count)
    {
        // The multi-hash map lets one component id map to several slots, here one per batch.
        var map = new NativeParallelMultiHashMap<int, int>(4, Allocator.Persistent);
        map.Add(7, 0);
        map.Add(7, 2);
        // A 90 degree turn about Z, moved to (1,2,3).
        var turn = new float4x4(new float4(0, 1, 0, 0), new float4(-1, 0, 0, 0),
            new float4(0, 0, 1, 0), new float4(1, 2, 3, 1));
        var identity = new float4x4(new float4(1, 0, 0, 0), new float4(0, 1, 0, 0),
            new float4(0, 0, 1, 0), new float4(0, 0, 0, 1));
        moved = new NativeArray<MovedInstance>(movedCapacity, Allocator.Persistent);
        count = new NativeArray<int>(1, Allocator.Persistent);
        return new CollectMovedInstancesJob
        {
            ComponentIds = new NativeArray<int>(new[] { 7, 8 }, Allocator.Persistent),
            LocalToWorld = new NativeArray<float4x4>(new[] { turn, identity }, Allocator.Persistent),
            ComponentSlots = map,
            Slots = slots,
            BatchBoundsCenters = new NativeArray<float3>(new[] { new float3(0), new float3(1, 0, 0) }, Allocator.Persistent),
            BatchBoundsExtents = new NativeArray<float3>(new[] { new float3(2, 1, 0), new float3(1) }, Allocator.Persistent),
            Moved = moved,
            MovedCount = count,
        };
    }

    /// <summary>
    /// Slot 1 stays default and belongs to no component. Slot 0 carries override 3 and LOD
    /// distances 1.5, and slot 2 holds a stored position of 9 that should come back as the previous
    /// position.
    /// </summary>
    static NativeArray<InstanceSlot> Slots() => new NativeArray<InstanceSlot>(new[]
    {
        new InstanceSlot { ComponentId = 7, BatchIndex = 0, OverrideIndex = 3, LodDistances = 1.5f },
        default,
        new InstanceSlot { ComponentId = 7, BatchIndex = 1, Position = new float3(9) },
    }, Allocator.Persistent);

    [Fact]
    public void CollectMovedInstances_BuildsMovedRecordsForEverySlot()
    {
        var slots = Slots();
        // Run executes on the calling thread, so the outputs are ready when it returns.
        MovedJob(4, slots, out var moved, out var count).Run();

        Assert.Equal(2, count[0]);
        // The order of the two records is not fixed, so they are told apart by slot.
        var first = moved[0].Slot == 0 ? moved[0] : moved[1];
        var second = moved[0].Slot == 0 ? moved[1] : moved[0];
        Assert.Equal(2, second.Slot);
        Assert.Equal(new float3(9), second.PreviousPosition);
        // With room for every record, the job also writes the new position back into the slot,
        // which makes it the previous position on the next run.
        Assert.Equal(new float3(1, 2, 3), slots[2].Position);
        // A 90 degree turn about Z maps extents (2,1,0) to (1,2,0).
        Assert.True(math.all(math.abs(first.BoundsExtents - new float3(1, 2, 0)) < 1e-5f));
        // Batch 0's bounds center at the origin lands on the translation (1,2,3).
        Assert.True(math.all(math.abs(first.BoundsCenter - new float3(1, 2, 3)) < 1e-5f));
        // Row 3 carries the LOD reference point and distances, the override and batch + 1.
        Assert.Equal(new float4(1, 2, 3, 1.5f),
            new float4(first.ObjectToWorld.c0.w, first.ObjectToWorld.c1.w, first.ObjectToWorld.c2.w, first.ObjectToWorld.c3.w));
        Assert.Equal(3f, first.WorldToObject.c0.w);
        Assert.Equal(2f, second.WorldToObject.c1.w);
        // Multiplying the new position by WorldToObject gives the origin, so its affine rows hold
        // the inverse of the turn; .xyz drops the w that row 3 produces.
        var local = math.mul(first.WorldToObject, new float4(1, 2, 3, 1)).xyz;
        Assert.True(math.all(math.abs(local) < 1e-5f));
    }

    [Fact]
    public void CollectMovedInstances_OnlyCountsWhenTheOutputIsShort()
    {
        var slots = Slots();
        // A capacity of 1 is smaller than the two moves.
        MovedJob(1, slots, out var moved, out var count).Run();

        // The count still reports both moves, which tells the caller how large an output it needs.
        Assert.Equal(2, count[0]);
        Assert.Equal(0, moved[0].Slot + moved[0].BatchIndex);
        // Slot 2 keeps its stored position of 9, so a rerun with enough room still reports the
        // move from 9.
        Assert.Equal(new float3(9), slots[2].Position);
    }

    [Fact]
    public void MergeBatchVisibility_CombinesRows()
    {
        var result = new NativeArray<byte>(2, Allocator.Persistent);
        var minimum = new NativeArray<float3>(2, Allocator.Persistent);
        var maximum = new NativeArray<float3>(2, Allocator.Persistent);
        // Scheduled with one work item per batch.
        new MergeBatchVisibilityJob
        {
            // Visibility holds one byte per row and batch, and RowOffsets give each row's start,
            // so row 0 is indexes 0 and 1 and row 1 is indexes 2 and 3.
            Visibility = new NativeArray<byte>(new byte[] { 0, 1, 1, 0 }, Allocator.Persistent),
            BoundsMinimum = new NativeArray<float3>(new[] { new float3(0), new float3(5), new float3(-1), new float3(6) }, Allocator.Persistent),
            BoundsMaximum = new NativeArray<float3>(new[] { new float3(1), new float3(7), new float3(2), new float3(8) }, Allocator.Persistent),
            RowOffsets = new NativeArray<int>(new[] { 0, 2 }, Allocator.Persistent),
            RowCount = 2,
            Result = result,
            ResultMinimum = minimum,
            ResultMaximum = maximum,
        }.Schedule(2, 1).Complete();

        // A batch is visible if any row marks it: batch 0 through row 1 and batch 1 through row 0.
        Assert.Equal(new byte[] { 1, 1 }, new[] { result[0], result[1] });
        Assert.Equal(new float3(-1), minimum[0]);
        Assert.Equal(new float3(2), maximum[0]);
        Assert.Equal(new float3(5), minimum[1]);
        // Bounds are merged over all rows whatever their visibility; batch 1 takes its max of 8
        // from row 1, where it is not visible.
        Assert.Equal(new float3(8), maximum[1]);
    }

    [Fact]
    public void CheckBursted_LeavesTheFlagAtZeroAsManagedCode()
    {
        var flag = new NativeArray<int>(1, Allocator.TempJob);
        // Run as managed code, the job leaves the flag at its initial 0; the TempJob array is
        // disposed after it is read.
        new CheckBurstedJob { Flag = flag }.Run();
        Assert.Equal(0, flag[0]);
        flag.Dispose();
    }
}
