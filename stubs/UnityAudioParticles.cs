// Stand-in for UnityEngine's audio (AudioClip, AudioSource, AudioListener, AudioLowPassFilter) and
// particle system types. Nothing is heard or drawn: sources keep their clip, settings and play state,
// and particle systems keep each module's settings, their play state and how many particles they emitted.
namespace UnityEngine
{
    /// <summary>
    /// Keeps the state of Unity's audio and particle types in place of playing sound or drawing
    /// particles: sources record their clip, settings, play state and play count, and particle
    /// systems record each module's settings, whether they are playing and how many particles Emit
    /// was asked for.
    /// </summary>
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public int samples { get; set; }
        public int frequency { get; set; } = 44100;
        public int channels { get; set; } = 1;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
    }

    public class AudioListener : Behaviour { }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int timeSamples { get; set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public int playCount { get; private set; }
        public float playDelay { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
            isPaused = false;
            playDelay = 0f;
            if (isPlaying) playCount++;
        }

        public void PlayDelayed(float delay)
        {
            Play();
            playDelay = delay;
        }

        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
            timeSamples = 0;
        }

        public void Pause()
        {
            if (!isPlaying) return;
            isPlaying = false;
            isPaused = true;
        }

        public void UnPause()
        {
            if (!isPaused) return;
            isPaused = false;
            isPlaying = true;
        }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionType { Planes, World }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public Mesh mesh { get; set; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color, color);

            public static implicit operator MinMaxGradient(Gradient gradient) =>
                new MinMaxGradient { gradient = gradient };
        }

        // Unity's modules are structs that write through to their system; classes keep that here.
        public class MainModule
        {
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public bool startSize3D { get; set; }
            public MinMaxCurve startSizeX { get; set; } = 1f;
            public MinMaxCurve startSizeY { get; set; } = 1f;
            public MinMaxCurve startSizeZ { get; set; } = 1f;
            public bool startRotation3D { get; set; }
            public MinMaxCurve startRotationX { get; set; }
            public MinMaxCurve startRotationY { get; set; }
            public MinMaxCurve startRotationZ { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
        }

        public class EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float angle { get; set; } = 25f;
            public float radius { get; set; } = 1f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public class CollisionModule
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public ParticleSystemCollisionMode mode { get; set; }
            public MinMaxCurve dampen { get; set; }
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve lifetimeLoss { get; set; }
            public LayerMask collidesWith { get; set; } = -1;
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public CollisionModule collision { get; } = new CollisionModule();

        public bool isPlaying { get; private set; }
        /// <summary>Particles handed out by Emit since the system was made.</summary>
        public int emitted { get; private set; }

        internal override void OnAdded()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null)
                gameObject.AddComponent<ParticleSystemRenderer>();
        }

        /// <summary>
        /// Only the flag is set; Unity's Play also plays child systems by default and starts
        /// emitting.
        /// </summary>
        public void Play() => isPlaying = true;

        /// <summary>
        /// Both arguments are ignored and only the flag is cleared, whereas Unity stops child
        /// systems when withChildren is true and removes live particles with StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        /// <summary>
        /// Only the running total grows; Unity spawns the particles at once, whether or not the
        /// system is playing.
        /// </summary>
        public void Emit(int count) => emitted += count;
    }
}
