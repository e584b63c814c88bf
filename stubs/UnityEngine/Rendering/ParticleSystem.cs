// Stand-in for the Unity engine (rendering half): ParticleSystem — its modules as data (module
// structs write through to the system, as in the engine) and its play state. No particles are simulated.
using System;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        internal MainData Main = new MainData();
        internal EmissionData Emission = new EmissionData();
        internal ShapeData Shape = new ShapeData();
        internal VelocityData Velocity = new VelocityData();
        internal LimitVelocityData LimitVelocity = new LimitVelocityData();
        internal ColorData ColorOverLife = new ColorData();
        internal SizeData SizeOverLife = new SizeData();
        internal SheetData Sheet = new SheetData();

        private enum State { Stopped, Playing, Paused }
        private State _state = State.Stopped;
        private float _aliveUntil = float.NegativeInfinity;

        /// <summary>Instantiate gives the copy its own module settings.</summary>
        internal override Object CloneShallow()
        {
            var copy = (ParticleSystem)base.CloneShallow();
            // Copy is memberwise, so an AnimationCurve or Gradient inside a MinMaxCurve or
            // MinMaxGradient stays the same object in the original and the copy. Changing that
            // object changes both, unlike Unity's Instantiate.
            copy.Main = (MainData)Main.Copy(); copy.Emission = (EmissionData)Emission.Copy(); copy.Shape = (ShapeData)Shape.Copy();
            copy.Velocity = (VelocityData)Velocity.Copy(); copy.LimitVelocity = (LimitVelocityData)LimitVelocity.Copy();
            copy.ColorOverLife = (ColorData)ColorOverLife.Copy(); copy.SizeOverLife = (SizeData)SizeOverLife.Copy(); copy.Sheet = (SheetData)Sheet.Copy();
            return copy;
        }

        internal abstract partial class ModuleData
        {
            internal object Copy() => MemberwiseClone();
        }

        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        /// <summary>
        /// Only Simulate changes this value; it does not advance while the system plays, whereas in
        /// Unity the playback time moves on as the system runs.
        /// </summary>
        public float time { get; set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        /// <summary>No particles are simulated in the stand-in.</summary>
        public int particleCount => 0;

        public bool isPlaying => _state == State.Playing;
        public bool isStopped => _state == State.Stopped;

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            _state = State.Playing;
            ForChildren(withChildren, ps => ps.Play(false));
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>StopEmitting leaves the emitted particles to live out startLifetime; StopEmittingAndClear removes them.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // The linger time is set only when the system is not already stopped. A later Stop
            // with StopEmittingAndClear on a stopped system therefore keeps an earlier linger
            // time, whereas Unity clears the remaining particles. Clear is what resets it here.
            if (_state != State.Stopped)
                _aliveUntil = stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear ? float.NegativeInfinity : Time.time + Main.StartLifetime.constantMax;
            _state = State.Stopped;
            ForChildren(withChildren, ps => ps.Stop(false, stopBehavior));
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            _aliveUntil = float.NegativeInfinity;
            ForChildren(withChildren, ps => ps.Clear(false));
        }

        public bool IsAlive(bool withChildren)
        {
            // After a stop, liveness is a timer of startLifetime's constantMax from the stop,
            // whether or not anything was emitted, while Unity checks the particles it actually
            // has. For example, stopping at Time.time 2 with a 5-second lifetime keeps IsAlive
            // true until 7, even with a rate of 0.
            if (_state != State.Stopped || Time.time < _aliveUntil) return true;
            if (withChildren && transform != null)
                foreach (var ps in transform.GetComponentsInChildren<ParticleSystem>())
                    if (!ReferenceEquals(ps, this) && ps.IsAlive(false)) return true;
            return false;
        }

        /// <summary>Advances the system's clock only (no particles are simulated).</summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            time = restart ? t : time + t;
            _state = State.Paused;
            ForChildren(withChildren, ps => ps.Simulate(t, false, restart, fixedTimeStep));
        }

        private void ForChildren(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren || transform == null) return;
            foreach (var ps in transform.GetComponentsInChildren<ParticleSystem>())
                if (!ReferenceEquals(ps, this)) action(ps);
        }

        internal sealed partial class MainData : ModuleData
        {
            internal float Duration = 5f;
            internal bool Loop = true;
            internal bool PlayOnAwake = true;
            internal MinMaxCurve StartLifetime = 5f, StartSpeed = 5f, StartSize = 1f, StartSizeX = 1f, StartSizeY = 1f, StartSizeZ = 1f, GravityModifier = 0f;
            internal bool StartSize3D;
            internal MinMaxGradient StartColor = new Color(1f, 1f, 1f, 1f);
            internal int MaxParticles = 1000;
            internal ParticleSystemSimulationSpace SimulationSpace = ParticleSystemSimulationSpace.Local;
            internal ParticleSystemScalingMode ScalingMode = ParticleSystemScalingMode.Local;
            internal ParticleSystemCullingMode CullingMode = ParticleSystemCullingMode.Automatic;
        }

        internal sealed partial class EmissionData : ModuleData { internal MinMaxCurve RateOverTime = 10f; }
        internal sealed partial class ShapeData : ModuleData { internal ParticleSystemShapeType ShapeType = ParticleSystemShapeType.Cone; internal float Radius = 1f; internal Vector3 Scale = new Vector3(1f, 1f, 1f); }
        internal sealed partial class VelocityData : ModuleData { internal bool Enabled; internal ParticleSystemSimulationSpace Space; internal MinMaxCurve X, Y, Z; }
        internal sealed partial class LimitVelocityData : ModuleData { internal bool Enabled; internal float Dampen; internal float LimitMultiplier = 1f; }
        internal sealed partial class ColorData : ModuleData { internal bool Enabled; internal MinMaxGradient Color = new Color(1f, 1f, 1f, 1f); }
        internal sealed partial class SizeData : ModuleData { internal bool Enabled; internal MinMaxCurve Size = 1f; }
        internal sealed partial class SheetData : ModuleData
        {
            internal bool Enabled; internal int NumTilesX = 1, NumTilesY = 1, CycleCount = 1;
            internal ParticleSystemAnimationMode Mode; internal ParticleSystemAnimationType Animation;
            internal MinMaxCurve FrameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f)), StartFrame = 0f;
        }

        public partial struct MainModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            private MainData D => m_ParticleSystem.Main;
            public float duration { get => D.Duration; set => D.Duration = value; }
            public bool loop { get => D.Loop; set => D.Loop = value; }
            public bool playOnAwake { get => D.PlayOnAwake; set => D.PlayOnAwake = value; }
            public MinMaxCurve startLifetime { get => D.StartLifetime; set => D.StartLifetime = value; }
            public MinMaxCurve startSpeed { get => D.StartSpeed; set => D.StartSpeed = value; }
            public MinMaxCurve startSize { get => D.StartSize; set => D.StartSize = value; }
            public bool startSize3D { get => D.StartSize3D; set => D.StartSize3D = value; }
            public MinMaxCurve startSizeX { get => D.StartSizeX; set => D.StartSizeX = value; }
            public MinMaxCurve startSizeY { get => D.StartSizeY; set => D.StartSizeY = value; }
            public MinMaxCurve startSizeZ { get => D.StartSizeZ; set => D.StartSizeZ = value; }
            public MinMaxGradient startColor { get => D.StartColor; set => D.StartColor = value; }
            public MinMaxCurve gravityModifier { get => D.GravityModifier; set => D.GravityModifier = value; }
            public int maxParticles { get => D.MaxParticles; set => D.MaxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => D.SimulationSpace; set => D.SimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => D.ScalingMode; set => D.ScalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => D.CullingMode; set => D.CullingMode = value; }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            public MinMaxCurve rateOverTime { get => m_ParticleSystem.Emission.RateOverTime; set => m_ParticleSystem.Emission.RateOverTime = value; }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal ShapeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            public ParticleSystemShapeType shapeType { get => m_ParticleSystem.Shape.ShapeType; set => m_ParticleSystem.Shape.ShapeType = value; }
            public float radius { get => m_ParticleSystem.Shape.Radius; set => m_ParticleSystem.Shape.Radius = value; }
            public Vector3 scale { get => m_ParticleSystem.Shape.Scale; set => m_ParticleSystem.Shape.Scale = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal VelocityOverLifetimeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            public bool enabled { get => m_ParticleSystem.Velocity.Enabled; set => m_ParticleSystem.Velocity.Enabled = value; }
            public ParticleSystemSimulationSpace space { get => m_ParticleSystem.Velocity.Space; set => m_ParticleSystem.Velocity.Space = value; }
            public MinMaxCurve x { get => m_ParticleSystem.Velocity.X; set => m_ParticleSystem.Velocity.X = value; }
            public MinMaxCurve y { get => m_ParticleSystem.Velocity.Y; set => m_ParticleSystem.Velocity.Y = value; }
            public MinMaxCurve z { get => m_ParticleSystem.Velocity.Z; set => m_ParticleSystem.Velocity.Z = value; }
        }

        public partial struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal LimitVelocityOverLifetimeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            public bool enabled { get => m_ParticleSystem.LimitVelocity.Enabled; set => m_ParticleSystem.LimitVelocity.Enabled = value; }
            public float dampen { get => m_ParticleSystem.LimitVelocity.Dampen; set => m_ParticleSystem.LimitVelocity.Dampen = value; }
            public float limitMultiplier { get => m_ParticleSystem.LimitVelocity.LimitMultiplier; set => m_ParticleSystem.LimitVelocity.LimitMultiplier = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal ColorOverLifetimeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            public bool enabled { get => m_ParticleSystem.ColorOverLife.Enabled; set => m_ParticleSystem.ColorOverLife.Enabled = value; }
            public MinMaxGradient color { get => m_ParticleSystem.ColorOverLife.Color; set => m_ParticleSystem.ColorOverLife.Color = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal SizeOverLifetimeModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            public bool enabled { get => m_ParticleSystem.SizeOverLife.Enabled; set => m_ParticleSystem.SizeOverLife.Enabled = value; }
            public MinMaxCurve size { get => m_ParticleSystem.SizeOverLife.Size; set => m_ParticleSystem.SizeOverLife.Size = value; }
        }

        public partial struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem m_ParticleSystem;
            internal TextureSheetAnimationModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }
            private SheetData D => m_ParticleSystem.Sheet;
            public bool enabled { get => D.Enabled; set => D.Enabled = value; }
            public ParticleSystemAnimationMode mode { get => D.Mode; set => D.Mode = value; }
            public int numTilesX { get => D.NumTilesX; set => D.NumTilesX = value; }
            public int numTilesY { get => D.NumTilesY; set => D.NumTilesY = value; }
            public ParticleSystemAnimationType animation { get => D.Animation; set => D.Animation = value; }
            public MinMaxCurve frameOverTime { get => D.FrameOverTime; set => D.FrameOverTime = value; }
            public MinMaxCurve startFrame { get => D.StartFrame; set => D.StartFrame = value; }
            public int cycleCount { get => D.CycleCount; set => D.CycleCount = value; }
        }

        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; constantMax = multiplier; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }

    public sealed partial class ParticleSystemRenderer : Renderer
    {
        public float maxParticleSize { get; set; } = 0.5f;
        public bool enableGPUInstancing { get; set; } = true;
    }

    public partial class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(new Color(1f, 1f, 1f, 1f), 0f), new GradientColorKey(new Color(1f, 1f, 1f, 1f), 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colorKeys.Clone(); set => _colorKeys = value != null ? (GradientColorKey[])value.Clone() : Array.Empty<GradientColorKey>(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphaKeys.Clone(); set => _alphaKeys = value != null ? (GradientAlphaKey[])value.Clone() : Array.Empty<GradientAlphaKey>(); }
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Local = 1, Shape = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, AlwaysSimulate = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1 }
    public enum ParticleSystemAnimationMode { Sprites = 1 }
    /// <summary>
    /// This enum has no named members here, unlike Unity's WholeSheet and SingleRow, so
    /// SheetData.Animation defaults to an unnamed zero.
    /// </summary>
    public enum ParticleSystemAnimationType { }
}
