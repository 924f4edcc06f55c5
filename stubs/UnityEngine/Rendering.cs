// Stand-in for the Unity engine's rendering, particle, audio and physics components: plain state
// the mod reads and writes (materials and their colours, particle colours and play state, force
// fields, enabled flags). Nothing is drawn, played or simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader and never null, where Unity returns null for a name it
        /// can't find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        [SerializeField] private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        [SerializeField] private Dictionary<string, float> m_floats = new Dictionary<string, float>();
        public Shader shader;

        public int renderQueue;
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        /// <summary>
        /// Only name, shader, colours and floats are copied; renderQueue and keywords start empty,
        /// whereas Unity copies every property of the source.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_floats = new Dictionary<string, float>(source.m_floats);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// True only for names set on this material, whereas Unity answers from the shader's
        /// properties.
        /// </summary>
        public bool HasProperty(string name) => m_colors.ContainsKey(name) || m_floats.ContainsKey(name);
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : Color.clear;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public void SetInt(string name, int value) => m_floats[name] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        private Material[] m_instances;

        public Material sharedMaterial => sharedMaterials.FirstOrDefault();

        /// <summary>Per-renderer copies of the shared materials, made on first use.</summary>
        public Material[] materials
        {
            get => m_instances ??= sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
            set => m_instances = value;
        }

        /// <summary>A one-metre box scaled with the transform.</summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys = Array.Empty<GradientAlphaKey>();
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystem : Component
    {
        [SerializeField] internal MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        [SerializeField] internal bool m_colorOverLifetimeEnabled;
        [SerializeField] internal MinMaxGradient m_colorOverLifetime;
        [SerializeField] internal bool m_playing = true;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public void Play() => Play(true);
        public void Play(bool withChildren) => ForEach(withChildren, p => p.m_playing = true);
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored: only the playing flag clears, while Unity's
        /// StopEmittingAndClear also removes live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => ForEach(withChildren, p => p.m_playing = false);

        private void ForEach(bool withChildren, Action<ParticleSystem> action)
        {
            foreach (ParticleSystem p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
                action(p);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            /// <summary>
            /// Set-only here; Unity's startColor can also be read.
            /// </summary>
            public MinMaxGradient startColor { set => m_system.m_startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_colorOverLifetimeEnabled; set => m_system.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { set => m_system.m_colorOverLifetime = value; }
        }
    }

    public class ParticleSystemForceField : Behaviour
    {
        public float endRange = 5f;
    }

    public class AudioSource : Behaviour { }
    public class Light : Behaviour { }

    public class RuntimeAnimatorController : Object { }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Animator : Behaviour
    {
        public bool applyRootMotion = true;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.CullUpdateTransforms;
        public RuntimeAnimatorController runtimeAnimatorController;
        public float speed = 1f;
        /// <summary>
        /// Empty: nothing is evaluated, while Unity steps the animator by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    /// <summary>A camera with a plain perspective projection (vertical field of view, 16:9).</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 65f;
        public float aspect = 16f / 9f;

        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.CompareTag("MainCamera") && c.enabled);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformDirection(position - transform.position);
            if (Mathf.Abs(local.z) < 1E-06f)
                return new Vector3(0.5f, 0.5f, local.z);
            float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            return new Vector3(0.5f + local.x / (halfHeight * aspect) * 0.5f, 0.5f + local.y / halfHeight * 0.5f, local.z);
        }
    }


    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    /// <summary>
    /// A body that falls under gravity until it rests on the ground (or a collider beneath it), then
    /// sleeps after a few quiet steps. No collisions between bodies, no rotation dynamics.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public RigidbodyConstraints constraints;
        public CollisionDetectionMode collisionDetectionMode;
        public float mass = 1f;
        private bool m_sleeping;
        private int m_quietSteps;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void WakeUp() { m_sleeping = false; m_quietSteps = 0; }
        public void Sleep() { m_sleeping = true; linearVelocity = Vector3.zero; }
        public bool IsSleeping() => m_sleeping;

        internal void Simulate(float dt)
        {
            if (m_sleeping || isKinematic || m_gameObject == null || !m_gameObject.activeInHierarchy)
                return;
            if (useGravity && (constraints & RigidbodyConstraints.FreezePositionY) == 0)
                linearVelocity += Vector3.down * 9.81f * dt;
            Vector3 p = transform.position + linearVelocity * dt;
            float floor = Physics.SupportHeight(p, this);
            if (p.y <= floor)
            {
                p.y = floor;
                linearVelocity = Vector3.zero;
            }

            transform.position = p;
            m_quietSteps = linearVelocity.sqrMagnitude < 0.01f ? m_quietSteps + 1 : 0;
            if (m_quietSteps >= 10)
                m_sleeping = true;
        }
    }
}
