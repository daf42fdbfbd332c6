/*
 * Subscribes to URP's per-camera callback and, for the main game camera only, notes a focus point
 * and enqueues its own pass plus the history's copy pass. When that pass records, it takes the
 * cascade count from the frame's shadow data and reaches the main light pass's slice array by
 * reflection. It then edits each cascade's translation in place by a fraction of a texel, so the
 * focus keeps last frame's sub-texel position. Per-cascade state carries between frames and
 * decides when a correction is allowed. Recording always ends in ShadowHistory.Record.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering.Universal.Internal;
using Torlavex.CameraControl;

namespace Torlavex.World
{
    /// <summary>
    /// Holds the main-light shadow map's pixel grid fixed in world space.
    ///
    /// URP aims each cascade's light camera at a culling sphere that moves with the camera, so the grid moves, and texels
    /// near a shadow's edge flicker as the camera moves.
    ///
    /// Per frame and cascade, the projection matrix's x/y translation, and the receiver matrix's x/y rows, are shifted by
    /// less than a texel so the focus lands where it did in the last frame's grid. Translation only, so no new straight
    /// line is rasterised into the map. One pass, recorded after the main light's shadow pass.
    ///
    /// A cascade's first frame, and a frame where its resolution changed, get no correction.
    /// </summary>
    public sealed class ShadowGridAnchor
    {
        /// <summary>
        /// Caps the per-cascade arrays; cascades beyond four are left untouched.
        /// </summary>
        const int MaxCascades = 4;

        /// <summary>
        /// URP's private layout: the renderer's main light shadow pass, and the pass's cascade slices.
        /// </summary>
        static readonly FieldInfo RendererPassField =
            typeof(UniversalRenderer).GetField("m_MainLightShadowCasterPass", BindingFlags.NonPublic | BindingFlags.Instance);

        static readonly FieldInfo SlicesField =
            typeof(MainLightShadowCasterPass).GetField("m_CascadeSlices", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Shared by every instance: the slice array of the last renderer looked up, handed back
        /// while the same renderer asks again.
        /// </summary>
        static ScriptableRenderer cachedRenderer;
        static ShadowSliceData[] cachedSlices;

        /// <summary>
        /// Whether URP's private fields were found.
        /// </summary>
        public static bool CascadesReachable => RendererPassField != null && SlicesField != null;

        /// <summary>
        /// The main light pass's cascade slices, or null where the layout can't be reached, the renderer isn't a
        /// UniversalRenderer, or the pass has none. Cached by renderer.
        /// </summary>
        public static ShadowSliceData[] CascadeSlices(ScriptableRenderer renderer)
        {
            // A null lookup isn't kept, so a renderer without slices is looked up again on every
            // call.
            if (renderer == cachedRenderer && cachedSlices != null) return cachedSlices;
            if (!(renderer is UniversalRenderer) || !CascadesReachable) return null;
            cachedRenderer = renderer;
            var pass = RendererPassField.GetValue(renderer) as MainLightShadowCasterPass;
            // The array reference itself comes back, so writes through it land in the slices the
            // shadow pass holds.
            cachedSlices = pass != null ? SlicesField.GetValue(pass) as ShadowSliceData[] : null;
            return cachedSlices;
        }

        /// <summary>
        /// -shadowAnchor off leaves the slices untouched; the pass still records for the shadow history.
        /// </summary>
        public static bool Enabled = LaunchArguments.Value("-shadowAnchor") != "off";

        readonly AnchorPass pass;

        /// <summary>
        /// The world-to-clip matrix each cascade ended the last frame with, after any correction,
        /// and the cascade's resolution; a zero resolution means the next frame gets no correction.
        /// </summary>
        readonly Matrix4x4[] lastWorldToClip = new Matrix4x4[MaxCascades];
        readonly int[] lastResolution = new int[MaxCascades];
        int lastCount;

        /// <summary>
        /// The last correction's translation applied to each cascade, in shadow texels, zero where none applied.
        /// </summary>
        public readonly Vector2[] Shift = new Vector2[MaxCascades];

        /// <summary>
        /// Reprojection of the previous frame's shadow map (-shadowHistory).
        /// </summary>
        public readonly ShadowHistory History = new ShadowHistory();

        public ShadowGridAnchor()
        {
            pass = new AnchorPass(this);
        }

        /// <summary>
        /// Attaches or detaches the per-camera hook.
        /// </summary>
        public void Hook(bool on)
        {
            if (on) RenderPipelineManager.beginCameraRendering += BeforeCamera;
            else RenderPipelineManager.beginCameraRendering -= BeforeCamera;
        }

        void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            // The main game camera only.
            if ((!Enabled && !ShadowHistory.Enabled) || camera.cameraType != CameraType.Game ||
                camera != Camera.main) return;
            // Without URP's camera data or a renderer there is nowhere to enqueue the passes.
            if (!camera.TryGetComponent(out UniversalAdditionalCameraData data) || data.scriptableRenderer == null) return;
            // The camera rig's target, so the grid stays steady around where the player works.
            focus = camera.TryGetComponent(out SiteCameraController controller)
                        ? controller.Target
                        : camera.transform.position;
            // Enqueued every frame, since URP keeps an enqueued pass for a single frame only.
            data.scriptableRenderer.EnqueuePass(pass);
            History.Enqueue(data.scriptableRenderer);
        }

        /// <summary>
        /// The world point this frame's corrections anchor on.
        /// </summary>
        Vector3 focus;

        /// <summary>
        /// Shifts each cascade's projection and receiver matrices so the focus keeps its place in the last frame's grid.
        /// </summary>
        void ShiftCascades(ShadowSliceData[] slices, int count)
        {
            // Clamped to the slices present and to the arrays' size.
            count = Mathf.Min(count, slices.Length, MaxCascades);
            // Cascades beyond the count get no correction this frame.
            Array.Clear(Shift, count, MaxCascades - count);
            // A changed cascade count clears every stored resolution, so no cascade is corrected
            // on this frame.
            if (count != lastCount)
            {
                Array.Clear(lastResolution, 0, MaxCascades);
                lastCount = count;
            }

            for (var i = 0; i < count; i++)
            {
                ref var slice = ref slices[i];
                // Cleared first, so a cascade that skips correction reports zero.
                Shift[i] = Vector2.zero;

                // No cascade this frame.
                if (slice.projectionMatrix.isIdentity || slice.resolution <= 0)
                {
                    // Forgotten, so the cascade's first frame back is uncorrected.
                    lastResolution[i] = 0;
                    continue;
                }

                var resolution = slice.resolution;

                // The matrix as Unity computed it.
                var worldToClip = slice.projectionMatrix * slice.viewMatrix;

                // No correction while the cascade enters or changes resolution.
                if (lastResolution[i] == resolution)
                {
                    // Clip x and y run from -1 to 1 across the map, so multiplying by half the
                    // resolution counts texels from its centre: at 2048, clip 0.5 is 512 texels.
                    var half = resolution * 0.5f;

                    // The focus in shadow pixels, this frame and last.
                    var now = (Vector2) worldToClip.MultiplyPoint3x4(focus) * half;
                    var before = (Vector2) lastWorldToClip[i].MultiplyPoint3x4(focus) * half;

                    // Also written to Shift, for anything that reads the last correction.
                    Vector2 shift = Shift[i] = ShiftFor(now, before);

                    var projection = slice.projectionMatrix;
                    // A texel is 2 / resolution in clip units, and adding to m03 and m13 moves
                    // every clip point by the same amount where w is 1. For example, a 0.3-texel
                    // shift at 2048 adds about 0.00029.
                    projection.m03 += shift.x * 2f / resolution;
                    projection.m13 += shift.y * 2f / resolution;
                    slice.projectionMatrix = projection;

                    // The receiver's matrix: the same correction in its rows' own scale.
                    var shadowTransform = slice.shadowTransform;
                    // The receiver matrix maps world space to a texture range rather than to clip
                    // space, so the clip-space shift is rescaled by the ratio of its row's length
                    // to the world-to-clip row's length.
                    shadowTransform.m03 += shift.x * 2f / resolution * RowScale(shadowTransform, worldToClip, 0);
                    shadowTransform.m13 += shift.y * 2f / resolution * RowScale(shadowTransform, worldToClip, 1);
                    slice.shadowTransform = shadowTransform;

                    // Recomputed from the shifted projection so that next frame compares against
                    // the grid actually used; the correction builds on itself instead of snapping
                    // back to Unity's grid.
                    worldToClip = projection * slice.viewMatrix;
                }

                // Stored whether or not a correction ran, so a cascade's first frame becomes the
                // next frame's reference.
                lastWorldToClip[i] = worldToClip;
                lastResolution[i] = resolution;
            }
        }

        /// <summary>
        /// A row's magnitude in the receiver matrix against the same row's in world-to-clip, zero where the latter is.
        /// </summary>
        static float RowScale(Matrix4x4 receiver, Matrix4x4 worldToClip, int row)
        {
            // The length of the row's world-axis part, leaving out the translation column.
            var direction = new Vector3(receiver[row, 0], receiver[row, 1], receiver[row, 2]).magnitude;
            var clip = new Vector3(worldToClip[row, 0], worldToClip[row, 1], worldToClip[row, 2]).magnitude;
            return clip > 0f ? direction / clip : 0f;
        }

        /// <summary>
        /// The sub-texel translation, each axis on its own, that puts the focus back on its last frame's texel offset.
        /// </summary>
        public static Vector2 ShiftFor(Vector2 now, Vector2 before)
        {
            // Rounding removes whole texels, so the result lies within half a texel either way.
            // With before 10.3 and now 12.6, the difference is -2.3; it rounds to -2, leaving a
            // shift of -0.3, which puts the focus at 12.3 with last frame's .3 fraction.
            var shift = before - now;
            return new Vector2(shift.x - Mathf.Round(shift.x), shift.y - Mathf.Round(shift.y));
        }

        void Adjust(RenderGraph renderGraph, ContextContainer frameData, ScriptableRenderer renderer, int count)
        {
            // With no reachable slices, the history still gets its per-frame pass, which turns it
            // off.
            if (!Slices(renderer, out var slices))
            {
                History.Record(renderGraph, frameData, null, 0);
                return;
            }

            // Called on the slices before any shift, whether or not anchoring is enabled.
            SunWidth.ReachCasters(slices, Mathf.Min(count, slices.Length));

            if (Enabled)
            {
                ShiftCascades(slices, count);
            }
            else
            {
                // With anchoring off, Shift reads zero for every cascade.
                Array.Clear(Shift, 0, Shift.Length);
            }

            // The count is capped to the slice array; Record turns the history off above four
            // cascades.
            History.Record(renderGraph, frameData, slices, Mathf.Min(count, slices.Length));
        }

        /// <summary>
        /// The renderer's cascade slices. A layout that can't be reached is reported once.
        /// </summary>
        bool Slices(ScriptableRenderer renderer, out ShadowSliceData[] slices)
        {
            slices = null;
            if (!(renderer is UniversalRenderer))
            {
                return false;
            }

            if (!CascadesReachable)
            {
                if (!reportedMissing)
                {
                    Debug.LogError("Shadow grid: URP's main light shadow pass has no m_MainLightShadowCasterPass or m_CascadeSlices (a URP update?). Shadows keep Unity's grid and may flicker while the sun moves (World/ShadowGridAnchor.cs).");
                }
                // The flag is static, so across all instances this message appears once per run.
                reportedMissing = true;
                return false;
            }

            slices = CascadeSlices(renderer);
            // The same flag guards both messages, so only the first of them is ever logged.
            if (slices == null && !reportedMissing)
            {
                Debug.LogError("Shadow grid: URP's main light shadow pass has no cascades to anchor (a URP update?). Shadows keep Unity's grid (World/ShadowGridAnchor.cs).");
                reportedMissing = true;
            }
            return slices != null;
        }

        static bool reportedMissing;

        /// <summary>
        /// Records the correction each frame, after the main light's shadow pass.
        /// </summary>
        sealed class AnchorPass : ScriptableRenderPass
        {
            readonly ShadowGridAnchor owner;

            public AnchorPass(ShadowGridAnchor owner)
            {
                this.owner = owner;
                // After the main light's shadow map.
                renderPassEvent = RenderPassEvent.AfterRenderingShadows + 1;
                profilingSampler = new ProfilingSampler("Shadow grid anchor");
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                var data = frameData.Get<UniversalShadowData>();
                // Unsupported main light shadows count as zero cascades.
                var cascades = data.supportsMainLightShadows ? data.mainLightShadowCascadesCount : 0;
                if (cascades <= 0)
                {
                    // No main light shadows: the history is off for the frame.
                    Array.Clear(owner.Shift, 0, owner.Shift.Length);
                    owner.History.Record(renderGraph, frameData, null, 0);
                    return;
                }

                // The renderer comes from the frame's camera data, so slices are looked up for the
                // renderer being recorded.
                owner.Adjust(renderGraph, frameData, frameData.Get<UniversalCameraData>().renderer, cascades);
            }
        }
    }
}
