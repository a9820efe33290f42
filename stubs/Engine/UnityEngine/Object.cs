// Stand-in for UnityEngine: Object, Component, Behaviour, MonoBehaviour, GameObject (object model and lifetime).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of engine objects: name, instance id, destroyed objects equal null.</summary>
    public class Object
    {
        private static int _nextId;
        [NonSerialized] internal int _id = ++_nextId;
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;

        public override int GetHashCode() => _id;

        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && !Alive(this);

        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool Alive(Object o) => (object)o != null && !o._destroyed;

        internal Object CloneRaw()
        {
            var o = (Object)MemberwiseClone();
            o._id = ++_nextId;
            return o;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xa = Alive(x), ya = Alive(y);
            return xa && ya ? ReferenceEquals(x, y) : xa == ya;
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => Alive(exists);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (Alive(obj)) EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // For an object that is not a root, this stub marks its root GameObject as kept. Unity
            // instead logs a warning that DontDestroyOnLoad only works for root GameObjects and
            // keeps nothing.
            if (go != null) go.transform.root.gameObject._kept = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, false, default, default);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineLoop.Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object
        {
            var all = FindObjectsOfType<T>(false);
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var go in EngineLoop._objects.ToArray())
            {
                if (go._destroyed || !includeInactive && !go.activeInHierarchy || go._transform.root._gameObject._asset) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go._components) if (c is T t && !c._destroyed) list.Add(t);
            }
            return list.ToArray();
        }
    }

    /// <summary>Part of a GameObject.</summary>
    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject = GameObject._adding;
        [NonSerialized] internal bool _awoken, _enabledActive, _started;

        internal virtual bool IsEnabled => true;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?._transform;

        public override string name { get => _gameObject?.name; set { if (_gameObject != null) _gameObject.name = value; } }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public void SendMessage(string methodName, object value, SendMessageOptions options) => _gameObject.SendMessage(methodName, value, options);
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        internal bool _enabled = true;

        internal override bool IsEnabled => _enabled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                EngineLoop.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => _enabledActive;
    }

    /// <summary>Base of scripts: messages found by name and coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartRoutine(this, routine);

        public void StopAllCoroutines() => EngineLoop.StopRoutines(this, null, null);
    }

    /// <summary>An object in the scene: components, hierarchy through its Transform, activation.</summary>
    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject _adding;
        internal Transform _transform;
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true, _asset, _kept;
        private int _layer;
        private string _tag = "Untagged";

        public GameObject(string name) : this(name, typeof(Transform), 0) { }

        public GameObject(string name, params Type[] components)
            : this(name, Array.Exists(components ?? Type.EmptyTypes, t => typeof(RectTransform).IsAssignableFrom(t)) ? typeof(RectTransform) : typeof(Transform), 0)
        {
            if (components == null) return;
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, Type transformType, int _)
        {
            this.name = name;
            _transform = (Transform)AddRaw(transformType);
            EngineLoop._objects.Add(this);
        }

        public Transform transform => _transform;

        public GameObject gameObject => this;

        /// <summary>
        /// This stub stores any int as the layer. Unity logs an error and ignores a layer outside 0
        /// to 31.
        /// </summary>
        public int layer { get => _layer; set => _layer = value; }

        /// <summary>
        /// This stub accepts any string as a tag, and CompareTag only compares strings. Unity
        /// throws when a tag that is not defined in the project is assigned.
        /// </summary>
        public string tag { get => _tag; set => _tag = value; }

        public bool CompareTag(string tag) => _tag == tag;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && !_destroyed && (_transform._parent == null ? !_asset : _transform._parent._gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was && !now) EngineLoop.Deactivate(this);
            else if (!was && now) EngineLoop.Activate(this);
        }

        internal Component AddRaw(Type type)
        {
            var prev = _adding;
            _adding = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { _adding = prev; }
            c._gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop._behaviours.Add(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (_destroyed || componentType.IsAbstract || typeof(Transform).IsAssignableFrom(componentType)) return null;
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                EngineLoop.Log("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added.");
                return null;
            }
            if ((typeof(EventSystems.UIBehaviour).IsAssignableFrom(componentType) || componentType == typeof(Canvas)) && !(_transform is RectTransform))
                _transform = _transform.SwapToRect();
            if (componentType == typeof(TextMesh) && GetComponent<MeshRenderer>() == null) AddComponent(typeof(MeshRenderer));
            if (componentType == typeof(ParticleSystem) && GetComponent<ParticleSystemRenderer>() == null) AddComponent(typeof(ParticleSystemRenderer));
            var c = AddRaw(componentType);
            if (activeInHierarchy) EngineLoop.ActivateComponent(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t && !c._destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in _components) if (type.IsInstanceOfType(c) && !c._destroyed) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components) if (c is T t && !c._destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go._components) if (c is T t && !c._destroyed) list.Add(t);
            foreach (var child in go._transform._children.ToArray()) Collect(child._gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = _transform; t != null; t = t._parent)
            {
                if (!t._gameObject.activeInHierarchy) continue;
                var c = t._gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool found = false;
            if (activeInHierarchy)
                foreach (var c in _components.ToArray())
                {
                    if (!(c is MonoBehaviour) || c._destroyed) continue;
                    for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (m.Name != methodName) continue;
                            var ps = m.GetParameters();
                            if (ps.Length > 1 || ps.Length == 1 && value != null && !ps[0].ParameterType.IsInstanceOfType(value)) continue;
                            EngineLoop.Call(m, c, ps.Length == 1 ? new[] { value } : null);
                            found = true;
                            goto next;
                        }
                    }
                next:;
                }
            if (!found && options == SendMessageOptions.RequireReceiver) EngineLoop.Log("SendMessage " + methodName + " has no receiver!");
        }
    }

    /// <summary>Options of SendMessage.</summary>
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    /// <summary>Forbids two components of the same type on one GameObject.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute { }
}
