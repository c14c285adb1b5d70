// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour): plain C# that lets the plug-in's code run without the engine.
// A host drives it with MonoBehaviour.StepFrame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool Destroyed;

        public virtual string name { get => _name ?? ""; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once here, with no OnDisable call; Unity waits until the end of
        /// the current frame and sends OnDisable first.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c)
            {
                c.Destroyed = true;
                c.gameObject.Components.Remove(c);
                // OnDestroy runs here even if Awake never did, while Unity calls it only on
                // objects that were once active.
                if (c is MonoBehaviour mb) mb.Call("OnDestroy");
            }
            else obj.Destroyed = true;
        }
        /// <summary>
        /// The delay is ignored and the object goes at once; Unity waits the given seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>Keeps an object when a new scene is loaded.</summary>
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            // Any object is kept through its root here; Unity warns and keeps nothing when the
            // object is not a root.
            if (go != null) go.transform.root.gameObject.KeepOnLoad = true;
        }

        /// <summary>Copies a GameObject with its children and a copy of each component's fields.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent);
        /// <summary>
        /// The world-space flag is ignored: the copy keeps the original's world position, which
        /// Unity does only when the flag is true.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)CloneObject(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)CloneObject(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, position, rotation);
            (copy is GameObject g ? g.transform : (copy as Component)?.transform)?.SetParent(parent);
            return copy;
        }

        private static Object CloneObject(Object original, Transform parent)
        {
            if (original is GameObject go) return go.Clone(parent);
            if (original is Component c)
            {
                GameObject copy = c.gameObject.Clone(parent);
                int index = c.gameObject.Components.IndexOf(c);
                return copy.Components[index];
            }
            var clone = (Object)original.MemberwiseClone();
            clone.Destroyed = false;
            return clone;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeepOnLoad;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            new Transform().Attach(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake is sent on activation here; Unity also sends OnEnable and, on deactivation,
        /// OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy)
            {
                foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(false).ToList()) mb.WakeIfNeeded();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // A UI component needs a RectTransform, which takes the place of the plain Transform.
            if ((type == typeof(RectTransform) || typeof(UI.Graphic).IsAssignableFrom(type) || typeof(UI.Selectable).IsAssignableFrom(type)) && !(transform is RectTransform))
            {
                Transform old = transform;
                var rect = new RectTransform();
                Components[0] = rect;
                rect.Attach(this);
                Components.RemoveAt(Components.Count - 1);
                rect.SetParent(old.parent, false);
                rect.localPosition = old.localPosition;
                foreach (Transform child in old.Children.ToList()) child.SetParent(rect, false);
                old.SetParent(null);
                if (type == typeof(RectTransform)) return rect;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.WakeIfNeeded();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();
        /// <summary>
        /// Inactive objects are searched too; Unity's default search skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Matches a plain name only; Unity's Find also takes a slash-separated path.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyTree();
            foreach (Component c in Components.ToList())
            {
                if (c is MonoBehaviour mb) mb.Call("OnDestroy");
                c.Destroyed = true;
            }
            transform.SetParent(null);
            Destroyed = true;
            All.Remove(this);
        }

        internal GameObject Clone(Transform parent)
        {
            // The copy keeps the original's name, while Unity appends (Clone) to it.
            var copy = new GameObject(name) { layer = layer, tag = tag, _active = false };
            if (transform is RectTransform rect) ((RectTransform)copy.AddComponent(typeof(RectTransform))).sizeDelta = rect.sizeDelta;
            copy.transform.SetParent(parent ?? transform.parent);
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            copy.transform.localScale = transform.localScale;
            var map = new Dictionary<Component, Component> { [transform] = copy.transform };
            foreach (Component c in Components.Skip(1))
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.Attach(copy);
                map[c] = cc;
            }
            foreach (Transform child in transform.Children.ToList())
            {
                GameObject childCopy = child.gameObject.Clone(copy.transform);
                for (int i = 0; i < child.gameObject.Components.Count; i++) map[child.gameObject.Components[i]] = childCopy.Components[i];
            }
            foreach (var pair in map)
            {
                if (pair.Key is Transform) continue;
                for (Type t = pair.Key.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                {
                    if (t == typeof(MonoBehaviour)) continue;
                    // Like the engine, only public (serialized) fields of a script are copied, and
                    // the engine's own components copy all their state.
                    BindingFlags which = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
                    if (t.Assembly == typeof(Object).Assembly) which |= BindingFlags.NonPublic;
                    foreach (FieldInfo f in t.GetFields(which))
                    {
                        object v = f.GetValue(pair.Key);
                        if (v is Component vc && map.TryGetValue(vc, out Component mapped)) v = mapped;
                        else if (v is GameObject vg && vg.transform.IsChildOf(transform)) v = map[vg.transform].gameObject;
                        // A reference-type field such as a list is shared with the original here,
                        // while Unity serializes and copies lists and arrays; private fields
                        // marked SerializeField are skipped here but copied by Unity.
                        f.SetValue(pair.Value, v);
                    }
                }
            }
            copy.SetActive(_active);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;

        internal void Attach(GameObject go)
        {
            gameObject = go;
            go.Components.Add(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable<Transform>
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public Vector3 position
        {
            // Parent rotation and scale are ignored, so the world position is just the sum of
            // local offsets up the chain; Unity applies both.
            get => _parent == null ? _localPosition : _parent.position + _localPosition;
            set => _localPosition = _parent == null ? value : value - _parent.position;
        }
        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        /// <summary>
        /// Rotation is stored per object and does not follow the parent, unlike Unity's, which
        /// combines with the parent's rotation.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 eulerAngles => rotation.eulerAngles;

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(localScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Quaternion r = rotation;
            Vector3 local = new Quaternion(-r.x, -r.y, -r.z, r.w) * (p - position);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }

        /// <summary>Finds a descendant by a slash-separated path of child names.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal IEnumerable<Transform> Walk()
        {
            yield return this;
            foreach (Transform c in Children.ToList())
                foreach (Transform d in c.Walk()) yield return d;
        }

        public IEnumerator<Transform> GetEnumerator() => Children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Awake runs when the component is added to an active object, Start before its first Update,
    /// and StepFrame runs Update (then OnGUI) on every active, enabled behaviour.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private bool _awoken, _started;

        internal void WakeIfNeeded()
        {
            if (_awoken) return;
            _awoken = true;
            Call("Awake");
        }

        internal void Call(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }


        /// <summary>Advances the clock by one frame of deltaTime seconds and runs every behaviour.</summary>
        public static void StepFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            List<MonoBehaviour> live = GameObject.All.ToList().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour mb in live)
            {
                if (!mb || !mb.isActiveAndEnabled) continue;
                mb.WakeIfNeeded();
                if (!mb._started)
                {
                    mb._started = true;
                    mb.Call("Start");
                }
                mb.Call("Update");
            }
            foreach (MonoBehaviour mb in live) if (mb && mb.isActiveAndEnabled) mb.Call("LateUpdate");
            GUI.Drawn.Clear();
            foreach (MonoBehaviour mb in live) if (mb && mb.isActiveAndEnabled) mb.Call("OnGUI");
            Input.EndFrame();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Loads a scene: every object not kept with DontDestroyOnLoad is destroyed.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene name is ignored: nothing is loaded, and objects are destroyed at once
            // rather than when Unity finishes the load.
            foreach (GameObject go in GameObject.All.Where(g => g.transform.parent == null && !g.KeepOnLoad).ToList()) Object.Destroy(go);
        }
    }
}
