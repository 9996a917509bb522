/*
 * Drives a native multi-draw plugin through CommandBuffer plugin events. EnsureInitialized must
 * run first: it registers the log callback, checks device and plugin support, and fetches the
 * event id and render function. Callers size a ParamsBlock and fill one unmanaged NativeParams
 * block per draw with Write or WriteCounted. They pass the returned pointer to Record, which
 * records a placeholder Unity draw and then the plugin's draw event. RecordPrepare records a
 * separate prepare event. Native buffer pointers are cached per GraphicsBuffer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AOT;
using UnityEngine;
using UnityEngine.Rendering;

namespace IndirectRendering
{
    // Native multi-draw through the GfxPluginMDI rendering plugin.
    internal static class MultiDraw
    {
        const string DllName = "GfxPluginMDI";
        /// <summary>
        /// The prepare event id is the base id plus this value; the draw event uses the base id
        /// itself.
        /// </summary>
        const int DrawEventCount = 256;
        /// <summary>
        /// 1 &lt;&lt; 20 is 1048576, which is passed to the plugin as the instance limit.
        /// </summary>
        const int IdentityBufferSize = 1 << 20;
        /// <summary>
        /// WriteCounted writes this into Flags; Write leaves Flags at 0.
        /// </summary>
        const int GpuCountFlag = 2;

        static bool _initialized;
        /// <summary>
        /// Held in a static field so that the delegate stays alive while the plugin keeps its
        /// function pointer.
        /// </summary>
        static NativeLogDelegate _logDelegate;

        static int _eventId;
        static IntPtr _renderEventFunc;
        static bool _usesIdentityBuffer;
        static Mesh _primeMesh;
        static GraphicsBuffer _primeArguments;

        /// <summary>
        /// Offsets come from Marshal, so every write lands where the sequential NativeParams
        /// layout, padding included, puts the field.
        /// </summary>
        static readonly int ParamsSize = Marshal.SizeOf<NativeParams>();
        static readonly int ArgsBufferOffset = FieldOffset(nameof(NativeParams.ArgsBuffer));
        static readonly int IndexBufferOffset = FieldOffset(nameof(NativeParams.IndexBuffer));
        static readonly int ArgsOffsetBytesOffset = FieldOffset(nameof(NativeParams.ArgsOffsetBytes));
        static readonly int MaxDrawCountOffset = FieldOffset(nameof(NativeParams.MaxDrawCount));
        static readonly int IndexFormatOffset = FieldOffset(nameof(NativeParams.IndexFormat));
        static readonly int TopologyOffset = FieldOffset(nameof(NativeParams.Topology));
        static readonly int FlagsOffset = FieldOffset(nameof(NativeParams.Flags));
        static readonly int CountBufferOffset = FieldOffset(nameof(NativeParams.CountBuffer));
        static readonly int CountOffsetBytesOffset = FieldOffset(nameof(NativeParams.CountOffsetBytes));

        [DllImport(DllName)] static extern int MDI_IsSupported();
        [DllImport(DllName)] static extern int MDI_GetBaseEventID();
        [DllImport(DllName)] static extern IntPtr MDI_GetRenderEventAndDataFunc();
        [DllImport(DllName)] static extern int MDI_SetMaxInstanceCount(uint maxCount);
        [DllImport(DllName)] static extern int MDI_UsesPerInstanceVB();
        [DllImport(DllName)] static extern void MDI_SetLogCallback(IntPtr callback);

        /// <summary>
        /// Weak keys let collected buffers drop their cached pointers; the pointer is boxed because
        /// the table's values must be reference types.
        /// </summary>
        static readonly ConditionalWeakTable<GraphicsBuffer, StrongBox<IntPtr>>
            NativePointerByBuffer = new();

        static int FieldOffset(string field)
            => (int)Marshal.OffsetOf<NativeParams>(field);

        internal static bool Supported { get; private set; }

        // With the per-instance identity vertex buffer, instance ids are
        // bounded by its size.
        internal static int MaxInstanceCount
            => _usesIdentityBuffer ? IdentityBufferSize : int.MaxValue;

        // Unmanaged array of parameter blocks handed to the plugin's events.
        internal sealed class ParamsBlock : IDisposable
        {
            IntPtr memory;
            /// <summary>
            /// Number of blocks allocated; memory spans capacity * ParamsSize bytes.
            /// </summary>
            int capacity;

            internal void EnsureCapacity(int count)
            {
                // Growing frees the old memory without copying, so blocks and pointers returned
                // earlier are lost and must be rewritten; asking for 5 blocks allocates 8.
                if (count <= capacity) return;
                Dispose();
                capacity = Mathf.NextPowerOfTwo(count);
                memory = Marshal.AllocHGlobal(capacity * ParamsSize);
            }

            internal IntPtr Write(int index, GraphicsBuffer arguments, int firstDraw,
                                  int drawCount, GraphicsBuffer indexBuffer)
            {
                // Zeroing first leaves Flags, CountBuffer and CountOffsetBytes at 0 unless
                // WriteCounted sets them. The index must be below the capacity set by
                // EnsureCapacity.
                var item = Clear(index);
                Marshal.WriteIntPtr(item, ArgsBufferOffset, GetNativePointer(arguments));
                Marshal.WriteIntPtr(item, IndexBufferOffset, GetNativePointer(indexBuffer));
                // This is the byte offset of the first argument entry; for example, firstDraw 3
                // with 20-byte IndirectDrawIndexedArgs gives 60.
                Marshal.WriteInt32(item, ArgsOffsetBytesOffset,
                    firstDraw * GraphicsBuffer.IndirectDrawIndexedArgs.size);
                Marshal.WriteInt32(item, MaxDrawCountOffset, drawCount);
                Marshal.WriteInt32(item, IndexFormatOffset, 1);
                Marshal.WriteInt32(item, TopologyOffset, (int)MeshTopology.Triangles);
                return item;
            }

            internal IntPtr WriteCounted(int index, GraphicsBuffer arguments, int firstDraw,
                                         int maxDrawCount, GraphicsBuffer indexBuffer,
                                         GraphicsBuffer countBuffer, int countOffsetBytes)
            {
                var item = Write(index, arguments, firstDraw, maxDrawCount, indexBuffer);
                Marshal.WriteInt32(item, FlagsOffset, GpuCountFlag);
                Marshal.WriteIntPtr(item, CountBufferOffset, GetNativePointer(countBuffer));
                Marshal.WriteInt32(item, CountOffsetBytesOffset, countOffsetBytes);
                return item;
            }

            internal void SetMaxDrawCount(int index, int maxDrawCount)
            {
                // Indices at or past capacity are ignored; the block's other fields stay as
                // written.
                if (index >= capacity) return;
                Marshal.WriteInt32(memory + index * ParamsSize, MaxDrawCountOffset,
                    maxDrawCount);
            }

            internal IntPtr WritePrepare(int index, GraphicsBuffer arguments)
            {
                var item = Clear(index);
                Marshal.WriteIntPtr(item, ArgsBufferOffset, GetNativePointer(arguments));
                return item;
            }

            internal IntPtr ParamsAt(int index) => memory + index * ParamsSize;

            /// <summary>
            /// AllocHGlobal does not zero memory, so each block is cleared 4 bytes at a time;
            /// ParamsSize is a multiple of 4 because every field is 4 bytes or pointer sized.
            /// </summary>
            IntPtr Clear(int index)
            {
                var item = memory + index * ParamsSize;
                for (var offset = 0; offset < ParamsSize; offset += 4)
                    Marshal.WriteInt32(item, offset, 0);
                return item;
            }

            public void Dispose()
            {
                if (memory != IntPtr.Zero) Marshal.FreeHGlobal(memory);
                // Resetting both fields makes repeated Dispose calls do nothing and lets
                // EnsureCapacity allocate afresh.
                memory = IntPtr.Zero;
                capacity = 0;
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void NativeLogDelegate(IntPtr message);

        /// <summary>
        /// MonoPInvokeCallback lets AOT builds call this static method from native code; the
        /// message is read as ANSI and trailing line breaks are trimmed.
        /// </summary>
        [MonoPInvokeCallback(typeof(NativeLogDelegate))]
        static void OnNativeLog(IntPtr message)
        {
            if (message != IntPtr.Zero)
                Debug.Log("IndirectRendering: " +
                    Marshal.PtrToStringAnsi(message)?.TrimEnd('\n', '\r'));
        }

        internal static void EnsureInitialized()
        {
            if (_initialized) return;
            // Set before the try, so a failed initialization is not retried and Supported stays
            // false.
            _initialized = true;

            try
            {
                _logDelegate = OnNativeLog;
                // Registered first so that plugin messages from the support checks below reach the
                // log.
                MDI_SetLogCallback(Marshal.GetFunctionPointerForDelegate(_logDelegate));

                var device = SystemInfo.graphicsDeviceType;
                var supportedDevice = device == GraphicsDeviceType.Direct3D11 ||
                                      device == GraphicsDeviceType.Direct3D12 ||
                                      device == GraphicsDeviceType.Vulkan;
                // Short-circuiting skips the plugin calls on other devices; setting the instance
                // limit must also succeed.
                Supported = supportedDevice && MDI_IsSupported() != 0 &&
                            MDI_SetMaxInstanceCount(IdentityBufferSize) != 0;

                if (Supported)
                {
                    _eventId = MDI_GetBaseEventID();
                    _renderEventFunc = MDI_GetRenderEventAndDataFunc();
                    _usesIdentityBuffer = MDI_UsesPerInstanceVB() != 0;

                    if (_usesIdentityBuffer)
                    {
                        _primeMesh = CreatePrimeMesh();
                    }
                    else
                    {
                        // Holds one zeroed indexed-args entry, so the placeholder procedural draw
                        // draws no indices.
                        _primeArguments = new GraphicsBuffer(
                            GraphicsBuffer.Target.IndirectArguments, 1,
                            GraphicsBuffer.IndirectDrawIndexedArgs.size);
                        _primeArguments.SetData(
                            new GraphicsBuffer.IndirectDrawIndexedArgs[1]);
                    }
                }

                Debug.Log($"IndirectRendering: native multi-draw supported={Supported}, " +
                          $"device={SystemInfo.graphicsDeviceType}.");
            }
            catch (Exception exception)
            {
                // Any exception, such as DllNotFoundException or EntryPointNotFoundException when
                // the plugin library or an export is missing, leaves multi-draw off.
                Supported = false;
                Debug.Log("IndirectRendering: no native multi-draw: " +
                          exception.GetType().Name + ": " + exception.Message);
            }
        }

        static IntPtr GetNativePointer(GraphicsBuffer buffer)
        {
            // GetNativeBufferPtr is called only the first time a buffer is seen.
            if (!NativePointerByBuffer.TryGetValue(buffer, out var box))
            {
                box = new StrongBox<IntPtr>(buffer.GetNativeBufferPtr());
                NativePointerByBuffer.Add(buffer, box);
            }
            return box.Value;
        }

        internal static void RecordPrepare(CommandBuffer commandBuffer, IntPtr parameters)
        {
            // The plugin reads the parameters pointer when the command buffer executes, so the
            // ParamsBlock must not be grown or disposed while recorded commands are pending.
            commandBuffer.IssuePluginEventAndData(
                _renderEventFunc, _eventId + DrawEventCount, parameters);
        }

        internal static void Record(CommandBuffer commandBuffer, IntPtr parameters,
                                     GraphicsBuffer indexBuffer, Material material,
                                     int shaderPass, MaterialPropertyBlock properties)
        {
            // The placeholder draw uses the same material, pass and properties and is recorded
            // right before the plugin event; its form depends on whether the plugin uses the
            // per-instance vertex buffer.
            if (_usesIdentityBuffer)
                commandBuffer.DrawMesh(_primeMesh, Matrix4x4.identity, material,
                                       0, shaderPass, properties);
            else
                commandBuffer.DrawProceduralIndirect(
                    indexBuffer, Matrix4x4.identity, material, shaderPass,
                    MeshTopology.Triangles, _primeArguments, 0, properties);

            commandBuffer.IssuePluginEventAndData(_renderEventFunc, _eventId, parameters);
        }

        static Mesh CreatePrimeMesh()
        {
            // The mesh is hidden and never saved, and it forms a degenerate triangle: three
            // vertices at the origin and three zero indices.
            var mesh = new Mesh
            {
                name = "VPO Multi-Draw Prime",
                hideFlags = HideFlags.HideAndDontSave
            };
            // Stream 0 holds positions; stream 1 holds one uint per vertex in TexCoord7.
            mesh.SetVertexBufferParams(3, new [] {
                new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord7, VertexAttributeFormat.UInt32, 1, 1)
            });
            mesh.SetVertexBufferData(new Vector3[3], 0, 0, 3);
            mesh.SetVertexBufferData(new uint[3], 0, 0, 3, 1);
            mesh.SetIndices(new int[3], MeshTopology.Triangles, 0);
            return mesh;
        }

        // Parameter layout shared with the native plugin.
        [StructLayout(LayoutKind.Sequential)]
        struct NativeParams
        {
            /// <summary>
            /// Field order, sizes and the Pad fields fix each field's byte offset; the offset
            /// constants above are read from this layout.
            /// </summary>
            public IntPtr ArgsBuffer;
            public IntPtr IndexBuffer;
            public uint ArgsOffsetBytes;
            public uint MaxDrawCount;
            public uint IndexFormat;
            public uint Topology;
            public uint Flags;
            public uint Pad;
            public IntPtr CountBuffer;
            public uint CountOffsetBytes;
            public uint Pad2;
        }
    }
}
