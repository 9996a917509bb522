using UnityEngine;

namespace IndirectRendering
{
    /// <summary>
    /// The per-instance GPU record, uploaded raw as 128 bytes. Row 3 of both matrices carries data
    /// instead of (0,0,0,1): ObjectToWorld holds the LOD reference point and packed LOD distances,
    /// WorldToObject the override index (m30) and batch index + 1 (m31).
    /// </summary>
    internal struct IndirectInstanceData
    {
        internal Matrix4x4 ObjectToWorld;
        internal Matrix4x4 WorldToObject;
    }
}
