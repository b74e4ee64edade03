// Stand-in for Unity's object model (Object, GameObject, Component, Transform, behaviours),
// Resources, Time, Debug and the engine's frame loop: only what the plug-in and the game
// stand-in call. Not Unity itself; see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        [NonSerialized] internal bool destroyed;
        private string _name;

        protected Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        internal virtual void Kill()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static void DestroyImmediate(Object o)
        {
            if (o != null) o.Kill();
        }

        // Unity defers this to the end of the frame; here it acts at once.
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DontDestroyOnLoad(GameObject o) => o.sceneHandle = -1;

        public static Mesh Instantiate(Mesh original) => original.Copy();

        // Copies the hierarchy with every component's fields; references into the copied
        // hierarchy point at the copies, [NonSerialized] fields start afresh.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // The copy keeps the original's name, while Unity appends "(Clone)". No Awake runs
            // during the copy: it runs at the copy's first Frame.Run tick, whereas Unity wakes the
            // behaviours of an active copy during Instantiate.
            var map = new Dictionary<object, object>();
            GameObject copy = CopyTree(original, map);
            copy.transform.SetParent(parent, false);
            foreach (var pair in map)
            {
                if (pair.Key is Component c && !(c is Transform))
                    CopyFields(c, pair.Value, map);
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject o, Dictionary<object, object> map)
        {
            var c = new GameObject(o.name) { layer = o.layer };
            c.SetActive(o.activeSelf);
            map[o] = c;
            map[o.transform] = c.transform;
            c.transform.localPosition = o.transform.localPosition;
            c.transform.localRotation = o.transform.localRotation;
            c.transform.localScale = o.transform.localScale;
            foreach (Component k in o.components)
            {
                if (!(k is Transform)) map[k] = c.Attach(k.GetType());
            }
            foreach (Transform child in o.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(c.transform, false);
            return c;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every field not marked [NonSerialized] is copied, private ones included.
                    // Unity copies only the public or [SerializeField] fields it can serialize, so
                    // a plain private field starts at its default in a Unity copy but keeps its
                    // value here.
                    if (!f.IsNotSerialized) f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object v, Dictionary<object, object> map)
        {
            if (v is Array a)
            {
                a = (Array)a.Clone();
                for (int i = 0; i < a.Length; i++) a.SetValue(Remap(a.GetValue(i), map), i);
                return a;
            }
            return v != null && map.TryGetValue(v, out object m) ? m : v;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        internal int sceneHandle = SceneManager.active;
        private bool _active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.parent != null ? transform.parent.gameObject.scene : new Scene { handle = sceneHandle };

        public void SetActive(bool value) => _active = value;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Awake runs at once on an active object, otherwise in the first frame it is active.
        public Component AddComponent(Type type)
        {
            Component c = Attach(type);
            // Only Awake runs here, and the stub never calls OnEnable at all. Unity also calls
            // OnEnable on an enabled behaviour of an active object.
            if (c is MonoBehaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        internal Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
                child.gameObject.Collect(list, includeInactive);
        }

        internal override void Kill()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (Component c in components.ToArray()) c.Kill();
            transform.parent?.children.Remove(transform);
            base.Kill();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        internal override void Kill()
        {
            go.components.Remove(this);
            base.Kill();
        }
    }

    public sealed class Transform : Component
    {
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root object always reports 0 here, while Unity gives its position among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        public Matrix4x4 localToWorldMatrix =>
            (parent == null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.InverseTRS(localPosition, localRotation, localScale) * (parent == null ? Matrix4x4.identity : parent.worldToLocalMatrix);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void SetPositionAndRotation(Vector3 p, Quaternion q)
        {
            position = p;
            rotation = q;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            // A detached object stays in the scene it was in.
            gameObject.sceneHandle = gameObject.scene.handle;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            localScale = p == null ? scale : Vector3.Scale(scale, new Vector3(1f / p.lossyScale.x, 1f / p.lossyScale.y, 1f / p.lossyScale.z));
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] private bool _awoken, _started;

        internal void Wake()
        {
            if (_awoken) return;
            _awoken = true;
            Call("Awake");
        }

        internal void Tick()
        {
            Wake();
            if (!enabled || destroyed) return;
            if (!_started)
            {
                _started = true;
                Call("Start");
            }
            Call("Update");
        }

        private void Call(string method)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                m.Invoke(this, null);
                return;
            }
        }
    }

    // The engine's player loop: one call runs one frame of 0.1 s.
    public static class Frame
    {
        public static void Run(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.unscaledTime += 0.1f;
                foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToArray())
                {
                    if (!b.destroyed && b.gameObject.activeInHierarchy) b.Tick();
                }
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to the standard console here instead of Unity's log, so Unity's log-message
        /// callbacks never see them.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }
}
