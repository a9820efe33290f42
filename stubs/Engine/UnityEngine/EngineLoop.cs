// Stand-in for the Unity player loop: frame stepping, lifecycle messages, coroutines, deferred destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Drives the engine from outside: Step runs one frame, Reset starts a fresh world.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> _objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _routines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> _destroyQueue = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        private static float _fixedAccum;
        private static bool _quiet;
        internal static bool _inFixed;

        /// <summary>Runs one frame of dt unscaled seconds: FixedUpdate steps and physics, Update, coroutines, LateUpdate, OnGUI, destroys.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.BeginFrame(dt);
            Input.BeginFrame();
            _fixedAccum += Time.deltaTime;
            while (_fixedAccum >= Time.fixedDeltaTime - 1e-5f && Time.fixedDeltaTime > 0f)
            {
                _fixedAccum -= Time.fixedDeltaTime;
                Time._fixedTime += Time.fixedDeltaTime;
                _inFixed = true;
                try
                {
                    Send("FixedUpdate");
                    Physics2D.Simulate(Time.fixedDeltaTime);
                }
                finally { _inFixed = false; }
            }
            Send("Update");
            RunRoutines();
            Send("LateUpdate");
            Canvas.RaiseWillRender();
            // OnGUI is sent once per frame here, whereas Unity calls it several times per frame,
            // once for each GUI event such as layout and repaint.
            Send("OnGUI");
            ParticleTicker.Tick(Time.deltaTime);
            FlushDestroys();
            Input.EndFrame();
            _behaviours.RemoveAll(b => b._destroyed);
        }

        /// <summary>Runs frames of dt seconds until the given unscaled time has passed.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-6f; t += dt) Step(dt);
        }

        /// <summary>
        /// Loads a fresh scene: destroys at once every object not kept by DontDestroyOnLoad (and their
        /// coroutines), and resets input, random seed and physics. The clock goes on, as across a scene load.
        /// </summary>
        public static void Reset()
        {
            // While this flag is set Log drops every message, so exceptions thrown by OnDisable or
            // OnDestroy during the reset are neither printed nor added to ErrorCount, unlike
            // Unity, which logs exceptions raised during a scene change.
            _quiet = true;
            try
            {
                foreach (var go in _objects.ToArray())
                    if (!go._destroyed && go._transform._parent == null && !go._asset && !go._kept)
                        try { DestroyNow(go); } catch { }
            }
            finally { _quiet = false; }
            _objects.RemoveAll(go => go._destroyed);
            _behaviours.RemoveAll(b => b._destroyed);
            _routines.RemoveAll(r => r._owner == null || r._owner._destroyed);
            _destroyQueue.Clear();
            Input.Reset();
            // Every reset reseeds Random with 0, so each fresh scene starts the same sequence;
            // Unity does not reseed Random on a scene load.
            Random.InitState(0);
            Physics2D.Reset();
            ParticleTicker.Reset();
            GUI.ClickNext = null;
            Resources.Prune();
        }

        /// <summary>Number of exceptions thrown by components, coroutines and callbacks (logged to Console.Error).</summary>
        public static int ErrorCount { get; set; }

        internal static void Log(object message)
        {
            if (_quiet) return;
            if (message is Exception) ErrorCount++;
            Console.Error.WriteLine(message);
        }

        internal static void Call(MethodInfo m, object target, object[] args)
        {
            try
            {
                var r = m.Invoke(target, args);
                if (r is IEnumerator e && target is MonoBehaviour mb) StartRoutine(mb, e);
            }
            catch (TargetInvocationException ex) { Log(ex.InnerException); }
            catch (Exception ex) { Log(ex); }
        }

        internal static MethodInfo Message(Type type, string name)
        {
            if (_messages.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsAbstract || m.ContainsGenericParameters) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0 || ps.Length == 1 && (name.StartsWith("OnCollision") || name.StartsWith("OnTrigger"))) { found = m; break; }
                }
                if (found != null) break;
            }
            if (!typeof(MonoBehaviour).IsAssignableFrom(type)) found = null;
            return _messages[(type, name)] = found;
        }

        internal static void SendTo(Component c, string name, object arg = null)
        {
            if (c is MonoBehaviour && Message(c.GetType(), name) is MethodInfo m)
                Call(m, c, m.GetParameters().Length == 1 ? new[] { arg } : null);
        }

        private static void Send(string message)
        {
            bool canStart = message == "Update" || message == "FixedUpdate";
            foreach (var b in _behaviours.ToArray())
            {
                if (b._destroyed || !b._enabledActive || !b._started && !canStart) continue;
                if (!b._started)
                {
                    b._started = true;
                    SendTo(b, "Start");
                    if (b._destroyed || !b._enabledActive) continue;
                }
                SendTo(b, message);
            }
        }

        internal static void ActivateComponent(Component c)
        {
            if (c._destroyed || !c._gameObject.activeInHierarchy) return;
            if (!c._awoken)
            {
                c._awoken = true;
                SendTo(c, "Awake");
                if (c is ParticleSystem ps) { ps._autoPending = true; ParticleTicker.Track(ps); }
            }
            if (!c._destroyed && c.IsEnabled && !c._enabledActive && c._gameObject.activeInHierarchy)
            {
                c._enabledActive = true;
                SendTo(c, "OnEnable");
            }
        }

        internal static void Activate(GameObject go)
        {
            foreach (var c in go._components.ToArray()) ActivateComponent(c);
            foreach (var child in go._transform._children.ToArray())
                if (child._gameObject.activeInHierarchy) Activate(child._gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go._components.ToArray()) DisableComponent(c);
            foreach (var child in go._transform._children.ToArray())
                if (child._gameObject._activeSelf) Deactivate(child._gameObject);
        }

        private static void DisableComponent(Component c)
        {
            if (c._enabledActive)
            {
                c._enabledActive = false;
                SendTo(c, "OnDisable");
            }
            if (c is MonoBehaviour mb) StopRoutines(mb, null, null);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b._destroyed || b._gameObject == null || !b._gameObject.activeInHierarchy || !b._awoken) return;
            if (b._enabled && !b._enabledActive)
            {
                b._enabledActive = true;
                SendTo(b, "OnEnable");
            }
            else if (!b._enabled && b._enabledActive)
            {
                b._enabledActive = false;
                SendTo(b, "OnDisable");
            }
        }

        internal static void QueueDestroy(Object obj, float t) =>
            _destroyQueue.Add(new KeyValuePair<Object, float>(obj, t > 0f ? Time.time + t : float.NegativeInfinity));

        private static void FlushDestroys()
        {
            for (int pass = 0; pass < 8 && _destroyQueue.Count > 0; pass++)
            {
                var due = _destroyQueue.FindAll(p => p.Value <= Time.time + 1e-4f);
                if (due.Count == 0) break;
                _destroyQueue.RemoveAll(p => p.Value <= Time.time + 1e-4f);
                foreach (var p in due) if (Object.Alive(p.Key)) DestroyNow(p.Key);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Deactivate(go);
                SendDestroy(go);
                go._transform.SetParentRaw(null);
                MarkDestroyed(go);
            }
            else if (obj is Transform)
                Log("Destroying the transform component is not allowed.");
            else if (obj is Component c)
            {
                if (c._gameObject == null || c._gameObject._destroyed) { c._destroyed = true; return; }
                DisableComponent(c);
                if (c._awoken) SendTo(c, "OnDestroy");
                c._gameObject._components.Remove(c);
                c._destroyed = true;
            }
            else obj._destroyed = true;
        }

        private static void SendDestroy(GameObject go)
        {
            foreach (var c in go._components.ToArray())
                if (c._awoken && !c._destroyed) SendTo(c, "OnDestroy");
            foreach (var child in go._transform._children.ToArray()) SendDestroy(child._gameObject);
        }

        private static void MarkDestroyed(GameObject go)
        {
            foreach (var child in go._transform._children.ToArray()) MarkDestroyed(child._gameObject);
            foreach (var c in go._components)
            {
                c._destroyed = true;
                c._enabledActive = false;
            }
            go._destroyed = true;
            _objects.Remove(go);
        }

        internal static Object Clone(Object original, Transform parent, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?._gameObject;
            if (srcGo == null)
            {
                var o = original.CloneRaw();
                o.name = original.name + "(Clone)";
                return o;
            }
            var map = new Dictionary<object, object>();
            var root = CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component sc) CopyFields(sc, (Component)pair.Value, map);
            var rt = root._transform;
            if (parent != null) rt.SetParentRaw(parent);
            else if (srcGo._transform._parent != null)
            {
                rt._lr = srcGo._transform.rotation;
                rt.LP = srcGo._transform.position;
            }
            if (setPose) rt.SetPositionAndRotation(position, rotation);
            if (root.activeInHierarchy) Activate(root);
            return original is GameObject ? root : (Object)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src._transform.GetType(), 0) { layer = src.layer, tag = src.tag };
            go._activeSelf = src._activeSelf;
            map[src] = go;
            map[src._transform] = go._transform;
            foreach (var c in src._components)
                if (!(c is Transform) && !c._destroyed) map[c] = go.AddRaw(c.GetType());
            foreach (var child in src._transform._children)
                if (!child._gameObject._destroyed) CloneTree(child._gameObject, map)._transform.SetParentRaw(go._transform);
            return go;
        }

        /// <summary>
        /// Unlike Unity's Instantiate, which copies only serialized fields and rebuilds
        /// serializable class instances by value, this copies every instance field, private ones
        /// included, except readonly fields, [NonSerialized] fields, delegates and generic non-list
        /// types; other class references are shared with the source, and arrays and lists are
        /// copied shallowly with references remapped into the clone.
        /// </summary>
        private static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            for (var t = src.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    var ft = f.FieldType;
                    if (typeof(Delegate).IsAssignableFrom(ft)) continue;
                    var v = f.GetValue(src);
                    if (v is Object o) v = map.TryGetValue(o, out var m) ? m : o;
                    else if (v is Array arr)
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var me)) copy.SetValue(me, i);
                        v = copy;
                    }
                    else if (v is IList list && ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(ft);
                        foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var me) ? me : e);
                        v = copy;
                    }
                    else if (v != null && ft.IsGenericType && !ft.IsValueType && !(v is IList)) continue;
                    f.SetValue(dst, v);
                }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) { Log("StartCoroutine: routine is null"); return null; }
            if (!owner._gameObject.activeInHierarchy)
            {
                Log("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var r = new Coroutine { _owner = owner };
            r._stack.Push(routine);
            _routines.Add(r);
            Advance(r);
            return r;
        }

        internal static void StopRoutines(MonoBehaviour owner, IEnumerator e, Coroutine c)
        {
            foreach (var r in _routines)
                if (r._owner == (object)owner && (c == null && e == null || r == c || e != null && r._stack.Count > 0 && r._stack.ToArray()[^1] == e))
                    r._done = true;
        }

        private static void Advance(Coroutine r)
        {
            while (!r._done)
            {
                if (r._stack.Count == 0) { r._done = true; return; }
                var e = r._stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Log(ex); r._done = true; return; }
                if (r._done) return;
                if (!more) { r._stack.Pop(); continue; }
                var y = e.Current;
                if (y is IEnumerator n) { r._stack.Push(n); continue; }
                r._wait = y;
                r._frame = Time.frameCount;
                r._until = y is WaitForSeconds w ? Time.time + w._seconds : 0f;
                return;
            }
        }

        private static bool Ready(Coroutine r)
        {
            switch (r._wait)
            {
                case WaitForSeconds _: return Time.time >= r._until - 1e-4f;
                case AsyncOperation op: return op.isDone;
                case Coroutine c: return c._done;
                default: return true;
            }
        }

        private static void RunRoutines()
        {
            foreach (var r in _routines.ToArray())
            {
                if (r._done) continue;
                if (r._owner == null || !r._owner._gameObject.activeInHierarchy) { r._done = true; continue; }
                if (r._frame == Time.frameCount || !Ready(r)) continue;
                Advance(r);
            }
            _routines.RemoveAll(r => r._done);
        }
    }

    /// <summary>Base of the objects a coroutine can wait on.</summary>
    public class YieldInstruction { }

    /// <summary>A running coroutine.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object _wait;
        internal float _until;
        internal int _frame;
        internal bool _done;
    }

    /// <summary>Waits the given scaled game time.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float _seconds;

        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    /// <summary>A yield instruction that waits while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset() { }
    }

    /// <summary>Waits the given unscaled time.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < _until - 1e-4f;
                if (!wait) _until = -1f;
                return wait;
            }
        }
    }

    /// <summary>An operation that finishes later (web requests).</summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }
}
