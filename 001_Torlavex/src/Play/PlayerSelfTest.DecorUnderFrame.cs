/*
 * Runs a coroutine self-test that waits for the site, interface and controller to load, then
 * freezes the animals and picks a ring of cells around an open area. On each chosen cell it
 * submits a frame, then the items beside it, then the items that must remain, and checks the
 * authority's decoration list after each settle. Optional captures hide the interface, aim the eye
 * at the hex and save one image with decoration mode off and one with it on. Animals are unfrozen
 * on every exit path except the early load failure, which happens before they are frozen.
 */
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Raises each frame on a cell of an open area and places items beside it. It checks
        /// that the authority holds the frame and every item, and captures each hex with decoration mode
        /// off and on when a capture directory is set.</summary>
        private IEnumerator DecorUnderFrameTest()
        {
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            // The cast to object tests the reference itself rather than Unity's overloaded
            // equality; the wait ends at the deadline even if loading never finishes.
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(bootstrap.Interface != null && (bootstrap.View?.World != null),
                "the site and its interface loaded");
            // The check above records the failure first, so stopping here still leaves a reported
            // result.
            if (bootstrap.Interface == null || (bootstrap.View?.World == null)) yield break;
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            // Freezing comes before any placement, and each later exit must undo it.
            yield return SetAnimalsFrozen(true, "under a frame");
            yield return Frames(SwayMaskLayer);
            var target = OpenArea();
            Check(target != null, "found an open area");
            if (target == null)
            {
                // The test ends here, so the animals frozen above must be released first.
                yield return SetAnimalsFrozen(false, "under a frame");
                yield break;
            }
            // Brush radius 2 minus radius 1 leaves only the ring two cells out, sorted by x; for
            // example, with 12 ring cells the frames go to indices 0, 11, 6 and 3.
            var center = HexSelection.Brush(target, 2, site).Except(HexSelection.Brush(target, 1, site))
                .OrderBy(c => c.x).ToList();
            // Each frame with the items placed beside it, then the items the authority must end up holding.
            var tests = new[]
            {
                ("pergola", "pergola", center.First(),
                    new[] { ("a pot on the pergola's front post", "terracotta-pot", 82, -126, 0),
                            ("a picnic table whose top meets the pergola's front posts", "picnic-table", 0, 0, 0) },
                    new[] { ("picnic-table", 0, 0, 90), ("terracotta-pot", 0, 165, 0) }),
                ("garden-arbour", "garden-arbour", center.Last(),
                    new[] { ("a pot on the arbour's side", "terracotta-pot", 104, 0, 0),
                            ("a picnic table under the arbour", "picnic-table", 0, 0, 0),
                            ("a picnic table turned under the arbour", "picnic-table", 0, 0, 90) },
                    new[] { (WalkInBenchId, 0, 0, 0), ("terracotta-pot", 0, -110, 0) }),
                ("pergola-arbour", "pergola", center[center.Count / 2], new (string, string, int, int, int)[0],
                    new[] { ("garden-arbour", 0, 0, 0), ("terracotta-pot", 0, 0, 0) }),
                ("packed", WalkInBenchId, center[center.Count / 4],
                    new[] { ("a second bench 71 cm behind the first, whose backs meet", WalkInBenchId, 0, 71, 0),
                            ("a flower whose stems go into the bench's end", "ma-o-hau-hele", 79, 0, 0) },
                    new[] { (WalkInBenchId, 0, 73, 0), ("terracotta-pot", 0, -65, 0),
                            ("ma-o-hau-hele", 82, -20, 0), ("ma-o-hau-hele", 82, 15, 0) })
            };
            // Each entry is the hex name, frame id, cell, placed items (name, id, right, forward,
            // quarter turns) and held items (id, right, forward, quarter turns).
            foreach (var (frameName, frame, at, items, held) in tests)
            {
                // Acceptance needs both the submit result and, after settling, the frame appearing
                // in the hex's list.
                bool accepted = controller.Submit(PlacementJson(at, frame, 0, 0, 0), null, true).Item1;
                yield return Settle();
                accepted &= DecorItems(at).Any(a => (string)a["item"] == frame);
                Check(accepted, $"a {frame} stands in its hex (hex {at.index}, {controller.LastProblem})");
                // Later placements and counts depend on the frame standing, so a failed frame
                // skips to the next test.
                if (!accepted) continue;
                foreach (var (itemName, item, unitsRight, units, quarterTurns) in items)
                    yield return decorAt(PlacementJson(at, item, unitsRight, units, quarterTurns), itemName, at, 1);
                foreach (var (id, unitsRight, units, quarterTurns) in held)
                {
                    // The submit result is ignored; only what the authority lists after settling
                    // is checked.
                    controller.Submit(PlacementJson(at, id, unitsRight, units, quarterTurns), null, true);
                    yield return Settle();
                    Check(DecorItems(at).Any(a => (string)a["item"] == id),
                        $"the authority holds the {id} with the {frame} in hex {frameName} ({controller.LastProblem})");
                }
                // The total must be exactly the frame plus the held entries, so the pergola hex
                // expects 1 + 2 = 3 and any extra accepted item fails.
                Check(DecorItems(at).Length == 1 + held.Length,
                    $"hex {frameName} holds the {frame} and {held.Length} items with it ({DecorItems(at).Length} items)");
                // Captures run only with a capture directory and outside batch mode.
                if (CaptureDirectory == null || Application.isBatchMode) continue;
                hud.SetInterfaceHiddenForTest(true);
                float surface = bootstrap.GroundY(at.x, at.z);
                var eye = Torlavex.World.SiteFrame.ToUnity(at.x, surface + 0.7f, at.z);
                var faced = Torlavex.World.SiteFrame.ToUnity(at.x + ClickRiseRatio, surface, at.z - 4f)
                    - Torlavex.World.SiteFrame.ToUnity(at.x, surface, at.z);
                // Zeroing y keeps the view direction level before it is normalized.
                faced.y = 0f;
                // The pergola gets 6.5 here; every other frame gets 5.
                AtEye(eye, faced.normalized, frame == "pergola" ? 6.5f : 5f, surface);
                yield return Frames(RibbonPerfCount);
                yield return SaveWindow("under-frame-" + frameName);
                controller.SetDecorMode(true);
                yield return Frames(SwayMaskLayer);
                // The second capture is only meaningful if decoration mode actually turned on.
                Check(controller.DecorMode, "decoration mode is on for the rings of hex " + frameName);
                yield return SaveWindow("under-frame-" + frameName + "-mode");
                // Mode and interface are restored before the next hex so each test starts from the
                // same state.
                controller.SetDecorMode(false);
                hud.SetInterfaceHiddenForTest(false);
                yield return Frames(3);
            }
            // Release the animals once every hex has been tried, whether its checks passed or not.
            yield return SetAnimalsFrozen(false, "under a frame");

            // An item set down at an offset from the hex's middle (right and forward) and a heading.
            JObject PlacementJson(Torlavex.World.SiteData.Cell cell, string item, int right, int forward, int yaw) => new JObject
            {
                ["type"] = "decor.place", ["cell"] = cell.index, ["item"] = item, ["palette"] = 0,
                ["x"] = right, ["z"] = forward, ["yaw"] = yaw,
            };
            // Places an item and checks the authority holds at least that many of it in the hex.
            IEnumerator decorAt(JObject placement, string what, Torlavex.World.SiteData.Cell cell, int count)
            {
                bool sent = controller.Submit(placement, null, true).Item1;
                yield return Settle();
                Check(sent && DecorItems(cell).Count(a => (string)a["item"] == (string)placement["item"]) >= count,
                    $"{what} is placed (hex {cell.index}, {controller.LastProblem})");
            }
        }
    }
}
