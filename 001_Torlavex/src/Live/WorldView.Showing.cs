/*
 * Keeps plant visuals in step with world digests. Changed plants get a visual that is created,
 * swapped on a species change or re-applied, and removed plants are adopted or felled by the
 * dead-tree view, trampled, dusted or destroyed. A digest that is large enough, or that arrives
 * while another is being shown, is spread over frames. StartShowing queues non-cover plants ahead
 * of covers, and each ContinueShowing call applies held cells, then plants, then decor, then dirty
 * grounds, then refreshes every plant's cover, all within a millisecond budget. Growing plants are
 * tracked so later digests re-apply only those whose growth age moved, and ShowingPercent reports
 * progress across these phases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.World;
using Debug = UnityEngine.Debug;

namespace Torlavex.Live
{
    public sealed partial class WorldView : MonoBehaviour, IAnimalObstacleSource, IAnimalCoverSource, Torlavex.Play.IWorldView
    {
        /// <summary>
        /// Counts spread-out showings; it goes up only when StartShowing opens one while none was
        /// open, so a digest replacing an open showing does not add to it.
        /// </summary>
        public int Shows { get; private set; }
        /// <summary>
        /// Counts worlds that waited behind an open showing and were then applied from
        /// ContinueShowing.
        /// </summary>
        public int HeldApplies { get; private set; }

        /// <summary>How many full world digests have been computed from a JSON
        /// document.</summary>
        public static long FullDigests => Interlocked.Read(ref fullDigests);

        /// <summary>
        /// A plant counts as growing only when it is anchored, its rate is positive, time is
        /// positive, and its growth age is below the lesser of 260 and the anchor's age cap. For
        /// example, an age cap of 100 limits it to 100, and a cap of 500 limits it to 260.
        /// </summary>
        private static bool Growing(PlantIndex.Plant plant, long time)
        {
            return plant.Anchored && plant.Anchor.Rate > 0d && time > 0L
                && plant.GrowthAgeAt(time) < Mathf.Min(260f, (float)plant.Anchor.AgeCap);
        }

        /// <summary>
        /// Keeps the growing set exact: a plant that still grows is added or replaced, and one that
        /// stopped is dropped so ApplyGrowth no longer visits it.
        /// </summary>
        private void TrackGrowth(string id, PlantIndex.Plant source, long time)
        {
            if (Growing(source, time)) growing[id] = source;
            else growing.Remove(id);
        }

        // Re-applies a growing plant only where its growth age changed: the
        // compare against the last applied record costs nothing.
        private void ApplyGrowth(long time)
        {
            // With no positive time Growing rejects every plant, so there is nothing to advance.
            if (time <= 0L) return;
            // Ids to drop are gathered here and removed after the loop, because removing from
            // growing while enumerating it would throw.
            grown.Clear();
            foreach (var (id, source) in growing)
            {
                // A plant with no visual or no recorded record cannot be re-applied, so it leaves
                // the growing set.
                if (!plants.TryGetValue(id, out var visual) || !lastRecords.TryGetValue(id, out var last)) { grown.Add(id); continue; }
                var age = source.GrowthAgeAt(time);
                // Only an age that differs from the last applied one costs an Apply, and ages in
                // the same stage skip the obstacle work.
                if (age != last.record.GrowthAge)
                {
                    var record = last.record;
                    // A tree grown past a stage boundary changes what the herds
                    // route around; a fence near it needs its clearance redone.
                    if (record.Tree && last.cell != null &&
                        Mathf.FloorToInt(age / StageSeconds) != Mathf.FloorToInt(record.GrowthAge / StageSeconds))
                    {
                        animalObstacles++; animalCover++;
                        if (Torlavex.World.FenceClearance.WiresNear(new UnityEngine.Vector2(last.cell.x, last.cell.z), 6f, null, true))
                            fenceDirty.Add(last.cell.index);
                    }
                    // The new age is written back to lastRecords so the next pass compares against
                    // it.
                    record.GrowthAge = age;
                    lastRecords[id] = (record, last.cell);
                    visual.Apply(Eased(Drafted(record)), last.cell, groundY);
                    TrackCrown(id, visual);
                }
                // A plant that stopped growing still gets its final age applied above before it
                // leaves the set.
                if (!Growing(source, time)) grown.Add(id);
            }
            foreach (var id in grown) growing.Remove(id);
        }

        /// <summary>
        /// Applies a digest incrementally: changed plants first, then removed ones, then felling of
        /// removed mapped trees, and growth at the digest's time last, so growth sees the visuals
        /// this digest created.
        /// </summary>
        private void ApplyPlantChanges(Digest digest)
        {
            using (PerfMarkers.ApplyPlants.Auto())
            {
                foreach (var id in digest.ChangedPlants)
                {
                    // An id listed as changed but absent from the digest's plants is skipped.
                    if (!digest.Plants.TryGetValue(id, out var entry)) continue;
                    var (record, cell, source) = entry;
                    var swapped = false;
                    // A new visual is built when none exists or the species changed, and the old
                    // one is dropped first.
                    if (!plants.TryGetValue(id, out var visual) || visual.Species != record.Species)
                    {
                        if (visual != null) DropVisual(id, visual);
                        var prefab = models.SpeciesPrefab(record.Species);
                        // An undrawable species gets no visual, record or growth tracking at all.
                        if (!PlantVisual.CanDraw(record.Species, prefab, vegetation)) { NoModel(record.Species); continue; }
                        if (LeftOut(id)) continue;
                        // A plant grown back where a felled tree was resolves it.
                        deadTrees?.Unfell(id);
                        // The visual's terrain is the plant's cell index, and it starts with no
                        // crown slot, crown or wind.
                        visual = new PlantVisual(id, record.Species, prefab, models, transform, vegetation, hex: cell.index)
                        {
                            Clock = serverNow,
                            ShadeLifetimeMs = ShadeLifetime(record.Species),
                            Woken = plantSchedule.Wake,
                            Selected = selectedPlants.Contains(id),
                        };
                        plants[id] = visual;
                        // The swap is flagged so PlantCreated fires only after the new visual has
                        // been applied and tracked.
                        plantSchedule.MarkChanged(); swapped = true;
                    }
                    // The record is stored before Apply so later growth passes and removal can
                    // find the plant's cell.
                    RecordPlant(id, record, cell);
                    visual.Apply(Eased(Drafted(record)), cell, groundY);
                    TrackCrown(id, visual);
                    TrackGrowth(id, source, digest.Time);
                    if (swapped) PlantCreated?.Invoke(id, visual, source);
                }
                // Growth, left-out and crown tracking are cleared even for ids that have no
                // visual.
                foreach (var id in digest.RemovedPlants)
                {
                    growing.Remove(id);
                    leftOut.Remove(id);
                    crowns.Remove(id);
                    if (!plants.TryGetValue(id, out var visual)) continue;
                    // The cell index comes from the last applied record and is null when none was
                    // kept.
                    var cell = lastRecords.TryGetValue(id, out var last) ? last.cell?.index : null;
                    var felled = FellRecord(id, cell, visual);
                    ForgetPlant(id);
                    easing.Remove(id);
                    wind?.Release(visual);
                    // Whoever takes the visual goes first: the dead-tree view may adopt it,
                    // otherwise fell it with a felled record. Otherwise a stage-three plant whose
                    // cell has a trampler is queued for trampling, and any other plant goes to
                    // EndPlant.
                    if (deadTrees == null || !deadTrees.Adopt(id, cell, visual, World))
                    {
                        if (felled == null || !deadTrees.Fell(id, cell, visual, felled))
                        {
                            if (cell != null && visual.ShowsStageThree
                                && herd?.Trampler(cell, serverNow()) is { } trampler)
                                trampling.Add(new Trampled(visual, trampler.Item2, trampler.Item1));
                            else EndPlant(id, cell, visual, felled);
                        }
                    }
                    // The visual leaves the plant table in every branch, since the dead-tree view,
                    // the trampling list or EndPlant now owns it.
                    plants.Remove(id);
                    drawnPredicted.Remove(id);
                    plantSchedule.MarkChanged();
                }
                FellMappedRemoved(digest);
                ApplyGrowth(digest.Time);
            }
        }

        /// <summary>
        /// Ends a removed plant. On a felled record or a cell razed now, the dead-tree view may
        /// take the visual; otherwise it is destroyed.
        /// </summary>
        private void EndPlant(string id, string cell, PlantVisual visual, JObject felled)
        {
            using (PerfMarkers.RazeEnd.Auto())
            {
                var razedHere = felled != null || RazedNow(cell);
                // A plant with no felled record on razed ground is snapped before it is dusted.
                if (felled == null && razedHere) deadTrees?.Snap(id, visual);
                if (razedHere && deadTrees != null)
                {
                    // True from the dead-tree view means it took the visual, so returning here
                    // skips the Destroy.
                    if (felled != null ? deadTrees.DustStanding(id, visual, felled) : deadTrees.Dust(id, visual)) return;
                }
                visual.Destroy();
            }
        }

        // Mapped trees removed from a razed cell are felled by the dead-tree
        // view instead of just vanishing.
        private void FellMappedRemoved(Digest digest)
        {
            // Needs removed mapped trees, a dead-tree view and a razed test; without any of these,
            // removed mapped trees are not felled.
            if (digest.RemovedMapped == null || deadTrees == null || Razed == null) return;
            foreach (var plant in digest.RemovedMapped)
            {
                // Only a species and growth the dead-tree view fells, standing on a cell razed
                // now, goes on.
                if (!DeadTreeView.Fells(plant.Species, plant.Growth) || !Razed(plant.Cell.index)) continue;
                var standing = new JObject
                {
                    ["id"] = plant.Id,
                    ["species"] = plant.Species,
                    ["growth"] = plant.Growth,
                    ["position"] = new JObject { ["x"] = plant.X, ["z"] = plant.Z },
                };
                if (plant.Rotation is float angle) standing["rotation"] = angle;
                if (plant.ProportionalScale is float scale) standing["proportionalScale"] = scale;
                // The height factor is written only when it differs from 1.
                if (plant.HeightFactor is float height && height != 1f) standing["heightFactor"] = height;
                deadTrees.FellMapped(plant.Id, plant.Cell.index, standing, plant.CanopyId);
                // Each canopy id from the second on gets its own deep-cloned record with the id
                // "plantId/canopyId". For example, id "p7" with canopy ids ["a", "b"] adds one
                // more fell, "p7/b".
                if (plant.CanopyIds != null)
                    for (int i = 1; i < plant.CanopyIds.Length; i++)
                    {
                        var second = (JObject)standing.DeepClone();
                        var id = plant.Id + "/" + plant.CanopyIds[i];
                        second["id"] = id;
                        deadTrees.FellMapped(id, plant.Cell.index, second, plant.CanopyIds[i]);
                    }
            }
        }

        // True while the digest opened a spread-out showing instead of being
        // applied at once: plants and site grounds (both heavy) arrive over
        // ContinueShowing frames, so a bulk document does not freeze for seconds.
        private bool ApplyPlants(Digest digest)
        {
            using (PerfMarkers.ApplyPlants.Auto())
            {
                // A digest is spread when a showing is already open, so it replaces that one, or
                // when the first world is flagged, the budget is positive, and its plants plus
                // decor items reach SpreadMinPlants.
                if (showing != null || (spreadFirstWorld && ShowBudgetMs > 0f && digest.Plants.Count + digest.DecorItems >= SpreadMinPlants))
                {
                    StartShowing(digest);
                    return true;
                }
                // On the immediate path the first-world flag ends, the apply stamp moves on and
                // the growing set empties before the whole digest is applied.
                spreadFirstWorld = false;
                applyStamp++;
                growing.Clear();
                foreach (var (id, (record, cell, source)) in digest.Plants)
                    ApplyPlant(id, (record, cell, source), digest.Time);
                EndPlants(digest);
                return false;
            }
        }

        /// <summary>True while the decor's plumbing still waits to be built.</summary>
        public bool DecorAsleep => decor?.Asleep ?? false;

        /// <summary>Builds a slice of the decor's plumbing, close to the
        /// frame budget; the rest waits for the next slice.</summary>
        public void WakeDecor(float budgetMs)
        {
            // A local copy keeps the null test and the calls on one reference.
            var decor = this.decor;
            if (decor == null || !decor.Asleep) return;
            // Whatever share WakeShare reports is counted as work done for the loading status.
            using (PerfMarkers.Load("Decor.Wake").Auto()) LoadingStatus.Worked(decor.WakeShare(budgetMs));
        }

        /// <summary>True while a shown world is still being put in place over
        /// frames, or a newer one waits to be shown.</summary>
        public bool ShowingWorld => showing != null || (!holdWorldsForTest && newerWhileShowing != null) || restOfWorld != null || coverRefresh != null;

        /// <summary>
        /// True only when a digest was already built for this exact JObject instance in the weak
        /// table.
        /// </summary>
        public bool Prepared(JObject world)
        {
            return world != null && Torlavex.WeakTables.TryGetBuilt(digests, world, out _);
        }

        /// <summary>
        /// Progress runs 0 to 80 over plants and decor, 80 to 95 over grounds, 95 to 99 over the
        /// cover refresh, and reaches 100 only when nothing is left.
        /// </summary>
        public int ShowingPercent
        {
            get
            {
                // Integer math: 40 of 100 covers refreshed gives 95 + 160 / 100 = 96, and the
                // result never passes 99.
                if (coverRefresh != null)
                {
                    // The commit ran; the covers are being refreshed.
                    return Math.Min(99, 95 + (coverRefresh.Count == 0 ? 4 : 4 * coverRefreshNext / coverRefresh.Count));
                }
                if (showing == null)
                {
                    // Nothing is open, but a held world, held cells or a cover refresh still
                    // waits, so progress stays at 99.
                    if (!ShowingWorld) return 100;
                    return 99;
                }
                var work = (long)showOrder.Count + showing.DecorItems;
                if (work == 0) return 99;
                // Plants and decorations first, then the grounds.
                if (showNext < showOrder.Count || (decor is { Applying: true }) || groundTotal <= 0)
                    return (int)Math.Min(80, 80L * (showNext + Math.Min(showing.DecorItems, decor?.RecordsWalked ?? 0)) / work);
                // With 20 grounds counted and 5 still dirty, this gives 80 + 15 * 15 / 20 = 91.
                return Math.Min(95, 80 + 15 * (groundTotal - Math.Min(groundTotal, groundDirty.Count)) / groundTotal);
            }
        }

        /// <summary>
        /// Gathers the hexes changed across held worlds, starting from the shown world. Once any
        /// step cannot be diffed, the set stays null until ForgetHeld.
        /// </summary>
        private void NoteHeld(JObject world)
        {
            if (heldFrom == null)
            {
                heldFrom = heldLast = World;
                heldChanges = new HashSet<string>(StringComparer.Ordinal);
            }
            if (heldChanges != null && Torlavex.Net.WorldChange.TryGetSince(heldLast, world, out var more, out _))
                heldChanges.UnionWith(more);
            else heldChanges = null;
            heldLast = world;
        }

        private bool HeldChanges(JObject from, JObject to, out HashSet<string> hexes)
        {
            // The set is handed out only when both ends match the chain's first and last worlds by
            // reference.
            hexes = heldChanges != null && heldFrom == from && heldLast == to ? heldChanges : null;
            return hexes != null;
        }

        private void ForgetHeld() { heldChanges = null; heldFrom = heldLast = null; }

        private void StartShowing(Digest digest)
        {
            // The shown world is held before the new digest takes over.
            HoldShown();
            if (showing == null) Shows++;
            // Timing restarts only for a fresh showing; a replacing digest adds to the open
            // showing's frames and milliseconds.
            if (showing == null)
            {
                showWorkMs = 0; showLongestMs = 0; showFrames = 0;
                showStarted = Time.realtimeSinceStartup;
            }
            showing = digest;
            // Covers go last.
            showOrder.Clear();
            showCovers = 0;
            // Two passes put non-cover plants first, and showCovers marks where covers begin. For
            // example, 10 plants of which 3 are covers give showCovers 7, with covers at positions
            // 7 to 9.
            foreach (var (id, plant) in digest.Plants)
                if (!IsCover(plant.Record.Species)) showOrder.Add(id);
            showCovers = showOrder.Count;
            foreach (var (id, plant) in digest.Plants)
                if (IsCover(plant.Record.Species)) showOrder.Add(id);
            // The cover layouts are prepared on a worker thread, from the next
            // frame on.
            coverDigest = Torlavex.Ground.GroundCoverLayout.KeepLayouts && coverLayouts == null ? digest : null;
            // The frame is noted so the worker task starts on a later frame, not in this one.
            coverFrame = Time.frameCount;
            showNext = 0;
            groundTotal = -1; // counted at the first pass, against the true list
            applyStamp++;
            growing.Clear();
            decor?.BeginApply(World);
            // The first share runs inside StartShowing, and decor plumbing is not continued during
            // it.
            firstShare = true;
            ContinueShowing(ShowBudgetMs);
            firstShare = false;
        }

        /// <summary>Puts the next slice of the shown world in place, close to a
        /// frame budget, holding site grounds until the plants they stand on are
        /// in. False once the world is shown in full.</summary>
        public bool ContinueShowing(float budgetMs)
        {
            // A running cover refresh takes every call until it ends.
            if (coverRefresh != null) return ContinueCoverRefresh(budgetMs);
            if (showing == null && !holdWorldsForTest)
            {
                // A newer world arrived while this one was being shown: show it now.
                var catchUp = newerWhileShowing;
                if (catchUp != null)
                {
                    newerWhileShowing = null;
                    // The flag lets a held world that is large enough open its own spread-out
                    // showing.
                    spreadFirstWorld = true;
                    HeldApplies++;
                    ApplySnapshot(catchUp);
                    LoadingStatus.Worked(1);
                    // A world too small to spread finished already; one still
                    // showing keeps spreading.
                    spreadFirstWorld = showing != null;
                    // When the held world finished at once and no cells wait, the shown world is
                    // let go here.
                    if (showing == null && restOfWorld == null) LetGoShown();
                    return showing != null || restOfWorld != null;
                }
            }
            if (showing == null && restOfWorld == null)
            {
                if (!holdWorldsForTest) LetGoShown();
                return false;
            }
            // One stopwatch spans every phase, so the budget covers the whole call.
            var stopwatch = Stopwatch.StartNew();
            var held = restOfWorld;
            // Held cells are continued first; once they are in, ApplyRest runs and the call ends,
            // leaving plants to the next call.
            if (held != null)
            {
                if (!Cells.ContinueApplyCells(stopwatch, budgetMs))
                {
                    showFrames++;
                    showWorkMs += stopwatch.Elapsed.TotalMilliseconds;
                    return true;
                }
                restOfWorld = null;
                ApplyRest(held);
                LoadingStatus.Worked(1);
                showFrames++;
                showWorkMs += stopwatch.Elapsed.TotalMilliseconds;
                showLongestMs = Math.Max(showLongestMs, stopwatch.Elapsed.TotalMilliseconds);
                return true;
            }
            if (showing == null) return false;
            using var plantsMeter = PerfMarkers.ApplyPlants.Auto();
            var shown = showing;
            // Cover layouts start only on a frame after the one StartShowing ran in.
            if (coverDigest != null && Time.frameCount > coverFrame)
            {
                coverLayouts = PrepareCovers(coverDigest);
                coverDigest = null;
            }
            var plantStart = showNext;
            // The budget is checked before each plant, so one slow plant can overrun it.
            while (showNext < showOrder.Count && stopwatch.Elapsed.TotalMilliseconds < budgetMs)
            {
                // Covers wait for their layouts.
                if (showNext >= showCovers && (coverDigest != null || coverLayouts is { IsCompleted: false })) break;
                var id = showOrder[showNext++];
                if (shown.Plants.TryGetValue(id, out var entry)) ApplyPlant(id, entry, shown.Time);
            }
            LoadingStatus.Worked(showNext - plantStart);
            showFrames++;
            showLongestMs = Math.Max(showLongestMs, stopwatch.Elapsed.TotalMilliseconds);
            if (showNext < showOrder.Count) { showWorkMs += stopwatch.Elapsed.TotalMilliseconds; return true; }
            // Decor is continued only after every queued plant is in.
            if (decor is { Applying: true })
            {
                if (firstShare)
                {
                    showWorkMs += stopwatch.Elapsed.TotalMilliseconds;
                    return true;
                }
                var before = decor.RecordsWalked;
                bool plumbed;
                using (PerfMarkers.Load("Decor").Auto()) plumbed = decor.ContinueApply(stopwatch, budgetMs);
                LoadingStatus.Worked(decor.RecordsWalked - before);
                showLongestMs = Math.Max(showLongestMs, stopwatch.Elapsed.TotalMilliseconds);
                if (!plumbed)
                {
                    showWorkMs += stopwatch.Elapsed.TotalMilliseconds;
                    return true;
                }
                // Hexes the decor paved join the dirty grounds.
                decor.TakePavedHexes(groundDirty);
            }
            // The ground total is counted once, after decor has added its hexes, so progress
            // measures against the true list.
            if (groundTotal < 0) groundTotal = groundDirty.Count;
            var slot = groundDirty.Count;
            while (groundDirty.Count > 0 && stopwatch.Elapsed.TotalMilliseconds < budgetMs)
                FlushGround(budgetMs - stopwatch.Elapsed.TotalMilliseconds);
            LoadingStatus.Worked(slot - groundDirty.Count);
            if (groundDirty.Count > 0) { showWorkMs += stopwatch.Elapsed.TotalMilliseconds; return true; }
            // Plants, decor and grounds are all in, so the showing closes.
            showing = null; spreadFirstWorld = false;
            if (coverLayouts is { IsFaulted: true } faults)
                Debug.LogWarning($"Ground covers: laying them out on worker threads failed " +
                    $"({faults.Exception?.GetBaseException().Message}); they were laid out here.");
            coverLayouts = null;
            // EndPlants runs first, and the final FlushGround, with no budget, catches grounds
            // that EndPlants marked dirty.
            EndPlants(shown);
            FlushGround();
            showWorkMs += stopwatch.Elapsed.TotalMilliseconds;
            // Then the covers are refreshed over frames.
            coverRefresh = new List<string>(plants.Keys);
            coverRefreshNext = 0;
            return true;
        }

        /// <summary>
        /// Refreshes covers from the snapshot, skipping ids whose visual or record has gone since
        /// it was taken.
        /// </summary>
        private bool ContinueCoverRefresh(float budgetMs)
        {
            var stopwatch = Stopwatch.StartNew();
            var before = coverRefreshNext;
            using (PerfMarkers.CoverRefresh.Auto())
                while (coverRefreshNext < coverRefresh.Count && stopwatch.Elapsed.TotalMilliseconds < budgetMs)
                {
                    var id = coverRefresh[coverRefreshNext++];
                    if (plants.TryGetValue(id, out var visual) && lastRecords.TryGetValue(id, out var last))
                        visual.RefreshCover(last.cell, groundY);
                }
            LoadingStatus.Worked(coverRefreshNext - before);
            showFrames++;
            showWorkMs += stopwatch.Elapsed.TotalMilliseconds;
            showLongestMs = Math.Max(showLongestMs, stopwatch.Elapsed.TotalMilliseconds);
            if (coverRefreshNext < coverRefresh.Count) return true;
            coverRefresh = null;
            // The shown world is let go only when no newer world waits.
            if (!holdWorldsForTest && newerWhileShowing == null) LetGoShown();
            Debug.Log($"World shown over frames: {plants.Count} plants and " +
                $"{decor?.Count ?? 0} decorations in {showFrames} frames, " +
                $"{showWorkMs:0} ms of work, {Time.realtimeSinceStartup - showStarted:0.0} s " +
                $"(budget {budgetMs:0} ms a frame; longest share {showLongestMs:0} ms).");
            // True when a newer world waits, so the next call reaches the catch-up path.
            return !holdWorldsForTest && newerWhileShowing != null; // another one has waited since
        }

        // Whether a species's model draws as ground cover.
        private bool IsCover(string species)
            => species != null
                && Torlavex.Ground.GroundCoverLayout.IsGroundCover(models.Look(species));

        // Lays out the shown world's ground covers on a worker thread. Where
        // the digest carries no cover slots, they are worked out from the shown
        // world's cells on the worker too.
        private Task PrepareCovers(Digest digest)
        {
            Torlavex.Net.WorldCells.View shownCells;
            // With no cover slots in the digest and a cell view of the shown world, slot work
            // moves to the worker too; only the pending list is built here.
            if (digest.CoverSlots == null)
            {
                shownCells = Torlavex.Net.WorldCells.Of(World);
                if (shownCells != null)
                {
                    var pending = new List<(string Id, string Species, SiteData.Cell Cell, Vector2 At)>();
                    foreach (var (id, entry) in digest.Plants)
                    {
                        var (record, cell, _) = entry;
                        if (cell != null && IsCover(record.Species))
                            pending.Add((id, record.Species, cell, new Vector2(cell.x + record.X, cell.z + record.Z)));
                    }
                    // Time, rocks, seed and ground height are copied into locals before the task
                    // starts, so the worker reads these copies.
                    var time = digest.Time;
                    var rocks = Torlavex.Ground.RockField.Active;
                    var siteSeed = Torlavex.Ground.RockField.SiteSeed;
                    var groundAt = groundY;
                    return Torlavex.Workers.Run(() =>
                    {
                        var runsByCell = new Dictionary<string, List<Torlavex.Ground.GroundCoverMask.Slot>>();
                        var covers = new List<Torlavex.Ground.GroundCoverLayout.Cover>(pending.Count);
                        foreach (var (id, species, cell, at) in pending)
                        {
                            // Slots are worked out once for each cell and reused for every cover
                            // in it.
                            if (!runsByCell.TryGetValue(cell.index, out var slots))
                                runsByCell[cell.index] = slots = Torlavex.Ground.GroundCoverMask.SlotsFor(site, cell, shownCells[cell.index], time);
                            var slotIndex = slots.FindIndex(slot => slot.Id == id);
                            // A cover with no slot naming it draws clean.
                            if (slotIndex >= 0)
                                covers.Add(new Torlavex.Ground.GroundCoverLayout.Cover(models.Look(species), cell, at, slots, slotIndex));
                        }
                        Torlavex.Ground.GroundCoverLayout.Prepare(covers, rocks, siteSeed, groundAt);
                    });
                }
            }
            // Otherwise the slots come from the digest or from CoverSlotsOf on this thread, and
            // only the layout runs on the worker.
            var covers2 = new List<Torlavex.Ground.GroundCoverLayout.Cover>();
            foreach (var (id, entry) in digest.Plants)
            {
                var (record, cell, _) = entry;
                if (cell != null && IsCover(record.Species))
                {
                    // The digest's slots, or the cell's own; a cover with no slot
                    // naming it draws clean.
                    IReadOnlyList<Torlavex.Ground.GroundCoverMask.Slot> slots;
                    int slotIndex;
                    if (digest.CoverSlots != null)
                    {
                        // A cover the digest's slots do not name is left out.
                        if (!digest.CoverSlots.TryGetValue(id, out var pair)) continue;
                        (slots, slotIndex) = pair;
                    }
                    else
                    {
                        (slots, slotIndex, _) = CoverSlotsOf(cell, id);
                    }
                    if (slotIndex < 0) continue;
                    covers2.Add(new Torlavex.Ground.GroundCoverLayout.Cover(models.Look(record.Species),
                        cell, new Vector2(cell.x + record.X, cell.z + record.Z), slots, slotIndex));
                }
            }
            // These are captured into locals for the worker, as in the branch above.
            var rocks2 = Torlavex.Ground.RockField.Active;
            var seed = Torlavex.Ground.RockField.SiteSeed;
            var ground = groundY;
            return Torlavex.Workers.Run(() =>
                Torlavex.Ground.GroundCoverLayout.Prepare(covers2, rocks2, seed, ground));
        }
    }
}
