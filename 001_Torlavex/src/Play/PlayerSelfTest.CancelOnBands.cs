/*
 * Runs a cancel scenario on the live site in four steps. It plants from the fullest seed slot over
 * the brushed selection, then fertilizes half of a second group of hexes 30 to 45 m away. A tap
 * above the Fertilize band adds a job for the other half, and then each Cancel band is tapped in
 * turn. Each step taps the interface, waits with a timeout for the controller to report the
 * matching job, and forces a HUD refresh plus a few frames before reading the UI. One snapshot of
 * job handles, taken before the first tap, is shared by every later step so only jobs started here
 * are counted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Every early exit and the normal end call Deselect, so the brushed selection never
        /// outlives this step.
        /// </summary>
        IEnumerator CancelOnTheBands()
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            var site = bootstrap.Site;
            // Slots with no seeds are dropped and the fullest is taken, so slot is null only when
            // no slot holds any seeds.
            var slot = ViewModelNow().Pouch
                .Where(item => item.Seeds > 0)
                .OrderByDescending(item => item.Seeds)
                .FirstOrDefault();
            // Selection names the site can't resolve are skipped; the first resolved cell anchors
            // the distance search below.
            var brushed = controller.Selection.Select(name => site.CellsByIndex.GetValueOrDefault(name)).Where(cell => cell != null).ToList();
            var from = brushed.FirstOrDefault();
            // Candidates sit 30 to 45 m from that anchor, nearest first, with ordinal name order
            // breaking ties so the pick repeats across runs; with no brushed cell the sequence is
            // empty.
            var pair = from == null
                ? Enumerable.Empty<Cell>()
                : site.cells.Where(cell => MetresApart(cell, from) >= 30f && MetresApart(cell, from) <= 45f)
                .OrderBy(cell => MetresApart(cell, from)).ThenBy(cell => cell.index, StringComparer.Ordinal);
            // Item1 is the chosen far cell and Item2 the hexes fertilized later; requiring at
            // least 4 leaves both halves non-empty.
            // The free plantable hexes in the ring round a cell.
            List<Cell> HexGroups(SiteData s, Cell c)
            {
                var free = EmptyPlantableCells(int.MaxValue, 0f);
                return HexSelection.Brush(c, 1, s).Where(free.Contains).ToList();
            }
            // Whether a job works exactly these hexes.
            bool SameHexes(JobHandle job, List<Cell> cells) => new HashSet<string>(job.Items).SetEquals(cells.Select(c => c.index));
            var pick = FirstWithGroup(pair, cell => HexGroups(site, cell), 4);
            var to = pick.Item1;
            var rest = pick.Item2;
            Check(slot != null && rest.Count >= 4, $"a pouch slot with seeds ({slot?.Seeds ?? 0}) and a second "
                + $"group of free hexes 30 to 45 m from the brushed ones ({rest.Count} hexes)");
            // Without a slot or a large enough group nothing below can run, so the selection is
            // cleared and the coroutine ends.
            if (slot == null || rest.Count < 4)
            {
                controller.Deselect();
                yield break;
            }

            // Slot indices start at 0 while the label counts from 1, e.g. index 2 gives "Pouch 3"
            // and band "frame-slot-2".
            var label = $"Pouch {slot.Index + 1}";
            var band = $"frame-slot-{slot.Index}";
            // Midpoint of both groups on the ground plane; mid.y holds the site z, which goes back
            // into the z slot of ToUnity, 4 m above the ground there.
            var mid = new Vector2((from.x + to.x) / 2f, (from.z + to.z) / 2f);
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(
                mid.x, bootstrap.GroundY(mid.x, mid.y) + 4f, mid.y), WatchSeconds, 0.9f, 0f);
            yield return Frames(10);

            // Snapshot of existing handles, so the planting search and NewJobs ignore jobs started
            // before this step.
            var before = new HashSet<JobHandle>(controller.Jobs.Handles);
            yield return TapInterface(FrameCell(band), label + " on the brushed hexes");
            JobHandle planting = null;
            // The assignment inside the predicate keeps the found job; SameHexes ties it to the
            // brushed cells rather than to any new planting.
            yield return WaitFor(() => (planting = controller.Jobs.Handles.FirstOrDefault(job =>
                    job.Verb == JobVerb.Plant && !before.Contains(job) && SameHexes(job, brushed))) != null, 3f);
            Check(planting != null, $"the pouch slot starts a planting over the brushed hexes "
                + $"({label}; {brushed.Count} hexes, {slot.Seeds} seeds of {slot.Species})");
            hud.ForceRefresh();
            yield return Frames(3);
            // The band is checked only while the planting still runs, since a short planting may
            // already be over.
            if (planting != null && planting.RunningAt(controller.ServerNowMs))
                CheckBand(band, label);

            // The first half is fertilized now and the rest later by the tap above the band; with
            // 5 hexes, half is 2, so the later job gets 3.
            int half = rest.Count / 2;
            controller.ApplySelection(rest.Take(half).Select(cell => cell.index).ToList(), SiteController.SelectOp.Replace, true);
            hud.ForceRefresh();
            yield return Frames(5);
            yield return TapInterface(FrameCell("frame-fertilize"), "Fertilize");
            JobHandle fertilize = null;
            yield return WaitFor(() => (fertilize = controller.Jobs.Handles.FirstOrDefault(job =>
                    job.Verb == JobVerb.Fertilize)) != null, 5f);
            hud.ForceRefresh();
            yield return Frames(5);
            // The cell shows the verb being worked on the group.
            var lit = Element(card => card.ClassListContains("frame-verb-card")
                && card.Q<Label>("frame-verb-band").text.Contains("Fertilize"));
            // Running, lit and no Stop × must all hold; the message prints each part so a failure
            // shows which one broke.
            Check(fertilize != null && fertilize.RunningAt(controller.ServerNowMs) && lit != null
                    && lit.ClassListContains("fr-lit") && FrameCell("frame-fertilize-stop") == null,
                "while it runs, Fertilize is lit, with no Stop × on it (running "
                + $"{fertilize?.RunningAt(controller.ServerNowMs)}, " +
                $"lit {lit?.ClassListContains("fr-lit")}, Stop × {FrameCell("frame-fertilize-stop") != null})");
            Check(VerbWordText("frame-fertilize")?.Contains("/") == true, "the lit cell shows done of total");
            CheckBand("frame-fertilize", "Fertilize");
            yield return CloseNewMissionPopUp();

            controller.ApplySelection(rest.Skip(half).Select(cell => cell.index).ToList(), SiteController.SelectOp.Replace, true);
            hud.ForceRefresh();
            yield return Frames(5);
            var word = VerbWordText("frame-fertilize");
            // Recorded before the tap so the message shows whether the first job was still running
            // when the second was added.
            bool ranAtTap = fertilize != null && fertilize.RunningAt(controller.ServerNowMs);
            yield return TapAboveBand("frame-fertilize", "Fertilize again, above its band, on the rest of the group");
            // Passes only when a second new Fertilize job exists and the first is uncancelled,
            // meaning the tap added rather than replaced.
            yield return WaitFor(() =>
                NewJobs(JobVerb.Fertilize).Count >= 2
                    && (fertilize == null || fertilize.CancelledAtMs == null), 3f);
            hud.ForceRefresh();
            yield return Frames(3);
            var fertilizes = NewJobs(JobVerb.Fertilize);
            Check(fertilizes.Count >= 2 && (fertilize == null || fertilize.CancelledAtMs == null),
                "a tap above Fertilize's band adds a job and stops none ("
                + $"{fertilizes.Count} Fertilize jobs; the first ran at the tap {ranAtTap}, " +
                $"stopped {fertilize != null && fertilize.CancelledAtMs != null}; " +
                $"the cell read \"{word}\", now \"{VerbWordText("frame-fertilize")}\")");
            yield return CloseNewMissionPopUp();
            // The time until the last of the running new jobs ends.
            yield return BandPictures("tcancel", () => NewJobs(JobVerb.Fertilize).Append(planting).Where(job => job != null && job.RunningAt(controller.ServerNowMs))
                .Select(job => JobSchedule.LastCompletionAt(job.Record) - controller.ServerNowMs).DefaultIfEmpty(0L).Max(), true);
            yield return CloseNewMissionPopUp();
            // Only jobs running now are expected to stop; finished ones have nothing to cancel and
            // stay out of the count.
            var runningAtCancel = fertilizes.Where(job => job.RunningAt(controller.ServerNowMs)).ToList();
            bool plantingRan = planting != null && planting.RunningAt(controller.ServerNowMs);
            var bandsOn = BandOf("frame-fertilize");
            // With no band, the only acceptable state is no running Fertilize job; the wait and
            // check below still need at least one running job.
            if (bandsOn != null) yield return TapInterface(bandsOn, "Fertilize's Cancel band");
            else Check(runningAtCancel.Count == 0, $"Fertilize shows its Cancel band while {runningAtCancel.Count} of its jobs run");
            yield return WaitFor(() => runningAtCancel.Count > 0
                && runningAtCancel.All(job => job.CancelledAtMs != null), 3f);
            // The planting must stay uncancelled, showing the band is scoped to its own verb.
            Check(runningAtCancel.Count > 0 && runningAtCancel.All(job => job.CancelledAtMs != null)
                && planting != null && planting.CancelledAtMs == null,
                "the band cancels Fertilize's jobs and no other ("
                + $"{runningAtCancel.Count(job => job.CancelledAtMs != null)} of {runningAtCancel.Count} running stopped; "
                + $"the planting stopped {planting?.CancelledAtMs != null}, ran at the tap {plantingRan}, " +
                $"runs now {planting?.RunningAt(controller.ServerNowMs)})");
            hud.ForceRefresh();
            yield return Frames(3);
            Check(BandOf("frame-fertilize") == null, "Fertilize's band goes once its jobs stopped");
            yield return CloseNewMissionPopUp();

            // A band tap while the planting runs cancels it: caught on the wire.
            var bandOf = BandOf(band);
            // A planting that already ended has nothing to cancel, so this step is logged instead
            // of checked.
            if (planting == null || !planting.RunningAt(controller.ServerNowMs))
            {
                Debug.Log($"SelfTest: the planting over the brushed hexes ended before a tap on its band (running {planting?.RunningAt(controller.ServerNowMs)}).");
            }
            else
            {
                Check(bandOf != null, $"while its planting runs, {label} still shows its Cancel band");
                if (bandOf == null) { controller.Deselect(); yield break; }
                var finishedInFlight = false;
                var endedBeforeClick = false;
                // Any resolved session action is passed to OnWire with the planting, so a
                // finish reported while job.cancel was in flight still counts.
                // The authority refused the job.cancel of this planting because it had finished.
                bool OnWire(JObject req, bool ok, string error, JobHandle job) =>
                    !ok && error == "job-finished" && (string)req?["type"] == "job.cancel" && (string)req["job"] == job?.Id;
                System.Action<JObject, bool, string> settled = (req, ok, error) =>
                    { if (OnWire(req, ok, error, planting)) finishedInFlight = true; };
                // This handler sets the flag only when the band is clicked after the planting has
                // already ended, so a click alone does not end the wait below.
                System.Action onEnd = () => endedBeforeClick = !planting.RunningAt(controller.ServerNowMs);
                controller.Session.ActionResolved += settled;
                if (bandOf != null) bandOf.clicked += onEnd;
                // The finally block unhooks both handlers once the tap and wait are done, so they
                // don't react to later traffic.
                try
                {
                    yield return TapInterface(bandOf, $"{label}'s Cancel band");
                    yield return WaitFor(() => planting.CancelledAtMs != null || finishedInFlight
                        || endedBeforeClick, 3f);
                }
                finally
                {
                    controller.Session.ActionResolved -= settled;
                    if (bandOf != null) bandOf.clicked -= onEnd;
                }
                if (finishedInFlight)
                    Debug.Log($"SelfTest: {label}'s Cancel band sent job.cancel for {planting.Id}, and the authority answered job-finished (it ended while job.cancel was in flight).");
                else if (endedBeforeClick)
                    Debug.Log($"SelfTest: {label}'s Cancel band clicked after planting {planting.Id} had already ended naturally during TapInterface.");
                // Any of the three outcomes passes: cancelled, finished in flight, or the band
                // clicked after the planting ended.
                Check(planting.CancelledAtMs != null || finishedInFlight || endedBeforeClick,
                    $"the slot's band cancels its planting ({label})");
            }
            controller.Deselect();

            // The local function re-reads current handles on each call against the same snapshot,
            // so it sees jobs added since the last call.
            List<JobHandle> NewJobs(JobVerb verb) =>
                controller.Jobs.Handles.Where(job => job.Verb == verb && !before.Contains(job)).ToList();
        }
    }
}
