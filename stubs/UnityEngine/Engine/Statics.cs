// Stand-in for Unity's engine API (not the real engine): Time, Debug, Application, Screen, QualitySettings, Random, SystemInfo, RenderSettings.
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Frame timing; time/deltaTime are scaled by timeScale, the unscaled ones are real.</summary>
    public static class Time
    {
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double timeD, unscaledTimeD;
        static float scale = 1f;

        public static float time => (float)timeD;
        public static double timeAsDouble => timeD;
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeD;
        public static float unscaledDeltaTime { get; internal set; }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; internal set; }
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        public static float timeScale
        {
            get => scale;
            set => scale = value < 0f ? 0f : value;
        }

        internal static void Advance(float realDelta)
        {
            if (realDelta < 0f) realDelta = 0f;
            frameCount++;
            unscaledDeltaTime = realDelta;
            unscaledTimeD += realDelta;
            deltaTime = Math.Min(realDelta, maximumDeltaTime) * scale;
            timeD += deltaTime;
        }

        internal static void ResetAll()
        {
            timeD = 0; unscaledTimeD = 0; deltaTime = 0f; unscaledDeltaTime = 0f; frameCount = 0; scale = 1f;
        }
    }

    /// <summary>Kind of a log message.</summary>
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    /// <summary>Logging: one line to standard output, and Application.logMessageReceived.</summary>
    public static class Debug
    {
        static readonly object gate = new object();

        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");

        static void Write(LogType type, object message, string stack)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type switch { LogType.Warning => "Warning: ", LogType.Error => "Error: ", LogType.Assert => "Assert: ", LogType.Exception => "Exception: ", _ => "" };
            // As Unity's console, an exception shows its stack under the message.
            lock (gate) Console.Out.WriteLine(prefix + text + (type == LogType.Exception && !string.IsNullOrEmpty(stack) ? Environment.NewLine + stack : ""));
            Application.RaiseLog(text, stack ?? "", type);
        }
    }

    /// <summary>Application-wide state: paths, version, quitting, log events.</summary>
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static LogCallback logHandlers;
        static string dataFolder;

        public static event LogCallback logMessageReceived { add => logHandlers += value; remove => logHandlers -= value; }

        public static bool isEditor => false;
        public static string version => "1.0";

        /// <summary>The QUAVIVEX_DATA folder (default $HOME/.local/share/QuaviVex), created on demand.</summary>
        public static string persistentDataPath
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("QUAVIVEX_DATA");
                string path = !string.IsNullOrEmpty(env) ? env
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "QuaviVex");
                path = Path.GetFullPath(path);
                if (dataFolder != path) { Directory.CreateDirectory(path); dataFolder = path; }
                return path;
            }
        }

        /// <summary>Asks the loop to end (EngineLoop.QuitRequested).</summary>
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            EngineLoop.ExitCode = exitCode;
            EngineLoop.QuitRequested = true;
        }

        internal static void RaiseLog(string text, string stack, LogType type)
        {
            LogCallback h = logHandlers;
            if (h != null)
            {
                // logMessageReceived runs on the main thread only; messages from other threads are posted to it
                if (EngineLoop.Context != null && Environment.CurrentManagedThreadId != EngineLoop.MainThreadId)
                    EngineLoop.Context.Post(_ => { try { h(text, stack, type); } catch { } }, null);
                else { try { h(text, stack, type); } catch { } }
            }
        }
    }

    /// <summary>Fullscreen mode of the window.</summary>
    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }

    /// <summary>A screen resolution.</summary>
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => $"{width} x {height}";
    }

    /// <summary>The window/screen; keeps the values set (default 1920x1080, full-screen window).
    /// As Unity's player does, SetResolution keeps size and mode in PlayerPrefs and the next start comes back to them.</summary>
    public static class Screen
    {
        static int w = 1920, h = 1080;
        static FullScreenMode mode = FullScreenMode.FullScreenWindow;
        const string WidthKey = "Screenmanager Resolution Width", HeightKey = "Screenmanager Resolution Height", ModeKey = "Screenmanager Fullscreen mode";
        static bool loaded;

        static void Load()
        {
            if (loaded) return;
            loaded = true;
            w = PlayerPrefs.GetInt(WidthKey, w); h = PlayerPrefs.GetInt(HeightKey, h); mode = (FullScreenMode)PlayerPrefs.GetInt(ModeKey, (int)mode);
        }

        public static int width { get { Load(); return w; } }
        public static int height { get { Load(); return h; } }
        public static FullScreenMode fullScreenMode { get { Load(); return mode; } set { Load(); mode = value; PlayerPrefs.SetInt(ModeKey, (int)value); } }
        /// <summary>The monitor's mode: the window's size when full screen, the desktop (1920x1080) when windowed.</summary>
        public static Resolution currentResolution => fullScreenMode == FullScreenMode.Windowed ? Res(1920, 1080) : new Resolution { width = w, height = h };
        public static Resolution[] resolutions => new[]
        {
            Res(1280, 720), Res(1366, 768), Res(1600, 900), Res(1920, 1080), Res(2560, 1440), Res(3840, 2160)
        };

        static Resolution Res(int rw, int rh) => new Resolution { width = rw, height = rh };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            loaded = true;
            w = width; h = height; mode = fullscreenMode;
            PlayerPrefs.SetInt(WidthKey, w); PlayerPrefs.SetInt(HeightKey, h); PlayerPrefs.SetInt(ModeKey, (int)mode);
        }

        internal static void ResetAll() { w = 1920; h = 1080; mode = FullScreenMode.FullScreenWindow; loaded = false; }
    }

    /// <summary>Quality levels; keeps the level set. The names are the project's levels, which SettingsScreen picks by name.</summary>
    public static class QualitySettings
    {
        static int level = 2;

        public static string[] names => new[] { "Mobile", "Medium", "PC" };
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Mathf.Clamp(index, 0, names.Length - 1);

        internal static void ResetAll() { level = 2; }
    }

    /// <summary>Random numbers (one shared generator).</summary>
    public static class Random
    {
        static System.Random rng = new System.Random();
        static readonly object gate = new object();

        static double Next() { lock (gate) return rng.NextDouble(); }

        /// <summary>Float in [0, 1] inclusive.</summary>
        public static float value => (float)Math.Min(1.0, Next() * (1.0 + 1e-7));

        /// <summary>Float in [min, max] inclusive.</summary>
        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>Int in [min, max) (max exclusive); min when max &lt;= min.</summary>
        public static int Range(int min, int max)
        {
            if (max <= min) return min;
            lock (gate) return rng.Next(min, max);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                return onUnitSphere * (float)Math.Pow(Next(), 1.0 / 3.0);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                double z = Next() * 2 - 1, a = Next() * 2 * Math.PI, r = Math.Sqrt(1 - z * z);
                return new Vector3((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)), (float)z);
            }
        }

        public static Quaternion rotation => rotationUniform;

        public static Quaternion rotationUniform
        {
            get
            {
                double u1 = Next(), u2 = Next() * 2 * Math.PI, u3 = Next() * 2 * Math.PI;
                double a = Math.Sqrt(1 - u1), b = Math.Sqrt(u1);
                return new Quaternion((float)(a * Math.Sin(u2)), (float)(a * Math.Cos(u2)), (float)(b * Math.Sin(u3)), (float)(b * Math.Cos(u3)));
            }
        }
    }

    /// <summary>Facts about the machine.</summary>
    public static class SystemInfo
    {
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static string graphicsDeviceName => "Stand-in (no rendering)";
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    /// <summary>Scene lighting settings; values are kept.</summary>
    public static class RenderSettings
    {
        public static float ambientIntensity { get; set; } = 1f;

        internal static void ResetAll() { ambientIntensity = 1f; }
    }

    /// <summary>Clipboard access (kept in memory).</summary>
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>Text anchor positions.</summary>
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
}
