/*
 * A coroutine on the partial PlayerSelfTest that drives the site controller and HUD with simulated
 * touches, checks each outcome with Check and saves screenshots with Capture. It plants a pouch
 * species in an empty plantable hex and, with developer tools, grows it. It then opens the hold
 * menu on that tree from the field and from its Plant display row, moving it each time through the
 * shared helpers StartMove, DragTree and EndFieldMove or EndRowMove. With developer tools it
 * plants a second tree in the same hex to check that tapping that tree's row switches the move.
 * Last, it looks for a lone older tree elsewhere and checks its hold note. The panel scale is
 * saved at the start and put back at the end.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        Vector3 backTarget;

        string dragMisses;
        float backDistance;

        // The Move tree menu driven by touch on either layout: from a hold on the tree in the
        // field, from a hold on its row in the Plant display, ended by × during a move, switched
        // to a second tree by a tap on its row, and refused for a tree that was here before
        private IEnumerator TouchMoveTreeTest(bool tablet)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;
            string layout = tablet ? "tablet" : "phone";
            // When a device is simulated, the panel scale is set so the device's width spans the
            // screen; for example a 1920 pixel screen and a 960 wide device give scale 2. The
            // saved scale is put back before the method ends.
            var device = InterfaceLayout.Simulated;
            float scale = hud.Panel.scale;
            if (device.HasValue)
                hud.Panel.scale = Screen.width / device.Value.Width;
            Debug.Log($"SelfTest: touch Move tree test, {layout} layout{(device.HasValue ? $" as {device.Value.Name}" : "")}, interface scale {hud.Panel.scale:0.00}.");
            shot = 0;
            controller.Deselect();
            // Only species without a bundle are candidates. Slot index 1 is preferred and the
            // first candidate is the fallback. An empty list gives null, which Check reports
            // before the test ends.
            var pouchSpecies = ViewModelNow().Pouch.Where(p => p.Species != null && !p.GroundCover).ToList();
            var pouch = pouchSpecies.FirstOrDefault(p => p.Index == 1) ?? pouchSpecies.FirstOrDefault();
            // Of up to 8 empty plantable hexes, it keeps the first whose screen point picks that
            // same hex, so a tap there selects it and not a neighbour or nothing.
            var cell = EmptyPlantableCells(8, LevelColourPlantElevation).FirstOrDefault(c => controller.CellAt(ScreenOf(c)) == c);
            Check(pouch != null && cell != null, $"a tree species with seeds ({pouch?.Species ?? "none"}) and an empty plantable hex ({cell?.index ?? "none"})");
            if (pouch == null || cell == null) { hud.Panel.scale = scale; yield break; }
            yield return CameraAt(cell, 16f);
            // StallBegin and StallEnd bracket the tap under one label. The five frames let the
            // selection settle before it is checked.
            StallBegin("move-tap"); yield return QuickTap(ScreenOf(cell)); StallEnd("move-tap"); yield return Frames(5);
            Check(controller.Selection.Count == 1 && controller.Selection.Contains(cell.index), $"a tap selects {cell.index} ({WorldTapDiagnostics(ScreenOf(cell))})");
            // The pouch slot is tapped when the frame shows it; otherwise the Plant verb runs
            // directly with the pouch index. Either way it plants into the hex just selected.
            var row = FrameCell($"frame-slot-{pouch.Index}");
            if (row != null)
                yield return TapInterface(row, $"the pouch slot of {pouch.Species}");
            else
                controller.RunVerb(Verb.Plant, pouch.Index, false, false);
            string tree = null;
            // The lambda stores the first planted id in tree while polling, for up to 20. On
            // timeout tree stays null and the test ends after the Check below.
            yield return WaitFor(() => (tree = controller.TouchPlantShapes(cell).Select(p => p.Item1).FirstOrDefault()) != null, 20f);
            Check(tree != null && controller.MoveTreeProblem(cell, tree) == null, $"{pouch.Species} is planted in {cell.index} and can move ({tree ?? "nothing planted"})");
            if (tree == null) { hud.Panel.scale = scale; yield break; }
            if (controller.DeveloperToolsEnabled)
            {
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["cell"] = cell.index });
                // Item4 of a plant shape is the height logged below in metres. The height is read
                // before the grow action takes effect, and the wait ends once it is larger.
                float seedling = controller.TouchPlantShapes(cell).FirstOrDefault(p => p.Item1 == tree).Item4;
                yield return WaitFor(() => controller.TouchPlantShapes(cell).FirstOrDefault(p => p.Item1 == tree).Item4 > seedling, 10f);
                Debug.Log($"SelfTest: the tree in {cell.index} is {controller.TouchPlantShapes(cell).FirstOrDefault(p => p.Item1 == tree).Item4:0.0} m tall.");
            }
            // Deselecting first means the hold below starts from a clean selection and not from
            // the tapped hex.
            controller.Deselect();
            yield return Frames(5);

            // a hold on the tree in the field opens its menu; Move tree drags it and the move ends
            dragMisses = "";
            // These fields are shared with the drag helpers and are reset here before the first
            // drag of this run.
            backTarget = default;
            backDistance = 0f;
            Debug.Log($"SelfTest: the tree stands {TreeOffset(cell, tree).magnitude:0.0} m from the middle of {cell.index} (apothem {Apothem(cell):0.0} m); with the hex framed it shows at {TreeScreen(cell, tree)}.");
            FrameHex(cell);
            yield return Frames(5);
            var held = TreeScreen(cell, tree);
            var heldCell = controller.CellAt(held);
            // When no hex lies under the point the pick is skipped and stays null, so the Check
            // fails instead of throwing.
            var underFinger = heldCell == null ? null : controller.TouchPlantHeld(held, heldCell);
            // The point must pick this tree and must not be covered by an interface element;
            // otherwise the press would reach the UI and not the tree.
            Check(underFinger?.Item2 == tree && !hud.InterfaceAt(held), $"the planted tree shows under the finger at {held} (held {underFinger?.Item2 ?? "nothing"})");
            yield return Press(1, held, WallStartMeters);
            yield return Frames(5);
            Check(hud.HoldMenuShown && TestElement("select-similar-species") != null && TestElement("move-tree") != null && TestElement("select-similar-hexes") == null,
                  $"a hold on the tree in the field opens its menu: Select similar and Move tree (menu {hud.HoldMenuShown})");
            yield return Capture(layout, "field-menu");
            // If the menu is gone after the capture, the tree is pressed again so Move tree can
            // still be tested.
            if (!hud.HoldMenuShown)
            {
                yield return Press(1, held, WallStartMeters);
                yield return Frames(5);
            }
            if (TestElement("move-tree") != null)
            {
                yield return StartMove("from the field");
                yield return Capture(layout, "moving");
                yield return DragTree(cell, tree, "from the field", 0f);
                yield return Capture(layout, "dragged");
                yield return EndFieldMove(cell, tree, "from the field");
                yield return Capture(layout, "confirmed");
            }
            // The refresh and three frames rebuild the HUD before its rows are read.
            hud.ForceRefresh();
            yield return Frames(3);

            // the Plant display's row of the same tree carries the same menu
            yield return Frame5OpenHexInfo("the tree's row");
            var rows = hud.PlantDisplayRows.ToList();
            // FindIndex gives -1 when the tree has no row. Rows are named by position,
            // frame-row-{index}, so index picks the element.
            int index = rows.FindIndex(r => r.Item1 == tree);
            Check(hud.PlantDisplayShown && index >= 0, $"the Plant display shows the tree's row ({rows.Count} rows: {string.Join(", ", rows.Select(r => r.Item1))})");
            if (index >= 0)
            {
                yield return HoldInterface(FrameCell($"frame-row-{index}"), "the tree's row", () => hud.HoldMenuShown);
                Check(hud.HoldMenuShown && TestElement("select-similar-species") != null && TestElement("move-tree") != null,
                      $"a hold on the tree's row opens the same menu: Select similar and Move tree (menu {hud.HoldMenuShown})");
                yield return Capture(layout, "row-menu");
                // This uses the same re-hold as in the field, used when the capture has closed the
                // row's menu.
                if (!hud.HoldMenuShown)
                    yield return HoldInterface(FrameCell($"frame-row-{index}"), "the tree's row, again after the capture", () => hud.HoldMenuShown);
                if (TestElement("move-tree") != null)
                {
                    yield return StartMove("from the row");
                    var sheets = hud.OpenSheetsForTest();
                    // Both buttons must sit inside one open sheet, the one that held the row's
                    // menu.
                    Check(sheets.Any(s => s.Item1.Contains(TestElement("move-confirm")) && s.Item1.Contains(TestElement("move-cancel"))),
                          $"from the row: Cancel and Confirm stand where the row's menu stood, against the Plant display ({string.Join(", ", sheets.Select(s => $"{s.Item1.name} {s.Item3}"))})");
                    yield return Capture(layout, "row-moving");
                    yield return DragTree(cell, tree, "from the row", Mathf.PI);
                    yield return EndRowMove(cell, tree, "from the row");
                }

                // × in the Plant display during a move deselects and ends the move
                if (Hud.Frame5)
                    Debug.Log("SelfTest: the new frame has no × in the Plant display, so no × ends a move there.");
                else
                    yield return HoldInterface(FrameCell($"frame-row-{index}"), "the tree's row, for a move that × ends", () => hud.HoldMenuShown);
                if (!Hud.Frame5 && TestElement("move-tree") != null)
                {
                    yield return TapInterface(TestElement("move-tree"), "Move tree (to end with ×)", true);
                    yield return Frames(5);
                    hud.ForceRefresh();
                    yield return Frames(3);
                    // The confirmed position is recorded before × so the Check can show that ×
                    // leaves the tree where it stood.
                    string confirmed = ConfirmedPosition(cell, tree);
                    yield return TouchDeselect("× in the Plant display during the move");
                    yield return Frames(5);
                    hud.ForceRefresh();
                    yield return Frames(3);
                    // All five conditions must hold: no move, no menu, no Confirm button, no hexes
                    // selected and an unchanged position.
                    Check(!controller.MoveHeld && !hud.HoldMenuShown && TestElement("move-confirm") == null && controller.Selection.Count == 0 && ConfirmedPosition(cell, tree) == confirmed,
                          $"× during a move deselects, ends the move, and its buttons go; the tree stays (moving {controller.MoveHeld}; menu {hud.HoldMenuShown}; hexes {controller.Selection.Count})");
                }
                else if (!Hud.Frame5)
                    Check(false, "a hold on the tree's row offers Move tree again");
            }

            // a tap on a second tree's row during a move switches the move to it
            if (controller.DeveloperToolsEnabled)
            {
                // Three seeds of the same species are granted and the wait ensures the pouch holds
                // them. The plant request then uses random placement in the same hex, next to the
                // first tree.
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = pouch.Species, ["amount"] = 3 });
                yield return WaitFor(() => ViewModelNow().Pouch.Any(p => p.Species == pouch.Species), 5f);
                controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = pouch.Species, ["placement"] = "random" }, null, true);
                string second = null;
                // The second tree is the first planted id in the hex that is not the first tree.
                // On timeout it stays null.
                yield return WaitFor(() => (second = controller.TouchPlantShapes(cell).Select(p => p.Item1).FirstOrDefault(id => id != tree)) != null, 10f);
                Check(second != null && controller.MoveTreeProblem(cell, second) == null, $"a second {pouch.Species} is planted in {cell.index} and can move ({second ?? "nothing planted"})");
                if (second != null)
                {
                    // The hex is reselected only when it is not already the sole selection,
                    // because the Plant display rows belong to the selected hex.
                    if (controller.Selection.Count != 1 || !controller.Selection.Contains(cell.index))
                        controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace, true);
                    hud.ForceRefresh();
                    yield return Frames(3);
                    FrameHex(cell);
            yield return Frames(5);
                    yield return Frame5OpenHexInfo("the two trees' rows");
                    var bothRows = hud.PlantDisplayRows.ToList();
                    // Row positions are looked up again, since the second tree's row can shift the
                    // first tree's index.
                    int firstIndex = bothRows.FindIndex(r => r.Item1 == tree);
                    int secondIndex = bothRows.FindIndex(r => r.Item1 == second);
                    Check(firstIndex >= 0 && secondIndex >= 0, $"the Plant display shows both trees' rows ({string.Join(", ", bothRows.Select(r => r.Item1))})");
                    if (firstIndex >= 0 && secondIndex >= 0)
                        yield return HoldInterface(FrameCell($"frame-row-{firstIndex}"), "the first tree's row, for the switch", () => hud.HoldMenuShown);
                    if (firstIndex >= 0 && secondIndex >= 0 && TestElement("move-tree") != null)
                    {
                        yield return StartMove("before the switch");
                        yield return DragTree(cell, tree, "before the switch", 0f);
                        // The count of plant moves sent is taken before the switch; the Check
                        // requires it unchanged, so switching sends nothing.
                        int sent = controller.PlantMovesSentForTest;
                        var secondRow = FrameCell($"frame-row-{secondIndex}");
                        Check(secondRow != null && hud.PlantDisplayShown, $"during the move the Plant display still shows the second tree's row (shown {hud.PlantDisplayShown})");
                        if (secondRow != null)
                            yield return TapInterface(secondRow, "the second tree's row during the move");
                        yield return Frames(5);
                        hud.ForceRefresh();
                        yield return Frames(3);
                        // Passing needs four things. The second tree alone is moving and picked.
                        // The first tree is drawn within 0.05 of its stored offset, so its
                        // unconfirmed drag was undone. The move focus and both buttons are kept.
                        Check(controller.MoveHeld && controller.MovingPlantId == second && controller.PlantSelection.Count == 1
                              && controller.PlantSelection.Contains(second)
                              && Vector2.Distance(TreeDrawnOffset(cell, tree), TreeOffset(cell, tree)) < 0.05f && controller.PlantMovesSentForTest == sent
                              && bootstrap.SelectionMarks.MoveFocusCell == cell && TestElement("move-confirm") != null && TestElement("move-cancel") != null,
                            $"a tap on the second tree's row moves it: it alone is picked, the first tree shows back where it stood, nothing is sent, and the view and its buttons stay (moving {controller.MovingPlantId ?? "nothing"}; picked {string.Join(",", controller.PlantSelection)}; first drawn at {TreeDrawnOffset(cell, tree)}, stands at {TreeOffset(cell, tree)}; {controller.PlantMovesSentForTest - sent} sent)");
                        yield return Capture(layout, "row-switched");
                        // The move is ended only while one is still held; a failed switch may have
                        // left none.
                        if (controller.MoveHeld) yield return EndRowMove(cell, tree, "after the switch");
                    }
                    else if (firstIndex >= 0 && secondIndex >= 0)
                        Check(false, "a hold on the first tree's row offers Move tree, for the switch");
                }
            }
            else
            {
                // Without developer tools no second seed or tree can be made, so this case is
                // logged as a warning and not failed.
                Debug.LogWarning("SelfTest: no developer tools, so no second tree: the switch of a move by another tree's row is not checked.");
            }
            controller.Deselect();

            // a hold on a tree that was here before offers Select similar and says why it cannot move
            var oldTrees = bootstrap.Site.cells.Where(c => c != cell)
                                               .Select(c => (c, controller.TouchPlantShapes(c).ToList()))
                                               .Where(p => p.Item2.Count == 1 && controller.MoveTreeProblem(p.Item1, p.Item2[0].Item1) != null)
                                               .OrderBy(p => p.Item2[0].Item4)
                                               .Take(5).ToList();
            (SiteData.Cell Cell, string Tree, Vector2 Screen) old = default;
            // For each candidate the camera is aimed and the tree's x, z and height are projected
            // to the screen. The first one is kept when no interface covers it and the pick under
            // it returns the same id. If none qualify, old stays default and its Cell is null.
            foreach (var (candidate, shapes) in oldTrees)
            {
                yield return CameraAt(candidate, 90f);
                var (id, x, z, height, _) = shapes[0];
                var screen = OnPlant(x, z, height);
                if (!hud.InterfaceAt(screen))
                {
                    var under = controller.CellAt(screen);
                    if (under != null && controller.TouchPlantHeld(screen, under)?.Item2 == id)
                    {
                        old = (candidate, id, screen);
                        break;
                    }
                }
            }
            Check(old.Cell != null, $"found a hex with one tree that was here before, under the finger ({oldTrees.Count} looked at)");
            if (old.Cell != null)
            {
                // The problem text is read before the press; the hold note must match it exactly
                // and begin with the stated sentence.
                string problem = controller.MoveTreeProblem(old.Cell, old.Tree);
                yield return Press(1, old.Screen, WallStartMeters);
                yield return Frames(5);
                var note = Element(e => e.name == "hold-note") as Label;
                Check(hud.HoldMenuShown && TestElement("select-similar-species") != null && TestElement("move-tree") == null
                      && note?.text == problem && problem != null && problem.StartsWith("Only trees you planted can move."),
                      $"a hold on a tree that was here before offers Select similar, and says why it cannot move (menu {hud.HoldMenuShown}; note \"{note?.text}\")");
                yield return Capture(layout, "not-movable");
                hud.PhoneCaptureReset();
                yield return Frames(3);
            }
            controller.Deselect();
            // The interface scale saved at the start is put back.
            hud.Panel.scale = scale;

            // The test's own helpers.
            IEnumerator CameraAt(SiteData.Cell at, float distance)
            {
                camera.Frame(SiteFrame.ToUnity(at.x, bootstrap.GroundY(at.x, at.z), at.z), distance, 0.9f, camera.Yaw);
                yield return Frames(10);
            }
            IEnumerator Capture(string where, string name) => WindowShot($"touch-move-tree-{where}-{++shot:00}-{name}");
            (string plantId, float x, float z, float height, float half) Shape(SiteData.Cell at, string id) =>
                controller.TouchPlantShapes(at).FirstOrDefault(p => p.plantId == id);
            // Where the tree is drawn, and where it stands on the authority, from its hex's middle.
            Vector2 TreeDrawnOffset(SiteData.Cell at, string id) => new Vector2(Shape(at, id).x - at.x, Shape(at, id).z - at.z);
            Vector2 TreeOffset(SiteData.Cell at, string id) =>
                SiteRules.Residents(Torlavex.Net.WorldCells.Hex(controller.ConfirmedWorld, at.index)).FirstOrDefault(p => (string)p["id"] == id)?["position"] is JToken position
                    ? new Vector2((float?)position["x"] ?? 0f, (float?)position["z"] ?? 0f) : Vector2.zero;
            Vector2 TreeScreen(SiteData.Cell at, string id) => OnPlant(Shape(at, id).x, Shape(at, id).z, Shape(at, id).height);
            IEnumerator StartMove(string what)
            {
                yield return TapInterface(TestElement("move-tree"), $"Move tree, {what}", true);
                yield return Frames(5);
                hud.ForceRefresh();
                yield return Frames(3);
                Check(controller.MoveHeld && TestElement("move-confirm") != null && TestElement("move-cancel") != null,
                      $"{what}: Move tree starts the move with Cancel and Confirm (moving {controller.MovingPlantId ?? "nothing"})");
            }
            // Drags the tree half an apothem from its hex's middle, toward the angle.
            IEnumerator DragTree(SiteData.Cell at, string id, string what, float angle)
            {
                backTarget = camera.Target;
                backDistance = camera.Distance;
                var before = TreeDrawnOffset(at, id);
                var reach = Apothem(at) * 0.5f;
                float toX = at.x + Mathf.Cos(angle) * reach, toZ = at.z + Mathf.Sin(angle) * reach;
                yield return Drag(1, TreeScreen(at, id), OnPlant(toX, toZ, 0f), 10);
                yield return Frames(5);
                var moved = Vector2.Distance(TreeDrawnOffset(at, id), before);
                if (moved < 0.05f) dragMisses += $" {what}: the drag moved it {moved:0.00} m;";
                Check(moved >= 0.05f && controller.MoveHeld, $"{what}: a drag moves the tree ({before} → {TreeDrawnOffset(at, id)})");
            }
            IEnumerator EndFieldMove(SiteData.Cell at, string id, string what)
            {
                var before = ConfirmedPosition(at, id);
                var sent = controller.PlantMovesSentForTest;
                yield return TapInterface(TestElement("move-confirm"), $"Confirm, {what}", true);
                yield return WaitFor(() => !controller.MoveHeld && ConfirmedPosition(at, id) != before, 10f);
                Check(!controller.MoveHeld && controller.PlantMovesSentForTest == sent + 1 && ConfirmedPosition(at, id) != before,
                      $"{what}: Confirm sends one plant.move and the tree stands where it was dragged ({before} → {ConfirmedPosition(at, id)};{dragMisses})");
                camera.Frame(backTarget, backDistance, camera.Pitch, camera.Yaw);
            }
            IEnumerator EndRowMove(SiteData.Cell at, string id, string what)
            {
                yield return EndFieldMove(at, id, what);
                hud.ForceRefresh();
                yield return Frames(3);
                Check(hud.PlantDisplayShown, $"{what}: the Plant display stays after the move");
            }
        }

        /// <summary>The interface element of that name (a hold-menu action such as move-tree), or null when it is not built.</summary>
        private VisualElement TestElement(string name) => bootstrap.Interface.InterfaceRoot.Q(name);
    }
}
