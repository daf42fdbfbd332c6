/*
 * Adds the vegetation's depth to each cascade of the main light's shadow atlas after URP has drawn
 * its own casters. FillSpheres widens URP's culling spheres into Spheres, for culling the
 * vegetation per cascade, and RecordRenderGraph records a raster pass whose Render loops over the
 * cascades. For each drawn slice, Render sets bias, light and matrix globals, then calls
 * VegetationRenderer.DrawShadowCascade. RecordRenderGraph then restores the camera's properties
 * through a reflected URP method. Enabled gates every entry point, and a missing internal turns
 * the whole pass off.
 */
using System;
using System.Reflection;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering.RenderGraphModule;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Draws the vegetation into the main light's shadow cascades, one cascade at a time, with URP's
    /// own slice matrices. Each cascade's culling sphere is widened by a share of its radius plus
    /// <see cref="MarginMeters"/> metres and published in <see cref="Spheres"/> for the vegetation's culling.
    ///
    /// If URP's internals this relies on are missing, nothing runs and URP's own cascades are kept
    /// (<see cref="ShadowGridAnchor.CascadesReachable"/>).
    ///
    /// Enabled by default; the command line <c>-vegetationShadowPass off</c> falls back to URP's cascades.
    /// </summary>
    public sealed class VegetationShadowPass : ScriptableRenderPass
    {
        /// <summary>URP's cascade cap.</summary>
        public const int MaxCascades = 4;

        /// <summary>Safety margin of a culling sphere: a share of its radius plus a floor in metres.</summary>
        private const float MarginShare = 0.05f;
        /// <summary>
        /// Added after the share, so even tiny spheres grow by at least this much.
        /// </summary>
        private const float MarginMeters = 1f;

        /// <summary>The launch argument, read once.</summary>
        public static bool LaunchEnabled = LaunchArguments.Value("-vegetationShadowPass") != "off";

        /// <summary>
        /// Every condition must hold, and Reachable is evaluated last, so its error is only logged
        /// once the other conditions pass.
        /// </summary>
        public static bool Enabled { get {
            return LaunchEnabled && VegetationCullFeature.Present
                && VegetationRenderer.SeparateCullPasses && Reachable();
        } }

        /// <summary>The spheres the cascades' vegetation is culled against, one per cascade, packed.
        /// Filled in <see cref="FillSpheres"/>.</summary>
        public static readonly Vector4[] Spheres = new Vector4[MaxCascades];

        /// <summary>
        /// Static, so the missing-internals error appears at most once per loaded domain.
        /// </summary>
        private static bool reportedMissing;

        /// <summary>
        /// One block per pass instance, handed through PassData to every cascade's draw.
        /// </summary>
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        private static readonly int ShadowBiasId = Shader.PropertyToID("_ShadowBias");

        private static readonly int LightDirectionId = Shader.PropertyToID("_LightDirection");
        private static readonly int LightPositionId = Shader.PropertyToID("_LightPosition");
        /// <summary>
        /// Render turns this keyword off once before drawing the cascades and does not turn it back
        /// on.
        /// </summary>
        private static readonly GlobalKeyword CastingPunctual = GlobalKeyword.Create("_CASTING_PUNCTUAL_LIGHT_SHADOW");

        /// <summary>
        /// SetShadowMatrices writes these by hand, in the GPU's convention.
        /// </summary>
        private static readonly int ProjectionId = Shader.PropertyToID("glstate_matrix_projection");
        private static readonly int InverseProjectionId = Shader.PropertyToID("unity_MatrixInvP");
        private static readonly int ViewProjectionId = Shader.PropertyToID("unity_MatrixVP");
        private static readonly int InverseViewProjectionId = Shader.PropertyToID("unity_MatrixInvVP");

        /// <summary>
        /// Filled at record time in RecordRenderGraph and read only when the graph executes Render.
        /// </summary>
        private sealed class PassData
        {
            public ShadowSliceData[] slices;
            public int cascades;
            public int lightIndex;
            public VisibleLight light;
            public UniversalShadowData shadowData;
            public MaterialPropertyBlock block;
        }

        // URP's method, looked up once and bound to the instance it is given:
        // ScriptableRenderer.SetupRenderGraphCameraProperties(renderGraph, target), which restores the
        // camera's properties after the shadow matrices were set. Null when URP has no such method.
        private static Action<ScriptableRenderer, RenderGraph, TextureHandle> SetupCameraDelegate()
        {
            // Matches only a non-public instance method with exactly this parameter list;
            // otherwise method is null.
            var method = typeof(ScriptableRenderer).GetMethod("SetupRenderGraphCameraProperties",
                BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(RenderGraph), typeof(TextureHandle) }, null);
            // With throwOnBindFailure false, a signature that cannot bind yields null instead of
            // an exception; the open delegate takes the renderer as its first argument.
            return method != null ? (Action<ScriptableRenderer, RenderGraph, TextureHandle>)
                Delegate.CreateDelegate(typeof(Action<ScriptableRenderer, RenderGraph, TextureHandle>),
                    method, false) : null;
        }

        /// <summary>
        /// Resolved once, when the type is initialized; Reachable treats null as unreachable.
        /// </summary>
        private static readonly Action<ScriptableRenderer, RenderGraph, TextureHandle> SetupCamera = SetupCameraDelegate();

        public VegetationShadowPass()
        {
            // Runs after URP's shadow casters, so the atlas already holds their depth and this
            // pass only adds to it.
            renderPassEvent = RenderPassEvent.AfterRenderingShadows;
            profilingSampler = new ProfilingSampler("Vegetation shadows");
        }

        /// <summary>Whether URP's cascades and camera setup can be reached; reports once when not.</summary>
        private static bool Reachable()
        {
            // Both the cascade fields and the camera-setup method are required; missing either
            // disables everything.
            if (ShadowGridAnchor.CascadesReachable && SetupCamera != null) return true;
            if (!reportedMissing) Debug.LogError(
                "Vegetation shadows: URP has no m_MainLightShadowCasterPass, m_CascadeSlices or SetupRenderGraphCameraProperties"
                + " (a URP update?). URP draws the vegetation's shadows into every cascade, as before (Vegetation/VegetationShadowPass.cs).");
            reportedMissing = true;
            return false;
        }

        private static ShadowSliceData[] Slices(ScriptableRenderer renderer)
        {
            return ShadowGridAnchor.CascadeSlices(renderer);
        }

        /// <summary>Whether URP set this slice up to be drawn.</summary>
        private static bool Drawn(in ShadowSliceData slice)
        {
            // A slice URP left unset has zero resolution or an identity projection and is skipped.
            return slice.resolution > 0 && !slice.projectionMatrix.isIdentity;
        }

        /// <summary>
        /// Fills <see cref="Spheres"/> from URP's cascade slices, each culling sphere widened by the
        /// margin. Cleared first, so cascades that are off or not drawn keep a zero sphere.
        /// </summary>
        public static void FillSpheres(ScriptableRenderer renderer, int cascades)
        {
            // Cleared before any early return, so a disabled or failed frame never leaves last
            // frame's spheres behind.
            Array.Clear(Spheres, 0, MaxCascades);
            if (cascades <= 0 || !Enabled) return;
            var slices = Slices(renderer);
            if (slices == null) return;
            // Bounded by all three counts: for example, 4 cascades with 2 slices visits only c = 0
            // and 1.
            for (var c = 0; c < Mathf.Min(cascades, slices.Length, MaxCascades); c++)
            {
                if (!Drawn(in slices[c])) continue;
                var s = slices[c].splitData.cullingSphere;
                // A sphere with zero or negative radius stays zero.
                if (s.w <= 0f) continue;
                // Example: radius 40 becomes 40 + 40 × 0.05 + 1 = 43.
                s.w += s.w * MarginShare + MarginMeters;
                Spheres[c] = s;
            }
        }

        public static void ClearSpheres()
        {
            Array.Clear(Spheres, 0, MaxCascades);
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            // VegetationRenderer.ShadowsOff skips recording entirely, including the camera restore
            // at the end.
            if (!Enabled || VegetationRenderer.ShadowsOff) return;
            var shadowData = frameData.Get<UniversalShadowData>();
            var lightData = frameData.Get<UniversalLightData>();
            var resourceData = frameData.Get<UniversalResourceData>();
            var cameraData = frameData.Get<UniversalCameraData>();
            // Cascade count is zero when the main light has no shadows, which ends recording on
            // the next line.
            var cascades = shadowData.supportsMainLightShadows ? shadowData.mainLightShadowCascadesCount : 0;
            if (cascades <= 0 || lightData.mainLightIndex < 0 || !resourceData.mainShadowsTexture.IsValid()) return;
            var slices = Slices(cameraData.renderer);
            // If URP did not draw its first slice, the whole pass is skipped.
            if (slices == null || slices.Length == 0 || !Drawn(in slices[0])) return;

            using (var builder = renderGraph.AddRasterRenderPass<PassData>("Vegetation shadows", out var passData, profilingSampler))
            {
                passData.slices = slices;
                passData.cascades = Mathf.Min(cascades, slices.Length, MaxCascades);
                passData.lightIndex = lightData.mainLightIndex;
                passData.light = lightData.visibleLights[lightData.mainLightIndex];
                passData.shadowData = shadowData;
                passData.block = block;
                // ReadWrite keeps URP's depth in the atlas and tests the vegetation against it.
                builder.SetRenderAttachmentDepth(resourceData.mainShadowsTexture, AccessFlags.ReadWrite);
                // The graph must not drop the pass, since nothing reads its result within the
                // graph.
                builder.AllowPassCulling(false);
                // Required because Render sets global vectors, matrices and keywords.
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((PassData data, RasterGraphContext context) => Render(data, context.cmd));
            }

            // Falls back to the depth texture when there is no valid colour target.
            var target = resourceData.activeColorTexture.IsValid()
                ? resourceData.activeColorTexture : resourceData.activeDepthTexture;
            // The shadow pass replaced the view and projection globals, so the camera's own values
            // must be set again before later passes.
            SetupCamera(cameraData.renderer, renderGraph, target);
        }

        private static void Render(PassData data, RasterCommandBuffer cmd)
        {
            var light = data.light;
            cmd.SetKeyword(CastingPunctual, false);
            for (var c = 0; c < data.cascades; c++)
            {
                var slice = data.slices[c];
                if (!Drawn(in slice)) continue;
                // Computed per slice because the bias depends on each slice's projection and
                // resolution.
                var bias = ShadowUtils.GetShadowBias(ref light, data.lightIndex, data.shadowData,
                    slice.projectionMatrix, slice.resolution);
                cmd.SetGlobalVector(ShadowBiasId, bias);
                // The negated z column of the light's matrix is its direction; the w column on the
                // next line is its position.
                cmd.SetGlobalVector(LightDirectionId, -light.localToWorldMatrix.GetColumn(2));
                cmd.SetGlobalVector(LightPositionId, light.localToWorldMatrix.GetColumn(3));
                // This global depth bias stays set across the loop and is reset to zero after it.
                cmd.SetGlobalDepthBias(1f, 2.5f);
                // Restricts drawing to this cascade's square tile within the atlas.
                cmd.SetViewport(new Rect(slice.offsetX, slice.offsetY, slice.resolution, slice.resolution));
                SetShadowMatrices(cmd, slice.viewMatrix, slice.projectionMatrix);
                // The cascade index c matches Spheres[c] from FillSpheres.
                VegetationRenderer.DrawShadowCascade(cmd, c, data.block);
            }
            // The scissor is disabled and the depth bias reset so later passes start from default
            // state.
            cmd.DisableScissorRect();
            cmd.SetGlobalDepthBias(0f, 0f);
        }

        private static void SetShadowMatrices(RasterCommandBuffer cmd, Matrix4x4 view, Matrix4x4 projection)
        {
            cmd.SetViewProjectionMatrices(view, projection);
            // With renderIntoTexture true, the projection is adapted to the platform's clip-space
            // and texture conventions before it is stored in the globals.
            var gpuProjection = GL.GetGPUProjectionMatrix(projection, true);
            var viewProjection = gpuProjection * view;
            cmd.SetGlobalMatrix(ProjectionId, gpuProjection);
            cmd.SetGlobalMatrix(InverseProjectionId, gpuProjection.inverse);
            cmd.SetGlobalMatrix(ViewProjectionId, viewProjection);
            cmd.SetGlobalMatrix(InverseViewProjectionId, viewProjection.inverse);
        }
    }
}
