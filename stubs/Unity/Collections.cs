// Stand-in of Unity.Collections for building and testing IndirectRendering off Unity.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    /// <summary>
    /// These attributes carry no behavior here because nothing reads them. In Unity, the job safety
    /// system uses them to restrict how a job may access the marked container.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class WriteOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    /// <summary>Shared backing of a native container; every copy of the struct points at it.</summary>
    sealed class NativeStorage
    {
        public byte[] Bytes;
        public bool Disposed;
        public static void CheckAllocator(Allocator allocator)
        {
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
        }
    }

    /// <summary>
    /// Byte storage shared by all copies (as Unity's pointer is). Dispose frees it for every copy;
    /// later access through any copy throws ObjectDisposedException, as does a second Dispose.
    /// The disposed variable itself reports IsCreated false; default(NativeArray) is not created.
    /// </summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        static readonly int Size = MemoryMarshal.AsBytes(new T[1].AsSpan()).Length;

        NativeStorage storage;
        int length;
        bool released;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            // Temp and TempJob pass this check but then act like Persistent: the memory lasts
            // until Dispose or garbage collection. Unity, by contrast, frees Temp allocations at
            // the end of the frame.
            NativeStorage.CheckAllocator(allocator);
            // Managed memory is always zeroed, so UninitializedMemory also reads as zero here.
            storage = new NativeStorage { Bytes = new byte[checked(length * Size)] };
            this.length = length;
            released = false;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array?.Length ?? throw new ArgumentNullException(nameof(array)), allocator)
            => Copy(array, this);

        NativeArray(NativeStorage storage, int length) { this.storage = storage; this.length = length; released = false; }

        public bool IsCreated => storage != null && !released;
        public int Length => length;

        byte[] Bytes
        {
            get
            {
                if (storage == null) throw new InvalidOperationException("The NativeArray has not been allocated.");
                if (storage.Disposed) throw new ObjectDisposedException("The Unity.Collections.NativeArray has been deallocated, it is not allowed to access it");
                return storage.Bytes;
            }
        }

        public T this[int index]
        {
            get => MemoryMarshal.Read<T>(Bytes.AsSpan(CheckIndex(index) * Size, Size));
            set => MemoryMarshal.Write(Bytes.AsSpan(CheckIndex(index) * Size, Size), ref value);
        }

        int CheckIndex(int index)
        {
            if ((uint)index >= (uint)length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
            return index;
        }

        /// <summary>A span over the live storage (writes go to the array).</summary>
        public Span<T> AsSpan() => MemoryMarshal.Cast<byte, T>(Bytes.AsSpan(0, length * Size));

        public void Dispose()
        {
            if (storage == null) return;
            if (storage.Disposed) throw new ObjectDisposedException("The Unity.Collections.NativeArray has been deallocated, it is not allowed to access it");
            storage.Disposed = true;
            storage.Bytes = null;
            released = true;
        }

        public T[] ToArray() => AsSpan().ToArray();

        /// <summary>Views the same bytes as U; sizeof(T) must equal sizeof(U).</summary>
        public NativeArray<U> Reinterpret<U>() where U : struct
        {
            _ = Bytes;
            if (NativeArray<U>.Size != Size)
                throw new InvalidOperationException($"Types {typeof(T)} ({Size} bytes) and {typeof(U)} ({NativeArray<U>.Size} bytes) are different sizes - direct reinterpretation is not possible.");
            return new NativeArray<U>(storage, length);
        }

        Span<T> Range(int start, int count)
        {
            var bytes = Bytes;
            if (start < 0 || count < 0 || start > length - count)
                throw new ArgumentOutOfRangeException(nameof(start), $"Range {start}+{count} is out of range of '{length}' Length.");
            return MemoryMarshal.Cast<byte, T>(bytes.AsSpan(start * Size, count * Size));
        }

        static void CheckLengths(int a, int b)
        {
            if (a != b) throw new ArgumentException("source and destination length must be the same");
        }

        public static void Copy(T[] src, NativeArray<T> dst) { CheckLengths(src.Length, dst.Length); Copy(src, 0, dst, 0, src.Length); }
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => src.Range(srcIndex, length).CopyTo(dst.Range(dstIndex, length));
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => src.AsSpan(srcIndex, length).CopyTo(dst.Range(dstIndex, length));
        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
            => src.Range(srcIndex, length).CopyTo(dst.AsSpan(dstIndex, length));
    }

    public struct NativeParallelMultiHashMapIterator<TKey> where TKey : struct
    {
        internal TKey key;
        internal int next;
    }

    /// <summary>
    /// Key to many values. Storage is shared by all copies; values of one key iterate in the order
    /// they were added. Capacity grows as needed.
    /// </summary>
    public struct NativeParallelMultiHashMap<TKey, TValue> : IDisposable
        where TKey : struct, IEquatable<TKey> where TValue : struct
    {
        sealed class Storage
        {
            public readonly Dictionary<TKey, List<TValue>> Map = new();
            public int Capacity, Count;
            public bool Disposed;
        }

        Storage storage;
        bool released;

        public NativeParallelMultiHashMap(int capacity, Allocator allocator)
        {
            if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            NativeStorage.CheckAllocator(allocator);
            storage = new Storage { Capacity = capacity };
            released = false;
        }

        public bool IsCreated => storage != null && !released;

        Storage Live
        {
            get
            {
                if (storage == null) throw new InvalidOperationException("The NativeParallelMultiHashMap has not been allocated.");
                if (storage.Disposed) throw new ObjectDisposedException("The Unity.Collections.NativeParallelMultiHashMap has been deallocated, it is not allowed to access it");
                return storage;
            }
        }

        public void Add(TKey key, TValue value)
        {
            var s = Live;
            if (!s.Map.TryGetValue(key, out var list)) s.Map.Add(key, list = new List<TValue>());
            list.Add(value);
            if (++s.Count > s.Capacity) s.Capacity = s.Count;
        }

        /// <summary>Removes every (key, value) pair equal to the given one.</summary>
        public void Remove(TKey key, TValue value)
        {
            var s = Live;
            if (!s.Map.TryGetValue(key, out var list)) return;
            s.Count -= list.RemoveAll(v => EqualityComparer<TValue>.Default.Equals(v, value));
            if (list.Count == 0) s.Map.Remove(key);
        }

        public void Clear()
        {
            Live.Map.Clear();
            storage.Count = 0;
        }

        /// <summary>
        /// Values of one key come back oldest first here, because each key keeps a list. Unity's
        /// map does not keep a key's values in insertion order, so code that depends on this order
        /// works only against this stub.
        /// </summary>
        public bool TryGetFirstValue(TKey key, out TValue item, out NativeParallelMultiHashMapIterator<TKey> it)
        {
            it = new NativeParallelMultiHashMapIterator<TKey> { key = key, next = 0 };
            return TryGetNextValue(out item, ref it);
        }

        public bool TryGetNextValue(out TValue item, ref NativeParallelMultiHashMapIterator<TKey> it)
        {
            if (Live.Map.TryGetValue(it.key, out var list) && it.next >= 0 && it.next < list.Count)
            {
                item = list[it.next++];
                return true;
            }
            item = default;
            it.next = -1;
            return false;
        }

        public void Dispose()
        {
            if (storage == null) return;
            if (storage.Disposed) throw new ObjectDisposedException("The Unity.Collections.NativeParallelMultiHashMap has been deallocated, it is not allowed to access it");
            storage.Disposed = true;
            storage.Map.Clear();
            released = true;
        }
    }
}
