using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace IndirectRendering.Example;

/// <summary>
/// The host's scene parts on the Unity stand-in: a cube mesh, batches on Unity's Standard shader,
/// instances, a camera and lights. The tests build their scenes with these too.
/// </summary>
public static class Scene
{
    [StructLayout(LayoutKind.Sequential)]
    struct Vertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 UV;
    }

    /// <summary>
    /// A unit cube (extents 0.5) with normals and one UV set, 4 vertices and 2 triangles a face.
    /// </summary>
    public static Mesh Cube()
    {
        var vertices = new Vertex[24];
        var indices = new int[36];
        Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        for (var face = 0; face < 6; face++)
        {
            var normal = normals[face];
            var tangent = face < 2 ? Vector3.up : Vector3.right;
            var bitangent = Vector3.Cross(normal, tangent);
            for (var corner = 0; corner < 4; corner++)
            {
                var u = corner == 1 || corner == 2 ? 1f : 0f;
                var v = corner >= 2 ? 1f : 0f;
                vertices[face * 4 + corner] = new Vertex
                {
                    Position = (normal + tangent * (u * 2 - 1) + bitangent * (v * 2 - 1)) * 0.5f,
                    Normal = normal,
                    UV = new Vector2(u, v),
                };
            }
            int[] quad = { 0, 1, 2, 0, 2, 3 };
            for (var i = 0; i < 6; i++)
                indices[face * 6 + i] = face * 4 + quad[i];
        }

        var mesh = new Mesh { name = "Cube" };
        mesh.SetVertexBufferParams(24,
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2));
        mesh.SetVertexBufferData(vertices, 0, 0, 24);
        mesh.SetIndices(indices, MeshTopology.Triangles, 0);
        return mesh;
    }

    /// <summary>
    /// A batch of the mesh drawn with a material on Unity's Standard shader, which has a
    /// ShadowCaster pass.
    /// </summary>
    public static int Batch(Mesh mesh, Material material = null, int layer = 0)
    {
        material ??= new Material(Shader.Find("Standard"));
        BatchDefinitions.GetOrAdd(new BatchDefinition
        {
            Mesh = mesh,
            HasShadowCasterPass = material.FindPass("ShadowCaster") >= 0,
            RenderParams = new RenderParams(material) { layer = layer },
        }, out var batchId);
        return batchId;
    }

    /// <summary>
    /// A GameObject with an IndirectInstance of the given batches; Unity sends it Start on the
    /// next frame.
    /// </summary>
    public static IndirectInstance Instance(
        Vector3 position, float lodEndDistance, params int[] batchIds)
    {
        var gameObject = new GameObject("Instance");
        gameObject.transform.position = position;
        var instance = gameObject.AddComponent<IndirectInstance>();
        instance.batchIds = batchIds;
        instance.lodRoot = gameObject.transform;
        instance.lodEndDistance = lodEndDistance;
        return instance;
    }

    /// <summary>
    /// A camera at the origin looking down +Z, the way a Unity camera with no rotation looks.
    /// </summary>
    public static Camera Camera()
    {
        var camera = new GameObject("Camera").AddComponent<Camera>();
        camera.farClipPlane = 200;
        return camera;
    }

    public static Light Light(LightType type, Vector3 position, Vector3 forward)
    {
        var light = new GameObject(type + " Light").AddComponent<Light>();
        light.type = type;
        light.transform.position = position;
        light.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        return light;
    }
}
