/*
 * Runs a scripted selection check as a coroutine. It finds open land, stocks and seeds two tree
 * species through debug actions, then feeds synthetic clicks, Shift-clicks, double-clicks and
 * keys. After each input it checks the controller's hex selection, plant picks and move state. The
 * steps are strictly ordered, because each one starts from the selection the step before it left
 * behind. When a precondition is missing (no open area, fewer than two tree species, too few open
 * hexes, missing rows, or no move started), a failed Check is recorded and the coroutine ends
 * early with yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    /// <summary>
    /// A player's own ritual, run inside a built game: synthetic input and the game's own HUD reading,
    /// checking each path the way a player would.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// Clicks, Shift-clicks and double-clicks hexes and plant rows the way a player would, and checks what each selects.
        private IEnumerator SelectCombosTest()
        {
            // vie is this object, so the vie.X calls and the bare calls such as Click(row) and
            // NextFrame() reach the same instance. The bare Click overloads take a HUD row index,
            // while vie.Click takes a cell.
            var vie = this;
            var controller = vie.bootstrap.Controller;
            var hud = vie.bootstrap.Interface;
            var windowed = !Application.isBatchMode;
            yield return Frames(5);

            // An open area, and the pouch's tree species.
            var open = vie.OpenArea();
            vie.Check(open != null, "found an open area");
            if (open == null) yield break;
            // Every step of the chain is null-conditional. A world without seedBank or pouch
            // leaves pouchSpecies null, and the check below then fails instead of throwing.
            // Entries without a species string are dropped.
            var pouch = vie.World?["seedBank"]?["pouch"] as JArray;
            var pouchSpecies = pouch?.OfType<JObject>().Select(s => (string)s["species"]).Where(s => s != null).ToList();
            // A species counts as a tree if the catalog calls its type tree-large, or if any
            // growth stage is taller than 3 on its largest scale axis. For example, stages scaled
            // (1,2,1) and (2,4,2) give a height of 4, so the species is a tree.
            bool IsTree(string s) /* life.md §27: plants grow higher than 3 metres tall in the later stages of the game */
            {
                // An unknown species (Plant returns null) falls back to a height of 0 through ??.
                // A plant with no stages falls back to 0 through DefaultIfEmpty, so Max never
                // throws on an empty sequence.
                var entry = controller.Catalog.Get(s);
                return entry != null && (entry.form == "tree" || entry.matureHeightMeters > 3);
            }
            // At least two distinct tree species are needed. trees[0] is the double-seeded species
            // that the checks call the oak, and trees[1] is the second, single-seeded one.
            var trees = pouchSpecies?.Where(IsTree).ToList();
            vie.Check(trees != null && trees.Count > 1, "the pouch has two tree species");
            if (trees == null || trees.Count <= 1) yield break;
            // Stock every species the pouch offers.
            foreach (var species in pouchSpecies)
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 30 });
            // Frames the camera on the open cell at 24 before any clicks, so the screen-space
            // input that follows lands on the hexes around it.
            vie.Frame(open, 24f);
            yield return Frames(10);

            // The hexes around it.
            bool IsOpenLand(Cell c) // unclaimed land without a plant yet
                => c.plantable && !c.excluded && !c.roadside && vie.PlantsOn(c) == 0;
            // Takes the radius-1 brush around the open cell, drops the first cell of the brush,
            // and keeps only open land. At least three cells must remain to serve as b, c and d.
            var around = HexSelection.Brush(open, 1, vie.bootstrap.Site).Skip(1).Where(IsOpenLand).ToList();
            vie.Check(IsOpenLand(open) && around.Count >= 3, $"the open area and three hexes around it take clicks ({around.Count} around)");
            if (!IsOpenLand(open) || around.Count < 3) yield break;
            // a is the open cell itself. b, c and d are its first three open neighbours. d is
            // never seeded and serves as the hex without trees.
            var (a, b, c, d) = (open, around[0], around[1], around[2]);

            // Put two plants of the first species and one of the second on `a` through the game, one of the
            // first on `b` and one of the second on `c`.
            void Seed(Cell cell, string species) =>
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["cell"] = cell.index, ["species"] = species, ["x"] = cell.x, ["y"] = cell.z });
            Seed(a, trees[0]);
            Seed(a, trees[0]);
            Seed(a, trees[1]);
            Seed(b, trees[0]);
            Seed(c, trees[1]);
            // The result of WaitFor is not checked here. If seeding stalls, the later checks on
            // plants and rows report the failure instead.
            yield return WaitFor(() => vie.PlantsOn(a) > 1 && vie.PlantsOn(b) > 0 && vie.PlantsOn(c) > 0, 15f);
            yield return Frames(10);
            var oak = controller.Catalog.Name(trees[0]);
            // The cells within radius 2 of b that grow the first species. This is the exact hex
            // set a double-click on b is expected to select.
            var grew = HexSelection.Brush(b, 2, vie.bootstrap.Site).Where(cell => vie.Grows(cell, trees[0])).ToArray();

            // An empty-ground click takes the hex over: the selection is that hex and nothing else.
            controller.ClearSelection();
            // Starts from an empty selection so that the single click's result can only come from
            // the click itself.
            yield return vie.Click(d);
            vie.Check(vie.Selection() == Tag(d), $"land, click: selects the hex alone ({vie.Selection()})");

            // Shift-click adds a hex; Shift-click the new one takes it out again.
            yield return vie.Click(c, shift: true);
            vie.Check(vie.Selection() == Tag(d, c), $"land, Shift-click: selects one more hex ({vie.Selection()})");
            yield return vie.Click(c, shift: true);
            vie.Check(vie.Selection() == Tag(d),
                $"land, Shift-click on a selected hex: takes it out ({vie.Selection()})");

            // A double-click on a hex with trees takes it over and selects the similar ones around it alone.
            yield return vie.DoubleClick(b);
            // The double-click on b follows a selection holding d alone, and the check requires d
            // to be gone. This shows a double-click replaces the selection rather than adding to
            // it.
            vie.Check(vie.Selection() == Tag(grew),
                $"land, double-click on a {oak} from another selection: selects the {oak} hexes nearby alone ({vie.Selection()}, expected {Tag(grew)})");

            // A Shift-double-click on it adds them to the selection.
            yield return vie.Click(c);
            yield return vie.DoubleClick(b, shift: true);
            vie.Check(vie.Selection() == Tag(grew.Append(c).ToArray()),
                $"land, Shift-double-click on a {oak}: selects the {oak} hexes nearby too ({vie.Selection()})");

            // A double-click on a hex without trees selects the similar hexes.
            yield return vie.DoubleClick(d);
            // Snapshots the hex set that the double-click on d produced. It is the baseline for
            // the Shift-double-click check further down.
            var grass = new HashSet<string>(controller.Selection);
            var similar = controller.Similar;
            vie.Check(similar != null && grass.Contains(d.index),
                $"land, double-click on a hex without trees: selects the similar hexes ({similar}, {grass.Count} hexes)");

            // A single click takes the hex over again.
            yield return vie.Click(b);
            vie.Check(vie.Selection() == Tag(b), $"land, a click selects one hex again ({vie.Selection()})");

            // A Shift-double-click on a hex without trees adds the similar hexes to the selection, up to the cap.
            yield return vie.DoubleClick(d, shift: true);
            // Expected result of the Shift-double-click: the earlier similar set plus b. If that
            // set already reached the 5000 cap, only the count is checked. For example, 120
            // similar hexes expect exactly those 120 plus b.
            var after = new HashSet<string>(grass) { b.index };
            var capped = grass.Count >= 5000;
            vie.Check(controller.Selection.Contains(b.index) && controller.Selection.Contains(d.index)
                && (capped ? controller.Selection.Count == 5000 : after.SetEquals(controller.Selection)),
                $"land, Shift-double-click on a hex without trees: selects the similar hexes too ({controller.Selection.Count} hexes; {grass.Count} similar + 1{(capped ? ", capped at 5000" : "")})");
            // This click selects a alone. The next click on a is then a second click on the
            // selected hex, which picks a plant rather than reselecting.
            yield return vie.Click(a);

            // A second click on the selected hex picks the plant under the cursor; a quick Shift-click takes it
            // out again and keeps the hex.
            yield return vie.Click(a);
            vie.Check(controller.PlantSelection.Count == 1,
                $"land, a click on a plant in the selected hex picks it ({controller.PlantSelection.Count})");
            // Holds Left Shift around a click at a's screen point, right after the pick. This
            // differs from passing shift: true to a cell click.
            yield return vie.WithKey(Key.LeftShift, vie.Click(vie.ScreenOf(a)));
            vie.Check(controller.PlantSelection.Count == 0 && vie.Selection() == Tag(a),
                $"land, a quick Shift-click on the picked plant takes it out and keeps the hex ({controller.PlantSelection.Count} picked, {vie.Selection()})");

            // Esc deselects.
            yield return vie.Press(Key.Escape);
            vie.Check(controller.Selection.Count == 0, $"land, Esc deselects ({controller.Selection.Count} hexes)");

            // The hex view lists the plants on the hex; a click picks one row.
            controller.ApplySelection(new[] { a.index }, SiteController.SelectOp.Replace);
            hud.ForceRefresh();
            yield return Frames(3);
            var rows = hud.PlantRowsShown.ToList();
            // Row looks up the index of a species' nth listed row, and a negative value means it
            // is absent. Because a holds two plants of the first species, it has two rows for that
            // species.
            var matureAt = vie.Row(trees[0], 0);
            var youngAt = vie.Row(trees[0], 1);
            var beechAt = vie.Row(trees[1], 0);
            vie.Check(matureAt >= 0 && youngAt >= 0 && beechAt >= 0,
                $"the hex lists two {oak} rows and a {controller.Catalog.Name(trees[1])} row ({string.Join(" | ", rows.Select(row => row.Item2))})");
            if (matureAt < 0 || youngAt < 0 || beechAt < 0) yield break;
            yield return Click(beechAt);
            vie.Check(vie.PlantPicks() == vie.Picked(beechAt), $"rows, click: picks that row alone ({vie.PlantPicks()})");

            // A Shift-click picks one more row, and takes a picked one out.
            yield return Click(matureAt, shift: true);
            vie.Check(vie.PlantPicks() == vie.Picked(beechAt, matureAt), $"rows, Shift-click: picks one more row ({vie.PlantPicks()})");
            // NextFrame separates two clicks on the same row so they are not read as a
            // double-click. The double-clicks below are two Click calls with nothing between them.
            yield return NextFrame();
            yield return Click(matureAt, shift: true);
            vie.Check(vie.PlantPicks() == vie.Picked(beechAt), $"rows, Shift-click on a picked row: takes it out ({vie.PlantPicks()})");

            // A double-click picks every plant of that kind alone, over both the mature and the young oak.
            yield return NextFrame();
            yield return Click(matureAt);
            yield return Click(matureAt);
            // The double-click comes while the second species' row is picked, and the check
            // requires that pick to be gone. This shows a row double-click replaces the picks.
            vie.Check(vie.PlantPicks() == vie.Picked(matureAt, youngAt), $"rows, double-click from another pick: picks every {oak} alone ({vie.PlantPicks()})");

            // A Shift-double-click picks every plant of that kind too.
            yield return NextFrame();
            yield return Click(beechAt);
            yield return NextFrame();
            yield return Click(matureAt, shift: true);
            yield return Click(matureAt, shift: true);
            vie.Check(vie.PlantPicks() == vie.Picked(beechAt, matureAt, youngAt), $"rows, Shift-double-click: picks every {oak} too ({vie.PlantPicks()})");

            // A Shift-double-click comes after a Shift-click that took its row out.
            yield return NextFrame();
            yield return Click(beechAt);
            yield return NextFrame();
            yield return Click(matureAt, shift: true);
            yield return NextFrame();
            yield return Click(matureAt, shift: true);
            yield return Click(matureAt, shift: true);
            vie.Check(vie.PlantPicks() == vie.Picked(beechAt, matureAt, youngAt),
                $"rows, Shift-double-click on a row that the first Shift-click unpicked: picks every {oak} ({vie.PlantPicks()})");

            // A click and a quick Shift-click on the same row take it out again.
            yield return NextFrame();
            yield return Click(beechAt);
            // A click followed at once by a Shift-click on the same row must leave no picks.
            // Without a separating frame, this pair is the double-click timing case.
            yield return Click(beechAt, shift: true);
            vie.Check(controller.PlantSelection.Count == 0,
                $"rows, a click and a quick Shift-click on the same row take it out (#337) ({vie.PlantPicks()})");

            // Esc drops the picks first and keeps the hex selected; the second Esc deselects.
            yield return Click(beechAt);
            yield return vie.Press(Key.Escape);
            vie.Check(controller.PlantSelection.Count == 0 && controller.Selection.Count == 1, "rows, Esc drops the picks first and keeps the hex");
            yield return vie.Press(Key.Escape);
            vie.Check(controller.Selection.Count == 0, "and Esc again deselects");

            // M moves the picked row's tree: the arrow keys move its preview, a click on another tree's row moves
            // that one instead and puts the first back, and Enter sends one plant.move.
            controller.ApplySelection(new[] { a.index }, SiteController.SelectOp.Replace);
            hud.ForceRefresh();
            yield return Frames(3);
            yield return Click(beechAt);
            // Stand returns the plant id behind a row. It is compared with the controller's moving
            // and picked ids below.
            var moving = vie.Stand(beechAt);
            var nextTree = vie.Stand(matureAt);
            yield return vie.Press(Key.M);
            yield return Frames(3);
            vie.Check(controller.MoveHeld && controller.MovingPlantId == moving,
                $"move: M moves the picked row's tree (moving {controller.MovingPlantId ?? "nothing"}, picked {vie.PlantPicks()})");
            // Every later move step depends on this plant being in motion, so the test stops here
            // if M did not start the move.
            if (controller.MovingPlantId != moving) yield break;
            // A baseline for the plant.move send counter. The later checks compare differences
            // from it, not absolute counts.
            var sentAtStart = controller.PlantMovesSentForTest;
            // The confirmed positions of both trees before any move. They let the test tell a
            // placed tree from one that was put back.
            var firstAt = vie.ConfirmedPosition(a, moving);
            var nextStood = vie.ConfirmedPosition(a, nextTree);
            yield return vie.ArrowKeys("the first tree");
            // The drawn preview must move more than 0.1 away from where the tree stands. This
            // shows the arrow keys move only the preview.
            vie.Check((Vector2.Distance(vie.Shown(moving), vie.Standing(moving)) > 0.1f),
                $"move: an arrow key moves the first tree's preview (drawn at {vie.Shown(moving)}, stands at {vie.Standing(moving)})");
            yield return NextFrame();
            yield return Click(matureAt);
            yield return Frames(3);
            vie.Check(controller.MoveHeld && controller.MovingPlantId == nextTree && vie.PlantPicks() == nextTree
                && controller.SelectedResidentId == nextTree,
                $"move: a click on another tree's row moves that tree, and only it is picked (moving {controller.MovingPlantId ?? "nothing"}, picked {vie.PlantPicks()})");
            // A tolerance of 0.05 means the first tree is drawn back at its standing place. The
            // send counter must be unchanged and the move focus must stay on a.
            vie.Check(Vector2.Distance(vie.Shown(moving), vie.Standing(moving)) < 0.05f
                && controller.PlantMovesSentForTest == sentAtStart && bootstrap.SelectionMarks.MoveFocusCell == a,
                $"move: the first tree goes back to where it stood, nothing is sent, and the view stays on the hex (drawn at {vie.Shown(moving)}, stands at {vie.Standing(moving)}; {controller.PlantMovesSentForTest - sentAtStart} sent; focus {bootstrap.SelectionMarks.MoveFocusCell?.index ?? "none"})");
            yield return NextFrame();
            // A Shift-click on the moving tree's own row must not unpick it or end the move,
            // unlike a Shift-click on a plain picked row.
            yield return Click(matureAt, shift: true);
            vie.Check(controller.MovingPlantId == nextTree && vie.PlantPicks() == nextTree,
                $"move: a Shift-click on the moving tree's own row keeps it moving and picked (moving {controller.MovingPlantId ?? "nothing"}, picked {vie.PlantPicks()})");
            yield return NextFrame();
            yield return vie.ArrowKeys("the new tree");
            yield return vie.Press(Key.Enter);
            // Waits up to 10 for the move to be released. The checks below then count exactly one
            // send and compare confirmed positions.
            yield return WaitFor(() => !controller.MoveHeld, 10f);
            vie.Check(!controller.MoveHeld && controller.PlantMovesSentForTest == sentAtStart + 1
                && vie.ConfirmedPosition(a, nextTree) != nextStood
                && vie.ConfirmedPosition(a, moving) == firstAt,
                $"move: Enter places the new tree with one plant.move, and the first stays where it stood ({controller.PlantMovesSentForTest - sentAtStart} sent; new {nextStood} → {vie.ConfirmedPosition(a, nextTree)}; first {firstAt} → {vie.ConfirmedPosition(a, moving)})");

            // Esc drops the picks, then the selection.
            yield return vie.Press(Key.Escape);
            yield return vie.Press(Key.Escape);
        }

        // SelectCombosTest's helpers.
        List<JObject> PlantsOf(Cell cell) => SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World, cell.index)).ToList();
        int PlantsOn(Cell cell) => PlantsOf(cell).Count;
        bool Grows(Cell cell, string species) => PlantsOf(cell).Any(p => (string)p["species"] == species);
        // Hex ids and plant ids as one sorted line, so two sets compare as strings.
        static string Sorted(IEnumerable<string> ids) => string.Join(",", ids.OrderBy(id => id, StringComparer.Ordinal));
        string Selection() => Sorted(bootstrap.Controller.Selection);
        static string Tag(params Cell[] cells) => Sorted(cells.Select(c => c.index));
        string PlantPicks() => Sorted(bootstrap.Controller.PlantSelection);
        string Picked(params int[] rows) => Sorted(rows.Select(Stand));
        // The plant behind a row of the hex view.
        string Stand(int row) => bootstrap.Interface.PlantRowsShown.ElementAt(row).Key;
        // The index of the nth listed row of a species in the selected hexes' view, or -1.
        int Row(string species, int nth)
        {
            var kinds = bootstrap.Controller.Selection.Where(bootstrap.Site.CellsByIndex.ContainsKey)
                .SelectMany(i => PlantsOf(bootstrap.Site.CellsByIndex[i])).ToDictionary(p => (string)p["id"], p => (string)p["species"]);
            var i = 0;
            foreach (var row in bootstrap.Interface.PlantRowsShown)
            {
                if (row.Key != null && kinds.TryGetValue(row.Key, out var kind) && kind == species && nth-- == 0) return i;
                i++;
            }
            return -1;
        }
        // Waits past the double-click time, so the next click counts alone.
        static IEnumerator NextFrame()
        {
            yield return new WaitForSecondsRealtime(0.45f);
        }
        IEnumerator Click(Cell cell, bool shift = false)
        {
            yield return shift ? WithKey(Key.LeftShift, Click(ScreenOf(cell))) : Click(ScreenOf(cell));
            yield return NextFrame();
        }
        IEnumerator DoubleClick(Cell cell, bool shift = false)
        {
            IEnumerator Twice() { yield return Click(ScreenOf(cell)); yield return Click(ScreenOf(cell)); }
            yield return shift ? WithKey(Key.LeftShift, Twice()) : Twice();
            yield return NextFrame();
        }
        // A click on a row of the hex view, through the panel.
        IEnumerator Click(int row, bool shift = false) =>
            ClickInterface(bootstrap.Interface.PlantRowElement(row), shift ? EventModifiers.Shift : null, 1);
        IEnumerator ArrowKeys(string what)
        {
            foreach (var key in new[] { Key.RightArrow, Key.RightArrow, Key.UpArrow })
                yield return Press(key);
            yield return Frames(3);
            Debug.Log($"SelfTest: the arrow keys moved {what}.");
        }
        // Where the plant is drawn, and where it stands on the authority, in site x and z.
        Vector2 Shown(string plantId) => bootstrap.View.PlantOf(plantId) is { } plant
            ? new Vector2(SiteFrame.FromUnity(plant.FootNow).x, SiteFrame.FromUnity(plant.FootNow).z) : Vector2.zero;
        Vector2 Standing(string plantId)
        {
            foreach (var cell in bootstrap.Site.ProjectCells)
                if (SiteRules.Residents(Torlavex.Net.WorldCells.Hex(bootstrap.Controller.ConfirmedWorld, cell.index)).FirstOrDefault(p => (string)p["id"] == plantId) is { } record)
                    return new Vector2(cell.x + ((float?)record["position"]?["x"] ?? 0f), cell.z + ((float?)record["position"]?["z"] ?? 0f));
            return Vector2.zero;
        }
    }
}
