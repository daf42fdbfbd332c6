/*
 * Nested helpers that hold the state for PlayerSelfTest's coroutine checks and expose small
 * predicates for them to wait on. The probe classes pair a scope with one value and answer a
 * single yes/no question. HexBarTaps taps a part of the Hex Info bar through the owner, uses
 * FoldWatch to wait for the fold to flip, and then checks the fold, the arrow, the selection and
 * the coach chip. RazeTaps finds the raze button again on every use and reports filter and
 * plant-job state. GlobeGestures converts page points to screen pixels and globe anchors, and
 * TreeHoldScene frames the site camera and searches a cell for a free drag spot.
 */
namespace Torlavex.Play
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json.Linq;
    using Torlavex.CameraControl;
    using Torlavex.Globe;
    using Torlavex.Net;
    using Torlavex.Presentation;
    using Torlavex.UI;
    using Torlavex.World;
    using UnityEngine;
    using UnityEngine.UIElements;

    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Whether a species is confirmed as planted on the scope's tree.</summary>
        private sealed class PlantedProbe
        {
            public string species;
            public PlayerSelfTest site;
            public SiteData.Cell tree;

            /// <summary>
            /// Asks the site whether this species is confirmed on the scope's tree, so it can serve
            /// directly as a wait condition.
            /// </summary>
            internal bool Planted()
            {
                return site.PlantedConfirmed(tree, species);
            }
        }

        /// <summary>Whether a spur line is drawn, and whether it is gone again.</summary>
        private sealed class SpurProbe
        {
            public string spurLine;
            public PlayerSelfTest site;
            public SiteController controller;
            public SiteData.Cell spur;

            internal bool SpurShown()
            {
                return site.Segments().Contains(spurLine);
            }

            internal bool SpurGone()
            {
                // Both parts must hold: the line is no longer drawn and the spur's index is no
                // longer a post, so clearing the drawing alone does not count as gone.
                return !site.Segments().Contains(spurLine) && !controller.IsPost(spur.index);
            }
        }

        /// <summary>Taps on the parts of the Hex Info bar and what each tap must do.</summary>
        private sealed class HexBarTaps
        {
            public SiteController controller;
            public Hud hud;
            public string what;
            public VisualElement arrow;
            /// <summary>
            /// Counts taps on the arrow; only the first arrow tap is photographed before and after.
            /// </summary>
            public int shots;
            public PlayerSelfTest owner;
            public string slug;
            public VisualElement bar;
            public string selection;
            /// <summary>
            /// Stays null until a tap first opens Hex Info while a tutorial runs, and every later
            /// opening is compared with that first value.
            /// </summary>
            public bool? oneLineAtOpen;

            internal string SelectionKey()
            {
                // Sorts the selected indices so the key does not depend on selection order; a
                // selection of 7 and 3 gives "3,7".
                return string.Join(",", controller.Selection.OrderBy(i => i));
            }

            internal bool MissionUnfolded()
            {
                return !hud.Frame5MissionFoldedForTest;
            }

            internal IEnumerator TapPart(VisualElement part, string name, string state)
            {
                // Captures the fold state before the tap, so Toggled reports any change made by
                // this tap.
                var watch = new FoldWatch { taps = this, folded = hud.Frame5HexFoldedForTest };
                string label = "the Hex Info bar's " + name + " (" + what + "; Hex Info " + (watch.folded ? "closed" : "open") + ", " + state + ")";
                // Because of short-circuiting, shots only increments for arrow taps, and the
                // post-increment makes this true only on the very first one.
                bool firstArrowTap = part == arrow && shots++ == 0;
                if (firstArrowTap) yield return owner.Snapshot("hexbar-" + slug + "-1-before-arrow-tap");
                // Taps at the centre of the part's world bounds and hands over watch.Toggled as
                // the condition for the tap.
                yield return owner.TapInterface(bar, label, false, true, part.worldBound.center, watch.Toggled);
                yield return WaitFor(watch.Toggled, 3f);
                // A forced refresh plus six frames lets the layout settle before the fold and
                // arrow are read.
                hud.ForceRefresh();
                yield return Frames(6);
                if (firstArrowTap) yield return owner.Snapshot("hexbar-" + slug + "-2-after-arrow-tap");
                // The label and the opens/closes wording come from the pre-tap state, so the
                // message names what the tap was expected to do.
                owner.Check(hud.Frame5HexFoldedForTest != watch.folded, "a tap on " + label + " " + (watch.folded ? "opens" : "closes") + " it");
                // The arrow must point up exactly when Hex Info is open.
                owner.Check(Hud.Frame5ArrowUpForTest(arrow) == !hud.Frame5HexFoldedForTest, "after a tap on " + label + ", the bar's arrow points " + (hud.Frame5HexFoldedForTest ? "down" : "up") + " (" + hud.PlantListRoomForTest + ")");
                // Tapping the bar must not change the selection captured before the taps, and the
                // plant display must remain shown.
                owner.Check(SelectionKey() == selection && hud.PlantDisplayShown, "after a tap on " + label + ", the hex stays selected and Hex Info shows (" + selection + ", then " + SelectionKey() + ")");
                // The chip wording is only checked on taps that opened the bar while a tutorial is
                // active.
                if (watch.folded && !hud.Frame5HexFoldedForTest && controller.Tutorial != null)
                {
                    if (oneLineAtOpen.HasValue)
                    {
                        bool atOpen = oneLineAtOpen.Value;
                        owner.Check(hud.CoachOneLineForTest == atOpen, "after a tap on the Hex Info bar, Aunty's chip keeps her words as at the first opening (" + label + "; " + (atOpen ? "on one line" : "whole") + " at first; " + hud.PlantListRoomForTest + ")");
                    }
                    else
                    {
                        oneLineAtOpen = hud.CoachOneLineForTest;
                    }
                }
            }
        }

        /// <summary>Whether the Hex Info fold has changed since the tap began.</summary>
        private sealed class FoldWatch
        {
            public bool folded;
            public HexBarTaps taps;

            internal bool Toggled()
            {
                // Compares the live fold state with the value captured when the tap began.
                return taps.hud.Frame5HexFoldedForTest != folded;
            }
        }

        /// <summary>Taps on the raze control and what the site must show after them.</summary>
        private sealed class RazeTaps
        {
            public VisualElement raze;
            public PlayerSelfTest owner;
            public Hud hud;
            public SiteController controller;
            /// <summary>
            /// Supplied by the caller; NotPlanted simply negates it.
            /// </summary>
            public Func<bool> planted;
            public string filter;

            internal VisualElement RazeButton()
            {
                // Searches again on every call and stores the result in raze, so the field is null
                // while the button is not shown.
                return raze = owner.Element(e => e is Button && e.name == "frame-raze");
            }

            internal bool RazeButtonShown()
            {
                return RazeButton() != null;
            }

            internal bool FilterIsAll()
            {
                return controller.RazeFilter == "all";
            }

            internal bool NotPlanted()
            {
                return !planted();
            }

            internal bool AccountFilterMatches()
            {
                return controller.AccountRazeFilter == filter;
            }

            internal bool NoPlantJobRunning()
            {
                return !controller.Jobs.Handles.Any(PlantJobRunning);
            }

            internal bool PlantJobRunning(JobHandle h)
            {
                // A job counts only if its verb is Plant and it is running at the controller's
                // server time.
                return h.Verb == JobVerb.Plant && h.RunningAt(controller.ServerNowMs);
            }

            internal IEnumerator TapRaze(string what)
            {
                // Taps whatever RazeButton finds at that moment, with no point or wait condition,
                // then refreshes and waits five frames.
                yield return owner.TapInterface(RazeButton(), what, false, false, null, null);
                hud.ForceRefresh();
                yield return Frames(5);
            }
        }

        /// <summary>Whether a shown button other than the "all" one overlaps a box.</summary>
        private sealed class OverlapProbe
        {
            public Button all;
            public Rect box;

            internal bool Overlaps(Button b)
            {
                // Only shown buttons count, excluding those with the verb-gear class and the "all"
                // button itself. Hidden buttons return false even if their bounds overlap the box.
                if (Frame5Shows(b) && !b.ClassListContains("verb-gear") && b != all)
                {
                    return b.worldBound.Overlaps(box);
                }
                return false;
            }
        }

        /// <summary>Maps page points onto the screen and the globe for scripted gestures.</summary>
        private sealed class GlobeGestures
        {
            public float scale;
            public GlobeController input;
            public GameDirector director;
            public VisualElement card;
            public IPanel cardPanel;
            public VisualElement glassCard;

            internal Vector2 ToScreen(Vector2 css)
            {
                // Scales the page point and flips y, because screen y grows upward while page y
                // grows downward. With scale 2 and a screen height of 1000, page point (10, 50)
                // becomes (20, 900).
                return new Vector2(css.x * scale, Screen.height - css.y * scale);
            }

            internal Vector2 ToScreenDelta(Vector2 css)
            {
                // A delta has no origin, so only the y sign flips and no screen height is added.
                return new Vector2(css.x * scale, -css.y * scale);
            }

            internal GlobeMath.Anchor? AnchorAt(Vector2 css)
            {
                // Null whenever GlobeMath.ZoomAnchor finds no ground under the point's Earth NDC
                // for the current distance, aspect and orientation.
                return GlobeMath.ZoomAnchor(input.EarthNdc(css), director.Globe.Distance, input.Aspect, director.Globe.Orientation);
            }

            internal Vector2 ToCss(GlobeMath.Anchor ground)
            {
                var projected = input.Project(ground.lat, ground.lon, false);
                // Maps the projected pair from -1..1 into viewport units, flipping y. Projected
                // (0, 0) lands at the viewport centre, and (-1, 1) lands at the top-left corner
                // (0, 0).
                return new Vector2((projected.Item1 + 1f) / 2f * input.ViewportWidth, (1f - projected.Item2) / 2f * input.ViewportHeight);
            }

            internal bool CardShown()
            {
                // The card counts as shown only once intro-hidden is gone and it has faded in to
                // at least 0.99 opacity.
                return !card.ClassListContains("intro-hidden") && card.resolvedStyle.opacity >= 0.99f;
            }

            internal bool OnGlassCard(Vector2 css)
            {
                Vector2 screen = ToScreen(css);
                // Flipping y back undoes ToScreen's flip, so the panel receives the scaled
                // top-origin point. The loop walks up from the picked element: a Button reached
                // before the glass card means false, reaching the glass card means true, and
                // nothing picked means false.
                for (VisualElement e = cardPanel.Pick(RuntimePanelUtils.ScreenToPanel(cardPanel, new Vector2(screen.x, Screen.height - screen.y))); e != null; e = e.parent)
                {
                    if (e is Button) return false;
                    if (e == glassCard) return true;
                }
                return false;
            }

            internal bool Blocked(Vector2 css)
            {
                return input.ScreenPointBlocked(ToScreen(css));
            }

            internal bool SpinDone()
            {
                // The spin counts as done as soon as the globe input stops flinging.
                return !input.Flinging;
            }
        }

        /// <summary>The site, camera and tree a tree-hold run works on.</summary>
        private sealed partial class TreeHoldScene
        {
            public int shot;
            public PlayerSelfTest owner;
            public string layout;
            public InterfaceLayout.Profile? device;
            public Hud hud;
            public SiteCameraController camera;
            public SiteController controller;
            /// <summary>
            /// Set as a side effect of TreeSettled; IsTree, IsTreeResident and the other tree
            /// helpers compare against whatever it last found.
            /// </summary>
            public string tree;
            public SiteData.Cell cell;
            public string dragMisses;
            /// <summary>
            /// backTarget, backDistance and index are not read by the helpers here.
            /// </summary>
            public Vector3 backTarget;
            public float backDistance;
            public int index;

            internal VisualElement NamedButton(string name)
            {
                return owner.Element(e => e is Button && e.name == name);
            }

            internal IEnumerator FrameOnCell(SiteData.Cell at, float distance)
            {
                // Aims one unit above the ground at the cell centre, with pitch 0.9.
                return FrameAt(SiteFrame.ToUnity(at.x, owner.bootstrap.GroundY(at.x, at.z) + 1f, at.z), distance, 0.9f);
            }

            internal IEnumerator FrameAt(Vector3 target, float distance, float pitch)
            {
                // Starts the move, then polls every three frames until the camera moves no more
                // than 0.01 between polls or five real seconds pass. Real time is used so time
                // scale cannot stall the wait.
                camera.Frame(target, distance, pitch, 0f);
                float deadline = Time.realtimeSinceStartup + 5f;
                Vector3 last = camera.transform.position;
                yield return Frames(3);
                while (Time.realtimeSinceStartup < deadline && Vector3.Distance(last, camera.transform.position) > 0.01f)
                {
                    last = camera.transform.position;
                    yield return Frames(3);
                }
                // An extra half second lets anything that follows the camera catch up after it
                // stops.
                yield return new WaitForSecondsRealtime(0.5f);
            }

            internal bool SlotShown(PouchSlotView p)
            {
                // A pouch slot counts as shown when the frame cell named frame-slot-{Index}
                // exists.
                return owner.FrameCell(string.Format("frame-slot-{0}", p.Index)) != null;
            }

            internal bool FreeCell(SiteData.Cell c)
            {
                // A cell is free when it has no pasture and no goats.
                return c.pasture == null && controller.GoatsInCell(c.index) == 0;
            }

            internal bool PlantJobRunning()
            {
                return controller.Jobs.Handles.Any(h => h.Verb == JobVerb.Plant && h.RunningAt(controller.ServerNowMs));
            }

            internal bool TreeSettled()
            {
                // Stores the first confirmed plant id in tree. Settled also needs an empty pending
                // queue and no running plant job.
                return (tree = owner.ConfirmedPlantIds(cell).FirstOrDefault()) != null && controller.Session.Pending.Count == 0 && !PlantJobRunning();
            }

            internal bool IsTree((string, float, float, float, float) shape)
            {
                return shape.Item1 == tree;
            }

            internal Vector2 TreeOnScreen()
            {
                // LINQ First throws if no touch shape carries the tree's id, so this needs a
                // settled tree.
                var shape = controller.TouchPlantShapes(cell).First(IsTree);
                return owner.OnPlant(shape.Item2, shape.Item3, shape.Item4);
            }

            internal Vector2 TreePosition()
            {
                JToken position = SiteRules.Residents(WorldCells.Hex(owner.World, cell.index)).First(IsTreeResident)["position"];
                // A missing position, x or z reads as zero.
                return new Vector2(((float?)position?["x"]).GetValueOrDefault(), ((float?)position?["z"]).GetValueOrDefault());
            }

            internal bool IsTreeResident(JObject p)
            {
                return (string)p["id"] == tree;
            }

            /// <summary>
            /// Tries 36 places: three reaches as fractions of the apothem, times twelve directions
            /// 30 degrees apart starting at turn. Step 3 with turn 0 gives angle π/2 and an offset
            /// of (0, apothem × reach). The first place that passes every test wins.
            /// </summary>
            internal (Vector2 Screen, Vector2 Offset)? DragSpot(Vector2 from, float turn, float apart = 30f)
            {
                float apothem = owner.Apothem(cell);
                int offHex = 0;
                int underInterface = 0;
                int nearTree = 0;
                foreach (float reach in new[] { 0.6f, CloseLookDown, WallStartMeters })
                {
                    for (int step = 0; step < 12; step++)
                    {
                        float angle = turn + step * Mathf.PI / 6f;
                        Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * apothem * reach;
                        Vector3 screen = camera.GetComponent<UnityEngine.Camera>().WorldToScreenPoint(SiteFrame.ToUnity(cell.x + offset.x, owner.bootstrap.GroundY(cell.x + offset.x, cell.z + offset.y), cell.z + offset.y));
                        var point = new Vector2(screen.x, screen.y);
                        // Rejects points behind the camera (screen z ≤ 0) and points whose picked
                        // cell is a different one.
                        if (screen.z <= 0f || controller.CellAt(point)?.index != cell.index)
                        {
                            offHex++;
                        }
                        else if (hud.InterfaceAt(point))
                        {
                            underInterface++;
                        }
                        else if (Vector2.Distance(point, from) < apart || Vector2.Distance(offset, TreePosition()) < 1f)
                        {
                            nearTree++;
                        }
                        else
                        {
                            return (point, offset);
                        }
                    }
                }
                // On failure the counts explain why each place was rejected, and the method
                // returns null.
                dragMisses = string.Format("of 36 places: {0} off the hex, {1} under the interface, {2} too near the tree", offHex, underInterface, nearTree);
                return null;
            }

            internal Vector2 TreeOffset()
            {
                if (!controller.View.PlantExtent(tree, null, out Vector3 centre, out float across, out float high))
                {
                    // A NaN pair signals no extent, and every comparison against NaN is false, so
                    // callers must test for it.
                    return new Vector2(float.NaN, float.NaN);
                }
                var ground = SiteFrame.FromUnity(centre);
                // Gives the plant's centre as a ground offset from the cell centre.
                return new Vector2(ground.Item1 - cell.x, ground.Item2 - cell.z);
            }

            internal bool FocusDimmed()
            {
                // Needs the camera to have finished guiding and the dim to be full; FocusClear
                // needs the dim at zero.
                return !camera.Guiding && MoveFocusDim.Amount >= 1f;
            }

            internal Vector2 Viewport(SiteData.Point p)
            {
                // The Vector3 result is narrowed to Vector2, so the depth value is dropped.
                return UnityEngine.Camera.main.WorldToViewportPoint(SiteFrame.ToUnity(p, owner.bootstrap.GroundY(p.x, p.z)));
            }

            internal bool FocusClear()
            {
                return !camera.Guiding && MoveFocusDim.Amount <= 0f;
            }

            internal IEnumerator FrameOnTree()
            {
                var shape = controller.TouchPlantShapes(cell).First(IsTree);
                float x = shape.Item2;
                float z = shape.Item3;
                // Frames one unit above the tree's touch-shape position, at distance 16.
                yield return FrameAt(SiteFrame.ToUnity(x, owner.bootstrap.GroundY(x, z) + 1f, z), 16f, 0.9f);
            }

            internal bool IsTreeRow((string, string, bool) row)
            {
                return row.Item1 == tree;
            }

            internal bool HoldMenuShown()
            {
                return hud.HoldMenuShown;
            }

            internal bool IsSheetSubject((VisualElement, VisualElement, Hud.SheetSide) sheet)
            {
                // Accepts the done box or the plant display depending on Hud.Frame5, otherwise
                // only the row named frame-row-{index}.
                if (!(sheet.Item2?.name == (Hud.Frame5 ? "frame5-done-box" : "frame-plant-display")))
                {
                    return sheet.Item2?.name == string.Format("frame-row-{0}", index);
                }
                return true;
            }

            internal bool NothingPending()
            {
                return controller.Session.Pending.Count == 0;
            }

            internal bool NotTree(string id)
            {
                return id != tree;
            }

            internal bool HasOldTree(SiteData.Cell c)
            {
                // Cells with goats never count. Otherwise any tree entry whose preExisting flag is
                // true qualifies, and a missing flag counts as false.
                if (controller.GoatsInCell(c.index) == 0)
                {
                    return SiteRules.Entries(WorldCells.Hex(owner.World, c.index)).Any(e => e.Item1 == "tree" && (bool?)e.Item2["preExisting"] == true);
                }
                return false;
            }

            internal (SiteData.Cell, List<(string, float, float, float, float)>) WithShapes(SiteData.Cell c)
            {
                return (c, controller.TouchPlantShapes(c).ToList());
            }

            internal bool SingleTreeCannotMove((SiteData.Cell, List<(string, float, float, float, float)>) entry)
            {
                // Matches cells with exactly one touch shape whose tree the controller reports a
                // move problem for.
                return entry.Item2.Count == 1 && controller.MoveTreeProblem(entry.Item1, entry.Item2[0].Item1, null) != null;
            }
        }
    }
}
