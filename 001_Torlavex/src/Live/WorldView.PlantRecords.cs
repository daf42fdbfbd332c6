/*
 * Keeps a drawn PlantVisual for each plant id in step with digest records and routes vanished
 * plants to their exit. A full pass goes through ApplyPlant and EndPlants; a patch update goes
 * through ApplyHexChanges and RemovePlant. RecordPlant and ForgetPlant keep lastRecords and the
 * per-hex index hexPlants in step. They mark hexes in groundDirty and bump the animal counters.
 * FlushGround later reads lastRecords and hexPlants to rebuild ground keep-outs, trunks and flares
 * per dirty hex within a time budget, then hands tree stems to the fences. The version properties
 * and CollectAnimalCover expose the same records to animal movement code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace Torlavex.Live
{
    public sealed partial class WorldView : MonoBehaviour, IAnimalObstacleSource, IAnimalCoverSource, IWorldView
    {
        /// <summary>
        /// Applies one digest entry during a full pass: builds or reuses the visual, records the
        /// placement, places the visual and fires PlantCreated for new or answered plants.
        /// </summary>
        private void ApplyPlant(string id, (PlantVisual.Record Record, SiteData.Cell Cell, PlantIndex.Plant Plant) entry, long time)
        {
            var (record, cell, plant) = entry;
            var changed = false;
            // Read once and reused below for the easing check, the answeredNow report and the
            // PlantCreated event.
            var answered = PredictionAnswered(id);
            // A species change cannot be applied to an existing visual, so the old one is
            // destroyed and a new one is built as if the id were new.
            if (!plants.TryGetValue(id, out var visual) || visual.Species != record.Species)
            {
                if (visual != null) DropVisual(id, visual);
                var prefab = models.SpeciesPrefab(record.Species);
                // Returns before the Seen stamp and RecordPlant, so an undrawable species leaves
                // no live visual for this id in this pass.
                if (!PlantVisual.CanDraw(record.Species, prefab, vegetation)) { NoModel(record.Species); return; }
                if (LeftOut(id)) return;
                // Only feeds the slow-creation log line below.
                var wasBaked = VegetationSpecies.Taken(VegetationSpecies.PlantKey(record.Species));
                var createStarted = Stopwatch.GetTimestamp();
                // Felled remains kept for this id are undone before a live visual is built for it
                // again.
                deadTrees?.Unfell(id);
                using (PerfMarkers.PlantCreate.Auto())
                    plants[id] = visual = new PlantVisual(id, record.Species, prefab, models, transform, vegetation, hex: cell.index)
                        { Clock = serverNow, ShadeLifetimeMs = ShadeLifetime(record.Species), Woken = plantSchedule.Wake, Selected = selectedPlants.Contains(id) };
                // Stopwatch ticks to milliseconds: 3,000,000 ticks at a frequency of 10,000,000
                // give 300 ms.
                var createMs = (Stopwatch.GetTimestamp() - createStarted) * 1000.0 / Stopwatch.Frequency;
                // The post-increment lets the old counter values 0 to 9 through, so at most ten
                // slow-work lines are logged in all. The counter is shared with CoverSlotsOf.
                if (createMs > 30 && slowPlantLogs++ < 10)
                {
                    var what = prefab != null ? "model " + prefab.name : "no model";
                    Debug.Log($"Slow plant: {record.Species} took {createMs:0} ms to create ({what}, " +
                              $"bake {(wasBaked ? "taken before" : "taken now")}).");
                }
                plantSchedule.MarkChanged();
                changed = true;
            }
            // EndPlants treats every visual whose Seen differs from the current applyStamp as
            // gone, so skipping this stamp would remove the plant.
            visual.Seen = applyStamp;
            // An answered tap left the pillar planted in our belief at the chosen spot or an
            // adjusted one; either way the plant should reach where it now stands by easing there
            // rather than being dropped and recreated, which would read as removed plus replaced.
            if (answered && lastRecords.TryGetValue(id, out var was) && was.record.Species == record.Species &&
                (Mathf.Abs(was.record.X - record.X) > 0.01f || Mathf.Abs(was.record.Z - record.Z) > 0.01f))
                easing[id] = (was.record.X, was.record.Z, Time.realtimeSinceStartup);
            // Must come after the easing check, which reads the previous position from lastRecords
            // before this call overwrites it.
            RecordPlant(id, record, cell);
            using (PerfMarkers.PlantPlace.Auto()) visual.Apply(Eased(Drafted(record)), cell, groundY);
            TrackCrown(id, visual);
            TrackGrowth(id, plant, time);
            NotePredicted(id);
            // An answered plant is reported once for the procedure that answered.
            if (answered) answeredNow.Add(id);
            // Plain updates of an existing visual raise no event; only new visuals and answered
            // predictions do.
            if (changed || answered) PlantCreated?.Invoke(id, visual, plant);
        }

        /// <summary>
        /// Ends a full pass by retiring every visual the pass did not stamp, then advancing growth
        /// to the digest time.
        /// </summary>
        private void EndPlants(Digest digest)
        {
            FellMappedRemoved(digest);
            removed.Clear();
            // Ids are gathered into a list first because the loop below removes them from plants,
            // which cannot change while it is being enumerated.
            foreach (var pair in plants)
                if (pair.Value.Seen != applyStamp) removed.Add(pair.Key);
            // Cell indexes are captured before the loop because ForgetPlant deletes the
            // lastRecords entry they come from.
            trampledCells.Clear();
            foreach (var id in removed)
                if (lastRecords.TryGetValue(id, out var was) && was.cell != null)
                    trampledCells[id] = was.cell.index;
            foreach (var id in removed)
            {
                growing.Remove(id); crowns.Remove(id);
                // FellRecord runs while the record still exists; ForgetPlant on the next line
                // removes it.
                var world = FellRecord(id, trampledCells.TryGetValue(id, out var cell) ? cell : null, plants[id]);
                ForgetPlant(id);
                easing.Remove(id);
                wind?.Release(plants[id]);
                // Exit order: answered predictions keep shrinking in retiring; otherwise deadTrees
                // may adopt the view or fell it; a stage-three plant with a trampling creature on
                // its cell is trampled; anything else goes through EndPlant.
                if (PredictionAnswered(id))
                    retiring.Add((plants[id], Time.realtimeSinceStartup));
                else if (deadTrees != null && deadTrees.Adopt(id, cell, plants[id], World))
                    { } // a borrowed view becomes one of our log piles
                else if (world != null && deadTrees.Fell(id, cell, plants[id], world))
                    { } // the next scene wants it fallen, not levelled
                else if (plants[id].ShowsStageThree && trampledCells.TryGetValue(id, out var nose) &&
                         herd?.Trampler(nose, serverNow()) is var creature && creature.HasValue)
                    // The creature that walked over it is still there: it tramples the plant first.
                    trampling.Add(new Trampled(plants[id], creature.Value.beast, creature.Value.direction));
                else
                    EndPlant(id, cell, plants[id], world);
                // Removed from plants only now because every branch above still reads plants[id].
                plants.Remove(id);
                drawnPredicted.Remove(id);
                plantSchedule.MarkChanged();
            }
            ApplyGrowth(digest.Time);
        }

        /// <summary>
        /// Patch update limited to the hexes in area. It removes drawn plants the digest no longer
        /// answers and applies the ones it does, without the full pass's Seen stamps.
        /// </summary>
        private void ApplyHexChanges(Digest digest, HashSet<string> area)
        {
            using var perf = PerfMarkers.ApplyPlants.Auto();
            // Both lists are reused between calls: areaDrawn holds ids currently drawn in the
            // patch, areaFresh holds ids to apply.
            areaDrawn.Clear();
            areaFresh.Clear();
            foreach (var hex in area)
                if (hexPlants.TryGetValue(hex, out var drawnHere)) areaDrawn.AddRange(drawnHere);
            // One pass over the patch's own index entries instead of every plant: only the entry
            // the digest holds for an id answers it.
            foreach (var hex in area)
                foreach (var index in digest.Index.InHex(hex))
                    if (Planted(index) && digest.Plants.TryGetValue(index.Id, out var current) && ReferenceEquals(current.Plant, index))
                        areaFresh.Add(index.Id);
            // Drawn ids the digest still holds are re-applied too; a predicted plant the digest no
            // longer holds is removed.
            foreach (var id in areaDrawn)
                if (!areaFresh.Contains(id) && digest.Plants.ContainsKey(id)) areaFresh.Add(id);
            // Predicted drawings outside provisional are settled here whatever their hex: kept
            // when the digest holds them, removed when it does not.
            foreach (var id in drawnPredicted)
                if (!provisional.Contains(id))
                    if (digest.Plants.ContainsKey(id)) areaFresh.Add(id); else areaDrawn.Add(id);
            foreach (var id in areaDrawn)
            {
                // Fresh ids stay, and ids with no visual have nothing to remove.
                if (areaFresh.Contains(id) || !plants.TryGetValue(id, out var visual)) continue;
                RemovePlant(id, visual);
            }
            // Same steps as ApplyPlant, minus the Seen stamp, the Selected flag and the timing
            // log.
            foreach (var id in areaFresh)
            {
                var (record, cell, plant) = digest.Plants[id];
                var changed = false;
                var answered = PredictionAnswered(id);
                if (!plants.TryGetValue(id, out var visual) || visual.Species != record.Species)
                {
                    if (visual != null) DropVisual(id, visual);
                    var prefab = models.SpeciesPrefab(record.Species);
                    if (!PlantVisual.CanDraw(record.Species, prefab, vegetation)) { NoModel(record.Species); continue; }
                    if (LeftOut(id)) continue;
                    deadTrees?.Unfell(id);
                    plants[id] = visual = new PlantVisual(id, record.Species, prefab, models, transform, vegetation, hex: cell.index)
                        { Clock = serverNow, ShadeLifetimeMs = ShadeLifetime(record.Species), Woken = plantSchedule.Wake };
                    plantSchedule.MarkChanged();
                    changed = true;
                }
                else if (lastRecords.TryGetValue(id, out var was) && ReferenceEquals(was.cell, cell) &&
                         was.record.Same(in record) && was.record.Species == record.Species &&
                         // A pillar drawn for an answered tap stands short until its resize answer
                         // arrives, which this same record answers; it may not be waved away here.
                         !provisional.Contains(id) && !drawnPredicted.Contains(id))
                {
                    TrackGrowth(id, plant, digest.Time);
                    continue; // genuinely the same; just resync growth tracking
                }
                // An answered plant that moved slides over to where it now stands rather than jumping.
                if (answered && lastRecords.TryGetValue(id, out var rebased) && rebased.record.Species == record.Species &&
                    (Mathf.Abs(rebased.record.X - record.X) > 0.01f || Mathf.Abs(rebased.record.Z - record.Z) > 0.01f))
                    easing[id] = (rebased.record.X, rebased.record.Z, Time.realtimeSinceStartup);
                RecordPlant(id, record, cell);
                visual.Apply(Eased(Drafted(record)), cell, groundY);
                TrackCrown(id, visual);
                TrackGrowth(id, plant, digest.Time);
                NotePredicted(id);
                if (answered) answeredNow.Add(id);
                if (changed || answered) PlantCreated?.Invoke(id, visual, plant);
            }
            ApplyGrowth(digest.Time);
        }

        /// <summary>
        /// Removes one drawn plant outside a full pass, with the same exit choices as EndPlants.
        /// The cell is read from lastRecords before ForgetPlant clears it.
        /// </summary>
        private void RemovePlant(string id, PlantVisual visual)
        {
            growing.Remove(id); crowns.Remove(id);
            var cell = lastRecords.TryGetValue(id, out var was) ? was.cell?.index : null;
            var world = FellRecord(id, cell, visual);
            ForgetPlant(id);
            easing.Remove(id);
            wind?.Release(visual);
            if (PredictionAnswered(id)) retiring.Add((visual, Time.realtimeSinceStartup)); // still shrinking
            else if (deadTrees != null && deadTrees.Adopt(id, cell, visual, World)) { } // borrowed view becomes our log pile
            else if (world != null && deadTrees.Fell(id, cell, visual, world)) { } // the next scene wants it fallen, not levelled
            else if (cell != null && visual.ShowsStageThree && herd?.Trampler(cell, serverNow()) is var creature && creature.HasValue)
                trampling.Add(new Trampled(visual, creature.Value.beast, creature.Value.direction));
            else
                EndPlant(id, cell, visual, world);
            plants.Remove(id);
            drawnPredicted.Remove(id);
            plantSchedule.MarkChanged();
        }

        /// <summary>
        /// Returns the ground cover slots of the plant's cell, the plant's position among them, and
        /// a signature. The signature appends that position to the slots' signature, so "abc" with
        /// index 2 gives "abc2", and a plant not in the slots gives "abc-1".
        /// </summary>
        private (IReadOnlyList<GroundCoverMask.Slot> slots, int index, string signature) CoverSlotsOf(
            SiteData.Cell cell, string plantId)
        {
            using var perf = PerfMarkers.CoverSlots.Auto();
            var world = this.World;
            // The per-hex cache lives for one frame and one world; a new frame or a different
            // world object empties it.
            if (!ReferenceEquals(world, coverSlotsWorld) || coverSlotsFrame != Time.frameCount)
            { coverSlotsByHex.Clear(); coverSlotsWorld = world; coverSlotsFrame = Time.frameCount; }
            if (!coverSlotsByHex.TryGetValue(cell.index, out var cached))
            {
                var started = Stopwatch.GetTimestamp();
                List<GroundCoverMask.Slot> slots;
                var cellEntry = WorldCells.EntryOf(world, cell.index);
                // A cell with no entry object has nothing to key the longer-lived cache on, so its
                // slots are recomputed each frame.
                if (cellEntry == null)
                    slots = GroundCoverMask.SlotsFor(site, cell, WorldCells.Hex(world, cell.index), (long)serverNow());
                else
                {
                    // A cell only changes when its own entry object changes, so the expensive slot
                    // walk stays valid until then.
                    lock (coverSlotsByEntry)
                    {
                        if (!coverSlotsByEntry.TryGetValue(cellEntry, out slots))
                        {
                            slots = GroundCoverMask.SlotsFor(site, cell, WorldCells.Hex(world, cell.index), (long)serverNow());
                            coverSlotsByEntry.AddOrUpdate(cellEntry, slots);
                        }
                    }
                }
                var slotMs = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                if (slotMs > 30 && slowPlantLogs++ < 10)
                    Debug.Log($"Slow cover slots: hex {cell.index} took {slotMs:0} ms.");
                coverSlotsByHex[cell.index] = cached = (slots, GroundCoverMask.Signature(slots));
            }
            // FindIndex gives -1 when no slot carries this plant id.
            var indexOf = cached.slots.FindIndex(slot => slot.Id == plantId);
            return (cached.slots, indexOf, cached.signature + indexOf);
        }

        /// <summary>
        /// Destroys a visual outright, without felling, retiring or trampling; ApplyPlant and
        /// ApplyHexChanges use it to replace a visual. The lastRecords entry is left for the
        /// caller's RecordPlant to overwrite.
        /// </summary>
        private void DropVisual(string id, PlantVisual visual)
        {
            // Losing a tree's visual changes what CollectAnimalCover reports, since it only lists
            // ids still in plants.
            if (lastRecords.TryGetValue(id, out var was) && was.record.Tree) animalCover++;
            growing.Remove(id); crowns.Remove(id); easing.Remove(id); wind?.Release(visual); visual.Destroy();
            plants.Remove(id); drawnPredicted.Remove(id);
            plantSchedule.MarkChanged();
        }

        /// <summary>
        /// Stores the latest record for an id and keeps the hex index, dirty ground and animal
        /// counters in step with it.
        /// </summary>
        private void RecordPlant(string id, PlantVisual.Record plant, SiteData.Cell cell)
        {
            var replacing = lastRecords.TryGetValue(id, out var was);
            if (replacing)
            {
                // Same cell object, offset, species and tree flag mean the hex index and ground
                // keep-outs need no change.
                var sameFootprint = ReferenceEquals(was.cell, cell) && was.record.X == plant.X &&
                    was.record.Z == plant.Z && was.record.Species == plant.Species && was.record.Tree == plant.Tree;
                // Non-trees never count as a cover change. For trees, with a stage length of 60 s,
                // ages 90 and 119 both floor to stage 1 and count as unchanged, while 120 gives
                // stage 2 and bumps animalCover.
                var sameCover = !plant.Tree ||
                    (Mathf.FloorToInt(was.record.GrowthAge / StageSeconds) == Mathf.FloorToInt(plant.GrowthAge / StageSeconds) &&
                     was.record.ProportionalScale == plant.ProportionalScale &&
                     was.record.HeightFactor == plant.HeightFactor);
                if (!sameCover) animalCover++;
                lastRecords[id] = (plant, cell);
                // The early return also skips the animalObstacles bump, since nothing on the
                // ground moved.
                if (sameFootprint) return;
                Unindex(id, was.cell);
            }
            else
            {
                lastRecords[id] = (plant, cell);
            }
            // A record that turns from tree to non-tree still bumps cover, because the old tree is
            // gone.
            if (plant.Tree || (replacing && was.record.Tree)) animalCover++;
            animalObstacles++;
            // A plant with no cell is recorded but never indexed, so FlushGround and
            // FenceClearance never see it.
            if (cell == null) return;
            // Ordinal ordering gives every hex's plants a fixed iteration order for FlushGround
            // and FlushFenceTrunks.
            if (!hexPlants.TryGetValue(cell.index, out var inHex)) hexPlants[cell.index] = inHex = new SortedSet<string>(StringComparer.Ordinal);
            inHex.Add(id);
            groundDirty.Add(cell.index);
        }

        /// <summary>
        /// Does nothing for an id that has no record, so calling it twice is harmless.
        /// </summary>
        private void ForgetPlant(string id)
        {
            if (!lastRecords.TryGetValue(id, out var was)) return;
            if (was.record.Tree) animalCover++;
            Unindex(id, was.cell);
            lastRecords.Remove(id);
        }

        private void Unindex(string id, SiteData.Cell cell)
        {
            // Bumped even when there is no cell to unindex from.
            animalObstacles++;
            if (cell == null || !hexPlants.TryGetValue(cell.index, out var inHex)) return;
            inHex.Remove(id);
            // Empty sets are dropped, so hexPlants only holds hexes that still have plants.
            if (inHex.Count == 0) hexPlants.Remove(cell.index);
            groundDirty.Add(cell.index);
        }

        /// <summary>Recompute the patches whose plants changed since the last flush.</summary>
        private void FlushGround()
        {
            FlushGround(double.PositiveInfinity);
        }

        /// <summary>
        /// Rebuilds keep-outs, trunk lists and flares for dirty hexes until budgetMs is spent.
        /// Hexes left over stay dirty for a later call.
        /// </summary>
        private void FlushGround(double budgetMs, bool urgentToo = false)
        {
            if (groundDirty.Count == 0)
            {
                // The fence trunks are still re-decided when no ground is dirty.
                FlushFenceTrunks();
                return;
            }
            using var perf = PerfMarkers.FlushGround.Auto();
            var field = RockField.Active;
            var stopwatch = Stopwatch.StartNew();
            groundDone.Clear();
            foreach (var hex in groundDirty)
            {
                // At least one hex is always processed, whatever the budget. Past the budget,
                // urgentToo lets only Urgent hexes through and skips the others.
                if (groundDone.Count > 0 && stopwatch.Elapsed.TotalMilliseconds > budgetMs)
                {
                    if (!urgentToo) break;
                    if (!Urgent(hex)) continue;
                }
                groundDone.Add(hex);
                // A test delay that only applies while a loading step is shown and the budget is
                // finite.
                if (TestSlowGroundMs > 0 && LoadingStatus.Step != null && !double.IsPositiveInfinity(budgetMs))
                    System.Threading.Thread.Sleep(TestSlowGroundMs);
                keepOuts.Clear();
                hexTrunks.Clear();
                flares.Clear();
                flareLitter.Clear();
                // Only non-tree plants assign this, so a hex holding trees alone, or nothing, gets
                // no SetTrunks call.
                PlantVisual visual = null; // trunks and flares ride on a mesh, so any of this hex's will do
                site.CellsByIndex.TryGetValue(hex, out var fenceCell);
                var fenceCentre = fenceCell != null ? new Vector2(fenceCell.x, fenceCell.z) : Vector2.zero;
                // Hexes with fence wires within 6 m are queued for FlushFenceTrunks to re-decide.
                if (fenceCell != null && FenceClearance.WiresNear(fenceCentre, 6f, null, true)) fenceDirty.Add(hex);
                // A fence post standing in the cell counts as a trunk.
                if (fenceCell != null && fencePostSet.Contains(hex))
                    hexTrunks.Add(new Vector3(fenceCell.x, fenceCell.z, 0.1f));
                if (fenceCell != null && decor != null)
                {
                    pavedCircles.Clear();
                    decor.PavedNear(fenceCell, pavedCircles);
                    foreach (var paved in pavedCircles)
                    {
                        // Paved circles arrive packed as x, z and radius in a Vector3 and serve
                        // both as keep-outs and as trunks.
                        keepOuts.Add(RockField.KeepOut.Circle(paved.x, paved.y, paved.z, false));
                        hexTrunks.Add(paved);
                    }
                    decor.RestingNear(fenceCell, hexTrunks);
                }
                if (hexPlants.TryGetValue(hex, out var plantsHere))
                    foreach (var plantId in plantsHere)
                        if (lastRecords.TryGetValue(plantId, out var saved))
                        {
                            var plant = saved.record;
                            var cell = saved.cell;
                            // Records hold offsets from the cell centre, so world position is cell
                            // plus offset.
                            var x = cell.x + plant.X;
                            var z = cell.z + plant.Z;
                            if (plant.Tree)
                            {
                                var radius = GroundKeepOuts.Tree(plant.Species);
                                keepOuts.Add(RockField.KeepOut.Circle(x, z, radius, GroundKeepOuts.TrunkTransition));
                                // The trunk is drawn at 60% of the keep-out radius, so a 1 m
                                // keep-out gives a 0.6 m trunk.
                                hexTrunks.Add(new Vector3(x, z, radius * 0.6f));
                                // Without a trunk transition nothing flares at the base, so no
                                // flare is recorded.
                                if (GroundKeepOuts.TrunkTransition)
                                {
                                    // Each flare packs x, z, flare size and crown radius into a
                                    // Vector4, and flareLitter stays index-aligned with it.
                                    flares.Add(new Vector4(x, z, GroundKeepOuts.Flare(plant.Species), CrownRadius(plant)));
                                    flareLitter.Add(ForestFloor.LitterOf(plant.Species));
                                }
                            }
                            else
                            {
                                // Non-trees clear a fixed 0.35 m circle of rocks.
                                keepOuts.Add(RockField.KeepOut.Circle(x, z, 0.35f, false));
                                if (plants.TryGetValue(plantId, out var drawn)) visual = drawn;
                            }
                        }
                // Keyed per hex, so each flush replaces that hex's previous keep-outs.
                field?.SetKeepOuts("hex:" + hex, keepOuts, Urgent(hex));
                if (visual != null)
                {
                    wireLines.Clear();
                    if (fenceCell != null) FenceClearance.WiresNear(fenceCentre, 6f, wireLines, false);
                    visual.SetTrunks(hexTrunks.ToArray(), wireLines.Count > 0 ? wireLines.ToArray() : null,
                        WoodyCover(visual.Species) ? CoverStemShare : 0f);
                }
                TrunkGrid.Set(hex, flares, flareLitter); // an empty list clears the cell
            }

            // Done hexes cannot be removed while the foreach above enumerates groundDirty, so they
            // are cleared afterwards: all at once when every hex was done.
            if (groundDone.Count == groundDirty.Count)
                groundDirty.Clear();
            else
                foreach (var hex in groundDone)
                    groundDirty.Remove(hex);
            // Uploaded once after all hexes are set, not once per hex.
            TrunkGrid.Upload();
            FlushFenceTrunks();
        }

        /// <summary>
        /// Gives the fences each queued hex's tree stems, sized by each visual's current wire stem
        /// radius, then flushes the fences once.
        /// </summary>
        private void FlushFenceTrunks()
        {
            if (fenceDirty.Count == 0) return;
            foreach (var hex in fenceDirty)
            {
                fenceTrunks.Clear();
                if (hexPlants.TryGetValue(hex, out var plantsHere))
                    foreach (var plantId in plantsHere)
                        if (lastRecords.TryGetValue(plantId, out var saved) && saved.record.Tree && saved.cell != null &&
                            plants.TryGetValue(plantId, out var visual))
                        {
                            // Keep out exactly what the plant says is in the way right now.
                            var radius = visual.WireStemRadius();
                            // Stems thinner than 5 mm are left out, so young trees do not bend the
                            // wires.
                            if (radius > 0.005f)
                                fenceTrunks.Add(new FenceClearance.Trunk(plantId,
                                    new Vector2(saved.cell.x + saved.record.X, saved.cell.z + saved.record.Z), radius));
                        }
                // Replaces the hex's whole trunk list; an empty list clears it.
                SiteFences.SetPlantTrunks(hex, fenceTrunks);
            }
            fenceDirty.Clear();
            SiteFences.Flush();
        }

        /// <summary>Whether the species' catalog form is anything but a grass.</summary>
        private bool WoodyCover(string species)
        {
            // The catalog is read and parsed once and kept. An entry without a form reads as "",
            // which counts as woody. Duplicate ids make ToDictionary throw.
            if (woodyCovers == null)
            {
                var json = JObject.Parse(File.ReadAllText(Path.Combine(site.Directory, "species-catalog.json")));
                woodyCovers = ((JArray)json["species"]).OfType<JObject>().ToDictionary(
                    entry => (string)entry["id"],
                    entry => !((string)entry["form"] ?? "").Contains("grass"));
            }
            // Unknown or null species count as grass.
            return species != null && woodyCovers.GetValueOrDefault(species);
        }

        /// <summary>
        /// Gives 0 when the site has no crown catalog, the species has no entry, or its stage radii
        /// are empty.
        /// </summary>
        private float CrownRadius(PlantVisual.Record record)
        {
            return site?.crownSpecies is { } catalog && catalog.TryGetValue(record.Species, out var entry) &&
                   entry.stageRadiiMeters is { Length: > 0 } radii
                ? CrownRadiusFor(radii, record.GrowthAge, record.ProportionalScale, record.HeightFactor)
                : 0f;
        }

        /// <summary>Crown radius at the given growth age, interpolated between the stage radii and
        /// scaled by the planting's proportional scale, or else by its height factor.</summary>
        public static float CrownRadiusFor(double[] radii, float growthAge,
            float? proportionalScale, float heightFactor)
        {
            if (radii == null || radii.Length <= 0) return 0f;
            // Growth is measured in stages and clamped to the last radius. For radii [1, 2, 4], an
            // age of 1.5 stages gives low 1 and a designed radius halfway between 2 and 4, which
            // is 3.
            var progress = Mathf.Clamp(growthAge / StageSeconds, 0f, radii.Length - 1f);
            // With a single radius, low becomes -1, and the next line uses radii[0] unchanged.
            var low = Mathf.Min((int)progress, radii.Length - 2);
            var designed = low < 0 ? (float)radii[0] : Mathf.Lerp((float)radii[low], (float)radii[low + 1], progress - low);
            if (proportionalScale is { } scale)
            {
                // Smooth-stepped from full size after the first stage down to the planting's
                // standing scale.
                var descent = Mathf.Clamp01(progress - 1f);
                // Continuing the example with scale 0.5: descent is 0.5, the smoothstep gives 0.5,
                // the factor is 1 - 0.5 × 0.5 = 0.75, so the radius is 2.25. Max keeps scales
                // below zero from giving a negative radius.
                return designed * Mathf.Max(0f, 1f + (scale - 1f) * descent * descent * (3f - 2f * descent));
            }
            // Without a proportional scale the height factor is floored at 0.5, so a factor of 0.3
            // still halves the radius rather than shrinking it further.
            return designed * Mathf.Max(0.5f, heightFactor);
        }

        /// <summary>
        /// Summed counters: a bump in any one of them changes the total, which tells animal code to
        /// re-read obstacles.
        /// </summary>
        public int AnimalObstacleVersion =>
            animalObstacles + (canopies?.Version ?? 0) + (decor?.Space.Version ?? 0);

        /// <summary>Changes whenever the tree cover the animals walk around changes.</summary>
        public int AnimalCoverVersion => animalCover + (canopies?.Version ?? 0);

        public bool HasAnimalCoverWorld => this.World != null && showing == null && restOfWorld == null;

        /// <summary>
        /// Appends cover circles without clearing into. It adds mapped canopies that are not
        /// removed, at half their crown diameter, then drawn plants past their first stage, at
        /// their crown radius or 0.5 m when that is 0.
        /// </summary>
        public void CollectAnimalCover(List<(Vector2 centre, float radius)> into)
        {
            if (site?.mappedCanopies != null)
                foreach (var crown in site.mappedCanopies)
                    if (canopies == null || !canopies.IsRemoved(crown.id))
                        into.Add((new Vector2(crown.x, crown.z), crown.crownDiameterMeters / 2));
            foreach (var pair in lastRecords)
            {
                var id = pair.Key; var (record, cell) = pair.Value;
                if (cell == null || !YardChickensWalkAround(in record) || !plants.ContainsKey(id)) continue;
                var radius = CrownRadius(record);
                if (radius <= 0) radius = DefaultPlantedCoverRadius;
                into.Add((new Vector2(cell.x + record.X, cell.z + record.Z), radius));
            }
        }

        /// <summary>
        /// Only trees that have finished their first growth stage are walked around.
        /// </summary>
        public static bool YardChickensWalkAround(in PlantVisual.Record record) =>
            record.Tree && record.GrowthAge >= StageSeconds;
    }
}
