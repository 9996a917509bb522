/*
 * Byte-backed bit flags that combine with bitwise OR; None sets no bits.
 */
using System;

namespace IndirectRendering.Burst
{
    [Flags]
    public enum BatchCullFlags : byte
    {
        None = 0,
        ShadowCaster = 1 << 0,      
        MultiDrawCaster = 1 << 1   
    }
}
