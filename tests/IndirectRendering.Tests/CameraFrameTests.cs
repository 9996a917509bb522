using System.Linq;
using IndirectRendering.Collections;
using IndirectRendering.Example;
using UnityEngine;
using Xunit;

namespace IndirectRendering.Tests;

// A camera frame: the CPU cull's draws and the GPU view cull dispatch.
public class CameraFrameTests : RendererTest
{
    static readonly int InstanceCountId = Shader.PropertyToID("_InstanceCount");

    static ComputeDispatchRecord ViewCull() =>
        IndirectRendererShaders.LoadEmbedded().FrustumCullShader.Dispatches
            .SingleOrDefault(d => d.KernelName == "ViewCull" && d.Frame == Time.frameCount);

    GenerationalHandle Add(int batch, Vector3 position, float lodEnd = 1000) =>
        Renderer.Register(batch, -1, At(position), Lod(position, 0, lodEnd), 0);

    [Fact]
    public void RenderDrawsTheBatchesTheCullKeeps()
    {
        var mesh = Scene.Cube();
        int ahead = Scene.Batch(mesh), behind = Scene.Batch(mesh), pastLod = Scene.Batch(mesh),
            around = Scene.Batch(mesh);
        Add(ahead, new Vector3(1, 0, 10));
        Add(behind, new Vector3(0, 0, -10));
        // A LOD end of 50 reaches 43.3 at 60 degrees, short of 100 (in a cell of its own).
        Add(pastLod, new Vector3(0, 0, 100), 50);
        var last = Add(around, new Vector3(0, 0, 0.2f));
        Frame();

        // Row 0's entry for batch b is 0 * batch count + b.
        var draws = CameraDraws();
        Assert.Equal(new[] { ahead, around }, draws.Select(d => d.StartCommand));
        Assert.All(draws, d => Assert.Equal(1, d.CommandCount));
        // Sort bounds sit on the camera's forward axis at the distance of the batch's nearest
        // point, (0.5, 0, 9.5), or 0.1 past the near plane when the camera is inside it.
        Assert.True(new Vector3(0, 0, Mathf.Sqrt(9.5f * 9.5f + 0.25f)) == draws[0].RenderParams.worldBounds.center);
        Assert.True(new Vector3(0, 0, 0.4f) == draws[1].RenderParams.worldBounds.center);
        Assert.All(draws, d => Assert.True(Vector3.one * 0.01f == d.RenderParams.worldBounds.size));

        var cull = ViewCull();
        Assert.Equal((int)last.Index + 1, cull.Values[InstanceCountId]);
        Assert.True(cull.X * 64 >= 4);
    }

    [Fact]
    public void ViewCullScansToTheHighWaterMarkAndStopsWithNoLiveInstances()
    {
        var batch = Scene.Batch(Scene.Cube());
        var handles = Enumerable.Range(0, 65).Select(i => Add(batch, new Vector3(0, 0, 10 + i))).ToArray();
        var highWaterMark = (int)handles.Max(h => h.Index) + 1;
        Renderer.Unregister(ref handles[0]);
        Frame();

        // Released slots stay in the scan: 65 slots need two groups of 64.
        var cull = ViewCull();
        Assert.Equal(highWaterMark, cull.Values[InstanceCountId]);
        Assert.Equal((2, 1), (cull.X, cull.Y));
        Assert.Single(CameraDraws());

        foreach (var index in Enumerable.Range(1, 64))
            Renderer.Unregister(ref handles[index]);
        Graphics.ClearRecords();
        Frame();

        Assert.Null(ViewCull());
        Assert.Empty(Draws());
    }
}
