/*
 * Decides which of a cell's cover plants, at most three, is drawn at a terrain point, using the
 * same value noise the shader evaluates. Slots, SlotsFor and WithWeeded build the slot list from
 * game state: planted cards first, then wild cover, then weeded marks. FieldOf gives each slot a
 * noise field. SlotAt normalizes every field through the shared CDF table and keeps the lowest
 * level under a threshold. HexThreshold measures that threshold per cell and caches it under a
 * lock, Packed hands slots and threshold to the shader, and CatalogFor caches one species catalog
 * per site directory.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Ground
{
    /// <summary>
    /// The grass graphic's answer to "which plant grows here", as pure functions the scene exports into
    /// the mottle texture and the shader repeats per fragment. Two growth kinds, because the tufts of a
    /// wildling and the matted runners of a creeper are not the same grass.
    ///
    /// Where two plants meet, exactly one is drawn: each field's noise is normalized by its own
    /// empirical CDF, the lowest level wins, and the point belongs to that field's plant only while
    /// that level is under the threshold.
    /// </summary>
    public static class GroundCoverMask
    {
        /// <summary>
        /// Pack, Signature and ThresholdKey use the integer values, so the order matters; every
        /// value is below 8, which keeps a kind in Pack's low three bits.
        /// </summary>
        public enum Kind { None, Buffel, Fountain, Guinea, Sward, PlantedClumps, PlantedCreeper }

        /// <summary>One of a cell's (up to three) cover plants: what it is, which noise field it grows
        /// from, and how grown. WeededUntil is the epoch the slot stays weeded until, zero for a growing
        /// slot.</summary>
        public struct Slot { public Kind Kind; public int Field; public float Growth; public string Id; public long WeededUntil; }

        /// <summary>Samples per field kind in each empirical CDF.</summary>
        public const int CdfPoints = 33;

        /// <summary>Cached thresholds re-checked against a fresh computation, and how many of those
        /// differed. Only counted under -perfCacheCheck.</summary>
        public static long ThresholdChecks, ThresholdMismatches;

        /// <summary>Thresholds computed rather than found cached. Updated with atomic adds.</summary>
        public static long ThresholdsComputed;

        /// <summary>
        /// Only the exact value "off" turns the threshold cache off; any other value, or no
        /// argument, leaves it on.
        /// </summary>
        public static bool KeepThresholds { get; set; } = LaunchArguments.Value("-coverThresholds") != "off";

        private static readonly bool CheckThresholds = LaunchArguments.Has("-perfCacheCheck");

        /// <summary>
        /// Built on first use, so the 32768 noise samples of MeasureCdf are paid once per process.
        /// </summary>
        private static readonly Lazy<float[]> cdf = new Lazy<float[]>(MeasureCdf);

        #region The threshold and catalog caches
        /// <summary>
        /// Keyed by the cell instance and ThresholdKey's number, and guarded by locking the
        /// dictionary itself.
        /// </summary>
        private static readonly Dictionary<(SiteData.Cell, int), float> thresholds = new Dictionary<(SiteData.Cell, int), float>();

        /// <summary>
        /// Site directory to the catalog, or to null plus the error text when the read threw, so a
        /// failing site is never read twice.
        /// </summary>
        private static readonly Dictionary<string, (SpeciesCatalog, string)> catalogs = new Dictionary<string, (SpeciesCatalog, string)>();

        /// <summary>
        /// -1 while no failure is reported; otherwise the FailureNotice.Version recorded when the
        /// failure was last reported.
        /// </summary>
        private static int catalogFailureVersion = -1;

        public const string CatalogFailureKey = "ground-cover-catalog";
        private const string CatalogFailureText = "Species catalog could not be loaded for "
            + "ground-cover slots; using default forms and stages.";
        #endregion

        public static bool IsCreeper(string look) => look == "pao" || look == "ulei" || look == "ipomoea-pes-caprae";

        #region Population threshold
        /// <summary>
        /// Creeper kinds read the anisotropic noise in Raw and the second half of the CDF table.
        /// </summary>
        public static bool Creeper(Kind kind) => kind == Kind.Sward || kind == Kind.PlantedCreeper;

        /// <summary>
        /// The default level under which a cell's winning field draws its plant, by slot count.
        /// </summary>
        public static float Threshold(int slots)
        {
            // Three or more slots fall to the default of 1.01, which is above any level Uniform
            // returns, so every point goes to the winning slot.
            if (slots <= 0) return 0f;
            switch (slots)
            {
                case 2: return 0.4226497f;
                case 1: return 0.33333334f;
                default: return 1.01f;
            }
        }

        private static float Frac(float x) => x - Mathf.Floor(x);

        #endregion
        #region The graphic's noise, here so a test sees what the shader draws
        /// <summary>
        /// The shader repeats this arithmetic, so it must stay float-for-float the same; changing
        /// any constant moves every border.
        /// </summary>
        public static float Hash12(float px, float py)
        {
            var ax = Frac(px * 0.1031f);
            var ay = Frac(py * 0.1031f);
            var az = Frac(px * 0.1031f);
            var dot = ax * (ay + 33.33f) + ay * (az + 33.33f) + az * (ax + 33.33f);
            ax += dot; ay += dot; az += dot;
            return Frac((ax + ay) * az);
        }

        /// <summary>Value noise; the fields' boundaries match the graphic only if this is the
        /// graphic's noise.</summary>
        public static float Noise(float px, float py)
        {
            // Smoothstep-weighted blend of the hashes at the four surrounding integer corners, so
            // the noise is continuous across lattice lines.
            var ix = Mathf.Floor(px);
            var iy = Mathf.Floor(py);
            var fx = px - ix;
            var fy = py - iy;
            var ux = fx * fx * (3f - 2f * fx);
            var uy = fy * fy * (3f - 2f * fy);
            var low = Mathf.Lerp(Hash12(ix, iy), Hash12(ix + 1f, iy), ux);
            var high = Mathf.Lerp(Hash12(ix, iy + 1f), Hash12(ix + 1f, iy + 1f), ux);
            return Mathf.Lerp(low, high, uy);
        }

        public static Vector2 Direction(int field)
        {
            // (field*7)&15 picks one of sixteen headings, π/16 apart, over a half-turn; field 3
            // gives 21&15 = 5, so 5π/16.
            var radians = (field * 7 & 15) * Mathf.PI / 16f;
            return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
        }

        /// <summary>What one field's noise is at a terrain point, before normalization.</summary>
        public static float Raw(float x, float z, int field, bool creeper)
        {
            // A per-field lattice offset, so different fields sample unrelated parts of the same
            // noise.
            var offX = Frac(field * .618034f) * 97f + 3.1f;
            var offY = Frac(field * .381966f) * 61f + 7.7f;
            // Clumps blend two isotropic octaves at scales 1.9 and 0.75, weighted 0.6 and 0.4.
            if (!creeper)
                return Noise(x / 1.9f + offX, z / 1.9f + offY) * .6f + Noise(x / .75f + offY, z / .75f + offX) * .4f;
            // Creepers measure along and across the field's heading and stretch the noise to 3.2
            // along against 0.9 across, giving runners aligned with Direction(field).
            var forward = Direction(field);
            var along = x * forward.x + z * forward.y;
            var across = -x * forward.y + z * forward.x;
            return Noise(along / 3.2f + offX, across / .9f + offY) * .7f + Noise(x / .8f + offY, z / .8f + offX) * .3f;
        }

        public static float[] Cdf => cdf.Value;

        /// <summary>Each field kind's raw noise at a fixed set of points, sorted and sampled: the table
        /// the normalization reads. Deterministic, so every host builds the same table.</summary>
        private static float[] MeasureCdf()
        {
            var table = new float[2 * CdfPoints];
            for (var creeper = 0; creeper < 2; creeper++)
            {
                // Points come from a low-discrepancy sequence over [-300, 300) on both axes, with
                // fields cycling through 0 to 7.
                var sorted = new float[16384];
                for (var i = 0; i < sorted.Length; i++)
                {
                    var px = Frac(i * .7548777f) * 600f - 300f;
                    var pz = Frac(i * .5698403f) * 600f - 300f;
                    sorted[i] = Raw(px, pz, i & 7, creeper == 1);
                }
                Array.Sort(sorted);
                // Wildling entries fill table[0..32] and creeper entries table[33..65]. Entry i
                // samples sorted[i*512], and the two end entries sit just outside the observed
                // minimum and maximum.
                for (var i = 0; i < CdfPoints; i++)
                    table[creeper * CdfPoints + i] =
                        i == 0 ? sorted[0] - 1e-4f
                        : i == CdfPoints - 1 ? sorted[sorted.Length - 1] + 1e-4f
                        : sorted[i * sorted.Length / (CdfPoints - 1)];
            }
            return table;
        }

        public static float Uniform(float raw, bool creeper)
        {
            var table = Cdf;
            var offset = creeper ? CdfPoints : 0;
            // Inverts the table piecewise-linearly: a raw value halfway between entries 4 and 5
            // gives (4 + 0.5) / 32 = 0.140625. Raw values at or below the first entry give 0, and
            // values above the last give 1.
            if (raw <= table[offset]) return 0f;
            for (var i = 1; i < CdfPoints; i++)
            {
                var hi = table[offset + i];
                if (!(raw > hi))
                {
                    var lo = table[offset + i - 1];
                    return (i - 1 + (raw - lo) / Mathf.Max(hi - lo, 1e-6f)) / (CdfPoints - 1);
                }
            }
            return 1f;
        }

        /// <summary>The slot whose plant grows here, -1 where no plant is. depth is how far inside that
        /// plant's field the point is, 0 at its boundary and 1 at its core.</summary>
        public static int SlotAt(float x, float z, IReadOnlyList<Slot> slots, out float depth, float threshold = -1f)
        {
            // depth is set before any return, so the out value is 0 whenever no slot is chosen.
            depth = 0f;
            if (slots == null || slots.Count == 0) return -1;
            // A negative threshold means none was supplied, so the slot-count default from
            // Threshold is used.
            if (threshold < 0f) threshold = Threshold(slots.Count);
            var winner = -1;
            var best = float.MaxValue;
            for (var i = 0; i < slots.Count; i++)
            {
                var kind = slots[i].Kind;
                var creeper = Creeper(kind);
                var level = Uniform(Raw(x, z, slots[i].Field, creeper), creeper);
                // The strict comparison lets the earlier slot win a tie.
                if (!(level < best)) continue;
                best = level;
                winner = i;
            }
            // Example: with threshold 0.4 and best level 0.1, depth is (0.4 − 0.1) / 0.4 = 0.75; a
            // best level of 0.4 or more draws nothing.
            if (best >= threshold) return -1;
            depth = (threshold - best) / threshold;
            return winner;
        }
        #endregion

        /// <summary>
        /// Where each slot's deepest point stands in the cell, or null for a slot that wins no sampled
        /// point. The sample grid covers the cell's bounds and is tested against the polygon scaled
        /// outward about the cell's centre.
        /// </summary>
        public static Vector2?[] SlotCores(Torlavex.World.SiteData.Cell cell, IReadOnlyList<Slot> slots)
        {
            var cores = new Vector2?[slots?.Count ?? 0];
            if (cores.Length == 0 || cell?.boundary == null || cell.boundary.Count < 3) return cores;
            // Uses the same threshold the shader receives, so each core lies where the drawn plant
            // is.
            var threshold = HexThreshold(cell, slots);
            var deepest = new float[cores.Length];
            for (var i = 0; i < deepest.Length; i++) deepest[i] = -1f;
            const float scaleFix = .85f;
            const float hullStep = .35f, half = .5f * hullStep;
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var p in cell.boundary)
            {
                min = Vector2.Min(min, new Vector2(p.x, p.z));
                max = Vector2.Max(max, new Vector2(p.x, p.z));
            }
            // Grid of 0.35 steps starting half a step in from the bounds, the same grid
            // ComputeHexThreshold uses.
            for (var a = min.x + half; a < max.x; a += hullStep)
            for (var b = min.y + half; b < max.y; b += hullStep)
            {
                // The sample is pushed away from the cell centre by 1/0.85 and must still lie
                // inside the polygon, so only points within the polygon shrunk to 85% about the
                // centre are tried; with centre x 10, a = 18.5 gives u = 20.
                var u = cell.x + (a - cell.x) / scaleFix;
                var w = cell.z + (b - cell.z) / scaleFix;
                if (!Inside(cell.boundary, u, w)) continue;
                // Noise is read at the negated second coordinate, as in ComputeHexThreshold, while
                // the stored core keeps the unnegated value.
                var slot = SlotAt(a, -b, slots, out var depth, threshold);
                if (slot < 0 || depth <= deepest[slot]) continue;
                deepest[slot] = depth;
                cores[slot] = new Vector2(a, b);
            }
            return cores;
        }

        /// <summary>
        /// The threshold at which one or two slots share the cell by their counts: measured on a grid
        /// over the cell's polygon and cached per cell and slot set. Three slots, or a cell without a
        /// polygon, take the default.
        /// </summary>
        public static float HexThreshold(Torlavex.World.SiteData.Cell cell, IReadOnlyList<Slot> slots)
        {
            var count = slots?.Count ?? 0;
            if (count <= 0) return 0f;
            if (count >= 3 || cell?.boundary == null || cell.boundary.Count < 3) return Threshold(count);
            // -1 means no caching: the cache is switched off, or a slot falls outside the ranges
            // ThresholdKey can encode.
            var key = KeepThresholds ? ThresholdKey(slots) : -1;
            if (key >= 0)
            {
                float? cached = null;
                // Only the lookup and the store hold the lock; the grid walk runs outside it, so
                // two threads may compute the same entry and both store the same value.
                lock (thresholds)
                    if (thresholds.TryGetValue((cell, key), out var found)) cached = found;
                if (cached.HasValue)
                {
                    var value = cached.Value;
                    if (CheckThresholds)
                    {
                        Interlocked.Increment(ref ThresholdChecks);
                        // Under -perfCacheCheck every hit is recomputed and compared exactly,
                        // which costs a full grid walk per lookup.
                        if (!ComputeHexThreshold(cell, slots, count).Equals(value))
                            Interlocked.Increment(ref ThresholdMismatches);
                    }
                    return value;
                }
            }
            var threshold = ComputeHexThreshold(cell, slots, count);
            if (key >= 0)
                lock (thresholds)
                {
                    // Crossing 65536 entries empties the whole cache rather than evicting one
                    // entry.
                    if (thresholds.Count >= 65536) thresholds.Clear();
                    thresholds[(cell, key)] = threshold;
                }
            return threshold;
        }

        private static int ThresholdKey(IReadOnlyList<Slot> slots)
        {
            // Each slot takes ten bits: kind below 16 plus 16 times a field below 64 stays under
            // 1024. The leading count keeps one and two slot keys apart. Example: one Buffel slot
            // on field 5 gives 1*1024 + 1 + 80 = 1105. Only one or two slots reach this method, so
            // the key stays well inside an int.
            var key = slots.Count;
            foreach (var slot in slots)
            {
                if ((int)slot.Kind < 0 || (int)slot.Kind >= 16 || slot.Field < 0 || slot.Field >= 64) return -1;
                key = key * 1024 + (int)slot.Kind + 16 * slot.Field;
            }
            return key;
        }

        private static float ComputeHexThreshold(Torlavex.World.SiteData.Cell cell, IReadOnlyList<Slot> slots, int count)
        {
            Interlocked.Increment(ref ThresholdsComputed);
            var levels = new List<float>(256);
            var minX = float.MaxValue;
            var maxX = float.MinValue;
            var minZ = float.MaxValue;
            var maxZ = float.MinValue;
            foreach (var p in cell.boundary)
            {
                minX = Mathf.Min(minX, p.x);
                maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z);
                maxZ = Mathf.Max(maxZ, p.z);
            }
            for (var a = minX + .175f; a < maxX; a += .35f)
            for (var b = minZ + .175f; b < maxZ; b += .35f)
            {
                if (!Inside(cell.boundary, a, b)) continue;
                var level = float.MaxValue;
                foreach (var slot in slots)
                {
                    var creeper = Creeper(slot.Kind);
                    // A point's level is the lowest normalized level among the slots, exactly as
                    // SlotAt chooses its winner.
                    level = Mathf.Min(level, Uniform(Raw(a, -b, slot.Field, creeper), creeper));
                }
                levels.Add(level);
            }
            // Cells too small to give eight samples inside the polygon fall back to the default.
            if (levels.Count < 8) return Threshold(count);
            levels.Sort();
            // Takes the count/3 quantile, so one slot covers about a third of the sampled points
            // and two slots about two thirds. With 30 samples and two slots this is index 20.
            var index = Mathf.Clamp(Mathf.FloorToInt(count / 3f * levels.Count), 0, levels.Count - 1);
            // The clamp keeps the threshold away from 0 and 1, so SlotAt's division by it stays
            // finite and a sliver of plant or gap survives.
            return Mathf.Clamp(levels[index], 0.02f, 0.98f);
        }

        private static bool Inside(List<Torlavex.World.SiteData.Point> polygon, float x, float z)
        {
            var inside = false;
            // Even-odd ray test: each edge crossing the horizontal line at z to the right of x
            // flips the result. The first condition guarantees the edge's z values differ, so the
            // division is never by zero.
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
                if (polygon[i].z > z != polygon[j].z > z
                    && x < (polygon[j].x - polygon[i].x) * (z - polygon[i].z) / (polygon[j].z - polygon[i].z) + polygon[i].x)
                    inside = !inside;
            return inside;
        }

        #region Slot extraction
        /// <summary>A species' noise field, stable across hosts: a hash of its name, offset by how many
        /// times the species already occurs in the cell.</summary>
        public static int FieldOf(string species, int occurrence)
        {
            var hash = 2166136261u;
            // 32-bit xor-multiply hash of the characters, identical on every host; a null species
            // hashes like an empty one.
            foreach (var c in species ?? "") hash = (hash ^ c) * 16777619u;
            // The mask applies after the addition, so fields always lie in 0 to 63, the range
            // ThresholdKey and Pack expect. Each further occurrence moves the field by 23 before
            // masking.
            return (int)hash + occurrence * 23 & 63;
        }

        public static Kind WildKind(string species, string form)
        {
            switch (species)
            {
                case "cenchrus-ciliaris": return Kind.Buffel;
                case "cenchrus-setaceus": return Kind.Fountain;
                case "megathyrsus-maximus": return Kind.Guinea;
                case "cenchrus-clandestinus":
                case "paspalum-conjugatum": return Kind.Sward;
                // An unlisted species is a Sward when its form is stoloniferous-grass and a Buffel
                // otherwise.
                default: return form == "stoloniferous-grass" ? Kind.Sward : Kind.Buffel;
            }
        }

        /// <summary>
        /// A cell's planted covers first, then its wild cover, each with its field and growth.
        /// </summary>
        public static List<Slot> Slots(Torlavex.World.SiteData.Cell cell, JToken state,
            Func<string, string> look, Func<string, string> form, Func<string, int> wildMaxStage, long now)
        {
            var slots = new List<Slot>(3);
            var seen = new Dictionary<string, int>();
            // Counts planted cards per species, so a second card of the same species gets
            // occurrence 1 and a different field.
            int Next(string species) { seen.TryGetValue(species ?? "", out var n); seen[species ?? ""] = n + 1; return n; }
            foreach (var card in Torlavex.Play.GroundCoverSlots.GroundCovers(state))
            {
                var species = (string)card["species"];
                // Card growth 1 to 5 maps to 0 to 1, and a missing value counts as 1: growth 3
                // gives 0.5.
                var growth = Mathf.Clamp01((((System.Nullable<int>)card["growth"] ?? 1) - 1) / 4f);
                slots.Add(new Slot
                {
                    Kind = IsCreeper(look?.Invoke(species)) ? Kind.PlantedCreeper : Kind.PlantedClumps,
                    Field = FieldOf(species, Next(species)), Growth = growth, Id = (string)card["id"]
                });
            }
            var weeded = Torlavex.Play.GroundCoverSlots.WildCover(cell, state);
            var numbers = Torlavex.Play.GroundCoverSlots.WildNumbers(weeded,
                Torlavex.Play.GroundCoverSlots.ActiveWeeded(state, now));
            for (var i = 0; i < weeded.Count; i++)
            {
                var slot = weeded[i];
                // maxStage is at least 2, so the growth divisor below is at least 1; without a
                // callback the stage cap is 4.
                var maxStage = Mathf.Max(2, wildMaxStage?.Invoke(slot.Species) ?? 4);
                var stage = Torlavex.Play.GroundCoverSlots.WildSlotStage(slot, maxStage, now);
                // Only planted cards are counted in seen, so a wild slot's field is offset past
                // its species' planted fields plus its wild number.
                seen.TryGetValue(slot.Species ?? "", out var seenBefore);
                slots.Add(new Slot
                {
                    Kind = WildKind(slot.Species, form?.Invoke(slot.Species)),
                    Field = FieldOf(slot.Species, seenBefore + numbers[i]),
                    Growth = Mathf.Clamp01((stage - 1f) / (maxStage - 1f)),
                    Id = Torlavex.Play.GroundCoverSlots.WildSlotId(slot.Species, numbers[i])
                });
            }
            return slots;
        }

        /// <summary>
        /// The slots with the cell's active weeded marks appended, up to three slots in all.
        /// </summary>
        public static List<Slot> WithWeeded(List<Slot> slots, JToken state, Func<string, string> form, long now)
        {
            var marks = Torlavex.Play.GroundCoverSlots.ActiveWeeded(state, now);
            // With no active marks the same list instance is returned; otherwise a copy is
            // extended, and the caller's list is left alone.
            if (marks.Count == 0) return slots;
            var all = new List<Slot>(slots);
            foreach (var mark in marks)
            {
                // Marks beyond the third slot are dropped, matching the three slots Packed can
                // carry.
                if (all.Count >= 3) break;
                var seen = 0;
                // Planted cards of the mark's species are counted so its field is built as Slots
                // builds a wild slot's field, planted count plus number.
                foreach (var card in Torlavex.Play.GroundCoverSlots.GroundCovers(state))
                    if ((string)card["species"] == mark.Species) seen++;
                all.Add(new Slot
                {
                    Kind = WildKind(mark.Species, form?.Invoke(mark.Species)),
                    Field = FieldOf(mark.Species, seen + mark.N), Growth = 0f,
                    Id = Torlavex.Play.GroundCoverSlots.WildSlotId(mark.Species, mark.N),
                    WeededUntil = mark.Until
                });
            }
            return all;
        }
        #endregion

        #region The species catalog, one read per site
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            // Only in the editor, where statics can outlive a play session, the catalog cache and
            // failure marker are cleared before each run.
            if (Application.isEditor) ResetCatalogCacheForTest();
        }

        public static void ResetCatalogCacheForTest()
        {
            lock (catalogs) catalogs.Clear();
            Volatile.Write(ref catalogFailureVersion, -1);
        }

        /// <summary>The site's species catalog, read once and cached; a failed read is cached too and
        /// reported through the failure notice.</summary>
        public static SpeciesCatalog CatalogFor(SiteData site)
        {
            if (site?.Directory == null) return null;
            SpeciesCatalog catalog = null;
            var error = (string)null;
            var loadFailed = false;
            lock (catalogs)
            {
                // A cached null catalog is a cached failure. It is reported again only when the
                // notice's version has changed since the last report; otherwise null is returned
                // at once.
                if (catalogs.TryGetValue(site.Directory, out var entry))
                {
                    catalog = entry.Item1;
                    if (catalog == null)
                    {
                        if (Volatile.Read(ref catalogFailureVersion) == FailureNotice.Version) return null;
                        error = entry.Item2;
                    }
                    else if (Volatile.Read(ref catalogFailureVersion) == -1)
                        return catalog;
                    else loadFailed = true;
                }
                else try { catalog = new SpeciesCatalog(site); catalogs[site.Directory] = (catalog, null); loadFailed = true; }
                catch (Exception exception)
                {
                    // Any exception during construction is cached as a failure, so later calls for
                    // this site reuse the stored error instead of reading again.
                    error = "Ground-cover slots: no species catalog for " + site.Directory + " (" + exception.Message + ")";
                    catalogs[site.Directory] = (null, error);
                }
            }
            // Reporting and clearing the notice happen after the lock is released; the version
            // written afterwards is what lets cached failures skip reporting again.
            if (error != null)
            {
                FailureNotice.Report(CatalogFailureKey, CatalogFailureText, error);
                Volatile.Write(ref catalogFailureVersion, FailureNotice.Version);
            }
            else if (loadFailed)
            {
                FailureNotice.Clear(CatalogFailureKey);
                Volatile.Write(ref catalogFailureVersion, -1);
            }
            return catalog;
        }
        #endregion

        public static bool CreeperForm(string form) => form == "groundcover" || form == "stoloniferous-grass";

        public static string SlotLook(string species, string form)
        {
            // "ulei" is forced to the clump look even though IsCreeper accepts it. Any other
            // species becomes "pao", a creeper in Slots, when its name or its catalog form marks
            // it as a creeper.
            if (species == "ulei" || (!IsCreeper(species) && !CreeperForm(form))) return "ilima";
            return "pao";
        }

        public static List<Slot> SlotsFor(Torlavex.World.SiteData site, Torlavex.World.SiteData.Cell cell, JToken state, long now)
        {
            var catalog = CatalogFor(site);
            // With no catalog every form is null, so planted species fall to the clump look unless
            // their name is a creeper.
            return Slots(cell, state, s => SlotLook(s, catalog?.Get(s)?.form), s => catalog?.Get(s)?.form,
                s => Torlavex.Play.GroundCoverSlots.WildMaxStage(catalog?.Get(s), "hawaii"), now);
        }

        public static string Signature(IReadOnlyList<Slot> slots)
        {
            var build = new System.Text.StringBuilder();
            foreach (var slot in slots)
                build.Append((int)slot.Kind + 8 * slot.Field).Append(slot.WeededUntil > 0 ? "w," : ",");
            return build.ToString();
        }

        #region Packing for the shader
        /// <summary>A slot as one number: kind, growth in eighths, and field.</summary>
        public static float Pack(Slot slot) =>
            slot.Kind == Kind.None ? 0 : (int)slot.Kind + 8 * Mathf.RoundToInt(Mathf.Clamp01(slot.Growth) * 7f) + 64 * (slot.Field & 63);

        /// <summary>Up to three packed slots; w holds the slot count, plus the threshold as a fraction
        /// below one for one or two slots.</summary>
        public static Vector4 Packed(IReadOnlyList<Slot> slots, float threshold)
        {
            var packed = Vector4.zero;
            var count = Mathf.Min(3, slots.Count);
            // Pack puts the kind in the low three bits, growth rounded to eighths 0 to 7 times 8,
            // and the field times 64. Guinea at growth 0.5 on field 10 gives 3 + 32 + 640 = 675;
            // the largest value, 4094, is exact in a float.
            for (var i = 0; i < count; i++) packed[i] = Pack(slots[i]);
            // The fraction stays below 1, so the integer part is still the count: two slots at
            // threshold 0.4 give 2.3992. Three slots carry no fraction, and with no slots w is 0.
            packed.w = count + (count > 0 && count < 3 ? 0.998f * Mathf.Clamp01(threshold) : 0f);
            return packed;
        }
        #endregion
    }
}
