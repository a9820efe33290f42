// Stand-in for UnityEngine: Time, Random, Input, KeyCode, Screen, Resources.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The engine clock, advanced by EngineLoop.Step.</summary>
    public static class Time
    {
        private static float _time, _dt, _unscaledTime, _unscaledDt;
        internal static float _fixedTime;

        public static float time => EngineLoop._inFixed ? _fixedTime : _time;
        public static float deltaTime => EngineLoop._inFixed ? fixedDeltaTime : _dt;
        public static float unscaledTime => _unscaledTime;
        public static float unscaledDeltaTime => _unscaledDt;
        public static float fixedTime => _fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => _unscaledTime;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            _unscaledDt = dt;
            _unscaledTime += dt;
            // No cap is applied to dt here, unlike Unity, which limits deltaTime to
            // Time.maximumDeltaTime.
            _dt = dt * timeScale;
            _time += _dt;
        }
    }

    /// <summary>Seedable random numbers (xorshift128).</summary>
    public static class Random
    {
        private static uint _x, _y, _z, _w;

        static Random() => InitState(0);

        public static void InitState(int seed)
        {
            _x = (uint)seed;
            _y = _x * 1812433253u + 1u;
            _z = _y * 1812433253u + 1u;
            _w = _z * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = _x ^ (_x << 11);
            _x = _y; _y = _z; _z = _w;
            return _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / (float)0x7FFFFF;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive == minInclusive) return minInclusive;
            long span = (long)maxExclusive - minInclusive;
            long r = Next() % Math.Abs(span);
            return (int)(span > 0 ? minInclusive + r : minInclusive - r);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * 2f * Mathf.PI, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
    }

    /// <summary>Keyboard keys.</summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2
    }

    /// <summary>Keyboard and mouse state, fed from outside with Press/Release.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _pendingDown = new HashSet<KeyCode>(),
            _down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => _held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>Holds a key down; GetKeyDown is true during the next frame.</summary>
        public static void Press(KeyCode key)
        {
            if (_held.Add(key)) _pendingDown.Add(key);
        }

        /// <summary>Lets a key go.</summary>
        public static void Release(KeyCode key)
        {
            _held.Remove(key);
        }

        internal static void BeginFrame()
        {
            _down.UnionWith(_pendingDown);
            _pendingDown.Clear();
        }

        internal static void EndFrame()
        {
            _down.Clear();
        }

        internal static void Reset()
        {
            _held.Clear(); _pendingDown.Clear(); _down.Clear();
            mousePosition = Vector3.zero;
        }
    }

    /// <summary>The screen: a fixed 1920x1080.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>Named assets: what the host registers, plus the built-in font.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> _assets = new Dictionary<string, Object>();
        private static Font _arial;

        /// <summary>Registers an asset under a Resources path; a GameObject becomes a prefab (out of the scene, kept by EngineLoop.Reset).</summary>
        public static void Register(string path, Object asset)
        {
            _assets[path] = asset;
            if (asset is GameObject go && !go._asset)
            {
                go._transform.SetParentRaw(null);
                bool was = go.activeInHierarchy;
                go._asset = true;
                if (was) EngineLoop.Deactivate(go);
            }
        }

        /// <summary>
        /// Only assets added through Register are found here, unlike Unity, which loads from the
        /// project's Resources folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => _assets.TryGetValue(path, out var a) ? a as T : null;

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Only a Font is served, and the same one for every path; any other type gives null
            // here, unlike Unity, which also serves built-in meshes and other assets.
            if (typeof(T) != typeof(Font)) return null;
            if (_arial == null) _arial = new Font { name = System.IO.Path.GetFileNameWithoutExtension(path) };
            return _arial as T;
        }

        internal static void Prune()
        {
            foreach (var k in new List<string>(_assets.Keys)) if (_assets[k] == null) _assets.Remove(k);
        }
    }
}
