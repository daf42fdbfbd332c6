/*
 * Shows a ghost post, with no shadow, where a fence will begin. Attach creates it hidden on its
 * own object; SetAnchor swaps the post mesh only when the chosen cell changes. Each mesh built
 * here is destroyed when it is replaced or the component goes away.
 */
using System;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    // Preview of the fence's anchor post: one post's worth of wood, reusing
    // FenceBuilder's own geometry so the preview and the placed post agree.
    public sealed class FenceAnchorHighlight : MonoBehaviour
    {
        SiteData site;
        Func<float, float, float> groundY;
        MeshFilter filter;
        MeshRenderer meshRenderer;
        string anchor;

        /// <summary>
        /// The renderer stays disabled until SetAnchor receives a cell.
        /// </summary>
        public static FenceAnchorHighlight Attach(
            Transform parent, SiteData site, Func<float, float, float> groundY)
        {
            var highlight = new GameObject("Fence anchor").AddComponent<FenceAnchorHighlight>();
            highlight.transform.SetParent(parent, false);
            highlight.site = site;
            highlight.groundY = groundY;
            highlight.filter = highlight.gameObject.AddComponent<MeshFilter>();
            highlight.meshRenderer = highlight.gameObject.AddComponent<MeshRenderer>();
            highlight.meshRenderer.sharedMaterial = FenceBuilder.PostMaterial();
            // No shadow of its own over what's being pointed at.
            highlight.meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            highlight.meshRenderer.enabled = false;
            return highlight;
        }

        // Null hides it. The mesh is rebuilt only when the anchor actually
        // changes — this runs every frame a fence is being laid.
        public void SetAnchor(string cellId)
        {
            // Repeated calls with the same id, null included, do nothing.
            if (cellId == anchor) return;
            anchor = cellId;
            // The old post mesh was built for this preview, so it is destroyed before being
            // replaced.
            if (filter.sharedMesh != null) Destroy(filter.sharedMesh);
            filter.sharedMesh = cellId == null
                ? null : FenceBuilder.AnchorPost(site, cellId, groundY);
            // Shown only when a mesh was actually built.
            meshRenderer.enabled = filter.sharedMesh != null;
        }

        void OnDestroy()
        {
            // Releases the last post mesh along with the preview.
            if (filter != null && filter.sharedMesh != null) Destroy(filter.sharedMesh);
        }
    }
}
