using System;
using System.Collections.Generic;
using System.Linq;
using IndirectRendering.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The renderer, BatchDefinitions, Time and the stand-in's records are process-wide, so tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IndirectRendering.Tests;

/// <summary>
/// A renderer with default settings on the stand-in, a camera at the origin looking down +Z, and
/// a directional light, as a host makes them. Each test starts with empty records and disposes
/// the renderer.
/// </summary>
public abstract class RendererTest : IDisposable
{
    protected readonly IndirectRenderer Renderer;
    protected readonly InstanceOverrideStore<Vector4> Overrides = new InstanceOverrideStore<Vector4>();
    protected readonly Camera Camera = Scene.Camera();
    protected readonly Light Sun = Scene.Light(LightType.Directional, Vector3.zero, new Vector3(0.3f, -1, 0.4f));
    protected readonly List<Light> Lights = new List<Light>();

    protected RendererTest(IndirectRendererSettings settings = null)
    {
        Renderer = new IndirectRenderer(Overrides, settings);
        Graphics.ClearRecords();
    }

    /// <summary>
    /// Starts a frame, as the host does, and renders it.
    /// </summary>
    protected void Frame()
    {
        Time.AdvanceFrame();
        Renderer.Render(Camera, Sun, Lights);
    }

    protected static Matrix4x4 At(Vector3 position) =>
        Matrix4x4.TRS(position, Quaternion.identity, Vector3.one);

    protected static Vector4 Lod(Vector3 reference, float start = 0, float end = 1000) =>
        new Vector4(reference.x, reference.y, reference.z, LodRange.PackDistances(start, end));

    protected static List<GraphicsSubmission> Draws() =>
        Graphics.Submissions.Where(submission => submission.Kind == "RenderMeshIndirect").ToList();

    /// <summary>
    /// The camera's draws, without the shadow placeholder draws, which use the shadow params.
    /// </summary>
    protected static List<GraphicsSubmission> CameraDraws() =>
        Draws().Where(draw => draw.RenderParams.shadowCastingMode == ShadowCastingMode.Off).ToList();

    public void Dispose() => Renderer.Dispose();
}
