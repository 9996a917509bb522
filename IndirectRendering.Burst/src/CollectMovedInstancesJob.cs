/*
 * Builds a MovedInstance record for every slot owned by each listed component, from that
 * component's new local-to-world matrix. ComponentIds and LocalToWorld are parallel arrays, and
 * ComponentSlots maps a component id to any number of slot indices. A first pass counts the
 * records and stores the count in MovedCount[0]. If Moved has room, a second pass fills it in the
 * same order. That pass also writes each slot's new Position back into Slots.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace IndirectRendering.Burst
{
    [BurstCompile]
    public struct CollectMovedInstancesJob : IJob
    {
        /// <summary>
        /// Per-component values computed once and shared by all of that component's slots.
        /// </summary>
        readonly struct ComponentTransform
        {
            public readonly float4x4 LocalToWorld;
            public readonly float4x4 WorldToObject;
            public readonly float3 AbsoluteX;
            public readonly float3 AbsoluteY;
            public readonly float3 AbsoluteZ;

            public ComponentTransform(float4x4 localToWorld)
            {
                // Only the upper 3x3 is inverted, so the matrix is treated as affine and must not
                // be singular.
                var matrix = new float3x3(localToWorld.c0.xyz, localToWorld.c1.xyz, localToWorld.c2.xyz);
                var inverse = math.inverse(matrix);

                LocalToWorld = localToWorld;
                // The inverse translation is -inverse * t. For a pure translation t = (5,0,0), the
                // last column becomes (-5,0,0,1).
                WorldToObject = new float4x4(
                    new float4(inverse.c0, 0.0f),
                    new float4(inverse.c1, 0.0f),
                    new float4(inverse.c2, 0.0f),
                    new float4(-math.mul(inverse, localToWorld.c3.xyz), 1.0f)
                );
                // Absolute columns turn a local box's extents into world-axis extents. Under a
                // scale of 2 on x, extents (1,1,1) become (2,1,1).
                AbsoluteX = math.abs(matrix.c0);
                AbsoluteY = math.abs(matrix.c1);
                AbsoluteZ = math.abs(matrix.c2);
            }
        }

        [ReadOnly] public NativeArray<int> ComponentIds;
        [ReadOnly] public NativeArray<float4x4> LocalToWorld;
        [ReadOnly] public NativeParallelMultiHashMap<int, int> ComponentSlots;
        public NativeArray<InstanceSlot> Slots;
        [ReadOnly] public NativeArray<float3> BatchBoundsCenters;
        [ReadOnly] public NativeArray<float3> BatchBoundsExtents;
        [WriteOnly] public NativeArray<MovedInstance> Moved;
        public NativeArray<int> MovedCount;

        public void Execute()
        {
            var movedCount = 0;
            // The first pass only counts, so the required size is known before anything is
            // written.
            for (var componentIndex = 0; componentIndex < ComponentIds.Length; componentIndex++)
            {
                if (ComponentSlots.TryGetFirstValue(
                        ComponentIds[componentIndex],
                        out _,
                        out var iterator))
                {
                    movedCount++;
                    while (ComponentSlots.TryGetNextValue(
                               out _,
                               ref iterator))
                    {
                        movedCount++;
                    }
                }
            }

            MovedCount[0] = movedCount;
            // When Moved is too small, nothing is written. MovedCount[0] still holds the full
            // count, so the caller can compare it with Moved.Length.
            if (movedCount > Moved.Length)
            {
                return;
            }

            var outputIndex = 0;
            for (var componentIndex = 0;
                 componentIndex < ComponentIds.Length;
                 componentIndex++)
            {
                if (!ComponentSlots.TryGetFirstValue(
                        ComponentIds[componentIndex],
                        out var slotIndex,
                        out var iterator))
                {
                    // Components with no slots are skipped and produce no output.
                    continue;
                }

                // Build reads and writes Slots, so records come out grouped by component in
                // ComponentIds order.
                var transform = new ComponentTransform(
                    LocalToWorld[componentIndex]
                );
                do
                {
                    Moved[outputIndex] = Build(
                        slotIndex,
                        in transform
                    );
                    outputIndex++;
                } while (ComponentSlots.TryGetNextValue(
                             out slotIndex,
                             ref iterator));
            }
        }

        MovedInstance Build(
            int slotIndex,
            in ComponentTransform transform)
        {
            var slot = Slots[slotIndex];
            var matrix = transform.LocalToWorld;
            var inverse = transform.WorldToObject;
            // The w components of the inverse's first two columns carry the slot's OverrideIndex
            // and BatchIndex + 1 as floats.
            inverse.c0.w = slot.OverrideIndex;
            inverse.c1.w = slot.BatchIndex + 1.0f;
            // The slot's local LOD reference point is moved to world space and packed into the w
            // row of the three axis columns. LodDistances goes into the translation column's w.
            var worldLodReference = math.transform(matrix, slot.LocalLodReference);
            var objectToWorld = matrix;
            objectToWorld.c0.w = worldLodReference.x;
            objectToWorld.c1.w = worldLodReference.y;
            objectToWorld.c2.w = worldLodReference.z;
            objectToWorld.c3.w = slot.LodDistances;
            // The old position must be read before the slot is overwritten, so the record carries
            // both the previous and the new positions.
            var previousPosition = slot.Position;
            slot.Position = matrix.c3.xyz;
            Slots[slotIndex] = slot;
            // Batch bounds are local-space center and extents indexed by the slot's batch. The
            // center is transformed as a point, and the extents go through the absolute axis
            // columns.
            var extents = BatchBoundsExtents[slot.BatchIndex];

            return new MovedInstance
            {
                Slot = slotIndex,
                BatchIndex = slot.BatchIndex,
                PreviousPosition = previousPosition,
                BoundsCenter = math.transform(
                    matrix,
                    BatchBoundsCenters[slot.BatchIndex]
                ),
                BoundsExtents = transform.AbsoluteX * extents.x
                              + transform.AbsoluteY * extents.y
                              + transform.AbsoluteZ * extents.z,
                ObjectToWorld = objectToWorld,
                WorldToObject = inverse
            };
        }
    }
}
