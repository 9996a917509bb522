using UnityEngine;

namespace IndirectRendering
{
    /// <summary>
    /// Maps a shadow-eligible batch's material to the multi-draw caster material that draws it,
    /// with the per-batch parameters that material's shader reads. Returning false, or a null
    /// material, leaves the batch to the per-batch shadow draws.
    /// </summary>
    public delegate bool MultiDrawCasterResolver(
        Material material, out Material multiDrawMaterial, out MultiDrawCasterParameters parameters);

    /// <summary>
    /// Per-batch values read by the caster shader through _PRITAZOCasterBatchParameters, indexed
    /// by batch index. 16 bytes, so the layout must match the shader-side struct.
    /// </summary>
    public struct MultiDrawCasterParameters
    {
        public Vector4 Data;
    }
}
