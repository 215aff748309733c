// Stand-in for UnityEngine (rendering, audio, physics, assets): components and assets that keep the values set on them; nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
    }
    public class Texture2D : Texture
    {
        Color[] px;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Resize(width, height); }
        internal void Resize(int w, int h) { base.width = w; base.height = h; px = new Color[Math.Max(0, w * h)]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) px[y * width + x] = color; }
        public Color GetPixel(int x, int y) => px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, px, Math.Min(colors.Length, px.Length));
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, px.Length); i++) px[i] = colors[i]; }
        public Color[] GetPixels() => (Color[])px.Clone();
        public Color32[] GetPixels32() => px.Select(c => (Color32)c).ToArray();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int width, int height) { Resize(width, height); return true; }
        public static Texture2D whiteTexture => new(4, 4);
    }
    public static class ImageConversion
    {
        // Reads the size from a PNG's IHDR; pixels stay blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[12] != (byte)'I') return false;
            static int BE(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];
            tex.Resize(BE(data, 16), BE(data, 20));
            return true;
        }
    }
    public class RenderTexture : Texture { public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; } }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<int, float> globals = new();
        public static Shader Find(string name) => new() { name = name };
        public static int PropertyToID(string name) { if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1; return id; }
        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
        public static float GetGlobalFloat(int nameID) => globals.TryGetValue(nameID, out var v) ? v : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
    }
    public class Material : Object
    {
        readonly Dictionary<int, object> props = new();
        public Shader shader;
        public int renderQueue = -1;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; foreach (var p in source.props) props[p.Key] = p.Value; }
        T Get<T>(int id, T d) => props.TryGetValue(id, out var v) && v is T t ? t : d;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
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
        public Texture GetTexture(string name) => Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
        public void EnableKeyword(string keyword) => props[Shader.PropertyToID("kw:" + keyword)] = true;
        public void DisableKeyword(string keyword) => props.Remove(Shader.PropertyToID("kw:" + keyword));
        public bool IsKeywordEnabled(string keyword) => props.ContainsKey(Shader.PropertyToID("kw:" + keyword));
    }
    public class Font : Object { public Material material; public int fontSize; }
    public class Mesh : Object { public Bounds bounds; }

    public class Renderer : Component
    {
        Material[] mats = Array.Empty<Material>();
        public bool enabled = true, forceRenderingOff;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        public Bounds bounds => new(transform.position, Vector3.one);
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial { get => mats.FirstOrDefault(); set => mats = new[] { value }; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; public Transform rootBone; public Transform[] bones = Array.Empty<Transform>(); public bool updateWhenOffscreen; }
    public class LineRenderer : Renderer
    {
        Vector3[] pts = Array.Empty<Vector3>();
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true, loop;
        public int numCapVertices, numCornerVertices;
        public int positionCount { get => pts.Length; set => Array.Resize(ref pts, value); }
        public void SetPosition(int index, Vector3 position) => pts[index] = position;
        public Vector3 GetPosition(int index) => pts[index];
        public void SetPositions(Vector3[] positions) { pts = (Vector3[])positions.Clone(); }
    }
    public class MeshFilter : Component { public Mesh mesh, sharedMesh; }
    public sealed partial class Canvas : Behaviour { }
    public class Camera : Behaviour
    {
        public static Camera main => FindAnyObjectByType<Camera>();
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public int cullingMask = -1;
        public Color backgroundColor;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return l.z == 0 ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0) : new Vector3(Screen.width / 2f + l.x / l.z * f, Screen.height / 2f + l.y / l.z * f, l.z);
        }
    }
    public enum LightType { Spot, Directional, Point }
    public class Light : Behaviour { public Color color = Color.white; public float intensity = 1f, range = 10f; public LightType type = LightType.Point; }

    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
    public class AnimationCurve
    {
        readonly List<Keyframe> keys = new();
        public AnimationCurve(params Keyframe[] keys) { foreach (var k in keys) AddKey(k.time, k.value); }
        public int length => keys.Count;
        public Keyframe this[int index] => keys[index];
        public int AddKey(float time, float value)
        {
            int i = keys.FindIndex(k => k.time >= time);
            if (i >= 0 && keys[i].time == time) return -1;
            if (i < 0) i = keys.Count;
            keys.Insert(i, new Keyframe(time, value)); return i;
        }
        public float Evaluate(float time)
        {
            if (keys.Count == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Count; i++)
                if (time <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[^1].value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> p = new();
        public float speed = 1f;
        public static int StringToHash(string name) { unchecked { int h = 0; foreach (var c in name) h = h * 31 + c; return h; } }
        T Get<T>(int id) => p.TryGetValue(id, out var v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => p[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => p[id] = value;
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetBool(string name, bool value) => p[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => p[id] = value;
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetInteger(string name, int value) => p[StringToHash(name)] = value;
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public void SetTrigger(string name) => p[StringToHash(name)] = true;
        public void ResetTrigger(string name) => p.Remove(StringToHash(name));
        public void Play(string stateName) => p[StringToHash("state")] = stateName;
    }

    public class AudioClip : Object { public float length; }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public class AudioSource : Behaviour
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new();
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread, panStereo;
        public bool loop, mute, playOnAwake = true, bypassEffects, spatialize;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        public float time;
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? c : null;
    }
    public class AudioBehaviour : Behaviour { }
    public class AudioReverbFilter : Behaviour { public float reverbLevel, room, dryLevel, decayTime = 1f; public AudioReverbPreset reverbPreset; }
    public enum AudioReverbPreset { Off, Generic, User = 27 }
    public class AudioEchoFilter : Behaviour { public float delay = 500f, decayRatio = 0.5f, wetMix = 1f, dryMix = 1f; }
    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000f; }

    public class Collider : Component { public bool enabled = true, isTrigger; public Bounds bounds => new(transform.position, Vector3.one); }
    public class BoxCollider : Collider { public Vector3 size = Vector3.one, center; }
    public class SphereCollider : Collider { public float radius = 0.5f; public Vector3 center; }
    public class CapsuleCollider : Collider { public float radius = 0.5f, height = 2f; public Vector3 center; }
    public class Rigidbody : Component { public Vector3 velocity, angularVelocity; public bool isKinematic, useGravity = true; public float mass = 1f; }
    public struct Ray { public Vector3 origin, direction; public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; } }
    public struct RaycastHit { public Vector3 point, normal; public float distance; public Collider collider; public Transform transform => collider?.transform; }
    public struct LayerMask { public int value; public static implicit operator int(LayerMask m) => m.value; public static implicit operator LayerMask(int v) => new() { value = v }; public static int GetMask(params string[] names) => 0; public static int NameToLayer(string name) => -1; }
    public struct Plane
    {
        public Vector3 normal; public float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
        public bool Raycast(Ray ray, out float enter)
        {
            float a = Vector3.Dot(ray.direction, normal), n = -Vector3.Dot(ray.origin, normal) - distance;
            if (Mathf.Approximately(a, 0f)) { enter = 0f; return false; }
            enter = n / a; return enter > 0f;
        }
    }
    // No colliders are simulated: casts hit nothing.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1) { hitInfo = default; return false; }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1) { hitInfo = default; return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1) => false;
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1) => Array.Empty<RaycastHit>();
        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
    }

    public class Display
    {
        public static Display main { get; } = new();
        public static Display[] displays { get; } = { main };
        public int systemWidth => Screen.width;
        public int systemHeight => Screen.height;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
    }
    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string deviceName => Environment.MachineName;
        public static int processorCount => Environment.ProcessorCount;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> f = new();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Resources.FindObjectsOfTypeAll<AudioMixerGroup>().Where(g => g.audioMixer == this && g.name.Contains(subPath ?? "")).ToArray();
        public bool SetFloat(string name, float value) { f[name] = value; return true; }
        public bool GetFloat(string name, out float value) => f.TryGetValue(name, out value);
    }
    public class AudioMixerGroup : Object { public AudioMixer audioMixer; }
}
