/*
 * Checks view construction, the directional shadow volume and the transform tracker against worked
 * numbers. The view test compares matrices built from a camera with ones built from explicit
 * parameters. The shadow test reads signed distances from the encoded planes. The tracker test
 * walks one tracker through Track, Collect, Untrack and Clear, with each Collect reporting the
 * moves since the last one.
 */
using System.Linq;
using IndirectRendering.Burst;
using IndirectRendering.Example;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace IndirectRendering.Tests;

// Views, the directional shadow volume and the transform tracker.
public class ShadowAndViewTests
{
    static void AssertNear(Matrix4x4 expected, Matrix4x4 actual)
    {
        // Compares element by element to 4 decimal places, since the two matrices come from
        // different arithmetic.
        for (var i = 0; i < 16; i++)
            Assert.Equal(expected[i], actual[i], 4);
    }

    // The views' worked examples.
    [Fact]
    public void ViewsFromCameraPerspectiveAndSphere()
    {
        var camera = Scene.Camera();
        // A 512 by 512 camera has aspect 1, which matches the aspect passed to Perspective below.
        camera.pixelWidth = camera.pixelHeight = 512;
        camera.fieldOfView = 50;
        var position = new Vector3(3, 4, 5);
        var rotation = Quaternion.LookRotation(new Vector3(1, -0.5f, 2), Vector3.up);
        camera.transform.SetPositionAndRotation(position, rotation);

        var fromCamera = IndirectView.FromCamera(camera, 0.7f);
        AssertNear(camera.projectionMatrix * camera.worldToCameraMatrix, fromCamera.CullingMatrix);
        Assert.True(fromCamera.HasFrustum);
        Assert.Equal(position, fromCamera.LodOrigin);

        // A square camera looking the same way gives the same matrix.
        var perspective = IndirectView.Perspective(position, rotation, 50, camera.nearClipPlane, camera.farClipPlane, 1);
        AssertNear(fromCamera.CullingMatrix, perspective.CullingMatrix);
        // The bounding sphere sits at the position, with the far plane as its radius.
        Assert.Equal(new Vector4(3, 4, 5, camera.farClipPlane), perspective.Sphere);

        var sphere = IndirectView.InSphere(position, 9, 1);
        Assert.False(sphere.HasFrustum);
        Assert.Equal(new Vector4(3, 4, 5, 9), sphere.Sphere);

        // The figures match x / (2·tan(fov/2)): 1/(2·tan 30°) ≈ 0.866, 1/(2·tan 45°) = 0.5 and
        // 2/(2·tan 45°) = 1.
        Assert.Equal(0.866f, IndirectView.GetLodScale(1, 60), 3);
        Assert.Equal(0.5f, IndirectView.GetLodScale(1, 90), 5);
        Assert.Equal(1f, IndirectView.GetLodScale(2, 90), 5);
    }

    [Fact]
    public void ShadowVolumeKeepsTheFrustumAndTheLightSide()
    {
        var camera = Scene.Camera();
        var toLight = new Vector3(-0.3f, 1, -0.4f).normalized;
        var sun = Scene.Light(LightType.Directional, Vector3.zero, -toLight);
        var volume = new DirectionalShadowVolume();
        // Build fills the plane list and shadow distance read below.
        volume.Build(camera, sun);

        Assert.Equal(QualitySettings.shadowDistance, volume.ShadowFar);
        // A point is inside only when its smallest signed distance over the used planes is
        // positive.
        Assert.InRange(volume.PlaneCount, 1, DirectionalShadowVolume.MaxPlanes);
        // Signed distances from the planes the GPU reads.
        float Nearest(Vector3 point) => volume.EncodedPlanes.Take(volume.PlaneCount)
            .Min(plane => Vector3.Dot(plane, point) + plane.w);

        // Inside the frustum, and the same points far toward the light, are inside.
        Assert.True(Nearest(new Vector3(0, 0, 50)) > 0);
        // Moving 1000 units toward the light keeps a point inside, so anything between the light
        // and the view stays in the volume.
        Assert.True(Nearest(new Vector3(0, 0, 50) + toLight * 1000) > 0);
        Assert.True(Nearest(new Vector3(20, -10, 140) + toLight * 300) > 0);
        // Behind the camera and away from the light, or past the shadow distance, is outside.
        Assert.True(Nearest(new Vector3(0, -100, -50)) < 0);
        // Ten units past ShadowFar along the view axis lies outside.
        Assert.True(Nearest(new Vector3(0, 0, volume.ShadowFar + 10)) < 0);
    }

    [Fact]
    public void TrackerReportsMovedSlotsWithTheNewMatrix()
    {
        using var tracker = new InstanceTransformTracker();
        // Batch 0 is a unit cube at the origin, and batch 1 is a box centred one unit up.
        tracker.SetBatchBounds(0, new Bounds(Vector3.zero, Vector3.one));
        tracker.SetBatchBounds(1, new Bounds(Vector3.up, new Vector3(2, 4, 2)));
        var instance = Scene.Instance(new Vector3(1, 2, 3), 100, 0, 1);
        var id = instance.GetInstanceID();
        tracker.Collect(out _);
        // Both slots belong to one component, one per batch, and each carries its stored position.
        tracker.Track(4, new InstanceSlot { ComponentId = id, BatchIndex = 0, Position = new float3(1, 2, 3) });
        tracker.Track(9, new InstanceSlot { ComponentId = id, BatchIndex = 1, Position = new float3(1, 2, 3) });

        tracker.Collect(out var count);
        // Nothing moved, so nothing is reported.
        Assert.Equal(0, count);

        instance.transform.position = new Vector3(5, 2, 3);
        var moved = tracker.Collect(out count);
        Assert.Equal(2, count);
        // Only the first count entries are read, ordered by slot since the output order is not
        // fixed.
        var records = moved.ToArray().Take(count).OrderBy(record => record.Slot).ToArray();
        Assert.Equal(new[] { 4, 9 }, records.Select(record => record.Slot));
        foreach (var record in records)
        {
            Assert.Equal(new float3(5, 2, 3), record.ObjectToWorld.c3.xyz);
            Assert.Equal(new float3(1, 2, 3), record.PreviousPosition);
        }
        // Slot 9 uses batch 1, whose center (0,1,0) moved to (5,2,3) gives (5,3,3).
        Assert.Equal(new float3(5, 3, 3), records[1].BoundsCenter);
        // A second Collect without a move reports nothing, because the stored positions were
        // updated.
        tracker.Collect(out count);
        Assert.Equal(0, count);

        // An untracked slot is not reported.
        tracker.Untrack(9);
        instance.transform.position = new Vector3(6, 2, 3);
        var single = tracker.Collect(out count)[0];
        Assert.Equal((1, 4), (count, single.Slot));
        // The previous position is the one stored by the last Collect, not the original (1,2,3).
        Assert.Equal(new float3(5, 2, 3), single.PreviousPosition);

        // Moves from before Clear are not reported after it.
        instance.transform.position = new Vector3(7, 2, 3);
        tracker.Clear();
        tracker.Track(4, new InstanceSlot { ComponentId = id, BatchIndex = 0 });
        tracker.Collect(out count);
        Assert.Equal(0, count);

        // Retracking slot 4 drops its old mapping; 300 moved slots outgrow the first 256 records,
        // and all come back once each.
        for (var slot = 0; slot < 300; slot++)
            tracker.Track(slot, new InstanceSlot { ComponentId = id, BatchIndex = 0 });
        instance.transform.position = new Vector3(8, 2, 3);
        moved = tracker.Collect(out count);
        Assert.Equal(300, count);
        // Ordering the slots lets the check compare against 0 to 299 whatever the output order.
        Assert.Equal(Enumerable.Range(0, 300), moved.ToArray().Take(count).Select(record => record.Slot).Order());
        // The instance is destroyed last, and the using declaration disposes the tracker.
        Object.Destroy(instance.gameObject);
    }
}
