/*
 * A play-mode self-test that works from the live world and interface of `bootstrap`.
 * `RibbonTreesWithKind` yields the trees found in the world's per-cell JSON. `RoomInLastPouch`
 * either assigns a collected seed kind to the last pouch slot or empties that slot, waiting each
 * time for the rebuilt view model to show the change. `RoundButtonTest` opens the round sheet and
 * counts clicks per tapped button, then checks with panel picking and real field taps that the art
 * between discs blocks world selection until it is set to ignore picking. Each step yields frames
 * so UI Toolkit layout and input settle before `Check` reads state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>every ribbon tree on the site outside pastures and tutorial-locked hexes: the cell,
        /// its id, and whether it was not there from the start</summary>
        IEnumerable<(Cell cell, string plantId, bool planted)> RibbonTreesWithKind()
        {
            var view = bootstrap.View;
            var controller = bootstrap.Controller;
            var plants = Net.WorldCells.Of(controller.World);
            if (plants == null) yield break;
            var tutorial = Tutorial.Of(bootstrap.Site, controller.World);
            foreach (var (index, cell) in plants)
            {
                // Indexes unknown to the site and cells with a pasture are skipped before any tree
                // is read.
                if (!bootstrap.Site.CellsByIndex.TryGetValue(index, out var c) || c.pasture != null) continue;
                if (tutorial != null && tutorial.Locked(index, "fertilize")) continue;
                // A missing `plants` or `trees` entry, or a value that is not an array, gives an
                // empty sequence, and array items that are not objects are dropped.
                foreach (var o in ((cell?["plants"]?["trees"]) as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    string id = (string)o["id"];
                    // A tree is yielded only when `RibbonMount` succeeds for its id and reports a
                    // scale of at least 0.5, so a mount at scale 0.4 is left out.
                    if (id == null || !(view.RibbonMount(id, out _, out _, out _, out float scale) && scale >= 0.5f)) continue;
                    // The third value is true whenever `preExisting` is absent, null or false, and
                    // false only when it is explicitly true.
                    yield return (c, id, (bool?)o["preExisting"] != true);
                }
            }
        }

        /// <summary>puts a kind collected from the target into the last pouch when it lies among the
        /// other seeds, and otherwise empties the last pouch</summary>
        IEnumerator RoomInLastPouch(Cell target, bool wild)
        {
            var controller = bootstrap.Controller;
            var plan = SiteRules.CollectByFilter(controller.World, target, "all", controller.Catalog);
            // In wild mode the first wild entry with a positive count supplies the kind. Otherwise
            // it is the species of the first planted entry marked `preExisting` true with more
            // than zero seeds.
            string kind = wild
                ? plan.Wild.FirstOrDefault(w => w.Item2 > 0).Item1
                : (string)plan.Planted.FirstOrDefault(p => (bool?)p["preExisting"] == true && (int?)p["seeds"] > 0)?["species"];
            // Nothing is tested when no kind qualifies or when a pouch slot already holds that
            // kind, because either check would then pass trivially.
            if (kind == null || SiteViewModel.Build(controller).Pouch.Any(s => s.Species == kind)) yield break;
            var pouches = SiteViewModel.Build(controller).Pouch;
            // Only the first five slots count, so with seven slots the fifth is used. With fewer
            // than five slots, the last existing one is used, and at least one slot must exist for
            // `Last` to return.
            var last = pouches.Take(5).Last();
            if (OtherSeedKinds().Contains(kind))
            {
                controller.AssignPouch(last.SlotId, kind);
                yield return WaitFor(() => SiteViewModel.Build(controller).Pouch.Any(s => s.Species == kind), 5);
                // The condition is evaluated again after the wait, so the recorded result does not
                // depend on how `WaitFor` ended.
                Check(SiteViewModel.Build(controller).Pouch.Any(s => s.Species == kind),
                    $"Assign moves {kind} from Other seeds into the last pouch (slot {last.SlotId}, was {last.Species})");
                yield break;
            }
            controller.ClearPouch(last.SlotId);
            yield return WaitFor(() => SiteViewModel.Build(controller).Pouch.Any(s => s.SlotId == last.SlotId && string.IsNullOrEmpty(s.Species)), 5);
            Check(SiteViewModel.Build(controller).Pouch.Any(s => s.SlotId == last.SlotId && string.IsNullOrEmpty(s.Species)),
                $"Unassign empties the last pouch (for {kind}, slot {last.SlotId}, was {last.Species})");
        }

        /// <summary>
        /// the round Things sheet: every open button takes a tap, the word and the coin's corner are
        /// pressed, and the art between two discs catches a tap without pressing a button or selecting
        /// a hex - while the same tap with the art out of the way selects a hex.
        /// </summary>
        IEnumerator RoundButtonTest()
        {
            var hud = bootstrap.Interface;
            yield return TouchLayoutForTutorials();
            // Its taps go through a touchscreen, which the layout adds only under -touchLayout.
            touchscreen ??= UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Touchscreen>();
            // The deadline is in real-time seconds, so it keeps counting while game time is scaled
            // or paused.
            float deadline = Time.realtimeSinceStartup + LevelColourPlantElevation;
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.View?.World != null, "world snapshot received");
            // Without a world snapshot the later camera framing and field taps have nothing to
            // hit, so the test stops here.
            if (bootstrap.View?.World == null) yield break;
            yield return Frames(20);

            hud.PhoneCaptureReset();
            hud.ShowRoundSheet();
            yield return Frames(6);
            CheckRoundSheetBoxes();
            yield return Snapshot("round-sheet");

            // every open button takes the tap; a tutorial-locked one is closed and hidden
            var rowsUnderTest = hud.RoundSheetRowsForTest;
            float wordSlack = RoundSheetSlack(hud);
            foreach (var row in rowsUnderTest)
            {
                foreach (var button in row.Buttons)
                {
                    if (button.ClassListContains("tutorial-locked"))
                    {
                        Check(!button.enabledSelf && button.resolvedStyle.display == DisplayStyle.None,
                            $"{button.name}: closed, hidden");
                        continue;
                    }
                    // The counter is read before each tap and must rise by exactly one. A tap that
                    // is missed or handled twice fails.
                    int roundSheetClicks = hud.RoundSheetClicksForTest;
                    yield return TapInterface(button, button.name);
                    Check(hud.RoundSheetClicksForTest == roundSheetClicks + 1,
                        $"{button.name} takes the tap ({hud.RoundSheetClicksForTest - roundSheetClicks})");
                }
            }
            // Uses the first button of the last row, which requires the sheet to have at least one
            // row with a button.
            var oneRow = rowsUnderTest[^1].Buttons[0];
            var oneCoin = hud.InterfaceRoot.Q<RoundButton>("round-sheet-coin");
            var oneWord = oneRow.Q(null, "round-word");
            Check(oneWord != null, $"{oneRow.name} has its word");
            Check(oneCoin != null, "the sheet has its coin");
            if (oneWord == null || oneCoin == null) yield break;
            // The coin's smaller side must reach the 44-unit touch size, reduced by the slack
            // measured for this sheet.
            Check(
                Mathf.Min(oneCoin.layout.width, oneCoin.layout.height) >= 44f - wordSlack,
                "the coin is 28 pt to see and 44 to touch");

            yield return InterfaceClick(oneRow, oneWord.worldBound.center, $"the word of {oneRow.name}");
            // The point sits 3 units inside the coin's top-left bound, inside its touch area.
            yield return InterfaceClick(oneCoin, oneCoin.worldBound.min + Vector2.one * 3f, "a corner of the coin's touch area");

            var siteMiddle = new Vector2(bootstrap.Site.ProjectCells.Average(p => p.x), bootstrap.Site.ProjectCells.Average(p => p.z));
            var framed = bootstrap.Site.cells.OrderBy(ArtTestCellOrder).First();
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(framed.x, bootstrap.GroundY(framed.x, framed.z), framed.z),
                LevelColourPlantElevation, 0.9f, -Mathf.PI / 2f);
            yield return Frames(6);

            // the art between two discs catches the finger, also on its rise above the row
            var art = rowsUnderTest[^1].Query(className: "round-leaf").ToList()[1];
            var artPoint = PanelCenter(art);
            var panel = art.panel;
            // The y of `PanelCenter` is flipped against `Screen.height` before conversion, because
            // `ScreenToPanel` takes screen coordinates.
            var picked = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(artPoint.x, Screen.height - artPoint.y)));
            Check(picked == art,
                $"a finger on the art between two discs picks the art ({picked?.name} {picked?.GetType().Name})");
            var artBox = art.worldBound;
            // `worldBound` is already in panel space, so this point needs no conversion and lies 2
            // units below the art's top edge.
            var pickedOnRise = panel.Pick(new Vector2(artBox.center.x, artBox.yMin + 2f));
            Check(pickedOnRise == art,
                $"a finger on the art's rise above the row picks the art ({pickedOnRise?.name} {pickedOnRise?.GetType().Name})");
            // Clearing selection first means the later `SelectedCell` check reflects only the tap
            // on the art.
            bootstrap.Controller.Deselect();
            yield return Frames(3);

            int clicksBeforeArt = hud.RoundSheetClicksForTest;
            yield return FieldTap(artPoint);
            // An unchanged click count shows the art absorbed the tap rather than passing it to a
            // neighbouring disc.
            Check(hud.RoundSheetClicksForTest == clicksBeforeArt, "a tap on the art presses no button");
            Check(bootstrap.Controller.SelectedCell == null,
                $"a tap on the art selects no hex ({bootstrap.Controller.SelectedCell})");

            // with the art out of the way the same tap reaches a hex; an animal in front of it sends
            // the camera to the next candidate
            art.pickingMode = PickingMode.Ignore;
            yield return Frames(3);
            // Up to four cells are kept, so at most five field taps are made. After reframing to
            // each candidate, the tap is made again.
            var candidates = bootstrap.Site.cells.OrderBy(FieldTestCellOrder).Where(FieldTestCellFilter).Take(4).ToList();
            yield return FieldTap(artPoint);
            foreach (var candidate in candidates)
            {
                // Reaching a hex means no animal was selected, so the loop stops at the first tap
                // that avoids one.
                if (bootstrap.Controller.SelectedAnimal == null) break;
                Debug.Log($"SelfTest: the tap at {artPoint} selected the animal {bootstrap.Controller.SelectedAnimal} in front of the hex; looking elsewhere.");
                bootstrap.Controller.Deselect();
                bootstrap.CameraController.Frame(SiteFrame.ToUnity(candidate.x, bootstrap.GroundY(candidate.x, candidate.z), candidate.z),
                    LevelColourPlantElevation, 0.9f, -Mathf.PI / 2f);
                yield return Frames(6);
                yield return FieldTap(artPoint);
            }
            Check(bootstrap.Controller.SelectedCell != null,
                $"the same tap with the art out of the way selects a hex (animal: {bootstrap.Controller.SelectedAnimal})");
            bootstrap.Controller.Deselect();
            hud.HideRoundSheet();
            yield return Frames(6);
            // `Q` returns null once the sheet's element has been removed from the interface root.
            Check(hud.InterfaceRoot.Q("round-sheet") == null, "the sheet goes away");

            // A tap at a panel point of the element, which must reach it.
            IEnumerator InterfaceClick(VisualElement element, Vector2 panelPoint, string what) => TapInterface(element, what, false, true, panelPoint, null);
            // Hexes nearest the project's middle first; a field tap wants one with no ambient animal by it.
            float FromMiddle(Cell c) => (new Vector2(c.x, c.z) - siteMiddle).sqrMagnitude;
            float ArtTestCellOrder(Cell c) => FromMiddle(c);
            float FieldTestCellOrder(Cell c) => FromMiddle(c);
            bool FieldTestCellFilter(Cell c) => c.plantable && !c.excluded && !NearAmbientAnimal(c);
        }
    }
}
