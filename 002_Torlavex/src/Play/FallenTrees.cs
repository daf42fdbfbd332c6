/*
 * Computes how a dead tree's JSON record decays over time and what ground it covers, reading
 * records and never writing them. TimesOf resolves a species' decay group, a site's wetness and
 * the record's rate into a Times struct of absolute tick stamps, and PhaseAt, ClassAt, MassBp and
 * SoundBp read that struct at a tick. Raze turns those shares into sound and rotten wood, and
 * DiedAtForNext back-dates a death to move a tree to its next stage. Bearing and Direction give
 * each tree a fixed fall line, which Footprint samples into hexes through HexAt. LogOver and
 * LogOverStump walk the nearby hexes from Owners to find covering logs, and per-site and per-entry
 * memos in ConditionalWeakTables, each guarded by a lock, keep these lookups cheap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>
    /// The lifecycle of a dead tree: its timings, phases, decay class, fall direction,
    /// footprint on the ground and the wood it yields.
    ///
    /// Everything here reads a dead tree's record; nothing writes to it. Every moment
    /// is an exact tick stamp, and all arithmetic on timings is whole-number arithmetic.
    /// </summary>
    public static class FallenTrees
    {
        /// <summary>
        /// The phases of a dead tree. It dies, stands bare as a snag, lies as a log,
        /// and is then either gone or, if it leaves a trunk, a trunk.
        /// </summary>
        public enum Phase
        {
            Dying,
            Snag,
            Log,
            Gone,
            /// <summary>
            /// Reached only when Times.Trunk is set, either at once for a razed record or after
            /// GoneAt otherwise.
            /// </summary>
            Trunk,
        }
        /// <summary>
        /// Decay ms a dead tree spends dying before it stands bare; ticks come from dividing by the
        /// rate, so at rate 10 this is CeilDiv(180000, 10) = 18000 ticks.
        /// </summary>
        public const long DyingMs = 180000;
        /// <summary>
        /// Caps HeightCm, and through it a log's length, StumpTopCm and the footprint's sample
        /// count: at 50 cm steps a 5000 cm log is sampled at 101 points.
        /// </summary>
        public const long MaxLogLengthCm = 5000;
        /// <summary>
        /// Growth stage from which a dead tree leaves a trunk; a record without growth counts as
        /// stage 1 in LeavesTrunk, so it needs a superseded trunk instead.
        /// </summary>
        public const int TrunkMinStage = 4;
        /// <summary>
        /// Stem radius per mille of height: a 2000 cm tree gets 2000 * 15 / 1000 = 30 cm, and its
        /// trunk half that, 15 cm.
        /// </summary>
        public const long StemRadiusPerMille = 15;
        /// <summary>
        /// The speed of a developer-raised decay timeline: the rate that selects it,
        /// saved with each plant that is on it.
        /// </summary>
        public const long DevDecayRate = 10;
        /// <summary>
        /// The infinite timing — kept below 2^53 so a stored one stays exactly what was
        /// written and an exact comparison with a tick time stays exact.
        /// </summary>
        public const long Never = 9007199254740991L;
        /// <summary>The smallest top radius of a stump, in cm.</summary>
        public const long StumpTopMinCm = 16;
        /// <summary>The highest ground cut, in cm.</summary>
        public const long StumpCutCm = 70;
        /// <summary>The ground cut's share of the log above the foot, 35 %.</summary>
        public const long StumpSharePercent = 35;
        /// <summary>The margin, in meters, added to the radius of a hex search.</summary>
        private const double SearchMargin = 2.0;
        /// <summary>
        /// The spacing clamp's ceiling: a hex's squared distance to its nearest
        /// neighbor is never taken as more than this.
        /// </summary>
        public const double MaxSpacingSq = 64.0;
        /// <summary>The step, in cm, at which a log's line is sampled for its footprint.</summary>
        private const long PieceCm = 50;

        /// <summary>
        /// Species id to decay group, compared ordinally so case must match; an id not listed falls
        /// back to fast in Group.
        /// </summary>
        private static readonly Dictionary<string, string> GroupOf =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["wiliwili"] = "fast",
                ["eucalyptus-deglupta"] = "fast",
                ["plumeria-rubra"] = "fast",
                ["cocos-nucifera"] = "fast",
                ["phoenix-canariensis"] = "fast",
                ["washingtonia-robusta"] = "fast",
                ["aweoweo"] = "fast",
                ["codiaeum-variegatum"] = "fast",
                ["cordyline-fruticosa"] = "fast",
                ["murraya-paniculata"] = "fast",
                ["aleurites-moluccanus"] = "fast",
                ["metrosideros-polymorpha"] = "medium",
                ["acacia-koa"] = "medium",
                ["koaia"] = "medium",
                ["ilex-anomala"] = "medium",
                ["psychotria-sp"] = "medium",
                ["psychotria-hawaiiensis"] = "medium",
                ["antidesma-sp"] = "medium",
                ["lama"] = "medium",
                ["litchi-chinensis"] = "medium",
                ["dimocarpus-longan"] = "medium",
                ["macadamia-sp"] = "medium",
                ["cordia-subcordata"] = "medium",
                ["kiawe"] = "slow",
                ["iliahi"] = "slow",
                ["eucalyptus-robusta"] = "slow",
                ["aalii"] = "slow",
            };

        /// <summary>
        /// Site id to wetness; any site not listed reads as mesic in Wetness.
        /// </summary>
        private static readonly Dictionary<string, string> WetnessOf =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["pacific-flight-kaupalaoa"] = "dry",
                ["pacific-flight"] = "dry",
                ["ohia-lani"] = "wet",
                ["hoohui"] = "wet",
                ["kaiwiki"] = "wet",
            };

        /// <summary>
        /// The start, in basis points of a log's life, of each decay class after the
        /// first. Index 4 also marks how far a kept log decays.
        /// </summary>
        public static readonly long[] ClassStartsBp = { 0, 1016, 2122, 3833, 6523 };

        /// <summary>How far a kept log decays, in basis points of a log's life.</summary>
        public static readonly long KeptLogBp = ClassStartsBp[4];

        /// <summary>
        /// The mass left of a log, in basis points of the whole, sampled at every
        /// sixteenth of the log's life (see <see cref="MassBp"/>).
        /// </summary>
        public static readonly long[] MassLeftBp =
        {
            10000, 9614, 7896, 6485, 5326, 4374, 3592, 2950, 2423,
            1990, 1634, 1342, 1103, 905, 744, 611, 502,
        };

        /// <summary>
        /// The sines of a quarter circle in sixteenths, in basis points: the index is
        /// the angle in sixteenths of a quarter circle, and a cosine is the sine read
        /// from the other end (<see cref="Direction"/>).
        /// </summary>
        public static readonly long[] QuarterSines =
        {
            0, 980, 1951, 2903, 3827, 4714, 5556, 6344, 7071,
            7730, 8315, 8819, 9239, 9569, 9808, 9952, 10000,
        };

        /// <summary>A species' decay group: fast, medium or slow.</summary>
        public static string Group(string speciesId)
        {
            // The null check comes first because a null key cannot be looked up; null and unknown
            // ids both count as fast.
            if (speciesId == null || !GroupOf.TryGetValue(speciesId, out string group))
            {
                return "fast";
            }
            return group;
        }

        /// <summary>A site's wetness: dry, mesic or wet.</summary>
        public static string Wetness(string siteId)
        {
            // Same pattern as Group: null and unknown sites are mesic.
            if (siteId == null || !WetnessOf.TryGetValue(siteId, out string wetness))
            {
                return "mesic";
            }
            return wetness;
        }

        /// <summary>A log's life in ms at the authored rate, by decay group and site wetness.</summary>
        public static long LifeMs(string group, string wetness)
        {
            // Only mesic gets the short life; dry and wet sites both take one and a half times it,
            // e.g. medium is 210000 ms on mesic and 315000 ms elsewhere.
            bool mesic = wetness == "mesic";
            // Any group other than slow or medium, including an unknown string, takes the fast
            // lives.
            switch (group)
            {
                case "slow":
                    return mesic ? 750000 : 1125000;
                case "medium":
                    return mesic ? 210000 : 315000;
                default:
                    return mesic ? 105000 : 157500;
            }
        }

        /// <summary>The decay rate a plant's record carries: the developer rate or 1.</summary>
        public static long DecayRateOf(JToken plant) =>
            IsDevRate(plant?["decayRate"]) ? DevDecayRate : 1L;

        /// <summary>The decay rate a world selects for newly dead trees: the developer rate or 1.</summary>
        public static long WorldDecayRate(JToken world) =>
            IsDevRate(world?["treeDecayRate"]) ? DevDecayRate : 1L;

        /// <summary>
        /// Matches only a JSON number equal to 10, integer 10 or float 10.0; a string, boolean,
        /// null or any other number means rate 1.
        /// </summary>
        private static bool IsDevRate(JToken value) =>
            value is JValue number
            && (number.Type == JTokenType.Integer || number.Type == JTokenType.Float)
            && (double)number == DevDecayRate;

        /// <summary>
        /// Ceiling division for the non-negative a and positive b the callers pass, e.g.
        /// CeilDiv(180000, 10) = 18000 and CeilDiv(7, 2) = 4; rounding up makes a tick stamp never
        /// land before its decay age is reached.
        /// </summary>
        private static long CeilDiv(long a, long b) => (a + b - 1) / b;

        /// <summary>The timings of a species that died at a moment on a site.</summary>
        public static Times TimesOf(string speciesId, long diedAt, string siteId, long rate = 1, bool trunk = false)
        {
            // Group and wetness are resolved once and carried in Times, so SoundBp and LifeMs can
            // branch on them without the ids.
            string group = Group(speciesId);
            string wetness = Wetness(siteId);
            return new Times(group, wetness, LifeMs(group, wetness), diedAt, rate, trunk);
        }

        /// <summary>The timings of a dead tree's record, razed or kept as it says.</summary>
        public static Times TimesOf(JObject plant, string siteId)
        {
            // The record's own decay rate and trunk flag are used, not the world's current rate,
            // so a tree keeps the timeline it died on.
            Times times = TimesOf((string)plant["species"], (long)plant["diedAt"], siteId,
                DecayRateOf(plant), LeavesTrunk(plant));
            // Razing takes precedence over keeping: a razed record's keptDead flag is ignored.
            long? razedAt = RazedAtOf(plant);
            if (razedAt.HasValue)
            {
                // Collapses every transition onto the razing tick; the Razed flag then makes
                // PhaseAt answer Trunk or Gone for any tick.
                return new Times(times, razedAt.Value);
            }
            // A kept tree that leaves a trunk is held as a log after falling; any other kept tree
            // stands for good.
            return KeptDead(plant) ? Times.Kept(times) : times;
        }

        /// <summary>Whether a dead tree is kept from decaying past its kept state.</summary>
        public static bool KeptDead(JObject plant) =>
            plant?["keptDead"] is JValue { Type: JTokenType.Boolean } value && (bool)value;

        /// <summary>When a dead tree was razed, or nothing when it was not or the stamp is not an exact whole number.</summary>
        public static long? RazedAtOf(JToken plant)
        {
            // Only integer or float JSON values are read; a string stamp, a null or a missing
            // field yields nothing.
            if (plant?["razedAt"] is JValue value)
            {
                switch (value.Type)
                {
                    case JTokenType.Integer:
                        // An integer beyond plus or minus Never is refused, keeping every stamp
                        // within the range a double holds exactly.
                        if (IsSafe((double)value))
                        {
                            return (long)value;
                        }
                        break;
                    case JTokenType.Float:
                        // A float counts only when it has no fraction, so 1500.0 gives 1500 and
                        // 1500.5 gives nothing.
                        double d = (double)value;
                        if (Math.Floor(d) == d && IsSafe(d))
                        {
                            return (long)d;
                        }
                        break;
                }
            }
            return null;
        }

        /// <summary>
        /// Bounds a value by Never, the largest integer a double represents exactly.
        /// </summary>
        private static bool IsSafe(double value) => Math.Abs(value) <= Never;

        /// <summary>
        /// The dead record a living tree leaves when razed at a moment: the plant's own
        /// fields bar its living state, dead and razed at once. Nothing when it leaves
        /// no trunk.
        /// </summary>
        public static JObject RazedTrunkRecord(JObject plant, long t, int growth, long rate, SiteData site)
        {
            // Builds a fresh object rather than changing the plant; every carried value is
            // deep-cloned, so the record shares no tokens with the living plant.
            var record = new JObject();
            foreach (JProperty property in plant.Properties())
            {
                string name = property.Name;
                // These living-state fields are dropped; every other field carries over unchanged.
                if (name != "anchor" && name != "growthAge" && name != "seeds"
                    && name != "seedProgress" && name != "seedDropAt" && name != "lifeEndsAt")
                {
                    record[property.Name] = property.Value.DeepClone();
                }
            }
            // growth comes from the caller and overrides the stored value, so the trunk test and
            // radius below use the stage at razing.
            record["growth"] = growth;
            record["diedAt"] = t;
            // decayRate is written only for the developer rate; without it DecayRateOf reads rate
            // 1.
            if (rate == DevDecayRate)
            {
                record["decayRate"] = rate;
            }
            // diedAt and razedAt are the same tick, so TimesOf gives Times whose every transition
            // is t.
            record["razedAt"] = t;
            // Checked on the finished record because LeavesTrunk and TrunkRadiusCm read its
            // growth, flags and host; a zero radius, as for a tree under 134 cm (height * 15 /
            // 1000 / 2 rounds to 0), leaves no record.
            if (!LeavesTrunk(record) || TrunkRadiusCm(record, site) <= 0)
            {
                return null;
            }
            return record;
        }

        /// <summary>
        /// The stump a kept dead tree leaves when released at a moment: no longer kept,
        /// razed then. Nothing when it is not kept, already razed, or leaves no trunk.
        /// </summary>
        public static JObject HeldStump(JObject plant, long t, SiteData site)
        {
            // Only a kept, not yet razed record that leaves a trunk can become a stump.
            if (!KeptDead(plant) || RazedAtOf(plant).HasValue || !LeavesTrunk(plant))
            {
                return null;
            }
            var record = new JObject();
            foreach (JProperty property in plant.Properties())
            {
                // Dropping keptDead and adding razedAt below makes TimesOf take its razed branch
                // for the copy.
                if (property.Name != "keptDead")
                {
                    record[property.Name] = property.Value.DeepClone();
                }
            }
            record["razedAt"] = t;
            // The same radius test as RazedTrunkRecord: a stump too thin to have a radius yields
            // nothing.
            if (TrunkRadiusCm(record, site) <= 0)
            {
                return null;
            }
            return record;
        }

        /// <summary>Whether a dead tree leaves a trunk: grown enough or superseding one, and on no host.</summary>
        public static bool LeavesTrunk(JObject plant) =>
            !NoTrunk(plant)
            && (((int?)plant?["growth"] ?? 1) >= TrunkMinStage || SupersededOf(plant) != null)
            && HostOf(plant) == null;

        /// <summary>
        /// Only a JSON boolean true counts; a string "true" or the number 1 leaves the flag off.
        /// </summary>
        private static bool NoTrunk(JObject plant) =>
            plant?["noTrunk"] is JValue { Type: JTokenType.Boolean } value && (bool)value;

        /// <summary>Whether a dead tree covers no hex at all.</summary>
        public static bool ClosesNoHex(JObject plant) => NoTrunk(plant);

        /// <summary>The trunk a plant grows on, or nothing.</summary>
        public static string HostOf(JObject plant) =>
            plant?["hostTrunk"]?.Type == JTokenType.String ? (string)plant["hostTrunk"] : null;

        /// <summary>The trunk a plant has superseded, or nothing.</summary>
        public static string SupersededOf(JObject plant) =>
            plant?["supersededTrunk"]?.Type == JTokenType.String ? (string)plant["supersededTrunk"] : null;

        /// <summary>The trunk record a plant stands on, or nothing.</summary>
        public static JObject TrunkBelow(JObject plant) => plant?["trunkBelow"] as JObject;

        /// <summary>The nurse log a plant grew from, or nothing.</summary>
        public static string NurseLogOf(JObject plant) =>
            plant?["nurseLog"]?.Type == JTokenType.String ? (string)plant["nurseLog"] : null;

        /// <summary>A dead tree's phase at a moment.</summary>
        public static Phase PhaseAt(Times times, long t)
        {
            // Razed wins at every tick, even one before the razing stamp.
            if (times.Razed)
            {
                return times.Trunk ? Phase.Trunk : Phase.Gone;
            }
            // The comparisons are half-open, so at exactly BareAt the tree is a snag and at
            // exactly GoneAt it is gone or a trunk; kept Times set GoneAt, and for a non-trunk
            // FallAt, to Never, so those stop at Log or Snag.
            if (t < times.BareAt)
            {
                return Phase.Dying;
            }
            if (t < times.FallAt)
            {
                return Phase.Snag;
            }
            if (t < times.GoneAt)
            {
                return Phase.Log;
            }
            return times.Trunk ? Phase.Trunk : Phase.Gone;
        }

        /// <summary>A phase's name in a record.</summary>
        public static string PhaseName(Phase phase)
        {
            // Gone is the default, so any value outside the enum also reads "gone".
            switch (phase)
            {
                case Phase.Dying:
                    return "dying";
                case Phase.Snag:
                    return "snag";
                case Phase.Log:
                    return "log";
                case Phase.Trunk:
                    return "trunk";
                default:
                    return "gone";
            }
        }

        /// <summary>How long a dead tree has lain as a log at a moment, in decay ms.</summary>
        public static long LogAgeMs(Times times, long t) =>
            Math.Max(0L, Math.Min(times.Held ? times.HeldLogMs : times.Life, times.DecayAge(t) - times.StandingMs));

        /// <summary>A log's age at a moment, in basis points of its life.</summary>
        public static long AgeBp(Times times, long t) => LogAgeMs(times, t) * 10000 / times.Life;

        /// <summary>
        /// A dead tree's decay class at a moment: 0 while standing, 1 to 5 as a log,
        /// 6 once gone or a trunk.
        /// </summary>
        public static int ClassAt(Times times, long t)
        {
            // Worked case for a fast, mesic log (life 105000 ms): a log age of 30000 ms is 30000 *
            // 10000 / 105000 = 2857 bp, past 2122 but short of 3833, so class 3.
            Phase phase = PhaseAt(times, t);
            if (phase == Phase.Dying || phase == Phase.Snag)
            {
                return 0;
            }
            if (phase == Phase.Gone || phase == Phase.Trunk)
            {
                return 6;
            }
            long bp = AgeBp(times, t);
            int cls = 1;
            // Starts at index 1 because index 0 is 0, and the last start passed wins as class i +
            // 1; a held log stops aging at KeptLogBp, the class 5 start, so it reaches class 5 and
            // stays there.
            for (int i = 1; i < ClassStartsBp.Length; i++)
            {
                if (bp >= ClassStartsBp[i])
                {
                    cls = i + 1;
                }
            }
            return cls;
        }

        /// <summary>
        /// The mass left of a dead tree at a moment, in basis points of the whole:
        /// all of it until it falls, then <see cref="MassLeftBp"/> interpolated over
        /// the log's life.
        /// </summary>
        public static long MassBp(Times times, long t)
        {
            // A standing tree keeps its whole mass; the log curve applies from the fall tick on.
            if (t < times.FallAt)
            {
                return 10000;
            }
            const long Segments = 16;
            // Splits the age into sixteenths: 2857 bp gives scaled 45712, index 4 and fraction
            // 5712, so 5326 - (5326 - 4374) * 5712 / 10000 = 5326 - 543 = 4783 bp left.
            long scaled = AgeBp(times, t) * Segments;
            long index = scaled / 10000;
            long fraction = scaled - 10000 * index;
            // LogAgeMs caps the age at the log's life, so index reaches 16 only at the very end;
            // that case returns the last entry, 502, because index + 1 would run past the table.
            if (index >= Segments)
            {
                return MassLeftBp[Segments];
            }
            return MassLeftBp[index] - (MassLeftBp[index] - MassLeftBp[index + 1]) * fraction / 10000;
        }

        /// <summary>
        /// The sound wood left of a dead tree at a moment, in basis points of the whole:
        /// all of it until it falls, then shares that rot away linearly by decay group
        /// and site wetness.
        /// </summary>
        public static long SoundBp(Times times, long t)
        {
            // Linear share left of one part: share * (ms - age) / ms, floored at 0 once age
            // reaches ms, e.g. Part(10000, 15000, 6000) = 6000; a zero share or span gives 0
            // without dividing.
            long Part(long share, long ms, long age) =>
                share <= 0 || ms <= 0 ? 0 : share * Math.Max(0L, ms - age) / ms;

            // A standing tree is all sound wood.
            if (t < times.FallAt)
            {
                return 10000;
            }
            long age = LogAgeMs(times, t);
            // Only dry doubles the rot spans; wet and mesic share the shorter ones.
            bool dry = times.Wetness == "dry";
            switch (times.Group)
            {
                case "slow":
                    // A slow log has two parts: 4000 bp that rot within 15000 ms and 6000 bp that
                    // rot over 150000 ms, or 225000 ms when dry; at age 15000 on a mesic site 0 +
                    // 6000 * 135000 / 150000 = 5400 bp remain.
                    return Part(4000, 15000, age) + Part(6000, dry ? 225000 : 150000, age);
                case "medium":
                    // A medium log rots wholly within 15000 ms, or 30000 ms when dry.
                    return Part(10000, dry ? 30000 : 15000, age);
                default:
                    // Fast and any other group rot within 7500 ms, or 15000 ms when dry.
                    return Part(10000, dry ? 15000 : 7500, age);
            }
        }

        /// <summary>
        /// The wood, in tenths, that razing a dead tree yields at a moment: the sound
        /// wood and the rotten wood. Nothing for a razed, gone or ground-cover record.
        /// </summary>
        public static (long Sound, long Rotten) Raze(
            JObject plant, SpeciesCatalog.Entry entry, IReadOnlyDictionary<string, long> values, string siteId, long t)
        {
            // Nothing for an already razed record, a gone one, a species with no catalog entry or
            // ground cover.
            Times times = TimesOf(plant, siteId);
            if (RazedAtOf(plant).HasValue || PhaseAt(times, t) == Phase.Gone || entry == null || entry.isGroundCover)
            {
                return (0, 0);
            }
            // Total wood in tenths from the growth stage and wood height; growth is cast straight
            // to int here, so the record must carry it.
            long wood = Materials.WoodTenths((int)plant["growth"], Materials.WoodHeightCm(plant, entry), values);
            long sound = SoundBp(times, t);
            long mass = MassBp(times, t);
            // Sound wood first, then rotten as the mass that is not sound, floored at 0 when sound
            // exceeds mass; e.g. wood 200, sound 6000 and mass 7896 give (120, 37).
            return (wood * sound / 10000, wood * Math.Max(0L, mass - sound) / 10000);
        }

        /// <summary>The bearing a plant falls along, in sixty-fourths of a circle, hashed from its id.</summary>
        public static int Bearing(string plantId)
        {
            // A 32-bit FNV-1a pass over the prefixed id, then a final mixing step, all in wrapping
            // unsigned arithmetic; the low six bits give a bearing from 0 to 63, so the same id
            // always falls the same way.
            uint hash = 2166136261u;
            // Changing the prefix or any constant turns every stored tree's fall line, and so its
            // footprint and the logs found over each hex.
            string text = "fall-v1:" + plantId;
            for (int i = 0; i < text.Length; i++)
            {
                hash = (hash ^ text[i]) * 16777619u;
            }
            hash = (hash ^ (hash >> 16)) * 2246822507u;
            hash = (hash ^ (hash >> 13)) * 3266489909u;
            return (int)((hash ^ (hash >> 16)) & 63);
        }

        /// <summary>A bearing's unit direction, in basis points per axis.</summary>
        public static (long X, long Z) Direction(int bearing)
        {
            // The top two bits are the quadrant and the low four the step in sixteenths of a
            // quarter; bearing 0 points to -Z and bearings turn toward +X, e.g. bearing 20 is
            // quadrant 1, step 4, giving (9239, 3827), and bearing 16 gives (10000, 0).
            int quadrant = bearing >> 4;
            int step = bearing & 15;
            long sin = QuarterSines[step];
            // The cosine is the sine of the complementary step; step 0 reads index 16, which is
            // why the table holds 17 entries.
            long cos = QuarterSines[16 - step];
            switch (quadrant)
            {
                case 0:
                    return (sin, -cos);
                case 1:
                    return (cos, sin);
                case 2:
                    return (-sin, cos);
                default:
                    return (-cos, -sin);
            }
        }

        /// <summary>A plant's height at a stage, in cm, capped at <see cref="MaxLogLengthCm"/>.</summary>
        public static long HeightCm(JObject plant, int stage, SiteData site)
        {
            (double, double)? shape = ForestShade.TreeShape(plant, stage, site);
            // No shape, or a height that is not positive, gives 0; the negated comparison also
            // rejects NaN.
            if (shape == null || !(shape.Value.Item2 > 0))
            {
                return 0;
            }
            // The shape's height times 100, floored: 12.345 gives 1234 cm, and anything past 5000
            // cm is held at 5000.
            return Math.Min(MaxLogLengthCm, (long)Math.Floor(shape.Value.Item2 * 100));
        }

        /// <summary>A dead tree's log length in cm: its height at its growth.</summary>
        public static long LengthCm(JObject plant, SiteData site) =>
            HeightCm(plant, (int?)plant["growth"] ?? 1, site);

        /// <summary>A plant's stem radius at a stage, in cm.</summary>
        public static long StemRadiusCm(JObject plant, int stage, SiteData site) =>
            HeightCm(plant, stage, site) * StemRadiusPerMille / 1000;

        /// <summary>A trunk's radius in cm: half its stem's.</summary>
        public static long TrunkRadiusCm(JObject plant, SiteData site) =>
            StemRadiusCm(plant, (int?)plant["growth"] ?? 1, site) / 2;

        /// <summary>Whether a dead tree is a trunk at a moment.</summary>
        public static bool IsTrunk(JObject plant, string siteId, long t) =>
            IsDead(plant) && PhaseAt(TimesOf(plant, siteId), t) == Phase.Trunk;

        /// <summary>Every standing trunk of a state.</summary>
        public static IEnumerable<JObject> Trunks(JToken state, string siteId, long t) =>
            DeadTrees(state).Where(plant => IsTrunk(plant, siteId, t));

        /// <summary>
        /// Whether a dead tree that leaves a trunk is a stump at a moment: lying as a
        /// log or a trunk.
        /// </summary>
        public static bool IsStump(JObject plant, string siteId, long t)
        {
            // A living record is never a stump.
            if (!IsDead(plant))
            {
                return false;
            }
            Times times = TimesOf(plant, siteId);
            Phase phase = PhaseAt(times, t);
            // A razed trunk-leaving record reads Trunk at once, and a held log reads Log, so a
            // kept trunk-leaving tree counts as a stump while it lies.
            return times.Trunk && (phase == Phase.Log || phase == Phase.Trunk);
        }

        /// <summary>Every stump of a state.</summary>
        public static IEnumerable<JObject> StumpsOf(JToken state, string siteId, long t) =>
            DeadTrees(state).Where(plant => IsStump(plant, siteId, t));

        /// <summary>
        /// A null id matches nothing, so passing no exceptId excludes no record.
        /// </summary>
        private static bool IsRecord(JObject plant, string id) =>
            id != null && plant?["id"] is JValue { Type: JTokenType.String } value && (string)value == id;

        /// <summary>
        /// Whether any dead tree that covers a hex and is not a trunk remains at a
        /// moment, except the named one.
        /// </summary>
        public static bool StandingDead(JToken state, string siteId, long t, string exceptId = null) =>
            DeadTrees(state).Any(plant => !IsRecord(plant, exceptId)
                                          && !ClosesNoHex(plant)
                                          && PhaseAt(TimesOf(plant, siteId), t) != Phase.Trunk);

        /// <summary>The tree a trunk hosts, or nothing.</summary>
        public static JObject HostedBy(JToken state, string trunkId) =>
            SiteRules.Entries(state)
                .Where(e => e.Kind == "tree" && HostOf(e.Plant) == trunkId)
                .Select(e => e.Plant).FirstOrDefault();

        /// <summary>Every dead tree that may be razed: hosting no tree and holding no item.</summary>
        public static IEnumerable<JObject> RazableDeadTrees(JToken state) =>
            DeadTrees(state).Where(plant => HostedBy(state, (string)plant["id"]) == null
                                            && !StumpHoldsItem(state, (string)plant["id"]));

        /// <summary>Whether a decor item stands on a stump.</summary>
        public static bool StumpHoldsItem(JToken state, string trunkId) =>
            state?["decor"]?["items"] is JArray items
            && items.OfType<JObject>().Any(item => (string)item["stump"] == trunkId);

        /// <summary>A stump's top radius: its stem's radius, never below <see cref="StumpTopMinCm"/>.</summary>
        public static long StumpTopRadiusCm(JObject plant, SiteData site) =>
            Math.Max(StumpTopMinCm, StemRadiusCm(plant, (int?)plant["growth"] ?? 1, site));

        /// <summary>The stumps that host no tree.</summary>
        public static IEnumerable<JObject> FreeTrunks(JToken state, string siteId, long t) =>
            StumpsOf(state, siteId, t).Where(trunk => HostedBy(state, (string)trunk["id"]) == null);

        /// <summary>Whether a species is a woody stem at all.</summary>
        public static bool Woody(SpeciesCatalog.Entry entry) =>
            entry?.form == "tree" || entry?.form == "shrub" || entry?.form == "spreading-shrub" || entry?.form == "palm";

        /// <summary>Whether a species grows a main stem: a tree or a palm.</summary>
        public static bool TrunkForm(SpeciesCatalog.Entry entry) =>
            entry?.form == "tree" || entry?.form == "palm";

        /// <summary>Whether a living woody plant has outgrown the trunk it stands on, once that is no log.</summary>
        public static bool Replaced(JObject trunk, JObject plant, int stage, SpeciesCatalog catalog, SiteData site, string siteId, long t) =>
            PhaseAt(TimesOf(trunk, siteId), t) != Phase.Log
            && Woody(catalog?.Get((string)plant["species"]))
            && StemRadiusCm(plant, stage, site) > TrunkRadiusCm(trunk, site);

        /// <summary>The record's foot in cm, zero when it has none.</summary>
        public static long FootCm(JObject plant) =>
            plant?["footCm"]?.Type == JTokenType.Integer ? (long)plant["footCm"]! : 0L;

        /// <summary>
        /// The ground cut's height for a log: <see cref="StumpCutCm"/> at most, a share
        /// of a shorter log.
        /// </summary>
        public static long StumpCutOf(JObject plant, SiteData site) =>
            Math.Min(StumpCutCm, (LengthCm(plant, site) * StumpSharePercent) / 100);

        /// <summary>The top of a stump in cm: the foot and the cut above it.</summary>
        public static long StumpTopCm(JObject plant, SiteData site) =>
            Math.Min(MaxLogLengthCm, FootCm(plant) + StumpCutOf(plant, site));

        /// <summary>A plant's exact foot: its hex plus its own offset from the hex centre, in meters.</summary>
        public static (double X, double Z) Base(SiteData.Cell cell, JObject plant) =>
            (cell.ExactX + ((double?)plant["position"]?["x"] ?? 0),
             cell.ExactZ + ((double?)plant["position"]?["z"] ?? 0));

        /// <summary>A point <paramref name="s"/> centimetres along a direction from an origin.</summary>
        public static (double X, double Z) PointAt(
            (double X, double Z) origin, (long X, long Z) dir, long s) =>
            (origin.X + dir.X * s / 1000000.0, origin.Z + dir.Z * s / 1000000.0);

        private static readonly ConditionalWeakTable<SiteData, Dictionary<string, double>> spacings =
            new ConditionalWeakTable<SiteData, Dictionary<string, double>>();

        /// <summary>
        /// The square of a hex center's nearest neighbor's distance, clamped to
        /// <see cref="MaxSpacingSq"/> — memoized per site.
        /// </summary>
        private static double NeighborSpacing(SiteData site, SiteData.Cell cell)
        {
            // The weak table ties each cache to its SiteData, so the cache lives only as long as
            // the site; the lock makes the lookup and the fill one step across threads.
            Dictionary<string, double> cache = spacings.GetValue(site, _ => new Dictionary<string, double>(StringComparer.Ordinal));
            lock (cache)
            {
                if (cache.TryGetValue(cell.index, out double clamped))
                {
                    return clamped;
                }
                // A cell whose neighbors are absent or not in CellsByIndex keeps infinity and is
                // clamped to 64 below.
                double nearest = double.PositiveInfinity;
                foreach (string name in cell.neighbors ?? new List<string>())
                {
                    if (site.CellsByIndex != null && site.CellsByIndex.TryGetValue(name, out SiteData.Cell neighbor))
                    {
                        double dx = neighbor.ExactX - cell.ExactX;
                        double dz = neighbor.ExactZ - cell.ExactZ;
                        nearest = Math.Min(nearest, dx * dx + dz * dz);
                    }
                }
                // Neighbors 10 m away give 100, clamped to 64; neighbors 5 m away give 25.
                return cache[cell.index] = Math.Min(nearest, MaxSpacingSq);
            }
        }

        /// <summary>
        /// The hex nearest a point, or nothing when the point lies too far from that
        /// hex's centre. An exact tie goes to the ordinally first index.
        /// </summary>
        public static string HexAt(SiteData site, double x, double z)
        {
            // Candidates are the cells CellsNear returns within the largest cell offset plus the 2
            // m margin; none found means no hex.
            SiteData.Cell best = null;
            double bestSq = double.PositiveInfinity;
            foreach (SiteData.Cell cell in CrownSpace.CellsNear(
                site, x, z, CrownSpace.MaxCellOffset(site) + SearchMargin))
            {
                double dx = cell.ExactX - x;
                double dz = cell.ExactZ - z;
                double sq = dx * dx + dz * dz;
                // On an exact tie the ordinally smaller index wins, so the answer does not depend
                // on the order CellsNear returns.
                if (sq < bestSq || (sq == bestSq && string.CompareOrdinal(cell.index, best.index) < 0))
                {
                    best = cell;
                    bestSq = sq;
                }
            }
            // Accepts the nearest hex only when the squared distance is at most 1.21 / 3 of its
            // neighbor spacing squared; with spacing 64 the point must lie within about 5.08 m of
            // the centre.
            return best != null
                   && 3.0 * bestSq <= 1.21 * NeighborSpacing(site, best)
                ? best.index : null;
        }

        /// <summary>The memo of dead trees' footprints, per site.</summary>
        private static readonly ConditionalWeakTable<SiteData, Dictionary<string, IReadOnlyList<string>>> footprints =
            new ConditionalWeakTable<SiteData, Dictionary<string, IReadOnlyList<string>>>();

        /// <summary>A dead tree's covered hexes: its own hex plus every hex along its fallen line.</summary>
        public static IReadOnlyList<string> Footprint(SiteData site, string hex, JObject plant)
        {
            // An unknown hex, or a site with no cell map, yields an empty list, not even the hex
            // itself.
            if (site?.CellsByIndex == null || !site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell))
            {
                return Array.Empty<string>();
            }
            long length = LengthCm(plant, site);
            string id = (string)plant["id"];
            // The memo key: every input the set depends on.
            string key = $"{hex}|{id}|{(double?)plant["position"]?["x"] ?? 0:R}|{(double?)plant["position"]?["z"] ?? 0:R}|{length}";
            // Memo per site with the same weak-table pattern as the spacings.
            Dictionary<string, IReadOnlyList<string>> cache =
                footprints.GetValue(site, _ => new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal));
            lock (cache)
            {
                // The lock is released while the footprint is computed, so two threads may compute
                // the same key; both build the same list and the later store stands.
                if (cache.TryGetValue(key, out IReadOnlyList<string> memoized))
                {
                    return memoized;
                }
            }

            // Ordinal sorting deduplicates and orders the result, and the tree's own hex is always
            // in it even when no sample lands there.
            var set = new SortedSet<string>(StringComparer.Ordinal) { hex };
            (double x, double z) origin = Base(cell, plant);
            (long x, long z) dir = Direction(Bearing(id));
            // Samples every 50 cm from the foot to the tip, the last sample clamped to the length:
            // a 120 cm log gives steps 3 and samples at 0, 50, 100 and 120 cm; a zero-length log
            // samples only the foot.
            for (long s = 0, steps = (length + PieceCm - 1) / PieceCm; s <= steps; s++)
            {
                (double x, double z) point = PointAt(origin, dir, Math.Min(PieceCm * s, length));
                // A sample too far from every hex centre gives null and adds nothing.
                string owner = HexAt(site, point.x, point.z);
                if (owner != null)
                {
                    set.Add(owner);
                }
            }
            List<string> list = set.ToList();
            lock (cache)
            {
                // Each site holds at most 4096 keys; because the key includes position and length,
                // a changed record gets a new key rather than an outdated footprint.
                if (cache.Count >= 4096)
                {
                    // Drained when full and recomputed by need.
                    cache.Clear();
                }
                cache[key] = list;
            }
            return list;
        }

        /// <summary>Every dead tree of a state, non-objects skipped.</summary>
        public static IEnumerable<JObject> DeadTrees(JToken state)
        {
            // A missing or non-array deadTrees gives an empty sequence; otherwise the sequence is
            // read lazily over the array itself.
            return state?["deadTrees"] is not JArray array ? Enumerable.Empty<JObject>() : array.OfType<JObject>();
        }

        /// <summary>Whether a record is dead: it carries a non-null diedAt.</summary>
        public static bool IsDead(JToken plant) =>
            plant is JObject link && link["diedAt"] is var died && died != null && died.Type != JTokenType.Null;

        /// <summary>
        /// Whether a mapped plant may die: a pre-existing invasive one under exactly
        /// one canopy.
        /// </summary>
        public static bool MappedCanDie(JObject plant, string status) =>
            (bool?)plant?["preExisting"] == true && status == "invasive"
            && plant["canopyIds"] is JArray canopies && canopies.Count == 1;

        /// <summary>The canopy a plant belongs to, or nothing.</summary>
        public static string CanopyOf(JObject plant) =>
            plant?["canopyId"]?.Type == JTokenType.String ? (string)plant["canopyId"] : null;

        /// <summary>The world tick the rules read records at.</summary>
        public static long RuleTime(JObject world) => WorldAnchors.StepTime(world);

        /// <summary>
        /// Weak-keyed on the entry, so each copied array lives as long as its entry, and a new
        /// entry gets a fresh copy.
        /// </summary>
        private static readonly ConditionalWeakTable<WorldCells.Entry, JObject[]> deadByEntry =
            new ConditionalWeakTable<WorldCells.Entry, JObject[]>();

        /// <summary>
        /// A world hex's dead trees, copied once from the entry's leaf and memoized per
        /// entry. A leaf that may have none allocates nothing.
        /// </summary>
        public static IReadOnlyList<JObject> DeadTreesAt(JToken world, string id)
        {
            WorldCells.Entry cell = WorldCells.EntryOf(world, id);
            if (cell != null)
            {
                // The leaf's flag short-circuits the read: when it is false no array is built or
                // memoized.
                if (!cell.Leaf.MayHaveDeadTrees)
                {
                    return Array.Empty<JObject>();
                }
                // The copy is made once per entry and then returned as is, so later changes to the
                // leaf's array are not seen through the same entry.
                return deadByEntry.GetValue(cell, e => CopyDeadTrees(e.Leaf.Leaf));
            }
            // An id without an entry: read from the world's hex directly.
            return CopyDeadTrees(WorldCells.Hex(world, id));
        }

        /// <summary>
        /// Whether <see cref="DeadTreesAt"/> could return a record. For a new leaf the
        /// leaf's own flag answers; otherwise the records are read.
        /// </summary>
        public static bool MayHaveDeadTreesAt(JToken world, string id)
        {
            // For a new leaf its flag is trusted without reading records; otherwise, including an
            // id with no entry, DeadTreesAt is called, which also fills its memo.
            WorldCells.Entry cell = WorldCells.EntryOf(world, id);
            WorldPublisher.Hex hex = cell?.Leaf;
            return hex is { LeafIsNew: true }
                ? hex.MayHaveDeadTrees
                : DeadTreesAt(world, id).Count > 0;
        }

        /// <summary>The memo of each world hex's raised trees, per entry.</summary>
        private static readonly ConditionalWeakTable<WorldCells.Entry, JObject[]> raisedByEntry =
            new ConditionalWeakTable<WorldCells.Entry, JObject[]>();

        /// <summary>
        /// A world hex's raised trees: those with a foot or a trunk below them, copied
        /// once from the entry's leaf and memoized per entry.
        /// </summary>
        public static IReadOnlyList<JObject> RaisedTreesAt(JToken world, string id)
        {
            // Mirrors DeadTreesAt, gated by the leaf's raised-tree flag.
            WorldCells.Entry cell = WorldCells.EntryOf(world, id);
            if (cell != null)
            {
                if (!cell.Leaf.MayHaveRaisedTrees)
                {
                    return Array.Empty<JObject>();
                }
                return raisedByEntry.GetValue(cell, e => CopyRaisedTrees(e.Leaf.Leaf));
            }
            return CopyRaisedTrees(WorldCells.Hex(world, id));
        }

        /// <summary>The maximum centre distance (m) between hexes that could overlap at all.</summary>
        private static double Reach(SiteData site) =>
            50.0 + 2.0 * CrownSpace.MaxCellOffset(site) + SearchMargin;

        /// <summary>The hexes whose dead trees could reach a hex.</summary>
        public static IEnumerable<SiteData.Cell> HexesInReach(SiteData site, SiteData.Cell cell) =>
            CrownSpace.CellsNear(site, cell.ExactX, cell.ExactZ, Reach(site));

        /// <summary>The possible-overlap distance of one site.</summary>
        public static double LogReach(SiteData site) => Reach(site);

        /// <summary>Whether two hex centres lie within a distance of each other.</summary>
        public static bool InReach(SiteData.Cell a, SiteData.Cell b, double reach)
        {
            // Compares squared distances, so no square root is taken.
            double dx = a.ExactX - b.ExactX;
            double dz = a.ExactZ - b.ExactZ;
            return dx * dx + dz * dz <= reach * reach;
        }

        /// <summary>Whether a species may grow on a nurse log.</summary>
        public static bool NurseSpecies(string speciesId) =>
            speciesId != null && Array.IndexOf(NurseSpeciesIds, speciesId) >= 0;

        /// <summary>The species that may grow on a nurse log, ordered.</summary>
        public static readonly string[] NurseSpeciesIds =
        {
            "antidesma-sp", "ilex-anomala", "metrosideros-polymorpha",
            "psychotria-hawaiiensis", "psychotria-sp",
        };

        /// <summary>The age, in basis points of a log's life, from which a log is a seedbed.</summary>
        public static readonly long SeedbedFromBp = ClassStartsBp[2];

        /// <summary>The age, in basis points of a log's life, until which a log is a seedbed.</summary>
        public static readonly long SeedbedUntilBp = ClassStartsBp[4];

        /// <summary>
        /// Whether a dead tree may take a seed at a moment: on a wet site, covering a
        /// hex, lying as a log, and aged within the seedbed's span.
        /// </summary>
        public static bool Seedbed(JObject plant, string siteId, long t)
        {
            // Only wet sites have seedbeds, and a record that covers no hex never is one.
            if (Wetness(siteId) != "wet" || ClosesNoHex(plant))
            {
                return false;
            }
            Times times = TimesOf(plant, siteId);
            if (PhaseAt(times, t) != Phase.Log)
            {
                return false;
            }
            // The span runs from the class 3 start, 2122 bp inclusive, to the class 5 start, 6523
            // bp exclusive; a held log stops being a seedbed once it reaches its 6523 bp cap.
            long bp = AgeBp(times, t);
            return bp >= SeedbedFromBp && bp < SeedbedUntilBp;
        }

        /// <summary>
        /// A log's top in cm at <paramref name="s"/> cm from its foot: its stem's
        /// diameter, tapering to 0 at its tip.
        /// </summary>
        public static long LogTopCm(JObject plant, long s, SiteData site)
        {
            // Full stem diameter at the foot, tapering linearly: a 2000 cm log with radius 30 has
            // a top of 60 at s = 0, 30 at s = 1000, and 0 from the tip onward.
            long length = LengthCm(plant, site);
            return length <= 0 ? 0 : 2 * StemRadiusCm(plant, (int?)plant["growth"] ?? 1, site) * Math.Max(0, length - s) / length;
        }

        /// <summary>
        /// The log lying over a hex at a moment, except the named one, or nothing.
        /// </summary>
        public static JObject LogOver(JToken world, SiteData site, string hex, long t, string exceptId = null)
        {
            // An unknown hex or a site without a cell map finds no log.
            if (site?.CellsByIndex == null || !site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell))
            {
                return null;
            }
            // Every hex whose dead trees could reach this one.
            foreach (string name in Owners(world, site, cell))
            {
                foreach (JObject plant in DeadTreesAt(world, name))
                {
                    // Returns the first match in ordinal owner order and then array order, so
                    // repeated calls agree.
                    if (!IsRecord(plant, exceptId) && !ClosesNoHex(plant)
                        && PhaseAt(TimesOf(plant, site.siteId), t) == Phase.Log
                        && Footprint(site, name, plant).Contains(hex))
                    {
                        return plant;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The log over a hex that a stump standing there touches at a moment: the
        /// log's line comes within the stump's top radius plus the log's stem radius
        /// of the stump's foot.
        /// </summary>
        public static JObject LogOverStump(JToken world, SiteData site, string hex, JObject host, long t)
        {
            // No host, no cell map or an unknown hex finds no log.
            if (host == null || site?.CellsByIndex == null
                || !site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell))
            {
                return null;
            }
            (double x, double z) hostBase = Base(cell, host);
            double bx = hostBase.x;
            double bz = hostBase.z;
            // The stump's top radius, never below 16 cm.
            long radius = StumpTopRadiusCm(host, site);
            // The host's own id is excluded so a stump's own record never matches as the log
            // touching it.
            string hostId = (string)host["id"];
            // Every hex whose dead trees could reach this one.
            foreach (string name in Owners(world, site, cell))
            {
                foreach (JObject plant in DeadTreesAt(world, name))
                {
                    if (!IsRecord(plant, hostId)
                        && !ClosesNoHex(plant)
                        && PhaseAt(TimesOf(plant, site.siteId), t) == Phase.Log
                        && Footprint(site, name, plant).Contains(hex)
                        && site.CellsByIndex.TryGetValue(name, out SiteData.Cell logCell))
                    {
                        (double x, double z) @base = Base(logCell, plant);
                        // The log's foot in meters, from its own owner hex and offset.
                        double ex = @base.x;
                        double ez = @base.z;
                        (long x, long z) dir = Direction(Bearing((string)plant["id"]));
                        // Log length converted from cm to meters.
                        double length = LengthCm(plant, site) / 100.0;
                        // Projects the stump's foot onto the log's line; dir is in basis points,
                        // so the dot product / 10000 is meters along, clamped to 0 and the length
                        // so the nearest point lies on the log.
                        double along = Math.Min(length, Math.Max(0.0, ((bx - ex) * dir.x + (bz - ez) * dir.z) / 10000.0));
                        // nx and nz are the offset from that nearest point on the log to the
                        // stump's foot.
                        double nx = bx - (ex + dir.x * along / 10000.0);
                        double nz = bz - (ez + dir.z * along / 10000.0);
                        // The touch distance in meters, e.g. a 16 cm stump top and a 30 cm log
                        // stem touch when the gap is within 0.46 m.
                        double reach = (radius + StemRadiusCm(plant, (int?)plant["growth"] ?? 1, site)) / 100.0;
                        if (nx * nx + nz * nz <= reach * reach)
                        {
                            return plant;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>Like <see cref="LogOver(JToken,SiteData,string,long,string)"/>, also the earliest change time.</summary>
        public static JObject LogOver(JToken world, SiteData site, string hex, long t, out long changesAt)
        {
            // long.MaxValue means nothing covering the hex will change.
            changesAt = long.MaxValue;
            if (site?.CellsByIndex == null || !site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell))
            {
                return null;
            }
            JObject found = null;
            // Every hex whose dead trees could reach this one.
            foreach (string name in Owners(world, site, cell))
            {
                foreach (JObject plant in DeadTreesAt(world, name))
                {
                    // A record that covers no hex is skipped before its timings are built.
                    if (ClosesNoHex(plant))
                    {
                        continue;
                    }
                    Times times = TimesOf(plant, site.siteId);
                    Phase phase = PhaseAt(times, t);
                    // Gone and trunk records never change again, so they add no time.
                    if (phase == Phase.Gone || phase == Phase.Trunk || !Footprint(site, name, plant).Contains(hex))
                    {
                        continue;
                    }
                    // A standing tree whose fall line covers the hex changes the answer when it
                    // falls; a log changes it when gone, and a kept tree's Never stamp leaves the
                    // minimum as it was.
                    if (phase != Phase.Log)
                    {
                        changesAt = Math.Min(changesAt, times.FallAt);
                    }
                    else
                    {
                        changesAt = Math.Min(changesAt, times.GoneAt);
                        // Unlike the other overload, every owner is walked to the end so changesAt
                        // sees every candidate; found keeps the first log in walk order.
                        found ??= plant;
                    }
                }
            }
            return found;
        }

        /// <summary>The hexes in reach of a hex that hold dead trees.</summary>
        private static IReadOnlyList<string> Owners(JToken world, SiteData site, SiteData.Cell cell)
        {
            // The list is allocated only once a hex with dead trees is found; otherwise the shared
            // empty array returns.
            List<string> owners = null;
            foreach (SiteData.Cell near in HexesInReach(site, cell))
            {
                // DeadTreesAt memoizes per entry, so repeated owner scans read copies rather than
                // the JSON.
                if (DeadTreesAt(world, near.index).Count > 0)
                {
                    (owners ??= new List<string>()).Add(near.index);
                }
            }
            if (owners == null)
            {
                return Array.Empty<string>();
            }
            // Ordinal name order, so every caller walks the owners the same way.
            owners.Sort(StringComparer.Ordinal);
            return owners;
        }

        /// <summary>
        /// The death time that puts a dead tree at the start of its current decay stage
        /// at <paramref name="t"/>: standing, a decay class, or the end of its log life
        /// when past the last class. Nothing for a trunk, or past the last class for a
        /// record that leaves no trunk.
        /// </summary>
        public static long? DiedAtForNext(JObject plant, string siteId, long t) =>
            DiedAtForNext(TimesOf(plant, siteId), t);

        /// <summary>The same for a bare species, its rate a parameter of its own.</summary>
        public static long? DiedAtForNext(
            string speciesId, long diedAt, string siteId, long t, long rate, bool trunk = false) =>
            DiedAtForNext(TimesOf(speciesId, diedAt, siteId, rate, trunk), t);

        /// <summary>
        /// Back-dates the death so that the decay age at t reaches the start of the following
        /// stage: t - diedAt must be ceil(ms / rate) ticks.
        /// </summary>
        private static long? DiedAtForNext(Times times, long t)
        {
            long rate = times.Rate;
            Phase phase = PhaseAt(times, t);
            if (phase is Phase.Dying or Phase.Snag)
            {
                // Standing: the new death puts FallAt exactly at t, so the tree lies as a class 1
                // log then; for a fast, mesic tree at rate 1 that is t - 206250.
                return t - CeilDiv(times.StandingMs, rate);
            }
            if (phase == Phase.Trunk)
            {
                return null;
            }
            int cls = ClassAt(times, t);
            // Class 5 is the last log class: a trunk-leaving tree is sent to the end of its log
            // life and is a trunk at t; any other gets nothing.
            if (cls >= 5)
            {
                return times.Trunk ? t - CeilDiv(times.StandingMs + times.Life, rate) : null;
            }
            // ClassStartsBp[cls] is the start of class cls + 1, rounded up in ms; for a fast,
            // mesic class 2 log, 2122 * 105000 / 10000 = 22281 ms plus 206250 gives 228531, and at
            // rate 10 diedAt = t - 22854, which reads 2122 bp, class 3.
            return t - CeilDiv(times.StandingMs + (ClassStartsBp[cls] * times.Life + 9999) / 10000, rate);
        }

        /// <summary>
        /// A missing or empty array returns the shared empty array; otherwise a new array of the
        /// same JObject instances, with non-objects dropped.
        /// </summary>
        internal static JObject[] CopyDeadTrees(JToken state)
        {
            if (!(state?["deadTrees"] is JArray array) || array.Count <= 0)
            {
                return Array.Empty<JObject>();
            }
            return array.OfType<JObject>().ToArray();
        }

        /// <summary>
        /// Keeps only trees raised off the ground: a positive foot or a trunkBelow object.
        /// </summary>
        internal static JObject[] CopyRaisedTrees(JToken state)
        {
            if (!(state?["plants"]?["trees"] is JArray array) || array.Count <= 0)
            {
                return Array.Empty<JObject>();
            }
            return array.OfType<JObject>()
                .Where(plant => FootCm(plant) > 0 || TrunkBelow(plant) != null)
                .ToArray();
        }

        /// <summary>A dead tree's timings, all in ticks, and the facts they derive from.</summary>
        public readonly struct Times
        {
            public readonly string Group;
            public readonly string Wetness;
            /// <summary>
            /// The log's life in decay ms, not scaled by the rate.
            /// </summary>
            public readonly long Life;
            /// <summary>
            /// Decay ms per tick; every tick stamp divides a decay age by it, rounding up.
            /// </summary>
            public readonly long Rate;
            public readonly long DiedAt;
            /// <summary>
            /// BareAt, FallAt and GoneAt are absolute ticks, in that order for an unrazed tree.
            /// </summary>
            public readonly long BareAt;
            public readonly long FallAt;
            public readonly long GoneAt;
            /// <summary>
            /// Whether the tree leaves a trunk; for kept Times it equals Held.
            /// </summary>
            public readonly bool Trunk;
            public readonly bool Razed;
            /// <summary>
            /// Set only by Kept for a tree that leaves no trunk and so stands for good.
            /// </summary>
            public readonly bool Stands;
            /// <summary>
            /// Set only by Kept for a trunk-leaving tree; LogAgeMs and LogEndAt cap the log's decay
            /// by it.
            /// </summary>
            public readonly bool Held;

            public Times(string group, string wetness, long life, long diedAt, long rate = 1, bool trunk = false)
            {
                Group = group;
                Wetness = wetness;
                Life = life;
                Rate = rate;
                DiedAt = diedAt;
                // A slow, mesic tree has life 750000 and stands 180000 + 187500 = 367500 ms; at
                // rate 10 from diedAt 0 it is bare at 18000, falls at 36750 and is gone at 111750.
                long standing = DyingMs + life / 4;
                // Each stamp is rounded up from diedAt on its own, so rounding never accumulates
                // between transitions.
                BareAt = diedAt + CeilDiv(DyingMs, rate);
                FallAt = diedAt + CeilDiv(standing, rate);
                GoneAt = diedAt + CeilDiv(standing + life, rate);
                Trunk = trunk;
                Razed = false;
                Stands = false;
                Held = false;
            }

            private Times(Times times, bool held)
            {
                Group = times.Group;
                Wetness = times.Wetness;
                Life = times.Life;
                Rate = times.Rate;
                DiedAt = times.DiedAt;
                BareAt = times.BareAt;
                // A held tree still falls at its usual time but never goes; a tree standing for
                // good never falls.
                FallAt = held ? times.FallAt : Never;
                GoneAt = Never;
                // Kept passes times.Trunk as held, so a kept tree keeps its trunk flag.
                Trunk = held;
                Razed = false;
                Stands = !held;
                Held = held;
            }

            /// <summary>
            /// A kept dead tree's timings: one that leaves a trunk falls and is held as
            /// a log; any other stands for good.
            /// </summary>
            public static Times Kept(Times times) => new Times(times, times.Trunk);

            /// <summary>A razed dead tree's timings: every transition at the razing.</summary>
            public Times(Times times, long razedAt)
            {
                Group = times.Group;
                Wetness = times.Wetness;
                Life = times.Life;
                Rate = times.Rate;
                DiedAt = times.DiedAt;
                // All three at the razing tick: PhaseAt returns on Razed before reading them, but
                // FallAt still decides when MassBp and SoundBp leave their standing values.
                BareAt = FallAt = GoneAt = razedAt;
                Trunk = times.Trunk;
                Razed = true;
                Stands = false;
                Held = false;
            }

            /// <summary>How long the tree stands before it falls, in decay ms.</summary>
            public long StandingMs => DyingMs + Life / 4;

            /// <summary>The decay ms passed at a tick.</summary>
            public long DecayAge(long t) => (t - DiedAt) * Rate;

            /// <summary>The tick at which a decay age is reached.</summary>
            public long At(long age) => DiedAt + CeilDiv(Math.Max(0L, age), Rate);

            /// <summary>When the log's life ends.</summary>
            public long LogEndAt => Held ? At(StandingMs + Life) : GoneAt;

            /// <summary>How long a held log decays, in decay ms.</summary>
            public long HeldLogMs => CeilDiv(KeptLogBp * Life, 10000);
        }
    }
}
