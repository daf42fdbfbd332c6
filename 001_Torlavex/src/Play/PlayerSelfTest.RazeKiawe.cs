/*
 * Razes the removable board cells one at a time through the normal controls, going around the
 * site's centre, and logs each one's wood gain. It stops early once the caller's goal check
 * passes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.World;
using static Torlavex.World.SiteData;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // The player's site (step 4): the board's kiawe are razed one at a time, ordered around the site's centroid,
        // and each raze is logged with the wood it gave. "enough" is asked before every kiawe.
        IEnumerator RazeKiawe(List<Cell> near, TutorialData board, System.Func<bool> enough)
        {
            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            // The centroid is the mean of the nearby cells, so cells (0,0) and (2,0) give (1,0);
            // an empty list makes Average throw.
            var origin = new Vector2(near.Average(c => c.x),
                near.Average(c => c.z));      // the site's own centroid - where its line swings from
            var board2 = board.kiawe;
            // Repeated cells are dropped, and any cell matching an entry's willow is skipped.
            // SignedAngle runs from -180 to 180, so a cell below the centre (-90) comes before one
            // above it (90). Ordinal index order breaks ties.
            var kiawes = board2.Select(t => site.CellsByIndex[t.cell]).Distinct()
                .Where(c => !board2.Any(b2 => b2.species != "kiawe" && b2.cell == c.index))
                .OrderBy(c => Vector2.SignedAngle(Vector2.right, new Vector2(c.x, c.z) - origin))
                .ThenBy(c => c.index, System.StringComparer.Ordinal).ToList();
            // The wood on hand now, in tenths.
            long Wood() => Materials.WoodNow(controller.World, controller.ServerNowMs, GameplayConfig.WorldValues(controller.World));
            foreach (var cell in kiawes)
            {
                if (enough()) break;
                long before = Wood();
                yield return FramePatch(new List<Cell> { cell });
                yield return WaitQueueIdle("step 4, before the raze of kiawe " + cell.index);  // a raze takes while — never queued behind one
                yield return ClickHex(cell, "a kiawe of the board");
                yield return Act(ToolButton(Verb.Raze), "Raze (a kiawe)");
                yield return WaitFor(() => controller.PendingRaze != null, 3f);
                // If no pending raze shows within three seconds, the confirmation is skipped, but
                // the Busy wait and the log still run.
                if (controller.PendingRaze != null)
                    yield return Act(RazeYes(), "Yes, Raze");
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                Debug.Log("SelfTest: the kiawe at " + cell.index + " gave " + Materials.Tenths(Wood() - before) +
                          " wood; the world holds " + Materials.Tenths(Wood()) + ".");
            }
            yield break;
        }
    }
}
