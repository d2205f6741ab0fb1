// Stand-in for the engine's platform services: Time, Debug (to the console), Application,
// PlayerPrefs (kept in a file so a restart reads them back), QualitySettings and the inspector
// attributes, which the stand-in only carries.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public static class Time {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt) {
            deltaTime = dt;
            time += dt;
            frameCount++;
        }

        internal static void Reset() {
            deltaTime = 0;
            time = 0;
            frameCount = 0;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug {
        private static readonly object s_lock = new();

        private static void Write(LogType type, object message) {
            var text = message?.ToString() ?? "Null";
            lock (s_lock) {
                Console.WriteLine(type == LogType.Log ? text : $"{type}: {text}");
            }
            Application.RaiseLog(text, type);
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        /// <summary>
        /// The context object is dropped; in Unity it links the message to that object in the
        /// Editor.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message, Object context) => LogError(message);
    }

    public static class Application {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>
        /// Raised for every Debug message, from whichever thread logged it.
        /// </summary>
        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>
        /// The stack trace passed is always empty, where Unity passes the message's stack trace
        /// when stack traces are enabled for that log type.
        /// </summary>
        internal static void RaiseLog(string text, LogType type) => logMessageReceivedThreaded?.Invoke(text, "", type);

        /// <summary>
        /// The build's version, from the scripts' assembly.
        /// </summary>
        public static string version {
            // Unity takes this from the Player Settings; here it is the informational version of
            // Assembly-CSharp up to any '+', or 0.0.0 when that assembly or attribute is absent.
            get {
                var scripts = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
                var info = scripts?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                return info?.Split('+')[0] ?? "0.0.0";
            }
        }

        /// <summary>
        /// The output folder that holds Misc/ and Localization/.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>
        /// Where PlayerPrefs are kept: the setting UNITY_PERSISTENT_DATA_PATH, else a folder in the
        /// user's home.
        /// </summary>
        public static string persistentDataPath =>
            Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "cnc-twin");

        /// <summary>
        /// Always false, as in a built player, while Unity gives true inside the Editor.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => EngineHost.IsPlaying;

        /// <summary>
        /// Only logs the address; Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"OpenURL: {url}");
    }

    public static class PlayerPrefs {
        private static Dictionary<string, string> s_values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        private static Dictionary<string, string> Values {
            get {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath)) {
                        var tab = line.IndexOf('\t');
                        if (tab > 0) s_values[Uri.UnescapeDataString(line[..tab])] = Uri.UnescapeDataString(line[(tab + 1)..]);
                    }
                return s_values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetString(string key, string value) => Values[key] = value;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString();
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && int.TryParse(v, out var i) ? i : defaultValue;

        public static void Save() {
            if (s_values == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, s_values.Select(kv => $"{Uri.EscapeDataString(kv.Key)}\t{Uri.EscapeDataString(kv.Value)}"));
        }

        /// <summary>
        /// Forgets what is in memory, so the next read loads the file again, as after a restart.
        /// </summary>
        internal static void Reload() => s_values = null;
    }

    public static class QualitySettings {
        private static int s_level = 1;

        public static string[] names { get; } = { "Performance", "Balanced", "High Fidelity" };

        public static int GetQualityLevel() => s_level;

        /// <summary>
        /// applyExpensiveChanges is ignored here, while in Unity false defers the expensive
        /// changes.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) =>
            s_level = Math.Clamp(index, 0, names.Length - 1);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class, AllowMultiple = true)]
    public class SpaceAttribute : Attribute {
        public SpaceAttribute() { }
        public SpaceAttribute(float height) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute {
        public Type m_Type0, m_Type1, m_Type2;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
    }
}

namespace UnityEngine.Serialization {
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}
