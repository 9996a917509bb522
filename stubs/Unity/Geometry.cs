// Stand-in of UnityEngine.Bounds, Plane and GeometryUtility for building and testing IndirectRendering off Unity.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>Axis-aligned box stored as center and extents (half size).</summary>
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 m_Center, m_Extents;

        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

        public Vector3 center { get => m_Center; }
        public Vector3 extents { get => m_Extents; }
        public Vector3 size { get => m_Extents * 2f; }
        public Vector3 min { get => m_Center - m_Extents; }
        public Vector3 max { get => m_Center + m_Extents; }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }

        /// <summary>The point of the box nearest to p (p itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
        }

        /// <summary>Squared distance from p to the box; 0 inside.</summary>
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;

        public bool Equals(Bounds o) => m_Center.Equals(o.m_Center) && m_Extents.Equals(o.m_Extents);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(m_Center, m_Extents);
        public override string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
    }

    /// <summary>Points p with Dot(normal, p) + distance &gt;= 0 are on the positive side.</summary>
    public struct Plane : IEquatable<Plane>
    {
        Vector3 m_Normal;
        float m_Distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = Vector3.Normalize(inNormal);
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }

        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(m_Normal, point) + m_Distance;

        public bool Equals(Plane o) => m_Normal.Equals(o.m_Normal) && m_Distance.Equals(o.m_Distance);
        public override bool Equals(object o) => o is Plane p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(m_Normal, m_Distance);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(normal:{0}, distance:{1:F2})", m_Normal, m_Distance);
    }

    public static class GeometryUtility
    {
        /// <summary>Planes of camera.projectionMatrix * camera.worldToCameraMatrix.</summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
            => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);

        /// <summary>
        /// Six planes of an OpenGL-style clip matrix (clip z in [-w, w]) in the order left, right,
        /// bottom, top, near, far. Normals point into the frustum and are normalized.
        /// </summary>
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            var m = worldToProjectionMatrix;
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            planes[0] = FromCoefficients(r3 + r0);
            planes[1] = FromCoefficients(r3 - r0);
            planes[2] = FromCoefficients(r3 + r1);
            planes[3] = FromCoefficients(r3 - r1);
            planes[4] = FromCoefficients(r3 + r2);
            planes[5] = FromCoefficients(r3 - r2);
        }

        static Plane FromCoefficients(Vector4 p)
        {
            var n = new Vector3(p.x, p.y, p.z);
            var length = n.magnitude;
            return new Plane { normal = n / length, distance = p.w / length };
        }

        /// <summary>False when the box lies wholly on the negative side of any plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (var plane in planes)
            {
                var n = plane.normal;
                var radius = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(c) + radius < 0f) return false;
            }
            return true;
        }
    }
}
