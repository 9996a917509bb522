/*
 * Copies a mesh's vertex streams and index buffer from the GPU into byte arrays and decodes them
 * on the CPU. ReadVertexStream and ReadIndexBuffer return raw bytes, or null on any failure.
 * ReadIndices turns index bytes into vertex indices for one submesh. AttributeLayout captures
 * where an attribute lies in its stream and in which format, so ReadAttribute can decode one
 * vertex at a time from those bytes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IndirectRendering
{
    internal static class GpuMeshReadback
    {
        /// <summary>
        /// Returns count × stride bytes of one stream; the using declaration disposes the buffer
        /// handle from GetVertexBuffer, and any exception becomes null, which callers treat as
        /// failure.
        /// </summary>
        internal static byte[] ReadVertexStream(Mesh mesh, int stream)
        {
            try
            {
                using GraphicsBuffer buffer = mesh.GetVertexBuffer(stream);
                if (buffer == null)
                    return null;
                var data = new byte[buffer.count * buffer.stride];
                buffer.GetData(data);
                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern as ReadVertexStream, for the whole index buffer shared by every submesh.
        /// </summary>
        internal static byte[] ReadIndexBuffer(Mesh mesh)
        {
            try
            {
                using GraphicsBuffer buffer = mesh.GetIndexBuffer();
                if (buffer == null)
                    return null;
                var data = new byte[buffer.count * buffer.stride];
                buffer.GetData(data);
                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Appends to the list without clearing it; indices are read from indexStart in 2- or
        /// 4-byte units and shifted by baseVertex, so a 16-bit submesh with indexStart 6 begins at
        /// byte 12.
        /// </summary>
        internal static void ReadIndices(Mesh mesh, int subMeshIndex, byte[] data, List<int> indices)
        {
            SubMeshDescriptor subMesh = mesh.GetSubMesh(subMeshIndex);
            bool sixteenBit = mesh.indexFormat == IndexFormat.UInt16;
            int end = subMesh.indexStart + subMesh.indexCount;
            for (int index = subMesh.indexStart; index < end; index++)
            {
                int rawIndex = sixteenBit ? BitConverter.ToUInt16(data, index * 2) : (int)BitConverter.ToUInt32(data, index * 4);
                indices.Add(rawIndex + subMesh.baseVertex);
            }
        }

        /// <summary>
        /// Stride is the stride of the whole stream, so an attribute's bytes for vertex v begin at
        /// v × Stride + Offset.
        /// </summary>
        internal readonly struct AttributeLayout
        {
            internal readonly VertexAttributeFormat Format;
            internal readonly int Stride;
            internal readonly int Offset;
            internal readonly int ComponentSize;
            internal readonly int Dimension;

            internal AttributeLayout(Mesh mesh, VertexAttribute attribute)
            {
                Format = mesh.GetVertexAttributeFormat(attribute);
                Stride = mesh.GetVertexBufferStride(mesh.GetVertexAttributeStream(attribute));
                Offset = mesh.GetVertexAttributeOffset(attribute);
                ComponentSize = GetFormatSize(Format);
                Dimension = mesh.GetVertexAttributeDimension(attribute);
            }
        }

        /// <summary>
        /// Float16 and 16-bit normalized formats take 2 bytes per component, 8-bit normalized
        /// formats take 1, and every other format is treated as 4.
        /// </summary>
        private static int GetFormatSize(VertexAttributeFormat format) => format switch
        {
            VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16 => 2,
            VertexAttributeFormat.UNorm8 or VertexAttributeFormat.SNorm8 => 1,
            _ => sizeof(float)
        };

        /// <summary>
        /// Components past Dimension stay zero; for a Float32 attribute with stride 32 and offset
        /// 0, vertex 3 reads bytes 96, 100 and 104.
        /// </summary>
        internal static Vector4 ReadAttribute(in AttributeLayout layout, byte[] data, int vertex)
        {
            var result = Vector4.zero;
            int offset = vertex * layout.Stride + layout.Offset;
            for (int component = 0; component < layout.Dimension; component++)
                result[component] = ReadComponent(layout.Format, data, offset + layout.ComponentSize * component);
            return result;
        }

        /// <summary>
        /// The SNorm cases clamp at -1 because the most negative raw value (-32768 or -128) divides
        /// to slightly below -1; unlisted formats are read as 32-bit floats.
        /// </summary>
        private static float ReadComponent(VertexAttributeFormat format, byte[] data, int offset) => format switch
        {
            VertexAttributeFormat.Float16 => Mathf.HalfToFloat(BitConverter.ToUInt16(data, offset)),
            VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(data, offset) / 65535f,
            VertexAttributeFormat.SNorm16 => Mathf.Max(BitConverter.ToInt16(data, offset) / 32767f, -1f),
            VertexAttributeFormat.UNorm8 => data[offset] / 255f,
            VertexAttributeFormat.SNorm8 => Mathf.Max((sbyte)data[offset] / 127f, -1f),
            _ => BitConverter.ToSingle(data, offset)
        };
    }
}
