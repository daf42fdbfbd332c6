/*
 * Turns a site's "ambientAnimals" JSON block into one object that the animal behaviour reads: the
 * dog's spots and links, chicken ranges grouped into named flocks, fixed flocks with their own
 * counts, wall visits and cover bands. Load finds the site's overrides file and passes the parsed
 * document to FromJson. FromJson reads the dog first and the chickens second, so every chicken
 * check sees the final hasDog. The chicken readers run in a fixed order: the ranges fill
 * chickenFlocks, ReadFixedFlocks checks its names against that list, the counts are validated, and
 * AssignFlocks fills the per-chicken tables behind RangesOf, FlockOf, Clickable and the other
 * queries. Route searches the links for the shortest walk between two spots, and Fnv, Hash and
 * Unit give repeatable random numbers from the site's seed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>
    /// Ambient animals of a site: a dog that walks between named spots and flocks of chickens.
    /// The layout lives in the site's overrides under "ambientAnimals"; a site without the block
    /// gets no animals. This file is the parsing and the walkable network between the spots.
    /// </summary>
    public sealed class AmbientAnimalsConfig
    {
        /// <summary>A place the animals reference by id: a point on the ground.</summary>
        public sealed class Spot
        {
            /// <summary>
            /// Unique within a site: ReadDog rejects a second spot with the same id, and links,
            /// home and chaseFrom refer to spots by this id.
            /// </summary>
            public string id;
            /// <summary>
            /// Ground position: x comes from the JSON "x" and y holds the JSON "z".
            /// </summary>
            public Vector2 point;
            /// <summary>"rest", "watch" or "path".</summary>
            public string kind;
            /// <summary>The spot's group; empty when none is given.</summary>
            public string group;
            /// <summary>Where the animal looks from this spot.</summary>
            public Vector2 look;
        }

        /// <summary>One fixed flock of chickens: its name in "flocks", its own chickens, and whether the player counts for them.</summary>
        public sealed class FlockRules
        {
            /// <summary>
            /// Must also appear as a "flock" name on at least one entry of "ranges";
            /// ReadFixedFlocks rejects it otherwise.
            /// </summary>
            public string name;
            /// <summary>
            /// At least 1. The counts of all fixed flocks together may not exceed chickenCount.
            /// </summary>
            public int count;
            /// <summary>
            /// Defaults to true when "clickable" is absent.
            /// </summary>
            public bool clickable = true;
            /// <summary>This flock walks around the plantings; see <see cref="WalksAroundPlantings"/>.</summary>
            public bool walksAroundPlantings;
        }

        /// <summary>
        /// Spots in file order. byId holds the same objects keyed by id, with ordinal
        /// (case-sensitive) matching.
        /// </summary>
        public readonly List<Spot> spots = new List<Spot>();
        public readonly Dictionary<string, Spot> byId = new Dictionary<string, Spot>(StringComparer.Ordinal);
        /// <summary>Walkable connections between spots, which the animals take instead of cutting corners.</summary>
        public readonly List<(string, string)> links = new List<(string, string)>();

        /// <summary>Where the animals happen.</summary>
        public string siteId;
        /// <summary>
        /// FNV-1a of the site id plus "/ambient". The same site always gets the same seed, and a
        /// document without "siteId" hashes just "/ambient".
        /// </summary>
        public uint seed;

        // --- The dog ---

        public string home;
        /// <summary>The spot a chase begins from.</summary>
        public string chaseFrom;
        /// <summary>Centre point of the area and its radius in metres.</summary>
        public Vector2 fieldCenter;
        /// <summary>
        /// Defaults to 20 when "radius" is missing from "field".
        /// </summary>
        public float fieldRadius;
        /// <summary>Whether the dog is shown.</summary>
        public bool dogShown = true;
        /// <summary>Whether the site has a dog: the "ambientAnimals" block holds a "dog" object.</summary>
        public bool hasDog = true;

        // --- The chickens ---

        public int chickenCount;
        /// <summary>Where the flock's corner is, in metres.</summary>
        public Vector2 flockCenter;
        /// <summary>How far from that centre the hens may range.</summary>
        public float flockRadius;
        /// <summary>Share of the hens that are rooster-sized.</summary>
        public float roosterShare = 0.15f;
        /// <summary>
        /// One entry per item of "ranges", in file order. The indices into this list are what
        /// RangesOf, flockRanges and allRanges hold.
        /// </summary>
        public readonly List<(Vector2 center, float radius)> chickenRanges = new List<(Vector2, float)>();
        /// <summary>Chicken flocks by name, in "ranges" order; empty without names.</summary>
        public readonly List<string> chickenFlocks = new List<string>();
        /// <summary>
        /// For each name in chickenFlocks, at the same position, the indices of its ranges. It
        /// stays empty when no range names a flock, and that emptiness is what switches RangesOf
        /// and FlockOf to their flockless answers.
        /// </summary>
        readonly List<int[]> flockRanges = new List<int[]>();
        /// <summary>
        /// Every range index 0..n-1, filled at the end of FromJson, so a chicken without a named
        /// flock may use any range.
        /// </summary>
        int[] allRanges = Array.Empty<int>();
        /// <summary>Chicken flocks in "flocks": their own names and counts. Empty without an object.</summary>
        public readonly List<FlockRules> fixedFlocks = new List<FlockRules>();
        /// <summary>
        /// Flock index per chicken, chickenCount long, filled by AssignFlocks; it stays empty when
        /// the block has no chickens.
        /// </summary>
        int[] flockOf = Array.Empty<int>();
        /// <summary>
        /// Fixed-flock rules per chicken. An entry is null for chickens spread round-robin over the
        /// flocks without a fixed count.
        /// </summary>
        FlockRules[] rulesOf = Array.Empty<FlockRules>();

        /// <summary>
        /// The ranges (indices into <see cref="chickenRanges"/>) a chicken ranges over: its own
        /// flock's when the ranges name flocks, otherwise all ranges.
        /// </summary>
        public int[] RangesOf(int chicken) => flockRanges.Count == 0 ? allRanges : flockRanges[FlockOf(chicken)];
        /// <summary>
        /// The index in <see cref="chickenFlocks"/> of the flock a chicken belongs to;
        /// <c>-1</c> without chicken flocks.
        /// </summary>
        public int FlockOf(int chicken) => flockRanges.Count == 0 ? -1
            : chicken < 0 || chicken >= flockOf.Length ? chicken % flockRanges.Count
            : flockOf[chicken];

        /// <summary>Whether the player counts for a chicken: a fixed flock's "clickable" decides for its chickens.</summary>
        public bool Clickable(int chicken) => chicken < 0 || chicken >= rulesOf.Length
            || rulesOf[chicken] == null || rulesOf[chicken].clickable;

        /// <summary>Whether a chicken belongs to a flock of "flocks".</summary>
        public bool InFixedFlock(int chicken) => chicken >= 0 && chicken < rulesOf.Length && rulesOf[chicken] != null;

        /// <summary>Whether a chicken's fixed flock has "walksAroundPlantings" set.</summary>
        public bool WalksAroundPlantings(int chicken) => chicken >= 0 && chicken < rulesOf.Length
            && rulesOf[chicken] is var own && own != null && own.walksAroundPlantings;

        /// <summary>The ranges, each once, of the chickens that walk around plantings.</summary>
        public IEnumerable<(Vector2 center, float radius)> LiveRanges()
        {
            // A range shared by several qualifying chickens must be yielded only once, so the
            // indices already returned are remembered here.
            var seen = new HashSet<int>();
            // Chickens are visited in index order, so ranges come out in the order their first
            // qualifying chicken reaches them. For example, chickens 5 and 6 both in a flock with
            // ranges {2, 3} yield range 2, then range 3, once each.
            for (var chicken = 0; chicken < chickenCount; chicken++)
            {
                if (!WalksAroundPlantings(chicken))
                {
                    continue;
                }
                foreach (var range in RangesOf(chicken))
                {
                    if (seen.Add(range))
                    {
                        yield return chickenRanges[range];
                    }
                }
            }
        }

        // --- Wall visits ---

        /// <summary>A wall spot: a point on the wall, one on each side of it, and the wall's top.</summary>
        public sealed class WallSpot
        {
            /// <summary>The point on the wall.</summary>
            public Vector2 wall;
            /// <summary>The point on the outside of the wall.</summary>
            public Vector2 outside;
            /// <summary>The point on the inside of the wall.</summary>
            public Vector2 inside;
            /// <summary>The wall's top, in metres above the ground.</summary>
            public float top;
            /// <summary>Unit vector along the wall.</summary>
            public Vector2 along;
            /// <summary>Inside points to walk through.</summary>
            public Vector2[] insideWalk;
        }
        /// <summary>The wall spots; empty when "wallVisits" is absent.</summary>
        public readonly List<WallSpot> wallSpots = new List<WallSpot>();
        /// <summary>"wallVisits.share", from 0 to 1.</summary>
        public float wallVisitShare;
        /// <summary>"wallVisits.perBlock", from 0 to 1.</summary>
        public float wallVisitPerBlock;
        /// <summary>"wallVisits.inside", from 0 to 1.</summary>
        public float wallVisitInside;
        /// <summary>The walls' thickness in metres ("thicknessMeters").</summary>
        public float wallThickness;

        // --- Cover ---

        /// <summary>The chickens' "cover" rules; null without them or with "-chickenCover off".</summary>
        public AmbientAnimalsConfig.CoverRules cover;

        /// <summary>Margin, gap and reach in metres, the share of the hens out and the number of bands.</summary>
        public sealed class CoverRules
        {
            public float margin, gap, reach;
            /// <summary>Share of the hens ranging out: 0 keeps them all inside.</summary>
            public float share;
            /// <summary>How many bands, from 1 to 8.</summary>
            public int bands;
        }

        /// <summary>
        /// Reads one required cover distance. The negated comparisons also reject NaN, because
        /// every comparison with NaN is false. The bounds 0 and 1000 are both accepted.
        /// </summary>
        static float Meters(JObject cover, string key, string path)
        {
            var value = (float?)cover[key] ?? throw new InvalidDataException(path + ": chickens.cover needs \"" + key + "\" (meters).");
            if (!(value >= 0f) || !(value <= 1000f))
            {
                throw new InvalidDataException($"{path}: chickens.cover.{key} must be from 0 to 1000 m, not {value}.");
            }
            return value;
        }

        /// <summary>
        /// Reads the site's "ambientAnimals", or null when the site has none. A dog object
        /// with no spots is an error, and two spots with one id are an error rather than the last winning.
        /// </summary>
        public static AmbientAnimalsConfig Load(string siteId)
        {
            // A null or empty id means no animals rather than an error.
            if (string.IsNullOrEmpty(siteId))
            {
                return null;
            }
            var path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            // A site without an overrides file gets no animals. Parse and validation errors from
            // FromJson propagate as InvalidDataException carrying the file path.
            return File.Exists(path) ? FromJson(SiteOverrides.Read(path), path) : null;
        }

        /// <summary>
        /// What <see cref="Load"/> does to a parsed site JSON; null when the document has no "ambientAnimals".
        /// </summary>
        public static AmbientAnimalsConfig FromJson(JObject document, string path)
        {
            // Only an object counts. A missing block or one of another JSON type both give null,
            // so the site has no animals.
            var block = document["ambientAnimals"] as JObject;
            if (block == null)
            {
                return null;
            }
            var config = new AmbientAnimalsConfig { siteId = (string)document["siteId"] ?? "" };
            config.seed = Fnv(config.siteId + "/ambient");

            // The dog is read before the chickens on purpose: ReadFixedFlocks and ReadWallVisits
            // look at hasDog, and that value is only final after this branch.
            if (block["dog"] is JObject dog)
            {
                ReadDog(config, dog, path);
            }
            else
            {
                // A "dog" key holding a non-object value, such as an array or a string, is an
                // error. Only a missing key means the site has no dog.
                if (block["dog"] != null)
                {
                    throw new InvalidDataException(path + ": ambientAnimals.dog must be an object.");
                }
                config.hasDog = false;
                config.dogShown = false;
            }

            // "-yardChickens off" leaves out the flocks that walk around plantings.
            if (block["chickens"] is JObject chickens)
            {
                // The yard flocks are stripped from the JSON before anything else reads it, so
                // every later count check sees the reduced "count" and the remaining flocks.
                if (LaunchArguments.Value("-yardChickens") == "off")
                {
                    chickens = WithoutYardFlocks(chickens);
                }
                // The count is clamped to 0..24 before any validation, so a "count" of 30 is
                // checked as 24 and -3 as 0.
                config.chickenCount = Math.Clamp((int?)chickens["count"] ?? 0, 0, 24);
                // The flock's centre comes from the "x" and "z" of the chickens object itself, so
                // those two keys are required whenever a chickens block exists.
                config.flockCenter = Point(chickens, path);
                config.flockRadius = (float?)chickens["radius"] ?? 10f;
                config.roosterShare = (float?)chickens["roosterShare"] ?? 0.15f;
                var nameOfRanges = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                // A missing "ranges" array is read as an empty one. Each entry needs x, z and
                // radius, and may name a flock.
                foreach (var entry in chickens["ranges"] as JArray ?? new JArray())
                {
                    config.chickenRanges.Add((Point(entry, path),
                        (float?)entry["radius"] ?? throw new InvalidDataException(path + ": a chicken range needs a radius.")));
                    if (entry["flock"] != null)
                    {
                        // A "flock" key holding JSON null, or an empty string, both end up here as
                        // an empty name and are rejected.
                        var name = (string)entry["flock"] ?? "";
                        if (string.IsNullOrEmpty(name))
                        {
                            throw new InvalidDataException(path + ": a chicken range's \"flock\" must be a name.");
                        }
                        // The first range naming a flock creates it, so chickenFlocks lists flocks
                        // in the order they first appear in "ranges".
                        if (!nameOfRanges.TryGetValue(name, out var flockMembers))
                        {
                            nameOfRanges[name] = flockMembers = new List<int>();
                            config.chickenFlocks.Add(name);
                        }
                        // The index just added to chickenRanges.
                        flockMembers.Add(config.chickenRanges.Count - 1);
                    }
                }
                // Each named range sits in exactly one list, so this sum is the number of ranges
                // that named a flock. For example, 3 named ranges out of 4 is rejected, while 0 of
                // 4 or 4 of 4 passes.
                var named = nameOfRanges.Values.Sum(list => list.Count);
                if (named > 0 && named != config.chickenRanges.Count)
                {
                    throw new InvalidDataException($"{path}: name a \"flock\" for every chicken range or for none ({named} of {config.chickenRanges.Count} have one).");
                }
                // Each flock's ranges, in "chickenFlocks" order.
                foreach (var name in config.chickenFlocks)
                {
                    // Lookup cannot fail: every name in chickenFlocks was put in nameOfRanges in
                    // the same loop.
                    config.flockRanges.Add(nameOfRanges[name].ToArray());
                }
                // Must come after the ranges are read: each fixed flock's name is checked against
                // chickenFlocks.
                ReadFixedFlocks(config, chickens, path);
                // scattered is the number of chickens taken by fixed flocks. needy is the number
                // of named flocks without a fixed count, and each of them must get at least one of
                // the remaining chickens. For example, with flocks A, B and C, and only C fixed at
                // 2, needy is 2 and "count" must be at least 4.
                var scattered = config.fixedFlocks.Sum(f => f.count);
                var needy = config.chickenFlocks.Count - config.fixedFlocks.Count;
                if (needy > 0 && config.chickenCount - scattered < needy)
                {
                    throw new InvalidDataException(config.fixedFlocks.Count == 0
                        ? $"{path}: {needy} chicken flocks need at least {needy} chickens, not {config.chickenCount}."
                        : $"{path}: {needy} chicken flocks need at least {needy} chickens besides the {scattered} of the fixed flocks; \"count\" is {config.chickenCount}.");
                }
                // When every named flock is fixed, no chicken is left to hand out round-robin, so
                // the total must match exactly. This also keeps AssignFlocks from taking a modulo
                // over an empty list.
                if (needy == 0 && config.chickenFlocks.Count > 0 && config.chickenCount != scattered)
                {
                    throw new InvalidDataException(path + $": every chicken flock has a fixed count ({scattered} in all), so \"count\" must be {scattered}, not {config.chickenCount}.");
                }
                // Runs only after the checks above, which guarantee the fixed counts fit inside
                // chickenCount and that the flocks without a fixed count get at least one chicken
                // each.
                AssignFlocks(config);
                ReadWallVisits(config, chickens, path);
                ReadCover(config, chickens, path);
            }

            // Done outside the chickens branch, so a site without chickens still gets an empty,
            // non-null array.
            config.allRanges = new int[config.chickenRanges.Count];
            for (var i = 0; i < config.allRanges.Length; i++) config.allRanges[i] = i;
            return config;
        }

        static void ReadDog(AmbientAnimalsConfig config, JObject dog, string path)
        {
            // Spots: ids, places, and what they are for.
            foreach (var entry in dog["spots"] as JArray ?? throw new InvalidDataException(path + ": ambientAnimals.dog needs \"spots\"."))
            {
                // A spot needs an "id", "x" and "z". Its kind defaults to "path" and its group to
                // "".
                var spot = new Spot
                {
                    id = (string)entry["id"] ?? throw new InvalidDataException(path + ": a dog spot needs an \"id\"."),
                    point = Point(entry, path),
                    kind = (string)entry["kind"] ?? "path",
                    group = (string)entry["group"] ?? "",
                };
                // Without "look", the spot looks one metre toward negative z from its own point.
                // With "look", the array's first two values are read as an x, z point.
                spot.look = entry["look"] is JArray look ? new Vector2((float)look[0], (float)look[1]) : spot.point + new Vector2(0f, -1f);
                // Checked after the defaults are applied, so only an explicit value outside the
                // three kinds fails.
                if (spot.kind is not ("rest" or "watch" or "path"))
                {
                    throw new InvalidDataException(path + ": dog spot '" + spot.id + "' has kind '" + spot.kind + "'; use rest, watch or path.");
                }
                // TryAdd refuses an existing id, so a duplicate stops loading instead of replacing
                // the earlier spot.
                if (!config.byId.TryAdd(spot.id, spot))
                {
                    throw new InvalidDataException(path + ": dog spot '" + spot.id + "' appears twice.");
                }
                config.spots.Add(spot);
            }
            // Links: the walkable ways, one entry per way; a route takes them in both directions.
            foreach (var entry in dog["links"] as JArray ?? new JArray())
            {
                // Each link must be a two-element array. The offending entry is written compactly
                // into the message.
                if (entry is not JArray pair || pair.Count != 2)
                {
                    throw new InvalidDataException(path + ": each dog link must be a pair of spot ids, not " + entry.ToString(Newtonsoft.Json.Formatting.None) + ".");
                }
                var from = (string)pair[0];
                var to = (string)pair[1];
                // Both ends must name spots read above. Because spots are read first, their order
                // in the file does not matter.
                if (!config.byId.ContainsKey(from) || !config.byId.ContainsKey(to))
                {
                    throw new InvalidDataException(path + ": dog link [" + from + ", " + to + "] names a spot that does not exist.");
                }
                // Stored once in the direction given; Route walks each link both ways.
                config.links.Add((from, to));
            }

            config.home = (string)dog["home"] ?? throw new InvalidDataException(path + ": ambientAnimals.dog needs \"home\".");
            config.chaseFrom = (string)dog["chaseFrom"] ?? throw new InvalidDataException(path + ": ambientAnimals.dog needs \"chaseFrom\".");
            // home and chaseFrom must both name existing spots. Checking only after all spots are
            // read lets them refer to any spot in the list.
            foreach (var id in new[] { config.home, config.chaseFrom })
            {
                if (!config.byId.ContainsKey(id))
                {
                    throw new InvalidDataException(path + ": dog spot '" + id + "' does not exist.");
                }
            }

            var field = dog["field"] as JObject;
            if (field == null)
            {
                throw new InvalidDataException(path + ": ambientAnimals.dog needs \"field\" (center and radius).");
            }
            config.fieldCenter = Point(field, path);
            // Only the field's x and z are required; the radius falls back to 20.
            config.fieldRadius = (float?)field["radius"] ?? 20f;
            // "-scheduleBridge on" shows the dog even when "shown" is false.
            config.dogShown = ((bool?)dog["shown"] ?? true) || LaunchArguments.Value(ScheduleBridgeArgument) == "on";
        }

        /// <summary>
        /// The launch argument whose "on" value forces the dog to be shown.
        /// </summary>
        public const string ScheduleBridgeArgument = "-scheduleBridge";

        /// <summary>The chickens without the "flocks" that walk around plantings, their ranges and their share of "count".</summary>
        /// <exception cref="InvalidDataException">A flock that does not walk around plantings comes after one that does.</exception>
        static JObject WithoutYardFlocks(JObject chickens)
        {
            // Without a "flocks" object nothing is removed and the same object is returned, not a
            // copy.
            if (!(chickens["flocks"] is JObject flocks))
            {
                return chickens;
            }
            // The loop runs over the original "flocks" while removals happen on the deep copy, so
            // deleting entries does not disturb the enumeration.
            var out_ = (JObject)chickens.DeepClone();
            var removed = 0;
            foreach (var (name, value) in flocks)
            {
                // Once a yard flock has been removed, a later flock that does not walk around
                // plantings is an error. This keeps the yard flocks at the end. Fixed-flock
                // chickens take the last indices in listed order, and "count" and the fixed total
                // drop by the same amount, so the chickens that remain keep their indices.
                if (removed > 0 && value is JObject prior && (bool?)prior["walksAroundPlantings"] != true)
                {
                    throw new InvalidDataException("-yardChickens off: chicken flock '" + name + "' is listed after a flock that walks around plantings; list those last.");
                }
                if (value is JObject rules && (bool?)rules["walksAroundPlantings"] == true)
                {
                    // A yard flock with no "count" adds 0 here.
                    removed += (int?)rules["count"] ?? 0;
                    ((JObject)out_["flocks"]).Remove(name);
                    if (out_["ranges"] is JArray ranges)
                    {
                        // The matching ranges are first copied into a list, because removing
                        // tokens from the array while querying it would change the sequence being
                        // read.
                        foreach (var entry in ranges.Where(r => (string)r["flock"] == name).ToList())
                        {
                            entry.Remove();
                        }
                    }
                }
            }
            // Never below 0. For example, "count" 10 with a yard flock of 4 leaves 6.
            out_["count"] = Math.Max(0, ((int?)out_["count"] ?? 0) - removed);
            Debug.Log($"Ambient animals: -yardChickens off: {removed} chickens that walk around plantings left out.");
            return out_;
        }

        /// <summary>
        /// "flocks" under "chickens": chicken flocks with their own counts, apart from the rest of the chickens.
        /// </summary>
        /// <exception cref="InvalidDataException">A flock named with no range, a flock walking around the plantings on a site with a dog, or one with no chicken.</exception>
        static void ReadFixedFlocks(AmbientAnimalsConfig config, JObject chickens, string path)
        {
            // A missing "flocks" key leaves fixedFlocks empty. Any other non-object value is
            // rejected just below.
            if (chickens["flocks"] == null)
            {
                return;
            }
            if (!(chickens["flocks"] is JObject block))
            {
                throw new InvalidDataException(path + ": ambientAnimals.chickens.flocks must be an object of flock names.");
            }
            foreach (var (name, value) in block)
            {
                if (!(value is JObject rules))
                {
                    throw new InvalidDataException(path + ": chicken flock '" + name + "' in \"flocks\" must be an object.");
                }
                // The flock must already exist from a named range. Fixed flocks therefore need
                // ranges that name flocks, and this is why FromJson reads the ranges first.
                if (!config.chickenFlocks.Contains(name))
                {
                    throw new InvalidDataException(path + ": chicken flock '" + name + "' in \"flocks\" has no range; give it one in \"ranges\".");
                }
                // The null check is on the converted value, so a "count" holding JSON null is
                // treated as missing.
                if ((int?)rules["count"] == null)
                {
                    throw new InvalidDataException(path + ": chicken flock '" + name + "' in \"flocks\" needs a \"count\".");
                }
                var count = (int)rules["count"];
                if (count < 1)
                {
                    throw new InvalidDataException($"{path}: chicken flock '{name}' needs at least one chicken, not {count}.");
                }
                // hasDog is already final here, because FromJson reads the dog before the
                // chickens.
                if ((bool?)rules["walksAroundPlantings"] == true && config.hasDog)
                {
                    throw new InvalidDataException(path + ": chicken flock '" + name + "' walks around plantings, which a site with a dog (ambientAnimals.dog) cannot have: Bridge reacts to every chicken.");
                }
                config.fixedFlocks.Add(new FlockRules
                {
                    name = name,
                    count = count,
                    clickable = (bool?)rules["clickable"] ?? true,
                    walksAroundPlantings = (bool?)rules["walksAroundPlantings"] == true,
                });
            }
            // Checked only after every flock is read, against the count already clamped to 0..24.
            // For example, fixed flocks of 10 and 20 fail even when the file says 30.
            if (config.fixedFlocks.Sum(f => f.count) > config.chickenCount)
            {
                throw new InvalidDataException($"{path}: the fixed chicken flocks have {config.fixedFlocks.Sum(f => f.count)} chickens, more than \"count\" ({config.chickenCount}).");
            }
        }

        /// <summary>
        /// Which flock each of the <see cref="AmbientAnimalsConfig.chickenCount"/> chickens belongs
        /// to: the first chickens round-robin over the flocks without a fixed count, then the
        /// chickens of the fixed flocks (<see cref="FlockRules"/>) in their order.
        /// </summary>
        static void AssignFlocks(AmbientAnimalsConfig config)
        {
            // Both tables are always sized to chickenCount, even when there are no named flocks.
            config.flockOf = new int[config.chickenCount];
            config.rulesOf = new FlockRules[config.chickenCount];
            if (config.chickenFlocks.Count == 0)
            {
                // -1 marks chickens without a flock, although FlockOf already answers -1 when
                // flockRanges is empty.
                Array.Fill(config.flockOf, -1);
                return;
            }
            // Positions in chickenFlocks of the flocks without a fixed count; these share the
            // round-robin chickens.
            var assignedFlocks = new List<int>();
            for (var i = 0; i < config.chickenFlocks.Count; i++)
            {
                if (!config.fixedFlocks.Any(f => f.name == config.chickenFlocks[i]))
                {
                    assignedFlocks.Add(i);
                }
            }
            // The chickens not taken by fixed flocks. FromJson's checks make this at least the
            // number of round-robin flocks, or exactly 0 when there are none, so the modulo below
            // never divides by zero.
            var assigned = config.chickenCount - config.fixedFlocks.Sum(f => f.count);
            for (var j = 0; j < assigned; j++)
            {
                // Round-robin. For example, with chickenFlocks [A, B, C], C fixed at 2 and
                // chickenCount 7, chickens 0–4 get flocks 0, 1, 0, 1, 0.
                config.flockOf[j] = assignedFlocks[j % assignedFlocks.Count];
            }
            // Continuing that example, chickens 5 and 6 get flock 2 and C's rules. Fixed flocks
            // fill the tail in "flocks" order.
            var index = assigned;
            foreach (var rules in config.fixedFlocks)
            {
                for (var j = 0; j < rules.count; j++)
                {
                    config.flockOf[index] = config.chickenFlocks.IndexOf(rules.name);
                    config.rulesOf[index] = rules;
                    index++;
                }
            }
        }

        /// <summary>"cover" under "chickens"; skipped when absent or with "-chickenCover off".</summary>
        static void ReadCover(AmbientAnimalsConfig config, JObject chickens, string path)
        {
            // Leaves cover null in both cases, so callers see the same result whether "cover" is
            // absent or switched off by the launch argument.
            if (chickens["cover"] == null || LaunchArguments.Value("-chickenCover") == "off")
            {
                return;
            }
            if (!(chickens["cover"] is JObject cover))
            {
                throw new InvalidDataException(path + ": ambientAnimals.chickens.cover must be an object.");
            }
            // Required. The negated comparisons below also reject NaN, and both bounds are
            // allowed.
            var share = (float?)cover["share"] ?? throw new InvalidDataException(path + ": chickens.cover needs \"share\" (0–1).");
            if (!(share >= 0f) || !(share <= 1f))
            {
                throw new InvalidDataException($"{path}: chickens.cover.share must be from 0 to 1, not {share}.");
            }
            // Defaults to a single band. Values from 1 to 8 inclusive are accepted.
            var bands = (int?)cover["bands"] ?? 1;
            if (bands < 1 || bands > 8)
            {
                throw new InvalidDataException($"{path}: chickens.cover.bands must be from 1 to 8, not {bands}.");
            }
            // The distances are read in the order margin, gap, reach, so the first missing or
            // out-of-range one is the one reported.
            config.cover = new CoverRules
            {
                margin = Meters(cover, "margin", path),
                gap = Meters(cover, "gap", path),
                reach = Meters(cover, "reach", path),
                share = share,
                bands = bands,
            };
        }

        /// <summary>"wallVisits": the wall spots where a chicken may step outside and come back.</summary>
        /// <exception cref="InvalidDataException">A spot without its points or a plausible top, no spots at all, or a site with a dog.</exception>
        static void ReadWallVisits(AmbientAnimalsConfig config, JObject chickens, string path)
        {
            // Without "wallVisits", wallSpots stays empty and the three shares stay 0.
            if (chickens["wallVisits"] == null)
            {
                return;
            }
            if (!(chickens["wallVisits"] is JObject visits))
            {
                throw new InvalidDataException(path + ": ambientAnimals.chickens.wallVisits must be an object.");
            }
            // Wall visits are only allowed on dogless sites. hasDog is final by now because the
            // dog was read first.
            if (config.hasDog)
            {
                throw new InvalidDataException(path + ": chickens.wallVisits needs a site without a dog (ambientAnimals.dog): Bridge's chases start from where a chicken's day has it.");
            }
            // Reads one required share from 0 to 1 inclusive. A missing key or a JSON null throws,
            // and NaN fails the negated comparisons.
            float Share(string key)
            {
                if ((float?)visits[key] == null)
                {
                    throw new InvalidDataException(path + ": chickens.wallVisits needs \"" + key + "\" (0–1).");
                }
                var value = (float)visits[key];
                if (!(value >= 0f) || !(value <= 1f))
                {
                    throw new InvalidDataException($"{path}: chickens.wallVisits.{key} must be from 0 to 1, not {value}.");
                }
                return value;
            }
            // Every insideWalk element uses this local reader, so its errors name "insideWalk".
            Vector2 Point(JToken p) => ReadPoint(p, "insideWalk", path);
            config.wallVisitShare = Share("share");
            config.wallVisitPerBlock = Share("perBlock");
            config.wallVisitInside = Share("inside");
            // Required, but not range-checked.
            config.wallThickness = (float?)visits["thicknessMeters"] ?? throw new InvalidDataException(path + ": chickens.wallVisits needs \"thicknessMeters\" (the walls' thickness).");
            // A "spots" array is required. An empty array gets through this loop and is rejected
            // after it.
            foreach (var entry in visits["spots"] as JArray ?? throw new InvalidDataException(path + ": chickens.wallVisits needs \"spots\"."))
            {
                var spot = new WallSpot
                {
                    wall = ReadPoint(entry["wall"], "wall", path),
                    outside = ReadPoint(entry["outside"], "outside", path),
                    inside = ReadPoint(entry["inside"], "inside", path),
                    top = (float?)entry["top"] ?? throw new InvalidDataException(path + ": a chicken wall spot needs \"top\" (meters above the ground)."),
                    insideWalk = (entry["insideWalk"] as JArray ?? new JArray()).Select(Point).ToArray(),
                };
                // The vector runs from the inside point to the outside point. Its squared length
                // below 1 means the two points are less than 1 m apart.
                var across = spot.outside - spot.inside;
                // The top must lie strictly between 0.2 and 2.5 m. The negated comparisons also
                // reject NaN.
                if (across.sqrMagnitude < 1f || !(spot.top > 0.2f) || !(spot.top < 2.5f))
                {
                    throw new InvalidDataException($"{path}: chicken wall spot at ({spot.wall.x:0.##}, {spot.wall.y:0.##}) needs its outside and inside points on either side of the wall and a top from 0.2 to 2.5 m.");
                }
                // across turned a quarter turn, (x, y) to (-y, x), and normalised, which gives a
                // unit direction along the wall. For example, an across of (0, 2) gives along (-1,
                // 0).
                spot.along = new Vector2(-across.y, across.x).normalized;
                config.wallSpots.Add(spot);
            }
            if (config.wallSpots.Count == 0)
            {
                throw new InvalidDataException(path + ": chickens.wallVisits has no spots.");
            }
        }

        /// <summary>
        /// Reads an [x, z] array. Wall-spot points use this format, while the other animal points
        /// are objects with "x" and "z".
        /// </summary>
        internal static Vector2 ReadPoint(JToken token, string what, string path)
        {
            if (!(token is JArray pair) || pair.Count != 2)
            {
                throw new InvalidDataException(path + ": a chicken wall spot needs \"" + what + "\" as [x, z].");
            }
            return new Vector2((float)pair[0], (float)pair[1]);
        }

        /// <summary>
        /// Both keys are required. The JSON "z" becomes the vector's y, matching the ground plane
        /// used throughout.
        /// </summary>
        static Vector2 Point(JToken entry, string path)
        {
            if (entry["x"] == null || entry["z"] == null)
            {
                throw new InvalidDataException(path + ": an ambient animal point needs x and z.");
            }
            return new Vector2((float)entry["x"], (float)entry["z"]);
        }

        // --- Deterministic randomness ---

        /// <summary>FNV-1a of the string, for seeding.</summary>
        public static uint Fnv(string text)
        {
            // The standard 32-bit FNV-1a offset basis and prime. Each UTF-16 char is XORed in and
            // then multiplied, so the result depends on character order, and an empty string
            // returns the basis unchanged.
            var hash = 2166136261u;
            foreach (var c in text)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return hash;
        }

        /// <summary>An evenly mixed hash of four integers.</summary>
        public static uint Hash(uint a, uint b, uint c, uint d)
        {
            // Each input is multiplied by its own odd constant before XORing. This makes swapped
            // arguments, such as (1, 2, 0, 0) against (2, 1, 0, 0), hash differently.
            var h = a * 2654435761u ^ b * 2246822519u ^ c * 3266489917u ^ d * 668265263u;
            // Alternating shift-XORs and multiplies spread the high bits into the low ones.
            h = (h ^ (h >> 15)) * 739982445u;
            h = (h ^ (h >> 12)) * 695872825u;
            return h ^ (h >> 15);
        }

        /// <summary>0..1 from a hash.</summary>
        public static double Unit(uint h) => h / 4294967296.0;

        /// <summary>
        /// The walkable route between two spots, as the ground-level points to pass in order:
        /// both ends and every corner between. The shortest way along <see cref="links"/>. Dijkstra,
        /// so two ways of equal length resolve the same way on every run.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// There is no walkable route between the two spots.
        /// </exception>
        public List<Vector2> Route(string from, string to)
        {
            var route = new List<Vector2>();
            // Equal ids give a one-point route without searching. An id that is not in byId makes
            // the dictionary lookup throw.
            if (from == to)
            {
                route.Add(byId[from].point);
                return route;
            }
            // distance holds the best known walking length to each reached spot, and previous
            // holds the spot it was reached from. from has no previous entry, and that is what
            // ends the walk back later.
            var distance = new Dictionary<string, float>(StringComparer.Ordinal) { [from] = 0f };
            var previous = new Dictionary<string, string>(StringComparer.Ordinal);
            // Ordered by distance, then by id, so ties break the same way on every run.
            var pending = new SortedSet<(float distance, string id)>(
                Comparer<(float distance, string id)>.Create((a, b) =>
                    a.distance != b.distance ? a.distance.CompareTo(b.distance) : string.CompareOrdinal(a.id, b.id)))
            {
                (0f, from),
            };
            // Always expands the nearest pending spot. When to comes out, its distance is final
            // and the search stops.
            while (pending.Count > 0)
            {
                var (d, at) = pending.Min;
                // Removes exactly the entry just read; the set treats equal (distance, id) pairs
                // as the same element.
                pending.Remove(pending.Min);
                if (at == to)
                {
                    break;
                }
                // Every link is scanned on each step, in both directions: a spot matching either
                // end yields the other end.
                foreach (var (fromId, toId) in links)
                {
                    var next = fromId == at ? toId : toId == at ? fromId : null;
                    if (next == null)
                    {
                        continue;
                    }
                    // Links are weighted by the straight-line ground distance between their spots.
                    var arrived = d + Vector2.Distance(byId[at].point, byId[next].point);
                    // An equal or longer way is ignored, so on a tie the first way found keeps its
                    // predecessor.
                    if (distance.TryGetValue(next, out var already) && already <= arrived)
                    {
                        continue;
                    }
                    // When a shorter way to a spot already pending is found, its old entry is
                    // removed before the new one is added. already is the exact value stored in
                    // distance when the old entry was added, so the removal finds it.
                    if (distance.ContainsKey(next))
                    {
                        pending.Remove((already, next));
                    }
                    distance[next] = arrived;
                    previous[next] = at;
                    pending.Add((arrived, next));
                }
            }
            // to is only missing from previous when no chain of links joins the two spots.
            if (!previous.ContainsKey(to))
            {
                throw new InvalidOperationException(
                    $"Ambient animals: no walkable route from spot '{from}' to '{to}'. Add a link in the site overrides.");
            }
            // Walks back from to until it reaches from, which has no predecessor, inserting at the
            // front so the list runs from start to end. For example, links A–B and B–C turn
            // Route("A", "C") into the points of A, B and C, in that order.
            for (var at = to; at != null; at = previous.TryGetValue(at, out var before) ? before : null)
            {
                route.Insert(0, byId[at].point);
            }
            return route;
        }

        /// <summary>
        /// Two summaries. A dogless site lists its chickens, flocks, fixed-flock details and its wall
        /// spots when it has any, and reports at least 1 flock even when no range names one, so 6
        /// chickens without names read "in 1 flocks". A site with a dog lists spots, links and chickens, plus the cover share
        /// when cover rules were read.
        /// </summary>
        public override string ToString()
            => !hasDog
                ? string.Format(CultureInfo.InvariantCulture, "{0}: no dog, {1} chickens in {2} flocks{3}{4}",
                    siteId, chickenCount, Math.Max(1, chickenFlocks.Count),
                    string.Concat(fixedFlocks.Select(f => string.Format(CultureInfo.InvariantCulture, " ({0}: {1}{2}{3})",
                        f.name, f.count, f.walksAroundPlantings ? ", walk around plantings" : "", f.clickable ? "" : ", not clickable"))),
                    wallSpots.Count > 0 ? string.Format(CultureInfo.InvariantCulture, ", {0} wall spots", wallSpots.Count) : "")
                : string.Format(CultureInfo.InvariantCulture, "{0}: {1} dog spots, {2} links, {3} chickens{4}",
                    siteId, spots.Count, links.Count, chickenCount, cover != null
                        ? string.Format(CultureInfo.InvariantCulture, " ({0:0.##} range out over the trees)", cover.share) : "");
    }
}
