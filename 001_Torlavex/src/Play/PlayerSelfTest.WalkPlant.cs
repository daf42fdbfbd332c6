/*
 * Runs an in-game check of walk-based planting as a coroutine against the live controller and
 * interface. It stocks seeds through a developer action, fills one free hex with three
 * ground-cover clicks, then clicks a fourth time to check the refusal feedback. Next it selects
 * five spread-out hexes, plants a tree across them while a nested watcher records the order in
 * which plants appear, and compares that order with the selection list. Finally it starts a job on
 * a large brush selection, switches to a new selection, and checks that the old job is released
 * and the new job holds its own list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;
namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        IEnumerator WalkPlantTest()
        {
            var controller = bootstrap.Controller;
            var ui = bootstrap.Interface;
            // A touch-layout launch argument switches the whole run to taps and the phone layout
            // before anything else is measured.
            if (LaunchArguments.Value("-touchLayout") != null)
            {
                playTouch = true;
                yield return TouchLayoutForTutorials();
            }
            // The layout name only goes into screenshot names, through Shot.
            var layout = playTouch ? "phone" : "desktop";
            Debug.Log(string.Format("SelfTest: walk plantings, window {0}×{1}, {2}.", Screen.width, Screen.height,
                playTouch ? "taps on the phone layout" : "clicks"));
            Check(controller.DeveloperToolsEnabled, "the authority allows developer actions (the test adds seeds)");
            // Check only records the result, so the coroutine ends here itself, because the
            // seeding step below needs developer actions.
            if (!controller.DeveloperToolsEnabled)
            {
                yield break;
            }
            // The current ActionSpeed preference is saved and turned off for the run, and it is
            // restored at the end of a complete run.
            var planner = ActionSpeed.Preference;
            ActionSpeed.Preference = false;
            var area = OpenArea();
            Check(area != null, "found an open area");
            if (area == null)
            {
                yield break;
            }
            // Missing JSON keys give an empty list, so both FindIndex calls return -1 and the test
            // stops at the check below.
            var pouch = (World?["seedBank"]?["pouch"] as JArray)?.OfType<JObject>()
                .Select(entry => (string)entry["species"]).ToList() ?? new List<string>();
            // These are slot positions in the pouch, not species names; SeedsOn and Pouch both
            // take the slot index.
            var cover = pouch.FindIndex(species => IsGroundCover(species));
            var tree = pouch.FindIndex(species => IsTree(species));
            Check(cover >= 0 && tree >= 0, "the pouch holds a ground cover and a tree (" + string.Join(", ", pouch) + ")");
            if (cover < 0 || tree < 0)
            {
                yield break;
            }
            foreach (var species in new[] { pouch[cover], pouch[tree] })
            {
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = RibbonPerfCount });
            }
            // Seeding is asynchronous, so the test waits up to ten seconds for both slots to show
            // a count.
            yield return WaitFor(() => SeedsOn(cover) > 0 && SeedsOn(tree) > 0, 10f);
            Frame(area, playTouch ? 46f : 34f);
            yield return Frames(20);
            // These counters are compared again at the end, so any problem message or job summary
            // raised during the run shows up as a change.
            var problemsFirst = controller.ProblemSequence;
            var summaryFirst = controller.JobSummarySequence;
            var radius = playTouch ? 2 : 3;
            var brush = HexSelection.Brush(area, radius, bootstrap.Site);
            // The least-used hex in the brush comes first, and ties are broken by ordinal index so
            // the same hex is picked on every run.
            var hex = brush.OrderBy(cell => Used(cell)).ThenBy(cell => cell.index, StringComparer.Ordinal).First();
            // A hex that is only partly used is razed completely so that all three ground-cover
            // slots start free.
            if (Used(hex) > 0)
            {
                controller.Submit(new JObject { ["type"] = "raze", ["cell"] = hex.index, ["target"] = "all" }, null, true);
                yield return WaitFor(() => Used(hex) == 0, 10f);
            }
            Check(Used(hex) == 0, "a hex near the area has its three ground-cover slots free (" + Used(hex) + " used)");
            if (Used(hex) > 0)
            {
                yield break;
            }
            yield return ClickHex(hex, "a hex for three ground covers");
            // These are the baselines for the seed count-down and job count checks after the three
            // clicks.
            var seedsFirst = SeedsOn(cover);
            var jobsFirst = JobsFor(controller);
            // Three clicks on the same card go to the same selection, with a pause of
            // DecorFarMostInOneBin between them.
            for (var click = 0; click < 3; click++)
            {
                yield return Act(Pouch(cover), "the ground cover's card (" + (click + 1) + ")", false);
                yield return new WaitForSecondsRealtime(DecorFarMostInOneBin);
            }
            // The three clicks should extend one walk job, not create three.
            Check(JobsFor(controller) == jobsFirst + 1,
                "the three clicks on one selection make one walk job with three entries ("
                + (JobsFor(controller) - jobsFirst) + " job(s))");
            var job = controller.PlantClickTarget();
            Check(job?.WalkNow?.Entries.Count >= 2, "the job holds its entries ("
                + job?.WalkNow?.Entries.Count + ")");
            yield return new WaitForSecondsRealtime(FallFrameStepLimit);
            yield return Shot("1hex-filling", hex, 16f);
            yield return WaitFor(() => Used(hex) == 3, 8f);
            yield return Frames(10);
            Check(Used(hex) == 3, "one hex clicked three times holds three plants (" + Used(hex) + ")");
            Check(SeedsOn(cover) == seedsFirst - 3,
                "the card counted down three seeds (" + seedsFirst + " → " + SeedsOn(cover) + ")");
            yield return Shot("1hex-filled", hex, 16f);
            // Waits until the job's walk is gone or no longer busy, for at most four seconds.
            yield return WaitFor(() => job?.WalkNow == null || !job.WalkNow.Busy, 4f);
            var walk = job?.WalkNow;
            Check(walk != null && !walk.Busy && walk.Live, "the job is idle and live after its three entries ("
                + job?.WalkNow?.Entries.Count + " entries)");
            // Baselines for the fourth click: card shakes, red outline flashes, pending session
            // jobs and walk ops.
            var shakesBefore = ui.PouchShakes;
            var flashesBefore = bootstrap.BlockedHexes.OutlineFlashes;
            var jobsBefore = controller.Session.Pending.Count;
            var walkEntries = job?.Walk?.Ops.Count ?? 0;
            yield return Act(Pouch(cover), "the ground cover's card (4, the hex is full)", false);
            Check(job != null && job.WalkNow?.Entries.Count == 0 && (job.Walk?.Ops.Count ?? 0) <= walkEntries,
                "no entry is added");
            Check(ui.PouchShakes == shakesBefore + 1 && ui.LastShakenSlot == cover,
                "the card shakes once (" + (ui.PouchShakes - shakesBefore) + ", slot " + ui.LastShakenSlot + ")");
            Check(bootstrap.BlockedHexes.OutlineFlashes == flashesBefore + 1
                  && bootstrap.BlockedHexes.Outlined.Contains(hex), "the full hex's outline flashes red");
            yield return Shot("1hex-full-no", hex, 16f);
            Check(controller.Session.Pending.Count <= jobsBefore, "the click sends nothing");
            Check(SeedsOn(cover) == seedsFirst - 3, "and plants nothing");
            // The candidates skip the first 19 or 7 brush cells, depending on the radius, and keep
            // only empty hexes.
            var others = brush.Skip(radius == 3 ? 19 : 7).Where(cell => Used(cell) == 0).ToList();
            var spread = new List<SiteData.Cell>();
            // A greedy pass in brush order keeps a cell only when it is at least distance 5 from
            // every cell already kept, up to five cells, so fewer than five can result.
            foreach (var cell in others)
            {
                if (spread.Count < 5 && spread.All(other => Distance(other, cell) >= 5))
                {
                    spread.Add(cell);
                }
            }
            Check(spread.Count == 5, "five hexes apart (" + spread.Count + ")");
            // With no hex found there is nothing to select, so the saved preference is put back
            // before leaving.
            if (spread.Count == 0)
            {
                ActionSpeed.Preference = planner;
                yield break;
            }
            // ClickHex starts a new selection, and PressHex with true adds each further hex to it.
            yield return ClickHex(spread[0], "the first of five hexes");
            foreach (var cell in spread.Skip(1))
            {
                yield return PressHex(cell, "hex " + cell.index + ", added", true);
            }
            // On touch, adding hexes turns on brush-select mode, which is switched off again
            // before planting.
            if (playTouch && controller.BrushSelect)
            {
                yield return Act(ToolButton(Verb.Brush), "Add hexes (off)", false);
            }
            Check(spread.All(cell => controller.Selection.Contains(cell.index)), "the five hexes are selected ("
                + controller.Selection.Count + ")");
            var selection = controller.PlantSelectionList();
            // Per-hex counts from before the tree planting, used for the plus-one check
            // afterwards.
            var before = spread.ToDictionary(cell => cell.index, cell => Used(cell));
            var planted = new List<string>();
            // The watching flag is shared with the local Watch coroutine, which runs alongside
            // this one until the flag is cleared.
            var watching = true;
            // Watch gets a copy of before so that its updates leave the baseline intact.
            StartCoroutine(Watch(spread, new Dictionary<string, int>(before)));
            yield return Act(Pouch(tree), "the tree's card", false);
            yield return new WaitForSecondsRealtime(2.6f);
            Check(ui.JobBarsShown.Count > 0, "a bar shows over the hex the next beat plants (" + ui.JobBarsShown.Count + ")");
            yield return Shot("spread-walking", area, SwayPopLimit);
            // Waits until the watcher has recorded at least one planting per spread hex, or until
            // FootstepsWalkSeconds pass.
            yield return WaitFor(() => planted.Count >= spread.Count, FootstepsWalkSeconds);
            // Clearing the flag ends Watch on its next frame.
            watching = false;
            yield return Frames(10);
            Check(spread.All(cell => Used(cell) == before[cell.index] + 1),
                "one seed in each of the five hexes (" + string.Join(", ", spread.Select(cell => Used(cell))) + ")");
            // Compares the order in which plants appeared with the order PlantSelectionList
            // returned when the selection was made.
            Check(planted.SequenceEqual(selection), "in the selection's order (" + string.Join(" → ", planted)
                + "; the selection " + string.Join(",", selection) + ")");
            yield return Shot("spread-planted", area, SwayPopLimit);
            yield return OpenRoomyQueue();
            yield return ClickHex(brush[0], "the big selection's first hex");
            // On touch, the first brush hex was already tapped, so only the rest is passed; on
            // desktop the whole brush is passed.
            yield return SelectArea(playTouch ? brush.Skip(1).ToList() : brush);
            if (playTouch && controller.BrushSelect)
            {
                yield return Act(ToolButton(Verb.Brush), "Add hexes (off)", false);
            }
            Check(brush.All(cell => controller.Selection.Contains(cell.index)), "the " + brush.Count
                + " hexes are selected (" + controller.Selection.Count + ")");
            var notesBefore = controller.HexNotes.Count;
            yield return Act(Pouch(tree), "the tree's card on the big selection", false);
            // The big job is kept so its walk can be inspected after the selection changes.
            var bigJob = controller.PlantClickTarget();
            Check(bigJob != null, "the big selection starts a walk job");
            yield return new WaitForSecondsRealtime(3.4f);
            yield return Shot("big-selection", area, 44f);
            Check(controller.ProblemSequence == problemsFirst, "no message (" + controller.LastProblem + ")");
            Check(controller.HexNotes.Count == 0 && notesBefore == 0,
                "no reason at a hex (" + string.Join(" | ", controller.HexNotes.Select(note => note.Text)) + ")");
            // At most four means the three ground covers plus one tree.
            Check(Used(hex) <= 4, "the hex of three ground covers takes at most a tree");
            // The first three spread hexes also lie in the brush, and clicking them builds a new
            // selection that replaces the big one.
            var next = spread.Take(3).ToList();
            yield return ClickHex(next[0], "a hex of the big selection (a new selection)");
            foreach (var cell in next.Skip(1))
            {
                yield return PressHex(cell, "hex " + cell.index + ", added", true);
            }
            if (playTouch && controller.BrushSelect)
            {
                yield return Act(ToolButton(Verb.Brush), "Add hexes (off)", false);
            }
            yield return Frames(5);
            var bigWalk = bigJob?.WalkNow;
            Check(bigWalk != null && bigWalk.Released,
                "the selection change released the big selection's job (" + bigJob?.WalkNow?.Released + ")");
            bigWalk = bigJob?.WalkNow;
            // After release the old walk either is still finishing its current entry or is no
            // longer live.
            Check(bigWalk != null && (bigWalk.Busy || !bigWalk.Live), "it runs its entry out, then ends (busy "
                + bigJob?.WalkNow?.Busy + ", live " + bigJob?.WalkNow?.Live + ")");
            yield return Act(Pouch(tree), "the tree's card on the new selection", false);
            var newJob = controller.PlantClickTarget();
            Check(newJob != null && newJob != bigJob, "the new selection starts its own job");
            // The new job's list should equal the selection list read at this moment.
            Check(newJob != null && newJob.WalkNow?.List.SequenceEqual(controller.PlantSelectionList()) == true,
                "its list is the new selection, frozen");
            yield return new WaitForSecondsRealtime(2.4f);
            yield return Shot("selection-change", area, 44f);
            Check(controller.ProblemSequence == problemsFirst && controller.JobSummarySequence == summaryFirst,
                "no message and no summary through the four plantings");
            // Cancels every remaining job before the preference is restored, so nothing keeps
            // walking after the test.
            controller.CancelAllJobs();
            yield return Frames(10);
            ActionSpeed.Preference = planner;

            // Screenshot names are prefixed with "walk-" and the layout, for example
            // "walk-phone-1hex-filled".
            IEnumerator Shot(string name, SiteData.Cell center, float distance)
                => Photograph("walk-" + layout + "-" + name, SiteFrame.ToUnity(center.x, bootstrap.GroundY(center.x, center.z), center.z), distance, bootstrap.CameraController.Yaw);

            bool IsGroundCover(string species) => controller.Catalog.Get(species)?.isGroundCover == true;
            bool IsTree(string species) => controller.Catalog.Get(species) is { } entry && (entry.form == "tree" || entry.form == "palm");
            static int JobsFor(SiteController c) => c.Jobs.Handles.Count;
            // Hexes apart on the grid.
            int Distance(SiteData.Cell a, SiteData.Cell b) => Torlavex.World.H3Path.GridDistance(a.index, b.index);

            // Each frame, a rise in a cell's count over its last seen value appends that cell
            // once, so two plants on one hex in one frame count once. Hexes that rise in the same
            // frame are appended in list order.
            IEnumerator Watch(List<SiteData.Cell> cells, Dictionary<string, int> counts)
            {
                while (watching)
                {
                    foreach (var cell in cells)
                    {
                        var used = Used(cell);
                        if (used > counts[cell.index])
                        {
                            counts[cell.index] = used;
                            planted.Add(cell.index);
                        }
                    }
                    yield return null;
                }
            }
        }

        /// <summary>How many of the hex's ground-cover slots are taken: its residents whose species is a ground cover.</summary>
        private int Used(SiteData.Cell cell) =>
            SiteRules.Residents(Torlavex.Net.WorldCells.Hex(bootstrap.Controller.World, cell.index))
                .Count(p => bootstrap.Controller.Catalog?.Get((string)p["species"])?.isGroundCover == true);
    }
}
