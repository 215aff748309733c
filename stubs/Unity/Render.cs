// Stand-in for UnityEngine (rendering, audio, animation, physics, assets): components and assets that keep the values set on them; nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering, audio, animation and physics types as plain holders for the
    /// values set on them. The few results that are computed here (pixel reads, bounds, screen
    /// projection and image loading) are simplified, and shader lookups never fail.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
    }
    public class Texture2D : Texture
    {
        Color[] px;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);
        internal void Resize(int w, int h) { width = w; height = h; px = new Color[Math.Max(0, w * h)]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) px[y * width + x] = color; }
        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge pixel. Unity clamps or
        /// repeats them according to wrapMode, which is ignored here.
        /// </summary>
        public Color GetPixel(int x, int y) => px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// A colors array of the wrong length is not rejected. As many entries as fit are copied,
        /// and the remaining pixels keep their old values, where Unity reports an error for a wrong
        /// pixel count.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, px, Math.Min(colors.Length, px.Length));
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }
    public static class ImageConversion
    {
        // Reads the size from a PNG's IHDR; pixels stay blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only PNG headers are read here, so JPEG data returns false, although Unity decodes
            // both JPEG and PNG.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I') return false;
            static int BE(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];
            tex.Resize(BE(data, 16), BE(data, 20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new() { texture = texture, rect = rect, pivot = pivot, border = border };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<int, float> globals = new();
        /// <summary>
        /// A new Shader with the given name is returned for any name. Unity returns null when no
        /// shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        internal static string NameOf(int id) => ids.FirstOrDefault(p => p.Value == id).Key;
        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
        public static float GetGlobalFloat(int nameID) => globals.TryGetValue(nameID, out var v) ? v : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
    }
    // Keeps every property set; HasProperty answers for what was set (or copied from the source material).
    public class Material : Object
    {
        readonly Dictionary<int, object> props = new();
        public Shader shader;
        public int renderQueue = -1;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; foreach (var p in source.props) props[p.Key] = p.Value; }
        T Get<T>(int id, T d) => props.TryGetValue(id, out var v) && v is T t ? t : d;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => props.ContainsKey(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => props.ContainsKey(nameID);
        public void SetColor(string name, Color value) => props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => props[nameID] = value;
        public Color GetColor(string name) => Get(Shader.PropertyToID(name), Color.white);
        public Color GetColor(int nameID) => Get(nameID, Color.white);
        public void SetFloat(string name, float value) => props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => props[nameID] = value;
        public float GetFloat(string name) => Get(Shader.PropertyToID(name), 0f);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetTexture(string name, Texture value) => props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => props[nameID] = value;
        public string[] GetTexturePropertyNames() => props.Where(p => p.Value is Texture).Select(p => Shader.NameOf(p.Key)).ToArray();
        public void SetOverrideTag(string tag, string val) => props[Shader.PropertyToID("tag:" + tag)] = val;
        public void EnableKeyword(string keyword) => props[Shader.PropertyToID("keyword:" + keyword)] = true;
    }
    public class Font : Object { public Material material; }
    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>(), normals = Array.Empty<Vector3>();
        public int[] triangles = Array.Empty<int>();
        public Bounds bounds;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b;
        }
    }
    public sealed class MaterialPropertyBlock { }

    public class Renderer : Component
    {
        Material[] mats = Array.Empty<Material>();
        MaterialPropertyBlock block;
        public bool enabled = true, forceRenderingOff, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public int sortingOrder;
        /// <summary>
        /// A unit box centred on the transform's position is always returned, whatever mesh is
        /// attached. Unity returns the world-space bounds of the rendered mesh.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.one);
        public Material sharedMaterial { get => mats.FirstOrDefault(); set => mats = new[] { value }; }
        /// <summary>
        /// material and materials return the shared materials themselves, so a change made through
        /// them affects every renderer that uses the same Material. Unity hands each renderer its
        /// own copy on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; public bool updateWhenOffscreen; }
    public class LineRenderer : Renderer
    {
        Vector3[] pts = Array.Empty<Vector3>();
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true, loop;
        public int numCapVertices, numCornerVertices;
        public int positionCount { get => pts.Length; set => Array.Resize(ref pts, value); }
        public void SetPosition(int index, Vector3 position) => pts[index] = position;
    }
    public class MeshFilter : Component { public Mesh mesh, sharedMesh; }
    public sealed partial class Canvas : Behaviour { }
    public class Camera : Behaviour
    {
        public static Camera main => Array.Find(allCameras, c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();
        public bool orthographic;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            // The projection is always a perspective one built from fieldOfView, even when
            // orthographic is set, which Unity honours. A point at depth zero maps to the screen
            // centre.
            float f = Screen.height / 2f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return l.z == 0 ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0) : new Vector3(Screen.width / 2f + l.x / l.z * f, Screen.height / 2f + l.y / l.z * f, l.z);
        }
    }
    public class Light : Behaviour { }

    public class AnimationCurve
    {
        readonly List<(float t, float v)> keys = new();
        public int length => keys.Count;
        public int AddKey(float time, float value)
        {
            int i = keys.FindIndex(k => k.t >= time);
            if (i >= 0 && keys[i].t == time) return -1;
            if (i < 0) i = keys.Count;
            keys.Insert(i, (time, value)); return i;
        }
        public void SmoothTangents(int index, float weight) { }
    }

    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }
    public class AnimationClip : Object { public float length; public bool isLooping; }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips = Array.Empty<AnimationClip>(); }
    public class Avatar : Object { public bool isHuman; }
    public sealed class Animation : Behaviour { }
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> p = new();
        public float speed = 1f;
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public AnimatorUpdateMode updateMode;
        public AnimatorCullingMode cullingMode;
        public bool applyRootMotion;
        public bool isHuman => avatar != null && avatar.isHuman;
        // The bone is the descendant named like the HumanBodyBones value.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
            => isHuman ? GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == humanBoneId.ToString()) : null;
        public static int StringToHash(string name) { unchecked { int h = 0; foreach (var c in name) h = h * 31 + c; return h; } }
        T Get<T>(int id) => p.TryGetValue(id, out var v) && v is T t ? t : default;
        public void SetFloat(int id, float value) => p[id] = value;
        public float GetFloat(int id) => Get<float>(id);
        public void SetBool(int id, bool value) => p[id] = value;
        public bool GetBool(int id) => Get<bool>(id);
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public class AudioSource : Behaviour
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new();
        public float volume = 1f, pitch = 1f, reverbZoneMix = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread;
        public bool loop, mute, playOnAwake = true, bypassEffects;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
    }
    public enum AudioReverbPreset { Off, Generic, User = 27 }
    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset;
        public float dryLevel, room = -1000f, roomHF = -100f, roomLF, decayTime = 1.49f, decayHFRatio = 0.83f, reflectionsLevel = -2602f, reflectionsDelay = 0.007f,
            reverbLevel = 200f, reverbDelay = 0.011f, hfReference = 5000f, lfReference = 250f, diffusion = 100f, density = 100f;
    }
    public class AudioEchoFilter : Behaviour { public float delay = 500f, decayRatio = 0.5f, wetMix = 1f, dryMix = 1f; }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000f, lowpassResonanceQ = 1f; }
    public class AudioHighPassFilter : Behaviour { public float cutoffFrequency = 5000f, highpassResonanceQ = 1f; }

    public class Collider : Component { public bool enabled = true; }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class Joint : Component { }
    public class Rigidbody : Component { public bool isKinematic; }
    public struct RaycastHit { public Vector3 point, normal; }
    public struct LayerMask { public int value; }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Resources.FindObjectsOfTypeAll<AudioMixerGroup>().Where(g => g.audioMixer == this && g.name.Contains(subPath ?? "")).ToArray();
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer; }
}
