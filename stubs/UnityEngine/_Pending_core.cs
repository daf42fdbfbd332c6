// Stands in for Unity: placeholder of render members the core files use until Rendering.cs lands. Delete then.
using System;
namespace UnityEngine
{
}
namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        internal static readonly Scene Loaded = new Scene(1), DontDestroyOnLoad = new Scene(2);
        internal Scene(int handle) { this.handle = handle; }
        public int handle { get; }
        public bool IsValid() => handle != 0;
    }
    public static class SceneManager { internal static void NotifyLoaded() { } }
}
namespace UnityEngine.InputSystem { public static class InputSystem { public static void Update() { } } }
namespace UnityEngine.UIElements { public static class Scheduler { public static void Tick() { } } }
