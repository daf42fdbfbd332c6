// Stands in for Unity: the particle system (ParticleSystem, its modules, ParticleSystemRenderer). Not the engine; only what Torlavex calls.
// Settings are held as set; emitted particles are kept with their lifetimes and age with game time. Nothing moves, spawns over time or draws.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, Edge = 12 }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront, Depth }
    internal enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    internal enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemVertexStream
    {
        Position, Normal, Tangent, Color, UV, UV2, UV3, UV4, AnimBlend, AnimFrame, Center, VertexID,
        SizeX, SizeXY, SizeXYZ, Rotation, Rotation3D, RotationSpeed, Rotation3DSpeed, Velocity, Speed,
        AgePercent, InvStartLifetime, StableRandomX, StableRandomXY, StableRandomXYZ, StableRandomXYZW,
        VaryingRandomX, VaryingRandomXY, VaryingRandomXYZ, VaryingRandomXYZW,
        Custom1X, Custom1XY, Custom1XYZ, Custom1XYZW, Custom2X, Custom2XY, Custom2XYZ, Custom2XYZW,
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) => this.streams = new List<ParticleSystemVertexStream>(streams);
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            internal ParticleSystemCurveMode mode;
            internal float constant, constantMin, constantMax, curveMultiplier;
            internal AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                this = default;
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                this = default;
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                this = default;
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            internal ParticleSystemGradientMode mode;
            internal Color color;
            internal Gradient gradient;

            public MinMaxGradient(Color color)
            {
                this = default;
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default;
                mode = ParticleSystemGradientMode.Gradient;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            internal Vector3 velocity;
            internal float rotation, startSize, startLifetime, remainingLifetime;
            internal Color32 startColor;
        }

        public struct EmitParams
        {
            internal bool hasPosition, hasVelocity, hasSize, hasLifetime, hasColor;
            Vector3 p, v;
            float size, life;
            Color32 colour;

            public Vector3 position { get => p; set { p = value; hasPosition = true; } }
            public Vector3 velocity { get => v; set { v = value; hasVelocity = true; } }
            public float startSize { get => size; set { size = value; hasSize = true; } }
            public float startLifetime { get => life; set { life = value; hasLifetime = true; } }
            public Color32 startColor { get => colour; set { colour = value; hasColor = true; } }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        internal sealed class Settings
        {
            public bool loop = true, prewarm, playOnAwake = true, startSize3D;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemCullingMode cullingMode;

            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;

            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, length = 5f;
            public Vector3 shapePosition, shapeScale = new Vector3(1f, 1f, 1f);

            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve velocityX, velocityY, velocityZ;

            public bool limitEnabled;
            public MinMaxCurve limit = 1f;
            public float dampen;

            public bool sizeEnabled;
            public MinMaxCurve size = 1f;

            public bool colorEnabled;
            public MinMaxGradient color = Color.white;

            public bool noiseEnabled;
            public ParticleSystemNoiseQuality noiseQuality = ParticleSystemNoiseQuality.High;
            public int octaveCount = 1;
            public MinMaxCurve strength = 1f, frequency = 0.5f, scrollSpeed = 0f;
            public bool damping = true;
        }

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startSizeX { get => s.startSizeX; set => s.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.startSizeY; set => s.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.startSizeZ; set => s.startSizeZ = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
        }

        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float length { get => s.length; set => s.length = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly Settings s;
            internal VelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly Settings s;
            internal LimitVelocityOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.limitEnabled; set => s.limitEnabled = value; }
            public MinMaxCurve limit { get => s.limit; set => s.limit = value; }
            public float dampen { get => s.dampen; set => s.dampen = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly Settings s;
            internal SizeOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(Settings s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct NoiseModule
        {
            readonly Settings s;
            internal NoiseModule(Settings s) { this.s = s; }
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public ParticleSystemNoiseQuality quality { get => s.noiseQuality; set => s.noiseQuality = value; }
            public int octaveCount { get => s.octaveCount; set => s.octaveCount = value; }
            public MinMaxCurve strength { get => s.strength; set => s.strength = value; }
            public MinMaxCurve frequency { get => s.frequency; set => s.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.scrollSpeed; set => s.scrollSpeed = value; }
            public bool damping { get => s.damping; set => s.damping = value; }
        }

        readonly Settings settings = new Settings();
        readonly List<Particle> particles = new List<Particle>();
        readonly List<Vector4>[] custom = { new List<Vector4>(), new List<Vector4>() };
        bool playing, paused;
        float agedAt = -1f;

        public MainModule main => new MainModule(settings);
        public EmissionModule emission => new EmissionModule(settings);
        public ShapeModule shape => new ShapeModule(settings);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(settings);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(settings);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(settings);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(settings);
        public NoiseModule noise => new NoiseModule(settings);

        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        public bool isPlaying => playing && !paused;
        public bool isPaused => paused;
        public int particleCount
        {
            get
            {
                Age();
                return particles.Count;
            }
        }

        // Ages the particles by the game time passed since the last look while the system runs.
        void Age()
        {
            float now = Time.time;
            if (agedAt >= 0f && !paused) Advance(now - agedAt);
            agedAt = now;
        }

        /// <summary>
        /// Particles move only by their own velocity here; gravity, velocity over lifetime, limit,
        /// noise, and size and colour over lifetime are held but never applied, unlike Unity, which
        /// applies them each update.
        /// </summary>
        void Advance(float seconds)
        {
            if (seconds <= 0f) return;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.remainingLifetime -= seconds;
                if (p.remainingLifetime <= 0f) Remove(i);
                else
                {
                    p.position += p.velocity * seconds;
                    particles[i] = p;
                }
            }
        }

        void Remove(int index)
        {
            particles.RemoveAt(index);
            foreach (var stream in custom)
                if (index < stream.Count) stream.RemoveAt(index);
        }

        /// <summary>
        /// A curve is never evaluated here. Two constants give their midpoint, for example 2 and 4
        /// give 3, where Unity picks a random value between them. Curve mode gives the multiplier
        /// alone, where Unity scales the curve by it. As a result, randomSeed and useAutoRandomSeed
        /// change nothing.
        /// </summary>
        static float Value(MinMaxCurve curve) => curve.mode switch
        {
            ParticleSystemCurveMode.TwoConstants => (curve.constantMin + curve.constantMax) * 0.5f,
            ParticleSystemCurveMode.Curve => curve.curveMultiplier,
            _ => curve.constant,
        };

        public void Play(bool withChildren = true)
        {
            Age();
            playing = true;
            paused = false;
        }

        public void Pause(bool withChildren = true)
        {
            Age();
            paused = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            Age();
            playing = false;
            paused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }

        public void Clear(bool withChildren = true)
        {
            particles.Clear();
            foreach (var stream in custom) stream.Clear();
        }

        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart) Clear();
            Age();
            Advance(t);
            paused = true;
        }

        public void Emit(int count) => Emit(new EmitParams(), count);

        /// <summary>
        /// A position or velocity left unset in the emit parameters is zero here, whereas Unity
        /// takes them from the shape module and startSpeed. Rotation defaults to zero rather than
        /// to the start rotation.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Age();
            float size = emitParams.hasSize ? emitParams.startSize : Value(settings.startSize);
            float life = emitParams.hasLifetime ? emitParams.startLifetime : Value(settings.startLifetime);
            // In gradient mode the start colour here is the unset colour field, which is
            // transparent black, where Unity evaluates the gradient.
            Color32 colour = emitParams.hasColor ? emitParams.startColor : (Color32)settings.startColor.color;
            for (int i = 0; i < count && particles.Count < settings.maxParticles; i++)
            {
                particles.Add(new Particle
                {
                    position = emitParams.position, velocity = emitParams.velocity, rotation = emitParams.rotation,
                    startSize = size, startColor = colour, startLifetime = life, remainingLifetime = life,
                });
                foreach (var stream in custom)
                    if (stream.Count > 0) stream.Add(default);
            }
        }

        public int GetParticles(Particle[] particles)
        {
            Age();
            int n = Math.Min(particles.Length, this.particles.Count);
            this.particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            this.particles.Clear();
            for (int i = 0; i < Math.Min(size, particles.Length); i++) this.particles.Add(particles[i]);
            foreach (var stream in custom)
                if (stream.Count > this.particles.Count) stream.RemoveRange(this.particles.Count, stream.Count - this.particles.Count);
        }

        public int GetCustomParticleData(List<Vector4> customData, ParticleSystemCustomData streamIndex)
        {
            Age();
            var stream = custom[(int)streamIndex];
            while (stream.Count < particles.Count) stream.Add(default);
            customData.Clear();
            customData.AddRange(stream);
            return customData.Count;
        }

        public void SetCustomParticleData(List<Vector4> customData, ParticleSystemCustomData streamIndex)
        {
            var stream = custom[(int)streamIndex];
            stream.Clear();
            for (int i = 0; i < Math.Min(customData.Count, particles.Count); i++) stream.Add(customData[i]);
        }
    }
}
