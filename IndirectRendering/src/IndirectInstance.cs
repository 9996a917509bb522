/*
 * Registers the object's transform with the current IndirectRenderer once for each entry in
 * batchIds and keeps one handle per batch. Registration happens at Start and on each later enable,
 * unregistration happens on disable, and changes to the override index are pushed to the handles
 * it holds.
 */
using IndirectRendering.Collections;
using UnityEngine;

namespace IndirectRendering;

public sealed class IndirectInstance : MonoBehaviour
{
    public int[] batchIds;

    public Transform lodRoot;

    public Vector3 lodReferencePoint;
    public float lodStartDistance;
    public float lodEndDistance = float.PositiveInfinity;

    /// <summary>
    /// Parallel to batchIds: handles[i] belongs to batchIds[i].
    /// </summary>
    GenerationalHandle[] handles;
    int overrideIndex;
    bool started;

    /// <summary>
    /// The index is stored first, so a later Register applies it even when no renderer or handles
    /// exist yet.
    /// </summary>
    public void SetOverrideIndex(int index)
    {
        overrideIndex = index;
        IndirectRenderer renderer = IndirectRenderer.Current;
        if (handles == null || renderer == null)
            return;

        foreach (GenerationalHandle handle in handles)
            renderer.SetInstanceOverride(handle, index);
    }

    void Start()
    {
        started = true;
        Register();
    }

    void OnEnable()
    {
        // Unity calls OnEnable before the first Start, so the flag skips that call and lets Start
        // perform the first registration.
        if (started)
            Register();
    }

    void OnDisable()
    {
        IndirectRenderer renderer = IndirectRenderer.Current;
        if (handles == null || renderer == null)
            return;

        // Passing by ref lets Unregister write back to the stored handle.
        for (int i = 0; i < handles.Length; i += 1)
            renderer.Unregister(ref handles[i]);
    }

    void Register()
    {
        IndirectRenderer renderer = IndirectRenderer.Current;
        if (renderer == null)
            return;

        if (handles == null)
            handles = new GenerationalHandle[batchIds.Length];

        Vector4 lodRange = LodRange.Pack(
            lodRoot,
            lodReferencePoint,
            lodStartDistance,
            lodEndDistance
        );
        // The matrix and LOD range are captured only at registration; this component sends no
        // later transform changes.
        Matrix4x4 localToWorld = transform.localToWorldMatrix;
        int instanceId = GetInstanceID();
        for (int i = 0; i < handles.Length; i += 1)
        {
            handles[i] = renderer.Register(
                batchIds[i],
                instanceId,
                localToWorld,
                lodRange,
                overrideIndex
            );
        }
    }
}
