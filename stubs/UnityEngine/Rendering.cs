// Stand-in for Unity's assets and graphics/audio components (UnityEngine): plain data, nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        [SerializeField] internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        [SerializeField] Color32[] px;
        public TextureFormat format;
        public bool isReadable = true;
        Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false) { w = width; h = height; format = textureFormat; px = new Color32[width * height]; }
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) { if (colors.Length != px.Length) throw new ArgumentException("Array size must match texture size"); Array.Copy(colors, px, px.Length); }
        public Color[] GetPixels() => px.Select(c => (Color)c).ToArray();
        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
        /// <summary>
        /// Coordinates outside the texture are always clamped here, whatever wrapMode says; in
        /// Unity, GetPixel clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => px[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color; }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Apply does nothing here except clear isReadable, and pixels are never uploaded anywhere;
        /// in Unity, Apply uploads the changed pixels to the GPU. GetPixels32 and the other read
        /// methods in this stub keep working after isReadable turns false, while Unity's throw for
        /// a texture that is not readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect, textureRect;
        public Vector2 pivot;
        public float pixelsPerUnit = 100;
        public Vector4 border;
        public SpriteMeshType meshType;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, textureRect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, meshType = meshType, border = border };
        }
    }

    public class Shader : Object
    {
        public string[] properties = new string[0];
        public int renderQueue = 2000;
        Shader() { }
        // stand-in constructor so hosts can make the game's shaders (real shaders come from assets)
        public Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }
        public static Shader Find(string name) =>
            All.OfType<Shader>().FirstOrDefault(s => s.name == name)
            ?? (name == "Standard" ? new Shader(name, "_Color", "_MainTex", "_EmissionColor", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite") : null);
    }

    public class Material : Object
    {
        [SerializeField] Dictionary<string, object> props = new Dictionary<string, object>();
        [SerializeField] List<string> keywords = new List<string>();
        public Shader shader;
        [SerializeField] int queue = -1;
        Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { name = source.name; shader = source.shader; queue = source.queue; CopyPropertiesFromMaterial(source); }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Any name that has been set on this material counts here, even when the shader does not
        /// list it; Unity's HasProperty only checks the shader's own properties.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name) || (shader != null && shader.properties.Contains(name));
        T Get<T>(string n, T def) => props.TryGetValue(n, out var v) && v is T t ? t : def;
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => Get(name, default(Color));
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material mat) { props = new Dictionary<string, object>(mat.props); keywords = new List<string>(mat.keywords); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> props = new Dictionary<string, object>();
        public bool isEmpty => props.Count == 0;
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out var v) && v is float f ? f : 0f;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        [SerializeField] List<int[]> subs = new List<int[]> { new int[0] };
        public Bounds bounds;
        public int subMeshCount => subs.Count;
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set => subs = new List<int[]> { value }; }
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        /// <summary>
        /// Missing submeshes are added here with empty triangle lists, so subMeshCount grows; Unity
        /// reports an error for a submesh index at or past subMeshCount. Neither this method nor
        /// the triangles setter updates bounds here; Unity recalculates bounds when triangles are
        /// assigned.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) { while (subs.Count <= submesh) subs.Add(new int[0]); subs[submesh] = triangles; }
        public void RecalculateBounds() { if (vertices.Length == 0) { bounds = default; return; } var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b; }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        [SerializeField] Material[] mats = new Material[0];
        bool instanced;
        MaterialPropertyBlock block;
        [SerializeField] Bounds? customBounds;
        public bool enabled = true;
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); instanced = false; } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] materials
        {
            get
            {
                if (!instanced) { mats = mats.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray(); instanced = true; }
                return (Material[])mats.Clone();
            }
            set { mats = (Material[])value.Clone(); instanced = true; }
        }
        public Material material { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        public bool HasPropertyBlock() => block != null && !block.isEmpty;
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.props = block == null ? new Dictionary<string, object>() : new Dictionary<string, object>(block.props);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties == null ? null : new MaterialPropertyBlock { props = new Dictionary<string, object>(properties.props) };
        internal virtual Mesh RenderMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds localBounds { get => customBounds ?? RenderMesh?.bounds ?? default; set => customBounds = value; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;
        internal override Mesh RenderMesh => sharedMesh;
    }

    public class Collider : Component { public bool enabled = true, isTrigger; }
    public class BoxCollider : Collider { public Vector3 center, size = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f, height = 2f; public int direction = 1; }
    public class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }
    public class Rigidbody : Component { public Vector3 velocity; public bool isKinematic, useGravity = true; }

    public sealed class AudioClip : Object
    {
        public int samples, frequency = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1, pitch = 1;
        public bool loop, playOnAwake = true;
        float until = -1;
        public bool isPlaying => loop ? until >= 0 : Time.time < until;
        void Start() { if (playOnAwake && clip != null) Play(); }
        /// <summary>
        /// Play also adds the clip name to EngineHost.SoundLog, which Unity does not have. Playing
        /// is modelled only by an end time taken from Time.time and clip.length.
        /// </summary>
        public void Play() { if (clip == null) return; until = Time.time + clip.length; EngineHost.SoundLog.Add(clip.name); }
        public void Stop() => until = -1;
        /// <summary>
        /// Pause is the same as Stop here, so no playback position is kept; Unity's Pause keeps the
        /// position so that UnPause can resume.
        /// </summary>
        public void Pause() => until = -1;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip == null) return; until = Math.Max(until, Time.time + clip.length); EngineHost.SoundLog.Add(clip.name); }
    }

    public sealed class Font : Object { public Font() { } public Font(string name) { this.name = name; } }

    public sealed class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();
        /// <summary>
        /// Only data that starts with a text header line gives a bundle here, and that bundle holds
        /// one GameObject named after the rest of the line; anything else gives null. Unity parses
        /// real bundle data.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            var text = Encoding.UTF8.GetString(binary, 0, Math.Min(binary.Length, 512));
            const string head = "UnityFS placeholder ";
            if (!text.StartsWith(head)) return null;
            var n = text.Substring(head.Length).Split('\r', '\n')[0].Trim();
            var b = new AssetBundle { name = n };
            b.assets.Add(EngineHost.MarkPrefab(new GameObject(n)));
            return b;
        }
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        Object LoadAsset(string name, Type type) =>
            assets.FirstOrDefault(a => type.IsInstanceOfType(a) && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().Where(a => a).ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in assets) DestroyImmediate(a);
            assets.Clear(); DestroyImmediate(this);
        }
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> builtins = new Dictionary<(Type, string), Object>();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
        /// <summary>
        /// An empty object of type T is made here and cached per type and path; Unity returns its
        /// real built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtins.TryGetValue((typeof(T), path), out var o) || !o)
                builtins[(typeof(T), path)] = o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = Path.GetFileNameWithoutExtension(path);
            return (T)o;
        }
    }

    // kept in Application.persistentDataPath/PlayerPrefs.txt, one "type<TAB>key<TAB>value" line each (url-escaped)
    public static class PlayerPrefs
    {
        static Dictionary<string, object> data;
        static string from;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
        static Dictionary<string, object> D
        {
            get
            {
                if (data != null && from == FilePath) return data;
                data = new Dictionary<string, object>(); from = FilePath;
                if (File.Exists(from))
                    foreach (var p in File.ReadAllLines(from).Select(l => l.Split('\t')).Where(p => p.Length == 3))
                    {
                        var v = Uri.UnescapeDataString(p[2]);
                        data[Uri.UnescapeDataString(p[1])] = p[0] == "i" ? int.Parse(v, CultureInfo.InvariantCulture) : p[0] == "f" ? float.Parse(v, CultureInfo.InvariantCulture) : (object)v;
                    }
                return data;
            }
        }
        public static void SetString(string key, string value) => D[key] = value ?? "";
        public static string GetString(string key, string defaultValue = "") => D.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => D[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => D.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetFloat(string key, float value) => D[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => D.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static bool HasKey(string key) => D.ContainsKey(key);
        public static void DeleteKey(string key) => D.Remove(key);
        public static void DeleteAll() => D.Clear();
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, D.Select(kv => (kv.Value is int ? "i\t" : kv.Value is float ? "f\t" : "s\t") + Uri.EscapeDataString(kv.Key) + "\t"
                + Uri.EscapeDataString(kv.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture))));
        }
    }

    public static class SystemInfo
    {
        static bool NoGraphics => EngineHost.Headless ?? Environment.GetCommandLineArgs().Contains("-nographics");
        /// <summary>
        /// Only Null or Direct3D11 is ever reported here, with Null when EngineHost.Headless is
        /// true or "-nographics" is on the command line; Unity reports the device that is actually
        /// in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => NoGraphics ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
    }
}
