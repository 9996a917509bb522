/*
 * Drives the renderer through registration, unregistration, overrides and moves, then reads back
 * what each frame sent. Scattered finds this frame's ScatterInstances dispatch on the frustum cull
 * shader and pairs each scattered slot with its instance record. CameraDraws gives the camera's
 * draw records. Each test changes state, calls Frame and asserts on these readbacks, so a change
 * made between frames must appear in the next frame's scatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IndirectRendering.Collections;
using IndirectRendering.Example;
using UnityEngine;
using Xunit;

namespace IndirectRendering.Tests;

// Batch definitions, registrations, the IndirectInstance component, overrides
// and moves, read from the scatter dispatch that carries instance data to the GPU.
public class RegistrationTests : RendererTest
{
    /// <summary>
    /// The top bit, which appears set on scattered slots after only an instance's override index
    /// changed.
    /// </summary>
    const uint OverrideOnly = 0x80000000u;

    // The slots and records the scatter dispatch of this frame carried, or none without one.
    static List<(uint Slot, IndirectInstanceData Data)> Scattered()
    {
        // The last matching dispatch is taken and filtered by frame, so an earlier frame's scatter
        // never counts as this one's.
        var dispatch = IndirectRendererShaders.LoadEmbedded().FrustumCullShader.Dispatches
            .LastOrDefault(d => d.KernelName == "ScatterInstances" && d.Frame == Time.frameCount);
        if (dispatch == null)
            return new List<(uint, IndirectInstanceData)>();
        // _ScatterCount says how many leading entries of the slot and record buffers are valid,
        // and only those are read.
        var count = (int)dispatch.Values[Shader.PropertyToID("_ScatterCount")];
        var slots = new uint[count];
        var data = new IndirectInstanceData[count];
        dispatch.Buffers[Shader.PropertyToID("_ScatterSlots")].GetData(slots, 0, 0, count);
        dispatch.Buffers[Shader.PropertyToID("_ScatterInstances")].GetData(data, 0, 0, count);
        // Zip pairs slot i with record i, in dispatch order.
        return slots.Zip(data).ToList();
    }

    // Rows 0 to 2 hold the affine part; row 3 carries data and is checked exactly.
    static void AffineNear(Matrix4x4 expected, Matrix4x4 actual)
    {
        for (var row = 0; row < 3; row++)
            Assert.True(expected.GetRow(row) == actual.GetRow(row), $"row {row}: {expected} vs {actual}");
    }

    /// <summary>
    /// Ten units along z, where a registered cube is drawn by the camera; (3,0,−10) in the move
    /// test is not drawn.
    /// </summary>
    static readonly Vector3 Ahead = new Vector3(0, 0, 10);

    [Fact]
    public void EqualDefinitionsShareOneIdAndIdsAreListIndexes()
    {
        var mesh = Scene.Cube();
        var material = new Material(Shader.Find("Standard"));
        var definition = new BatchDefinition { Mesh = mesh, RenderParams = new RenderParams(material) };
        var count = BatchDefinitions.Count;

        // The first new definition gets the previous count as its id, so ids index the definition
        // list.
        Assert.True(BatchDefinitions.GetOrAdd(definition, out var id));
        Assert.Equal(count, id);
        // Fields outside the listed ones (here the world bounds) do not make a new definition.
        var equal = new BatchDefinition
        {
            Mesh = mesh,
            RenderParams = new RenderParams(material) { worldBounds = new Bounds(Vector3.one, Vector3.one) },
        };
        // False means nothing was added, and the equal definition returns the existing id.
        Assert.False(BatchDefinitions.GetOrAdd(equal, out var again));
        Assert.Equal(id, again);

        // A copy that differs only in layer counts as a distinct definition.
        var layered = definition;
        layered.RenderParams.layer = 3;
        Assert.True(BatchDefinitions.GetOrAdd(layered, out var layeredId));
        var other = new BatchDefinition
            { Mesh = mesh, RenderParams = new RenderParams(new Material(Shader.Find("Standard"))) };
        Assert.True(BatchDefinitions.GetOrAdd(other, out var otherId));

        // Ids go up by one per new definition, and Count grows by 3 in all.
        Assert.Equal(new[] { id + 1, id + 2 }, new[] { layeredId, otherId });
        Assert.Equal(id + 3, BatchDefinitions.Count);
        Assert.Equal(3, BatchDefinitions.Get(layeredId).RenderParams.layer);
        Assert.Same(other.RenderParams.material, BatchDefinitions.Get(otherId).RenderParams.material);
    }

    [Fact]
    public void RegisterPacksTheInstanceIntoTheScatter()
    {
        var batch = Scene.Batch(Scene.Cube());
        var objectToWorld = Matrix4x4.TRS(
            new Vector3(2, 1, 10), Quaternion.AngleAxis(30, Vector3.up), new Vector3(1, 2, 1));
        var lod = Lod(new Vector3(2, 3, 10), 5, 50);

        // Component id −1 with override index 3.
        var handle = Renderer.Register(batch, -1, objectToWorld, lod, 3);
        Frame();

        var (slot, data) = Assert.Single(Scattered());
        Assert.Equal(handle.Index, slot);
        AffineNear(objectToWorld, data.ObjectToWorld);
        // Row 3 of the object matrix carries the LOD vector exactly as given.
        Assert.Equal(lod, data.ObjectToWorld.GetRow(3));
        AffineNear(objectToWorld.inverse, data.WorldToObject);
        // Row 3 of the inverse holds override 3, the batch index plus one, then 0 and 1.
        Assert.Equal(new Vector4(3, batch + 1, 0, 1), data.WorldToObject.GetRow(3));
    }

    [Fact]
    public void RegisterRefusesComponentIdZeroAndClosedRegistrations()
    {
        var batch = Scene.Batch(Scene.Cube());

        // Component id 0 is refused with an exception, not with an invalid handle.
        Assert.Throws<ArgumentException>(() => Renderer.Register(batch, 0, At(Ahead), Lod(Ahead), 0));
        Renderer.CloseRegistrations();
        // Once registrations are closed, Register returns the invalid handle instead of throwing,
        // and nothing is sent or drawn.
        Assert.Equal(GenerationalHandle.Invalid, Renderer.Register(batch, -1, At(Ahead), Lod(Ahead), 0));
        Frame();

        Assert.Empty(Scattered());
        Assert.Empty(CameraDraws());
    }

    [Fact]
    public void UnregisterZeroesTheSlotAndStaleHandlesDoNothing()
    {
        var batch = Scene.Batch(Scene.Cube());
        var handle = Renderer.Register(batch, -1, At(Ahead), Lod(Ahead), 2);
        var stale = handle;

        // Unregister takes the handle by ref and resets it, while copies such as stale keep their
        // old value.
        Renderer.Unregister(ref handle);
        Frame();

        Assert.Equal(GenerationalHandle.Invalid, handle);
        // The freed slot is scattered once with an all-default record, which draws nothing.
        Assert.Equal((stale.Index, default(IndirectInstanceData)), Assert.Single(Scattered()));
        Assert.Empty(CameraDraws());

        // The slot goes to a new instance; the old handle must not reach it.
        var current = Renderer.Register(batch, -2, At(Ahead), Lod(Ahead), 4);
        // Both calls use the stale handle, so neither override 9 nor the unregister may touch the
        // new instance, whose record keeps override 4.
        Renderer.SetInstanceOverride(stale, 9);
        Renderer.Unregister(ref stale);
        Frame();

        var (slot, data) = Assert.Single(Scattered());
        Assert.Equal(current.Index, slot);
        Assert.Equal(new Vector4(4, batch + 1, 0, 1), data.WorldToObject.GetRow(3));
        Assert.Single(CameraDraws());
    }

    [Fact]
    public void InstanceRegistersPerBatchOnStartAndReEnable()
    {
        var mesh = Scene.Cube();
        int[] batches = { Scene.Batch(mesh), Scene.Batch(mesh) };
        var instance = Scene.Instance(Ahead, 1000, batches);
        // The row 3 expected in the inverse for override 0 and the given batch.
        Vector4 BatchWords(int batch) => new Vector4(0, batch + 1, 0, 1);

        Frame();
        var started = Scattered();
        // One instance with two batches gets one slot per batch.
        Assert.Equal(batches.Select(BatchWords), started.Select(s => s.Data.WorldToObject.GetRow(3)));
        var slots = started.Select(s => s.Slot).ToArray();

        instance.enabled = false;
        Frame();
        // Disabling sends the same slots again, each with a default record.
        Assert.Equal(slots, Scattered().Select(s => s.Slot));
        Assert.All(Scattered(), s => Assert.Equal(default(IndirectInstanceData), s.Data));

        instance.enabled = true;
        Frame();
        Assert.Equal(batches.Select(BatchWords), Scattered().Select(s => s.Data.WorldToObject.GetRow(3)));

        // Changing only the override index sends each slot with the OverrideOnly bit set and m30
        // set to 6.
        instance.SetOverrideIndex(6);
        Frame();
        // Re-registering took the freed slots back in reverse order.
        Assert.Equal(slots.Select(slot => slot | OverrideOnly).Order(), Scattered().Select(s => s.Slot).Order());
        Assert.All(Scattered(), s => Assert.Equal(6, s.Data.WorldToObject.m30));
    }

    [Fact]
    public void OverridesReachTheStoreBufferBoundToTheDraws()
    {
        var batch = Scene.Batch(Scene.Cube());
        var first = Renderer.AllocateOverride();
        var second = Renderer.AllocateOverride();
        Renderer.ReleaseOverride(first);
        // A released override index is handed out again by the next allocation.
        Assert.Equal(first, Renderer.AllocateOverride());

        Renderer.UpdateOverride(second, new Vector4(1, 2, 3, 4));
        Renderer.Register(batch, -1, At(Ahead), Lod(Ahead), second);
        Frame();
        // A later change goes up as a changed run into the same buffer.
        Renderer.UpdateOverride(first, new Vector4(5, 6, 7, 8));
        Frame();

        var values = new Vector4[3];
        Overrides.Buffer.GetData(values);
        // Index 0 stays default because neither allocation returned it; first came out as 1 and
        // second as 2.
        Assert.Equal(new[] { default, new Vector4(5, 6, 7, 8), new Vector4(1, 2, 3, 4) }, values);
        Assert.All(CameraDraws(), draw => Assert.Same(Overrides.Buffer,
            draw.MatProps.GetBuffer(Shader.PropertyToID("_PRITAZOInstanceOverrides"))));
        // Two frames each drew the one instance, and the draw records were not cleared between
        // them.
        Assert.Equal(2, CameraDraws().Count);
    }

    [Fact]
    public void MovedInstanceSendsItsMatrixAndIsCulledByItsNewPlace()
    {
        var batch = Scene.Batch(Scene.Cube());
        var instance = Scene.Instance(Ahead, 1000, batch);
        Frame();
        Assert.Single(CameraDraws());
        // Clears the first frame's draw so that only the frame after the move is checked.
        Graphics.ClearRecords();

        var behind = new Vector3(3, 0, -10);
        instance.transform.SetPositionAndRotation(behind, Quaternion.AngleAxis(90, Vector3.up));
        Frame();

        var data = Assert.Single(Scattered()).Data;
        var objectToWorld = instance.transform.localToWorldMatrix;
        AffineNear(objectToWorld, data.ObjectToWorld);
        // The LOD point follows the new position, with the distances 0 to 1000 given to
        // Scene.Instance.
        Assert.Equal(Lod(behind, 0, 1000), data.ObjectToWorld.GetRow(3));
        AffineNear(objectToWorld.inverse, data.WorldToObject);
        Assert.Equal(new Vector4(0, batch + 1, 0, 1), data.WorldToObject.GetRow(3));
        // At its new place, z −10, the cube is culled, so nothing is drawn.
        Assert.Empty(CameraDraws());
    }
}
