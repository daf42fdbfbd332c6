/*
 * While Wanted is on, this code samples the main game camera's frame for a brightness reading.
 * Begin enqueues a render-graph pass that shrinks the colour target into a 32 by 18 texture before
 * post-processing. End then asks for an asynchronous readback of that texture, and the callback
 * turns the pixels into Reading through OuterBrightness. copied links Begin to End within one
 * camera render, pending stops a new readback from starting until the last one has returned, and
 * nextTime spaces out the asks.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // Reads back how bright the frame is, by copying it small into a render texture before post-processing and reading that
    // back asynchronously, at most PerSecond times a second: a GPU sync here would stall the frame that asks for it.
    public static class GlassProbe
    {
        public const int Width = 32, Height = 18;//Sixteen to nine like the screen.
        public const float PerSecond = 2;//Readbacks a second, at most. They are asynchronous, so an ask that a frame still answers is waited for.
        /// <summary>
        /// Kept beside Wanted so that the readback callback can drop results that arrive after
        /// probing was turned off.
        /// </summary>
        static bool wanted;
        static RenderTexture target;
        static RTHandle handle;
        static Pass pass;
        static float nextTime;
        /// <summary>
        /// copied is true between a Begin that enqueued the pass and the matching End; pending is
        /// true from the readback request until its callback runs.
        /// </summary>
        static bool copied, pending;
        public static float? Reading { get; private set; }//How bright the world behind the panel is, 0 black to 1 white, null until asked for and read.
        public static float ReadingTime { get; private set; }//When it was read.
        public static int Readings { get; private set; }//How many readbacks have come back.
        //The brightness of the tap outside its middle half each way, as Rec. 709 luma from 0 to 1.
        public static float OuterBrightness(NativeArray<Color32> pixels, int width, int height)
        {
            // Too few pixels or a non-positive size gives 0 rather than reading past the array.
            if (pixels.Length < width * height || width <= 0 || height <= 0) return 0;
            long sum = 0;
            int count = 0;
            // For the 32 by 18 probe, the skipped middle is x 8 to 23 and y 4 to 13, 160 pixels,
            // so 416 of the 576 pixels are summed.
            int left = width / 4, right = width - width / 4, bottom = height / 4, top = height - height / 4;
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
                {
                    if (x >= left && x < right && y >= bottom && y < top) continue;
                    var c = pixels[y * width + x];
                    // The weights add up to 10000, so one white pixel adds 10000 × 255; a long
                    // holds the sum without overflow.
                    sum += 2126 * c.r + 7152 * c.g + 722 * c.b;
                    count++;
                }
            // Dividing by count × 10000 × 255 maps the average to 0 for black and 1 for white.
            return count == 0 ? 0 : sum / (count * 10000f * 255f);
        }

        public static bool Wanted
        {
            get { return wanted; }
            set
            {
                // Setting the same value twice returns early, so the callbacks are never added
                // twice or removed when absent.
                if (wanted == value) return;
                wanted = value;
                if (value)
                {
                    RenderPipelineManager.beginCameraRendering += Begin;
                    RenderPipelineManager.endCameraRendering += End;
                }
                else
                {
                    RenderPipelineManager.beginCameraRendering -= Begin;
                    RenderPipelineManager.endCameraRendering -= End;
                    // Turning off frees the texture and forgets the last reading; the next time
                    // probing is turned on, a fresh texture is made in Begin.
                    handle?.Release();
                    handle = null;
                    if (target != null) UnityEngine.Object.Destroy(target);
                    target = null;
                    Reading = null;
                    copied = false;
                }
            }
        }
        static void Begin(ScriptableRenderContext context, Camera camera)
        {
            //In batch mode every frame is read, not only PerSecond times a second.
            if (pending || !SystemInfo.supportsAsyncGPUReadback || (Time.unscaledTime < nextTime && !Application.isBatchMode)) return;
            // Only the main game camera is probed, and a camera that draws into a texture narrower
            // than the probe is skipped.
            if (camera.cameraType != CameraType.Game || camera != Camera.main || (camera.targetTexture != null && camera.targetTexture.width < Width)) return;
            if (!camera.TryGetComponent(out UniversalAdditionalCameraData data) || data.scriptableRenderer == null) return;
            // Made once and kept across frames until Wanted turns off; RTHandles.Alloc wraps it so
            // the render graph can import it.
            if (target == null)
            {
                target = new RenderTexture(Width, Height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "Glass probe", filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
                target.Create();
                handle = RTHandles.Alloc(target, false);
            }
            pass ??= new Pass();
            pass.Target = handle;
            // Cleared before enqueueing so End can tell whether this frame's graph actually
            // recorded the copy.
            pass.Copied = false;
            data.scriptableRenderer.EnqueuePass(pass);
            copied = true;
        }
        static void End(ScriptableRenderContext context, Camera camera)
        {
            // End runs for every camera; only the main camera's End that follows an enqueuing
            // Begin goes on.
            if (!copied || camera != Camera.main) return;
            copied = false;
            // The next ask is spaced from here even when no copy was made, so a frame drawn to the
            // back buffer is not retried on the very next frame.
            nextTime = Time.unscaledTime + 1 / PerSecond;
            if (!pass.Copied || target == null) return;
            pending = true;
            // The callback arrives on a later frame; until then pending keeps Begin from
            // enqueueing another copy.
            AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, request =>
            {
                pending = false;
                if (!wanted || request.hasError) return;
                Reading = OuterBrightness(request.GetData<Color32>(), Width, Height);
                ReadingTime = Time.unscaledTime;
                Readings++;
            });
        }

        sealed class Pass : ScriptableRenderPass
        {
            public RTHandle Target;
            public bool Copied;
            public Pass() { renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing; }
            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                var resources = frameData.Get<UniversalResourceData>();
                if (resources.isActiveTargetBackBuffer || Target == null) return;//Nothing to copy from when the camera draws straight to the back buffer.
                var target = renderGraph.ImportTexture(Target);
                using var builder = renderGraph.AddRasterRenderPass<Data>("Glass probe", out var data);
                data.source = resources.activeColorTexture;
                builder.UseTexture(data.source, AccessFlags.Read);
                builder.SetRenderAttachment(target, 0);
                builder.AllowPassCulling(false);//Nothing else reads the copy, so the graph would otherwise cull it.
                // Scale (1, 1) and offset (0, 0) take the whole source from mip 0, and bilinear
                // filtering blends it down to the probe's 32 by 18.
                builder.SetRenderFunc((Data d, RasterGraphContext context) => Blitter.BlitTexture(context.cmd, d.source, new Vector4(1, 1, 0, 0), 0, true));
                // Set when the pass is recorded, which End checks to know whether there is
                // anything to read back.
                Copied = true;
            }
            sealed class Data { public TextureHandle source; }
        }
    }
}
