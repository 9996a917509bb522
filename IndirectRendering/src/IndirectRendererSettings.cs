using UnityEngine;

namespace IndirectRendering
{
    /// <summary>
    /// Construction-time configuration for an <see cref="IndirectRenderer"/>.
    /// </summary>
    public sealed class IndirectRendererSettings
    {
        /// <summary>
        /// The compute and Hidden shaders that drive culling, scatter and sorting. Build them with
        /// <see cref="IndirectRendererShaders.LoadEmbedded"/>, or load them yourself from an
        /// asset bundle and construct them explicitly.
        /// </summary>
        public IndirectRendererShaders Shaders { get; set; }

        /// <summary>
        /// Cells are square cells of this size in the horizontal XZ plane only. Vertical extent is
        /// intentionally unbounded so vertically separated terrain does not split batches. Large
        /// cells improve coalescing; small cells improve culling and update granularity.
        /// </summary>
        public float BatchCellSize { get; set; } = 64f;

        /// <summary>
        /// Minimum projected size, as a fraction of the larger axis of the view, for an instance to
        /// remain visible. Use <c>float.Epsilon</c> for an exact positive threshold, or a negative
        /// value to disable the test.
        /// </summary>
        public float MinimumScreenFraction { get; set; }

        /// <summary>
        /// Optional shader resolver used only by specialized multi-draw material contracts. Leave
        /// it null for ordinary indirect material views and Unity-compatible multi-draw shaders.
        /// </summary>
        public MultiDrawCasterResolver MultiDrawCasterResolver { get; set; }
    }
}
