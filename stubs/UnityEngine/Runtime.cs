// Stand-in for the Unity engine: Time, Debug (to standard output), Application, PlayerPrefs (kept in
// a file under the user's folder), Screen, Input (no input unless the host gives some), Resources
// (blank placeholders for art), Caching, QualitySettings and the script attributes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// The clock starts when Time is first used, so realtimeSinceStartup counts from then,
        /// unlike Unity, which counts from application start.
        /// </summary>
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static float levelLoadTime;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Stored only: Advance ignores it, whereas Unity, when it is above zero, advances time by
        /// 1/captureFramerate each frame whatever the real frame time.
        /// </summary>
        public static int captureFramerate { get; set; }

        public static float realtimeSinceStartup
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }

        public static float timeSinceLevelLoad
        {
            get { return time - levelLoadTime; }
        }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void LevelLoaded()
        {
            levelLoadTime = time;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static readonly object gate = new object();

        public static bool isDebugBuild
        {
            // Always true here; Unity gives false in a release player build.
            get { return true; }
        }

        public static void Log(object message) { Write(LogType.Log, message); }
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        }

        static void Write(LogType type, object message, string stackTrace = null)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (gate)
            {
                string prefix = type == LogType.Log ? "" : type + ": ";
                Console.Out.WriteLine(prefix + text);
                if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace))
                {
                    Console.Out.WriteLine(stackTrace);
                }
                Console.Out.Flush();
            }
            // Only exceptions pass a stack trace to the log event; Unity by default also gives one
            // for script Log, Warning and Error messages.
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        public static bool isPlaying
        {
            get { return true; }
        }

        public static RuntimePlatform platform
        {
            // Fixed at LinuxPlayer whatever the host; Unity reports the platform it runs on.
            get { return RuntimePlatform.LinuxPlayer; }
        }

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>The folder the game keeps its files in: $UNITY_PERSISTENT_DATA_PATH, else a folder under the user's.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "cardgame");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>The addresses OpenURL was asked to open, oldest first (nothing is opened).</summary>
        public static readonly List<string> OpenedURLs = new List<string>();

        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
            OpenedURLs.Add(url);
        }

        /// <summary>Sends OnApplicationQuit to every behaviour and tells the host to stop stepping.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Object.FindObjectsOfType<MonoBehaviour>())
            {
                Messages.Call(mb, "OnApplicationQuit");
            }
            // Unlike Unity, which writes PlayerPrefs to disk on quit, nothing here calls
            // PlayerPrefs.Save.
            PlayerLoop.QuitRequested = true;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;

        static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); }
        }

        static Dictionary<string, object> Values
        {
            get
            {
                if (values == null)
                {
                    values = File.Exists(FilePath)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();
                }
                return values;
            }
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue) { return Values.TryGetValue(key, out object v) && !(v is string) ? Convert.ToInt32(v) : defaultValue; }
        public static string GetString(string key, string defaultValue) { return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue; }
        public static float GetFloat(string key) { return Values.TryGetValue(key, out object v) && !(v is string) ? Convert.ToSingle(v) : 0f; }

        public static void SetInt(string key, int value) { Values[key] = value; }
        public static void SetFloat(string key, float value) { Values[key] = value; }
        public static void SetString(string key, string value) { Values[key] = value; }

        public static void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values));
        }

        /// <summary>Forgets what was read, so the file is read again (a new run).</summary>
        internal static void Reload()
        {
            values = null;
        }
    }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, with a fixed 1080 by 1920 default; in Unity both are read-only and give the
        /// actual screen or window size.
        /// </summary>
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
    }

    /// <summary>Input as the host gives it: keys pressed this frame, held mouse buttons and touches.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>();
        internal static readonly HashSet<int> mouseButtons = new HashSet<int>();
        internal static readonly List<Touch> touches = new List<Touch>();

        public static Vector3 mousePosition { get; set; }

        public static int touchCount
        {
            get { return touches.Count; }
        }

        public static Touch GetTouch(int index) { return touches[index]; }
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return keysUp.Contains(key); }
        public static bool GetMouseButton(int button) { return mouseButtons.Contains(button); }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        public float progress { get; internal set; }

        internal void Complete()
        {
            progress = 1f;
            isDone = true;
        }
    }

    /// <summary>The Resources folder: what the host put in it, else a blank placeholder of the asked art type.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static void Add(string path, Object asset)
        {
            assets[path] = asset;
        }

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        static Object Load(string path, Type type)
        {
            if (assets.TryGetValue(path, out Object found) && type.IsInstanceOfType(found))
            {
                return found;
            }
            // Unity returns null for a path with no asset; here a missing texture, sprite,
            // material or audio clip becomes a blank placeholder, named after the path's last part
            // and kept for later loads.
            if (typeof(Texture).IsAssignableFrom(type) || type == typeof(Sprite) || type == typeof(Material) || type == typeof(AudioClip))
            {
                Object placeholder = (Object)Activator.CreateInstance(type, true);
                placeholder.name = Path.GetFileName(path);
                assets[path] = placeholder;
                return placeholder;
            }
            return null;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Unloads nothing and is done at once; Unity's operation frees unused assets and
            // finishes later.
            AsyncOperation op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }

    public static class Caching
    {
        public static int expirationDelay { get; set; }

        /// <summary>
        /// Empties the bundle cache: the folder AssetBundles/ under the persistent data path, where
        /// downloaded bundles are kept. True when it is empty afterwards.
        /// </summary>
        public static bool ClearCache()
        {
            string folder = System.IO.Path.Combine(Application.persistentDataPath, "AssetBundles");
            if (System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.Delete(folder, true);
            }
            return !System.IO.Directory.Exists(folder);
        }
    }

    public static class QualitySettings
    {
        static int level = 2;

        public static int GetQualityLevel()
        {
            return level;
        }

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            // Only remembers the index: applyExpensiveChanges is ignored and no settings change,
            // while Unity switches to that quality level's settings.
            level = index;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }

        public AddComponentMenu(string menuName, int order)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();

        void OnAfterDeserialize();
    }
}
