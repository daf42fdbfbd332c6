/*
 * The ground a capture's subject may stand on: a cell of the site, not cut out of it, and free of
 * the site's buildings and paths.
 */
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public static partial class CapturePlace
    {
        /// <summary>
        /// Why a point (site x, z) is no ground for the subject, or null when it is: off the
        /// site's cells, in a cell the site excludes, or on a cell holding infrastructure. Wild
        /// fill is not refused here: Find clears it afterwards.
        /// </summary>
        static string RefuseGround(SiteData site, SiteController controller, JObject world, Vector2 point)
        {
            var cell = CellLocator.For(site).Find(point.x, point.y);
            if (cell == null) return $"({point.x:0.#}, {point.y:0.#}) is off the site";
            if (cell.excluded) return $"cell {cell.index} is excluded from the site";
            if (cell.infrastructure != null && cell.infrastructure.Count > 0)
                return $"cell {cell.index} holds {string.Join(", ", cell.infrastructure)}";
            return null;
        }
    }
}
