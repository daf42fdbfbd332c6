/*
 * Whether the site camera sees a cell: its centre, on the ground, projects in front of the camera
 * and inside the view. The tutorial guide asks it before framing a patch (Hud.SolderaCamera).
 */
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.UI
{
    static class SiteCameraSight
    {
        /// <summary>Whether a cell's centre is in front of the camera and inside its view.</summary>
        public static bool Visible(this ISiteCamera camera, SiteData.Cell cell)
        {
            if (camera?.ViewCamera == null || cell == null) return false;
            float ground = camera.GroundY?.Invoke(cell.x, cell.z) ?? 0f;
            Vector3 v = camera.ViewCamera.WorldToViewportPoint(SiteFrame.ToUnity(cell.x, ground, cell.z));
            return v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f;
        }
    }
}
