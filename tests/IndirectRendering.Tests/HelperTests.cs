/*
 * Checks LOD range packing and compute dispatch sizing against worked numbers, with Unpack
 * splitting a packed float back into its two half-precision distances.
 */
using UnityEngine;
using Xunit;

namespace IndirectRendering.Tests;

// LodRange and ComputeDispatch, as their comments work them out.
public class HelperTests
{
    static (float Start, float End) Unpack(float packed)
    {
        // The low 16 bits give the start and the high 16 bits the end.
        var bits = System.BitConverter.SingleToUInt32Bits(packed);
        return (Mathf.HalfToFloat((ushort)bits), Mathf.HalfToFloat((ushort)(bits >> 16)));
    }

    [Fact]
    public void LodRangeScalesByLargestAbsScaleAndClampsToHalf()
    {
        var root = new GameObject("Root").transform;
        root.position = new Vector3(10, 0, 0);
        root.localScale = new Vector3(2, -3, 1);

        // A mirrored axis of 3 still scales the distances by 3; the point goes through the root.
        var packed = LodRange.Pack(root, new Vector3(1, 0, 0), 5, 20);
        Assert.Equal(new Vector3(12, 0, 0), (Vector3)packed);
        Assert.Equal((15f, 60f), Unpack(packed.w));

        // Both a finite 1e6 and infinity clamp to 65504, the largest finite half.
        Assert.Equal((65504f, 65504f), Unpack(LodRange.PackDistances(1e6f, float.PositiveInfinity)));
        Object.Destroy(root.gameObject);
    }

    [Fact]
    public void DispatchRoundsUpAndSplitsPast65535()
    {
        // 1000 / 64 is 15.6, which rounds up to 16, while 1024 fits exactly in 16.
        Assert.Equal(16, ComputeDispatch.GetThreadGroupCount(1000, 64));
        Assert.Equal(16, ComputeDispatch.GetThreadGroupCount(1024, 64));
        Assert.Equal(0, ComputeDispatch.GetThreadGroupCount(0, 64));

        (int, int) Dimensions(int groups)
        {
            ComputeDispatch.GetDimensions(groups, out var x, out var y);
            return (x, y);
        }
        // 70000 groups need ceil(70000 / 65535) = 2 rows, and int.MaxValue / 65535 is about
        // 32768.5, so 32769 rows; 0 groups still give a 1 by 1 dispatch.
        Assert.Equal((65535, 2), Dimensions(70000));
        Assert.Equal((65535, 1), Dimensions(65535));
        Assert.Equal((1, 1), Dimensions(0));
        Assert.Equal((65535, 32769), Dimensions(int.MaxValue));
    }
}
