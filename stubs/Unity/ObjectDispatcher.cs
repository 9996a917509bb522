// Stand-in of Unity for building/testing IndirectRendering off Unity: ObjectDispatcher transform
// tracking. Transform setters notify every live dispatcher; each keeps its own changed set.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    public struct TransformDispatchData : IDisposable
    {
        public NativeArray<int> transformedID;
        public NativeArray<Matrix4x4> localToWorldMatrices;

        public void Dispose()
        {
            if (transformedID.IsCreated) transformedID.Dispose();
            if (localToWorldMatrices.IsCreated) localToWorldMatrices.Dispose();
        }
    }

    public sealed class ObjectDispatcher : IDisposable
    {
        public enum TransformTrackingType { GlobalTRS, LocalTRS, Hierarchy }

        static readonly List<ObjectDispatcher> Live = new List<ObjectDispatcher>();
        // Changed transforms in first-change order, per tracked component type.
        readonly Dictionary<Type, (List<Transform> Order, HashSet<Transform> Seen)> changedByType =
            new Dictionary<Type, (List<Transform>, HashSet<Transform>)>();

        public ObjectDispatcher() { lock (Live) Live.Add(this); }

        public bool valid { get; private set; } = true;

        /// <summary>
        /// The trackingType argument is ignored here, so every setter call counts for every tracked
        /// type whatever the mode. In Unity the mode decides whether global, local or hierarchy
        /// changes are reported. GetTransformChangesAndClear ignores its trackingType too.
        /// </summary>
        public void EnableTransformTracking<T>(TransformTrackingType trackingType) where T : Object
        {
            if (!changedByType.ContainsKey(typeof(T))) changedByType.Add(typeof(T), (new List<Transform>(), new HashSet<Transform>()));
        }

        /// <summary>Every live component of type T whose transform was set since this
        /// dispatcher's previous call, with its instance id and current localToWorld.</summary>
        public TransformDispatchData GetTransformChangesAndClear<T>(TransformTrackingType trackingType, Allocator allocator)
            where T : Object
        {
            if (!valid) throw new ObjectDisposedException(nameof(ObjectDispatcher));
            var ids = new List<int>();
            var matrices = new List<Matrix4x4>();
            if (changedByType.TryGetValue(typeof(T), out var changed))
            {
                foreach (var transform in changed.Order)
                {
                    if (!transform) continue;
                    foreach (var component in transform.gameObject.GetComponents<T>())
                    {
                        ids.Add(component.GetInstanceID());
                        matrices.Add(transform.localToWorldMatrix);
                    }
                }
                changed.Order.Clear();
                changed.Seen.Clear();
            }
            return new TransformDispatchData
            {
                transformedID = new NativeArray<int>(ids.ToArray(), allocator),
                localToWorldMatrices = new NativeArray<Matrix4x4>(matrices.ToArray(), allocator)
            };
        }

        internal static void NotifyTransformChanged(Transform transform)
        {
            lock (Live)
                foreach (var dispatcher in Live)
                    foreach (var changed in dispatcher.changedByType.Values)
                        if (changed.Seen.Add(transform)) changed.Order.Add(transform);
        }

        public void Dispose()
        {
            valid = false;
            changedByType.Clear();
            lock (Live) Live.Remove(this);
        }
    }
}
