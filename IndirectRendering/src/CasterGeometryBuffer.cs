/*
 * Accumulates shadow caster geometry from many meshes into CPU lists and then uploads it as three
 * GPU buffers. TryGetIndexRange is the entry point. It appends a mesh's vertices once, then
 * appends each requested submesh's indices shifted by that mesh's first vertex, and caches the
 * resulting range in the shared index list. Readable meshes are read through the Mesh getters;
 * unreadable ones go through GpuMeshReadback, with stream bytes cached per mesh read and index
 * bytes cached per mesh until Upload. Upload rebuilds every buffer from the whole lists, so ranges
 * handed out earlier stay valid; Release discards the buffers and all accumulated data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace IndirectRendering
{
    // Packs shadow caster geometry from meshes into shared position/normal, texcoord and index buffers.
    internal sealed class CasterGeometryBuffer
    {
        /// <summary>
        /// Sizes streamDataScratch, giving one cache slot per vertex stream index.
        /// </summary>
        private const int MaxVertexStreams = 4;

        /// <summary>
        /// Element layout of VertexBuffer: two Vector3 values, 24 bytes, whose Marshal size becomes
        /// the buffer stride.
        /// </summary>
        private struct CasterVertex
        {
            internal Vector3 Position;
            internal Vector3 Normal;
        }

        /// <summary>
        /// Element layout of TexcoordBuffer, 16 bytes, holding UV0, the vertex color alpha and only
        /// the y of UV1; entry i belongs to the same vertex as entry i of the vertex list.
        /// </summary>
        private struct CasterTexcoord
        {
            internal Vector2 UV;
            internal float VertexAlpha;
            internal float UV1Y;
        }

        /// <summary>
        /// vertices and texcoords are appended in the same loop, so they always have equal length
        /// and share indices.
        /// </summary>
        private readonly List<CasterVertex> vertices = new List<CasterVertex>();
        private readonly List<CasterTexcoord> texcoords = new List<CasterTexcoord>();
        /// <summary>
        /// Absolute indices into vertices/texcoords, already shifted by each mesh's base vertex.
        /// </summary>
        private readonly List<int> indices = new List<int>();
        /// <summary>
        /// Offset of each mesh's vertex 0 in vertices; a mesh's vertices are appended once however
        /// many of its submeshes are requested.
        /// </summary>
        private readonly Dictionary<Mesh, int> vertexBaseByMesh = new Dictionary<Mesh, int>();
        /// <summary>
        /// Start is the offset into indices and Count the number of indices of a submesh already
        /// appended; a repeated request returns this without adding data.
        /// </summary>
        private readonly Dictionary<(Mesh Mesh, int SubMeshIndex), (int Start, int Count)> indexRangeByMeshAndSubMesh = new Dictionary<(Mesh Mesh, int SubMeshIndex), (int Start, int Count)>();
        /// <summary>
        /// Scratch lists are reused between calls and hold data only for the mesh read most
        /// recently.
        /// </summary>
        private readonly List<Vector3> positionsScratch = new List<Vector3>();
        private readonly List<Vector3> normalsScratch = new List<Vector3>();
        private readonly List<Vector2> uvsScratch = new List<Vector2>();
        private readonly List<Vector2> uv1Scratch = new List<Vector2>();
        private readonly List<Color> colorsScratch = new List<Color>();
        private readonly List<int> indicesScratch = new List<int>();
        /// <summary>
        /// Raw bytes per vertex stream for the unreadable mesh being read, so attributes sharing a
        /// stream need one readback.
        /// </summary>
        private readonly byte[][] streamDataScratch = new byte[MaxVertexStreams][];
        /// <summary>
        /// Raw index bytes per unreadable mesh, so several submeshes of one mesh share one index
        /// readback; a null result is stored too and is not retried until Upload or Release clears
        /// the dictionary.
        /// </summary>
        private readonly Dictionary<Mesh, byte[]> gpuIndexDataByMesh = new Dictionary<Mesh, byte[]>();

        internal GraphicsBuffer VertexBuffer { get; private set; }
        internal GraphicsBuffer TexcoordBuffer { get; private set; }
        internal GraphicsBuffer IndexBuffer { get; private set; }

        /// <summary>
        /// Returns false for non-triangle submeshes, meshes without normals or failed reads; on
        /// success the out range addresses IndexBuffer once Upload has run.
        /// </summary>
        internal bool TryGetIndexRange(Mesh mesh, int subMeshIndex, out (int Start, int Count) indexRange)
        {
            if (indexRangeByMeshAndSubMesh.TryGetValue((mesh, subMeshIndex), out indexRange))
                return true;
            // Checked before anything is appended, so a rejected submesh leaves the lists
            // unchanged.
            if (mesh.GetTopology(subMeshIndex) != MeshTopology.Triangles || !mesh.HasVertexAttribute(VertexAttribute.Normal))
                return false;
            if (!vertexBaseByMesh.TryGetValue(mesh, out int vertexStart))
            {
                if (!TryReadVertices(mesh))
                    return false;
                // Taken before appending, so it is the position of the mesh's vertex 0; with 100
                // vertices stored, a 24-vertex mesh fills 100..123 and its local index 5 becomes
                // 105.
                vertexStart = vertices.Count;
                // Absent attributes leave their scratch list empty, so the loop fills defaults: UV
                // zero, alpha 1 and UV1 y 0.
                bool hasUv = uvsScratch.Count > 0;
                bool hasUv1 = uv1Scratch.Count > 0;
                bool hasColor = colorsScratch.Count > 0;
                for (int vertex = 0; vertex < positionsScratch.Count; vertex++)
                {
                    vertices.Add(new CasterVertex { Position = positionsScratch[vertex], Normal = normalsScratch[vertex] });
                    texcoords.Add(new CasterTexcoord { UV = hasUv ? uvsScratch[vertex] : Vector2.zero, VertexAlpha = hasColor ? colorsScratch[vertex].a : 1f, UV1Y = hasUv1 ? uv1Scratch[vertex].y : 0f });
                }
                vertexBaseByMesh.Add(mesh, vertexStart);
            }
            if (!TryReadIndices(mesh, subMeshIndex))
                return false;
            // Start is the length of indices before this submesh is appended.
            indexRange = (indices.Count, indicesScratch.Count);
            foreach (int index in indicesScratch)
                indices.Add(vertexStart + index);
            indexRangeByMeshAndSubMesh.Add((mesh, subMeshIndex), indexRange);
            return true;
        }

        /// <summary>
        /// Fills the scratch lists for one mesh. The readable path lets the Mesh getters replace
        /// list contents; the unreadable path reads whole streams and decodes position and normal
        /// for every vertex, then UV0, UV1 and color only where the mesh has them.
        /// </summary>
        private bool TryReadVertices(Mesh mesh)
        {
            if (mesh.isReadable)
            {
                mesh.GetVertices(positionsScratch);
                mesh.GetNormals(normalsScratch);
                mesh.GetUVs(0, uvsScratch);
                mesh.GetUVs(1, uv1Scratch);
                mesh.GetColors(colorsScratch);
                return true;
            }

            positionsScratch.Clear();
            normalsScratch.Clear();
            uvsScratch.Clear();
            uv1Scratch.Clear();
            colorsScratch.Clear();
            // Clears stream bytes left from a previous mesh so they are never decoded against this
            // mesh's layout.
            Array.Clear(streamDataScratch, 0, streamDataScratch.Length);
            int vertexCount = mesh.vertexCount;
            // Position and normal are required; a failed readback of either fails the whole mesh.
            if (!TryReadStream(mesh, VertexAttribute.Position, out byte[] positionData) || !TryReadStream(mesh, VertexAttribute.Normal, out byte[] normalData))
                return false;
            GpuMeshReadback.AttributeLayout positionLayout = new GpuMeshReadback.AttributeLayout(mesh, VertexAttribute.Position);
            GpuMeshReadback.AttributeLayout normalLayout = new GpuMeshReadback.AttributeLayout(mesh, VertexAttribute.Normal);
            for (int vertex = 0; vertex < vertexCount; vertex++)
            {
                // ReadAttribute returns a Vector4; the cast keeps xyz.
                positionsScratch.Add((Vector3)GpuMeshReadback.ReadAttribute(positionLayout, positionData, vertex));
                normalsScratch.Add((Vector3)GpuMeshReadback.ReadAttribute(normalLayout, normalData, vertex));
            }

            // An attribute the mesh has but whose stream cannot be read fails the mesh, while an
            // attribute it lacks simply stays empty.
            if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0))
            {
                if (!TryReadStream(mesh, VertexAttribute.TexCoord0, out byte[] uvData))
                    return false;
                var layout = new GpuMeshReadback.AttributeLayout(mesh, VertexAttribute.TexCoord0);
                for (int vertex = 0; vertex < vertexCount; vertex++)
                    uvsScratch.Add((Vector2)GpuMeshReadback.ReadAttribute(layout, uvData, vertex));
            }
            if (mesh.HasVertexAttribute(VertexAttribute.TexCoord1))
            {
                if (!TryReadStream(mesh, VertexAttribute.TexCoord1, out byte[] uvData))
                    return false;
                var layout = new GpuMeshReadback.AttributeLayout(mesh, VertexAttribute.TexCoord1);
                for (int vertex = 0; vertex < vertexCount; vertex++)
                    uv1Scratch.Add((Vector2)GpuMeshReadback.ReadAttribute(layout, uvData, vertex));
            }
            if (mesh.HasVertexAttribute(VertexAttribute.Color))
            {
                if (!TryReadStream(mesh, VertexAttribute.Color, out byte[] colorData))
                    return false;
                var layout = new GpuMeshReadback.AttributeLayout(mesh, VertexAttribute.Color);
                for (int vertex = 0; vertex < vertexCount; vertex++)
                    colorsScratch.Add((Color)GpuMeshReadback.ReadAttribute(layout, colorData, vertex));
            }
            return true;
        }

        /// <summary>
        /// Returns the cached bytes for the attribute's stream, reading them on first use; a failed
        /// read stores null, so a later attribute on that stream tries the readback again.
        /// </summary>
        private bool TryReadStream(Mesh mesh, VertexAttribute attribute, out byte[] data)
        {
            int stream = mesh.GetVertexAttributeStream(attribute);
            return (data = streamDataScratch[stream] ?? (streamDataScratch[stream] = GpuMeshReadback.ReadVertexStream(mesh, stream))) != null;
        }

        /// <summary>
        /// Both paths produce indices relative to the mesh's vertex 0: GetIndices applies the base
        /// vertex, and GpuMeshReadback.ReadIndices adds it.
        /// </summary>
        private bool TryReadIndices(Mesh mesh, int subMeshIndex)
        {
            if (mesh.isReadable)
            {
                mesh.GetIndices(indicesScratch, subMeshIndex, true);
                return true;
            }
            indicesScratch.Clear();
            if (!gpuIndexDataByMesh.TryGetValue(mesh, out byte[] data))
            {
                data = GpuMeshReadback.ReadIndexBuffer(mesh);
                gpuIndexDataByMesh.Add(mesh, data);
            }
            // Null means the GPU index readback failed, now or on an earlier cached attempt.
            if (data == null)
                return false;
            GpuMeshReadback.ReadIndices(mesh, subMeshIndex, data, indicesScratch);
            return true;
        }

        /// <summary>
        /// Buffers are recreated at the full current list sizes, not just for data added since the
        /// last call.
        /// </summary>
        internal void Upload()
        {
            ReleaseBuffers();
            VertexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, vertices.Count, Marshal.SizeOf<CasterVertex>());
            VertexBuffer.SetData(vertices);
            TexcoordBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, texcoords.Count, Marshal.SizeOf<CasterTexcoord>());
            TexcoordBuffer.SetData(texcoords);
            IndexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Index, indices.Count, sizeof(int));
            IndexBuffer.SetData(indices);
            // Dropping the cached index bytes means a later request for another submesh of those
            // meshes reads the index buffer again.
            gpuIndexDataByMesh.Clear();
        }

        /// <summary>
        /// After this every mesh is read afresh and ranges returned earlier no longer refer to
        /// anything.
        /// </summary>
        internal void Release()
        {
            ReleaseBuffers();
            vertices.Clear();
            texcoords.Clear();
            indices.Clear();
            vertexBaseByMesh.Clear();
            indexRangeByMeshAndSubMesh.Clear();
            gpuIndexDataByMesh.Clear();
        }

        private void ReleaseBuffers()
        {
            VertexBuffer?.Release();
            VertexBuffer = null;
            TexcoordBuffer?.Release();
            TexcoordBuffer = null;
            IndexBuffer?.Release();
            IndexBuffer = null;
        }
    }
}
