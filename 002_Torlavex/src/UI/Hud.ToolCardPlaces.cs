/*
 * The tool card's candidate places and how PlaceToolCard (Hud.ToolCardLayout) ranks them: a place is worse the
 * more of the tools' glows it covers, then the more of it spills out of the screen's inner area,
 * then by its rank, and among equals the one nearest the tools wins.
 */
using System.Linq;
using UnityEngine;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        /// <summary>The four sides at one width, ranked from <paramref name="rank"/> on in side order.</summary>
        private void AddToolCardPlaces(ToolCardFit fit, float width, int rank, string suffix)
        {
            for (int side = 0; side < fit.Sides.Length; side++)
                AddToolCardPlace(fit, fit.Sides[side] + suffix, rank + side, width, side);
        }

        /// <summary>
        /// One place on a side of the tools' glows, 16 pt clear of them: under and over are centred
        /// on the band, left and right on the tools' middle height; each is kept inside the inner
        /// area along the other axis. Its height is the card's at that width.
        /// </summary>
        private void AddToolCardPlace(ToolCardFit fit, string label, int rank, float width, int side)
        {
            float height = ToolCardHeightAt(width, fit.LaidWidth, fit.LaidHeight);
            float Across(float centre, float size, float min, float max)
                => Mathf.Clamp(centre - size / 2f, min, Mathf.Max(min, max - size));
            float middleY = fit.Tools.Count == 0 ? fit.Bars.center.y
                : fit.Tools.Aggregate(0f, (sum, t) => sum + t.Item2.center.y) / fit.Tools.Count;
            Rect place = side switch
            {
                0 => new Rect(Across(fit.Bars.center.x, width, fit.Inner.xMin, fit.Inner.xMax), fit.All.yMax + 16f, width, height),
                1 => new Rect(Across(fit.Bars.center.x, width, fit.Inner.xMin, fit.Inner.xMax), fit.All.yMin - 16f - height, width, height),
                2 => new Rect(fit.All.xMin - 16f - width, Across(middleY, height, fit.Inner.yMin, fit.Inner.yMax), width, height),
                _ => new Rect(fit.All.xMax + 16f, Across(middleY, height, fit.Inner.yMin, fit.Inner.yMax), width, height),
            };
            fit.Places.Add((label, rank, place));
        }

        /// <summary>How much of the tools a place covers: each glow's covered share, summed (0.5 is half a tool).</summary>
        private static float PlaceCover(ToolCardFit fit, Rect place)
            => fit.Glows.Sum(glow => Area(glow) <= 0f ? 0f : Overlap(glow, place) / Area(glow));

        /// <summary>How much of a place lies outside the inner area, as a share of it (0 to 1).</summary>
        private static float PlaceSpill(ToolCardFit fit, Rect place)
            => place.width <= 0f || place.height <= 0f
                ? (fit.Inner.Contains(place.position) ? 0f : 1f)
                : 1f - Overlap(fit.Inner, place) / Area(place);

        /// <summary>First key: the tools covered.</summary>
        private static float PlaceOrder(ToolCardFit fit, (string, int, Rect) place) => PlaceCover(fit, place.Item3);

        /// <summary>Second key: the part off the inner area.</summary>
        private static float PlaceThenOrder(ToolCardFit fit, (string, int, Rect) place) => PlaceSpill(fit, place.Item3);

        /// <summary>Last key, highest first: nearness of the place's centre to the tools' middle.</summary>
        private static float PlaceTieBreak(ToolCardFit fit, (string, int, Rect) place)
            => -Vector2.Distance(place.Item3.center, fit.Middle);

        /// <summary>The place the card stood at last time, if it is among the candidates.</summary>
        private bool IsKeptPlace(ToolCardFit fit, (string, int, Rect) place)
            => toolCardPlace != null && place.Item1 == toolCardPlace;

        /// <summary>Whether the chosen place covers a tool's glow.</summary>
        private static bool IsCoveredTool(ToolCardFit fit, (string, Rect) tool)
            => Overlap(Inset(tool.Item2, -12f), fit.Best.Item3) > 0f;

        static float Area(Rect r) => r.width * r.height;
    }
}
