/*
 * Builds and records shadow-caster draws for spot and point lights. Each frame,
 * CollectShadowedLights sweeps away buffers of lights that are no longer candidates and keeps the
 * lights whose range cube meets the camera frustum. For each such light it adds one cull view
 * (spot) or six (point) at rows the light owns. After culling, RecordLocalShadowCommandBuffers
 * attaches per-light command buffers and re-records them in full only when the light, its mask or
 * the recording version changes. Otherwise it merges newly culled draw keys into what was
 * recorded. Caster moves are queued by NoteLocalShadowCasterChange and applied to the affected
 * faces before recording. LocalShadowBuffer objects and their command buffers are pooled for
 * reuse.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IndirectRendering.Burst;
using IndirectRendering.Extensions;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace IndirectRendering
{
    public sealed partial class IndirectRenderer
    {
        /// <summary>
        /// Mark-and-sweep over lights: each call bumps localShadowCollection and stamps that value
        /// on buffers whose light is still an active candidate. Buffers left with an older stamp
        /// are released. After that, views are added for the surviving lights that the camera can
        /// see.
        /// </summary>
        private void CollectShadowedLights(
            IReadOnlyList<Light> candidates)
        {
            localShadowCollection++;
            for (var index = 0; index < candidates.Count; index++)
            {
                var candidate = candidates[index];
                if (candidate && candidate.isActiveAndEnabled &&
                    localShadowBufferByLightId.TryGetValue(
                        candidate.GetInstanceID(), out var matched))
                {
                    matched.CollectedMark = localShadowCollection;
                }
            }
            // The sweep walks backwards because ReleaseLocalShadowBuffer swaps the last entry into
            // the freed index. Walking backwards means the moved entry has already been checked.
            for (var index = localShadowBuffers.Count - 1; index >= 0; index--)
            {
                if (localShadowBuffers[index].CollectedMark != localShadowCollection)
                    ReleaseLocalShadowBuffer(index);
            }

            visibleLocalShadowBuffers.Clear();
            for (var index = 0; index < candidates.Count; index++)
            {
                var candidate = candidates[index];
                if (!candidate || !candidate.isActiveAndEnabled)
                    continue;
                // A buffer and its rows are allocated for every active candidate, including lights
                // that turn out to be outside the frustum.
                var buffer = GetLocalShadowBuffer(candidate);
                // The light's reach is approximated by a cube of side 2 × range around its
                // position. A light of range 10 is tested as a 20-unit cube.
                var bounds = new Bounds(candidate.transform.position,
                    Vector3.one * (candidate.range * 2));
                if (GeometryUtility.TestPlanesAABB(cameraFrustumPlanes, bounds))
                    visibleLocalShadowBuffers.Add(buffer);
            }

            shadowedLightViewMasks.Clear();
            foreach (var buffer in visibleLocalShadowBuffers)
            {
                var light = buffer.Light;
                var lightTransform = light.transform;
                var lightPosition = lightTransform.position;
                var minimumNear = GetLocalShadowCullNearPlane(light);
                if (!buffer.IsPoint)
                {
                    // The cone is widened by 2 degrees and capped at 179 so the perspective stays
                    // valid. A 178-degree spot angle would give 180, which is clamped to 179.
                    var view = IndirectView.Perspective(
                        lightPosition, lightTransform.rotation,
                        Mathf.Min(light.spotAngle + 2, 179), minimumNear, light.range, 0);
                    // With BatchCullSphereOnly set, ScheduleBatchCull passes zero planes for this
                    // view, so the batch cull relies on the view sphere alone.
                    view.BatchCullSphereOnly = true;
                    view.CullPadding = LocalShadowDepthBias;
                    AddShadowedLightView(buffer.FirstRow, view, light.cullingMask);
                }
                else
                {
                    // Each of the six cube faces uses a 91-degree field of view, slightly wider
                    // than the 90-degree draw projection. Its padding adds PointShadowCullPadding
                    // on top of the depth bias.
                    for (var face = 0; face < PointShadowFaceCount; face++)
                    {
                        var view = IndirectView.Perspective(
                            lightPosition, PointShadowFaceRotations[face],
                            PointShadowFaceFieldOfView, minimumNear, light.range, 0);
                        view.CullPadding = LocalShadowDepthBias + PointShadowCullPadding;
                        AddShadowedLightView(
                            buffer.FirstRow + face, view, light.cullingMask);
                    }
                }
            }
        }

        /// <summary>
        /// Light views must be added before any queued view. shadowedLightViewMasks is indexed in
        /// step with views, and ScheduleBatchCull and DispatchViewCull treat only the first
        /// shadowedLightViewMasks.Count views as light views. LOD uses the camera's origin and
        /// scale, so casters pick the same LOD as the camera sees.
        /// </summary>
        private void AddShadowedLightView(
            int row, IndirectView view, int cullingMask)
        {
            shadowedLightViewMasks.Add(cullingMask);
            view.LodOrigin = (Vector3)cameraLodParameters;
            view.LodScale = cameraLodParameters.w;
            view.LodPadding = LocalShadowCameraMargin;
            view.ShadowCastersOnly = true;
            views.Add(view);
            viewRows.Add(row);
        }

        /// <summary>
        /// Every light type other than Spot is treated as a six-face point buffer. If a light's
        /// type flips between spot and point, its buffer is released and re-allocated, because the
        /// row count changes from 1 to 6 or back. RecordedVersion −1 forces a full recording.
        /// CollectedMark is set so the sweep in the same pass keeps the buffer.
        /// </summary>
        private LocalShadowBuffer GetLocalShadowBuffer(Light light)
        {
            var lightId = light.GetInstanceID();
            var isPoint = light.type != LightType.Spot;
            if (localShadowBufferByLightId.TryGetValue(lightId, out var existing))
            {
                if (existing.IsPoint == isPoint)
                    return existing;
                // IndexOf is a linear search over the live buffers.
                ReleaseLocalShadowBuffer(localShadowBuffers.IndexOf(existing));
            }

            var buffer = freeLocalShadowBuffers.Count != 0 ?
                freeLocalShadowBuffers.Pop() : new LocalShadowBuffer();
            buffer.Light = light;
            buffer.LightId = lightId;
            buffer.IsPoint = isPoint;
            // FirstRow is an absolute view row. Local shadow rows start right after the
            // FixedViewCount reserved rows.
            buffer.FirstRow = FixedViewCount +
                localShadowRows.Allocate(buffer.ViewCount);
            buffer.RecordedVersion = -1;
            buffer.CollectedMark = localShadowCollection;
            localShadowBufferByLightId.Add(lightId, buffer);
            localShadowBuffers.Add(buffer);
            return buffer;
        }

        /// <summary>
        /// Detaches the buffer from its light, returns its rows, removes it from the map and
        /// swap-removes it from the list, so list order is not kept. The pooled object keeps its
        /// command buffers and views for the next light that uses it.
        /// </summary>
        private void ReleaseLocalShadowBuffer(int index)
        {
            var buffer = localShadowBuffers[index];
            DetachLocalShadowBuffer(buffer);
            localShadowRows.Free(buffer.FirstRow - FixedViewCount,
                buffer.ViewCount);
            localShadowBufferByLightId.Remove(buffer.LightId);
            localShadowBuffers[index] = localShadowBuffers[localShadowBuffers.Count - 1];
            localShadowBuffers.RemoveAt(localShadowBuffers.Count - 1);
            buffer.Light = null;
            freeLocalShadowBuffers.Push(buffer);
        }

        /// <summary>
        /// Releasing from the end means each swap-remove moves no element, and all buffers end up
        /// back in the pool.
        /// </summary>
        private void ReleaseLocalShadowBuffers()
        {
            for (var index = localShadowBuffers.Count - 1; index >= 0; index--)
                ReleaseLocalShadowBuffer(index);
            visibleLocalShadowBuffers.Clear();
            shadowedLightViewMasks.Clear();
        }

        /// <summary>
        /// Pending caster changes are applied first, so each face's NeedsRecord flag reflects them
        /// before the visible buffers are recorded. Without shadow work, every buffer is detached
        /// instead.
        /// </summary>
        private void RecordLocalShadowCommandBuffers(
            bool hasShadowWork)
        {
            ApplyLocalShadowCasterChanges();
            if (!hasShadowWork)
            {
                foreach (var buffer in localShadowBuffers)
                    DetachLocalShadowBuffer(buffer);
                return;
            }

            foreach (var buffer in visibleLocalShadowBuffers)
            {
                if (!buffer.Attached)
                    AttachLocalShadowBuffer(buffer);
                RecordLocalShadowDraws(buffer);
                // With multi-draw active, the per-face counts are refreshed every frame, even when
                // no face is re-recorded.
                if (multiDrawActive)
                    UpdateLocalMultiDrawCounts(buffer);
            }
        }

        /// <summary>
        /// A spot light gets only its main buffer, before the spotlight shadow map pass. A point
        /// light gets the main buffer followed by its six face buffers, all at AfterShadowMap, in
        /// that order. Face buffers are created on first use and kept for the life of the pooled
        /// object.
        /// </summary>
        private static void AttachLocalShadowBuffer(LocalShadowBuffer buffer)
        {
            var light = buffer.Light;
            buffer.Attached = true;
            if (!buffer.IsPoint)
            {
                light.AddCommandBuffer(LightEvent.BeforeShadowMapPass, buffer.Buffer,
                    ShadowMapPass.Spotlight);
                return;
            }

            light.AddCommandBuffer(LightEvent.AfterShadowMap, buffer.Buffer,
                ShadowMapPass.All);
            for (var face = 0; face < PointShadowFaceCount; face++)
            {
                buffer.FaceBuffers[face] ??= new CommandBuffer { name = "PRITAZO Indirect Local Shadow Face Draws" };
                light.AddCommandBuffer(LightEvent.AfterShadowMap, buffer.FaceBuffers[face],
                    ShadowMapPass.All);
            }
        }

        /// <summary>
        /// A full re-record happens when the version or culling mask changes, or for point lights
        /// when position, range or near changes, since their matrices bake these. Otherwise fresh
        /// cull keys are merged when the light moved over 1 unit, the LOD origin over 4, or range
        /// or LOD scale changed.
        /// </summary>
        private void RecordLocalShadowDraws(LocalShadowBuffer buffer)
        {
            var viewCount = buffer.ViewCount;
            // The view list only grows. A pooled object that last served a point light already
            // holds six views when it is reused for a spot light.
            while (buffer.Views.Count < viewCount)
                buffer.Views.Add(new LocalShadowView());

            var light = buffer.Light;
            var cullingMask = light.cullingMask;
            var position = light.transform.position;
            var range = light.range;
            // Drawing uses this near plane, which differs from the one used for culling
            // (GetLocalShadowCullNearPlane). For point lights, a change in it forces the full
            // re-record below.
            var near = GetLocalShadowNearPlane(light);
            var lodOrigin = (Vector3)cameraLodParameters;
            var lodScale = cameraLodParameters.w;

            if (buffer.RecordedVersion != localShadowRecordingVersion ||
                buffer.RecordedCullingMask != cullingMask ||
                (buffer.IsPoint && (buffer.RecordedPosition != position ||
                 buffer.RecordedRange != range || buffer.RecordedNear != near)))
            {
                RecordLocalShadowFaces(buffer, cullingMask, position, range, near);
                return;
            }

            if (buffer.RecordedRange != range ||
                (position - buffer.LastCullPosition).sqrMagnitude > LocalShadowMoveMargin * LocalShadowMoveMargin ||
                (lodOrigin - buffer.LastCullLodOrigin).sqrMagnitude >
                    LocalShadowCameraMargin * LocalShadowCameraMargin ||
                buffer.LastCullLodScale != lodScale)
            {
                // The merge result is OR-ed into NeedsRecord, so faces already flagged by
                // ApplyLocalShadowCasterChanges stay flagged even when no new keys arrive.
                for (var face = 0; face < viewCount; face++)
                {
                    buffer.Views[face].NeedsRecord |= TryUniteLocalShadowFace(
                        buffer.Views[face], buffer.FirstRow + face);
                }
                // The merge thresholds are measured from this new snapshot. For a spot light, a
                // range change lands here rather than in a full re-record.
                buffer.RecordedRange = range;
                buffer.LastCullPosition = position;
                buffer.LastCullLodOrigin = lodOrigin;
                buffer.LastCullLodScale = lodScale;
                UpdateLocalShadowCullPlanes(buffer);
            }
            // Only faces whose key set changed, or that were flagged by caster changes, are
            // re-recorded. Faces that were not flagged keep their earlier commands.
            for (var face = 0; face < viewCount; face++)
            {
                if (buffer.Views[face].NeedsRecord)
                    RecordLocalShadowFace(buffer, face);
            }
        }

        /// <summary>
        /// A full recording snapshots the light state and the camera LOD state, rebuilds the
        /// point-face cull planes, and replaces every face's key list with the freshly culled keys.
        /// For point lights, the main buffer is cleared and, under multi-draw, re-records the
        /// barriers that precede the six face buffers.
        /// </summary>
        private void RecordLocalShadowFaces(
            LocalShadowBuffer buffer, int cullingMask, Vector3 position, float range,
            float near)
        {
            buffer.RecordedVersion = localShadowRecordingVersion;
            buffer.RecordedCullingMask = cullingMask;
            buffer.RecordedPosition = position;
            buffer.RecordedRange = range;
            buffer.RecordedNear = near;
            buffer.LastCullPosition = position;
            buffer.LastCullLodOrigin = (Vector3)cameraLodParameters;
            buffer.LastCullLodScale = cameraLodParameters.w;
            UpdateLocalShadowCullPlanes(buffer);
            if (buffer.IsPoint)
            {
                buffer.Buffer.Clear();
                if (multiDrawActive)
                    RecordMultiDrawBarriers(buffer.Buffer);
            }

            for (var face = 0; face < buffer.ViewCount; face++)
            {
                var view = buffer.Views[face];
                CollectDrawKeys(buffer.FirstRow + face, view.RecordedDraws);
                RecordLocalShadowFace(buffer, face);
            }
        }

        /// <summary>
        /// Merges the freshly culled keys of one face into its recorded keys, kept sorted. It
        /// returns false when ListX.ContainsSorted reports the recorded keys already cover them.
        /// The union is capped at 2 × max(current count, 16). With 10 current keys the cap is 32,
        /// so a union of 40 is dropped and the face keeps only its 10 current keys. Lists are
        /// swapped with the scratch fields instead of copied, so each scratch field always holds a
        /// list no view owns.
        /// </summary>
        private bool TryUniteLocalShadowFace(
            LocalShadowView view, int viewIndex)
        {
            var currentKeys = localShadowCulledDrawsScratch;
            CollectDrawKeys(viewIndex, currentKeys);
            var recordedDraws = view.RecordedDraws;
            if (ListX.ContainsSorted(recordedDraws, currentKeys))
                return false;

            ListX.UnionSorted(recordedDraws, currentKeys, localShadowUnionDrawsScratch);
            var recordingLimit = LocalShadowRecordingGrowthLimit *
                Mathf.Max(currentKeys.Count, LocalShadowRecordingMinimumLimit);
            if (localShadowUnionDrawsScratch.Count <= recordingLimit)
            {
                view.RecordedDraws = localShadowUnionDrawsScratch;
                localShadowUnionDrawsScratch = recordedDraws;
            }
            else
            {
                view.RecordedDraws = currentKeys;
                localShadowCulledDrawsScratch = recordedDraws;
            }
            return true;
        }

        /// <summary>
        /// Point faces only: rebuilds each face's frustum from LastCullPosition. Each plane
        /// distance is increased by the depth bias plus the point padding, which moves the plane
        /// outward. ApplyLocalShadowCasterChanges tests caster bounds against these planes.
        /// </summary>
        private void UpdateLocalShadowCullPlanes(LocalShadowBuffer buffer)
        {
            if (!buffer.IsPoint)
                return;
            var light = buffer.Light;
            for (var face = 0; face < PointShadowFaceCount; face++)
            {
                GeometryUtility.CalculateFrustumPlanes(IndirectView.Perspective(
                    buffer.LastCullPosition, PointShadowFaceRotations[face],
                    PointShadowFaceFieldOfView, GetLocalShadowCullNearPlane(light),
                    light.range, 0).CullingMatrix, localShadowPlanesScratch);
                var recordedPlanes = buffer.Views[face].LastCullPlanes;
                for (var planeIndex = 0; planeIndex < recordedPlanes.Length; planeIndex++)
                {
                    var plane = localShadowPlanesScratch[planeIndex];
                    plane.distance += LocalShadowDepthBias + PointShadowCullPadding;
                    recordedPlanes[planeIndex] = plane;
                }
            }
        }

        /// <summary>
        /// Re-records one face from scratch and clears its NeedsRecord flag. For a point light it
        /// targets its cubemap face and sets a 90-degree projection built from the recorded
        /// position, near and range. The light origin is passed with w = 1 for point lights and
        /// left at zero for spot lights.
        /// </summary>
        private void RecordLocalShadowFace(LocalShadowBuffer buffer, int face)
        {
            var view = buffer.Views[face];
            view.NeedsRecord = false;
            var viewIndex = buffer.FirstRow + face;
            var commandBuffer = buffer.GetFaceBuffer(face);
            commandBuffer.Clear();
            var lightOrigin = Vector4.zero;
            if (buffer.IsPoint)
            {
                var lightPosition = buffer.RecordedPosition;
                lightOrigin = new Vector4(
                    lightPosition.x, lightPosition.y, lightPosition.z, 1);
                // Depth slice 0 with the face index selects one face of the currently active cube
                // target.
                commandBuffer.SetRenderTarget(new RenderTargetIdentifier(
                    BuiltinRenderTextureType.CurrentActive, 0, PointShadowFaces[face], 0));
                // The view matrix is the inverse of a TRS whose scale (−1, 1, −1) flips x and z,
                // combined with a separate per-face draw rotation table.
                commandBuffer.SetViewProjectionMatrices(
                    Matrix4x4.TRS(lightPosition, PointShadowFaceDrawRotations[face],
                        PointShadowFaceDrawScale).inverse,
                    Matrix4x4.Perspective(
                        90, 1, buffer.RecordedNear, buffer.RecordedRange));
            }
            else if (multiDrawActive)
            {
                // A spot light has no separate main buffer, so its multi-draw barriers go in front
                // of its own draws in the same buffer.
                RecordMultiDrawBarriers(commandBuffer);
            }
            // The depth bias applies only to these draws and is reset to zero at the end, so
            // commands that run later are not biased.
            commandBuffer.SetGlobalDepthBias(
                LocalShadowDepthBias, LocalShadowSlopeDepthBias);
            if (multiDrawActive)
                RecordMultiDraws(
                    commandBuffer, view.MultiDraw, viewIndex, view.RecordedDraws, lightOrigin);
            RecordLocalShadowViewDraws(
                commandBuffer, viewIndex, view.RecordedDraws, lightOrigin);
            commandBuffer.SetGlobalDepthBias(0, 0);
        }

        /// <summary>
        /// Queues a caster's new bounds for the shadow buffers, unless there are no buffers, the
        /// queue already overflowed, or the batch cannot cast shadows. A multi-draw batch is keyed
        /// by the complement of its group (group 3 gives −4). Any other batch is keyed by its
        /// index. Group entries sit at the front of the list and are merged per group by growing
        /// their bounds, while batch entries are appended.
        /// </summary>
        private void NoteLocalShadowCasterChange(
            RuntimeBatch runtimeBatch, float3 boundsMinimum, float3 boundsMaximum)
        {
            if (localShadowBuffers.Count == 0 || localShadowCasterChangesOverflowed ||
                !runtimeBatch.ShadowEligible)
                return;

            var bounds = new Bounds();
            bounds.SetMinMax(boundsMinimum, boundsMaximum);
            var multiDrawMember = multiDrawActive && runtimeBatch.MultiDrawCaster;
            var sortKey = multiDrawMember ?
                ~runtimeBatch.MultiDrawGroup : runtimeBatch.Index;
            var index = localShadowCasterChanges.Count;
            if (multiDrawMember)
            {
                index = 0;
                // If no entry for the group exists, index stops at the first non-negative key.
                // Inserting there keeps all group entries at the front.
                while (index < localShadowCasterChanges.Count &&
                    localShadowCasterChanges[index].Item2 < 0)
                {
                    var existing = localShadowCasterChanges[index];
                    if (existing.Item2 == sortKey)
                    {
                        existing.Item1.Encapsulate(bounds);
                        localShadowCasterChanges[index] = existing;
                        return;
                    }
                    index++;
                }
            }
            // The cap is checked only for a new entry, so merging into an existing group entry
            // never overflows. At 256 entries the queue is dropped and flagged, and
            // ApplyLocalShadowCasterChanges then schedules full re-records instead.
            if (localShadowCasterChanges.Count == MaxLocalShadowCasterChanges)
            {
                localShadowCasterChanges.Clear();
                localShadowCasterChangesOverflowed = true;
                return;
            }
            localShadowCasterChanges.Insert(index, (bounds, sortKey));
        }

        /// <summary>
        /// Spreads queued caster changes into the recorded key lists of buffers recorded at the
        /// current version. A buffer at any other version will be fully re-recorded anyway and is
        /// skipped. On overflow, each current buffer is set to version −1. Otherwise a change must
        /// lie within range plus padding of the last cull position, pass the layer mask (batch keys
        /// only), and, for point faces, touch that face's padded frustum.
        /// </summary>
        private void ApplyLocalShadowCasterChanges()
        {
            if (localShadowCasterChanges.Count == 0 && !localShadowCasterChangesOverflowed)
                return;

            foreach (var buffer in localShadowBuffers)
            {
                if (buffer.RecordedVersion != localShadowRecordingVersion)
                    continue;
                if (localShadowCasterChangesOverflowed)
                {
                    buffer.RecordedVersion = -1;
                    continue;
                }

                var influenceRadius = buffer.RecordedRange + LocalShadowDepthBias +
                    PointShadowCullPadding;
                foreach (var change in localShadowCasterChanges)
                {
                    var (bounds, sortKey) = change;
                    if (bounds.SqrDistance(buffer.LastCullPosition) >
                        influenceRadius * influenceRadius)
                        continue;
                    // Group keys are negative and skip the layer test, because a group has no
                    // single layer here.
                    if (sortKey >= 0 &&
                        (buffer.RecordedCullingMask &
                            (1 << runtimeBatches[sortKey].ShadowRenderParams.layer)) == 0)
                        continue;
                    for (var face = 0; face < buffer.ViewCount; face++)
                    {
                        var faceView = buffer.Views[face];
                        if (buffer.IsPoint &&
                            !GeometryUtility.TestPlanesAABB(faceView.LastCullPlanes, bounds))
                            continue;

                        // RecordedDraws stays sorted, so the complement of a failed BinarySearch
                        // is the insertion point. With keys [−4, 2, 7], inserting 5 lands at index
                        // 2.
                        var index = faceView.RecordedDraws.BinarySearch(sortKey);
                        if (index >= 0)
                            continue;
                        faceView.RecordedDraws.Insert(~index, sortKey);
                        faceView.NeedsRecord = true;
                    }
                }
            }

            // The queue is cleared only after every buffer has seen it, so each buffer receives
            // the same set of changes.
            localShadowCasterChanges.Clear();
            localShadowCasterChangesOverflowed = false;
        }

        /// <summary>
        /// Records one indirect draw per non-negative key. Negative keys stand for multi-draw
        /// groups and are skipped here. RecordLocalShadowFace hands the same list to
        /// RecordMultiDraws. The byte offset is (row × batchCount + batch) × 20. For row 5, 8
        /// batches and batch 3, that is 43 × 20 = 860 bytes.
        /// </summary>
        private void RecordLocalShadowViewDraws(
            CommandBuffer commandBuffer, int viewIndex, List<int> draws,
            Vector4 lightOrigin)
        {
            foreach (var batchIndex in draws)
            {
                if (batchIndex < 0)
                    continue;
                var runtimeBatch = runtimeBatches[batchIndex];
                var properties = GetViewMaterialProperties(runtimeBatch, viewIndex);
                // The block is shared per batch and row, so the origin is set for this draw and
                // reset to zero afterwards for other users of the block.
                properties.SetVector(ShadowLightOriginId, lightOrigin);
                commandBuffer.DrawMeshInstancedIndirect(
                    runtimeBatch.Mesh, runtimeBatch.SubMeshIndex,
                    runtimeBatch.ShadowRenderParams.material,
                    runtimeBatch.ShadowCasterPass, indirectArgumentsBuffer,
                    (viewIndex * runtimeBatches.Count + batchIndex) *
                        Marshal.SizeOf<GraphicsBuffer.IndirectDrawIndexedArgs>(), properties);
                properties.SetVector(ShadowLightOriginId, Vector4.zero);
            }
        }

        /// <summary>
        /// Draw near plane: the light's shadow near plane, floored at the smaller of 0.1 and 1% of
        /// range. Range 5 with near 0.02 gives max(0.02, 0.05) = 0.05. Near 0.2 stays 0.2.
        /// </summary>
        private static float GetLocalShadowNearPlane(Light light)
        {
            return Mathf.Max(light.shadowNearPlane, Mathf.Min(0.1f, light.range * 0.01f));
        }

        /// <summary>
        /// The culling near plane ignores range and only floors the light's shadow near plane at
        /// 0.01.
        /// </summary>
        private static float GetLocalShadowCullNearPlane(Light light)
        {
            return Mathf.Max(0.01f, light.shadowNearPlane);
        }

        /// <summary>
        /// For each visible light, submits one draw from the first of its rows that culled any
        /// batch, with a cube at the light sized 2 × cull near + 0.5. Lights whose rows culled
        /// nothing get no draw.
        /// </summary>
        private void SubmitLocalShadowPlaceholders(Camera camera)
        {
            foreach (var buffer in visibleLocalShadowBuffers)
            {
                var batchIndex = -1;
                for (var viewIndex = buffer.FirstRow;
                    viewIndex < buffer.FirstRow + buffer.ViewCount && batchIndex < 0; viewIndex++)
                    batchIndex = GetRowBounds(viewIndex).BatchIndex;
                if (batchIndex < 0)
                    continue;

                var light = buffer.Light;
                var size = GetLocalShadowCullNearPlane(light) * 2 + 0.5f;
                SubmitEmptyShadowDraw(camera, runtimeBatches[batchIndex],
                    new Bounds(light.transform.position, Vector3.one * size));
            }
        }

        /// <summary>
        /// Created on first use as a single argument entry of all zeros, and kept until
        /// DisposeGpuResources releases it.
        /// </summary>
        private GraphicsBuffer GetEmptyShadowArgumentsBuffer()
        {
            if (emptyShadowArgumentsBuffer == null)
            {
                emptyShadowArgumentsBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.IndirectArguments, 1,
                    Marshal.SizeOf<GraphicsBuffer.IndirectDrawIndexedArgs>());
                emptyShadowArgumentsBuffer.SetData(
                    new GraphicsBuffer.IndirectDrawIndexedArgs[1]);
            }
            return emptyShadowArgumentsBuffer;
        }

        /// <summary>
        /// When the light has been destroyed, the removal calls are skipped, but the buffers are
        /// still cleared. RecordedVersion −1 makes the next attach re-record in full.
        /// </summary>
        private static void DetachLocalShadowBuffer(LocalShadowBuffer buffer)
        {
            if (!buffer.Attached)
                return;
            var light = buffer.Light;
            if (light)
            {
                var lightEvent = buffer.IsPoint ?
                    LightEvent.AfterShadowMap : LightEvent.BeforeShadowMapPass;
                light.RemoveCommandBuffer(lightEvent, buffer.Buffer);
                if (buffer.IsPoint)
                {
                    foreach (var faceBuffer in buffer.FaceBuffers)
                        light.RemoveCommandBuffer(lightEvent, faceBuffer);
                }
            }
            foreach (var faceBuffer in buffer.FaceBuffers)
                faceBuffer?.Clear();
            buffer.Attached = false;
            buffer.Buffer.Clear();
            buffer.RecordedVersion = -1;
        }

        /// <summary>
        /// Releasing first moves every live buffer into the pool. The pool is then the one place
        /// that owns the command buffers and multi-draw passes to release.
        /// </summary>
        private void DisposeLocalShadowBuffers()
        {
            ReleaseLocalShadowBuffers();
            foreach (var buffer in freeLocalShadowBuffers)
            {
                buffer.Buffer.Release();
                foreach (var faceBuffer in buffer.FaceBuffers)
                    faceBuffer?.Release();
                foreach (var view in buffer.Views)
                    ReleaseMultiDrawPass(view.MultiDraw);
            }
            freeLocalShadowBuffers.Clear();
        }

        /// <summary>
        /// Per-light recording state. The Recorded fields hold the light state at the last full
        /// recording. The LastCull fields hold the state at the last key merge, which the merge
        /// thresholds compare against.
        /// </summary>
        private sealed class LocalShadowBuffer
        {
            internal Light Light;
            internal int LightId;
            internal bool IsPoint;
            internal bool Attached;
            /// <summary>
            /// Absolute view row of face 0. Face f uses row FirstRow + f.
            /// </summary>
            internal int FirstRow;
            /// <summary>
            /// Equals localShadowCollection when the light was seen in the latest sweep.
            /// </summary>
            internal int CollectedMark;
            internal int ViewCount => IsPoint ? PointShadowFaceCount : 1;
            internal int RecordedCullingMask;
            internal Vector3 RecordedPosition;
            internal float RecordedRange;
            internal float RecordedNear;
            internal Vector3 LastCullPosition;
            internal Vector3 LastCullLodOrigin;
            internal float LastCullLodScale;
            internal CommandBuffer GetFaceBuffer(int face) =>
                IsPoint ? FaceBuffers[face] : Buffer;
            internal readonly CommandBuffer Buffer = new CommandBuffer
                { name = "PRITAZO Indirect Local Shadow Draws" };
            internal readonly CommandBuffer[] FaceBuffers = new CommandBuffer[PointShadowFaceCount];
            /// <summary>
            /// −1 never matches localShadowRecordingVersion, so it forces a full recording.
            /// </summary>
            internal int RecordedVersion = -1;
            internal readonly List<LocalShadowView> Views = new List<LocalShadowView>();
        }

        /// <summary>
        /// Per-face state. RecordedDraws is sorted ascending, with negative multi-draw group keys
        /// first. LastCullPlanes is filled only for point lights.
        /// </summary>
        private sealed class LocalShadowView
        {
            internal bool NeedsRecord;
            internal List<int> RecordedDraws = new List<int>();
            internal readonly MultiDrawPass MultiDraw = new MultiDrawPass();
            internal readonly Plane[] LastCullPlanes = new Plane[ViewPlaneCount];
        }
    }
}
