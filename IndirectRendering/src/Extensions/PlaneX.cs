/*
 * Packs planes as vectors of normal xyz and distance; EncodeTo fills only the first planeCount
 * entries, so both arrays need at least that many.
 */
using UnityEngine;

namespace IndirectRendering.Extensions
{
    public static class PlaneX
    {
        public static Vector4 ToVector4(this Plane plane)
          => new Vector4(plane.normal.x, plane.normal.y, plane.normal.z, plane.distance);

        public static void EncodeTo(this Plane[] planes, Vector4[] destination, int planeCount)
        {
            for (var i = 0; i < planeCount; i++)
                destination[i] = planes[i].ToVector4();
        }
    }
}
