// Plain stand-in for UnityEngine: objects, game objects with components and a transform tree, plain offsets for
// positions, real time, a clipboard and one static call that runs a frame. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private int _id = ++_lastId;
        internal bool destroyed;

        public string name { get; set; } = string.Empty;
        public int GetInstanceID() => _id;

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object left, Object right) => (!left && !right) || ReferenceEquals(left, right);
        public static bool operator !=(Object left, Object right) => !(left == right);
        public override bool Equals(object other) => other is Object value && this == value;
        public override int GetHashCode() => _id;

        /// <summary>Copies a component's game object, with shallow copies of its components, under the parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = ((Component)(Object)original).gameObject;
            var copy = new GameObject(source.name + "(Clone)", source.transform.GetType());
            copy.transform.SetParent(parent, false);
            Object result = copy;
            // Only the source object's own components are copied, shallowly, with no children and
            // no Awake, whereas Unity clones the whole hierarchy and wakes the copies.
            foreach (var component in source.components.Where(component => component is not Transform))
            {
                var clone = (Component)component.MemberwiseClone();
                clone._id = ++_lastId;
                copy.Attach(clone);
                if (ReferenceEquals(component, original)) result = clone;
            }
            return (T)result;
        }

        /// <summary>Destroys at once: OnDisable then OnDestroy on each behaviour, children included.</summary>
        public static void Destroy(Object target)
        {
            // Unity defers the actual destruction to the end of the current frame. Here the object
            // is gone, and its callbacks have run, before Destroy returns.
            if (!target) return;
            if (target is GameObject gameObject)
            {
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
                foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                gameObject.transform.SetParent(null, false);
            }
            else if (target is Component component)
            {
                if (component is MonoBehaviour behaviour)
                {
                    if (behaviour.isActiveAndEnabled) Engine.Call(behaviour, "OnDisable");
                    Engine.Call(behaviour, "OnDestroy");
                    Engine.behaviours.Remove(behaviour);
                }
                if (component is not Transform) component.gameObject.components.Remove(component);
            }
            target.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = [];

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        public Transform transform { get; }
        /// <summary>
        /// The tag is fixed at Untagged with no setter, whereas Unity lets a tag be assigned.
        /// </summary>
        public string tag { get; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, whereas Unity also calls OnEnable or OnDisable on the
        /// behaviours of this object and its children.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type, true));
            // Only Awake runs here. Unity follows it with OnEnable and calls Start before the
            // first Update, which RunFrame never does.
            Engine.Call(component, "Awake");
            return component;
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.behaviours.Add(behaviour);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public bool CompareTag(string tag) => gameObject.tag == tag;
        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var node = transform; node is not null; node = node.parent)
                if (node.GetComponent<T>() is { } found) return found;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Collect(Transform node)
            {
                if (!includeInactive && !node.gameObject.activeSelf) return;
                found.AddRange(node.gameObject.components.OfType<T>());
                foreach (var child in node.children) Collect(child);
            }
            Collect(transform);
            return [.. found];
        }
    }

    public class MonoBehaviour : Component
    {
        private bool _enabled = true;

        /// <summary>Turning an active behaviour off calls its OnDisable.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                bool wasActive = isActiveAndEnabled;
                // Turning a behaviour back on calls no OnEnable here, unlike Unity.
                _enabled = value;
                if (wasActive && !value) Engine.Call(this, "OnDisable");
            }
        }

        public bool isActiveAndEnabled => this && _enabled && gameObject.activeInHierarchy;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = [];

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 position => parent is null ? localPosition : parent.position + localPosition;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform Find(string name) => children.FirstOrDefault(child => child.gameObject.name == name);
        /// <summary>
        /// Rotation and scale are not modelled, so points only shift by the position, whereas Unity
        /// applies all three.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + point;
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        /// <summary>
        /// worldPositionStays is ignored, so localPosition is kept and the world position moves
        /// with the new parent. Unity with true adjusts localPosition to keep the world position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
    }

    /// <summary>Runs the game loop's part that the host needs.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = [];
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = [];

        /// <summary>One frame: Update, then LateUpdate, on every active and enabled behaviour.</summary>
        public static void RunFrame()
        {
            foreach (var phase in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in behaviours.ToArray())
                    if (behaviour.isActiveAndEnabled) Call(behaviour, phase);
        }

        /// <summary>Calls a message method by name; like the engine, an exception is printed and the loop goes on.</summary>
        internal static void Call(Object target, string method)
        {
            var key = (target.GetType(), method);
            if (!Messages.TryGetValue(key, out var message))
                Messages[key] = message = key.Item1.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { message?.Invoke(target, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine($"{target.GetType().Name}.{method}: {ex.InnerException}"); }
        }
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        /// <summary>
        /// r, g and b are discarded, so all colors hold no values and are alike, whereas Unity
        /// keeps them and sets alpha to 1.
        /// </summary>
        public Color(float r, float g, float b) { }
        public static Color white => new(1f, 1f, 1f);
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float xMin { get; } = x;
        public float yMin { get; } = y;
        public float width { get; } = width;
        public float height { get; } = height;
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    /// <summary>A contact with the other object's transform.</summary>
    public sealed class Collision(Transform transform)
    {
        public Transform transform { get; } = transform;
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene { }

    public static class SceneManager
    {
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>Raises activeSceneChanged; a scene holds nothing that the plugin reads.</summary>
        public static void LoadScene(string sceneName) => activeSceneChanged?.Invoke(default, default);
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick { get; } = new();

        public sealed class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = [];
            public void AddListener(Action call) => _listeners.Add(call);
            public void RemoveAllListeners() => _listeners.Clear();
        }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        public static Keyboard current { get; set; }
        public KeyControl ctrlKey { get; } = new();
        public KeyControl cKey { get; } = new();
        public KeyControl vKey { get; } = new();
        public KeyControl xKey { get; } = new();
    }

    public class Mouse
    {
        public static Mouse current { get; set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A key's state for the current frame; the host sets it.</summary>
    public class KeyControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
    }
}
