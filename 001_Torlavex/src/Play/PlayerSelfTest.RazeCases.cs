/*
 * Runs raze cases through the game's own clicks and key presses, then judges each outcome against
 * the controller's confirmed world, the recorded sounds, the drawn plants and the dead-tree dust
 * counters. Raze is the shared harness: each case method only builds the input coroutine, and Raze
 * records the state before, runs that input, waits for the new jobs, then compares. GrazeHex and
 * Keys produce the input, and the cell queries choose hexes by their contents and by distance from
 * area. Fields such as cases, sounds, flashes, silent and taken carry over between cases, so cases
 * run one after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The raze run's cases; its state is the closure RazeKindsRun holds.</summary>
        private sealed partial class RazeKindsRun
        {
        /// <summary>
        /// The input coroutine is only stepped at the yield of input, so everything it does lands
        /// after the before-state is taken. The case fails and stops at once when cells is empty or
        /// its first cell is null.
        /// </summary>
        IEnumerator Raze(string name, IReadOnlyList<SiteData.Cell> cells,
            IEnumerator input, bool expectSound)
        {
            cases += 1;
            if (cells.Count == 0 || cells[0] == null)
            { checks.Check(false, name + ": found its hex"); yield break; }
            LookAtCell(cells[0]);
            yield return WaitForSettledCamera();
            yield return WaitUntilIdle(15f);
            yield return checks.Snapshot(string.Format("raze-{0:00}-before", cases));
            // Keyed by cell index, so a cell listed twice makes ToDictionary throw.
            var razedBefore = cells.ToDictionary(c => c.index, c =>
                CellContents(controller.ConfirmedWorld, c));
            var beforeIds = cells.SelectMany(c =>
                SiteRules.Residents(HexRecord(controller.ConfirmedWorld, c))
                    .Select(p => (string)p["id"])).ToList();
            var beforeSounds = sounds.Count;
            var beforeProblem = controller.ProblemSequence;
            var beforeFlashes = flashes;
            // Job ids seen now are excluded later, so only jobs started by this case's input are
            // waited on and reported.
            var known = new HashSet<string>(controller.Jobs.Handles.Select(h => h.Id));
            // A missing DeadTrees counts as zero, so the deltas in the log still compute.
            var beforeFelled = view.DeadTrees?.FelledTotal ?? 0;
            var beforeSnaps = view.DeadTrees?.Snaps ?? 0;
            var beforeCapped = view.DeadTrees?.FellsCapped ?? 0;
            yield return input;
            yield return new WaitForSecondsRealtime(ClickRiseRatio);
            yield return checks.Snapshot(string.Format("raze-{0:00}-during", cases));
            var pending = controller.Jobs.Handles
                .Where(h => !known.Contains(h.Id)).ToList();
            // Ten seconds plus one HighlightPeriod per hex; with five hexes the wait ends 10 + 5 ×
            // HighlightPeriod seconds from now.
            var deadline = Time.realtimeSinceStartup + 10f
                + cells.Count * HighlightPeriod;
            // Stops when the time runs out or no new job is still running at server time; running
            // out of time is not itself a failed check.
            while (Time.realtimeSinceStartup < deadline
                && pending.Any(h => h.RunningAt(controller.ServerNowMs)))
                yield return null;
            yield return new WaitForSecondsRealtime(3f);
            yield return WaitUntilIdle(15f);
            yield return checks.Snapshot(string.Format("raze-{0:00}-after", cases));
            // Only sounds added since the count taken before the input belong to this case.
            var newSounds = sounds.Skip(beforeSounds).ToList();
            // A problem is reported only if the sequence moved, so an older LastProblem is not
            // blamed on this case.
            var problem = controller.ProblemSequence != beforeProblem
                ? controller.LastProblem : null;
            var jobReport = string.Join("; ", pending.Select(h =>
                h.Id + " " + (h.Refused ? "refused " + h.RefusalReason
                    : h.Confirmed ? "confirmed" : "unconfirmed")
                    + " items " + h.Total + " skipped "
                    + ((h.Record?["skipped"] as JArray)?.ToString(Newtonsoft.Json.Formatting.None)
                        ?? "[]")
                    + " filter " + h.Record?["filter"] + " picks "
                    + ((h.Record?["picks"] as JArray)?.ToString(Newtonsoft.Json.Formatting.None))
                    + " clear " + h.Record?["clear"]));
            var notes = string.Join(" | ", controller.HexNotes.Select(n => n.Reason + ": " + n.Text));
            Debug.Log("RAZE-CASE " + name + ": sounds " + newSounds.Count + " ("
                + string.Join(",", newSounds.Select(s => s.hex)) + "), jobs [" + jobReport
                + "], problem “" + problem + "”, red flashes "
                + (flashes - beforeFlashes)
                + ", notes “" + notes + "”, "
                + "felled +" + ((view.DeadTrees?.FelledTotal ?? 0) - beforeFelled)
                + ", snaps +" + ((view.DeadTrees?.Snaps ?? 0) - beforeSnaps)
                + ", capped +" + ((view.DeadTrees?.FellsCapped ?? 0) - beforeCapped));
            // The per-hex log is limited to the first six hexes to keep mass cases readable.
            foreach (var cell in cells.Take(6))
                Debug.Log("RAZE-CASE " + name + ": hex " + cell.index + ": before ["
                    + string.Join(", ", razedBefore[cell.index])
                    + "] after ["
                    + string.Join(", ", CellContents(
                        controller.ConfirmedWorld, cell)) + "] shown ["
                    + string.Join(", ", CellContents(controller.World, cell)) + "]");
            foreach (var sound in newSounds)
            {
                var hex = sound.hex;
                var c = cells.FirstOrDefault(cc => cc.index == hex);
                checks.Check(c != null, name + ": the raze sounded at a hex of this raze ("
                    + hex + "; the raze's hexes: "
                    + string.Join(", ", cells.Select(cc => cc.index)) + ")");
                if (c == null) { silent.Add(name + " " + hex + " (not this raze's hex)"); continue; }
                // Residents recorded with the sound win over the before-state; with neither, the
                // hex counts as changed.
                var before = sound.residents ?? (razedBefore.TryGetValue(hex, out var kept) ? kept : null);
                var now = CellContents(controller.ConfirmedWorld, c);
                var changed = before == null || !before.SequenceEqual(now);
                // Silent sounds are collected for the closing sound check and for the summary.
                if (!changed) silent.Add(name + " " + hex);
                checks.Check(changed, name + ": the raze sound at " + hex + " (item "
                    + sound.item + " of " + controller.Jobs.Handles.FirstOrDefault(h => h.Id == sound.job)?.Total + ") came with a change in the authority's world (before ["
                    + string.Join(", ", before ?? new List<string>()) + "], after ["
                    + string.Join(", ", now) + "])");
            }
            // An id counts as razed when no cell of the raze lists it any longer in the confirmed
            // world.
            var afterIds = beforeIds.Where(id => cells.All(c =>
                SiteRules.Residents(HexRecord(controller.ConfirmedWorld, c))
                    .All(p => (string)p["id"] != id))).ToList();
            // A razed id still drawn by the view fails the next check.
            var still = afterIds.Where(id => view.PlantOf(id) != null).ToList();
            checks.Check(still.Count == 0, string.Format(
                "{0}: every razed plant left the view ({1} razed, still drawn: {2})",
                name, afterIds.Count, string.Join(", ", still)));

            // Gives the dust effects up to four seconds to finish; a missing DeadTrees counts as
            // finished.
            var dustDeadline = Time.realtimeSinceStartup + 4f;
            while ((view.DeadTrees?.RazedCount ?? 0) > 0
                && Time.realtimeSinceStartup < dustDeadline)
                yield return null;
            checks.Check((view.DeadTrees?.RazedCount ?? 0) == 0, string.Format(
                "{0}: every razed plant's dust ended ({1} still turning to dust)", name,
                view.DeadTrees?.RazedCount ?? 0));
            // When no sound is expected, the check passes if no new sound came or the silent list
            // is empty.
            if (expectSound)
                checks.Check(newSounds.Count > 0, string.Format(
                    "{0}: the raze sounded ({1} items)", name, newSounds.Count));
            else
                checks.Check(newSounds.Count == 0 || silent.Count == 0, string.Format(
                    "{0}: no sound without a result ({1} items)", name, newSounds.Count));
            // An open raze question is cancelled so the next case does not start with it.
            if (controller.PendingRaze != null)
            {
                Debug.Log("RAZE-CASE " + name + ": a raze question stays open at the end, about "
                    + string.Join(", ", controller.PendingRaze.Cells.Select(c => c.index)) + "; cancelled.");
                controller.CancelRazeConfirmation();
            }
            // Leave the site unselected for the next case.
            controller.ApplySelection(new List<string>(),
                SiteController.SelectOp.Replace, true);
            yield return Frames(4);
        }

        // The operator's case: two clicks on the mixed hex pick the koa,
        // then record what the raze question says before answering it.
        IEnumerator OperatorCase()
        {
            yield return GrazeHex(mixed);
            yield return new WaitForSecondsRealtime(1f);
            yield return GrazeHex(mixed);
            yield return Frames(6);
            // The "-" stands in for a missing koa id so that the check fails instead of matching.
            checks.Check(controller.PlantSelection.Contains(koaInMixed ?? "-"),
                "the operator's case: the second click picked the koa ("
                + string.Join(", ", controller.PlantSelection) + ")");
            // Between the two presses the question is rebuilt from the pending raze so its wording
            // can be recorded.
            yield return Keys((Key)PhotoGridWide);
            yield return Frames(6);
            var question = RazeConfirmationView.Build(controller.Catalog, controller.World,
                controller.PendingRaze, controller.RazeFilter, site);
            // Without a question, mixedQuestion reads "none" and mixedRazes stays null.
            mixedQuestion = question == null ? "none" : question.RazedText + " " + question.KeptText;
            mixedRazes = question != null ? question.RazedText : null;
            yield return Keys((Key)PhotoGridWide);
        }

        IEnumerator PickCase(SiteData.Cell cell, string species)
        {
            yield return GrazeHex(cell);
            var picked = ShownResident(cell, species);
            // When no such species lives on the hex nothing is picked, but the keys are still
            // pressed.
            if (picked != null)
                controller.PickPlant(picked, PlantPick.Only);
            yield return Frames(6);
            yield return Keys((Key)PhotoGridWide, (Key)PhotoGridWide);
        }

        /// <summary>
        /// Every hex except mixed passes.
        /// </summary>
        bool Permitting(SiteData.Cell c) => c != mixed;

        IEnumerator KiaweCase()
        {
            yield return GrazeHex(mixed2);
            // The plant is chosen by setting the selection directly, not by a second click.
            controller.SetPlantSelection(new[] { kiawe2 });
            yield return Frames(6);
            yield return Keys((Key)PhotoGridWide, (Key)PhotoGridWide);
        }

        // The mass case: every hex of it selected at once, then one raze.
        IEnumerator MassCase()
        {
            // All mass hexes are assigned as one confirmed selection, so a single raze covers
            // them.
            controller.ApplySelection(mass.Select(c => c.index).ToList(),
                SiteController.SelectOp.Replace, true);
            yield return Frames(6);
            yield return Keys((Key)PhotoGridWide, (Key)PhotoGridWide);
        }

        IEnumerator GrazeHex(SiteData.Cell cell)
        {
            // Up to three clicks; it stops once the hex is selected or the graze brush is active,
            // and after three misses it returns without a failed check.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                yield return checks.Click(checks.ScreenOf(cell));
                yield return new WaitForSecondsRealtime(CloseLookDown);
                if (controller.Selection.Contains(cell.index)
                    || controller.ActiveBrush == Verb.Raze)
                    yield break;
                Debug.Log("SelfTest: raze kinds: the click on " + cell.index + " selected "
                    + string.Join(", ", controller.Selection)
                    + " (animal " + controller.SelectedAnimal + "); again.");
            }
        }

        /// <summary>
        /// Four frames pass after each key so its effect is handled before the next press.
        /// </summary>
        IEnumerator Keys(params Key[] keys)
        {
            foreach (var key in keys)
            {
                yield return checks.PressKey(key);
                yield return Frames(4);
            }
        }

        /// <summary>
        /// Steps through the ring by three and wraps; with ten ring cells, i = 4 gives 12 % 10 = 2.
        /// </summary>
        SiteData.Cell RingCell(int i) => ring[i * 3 % ring.Count];

        /// <summary>
        /// Plants the ring round a bare area hex by plan, then runs the cases in turn: the
        /// operator's on mixed, a pick, the kiawe on mixed2 and the mass raze.
        /// </summary>
        internal IEnumerator Cases()
        {
            var empty = checks.EmptyPlantableCells(int.MaxValue, 0f);
            area = empty.FirstOrDefault();
            checks.Check(area != null, "raze kinds: found a bare hex to plant around");
            if (area == null) yield break;
            taken.Add(area.index);
            // Ten cells, so RingCell steps through each of them once.
            ring = CellsNear((c, hex) => FreeCell(c) && empty.Contains(c) && !SiteRules.Residents(hex).Any()).Take(10).ToList();
            checks.Check(ring.Count == 10, "raze kinds: ten bare hexes round the area (" + ring.Count + ")");
            if (ring.Count < 10) yield break;
            taken.UnionWith(ring.Select(c => c.index));
            mixed = RingCell(0);
            mixed2 = RingCell(1);
            var pick = RingCell(2);
            mass = Enumerable.Range(3, 3).Select(RingCell).Where(Permitting).ToList();
            plan.Add((mixed, "acacia-koa", 0));
            plan.Add((mixed, "ilima", 0));
            plan.Add((mixed2, "kiawe", 1));
            plan.Add((mixed2, "ilima", 1));
            plan.Add((pick, "kiawe", 2));
            plan.Add((pick, "ilima", 2));
            plan.AddRange(mass.Select((c, i) => (c, "ilima", 3 + i)));
            foreach (var species in plan.Select(e => e.Item2).Distinct())
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = plan.Count });
            yield return WaitUntilIdle(15f);
            // The first plant of a hex stands centred, the next at a random spot.
            foreach (var entry in plan)
                controller.Submit(new JObject
                {
                    ["type"] = "plant", ["cell"] = entry.Item1.index, ["species"] = entry.Item2,
                    ["placement"] = plan.First(e => e.Item1 == entry.Item1).Item2 == entry.Item2 ? "centered" : "random",
                }, null, true);
            yield return WaitUntilIdle(15f);
            yield return WaitFor(() => plan.All(e => ShownResident(e.Item1, e.Item2) != null), 20f);
            checks.Check(plan.All(e => ShownResident(e.Item1, e.Item2) != null), "raze kinds: every planned plant stands ("
                + string.Join(", ", plan.Where(e => ShownResident(e.Item1, e.Item2) == null).Select(e => e.Item1.index + " " + e.Item2)) + " missing)");
            yield return WaitFor(PlanSettled, 10f);
            koaInMixed = ShownResident(mixed, "acacia-koa");
            kiawe2 = ShownResident(mixed2, "kiawe");

            yield return Raze("the operator's case", new[] { mixed }, OperatorCase(), true);
            Debug.Log("RAZE-CASE the operator's case: the question read “" + mixedQuestion + "” (razes “" + mixedRazes + "”)");
            yield return Raze("a picked kiawe", new[] { pick }, PickCase(pick, "kiawe"), true);
            yield return Raze("a kiawe by selection", new[] { mixed2 }, KiaweCase(), true);
            yield return Raze("the mass raze", mass, MassCase(), true);
            checks.Check(silent.Count == 0, "raze kinds: every raze sound came with a result (" + cases + " cases; silent: " + string.Join(", ", silent) + ")");
        }

        /// <summary>
        /// Null when the site has no cell of that index.
        /// </summary>
        SiteData.Cell CellNamed(string n) =>
            site.CellsByIndex.TryGetValue(n, out var cell) ? cell : null;

        /// <summary>
        /// A null cell, a pasture, any infrastructure or canopy, or a hex already taken rules the
        /// cell out.
        /// </summary>
        bool FreeCell(SiteData.Cell c) =>
            c != null && SoilValue.BarePlantable(c) && c.pasture == null
            && (c.infrastructure == null || c.infrastructure.Count <= 0)
            && (c.canopies == null || c.canopies.Count <= 0)
            && !taken.Contains(c.index);

        /// <summary>
        /// Returns the id of the first resident of that species in the confirmed world that is not
        /// marked preExisting; a missing flag counts as not pre-existing, and null means none was
        /// found.
        /// </summary>
        string ShownResident(SiteData.Cell cell, string species) =>
            (string)SiteRules.Residents(HexRecord(controller.ConfirmedWorld, cell))
                .FirstOrDefault(p => (string)p["species"] == species
                    && (bool?)p["preExisting"] != true)?["id"];

        /// <summary>
        /// True when no planned plant is still moving.
        /// </summary>
        bool PlanSettled() => plan.All(PlanEntryStill);

        bool PlanEntryStill((SiteData.Cell, string, int) entry)
        {
            var id = ShownResident(entry.Item1, entry.Item2);
            // An entry whose plant cannot be found counts as settled.
            if (id == null) return true;
            var plant = view.PlantOf(id);
            return !(plant != null && plant.Moving);
        }

        /// <summary>
        /// Keeps non-pasture, untaken cells whose confirmed hex matches, nearest first by squared
        /// x-z distance from area; a cell at (3, 4) with area at (0, 0) scores 25.
        /// </summary>
        List<SiteData.Cell> CellsNear(Func<SiteData.Cell, JToken, bool> match) =>
            site.ProjectCells
                .Where(c => c.pasture == null && !taken.Contains(c.index)
                    && match(c, HexRecord(controller.ConfirmedWorld, c)))
                .OrderBy(c => (c.x - area.x) * (c.x - area.x) + (c.z - area.z) * (c.z - area.z))
                .ToList();
        }
    }
}
