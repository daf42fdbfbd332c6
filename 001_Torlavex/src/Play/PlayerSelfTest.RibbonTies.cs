/*
 * Runs one scripted ribbon pass against the live game and reports each expectation through Check.
 * It reads launch arguments for the layout and mode, then waits until the world snapshot and an
 * idle controller are ready. From there it either hands off to the reload check or the perf pass,
 * or runs the full tie sequence. That sequence acts only through the HUD's own buttons and fields,
 * then compares three sources: the controller's local ribbon, RibbonView's drawn bounds and the
 * session world's record. Each step relies on the ribbon state the previous step left on the one
 * tree picked at the start, so the steps cannot be reordered or run alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// A coroutine: every wait is a nested yield, and a failed precondition reports through
        /// Check and then ends the pass with yield break instead of throwing.
        /// </summary>
        /// What the test types as the tree's name: the kept name and an emoji no interface font draws.
        const string RibbonTyped = RibbonTestName + "\U0001F33A";

        IEnumerator RibbonTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            // Any value of -touchLayout switches to touch play; the value itself only labels the
            // film and the log line.
            var layout = LaunchArguments.Value("-touchLayout");
            if (layout != null)
            {
                playTouch = true;
                // Touch play is set up before the world wait, so every later step runs in the
                // touch layout.
                yield return TouchLayoutForTutorials();
            }
            // The desktop label is applied only after touch has been decided, so it never turns
            // touch on.
            layout ??= "desktop";
            var check = LaunchArguments.Value("-ribbonTest") == "check";
            // The world condition is tested again after the wait, so a wait that ends unmet is
            // reported and stops the pass instead of running on a null world.
            yield return WaitFor(() => bootstrap.View?.World != null, LevelColourPlantElevation);
            Check(bootstrap.View?.World != null, "world snapshot received");
            if (bootstrap.View?.World == null) yield break;
            // Starts only once the controller is idle, has a hex and a session world, and map
            // painting is ready, giving up after 10 seconds.
            yield return WaitFor(() => controller.Session.Pending.Count == 0 && controller.Site != null
                && controller.Session.World != null && bootstrap.View != null
                && bootstrap.View.Cells != null, 10f);
            // Thirty more frames let the site finish drawing before the ribbon view is looked up.
            yield return Frames(30);
            // The ribbons: the site draws them next to the plants, the strip
            // offers tying and sets the colours and the name.
            var ribbons = bootstrap.View.GetComponent<RibbonView>();
            Check(ribbons != null, "the site draws ribbons (RibbonView)");
            if (ribbons == null) yield break;
            // Check mode runs before any tie, so it inspects a ribbon left by an earlier full run;
            // Proof is passed in as its capture step.
            if (check)
            {
                yield return RibbonReloadCheck(ribbons, Proof);
                yield break;
            }
            // Perf mode measures the ribbons already present and never ties one.
            if (LaunchArguments.Value("-ribbonTest") == "perf")
            {
                yield return RibbonPerf(ribbons);
                yield break;
            }
            // Frames are filmed only with a window and a capture directory; otherwise film stays
            // null and every film?. call does nothing.
            var film = !Application.isBatchMode && CaptureDirectory != null
                ? new FilmFrames(this, CaptureDirectory,
                    $"ribbon-{layout}-tie-film") : null;
            // The picked pair carries the tree's hex and its plant id; a null id means no drawn
            // tree was found.
            var picked = RibbonTestTree();
            var cell = picked.Item1;
            var plantId = picked.Item2;
            Check(plantId != null, "the world has a tree that draws, to tie a ribbon on");
            if (plantId == null) yield break;
            Debug.Log($"SelfTest: ribbon test, {layout} layout, tree {plantId} in {cell.index}.");
            yield return FrameRibbonTree(plantId);
            // 1. Nothing tied yet: the player picks the tree's line, the strip
            //    offers to tie, and a click on the button ties the ribbon above
            //    the tree, asking for nothing.
            controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace);
            // The hex is selected first so that the tree's line exists in the species list for
            // PickTreeLine to press.
            yield return Frames(10);
            yield return PickTreeLine(plantId);
            // RibbonTarget's second item is the plant id the strip acts on.
            Check(controller.RibbonTarget?.Item2 == plantId,
                $"the picked line makes the tree the strip's ({controller.RibbonTarget?.Item2})");
            yield return Frames(5);
            var tie = hud.RibbonTieButton;
            Check(tie is { } && OnScreen(tie),
                "the strip offers “Tie a ribbon” for the picked tree");
            // Before the tie the strip shows only the button, with no colours, name field or
            // dialog.
            Check(!hud.RibbonStripShown && !hud.DialogOpen,
                "nothing asks for a name before a ribbon is tied (no dialog)");
            // RibbonStripFits writes the first overlapping element into overlap; it stays null
            // when everything fits, and the message then reads inside.
            string overlap = null;
            Check(hud.RibbonStripFits(out overlap), $"“Tie a ribbon” lies inside its box ({overlap ?? "inside"})");
            CheckRibbonWords("offered", tie?.Q<Label>(classes: "ribbon-tie-label"));
            yield return Proof("1-offered");
            film?.Begin();
            // Both counters are read before the tap, so the checks below require exactly one tie
            // and one flutter rather than any rise.
            var flutters = Tones.Flutters;
            var ribbonsTied = controller.RibbonsTied;
            if (tie != null) yield return Act(tie, "Tie a ribbon", true);
            var ribbon = controller.RibbonOf(plantId);
            // The default is checked through a property pattern: red, style ribbon, and a null
            // name, not an empty one.
            Check(ribbon is { Color: "red", Style: "ribbon", Name: null },
                $"the tree has a red ribbon at once, with no name ({ribbon?.Color}/{ribbon?.Style}/{ribbon?.Name})");
            Check(controller.RibbonsTied == ribbonsTied + 1 && Tones.Flutters == flutters + 1,
                "the tie plays the flutter once");
            // 2. The ribbon is on the tree: the strip shows the colours and
            //    the name, and the ribbon draws.
            yield return WaitFor(() => ribbons.DrawnBounds(plantId, out _), 3f);
            // DrawnBounds is called again after the wait, because the wait alone does not prove
            // the ribbon ever drew.
            Check(ribbons.DrawnBounds(plantId, out _), "the ribbon draws on the tree");
            if (ribbons.DrawnBounds(plantId, out var tiedBounds)
                && bootstrap.View.RibbonMount(plantId, out var mountTop, out var ribbonBase, out var mountRadius, out var mountHeight))
            {
                var kind = bootstrap.View.RibbonTieKind(plantId);
                // The ribbon passes if its bounds hold the shifted mount point or come within 0.1
                // m of the mount top, since a squared distance of 0.01 equals 0.1 m.
                Check(tiedBounds.Contains(mountTop + Vector3.forward * DecorFarMostChanged)
                        || tiedBounds.SqrDistance(mountTop) < 0.01f,
                    $"the ribbon sits on the trunk (centre {mountTop}, bounds {tiedBounds.center} ± {tiedBounds.extents})");
                Check(kind == "trunk" || kind == "limb",
                    $"the ribbon goes round one stem, never round the air of a fork (found as {kind})");
                // The trunk radius must lie between 0.004 and 0.6 m, and the tie must sit more
                // than 0.1 m above the ground height taken at the mount's site x and z.
                Check(mountRadius > 0.004f && mountRadius < 0.6f && mountTop.y > bootstrap.GroundY(SiteFrame.FromUnity(mountTop).x, SiteFrame.FromUnity(mountTop).z) + 0.1f,
                    $"the trunk's radius and the tie's height above the ground are plausible (radius {mountRadius:0.000} m, tie {mountTop.y - bootstrap.GroundY(SiteFrame.FromUnity(mountTop).x, SiteFrame.FromUnity(mountTop).z):0.00} m up, tree {mountHeight:0.0} m, {kind})");
            }
            Check(hud.RibbonStripShown && hud.RibbonNameField is { } && OnScreen(hud.RibbonNameField),
                "after the tie the strip offers the colours and the “Name it” field");
            Check(ribbons.DrawnPicked(plantId),
                "the picked tree's ribbon draws in its true colour, not dimmed in the tinted tree's shade");
            // Passes as long as the focused element is anything but the name field, including when
            // nothing has focus.
            Check(hud.RibbonNameField?.panel?.focusController?.focusedElement != hud.RibbonNameField,
                "the name field does not take the focus by itself (no keyboard opens)");
            yield return Frames(5);
            Check(hud.RibbonStripFits(out overlap), $"the field, the swatches, Ribbon, Lei and Untie lie inside the strip's box ({overlap ?? "inside"})");
            // The Ribbon, Lei and Untie buttons are found by name under the name field's
            // grandparent, so they must share that container for the wording check.
            CheckRibbonWords("tied", hud.RibbonNameField?.parent?.parent?.Q<Button>("ribbon-style-ribbon"),
                hud.RibbonNameField?.parent?.parent?.Q<Button>("ribbon-style-lei"),
                hud.RibbonNameField?.parent?.parent?.Q<Button>("ribbon-untie"));
            // Ribboned trees are expected to sort ahead of the other lines.
            Check(RibbonFirstRow() == plantId, $"the ribboned tree's line comes first ({RibbonFirstRow()})");
            // The authority's snapshot carries the ribbon.
            yield return WaitFor(() => Ribbons.Of(controller.Session.World, plantId) != null, 10f);
            // The same lookup is repeated after the wait so that a timeout reports a missing
            // authority record.
            Check(Ribbons.Of(controller.Session.World, plantId) != null,
                "the authority confirms the ribbon");
            yield return Frames(20);
            yield return Proof("2-tied");
            // 3. The name: a focus and a blur with nothing typed leave no
            //    name, then the typed name is kept.
            if (hud.RibbonNameField is { } nameField)
            {
                // The focus and blur with no typing come first, so an empty commit must never
                // create a name.
                yield return Act(nameField, "the “Name it” field", false);
                nameField.Blur();
                yield return Frames(3);
                Check(controller.RibbonOf(plantId)?.Name == null,
                    $"a focus and a blur with nothing typed give no name ({controller.RibbonOf(plantId)?.Name})");
                nameField.Focus();
                yield return Frames(2);
                // Setting value stands in for typing; the check after it expects the field to
                // release focus on its own once the name is kept.
                nameField.value = RibbonTyped;
                yield return Frames(5);
                Check(nameField.panel?.focusController?.focusedElement != nameField,
                    "the kept name gives the keys back to the game (the field lets go of the focus)");
            }
            // The stored name is compared with RibbonTestName rather than the typed RibbonTyped,
            // so the kept name may differ from the raw input; this check runs even when no field
            // was found.
            Check(controller.RibbonOf(plantId)?.Name == RibbonTestName,
                $"the name is kept, without the emoji no interface font draws ({controller.RibbonOf(plantId)?.Name})");
            Check(RibbonRowText(plantId)?.Contains(RibbonTestName) ?? false,
                $"the line shows the name ({RibbonRowText(plantId)})");
            yield return Proof("3-named");
            // 4. The colours and styles: the lei and a new colour through the
            //    strip's own controls, then the ribbon again, each reaching
            //    the authority.
            yield return Act(hud.RibbonStyleButton("lei"), "Lei", true);
            yield return Act(hud.RibbonSwatch("purple"), "the purple swatch", true);
            // This reads the controller's local ribbon straight after the taps; the authority is
            // compared only after the later colour change.
            Check(controller.RibbonOf(plantId) is { Style: "lei", Color: "purple" },
                $"Lei and the purple swatch change the ribbon ({controller.RibbonOf(plantId)?.Style}, {controller.RibbonOf(plantId)?.Color})");
            yield return Frames(30);
            // The lei must draw at least 0.035 m tall; the message calls DrawnBounds again only to
            // print that height.
            Check(ribbons.DrawnBounds(plantId, out var leiBounds) && leiBounds.size.y >= 0.035f,
                $"the lei draws round the trunk, its flowers big enough to read (height {(ribbons.DrawnBounds(plantId, out leiBounds) ? leiBounds.size.y : 0):0.000} m)");
            yield return Proof("4-lei");
            yield return Act(hud.RibbonStyleButton("ribbon"), "Ribbon", true);
            yield return Act(hud.RibbonSwatch("yellow"), "the yellow swatch", true);
            // Waits on the authority's colour, since the style and name are expected to have
            // arrived with the earlier changes.
            yield return WaitFor(() => Ribbons.Of(controller.Session.World, plantId)?.Color == "yellow", 10f);
            var second = Ribbons.Of(controller.Session.World, plantId);
            Check(second is { Style: "ribbon", Color: "yellow", Name: RibbonTestName },
                $"the authority holds the yellow ribbon named Kalani ({second?.Color}/{second?.Style}/{second?.Name})");
            yield return Frames(30);
            film?.End();
            yield return Proof("5-yellow");
            // 5. The idle cost with the ribbon drawn.
            yield return RibbonIdleCost(ribbons, "one ribbon", 1.5);
            // 6. A selection of the tree's hex and its neighbours shows the
            //    ribbon in the names, and the tree's line picks the tree.
            var around = cell.neighbors?.Where(n => SiteRules.Residents(Net.WorldCells.Hex(World, n)).Count > 0).Append(cell.index).ToList() ?? new List<string> { cell.index };
            // The selection holds the tree's hex plus only those neighbours that appear in
            // plantOf, or just the hex when it has no neighbour list; six neighbours with four
            // planted give five hexes.
            controller.ApplySelection(around, SiteController.SelectOp.Replace);
            yield return Frames(10);
            var firstRow = ViewModelNow().SelectThenAct?.PlantRows.FirstOrDefault();
            // Even with several hexes selected, the named tree's ribbon line must come first and
            // show its name.
            Check(firstRow != null && firstRow.RibbonRow && firstRow.RibbonPlant == plantId
                  && firstRow.Text.Contains(RibbonTestName),
                $"over the hex and its neighbours the named tree has the first line ({around.Count} hexes; {firstRow?.Text})");
            yield return Proof("6-species-list");
            if (firstRow != null && firstRow.RibbonRow)
            {
                // Pressing the line is expected to narrow the selection to the one hex and pick
                // the tree.
                yield return PressRibbonRow(firstRow.Key, "the named tree's line", true);
                yield return Frames(5);
                Check(controller.Selection.Count == 1 && controller.SelectedCell == cell
                      && controller.PlantSelection.Contains(plantId),
                    $"its line selects the tree's hex and picks it ({controller.Selection.Count} hexes, {string.Join(",", controller.PlantSelection)})");
                // The camera passes if it is still gliding, or if its target lies within 2 m of
                // the hex's centre in site x and z.
                Check(bootstrap.CameraController.GlideGoal is not null
                      || new Vector2(SiteFrame.FromUnity(bootstrap.CameraController.Target).x - cell.x,
                          SiteFrame.FromUnity(bootstrap.CameraController.Target).z - cell.z).magnitude < 2f,
                    "and the camera goes there");
            }
            // 7. The tree's line offers "Untie ribbon": a hold on touch, a
            //    right click on the desktop.
            yield return Frames(30);
            if (playTouch)
            {
                // A negative slot means the tree's line is not shown; the hold is then skipped and
                // the menu check below fails.
                var rowSlot = TouchRowSlot(plantId);
                if (rowSlot >= 0)
                {
                    yield return HoldInterface(FrameCell($"frame-row-{rowSlot}"),
                        "the tree's line", () => hud.HoldMenuShown);
                }
                Check(hud.HoldMenuShown && InterfaceElementAny(e => e is Button && e.name == "untie-ribbon"
                    && OnScreen(e)) != null, "the tree's hold menu offers “Untie ribbon”");
                yield return Proof("7-menu");
                // The menu is closed after the capture so that no open menu remains when the pass
                // ends.
                hud.CloseHoldMenuForTest();
            }
            else
            {
                // Finds the tree's position among the lines currently shown and right-clicks it
                // there.
                var row = hud.PlantRowsShown.Select((r, i) => (r.Key, i)).FirstOrDefault(r => r.Key == plantId).i;
                hud.RightClickPlantRowForTest(row);
                yield return Frames(3);
                Check(hud.FieldMenuOpen && InterfaceElementAny(e => e is Button && e.name == "untie-ribbon"
                    && OnScreen(e)) != null, "a right click on the tree's line offers “Untie ribbon”");
                yield return Proof("7-menu");
                hud.CloseFilterMenu();
            }
            // The ribbon is deliberately left tied, so that a later run in check mode finds it
            // after a reload.
            Debug.Log($"SelfTest: ribbon test leaves {plantId} with its ribbon for -ribbonTest check.");

            // A shot of the window at a step of the test.
            IEnumerator Proof(string step)
            {
                if (CaptureDirectory != null) yield return SaveWindow($"ribbon-{layout}-{step}");
            }
        }
    }
}
