/*
 * Drives the site controller and HUD through a scripted queue test as a coroutine, recording each
 * expectation with Check and saving snapshots at key points. It first resets the action speed and
 * collect filter and cancels leftover jobs. Then it runs each scenario in order: two queued
 * collects, a raze with a collect beside it, three chained fertilizes with the middle one stopped,
 * a 500-hex collect timed per frame, a parallel fertilize queue, layout checks, stopping through
 * the × buttons, and a ×10 speed probe. Each scenario waits until the earlier jobs end or stop, so
 * later start-time checks see an empty queue for that verb. New jobs are found as the last
 * matching entry of controller.Jobs.Handles, read right after each start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Yields frames while it works, so the checks run across real frames and authority
        /// refreshes; a failed precondition ends the coroutine early with yield break.
        /// </summary>
        /// <summary>-jobLinesTest: a fertilize job's count shows on its verb button, and every job line and count
        /// label stays inside the window.</summary>
        private IEnumerator JobLinesTest()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var site = bootstrap.Site;
            Check(controller != null && hud != null && site != null, "the site and its interface loaded");
            if (controller == null || hud == null || site == null) yield break;
            if (controller.CancelAllJobs() > 0) yield return WaitFor(() => controller.Jobs.Handles.Count == 0, 10f);
            var cells = site.ProjectCells.Where(c => SiteRules.FertilizeBlocker(c, WorldCells.Hex(controller.World, c.index)) == null).Take(6).Select(c => c.index).ToList();
            var job = cells.Count > 0 ? controller.StartJob(JobVerb.Fertilize, cells) : null;
            Check(job != null, $"job lines: a fertilize job starts on {cells.Count} hexes");
            if (job == null) yield break;
            yield return Frames(20);
            var loop = hud.LoopOf(Verb.Fertilize);
            var count = hud.VerbButton(Verb.Fertilize)?.Q<Label>(null, "verb-count");
            Check(loop is { Busy: true } && loop.Total == job.Total && count != null && count.text.EndsWith($"/{job.Total}"),
                $"job lines: the Fertilize button counts its job ({count?.text}, {job.Total} items)");
            var window = new Rect(0f, 0f, Screen.width / hud.Panel.scale, Screen.height / hud.Panel.scale);
            var outside = hud.InterfaceRoot.Query<Label>().ToList()
                .Where(l => IsShown(l) && (l.ClassListContains("verb-count") || l.ClassListContains("job-line"))
                    && (l.worldBound.xMin < window.xMin - 1f || l.worldBound.xMax > window.xMax + 1f))
                .Select(l => $"\"{l.text}\" at {l.worldBound}").ToList();
            Check(outside.Count == 0, $"job lines: every job line and count stays in the window ({string.Join("; ", outside)})");
            yield return Snapshot("job-lines");
            controller.CancelAllJobs();
            yield return WaitFor(() => controller.Jobs.Handles.Count == 0, 10f);
        }

        private IEnumerator QueueTest()
        {
            // Size of the large selection, and also the item total the big collect and the
            // selection count must match.
            const int perfCount = 500;
            // Split evenly into three fertilize jobs of tailCount / 3 = 20 hexes each.
            const int tailCount = 60;

            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            var hud = bootstrap.Interface;
            var projectIds = site.ProjectCells.Select(c => c.index).ToHashSet();
            yield return Frames(5);

            // The virtual devices are added only when absent, so repeated runs reuse the same
            // mouse and keyboard for Press and MoveMouse.
            mouse ??= InputSystem.AddDevice<Mouse>();
            keyboard ??= InputSystem.AddDevice<Keyboard>();
            // The player's setting is saved for the end of the test; false keeps normal speed
            // until the ×10 section turns it on.
            var restoreRunSpeed = ActionSpeed.Preference;
            ActionSpeed.Preference = false;
            // Jobs left from an earlier run would push back every queue start, and the exact
            // StartedAtMs equalities below would fail.
            var stale = controller.CancelAllJobs();
            if (stale > 0)
            {
                Debug.Log($"SelfTest: the queue test stopped {stale} job(s) left by an earlier run on this world.");
                yield return Refreshed();
                yield return WaitFor(() => controller.Jobs.Handles.Count == 0, 10f);
            }

            // Only switched when needed; the later seed audit rebuilds each plan with the same
            // "all" filter, so both must agree.
            if (controller.CollectFilter != "all")
            {
                controller.SetCollectFilter("all");
            }
            yield return WaitFor(() => controller.CollectFilter == "all", 5f);

            var groups = new List<List<Cell>>();
            // Candidates come nearest the origin first by squared distance, so (3,4) with 25 is
            // tried before (5,5) with 50; the loop stops at three groups.
            foreach (var candidate in site.ProjectCells.Where(InnerCell).OrderBy(c => c.x * c.x + c.z * c.z))
            {
                if (groups.Count == 3)
                {
                    break;
                }

                // Only the candidate itself is tested against earlier groups; its brushed
                // neighbours are not.
                if (groups.Any(g => g.Contains(candidate)))
                {
                    continue;
                }

                // A radius-2 brush around the candidate, keeping hexes that are plantable, have
                // surface 1 or carry vegetation; at least four such hexes make a group.
                var brushed = HexSelection.Brush(candidate, 2, site)
                    .Where(c => c.plantable || c.soil == 1 || HasVeg(c)).ToList();
                if (brushed.Count >= 4)
                {
                    // Prepend and Distinct put the candidate first and only once, the repeated
                    // filter drops it if it has none of the three marks, and Take(8) caps the
                    // group.
                    groups.Add(brushed.Prepend(candidate).Distinct()
                        .Where(c => c.plantable || c.soil == 1 || HasVeg(c))
                        .Take(8).ToList());
                }
            }
            Check(groups.Count == 3, "found three groups of 4 to 8 hexes with seeds ("
                + $"{string.Join(", ", groups.Select(g => g.Count))})");
            if (groups.Count < 3)
            {
                ActionSpeed.Preference = restoreRunSpeed;
                yield break;
            }

            SelectExact(groups[0][0], 90f);
            controller.ApplySelection(groups[0].Select(c => c.index).ToList(),
                SiteController.SelectOp.Replace);
            yield return Frames(3);
            // The click goes through the HUD button rather than RunVerb, so the button path itself
            // must start the job.
            yield return ClickInterface(hud.VerbButton(Verb.Collect));
            // The newest Collect handle is the one this click just started.
            var first = controller.Jobs.Handles.LastOrDefault(job => job.Verb == JobVerb.Collect);
            Check(first != null && first.Total == groups[0].Count,
                $"the first Collect starts a job of {groups[0].Count} hexes ({first?.Total})");
            if (first == null)
            {
                ActionSpeed.Preference = restoreRunSpeed;
                yield break;
            }

            // Replacing the selection while the first collect runs: the button must keep its busy
            // loop and still start a new collect.
            controller.ApplySelection(groups[1].Select(c => c.index).ToList(),
                SiteController.SelectOp.Replace);
            yield return Frames(3);
            Check(hud.LoopOf(Verb.Collect) is { Busy: true },
                $"the Collect button loops while the first collect runs ({QueueLoopText(Verb.Collect)})");
            yield return ClickInterface(hud.VerbButton(Verb.Collect));
            // Excluding the first handle, the newest Collect must be a new job; a click that only
            // restarted the first would leave this null.
            var second = controller.Jobs.Handles.LastOrDefault(job => job.Verb == JobVerb.Collect && job != first);
            Check(second != null, "the lit Collect button starts a second collect");
            if (second == null)
            {
                ActionSpeed.Preference = restoreRunSpeed;
                yield break;
            }

            Check(first.CancelledAtMs == null, "the second collect does not stop the first");

            yield return Refreshed();
            // Exact equality: the second collect's start is the first's scheduled queue end, so
            // the two never overlap.
            Check(second.StartedAtMs == first.Times.QueueEnd(),
                $"the second waits for the first: it starts at {second.StartedAtMs - first.StartedAtMs} ms, "
                + "when the first ends");
            yield return Frames(20);
            var loop = hud.LoopOf(Verb.Collect);
            // The loop total is the sum of both jobs, showing the button counts the whole Collect
            // queue.
            Check(loop is { Busy: true } && loop.Total == first.Total + second.Total,
                $"the Collect button's progress loop counts both collects ({QueueLoopText(Verb.Collect)})");
            Check(InterfaceElement(e => e.ClassListContains("job-line")) == null,
                "no progress line in the action box");
            yield return Snapshot("queue-01-two-collects");

            yield return Press(Key.Escape);
            yield return Press(Key.Escape);
            // Two Esc presses in a row must leave both jobs running.
            Check(first.RunningAt(controller.ServerNowMs) && second.RunningAt(controller.ServerNowMs), "Esc stops no job");

            // Both jobs run to the end.
            yield return Refreshed();
            yield return WaitFor(() => !controller.Jobs.Handles.Any(job => job.RunningAt(controller.ServerNowMs)), SkyDayTurnSeconds);
            yield return Frames(30);
            Check(first.Confirmed && second.Confirmed
                && first.CancelledAtMs == null && second.CancelledAtMs == null
                && first.DoneAt(controller.ServerNowMs) == first.Total && second.DoneAt(controller.ServerNowMs) == second.Total,
                $"both collects finish: {first.DoneAt(controller.ServerNowMs)} of {first.Total} and "
                + $"{second.DoneAt(controller.ServerNowMs)} of {second.Total}");

            // What each group's Collect should have found: a plant's clock and the hex's
            // wild-seed clock at its own collect.
            var happened = new Dictionary<string, long>();
            // Maps each hex index to the moment its item completes in the job's schedule; the seed
            // audit below reads these.
            foreach (var job in new[] { first, second })
            {
                var items = job.Items;
                for (var i = 0; i < items.Count; i++)
                {
                    happened[items[i]] = job.Times.CompletesAt(i);
                }
            }
            var problems = new List<string>();
            var waited = 0;
            var anchor = default(WorldAnchors.PlantAnchor);
            foreach (var cell in groups[0].Concat(groups[1]))
            {
                // The plan is rebuilt now with the "all" filter; hexes with no seeds at all are
                // skipped.
                var plan = SiteRules.CollectByFilter(World, cell, "all", controller.Catalog);
                if (plan.Seeds == 0)
                {
                    continue;
                }

                if (!happened.TryGetValue(cell.index, out var at))
                {
                    problems.Add(cell.index + ": in no collect");
                    continue;
                }

                // Ripeness is judged one second before the item's completion; with at = 50000 the
                // plants are evaluated at 49000.
                var point = at - 1000L;
                var ripe = new List<string>();
                foreach (var p in plan.Planted)
                {
                    // A plant whose anchor cannot be read falls through and is always counted as
                    // ripe.
                    if (WorldAnchors.PlantAnchor.TryRead(p, out anchor))
                    {
                        var state = WorldAnchors.Evaluate(ref anchor, point);
                        // A null seed count becomes 0, so it is treated as not ripe and skipped.
                        if (!(state.Seeds.GetValueOrDefault() >= 1d))
                        {
                            continue;
                        }
                    }
                    ripe.Add($"{p["species"]} {p["id"]} {(int?)p["seeds"]} seeds, anchor "
                        + $"{(long?)p["anchor"]?["t"] - at} ms from the collect");
                }
                foreach (var (id, seeds) in plan.Wild)
                {
                    var wildEntry = controller.Catalog.Get(id);
                    // A wild seed whose catalog entry is missing is always reported; otherwise
                    // only when at least one seed was available at that point.
                    if (wildEntry == null
                        || SiteRules.WildSeedsAvailable(World, cell.index, id, wildEntry, point, "hawaii") >= 1)
                    {
                        ripe.Add($"wild {id} {seeds} seeds, clock "
                            + $"{SiteRules.WildSeedClock(World, cell.index, id) - at} ms from the collect");
                    }
                }
                if (ripe.Count > 0)
                {
                    problems.Add($"{cell.index}, collected {controller.ServerNowMs - at} ms ago: {string.Join(", ", ripe)}");
                }
                else
                {
                    // Counts hexes that hold seeds now but had none ripe at their collect, so the
                    // seeds grew since.
                    waited++;
                }
            }
            Check(problems.Count == 0,
                "their hexes hold no seeds that were ripe at their collect "
                + $"({(problems.Count == 0 ? "none" : string.Join("; ", problems))}; "
                + $"{waited} hex(es) ripened a seed since)");

            // Razing runs beside the Collect, and no plant from before the raze is left.
            var razeCells = groups[2];
            SelectExact(razeCells[0], 70f);
            controller.ApplySelection(razeCells.Select(c => c.index).ToList(),
                SiteController.SelectOp.Replace);
            yield return Frames(3);
            // Plant ids present before the raze; any of them still present afterwards means the
            // raze left a plant behind.
            var razedBefore = new HashSet<string>(razeCells
                .SelectMany(c => PlantsOf(c))
                .Select(p => (string)p["id"])
                .Where(id => id != null));
            // The raze is requested and then confirmed; its handle carries JobVerb.Raze.
            controller.RequestRaze(razeCells);
            controller.ConfirmRazeJob(true);
            var raze = controller.Jobs.Handles.LastOrDefault(job => job.Verb == JobVerb.Raze);
            // The collect runs on the same selection right after the raze; it must start within
            // 100 ms of the raze, since each verb has its own queue.
            controller.RunVerb(Verb.Collect);
            var tailCollect = controller.Jobs.Handles.LastOrDefault(job => job.Verb == JobVerb.Collect);
            Check(raze != null && tailCollect != null && tailCollect.Total == razeCells.Count
                && tailCollect.StartedAtMs >= raze.StartedAtMs
                && tailCollect.StartedAtMs - raze.StartedAtMs <= 100,
                $"a collect after a Raze All keeps all {razeCells.Count} hexes and runs beside the "
                + $"raze ({tailCollect?.StartedAtMs - raze?.StartedAtMs} ms apart, at most one tick)");
            // The sequence number is saved so any new problem message during the jobs shows up as
            // a change.
            var problemsBefore = controller.ProblemSequence;

            yield return Refreshed();
            yield return WaitFor(() => !controller.Jobs.Handles.Any(job => job.RunningAt(controller.ServerNowMs)), LevelColourPlantElevation);
            yield return Frames(30);
            // The collect must complete every hex and record no skipped items.
            Check(tailCollect != null && tailCollect.Record["skipped"] == null
                && tailCollect.DoneAt(controller.ServerNowMs) == razeCells.Count,
                "the collect finds nothing to do, with no skipped item "
                + $"({tailCollect?.Record["skipped"]?.ToString(Formatting.None) ?? "none"})");
            Check(controller.ProblemSequence == problemsBefore, "and no problem message");
            var razedAt = new Dictionary<string, long>();
            var razedItems = raze?.Items ?? new List<string>();
            // Maps each razed hex to its item completion time; a count equal to razeCells shows
            // every hex got an item.
            for (var i = 0; i < razedItems.Count; i++)
            {
                razedAt[razedItems[i]] = raze.Times.CompletesAt(i);
            }
            var plantsNow = razeCells.SelectMany(c => (PlantsOf(c)).Select(p => (c, p)))
                .ToList();
            var keptSeeds = plantsNow
                .Where(item => (string)item.p["id"] is { } id && razedBefore.Contains(id))
                .ToList();
            // Plants that are new since the raze are counted as natural seedlings, not failures.
            var reseeded = plantsNow.Count - keptSeeds.Count;
            Check(raze != null && razedAt.Count == razeCells.Count && keptSeeds.Count == 0,
                $"the hexes are razed ({(keptSeeds.Count == 0 ? "no plant from before" : string.Join("; ", keptSeeds.Select(item => $"{item.c.index} {item.p["id"]}")))}; "
                + $"{reseeded} natural seedling(s) since)");
            controller.ClearSelection();

            // Fertilize in three queued groups, each waiting for the one before it.
            var fertilizeCells = EmptyPlantableCells(40, LevelColourPlantElevation)
                .Where(c => !razedAt.ContainsKey(c.index))
                .Take(12).ToList();
            Check(fertilizeCells.Count >= 9, $"nine empty hexes to fertilize ({fertilizeCells.Count})");
            if (fertilizeCells.Count < 9)
            {
                ActionSpeed.Preference = restoreRunSpeed;
                yield break;
            }
            var marked = new[]
            {
                fertilizeCells.Take(3).ToList(),
                fertilizeCells.Skip(3).Take(3).ToList(),
                fertilizeCells.Skip(6).Take(3).ToList(),
            };
            SelectExact(marked[0][0], WatchSeconds);
            // The lambda starts a job for each group in turn, and ToList runs it once and in
            // order; enumerating lazily twice would start extra jobs.
            var fertilizes = marked.Select(cells =>
            {
                controller.ApplySelection(cells.Select(c => c.index).ToList(),
                    SiteController.SelectOp.Replace);
                controller.RunVerb(Verb.Fertilize);
                return controller.Jobs.Handles.LastOrDefault(job => job.Verb == JobVerb.Fertilize);
            }).ToList();
            Check(fertilizes.All(job => job != null), "three fertilize jobs start");
            if (fertilizes.Any(job => job == null))
            {
                ActionSpeed.Preference = restoreRunSpeed;
                yield break;
            }
            // Each fertilize starts exactly at the previous one's queue end.
            Check(fertilizes[1].StartedAtMs == fertilizes[0].Times.QueueEnd()
                && fertilizes[2].StartedAtMs == fertilizes[1].Times.QueueEnd(),
                "each waits for the one before it");
            yield return Frames(20);
            yield return Snapshot("queue-02-three-actions");
            // Stopping the middle job must pull the third forward to the first's queue end.
            controller.CancelJob(fertilizes[1].Id);
            yield return Frames(3);
            Check(fertilizes[1].CancelledAtMs is not null && fertilizes[0].CancelledAtMs == null
                && fertilizes[2].CancelledAtMs == null, "Stop stops only the middle job");
            Check(fertilizes[2].StartedAtMs == fertilizes[0].Times.QueueEnd(),
                $"the third moves up to the first's end ({fertilizes[2].StartedAtMs - fertilizes[0].StartedAtMs} ms after its start)");

            yield return Frames(10);
            yield return Snapshot("queue-03-middle-stopped");

            yield return Refreshed();
            yield return Frames(30);
            // After the refresh the authority's confirmed record must keep the moved start.
            Check(fertilizes[2].Confirmed && fertilizes[2].StartedAtMs == fertilizes[0].Times.QueueEnd(),
                "the authority's record keeps the third's new start");
            yield return WaitFor(() => !controller.Jobs.Handles.Any(job => job.RunningAt(controller.ServerNowMs)), 15f);
            yield return Frames(30);
            // A surface of 7 or more marks a fertilized hex, and a null surface counts as 0; the
            // stopped group must have none.
            Check(marked[0].All(c => Fertilized(c)) && marked[2].All(c => Fertilized(c))
                && !marked[1].Any(c => Fertilized(c)),
                "the first and third groups are fertilized; the stopped one is not");

            // A large selection: a small collect goes first, and a Collect of the whole
            // selection waits behind it in the queue.
            var big = site.ProjectCells.Where(InnerCell).OrderBy(c => c.x * c.x + c.z * c.z)
                .Take(perfCount).ToList();
            var bigSet = new HashSet<Cell>(big);
            // Two vegetated hexes outside the big set get a small collect first, so the big
            // collect queues behind it.
            var small = site.ProjectCells.Where(c => !bigSet.Contains(c) && InnerCell(c) && HasVeg(c))
                .Take(2).Select(c => c.index).ToList();
            var ahead = controller.StartJob(JobVerb.Collect, small, new JobOptions { CollectFilter = "all" });
            SelectExact(big[0], 300f);
            controller.ApplySelection(big.Select(c => c.index).ToList(), SiteController.SelectOp.Replace);
            yield return Frames(3);
            Check(controller.Selection.Count == perfCount,
                $"the selection holds {controller.Selection.Count} hexes");

            // Items are ordered by distance from the first big hex, and StartJob is timed around
            // this single call.
            var collect500 = ActionJobs.OrderByDistance(big, big[0].x, big[0].z)
                .Select(c => c.index).ToList();
            // The clone counter is saved so that starting and running the big collect can be shown
            // to make no whole-world copy.
            var worldCopies = WorldOverlay.WorldClones;
            var copyMs = Time.realtimeSinceStartupAsDouble;
            var queuedJob = controller.StartJob(JobVerb.Collect, collect500, new JobOptions { CollectFilter = "all" });
            var copyCostMs = (Time.realtimeSinceStartupAsDouble - copyMs) * 1000.0;
            Check(ahead != null && queuedJob != null && queuedJob.Total == perfCount,
                $"a Collect of {perfCount} hexes waiting in the queue keeps them all "
                + $"({queuedJob?.Total}) and starts in {copyCostMs:0} ms");

            yield return Refreshed();
            Check(queuedJob != null && queuedJob.Confirmed && queuedJob.Total == perfCount,
                $"the authority accepts all {perfCount} items");

            var frameMs = new List<double>();
            // Samples wall-clock frame times for 8 seconds; the loop always runs at least once, so
            // frameMs is never empty.
            var end = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < end)
            {
                var before = Time.realtimeSinceStartupAsDouble;
                yield return null;
                frameMs.Add((Time.realtimeSinceStartupAsDouble - before) * 1000.0);
            }
            // After sorting, with 480 frames p50 is index 240, p95 is index (int)(480 × 0.95) =
            // 456, and max is the last.
            frameMs.Sort();
            var done = queuedJob?.DoneAt(controller.ServerNowMs) ?? 0;
            Debug.Log($"SelfTest: {perfCount}-hex collect: {done} items in 8 s, frames p50 {frameMs[frameMs.Count / 2]:0.0} ms, "
                + $"p95 {frameMs[(int)(frameMs.Count * 0.95)]:0.0} ms, max {frameMs[^1]:0.0} ms, "
                + $"{WorldOverlay.WorldClones - worldCopies} whole-world copies.");
            // At least three items in 8 s, and the clone counter unchanged.
            Check(done >= 3 && WorldOverlay.WorldClones == worldCopies,
                $"its items run one each second ({done} in 8 s) with no whole-world copy");

            var countLabel = hud.VerbButton(Verb.Collect)?.Q<Label>(null, "verb-count");
            // The button counts the whole Collect queue, so with a two-hex job ahead the label
            // must end with "/502".
            var expected = perfCount + (ahead?.Total ?? 0);
            var collectLoop = hud.LoopOf(Verb.Collect);
            Check(collectLoop != null && collectLoop.Busy && collectLoop.Total == expected
                && countLabel != null && countLabel.text.EndsWith($"/{expected}"),
                $"the Collect button reads n/{expected} and loops ({countLabel?.text}; {QueueLoopText(Verb.Collect)})");
            Check(InterfaceElement(e => e.ClassListContains("job-line")) == null
                && InterfaceElement(e => e.ClassListContains("job-chip") && IsShown(e)) == null,
                "no progress line or pill in the action box");
            yield return Snapshot("queue-04-one-action");

            // Fertilize beside it: its own queue, three jobs one after another.
            var tailCells = big.Skip(3).Where(c => !HasVeg(c) && !Fertilized(c))
                .Take(tailCount).ToList();
            Check(tailCells.Count == tailCount, $"{tailCount} unfertilized hexes for the fertilizes ({tailCells.Count})");
            // Slices 0–19, 20–39 and 40–59 become three fertilize jobs; on a short list no jobs
            // start.
            var tailJobs = tailCells.Count == tailCount
                ? Enumerable.Range(0, 3).Select(i => controller.StartJob(JobVerb.Fertilize,
                    tailCells.Skip(i * (tailCount / 3)).Take(tailCount / 3).Select(c => c.index).ToList())).ToList()
                : new List<JobHandle>();
            // The first fertilize must start before the big collect ends, showing Fertilize keeps
            // its own queue beside Collect.
            Check(tailJobs.Count == 3 && tailJobs.All(job => job != null) && queuedJob != null
                && tailJobs[0].StartedAtMs < queuedJob.Times.QueueEnd()
                && tailJobs[1].StartedAtMs == tailJobs[0].Times.QueueEnd()
                && tailJobs[2].StartedAtMs == tailJobs[1].Times.QueueEnd(),
                "three fertilizes run beside the large collect, one after another (each verb its own queue)");
            yield return Frames(5);
            Check(hud.LoopOf(Verb.Fertilize) is { Busy: true } fertilizeLoop && fertilizeLoop.Total == tailCount
                && hud.LoopOf(Verb.Collect) is { Busy: true },
                $"both buttons loop ({QueueLoopText(Verb.Collect)}; {QueueLoopText(Verb.Fertilize)})");
            yield return Snapshot("queue-05-two-verbs");

            // The lines fit at every tray scale.
            var trayScale = hud.PanelScaleOf("tray");
            // Tries each tray scale, checks NarrowLinesFit, then restores the saved tray scale.
            foreach (var scale in new[] { 0.6f, 1f, FallFrameStepLimit, WeatherHoldSeconds })
            {
                hud.SetPanelScale("tray", scale, false);
                yield return Frames(4);
                Check(NarrowLinesFit(out var trayProblem),
                    $"the lines fit with the tray at {scale:0.0}× (shown {hud.ShownPanelScale("tray"):0.00}×)"
                    + $"{(trayProblem != null ? ": " + trayProblem : "")}");
            }
            hud.SetPanelScale("tray", trayScale, false);

            // Narrow dock: the lines fit in a 900 pt window.
            var wideScale = hud.Panel.scale;
            // Scaling the panel by width / 900 makes the window 900 pt wide; a 1800 px screen
            // gives scale 2.
            hud.Panel.scale = Screen.width / 900f;
            controller.ClearSelection();
            yield return Frames(6);
            Check(hud.InterfaceRoot.Q(null, "dock-compact") != null,
                $"a 900 pt window uses the compact dock ({Screen.width / hud.Panel.scale:0} pt)");
            Check(NarrowLinesFit(out var narrowProblem),
                $"the lines fit in the narrow window{(narrowProblem != null ? ": " + narrowProblem : "")}");
            yield return Snapshot("queue-06-narrow");
            hud.Panel.scale = wideScale;
            yield return Frames(6);

            // Stop while busy: the × on each busy verb button stops its work, and asks first
            // when many items are left.
            foreach (var verb in new[] { Verb.Fertilize, Verb.Collect })
            {
                // The loop is taken before the hover; if the pointer hover shows no ×, the hover
                // is simulated on it.
                var busy = hud.LoopOf(verb);
                yield return MoveMouse(PanelCenter(hud.VerbButton(verb)));
                yield return Frames(3);
                if (busy != null && busy.CancelButton.resolvedStyle.display != DisplayStyle.Flex)
                {
                    Debug.Log($"SelfTest: no pointer hover in this player; {verb} hover simulated.");
                    busy.SimulateHover(true);
                    yield return Frames(3);
                }
                Check(busy != null && busy.CancelButton.resolvedStyle.display == DisplayStyle.Flex,
                    $"a hover on the busy {verb} button shows its ×");
                var progress = controller.JobProgressOf(verb, -1);
                // Items left are total minus done, read from the second and first tuple items; no
                // progress counts as 0.
                var left = progress is { } counts ? counts.Item2 - counts.Item1 : 0;
                yield return ClickInterface(busy?.CancelButton);
                yield return Frames(3);
                // Above 10 items left, the first click must only arm a confirmation, and a second
                // click stops the work.
                if (left > 10)
                {
                    Check(busy != null && busy.Armed,
                        $"with {left} items left the first click on {verb}'s × asks ({busy?.CancelButton.tooltip})");
                    yield return ClickInterface(busy?.CancelButton);
                }
                yield return Frames(5);
                // Maps the UI verb to the job verb, since the handles are filtered by JobVerb.
                var stopped = verb == Verb.Collect ? JobVerb.Collect : JobVerb.Fertilize;
                Check(!controller.Jobs.Handles.Any(job => job.Verb == stopped),
                    $"its × stops the {verb} work");
            }
            Check(!SomeActionRuns(), "the two × stop every action");
            controller.ClearSelection();
            yield return Refreshed();

            // Action speed ×10: one collect item each 100 ms, and the progress line counts up
            // in small steps.
            var devAction = hud.InterfaceRoot.Q<Toggle>("action-speed-x10");
            var savedDevSpeed = ActionSpeed.Preference;
            Check(devAction != null && controller.DeveloperToolsEnabled,
                "Dev > Gameplay has the Action speed ×10 switch, and this authority allows developer actions");
            // True turns on the ×10 action speed for the probe below.
            ActionSpeed.Preference = true;
            // Up to 50 plantable, vegetated inner hexes nearest the origin.
            var probe = site.ProjectCells.Where(InnerCell).Where(c => c.plantable && HasVeg(c))
                .OrderBy(c => c.x * c.x + c.z * c.z).Take(50).Select(c => c.index).ToList();
            var probeStart = Time.realtimeSinceStartupAsDouble;
            var probeJob = controller.StartJob(JobVerb.Collect, probe, new JobOptions { CollectFilter = "all" });
            // At 100 ms per item, 50 items give a queue span of exactly 5000 ms.
            Check(probeJob != null && probeJob.Times.ItemMs == 100L
                && probeJob.Times.QueueEnd() - probeJob.StartedAtMs == probeJob.Total * 100L,
                $"a collect of {probeJob?.Total} hexes at ×10: one item each 100 ms");
            var progressSamples = new List<int>();
            // Reads the done count once per frame until the job ends or 20 s pass, so the distinct
            // counts show how finely progress steps.
            while (probeJob != null && probeJob.RunningAt(controller.ServerNowMs)
                && Time.realtimeSinceStartupAsDouble - probeStart < 20)
            {
                progressSamples.Add(probeJob.DoneAt(controller.ServerNowMs));
                yield return null;
            }
            var probeSeconds = Time.realtimeSinceStartupAsDouble - probeStart;
            yield return Refreshed();
            yield return Frames(20);
            Debug.Log($"SelfTest: ×10 collect of {probeJob?.Total} items ran {probeSeconds:0.00} s; the "
                + $"progress showed {progressSamples.Distinct().Count()} counts.");
            // The authority's record must hold itemMs 100, and every item except the skipped ones
            // must be done.
            Check(probeJob is { Confirmed: true } && (long?)probeJob.Record["itemMs"] == 100L
                && probeJob.DoneAt(controller.ServerNowMs) == probeJob.Total - probeJob.Times.SkippedCount,
                "the authority ran it at 100 ms per item: "
                + $"{probeJob?.DoneAt(controller.ServerNowMs)} of {probeJob?.Total} done");
            // With a 1.5 s allowance, 50 items must end within 6.5 s.
            Check(probeJob != null && probeSeconds < probeJob.Total * 0.1 + 1.5,
                $"it ended in {probeSeconds:0.0} s (expected about {(probeJob?.Total ?? 0) * 0.1:0.0} s)");
            Check(progressSamples.Distinct().Count() >= 10,
                $"the progress line counted up in small steps ({progressSamples.Distinct().Count()} counts)");
            // Puts back the speed setting as it stood before the probe.
            ActionSpeed.Preference = savedDevSpeed;

            // Leaves the world on the non-invasive filter, then restores the run speed saved at
            // the start.
            controller.SetCollectFilter("non-invasive");
            yield return Refreshed();
            ActionSpeed.Preference = restoreRunSpeed;

            // The test's own helpers.
            // A hex with plants or wild cover on it, and a fertilized one, in the shown world.
            bool HasVeg(Cell c) => SiteRules.Entries(Torlavex.Net.WorldCells.Hex(World, c.index)).Count > 0
                || GroundCoverSlots.WildCover(c, Torlavex.Net.WorldCells.Hex(World, c.index)).Count > 0;
            bool Fertilized(Cell c) => Torlavex.Net.WorldCells.Hex(World, c.index)?["fertilized"] is JValue { Type: JTokenType.Boolean } done && (bool)done;
            // Waits until the authority has answered every request sent so far.
            IEnumerator Refreshed()
            {
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                yield return Frames(2);
            }
            // A hex whose six neighbours are all in the project.
            bool InnerCell(Cell c) => c.neighbors != null && c.neighbors.Count == 6 && c.neighbors.All(projectIds.Contains);
            void SelectExact(Cell c, float distance) => Frame(c, distance);
            string QueueLoopText(Verb verb) => hud.LoopOf(verb) is { } l ? $"{verb} loop {l.Done}/{l.Total}, busy {l.Busy}" : $"no {verb} loop";
            bool SomeActionRuns() => controller.Jobs.Handles.Any(job => job.RunningAt(controller.ServerNowMs));
            // Every shown job line and count label stands inside its parent and the window.
            bool NarrowLinesFit(out string problem)
            {
                problem = null;
                var window = new Rect(0f, 0f, Screen.width / hud.Panel.scale, Screen.height / hud.Panel.scale);
                foreach (var label in hud.InterfaceRoot.Query<Label>().ToList().Where(l => IsShown(l) && l.parent != null
                             && (l.ClassListContains("verb-count") || l.ClassListContains("job-line"))))
                {
                    var box = label.worldBound;
                    var room = label.parent.worldBound;
                    if (box.xMin < room.xMin - 1f || box.xMax > room.xMax + 1f || box.xMin < window.xMin - 1f || box.xMax > window.xMax + 1f)
                    {
                        problem = $"\"{label.text}\" at {box} outside {room}";
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
