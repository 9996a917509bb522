// Stand-in of UnityEngine.Matrix4x4 for building and testing IndirectRendering off Unity.
using System;

namespace UnityEngine
{
    /// <summary>
    /// mRC is row R, column C. Fields are declared column by column, so the struct's bytes are
    /// column-major (the same bytes as Unity.Mathematics.float4x4).
    /// </summary>
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public static Matrix4x4 zero => default;
        public static Matrix4x4 identity => new Matrix4x4(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));

        /// <summary>Column-major index: row + column * 4.</summary>
        public unsafe float this[int index]
        {
            get
            {
                if ((uint)index >= 16) throw new IndexOutOfRangeException("Invalid matrix index!");
                fixed (float* p = &m00) return p[index];
            }
            set
            {
                if ((uint)index >= 16) throw new IndexOutOfRangeException("Invalid matrix index!");
                fixed (float* p = &m00) p[index] = value;
            }
        }

        public float this[int row, int column]
        {
            get => this[CheckRowColumn(row, column)];
            set => this[CheckRowColumn(row, column)] = value;
        }

        static int CheckRowColumn(int row, int column)
        {
            if ((uint)row >= 4 || (uint)column >= 4) throw new IndexOutOfRangeException("Invalid matrix index!");
            return row + column * 4;
        }

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);
        public Vector4 GetRow(int index) => new Vector4(this[index, 0], this[index, 1], this[index, 2], this[index, 3]);
        public void SetRow(int index, Vector4 row) { this[index, 0] = row.x; this[index, 1] = row.y; this[index, 2] = row.z; this[index, 3] = row.w; }
        public Vector3 GetPosition() => new Vector3(m03, m13, m23);

        /// <summary>Translation * rotation * scale.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float xx = q.x * q.x, yy = q.y * q.y, zz = q.z * q.z, xy = q.x * q.y, xz = q.x * q.z, yz = q.y * q.z;
            float wx = q.w * q.x, wy = q.w * q.y, wz = q.w * q.z;
            return new Matrix4x4(
                new Vector4(1 - 2 * (yy + zz), 2 * (xy + wz), 2 * (xz - wy), 0) * s.x,
                new Vector4(2 * (xy - wz), 1 - 2 * (xx + zz), 2 * (yz + wx), 0) * s.y,
                new Vector4(2 * (xz + wy), 2 * (yz - wx), 1 - 2 * (xx + yy), 0) * s.z,
                new Vector4(pos.x, pos.y, pos.z, 1));
        }

        /// <summary>OpenGL-style perspective projection; fov is vertical, in degrees. Clip z spans [-w, w].</summary>
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            var cot = 1f / (float)Math.Tan(fov * Mathf.Deg2Rad * 0.5f);
            var depth = zNear - zFar;
            var m = zero;
            m.m00 = cot / aspect;
            m.m11 = cot;
            m.m22 = (zFar + zNear) / depth;
            m.m23 = 2f * zFar * zNear / depth;
            m.m32 = -1f;
            return m;
        }

        /// <summary>General inverse; a singular matrix gives the zero matrix.</summary>
        public Matrix4x4 inverse => Invert(this, out var result) == 0 ? zero : result;

        /// <summary>Gauss-Jordan elimination with partial pivoting in double; returns the determinant.</summary>
        static double Invert(Matrix4x4 m, out Matrix4x4 result)
        {
            var a = new double[4, 8];
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++) { a[r, c] = m[r, c]; a[r, c + 4] = r == c ? 1 : 0; }
            double det = 1;
            for (var col = 0; col < 4; col++)
            {
                var pivot = col;
                for (var r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (a[pivot, col] == 0) { result = zero; return 0; }
                if (pivot != col)
                {
                    det = -det;
                    for (var c = 0; c < 8; c++) (a[pivot, c], a[col, c]) = (a[col, c], a[pivot, c]);
                }
                var p = a[col, col];
                det *= p;
                for (var c = 0; c < 8; c++) a[col, c] /= p;
                for (var r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0) continue;
                    var f = a[r, col];
                    for (var c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                }
            }
            result = zero;
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++) result[r, c] = (float)a[r, c + 4];
            return det;
        }

        /// <summary>
        /// Inverts the 3x3 part and translation of an affine matrix (bottom row taken as 0,0,0,1).
        /// On a singular 3x3 part returns false and sets result to a copy of input.
        /// </summary>
        public static bool Inverse3DAffine(Matrix4x4 input, ref Matrix4x4 result)
        {
            double a = input.m00, b = input.m01, c = input.m02, d = input.m10, e = input.m11, f = input.m12, g = input.m20, h = input.m21, i = input.m22;
            double c00 = e * i - f * h, c01 = c * h - b * i, c02 = b * f - c * e;
            double det = a * c00 + b * (f * g - d * i) + c * (d * h - e * g);
            if (det == 0 || double.IsNaN(det) || double.IsInfinity(det))
            {
                result = input;
                return false;
            }
            var inv = 1.0 / det;
            var r = identity;
            r.m00 = (float)(c00 * inv); r.m01 = (float)(c01 * inv); r.m02 = (float)(c02 * inv);
            r.m10 = (float)((f * g - d * i) * inv); r.m11 = (float)((a * i - c * g) * inv); r.m12 = (float)((c * d - a * f) * inv);
            r.m20 = (float)((d * h - e * g) * inv); r.m21 = (float)((b * g - a * h) * inv); r.m22 = (float)((a * e - b * d) * inv);
            var t = -r.MultiplyVector(input.GetPosition());
            r.m03 = t.x; r.m13 = t.y; r.m23 = t.z;
            result = r;
            return true;
        }

        /// <summary>Affine transform (bottom row ignored).</summary>
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        /// <summary>3x3 part only; no translation.</summary>
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = zero;
            for (var row = 0; row < 4; row++)
                for (var col = 0; col < 4; col++)
                    r[row, col] = a[row, 0] * b[0, col] + a[row, 1] * b[1, col] + a[row, 2] * b[2, col] + a[row, 3] * b[3, col];
            return r;
        }

        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new Vector4(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
            m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);

        public bool Equals(Matrix4x4 o)
            => GetColumn(0).Equals(o.GetColumn(0)) && GetColumn(1).Equals(o.GetColumn(1)) && GetColumn(2).Equals(o.GetColumn(2)) && GetColumn(3).Equals(o.GetColumn(3));
        public override bool Equals(object o) => o is Matrix4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));
        /// <summary>
        /// Each row is printed through Vector4's own text form, one row per line; Unity's
        /// Matrix4x4.ToString instead writes the sixteen elements tab-separated, with five decimals
        /// each.
        /// </summary>
        public override string ToString() => $"{GetRow(0)}\n{GetRow(1)}\n{GetRow(2)}\n{GetRow(3)}\n";
    }
}
