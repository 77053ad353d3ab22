// Stand-in for the Unity engine, not Unity's own code: a particle system that keeps its module
// settings and counts its particles. Bursts, the emission rate and Emit add particles, each lives
// for its start lifetime and is removed when that runs out; nothing is drawn or moved.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere, Cone }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public sealed class ParticleSystem : Component
    {
        readonly List<float> lifetimes = new List<float>();
        readonly HashSet<int> firedBursts = new HashSet<int>();
        bool emitting;
        float time;
        float rateCarry;

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public RotationBySpeedModule rotationBySpeed { get; } = new RotationBySpeedModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        public int particleCount => lifetimes.Count;
        public bool isPlaying { get; private set; }

        internal override void OnAttach()
        {
            gameObject.AddComponent<ParticleSystemRenderer>();
            if (main.playOnAwake)
                Play();
        }

        public void Play()
        {
            if (isPlaying && emitting)
                return;
            isPlaying = emitting = true;
            time = 0f;
            rateCarry = 0f;
            firedBursts.Clear();
        }

        /// <summary>
        /// withChildren is ignored in this stub, whereas Unity also stops child particle systems
        /// when it is true.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                lifetimes.Clear();
                isPlaying = false;
            }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && lifetimes.Count < main.maxParticles; i++)
                lifetimes.Add(emitParams.lifetimeSet ? emitParams.startLifetime : main.startLifetime.Sample());
        }

        // One frame of simulation, run by the stand-in's frame loop after LateUpdate.
        internal void Step(float deltaTime)
        {
            for (int i = lifetimes.Count - 1; i >= 0; i--)
            {
                lifetimes[i] -= deltaTime;
                if (lifetimes[i] <= 0f)
                    lifetimes.RemoveAt(i);
            }
            if (emitting)
            {
                time += deltaTime;
                if (emission.enabled)
                {
                    for (int b = 0; b < emission.bursts.Length; b++)
                        if (emission.bursts[b].time <= time && firedBursts.Add(b))
                            Emit(new EmitParams(), emission.bursts[b].count);
                    rateCarry += emission.rateOverTime.Sample() * deltaTime;
                    int due = (int)rateCarry;
                    rateCarry -= due;
                    Emit(new EmitParams(), due);
                }
                if (time >= main.duration)
                {
                    time -= main.duration;
                    firedBursts.Clear();
                    emitting = main.loop;
                }
            }
            if (!emitting && lifetimes.Count == 0)
                isPlaying = false;
        }

        public class MainModule
        {
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; } = 0f;
            public float gravityModifier { get; set; }
            public int maxParticles { get; set; } = 1000;
            public MinMaxGradient startColor { get; set; } = Color.white;
        }

        public class EmissionModule
        {
            internal Burst[] bursts = new Burst[0];
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public void SetBursts(Burst[] value) => bursts = (Burst[])value.Clone();
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
        }

        public class RotationBySpeedModule
        {
            public bool enabled { get; set; }
            public Vector2 range { get; set; } = new Vector2(0f, 1f);
            public MinMaxCurve z { get; set; } = 0f;
        }

        public class CollisionModule
        {
            readonly Dictionary<int, Transform> planes = new Dictionary<int, Transform>();
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve dampen { get; set; } = 0f;
            public MinMaxCurve lifetimeLoss { get; set; } = 0f;
            /// <summary>
            /// The planes and all collision settings are only stored. No particle bounces, dies or
            /// loses lifetime by collision here, unlike Unity.
            /// </summary>
            public void SetPlane(int index, Transform plane) => planes[index] = plane;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }

        // A constant, a random value between two constants, or curves scaled by a multiplier.
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public AnimationCurve curveMin, curveMax;
            public float constant => constantMax;

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curveMin = curveMax = null;
            }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this(multiplier, curve, curve) { }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this(multiplier)
            {
                curveMin = min;
                curveMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>
            /// Curves are ignored in this stub. With a curve the multiplier is stored as both
            /// constants, so the sample is the bare multiplier, whereas Unity evaluates the curve
            /// and scales it.
            /// </summary>
            internal float Sample() => Random.Range(constantMin, constantMax);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this(color, color) { }
            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) =>
                new MinMaxGradient(Color.white) { gradient = gradient };
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        // Per-particle overrides for Emit; an unset lifetime falls back to the main module.
        public struct EmitParams
        {
            float lifetime;
            internal bool lifetimeSet;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Color startColor { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; }
            public float startLifetime
            {
                get => lifetime;
                set { lifetime = value; lifetimeSet = true; }
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}
