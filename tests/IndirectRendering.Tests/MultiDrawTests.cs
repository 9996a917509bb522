using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IndirectRendering.Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace IndirectRendering.Tests;

// Shadow casters whose material resolves to a multi-draw material are drawn through GfxPluginMDI.
public class MultiDrawTests : RendererTest
{
    const int BaseEvent = 0x4D440000;
    const int PrepareEvent = BaseEvent + 256;
    const int ArgsOffsetBytesOffset = 16, MaxDrawCountOffset = 20;

    static readonly Dictionary<Material, Material> MultiDrawMaterials = new Dictionary<Material, Material>();

    // Resolves only this class's materials; batches other tests defined stay per-batch.
    static bool Resolve(Material material, out Material multiDrawMaterial, out MultiDrawCasterParameters parameters)
    {
        parameters = default;
        return MultiDrawMaterials.TryGetValue(material, out multiDrawMaterial);
    }

    public MultiDrawTests() : base(new IndirectRendererSettings { MultiDrawCasterResolver = Resolve }) { }

    static Material Standard() => new Material(Shader.Find("Standard"));

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void RenderEvent(int eventId, IntPtr data);

    // (material, event id, first argument entry, max draw count) of each multi-draw: the draw,
    // then the plug-in event with its parameter block.
    static (Material, int, int, int)[] MultiDraws(CommandBuffer buffer) => buffer.Commands
        .Zip(buffer.Commands.Skip(1))
        .Where(pair => pair.First.Method == nameof(CommandBuffer.DrawProceduralIndirect))
        .Select(pair => (pair.First.Arg<Material>(2), pair.Second.Arg<int>(1),
            Marshal.ReadInt32(pair.Second.Arg<IntPtr>(2), ArgsOffsetBytesOffset) / 20,
            Marshal.ReadInt32(pair.Second.Arg<IntPtr>(2), MaxDrawCountOffset)))
        .ToArray();

    static Material[] BatchDraws(CommandBuffer buffer) => buffer.Commands
        .Where(command => command.Method == nameof(CommandBuffer.DrawMeshInstancedIndirect))
        .Select(command => command.Arg<Material>(2)).ToArray();

    [Fact]
    public void ResolvedCastersDrawAsCountedMultiDrawsInQueueOrder()
    {
        var readable = Scene.Cube();
        var uploaded = Scene.Cube();
        uploaded.UploadMeshData(true);
        Material lateA = Standard(), lateB = Standard(), early = Standard(), plain = Standard();
        var queue2450 = new Material(Shader.Find("Standard")) { renderQueue = 2450 };
        var queue2000 = new Material(Shader.Find("Standard")) { renderQueue = 2000 };
        MultiDrawMaterials[lateA] = queue2450;
        MultiDrawMaterials[lateB] = queue2450;
        MultiDrawMaterials[early] = queue2000;
        // The 2450 group is made first; the 2000 group still draws first.
        var batches = new[] { Scene.Batch(readable, lateA), Scene.Batch(uploaded, lateB),
            Scene.Batch(uploaded, early), Scene.Batch(readable, plain) };
        // The early group's caster stands out of the spot light's range.
        var positions = new[] { new Vector3(0, 0, 10), new Vector3(1, 0, 12), new Vector3(10, 0, 40), new Vector3(-1, 0, 11) };
        for (var i = 0; i < batches.Length; i++)
            Renderer.Register(batches[i], i + 1, At(positions[i]), Lod(positions[i]), 0);
        var spot = Scene.Light(LightType.Spot, new Vector3(0, 6, 11), Vector3.down);
        spot.range = 12;
        spot.spotAngle = 60;
        Lights.Add(spot);
        Lights.Add(Scene.Light(LightType.Point, new Vector3(0, 2, 11), Vector3.forward));
        // Local shadow buffers are attached from the second frame on, once the cascades are.
        Frame();
        Frame();
        Assert.True(MultiDraw.Supported);

        // Cascades: cascade 0 prepares all cascades (X = cascade count), then two barriers.
        var cascades = Sun.GetCommandBuffers(LightEvent.BeforeShadowMapPass);
        var commands = cascades[0].Commands;
        var shaders = IndirectRendererShaders.LoadEmbedded();
        var prepare = commands.Single(command => command.Method == nameof(CommandBuffer.DispatchCompute) &&
            ReferenceEquals(command.Args[0], shaders.FrustumCullShader) && command.Args[1] is int kernel &&
            kernel == shaders.PrepareMultiDrawArgumentsKernel);
        Assert.Equal(cascades.Length, prepare.Arg<int>(2));
        var after = commands.SkipWhile(command => command != prepare).Skip(1).Take(2).ToArray();
        Assert.All(after, command => Assert.Equal(PrepareEvent, command.Arg<int>(1)));
        // Argument entries: row * 3 caster batches + the group's first (2450 group 0, 2000 group 2).
        for (var cascade = 0; cascade < cascades.Length; cascade++)
        {
            var row = 1 + cascade;
            Assert.Equal(new[] { (queue2000, BaseEvent, row * 3 + 2, 1), (queue2450, BaseEvent, row * 3, 2) },
                MultiDraws(cascades[cascade]));
            Assert.Equal(new[] { plain }, BatchDraws(cascades[cascade]).Intersect(new[] { lateA, lateB, early, plain }));
        }

        // Local rows: the prepare runs now over all 7 rows (spot 1, point 6); the spot buffer has
        // its barriers and draws only the group in its range.
        var localPrepare = shaders.FrustumCullShader.Dispatches.Single(dispatch =>
            dispatch.Frame == Time.frameCount && dispatch.KernelName == "PrepareMultiDrawArguments");
        Assert.Equal(7, localPrepare.X);
        var spotBuffer = spot.GetCommandBuffers(LightEvent.BeforeShadowMapPass).Single();
        Assert.Equal(new[] { PrepareEvent, PrepareEvent }, spotBuffer.Commands.Take(2).Select(command => command.Arg<int>(1)));
        Assert.Equal(new[] { (queue2450, BaseEvent, 5 * 3, 2) }, MultiDraws(spotBuffer));
        Assert.Equal(new[] { plain }, BatchDraws(spotBuffer).Intersect(new[] { lateA, lateB, early, plain }));

        // Running the recorded plug-in events as Unity would: the plug-in finds every parameter
        // block sound, and its log reaches Debug.Log through the native callback.
        var events = cascades.Concat(new[] { spotBuffer }).SelectMany(buffer => buffer.Commands)
            .Where(command => command.Method == nameof(CommandBuffer.IssuePluginEventAndData)).ToArray();
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            var run = Marshal.GetDelegateForFunctionPointer<RenderEvent>(events[0].Arg<IntPtr>(0));
            foreach (var command in events)
                run(command.Arg<int>(1), command.Arg<IntPtr>(2));
            Assert.Equal("", log.ToString());
            run(BaseEvent, IntPtr.Zero);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal($"IndirectRendering: GfxPluginMDI stand-in: error: event {BaseEvent}: draw with null parameter block",
            log.ToString().Trim());
    }

    [Fact]
    public void UploadedMeshPacksTheSameCasterGeometryAsAReadableOne()
    {
        var readable = new CasterGeometryBuffer();
        var uploaded = new CasterGeometryBuffer();
        var mesh = Scene.Cube();
        Assert.True(readable.TryGetIndexRange(mesh, 0, out var readableRange));
        mesh.UploadMeshData(true);
        Assert.True(uploaded.TryGetIndexRange(mesh, 0, out var uploadedRange));
        Assert.Equal(readableRange, uploadedRange);
        readable.Upload();
        uploaded.Upload();
        Assert.Equal(readable.VertexBuffer.Bytes.ToArray(), uploaded.VertexBuffer.Bytes.ToArray());
        Assert.Equal(readable.TexcoordBuffer.Bytes.ToArray(), uploaded.TexcoordBuffer.Bytes.ToArray());
        Assert.Equal(readable.IndexBuffer.Bytes.ToArray(), uploaded.IndexBuffer.Bytes.ToArray());
        readable.Release();
        uploaded.Release();
    }
}
