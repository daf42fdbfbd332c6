/*
 * Drives the self-test's checks and captures through small helper objects, each holding the
 * references one group of checks needs, such as the controller, HUD, overlay, camera or site data.
 * The iterator methods run as coroutines. They advance the game by pressing keys, moving the
 * mouse, clicking interface elements or sending dev actions, then wait a few frames so the HUD and
 * world catch up. The bool methods are predicates that read HUD test hooks, tutorial state and
 * site cells, and they are handed to waits and checks as delegates. CaptureScene fixes the
 * lighting hour, forces mark looks and saves window captures when a launch argument asks for them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class PouchAndStumpSteps
        {
            public PlayerSelfTest test;

            public SiteController controller;
            public Torlavex.UI.Hud hud;
            public bool windowed;

            // Where a row stands among the plant rows shown, -1 when it is not listed.
            int RowIndex(string key) => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(hud.PlantRowsShown, r => r.Key)).IndexOf(key);

            /// <summary>
            /// Refreshes the HUD and waits three frames. It then presses the right bracket key at
            /// most three times, stopping as soon as RowIndex gives a non-negative result for key. If
            /// key appears after the second press, only two presses happen. If it never appears,
            /// the method ends silently after three presses, so the caller must check the outcome
            /// itself.
            /// </summary>
            internal IEnumerator PressUntilListed(string key)
            {
                hud.ForceRefresh();
                yield return Frames(3);
                for (int tries = 0; tries < 3 && RowIndex(key) < 0; tries++)
                {
                    yield return test.Press(Key.RightBracket);
                }
            }

            internal IEnumerator PickPouchCard(int index)
            {
                // In a windowed run the mouse is only moved over the card's panel centre and no
                // click is sent here. Otherwise the Plant verb is pointed at the card index
                // directly through the controller. Both paths then wait six frames.
                if (windowed)
                {
                    yield return test.MoveMouse(test.PanelCenter(hud.PouchCardForTest(index)));
                }
                else
                {
                    controller.PointVerb(new System.Nullable<Verb>(Verb.Plant), index);
                }

                yield return Frames(6);
            }

            internal IEnumerator ClickElement(UnityEngine.UIElements.VisualElement element)
            {
                // A null element is recorded as a failed check and nothing is clicked.
                if (element == null)
                {
                    test.Check(false, "the element to click shows");
                    yield break;
                }

                // Windowed runs click through test.Click at the element's panel centre and return
                // without the two-frame wait that the synthetic path uses.
                if (windowed)
                {
                    yield return test.Click(test.PanelCenter(element));
                    yield break;
                }

                // Otherwise a synthetic click is sent with no modifiers and a count of one. A null
                // result is logged as a failure, together with the reason InterfaceClick.WhyNot
                // gives for that element.
                if (InterfaceClick.Click(element, EventModifiers.None, 1) == null)
                {
                    test.Check(false, $"a click reaches [{InterfaceClick.WhyNot(element)}]");
                }

                yield return Frames(2);
            }

            internal IEnumerator ShootStump(string name, float back, float tilt = 0.14f)
            {
                // When a stump top is known, the camera is placed back units from it along the
                // CloseLookDown heading in site coordinates.
                if (test.stumpTop.HasValue)
                {
                    UnityEngine.Vector3 top = test.stumpTop.GetValueOrDefault();
                    (float x, float z) = SiteFrame.FromUnity(top);
                    float far = x + UnityEngine.Mathf.Sin(CloseLookDown) * back;
                    float inward = z + UnityEngine.Mathf.Cos(CloseLookDown) * back;
                    // The camera sits ClickRiseRatio above the ground sampled at its own position,
                    // not above the stump.
                    float ground = test.bootstrap.GroundY(far, inward) + ClickRiseRatio;
                    // Pitch is the angle from the stump top up to the camera plus tilt. For
                    // example, a height difference of 2 over a back of 4 gives Atan2(2, 4), about
                    // 0.46 radians, and the default tilt raises it to about 0.60.
                    test.bootstrap.CameraController.Frame(SiteFrame.ToUnity(far, ground, inward), 3f, UnityEngine.Mathf.Atan2(ground - top.y, back) + tilt, CloseLookDown);
                    yield return Frames(SwayMaskLayer);
                }

                // The window shot is taken even when no stump top is set, from wherever the camera
                // already is.
                yield return test.WindowShot(name);
            }
        }

        /// <summary>
        /// Wait predicate that turns true once the growth value read from area.Kiawe() reaches next.
        /// </summary>
        private sealed class GrowthWait
        {
            public int next;
            public PouchAndStumpSteps outer;
            public Area area;

            /// <summary>
            /// A missing plant or growth field makes the comparison null, which reads as false.
            /// </summary>
            internal bool Reached() => (int?)area.Kiawe()?["growth"] >= next;

            internal bool ReachedGrowth()
            {
                // The cast gives null when area.Kiawe() returns null or the growth entry is missing
                // or null.
                int? growth = (int?)area.Kiawe()?["growth"];
                // A missing growth never counts as reached, even when next is zero or below. With
                // next 3, a growth of 2 gives false and a growth of 3 gives true.
                return growth.GetValueOrDefault() >= next && growth.HasValue;
            }
        }

        /// <summary>
        /// Predicate for pouch slots whose species equals the stored species under ordinal string
        /// equality.
        /// </summary>
        private sealed class SpeciesMatch
        {
            public string species;
            internal bool IsSpecies(Torlavex.Presentation.PouchSlotView p)
            {
                return p.Species == species;
            }
        }

        /// <summary>
        /// Shared state for the edge-planting checks: the edge cell, the cell planted earlier, and
        /// the controller, HUD and tutorial data they read.
        /// </summary>
        private sealed class EdgeChecks
        {
            public SiteController controller;
            public PlayerSelfTest test;
            public Torlavex.World.SiteData.TutorialData site;
            public Torlavex.UI.Hud hud;
            public Torlavex.World.SiteData.Cell edge;
            public Torlavex.World.SiteData.Cell planted;
            /// <summary>
            /// A hex is plantable only when any tutorial does not lock it, the site has a cell for
            /// it, and the planting rules report no blocker or only "occupied". Hexes that already
            /// hold something therefore still pass.
            /// </summary>
            internal bool Plantable(string hex)
            {
                Tutorial t = controller.Tutorial;
                if (t == null || !t.Locked(hex, null))
                {
                    Torlavex.World.SiteData.Cell cell;
                    if (test.bootstrap.Site.CellsByIndex.TryGetValue(hex, out cell))
                    {
                        string why = SiteRules.PlantingBlocker(cell, WorldCells.Hex(controller.World, hex), false, null);
                        return why == null || why == "occupied";
                    }

                    return false;
                }

                return false;
            }

            internal bool EdgePlantable()
            {
                // Enumerable.All returns true for an empty list, so an edge with no hexes passes
                // this check.
                return System.Linq.Enumerable.All(site.edge, new Func<string, bool>(Plantable));
            }

            internal bool RazeFilterOpen()
            {
                Verb? filter = hud.FilterMenuVerb;
                // True only when the filter menu verb is Raze; a null verb gives false.
                return filter.GetValueOrDefault() == Verb.Raze && filter.HasValue;
            }

            internal bool SkipsConfirmation()
            {
                return controller.AccountRazeSkipsConfirmation;
            }

            internal bool FilterIsAll()
            {
                return controller.RazeFilter == "all";
            }

            internal Torlavex.World.SiteData.Cell CellOf(string hex)
            {
                return test.bootstrap.Site.CellsByIndex[hex];
            }

            internal float DistanceFromCentre(Torlavex.World.SiteData.Cell cell)
            {
                // Returns the squared pixel distance from the cell's screen position to the screen
                // centre, which ranks cells without a square root. On a 1920 by 1080 screen, a
                // cell at (1000, 540) gives 40 squared, which is 1600.
                return (test.ScreenOf(cell) - new UnityEngine.Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f)).sqrMagnitude;
            }

            internal int EdgeOccupants()
            {
                // Adds the residents of the edge hex to its wild ground cover count, so EdgeEmpty
                // needs both to be zero.
                return System.Linq.Enumerable.Count(SiteRules.Residents(WorldCells.Hex(controller.World, edge.index))) + GroundCoverSlots.WildCover(edge, WorldCells.Hex(controller.World, edge.index)).Count;
            }

            internal bool EdgeEmpty()
            {
                return EdgeOccupants() == 0;
            }

            internal bool EdgePlanted()
            {
                // Counts only what PlayerPlantsIn reports for the edge hex, unlike EdgeOccupants.
                return test.PlayerPlantsIn(edge.index) > 0;
            }

            internal Torlavex.World.SiteData.Cell CellAt(string hex)
            {
                return test.bootstrap.Site.CellsByIndex[hex];
            }

            internal bool HasPlayerPlants(Torlavex.World.SiteData.Cell cell)
            {
                return test.PlayerPlantsIn(cell.index) > 0;
            }

            internal float CentreDistance(Torlavex.World.SiteData.Cell cell)
            {
                return (test.ScreenOf(cell) - new UnityEngine.Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f)).sqrMagnitude;
            }

            /// <summary>
            /// True once the earlier planted cell holds no player plants.
            /// </summary>
            internal bool PlantedCleared()
            {
                return test.PlayerPlantsIn(planted.index) == 0;
            }

            internal string GoalText(TutorialGuide.YardGoal goal)
            {
                return hud.GoalRowTextForTest(goal);
            }

            internal bool ConfirmsRaze()
            {
                // Exact negation of SkipsConfirmation, read from the same account flag at call
                // time.
                return !controller.AccountRazeSkipsConfirmation;
            }
        }

        /// <summary>
        /// Predicates over the HUD's focus hexes, its focus arrow side and the camera's guiding
        /// flag. ArrowShown, ArrowHidden and ArrowGone all treat a side of zero as no arrow.
        /// </summary>
        private sealed class FocusChecks
        {
            public Torlavex.UI.Hud hud;
            public Torlavex.World.SiteData site;
            public Torlavex.CameraControl.SiteCameraController camera;
            internal bool HasFocus()
            {
                return hud.FocusHexesForTest.Count > 0;
            }

            internal Torlavex.World.SiteData.Cell CellOf(string id)
            {
                return site.CellsByIndex[id];
            }

            internal bool ArrowShown()
            {
                return hud.FocusArrowSideForTest != 0;
            }

            internal bool Guiding()
            {
                return camera.Guiding;
            }

            internal bool NotGuiding()
            {
                return !camera.Guiding;
            }

            internal bool ArrowHidden()
            {
                return hud.FocusArrowSideForTest == 0;
            }

            internal bool ArrowGone()
            {
                return hud.FocusArrowSideForTest == 0;
            }
        }

        /// <summary>
        /// Coach-menu predicates. The element name to match depends on test.playTouch.
        /// </summary>
        private sealed class CoachMenuChecks
        {
            public Torlavex.CameraControl.SiteCameraController camera;
            public PlayerSelfTest test;
            public Torlavex.UI.Hud hud;
            internal bool Guiding()
            {
                return camera.Guiding;
            }

            internal bool NotGuiding()
            {
                return !camera.Guiding;
            }

            internal bool IsCoachMenu(UnityEngine.UIElements.VisualElement e)
            {
                return e.name == (test.playTouch ? "frame-coach-menu" : "coach-menu");
            }

            internal bool DialogOpen()
            {
                return hud.TopDialogForTest != null;
            }

            internal bool MenuDialogShown()
            {
                // Searches the interface for any element with the coach-menu-dialog class;
                // MenuDialogClosed is its exact negation.
                return test.InterfaceElement(new Func<UnityEngine.UIElements.VisualElement, bool>(e => e.ClassListContains("coach-menu-dialog"))) != null;
            }

            internal bool MenuDialogClosed()
            {
                return test.InterfaceElement(new Func<UnityEngine.UIElements.VisualElement, bool>(e => e.ClassListContains("coach-menu-dialog"))) == null;
            }
        }

        /// <summary>
        /// Tutorial predicates that share the overlay marks, controller, HUD and tutorial data.
        /// razeQueuedCheck caches a RazeQueued delegate that QueueCheck fills on first use.
        /// </summary>
        private sealed class TutorialChecks
        {
            public SelectionOverlay marks;
            public SiteController controller;
            public Torlavex.UI.Hud hud;
            public PlayerSelfTest test;
            public Torlavex.World.SiteData.TutorialData site;
            public Func<string, bool> razeQueuedCheck;
            internal bool GuidesExactly(string[] hexes)
            {
                // Sorts both hex lists ordinally before comparing, so order is ignored but
                // duplicates count. Guides b,a match a,b, while a,a does not match a.
                return System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.OrderBy(marks.TutorialGuideHexes, new Func<string, string>(h => h), StringComparer.Ordinal), System.Linq.Enumerable.OrderBy(hexes, new Func<string, string>(h => h), StringComparer.Ordinal));
            }

            internal string GuideList()
            {
                return string.Join(",", marks.TutorialGuideHexes);
            }

            internal bool AtStepThree()
            {
                // With no tutorial, the lifted comparison on a null step is false.
                return controller.Tutorial?.Step >= 3;
            }

            internal bool SeedBarFilling()
            {
                return hud.SeedBarForTest > 0f;
            }

            internal bool NoNativePlant(string hex)
            {
                return !Tutorial.HoldsNativePlayerPlant(controller.World, hex, controller.Catalog, test.bootstrap.Site.Region);
            }

            internal bool OutsideArea(string hex)
            {
                return !site.area2.Contains(hex);
            }

            internal bool NoNativePlantYet(string hex)
            {
                return !Tutorial.HoldsNativePlayerPlant(controller.World, hex, controller.Catalog, test.bootstrap.Site.Region);
            }

            internal bool RazeQueued(string hex)
            {
                // Checked against the job time returned by ShownJobTime.
                return controller.Jobs.RazeQueued(hex, test.ShownJobTime());
            }

            internal string AreaLine(int n)
            {
                // Builds the coach line for n selected area hexes with weeds present, passing
                // playTouch to choose the wording.
                return GameText.TutorialDo("area", new GameText.TutorialSituation {AreaSelected = n, AreaWeeds = true}, test.playTouch);
            }

            internal bool SeedBarShown()
            {
                return hud.SeedBarForTest > 0f;
            }

            internal bool SeedlingLineShown()
            {
                // Compares the coach line exactly, so any change to that game text makes this
                // check fail.
                return hud.CoachLine == "Look, a native seedling sprouted on its own! The land is starting to help.";
            }

            internal bool CoachOpen()
            {
                return !hud.CoachFolded;
            }

            internal bool NoGuides()
            {
                return marks.TutorialGuideHexes.Count == 0;
            }

            internal string EmptyPouchHex()
            {
                // Uses the confirmed world when there is one and falls back to the live world
                // otherwise.
                return TutorialGuide.EmptyPouchSeeds(controller.Tutorial, controller.ConfirmedWorld ?? controller.World, test.bootstrap.Site, controller.Catalog);
            }

            internal bool GuidesEmptyPouch()
            {
                string bareMoundHex = EmptyPouchHex();
                // False when no hex comes back; otherwise true only if that hex is the sole guide.
                return bareMoundHex != null && GuidesExactly(new[] {bareMoundHex});
            }

            internal bool ToolPulsing()
            {
                return PlayerSelfTest.Pulsing(test.ToolButton(Verb.Raze));
            }

            internal bool YardGoalsTicked()
            {
                // Both the Low and Bare yard goals must be ticked.
                return hud.GoalTickedForTest(TutorialGuide.YardGoal.Hexes) && hud.GoalTickedForTest(TutorialGuide.YardGoal.Species);
            }
        }

        /// <summary>
        /// True for an element whose world-space bound centre lies inside box; null elements never
        /// count as inside.
        /// </summary>
        private sealed class BoxCheck
        {
            public UnityEngine.Rect box;
            internal bool InBox(UnityEngine.UIElements.VisualElement c)
            {
                return c != null && box.Contains(c.worldBound.center);
            }
        }

        /// <summary>
        /// True when any row has the given species; an empty row list gives false.
        /// </summary>
        private sealed class RowList
        {
            public System.Collections.Generic.List<Torlavex.Presentation.PlantRowView> rows;
            internal bool Listed(string species)
            {
                return System.Linq.Enumerable.Any(rows, new Func<Torlavex.Presentation.PlantRowView, bool>(r => r.Species == species));
            }
        }

        private sealed class QueueCheck
        {
            public System.Collections.Generic.List<string> blue;
            public PlayerSelfTest.TutorialChecks checks;
            internal bool NoneQueued()
            {
                // Builds the RazeQueued delegate once and stores it on the shared TutorialChecks.
                // The result is true only when no blue hex has a raze queued, so an empty list
                // passes.
                return !System.Linq.Enumerable.Any(blue, checks.razeQueuedCheck ?? (checks.razeQueuedCheck = new Func<string, bool>(checks.RazeQueued)));
            }
        }

        private sealed class ShownRows
        {
            public System.Collections.Generic.List<Torlavex.Presentation.PlantRowView> rows;
            internal bool Shows(string species)
            {
                return System.Linq.Enumerable.Any(rows, new Func<Torlavex.Presentation.PlantRowView, bool>(r => r.Species == species));
            }
        }

        private sealed class GoalMarks
        {
            public TutorialGuide.YardGoal firstGoal;
            public System.Collections.Generic.List<string> bare;
            public System.Collections.Generic.List<string> weedy;
            public PlayerSelfTest.TutorialChecks checks;
            internal bool BareMarked()
            {
                TutorialGuide.YardGoal? goal = checks.hud.MarkedGoalForTest;
                // Requires the HUD to mark the Low goal and the guides to equal the bare hexes
                // exactly.
                return goal.GetValueOrDefault() == TutorialGuide.YardGoal.Hexes && goal.HasValue && checks.GuidesExactly(bare.ToArray());
            }

            internal bool WeedyMarked()
            {
                TutorialGuide.YardGoal? goal = checks.hud.MarkedGoalForTest;
                // Compares only the number of guides with the weedy list, not which hexes they
                // are.
                return goal.GetValueOrDefault() == TutorialGuide.YardGoal.Invasive && goal.HasValue && checks.marks.TutorialGuideHexes.Count == weedy.Count;
            }
        }

        private sealed class FirstGoalMarks
        {
            public System.Collections.Generic.List<string> firstFailing;
            public PlayerSelfTest.GoalMarks goals;
            internal bool FirstMarked()
            {
                TutorialGuide.YardGoal? goal = goals.checks.hud.MarkedGoalForTest;
                // Same pattern for the goal stored as firstGoal, again comparing counts only.
                return goal.GetValueOrDefault() == goals.firstGoal && goal.HasValue && goals.checks.marks.TutorialGuideHexes.Count == firstFailing.Count;
            }
        }

        private sealed class WeedyMarks
        {
            public System.Collections.Generic.List<string> weedy;
            public PlayerSelfTest.TutorialChecks checks;
            internal bool AllMarked()
            {
                // Every weedy hex, and no other hex, must be guided.
                return checks.GuidesExactly(weedy.ToArray());
            }
        }

        private sealed class TurnHalos
        {
            public UnityEngine.UIElements.VisualElement[] turns;
            public PlayerSelfTest test;
            internal bool AllHalosOnTop()
            {
                // True only when HaloOnTop holds for every turn element; an empty array passes.
                return System.Linq.Enumerable.All(turns, test.HaloOnTop);
            }

            internal UnityEngine.UIElements.VisualElement SecondTurn()
            {
                // SecondTurn and MiddleTurn both return the element at index one, which throws
                // when fewer than two turns are stored.
                return turns[1];
            }

            internal UnityEngine.UIElements.VisualElement MiddleTurn()
            {
                return turns[1];
            }
        }

        private sealed class CaptureScene
        {
            public PlayerSelfTest test;
            public SiteController controller;
            public Torlavex.World.SiteLighting lighting;
            public SelectionOverlay overlay;
            public bool touch;
            public Torlavex.World.SiteData site;
            public System.Collections.Generic.List<Torlavex.World.SiteData.Cell> yard;
            internal void SetHour(float hour)
            {
                // advanceTime is switched off before the hour is written and applied.
                lighting.advanceTime = false;
                lighting.hour = hour;
                lighting.Apply();
            }

            internal IEnumerator ShowMarks(bool before)
            {
                GroundMarks.PreviousColoursForTest = before;
                SelectionOverlay selectionOverlay = overlay;
                // The previous desktop look is forced only for before captures on desktop. Touch
                // runs and after captures pass null instead.
                SelectionOverlay.MarkLook? markLook = before && !touch ? SelectionOverlay.PreviousDesktopLook : (SelectionOverlay.MarkLook?)null;
                selectionOverlay.ForceLook(markLook);
                overlay.RebuildMarksForTest();
                // Twenty frames let the rebuilt marks appear. A realtime wait of CloseLookDown
                // seconds follows, which time scale does not affect.
                yield return PlayerSelfTest.Frames(20);
                yield return new WaitForSecondsRealtime(CloseLookDown);
            }

            internal Torlavex.World.SiteData.Cell CellOrNull(string id)
            {
                Torlavex.World.SiteData.Cell cell;
                // CellOrNull and FindCell both return null for an id with no cell, where the
                // indexer in EdgeChecks would throw.
                return !site.CellsByIndex.TryGetValue(id, out cell) ? null : cell;
            }

            internal Torlavex.World.SiteData.Cell FindCell(string id)
            {
                Torlavex.World.SiteData.Cell cell;
                return !site.CellsByIndex.TryGetValue(id, out cell) ? null : cell;
            }

            internal float SpreadFrom(Torlavex.World.SiteData.Cell c)
            {
                // Sums the squared planar distances from c to every yard cell, so the smallest sum
                // marks the most central cell. With yard cells at (0,0) and (2,0), c at (0,0)
                // scores 0 + 4 = 4, while c at (1,0) scores 1 + 1 = 2.
                return System.Linq.Enumerable.Sum(yard, new Func<Torlavex.World.SiteData.Cell, float>(o => (o.x - c.x) * (o.x - c.x) + (o.z - c.z) * (o.z - c.z)));
            }

            internal bool InYard(Torlavex.World.SiteData.Cell c)
            {
                return yard.Contains(c);
            }

            internal IEnumerator Capture(string name)
            {
                // Captures are skipped in batch mode and whenever the -selfTestCaptures launch
                // argument is absent.
                if (Application.isBatchMode || !LaunchArguments.Has("-selfTestCaptures"))
                {
                    yield break;
                }

                yield return test.SaveWindow(name);
            }

            internal IEnumerator ReachStep(int step)
            {
                // The dev action is sent only when the tutorial is not already at the step.
                if (controller.Tutorial?.Step != step)
                {
                    controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = step });
                }

                // Polls once per frame for up to 15 realtime seconds and stops early when the step
                // matches. A null tutorial keeps it waiting until the timeout.
                float timeout = Time.realtimeSinceStartup + 15f;
                while (controller.Tutorial?.Step != step && Time.realtimeSinceStartup < timeout)
                {
                    yield return null;
                }

                // The message includes the actual step, so a timeout shows where the tutorial
                // stopped. A realtime pause of ClickRiseRatio seconds follows.
                test.Check(controller.Tutorial?.Step == step, $"the tutorial is at step {step} ({controller.Tutorial?.Step})");
                yield return new WaitForSecondsRealtime(ClickRiseRatio);
            }
        }
    }
}
