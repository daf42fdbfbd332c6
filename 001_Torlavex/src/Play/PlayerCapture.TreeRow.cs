/*
 * Provides helpers for a site-capture script on a partial MonoBehaviour. One is a coroutine that
 * polls each frame until the session's pending commands drain or a real-time deadline passes.
 * Another looks up a species' tree entry at a hex. TreeRow asks TreeSpot for a cell near each
 * species' target point and passes the cells already chosen as the skip list, so no cell is
 * reused. TreeSpot filters every candidate through CanHoldTree.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        // Waits until the session has no pending commands, or until the time runs out.
        static IEnumerator AwaitDecisions(SiteController controller, float seconds = 10f)
        {
            // Real time keeps the deadline running even when Time.timeScale is paused or scaled.
            float until = Time.realtimeSinceStartup + seconds;
            // Pending is checked first, so with nothing pending on entry the coroutine ends
            // without waiting a frame.
            while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                yield return null;
        }

        // The tree row the back end holds for `speciesId` at a hex, or null.
        static JObject PlantAt(JToken world, string hex, string speciesId)
            => SiteRules.Entries(WorldCells.Hex(world, hex))
                .Where(e => e.Item1 == "tree" && (string)e.Item2["species"] == speciesId)
                .Select(e => e.Item2).FirstOrDefault();

        // A place a tree can be planted on: bare plantable ground, not excluded,
        // not inside a pasture, with no infrastructure or canopy, and not hub-connected.
        bool CanHoldTree(Torlavex.World.SiteData.Cell cell)
        {
            if (!SoilValue.BarePlantable(cell) || cell.excluded || cell.pasture != null)
                return false;
            // A null infrastructure or canopies list counts as empty.
            if ((cell.infrastructure?.Count ?? 0) > 0 || (cell.canopies?.Count ?? 0) > 0)
                return false;
            return !(WorldCells.Hex(controller.World, cell.index) is JObject);
        }

        // The plantable cell nearest a position, or null. Looks at the
        // locator's cell and its neighbours.
        Torlavex.World.SiteData.Cell TreeSpot(float x, float z, float within, List<Torlavex.World.SiteData.Cell> skip)
        {
            // Squared distances avoid a square root, and because the test is <=, a cell exactly at
            // `within` still qualifies.
            float bestSq = within * within;
            Torlavex.World.SiteData.Cell best = null;
            // A missing locator or no cell at the point yields null.
            var here = controller.Locator?.Find(x, z);
            if (here != null)
            {
                Take(here);
                if (here.neighbors != null)
                    foreach (var n in here.neighbors)
                        if (site.CellsByIndex.TryGetValue(n, out var near)) Take(near);
            }
            return best;

            void Take(Torlavex.World.SiteData.Cell c)
            {
                if (c == null || skip.Contains(c) || !CanHoldTree(c)) return;
                float d = (c.x - x) * (c.x - x) + (c.z - z) * (c.z - z);
                if (d <= bestSq) { bestSq = d; best = c; }
            }
        }

        // One plantable cell per species along a line through the centre, 16 m apart.
        List<Torlavex.World.SiteData.Cell> TreeRow(Vector2 center, Vector2 heading)
        {
            var cells = new List<Torlavex.World.SiteData.Cell>(species.Count);
            for (int n = 0; n < species.Count; n++)
            {
                // The targets are centred on `center`: with 3 species, n = 0, 1, 2 gives offsets
                // of -16, 0 and +16 times heading.
                var wanted = center + heading * ((n - (species.Count - 1) * 0.5f) * 16f);
                // One missed spot aborts the whole row with null.
                var got = TreeSpot(wanted.x, wanted.y, 5f, cells);
                if (got == null) return null;
                cells.Add(got);
            }
            // Every cell in the row needs a free plantable neighbour outside the row.
            foreach (var c in cells)
                if (c.neighbors == null || !c.neighbors.Any(n =>
                        site.CellsByIndex.TryGetValue(n, out var o) && CanHoldTree(o) && !cells.Contains(o)))
                    return null;
            // The list order matches the species order.
            return cells;
        }
    }
}
