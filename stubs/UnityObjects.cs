/*
 * Stand-in for the Unity engine's object model: objects, game objects, components, transforms
 * and behaviours, with the engine's frame loop as Engine.Tick. It is a plain replacement that lets
 * the plug-in run outside the game; it is not the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed;

        public Object() => Engine.Track(this);
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // Like the engine, a destroyed object compares equal to null and converts to false.
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object value && this == value;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        /// <summary>
        /// Does nothing here, whereas Unity moves the object out of its scene so that it survives a
        /// scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            Engine.Objects.Where(item => item.transform.parent is null && item.activeInHierarchy).SelectMany(item => item.GetComponentsInChildren<T>()).ToArray();

        /// <summary>
        /// Destruction happens at once, whereas Unity defers it until after the current frame's
        /// update loop. A game object's behaviours get OnDisable and OnDestroy right away.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject)
            {
                foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true)) Engine.Remove(behaviour);
                foreach (var component in gameObject.GetComponentsInChildren<Component>(true)) { component.destroyed = true; component.gameObject.destroyed = true; }
                gameObject.transform.Detach();
            }
            else if (target is Component component and not Transform)
            {
                if (component is MonoBehaviour behaviour) Engine.Remove(behaviour);
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
            else target.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original, null, false);
            var transform = copy is GameObject gameObject ? gameObject.transform : ((Component)(Object)copy).transform;
            transform.position = position;
            transform.rotation = rotation;
            return copy;
        }

        /// <summary>
        /// Copies the whole object tree with its components. Public fields (all fields of the
        /// engine's own components) are copied, and references into the copied tree are pointed at
        /// the copies, as the engine does with serialized fields.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = Copy(source, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParentRaw(parent);
            if (worldPositionStays)
            {
                copy.transform.position = source.transform.position;
                copy.transform.rotation = source.transform.rotation;
            }
            foreach (var component in map.Values.OfType<Component>())
                foreach (var field in Fields(component))
                    if (field.GetValue(component) is Object target && map.TryGetValue(target, out var replacement)) field.SetValue(component, replacement);
            Engine.Refresh(copy);
            return (T)map[original];
        }

        private static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                // Only public fields of script classes are copied, so a private field marked
                // SerializeField keeps its default value in the copy. Unity copies every
                // serialized field.
                var builtIn = component.GetType().Namespace?.StartsWith("UnityEngine") == true;
                foreach (var field in Fields(component))
                    if (builtIn || field.IsPublic) field.SetValue(clone, field.GetValue(component));
                if (component is Behaviour behaviour) ((Behaviour)clone).enabledState = behaviour.enabledState;
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (var child in source.transform.children)
                Copy(child.gameObject, map).transform.SetParentRaw(copy.transform);
            return copy;
        }

        /// <summary>The instance fields that a component's own classes declare.</summary>
        private static IEnumerable<FieldInfo> Fields(Component component)
        {
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Engine.Refresh(this);
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            Engine.Refresh(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (var child in gameObject.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Also searches inactive objects, whereas Unity's default skips components on inactive
        /// game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var transform = this.transform; transform is not null; transform = transform.parent)
                if (transform.gameObject.TryGetComponent(out T component)) return component;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool enabledState = true;

        public bool enabled
        {
            get => enabledState;
            set
            {
                if (enabledState == value) return;
                enabledState = value;
                Engine.Refresh(gameObject);
            }
        }

        public bool isActiveAndEnabled => this && enabledState && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is called on the new instance, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent is null ? local : parent.TransformPoint(local);
        }

        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(localRotation) * ((parent is null ? point : parent.InverseTransformPoint(point)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetParent(Transform value, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            SetParentRaw(value);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            Engine.Refresh(gameObject);
        }

        internal void SetParentRaw(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        internal void Detach() => SetParentRaw(null);

        /// <summary>
        /// Matches only a direct child by its exact name, whereas Unity's Find also accepts a
        /// slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);

        public bool IsChildOf(Transform other)
        {
            for (var transform = this; transform is not null; transform = transform.parent)
                if (transform == other) return true;
            return false;
        }
    }

    public enum KeyCode { F7 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.Pressed.Contains(key);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random source = new();
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return both 0 and 1.
        /// </summary>
        public static float value => (float)source.NextDouble();
    }

    /// <summary>
    /// The engine's part for a host program or a test: Awake when a behaviour becomes active,
    /// Start once before its first frame, then Update and LateUpdate every Tick, OnDisable and
    /// OnDestroy as the engine calls them. Each behaviour on an object with a PhotonView runs as
    /// the simulated client that the view belongs to.
    /// </summary>
    public static class Engine
    {
        private static readonly List<Object> objects = new();
        private static readonly List<MonoBehaviour> behaviours = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        internal static readonly HashSet<KeyCode> Pressed = new();

        internal static IEnumerable<GameObject> Objects
        {
            get
            {
                objects.RemoveAll(item => !item);
                return objects.OfType<GameObject>().ToArray();
            }
        }

        internal static void Track(Object target) => objects.Add(target);

        /// <summary>Holds the key down for the next Tick.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        public static void Tick(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            var snapshot = behaviours.ToArray();
            foreach (var behaviour in snapshot)
                if (behaviour.live && !behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            foreach (var behaviour in snapshot) if (behaviour.live) Call(behaviour, "Update");
            foreach (var behaviour in snapshot) if (behaviour.live) Call(behaviour, "LateUpdate");
            Pressed.Clear();
        }

        /// <summary>Destroys every object, as a fresh start of the game.</summary>
        public static void Reset()
        {
            foreach (var gameObject in Objects) if (gameObject.transform.parent is null) Object.Destroy(gameObject);
            foreach (var target in objects.ToArray()) Object.Destroy(target);
            objects.Clear();
            behaviours.Clear();
            Pressed.Clear();
            Time.deltaTime = Time.unscaledTime = 0f;
        }

        /// <summary>
        /// Only Awake and OnDisable are sent. No behaviour ever receives OnEnable here, although
        /// Unity calls it whenever a behaviour becomes enabled and active.
        /// </summary>
        internal static void Refresh(GameObject root)
        {
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                var active = behaviour && behaviour.gameObject.activeInHierarchy;
                if (active && !behaviour.awoken)
                {
                    behaviour.awoken = true;
                    behaviours.Add(behaviour);
                    Call(behaviour, "Awake");
                }
                var live = active && behaviour.enabledState && behaviour;
                if (live == behaviour.live) continue;
                behaviour.live = live;
                if (!live) Call(behaviour, "OnDisable");
            }
        }

        internal static void Remove(MonoBehaviour behaviour)
        {
            if (behaviour.live)
            {
                behaviour.live = false;
                Call(behaviour, "OnDisable");
            }
            if (behaviour.awoken) Call(behaviour, "OnDestroy");
            behaviours.Remove(behaviour);
        }

        private static void Call(MonoBehaviour behaviour, string name)
        {
            var type = behaviour.GetType();
            if (!methods.TryGetValue((type, name), out var method))
            {
                for (var current = type; method is null && current != typeof(MonoBehaviour); current = current.BaseType)
                    method = current.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                methods[(type, name)] = method;
            }
            if (method is null) return;
            var view = behaviour.GetComponent<Photon.Pun.PhotonView>();
            using var scope = Photon.Pun.PhotonNetwork.RunAs(view ? view.client : null);
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException error)
            {
                // The engine logs an exception from a callback and goes on with the frame.
                Console.Error.WriteLine($"Exception in {type.Name}.{name}: {error.InnerException}");
            }
        }
    }
}
