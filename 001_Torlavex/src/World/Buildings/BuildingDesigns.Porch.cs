/*
 * The lean-to porch's two helpers: a point on its roof plane, and a post under it.
 */
using UnityEngine;

namespace Torlavex.World.Buildings
{
    public static partial class BuildingDesigns
    {
        /// <summary>
        /// The point of the porch roof above plan x, z: the roof runs from top at the wall
        /// (wallX) down by fall at its outer edge (outerX), and lift raises the point off the
        /// plane (negative lowers it, for the soffit).
        /// </summary>
        static Vector3 RoofPoint(BuildingKit kit, float wallX, float outerX, float top, float fall,
            float x, float z, float lift)
        {
            float share = Mathf.Approximately(outerX, wallX) ? 0f : (x - wallX) / (outerX - wallX);
            return kit.P(x, top - fall * share + lift, z);
        }

        /// <summary>A square porch post from the floor up to the roof's underside at x, z.</summary>
        static void PorchPost(BuildingKit kit, float porchSign, float floor, float wallX, float outerX,
            float top, float fall, float x, float z)
        {
            var foot = kit.P(x, floor, z);
            var head = RoofPoint(kit, wallX, outerX, top, fall, x, z, -0.12f);
            kit.Mesh.Beam(foot, head, 0.12f, 0.12f, kit.Plan.Along * porchSign);
        }
    }
}
