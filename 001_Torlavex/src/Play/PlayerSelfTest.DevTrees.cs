/*
 * Plants four trees around an open hex and grows them with dev actions. It then drives the Dev
 * panel's Plants pull-out with synthetic clicks through the selection cases, Kill tree, Fell now,
 * Advance decay and the Decay Rate ×10 switch. After each action it reads the result back from the
 * world snapshot, the site's cells and dead-tree records, the dead-tree view's phase and fall
 * state, and the HUD's buttons, result line, status line and tooltips. The steps share the `trees`
 * list, the `played` latches and one held camera pose, and must run in this order because each
 * step starts from the state the last one left. Failures are recorded through Check; only a few
 * missing preconditions end the coroutine early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        /// The dead-tree step, with the animals frozen: four grown trees are killed, felled and
        /// decayed through the Dev panel, each state read back from the world snapshot and the
        /// dead-tree view and captured in the window.
        private IEnumerator DevTreesTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var view = bootstrap.View;
            var site = bootstrap.Site;
            var root = hud.InterfaceRoot;

            // No mouse means no player: the synthetic clicks must have one to ride.
            if (mouse == null) { mouse = InputSystem.AddDevice<Mouse>(); mouse.MakeCurrent(); }
            // A keyboard device must exist because the Shift-click below holds LeftShift through
            // WithKey.
            if (keyboard == null) keyboard = InputSystem.AddDevice<Keyboard>();
            // Waits until the controller is Dynamic and a world snapshot has arrived, bounded by
            // LevelColourPlantElevation.
            yield return WaitFor(() => controller.SiteActive && view.World != null, LevelColourPlantElevation);
            Check(view?.World != null && view.DeadTrees != null, "world snapshot received, with the dead-tree view");
            // Almost every later step reads both the snapshot and view.DeadTrees, so the step ends
            // here without them. The Check above has already recorded the failure.
            if (view?.World == null || view.DeadTrees == null)
                yield break;
            // Animals stay frozen for the whole step and are released again before each of the two
            // normal exits.
            yield return SetAnimalsFrozen(true, "dev trees");
            Debug.Log($"SelfTest: dev trees test on {site.siteId}, window {Screen.width}×{Screen.height}, batch {Application.isBatchMode}.");

            // The first kiawe is planted on this hex itself, and the other trees are placed
            // relative to it.
            var area = OpenArea();
            Check(area != null, "found an open area for the trees");
            if (area == null) yield break;
            // Keeps the cells that the radius-3 brush covers but the radius-2 brush does not, so
            // every other tree stands a ring away from the first.
            var near = HexSelection.Brush(area, 3, site).Except(HexSelection.Brush(area, 2, site)).ToList();
            // The ring cell with the smallest x and the one with the largest x lie on opposite
            // sides of the area.
            var second = near.OrderBy(c => c.x).FirstOrDefault();
            var third = near.OrderByDescending(c => c.x).FirstOrDefault();
            // The fourth tree takes the remaining ring cell farthest by hex distance from the
            // second, which spreads the four trees apart.
            var fourth = near.Where(c => c != second && c != third)
                .OrderByDescending(c => Torlavex.World.H3Path.GridDistance(c.index, second.index))
                .FirstOrDefault();

            // The order fixes each tree's role later: trees[0] is killed and decayed away,
            // trees[1] is felled alive, trees[2] (the koa) is felled, and trees[3] is killed under
            // Decay Rate ×10.
            var planted = new List<(Cell cell, string species)>
            {
                (area, "kiawe"),
                (second, "kiawe"),
                (third, "acacia-koa"),
                (fourth, "kiawe"),
            };
            // Only covers present in the site's resources are used; if neither is there, the list
            // is empty and no neighbour gets covers planted.
            var covers = new[] { "ilima", "pili" }.Where(s => controller.Catalog.Get(s) != null).ToList();
            // Every tree species and every available cover gets a debug.seed of amount 6 before
            // any plant order is submitted. The 15-second wait then lets the simulation take them
            // in.
            foreach (var name in new[] { "kiawe", "acacia-koa" }.Concat(covers))
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = name, ["amount"] = 6 });
            yield return SimSeconds(15f);

            // Starts with the four tree hexes so none of them is razed as another tree's
            // neighbour. Each chosen neighbour is added, so two trees never share a cover hex.
            var taken = new HashSet<string>(planted.Select(p => p.cell.index));
            foreach (var (cell, species) in planted)
            {
                // A cleared neighbour gets the ground covers.
                var close = cell.neighbors.Select(i => site.cells.FirstOrDefault(c => c.index == i))
                    .FirstOrDefault(c => c != null && c.plantable && !taken.Contains(c.index));
                if (close != null)
                {
                    taken.Add(close.index);
                    // Razing with target "all" empties the neighbour before the covers are planted
                    // into it.
                    controller.Submit(new JObject { ["type"] = "raze", ["cell"] = close.index, ["target"] = "all" });
                    foreach (var shrub in covers)
                        controller.Submit(new JObject { ["type"] = "plant", ["cell"] = close.index, ["species"] = shrub, ["placement"] = "random" });
                }
                else Debug.LogWarning($"SelfTest: dev trees: no hex beside {cell.index} for the ground covers; its {species} stays at stage 3.");
                // The tree itself is always planted centered, whether or not a cover hex was
                // found, and after its neighbour's orders.
                controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = species, ["placement"] = "centered" });
            }
            yield return SimSeconds(15f);

            // Four rounds of debug.grow, each aimed at one tree's cell (all = false), with 15
            // simulated seconds after each round.
            for (var n = 0; n < 4; n++)
            {
                foreach (var (cell, _) in planted)
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = cell.index });
                yield return SimSeconds(15f);
            }
            // Each tuple carries the tree's cell, species and plant id. The id is null when
            // PlantRecord finds no plant of that species in the cell.
            var trees = planted.Select(p => (p.cell, p.species, id: (string)PlantRecord(p.cell, p.species)?["id"])).ToList();
            foreach (var tree in trees)
                Check(tree.id != null, $"each tree grows ({tree.species} in {tree.cell.index}, stage {(int?)PlantRecord(tree.cell, tree.species)?["growth"]})");
            // A missing id would make every later lookup by id meaningless, so the step stops. The
            // Checks above name the tree that failed.
            if (trees.Any(t => t.id == null))
                yield break;
            // Waits up to 45 s for all four trees to reach their grown size; the Check below
            // records the outcome either way.
            yield return WaitFor(() => trees.All(t => Grown(t.cell, t.id)), 45f);
            Check(trees.All(t => Grown(t.cell, t.id)), $"each tree rests at its grown size ({string.Join(", ", trees.Select(t => $"{t.species} in {t.cell.index}"))})");
            Debug.Log($"SelfTest: dev trees: {string.Join("; ", trees.Select(t => TreeLine(t.cell, t.species, t.id)))}.");

            // The toggle is clicked only while the panel is closed, so a panel already open is not
            // clicked shut.
            if (!hud.DevPanelOpen)
                yield return PlayerClick(root.Q<Button>("dev-toggle"), "Dev");
            Check(hud.DevPanelOpen, "the Dev panel opens");
            // After the Plants pull-out opens, its element (Item1 of the returned tuple) is kept
            // to confirm later that the rate switch sits inside it.
            yield return OpenProgressionPullOut(hud, "plants", "▶ Plants");
            var panel = hud.PullOutForTest("plants").Item1;
            // Dev looks the buttons up again on every call, and the step stops if any of the three
            // is missing.
            Check(Dev("kill") != null && Dev("fell") != null && Dev("advance") != null,
                "Plants holds Kill tree, Fell now and Advance decay one class");
            if (Dev("kill") == null || Dev("fell") == null || Dev("advance") == null)
                yield break;

            // Nothing selected: every button falls idle.
            controller.ClearSelection();
            // Settle gives the HUD time to refresh the buttons and the result line before they are
            // read.
            yield return Settle();
            Debug.Log($"SelfTest: dev trees, nothing selected: line “{devResult()?.text}”; {Status()}.");
            foreach (var button in new[] { Dev("kill"), Dev("fell"), Dev("advance") })
                NoSelectionAsk(button, "nothing selected", "nothing selected");
            yield return WindowShot("trees-1-nothing-selected");

            // The area hex holds trees[0], so framing it puts the first kiawe on screen for the
            // click.
            FrameHex(area);
            yield return CameraSettle();
            yield return ClickHex(trees[0].cell);
            // The centre of the window in pixels, for example (960, 540) in a 1920×1080 window.
            var middle = new Vector2(Screen.width / 2f, Screen.height / 2f);
            // Picks a ring cell other than the area whose screen point lies strictly inside the
            // window and nearest its centre. Cells near the middle are the ones least likely to
            // sit under the HUD panels at the edges.
            var clear = near.Where(c => c != area && ScreenOf(c) is var p && p.x > 0 && p.x < Screen.width && p.y > 0 && p.y < Screen.height)
                .OrderBy(c => Vector2.Distance(ScreenOf(c), middle))
                .FirstOrDefault();
            Check(clear != null, "a hex beside the kiawe shows clear of the panels, for the Shift-click");
            // A short real-time pause keeps the Shift-click apart from the first click.
            yield return new WaitForSecondsRealtime(0.45f);
            // Holding LeftShift during the click adds the hex to the selection instead of
            // replacing it.
            if (clear != null) yield return WithKey(Key.LeftShift, Click(ScreenOf(clear)));
            yield return new WaitForSecondsRealtime(CloseLookDown);
            yield return Settle();
            Debug.Log($"SelfTest: dev trees, {controller.Selection.Count} hexes selected: line “{devResult()?.text}”; {Status()}.");
            // The two-hex checks run only when the second hex was really added, so a missed click
            // is not counted twice.
            Check(controller.Selection.Count > 1, $"Shift-click adds a second hex ({controller.Selection.Count} selected)");
            if (controller.Selection.Count > 1)
            {
                foreach (var button in new[] { Dev("kill"), Dev("fell"), Dev("advance") })
                    NoSelectionAsk(button, "two hexes selected", "two hexes");
                // The Kill tree tooltip must match this text exactly.
                Check(Dev("kill").tooltip == "Select one hex, then one tree in it", $"two hexes: the tooltip asks for one hex (“{Dev("kill").tooltip}”)");
            }

            // A map tree: the buttons stay off and the line says map trees stay.
            var mapTree = site.cells.Where(c => c != area && StayingMapTree(controller, c))
                .OrderBy(c => Torlavex.World.H3Path.GridDistance(c.index, area.index))
                .FirstOrDefault();
            // The map tree is the nearest cell to the area, other than the area itself, for which
            // StayingMapTree holds. Without one, the step is skipped with a warning.
            if (mapTree != null)
            {
                FrameHex(mapTree);
                yield return CameraSettle();
                // Clearing first makes the click a fresh single-hex selection rather than an
                // addition to the two hexes from the Shift-click.
                controller.ClearSelection();
                yield return ClickHex(mapTree);
                Debug.Log($"SelfTest: dev trees, map tree hex {mapTree.index} selected ({controller.Selection.Count} hexes): line “{devResult()?.text}”; {Status()}.");
                foreach (var button in new[] { Dev("kill"), Dev("fell"), Dev("advance") })
                    NoSelectionAsk(button, "a map tree", "map tree");
                // The result line must mention "map" in any letter case; a missing line counts as
                // a failure.
                Check(devResult()?.text?.Contains("map", StringComparison.OrdinalIgnoreCase) ?? false, $"the line says map trees stay (“{devResult()?.text}”)");
                // The pointer rests on Fell now while it is off; the HUD tooltip must still show
                // that button's tooltip, which must not be empty, within 3 s.
                yield return MoveMouse(PanelCenter(Dev("fell")));
                yield return WaitFor(() => hud.TooltipTextForTest == Dev("fell").tooltip, 3f);
                Check(hud.TooltipTextForTest == Dev("fell").tooltip && !string.IsNullOrEmpty(Dev("fell").tooltip), $"the pointer on Fell now, off, shows its tooltip (“{hud.TooltipTextForTest}”)");
                yield return WindowShot("trees-2-map-tree");
                // Kill tree is pressed here only when it is enabled. Its outcome is then logged
                // and captured, not checked.
                if (Dev("kill").enabledSelf)
                {
                    yield return PlayerClick(Dev("kill"), "Kill tree on a map tree");
                    yield return new WaitForSecondsRealtime(3f);
                    Debug.Log($"SelfTest: dev trees, Kill tree on a map tree: status “{StatusLine()}”; Dev panel “{hud.DevResultText}”.");
                    yield return WindowShot("trees-2b-map-tree-kill-pressed");
                }
            }
            else Debug.LogWarning("SelfTest: dev trees: this site has no map tree that stays; the map-tree step is skipped.");

            // A living kiawe: Kill tree and Fell now are on.
            var kiawe = trees[0];
            FrameHex(kiawe.cell);
            yield return CameraSettle();
            controller.ClearSelection();
            // The same frame, settle, clear and click sequence selects each tree before its
            // buttons are read.
            yield return ClickHex(kiawe.cell);
            Debug.Log($"SelfTest: dev trees, kiawe hex selected: line “{devResult()?.text}”; {Status()}.");
            // The result line must contain the kiawe's plant id, which shows the panel targets
            // that very tree.
            Check(devResult()?.text?.Contains(kiawe.id) ?? false, $"the line names the kiawe (“{devResult()?.text}”)");
            EnabledFor(Dev("kill"), "living kiawe");
            EnabledFor(Dev("fell"), "living kiawe");
            NoSelectionAsk(Dev("advance"), "a living tree", "living kiawe");
            // Fell now's tooltip must contain "physics" for the living kiawe.
            Check(Dev("fell").tooltip?.Contains("physics") ?? false, $"Fell now's tooltip says the kiawe falls with physics (“{Dev("fell").tooltip}”)");
            yield return WindowShot("trees-3-living-kiawe");

            // Kill tree: the kiawe starts to die.
            var camera = bootstrap.CameraController.transform;
            // The camera pose is taken once, before the first tree action. Kill tree, Fell now and
            // Advance decay are each compared against this same pose, so the camera must stay put
            // through the whole sequence.
            var camAt = (camera.position, camera.rotation);
            // FallButtonClick takes the button, a label, the word the result should show and an
            // optional callback. Kill tree passes none; the Fell now clicks pass their latch.
            yield return FallButtonClick(Dev("kill"), "Kill tree", "killed", null);
            // The kill must show in the dead-tree view as the Dying phase within 10 s.
            yield return WaitFor(() => view.DeadTrees.PhaseOf(kiawe.id) == FallenTrees.Phase.Dying, 10f);
            Check(view.DeadTrees.PhaseOf(kiawe.id) == FallenTrees.Phase.Dying, $"Kill tree: the kiawe is dying in view ({view.DeadTrees.PhaseOf(kiawe.id)})");
            CameraHeld(camera, camAt, "Kill tree");
            Debug.Log($"SelfTest: dev trees, after Kill tree: line “{devResult()?.text}”; status “{StatusLine()}”; {Status()}.");
            // A dying tree can be felled but neither killed again nor advanced, since Advance
            // decay needs a fallen tree.
            NoSelectionAsk(Dev("kill"), "a dying tree", "dying kiawe");
            EnabledFor(Dev("fell"), "dying kiawe");
            NoSelectionAsk(Dev("advance"), "a standing tree", "dying kiawe");
            yield return new WaitForSecondsRealtime(2f);
            yield return WindowShot("trees-4-kiawe-dying");

            // The latch uses |=, so a Play state seen at any poll counts even if the fall has
            // already ended by the time of the Check.
            var played = false;
            // The same latch goes to FallButtonClick, so a Play seen while the click is handled
            // also counts.
            yield return FallButtonClick(Dev("fell"), "Fell now", "felled", () => played |= view.DeadTrees.FallOf(kiawe.id)?.Item1 == DeadTreeView.Fall.Play);
            yield return WaitFor(() => played |= view.DeadTrees.FallOf(kiawe.id)?.Item1 == DeadTreeView.Fall.Play, 15f);
            Check(played, $"Fell now: the dying kiawe's fall plays ({view.DeadTrees.FallOf(kiawe.id)})");
            // This second wait, at most 5 s, only times the screenshot; the capture is taken only
            // while the fall is still playing.
            yield return WaitFor(() => view.DeadTrees.FallOf(kiawe.id)?.Item1 == DeadTreeView.Fall.Play, 5f);
            if (played && view.DeadTrees.FallOf(kiawe.id)?.Item1 == DeadTreeView.Fall.Play)
                yield return WindowShot("trees-5-kiawe-falling");
            // The felled kiawe must come to rest (Fall.Still) within 20 s.
            yield return WaitFor(() => view.DeadTrees.FallOf(kiawe.id)?.Item1 == DeadTreeView.Fall.Still, 20f);
            Check(view.DeadTrees.FallOf(kiawe.id)?.Item1 == DeadTreeView.Fall.Still, $"Fell now: the kiawe lies still ({view.DeadTrees.FallOf(kiawe.id)})");
            CameraHeld(camera, camAt, "Fell now");
            Debug.Log($"SelfTest: dev trees, after Fell now: line “{devResult()?.text}”; status “{StatusLine()}”; {Status()}.");
            // Once the kiawe is a log, only Advance decay stays on.
            NoSelectionAsk(Dev("kill"), "a log", "kiawe log");
            NoSelectionAsk(Dev("fell"), "a log", "kiawe log");
            EnabledFor(Dev("advance"), "kiawe log");
            yield return WindowShot("trees-6-kiawe-log");

            // Advance decay, a class at a time, through the stump until the log is gone.
            for (var step = 2; step <= 7; step++)
            {
                // The step number becomes the class the log should reach. Steps 2–5 index the
                // numeral array (index 0 is never used), so step 3 gives "class III"; step 6 gives
                // "stump" and step 7 gives "gone". The loop starts at 2 because the new log is
                // class I.
                var target = step <= 5 ? $"class {new[] { "", "I", "II", "III", "IV", "V" }[step]}" : step == 6 ? "stump" : "gone";
                // If Advance decay switches off early, the failure is recorded with the current
                // class, which is step − 1 (or "stump" at step 7), and the loop stops.
                if (!Dev("advance").enabledSelf)
                {
                    Check(false, $"Advance decay is on for the {(step == 7 ? "stump" : $"class {step - 1} log")} ({Status()})");
                    break;
                }
                // The expected word is the target label itself, for example "class IV" or "gone".
                yield return FallButtonClick(Dev("advance"), $"Advance decay to {target}", target, null);
                if (step == 4) yield return WindowShot("trees-7-kiawe-class-iv");
                // Step 6 should leave the kiawe as a stump in the view. At that point only Advance
                // decay may stay on.
                if (step == 6)
                {
                    yield return WaitFor(() => view.DeadTrees.PhaseOf(kiawe.id) == FallenTrees.Phase.Trunk, 10f);
                    Check(view.DeadTrees.PhaseOf(kiawe.id) == FallenTrees.Phase.Trunk, $"Advance decay past class V leaves a trunk in view ({view.DeadTrees.PhaseOf(kiawe.id)})");
                    Debug.Log($"SelfTest: dev trees, the trunk: line “{devResult()?.text}”; status “{StatusLine()}”; {Status()}.");
                    NoSelectionAsk(Dev("kill"), "a stump", "kiawe stump");
                    NoSelectionAsk(Dev("fell"), "a stump", "kiawe stump");
                    EnabledFor(Dev("advance"), "kiawe stump");
                    yield return WindowShot("trees-7b-kiawe-stump");
                }
            }
            // After the last step the kiawe's dead-tree record must disappear from its cell within
            // 10 s.
            yield return WaitFor(() => DeadTree(kiawe.cell, kiawe.id) == null, 10f);
            Check(DeadTree(kiawe.cell, kiawe.id) == null, "the last Advance decay takes the trunk away");
            CameraHeld(camera, camAt, "Advance decay");
            Debug.Log($"SelfTest: dev trees, after the log went: line “{devResult()?.text}”; {Status()}.");
            // With no tree left on the hex, all three buttons must be off.
            foreach (var button in new[] { Dev("kill"), Dev("fell"), Dev("advance") })
                NoSelectionAsk(button, "no tree left", "empty hex");

            // Fell now on a living kiawe.
            var other = trees[1];
            // The second kiawe was never killed, so this exercises Fell now on a living tree.
            FrameHex(other.cell);
            yield return CameraSettle();
            controller.ClearSelection();
            yield return ClickHex(other.cell);
            Check((devResult()?.text?.Contains(other.id) ?? false) && Dev("fell").enabledSelf,
                $"the second kiawe is the target and Fell now is on (“{devResult()?.text}”; {Status()})");
            // Resetting the latch stops the first kiawe's fall from counting for this tree.
            played = false;
            yield return FallButtonClick(Dev("fell"), "Fell now (living kiawe)", "felled", () => played |= view.DeadTrees.FallOf(other.id)?.Item1 == DeadTreeView.Fall.Play);
            yield return WaitFor(() => played |= view.DeadTrees.FallOf(other.id)?.Item1 == DeadTreeView.Fall.Play, 15f);
            Check(played, $"Fell now: a living kiawe's fall plays ({view.DeadTrees.FallOf(other.id)})");
            yield return WaitFor(() => view.DeadTrees.FallOf(other.id)?.Item1 == DeadTreeView.Fall.Play, 5f);
            // This tree is not awaited to Still here; it is later expected to exist as a dead-tree
            // record when the decay rate is checked.
            if (played && view.DeadTrees.FallOf(other.id)?.Item1 == DeadTreeView.Fall.Play)
                yield return WindowShot("trees-8-living-kiawe-falling");

            // The acacia-koa: Fell now tips it over.
            var koa = trees[2];
            FrameHex(koa.cell);
            yield return CameraSettle();
            controller.ClearSelection();
            yield return ClickHex(koa.cell);
            Debug.Log($"SelfTest: dev trees, koa hex selected: line “{devResult()?.text}”; {Status()}.");
            // For the koa, Fell now must be on and its tooltip must say "falls now", which is also
            // the word expected in the result.
            Check(Dev("fell").enabledSelf && Dev("fell").tooltip?.Contains("falls now") == true, $"Fell now is on for the koa and its tooltip says it falls now (“{Dev("fell").tooltip}”)");
            var koaTipped = false;
            yield return FallButtonClick(Dev("fell"), "Fell now (koa)", "falls now", () => koaTipped |= view.DeadTrees.FallOf(koa.id)?.Item1 == DeadTreeView.Fall.Play);
            // The koa's own latch, with a 10-second wait for the fall to start.
            yield return WaitFor(() => koaTipped |= view.DeadTrees.FallOf(koa.id)?.Item1 == DeadTreeView.Fall.Play, 10f);
            Check(koaTipped, $"Fell now: the koa tips over ({view.DeadTrees.FallOf(koa.id)})");
            // The koa must be a log in the view and lying still within 15 s; both conditions are
            // needed.
            yield return WaitFor(() => view.DeadTrees.PhaseOf(koa.id) == FallenTrees.Phase.Log && view.DeadTrees.FallOf(koa.id)?.Item1 == DeadTreeView.Fall.Still, 15f);
            Check(view.DeadTrees.PhaseOf(koa.id) == FallenTrees.Phase.Log && view.DeadTrees.FallOf(koa.id)?.Item1 == DeadTreeView.Fall.Still,
                $"Fell now: the koa lies as a log ({view.DeadTrees.PhaseOf(koa.id)}, {view.DeadTrees.FallOf(koa.id)})");
            // A real-time second of pause before the log is captured.
            yield return new WaitForSecondsRealtime(1f);
            yield return WindowShot("trees-9-koa-log");

            // The map kiawe: Fell now turns it into a dead tree that names its canopy, and its crown goes.
            var mapKiawe = site.cells.Where(c => SiteRules.Entries(WorldCells.Hex(controller.World, c.index))
                    .Any(e => (e.Item2["species"] as JArray)?.Values<string>().Contains("kiawe") == true))
                .OrderBy(c => Torlavex.World.H3Path.GridDistance(c.index, area.index))
                .FirstOrDefault();
            // The map kiawe is the cell nearest the area whose site rule entries, read from the
            // world's hex, include an entry whose species array contains "kiawe". Without one, the
            // step is skipped with a warning.
            if (mapKiawe != null)
            {
                // The search is repeated to get the entry itself. The cell matched this same
                // predicate above, so First finds it.
                var entry = SiteRules.Entries(WorldCells.Hex(controller.World, mapKiawe.index))
                    .First(e => (e.Item2["species"] as JArray)?.Values<string>().Contains("kiawe") == true).Item2;
                var mapId = (string)entry["id"];
                // The crown is the entry's first canopy id; it is null when the entry has no
                // canopyIds.
                var crownId = (string)entry["canopyIds"]?[0];
                FrameHex(mapKiawe);
                yield return CameraSettle();
                controller.ClearSelection();
                yield return ClickHex(mapKiawe);
                Debug.Log($"SelfTest: dev trees, map kiawe hex {mapKiawe.index} selected: line “{devResult()?.text}”; {Status()}.");
                // The line must contain both the map tree's id and the words "map tree".
                Check((devResult()?.text?.Contains(mapId) ?? false) && devResult().text.Contains("map tree"), $"the line names the map kiawe (“{devResult()?.text}”)");
                EnabledFor(Dev("kill"), "map kiawe");
                EnabledFor(Dev("fell"), "map kiawe");
                NoSelectionAsk(Dev("advance"), "a living tree", "map kiawe");
                // The crown's footprint must be shown before the fall, so its absence afterwards
                // proves Fell now removed it.
                Check(bootstrap.Canopies != null && bootstrap.Canopies.ShownFootprint(crownId).HasValue, $"the map kiawe's crown stands before Fell now ({crownId})");
                yield return WindowShot("trees-10-map-kiawe");
                played = false;
                yield return FallButtonClick(Dev("fell"), "Fell now (map kiawe)", "felled", () => played |= view.DeadTrees.FallOf(mapId)?.Item1 == DeadTreeView.Fall.Play);
                yield return WaitFor(() => played |= view.DeadTrees.FallOf(mapId)?.Item1 == DeadTreeView.Fall.Play, 15f);
                Check(played, $"Fell now: the map kiawe's fall plays ({view.DeadTrees.FallOf(mapId)})");
                // The record is read once the fall has started. It must name the crown as its
                // canopyId, and the crown must already be hidden; a missing Canopies object passes
                // that second Check.
                var record = DeadTree(mapKiawe, mapId);
                Check(record != null && (string)record["canopyId"] == crownId, $"the map kiawe is a dead tree that names its canopy ({crownId})");
                Check(bootstrap.Canopies == null || !bootstrap.Canopies.ShownFootprint(crownId).HasValue, $"its map crown is gone ({crownId})");
                // As with the first kiawe, this wait only times the falling capture; the tree must
                // then lie still within 20 s.
                yield return WaitFor(() => view.DeadTrees.FallOf(mapId)?.Item1 == DeadTreeView.Fall.Play, 5f);
                if (played && view.DeadTrees.FallOf(mapId)?.Item1 == DeadTreeView.Fall.Play)
                    yield return WindowShot("trees-11-map-kiawe-falling");
                yield return WaitFor(() => view.DeadTrees.FallOf(mapId)?.Item1 == DeadTreeView.Fall.Still, 20f);
                Check(view.DeadTrees.FallOf(mapId)?.Item1 == DeadTreeView.Fall.Still, $"Fell now: the map kiawe lies still ({view.DeadTrees.FallOf(mapId)})");
                yield return WindowShot("trees-12-map-kiawe-log");
            }
            else Debug.LogWarning("SelfTest: dev trees: this site has no map kiawe; the map-kiawe step is skipped.");

            // Decay Rate ×10: the switch speeds the whole world's dead trees up, and back down.
            var rateToggle = hud.DecayRateToggleForTest;
            // The switch must be attached to a panel and contained in the Plants pull-out element
            // kept earlier.
            Check(rateToggle != null && rateToggle.panel != null && panel.Contains(rateToggle), "Plants › Trees holds the Decay Rate ×10 switch");
            // Without the switch the rest cannot run, so animals are unfrozen before leaving.
            if (rateToggle == null)
            {
                yield return SetAnimalsFrozen(false, "dev trees");
                yield break;
            }
            // The switch starts off and the world's decay rate is 1.
            Check(!rateToggle.value && FallenTrees.WorldDecayRate(controller.World) == 1, "Decay Rate ×10 starts off, as the world's rate");
            // The tooltip sits on the switch's parent element and must match this text exactly.
            Check(rateToggle.parent.tooltip == "Decay Rate ×10: dead trees go bare, fall and decay 10× faster · whole world", $"its tooltip says what it does (“{rateToggle.parent.tooltip}”)");
            // The switch is scrolled into view so the synthetic click lands on it.
            yield return ScrollIntoView(rateToggle);
            var statusBefore = StatusLine();
            yield return PlayerClick(rateToggle, "Decay Rate ×10");
            // After only two frames the status line must already have changed to say "sent" or "is
            // on", before the world confirms the change.
            yield return Frames(2);
            Check(StatusLine() != statusBefore && (StatusLine().Contains("sent") || StatusLine().Contains("is on")), $"Decay Rate ×10: the status line answers at once (“{StatusLine()}”)");
            // The world rate must reach 10 within 10 s, and the switch value must follow it.
            yield return WaitFor(() => FallenTrees.WorldDecayRate(controller.World) == 10, 10f);
            Check(FallenTrees.WorldDecayRate(controller.World) == 10 && rateToggle.value, $"Decay Rate ×10 is on in the world, and the switch shows it (“{StatusLine()}”)");
            // Only the two felled trees whose records still exist are gathered; each must now
            // carry rate 10. This shows the switch also changes dead trees that already exist.
            var logs = new[] { trees[1], trees[2] }.Select(t => DeadTree(t.cell, t.id)).Where(r => r != null).ToList();
            Check(logs.Count > 0 && logs.All(r => FallenTrees.DecayRateOf(r) == 10), $"the logs in the world take the rate ({logs.Count} logs)");

            // The fourth kiawe has not been touched yet, so it dies entirely under the faster
            // rate.
            var fast = trees[3];
            FrameHex(fast.cell);
            yield return CameraSettle();
            controller.ClearSelection();
            yield return ClickHex(fast.cell);
            Check((devResult()?.text?.Contains(fast.id) ?? false) && Dev("kill").enabledSelf, $"the fourth kiawe is the target and Kill tree is on (“{devResult()?.text}”)");
            // Expects the result to show "18 seconds".
            yield return FallButtonClick(Dev("kill"), "Kill tree at Decay Rate ×10", "18 seconds", null);
            var fastRecord = DeadTree(fast.cell, fast.id);
            // With no record, a default Times keeps the message below buildable while the Check
            // fails.
            var times = fastRecord == null ? default(FallenTrees.Times) : FallenTrees.TimesOf(fastRecord, site.siteId);
            // At rate 10 the gap from death to bare snag must be exactly 18000 ms, which is 18 s.
            Check(fastRecord != null && FallenTrees.DecayRateOf(fastRecord) == 10 && times.BareAt - times.DiedAt == 18000,
                $"the killed kiawe ages ten times faster: bare 18 s after its death ({(fastRecord == null ? "no fastRecord" : $"{times.BareAt - times.DiedAt} ms")})");
            Check(devResult()?.text?.Contains("bare in") ?? false, $"the line counts down to the bare snag (“{devResult()?.text}”)");

            // Left alone, the kiawe goes bare and falls on its own: a capture every two seconds.
            var shots = 0;
            var wasBare = false;
            var fellAlone = false;
            // Watches for at most 90 real seconds, taking one numbered capture per pass
            // (trees-13-decay-x10-00, -01, …) and stopping right after the capture that shows the
            // tree lying still.
            var until = Time.realtimeSinceStartup + 90f;
            while (Time.realtimeSinceStartup < until)
            {
                // Both flags latch, because Bare and the fall are passing states that a later poll
                // could miss.
                wasBare |= view.DeadTrees.PhaseOf(fast.id) == FallenTrees.Phase.Snag;
                if (view.DeadTrees.FallOf(fast.id)?.Item1 == DeadTreeView.Fall.Play)
                    fellAlone = true;
                yield return WindowShot($"trees-13-decay-x10-{shots++:00}");
                if (view.DeadTrees.FallOf(fast.id)?.Item1 == DeadTreeView.Fall.Still)
                    break;
                // Waits two real seconds a frame at a time before the next pass.
                var next = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < next)
                    yield return null;
            }
            Check(wasBare, "the kiawe stood as a bare snag on its own, without Fell now");
            // The tree must end as a log, and a fall must have been seen playing during the watch.
            Check(view.DeadTrees.PhaseOf(fast.id) == FallenTrees.Phase.Log && fellAlone, $"it fell on its own, and the fall played ({view.DeadTrees.PhaseOf(fast.id)}, {view.DeadTrees.FallOf(fast.id)})");
            Debug.Log($"SelfTest: dev trees, Decay Rate ×10: {shots} captures from the kill to the log; line “{devResult()?.text}”.");
            // The log's decay class is taken at the world's rule time just before the switch goes
            // off, as the baseline for the Check below.
            var deadFast = DeadTree(fast.cell, fast.id);
            var classBefore = FallenTrees.ClassAt(deadFast == null ? default(FallenTrees.Times) : FallenTrees.TimesOf(deadFast, site.siteId), FallenTrees.RuleTime(controller.World));
            // The status text is saved so the Check below can tell that turning the switch off
            // changed it.
            var statusOn = StatusLine();
            yield return ScrollIntoView(rateToggle);
            yield return PlayerClick(rateToggle, "Decay Rate ×10 off");
            yield return WaitFor(() => FallenTrees.WorldDecayRate(controller.World) == 1, 10f);
            var slowed = DeadTree(fast.cell, fast.id);
            // Switching off must change the status line, return the world rate to 1, clear the
            // switch and put the log back on rate 1.
            Check(StatusLine() != statusOn && FallenTrees.WorldDecayRate(controller.World) == 1 && !rateToggle.value && slowed != null && FallenTrees.DecayRateOf(slowed) == 1,
                $"Decay Rate ×10 off: the world and the log run at the natural rate, and the switch shows it (“{StatusLine()}”)");
            if (slowed != null)
            {
                var classAfter = FallenTrees.ClassAt(FallenTrees.TimesOf(slowed, site.siteId), FallenTrees.RuleTime(controller.World));
                // The class may stay or rise by one class during the wait, but never drop or jump
                // further. For example, class 2 before allows 2 or 3 after.
                Check(classAfter >= classBefore && classAfter <= classBefore + 1, $"the log keeps its decay class (class {classBefore}, then {classAfter})");
            }
            // Releases the animals frozen at the start of the step.
            yield return SetAnimalsFrozen(false, "dev trees");
        }

        /// The Plants pull-out's tree button for kill, fell or advance, looked up afresh each call.
        Button Dev(string key) =>
            bootstrap.Interface.InterfaceRoot.Q<Button>(className: "plants-tree-" + (key == "advance" ? "decay" : key));

        /// The Dev panel's result line.
        Label devResult() => bootstrap.Interface.InterfaceRoot.Q<Label>(className: "dev-result");

        /// The three tree buttons, each with whether it is on and its tooltip, for the log.
        string Status() => string.Join(", ", new[] { "kill", "fell", "advance" }.Select(key =>
            Dev(key) is Button b ? $"{b.text} {(b.enabledSelf ? "on" : "off")} (“{b.tooltip}”)" : $"{key} missing"));

        /// The button is off with a tooltip saying why, for the situation named.
        void NoSelectionAsk(Button button, string situation, string label) =>
            Check(button != null && !button.enabledSelf && !string.IsNullOrEmpty(button.tooltip),
                $"{label}: {button?.text} is off for {situation} and says why (“{button?.tooltip}”)");

        /// Aims the camera down at the hex from close by; CameraSettle waits for it to arrive.
        void FrameHex(Cell cell) =>
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z), 24f, 0.62f, -1.2f);

        /// Waits until the camera holds still for five frames running, at most 5 s of real time.
        IEnumerator CameraSettle()
        {
            var camera = bootstrap.CameraController.transform;
            float until = Time.realtimeSinceStartup + 5f;
            int still = 0;
            var at = (camera.position, camera.rotation);
            while (still < 5 && Time.realtimeSinceStartup < until)
            {
                yield return null;
                var now = (camera.position, camera.rotation);
                still = Vector3.Distance(now.position, at.position) < 0.001f && Quaternion.Angle(now.rotation, at.rotation) < 0.01f ? still + 1 : 0;
                at = now;
            }
        }

        /// Waits until the server's clock has moved the given seconds on, at most four times as
        /// long (plus 10 s) of real time.
        IEnumerator SimSeconds(float seconds)
        {
            double until = bootstrap.ServerNow + seconds;
            float deadline = Time.realtimeSinceStartup + seconds * 4f + 10f;
            while (bootstrap.ServerNow < until && Time.realtimeSinceStartup < deadline)
                yield return null;
        }

        /// The world's plant of the species in the hex, or null.
        JObject PlantRecord(Cell cell, string species) =>
            SiteRules.Residents(WorldCells.Hex(bootstrap.Controller.World, cell.index)).FirstOrDefault(p => (string)p["species"] == species);

        /// The hex's dead-tree record with that id, or null.
        JObject DeadTree(Cell cell, string id) =>
            FallenTrees.DeadTrees(WorldCells.Hex(bootstrap.Controller.World, cell.index)).FirstOrDefault(p => (string)p["id"] == id);

        /// The tree is drawn and its pose has eased to its growth stage.
        bool Grown(Cell cell, string id)
        {
            var plant = bootstrap.View.PlantOf(id);
            var growth = (int?)SiteRules.Residents(WorldCells.Hex(bootstrap.Controller.World, cell.index)).FirstOrDefault(p => (string)p["id"] == id)?["growth"];
            return plant != null && growth != null && plant.CurrentPose >= growth.Value - 1.001f;
        }

        /// One tree for the log: species, id, hex and stage.
        string TreeLine(Cell cell, string species, string id) =>
            $"{species} {id} in {cell.index}, stage {(int?)PlantRecord(cell, species)?["growth"]}";

        /// The camera has not moved since the pose taken before the tree actions.
        void CameraHeld(Transform camera, (Vector3 position, Quaternion rotation) at, string after) =>
            Check(Vector3.Distance(camera.position, at.position) < 0.01f && Quaternion.Angle(camera.rotation, at.rotation) < 0.1f,
                $"{after}: the camera stays put (moved {Vector3.Distance(camera.position, at.position):0.00} m, turned {Quaternion.Angle(camera.rotation, at.rotation):0.0}°)");

        /// Clicks the tree button as the player would, then waits up to 10 s for the Dev panel's
        /// line to report the word, calling poll each frame, and checks it did.
        IEnumerator FallButtonClick(Button button, string label, string word, Action poll)
        {
            yield return PlayerClick(button, label);
            float until = Time.realtimeSinceStartup + 10f;
            while (!(devResult()?.text?.Contains(word) ?? false) && Time.realtimeSinceStartup < until)
            {
                poll?.Invoke();
                yield return null;
            }
            Check(devResult()?.text?.Contains(word) ?? false, $"{label}: the line says {word} (“{devResult()?.text}”)");
        }

        /// The hex holds a living map tree that mapping keeps (a map palm or a map tree that is not
        /// invasive), so the tree buttons must stay off for it.
        static bool StayingMapTree(SiteController controller, Cell cell) =>
            SiteRules.Residents(WorldCells.Hex(controller.World, cell.index)).Any(plant => (bool?)plant["preExisting"] == true
                && !FallenTrees.MappedCanDie(plant, SoilValue.StatusOf(controller.Catalog, (string)plant["species"], controller.Site?.Region ?? "hawaii")));

        /// The button is on for the tree named.
        void EnabledFor(Button button, string label) =>
            Check(button != null && button.enabledSelf, $"{label}: {button?.text} is on (“{button?.tooltip}”)");
    }
}
