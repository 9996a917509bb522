// Stand-in of Unity for building/testing IndirectRendering off Unity: GraphicsBuffer backed by
// unmanaged memory (its native pointer is that memory), holding whatever was set into it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed unsafe class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32,
            Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IndirectDrawIndexedArgs
        {
            public const int size = 20;
            public uint indexCountPerInstance, instanceCount, startIndex, baseVertexIndex, startInstance;
        }

        IntPtr memory;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length graphics buffer", nameof(count));
            if (stride <= 0) throw new ArgumentException("Attempting to create a graphics buffer with a zero stride", nameof(stride));
            if ((target & Target.Index) != 0 && stride != 2 && stride != 4)
                throw new ArgumentException("Index buffer stride must be 2 or 4", nameof(stride));
            this.target = target;
            this.count = count;
            this.stride = stride;
            var size = checked(count * stride);
            memory = Marshal.AllocHGlobal(size);
            new Span<byte>((void*)memory, size).Clear();
        }

        /// <summary>
        /// A buffer left to the garbage collector is freed here without any message. Unity logs a
        /// warning that the buffer should have been released.
        /// </summary>
        ~GraphicsBuffer() => Release();

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => memory != IntPtr.Zero;
        /// <summary>
        /// Unity returns the graphics API's own buffer object here. This pointer is ordinary host
        /// memory that callers can read and write directly, which is not true of Unity's pointer.
        /// </summary>
        public IntPtr GetNativeBufferPtr() => memory;

        /// <summary>Stand-in only: the buffer's bytes.</summary>
        public Span<byte> Bytes
        {
            get
            {
                if (memory == IntPtr.Zero) throw new ObjectDisposedException(nameof(GraphicsBuffer), "The buffer was released.");
                return new Span<byte>((void*)memory, count * stride);
            }
        }

        public void SetData(Array data) => SetData(data, 0, 0, data.Length);
        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray(), 0, 0, data.Count);

        /// <summary>Copies count array elements from managedBufferStartIndex to buffer element
        /// graphicsBufferStartIndex, both counted in the array's element size as Unity does.
        /// Throws on a released buffer, a non-blittable array or a range past either end.</summary>
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) =>
            Copy(data, managedBufferStartIndex, graphicsBufferStartIndex, count, toBuffer: true);

        public void GetData(Array data) => GetData(data, 0, 0, data.Length);
        public void GetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) =>
            Copy(data, managedBufferStartIndex, computeBufferStartIndex, count, toBuffer: false);

        void Copy(Array data, int managedStart, int bufferStart, int elementCount, bool toBuffer)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            CopyElements(data, managedStart, elementCount, Bytes, bufferStart, toBuffer);
        }

        /// <summary>Copies elementCount array elements from managedStart to or from the bytes at
        /// element index regionStart (element = the array's element size).</summary>
        internal static void CopyElements(Array data, int managedStart, int elementCount, Span<byte> bytes,
            int regionStart, bool toBytes)
        {
            var elementSize = ElementSize(data.GetType().GetElementType());
            if (managedStart < 0 || regionStart < 0 || elementCount < 0 || managedStart + elementCount > data.Length ||
                (long)(regionStart + elementCount) * elementSize > bytes.Length)
                throw new ArgumentOutOfRangeException(nameof(elementCount),
                    $"Bad indices/count arguments (managed {managedStart}+{elementCount} of {data.Length}, " +
                    $"target element {regionStart}, element size {elementSize}, target bytes {bytes.Length})");
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var array = new Span<byte>((byte*)handle.AddrOfPinnedObject() + (long)managedStart * elementSize,
                    elementCount * elementSize);
                var region = bytes.Slice(regionStart * elementSize, elementCount * elementSize);
                if (toBytes) array.CopyTo(region);
                else region.CopyTo(array);
            }
            finally { handle.Free(); }
        }

        static readonly Dictionary<Type, int> ElementSizes = new Dictionary<Type, int>();
        static int SizeOf<T>() where T : unmanaged => sizeof(T);

        /// <summary>The managed element size, as UnsafeUtility.SizeOf gives it.</summary>
        internal static int ElementSize(Type type)
        {
            lock (ElementSizes)
            {
                if (!ElementSizes.TryGetValue(type, out var size))
                    ElementSizes[type] = size = (int)typeof(GraphicsBuffer).GetMethod(nameof(SizeOf),
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                        .MakeGenericMethod(type).Invoke(null, null);
                return size;
            }
        }

        public void Release()
        {
            if (memory == IntPtr.Zero) return;
            Marshal.FreeHGlobal(memory);
            memory = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        public void Dispose() => Release();
    }
}
