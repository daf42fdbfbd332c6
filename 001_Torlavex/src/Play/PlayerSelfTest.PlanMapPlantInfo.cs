/*
 * Drives the game's interface the way a player would and reports what it finds through the test's
 * Check calls. Small context and check objects hold the hud, the site controller and the expected
 * values, so that their parameterless methods can be handed to WaitFor as conditions. The
 * coroutine steps work in a fixed order: they act by mouse or finger, wait a few frames or until a
 * condition holds, and then check. Many of the conditions also require controller.Session.Pending
 * to be empty, so that a check never reads a world the authority has not yet confirmed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Label = UnityEngine.UIElements.Label;
using Screen = UnityEngine.Screen;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The steps shared by the plan map checks: markers, drags and taps on the map picture, the flags it should show, and its screenshots.</summary>
        private sealed partial class PlanMapContext
        {
            public PlayerSelfTest test;
            public Torlavex.UI.Hud hud;
            public SiteController controller;
            public bool captures;
            // The flags the steps so far should leave, number to hex.
            public Dictionary<int, string> expected = new Dictionary<int, string>();

            // Flag n's icon on the map picture, if it shows.
            VisualElement MarkerAt(int n) => hud.PlanMapPictureForTest?.Q("plan-map-flag-" + n);
            static string ExpectedFlagText(KeyValuePair<int, string> flag) => flag.Key + "@" + flag.Value;
            static string FlagText(PlanFlags.Flag flag) => flag.ToString();
            List<PlanFlags.Flag> WorldFlags() => PlanFlags.Of(controller.World);
            // A world holds exactly the expected flags.
            bool Holds(JObject world)
            {
                var flags = PlanFlags.Of(world);
                return flags.Count == expected.Count && flags.All(f => expected.TryGetValue(f.n, out var cell) && cell == f.cell);
            }
            bool FlagsMatch() => Holds(controller.World);
            // The world view stands the expected flags and no other.
            bool ViewMatches() => test.bootstrap.View?.PlanFlags is { } view && view.Count == expected.Count && expected.Keys.All(n => view.FlagObject(n) != null);
            bool FlagsSettled() => FlagsMatch() && Holds(controller.ConfirmedWorld) && ViewMatches();

            internal bool MarkerShown(int n)
            {
                return MarkerAt(n) != null;
            }

            internal bool MarkerGone(int n)
            {
                return MarkerAt(n) == null;
            }

            internal bool MapShowing()
            {
                // The map counts as showing only when the open flag is set and the hud also
                // reports a shown item, so a map that is still opening does not pass.
                return hud.PlanMapOpen && hud.PlanMapShownForTest.Item1 != null;
            }

            internal bool MarkerThreeGone()
            {
                // This is MarkerGone fixed to marker 3, giving a parameterless method that can be
                // passed where a condition with no arguments is needed.
                return MarkerAt(3) == null;
            }

            /// <summary>Drags across the map picture, with a finger or with the mouse, between two points given in panel space.</summary>
            internal IEnumerator DragMap(Vector2 from, Vector2 to)
            {
                // Both points are converted from panel space into window coordinates, because the
                // input events are queued at window positions.
                Vector2 start = PanelToWindow(hud.PlanMapPictureForTest.panel, from);
                Vector2 end = PanelToWindow(hud.PlanMapPictureForTest.panel, to);
                if (test.playTouch)
                {
                    // With touch, the whole drag is handed to FingerDrag, using the same
                    // HudJobsStopAsksAbove step count as the mouse path.
                    yield return test.FingerDrag(start, end, HudJobsStopAsksAbove);
                }
                else
                {
                    // The pointer first moves to the start with no button down, and a few frames
                    // pass before the press so that the press lands on a known position.
                    InputSystem.QueueStateEvent(test.mouse, new MouseState { position = start });
                    yield return Frames(3);
                    InputSystem.QueueStateEvent(test.mouse, new MouseState { position = start }.WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left, true));
                    yield return Frames(2);
                    // Each step moves the held button a fraction step / 10 of the way from start
                    // to end, one step per frame, so the map sees a series of moves rather than a
                    // jump.
                    for (int step = 1; step <= HudJobsStopAsksAbove; step++)
                    {
                        InputSystem.QueueStateEvent(test.mouse, new MouseState { position = Vector2.Lerp(start, end, step / 10f) }.WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left, true));
                        yield return null;
                    }
                    // A state with no button set releases the left button at the end point and
                    // finishes the drag.
                    InputSystem.QueueStateEvent(test.mouse, new MouseState { position = end });
                }
                yield return Frames(3);
            }

            /// <summary>Taps the map picture at a point given in panel space.</summary>
            internal IEnumerator TapMap(Vector2 panel)
            {
                Vector2 window = PanelToWindow(hud.PlanMapPictureForTest.panel, panel);
                if (test.playTouch)
                {
                    yield return test.InterfaceTap(window);
                }
                else
                {
                    yield return test.MouseClick(window);
                }
                yield return Frames(3);
            }

            /// <summary>Says that the world, the authority and the world view all hold the expected flags.</summary>
            internal IEnumerator CheckFlags(string what)
            {
                // This waits up to 4 seconds for the flags to settle, then runs the checks even if
                // they have not settled, so a timeout shows up as failed checks and not as a hang.
                yield return WaitFor(FlagsSettled, 4f);
                string want = string.Join(" ", expected.Select(ExpectedFlagText));
                // Each failure message lists both the expected flags and the actual ones, so a
                // mismatch can be read straight from the report.
                test.Check(FlagsMatch(), what + ": the flags are " + want + " (the world: " + string.Join(" ", WorldFlags().Select(FlagText)) + ")");
                // The confirmed world is checked separately from the world the player sees, so a
                // flag shown locally but never confirmed still fails.
                test.Check(Holds(controller.ConfirmedWorld), what + ": the authority holds " + want + " (confirmed: " + string.Join(" ", PlanFlags.Of(controller.ConfirmedWorld).Select(FlagText)) + ")");
                test.Check(ViewMatches(), what + ": the world view stands flags " + string.Join(" ", expected.Keys) + " and no other");
                yield return Frames(3);
            }

            internal IEnumerator Capture(string name)
            {
                // Screenshots are saved only when the captures flag is set, and the name includes
                // the layout so that captures from different layouts do not overwrite each other.
                if (captures)
                {
                    yield return test.SaveWindow("planmap-" + test.layout + "-" + name);
                }
            }
        }

        /// <summary>
        /// This holds the expected pick number n and the map, so that PickedIs can serve as a
        /// parameterless wait condition.
        /// </summary>
        private sealed class PickedCheck
        {
            public int n;
            public PlanMapContext map;

            internal bool PickedIs()
            {
                return map.hud.PlanMapPickedForTest == n;
            }
        }

        private sealed class TakeDownCheck
        {
            public Button takeDown;

            internal bool Shown()
            {
                // The button counts as shown only when it exists and has a laid-out area that is
                // not zero; a hidden or not yet laid-out element has zero width or height.
                return takeDown != null && takeDown.worldBound.width > 0f && takeDown.worldBound.height > 0f;
            }
        }

        /// <summary>The steps shared by the plant information card checks.</summary>
        private sealed class PlantInfoContext
        {
            public PlayerSelfTest test;
            public string layout;
            public SiteController controller;
            public Hud hud;
            public string species;
            public string light;

            internal bool NothingPending()
            {
                return controller.Session.Pending.Count == 0;
            }

            internal bool InfoShows(string id)
            {
                // The hud must name this id and the card must also be on screen, so a card that is
                // named but not yet visible does not pass.
                return hud.PlantInfoShownForTest == id && OnScreen(hud.PlantInfoForTest);
            }

            internal string InfoText()
            {
                // This gathers the text of every Label in the card, for example "Full sun | 2 m
                // tall"; if there is no card, the result is an empty string.
                IEnumerable<string> texts = hud.PlantInfoForTest?.Query<Label>().ToList().Select(l => l.text);
                return string.Join(" | ", texts ?? Enumerable.Empty<string>());
            }

            /// <summary>Says that the card names the light the species needs, its mature size (unless the seed is still unnamed) and its status.</summary>
            internal void CheckInfoPage(string id, string what)
            {
                SpeciesCatalog.Entry entry = controller.Catalog.Get(id);
                string page = InfoText();
                // The light need must match the hud's light field and also appear in the card's
                // text, which catches a card whose field is right but whose label is stale.
                test.Check(hud.PlantInfoLightForTest == GameText.LightNeed(entry.lightNeeds) && page.Contains(GameText.LightNeed(entry.lightNeeds)), what + ": the page says " + GameText.LightNeed(entry.lightNeeds) + " (" + page + ")");
                bool unnamed = TutorialNames.Unnamed(test.bootstrap.Site, controller.World, id);
                string size = GameText.MatureSize(entry.matureHeightMeters, entry.matureSpreadMeters);
                // When MatureSize gives null there is nothing to look for, so the size check is
                // skipped.
                if (size != null)
                {
                    // This passes when a named species shows its size or an unnamed one does not;
                    // for example, unnamed with the size present gives true != true, which is
                    // false and fails.
                    test.Check(page.Contains(size) != unnamed, unnamed ? what + ": the unnamed seed's page gives no size" : what + ": the page says “" + size + "”");
                }
                test.Check(page.Contains(PlantStatusColors.Word(entry.Status(test.bootstrap.Site.Region))), what + ": the page says the status");
            }

            internal bool InfoClosed()
            {
                return hud.PlantInfoShownForTest == null;
            }

            internal bool PouchShown()
            {
                return hud.PouchListShown;
            }

            internal bool PouchSettled()
            {
                return hud.PouchListSettled;
            }

            internal bool InfoShowsSpecies()
            {
                return InfoShows(species);
            }

            internal bool PouchHidden()
            {
                return !hud.PouchListShown;
            }

            internal bool IsSpeciesInfoButton(VisualElement e)
            {
                return e is Button && e.name == "plant-info-" + species && OnScreen(e);
            }

            internal bool TooltipNamesLight()
            {
                return hud.TooltipTextForTest?.Contains(light) ?? false;
            }

            internal int StoredCount()
            {
                // A species the bank does not store counts as zero.
                return (int)SeedBench.Stored(controller.SeedBank, species, controller.ServerNowMs);
            }

            internal bool StoredAndSettled()
            {
                // The stored count must be above zero and no work may be pending, so the check
                // waits for the store to be confirmed and not just applied locally.
                return StoredCount() > 0 && controller.Session.Pending.Count == 0;
            }

            internal IEnumerator Press(VisualElement e, string w)
            {
                return test.Act(e, w, false);
            }

            internal bool SeedBankShown()
            {
                return hud.SeedBankShown;
            }

            /// <summary>Says the card is a dialog rather than a full-screen page, then closes it - with a press on the backdrop beside it, or with its ×.</summary>
            internal IEnumerator CloseInfo(string what, bool outside = false)
            {
                VisualElement card = hud.PlantInfoForTest;
                // Screen.width / hud.Panel.scale turns screen pixels into panel points; the card
                // must be at least SwayPopLimit points narrower than the panel to count as a
                // dialog.
                test.Check(card != null && card.worldBound.width < Screen.width / hud.Panel.scale - SwayPopLimit, string.Format("{0}: the card is a dialog, not a full-screen page ({1:0} pt wide)", what, card?.worldBound.width));
                // The card's parent is taken as the backdrop, and is used only when an outside
                // press is asked for.
                VisualElement backdrop = outside ? card?.parent : null;
                if (backdrop != null)
                {
                    // The press point lies halfway between the backdrop's left edge and the card's
                    // left edge, level with the card's centre; for example, with a backdrop
                    // starting at x 0 and a card starting at x 100, it falls at x 50.
                    Vector2 beside = new Vector2((backdrop.worldBound.xMin + card.worldBound.xMin) / 2f, card.worldBound.center.y);
                    // Picking that point must return the backdrop itself, which proves that
                    // nothing else covers it and that the press will reach the backdrop.
                    test.Check(backdrop.panel.Pick(beside) == backdrop, what + ": the backdrop beside the card takes a press (" + backdrop.panel.Pick(beside)?.name + ")");
                    if (test.playTouch)
                    {
                        // The touch tap waits until the card reports closed, while the mouse path
                        // sends a synthetic down and up straight to the backdrop at local
                        // coordinates.
                        yield return test.TapInterface(backdrop, what + ": outside the card", false, false, beside, () => hud.PlantInfoShownForTest == null);
                    }
                    else
                    {
                        InterfaceClick.Pointer(backdrop, UnityEngine.EventType.MouseDown, backdrop.WorldToLocal(beside), 1);
                        InterfaceClick.Pointer(backdrop, UnityEngine.EventType.MouseUp, backdrop.WorldToLocal(beside), 1);
                    }
                }
                else
                {
                    // Without an outside press, the close button is found by its "dialog-x" class
                    // inside the card.
                    yield return test.Act(card?.Q<Button>(null, "dialog-x"), what + ": ×", false);
                }
                // A few frames pass before the final check, so that the close can take effect.
                yield return Frames(5);
                test.Check(hud.PlantInfoShownForTest == null, what + ": " + (outside ? "a press outside the card" : "the ×") + " closes it");
            }

            internal IEnumerator Capture(string name)
            {
                // Captures are taken only outside batch mode, and only when the launch arguments
                // ask for them.
                if (!Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures"))
                {
                    yield return test.SaveWindow("plantinfo-" + layout + "-" + name);
                }
            }
        }

        /// <summary>The checks shared by the tutorial's win and the shade its trees cast.</summary>
        private sealed class TutorialWinContext
        {
            public SiteController controller;
            public Hud hud;
            public JObject probe;
            public SiteData site;
            public List<string> yard;
            public string expected;

            internal bool WonAndSettled()
            {
                Tutorial tutorial = controller.Tutorial;
                // The tutorial may be null, and it counts as won only when it is not on hold and
                // nothing is pending, so the win has been confirmed.
                return tutorial != null && tutorial.Won && !tutorial.Hold && controller.Session.Pending.Count == 0;
            }

            internal bool WinShown()
            {
                return hud.WinShownForTest;
            }

            internal bool NoTreesIn(string hex)
            {
                // A cell with no entries passes, since All on an empty sequence is true.
                return SiteRules.Entries(WorldCells.Hex(controller.World, hex)).All(e => e.Item1 != "tree");
            }

            internal bool Catalogued(string id)
            {
                return controller.Catalog.Get(id) != null;
            }

            internal bool NothingPending()
            {
                return controller.Session.Pending.Count == 0;
            }

            /// <summary>The share of points within three steps of the cell's centre that get no light.</summary>
            internal double UnlitShare(string hex)
            {
                // Every probe uses the same step time, so all points are measured against a single
                // moment.
                long time = WorldAnchors.StepTime(controller.World);
                int dark = 0;
                int tried = 0;
                // Only offsets inside the circle dx² + dz² ≤ 9 count, which gives 29 points spaced
                // 1.1 apart, reaching up to 3.3 from the centre.
                for (int dx = -3; dx <= 3; dx++)
                {
                    for (int dz = -3; dz <= 3; dz++)
                    {
                        if (dx * dx + dz * dz <= 9)
                        {
                            // The same probe object is reused, with only its position overwritten
                            // on each pass, so any other fields it carries stay the same for every
                            // point.
                            probe["position"] = new JObject { ["x"] = dx * 1.1, ["z"] = dz * 1.1 };
                            tried++;
                            if (ForestShade.Of(controller.World, site, controller.Catalog, hex, probe, time, null).Item2 <= 0d)
                            {
                                dark++;
                            }
                        }
                    }
                }
                if (tried != 0)
                {
                    // For example, 8 dark points out of 29 give about 0.28.
                    return (double)dark / tried;
                }
                return 0d;
            }

            /// <summary>Whether a tree the player planted in the cell is suppressed or gets no light.</summary>
            internal bool HasShadedTree(string hex)
            {
                long time = WorldAnchors.StepTime(controller.World);
                // A tree counts unless preExisting is true; a missing preExisting field casts to
                // null and so counts as planted. It qualifies if suppressedAt is present, or if
                // its own shade reading gives no light.
                return SiteRules.Entries(WorldCells.Hex(controller.World, hex)).Any(e =>
                    e.Item1 == "tree"
                    && (bool?)e.Item2["preExisting"] != true
                    && (e.Item2["suppressedAt"] != null || ForestShade.Of(controller.World, site, controller.Catalog, hex, e.Item2, time, null).Item2 <= 0d));
            }

            internal int NeighboursWithTrees(string hex)
            {
                // This counts the cell's neighbours that are in the yard and hold at least one
                // tree.
                return site.CellsByIndex[hex].neighbors.Count(InYardWithTrees);
            }

            internal bool InYardWithTrees(string n)
            {
                return yard.Contains(n) && !NoTreesIn(n);
            }

            internal bool SelectionHasTreeInDeepShade()
            {
                // The selection is read through a freshly built view model, so the check sees what
                // the player would see; with nothing selected, the result is false.
                SelectionView selection = SiteViewModel.Build(controller).Selection;
                if (selection == null)
                {
                    return false;
                }
                return selection.Groups.SelectMany(g => g.Residents).Any(r => r.Slot == "tree" && r.ShadeSpeed <= 0d);
            }

            internal bool CoachSays()
            {
                // The coach line must equal the expected text exactly.
                return hud.CoachLine == expected;
            }
        }

        private sealed class CellTreesCheck
        {
            public string hex;
            public TutorialWinContext tutorial;

            internal bool ClearedAndSettled()
            {
                // Both conditions wait for pending work to clear, so the tree state they read is
                // the confirmed one.
                return tutorial.controller.Session.Pending.Count == 0 && tutorial.NoTreesIn(hex);
            }

            internal bool PlantedAndSettled()
            {
                return tutorial.controller.Session.Pending.Count == 0 && !tutorial.NoTreesIn(hex);
            }
        }

        private sealed partial class SeedListContext
        {
            public SiteController controller;
            public PlayerSelfTest test;
            public SiteData.Cell hex;
            public int expected;
            public List<string> trees;
            public List<int> counts;
            public Hud hud;
            public HashSet<VisualElement> listened;
            public EventCallback<ClickEvent> listen;
            public bool windowed;
            public string clickedSpecies;
        }
    }
}
