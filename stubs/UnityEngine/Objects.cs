// Stand-in for the Unity engine, not Unity's own code: objects, components, transforms and the frame
// loop that the game's scripts run in. EngineLoop is the stand-in's own host API; a host (the
// example or a test) builds a scene and calls EngineLoop.RunFrame once per frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        internal bool keepOnLoad;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        static bool IsNull(Object o) => o is null || o.destroyed;

        // A destroyed object compares equal to null, as the scripts expect.
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
                return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        // Destroyed at the end of the frame once t seconds have passed.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsNull(obj))
                EngineLoop.pendingDestroys.Add((obj, Time.time + t));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // The stub marks the root of whatever object it is given, whereas Unity applies
            // DontDestroyOnLoad only to root objects and warns when given a child.
            if (go != null)
                go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject go in EngineLoop.objects.ToArray())
            {
                if (!go.activeInHierarchy)
                    continue;
                if (go is T found)
                    return found;
                foreach (Component c in go.components)
                    if (c is T t)
                        return t;
            }
            return null;
        }

        // A real clone: the object, its components' field values and its children.
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = CloneTree(original, original.name + "(Clone)");
            copy.WakeHierarchy();
            return copy;
        }

        static GameObject CloneTree(GameObject original, string name)
        {
            GameObject copy = new GameObject(name) { activeSelf = original.activeSelf };
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
                if (!(c is Transform))
                    copy.components.Add(c.CloneFor(copy));
            foreach (Transform child in original.transform.children)
                CloneTree(child.gameObject, child.gameObject.name).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            component.OnAttach();
            if (component is MonoBehaviour mb && activeInHierarchy)
                mb.Wake();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t)
                    return t;
            return default;
        }

        /// <summary>
        /// No OnEnable or OnDisable message is sent here, unlike Unity. Activating only sends Awake
        /// to scripts that have not yet had it.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy)
                WakeHierarchy();
        }

        internal void WakeHierarchy()
        {
            if (!activeInHierarchy)
                return;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb)
                    mb.Wake();
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.WakeHierarchy();
        }

        /// <summary>
        /// The stub compares the whole name only, whereas Unity also accepts a path such as
        /// "Parent/Child" and walks the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in EngineLoop.objects)
                if (go.name == name && go.activeInHierarchy)
                    return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // The stub gives an empty Mesh and a plain Collider, whereas Unity gives the built-in
            // shape mesh and a collider type that matches the primitive.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }

        /// <summary>
        /// No OnDisable or OnDestroy message reaches the scripts, unlike Unity, which sends both
        /// before an object goes.
        /// </summary>
        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.OnDestroyed();
            foreach (Component c in components)
                c.destroyed = true;
            transform.parent?.children.Remove(transform);
            EngineLoop.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal virtual void OnAttach() { }

        internal virtual Component CloneFor(GameObject owner)
        {
            // The copy is shallow and copies every field, so references to objects in the original
            // hierarchy still point there. Unity copies serialized fields only and remaps
            // references inside the cloned hierarchy to the copies.
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform root => parent == null ? this : parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 s = parent.lossyScale;
                Vector3 local = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            // Only world position and rotation are kept. Unity also adjusts the local scale so
            // that the world scale stays the same.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        public void LookAt(Transform target)
        {
            Vector3 direction = target.position - position;
            if (direction.sqrMagnitude > 1e-10f)
                rotation = Quaternion.LookRotation(direction);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken;
        internal bool started;

        internal bool Runs => !destroyed && enabled && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (awoken || destroyed)
                return;
            awoken = true;
            Send("Awake");
        }

        // Calls a message method such as Update when the script declares one, private or not.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            // An exception from a script leaves RunFrame and ends the frame there, whereas Unity
            // logs the exception and goes on to the next script.
            method?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        internal override Component CloneFor(GameObject owner)
        {
            MonoBehaviour copy = (MonoBehaviour)base.CloneFor(owner);
            copy.awoken = false;
            copy.started = false;
            return copy;
        }
    }

    // The stand-in's frame loop: the part of the engine that runs the scripts.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(Object target, float due)> pendingDestroys = new List<(Object, float)>();

        // Every live object of the scene, for the host to inspect.
        public static IEnumerable<GameObject> Objects => objects.ToArray();

        public static void RunFrame(float deltaTime)
        {
            Application.isPlaying = true;
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            foreach (MonoBehaviour mb in Behaviours())
                if (mb.Runs)
                    mb.Wake();
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.Runs && !mb.started)
                {
                    mb.started = true;
                    mb.Send("Start");
                }
            }
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.Runs && mb.started)
                    mb.Send("Update");
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.Runs && mb.started)
                    mb.Send("LateUpdate");
            foreach (GameObject go in objects.ToArray())
                if (go.activeInHierarchy && !go.destroyed)
                    go.GetComponent<ParticleSystem>()?.Step(deltaTime);

            foreach (var pending in pendingDestroys.ToArray())
            {
                if (pending.due <= Time.time)
                {
                    pendingDestroys.Remove(pending);
                    if (!pending.target.destroyed)
                        pending.target.OnDestroyed();
                }
            }
        }

        // Destroys every root object that was not kept with DontDestroyOnLoad, as loading a new
        // scene does.
        public static void UnloadScene()
        {
            foreach (GameObject go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad)
                    go.OnDestroyed();
        }

        static List<MonoBehaviour> Behaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in objects.ToArray())
                foreach (Component c in go.components)
                    if (c is MonoBehaviour mb)
                        list.Add(mb);
            return list;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying { get; internal set; }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
}
