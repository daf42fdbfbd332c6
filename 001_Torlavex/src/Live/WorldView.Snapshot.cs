/*
 * Applies each world snapshot (a JObject) to the scene and animates the plants between snapshots.
 * ApplySnapshot holds a world while an earlier one is still being shown. Otherwise it takes a
 * Digest for the world and picks one of three paths: redraw only the digest's own changes, redraw
 * the changed hexes plus their neighbours, or redraw everything. It then updates dead trees,
 * guards, decorations, ground, ground covers and cells, and finally ApplyRest handles goats, herd,
 * dogs, flags, fences and canopies. ContinueLater spends later frame budgets on deferred scenery
 * and ground, and the Tick methods run the trampling, retiring and easing animations from the
 * plants, lastRecords, easing and crowns tables.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>Draws the world around you: your hexgons, the plants on them, and the goats.</summary>
    public sealed partial class WorldView : MonoBehaviour, IAnimalObstacleSource, IAnimalCoverSource, Play.IWorldView
    {
        /// <summary>
        /// Applies one world. The order of the steps matters: plants first, then the scenery and
        /// ground that read them, then covers, then cells, and ApplyRest last. Each path feeds
        /// ChangedLooks or changedHexes to every later step, and passes null on the whole path.
        /// </summary>
        public void ApplySnapshot(JObject world)
        {
            // While anything is still showing, a cover refresh is pending or a world is already
            // waiting, this world replaces any earlier waiting one. Only the newest held world is
            // applied later.
            if (showing != null || coverRefresh != null || newerWhileShowing != null || holdWorldsForTest)
            {
                NoteHeld(world);
                newerWhileShowing = world;
                return;
            }
            using var _apply = PerfMarkers.ApplySnapshot.Auto();
            answeredNow.Clear();
            // Timed only so the slow-apply log below can report the total.
            var applyTimer = System.Diagnostics.Stopwatch.StartNew();
            var fromWorld = World;
            // Without the baseline walk, "from what we already saw" cannot be proven: the first walk can
            // end at the world before this one, so whatever grew in between would stay invisible.
            if (fromWorld == null && showing == null)
                spreadFirstWorld = true;
            World = world;
            // The digest was built on top of an earlier one only when BuildDigest found a base for
            // it. The unchanged test below needs that base to be the digest applied last.
            var digest = DigestFor(world);
            // The same world arrives again only when a suspect client asks for it all over. Nothing in
            // it can still be missing, so poll it as all known.
            var unchanged = showing == null && digest.Base != null
                && ReferenceEquals(digest.Base, appliedDigest)
                && provisional.Count == 0 && drawnPredicted.Count == 0;
            HashSet<string> changedHexes = null;
            HashSet<string> changedLooks = null;
            // This area path runs only when something was applied before, nothing is showing, and
            // the change since the previous world is known. The changed hexes are then widened by
            // their neighbours, so one changed hex with six neighbours redraws seven.
            using (PerfMarkers.ApplyArea.Auto())
                if (!unchanged && appliedDigest != null && showing == null
                    && (Net.WorldChange.TryGetSince(fromWorld, world, out changedLooks, out _)
                        || HeldChanges(fromWorld, world, out changedLooks)))
                    changedHexes = WithNeighbors(changedLooks);
            // Read before ForgetHeld clears heldFrom, so the log can still say this world waited.
            var wasHeld = heldFrom != null;
            ForgetHeld();
            var heldOrPending = false;
            // ApplyPlants returns true when its work is held back or spread over later frames. In
            // that case the later steps skip their whole-world redraw.
            if (unchanged) ApplyPlantChanges(digest);
            else if (changedHexes != null) ApplyHexChanges(digest, changedHexes);
            else heldOrPending = ApplyPlants(digest);
            // Decorations are spread over frames only for a world after the first, with a positive
            // later budget and nothing pending. After a first spread world, this also needs a
            // positive show budget and one of the incremental paths.
            var laterWorlds = !heldOrPending && decor != null && LaterBudgetMs > 0
                && fromWorld != null
                && (!spreadFirstWorld || (ShowBudgetMs > 0 && (unchanged || changedHexes != null)));
            if (wasHeld || (!heldOrPending && !unchanged && changedHexes == null && fromWorld != null))
                UnityEngine.Debug.Log("World applied: " + (unchanged ? $"its changes, {digest.ChangedLooks.Count} hexes"
                    : (changedHexes != null ? $"{changedLooks.Count} changed hexes and their neighbors, {changedHexes.Count} hexes"
                        : (heldOrPending ? "whole, over frames" : "whole"))) + (wasHeld ? ", after it waited for the world before it" : "")
                    + (wasHeld && laterWorlds ? "; its decorations and ground in play, over frames" : "") + ".");
            // On the whole path this passes null where the other paths pass the hexes to redraw.
            using (PerfMarkers.Load("DeadTrees").Auto())
                deadTrees?.Apply(world, unchanged ? digest.ChangedLooks : changedHexes);
            using (PerfMarkers.Load("GuardModels").Auto())
                guards?.Apply(world, unchanged ? GuardHexes(digest) : changedHexes);
            using (PerfMarkers.Load("Decor").Auto())
            {
                // The Urgent method group is wrapped in a delegate once and kept in urgentHex, so
                // later worlds reuse the same delegate.
                if (laterWorlds)
                    decor.ApplyChanges(world, unchanged ? digest.ChangedLooks : changedHexes,
                        urgentHex ?? (urgentHex = Urgent), LaterBudgetMs);
                else if (!heldOrPending)
                    decor?.Apply(world, unchanged ? digest.ChangedLooks : changedHexes);
            }
            // Hexes the decorations paved are added to groundDirty before the ground flush below,
            // so their ground is redrawn in the same apply.
            decor?.TakePavedHexes(groundDirty);
            HoldLater();
            if (changedHexes != null) AreaApplies++;
            else if (!unchanged) FullApplies++;
            // Kept for the slow-apply log, because FlushGround may empty groundDirty.
            var groundNow = groundDirty.Count;
            // A budgeted flush is used only when more than 8 hexes wait. For example, 20 dirty
            // hexes are spread over frames, while 5 are drawn now in full.
            if (laterWorlds && groundDirty.Count > 8) FlushGround(LaterBudgetMs, true);
            else if (!heldOrPending) FlushGround();
            using (PerfMarkers.CoverRefresh.Auto())
            if (unchanged || changedHexes != null)
            {
                IEnumerable<string> coverChanges = unchanged ? digest.ChangedLooks : changedLooks;
                foreach (var hex in coverChanges)
                    if (hexPlants.TryGetValue(hex, out var ids))
                    {
                        var urgent = !SpoolCovers || Urgent(hex);
                        foreach (var id in ids)
                            if (urgent) RefreshCoverNow(id);
                            else if (coversDue.Add(id)) coverQueue.Add(id);
                    }
            }
            else if (!heldOrPending)
                foreach (var (id, visual) in plants)
                    if (lastRecords.TryGetValue(id, out var held)) visual.RefreshCover(held.Item2, groundY);
            // Counts plants whose cover no longer matches their record and was not queued. The
            // tally is logged every 30 checked worlds.
            if (CheckCovers && unchanged)
            {
                CoverChecks++;
                foreach (var (id, visual) in plants)
                    if (!coversDue.Contains(id) && lastRecords.TryGetValue(id, out var held) && visual.CoverStale(held.Item2)) CoverMisses++;
                if (CoverChecks % 30 == 0)
                    UnityEngine.Debug.Log($"Cache check: {CoverMisses} ground covers missed a new layout in {CoverChecks} worlds.");
            }
            // Drops the old digest's link to its own base, so applied digests never form a chain
            // longer than one step.
            if (appliedDigest != null) appliedDigest.Base = null;
            appliedDigest = digest;
            // For every plant type the world uses, off the stored example. So the first plant of a
            // type that no loaded mesh asked about meets ground that is already the right height.
            foreach (var species in digest.Species)
                if (!TryKnownHeights(species, out _)) AuthoredHeights(species);
            // Cells follow the same three paths. While a world is showing, they only begin, and
            // ApplyRest waits for restOfWorld.
            if (unchanged)
                Cells.ApplyCellChanges(Net.WorldCells.Of(world), digest.Looks, digest.ChangedLooks);
            else if (changedHexes != null)
                Cells.ApplyCellChanges(Net.WorldCells.Of(world), digest.Looks, changedHexes);
            else if (showing != null)
            {
                // The boards draw from the loaded map; the pictures wait until the note is gone.
                Cells.BeginApplyCells(Net.WorldCells.Of(world), digest.Looks);
                // Returns before ApplyRest and before the slow-apply log.
                restOfWorld = world;
                return;
            }
            else Cells.ApplyCells(Net.WorldCells.Of(world), digest.Looks);
            ApplyRest(world);
            // Only the incremental paths log slowness, once they reach SlowApplyMs.
            if ((unchanged || changedHexes != null) && applyTimer.Elapsed.TotalMilliseconds >= SlowApplyMs)
                UnityEngine.Debug.Log("World applied: "
                    + (unchanged ? $"its changes, {digest.ChangedLooks.Count} hexes" : $"{changedLooks.Count} changed hexes and their neighbors, {changedHexes.Count} hexes") + ", "
                    + $"in {applyTimer.Elapsed.TotalMilliseconds:0} ms; "
                    + $"decorations: {(decor != null ? decor.LastApply.ToString() : "none")}"
                    + (decor?.LaterHexes > 0 ? $", {decor.LaterHexes} hexes later" : "") + "; "
                    + $"ground {groundNow} hexes" + (groundDirty.Count > 0 ? $", {groundDirty.Count} later" : "") + ".");
        }

        /// <summary>
        /// Spends what is left of <paramref name="budgetMs"/> on this world's later things in view:
        /// its scenery, and any ground still waiting. Apply already used part of the budget.
        /// </summary>
        public void ContinueLater(float budgetMs)
        {
            // Does nothing while a world is showing, before any world, or when neither scenery nor
            // ground waits.
            if (ShowingWorld || World == null || (!(decor?.LaterHexes > 0) && groundDirty.Count == 0)) return;
            var ranTimer = System.Diagnostics.Stopwatch.StartNew();
            if (decor?.LaterHexes > 0)
            {
                using (PerfMarkers.Load("DecorLater").Auto())
                    decor.ContinueLater(budgetMs);
                // Newly paved hexes join groundDirty and the later world's hold is updated, just
                // as in ApplySnapshot.
                decor.TakePavedHexes(groundDirty);
                HoldLater();
            }
            // The ground gets what the scenery left, but never less than 0.5 ms. With 4 ms and 3.8
            // ms spent, it gets max(0.5, 0.2) = 0.5.
            if (groundDirty.Count > 0)
                FlushGround(System.Math.Max(0.5, budgetMs - ranTimer.Elapsed.TotalMilliseconds), true);
        }

        /// <summary>
        /// Recacheable decorations wait in the cache they were read from. Decoded ones have no job and
        /// find their own way back, like any other ground.
        /// </summary>
        private void HoldLater()
        {
            // Follows decor.LaterWorld. When that world changes, the old hold is released before
            // the new one is taken. When Hold is null, no release is kept.
            var held = decor?.LaterWorld;
            if (ReferenceEquals(held, laterHeld)) return;
            laterRelease?.Invoke();
            laterRelease = null;
            laterHeld = held;
            if (held != null) laterRelease = Hold?.Invoke(held);
        }

        public int VanishingGoatCountForTest => vanishing.Count;

        /// <summary>
        /// Runs after the cells are applied, either directly from ApplySnapshot or later once the
        /// showing note is gone.
        /// </summary>
        private void ApplyRest(JObject world)
        {
            // The first visit greets you by goat name once they are home; skipping the visit or
            // closing the panel early is settled the same way, the next time these goats are shown.
            var tutorial = Play.Tutorial.Of(site, world);
            // Greets only on the change from not home to home. orchardGoatsHomeSeen must be false,
            // not null, so false then true greets, while null then true does not.
            var greetingGoats = tutorial is { IsOrchard: true, GoatsHome: true } && orchardGoatsHomeSeen == false;
            // Set to null outside the orchard, so a later first orchard world cannot greet by
            // itself.
            orchardGoatsHomeSeen = tutorial?.IsOrchard == true ? tutorial.GoatsHome : null;
            ApplyGoats((JArray)world["goats"], greetingGoats);
            // The herd is made once, when cows or broken fences first appear. After that it is
            // applied every world, with null arrays when they are gone. Dogs and flags follow the
            // same rule.
            if (world["cows"] is JArray || world["brokenFenceSegments"] is JArray || herd != null)
            {
                herd ??= new Herd(transform, site, standY, models.goatMaterial, CowModel.From(models.cowNear, models.cowFar, models.cowCoat));
                using (PerfMarkers.HerdApply.Auto())
                    herd.Apply(world["cows"] as JArray, world["brokenFenceSegments"] as JArray, serverNow());
            }
            // Adopted dogs ride on this frame's ground like the herd's cows, instead of waiting for
            // a child inside this view's own root to find its land first.
            if (world["dogs"] is JArray || dogs != null)
            {
                dogs ??= new AdoptedDogs(transform, site, standY, models, highlightTemplate);
                dogs.Apply(world["dogs"] as JArray);
            }
            if (world["flags"] is JArray || planFlags != null)
            {
                planFlags ??= new PlanFlagsView(transform, site, standY, null);
                planFlags.Apply(world["flags"] as JArray);
            }
            ApplyFences(world["fencePosts"] as JArray, world["fenceSegments"] as JArray);
            // Passes an empty sequence when the world lists no removed canopy ids.
            canopies?.ApplyRemoved((world["removedCanopyIds"] as JArray)?.Select(id => (string)id) ?? Enumerable.Empty<string>());
            TrackMappedCrowns();
        }

        /// <summary>
        /// Registers the plant's crown while it reports one and removes it otherwise, so a plant
        /// that stops being shy leaves the table.
        /// </summary>
        private void TrackCrown(string id, PlantVisual visual)
        {
            if (CrownShyness.Off) return;
            if (visual.ShyCrown(out var crown, out var bounceHalf))
                crowns.Set(id, crown, bounceHalf, visual);
            else
                crowns.Remove(id);
        }

        private void TrackMappedCrowns()
        {
            if (canopies == null) return;
            // arrivedCrowns is a reused buffer. Fences take the arrived trunks even when crown
            // shyness is off, which is why that return comes after them.
            arrivedCrowns.Clear();
            canopies.TakeArrived(arrivedCrowns);
            if (arrivedCrowns.Count > 0)
                Torlavex.World.SiteFences.UseDrawnMapTrunks(canopies.WireTrunkRadius, arrivedCrowns);
            if (CrownShyness.Off) return;
            foreach (var id in arrivedCrowns) TrackMappedCrown(id);
            // The canopies' LastChanged list is walked only when their Version moves, so one
            // change is not tracked twice.
            if (canopies.Version == mappedCrownsVersion) return;
            mappedCrownsVersion = canopies.Version;
            foreach (var id in canopies.LastChanged) TrackMappedCrown(id);
        }

        /// <summary>
        /// Mapped crowns use a "map:" prefix, which keeps them apart from plant ids in the same
        /// crowns table. They always get a bounce half of 0.
        /// </summary>
        private void TrackMappedCrown(string id)
        {
            // With no footprint, or a radius of 0 or less, any earlier mapped crown is removed.
            if (canopies.ShownFootprint(id) is not { Radius: > 0 } footprint)
            {
                crowns.Remove("map:" + id);
                return;
            }
            if (vegetation != null && canopies.Instance(id) is int instance
                && vegetation.CopyExtent(instance, out var center, out var foliageHeight, out var foliageRadius))
            {
                // A single copy has a measured crown.
                crowns.Set("map:" + id,
                    new CrownShyness.Crown(center.x, center.z, foliageRadius, foliageHeight), 0f);
                return;
            }
            // Falls back to the footprint, with its Z negated, and to the canopy height when there
            // is one, else the footprint height.
            crowns.Set("map:" + id,
                new CrownShyness.Crown(footprint.X, -footprint.Z, footprint.Radius,
                    canopies.Height(id) ?? footprint.Height), 0f);
        }

        /// <summary>
        /// Returns a new ordinal set and leaves the input unchanged. Hexes missing from
        /// site.CellsByIndex stay in the set but add no neighbours.
        /// </summary>
        private HashSet<string> WithNeighbors(HashSet<string> hexes)
        {
            var both = new HashSet<string>(hexes, System.StringComparer.Ordinal);
            foreach (var id in hexes)
                if (site.CellsByIndex.TryGetValue(id, out var cell) && cell.neighbors != null)
                    foreach (var other in cell.neighbors) both.Add(other);
            return both;
        }

        /// <summary>
        /// ease holds the starting X, the starting Z and the start time. Records with no id or no
        /// ease come back unchanged.
        /// </summary>
        private PlantVisual.Record Eased(PlantVisual.Record record)
        {
            if (record.Id == null || !easing.TryGetValue(record.Id, out var ease)) return record;
            var part = UnityEngine.Mathf.Clamp01((UnityEngine.Time.realtimeSinceStartup - ease.Item3) / EaseSeconds);
            // Smoothstep 3p² − 2p³. For example, p = 0.25 gives 0.15625, and p = 0.5 gives 0.5.
            part = part * part * (3f - 2f * part);
            record.X = UnityEngine.Mathf.Lerp(ease.Item1, record.X, part);
            record.Z = UnityEngine.Mathf.Lerp(ease.Item2, record.Z, part);
            return record;
        }

        /// <summary>
        /// Tramples each plant the herd walks into: it presses toward the ground and, once pressed, is
        /// taken away a little while later. Every ground frame redraws the plant with its pressing.
        /// </summary>
        private void TickTrampling()
        {
            var now = UnityEngine.Time.realtimeSinceStartup;
            // Walks backward so that RemoveAt does not skip the next entry.
            for (var i = trampling.Count - 1; i >= 0; i--)
            {
                var stepped = trampling[i];
                if (!stepped.Bent.HasValue)
                {
                    // With no cow the distance is 0, so the plant bends at once.
                    var cowPlace = stepped.Cow != null
                        ? UnityEngine.Vector2.Distance(new UnityEngine.Vector2(stepped.Cow.position.x, stepped.Cow.position.z), new UnityEngine.Vector2(stepped.Visual.Root.transform.position.x, stepped.Visual.Root.transform.position.z))
                        : 0f;
                    // Bending starts when the cow is within ReachMeters, when it has moved past
                    // its nearest distance so far by more than RetireSeconds, or when 5 seconds
                    // have passed since removal.
                    if (cowPlace <= ReachMeters || cowPlace > stepped.Nearest + RetireSeconds || now - stepped.Removed > 5f)
                        stepped.Bent = now;
                    stepped.Nearest = UnityEngine.Mathf.Min(stepped.Nearest, cowPlace);
                    if (!stepped.Bent.HasValue) continue;
                }
                // Once bent, the plant is destroyed after GoneSeconds.
                var elapsed = now - stepped.Bent.Value;
                if (elapsed >= GoneSeconds)
                {
                    stepped.Visual.Destroy();
                    trampling.RemoveAt(i);
                }
                else
                {
                    // during rises from 0 to 1 over the first 0.5 s. after falls from 1 to 0
                    // between 2 s and about 2.6 s. At 2.3 s, settled is about 0.5 and after is
                    // about 0.75.
                    var during = UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Clamp01(elapsed / 0.5f));
                    var settled = UnityEngine.Mathf.Clamp01((elapsed - 2f) / 0.5999999f);
                    var after = 1f - settled * settled;
                    stepped.Visual.Trample(stepped.Upright, stepped.Direction, during, after);
                }
            }
        }

        /// <summary>
        /// Shrinks the last real copy of a plant down to nothing, without answering for it: the world
        /// that came back is what outside this ended.
        /// </summary>
        private void TickRetiring()
        {
            // Backward for the same reason as trampling: entries are removed while walking.
            for (var i = retiring.Count - 1; i >= 0; i--)
            {
                var (visual, began) = retiring[i];
                // part runs from 0 to 1 over RetireSeconds, and the plant is destroyed at 1. At
                // part 0.5 the scale is 1 − 0.5 = 0.5.
                var part = UnityEngine.Mathf.Clamp01((UnityEngine.Time.realtimeSinceStartup - began) / RetireSeconds);
                if (part >= 1)
                {
                    visual.Destroy();
                    retiring.RemoveAt(i);
                    continue;
                }
                // A little press at first, then the rest, the way a plant lets go.
                visual.Shrink(1 - part * part * (3 - 2 * part));
            }
        }

        private void TickEasing()
        {
            // eased is a reused buffer. Entries are removed after the loop, because the easing
            // dictionary cannot change while it is enumerated.
            eased.Clear();
            // Drops the ease of a plant or record that is gone. A finished ease still gets one
            // last apply at its full position.
            foreach (var (id, ease) in easing)
                if (!plants.TryGetValue(id, out var held) || !lastRecords.TryGetValue(id, out var answer)) eased.Add(id);
                else
                {
                    held.Apply(Eased(Drafted(answer.Item1)), answer.Item2, groundY);
                    // The crown follows the moved plant on every easing frame.
                    TrackCrown(id, held);
                    if (UnityEngine.Time.realtimeSinceStartup - ease.Item3 >= EaseSeconds) eased.Add(id);
                }
            foreach (var id in eased) easing.Remove(id);
        }

        /// <summary>What one applied snapshot is made of: every land's look, and what is worth drawing on it.</summary>
        WorldView.Digest DigestFor(Newtonsoft.Json.Linq.JObject world)
            => Torlavex.WeakTables.GetOrBuild(digests, world, BuildDigest);

        /// <summary>
        /// Only non-preexisting plants with both an id and a cell become drawn plants.
        /// </summary>
        private static bool Planted(PlantIndex.Plant plant) => plant.Id != null && plant.Cell != null && !plant.PreExisting;

        /// <summary>The native named trees a drawn mat would hide, measured once per call. Null when there are none.</summary>
        private static List<PlantIndex.Plant> RemovedMapped(PlantIndex index)
        {
            // The list is made only on the first match, so the result is null when nothing
            // qualifies. A removed id that still appears in the index is skipped.
            List<PlantIndex.Plant> result = null;
            foreach (var candidate in index.Removed)
                if (candidate.PreExisting && candidate.Tree && candidate.Id != null && candidate.Cell != null
                    && !index.ById.TryGetValue(candidate.Id, out _))
                    (result ??= new List<PlantIndex.Plant>()).Add(candidate);
            return result;
        }

        /// <summary>What a world's growing part is made of: plant records and species never change underneath a bump, so a bump replaces only what is in it.</summary>
        private WorldView.Digest BuildDigest(Newtonsoft.Json.Linq.JObject world)
        {
            // Each step below is timed by its own perf marker.
            using var _apply = PerfMarkers.DigestBuild.Auto();
            var digest = new WorldView.Digest();
            var cells = Net.WorldCells.Of(world);
            // A world without cells gets an empty digest.
            if (cells == null) return digest;
            // The base is a recently built digest, only worth reusing when its index is the base of this
            // world's index and the change since its world is known.
            WorldView.Digest baseDigest = null;
            HashSet<string> changedHexes = null;
            var index = ecology.Index(cells);
            // Searched newest first under digestGate, because recentDigestWorlds is filled from
            // the front and shared across callers. The first live world whose digest index is this
            // index's base, and whose change to this world is known, wins.
            using (PerfMarkers.BaseSearch.Auto())
                lock (digestGate)
                foreach (var older in recentDigestWorlds)
                    if (older.TryGetTarget(out var candidate) && Torlavex.WeakTables.TryGetBuilt(digests, candidate, out var candidateDigest)
                        && candidateDigest.Index != null && ReferenceEquals(index.Base, candidateDigest.Index)
                        && Net.WorldChange.TryGetSince(candidate, world, out changedHexes, out _))
                    { baseDigest = candidateDigest; break; }
            var timeLeft = Net.WorldAnchors.StepTime(world);
            digest.Index = index;
            digest.Time = timeLeft;
            // Incremental build: starts from the base's persistent maps and replaces only what
            // changed.
            if (baseDigest != null)
            {
                var looks = baseDigest.Looks;
                // Hexes whose plants were added or removed are redrawn along with the changed
                // ones. A hex no longer in cells loses its look.
                var moved = new HashSet<string>(changedHexes);
                foreach (var added in index.Added) if (added.Cell != null) moved.Add(added.Cell.index);
                foreach (var gone in index.Removed) if (gone.Cell != null) moved.Add(gone.Cell.index);
                foreach (var hex in moved)
                    looks = cells[hex] is JObject cell ? looks.SetItem(hex, CellAppearance.Look(cell, index.InHex(hex))) : looks.Remove(hex);
                digest.Looks = looks;
                digest.ChangedLooks = new List<string>(moved);
                var plants = baseDigest.Plants;
                var species = baseDigest.Species;
                digest.ChangedPlants = new List<string>();
                digest.RemovedPlants = new List<string>();
                foreach (var plant in index.Added)
                    if (Planted(plant))
                    {
                        // Each record takes the plant's growth age at this world's step time.
                        plants = plants.SetItem(plant.Id, (PlantVisual.Record.From(plant, plant.GrowthAgeAt(timeLeft)), plant.Cell, plant));
                        digest.ChangedPlants.Add(plant.Id);
                        // The species set is copied before adding, so the base digest's set stays
                        // as it was.
                        if (plant.Species != null && !species.Contains(plant.Species))
                            species = new HashSet<string>(species) { plant.Species };
                    }
                foreach (var gone in index.Removed)
                    // The same plant growing again keeps its id, so only its natural self is removed.
                    if (Planted(gone) && plants.TryGetValue(gone.Id, out var current) && current.Item3 == gone)
                    { plants = plants.Remove(gone.Id); digest.RemovedPlants.Add(gone.Id); }
                digest.RemovedMapped = RemovedMapped(index);
                digest.Plants = plants;
                digest.Species = species;
                digest.Base = baseDigest;
                digest.DecorItems = baseDigest.DecorItems;
                // Cuts the base's own link, so a digest reaches back at most one step.
                baseDigest.Base = null;
            }
            else
            {
                // Full build: every cell's look is computed, and the decoration items are counted.
                using var full = PerfMarkers.DigestFull.Auto();
                digest.Full = true;
                Interlocked.Increment(ref fullDigests);
                var looks = new Dictionary<string, int>();
                foreach (var (hex, token) in cells)
                {
                    var current = token as JObject;
                    looks[hex] = CellAppearance.Look(current, index.InHex(hex));
                    if (current?["decor"]?["items"] is JArray items) digest.DecorItems += items.Count;
                }
                digest.Looks = Torlavex.Net.PersistentMap<string, int>.From(looks);
                var plants = new Dictionary<string, (PlantVisual.Record, Torlavex.World.SiteData.Cell, PlantIndex.Plant)>();
                foreach (var plant in index.Plants)
                    if (Planted(plant))
                    {
                        plants[plant.Id] = (PlantVisual.Record.From(plant, plant.GrowthAgeAt(timeLeft)), plant.Cell, plant);
                        if (plant.Species != null) digest.Species.Add(plant.Species);
                    }
                digest.Plants = Torlavex.Net.PersistentMap<string, (PlantVisual.Record, Torlavex.World.SiteData.Cell, PlantIndex.Plant)>.From(plants);
                digest.RemovedMapped = RemovedMapped(index);
                // Cover slots are laid out once per cell and shared by that cell's cover plants. A
                // plant missing from its layout gets no entry.
                if (Torlavex.Ground.GroundCoverLayout.KeepLayouts)
                {
                    digest.CoverSlots = new Dictionary<string, (IReadOnlyList<Torlavex.Ground.GroundCoverMask.Slot>, int)>();
                    var slots = new Dictionary<string, List<Torlavex.Ground.GroundCoverMask.Slot>>();
                    foreach (var (id, entry) in plants)
                    {
                        var record = entry.Item1;
                        var cell = entry.Item2;
                        if (cell == null || !IsCover(record.Species)) continue;
                        if (!slots.TryGetValue(cell.index, out var layout))
                            slots[cell.index] = layout = Torlavex.Ground.GroundCoverMask.SlotsFor(site, cell, cells[cell.index], timeLeft);
                        var at = layout.FindIndex(slot => slot.Id == id);
                        if (at >= 0) digest.CoverSlots[id] = (layout, at);
                    }
                }
            }
            // Keeps the 16 newest worlds as weak references, inserted at the front, for the base
            // search above.
            lock (digestGate)
            {
                recentDigestWorlds.Insert(0, new System.WeakReference<Newtonsoft.Json.Linq.JObject>(world));
                if (recentDigestWorlds.Count > 16) recentDigestWorlds.RemoveAt(recentDigestWorlds.Count - 1);
            }
            return digest;
        }
    }
}
