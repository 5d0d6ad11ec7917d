// Stand-in for the game engine's runtime services (UnityEngine): Application, PlayerPrefs, Debug,
// Time, Input, Screen, Camera, LayerMask, QualitySettings, Animator, audio, canvases, assets
// (Resources, TextAsset, Sprite, Texture2D, Material, Shader) and WWW, doing the real work on this
// machine: files for prefs and assets, HttpClient for WWW.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Application
    {
        private static string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "interactive-book");

        /// <summary>The folder the game keeps its files in; the start and tests may set it. Created when missing.</summary>
        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(dataPath); return dataPath; }
            // Settable here, unlike Unity, where persistentDataPath is read-only.
            set { dataPath = value; }
        }

        /// <summary>
        /// A plain writable field here; Unity's Application.version is a read-only property taken
        /// from the player settings.
        /// </summary>
        public static string version = "1.0";

        public static int targetFrameRate = -1;

        /// <summary>Opening a link is shown on the screen as "open URL &lt;url&gt;".</summary>
        public static void OpenURL(string url) { Console.WriteLine("open URL " + url); }

        public static void Quit() { Engine.quitRequested = true; }
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, JsonElement> values = new Dictionary<string, JsonElement>();
        private static string loadedFrom;

        private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        private static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    values = File.Exists(loadedFrom)
                        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(loadedFrom))
                        : new Dictionary<string, JsonElement>();
                }
                return values;
            }
        }

        private static void Set(string key, object value) { Values[key] = JsonSerializer.SerializeToElement(value); }

        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value); }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number ? (int)e.GetDouble() : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number ? (float)e.GetDouble() : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            return Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : defaultValue;
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        public static void DeleteAll() { Values.Clear(); }

        public static void Save() { File.WriteAllText(FilePath, JsonSerializer.Serialize(Values)); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
    }

    public static class Time
    {
        /// <summary>
        /// Fixed at one sixtieth of a second, unlike Unity, which measures the time the last frame
        /// took.
        /// </summary>
        public const float deltaTime = 1f / 60f;
        public const float smoothDeltaTime = 1f / 60f;
        public const float fixedDeltaTime = 0.02f;
        public static float time { get; internal set; }
    }

    /// <summary>
    /// Only two keys exist here; Unity's KeyCode lists the whole keyboard and more.
    /// </summary>
    public enum KeyCode { None, Escape }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        /// <summary>True during the one frame after the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }

        /// <summary>
        /// Not part of Unity's Input; it marks a key as pressed so that GetKeyDown reports it.
        /// </summary>
        public static void PressKey(KeyCode key) { pressed.Add(key); }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed, writable fields here; in Unity these are read-only properties taken from the
        /// actual window.
        /// </summary>
        public static int width = 1600;
        public static int height = 1200;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;

        /// <summary>
        /// Picks the first enabled camera, unlike Unity, which also requires the MainCamera tag.
        /// </summary>
        public static Camera main { get { return Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled); } }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3(position.x / Screen.width, position.y / Screen.height, position.z);
        }
    }

    public static class LayerMask
    {
        private static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int NameToLayer(string layerName)
        {
            // Only Unity's built-in layer names are known here, so a user-defined layer name gives
            // -1.
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(builtIn, layerName);
        }
    }

    public static class QualitySettings
    {
        private static int level = 3;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = index; }
        public static int GetQualityLevel() { return level; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        /// <summary>The trigger set last.</summary>
        public string lastTrigger;

        public void SetBool(string name, bool value) { bools[name] = value; }
        public bool GetBool(string name) { return bools.TryGetValue(name, out bool v) && v; }
        /// <summary>
        /// Only remembers the name; no animation state machine runs, unlike Unity's Animator.
        /// </summary>
        public void SetTrigger(string name) { lastTrigger = name; }
    }

    public class AudioClip : Object { }

    public class AnimationClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        private bool playing;

        public bool isPlaying { get { return playing; } }
        /// <summary>
        /// Stays playing until Stop is called, unlike Unity, where a source that does not loop
        /// stops when its clip ends.
        /// </summary>
        public void Play() { playing = clip != null; }
        public void Stop() { playing = false; }
        // The clips are blank placeholders, so a one-shot ends as soon as it starts.
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) { }
    }

    public class Canvas : Behaviour { }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    // ### Assets ###

    public class TextAsset : Object
    {
        private readonly byte[] data;
        internal TextAsset(string name, byte[] data) { this.name = name; this.data = data; }
        public byte[] bytes { get { return data; } }
        public string text { get { return System.Text.Encoding.UTF8.GetString(data); } }
    }

    public class Texture2D : Object
    {
        public int width, height;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        /// <summary>Reads the width and height from a PNG or JPEG; false when the bytes are neither.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
                return true;
            }
            for (int i = 2; data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8 && i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) return false;
                byte marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xC2)
                {
                    height = (data[i + 5] << 8) | data[i + 6];
                    width = (data[i + 7] << 8) | data[i + 8];
                    return true;
                }
                i += 2 + ((data[i + 2] << 8) | data[i + 3]);
            }
            return false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture == null ? string.Empty : texture.name };
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader, unlike Unity, which returns null when no shader has that
        /// name.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue;
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; }

        public void SetFloat(string name, float value) { floats[name] = value; }
        public float GetFloat(string name) { return floats.TryGetValue(name, out float v) ? v : 0f; }
    }

    /// <summary>Loads assets from the Resources folder beside the program (src/Resources, copied at build).</summary>
    public static class Resources
    {
        private static readonly string root = Path.Combine(AppContext.BaseDirectory, "Resources");
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        private static string[] files;

        private static IEnumerable<string> Files()
        {
            if (files == null)
                files = Directory.Exists(root) ? Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
            return files;
        }

        private static string AssetPath(string file)
        {
            string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            return relative.Substring(0, relative.Length - Path.GetExtension(relative).Length);
        }

        private static bool Fits(Type type, string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (type == typeof(Sprite)) return ext == ".png" || ext == ".jpg" || ext == ".jpeg";
            if (type == typeof(AudioClip)) return ext == ".wav" || ext == ".ogg" || ext == ".mp3";
            return type == typeof(TextAsset) || type == typeof(Object);
        }

        private static Object Read(Type type, string file)
        {
            if (cache.TryGetValue(type.Name + ":" + file, out Object cached)) return cached;
            string name = Path.GetFileNameWithoutExtension(file);
            byte[] bytes = File.ReadAllBytes(file);
            Object asset;
            if (type == typeof(Sprite))
            {
                Texture2D texture = new Texture2D(2, 2) { name = name };
                texture.LoadImage(bytes);
                asset = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(texture.width / 2f, texture.height / 2f));
            }
            else if (type == typeof(AudioClip)) asset = new AudioClip { name = name };
            else asset = new TextAsset(name, bytes);
            cache[type.Name + ":" + file] = asset;
            return asset;
        }

        /// <summary>The asset at path (no extension, case ignored), or null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string file = Files().FirstOrDefault(f => Fits(typeof(T), f) && string.Equals(AssetPath(f), path, StringComparison.OrdinalIgnoreCase));
            return file == null ? null : (T)Read(typeof(T), file);
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = path.TrimEnd('/') + "/";
            return Files().Where(f => Fits(typeof(T), f) && AssetPath(f).StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                .Select(f => (T)Read(typeof(T), f)).ToArray();
        }

        /// <summary>
        /// Empty here and returns nothing, unlike Unity, which starts unloading and returns an
        /// AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }

    // ### Web ###

    internal static class Web
    {
        private static readonly Dictionary<TimeSpan, HttpClient> clients = new Dictionary<TimeSpan, HttpClient>();

        /// <summary>A client whose connections give up after connectTimeout; a whole request after ten seconds.</summary>
        internal static HttpClient Client(TimeSpan connectTimeout)
        {
            lock (clients)
            {
                if (!clients.TryGetValue(connectTimeout, out HttpClient client))
                {
                    client = new HttpClient(new SocketsHttpHandler { ConnectTimeout = connectTimeout }) { Timeout = TimeSpan.FromSeconds(10) };
                    clients[connectTimeout] = client;
                }
                return client;
            }
        }
    }

    /// <summary>A real HTTP GET; yield it in a coroutine to wait until it is done.</summary>
    public class WWW : IEnumerator, IDisposable
    {
        private bool done;
        public string error;
        public byte[] bytes = new byte[0];

        public WWW(string url)
        {
            Task task = Web.Client(TimeSpan.FromSeconds(10)).GetAsync(url).ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled) error = t.Exception == null ? "timed out" : t.Exception.GetBaseException().Message;
                else if (!t.Result.IsSuccessStatusCode) error = (int)t.Result.StatusCode + " " + t.Result.ReasonPhrase;
                else bytes = t.Result.Content.ReadAsByteArrayAsync().Result;
                done = true;
            });
            Engine.TrackRequest(task);
        }

        public int size { get { return bytes.Length; } }

        public object Current { get { return null; } }
        public bool MoveNext() { return !done; }
        public void Reset() { }
        public void Dispose() { }
    }
}
