// Stand-in of Unity for building/testing IndirectRendering off Unity: Light with its attached
// command buffers kept in added order, each with the shadow map pass it was attached for.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }

    public sealed class Light : Behaviour
    {
        readonly List<(LightEvent Event, CommandBuffer Buffer, ShadowMapPass Pass)> attached =
            new List<(LightEvent, CommandBuffer, ShadowMapPass)>();

        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float shadowNearPlane { get; } = 0.2f;
        public int cullingMask { get; set; } = -1;
        public int commandBufferCount => attached.Count;

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer, ShadowMapPass shadowPassMask)
        {
            if (buffer == null) throw new System.ArgumentNullException(nameof(buffer));
            attached.Add((evt, buffer, shadowPassMask));
        }

        /// <summary>Removes every attachment of the buffer at that event.</summary>
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) =>
            attached.RemoveAll(entry => entry.Event == evt && entry.Buffer == buffer);

        public CommandBuffer[] GetCommandBuffers(LightEvent evt) =>
            attached.FindAll(entry => entry.Event == evt).ConvertAll(entry => entry.Buffer).ToArray();

        /// <summary>Stand-in only: the pass mask the buffer was attached with at that event, or
        /// null when it is not attached there.</summary>
        public ShadowMapPass? GetShadowMapPass(LightEvent evt, CommandBuffer buffer)
        {
            foreach (var entry in attached)
                if (entry.Event == evt && entry.Buffer == buffer) return entry.Pass;
            return null;
        }
    }
}
