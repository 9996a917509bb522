// Stand-in of UnityEngine.GL for building and testing IndirectRendering off Unity.
namespace UnityEngine
{
    public static class GL
    {
        /// <summary>
        /// Converts an OpenGL-convention projection (clip z in [-w, w]) to the device's convention.
        /// OpenGL devices (OpenGLCore, OpenGLES*) get it unchanged. Every other device (Direct3D,
        /// Vulkan, Metal, consoles) uses reversed Z in [0, 1]: near maps to 1 and far to 0. When
        /// renderIntoTexture is true on those devices Y is also flipped, as Unity renders upside
        /// down into render textures there.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            if (SystemInfo.graphicsDeviceType.ToString().StartsWith("OpenGL"))
                return proj;
            var result = proj;
            // z' = (w - z) / 2 maps clip z = -w (near) to w and z = w (far) to 0.
            result.SetRow(2, (proj.GetRow(3) - proj.GetRow(2)) * 0.5f);
            if (renderIntoTexture)
                result.SetRow(1, -proj.GetRow(1));
            return result;
        }
    }
}
