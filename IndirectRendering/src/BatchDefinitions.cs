/*
 * Deduplicates mesh and render settings into batch definitions and hands out dense integer ids for
 * them. Equality on BatchDefinition decides what counts as the same batch, and the static registry
 * maps each distinct definition to its index in a shared list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IndirectRendering;

public struct BatchDefinition : IEquatable<BatchDefinition>
{
    public Mesh Mesh;
    public int SubMeshIndex;
    public bool HasShadowCasterPass;
    public RenderParams RenderParams;

    /// <summary>
    /// Mesh and material are compared by instance ID; HasShadowCasterPass and any RenderParams
    /// fields not listed are ignored, so definitions that differ only there share one id and the
    /// first one registered is kept.
    /// </summary>
    public readonly bool Equals(BatchDefinition other) =>
        Mesh.GetInstanceID() == other.Mesh.GetInstanceID()
        && SubMeshIndex == other.SubMeshIndex
        && RenderParams.material.GetInstanceID() == other.RenderParams.material.GetInstanceID()
        && RenderParams.shadowCastingMode == other.RenderParams.shadowCastingMode
        && RenderParams.receiveShadows == other.RenderParams.receiveShadows
        && RenderParams.layer == other.RenderParams.layer
        && RenderParams.renderingLayerMask == other.RenderParams.renderingLayerMask;

    public override readonly bool Equals(object obj) =>
        (obj is BatchDefinition other) && Equals(other);

    public override readonly int GetHashCode() =>
        HashCode.Combine(
            Mesh.GetInstanceID(),
            SubMeshIndex,
            RenderParams.material.GetInstanceID(),
            RenderParams.shadowCastingMode,
            RenderParams.receiveShadows,
            RenderParams.layer,
            RenderParams.renderingLayerMask
        );
}

public static class BatchDefinitions
{
    /// <summary>
    /// Ids are list indices assigned from 0 in insertion order and never removed, so an id stays
    /// valid while these static collections live.
    /// </summary>
    private static readonly List<BatchDefinition> Definitions = new();
    private static readonly Dictionary<BatchDefinition, int> IdByDefinition = new();

    public static int Count => Definitions.Count;

    /// <summary>
    /// An out-of-range id throws from the List indexer.
    /// </summary>
    public static BatchDefinition Get(int batchId) => Definitions[batchId];

    /// <summary>
    /// Returns true only when the definition is new; in both cases batchId receives its id.
    /// </summary>
    public static bool GetOrAdd(in BatchDefinition definition, out int batchId)
    {
        if (IdByDefinition.TryGetValue(definition, out batchId))
            return false;

        batchId = Definitions.Count;
        Definitions.Add(definition);
        IdByDefinition.Add(definition, batchId);
        return true;
    }
}
