/*
 * Plain data structs shared by the moved-instance and batch-culling jobs.
 */
using Unity.Mathematics;
using UnityEngine;

namespace IndirectRendering.Burst
{
    /// <summary>
    /// Per-slot state. CollectMovedInstancesJob reads it and rewrites Position on every move.
    /// </summary>
    public struct InstanceSlot
    {
        public int ComponentId;
        public int BatchIndex;
        public int OverrideIndex;
        /// <summary>
        /// Packed unchanged into the w of ObjectToWorld's translation column.
        /// </summary>
        public float LodDistances;
        public float3 LocalLodReference;
        public float3 Position;
    }

    public struct MovedInstance
    {
        public int Slot;
        public int BatchIndex;
        public float3 PreviousPosition;
        public float3 BoundsCenter;
        public float3 BoundsExtents;
        /// <summary>
        /// Affine matrix whose w row carries the world LOD reference point and LodDistances.
        /// </summary>
        public float4x4 ObjectToWorld;
        /// <summary>
        /// The w of its first two columns carries OverrideIndex and BatchIndex + 1.
        /// </summary>
        public float4x4 WorldToObject;
    }

    public struct BatchCullView
    {
        /// <summary>
        /// The xyz part is the center and w is the radius. A radius of zero or less disables the
        /// sphere test.
        /// </summary>
        public float4 Sphere;
        public float3 LodOrigin;
        /// <summary>
        /// Multiplies both ends of each entry's LOD window.
        /// </summary>
        public float LodScale;
        /// <summary>
        /// World units added to both ends of the LOD window.
        /// </summary>
        public float LodPadding;
        public int PlaneStart;
        public int PlaneCount;
        /// <summary>
        /// Selects this view's output row in every per-row array.
        /// </summary>
        public int Row;
        public BatchCullFlags RequiredFlags;
        public BatchCullFlags ExcludedFlags;
        /// <summary>
        /// Layer mask tested against each batch's layer bit; -1 keeps every layer.
        /// </summary>
        public int CullingMask;
    }

    public struct BatchCullCell
    {
        public float3 Center;
        public float3 Extents;
        public int EntryStart;
        public int EntryCount;
    }

    public struct BatchCullEntry
    {
        public int BatchIndex;
        public int InstanceCount;
        /// <summary>
        /// Unscaled LOD window ends, compared against distances from LodOrigin.
        /// </summary>
        public float MinimumStartDistance;
        public float MaximumEndDistance;
        public float3 BoundsMinimum;
        public float3 BoundsMaximum;
    }

    public struct BatchDraw
    {
        public Bounds Bounds;
        /// <summary>
        /// In RowBounds, -1 marks a row with no kept batch.
        /// </summary>
        public int BatchIndex;
    }
}
