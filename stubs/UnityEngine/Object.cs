// Stand-in for Unity's objects, components, transforms and player loop: only what the plug-in and
// the example host call. Engine.Frame is the stand-in's own call that runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable 660, 661 // == compares liveness as in Unity; Equals stays reference equality
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        bool destroyed;
        string ownName = "";

        public virtual string name { get => ownName; set => ownName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name;

        // A destroyed object equals null, as in Unity.
        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>
        /// Destroys at once, not at the end of the frame as Unity does, and sends no OnDisable or
        /// OnDestroy message.
        /// </summary>
        public static void Destroy(Object o) { if (Alive(o)) o.Kill(); }
        internal virtual void Kill() => destroyed = true;
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// The sort mode is ignored. Results come in object creation order, then component order,
        /// which need not follow instance IDs as Unity's InstanceID mode does.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Cube }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
        }

        // A unit cube with its mesh, renderer and box collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = "Cube", vertices = Box.Corners(Vector3.zero, Vector3.one) };
            mesh.SetTriangles(Box.Faces.ToList(), 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The renderer gets no material, unlike Unity's primitives, which come with the
            // default material.
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        // Awake runs at once; Start waits for the next frame.
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            // Awake is sent even when the object is inactive, and OnEnable is never sent. Unity
            // holds Awake back until the object is active and follows it with OnEnable.
            if (c is MonoBehaviour) Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>
        /// Inactive children, and inactive parents in GetComponentInParent, are searched too,
        /// unlike Unity's default, which skips inactive objects unless includeInactive is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
            => components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Calls the method of that name on every behaviour of the object, private ones too.
        public void SendMessage(string methodName, object value)
        {
            // When no behaviour has a method of that name nothing happens, while Unity's default
            // RequireReceiver option logs an error.
            foreach (var b in GetComponents<MonoBehaviour>()) Engine.Send(b, methodName, value);
        }

        internal override void Kill()
        {
            base.Kill();
            all.Remove(this);
            foreach (var c in components.ToList()) c.Kill();
            foreach (var t in transform.children.ToList()) t.gameObject.Kill();
            transform.parent?.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal override void Kill()
        {
            base.Kill();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled sends no OnEnable or OnDisable, as Unity would.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 InverseTransformPoint(Vector3 p) => localToWorldMatrix.inverse.MultiplyPoint3x4(p);

        // With worldPositionStays the object keeps its place, turn and (unrotated) size in the world.
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            if (p != null) { var s = p.lossyScale; localScale = new Vector3(scale.x / s.x, scale.y / s.y, scale.z / s.z); }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Advances by each frame's deltaTime, not by wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    // Stand-in only: Unity's player loop, one frame a call.
    public static class Engine
    {
        static readonly List<(MonoBehaviour owner, Stack<IEnumerator> stack)> routines = new List<(MonoBehaviour, Stack<IEnumerator>)>();

        // Advances Time, sends Start (once) and Update to the enabled behaviours of active objects,
        // then resumes the coroutines that waited for this frame.
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            var waiting = routines.ToList();
            var live = GameObject.all.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled).ToList();
            foreach (var b in live)
                if (!b.started && b) { b.started = true; Send(b, "Start"); }
            foreach (var b in live)
                if (b) Send(b, "Update");
            // A coroutine stops only when its owner is destroyed, so it keeps running on an
            // inactive object, where Unity stops it.
            foreach (var r in waiting)
                if (!r.owner || !Step(r.stack)) routines.Remove(r);
        }

        // Calls a method by name through reflection, so Harmony patches on it run. An exception is
        // logged, as Unity does, and the frame goes on.
        internal static void Send(Component c, string method, params object[] args)
        {
            MethodInfo m = null;
            for (var t = c.GetType(); t != null && m == null; t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, args.Select(a => a.GetType()).ToArray(), null);
            try { m?.Invoke(c, args); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }

        // Runs the coroutine at once to its first yield.
        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            if (Step(stack)) routines.Add((owner, stack));
        }

        // Runs to the next yield that waits for a frame; a yielded IEnumerator runs nested and its
        // caller resumes when it ends. False once the coroutine has ended.
        static bool Step(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e) { Console.Error.WriteLine(e); return false; }
                if (!more) stack.Pop();
                else if (stack.Peek().Current is IEnumerator inner) stack.Push(inner);
                else return true;
            }
            return false;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        // Nothing loads scenes here, so it is never raised.
        public static event Action<Scene, LoadSceneMode> sceneLoaded { add { } remove { } }
    }
}
