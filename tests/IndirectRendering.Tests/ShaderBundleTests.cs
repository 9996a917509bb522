using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using IndirectRendering.Example;
using UnityEngine;
using Xunit;

namespace IndirectRendering.Tests;

// A renderer's shaders come from the embedded bundle; the newest renderer is Current.
public class ShaderBundleTests
{
    [Fact]
    public void DefaultRendererUsesEmbeddedShadersAndIsCurrentUntilItsDispose()
    {
        var older = new IndirectRenderer(new InstanceOverrideStore<Vector4>());
        Assert.Same(older, IndirectRenderer.Current);
        // Jobs run as managed code here, so they are not bursted.
        Assert.False(BurstLibrary.JobsAreBursted);
        Assert.True(MultiDraw.Supported);

        // Kernel indices follow the sources' #pragma kernel order, group sizes their [numthreads].
        var shaders = IndirectRendererShaders.LoadEmbedded();
        Assert.Equal("PieceFrustumCull", shaders.FrustumCullShader.name);
        Assert.Equal("DepthSort", shaders.DepthSortShader.name);
        Assert.Equal("Hidden/VPO/ShadowCascadeCapture", shaders.ShadowCascadeCaptureShader.name);
        // Indices restart at 0 for DepthSort, since each shader numbers its own kernels.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0, 1 }, new[]
        {
            shaders.ScatterInstancesKernel, shaders.CopyInstancesKernel, shaders.ClearInstanceCountsKernel,
            shaders.ViewCullKernel, shaders.ShadowFrustumCullKernel, shaders.ClearShadowReceiverMapKernel,
            shaders.BuildShadowDepthTilesKernel, shaders.ScatterShadowReceiversKernel,
            shaders.BuildShadowReceiverMipsKernel, shaders.PrepareMultiDrawArgumentsKernel,
            shaders.DepthSortCameraViewKernel, shaders.DepthSortShadowCascadesKernel,
        });
        Assert.Equal(new[] { 64, 64, 64, 64, 64, 64 }, new[]
        {
            shaders.ShadowFrustumCullGroupSize, shaders.ViewCullGroupSize, shaders.ClearInstanceCountsGroupSize,
            shaders.ScatterInstancesGroupSize, shaders.CopyInstancesGroupSize, shaders.ClearShadowReceiverMapGroupSize,
        });
        Assert.Equal(new Vector2Int(8, 8), shaders.ScatterShadowReceiversGroupSize);

        // The renderer dispatches on those shaders.
        var batch = Scene.Batch(Scene.Cube());
        // Component id 1, with a packed LOD window of 0 to 1000 around the point 10 units ahead.
        older.Register(batch, 1, Matrix4x4.TRS(new Vector3(0, 0, 10), Quaternion.identity, Vector3.one),
            new Vector4(0, 0, 10, LodRange.PackDistances(0, 1000)), 0);
        // The frame is advanced before Render so the recorded dispatches carry the frame number
        // checked below.
        Time.AdvanceFrame();
        older.Render(Scene.Camera(), Scene.Light(LightType.Directional, Vector3.zero, Vector3.down), new List<Light>());
        Assert.Contains(shaders.FrustumCullShader.Dispatches,
            dispatch => dispatch.Frame == Time.frameCount && dispatch.KernelName == "ViewCull");

        var newer = new IndirectRenderer(new InstanceOverrideStore<Vector4>());
        Assert.Same(newer, IndirectRenderer.Current);
        // Disposing the older renderer leaves Current on the newer one, and only disposing the
        // newer one clears it to null.
        older.Dispose();
        Assert.Same(newer, IndirectRenderer.Current);
        newer.Dispose();
        Assert.Null(IndirectRenderer.Current);
    }

    [Theory]
    [InlineData("PieceFrustumCull.compute", "PrepareMultiDrawArguments")]
    [InlineData("DepthSort.compute", "DepthSortShadowCascades")]
    public void BundleWithoutAKernelFailsAtConstruction(string file, string kernel)
    {
        // Each case cuts the last kernel of one of the two sources.
        var bundle = AssetBundle.LoadFromMemory(EmbeddedBundleWithout(file, "#pragma kernel " + kernel));
        var error = Assert.ThrowsAny<ArgumentException>(() => IndirectRendererShaders.FromBundle(bundle));
        Assert.Contains(kernel, error.Message);
    }

    // The embedded bundle's sources, repacked with one line of one file removed.
    static byte[] EmbeddedBundleWithout(string file, string line)
    {
        using var resource = typeof(IndirectRendererShaders).Assembly
            .GetManifestResourceStream("IndirectRendering.indirect_renderer");
        using var source = new ZipArchive(resource, ZipArchiveMode.Read);
        var output = new MemoryStream();
        // The target is opened with leaveOpen true and closed before ToArray, since the archive
        // writes its directory when disposed and the stream must stay readable afterwards.
        using (var target = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            foreach (var entry in source.Entries)
            {
                using var reader = new StreamReader(entry.Open());
                var text = reader.ReadToEnd();
                // Entries are matched by file name, not by full path.
                if (entry.Name == file)
                {
                    // Asserting that the line is there first keeps the test from passing on a
                    // source that never had it; the line must end in \n to match.
                    Assert.Contains(line + "\n", text);
                    text = text.Replace(line + "\n", "");
                }
                // Every entry is written back as text under its full name.
                using var writer = new StreamWriter(target.CreateEntry(entry.FullName).Open());
                writer.Write(text);
            }
        }
        return output.ToArray();
    }
}
