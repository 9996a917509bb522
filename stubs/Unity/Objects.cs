// Stand-in of Unity for building/testing IndirectRendering off Unity: scene objects, components,
// MonoBehaviour messages, Time, settings and logging. A plain host with no engine loop: the
// caller advances frames with Time.AdvanceFrame().
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int lastInstanceId;
        readonly int instanceId = System.Threading.Interlocked.Increment(ref lastInstanceId);
        string objectName = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component component && component.gameObject is { } owner ? owner.name : objectName;
            set { if (this is Component component && component.gameObject is { } owner) owner.name = value; else objectName = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (!IsAlive(a) && !IsAlive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroys at once (Unity defers to the end of the frame): components get
        /// OnDisable/OnDestroy, a GameObject takes its components with it.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            if (obj is GameObject gameObject)
                foreach (var component in gameObject.components.ToArray())
                    if (component is Transform) component.destroyed = true; else Destroy(component);
            if (obj is Component owned)
            {
                if (owned is MonoBehaviour behaviour) behaviour.OnDestroying();
                owned.gameObject.components.Remove(owned);
            }
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        /// <summary>
        /// Here this depends only on whether the object itself was destroyed, because the stub has
        /// no SetActive and no parents. In Unity activeInHierarchy also takes the object's own
        /// active flag and every parent's into account.
        /// </summary>
        public bool activeInHierarchy => active && !destroyed;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.OnAdded();
            return component;
        }

        public T[] GetComponents<T>() => components.FindAll(c => c is T).ConvertAll(c => (T)(object)c).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour behaviour) behaviour.OnEnabledChanged(value);
            }
        }

        public bool isActiveAndEnabled => this && isEnabled && gameObject.activeInHierarchy;
    }

    /// <summary>Messages Awake, OnEnable, Start, OnDisable and OnDestroy are found by reflection
    /// (public or private) and sent in Unity's order; Start runs from Time.AdvanceFrame.</summary>
    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<MonoBehaviour> PendingStarts = new List<MonoBehaviour>();
        bool awoken, started, enableSent;

        void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException); }
        }

        void Activate()
        {
            if (!awoken) { awoken = true; Send("Awake"); PendingStarts.Add(this); }
            if (this && enabled && gameObject.activeInHierarchy && !enableSent) { enableSent = true; Send("OnEnable"); }
        }

        void Deactivate()
        {
            if (enableSent) { enableSent = false; Send("OnDisable"); }
        }

        internal void OnAdded() { if (gameObject.activeInHierarchy) Activate(); }
        internal void OnEnabledChanged(bool value)
        {
            if (!awoken || !gameObject.activeInHierarchy) return;
            if (value) Activate(); else Deactivate();
        }

        internal void OnDestroying()
        {
            Deactivate();
            if (awoken) Send("OnDestroy");
            PendingStarts.Remove(this);
        }

        internal static void RunPendingStarts()
        {
            foreach (var behaviour in PendingStarts.ToArray())
            {
                if (!behaviour || behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                PendingStarts.Remove(behaviour);
                behaviour.Send("Start");
            }
        }
    }

    public sealed class Transform : Component
    {
        Vector3 localPositionValue;
        Quaternion rotationValue = Quaternion.identity;
        Vector3 scaleValue = Vector3.one;

        /// <summary>
        /// Transforms have no parent here, so position doubles as the local position and lossyScale
        /// below simply returns localScale. Unity builds these world values from the whole parent
        /// chain.
        /// </summary>
        public Vector3 position { get => localPositionValue; set { localPositionValue = value; Changed(); } }
        public Quaternion rotation { get => rotationValue; set { rotationValue = value; Changed(); } }
        public Vector3 localScale { get => scaleValue; set { scaleValue = value; Changed(); } }
        public Vector3 lossyScale => scaleValue;
        public Vector3 forward => rotationValue * Vector3.forward;
        public Vector3 right => rotationValue * Vector3.right;
        public Vector3 up => rotationValue * Vector3.up;
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(localPositionValue, rotationValue, scaleValue);
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            localPositionValue = newPosition;
            rotationValue = newRotation;
            Changed();
        }

        void Changed() => ObjectDispatcher.NotifyTransformChanged(this);
    }

    public static class Time
    {
        public static int frameCount { get; private set; }

        /// <summary>Stand-in only: the host's frame step. Increments frameCount, then sends Start
        /// to behaviours that are waiting for their first frame and are active and enabled.</summary>
        public static void AdvanceFrame()
        {
            frameCount++;
            MonoBehaviour.RunPendingStarts();
        }
    }

    public static class QualitySettings
    {
        public static int shadowCascades { get; set; } = 4;
        /// <summary>
        /// lodBias and shadowDistance are fixed values with no setter here. In Unity they come from
        /// the active quality level and can be set at run time.
        /// </summary>
        public static float lodBias { get; } = 1f;
        public static float shadowDistance { get; } = 150f;
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13,
        LinuxEditor = 16, LinuxServer = 21, WindowsServer = 22, OSXServer = 23
    }

    public static class Application
    {
        /// <summary>
        /// The value is always the player entry for the host OS and never an editor or server one.
        /// Unity reports the editor values while running inside the editor.
        /// </summary>
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer :
            RuntimePlatform.LinuxPlayer;
    }

    /// <summary>The stand-in plays a Vulkan device with no GPU behind it.</summary>
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go straight to standard output or standard error. They carry no stack trace or
        /// context object and raise no log callbacks, all of which Unity's Debug adds.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21
    }
}
