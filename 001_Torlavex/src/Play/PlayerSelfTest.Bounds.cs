/*
 * Drives the tutorial through the player's own controls and checks that razing stops at the edge
 * of the tutorial's open area. It waits for an idle controller, starts the tutorial over and picks
 * one edge hex of Soldera's area, which every later step works around. From that hex it measures
 * select similar, then selects open and closed hexes, answers the raze question with everything,
 * and compares the closed hexes against counts taken before. After SolderaBoxRaze repeats the edge
 * with a box, it turns Raze on as a tool with nothing selected and taps a closed hex, expecting an
 * "area-locked" refusal through ActionBlocked. The steps must run in this order, because each one
 * relies on the selection and tool state the one before leaves.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// Raze respects the hex area's edge on the tutorial's side. Select similar leaves the
    /// closed hexes out, the raze question asks only about the open hexes and says the
    /// closed ones are not open yet, and Raze as a tool on a closed hex is refused before
    /// it is sent.
    /// </summary>
    public sealed partial class PlayerSelfTest
    {
        /// <summary>
        /// On the tutorial's side. Soldera is started over and waits at step 1. An edge hex of
        /// Soldera's area is framed, select similar is measured from it, then open and closed
        /// hexes around it are selected and razed: the open ones are cleared, the closed ones
        /// keep their plants and grass and no mapped tree goes. After the box raze, Raze as a
        /// tool on a closed hex is refused and starts no job.
        /// </summary>
        private IEnumerator SolderaSelectBounds()
        {
            SiteController controller = bootstrap.Controller;
            Hud hud = bootstrap.Interface;

            // Waits up to 20 seconds for a connected tutorial with no running jobs, so the restart
            // begins from an idle controller.
            yield return WaitFor(() => controller.Tutorial != null && controller.Session.Connected
                    && controller.Jobs.Running.Count == 0, 20f);

            hud.StartTutorialOver();
            yield return WaitFor(() => controller.Tutorial != null && controller.Tutorial.IsSoldera
                    && controller.ConfirmedWorld != null && bootstrap.Site != null, LevelColourPlantElevation);
            Tutorial soldera = controller.Tutorial;
            Check(soldera != null && soldera.IsSoldera && soldera.Step == 1,
                $"Soldera at step 1 ({soldera?.Id} step {soldera?.Step})");
            // The coroutine ends here on a missing or non-Soldera tutorial, since everything after it
            // reads soldera.
            if (soldera == null || !soldera.IsSoldera) yield break;
            // The HUD is up with no dialog over it.
            bool HudReady() => hud.InterfaceRoot?.panel != null && !hud.DialogOpen;
            yield return WaitFor(() => HudReady() && Interactable(Pouch(0))
                    && Interactable(ToolButton(Verb.Raze)), 10f);

            SiteData site = bootstrap.Site;
            SiteData.TutorialData board = soldera.Site;
            SiteData.Cell CellOf(string index) => site.CellsByIndex.TryGetValue(index ?? "", out var c) ? c : null;
            // Open: the tutorial does not keep the hex closed.
            bool Encloses(SiteData.Cell c) => c != null && !soldera.Closed(c.index);
            // A hex's plants in the shown world; a tree, and wild grass, among them.
            List<(string Kind, Newtonsoft.Json.Linq.JObject Plant)> PlantsOf(SiteData.Cell c) => SiteRules.Entries(Torlavex.Net.WorldCells.Hex(controller.World, c.index));
            bool Treed(SiteData.Cell c) => PlantsOf(c).Any(p => p.Kind == "tree");
            bool Grassed(SiteData.Cell c) => WildIn(controller.World, c) > 0;
            // An edge hex is an area cell with at least one neighbour the board does not enclose.
            // Sorting by canopy and then by index makes the pick repeat across runs: with equal
            // canopy, "a10" comes before "a2" under ordinal comparison, because '1' sorts before
            // '2'.
            SiteData.Cell boundary = board.area.Select(CellOf)
                .Where(c => c != null && c.neighbors.Any(n => !Encloses(CellOf(n))))
                .OrderBy(c => c.canopies?.Count ?? 0)
                .ThenBy(c => c.index, System.StringComparer.Ordinal)
                .FirstOrDefault();
            Check(boundary != null,
                $"Soldera has an edge hex whose wild grass grows on the ring beside it ({boundary?.index ?? "none"}, {(boundary == null ? "" : string.Join(" ", PlantsOf(boundary).Select(p => p.Kind)))})");
            if (boundary == null) yield break;

            yield return FrameAround(boundary, 45f);

            // Similar selects the hex and the hexes of the same kind, but none the tutorial
            // keeps closed.
            controller.Deselect();
            // Two frames pass after Deselect, so select similar starts from an empty selection.
            yield return Frames(2);
            yield return SelectSimilarAt(boundary, "a Soldera hex at the edge");
            List<string> similar = controller.Selection.ToList();
            // Only ids inside board.area that the board does not enclose count as closed, so hexes
            // beyond the area never add to similarClosed.
            int similarClosed = similar.Count(i => board.area.Contains(i) && !Encloses(CellOf(i)));
            Debug.Log($"SelfTest: select similar from {boundary.index} selected {similar.Count} hexes, {similarClosed} of them closed.");
            Check(similar.Contains(boundary.index) && similar.Count > 1,
                $"select similar selects the start hex and the hexes like it ({similar.Count})");
            Check(similarClosed == 0,
                $"select similar adds no hex the tutorial keeps closed ({similarClosed} of {similar.Count})");
            yield return SaveTutorialCapture("select-bounds-soldera-similar");

            // The edge hex and up to two open hexes beside it that carry plants or grass, and
            // up to three closed hexes beside it that do.
            List<SiteData.Cell> openTargets = boundary.neighbors.Where(n => board.area.Contains(n)).Select(CellOf)
                .Where(c => c != null && Encloses(c)
                    && (Treed(c) || Grassed(c)))
                .Take(2).Prepend(boundary).ToList();
            // Uses the same plants-or-grass test as openTargets (a tree or wild grass), with Encloses negated. It takes at most three hexes, in
            // neighbour order.
            List<SiteData.Cell> closedTargets = boundary.neighbors.Where(n => board.area.Contains(n)).Select(CellOf)
                .Where(c => c != null && !Encloses(c)
                        && (Treed(c) || Grassed(c)))
                .Take(3).ToList();
            // And up to two closed hexes a ring further out that hold only ground cover.
            IEnumerable<SiteData.Cell> fartherTargets = closedTargets
                .SelectMany(c => c.neighbors).Distinct()
                .Where(n => board.area.Contains(n)).Select(CellOf)
                .Where(c => c != null && !Encloses(c) && !Treed(c)
                        && !Grassed(c) && PlantsOf(c).Count > 0)
                .OrderBy(c => c.index, System.StringComparer.Ordinal).Take(2);
            // The farther hexes have no tree and no wild grass, so they can
            // never repeat a hex already in closedTargets. This keeps the keys unique for
            // ToDictionary below.
            closedTargets.AddRange(fartherTargets);
            // Farther hexes pass the plants-or-grass part of this check through plants.Count
            // alone.
            Check(closedTargets.Count >= 2 && closedTargets.All(c => PlantsOf(c).Count > 0 || Grassed(c)),
                $"closed hexes with plants or grass beside Soldera ({closedTargets.Count})");
            // Item1 is the shown plant count and Item2 is WildIn in the confirmed world; later
            // checks compare against each separately.
            Dictionary<string, (int, int)> before = closedTargets.ToDictionary(c => c.index, c => (PlantsOf(c).Count, WildIn(controller.ConfirmedWorld, c)));
            int treesBefore = RemovedCanopies(controller.ConfirmedWorld);

            yield return SelectCells(openTargets.Concat(closedTargets).ToList());
            // Every closed target should be in the selection, because the raze question, not the
            // selection, is what must leave them out.
            int selectedClosed = controller.Selection.Count(i => board.area.Contains(i) && !Encloses(CellOf(i)));
            Check(selectedClosed == closedTargets.Count,
                $"Shift-clicks (Brush taps) can still take closed hexes into the selection, to look at them ({selectedClosed})");
            yield return Act(ToolButton(Verb.Raze), "Raze (open and closed hexes)");
            yield return WaitFor(() => controller.PendingRaze != null, 3f);
            // If no question appears within 3 seconds, asked is empty and the check below fails
            // instead of throwing.
            List<string> asked = controller.PendingRaze?.Cells.Select(c => c.index).ToList() ?? new List<string>();
            Check(asked.Count > 0 && asked.All(i => board.area.Contains(i) && Encloses(CellOf(i))),
                $"the raze question asks only about open hexes ({asked.Count(i => board.area.Contains(i) && !Encloses(CellOf(i)))} closed of {asked.Count})");
            // The plan is read only for its text, which must name the closed hexes as not open
            // yet.
            VerbPlan plan = controller.PlanVerb(Verb.Raze, -1, dryRun: true);
            Check(plan.Text?.Contains("not open yet") ?? false,
                $"the raze question says the closed hexes are not open yet ({plan.Text})");
            yield return SaveTutorialCapture("select-bounds-soldera-raze-question");
            // The script answers as the player does: all of it.
            VisualElement all = InterfaceElementAny(e => e is UnityEngine.UIElements.Button && e.name == "raze-all");
            // The question is answered only if it is still pending. RazeYes is the fallback when
            // no "raze-all" button exists.
            if (controller.PendingRaze != null)
                yield return Act(all ?? RazeYes(), "Raze everything");
            // The timeout grows by one second per target: 3 open and 4 closed targets give 27
            // seconds.
            yield return WaitFor(() => controller.Jobs.Running.Count == 0,
                openTargets.Count + closedTargets.Count + 20f);
            yield return WaitFor(() => openTargets.All(Cleared), 20f);
            // Gives the world two more real seconds before the checks read it.
            yield return new WaitForSecondsRealtime(2f);
            Check(openTargets.All(Cleared),
                "the raze cleared the open hexes");
            // Only a drop in WildIn below the snapshot counts as a change; a rise passes.
            List<SiteData.Cell> changed = closedTargets.Where(c => WildIn(controller.ConfirmedWorld, c) < before[c.index].Item2).ToList();
            Check(changed.Count == 0,
                $"every closed hex still holds its plants and grass, in the authority's world ({string.Join(", ", changed.Select(c => c.index))})");
            List<SiteData.Cell> shown = closedTargets.Where(c => PlantsOf(c).Count < before[c.index].Item1).ToList();
            Check(shown.Count == 0,
                $"and in the shown world ({string.Join(", ", shown.Select(c => c.index))})");
            Check(RemovedCanopies(controller.ConfirmedWorld) == treesBefore,
                $"no mapped tree went ({treesBefore} → {RemovedCanopies(controller.ConfirmedWorld)})");
            yield return SaveTutorialCapture("select-bounds-soldera-razed");

            // The same edge with a box selection.
            yield return SolderaBoxRaze(boundary);
            // Clears what the box raze left selected before Raze is used as a tool.
            controller.Deselect();
            yield return Frames(3);

            // The player razes the closed hex itself this time: a tap on one is not sent to
            // be razed, and Raze being on as a tool is not a selection of it.
            SiteData.Cell target = closedTargets.FirstOrDefault(Treed);
            // Needs a hex with a tree. A hex holding only grass or only ground cover never
            // qualifies, so farther targets are never picked.
            Check(target != null, "a closed hex is left for Raze as a tool");
            if (target == null) yield break;
            int tolls = WildIn(controller.ConfirmedWorld, target);
            yield return Act(ToolButton(Verb.Raze), "Raze (nothing selected: Raze stays on as a tool)");
            yield return Frames(5);
            string refused = null;
            // The handler is attached before the field is framed and tapped, and it is removed
            // after the loop whether or not a refusal came.
            controller.ActionBlocked += RecordRefusal;
            yield return IntoField(target, "a closed hex with Raze on as a tool");
            // A tap that lands on an animal selects it instead: the player waits and tries again.
            int jobsBefore = controller.Jobs.Running.Count;
            // Up to three tries: the loop stops on a refusal, or after a tap that selected no
            // animal.
            for (int attempt = 0; attempt < 3 && refused == null; attempt++)
            {
                if (attempt > 0)
                {
                    Debug.Log($"SelfTest: the {(playTouch ? "tap" : "click")} on the closed hex selected the animal {controller.SelectedAnimal}; the player waits and tries again.");
                    yield return new WaitForSecondsRealtime(2f);
                }
                if (playTouch)
                {
                    // Waits past the double-tap window before each tap, so two taps in a row are
                    // not read as a double tap.
                    yield return new WaitForSecondsRealtime(bootstrap.CameraController.Touches.DoubleTapSeconds + 0.1f);
                    yield return Tap(1, ScreenOf(target));
                }
                else yield return Click(ScreenOf(target));
                yield return Frames(10);
                // Only a tap that selected an animal is tried again.
                if (controller.SelectedAnimal == null) break;
            }
            controller.ActionBlocked -= RecordRefusal;
            // The refusal reason must be exactly "area-locked".
            Check(refused == "area-locked",
                "Raze as a tool on a closed hex refuses it before it is sent (" + (refused ?? "no refusal") + ")");
            Check(controller.Jobs.Running.Count == jobsBefore,
                $"and starts no raze ({controller.Jobs.Running.Count} jobs running)");
            // After WeatherHoldSeconds, WildIn on the tapped hex may rise but must not fall below
            // its value before the tap.
            yield return new WaitForSecondsRealtime(WeatherHoldSeconds);
            Check(WildIn(controller.ConfirmedWorld, target) >= tolls,
                $"the closed hex keeps its grass ({tolls} → {WildIn(controller.ConfirmedWorld, target)})");
            // A second press of Raze turns the tool off.
            yield return Act(ToolButton(Verb.Raze), "Raze again (puts the tool away)");
            // The selection left by the tap is cleared, so nothing is there to raze.
            controller.Deselect();
            yield return Frames(3);

            // Cleared: no tree and no wild grass left in the shown world.
            bool Cleared(SiteData.Cell c) => !Treed(c) && !Grassed(c);

            // Keeps the last reason received, so a later refusal replaces an earlier one.
            void RecordRefusal(SiteData.Cell cell, string reason) => refused = reason;
        }

        /// <summary>
        /// Off the tutorial's side: select similar from a hex beside a post, inside a drawn fence,
        /// takes no hex from outside that fence.
        /// </summary>
        private IEnumerator FenceSelectBounds()
        {
            SiteController controller = bootstrap.Controller;
            SiteData site = bootstrap.Site;
            yield return WaitFor(() => controller.World != null, 20f);
            var posts = ((controller.World?["fencePosts"] as Newtonsoft.Json.Linq.JArray)?.Select(p => (string)p) ?? Enumerable.Empty<string>()).ToList();
            var segments = ((controller.World?["fenceSegments"] as Newtonsoft.Json.Linq.JArray)?.Select(k => (string)k) ?? Enumerable.Empty<string>()).ToList();
            // The first hex beside a post, in index order, that lies inside a closed fence.
            SiteData.Cell start = posts.Where(site.CellsByIndex.ContainsKey).SelectMany(p => site.CellsByIndex[p].neighbors ?? new List<string>())
                .Distinct().Where(site.CellsByIndex.ContainsKey).Select(n => site.CellsByIndex[n])
                .OrderBy(c => c.index, System.StringComparer.Ordinal)
                .FirstOrDefault(c => HexSelection.FencedArea(c, posts, segments, site) != null);
            Check(start != null, $"the site has a hex inside a drawn fence ({start?.index ?? "none"}, {posts.Count} posts)");
            if (start == null) yield break;
            var inside = HexSelection.FencedArea(start, posts, segments, site);
            yield return FrameAround(start, 45f);
            controller.Deselect();
            yield return Frames(2);
            yield return SelectSimilarAt(start, "a hex inside a fence");
            List<string> similar = controller.Selection.ToList();
            int outside = similar.Count(i => !site.CellsByIndex.TryGetValue(i, out var c) || !inside(c));
            Check(similar.Contains(start.index) && outside == 0,
                $"select similar from a fenced hex stays inside its fence ({outside} of {similar.Count} outside)");
            yield return SaveTutorialCapture("select-bounds-fence-similar");
        }
    }
}
