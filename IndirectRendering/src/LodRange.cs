using System;
using UnityEngine;

namespace IndirectRendering
{
    // LOD distances are scaled by the root's largest absolute scale axis.
    public static class LodRange
    {
        /// <summary>
        /// Largest finite half-precision value; distances are clamped to it so they still fit a
        /// half.
        /// </summary>
        const float MaximumHalf = 65504f;

        // World-space reference point in xyz; start and end distances packed
        // as two halves in the fourth component.
        public static Vector4 Pack(Transform root,
            Vector3 localReferencePoint, float startDistance, float endDistance)
        {
            // Absolute values let a mirrored (negative) scale still enlarge distances rather than
            // flip their sign.
            var scale = MaxAbs(root.lossyScale);
            var point = root.TransformPoint(localReferencePoint);
            return new Vector4(point.x, point.y, point.z,
                PackDistances(startDistance * scale, endDistance * scale));
        }

        /// <summary>
        /// Start goes in the low 16 bits and end in the high 16 bits. The bits are reinterpreted as
        /// a float, not converted, so the value must reach its reader without arithmetic.
        /// </summary>
        public static float PackDistances(float startDistance, float endDistance)
            => BitConverter.Int32BitsToSingle(
                Mathf.FloatToHalf(Mathf.Min(startDistance, MaximumHalf)) |
                Mathf.FloatToHalf(Mathf.Min(endDistance, MaximumHalf)) << 16);

        public static float MaxAbs(Vector3 value)
            => Mathf.Max(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));
    }
}
