/*
 * Core of the renderer: it owns the batches, the GPU buffers and the per-frame pipeline. Render
 * computes the camera frustum and LOD values, builds the shadow planes, collects views, applies
 * instance moves and uploads, and settles the batch layout. It then schedules the Burst batch cull
 * job, runs the GPU view cull and depth sort while the job runs, completes the job, and submits
 * camera draws before the shadow work and queued callbacks. Each batch owns a contiguous
 * visible-index range with headroom. Each view row owns visibleStride index slots and batchCount
 * argument entries. Every buffer replacement bumps materialBindingsVersion, which forces cached
 * property blocks and shadow recordings to be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IndirectRendering.Burst;
using IndirectRendering.Collections;
using IndirectRendering.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace IndirectRendering
{
    public sealed partial class IndirectRenderer : IDisposable
    {
        private static readonly int InstanceDataId = Shader.PropertyToID("_PRITAZOInstanceData");
        private static readonly int InstanceOverridesId = Shader.PropertyToID("_PRITAZOInstanceOverrides");
        private static readonly int VisibleInstanceIndicesId =
            Shader.PropertyToID("_PRITAZOVisibleInstanceIndices");
        private static readonly int VisibleInstanceOffsetsId =
            Shader.PropertyToID("_PRITAZOVisibleInstanceOffsets");
        private static readonly int VisibleInstanceOffsetIndexId =
            Shader.PropertyToID("_PRITAZOVisibleInstanceOffsetIndex");
        private static readonly int VisibleViewBaseId = Shader.PropertyToID("_PRITAZOVisibleViewBase");
        private static readonly int ClearArgumentsId = Shader.PropertyToID("_ClearArguments");
        private static readonly int ClearDrawStartId = Shader.PropertyToID("_ClearDrawStart");
        private static readonly int ClearDrawCountId = Shader.PropertyToID("_ClearDrawCount");
        private static readonly int BatchArgumentsId = Shader.PropertyToID("_BatchArguments");
        private static readonly int ViewProjectionMatrixId =
            Shader.PropertyToID("_ViewProjectionMatrix");
        private static readonly int MinimumScreenPercentageId =
            Shader.PropertyToID("_MinimumScreenPercentage");
        private static readonly int BatchDataId = Shader.PropertyToID("_BatchData");
        private static readonly int BatchCountId = Shader.PropertyToID("_BatchCount");
        private static readonly int CullVisibleInstanceIndicesId =
            Shader.PropertyToID("_VisibleInstanceIndices");
        private static readonly int IndirectArgumentsId = Shader.PropertyToID("_IndirectArguments");
        private static readonly int InstanceCountId = Shader.PropertyToID("_InstanceCount");
        /// <summary>
        /// ScheduleBatchCull writes the directional shadow volume cull into this row.
        /// </summary>
        private const int DirectionalShadowCullRow = 1;
        private static readonly int InputInstancesId =
            Shader.PropertyToID("_InputInstances");
        private static readonly int ShadowCascadeSpheresId =
            Shader.PropertyToID("_ShadowCascadeSpheres");
        /// <summary>
        /// IndirectDrawIndexedArgs is five 32-bit words, so this is 5.
        /// </summary>
        private static readonly int IndirectArgumentWordCount =
            Marshal.SizeOf<GraphicsBuffer.IndirectDrawIndexedArgs>() / sizeof(uint);
        /// <summary>
        /// Rows below this are reserved. Row 0 is the main camera and row 1 the directional shadow
        /// cull. Local shadow rows and queued rows start at 5.
        /// </summary>
        private const int FixedViewCount = 5;
        private const int DiagnosticsFrameInterval = 300;
        private readonly IndirectRendererShaders shaders;
        private readonly InstanceOverrideStore overrideStore;
        private readonly GpuInstanceBuffer gpuInstances;
        private float minimumScreenFraction;
        private int materialBindingsVersion;
        private int directionalShadowRecordingVersion;
        private int localShadowRecordingVersion;

        private BatchCullFlags[] batchCullFlagsSource = Array.Empty<BatchCullFlags>();
        private int[] batchCullGroupsSource = Array.Empty<int>();
        private int[] batchCullLayerBitsSource = Array.Empty<int>();
        private BatchCellGrid batchCells;
        private NativeArray<BatchCullView> batchCullViews;
        private NativeArray<float4> batchCullPlanes;
        private NativeArray<BatchCullFlags> batchCullFlags;
        private NativeArray<int> batchCullGroups;
        private NativeArray<int> batchCullLayerBits;
        private int batchCullGroupCount;
        /// <summary>
        /// Lowest batch index whose cull flags must be rebuilt. UploadBatchCullFlags resets it to
        /// the batch count.
        /// </summary>
        private int batchCullFlagsDirtyStart;
        private NativeArray<BatchDraw> batchDraws;
        private NativeArray<int> batchDrawCounts;
        private NativeArray<int> batchKeys;
        private NativeArray<int> batchKeyCounts;
        private NativeArray<int> batchGroupCounts;
        private BatchDraw[] viewDrawsScratch = Array.Empty<BatchDraw>();
        /// <summary>
        /// Per-row result, where BatchIndex −1 means the row culled no batch.
        /// </summary>
        private NativeArray<BatchDraw> rowBounds;
        private JobHandle batchCullHandle;
        private bool batchCullScheduled;
        /// <summary>
        /// Batch count, row count and group count seen by the last scheduled cull. Readers index
        /// the result arrays with these, not with the current counts.
        /// </summary>
        private int culledBatchCount;
        private int culledRowCount;
        private int culledGroupCount;

        private const int DepthSortBucketCount = 32;
        private const float DepthSortNearDistance = 1.0f;
        private static readonly int DepthSortScratchId = Shader.PropertyToID("_DepthSortScratch");
        private static readonly int DepthSortCameraPositionId =
            Shader.PropertyToID("_DepthSortCameraPosition");
        private static readonly int DepthSortBucketScaleId =
            Shader.PropertyToID("_DepthSortBucketScale");

        /// <summary>
        /// Top bit of VisibleCapacityAndFlags, so a capacity must stay below 2^31 to leave it
        /// clear.
        /// </summary>
        private const uint ShadowCasterBatchFlag = 0x80000000;
        /// <summary>
        /// Minimum number of extra slots reserved above a batch's registered count.
        /// </summary>
        private const int MinimumVisibleRangeHeadroom = 16;
        private BatchData[] batchData = Array.Empty<BatchData>();
        private uint[] batchVisibleOffsets = Array.Empty<uint>();
        private uint[] batchArguments = Array.Empty<uint>();
        private GraphicsBuffer batchDataBuffer;
        private GraphicsBuffer visibleOffsetsBuffer;
        private GraphicsBuffer batchArgumentsBuffer;
        private GraphicsBuffer indirectArgumentsBuffer;
        private GraphicsBuffer visibleInstanceIndicesBuffer;
        private GraphicsBuffer depthSortScratchBuffer;
        private int batchCapacity;
        /// <summary>
        /// Per-row length of the visible index buffer: a power of two at least the total batch
        /// capacity, and never shrunk.
        /// </summary>
        private int visibleStride;
        private int viewCapacity = FixedViewCount;
        /// <summary>
        /// Row capacity the current GPU buffers were built for. It lags viewCapacity until
        /// EnsureBatchLayout runs.
        /// </summary>
        private int allocatedViewCapacity;
        private int layoutBatchCount;
        private bool layoutDirty = true;
        private const int BatchArgumentWordCount = 4;
        /// <summary>
        /// xyz is the camera position and w is the LOD scale.
        /// </summary>
        private Vector4 cameraLodParameters;
        internal const int MaxDirectionalCascades = 4;
        private static readonly int ViewsId = Shader.PropertyToID("_Views");
        private static readonly int ViewCountId = Shader.PropertyToID("_ViewCount");
        private static readonly int VisibleStrideId = Shader.PropertyToID("_VisibleStride");
        private static readonly int ViewPositionId = Shader.PropertyToID("_PRITAZOViewPosition");
        private static readonly int ShadowLightOriginId =
            Shader.PropertyToID("_PRITAZOShadowLightOrigin");
        private static readonly Quaternion[] PointShadowFaceRotations =
        {
            Quaternion.LookRotation(Vector3.right, Vector3.up),
            Quaternion.LookRotation(Vector3.left, Vector3.up),
            Quaternion.LookRotation(Vector3.up, Vector3.forward),
            Quaternion.LookRotation(Vector3.down, Vector3.forward),
            Quaternion.LookRotation(Vector3.forward, Vector3.up),
            Quaternion.LookRotation(Vector3.back, Vector3.up)
        };
        private static readonly CubemapFace[] PointShadowFaces = 
        {
            CubemapFace.PositiveX, CubemapFace.NegativeX,
            CubemapFace.PositiveY, CubemapFace.NegativeY,
            CubemapFace.PositiveZ, CubemapFace.NegativeZ
        };
        private static readonly Quaternion[] PointShadowFaceDrawRotations =
        {
            Quaternion.LookRotation(Vector3.right, Vector3.down),
            Quaternion.LookRotation(Vector3.left, Vector3.down),
            Quaternion.LookRotation(Vector3.up, Vector3.forward),
            Quaternion.LookRotation(Vector3.down, Vector3.back),
            Quaternion.LookRotation(Vector3.forward, Vector3.down),
            Quaternion.LookRotation(Vector3.back, Vector3.down)
        };
        /// <summary>
        /// Negative x and z scale mirror the view for cube face rendering.
        /// </summary>
        private static readonly Vector3 PointShadowFaceDrawScale = new Vector3(-1, 1, -1);
        private const float LocalShadowDepthBias = 1;
        private const float LocalShadowSlopeDepthBias = 1;
        private const float PointShadowFaceFieldOfView = 91;
        private const float PointShadowCullPadding = 0.4f;
        private const int PointShadowFaceCount = 6;
        private bool localShadowCasterChangesOverflowed;
        private GraphicsBuffer emptyShadowArgumentsBuffer;
        private MultiDrawPass[] cascadeMultiDrawPasses =
            CreateMultiDrawPasses(MaxDirectionalCascades);
        private int[] multiDrawCountByGroupScratch = Array.Empty<int>();
        private MultiDraw.ParamsBlock multiDrawPrepareParams = new MultiDraw.ParamsBlock();
        private readonly MultiDrawCasterSet multiDrawCasters;
        private bool multiDrawOverflowLogged;
        private GraphicsBuffer multiDrawArgumentsBuffer;
        private GraphicsBuffer multiDrawCountsBuffer;
        private GraphicsBuffer multiDrawBuffersCasterBatches;
        private int multiDrawBuffersViewCapacity;
        private bool multiDrawActive;
        private DirectionalShadowVolume shadowVolume = new DirectionalShadowVolume();
        /// <summary>
        /// The depth-sort scratch buffer holds this many visibleStride-long sections.
        /// </summary>
        private const int ShadowCascadeSphereCaptureCount = 5;
        private const int ShadowCascadeCaptureWriteTarget = 1;
        private ShadowCullParameters[] shadowCullParameters =
            new ShadowCullParameters[1];
        /// <summary>
        /// Three dispatch sizes, with x starting at 0 and y and z at 1.
        /// </summary>
        private uint[] shadowDispatchArguments = new uint[] { 0, 1, 1 };
        private GraphicsBuffer shadowCullParametersBuffer;
        private GraphicsBuffer shadowCullingPlanesBuffer;
        private GraphicsBuffer shadowDispatchArgumentsBuffer;
        private GraphicsBuffer shadowCascadeSpheresBuffer;
        private ShadowReceiverMap shadowReceiverMap;
        private int shadowCascadeCount;
        private Vector4[] shadowCascadeSpheresReset = new Vector4[ShadowCascadeSphereCaptureCount];
        private int directionalCullingMask;
        private int recordedShadowCullingMask;
        private Material shadowCascadeCaptureMaterial;
        private int recordedShadowVersion = -1;
        private List<int> recordedShadowBatches = new List<int>();
        private List<int> shadowBatchesScratch = new List<int>();
        private Light shadowCommandBufferLight;
        private CommandBuffer[] shadowCommandBuffers = new CommandBuffer[MaxDirectionalCascades];
        private int attachedShadowCascadeCount;
        private static readonly int MultiDrawBatchesId = Shader.PropertyToID("_MultiDrawBatches");
        private static readonly int MultiDrawArgumentsId =
            Shader.PropertyToID("_MultiDrawArguments");
        private static readonly int MultiDrawCountsId = Shader.PropertyToID("_MultiDrawCounts");
        private static readonly int MultiDrawBatchCountId =
            Shader.PropertyToID("_MultiDrawBatchCount");
        private static readonly int MultiDrawGroupCountId =
            Shader.PropertyToID("_MultiDrawGroupCount");
        private static readonly int MultiDrawFirstViewId =
            Shader.PropertyToID("_MultiDrawFirstView");
        private static readonly int CasterVerticesId = Shader.PropertyToID("_PRITAZOCasterVertices");
        private static readonly int CasterTexcoordsId = Shader.PropertyToID("_PRITAZOCasterTexcoords");
        private static readonly int CasterBatchParametersId =
            Shader.PropertyToID("_PRITAZOCasterBatchParameters");
        private static readonly int ShadowCullingPlanesId =
            Shader.PropertyToID("_ShadowCullingPlanes");
        private static readonly int ShadowCullParametersId =
            Shader.PropertyToID("_ShadowCullParameters");
        private static readonly int ShadowCascadeCountId =
            Shader.PropertyToID("_ShadowCascadeCount");
        private static readonly string[] ShadowCascadeCommandBufferNames =
        {
            "PRITAZO Indirect Directional Shadow Cascade 0",
            "PRITAZO Indirect Directional Shadow Cascade 1",
            "PRITAZO Indirect Directional Shadow Cascade 2",
            "PRITAZO Indirect Directional Shadow Cascade 3"
        };

        /// <summary>
        /// A null settings object becomes the defaults, and missing shaders fall back to the
        /// embedded ones. The newest constructed renderer becomes Current.
        /// </summary>
        public IndirectRenderer(
            InstanceOverrideStore overrideStore,
            IndirectRendererSettings settings = null)
        {
            if (settings == null)
                settings = new IndirectRendererSettings();
            BurstLibrary.EnsureLoaded();
            MultiDraw.EnsureInitialized();
            shaders = settings.Shaders ?? IndirectRendererShaders.LoadEmbedded();
            this.overrideStore = overrideStore;
            minimumScreenFraction = settings.MinimumScreenFraction;
            gpuInstances = new GpuInstanceBuffer(shaders);
            shadowReceiverMap = new ShadowReceiverMap(shaders);
            multiDrawCasters = new MultiDrawCasterSet(settings.MultiDrawCasterResolver);
            batchCells = new BatchCellGrid(settings.BatchCellSize);
            Current = this;
        }

        public static IndirectRenderer Current { get; private set; }
        public bool AcceptsRegistrations { get; private set; } = true;
        public bool Enabled { get; private set; } = true;
        /// <summary>
        /// Diagnostics start after the first interval rather than on frame 0.
        /// </summary>
        private int nextTopologyValidationFrame = DiagnosticsFrameInterval;
        private int nextVisibleRangeValidationFrame = DiagnosticsFrameInterval;
        private readonly GenerationalSlotAllocator instanceSlots = new GenerationalSlotAllocator(256);
        private readonly InstanceTransformTracker transformTracker = new InstanceTransformTracker();
        private List<RuntimeBatch> runtimeBatches = new List<RuntimeBatch>();
        private List<QueuedView> queuedViews = new List<QueuedView>();
        private List<QueuedView> runningViews = new List<QueuedView>();
        private List<IndirectView> views = new List<IndirectView>();
        private List<int> viewRows = new List<int>();
        private int queuedViewStart = FixedViewCount;
        private int viewRowCount = FixedViewCount;
        /// <summary>
        /// −1 matches no frame, so CullViewsNow is allowed before the first Render.
        /// </summary>
        private int lastRenderedFrame = -1;
        private readonly Plane[] cameraFrustumPlanes = new Plane[ViewPlaneCount];
        private readonly Plane[] viewPlanes = new Plane[ViewPlaneCount];
        private Vector4[] viewFrustumPlanes = Array.Empty<Vector4>();
        private const int ViewPlaneCount = 6;
        private ViewData[] viewData = Array.Empty<ViewData>();
        private GraphicsBuffer viewDataBuffer;
        private CommandBuffer replacementCommandBuffer;
        private readonly ReplacementMaterialCache replacementMaterials =
            new ReplacementMaterialCache();
        private const float LocalShadowMoveMargin = 1.0f;
        private const float LocalShadowCameraMargin = 4.0f;
        private const int MaxLocalShadowCasterChanges = 256;
        private const int LocalShadowRecordingGrowthLimit = 2;
        private const int LocalShadowRecordingMinimumLimit = 16;
        private readonly List<LocalShadowBuffer> localShadowBuffers = new List<LocalShadowBuffer>();
        private readonly Dictionary<int, LocalShadowBuffer> localShadowBufferByLightId = 
            new Dictionary<int, LocalShadowBuffer>();
        private readonly Stack<LocalShadowBuffer> freeLocalShadowBuffers = 
            new Stack<LocalShadowBuffer>();
        private readonly List<LocalShadowBuffer> visibleLocalShadowBuffers =
            new List<LocalShadowBuffer>();
        private readonly ContiguousRangeAllocator localShadowRows = new ContiguousRangeAllocator();
        private readonly List<int> shadowedLightViewMasks = new List<int>();
        private readonly List<(Bounds, int)> localShadowCasterChanges = 
            new List<(Bounds, int)>();
        /// <summary>
        /// Swap partner for TryUniteLocalShadowFace. The list it holds changes identity after each
        /// merge.
        /// </summary>
        private List<int> localShadowCulledDrawsScratch = new List<int>();
        private List<int> localShadowUnionDrawsScratch = new List<int>();
        private readonly Plane[] localShadowPlanesScratch = new Plane[ViewPlaneCount];
        private int localShadowCollection;

        /// <summary>
        /// Register and Unregister become no-ops until ResetScene reopens registrations.
        /// </summary>
        public void CloseRegistrations()
        {
            AcceptsRegistrations = false;
        }

        /// <summary>
        /// Disabling detaches shadow buffers, forces a layout rebuild and runs waiting callbacks
        /// with −1. Enabling only flips the flag.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            if (Enabled == enabled)
                return;
            Enabled = enabled;
            if (enabled)
                return;
            DetachShadowCommandBuffers();
            layoutDirty = true;
            RunQueuedViews(false);
        }

        public void SetMinimumScreenFraction(float fraction)
        {
            minimumScreenFraction = fraction;
        }

        /// <summary>
        /// Completes any earlier job first, since the same native arrays are reused. In a full
        /// frame, cull view 0 is the camera and view 1 the directional volume, and requested views
        /// follow from index 2. With viewsOnly they start at 0. Planes are packed back to back. The
        /// job runs one cull view per work item. culledBatchCount stays 0 when there are no
        /// batches, so readers return empty.
        /// </summary>
        private void ScheduleBatchCull(bool viewsOnly = false)
        {
            CompleteBatchCull();
            culledBatchCount = 0;
            var batchCount = runtimeBatches.Count;
            if (batchCount == 0)
                return;

            var firstView = viewsOnly ? 0 : 2;
            var viewCount = firstView + views.Count;
            var rowCount = viewRowCount;
            batchCullViews.EnsureCapacity(viewCount, 16);
            batchCullPlanes.EnsureCapacity(cameraFrustumPlanes.Length
                + DirectionalShadowVolume.MaxPlanes + views.Count * ViewPlaneCount, 16);
            batchDraws.EnsureCapacity(rowCount * batchCount, 16);
            batchDrawCounts.EnsureCapacity(rowCount, 16);
            batchKeys.EnsureCapacity(rowCount * batchCount, 16);
            batchKeyCounts.EnsureCapacity(rowCount, 16);
            rowBounds.EnsureCapacity(rowCount, 16);
            UploadBatchCullFlags(batchCount);
            batchGroupCounts.EnsureCapacity(rowCount * batchCullGroupCount, 16);

            // Every row is reset, including rows no view writes this time, so no count is left
            // over from an older cull.
            for (var row = 0; row < rowCount; row++)
            {
                batchDrawCounts[row] = 0;
                rowBounds[row] = new BatchDraw { BatchIndex = -1 };
            }

            // Under multi-draw, multi-draw caster batches are passed as excluded flags for the
            // directional and light views.
            var shadowCasterFlags = multiDrawActive
                ? BatchCullFlags.MultiDrawCaster
                : BatchCullFlags.None;
            var lodOrigin = (Vector3)cameraLodParameters;
            var lodScale = cameraLodParameters.w;
            var planeStart = 0;
            if (!viewsOnly)
            {
                batchCullViews[0] = CreateCullView(
                    cameraFrustumPlanes, cameraFrustumPlanes.Length, lodOrigin, lodScale,
                    0, BatchCullFlags.None, BatchCullFlags.None, -1, ref planeStart);
                batchCullViews[DirectionalShadowCullRow] = CreateCullView(
                    shadowVolume.Planes, shadowVolume.PlaneCount, lodOrigin, lodScale,
                    DirectionalShadowCullRow, BatchCullFlags.ShadowCaster,
                    shadowCasterFlags, directionalCullingMask, ref planeStart);
            }

            for (var viewIndex = 0; viewIndex < views.Count; viewIndex++)
            {
                var view = views[viewIndex];
                // Sphere-only views and views without a frustum contribute zero planes.
                var planeCount = view.HasFrustum && !view.BatchCullSphereOnly ? ViewPlaneCount : 0;
                for (var plane = 0; plane < planeCount; plane++)
                {
                    var value = viewFrustumPlanes[viewIndex * ViewPlaneCount + plane];
                    // Adding padding to w moves each plane outward.
                    value.w += view.CullPadding;
                    batchCullPlanes[planeStart + plane] = value;
                }
                var sphere = view.Sphere;
                // A radius of 0 or less means no sphere and is left unpadded.
                if (sphere.w > 0)
                    sphere.w += view.CullPadding;
                var shadowed = !viewsOnly && viewIndex < shadowedLightViewMasks.Count;
                batchCullViews[firstView + viewIndex] = new BatchCullView
                {
                    Sphere = sphere,
                    LodOrigin = view.LodOrigin,
                    LodScale = view.LodScale,
                    LodPadding = view.LodPadding,
                    PlaneStart = planeStart,
                    PlaneCount = planeCount,
                    Row = viewRows[viewIndex],
                    RequiredFlags = view.ShadowCastersOnly
                        ? BatchCullFlags.ShadowCaster
                        : BatchCullFlags.None,
                    ExcludedFlags = shadowed ? shadowCasterFlags : BatchCullFlags.None,
                    CullingMask = shadowed ? shadowedLightViewMasks[viewIndex] : -1,
                };
                planeStart += planeCount;
            }

            batchCells.Pack(out var cells, out var entries);
            batchCullHandle = new MarkVisibleBatchesJob
            {
                Cells = cells,
                Entries = entries,
                Views = batchCullViews,
                Planes = batchCullPlanes,
                BatchFlags = batchCullFlags,
                BatchGroups = batchCullGroups,
                BatchLayerBits = batchCullLayerBits,
                CellCount = batchCells.CellCount,
                BatchCount = batchCount,
                GroupCount = batchCullGroupCount,
                Draws = batchDraws,
                DrawCounts = batchDrawCounts,
                Keys = batchKeys,
                KeyCounts = batchKeyCounts,
                GroupCounts = batchGroupCounts,
                RowBounds = rowBounds
            }.Schedule(viewCount, 1);
            JobHandle.ScheduleBatchedJobs();
            batchCullScheduled = true;
            // These snapshots match the arrays the job fills, even if batches are added before the
            // results are read.
            culledBatchCount = batchCount;
            culledRowCount = rowCount;
            culledGroupCount = batchCullGroupCount;
        }

        /// <summary>
        /// Keeps the lowest dirty index, so one upload covers every batch changed since the last
        /// one.
        /// </summary>
        private void MarkBatchCullFlagsDirty(int batchIndex)
        {
            batchCullFlagsDirtyStart = Mathf.Min(
                batchCullFlagsDirtyStart, batchIndex);
        }

        /// <summary>
        /// Refreshes the managed cull inputs from batchCullFlagsDirtyStart up, then fills all
        /// batchCount entries of the native arrays, which EnsureCapacity may have re-created
        /// uninitialised.
        /// </summary>
        private void UploadBatchCullFlags(int batchCount)
        {
            if (batchCullFlagsSource.Length < batchCount)
            {
                // The managed arrays grow to a power of two, and existing entries survive the
                // resize. 5 batches give 8.
                var capacity = Mathf.NextPowerOfTwo(batchCount);
                Array.Resize(ref batchCullFlagsSource, capacity);
                Array.Resize(ref batchCullGroupsSource, capacity);
                Array.Resize(ref batchCullLayerBitsSource, capacity);
            }

            for (var index = batchCullFlagsDirtyStart; index < batchCount; index++)
            {
                var runtimeBatch = runtimeBatches[index];
                batchCullFlagsSource[index] =
                    (runtimeBatch.ShadowEligible ? BatchCullFlags.ShadowCaster : BatchCullFlags.None) |
                    (runtimeBatch.MultiDrawCaster ? BatchCullFlags.MultiDrawCaster : BatchCullFlags.None);
                batchCullGroupsSource[index] =
                    runtimeBatch.MultiDrawCaster ? runtimeBatch.MultiDrawGroup : -1;
                // Layer bit taken from the shadow params. In AddRuntimeBatch this is the same
                // layer as the camera params.
                batchCullLayerBitsSource[index] = 1 << runtimeBatch.ShadowRenderParams.layer;
            }

            batchCullFlagsDirtyStart = batchCount;
            // The group count is read at upload time, so FillRowGroupCounts treats later groups as
            // empty.
            batchCullGroupCount = multiDrawCasters.Groups.Count;
            batchCullFlags.EnsureCapacity(batchCount, 16);
            batchCullGroups.EnsureCapacity(batchCount, 16);
            batchCullLayerBits.EnsureCapacity(batchCount, 16);
            NativeArray<BatchCullFlags>.Copy(batchCullFlagsSource, 0, batchCullFlags, 0, batchCount);
            NativeArray<int>.Copy(batchCullGroupsSource, 0, batchCullGroups, 0, batchCount);
            NativeArray<int>.Copy(batchCullLayerBitsSource, 0, batchCullLayerBits, 0, batchCount);
        }

        /// <summary>
        /// Writes this view's planes at planeStart and advances planeStart past them, keeping the
        /// shared plane array densely packed.
        /// </summary>
        private BatchCullView CreateCullView(
            Plane[] planes, int planeCount, Vector3 lodOrigin, float lodScale, int row,
            BatchCullFlags requiredFlags, BatchCullFlags excludedFlags, int cullingMask,
            ref int planeStart)
        {
            for (var plane = 0; plane < planeCount; plane++)
            {
                var value = planes[plane];
                batchCullPlanes[planeStart + plane] =
                    new float4(value.normal, value.distance);
            }
            var view = new BatchCullView
            {
                LodOrigin = lodOrigin,
                LodScale = lodScale,
                PlaneStart = planeStart,
                PlaneCount = planeCount,
                Row = row,
                RequiredFlags = requiredFlags,
                ExcludedFlags = excludedFlags,
                CullingMask = cullingMask,
            };
            planeStart += planeCount;
            return view;
        }

        private void CompleteBatchCull()
        {
            if (!batchCullScheduled)
                return;
            batchCullHandle.Complete();
            batchCullScheduled = false;
        }

        /// <summary>
        /// Copies one row's draws into the scratch array, which grows to a power of two. It returns
        /// 0 when nothing was culled or when the row lies past the culled rows. Row r starts at r ×
        /// culledBatchCount.
        /// </summary>
        private int CopyViewDraws(int viewIndex, ref BatchDraw[] draws)
        {
            if (culledBatchCount == 0 || viewIndex >= culledRowCount)
                return 0;
            var count = batchDrawCounts[viewIndex];
            if (draws.Length < count)
                draws = new BatchDraw[Mathf.NextPowerOfTwo(count)];
            if (count != 0)
                NativeArray<BatchDraw>.Copy(
                    batchDraws, viewIndex * culledBatchCount, draws, 0, count);
            return count;
        }

        /// <summary>
        /// Same row layout as CopyViewDraws, but copies the row's sorted keys. A row that was not
        /// culled yields an empty list.
        /// </summary>
        private void CollectDrawKeys(int viewIndex, List<int> keys)
        {
            keys.Clear();
            if (culledBatchCount == 0 || viewIndex >= culledRowCount)
                return;
            var start = viewIndex * culledBatchCount;
            var count = batchKeyCounts[viewIndex];
            for (var index = 0; index < count; index++)
                keys.Add(batchKeys[start + index]);
        }

        /// <summary>
        /// For a row that was not culled, each group reports all of its batches. In a culled row,
        /// groups added after the cull report 0.
        /// </summary>
        private void FillRowGroupCounts(int viewIndex, int[] countByGroup)
        {
            var groups = multiDrawCasters.Groups;
            var rowCulled = culledBatchCount != 0 && viewIndex < culledRowCount;
            var start = viewIndex * culledGroupCount;
            for (var group = 0; group < countByGroup.Length; group++)
            {
                countByGroup[group] = !rowCulled ? groups[group].Batches.Count :
                    group < culledGroupCount ? batchGroupCounts[start + group] : 0;
            }
        }

        /// <summary>
        /// Returns BatchIndex −1 for a row the last cull did not cover.
        /// </summary>
        private BatchDraw GetRowBounds(int viewIndex)
        {
            return culledBatchCount != 0 && viewIndex < culledRowCount ?
                rowBounds[viewIndex] : new BatchDraw { BatchIndex = -1 };
        }

        private void DisposeBatchCulling()
        {
            CompleteBatchCull();
            culledBatchCount = 0;
            batchCullViews.DisposeIfCreated();
            batchCullPlanes.DisposeIfCreated();
            batchCullFlags.DisposeIfCreated();
            batchCullGroups.DisposeIfCreated();
            batchCullLayerBits.DisposeIfCreated();
            batchDraws.DisposeIfCreated();
            batchDrawCounts.DisposeIfCreated();
            batchKeys.DisposeIfCreated();
            batchKeyCounts.DisposeIfCreated();
            batchGroupCounts.DisposeIfCreated();
            rowBounds.DisposeIfCreated();
            batchCells.Dispose();
        }

        /// <summary>
        /// Zeroes instance counts for drawCount entries from drawStart, with the per-batch argument
        /// words bound alongside. It dispatches immediately. RecordClearInstanceCounts records the
        /// same work into a command buffer.
        /// </summary>
        private void ClearInstanceCounts(
            GraphicsBuffer arguments, int drawStart, int drawCount)
        {
            if (drawCount == 0)
                return;
            var shader = shaders.FrustumCullShader;
            var kernel = shaders.ClearInstanceCountsKernel;
            shader.SetBuffer(kernel, ClearArgumentsId, arguments);
            shader.SetBuffer(kernel, BatchArgumentsId, batchArgumentsBuffer);
            shader.SetInt(BatchCountId, runtimeBatches.Count);
            shader.SetInt(ClearDrawStartId, drawStart);
            shader.SetInt(ClearDrawCountId, drawCount);
            ComputeDispatch.GetDimensions(ComputeDispatch.GetThreadGroupCount(
                drawCount, shaders.ClearInstanceCountsGroupSize), out var groupsX,
                out var groupsY);
            shader.Dispatch(kernel, groupsX, groupsY, 1);
        }

        private void RecordClearInstanceCounts(
            CommandBuffer commandBuffer, GraphicsBuffer arguments,
            int drawStart, int drawCount)
        {
            if (drawCount == 0)
                return;
            var shader = shaders.FrustumCullShader;
            var kernel = shaders.ClearInstanceCountsKernel;
            commandBuffer.SetComputeBufferParam(shader, kernel, ClearArgumentsId, arguments);
            commandBuffer.SetComputeBufferParam(
                shader, kernel, BatchArgumentsId, batchArgumentsBuffer);
            commandBuffer.SetComputeIntParam(shader, BatchCountId, runtimeBatches.Count);
            commandBuffer.SetComputeIntParam(shader, ClearDrawStartId, drawStart);
            commandBuffer.SetComputeIntParam(shader, ClearDrawCountId, drawCount);
            ComputeDispatch.GetDimensions(ComputeDispatch.GetThreadGroupCount(
                drawCount, shaders.ClearInstanceCountsGroupSize), out var groupsX,
                out var groupsY);
            commandBuffer.DispatchCompute(shader, kernel, groupsX, groupsY, 1);
        }

        /// <summary>
        /// Runs only when the layout is dirty. It lays the batch ranges out back to back: 10, 0 and
        /// 100 registered instances give capacities 26, 0 and 150 at offsets 0, 26 and 26. The
        /// total of 176 becomes a stride of 256. Buffers sized by stride or rows are replaced only
        /// when these grow. Each replacement bumps the binding version.
        /// </summary>
        private void EnsureBatchLayout()
        {
            if (!layoutDirty)
                return;
            var batchCount = runtimeBatches.Count;
            var visibleCapacity = 0;
            foreach (var runtimeBatch in runtimeBatches)
            {
                var capacity = GetVisibleRangeCapacity(runtimeBatch.RegisteredInstanceCount);
                runtimeBatch.VisibleOffset = (uint)visibleCapacity;
                runtimeBatch.VisibleCapacity = (uint)capacity;
                // checked makes a total past int.MaxValue throw instead of wrapping.
                visibleCapacity = checked(visibleCapacity + capacity);
            }

            var nextVisibleStride = Mathf.NextPowerOfTwo(Mathf.Max(
                1, visibleCapacity));
            var viewsChanged = allocatedViewCapacity < viewCapacity;
            if ((visibleInstanceIndicesBuffer == null ||
                    visibleStride < nextVisibleStride) || viewsChanged)
            {
                visibleInstanceIndicesBuffer?.Release();
                visibleStride = Mathf.Max(visibleStride, nextVisibleStride);
                visibleInstanceIndicesBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured, checked(visibleStride * viewCapacity),
                    sizeof(uint));
                depthSortScratchBuffer?.Release();
                depthSortScratchBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                    visibleStride * ShadowCascadeSphereCaptureCount, sizeof(int));
                InvalidateMaterialBindings();
            }

            var nextBatchCapacity = Mathf.NextPowerOfTwo(Mathf.Max(1, batchCount));
            if ((batchDataBuffer == null || batchCapacity < nextBatchCapacity) || viewsChanged)
            {
                ReleaseBatchBuffers();
                batchCapacity = Mathf.Max(batchCapacity, nextBatchCapacity);
                batchDataBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured, batchCapacity, Marshal.SizeOf<BatchData>());
                visibleOffsetsBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured, batchCapacity, sizeof(uint));
                batchArgumentsBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured, batchCapacity,
                    BatchArgumentWordCount * sizeof(uint));
                // viewCapacity × batchCapacity entries of 5 words each. Rows are addressed as row
                // × batch count, which stays within this because batchCount ≤ batchCapacity.
                indirectArgumentsBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.IndirectArguments | GraphicsBuffer.Target.Structured,
                    viewCapacity * batchCapacity * IndirectArgumentWordCount, sizeof(uint));
                InvalidateMaterialBindings();
            }

            allocatedViewCapacity = viewCapacity;
            Array.Resize(ref batchData, batchCount);
            Array.Resize(ref batchVisibleOffsets, batchCount);
            Array.Resize(ref batchArguments, batchCount * BatchArgumentWordCount);
            for (var index = 0; index < batchCount; index++)
            {
                var runtimeBatch = runtimeBatches[index];
                batchData[index] = new BatchData
                {
                    LocalBoundsCenter = runtimeBatch.MeshBounds.center,
                    VisibleOffset = runtimeBatch.VisibleOffset,
                    LocalBoundsExtents = runtimeBatch.MeshBounds.extents,
                    VisibleCapacityAndFlags = runtimeBatch.VisibleCapacity |
                        (runtimeBatch.ShadowEligible ? ShadowCasterBatchFlag : 0),
                    LayerMask = 1u << runtimeBatch.ShadowRenderParams.layer,
                };
                batchVisibleOffsets[index] = runtimeBatch.VisibleOffset;
                var arguments = runtimeBatch.DrawArguments;
                var argumentIndex = index * BatchArgumentWordCount;
                batchArguments[argumentIndex] = arguments.indexCountPerInstance;
                batchArguments[argumentIndex + 1] = arguments.startIndex;
                batchArguments[argumentIndex + 2] = arguments.baseVertexIndex;
                // The fourth per-batch word is written as 0.
                batchArguments[argumentIndex + 3] = 0;
            }

            if (batchCount != 0)
            {
                batchDataBuffer.SetData(batchData, 0, 0, batchCount);
                visibleOffsetsBuffer.SetData(batchVisibleOffsets, 0, 0, batchCount);
                batchArgumentsBuffer.SetData(
                    batchArguments, 0, 0, batchCount * BatchArgumentWordCount);
            }

            layoutDirty = false;
            // A batch count change invalidates bindings even when no buffer was replaced, since
            // per-batch blocks depend on it.
            if (layoutBatchCount != batchCount)
            {
                layoutBatchCount = batchCount;
                InvalidateMaterialBindings();
            }
        }

        /// <summary>
        /// Capacity is registered plus the larger of half of it and 16, and 0 for an empty batch.
        /// 10 gives 26 and 100 gives 150.
        /// </summary>
        private static int GetVisibleRangeCapacity(int registeredInstanceCount)
        {
            if (registeredInstanceCount == 0)
                return 0;
            return checked(registeredInstanceCount +
                Mathf.Max(registeredInstanceCount >> 1, MinimumVisibleRangeHeadroom));
        }

        private void ReleaseBatchBuffers()
        {
            GraphicsBufferX.Release(ref batchDataBuffer);
            GraphicsBufferX.Release(ref visibleOffsetsBuffer);
            GraphicsBufferX.Release(ref batchArgumentsBuffer);
            GraphicsBufferX.Release(ref indirectArgumentsBuffer);
        }

        /// <summary>
        /// Rebinds the block only when its version lags materialBindingsVersion. After a buffer is
        /// replaced, each cached block is refreshed on its next use.
        /// </summary>
        private MaterialPropertyBlock BindInstanceBuffers(
            BoundProperties properties, GraphicsBuffer visibleOffsets,
            int visibleOffsetIndex, int viewBase)
        {
            var block = properties.Block;
            if (properties.Version == materialBindingsVersion)
                return block;

            block.SetBuffer(InstanceDataId, gpuInstances.Buffer);
            block.SetBuffer(InstanceOverridesId, overrideStore.Buffer);
            block.SetBuffer(VisibleInstanceIndicesId, visibleInstanceIndicesBuffer);
            block.SetBuffer(VisibleInstanceOffsetsId, visibleOffsets);
            block.SetInteger(VisibleInstanceOffsetIndexId, visibleOffsetIndex);
            block.SetInteger(VisibleViewBaseId, viewBase);
            properties.Version = materialBindingsVersion;
            return block;
        }

        /// <summary>
        /// Appends runtime batches for new definitions in order, so a runtime index equals its
        /// definition index. Batches are only removed by ResetScene.
        /// </summary>
        private void SyncRuntimeBatches()
        {
            while (runtimeBatches.Count < BatchDefinitions.Count)
            {
                var definition = BatchDefinitions.Get(runtimeBatches.Count);
                AddRuntimeBatch(in definition);
            }
        }

        /// <summary>
        /// The same definition is split into two render setups. The camera copy never casts
        /// shadows, and the shadow copy only casts, without receiving. FindPass gives the shadow
        /// caster pass index.
        /// </summary>
        private void AddRuntimeBatch(in BatchDefinition definition)
        {
            var runtimeBatch = new RuntimeBatch
            {
                Index = runtimeBatches.Count,
                SubMeshIndex = definition.SubMeshIndex,
                Mesh = definition.Mesh,
                MeshBounds = definition.Mesh.bounds,
                ShadowEligible = definition.HasShadowCasterPass,
                ShadowCasterPass = definition.RenderParams.material.FindPass("ShadowCaster"),
                DrawArguments = new GraphicsBuffer.IndirectDrawIndexedArgs
                {
                    indexCountPerInstance = definition.Mesh.GetIndexCount(
                        definition.SubMeshIndex),
                    startIndex = definition.Mesh.GetIndexStart(definition.SubMeshIndex),
                    baseVertexIndex = definition.Mesh.GetBaseVertex(definition.SubMeshIndex),
                }
            };
            var cameraRenderParams = definition.RenderParams;
            cameraRenderParams.shadowCastingMode = ShadowCastingMode.Off;
            runtimeBatch.CameraRenderParams = cameraRenderParams;
            var shadowRenderParams = definition.RenderParams;
            shadowRenderParams.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            shadowRenderParams.receiveShadows = false;
            runtimeBatch.ShadowRenderParams = shadowRenderParams;
            runtimeBatches.Add(runtimeBatch);
            transformTracker.SetBatchBounds(runtimeBatch.Index, runtimeBatch.MeshBounds);
            layoutDirty = true;
            MarkBatchCullFlagsDirty(runtimeBatch.Index);
        }

        internal sealed class RuntimeBatch
        {
            internal int Index;
            internal int SubMeshIndex;
            internal int RegisteredInstanceCount;
            internal uint VisibleOffset;
            internal uint VisibleCapacity;
            internal float3 WorldBoundsMinimum;
            internal float3 WorldBoundsMaximum;
            internal Mesh Mesh;
            internal RenderParams CameraRenderParams;
            internal RenderParams ShadowRenderParams;
            internal Bounds MeshBounds;
            internal bool ShadowEligible;
            internal int ShadowCasterPass;
            internal bool MultiDrawCaster;
            internal int MultiDrawGroup;
            internal GraphicsBuffer.IndirectDrawIndexedArgs DrawArguments;
            internal readonly List<BoundProperties> ViewProperties = new List<BoundProperties>();
            /// <summary>
            /// Bounds from the grow-only minimum and maximum, as center and size.
            /// </summary>
            internal Bounds WorldBounds => 
                new Bounds((WorldBoundsMinimum + WorldBoundsMaximum) * 0.5f, 
                    WorldBoundsMaximum - WorldBoundsMinimum);
        }

        internal sealed class BoundProperties
        {
            internal readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
            /// <summary>
            /// −1 differs from the starting binding version, so a new block is always bound on
            /// first use.
            /// </summary>
            internal int Version = -1;
        }

        /// <summary>
        /// Uploaded to the GPU as laid out, so field order and size set the buffer element layout.
        /// </summary>
        private struct BatchData
        {
            internal Vector3 LocalBoundsCenter;
            internal uint VisibleOffset;
            internal Vector3 LocalBoundsExtents;
            internal uint VisibleCapacityAndFlags;
            internal uint LayerMask;
        }

        private struct QueuedView
        {
            internal IndirectView View;
            internal Action<int> Render;
        }

        private struct ShadowCullParameters
        {
            internal uint InstanceCount;
            internal uint BatchCount;
            internal uint VisibleStride;
            internal uint PlaneCount;
            internal Vector4 LodParameters;
            internal uint CullingMask;
        }

        /// <summary>
        /// ViewIndex holds the row the kernel writes to, not the view's slot in the array.
        /// </summary>
        private struct ViewData
        {
            internal Vector4 Plane0;
            internal Vector4 Plane1;
            internal Vector4 Plane2;
            internal Vector4 Plane3;
            internal Vector4 Plane4;
            internal Vector4 Plane5;
            internal Vector4 LodParameters;
            internal Vector4 Sphere;
            internal uint ViewIndex;
            internal ViewFlags Flags;
            internal uint CullingMask;
        }

        [Flags]
        private enum ViewFlags : uint
        {
            None = 0,
            ShadowCastersOnly = 1,
            ScreenSize = 4,
        }

        /// <summary>
        /// The LOD scale comes from the global LOD bias and the camera field of view.
        /// </summary>
        private void UpdateCameraLodParameters(Camera camera)
        {
            var lodScale = IndirectView.GetLodScale(
                QualitySettings.lodBias, camera.fieldOfView);
            var position = camera.transform.position;
            cameraLodParameters = new Vector4(position.x, position.y, position.z, lodScale);
        }

        private void SubmitCameraDraws(Camera camera)
        {
            SubmitViewDraws(0, camera);
        }

        /// <summary>
        /// Per-frame pipeline. lastRenderedFrame is set first, even on a skipped frame, so
        /// CullViewsNow refuses for the rest of this frame. A missing camera or directional light
        /// turns the call into SkipFrame.
        /// </summary>
        public void Render(
            Camera camera, Light directionalLight, IReadOnlyList<Light> shadowedLights)
        {
            lastRenderedFrame = Time.frameCount;
            if (!Enabled || !camera || !directionalLight)
            {
                SkipFrame();
                return;
            }

            var viewProjectionMatrix =
                GL.GetGPUProjectionMatrix(camera.projectionMatrix, true) *
                camera.worldToCameraMatrix;
            GeometryUtility.CalculateFrustumPlanes(camera, cameraFrustumPlanes);
            UpdateCameraLodParameters(camera);
            directionalCullingMask = directionalLight.cullingMask;
            BuildShadowCullingPlanes(camera, directionalLight);
            CollectViews(shadowedLights);
            ApplyMovedInstances();
            UploadInstanceChanges();
            EnsureBatchLayout();
            var instanceCount = instanceSlots.LiveCount != 0 ?
                instanceSlots.HighWaterMark : 0;
            // Shadow work needs both live instances and at least one shadow cascade.
            var hasShadowWork = instanceCount != 0 && shadowCascadeCount != 0;
            SetMultiDrawActive(hasShadowWork && TryPrepareMultiDrawCasters());
            EnsureMultiDrawBuffers();
            // The job is scheduled here so it runs on worker threads during the GPU cull and depth
            // sort dispatches below.
            if (instanceCount != 0)
                ScheduleBatchCull();
            if (hasShadowWork)
                EnsureShadowFixedBuffers();
            UpdateShadowReceiverResources(camera, directionalLight, hasShadowWork);

            if (instanceCount != 0)
            {
                DispatchViewCull(viewProjectionMatrix, instanceCount);
                DispatchDepthSortCameraView(camera);
                PrepareLocalMultiDraws();
                // The job must finish before SubmitCameraDraws reads the per-row draw lists.
                CompleteBatchCull();
                SubmitCameraDraws(camera);
            }

            if (hasShadowWork)
                UploadShadowBuffers(instanceCount);
            UpdateShadowCommandBufferAttachments(directionalLight, hasShadowWork);
            if (hasShadowWork)
            {
                RecordShadowPreparationCommandBuffers();
                if (multiDrawActive)
                    UpdateCascadeMultiDrawCounts();
                SubmitDirectionalShadowPlaceholder(camera);
            }
            // Called even without shadow work, so light buffers get detached.
            RecordLocalShadowCommandBuffers(hasShadowWork);
            if (hasShadowWork)
                SubmitLocalShadowPlaceholders(camera);
            // Callbacks run last so their rows are already culled. They get −1 when there were no
            // instances.
            RunQueuedViews(instanceCount != 0);
        }

        /// <summary>
        /// Keeps instance data current without rendering. When enabled, it detaches shadow buffers
        /// and runs waiting callbacks with −1.
        /// </summary>
        public void SkipFrame()
        {
            ApplyMovedInstances();
            if (gpuInstances.Flush(instanceSlots.HighWaterMark))
                InvalidateMaterialBindings();
            if (!Enabled)
                return;
            DetachShadowCommandBuffers();
            RunQueuedViews(false);
        }

        /// <summary>
        /// Any binding change also invalidates both kinds of shadow recording, since recorded
        /// command buffers hold the old property blocks.
        /// </summary>
        private void InvalidateMaterialBindings()
        {
            materialBindingsVersion++;
            InvalidateShadowRecordings();
        }

        private void InvalidateShadowRecordings()
        {
            InvalidateDirectionalShadowRecording();
            InvalidateLocalShadowRecordings();
        }

        private void InvalidateDirectionalShadowRecording()
        {
            directionalShadowRecordingVersion++;
        }

        private void InvalidateLocalShadowRecordings()
        {
            localShadowRecordingVersion++;
        }

        /// <summary>
        /// Flushes instance data up to the high-water mark and uploads overrides. A change in
        /// either invalidates bindings.
        /// </summary>
        private void UploadInstanceChanges()
        {
            var instanceBufferChanged = gpuInstances.Flush(instanceSlots.HighWaterMark);
            var overridesChanged = overrideStore.TryUpload();
            if (instanceBufferChanged || overridesChanged)
                InvalidateMaterialBindings();
        }

        /// <summary>
        /// Besides releasing buffers, this resets the layout state to zero, so the next
        /// EnsureBatchLayout reallocates everything.
        /// </summary>
        private void DisposeGpuResources()
        {
            ReleaseBatchBuffers();
            GraphicsBufferX.Release(ref visibleInstanceIndicesBuffer);
            GraphicsBufferX.Release(ref depthSortScratchBuffer);
            GraphicsBufferX.Release(ref shadowCullParametersBuffer);
            GraphicsBufferX.Release(ref shadowCullingPlanesBuffer);
            GraphicsBufferX.Release(ref viewDataBuffer);
            replacementMaterials.Clear();
            GraphicsBufferX.Release(ref shadowDispatchArgumentsBuffer);
            shadowReceiverMap.Release();
            GraphicsBufferX.Release(ref shadowCascadeSpheresBuffer);
            GraphicsBufferX.Release(ref emptyShadowArgumentsBuffer);
            ReleaseMultiDrawShadows();
            if (shadowCascadeCaptureMaterial)
                UnityEngine.Object.Destroy(shadowCascadeCaptureMaterial);
            shadowCascadeCaptureMaterial = null;
            batchData = Array.Empty<BatchData>();
            batchVisibleOffsets = Array.Empty<uint>();
            batchArguments = Array.Empty<uint>();
            batchCapacity = 0;
            visibleStride = 0;
            allocatedViewCapacity = 0;
            layoutBatchCount = 0;
            layoutDirty = true;
            InvalidateMaterialBindings();
        }

        /// <summary>
        /// Shadow buffers are detached and the cull job is completed before GPU resources are
        /// disposed. Batches are then rebuilt from BatchDefinitions, and registrations reopen.
        /// </summary>
        public void ResetScene()
        {
            DetachShadowCommandBuffers();
            CompleteBatchCull();
            culledBatchCount = 0;
            DisposeGpuResources();
            runtimeBatches.Clear();
            batchCells.Clear();
            ResetInstances();
            overrideStore.Reset();
            SyncRuntimeBatches();
            AcceptsRegistrations = true;
        }

        /// <summary>
        /// A batchId still out of range after syncing, or a negative one, makes the List indexer
        /// throw.
        /// </summary>
        private RuntimeBatch GetRuntimeBatch(int batchId)
        {
            if (batchId >= runtimeBatches.Count)
                SyncRuntimeBatches();
            return runtimeBatches[batchId];
        }

        /// <summary>
        /// Row 3 of the object-to-world matrix is replaced by the LOD range. The inverse matrix's
        /// bottom row stores the override index and batch index + 1, so a zeroed slot never matches
        /// a live batch.
        /// </summary>
        private static IndirectInstanceData PackInstance(
            RuntimeBatch runtimeBatch, Matrix4x4 objectToWorld, Vector4 lodRange,
            int overrideIndex)
        {
            var worldToObject = default(Matrix4x4);
            Matrix4x4.Inverse3DAffine(objectToWorld, ref worldToObject);
            worldToObject.m30 = overrideIndex;
            worldToObject.m31 = runtimeBatch.Index + 1;
            objectToWorld.SetRow(3, lodRange);
            return new IndirectInstanceData
                { ObjectToWorld = objectToWorld, WorldToObject = worldToObject };
        }

        /// <summary>
        /// Adds the instance's world bounds to the cell grid and the batch bounds. The first
        /// instance of a batch resets the bounds, so bounds left over from removed instances are
        /// dropped. Passing the visible capacity marks the layout dirty: 27 instances against a
        /// capacity of 26 trigger a relayout.
        /// </summary>
        private void AddToBatch(
            RuntimeBatch runtimeBatch, Matrix4x4 objectToWorld, Vector4 lodRange)
        {
            var localBounds = runtimeBatch.MeshBounds;
            var worldBounds = BoundsX.TransformBy(localBounds, objectToWorld);
            var boundsMinimum = (float3)worldBounds.min;
            var boundsMaximum = (float3)worldBounds.max;
            batchCells.Add(runtimeBatch.Index, objectToWorld.GetPosition(), boundsMinimum,
                boundsMaximum, lodRange);
            NoteLocalShadowCasterChange(runtimeBatch, boundsMinimum, boundsMaximum);

            if (runtimeBatch.RegisteredInstanceCount == 0)
            {
                runtimeBatch.WorldBoundsMinimum = boundsMinimum;
                runtimeBatch.WorldBoundsMaximum = boundsMaximum;
                runtimeBatch.CameraRenderParams.worldBounds = worldBounds;
            }
            else
            {
                GrowWorldBounds(runtimeBatch, boundsMinimum, boundsMaximum);
            }
            runtimeBatch.RegisteredInstanceCount++;
            if (runtimeBatch.RegisteredInstanceCount > runtimeBatch.VisibleCapacity)
                layoutDirty = true;
        }

        /// <summary>
        /// Returns early when the new box lies inside the current bounds. Otherwise it widens them
        /// and copies them into the camera render params.
        /// </summary>
        private static void GrowWorldBounds(
            RuntimeBatch runtimeBatch, float3 boundsMinimum, float3 boundsMaximum)
        {
            if (math.all(boundsMinimum >= runtimeBatch.WorldBoundsMinimum &
                    boundsMaximum <= runtimeBatch.WorldBoundsMaximum))
                return;
            runtimeBatch.WorldBoundsMinimum = math.min(
                runtimeBatch.WorldBoundsMinimum, boundsMinimum);
            runtimeBatch.WorldBoundsMaximum = math.max(
                runtimeBatch.WorldBoundsMaximum, boundsMaximum);
            runtimeBatch.CameraRenderParams.worldBounds = runtimeBatch.WorldBounds;
        }

        /// <summary>
        /// Removal neither shrinks the batch bounds nor reduces its reserved capacity.
        /// </summary>
        private void RemoveFromBatch(RuntimeBatch runtimeBatch, Vector3 position)
        {
            batchCells.Remove(runtimeBatch.Index, position);
            runtimeBatch.RegisteredInstanceCount--;
        }

        public int AllocateOverride() => overrideStore.Allocate();
        /// <summary>
        /// The cast throws InvalidCastException when the store was not created for T.
        /// </summary>
        public void UpdateOverride<T>(int overrideIndex, in T data) where T : struct =>
            ((InstanceOverrideStore<T>)overrideStore).Update(overrideIndex, in data);
        public void ReleaseOverride(int overrideIndex) => overrideStore.Release(overrideIndex);

        /// <summary>
        /// ResetScene runs first, so command buffers are detached and the job is completed before
        /// native arrays and command buffers are disposed. Current is cleared only if it still
        /// points here.
        /// </summary>
        public void Dispose()
        {
            ResetScene();
            DisposeBatchCulling();
            DisposeShadowCommandBuffers();
            transformTracker.Dispose();
            overrideStore.Dispose();
            if (Current == this)
                Current = null;
        }
    }
}
