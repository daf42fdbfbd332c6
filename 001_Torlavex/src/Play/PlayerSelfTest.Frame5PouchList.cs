/*
 * Drives the pouch menu through one long scripted sequence and checks the result after each
 * action. It picks a slot holding a carried species, then opens the list, retargets, clears,
 * reassigns, opens cards and closes them, taps the field and hexes, and checks the Graphics panel,
 * the list's fade and Hide UI. The steps share the chosen slot, a planted-count baseline, a field
 * point and a selected hex. Each step depends on the state the previous one left, so the order
 * matters: for example, the slot is emptied before the empty-slot tap and refilled before the hold
 * test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine, and each yield hands control back until that press, wait or frame
        /// count is done, so every Check reads the state after the interface has had time to
        /// update.
        /// </summary>
        private IEnumerator MenusPouchList5Steps()
        {
            var hud = bootstrap.Interface;
            VisualElement root = hud.InterfaceRoot;
            var controller = bootstrap.Controller;
            var view = ViewModelNow();

            // Takes the first slot whose species is also carried, because later steps need that
            // species' tile in the list to refill the slot. If no slot qualifies, the sequence
            // stops after the failed check.
            PouchSlotView filled = view.Pouch.FirstOrDefault(
                p => p.Species != null && view.Carried.Any(carried => carried.Species == p.Species));
            Check(filled != null, "the pouch holds a species the player carries");
            if (filled == null)
                yield break;

            // The expected target is the first empty slot, else the slot at index 0. With slots
            // [oak, empty, fern] it is the second slot's SlotId; with all three filled it is the
            // first slot's. Pouch[0] cannot be out of range here, because a non-null filled slot
            // proves the pouch is not empty.
            string expectedTarget = view.Pouch.FirstOrDefault(p => p.Species == null)?.SlotId ?? view.Pouch[0].SlotId;
            yield return MenusPress(AssignCell(), "Assign");
            yield return WaitFor(() => hud.PouchListShown, 3f);

            Check(hud.PouchListShown && hud.PouchListTarget == expectedTarget,
                "Assign opens the list, and the target is the first empty slot, else slot 1 (" + hud.PouchListTarget + ", expected " + expectedTarget + ")");
            Check(CloseTab() != null && !IsShown(AssignCell()) && !IsShown(FrameCell("frame-brush")),
                string.Format("while the list shows, the Close tab shows, and Assign and Add hexes hide (Close tab {0}, Assign {1}, Add hexes {2})",
                    CloseTab() != null, IsShown(AssignCell()), IsShown(FrameCell("frame-brush"))));

            // The planted count is taken as a baseline so the slot tap can be shown to plant
            // nothing. Deselecting first matters because, with the list closed and nothing
            // selected, a slot tap starts a tool instead.
            int planted = PlantedCount();
            controller.Deselect();
            // Element names use the zero-based Index, while the description shows the one-based
            // number the player sees.
            yield return MenusPress(FrameCell(string.Format("frame-slot-{0}", filled.Index)), string.Format("slot {0}", filled.Index + 1));
            // Forces a refresh and waits six frames so the target ring and the row marks reflect
            // the new target before they are read.
            hud.ForceRefresh();
            yield return Frames(6);

            Check(hud.PouchListTarget == filled.SlotId && hud.PouchListShown && PlantedCount() == planted && !controller.ActiveBrush.HasValue,
                string.Format("a tap on a slot makes it the target and plants nothing ({0}, tool {1})", hud.PouchListTarget, controller.ActiveBrush));
            Check(root.Q("frame-slot-" + filled.Index).parent.ClassListContains("fr5-slot-target"), "the target wears the ring");
            yield return MenusSnapshot("menus-pouch-list-" + MenusLayout);

            // The Close-tab layout check runs only when the tab exists; a missing tab was already
            // recorded by the earlier check.
            VisualElement closeTab = CloseTab();
            if (closeTab != null)
                CheckFrame5CloseTab(closeTab, root.Q("frame5-pouch-list"), FrameCell("frame-turn-left"), "the menus");
            Check(root.Q<Label>(className: "fr5-list-title") == null, "the pouch list has no title");

            // Pouch and Carried are read fresh from the view model because the slot tap may have
            // changed the target state.
            List<PouchSlotView> pouch = ViewModelNow().Pouch;
            var wrongMarks = new List<string>();
            foreach (CarriedView carried in ViewModelNow().Carried)
            {
                VisualElement tile = root.Q("pouch-tile-" + carried.Species);
                // Carried species with no rendered row are skipped, so only rows that exist are
                // checked.
                if (tile == null)
                    continue;
                int slotIndex = pouch.FirstOrDefault(p => p.Species == carried.Species)?.Index ?? -1;
                // The target's species expects "check", a species in another slot expects that
                // slot's one-based number, and an unslotted species expects an empty mark.
                // Example: fern at pouch index 2, not the target, expects "3".
                string expected = carried.Species == filled.Species
                    ? "check"
                    : slotIndex < 0 ? "" : (slotIndex + 1).ToString(CultureInfo.InvariantCulture);
                VisualElement mark = tile.Q(className: "fr5-row-mark");
                // A row with no mark element yields "no mark's place", which never equals an
                // expected value, so it is always counted as wrong.
                string shown = mark == null
                    ? "no mark's place"
                    : mark.ClassListContains("fr5-row-check") ? "check" : mark.Q<Label>(className: "fr5-row-slot-number")?.text ?? "";
                if (shown != expected)
                    wrongMarks.Add(carried.Species + ": " + shown + ", expected " + expected);
            }
            Check(wrongMarks.Count == 0,
                "the target's row shows the check, and a species in another slot that slot's number (" + string.Join("; ", wrongMarks.Take(4)) + ")");

            VisualElement clear = FrameCell("pouch-empty-slot");
            Check(IsDisplayed(clear) && clear.Q<Label>()?.text == "Clear",
                "Clear shows for a filled target (" + clear?.Q<Label>()?.text + ")");
            yield return MenusPress(FrameCell("pouch-empty-slot"), "Clear");
            // Waits on the view model, not the interface, for the slot to empty, with a timeout of
            // up to 10 seconds.
            yield return WaitFor(() => PouchSpeciesAt(filled.Index) == null, 10f);

            Check(PouchSpeciesAt(filled.Index) == null && hud.PouchListShown,
                "Clear empties the target, and the list stays (" + PouchSpeciesAt(filled.Index) + ")");
            // With the list closed, a tap on the now-empty slot should reopen the list rather than
            // start a tool.
            yield return MenusPress(CloseTab(), "the Close tab, with the slot empty");
            yield return WaitFor(() => !hud.PouchListShown, 3f);
            yield return MenusPress(FrameCell(string.Format("frame-slot-{0}", filled.Index)), "the empty slot");
            yield return WaitFor(() => hud.PouchListShown, 3f);

            Check(hud.PouchListShown && hud.PouchListTarget == filled.SlotId,
                "a tap on an empty slot opens the list, with that slot as the target (" + hud.PouchListTarget + ", expected " + filled.SlotId + ")");
            hud.ForceRefresh();
            yield return Frames(6);

            // Pressing the chosen species' own tile puts it back in its original slot, so the
            // pouch ends as it started.
            VisualElement filledTile = FrameCell("pouch-tile-" + filled.Species);
            Check(filledTile != null && !IsDisplayed(FrameCell("pouch-empty-slot")), "a row for each species carried, and no Clear for an empty target");
            yield return MenusPress(filledTile, "the tile of " + filled.Name);
            yield return WaitFor(() => PouchSpeciesAt(filled.Index) == filled.Species, 10f);

            Check(PouchSpeciesAt(filled.Index) == filled.Species && hud.PouchListShown, "a tap on a tile assigns it to the target, and the list stays");
            hud.ForceRefresh();
            yield return Frames(6);

            // The tile is looked up again after the refresh instead of reusing the earlier
            // reference.
            filledTile = FrameCell("pouch-tile-" + filled.Species);
            hud.HoldForTest(filledTile);
            yield return Frames(6);

            Check(hud.PlantInfoShownForTest == filled.Species, "a hold on a tile opens the species' card (" + hud.PlantInfoShownForTest + ")");
            // If no card is open, the null-conditional passes null to MenusPress rather than
            // throwing here.
            yield return MenusPress(hud.PlantInfoForTest?.Q<Button>(className: "dialog-x"), "the card's ×");
            yield return Frames(6);

            Check(hud.PouchListShown && hud.PlantInfoShownForTest == null, "the × closes the card, and the list stays under it");
            // The hold targets the slot while the list is still open, which must open the card and
            // plant nothing.
            hud.HoldForTest(FrameCell(string.Format("frame-slot-{0}", filled.Index)));
            yield return Frames(6);

            Check(hud.PlantInfoShownForTest == filled.Species && PlantedCount() == planted,
                "a hold on a slot while the list shows opens the species' card and plants nothing (" + hud.PlantInfoShownForTest + ")");
            yield return MenusPress(hud.PlantInfoForTest?.Q<Button>(className: "dialog-x"), "the card's ×, again");
            yield return Frames(6);
            yield return MenusPress(CloseTab(), "the Close tab");
            yield return WaitFor(() => !hud.PouchListShown, 3f);

            Check(!hud.PouchListShown && IsShown(AssignCell()) && CloseTab() == null,
                string.Format("the Close tab closes the list, and Assign shows again ({0}, Assign {1}, Close tab {2})",
                    hud.PouchListShown, IsShown(AssignCell()), CloseTab() != null));
            // Opens the list with nothing selected so the next field tap can show that it closes
            // the list without selecting.
            yield return MenusPress(AssignCell(), "Assign, with nothing selected");
            yield return Frames(6);

            Rect listBounds = root.Q("frame5-pouch-list").worldBound;
            Rect rootBounds = root.worldBound;
            // Converts panel coordinates to screen pixels, flipping y because screen y grows
            // upward. Example: with root 1000×500, screen 2000×1000, list xMax + SwayPopLimit =
            // 320, yMin 100 and height 200: x = 2000·320/1000 = 640 and y = 1000·(1 − 250/500) =
            // 500.
            Vector2 fieldPoint = new Vector2(
                Screen.width * (listBounds.xMax + SwayPopLimit) / rootBounds.width,
                Screen.height * (1f - (listBounds.yMin + listBounds.height * 0.75f) / rootBounds.height));
            // Confirms the point misses every interface element, so the tap reaches the field.
            Check(!hud.InterfaceAt(fieldPoint), string.Format("no interface stands at the field's point ({0})", fieldPoint));
            yield return Tap(NextInterfaceTouch(), fieldPoint);
            yield return WaitFor(() => !hud.PouchListShown, 3f);
            yield return Frames(6);

            Check(!hud.PouchListShown && controller.Selection.Count == 0,
                string.Format("a tap on the field closes the list and selects nothing ({0}, {1} selected)", hud.PouchListShown, controller.Selection.Count));
            // The waits use unscaled real time, so they are unaffected by Time.timeScale.
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Frame5SelectHex();

            // First() relies on Frame5SelectHex having left at least one hex selected; it throws
            // if the selection is empty.
            string selectedHex = controller.Selection.First();
            int selectedCount = controller.Selection.Count;
            yield return new WaitForSecondsRealtime(0.6f);

            // The touch layout is driven through TapInterface, and the mouse layout through
            // MenusPress.
            if (menusTouch)
            {
                yield return TapInterface(AssignCell(), "Assign, with a hex selected", true, false, default(Vector2?), null);
                yield return Frames(5);
            }
            else
            {
                yield return MenusPress(AssignCell(), "Assign, with a hex selected");
            }
            yield return WaitFor(() => hud.PouchListShown, 10f);
            // Taps the selected hex at its screen position, which must close the list without
            // changing the selection.
            yield return Tap(NextInterfaceTouch(), ScreenOf(bootstrap.Site.CellsByIndex[selectedHex]));
            yield return WaitFor(() => !hud.PouchListShown, 3f);
            yield return Frames(6);

            Check(!hud.PouchListShown && controller.Selection.Contains(selectedHex) && controller.Selection.Count == selectedCount,
                string.Format("a tap on the selected hex closes the list and leaves the hex selected ({0}, {1} selected)", hud.PouchListShown, controller.Selection.Count));
            // Clears the selection so the next slot press acts as a tool.
            controller.Deselect();
            yield return new WaitForSecondsRealtime(0.6f);
            yield return MenusPress(FrameCell(string.Format("frame-slot-{0}", filled.Index)), "the slot, as a tool");
            yield return Frames(6);

            Check(controller.ActiveBrush.HasValue, "with nothing selected, a slot starts planting as a tool");
            yield return MenusPress(AssignCell(), "Assign, with a tool on");
            yield return Frames(6);

            // A fresh baseline, because the earlier steps may have changed what is planted.
            planted = PlantedCount();
            yield return Tap(NextInterfaceTouch(), ScreenOf(bootstrap.Site.CellsByIndex[selectedHex]));
            yield return WaitFor(() => !hud.PouchListShown, 3f);
            // Waiting WeatherHoldSeconds gives any planting the tap might have started time to
            // show in PlantedCount or PlantingRuns.
            yield return new WaitForSecondsRealtime(WeatherHoldSeconds);

            Check(!hud.PouchListShown && PlantedCount() == planted && !PlantingRuns() && controller.ActiveBrush.HasValue,
                string.Format("with a tool on, a tap on a hex closes the list and plants nothing ({0}, tool {1}, planting runs {2})",
                    hud.PouchListShown, controller.ActiveBrush, PlantingRuns()));
            // Stops the tool so the Graphics panel steps start with no tool on.
            controller.StopBrush();
            yield return new WaitForSecondsRealtime(0.6f);
            yield return MenusPress(AssignCell(), "Assign, before the Graphics panel");
            yield return Frames(6);

            // Opens the Graphics panel directly while the list is open, which must close the list.
            hud.SetGraphicsPanel(true);
            yield return Frames(6);

            Check(hud.GraphicsPanelShown && !hud.PouchListShown, "the Graphics panel closes the list");
            yield return MenusSnapshot("menus-graphics-" + MenusLayout);

            Rect graphicsBounds = root.Q("frame-graphics").worldBound;
            // The panel's top may sit up to 0.5 above the top row's bottom edge to allow for
            // rounding, and a height over 88 counts as showing its rows.
            Check(graphicsBounds.yMin >= FrameCell("frame-menu").worldBound.yMax - 0.5f && graphicsBounds.height > 88f,
                string.Format("the Graphics panel stays below the top row, and shows its rows ({0})", graphicsBounds));
            Check(!IsShown(AssignCell()), "Assign hides while the Graphics panel shows");
            yield return MenusPress(root.Q<Button>("frame-graphics-close"), "the Graphics panel's ×");

            // Checked right after the press, with no wait.
            Check(!hud.GraphicsPanelShown, "the Graphics panel's × closes it");
            yield return WaitFor(() => IsShown(AssignCell()), 3f);
            yield return MenusPress(AssignCell(), "Assign, after the Graphics panel");
            yield return WaitFor(() => hud.PouchListShown, 3f);

            Check(hud.PouchListShown && !hud.GraphicsPanelShown, "Assign opens the list after the Graphics panel closes");
            VisualElement list = root.Q("frame5-pouch-list");
            // The quick-fade test runs only on touch; the loop waits at most four frames for the
            // list to report hidden.
            VisualElement quickTab = menusTouch ? CloseTab() : null;
            if (quickTab != null)
            {
                yield return QuickTapOnce(PanelCenter(quickTab), _ => { });
                for (int frame = 0; frame < 4 && hud.PouchListShown; frame++)
                    yield return null;

                // Shown false while settled is still false means the fade has begun but has not
                // finished.
                Check(!hud.PouchListShown && !hud.PouchListSettled,
                    string.Format("a tap on the Close tab starts the list's fade (shown {0}, settled {1})", hud.PouchListShown, hud.PouchListSettled));
                // Picks at the list's centre during the fade; a null result or an element outside
                // the list means the fading list takes no input.
                VisualElement picked = list.panel.Pick(list.worldBound.center);
                Check(picked == null || !list.Contains(picked),
                    "a finger on the fading list picks none of it (picked " + picked?.GetType().Name + " '" + picked?.name + "' [" +
                    string.Join(" ", picked?.GetClasses() ?? Array.Empty<string>()) + "])");
            }
            else
            {
                yield return MenusPress(CloseTab(), "the Close tab, after the Graphics panel");
                Debug.Log("SelfTest: with the mouse the list's fade may end before the pick check; the tap on Assign below still runs.");
            }
            // Waits at most one second for Assign, so the next press lands while the list may
            // still be fading.
            yield return WaitFor(() => IsShown(AssignCell()), 1f);
            yield return MenusPress(AssignCell(), "Assign, at once after the Close tab");
            yield return WaitFor(() => hud.PouchListShown, 3f);

            Check(hud.PouchListShown, "a quick tap on Assign while the list fades opens the list again");
            yield return MenusPress(CloseTab(), "the Close tab, after the quick Assign");
            yield return WaitFor(() => !hud.PouchListShown, 3f);
            yield return MenusPress(AssignCell(), "Assign, before Hide UI");
            yield return WaitFor(() => hud.PouchListShown, 3f);

            // Hides the interface with the list open, then taps the same field point, which must
            // leave the hidden list open.
            hud.SetInterfaceHiddenForTest(true);
            yield return Frames(6);
            yield return Tap(NextInterfaceTouch(), fieldPoint);
            yield return Frames(6);

            Check(hud.PouchListShown, "with Hide UI on, a tap on the field leaves the hidden list open");
            // Shows the interface again and clears any selection the field tap may have made
            // before closing the list.
            hud.SetInterfaceHiddenForTest(false);
            controller.Deselect();
            yield return Frames(6);
            yield return MenusPress(CloseTab(), "the Close tab, after Hide UI");
            yield return WaitFor(() => !hud.PouchListShown, 3f);

            // Leaves the controller with nothing selected once the sequence ends.
            controller.Deselect();
        }

        /// <summary>The action box's Assign button.</summary>
        VisualElement AssignCell() => FrameCell("frame-assign");

        /// <summary>The element is there and drawn.</summary>
        static bool IsShown(VisualElement element) => element != null && Frame5Shows(element);

        /// <summary>The pouch list's Close tab while it shows, or null.</summary>
        VisualElement CloseTab() => bootstrap.Interface.Frame5PouchCloseForTest;

        static bool IsDisplayed(VisualElement element) => element != null && Displayed(element);

        string PouchSpeciesAt(int index) => ViewModelNow().Pouch.FirstOrDefault(p => p.Index == index)?.Species;

        /// <summary>The player's plants standing on the site.</summary>
        int PlantedCount() => bootstrap.Site.CellsByIndex.Values.Sum(c =>
            SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World, c.index)).Count(p => (bool?)p["preExisting"] != true));

        /// <summary>Whether any planting job runs now.</summary>
        bool PlantingRuns() => bootstrap.Controller.Jobs.Handles.Any(h => h.Verb == JobVerb.Plant && h.RunningAt(bootstrap.Controller.ServerNowMs));
    }
}
