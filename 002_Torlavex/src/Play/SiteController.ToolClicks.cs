/*
 * Previews and carries out the site's tools: planting from the pouch, fencing around the
 * selection, razing, arming brushes, carrying a planted tree and laying fence paths corner by
 * corner. Each Plan method fills a VerbPlan with targets, blocked hexes, intents and a text
 * without sending anything. The click methods then either submit an intent at once or start or
 * extend a job walk through Jobs. PlantClicks ties the tracked walk to SelectionVersion, and
 * SyncWalkSelection has to run before a click decides whether to extend that walk or start a new
 * one. The fence topology is cached on the selection version, the Site object and every skip
 * verdict, and path legs keep the jobs they started so that undoing a leg can cancel its job and
 * take down what it built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        // ----------------------------------------------- the Plant tool's prediction

        void PlanPlant(VerbPlan plan, List<SiteData.Cell> cells, JObject world, int slot)
        {
            string species = PouchSpecies(slot);
            SpeciesCatalog.Entry entry = species == null ? null : Catalog.Get(species);
            // A null entry covers both a slot past the pouch and an empty or unknown slot, and the
            // length check decides which message is shown. With no SeedBank or no pouch array the
            // length reads 0, so every slot counts as out of range. The text repeats the problem
            // so the preview shows it.
            if (entry == null) { plan.Problem = slot < 0 || slot >= ((SeedBank?["pouch"] as JArray)?.Count ?? 0)
                    ? "There is no pouch slot with this number." : "This pouch slot is empty. Choose a species for it with All seeds."; plan.Text = plan.Problem; return; }
            plan.Species = species;
            // The display name is used in every text below, including the no-seeds message.
            string kin = Torlavex.Tutorials.TutorialNames.Display(Site, world, species, entry.name);
            plan.SpeciesName = kin;
            // Seeds already reserved by running jobs at server time are left out, and the count is
            // clamped so an over-reserved stock reads 0, never negative.
            int seedsBefore = (int)Math.Max(0, Jobs.UnreservedSeeds(world, species, ServerNowMs));
            plan.Seeds = seedsBefore;
            // Tutorial locks are recorded first, so both the stump case and the per-hex loop below
            // skip locked hexes.
            foreach (var cell in cells)
                if (TutorialLocks(cell, "plant")) plan.Blocked[cell.index] = "area-locked";
            // A single hex with a stump plants one seedling standing on the stump.
            if (cells.Count == 1 && !plan.Blocked.ContainsKey(cells[0].index))
            {
                // A null host means the hex has no stump, and the area planting below handles it.
                string hostId = TrunkPick(cells[0]);
                if (hostId != null)
                {
                    plan.Text = "Plant " + kin + " on the stump.";
                    // No seeds is decided here without asking the prediction. Otherwise the
                    // prediction is asked about the same intent PlantClick would submit for a
                    // stump.
                    string refusal = seedsBefore < 1 ? "no-seeds" : Prediction.PlantRefusal(world, new JObject
                        { ["type"] = "plant", ["cell"] = cells[0].index, ["species"] = species, ["placement"] = "trunk", ["host"] = hostId },
                        PredictionContext());
                    // Running out of seeds is a pouch-wide problem, so the hex itself is not
                    // marked blocked.
                    if (refusal == "no-seeds")
                    { plan.Problem = "No " + Tips.WithoutTrailingSeedWord(kin) + " seeds remain. Collect seeds or get them from the Seed Bank."; return; }
                    // Any other refusal both marks the hex and explains it, and the stump seedling
                    // is not counted as a target.
                    if (refusal != null) { plan.Blocked[cells[0].index] = refusal; plan.Problem = GameText.Problem(refusal); return; }
                    plan.Targets.Add(cells[0]);
                    plan.IntentCount = 1;
                    return;
                }
            }
            // With a running walk the preview starts at that walk's cursor, so it shows what the
            // next click would add rather than replaying the start.
            var (entities, cursor) = WalkFor(PlantSelectionList());
            // The budget of int.MaxValue lists every hex the walk could take. The preview always
            // assumes random placement, while the click follows centreHeld.
            List<string> chosenHexes = Jobs.DryRun(entities, cursor, species, "random", world, int.MaxValue); foreach (var id in chosenHexes) plan.Targets.Add(Site.CellsByIndex[id]);
            var claimed = new HashSet<string>(chosenHexes, StringComparer.Ordinal);
            foreach (var cell in cells)
            {
                // Hexes the dry run already took need no refusal, and locked hexes already have
                // one.
                if (claimed.Contains(cell.index) || plan.Blocked.ContainsKey(cell.index)) continue;
                // A hex checked before is always checked again. An unchecked hex is checked only
                // while the plan budget lasts, so the rest stay unmarked.
                if (!PlantChecked(cell, entry) && PlanBudgetSpent()) continue;
                string refusal = PlantCheck(cell, world, entry);
                // No seeds is not marked per hex because the problem text below already covers it.
                if (refusal != null && refusal != "no-seeds") plan.Blocked[cell.index] = refusal;
            }
            plan.IntentCount = chosenHexes.Count;
            plan.Text = "Plant " + kin + ".";
            // The problem is chosen in order: no seeds when the count is exactly 0, then a lock
            // problem when LockedProblem returns one, then the generic message. With seeds left
            // and no lock problem, the problem reads that the species cannot grow in any selected
            // hex.
            if (chosenHexes.Count == 0) plan.Problem = seedsBefore == 0 ? "No " + Tips.WithoutTrailingSeedWord(kin) + " seeds remain. Collect seeds or get them from the Seed Bank." : LockedProblem(plan) ?? kin + " cannot grow in any selected hex.";
        }

        /// <summary>The Plant tool's click target while a walk is running: the walk's own list and cursor when
        /// a tracked start is in hand, else the given list from its start.</summary>
        (List<string> entities, int cursor) WalkFor(List<string> list)
        {
            // A running target with no walk behind it also falls back to the given list from index
            // 0.
            var running = PlantClickTarget();
            var walk = running == null ? null : Jobs.WalkOf(running);
            return walk == null ? (list, 0) : (walk.List.ToList(), walk.Cursor);
        }

        /// <summary>The walk that the next left click extends.</summary>
        public PlantClicks PlantClicks => plantClicks ?? (plantClicks = new PlantClicks(Jobs));

        /// <summary>
        /// The tracker is asked with the current SelectionVersion, which PlantClicks.Started stored
        /// along with the job.
        /// </summary>
        public JobHandle PlantClickTarget() => PlantClicks.Target(SelectionVersion);

        /// <summary>One click of a tool: the walk extends when its last click is still
        /// going, else a new one starts from the open selection. A click past the tray's
        /// slot, an empty slot, a species the catalogue does not have or no seeds of it
        /// is refused softly.</summary>
        void PlantClick(int slot)
        {
            // The sync runs first so the tracked walk already follows the settled selection when
            // the click chooses between extending it and starting a new one.
            SyncWalkSelection();
            string species = PouchSpecies(slot);
            // Unlike the preview, a click also refuses a species that the catalogue lacks, using
            // the same pair of messages.
            if (species == null || Catalog.Get(species) == null)
            {
                ReportProblem(slot < 0 || slot >= ((SeedBank?["pouch"] as JArray)?.Count ?? 0)
                    ? "There is no pouch slot with this number." : "This pouch slot is empty. Choose a species for it with All seeds.");
                return;
            }

            // Holding the centre choice plants centred. Otherwise placement is random, as in the
            // preview.
            string placement = centreHeld ? "centered" : "random";
            var list = PlantSelectionList();
            var selected = list.Select(id => Site.CellsByIndex[id]).ToList();
            // An empty list with hexes still selected is reported as area-locked. With nothing
            // selected, the player is asked to select hexes.
            if (list.Count == 0) { ReportProblem(selection.Count > 0 ? GameText.Problem("area-locked") : SelectHexesFirst); return; }
            var world = World;

            // A single selected hex with a stump plants on the stump.
            if (list.Count == 1 && SelectedCell != null && SelectedCell.index == list[0])
            {
                // The stump case goes straight to Submit without a job walk, so PlantClicks does
                // not track it.
                string hostId = TrunkPick(SelectedCell);
                if (hostId != null)
                {
                    // The seed check comes before submitting, so an empty pouch gives the soft
                    // refusal instead of a refused intent.
                    if (Jobs.UnreservedSeeds(world, species, ServerNowMs) < 1) { SoftNo(species, selected); return; }
                    Submit(new JObject
                    {
                        ["type"] = "plant",
                        ["cell"] = SelectedCell.index,
                        ["species"] = species,
                        ["placement"] = "trunk",
                        ["host"] = hostId
                    }, null, false);
                    Answered();
                    // Previews are refreshed so seeds reserved by the new planting show at once.
                    RefreshJobPredictions();
                    return;
                }
            }

            var pending = PlantClickTarget();
            var walk = pending == null ? null : Jobs.WalkOf(pending);
            // A tracked walk is extended rather than a new one being started.
            if (walk != null)
            {
                // An extension is refused when no unreserved seed is left. A walk with no entries
                // yet is also refused when a one-hex dry run from its cursor finds nothing. Once
                // the walk has entries, no dry run is done here.
                if (Jobs.UnreservedSeeds(world, species, ServerNowMs) < 1
                    || (walk.Entries.Count == 0 && Jobs.DryRun(walk.List, walk.Cursor, species, placement, world, 1).Count == 0))
                { SoftNo(species, selected); return; }
                // When AddEntry refuses, the refusal is reported and nothing else changes. A
                // success clears any earlier refusal notice of that kind.
                if (!Jobs.AddEntry(pending, species, placement)) { ReportAddEntryRefusal(pending, species); return; }
                ClearJobRefusalNotices(AddEntryRefusalNoticeKey);
                Answered();
                RefreshJobPredictions();
                return;
            }
            // A new walk must be able to take at least one hex from the start of the list, checked
            // with a budget of 1.
            if (Jobs.DryRun(list, 0, species, placement, world, 1).Count == 0) { SoftNo(species, selected); return; }
            var job = StartJob(JobVerb.Plant, list, new JobOptions { Species = species, Placement = placement }, false);
            // A failed start returns without Answered or a refresh.
            if (job == null) return;
            // Recording the job against the selection version lets the next click on the same
            // selection extend this walk.
            PlantClicks.Started(job, SelectionVersion);
            Answered();
            RefreshJobPredictions();
        }

        /// <summary>The tool found nothing on the selection and sent nothing.</summary>
        public event Action<string> PouchRefused;

        void SoftNo(string species, IReadOnlyList<SiteData.Cell> cells)
        {
            // Feedback for a click that would plant nothing: a debug line, the PouchRefused event,
            // a tone when sound is on, a flash on the cells and a higher SoftNoCount.
            DebugMessage("Not sent: a planting of " + species + " would plant nothing in " + cells.Count + " hex(es).");
            PouchRefused?.Invoke(species);
            if (SoundOn) ToneRequested?.Invoke(SoftNoHz, SoftNoSeconds);
            FlashRefused(cells);
            SoftNoCount++;
            Answered();
        }

        /// <summary>How many plant clicks no hex would take.</summary>
        public int SoftNoCount { get; private set; }

        /// <summary>Keeps the tracked walk in step with the open selection once a stroke or a
        /// box selection has settled, and releases every other live walk when asked to.</summary>
        public void SyncWalkSelection()
        {
            // Without jobs or a session there is no walk to keep in step.
            if (jobs == null || Session == null) return;
            // With no tracked walk and no pending release there is nothing to do.
            if (PlantClicks.Last == null && !releaseWalksAtStart) return;
            // While a stroke is being painted or a box is being dragged, both the follow and the
            // release wait until the gesture ends.
            if (paintedThisStroke.Count > 0 || mouseBox.HasValue || touchBox.HasValue) return; // placement settles
            // Previews are refreshed only when Follow reports true.
            if (PlantClicks.Follow(SelectionVersion)) RefreshJobPredictions();
            if (!releaseWalksAtStart) return;
            // The flag is cleared before the loop, so the release happens once per request.
            releaseWalksAtStart = false;
            // The tracked walk is matched by reference and kept, and every other live walk is
            // released.
            foreach (var walk in jobs.LiveWalks()) if (!ReferenceEquals(walk, PlantClicks.Last)) ReleaseWalk(walk);
        }

        void ReleaseWalk(JobHandle job)
        {
            var walk = jobs.WalkOf(job);
            // Walks that are gone, no longer live or already released are left alone.
            if (walk == null || !walk.Live || walk.Released) return;
            if (jobs.Release(job)) RefreshJobPredictions();
        }

        /// <summary>The next sync releases every live walk except the tracked one.</summary>
        internal void ReleaseWalksAtStart() => releaseWalksAtStart = true;

        // ------------------------------------------------- the fence around the selection

        void PlanFenceAround(VerbPlan plan, List<SiteData.Cell> cells, JObject world)
        {
            // A hex is skipped when it can't take a post; each verdict is recorded so the
            // cached topology is reused only while every verdict still holds.
            bool skipped(string id)
            {
                // Each verdict is recorded with its hex so the cache check below can ask about the
                // same hexes again.
                bool refusedHere = FenceSkip(id) != null;
                fenceTopoInputs.Add((id, refusedHere));
                return refusedHere;
            }
            // A cache hit needs the same selection version, the same Site object and the same
            // answer from FenceSkip for every recorded hex. For example, when a refused hex loses
            // its shrub, FenceSkip there turns null, the recorded true no longer matches, and the
            // topology is rebuilt.
            bool topoHit = fenceTopoVersion == SelectionVersion && ReferenceEquals(fenceTopoSite, Site)
                && fenceTopoInputs.All(input => (FenceSkip(input.Item1) != null) == input.Item2);
            if (!topoHit)
            {
                // The inputs are cleared first because skipped appends to them during the rebuild.
                fenceTopoInputs.Clear();
                fenceTopo = HexSelection.FenceAroundSkipping(selection, Site, skipped);
                fenceTopoVersion = SelectionVersion; fenceTopoSite = Site;
            }
            (List<string> posts, List<(string From, string To)> lines, List<string> refused, bool bounded, string error) = fenceTopo;
            plan.FencePosts = posts;
            plan.FenceLines = lines;
            // The stored reason is read again, with post-blocked used when none is returned now.
            foreach (var hex in refused) plan.Blocked[hex] = FenceSkip(hex) ?? "post-blocked";
            // A line already standing, being built or being mended needs no new intent.
            var standing = world["fenceSegments"] is JArray segs ? new HashSet<string>(segs.Select(s => (string)s)) : new HashSet<string>();
            var building = FenceWoodNow();
            // Probed collects the end posts of new lines only, so posts on lines that already
            // stand are never counted as new.
            var probed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (from, to) in lines)
            {
                // SegmentKey gives the form in which standing, building and mending lines are
                // compared.
                string key = SiteRules.SegmentKey(from, to);
                if (standing.Contains(key) || building.Building.Contains(key) || building.Mending.Contains(key)) continue;
                plan.FenceNewLines.Add((from, to));
                // Each missing line becomes one fence.connect intent with long set to false.
                plan.Intents.Add(new JObject { ["type"] = "fence.connect", ["from"] = from, ["to"] = to, ["long"] = false });
                probed.Add(from); probed.Add(to);
            }
            // Posts on lines still being built are already on their way up.
            var newLines = new HashSet<string>(building.Building.SelectMany(line => line.Split('|')), StringComparer.Ordinal);
            foreach (string post in posts)
                if (!IsPost(post) && probed.Contains(post) && !newLines.Contains(post)) plan.NewPosts.Add(post);
            plan.Targets.AddRange(cells);
            // The skip note appears only when hexes were refused, in the singular for one hex and
            // the plural for more.
            string skipNote = refused.Count > 0 ? " " + Plural(refused.Count, "red hex", "red hexes") + " can't take a post, so the fence skips " + (refused.Count == 1 ? "it" : "them") + "." : "";
            plan.Text = "Fence around: " + Plural(plan.Intents.Count, "line", "lines")
                + " and " + Plural(plan.NewPosts.Count, "new post", "new posts") + "." + skipNote + (bounded ? " It stops at the site's edge." : "");
            // With no line at all, refused hexes mean that no post fits. Otherwise the selection
            // reaches the site's edge all around.
            if (error != null || lines.Count == 0)
                plan.Problem = refused.Count > 0 ? "No post fits around the selection. Every hex around it has a tree, a shrub or a building." : "The selection reaches the site's edge all around, so no fence fits outside it.";
            else if (plan.Intents.Count == 0)
                plan.Problem = lines.Any(line => FenceBuildRefusal(world, line.From, line.To, long.MaxValue, null, null) == null) ? "The fence around the selection is being built." : "A fence already stands all around the selection.";
        }

        // ---------------- the Raze tool

        bool Invasive(JObject plant) => Catalog.Get((string)plant["species"])?.Status("hawaii") == "invasive";

        /// <summary>What a raze selection holds: the invasive plants, the cells holding any
        /// native, and the count of native residents.</summary>
        public (int invasive, int cellsWithNatives, int native) RazeCounts(VerbPlan plan)
        {
            // withNatives counts hexes holding at least one native, and native counts every
            // resident that is not invasive.
            int invasive = 0, withNatives = 0, native = 0;
            foreach (var cell in plan.Targets)
            {
                // Residents are read from the current World, not from the plan, so counts follow
                // the latest state.
                var residents = SiteRules.Residents(WorldCells.Hex(World, cell.index));
                int hexInvasive = residents.Count(Invasive);
                invasive += hexInvasive;
                if (residents.Count > hexInvasive) withNatives++;
                native += residents.Count - hexInvasive;
            }
            return (invasive, withNatives, native);
        }

        /// <summary>The Raze panel's buttons: invasive only, or everything in the selection.</summary>
        public void RazeSelection(bool invasiveOnly)
        {
            // Slot -1 is passed because razing uses no pouch slot.
            var plan = PlanVerb(Verb.Raze, -1);
            if (plan.Problem != null) { ReportProblem(plan.Problem); return; }
            // The filter is switched to invasive before the raze is requested.
            if (invasiveOnly && RazeFilter != "invasive") SetRazeFilter("invasive");
            RequestRaze(plan.Targets, null, null, false);
            // The confirm call gets true when everything in the selection is to be razed.
            ConfirmRazeJob(!invasiveOnly);
        }

        // ------------------------------------------------------- the brush tools

        void StartBrush(Verb verb, int slot)
        {
            // Arming a brush leaves hex selection and drops any fence path in progress.
            BrushSelect = false;
            CancelPath();
            if (verb == Verb.Plant)
            {
                string species = PouchSpecies(slot);
                if (species == null) { ReportProblem("This pouch slot is empty. Choose a species for it with All seeds."); return; }
                // Seeds are counted with the site's freshness half-life at server time. Without a
                // SeedBank the check is skipped.
                if (SeedBank is { } bank && SiteRules.SeedCount(bank, species, ServerNowMs, SiteRules.FreshHalfLife(World)) <= 0)
                { ReportProblem("No seeds of this kind are left. Collect some from a plant with seeds."); return; }
                SetSpecies(species);
            }
            else
            {
                // Verbs other than Fertilize and Raze arm the Inspect tool. Their work happens in
                // BrushOnCell.
                Play.Tool tool = verb switch { Verb.Fertilize => Play.Tool.Fertilizer, Verb.Raze => Play.Tool.Raze, _ => Play.Tool.Inspect };
                SetTool(tool);
            }
            // Touch opens a freshly armed brush at the smallest size.
            if (TouchLayout && !ActiveBrush.HasValue) VerbBrushSize = 0;
            // ActiveBrush is set last, so the touch size reset above sees whether a brush was
            // already armed.
            ActiveBrush = verb; Answered(); Changed?.Invoke();
        }

        /// <summary>A verb's name for the preview and the feed.</summary>
        public string BrushName(Verb verb)
            => verb switch { Verb.Plant => "Plant " + Catalog.Name(Species), Verb.Fertilize => "Fertilize", Verb.Raze => "Raze", Verb.Collect => "Collect", Verb.Shoo => "Shoo", _ => verb.ToString() };

        /// <summary>Turn the Plant tool off once its species has no seeds left.</summary>
        void EndPlantToolWhenOut()
        {
            // This applies only to a Plant brush with a species and a known SeedBank.
            if (ActiveBrush != Verb.Plant || Species == null || SeedBank is not { } bank) return;
            int left = SiteRules.SeedCount(bank, Species, ServerNowMs, SiteRules.FreshHalfLife(World));
            if (left > 0) return;
            Debug.Log("SiteController: the Plant tool goes off: no " + Species + " seed is left.");
            EndBrush();
        }

        /// <summary>Turn Add hexes and the brush off once Add hexes is no longer open.</summary>
        void EndAddHexesWhenClosed()
        {
            // tools becomes true whenever the open state differs from the last call.
            bool open = AddHexesOpen;
            bool tools = open != addHexesWasOpen;
            addHexesWasOpen = open;
            // When closed, an open select brush, or an armed brush just after closing, is turned
            // off. EndBrush runs only on the closing change, and Changed is raised either way.
            if (!open) { if (BrushSelect || (tools && ActiveBrush.HasValue)) { Debug.Log("SiteController: Add hexes goes off: the queue holds one hex."); BrushSelect = false; if (tools) EndBrush(); tools = true; } }
            if (tools) Changed?.Invoke();
        }

        void EndBrush()
        {
            // Ending with no brush armed changes nothing and raises nothing.
            if (ActiveBrush == null) return;
            ActiveBrush = null; SetTool(Play.Tool.Inspect); Answered();
        }

        /// <summary>Per-cell effect of the active multi-brush verb. Returns true when
        /// the verb owns the cell and the toggle/inspect picker must skip it.</summary>
        bool BrushOnCell(SiteData.Cell cell)
        {
            if (ActiveBrush is Verb verb)
            {
                switch (verb)
                {
                    // Collect owns the cell even when the bank is unavailable and nothing is
                    // collected.
                    case Verb.Collect:
                        if (BankAvailable) CollectCells(new[] { cell });
                        return true;
                    case Verb.Shoo:
                        // Goats and cows in the hex are listed at server time. Without a View the
                        // list is empty and nothing is shooed.
                        var animalsHere = View == null ? new List<string>() : View.GoatsInCell(cell.index, bootstrap.ServerNow).Concat(View.CowsInCell(cell.index, bootstrap.ServerNow)).ToList();
                        if (animalsHere.Count > 0) Shoo(animalsHere);
                        return true;
                    // Other verbs fall through to the default inspect behaviour.
                }
            }
            // Other verbs, and no brush at all, leave the cell to the picker.
            return false;
        }

        // --------------------------------------------------------- moving one of your trees

        /// <summary>Starts carrying a tree: its hex is selected first, since the carried
        /// tree is always the selected one.</summary>
        void StartMove(SiteData.Cell cell, string plantId)
        {
            // Nothing happens on a null cell or while Move is not open.
            if (cell == null || !MoveOpen) return;
            // The hex is selected first because the carried tree is always taken from the
            // selection.
            if (SelectedCell != cell) ApplySelection(new[] { cell.index }, SelectOp.Replace, true);
            if (plantId != null) SelectedResidentId = plantId;
            // When no resident can be moved, the reason is reported from the cell's trees and the
            // carry does not start.
            if (MovableResident() == null) { ReportProblem(MoveProblemFor(cell)); return; }
            SetMoveHeld(true, true);
            ToolUsed?.Invoke("move");
            Answered();
        }

        /// <summary>Whether a cell's tree can be carried, with the refusal otherwise.</summary>
        public string MoveTreeProblem(SiteData.Cell cell, string plantId, string species = null)
        {
            // With no cell or no plant id, grabbed stays default and its Node is null.
            var grabbed = cell == null || plantId == null ? default
                : SiteRules.Entries(WorldCells.Hex(World, cell.index)).FirstOrDefault(e => (string)e.Plant["id"] == plantId);
            if (grabbed.Plant == null)
            {
                // A missing plant with a known species is reported as ground cover or as needing
                // its hex alone. Otherwise only planted trees can move.
                if (species != null && Catalog?.Get(species) is { } raised) return raised.isGroundCover ? GroundCoverStays : "To move a tree, select only its hex.";
                return OnlyPlantedTrees;
            }
            if (grabbed.Kind != "tree") return GroundCoverStays;
            if ((bool?)grabbed.Plant["preExisting"] == true) return "Only trees you planted can move. This tree was here before.";
            // A tree counts as rooted when it names a host trunk or has a positive integer footCm.
            bool rooted = grabbed.Plant["hostTrunk"]?.Type == JTokenType.String ||
                          (grabbed.Plant["footCm"]?.Type == JTokenType.Integer && (long)grabbed.Plant["footCm"] > 0);
            return rooted ? RootedOnTrunk : null;
        }

        /// <summary>A touch press that carries the picked tree: the tree's hex becomes the only
        /// selected one and the tree the picked resident.</summary>
        public void StartTouchMove(SiteData.Cell cell, string plantId)
        {
            // The check comes first, so a refused press changes neither the selection nor the
            // pick.
            string problem = MoveTreeProblem(cell, plantId, null);
            if (problem != null) { ReportProblem(problem); return; }
            // Selection is replaced only when needed. StartMove then finds the cell already
            // selected.
            if (selection.Count != 1 || SelectedCell != cell) ApplySelection(new[] { cell.index }, SelectOp.Replace, true);
            // The pick happens before StartMove, so MovableResident sees this tree.
            PickPlant(plantId, PlantPick.Only, null);
            StartMove(cell, plantId);
        }

        /// <summary>The species of a resident in a cell, or null.</summary>
        public string SpeciesOf(SiteData.Cell cell, string plantId)
            => cell == null ? null : (string)SiteRules.Residents(WorldCells.Hex(World, cell.index)).FirstOrDefault(p => (string)p["id"] == plantId)?["species"];

        /// <summary>Why no tree can be carried where the click was.</summary>
        string MoveProblemFor(SiteData.Cell cell)
        {
            // Only entries in the tree field count here.
            var plants = cell == null ? new List<(string Kind, JObject Plant)>() : SiteRules.Entries(WorldCells.Hex(World, cell.index)).Where(e => e.Kind == "tree").ToList();
            if (plants.Count == 0)
                return FieldHooks.TouchOnly ? "Only trees you planted can move. Hold one of your trees, then choose “Move tree”."
                    : "Only trees you planted can move. Click one of your trees, then choose “Move”.";
            // When every tree here was there before, the message says so. Otherwise a planted tree
            // exists but was not picked.
            if (plants.All(p => (bool?)p.Plant["preExisting"] == true))
                return "Only trees you planted can move. This tree was here before.";
            return FieldHooks.TouchOnly ? "Hold the tree you want to move, then choose “Move tree”."
                : "Click the tree you want to move, then choose “Move”.";
        }

        // ------------------------------------------------------------- fence paths

        /// <summary>How many placed legs carry a job.</summary>
        public int PathLegsBuilt => pathLegs.Count(leg => leg.Job != null);

        /// <summary>The path's next hop while one is being aimed; null off a path.</summary>
        public SiteData.Cell PathPending { get; private set; }

        /// <summary>The latest notice worth showing as a banner.</summary>
        public string LastNotice { get; private set; }

        /// <summary>How many notices have been shown: a change of it paints the banner once.</summary>
        public int NoticeSequence { get; private set; }

        /// <summary>
        /// The sequence rises even when the text repeats, so the same notice is shown again.
        /// </summary>
        void ShowNotice(string text) { LastNotice = text; NoticeSequence++; }

        /// <summary>Starts a fence path, optionally from a first corner.</summary>
        public void StartPath(SiteData.Cell start)
        {
            EndBrush();
            BrushSelect = false;
            PathCorners = new List<SiteData.Cell>();
            // Legs from an earlier path are dropped without undoing them.
            pathLegs.Clear();
            PathPending = null;
            // A null start leaves the corner list empty, ready for the first hop.
            if (start != null) PathCorners.Add(start);
            if (TouchLayout) ShowNotice("Tap a hex to aim the fence");
            ToolUsed?.Invoke("fence-line");
            Answered();
            Changed?.Invoke();
        }

        /// <summary>Drops the path and its legs.</summary>
        public void CancelPath()
        {
            // With no path, nothing changes and no events are raised.
            if (PathCorners == null) return;
            PathCorners = null;
            PathPending = null;
            pathLegs.Clear();
            Answered();
            Changed?.Invoke();
        }

        /// <summary>Takes the last corner back, and its leg with it.</summary>
        public void RemoveLastCorner()
        {
            var corners = PathCorners;
            if (corners == null || corners.Count <= 0) return;
            // Any aimed hop is dropped before the corner goes.
            PathPending = null; pathPendingBlocked = false;
            // A leg is undone only when legs exist and two or more corners remain. A lone first
            // corner stays.
            if (pathLegs.Count > 0 && PathCorners.Count > 1)
            {
                var last = pathLegs[pathLegs.Count - 1];
                UndoLeg(last);
                PathCorners.RemoveAt(PathCorners.Count - 1);
            }
            Changed?.Invoke();
        }

        /// <summary>Removes a leg: cancels its walk and takes down the lines and the new
        /// posts it had already built.</summary>
        void UndoLeg(FenceLeg leg)
        {
            // The leg is removed from the path before its job is cancelled.
            pathLegs.Remove(leg);
            // How many of the walk's items had happened by now.
            var times = leg.Job is { Refused: false } ? leg.Job.Times : null;
            // The count is the index of the first item timed after now, capped at the last
            // happening index plus one. For example, 4 and 2 give 3 items.
            int built = times == null ? 0 : Math.Min(times.FirstAfter(ServerNowMs), times.LastHappening + 1);
            // The count is taken before Cancel runs.
            leg.Job?.Cancel();
            // Without a confirmed world every item is tested against long.MinValue.
            long confirmedAt = (long?)ConfirmedWorld?["simulatedAt"] ?? long.MinValue; // the confirmed site's own clock
            // Only items that Jobs.Targets confirms at the confirmed time count as built, and each
            // is split into its two end posts.
            var built2 = (leg.Job?.Items ?? new List<string>()).Take(built)
                .Where((item, hop) => Jobs.Targets(item, confirmedAt)).Select(item => item.Split('|')).ToList();
            // kept holds every post that a built line touches.
            var kept = new HashSet<string>();
            foreach (var line in built2) { kept.Add(line[0]); kept.Add(line[1]); }
            foreach (var line in built2)
            {
                string from = line[0], to = line[1];
                // A line ending at one of the leg's new posts comes down with the post.
                if (leg.NewPosts.Contains(from) || leg.NewPosts.Contains(to)) continue;
                // Each remaining built line gets its own fence.remove intent.
                Submit(new JObject { ["type"] = "fence.remove", ["from"] = from, ["to"] = to }, null, true);
            }
            // A new post of the leg is removed only when a built line touches it.
            foreach (string post in leg.NewPosts.Where(kept.Contains))
                Submit(new JObject { ["type"] = "post.remove", ["cell"] = post }, null, true);
            Answered();
        }
    }
}
