/*
 * Runs three player-side self-test coroutines: collecting seeds from a plant outside the open
 * area, collecting from a picked invasive plant, and confirming a start-over. Each reads the
 * shared bootstrap controller, acts through the paths a player uses (hex taps, tool buttons, the
 * collect filter menu, dialog buttons) and records each outcome with Check. The collect filter is
 * shared state: both collect routines force it to "non-invasive" before their work and leave it at
 * that value afterwards, so later steps start from the default rather than the account's earlier
 * choice. ConfirmStartOver needs the start-over dialog to be open already and reports its result
 * through a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play {
public sealed partial class PlayerSelfTest
{
    /// <summary>Collects at a plant outside the open area. If the default
    ///          filter leaves nothing there, the refused Collect is followed by
    ///          switching the filter to All through its menu, and the default is
    ///          restored afterwards.</summary>
    private IEnumerator CollectOutsideTheOpenArea(string name, bool wild, bool assignFirst = false)
    {
        var controller = bootstrap.Controller;
        var startHex = bootstrap.Site.CellsByIndex[controller.Tutorial.Site.startHex];
        float outsideWatchBegan = Time.realtimeSinceStartup;
        SiteData.Cell target = null;
        // While the tutorial keeps filters locked, the site-plant search only considers
        // non-invasive plants; a null Tutorial fails the property pattern and gives "all".
        string pickFilter = controller.Tutorial is { FiltersUnlocked: false } ? "non-invasive" : "all";
        // The lambda assigns target as a side effect, so target stays set after the wait. A wild
        // pick counts only when its real cell differs from the start hex. Site plants get up to
        // 150 s to grow seeds, while a wild pick gets 5.
        yield return WaitFor(
            () => (target = SeedingCellOutside(startHex, wild, pickFilter)) != null,
            wild ? 5 : 150);
        Check(target != null, (wild ? "a wild plant" : "a site plant (kī, mango)")
            + " outside the open area holds seeds" + (playTouch ? "" : ", on screen"));
        if (target == null) yield break;
        if (!wild)
            Debug.Log($"SelfTest: the site's own plants (kī, mango) held seeds after "
                + $"{Time.realtimeSinceStartup - outsideWatchBegan:0} s of waiting.");

        // What would be gathered with the filter All.
        var toOpen = SiteRules.CollectByFilter(controller.World, target, "all", controller.Catalog);
        // Distinct species names from planted and wild residents, used only in messages; planted
        // mango twice plus a wild kī gives "mango,kī".
        string species = string.Join(",", toOpen.Planted.Select(p => (string)p["species"])
            .Concat(toOpen.Wild.Select(w => w.Item1)).Distinct());
        // Seeds are counted under "all" both here and after Collect, so the comparison does not
        // depend on which filter is active at either moment.
        int before = SeedsIn(target, wild, "all");
        if (assignFirst)
            yield return RoomInLastPouch(target, wild);

        string defaultFilter = "non-invasive";
        // The account's own filter is overwritten and is not put back later; only the default is
        // restored.
        if (controller.CollectFilter != defaultFilter)
        {
            Debug.Log($"SelfTest: the account's collect filter is {controller.CollectFilter}; "
                + $"the test sets the default, {defaultFilter}.");
            controller.SetCollectFilter(defaultFilter);
        }
        yield return ClickHex(target, $"a hex outside the open area ({species})");
        // The problem counter is read after the click, so the later wait reacts only to problems
        // that Collect raises.
        var problems = controller.ProblemSequence;
        // Chooses the path. If the default filter still finds seeds, Collect runs directly.
        // Otherwise a refused Collect comes first, then the switch to All.
        bool emptyForDefault = SeedsIn(target, wild, defaultFilter) == 0;
        if (emptyForDefault)
        {
            yield return Act(ToolButton(Verb.Collect), "Collect");
            yield return new WaitForSecondsRealtime(ClickRiseRatio);
            Debug.Log($"SelfTest: Collect with the {defaultFilter} filter on {species}: "
                + $"\"{controller.LastProblem}\" ({controller.LastResult}).");
            yield return SaveTutorialWindow($"tutorial-collect-{name}-filter");
            // A null LastProblem also passes, because null != true.
            Check(controller.LastProblem?.Contains("Not open yet") != true,
                $"Collect outside the open area is not refused as locked ({controller.LastProblem})");

            yield return OpenCollectFilter();
            yield return Frames(HudJobsStopAsksAbove);
            yield return SaveTutorialWindow($"tutorial-collect-{name}-filter-open");
            // The All option is found by element name anywhere in the interface, whether or not it
            // sits in a box.
            var allOption = InterfaceElementAny(e => e.name == "collect-filter-all");
            var filterList = allOption?.GetFirstAncestorOfType<ScrollView>();
            bool onFrame = filterList != null;
            // A ScrollView ancestor must exist exactly when touch play and the new frame both
            // hold. For example, touch play on the old frame expects no box.
            Check(allOption != null && onFrame == (playTouch && Hud.Frame5),
                $"the Collect filter menu has its box exactly on the "
                + $"new touch frame (All {(allOption == null ? "missing" : "shown")}, boxed {onFrame}; "
                + $"touch {playTouch}, new frame {Hud.Frame5})");
            if (onFrame)
            {
                // All must lie vertically inside the list's viewport, with 0.5 px of slack for
                // layout rounding.
                var listView = filterList!.contentViewport.worldBound;
                Check(InterfaceOverflow.IsVisible(allOption) && listView.yMin <= allOption.worldBound.yMin + 0.5f
                    && allOption.worldBound.yMax <= listView.yMax + 0.5f,
                    $"All shows whole in the boxed Collect filter menu's list (All at {allOption.worldBound}, the list's view {listView})");
            }
            yield return Act(allOption, "All (the Collect filter)");
            Check(controller.CollectFilter == "all",
                $"the filter menu sets Collect to all ({controller.CollectFilter})");

            // Picking the filter can drop the hex selection, and Collect acts on the selection, so
            // the hex is clicked again.
            if (!controller.Selection.Contains(target.index))
                yield return ClickHex(target, $"a hex outside the open area ({species})");
            // Re-read so that the refused Collect's problem cannot satisfy the wait below.
            problems = controller.ProblemSequence;
        }
        yield return Act(ToolButton(Verb.Collect), "Collect");
        // Waits at most 8 s for a new problem or an apply error and continues either way; the
        // checks below judge the outcome.
        yield return WaitFor(() => controller.ProblemSequence > problems
            || !string.IsNullOrEmpty(controller.Session.FatalError), 8);
        yield return Frames(HudJobsStopAsksAbove);
        yield return SaveTutorialWindow($"tutorial-collect-{name}");
        // Passes when the message is not "Not open yet", or when no new problem was raised since
        // the snapshot.
        Check(controller.LastProblem?.Contains("Not open yet") != true
            || controller.ProblemSequence == problems,
            $"Collect outside the open area is not refused ({controller.LastProblem})");
        Check(SeedsIn(target, wild, "all") < before,
            $"Collect takes the seeds of {species} outside the open area ({before} → {SeedsIn(target, wild, "all")})");

        // Restore the default filter through the same menu.
        if (emptyForDefault && controller.CollectFilter != defaultFilter)
        {
            yield return OpenCollectFilter();
            yield return Act(InterfaceElementAny(e => e.name == $"collect-filter-{defaultFilter}"),
                $"{defaultFilter} (the Collect filter)");
            // The filter change may land a few frames after the tap, so the check waits up to 5 s.
            yield return WaitFor(() => controller.CollectFilter == defaultFilter, 5);
            Check(controller.CollectFilter == defaultFilter,
                $"a pick of the default in Collect's menu sets it ({controller.CollectFilter}; "
                + $"the account's {controller.AccountCollectFilter})");
        }

        // The non-short-circuit & gives the same result here. Only wild targets that needed All
        // get the follow-up collect.
        if (emptyForDefault & wild)
            yield return CollectRightAfterAll(name, target, assignFirst);
    }

    /// <summary>The hex nearest the start hex, other than it, whose site plants (wild: wild plants)
    ///          hold seeds the filter takes; null when none does.</summary>
    private SiteData.Cell SeedingCellOutside(SiteData.Cell start, bool wild, string filter)
        => bootstrap.Site.cells.Where(c => c != start && SeedsIn(c, wild, filter) > 0)
            .OrderBy(c => (c.x - start.x) * (c.x - start.x) + (c.z - start.z) * (c.z - start.z)).FirstOrDefault();

    /// <summary>Collects the wild plants' seeds again right after picking All in the filter
    ///          menu, then puts the default filter back.</summary>
    private IEnumerator CollectRightAfterAll(string name, SiteData.Cell target, bool assignFirst)
    {
        var controller = bootstrap.Controller;
        string check = $"Collect right after picking All takes the wild seeds ({name})";
        int before = SeedsIn(target, true, "all");
        if (before == 0) { Skip(check, "the wild plants hold no seeds again yet"); yield break; }
        if (assignFirst)
            yield return RoomInLastPouch(target, true);
        yield return OpenCollectFilter();
        yield return Act(InterfaceElementAny(e => e.name == "collect-filter-all"), "All (the Collect filter)");
        if (!controller.Selection.Contains(target.index))
            yield return ClickHex(target, "the wild plants' hex");
        yield return Act(ToolButton(Verb.Collect), "Collect");
        yield return WaitFor(() => SeedsIn(target, true, "all") < before, 8);
        yield return SaveTutorialWindow($"tutorial-collect-{name}-right-after-all");
        Check(SeedsIn(target, true, "all") < before, $"{check}: {before} → {SeedsIn(target, true, "all")}");
        controller.SetCollectFilter("non-invasive");
    }

    /// <summary>Picks a seeding invasive plant from the plant display and checks
    ///          that Collect leaves it alone under the default filter and takes
    ///          its seeds once the filter is All.</summary>
    private IEnumerator CollectPickedInvasive()
    {
        var controller = bootstrap.Controller;
        var hud = bootstrap.Interface;
        var catalog = controller.Catalog;
        bool isInvasive(JObject plant) => catalog.Get((string)plant["species"])?.isInvasive == true;
        // Picks the non-start cell nearest the origin by x²+z² that has an invasive resident with
        // positive seeds. A missing "seeds" value is null and compares false. Cells at (3,4) and
        // (1,1) score 25 and 2, so (1,1) wins.
        var cell = bootstrap.Site.cells
            .Where(c => c.index != controller.Tutorial.Site.startHex)
            .Select(c => (c, SiteRules.Residents(WorldCells.Hex(World, c.index)).ToList()))
            .Where(x => x.Item2.Any(p => isInvasive(p) && (int?)p["seeds"] > 0))
            .OrderBy(x => x.Item1.x * x.Item1.x + x.Item1.z * x.Item1.z)
            .Select(x => x.Item1)
            .FirstOrDefault();
        if (cell == null)
        {
            Debug.Log("SelfTest: no hex with a seeding invasive plant in this world; the picked-invasive Collect step is skipped.");
            yield break;
        }
        controller.SetCollectFilter("non-invasive");
        yield return WaitFor(() => controller.CollectFilter == "non-invasive", 5);
        var cameraController = bootstrap.CameraController;
        controller.Deselect();
        // Aims the camera at a point 4 units above the ground at the cell.
        cameraController.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 4f, cell.z), WatchSeconds, 0.9f, 0f);
        yield return Frames(20);
        yield return QuickTap(ScreenOf(cell));
        yield return Frames(8);
        // If the screen tap missed, the cell is selected directly with Replace, so the rest of the
        // step still runs.
        if (!controller.Selection.Contains(cell.index))
        {
            controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace, true);
            yield return Frames(5);
        }
        // The refresh makes the plant display rows reflect the new selection before they are read.
        hud.ForceRefresh();
        yield return Frames(3);

        // Takes the first seeding invasive resident in Residents order; its display index forms
        // the row element's name.
        var invasive = SiteRules.Residents(WorldCells.Hex(World, cell.index)).First(p => isInvasive(p) && (int?)p["seeds"] > 0);
        var rows = hud.PlantDisplayRows.ToList();
        int row = rows.FindIndex(r => r.Item1 == (string)invasive["id"]);
        Check(row >= 0, $"the Plant display lists the invasive {catalog.Name((string)invasive["species"])} ({rows.Count} rows)");
        if (row < 0)
        {
            // Clears the selection so later steps start without this hex picked.
            controller.Deselect();
            yield break;
        }
        yield return TapInterface(FrameCell($"frame-row-{row}"), "the invasive plant's row");
        hud.ForceRefresh();
        yield return Frames(3);
        Check(controller.PlantSelection.Count == 1 && controller.PlantSelection.Contains((string)invasive["id"]),
            "a tap on its row picks the invasive plant");

        // Existing Collect job ids are snapshotted, so collected() is true only for a Collect job
        // created after this point.
        var knownCollects = new HashSet<string>(controller.Jobs.Handles
            .Where(h => h.Verb == JobVerb.Collect).Select(h => h.Id));
        bool collected() => controller.Jobs.Handles.Any(h => h.Verb == JobVerb.Collect && !knownCollects.Contains(h.Id));
        yield return TapInterface(FrameCell("frame-collect"), "Collect");
        yield return Frames(5);
        Check(!collected(), "with \"All except invasive\", Collect takes nothing from the picked invasive plant");
        Check(hud.Toast?.Text?.Contains("collect filter") == true,
            $"the toast says the collect filter skips it (\"{hud.Toast?.Text}\")");

        var gear = Element(e => e.name == "collect-filter-gear");
        // Without a gear the menu is not used, and the next Check passes only if the filter was
        // already All.
        if (gear != null)
        {
            yield return InterfaceTap(PanelCenter(gear));
            yield return Frames(5);
            // Falls back to a pointer click when the tap did not open the menu.
            if (!hud.FilterMenuOpen)
            {
                InterfaceClick.Click(gear, EventModifiers.None, 1);
                yield return Frames(5);
            }
            yield return TapInterface(Element(e => e is Button && e.name == "collect-filter-all"), "the collect filter All");
            yield return WaitFor(() => controller.CollectFilter == "all", 5);
        }
        Check(controller.CollectFilter == "all" && controller.PlantSelection.Contains((string)invasive["id"]),
            "the filter is All and the plant stays picked");
        yield return TapInterface(FrameCell("frame-collect"), "Collect with the filter All");
        yield return Frames(5);
        Check(collected(), "with the filter All, Collect takes the picked invasive plant's seeds");

        // Cancels the created Collect jobs, resets the filter and deselects, so later steps start
        // clean.
        controller.CancelJobs(JobVerb.Collect);
        controller.SetCollectFilter("non-invasive");
        yield return WaitFor(() => controller.CollectFilter == "non-invasive", 5);
        controller.Deselect();
        yield return Frames(3);
    }

    /// <summary>Confirms the open Start over dialog for the named record and
    ///          reports whether exactly one start over followed.</summary>
    private IEnumerator ConfirmStartOver(string name, Action<bool> finished)
    {
        var director = bootstrap.Director;
        // Null when the interface, the dialog or its title label is absent.
        var question = bootstrap.Interface?.StartOverDialogForTest?.Query<Label>(null, "dialog-title").First()?.text;
        Check(question != null && question.StartsWith("Reset " + name) && question.EndsWith("?"),
            $"the question opens and names {name} (\"{question ?? "no question"}\")");
        var action = bootstrap.Interface?.StartOverDialogForTest?.Query<Button>(null, "start-over-confirm").First();
        // Without a confirm button the result is false at once, and no click is made.
        if (action is null) { finished(false); yield break; }
        int before = director.StartOvers;
        yield return ClickInterface(action);
        // The condition needs exactly one more start over. A count that jumps past before+1 never
        // satisfies it, so two restarts fail the check.
        yield return WaitFor(() => director.StartOvers == before + 1, 60);
        bool restarted = director.StartOvers == before + 1;
        Check(restarted, $"the start over of {name} finishes within 60 s (answer "
            + $"{bootstrap.Interface?.StartOverAnswer?.Outcome.ToString() ?? "none"})");
        finished(restarted);
    }
}
}
