// Stands in for Unity: time, application, logging, player prefs, screen, system info, resources, JSON and asset bundles. Not the engine; only what Torlavex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's runtime services for a desktop build that draws nothing: a frame clock,
    /// application paths and events, console logging, player prefs kept in a JSON file, a
    /// fixed-size screen, system info, Resources read from the Assets folder on disk, asset bundles
    /// listed as text, and JSON through reflection over serialized fields.
    /// </summary>
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum BatteryStatus { Unknown, Charging, Discharging, NotCharging, Full }
    [Flags] public enum HDRDisplaySupportFlags { None = 0, Supported = 1, RuntimeSwitchable = 2, AutomaticTonemapping = 4 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress, NintendoNetworkAccount, Social, Search, DecimalPad, OneTimeCode }
    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static class SleepTimeout { public const int NeverSleep = -1; public const int SystemSetting = -2; }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastReal, unscaled, scaled, fixedClock, levelLoad;
        static float delta, unscaledDelta, smoothDelta;
        internal static bool inFixedStep;
        internal static double lastFrameMs;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate
        {
            get => captureDeltaTime > 0f ? (int)Math.Round(1f / captureDeltaTime) : 0;
            set => captureDeltaTime = value > 0 ? 1f / value : 0f;
        }
        public static float time => inFixedStep ? (float)fixedClock : (float)scaled;
        public static double timeAsDouble => inFixedStep ? fixedClock : scaled;
        public static float unscaledTime => (float)unscaled;
        public static double unscaledTimeAsDouble => unscaled;
        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float smoothDeltaTime => smoothDelta;
        public static float fixedTime => (float)fixedClock;
        public static float timeSinceLevelLoad => (float)(scaled - levelLoad);

        internal static void Begin()
        {
            frameCount = 0;
            lastReal = unscaled = realtimeSinceStartupAsDouble;
            scaled = fixedClock = levelLoad = 0;
            delta = unscaledDelta = smoothDelta = 0f;
            timeScale = 1f; captureDeltaTime = 0f; inFixedStep = false;
        }

        internal static void SceneLoaded() => levelLoad = scaled;

        internal static void NextFrame()
        {
            frameCount++;
            var now = realtimeSinceStartupAsDouble;
            unscaledDelta = captureDeltaTime > 0f ? captureDeltaTime : (float)(now - lastReal);
            lastReal = now;
            unscaled += unscaledDelta;
            delta = Math.Min(unscaledDelta, maximumDeltaTime) * timeScale;
            scaled += delta;
            smoothDelta = frameCount == 1 ? delta : smoothDelta + (delta - smoothDelta) * 0.2f;
        }

        internal static int FixedSteps()
        {
            var steps = 0;
            while (fixedClock + fixedDeltaTime <= scaled && fixedDeltaTime > 0f) { fixedClock += fixedDeltaTime; steps++; }
            return steps;
        }
    }

    public static class Application
    {
        static string data, persistent, cache;
        static readonly string[] arguments = Environment.GetCommandLineArgs();

        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event Action lowMemory;
        public static event Action<string> deepLinkActivated;
        public static event Action onBeforeRender;
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>
        /// Found from TORLAVEX_ASSETS, else from the nearest parent folder holding both Assets and
        /// Game. Unity's player instead gives its own data folder, which sits next to the
        /// executable.
        /// </summary>
        public static string dataPath => data ??= FindAssets();
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string persistentDataPath { get { MakePersistentFolder(); return persistent; } }
        public static string temporaryCachePath { get { MakeRunFolder(); return cache; } }
        public static string consoleLogPath => "";
        public static string absoluteURL => "";
        public static string installerName => "";
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => false;
        public static bool isBatchMode => arguments.Any(a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string productName => "Torlavex";
        public static string companyName => "Torlavex";
        public static string identifier => "com.Torlavex.Torlavex";
        /// <summary>
        /// Taken from the entry assembly's version, or 0.0.0 when there is none. Unity takes it
        /// from the product's player settings.
        /// </summary>
        public static string version => (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0)).ToString(3);
        public static string unityVersion => "6000.0.0f1";
        public static string buildGUID => (Assembly.GetEntryAssembly() ?? typeof(Application).Assembly).ManifestModule.ModuleVersionId.ToString("N");
        public static NetworkReachability internetReachability =>
            System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => EngineLoop.AskQuit(exitCode);
        /// <summary>
        /// Only logs the URL in this stub, while Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"Application.OpenURL: {url}");

        internal static bool AllowQuit()
        {
            if (wantsToQuit == null) return true;
            foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                try { if (!ask()) return false; } catch (Exception e) { Debug.LogException(e); }
            return true;
        }
        internal static void RaiseQuitting() { try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseFocus(bool focused) { try { focusChanged?.Invoke(focused); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseLowMemory() { try { lowMemory?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseDeepLink(string url) { try { deepLinkActivated?.Invoke(url); } catch (Exception e) { Debug.LogException(e); } }
        internal static void BeforeRender() { try { onBeforeRender?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseLog(string message, string trace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(message, trace, type);
            logMessageReceived?.Invoke(message, trace, type);
        }

        static string FindAssets()
        {
            var given = Environment.GetEnvironmentVariable("TORLAVEX_ASSETS");
            if (!string.IsNullOrEmpty(given)) return Path.GetFullPath(given);
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "Assets")) && Directory.Exists(Path.Combine(dir.FullName, "Game")))
                    return Path.Combine(dir.FullName, "Assets");
            return Path.Combine(AppContext.BaseDirectory, "Assets");
        }

        // One folder per user and product, where Unity's Linux player keeps it: $XDG_CONFIG_HOME/unity3d (else
        // ~/.config/unity3d), then the company and product names. It outlives the run, as the game expects.
        static void MakePersistentFolder()
        {
            if (persistent != null) return;
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            var folder = Path.Combine(config, "unity3d", companyName, productName);
            Directory.CreateDirectory(folder);
            persistent = folder;
        }

        static void MakeRunFolder()
        {
            if (cache != null) return;
            var run = Path.Combine(Path.GetTempPath(), $"torlavex-{Process.GetCurrentProcess().Id}-{Guid.NewGuid():N}".Substring(0, 30));
            cache = Path.Combine(run, "cache");
            Directory.CreateDirectory(cache);
        }
    }

    public static class Debug
    {
        static readonly object gate = new object();
        /// <summary>
        /// Fixed to false in this stub, while Unity reports true in a development build.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, exception?.StackTrace);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }

        static void Write(LogType type, object message, string trace)
        {
            var text = message is Exception e ? $"{e.GetType().FullName}: {e.Message}" : message?.ToString() ?? "Null";
            lock (gate)
            {
                if (type == LogType.Log || type == LogType.Warning) Console.Out.WriteLine(type == LogType.Warning ? "Warning: " + text : text);
                else Console.Error.WriteLine(message is Exception ex ? ex.ToString() : type + ": " + text);
            }
            try { Application.RaiseLog(text, trace ?? "", type); }
            catch (Exception failure) { lock (gate) Console.Error.WriteLine("A log handler failed: " + failure); }
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (System.IO.File.Exists(File) && Json.Parse(System.IO.File.ReadAllText(File)) is Dictionary<string, object> saved)
                    foreach (var pair in saved)
                        if (pair.Value is List<object> typed && typed.Count == 2)
                            values[pair.Key] = (string)typed[0] == "int" ? Convert.ToInt32(typed[1]) : (string)typed[0] == "float" ? (object)Convert.ToSingle(typed[1]) : typed[1] as string;
                return values;
            }
        }

        public static void SetInt(string key, int value) { lock (Values) values[key] = value; }
        public static void SetFloat(string key, float value) { lock (Values) values[key] = value; }
        public static void SetString(string key, string value) { lock (Values) values[key] = value ?? ""; }
        public static int GetInt(string key, int defaultValue = 0) { lock (Values) return values.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { lock (Values) return values.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { lock (Values) return values.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
        public static bool HasKey(string key) { lock (Values) return values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (Values) values.Remove(key); }
        public static void DeleteAll() { lock (Values) values.Clear(); }
        public static void Save()
        {
            lock (Values)
            {
                var saved = values.ToDictionary(p => p.Key, p => (object)new List<object> { p.Value is int ? "int" : p.Value is float ? "float" : "string", p.Value });
                System.IO.File.WriteAllText(File, Json.Write(saved, false));
            }
        }
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
        public override string ToString() => value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio}Hz";
    }

    public struct DisplayInfo
    {
        public ulong handle;
        public int width, height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;
    }

    public enum CursorMode { Auto, ForceSoftware }

    // The hardware pointer's look: the stand-in draws no pointer.
    public static class Cursor
    {
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public static class Screen
    {
        const int DesktopWidth = 1920, DesktopHeight = 1080;
        static int w = DesktopWidth, h = DesktopHeight;

        public static int width => w;
        public static int height => h;
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0, 0, w, h);
        /// <summary>
        /// Always reports 1920 x 1080 at 60 Hz, whatever display is attached. Unity reports the
        /// monitor's actual mode.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = DesktopWidth, height = DesktopHeight, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static float brightness { get; set; } = 1f;
        public static Vector2Int mainWindowPosition { get; private set; }
        public static DisplayInfo mainWindowDisplayInfo => new DisplayInfo
        {
            width = DesktopWidth, height = DesktopHeight, name = "Display 1",
            refreshRate = currentResolution.refreshRateRatio, workArea = new RectInt(0, 0, DesktopWidth, DesktopHeight)
        };

        /// <summary>
        /// Applies the new size at once, so width and height change before this returns. Unity
        /// switches the resolution only when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { w = width; h = height; fullScreenMode = fullscreenMode; }
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);

        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
        {
            mainWindowPosition = position;
            var move = new AsyncOperation();
            var frame = Time.frameCount;
            EngineLoop.When(() => Time.frameCount > frame, move.Finish);
            return move;
        }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public static Display[] displays { get; } = { main };
        public int systemWidth => 1920;
        public int systemHeight => 1080;
        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
        public bool active => true;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType =>
            Application.platform == RuntimePlatform.WindowsPlayer ? Rendering.GraphicsDeviceType.Direct3D11
            : Application.platform == RuntimePlatform.OSXPlayer ? Rendering.GraphicsDeviceType.Metal : Rendering.GraphicsDeviceType.Vulkan;
        /// <summary>
        /// The device name, vendor and memory size are fixed in this stub, while Unity reports the
        /// real graphics device.
        /// </summary>
        public static string graphicsDeviceName => "Stand-in GPU (no rendering)";
        public static string graphicsDeviceVendor => "Torlavex stand-in";
        public static string graphicsDeviceVersion => graphicsDeviceType + " (stand-in)";
        public static int graphicsMemorySize => 4096;
        public static int systemMemorySize => memory.Value;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => processor.Value;
        public static string deviceModel => "Desktop PC";
        public static string deviceName => Environment.MachineName;
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static bool supportsComputeShaders => true;
        public static bool supportsAsyncGPUReadback => true;
        public static bool supportsIndirectArgumentsBuffer => true;
        public static bool usesReversedZBuffer => graphicsDeviceType != Rendering.GraphicsDeviceType.OpenGLCore;
        public static bool graphicsUVStartsAtTop => graphicsDeviceType != Rendering.GraphicsDeviceType.OpenGLCore;
        public static int maxComputeBufferInputsVertex => 31;
        public static Rendering.CopyTextureSupport copyTextureSupport => (Rendering.CopyTextureSupport)31;
        public static float batteryLevel => -1f;
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
        public static HDRDisplaySupportFlags hdrDisplaySupportFlags => HDRDisplaySupportFlags.None;
        /// <summary>
        /// Answers true for every format in this stub. Unity asks the graphics device, which may
        /// not support the format.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;

        static readonly Lazy<int> memory = new Lazy<int>(() =>
        {
            try
            {
                var line = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:"));
                if (line != null) return (int)(long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
            }
            catch (Exception) { }
            return 16384;
        });
        static readonly Lazy<string> processor = new Lazy<string>(() =>
        {
            try
            {
                var line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"));
                if (line != null) return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch (Exception) { }
            return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? RuntimeInformation.ProcessArchitecture.ToString();
        });
    }

    public struct FrameTiming
    {
        public ulong frameStartTimestamp, firstSubmitTimestamp, cpuTimePresentCalled, cpuTimeFrameComplete;
        public double cpuFrameTime, cpuMainThreadFrameTime, cpuMainThreadPresentWaitTime, cpuRenderThreadFrameTime, gpuFrameTime;
        public float heightScale, widthScale;
        public uint syncInterval;
    }

    public static class FrameTimingManager
    {
        /// <summary>
        /// Has an empty body, so nothing is captured. Unity records the timings of recent frames
        /// here.
        /// </summary>
        public static void CaptureFrameTimings() { }
        public static bool IsFeatureEnabled() => true;
        /// <summary>
        /// Gives at most one timing, whatever numFrames asks for. It holds the last frame's CPU
        /// time and a zero GPU time. Unity fills up to numFrames entries from what it has captured.
        /// </summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (numFrames == 0 || timings == null || timings.Length == 0 || Time.frameCount < 2) return 0;
            timings[0] = new FrameTiming { cpuFrameTime = Time.lastFrameMs, cpuMainThreadFrameTime = Time.lastFrameMs, widthScale = 1f, heightScale = 1f, syncInterval = 1 };
            return 1;
        }
    }

    public sealed class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public static bool isSupported => false;
        public static bool visible => false;
        public static Rect area => default;
        public bool active { get; set; }
        public Status status => Status.Done;
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
        public byte[] bytes => data;
        public long dataSize => data.Length;
        public override string ToString() => text;
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
        static readonly string[] textExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md", ".fnt", ".tsv" };
        static readonly string[] imageExtensions = { ".png", ".jpg", ".jpeg" };
        static readonly string[] audioExtensions = { ".wav", ".ogg", ".mp3", ".aif", ".aiff" };

        static Dictionary<string, string> guids;

        internal static void ClearCache() { lock (cache) { cache.Clear(); guids = null; } GLTFast.GltfModel.Forget(); }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            var key = (path, systemTypeInstance);
            lock (cache) if (cache.TryGetValue(key, out var known) && Object.Alive(known)) return known;
            var dir = Path.Combine(Application.dataPath, "Resources", Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            var stem = Path.GetFileName(path);
            foreach (var file in Directory.GetFiles(dir, stem + ".*").Where(f => !f.EndsWith(".meta")).OrderBy(f => f))
            {
                if (Path.GetFileNameWithoutExtension(file) != stem) continue;
                if (Keep(key, file, systemTypeInstance) is Object asset) return asset;
            }
            return null;
        }

        // The file read as the type wants it, named like the file (a shader and a glTF's objects keep their own
        // names) and kept under the key; null when the file gives no such asset.
        static Object Keep((string, Type) key, string file, Type type)
        {
            var asset = Read(file, type);
            if (asset == null) return null;
            if (!(asset is Shader) && !GLTFast.GltfModel.Is(file)) asset.name = Path.GetFileNameWithoutExtension(file);
            lock (cache) cache[key] = asset;
            return asset;
        }

        static Object Read(string file, Type wanted)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (GLTFast.GltfModel.Is(file)) return GLTFast.GltfModel.Of(file)?.Get(wanted, 0);
            if (ext == ".shader" && wanted.IsAssignableFrom(typeof(Shader)))
            {
                // A shader file as the shader its 'Shader "Name"' line names.
                var line = File.ReadLines(file).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Shader \""));
                var shader = Shader.Find(line != null ? line.Split('"')[1] : Path.GetFileNameWithoutExtension(file));
                // Its Properties' number defaults (Float, Int, Range), which a new material of it starts with.
                foreach (Match m in Regex.Matches(File.ReadAllText(file),
                    @"(_\w+)\s*\(\s*""[^""]*""\s*,\s*(?:Float|Int|Range\([^)]*\))\s*\)\s*=\s*(-?[\d.]+)"))
                    shader.defaults.Set(Shader.PropertyToID(m.Groups[1].Value), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
                return shader;
            }
            if (textExtensions.Contains(ext) && wanted.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(File.ReadAllBytes(file));
            if (ext == ".uss" || ext == ".tss")
            {
                if (!wanted.Name.EndsWith("StyleSheet") || !typeof(ScriptableObject).IsAssignableFrom(wanted)) return null;
                var sheet = ScriptableObject.CreateInstance(wanted);
                wanted.GetProperty("text")?.SetValue(sheet, File.ReadAllText(file));
                return sheet;
            }
            if (ext == ".mat" && wanted.IsAssignableFrom(typeof(Material)))
            {
                // A material file as a blank material of the shader its "shader:" line names.
                var line = File.ReadLines(file).FirstOrDefault(l => l.TrimStart().StartsWith("shader:"));
                return new Material(Shader.Find(line?.Substring(line.IndexOf(':') + 1).Trim()));
            }
            if (audioExtensions.Contains(ext) && wanted.IsAssignableFrom(typeof(AudioClip))) return AudioClip.FromFile(file);
            if (imageExtensions.Contains(ext))
            {
                var texture = typeof(Object).Assembly.GetType("UnityEngine.Texture2D");
                if (texture == null || !wanted.IsAssignableFrom(texture)) return null;
                var (width, height) = ImageSize(File.ReadAllBytes(file));
                return (Object)Activator.CreateInstance(wanted.IsAbstract || wanted == typeof(Object) ? texture : wanted, width, height);
            }
            if (wanted == typeof(Object) || wanted.IsAbstract || typeof(GameObject).IsAssignableFrom(wanted) || typeof(Component).IsAssignableFrom(wanted)) return null;
            if (typeof(ScriptableObject).IsAssignableFrom(wanted))
            {
                var asset = ScriptableObject.CreateInstance(wanted);
                if (ext == ".asset") Json.Fill(asset, AssetFields(file));
                return asset;
            }
            if (wanted.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
            return (Object)Activator.CreateInstance(wanted, true);
        }

        // The serialized fields of an .asset file as Unity writes its YAML: "name: value" lines under the object,
        // nested by indent, a list as "- item" lines after "name:" (a struct per item as "- field: value" and its
        // fields below), a reference as {fileID: F, guid: G, type: 3} (its fields; ResolveReference finds the asset).
        static Dictionary<string, object> AssetFields(string file)
        {
            var lines = File.ReadLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith("%") && !l.StartsWith("---"))
                .Select(l => (indent: l.Length - l.TrimStart(' ').Length, text: l.Trim())).ToList();
            var i = 0;
            return lines.Count > 0 && Yaml(lines, ref i, lines[0].indent) is Dictionary<string, object> top
                && top.Values.FirstOrDefault() is Dictionary<string, object> fields ? fields : new Dictionary<string, object>();
        }

        static bool Item(string text) => text == "-" || text.StartsWith("- ");
        static int Key(string text) => text.Length == 0 || "{['\"".IndexOf(text[0]) >= 0 ? -1 : text.EndsWith(":") ? text.Length - 1 : text.IndexOf(": ", StringComparison.Ordinal);

        static object Yaml(List<(int indent, string text)> lines, ref int i, int indent)
        {
            if (Item(lines[i].text))
            {
                var list = new List<object>();
                while (i < lines.Count && lines[i].indent == indent && Item(lines[i].text))
                {
                    var item = lines[i].text.Substring(1).TrimStart();
                    if (Key(item) < 0) { list.Add(Scalar(item)); i++; continue; }
                    lines[i] = (indent + lines[i].text.Length - item.Length, item);
                    list.Add(Yaml(lines, ref i, lines[i].indent));
                }
                return list;
            }
            var map = new Dictionary<string, object>();
            while (i < lines.Count && lines[i].indent >= indent && !(lines[i].indent == indent && Item(lines[i].text)))
            {
                var (at, text) = lines[i++];
                var colon = Key(text);
                if (at > indent || colon < 0) continue;
                var rest = text.Substring(colon + 1).Trim();
                while (rest.Length > 0 && (rest[0] == '\'' || rest[0] == '"') && (rest.Length < 2 || rest[rest.Length - 1] != rest[0]) && i < lines.Count && lines[i].indent > indent)
                    rest += " " + lines[i++].text;
                map[text.Substring(0, colon)] = rest.Length > 0 ? Scalar(rest)
                    : i < lines.Count && (lines[i].indent > indent || lines[i].indent == indent && Item(lines[i].text)) ? Yaml(lines, ref i, lines[i].indent) : "";
            }
            return map;
        }

        static object Scalar(string s)
        {
            if (s.StartsWith("{") && s.EndsWith("}"))
                return s.Substring(1, s.Length - 2).Split(',').Select(p => p.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => (object)p[1].Trim());
            if (s == "[]") return new List<object>();
            if (s.Length > 1 && s[0] == '\'' && s.EndsWith("'")) return s.Substring(1, s.Length - 2).Replace("''", "'");
            if (s.Length > 1 && s[0] == '"' && s.EndsWith("\"")) return Json.Parse(s);
            return s;
        }

        // A reference in an .asset file: the asset under Assets/ whose .meta holds its guid, as the type the field
        // wants (of a glTF file, the prefab or its fileID-th object of that type); {fileID: 0} and unknown guids give null.
        internal static Object ResolveReference(Dictionary<string, object> reference, Type type)
        {
            if (!(reference.TryGetValue("guid", out var g) && g is string guid)) return null;
            Dictionary<string, string> files;
            lock (cache)
                files = guids ??= !Directory.Exists(Application.dataPath) ? new Dictionary<string, string>()
                    : Directory.EnumerateFiles(Application.dataPath, "*.meta", SearchOption.AllDirectories)
                        .Select(meta => (file: meta.Substring(0, meta.Length - 5), line: File.ReadLines(meta).FirstOrDefault(l => l.StartsWith("guid:"))))
                        .Where(p => p.line != null).GroupBy(p => p.line.Substring(5).Trim()).ToDictionary(p => p.Key, p => p.First().file);
            if (!files.TryGetValue(guid, out var file) || !File.Exists(file)) return null;
            long.TryParse(reference.TryGetValue("fileID", out var id) ? id as string : null, out var index);
            if (GLTFast.GltfModel.Is(file)) return GLTFast.GltfModel.Of(file)?.Get(type, index);
            var key = (file, type);
            lock (cache) if (cache.TryGetValue(key, out var known) && Object.Alive(known)) return known;
            return Keep(key, file, type);
        }

        internal static (int, int) ImageSize(byte[] b)
        {
            if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P')
                return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
            for (var i = 2; i + 9 < b.Length;)
            {
                if (b[i] != 0xFF) { i++; continue; }
                var marker = b[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7) || marker == 0xFF) { i += 2; continue; }
                i += 2 + ((b[i + 2] << 8) | b[i + 3]);
            }
            return (1, 1);
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // Loads the asset synchronously before the request is returned, and the request
            // reports done only on a later frame. Unity does the loading in the background.
            var request = new ResourceRequest { loaded = Load(path, type) };
            var frame = Time.frameCount;
            EngineLoop.When(() => Time.frameCount > frame, request.Finish);
            return request;
        }

        // Every asset of the type in a folder, or in the file the path names; a glTF file gives its prefab and sub-assets.
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Application.dataPath, "Resources", path);
            var folder = Directory.Exists(dir) ? path.TrimEnd('/') : Path.GetDirectoryName(path);
            var files = Directory.Exists(dir) ? Directory.GetFiles(dir)
                : Directory.Exists(Path.GetDirectoryName(dir)) ? Directory.GetFiles(Path.GetDirectoryName(dir), Path.GetFileName(dir) + ".*")
                    .Where(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(dir)).ToArray() : new string[0];
            var found = new List<T>();
            foreach (var file in files.Where(f => !f.EndsWith(".meta")).OrderBy(f => f))
                if (GLTFast.GltfModel.Is(file)) found.AddRange(GLTFast.GltfModel.Of(file)?.All(typeof(T)).Cast<T>() ?? new T[0]);
                else if (Load<T>((folder.Length > 0 ? folder + "/" : "") + Path.GetFileNameWithoutExtension(file)) is T asset && !found.Contains(asset)) found.Add(asset);
            return found.ToArray();
        }

        /// <summary>
        /// Returns a new blank object of T named after the path, or null for an abstract T. Unity
        /// returns the built-in asset it ships with.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var asset = typeof(T).IsAbstract ? null : (T)Activator.CreateInstance(typeof(T), true);
            if (asset != null) asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive().OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.AllLive().Where(type.IsInstanceOfType).ToArray();

        /// <summary>
        /// Only drops the asset from the Resources cache. Unity also frees the asset's loaded data.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload)
        {
            lock (cache) foreach (var key in cache.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList()) cache.Remove(key);
        }

        /// <summary>
        /// Finishes at once and frees nothing. Unity unloads the assets that are no longer
        /// referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var done = new AsyncOperation();
            done.Finish();
            return done;
        }
    }

    public enum AssetBundleLoadResult { Success, Cancelled, NotMatchingCrc, FailedCache, NotValidAssetBundle, NoSerializedData, NotCompatible, AlreadyLoaded, FailedRead, FailedDecompression, FailedWrite, FailedDeleteRecompressionTarget, RecompressionTargetIsLoaded, RecompressionTargetExistsButNotArchive }

    public struct BuildCompression
    {
        internal string kind;
        public static readonly BuildCompression Uncompressed = new BuildCompression { kind = "Uncompressed" };
        public static readonly BuildCompression LZ4 = new BuildCompression { kind = "LZ4" };
        public static readonly BuildCompression LZ4Runtime = new BuildCompression { kind = "LZ4Runtime" };
        public static readonly BuildCompression LZMA = new BuildCompression { kind = "LZMA" };
    }

    // Unity's bundle format is not read by the stand-in: a bundle file here is text, one asset path a line
    // ('#' starts a comment), and the bundle holds a blank placeholder of each asset it lists and nothing
    // else. A file that cannot be read opens as null, as a missing or damaged file does in Unity.
    public sealed class AssetBundle : Object
    {
        readonly HashSet<string> assets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AssetBundle() { }
        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                var bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
                foreach (var line in File.ReadAllLines(path))
                    if (line.Trim() is { Length: > 0 } asset && !asset.StartsWith("#")) bundle.assets.Add(asset);
                return bundle;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) { return null; }
        }
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            // Opens the bundle synchronously and is already finished when returned. Unity opens
            // the bundle in the background.
            var request = new AssetBundleCreateRequest { bundle = LoadFromFile(path) };
            request.Finish();
            return request;
        }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Object.AllLive().OfType<AssetBundle>();
        /// <summary>
        /// Copies the file unchanged and ignores method, expectedCRC and priority. inputPath and
        /// outputPath stay unset. Unity rewrites the bundle with the chosen compression.
        /// </summary>
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputBundlePath, string outputBundlePath, BuildCompression method, uint expectedCRC = 0, ThreadPriority priority = ThreadPriority.Low)
        {
            var operation = new AssetBundleRecompressOperation();
            try
            {
                if (!File.Exists(inputBundlePath)) operation.result = AssetBundleLoadResult.FailedRead;
                else File.Copy(inputBundlePath, outputBundlePath, true);
            }
            catch (IOException) { operation.result = AssetBundleLoadResult.FailedWrite; }
            operation.Finish();
            return operation;
        }
        // A listed asset, asked for by its path or its file name, as a blank object of the type asked for.
        public Object LoadAsset(string name, Type type)
        {
            if (name == null || !assets.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileNameWithoutExtension(a).Equals(name, StringComparison.OrdinalIgnoreCase))) return null;
            if (type == typeof(Object) || type.IsAbstract || typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type)) return null;
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ScriptableObject.CreateInstance(type);
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return null;
            var blank = (Object)Activator.CreateInstance(type, true);
            blank.name = Path.GetFileNameWithoutExtension(name);
            return blank;
        }
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            var request = new AssetBundleRequest { loaded = LoadAsset(name, type) };
            request.Finish();
            return request;
        }
        /// <summary>
        /// Destroys the bundle at once and ignores unloadAllLoadedObjects. In Unity, passing true
        /// also destroys the objects loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => EngineLoop.DestroyNow(this);
    }

    public class AssetBundleCreateRequest : AsyncOperation { internal AssetBundle bundle; public AssetBundle assetBundle => bundle; }
    public class AssetBundleRequest : ResourceRequest { public Object[] allAssets => loaded != null ? new[] { loaded } : new Object[0]; }
    public class AssetBundleRecompressOperation : AsyncOperation
    {
        internal AssetBundleLoadResult result_ = AssetBundleLoadResult.Success;
        public AssetBundleLoadResult result { get => result_; internal set => result_ = value; }
        public bool success => result_ == AssetBundleLoadResult.Success;
        public string humanReadableResult => result_.ToString();
        public string inputPath { get; internal set; }
        public string outputPath { get; internal set; }
    }

    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : Json.Write(Json.FromFields(obj), prettyPrint);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            var target = Json.New(type);
            Json.Fill(target, Json.Parse(json) as Dictionary<string, object>);
            return target;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite) => Json.Fill(objectToOverwrite, Json.Parse(json) as Dictionary<string, object>);
    }

    // Plain JSON for JsonUtility and PlayerPrefs: serialized fields as Unity picks them (public or [SerializeField], not [NonSerialized]).
    static class Json
    {
        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsNotSerialized && !f.IsInitOnly) yield return f;
        }

        internal static object FromFields(object value)
        {
            switch (value)
            {
                case null: return null;
                case string _: case bool _: return value;
                case Enum e: return System.Convert.ToInt64(e);
                case IConvertible c when value.GetType().IsPrimitive: return c;
                case IList list: return list.Cast<object>().Select(FromFields).ToList();
            }
            var fields = new Dictionary<string, object>();
            foreach (var f in Fields(value.GetType())) fields[f.Name] = FromFields(f.GetValue(value));
            return fields;
        }

        internal static object New(Type type) => type == typeof(string) ? "" :
            type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);

        internal static void Fill(object target, Dictionary<string, object> values)
        {
            if (target == null || values == null) return;
            foreach (var f in Fields(target.GetType()))
                if (values.TryGetValue(f.Name, out var v)) f.SetValue(target, Convert(v, f.FieldType, f.GetValue(target)));
        }

        static object Convert(object v, Type type, object existing)
        {
            if (v == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type) && v is Dictionary<string, object> reference && reference.ContainsKey("fileID")) return Resources.ResolveReference(reference, type);
            if (type == typeof(bool) && v is string flag) return flag == "1" || flag == "true";
            if (type == typeof(string)) return v as string ?? System.Convert.ToString(v, CultureInfo.InvariantCulture);
            if (type.IsEnum) return v is string s ? Enum.Parse(type, s) : Enum.ToObject(type, System.Convert.ToInt64(v));
            if (type.IsPrimitive) return System.Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
            if (type == typeof(byte[]) && v is string hex) return Enumerable.Range(0, hex.Length / 2).Select(b => System.Convert.ToByte(hex.Substring(b * 2, 2), 16)).ToArray();
            if (type.IsArray && v is List<object> items)
            {
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (var i = 0; i < items.Count; i++) array.SetValue(Convert(items[i], type.GetElementType(), null), i);
                return array;
            }
            if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType && v is List<object> entries)
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var e in entries) list.Add(Convert(e, type.GetGenericArguments()[0], null));
                return list;
            }
            if (v is Dictionary<string, object> fields)
            {
                var target = existing ?? New(type);
                Fill(target, fields);
                return target;
            }
            return existing;
        }

        internal static string Write(object value, bool pretty)
        {
            var sb = new StringBuilder();
            Write(sb, value, pretty, 0);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object value, bool pretty, int depth)
        {
            string Line(int d) => pretty ? "\n" + new string(' ', 4 * d) : "";
            switch (value)
            {
                case null: sb.Append("null"); break;
                case string s: Quote(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); break;
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
                case IDictionary<string, object> map:
                    sb.Append('{');
                    var first = true;
                    foreach (var pair in map)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(Line(depth + 1));
                        Quote(sb, pair.Key);
                        sb.Append(pretty ? ": " : ":");
                        Write(sb, pair.Value, pretty, depth + 1);
                    }
                    if (map.Count > 0) sb.Append(Line(depth));
                    sb.Append('}');
                    break;
                case IList list:
                    sb.Append('[');
                    for (var i = 0; i < list.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append(Line(depth + 1));
                        Write(sb, list[i], pretty, depth + 1);
                    }
                    if (list.Count > 0) sb.Append(Line(depth));
                    sb.Append(']');
                    break;
                case IFormattable n: sb.Append(n.ToString(null, CultureInfo.InvariantCulture)); break;
                default: Quote(sb, value.ToString()); break;
            }
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < ' ') sb.Append($"\\u{(int)c:x4}"); else sb.Append(c); break;
                }
            sb.Append('"');
        }

        internal static object Parse(string text)
        {
            var i = 0;
            return Value(text, ref i);
        }

        static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) return null;
            switch (s[i])
            {
                case '{':
                    var map = new Dictionary<string, object>();
                    i++; Skip(s, ref i);
                    if (s[i] == '}') { i++; return map; }
                    while (true)
                    {
                        Skip(s, ref i);
                        var key = (string)Value(s, ref i);
                        Skip(s, ref i); i++;
                        map[key] = Value(s, ref i);
                        Skip(s, ref i);
                        if (s[i++] == '}') return map;
                    }
                case '[':
                    var list = new List<object>();
                    i++; Skip(s, ref i);
                    if (s[i] == ']') { i++; return list; }
                    while (true)
                    {
                        list.Add(Value(s, ref i));
                        Skip(s, ref i);
                        if (s[i++] == ']') return list;
                    }
                case '"':
                    var sb = new StringBuilder();
                    for (i++; s[i] != '"'; i++)
                    {
                        if (s[i] != '\\') { sb.Append(s[i]); continue; }
                        var e = s[++i];
                        if (e == 'u') { sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; }
                        else sb.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e == 'b' ? '\b' : e == 'f' ? '\f' : e);
                    }
                    i++;
                    return sb.ToString();
                default:
                    var start = i;
                    while (i < s.Length && ",}] \t\r\n".IndexOf(s[i]) < 0) i++;
                    var word = s.Substring(start, i - start);
                    if (word == "true") return true;
                    if (word == "false") return false;
                    if (word == "null") return null;
                    return double.Parse(word, CultureInfo.InvariantCulture);
            }
        }
    }
}
