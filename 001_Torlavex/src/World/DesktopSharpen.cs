/*
 * Adds a full-screen sharpening pass to the main game camera through Unity's render graph. Start
 * subscribes Enqueue to the start of every camera's render; Enqueue checks the camera and pipeline
 * settings, loads the shared material once, logs the on or off state whenever it changes, and
 * enqueues one reused Pass. The pass copies the active colour target into a temporary texture,
 * then draws the sharpen shader from that copy back into the colour target. Strength and the show
 * flag come from launch arguments read once when the class loads.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Torlavex.World
{
    /// <summary>
    /// A full-screen sharpening pass on the main game camera, run after post-processing.
    /// It is enqueued only at the top quality tier, at native render scale, with temporal
    /// anti-aliasing and post-processing on the camera.
    /// </summary>
    public static class DesktopSharpen
    {
        /// <summary>
        /// Used when -desktopSharpen is absent or does not parse as an invariant-culture float.
        /// </summary>
        public const float DefaultStrength = 0.5f;

        const string ShaderResource = "Post/DesktopSharpen";

        static readonly int StrengthId = Shader.PropertyToID("_DesktopSharpen");
        static readonly int TexelId = Shader.PropertyToID("_DesktopSharpenTexel");
        static readonly int ShowId = Shader.PropertyToID("_DesktopSharpenShow");

        static Material material;
        static Pass pass;
        static bool missingReported;
        static bool recordReported;
        static string reported;

        static readonly bool Show = LaunchArguments.Has("-desktopSharpenShow");

        /// <summary>
        /// Parsed values are clamped to 0 to 1, so -desktopSharpen 2 gives 1, and 0 or less turns
        /// the feature off in Start.
        /// </summary>
        static readonly float Strength =
            float.TryParse(LaunchArguments.Value("-desktopSharpen"), NumberStyles.Float,
                           CultureInfo.InvariantCulture, out float parsed)
                ? Mathf.Clamp01(parsed)
                : DefaultStrength;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Start()
        {
            // Nothing subscribes in batch mode or at zero strength, so no pass is ever enqueued.
            if (Application.isBatchMode || Strength <= 0f)
            {
                return;
            }
            // Removing before adding keeps exactly one subscription even if Start runs again.
            RenderPipelineManager.beginCameraRendering -= Enqueue;
            RenderPipelineManager.beginCameraRendering += Enqueue;
        }

        /// <summary>
        /// Called for every camera each frame; the pass is enqueued anew on each frame that passes
        /// every check.
        /// </summary>
        static void Enqueue(ScriptableRenderContext context, Camera camera)
        {
            if (camera.cameraType != CameraType.Game || camera != Camera.main)
            {
                return;
            }
            // Any quality tier other than QualityTier's default value returns here, before any
            // check or log.
            if (QualityTier.Current != default)
            {
                return;
            }
            UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
            UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
            // The first failing check becomes the logged reason, and null means all checks hold; a
            // render scale below 0.999 counts as reduced, so a value that rounds to 1 still counts
            // as native.
            string reason = asset is null ? "no URP asset"
                : asset.renderScale < 0.999f ? string.Format("render scale {0:0.00}: the upscaler sharpens", asset.renderScale)
                : data.antialiasing != AntialiasingMode.TemporalAntiAliasing ? string.Format("anti-aliasing is {0}", data.antialiasing)
                : !data.renderPostProcessing ? "the camera has no post-processing"
                : null;
            if (reason == null && material == null)
            {
                // While the shader is missing, material stays null, so every qualifying frame
                // calls Resources.Load again but logs the error only once.
                Shader shader = Resources.Load<Shader>(ShaderResource);
                if (shader == null)
                {
                    if (!missingReported)
                    {
                        Debug.LogError("DesktopSharpen: shader resource 'Post/DesktopSharpen' is missing; the picture is not sharpened.");
                    }
                    missingReported = true;
                    return;
                }
                material = CoreUtils.CreateEngineMaterial(shader);
            }
            // The state text includes the camera name and overlay count, so a change of camera or
            // stack logs a new line, while an unchanged state logs nothing.
            string state = reason == null
                ? string.Format("on, strength {0:0.00}, camera {1}, {2} overlay camera(s)",
                                Strength, camera.name, data.cameraStack?.Count ?? 0)
                : "off (" + reason + ")";
            if (state != reported)
            {
                Debug.Log("Desktop sharpen: " + state + ".");
                reported = state;
            }
            if (reason != null)
            {
                return;
            }
            // One Pass instance is created on first use and shared across frames.
            pass ??= new Pass();
            data.scriptableRenderer.EnqueuePass(pass);
        }

        sealed class Pass : ScriptableRenderPass
        {
            const int CopyPass = 0;
            const int SharpenPass = 1;

            public Pass()
            {
                renderPassEvent = RenderPassEvent.AfterRenderingPostProcessing;
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                UniversalResourceData resources = frameData.Get<UniversalResourceData>();
                // Without the shared material nothing is recorded.
                if (material == null)
                {
                    return;
                }
                TextureHandle colour = resources.activeColorTexture;
                // Logs the target details once, on the first recording, whatever happens next.
                if (!recordReported)
                {
                    recordReported = true;
                    string detail = ".";
                    if (colour.IsValid())
                    {
                        TextureDesc shown = renderGraph.GetTextureDesc(colour);
                        detail = string.Format(", {0} {1}x{2} {3}.", shown.name, shown.width, shown.height, shown.format);
                    }
                    Debug.Log(string.Format("Desktop sharpen: first pass, back buffer {0}, colour valid {1}",
                                            resources.isActiveTargetBackBuffer, colour.IsValid()) + detail);
                }
                // When the active target is the back buffer or the colour handle is invalid,
                // nothing is drawn.
                if (resources.isActiveTargetBackBuffer || !colour.IsValid())
                {
                    return;
                }
                TextureDesc desc = renderGraph.GetTextureDesc(colour);
                material.SetFloat(StrengthId, Strength);
                material.SetFloat(ShowId, Show ? 1f : 0f);
                // Texel size lets the shader step one pixel: a target 1920 wide gives 1/1920.
                material.SetVector(TexelId, new Vector4(1f / desc.width, 1f / desc.height, 0f, 0f));
                desc.name = "Desktop sharpen: copy";
                // The first blit overwrites the whole copy, so it needs no clear.
                desc.clearBuffer = false;
                TextureHandle copy = renderGraph.CreateTexture(desc);
                // The colour is copied first so that the sharpen pass reads the copy and writes
                // the colour, instead of reading and writing one texture in a single pass.
                Blit(renderGraph, "Desktop sharpen: copy", colour, copy, CopyPass);
                Blit(renderGraph, "Desktop sharpen", copy, colour, SharpenPass);
            }

            static void Blit(RenderGraph renderGraph, string name, TextureHandle source, TextureHandle target, int pass)
            {
                // Each blit is its own raster pass that declares its read and write, which lets
                // the render graph run the copy before the sharpen.
                using (IRasterRenderGraphBuilder builder = renderGraph.AddRasterRenderPass(name, out BlitData data))
                {
                    data.source = source;
                    data.material = material;
                    data.pass = pass;
                    builder.UseTexture(source, AccessFlags.Read);
                    builder.SetRenderAttachment(target, 0, AccessFlags.Write);
                    // The render function reads everything from d, the pass data, and scale and
                    // bias (1, 1, 0, 0) sample the whole source.
                    builder.SetRenderFunc((BlitData d, RasterGraphContext context) =>
                        Blitter.BlitTexture(context.cmd, d.source, new Vector4(1f, 1f, 0f, 0f), d.material, d.pass));
                }
            }

            /// <summary>
            /// Per-pass data the render graph hands back to the render function when it executes.
            /// </summary>
            class BlitData
            {
                public TextureHandle source;
                public Material material;
                public int pass;
            }
        }
    }
}
