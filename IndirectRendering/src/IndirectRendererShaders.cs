/*
 * Gathers the three shaders the renderer needs and resolves, once per instance, the kernel indices
 * and thread-group sizes that dispatch code reads. LoadEmbedded finds the one manifest resource of
 * this assembly whose name ends with the bundle name and copies it into memory. It loads that as
 * an AssetBundle and hands it to FromBundle, which picks each shader by exact name. The
 * constructor then looks up every kernel. The embedded result is kept in a static field and reused
 * by later calls.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace IndirectRendering
{
    /// <summary>
    /// Compute and Hidden shaders that drive an <see cref="IndirectRenderer"/>, resolved from its
    /// embedded asset bundle with <see cref="LoadEmbedded"/>.
    /// </summary>
    public sealed class IndirectRendererShaders
    {
        const string EmbeddedBundleName = "indirect_renderer";
        const string FrustumCullShaderName = "PieceFrustumCull";
        const string DepthSortShaderName = "DepthSort";
        const string ShadowCascadeCaptureShaderName = "Hidden/VPO/ShadowCascadeCapture";

        /// <summary>
        /// Set only after FromBundle returns, so a load that throws leaves it null and the next
        /// call tries again.
        /// </summary>
        static IndirectRendererShaders _embedded;

        /// <summary>
        /// Loads this package's embedded bundle from memory and constructs its shaders. The result
        /// is cached, so repeated calls are constant-time.
        /// </summary>
        internal static IndirectRendererShaders LoadEmbedded()
        {
            if (_embedded != null)
                return _embedded;

            var assembly = typeof(IndirectRendererShaders).Assembly;
            // Single throws when no resource name, or more than one, ends with the bundle name.
            var resourceName = assembly.GetManifestResourceNames()
                .Single(name => name.EndsWith(EmbeddedBundleName));
            using var resource = assembly.GetManifestResourceStream(resourceName);
            using (MemoryStream memory = new MemoryStream())
            {
                // The resource stream is copied into memory because AssetBundle.LoadFromMemory
                // takes a byte array.
                resource.CopyTo(memory);
                _embedded = FromBundle(AssetBundle.LoadFromMemory(memory.ToArray()));
            }

            return _embedded;
        }

        /// <summary>
        /// Constructs shaders from a bundle produced by this package's build exporter: a
        /// <c>PieceFrustumCull</c> compute shader, a <c>DepthSort</c> compute shader, and a
        /// <c>Hidden/VPO/ShadowCascadeCapture</c> shader.
        /// </summary>
        public static IndirectRendererShaders FromBundle(AssetBundle bundle) => new IndirectRendererShaders(
            bundle.LoadAllAssets<ComputeShader>().Single(shader => shader.name == FrustumCullShaderName),
            bundle.LoadAllAssets<ComputeShader>().Single(shader => shader.name == DepthSortShaderName),
            bundle.LoadAllAssets<Shader>().Single(shader => shader.name == ShadowCascadeCaptureShaderName));

        /// <summary>
        /// Constructs shaders from already-resolved compute and Hidden shaders, for example a bundle
        /// loaded by another mod. Every cross-shader binding resolves by property identity at
        /// dispatch/draw time, so it does not matter which allocations the shaders came from.
        /// </summary>
        public IndirectRendererShaders(
            ComputeShader frustumCullShader,
            ComputeShader depthSortShader,
            Shader shadowCascadeCaptureShader)
        {
            // Kernel lookups happen here rather than per dispatch; every kernel except the two
            // depth-sort ones is looked up on the frustum-cull shader.
            FrustumCullShader = frustumCullShader;
            DepthSortShader = depthSortShader;
            ShadowCascadeCaptureShader = shadowCascadeCaptureShader;
            ShadowFrustumCullKernel = frustumCullShader.FindKernel("ShadowFrustumCull");
            ClearShadowReceiverMapKernel = frustumCullShader.FindKernel("ClearShadowReceiverMap");
            BuildShadowDepthTilesKernel = frustumCullShader.FindKernel("BuildShadowDepthTiles");
            ScatterShadowReceiversKernel = frustumCullShader.FindKernel("ScatterShadowReceivers");
            BuildShadowReceiverMipsKernel = frustumCullShader.FindKernel("BuildShadowReceiverMips");
            ViewCullKernel = frustumCullShader.FindKernel("ViewCull");
            ClearInstanceCountsKernel = frustumCullShader.FindKernel("ClearInstanceCounts");
            ScatterInstancesKernel = frustumCullShader.FindKernel("ScatterInstances");
            CopyInstancesKernel = frustumCullShader.FindKernel("CopyInstances");
            PrepareMultiDrawArgumentsKernel = frustumCullShader.FindKernel("PrepareMultiDrawArguments");
            DepthSortCameraViewKernel = depthSortShader.FindKernel("DepthSortCameraView");
            DepthSortShadowCascadesKernel = depthSortShader.FindKernel("DepthSortShadowCascades");

            // Only the X size is kept for these kernels; the receiver scatter keeps both X and Y
            // as a Vector2Int.
            ShadowFrustumCullGroupSize = GetThreadGroupSize(ShadowFrustumCullKernel).x;
            ViewCullGroupSize = GetThreadGroupSize(ViewCullKernel).x;
            ClearInstanceCountsGroupSize = GetThreadGroupSize(ClearInstanceCountsKernel).x;
            ScatterInstancesGroupSize = GetThreadGroupSize(ScatterInstancesKernel).x;
            CopyInstancesGroupSize = GetThreadGroupSize(CopyInstancesKernel).x;
            ClearShadowReceiverMapGroupSize = GetThreadGroupSize(ClearShadowReceiverMapKernel).x;
            ScatterShadowReceiversGroupSize = GetThreadGroupSize(ScatterShadowReceiversKernel);
        }

        internal ComputeShader FrustumCullShader { get; }
        internal ComputeShader DepthSortShader { get; }
        internal Shader ShadowCascadeCaptureShader { get; }
        /// <summary>
        /// Kernel indices as returned by FindKernel, each meaningful only on the shader it was
        /// looked up on.
        /// </summary>
        internal int ShadowFrustumCullKernel { get; }
        internal int ClearShadowReceiverMapKernel { get; }
        internal int BuildShadowDepthTilesKernel { get; }
        internal int ScatterShadowReceiversKernel { get; }
        internal int BuildShadowReceiverMipsKernel { get; }
        internal int ViewCullKernel { get; }
        internal int ClearInstanceCountsKernel { get; }
        internal int ScatterInstancesKernel { get; }
        internal int CopyInstancesKernel { get; }
        internal int PrepareMultiDrawArgumentsKernel { get; }
        internal int DepthSortCameraViewKernel { get; }
        internal int DepthSortShadowCascadesKernel { get; }
        /// <summary>
        /// Threads per group along X, read from the shader so dispatch code can turn a thread count
        /// into a group count.
        /// </summary>
        internal int ShadowFrustumCullGroupSize { get; }
        internal int ViewCullGroupSize { get; }
        internal int ClearInstanceCountsGroupSize { get; }
        internal int ScatterInstancesGroupSize { get; }
        internal int CopyInstancesGroupSize { get; }
        internal int ClearShadowReceiverMapGroupSize { get; }
        internal Vector2Int ScatterShadowReceiversGroupSize { get; }

        /// <summary>
        /// Always queries FrustumCullShader, so it only serves that shader's kernels; the Z size is
        /// discarded.
        /// </summary>
        Vector2Int GetThreadGroupSize(int kernel)
        {
            FrustumCullShader.GetKernelThreadGroupSizes(kernel, out uint x, out uint y, out _);
            return new Vector2Int((int)x, (int)y);
        }
    }
}
