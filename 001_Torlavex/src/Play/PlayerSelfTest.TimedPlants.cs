/*
 * Drives the running game through simulated mouse and keyboard input to check timed plant actions.
 * It seeds and plants species around an open hex, picks one plant in the hex panel and razes it
 * with two presses of R, collects a wild plant from nearby grass, then places a post and deletes
 * it. Each stage clicks or presses, waits a few frames, then looks up its job with task, passing
 * jobsBefore. Each stage then asserts the job's item count and pick set through Check. Each found
 * job id is added to jobsBefore, and the action-speed preference is switched off for the run and
 * restored at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.World;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        IEnumerator TimedPlantsTest()
        {
            var controller = bootstrap.Controller;
            var site = bootstrap.Site;
            var iface = bootstrap.Interface;
            yield return Frames(5);
            // Virtual devices are added only when none are held yet, so later runs reuse the same
            // mouse and keyboard.
            if (mouse == null) mouse = InputSystem.AddDevice<Mouse>();
            if (keyboard == null) keyboard = InputSystem.AddDevice<Keyboard>();
            // Saved here so the original preference can be put back once the run reaches its end.
            var oldSpeed = ActionSpeed.Preference;
            // the test owns the speed, so a clicked queue's share of a second does not elapse in the middle
            ActionSpeed.Preference = false;
            // Ids of jobs that exist before the test starts, passed to every task lookup below.
            var jobsBefore = new HashSet<string>(controller.Jobs.Handles.Select(job => job.Id));
            var area = OpenArea();
            Check(area != null, "found an open area");
            if (area == null) yield break;
            // the picker shows only plants with seeds in the bank, so the menus have
            // exactly the seeded species to offer
            var seeded = (World?["seedBank"]?["pouch"] as JArray)?.OfType<JObject>()
                .Select(s => (string)s["species"]).Where(s => s != null).ToList() ?? new List<string>();
            // A species can be both qualified and favourable, so the same species may be planted
            // on this hex twice.
            var plantable = seeded.Where(s => SiteRules.PlantingBlocker(area, Net.WorldCells.Hex(World, area.index), controller.IsPost(area.index), controller.Catalog.Get(s)) == null).ToList();
            var favourable = seeded.Where(s => controller.Catalog.Get(s)?.Status(site.Region) == "native").ToList();
            // Every seeded species gets 30 seeds, so the plantings below do not run the bank dry.
            foreach (var seed in seeded)
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = seed, ["amount"] = 30 });
            var two = area;
            foreach (var species in plantable.Take(3)) Plant(two, species);
            foreach (var species in favourable.Take(3)) Plant(two, species);
            // Takes the second cell of the radius-1 brush around the area; First throws if the
            // brush yields only one cell.
            var three = HexSelection.Brush(area, 1, site).Skip(1).First();
            foreach (var species in plantable.Take(2)) Plant(three, species);
            // Waits up to 15 seconds until every job handle has a null id.
            yield return WaitFor(() => controller.Jobs.Handles.All(job => job.Id == null), 15f);

            var residents = SiteRules.Residents(Net.WorldCells.Hex(World, two.index));
            Check(residents.Count >= 3, $"the hex holds {residents.Count} plants");
            // the hex has to be visible for the panel to show its plant rows
            Frame(two, 22f);
            yield return Frames(10);
            var place = ScreenOf(two);
            yield return Single(place);
            yield return Frames(4);
            // A click can leave a focus set; clearing it lets the selection checks and the plant
            // rows apply to the clicked hex.
            if (controller.Focus != null)
            {
                controller.ClearFocus();
                yield return Frames(2);
            }
            Check(controller.Selection.Count == 1 && controller.Selection.Contains(two.index), "a click selects the hex");
            // Clicks the first plant row, which should pick exactly one plant.
            yield return ClickInterface(iface.PlantRowElement(0));
            yield return Frames(3);
            var picked = controller.PlantSelectionNow().ToList();
            Check(picked.Count == 1, $"a click on a plant row picks one plant ({string.Join(", ", picked)})");
            if (picked.Count != 1) yield break;
            // The count before the raze, used later to check that exactly one plant went.
            var before = SiteRules.Residents(Net.WorldCells.Hex(World, two.index)).Count;
            // R asks first
            yield return Press(Key.R);
            yield return Frames(3);
            Check(controller.PendingRaze != null, "R asks first (the raze confirmation)");
            yield return Press(Key.R);
            yield return Frames(4);
            var raze = task(JobVerb.Raze, jobsBefore);
            // The job must hold one item, and its pickSets must be a single set holding only the
            // picked species, e.g. [["x"]] when "x" was picked.
            Check(raze != null && raze.Total == 1
                && raze.Record["pickSets"] is JArray picks && picks.Count == 1
                && picks[0] is JArray set && set.Count == 1 && (string)set[0] == picked[0],
                $"R again starts a raze job of one item, the picked plant ({raze?.Record["pickSets"]?.ToString(Formatting.None)})");
            if (raze == null) yield break;
            // Added so the collect and delete lookups below do not find this raze job again.
            jobsBefore.Add(raze.Id);
            // the per-target advancement is inside the first second
            yield return new WaitForSecondsRealtime(0.06f);
            var loop = iface.LoopOf(Verb.Raze);
            Check(loop != null && loop.Busy && loop.Total == 1 && iface.JobBarsShown.Any(b => b.Item1 == two.index),
                $"the Raze button loops and a bar shows over the hex ({loop?.Done}/{loop?.Total}; {iface.JobBarsShown.Count} bars)");
            Check(SiteRules.Residents(Net.WorldCells.Hex(World, two.index)).Any(i => (string)i["species"] == picked[0]),
                "the plant is still there before its second");
            yield return Snapshot("timed-01-raze-picked");

            // Polls the site cell's own plant list for up to 5 seconds before the resident count
            // is read again.
            yield return WaitFor(() => SiteRules.Residents(Net.WorldCells.Hex(World, two.index)).All(i => (string)i["species"] != picked[0]), 5f);
            yield return WaitJobsEmpty();
            yield return Frames(10);
            var left = SiteRules.Residents(Net.WorldCells.Hex(World, two.index));
            // For example, with 4 residents before, exactly 3 must remain, and none of them may be
            // the picked species.
            Check(left.All(i => (string)i["species"] != picked[0]) && left.Count == before - 1,
                $"then only the picked plant goes ({before} → {left.Count})");

            // ----- collect a wild plant from a hex of open grass -----
            yield return Press(Key.Z);   // clear the Raze pick
            yield return Frames(3);
            // Candidate cells have no pasture and no infrastructure and are ordered by world
            // distance from the area. The first one whose territory is wild is taken.
            var wild = site.ProjectCells.Where(c => c.pasture == null && c.infrastructure.Count == 0)
                .OrderBy(c => Vector2.Distance(new Vector2(c.x, c.z), new Vector2(area.x, area.z)))
                .FirstOrDefault(c => c.wild != null && c.wild.Count > 0);
            Check(wild != null, "found a hex of wild grass with seeds");
            if (wild != null)
            {
                Frame(wild, 22f);
                yield return Frames(10);
                yield return Single(ScreenOf(wild));
                yield return Frames(4);
                if (controller.Focus != null)
                {
                    controller.ClearFocus();
                    yield return Frames(2);
                }
                // Pairs each shown row key with its index; when no key starts with "wild:", the
                // default tuple has a null key.
                var row = iface.PlantRowsShown.Select((r, i) => (key: r.Item1, index: i))
                    .FirstOrDefault(r => r.key?.StartsWith("wild:") ?? false);
                Check(row.key != null,
                    $"the hex lists a wild plant ({string.Join(" | ", iface.PlantRowsShown.Select(r => r.Item1))})");
                if (row.key != null)
                {
                    yield return ClickInterface(iface.PlantRowElement(row.index));
                    yield return Frames(3);
                    yield return ClickInterface(iface.VerbButton(Verb.Collect));
                    yield return Frames(4);
                    var collect = task(JobVerb.Collect, jobsBefore);
                    // The collect job's single pick set must hold the wild row's key exactly as
                    // the panel shows it.
                    Check(collect != null && collect.Total == 1
                        && collect.Record["pickSets"] is JArray sets && sets.Count == 1
                        && sets[0] is JArray set2 && set2.Count == 1 && (string)set2[0] == row.key,
                        $"Collect on the picked wild plant starts a collect job of one item ({collect?.Record["pickSets"]?.ToString(Formatting.None)})");
                    if (collect != null) jobsBefore.Add(collect.Id);
                    yield return new WaitForSecondsRealtime(0.06f);
                    var cloop = iface.LoopOf(Verb.Collect);
                    Check(cloop != null && cloop.Busy && cloop.Total == 1, "the Collect button loops");
                    yield return Snapshot("timed-02-collect-picked");
                    // Waits until the collect job's id no longer appears among the handles, or
                    // goes straight on when no job was found.
                    yield return WaitFor(() => collect == null || controller.Jobs.Handles.All(job => job.Id != collect.Id), 5f);
                    yield return WaitJobsEmpty();
                }
                // Brings the camera back to the planted area before the post stage.
                Frame(area, 22f);
                yield return Frames(10);
            }
            yield return Press(Key.Z);   // clear the Collect pick
            yield return Frames(3);

            // ----- a post deleted on its second -----
            var removed = (World?["removedCanopyIds"] as JArray)?.Select(id => (string)id).ToHashSet();
            var wide = HexSelection.Brush(area, 2, site).FirstOrDefault(c => !controller.IsPost(c.index) && SiteRules.PostPlacementProblem(c, Net.WorldCells.Hex(World, c.index), removed) == null);
            // The post is placed by a direct submit rather than through input, on the first cell
            // within radius 2 that accepts one. The stage is skipped when no cell qualifies or the
            // submit is not applied.
            if (wide != null && controller.Submit(new JObject { ["type"] = "post.add", ["cell"] = wide.index }).sent)
            {
                yield return WaitJobsEmpty();
                controller.ClearFocus();
                // Replaces the selection with the post hex only, so Delete acts on that one post.
                controller.ApplySelection(new[] { wide.index }, SiteController.SelectOp.Replace);
                yield return Frames(4);
                yield return Press(Key.Delete);
                yield return Frames(4);
                var delete = task(JobVerb.Delete, jobsBefore);
                // The failure message carries the selection, the focus kind and the controller's
                // last problem.
                Check(delete != null && delete.Total == 1,
                    $"Del on one post starts a delete job of one item ({delete?.Total}; " +
                    $"selected {string.Join(",", controller.Selection)}; focus {controller.Focus?.Kind}; {controller.LastProblem})");
                // Checked right after the press, while the delete job should still be inside its
                // first second.
                Check(controller.IsPost(wide.index), "the post stays until its second");
                yield return WaitFor(() => !controller.IsPost(wide.index), 5f);
                yield return WaitJobsEmpty();
                yield return Frames(10);
                Check(!controller.IsPost(wide.index), "then it goes");
            }
            // leave nothing picked
            yield return Press(Key.Z);
            // Restored only after the final Z has cleared any pick.
            ActionSpeed.Preference = oldSpeed;
            yield return WaitJobsEmpty();

            // The test's own helpers.
            void Plant(SiteData.Cell cell, string species) =>
                controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = species, ["placement"] = "random" });
            // The newest job of the verb that was not there before.
            JobHandle task(JobVerb verb, HashSet<string> known) => controller.Jobs.Handles.LastOrDefault(job => job.Verb == verb && !known.Contains(job.Id));
            IEnumerator WaitJobsEmpty() => WaitFor(() => !controller.Jobs.Handles.Any(job => job.RunningAt(controller.ServerNowMs)), 30f);
        }
    }
}
