/*
 * Assembles each frame's view list and uploads it for GPU culling. Queued views are
 * double-buffered: CollectViews swaps the lists so that views queued from inside callbacks go to
 * the next frame. It then adds local light views first and queued views after, at rows past the
 * local shadow rows. DispatchViewCull clears the affected argument entries, uploads one ViewData
 * per view and runs the cull kernel. RunQueuedViews then calls each callback with its row, or −1
 * when nothing was culled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IndirectRendering.Extensions;
using UnityEngine;
using UnityEngine.Rendering;

namespace IndirectRendering
{
    public sealed partial class IndirectRenderer
    {
        private void CollectViews(IReadOnlyList<Light> shadowedLightCandidates)
        {
            views.Clear();
            viewRows.Clear();
            (queuedViews, runningViews) = (runningViews, queuedViews);
            // The flag stops RunQueuedViews from swapping a second time in the same frame.
            viewsCollected = true;
            CollectShadowedLights(shadowedLightCandidates);
            // Queued rows begin after the reserved rows and every allocated local shadow row.
            queuedViewStart = FixedViewCount + localShadowRows.End;
            foreach (var queuedView in runningViews)
            {
                // Each queued view's row is queuedViewStart plus its position among queued views,
                // because the light views already in the list are subtracted. With queuedViewStart
                // 11 and 6 light views, the first queued view gets row 11.
                viewRows.Add(queuedViewStart + views.Count - shadowedLightViewMasks.Count);
                views.Add(queuedView.View);
            }
            viewRowCount = queuedViewStart + runningViews.Count;
            CalculateViewFrustumPlanes();
            EnsureViewCapacity();
        }

        /// <summary>
        /// Capacity beyond the reserved rows grows in powers of two and never shrinks. 13 rows give
        /// 5 + 8 = 13, while 14 give 5 + 16 = 21. Growth marks the layout dirty, so
        /// EnsureBatchLayout reallocates the row-sized buffers.
        /// </summary>
        private void EnsureViewCapacity()
        {
            if (viewRowCount <= viewCapacity)
                return;
            viewCapacity = FixedViewCount +
                Mathf.NextPowerOfTwo(viewRowCount - FixedViewCount);
            layoutDirty = true;
        }

        private void CalculateViewFrustumPlanes()
        {
            // The plane array grows to a power-of-two number of views and is never shrunk.
            if (viewFrustumPlanes.Length < views.Count * ViewPlaneCount)
            {
                viewFrustumPlanes = new Vector4[
                    Mathf.NextPowerOfTwo(views.Count) * ViewPlaneCount];
            }

            for (var viewIndex = 0; viewIndex < views.Count; viewIndex++)
            {
                var view = views[viewIndex];
                var destination = viewIndex * ViewPlaneCount;
                if (!view.HasFrustum)
                {
                    // The plane (0, 0, 0, 1) has a zero normal and distance 1, so every point
                    // tests inside it, and a view without a frustum culls only by its other
                    // criteria.
                    for (var plane = 0; plane < ViewPlaneCount; plane++)
                        viewFrustumPlanes[destination + plane] = new Vector4(0, 0, 0, 1);
                    continue;
                }

                GeometryUtility.CalculateFrustumPlanes(view.CullingMatrix, viewPlanes);
                for (var plane = 0; plane < ViewPlaneCount; plane++)
                    viewFrustumPlanes[destination + plane] = PlaneX.ToVector4(viewPlanes[plane]);
            }
        }

        /// <summary>
        /// Fills one ViewData per view and dispatches the GPU cull over instanceCount instances. In
        /// a full frame, slot 0 is the main camera (row 0, screen-size test, every layer) and views
        /// follow from slot 1, with all rows' counts cleared. With viewsOnly, views start at slot 0
        /// and only rows past the reserved ones are cleared. ViewIndex carries each view's row,
        /// which need not match its slot.
        /// </summary>
        private void DispatchViewCull(
            Matrix4x4 viewProjectionMatrix, int instanceCount, bool viewsOnly = false)
        {
            var firstView = viewsOnly ? 0 : 1;
            var viewDataCount = firstView + views.Count;
            var batchCount = runtimeBatches.Count;
            var drawStart = viewsOnly ? FixedViewCount : 0;
            // With viewsOnly, 3 requested views and 8 batches: rows 5 to 7, so 24 entries starting
            // at entry 40.
            var drawCount = (viewRowCount - drawStart) * batchCount;
            ClearInstanceCounts(indirectArgumentsBuffer, drawStart * batchCount, drawCount);
            // The view buffer grows to a power of two and is never shrunk. The managed array is
            // resized with it.
            if (viewDataBuffer == null || viewDataBuffer.count < viewDataCount)
            {
                viewDataBuffer?.Release();
                viewDataBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured,
                    Mathf.NextPowerOfTwo(viewDataCount), Marshal.SizeOf<ViewData>());
                viewData = new ViewData[viewDataBuffer.count];
            }

            if (!viewsOnly)
            {
                var mainView = new ViewData
                {
                    LodParameters = cameraLodParameters,
                    ViewIndex = 0,
                    Flags = ViewFlags.ScreenSize,
                    CullingMask = uint.MaxValue,
                };
                SetPlanes(ref mainView, cameraFrustumPlanes);
                viewData[0] = mainView;
            }

            for (var viewIndex = 0; viewIndex < views.Count; viewIndex++)
            {
                var view = views[viewIndex];
                var queuedView = new ViewData
                {
                    LodParameters = new Vector4(
                        view.LodOrigin.x, view.LodOrigin.y, view.LodOrigin.z, view.LodScale),
                    Sphere = view.Sphere,
                    ViewIndex = (uint)viewRows[viewIndex],
                    Flags = view.ShadowCastersOnly ? ViewFlags.ShadowCastersOnly : ViewFlags.None,
                    CullingMask = !viewsOnly && viewIndex < shadowedLightViewMasks.Count ?
                        (uint)shadowedLightViewMasks[viewIndex] : uint.MaxValue,
                };
                var firstPlane = viewIndex * ViewPlaneCount;
                queuedView.Plane0 = viewFrustumPlanes[firstPlane];
                queuedView.Plane1 = viewFrustumPlanes[firstPlane + 1];
                queuedView.Plane2 = viewFrustumPlanes[firstPlane + 2];
                queuedView.Plane3 = viewFrustumPlanes[firstPlane + 3];
                queuedView.Plane4 = viewFrustumPlanes[firstPlane + 4];
                queuedView.Plane5 = viewFrustumPlanes[firstPlane + 5];
                viewData[firstView + viewIndex] = queuedView;
            }

            viewDataBuffer.SetData(viewData, 0, 0, viewDataCount);
            var shader = shaders.FrustumCullShader;
            var kernel = shaders.ViewCullKernel;
            shader.SetMatrix(ViewProjectionMatrixId, viewProjectionMatrix);
            shader.SetFloat(MinimumScreenPercentageId, minimumScreenFraction);
            shader.SetInt(InstanceCountId, instanceCount);
            shader.SetInt(BatchCountId, batchCount);
            shader.SetInt(ViewCountId, viewDataCount);
            shader.SetInt(VisibleStrideId, visibleStride);
            shader.SetBuffer(kernel, InputInstancesId, gpuInstances.Buffer);
            shader.SetBuffer(kernel, BatchDataId, batchDataBuffer);
            shader.SetBuffer(kernel, CullVisibleInstanceIndicesId, visibleInstanceIndicesBuffer);
            shader.SetBuffer(kernel, IndirectArgumentsId, indirectArgumentsBuffer);
            shader.SetBuffer(kernel, ViewsId, viewDataBuffer);
            // One thread per instance slot, rounded up to whole groups of ViewCullGroupSize.
            ComputeDispatch.GetDimensions(ComputeDispatch.GetThreadGroupCount(
                instanceCount, shaders.ViewCullGroupSize), out var groupsX, out var groupsY);
            shader.Dispatch(kernel, groupsX, groupsY, 1);
        }

        /// <summary>
        /// Expects at least six planes, in the order CalculateFrustumPlanes produces.
        /// </summary>
        private static void SetPlanes(ref ViewData data, Plane[] planes)
        {
            data.Plane0 = PlaneX.ToVector4(planes[0]);
            data.Plane1 = PlaneX.ToVector4(planes[1]);
            data.Plane2 = PlaneX.ToVector4(planes[2]);
            data.Plane3 = PlaneX.ToVector4(planes[3]);
            data.Plane4 = PlaneX.ToVector4(planes[4]);
            data.Plane5 = PlaneX.ToVector4(planes[5]);
        }

        private bool viewsCollected;

        /// <summary>
        /// Runs every waiting callback once. Without a prior CollectViews this frame, it swaps here
        /// so the waiting views still run. Each callback gets its row when culled is true and −1
        /// otherwise. One throwing callback is logged and does not stop the rest.
        /// </summary>
        private void RunQueuedViews(bool culled)
        {
            if (!viewsCollected)
                (queuedViews, runningViews) = (runningViews, queuedViews);
            viewsCollected = false;

            for (var queueIndex = 0; queueIndex < runningViews.Count; queueIndex++)
            {
                var render = runningViews[queueIndex].Render;
                try { render(culled ? queuedViewStart + queueIndex : -1); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
            runningViews.Clear();
        }
    }
}
