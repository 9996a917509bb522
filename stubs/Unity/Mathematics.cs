// Stand-in of Unity.Mathematics for building and testing IndirectRendering off Unity.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct bool3 : IEquatable<bool3>
    {
        public bool x, y, z;
        public bool3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
        public static bool3 operator &(bool3 a, bool3 b) => new bool3(a.x & b.x, a.y & b.y, a.z & b.z);
        public bool Equals(bool3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is bool3 b && Equals(b);
        public override int GetHashCode() => (x ? 1 : 0) | (y ? 2 : 0) | (z ? 4 : 0);
        public override string ToString() => $"bool3({x}, {y}, {z})";
    }

    public struct int2 : IEquatable<int2>
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
        /// <summary>Truncates toward zero, like a C# cast.</summary>
        public static explicit operator int2(float2 v) => new int2((int)v.x, (int)v.y);
        public bool Equals(int2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is int2 v && Equals(v);
        /// <summary>
        /// This hash mixing differs from Unity.Mathematics, so hash values agree only within this
        /// stub. Equality still decides dictionary lookups.
        /// </summary>
        public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
        public override string ToString() => $"int2({x}, {y})";
    }

    public struct float2 : IEquatable<float2>
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public float2(float v) { x = v; y = v; }
        public static implicit operator float2(float v) => new float2(v);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
        /// <summary>
        /// float.Equals counts NaN as equal to NaN, so vectors holding NaN in the same components
        /// compare equal here. Unity.Mathematics compares with == and reports them unequal. The
        /// same holds for float3 and float4.
        /// </summary>
        public bool Equals(float2 o) => x.Equals(o.x) && y.Equals(o.y);
        public override bool Equals(object o) => o is float2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = v; y = v; z = v; }
        public float2 xz => new float2(x, z);
        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator +(float3 a, float b) => new float3(a.x + b, a.y + b, a.z + b);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a, float b) => new float3(a.x - b, a.y - b, a.z - b);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static bool3 operator <(float3 a, float3 b) => new bool3(a.x < b.x, a.y < b.y, a.z < b.z);
        public static bool3 operator >(float3 a, float3 b) => new bool3(a.x > b.x, a.y > b.y, a.z > b.z);
        public static bool3 operator <=(float3 a, float3 b) => new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static bool3 operator >=(float3 a, float3 b) => new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z);
        public bool Equals(float3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
        public override bool Equals(object o) => o is float3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    public struct float4 : IEquatable<float4>
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public float3 xyz => new float3(x, y, z);
        public static implicit operator float4(Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator Vector4(float4 v) => new Vector4(v.x, v.y, v.z, v.w);
        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
        public bool Equals(float4 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object o) => o is float4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }

    /// <summary>Column-major 3x3 matrix (c0..c2 are columns).</summary>
    public struct float3x3 : IEquatable<float3x3>
    {
        public float3 c0, c1, c2;
        public float3x3(float3 c0, float3 c1, float3 c2) { this.c0 = c0; this.c1 = c1; this.c2 = c2; }
        public bool Equals(float3x3 o) => c0.Equals(o.c0) && c1.Equals(o.c1) && c2.Equals(o.c2);
        public override bool Equals(object o) => o is float3x3 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2);
        public override string ToString() => $"float3x3({c0}, {c1}, {c2})";
    }

    /// <summary>Column-major 4x4 matrix (c0..c3 are columns), laid out like Matrix4x4.</summary>
    public struct float4x4 : IEquatable<float4x4>
    {
        public float4 c0, c1, c2, c3;
        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
        public static implicit operator Matrix4x4(float4x4 m) => new Matrix4x4(m.c0, m.c1, m.c2, m.c3);
        public bool Equals(float4x4 o) => c0.Equals(o.c0) && c1.Equals(o.c1) && c2.Equals(o.c2) && c3.Equals(o.c3);
        public override bool Equals(object o) => o is float4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
        public override string ToString() => $"float4x4({c0}, {c1}, {c2}, {c3})";
    }

    public static class math
    {
        public static float3 abs(float3 v) => new float3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        /// <summary>
        /// When b is NaN these return NaN. Unity.Mathematics min and max return a in that case;
        /// only a NaN in a gives b in both.
        /// </summary>
        static float fmin(float a, float b) => a < b ? a : b;
        static float fmax(float a, float b) => a > b ? a : b;
        public static int min(int a, int b) => a < b ? a : b;
        public static int max(int a, int b) => a > b ? a : b;
        public static float min(float a, float b) => fmin(a, b);
        public static float max(float a, float b) => fmax(a, b);
        public static float3 min(float3 a, float3 b) => new float3(fmin(a.x, b.x), fmin(a.y, b.y), fmin(a.z, b.z));
        public static float3 max(float3 a, float3 b) => new float3(fmax(a.x, b.x), fmax(a.y, b.y), fmax(a.z, b.z));

        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float3 v) => (float)Math.Sqrt(dot(v, v));
        public static float floor(float x) => (float)Math.Floor(x);
        public static float2 floor(float2 v) => new float2(floor(v.x), floor(v.y));

        public static bool all(bool3 v) => v.x && v.y && v.z;

        public static float3 mul(float3x3 a, float3 b) => a.c0 * b.x + a.c1 * b.y + a.c2 * b.z;
        public static float4 mul(float4x4 a, float4 b) => a.c0 * b.x + a.c1 * b.y + a.c2 * b.z + a.c3 * b.w;
        /// <summary>Affine point transform: a * (b, 1), w dropped without a divide.</summary>
        public static float3 transform(float4x4 a, float3 b) => (a.c0 * b.x + a.c1 * b.y + a.c2 * b.z + a.c3).xyz;

        /// <summary>Adjugate over determinant; a singular matrix gives infinities/NaN.</summary>
        public static float3x3 inverse(float3x3 m)
        {
            float3 r0 = cross(m.c1, m.c2), r1 = cross(m.c2, m.c0), r2 = cross(m.c0, m.c1);
            float invDet = 1.0f / dot(m.c0, r0);
            // Rows r0..r2 of the inverse (times det); transpose into columns.
            return new float3x3(new float3(r0.x, r1.x, r2.x) * invDet, new float3(r0.y, r1.y, r2.y) * invDet,
                new float3(r0.z, r1.z, r2.z) * invDet);
        }

        public static uint asuint(float x) => unchecked((uint)BitConverter.SingleToInt32Bits(x));

        /// <summary>Converts the half in the low 16 bits of x to float.</summary>
        public static float f16tof32(uint x) => Mathf.HalfToFloat((ushort)(x & 0xFFFF));

        /// <summary>Trailing zero count; 64 for 0.</summary>
        public static int tzcnt(ulong x)
        {
            if (x == 0) return 64;
            int n = 0;
            while ((x & 1) == 0) { x >>= 1; n++; }
            return n;
        }

        /// <summary>Leading zero count; 64 for 0.</summary>
        public static int lzcnt(ulong x)
        {
            if (x == 0) return 64;
            int n = 0;
            while ((x & 0x8000000000000000UL) == 0) { x <<= 1; n++; }
            return n;
        }
    }
}
