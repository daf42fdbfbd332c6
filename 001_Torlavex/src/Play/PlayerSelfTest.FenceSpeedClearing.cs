/*
 * Provides step coroutines and predicates for the player self-test. The fence steps set the brush
 * and press the Enclose verb. Before acting they snapshot the selection, the plan and the job
 * handles, then compare the jobs that started with the plan and wait for the segments to stand.
 * The speed steps open the gameplay panel to reach the x10 toggle and read server time, job
 * progress and each job row's "paces" array from the world JSON. The clearing helpers score cells
 * by trees, seeds and wild cover, ignoring canopies in the removed set. The small holder classes
 * carry captured values for predicates: a cell to stay away from, an arrow rect, expected graph
 * classes and the director's mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The fence steps: the brush, the Fence button, and the check that the painted hexes get fenced.</summary>
        sealed partial class FenceSteps
        {
            public PlayerSelfTest test;
            public SiteController controller;
            public Torlavex.UI.Hud hud;
            public bool windowed;

            /// <summary>
            /// Turns brush select on with one press if it is off, then presses the same key with
            /// Left Shift held until BrushSize equals size. After three tries it stops without
            /// failing, so an unreachable size is left for the caller to notice.
            /// </summary>
            // The fence segments the world holds, and whether one line of a plan stands among them.
            HashSet<string> BuiltSegments() => new HashSet<string>((controller.World?["fenceSegments"] as Newtonsoft.Json.Linq.JArray)?.Select(s => (string)s) ?? Enumerable.Empty<string>());
            bool LineStands((string, string) line) => BuiltSegments().Contains(SiteRules.SegmentKey(line.Item1, line.Item2));

            internal IEnumerator SetBrush(int size)
            {
                if (!controller.BrushSelect)
                    yield return test.Press((Key)VegShadowPixelStep);
                for (int i = 0; i < 3 && controller.BrushSize != size; i++)
                    yield return test.WithKey(Key.LeftShift, test.Press((Key)VegShadowPixelStep));
            }

            internal IEnumerator ClickFence()
            {
                var button = hud.VerbButton(Verb.Fence);
                // In windowed mode the button is hit by a pointer click at its panel centre;
                // otherwise it goes through ClickInterface.
                if (windowed)
                    yield return test.Click(test.PanelCenter(button));
                else
                    yield return test.ClickInterface(button);
            }

            /// <summary>
            /// act is the caller's coroutine that performs the fence action. Everything compared
            /// afterwards is captured before it runs, so the checks see only what act changed.
            /// </summary>
            internal IEnumerator FenceAround(string how, IEnumerator act, int atLeast = 7)
            {
                var painted = controller.Selection.Count;
                var selection = new HashSet<string>(controller.Selection);
                // The plan is computed up front so its intents and fence lines can be matched
                // against the jobs and segments that appear after act.
                var plan = controller.PlanVerb(Verb.Fence, -1);
                Debug.Log(string.Format("SelfTest: {0}: {1} hexes painted, brush {2}, Fence is {3}; plan \"{4}\" problem \"{5}\", {6} lines to build.", how, painted, controller.BrushSelect ? "on" : "off", controller.FenceVerb, plan.Text, plan.Problem, plan.Intents.Count));
                // A copy of the current handles; a job counts as started only if it is not in this
                // set.
                var before = new HashSet<JobHandle>(controller.Jobs.Handles);
                yield return act;
                yield return Frames(3);

                var started = controller.Jobs.Handles.Where(job => !before.Contains(job)).ToList();
                // Sums Total over every new job, not only fence jobs. For example, 12 planned
                // intents started as one fence job of Total 12 gives 12 and passes; an extra job
                // of Total 3 would give 15 and fail the equality below.
                int lines = started.Sum(job => job.Total);
                Debug.Log(string.Format("SelfTest: {0}: {1} new jobs ({2}); selection {3}; problem \"{4}\".", how, started.Count, string.Join(", ", started.Select(j => string.Format("{0} {1}", j.Verb, j.Total))), controller.Selection.Count, controller.LastProblem));
                // Passes only if at least atLeast hexes were painted (7 by default), the action
                // left the selection unchanged, the verb is Fence, the plan is non-empty with no
                // problem, a fence job started, and the started line count matches the plan.
                test.Check(painted >= atLeast
                    && selection.SetEquals(controller.Selection)
                    && controller.FenceVerb == Verb.Fence
                    && plan.Problem == null
                    && plan.Intents.Count > 0
                    && started.Any(job => job.Verb == JobVerb.Fence)
                    && lines == plan.Intents.Count,
                    string.Format("{0}: the {1} painted hexes are fenced around ({2} lines started of {3} planned; selection kept: {4})", how, painted, lines, plan.Intents.Count, selection.SetEquals(controller.Selection)));

                // Waits up to SwayPopLimit for every planned line to stand. The next check then
                // looks up each segment key independently, so a timeout still ends as a failed
                // check rather than a hang.
                yield return WaitFor(() => plan.FenceLines.All(LineStands), SwayPopLimit);
                test.Check(plan.FenceLines.All(l => BuiltSegments().Contains(SiteRules.SegmentKey(l.Item1, l.Item2))), how + ": the fence around the painted hexes stands");
                yield return test.Press((Key)RibbonPerfCount);
                // Clearing the selection here means the next fence step starts from an empty
                // selection.
                controller.ClearSelection();
                yield return Frames(3);
            }

            internal IEnumerator LookAt(SiteData.Cell place)
            {
                // Clears the selection before framing so nothing painted earlier is carried to the
                // new place.
                controller.ClearSelection();
                test.Frame(place, SwayPopLimit);
                yield return Frames(HudJobsStopAsksAbove);
            }
        }

        sealed class AwayFromCell
        {
            public SiteData.Cell cell;
            public FenceSteps steps;

            internal bool OutsideBrush(SiteData.Cell p)
            {
                // True when the stored cell is not inside the size-9 brush around p.
                return !HexSelection.Brush(p, 9, steps.test.bootstrap.Site).Contains(cell);
            }
        }

        sealed class ArrowCover
        {
            public InterfaceOverlap.Item arrow;
            public Func<InterfaceOverlap.Item, bool> filter;

            internal bool Covers(InterfaceOverlap.Item bar)
            {
                // Only the two rects are compared.
                return OverlapsDeeply(bar.Rect, arrow.Rect);
            }
        }

        sealed class GraphViews
        {
            public string[] expected;
            public GameObject dog;
            public VisualElement root;
            public Hud hud;

            internal int IndexOfExpected(string c)
            {
                // Array.IndexOf gives -1 when c is not among the expected classes.
                return Array.IndexOf(expected, c);
            }

            internal int OrderOf(string c)
            {
                return Array.IndexOf(expected, c);
            }

            internal Vector3? DogPosition()
            {
                // Unity's null check also covers a destroyed GameObject, so this returns null
                // rather than throwing.
                if (dog == null)
                    return null;
                return dog.transform.position;
            }

            internal bool ClassDrawn(string c)
            {
                // Queries elements by class c, with no name filter, and succeeds if any of them is
                // drawn.
                return root.Query(null, c).ToList().Any(e => Drawn(e));
            }

            internal void OpenTrees()
            {
                hud.OpenGraphs("trees");
            }

            internal bool ClassShown(string c)
            {
                return root.Query(null, c).ToList().Any(e => Drawn(e));
            }
        }

        /// <summary>The speed steps: the x10 switch and the pace of a clearing job.</summary>
        sealed class SpeedSteps
        {
            public SiteController controller;
            public PlayerSelfTest test;
            public Hud hud;
            public Toggle speedSwitch;
            public JobHandle raze;
            /// <summary>
            /// onAt, beforeOff and paceAt are server-time milliseconds set by the caller;
            /// SecondPassed, LeftBeforeOff and PaceWaited measure against them.
            /// </summary>
            public long onAt;
            public ProgressLoop loop;
            public float gap;
            public List<string> razeHexes;
            public long beforeOff;
            public long paceAt;

            internal IEnumerator Settle()
            {
                // Gives the session up to 10 seconds to drain its pending requests.
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
            }

            internal long Now()
            {
                return controller.ServerNowMs;
            }

            internal int Seeds(SiteData.Cell cell)
            {
                return SiteRules.CollectByFilter(test.World, cell, "all", controller.Catalog).Seeds;
            }

            internal bool HasLife(SiteData.Cell c)
            {
                // A cell has life when its resident count plus its wild-cover slot count is above
                // zero.
                return SiteRules.Residents(WorldCells.Hex(test.World, c.index)).Count + GroundCoverSlots.WildCover(c, WorldCells.Hex(test.World, c.index)).Count > 0;
            }

            internal bool IsLivePlace(SiteData.Cell c)
            {
                return IsFieldCell(c) && HasLife(c);
            }

            internal bool RazeStarted()
            {
                // True once the raze job shows at least two units done at the current server time.
                return raze.DoneAt(Now()) >= 2;
            }

            internal JArray Paces(JobHandle job)
            {
                // The null-conditional chain makes a missing world, jobs array, matching row or
                // paces field all give null.
                var row = (controller.World?["jobs"] as JArray)?.OfType<JObject>().FirstOrDefault(r => (string)r["id"] == job.Id);
                return row?["paces"] as JArray;
            }

            internal bool RazeHasPaces()
            {
                var paces = Paces(raze);
                return paces != null && paces.Count > 0;
            }

            internal bool SecondPassed()
            {
                return Now() >= onAt + 1000L;
            }

            internal bool LoopCaughtUp()
            {
                // Assigns loop and gap as side effects so the caller can report them after a wait.
                // It is true when the HUD raze loop is busy and Target times Total lies within 5
                // units of the done count: Target 0.5 with Total 40 expects 20, and 23 done gives
                // a gap of 3, which passes. If the loop is missing or idle, gap keeps its old
                // value.
                return (loop = hud.LoopOf(Verb.Raze)) != null && loop.Busy
                    && (gap = Mathf.Abs(loop.Target * raze.Total - raze.DoneAt(Now()))) < 5f;
            }

            internal bool SeedPlace(SiteData.Cell c)
            {
                // A seed place is a field cell outside the raze hexes holding at least one seed.
                return IsFieldCell(c) && !razeHexes.Contains(c.index) && !(Seeds(c) < 1);
            }

            internal bool CompostFast()
            {
                return Materials.CompostSpeed(controller.Session.World) == 10L;
            }

            internal int LeftBeforeOff(JobHandle job)
            {
                // Units still left at the beforeOff time, or 0 for a null job; Total 30 with 12
                // done gives 18.
                return job != null ? job.Total - job.DoneAt(beforeOff) : 0;
            }

            internal JArray RazePaces()
            {
                var row = (controller.World?["jobs"] as JArray)?.OfType<JObject>().FirstOrDefault(job => (string)job["id"] == raze.Id);
                return row?["paces"] as JArray;
            }

            internal bool IsRaze(JObject job)
            {
                return (string)job["id"] == raze.Id;
            }

            internal bool PacedToSecond()
            {
                var paces = RazePaces();
                // Only the last pace entry is inspected, and its itemMs must be exactly 1000.
                return paces != null && paces.Count > 0 && (long)paces[paces.Count - 1]["itemMs"] == 1000L;
            }

            internal bool PaceWaited()
            {
                return Now() >= paceAt + 2200L;
            }

            internal IEnumerator OpenSpeedSwitch()
            {
                hud.DevPanelOpen = true;
                hud.ForceRefresh();
                yield return Frames(5);
                // The toggle button is clicked only when the panel is closed, so an already open
                // panel is left as it is.
                if (!hud.GameplayPanelOpen)
                {
                    yield return test.ClickInterface(test.InterfaceElement(e => e is Button && e.ClassListContains("gameplay-toggle")));
                    yield return Frames(5);
                }
                var panel = hud.PullOutForTest("gameplay").Item1;
                speedSwitch = panel?.Q<Toggle>("action-speed-x10");
                // When the toggle is not found, speedSwitch stays null and the step ends without
                // clicking, leaving the caller to check it.
                if (speedSwitch == null)
                    yield break;
                // The switch is scrolled into view first so that ClickInterface hits a visible
                // element.
                yield return test.ScrollIntoView(speedSwitch);
                yield return test.ClickInterface(speedSwitch);
            }
        }

        sealed class JobRow
        {
            public JobHandle job;

            internal bool IsRow(JObject r)
            {
                return (string)r["id"] == job.Id;
            }
        }

        sealed class DirectorState
        {
            public GameDirector director;

            internal bool OnGlobe()
            {
                // Globe mode counts only once the cover is inactive and no travel is under way;
                // AtSite does not look at the cover.
                return director.Current == GameDirector.Mode.Globe && !director.Cover.Active && !director.Traveling;
            }

            internal bool AtSite()
            {
                return director.Current == GameDirector.Mode.Site && !director.Traveling;
            }
        }

        /// <summary>The clearing steps: where the trees stand, where seeds lie, and which cells are open.</summary>
        sealed partial class Clearing
        {
            public SiteController controller;
            public PlayerSelfTest test;
            /// <summary>
            /// Canopy ids in removed are treated as gone when trees are counted.
            /// </summary>
            public HashSet<string> removed;
            public SiteData site;
            public SiteData.Cell grass;
            public SiteData.Cell soil;
            public HashSet<SiteData.Cell> keep;
            public Func<SiteData.Cell, IEnumerable<SiteData.Cell[]>> triples;
            public Func<SiteData.Cell[], int> score;

            internal IEnumerator Settle()
            {
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
            }

            internal long Now()
            {
                return controller.ServerNowMs;
            }

            internal bool AnyRunning()
            {
                return controller.Jobs.Handles.Any(job => job.RunningAt(Now()));
            }

            internal JToken HexOf(SiteData.Cell c)
            {
                return WorldCells.Hex(test.World, c.index);
            }

            internal int Trees(SiteData.Cell c)
            {
                // Counts the trees listed in the hex's JSON plus the cell's canopies not yet
                // removed; a missing hex or list counts as zero.
                var planted = (HexOf(c)?["plants"]?["trees"] as JArray)?.Count ?? 0;
                var canopies = c.canopies?.Count(id => !removed.Contains(id)) ?? 0;
                return planted + canopies;
            }

            internal bool Kept(string id)
            {
                return !removed.Contains(id);
            }

            internal bool IsWildOnly(SiteData.Cell c)
            {
                return IsOpenCell(c) && Trees(c) == 0 && GroundCoverSlots.WildCover(c, HexOf(c)).Count > 0;
            }

            internal int Seeds(SiteData.Cell c)
            {
                return SiteRules.CollectByFilter(test.World, c, "all", controller.Catalog).Seeds;
            }

            internal bool SeedSpot(SiteData.Cell c)
            {
                // Needs at least one seed on c, and every cell in the size-2 brush around c must
                // be open with no trees but some wild cover.
                return Seeds(c) >= 1 && HexSelection.Brush(c, 2, site).All(IsWildOnly);
            }

            internal bool FarSeedSpot(SiteData.Cell c)
            {
                // Also requires a squared distance from grass above 2500, that is, farther than 50
                // units. It is false while grass is null.
                return grass != null && SquaredDistance(c, grass) > 2500f && Seeds(c) >= 1 && HexSelection.Brush(c, 2, site).All(IsWildOnly);
            }

            internal bool Grove(SiteData.Cell c)
            {
                // A grove cell has no pasture, no infrastructure and trees of its own, and at
                // least three cells of its size-1 brush carry trees.
                if (c.pasture == null && c.infrastructure.Count == 0 && Trees(c) >= 1)
                    return HexSelection.Brush(c, 1, site).Count(HasTree) >= 3;
                return false;
            }

            internal bool HasTree(SiteData.Cell h)
            {
                return Trees(h) >= 1;
            }

            internal int TreesAround(SiteData.Cell c)
            {
                return HexSelection.Brush(c, 1, site).Count(HasTreeNear);
            }

            internal bool HasTreeNear(SiteData.Cell h)
            {
                return Trees(h) >= 1;
            }

            internal bool HasSeeds(SiteData.Cell c)
            {
                return Seeds(c) >= 1;
            }

            internal bool NotSoil(SiteData.Cell c)
            {
                return c != soil;
            }

            internal float AngleFromSoil(SiteData.Cell c)
            {
                // Angle in radians on the x–z plane, in the range -π to π, measured from the soil
                // cell.
                return Mathf.Atan2(c.z - soil.z, c.x - soil.x);
            }

            internal bool Clearable(SiteData.Cell c)
            {
                // A cell can be cleared when it is open and not in keep.
                return !keep.Contains(c) && IsOpenCell(c);
            }

            internal bool Idle()
            {
                return !AnyRunning();
            }

            internal IEnumerable<SiteData.Cell[]> Triples(SiteData.Cell a)
            {
                // Yields ordered paths a–b–c of distinct open cells, where b is in a's brush and c
                // is in b's brush. The same three cells can appear in several orders, and a itself
                // is not checked for openness.
                return HexSelection.Brush(a, 1, site)
                    .Where(b => b != a && IsOpenCell(b))
                    .SelectMany(b => HexSelection.Brush(b, 1, site)
                        .Where(c => c != a && c != b && IsOpenCell(c))
                        .Select(c => new[] { a, b, c }));
            }
        }
    }
}
