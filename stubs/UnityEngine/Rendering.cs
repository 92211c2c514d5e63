// Stand-in for Unity's rendering, audio and animation types (Renderer, Material, LineRenderer,
// ParticleSystem, Light, Camera, Sprite, Texture, AudioSource, AudioClip, AudioListener, Animator,
// StateMachineBehaviour) and the immediate-mode GUI that OnGUI calls: plain holders, so the game's
// scripts build and run outside Unity. Nothing is drawn or heard; values are kept so a Get returns
// what was Set. Camera computes its screen projection; Animator fires nothing by itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // ── textures, sprites, materials ────────────────────────────────────────────────────────

    public class Texture : Object { }

    /// <summary>A blank placeholder; the host makes one with new Texture2D().</summary>
    public class Texture2D : Texture { }

    /// <summary>A blank placeholder; the host makes one with new Sprite { name = ... }.</summary>
    public class Sprite : Object { }

    /// <summary>Keeps the values set on it by property id (Shader.PropertyToID).</summary>
    public class Material : Object
    {
        [NonSerialized] internal Dictionary<int, Color> colors = new Dictionary<int, Color>();

        /// <summary>Host call: a blank material.</summary>
        public Material() { }
        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<int, Color>(source.colors);
            mainTextureOffset = source.mainTextureOffset;
        }

        public Vector2 mainTextureOffset { get; set; }
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
    }

    // ── renderers ────────────────────────────────────────────────────────────────────────────

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material m_Material;
        [NonSerialized] bool ownsMaterial;
        [NonSerialized] readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get => m_Material; set { m_Material = value; ownsMaterial = false; } }

        /// <summary>This renderer's own copy of its material, made on first use (a blank one if it has none).</summary>
        public Material material
        {
            get
            {
                if (!ownsMaterial)
                {
                    m_Material = m_Material == null ? new Material { name = "Default-Material (Instance)" }
                        : new Material(m_Material) { name = m_Material.name + " (Instance)" };
                    ownsMaterial = true;
                }
                return m_Material;
            }
        }

        /// <summary>Copies the block's values; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.colors = properties == null ? new Dictionary<int, Color>() : new Dictionary<int, Color>(properties.colors);
        }
    }

    /// <summary>Host type: the renderer a scene's mesh objects carry.</summary>
    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = new Vector3[0];
        public float startWidth = 1f;
        public float endWidth = 1f;

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }
    }

    // ── particles ────────────────────────────────────────────────────────────────────────────

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    /// <summary>Keeps whether it plays and whether it emits; no particles are simulated.</summary>
    public class ParticleSystem : Component
    {
        [SerializeField] bool m_EmissionEnabled = true;
        [NonSerialized] bool playing;

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.m_EmissionEnabled; set => system.m_EmissionEnabled = value; }
        }

        public EmissionModule emission => new EmissionModule(this);
        public bool isPlaying => playing;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.playing = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren)) ps.playing = false;
        }

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    // ── lights and cameras ───────────────────────────────────────────────────────────────────

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    /// <summary>A plain perspective camera filling the screen (Screen.width x Screen.height).</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;

        /// <summary>The first enabled camera, on an active object, tagged "MainCamera".</summary>
        public static Camera main => Engine.FindAll<Camera>(false).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        /// <summary>The ray from the near plane through a screen pixel (z is ignored).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
            float tanHalf = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = (2f * pos.x / Screen.width - 1f) * tanHalf * aspect;
            float y = (2f * pos.y / Screen.height - 1f) * tanHalf;
            var local = new Vector3(x, y, 1f);
            var rot = transform.rotation;
            return new Ray(transform.position + rot * (local * nearClipPlane), rot * local);
        }
    }

    // ── audio ────────────────────────────────────────────────────────────────────────────────

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>Host call, as Unity's: a silent clip lasting lengthSamples / frequency seconds.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    /// <summary>
    /// Keeps its settings. Play() starts the clip from time (the start position, in seconds); a
    /// non-looping clip stops playing once the rest of its length has passed (unscaled time,
    /// divided by |pitch|); Stop() stops it and rewinds. PlayOneShot does not change isPlaying.
    /// playOnAwake is kept but starts nothing.
    /// </summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public int priority = 128;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        [NonSerialized] float startedAt = -1f;
        [NonSerialized] AudioClip startedClip;

        public float time { get; set; }

        public bool isPlaying => startedAt >= 0f && clip != null && clip == startedClip
            && (loop || time + (Time.unscaledTime - startedAt) * Math.Abs(pitch) < clip.length);

        public void Play()
        {
            if (clip == null) return;
            startedClip = clip;
            startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            startedAt = -1f;
            time = 0f;
        }

        public void PlayOneShot(AudioClip clip) { }
    }

    public class AudioListener : Behaviour
    {
        static float globalVolume = 1f;
        static AudioListener() { Engine.Resetting += () => globalVolume = 1f; }

        /// <summary>The volume of all sound (0 to 1).</summary>
        public static float volume { get => globalVolume; set => globalVolume = value; }
    }

    // ── animation ────────────────────────────────────────────────────────────────────────────

    /// <summary>A placeholder for an animator controller; the host may name its states' tags.</summary>
    public class RuntimeAnimatorController : Object
    {
        /// <summary>Host data: state name to tag, read by AnimatorStateInfo.IsTag.</summary>
        public readonly Dictionary<string, string> stateTags = new Dictionary<string, string>();
    }

    public struct AnimatorStateInfo
    {
        readonly string stateTag;
        internal AnimatorStateInfo(string stateTag) { this.stateTag = stateTag; }
        public bool IsTag(string tag) => stateTag != null && stateTag == tag;
    }

    /// <summary>
    /// Keeps its parameters, layer weights and the last state played per layer; fires nothing.
    /// A trigger stays set until ResetTrigger (no transition consumes it); GetBool reads it, as
    /// Unity's does. Layer 0 weighs 1, others 0, until set.
    /// </summary>
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        [NonSerialized] readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        [NonSerialized] readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        [NonSerialized] readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        [NonSerialized] readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        [NonSerialized] readonly Dictionary<int, string> states = new Dictionary<int, string>();

        public void SetFloat(string name, float value) => floats[name] = value;
        /// <summary>No damping: the value is set at once.</summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => floats[name] = value;
        public void SetInteger(string name, int value) => ints[name] = value;
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v;
        public void SetTrigger(string name) => bools[name] = true;
        public void ResetTrigger(string name) => bools[name] = false;

        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;

        /// <summary>Records stateName as the layer's current state (layer -1 means layer 0).</summary>
        public void Play(string stateName, int layer = -1) => states[Math.Max(0, layer)] = stateName;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            states.TryGetValue(layerIndex, out var state);
            string tag = null;
            if (state != null) runtimeAnimatorController?.stateTags.TryGetValue(state, out tag);
            return new AnimatorStateInfo(tag);
        }
    }

    /// <summary>Attached to animator states in Unity; here nothing calls it but the host.</summary>
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    // ── immediate-mode GUI (OnGUI) ───────────────────────────────────────────────────────────

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
    }

    /// <summary>Draws nothing; Label keeps the lines each object drew in its last OnGUI, for the host to read.</summary>
    public static class GUILayout
    {
        static readonly Dictionary<GameObject, List<string>> drawn = new Dictionary<GameObject, List<string>>();
        static List<string> current;

        internal static void BeginOnGUI(GameObject go) => drawn[go] = current = new List<string>();
        internal static void Reset() { drawn.Clear(); current = null; }

        /// <summary>Host call: the labels the object drew in its last OnGUI.</summary>
        public static IReadOnlyList<string> LabelsOf(GameObject go) => drawn.TryGetValue(go, out var lines) ? lines : new List<string>();

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Label(string text) => current?.Add(text);
    }
}
