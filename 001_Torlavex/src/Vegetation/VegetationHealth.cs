/*
 * Samples vegetation every IntervalSeconds while the main camera is at a site. BeginFrame opens a
 * Sample for one frame. On that frame a render pass draws foliage three times into small textures,
 * and a compute kernel counts their pixels into nine values, three per distance band. Copy totals
 * arrive through ExpectCopies and CopiesCounted, and pixel counts through an async readback into
 * PixelsCounted; Finish runs after each and completes the sample only when every expected copy
 * total and the pixel buffer are in. Use must run first, since it creates the pass and hooks
 * camera rendering; a sample still open after GiveUpSeconds is dropped.
 */
using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Vegetation
{
    public static partial class VegetationHealth
    {
        /// <summary>
        /// Copy totals hold one entry per band; the pixel buffer holds three per band, so nine
        /// values.
        /// </summary>
        public const int Bands = 3;

        /// <summary>
        /// Band ends in x, y and z, sent to the count kernel as _HealthBands.
        /// </summary>
        public static readonly Vector4 BandEnds = new(10f, 40f, 150f, 0f);

        /// <summary>
        /// Rendering-layer bit that selects what probe draw A renders.
        /// </summary>
        public const uint ProbeA = 1u << 30;
        public const int ProbeLayer = 29;

        /// <summary>
        /// Used both as a rendering-layer bit and, cast to int, as the mask of layer 29. BeginFrame
        /// needs the camera to cull that layer, draw A leaves it out, and draws B and C take only
        /// it, split by whether this rendering-layer bit is set.
        /// </summary>
        public const uint ProbeDead = 1u << 29;

        /// <summary>
        /// Far above any alpha from 0 to 1, so a shader that clips against _Cutoff discards every
        /// leaf pixel.
        /// </summary>
        const float LeaflessCutoff = 1000f;

        const string FoliageShader = "Torlavex/VegetationFoliage";

        /// <summary>
        /// Created on first use and shared by every caller, so callers must not change its values.
        /// </summary>
        public static MaterialPropertyBlock Leafless
        {
            get
            {
                if (leafless != null) return leafless;
                leafless = new MaterialPropertyBlock();
                leafless.SetFloat("_Cutoff", LeaflessCutoff);
                return leafless;
            }
        }

        public static MaterialPropertyBlock DeadOnly
        {
            get
            {
                if (deadOnly != null) return deadOnly;
                deadOnly = new MaterialPropertyBlock();
                deadOnly.SetFloat("_VegHealthDead", 1f);
                return deadOnly;
            }
        }

        public static readonly bool LaunchOn;
        public static readonly float IntervalSeconds;
        /// <summary>
        /// Age in seconds after which BeginFrame drops a sample that has not finished.
        /// </summary>
        const double GiveUpSeconds = 10;

        static MaterialPropertyBlock leafless;
        static MaterialPropertyBlock deadOnly;
        /// <summary>
        /// Set by Use; while it is null, BeginFrame does nothing, so no sample starts.
        /// </summary>
        static ComputeShader shader;
        static ProbePass probe;

        // The sample the GPU is answering for. ExpectCopies counts what the culling asked for, and `received` how many copy
        // totals came back; the sample finishes only once both the counts and the pixel count have.
        static Sample pending;
        /// <summary>
        /// Only this camera gets the probe pass on the sample's frame.
        /// </summary>
        static Camera sampleCamera;

        /// <summary>
        /// Last completed reading, kept until TakeLatest clears it.
        /// </summary>
        static JObject latest;

        /// <summary>
        /// Optional hook; a non-null result is stored under "flowers", where Describe reads items,
        /// asCopies, copies, kinds and pastCeiling.
        /// </summary>
        public static Func<JObject> Flowers;

        /// <summary>
        /// Starts at -1 so frame 0 is not skipped; repeated BeginFrame calls in one frame return
        /// early.
        /// </summary>
        static int decidedFrame;
        /// <summary>
        /// -1 while away from a site, so each new arrival restarts the first-sample delay.
        /// </summary>
        static double siteSince;
        static double nextAt;

        /// <summary>
        /// Keeps the probe to one recording per sample, even if the camera renders again in that
        /// frame.
        /// </summary>
        static bool probeRecorded;

        /// <summary>
        /// The drop warning is logged at most once per run.
        /// </summary>
        static bool warned;

        public static bool On
        {
            get { return LaunchOn && ServerFeatures.On("vegetationHealth"); }
        }

        static float FirstSeconds
        {
            // IntervalSeconds is at least 20, so this is 20 to 45. Default 300 gives 45 s after
            // arrival; -vegHealthSeconds 30 gives 30 s.
            get { return Mathf.Min(45f, IntervalSeconds); }
        }

        public static bool Probes(Material material)
        {
            return material != null && material.shader != null && material.shader.name == FoliageShader;
        }

        /// <summary>
        /// Runs its setup at most once, because it returns once shader is set. It is skipped in the
        /// editor, outside play mode, when the feature is off, or when the compute shader lacks the
        /// HealthCount kernel.
        /// </summary>
        public static void Use(ComputeShader cull)
        {
            if (shader != null || cull == null || !Application.isPlaying || Application.isEditor || !On) return;
            if (!cull.HasKernel("HealthCount")) return;
            shader = cull;
            probe?.ReleasePixels();
            probe = new ProbePass();
            GpuAllocation.ReleaseOnQuit(() => { probe?.ReleasePixels(); });
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
        }

        public static void BeginFrame(Camera camera)
        {
            int frame = Time.frameCount;
            if (frame == decidedFrame || shader == null || !On) return;
            decidedFrame = frame;
            double now = Time.realtimeSinceStartupAsDouble;

            // A null PerfReport.Where makes the whole expression null, which counts as not at a
            // site.
            if (camera == null || camera != Camera.main || camera.orthographic || (camera.cullingMask & ProbeDead) == 0
                || PerfReport.Where?.Invoke().view != "site")
            {
                siteSince = -1;
                return;
            }
            if (siteSince < 0)
            {
                siteSince = now;
                nextAt = now + FirstSeconds;
            }
            if (pending != null)
            {
                // A sample younger than GiveUpSeconds is still waiting for its readbacks, so no
                // new one starts.
                if (now - pending.startedAt < GiveUpSeconds) return;

                if (!warned)
                {
                    warned = true;
                    Debug.LogWarning($"Vegetation health: the sample of frame {pending.frame} got {pending.received} of {pending.expected} copy counts "
                                     + "and " + (pending.pixels != null ? "its" : "no")
                                     + $" probe count in {GiveUpSeconds:0} s; it is dropped. The next comes in {IntervalSeconds:0} s.");
                }
                pending = null;
            }
            if (now < nextAt) return;
            // The next time is counted from when this sample starts, not from when it finishes.
            nextAt = now + IntervalSeconds;
            pending = new Sample { frame = frame, startedAt = now };
            sampleCamera = camera;
            probeRecorded = false;
        }

        public static bool Sampling(Camera camera)
        {
            // True only on the sample's own frame and for its camera, so later frames or other
            // cameras never draw the probe.
            return pending != null && pending.frame == Time.frameCount && camera != null && camera == sampleCamera;
        }

        public static void ExpectCopies()
        {
            if (pending != null) pending.expected++;
        }

        /// <summary>
        /// A failed readback still counts as received, adding nothing to the totals, so one error
        /// cannot hold the sample open. Totals from the same frame add up per band.
        /// </summary>
        public static void CopiesCounted(int frame, AsyncGPUReadbackRequest request)
        {
            if (pending == null || pending.frame != frame) return;

            pending.received++;
            if (!request.hasError)
            {
                var buffer = request.GetData<uint>();
                for (int band = 0; band < Bands && band < buffer.Length; band++) pending.copies[band] += buffer[band];
            }
            Finish();
        }

        static void PixelsCounted(int frame, int width, int height, AsyncGPUReadbackRequest request)
        {
            // On a failed readback pixels stays null, and the sample waits until BeginFrame drops
            // it.
            if (pending == null || pending.frame != frame || request.hasError) return;

            pending.pixels = request.GetData<uint>().ToArray();
            pending.width = width;
            pending.height = height;
            Finish();
        }

        static void Finish()
        {
            var sample = pending;
            // Finish runs after each readback, but only the last arrival gets past this check. If
            // no copies were expected, the pixel count alone completes the sample.
            if (sample == null || sample.pixels == null || sample.received < sample.expected) return;

            pending = null;
            var copies = sample.copies;
            var leaves = new uint[Bands];
            var dead = new uint[Bands];
            var total = new uint[Bands];
            for (int band = 0; band < Bands; band++)
            {
                // The kernel's buffer holds three values per band: leaves, dead, total. Band 1,
                // for example, reads indices 3, 4 and 5.
                leaves[band] = sample.pixels[band*3];
                dead[band] = sample.pixels[band*3 + 1];
                total[band] = sample.pixels[band*3 + 2];
            }
            latest = ToJson(DateTime.UtcNow, Application.platform.ToString(), sample.width, sample.height,
                            copies, leaves, dead, total);

            var flowers = Flowers?.Invoke();
            if (flowers != null) latest["flowers"] = flowers;

            Debug.Log($"{Describe(latest)} Frame {sample.frame}.");
            // While PerfLog runs, the reading stays in latest for TakeLatest; otherwise it is
            // reported and cleared at once.
            if (!PerfLog.Running) PerfReport.ReportVegetation(TakeLatest());
        }

        /// <summary>
        /// Returns null if no reading has finished since the last take.
        /// </summary>
        public static JObject TakeLatest()
        {
            var reading = latest;
            latest = null;
            return reading;
        }

        static string BandName(float start, float end)
        {
            // BandName(10, 40) gives "10-40"; the invariant culture and "0" format keep the
            // numbers whole and the same on every locale.
            return start.ToString("0", CultureInfo.InvariantCulture) + "-" + end.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One reading as JSON: when, the platform, the probe's size and, per distance band
        /// ("0-10", "10-40", "40-150" metres), the copies counted, the probe pixels, the share of
        /// them that are leaves (left out when nothing drew) and the dead-tree pixels.
        /// </summary>
        static JObject ToJson(DateTime at, string platform, int width, int height,
            uint[] copies, uint[] leaves, uint[] dead, uint[] total)
        {
            var bands = new JObject();
            float near = 0f;
            for (int band = 0; band < Bands; band++)
            {
                float far = BandEnds[band];
                var entry = new JObject { ["copies"] = copies[band], ["px"] = total[band], ["deadPx"] = dead[band] };
                if (total[band] > 0) entry["leaf"] = Math.Round((double)leaves[band] / total[band], 3);
                bands[$"{near:0}-{far:0}"] = entry;
                near = far;
            }
            return new JObject
            {
                ["at"] = at.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                ["platform"] = platform,
                ["probe"] = $"{width}x{height}",
                ["bands"] = bands,
            };
        }

        public static string Describe(JObject sample)
        {
            var line = new StringBuilder($"Vegetation health (probe {sample["probe"]}, {sample["platform"]}):");
            bool first = true;
            foreach (var entry in (JObject)sample["bands"])
            {
                var band = (JObject)entry.Value;
                line.Append(first ? " " : "; ").Append(entry.Key).Append(" m ").Append(band["copies"]).Append(" copies, ")
                    .Append(band["px"]).Append(" px");
                // leaf is a fraction: 0.734 prints as "leaves 73 %". A band without it prints
                // "nothing drawn".
                line.Append(band["leaf"] != null ? $", leaves {(double)band["leaf"]*100:0} %" : ", nothing drawn");
                var deadPx = band["deadPx"];
                // Dead pixels are mentioned only when there are some.
                if (deadPx != null && (uint)deadPx > 0) line.Append(", dead trees ").Append(deadPx).Append(" px");
                first = false;
            }
            var flowers = sample["flowers"] as JObject;
            if (flowers != null)
            {
                line.Append("; flowers ").Append(flowers["items"]).Append(", ").Append(flowers["asCopies"]).Append(" as ")
                    .Append(flowers["copies"]).Append(" copies of ").Append(flowers["kinds"]).Append(" kinds");
                // Mentioned only when pastCeiling is present and above zero.
                if ((int?)flowers["pastCeiling"] is int over && over > 0) line.Append(", ").Append(over).Append(" past the ceiling");
            }
            return line.Append('.').ToString();
        }

        static void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            if (!Sampling(camera) || probeRecorded) return;
            // Enqueued before each render of the sample camera until TakeProbe marks it recorded.
            camera.GetUniversalAdditionalCameraData()?.scriptableRenderer?.EnqueuePass(probe);
        }

        static bool TakeProbe(Camera camera)
        {
            // Grants recording once per sample, and never while GPU allocations are being released
            // on quit.
            if (GpuAllocation.Quitting || !Sampling(camera) || probeRecorded) return false;
            probeRecorded = true;
            return true;
        }

        /// <summary>
        /// Builds the values Unity puts in _ZBufferParams, which turn raw depth into linear depth
        /// on either depth convention. With near 0.3 and far 1000, far/near is 3333.3, so reversed
        /// Z gives (3332.3, 1, 3.3323, 0.001).
        /// </summary>
        static Vector4 ZBufferParams(Camera camera)
        {
            float near = camera.nearClipPlane, far = camera.farClipPlane;
            if (SystemInfo.usesReversedZBuffer)
            {
                float f = -1 + far/near;
                return new Vector4(f, 1, f/far, 1/far);
            }
            float d = far/near;
            return new Vector4(1 - d, d, (1 - d)/far, d/far);
        }

        static VegetationHealth()
        {
            // Only the exact value "off" disables it; an absent argument leaves it on.
            LaunchOn = LaunchArguments.Value("-vegHealth") != "off";
            // An absent or unparseable value gives 300 s; a value under 20, such as 5, is raised
            // to 20.
            IntervalSeconds = float.TryParse(LaunchArguments.Value("-vegHealthSeconds"), NumberStyles.Float,
                                             CultureInfo.InvariantCulture, out var seconds) ? Mathf.Max(20f, seconds) : 300f;
            decidedFrame = -1;
            siteSince = -1;
        }

        sealed class Sample
        {
            /// <summary>
            /// expected is raised by ExpectCopies and received by CopiesCounted; the sample can
            /// finish only when received reaches expected.
            /// </summary>
            public int frame, expected, received;
            public int width, height;
            public double startedAt;
            /// <summary>
            /// Nine pixel counts, three per band; null until the pixel readback arrives.
            /// </summary>
            public uint[] pixels;
            public readonly uint[] copies = new uint[Bands];
        }

        sealed class ProbePass : ScriptableRenderPass
        {
            /// <summary>
            /// Written into the buffer before each dispatch, so counts never carry over from an
            /// earlier sample.
            /// </summary>
            static readonly uint[] Zeros = new uint[Bands*3];

            ShaderTagId tag;
            /// <summary>
            /// Created on first recording and reused; ReleasePixels frees it on quit.
            /// </summary>
            GraphicsBuffer pixels;

            public void ReleasePixels()
            {
                pixels?.Release();
                pixels = null;
            }

            public ProbePass()
            {
                // Runs after opaques, so the shadow and SSAO textures exist for the forward shader
                // it draws with.
                renderPassEvent = RenderPassEvent.AfterRenderingOpaques;
                profilingSampler = new ProfilingSampler("Vegetation health probe");
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                var cameraData = frameData.Get<UniversalCameraData>();
                var camera = cameraData.camera;
                if (!TakeProbe(camera)) return;

                var resources = frameData.Get<UniversalResourceData>();
                var rendering = frameData.Get<UniversalRenderingData>();
                var lights = frameData.Get<UniversalLightData>();
                const int Divisor = 4;
                var descriptor = cameraData.cameraTargetDescriptor;
                // A quarter of the camera width, held to 16 to 480, with height keeping the
                // aspect. For 1920x1080: 480 wide, round(1080*480/1920) = 270 high. 3840x2160 also
                // gives 480x270.
                int width = Mathf.Clamp(descriptor.width/Divisor, 16, 480);
                int height = Mathf.Clamp(Mathf.RoundToInt(descriptor.height*(float)width/Mathf.Max(1, descriptor.width)), 16, 480);

                // Draws the opaque UniversalForward renderers that pass both masks into a fresh
                // colour and depth target. Only the depth handle is returned, for the count pass.
                TextureHandle Draw(string name, int layers, uint renderingLayers)
                {
                    var color = renderGraph.CreateTexture(new TextureDesc(width, height, false, false)
                    {
                        format = GraphicsFormat.R8G8B8A8_UNorm,
                        name = "Vegetation health " + name,
                        clearBuffer = true,
                        clearColor = Color.clear,
                    });
                    var depth = renderGraph.CreateTexture(new TextureDesc(width, height, false, false)
                    {
                        format = GraphicsFormat.D32_SFloat,
                        name = "Vegetation health depth " + name,
                        clearBuffer = true,
                    });

                    using (var pass = renderGraph.AddRasterRenderPass<DrawData>("Vegetation health probe " + name, out var data, profilingSampler))
                    {
                        pass.UseAllGlobalTextures(true);
                        pass.SetRenderAttachment(color, 0);
                        pass.SetRenderAttachmentDepth(depth);
                        // These are declared only when valid, because the forward shader may
                        // sample them.
                        if (resources.mainShadowsTexture.IsValid()) pass.UseTexture(resources.mainShadowsTexture);
                        if (resources.additionalShadowsTexture.IsValid()) pass.UseTexture(resources.additionalShadowsTexture);
                        if (resources.ssaoTexture.IsValid()) pass.UseTexture(resources.ssaoTexture);

                        var settings = RenderingUtils.CreateDrawingSettings(tag, rendering, cameraData, lights, cameraData.defaultOpaqueSortFlags);
                        var filtering = new FilteringSettings(RenderQueueRange.opaque, layers, renderingLayers, 0);
                        data.list = renderGraph.CreateRendererList(new RendererListParams(rendering.cullResults, settings, filtering));
                        pass.UseRendererList(data.list);

                        // The colour target is never read, so culling is turned off to keep the
                        // draw.
                        pass.AllowPassCulling(false);
                        pass.AllowGlobalStateModification(true);
                        pass.SetRenderFunc((DrawData d, RasterGraphContext context) => context.cmd.DrawRendererList(d.list));
                    }
                    return depth;
                }

                // Made on first recording, not in the constructor, and kept for later samples.
                if (tag == default) tag = new ShaderTagId("UniversalForward");
                pixels ??= new GraphicsBuffer(GraphicsBuffer.Target.Structured, Bands*3, 4) { name = "Vegetation health pixels" };
                var count = renderGraph.ImportBuffer(pixels);
                // A draws every culled layer except 29 with the ProbeA rendering bit; B and C both
                // draw layer 29, B without the ProbeDead bit and C with it.
                var depthA = Draw("A", camera.cullingMask & ~(int)ProbeDead, ProbeA);
                var depthB = Draw("B", (int)ProbeDead, uint.MaxValue & ~ProbeDead);
                var depthC = Draw("C", (int)ProbeDead, ProbeDead);

                using (var countPass = renderGraph.AddComputePass<CountData>("Vegetation health probe: count", out var countData, profilingSampler))
                {
                    countData.shader = shader;
                    countData.kernel = shader.FindKernel("HealthCount");
                    countData.a = depthA;
                    countData.b = depthB;
                    countData.c = depthC;
                    countData.pixels = pixels;
                    countData.width = width;
                    countData.height = height;
                    countData.z = ZBufferParams(camera);
                    // The raw depth of the far plane: 0 on reversed Z and 1 otherwise.
                    countData.clear = SystemInfo.usesReversedZBuffer ? 0f : 1f;
                    countPass.UseTexture(depthA);
                    countPass.UseTexture(depthB);
                    countPass.UseTexture(depthC);
                    countPass.UseBuffer(count, AccessFlags.ReadWrite);
                    countPass.AllowPassCulling(false);
                    countPass.SetRenderFunc((CountData d, ComputeGraphContext context) =>
                    {
                        var cmd = context.cmd;
                        cmd.SetBufferData(d.pixels, Zeros);
                        cmd.SetComputeVectorParam(d.shader, "_HealthBands", BandEnds);
                        cmd.SetComputeVectorParam(d.shader, "_HealthZ", d.z);
                        cmd.SetComputeFloatParam(d.shader, "_HealthClear", d.clear);
                        cmd.SetComputeIntParams(d.shader, "_HealthSize", new[] { d.width, d.height });
                        cmd.SetComputeTextureParam(d.shader, d.kernel, "_HealthDepthA", d.a);
                        cmd.SetComputeTextureParam(d.shader, d.kernel, "_HealthDepthB", d.b);
                        cmd.SetComputeTextureParam(d.shader, d.kernel, "_HealthDepthC", d.c);
                        cmd.SetComputeBufferParam(d.shader, d.kernel, "_HealthPixels", d.pixels);
                        // Eight-by-eight thread groups, rounded up: 480x270 dispatches 60 by 34
                        // groups.
                        cmd.DispatchCompute(d.shader, d.kernel, (d.width + 7) >> 3, (d.height + 7) >> 3, 1);
                    });
                }

                // An unsafe pass is used because it can reach the native command buffer for
                // RequestAsyncReadback. Reading count makes it run after the count pass has
                // written.
                using (var readPass = renderGraph.AddUnsafePass<ReadData>("Vegetation health probe: read-back", out var readData, profilingSampler))
                {
                    readData.pixels = pixels;
                    // The frame is captured at recording time, so the callback answers for the
                    // sample that was open then, even if it arrives frames later.
                    readData.frame = Time.frameCount;
                    readData.width = width;
                    readData.height = height;
                    readPass.UseBuffer(count, AccessFlags.Read);
                    readPass.AllowPassCulling(false);
                    readPass.SetRenderFunc((ReadData d, UnsafeGraphContext context) =>
                    {
                        int frame = d.frame, w = d.width, h = d.height;
                        CommandBufferHelpers.GetNativeCommandBuffer(context.cmd).RequestAsyncReadback(d.pixels,
                            (AsyncGPUReadbackRequest request) => PixelsCounted(frame, w, h, request));
                    });
                }
            }

            sealed class DrawData { public RendererListHandle list; }

            sealed class CountData
            {
                public ComputeShader shader;
                public int kernel, width, height;
                public TextureHandle a, b, c;
                public GraphicsBuffer pixels;
                public Vector4 z;
                public float clear;
            }

            sealed class ReadData { public GraphicsBuffer pixels; public int frame, width, height; }
        }
    }
}
