/*
 * Drives the real game interface with simulated clicks, key holds and button presses, then checks
 * the state that results. DialogAtSizes redraws an open problem dialog under a series of simulated
 * or forced layouts and restores the saved layout at the end. DialogButtonsWork and
 * DialogNamesServer test a dialog for a server that does not answer: its text, then each of its
 * buttons in a fixed order that ends by closing it. DiscoverableControls does the same for the
 * world's selection, brush and fence controls. All of them read bootstrap's Interface, Director or
 * Controller, and they wait a few frames after each change so the interface can lay out before it
 * is read.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        IEnumerator DialogAtSizes(VisualElement box)
        {
            var hud = bootstrap.Interface;
            // The layout in force before the loop is saved here and put back after it, so the size
            // sweep leaves later steps on the layout they started with.
            var silent = Torlavex.UI.InterfaceLayout.Simulated;
            var forced = Torlavex.UI.InterfaceLayout.Forced;
            var state = "dialog-" + SurfaceName(box);
            // Each entry is a label, an optional profile name and a width and height; a profile
            // name takes precedence and the numbers are then unused.
            var sizes = DialogSizes();
            // The dialog drawn at the size, then checked against it.
            IEnumerator DialogFitsAt(VisualElement dialog, Torlavex.UI.Hud shown, string at, string label)
            {
                shown.ForceRefresh();
                yield return Frames(3);
                CheckDialogFits(dialog, at, label);
            }
            // On a touch platform that is not forced to the tablet layout, a whole-window dialog
            // is also drawn at the phone sizes, once with a taller chip row and once without.
            if (playTouch && Torlavex.LaunchArguments.Value("-touchLayout") != "tablet"
                && box.ClassListContains("dialog-whole"))
                sizes = sizes.Concat(WholeDialogPhones.SelectMany(p => new[]
                {
                    (p + ChipRowTaller, p, 0, 0),
                    (p, p, 0, 0),
                })).ToArray();
            foreach (var (size, profileName, width, height) in sizes)
            {
                // This is set on every entry, never only on tagged ones, so a taller chip row from
                // one entry cannot carry over into the next.
                hud.WinChipTallerForTest = size.EndsWith(ChipRowTaller) ? ChipRow : 0f;
                if (profileName != null)
                {
                    var profile = Torlavex.UI.InterfaceLayout.Find(profileName).Value;
                    // A named profile supplies the width, height and scale, and also fixes the
                    // layout, so the dialog is measured at that device's own scale.
                    Torlavex.UI.InterfaceLayout.Simulate(profile);
                    Torlavex.UI.InterfaceLayout.Force(profile.Layout);
                    // Six frames let the new layout settle before AtSize resizes and DialogFitsAt
                    // measures.
                    yield return Frames(6);
                    yield return AtSize(
                        Mathf.RoundToInt(profile.Width), Mathf.RoundToInt(profile.Height),
                        profile.Scale, () => DialogFitsAt(box, hud, state, size));
                }
                else
                {
                    // A bare size clears any simulated profile; its layout is picked from the
                    // width and height, and it is drawn at scale 1.
                    Torlavex.UI.InterfaceLayout.Simulate(null);
                    Torlavex.UI.InterfaceLayout.Force(
                        Torlavex.UI.InterfaceLayout.ChooseFor(width, height,
                            float.PositiveInfinity, false));
                    yield return Frames(6);
                    yield return AtSize(width, height, 1f, () => DialogFitsAt(box, hud, state, size));
                }
            }
            // The restore runs in this order: chip row off, then the saved simulation and forced
            // layout, then a forced refresh and six frames so the next step sees the restored
            // layout.
            hud.WinChipTallerForTest = 0f;
            Torlavex.UI.InterfaceLayout.Simulate(silent);
            Torlavex.UI.InterfaceLayout.Force(forced);
            hud.ForceRefresh();
            yield return Frames(6);
        }

        IEnumerator DialogButtonsWork(string server)
        {
            // Bootstrap's Interface is read again at each call, and every use goes through ?. so a
            // missing interface fails a check instead of throwing.
            Hud CurrentHud() => bootstrap.Interface;

            var director = bootstrap.Director;
            // The dialog's own controls: the copy, a place to open the log where the
            // platform has one, Retry and Back to globe.
            var names = DialogButtons().Select(b => b.text).ToList();
            // True when the dialog matches the platform: no Open log folder on a phone or tablet,
            // and one everywhere else.
            var expected = LoadingScreen.PhoneOrTablet
                ? !names.Contains("Open log folder") : names.Contains("Open log folder");
            Check(names.Contains("Copy details") && expected && names.Contains("Retry")
                  && names.Contains("Back to globe"),
                "the dialog has Copy details, "
                + (LoadingScreen.PhoneOrTablet ? "no Open log folder" : "Open log folder")
                + ", Retry and Back to globe (" + string.Join(", ", names) + ")");

            yield return ClickDialogButton("Copy details");
            Check(CurrentHud()?.ProblemCopied ?? false,
                "Copy details copies the details");

            // Open log folder, only where the dialog offered one. In batch mode it runs dry,
            // so no file manager is started, and the dialog stays open.
            if (!LoadingScreen.PhoneOrTablet)
            {
                // In batch mode the click only records the folder and address, and no file manager
                // is started.
                LogFolder.DryRunForTest = Application.isBatchMode;
                // Opened is a counter; the click counts as answered only once the counter rises
                // above this snapshot, and the wait gives it up to 15 seconds.
                var opened = LogFolder.Opened;
                yield return ClickDialogButton("Open log folder");
                yield return WaitFor(() => LogFolder.Opened > opened, 15f);
                Debug.Log("SelfTest: Open log folder: " + LogFolder.LastFolder + ", address "
                          + LogFolder.LastAddress + " (" + (LogFolder.LastError ?? "no error")
                          + (LogFolder.DryRunForTest ? ", dry run in batch mode" : "") + ").");
                Check(LogFolder.Opened > opened && LogFolder.LastError == null,
                    "Open log folder shows the log's folder (" + (LogFolder.LastFolder ?? "none") + ": "
                    + (LogFolder.LastError ?? (LogFolder.Opened > opened ? "no error" : "no answer in 15 s"))
                    + ")");
                // The opened folder must equal the folder of the log path the dialog names, not
                // merely some folder.
                Check(LogFolder.LastFolder == LogFolder.Of(Hud.LogPath),
                    "Open log folder shows the folder of the log the dialog names (" + Hud.LogPath + ")");
                Check(CurrentHud()?.ProblemTitle != null,
                    "the dialog stays open after Open log folder");
                // A path with a space must stay one address. Only where it would really launch.
                if (!Application.isBatchMode)
                {
                    // Called directly with a made-up path under the log folder. It returns an
                    // error text, or null on success, and it leaves the address it built in
                    // LastAddress.
                    var spaced = LogFolder.Open(
                        Path.Combine(LogFolder.Of(Hud.LogPath), "Log Folder With Space", "Player.log"),
                        Application.platform);
                    Debug.Log("SelfTest: Open log folder with a space: " + LogFolder.LastAddress
                              + " (" + (spaced ?? "no error") + ").");
                    // The space must come out as %20, and the address must end at the folder, not
                    // at the Player.log file name.
                    Check(spaced == null && LogFolder.LastAddress != null
                          && LogFolder.LastAddress.EndsWith("/Log%20Folder%20With%20Space"),
                        "Open log folder takes a path with a space (" + LogFolder.LastAddress + ": "
                        + (spaced ?? "no error") + ")");
                }
                // Cleared so that later opens in the run launch for real.
                LogFolder.DryRunForTest = false;
            }

            // Retry: one more try at the same request, which draws a new dialog.
            var shown = CurrentHud()?.ProblemsShown ?? 0;
            // A retry against a server that is still down should raise ProblemsShown past the
            // snapshot taken above; up to 90 seconds are allowed for the new try to fail.
            yield return ClickDialogButton("Retry");
            yield return WaitFor(() => (CurrentHud()?.ProblemsShown ?? 0) > shown, 90f);
            Check((CurrentHud()?.ProblemsShown ?? 0) > shown
                  && director.ProblemKind == Net.SiteProblem.NotRunning,
                "Retry enters again, and a new dialog says the server is not running ("
                + director.ProblemKind + ", " + (CurrentHud()?.ProblemTitle ?? "none") + ")");

            Check(DevButtonOn(), "after Retry, the Dev button is still on");

            // Back to globe closes the dialog on the planetary view.
            yield return ClickDialogButton("Back to globe");
            // Back to globe comes last because it closes the dialog that the earlier steps need
            // open.
            Check(CurrentHud()?.ProblemTitle == null && director.Current == GameDirector.Mode.Globe,
                "Back to globe closes the dialog on the planetary view (dialog \""
                + CurrentHud()?.ProblemTitle + "\", view " + director.Current + ")");
        }

        IEnumerator DialogNamesServer(string when, string project, string server)
        {
            var director = bootstrap.Director;
            // With no interface the body is empty, so the Contains checks below fail rather than
            // throw.
            var body = bootstrap.Interface?.ProblemDetails ?? "";
            Debug.Log("SelfTest: the dialog " + when + " says: " + body.Replace('\n', '|'));
            // Which project could not open, why, and at what address.
            Check(bootstrap.Interface?.ProblemTitle?.StartsWith("Cannot open " + project) == true,
                when + ": the dialog names the project (" + bootstrap.Interface?.ProblemTitle + ")");
            Check(director.ProblemKind == Net.SiteProblem.NotRunning,
                $"{when}: the problem is a server that does not answer ({director.ProblemKind})");
            Check(body.Contains("The world server isn't running"),
                when + ": the dialog says that the world server is not running");
            Check(!body.Contains("did not confirm your last changes"),
                when + ": the dialog does not blame unconfirmed changes");
            Check(body.Contains(server),
                when + ": the details have the server's address (" + server + ")");
            // Yields nothing; the yield break keeps the method a coroutine so that callers can
            // yield return it like the other steps.
            yield break;
        }

        // The selection's controls in the world, by the routes a person has: Shift-clicks and a
        // Shift-double-click on hexes; the action box's Deselect, Add hexes and Fence buttons;
        // and a hex's plants as rows in the action box.
        IEnumerator DiscoverableControls()
        {
            // One controller and one interface root serve every step below, and each section
            // leaves the selection empty for the next one.
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var root = hud.GetComponent<UIDocument>().rootVisualElement;
            yield return Frames(3);
            var area = OpenArea();
            Check(area != null, "found an open area for the button steps");
            // Without an open area none of the later steps has a hex to use, so the method ends
            // after the failed check.
            if (area == null) yield break;
            // Any button whose name starts with "camera-" counts as a leftover; the check passes
            // only on an empty list.
            var buttonsLeft = root.Query<Button>(null)
                .Where(b => b.name != null && b.name.StartsWith("camera-", StringComparison.Ordinal))
                .ToList();
            Check(buttonsLeft.Count == 0, "the compass has no camera buttons ("
                                          + string.Join(", ", buttonsLeft.Select(b => b.name)) + ")");
            Frame(area, 70f);
            yield return Frames(5);

            controller.ClearSelection();
            // The neighbour is the first cell Brush gives around area that is not area itself and
            // is plantable. If there is none, only one hex gets clicked and the
            // count-of-two check fails.
            var neighbour = HexSelection.Brush(area, 1, bootstrap.Site)
                .FirstOrDefault(c => c.index != area.index && c.plantable);
            yield return Single(ScreenOf(area));
            if (neighbour != null)
            {
                yield return WithKey(Key.LeftShift, Single(ScreenOf(neighbour)));
            }
            Check(controller.Selection.Count == 2,
                $"Shift + click selects one more hex ({controller.Selection.Count})");
            // The selection panel has no New, Add, Remove, Select similar or All rows in the world.
            Check(root.Q<Button>("select-mode") == null && root.Q<Button>("select-similar") == null
                  && root.Q<Button>("select-all") == null,
                  "the selection panel has no New, Add, Remove, Select similar or All on screen");
            yield return Snapshot("discover-03-selection-panel");
            var before = controller.Selection.Count;
            yield return WithKey(Key.LeftShift, DoubleClick(ScreenOf(area)));
            // When no neighbour was found, area's own index is tested instead, so the check does
            // not depend on it.
            Check(controller.Selection.Count > before && controller.Selection.Contains(neighbour?.index ?? area.index),
                $"a Shift-double-click on a selected hex selects the similar hexes too ({before} → {controller.Selection.Count})");

            // The action box: Deselect with its word and its key.
            var deselect = root.Q<Button>("verb-deselect");
            Check(deselect != null && deselect.Q<Label>(null, "verb-key")?.text == "Esc",
                  "Deselect shows Esc");
            yield return Press(deselect, "Deselect");
            Check(controller.Selection.Count == 0,
                  "Deselect empties the selection without Esc");
            yield return Press(hud.VerbButton(Verb.Brush), "Add hexes");
            Check(controller.BrushSelect, "the Add hexes button turns Add hexes on");
            // The size is saved so the second press can be shown to turn the brush off without
            // resetting it.
            var size = controller.BrushSize;
            yield return Press(hud.VerbButton(Verb.Brush), "Add hexes");
            Check(!controller.BrushSelect && controller.BrushSize == size,
                  "the Add hexes button again turns it off, as B does, and keeps the size (" + size + " → "
                  + controller.BrushSize + ")");
            // The third press leaves the brush on, so that the Deselect below can be shown to end
            // it.
            yield return Press(hud.VerbButton(Verb.Brush), "Add hexes");
            Check(controller.BrushSelect, "a third click turns it on again");
            Check(root.Q<Button>("mode-size") == null && root.Q<Button>("brush-toggle") == null
                  && root.Q<Button>("mode-cancel") == null, "the action box has no brush row, sizes or Stop");
            yield return Snapshot("discover-04-brush-buttons");
            yield return Press(root.Q<Button>("verb-deselect"), "Deselect");
            Check(!controller.BrushSelect, "Deselect ends Add hexes without Esc");

            // The fence line, its Done and Undo, and a right-click-free way to leave the line.
            SiteController.FenceAroundOpenForTest = false;
            // The selection is replaced with exactly one hex, which is what the Fence check below
            // expects.
            controller.ApplySelection(new[] { area.index }, SiteController.SelectOp.Replace, true);
            yield return Frames(2);
            yield return Press(hud.VerbButton(Verb.Fence), "Fence");
            Check(controller.PathActive, "the Fence button with one hex selected starts fencing (\""
                                         + controller.LastProblem + "\")");
            Check(root.Q<Button>("mode-done") != null && root.Q<Button>("mode-undo") != null
                  && root.Q<Button>("mode-build") == null, "the fence line shows Done and Undo, and no Build button");
            yield return Snapshot("discover-05-fence-line-buttons");
            yield return Press(root.Q<Button>("mode-done"), "Done");
            Check(!controller.PathActive, "Done ends the fence line without a right click");
            SiteController.FenceAroundOpenForTest = null;

            // A hex's plants, as rows in the action box, then let go by Deselect.
            var treeArea = bootstrap.Site.cells.FirstOrDefault(c => SiteRules.Residents(Net.WorldCells.Hex(World, c.index)).Count > 0);
            if (treeArea != null)
            {
                Frame(treeArea, OfflineStartSeconds);
                yield return Frames(5);
                yield return Single(ScreenOf(treeArea));
                yield return Frames(3);
                Check(controller.Selection.Count == 1 && hud.PlantRowsShown.Any()
                      && root.Q<Button>("verb-deselect") != null,
                      $"a clicked hex's plants show as rows in the action box ({hud.PlantRowsShown.Count()} rows)");
                yield return Snapshot("discover-07-plant-rows");
                yield return Press(root.Q<Button>("verb-deselect"), "Deselect");
                Check(controller.Focus == null && controller.Selection.Count == 0, "Deselect empties the selection");
            }
            // Leaves no selection behind for whatever step runs next.
            controller.ClearSelection();
        }
    }
}
