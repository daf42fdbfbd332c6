/*
 * Free orchid placement on a tree: the aimed bearing is kept when it stays apart from every other
 * item on the same tree at about the same height, else it slides round the trunk, one degree at a
 * time alternately either way, to the nearest bearing that does.
 */
using System.Linq;
using UnityEngine;
using Torlavex.World;
using Torlavex.Net;

namespace Torlavex.Play
{
    public sealed partial class SiteController
    {
        /// <summary>
        /// Where an orchid aimed at (yaw, yawFine, outMm) on a tree still rests: the aimed spot when
        /// it keeps EpiphyteApartDegrees from every other item on the tree within 60 cm of upCm
        /// (the moving item left out), else the nearest bearing that does, keeping the fine yaw and out. The
        /// yaw comes back in 0 to 359; with no free bearing at all the aimed spot is returned.
        /// </summary>
        private (int yaw, int yawFine, int outMm) OrchidPlaceFree(SiteData.Cell cell, string tree, Vector3 foot,
            long? moving, int upCm, int yaw, int yawFine, int outMm)
        {
            yaw = Degrees(yaw);
            var hex = WorldCells.Hex(World, cell.index);
            var others = Decor.StandingItems(hex, FallenTrees.RuleTime(World), Site?.siteId, Decor.Lives(World, cell.index))
                .Where(item => (long?)item["n"] != moving && (string)item["tree"] == tree
                    && (item["up"] == null || Mathf.Abs((int)item["up"] - upCm) < EpiphyteApartCm))
                .Select(item => (int)item["yaw"] + ((int?)item["yawFine"] ?? 0) / 100f).ToList();
            bool Apart(float bearing) => others.All(other => Mathf.Abs(Mathf.DeltaAngle(other, bearing)) >= EpiphyteApartDegrees);
            if (Apart(yaw + yawFine / 100f)) return (yaw, yawFine, outMm);
            for (int step = 1; step <= 180; step++)
                foreach (var side in new[] { step, -step })
                    if (Apart(yaw + yawFine / 100f + side)) return (Degrees(yaw + side), yawFine, outMm);
            return (yaw, yawFine, outMm);
        }
    }
}
