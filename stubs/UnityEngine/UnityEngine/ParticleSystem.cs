// Stand-in for the Unity engine (UnityEngine.ParticleSystemModule): particle systems keep their settings and run a plain emit-and-age simulation; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    /// <summary>
    /// While playing, each frame moves the system's time on by the frame time times
    /// simulationSpeed, emits rateOverTime particles a second plus the bursts that fall due, moves
    /// particles by their velocity and removes those whose lifetime ran out. Particles start at
    /// the system's origin, moving in a random direction at startSpeed.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private static readonly List<ParticleSystem> systems = new List<ParticleSystem>();
        /// <summary>
        /// All systems draw from one generator seeded with 1, so every run emits the same
        /// particles. Unity seeds each system on its own and by default picks a new seed each time
        /// it plays.
        /// </summary>
        private static readonly System.Random random = new System.Random(1);

        // The modules' data, kept here: the module structs read and write through the system.
        private MainData mainData = new MainData();
        private EmissionData emissionData = new EmissionData();
        private bool trailsEnabled, trailsWorldSpace;
        private Burst[] bursts = new Burst[0];
        private Particle[] live = new Particle[0];
        private bool playing, emitting;
        private float systemTime, emissionOwed;
        private Vector3 lastPosition;

        static ParticleSystem()
        {
            EngineLoop.AfterUpdate += UpdateAll;
        }

        public ParticleSystem()
        {
            systems.Add(this);
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public TrailModule trails => new TrailModule(this);

        /// <summary>The playback position in seconds of simulation.</summary>
        public float time => systemTime;

        public int particleCount => live.Length;

        public void Play(bool withChildren = true)
        {
            if (!playing) lastPosition = transform.position;
            playing = true;
            emitting = true;
            ForChildren(withChildren, system => system.Play(false));
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                playing = false;
                live = new Particle[0];
                systemTime = 0f;
                emissionOwed = 0f;
            }
            ForChildren(withChildren, system => system.Stop(false, stopBehavior));
        }

        /// <summary>Runs t seconds (times simulationSpeed) of simulation now, in 1/60 s steps.</summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart)
            {
                live = new Particle[0];
                systemTime = 0f;
                emissionOwed = 0f;
                lastPosition = transform.position;
            }
            emitting = true;
            float remaining = t * mainData.SimulationSpeed;
            while (remaining > 1e-6f)
            {
                // The fixedTimeStep argument is not read, and steps are at most 1/60 s whatever
                // its value. In Unity, fixedTimeStep true makes the simulation step by
                // Time.fixedDeltaTime.
                float step = Mathf.Min(remaining, 1f / 60f);
                Step(step);
                remaining -= step;
            }
            playing = false;
            ForChildren(withChildren, system => system.Simulate(t, false, restart, fixedTimeStep));
        }

        public int GetParticles(Particle[] particles)
        {
            int count = Mathf.Min(particles.Length, live.Length);
            Array.Copy(live, particles, count);
            return count;
        }

        internal Particle[] Live => live;

        private void ForChildren(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren) return;
            foreach (ParticleSystem child in gameObject.GetComponentsInChildren<ParticleSystem>(true))
                if (child != this) action(child);
        }

        /// <summary>Moves the simulation on by dt seconds of simulation time.</summary>
        private void Step(float dt)
        {
            var kept = new List<Particle>(live.Length);
            foreach (Particle particle in live)
            {
                Particle moved = particle;
                moved.remainingLifetime -= dt;
                if (moved.remainingLifetime <= 0f) continue;
                moved.position += moved.velocity * dt;
                kept.Add(moved);
            }
            if (emitting)
            {
                float before = systemTime, after = systemTime + dt;
                if (emissionData.Enabled)
                {
                    emissionOwed += emissionData.RateOverTime.Value(after / Mathf.Max(mainData.Duration, 1e-3f)) * dt;
                    Vector3 here = transform.position;
                    emissionOwed += emissionData.RateOverDistance.Value(0f) * (here - lastPosition).magnitude;
                    lastPosition = here;
                    foreach (Burst burst in bursts)
                        if (burst.time >= before && burst.time < after) emissionOwed += burst.count.Value(0f);
                }
                while (emissionOwed >= 1f && kept.Count < mainData.MaxParticles)
                {
                    kept.Add(NewParticle());
                    emissionOwed -= 1f;
                }
                if (kept.Count >= mainData.MaxParticles) emissionOwed = 0f;
                systemTime = after;
                if (systemTime >= mainData.Duration)
                {
                    if (mainData.Loop) systemTime -= mainData.Duration;
                    else emitting = false;
                }
            }
            live = kept.ToArray();
        }

        private Particle NewParticle()
        {
            var direction = new Vector3((float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f, (float)random.NextDouble() * 2f - 1f);
            float lifetime = mainData.StartLifetime.Value((float)random.NextDouble());
            // Custom simulation space is treated like Local here, and customSimulationSpace and
            // scalingMode are never read. In Unity, a Custom system simulates in the space of that
            // transform.
            Vector3 origin = mainData.SimulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
            return new Particle
            {
                position = origin,
                velocity = direction.normalized * mainData.StartSpeed.Value((float)random.NextDouble()),
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                startColor = mainData.StartColor.color,
                startSize = mainData.StartSize.Value((float)random.NextDouble()),
            };
        }

        private static void UpdateAll()
        {
            systems.RemoveAll(system => system == null);
            foreach (ParticleSystem system in systems.ToArray())
            {
                if (!system.playing || !system.gameObject.activeInHierarchy) continue;
                float dt = system.mainData.UseUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                system.Step(dt * system.mainData.SimulationSpeed);
                if (!system.emitting && system.live.Length == 0) system.playing = false;
            }
        }

        // ---- module data ----

        private struct MainData
        {
            public MainData()
            {
            }

            public ParticleSystemSimulationSpace SimulationSpace = ParticleSystemSimulationSpace.Local;
            public Transform CustomSimulationSpace;
            public ParticleSystemScalingMode ScalingMode = ParticleSystemScalingMode.Local;
            public int MaxParticles = 1000;
            public float SimulationSpeed = 1f;
            public bool UseUnscaledTime;
            public float Duration = 5f;
            public bool Loop = true;
            public MinMaxCurve StartLifetime = 5f;
            public MinMaxCurve StartSpeed = 5f;
            public MinMaxCurve StartSize = 1f;
            public MinMaxGradient StartColor = Color.white;
        }

        private struct EmissionData
        {
            public EmissionData()
            {
            }

            public bool Enabled = true;
            public MinMaxCurve RateOverTime = 10f;
            public MinMaxCurve RateOverDistance = 0f;
        }

        // ---- modules ----

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => system.mainData.SimulationSpace;
                set => system.mainData.SimulationSpace = value;
            }

            public Transform customSimulationSpace
            {
                get => system.mainData.CustomSimulationSpace;
                set => system.mainData.CustomSimulationSpace = value;
            }

            public ParticleSystemScalingMode scalingMode
            {
                get => system.mainData.ScalingMode;
                set => system.mainData.ScalingMode = value;
            }

            public int maxParticles
            {
                get => system.mainData.MaxParticles;
                set => system.mainData.MaxParticles = value;
            }

            public float simulationSpeed
            {
                get => system.mainData.SimulationSpeed;
                set => system.mainData.SimulationSpeed = value;
            }

            public bool useUnscaledTime
            {
                get => system.mainData.UseUnscaledTime;
                set => system.mainData.UseUnscaledTime = value;
            }

            public MinMaxGradient startColor
            {
                get => system.mainData.StartColor;
                set => system.mainData.StartColor = value;
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.emissionData.Enabled;
                set => system.emissionData.Enabled = value;
            }

            public MinMaxCurve rateOverTime
            {
                get => system.emissionData.RateOverTime;
                set => system.emissionData.RateOverTime = value;
            }

            public MinMaxCurve rateOverDistance
            {
                get => system.emissionData.RateOverDistance;
                set => system.emissionData.RateOverDistance = value;
            }

            public int burstCount => system.bursts.Length;

            public Burst GetBurst(int index) => system.bursts[index];

            public void SetBurst(int index, Burst burst)
            {
                var copy = (Burst[])system.bursts.Clone();
                copy[index] = burst;
                system.bursts = copy;
            }

            public int GetBursts(Burst[] bursts)
            {
                int count = Mathf.Min(bursts.Length, system.bursts.Length);
                Array.Copy(system.bursts, bursts, count);
                return count;
            }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem system;

            internal TrailModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get => system.trailsEnabled;
                set => system.trailsEnabled = value;
            }

            public bool worldSpace
            {
                get => system.trailsWorldSpace;
                set => system.trailsWorldSpace = value;
            }
        }

        // ---- values ----

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                constantMin = constantMax = constant;
                curveMultiplier = 1f;
            }

            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>The value between constantMin and constantMax at t (0..1).</summary>
            internal float Value(float t) => Mathf.Lerp(constantMin, constantMax, t);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public Color color { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            internal Vector3 velocity { get; set; }
            internal Color32 startColor { get; set; }
            internal float startSize { get; set; }

            /// <summary>
            /// Color and size come back as they were set at emission. Unity applies the color and
            /// size over lifetime modules where those are enabled.
            /// </summary>
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;

            public Vector3 GetCurrentSize3D(ParticleSystem system) => Vector3.one * startSize;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            var system = gameObject.GetComponent<ParticleSystem>();
            var points = new List<Vector3>();
            float margin = 0f;
            if (system != null)
            {
                bool local = system.main.simulationSpace == ParticleSystemSimulationSpace.Local;
                foreach (ParticleSystem.Particle particle in system.Live)
                {
                    points.Add(local ? transform.TransformPoint(particle.position) : particle.position);
                    margin = Mathf.Max(margin, particle.startSize * 0.5f);
                }
            }
            return Around(points, margin, transform.position);
        }
    }
}
