// Stand-in of Unity for building/testing IndirectRendering off Unity: Camera with a perspective
// projection, looking down -Z in view space as Unity's camera does.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left, Right, Mono }

        int screenWidth = 1920, screenHeight = 1080;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; }

        /// <summary>The target texture's size when one is set, else the screen size, which the
        /// stand-in lets the host set (default 1920x1080).</summary>
        public int pixelWidth { get => targetTexture ? targetTexture.width : screenWidth; set => screenWidth = value; }
        public int pixelHeight { get => targetTexture ? targetTexture.height : screenHeight; set => screenHeight = value; }
        public float aspect => pixelWidth / (float)pixelHeight;
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;

        /// <summary>Corners at depth z in camera-local space (+z forward), in the order lower left,
        /// upper left, upper right, lower right.</summary>
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            if (outCorners == null || outCorners.Length < 4)
                throw new System.ArgumentException("outCorners must hold at least 4 elements", nameof(outCorners));
            var halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;
            var halfWidth = halfHeight * aspect;
            float X(float u) => (u * 2f - 1f) * halfWidth;
            float Y(float v) => (v * 2f - 1f) * halfHeight;
            outCorners[0] = new Vector3(X(viewport.xMin), Y(viewport.yMin), z);
            outCorners[1] = new Vector3(X(viewport.xMin), Y(viewport.yMax), z);
            outCorners[2] = new Vector3(X(viewport.xMax), Y(viewport.yMax), z);
            outCorners[3] = new Vector3(X(viewport.xMax), Y(viewport.yMin), z);
        }
    }
}
