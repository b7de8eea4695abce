// Plain stand-in for the Unity types only a renderer, an audio engine or an animation engine would
// use (ParticleSystem and its modules, Light, Material, Shader, textures, sprites, fonts, renderers,
// AudioSource, Animator, animation clips and events, Resources): not Unity's code. They hold the
// values set on them and give them back; nothing is drawn, played or animated.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            // Keys carry no tangents, so only the two end keys are kept and not the ease-in-out
            // shape of Unity's curve.
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
        }

        public struct Burst
        {
            public float time; public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public float duration = 5f;
            public MinMaxCurve startLifetime, startSpeed, startSize, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public ParticleSystemScalingMode scalingMode;
        }

        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime;
            public Burst[] bursts = new Burst[0];
            public void SetBursts(Burst[] bursts) { this.bursts = bursts; }
        }

        public class ShapeModule
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float angle, radius, radiusThickness = 1f;
            public Vector3 rotation;
        }

        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z, orbitalY, radial;
        }

        public class NoiseModule { public bool enabled; public MinMaxCurve strength, scrollSpeed; public float frequency; }

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; private set; } = new NoiseModule();
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }
        /// <summary>
        /// Both arguments are ignored; Unity's Stop also stops child systems when withChildren is
        /// set and, with StopEmittingAndClear, removes live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        /// <summary>
        /// Any name gives a new shader, so an unknown name never yields null as it does in Unity.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private Dictionary<int, Color> m_colors = new Dictionary<int, Color>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        /// <summary>
        /// True only once SetColor or SetFloat has stored the id; Unity asks whether the shader
        /// declares the property.
        /// </summary>
        public bool HasProperty(int id) { return m_floats.ContainsKey(id) || m_colors.ContainsKey(id); }
        public void SetColor(string name, Color value) { m_colors[Shader.PropertyToID(name)] = value; }
        public void SetFloat(string name, float value) { m_floats[Shader.PropertyToID(name)] = value; }
        /// <summary>
        /// An unset id gives 0 here, where Unity gives the shader's default value.
        /// </summary>
        public float GetFloat(int id) { return m_floats.TryGetValue(id, out float v) ? v : 0f; }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

        public void SetFloat(int id, float value) { m_floats[id] = value; }
        public float GetFloat(int id) { return m_floats.TryGetValue(id, out float v) ? v : 0f; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { m_pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) { colors.CopyTo(m_pixels, 0); }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot argument is dropped; Unity keeps it on the sprite.
            return new Sprite { texture = texture, textureRect = rect };
        }
    }

    public class Font : Object
    {
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; }
        public float range { get; set; }
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Renderer : Component
    {
        private Dictionary<int, float> m_block;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }

        // The property block is kept as a copy, as Unity does.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block = properties == null ? null : new Dictionary<int, float>(properties.m_floats);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_floats.Clear();
            if (m_block == null) return;
            foreach (KeyValuePair<int, float> kv in m_block) dest.m_floats[kv.Key] = kv.Value;
        }

        public bool HasPropertyBlock() { return m_block != null; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public class TrailRenderer : Renderer { }

    public class LineRenderer : Renderer { }

    public class AudioSource : Behaviour { }

    public class Joint : Component { }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
    }

    public class AnimationEvent
    {
        public string functionName;
        public string stringParameter;
        public Object objectReferenceParameter;
        public SendMessageOptions messageOptions;
        public AnimatorStateInfo animatorStateInfo;
    }

    public class AnimationClip : Object
    {
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash { get { return Animator.StringToHash(name); } }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    public class Animator : Behaviour
    {
        private Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public bool logWarnings { get; set; } = true;
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }

        public AnimatorControllerParameter[] parameters
        {
            get { return runtimeAnimatorController != null ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0]; }
        }

        // FNV-1a over the characters: the same number for the same name in every run.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }

        /// <summary>
        /// Any id is stored and read back, even one the controller has no parameter for; Unity
        /// ignores such ids and, with logWarnings on, logs a warning.
        /// </summary>
        public void SetFloat(int id, float value) { m_floats[id] = value; }
        public float GetFloat(int id) { return m_floats.TryGetValue(id, out float v) ? v : 0f; }
        public void SetBool(int id, bool value) { m_bools[id] = value; }

        // A trigger stays set: nothing plays the states that would use it up.
        public void SetTrigger(int id) { m_bools[id] = true; }
        public bool GetBool(int id) { return m_bools.TryGetValue(id, out bool v) && v; }

        /// <summary>
        /// Both calls always give an empty state info with hash 0; Unity reports the state the
        /// layer is in or moving to.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return default(AnimatorStateInfo); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return default(AnimatorStateInfo); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Object.s_all)
            {
                if (o is T t && !o.m_destroyed) list.Add(t);
            }
            return list.ToArray();
        }
    }
}
