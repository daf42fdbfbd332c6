/*
 * Turns on Unity's per-shader compile logging before the first scene loads, but only when the
 * launch arguments contain -logShaderCompilation, and logs once that it did so.
 */
using System;
using Debug = UnityEngine.Debug;
using Rendering = UnityEngine.Rendering.GraphicsSettings;
using RuntimeInitializeOnLoadMethodAttribute = UnityEngine.RuntimeInitializeOnLoadMethodAttribute;
using RuntimeInitializeLoadType = UnityEngine.RuntimeInitializeLoadType;

namespace Torlavex
{
    /// Options that must be in place while the scene is assembled, so they are set from the launch arguments before the scene loads.
    static class StartupDiagnostics
    {
        /// Logs each shader as it compiles, so a shader that still compiles every time the game starts shows by name. -logShaderCompilation.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Configure()
        {
            // Each argument must match exactly, case included; anything else leaves the setting
            // untouched.
            if (Array.IndexOf(LaunchArguments.All, "-logShaderCompilation") < 0) return;
            Rendering.logWhenShaderIsCompiled = true;
            Debug.Log("Startup diagnostics: logging shader compilation.");
        }
    }
}
