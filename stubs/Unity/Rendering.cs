// Stand-in of Unity for building/testing IndirectRendering off Unity: shaders, materials, property
// blocks, render targets and the rendering enums. A plain renderer with no GPU: everything keeps
// what it is given so that a caller can read it back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> IdsByName = new Dictionary<string, int>();
        static readonly List<string> NamesById = new List<string> { null };
        static readonly List<Shader> Loaded = new List<Shader>();
        readonly string[] passNames;

        Shader(string shaderName, string[] passNames, int renderQueue)
        {
            name = shaderName;
            this.passNames = passNames;
            this.renderQueue = renderQueue;
            lock (Loaded) Loaded.Add(this);
        }

        public int renderQueue { get; }

        /// <summary>Stable per name for the process; ids start at 1.</summary>
        public static int PropertyToID(string name)
        {
            lock (IdsByName)
            {
                if (IdsByName.TryGetValue(name, out var id)) return id;
                IdsByName.Add(name, id = NamesById.Count);
                NamesById.Add(name);
                return id;
            }
        }

        /// <summary>Loaded shaders by name, plus the built-in "Standard"; null when unknown.</summary>
        public static Shader Find(string name)
        {
            lock (Loaded)
            {
                var found = Loaded.LastOrDefault(shader => shader && shader.name == name);
                if (found is null && name == "Standard")
                    found = new Shader("Standard", new[] { "ForwardBase", "ForwardAdd", "ShadowCaster", "Deferred", "Meta" }, 2000);
                return found;
            }
        }

        /// <summary>Stand-in only: a shader from ShaderLab text: its name from the Shader "..."
        /// line, one pass per Pass block named by its Name "..." line, queue from the Queue tag.</summary>
        public static Shader FromSource(string source)
        {
            var shaderName = Regex.Match(source, "\\bShader\\s+\"([^\"]*)\"").Groups[1].Value;
            var passes = Regex.Split(source, "\\bPass\\s*\\{").Skip(1)
                .Select(block => Regex.Match(block, "\\bName\\s+\"([^\"]*)\"").Groups[1].Value).ToArray();
            var queue = Regex.Match(source, "\"Queue\"\\s*=\\s*\"(\\w+)([+-]\\d+)?\"");
            var queueBase = !queue.Success ? 2000 : queue.Groups[1].Value switch
            {
                "Background" => 1000, "AlphaTest" => 2450, "Transparent" => 3000, "Overlay" => 4000, _ => 2000
            };
            return new Shader(shaderName, passes,
                queueBase + (queue.Groups[2].Success ? int.Parse(queue.Groups[2].Value) : 0));
        }

        internal int FindPass(string passName) =>
            Array.FindIndex(passNames, pass => string.Equals(pass, passName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Property values by id, shared by Material and MaterialPropertyBlock.</summary>
    public class PropertySheet
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        internal void CopyFrom(PropertySheet other) { foreach (var pair in other.values) values[pair.Key] = pair.Value; }

        public void SetInteger(int nameID, int value) => values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetBuffer(int nameID, GraphicsBuffer value) => values[nameID] = value;

        T Get<T>(int nameID) => values.TryGetValue(nameID, out var value) && value is T typed ? typed : default;
        public GraphicsBuffer GetBuffer(int nameID) => Get<GraphicsBuffer>(nameID);
    }

    public sealed class MaterialPropertyBlock : PropertySheet
    {
        /// <summary>Stand-in only: a copy of the values set now, as Unity takes them when a draw
        /// is recorded or submitted.</summary>
        public MaterialPropertyBlock Snapshot()
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(this);
            return copy;
        }
    }

    public sealed class Material : Object
    {
        readonly List<string> keywords = new List<string>();
        int customRenderQueue = -1;

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        /// <summary>Stand-in only: the values set on this material.</summary>
        public PropertySheet Properties { get; } = new PropertySheet();
        public int FindPass(string passName) => shader.FindPass(passName);

        /// <summary>The shader's queue until set; -1 returns to it.</summary>
        public int renderQueue
        {
            get => customRenderQueue >= 0 ? customRenderQueue : shader.renderQueue;
            set => customRenderQueue = value;
        }

        /// <summary>
        /// shaderKeywords has no setter here, and keywords can only be added through EnableKeyword,
        /// never removed. Unity's Material can assign this array and also has DisableKeyword.
        /// </summary>
        public string[] shaderKeywords
        {
            get => keywords.ToArray();
        }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }

        /// <summary>Stand-in shaders declare no property list, so every value set on the source is
        /// taken.</summary>
        public void CopyMatchingPropertiesFromMaterial(Material mat) => Properties.CopyFrom(mat.Properties);
    }

    /// <summary>
    /// Nothing ever sets width or height, so both read 0 on every RenderTexture here. Unity's
    /// RenderTexture is created with a size and reports it.
    /// </summary>
    public sealed class RenderTexture : Object
    {
        public int width { get; }
        public int height { get; }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            this = default;
            material = mat;
            renderingLayerMask = 1;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
        }

        public Material material;
        public MaterialPropertyBlock matProps;
        public Camera camera;
        public Bounds worldBounds;
        public int layer;
        public uint renderingLayerMask;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightEvent
    {
        BeforeShadowMap, AfterShadowMap, BeforeScreenspaceMask, AfterScreenspaceMask, BeforeShadowMapPass, AfterShadowMapPass
    }

    [Flags]
    public enum ShadowMapPass
    {
        PointlightPositiveX = 1, PointlightNegativeX = 2, PointlightPositiveY = 4, PointlightNegativeY = 8,
        PointlightPositiveZ = 16, PointlightNegativeZ = 32, DirectionalCascade0 = 64, DirectionalCascade1 = 128,
        DirectionalCascade2 = 256, DirectionalCascade3 = 512, Spotlight = 1024, AreaLight = 2048,
        Pointlight = 63, Directional = 960, All = 4095
    }

    public enum BuiltinRenderTextureType
    {
        PropertyName = -4, BufferPtr = -3, RenderTexture = -2, BindableTexture = -1, None = 0, CurrentActive = 1,
        CameraTarget = 2, Depth = 3, DepthNormals = 4, ResolvedDepth = 5, GBuffer0 = 10, GBuffer1 = 11,
        GBuffer2 = 12, GBuffer3 = 13, Reflections = 14, MotionVectors = 15
    }

    public readonly struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        public RenderTargetIdentifier(BuiltinRenderTextureType type, int mipLevel = 0,
            CubemapFace cubeFace = CubemapFace.Unknown, int depthSlice = 0)
        {
            this.type = type;
            texture = null;
            // nameID is always 0 here, because neither constructor takes a shader property id or
            // name. Unity's RenderTargetIdentifier also has constructors for those, and Equals and
            // GetHashCode below compare nameID all the same.
            nameID = 0;
            this.mipLevel = mipLevel;
            this.cubeFace = cubeFace;
            this.depthSlice = depthSlice;
        }

        public RenderTargetIdentifier(RenderTexture texture, int mipLevel = 0,
            CubemapFace cubeFace = CubemapFace.Unknown, int depthSlice = 0)
            : this(BuiltinRenderTextureType.RenderTexture, mipLevel, cubeFace, depthSlice) => this.texture = texture;

        public BuiltinRenderTextureType type { get; }
        public RenderTexture texture { get; }
        public int nameID { get; }
        public int mipLevel { get; }
        public CubemapFace cubeFace { get; }
        public int depthSlice { get; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(RenderTexture texture) => new RenderTargetIdentifier(texture);

        public bool Equals(RenderTargetIdentifier other) =>
            type == other.type && ReferenceEquals(texture, other.texture) && nameID == other.nameID &&
            mipLevel == other.mipLevel && cubeFace == other.cubeFace && depthSlice == other.depthSlice;
        public override bool Equals(object obj) => obj is RenderTargetIdentifier other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(type, texture, nameID, mipLevel, cubeFace, depthSlice);
        public override string ToString() =>
            $"{(texture is null ? type.ToString() : texture.name)} mip {mipLevel} face {cubeFace} slice {depthSlice}";
    }
}
