// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform (with the
// matrices that place its points) and
// MonoBehaviour (AddComponent calls Awake on an object active in the hierarchy, as the engine
// does, so a prefab kept under an inactive root stays asleep; Destroy calls OnDestroy), with the
// frame runner (Frames) that plays the engine's loop: Update, LateUpdate and OnGUI on every live
// behaviour.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's objects and frame loop in memory. Where it behaves differently from the
    /// engine, the comment at that member says so.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontSave = 52 }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        internal bool _destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o == null);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        /// <summary>
        /// Destruction happens at once here, so the object already compares equal to null after
        /// this call. Unity delays it until after the current Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (Component c in go.Components.ToArray()) if (!(c is Transform)) Destroy(c);
                foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                go.transform._destroyed = true;
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb) Frames.Call(mb, "OnDestroy");
                c.gameObject.Components.Remove(c);
            }
            o._destroyed = true;
        }

        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// Does nothing in this stub. Unity moves the object into a scene that survives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// Copies only the root and its components, with their field values as they are. Awake
        /// always runs on the copy. Unity also clones the child hierarchy, keeps the original's
        /// active state, remaps references inside the copy, and calls Awake only when the clone is
        /// active.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            GameObject copy = new GameObject(source.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.transform.localScale = source.transform.localScale;
            copy.layer = source.layer;
            copy.tag = source.tag;
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                Component made = (Component)Activator.CreateInstance(c.GetType(), true);
                foreach (FieldInfo f in Fields(c.GetType())) f.SetValue(made, f.GetValue(c));
                copy.Attach(made);
            }
            foreach (Component c in copy.Components.ToArray())
                if (c is MonoBehaviour mb) Frames.Call(mb, "Awake");
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;

        public GameObject() : this("GameObject") { }
        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag in this stub. Unity also calls Awake on behaviours not yet awoken,
        /// and OnEnable or OnDisable when the object's active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;
        public bool CompareTag(string t) => tag == t;

        internal void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour mb) Frames.Live.Add(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Frames.Call(mb, "Awake");
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in Components) if (type.IsInstanceOfType(c) && !c._destroyed) return c;
            return null;
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().Length > 0 ? GetComponentsInChildren<T>()[0] : default(T);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, result, includeInactive);
        }
        static void Collect<T>(GameObject go, List<T> into, bool includeInactive)
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (Component c in go.Components) if (c is T t) into.Add(t);
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, into, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public bool CompareTag(string t) => gameObject.CompareTag(t);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Vector3 _local;
        public Transform parent { get; private set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position
        {
            // Adds only the parent's position and ignores its rotation and scale. Unity applies
            // those through the parent's matrix.
            get => parent == null ? _local : parent.position + _local;
            set => _local = parent == null ? value : value - parent.position;
        }
        public Vector3 localPosition { get => _local; set => _local = value; }
        /// <summary>
        /// A fixed world forward in this stub. Unity rotates Vector3.forward by the transform's
        /// rotation.
        /// </summary>
        public Vector3 forward => Vector3.forward;
        /// <summary>Places points of this transform's space in the world: its position, rotation and scale.</summary>
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Quaternion q = rotation;
                Vector3 s = lossyScale;
                return Matrix4x4.Scale(new Vector3(1f / s.x, 1f / s.y, 1f / s.z)) * Matrix4x4.Rotate(new Quaternion(-q.x, -q.y, -q.z, q.w))
                    * Matrix4x4.Translate(-position);
            }
        }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public void SetParent(Transform p)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            position = world;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
        public static void print(object message) => System.Console.WriteLine(message);
    }

    /// <summary>
    /// The engine's loop as a run drives it: each frame advances Time, runs Update and LateUpdate
    /// on every live behaviour and then the IMGUI passes (an input pass when something is queued,
    /// then a repaint pass that Drawn records).
    /// </summary>
    public static class Frames
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Seconds per frame.</summary>
        public static float Delta = 0.02f;

        internal static bool Call(MonoBehaviour mb, string method)
        {
            MethodInfo m = Find(mb.GetType(), method);
            if (m == null) return false;
            m.Invoke(mb, null);
            return true;
        }

        // As in the engine, an exception in a frame's message is logged and the frame goes on.
        static void Message(MonoBehaviour mb, string method)
        {
            try { Call(mb, method); }
            catch (TargetInvocationException e) { System.Console.WriteLine("Exception in " + mb.GetType().Name + "." + method + ": " + e.InnerException); }
        }

        static MethodInfo Find(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            _methods[(type, name)] = m;
            return m;
        }

        static List<MonoBehaviour> Running()
        {
            Live.RemoveAll(b => b._destroyed);
            return Live.FindAll(b => b.isActiveAndEnabled);
        }

        /// <summary>Runs whole frames.</summary>
        public static void Run(int count = 1)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>Runs frames until the given seconds of game time have passed.</summary>
        public static void Wait(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-4f) Frame();
        }

        /// <summary>
        /// OnEnable, OnDisable and FixedUpdate are never sent in this stub, unlike in Unity's loop.
        /// </summary>
        static void Frame()
        {
            Time.Advance(Delta);
            Input.BeginFrame();
            foreach (MonoBehaviour b in Running())
            {
                if (!b.Started) { b.Started = true; Message(b, "Start"); }
            }
            foreach (MonoBehaviour b in Running()) if (b.Started) Message(b, "Update");
            foreach (MonoBehaviour b in Running()) if (b.Started) Message(b, "LateUpdate");
            if (GUI.BeginInputPass()) Pass();
            GUI.BeginRepaintPass();
            Pass();
        }

        static void Pass()
        {
            foreach (MonoBehaviour b in Running()) if (b.Started) Message(b, "OnGUI");
        }

        /// <summary>Controls drawn in the last repaint pass.</summary>
        public static List<GUI.Drawn> Drawn => GUI.Recorded;

        /// <summary>Queues a key press for the next frame (Input and the IMGUI event).</summary>
        public static void Press(KeyCode key) => Input.Queue(key);

        /// <summary>Queues a mouse press on the nth control drawn with this caption (or tooltip) last pass.</summary>
        public static bool Click(string caption, int nth = 0)
        {
            foreach (GUI.Drawn d in GUI.Recorded)
            {
                if ((d.Text == caption || d.Tip == caption) && d.Kind != "Label" && nth-- == 0)
                {
                    MouseDown(d.Rect.center);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Queues a mouse press at a screen point.</summary>
        public static void MouseDown(Vector2 at) => GUI.QueueMouse(at);

        /// <summary>Text typed into the field named so (or the focused field when null) next pass.</summary>
        public static void TypeText(string controlName, string text) => GUI.QueueText(controlName, text);

        /// <summary>The last repaint pass as text, one control a line.</summary>
        public static string Dump()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (GUI.Drawn d in GUI.Recorded) sb.AppendLine(d.ToString());
            return sb.ToString();
        }
    }
}
