/*
 * Searches nearby cells for a short fence route whose middle hex can take a tree, plants and grows
 * a tree there, and checks that the same route is then reported as blocked. It opens a fence line
 * at the route's start and taps the far end twice, once under a day hour and once under a night
 * hour. Each time it checks the red preview, the mark placed near the tree, the hex note, the end
 * outline and the toast. The lighting hour is saved before that loop and restored after it, and
 * Done is tapped last to check that both the line and the mark are gone. Every input is followed
 * by frame or realtime waits and a HUD refresh before anything is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class TreeBlocksFenceRun
        {
            public PlayerSelfTest test;
            public SiteController controller;
            public Torlavex.UI.Hud hud;

            Cell CellOf(string id) => test.bootstrap.Site.CellsByIndex[id];
            // Open ground a route, a fence end or the tree may take.
            bool OpenHex(Cell c) => IsOpen(c) && test.Empty(c);
            bool OpenStep(string id) => OpenHex(CellOf(id));
            // A screen point on screen and under no interface.
            bool Tappable(Vector2 at) => OnScreen(at) && !hud.InterfaceAt(at);
            bool Answered() => controller.Session.Pending.Count == 0;
            // A tap on a touch screen, a click otherwise.
            IEnumerator PressHex(Cell c) => test.playTouch ? test.Tap(test.NextInterfaceTouch(), test.ScreenOf(c)) : test.Click(test.ScreenOf(c));

            internal IEnumerator TreeBlocksFence()
            {
                // A tree on the middle hex of a straight route of three or four lines, then a fence
                // along that route.
                Cell start = null, end = null, tree = null;
                List<string> path = null;
                // Candidate starts come from at most 24 empty plantable cells that also pass OpenHex.
                // The first start with a usable route ends the whole search.
                foreach (Cell s in test.EmptyPlantableCells(24, LevelColourPlantElevation).Where(OpenHex))
                {
                    test.Frame(s, WatchSeconds);
                    yield return Frames(5);
                    // A start is skipped unless Tappable accepts its screen position. The end cell and
                    // the middle hex must pass the same test.
                    if (!Tappable(test.ScreenOf(s)))
                    {
                        continue;
                    }
                    // Ends are tried nearest first by squared grid distance, and only the first
                    // RibbonPerfCount of them. For example, with s at (0,0), an end at (2,1)
                    // scores 4+1=5 and is tried before one at (3,0), which scores 9.
                    foreach (Cell k in test.bootstrap.Site.cells
                        .Where(c => c != s && OpenHex(c) && Tappable(test.ScreenOf(c)))
                        .OrderBy(c => (c.x - s.x) * (c.x - s.x) + (c.z - s.z) * (c.z - s.z))
                        .Take(RibbonPerfCount))
                    {
                        var leg = controller.PathLeg(s, k);
                        var steps = leg.Item1;
                        // A null Item2 means the leg has no problem. A count of 4 or 5 steps gives
                        // three or four lines. Index 2 is the exact centre of five steps, and the
                        // later of the two inner steps of four.
                        if (leg.Item2 == null && steps.Count >= 4 && steps.Count <= 5 && steps.All(OpenStep) && OpenHex(CellOf(steps[2])) && Tappable(test.ScreenOf(CellOf(steps[2]))))
                        {
                            start = s;
                            end = k;
                            tree = CellOf(steps[2]);
                            path = steps;
                            break;
                        }
                    }
                    // The inner break only leaves the end loop, so this second break is what stops
                    // the outer search.
                    if (start != null)
                    {
                        break;
                    }
                }
                test.Check(start != null, "found a straight route of three or four lines with an open hex in its middle");
                // Every later step dereferences start, end and tree, so the test stops here when
                // the search failed.
                if (start == null)
                {
                    yield break;
                }
                // Species are tried in order. The first one whose planting is confirmed is grown
                // and ends the loop. If neither is confirmed, no tree stands and the blocked check
                // below fails.
                foreach (string species in new string[] { "acacia-koa", "kiawe" })
                {
                    controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 3 });
                    yield return WaitFor(Answered, 10f);
                    controller.Submit(new JObject { ["type"] = "plant", ["cell"] = tree.index, ["species"] = species, ["placement"] = "centered" }, null, true);
                    yield return WaitFor(() => test.PlantedConfirmed(tree, species), 10f);
                    if (test.PlantedConfirmed(tree, species))
                    {
                        // Two single-cell grow actions, each waiting up to 10 seconds for Answered.
                        for (int k = 0; k < 2; k++)
                        {
                            controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = tree.index });
                            yield return WaitFor(Answered, 10f);
                        }
                        break;
                    }
                }
                // The route between the same two ends is asked for again now that the tree stands.
                // Its problem text must shorten to "Tree in the way".
                string sealedBlock = controller.PathLeg(start, end).Item2;
                test.Check(sealedBlock != null && GameText.ShortProblem(sealedBlock) == "Tree in the way", "a tree in " + tree.index + " blocks the route " + string.Join(">", path) + " (\"" + sealedBlock + "\")");
                // Only a missing problem stops the test. A different problem text is logged as a
                // failure, and the test goes on.
                if (sealedBlock == null)
                {
                    yield break;
                }
                test.Frame(start, WatchSeconds);
                yield return Frames(SwayMaskLayer);
                // The selection is cleared before the start hex is tapped, so the fence line opens
                // from start alone.
                controller.Deselect();
                yield return Frames(3);
                yield return PressHex(start);
                hud.ForceRefresh();
                yield return Frames(3);
                yield return test.TapInterface(test.FrameCell("frame-fence"), "Fence", true, false, null, null);
                hud.ForceRefresh();
                yield return Frames(3);
                // Exactly one corner, equal to start, shows the line is open and nothing else has
                // been added yet.
                test.Check(
                    controller.PathActive && controller.PathCorners != null && controller.PathCorners.Count == 1 && controller.PathCorners[0] == start,
                    "the fence line starts at " + start.index + " (corners "
                    + string.Join(",", controller.PathCorners == null ? Enumerable.Empty<string>() : controller.PathCorners.Select(c => c.index)) + ")");
                Previews previews = FindAnyObjectByType<Previews>();
                Cell lineStart = previews is null ? null : previews.LineStartShown;
                test.Check(lineStart == start, "the hex the line starts from is filled green (filled " + (lineStart?.index ?? "none") + ")");
                SiteLighting lighting = test.bootstrap.Lighting;
                // Saved so the hour can be put back after both passes. It is only written back
                // when lighting exists.
                float hourBefore = lighting != null ? lighting.hour : FootstepsWalkSeconds;
                BlockedFeedback feedback = FindAnyObjectByType<BlockedFeedback>();
                // Day first, then night.
                foreach (var (light, hour) in new (string, float)[] { ("day", 10f), ("night", 21.5f) })
                {
                    // Without lighting, both passes run under the same light and differ only in
                    // their labels.
                    if (lighting != null)
                    {
                        lighting.hour = hour;
                        lighting.Apply();
                        yield return Frames(SwayMaskLayer);
                    }
                    yield return PressHex(end);
                    yield return new WaitForSecondsRealtime(1f);
                    hud.ForceRefresh();
                    yield return Frames(3);
                    // The tap on the end must leave the corner count at 1, while the preview must
                    // still include both the end and the tree's hex.
                    var (filled, redTargets, problem) = controller.PathPreview();
                    test.Check(
                        problem != null && filled.Contains(end.index) && filled.Contains(tree.index)
                        && controller.PathCorners != null && controller.PathCorners.Count == 1,
                        light + ": a tap on an end whose route a tree blocks shows that route, in red, and builds nothing ("
                        + filled.Count + " hexes shown, problem \"" + problem + "\", corners "
                        + (controller.PathCorners == null ? (int?)null : controller.PathCorners.Count) + ")");
                    // The tree's hex carries the red mark and the note "Tree in the way".
                    Transform blocker = feedback == null ? null : feedback.transform.Find("Route blocker");
                    // A mark only counts when the "Route blocker" child is active in the hierarchy
                    // and has a mesh. Its position is taken as that mesh's bounds centre.
                    MeshFilter mesh = blocker == null || !blocker.gameObject.activeInHierarchy ? null : blocker.GetComponent<MeshFilter>();
                    Vector3? markAt = mesh is null || mesh.sharedMesh is null ? (Vector3?)null : mesh.sharedMesh.bounds.center;
                    Vector3 pat = SiteFrame.ToUnity(tree.x, test.bootstrap.GroundY(tree.x, tree.z), tree.z);
                    // Only x and z are compared, within 2 m. For example, a mark at x 3.0, z 4.5
                    // against a tree at x 2.0, z 4.0 lies about 1.1 m away and passes.
                    test.Check(markAt.HasValue && new Vector2(markAt.Value.x - pat.x, markAt.Value.z - pat.z).magnitude < 2f, light + ": the tree's hex is marked red (" + (markAt.HasValue ? String.Format("the mark {0:0.0} m from it", new Vector2(markAt.Value.x - pat.x, markAt.Value.z - pat.z).magnitude) : "no mark") + ")");
                    string notesShown = String.Join(" | ", hud.HexNotesShown.Select(n => n.Item1 + "@" + n.Item2.x + "," + n.Item2.y));
                    // The controller's note must sit on the tree's x and z within 0.01 and carry
                    // the exact text, and the HUD must be showing a note with that text.
                    test.Check(
                        controller.HexNotes.Any(n => Math.Abs(n.X - tree.x) < 0.01 && Math.Abs(n.Z - tree.z) < 0.01 && n.Text == "Tree in the way")
                        && hud.HexNotesShown.Any(n => n.Item1 == "Tree in the way"),
                        light + ": \"Tree in the way\" stands beside the tree (notes shown: " + notesShown + ")");
                    Cell outlined = FindAnyObjectByType<Previews>() == null ? null : FindAnyObjectByType<Previews>().LineEndShown;
                    test.Check(outlined == end, light + ": the tapped end has its outline (outlined " + (outlined == null ? "none" : outlined.index) + ")");
                    // Passes when no toast is up, or when the toast that is up leaves out that
                    // phrase.
                    test.Check(!hud.ToastShown || !hud.Toast.Text.Contains("blocks this fence"), light + ": the toast does not say it again (\"" + (hud.ToastShown ? hud.Toast.Text : "") + "\")");
                    yield return test.Snapshot("7-blocked-" + light);
                }
                // The hour is restored before Done, so the final check runs under the original
                // light.
                if (lighting != null)
                {
                    lighting.hour = hourBefore;
                    lighting.Apply();
                }
                yield return test.TapInterface(test.FrameCell("frame-fence"), "Done", true, false, null, null);
                hud.ForceRefresh();
                yield return Frames(3);
                // The child is looked up again after Done. A missing feedback object, a missing
                // child or an inactive child all count as no mark.
                bool markLive = feedback != null && feedback.transform.Find("Route blocker") is Transform mark && mark.gameObject.activeInHierarchy;
                test.Check(!controller.PathActive && !markLive, string.Format("Done ends the line, and the red mark goes with its route (line {0}, mark {1})", controller.PathActive, markLive));
            }

            /// <summary>
            /// Waits half a real second, taps the given screen point with the next interface touch
            /// from test, then gives the UI five frames to settle.
            /// </summary>
            internal IEnumerator TapPoint(Vector2 at)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                yield return test.Tap(test.NextInterfaceTouch(), at);
                yield return Frames(5);
            }
        }
    }
}
