/*
 * Checks the shadow command buffers that a frame leaves on lights, by reading back their recorded
 * commands. Each test registers cubes, runs one or two frames and then looks at the buffers: which
 * kernels they dispatch, in what order, which shadow pass they belong to and which argument entry
 * each indirect draw reads. Directional cascades use rows 1 to 4, a spot light the next row and a
 * point light six rows after that. The tests also check how these buffers follow changes in the
 * cascade count, the lights, the light layers and the registered casters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IndirectRendering.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace IndirectRendering.Tests;

// Directional cascades and spot and point light shadows, read off the lights' command
// buffers.
public class ShadowTests : RendererTest
{
    // A batch ahead of each test's own, so an entry offset tells row * batch count + batch
    // from row + batch even when this class runs alone.
    static ShadowTests() => Scene.Batch(Scene.Cube());

    /// <summary>
    /// The order in which every cascade buffer must dispatch these kernels. Dispatched throws if it
    /// meets a kernel missing from this list.
    /// </summary>
    static readonly string[] Kernels =
    {
        "ClearInstanceCounts", "ClearShadowReceiverMap", "BuildShadowDepthTiles",
        "ScatterShadowReceivers", "BuildShadowReceiverMips", "ShadowFrustumCull",
        "DepthSortShadowCascades",
    };

    /// <summary>
    /// Placement for the test cubes, and the expected centre of the placeholder draw's bounds.
    /// </summary>
    static readonly Vector3 Center = new Vector3(0, 0, 10);

    // The kernels a buffer dispatches, in order.
    static List<string> Dispatched(CommandBuffer buffer) => buffer.Commands
        .Where(c => c.Method == "DispatchCompute")
        .Select(c => Kernels.First(kernel => c.Arg<ComputeShader>(0).HasKernel(kernel) &&
            c.Arg<ComputeShader>(0).FindKernel(kernel) == c.Arg<int>(1)))
        .ToList();

    /// <summary>
    /// Argument 5 of DrawMeshInstancedIndirect is the byte offset of the draw's entry in the
    /// argument buffer.
    /// </summary>
    static List<int> DrawOffsets(CommandBuffer buffer) => buffer.Commands
        .Where(c => c.Method == "DrawMeshInstancedIndirect").Select(c => c.Arg<int>(5)).ToList();

    // Byte offset of a 20-byte argument entry: row * batch count + batch.
    static int Offset(int row, int batch) => (row * BatchDefinitions.Count + batch) * 20;

    /// <summary>
    /// Takes the value from the first SetComputeIntParam call that sets the named property. First
    /// throws if the buffer never sets it.
    /// </summary>
    static int IntParam(CommandBuffer buffer, string name) => buffer.Commands
        .First(c => c.Method == "SetComputeIntParam" && c.Arg<int>(1) == Shader.PropertyToID(name))
        .Arg<int>(2);

    /// <summary>
    /// One buffer per directional cascade, attached before the shadow map pass.
    /// </summary>
    static CommandBuffer[] Cascades(Light light) =>
        light.GetCommandBuffers(LightEvent.BeforeShadowMapPass);

    /// <summary>
    /// Makes a new batch and registers one instance of it at the given position, so each cube has
    /// its own batch id to look for in draw offsets.
    /// </summary>
    int Cube(Vector3 position, int layer = 0, Material material = null)
    {
        var batch = Scene.Batch(Scene.Cube(), material, layer);
        Renderer.Register(batch, 1, At(position), Lod(position), 0);
        return batch;
    }

    /// <summary>
    /// Worked example for Offset: with 10 batch definitions, cascade 0 of batch 3 reads row 1,
    /// which is (1 * 10 + 3) * 20 = 260 bytes.
    /// </summary>
    [Fact]
    public void Render_records_the_cascades_on_the_sun_and_a_placeholder_draw()
    {
        var batch = Scene.Batch(Scene.Cube());
        var handle = Renderer.Register(batch, 1, At(Center), Lod(Center), 0);
        Frame();

        var cascades = Cascades(Sun);
        Assert.Equal(QualitySettings.shadowCascades, cascades.Length);
        var methods = cascades[0].Commands.Select(c => c.Method).ToList();
        // If no DrawProcedural is recorded, IndexOf returns -1 and the next line throws, so the
        // capture draw must be present.
        var capture = methods.IndexOf("DrawProcedural");
        // The capture draw must be framed by binding a random write target before it and clearing
        // the targets after it.
        Assert.Equal("SetRandomWriteTarget", methods[capture - 1]);
        Assert.Equal("ClearRandomWriteTargets", methods[capture + 1]);
        Assert.Equal(Kernels, Dispatched(cascades[0]));
        // The shadow cull takes its group counts from a buffer.
        Assert.IsType<GraphicsBuffer>(cascades[0].Commands.Where(c => c.Method == "DispatchCompute")
            .ElementAt(Array.IndexOf(Kernels, "ShadowFrustumCull")).Args[2]);
        var shadowCasterPass = new Material(Shader.Find("Standard")).FindPass("ShadowCaster");
        for (var cascade = 0; cascade < cascades.Length; cascade++)
        {
            // Cascade n is tagged with the DirectionalCascade0 flag shifted left by n, so buffer 2
            // maps to DirectionalCascade2.
            Assert.Equal((ShadowMapPass)((int)ShadowMapPass.DirectionalCascade0 << cascade),
                Sun.GetShadowMapPass(LightEvent.BeforeShadowMapPass, cascades[cascade]));
            var draw = cascades[cascade].Commands.Single(c => c.Method == "DrawMeshInstancedIndirect");
            // Argument 3 is the pass index, so the cascade draw has to use the Standard shader's
            // ShadowCaster pass.
            Assert.Equal(shadowCasterPass, draw.Arg<int>(3));
            // Cascade n reads its entries from row 1 + n, which leaves row 0 to the camera.
            Assert.Equal(Offset(1 + cascade, batch), draw.Arg<int>(5));
        }
        // The placeholder draws no instances, in the bounds row 1 culled.
        var placeholder = Assert.Single(Draws(),
            d => d.RenderParams.shadowCastingMode == ShadowCastingMode.ShadowsOnly);
        // An argument buffer of all zero bytes asks for no instances, so this draw only adds
        // bounds for the shadow pass.
        Assert.All(placeholder.ArgsBuffer.Bytes.ToArray(), b => Assert.Equal(0, b));
        Assert.Equal(new Bounds(Center, Vector3.one), placeholder.RenderParams.worldBounds);

        // Once the last instance is unregistered, the next frame takes the cascade buffers off the
        // sun.
        Renderer.Unregister(ref handle);
        Frame();
        Assert.Empty(Cascades(Sun));
    }

    /// <summary>
    /// Changes the global cascade count, so the finally block puts back 4, the value the other
    /// tests expect.
    /// </summary>
    [Fact]
    public void Cascade_buffers_follow_the_cascade_count_and_the_light()
    {
        var batch = Cube(Center);
        try
        {
            QualitySettings.shadowCascades = 2;
            Frame();
            var cascades = Cascades(Sun);
            Assert.Equal(2, cascades.Length);
            // The cull clears and the depth sort covers two cascade rows.
            Assert.Equal(2 * BatchDefinitions.Count, IntParam(cascades[0], "_ClearDrawCount"));
            // The last dispatch is DepthSortShadowCascades, and its group count of 2 * batch count
            // gives one group per entry in the two cascade rows.
            Assert.Equal(2 * BatchDefinitions.Count, cascades[0].Commands
                .Last(c => c.Method == "DispatchCompute").Arg<int>(2));
            // Cascade 1 reads row 2 for the one cube.
            Assert.Equal(new[] { Offset(2, batch) }, DrawOffsets(cascades[1]));

            // Counts are clamped to 1..4.
            QualitySettings.shadowCascades = 0;
            Frame();
            Assert.Single(Cascades(Sun));
            QualitySettings.shadowCascades = 9;
            Frame();
            Assert.Equal(4, Cascades(Sun).Length);

            // Handing a different light to Render moves the cascades from the sun to that light.
            var moon = Scene.Light(LightType.Directional, Vector3.zero, Vector3.down);
            Time.AdvanceFrame();
            Renderer.Render(Camera, moon, Lights);
            Assert.Empty(Cascades(Sun));
            Assert.Equal(4, Cascades(moon).Length);
        }
        finally
        {
            QualitySettings.shadowCascades = 4;
        }
    }

    [Fact]
    public void Cascades_draw_only_casters_on_the_lights_layers()
    {
        // Three cubes: a caster on layer 0, one on layer 3, which the sun's mask leaves out, and
        // one whose material has no ShadowCaster pass.
        var caster = Cube(Center);
        Cube(new Vector3(2, 0, 10), layer: 3);
        var noCasterPass = Shader.FromSource(
            "Shader \"Tests/NoShadowCaster\" { SubShader { Pass { Name \"ForwardBase\" } } }");
        Cube(new Vector3(-2, 0, 10), material: new Material(noCasterPass));
        Sun.cullingMask = ~(1 << 3);
        Frame();

        // Only the first cube gets a cascade draw.
        Assert.Equal(new[] { Offset(1, caster) }, DrawOffsets(Cascades(Sun)[0]));
        // All three cubes still get a main view draw with shadow casting off, because shadows are
        // drawn from the light buffers.
        Assert.Equal(3, Draws().Count(d => d.RenderParams.shadowCastingMode == ShadowCastingMode.Off));
    }

    [Fact]
    public void Render_records_spot_and_point_shadows_for_lights_in_view()
    {
        var batch = Cube(Center);
        var spot = Scene.Light(LightType.Spot, new Vector3(0, 3, 10), Vector3.down);
        var point = Scene.Light(LightType.Point, new Vector3(2, 0, 10), Vector3.forward);
        // This light sits far behind the camera, so it gets no shadow buffers at all.
        var behind = Scene.Light(LightType.Spot, new Vector3(0, 0, -100), Vector3.down);
        Lights.AddRange(new[] { spot, point, behind });
        // The first shadow frame attaches the sun's cascades, which releases the local buffers,
        // so they are attached on the second.
        Frame();
        Frame();

        var spotBuffer = Assert.Single(spot.GetCommandBuffers(LightEvent.BeforeShadowMapPass));
        Assert.Equal(ShadowMapPass.Spotlight,
            spot.GetShadowMapPass(LightEvent.BeforeShadowMapPass, spotBuffer));
        // The spot light takes row 5, the first row after the four cascades.
        Assert.Equal(new[] { Offset(5, batch) }, DrawOffsets(spotBuffer));
        // The shared buffer, then one per cube face at rows 6 to 11.
        var buffers = point.GetCommandBuffers(LightEvent.AfterShadowMap);
        // One shared buffer, then one buffer for each of the six cube faces.
        Assert.Equal(7, buffers.Length);
        for (var face = 0; face < 6; face++)
        {
            var commands = buffers[1 + face].Commands;
            Assert.Equal((CubemapFace)face, commands.Single(c => c.Method == "SetRenderTarget")
                .Arg<RenderTargetIdentifier>(0).cubeFace);
            // A 90 degree projection has cot 45° = 1 on both axes.
            var projection = commands.Single(c => c.Method == "SetViewProjectionMatrices")
                .Arg<Matrix4x4>(1);
            Assert.Equal(1, projection.m00, 4);
            Assert.Equal(1, projection.m11, 4);
            // Every draw on a face reads that face's own row.
            Assert.All(DrawOffsets(buffers[1 + face]), o => Assert.Equal(Offset(6 + face, batch), o));
        }
        // The cube lies on the light's -X side.
        Assert.Equal(new[] { Offset(7, batch) }, DrawOffsets(buffers[2]));
        // The light outside the view has no buffers attached at all.
        Assert.Equal(0, behind.commandBufferCount);
    }

    [Fact]
    public void A_moved_point_light_centres_every_face_on_its_new_position()
    {
        Cube(Center);
        var point = Scene.Light(LightType.Point, new Vector3(2, 0, 10), Vector3.forward);
        Lights.Add(point);
        Frame();
        Frame();

        // The move takes effect without a second frame, so the face buffers are recorded again on
        // the very next frame.
        point.transform.position = new Vector3(5, 0, 10);
        Frame();
        var buffers = point.GetCommandBuffers(LightEvent.AfterShadowMap);
        for (var face = 0; face < 6; face++)
        {
            var view = buffers[1 + face].Commands.Single(c => c.Method == "SetViewProjectionMatrices")
                .Arg<Matrix4x4>(0);
            // Each face's view matrix must send the light's new position to the origin.
            Assert.True(view.MultiplyPoint3x4(point.transform.position).sqrMagnitude < 1e-6f);
        }
    }

    [Fact]
    public void A_caster_added_near_a_light_joins_its_recorded_draws()
    {
        var near = Cube(Center);
        // At z = 60 this batch starts out of the spot light's reach and gets no draw.
        var far = Cube(new Vector3(0, 0, 60));
        var spot = Scene.Light(LightType.Spot, new Vector3(0, 3, 10), Vector3.down);
        Lights.Add(spot);
        Frame();
        Frame();
        // The buffer is kept in a variable so the test can see that the same attached buffer is
        // recorded again, not swapped for a new one.
        var buffer = Assert.Single(spot.GetCommandBuffers(LightEvent.BeforeShadowMapPass));
        Assert.Equal(new[] { Offset(5, near) }, DrawOffsets(buffer));

        var position = new Vector3(1, 0, 10);
        // A second instance of the far batch, placed next to the spot light.
        Renderer.Register(far, 2, At(position), Lod(position), 0);
        Frame();
        // The new draw is appended after the near cube's draw, in batch order.
        Assert.Equal(new[] { Offset(5, near), Offset(5, far) }, DrawOffsets(buffer));
    }

    [Fact]
    public void A_dropped_light_loses_its_buffers_and_rows()
    {
        Cube(Center);
        var spot = Scene.Light(LightType.Spot, new Vector3(0, 3, 10), Vector3.down);
        var point = Scene.Light(LightType.Point, new Vector3(2, 0, 10), Vector3.forward);
        Lights.AddRange(new[] { spot, point });
        Frame();
        var rows = new List<int>();
        // The queued view's row shows how many local light rows are still taken.
        var view = IndirectView.FromCamera(Camera, 1);
        // Queued views come after the local rows in use: 5 + 1 spot + 6 point rows.
        Renderer.QueueView(view, rows.Add);
        Frame();

        Lights.Remove(point);
        Renderer.QueueView(view, rows.Add);
        Frame();
        Assert.Equal(0, point.commandBufferCount);
        Assert.Single(spot.GetCommandBuffers(LightEvent.BeforeShadowMapPass));
        // With the point light: 5 + 1 spot + 6 point rows gives row 12. Without it, only the spot
        // row follows row 4, giving row 6.
        Assert.Equal(new[] { 12, 6 }, rows);
    }
}
