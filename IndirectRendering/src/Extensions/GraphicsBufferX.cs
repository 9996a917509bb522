using UnityEngine;

namespace IndirectRendering.Extensions
{
    public static class GraphicsBufferX
    {
        // Clears the reference after releasing so callers can't accidentally
        // use the buffer again.
        public static void Release(ref GraphicsBuffer buffer)
        {
            // Null is accepted, so repeated calls do nothing.
            buffer?.Release();
            buffer = null;
        }
    }
}
