/*
 * Self-test helper scopes hold the state and predicates that the player self-test coroutines poll
 * while they drive the game. Each small class bundles the references that one check needs, and its
 * methods serve as wait conditions, LINQ filters or short coroutines. The hex and collect scopes
 * turn site cells into world and screen positions, so a hex can be selected by a mouse drag. The
 * pouch, lines and collect checks read back through the HUD's visual tree and the controller's
 * session, pending queue and job handles. Most conditions require an empty pending queue, so a
 * check only passes after the server has settled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class HexScope
        {
            public PlayerSelfTest test;

            public Torlavex.World.SiteData site;
            // A hex's corner radius.
            public float size;

            /// <summary>
            /// A cell counts as an open patch only when it and every cell of its radius-1 brush
            /// pass IsOpen.
            /// </summary>
            internal bool IsOpenPatch(SiteData.Cell c)
            {
                return IsOpen(c) && HexSelection.Brush(c, 1, site).All(IsOpen);
            }

            /// <summary>
            /// Yields six corners at angles of 30°, 90° and so on up to 330° around the cell,
            /// scaled by size. For k=0 the offset is (0.866·size, 0.5·size). Every corner takes the
            /// ground height at the cell centre, not at its own position.
            /// </summary>
            internal IEnumerable<Vector3> Corners(SiteData.Cell c)
            {
                return Enumerable.Range(0, 6).Select(k => SiteFrame.ToUnity(
                    c.x + Mathf.Cos(k * Mathf.PI / 3f + Mathf.PI / 6f) * size,
                    test.bootstrap.GroundY(c.x, c.z),
                    c.z + Mathf.Sin(k * Mathf.PI / 3f + Mathf.PI / 6f) * size));
            }

            /// <summary>
            /// Saves nothing in batch mode or when the launch lacks -selfTestCaptures, so captures
            /// are opt-in and only run with a visible window.
            /// </summary>
            internal IEnumerator Capture(string name)
            {
                if (Application.isBatchMode || !LaunchArguments.Has("-selfTestCaptures")) yield break;
                yield return test.SaveWindow(name);
            }
        }

        private sealed class ScreenProjection
        {
            public Camera cam;
            public HexScope scope;

            internal Vector3 Project(Vector3 p)
            {
                // Gives screen pixels with z as the distance from the camera, so points behind the
                // camera still return a value.
                return cam.WorldToScreenPoint(p);
            }
        }

        private sealed class ModeScope
        {
            public PlayerSelfTest owner;
            public GameDirector director;

            /// <summary>
            /// Ready means a world is loaded, no loading step is active and a session exists. All
            /// three are required, because a world can be present while loading is still under way.
            /// </summary>
            internal bool WorldReady()
            {
                return owner.bootstrap.View?.World != null && LoadingStatus.Step == null && owner.bootstrap.Session != null;
            }

            /// <summary>
            /// Settled requires Site mode, no travel in progress, an inactive cover and no loading
            /// step before it checks that the world view is loaded.
            /// </summary>
            internal bool SiteSettled()
            {
                if (director.Current == GameDirector.Mode.Site && !director.Traveling && !director.Cover.Active && LoadingStatus.Step == null)
                    return owner.bootstrap.View?.World != null;
                return false;
            }
        }

        private sealed class LightingScope
        {
            public SiteLighting lighting;

            internal string TimeState()
            {
                // Reports the flag as a word so that it can go straight into a readable test
                // report.
                return lighting.advanceTime ? "runs" : "frozen";
            }

            internal bool TutorialSkyAppeared()
            {
                return lighting.TutorialSkyShown;
            }

            internal bool TutorialSkyRemains()
            {
                return lighting.TutorialSkyShown;
            }
        }

        private sealed class LinesScope
        {
            public PlayerSelfTest owner;
            public SiteController controller;
            public Hud hud;
            public string layout;

            internal bool WorldReady()
            {
                return owner.bootstrap.View?.World != null;
            }

            internal bool NothingPending()
            {
                // Serves as a wait condition: true once every locally queued request has been
                // answered.
                return controller.Session.Pending.Count == 0;
            }

            /// <summary>
            /// Closes pages and dialogs and resets the phone capture, then waits eight frames so
            /// that layout catches up before anything is checked or captured.
            /// </summary>
            internal IEnumerator ClosePages()
            {
                hud.ClosePagesForTest();
                hud.CloseDialogsForTest();
                hud.PhoneCaptureReset();
                yield return Frames(8);
            }

            internal bool Shows(string className)
            {
                // Searches the interface for an element that carries the class and is displayed.
                // Hidden elements with the class do not count.
                return owner.InterfaceElement(e => e.ClassListContains(className) && Displayed(e)) != null;
            }

            /// <summary>
            /// Forces a HUD refresh and waits for layout before saving. For layout "phone" and name
            /// "empty" the file name becomes "lines-phone-empty".
            /// </summary>
            internal IEnumerator Shoot(string name)
            {
                hud.ForceRefresh();
                yield return Frames(8);
                yield return owner.SaveWindow("lines-" + layout + "-" + name);
            }
        }

        private sealed class ClassNameFilter
        {
            public string className;

            internal bool Matches(VisualElement e)
            {
                return e.ClassListContains(className) && Displayed(e);
            }
        }

        // The jobs AnyJob counts: running now, of the verb when one is given.
        private sealed class JobFilter
        {
            public CollectScope scope;
            public JobVerb? verb;

            internal bool Matches(JobHandle h) => (verb == null || h.Verb == verb) && h.RunningAt(scope.Now());
        }

        // A hex's point on screen, and how far other hexes stand from it there.
        private sealed class ScreenTarget
        {
            public CollectScope scope;
            public Vector2 screen;

            internal float Reach(SiteData.Cell c) => Vector2.Distance(scope.owner.ScreenOf(c), screen);
        }

        /// <summary>A backdrop candidate: it passes for each collect area it is not.</summary>
        private sealed class CellProbe
        {
            public SiteData.Cell c;

            internal bool Accepts(SiteData.Cell area) => area.index != c.index;
        }

        private sealed partial class CollectScope
        {
            public SiteController controller;
            public Hud hud;
            public PlayerSelfTest owner;
            /// <summary>
            /// Collect, known, first, one, oneAt, ten and the before* sets are filled by the
            /// running test and read by the predicates below. An id snapshot taken before an action
            /// marks every job created after it as new.
            /// </summary>
            public List<SiteData.Cell> collectAreas;
            public SiteData site;
            public HashSet<string> known;
            public JobHandle first;
            public ProgressLoop loop;
            public HashSet<string> beforeOne;
            public JobHandle oneJob;
            public SiteData.Cell one;
            public long oneAt;
            public HashSet<string> beforeTen;
            public List<SiteData.Cell> ten;

            internal IEnumerator Settle()
            {
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
            }

            internal long Now()
            {
                // Server clock in milliseconds. The DoneAt and RunningAt checks use it to evaluate
                // job progress at this moment.
                return controller.ServerNowMs;
            }

            internal bool AnyJob(JobVerb? verb = null)
            {
                var filter = new JobFilter();
                filter.scope = this;
                filter.verb = verb;
                return controller.Jobs.Handles.Any(filter.Matches);
            }

            /// <summary>
            /// Busy takes precedence, and a loop that is still visible but no longer busy reads as
            /// closing. For example: "busy 2/5 arc 0.40".
            /// </summary>
            internal string LoopState(Verb verb)
            {
                ProgressLoop progress = hud.LoopOf(verb);
                if (progress == null) return "no loop";
                return string.Format("{0} {1}/{2} arc {3:0.00}",
                    progress.Busy ? "busy" : progress.Visible ? "closing" : "idle",
                    progress.Done, progress.Total, progress.Shown);
            }

            internal string CountOf(Verb verb)
            {
                Button button = hud.VerbButton(verb);
                if (button == null) return null;
                // Returns null either when the verb has no button or when the button lacks a
                // verb-count label.
                return button.Q<Label>(className: "verb-count")?.text;
            }

            internal string ActionLines()
            {
                var lines = new List<string>();
                // Gathers visible, non-blank lines of both kinds that sit under an action-options
                // ancestor. Distinct drops repeated text and keeps first-seen order, and the parts
                // are joined with " / ".
                foreach (string kind in new[] { "action-line", "action-line-one" })
                    foreach (Label label in hud.InterfaceRoot.Query<Label>(className: kind).ToList())
                        if (Displayed(label))
                            if (Ancestors(label).Any(a => a.ClassListContains("action-options")) &&
                                !string.IsNullOrWhiteSpace(label.text))
                                lines.Add(label.text);
                return string.Join(" / ", lines.Distinct());
            }

            internal string NoJobReport()
            {
                // Builds a diagnostic that explains why no job started: selection size, whether
                // Collect is the active brush, both last problems and the current action line.
                return string.Format("no job: {0} hexes selected, Collect as a tool {1}, ",
                        controller.Selection.Count, controller.ActiveBrush == Verb.Collect)
                    + "problem \"" + controller.LastProblem
                    + "\", jobs \"" + controller.Jobs.LastProblem
                    + "\", action line \"" + ActionLines() + "\"";
            }

            internal int SeedField(SiteData.Cell cell)
            {
                return SiteRules.CollectByFilter(owner.World, cell, "all", controller.Catalog).Seeds;
            }

            internal bool WildAt(SiteData.Cell h)
            {
                // A hex is wild when its residents plus its wild ground cover add up to at least
                // one.
                return SiteRules.Residents(Net.WorldCells.Hex(owner.World, h.index)).Count
                    + GroundCoverSlots.WildCover(h, Net.WorldCells.Hex(owner.World, h.index)).Count > 0;
            }

            internal bool FilterIsAll()
            {
                return controller.CollectFilter == "all";
            }

            internal bool Harvestable(SiteData.Cell h)
            {
                return IsInView(h) && SeedField(h) >= 1;
            }

            internal bool IsBackdrop(SiteData.Cell c)
            {
                var probe = new CellProbe();
                probe.c = c;
                // All succeeds on an empty list, so the Count check that follows guards the
                // collectAreas[0] index. A backdrop cell must pass every probe, lie within the
                // separation bound of the first area, and have at least five wild, visible cells
                // in its brush.
                if (collectAreas.All(probe.Accepts) && collectAreas.Count > 0 && SquaredDistance(collectAreas[0], probe.c) < 10000f)
                    return HexSelection.Brush(probe.c, 1, site).Count(WildInView) >= 5;
                return false;
            }

            // A hex whose centre shows on screen, clear of the interface.
            internal bool IsInView(SiteData.Cell h) => OnScreen(owner.ScreenOf(h));

            internal bool WildInView(SiteData.Cell h)
            {
                return IsInView(h) && WildAt(h);
            }

            internal bool OnScreen(Vector2 p)
            {
                // Keeps a two-pixel margin from each screen edge and rejects points that fall over
                // the interface, where a drag would hit the HUD instead of the ground.
                return p.x > 2f && p.y > 2f && p.x < Screen.width - 2 && p.y < Screen.height - 2 && !controller.InterfaceAt(p);
            }

            /// <summary>
            /// A job is new when its id was absent from the known snapshot taken before the action.
            /// </summary>
            internal bool IsNewCollect(JobHandle job)
            {
                return !known.Contains(job.Id) && job.Verb == JobVerb.Collect;
            }

            internal bool FirstDoneTwice()
            {
                return first.DoneAt(Now()) >= 2;
            }

            internal bool IsNewCollectAgain(JobHandle job)
            {
                return !known.Contains(job.Id) && job.Verb == JobVerb.Collect;
            }

            internal bool FirstStopped()
            {
                return !first.RunningAt(Now());
            }

            internal bool LoopClosed()
            {
                // A null loop counts as closed. Otherwise the loop has closed only when no Collect
                // job remains and the loop is no longer visible.
                return loop == null || !AnyJob(JobVerb.Collect) && !loop.Visible;
            }

            internal bool IsNewPlant(JobHandle job)
            {
                return !known.Contains(job.Id) && job.Verb == JobVerb.Plant;
            }

            internal bool IsNewCollectLater(JobHandle job)
            {
                return !known.Contains(job.Id) && job.Verb == JobVerb.Collect;
            }

            internal bool NoJobs()
            {
                return !AnyJob();
            }

            internal bool NotFertilized(SiteData.Cell c)
            {
                // A missing hex or a missing field gives null, which is not true, so such a cell
                // counts as not fertilized.
                return (bool?)Net.WorldCells.Hex(owner.World, c.index)?["fertilized"] != true;
            }

            internal bool IsNewCompost(JobHandle h)
            {
                return !beforeOne.Contains(h.Id) && h.Verb == JobVerb.Fertilize;
            }

            internal bool OneJobSettled()
            {
                // Because && binds tighter than ||, a null oneJob counts as settled. Otherwise the
                // job must be confirmed and no longer running, and prediction must reach the time
                // its first item completes.
                return oneJob == null || oneJob.Confirmed && !oneJob.RunningAt(Now()) &&
                    controller.JobsPredictedThroughMs >= oneJob.Times.CompletesAt(0);
            }

            internal bool OneFertilized(JToken world)
            {
                return (bool?)Net.WorldCells.Hex(world, one.index)?["fertilized"] == true;
            }

            internal bool OneConfirmedFertilized()
            {
                // A fertilized flag in the confirmed world only counts if that world was simulated
                // at or after oneAt. A missing simulatedAt compares as false.
                if (OneFertilized(controller.ConfirmedWorld))
                    return (long?)controller.ConfirmedWorld?["simulatedAt"] >= oneAt;
                return false;
            }

            internal bool OneFertilizedLocally()
            {
                return OneFertilized(owner.World);
            }

            internal bool IsRipeTarget(SiteData.Cell c)
            {
                return IsInView(c) && SeedField(c) >= 1;
            }

            internal float DistanceToThird(SiteData.Cell c)
            {
                // Requires at least three collect areas, or the index throws.
                return SquaredDistance(c, collectAreas[2]);
            }

            internal bool IsNewCollectSinceTen(JobHandle h)
            {
                return !beforeTen.Contains(h.Id) && h.Verb == JobVerb.Collect;
            }

            internal IEnumerable<string> Situations(JobHandle h)
            {
                return JobSchedule.Items(h.Record, site).Select(item => (string)item);
            }

            internal bool OutsideTen(string id)
            {
                // True when no cell in ten has this id, and always true for an empty ten.
                return ten.All(c => c.index != id);
            }

            internal bool NoCollectJob()
            {
                return !AnyJob(JobVerb.Collect);
            }

            internal bool PlayedOnce(JobHandle h)
            {
                // Exactly one item counts as played, whether it completed or was skipped.
                return h.DoneAt(Now()) + h.Times.SkippedCount == 1;
            }

            internal IEnumerator SelectAround(SiteData.Cell center, int size = 1)
            {
                var target = new ScreenTarget();
                target.scope = this;
                target.screen = owner.ScreenOf(center);
                // Reach is the largest screen distance from the centre to a brush cell, times
                // 0.75, plus four pixels. A largest distance of 40 px gives a 34 px half-width for
                // the drag box.
                float reach = HexSelection.Brush(center, size, site).Max(target.Reach) * 0.75f + 4f;
                // If either corner of the box or the centre is off screen or over the interface,
                // the camera is framed above the cell and reach is measured again after twenty
                // frames.
                if (!OnScreen(target.screen - new Vector2(reach, reach)) ||
                    !OnScreen(target.screen + new Vector2(reach, reach)) ||
                    !OnScreen(target.screen))
                {
                    owner.bootstrap.CameraController.Frame(
                        SiteFrame.ToUnity(center.x, owner.bootstrap.GroundY(center.x, center.z) + 4f, center.z),
                        140f, 0.95f, -1.2f);
                    yield return Frames(20);
                    target.screen = owner.ScreenOf(center);
                    reach = HexSelection.Brush(center, size, site).Max(target.Reach) * 0.75f + 4f;
                }
                // Clears the old selection and waits, including the CloseLookDown delay in real
                // time, so the drag starts a fresh selection from a still camera.
                controller.ClearSelection();
                yield return Frames(2);
                yield return new WaitForSecondsRealtime(CloseLookDown);
                // Drags with the left button from the lower-left corner of the box to its
                // upper-right corner to select the hexes under it.
                yield return owner.Drag(target.screen - new Vector2(reach, reach), target.screen + new Vector2(reach, reach),
                    UnityEngine.InputSystem.LowLevel.MouseButton.Left, true, null);
                yield return Frames(4);
            }
        }
    }
}
