/*
 * Decides for each camera render whether the universal renderer uses forced depth priming, and
 * sets a global shader keyword to match. Update, called each frame with the ambient occlusion's
 * prepass wish, records the site camera and its target and hooks the pipeline callbacks once.
 * BeforeCamera combines Forced, the rule and the dense state into the renderer's mode.
 * AfterCamera, under the dense rule only, requests a leaf triangle count and moves Dense through
 * DenseAfter when the count arrives. Save and Restore copy the per-frame settings so that a
 * temporary change can be undone.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Vegetation
{
    // Depth priming by rule: with the ambient occlusion's depth prepass (the default), off, on, or
    // dense, which also primes while the camera's leaf triangles per pixel stay above a hysteresis band.
    public static class DepthPriming
    {
        public enum Rule { Ssao, Off, On, Dense }
        /// <summary>
        /// Minimum real-time gap between two leaf triangle readings.
        /// </summary>
        const float ReadSeconds = 0.25f;
        /// <summary>
        /// Enabled globally while the current camera render is primed, so shaders can follow the
        /// renderer's priming mode.
        /// </summary>
        const string PrimedKeyword = "TORLAVEX_DEPTH_PRIMED";
        // -depthPriming none|off|on|dense picks the rule; none or no value keeps the default.
        public static Rule Mode = ParseRule(LaunchArguments.Value("-depthPriming"));
        // The dense hysteresis band, in leaf triangles per pixel: prime above DenseAbove, release below
        // SparseBelow. -depthPrimingDensity ON,OFF sets both.
        public static float DenseAbove = 0.04f;
        /// <summary>
        /// The static constructor may replace both band values from -depthPrimingDensity.
        /// </summary>
        public static float SparseBelow = 0.025f;
        // Overrides the rule when set.
        public static bool? Forced;
        /// <summary>
        /// NaN until the first reading arrives; DenseAfter keeps the dense state unchanged while
        /// the value is NaN.
        /// </summary>
        public static float LeafTrianglesPerPixel { get; private set; } = float.NaN;
        // Camera frame of the last reading.
        public static int LeafReadingFrame { get; private set; } = -1;

        // Whether the site camera was primed on its last render.
        public static bool Active { get; private set; }
        // Dense rule state, with hysteresis between DenseAbove and SparseBelow.
        public static bool Dense { get; private set; }

        /// <summary>
        /// hooked makes the pipeline callbacks subscribe only once, and reading allows only one
        /// leaf request in flight at a time.
        /// </summary>
        static bool prepassWanted, hooked, reading;
        /// <summary>
        /// Starting at negative infinity lets the first dense reading happen at once.
        /// </summary>
        static float lastRead = float.NegativeInfinity;
        static Camera siteCamera;
        static RenderTexture siteTarget;
        /// <summary>
        /// Starts far enough back that no render counts as updated before the first Update.
        /// </summary>
        static int updatedFrame = -10;

        /// <summary>
        /// Field initializers run before this body, so ParseDensity falls back to 0.04 and 0.025; a
        /// bad value is logged and leaves those bands in place.
        /// </summary>
        static DepthPriming()
        {
            if (ParseDensity(LaunchArguments.Value("-depthPrimingDensity"),
                    out float above, out float below, out string error)) { DenseAbove = above; SparseBelow = below; }
            else Debug.LogError(error);
        }

        /// <summary>
        /// Matching ignores case. Null and "none" mean the default, and any other text, the empty
        /// string included, is logged and also gives the default.
        /// </summary>
        public static Rule ParseRule(string value) => value?.ToLowerInvariant() switch
        {
            null or "none" => Rule.Ssao,
            "off" => Rule.Off,
            "on" => Rule.On,
            "dense" => Rule.Dense,
            _ => BadRule(value)
        };

        static Rule BadRule(string value)
        {
            Debug.LogError("-depthPriming " + value + ": not a rule. Use none (priming with the " +
                "ambient occlusion, the default), off, on or dense.");
            return Rule.Ssao;
        }

        // A primed frame keeps priming while it stays at or above `below`; an unprimed one starts above `above`.
        public static bool DenseAfter(bool dense, float leafTrianglesPerPixel,
            float above, float below) => float.IsNaN(leafTrianglesPerPixel) ? dense
            : dense ? leafTrianglesPerPixel >= below : leafTrianglesPerPixel > above;

        /// <summary>
        /// Values parse with the invariant culture, so 0.04,0.025 works whatever the system's
        /// decimal separator. Anything other than two numbers with above ≥ below &gt; 0 returns
        /// false with the message, and the out values keep the current bands.
        /// </summary>
        public static bool ParseDensity(string value, out float above, out float below, out string error)
        {
            above = DenseAbove; below = SparseBelow; error = null;
            if (value == null) return true;
            var parts = value.Split(',');
            if (parts.Length == 2
                && float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float a)
                && float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float b)
                && a >= b && b > 0f) { above = a; below = b; return true; }
            error = $"-depthPrimingDensity {value}: not ON,OFF leaf triangles per pixel with ON >= OFF > 0 (for example 0.04,0.025). Keeping {DenseAbove},{SparseBelow}.";
            return false;
        }

        /// <summary>
        /// The dense rule primes whenever the prepass is wanted and otherwise only while the leaf
        /// gauge reads dense; the default rule follows the prepass alone.
        /// </summary>
        public static bool Wanted(Rule rule, bool prepass, bool dense) => rule switch
        {
            Rule.Off => false,
            Rule.On => true,
            Rule.Dense => prepass || dense,
            _ => prepass
        };

        // The world camera sets the frame; the pipeline notifications apply it around each camera render.
        public static void Update(Camera camera, bool prepass)
        {
            // Editor sessions never hook the callbacks or set a frame, so nothing is primed there.
            if (camera == null || Application.isEditor) return;
            if (!hooked)
            {
                RenderPipelineManager.beginCameraRendering += BeforeCamera;
                RenderPipelineManager.endCameraRendering += AfterCamera;
                hooked = true;
            }
            siteCamera = camera;
            // The target is kept so that AfterCamera measures only renders into the same target
            // the site camera had at Update.
            siteTarget = camera.targetTexture;
            prepassWanted = prepass;
            // BeforeCamera and AfterCamera treat the site camera as current only for this frame
            // and the next.
            updatedFrame = Time.frameCount;
        }

        /// <summary>
        /// Holds the frame settings and the last Active value for AmbientOcclusionRange's Save and
        /// Restore; Dense and the leaf readings are not part of it.
        /// </summary>
        internal readonly struct State
        {
            internal readonly Camera Camera;
            internal readonly RenderTexture Target;
            internal readonly bool Prepass, Active;
            internal readonly int Frame;
            internal State(Camera camera, RenderTexture target, bool prepass, bool active, int frame)
            { Camera = camera; Target = target; Prepass = prepass; Active = active; Frame = frame; }
        }

        internal static State Save() => new State(siteCamera, siteTarget, prepassWanted, Active,
            updatedFrame);

        internal static void Restore(State state)
        {
            siteCamera = state.Camera;
            siteTarget = state.Target;
            prepassWanted = state.Prepass;
            Active = state.Active;
            updatedFrame = state.Frame;
        }

        /// <summary>
        /// Once hooked, this runs before every camera render, so the renderer's mode and the global
        /// keyword are set anew for each camera.
        /// </summary>
        static void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            // Game cameras with a universal renderer only.
            if (camera.cameraType != CameraType.Game || !camera.TryGetComponent(out UniversalAdditionalCameraData data)
                || data.scriptableRenderer is not UniversalRenderer renderer) return;
            // When Forced is set, it alone decides, and it also bypasses the warmup rule below.
            bool primed = Forced ?? Wanted(Mode, prepassWanted, Dense);
            // While the site warmup forces all draws, the dense rule primes every other frame.
            if (Forced == null && Mode == Rule.Dense && Torlavex.Play.SiteWarmup.ForceAllDraws)
                primed = prepassWanted || (Time.frameCount & 1) == 0;
            // Priming applies only to the site camera, and only while it was updated this frame or the last.
            bool active = primed && camera == siteCamera && Time.frameCount - updatedFrame <= 1;
            var mode = active ? DepthPrimingMode.Forced : DepthPrimingMode.Disabled;
            // The renderer's mode is written only when it changes.
            if (renderer.depthPrimingMode != mode) renderer.depthPrimingMode = mode;
            if (active) Shader.EnableKeyword(PrimedKeyword);
            else Shader.DisableKeyword(PrimedKeyword);
            // Active tracks only the site camera; other cameras get priming disabled without
            // changing it.
            if (camera == siteCamera) Active = active;
        }

        // The dense rule's gauge: after the site camera renders, read its leaf triangles per pixel at most
        // once every quarter second.
        static void AfterCamera(ScriptableRenderContext context, Camera camera)
        {
            // A reading starts only when all of these hold: the dense rule is in force, the site
            // camera is rendering into its recorded target, no reading is pending, a quarter
            // second has passed since the last reading, Update ran recently, and async GPU
            // readback is supported.
            if (Mode != Rule.Dense || camera != siteCamera || camera.targetTexture != siteTarget || reading
                || Time.realtimeSinceStartup - lastRead < ReadSeconds || Time.frameCount - updatedFrame > 1
                || !SystemInfo.supportsAsyncGPUReadback) return;
            reading = true;
            lastRead = Time.realtimeSinceStartup;
            // The render scale shrinks both sides; for example, 1920 × 1080 at 0.5 gives 960 × 540
            // = 518400 pixels, and the count is never fewer than 1.
            float scale = GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset ? asset.renderScale : 1f;
            float pixels = Mathf.Max(1f, camera.pixelWidth * scale * camera.pixelHeight * scale);
            // The frame is captured now, so the reading is tagged with the frame it measured and
            // not the frame its callback runs on.
            int frame = Time.frameCount;
            try
            {
                VegetationRenderer.RequestLeafTriangles(triangles =>
                {
                    // Clearing the flag first lets a later reading start even when this one is
                    // discarded.
                    reading = false;
                    // A negative count is discarded and leaves the gauge as it was.
                    if (triangles < 0L) return;
                    LeafTrianglesPerPixel = triangles / pixels;
                    LeafReadingFrame = frame;
                    // For example, 25920 triangles over 518400 pixels is 0.05, which is above
                    // 0.04, so an unprimed camera starts priming; it then keeps priming until a
                    // reading falls below 0.025.
                    bool next = DenseAfter(Dense, LeafTrianglesPerPixel, DenseAbove, SparseBelow);
                    if (next != Dense) Debug.Log($"Depth priming {(next ? "on" : "off")}: " +
                        $"{LeafTrianglesPerPixel:0.00} leaf triangles per pixel ({triangles} in " +
                        $"{pixels:0} pixels; on above {DenseAbove}, off below {SparseBelow}).");
                    Dense = next;
                });
            }
            catch (Exception error)
            {
                // A failed reading keeps priming as it is and is tried again later.
                reading = false;
                Debug.LogError($"Depth priming: the leaf triangle reading failed; the dense rule keeps priming {(Dense ? "on" : "off")} and tries again. {error}");
            }
        }
    }
}
