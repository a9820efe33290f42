// Stand-in for UnityEngine: ParticleSystem and its modules, Gradient, AnimationCurve (values kept, particles simulated only as counts).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Particle emitter; modules are views that write through to the system.</summary>
    public sealed class ParticleSystem : Component
    {
        internal MainData _main = new MainData(0);
        internal bool _emissionEnabled = true, _shapeEnabled = true, _colEnabled, _solEnabled, _lvEnabled, _trailsEnabled, _inheritColor;
        internal MinMaxCurve _rate = 10f, _size = 1f, _limit = 1f;
        internal Burst[] _bursts = new Burst[0];
        internal ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Circle;
        internal float _shapeRadius = 1f, _dampen;
        internal MinMaxGradient _colColor = Color.white;
        [NonSerialized] private List<Particle> _particles = new List<Particle>();
        [NonSerialized] private bool _playing;
        [NonSerialized] private float _playStart, _lingerUntil;
        [NonSerialized] internal bool _autoPending;

        internal struct MainData
        {
            internal MainData(int _) { }
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool loop = true, playOnAwake = true;
            public ParticleSystemStopAction stopAction;
            public int maxParticles = 1000;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public ParticleSystemScalingMode scalingMode;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);

        /// <summary>
        /// Unlike Unity, playing here never spawns particles from rateOverTime, bursts or the shape
        /// settings. Only Emit adds particles, and Play just marks the system as playing and starts
        /// the duration clock.
        /// </summary>
        public void Play()
        {
            _autoPending = false;
            _playing = true;
            _playStart = Time.time;
            ParticleTicker.Track(this);
        }

        /// <summary>
        /// Unlike Unity, withChildren is ignored here, while Unity also stops child systems when it
        /// is true. Unity's Stop also defaults both arguments (withChildren true, StopEmitting),
        /// which this stub does not.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _autoPending = false;
            _playing = false;
            _lingerUntil = Time.time + _main.startLifetime.constantMax;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { _particles.Clear(); _lingerUntil = 0f; }
            ParticleTicker.Track(this);
        }

        /// <summary>
        /// withChildren is ignored here, whereas Unity also clears child systems when it is true.
        /// </summary>
        public void Clear(bool withChildren) => _particles.Clear();

        /// <summary>
        /// Only position, velocity, startColor and startLifetime are used here. Unity also applies
        /// startSize and rotation, and for fields left unset it falls back to the system's main
        /// settings. Here an unset startLifetime stays 0, so the particle is removed on the next
        /// Tick.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && _particles.Count < _main.maxParticles; i++)
                _particles.Add(new Particle { position = emitParams.position, velocity = emitParams.velocity, startColor = emitParams.startColor, _remaining = emitParams.startLifetime });
            ParticleTicker.Track(this);
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, _particles.Count);
            _particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            _particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) _particles.Add(particles[i]);
        }

        /// <summary>Ages the emitted particles; a finished non-looping system runs its stop action.</summary>
        internal bool Tick(float dt)
        {
            if (this == null) return false;
            if (_autoPending)
            {
                _autoPending = false;
                if (_main.playOnAwake) Play();
            }
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p._remaining -= dt;
                p.position += p.velocity * dt;
                if (p._remaining <= 0f) _particles.RemoveAt(i); else _particles[i] = p;
            }
            if (_playing && !_main.loop && Time.time - _playStart >= _main.duration)
            {
                _playing = false;
                _lingerUntil = Time.time + _main.startLifetime.constantMax;
            }
            if (_playing || _particles.Count > 0 || Time.time < _lingerUntil) return true;
            // The Callback stop action does nothing here, whereas Unity sends
            // OnParticleSystemStopped to scripts on the object.
            if (_main.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            else if (_main.stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
            return false;
        }

        public struct MainModule
        {
            private readonly ParticleSystem _s;
            internal MainModule(ParticleSystem s) { _s = s; }
            public MinMaxGradient startColor { get => _s._main.startColor; set => _s._main.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _s._main.simulationSpace; set => _s._main.simulationSpace = value; }
            public bool loop { get => _s._main.loop; set => _s._main.loop = value; }
            public bool playOnAwake { get => _s._main.playOnAwake; set => _s._main.playOnAwake = value; }
            public ParticleSystemStopAction stopAction { get => _s._main.stopAction; set => _s._main.stopAction = value; }
            public int maxParticles { get => _s._main.maxParticles; set => _s._main.maxParticles = value; }
            public float duration { get => _s._main.duration; set => _s._main.duration = value; }
            public MinMaxCurve startLifetime { get => _s._main.startLifetime; set => _s._main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _s._main.startSpeed; set => _s._main.startSpeed = value; }
            public MinMaxCurve startSize { get => _s._main.startSize; set => _s._main.startSize = value; }
            public MinMaxCurve startRotation { get => _s._main.startRotation; set => _s._main.startRotation = value; }
            public MinMaxCurve gravityModifier { get => _s._main.gravityModifier; set => _s._main.gravityModifier = value; }
            public ParticleSystemScalingMode scalingMode { get => _s._main.scalingMode; set => _s._main.scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _s;
            internal EmissionModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._emissionEnabled; set => _s._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _s._rate; set => _s._rate = value; }
            public void SetBursts(Burst[] bursts) => _s._bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _s;
            internal ShapeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._shapeEnabled; set => _s._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _s._shapeType; set => _s._shapeType = value; }
            public float radius { get => _s._shapeRadius; set => _s._shapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal ColorOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._colEnabled; set => _s._colEnabled = value; }
            public MinMaxGradient color { get => _s._colColor; set => _s._colColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal SizeOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._solEnabled; set => _s._solEnabled = value; }
            public MinMaxCurve size { get => _s._size; set => _s._size = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem _s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._lvEnabled; set => _s._lvEnabled = value; }
            public MinMaxCurve limit { get => _s._limit; set => _s._limit = value; }
            public float dampen { get => _s._dampen; set => _s._dampen = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem _s;
            internal TrailModule(ParticleSystem s) { _s = s; }
            public bool enabled { get => _s._trailsEnabled; set => _s._trailsEnabled = value; }
            public bool inheritParticleColor { get => _s._inheritColor; set => _s._inheritColor = value; }
        }

        /// <summary>A constant, a random range or a scaled curve.</summary>
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) { constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour, a random pair of colours or a gradient.</summary>
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }

            public Color Evaluate(float time, float lerpFactor) =>
                gradient != null ? gradient.Evaluate(time) : Color.Lerp(colorMin, colorMax, lerpFactor);

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public short count;

            public Burst(float _time, short _count) { time = _time; count = _count; }
        }

        public struct Particle
        {
            internal float _remaining;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
        }
    }

    /// <summary>Ages the playing particle systems once per frame.</summary>
    internal sealed class ParticleTicker
    {
        private static readonly HashSet<ParticleSystem> _systems = new HashSet<ParticleSystem>();

        internal static void Track(ParticleSystem s) => _systems.Add(s);

        internal static void Tick(float dt)
        {
            foreach (var s in new List<ParticleSystem>(_systems))
                if (!s._destroyed && !s.gameObject.activeInHierarchy) continue;
                else if (!s.Tick(dt)) _systems.Remove(s);
        }

        internal static void Reset() => _systems.Clear();
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle, Edge }

    /// <summary>Colour and alpha keys evaluated over [0, 1].</summary>
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            var c = Sample(colorKeys, k => k.time, (a, b, t) => Color.Lerp(a.color, b.color, t), time);
            c.a = Sample(alphaKeys, k => k.time, (a, b, t) => Mathf.Lerp(a.alpha, b.alpha, t), time);
            return c;
        }

        private static R Sample<K, R>(K[] keys, Func<K, float> at, Func<K, K, float, R> lerp, float time)
        {
            if (keys == null || keys.Length == 0) return lerp(default, default, 0f);
            if (time <= at(keys[0])) return lerp(keys[0], keys[0], 0f);
            for (int i = 1; i < keys.Length; i++)
                if (time <= at(keys[i])) return lerp(keys[i - 1], keys[i], Mathf.InverseLerp(at(keys[i - 1]), at(keys[i]), time));
            return lerp(keys[keys.Length - 1], keys[keys.Length - 1], 0f);
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Piecewise-linear curve through keyframes.</summary>
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        /// <summary>
        /// Values between keys are joined by straight lines here. Unity interpolates with each
        /// keyframe's tangents, so a curve built from Keyframe(time, value), whose tangents are
        /// zero, eases in and out in Unity and matches this stub only at the keys.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }

    public struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }
}
