/*
 * Keeps two static maps between each render target and its HDR companion, and one end-of-camera
 * callback shared by all of them. For finds or makes the companion a camera renders into, and
 * Copy, which the render pipeline calls after every camera, blits that companion into the target
 * it stands for.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Play {
/// <summary>
/// Gives a render target an HDR companion of the same size for a camera to render into; after that camera
/// has rendered, its image is copied back into the original target.
/// </summary>
public static class HdrCapture {
    static readonly Dictionary<RenderTexture, RenderTexture> TargetOf = new Dictionary<RenderTexture, RenderTexture>();
    static readonly Dictionary<RenderTexture, RenderTexture> HdrOf = new Dictionary<RenderTexture, RenderTexture>();
    static bool hooked;

    /// The HDR companion for a target, created on first use. Companions of destroyed targets are released
    /// on every lookup that has to create one.
    public static RenderTexture For(RenderTexture target) {
        // A destroyed companion compares equal to null, so a new one replaces it instead of being
        // returned.
        if (HdrOf.TryGetValue(target, out var reachable) && reachable != null) return reachable;
        // The keys are copied first because entries are removed during the walk; destroyed targets
        // compare equal to null, and their companions are released and forgotten.
        foreach (var dead in new List<RenderTexture>(HdrOf.Keys)) {
            if (dead != null) continue;
            var hdr = HdrOf[dead];
            HdrOf.Remove(dead);
            if (hdr != null) { TargetOf.Remove(hdr); hdr.Release(); }
        }
        var companion = new RenderTexture(target.width, target.height, 24, RenderTextureFormat.DefaultHDR) {
            name = "HDR capture", antiAliasing = target.antiAliasing,
        };
        TargetOf[companion] = target;
        HdrOf[target] = companion;
        // The flag keeps the static handler subscribed once, however many companions exist.
        if (!hooked) {
            RenderPipelineManager.endCameraRendering += Copy;
            hooked = true;
        }
        return companion;
    }

    static void Copy(ScriptableRenderContext context, Camera camera) {
        // Only cameras rendering into a companion are copied, and only while the original target still exists.
        if (camera.targetTexture == null || !TargetOf.TryGetValue(camera.targetTexture, out var target) || target == null) return;
        var buffer = new CommandBuffer { name = "Capture: HDR to 8-bit" };
        buffer.Blit(camera.targetTexture, target);
        context.ExecuteCommandBuffer(buffer);
        context.Submit();
        buffer.Release();
    }
}
}
