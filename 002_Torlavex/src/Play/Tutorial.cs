/*
 * Turns a world's saved training object into per-site lesson state and answers gating questions
 * about it. Of reads the "training" JSON only when its tutorial id matches the site's tutorial id.
 * It copies progress fields into read-only properties and builds the hex sets that Locked, Closed
 * and LooksLocked consult. OpensAt and the *Unlocked properties compare the 1-based Step with
 * fixed positions in the three step lists. Static helpers read world JSON directly:
 * OrchardGapClosed checks fence state, and OpenGoatEntrances filters fence spawn cells through
 * occupancy, canopy and polygon-clearance tests on millimetre-rounded coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed class Tutorial
    {
        public const string SolderaId = "soldera";
        public const string OrchardId = "orchard";
        public const string OrchardDisplayName = "Hoʻohui";
        public const double GoatObstacleClearanceMeters = 0.6d;
        public const int GoatSafeStage = 3;
        public const int OpenWorkStep = 5;
        public const int FirstSeedSeconds = 20;
        public const int YardSoil = 0;
        /// <summary>
        /// Always and Never are sentinels for OpensAt. Step &gt;= int.MinValue holds for every
        /// Step, so Always verbs are open from the start. Step &gt;= int.MaxValue holds only at
        /// that extreme value, so Never verbs stay shut.
        /// </summary>
        public const int Always = int.MinValue;
        public const int Never = int.MaxValue;

        /// <summary>
        /// Hex whitelists filled by Of, where a null set adds no restriction. open is the default
        /// gate. postOpen replaces it for PostKinds, and workOpen replaces it for OpenWork kinds
        /// once WorkOpen holds. fieldClosed locks its hexes whatever the kind.
        /// </summary>
        HashSet<string> open;
        HashSet<string> postOpen;
        HashSet<string> workOpen;
        HashSet<string> fieldClosed;

        /// <summary>
        /// Backyard lesson order, indexed by the 1-based Step: step 2 is "raze" and step 9 ("won")
        /// equals StepCount. The numbers hard-coded in BackyardOpensAt and the *Unlocked properties
        /// depend on this order.
        /// </summary>
        public static readonly string[] Steps =
        {
            "select",
            "raze",
            "plant",
            "fertilize",
            "grow",
            "area",
            "collect",
            "yard",
            "won",
        };

        /// <summary>
        /// SolderaOpensAt follows this order: 3 is "fence", 5 is "compost" and 8 is "won".
        /// </summary>
        public static readonly string[] SolderaSteps =
        {
            "arrive",
            "goats",
            "fence",
            "wood",
            "compost",
            "grow",
            "restore",
            "won",
        };

        /// <summary>
        /// OrchardOpensAt follows this order: 3 is "fence", 13 is "compost" and 17 is "won".
        /// </summary>
        public static readonly string[] OrchardSteps =
        {
            "arrive",
            "goats",
            "fence",
            "wood",
            "shoo",
            "compare",
            "unfence",
            "gap",
            "map",
            "flags",
            "clear",
            "grass",
            "compost",
            "plant",
            "next",
            "rest",
            "won",
        };

        /// <summary>
        /// Orchard steps where an acknowledgement is accepted in place of an action; see CanAck.
        /// </summary>
        public static readonly string[] OrchardAckSteps = { "map", "grass" };

        /// <summary>
        /// Action kinds that Locked checks against postOpen instead of open whenever postOpen is
        /// set.
        /// </summary>
        public static readonly HashSet<string> PostKinds = new HashSet<string>(StringComparer.Ordinal)
        {
            "post.add", "post.remove", "fence.connect", "fence.remove", "fence.mend", "fence", "unfence", "delete", "mend",
        };

        public static readonly HashSet<string> AreaActions = new HashSet<string>(StringComparer.Ordinal)
        {
            "plant", "fertilize", "raze", "weed", "guard", "unguard", "mulch",
            "post.add", "post.remove", "plant.move", "decor.place", "decor.remove", "decor.edit",
        };

        /// <summary>
        /// On the backyard from OpenWorkStep on, these kinds are checked against the yard set in
        /// workOpen rather than the narrower open set.
        /// </summary>
        public static readonly HashSet<string> OpenWork = new HashSet<string>(StringComparer.Ordinal)
        {
            "raze", "weed", "guard", "unguard", "mulch", "fertilize",
        };

        /// <summary>
        /// Shared empty default, so Zones and Growing hold an empty map rather than null outside
        /// the orchard branch of Of.
        /// </summary>
        static readonly IReadOnlyDictionary<string, int> EmptyZones =
            new Dictionary<string, int>(StringComparer.Ordinal);

        public SiteData.TutorialData Site { get; private set; }
        public IReadOnlyDictionary<string, int> Zones { get; private set; } = EmptyZones;
        public IReadOnlyDictionary<string, int> Growing { get; private set; } = EmptyZones;
        public IReadOnlyCollection<string> Bonus { get; private set; } = Array.Empty<string>();

        public bool IsSoldera => Site.id == SolderaId;

        public bool IsBackyard => Site.id == "backyard";
        public bool IsOrchard => Site.id == OrchardId;

        public string Id => Site.id;

        public string[] StepIds { get; private set; }

        public int Step { get; private set; }
        public int StepCount => StepIds.Length;
        /// <summary>
        /// The step just before the final "won", for example 8 ("yard") on the backyard.
        /// </summary>
        public int GoalStep => StepCount - 1;
        /// <summary>
        /// Step is clamped to 1..length before the zero-based lookup. A stored 0 or negative step
        /// reads as the first id, and Step 12 on the nine-entry backyard list reads as "won".
        /// </summary>
        public string StepId => StepIds[Math.Clamp(Step, 1, StepIds.Length) - 1];

        /// <summary>
        /// Unknown ids give null, which makes Of return null.
        /// </summary>
        public static string[] StepsOf(string id) => id switch
        {
            "backyard" => Steps,
            SolderaId => SolderaSteps,
            OrchardId => OrchardSteps,
            _ => null,
        };

        public string Kolohe { get; private set; }
        public bool Eaten { get; private set; }
        public bool OpenPatchPlanted { get; private set; }
        public bool OpenPatchEaten { get; private set; }
        public int WoodRefills { get; private set; }
        public int TopUps { get; private set; }
        public bool GoatsHome { get; private set; }
        public string Area { get; private set; }
        public bool Won { get; private set; }
        public int Refills { get; private set; }

        public bool Hold { get; private set; }
        /// <summary>
        /// Of sets Hold only on the backyard, so this is true only for yard hexes while the saved
        /// hold flag is set.
        /// </summary>
        public bool Holds(string hex) => Hold && Site.yard.Contains(hex);

        public System.Nullable<int> Gifts { get; private set; }

        public bool Collected { get; private set; }

        public TutorialScore Score { get; private set; }

        public long? StartedAt { get; private set; }
        public long? ScoreAt { get; private set; }

        public long? WonCalendarMs { get; private set; }
        public long? PausedAt { get; private set; }
        public bool Paused => PausedAt != null;
        public bool Pausable => IsBackyard && !Won;

        public bool CanAck => (IsBackyard && StepId == "select")
                              || (IsOrchard && Array.IndexOf(OrchardAckSteps, StepId) >= 0);

        /// <summary>
        /// The given step must equal the current Step, so an acknowledgement sent for an earlier
        /// step is refused once the tutorial has moved on.
        /// </summary>
        public bool AcceptsAck(int step) => step == Step && CanAck;

        public string OrchardPlays(string speciesId)
        {
            // Returns the non-empty entry in Site.standIns for the species, otherwise the species
            // id unchanged. A null species or a missing map also returns the input.
            return speciesId != null && Site?.standIns != null
                   && Site.standIns.TryGetValue(speciesId, out var standIn) && !string.IsNullOrEmpty(standIn)
                ? standIn
                : speciesId;
        }

        public static bool OrchardGapClosed(JObject world, SiteData.TutorialData tutorial)
        {
            // Fails when there is no world, no gap, an empty hex path or no segment list. An empty
            // segment list passes this check, leaving only the posts to test.
            if (world == null || tutorial?.gap?.hexes is not { Count: > 0 } path || tutorial.gap.segments == null) return false;
            var _posts = world["fencePosts"] as JArray;
            // Null entries are dropped, and a missing fencePosts array yields an empty set, so the
            // first gap hex then fails.
            var closedPosts = new HashSet<string>(_posts?.OfType<JValue>().Select(v => (string)v).Where(s => s != null) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            foreach (var id in path) if (!closedPosts.Contains(id)) return false;
            var _segments = world["fenceSegments"] as JArray;
            var closed = new HashSet<string>(_segments?.OfType<JValue>().Select(v => (string)v).Where(s => s != null) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // Every gap segment must also appear in fenceSegments; one missing post or segment
            // makes the result false.
            foreach (var id in tutorial.gap.segments) if (!closed.Contains(id)) return false;
            return true;
        }

        public static List<SiteData.Cell> OpenGoatEntrances(JObject world, SiteData site, IReadOnlyList<SiteData.AnimalObstacle> extraObstacles = null)
        {
            var spawns = new List<SiteData.Cell>();
            // Returns an empty list when there is no world, site or cell list, or when the site
            // has goats turned off.
            if (world == null || site == null || !site.goats || site.cells == null) return spawns;
            var goats = new HashSet<string>(StringComparer.Ordinal);
            if (world["goats"] is JArray animals)
                foreach (var goat in animals.OfType<JObject>())
                {
                    // Both the cell a goat stands on and the cell it is heading to count as
                    // occupied, so neither is offered as an entrance.
                    if ((string)goat["currentIndex"] is { } current) goats.Add(current);
                    if ((string)goat["nextIndex"] is { } next) goats.Add(next);
                }
            var removed = new HashSet<string>((world["removedCanopyIds"] as JArray)?.OfType<JValue>().Select(v => (string)v).Where(id => id != null) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // The tutorial's gap set limits spawns only while the world's active training tutorial
            // is this site's. Otherwise gap stays null and every fence spawn cell is a candidate.
            HashSet<string> gap = site.tutorial?.GoatGapSet is { } path
                && (string)(world["training"] as JObject)?["tutorial"] == site.tutorial.id ? path : null;
            var _fencePosts = (world["fencePosts"] as JArray)?.OfType<JValue>().Select(v => (string)v).Where(s => s != null).ToList();
            List<string> posts = _fencePosts ?? new List<string>();
            var _fenceSegments = (world["fenceSegments"] as JArray)?.OfType<JValue>().Select(v => (string)v).Where(s => s != null).ToList();
            List<string> closed = _fenceSegments ?? new List<string>();
            // The fence index is rebuilt from the current posts and closed segments on each call.
            // SpawnCells then picks candidate cells under that fence state.
            var fence = new FenceMovementIndex(site.CellsByIndex);
            fence.Update(posts, closed);
            var obstacles = BuildAnimalObstacles(site, extraObstacles);
            foreach (var snapped in fence.SpawnCells(site.cells))
                if (gap == null || gap.Contains(snapped.index))
                if (!goats.Contains(snapped.index)
                    && !SiteRules.Residents(WorldCells.Hex(world, snapped.index)).Any())
                {
                    // A cell still covered by any canopy id not listed in removedCanopyIds is
                    // skipped.
                    if (snapped.canopies != null && snapped.canopies.Any(id => !removed.Contains(id))) continue;
                    // The cell position is rounded to millimetres like the obstacle points, so
                    // both sides of the test use the same precision. The point must stay at least
                    // 0.6 m from every obstacle polygon.
                    if (PointClearsObstacles(RoundMillimeters(snapped.ExactX), RoundMillimeters(snapped.ExactZ), obstacles, GoatObstacleClearanceMeters))
                        spawns.Add(snapped);
                }
            return spawns;
        }

        static double RoundMillimeters(double meters)
        {
            // Rounds half up at the third decimal. For example, 2.3417 scales to 2341.7, floors to
            // 2341, and its 0.7 fraction rounds up to 2342, giving 2.342. Math.Floor makes
            // negatives round the same way: -1.2346 becomes -1234.6, floors to -1235, and its 0.4
            // fraction keeps -1.235.
            double scaled = meters * 1000d;
            double truncated = Math.Floor(scaled);
            double millimeters = scaled - truncated >= .5d ? truncated + 1d : truncated;
            double value = millimeters / 1000d;
            // A negative-zero result compares equal to 0d, so it comes back as positive zero.
            return value == 0d ? 0d : value;
        }

        static List<(double, double, double, double, (double, double)[])> BuildAnimalObstacles(SiteData site, IReadOnlyList<SiteData.AnimalObstacle> extraObstacles)
        {
            // Each tuple is (minX, maxX, minZ, maxZ, points). The bounding box is used for a cheap
            // reject and the rounded polygon for the exact distance test.
            var obstacles = new List<(double, double, double, double, (double, double)[])>();
            void Add(List<SiteData.Point> raw)
            {
                // Null lists and lists with fewer than three points form no polygon and are
                // ignored.
                if (raw == null || raw.Count < 3) return;
                var points = new (double, double)[raw.Count];
                double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
                double minZ = double.PositiveInfinity, maxZ = double.NegativeInfinity;
                for (int i = 0; i < raw.Count; i++)
                {
                    double x = RoundMillimeters(raw[i].ExactX), z = RoundMillimeters(raw[i].ExactZ);
                    points[i] = (x, z);
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (z < minZ) minZ = z;
                    if (z > maxZ) maxZ = z;
                }
                obstacles.Add((minX, maxX, minZ, maxZ, points));
            }
            if (site.infrastructure != null)
            {
                // Part ids are tracked across all structures, so a part listed under several
                // structures adds its footprint once. Parts without an id are skipped, while each
                // structure's own footprint is always added.
                var shared = new HashSet<string>(StringComparer.Ordinal);
                foreach (var structure in site.infrastructure)
                {
                    if (structure == null) continue;
                    Add(structure.footprint);
                    if (structure.parts == null) continue;
                    foreach (var part in structure.parts)
                        if (part != null && part.id != null && shared.Add(part.id)) Add(part.footprint);
                }
            }
            // Site-defined obstacles, then caller-supplied ones, are appended after the
            // structures, with null entries skipped.
            if (site.animalObstacles != null) foreach (var obstacle in site.animalObstacles) if (obstacle != null) Add(obstacle.points);
            if (extraObstacles != null) foreach (var obstacle in extraObstacles) if (obstacle != null) Add(obstacle.points);
            return obstacles;
        }

        static bool PointClearsObstacles(double px, double pz, List<(double, double, double, double, (double, double)[])> obstacles, double clearance)
        {
            // With no obstacles, every point is clear.
            if (obstacles == null || obstacles.Count == 0) return true;
            // Distances are compared squared to avoid square roots; the 0.6 m clearance becomes
            // 0.36.
            double clearance2 = clearance * clearance;
            foreach (var obstacle in obstacles)
            {
                // Skips obstacles whose box, widened by the clearance, cannot reach the point.
                // With maxX 5 and clearance 0.6, px 5.7 exceeds 5.6 and skips the polygon test.
                if (px < obstacle.Item1 - clearance || px > obstacle.Item2 + clearance
                    || pz < obstacle.Item3 - clearance || pz > obstacle.Item4 + clearance) continue;
                // A point inside a polygon gets distance 0, so it always fails here.
                if (ObstacleDistanceSquared(px, pz, obstacle.Item5) < clearance2) return false;
            }
            return true;
        }

        static bool PointInPolygon((double, double)[] points, double px, double pz)
        {
            // Even-odd ray test: flips inside for each edge that a ray from the point toward +x
            // crosses, so an odd count means inside.
            bool inside = false;
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                var a = points[i];
                var b = points[j];
                // The straddle check guarantees the two z values differ, so the division below has
                // a non-zero divisor. It yields the x where the edge meets the point's z.
                if ((a.Item2 > pz) != (b.Item2 > pz)
                    && px < (b.Item1 - a.Item1) * (pz - a.Item2) / (b.Item2 - a.Item2) + a.Item1) inside = !inside;
            }
            return inside;
        }

        static double ObstacleDistanceSquared(double px, double pz, (double, double)[] points)
        {
            if (PointInPolygon(points, px, pz)) return 0d;
            double best = double.PositiveInfinity;
            // previous starts at the last index, so the closing edge from the last point back to
            // the first is measured too.
            for (int current = 0, previous = points.Length - 1; current < points.Length; previous = current++)
            {
                double distance = PointSegmentDistanceSquared(px, pz, points[previous].Item1, points[previous].Item2,
                    points[current].Item1, points[current].Item2);
                if (distance < best) best = distance;
            }
            return best;
        }

        static double PointSegmentDistanceSquared(double px, double pz, double ax, double az, double bx, double bz)
        {
            double dx = bx - ax, dz = bz - az;
            double lengthSquared = dx * dx + dz * dz;
            // A zero-length segment is a single point, so the distance to a is returned and the
            // division below is avoided.
            if (lengthSquared == 0d)
            {
                double ex = px - ax, ez = pz - az;
                return ex * ex + ez * ez;
            }
            // t is the point's projection onto the segment as a fraction of its length, clamped to
            // 0..1 to stay on the segment. For segment (0,0)-(2,0) and point (3,1), t = 6/4 = 1.5
            // clamps to 1, the nearest point is (2,0), and the result is 1 + 1 = 2.
            double t = ((px - ax) * dx + (pz - az) * dz) / lengthSquared;
            if (t < 0d) t = 0d;
            else if (t > 1d) t = 1d;
            double nx = ax + t * dx - px, nz = az + t * dz - pz;
            return nx * nx + nz * nz;
        }

        public bool BonusDone(string lesson) => Bonus.Contains(lesson);

        public bool GiftPending(string species)
        {
            // A null Gifts means no count was saved, so nothing is pending. Otherwise queue
            // entries below index Gifts count as already granted.
            if (species == null || Site?.seedGifts == null || Gifts is not { } granted) return false;
            var queue = Site.seedGifts.InOrder;
            // Scans the rest of the queue from Gifts, clamped at 0. With Gifts 2, entries 2 onward
            // are searched for the species.
            for (int i = Math.Max(0, granted); i < queue.Length; i++)
                if (queue[i] != null && queue[i].Contains(species)) return true;
            return false;
        }

        public bool SlotWaits(JObject bank, string species, long t, long halfLife)
        {
            // A slot waits only when a gift with this species is still queued and the bank holds
            // no seeds of it at time t.
            bool pendingSlot = GiftPending(species);
            return pendingSlot && SiteRules.SeedCount(bank, species, t, halfLife) <= 0;
        }

        public static bool FieldOpen(SiteData site, JObject world)
        {
            // The world's active training tutorial must be this site's. Any other field value,
            // including a missing one, reads as closed.
            if (site?.tutorial == null || world?["training"] is not JObject T || (string)T["tutorial"] != site.tutorial.id)
                return false;
            return (string)T["field"] == "open";
        }

        public static Tutorial Of(SiteData site, JObject world)
        {
            // Returns null unless the world's training object names this site's tutorial and that
            // id has a known step list.
            if (site?.tutorial == null || world?["training"] is not JObject t
                || (string)t["tutorial"] != site.tutorial.id
                || StepsOf(site.tutorial.id) is not { } steps) return null;
            // Missing values fall back to step 1, area "start", not won, zero refills and not
            // collected. Gifts stays null when absent, so GiftPending can tell "none saved" from
            // zero.
            var tutorial = new Tutorial { Site = site.tutorial, StepIds = steps, Step = (int?)t["step"] ?? 1, Area = (string)t["area"] ?? "start", Won = (bool?)t["won"] ?? false, Refills = (int?)t["refills"] ?? 0,
                Hold = t["hold"] is { Type: JTokenType.Boolean } && (bool)t["hold"] && site.tutorial.id == "backyard",
                Gifts = (int?)t["gifts"], Collected = (bool?)t["collected"] ?? false, Score = TutorialScore.Of(t["score"]),
                StartedAt = Whole(t["startedAt"]), ScoreAt = Whole((t["score"] as JObject)?["at"]), WonCalendarMs = Whole(t["wonCalendarMs"]),
                PausedAt = Whole(t["pausedAt"]),
                Bonus = t["bonus"] is JArray B ? B.Select(id => id.Type == JTokenType.String ? (string)id : null).Where(id => id != null).ToArray() : Array.Empty<string>() };
            // Field hexes stay locked for every kind until the training field value is "open".
            if (site.tutorial.field is { Count: > 0 } && (string)t["field"] != "open") tutorial.fieldClosed = site.tutorial.FieldSet;
            if (tutorial.IsSoldera) { tutorial.Kolohe = (string)t["kolohe"]; tutorial.Eaten = (bool?)t["eaten"] ?? false; tutorial.OpenPatchPlanted = (bool?)t["openPatchPlanted"] ?? false; tutorial.OpenPatchEaten = (bool?)t["openPatchEaten"] ?? false; tutorial.WoodRefills = (int?)t["woodRefills"] ?? 0;
                // Soldera applies its area and post sets unless area is "all". The return runs in
                // either case, so the backyard sets below are never built for soldera.
                if (tutorial.Area != "all") (tutorial.open, tutorial.postOpen) = (site.tutorial.AreaSet, site.tutorial.PostOpenSet); return tutorial; }
            if (tutorial.IsOrchard) { tutorial.Eaten = (bool?)t["eaten"] ?? false; tutorial.TopUps = (int?)t["topUps"] ?? 0; tutorial.GoatsHome = t["goatsHome"] is { Type: JTokenType.Boolean } && (bool)t["goatsHome"];
                var _zones = t["zones"] as JObject;
                // Only integer-valued properties are kept, so other entries are dropped rather
                // than failing the cast.
                Dictionary<string, int> zones = _zones != null ? _zones.Properties().Where(p => p.Value.Type == JTokenType.Integer)
                    .ToDictionary(p => p.Name, p => (int)p.Value, StringComparer.Ordinal) : new Dictionary<string, int>(StringComparer.Ordinal);
                tutorial.Zones = zones;
                var _growing = t["growing"] as JObject;
                Dictionary<string, int> growing = _growing != null ? _growing.Properties().Where(p => p.Value.Type == JTokenType.Integer)
                    .ToDictionary(p => p.Name, p => (int)p.Value, StringComparer.Ordinal) : new Dictionary<string, int>(StringComparer.Ordinal);
                tutorial.Growing = growing;
                // The orchard gates only through its area set and, like soldera, returns before the
                // backyard branch.
                if (tutorial.Area != "all") tutorial.open = site.tutorial.AreaSet; return tutorial; }
            // Backyard area values map to hex sets: "all" removes the gate, "yard" opens the yard,
            // and "area2" opens area2 plus startHex. Any other value, including the default
            // "start", opens only startHex.
            tutorial.open = tutorial.Area switch { "all" => null, "yard" => new HashSet<string>(site.tutorial.yard),
                                               "area2" => new HashSet<string>(site.tutorial.area2.Append(site.tutorial.startHex)), _ => new HashSet<string> { site.tutorial.startHex } };
            // Whenever the backyard is gated, OpenWork kinds may still reach the whole yard once
            // WorkOpen holds.
            if (tutorial.open != null) tutorial.workOpen = new HashSet<string>(site.tutorial.yard);
            return tutorial;
        }

        public bool Locked(string hex, string kind = null)
        {
            // Field hexes are checked first and lock whatever the kind or area.
            if (fieldClosed != null && fieldClosed.Contains(hex)) return true;
            // Example on the backyard with area "start" at step 5: "raze" on a yard hex uses
            // workOpen and is allowed. "plant" uses open and is locked everywhere but startHex.
            var doors = kind != null && workOpen != null && WorkOpen && OpenWork.Contains(kind) ? workOpen
                : postOpen != null && kind != null && PostKinds.Contains(kind) ? postOpen : open;
            // A null chosen set means the hex is not locked.
            return doors != null && !doors.Contains(hex);
        }

        public bool WorkOpen => IsBackyard && Step >= OpenWorkStep;

        /// <summary>
        /// A hex is closed when the plain gate locks it and no OpenWork kind can act on it either.
        /// </summary>
        public bool Closed(string hex) => Locked(hex) && (!WorkOpen || OpenWork.All(kind => Locked(hex, kind)));

        /// <summary>
        /// Reports only closed hexes inside each site's lock region: the soldera ring, orchard hexes
        /// outside its area, or the backyard yard.
        /// </summary>
        public bool LooksLocked(string hex) => Closed(hex) && (IsSoldera ? Site.RingSet.Contains(hex) : IsOrchard ? !Site.AreaSet.Contains(hex) : Site.yard.Contains(hex));

        public bool Unlocked(Verb verb) => Step >= OpensAt(verb);

        public int OpensAt(Verb verb) => IsSoldera ? SolderaOpensAt(verb) : IsOrchard ? OrchardOpensAt(verb) : BackyardOpensAt(verb);

        /// <summary>
        /// These are 1-based positions in Steps: 2 "raze", 3 "plant", 4 "fertilize", 7 "collect", 9
        /// "won".
        /// </summary>
        public static int BackyardOpensAt(Verb verb) => verb switch
        {
            Verb.Raze => 2,
            Verb.Plant => 3,
            Verb.Fertilize => 4,
            Verb.Collect => 7,
            Verb.Move or Verb.Follow => 9,
            Verb.Brush => Always,
            _ => Never,
        };

        /// <summary>
        /// Seeds stay gated on the backyard until step 7, "collect".
        /// </summary>
        public bool SeedsGated => IsBackyard && Step < 7;

        static int SolderaOpensAt(Verb verb) => verb switch
        {
            Verb.Plant or Verb.Collect or Verb.Raze or Verb.Brush => Always,
            Verb.FenceAround or Verb.FenceLine or Verb.Shoo or Verb.Delete or Verb.Fence => 3,
            Verb.Fertilize => 5,
            Verb.Move or Verb.Follow => 8,
            _ => Never,
        };

        static int OrchardOpensAt(Verb verb) => verb switch
        {
            Verb.Plant or Verb.Collect or Verb.Raze or Verb.Brush => Always,
            Verb.FenceAround or Verb.FenceLine or Verb.Shoo or Verb.Delete or Verb.Fence => 3,
            Verb.Fertilize => 13,
            Verb.Move or Verb.Follow => 17,
            _ => Never,
        };

        /// <summary>
        /// On the backyard this needs GoalStep, step 8 ("yard"); other sites are always unlocked.
        /// </summary>
        public bool DecorateUnlocked => !IsBackyard || Step >= GoalStep;

        public bool PouchUnlocked => !IsBackyard || Step >= 3;

        /// <summary>
        /// StepCount is the final "won" step, 9 on the backyard.
        /// </summary>
        public bool AssignUnlocked => !IsBackyard || Step >= StepCount;

        public bool CollectsToOtherSeeds => Id == "backyard" && !Won;

        public bool CollectsAllSeeds => !Won;

        public string PouchFullText(JObject world, long t)
        {
            // Returns null from the final step on; otherwise it always returns one of two texts.
            if (AssignUnlocked) return null;
            if (!CollectsToOtherSeeds)
                return "Your pouch is full of these seeds. Plant some to make room.";
            if (GameplayConfig.WorldValues(world) is not { } v)
                return "Your pouch is full of these seeds. Plant some to make room.";

            var bank = world?["seedBank"] as JObject;
            bool god = GameplayConfig.God(world);
            long halfLife = SiteRules.FreshHalfLife(world);
            // The backyard-specific text appears when any carried species has no PouchRoom left.
            // Missing seedBank or carried data falls through to the generic text.
            bool claimed = ((bank?["carried"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                .Select(stock => (string)stock["species"]).Where(species => species != null)
                .Any(species => SiteRules.PouchRoom(bank, species, god, v["pouch.slotSeeds"], t, halfLife, true) <= 0);
            return claimed ? "You can't carry more of these seeds yet. Finish your backyard to make room."
                : "Your pouch is full of these seeds. Plant some to make room.";
        }

        public bool DeselectUnlocked => !IsBackyard || Step >= 8;

        /// <summary>
        /// StepOf gives the 1-based step of the id: soldera "grow" is 6, orchard "compost" is 13 and
        /// backyard "fertilize" is 4.
        /// </summary>
        public bool HexInfoUnlocked => Step >= StepOf(IsSoldera ? "grow" : IsOrchard ? "compost" : "fertilize");

        /// <summary>
        /// An id missing from the list maps to step 1, so the check passes from the start.
        /// </summary>
        int StepOf(string id) { int i = Array.IndexOf(StepIds, id); return i < 0 ? 1 : i + 1; }

        public bool SeedBankUnlocked => Step >= StepCount;

        public bool ChipperUnlocked => Step >= StepCount;

        public bool FiltersUnlocked => !IsBackyard || Step >= 9;

        public bool HoldsTimeOfDay => !Won;

        /// <summary>
        /// Only integer JSON values become longs; floats, strings and nulls give null.
        /// </summary>
        static long? Whole(JToken token) => token is JValue { Type: JTokenType.Integer } v ? (long)v : null;

        public IReadOnlyList<string> GuideHexes(Func<string, bool> planted)
        {
            // Only the backyard points the guide; other sites get an empty list.
            if (!IsBackyard) return Array.Empty<string>();
            switch (StepId)
            {
                case "select":
                case "grow":
                    return new[] { Site.startHex };
                case "area":
                    // startHex comes first, then area2. Hexes the caller's planted callback
                    // reports are dropped, so the list shrinks as the area fills.
                    return Site.area2.Prepend(Site.startHex).Where(hex => !planted(hex)).ToList();
                default:
                    return Array.Empty<string>();
            }
        }

        public static bool HoldsNativePlayerPlant(JObject world, string hex, SpeciesCatalog catalog, string region)
        {
            // Returns true at the first resident that is native for the region. Residents marked
            // preExisting, or with a string establishment.startMap, are skipped.
            foreach (var plant in SiteRules.Residents(WorldCells.Hex(world, hex)))
            {
                if ((bool?)plant["preExisting"] == true) continue;
                var establishment = plant["establishment"];
                if (establishment != null && establishment["startMap"]?.Type == JTokenType.String) continue;
                if (SoilValue.StatusOf(catalog, (string)plant["species"], region) == "native") return true;
            }
            return false;
        }

        public Tutorial() { }
    }
}
