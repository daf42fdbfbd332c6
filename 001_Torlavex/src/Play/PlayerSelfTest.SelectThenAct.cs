/*
 * Runs one long coroutine that drives the real mouse and keyboard through the select-then-act
 * controls and records a pass or fail for each behaviour with Check, plus snapshots at key steps.
 * The controller, camera controller and interface from bootstrap are shared by every step, and
 * each step reads the state the step before it left behind: the current selection, the planted
 * hexes, the standing fences and the seed pouch. The order therefore matters. The test plants
 * hexes before it picks and moves plants, builds fences near the planted area, and then razes
 * those same plants. Test-only switches on SiteController, ActionSpeed and RealisticShoo are set
 * for single steps and put back afterwards, and the run ends by calling two further test routines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Runs as a Unity coroutine, so every yield hands control back to the frame loop. Input
        /// helpers such as Drag, Single and Press are yielded so their simulated events reach the
        /// game before the next Check reads controller state. Only a missing open area ends the run
        /// early; every other failed Check is recorded and the run carries on.
        /// </summary>
        private IEnumerator SelectThenActTest()
        {
            // Cached in locals because nearly every step below reads or drives these three
            // objects.
            var controller = bootstrap.Controller;
            var camera = bootstrap.CameraController;
            var hud = bootstrap.Interface;
            // Forces hints to show even if they were already seen, so the first-time camera hint
            // can be checked; the flag is set back to false after the last step.
            SiteController.HintsAlways = true;
            // The hint is shown by hand here; a few frames are then yielded so the interface can
            // lay out before the tray and hint checks run.
            controller.ShowHint("camera");
            yield return Frames(5);
            // InterfaceElement searches the interface tree with the given predicate; a null result
            // is read as the element not being shown.
            Check(InterfaceElement(e => e.ClassListContains("action-grid")) != null
                && InterfaceElement(e => e.ClassListContains("action-options")) != null,
                "the action buttons and the action options show in the tray");
            var viewButtonRow = InterfaceElement(e => e.ClassListContains("verb-row"));
            // A parent with exactly two children, each row holding five, is the two-rows-of-five
            // layout; a null row fails the check before it can be dereferenced.
            Check(viewButtonRow != null && viewButtonRow.parent.childCount == 2 && viewButtonRow.childCount == 5,
                "the action buttons are two rows of five");
            Check(InterfaceElement(e => e.ClassListContains("tool-group")) == null,
                "the classic tool buttons are gone");
            Check(controller.Hint == SiteController.HintText("camera"),
                $"the first-time camera hint shows near the pointer (\"{controller.Hint}\")");

            // Every later step aims at hexes found through this area, so without one the rest of
            // the run has nothing to work on.
            var area = OpenArea();
            Check(area != null, "found an open area of empty plantable hexes");
            if (area == null)
            {
                SiteController.HintsAlways = false;
                yield break;
            }
            // Places the camera on the area at distance 70, and the frames after it let the view
            // settle before screen positions are worked out.
            Frame(area, distance: 70);
            yield return Frames(5);

            // The camera: a left drag leaves it, right and middle drags turn it,
            // D moves it and Z tilts it.
            yield return MoveMouse(ScreenOf(area));
            yield return Snapshot("select-01-camera-hint");
            var targetBefore = camera.Target;
            // The end point lies OfflineStartSeconds pixels to the right of the start; the same
            // horizontal offset is used for all three drag buttons, so their turns can be
            // compared.
            yield return Drag(ScreenOf(area), ScreenOf(area) + new Vector2(OfflineStartSeconds, 0), MouseButton.Left, true, null);
            Check(Vector3.Distance(targetBefore, camera.Target) < 0.01f, "a left drag does not move the camera");
            // A left drag from land box-selects, as checked further down, so the selection is
            // cleared to stop it from affecting the right-click step.
            controller.ClearSelection();
            targetBefore = camera.Target;
            var yawBefore = camera.Yaw;
            yield return Drag(ScreenOf(area), ScreenOf(area) + new Vector2(OfflineStartSeconds, 0), MouseButton.Right, false, null);
            // Yaw is in radians, but DeltaAngle works in degrees and wraps the difference into
            // ±180°. That is why the value is converted there and back. Example: a yaw going from
            // 3.1 to −3.1 rad is a raw change of 6.2 rad, but only about 4.8° (0.084 rad) of
            // actual turning.
            var turned = Mathf.Abs(Mathf.DeltaAngle(yawBefore * Mathf.Rad2Deg, camera.Yaw * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
            // A right drag must turn the view by more than 0.1 rad while the target moves less
            // than 5 cm.
            Check(turned > 0.1f && Vector3.Distance(targetBefore, camera.Target) < 0.05f,
                $"a right drag turns the view and does not pan ({turned:0.00} rad; moved {Vector3.Distance(targetBefore, camera.Target):0.00} m)");
            yawBefore = camera.Yaw;
            yield return Drag(ScreenOf(area), ScreenOf(area) + new Vector2(OfflineStartSeconds, 0), MouseButton.Middle, false, null);
            // Measured the same way as the right drag, from the yaw taken just before this drag.
            var middleTurned = Mathf.Abs(Mathf.DeltaAngle(yawBefore * Mathf.Rad2Deg, camera.Yaw * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
            Check(middleTurned > 0.1f, $"a middle drag turns ({yawBefore:0.00} → {camera.Yaw:0.00} rad)");
            // Both drags cover the same pixel distance, so their turns must match to within 0.058
            // rad, which is about 3.3°.
            Check(Mathf.Abs(turned - middleTurned) < 0.058f,
                $"the right drag turns as far as the middle drag ({turned:0.000} and {middleTurned:0.000} rad)");
            targetBefore = camera.Target;
            // D must carry the camera target more than one metre; the tilt check that follows uses
            // the camera where D left it.
            yield return Hold(Key.D, 20);
            Check(Vector3.Distance(targetBefore, camera.Target) > 1,
                $"D moves the view ({Vector3.Distance(targetBefore, camera.Target):0.0} m)");
            var pitchBefore = camera.Pitch;
            yield return Hold(Key.Z, 20);
            // Pitch must drop by more than 0.01 for the tilt to count as moving toward the
            // horizon.
            Check(camera.Pitch < pitchBefore - 0.01f,
                $"Z tilts toward the horizon ({pitchBefore:0.00} → {camera.Pitch:0.00})");
            // D and Z have moved and tilted the view, so the area is framed again before any later
            // ScreenOf position is taken.
            Frame(area, distance: 70);
            yield return Frames(3);

            // Right click without a drag steps back, or opens the hex's menu.
            controller.ClearSelection();
            yield return Single(ScreenOf(area), MouseButton.Right);
            Check(controller.Selection.Count == 0, "a right click without a drag steps back");
            Check(bootstrap.Interface.FieldMenuOpen, "with nothing to step back from, a right click on the land opens the hex's menu");
            yield return Press(Key.Escape);
            Check(!bootstrap.Interface.FieldMenuOpen, "Esc closes the hex's menu");

            // A left drag from empty land draws a box and selects the hexes in it.
            Frame(area, distance: 110);
            yield return Frames(3);
            // The box corners are kept, and at 103 they are reused in screen pixels after the
            // camera returns to the same framing.
            var (boxFrom, boxTo) = BoxAround(area);
            yield return Drag(boxFrom, boxTo, MouseButton.Left, true, "select-02-box-drag");
            // This count is the reference that the repeated box, the panel and the Shift-click
            // steps are all measured against.
            var boxed = controller.Selection.Count;
            Check(boxed >= 3, $"a left drag box-selects hexes ({boxed}; box {boxFrom:0}–{boxTo:0} px)");

            // Zoomed in, and then the first box again selects the same hexes.
            Frame(area, distance: 75);
            yield return Frames(3);
            controller.ClearSelection();
            var (zoomFrom, zoomTo) = BoxAround(area);
            yield return Drag(zoomFrom, zoomTo, MouseButton.Left, true, null);
            Check(controller.Selection.Count >= 3,
                $"zoomed in, a left drag box-selects hexes ({controller.Selection.Count}; box {zoomFrom:0}–{zoomTo:0} px)");
            Frame(area, distance: 110);
            yield return Frames(3);
            // No ClearSelection comes before this drag, so getting exactly the boxed count again
            // requires a plain box drag to replace the selection rather than add to it.
            yield return Drag(boxFrom, boxTo, MouseButton.Left, true, null);
            Check(controller.Selection.Count == boxed,
                $"the first box again selects the same {boxed} hexes ({controller.Selection.Count})");
            // OutlineEdges counts the edges drawn around the selection; any value above zero
            // passes.
            Check(bootstrap.SelectionMarks.OutlineEdges > 0,
                $"one outline surrounds the selection ({bootstrap.SelectionMarks.OutlineEdges} edges)");
            // The panel model is built from the controller as it stands at this moment; it is
            // built again further down whenever the selection has changed.
            var panel = SiteViewModel.Build(controller);
            Check(panel.SelectThenAct.Hexes == boxed, $"the selection panel counts {panel.SelectThenAct.Hexes} hexes");
            yield return Snapshot("select-03-box-selected");

            // Shift + click: add one hex; again removes it; again adds it back.
            var extra = HexSelection.Brush(area, 3, bootstrap.Site).Where(c => !controller.Selection.Contains(c.index))
                .OrderByDescending(c => Vector2.Distance(new Vector2(c.x, c.z), new Vector2(area.x, area.z)))
                .First();
            var extraAt = ScreenOf(extra);
            // WithKey holds the given key down while the inner click routine runs, which turns the
            // click into Shift + click.
            yield return WithKey(Key.LeftShift, Single(extraAt));
            Check(controller.Selection.Count == boxed + 1,
                $"Shift + click selects one more hex ({boxed} → {controller.Selection.Count})");
            yield return WithKey(Key.LeftShift, Single(extraAt));
            Check(controller.Selection.Count == boxed,
                $"Shift + click on a selected hex takes it out ({boxed + 1} → {controller.Selection.Count})");
            // This third Shift + click puts the hex back in, so the Option + click that follows
            // has a selected hex to remove; beforeOption is therefore boxed + 1.
            yield return WithKey(Key.LeftShift, Single(extraAt));
            // Option + click (on the Mac): take it out too.
            var beforeOption = controller.Selection.Count;
            yield return WithKey(Key.LeftAlt, Single(extraAt));
            Check(controller.Selection.Count == beforeOption - 1,
                $"Option + click removes it ({beforeOption} → {controller.Selection.Count})");
            // Selection holds cell indices; they are mapped back to cells, and the one nearest the
            // area becomes the target for the Option-label checks.
            var selectedHex = controller.Selection
                .Select(name => controller.Site.CellsByIndex[name])
                .OrderBy(c => Vector2.Distance(new Vector2(c.x, c.z), new Vector2(area.x, area.z)))
                .First();
            // Three cases, all with Option held: over an unselected hex, over a selected hex, and
            // over a selected hex during a right drag. Only the middle case expects the label to
            // show.
            yield return WithKey(Key.LeftAlt, OptionLabelCheck(extraAt, false,
                "over a hex that is not selected", false));
            yield return WithKey(Key.LeftAlt, OptionLabelCheck(ScreenOf(selectedHex), true,
                "over a selected hex", false));
            yield return WithKey(Key.LeftAlt, OptionLabelCheck(ScreenOf(selectedHex), false,
                "while a right drag turns the camera", true));
            // Cleared so the Add hexes steps start from an empty selection.
            controller.ClearSelection();

            // The Add hexes toggle: B turns it on, a click then selects a hex,
            // another click adds the hex pointed at.
            yield return Press(Key.B);
            // Brush sizes 0, 1 and 2 mean 1, 7 and 19 hexes, which is a hex of radius n holding 1
            // + 3n(n+1) cells; B starts at size 0.
            Check(controller.BrushSelect && controller.BrushSize == 0,
                $"B turns Add hexes on at one hex (size {controller.BrushSize})");
            // With Add hexes on, a plain click behaves like Shift + click: the first click
            // selects, later clicks toggle one hex in or out.
            yield return Single(ScreenOf(area));
            Check(controller.Selection.Count == 1 && controller.Selection.Contains(area.index),
                $"with Add hexes on, a click selects a hex ({controller.Selection.Count})");
            yield return Single(ScreenOf(extra));
            Check(controller.Selection.Count == 2 && controller.Selection.Contains(extra.index),
                $"a click on another hex adds it, as Shift + click does ({controller.Selection.Count})");
            yield return Single(ScreenOf(extra));
            // Removing the hex must leave the brush mode on, unlike Esc, which turns it off.
            Check(controller.Selection.Count == 1 && !controller.Selection.Contains(extra.index) && controller.BrushSelect,
                $"a click on a selected hex takes it out, and Add hexes stays on ({controller.Selection.Count})");
            controller.ClearSelection();

            // Shift + B sizes the brush; again goes round to the small brush;
            // B turns it off, keeping its size.
            yield return WithKey(Key.LeftShift, Press(Key.B));
            Check(controller.BrushSelect && controller.BrushSize == 1,
                $"Shift + B steps the size to 7 hexes (size {controller.BrushSize})");
            // Strokes from LevelColourPlantElevation pixels left of the area to the same distance
            // right of it; a single stamp of the 7-hex brush already reaches the 7 the check asks
            // for.
            yield return Drag(ScreenOf(area) - new Vector2(LevelColourPlantElevation, 0), ScreenOf(area) + new Vector2(LevelColourPlantElevation, 0), MouseButton.Left, true, null);
            // The painted count is kept to show later that turning the brush off, and the first
            // Esc, leave the selection alone.
            var painted = controller.Selection.Count;
            Check(painted >= 7, $"a stroke paints hexes into the selection ({painted})");
            // [ is pressed to show it leaves the brush size and mode as they are.
            yield return Press(Key.LeftBracket);
            Check(controller.BrushSize == 1 && controller.BrushSelect,
                "[ leaves Add hexes as it is (it pages the plant list only)");
            yield return WithKey(Key.LeftShift, Press(Key.B));
            Check(controller.BrushSelect && controller.BrushSize == 2,
                "Shift + B again makes it larger (19 hexes)");
            yield return MoveMouse(ScreenOf(area));
            yield return Snapshot("select-04-brush");
            // After size 2 the size wraps around to 0 instead of growing.
            yield return WithKey(Key.LeftShift, Press(Key.B));
            Check(controller.BrushSelect && controller.BrushSize == 0, "Shift + B after the largest size goes round to 1 hex, and Add hexes stays on");
            yield return Press(Key.B);
            Check(!controller.BrushSelect && controller.BrushSize == 0 && controller.Selection.Count == painted,
                "B again turns Add hexes off, and keeps the size and the selection");
            // B turns Add hexes back on, so the first Esc has a mode to end and the second Esc has
            // only the selection left to clear.
            yield return Press(Key.B);
            yield return Press(Key.Escape);
            Check(!controller.BrushSelect && controller.Selection.Count == painted, "Esc ends Add hexes first and keeps the selection");
            yield return Press(Key.Escape);
            Check(controller.Selection.Count == 0, "Esc again clears the selection");

            // A double-click selects the connected similar hexes.
            yield return DoubleClick(ScreenOf(area));
            var similar = controller.Selection.Count;
            Check(similar > 1 && controller.CurrentSimilar.HasValue,
                $"a double-click selects connected similar hexes ({similar}, {controller.CurrentSimilar})");
            panel = SiteViewModel.Build(controller);
            // SimilarModes pairs each mode with a label, and Item2 is the text the panel shows.
            Check(panel.SelectThenAct.SimilarModes.Count > 0,
                "the panel says what counts as similar (" + string.Join(", ", panel.SelectThenAct.SimilarModes.Select(m => m.Item2)) + ")");
            yield return Snapshot("select-05-similar");

            // Plant on a few selected hexes: the preview, the job and its progress.
            controller.ClearSelection();
            // Takes up to five hexes within radius 1 (seven cells) that do not yet hold the
            // current species. The later move and raze steps work on these same cells.
            var plantCells = HexSelection.Brush(area, 1, bootstrap.Site).Where(c => !Planted(c, controller.Species)).Take(5).ToList();
            // Replace swaps in the new selection in one call, without going through input.
            controller.ApplySelection(plantCells.Select(c => c.index), SiteController.SelectOp.Replace, true);
            var pouch = SiteViewModel.Build(controller).Pouch;
            // FindIndex returns −1 when the current species is not in the pouch; Math.Max turns
            // that into slot 0.
            var slot = Math.Max(0, pouch.FindIndex(s => s.Species == controller.Species));
            // PointVerb acts as if the pointer rests on the Plant button for this slot, which
            // brings up the ghosts and the action-line preview; PointVerb(null, −1) clears it.
            controller.PointVerb(Verb.Plant, slot);
            yield return Frames(5);
            // The plan is worked out by the controller without running anything; its targets are
            // the hexes the key press is expected to plant.
            var plan = controller.PlanVerb(Verb.Plant, slot);
            var previews = FindAnyObjectByType<Previews>();
            Check(plan.Targets.Count > 0,
                $"Plant on the selection would plant {plan.Targets.Count} of {plantCells.Count} hexes ({plan.Text})");
            Check(previews != null && previews.VerbGhostCount == plan.Targets.Count,
                $"pointing at Plant shows a ghost on each hex it plants ({previews?.VerbGhostCount})");
            // The action line may take a few frames to update, so this waits up to 3 s and then
            // checks the same condition.
            yield return WaitFor(() => hud.ActionLineText?.StartsWith("Plant ") ?? false, 3f);
            Check(hud.ActionLineText?.StartsWith("Plant ") ?? false, $"the action bar previews it (\"{hud.ActionLineText}\")");
            yield return Snapshot("select-06-plant-preview");
            controller.PointVerb(null, -1);
            var species = plan.Species;
            var jobsBefore = controller.Jobs.Handles.Count;
            // Slots map to the keys 1 to 5, and slots past 4 use 5. For example, slot 0 presses 1
            // and slot 7 presses 5.
            yield return Press(new[] { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5 }[Math.Min(slot, 4)]);
            // Only handles after the count taken before the key press are looked at, so an older
            // planting job cannot pass this check.
            var plantJob = controller.Jobs.Handles.Skip(jobsBefore).FirstOrDefault(j => j.Verb == JobVerb.Plant);
            Check(plantJob != null && plantJob.Total == plan.Targets.Count,
                $"{slot + 1} starts a planting job on every eligible hex ({plantJob?.Total} items)");
            yield return Frames(3);
            // The job has to be running at the controller's server time, and the pouch card for
            // this slot has to be a ProgressLoop that reports Busy.
            Check((plantJob?.RunningAt(controller.ServerNowMs) ?? false) && hud.LoopOfPouch(slot) is Torlavex.UI.ProgressLoop plantLoop && plantLoop.Busy,
                "the job runs at once and its pouch card (the Plant button) shows the progress loop");
            // Thirty frames are given for the floating progress bar to appear over the hex in
            // progress.
            yield return Frames(30);
            Check(hud.JobBarsShown.Count > 0, $"a progress bar floats over the hex in progress ({hud.JobBarsShown.Count})");
            yield return Snapshot("select-07a-plant-job");
            // Waits up to 15 s for every target to hold the planned species. The Check repeats the
            // same condition, so the result is recorded whether or not the wait ran out.
            yield return WaitFor(() => plan.Targets.All(c => Planted(c, plan.Species)), 15f);
            Check(plan.Targets.All(c => Planted(c, plan.Species)), "the authority planted them all, one each second");
            Check(string.IsNullOrEmpty(controller.LastResult), $"no result line repeats the planting (\"{controller.LastResult}\")");
            yield return Snapshot("select-07-planted");

            // A planted hex: select it, pick its plant, double-click for its
            // species nearby, and move it.
            var tree = plan.Targets.FirstOrDefault();
            if (tree != null)
            {
                controller.ClearSelection();
                // The first click on a planted hex selects the hex only. A second click on the
                // same hex picks the plant row, as checked at 246.
                yield return Single(ScreenOf(tree));
                yield return Frames(3);
                Check(controller.Selection.Count == 1 && controller.Focus == null && controller.PlantSelection.Count == 0,
                    $"a click on a plant selects its hex, with no plant picked yet ({controller.Selection.Count} hexes, {controller.PlantSelection.Count} picked)");
                Check(hud.PlantRowsShown.Any(row => row.Item1 == species),
                    "the action box lists the hex's plants (" + string.Join(" | ", hud.PlantRowsShown.Select(r => r.Item2)) + ")");
                Check(controller.FocusVerbs().Count == 0 && hud.FocusButtons.Count == 0,
                    "a plant has no focus buttons (Raze only this and Select all went)");
                Check(InterfaceElement(e => e.ClassListContains("ring-layer")) == null, "no ring covers the land around the plant");
                yield return Single(ScreenOf(tree));
                yield return Frames(3);
                // Item3 of each shown row marks whether it is picked, and exactly one row must be.
                Check(controller.PlantSelection.Count == 1 && hud.PlantRowsShown.Count(r => r.Item3) == 1,
                    "a click on the plant in the selected hex picks its row");
                Check(bootstrap.SelectionMarks.PlantOutlines >= 1,
                    $"the picked plant gets a green outline ({bootstrap.SelectionMarks.PlantOutlines})");
                // Raze keeps the R key label, and the Move button must lack the verb-disabled
                // class.
                Check(hud.VerbButton(Verb.Raze)?.Q<Label>(className: "verb-key")?.text == "R"
                    && hud.VerbButton(Verb.Move) is Button moveButton && !moveButton.ClassListContains("verb-disabled"),
                    "R stays on Raze (now the picked plant) and Move is ready for the tree");
                yield return Snapshot("select-08-tree-picked");
                // Skip(1) leaves out the first cell of the radius-1 brush, and the filter leaves
                // out planted targets, so a click lands on a neighbour that is not planted.
                var otherHex = HexSelection.Brush(tree, 1, bootstrap.Site).Skip(1).FirstOrDefault(c => !plan.Targets.Contains(c));
                if (otherHex != null)
                {
                    yield return Single(ScreenOf(otherHex));
                    Check(controller.Selection.Count == 1 && controller.Selection.Contains(otherHex.index) && controller.PlantSelection.Count == 0,
                        "a click on another hex selects it at once and drops the picked plant");
                }
                // The two clicks select the tree's hex and then pick its plant, so the first Esc
                // has a picked plant to drop.
                yield return Single(ScreenOf(tree));
                yield return Single(ScreenOf(tree));
                yield return Press(Key.Escape);
                Check(controller.PlantSelection.Count == 0 && controller.Selection.Count == 1,
                    "Esc first drops the picked plant and keeps the hex");
                yield return Press(Key.Escape);
                Check(controller.Focus == null && controller.Selection.Count == 0, "Esc again clears the selection");
                yield return DoubleClick(ScreenOf(tree));
                yield return Frames(3);
                // A slow frame can split the double-click: it runs again.
                for (var attempt = 0; attempt < 2 && DoubleClickGap >= CloseLookDown; attempt++)
                {
                    Debug.Log($"SelfTest: the double-click's presses were {DoubleClickGap:0.00} s apart (a slow frame; a double-click is under {CloseLookDown} s), so it runs again.");
                    yield return Press(Key.Escape);
                    yield return Press(Key.Escape);
                    var cleared = controller.Focus == null && controller.Selection.Count == 0 && controller.PlantSelection.Count == 0;
                    Check(cleared,
                        $"Esc twice clears the selection before the double-click runs again ({controller.Selection.Count} hexes, {controller.PlantSelection.Count} plants)");
                    // Stops retrying if Esc did not clear everything, so a new double-click never
                    // builds on a leftover selection.
                    if (!cleared) break;
                    yield return DoubleClick(ScreenOf(tree));
                    yield return Frames(3);
                }
                // Math.Min allows for a plan that planted a single tree: one target needs at least
                // one selected hex, and two or more need at least two. Every selected hex must
                // hold the species.
                Check(controller.Selection.Count >= Math.Min(plan.Targets.Count, 2)
                    && controller.Selection.All(index => Planted(controller.Site.CellsByIndex[index], species)),
                    $"a double-click on a plant selects the hexes nearby that hold its species ({controller.Selection.Count} hexes; presses {DoubleClickGap:0.00} s apart)");
                // When plant rows stand for species, the species itself has to be picked;
                // otherwise any picked row is enough.
                Check(controller.PlantRowsAreSpecies ? controller.PlantSelection.Contains(species) : controller.PlantSelection.Count > 0,
                    "and picks the species in the list (" + string.Join(",", controller.PlantSelection) + ")");
                yield return Snapshot("select-08b-species-nearby");
                controller.ClearSelection();
                // The tree's hex is selected on its own so that M moves this tree.
                yield return Single(ScreenOf(tree));
                yield return Press(Key.M);
                Check(controller.MoveHeld, "M starts Move for the clicked tree");
                Check(SiteViewModel.Build(controller).SelectThenAct.Cursor == "move", "the pointer shows the move cursor");
                // PlantMovesSentForTest counts plant.move messages, so the difference shows how
                // many were sent.
                var movesBefore = controller.PlantMovesSentForTest;
                // The click lands a few pixels off the tree's screen point; it places the preview,
                // and only Enter sends the move.
                yield return Single(ScreenOf(tree) + new Vector2(4, 3));
                Check(controller.MoveHeld && controller.PlantMovesSentForTest == movesBefore,
                    "a click in the focus view places the tree's preview, sends nothing, and Move stays on");
                yield return Press(Key.Enter);
                Check(!controller.MoveHeld && controller.PlantMovesSentForTest == movesBefore + 1,
                    $"Enter confirms the place with one plant.move and ends Move ({controller.PlantMovesSentForTest - movesBefore} sent)");
            }

            // A large planting job, and its stop.
            if ((controller.SeedBank?["pouch"] as JArray)?.FirstOrDefault() is JObject firstSlot && (string)firstSlot["species"] is string seeded)
            {
                for (var i = 0; i < 14; i++)
                    controller.Submit(new JObject { ["type"] = "debug.seeds.add", ["slotId"] = firstSlot["id"], ["species"] = seeded }, null, false);
            }
            // Waits up to 10 s for the pouch to list the species again before the large job is
            // started.
            yield return WaitFor(() => controller.SeedBank?["pouch"] is JArray seeds && seeds.Any(s => (string)s["species"] == species), 10f);
            // A radius-5 brush covers 1 + 3·5·6 = 91 cells; the first 70 are selected.
            var large = HexSelection.Brush(area, 5, bootstrap.Site).Select(c => c.index).Take(70).ToList();
            controller.ApplySelection(large, SiteController.SelectOp.Replace, true);
            yield return Frames(2);
            // The running count has to rise by exactly one, which means the whole selection
            // becomes a single job.
            var runningBefore = controller.Jobs.RunningCount(JobVerb.Plant);
            // Runs Plant from slot 0, the slot that was just refilled.
            controller.RunVerb(Verb.Plant, 0, false, false);
            yield return Frames(3);
            Check(controller.Jobs.RunningCount(JobVerb.Plant) == runningBefore + 1,
                $"planting {controller.PlanVerb(Verb.Plant, 0).Targets.Count} hexes starts at once, as a job of one hex each second");
            yield return Frames(3);
            Check(bootstrap.Interface.LoopOfPouch(0) is Torlavex.UI.ProgressLoop largeLoop && largeLoop.Busy,
                "the pouch card's progress loop shows the planting (no line in the action box)");
            yield return Snapshot("select-09-large-job");
            // Stops every planting job; the loop below then waits for the running count to reach
            // zero.
            controller.CancelJobs(JobVerb.Plant);
            var stopFrames = 0;
            var stoppedAt = Time.unscaledTime;
            // Keeps waiting while a job still runs and either fewer than 10 frames or less than
            // 0.5 s of real time have passed. At 60 fps, 10 frames last about 0.17 s, so the half
            // second decides when it gives up.
            for (; controller.Jobs.RunningCount(JobVerb.Plant) > 0 && (stopFrames < 10 || Time.unscaledTime - stoppedAt < 0.5f); stopFrames++)
                yield return null;
            if (stopFrames > 0)
                Debug.Log($"SelfTest: the stop showed {stopFrames} frame(s) after it");
            // Lists any plant job still running at server time, with its walk and live flags, for
            // the failure message.
            var running = controller.Jobs.Handles.Where(h => h.Verb == JobVerb.Plant && h.RunningAt(controller.ServerNowMs))
                .Select(h => $"{h.Id} walk {h.IsWalk} live {h.Live}");
            Check(controller.Jobs.RunningCount(JobVerb.Plant) == 0,
                $"a stop ends it ({stopFrames} frames after the stop; running: {string.Join(", ", running)}; shadow world {controller.ShowsShadowWorld}; {controller.LastProblem})");
            controller.ClearSelection();
            // Adds two more seeds to the first slot so the brush step has seeds to plant.
            if ((controller.SeedBank?["pouch"] as JArray)?.FirstOrDefault() is JObject refillSlot && (string)refillSlot["species"] is string refilled)
            {
                for (var i = 0; i < 2; i++)
                    controller.Submit(new JObject { ["type"] = "debug.seeds.add", ["slotId"] = refillSlot["id"], ["species"] = refilled }, null, false);
            }
            yield return WaitFor(() => controller.SeedBank?["pouch"] is JArray seeds && seeds.Any(s => (string)s["species"] == species), 10f);

            // Shift + the plant key keeps Plant on as a brush; a click with it
            // starts a job of one hex.
            var plantKey = new[] { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5 }[Math.Min(slot, 4)];
            // A further debug grant of three seeds of the planted species, sent through DevAction.
            controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 3 });
            yield return WaitFor(() => controller.SeedBank?["pouch"] is JArray seeds && seeds.Any(s => (string)s["species"] == species), 10f);
            var brushEntry = controller.Catalog.Get(species);
            // The camera's state before the brush step is kept so the log can show how far the
            // view drifted.
            var viewBefore = (camera.Target, camera.Distance, camera.Pitch, camera.Yaw, camera.Guiding);
            var firstHex = HexSelection.Brush(area, 2, bootstrap.Site).FirstOrDefault(c => !Planted(c, species));
            var firstAt = firstHex != null ? ScreenOf(firstHex) : Vector2.zero;
            var stillFrom = Time.realtimeSinceStartup;
            // ViewStill waits for the view to stop moving, and stillAfter records how long that
            // took in real time.
            yield return ViewStill();
            var stillAfter = Time.realtimeSinceStartup - stillFrom;
            // Because brushEntry is part of the predicate, a species missing from the catalog
            // leaves brushCell null and skips the brush click below.
            var brushCell = HexSelection.Brush(area, 2, bootstrap.Site).FirstOrDefault(c => brushEntry != null && !Planted(c, species));
            yield return WithKey(Key.LeftShift, Press(plantKey));
            Check(controller.ActiveBrush == Verb.Plant && controller.Tool == Tool.Plant, $"Shift + {slot + 1} keeps Plant on as a brush");
            Check(SiteViewModel.Build(controller).SelectThenAct.Cursor == "crosshair", "the pointer shows the crosshair while the brush is on");
            if (brushCell != null)
            {
                // ActionSpeed.Preference is set to false only for the brush click and put back
                // after the planting wait.
                var speedBefore = ActionSpeed.Preference;
                ActionSpeed.Preference = false;
                // Waits CloseLookDown seconds of real time, so Unity's time scale does not change
                // the length of the wait.
                yield return new WaitForSecondsRealtime(CloseLookDown);
                var brushAt = ScreenOf(brushCell);
                // Looks up which hex lies under the click point, and under the first hex's old
                // point, so the log can show whether the view shifted under the brush.
                var hexThere = controller.CellAt(brushAt)?.index;
                var underFirst = firstHex != null ? controller.CellAt(firstAt)?.index : null;
                var view = $"the view moved {Vector3.Distance(viewBefore.Target, camera.Target):0.00} m, distance {viewBefore.Distance:0.0} → {camera.Distance:0.0} m, "
                    + $"pitch {viewBefore.Pitch:0.000} → {camera.Pitch:0.000}, yaw {viewBefore.Yaw:0.000} → {camera.Yaw:0.000}, coach move {viewBefore.Guiding} → {camera.Guiding}, still after {stillAfter:0.00} s";
                Debug.Log($"SelfTest: brush click on {brushCell.index} at {brushAt} (its hex there: {hexThere}); the first hex {firstHex?.index} at {firstAt}, "
                    + "under that point now: " + underFirst + "; " + view);
                yield return Click(brushAt);
                yield return Frames(3);
                // Takes the newest plant job that includes the clicked hex.
                var brushJob = controller.Jobs.Handles.LastOrDefault(job => job.Verb == JobVerb.Plant && job.Items.Contains(brushCell.index));
                var jobHexes = brushJob != null ? string.Join(",", brushJob.Items) : "none";
                // Right after the click, the hex must not be planted yet, and the job must hold
                // exactly one item.
                Check(!Planted(brushCell, controller.Species) && brushJob != null && brushJob.Total == 1,
                    $"a click with the brush starts a job of one item, not planted yet (job {brushJob?.Id}, {brushJob?.Total} items on {jobHexes}; planted {Planted(brushCell, controller.Species)}; {controller.LastProblem})");
                // The joined item list equals the clicked hex's index only when that index is the
                // job's one item.
                Check(jobHexes == brushCell.index,
                    "the brush's job is on the clicked hex (" + brushCell.index + "; the job's hexes " + jobHexes + "; the hex under the click " + hexThere + ")");
                yield return WaitFor(() => Planted(brushCell, controller.Species), 5f);
                ActionSpeed.Preference = speedBefore;
                Check(Planted(brushCell, controller.Species),
                    "the job plants the hex (" + controller.Species + " in " + brushCell.index + "; the job's hexes " + jobHexes + "; " + controller.LastProblem + ")");
            }
            yield return Snapshot("select-10-brush-on");
            yield return Press(Key.Escape);
            Check(!controller.ActiveBrush.HasValue && controller.Tool == Tool.Inspect, "Esc turns the brush off");

            // Fence on one hex, around it, and around two hexes.
            var fenceHex = FenceAreaNear(area);
            Check(fenceHex != null, "found a hex whose ring can take fence posts");
            if (fenceHex != null)
            {
                Frame(fenceHex, OfflineStartSeconds);
                yield return Frames(3);
                // False holds back Fence around, so a single selected hex means a fence line. True
                // (at 411) acts as having the skill, and null after the fence steps stops forcing
                // it.
                SiteController.FenceAroundOpenForTest = false;
                controller.ApplySelection(new[] { fenceHex.index }, SiteController.SelectOp.Replace, true);
                yield return Frames(3);
                Check(controller.FenceVerb == Verb.FenceLine && hud.VerbIcon(Verb.Fence)?.Icon == "fence-line" && HasFramePicture(hud.VerbIcon(Verb.Fence)),
                    "with one hex selected, Fence means a fence line from it, with its picture (icon " + hud.VerbIcon(Verb.Fence)?.Icon + ")");
                var shooBefore = RealisticShoo.Preference;
                // Each preference change is followed by ForceRefresh and a few frames so the Shoo
                // icon redraws; the player's own setting is put back afterwards.
                RealisticShoo.Preference = true;
                hud.ForceRefresh();
                yield return Frames(3);
                var revolver = hud.VerbIcon(Verb.Shoo)?.Icon == "revolver" && HasFramePicture(hud.VerbIcon(Verb.Shoo));
                RealisticShoo.Preference = false;
                hud.ForceRefresh();
                yield return Frames(3);
                var hand = hud.VerbIcon(Verb.Shoo)?.Icon == "shoo";
                RealisticShoo.Preference = shooBefore;
                hud.ForceRefresh();
                // The plain & joins two values that were already read.
                Check(revolver & hand, $"Realistic Shoo on shows the revolver on Shoo, and off shows the hand again ({revolver}, {hand})");
                yield return Snapshot("select-10-fence-one-hex");
                SiteController.FenceAroundOpenForTest = true;
                hud.ForceRefresh();
                yield return Frames(3);
                Check(controller.FenceVerb == Verb.FenceAround && hud.VerbIcon(Verb.Fence)?.Icon == "fence-around",
                    "with the skill, Fence on one hex means Fence around, with its icon (icon " + hud.VerbIcon(Verb.Fence)?.Icon + ")");
                Check(controller.FenceVerbFor(true) == Verb.FenceLine, "with the skill, Shift + F on one hex means the fence line");
                var lineMark = hud.DeskLineMarkForTest;
                // Passes on the touch layout or while the line mark is switched off; otherwise the
                // mark must exist and be displayed.
                Check(controller.TouchLayout || !Torlavex.UI.FenceLineMark.On || lineMark != null && lineMark.resolvedStyle.display != DisplayStyle.None,
                    "with the skill, the desktop's Fence shows its line mark");
                controller.PointVerb(Verb.Fence, -1);
                var fencePlan = controller.PlanVerb(Verb.FenceAround, -1);
                // A hex has six edges, so a closed fence around it is six lines.
                Check(fencePlan.Problem == null && fencePlan.FenceLines.Count == 6,
                    "Fence around one hex plans a loop of six lines (" + fencePlan.Text + ")");
                yield return Snapshot("select-11-fence-around-preview");
                controller.PointVerb(null, -1);
                var loopsBefore = controller.ClosedFenceLoops();
                yield return Press(Key.F);
                // Waits for fencing to end and for all six lines to stand; the Check then repeats
                // the condition.
                yield return WaitFor(() => !controller.PathActive && fencePlan.FenceLines.All(line => controller.HasFence(line.Item1, line.Item2)), 15f);
                Check(!controller.PathActive && fencePlan.FenceLines.All(line => controller.HasFence(line.Item1, line.Item2)),
                    "F builds the closed fence around one hex");
                Check(controller.ClosedFenceLoops() > loopsBefore,
                    $"the fence is a closed loop ({loopsBefore} → {controller.ClosedFenceLoops()})");
                yield return Snapshot("select-12-fence-around-built");
                // The job handles and segment count from before are kept to show that F builds
                // nothing new over a standing loop.
                var fenceJobsBefore = new HashSet<JobHandle>(controller.Jobs.Handles);
                var segmentsBefore = Segments().Count;
                yield return Press(Key.F);
                yield return Frames(3);
                Check(!controller.Jobs.Handles.Any(job => !fenceJobsBefore.Contains(job)) && Segments().Count == segmentsBefore
                    && (controller.LastProblem?.Contains("already stands all around") ?? false),
                    $"F again builds nothing: the fence stands (\"{controller.LastProblem}\")");
                // With the skill, Shift + F picks the fence line instead of Fence around.
                yield return WithKey(Key.LeftShift, Press(Key.F));
                yield return Frames(3);
                Check(controller.PathActive, "with the skill, Shift + F starts the fence line at the one hex");
                yield return Press(Key.F);
                yield return Frames(3);
                Check(!controller.PathActive, "F again ends the fence line");
                // neighbors[0] touches fenceHex, so the pair shares edges with the loop already
                // built. If the plan holds the pair's outer edges, five of its ten lines already
                // stand.
                var pair = new[] { fenceHex.index, fenceHex.neighbors[0] };
                controller.ApplySelection(pair, SiteController.SelectOp.Replace, true);
                yield return Frames(3);
                // The plan is made before F is pressed, so its line count includes the lines that
                // already stand.
                var pairPlan = controller.PlanVerb(Verb.Fence, -1);
                Check(controller.FenceVerb == Verb.FenceAround && hud.VerbIcon(Verb.Fence)?.Icon == "fence-around",
                    "with two hexes selected, Fence means Fence around");
                controller.PointVerb(Verb.Fence, -1);
                yield return Frames(4);
                yield return Snapshot("select-12b-fence-several-preview");
                controller.PointVerb(null, -1);
                // Lines that already stand are counted so the new job items can be compared with
                // the lines still to build.
                var standing = pairPlan.FenceLines.Count(line => controller.HasFence(line.Item1, line.Item2));
                fenceJobsBefore = new HashSet<JobHandle>(controller.Jobs.Handles);
                yield return Press(Key.F);
                yield return Frames(3);
                // Adds up the items of every job started since the snapshot; this must equal the
                // plan's intents and its unbuilt lines.
                var newItems = controller.Jobs.Handles.Where(job => !fenceJobsBefore.Contains(job)).ToList().Sum(job => job.Total);
                Check(standing > 0 && newItems == pairPlan.FenceLines.Count - standing && newItems == pairPlan.Intents.Count,
                    $"F around two hexes builds only the new lines ({newItems} items: {pairPlan.FenceLines.Count} lines, {standing} stand already)");
                yield return WaitFor(() => pairPlan.FenceLines.All(line => controller.HasFence(line.Item1, line.Item2)), 20f);
                Check(pairPlan.FenceLines.All(line => controller.HasFence(line.Item1, line.Item2)), "the fence around two hexes stands");
                yield return Snapshot("select-12c-fence-several-built");
                // Switches the skill override back off and clears the selection before the
                // fence-line steps.
                SiteController.FenceAroundOpenForTest = false;
                controller.ClearSelection();
            }
            Frame(area, distance: 110);
            yield return Frames(3);

            // A fence line: F starts it, each click builds the line to it,
            // Delete takes the last away, F again ends it.
            var (start, middle, end) = PathCells(area);
            Check(start != null, "found three hexes for a fence line, in view and clear of the interface");
            if (start != null)
            {
                controller.ClearSelection();
                yield return Press(Key.F);
                // ?? "" stops a null problem text from throwing in StartsWith.
                Check(!controller.PathActive && (controller.LastProblem ?? "").StartsWith("Select a hex"),
                    $"F with nothing selected says to select a hex (\"{controller.LastProblem}\")");
                yield return Single(ScreenOf(start));
                yield return Press(Key.F);
                Check(controller.PathActive && controller.PathCorners?.Count == 1 && controller.PathCorners[0] == start,
                    "F with one hex selected starts fencing there");
                Check(SiteViewModel.Build(controller).SelectThenAct.PointerLabel?.StartsWith("Fence") ?? false, "the pointer label says fencing is on");
                var fenceLabel = hud.VerbButton(Verb.Fence)?.Q<Label>(className: "verb-label")?.text;
                // A null label, as on a button without a text label, passes as well as one reading
                // Done.
                Check(fenceLabel == null || fenceLabel == "Done", "the Fence button reads Done while fencing");
                var handlesBeforeLine = new HashSet<JobHandle>(controller.Jobs.Handles);
                yield return Single(ScreenOf(middle));
                // A new handle, compared against the snapshot, shows that the second corner
                // started a fence job straight away.
                Check(controller.Jobs.Handles.Any(job => !handlesBeforeLine.Contains(job)) && controller.PathLegsBuilt == 1,
                    $"the second click builds the first line at once (a fence job; {controller.PathLegsBuilt} lines)");
                yield return Single(ScreenOf(end));
                Check(controller.PathLegsBuilt == 2 && controller.PathCorners.Count == 3,
                    $"each click builds the line to it ({controller.PathLegsBuilt} lines)");
                // Backspace is the Delete (⌫) key here; it removes the last leg and its corner.
                yield return Press(Key.Backspace);
                Check(controller.PathLegsBuilt == 1 && controller.PathCorners.Count == 2, "Delete (⌫) takes the last line away");
                yield return MoveMouse(ScreenOf(end));
                yield return Frames(3);
                yield return Snapshot("select-13-fence-line");
                yield return Single(ScreenOf(end));
                Check(controller.PathLegsBuilt == 2, "a click builds the line to the end again");
                // A second click on the last corner has to leave fencing on, with the leg count
                // unchanged.
                yield return Single(ScreenOf(end));
                Check(controller.PathActive && controller.PathLegsBuilt == 2, "a click on the last corner no longer ends fencing (tf-lkz5rh)");
                yield return Press(Key.F);
                Check(!controller.PathActive, "F again (Done) ends fencing");
                yield return WaitFor(() => controller.IsPost(start.index) && controller.IsPost(middle.index) && controller.IsPost(end.index), 15f);
                Check(controller.IsPost(start.index) && controller.IsPost(middle.index) && controller.IsPost(end.index),
                    "the fence line has posts at its corners");
                // Item1 of PathLeg is the list of lines between the two corners; the wait makes
                // sure they stand before the line is redrawn in reverse.
                var standingRoute = controller.PathLeg(middle, end).Item1;
                yield return WaitFor(() => standingRoute.Zip(standingRoute.Skip(1), (a, b) => (a, b)).All(line => controller.HasFence(line.a, line.b)), 15f);

                // The same line again, in reverse, builds nothing.
                var segmentsStanding = Segments().Count;
                var lineJobsBefore = new HashSet<JobHandle>(controller.Jobs.Handles);
                yield return Single(ScreenOf(end));
                yield return Press(Key.F);
                Check(controller.PathActive && controller.PathCorners?.Count == 1 && controller.PathCorners[0] == end,
                    "F with the end post selected starts fencing from it");
                yield return Single(ScreenOf(middle));
                // Redrawing a standing leg in reverse must start no job, add no segment, and
                // report the problem exactly as "Fence already here".
                Check(controller.PathActive && controller.PathLegsBuilt == 0 && !controller.Jobs.Handles.Any(job => !lineJobsBefore.Contains(job))
                    && Segments().Count == segmentsStanding && controller.LastProblem == "Fence already here",
                    $"a fence line over a standing line, in reverse, builds nothing (\"{controller.LastProblem}\")");
                yield return Snapshot("select-13b-fence-line-reverse");
                yield return Press(Key.Backspace);
                Check(controller.PathCorners?.Count == 1 && Segments().Count == segmentsStanding,
                    "Undo line after the null action keeps the standing line");
                // Backspace and then Delete with no leg built must leave fencing on and the start
                // post standing.
                yield return Press(Key.Backspace);
                yield return Press(Key.Delete);
                yield return Frames(5);
                Check(controller.PathActive && controller.IsPost(end.index) && controller.PathCorners?.Count == 1,
                    $"Undo and Delete with no leg built leave the start post (post {controller.IsPost(end.index)})");
                yield return Single(ScreenOf(start), MouseButton.Right);
                Check(!controller.PathActive, "a right click ends the fence line");

                // A loop of three touching hexes ends fencing by itself.
                var empty = HexSelection.Brush(area, 2, bootstrap.Site)
                    .Where(c => !Planted(c, species) && !controller.IsPost(c.index)).ToList();
                SiteData.Cell loopFirst = null, loopSecond = null, loopThird = null;
                // Looks for a triangle: a hex a, a neighbour b, and a third hex that touches both.
                // The inner break leaves the b loop, and the check after it leaves the a loop.
                foreach (var a in empty)
                {
                    var touching = empty.Where(c => a.neighbors.Contains(c.index)).ToList();
                    foreach (var b in touching)
                    {
                        var third = touching.FirstOrDefault(c => c != b && c.neighbors.Contains(b.index));
                        if (third != null)
                        {
                            (loopFirst, loopSecond, loopThird) = (a, b, third);
                            break;
                        }
                    }
                    if (loopFirst != null) break;
                }
                if (loopFirst == null)
                {
                    Debug.Log("SelfTest: no three touching empty hexes near the area; the loop check is skipped.");
                }
                else
                {
                    controller.ClearSelection();
                    yield return Single(ScreenOf(loopFirst));
                    yield return Press(Key.F);
                    yield return Single(ScreenOf(loopSecond));
                    yield return Single(ScreenOf(loopThird));
                    Check(controller.PathActive && controller.PathLegsBuilt == 2,
                        $"two legs of the loop build, and fencing stays on ({controller.PathLegsBuilt} legs, on {controller.PathActive}; \"{controller.LastProblem}\")");
                    // Clicking the first corner again closes the loop, and fencing ends without F.
                    yield return Single(ScreenOf(loopFirst));
                    Check(!controller.PathActive, "a leg that closes onto the first corner ends fencing by itself");
                }
            }
            // Presses Esc at most four times, stopping as soon as no path, focus or brush is
            // active.
            for (var presses = 0; presses < 4 && (controller.PathActive || controller.Focus != null || controller.ActiveBrush.HasValue); presses++)
                yield return Press(Key.Escape);
            SiteController.FenceAroundOpenForTest = null;

            // Raze and Collect: their filter menus, and the raze confirmation.
            controller.ApplySelection(plantCells.Where(c => Planted(c, species)).Select(c => c.index), SiteController.SelectOp.Replace, true);
            Check(hud.VerbButton(Verb.Raze)?.Q(className: "verb-gear") != null && hud.VerbButton(Verb.Collect)?.Q(className: "verb-gear") != null,
                "Raze and Collect have a gear for their filters");
            // A local helper that finds a filter-menu button by its element name.
            VisualElement FilterOption(string name) => InterfaceElement(e => e is Button option && option.name == name);
            hud.OpenFilterMenu(Verb.Raze, null);
            yield return Frames(3);
            // Falls back to any raze filter option that is not active when allButNative is
            // missing.
            var razeOther = FilterOption("raze-filter-allButNative")
                ?? InterfaceElement(e => e is Button option && option.ClassListContains("filter-option") && option.name.StartsWith("raze-filter-") && !option.ClassListContains("active"));
            Check(hud.FilterMenuVerb == Verb.Raze && FilterOption("raze-filter-invasive") != null && razeOther != null,
                "the Raze menu lists the raze filters");
            yield return Snapshot("select-14a-raze-filter-menu");
            yield return Press(Key.Escape);
            Check(!hud.FilterMenuOpen && controller.Selection.Count > 0, "Esc closes the menu and keeps the selection");
            hud.OpenFilterMenu(Verb.Collect, null);
            yield return Frames(3);
            var collectAll = FilterOption("collect-filter-all");
            var filterBefore = controller.CollectFilter;
            // The Collect choices are clicked only when found.
            if (collectAll != null)
                yield return ClickInterface(collectAll, null, 1);
            yield return Frames(3);
            Check(!hud.FilterMenuOpen, "a choice closes the Collect menu (filter " + filterBefore + " → " + controller.CollectFilter + ")");
            hud.OpenFilterMenu(Verb.Collect, null);
            yield return Frames(3);
            var collectDefault = FilterOption("collect-filter-non-invasive");
            if (collectDefault != null)
                yield return ClickInterface(collectDefault, null, 1);
            yield return Frames(3);
            Check(!hud.FilterMenuOpen, "the collect filter goes back to its default");
            // R puts the raze question in the action bar; PendingRaze is set while it waits for an
            // answer.
            yield return Press(Key.R);
            yield return Frames(3);
            var razeAll = InterfaceElement(e => e is Button button && button.name == "raze-all");
            Check(razeAll != null && controller.PendingRaze != null && !hud.DialogOpen,
                "R shows the raze confirmation in the action bar, not a dialog (" + SiteViewModel.Build(controller).RazeConfirmation?.RazedText + ")");
            yield return Snapshot("select-14-raze-choice");
            var razeCancel = InterfaceElement(e => e is Button button && button.name == "raze-cancel");
            if (razeCancel != null)
                yield return ClickInterface(razeCancel, null, 1);
            Check(controller.PendingRaze == null, "Cancel closes it and razes nothing");
            // The selection is saved here because clicking besideHex replaces it, and it is put
            // back at 632.
            var askedFor = controller.Selection.ToList();
            // A neighbour of the planted cells that is not one of them and does not hold the
            // species.
            var besideHex = plantCells.SelectMany(c => c.neighbors).Distinct()
                .Where(index => !plantCells.Any(c => c.index == index))
                .Select(index => controller.Site.CellsByIndex[index])
                .FirstOrDefault(c => c != null && !Planted(c, species));
            if (besideHex != null)
            {
                var razeJobsBefore = controller.Jobs.Handles.Count(job => job.Verb == JobVerb.Raze);
                yield return Press(Key.R);
                yield return Frames(3);
                var asked = controller.PendingRaze != null;
                yield return Single(ScreenOf(besideHex));
                yield return Frames(3);
                Check(asked && controller.PendingRaze == null && controller.Jobs.Handles.Count(job => job.Verb == JobVerb.Raze) == razeJobsBefore,
                    $"a click on another hex closes the raze question and razes nothing (asked {asked}, open {controller.PendingRaze != null}, selected {string.Join(", ", controller.Selection)})");
                // If the question is still open after a failed check, it is cancelled here so the
                // next step starts clean.
                if (controller.PendingRaze != null)
                    controller.CancelRazeConfirmation();
                controller.ApplySelection(askedFor, SiteController.SelectOp.Replace, true);
                yield return Frames(3);
            }
            else
            {
                Skip("a click on another hex closes the raze question", "no hex on screen beside the planted ones");
            }
            // The ids of the species' plants are taken before the raze, so Razed can check each
            // one is gone even if other plants remain.
            var razeIds = plantCells.SelectMany(c => SiteRules.Residents(Torlavex.Net.WorldCells.Hex(controller.World, c.index)))
                .Where(p => (string)p["species"] == species)
                .Select(p => (string)p["id"]).ToHashSet();
            bool Razed() => !plantCells.SelectMany(c => SiteRules.Residents(Torlavex.Net.WorldCells.Hex(controller.World, c.index))).Any(p => razeIds.Contains((string)p["id"]));
            yield return Press(Key.R);
            yield return Frames(3);
            razeAll = InterfaceElement(e => e is Button button && button.name == "raze-all");
            if (razeAll != null)
                yield return ClickInterface(razeAll, null, 1);
            // Razing works one hex at a time, so up to 15 s are allowed.
            yield return WaitFor(Razed, 15f);
            Check(razeIds.Count > 0 && Razed(),
                $"Raze All removes the plants of the selection, one hex each second ({razeIds.Count} plants)");
            Check(string.IsNullOrEmpty(controller.LastResult), $"no result line repeats the raze (\"{controller.LastResult}\")");

            // The shortcut sheet, the selection's limit, and verbs with nothing selected.
            yield return WithKey(Key.LeftShift, Press(Key.Slash));
            Check(hud.ShortcutSheetOpen, "? opens the shortcut sheet");
            yield return Snapshot("select-15-shortcut-sheet");
            yield return Press(Key.Escape);
            Check(!hud.ShortcutSheetOpen, "Esc closes it");
            // Tries to select every project cell; the count must stay at or under 5000.
            controller.ApplySelection(bootstrap.Site.ProjectCells.Select(c => c.index), SiteController.SelectOp.Replace, true);
            Check(controller.Selection.Count <= 5000, $"a selection holds at most {5000} hexes ({controller.Selection.Count})");
            controller.ClearSelection();
            // G with nothing selected turns Fertilize on as a tool instead of running it.
            yield return Press(Key.G);
            Check(controller.ActiveBrush == Verb.Fertilize && controller.Tool == Tool.Fertilizer,
                $"a verb chosen with nothing selected stays on as a tool (\"{controller.LastResult}\")");
            Check(SiteViewModel.Build(controller).SelectThenAct.PointerLabel?.StartsWith("Fertilize") ?? false, "the pointer label names the tool");
            yield return Press(Key.G);
            Check(!controller.ActiveBrush.HasValue, "the same verb again puts the tool away");
            yield return Press(Key.F);
            Check(!controller.PathActive && (controller.LastProblem ?? "").StartsWith("Select"),
                $"F with nothing selected says what to select (tf-lkz5rh; \"{controller.LastProblem}\")");
            // ProblemSequence rises once per reported problem, so a second identical message still
            // shows up as new.
            var problemsBefore = controller.ProblemSequence;
            yield return WithKey(Key.LeftShift, Press(Key.F));
            Check(controller.ProblemSequence == problemsBefore + 1 && (controller.LastProblem ?? "").StartsWith("Select") && !controller.PathActive,
                $"Shift + F without a selection says what to do (\"{controller.LastProblem}\"; {controller.ProblemSequence - problemsBefore} new problems)");
            // Two further test routines run here, while hints are still forced on.
            yield return DiscoverableControls();
            yield return FollowTest();
            // Turns off the forced hints that were switched on at the start.
            SiteController.HintsAlways = false;
            yield return Frames(3);
        }
    }
}
