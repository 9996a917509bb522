/*
 * Checks the renderer's culling for extra views and its frame control. Queued views are culled
 * after the camera and the light rows, and each callback receives its row, or -1 when no cull
 * happens. CullViewsNow culls views straight away into rows starting at 5. Draws for a row can
 * then be submitted as they are, or with a replacement shader through an executed command buffer.
 * Further tests cover SkipFrame, turning the renderer off and on, the minimum screen fraction and
 * closing and resetting registrations, mostly by inspecting the cull shader's recorded dispatches
 * and the Graphics submissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IndirectRendering.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace IndirectRendering.Tests;

// Queued views, views culled at once, and frame control.
public class ViewTests : RendererTest
{
    // A batch ahead of each test's own, so an entry offset tells row * batch count + batch
    // from row + batch even when this class runs alone.
    static ViewTests() => Scene.Batch(Scene.Cube());

    static readonly Vector3 Center = new Vector3(0, 0, 10);

    /// <summary>
    /// A new view is built from the test camera on every access.
    /// </summary>
    IndirectView View => IndirectView.FromCamera(Camera, 1);

    /// <summary>
    /// Last recorded dispatch of the named kernel on the frustum cull shader. It throws if that
    /// kernel was never dispatched.
    /// </summary>
    static ComputeDispatchRecord LastDispatch(string kernel) =>
        IndirectRendererShaders.LoadEmbedded().FrustumCullShader.Dispatches.Last(d => d.KernelName == kernel);

    /// <summary>
    /// The value bound to the named property for that dispatch.
    /// </summary>
    static object Value(ComputeDispatchRecord dispatch, string name) =>
        dispatch.Values[Shader.PropertyToID(name)];

    /// <summary>
    /// A one-pass shader. The name keeps each replacement shader distinct, so materials can be told
    /// apart by their shader.
    /// </summary>
    static Shader ReplacementShader(string name) =>
        Shader.FromSource($"Shader \"Tests/{name}\" {{ SubShader {{ Pass {{ Name \"Main\" }} }} }}");

    int Cube(Vector3 position, Material material = null, int layer = 0)
    {
        var batch = Scene.Batch(Scene.Cube(), material, layer);
        Renderer.Register(batch, 1, At(position), Lod(position), 0);
        return batch;
    }

    [Fact]
    public void A_queued_view_gets_its_row_and_draws_it()
    {
        var batch = Cube(Center);
        var shader = ReplacementShader("Replacement");
        var row = -2;
        Renderer.QueueView(View, r =>
        {
            // Row 5 is the first row after row 0 and the four sun cascade rows, since this test
            // has no local lights.
            row = r;
            Renderer.SubmitViewDraws(r, Camera);
            Renderer.RenderViewWithShader(r, Camera, shader);
        });
        Frame();

        Assert.Equal(5, row);
        var entry = 5 * BatchDefinitions.Count + batch;
        Assert.Equal(entry, Draws().Last().StartCommand);
        // RenderViewWithShader submits its draws as a single executed command buffer, apart from
        // the direct draw submitted by SubmitViewDraws.
        var executed = Assert.Single(Graphics.Submissions, s => s.Kind == "ExecuteCommandBuffer");
        var draw = executed.Commands.Single(c => c.Method == "DrawMeshInstancedIndirect");
        Assert.Same(shader, draw.Arg<Material>(2).shader);
        // The replacement draw reads the same entry as the direct draw, at 20 bytes per entry.
        Assert.Equal(entry * 20, draw.Arg<int>(5));
    }

    [Fact]
    public void Queued_views_get_minus_one_without_a_cull()
    {
        var rows = new List<int>();
        // No instances, so nothing is culled.
        Renderer.QueueView(View, rows.Add);
        Frame();
        // Disabled: answered at once.
        Renderer.SetEnabled(false);
        Renderer.QueueView(View, rows.Add);
        Assert.Equal(new[] { -1, -1 }, rows);
    }

    [Fact]
    public void A_throwing_callback_spares_the_rest_and_views_queued_inside_wait_a_frame()
    {
        Cube(Center);
        var rows = new List<int>();
        // The first callback throws. The second must still run and get row 6, the row after the
        // first view's row 5.
        Renderer.QueueView(View, _ => throw new InvalidOperationException("test"));
        Renderer.QueueView(View, row =>
        {
            rows.Add(row);
            // A view queued from inside a callback is not culled in the same frame, so it gets row
            // 5 on the next one.
            Renderer.QueueView(View, rows.Add);
        });
        Frame();
        Assert.Equal(new[] { 6 }, rows);
        Frame();
        Assert.Equal(new[] { 6, 5 }, rows);
    }

    [Fact]
    public void RenderViewWithShader_keeps_one_replacement_per_material_and_shader_and_skips_hidden_layers()
    {
        var shared = new Material(Shader.Find("Standard"));
        var first = Cube(Center, shared);
        var second = Cube(new Vector3(2, 0, 10), shared);
        var own = Cube(new Vector3(-2, 0, 10));
        // This batch is on layer 5, which the camera mask hides, so no replacement draw is made
        // for it.
        Cube(new Vector3(0, 2, 10), layer: 5);
        Camera.cullingMask = ~(1 << 5);
        var shaderA = ReplacementShader("A");
        var shaderB = ReplacementShader("B");
        Renderer.QueueView(View, row =>
        {
            Renderer.RenderViewWithShader(row, Camera, shaderA);
            Renderer.RenderViewWithShader(row, Camera, shaderB);
        });
        Frame();

        // Replacement material of each drawn batch, per execution.
        var materials = Graphics.Submissions.Where(s => s.Kind == "ExecuteCommandBuffer")
            .Select(s => s.Commands.Where(c => c.Method == "DrawMeshInstancedIndirect")
                .ToDictionary(c => c.Arg<int>(5) / 20 - 5 * BatchDefinitions.Count,
                    c => c.Arg<Material>(2)))
            .ToList();
        Assert.Equal(new[] { first, second, own }, materials[0].Keys.OrderBy(b => b));
        // Batches that share a material share one replacement material for a given shader.
        Assert.Same(materials[0][first], materials[0][second]);
        Assert.NotSame(materials[0][first], materials[0][own]);
        Assert.Same(shaderA, materials[0][own].shader);
        // The second execution uses shader B, so the replacement materials are kept per material
        // and shader pair.
        Assert.Same(shaderB, materials[1][first].shader);
    }

    [Fact]
    public void CullViewsNow_culls_views_into_rows_from_five()
    {
        var batch = Cube(Center);
        var spot = Scene.Light(LightType.Spot, new Vector3(0, 3, 10), Vector3.down);
        Lights.Add(spot);
        Frame();
        Frame();
        Graphics.ClearRecords();

        // CullViewsNow only culls in a frame that has not been rendered yet, so the frame is
        // advanced first.
        Time.AdvanceFrame();
        Assert.Equal(5, Renderer.CullViewsNow(new[] { View, View }));
        // Rows from 5 were the spot light's, so its buffer comes off first.
        Assert.Equal(0, spot.commandBufferCount);
        var batchCount = BatchDefinitions.Count;
        Assert.Equal(2, Value(LastDispatch("ViewCull"), "_ViewCount"));
        var clear = LastDispatch("ClearInstanceCounts");
        // The clear covers just the two new view rows: it starts at entry 5 * batch count and
        // spans 2 * batch count entries.
        Assert.Equal(5 * batchCount, Value(clear, "_ClearDrawStart"));
        Assert.Equal(2 * batchCount, Value(clear, "_ClearDrawCount"));
        // SubmitViewDraws returns the number of draws submitted: one for the single cube on each
        // row.
        Assert.Equal(1, Renderer.SubmitViewDraws(5, Camera));
        Assert.Equal(1, Renderer.SubmitViewDraws(6, Camera));
        Assert.Equal(new[] { 5 * batchCount + batch, 6 * batchCount + batch },
            Draws().Select(d => d.StartCommand));
    }

    [Fact]
    public void CullViewsNow_refuses_without_instances_or_views_and_on_a_rendered_frame()
    {
        var views = new[] { View };
        Time.AdvanceFrame();
        Assert.Equal(-1, Renderer.CullViewsNow(views));
        Cube(Center);
        Assert.Equal(-1, Renderer.CullViewsNow(ReadOnlySpan<IndirectView>.Empty));
        Frame();
        // After Frame has already rendered the current frame, CullViewsNow refuses until time
        // moves on.
        Assert.Equal(-1, Renderer.CullViewsNow(views));
    }

    [Fact]
    public void SkipFrame_uploads_moves_without_drawing()
    {
        var batch = Scene.Batch(Scene.Cube());
        var instance = Scene.Instance(Center, 1000, batch);
        Frame();
        Graphics.ClearRecords();

        instance.transform.position = new Vector3(3, 0, 10);
        Time.AdvanceFrame();
        // SkipFrame still scatters the moved instance for this frame, but submits nothing.
        Renderer.SkipFrame();
        var scatter = LastDispatch("ScatterInstances");
        Assert.Equal(Time.frameCount, scatter.Frame);
        var data = new IndirectInstanceData[1];
        scatter.Buffers[Shader.PropertyToID("_ScatterInstances")].GetData(data);
        // Column 3 of the object-to-world matrix holds the translation, so it must show the new
        // position.
        Assert.Equal(new Vector3(3, 0, 10), (Vector3)data[0].ObjectToWorld.GetColumn(3));
        Assert.Empty(Graphics.Submissions);
    }

    [Fact]
    public void Disabling_detaches_shadows_answers_queued_views_and_stops_drawing()
    {
        Cube(Center);
        var spot = Scene.Light(LightType.Spot, new Vector3(0, 3, 10), Vector3.down);
        Lights.Add(spot);
        Frame();
        Frame();
        var rows = new List<int>();
        Renderer.QueueView(View, rows.Add);

        Renderer.SetEnabled(false);
        // Turning the renderer off answers views that are still queued with -1.
        Assert.Equal(new[] { -1 }, rows);
        Assert.Equal(0, Sun.commandBufferCount);
        Assert.Equal(0, spot.commandBufferCount);
        Graphics.ClearRecords();
        Frame();
        Assert.Empty(Graphics.Submissions);

        // Turning it on again brings back drawing on the next frame.
        Renderer.SetEnabled(true);
        Frame();
        Assert.NotEmpty(Draws());
    }

    [Fact]
    public void SetMinimumScreenFraction_reaches_the_view_cull()
    {
        Cube(Center);
        Renderer.SetMinimumScreenFraction(0.25f);
        Frame();
        // The fraction reaches the cull unchanged as _MinimumScreenPercentage.
        Assert.Equal(0.25f, Value(LastDispatch("ViewCull"), "_MinimumScreenPercentage"));
    }

    [Fact]
    public void Closed_registrations_hold_until_ResetScene_drops_instances_and_reopens()
    {
        var mesh = Scene.Cube();
        var batch = Scene.Batch(mesh);
        var handle = Renderer.Register(batch, 1, At(Center), Lod(Center), 0);
        Renderer.CloseRegistrations();
        // Once registrations are closed, a new registration returns an invalid handle.
        Assert.False(Renderer.Register(batch, 1, At(Center), Lod(Center), 0).IsValid);
        Renderer.Unregister(ref handle);
        Frame();
        // Unregistering while closed has no effect yet, so the instance is still drawn.
        Assert.Single(Draws(), d => d.RenderParams.shadowCastingMode == ShadowCastingMode.Off);

        // ResetScene drops all instances and takes the sun's cascade buffers off.
        Renderer.ResetScene();
        Assert.Equal(0, Sun.commandBufferCount);
        Graphics.ClearRecords();
        Frame();
        Assert.Empty(Draws());
        // With no instances, the frame runs no view cull.
        Assert.DoesNotContain(IndirectRendererShaders.LoadEmbedded().FrustumCullShader.Dispatches,
            d => d.Frame == Time.frameCount && d.KernelName == "ViewCull");
        // Registrations reopen, and batch ids still name their definitions.
        Assert.True(Renderer.Register(batch, 1, At(Center), Lod(Center), 0).IsValid);
        Frame();
        var draw = Assert.Single(Draws(), d => d.RenderParams.shadowCastingMode == ShadowCastingMode.Off);
        // Row 0 starts at entry 0, so StartCommand equals the batch id, and the batch still draws
        // with its original mesh.
        Assert.Equal(batch, draw.StartCommand);
        Assert.Same(mesh, draw.Mesh);
    }
}
