// Stand-in for the Unity engine's object model: UnityEngine.Object, GameObject, components, the
// frame loop (Engine, stand-in only), Time, Debug, Application, Resources, Screen and Cursor.
// Written from what the kit and the mod call; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> _doomed = new List<Object>();
        internal bool Dead;

        public Object() { Live.Add(this); }

        public virtual string name { get; set; } = "";

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.Dead, bNull = (object)b == null || b.Dead;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object o)
        {
            if (o != null && !_doomed.Contains(o)) { _doomed.Add(o); }
        }

        // No scene is ever unloaded here, so every object already lives on.
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// The original is cast to GameObject, so passing a component throws InvalidCastException,
        /// unlike Unity, which copies the component's whole object.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject copy = ((GameObject)(Object)original).CopyTree(parent);
            if (copy.activeInHierarchy) { copy.Notify(true); }
            return (T)(Object)copy;
        }

        internal static void DestroyDoomed()
        {
            while (_doomed.Count > 0)
            {
                Object o = _doomed[0];
                _doomed.RemoveAt(0);
                if (!o.Dead) { o.DestroyNow(); }
            }
        }

        internal virtual void DestroyNow()
        {
            Dead = true;
            Live.Remove(this);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name) : this(name, new Transform()) { }

        // The mod passes typeof(RectTransform) alone: a UI object.
        public GameObject(string name, params Type[] components) : this(name, new RectTransform()) { }

        private GameObject(string name, Transform t)
        {
            this.name = name;
            transform = t;
            Attach(t);
        }

        public Transform transform { get; }
        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy
        {
            get { return _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) { Notify(!was); }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) { b.Activated(true); }
            return c;
        }

        public T GetComponent<T>() { return _components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        /// <summary>The first active object with this name.</summary>
        public static GameObject Find(string name)
        {
            return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) { return; }
            found.AddRange(_components.OfType<T>());
            foreach (Transform child in transform.Children) { child.gameObject.Collect(found, includeInactive); }
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
        }

        internal void Detach(Component c) { _components.Remove(c); }

        // This object's activeInHierarchy just became `on`: wake or put to sleep its behaviours
        // and those of the children that follow it.
        internal void Notify(bool on)
        {
            foreach (Behaviour b in _components.OfType<Behaviour>().ToArray()) { b.Activated(on); }
            foreach (Transform child in transform.Children.ToArray())
            {
                if (child.gameObject._activeSelf) { child.gameObject.Notify(on); }
            }
        }

        internal GameObject CopyTree(Transform parent)
        {
            Transform t = (Transform)transform.Copy();
            GameObject copy = new GameObject(name, t) { _activeSelf = _activeSelf };
            t.SetParent(parent, false);
            foreach (Component c in _components.Where(c => c != transform)) { copy.Attach(c.Copy()); }
            foreach (Transform child in transform.Children.ToArray()) { child.gameObject.CopyTree(t); }
            return copy;
        }

        internal override void DestroyNow()
        {
            Dead = true;
            foreach (Transform child in transform.Children.ToArray()) { child.gameObject.DestroyNow(); }
            foreach (Component c in _components.ToArray()) { c.DestroyNow(); }
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        internal virtual Component Copy()
        {
            Component c = (Component)MemberwiseClone();
            c.Dead = false;
            Live.Add(c);
            return c;
        }

        internal override void DestroyNow()
        {
            gameObject.Detach(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> _methods =
            new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        private bool _awake;

        public bool enabled { get; set; } = true;

        internal void Activated(bool on)
        {
            // No Start message is ever sent here, unlike Unity, which calls Start before a
            // behaviour's first Update.
            if (on && !_awake) { _awake = true; Call("Awake"); }
            if (enabled) { Call(on ? "OnEnable" : "OnDisable"); }
        }

        // Unity's messages: a method of that name with no parameters, public or not. An exception
        // is logged and the frame goes on.
        internal void Call(string message)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(GetType(), message);
            MethodInfo m;
            if (!_methods.TryGetValue(key, out m))
            {
                for (Type t = GetType(); t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                _methods[key] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal override Component Copy()
        {
            Behaviour b = (Behaviour)base.Copy();
            b._awake = false;
            return b;
        }

        internal override void DestroyNow()
        {
            if (_awake && enabled && gameObject.activeInHierarchy) { Call("OnDisable"); }
            if (_awake) { Call("OnDestroy"); }
            base.DestroyNow();
        }
    }

    public class MonoBehaviour : Behaviour { }

    public enum Space { Self }

    public class Transform : Component
    {
        private Transform _parent;
        private Vector3 _euler;
        internal List<Transform> Children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles
        {
            get { return _euler; }
            set { _euler = new Vector3(Mathf.Repeat(value.x, 360f), Mathf.Repeat(value.y, 360f), Mathf.Repeat(value.z, 360f)); }
        }
        public Transform parent { get { return _parent; } }

        /// <summary>World position: through the parents with their scale and z rotation (the 2D that
        /// an overlay needs); an overlay canvas puts its children on the screen.</summary>
        public Vector3 position { get { return TransformPoint(Vector3.zero); } }

        // Every caller passes worldPositionStays false: the local values are kept.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (was != gameObject.activeInHierarchy) { gameObject.Notify(!was); }
        }

        public Transform Find(string n) { return Children.FirstOrDefault(c => c.name == n); }

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) { return; }
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(index, 0, _parent.Children.Count), this);
        }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        // Exact for a turn about one of the three axes, the only kind made here.
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            localEulerAngles = _euler + axis * angle;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Canvas canvas = gameObject.GetComponent<Canvas>();
            if (canvas != null) { return canvas.ToScreen(p); }
            Vector3 s = Vector3.Scale(p, localScale);
            float a = _euler.z * Mathf.Deg2Rad, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
            Vector3 local = new Vector3(s.x * cos - s.y * sin, s.x * sin + s.y * cos, s.z) + Offset();
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        internal virtual Vector3 Offset() { return localPosition; }

        internal override Component Copy()
        {
            Transform t = (Transform)base.Copy();
            t._parent = null;
            t.Children = new List<Transform>();
            return t;
        }

        /// <summary>
        /// Destroying a Transform on its own does nothing and logs nothing, unlike Unity, which
        /// refuses it with an error.
        /// </summary>
        internal override void DestroyNow()
        {
            if (!gameObject.Dead) { return; }   // only with its object
            _parent?.Children.Remove(this);
            base.DestroyNow();
        }
    }

    /// <summary>Stand-in only: the engine's player loop, run one frame at a time.</summary>
    public static class Engine
    {
        public const float Step = 1f / 30f;

        /// <summary>Advances Time, runs Update then LateUpdate on the enabled behaviours of
        /// active objects, then the frame's destroys. Destroys asked for between frames belong to
        /// the frame before, so they come first.</summary>
        public static void Frame(float dt = Step)
        {
            Object.DestroyDoomed();
            Time.Advance(dt);
            Behaviour[] live = Object.Live.OfType<Behaviour>().ToArray();
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (Behaviour b in live)
                {
                    if (!b.Dead && b.enabled && b.gameObject.activeInHierarchy) { b.Call(message); }
                }
            }
            Object.DestroyDoomed();
        }

        /// <summary>Frames at 30 a second for this long.</summary>
        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds - 0.001f; t += Step) { Frame(); }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
        }
    }

    public enum LogType { Error, Warning, Log }

    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }

        private static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            Application.Raise(text, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-persistent");

        /// <summary>
        /// The stack trace is always empty here, whereas Unity passes one with errors.
        /// </summary>
        internal static void Raise(string text, LogType type) { logMessageReceived?.Invoke(text, "", type); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
