/*
 * Runs a scripted pass through the action box of planted hexes as a coroutine. It seeds the
 * pouch's tree species, plants three nearby hexes, and then drives keys and clicks through the
 * controller (view) and the interface (hud). After each action it waits a few frames and reads
 * back the controller, the interface or the world record, recording the result with Check. The
 * steps must run in this order because each builds on the last: the rows picked by clicking are
 * the ones R confirms, and Escape must leave them in place. The raze filter set for one step is
 * reset before the next step runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.LowLevel;
using UnityEngine.UIElements;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.World;
using Cell = Torlavex.World.SiteData.Cell;

namespace Torlavex.Play
{
    /// <summary>
    /// Drives the game as a player would, through its own controller and interface, and checks the results.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Plays the action box of planted hexes: the plant rows, page turns, picking rows by click, Shift + click and
        /// double-click, the raze confirmation, and razing by filter and by species.
        /// </summary>
        private IEnumerator ActionBoxTest()
        {
            // The controller and the interface are read once here, and every later step acts on
            // these same two objects.
            var view = bootstrap.Controller;
            var hud = bootstrap.Interface;
            yield return Frames(5);
            var open = OpenArea();
            Check(open != null, "found an open area for the action box test");
            // Without an open area there is nowhere to plant, so the test ends here after
            // recording the failure.
            if (open == null) yield break;
            // Species names come from the world's seed bank pouch, and entries without a species
            // string are dropped. A missing pouch leaves the list null, and the check below
            // catches that.
            var pouch = (World?["seedBank"]?["pouch"] as JArray)
                ?.OfType<JObject>().Select(s => (string)s["species"]!).Where(s => s != null).ToList();
            // Only species that the catalog knows are kept, because the status and raze-filter
            // lookups later go through the catalog.
            var trees = pouch?.Where(s => view.Catalog.Get(s) != null).ToList();
            Check(trees != null && trees.Count > 0, "the pouch has a tree species");
            if (trees == null || trees.Count == 0) yield break;
            // Each tree species in the pouch gets a debug.seed action with an amount of 30 before
            // anything is planted.
            foreach (var t in trees)
                view.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = t, ["amount"] = 30 });
            // The steps below index the first three brushed hexes directly, so the brush of size 1
            // around the open cell must yield at least three.
            var hexes = HexSelection.Brush(open, 1, bootstrap.Site).Take(3).ToList();
            // Plants one of the species at a random spot in the hex.
            void RefillHex(SiteData.Cell c, string species) =>
                view.Submit(new JObject { ["type"] = "plant", ["cell"] = c.index, ["species"] = species, ["placement"] = "random" }, null, true);

            // Three hexes carry plants: hex 0 three (two of the first species, one of the second where the pouch has
            // two), hexes 1 and 2 one each.
            RefillHex(hexes[0], trees[0]);
            RefillHex(hexes[0], trees[0]);
            // When the pouch holds only one species, the third plant in hex 0 is the first species
            // again, so hex 0 holds three plants of one species.
            RefillHex(hexes[0], trees.Count > 1 ? trees[1] : trees[0]);
            RefillHex(hexes[1], trees[0]);
            RefillHex(hexes[2], trees[0]);
            // Waits up to 15 seconds for the authority to answer every plant action (the site
            // server's dynamic xml this once read is gone from the product).
            yield return WaitFor(() => view.Session.Pending.Count == 0, 15f);

            // Centre hex 0 and let the views settle.
            Frame(hexes[0], SwayPopLimit);
            yield return Frames(5);
            // Hex 0 alone becomes the selection, and ForceRefresh rebuilds the rows that the next
            // checks read.
            view.ApplySelection(new[] { hexes[0].index }, SiteController.SelectOp.Replace, true);
            hud.ForceRefresh();
            yield return Frames(5);

            // One row per plant in the hex: its name, its size and its progress through the stage.
            var rows = hud.PlantRowsShown.ToList();
            // A newline in any label marks the multi-part row format. The joined labels go into
            // the message, so a failure shows what was actually drawn.
            Check(rows.Any(r => r.Text != null && r.Text.Contains("\n")),
                "one hex lists its plants as \"Name - Size N (height) - seeds\" (" + string.Join(" | ", rows.Select(r => r.Text)) + ")");
            Check(rows.Any(r => r.Text!.EndsWith("no seeds yet")), "a young plant says \"no seeds yet\"");

            // Collect carries the count of what it would take.
            var collect = hud.VerbButton(Verb.Collect);
            // The verb-count label is looked up by class inside the Collect button. A missing
            // button or label fails the check rather than throwing, because the null-conditional
            // chain ends in null, and null is not equal to true.
            Check(collect != null && collect.Q<Label>(null, "verb-count")?.text.StartsWith("(") == true,
                "Collect shows its count under its label");

            // More rows than a page holds turn over under ] and [, without touching the brush.
            var (gPage0, gPages0, gRows0) = hud.PlantListPage;
            if (gPages0 > 1)
            {
                var brushBefore = view.BrushSize;
                yield return Press(Key.RightBracket);
                Check(hud.PlantListPage.Page == 1, "] shows the next page of " + gPages0 + " (" + gRows0 + " rows a page)");
                yield return Press(Key.LeftBracket);
                // The bracket keys must leave BrushSize and BrushSelect as they were before the
                // two presses.
                Check(hud.PlantListPage.Page == 0 && view.BrushSize == brushBefore && !view.BrushSelect,
                    "[ goes back, and Add hexes stays as it was");
                var tempos = new List<double>();
                var pagesSeen = new List<int> { hud.PlantListPage.PerPage };
                // Ten alternating turns swing the list between pages 0 and 1: even turns go
                // forward and odd turns go back. Each turn's cost is recorded, and the rows a page
                // holds are sampled after five frames.
                for (int turn = 0; turn < 10; turn++)
                {
                    yield return Press(turn % 2 == 0 ? Key.RightBracket : Key.LeftBracket);
                    tempos.Add(hud.LastPageTurnMs);
                    yield return Frames(5);
                    pagesSeen.Add(hud.PlantListPage.PerPage);
                }
                Check(pagesSeen.Distinct().Count() == 1,
                    "the rows a page holds stay the same over page turns (" + string.Join(", ", pagesSeen) + ")");
                Debug.Log($"SelfTest: page turns {string.Join(", ", tempos.Select(t => t.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)))} ms; a full interface refresh {hud.LastRefreshMs:0.00} ms.");
                // The limit is a quarter of the last full refresh, but never under 2 ms. With a 6
                // ms refresh the slowest turn must stay under 2 ms; with a 20 ms refresh it must
                // stay under 5 ms.
                Check(tempos.Max() < Math.Max(2.0, hud.LastRefreshMs / 4.0),
                    "a page turn costs far less than a full refresh (at most " + tempos.Max().ToString("0.00") + " ms against " + hud.LastRefreshMs.ToString("0.00") + " ms)");
            } else
                Check(true, "the hex's rows fit one page (" + rows.Count + " rows, " + gRows0 + " a page)");

            // Picking rows: a click, Shift + click on and off, and a double-click that takes the whole species.
            yield return ClickInterface(hud.PlantRowElement(0));
            yield return Frames(3);
            Check(view.PlantSelection.Count == 1 && hud.PlantRowsShown.Count(r => r.Selected) == 1, "a click picks one row");
            Check(bootstrap.SelectionMarks.PlantOutlines == 1,
                "the picked plant has a green outline (" + bootstrap.SelectionMarks.PlantOutlines + ")");
            // The first item of SelectedShown is read as the number of plants the world view draws
            // as picked.
            Check((view.View as WorldView).SelectedShown.Item1 == 1,
                "the picked plant itself draws picked: a green tint and rim (" + (view.View as WorldView).SelectedShown + ")");
            yield return WithKey(Key.LeftShift, ClickInterface(hud.PlantRowElement(1)));
            yield return Frames(3);
            Check(view.PlantSelection.Count == 2, "Shift + click picks one more row");
            // A real-time pause of 0.6 seconds separates successive clicks on rows, so they are
            // not taken for one double-click. The same pause comes before the later clicks on
            // rows.
            yield return new WaitForSecondsRealtime(0.6f);
            yield return WithKey(Key.LeftShift, ClickInterface(hud.PlantRowElement(1)));
            yield return Frames(3);
            Check(view.PlantSelection.Count == 1, "Shift + click on a picked row takes it out (" + view.PlantSelection.Count + " picked)");
            yield return new WaitForSecondsRealtime(0.6f);
            // A single click first sets the picks to row 0, and then a double-click follows. The
            // expected count is the number of first-species plants in hex 0: two when the pouch
            // held two species, three when it held one.
            yield return ClickInterface(hud.PlantRowElement(0));
            yield return ClickInterface(hud.PlantRowElement(0), clickCount: 2);
            yield return Frames(3);
            int sameSpecies = SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World!, hexes[0].index))
                .Count(t => SiteRules.OnlySpeciesKey(t) == trees[0]);
            Check(view.PlantSelection.Count == sameSpecies,
                "a double-click picks every plant of the species (" + view.PlantSelection.Count + " of " + sameSpecies + ")");

            // R asks before it razes.
            yield return Press(Key.R);
            // The confirmation is rebuilt from the controller's state rather than read off the
            // screen. razedBy asks whether the current filter would raze the first species by its
            // status.
            var ask = SiteViewModel.Build(view).RazeConfirmation;
            var razedBy = JobSchedule.RazeFilterSelects(JobSchedule.Status(view.Catalog, trees[0]), view.RazeFilter, false, false);
            // When the filter would raze the picks, they are used. Otherwise they must be reported
            // as set aside, and a PickNote must be present.
            Check(ask != null && ask.Picked == razedBy && ask.PicksSetAside == !razedBy
                && (razedBy || ask.PickNote != null) && ask.RazedText.StartsWith("Razes ")
                && ask.Title == "Raze this hex?",
                "R on picked plants asks: \"" + ask?.Title + "\" \"" + ask?.RazedText + "\" \"" + ask?.KeptText + "\"");
            hud.ForceRefresh();
            yield return Frames(3);
            // The panel and the question are found by class after a refresh. If either one is
            // missing, that is recorded as a failure.
            var razePanel = bootstrap.Interface.InterfaceRoot.Q(null, "action-raze");
            var question = razePanel?.Q(null, "raze-confirm");
            if (razePanel != null && question != null)
            {
                // The confirmation sits centred in the panel: the same air above it as below.
                float above = question.worldBound.yMin - razePanel.worldBound.yMin;
                float below = razePanel.worldBound.yMax - question.worldBound.yMax;
                Check(above > 4f && Mathf.Abs(above - below) < 2f,
                    "the raze confirmation is centred under the title (" + above.ToString("0.0") + " points above it, "
                    + below.ToString("0.0") + " below)");
            }
            else
                Check(false, "the raze confirmation shows in the action box");

            yield return Press(Key.Escape);
            // Escape must clear only the pending raze. The double-click picks and the single
            // selected hex stay.
            Check(view.PendingRaze == null && view.PlantSelection.Count == sameSpecies && view.Selection.Count == 1,
                "Esc cancels and keeps the hex and the picked plants");

            // Without debug info a row shows neither capacity nor percentages.
            DebugInfo.Preference = false;
            hud.ForceRefresh();
            yield return Frames(3);
            Check(hud.PlantRowsShown.All(r => !r.Text!.Contains("%") && !r.Text.Contains("/")),
                "with debug info off the rows show no capacity or percent");
            // Debug info is turned back on straight after the check. The picks are then cleared,
            // and up to 3 seconds are allowed for RazeFilter to report invasive.
            DebugInfo.Preference = true;
            view.SetPlantSelection(null);
            view.SetRazeFilter("invasive");
            yield return WaitFor(() => view.RazeFilter == "invasive", 3f);

            // A filter that keeps every plant razes nothing, and neither R nor Enter sends it.
            if (view.Catalog.Get(trees[0])?.Status("hawaii") == "native")
            {
                view.ApplySelection(new[] { hexes[1].index }, SiteController.SelectOp.Replace, true);
                var keeps = RazeConfirmationView.Build(view.Catalog, World,
                    new RazeRequest { Cells = new List<Cell> { hexes[1] } }, "invasive", null);
                if (keeps != null && !keeps.CanApply)
                {
                    yield return Press(Key.R);
                    Check(SiteViewModel.Build(view).RazeConfirmation?.RazedText == "Razes nothing.",
                        "Razes nothing. when the filter keeps every plant");
                    // With nothing to raze, a second R and then Enter must both leave the
                    // confirmation pending. Escape closes it before the filter goes back to all.
                    yield return Press(Key.R);
                    Check(view.PendingRaze != null, "R again does nothing then: the confirmation stays");
                    yield return Press(Key.Enter);
                    Check(view.PendingRaze != null, "Enter does nothing then either");
                    yield return Press(Key.Escape);
                }
            }
            view.SetRazeFilter("all");
            yield return WaitFor(() => view.RazeFilter == "all", 3f);

            // Shift + R sends it without the card.
            view.ApplySelection(new[] { hexes[2].index }, SiteController.SelectOp.Replace, true);
            // Shift + R on hex 2 must leave nothing pending. Up to 10 seconds are then allowed for
            // the hex's plants to go.
            yield return WithKey(Key.LeftShift, Press(Key.R));
            Check(view.PendingRaze == null, "Shift + R razes without the confirmation");
            yield return WaitFor(() => SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World!, hexes[2].index)).Count == 0, 10f);
            Check(SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World!, hexes[2].index)).Count == 0, "and the hex's plants are gone");

            // R asks, and Enter is Yes.
            view.ApplySelection(new[] { hexes[1].index }, SiteController.SelectOp.Replace, true);
            // With the filter set to all, Enter on the confirmation razes the one plant in hex 1.
            yield return Press(Key.R);
            Check(view.PendingRaze != null, "R asks");
            yield return Press(Key.Enter);
            Check(view.PendingRaze == null, "Enter is Yes, Raze");
            yield return WaitFor(() => SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World!, hexes[1].index)).Count == 0, 10f);
            Check(SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World!, hexes[1].index)).Count == 0, "and razes by the filter");

            // Several hexes list one row per species; R, R on a picked species razes that species in every hex.
            view.SetRazeFilter("invasive");
            RefillHex(hexes[1], trees[0]);
            RefillHex(hexes[2], trees[0]);
            // Hexes 1 and 2 were razed empty, so both must hold a plant again before all three
            // hexes are selected.
            yield return WaitFor(() => SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World!, hexes[1].index)).Count > 0
                && SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World!, hexes[2].index)).Count > 0, 10f);
            view.ApplySelection(hexes.Select(c => c.index), SiteController.SelectOp.Replace, true);
            hud.ForceRefresh();
            yield return Frames(4);
            Check(view.PlantRowsAreSpecies && hud.PlantRowsShown.Any(r => !r.Selected && r.Text!.Contains("trees / ")),
                "several hexes list one row per species with its count ("
                + string.Join(" | ", hud.PlantRowsShown.Select(r => r.Text)) + ")");
            // FirstOrDefault yields index 0 when no row matches, so a missing species row leads to
            // a click on row 0.
            var split = hud.PlantRowsShown.Select((r, i) => (r, i)).FirstOrDefault(x => !x.r.Selected && x.r.Text!.Contains("trees / "));
            yield return new WaitForSecondsRealtime(0.6f);
            yield return ClickInterface(hud.PlantRowElement(split.i));
            yield return Frames(3);
            // The first species grows in all three hexes, so the check expects at least three
            // outlines.
            Check(view.PlantSelection.Contains(trees[0]) && bootstrap.SelectionMarks.PlantOutlines >= 3,
                "a species row picks it in every hex, with outlines (" + bootstrap.SelectionMarks.PlantOutlines + ")");
            // The first R opens the confirmation and the second answers it. The newest raze handle
            // is taken as the job these presses started.
            yield return Press(Key.R);
            yield return Press(Key.R);
            var job = view.Jobs.Handles.LastOrDefault(h => h.Verb == JobVerb.Raze);
            Check(job != null && job.Record["onlySpecies"] is JArray only && only.Any(s => (string)s == trees[0])
                && job.Record["filter"] == null,
                "R, R on a picked species starts a raze job with the species set (" + job?.Record?.ToString(Formatting.None) + ")");
            // Up to 15 seconds are allowed for every hex to lose the species.
            yield return WaitFor(() => hexes.All(c => !SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World!, c.index))
                .Any(t => SiteRules.OnlySpeciesKey(t) == trees[0])), 15f);
            Check(hexes.All(c => !SiteRules.Residents(Torlavex.Net.WorldCells.Hex(World!, c.index))
                    .Any(t => SiteRules.OnlySpeciesKey(t) == trees[0])),
                "the authority razed that species in every hex, one hex each second");
            hud.ForceRefresh();
            yield return Frames(3);
            // The razed species no longer grows anywhere, so the picks must empty with no further
            // call from the test. ClearSelection then leaves nothing selected.
            Check(view.PlantSelection.Count == 0, "razed plants drop out of the picks quietly (" + string.Join(",", view.PlantSelection) + ")");
            view.ClearSelection();
        }
    }
}
