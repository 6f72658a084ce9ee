// Stand-in for the Unity engine's object model (UnityEngine): objects with Unity's null for
// destroyed ones, a GameObject/Transform scene graph with local and world poses, components,
// Instantiate that copies a hierarchy, and MonoBehaviour messages and coroutines run by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        static int _nextId;
        readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        internal bool _destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) && Dead(b)) return true;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var c = Instantiate(original);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return c;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var c = Instantiate(original, parent);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return c;
        }
        public static Object Instantiate(Object original) => Clone(original, null, false);

        static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.CloneTree(go, parent, worldStays);
            if (original is Component comp) return Instantiate(comp.gameObject, parent, worldStays).GetComponent(comp.GetType());
            var copy = original.CopyAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>A plain copy of an asset (mesh, material, texture...); engine objects override it.</summary>
        internal virtual Object CopyAsset() => (Object)MemberwiseClone();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            EngineLoop.Later(Math.Max(0f, t), () => DestroyImmediate(obj));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj._destroyed = true;
        }

        /// <summary>The object's root survives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // This stub marks the root of whatever object is passed, so a nested child takes its
            // whole hierarchy along. Unity accepts only root GameObjects or components on them,
            // and for other objects it warns instead of keeping them.
            if (go != null) go.transform.root.gameObject._dontDestroyOnLoad = true;
        }

        /// <summary>
        /// The sort argument is ignored in this stub. Results always come in GameObject creation
        /// order, with each object followed by its live components. In Unity, InstanceID sorting
        /// orders the results by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object => Scene.All<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => Scene.All<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => Scene.All<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Scene.All<T>(includeInactive).ToArray();
        public static T FindObjectOfType<T>() where T : Object => Scene.All<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Scene.All<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Scene.All<T>(false).FirstOrDefault();
    }

    /// <summary>Every live GameObject, in creation order.</summary>
    internal static class Scene
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static IEnumerable<T> All<T>(bool includeInactive) where T : Object
        {
            foreach (var go in Objects.ToArray())
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (var c in go._components.ToArray())
                    if (c is T tc && !c._destroyed) yield return tc;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _dontDestroyOnLoad;
        bool _active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Scene.Objects.Add(this);
            var t = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(t);
            foreach (var c in components) if (c != typeof(RectTransform) && c != typeof(Transform)) AddComponent(c);
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This stub always returns a default, invalid scene. In Unity this gives the scene the
        /// GameObject actually belongs to.
        /// </summary>
        public SceneManagement.Scene scene => default;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) transform.Walk(t => { if (t.gameObject.activeInHierarchy) foreach (var b in t.gameObject._components.OfType<MonoBehaviour>().ToArray()) b.Activated(); });
            else if (was && !activeInHierarchy) transform.Walk(t => { foreach (var b in t.gameObject._components.OfType<MonoBehaviour>().ToArray()) b.Deactivated(); });
        }

        internal void Attach(Component c) { c._gameObject = this; _components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform)) return transform;
            // Of all RequireComponent types, this stub honours only RectTransform, by swapping the
            // Transform. Any other required component type is not added, whereas Unity adds each
            // missing required component before the new one.
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 == typeof(RectTransform) && !(transform is RectTransform)) UseRectTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activated();
            return c;
        }

        /// <summary>Swaps the Transform for a RectTransform in place, keeping pose, parent and children.</summary>
        void UseRectTransform()
        {
            var old = transform;
            var rt = new RectTransform();
            rt._gameObject = this;
            _components[0] = rt;
            var parent = old.parent;
            int index = old.GetSiblingIndex();
            rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
            foreach (var child in old.Children.ToArray()) child.SetParent(rt, false);
            old.SetParent(null, false);
            rt.SetParent(parent, false);
            rt.SetSiblingIndex(index);
            old._destroyed = true;
        }

        internal void RemoveComponent(Component c)
        {
            // Removing a Transform returns silently here and leaves it live. Unity refuses too,
            // but it logs an error.
            if (c is Transform) return;
            if (_components.Remove(c))
            {
                if (c is MonoBehaviour mb) mb.Destroyed();
                c._destroyed = true;
            }
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c._destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public T[] GetComponents<T>() => _components.Where(c => c is T && !c._destroyed).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => _components.Where(c => type.IsInstanceOfType(c) && !c._destroyed).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            transform.Walk(t => { if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>()); }, includeInactive);
            return list.ToArray();
        }
        /// <summary>
        /// The includeInactive argument is ignored in this stub, so components on inactive
        /// GameObjects are returned as well. Unity skips inactive GameObjects unless
        /// includeInactive is true. GetComponentsInParent below behaves the same way.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public bool CompareTag(string t) => tag == t;

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                bool rooted = name.StartsWith("/");
                var path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                string head = path.Substring(0, slash), rest = path.Substring(slash + 1);
                foreach (var go in Scene.Objects.ToArray())
                {
                    if (go._destroyed || !go.activeInHierarchy || go.name != head || (rooted && go.transform.parent != null)) continue;
                    var t = go.transform.Find(rest);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Scene.Objects.FirstOrDefault(g => !g._destroyed && g.name == name && g.activeInHierarchy);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in _components.ToArray()) if (c is MonoBehaviour mb) mb.Destroyed();
            foreach (var c in _components) c._destroyed = true;
            transform.SetParent(null, false);
            _destroyed = true;
            Scene.Objects.Remove(this);
        }

        /// <summary>Copies the hierarchy and its components; references inside the copied tree point at the copies.</summary>
        internal static GameObject CloneTree(GameObject src, Transform parent, bool worldStays)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyNode(src, map);
            foreach (var pair in map.ToArray())
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            copy.name = src.name + "(Clone)";
            var ct = copy.transform;
            if (parent != null)
            {
                if (worldStays) { var p = src.transform.position; var r = src.transform.rotation; ct.SetParent(parent, false); ct.position = p; ct.rotation = r; }
                else ct.SetParent(parent, false);
            }
            else { ct.localPosition = src.transform.position; ct.localRotation = src.transform.rotation; }
            if (copy.activeInHierarchy) ct.Walk(t => { foreach (var b in t.gameObject._components.OfType<MonoBehaviour>().ToArray()) if (t.gameObject.activeInHierarchy) b.Activated(); });
            return copy;
        }

        static GameObject CopyNode(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, _active = src._active };
            map[src] = go;
            var st = src.transform;
            go._components.Clear();
            var t = st is RectTransform srt ? new RectTransform { anchorMin = srt.anchorMin, anchorMax = srt.anchorMax, pivot = srt.pivot, anchoredPosition = srt.anchoredPosition, sizeDelta = srt.sizeDelta } : new Transform();
            go.Attach(t);
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            map[st] = t;
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var cc = c.CloneComponent();
                go.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in st.Children)
            {
                var cg = CopyNode(child.gameObject, map);
                cg.transform.SetParent(t, false);
            }
            return go;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "_gameObject") continue;
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
                    }
                    else if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()) && f.GetValue(c) is Array arr)
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object o && map.TryGetValue(o, out var m)) copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                }
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public new string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        internal virtual Component CloneComponent() { var c = (Component)MemberwiseClone(); c._gameObject = null; return c; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string t) => gameObject.tag == t;
    }

    public class Transform : Component, IEnumerable
    {
        Vector3 _lp, _ls = Vector3.one;
        Quaternion _lr = Quaternion.identity;
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(_lp, _lr, _ls) : _parent.localToWorldMatrix * Matrix4x4.TRS(_lp, _lr, _ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            get
            {
                var m = localToWorldMatrix;
                return new Vector3(((Vector3)m.GetColumn(0)).magnitude, ((Vector3)m.GetColumn(1)).magnitude, ((Vector3)m.GetColumn(2)).magnitude);
            }
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Translate(Vector3 d) => position += rotation * d;
        public void Translate(Vector3 d, Space s) => position += s == Space.World ? d : rotation * d;
        public void Rotate(Vector3 e) => Rotate(e, Space.Self);
        public void Rotate(Vector3 e, Space s) { if (s == Space.Self) localRotation = _lr * Quaternion.Euler(e); else rotation = Quaternion.Euler(e) * rotation; }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(float x, float y, float z, Space s) => Rotate(new Vector3(x, y, z), s);
        public void Rotate(Vector3 axis, float angle, Space s) { if (s == Space.Self) localRotation = _lr * Quaternion.AngleAxis(angle, axis); else rotation = Quaternion.AngleAxis(angle, axis) * rotation; }
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp) { var d = target - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, worldUp); }
        public void LookAt(Transform target) => LookAt(target.position);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p == this) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                _ls = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
            }
        }
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetSiblingIndex(int i) { if (_parent == null) return; _parent.Children.Remove(this); _parent.Children.Insert(Mathf.Clamp(i, 0, _parent.Children.Count), this); }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal void Walk(Action<Transform> act, bool includeInactive = true)
        {
            act(this);
            foreach (var c in Children.ToArray())
                if (includeInactive || c.gameObject.activeSelf) c.Walk(act, includeInactive);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; OnEnabledChanged(); } }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
        internal virtual void OnEnabledChanged() { }
    }

    /// <summary>A running routine; each of its steps (a yield) waits for the next frame.</summary>
    public class Coroutine { internal IEnumerator Routine; internal bool Done; internal int LastFrame; }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;
        internal readonly List<Coroutine> _routines = new List<Coroutine>();

        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!_messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal void Activated()
        {
            if (_destroyed) return;
            if (!_awoken) { _awoken = true; Send("Awake"); }
            if (enabled && !_destroyed) { Send("OnEnable"); EngineLoop.Register(this); }
        }
        internal void Deactivated() { if (_awoken && enabled) Send("OnDisable"); _routines.Clear(); }
        internal void Destroyed()
        {
            if (_destroyed) return;
            if (_awoken && enabled && gameObject.activeInHierarchy) Send("OnDisable");
            if (_awoken) Send("OnDestroy");
            _routines.Clear();
            _destroyed = true;
        }
        internal override void OnEnabledChanged()
        {
            if (gameObject == null || !gameObject.activeInHierarchy || !_awoken) return;
            Send(enabled ? "OnEnable" : "OnDisable");
            if (enabled) EngineLoop.Register(this);
        }
        internal override Component CloneComponent()
        {
            var c = (MonoBehaviour)base.CloneComponent();
            typeof(MonoBehaviour).GetField(nameof(_routines), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, new List<Coroutine>());
            c._awoken = false; c._started = false;
            return c;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Routine = routine, LastFrame = Time.frameCount };
            _routines.Add(co);
            EngineLoop.Step(this, co);
            return co;
        }
    }

    /// <summary>
    /// The stand-in engine's frame loop: the program that hosts the game calls RunFrame once per
    /// frame. It sends Start before a behaviour's first Update, then Update, coroutines, LateUpdate,
    /// and runs delayed work such as Destroy at the end of the frame.
    /// </summary>
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<(float at, Action act)> _later = new List<(float, Action)>();
        internal static void Register(MonoBehaviour b) { if (!_behaviours.Contains(b)) _behaviours.Add(b); }
        internal static void Later(float seconds, Action act) => _later.Add((Time.time + seconds, act));

        static bool Live(MonoBehaviour b) => !b._destroyed && b.enabled && b.gameObject != null && !b.gameObject._destroyed && b.gameObject.activeInHierarchy;

        /// <summary>Runs one frame that lasts deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            _behaviours.RemoveAll(b => b._destroyed);
            var list = _behaviours.ToArray();
            foreach (var b in list) if (Live(b) && !b._started) { b._started = true; b.Send("Start"); }
            foreach (var b in list) if (Live(b) && b._started) b.Send("Update");
            // Live requires the behaviour to be enabled, so a disabled behaviour's coroutines
            // pause here. In Unity, coroutines keep running while the behaviour is disabled and
            // stop only on deactivation or destruction.
            foreach (var b in list)
                if (Live(b))
                    foreach (var co in b._routines.ToArray()) if (!co.Done && co.LastFrame != Time.frameCount) { co.LastFrame = Time.frameCount; Step(b, co); }
            foreach (var b in list) if (Live(b) && b._started) b.Send("LateUpdate");
            var due = _later.Where(l => l.at <= Time.time).ToList();
            _later.RemoveAll(l => l.at <= Time.time);
            foreach (var l in due) l.act();
            Input.EndFrame();
        }

        /// <summary>Runs the routine to its next yield; one that ends or throws is done.</summary>
        internal static void Step(MonoBehaviour owner, Coroutine co)
        {
            // The yielded value is never read, so every yield, including WaitForSeconds, a nested
            // IEnumerator or a Coroutine, waits exactly one frame. Unity waits for the time to
            // pass or for the nested routine to finish.
            try { if (co.Routine.MoveNext()) return; }
            catch (Exception e) { Debug.LogException(e); }
            co.Done = true;
            owner._routines.Remove(co);
        }
    }
}
