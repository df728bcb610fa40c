// Stand-in for Unity's engine (UnityEngine.dll): particle systems as data. The modules are struct
// views whose setters write into their system, as in the engine; no particle is simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCullingMode { Automatic, AlwaysSimulate }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Circle, SingleSidedEdge, Mesh }
    public enum ParticleSystemMeshShapeType { Vertex, Triangle }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { View, World }
    public enum ParticleSystemAnimationType { WholeSheet }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public sealed class AnimationCurve
    {
        /// <summary>
        /// The field holds the caller's array as it is, so writing into it changes the curve;
        /// Unity's keys property hands back a copy instead.
        /// </summary>
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            // When timeStart equals timeEnd, this divides by zero and gives an infinite or NaN
            // slope. Unity returns a one-key curve in that case, and it does the same for
            // EaseInOut, which here always gets two keys.
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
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

    public sealed class Gradient
    {
        /// <summary>
        /// A new gradient starts with no keys in this stub, while Unity's starts with white, fully
        /// opaque keys at times 0 and 1.
        /// </summary>
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public sealed class ParticleSystem : Component
    {
        private Dictionary<string, object> _values = new Dictionary<string, object>();
        [NonSerialized] private bool _playing;

        public bool useAutoRandomSeed { get; set; } = true;
        public bool isPlaying => _playing;
        /// <summary>This stand-in has no pause, so a system is never paused.</summary>
        public bool isPaused => false;

        internal T Get<T>(string key, T fallback) => _values.TryGetValue(key, out object v) ? (T)v : fallback;
        internal void Set(string key, object value) => _values[key] = value;

        private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps._playing = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // stopBehavior is ignored, so both behaviors only clear the playing flag; Unity also
            // removes the live particles on StopEmittingAndClear.
            foreach (ParticleSystem ps in Systems(withChildren)) ps._playing = false;
        }

        internal override void OnEnabled()
        {
            if (main.playOnAwake) _playing = true;
        }

        internal override void OnDisabled() => _playing = false;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constantMax = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public float constant => constantMax;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this()
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = colorMax = color;
            }

            public MinMaxGradient(Color min, Color max) : this()
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public MinMaxGradient(Gradient gradient) : this()
            {
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
            }

            public Color color => colorMax;
        }

        public struct Burst
        {
            public float time;
            public short count;

            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        // Each module reads and writes its system's values under "<module>.<property>".
        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("main." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("main." + key, value);

            public bool loop { get => Get(true); set => Set(value); }
            public bool prewarm { get => Get(false); set => Set(value); }
            public bool playOnAwake { get => Get(true); set => Set(value); }
            public float duration { get => Get(5f); set => Set(value); }
            public MinMaxCurve startDelay { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => Get(ParticleSystemSimulationSpace.Local); set => Set(value); }
            public ParticleSystemScalingMode scalingMode { get => Get(ParticleSystemScalingMode.Local); set => Set(value); }
            public MinMaxCurve startLifetime { get => Get(new MinMaxCurve(5f)); set => Set(value); }
            public MinMaxCurve startSpeed { get => Get(new MinMaxCurve(5f)); set => Set(value); }
            public MinMaxCurve startSize { get => Get(new MinMaxCurve(1f)); set => Set(value); }
            public MinMaxCurve startRotation { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public bool startRotation3D { get => Get(false); set => Set(value); }
            public MinMaxCurve startRotationX { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public MinMaxCurve startRotationY { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public MinMaxCurve startRotationZ { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public MinMaxGradient startColor { get => Get(new MinMaxGradient(Color.white)); set => Set(value); }
            public MinMaxCurve gravityModifier { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public int maxParticles { get => Get(1000); set => Set(value); }
            public ParticleSystemCullingMode cullingMode { get => Get(ParticleSystemCullingMode.Automatic); set => Set(value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("emission." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("emission." + key, value);

            public bool enabled { get => Get(true); set => Set(value); }
            public MinMaxCurve rateOverTime { get => Get(new MinMaxCurve(10f)); set => Set(value); }
            public void SetBursts(Burst[] bursts) => Set(bursts.ToArray(), "bursts");
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("shape." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("shape." + key, value);

            public bool enabled { get => Get(true); set => Set(value); }
            public ParticleSystemShapeType shapeType { get => Get(ParticleSystemShapeType.Cone); set => Set(value); }
            public ParticleSystemMeshShapeType meshShapeType { get => Get(ParticleSystemMeshShapeType.Vertex); set => Set(value); }
            public Mesh mesh { get => Get<Mesh>(null); set => Set(value); }
            public float radius { get => Get(1f); set => Set(value); }
            public float radiusThickness { get => Get(1f); set => Set(value); }
            public float angle { get => Get(25f); set => Set(value); }
            public float normalOffset { get => Get(0f); set => Set(value); }
            public float randomDirectionAmount { get => Get(0f); set => Set(value); }
            public Vector3 rotation { get => Get(Vector3.zero); set => Set(value); }
            public Vector3 scale { get => Get(Vector3.one); set => Set(value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("colorOverLifetime." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("colorOverLifetime." + key, value);

            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxGradient color { get => Get(new MinMaxGradient(Color.white)); set => Set(value); }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("sizeOverLifetime." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("sizeOverLifetime." + key, value);

            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxCurve size { get => Get(new MinMaxCurve(1f)); set => Set(value); }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("rotationOverLifetime." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("rotationOverLifetime." + key, value);

            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxCurve z { get => Get(new MinMaxCurve(0f)); set => Set(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("velocityOverLifetime." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("velocityOverLifetime." + key, value);

            public bool enabled { get => Get(false); set => Set(value); }
            public ParticleSystemSimulationSpace space { get => Get(ParticleSystemSimulationSpace.Local); set => Set(value); }
            public MinMaxCurve orbitalX { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public MinMaxCurve orbitalY { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public MinMaxCurve orbitalZ { get => Get(new MinMaxCurve(0f)); set => Set(value); }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _ps;
            internal NoiseModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("noise." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("noise." + key, value);

            public bool enabled { get => Get(false); set => Set(value); }
            public MinMaxCurve strength { get => Get(new MinMaxCurve(1f)); set => Set(value); }
            public float frequency { get => Get(0.5f); set => Set(value); }
            public MinMaxCurve scrollSpeed { get => Get(new MinMaxCurve(0f)); set => Set(value); }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem _ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { _ps = ps; }
            private T Get<T>(T fallback, [CallerMemberName] string key = null) => _ps.Get("textureSheetAnimation." + key, fallback);
            private void Set(object value, [CallerMemberName] string key = null) => _ps.Set("textureSheetAnimation." + key, value);

            public bool enabled { get => Get(false); set => Set(value); }
            public int numTilesX { get => Get(1); set => Set(value); }
            public int numTilesY { get => Get(1); set => Set(value); }
            public ParticleSystemAnimationType animation { get => Get(ParticleSystemAnimationType.WholeSheet); set => Set(value); }
            public MinMaxCurve frameOverTime { get => Get(new MinMaxCurve(0f)); set => Set(value); }
            public int cycleCount { get => Get(1); set => Set(value); }
        }
    }
}
