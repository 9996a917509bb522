/*
 * Culls batches for every view in parallel, one Execute per view. Each view first walks the grid
 * cells that pass its sphere and plane tests. Inside those cells it keeps the entries whose LOD
 * window fits the cell's distance from LodOrigin and whose own box is visible, growing a per-batch
 * box from them. Batches that were reached, have the required flags and match the culling mask are
 * then recorded. Each view's row gets draws, group counts, sorted keys, and bounds covering all
 * kept batches.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Jobs;
using UnityEngine;

namespace IndirectRendering.Burst
{
    [BurstCompile]
    public struct MarkVisibleBatchesJob : IJobParallelFor
    {
        /// <summary>
        /// Each cell owns the contiguous range [EntryStart, EntryStart + EntryCount) of Entries.
        /// </summary>
        [ReadOnly] public NativeArray<BatchCullCell> Cells;
        [ReadOnly] public NativeArray<BatchCullEntry> Entries;
        [ReadOnly] public NativeArray<BatchCullView> Views;
        /// <summary>
        /// Planes of all views, concatenated. A view reads PlaneCount planes from PlaneStart.
        /// </summary>
        [ReadOnly] public NativeArray<float4> Planes;
        [ReadOnly] public NativeArray<BatchCullFlags> BatchFlags;
        /// <summary>
        /// Multi-draw group of each batch, or -1.
        /// </summary>
        [ReadOnly] public NativeArray<int> BatchGroups;
        /// <summary>
        /// 1 &lt;&lt; layer of each batch, tested against the view's CullingMask.
        /// </summary>
        [ReadOnly] public NativeArray<int> BatchLayerBits;
        /// <summary>
        /// Cells are iterated up to CellCount, not Cells.Length.
        /// </summary>
        [ReadOnly] public int CellCount;
        [ReadOnly] public int BatchCount;
        [ReadOnly] public int GroupCount;

        // Each view writes only its own row, so writes from distinct views never overlap.
        [NativeDisableParallelForRestriction] public NativeArray<BatchDraw> Draws;
        /// <summary>
        /// DrawCounts[r] counts the draws written from r * BatchCount in Draws.
        /// </summary>
        [NativeDisableParallelForRestriction] public NativeArray<int> DrawCounts;
        /// <summary>
        /// Indexed by row. Holds the union of all kept batches' bounds, including excluded ones.
        /// BatchIndex is the first kept batch, or -1 when none was kept.
        /// </summary>
        [NativeDisableParallelForRestriction] public NativeArray<BatchDraw> RowBounds;
        /// <summary>
        /// Row r's keys start at r * BatchCount, KeyCounts[r] of them, ascending: ~group for the
        /// groups of kept batches with an excluded flag (group 1 → -2, before group 0 → -1), then
        /// the index of every other kept batch.
        /// </summary>
        [NativeDisableParallelForRestriction] public NativeArray<int> Keys;
        /// <summary>
        /// Indexed by row. Gives the number of keys written for that row.
        /// </summary>
        [NativeDisableParallelForRestriction] public NativeArray<int> KeyCounts;
        /// <summary>
        /// GroupCounts[r * GroupCount + g] counts the kept batches of group g in row r.
        /// </summary>
        [NativeDisableParallelForRestriction] public NativeArray<int> GroupCounts;

        /// <summary>
        /// Each view writes only its own Row of every output array. Two views with the same Row
        /// would overwrite each other.
        /// </summary>
        public void Execute(int viewIndex)
        {
            var view = Views[viewIndex];
            // Per-view scratch boxes are allocated with Allocator.Temp, so they exist only for
            // this Execute call.
            var accumulatedBoundsMinimum = new NativeArray<float3>
            (
                BatchCount,
                Allocator.Temp,
                NativeArrayOptions.UninitializedMemory
            );
            var accumulatedBoundsMaximum = new NativeArray<float3>
            (
                BatchCount,
                Allocator.Temp,
                NativeArrayOptions.UninitializedMemory
            );

            for (var batchIndex = 0; batchIndex < BatchCount; batchIndex++)
            {
                // Each box starts inverted (min above max), so minimum.x > maximum.x later means
                // that no entry reached the batch.
                accumulatedBoundsMinimum[batchIndex] = new float3(float.MaxValue);
                accumulatedBoundsMaximum[batchIndex] = new float3(float.MinValue);
            }

            var sphereCenter = view.Sphere.xyz;
            var sphereRadiusSquared = view.Sphere.w * view.Sphere.w;
            for (var cellIndex = 0; cellIndex < CellCount; cellIndex++)
            {
                var cell = Cells[cellIndex];
                // A hidden cell rejects all of its entries without testing them.
                if (!IntersectsView(
                        view,
                        sphereCenter,
                        sphereRadiusSquared,
                        cell.Center,
                        cell.Extents
                    ))
                {
                    continue;
                }

                // Distances from LodOrigin to the nearest and farthest points of the cell box. For
                // offset (10,0,0) and extents (2,2,2), the minimum is 8 and the maximum is about
                // 12.33.
                var offset = math.abs(cell.Center - view.LodOrigin);
                var minimumDistance = math.length(math.max(offset - cell.Extents, 0.0f));
                var maximumDistance = math.length(offset + cell.Extents);
                var entryEnd = cell.EntryStart + cell.EntryCount;
                for (var entryIndex = cell.EntryStart; entryIndex < entryEnd; entryIndex++)
                {
                    var entry = Entries[entryIndex];
                    // An entry is skipped when the whole cell lies outside its [start, end) range
                    // scaled by LodScale and widened by LodPadding on both sides.
                    if (maximumDistance < entry.MinimumStartDistance * view.LodScale - view.LodPadding
                        || minimumDistance >= entry.MaximumEndDistance * view.LodScale + view.LodPadding)
                    {
                        continue;
                    }

                    // An entry keeps its box as min/max corners. It is converted here to
                    // center/extents for the shared visibility test.
                    var entryCenter = (entry.BoundsMinimum + entry.BoundsMaximum) * 0.5f;
                    var entryExtents = (entry.BoundsMaximum - entry.BoundsMinimum) * 0.5f;
                    if (!IntersectsView(
                            view,
                            sphereCenter,
                            sphereRadiusSquared,
                            entryCenter,
                            entryExtents
                        ))
                    {
                        continue;
                    }

                    var batchIndex = entry.BatchIndex;
                    // Batches are merged from every visible entry across all cells, so one batch
                    // may cover several disjoint entries.
                    accumulatedBoundsMinimum[batchIndex] = math.min(
                        accumulatedBoundsMinimum[batchIndex],
                        entry.BoundsMinimum
                    );
                    accumulatedBoundsMaximum[batchIndex] = math.max(
                        accumulatedBoundsMaximum[batchIndex],
                        entry.BoundsMaximum
                    );
                }
            }

            // Each row reserves BatchCount draw slots, which is enough because each batch yields
            // at most one draw.
            var drawStart = view.Row * BatchCount;
            var drawCount = 0;
            var rowBoundsBatch = -1;
            var rowBoundsMinimum = new float3(float.MaxValue);
            var rowBoundsMaximum = new float3(float.MinValue);
            var groupStart = view.Row * GroupCount;
            for (var group = 0; group < GroupCount; group++)
            {
                // The row is cleared first because only kept, grouped batches increment it below.
                GroupCounts[groupStart + group] = 0;
            }

            // Groups with a kept, excluded batch; each gets one key below.
            var excludedGroups = new NativeArray<bool>(
                GroupCount,
                Allocator.Temp,
                NativeArrayOptions.ClearMemory
            );

            for (var batchIndex = 0; batchIndex < BatchCount; batchIndex++)
            {
                var minimum = accumulatedBoundsMinimum[batchIndex];
                var maximum = accumulatedBoundsMaximum[batchIndex];
                var flags = BatchFlags[batchIndex];
                // A batch is skipped when no entry reached it, any required flag is missing, or
                // its layer is outside the view's culling mask.
                if (minimum.x > maximum.x
                    || (flags & view.RequiredFlags) != view.RequiredFlags
                    || (BatchLayerBits[batchIndex] & view.CullingMask) == 0)
                {
                    continue;
                }

                // Group counts include excluded batches, and a group of -1 is not counted.
                var group = BatchGroups[batchIndex];
                if (group >= 0)
                {
                    GroupCounts[groupStart + group]++;
                }

                // The first kept batch is the lowest index because the loop ascends.
                if (rowBoundsBatch < 0)
                {
                    rowBoundsBatch = batchIndex;
                }

                rowBoundsMinimum = math.min(rowBoundsMinimum, minimum);
                rowBoundsMaximum = math.max(rowBoundsMaximum, maximum);
                // Excluded batches add to the row bounds and group counts but get no draw. Those
                // without a group leave no key at all.
                if ((flags & view.ExcludedFlags) != 0)
                {
                    if (group >= 0)
                    {
                        excludedGroups[group] = true;
                    }

                    continue;
                }

                // Draws are written in ascending batch index, which the key list relies on.
                Draws[drawStart + drawCount] = new BatchDraw
                {
                    Bounds = ToBounds(minimum, maximum),
                    BatchIndex = batchIndex
                };
                drawCount++;
            }

            DrawCounts[view.Row] = drawCount;
            var keyStart = view.Row * BatchCount;
            var keyCount = 0;
            // Descending groups give ascending keys: ~2 = -3 comes before ~0 = -1.
            for (var group = GroupCount - 1; group >= 0; group--)
            {
                if (excludedGroups[group])
                {
                    // Each group appears once, however many excluded batches it holds.
                    Keys[keyStart + keyCount++] = ~group;
                }
            }

            // The drawn batches, already ascending, follow the group keys.
            for (var drawIndex = 0; drawIndex < drawCount; drawIndex++)
            {
                Keys[keyStart + keyCount++] = Draws[drawStart + drawIndex].BatchIndex;
            }

            KeyCounts[view.Row] = keyCount;
            // A row with no kept batch gets default Bounds and BatchIndex -1.
            RowBounds[view.Row] = new BatchDraw
            {
                Bounds = rowBoundsBatch >= 0 ? ToBounds(rowBoundsMinimum, rowBoundsMaximum) : new Bounds(),
                BatchIndex = rowBoundsBatch
            };
        }

        /// <summary>
        /// UnityEngine.Bounds takes a center and a full size, so size is maximum - minimum, not
        /// half of it.
        /// </summary>
        static Bounds ToBounds(float3 minimum, float3 maximum)
        {
            return new Bounds(
                ((minimum + maximum) * 0.5f),
                (maximum - minimum)
            );
        }

        /// <summary>
        /// The sphere test applies only when the radius is positive. A box passes when its nearest
        /// point lies within the radius. The plane test then decides.
        /// </summary>
        bool IntersectsView(
            BatchCullView view,
            float3 sphereCenter,
            float sphereRadiusSquared,
            float3 center,
            float3 extents)
        {
            // Per-axis gap between the sphere center and the box, zero on axes where the center
            // lies inside the box's span.
            var sphereDistance = math.max(math.abs(center - sphereCenter) - extents, 0.0f);
            if (view.Sphere.w > 0.0f && math.lengthsq(sphereDistance) > sphereRadiusSquared)
            {
                return false;
            }

            return IntersectsPlanes(center, extents, view.PlaneStart, view.PlaneCount);
        }

        /// <summary>
        /// Rejects the box when it lies wholly on the negative side of any plane, and passes when
        /// PlaneCount is zero. For plane (1,0,0,0), center (-3,0,0) and extents (2,2,2), the
        /// projected radius is 2 and -3 &lt; -2, so the box is culled.
        /// </summary>
        bool IntersectsPlanes(float3 center, float3 extents, int planeStart, int planeCount)
        {
            var planeEnd = planeStart + planeCount;
            for (var planeIndex = planeStart; planeIndex < planeEnd; planeIndex++)
            {
                var plane = Planes[planeIndex];
                var radius = math.dot(math.abs(plane.xyz), extents);
                if (math.dot(plane.xyz, center) + plane.w < -radius)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
