/*
 * Pairs a slot index with a generation. Two handles are equal only when both parts match, so a
 * handle to a reused slot with a newer generation compares unequal to the older one.
 */
using System;

namespace IndirectRendering.Collections
{
    /// <summary>
    /// Opaque identity for an owner participating in an indexed slot pool.
    /// The value is stable, but its numeric representation is private.
    /// </summary>
    public readonly struct GenerationalHandle : IEquatable<GenerationalHandle>
    {
        /// <summary>
        /// The default value has generation 0, which IsValid rejects and which the slot allocator
        /// never hands out.
        /// </summary>
        public static readonly GenerationalHandle Invalid = default;

        internal readonly uint Index;
        internal readonly uint Generation;

        internal GenerationalHandle(uint index, uint generation)
        {
            Index = index;
            Generation = generation;
        }

        public bool IsValid => Generation != 0;

        public bool Equals(GenerationalHandle other)
          => Index == other.Index && Generation == other.Generation;

        public override bool Equals(object obj)
          => obj is GenerationalHandle other && Equals(other);

        /// <summary>
        /// Multiplies the index by 397 and XORs in the generation, wrapping on overflow.
        /// </summary>
        public override int GetHashCode()
          => unchecked((int)Index * 397 ^ (int)Generation);

        public override string ToString()
          => IsValid ? $"{Index}:{Generation}" : "Invalid";

        public static bool operator ==(GenerationalHandle left, GenerationalHandle right)
          => left.Equals(right);

        public static bool operator !=(GenerationalHandle left, GenerationalHandle right)
          => !left.Equals(right);
    }
}
