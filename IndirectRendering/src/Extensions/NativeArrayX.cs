using Unity.Collections;
using UnityEngine;

namespace IndirectRendering.Extensions
{
    public static class NativeArrayX
    {
        // Replaces the NativeArray with a fresh one if it's smaller than needed.
        // Callers must regenerate contents after calling this.
        public static void EnsureCapacity<T>(this ref NativeArray<T> array, int length, int minimum = 16)
          where T : struct
        {
            // Lengths are rounded up to a power of two with a floor of minimum. For example, 20
            // becomes 32 and 0 becomes 16.
            if (array.IsCreated && array.Length >= length) return;
            array.DisposeIfCreated();
            // The new memory is uninitialized. Persistent allocations must be disposed by the
            // owner, for example through DisposeIfCreated.
            array = new NativeArray<T>(Mathf.NextPowerOfTwo(Mathf.Max(length, minimum)),
                                       Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        }

        // Grow preserving existing contents (e.g. growing a result buffer
        // without losing visibility flags already written by previous cull
        // chunks). New tail entries are zero-initialized.
        public static void GrowCapacity<T>(this ref NativeArray<T> array, int length, int minimum = 16)
          where T : struct
        {
            // Uses the same rounding as EnsureCapacity, but ClearMemory zeroes the tail.
            if (array.IsCreated && array.Length >= length) return;
            var newArray = new NativeArray<T>(
                Mathf.NextPowerOfTwo(Mathf.Max(length, minimum)),
                Allocator.Persistent, NativeArrayOptions.ClearMemory);
            if (array.IsCreated)
            {
                // Contents are copied before the old array is disposed.
                NativeArray<T>.Copy(array, newArray, array.Length);
                array.Dispose();
            }
            array = newArray;
        }

        // Dispose and replace with the default (uncreated) instance.
        // Safe to call multiple times.
        public static void DisposeIfCreated<T>(this ref NativeArray<T> array)
          where T : struct
        {
            if (array.IsCreated) array.Dispose();
            array = default;
        }
    }
}
