// Stand-in of Unity for building/testing IndirectRendering off Unity: Mesh holding real vertex
// streams (laid out as Unity lays them out) and a 16- or 32-bit index buffer with submeshes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        const int MaxStreams = 4;
        VertexAttributeDescriptor[] layout = Array.Empty<VertexAttributeDescriptor>();
        readonly int[] offsets = new int[14];
        readonly int[] strides = new int[MaxStreams];
        readonly byte[][] streams = { Array.Empty<byte>(), Array.Empty<byte>(), Array.Empty<byte>(), Array.Empty<byte>() };
        byte[] indexBytes = Array.Empty<byte>();
        readonly List<SubMeshDescriptor> subMeshes = new List<SubMeshDescriptor> { new SubMeshDescriptor() };

        public int vertexCount { get; private set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; private set; } = IndexFormat.UInt16;
        int IndexSize => indexFormat == IndexFormat.UInt16 ? 2 : 4;
        int IndexTotal => indexBytes.Length / IndexSize;

        // ---- Layout -------------------------------------------------------------------------

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            if (vertexCount < 0) throw new ArgumentOutOfRangeException(nameof(vertexCount));
            foreach (var a in attributes)
            {
                if (a.dimension < 1 || a.dimension > 4 || a.stream < 0 || a.stream >= MaxStreams ||
                    FormatSize(a.format) * a.dimension % 4 != 0 || attributes.Count(b => b.attribute == a.attribute) > 1)
                    throw new ArgumentException($"Invalid vertex attribute layout for {a.attribute} on mesh '{name}'");
            }
            // Values of attributes that stay are carried over into the new layout.
            var kept = layout.Where(a => attributes.Any(b => b.attribute == a.attribute))
                .ToDictionary(a => a.attribute, a => Read(a.attribute));
            layout = attributes.OrderBy(a => a.attribute).ToArray();
            Array.Clear(strides, 0, MaxStreams);
            foreach (var a in layout)
            {
                offsets[(int)a.attribute] = strides[a.stream];
                strides[a.stream] += FormatSize(a.format) * a.dimension;
            }
            this.vertexCount = vertexCount;
            for (var s = 0; s < MaxStreams; s++) streams[s] = new byte[strides[s] * vertexCount];
            foreach (var pair in kept) Write(pair.Key, pair.Value);
        }

        public bool HasVertexAttribute(VertexAttribute attr) => Find(attr) >= 0;
        int Find(VertexAttribute attr) => Array.FindIndex(layout, a => a.attribute == attr);
        public int GetVertexAttributeStream(VertexAttribute attr) => Find(attr) is var i && i >= 0 ? layout[i].stream : -1;
        public int GetVertexAttributeDimension(VertexAttribute attr) => Find(attr) is var i && i >= 0 ? layout[i].dimension : 0;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) =>
            Find(attr) is var i && i >= 0 ? layout[i].format : VertexAttributeFormat.Float32;
        public int GetVertexAttributeOffset(VertexAttribute attr) => Find(attr) >= 0 ? offsets[(int)attr] : -1;
        public int GetVertexBufferStride(int stream) => stream >= 0 && stream < MaxStreams ? strides[stream] : 0;

        internal static int FormatSize(VertexAttributeFormat format) => format switch
        {
            VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.UNorm8 or VertexAttributeFormat.SNorm8 or VertexAttributeFormat.UInt8 or
                VertexAttributeFormat.SInt8 => 1,
            _ => 2
        };

        // ---- Raw data -----------------------------------------------------------------------

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (stream < 0 || stream >= MaxStreams || strides[stream] == 0)
                throw new ArgumentOutOfRangeException(nameof(stream), $"Mesh '{name}' has no vertex stream {stream}");
            // The flags argument is never read, so every call behaves the same way; in Unity these
            // flags can skip validation, bounds recalculation and the notice sent to users of the
            // mesh.
            GraphicsBuffer.CopyElements(data, dataStart, count, streams[stream], meshBufferStart, true);
        }

        /// <summary>A new buffer holding the stream's bytes; works on non-readable meshes too.</summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index >= MaxStreams || strides[index] == 0)
                throw new ArgumentOutOfRangeException(nameof(index), $"Mesh '{name}' has no vertex stream {index}");
            // The new buffer gets a copy of the stream's bytes as they are now, so writes to it
            // never reach the mesh and later mesh changes never reach it. In Unity, the returned
            // buffer refers to the mesh's own GPU vertex buffer instead.
            var buffer = new GraphicsBuffer(GraphicsBuffer.Target.Vertex, vertexCount, strides[index]);
            streams[index].CopyTo(buffer.Bytes);
            return buffer;
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            // As in GetVertexBuffer, the indices are copied at call time rather than shared with
            // the mesh as they are in Unity. The element size follows indexFormat: 2 bytes for
            // UInt16 and 4 for UInt32.
            var buffer = new GraphicsBuffer(GraphicsBuffer.Target.Index, IndexTotal, IndexSize);
            indexBytes.CopyTo(buffer.Bytes);
            return buffer;
        }

        /// <summary>
        /// This only clears isReadable. The vertex and index bytes stay in memory, and
        /// GetVertexBuffer, GetIndexBuffer and SetIndices still reach them because they skip
        /// CheckReadable. Unity instead frees its CPU-side copy of the data once the mesh is marked
        /// no longer readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        // ---- Submeshes ----------------------------------------------------------------------

        public SubMeshDescriptor GetSubMesh(int index) => subMeshes[CheckSubMesh(index)];
        public MeshTopology GetTopology(int submesh) => subMeshes[CheckSubMesh(submesh)].topology;
        public uint GetIndexCount(int submesh) => (uint)subMeshes[CheckSubMesh(submesh)].indexCount;
        public uint GetIndexStart(int submesh) => (uint)subMeshes[CheckSubMesh(submesh)].indexStart;
        public uint GetBaseVertex(int submesh) => (uint)subMeshes[CheckSubMesh(submesh)].baseVertex;

        int CheckSubMesh(int index) => index >= 0 && index < subMeshes.Count ? index :
            throw new IndexOutOfRangeException($"Specified submesh ({index}) is out of range on mesh '{name}'");

        /// <summary>Replaces one submesh's indices (classic API): submesh ranges are repacked in
        /// order, 16-bit indices unless a value needs 32.</summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                Debug.LogError($"Failed setting triangles. Submesh index is out of bounds on mesh '{name}'.");
                return;
            }
            if (indices.Any(i => i < 0 || i + baseVertex >= vertexCount))
            {
                Debug.LogError($"Failed setting triangles. Some indices are referencing out of bounds vertices on mesh '{name}'.");
                return;
            }
            var all = Enumerable.Range(0, subMeshes.Count).Select(ReadRawIndices).ToList();
            all[submesh] = indices;
            var descriptor = subMeshes[submesh];
            descriptor.topology = topology;
            descriptor.baseVertex = baseVertex;
            subMeshes[submesh] = descriptor;
            if (indices.Any(i => i > ushort.MaxValue)) indexFormat = IndexFormat.UInt32;
            PackIndices(all);
            if (calculateBounds) RecalculateBounds();
        }

        public void GetIndices(List<int> indices, int submesh, bool applyBaseVertex = true)
        {
            indices.Clear();
            if (!CheckReadable("indices")) return;
            var baseVertex = applyBaseVertex ? subMeshes[CheckSubMesh(submesh)].baseVertex : 0;
            indices.AddRange(ReadRawIndices(submesh).Select(i => i + baseVertex));
        }

        int[] ReadRawIndices(int submesh)
        {
            var d = subMeshes[submesh];
            var result = new int[d.indexCount];
            for (var i = 0; i < result.Length; i++)
            {
                var at = (d.indexStart + i) * IndexSize;
                result[i] = IndexSize == 2 ? BitConverter.ToUInt16(indexBytes, at) : BitConverter.ToInt32(indexBytes, at);
            }
            return result;
        }

        void PackIndices(List<int[]> all)
        {
            indexBytes = new byte[all.Sum(a => a.Length) * IndexSize];
            var start = 0;
            for (var s = 0; s < all.Count; s++)
            {
                var indices = all[s];
                for (var i = 0; i < indices.Length; i++)
                {
                    var bytes = IndexSize == 2 ? BitConverter.GetBytes((ushort)indices[i]) : BitConverter.GetBytes(indices[i]);
                    bytes.CopyTo(indexBytes, (start + i) * IndexSize);
                }
                var d = subMeshes[s];
                d.indexStart = start;
                d.indexCount = indices.Length;
                subMeshes[s] = d;
                start += indices.Length;
            }
        }

        // ---- Attribute values (simple API) --------------------------------------------------

        public void GetVertices(List<Vector3> vertices) => Fill(vertices, VertexAttribute.Position, v => (Vector3)v);
        public void GetNormals(List<Vector3> normals) => Fill(normals, VertexAttribute.Normal, v => (Vector3)v);
        public void GetUVs(int channel, List<Vector2> uvs) => Fill(uvs, VertexAttribute.TexCoord0 + channel, v => (Vector2)v);
        public void GetColors(List<Color> colors) => Fill(colors, VertexAttribute.Color, v => (Color)v);

        public void RecalculateBounds()
        {
            var positions = Find(VertexAttribute.Position) < 0 ? Array.Empty<Vector4>() : Read(VertexAttribute.Position);
            if (positions.Length == 0) { bounds = default; return; }
            Vector4 min = positions[0], max = positions[0];
            foreach (var p in positions)
            {
                min = new Vector4(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z), 0f);
                max = new Vector4(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z), 0f);
            }
            var b = new Bounds();
            b.SetMinMax((Vector3)min, (Vector3)max);
            bounds = b;
        }

        bool CheckReadable(string what)
        {
            if (isReadable) return true;
            Debug.LogError($"Not allowed to access {what} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return false;
        }

        void Fill<T>(List<T> list, VertexAttribute attr, Func<Vector4, T> convert)
        {
            list.Clear();
            if (CheckReadable(attr.ToString()) && Find(attr) >= 0) list.AddRange(Read(attr).Select(convert));
        }

        Vector4[] Read(VertexAttribute attr)
        {
            var a = layout[Find(attr)];
            var size = FormatSize(a.format);
            var result = new Vector4[vertexCount];
            var value = new float[4];
            for (var v = 0; v < vertexCount; v++)
            {
                for (var c = 0; c < a.dimension; c++)
                    value[c] = Decode(a.format, streams[a.stream], v * strides[a.stream] + offsets[(int)attr] + c * size);
                result[v] = new Vector4(value[0], value[1], value[2], value[3]);
            }
            return result;
        }

        void Write(VertexAttribute attr, Vector4[] values)
        {
            var a = layout[Find(attr)];
            var size = FormatSize(a.format);
            for (var v = 0; v < Math.Min(vertexCount, values.Length); v++)
                for (var c = 0; c < a.dimension; c++)
                    Encode(a.format, c switch { 0 => values[v].x, 1 => values[v].y, 2 => values[v].z, _ => values[v].w }, streams[a.stream], v * strides[a.stream] + offsets[(int)attr] + c * size);
        }

        static float Decode(VertexAttributeFormat format, byte[] data, int at) => format switch
        {
            VertexAttributeFormat.Float32 => BitConverter.ToSingle(data, at),
            VertexAttributeFormat.Float16 => Mathf.HalfToFloat(BitConverter.ToUInt16(data, at)),
            VertexAttributeFormat.UNorm8 => data[at] / 255f,
            VertexAttributeFormat.SNorm8 => Math.Max((sbyte)data[at] / 127f, -1f),
            VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(data, at) / 65535f,
            VertexAttributeFormat.SNorm16 => Math.Max(BitConverter.ToInt16(data, at) / 32767f, -1f),
            VertexAttributeFormat.UInt8 => data[at],
            VertexAttributeFormat.SInt8 => (sbyte)data[at],
            VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(data, at),
            VertexAttributeFormat.SInt16 => BitConverter.ToInt16(data, at),
            VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(data, at),
            _ => BitConverter.ToInt32(data, at)
        };

        static void Encode(VertexAttributeFormat format, float value, byte[] data, int at)
        {
            byte[] bytes = format switch
            {
                VertexAttributeFormat.Float32 => BitConverter.GetBytes(value),
                VertexAttributeFormat.Float16 => BitConverter.GetBytes(Mathf.FloatToHalf(value)),
                VertexAttributeFormat.UNorm8 => new[] { (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f) },
                VertexAttributeFormat.SNorm8 => new[] { (byte)(sbyte)Math.Round(Math.Clamp(value, -1f, 1f) * 127f) },
                VertexAttributeFormat.UNorm16 => BitConverter.GetBytes((ushort)Math.Round(Math.Clamp(value, 0f, 1f) * 65535f)),
                VertexAttributeFormat.SNorm16 => BitConverter.GetBytes((short)Math.Round(Math.Clamp(value, -1f, 1f) * 32767f)),
                VertexAttributeFormat.UInt8 => new[] { (byte)value },
                VertexAttributeFormat.SInt8 => new[] { (byte)(sbyte)value },
                VertexAttributeFormat.UInt16 => BitConverter.GetBytes((ushort)value),
                VertexAttributeFormat.SInt16 => BitConverter.GetBytes((short)value),
                VertexAttributeFormat.UInt32 => BitConverter.GetBytes((uint)value),
                _ => BitConverter.GetBytes((int)value)
            };
            bytes.CopyTo(data, at);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute
    {
        Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5,
        TexCoord6, TexCoord7, BlendWeight, BlendIndices
    }

    public enum VertexAttributeFormat
    {
        Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32
    }

    public enum IndexFormat { UInt16, UInt32 }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position,
            VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }

    /// <summary>
    /// This holds only the index range, topology and base vertex. Unity's SubMeshDescriptor also
    /// carries bounds, firstVertex and vertexCount, which nothing here stores or returns.
    /// </summary>
    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
    }
}
