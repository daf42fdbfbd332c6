/*
 * Previews each play action for the current selection or selected animal: it lists which hexes
 * qualify, gives a blocking reason for each of the others, writes the preview wording and prepares
 * the request intents. PlanVerb is the entry point. It answers from a small plan cache keyed on
 * everything the preview reads, and builds a fresh plan through BuildPlan only on a miss. Before
 * building, SyncPlanMemo brings the per-hex answer memos up to date with the current world,
 * dropping only the written cells when the world change is known. BuildPlan times each build
 * against a per-frame budget, so large selections can leave hexes pending ("counting") and finish
 * over later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        public VerbPlan PlanVerb(Verb verb, int slot = -1) => PlanVerb(verb, slot, dryRun: false);

        public VerbPlan PlanVerb(Verb verb, int slot, bool dryRun)
        {
            // Fence mending takes priority over every other fence mode. Only when nothing needs
            // mending does the generic Fence button resolve to the concrete FenceVerb.
            if (verb == Verb.Fence && FenceMendCount > 0) return MendPlan(FenceMendCount);
            if (verb == Verb.Fence) verb = FenceVerb;
            // These each go when clicked; waiting for the next layer would bury the action.
            if (verb == Verb.Follow) return BuildPlan(verb, slot);
            if (verb == Verb.Shoo && SelectedAnimal != null) return BuildPlan(verb, slot);
            if (verb == Verb.Brush) return BuildPlan(verb, slot);
            // When the hex detail covers the field, Delete acts on picked decorations and flowers
            // instead of hexes. That plan is returned at once and never cached.
            if (verb == Verb.Delete) { if (FieldHooks.HexDetailCoversField?.Invoke() == true) { var p = new VerbPlan { Verb = verb }; if (decorSelection.Count == 0) p.Problem = p.Text = TouchLayout ? "Tap a decoration or flower first." : "Click a decoration or flower first."; else p.Text = decorSelection.Count == 1 ? "Remove the picked item." : $"Remove the {decorSelection.Count} picked items."; return p; } }
            var world = World;
            // The cache key holds every input the plan reads besides the world itself. The jobs
            // version matters only to Plant and FenceAround, the wood stock only to FenceAround,
            // and Marker carries each verb's own filter state. For Plant it also carries the pick
            // version, but only when exactly one plant is picked.
            var key = (verb, slot, SelectionVersion,
                       Session != null ? Session.Pending.Count : 0,
                       verb == Verb.Plant || verb == Verb.FenceAround ? (jobs?.Version ?? 0) : 0,
                       verb == Verb.FenceAround ? Materials.Amount(world, "wood") : 0L,
                       BankAvailable, Marker: verb == Verb.Raze ? RazeFilter
                         : verb == Verb.Collect ? $"{CollectFilter}:{CollectAll}:{CollectFractionBp}"
                         : verb == Verb.Plant && plantSelection.Count == 1 ? "pick " + PlantSelectionVersion : null);
            // The fence stamp is taken before the lookup, so a cache hit can compare it against
            // the stamp stored with the cached plan.
            ulong fences = FenceStamp(world);
            if (planCache.TryGetValue(key, out var cached))
            {
                // A hit on the very same world object is always current.
                if (ReferenceEquals(cached.World, world)) return cached.Plan;
                // For Delete and FenceAround, a plan built on an older world can be reused. The
                // fences must be unchanged and the change between the two worlds must be known.
                // FenceAround also needs none of the written cells to lie in the ring around the
                // selection. On reuse the entry is re-stored under the new world, so the next call
                // hits the fast path.
                if (verb == Verb.Delete || verb == Verb.FenceAround)
                    if (cached.Fences == fences && world != null
                        && WorldChange.TryGetSince(cached.World, world, out var writes, out _, true))
                        if (verb == Verb.Delete || !writes.Overlaps(SelectionRing()))
                        {
                            planCache[key] = (world, fences, cached.Plan);
                            return cached.Plan;
                        }
            }
            // The cache is bounded crudely: past 64 entries everything is dropped rather than
            // evicted one by one.
            if (planCache.Count > 64) planCache.Clear();
            SyncPlanMemo(world);
            // Incomplete tick work cannot become this action's final plan until the full verb
            // runs or the next complete action request pays for it explicitly.
            planComplete = dryRun || !SpoolPlans;
            var plan = BuildPlan(verb, slot);
            planComplete = false;
            // A plan that still has pending hexes is never cached. Otherwise a partial answer
            // would be returned for the same key even after the work could finish.
            if (!plan.Counting) planCache[key] = (world, fences, plan);
            return plan;
        }

        /// <summary>
        /// True once this frame's plan builds have used three milliseconds. That total is the time
        /// already added up in planSpentMs plus the time since the current build started. For
        /// example, 2.4 ms spent earlier plus 0.7 ms so far gives 3.1, so the build stops checking
        /// new hexes.
        /// </summary>
        bool PlanBudgetSpent()
        {
            return !planComplete && planSpentMs + (Stopwatch.GetTimestamp() - planStarted)
                * 1000.0 / Stopwatch.Frequency >= PlanBudgetMs;
        }
        static string CountingText(string verb, VerbPlan plan, int total)
        {
            return "Counting…";
        }

        /// <summary>
        /// What Collect takes with this button.
        /// </summary>
        public long CollectFractionBp => SelectView.CollectFractionBp(World, Site, CollectAll);

        /// <summary>
        /// Must run before a build so the memos match the given world. The memos are fertilizeMemo,
        /// collectMemo, wildCollectMemo, razeMemo, plantMemo with plantMemoUntil, and postMemo.
        /// </summary>
        void SyncPlanMemo(JObject world)
        {
            long bp = CollectFractionBp;
            // Collect answers depend on the filter and the fraction, so either one changing drops
            // both collect memos before any world comparison.
            if (collectMemoFilter != CollectFilter || collectMemoFractionBp != bp)
            {
                collectMemo.Clear();
                wildCollectMemo.Clear();
                collectMemoFilter = CollectFilter;
                collectMemoFractionBp = bp;
            }
            if (ReferenceEquals(memoWorld, world)) return;
            // Re-priced cells redo their whole walk: the existing answers are stale.
            if (memoWorld != null && world != null
                && WorldChange.TryGetSince(memoWorld, world, out var writes, out _, true))
            {
                foreach (var cell in writes)
                {
                    fertilizeMemo.Remove(cell);
                    collectMemo.Remove(cell);
                    razeMemo.Remove(cell);
                    wildCollectMemo.Remove(cell);
                    postMemo.Remove(cell);
                    ForgetPlant(cell);
                    if (Site.CellsByIndex.TryGetValue(cell, out var self) && self.neighbors != null)
                        foreach (string neighbor in self.neighbors) ForgetPlant(neighbor);
                }
                // A write near a fallen log may change planting answers within the log's
                // reach; only plausible hexes matter, so the walk is small unless logs exist.
                if (plantMemo.Count > 0)
                {
                    // LogHexesOf fills logHexes with the written cells that hold dead trees on
                    // either side of the write. ForgetPlantsNearLogs then drops planting answers
                    // within reach of those cells.
                    LogHexesOf(Site, memoWorld, world, writes, logHexes);
                    ForgetPlantsNearLogs();
                }
            }
            else
            {
                // With no known change set, for example on the first world or a replaced one,
                // every memo is cleared and the clear is counted.
                fertilizeMemo.Clear();
                collectMemo.Clear();
                razeMemo.Clear();
                wildCollectMemo.Clear();
                plantMemo.Clear();
                plantMemoUntil.Clear();
                postMemo.Clear();
                PlanMemoClears++;
            }
            ulong stamp = FenceStamp(world);
            // Planting and post answers also depend on fences and removed canopy. A different
            // fence stamp drops them even when the cell-level writes did not touch those hexes.
            if (stamp != plantMemoFences) { plantMemo.Clear(); plantMemoUntil.Clear(); postMemo.Clear(); plantMemoFences = stamp; }
            memoWorld = world;
        }

        /// <summary>
        /// The written hexes that may hold dead trees before or after the write.
        /// </summary>
        internal static void LogHexesOf(SiteData site, JObject earlier, JObject world, IEnumerable<string> changed, List<SiteData.Cell> into)
        {
            // The output list is cleared first and then reused. Indices that are not on the site
            // are skipped.
            into.Clear();
            foreach (string index in changed)
            {
                if (!site.CellsByIndex.TryGetValue(index, out var cell)) continue;
                // Trees dead on either side of the write count, so a removal counts as the change it is.
                if (!FallenTrees.MayHaveDeadTreesAt(world, index)
                    && !FallenTrees.MayHaveDeadTreesAt(earlier, index)) continue;
                into.Add(cell);
            }
        }

        void ForgetPlantsNearLogs()
        {
            // Nothing to do without both log cells and planting answers, which keeps the common
            // case free.
            if (logHexes.Count == 0 || plantMemo.Count == 0) return;
            // The matching hexes are gathered first and forgotten afterwards. Forgetting removes
            // keys from plantMemo, and removing keys while enumerating plantMemo.Keys would throw.
            plantsNearLogs.Clear();
            double reach = FallenTrees.LogReach(Site);
            foreach (string index in plantMemo.Keys)
                if (Site.CellsByIndex.TryGetValue(index, out var source))
                    foreach (var log in logHexes)
                        if (FallenTrees.InReach(log, source, reach))
                        {
                            plantsNearLogs.Add(index);
                            break;
                        }
            foreach (string index in plantsNearLogs) ForgetPlant(index);
        }

        // The same hex shows up under many brushes with the same world
        // read, and the check is pure in it: one answer per hex per world.
        string FertilizeCheck(SiteData.Cell cell, JObject world)
        {
            // A null result means "no blocker". It is stored like any other answer, because
            // TryGetValue still finds a key that maps to null.
            if (!fertilizeMemo.TryGetValue(cell.index, out string problem))
                fertilizeMemo[cell.index] = problem = SiteRules.FertilizeBlocker(cell, WorldCells.Hex(world, cell.index));
            return problem;
        }

        bool RazeCheck(SiteData.Cell cell, JObject world)
        {
            // Raze removes any kind of plant, including ones that left only wild
            // cover or dead trees behind, and a wilted flower in the decor.
            var hex = WorldCells.Hex(world, cell.index);
            // Only the plant part of the answer is memoized: residents, dead trees or wild cover.
            if (!razeMemo.TryGetValue(cell.index, out bool any))
                razeMemo[cell.index] = any = SiteRules.Residents(hex).Count > 0
                    || FallenTrees.DeadTrees(hex).Any()
                    || GroundCoverSlots.WildCover(cell, hex).Count > 0;
            // The wilted-flower test runs on every call, since it depends on the world's rule time
            // and not just the hex contents.
            return any || ((hex?["decor"]) != null && Decor.HoldsWiltedFlower(hex, FallenTrees.RuleTime(world), Decor.Lives(world, cell.index)));
        }

        (int starts, int seeds, int skipped) CollectCheck(SiteData.Cell cell, JObject world)
        {
            // The result is (seeds, take, skipped): ripe seed starts, what this button would take,
            // and what the filter withheld.
            if (collectMemo.TryGetValue(cell.index, out var cached)) return cached;
            // Hexes with wild plants keep their answer for one second only;
            // other hexes keep theirs until the world changes.
            float now = Time.unscaledTime;
            // Example: an entry stored at 10.2 s is reused at 11.1 s and recomputed at 11.3 s.
            if (wildCollectMemo.TryGetValue(cell.index, out var w) && now - w.Item4 < 1f)
                return (w.Item1, w.Item2, w.Item3);
            var plan = SiteRules.CollectByFilter(world, cell, CollectFilter, Catalog);
            int take = SelectView.CollectPlanTake(plan, CollectFractionBp);
            var result = (plan.Seeds, take, plan.Skipped);
            // Which memo a result goes to depends on whether the cell has any wild entries.
            if (cell.wild == null || cell.wild.Count <= 0) collectMemo[cell.index] = result;
            else wildCollectMemo[cell.index] = (plan.Seeds, take, plan.Skipped, now);
            return result;
        }

        /// <summary>
        /// Mirrors CollectCheck's freshness rules. The budget test can then tell whether checking
        /// this cell would cost new work.
        /// </summary>
        bool CollectChecked(SiteData.Cell cell)
        {
            return collectMemo.ContainsKey(cell.index)
                || wildCollectMemo.TryGetValue(cell.index, out var w) && Time.unscaledTime - w.Item4 < 1f;
        }

        string PlantCheck(SiteData.Cell cell, JObject world, SpeciesCatalog.Entry entry)
        {
            long at = FallenTrees.RuleTime(world);
            // Once the world's rule time reaches the stored expiry, every planting answer for the
            // hex is dropped, not just this entry's.
            if (plantMemoUntil.TryGetValue(cell.index, out var until) && at >= until)
                ForgetPlant(cell.index);
            // Answers are kept per hex and then per species entry id, compared ordinally.
            if (!plantMemo.TryGetValue(cell.index, out var byEntry)) plantMemo[cell.index] = byEntry = new Dictionary<string, string>(StringComparer.Ordinal);
            if (byEntry.TryGetValue(entry.id, out var cached)) return cached;
            // An answer holds until the next log change over this hex.
            FallenTrees.LogOver(world, Site, cell.index, at, out long until1);
            // The hex keeps the earliest expiry among its entries. Each new answer can only move
            // that expiry earlier.
            if (until1 != long.MaxValue) plantMemoUntil[cell.index] = Math.Min(plantMemoUntil.GetValueOrDefault(cell.index, long.MaxValue), until1);
            return byEntry[entry.id] = SiteRules.PlantFeedback(Site, world, cell, entry, "random", ServerNowMs);
        }

        bool PlantChecked(SiteData.Cell cell, SpeciesCatalog.Entry entry)
        {
            // A cached answer counts only while it has not expired by the memo world's rule time.
            // This matches the expiry test in PlantCheck.
            return plantMemo.TryGetValue(cell.index, out var byEntry) && byEntry.ContainsKey(entry.id)
                && (!plantMemoUntil.TryGetValue(cell.index, out var until) || FallenTrees.RuleTime(memoWorld) < until);
        }

        /// <summary>
        /// Drops both the answers and the expiry for the hex, so they cannot disagree.
        /// </summary>
        void ForgetPlant(string hex)
        {
            plantMemo.Remove(hex);
            plantMemoUntil.Remove(hex);
        }

        // The plans below walk the SAME selection several times (list, check,
        // intent), plus ring scans: thousands of cells on a big field, per press.
        // A version-keyed snapshot makes every later walk cheap.
        List<SiteData.Cell> SelectionCells()
        {
            // The snapshot list is shared between calls until SelectionVersion changes. A caller
            // that edits it edits the cached copy.
            if (selectionCellsVersion == SelectionVersion && selectionCells != null) return selectionCells;
            selectionCells = new List<SiteData.Cell>(selection.Count);
            // Selected indices that are not on the site are left out, so the count can be smaller
            // than selection.Count.
            foreach (string index in selection)
                if (Site.CellsByIndex.TryGetValue(index, out var cell)) selectionCells.Add(cell);
            selectionCellsVersion = SelectionVersion;
            return selectionCells;
        }
        /// <summary>The selected hexes a pick-one Plant would place on: those not locked by the tutorial.</summary>
        public List<string> PlantSelectionList()
        {
            // Hexes locked by the tutorial for "plant" are filtered out. Order follows the
            // selection.
            return SelectionCells()
                .Where(cell => !TutorialLocks(cell, "plant"))
                .Select(cell => cell.index).ToList();
        }
        /// <summary>
        /// The neighbours of every selected hex that are not themselves in it.
        /// </summary>
        HashSet<string> SelectionRing()
        {
            // Rebuilt only when SelectionVersion changes. PlanVerb uses it to tell whether world
            // writes touched the border of a FenceAround selection.
            if (ringVersion == SelectionVersion && ring != null) return ring;
            ring = new HashSet<string>(StringComparer.Ordinal);
            foreach (string index in selection)
                if (Site.CellsByIndex.TryGetValue(index, out var cell) && cell.neighbors != null)
                    foreach (string neighbor in cell.neighbors)
                        if (!selection.Contains(neighbor)) ring.Add(neighbor);
            ringVersion = SelectionVersion;
            return ring;
        }

        ulong FenceStamp(JObject world)
        {
            // One stamp is kept per world object, so repeated calls on the same world cost
            // nothing.
            if (ReferenceEquals(fenceStampWorld, world)) return fenceStamp;
            ulong hash = 14695981039346656037UL;
            // The stamp covers fence posts, fence segments and removed canopy ids. A separator is
            // mixed in before each key and after each string, so moving text between entries or
            // keys changes the stamp.
            foreach (string key in new[] { "fencePosts", "fenceSegments", "removedCanopyIds" })
            {
                hash = (hash ^ 0xff) * 1099511628211UL;
                // A missing or non-array key adds only its separator. Items that are not strings
                // are skipped.
                if (world?[key] is not JArray array) continue;
                foreach (JToken item in array)
                {
                    if (item.Type != JTokenType.String) continue;
                    string text = (string)item;
                    for (int i = 0; i < text.Length; i++) hash = (hash ^ text[i]) * 1099511628211UL;
                    hash = (hash ^ 31) * 1099511628211UL;
                }
            }
            fenceStampWorld = world;
            return fenceStamp = hash;
        }

        VerbPlan BuildPlan(Verb verb, int slot)
        {
            using PerfMarker.Scope _ = PerfMarkers.VerbPlan.Auto();
            PlanBuilds++;
            // The per-frame time used is reset on the first build of each frame.
            if (planFrame != Time.frameCount)
            {
                planFrame = Time.frameCount;
                planSpentMs = 0;
            }
            planStarted = Stopwatch.GetTimestamp();
            try { return BuildPlanChecked(verb, slot); }
            finally
            {
                planSpentMs += (Stopwatch.GetTimestamp() - planStarted)
                    * 1000.0 / Stopwatch.Frequency;
            }
        }

        VerbPlan BuildPlanChecked(Verb verb, int slot)
        {
            var plan = new VerbPlan { Verb = verb, Slot = slot };
            JObject world = World;
            List<SiteData.Cell> cells = SelectionCells();
            // Follow is answered before the loading check, since it needs only the selected
            // animal.
            if (verb == Verb.Follow)
            {
                if (SelectedAnimal == null) plan.Problem = plan.Text = "Select an animal first.";
                else plan.Text = FollowingSelected ? $"Stop following {SelectedAnimalName}." : $"Follow {SelectedAnimalName}.";
                return plan;
            }
            if (world == null) { plan.Problem = "The project is still loading. Try again in a moment."; return plan; }
            // A selected animal that is not ambient is shooed directly by id. Ambient animals fall
            // through to the hex-based shoo below.
            if (verb == Verb.Shoo && SelectedAnimal is string animal && !FieldHooks.IsAmbientAnimal(animal))
            {
                plan.Intents.Add(new JObject { ["type"] = "shoo", ["ids"] = new JArray(animal) });
                plan.Text = $"Shoo {SelectedAnimalName}.";
                return plan;
            }
            // FenceLine, Brush and Move give their own wording with no hex selected. Every other
            // verb stops here, and the message depends on whether an animal is selected instead.
            if (cells.Count == 0 && verb != Verb.FenceLine && verb != Verb.Brush && verb != Verb.Move)
            {
                plan.Problem = SelectedAnimal != null
                    ? $"{Capital(SelectedAnimalName)} is selected, but this works on land. " +
                      $"{(FieldHooks.TouchOnly ? "Tap" : "Click or drag on")} the land to select hexes."
                    : SelectHexesFirst;
                plan.Text = plan.Problem;
                return plan;
            }

            using var planMarker = (verb == Verb.FenceAround ? PerfMarkers.PlanFenceAround
                : verb == Verb.Delete ? PerfMarkers.PlanDelete
                : verb == Verb.Shoo ? PerfMarkers.PlanShoo
                : PerfMarkers.PlanHexes).Auto();
            switch (verb)
            {
                case Verb.Plant:
                    PlanPlant(plan, cells, world, slot);
                    break;
                case Verb.Fertilize:
                    foreach (var cell in cells)
                    {
                        // Tutorial locks are checked before the budget, so locked hexes always
                        // show their reason even while other hexes are pending.
                        if (TutorialLocks(cell, "fertilize")) { plan.Blocked[cell.index] = "area-locked"; continue; }
                        // A hex with no cached answer becomes pending once the frame's budget is
                        // spent. Cached answers are still used, since they cost nothing.
                        if (!fertilizeMemo.ContainsKey(cell.index) && PlanBudgetSpent()) { plan.Pending++; continue; }
                        string problem = FertilizeCheck(cell, world);
                        if (problem != null) plan.Blocked[cell.index] = problem;
                        else plan.Targets.Add(cell);
                    }
                    // The intent count is known now, but the intents are built only when
                    // MakeIntents is called. They are built from the Targets list as it is at that
                    // moment.
                    plan.IntentCount = plan.Targets.Count;
                    plan.MakeIntents = () => plan.Targets
                        .Select(cell => new JObject { ["type"] = "placeFertilizer", ["hexIndex"] = cell.index }).ToList();
                    if (plan.Counting) plan.Text = CountingText("Fertilize", plan, cells.Count);
                    else
                    {
                        plan.Text = $"Fertilize: {Plural(plan.Targets.Count, "hex", "hexes")} of {cells.Count}.{SkipText(plan)}";
                        // A lock reason, when there is one, takes precedence over the generic
                        // empty message.
                        if (plan.Targets.Count == 0) plan.Problem = LockedProblem(plan) ?? $"Nothing to fertilize here.{SkipText(plan)}";
                    }
                    break;
                case Verb.Collect:
                {
                    int seeds = 0, take = 0;
                    foreach (var cell in cells)
                    {
                        if (!CollectChecked(cell) && PlanBudgetSpent()) { plan.Pending++; continue; }
                        var (starts, taken, withheld) = CollectCheck(cell, world);
                        // A hex with no seed starts is blocked. It reads "invasive-only" when the
                        // filter withheld something and "no-ripe-seeds" otherwise.
                        if (starts < 1) plan.Blocked[cell.index] = withheld > 0 ? "invasive-only" : "no-ripe-seeds";
                        else { seeds += starts; take += taken; plan.Targets.Add(cell); }
                    }
                    // Captured per plan, so a press after the filter flips
                    // carries that press's filter.
                    string filter = CollectFilter;
                    bool all = CollectAll;
                    plan.IntentCount = plan.Targets.Count;
                    plan.MakeIntents = () => plan.Targets
                        .Select(cell => new JObject { ["type"] = "collectSeeds", ["hexIndex"] = cell.index, ["filter"] = filter, ["quantity"] = all ? "all" : "one" }).ToList();
                    // Seeds reports the amount this button takes, not the number of ripe starts.
                    plan.Seeds = take;
                    plan.Text = plan.Counting ? CountingText("Collect", plan, cells.Count)
                        : SelectView.CollectPreviewText(take, seeds, plan.Targets.Count, CollectFractionBp, "hex", "hexes");
                    // An unavailable server takes precedence over the empty message. The empty
                    // message is held back while hexes are still pending.
                    if (!BankAvailable) plan.Problem = GameText.Problem("Server unavailable");
                    else if (plan.Targets.Count == 0 && !plan.Counting) plan.Problem = "No ripe seeds here yet.";
                    break;
                }
                case Verb.Raze:
                    foreach (var cell in cells)
                    {
                        if (TutorialLocks(cell, "raze")) { plan.Blocked[cell.index] = "area-locked"; continue; }
                        if (!razeMemo.ContainsKey(cell.index) && PlanBudgetSpent()) { plan.Pending++; continue; }
                        // Raze only reports which hexes have something to remove. Which plants to
                        // remove is chosen afterwards, so this plan builds no intents.
                        if (!RazeCheck(cell, world)) plan.Blocked[cell.index] = "nothing-to-raze";
                        else plan.Targets.Add(cell);
                    }
                    if (plan.Counting) plan.Text = CountingText("Raze", plan, cells.Count);
                    else
                    {
                        plan.Text = $"Raze: choose which plants to remove from {Plural(plan.Targets.Count, "hex", "hexes")}.{LockedText(plan)}";
                        if (plan.Targets.Count == 0) plan.Problem = LockedProblem(plan) ?? "Nothing to raze here.";
                    }
                    break;
                case Verb.Shoo:
                {
                    var ids = new List<string>();
                    foreach (var cell in cells)
                    {
                        // Goats and cows are looked up at the bootstrap server time. Without a
                        // view, every hex counts as having no animals.
                        var animals = View == null ? new List<string>() : View.GoatsInCell(cell.index, bootstrap.ServerNow).Concat(View.CowsInCell(cell.index, bootstrap.ServerNow)).ToList();
                        if (animals.Count == 0) plan.Blocked[cell.index] = "no-animals";
                        else { plan.Targets.Add(cell); ids.AddRange(animals); }
                    }
                    // Ids are made unique, so an animal found in two selected hexes is sent once.
                    if (ids.Count > 0) plan.Intents.Add(new JObject { ["type"] = "shoo", ["ids"] = new JArray(ids.Distinct()) });
                    // The shoo message drops its " shooed away." suffix and is lowercased to read
                    // after "Shoo".
                    plan.Text = ids.Count == 0 ? "Shoo: no goats or cows here." : $"Shoo {ShooMessage(ids.Distinct().ToList())?.Replace(" shooed away.", "").ToLowerInvariant()}.";
                    if (ids.Count == 0) plan.Problem = "No goats or cows here.";
                    break;
                }
                case Verb.FenceAround:
                    PlanFenceAround(plan, cells, world);
                    break;
                case Verb.Delete:
                    var lines = new HashSet<string>();
                    // Only selected hexes holding a post are targets. Their lines are gathered
                    // into a set so a line shared by two selected posts appears once.
                    foreach (var cell in cells)
                        if (IsPost(cell.index))
                        {
                            plan.Targets.Add(cell);
                            foreach (string line in LinesAt(cell.index)) lines.Add(line);
                        }
                    // Sorting gives a stable order. Each line string is split at '|' into its two
                    // ends: "a|b" becomes ("a", "b").
                    plan.FenceLines = lines.OrderBy(line => line, StringComparer.Ordinal)
                        .Select(line => { string[] ends = line.Split('|'); return (ends[0], ends[1]); }).ToList();
                    plan.Text = $"Delete: removes {Plural(plan.Targets.Count, "fence post", "fence posts")} and their " +
                        $"{Plural(lines.Count, "line", "lines")}. Plants stay.";
                    if (plan.Targets.Count == 0) plan.Problem = "No fence posts here. To remove plants, use “Raze”.";
                    break;
                case Verb.Move:
                    // Move needs exactly one selected hex whose hex holds a movable tree for the
                    // selected resident. Otherwise it shows the instruction to pick one.
                    plan.Text = selection.Count == 1 && SelectedCell != null
                        && SiteRules.MovableTree(WorldCells.Hex(world, SelectedCell.index), SelectedResidentId) != null
                        ? "Move: drag the tree in its hex. “Confirm” places it."
                        : "Move: click a tree you planted first.";
                    break;
                case Verb.FenceLine:
                    // A line already started from a post takes precedence over starting from a
                    // selected hex.
                    if (PathStartPost() != null) plan.Text = "Fence line from this post. Click a hex to build a line to it.";
                    else
                    {
                        if (selection.Count == 1 && SelectedCell is { } from)
                        {
                            // Removed canopy ids are passed as a set. When the world has no such
                            // array the set is null.
                            var removed = (world["removedCanopyIds"] as JArray)?.Select(id => (string)id).ToHashSet();
                            // A single selected hex becomes the start when a post may be placed
                            // there. Otherwise it is blocked with the placement reason.
                            string where = SiteRules.PostPlacementProblem(from, WorldCells.Hex(world, from.index), removed);
                            if (where != null) plan.Blocked[from.index] = where;
                            else plan.Targets.Add(from);
                            plan.Text = FenceAroundOpen
                                ? "Fencing from this hex. Click each corner to build a line to it. F fences around this hex instead."
                                : "Fencing from this hex. Click each corner to build a line to it.";
                        }
                        else plan.Text = "Select a hex to start fencing.";
                    }
                    break;
                case Verb.Brush:
                {
                    // The preview says how far one press reaches, which is the brush size.
                    int reach = HexSelection.BrushHexes[BrushSize];
                    // The wording shows what a press would do next: it turns "Add hexes" off when
                    // it is on, or on with the brush's reach when it is off.
                    plan.Text = BrushSelect ? "Click or press B to turn “Add hexes” off."
                        : $"Click or press B to turn “Add hexes” on. Then a click or drag on the land adds {reach} {(reach == 1 ? "hex" : "hexes")} at a time.";
                    break;
                }
            }
            return plan;
        }
    }
}
