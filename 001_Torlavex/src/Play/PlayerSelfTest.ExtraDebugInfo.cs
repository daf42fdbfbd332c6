/*
 * Automated in-game checks that drive the real interface through the site controller and the hud,
 * with all results gathered through Check. ExtraDebugInfoTest turns the debug preference off and
 * selects one open hex. It then flips Show Extra Debug Info in Dev > Interface and measures the
 * (i) button and the strip against the toolbar, action box and seed bank. It also exercises hiding
 * behind the Seed Bank, Copy, the multi-hex summary and keyboard copy, closing, and a 1100×700
 * layout through NarrowStrip. WildRowSlotsTest finds a hex whose wild plant fills two or more
 * ground-cover slots and reads its plant row. Every step refreshes the hud and yields frames
 * before reading text or bounds, and the clipboard and the static DebugInfo.Preference are shared
 * state that the test sets and later restores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Steps depend on earlier ones: bounds captured before the strip opens are compared after
        /// it opens and closes, and the Copy and key checks need the strip still open.
        /// </summary>
        private IEnumerator ExtraDebugInfoTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            // A failed Check does not stop the coroutine on its own, which is why a missing area
            // is followed by an explicit yield break.
            Check(controller.DeveloperToolsEnabled, "the authority allows developer tools (the Dev menu shows)");

            var area = OpenArea();
            Check(area != null, "found an open area for the interface test");
            if (area == null) yield break;

            // Show Extra Debug Info. Its tooltip names the diagnostic readout.
            DebugInfo.Preference = false;
            // Selecting just this hex makes the strip describe a single hex, so its text starts
            // with "Hex <id> · ".
            controller.ApplySelection(new[] { area.index }, SiteController.SelectOp.Replace);
            Frame(area, 40f);
            hud.ForceRefresh();
            yield return Frames(5);

            // By default it says nothing about the selection - the hex's
            // details are found under (i).
            var statusPanel = hud.InterfaceRoot?.Q(null, "status-panel");
            var leftOver = statusPanel?.Query<Label>()
                .Where(l => Displayed(l) && (l.text == "SELECTED CELL" || l.text == "SELECTION"))
                .ToList();
            // The statusPanel != null test comes first, so leftOver.Count is never read when the
            // panel, and so leftOver, is null.
            Check(statusPanel != null && leftOver.Count == 0
                    && statusPanel.Q(null, "select-panel") == null && statusPanel.Q(null, "cell-card") == null,
                "the Land Stewardship panel has no Selected Cell or Selection section (" + string.Join(", ", leftOver?.Select(l => l.text) ?? Enumerable.Empty<string>()) + ")");
            var titled = statusPanel != null
                         && statusPanel.Query<Label>().ToList().Any(l => l.text == "Land Stewardship" && Displayed(l));
            // It shows the player while you have one and their title otherwise.
            var player = hud.LandPlayerForTest;
            var playerShown = player != null && Displayed(player);
            // titled != playerShown works as an exclusive or: exactly one of the title and the
            // player must be displayed, never both or neither.
            Check(titled != playerShown && statusPanel?.Q("land-totals") is VisualElement totals && Displayed(totals),
                $"it shows the player or its title, and its totals (title {titled}, player {playerShown})");
            Check(!Displayed(hud.DebugInfoButton) && !hud.DebugStripShown, "with Show Extra Debug Info off, the action box has no (i) and no strip shows");
            // The action box has no scrolling debug line; its rows stay for
            // the plants.
            Check(hud.InterfaceRoot?.Q("action-debug-line") == null,
                "the action box has no scrolling debug line (its rows stay for the plants)");

            // Like every switch under Dev > Interface: a click turns it on and
            // remembers, and the change takes straight away.
            hud.DevPanelOpen = true;
            hud.ForceRefresh();
            yield return Frames(5);
            // The Dev panel has to be open and refreshed before this button exists to be found.
            var interfaceSwitch = Find(e => e is Button && e.ClassListContains("interface-toggle"));
            yield return ClickInterface(interfaceSwitch);
            yield return Frames(5);
            var panel = hud.PullOutForTest("interface").panel;
            var toggle = panel?.Q<Toggle>("show-extra-debug-info");
            // The label text may sit on the toggle itself or on a sibling Label under the same
            // parent, so both places are accepted.
            var hasDebug = toggle != null && (toggle.label == "Show Extra Debug Info"
                                              || toggle.parent.Query<Label>().ToList().Any(l => l.text == "Show Extra Debug Info"));
            Check(hasDebug, "Dev > Interface has the switch Show Extra Debug Info");
            Check(toggle != null && !toggle.value, $"it is off, as saved ({toggle?.value})");
            Check(!string.IsNullOrEmpty(toggle?.parent?.tooltip) && toggle.parent.tooltip.Contains("(i) strip"),
                "its hover names what it shows (" + toggle?.parent?.tooltip + ")");
            // With no toggle the test ends early, but it closes the Dev panel first so the next
            // test does not start with it open.
            if (toggle == null) { hud.DevPanelOpen = false; yield break; }
            // The page size is taken before the switch flips, so a later check can show that the
            // strip does not take plant rows away.
            var rowsBefore = hud.PlantListPage.PerPage;
            yield return ClickInterface(toggle);
            // Both panels are closed so nothing covers the action box when its bounds are
            // measured.
            hud.InterfacePanelOpen = false;
            hud.DevPanelOpen = false;
            hud.ForceRefresh();
            yield return Frames(5);
            Check(DebugInfo.Preference && DebugInfo.Shown, "a click turns it on, and the setting is saved");
            // A row mentioning " seeds" passes only with a "/" (a capacity such as "3/10 seeds")
            // or when it ends in "no seeds yet", so a bare "3 seeds" fails. Rows without " seeds"
            // always pass.
            Check(hud.PlantRowsShown.All(r => !r.Text.Contains(" seeds") || r.Text.Contains("/") || r.Text.EndsWith("no seeds yet")),
                "the plant rows show the seed capacity");

            // On: a plain (i) button in the action box's title row, left of the
            // page arrows, its details a toolbar-sized strip under the action
            // buttons - spanning the action box to the seed bank - which takes
            // neither the toolbar's nor the action box's size.
            var button = hud.DebugInfoButton;
            var arrows = hud.InterfaceRoot?.Q(null, "plant-pager");
            // The button must share the pager's parent, and its right edge may lie at most 1 unit
            // past the arrows' left edge.
            Check(Displayed(button) && button.parent == arrows?.parent
                  && button.worldBound.xMax <= arrows.worldBound.xMin + 1f,
                $"the switch adds an (i) in the action box's title row, left of the page arrows ({button?.worldBound}, arrows {arrows?.worldBound})");
            Check(!hud.DebugStripShown, "the strip stays closed until the (i) is clicked");
            var toolbar = hud.InterfaceRoot?.Q(null, "toolbar");
            var box = hud.InterfaceRoot?.Q(null, "action-options");
            var bank = hud.InterfaceRoot?.Q(null, "seed-bank-button");
            // These bounds are taken while the strip is closed, and later compared with == and no
            // tolerance.
            var toolbarBefore = toolbar.worldBound;
            var boxBefore = box.worldBound;
            yield return ClickInterface(button);
            hud.ForceRefresh();
            yield return Frames(6);
            var strip = hud.DebugStrip;
            Check(hud.DebugStripShown, "a click on the (i) opens the extra debug strip");
            var stripText = hud.DebugStripText;
            // The regex wants "· Soil " then one digit 0–4, then "/4", then whitespace or the end:
            // "· Soil 3/4" passes, while "Soil 5/4" or "Soil 3/45" fails.
            Check(stripText != null && stripText.StartsWith("Hex " + area.index + " · ")
                  && stripText.Contains("Weed pressure: ") && stripText.Contains("Seeds in soil: ")
                  && stripText.Contains("Ground cover ") && (stripText.Contains("Fertilized") || stripText.Contains("Not fertilized"))
                  && System.Text.RegularExpressions.Regex.IsMatch(stripText, @"· Soil [0-4]/4(\s|$)"),
                $"one hex: the strip shows the id, weed pressure, seeds in soil, fertilizer, ground cover and the soil level ({stripText})");
            var sb = strip.worldBound;
            // The strip's bottom must land between 12 units above and half a unit below the
            // toolbar's top: with the toolbar top at 600, yMax must fall in 588–600.5.
            Check(sb.yMax <= toolbar.worldBound.yMin + 0.5f && sb.yMax >= toolbar.worldBound.yMin - 12f,
                $"the strip sits just above the toolbar (strip {sb.yMin:0}–{sb.yMax:0}, toolbar top {toolbar.worldBound.yMin:0})");
            Check(Mathf.Abs(sb.xMin - box.worldBound.xMin) <= 1f && Mathf.Abs(sb.xMax - bank.worldBound.xMax) <= 1f,
                $"it spans from the action box's left edge to the seed bank's right edge ({sb.xMin:0}–{sb.xMax:0}; box {box.worldBound.xMin:0}, seed bank {bank.worldBound.xMax:0})");
            Check(toolbar.worldBound == toolbarBefore && box.worldBound == boxBefore && hud.PlantListPage.PerPage == rowsBefore,
                $"the toolbar and the action box do not move or change size, and the plant list keeps its rows ({toolbar.worldBound} / {toolbarBefore}; rows {hud.PlantListPage.PerPage} / {rowsBefore})");
            var boxText = strip.Query<Label>().ToList().Where(l => Displayed(l) && !string.IsNullOrEmpty(l.text)).ToList();
            Check(boxText.All(l => l.worldBound.xMax <= sb.xMax + 1f), "the strip's text stays inside it");
            Check(!string.IsNullOrEmpty(strip.tooltip), "the strip has a hover");

            var details = hud.DebugStripDetailsLabel;
            var idLabel = hud.DebugStripIdLabel;
            // If no verb-label is found, 13 is used as the caption size to compare against.
            var verbSize = hud.InterfaceRoot?.Q(null, "verb-label")?.resolvedStyle.fontSize ?? 13f;  // the toolbar's caption size
            Check(Mathf.Abs(details.resolvedStyle.fontSize - verbSize) < 0.01f
                  && Mathf.Abs(idLabel.resolvedStyle.fontSize - verbSize) < 0.01f && sb.height >= details.worldBound.height,
                $"the strip's text has the toolbar's size ({details.resolvedStyle.fontSize} and {idLabel.resolvedStyle.fontSize} pt; the action buttons' labels {verbSize} pt), and the strip fits it ({sb.height:0} pt high)");
            var copyB = hud.DebugCopyButton.worldBound;
            // The details must start within 20 units of the strip's left edge and Copy must end
            // within 16 of its right. The id label has to sit between the details' right edge and
            // Copy's left edge, each with 1 unit of slack.
            Check(details.worldBound.xMin - sb.xMin < 20f && sb.xMax - copyB.xMax < 16f
                  && idLabel.worldBound.xMax <= copyB.xMin + 1f && idLabel.worldBound.xMin >= details.worldBound.xMax - 1f,
                $"the details start at the left; the id and Copy end at the right (details {details.worldBound.xMin:0}, id {idLabel.worldBound.xMin:0}–{idLabel.worldBound.xMax:0}, Copy ends {copyB.xMax:0}, strip {sb.xMin:0}–{sb.xMax:0})");
            yield return Snapshot("interface-debug-strip-open");

            // It yields to the Seed Bank while that is open.
            hud.OpenSeedBankForTest();
            hud.ForceRefresh();
            yield return Frames(6);
            Check(hud.DialogOpen && !hud.DebugStripShown, "the strip hides while the Seed Bank is open");
            hud.CloseDialogsForTest();
            hud.ForceRefresh();
            yield return Frames(6);
            Check(!hud.DialogOpen && hud.DebugStripShown, "and shows again when the Seed Bank closes");

            // Copy puts the hex's id on the clipboard.
            var clipboardSaved = GUIUtility.systemCopyBuffer;
            // The last hex of a radius-2 brush around the area is a different hex, and the next
            // check confirms it is not the same reference.
            var elsewhere = HexSelection.Brush(area, 2, bootstrap.Site).Last();
            controller.SetHoverForTest(elsewhere);
            yield return Frames(3);
            Check(controller.HoveredCell == elsewhere && !ReferenceEquals(elsewhere, area),
                $"the pointer rests on another hex ({controller.HoveredCell?.index})");
            // Even while the pointer rests on another hex, Copy puts the
            // selected hex's id on the clipboard.
            GUIUtility.systemCopyBuffer = "(nothing yet)";
            yield return ClickInterface(hud.DebugCopyButton);
            hud.ForceRefresh();
            yield return Frames(3);
            Check(GUIUtility.systemCopyBuffer == area.index,
                $"a click on Copy puts the selected hex's id on the clipboard ({GUIUtility.systemCopyBuffer}; hovered {controller.HoveredCell?.index})");
            Check(hud.DebugCopyButton.text == "Copied", $"the button says Copied ({hud.DebugCopyButton.text})");
            // The button reads Copy again after a moment.
            controller.SetHoverForTest(null);
            // WaitForSecondsRealtime ignores Time.timeScale, so the wait still runs out if game
            // time is slowed or paused.
            yield return new WaitForSecondsRealtime(2f);  // the button returns to its label on the real clock
            hud.ForceRefresh();
            yield return Frames(3);
            Check(hud.DebugCopyButton.text == "Copy", $"and reads Copy again after a moment ({hud.DebugCopyButton.text})");

            // Several selected: it totals them - poor-soil hexes and the seed
            // plants in the whole selection - and copies one id per line.
            controller.ApplySelection(HexSelection.Brush(area, 1, bootstrap.Site).Select(c => c.index), SiteController.SelectOp.Replace);
            hud.ForceRefresh();
            yield return Frames(5);
            var selectedCount = controller.Selection.Count;
            stripText = hud.DebugStripText;
            Check(selectedCount > 1 && hud.DebugStripShown && stripText.StartsWith($"{selectedCount} hexes · ")
                  && stripText.Contains(" poor soil") && stripText.Contains(" plant"),
                $"{selectedCount} hexes: the strip stays open and reads \"{selectedCount} hexes\" with totals ({stripText})");
            // The expected clipboard is the ids sorted ordinally, one per line: ids "b" and "a"
            // become "a\nb". Ordinal order puts uppercase before lowercase.
            var expected = string.Join("\n", controller.Selection.OrderBy(id => id, StringComparer.Ordinal));
            GUIUtility.systemCopyBuffer = "(nothing yet)";
            yield return CopyKeys();
            Check(GUIUtility.systemCopyBuffer == expected,
                $"⌘⇧C copies the {selectedCount} selected ids, one per line ({GUIUtility.systemCopyBuffer.Replace("\n", ", ")})");
            // Pending actions are JSON objects, and the type field is cast to string; the shortcut
            // must neither queue seed.collect nor start a Collect job.
            Check(!controller.Session.Pending.Any(a => (string)a["type"] == "seed.collect") && controller.Jobs.RunningCount(JobVerb.Collect) == 0,
                "⌘⇧C does not run Collect (C)");
            yield return Snapshot("interface-debug-strip-several");

            // A second click closes it, and the toolbar does not move.
            yield return ClickInterface(hud.DebugInfoButton);
            hud.ForceRefresh();
            yield return Frames(4);
            Check(!hud.DebugStripShown && toolbar.worldBound == toolbarBefore,
                "a second click on the (i) closes the strip, and the toolbar stays where it was");

            // At the common small window, still spanning the action box to the
            // seed bank - within the window.
            yield return ClickInterface(hud.DebugInfoButton);
            yield return AtSize(1100, 700, 1f, () => NarrowStrip(hud));
            // The panel scale is set from the screen width over 1600: 1600 px gives 1.0, and 800
            // px gives 0.5.
            hud.Panel.scale = Screen.width / 1600f;
            yield return Frames(5);

            // And it goes when the switch goes.
            DebugInfo.Preference = false;
            controller.ApplySelection(new[] { area.index }, SiteController.SelectOp.Replace);
            hud.ForceRefresh();
            yield return Frames(5);
            Check(!Displayed(hud.DebugInfoButton) && !hud.DebugStripShown, "with the switch off, the (i) and the strip go");
            GUIUtility.systemCopyBuffer = "(nothing yet)";
            yield return CopyKeys();
            // If the shortcut copied anything, the sentinel would be overwritten.
            Check(GUIUtility.systemCopyBuffer == "(nothing yet)", "with the switch off, ⌘⇧C copies nothing");
            // A null saved clipboard is written back as an empty string.
            GUIUtility.systemCopyBuffer = clipboardSaved ?? "";
            controller.ClearSelection();
            yield return Frames(3);
        }
        /// <summary>
        /// Runs while the window is held at 1100×700. After eight frames it checks the strip
        /// against the action box and the seed bank with 1 unit of slack, and checks that its right
        /// edge stays inside the root's bounds.
        /// </summary>
        private IEnumerator NarrowStrip(Torlavex.UI.Hud hud)
        {
            hud.ForceRefresh();
            yield return Frames(8);
            var sb = hud.DebugStrip.worldBound;
            // A missing element gives a default Rect, which makes the span check fail rather than
            // throw.
            var box = hud.InterfaceRoot?.Q(null, "action-options").worldBound ?? default;
            var bank = hud.InterfaceRoot?.Q(null, "seed-bank-button").worldBound ?? default;
            var win = hud.InterfaceRoot.worldBound;
            Check(hud.DebugStripShown && Mathf.Abs(sb.xMin - box.xMin) <= 1f && Mathf.Abs(sb.xMax - bank.xMax) <= 1f
                  && sb.xMax <= win.xMax + 1f,
                $"at 1100×700 the strip still spans the action box to the seed bank, inside the window ({sb.xMin:0}–{sb.xMax:0}; box {box.xMin:0}, bank {bank.xMax:0}, window {win.xMax:0})");
            SaveSized("interface-debug-strip-1100x700");
        }

        // A wild plant holding several ground-cover slots says so in its
        // row: "Name ×N - blurb".
        private IEnumerator WildRowSlotsTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var site = bootstrap.Site;
            var stepTime = WorldAnchors.StepTime(World);
            SiteData.Cell hex = null;
            GroundCoverSlots.WildPlant grass = null;
            // Cells that have any residents are skipped. The first wild plant with two or more
            // slots ends the loop, so only one hex is ever tested.
            foreach (var cell in site.ProjectCells)
            {
                if (SiteRules.Residents(WorldCells.Hex(World, cell.index)).Count > 0) continue;
                // The step time from WorldAnchors and the "hawaii" argument are passed to
                // WildPlants as they are.
                grass = GroundCoverSlots.WildPlants(cell, WorldCells.Hex(World, cell.index), controller.Catalog, stepTime, "hawaii").FirstOrDefault(p => p.Slots >= 2);
                if (grass == null) continue;
                hex = cell;
                break;
            }
            Check(hex != null, "found a hex where one wild grass holds several ground-cover slots");
            if (hex == null) yield break;
            controller.ApplySelection(new[] { hex.index }, SiteController.SelectOp.Replace);
            hud.ForceRefresh();
            yield return Frames(5);
            var name = controller.Catalog.Name(grass.Species);
            // Rows are matched by a prefix on the catalog name, so exactly one row must start with
            // it.
            var rows = hud.PlantRowsShown.Where(r => r.Text.StartsWith(name)).Select(r => r.Text).ToList();
            // For a plant holding 3 slots, the row must begin "<name> ×3 - ".
            Check(rows.Count == 1 && rows[0].StartsWith($"{name} ×{grass.Slots} - "),
                $"its row says how many slots it holds: \"{name} ×{grass.Slots} - …\" ({string.Join(" | ", rows)}; hex {hex.index})");
            yield return Snapshot("interface-wild-row-slots");
            controller.ClearSelection();
            yield return Frames(3);
        }

        // ⌘⇧C through the real input system - the keyboard test's fixtures.
        private IEnumerator CopyKeys()
        {
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftCommand, Key.LeftShift));
            yield return Frames(2);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftCommand, Key.LeftShift, Key.C));
            yield return Frames(2);
            // A default KeyboardState has no keys down, so this event releases everything.
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            yield return Frames(3);
        }

    }
}
