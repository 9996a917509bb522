/*
 * Owns the receiver map's GPU buffers: a one-element parameter buffer and a fixed map buffer sized
 * for the maximum cascade count, both made by EnsureBuffers, plus a depth-tile buffer sized from
 * the camera. TryUpdate has to run before Record, because it sets the tile counts and creates the
 * tile buffer that Record's passes use. Record queues four compute passes, each reading what the
 * one before it wrote. Bind exposes the parameters and the finished map to another kernel.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using IndirectRendering.Extensions;

namespace IndirectRendering
{
    // Builds per-tile depth bounds from the camera depth, scatters them into each shadow cascade in light space,
    // then reduces the result into a mip chain per cascade.
    internal sealed class ShadowReceiverMap
    {
        private const int MapResolution = 128;
        // Each cascade stores a 128-resolution mip chain: 128^2 + 64^2 + ... + 1^2 elements.
        private const int MapCascadeStride = 21845;
        /// <summary>
        /// Total uints for every cascade; with 4 cascades that is 87380, although clearing touches
        /// only the cascades in use.
        /// </summary>
        private const int MapElementCount =
            MapCascadeStride * IndirectRenderer.MaxDirectionalCascades;
        /// <summary>
        /// Tiles cover 16×16 pixels; the value also goes to the GPU as DepthSizeAndTileSize.z.
        /// </summary>
        private const int DepthTileSize = 16;
        /// <summary>
        /// Passed to the GPU as TileCountAndSettings.z.
        /// </summary>
        private const float DepthBias = 0.25f;

        private static readonly int ShadowDepthTilesId = Shader.PropertyToID("_ShadowDepthTiles");
        private static readonly int CameraDepthTextureId = Shader.PropertyToID("_CameraDepthTexture");
        private static readonly int ShadowReceiverParametersId = Shader.PropertyToID("_ShadowReceiverParameters");
        private static readonly int ShadowReceiverMapId = Shader.PropertyToID("_ShadowReceiverMap");
        private static readonly int ShadowCascadeSpheresId = Shader.PropertyToID("_ShadowCascadeSpheres");

        /// <summary>
        /// Element layout of the depth-tile buffer, two uints (8 bytes) per tile.
        /// </summary>
        internal struct DepthTile
        {
            internal uint MinimumDepth;
            internal uint MaximumDepth;
        }

        /// <summary>
        /// Byte layout of the single element in the parameter buffer, filled by TryUpdate.
        /// </summary>
        internal struct Parameters
        {
            internal Matrix4x4 InverseViewProjection;
            // Light basis: xyz = right, up and forward axes; LightBasisX.w is 1 under reversed-Z, else -1.
            internal Vector4 LightBasisX;
            internal Vector4 LightBasisY;
            internal Vector4 LightBasisZ;
            // xy = depth size, z = tile size, w = raw depth at the shadow far distance.
            internal Vector4 DepthSizeAndTileSize;
            /// <summary>
            /// xy = tile counts, z = depth bias, w = 0.
            /// </summary>
            internal Vector4 TileCountAndSettings;
        }

        private readonly IndirectRendererShaders shaders;
        /// <summary>
        /// One-element array so SetData can upload the struct.
        /// </summary>
        private readonly Parameters[] parameters = new Parameters[1];

        private GraphicsBuffer parametersBuffer;
        private GraphicsBuffer mapBuffer;
        private GraphicsBuffer depthTilesBuffer;
        private int tileCountX;
        private int tileCountY;

        internal ShadowReceiverMap(IndirectRendererShaders shaders) => this.shaders = shaders;

        /// <summary>
        /// Only parametersBuffer is tested, since both fixed buffers are created together; the
        /// depth-tile buffer depends on camera size and is made by TryUpdate.
        /// </summary>
        internal void EnsureBuffers()
        {
            if (parametersBuffer != null)
                return;
            parametersBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, Marshal.SizeOf<Parameters>());
            mapBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, MapElementCount, sizeof(uint));
        }

        internal void Record(CommandBuffer commandBuffer, ComputeShader computeShader, int cascadeCount, GraphicsBuffer cascadeSpheres)
        {
            commandBuffer.BeginSample("VPO Shadow Receiver Map Clear");
            int clearKernel = shaders.ClearShadowReceiverMapKernel;
            commandBuffer.SetComputeBufferParam(computeShader, clearKernel, ShadowReceiverMapId, mapBuffer);
            // Only cascadeCount × 21845 elements are cleared, so cascades beyond cascadeCount keep
            // old contents.
            commandBuffer.DispatchCompute(computeShader, clearKernel, ComputeDispatch.GetThreadGroupCount(MapCascadeStride * cascadeCount, shaders.ClearShadowReceiverMapGroupSize), 1, 1);
            commandBuffer.EndSample("VPO Shadow Receiver Map Clear");

            commandBuffer.BeginSample("VPO Shadow Receiver Depth Tiles");
            int depthKernel = shaders.BuildShadowDepthTilesKernel;
            commandBuffer.SetComputeBufferParam(computeShader, depthKernel, ShadowReceiverParametersId, parametersBuffer);
            commandBuffer.SetComputeBufferParam(computeShader, depthKernel, ShadowDepthTilesId, depthTilesBuffer);
            commandBuffer.SetComputeTextureParam(computeShader, depthKernel, CameraDepthTextureId, BuiltinRenderTextureType.ResolvedDepth);
            // One thread group per tile, using the tile counts from the latest TryUpdate.
            commandBuffer.DispatchCompute(computeShader, depthKernel, tileCountX, tileCountY, 1);
            commandBuffer.EndSample("VPO Shadow Receiver Depth Tiles");

            commandBuffer.BeginSample("VPO Shadow Receiver Scatter");
            int scatterKernel = shaders.ScatterShadowReceiversKernel;
            commandBuffer.SetComputeBufferParam(computeShader, scatterKernel, ShadowReceiverParametersId, parametersBuffer);
            commandBuffer.SetComputeBufferParam(computeShader, scatterKernel, ShadowDepthTilesId, depthTilesBuffer);
            commandBuffer.SetComputeBufferParam(computeShader, scatterKernel, ShadowReceiverMapId, mapBuffer);
            commandBuffer.SetComputeBufferParam(computeShader, scatterKernel, ShadowCascadeSpheresId, cascadeSpheres);
            // Dispatches enough groups to cover every tile at the scatter kernel's group size.
            commandBuffer.DispatchCompute(computeShader, scatterKernel,
                ComputeDispatch.GetThreadGroupCount(tileCountX, shaders.ScatterShadowReceiversGroupSize.x),
                ComputeDispatch.GetThreadGroupCount(tileCountY, shaders.ScatterShadowReceiversGroupSize.y), 1);
            commandBuffer.EndSample("VPO Shadow Receiver Scatter");

            commandBuffer.BeginSample("VPO Shadow Receiver Mips");
            int mipKernel = shaders.BuildShadowReceiverMipsKernel;
            commandBuffer.SetComputeBufferParam(computeShader, mipKernel, ShadowReceiverParametersId, parametersBuffer);
            commandBuffer.SetComputeBufferParam(computeShader, mipKernel, ShadowReceiverMapId, mapBuffer);
            // One thread group per cascade builds that cascade's mip chain.
            commandBuffer.DispatchCompute(computeShader, mipKernel, cascadeCount, 1, 1);
            commandBuffer.EndSample("VPO Shadow Receiver Mips");
        }

        /// <summary>
        /// Binds the same parameter and map buffers that Record filled.
        /// </summary>
        internal void Bind(CommandBuffer commandBuffer, ComputeShader computeShader, int kernel)
        {
            commandBuffer.SetComputeBufferParam(computeShader, kernel, ShadowReceiverParametersId, parametersBuffer);
            commandBuffer.SetComputeBufferParam(computeShader, kernel, ShadowReceiverMapId, mapBuffer);
        }

        // Returns true when the depth-tile buffer was reallocated.
        internal bool TryUpdate(Camera camera, Light directionalLight, float shadowFar)
        {
            // Clamped to 1 so tile counts and the depth size are never zero.
            int depthWidth = Mathf.Max(1, camera.pixelWidth);
            int depthHeight = Mathf.Max(1, camera.pixelHeight);
            bool reallocated = EnsureDepthTilesBuffer(depthWidth, depthHeight);
            Transform lightTransform = directionalLight.transform;
            Vector3 right = lightTransform.right;
            Vector3 up = lightTransform.up;
            Vector3 forward = lightTransform.forward;
            // Non-texture GPU projection, so raw depth follows the platform's clip-space
            // convention, which may be reversed Z.
            Matrix4x4 gpuProjection = GL.GetGPUProjectionMatrix(camera.projectionMatrix, false);
            // Reversed-Z (Direct3D-style projections) places the far plane at raw depth 0 instead of 1.
            float rawFarDepth = ProjectRawDepth(gpuProjection, Mathf.Max(shadowFar, camera.nearClipPlane * 2f));
            // Under reversed Z the near plane projects to the larger value, so near ≥ far gives 1;
            // shadowFar is clamped to twice the near plane so the far point always lies beyond it.
            float reversedZ = ProjectRawDepth(gpuProjection, camera.nearClipPlane) >= rawFarDepth ? 1f : -1f;
            // Uses the GPU projection so the inverse maps raw depth-buffer values back to world
            // space.
            parameters[0] = new Parameters
            {
                InverseViewProjection = (gpuProjection * camera.worldToCameraMatrix).inverse,
                LightBasisX = new Vector4(right.x, right.y, right.z, reversedZ),
                LightBasisY = new Vector4(up.x, up.y, up.z, 0f),
                LightBasisZ = new Vector4(forward.x, forward.y, forward.z, 0f),
                DepthSizeAndTileSize = new Vector4(depthWidth, depthHeight, DepthTileSize, rawFarDepth),
                TileCountAndSettings = new Vector4(tileCountX, tileCountY, DepthBias, 0f)
            };
            parametersBuffer.SetData(parameters);
            return reallocated;
        }

        /// <summary>
        /// Projects a point on the view axis (view space looks down -z) and returns its NDC depth
        /// z/w.
        /// </summary>
        private static float ProjectRawDepth(Matrix4x4 gpuProjection, float viewDepth)
        {
            Vector4 clip = gpuProjection * new Vector4(0f, 0f, -viewDepth, 1f);
            return clip.z / clip.w;
        }

        // Returns true when the tile count changed and the buffer was reallocated.
        private bool EnsureDepthTilesBuffer(int depthWidth, int depthHeight)
        {
            // For 1920×1080 this gives 120 × 68 tiles (67.5 rounded up), 8160 in total.
            tileCountX = Mathf.CeilToInt(depthWidth / (float)DepthTileSize);
            tileCountY = Mathf.CeilToInt(depthHeight / (float)DepthTileSize);
            // checked makes an overflowing product throw instead of wrapping.
            int tileCount = checked(tileCountX * tileCountY);
            // Reuse depends only on the total count, so dimensions with the same product keep the
            // existing buffer.
            if (depthTilesBuffer != null && depthTilesBuffer.count == tileCount)
                return false;
            depthTilesBuffer?.Release();
            depthTilesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, tileCount, Marshal.SizeOf<DepthTile>());
            return true;
        }

        /// <summary>
        /// Zeroing the tile counts means TryUpdate must run again before any Record.
        /// </summary>
        internal void Release()
        {
            GraphicsBufferX.Release(ref parametersBuffer);
            GraphicsBufferX.Release(ref mapBuffer);
            GraphicsBufferX.Release(ref depthTilesBuffer);
            tileCountX = tileCountY = 0;
        }
    }
}
