using UnityEngine;

namespace IndirectRendering
{
    /// <summary>
    /// A culling volume and an LOD scale, evaluated this frame: the description every indirect rendering pass
    /// shares, whatever it draws.
    /// <para>
    /// No camera is involved. Every method takes a view, so a pass that draws somewhere other than a camera's
    /// output (into a shadow map, out of another mod's <c>CommandBuffer</c>) supplies a view it built itself.
    /// The describing of a player camera is one source among several: <see cref="FromCamera"/> exists so the
    /// ordinary case stays one method.
    /// </para>
    /// </summary>
    /// <remarks>
    /// When <see cref="HasFrustum"/> is false the culling matrix is never read: the GPU fills every screen
    /// fraction in, and only <see cref="Sphere"/> and <see cref="ShadowCastersOnly"/> can remove anything.
    /// A pass whose volume is a sphere or nothing gets by without knowing the projection parameters.
    /// </remarks>
    public struct IndirectView
    {
        /// <summary>An <see cref="LodScale"/> so large that every instance draws at LOD 0.</summary>
        public const float Lod0Only = float.MaxValue;

        /// <summary><c>projection * view</c>.</summary>
        public Matrix4x4 CullingMatrix;
        /// <summary>Whether <see cref="CullingMatrix"/> describes a frustum to test against.</summary>
        public bool HasFrustum;
        /// <summary>World position the screen fraction is measured from.</summary>
        public Vector3 LodOrigin;
        /// <summary>Scale applied to screen fractions before LOD selection. See <see cref="GetLodScale"/>.</summary>
        public float LodScale;
        /// <summary>A world sphere culled against.</summary>
        public Vector4 Sphere;
        /// <summary>See <see cref="IndirectRendering.Burst.BatchCullFlags.ShadowCaster"/>. Always false for a player camera: receivers still matter there.</summary>
        public bool ShadowCastersOnly;
        /// <summary>World-space padding applied to the sphere-of-last-resort sphere test.</summary>
        public float CullPadding;
        /// <summary>
        /// Restricts culling to batch spheres: skips copying and testing each batch's mesh AABB. Valid only
        /// for passes built on the view's own frustum (it is enclosed by the batch sphere), such as shadow
        /// cascades. Player cameras keep the tighter mesh/sphere pair decline.
        /// </summary>
        public bool BatchCullSphereOnly;
        /// <summary>
        /// Fraction added to a batch's eligibility window measured from the camera: the gap between the
        /// shortest and longest LOD currently in front of the camera. Use <see cref="RenderWindow.PaddingScale"/>
        /// to derive a value that scales with distance.
        /// </summary>
        public float LodPadding;

        /// <summary>
        /// Builds a view from a player camera. <paramref name="lodScale"/> comes from
        /// <c>LodSettings.LodScale</c> or <c>LodSettings.MinimumLodScale</c>.
        /// </summary>
        public static IndirectView FromCamera(Camera camera, float lodScale)
        {
            // Fields not set here keep their defaults: Sphere is all zero, ShadowCastersOnly and
            // BatchCullSphereOnly are false, and CullPadding and LodPadding are 0.
            return new IndirectView
            {
                CullingMatrix = camera.projectionMatrix * camera.worldToCameraMatrix,
                HasFrustum = true,
                LodOrigin = camera.transform.position,
                LodScale = lodScale
            };
        }

        /// <summary>
        /// A view on a perspective volume that has no camera. World to view goes through the same basis flip
        /// <c>Camera.worldToCameraMatrix</c> uses, so the matrix agrees with a camera looking the same way.
        /// The sphere is centred on the position, with the far distance as its radius.
        /// </summary>
        public static IndirectView Perspective(Vector3 position, Quaternion rotation, float fieldOfView, float near, float far, float lodScale)
        {
            // The -1 Z scale gives a view space looking down -Z, as Camera.worldToCameraMatrix
            // does. Inverting turns the view-to-world TRS into world-to-view.
            Matrix4x4 view = Matrix4x4.TRS(position, rotation, new Vector3(1f, 1f, -1f)).inverse;

            // An aspect of 1 makes the frustum square, so fieldOfView applies both vertically and
            // horizontally.
            return new IndirectView
            {
                CullingMatrix = Matrix4x4.Perspective(fieldOfView, 1f, near, far) * view,
                HasFrustum = true,
                LodOrigin = position,
                LodScale = lodScale,
                Sphere = new Vector4(position.x, position.y, position.z, far)
            };
        }

        /// <summary>A view that only a world sphere describes, for work off every camera.</summary>
        public static IndirectView InSphere(Vector3 position, float radius, float lodScale)
        {
            // HasFrustum stays false, so CullingMatrix is never read and the sphere alone bounds
            // the view.
            return new IndirectView
            {
                LodOrigin = position,
                LodScale = lodScale,
                Sphere = new Vector4(position.x, position.y, position.z, radius)
            };
        }

        /// <summary>
        /// Derives an <see cref="LodScale"/> from a LOD bias and a field of view in degrees.
        /// </summary>
        public static float GetLodScale(float lodBias, float fieldOfView)
        {
            // Worked example: a bias of 1 at 60° gives 1 / (2 × tan 30°) = 1 / 1.1547 ≈ 0.866, and
            // at 90° it gives 0.5. The result is linear in the bias. A field of view of 0 divides
            // by zero and gives infinity for a positive bias.
            return lodBias / (2f * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad));
        }
    }
}
