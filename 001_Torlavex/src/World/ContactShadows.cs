/*
 * Computes sunlight contact shadows for the player's camera and publishes related grass and leaf
 * shading values to shaders, with every tuning value read once from launch options into static
 * fields. A startup hook sends the vegetation values as shader globals and subscribes to camera
 * begin and end events. For each qualifying camera, Begin zeroes the lit-pass switch, loads the
 * material lazily and enqueues one shared render pass. That pass records an optional caster depth
 * pass, a ray-march pass and an optional smoothing pass, and turns the switch back on only after
 * the final texture is written. End optionally logs shadow texel sizes when they change.
 */
using System.Globalization;
using Torlavex;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Torlavex.World
{
    // Screen-space contact shadows for sunlight.
    //
    // Runs just after the depth prepass on the player's camera. It marches a short
    // ray toward the light through the camera depth, and through an own depth of
    // the casters that draw the contact-depth pass. The result goes out as a global
    // texture that the lit shaders read. An optional second pass smooths the traced
    // result first.
    public static class ContactShadows
    {
        // -contactShadows <off|on> overrides, mirroring the feature's other read-once overrides.
        public static bool Enabled =
            LaunchArguments.Value("-contactShadows") is { } s ? s != "off" : !QualityTier.Mobile;

        // World metres to march along the light.
        public static float Length = Number("-contactShadowLength", 0.4f);

        /// <summary>
        /// The value is truncated toward zero before clamping, so "12.7" gives 12, and anything
        /// below 1 or above 64 lands on 1 or 64.
        /// </summary>
        public static int Steps = Mathf.Clamp((int)Number("-contactShadowSteps", 12), 1, 64);
        public static float Thickness = Number("-contactShadowThickness", 0.03f);
        public static float PlaneBias = Number("-contactShadowBias", 0.006f);
        public static float Strength = Mathf.Clamp01(Number("-contactShadowStrength", 0.75f));
        /// <summary>
        /// The fraction is held between 0 and 0.99.
        /// </summary>
        public static float FadeFrom = Mathf.Clamp(Number("-contactShadowFadeFrom", 0.25f), 0f, 0.99f);

        public static float GrassShadowRange = Number("-grassShadowRange", 14f);
        public static float GrassShadowThin = Mathf.Clamp01(Number("-grassShadowThin", 0f));

        public static float BladeShade = QualityTier.Mobile ? 0f : Mathf.Clamp01(Number("-grassBladeShade", 1f));
        public static float BladeBand = Mathf.Clamp(Number("-grassBladeBand", 0.08f), 0.01f, 0.5f);
        public static float BladeHeight = Mathf.Clamp(Number("-grassBladeHeight", 0.5f), 0f, 2f);
        /// <summary>
        /// The default is the constant FadeStart (120). Constants have no initialisation order, so
        /// this is always set, and the result never drops below 1.
        /// </summary>
        public static float BladeFade = Mathf.Max(Number("-grassBladeFade", FadeStart), 1f);

        public static float BladeFill = Mathf.Clamp01(Number("-grassBladeFill", 0.3f));
        public static float BladeAnchor = Mathf.Clamp(Number("-grassBladeAnchor", 0.35f), 0f, 2f);

        public static float LeafFill = Mathf.Clamp01(Number("-leafCardFill", 0.3f));

        /// <summary>
        /// True only when the value is exactly "rung". A missing flag or any other value leaves it
        /// false.
        /// </summary>
        public static readonly bool TermTentByRung = LaunchArguments.Value("-shadeTermTent") == "rung";

        // Mobile pins 0.4.
        public static float VegShadowLift = QualityTier.Mobile
            ? 0.4f : Mathf.Clamp(Number("-vegShadowLift", 0.4f), 0f, 0.4f);

        /// <summary>
        /// Like BladeShade, this is pinned to 0 on mobile regardless of the option.
        /// </summary>
        public static float LeafShade = QualityTier.Mobile ? 0f : Mathf.Clamp01(Number("-leafCardShade", 1f));
        public static float LeafBand = Mathf.Clamp(Number("-leafCardBand", 0.1f), 0.01f, 0.5f);
        public static float LeafCells = Mathf.Max(Number("-leafCardCells", 4f), 0f);

        public static float LeafFade = Mathf.Max(Number("-leafCardFade", 30f), 1f);
        /// <summary>
        /// The code checks for "grid", "frame" and "none". Any other value takes the non-grid path
        /// in Smooth and in the _ContactLeaf.w flag.
        /// </summary>
        static readonly string Jitter = LaunchArguments.Value("-contactShadowJitter") ?? "grid";

        public static float Front = Number("-contactShadowFront", 0.015f);

        /// <summary>
        /// Casters are on unless the value is exactly "off", so a missing flag keeps them on.
        /// </summary>
        public static bool GrassCasts = LaunchArguments.Value("-contactShadowGrass") != "off";

        public static float OnGrass = Mathf.Clamp01(Number("-contactShadowOnGrass", 0f));

        public static float LeafDensity = Mathf.Max(Number("-contactShadowLeafDensity", 3.5f), 0f);

        public static float LeafNear = Mathf.Max(Number("-contactShadowLeafNear", 3f), 0f);
        /// <summary>
        /// Together with LeafNear, this sets a reciprocal range sent to the shader. With the
        /// defaults 3 and 8, that is 1/5 = 0.2. It is 0 when Far is not above Near.
        /// </summary>
        public static float LeafFar = Mathf.Max(Number("-contactShadowLeafFar", 8f), 0f);
        public static float OnFoliage = Mathf.Clamp01(Number("-contactShadowOnFoliage", 1f));
        public const float FadeStart = 120f, FadeEnd = 200f;
        /// <summary>
        /// An explicit value other than "off" turns smoothing on. Without the flag, smoothing
        /// follows the jitter mode and is on only for "grid". Jitter is declared above, so static
        /// initialisers have already set it here.
        /// </summary>
        static readonly bool Smooth =
            (LaunchArguments.Value("-contactShadowSmooth") is { } t ? t != "off" : Jitter == "grid");
        /// <summary>
        /// The flag only has to be present. Its value is ignored.
        /// </summary>
        static readonly bool TexelLog = LaunchArguments.Value("-shadowTexelLog") != null;
        static readonly int ParamsId = Shader.PropertyToID("_TorlavexContactShadowParams");
        static readonly int TextureId = Shader.PropertyToID("_TorlavexContactShadow");
        static readonly int DepthId = Shader.PropertyToID("_ContactDepth");
        static readonly int GrassDepthId = Shader.PropertyToID("_ContactGrassDepth");
        static readonly int RayId = Shader.PropertyToID("_ContactRay");
        static readonly int TuneId = Shader.PropertyToID("_ContactTune");
        static readonly int FadeId = Shader.PropertyToID("_ContactFade");
        static readonly int LeafId = Shader.PropertyToID("_ContactLeaf");
        static readonly int RawId = Shader.PropertyToID("_ContactRaw");

        /// <summary>
        /// Created on the first qualifying camera and reused afterwards. The single pass instance
        /// is shared by every camera, and lastTexels holds the last logged line.
        /// </summary>
        static Material material;
        static Pass pass;
        static string lastTexels;

        /// <summary>
        /// Parsing uses the invariant culture, so "0.4" reads the same on any system locale. A
        /// missing or unparsable value returns the fallback.
        /// </summary>
        static float Number(string name, float fallback) =>
            float.TryParse(LaunchArguments.Value(name), NumberStyles.Float,
                           CultureInfo.InvariantCulture, out var v) ? v : fallback;

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so the globals and event
        /// handlers exist before any camera renders.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            // Removing before adding keeps exactly one subscription even if Hook runs more than
            // once in a session.
            RenderPipelineManager.beginCameraRendering -= Begin;
            RenderPipelineManager.beginCameraRendering += Begin;
            RenderPipelineManager.endCameraRendering -= End;
            RenderPipelineManager.endCameraRendering += End;
            // These globals are set once, because their source values are read once at startup and
            // never change here.
            Shader.SetGlobalFloat("_GrassShadowRange", GrassShadowRange);
            Shader.SetGlobalFloat("_GrassShadowThin", GrassShadowThin);
            Shader.SetGlobalVector("_GrassBladeShade",
                new Vector4(BladeShade, BladeBand, BladeHeight, BladeFade));
            Shader.SetGlobalVector("_VegLeafShade",
                new Vector4(LeafShade, LeafBand, LeafCells, LeafFade));
            Shader.SetGlobalVector("_GrassBladeFill", new Vector4(BladeFill, BladeAnchor, 0f, 0f));
            Shader.SetGlobalVector("_VegLeafFill", new Vector4(LeafFill, 0f, 0f, 0f));

            Shader.SetGlobalFloat("_TorlavexTermTentByRung", TermTentByRung ? 1f : 0f);
            // Sent as a cut from 0.4. The default or mobile lift of 0.4 gives 0, and a lift of 0.1
            // gives 0.3.
            Shader.SetGlobalFloat("_VegShadowLiftCut", 0.4f - VegShadowLift);
        }

        static void Begin(ScriptableRenderContext context, Camera camera)
        {
            // Zero disables the fetch in the lit pass, so every other view is untouched.
            Shader.SetGlobalVector(ParamsId, Vector4.zero);
            // The player's view only.
            if (!Enabled || camera == null || !ShotCamera.IsViewer(camera) || camera.cameraType != CameraType.Game)
                return;
            // While this vegetation range reports Skipping, the pass is not enqueued, so the
            // params stay zero for this camera.
            if (Torlavex.Vegetation.AmbientOcclusionRange.Skipping) return;
            if (material == null)
            {
                var shader = Resources.Load<Shader>("ContactShadow/ContactShadow");
                // A missing shader switches the feature off for the rest of the session, so the
                // error is logged only once.
                if (shader == null)
                {
                    Debug.LogError("Contact shadows: Resources/ContactShadow/ContactShadow.shader is missing; the sun keeps its shadow map alone.");
                    Enabled = false;
                    return;
                }
                // HideAndDontSave keeps the runtime material out of the hierarchy and out of saved
                // scenes.
                material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
            // Only URP cameras with a renderer can take the pass. Others keep the zeroed params.
            if (!camera.TryGetComponent(out UniversalAdditionalCameraData data) || data.scriptableRenderer == null)
                return;
            // The pass is created once and queued two events after the prepasses, so the camera
            // depth texture already exists when it records.
            pass ??= new Pass { renderPassEvent = RenderPassEvent.AfterRenderingPrePasses + 2 };
            // Recomputed per camera because the pass object is shared. Per-frame jitter is used
            // only with "frame" mode and temporal antialiasing on this camera.
            pass.temporal = Jitter == "frame" && data.antialiasing == AntialiasingMode.TemporalAntiAliasing;
            // Depth only: Normal would force the URP depth-normals prepass on.
            pass.ConfigureInput(ScriptableRenderPassInput.Depth);
            // Enqueuing happens every frame, because URP passes are queued per camera per frame.
            data.scriptableRenderer.EnqueuePass(pass);
        }

        // Logs the shadow texel size per cascade and at a few ranges, whenever it changes (read-only diagnostics).
        static void End(ScriptableRenderContext context, Camera camera)
        {
            // Logs only for the main camera, only when the flag is present and only under a URP
            // asset.
            if (!TexelLog || camera != Camera.main || GraphicsSettings.currentRenderPipeline is not UniversalRenderPipelineAsset asset)
                return;
            // _CascadeShadowSplitSphereRadii holds each cascade sphere's squared radius.
            var spheres = Shader.GetGlobalVector("_CascadeShadowSplitSphereRadii");
            var size = Shader.GetGlobalVector("_MainLightShadowmapSize");
            int cascadeCount = asset.shadowCascadeCount;
            // With more than one cascade the map is split into half-width tiles, so a 4096-wide
            // map gives 2048-texel tiles.
            float tile = cascadeCount == 1 ? size.z : size.z / 2f;
            string log = $"Shadow texels: map {size.z:0}x{size.w:0}, {cascadeCount} cascades, tile {tile:0}, distance {asset.shadowDistance:0.#} m, fov {camera.fieldOfView:0.#}";
            var centres = new[]
            {
                Shader.GetGlobalVector("_CascadeShadowSplitSpheres0"), Shader.GetGlobalVector("_CascadeShadowSplitSpheres1"),
                Shader.GetGlobalVector("_CascadeShadowSplitSpheres2"), Shader.GetGlobalVector("_CascadeShadowSplitSpheres3"),
            };
            // The texel size is the sphere diameter over the tile width, in centimetres. A squared
            // radius of 100 gives a 10 m radius, and 20 m over 2048 texels is about 0.98 cm.
            for (int k = 0; k < cascadeCount; k++)
                log += $"; cascade {k}: radius {Mathf.Sqrt(spheres[k]):0.##} m, texel {2f * Mathf.Sqrt(spheres[k]) / tile * 100:0.##} cm";
            foreach (float dist in new[] { 2f, 10f, 30f })
            {
                var point = camera.transform.position + camera.transform.forward * dist;
                int found = -1;
                // The first cascade whose sphere contains the point wins, and the loop stops
                // there. A point outside all spheres reports no cascade.
                for (int k = 0; k < cascadeCount && found < 0; k++)
                    if (((Vector3)centres[k] - point).sqrMagnitude < spheres[k]) found = k;
                log += found < 0 ? $"; at {dist:0} m: no cascade"
                                 : $"; at {dist:0} m: cascade {found}, texel {2f * Mathf.Sqrt(spheres[found]) / tile * 100:0.##} cm";
            }
            // The log line is written only when its text differs from the previous one, so a
            // steady setup logs once.
            if (log == lastTexels) return;
            lastTexels = log;
            Debug.Log(log);
        }

        /// <summary>
        /// The block and the grass tag are kept across frames and cameras. Per-frame values travel
        /// in the pass data objects.
        /// </summary>
        sealed class Pass : ScriptableRenderPass
        {
            public bool temporal;
            MaterialPropertyBlock block;
            ShaderTagId grassTag;

            sealed class GrassData
            {
                public RendererListHandle list;
            }

            sealed class PassData
            {
                public Material material;
                public MaterialPropertyBlock block;
                public TextureHandle depth;
                public TextureHandle grass;
                public Vector4 ray;
                public Vector4 tune;
                public Vector4 fade;
            }

            sealed class SmoothData
            {
                public Material material;
                public MaterialPropertyBlock block;
                public TextureHandle raw;
            }

            // URP 17 render graph; the traced texture is published as a global after the last pass that writes it.
            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                var resources = frameData.Get<UniversalResourceData>();
                var camera = frameData.Get<UniversalCameraData>();
                var depth = resources.cameraDepthTexture;
                // Without camera depth or a loaded material nothing is recorded. The params then
                // stay zero from Begin, and the lit pass skips the fetch.
                if (!depth.IsValid() || ContactShadows.material == null)
                    return;

                var descriptor = camera.cameraTargetDescriptor;
                // The shadow target copies the camera size but drops depth and MSAA, because a
                // full-screen draw writes it as plain colour.
                descriptor.graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
                descriptor.depthStencilFormat = GraphicsFormat.None;
                descriptor.msaaSamples = 1;
                var shadowTarget = UniversalRenderer.CreateRenderGraphTexture(renderGraph, descriptor,
                    "_TorlavexContactShadow", false, FilterMode.Bilinear, TextureWrapMode.Clamp);
                // When grass does not cast, the camera depth stands in, so the grass depth slot is
                // never left unbound.
                var grassTex = depth;
                if (ContactShadows.GrassCasts)
                {
                    // Own depth over every opaque that draws the contact-depth pass.
                    var rendering = frameData.Get<UniversalRenderingData>();
                    var lighting = frameData.Get<UniversalLightData>();
                    var grassDescriptor = camera.cameraTargetDescriptor;
                    grassDescriptor.graphicsFormat = GraphicsFormat.None;
                    grassDescriptor.depthStencilFormat = GraphicsFormat.D32_SFloat;
                    grassDescriptor.msaaSamples = 1;
                    // The caster depth is cleared on creation and point-filtered, so pixels with
                    // no caster keep the cleared depth.
                    grassTex = UniversalRenderer.CreateRenderGraphTexture(renderGraph, grassDescriptor,
                        "_TorlavexContactGrassDepth", true, FilterMode.Point, TextureWrapMode.Clamp);
                    using (var grass = renderGraph.AddRasterRenderPass<GrassData>(
                        "Contact shadows: grass depth", out var grassData))
                    {
                        grassTag = new ShaderTagId("TorlavexContactDepth");
                        var draw = RenderingUtils.CreateDrawingSettings(grassTag, rendering, camera, lighting,
                            camera.defaultOpaqueSortFlags);
                        // Only the opaque queue is drawn, and only layers the camera itself
                        // renders.
                        var filter = new FilteringSettings(RenderQueueRange.opaque, camera.camera.cullingMask);
                        grassData.list = renderGraph.CreateRendererList(
                            new RendererListParams(rendering.cullResults, draw, filter));
                        grass.UseRendererList(grassData.list);
                        grass.UseAllGlobalTextures(true);
                        grass.SetRenderAttachmentDepth(grassTex, AccessFlags.Write);
                        grass.AllowGlobalStateModification(true);
                        // The pass is never culled, even though its only reader is the trace pass.
                        grass.AllowPassCulling(false);
                        grass.SetRenderFunc((GrassData d, RasterGraphContext context) =>
                            context.cmd.DrawRendererList(d.list));
                    }
                }
                // Without smoothing, the trace writes the published target directly. With
                // smoothing, it writes a two-channel 16-bit raw texture that the smooth pass
                // reads.
                var final = shadowTarget;
                if (ContactShadows.Smooth)
                {
                    // The descriptor is a struct copy, so this change leaves the already created
                    // shadow target unaffected.
                    descriptor.graphicsFormat = GraphicsFormat.R16G16_UNorm;
                    final = UniversalRenderer.CreateRenderGraphTexture(renderGraph, descriptor,
                        "_TorlavexContactRaw", false, FilterMode.Bilinear, TextureWrapMode.Clamp);
                }
                if (block == null)
                    block = new MaterialPropertyBlock();
                using (var pass = renderGraph.AddRasterRenderPass<PassData>(
                    "Contact shadows", out var passData))
                {
                    passData.material = ContactShadows.material;
                    passData.block = block;
                    passData.depth = depth;
                    passData.grass = grassTex;
                    // x is the march length, y turns jitter on unless the mode is "none", z is
                    // Front and w is OnGrass.
                    passData.ray = new Vector4(ContactShadows.Length,
                        ContactShadows.Jitter == "none" ? 0f : 1f, ContactShadows.Front, ContactShadows.OnGrass);
                    // w cycles through 0 to 7 only in temporal mode, for example frame 1003 gives
                    // 3. Otherwise it stays 0.
                    passData.tune = new Vector4(ContactShadows.Steps, ContactShadows.Thickness, ContactShadows.PlaneBias,
                        temporal ? Time.frameCount % 8 : 0);
                    passData.fade = new Vector4(ContactShadows.FadeStart, ContactShadows.FadeEnd,
                        ContactShadows.Strength, ContactShadows.FadeFrom);
                    pass.UseTexture(depth, AccessFlags.Read);
                    if (ContactShadows.GrassCasts)
                        pass.UseTexture(grassTex, AccessFlags.Read);
                    pass.SetRenderAttachment(final, 0, AccessFlags.Write);
                    pass.AllowGlobalStateModification(true);
                    pass.AllowPassCulling(false);
                    // Without smoothing, the texture is published as a global right after this
                    // pass. Otherwise publishing waits for the smooth pass.
                    if (!ContactShadows.Smooth)
                        pass.SetGlobalTextureAfterPass(shadowTarget, ContactShadows.TextureId);
                    pass.SetRenderFunc((PassData d, RasterGraphContext context) =>
                    {
                        // The properties are set inside the render function, where the texture
                        // handles refer to real textures. The shared block is overwritten for each
                        // camera.
                        d.block.SetTexture(ContactShadows.DepthId, d.depth);
                        d.block.SetTexture(ContactShadows.GrassDepthId, d.grass);
                        d.block.SetVector(ContactShadows.RayId, d.ray);
                        d.block.SetVector(ContactShadows.TuneId, d.tune);
                        d.block.SetVector(ContactShadows.FadeId, d.fade);
                        // _ContactLeaf.w is 1 under the grid jitter, else 0.
                        float domain = ContactShadows.Jitter == "grid" ? 1f : 0f;
                        d.block.SetVector(ContactShadows.LeafId, new Vector4(ContactShadows.LeafDensity, ContactShadows.LeafNear,
                            ContactShadows.LeafFar > ContactShadows.LeafNear ? 1f / (ContactShadows.LeafFar - ContactShadows.LeafNear) : 0f, domain));
                        // Draws one three-vertex full-screen triangle with material pass 0, so no
                        // mesh is needed.
                        context.cmd.DrawProcedural(Matrix4x4.identity, d.material, 0, MeshTopology.Triangles, 3, 1, d.block);
                        // Setting params.x to 1 turns the lit-pass fetch back on only after the
                        // texture is written. params.y carries OnFoliage.
                        if (!ContactShadows.Smooth)
                            context.cmd.SetGlobalVector(ContactShadows.ParamsId,
                                new Vector4(1f, ContactShadows.OnFoliage, 0f, 0f));
                    });
                }
                if (!ContactShadows.Smooth)
                    return;

                using (var smooth = renderGraph.AddRasterRenderPass<SmoothData>(
                    "Contact shadows: smooth", out var smoothData))
                {
                    smoothData.material = ContactShadows.material;
                    smoothData.block = block;
                    // Material pass 1 reads the raw trace and writes the published target. It then
                    // sets the same params, so lit shaders read only the smoothed result.
                    smoothData.raw = final;
                    smooth.UseTexture(final, AccessFlags.Read);
                    smooth.SetRenderAttachment(shadowTarget, 0, AccessFlags.Write);
                    smooth.AllowGlobalStateModification(true);
                    smooth.AllowPassCulling(false);
                    smooth.SetGlobalTextureAfterPass(shadowTarget, ContactShadows.TextureId);
                    smooth.SetRenderFunc((SmoothData d, RasterGraphContext context) =>
                    {
                        d.block.SetTexture(ContactShadows.RawId, d.raw);
                        context.cmd.DrawProcedural(Matrix4x4.identity, d.material, 1, MeshTopology.Triangles, 3, 1, d.block);
                        context.cmd.SetGlobalVector(ContactShadows.ParamsId,
                            new Vector4(1f, ContactShadows.OnFoliage, 0f, 0f));
                    });
                }
            }
        }
    }
}
