/*
 * Returns the axis-aligned box that encloses a box after a matrix is applied. The center moves as
 * a point, and each world axis size sums the absolute linear terms times the extents, doubled from
 * half size to full size.
 */
using UnityEngine;

namespace IndirectRendering.Extensions
{
    public static class BoundsX
    {
        public static Bounds TransformBy(this Bounds bounds, Matrix4x4 matrix)
        {
            var e = bounds.extents;
            return new Bounds(
                matrix.MultiplyPoint3x4(bounds.center),
                new Vector3(
                    (Mathf.Abs(matrix.m00) * e.x + Mathf.Abs(matrix.m01) * e.y + Mathf.Abs(matrix.m02) * e.z) * 2,
                    (Mathf.Abs(matrix.m10) * e.x + Mathf.Abs(matrix.m11) * e.y + Mathf.Abs(matrix.m12) * e.z) * 2,
                    (Mathf.Abs(matrix.m20) * e.x + Mathf.Abs(matrix.m21) * e.y + Mathf.Abs(matrix.m22) * e.z) * 2
                ));
        }
    }
}
