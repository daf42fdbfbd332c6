/*
 * Turns each hex's JSON state into Plant records and indexes them by id and by hex, along with the
 * set of non-invasive species each hex offers its neighbours. Build either reads every hex afresh
 * or, when given the previous index and the hexes changed since it, hands off to BuildChanges,
 * which rereads only those hexes and starts from the previous index's maps. Both paths reuse a
 * previous record object wherever nothing about it differs, so later steps and callers can spot
 * changes by reference. A native plant's enhanced flag depends on the species sets of its own hex
 * and its neighbours, so only records near a hex whose set changed get it recomputed.
 */
namespace Torlavex.Live
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using Torlavex.Net;
    using Torlavex.Play;
    using Torlavex.Vegetation;
    using Torlavex.World;
    /// <summary>
    /// The plants of every hex, gathered into records by id and by hex.
    /// It is rebuilt from scratch or as a delta on the previous index.
    /// </summary>
    public sealed class PlantIndex
    {
        /// <summary>
        /// The index this one was built on top of, if it was built as a
        /// delta: the unchanged records here are that index's very
        /// records, and only what differs between the two is worked
        /// out. Null when the index was built from scratch.
        /// </summary>
        public PlantIndex Base { get; private set; }

        /// <summary>How many records were changed, and how many
        /// enhancements were recomputed, to build this index.
        /// Diagnostics only.</summary>
        public int Changed;
        /// <summary>
        /// Under BuildChanges this counts every record whose enhancement was evaluated, even where
        /// the answer stayed the same.
        /// </summary>
        public int Recomputed;

        /// <summary>Milliseconds spent fetching the changed hexes'
        /// states, and the rest of reading them into records.</summary>
        public double MakeMs;
        public double ReadMs;
        /// <summary>
        /// The three timings below, like MakeMs and ReadMs, are set only by BuildChanges, so a full
        /// rebuild leaves them at zero.
        /// </summary>
        public double EnhancementMs;
        public double DifferenceMs;
        public double OrderMs;

        /// <summary>The records in the order the hexes came up, all of
        /// one hex's together.</summary>
        public readonly List<Plant> Plants;

        /// <summary>The same records by id.</summary>
        public PersistentMap<string, Plant> ById { get; private set; } = PersistentMap<string, Plant>.Empty;

        /// <summary>The records in each hex reporting one.</summary>
        private PersistentMap<string, Plant[]> byHex = PersistentMap<string, Plant[]>.Empty;

        /// <summary>The records the previous index held that this one
        /// does not.</summary>
        public IReadOnlyList<Plant> Removed { get; private set; } = Array.Empty<Plant>();

        /// <summary>The records this one holds that the previous index
        /// did not.</summary>
        public IReadOnlyList<Plant> Added { get; private set; } = Array.Empty<Plant>();

        /// <summary>
        /// Whether each record with an id and a cell is enhanced, by id.
        /// Built the first time anything asks.
        /// </summary>
        public IReadOnlyDictionary<string, bool> EnhancedById {
            // Lazily built cache: a Volatile read sees either null or a complete dictionary, never
            // a half-filled one.
            get {
                var ready = Volatile.Read(ref enhancedById);
                if (ready != null) return ready;
                // Two callers that race here may each build their own dictionary from Plants, and
                // each returns the one it built. With duplicate ids the last record in Plants
                // wins.
                var made = new Dictionary<string, bool>(Plants.Count);
                foreach (var plant in Plants)
                    if (plant.Id != null && plant.Cell != null)
                        made[plant.Id] = plant.Enhanced;
                Volatile.Write(ref enhancedById, made);
                return made;
            }
        }

        /// <summary>
        /// Null until EnhancedById is first read.
        /// </summary>
        private IReadOnlyDictionary<string, bool> enhancedById;

        /// <summary>
        /// The distinct species each hex contributes to its neighbours'
        /// contests. Where a hex's set is unchanged, the two indexes
        /// hold the very set.
        /// </summary>
        private PersistentMap<string, HashSet<string>> contributors =
            PersistentMap<string, HashSet<string>>.Empty;

        /// <summary>
        /// Whether a plant's species counts for its neighbours: every
        /// record but an invasive one's.
        /// </summary>
        private static bool ContributesTo(Plant plant)
            => plant.Status != "invasive";

        /// <summary>
        /// The capacity only presizes Plants; the list still grows past it.
        /// </summary>
        private PlantIndex(int capacity) => Plants = new List<Plant>(capacity);

        /// <summary>
        /// One hex's plants; empty when none is recorded.
        /// </summary>
        public IReadOnlyList<Plant> InHex(string hex)
            => byHex.TryGetValue(hex, out var mine) ? mine : Array.Empty<Plant>();

        /// <summary>
        /// Returns null when there is no array or only one id, so only groups of two or more get a
        /// clump. Entries that are not strings stay as null slots, keeping their positions: for
        /// example ["a", 3] gives ["a", null].
        /// </summary>
        private static string[] ClumpOf(JArray ids)
        {
            // Both a missing array and a lone id come out the same way; CanopyId carries the
            // single-id case.
            if (ids == null || ids.Count <= 1) return null;
            var clump = new string[ids.Count];
            for (var i = 0; i < ids.Count; i++)
                clump[i] = ids[i].Type == JTokenType.String ? (string)ids[i] : null;
            return clump;
        }

        /// <summary>
        /// An integer cap is clamped to 1..5, and anything else falls back to 5. For example 9
        /// gives 5, 0 gives 1, and a string or a missing key gives 5.
        /// </summary>
        public static int GrowthCapOf(JObject json)
            => json["birthStageCap"] is { Type: JTokenType.Integer } cap
                ? Math.Clamp((int)json["birthStageCap"], 1, 5)
                : 5;

        /// <summary>
        /// Builds one record from a tree or ground-cover JSON object. Missing numbers get defaults:
        /// position 0, growth 1, cap 5. Status prefers the record's own regionStatus and otherwise
        /// asks catalogStatus for the species. Enhanced, Look and the tree-only extras are left for
        /// ReadHex and Build to fill in.
        /// </summary>
        private static Plant Read(JObject json, bool tree, string hex, SiteData.Cell cell, Func<string, string> catalogStatus)
        {
            // The species is read once because both Species and the catalogStatus fallback use it.
            var species = (string)json["species"];
            // A missing position makes X and Z fall back to 0 through the null-conditional reads.
            var position = json["position"];
            return new Plant
            {
                Id = (string)json["id"],
                Hex = hex,
                Cell = cell,
                Species = species,
                Status = (string)json["regionStatus"] ?? catalogStatus(species),
                Tree = tree,
                PreExisting = (bool?)json["preExisting"] == true,
                CanopyId = json["canopyIds"] is JArray canopy && canopy.Count > 0
                    && canopy[0].Type == JTokenType.String ? (string)canopy[0] : null,
                CanopyIds = ClumpOf(json["canopyIds"] as JArray),
                PlayerPlanted = json["establishment"] is JObject origin
                    && (string)origin["origin"] == "player"
                    && origin["startMap"] is not JToken { Type: JTokenType.String },
                PlantedAt = json["plantedAt"]?.Type == JTokenType.Float
                    || json["plantedAt"]?.Type == JTokenType.Integer
                    ? (long?)(double)json["plantedAt"]
                    : null,
                Guard = Play.TreeGuard.Guarded(json),
                Natural = json["establishment"] is JObject valuedOrigin
                    && (string)valuedOrigin["origin"] == "natural",
                X = (float?)position?["x"] ?? 0,
                Z = (float?)position?["z"] ?? 0,
                Rotation = (float?)json["rotation"],
                ProportionalScale = (float?)json["proportionalScale"],
                LeafColor = (string)json["leafColor"],
                ReproColor = (string)json["reproColor"],
                SuppressedAt = tree ? (long?)json["suppressedAt"] : null,
                HeightFactor = (float?)json["heightFactor"],
                Growth = (int?)json["growth"] ?? 1,
                GrowthCap = GrowthCapOf(json),
                ScalingRule = (string)json["crownEnvelope"]?["scalingRule"]
                    ?? (string)json["proportionalScaleRule"],
                RecordAge = WorldAnchors.RecordGrowthAge(json),
                Anchored = WorldAnchors.PlantAnchor.TryRead(json, out var anchor),
                Anchor = anchor,
                HoldsFields = SoilValue.HoldsFields(json)
            };
        }

        /// <summary>
        /// One hex's plants off its state: its trees, then its ground
        /// covers, in the order the state lists them. A hex without a
        /// plants record contributes nothing.
        /// </summary>
        private static void ReadHex(
            JToken state,
            string hex,
            SiteData site,
            Func<string, string> catalogStatus,
            SpeciesCatalog catalog,
            List<Plant> into,
            long now)
        {
            // A state that is null, or has no plants object, adds nothing. The hex then drops out
            // of both the full and the delta build.
            if (state?["plants"] is not JObject plants) return;
            // A hex missing from the site leaves cell null. Its records then never count as
            // enhanced and always sit at their own X and Z.
            site.CellsByIndex.TryGetValue(hex, out var cell);
            // Marks where this hex's records start, because into may already hold records from
            // other hexes.
            var before = into.Count;
            var trees = plants["trees"] as JArray;
            if (trees != null)
                foreach (var tree in trees)
                    if (tree is JObject treeJson)
                        into.Add(Read(treeJson, true, hex, cell, catalogStatus));
            // Ground covers come after all trees, so this hex's trees sit at into[before .. before
            // + tree count).
            foreach (JObject grass in GroundCoverSlots.GroundCovers(state))
                into.Add(Read(grass, false, hex, cell, catalogStatus));
            // Without a catalog, or when the hex produced no records, the tree extras and Look are
            // not set.
            if (catalog == null || into.Count == before) return;
            // Record i is paired with the tree object at i - before among the trees entries that
            // are objects, because only those were appended, first and in order.
            var treeObjects = trees?.OfType<JObject>().ToList();
            for (var i = before; i < into.Count; i++)
                if (into[i].Tree && treeObjects?[i - before] is JObject treeJson)
                {
                    // Foot needs the hex's dead trees only when this tree has a fallen host;
                    // otherwise null is passed and DeadTrees is never read.
                    into[i].UnderFoot = Stumps.UnderFoot(treeJson);
                    into[i].NurseLog = Play.FallenTrees.NurseLogOf(treeJson);
                    into[i].Foot = Stumps.Foot(
                        treeJson,
                        Play.FallenTrees.HostOf(treeJson) != null
                            ? Play.FallenTrees.DeadTrees(state) : null,
                        site);
                    // Form stays null when the catalog has no entry for the species.
                    into[i].Form = catalog.Get(into[i].Species)?.form;
                }

            // Computed once for the whole hex and then applied to every record, trees and ground
            // covers alike.
            var suppressed = GrassSlowing.Suppressed(cell, state, catalog, site.Region, now);
            // Only a literal true counts as fertilized; a missing or non-boolean value counts as
            // false.
            var fertilized = (bool?)state["fertilized"] == true;
            for (var i = before; i < into.Count; i++)
                into[i].Look = GrowthLook.Of(
                    GrassSlowing.FactorOf(SoilValue.StatusOf(catalog, into[i].Species, site.Region), suppressed),
                    fertilized);
        }

        /// <summary>
        /// Whether a native plant is bordered by at least two species
        /// other than its own, counting its own hex and its neighbours.
        /// </summary>
        private static bool Enhancement(Plant plant, PersistentMap<string, HashSet<string>> contributors, HashSet<string> distinct)
        {
            // A record without an id or a cell is never enhanced, and the scratch set is then left
            // untouched.
            if (plant.Id == null || plant.Cell == null) return false;
            // distinct is a scratch set supplied by the caller and reused across calls, so it is
            // cleared first.
            distinct.Clear();
            // Neighbours that have no records have no contributor entry and add nothing.
            foreach (var neighbor in plant.Cell.neighbors)
                if (contributors.TryGetValue(neighbor, out var theirs))
                    distinct.UnionWith(theirs);
            if (contributors.TryGetValue(plant.Hex, out var own))
                distinct.UnionWith(own);
            // The plant's own species is taken out of the count. For example, a native oak whose
            // hex offers {oak, fern}, next to a neighbour offering {sedge}, sees {oak, fern,
            // sedge}: 3 - 1 = 2, so it is enhanced. Invasive species never appear in these sets,
            // and a non-native plant is never enhanced.
            var others = distinct.Count - (distinct.Contains(plant.Species) ? 1 : 0);
            return others >= 2 && plant.Status == "native";
        }

        /// <summary>
        /// Without a world the time is long.MaxValue, and that value is passed on to
        /// GrassSlowing.Suppressed.
        /// </summary>
        private static long GrassTime(WorldCells.View cells)
            => cells?.World != null ? WorldAnchors.StepTime(cells.World) : long.MaxValue;

        /// <summary>
        /// With both a previous index and a change set, the delta path is taken. Otherwise every
        /// hex is read, and previous, if given, only lends its records and sets for reuse. A full
        /// rebuild leaves Base null and Added and Removed empty.
        /// </summary>
        internal static PlantIndex Build(
            WorldCells.View cells,
            PlantIndex previous,
            SiteData site,
            Func<string, string> catalogStatus,
            ICollection<string> changedSincePrevious = null,
            SpeciesCatalog catalog = null)
        {
            if (previous != null && changedSincePrevious != null)
                return BuildChanges(cells, previous, site, catalogStatus, changedSincePrevious, catalog);
            // Sized from the previous count when one exists; 64 otherwise.
            var index = new PlantIndex(previous?.Plants.Count ?? 64);
            var now = GrassTime(cells);
            var byHexBuilt = new Dictionary<string, Plant[]>();
            var contributorsBuilt = new Dictionary<string, HashSet<string>>();
            var carried = new List<Plant>();
            var mine = new List<Plant>();
            // Hexes are visited in the view's order, and each hex's records are appended together.
            // This is what lets the grouping loop below find them as runs.
            foreach (var entry in cells)
            {
                var hex = entry.Key;
                mine.Clear();
                ReadHex(entry.Value, hex, site, catalogStatus, catalog, mine, now);
                // Hexes without records get no contributor entry. A hex that loses all its plants
                // therefore counts as gone in the comparison below.
                if (mine.Count == 0) continue;
                var report = new HashSet<string>();
                foreach (var plant in mine)
                    if (ContributesTo(plant))
                        report.Add(plant.Species);
                carried.AddRange(mine);
                // An equal earlier set is reused as the same object, so the next loop can detect a
                // change by reference alone.
                contributorsBuilt[hex] = previous != null
                    && previous.contributors.TryGetValue(hex, out var earlier)
                    && earlier.SetEquals(report)
                    ? earlier
                    : report;
            }
            // The per-hex species sets are complete before any enhancement is computed, because a
            // plant's answer reads its neighbours' sets too.
            var contributors = PersistentMap<string, HashSet<string>>.From(contributorsBuilt);

            // Every hex whose contributed set is new or gone.
            var changedHexes = new HashSet<string>();
            foreach (var entry in contributorsBuilt)
            {
                // A set object that differs from the previous one means the set changed, since
                // equal sets were swapped for the earlier object above.
                if (previous == null
                    || !previous.contributors.TryGetValue(entry.Key, out var old)
                    || !ReferenceEquals(entry.Value, old))
                    changedHexes.Add(entry.Key);
            }
            // A hex that had a set before but produced no records now changed as well, because its
            // neighbours lose its species.
            if (previous != null)
                foreach (var entry in previous.contributors)
                    if (!contributorsBuilt.ContainsKey(entry.Key))
                        changedHexes.Add(entry.Key);

            // Caches, per hex, whether the hex or any neighbour changed, so that test runs once
            // per hex and not once per plant.
            var nativeAtHex = new Dictionary<string, bool>();

            // The old record is kept when it still names the same thing.
            var resolved = new HashSet<string>();
            var byIdBuilt = new Dictionary<string, Plant>();
            foreach (var plant in carried)
            {
                // The earlier record is looked up by id, so a plant that moved hex is still found
                // and then compared.
                Plant previousRecord = null;
                if (plant.Id != null && previous != null)
                    previous.ById.TryGetValue(plant.Id, out previousRecord);
                var enhanced = false;
                // Whether a hex or one of its neighbours changed is
                // worked out once per hex.
                if (plant.Id != null && plant.Cell != null)
                {
                    if (!nativeAtHex.TryGetValue(plant.Hex, out var answerOf))
                    {
                        answerOf = changedHexes.Contains(plant.Hex);
                        foreach (var other in plant.Cell.neighbors)
                            answerOf |= changedHexes.Contains(other);
                        nativeAtHex[plant.Hex] = answerOf;
                    }
                    // The old answer still holds only when nothing around the hex changed and the
                    // plant kept its hex, species and status. A previous record with no cell was
                    // never enhanced, so it is recomputed.
                    if (!answerOf
                        && previousRecord != null
                        && previousRecord.Hex == plant.Hex
                        && previousRecord.Species == plant.Species
                        && previousRecord.Status == plant.Status
                        && previousRecord.Cell != null)
                    {
                        enhanced = previousRecord.Enhanced;
                    }
                    else
                    {
                        enhanced = Enhancement(plant, contributors, resolved);
                        index.Recomputed++;
                    }
                }
                // Set on the fresh record before SameRecord is tried, so that a record which is
                // not reused carries its answer.
                plant.Enhanced = enhanced;
                // SameRecord ignores Enhanced, so the flag is checked on its own. When both match,
                // the previous object is reused and the two indexes share it.
                var record = previousRecord != null
                    && previousRecord.Enhanced == enhanced
                    && previousRecord.SameRecord(plant)
                    ? previousRecord
                    : plant;
                // Changed counts records that are new objects, including records that had no
                // predecessor.
                if (!ReferenceEquals(record, previousRecord)) index.Changed++;
                index.Plants.Add(record);
                // With duplicate ids, the later record overwrites the earlier one in ById, while
                // both stay in Plants.
                if (record.Id != null) byIdBuilt[record.Id] = record;
            }
            // Each run of one hex's records becomes that hex's group.
            int i = 0, end;
            while (i < index.Plants.Count)
            {
                var hex = index.Plants[i].Hex;
                end = i + 1;
                while (end < index.Plants.Count && index.Plants[end].Hex == hex) end++;
                var group = new Plant[end - i];
                // The group is a copy, so byHex arrays do not share storage with the Plants list.
                index.Plants.CopyTo(i, group, 0, group.Length);
                byHexBuilt[hex] = group;
                i = end;
            }

            index.ById = PersistentMap<string, Plant>.From(byIdBuilt);
            index.byHex = PersistentMap<string, Plant[]>.From(byHexBuilt);
            index.contributors = contributors;
            return index;
        }

        /// <summary>
        /// Rereads only the changed hexes and recomputes the enhancement
        /// of every record whose answer could now differ: the records of
        /// hexes whose contributed set changed and of their neighbours.
        /// Unchanged records come through as themselves.
        /// </summary>
        private static PlantIndex BuildChanges(
            WorldCells.View cells,
            PlantIndex previous,
            SiteData site,
            Func<string, string> catalogStatus,
            ICollection<string> changedHexes,
            SpeciesCatalog catalog)
        {
            // The extra 16 slots only presize the list.
            var index = new PlantIndex(previous.Plants.Count + 16) { Base = previous };
            var now = GrassTime(cells);
            // The previous index forgets its own base, so that bases do
            // not chain up.
            previous.Base = null;
            // These start as the previous index's maps. Each edit below reassigns the map the call
            // returns.
            var byHexBuilt = previous.byHex;
            var contributors = previous.contributors;
            var carried = new List<Plant>();
            // Collects the hexes whose contributed set appeared, changed or vanished during this
            // pass.
            var mine = new List<string>();
            var sw = Stopwatch.StartNew();
            double makeMs = 0;
            foreach (var hex in changedHexes)
            {
                carried.Clear();
                var at = sw.Elapsed.TotalMilliseconds;
                var state = cells[hex];
                makeMs += sw.Elapsed.TotalMilliseconds - at;
                ReadHex(state, hex, site, catalogStatus, catalog, carried, now);
                // preserved is null when the hex held no records before.
                byHexBuilt.TryGetValue(hex, out var preserved);
                for (var slot = 0; slot < carried.Count; slot++)
                {
                    var plant = carried[slot];
                    // The scan over the old group is linear. A full match swaps in the old object
                    // and stops. A partial match, with the same id, species and status, copies the
                    // old answer onto the fresh record and keeps scanning.
                    if (preserved != null)
                        // An unchanged record keeps the previous index's own;
                        // one of the same id, species and status keeps its answer.
                        foreach (var old in preserved)
                            if (old.Id == plant.Id && old.SameRecord(plant))
                            {
                                carried[slot] = old;
                                break;
                            }
                            else if (old.Id == plant.Id
                                && old.Species == plant.Species
                                && old.Status == plant.Status)
                            {
                                plant.Enhanced = old.Enhanced;
                            }
                }
                // Invasive plants are left out, just as in the full build.
                var report = new HashSet<string>();
                foreach (var plant in carried)
                    if (ContributesTo(plant))
                        report.Add(plant.Species);
                contributors.TryGetValue(hex, out var earlier);
                // A hex that is now empty drops out of both maps. It only affects its neighbours
                // if it contributed a set before.
                if (carried.Count == 0)
                {
                    if (earlier != null) mine.Add(hex);
                    contributors = contributors.Remove(hex);
                    byHexBuilt = byHexBuilt.Remove(hex);
                }
                else
                {
                    // A new set object is stored only when the contents differ, so unchanged hexes
                    // keep sharing the previous set.
                    if (earlier == null || !earlier.SetEquals(report))
                    {
                        contributors = contributors.SetItem(hex, report);
                        mine.Add(hex);
                    }
                    // Stored even when every record was reused, so this hex's group is a new array
                    // from here on.
                    byHexBuilt = byHexBuilt.SetItem(hex, carried.ToArray());
                }
            }
            index.MakeMs = makeMs;
            index.ReadMs = sw.Elapsed.TotalMilliseconds - makeMs;
            var at1 = sw.Elapsed.TotalMilliseconds;
            // The hexes whose contributed set changed, and their neighbours.
            var answerChanged = new HashSet<string>();
            // Example: if hex A's set goes from {oak} to {oak, fern}, then A and each of its
            // neighbours are marked. Neighbours that are not in the site are not added.
            foreach (var hex in mine)
            {
                answerChanged.Add(hex);
                if (site.CellsByIndex.TryGetValue(hex, out var you))
                    foreach (var other in you.neighbors)
                        answerChanged.Add(other);
            }

            // Used only as Enhancement's scratch set.
            var resolved = new HashSet<string>();
            var readHexes = new HashSet<string>(changedHexes);
            readHexes.UnionWith(answerChanged);
            foreach (var hex in readHexes)
            {
                // Hexes in answerChanged are handled by the next loop, which recomputes all their
                // records.
                if (answerChanged.Contains(hex)) continue;
                if (!byHexBuilt.TryGetValue(hex, out var here)) continue;
                foreach (var plant in here)
                    if (!previous.Contains(plant) && !HasBaseTwin(plant, previous))
                    {
                        plant.Enhanced = Enhancement(plant, contributors, resolved);
                        index.Recomputed++;
                    }
            }
            // Every record near a changed set is recomputed, whether or not it was reused.
            foreach (var hex in answerChanged)
            {
                if (!byHexBuilt.TryGetValue(hex, out var here)) continue;
                Plant[] edited = null;
                for (var slot = 0; slot < here.Length; slot++)
                {
                    var plant = here[slot];
                    var enhanced = Enhancement(plant, contributors, resolved);
                    index.Recomputed++;
                    if (plant.Enhanced == enhanced) continue;
                    // A record the previous index holds is shared with it, so it is never mutated.
                    // The array is cloned once per hex, and the slot gets a copy carrying the new
                    // flag. Records new to this index are updated in place.
                    if (previous.Contains(plant))
                    {
                        edited ??= (Plant[])here.Clone();
                        edited[slot] = plant.WithEnhanced(enhanced);
                    }
                    else
                    {
                        plant.Enhanced = enhanced;
                    }
                }
                // Without edits the group array stays as it is, and if it is still the previous
                // one the difference step skips the hex.
                if (edited != null)
                    byHexBuilt = byHexBuilt.SetItem(hex, edited);
            }
            index.EnhancementMs = sw.Elapsed.TotalMilliseconds - at1;
            var at2 = sw.Elapsed.TotalMilliseconds;
            var removed = new List<Plant>();
            var added = new List<Plant>();
            var byIdBuilt = previous.ById;
            // Only hexes touched by this pass can differ between the two
            // indexes.
            var watched = new HashSet<string>(changedHexes);
            watched.UnionWith(answerChanged);
            foreach (var hex in watched)
            {
                previous.byHex.TryGetValue(hex, out var before);
                byHexBuilt.TryGetValue(hex, out var after);
                // Reference equality, never record equality.
                if (ReferenceEquals(before, after)) continue;
                if (before != null)
                    foreach (var plant in before)
                        if (after == null || Array.IndexOf(after, plant) < 0)
                            removed.Add(plant);
                if (after != null)
                    foreach (var plant in after)
                        if (before == null || Array.IndexOf(before, plant) < 0)
                            added.Add(plant);
            }
            // An id is removed only while it still maps to this exact object. After that,
            // additions reinstate ids whose record was replaced or moved.
            foreach (var plant in removed)
                if (plant.Id != null
                    && byIdBuilt.TryGetValue(plant.Id, out var held)
                    && ReferenceEquals(held, plant))
                    byIdBuilt = byIdBuilt.Remove(plant.Id);
            foreach (var plant in added)
                if (plant.Id != null) byIdBuilt = byIdBuilt.SetItem(plant.Id, plant);
            index.Removed = removed;
            index.Added = added;
            // In the delta build Changed is the number of added records, which includes records
            // replaced only to flip their enhanced flag.
            index.Changed = added.Count;
            index.ById = byIdBuilt;
            index.byHex = byHexBuilt;
            index.contributors = contributors;
            index.DifferenceMs = sw.Elapsed.TotalMilliseconds - at2;
            var at3 = sw.Elapsed.TotalMilliseconds;
            // Plants follows the view's hex order, each hex contributing its whole group. Hexes
            // without records are skipped.
            foreach (var hex in cells.Ids)
                if (byHexBuilt.TryGetValue(hex, out var group))
                    index.Plants.AddRange(group);
            index.OrderMs = sw.Elapsed.TotalMilliseconds - at3;
            return index;
        }

        /// <summary>
        /// Reference membership in this index's group for the plant's hex; a plant with a null hex
        /// is never contained.
        /// </summary>
        private bool Contains(Plant plant)
            => plant.Hex != null
                && byHex.TryGetValue(plant.Hex, out var mine)
                && Array.IndexOf(mine, plant) >= 0;

        private static bool HasBaseTwin(Plant plant, PlantIndex previous)
        {
            if (plant.Id == null) return false;
            if (!previous.ById.TryGetValue(plant.Id, out var old)) return false;
            return old.Hex == plant.Hex
                && old.Species == plant.Species
                && old.Status == plant.Status
                && old.Cell != null;
        }

        /// <summary>
        /// A mutable record. Once an index holds it, the code above changes only records new to
        /// that index and copies shared ones through WithEnhanced.
        /// </summary>
        public sealed class Plant
        {
            /// <summary>The plant's growth age at <paramref name="time"/>:
            /// from its anchor when it has one and the time is known,
            /// otherwise the age the record carries.</summary>
            public float GrowthAgeAt(long time)
                => Anchored && time > 0
                    ? WorldAnchors.GrowthAgeAt(Anchor, time)
                    : RecordAge;

            public int StageAt(long time)
                => SoilValue.StageAt(Anchored && !HoldsFields, Anchor, Growth, time);

            public Plant WithEnhanced(bool enhanced)
            {
                // MemberwiseClone is shallow, so the copy shares Cell, CanopyIds and the other
                // references with the original.
                var plant = (Plant)MemberwiseClone();
                plant.Enhanced = enhanced;
                return plant;
            }

            public string Id;
            public string Hex;
            public string Species;
            public string ScalingRule;
            public string LeafColor;
            public string CanopyId;
            public string[] CanopyIds;
            public string ReproColor;
            public long? SuppressedAt;
            public string Status;
            public SiteData.Cell Cell;
            public bool Tree;
            public bool PreExisting;
            public bool Enhanced;

            public bool PlayerPlanted;
            public long? PlantedAt;
            public bool Guard;
            public bool Natural;
            public GrowthLook Look;
            /// <summary>The position within the cell: <see cref="WorldX"/>
            /// and <see cref="WorldZ"/> add the cell's own.</summary>
            public float X;
            public float Z;
            /// <summary>
            /// A record without a cell sits at its own X and Z.
            /// </summary>
            public float WorldX => (Cell?.x ?? 0) + X;
            public float WorldZ => (Cell?.z ?? 0) + Z;
            public float? Rotation;
            public float? ProportionalScale;
            public float? HeightFactor;
            public int Growth;
            public int GrowthCap = 5;
            public float Foot;
            public string UnderFoot;
            public string NurseLog;
            public string Form;
            public float RecordAge;
            public bool Anchored;
            public WorldAnchors.PlantAnchor Anchor;
            public bool HoldsFields;

            /// <summary>
            /// Compares every field except Enhanced, which callers check on their own. CanopyIds
            /// match when they are the same array or two non-null arrays with the same ids, so null
            /// and an empty array differ. An anchored record compares anchor growth in place of
            /// RecordAge.
            /// </summary>
            public bool SameRecord(Plant other)
                => Id == other.Id
                    && Hex == other.Hex
                    && Species == other.Species
                    && Status == other.Status
                    && ScalingRule == other.ScalingRule
                    && LeafColor == other.LeafColor
                    && ReproColor == other.ReproColor
                    && SuppressedAt == other.SuppressedAt
                    && Look == other.Look
                    && PlayerPlanted == other.PlayerPlanted
                    && PlantedAt == other.PlantedAt
                    && Guard == other.Guard
                    && Cell == other.Cell
                    && Tree == other.Tree
                    && PreExisting == other.PreExisting
                    && CanopyId == other.CanopyId
                    && Natural == other.Natural
                    && (CanopyIds == other.CanopyIds
                        || (CanopyIds != null && other.CanopyIds != null
                            && CanopyIds.SequenceEqual(other.CanopyIds)))
                    && X == other.X
                    && Z == other.Z
                    && Rotation == other.Rotation
                    && ProportionalScale == other.ProportionalScale
                    && HeightFactor == other.HeightFactor
                    && Growth == other.Growth
                    && GrowthCap == other.GrowthCap
                    && Foot == other.Foot
                    && UnderFoot == other.UnderFoot
                    && NurseLog == other.NurseLog
                    && Form == other.Form
                    && HoldsFields == other.HoldsFields
                    && Anchored == other.Anchored
                    && (Anchored
                        ? Anchor.SameGrowth(other.Anchor)
                        : RecordAge == other.RecordAge);
        }
    }
}
