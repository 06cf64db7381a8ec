// Stand-in for Unity's engine API (not the real engine): audio (silent) and particle systems (nothing simulated); values are kept.
using System;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    /// <summary>A mixer group (a name only).</summary>
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    /// <summary>Sound data; samples are kept, nothing is played.</summary>
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = Math.Max(1, channels), frequency = frequency, data = new float[Math.Max(0, lengthSamples * Math.Max(1, channels))] };
        }

        public bool SetData(float[] d, int offsetSamples)
        {
            if (d == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < d.Length && start + i < data.Length; i++) data[start + i] = d[i];
            return true;
        }
    }

    /// <summary>Plays clips (silently): isPlaying is true after Play() until Stop() or the clip's length has passed.</summary>
    public sealed class AudioSource : Behaviour
    {
        bool playing;
        double startedAt;
        float position;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;

        double Now => Time.realtimeSinceStartupAsDouble;

        public bool isPlaying
        {
            get
            {
                if (!playing) return false;
                if (loop || clip == null || Math.Abs(pitch) < 1e-6f) return true;
                if (position + (Now - startedAt) * Math.Abs(pitch) >= clip.length) { playing = false; position = 0f; }
                return playing;
            }
        }

        public float time
        {
            get
            {
                if (!playing || clip == null) return position;
                double t = position + (Now - startedAt) * Math.Abs(pitch);
                return (float)(loop && clip.length > 0f ? t % clip.length : Math.Min(t, clip.length));
            }
            set { position = Math.Max(0f, value); startedAt = Now; }
        }

        public void Play() { playing = true; startedAt = Now; }
        public void Stop() { playing = false; position = 0f; }
        /// <summary>
        /// PlayOneShot has an empty body, so there is no sound and no change to isPlaying, while in
        /// Unity it plays the clip once on this source.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }

    /// <summary>How a particle system stops.</summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    /// <summary>Particle simulation space.</summary>
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    /// <summary>Particle scaling mode.</summary>
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    /// <summary>Emitter shape.</summary>
    public enum ParticleSystemShapeType { Cone = 4, Box = 5 }
    /// <summary>Particle render mode.</summary>
    public enum ParticleSystemRenderMode { Billboard = 0 }
    /// <summary>Particle sort mode.</summary>
    public enum ParticleSystemSortMode { None = 0, Distance = 1 }

    /// <summary>Particle emitter: settings kept, Emit counts particles; nothing is simulated.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal readonly Settings s = new Settings();

        internal sealed class Settings
        {
            public float duration = 5f, gravity, frequency = 0.5f, dampen;
            public bool loop = true, playOnAwake = true, emissionOn = true, shapeOn = true, colorOn, sizeOn, noiseOn, limitOn, dragBySize, dragByVelocity;
            public int maxParticles = 1000, particleCount;
            public ParticleSystemSimulationSpace space;
            public ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 shapeScale = Vector3.one;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, rateOverTime = 10f,
                size = 1f, strength = 1f, scrollSpeed = 0f, limit = 1f, drag = 0f;
            public MinMaxGradient startColor = Color.white, color = Color.white;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public void Play() => Play(true);
        /// <summary>
        /// Play changes no state of this system and only passes the call on to the systems below
        /// it; in Unity it starts emission.
        /// </summary>
        public void Play(bool withChildren) { if (withChildren) foreach (var p in Children()) p.Play(false); }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particleCount = 0;
            if (withChildren) foreach (var p in Children()) p.Stop(false, stopBehavior);
        }

        /// <summary>
        /// The count only grows, capped at maxParticles, and goes back to zero only on a Stop with
        /// StopEmittingAndClear, since particles never expire here as they do in Unity after their
        /// lifetime.
        /// </summary>
        public void Emit(int count) { s.particleCount = Math.Min(s.maxParticles, s.particleCount + Math.Max(0, count)); }
        /// <summary>
        /// The overrides in emitParams are ignored, unlike Unity, which applies them to the emitted
        /// particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);

        ParticleSystem[] Children()
        {
            var all = GetComponentsInChildren<ParticleSystem>(true);
            return Array.FindAll(all, p => p != this);
        }

        /// <summary>A constant, a range or a curve.</summary>
        public struct MinMaxCurve
        {
            /// <summary>
            /// Only the maximum is kept: the min of a range and the curve are dropped, so a curve
            /// gives 0, unlike Unity, which keeps the mode, both constants and the curves.
            /// </summary>
            public float constantMax { get; set; }

            public MinMaxCurve(float constant) : this() { constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour, two colours or a gradient.</summary>
        public struct MinMaxGradient
        {
            /// <summary>
            /// Neither constructor keeps its colour or gradient, unlike Unity, so a value read back
            /// holds no colour.
            /// </summary>
            public MinMaxGradient(Color color) : this() { }
            public MinMaxGradient(Gradient gradient) : this() { }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        /// <summary>Overrides for one Emit call.</summary>
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
        }

        /// <summary>Main settings.</summary>
        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(ParticleSystem p) { s = p.s; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scaling; set => s.scaling = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            /// <summary>
            /// Only constantMax is stored, so reading gravityModifier back gives a constant curve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value.constantMax; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }

        /// <summary>Emission settings.</summary>
        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        /// <summary>Emitter shape settings.</summary>
        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.shapeOn; set => s.shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        /// <summary>Colour over lifetime.</summary>
        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.colorOn; set => s.colorOn = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        /// <summary>Size over lifetime.</summary>
        public struct SizeOverLifetimeModule
        {
            readonly Settings s;
            internal SizeOverLifetimeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.sizeOn; set => s.sizeOn = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        /// <summary>Noise settings.</summary>
        public struct NoiseModule
        {
            readonly Settings s;
            internal NoiseModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.noiseOn; set => s.noiseOn = value; }
            public MinMaxCurve strength { get => s.strength; set => s.strength = value; }
            public float frequency { get => s.frequency; set => s.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.scrollSpeed; set => s.scrollSpeed = value; }
        }

        /// <summary>Velocity limit and drag.</summary>
        public struct LimitVelocityOverLifetimeModule
        {
            readonly Settings s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem p) { s = p.s; }
            public bool enabled { get => s.limitOn; set => s.limitOn = value; }
            public MinMaxCurve limit { get => s.limit; set => s.limit = value; }
            public float dampen { get => s.dampen; set => s.dampen = value; }
            public MinMaxCurve drag { get => s.drag; set => s.drag = value; }
            public bool multiplyDragByParticleSize { get => s.dragBySize; set => s.dragBySize = value; }
            public bool multiplyDragByParticleVelocity { get => s.dragByVelocity; set => s.dragByVelocity = value; }
        }
    }

    /// <summary>Renderer of a particle system.</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
    }
}
