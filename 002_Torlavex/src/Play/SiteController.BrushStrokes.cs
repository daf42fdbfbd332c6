/*
 * Turns the player's map input into selections, brush settings and jobs. Fence runs come from a
 * breadth-first walk over the world's fence segments. The "select similar" and species pickers
 * keep only cells on camera and not drawn as surroundings, order them nearest the start first, and
 * hand them to ApplySelection. The brush-size methods share BrushSelect, BrushSize and the verb
 * brush size, and each ends by firing Changed. A brush stroke with a plural verb fills strokeJob
 * and strokeSkipped; EndStroke notes the refused cells and calls StartStrokeJob, which submits the
 * batch in walking order. RunVerb passes a chosen verb through tutorial gating and the path, fence
 * and raze cases before planning and running it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using Torlavex.Presentation;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play {

public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource {

    // ------------------------------------------------------------ rows

    /// <summary>
    /// The fence run through <paramref name="post"/>: the posts reachable
    /// through the world's fence segments, nearest steps first.
    /// </summary>
    public List<string> FenceRun(string post) {
        // Builds an undirected adjacency map, where each "a|b" segment adds b to a's list and a to
        // b's list.
        Dictionary<string, List<string>> sides = new(StringComparer.Ordinal);
        // A missing World or fenceSegments array yields no segments, so the run is then just the
        // starting post.
        foreach (string segment in (World?["fenceSegments"] as JArray)?.Select(token => (string)token) ?? Enumerable.Empty<string>()) {
            string[] ids = segment?.Split('|');
            // Null segments and segments that do not split into exactly two ids are ignored.
            if (ids == null || ids.Length != 2) continue;
            // Both directions are recorded, so the walk can cross a segment either way. Duplicate
            // segments add duplicate neighbours, and the seen set absorbs them later.
            foreach (var (a, b) in new[] { (ids[0], ids[1]), (ids[1], ids[0]) }) {
                if (!sides.TryGetValue(a, out var list)) sides[a] = list = new List<string>();
                list.Add(b);
            }
        }
        // The walk is breadth-first. `run` doubles as the queue: i advances while new posts are
        // appended, so posts come out by step count. For example, segments A|B, B|C and A|D,
        // starting at A, give A, B, D, C.
        List<string> run = new() { post };
        HashSet<string> seen = new(StringComparer.Ordinal) { post };
        for (int i = 0; i < run.Count; i++) {
            if (!sides.TryGetValue(run[i], out var edge)) continue;
            // Neighbours are sorted ordinally, so posts at the same step count come out in a fixed
            // order.
            foreach (string near in edge.OrderBy(id => id, StringComparer.Ordinal))
                if (seen.Add(near)) run.Add(near);
        }
        // The starting post is always first, even when no segment touches it.
        return run;
    }

    /// <summary>
    /// Select the whole fence run through the clicked post, leaving out
    /// the surroundings.
    /// </summary>
    public bool SelectFenceRun(SiteData.Cell cell, SelectOp op = SelectOp.Replace) {
        // Only a post starts a run. A null or non-post cell returns false and leaves the selection
        // untouched.
        if (cell == null || !IsPost(cell.index)) return false;
        // Ids in the run with no cell in CellsByIndex, or drawn as surroundings, are dropped
        // before the selection is applied with op.
        ApplySelection(FenceRun(cell.index).Where(
            id => Site.CellsByIndex.TryGetValue(id, out var c) && !Site.DrawnAsSurroundings(c)), op);
        ClearFocus();
        Answered();
        return true;
    }

    /// <summary>The runs of the selected posts, joined (the fence tools).</summary>
    public bool SelectFenceRunsOfSelection() {
        // Non-post cells in the selection are ignored. With no posts selected, the method returns
        // false and nothing changes.
        List<string> posts = selection.Where(IsPost).ToList();
        if (posts.Count == 0) return false;
        HashSet<string> runs = new();
        foreach (string post in posts)
            if (!runs.Contains(post)) runs.UnionWith(FenceRun(post));
        ApplySelection(runs.Where(id => Site.CellsByIndex.TryGetValue(id, out var c)
            && !Site.DrawnAsSurroundings(c)), SelectOp.Replace);
        ClearFocus();
        Answered();
        return true;
    }

    /// <summary>
    /// Both window points are converted to canvas space. The segment between them is sampled every
    /// ListFollowDistance, so a fast drag does not skip hexes.
    /// </summary>
    void TouchPaintStroke(Vector2 fromWindow, Vector2 toWindow) {
        Vector2 from = FixedCanvas.Pointer(fromWindow), to = FixedCanvas.Pointer(toWindow);
        // There is always at least one step, and both ends are sampled. For example, a distance of
        // 25 with ListFollowDistance 10 gives 3 steps, sampled at t = 0, 1/3, 2/3 and 1.
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(from, to) / ListFollowDistance));
        List<string> added = new();
        for (int s = 0; s <= steps; s++) {
            SiteData.Cell cell = CellAt(Vector2.Lerp(from, to, s / (float)steps));
            if (cell == null) continue;
            // First hex decides subtract-if-already-selected; the rest of
            // the stroke follows it.
            touchPaintOp ??= selection.Contains(cell.index) ? SelectOp.Remove : SelectOp.Add;
            // Only an adding stroke calls BeginSelectStroke, once per sample that hits a cell.
            if (touchPaintOp == SelectOp.Add) BeginSelectStroke(cell);
            // paintedThisStroke.Add returns false for hexes already painted earlier in the stroke,
            // so each hex reaches ApplySelection once. Surroundings are never painted.
            added.AddRange(HexSelection.Brush(cell, BrushSize, Site)
                .Where(c => !Site.DrawnAsSurroundings(c) && paintedThisStroke.Add(c.index)).Select(c => c.index));
        }
        // touchPaintOp stays null when no sample hit a cell; in that case nothing is applied.
        if (added.Count > 0 && touchPaintOp is { } op) ApplySelection(added, op, queueCap: true);
    }

    /// <summary>The per-view match ("select similar"): visible cells,
    /// nearest the start first.</summary>
    List<SiteData.Cell> HexesInView(SiteData.Cell from) =>
        Site.ProjectCells.Where(c => {
            // Each cell is projected at its ground height. z > 0 keeps points in front of the
            // camera, and x and y in [0, 1] keep points inside the viewport.
            Vector3 view = viewCamera.WorldToViewportPoint(SiteFrame.ToUnity(c.x, bootstrap.GroundY(c.x, c.z), c.z));
            return view.z > 0 && view.x >= 0 && view.x <= 1 && view.y >= 0 && view.y <= 1;
        })
        .OrderBy(c => (c.x - from.x) * (c.x - from.x) + (c.z - from.z) * (c.z - from.z))
        .ThenBy(c => c.index, StringComparer.Ordinal).ToList();

    /// <summary>Replace the selection with the cells in view that match the
    /// start cell's first kind of likeness, nearest first. Does nothing while
    /// a path is being drawn.
    /// </summary>
    public void SelectSimilarInView(SiteData.Cell start) {
        // While a path is being drawn, the call returns silently without reporting a problem.
        if (PathActive) return;
        var modes = SimilarModes(start);
        if (modes.Count == 0) { ReportProblem("Nothing here to match. Hold land, a plant, or ground cover."); return; }
        // When SimilarFromClosed returns true, the request counts as handled and the selection is
        // left to it.
        if (SimilarFromClosed(start, SelectOp.Replace)) return;
        // Only the first likeness mode is used. The rest of the list only proves that there is
        // something to match.
        SimilarMode mode = modes[0];
        var (_, match) = SimilarKey(mode, start);
        // SimilarBound adds a limit on top of the view, and a cell must pass both the match and
        // the bound.
        Func<SiteData.Cell, bool> bound = SimilarBound(start);
        var picks = HexesInView(start).Where(c => !Site.DrawnAsSurroundings(c) && match(c) && bound(c)).Select(c => c.index).ToList();
        ApplySelection(picks, SelectOp.Replace, queueCap: true);
        // The start cell and mode are recorded together with SelectionVersion as it stands after
        // the selection was applied.
        SimilarStart = start; Similar = mode; similarVersion = SelectionVersion;
        Answered();
    }

    /// <summary>
    /// Select the cells in view that hold <paramref name="species"/>
    /// (<paramref name="wild"/> = growing wild), nearest
    /// <paramref name="from"/> first; without a start cell the selected
    /// cell or the selection's first entry is used. Replaces the selection
    /// and sets the plant selection to that species.
    /// </summary>
    public void SelectSpeciesInView(string species, bool wild,
        SiteData.Cell from = null) {
        if (species == null) return;
        // The start falls back from the argument to SelectedCell, then to the first selected
        // index. If no start is found, the method returns with nothing changed.
        from ??= SelectedCell ?? Site.CellsByIndex.GetValueOrDefault(selection.FirstOrDefault() ?? "");
        if (from == null) return;
        if (SimilarFromClosed(from, SelectOp.Replace)) return;
        Func<SiteData.Cell, bool> bound = SimilarBound(from);
        List<string> added = HexesInView(from)
            .Where(c => !Site.DrawnAsSurroundings(c) && (wild ? GrowsWild(c, species) : HasSpecies(c.index, species))
                && bound(c)).Select(c => c.index).ToList();
        // When nothing in view matches, the current selection is kept rather than replaced with an
        // empty one.
        if (added.Count == 0) return;
        ApplySelection(added, SelectOp.Replace, queueCap: true);
        string value = wild ? "wild:" + species : species;
        // Several selected cells, or a wild match, set the single species value (prefixed "wild:"
        // when wild). A single tame cell instead selects the ids of the residents on that hex
        // whose species matches.
        if (selection.Count > 1) SetPlantSelection(new[] { value });
        else if (wild) SetPlantSelection(new[] { value });
        else SetPlantSelection(SiteRules.Residents(WorldCells.Hex(World, selection.First()))
            .Where(p => (string)p["species"] == species)
            .Select(p => (string)p["id"]));
        Answered();
    }
    /// <summary>
    /// Touch's brush buttons: a size of 0 or more sets the verb brush's
    /// size, or opens the lasso at that size; a negative size closes the
    /// brush.
    /// </summary>
    public void SetTouchBrush(int size) {
        // Sizes of 0 or more act only while AddHexesOpen is true. A negative size always goes
        // through, so closing never fails.
        if (size >= 0 && !AddHexesOpen) return;
        ClearFocus();
        if (ActiveBrush is { } verb) {
            // The size is clamped to 0..BrushSizesOpen-1; for example, 5 with 3 sizes open becomes
            // 2. A negative size resets the verb brush to 0 and ends it.
            if (size >= 0) VerbBrushSize = Mathf.Clamp(size, 0, BrushSizesOpen - 1);
            else { VerbBrushSize = 0; EndBrush(); }
        } else if (size < 0) BrushSelect = false;
        else {
            // Opening the lasso cancels any path first, so the two modes never run together.
            CancelPath();
            BrushSelect = true;
            BrushSize = Mathf.Clamp(size, 0, BrushSizesOpen - 1);
            ToolUsed?.Invoke("add-hexes");
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Toggle the lasso: turning it on ends any path and replaces the verb
    /// brush.
    /// </summary>
    public void ToggleAddHexes() {
        // Turning the lasso off is always allowed; turning it on needs AddHexesOpen.
        if (!BrushSelect && !AddHexesOpen) return;
        ClearFocus();
        if (BrushSelect)
            BrushSelect = false;
        else {
            CancelPath();
            EndBrush();                   // the lasso replaces the verb brush
            BrushSelect = true;
            ToolUsed?.Invoke("add-hexes");
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Step the lasso brush to the next open size, wrapping back to the
    /// smallest. On a verb brush this steps the verb brush's own size instead.
    /// </summary>
    public void StepBrushSize() {
        // Nothing happens unless the add-hexes tool is open.
        if (!AddHexesOpen) return;
        ClearFocus();
        if (ActiveBrush is { } verb) {
            // The verb brush: its own stored size.
            VerbBrushSize = (VerbBrushSize + 1) % BrushSizesOpen;
        } else {
            // As with opening the lasso, any path is cancelled before the lasso size changes.
            CancelPath();
            BrushSize = (BrushSize + 1) % BrushSizesOpen;
            BrushSelect = true;           // enlarging brushes are the lasso's verb
            ToolUsed?.Invoke("add-hexes");
        }
        Changed?.Invoke();
    }

    /// <summary>Choose a size: Window's brush-size buttons, 0-based.</summary>
    public void SetBrushSize(int size) {
        // Unlike SetTouchBrush, this skips the AddHexesOpen check and never turns the lasso on.
        // ToolUsed fires only when the lasso is already on.
        int verbSize = Mathf.Clamp(size, 0, BrushSizesOpen - 1);
        if (ActiveBrush is { } verb) { VerbBrushSize = verbSize; }
        else {
            BrushSize = verbSize;
            if (BrushSelect) ToolUsed?.Invoke("add-hexes");
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The verb brush's size, kept within the sizes open now.
    /// </summary>
    public int VerbBrushSize {
        // The stored size may exceed the open sizes after BrushSizesOpen shrinks. The getter caps
        // it without overwriting it: stored 4 with 2 sizes open reads 1, and reads 4 again once
        // the sizes reopen.
        get => Mathf.Min(verbBrushSize, BrushSizesOpen - 1);
        private set => verbBrushSize = value;
    }
    /// <summary>
    /// For the four plural verbs, cells are gathered into one open job; any other verb acts on each
    /// cell at once through BrushOnCell.
    /// </summary>
    void PaintVerb(List<SiteData.Cell> shape) {
        foreach (SiteData.Cell cell in shape) {
            // The plural verbs accumulate one open job for the stroke.
            if (ActiveBrush is Verb.Plant or Verb.Fertilize or Verb.Raze or Verb.Collect) {
                // Once the job holds cells, painting under a different active verb is ignored, so
                // a job only ever carries one verb.
                if (strokeJob.Count > 0 && ActiveBrush != strokeVerb) continue;
                // Planting checks only the tutorial lock and gives "area-locked"; the other plural
                // verbs take their reason from BlockReason.
                string skip = ActiveBrush == Verb.Plant
                    ? TutorialLocks(cell, "plant") ? "area-locked" : null
                    : BlockReason(cell);
                // A refused cell is counted on a wide stroke, refused at once
                // on a single hex.
                if (skip != null) {
                    if (shape.Count > 1) strokeSkipped[cell.index] = skip;
                    else RefuseBlocked(cell);
                    continue;
                }
                // With a QueueLimit, new cells beyond SelectionCap(drawCap) are dropped silently.
                // Cells already in the job are unaffected.
                if (!strokeJob.Contains(cell) && QueueLimit is { } drawCap
                    && strokeJob.Count >= HexSelection.SelectionCap(drawCap)) continue;
                // The first accepted cell fixes the verb, the centered-planting choice and the
                // forced raze for the whole job, so changing these mid-stroke has no effect on it.
                if (strokeJob.Count == 0) {
                    strokeVerb = ActiveBrush;
                    strokeCentered = CenteredPlanting;
                    strokeForce = ForceRaze;
                }
                if (!strokeJob.Contains(cell)) strokeJob.Add(cell);
            } else BrushOnCell(cell);
        }
    }

    /// <summary>Submit the open stroke job in walking order.</summary>
    bool StartStrokeJob(IReadOnlyList<string> leftOut) {
        // This returns false only when there is no open job. Every other path returns true, even
        // when nothing starts, so EndStroke does not also report the skipped cells.
        if (strokeJob.Count == 0) return false;
        List<SiteData.Cell> batch = strokeJob.ToList();
        strokeJob.Clear();
        // Targets are ordered by distance from the first cell added, which gives the walking
        // order.
        List<string> targets = ActionJobs.OrderByDistance(batch, batch[0].x, batch[0].z)
            .Select(cell => cell.index).ToList();
        switch (strokeVerb) {
            case Verb.Collect:
                if (!BankAvailable) { ReportProblem(GameText.Problem("Server unavailable")); return true; }
                StartJob(JobVerb.Collect, targets, new JobOptions { CollectAll = CollectAll,
                    CollectFilter = CollectFilter, LeftOut = leftOut });
                break;
            case Verb.Plant: {
                string placement = strokeCentered ? "centered" : "random";
                // When the dry run finds nothing to place, the batch goes to SoftNo and no job
                // starts.
                if (Jobs.DryRun(targets, 0, Species, placement, World, 1).Count == 0) {
                    SoftNo(Species, batch);                 // nothing lands: no grant
                    break;
                }
                JobHandle job = StartJob(JobVerb.Plant, targets, new JobOptions { Species = Species,
                    Placement = placement, LeftOut = leftOut });
                // ReleaseWalk is called only when StartJob actually returned a job.
                if (job != null) ReleaseWalk(job);
                break;
            }
            case Verb.Fertilize:
                StartJob(JobVerb.Fertilize, targets, new JobOptions { LeftOut = leftOut });
                break;
            case Verb.Raze:
                // Forced, or invasive razing at once: no confirmation - one
                // job at once.
                if (strokeForce || RazeInvasiveAtOnce) {
                    StartJob(JobVerb.Raze, targets, new JobOptions { RazeFilter = RazeFilter,
                        Clear = !RazeAsksSimply, LeftOut = leftOut });
                } else RequestRaze(batch, new Vector2(batch[0].x, batch[0].z));
                break;
        }
        return true;
    }

    void EndStroke() {
        // The order matters: refused cells are copied into leftOut and strokeSkippedCells and
        // noted on the map, then cleared, and only then is the job started with leftOut.
        EndSelectStroke();
        List<string> leftOut = strokeSkipped.Values.ToList();        // what this stroke refused
        strokeSkippedCells.Clear();
        foreach (string index in strokeSkipped.Keys)
            if (Site.CellsByIndex.TryGetValue(index, out var cell)) strokeSkippedCells.Add(cell);
        foreach (var (index, reason) in strokeSkipped)         // on the map too, where the hex is
            if (Site.CellsByIndex.TryGetValue(index, out var cell))
                NoteAt(cell.x, cell.z,
                    strokeVerb == Verb.Plant ? Species : null,
                    reason);
        strokeSkipped.Clear();
        bool started = StartStrokeJob(leftOut);            // the stroke's open job, if any
        paintedThisStroke.Clear();
        // A report is made only when no job started and the stroke refused something.
        if (started || leftOut.Count == 0) return;
        // When planting with a species chosen, the refused cells go to SoftNo instead of a text
        // summary.
        if (strokeVerb == Verb.Plant && Species != null) { SoftNo(Species, strokeSkippedCells); return; }
        // Reasons are grouped by SkipLabel, largest group first. Invariant-culture formatting
        // gives text such as "Nothing to do here: 3 x, 1 y."
        List<IGrouping<string, string>> groups = leftOut.GroupBy(SkipLabel)
            .OrderByDescending(g => g.Count()).ToList();
        ReportProblem("Nothing to do here: " + string.Join(", ",
            groups.Select(g => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} {1}", g.Count(), g.Key))) + ".");
    }

    /// <summary>
    /// Publish what the pointer is on: <paramref name="verb"/> with its
    /// pouch <paramref name="slot"/>, or null when it is on nothing. Fires
    /// Changed; unchanged values stay silent.
    /// </summary>
    public void PointVerb(Verb? verb, int slot = -1) {
        // Both verb and slot must match for the call to stay silent. PointedTime is updated only
        // on a change.
        if (PointedVerb == verb && PointedSlot == slot) return;
        PointedVerb = verb; PointedSlot = slot;
        PointedTime = Time.unscaledTime;
        Changed?.Invoke();
    }

    // --------------------------------------------------------------- verbs

    /// <summary>Flash every selected cell as refused.</summary>
    void FlashSelectionRefused() => FlashRefused(selection.Select(id =>
        Site.CellsByIndex.TryGetValue(id, out var c) ? c : null).Where(cell => cell != null).ToList());

    /// <summary>
    /// Counts each plant run from a pouch slot that got past the tutorial and slot-wait checks.
    /// </summary>
    public int PouchSlotUses { get; private set; }

    public void RunVerb(Verb verb, int slot = -1, bool keepOn = false, bool click = false) {
        // FenceAround and FenceLine are gated as Fence. A locked verb does nothing.
        if (Tutorial is { } gate && !gate.Unlocked(verb == Verb.FenceAround || verb == Verb.FenceLine
            ? Verb.Fence : verb)) return;
        if (verb == Verb.Plant && slot >= 0 && PouchSlotWaits(slot)) return;
        // The job verbs first trim the selection to the queue limit.
        if (verb is Verb.Plant or Verb.Fertilize or Verb.Raze or Verb.Collect or Verb.Shoo) TrimSelectionToQueue();
        if (verb == Verb.Plant && slot >= 0) {
            PouchSlotUsed = slot;
            PouchSlotUses++;
            // Only a real pouch slot beyond the first five, holding a species.
            if (slot >= 5 && slot < ((SeedBank?["pouch"] as JArray)?.Count ?? 0)
                && PouchSpecies(slot) != null) ToolUsed?.Invoke("pouch");
        }
        // While a path is being drawn, fence verbs cancel the path and Delete removes its last
        // corner instead of acting.
        if (verb is Verb.Fence or Verb.FenceLine && PathActive) { CancelPath(); return; }
        if (verb == Verb.Delete && PathActive) { RemoveLastCorner(); return; }
        if (ComeBackToJob(verb, slot, keepOn, click)) return;
        if (verb == Verb.Fence) {
            // A fence to mend walks its run; drawing then starts a path
            // from its first post.
            if (!keepOn || !FenceAroundOpen) {
                List<string> mendRun = FenceMendTargets();
                if (mendRun != null) {
                    SiteData.Cell mendStart = PathStartPost();
                    StartJob(JobVerb.Mend, mendRun);
                    if (mendStart != null && FenceVerbFor(keepOn) == Verb.FenceLine)
                        StartPath(mendStart);
                    return;
                }
            }
            verb = FenceVerbFor(keepOn);
            keepOn = false;
        }

        // A pending raze confirmation resolves into its raze.
        if (verb == Verb.Raze && PendingRaze != null && !keepOn) { ConfirmRazeDefault(); return; }

        // Raze without confirmation: no summary, one job at once.
        if (verb == Verb.Raze && (keepOn || RazeSkipsConfirmation)
            && !BrushVerbIsTool && ActiveBrush != Verb.Raze) {
            // The raze is dry-run first. A refusal reports and flashes the selection; otherwise
            // any pending confirmation is cancelled before razing.
            VerbPlan doomed = PlanVerb(Verb.Raze, -1, dryRun: true);
            if (doomed.Problem is { } refusal) {
                ReportProblem(refusal);
                FlashSelectionRefused();
                return;
            }
            CancelRazeConfirmation();
            // Invasive at once keeps no plant standing; otherwise the plant
            // selection stands.
            HashSet<string> standing = RazeInvasiveAtOnce ? new HashSet<string>() : PlantSelectionNow();
            // The position falls back from the pointer to the selection center, then to the
            // origin. The standing set is passed only when non-empty.
            RazeAtOnce(doomed.Targets, HoverPoint ?? SelectionCenter() ?? Vector2.zero,
                standing.Count > 0 ? standing : null, PlantRowsAreSpecies);
            return;
        }

        switch (verb) {
            case Verb.Delete:
                // With the hex detail over the field, Delete removes decor.
                if (FieldHooks.HexDetailCoversField?.Invoke() == true) { RemoveDecor(); return; }
                // A long press marks fence lines; a click deletes fence lines or fences, depending
                // on FenceLinesMode.
                if (keepOn) MarkFenceLines();
                else if (FenceLinesMode) DeleteFenceLines();
                else DeleteFences();
                break;
            case Verb.Brush:
                // A long press steps the lasso or verb brush size; a click toggles the lasso.
                if (keepOn) StepBrushSize();
                else ToggleAddHexes();
                break;
            case Verb.FenceLine:
                StartFencing();
                break;
            case Verb.Follow:
                ToggleFollow();
                break;
            case Verb.Move:                 // Move tree
                // A focused plant takes priority; otherwise a single selected cell moves its
                // selected resident.
                if (Focus is { Kind: "plant" } focusedPlant) StartMove(focusedPlant.Cell, focusedPlant.PlantId);
                else if (selection.Count == 1 && SelectedCell != null) StartMove(SelectedCell, SelectedResidentId);
                else ReportProblem(FieldHooks.TouchOnly
                    ? "Hold a tree you planted, then choose “Move tree”."
                    : "Click a tree you planted, then choose “Move”.");
                break;
            default:
                if (verb is Verb.Plant or Verb.Fertilize or Verb.Raze or Verb.Collect or Verb.Shoo) {
                    // Repeating the active verb turns its brush off. For Plant this applies only
                    // when the slot's species is the current Species, so another pouch species
                    // does not toggle off.
                    if (ActiveBrush == verb && (verb != Verb.Plant || PouchSpecies(slot) == Species)) {
                        EndBrush();             // the same verb toggles off
                        break;
                    }
                    // A long press, or a brush used as a tool, starts a brush instead of acting on
                    // the selection.
                    if (keepOn || BrushVerbIsTool) { StartBrush(verb, slot); break; }
                }
                // Collect the chosen picks, not the canopy hovered.
                if (verb == Verb.Collect && PlantSelectionNow() is { } picked && picked.Count > 0) {
                    // CollectablePicks returns the seed ids that can be collected and how many
                    // picks the filter skipped.
                    HashSet<string> seedIds = CollectablePicks(picked, out int skipped);
                    if (PlantSelectionSeeds().Count == 0) {
                        // The picks are filtered out, or have no ripe seeds yet.
                        ReportProblem(seedIds.Count == 0 && skipped > 0
                            ? CollectFilterSkipsPicks(skipped)
                            : "The picked plants have no ripe seeds yet.");
                        break;
                    }
                    CollectPlantSelection(seedIds);
                    break;
                }
                // Planting follows the pointer: one click.
                if (verb == Verb.Plant) { PlantClick(slot); break; }
                // The remaining verbs are planned as a dry run first. A problem is reported and
                // stops the verb.
                VerbPlan plan = PlanVerb(verb, slot, dryRun: true);
                if (plan.Problem is { } problem) {
                    ReportProblem(problem);
                    // A refused raze flashes the selected hexes.
                    if (verb == Verb.Raze) FlashSelectionRefused();
                    break;
                }
                // A raze that passes the dry run opens a confirmation, with the plant selection as
                // the plants kept standing.
                if (verb == Verb.Raze) {        // confirm first
                    Vector2 at = HoverPoint ?? SelectionCenter() ?? Vector2.zero;
                    HashSet<string> standing = PlantSelectionNow();
                    RequestRaze(plan.Targets, at, standing.Count > 0 ? standing : null,
                        PlantRowsAreSpecies);
                    break;
                }
                if (verb == Verb.Collect) {
                    // A collect plan with targets becomes a walking job, ordered from the pointer.
                    if (plan.Targets.Count >= 1)
                        StartJob(JobVerb.Collect, OrderedTargets(plan), new JobOptions {
                            CollectAll = CollectAll, CollectFilter = CollectFilter });
                    else { CollectCells(plan.Targets); Answered(); }
                    break;
                }
                // Shoo goes out through Shoo (the view expects the pests to flee, the shot fires) and
                // clears the selection afterwards when an animal is selected.
                if (verb == Verb.Shoo) Shoo(plan.Intents.SelectMany(intent => intent["ids"].Select(id => (string)id)));
                else Execute(plan);
                if (verb == Verb.Shoo && SelectedAnimal != null) ClearSelection();
                break;
        }
    }

    /// <summary>The plan's targets in walk order: nearest the pointer
    /// first, else nearest the selection's center.</summary>
    List<string> OrderedTargets(VerbPlan plan) {
        // The same fallback as for razing is used. The Vector2's y holds the map z coordinate.
        Vector2 from = HoverPoint ?? SelectionCenter() ?? Vector2.zero;
        return ActionJobs.OrderByDistance(plan.Targets, from.x, from.y)
            .Select(cell => cell.index).ToList();
    }
}
}
