/*
 * Builds the culling planes for one directional light around the camera's view frustum cut off at
 * the shadow distance. Build turns the frustum into eight world-space corners and their centre. It
 * then offers each of the six faces and twelve edges to two filters, which append accepted planes
 * to Planes in a fixed order. Every plane is oriented so the centre lies on its non-negative side.
 * The first PlaneCount entries of Planes and EncodedPlanes are the result.
 */
using System;
using IndirectRendering.Extensions;
using UnityEngine;

namespace IndirectRendering
{
    /// <summary>
    /// Conservative, caster-independent culling planes for directional shadows: the faces of the
    /// shadow-distance subfrustum that face the light, plus planes through its edges extruded along
    /// the light direction.
    /// </summary>
    sealed class DirectionalShadowVolume
    {
        /// <summary>
        /// Each of the six face calls and twelve edge calls in Build adds at most one plane, so 18
        /// entries always suffice.
        /// </summary>
        internal const int MaxPlanes = 6 + 12;
        /// <summary>
        /// Used squared to reject degenerate cross products, and directly as the margin in the sign
        /// tests on face normals and corner distances.
        /// </summary>
        const float PlaneEpsilon = 0.001f;

        readonly Vector3[] nearFrustumCorners = new Vector3[4];
        readonly Vector3[] farFrustumCorners = new Vector3[4];
        readonly Vector3[] corners = new Vector3[8];

        internal Plane[] Planes { get; } = new Plane[MaxPlanes];
        internal Vector4[] EncodedPlanes { get; } = new Vector4[MaxPlanes];
        internal int PlaneCount { get; private set; }
        internal float ShadowFar { get; private set; }

        internal void Build(Camera camera, Light directionalLight)
        {
            float near = camera.nearClipPlane;
            // The volume ends at the shadow distance but never past the camera's far plane: a
            // shadow distance of 150 with a far plane of 1000 gives 150.
            float far = Mathf.Min(QualitySettings.shadowDistance, camera.farClipPlane);
            ShadowFar = far;

            // Corners come back in camera-local space in the same order for both distances, so
            // index i at the near plane and index i at the far plane share one side edge of the
            // frustum.
            camera.CalculateFrustumCorners(
                new Rect(0f, 0f, 1f, 1f), near, Camera.MonoOrStereoscopicEye.Mono, nearFrustumCorners);
            camera.CalculateFrustumCorners(
                new Rect(0f, 0f, 1f, 1f), far, Camera.MonoOrStereoscopicEye.Mono, farFrustumCorners);

            Vector3 center = Vector3.zero;
            // Near corners fill 0–3 and far corners 4–7; the face and edge index lists below rely
            // on this layout.
            for (int i = 0; i < 4; i++)
            {
                Vector3 worldNear = camera.transform.TransformPoint(nearFrustumCorners[i]);
                Vector3 worldFar = camera.transform.TransformPoint(farFrustumCorners[i]);
                corners[i] = worldNear;
                corners[i + 4] = worldFar;
                center += worldNear + worldFar;
            }

            // Eight corners were summed, so this is their average, a point inside the frustum used
            // to orient every plane.
            center /= corners.Length;
            // Points from the frustum back toward the light, the direction in which each volume is
            // extruded.
            Vector3 extrusionDirection = -directionalLight.transform.forward;
            int planeCount = 0;
            // The triples give the near face, the far face and the four side faces; their winding
            // does not matter because TryCreateInwardPlane flips each normal toward the centre.
            TryAddReceiverFace(0, 1, 2, center, extrusionDirection, ref planeCount);
            TryAddReceiverFace(4, 7, 6, center, extrusionDirection, ref planeCount);
            TryAddReceiverFace(0, 4, 5, center, extrusionDirection, ref planeCount);
            TryAddReceiverFace(3, 2, 6, center, extrusionDirection, ref planeCount);
            TryAddReceiverFace(0, 3, 7, center, extrusionDirection, ref planeCount);
            TryAddReceiverFace(1, 5, 6, center, extrusionDirection, ref planeCount);

            // Planes through each frustum edge extruded along the light, kept only where every
            // corner lies on their inner side.
            TryAddExtrudedEdge(0, 1, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(1, 2, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(2, 3, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(3, 0, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(4, 5, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(5, 6, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(6, 7, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(7, 4, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(0, 4, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(1, 5, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(2, 6, center, extrusionDirection, ref planeCount);
            TryAddExtrudedEdge(3, 7, center, extrusionDirection, ref planeCount);

            // Only the first planeCount entries are written by this call; anything beyond keeps
            // values from an earlier build.
            PlaneX.EncodeTo(Planes, EncodedPlanes, planeCount);
            PlaneCount = planeCount;
        }

        /// <summary>
        /// Keeps a face only when its inward normal leans toward the light by at least the epsilon,
        /// so moving any inside point along extrusionDirection only raises its distance to the
        /// plane and the extrusion never crosses it; degenerate faces are skipped.
        /// </summary>
        void TryAddReceiverFace(
            int first, int second, int third, Vector3 center, Vector3 extrusionDirection, ref int planeCount)
        {
            if (!TryCreateInwardPlane(corners[first], corners[second], corners[third], center, out Plane plane) ||
                Vector3.Dot(plane.normal, extrusionDirection) < PlaneEpsilon)
                return;

            Planes[planeCount] = plane;
            planeCount++;
        }

        void TryAddExtrudedEdge(
            int first, int second, Vector3 center, Vector3 extrusionDirection, ref int planeCount)
        {
            Vector3 origin = corners[first];
            // Perpendicular to both the edge and the light direction, so the plane contains the
            // edge swept along the light; an edge parallel to the light yields a near-zero vector
            // and is dropped.
            Vector3 normal = Vector3.Cross(corners[second] - origin, extrusionDirection);
            if (normal.sqrMagnitude < SqrPlaneEpsilon)
                return;

            normal.Normalize();
            var plane = new Plane(normal, origin);
            if (plane.GetDistanceToPoint(center) < 0f)
                plane = new Plane(-normal, origin);

            // A plane with any corner more than the epsilon outside would cut away part of the
            // frustum, so only edges with all eight corners on one side survive.
            for (int i = 0; i < corners.Length; i++)
            {
                if (plane.GetDistanceToPoint(corners[i]) < -PlaneEpsilon)
                    return;
            }

            Planes[planeCount] = plane;
            planeCount++;
        }

        /// <summary>
        /// Returns false for collinear or coincident points, leaving plane at its default;
        /// otherwise the plane passes through first, with its normal flipped when needed so center
        /// is at non-negative distance.
        /// </summary>
        static bool TryCreateInwardPlane(
            Vector3 first, Vector3 second, Vector3 third, Vector3 center, out Plane plane)
        {
            Vector3 normal = Vector3.Cross(second - first, third - first);
            if (normal.sqrMagnitude < SqrPlaneEpsilon)
            {
                plane = default;
                return false;
            }

            normal.Normalize();
            plane = new Plane(normal, first);
            if (plane.GetDistanceToPoint(center) < 0f)
                plane = new Plane(-normal, first);
            return true;
        }

        /// <summary>
        /// Squared so it compares directly with sqrMagnitude without a square root.
        /// </summary>
        const float SqrPlaneEpsilon = PlaneEpsilon * PlaneEpsilon;
    }
}
