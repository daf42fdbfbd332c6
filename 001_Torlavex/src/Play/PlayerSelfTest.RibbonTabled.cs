/*
 * A coroutine self-test checks that a tree's tied lei stays undrawn and offers nothing while the
 * ribbon switch is off, across two launches. On the first launch it picks a tree that draws,
 * submits a blue lei action to the controller and waits until the session world reports it. On a
 * launch with -ribbonTabledTest=check it instead reads the one surviving tie from the world and
 * looks up that tree's cell. Both paths then run the same sequence: frame the tree, pick its line,
 * try a touch hold or a desk right-click, then widen the selection to a species list, and finally
 * confirm the record is still held.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Torlavex.Live;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        //  Ribbons: while the ribbon switch is off, a tree's tied lei is not
        // drawn and offers nothing in the tabled desk or the touch layout.
        // The first run places the game's own lei on a tree and sends it, so
        // the second run (-ribbonTabledTest=check) finds it still.

        private IEnumerator RibbonTabledTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            string touchLayout = LaunchArguments.Value("-touchLayout");
            // With -touchLayout set, the touch layout is switched in before the world wait, and
            // playTouch later chooses the hold branch over the right-click branch.
            if (touchLayout != null) { playTouch = true; yield return TouchLayoutForTutorials(); }
            string layout = touchLayout ?? "desktop";
            yield return WaitFor(() => controller.World != null, LevelColourPlantElevation);
            Check(bootstrap.View?.World != null, "world snapshot received");
            // Check only records the result, so this explicit break is what stops the run before
            // later code dereferences View.World.
            if (bootstrap.View?.World == null) yield break;
            yield return WaitFor(() => controller.CellAt(new Vector2(Screen.width / 2f, Screen.height / 2f)) != null, 10f);
            yield return Frames(SwayMaskLayer);
            Check(!SiteController.RibbonsOn, "the ribbon switch is off");
            Check(bootstrap.View.GetComponent<RibbonView>() == null,
                "the site has no ribbon drawing");

            SiteData.Cell cell; string plantId;
            if (LaunchArguments.Value("-ribbonTabledTest") == "check")
            {
                // Second run: the world already carries the first run's lei.
                var ties = Ribbons.All(controller.World).ToList();
                // Exactly one tie is expected; with several the check fails but the run goes on
                // with the first, stopping only when there are none.
                Check(ties.Count == 1 && ties[0].Item2.Color == "blue"
                    && ties[0].Item2.Style == "lei"
                    && ties[0].Item2.Name == RibbonTestName,
                    $"the world came back with the lei of the first run ({ties.Count})");
                if (ties.Count == 0) yield break;
                plantId = ties[0].Item1;
                // PlantCell may return null; the empty-string fallback makes TryGetValue miss, so
                // cell becomes null instead of the lookup throwing.
                cell = bootstrap.Site.CellsByIndex
                    .TryGetValue(bootstrap.View.PlantCell(plantId) ?? "", out var visited)
                    ? visited : null;
                Check(cell != null, $"its tree still stands ({plantId})");
                if (cell == null) yield break;
            }
            else
            {
                var visited = RibbonTestTree();
                cell = visited.Item1; plantId = visited.Item2;
                Check(plantId != null, "the world has a tree that draws");
                if (plantId == null) yield break;
                controller.Submit(Ribbons.Action(cell.index, plantId,
                    new Ribbons.Ribbon("blue", "lei", RibbonTestName)));
                // The tie need not show in the session world at once, so the test polls for up to
                // 10 seconds before reading it back.
                yield return WaitFor(() => Ribbons.Of(
                    controller.Session.World, plantId).HasValue, 10f);
                var kept = Ribbons.Of(controller.Session.World, plantId);
                Check(kept.HasValue && kept.Value.Color == "blue"
                    && kept.Value.Style == "lei" && kept.Value.Name == RibbonTestName,
                    "the authority keeps a ribbon an older app ties");
            }
            Debug.Log("SelfTest: ribbon tabled test, " + layout + " layout, tree "
                + plantId + " in " + cell.index + ".");
            yield return FrameRibbonTree(plantId);

            //  A one-hex selection picks the tree's line, which offers no
            // ribbon and shows no mark.
            controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace, true);
            yield return Frames(10);
            yield return PickTreeLine(plantId);
            yield return Frames(10);
            // Both the controller's ribbon lookup and its ribbon target must be empty, even though
            // the world holds the ribbon.
            Check(!controller.RibbonOf(plantId).HasValue
                && controller.RibbonTarget == null,
                "the picked tree has no ribbon to offer");
            Check(!hud.RibbonStripShown && hud.RibbonTieButton == null
                && HoldFigureSlots() == 0, "the picked tree shows no ribbon strip");
            var tabled = ViewModelNow().SelectThenAct;
            // The row is matched on the controller's RibbonRow index; if none matches, row is null
            // and the check fails without throwing, since the message reads row?.Text.
            var row = tabled?.PlantRows.FirstOrDefault(
                r => r.Key == plantId);
            Check(row != null && row.RibbonColor == null
                && !row.Text.Contains(RibbonTestName)
                && row.Name?.Contains(RibbonTestName) != true,
                "the tree's line has no mark and no name (" + row?.Text + ")");
            yield return RibbonShot("1-picked");

            if (playTouch)
            {
                //  Touch: holding the tree's line opens its menu without a
                // ribbon line.
                int slot = TouchRowSlot(plantId);
                // A negative slot means the tree has no touch row, so the hold is skipped and the
                // next check then fails on the menu that never opened.
                if (slot >= 0)
                {
                    yield return HoldInterface(
                        FrameCell($"frame-row-{slot}"), "the tree's line",
                        () => hud.HoldMenuShown);
                }
                Check(hud.HoldMenuShown && HoldFigureSlots() == 0,
                    "the tree's hold menu opens with no ribbon line");
                yield return RibbonShot("2-menu");
                hud.CloseHoldMenuForTest();
            }
            else
            {
                //  Desk: a right-click on the tree's line opens no menu.
                int rowIndex = hud.PlantRowsShown
                    .Select((r, i) => (r.Text, i)).FirstOrDefault(
                        t => row != null && t.Text == row.Text).i;
                hud.RightClickPlantRowForTest(rowIndex);
                yield return Frames(3);
                Check(!hud.FieldMenuOpen && HoldFigureSlots() == 0,
                    "a right click on the tree's line opens no menu: it held only the ribbon");
                // Closing any menu that did open keeps it out of the captured frame and the
                // species-list step.
                if (hud.FieldMenuOpen) hud.CloseFilterMenu();
                yield return RibbonShot("2-menu");
            }
            yield return Frames(5);

            //  A selection of the hex and its visited neighbours shows a
            // species list in which no line names or marks the tree.
            var hexes = cell.neighbors?.Where(h => bootstrap.Site.CellsByIndex.ContainsKey(h))
                .Append(cell.index).ToList() ?? new List<string> { cell.index };
            controller.ApplySelection(hexes, SiteController.SelectOp.Replace, true);
            yield return Frames(10);
            var mixed = ViewModelNow().SelectThenAct?.PlantRows;
            Check(controller.PlantRowsAreSpecies && mixed != null && mixed.Count > 0,
                $"the selection of {hexes.Count} hexes shows a species list ({controller.Selection.Count} selected, {mixed?.Count ?? 0} lines)");
            Check(mixed != null && mixed.All(r => !r.RibbonRow && r.RibbonColor == null
                && !r.Text.Contains(RibbonTestName)),
                $"over {hexes.Count} hexes no line names or marks the tree");
            yield return RibbonShot("3-species-list");

            // The hidden ribbon must remain in the world so the check run can find it after a
            // restart.
            Check(Ribbons.Of(controller.Session.World, plantId).HasValue,
                "the world still holds the record");

            // The ribbon lines and strips that show anywhere in the interface.
            int HoldFigureSlots() => hud.InterfaceRoot.Query<UnityEngine.UIElements.VisualElement>().ToList().Count(e => e.name != null && e.name.StartsWith("ribbon") && Displayed(e));
            // A shot of the window at a step, when captures are asked for.
            IEnumerator RibbonShot(string step)
            {
                if (CaptureDirectory != null) yield return SaveWindow($"ribbon-off-{layout}-{step}");
            }
        }
    }
}
