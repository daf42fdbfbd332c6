// Stands in for Unity: UnityEngine.SceneManagement, UnityEngine.Scripting.GarbageCollector,
// UnityEngine.Diagnostics, UnityEngine.LowLevel (the player loop), UnityEngine.EventSystems and
// UnityEngine.Windows. Not the engine; only what Torlavex calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    // The player holds one loaded scene; objects kept with DontDestroyOnLoad live in a second one
    // that is not counted among the loaded scenes, as in Unity.
    public readonly struct Scene : IEquatable<Scene>
    {
        internal static readonly Scene Loaded = new Scene(1, "Torlavex");
        internal static readonly Scene DontDestroyOnLoad = new Scene(2, "DontDestroyOnLoad");

        readonly string sceneName;
        internal Scene(int handle, string name) { this.handle = handle; sceneName = name; }
        public int handle { get; }
        public string name => sceneName;
        public string path => handle == 1 ? "Assets/Scenes/" + sceneName + ".unity" : "";
        public bool isLoaded => handle != 0;
        public int buildIndex => handle == 1 ? 0 : -1;
        public bool IsValid() => handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            GetRootGameObjects(roots);
            return roots.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (!IsValid()) return;
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.parent == null && t.gameObject.scene == this) rootGameObjects.Add(t.gameObject);
        }

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene other && Equals(other);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene left, Scene right) => left.handle == right.handle;
        public static bool operator !=(Scene left, Scene right) => left.handle != right.handle;
    }

    public static class SceneManager
    {
        public static int sceneCount => 1;
        public static Scene GetActiveScene() => Scene.Loaded;

        public static Scene GetSceneAt(int index)
            => index == 0 ? Scene.Loaded : throw new ArgumentException("Invalid scene index " + index, nameof(index));

        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // The frame loop reports the start scene once its objects are awake and enabled.
        internal static void NotifyLoaded() => sceneLoaded?.Invoke(Scene.Loaded, LoadSceneMode.Single);
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled, Manual }
        /// <summary>
        /// The mode is only stored here, so setting Disabled does not stop .NET collections; in
        /// Unity, Disabled turns the collector off.
        /// </summary>
        public static Mode GCMode { get; set; } = Mode.Enabled;
        public static bool isIncremental => false;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3_000_000;
        /// <summary>
        /// Runs one full blocking GC.Collect, ignores the time slice and always returns false;
        /// Unity collects incrementally within the given nanoseconds and returns true while work
        /// remains.
        /// </summary>
        public static bool CollectIncremental(ulong nanoseconds = 0) { GC.Collect(); return false; }
    }
}

namespace UnityEngine.Diagnostics
{
    public enum ForcedCrashCategory { AccessViolation, FatalError, Abort, PureVirtualFunction, MonoAbort }

    public static class Utils
    {
        /// <summary>
        /// Every category ends the process the same way, through Environment.FailFast; Unity
        /// crashes in the manner the category names.
        /// </summary>
        public static void ForceCrash(ForcedCrashCategory crashCategory)
            => Environment.FailFast("Forced crash: " + crashCategory);
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;
        public override string ToString() => type?.Name ?? "";
    }

    // The loop is kept as data: phases and systems named as Unity names them. The stand-in's frame loop
    // does its work itself; systems the game adds here are stored and handed back.
    public static class PlayerLoop
    {
        static PlayerLoopSystem current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            static PlayerLoopSystem Phase(Type type, params Type[] systems)
                => new PlayerLoopSystem { type = type, subSystemList = Array.ConvertAll(systems, s => new PlayerLoopSystem { type = s }) };
            // Holds only a handful of Unity's systems, each with a null delegate and zero function
            // pointers; in Unity's default loop the systems carry native update functions.
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(TimeUpdate), typeof(TimeUpdate.WaitForLastPresentationAndUpdateTime)),
                    Phase(typeof(Initialization)),
                    Phase(typeof(EarlyUpdate), typeof(EarlyUpdate.UpdateInputManager)),
                    Phase(typeof(FixedUpdate), typeof(FixedUpdate.ScriptRunBehaviourFixedUpdate)),
                    Phase(typeof(PreUpdate)),
                    Phase(typeof(Update), typeof(Update.ScriptRunBehaviourUpdate), typeof(Update.ScriptRunDelayedDynamicFrameRate)),
                    Phase(typeof(PreLateUpdate), typeof(PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                    Phase(typeof(PostLateUpdate), typeof(PostLateUpdate.UIElementsRepaintPanels), typeof(PostLateUpdate.FinishFrameRendering)),
                }
            };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = Copy(loop);

        static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            if (system.subSystemList != null) system.subSystemList = Array.ConvertAll(system.subSystemList, Copy);
            return system;
        }

        struct TimeUpdate { public struct WaitForLastPresentationAndUpdateTime { } }
        struct Initialization { }
        struct EarlyUpdate { public struct UpdateInputManager { } }
        struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
        struct PreUpdate { }
        struct Update { public struct ScriptRunBehaviourUpdate { } public struct ScriptRunDelayedDynamicFrameRate { } }
        struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
        struct PostLateUpdate { public struct UIElementsRepaintPanels { } public struct FinishFrameRendering { } }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
    }
}

namespace UnityEngine.Windows
{
    public static class CrashReporting
    {
        public static string crashReportFolder
            => Path.Combine(Path.GetTempPath(), Application.companyName, Application.productName, "Crashes");
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
