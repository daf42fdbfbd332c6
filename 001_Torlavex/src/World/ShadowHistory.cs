/*
 * Keeps the previous frame's main-light shadow map for the lit shaders. Each frame, Record picks
 * the slot for the frame's parity and decides whether the other slot still matches the current
 * cascades. It then records a pass that sets three shader globals: the old map, four reprojection
 * matrices and a layout vector, whose first component is zero when the history isn't followed.
 * Next it queues CopyPass, which runs after transparents, copies the frame's map into the current
 * slot and zeroes the layout again. Record must run before the copy pass records in the same
 * frame, or no copy is made.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Torlavex.World
{
    /// <summary>
    /// Reprojection of the previous frame's main-light shadow map.
    ///
    /// Two slots alternate by frame. A copy pass copies each frame's rendered map into the current slot; a set pass binds
    /// the other slot as a global texture, with per-cascade reprojections (the old shadow transform times the inverse of
    /// the new) and a layout vector, when that slot was recorded one or two frames ago with the same cascade count, map
    /// size and culling spheres. Otherwise the layout is zeroed, and the lit passes use the map alone.
    /// </summary>
    public sealed class ShadowHistory
    {
        /// <summary>
        /// Read once when the type loads; Enabled starts from it but can be changed later.
        /// </summary>
        public static readonly bool LaunchEnabled = LaunchArguments.Value("-shadowHistory") != "off";

        /// <summary>
        /// The runtime switch, starting from -shadowHistory.
        /// </summary>
        public static bool Enabled = LaunchEnabled;

        const int MaxCascades = 4;

        /// <summary>
        /// -shadowHistory only: the layout's first component is 2 rather than 1.
        /// </summary>
        static readonly bool OnlyHistory = LaunchArguments.Value("-shadowHistory") == "only";

        /// <summary>
        /// The names the lit shaders read; the set pass writes them as globals.
        /// </summary>
        static readonly int HistoryId = Shader.PropertyToID("_TorlavexShadowHistory");
        static readonly int ReprojectId = Shader.PropertyToID("_TorlavexShadowHistoryReproject");
        static readonly int LayoutId = Shader.PropertyToID("_TorlavexShadowHistoryLayout");

        /// <summary>
        /// -shadowHistoryClamp, clamped to 0..1, 0.1 by default: the layout's last component.
        /// </summary>
        public static float Clamp;

        /// <summary>
        /// Persistent RTHandles the copies land in, alternating by Time.frameCount.
        /// </summary>
        readonly Slot[] slots = { new Slot(), new Slot() };

        /// <summary>
        /// One array, reused every frame and handed to the set pass by reference.
        /// </summary>
        readonly Matrix4x4[] reproject = new Matrix4x4[MaxCascades];

        readonly CopyPass copy = new CopyPass();

        /// <summary>
        /// True only for a frame whose Record bound the previous map.
        /// </summary>
        public bool UsedLastFrame { get; private set; }

        /// <summary>
        /// The previous frame's shadow coordinate of the world point this frame's coordinate lands at.
        /// </summary>
        public static Matrix4x4 Reproject(Matrix4x4 previous, Matrix4x4 current) => previous * current.inverse;

        static ShadowHistory()
        {
            // An absent or unparsable argument falls back to 0.1; the invariant culture keeps a
            // period as the decimal mark whatever the system locale.
            if (!float.TryParse(LaunchArguments.Value("-shadowHistoryClamp"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) value = 0.1f;
            Clamp = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Binds the previous frame's map and reprojections for the lit passes, and queues this frame's copy. With the
        /// history off, or slices null or empty (no main light shadows), the layout is zeroed for the frame.
        /// </summary>
        public void Record(RenderGraph renderGraph, ContextContainer frameData, ShadowSliceData[] slices, int count)
        {
            // Reset first, so every early exit reports the history as unused.
            UsedLastFrame = false;
            // More cascades than the reprojection array holds turn the history off, rather than
            // reprojecting only some of them.
            if (!Enabled || slices == null || count < 1 || count > MaxCascades)
            {
                Disable(renderGraph);
                return;
            }

            var resources = frameData.Get<UniversalResourceData>();
            var shadowMap = resources.mainShadowsTexture;
            if (!shadowMap.IsValid())
            {
                Disable(renderGraph);
                return;
            }

            var desc = renderGraph.GetTextureDesc(shadowMap);

            var frame = Time.frameCount;
            // Slots alternate by frame parity: frame 101 writes slot 1 and reads slot 0, which was
            // last written on an even frame.
            var current = slots[frame & 1];
            var lastFrame = slots[(frame + 1) & 1];

            // The other slot follows when it holds this layout, recorded one or two frames ago, and each cascade's
            // culling sphere has barely moved or resized.
            var followed = lastFrame.texture != null && lastFrame.count == count && lastFrame.width == desc.width &&
                           lastFrame.height == desc.height && lastFrame.frame < frame && frame - lastFrame.frame <= 2;
            // The gap test above turns away a slot left from an older frame: at frame 105, a slot
            // written at 102 fails. A fresh slot, with frame -10 and no texture, fails too.
            for (var i = 0; followed && i < count; i++)
            {
                var sphere = slices[i].splitData.cullingSphere;
                var previous = lastFrame.spheres[i];
                // Radius within 10% and centre within a fifth of the radius. For example, a radius
                // of 50 after 52 is off by a ratio of about 0.04, and a centre that moved 8 units
                // passes against a limit of 10.
                followed = sphere.w > 0f && previous.w > 0f && Mathf.Abs(sphere.w / previous.w - 1f) < 0.1f &&
                           Vector3.Distance(sphere, previous) < 0.2f * sphere.w;
                // A failing cascade ends the loop. Matrices already written are left in place, but
                // the layout's first component goes to zero.
                if (followed) reproject[i] = Reproject(lastFrame.transforms[i], slices[i].shadowTransform);
            }
            // The unused entries are identity, so the array always holds four matrices.
            for (var i = count; i < MaxCascades; i++) reproject[i] = Matrix4x4.identity;

            // Four followed cascades with the default clamp give (1, 2, 2, 0.1); two followed
            // cascades give (1, 2, 1, 0.1).
            var layout = new Vector4(followed ? (OnlyHistory ? 2f : 1f) : 0f, count == 1 ? 1 : 2, count <= 2 ? 1 : 2, Clamp);
            UsedLastFrame = followed;

            // Sized from the map's description, so CopyTexture later sees matching dimensions.
            ShadowUtils.ShadowRTReAllocateIfNeeded(ref current.texture, desc.width, desc.height, (int)desc.depthBufferBits, 1, 0f, "Torlavex shadow history");
            // This frame's layout is stored now, although the copy itself runs later in the frame.
            current.frame = frame;
            current.count = count;
            current.width = desc.width;
            current.height = desc.height;
            for (var i = 0; i < count; i++)
            {
                current.transforms[i] = slices[i].shadowTransform;
                current.spheres[i] = slices[i].splitData.cullingSphere;
            }

            using (var builder = renderGraph.AddUnsafePass<SetPassData>("Shadow history: set", out var pass))
            {
                // When the history isn't followed, no texture is bound, and the zero layout tells
                // the lit passes to use the map alone.
                pass.history = followed ? lastFrame.texture : null;
                pass.layout = layout;
                pass.reproject = reproject;
                // The pass declares no graph resources, so it would be culled if culling were
                // allowed; setting globals also needs the permission below.
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);
                builder.SetRenderFunc((SetPassData data, UnsafeGraphContext context) =>
                {
                    var cmd = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);
                    if (data.history != null) cmd.SetGlobalTexture(HistoryId, data.history);
                    cmd.SetGlobalMatrixArray(ReprojectId, data.reproject);
                    cmd.SetGlobalVector(LayoutId, data.layout);
                });
            }

            // CopyPass reads the map after transparents, so this frame's lit passes still read the
            // previous slot bound above.
            copy.Queue(current.texture, shadowMap);
        }

        /// <summary>
        /// Zeroes the layout, so the lit passes ignore the history this frame.
        /// </summary>
        static void Disable(RenderGraph renderGraph)
        {
            // Also kept from culling; otherwise the zero layout would never be set.
            using var builder = renderGraph.AddUnsafePass<SetPassData>("Shadow history: off", out _);
            builder.AllowPassCulling(false);
            builder.AllowGlobalStateModification(true);
            builder.SetRenderFunc((SetPassData pass, UnsafeGraphContext context) =>
                CommandBufferHelpers.GetNativeCommandBuffer(context.cmd).SetGlobalVector(LayoutId, Vector4.zero));
        }

        /// <summary>
        /// Adds the copy pass to the renderer's frame.
        /// </summary>
        public void Enqueue(ScriptableRenderer renderer) => renderer.EnqueuePass(copy);

        sealed class SetPassData
        {
            public RTHandle history;

            public Vector4 layout;

            public Matrix4x4[] reproject;
        }

        /// <summary>
        /// One frame's copy of the shadow map, with the layout it was recorded under.
        /// </summary>
        sealed class Slot
        {
            /// <summary>
            /// Persistent across frames; reallocated when the map's size changes.
            /// </summary>
            public RTHandle texture;

            /// <summary>
            /// Starts far enough in the past that a fresh slot never passes the frame-gap test.
            /// </summary>
            public int frame = -10;

            public int count;

            public int width;

            public int height;

            /// <summary>
            /// Per-cascade shadow transforms and culling spheres, compared against the next frame's
            /// to decide whether this copy can be reprojected.
            /// </summary>
            public readonly Matrix4x4[] transforms = new Matrix4x4[MaxCascades];

            public readonly Vector4[] spheres = new Vector4[MaxCascades];
        }

        /// <summary>
        /// Copies the frame's shadow map into the queued slot.
        /// </summary>
        sealed class CopyPass : ScriptableRenderPass
        {
            RTHandle destination;

            TextureHandle source;

            /// <summary>
            /// Set by Queue and consumed by the next recording, so a frame without Queue records a
            /// pass that only zeroes the layout.
            /// </summary>
            bool queued;

            public CopyPass()
            {
                renderPassEvent = RenderPassEvent.AfterRenderingTransparents;
                profilingSampler = new ProfilingSampler("Shadow history: copy");
            }

            public void Queue(RTHandle target, TextureHandle shadowMap)
            {
                destination = target;
                source = shadowMap;
                queued = true;
            }

            sealed class PassData
            {
                public TextureHandle source;

                public TextureHandle destination;
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                var copyThisFrame = queued;
                queued = false;
                using var builder = renderGraph.AddUnsafePass<PassData>("Shadow history: copy", out var pass);
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);
                // A null source makes the render function skip the copy but still zero the layout.
                pass.source = TextureHandle.nullHandle;
                if (copyThisFrame && destination != null && source.IsValid())
                {
                    pass.source = source;
                    // The persistent RTHandle is imported so that the graph tracks the write to
                    // it.
                    pass.destination = renderGraph.ImportTexture(destination);
                    builder.UseTexture(pass.source, AccessFlags.Read);
                    builder.UseTexture(pass.destination, AccessFlags.Write);
                }
                builder.SetRenderFunc((PassData pass, UnsafeGraphContext context) =>
                {
                    var cmd = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);

                    // Copies the map as it is; the slot was allocated at the map's size for this.
                    if (pass.source.IsValid()) cmd.CopyTexture(pass.source, pass.destination);

                    // The layout holds only for the draws before this pass.
                    cmd.SetGlobalVector(LayoutId, Vector4.zero);
                });
            }
        }
    }
}
