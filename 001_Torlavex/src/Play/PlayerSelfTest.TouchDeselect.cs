/*
 * Runs one deselect step of the self-test. On the old frame it taps the × cell. On the new frame
 * it waits out the double-tap window, taps open ground and checks that the selection and selected
 * animal are cleared. With no tap point it logs the likely cause and deselects through the
 * controller.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.World;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator TouchDeselect(string what)
        {
            // On the old frame the × is the deselect.
            if (!Hud.Frame5)
            {
                VisualElement cross = FrameCell("frame-deselect");
                if (cross != null)
                {
                    yield return TapInterface(cross, what, true, false, null, null);
                }
                else
                {
                    Debug.Log($"SelfTest {what}: the old frame shows no × (frame-deselect)");
                }
                yield break;
            }

            // On the new frame a single tap on open ground deselects.
            var controller = bootstrap.Controller;
            // The tap point is looked up before the wait so the wait is skipped when there is
            // nothing to tap.
            if (HasSelection(controller) && DeselectTapPoint().HasValue)
            {
                // Let any earlier tap's double-tap window lapse so this one reads as a single tap.
                yield return new WaitForSecondsRealtime(bootstrap.CameraController.Touches.DoubleTapSeconds + 0.1f);
                // Selection and tap point are read again because either can change during the
                // wait.
                if (HasSelection(controller) && DeselectTapPoint() is Vector2 point)
                {
                    // The diagnostics are taken before the tap, since the tap changes the state
                    // they describe.
                    string beforeTap = WorldTapDiagnostics(point);
                    int before = controller.Selection.Count;
                    yield return QuickTap(point);
                    // These frames let the tap be handled before the check reads the selection.
                    yield return Frames(6);
                    Check(controller.Selection.Count == 0 && controller.SelectedAnimal == null,
                        $"{what}: a tap deselects the selected hexes on the new frame ({before} selected, {controller.Selection.Count} left, animal {controller.SelectedAnimal ?? "none"}; before the tap: {beforeTap})");
                    bootstrap.Interface.ForceRefresh();
                    yield return Frames(3);
                    yield break;
                }
            }

            bool stillSelected = HasSelection(controller);
            // This check fails only while hexes stay selected, so an empty selection with no tap
            // point passes.
            Check(!stillSelected, $"{what}: open ground to tap shows in or beside the selected hexes, clear of the interface ({controller.Selection.Count} selected)");
            string reason;
            // The first matching cause gives the reason, and the miss diagnostics are added only
            // when none of these apply.
            if (controller.SelectedAnimal != null)
            {
                reason = " (an animal is selected)";
            }
            else if (controller.MoveHeld)
            {
                reason = " (a tree moves)";
            }
            else if (controller.BrushSelect || controller.ActiveBrush.HasValue)
            {
                reason = " (Brush or a tool is on)";
            }
            else
            {
                reason = stillSelected ? $" ({DeselectMissDiagnostics()})" : "";
            }
            Debug.Log($"SelfTest {what}: no open ground to tap shows{reason}; the run deselects");
            // Clearing the selection here means later steps begin with nothing selected.
            controller.Deselect();
            bootstrap.Interface.ForceRefresh();
            yield return Frames(3);

            static bool HasSelection(SiteController c) => c.Selection.Count > 0 || c.SelectedAnimal != null;
            // The selected hexes, then their neighbours.
            IEnumerable<SiteData.Cell> NearSelection() => controller.Selection
                .SelectMany(id => bootstrap.Site.CellsByIndex.TryGetValue(id, out var cell) ? (cell.neighbors ?? new List<string>()).Prepend(id) : Enumerable.Empty<string>())
                .Distinct().Select(id => bootstrap.Site.CellsByIndex.TryGetValue(id, out var cell) ? cell : null).Where(cell => cell != null);
            // Open ground, clear of plants and of the interface, in or beside the selected hexes.
            Vector2? DeselectTapPoint() => NearSelection().Select(OpenGroundIn).FirstOrDefault(p => p.HasValue);
            string DeselectMissDiagnostics() => string.Join("; ", controller.Selection.Take(6)
                .Where(bootstrap.Site.CellsByIndex.ContainsKey)
                .Select(id => $"{id} at {ScreenOf(bootstrap.Site.CellsByIndex[id])}, {GroundPointsIn(bootstrap.Site.CellsByIndex[id]).Count()} ground points on screen"));
        }
    }
}
