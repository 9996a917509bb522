// The host's part, on the Unity stand-in: a small scene, a few frames through Render, and after
// each frame what the renderer produced, read from the stand-in's records.
using System;
using System.Collections.Generic;
using System.Linq;
using IndirectRendering;
using IndirectRendering.Example;
using UnityEngine;
using UnityEngine.Rendering;

// One cube mesh; two batches on Unity's Standard shader (each Scene.Batch call makes its own
// material): batch 0 holds the instances in view, batch 1 only instances the camera must cull.
var cube = Scene.Cube();
// The store is handed to the renderer once, at construction. After that the demo reaches override
// slots only through renderer.AllocateOverride and UpdateOverride, and reads the resulting table
// back from a camera draw's property block in Frame.
var overrides = new InstanceOverrideStore<Vector4>();
var renderer = new IndirectRenderer(overrides); // default settings: shaders from the embedded bundle
var shown = Scene.Batch(cube);
var culled = Scene.Batch(cube);

var instances = new List<(IndirectInstance Instance, string Note)>();
// Builds an instance in the given batch through Scene.Instance and names its game object so later
// printouts can tell instances apart. The note is kept only for the scene listing printed before
// the first frame.
IndirectInstance Add(string name, Vector3 position, float lodEnd, int batchId, string note)
{
    var instance = Scene.Instance(position, lodEnd, batchId);
    instance.gameObject.name = name;
    instances.Add((instance, note));
    return instance;
}
var near = Add("near", new Vector3(0, 0, 10), 100, shown, "in view");
var mover = Add("mover", new Vector3(-3, 1, 20), 100, shown, "in view, moved in frame 2");
var tinted = Add("tinted", new Vector3(3, 0, 15), 100, shown, "in view, given an override in frame 2");
var leaver = Add("leaver", new Vector3(0, -1, 25), 100, shown, "in view, disabled in frame 3");
Add("behind", new Vector3(0, 0, -15), 100, culled, "behind the camera");
Add("far", new Vector3(0, 0, 80), 10, culled, "in the frustum but past its LOD end (10)");

var camera = Scene.Camera();
var sun = Scene.Light(LightType.Directional, Vector3.zero, new Vector3(0.3f, -1, 0.4f));
var spot = Scene.Light(LightType.Spot, new Vector3(0, 6, 14), Vector3.down);
spot.range = 12;
spot.spotAngle = 60;
var point = Scene.Light(LightType.Point, new Vector3(2, 2, 18), Vector3.forward);
point.range = 8;
var shadowedLights = new List<Light> { spot, point };
var lights = new[] { sun, spot, point };
// Holds 0 until frame 2 stores the allocated slot here. Frame reads the override table only when
// this is above 0, so frame 1 never prints it.
var overrideSlot = 0;

Console.WriteLine($"Scene: mesh {cube.name} ({cube.vertexCount} vertices), batch {shown} (visible set), batch {culled} (culled set)");
foreach (var (instance, note) in instances)
    Console.WriteLine($"  instance {instance.name,-6} at {V(instance.transform.position)} batch {instance.batchIds[0]} " +
        $"LOD end {instance.lodEndDistance}: {note}");
Console.WriteLine($"  camera at {V(camera.transform.position)} looking +Z, far {camera.farClipPlane}; " +
    $"spot at {V(spot.transform.position)} range {spot.range}; point at {V(point.transform.position)} range {point.range}");

Frame("Start registers the instances", () => { });
Frame("move one instance, give one an override, queue a view looking back", () =>
{
    mover.transform.position = new Vector3(-3, 1, 30);
    Console.WriteLine($"  moved {mover.name} to {V(mover.transform.position)}");
    // The chained assignment also keeps the slot in overrideSlot, so every later Frame call can
    // look that slot up in the camera draw's table.
    var slot = overrideSlot = renderer.AllocateOverride();
    renderer.UpdateOverride(slot, new Vector4(1, 0.2f, 0.2f, 1));
    tinted.SetOverrideIndex(slot);
    Console.WriteLine($"  override slot {slot} = (1, 0.2, 0.2, 1) on {tinted.name}");
    // The queued view has its own origin, rotation and projection (60 degree field of view, 0.3 to
    // 200 clip range). Its LOD scale, though, comes from the quality lodBias and the main camera's
    // field of view, not from the view's own 60 degrees.
    var lodScale = IndirectView.GetLodScale(QualitySettings.lodBias, camera.fieldOfView);
    var back = IndirectView.Perspective(Vector3.zero, Quaternion.LookRotation(Vector3.back, Vector3.up),
        60, 0.3f, 200, lodScale);
    // The callback is handed the row the renderer assigned to this view. It submits that row's
    // draws for the main camera and prints how many were issued.
    renderer.QueueView(back, row =>
        Console.WriteLine($"  queued view (origin, looking -Z) got row {row}, submitted {renderer.SubmitViewDraws(row, camera)} draws"));
});
Frame("disable one instance", () =>
{
    leaver.enabled = false;
    Console.WriteLine($"  disabled {leaver.name}");
});

// Lights are listed once more after Dispose to show whether any command buffers remain attached to
// them.
renderer.Dispose();
Console.WriteLine("== after Dispose");
PrintLights();

void Frame(string title, Action before)
{
    // Advancing first gives this frame a new Time.frameCount. That number labels the printout and
    // picks this frame's dispatches out of ComputeShader.AllDispatches below.
    Time.AdvanceFrame();
    Console.WriteLine();
    Console.WriteLine($"== frame {Time.frameCount}: {title}");
    // Clearing before the action and Render leaves in Graphics.Submissions only what this frame
    // submitted, including draws the action itself causes.
    Graphics.ClearRecords();
    before();
    renderer.Render(camera, sun, shadowedLights);

    // Argument entries are laid out row by row, batchCount to a row, so entry = row * batchCount +
    // batch. With the two batches here, entry 3 decodes as row 1, batch 1.
    var batchCount = BatchDefinitions.Count;
    foreach (var submission in Graphics.Submissions)
    {
        if (submission.Kind == "ExecuteCommandBuffer")
        {
            Console.WriteLine($"  execute command buffer '{submission.CommandBuffer.name}' ({submission.Commands.Count} commands)");
            continue;
        }
        var entry = submission.StartCommand;
        var bounds = submission.RenderParams.worldBounds;
        var where = submission.ArgsBuffer.count == 1
            ? "entry 0 of a one-entry argument buffer (zero-instance shadow placeholder)"
            : $"argument entry {entry} (row {entry / batchCount}, batch {entry % batchCount})";
        Console.WriteLine($"  draw {submission.Mesh.name} {where}, bounds center {V(bounds.center)} size {V(bounds.size)}");
    }
    // Camera draws are taken to be the indirect mesh draws on a multi-entry argument buffer whose
    // entry falls in the first row (below batchCount). One-entry shadow placeholders and
    // queued-view rows are left out.
    var cameraDraws = Graphics.Submissions.Where(s => s.Kind == "RenderMeshIndirect" && s.ArgsBuffer.count > 1 &&
        s.StartCommand < batchCount).ToList();
    var cameraBatches = cameraDraws.Select(s => s.StartCommand).ToList();
    var cameraDraw = cameraDraws.FirstOrDefault();
    // The table is fetched by shader property id from the first camera draw's property block and
    // copied out with GetData. It is skipped when there is no camera draw or no buffer under that
    // name.
    if (overrideSlot > 0 && cameraDraw?.MatProps.GetBuffer(Shader.PropertyToID("_PRITAZOInstanceOverrides")) is { } table)
    {
        var slots = new Vector4[table.count];
        table.GetData(slots);
        Console.WriteLine($"  camera draw's override table ({table.count} slots): slot {overrideSlot} = {slots[overrideSlot]}");
    }
    Console.WriteLine($"  camera row draws batches [{string.Join(", ", cameraBatches)}]" +
        (cameraBatches.Contains(culled) ? $" (batch {culled} should have been culled!)" : $" (batch {culled} culled)"));

    foreach (var dispatch in ComputeShader.AllDispatches.Where(d => d.Frame == Time.frameCount))
        Console.WriteLine($"  dispatch {dispatch.KernelName} groups ({dispatch.X}, {dispatch.Y}, {dispatch.Z})");
    PrintLights();
}

void PrintLights()
{
    foreach (var light in lights)
    {
        var any = false;
        // Every LightEvent is queried, so a buffer attached at any event is listed. any stays
        // false only when no event returns a buffer.
        foreach (var lightEvent in Enum.GetValues<LightEvent>())
            foreach (var buffer in light.GetCommandBuffers(lightEvent))
            {
                any = true;
                // Counts every recorded method whose name starts with Draw, so DrawMesh,
                // DrawProcedural and the indirect variants all count as draws.
                var draws = buffer.Commands.Count(c => c.Method.StartsWith("Draw"));
                var dispatches = buffer.Commands.Count(c => c.Method == "DispatchCompute");
                Console.WriteLine($"  {light.type} light {lightEvent}: '{buffer.name}' {buffer.Commands.Count} commands " +
                    $"({draws} draws, {dispatches} dispatches)");
            }
        if (!any)
            Console.WriteLine($"  {light.type} light: no command buffers");
    }
}

// Formats each component with at most two decimals and no trailing zeros: 0.300 prints as 0.3 and
// 10 as 10.
static string V(Vector3 v) => $"({v.x:0.##}, {v.y:0.##}, {v.z:0.##})";
