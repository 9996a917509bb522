// Stand-in of UnityEngine.Mathf for building and testing IndirectRendering off Unity.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Static float and int math helpers built on System.Math: constants, min, max and clamp,
    /// rounding, logarithms, power-of-two rounding, and conversion between floats and IEEE 754
    /// half-precision bit patterns. Each function takes its inputs and returns a result with no
    /// shared state, so they can be called in any order.
    /// </summary>
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI * 2f / 360f;
        public static readonly float Epsilon = float.Epsilon;

        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        /// <summary>Largest of the values; 0 when none are given.</summary>
        public static float Max(params float[] values)
        {
            if (values.Length == 0) return 0;
            var m = values[0];
            for (var i = 1; i < values.Length; i++) if (values[i] > m) m = values[i];
            return m;
        }

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Log(float f, float p) => (float)Math.Log(f, p);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        /// <summary>Smallest power of two &gt;= value: 0 → 0, 1 → 1, 5 → 8.</summary>
        public static int NextPowerOfTwo(int value)
        {
            value -= 1;
            value |= value >> 16;
            value |= value >> 8;
            value |= value >> 4;
            value |= value >> 2;
            value |= value >> 1;
            return value + 1;
        }

        /// <summary>IEEE 754 half bits of val, rounded to nearest even; overflow gives infinity.</summary>
        public static ushort FloatToHalf(float val)
        {
            var f = unchecked((uint)BitConverter.SingleToInt32Bits(val));
            var sign = (f >> 16) & 0x8000u;
            var exponent = (int)((f >> 23) & 0xFF);
            var mantissa = f & 0x7FFFFFu;
            if (exponent == 0xFF)
                return (ushort)(sign | 0x7C00u | (mantissa != 0 ? 0x200u | (mantissa >> 13) : 0u));
            var e = exponent - 127 + 15;
            if (e >= 31) return (ushort)(sign | 0x7C00u);
            if (e <= 0)
            {
                // Subnormal half (or zero): value = M * 2^(e - 14) in units of 2^-24.
                if (e < -10) return (ushort)sign;
                var full = mantissa | 0x800000u;
                var shift = 14 - e;
                var half = full >> shift;
                var rest = full & ((1u << shift) - 1);
                var halfway = 1u << (shift - 1);
                if (rest > halfway || (rest == halfway && (half & 1) != 0)) half++;
                return (ushort)(sign | half);
            }
            var h = ((uint)e << 10) | (mantissa >> 13);
            var remainder = mantissa & 0x1FFFu;
            // A carry out of the mantissa moves into the exponent; from 30 it reaches infinity.
            if (remainder > 0x1000u || (remainder == 0x1000u && (h & 1) != 0)) h++;
            return (ushort)(sign | h);
        }

        /// <summary>Exact float value of IEEE 754 half bits.</summary>
        public static float HalfToFloat(ushort val)
        {
            var sign = (uint)(val & 0x8000) << 16;
            var exponent = (val >> 10) & 0x1F;
            var mantissa = (uint)(val & 0x3FF);
            if (exponent == 0)
            {
                var magnitude = mantissa * (1f / 16777216f);
                return sign != 0 ? -magnitude : magnitude;
            }
            var bits = exponent == 31
                ? sign | 0x7F800000u | (mantissa << 13)
                : sign | ((uint)(exponent + 112) << 23) | (mantissa << 13);
            return BitConverter.Int32BitsToSingle(unchecked((int)bits));
        }
    }
}
