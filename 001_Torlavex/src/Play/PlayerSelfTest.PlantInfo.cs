/*
 * Drives the plant info card through the HUD's test hooks as a coroutine, opening it from each
 * entry point, checking the result with Check and saving a screenshot at each step. PlantInfoTest
 * first resolves the species in the first filled pouch slot. All later steps key off that species:
 * the list rows, the pouch slot, the seed count in the bank and the Storage picture. It reads
 * shared state of the partial class: bootstrap, playTouch (which it may switch on) and
 * lastHoldReached after a hold. PlantOnStump is separate: it clicks a cell, picks the stump's
 * plant row, then clicks the pouch card of a seed and waits until that seed joins the plant
 * selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>Checks that plant info pages open by clicks in a window and by taps on the phone layout, and that a seed
    /// can be planted on a stump.</summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Opens the info page of a pouch species from the pouch list (phone frame layout) or from All seeds,
        /// reads the shade line of the site trunks, holds or hovers the pouch slot, and opens the page from the Seed Bank's
        /// Storage row, which stays open under it.</summary>
        private IEnumerator PlantInfoTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            // The -touchLayout argument switches to taps before anything else, so the layout name
            // computed next already matches the input used.
            if (LaunchArguments.Value("-touchLayout") != null)
            {
                playTouch = true;
                yield return TouchLayoutForTutorials();
            }
            // The layout name only goes into screenshot names; on the phone layout, step
            // "0-pouch-list" is saved as plant-info-phone-0-pouch-list.
            string layout = playTouch ? "phone" : "desktop";
            string species = null;
            string light = null;

            IEnumerator PlantInfoShot(string step) => SaveWindow("plant-info-" + layout + "-" + step);
            bool PlantInfoShown(string name) => hud.PlantInfoShownForTest == name;
            string PlantInfoText() => hud.PlantInfoTextForTest ?? "";
            void LogPlantInfo(string name, string from) =>
                Debug.Log("SelfTest: the info page of " + name + " opened " + from);
            // Closes the card either by a press near the horizontal middle at a tenth of the
            // screen height, away from the card, or through the hook. It then waits up to 3 s
            // before checking that no card shows.
            IEnumerator DismissPlantInfo(string from, bool pressOutside)
            {
                if (pressOutside)
                    yield return Click(new Vector2(Screen.width * 0.5f, Screen.height * 0.1f));
                else
                    hud.ClosePlantInfoForTest();
                yield return WaitFor(() => hud.PlantInfoShownForTest == null, 3f);
                Check(hud.PlantInfoShownForTest == null, "the info page closes (" + from + ")");
            }
            // This reads species at call time, so it only means something after species is taken
            // from the anchor slot below.
            int SeedsInBank() => hud.SeedBankCountForTest(species);

            Debug.Log(string.Format("SelfTest: plant info, window {0}×{1}, {2}.", Screen.width, Screen.height,
                playTouch ? "taps on the phone layout" : "clicks"));
            // The Seed Bank step adds seeds through a developer action, so the whole test stops
            // when those actions are off.
            Check(controller.DeveloperToolsEnabled, "the authority allows developer actions (the test adds seeds)");
            if (!controller.DeveloperToolsEnabled)
                yield break;
            // Waits up to 10 s for the pouch to hold any species; the anchor check below still
            // fails if none arrived.
            yield return WaitFor(() => ViewModelNow().Pouch.Any(p => p.Species != null), 10f);
            if (LaunchArguments.Value("-site") == "backyard")
                Check(controller.Tutorial != null,
                    "the backyard runs the tutorial (start the authority with --features tutorial)");
            if (controller.Tutorial != null)
                yield return PlantInfoShadeLine(PlantInfoShot);
            // Clearing the selection and dialogs left by the shade-line step keeps them from
            // covering the lists opened next.
            controller.Deselect();
            hud.CloseDialogsForTest();
            yield return Frames(5);
            SiteViewModel vm = ViewModelNow();
            PouchSlotView anchor = vm.Pouch.FirstOrDefault(p => p.Species != null);
            // The message lists every slot, with "-" for an empty one.
            Check(anchor != null, "the pouch holds a species (" + string.Join(", ", vm.Pouch.Select(p => p.Species ?? "-")) +
                ")");
            if (anchor == null)
                yield break;
            species = anchor.Species;
            SpeciesCatalog.Entry current = controller.Catalog.Get(species);
            // This light text is what the desktop tooltip check later expects as the tooltip's
            // last line.
            light = GameText.LightNeed(current?.lightNeeds);
            Check(light != null, species + " has light needs in the catalog (" + current?.lightNeeds + ")");
            // Only taps on the Frame5 layout take the pouch list path: mouse gives true whatever
            // Frame5 is, and taps without Frame5 also give true.
            bool allSeeds = !playTouch || !Hud.Frame5;
            if (!allSeeds)
            {
                // Phone frame layout: the pouch list is opened by Assign, and a hold on its row opens the card
                string assigned = string.Join(",",
                    ViewModelNow().Pouch.Select(p => p.Species ?? "-"));
                yield return TapInterface(hud.Frame5AssignForTest, "Assign", false, true, null, () => hud.PouchListShown);
                yield return WaitFor(() => hud.PouchListShown, 3f);
                yield return WaitFor(() => hud.InterfaceRoot.Q("pouch-tile-" + species) != null, 2f);
                Check(hud.PouchListShown, "Assign opens the pouch list");
                VisualElement row = hud.InterfaceRoot.Q("pouch-tile-" + species);
                // The row is scrolled into view before the hold, because the check below needs it
                // on screen.
                if (row?.GetFirstAncestorOfType<ScrollView>() is ScrollView list)
                {
                    list.ScrollTo(row);
                    yield return Frames(3);
                }
                Check(row != null && OnScreen(row), "the pouch list shows a row for " + anchor.Name);
                yield return Frames(10);
                yield return PlantInfoShot("0-pouch-list");
                yield return HoldInterface(row, "the pouch list row of " + anchor.Name, () => PlantInfoShown(species));
                // In batch mode the hold may not reach its own end, so there the check passes
                // either way; the wait below still gives the card time to appear.
                Check(lastHoldReached || Application.isBatchMode,
                    "in a window the finger's hold itself opens the card (" + anchor.Name + ")");
                yield return WaitFor(() => hud.PlantInfoShownForTest != null, 3f);
                Check(PlantInfoShown(species),
                    "a hold on the pouch list row opens the card of " + species + " (" + hud.PlantInfoShownForTest + ")");
                if (PlantInfoShown(species))
                    LogPlantInfo(species, "from the pouch list");
                yield return Frames(10);
                yield return PlantInfoShot("1-pouch-list-info");
                yield return DismissPlantInfo("from the pouch list", false);
                // Closing the card is expected to take the pouch list with it; if the list is
                // still up after 5 s, it is closed explicitly.
                yield return WaitFor(() => !hud.PouchListShown, 5f);
                string after = string.Join(",",
                    ViewModelNow().Pouch.Select(p => p.Species ?? "-"));
                Check(after == assigned, "the hold assigns nothing (" + assigned + " → " + after + ")");
                if (hud.PouchListShown)
                    yield return Frame5ClosePouchList("plant info");
                yield return WaitFor(() => !hud.PouchListShown, 3f);
            }
            else
            {
                // Mouse uses the HUD's All seeds control, touch uses the frame cell of the same
                // name.
                yield return Act(playTouch ? FrameCell("frame-all-seeds") : hud.AllSeedsForTest, "All seeds", false);
                yield return Frames(5);
                // Only on-screen matches count, so an off-screen (i) with the same name is not
                // picked.
                VisualElement i = InterfaceElementAny(e => e.name == "seed-info-" + species && OnScreen(e));
                Check(i != null, "All seeds shows an (i) for " + anchor.Name);
                if (i != null && i.GetFirstAncestorOfType<ScrollView>() is ScrollView ilist)
                {
                    ilist.ScrollTo(i);
                    yield return Frames(3);
                }
                yield return Frames(10);
                yield return PlantInfoShot("0-all-seeds-list");
                yield return Act(i, "the (i) of " + anchor.Name, false);
                yield return WaitFor(() => PlantInfoShown(species), 3f);
                Check(PlantInfoShown(species),
                    "the (i) opens the info page of " + species + " (" + hud.PlantInfoShownForTest + ")");
                if (PlantInfoShown(species))
                    LogPlantInfo(species, "from All seeds");
                yield return Frames(10);
                yield return PlantInfoShot("1-all-seeds-info");
                yield return DismissPlantInfo("from All seeds", false);
            }

            // The info page of each site trunk names its shade and its scientific name
            string[] shaded = { "pili", "ilima" };
            // Each trunk's card is opened directly through the hook rather than through the
            // interface. It is skipped when it has no catalog entry, or when TutorialNames.Unnamed
            // reports it for this site and world.
            foreach (string trunk in shaded)
            {
                SpeciesCatalog.Entry native = controller.Catalog.Get(trunk);
                Check(native != null, trunk + " is in the catalog");
                if (native == null ||
                    Torlavex.Tutorials.TutorialNames.Unnamed(bootstrap.Site, controller.World, trunk))
                    continue;
                hud.OpenPlantInfoForTest(trunk);
                yield return Frames(5);
                string why = GameText.GroundCoverShade(native);
                Check(PlantInfoShown(trunk) && PlantInfoText().Contains(why),
                    trunk + ": the page says “" + why + "” (" + PlantInfoText() + ")");
                // A null scientific name is replaced by "?", so Contains gets a string; the check
                // then fails unless the text holds a literal "?".
                Check(PlantInfoText().Contains(native.scientificName ?? "?"),
                    trunk + ": the card names " + native.scientificName + " under its name");
                yield return PlantInfoShot("1-" + trunk + "-line");
                // This close uses a press outside the card, so the outside-press path is covered
                // once per trunk.
                yield return DismissPlantInfo(trunk + "'s page", true);
            }
            // On touch through All seeds, the pouch page must still be the current page once the
            // card closes.
            if (playTouch && allSeeds)
                Check(hud.PageName == "pouch",
                    "closing the card leaves the Seed pouch page under it (" + hud.PageName + ")");
            hud.CloseDialogsForTest();
            yield return Frames(5);

            if (playTouch)
            {
                // A hold on the slot with nothing selected opens the info page
                controller.Deselect();
                yield return Frames(3);
                // The slot is deselected first, so the hold has nothing to act on but the card.
                // Afterwards it must neither set a brush nor mark any slot Active.
                yield return HoldInterface(Pouch(anchor.Index), "pouch slot " + (anchor.Index + 1), () => PlantInfoShown(species));
                yield return WaitFor(() => PlantInfoShown(species), 3f);
                Check(PlantInfoShown(species), "a hold on pouch slot " + (anchor.Index + 1) + " with nothing selected opens the info page (" +
                    hud.PlantInfoShownForTest + ")");
                bool selectionOff = controller.ActiveBrush == null &&
                    ViewModelNow().Pouch.All(p => !p.Active);
                Check(selectionOff, "the hold does not turn the slot on as a tool");
                if (PlantInfoShown(species))
                    LogPlantInfo(species, "from the pouch slot");
                yield return Frames(10);
                yield return PlantInfoShot("2-slot-hold-info");
                yield return DismissPlantInfo("from the pouch slot", false);
            }
            else
            {
                VisualElement cell = Pouch(anchor.Index);
                string tip = cell?.tooltip ?? "";
                // The tooltip is split on newlines and its last piece must equal light exactly; a
                // tooltip "A\nB" passes only when light is "B".
                Check(tip.Split('\n').LastOrDefault() == light,
                    "the pouch card's tooltip ends with the light needs on a line of their own (" +
                    tip.Replace("\n", " ⏎ ") + ")");
                // A real pointer hover is skipped in batch mode; there only the tooltip string is
                // checked.
                if (!Application.isBatchMode && cell != null)
                {
                    yield return MoveMouse(PanelCenter(cell));
                    yield return WaitFor(() => hud.TooltipTextForTest != null, 3f);
                    string shown = hud.TooltipTextForTest;
                    Check(shown != null && light != null && shown.Contains(light),
                        "the tooltip over the card says " + light + " (" + shown?.Replace("\n", " ⏎ ") + ")");
                    yield return PlantInfoShot("2-pouch-tooltip");
                }
            }

            Tutorial tut = controller.Tutorial;
            // While the tutorial is not won, the Seed Bank stays closed, so the test closes
            // dialogs and ends here.
            if (tut != null && !tut.Won)
            {
                Debug.Log("SelfTest: plant info: the tutorial keeps the Seed Bank closed until the win; the PF runs check its (i).");
                hud.CloseDialogsForTest();
                yield break;
            }
            // The Seed Bank's Storage row needs seeds of the species: add some and deposit them
            if (SeedsInBank() == 0)
            {
                controller.DevAction(new JObject
                {
                    ["type"] = "debug.seeds.add", ["slotId"] = anchor.SlotId, ["species"] = species
                });
                yield return WaitFor(() => ViewModelNow().Pouch.First(p => p.Species == species).Seeds > 0, 10f);
                controller.Submit(new JObject
                {
                    ["type"] = "seed.deposit", ["slotId"] = anchor.SlotId, ["species"] = species, ["quantity"] = 2
                }, null, true);
                yield return WaitFor(() => SeedsInBank() > 0, 10f);
            }
            Check(SeedsInBank() > 0, "the bank stores seeds of " + species + " (" + SeedsInBank() + ")");
            VisualElement root = hud.InterfaceRoot;
            // The Seed Bank opens from the Menu card on Frame5 touch, from the frame cell on other
            // touch layouts, and from the seed-bank-button with a mouse.
            if (playTouch && Hud.Frame5)
                yield return PressOnMenuCard("menu-seed-bank", "the Seed Bank on the Menu card",
                    (element, label) => Act(element, label, false));
            else
                yield return Act(playTouch ? FrameCell("frame-bank") : root.Q<Button>(null, "seed-bank-button"),
                    "the Seed Bank button", false);
            yield return WaitFor(() => hud.SeedBankShown, 5f);
            Check(hud.SeedBankShown, "the Seed Bank opens");
            if (hud.SeedBankShown)
            {
                VisualElement box = hud.SeedBankBoxForTest;
                // The second sb-station button is taken as Storage; with fewer than two buttons,
                // ElementAtOrDefault passes null to Act.
                yield return Act(box.Query<Button>(null, "sb-station").ToList().ElementAtOrDefault(1), "the Storage station", false);
                yield return Frames(8);
                // The Storage picture is found by a name built from the species, so it only exists
                // for species with seeds in storage.
                Button picture = box.Q<Button>("sb-store-pic-" + species);
                Check(picture != null && OnScreen(picture),
                    "the Storage row has a picture that opens the card (" + species + ")");
                yield return ScrollIntoView(picture);
                yield return Frames(10);
                yield return PlantInfoShot("3-seed-bank-list");
                yield return Act(picture, "the Storage row's picture of " + species, false);
                yield return WaitFor(() => PlantInfoShown(species), 3f);
                Check(PlantInfoShown(species),
                    "the Storage row's picture opens the info page (" + species + "; " + hud.PlantInfoShownForTest + ")");
                if (PlantInfoShown(species))
                    LogPlantInfo(species, "from the Seed Bank");
                yield return Frames(10);
                yield return PlantInfoShot("3-seed-bank-info");
                Check(hud.SeedBankShown, "the card shows over the Seed Bank, which stays open");
                // The card is closed by a press outside it, and the next check requires that press
                // to leave the bank open beneath.
                yield return DismissPlantInfo("from the Seed Bank", true);
                Check(hud.SeedBankShown, "the press outside the card leaves the Seed Bank open");
            }
            hud.CloseDialogsForTest();
            yield return Frames(5);
        }

        /// <summary>Picks the stump on a cell through its plant row, then clicks the pouch card of the seed to plant on it.</summary>
        private IEnumerator PlantOnStump(Cell cell, string trunk, string seed)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;

            // Returns the position of the first shown row with this name, or -1. That position is
            // the index PlantRowElement takes below.
            int RowOf(string name)
            {
                int index = 0;
                foreach ((string Name, string Label, bool Picked) row in hud.PlantRowsShown)
                {
                    if (row.Name == name)
                        return index;
                    index++;
                }
                return -1;
            }

            // Real-time waits of 0.45 s surround the click on the cell, so they hold even when
            // game time is scaled or paused.
            Frame(cell, 22f);
            yield return Frames(10);
            controller.ClearSelection();
            yield return new WaitForSecondsRealtime(0.45f);
            yield return Click(ScreenOf(cell));
            yield return new WaitForSecondsRealtime(0.45f);
            // The refresh makes PlantRowsShown reflect the click on the cell before it is
            // searched.
            hud.ForceRefresh();
            yield return Frames(3);
            // Presses the right bracket key at most three times, stopping as soon as a row for the
            // trunk shows.
            for (int attempt = 0; attempt < 3 && RowOf(trunk) < 0; attempt++)
                yield return Press(Key.RightBracket);
            int rowIndex = RowOf(trunk);
            Check(rowIndex >= 0, "stump plant: the stump has a row (" +
                string.Join(" | ", hud.PlantRowsShown.Select(r => r.Item2)) + ")");
            if (rowIndex < 0)
                yield break;
            VisualElement rowElement = hud.PlantRowElement(rowIndex);
            // In a window a real click goes to the row's center. In batch mode
            // InterfaceClick.Click sends it, and a null result fails the check with WhyNot's
            // reason.
            if (!Application.isBatchMode)
                yield return Click(PanelCenter(rowElement));
            else if (InterfaceClick.Click(rowElement, EventModifiers.None, 1) == null)
                Check(false, "stump plant: a click reaches the row [" + InterfaceClick.WhyNot(rowElement) + "]");
            yield return new WaitForSecondsRealtime(0.45f);
            // A click on the row must put the trunk into the plant selection before a seed is
            // chosen.
            Check(controller.PlantSelection.Contains(trunk), "stump plant: a click on the row picks the stump");
            PouchSlotView slot = ViewModelNow().Pouch.FirstOrDefault(p => p.Species == seed);
            Check(slot != null, "stump plant: the pouch holds " + seed);
            if (slot == null)
                yield break;
            // After the pouch card click, the pointer moves off the card to half the width and
            // 0.85 of the height. The method then waits up to 15 s for the seed to enter the
            // selection, without a check of its own.
            yield return ClickInterface(hud.PouchCardForTest(slot.Index), null, 1);
            yield return MoveMouse(new Vector2(Screen.width * 0.5f, Screen.height * 0.85f));
            yield return WaitFor(() => controller.PlantSelection.Contains(seed), 15f);
            yield return Frames(6);
        }
    }
}
