/*
 * Lays out copies of ground-cover plants inside one hex cell and seats each copy on the terrain.
 * Prepare and PrepareInOrder call Layout for each patch. Slot-masked ground cover goes to
 * SlotLayout, which is cached process-wide in `kept` under a LayoutKey; everything else goes to
 * the unmasked Layout, which picks Creeper, Clumps or Single by species. SlotLayout scans a
 * jittered grid for points inside the hex, clear of rock and owned by the slot, thins them, then
 * either grows bunch-grass colonies in Clustered or sizes and times each copy, adding runners for
 * one species. Seating from Place is cached in a weak table keyed by the layout list itself. All
 * draws come in a fixed order from one GroundRandom seeded per site, species tag and cell, so the
 * same inputs give the same layout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Torlavex.Grass;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Ground
{
    /// Lays out creeping cover that runs along the ground.
    ///
    /// Each patch is a list of copies of one plant. Every copy carries where it was
    /// placed, which way its shoots run, how large it grows and when it emerges,
    /// as data.
    public static class GroundCoverLayout
    {
        /// <summary>
        /// Species string for the runner-sending creeper, compared by equality in SlotLayout,
        /// MatureRadius and IsGroundCover.
        /// </summary>
        const string Pohuehue = "ipomoea-pes-caprae";
        /// <summary>
        /// Copies held back for runners: SlotLayout takes these off its target and passes them to
        /// Runners as its budget, e.g. 40 - 10 = 30 main copies for this species.
        /// </summary>
        const int RunnerCopies = 10;
        /// <summary>
        /// Runner reach in metres: it widens SlotLayout's rock query for the runner species and is
        /// the negative margin in the Open test inside Runners.
        /// </summary>
        const float RunnerReach = 2.5f;
        /// <summary>
        /// Copy count for ilima and pili in PatchCopies, and pili's MaxCopies as well.
        /// </summary>
        const int Tufts = 20;
        /// <summary>
        /// Scale Single gives a lone copy whose position lies inside a hard surface.
        /// </summary>
        const float OnHardSurfaceScale = 0.001f;
        const float ThomasKappa = 0.65f;
        const float ThomasSigma = 0.49f;
        /// <summary>
        /// Used for several unrelated things: the 0.3 m step of SlotLayout's grid scan, the slerp
        /// weight that seats non-creepers, a clearance factor in Settle calls, the lerp step toward
        /// the hex centre in Settle, and delay jitter. Changing it moves all of these together.
        /// </summary>
        public const float TuftCore = 0.3f;
        /// <summary>
        /// Log-normal spread of Clustered tuft scale; it is also the far end of the runner species'
        /// Height lerp in SlotLayout.
        /// </summary>
        public const float TuftLogSd = 0.45f;
        /// <summary>
        /// Median of the Clustered scale before clamping, because exp(TuftLogSd * 0) is 1.
        /// </summary>
        public const float TuftMedian = 0.92f;
        public const float TuftScaleMin = 0.5f;
        /// <summary>
        /// Upper clamp of Clustered scale, and also the upper end of the non-ulei creeper Along
        /// range in SlotLayout (1.2 to 1.5).
        /// </summary>
        public const float TuftScaleMax = 1.5f;

        /// <summary>
        /// Knobs for the non-creeper, non-bunch path of SlotLayout. Scale is gap / Mature *
        /// IlimaReach * exp(IlimaSpread * N(0,1)), clamped to [IlimaScaleMin, IlimaScaleMax], then
        /// multiplied by a lerp from IlimaEdge at the mask edge to 1.1 deep inside. IlimaGap *
        /// Mature is the minimum spacing. These are mutable statics read at layout time, and none
        /// of them is part of LayoutKey, so layouts already kept do not change until Forget clears
        /// them.
        /// </summary>
        [Tune] public static float IlimaReach = 1f;
        [Tune] public static float IlimaScaleMin = 0.6f;
        [Tune] public static float IlimaScaleMax = 1.3f;
        [Tune] public static float IlimaEdge = 0.55f;
        [Tune] public static float IlimaSpread = 0.25f;
        [Tune] public static float IlimaGap = 0.75f;
        /// <summary>
        /// Knobs for the "ulei" species. Jitter, edge margin and dart throwing always apply to it.
        /// Gap, scale, yaw, along and height sit inside the creeper branches, so they take effect
        /// only when GroundCoverMask.IsCreeper reports ulei as a creeper.
        /// </summary>
        [Tune] public static float UleiReach = 0.75f;
        [Tune] public static float UleiScaleMin = 0.5f;
        [Tune] public static float UleiScaleMax = 2.3f;
        [Tune] public static float UleiGap = 0.6f;
        [Tune] public static float UleiHeightMin = 0.4f;
        [Tune] public static float UleiHeightMax = 1.1f;
        /// <summary>
        /// A value of zero skips the Gaussian draw altogether, so every later draw from the stream
        /// shifts and the whole layout changes, not only the sizes.
        /// </summary>
        [Tune] public static float UleiSpread = 0.35f;
        /// <summary>
        /// Yaw jitter range in radians; ±3.1416 spans a full turn, so ulei headings ignore the mask
        /// direction in practice.
        /// </summary>
        [Tune] public static float UleiYawSpread = 3.1416f;
        [Tune] public static float UleiAlongMin = 0.75f;
        [Tune] public static float UleiAlongMax = 1.9f;
        [Tune] public static float UleiJitter = 0.3f;
        /// <summary>
        /// Zero lets ulei candidates run right to the hex edge, where other species keep 0.15 m
        /// inside.
        /// </summary>
        [Tune] public static float UleiEdgeMargin = 0f;
        /// <summary>
        /// Multiplies both Across and Along of Clustered copies, so bunch-grass tufts come out
        /// narrower in both directions.
        /// </summary>
        [Tune] public static float TuftWidth = 0.72f;

        /// How one copy of the patch was laid out.
        public struct Copy
        {
            /// Where the shoot comes up, metres from the colony centre.
            public Vector2 Offset;

            /// Heading of the shoot about Up, radians.
            public float Yaw;

            /// Placement scale, which the copy keeps for life.
            public float Scale;
            /// <summary>
            /// Across, Along and Height stretch the copy relative to Scale. Every path sets them
            /// near 1; runner copies are narrower and longer (Across about 0.6 to 0.75, Along about
            /// 1.4 to 1.7).
            /// </summary>
            public float Across;
            public float Along;
            public float Height;

            /// When this shoot emerges, seconds after the colony arrives.
            public float Delay;

            /// <summary>
            /// Set between 2.8 and 4 by the layouts, falling as a copy's rank rises; Single uses 4.
            /// </summary>
            public float PoseCap;

            /// <summary>
            /// Nonzero only on creeper copies: 2.4 at colony centres, 1.6 for slot creepers, 1.3
            /// and 0.9 for runner copies. It stays 0 everywhere else.
            /// </summary>
            public float Grow;

            /// Rank within the colony, higher is more important.
            public float Importance;

            /// Footprint of this copy at its scale, metres.
            public float Radius;
        }

        /// All planted ground cover in a hex, one entry per copy.
        ///
        /// Lays out every patch up front, spread over worker threads, and places
        /// each one on the ground when a height function is given.
        public static void Prepare(IReadOnlyList<Cover> covers, RockField rocks, uint siteSeed,
                                   Func<float, float, float> groundY)
        {
            // The final argument is ProcessorCount - 2, but at least 1, e.g. 6 on an 8-core
            // machine. Layout runs concurrently here, which is why `kept` is a
            // ConcurrentDictionary and LayoutsMade is bumped with Interlocked.
            Workers.For(0, covers.Count, i =>
            {
                var cover = covers[i];
                // With valid slots this may return a list already in `kept`, so several covers can
                // receive the very same list instance.
                var laid = Layout(cover.Species, cover.Cell, cover.Position, rocks,
                                  siteSeed, cover.Slots, cover.Index);
                // GetValue runs Place only when no placement is attached to this list yet, so a
                // kept layout is seated once and reused. The position captured is this cover's,
                // which matches the kept list because LayoutKey includes the position.
                if (groundY != null)
                    placements.GetValue(laid,
                        made => Place(made, cover.Position, GroundCoverMask.IsCreeper(cover.Species), groundY));
            }, Math.Max(1, Environment.ProcessorCount - 2));
        }

        /// Lays out and places each patch in turn, on the calling thread.
        public static void PrepareInOrder(IReadOnlyList<Cover> covers, RockField rocks,
                                          uint siteSeed, Func<float, float, float> groundY)
        {
            // Same steps as Prepare, but one cover at a time in list order on the calling thread.
            foreach (var cover in covers)
            {
                var laid = Layout(cover.Species, cover.Cell, cover.Position, rocks,
                                  siteSeed, cover.Slots, cover.Index);
                if (groundY != null)
                    placements.GetValue(laid,
                        made => Place(made, cover.Position, GroundCoverMask.IsCreeper(cover.Species), groundY));
            }
        }

        /// <summary>
        /// Finds a placement only for the exact list instance Prepare or PrepareInOrder attached
        /// one to. Calling Place directly registers nothing, and a fresh list from an uncached
        /// Layout call finds nothing.
        /// </summary>
        public static bool TryPlaced(List<Copy> layout, out Placement placement)
            => placements.TryGetValue(layout, out placement);

        /// Points and seating for each copy, resolved once rather than per spawn.
        public sealed class Placement
        {
            /// <summary>
            /// Parallel arrays: At[i] and Turn[i] belong to layout[i].
            /// </summary>
            public Vector3[] At;
            public Quaternion[] Turn;
        }

        /// Points and seating for every copy of a layout at `position`.
        public static Placement Place(List<Copy> layout, Vector2 position, bool creeper,
                                      Func<float, float, float> groundY)
        {
            // Both arrays are sized to the layout, so an empty layout yields empty arrays and no
            // groundY calls.
            var placement = new Placement
            {
                At = new Vector3[layout.Count],
                Turn = new Quaternion[layout.Count]
            };
            for (int i = 0; i < layout.Count; i++)
            {
                var entry = layout[i];
                var (at, turn) = PlaceCopy(in entry, position, creeper, groundY);
                placement.At[i] = at;
                placement.Turn[i] = turn;
            }
            return placement;
        }

        /// Points and seating for one copy of a patch at `position`.
        public static (Vector3 at, Quaternion turn) PlaceCopy(in Copy entry, Vector2 position,
                                                              bool creeper, Func<float, float, float> groundY)
        {
            // Slope comes from central differences with a 0.35 m step, so each copy costs five
            // groundY samples. For ground rising 0.1 m per metre in x, gx = (0.035 + 0.035) / 0.7
            // = 0.1.
            var p = position + entry.Offset;
            float h = 0.35f;
            float gx = (groundY(p.x + h, p.y) - groundY(p.x - h, p.y)) / (2f * h);
            float gz = (groundY(p.x, p.y + h) - groundY(p.x, p.y - h)) / (2f * h);
            var normal = new Vector3(-gx, 1f, gz).normalized;

            // A shoot seats near the ground's own normal. An upright tuft stays
            // closer to Up than a creeping stem does.
            var seatTo = Vector3.Slerp(Vector3.up, normal, creeper ? 0.85f : TuftCore);
            // The copy sits 0.02 m above the sampled ground height.
            float y = groundY(p.x, p.y) + 0.02f;
            // The 2D point's y becomes the site's z here. FromToRotation * yaw applies the heading
            // first and then tilts the result onto seatTo.
            return (
                SiteFrame.ToUnity(p.x, y, p.y),
                Quaternion.FromToRotation(Vector3.up, seatTo) * SiteFrame.YawToUnity(entry.Yaw));
        }

        /// Copies that may stand at once in one slot layout.
        public static int MaxCopies(string species)
        {
            // The per-slot target SlotLayout aims for: creepers 40, ilima 28, pili 20, anything
            // else 1. PatchCopies is the separate budget for the unmasked layouts.
            if (GroundCoverMask.IsCreeper(species)) return 40;
            if (species == "ilima") return 28;
            if (species == "pili") return PatchCopies(species);
            return 1;
        }

        /// <summary>
        /// Becomes Context.Budget, which only Creeper and Clumps spend, e.g. 30 for creepers before
        /// the random cut.
        /// </summary>
        static int PatchCopies(string species)
        {
            if (GroundCoverMask.IsCreeper(species)) return 30;
            if (species == "ilima") return Tufts;
            if (species == "pili") return Tufts;
            return 1;
        }

        /// Ground cover placed as palms are rather than as the bare, exposed shrubs
        /// are. Everything else about how a shrub is drawn must stay as it was.
        public static bool IsGroundCover(string species)
            => species == "pao" || species == Pohuehue ||
               species == "ilima" || species == "pili" || species == "ulei";

        /// <summary>
        /// Only pili is a bunch grass, and that sends SlotLayout into Clustered.
        /// </summary>
        static bool IsBunchGrass(string species) => species == "pili";

        /// Radius of one copy at full scale, metres.
        public static float MatureRadius(string species)
        {
            // Base footprint that every spacing and radius in the layouts is scaled by; ilima and
            // any species not listed get 1.08 m.
            if (species == "pao" || species == Pohuehue) return 0.59f;
            if (species == "pili") return 0.45f;
            if (species == "ulei") return 0.8f;
            return 1.08f;
        }

        /// <summary>
        /// Unmasked and uncached layout. It draws from a "cover-" stream, apart from SlotLayout's
        /// "slot-" stream, so the two paths never share draws for the same cell. LayoutsMade is not
        /// counted here.
        /// </summary>
        public static List<Copy> Layout(string species, SiteData.Cell cell, Vector2 position,
                                        RockField rocks, uint siteSeed)
        {
            var hex = new RockLayout.HexShape(cell);
            var random = GroundRandom.For(siteSeed, "cover-" + species, cell.index);
            var rockSurfaces = new List<(Vector2 center, float radius)>();
            if (rocks != null)
            {
                var near = new List<int>();
                // Gathers rocks within the hex circumradius plus 1 m of the cell centre, so rocks
                // just outside the cell still push copies away.
                rocks.RocksNear(cell.x, cell.z, hex.Circumradius + 1f, near);
                foreach (int i in near)
                {
                    var rock = rocks.Rock(i);
                    rockSurfaces.Add((new Vector2(rock.X, rock.Z), rock.Radius));
                }
            }

            var context = new Context(hex, rockSurfaces, position, species);

            // The creeper test comes first; ilima and pili get Clumps, and any other species gets
            // a single copy at the patch position.
            var copies = GroundCoverMask.IsCreeper(species) ? Creeper(ref random, context)
                : species == "ilima" || species == "pili" ? Clumps(ref random, context)
                : Single(position);

            // Earliest to emerge first. Ties fall back to draw index, so the order
            // never varies with generation timing.
            var order = new List<int>(copies.Count);
            for (int i = 0; i < copies.Count; i++) order.Add(i);
            // List.Sort is not stable, so the index tiebreak keeps copies with equal Delay in
            // their draw order.
            order.Sort((a, b) =>
            {
                int c = copies[a].Delay.CompareTo(copies[b].Delay);
                return c == 0 ? a.CompareTo(b) : c;
            });
            var sorted = new List<Copy>(copies.Count);
            foreach (int i in order) sorted.Add(copies[i]);
            return sorted;
        }

        /// A stand of one shoot at the patch position.
        static List<Copy> Single(Vector2 position)
        {
            // If GrassHardSurfaces.Current is null, the lifted comparison null < 0f is false and
            // the scale is 1. Fields not set stay zero, so the copy stands at the patch position
            // with heading 0.
            var copies = new List<Copy>();
            copies.Add(new Copy
            {
                // A shoot standing on a hard surface is shrunk out of sight.
                Scale = Torlavex.Grass.GrassHardSurfaces.Current?.DistanceAt(position.x, -position.y) < 0f
                    ? OnHardSurfaceScale : 1f,
                Across = 1f, Along = 1f, Height = 1f, PoseCap = 4f, Importance = 1f
            });
            return copies;
        }

        /// Whether slot layouts are kept for reuse; `-coverLayouts now` turns it off.
        public static readonly bool KeepLayouts
            = LaunchArguments.Value("-coverLayouts") != "now";

        /// Over the whole process rather than one instance.
        static readonly ConcurrentDictionary<LayoutKey, List<Copy>> kept = new ConcurrentDictionary<LayoutKey, List<Copy>>();

        /// <summary>
        /// Keyed by list identity: an entry lasts only while its list is reachable, so lists
        /// dropped from `kept` take their placements with them once nothing else holds them.
        /// </summary>
        static readonly ConditionalWeakTable<List<Copy>, Placement> placements
            = new ConditionalWeakTable<List<Copy>, Placement>();

        /// <summary>
        /// When this count is reached the whole cache is emptied, not just one entry.
        /// </summary>
        const int MaxKept = 60000;

        /// How many slot layouts have been built rather than found already kept.
        public static long LayoutsMade;

        /// <summary>
        /// Empties `kept` only. LayoutsMade keeps counting, and placements on lists still held
        /// elsewhere remain.
        /// </summary>
        public static void Forget() => kept.Clear();

        /// The number of layouts retained.
        public static int Kept => kept.Count;

        /// <summary>
        /// Identity of one slot layout. RockField is compared by reference, so two fields with
        /// equal contents make separate entries. The position is compared as exact floats, so a
        /// position that differs in its last bit builds a new layout.
        /// </summary>
        readonly struct LayoutKey : IEquatable<LayoutKey>
        {
            readonly string species, hex, signature;
            readonly float x, z;
            readonly int index;
            readonly uint seed;
            readonly RockField rocks;

            public LayoutKey(string species, string hex, Vector2 position, string signature,
                             int index, RockField rocks, uint seed)
            {
                this.species = species; this.hex = hex; this.x = position.x; this.z = position.y;
                this.signature = signature; this.index = index; this.rocks = rocks; this.seed = seed;
            }

            public bool Equals(LayoutKey other)
                => species == other.species && hex == other.hex && x.Equals(other.x) && z.Equals(other.z)
                && signature == other.signature && index == other.index && seed == other.seed
                && ReferenceEquals(rocks, other.rocks);

            public override bool Equals(object other) => other is LayoutKey key && Equals(key);

            /// <summary>
            /// The rock field is hashed by identity to match the ReferenceEquals test in Equals.
            /// </summary>
            public override int GetHashCode() => HashCode.Combine(species, hex, x, z, signature,
                index, seed, rocks == null ? 0 : RuntimeHelpers.GetHashCode(rocks));
        }

        /// One patch to lay out, as it arrives with the cells it belongs to.
        public readonly struct Cover
        {
            /// <summary>
            /// Slots and Index choose the mask slot this patch fills. A null Slots or an
            /// out-of-range Index sends Layout down the unmasked, uncached path.
            /// </summary>
            public readonly string Species;
            public readonly SiteData.Cell Cell;
            public readonly Vector2 Position;
            public readonly IReadOnlyList<GroundCoverMask.Slot> Slots;
            public readonly int Index;

            public Cover(string species, SiteData.Cell cell, Vector2 position,
                         IReadOnlyList<GroundCoverMask.Slot> slots, int index)
            {
                Species = species;
                Cell = cell;
                Position = position;
                Slots = slots;
                Index = index;
            }
        }

        /// Whether the slot layout for these arguments is already kept.
        public static bool IsKept(string species, SiteData.Cell cell, Vector2 position,
                                  RockField rocks, uint siteSeed,
                                  IReadOnlyList<GroundCoverMask.Slot> slots, int index)
            => KeepLayouts && slots != null && index >= 0 && index < slots.Count
               && IsGroundCover(species)
               && kept.ContainsKey(new LayoutKey(species, cell.index, position,
                                                 GroundCoverMask.Signature(slots), index, rocks, siteSeed));

        /// <summary>
        /// Three outcomes: invalid slot or species falls back to the unmasked layout, a disabled
        /// cache builds fresh every call, otherwise a kept list is returned or built and stored.
        /// GroundCoverMask.Signature is recomputed on every call, hit or miss.
        /// </summary>
        public static List<Copy> Layout(string species, SiteData.Cell cell, Vector2 position,
                                        RockField rocks, uint siteSeed,
                                        IReadOnlyList<GroundCoverMask.Slot> slots, int index)
        {
            if (slots == null || index < 0 || index >= slots.Count || !IsGroundCover(species))
                return Layout(species, cell, position, rocks, siteSeed);

            if (!KeepLayouts)
                return SlotLayout(species, cell, position, rocks, siteSeed, slots, index);

            var key = new LayoutKey(species, cell.index, position,
                                    GroundCoverMask.Signature(slots), index, rocks, siteSeed);
            if (kept.TryGetValue(key, out var made)) return made;
            // Two threads that miss on the same key at once both build a layout. The lists are
            // equal in content, the later write wins, and the earlier caller keeps its own
            // instance with its own placement.
            var laid = SlotLayout(species, cell, position, rocks, siteSeed, slots, index);
            // Cleared rather than evicted one entry: a colony laid out again is
            // the same list, so the cap costs time rather than correctness.
            if (kept.Count >= MaxKept) kept.Clear();
            kept[key] = laid;
            return laid;
        }

        static List<Copy> SlotLayout(string species, SiteData.Cell cell, Vector2 position,
                                     RockField rocks, uint siteSeed,
                                     IReadOnlyList<GroundCoverMask.Slot> slots, int index)
        {
            // Counts every build, including builds made with the cache turned off.
            Interlocked.Increment(ref LayoutsMade);
            var hex = new RockLayout.HexShape(cell);
            // Seeded from the site seed, the species and the cell index only.
            var random = GroundRandom.For(siteSeed, "slot-" + species, cell.index);

            var rockSurfaces = new List<(Vector2 center, float radius)>();
            if (rocks != null)
            {
                var near = new List<int>();
                // A runner reaches out from the patch, so a rock that would not suppress
                // the colony's middle can still suppress a shoot at its far end.
                rocks.RocksNear(cell.x, cell.z,
                    hex.Circumradius + 1f + (species == Pohuehue ? RunnerReach : 0f), near);
                foreach (int i in near)
                {
                    var rock = rocks.Rock(i);
                    rockSurfaces.Add((new Vector2(rock.X, rock.Z), rock.Radius));
                }
            }

            var context = new Context(hex, rockSurfaces, position, species);
            bool creeper = GroundCoverMask.IsCreeper(species);
            bool runner = species == Pohuehue;
            // E.g. 40 - 10 = 30 for the runner species, 28 for ilima, 20 for pili.
            int target = MaxCopies(species) - (runner ? RunnerCopies : 0);
            // How much of the mask counts as this cell's, measured once over the
            // whole patch rather than once per candidate point.
            float threshold = GroundCoverMask.HexThreshold(cell, slots);

            var candidates = new List<(Vector2 at, float depth)>();
            // The scan covers the square around the cell centre out to the circumradius; a 3 m
            // circumradius gives about 21 × 21 grid points.
            float reach = context.Hex.Circumradius;
            bool ulei = species == "ulei";
            float jitter = ulei ? UleiJitter : 0.1f;
            float safeMargin = ulei ? UleiEdgeMargin : 0.15f;

            // Which points this patch keeps. A copy may only be placed where its
            // own mask would draw it.
            using (Torlavex.PerfMarkers.CoverScan.Auto())
            for (float x = cell.x - reach; x <= cell.x + reach; x += TuftCore)
            for (float z = cell.z - reach; z <= cell.z + reach; z += TuftCore)
            {
                // Both jitter draws happen before any test rejects the point, so the stream
                // advances the same way whatever the rocks and mask do.
                var p = new Vector2(x + random.Centered() * jitter, z + random.Centered() * jitter);
                if (!context.Hex.Contains(p, safeMargin)) continue;
                // A point needs at least 0.05 m of clearance from the nearest rock or hard-surface
                // clearance band.
                if (context.RockDepth(p, out _) > -0.05f) continue;
                // Only points where this slot wins the mask are kept; the returned depth ranks how
                // far inside the slot's region the point lies.
                if (GroundCoverMask.SlotAt(p.x, -p.y, slots, out float depth, threshold) != index) continue;
                candidates.Add((p, depth));
            }
            // With no usable point the patch becomes one copy at its position, still shrunk on
            // hard ground.
            if (candidates.Count == 0) return Single(context.Position);

            using var pick = Torlavex.PerfMarkers.CoverPick.Auto();
            var placed = new List<int>();
            // The deepest candidate seeds the set; the strict > keeps the earliest of any ties.
            int first = 0;
            for (int i = 1; i < candidates.Count; i++)
                if (candidates[i].depth > candidates[first].depth) first = i;
            placed.Add(first);
            // distance[i] holds each candidate's distance to the nearest placed copy and starts
            // out measured from the seed.
            var distance = new float[candidates.Count];
            for (int i = 0; i < distance.Length; i++)
                distance[i] = (candidates[i].at - candidates[first].at).magnitude;
            bool bunch = IsBunchGrass(species);
            // E.g. non-ulei creeper 0.59 × 0.85 ≈ 0.50 m, pili 0.45 × 1.15 ≈ 0.52 m, ilima 1.08 ×
            // 0.75 = 0.81 m.
            float spread = context.Mature *
                (creeper ? (ulei ? UleiGap : 0.85f) : (bunch ? 1.15f : IlimaGap));

            // `placed` already holds the seed, so every dart must also clear it; when the shuffle
            // reaches the seed, its zero distance to itself rejects it.
            if (ulei)
            {
                // Shuffled dart throwing: candidates are visited in random order and
                // each is kept if it stands clear of every one already kept.
                var order = new int[candidates.Count];
                for (int i = 0; i < order.Length; i++) order[i] = i;
                for (int i = order.Length - 1; i > 0; i--)
                {
                    // Fisher–Yates shuffle; the Min clamp keeps j from exceeding i.
                    int j = Mathf.Min(i, (int)(random.Next() * (i + 1)));
                    (order[i], order[j]) = (order[j], order[i]);
                }
                float spacing2 = spread * spread;
                foreach (int idx in order)
                {
                    if (placed.Count >= target) break;
                    bool ok = true;                                       // spacing
                    foreach (int p in placed)
                        if ((candidates[p].at - candidates[idx].at).sqrMagnitude < spacing2)
                        { ok = false; break; }
                    if (ok) placed.Add(idx);
                }
            }
            else while (placed.Count < target)
            {
                // Farthest-point sampling: placed points have distance 0, so they are never picked
                // again while spread is positive.
                int best = -1;
                for (int i = 0; i < distance.Length; i++)
                {
                    if (best < 0 || distance[i] > distance[best]) best = i;
                }
                // Farthest point first, stopping once nothing left is at least
                // `spread` from every copy already placed.
                if (best < 0 || distance[best] < spread) break;
                // E.g. with spread 0.5, a candidate 1.2 m from everything placed is taken next and
                // then lowers its neighbours' distances.
                placed.Add(best);
                for (int i = 0; i < distance.Length; i++)
                    distance[i] = Mathf.Min(distance[i], (candidates[i].at - candidates[best].at).magnitude);
            }

            // Clustered uses only the seed index and how many points were kept; it lays out its
            // own positions.
            if (bunch)
                return Clustered(ref random, context, candidates, first, placed.Count,
                                 slots, index, threshold);

            // Deepest inside the mask first; ties keep candidate order.
            placed.Sort((a, b) =>
            {
                // Sorted deepest first so that rank 0, the earliest and most important copy, sits
                // deepest in the mask.
                int c = candidates[b].depth.CompareTo(candidates[a].depth);
                return c == 0 ? a.CompareTo(b) : c;
            });

            var runAlong = GroundCoverMask.Direction(slots[index].Field);
            // Turns the mask's run direction into a yaw, e.g. (1, 0) gives atan2(0, 1) = 0 and so
            // a yaw of π/2.
            float headYaw = Mathf.PI * 0.5f - Mathf.Atan2(-runAlong.y, runAlong.x);

            var copies = new List<Copy>(placed.Count + (runner ? RunnerCopies : 0));
            var placedCentroid = Vector2.zero;
            foreach (int k in placed) placedCentroid += candidates[k].at;
            // The Max guard is there for the division; `placed` always holds at least the seed by
            // now.
            placedCentroid /= Mathf.Max(1, placed.Count);

            for (int n = 0; n < placed.Count; n++)
            {
                var (at, depth) = candidates[placed[n]];
                float gap = float.MaxValue;
                foreach (int m in placed)
                    if (m != placed[n]) gap = Mathf.Min(gap, (candidates[m].at - at).magnitude);
                // A lone copy has no neighbour, so its gap is taken as twice the mature radius.
                if (gap == float.MaxValue) gap = context.Mature * 2f;
                // Evenly spaced ranks, e.g. five copies get 0, 0.25, 0.5, 0.75, 1.
                float rank = placed.Count > 1 ? n / (placed.Count - 1f) : 0f;

                // Near the mask's edge a runner's copy turns to point outward from
                // the colony and thins.
                var outward = at - placedCentroid;
                // Only runner-species copies taper. Depth 0.4 or more gives 0, depth 0 gives 1,
                // depth 0.2 gives SmoothStep of 0.5 = 0.5. Above 0.5 the yaw turns outward, Across
                // shrinks toward 0.7× and Along grows toward 1.25×.
                float tongue = runner && outward.sqrMagnitude > 0.0001f
                    ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(depth / 0.4f)) : 0f;

                // Mathf.Lerp clamps its factor, so depth beyond 0 to 1 saturates. Example for a
                // non-ulei creeper: gap 0.6 and Mature 0.59 give 0.6 / 0.59 × 1.6 ≈ 1.63, then ×
                // 1.1 at full depth ≈ 1.79, then × 0.85 for the runner species ≈ 1.52. Ilima at
                // depth 0 gets only 0.55 of its clamped size.
                float scale = creeper
                    ? (ulei
                        ? Mathf.Clamp(gap / context.Mature * UleiReach *
                                      (UleiSpread > 0f
                                        ? Mathf.Exp(UleiSpread * Gaussian(ref random))
                                        : 1f),
                                      UleiScaleMin, UleiScaleMax)
                          * Mathf.Lerp(0.85f, 1.10f, depth)
                        : Mathf.Clamp(gap / context.Mature * 1.6f, 0.8f, 2.3f)
                          * Mathf.Lerp(0.85f, 1.10f, depth)
                          * (runner ? 0.85f : 1f))
                    : Mathf.Clamp(gap / context.Mature * IlimaReach *
                                  Mathf.Exp(IlimaSpread * Gaussian(ref random)),
                                  IlimaScaleMin, IlimaScaleMax)
                      * Mathf.Lerp(IlimaEdge, 1.1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(depth / 0.6f)));

                // Initializer expressions run in the order written, so reordering these fields
                // reorders the random draws. Delay runs from about 0 up to 2.4 + 0.3 s by rank,
                // and Importance falls from 1 to 0.15. A non-creeper's Height grows for small
                // copies: scale 0.6 gives 1 / √0.6 ≈ 1.29, and scale 1 or more gives 1.
                copies.Add(new Copy
                {
                    Offset = at - position,
                    Yaw = creeper
                        ? ((tongue > 0.5f ? Mathf.PI * 0.5f - Mathf.Atan2(outward.y, outward.x) : headYaw)
                           + (ulei ? random.Range(-UleiYawSpread, UleiYawSpread)
                              : runner ? random.Range(-0.7f, 0.7f) : random.Range(-0.35f, 0.35f)))
                        : random.Next() * Mathf.PI * 2f,
                    Scale = scale,
                    Across = (creeper ? random.Range(0.9f, 1.15f) : random.Range(0.85f, 1.15f))
                             * Mathf.Lerp(1f, 0.7f, tongue),
                    Along = (creeper
                             ? (ulei ? random.Range(UleiAlongMin, UleiAlongMax)
                                : random.Range(1.2f, TuftScaleMax))
                             : random.Range(0.85f, 1.15f)) * Mathf.Lerp(1f, 1.25f, tongue),
                    Height = creeper
                        ? random.Range(ulei ? UleiHeightMin : 0.5f,
                                       ulei ? UleiHeightMax : 0.65f)
                          * (runner ? Mathf.Lerp(0.7f, TuftLogSd, tongue) : 1f)
                        : random.Range(0.8f, 1.15f) * Mathf.Clamp(1f / Mathf.Sqrt(scale), 1f, 1.4f),
                    // A patch runs along the ground from where it came up, so its
                    // copies appear out along it rather than standing up together.
                    Delay = rank * 2.4f + random.Range(0f, TuftCore),
                    PoseCap = Mathf.Lerp(4f, 3.3f, rank),
                    Grow = creeper ? 1.6f : 0f,
                    Importance = Mathf.Lerp(1f, 0.15f, rank),
                    Radius = context.Mature * scale
                });
            }

            // Copies come back in depth-rank order with any runner copies after them; this path
            // does no sort by Delay.
            if (runner) Runners(ref random, context, copies, position, RunnerCopies);
            return copies;
        }

        /// Runners along the creeper's edge.
        ///
        /// A few headings are sent out from the colony; each starts at the copy
        /// farthest that way and lays shoots 0.9-1.2 m apart, rooting at each node,
        /// so a colony's runners all point away from its centre.
        static void Runners(ref GroundRandom random, Context context,
                            List<Copy> copies, Vector2 position, int budget)
        {
            // A runner node must pass the hex test with margin -RunnerReach and stand at least 0.1
            // m clear of rock.
            bool Open(Vector2 z) => context.Hex.Contains(z, -RunnerReach)
                && context.RockDepth(z, out _) <= -0.1f;

            // Runners only start from the copies laid out before this call, never from each other.
            int existing = copies.Count;
            if (existing == 0) return;

            var centroid = Vector2.zero;
            for (int i = 0; i < existing; i++) centroid += copies[i].Offset;
            // The colony centroid in site coordinates, measured from the patch position.
            centroid = position + centroid / existing;

            int sent = 3 + random.Int(2);
            float headYaw = random.Next() * Mathf.PI * 2f;
            int made = 0;

            // Headings are spread evenly round the compass, e.g. four headings 90° apart, each
            // nudged by up to 0.4 rad.
            for (int s = 0; s < sent && made < budget; s++)
            {
                // Each sprawls away from the colony centre, broken up a little.
                float heading = headYaw + s * (Mathf.PI * 2f / sent) + random.Range(-0.4f, 0.4f);

                // The copy farthest that way from the centroid sends it, so the
                // sprawl radiates from wherever the colony's bulk actually is.
                var outward = new Vector2(Mathf.Cos(heading), Mathf.Sin(heading));
                int from = 0;
                float over = float.MinValue;
                for (int i = 0; i < existing; i++)
                {
                    var offset = position + copies[i].Offset - centroid;
                    // Scores how far a copy reaches along the heading: its projection plus half
                    // its radius, minus half its sideways distance from the heading line. A copy 2
                    // m out and 1 m off the line scores 2 + r/2 - 0.5.
                    float along = Vector2.Dot(offset, outward)
                                  + copies[i].Radius * 0.5f
                                  - Mathf.Abs(offset.x * outward.y - offset.y * outward.x) * 0.5f;
                    if (along > over) { over = along; from = i; }
                }
                // The runner starts half a radius beyond its sending copy; if that point is
                // closed, this heading is skipped without a retry.
                var at = position + copies[from].Offset + outward * (copies[from].Radius * 0.5f);
                if (!Open(at)) continue;

                int runners = 3 + random.Int(3);
                for (int n = 0; n < runners && made < budget; n++)
                {
                    // Turns a little at each node, as a stolon's shoots do.
                    heading += random.Centered() * 0.5f;
                    // A fresh step length of 0.9 to 1.2 m is drawn at every node.
                    float step = random.Range(0.9f, 1.2f);
                    var next = at + new Vector2(Mathf.Cos(heading), Mathf.Sin(heading)) * step;

                    // Bend around rather than off the edge, then stop if there
                    // is nowhere left to root.
                    for (int tries = 0; tries < 4 && !Open(next); tries++)
                    {
                        // The heading is changed in place and keeps any turn it takes, trying
                        // offsets of +0.7, -0.7, 0 and -1.4 rad from the incoming heading.
                        heading += ((tries % 2 == 0 ? 1 : -2) * 0.7f);
                        next = at + new Vector2(Mathf.Cos(heading), Mathf.Sin(heading)) * step;
                    }
                    if (!Open(next)) break;

                    // Where this runner lands may cross stone between its nodes,
                    // even when both ends are usable, so check the midpoint too.
                    var bridge = (at + next) * 0.5f;
                    // A closed midpoint ends the whole runner, not just this node.
                    if (!Open(bridge)) break;
                    at = next;

                    // t runs from 1/runners up to 1, so scale shrinks from about 1 toward 0.75
                    // along the runner.
                    var t = (n + 1f) / runners;
                    float scale = Mathf.Lerp(1f, 0.75f, t) * random.Range(0.9f, 1.1f);
                    made++;

                    // The copy stands at the midpoint between nodes, not at the node. Delay is the
                    // sender's delay plus 0.2 + 0.25 per node, capped at 3.2 s.
                    copies.Add(new Copy
                    {
                        Offset = bridge - position,
                        Yaw = Mathf.PI * 0.5f - heading + random.Range(-0.15f, 0.15f),
                        Scale = scale,
                        Across = random.Range(0.6f, 0.75f),
                        Along = random.Range(1.4f, 1.7f),
                        Height = random.Range(0.35f, 0.45f),

                        // Comes up after the copy that sends it and spreads outward
                        // over a few seconds.
                        Delay = Mathf.Min(3.2f, copies[from].Delay + 0.2f + n * 0.25f + random.Range(0f, 0.1f)),
                        PoseCap = Mathf.Lerp(3.9f, 3.4f, t),
                        Grow = 0.9f,
                        Importance = Mathf.Lerp(0.5f, 0.2f, t),
                        Radius = context.Mature * scale
                    });
                }
            }
        }

        /// One N(0, 1) draw by the Box-Muller transform: two uniforms become a
        /// standard normal, from which the caller applies its own mean and spread.
        static float Gaussian(ref GroundRandom random)
        {
            // 1 - u keeps the log off zero.
            float u = 1f - random.Next();
            // Only the cosine half of the transform is kept, so every call uses up two draws.
            float v = random.Next();
            return Mathf.Sqrt(-2f * Mathf.Log(u)) * Mathf.Cos(2f * Mathf.PI * v);
        }

        /// A 2D Thomas cluster process. Parents are picked among the candidates;
        /// each daughter lands at its parent plus an isotropic Gaussian kick of
        /// `sigma` on every axis, and must stand inside the mask and clear of the
        /// copies already placed.
        static List<Copy> Clustered(ref GroundRandom random, Context context,
            List<(Vector2 at, float depth)> candidates, int first, int count,
            IReadOnlyList<GroundCoverMask.Slot> slots, int index, float threshold)
        {
            // Parent spacing follows the number of candidates per copy, so the gap
            // between colonies stays the same however much of the cell is kept.
            float space = Mathf.Sqrt(candidates.Count * 0.09f / Mathf.Max(count, 1));
            // 0.09 is the square of the 0.3 m scan step, so candidates × 0.09 is roughly the kept
            // area. For 400 candidates and 20 copies: space = √1.8 ≈ 1.34 m, sigma ≈ 0.66 m,
            // parents = round(13) = 13.
            float sigma = ThomasSigma * space;
            int parents = Mathf.Max(1, Mathf.RoundToInt(ThomasKappa * count));
            // The first colony centres on the deepest point; the others are random candidates, and
            // repeats are possible.
            var centres = new List<Vector2>(parents) { candidates[first].at };
            for (int i = 1; i < parents; i++)
                centres.Add(candidates[random.Int(candidates.Count)].at);

            var placed = new List<(Vector2 at, float scale, int cluster, int order)>(count);
            // used[p] counts copies per colony, so each copy's `order` is its place within its
            // colony.
            var used = new int[parents];
            for (int i = 0; i < count; i++)
            {
                // Log-normal size, clamped so no copy grows much larger than the rest.
                float scale = Mathf.Clamp(
                    TuftMedian * Mathf.Exp(TuftLogSd * Gaussian(ref random)),
                    TuftScaleMin, TuftScaleMax);
                float radius = context.Mature * scale;
                // The very first copy always belongs to colony 0 and on its first try stands
                // exactly at the deepest point.
                int parent = i == 0 ? 0 : random.Int(parents);
                bool ok = false;
                Vector2 at = Vector2.zero;
                float depth = 0f;
                for (int tries = 0; !ok && tries < 12; tries++)
                {
                    at = i == 0 && tries == 0
                        ? centres[0]
                        : centres[parent] + new Vector2(Gaussian(ref random), Gaussian(ref random)) * sigma;
                    // Spacing allows heavy overlap: two 0.45 m tufts at scale 1 need only (0.45 +
                    // 0.45) × 0.3 = 0.27 m between centres.
                    ok = Usable(at, out depth)
                         && Spaced(at, radius * Mathf.Lerp(0.85f, 1.1f, depth));
                    // After six misses the copy tries a different colony for its remaining
                    // attempts.
                    if (!ok && tries == 5 && i > 0) parent = random.Int(parents);
                }
                // Failing that, any candidate point, joined to the nearest colony.
                for (int tries = 0; !ok && tries < 16; tries++)
                {
                    // Fallback: up to 16 random candidate points, each adopted by whichever colony
                    // centre is nearest.
                    at = candidates[random.Int(candidates.Count)].at;
                    ok = Usable(at, out depth) && Spaced(at, radius * Mathf.Lerp(0.85f, 1.1f, depth));
                    if (ok) parent = NearestCentre(at);
                }
                // After 28 failed attempts the copy is dropped, so fewer than `count` copies can
                // come back and `used` stays untouched.
                if (!ok) continue;
                // The depth lerp is folded into the stored scale, matching the radius used in the
                // spacing test.
                placed.Add((at, scale * Mathf.Lerp(0.85f, 1.1f, depth), parent, used[parent]));
                used[parent]++;
            }
            // When nothing was placed the patch falls back to one copy at its position.
            if (placed.Count == 0) return Single(context.Position);

            bool Spaced(Vector2 p, float radius)
            {
                // Reads `placed` as it grows, so each new copy is checked against every copy
                // accepted before it.
                foreach (var other in placed)
                    if ((other.at - p).magnitude
                        < (radius + context.Mature * other.scale) * 0.3f) return false;
                return true;
            }

            // Inside the hex, off rock, and where the mask draws this slot.
            bool Usable(Vector2 p, out float depth)
            {
                depth = 0f;
                // The same tests as the scan, but with a fixed 0.15 m hex margin and no jitter.
                return context.Hex.Contains(p, 0.15f)
                    && context.RockDepth(p, out _) <= -0.05f
                    && GroundCoverMask.SlotAt(p.x, -p.y, slots, out depth, threshold) == index;
            }

            int NearestCentre(Vector2 p)
            {
                int nearest = 0;
                for (int i = 1; i < centres.Count; i++)
                    if ((centres[i] - p).sqrMagnitude < (centres[nearest] - p).sqrMagnitude)
                        nearest = i;
                return nearest;
            }

            var copies = new List<Copy>(placed.Count);
            for (int i = 0; i < placed.Count; i++)
            {
                var (at, scale, cluster, order) = placed[i];
                int total = used[cluster];
                float rank = total > 1 ? order / (total - 1f) : 0f;
                // This is the colony index scaled to 0 to 1, e.g. colony 6 of 13 gives 0.5. It
                // delays later colonies and lowers their founders' Importance.
                float importance = parents > 1 ? cluster / (parents - 1f) : 0f;
                // Delay example: a copy of colony 6 of 13 at rank 0.5 comes up after 0.9 + 0.3 +
                // (0.02 to 0.3) s, while copy 0 always gets 0. Grow is left at 0.
                copies.Add(new Copy
                {
                    Offset = at - context.Position,
                    Yaw = random.Next() * Mathf.PI * 2f,
                    Scale = scale,
                    Across = random.Range(0.85f, 1.15f) * TuftWidth,
                    Along = random.Range(0.85f, 1.15f) * TuftWidth,
                    Height = random.Range(0.8f, 1.15f),

                    // A colony emerges over time rather than appearing whole: the
                    // founder first, the rest opening around it.
                    Delay = i == 0 ? 0f : importance * 1.8f + rank * 0.6f + random.Range(0.02f, TuftCore),
                    PoseCap = Mathf.Lerp(4f, 3.4f, rank),
                    // Each colony's first copy keeps best; later daughters go first.
                    Importance = order == 0 ? Mathf.Lerp(1f, 0.7f, importance)
                                            : Mathf.Lerp(0.6f, 0.15f, rank),
                    Radius = context.Mature * scale
                });
            }
            // Earliest to emerge first, ties by build order.
            var sorted = new List<int>(copies.Count);
            for (int i = 0; i < copies.Count; i++) sorted.Add(i);
            // Index tiebreak for the same reason as in Layout: List.Sort is not stable.
            sorted.Sort((a, b) =>
            {
                int c = copies[a].Delay.CompareTo(copies[b].Delay);
                return c == 0 ? a.CompareTo(b) : c;
            });
            var outOrdered = new List<Copy>(copies.Count);
            foreach (int i in sorted) outOrdered.Add(copies[i]);
            return outOrdered;
        }

        /// True when the copy's centre lies within a trunk's radius (z) plus a
        /// share of the copy's own radius.
        public static bool Suppressed(in Copy copy, Vector2 position, IReadOnlyList<Vector3> trunks)
        {
            // Each trunk packs its position into x and y and its radius into z.
            if (trunks == null) return false;
            var p = position + copy.Offset;
            foreach (var trunk in trunks)
            {
                // E.g. trunk radius 0.4 and copy radius 0.59 give a reach of 0.4 + 0.21 ≈ 0.61 m.
                float reach = trunk.z + copy.Radius * 0.35f;
                if ((p - new Vector2(trunk.x, trunk.y)).sqrMagnitude < reach * reach) return true;
            }
            return false;
        }

        /// True when the copy's centre lies within `stemShare` of its radius of
        /// any of the given segments.
        public static bool OnWire(in Copy copy, Vector2 position,
                                  IReadOnlyList<(Vector2 a, Vector2 b)> wires, float stemShare)
        {
            if (wires == null || stemShare <= 0f) return false;
            var p = position + copy.Offset;
            float reach = copy.Radius * stemShare;
            foreach (var (a, b) in wires)
            {
                var ab = b - a;
                // Projects the copy onto the segment and clamps to its ends; a segment of
                // near-zero length is treated as the point a.
                float t = ab.sqrMagnitude > 1e-8f
                    ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                if ((p - (a + ab * t)).sqrMagnitude < reach * reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Unmasked layout for ilima and pili: a few colonies, each a crown with rings of tufts,
        /// plus low-importance outliers.
        /// </summary>
        static List<Copy> Clumps(ref GroundRandom random, Context context)
        {
            var copies = new List<Copy>();
            // Outliers are set aside from the budget before the colonies spend what is left.
            int patchBudget = context.Budget - random.Int(5);
            int colonies = 3 + random.Int(3);
            int outliers = 1 + random.Int(3);
            int budget = patchBudget - outliers;
            var centres = new List<Vector2>();

            for (int c = 0; c < colonies && budget > 0; c++)
            {
                // Colony centres are pushed apart from one another.
                var centre = context.PickCenter(ref random, 0.7f, 4);
                // Each earlier centre closer than 2.2 m pushes this one out to exactly 2.2 m along
                // the line between them, checked in list order.
                foreach (var other in centres)
                {
                    var delta = centre - other;
                    if (delta.magnitude < 2.2f)
                        centre = other + delta.normalized * 2.2f;
                }
                // A colony that cannot be settled is skipped before its share is taken, so its
                // budget passes to later colonies.
                if (!context.Settle(ref centre, 0.35f, 0.5f)) continue;
                centres.Add(centre);

                // The last colony takes what remains; the others take 35 to 60% of it, e.g. 5 to 9
                // of a remaining 15.
                int count = c == colonies - 1
                    ? budget
                    : Mathf.Max(1, Mathf.RoundToInt(budget * random.Range(0.35f, 0.6f)));
                budget -= count;

                float scale = random.Range(0.95f, 1.35f);
                float rootYaw = random.Next() * Mathf.PI * 2f;
                for (int n = 0; n < count; n++)
                {
                    Vector2 at;
                    float arms;
                    if (n == 0)
                    {
                        at = centre;
                        arms = scale * random.Range(1.0f, 1.2f);
                    }
                    else
                    {
                        // An inner ring of four, then an outer ring of smaller tufts.
                        int arm = n < 5 ? 1 : 2;
                        // Successive tufts step 2.2 rad round the crown, so neighbours in the ring
                        // are spread apart.
                        float heading = rootYaw + n * 2.2f + random.Range(-0.5f, 0.5f);
                        float reach = context.Mature * scale *
                                      (arm == 1 ? random.Range(0.75f, 1.15f) : random.Range(1.4f, 1.9f));
                        at = centre + new Vector2(Mathf.Cos(heading), Mathf.Sin(heading)) * reach;
                        // Inner-ring tufts sit 0.75 to 1.15 mature radii out at near-crown size;
                        // the outer ring sits 1.4 to 1.9 out and smaller.
                        arms = scale * (arm == 1 ? random.Range(0.75f, 1.05f) : random.Range(0.55f, 0.85f));
                    }
                    // A tuft that cannot be settled is dropped without a retry, so a colony may
                    // end up short.
                    if (!context.Settle(ref at, context.Mature * arms * TuftCore, 0.25f)) continue;

                    // 0 for the crown, 0.5 for the inner ring and 1 for the outer ring; it drives
                    // Delay and Importance.
                    float rank = n == 0 ? 0f : n < 5 ? 0.5f : 1f;
                    copies.Add(new Copy
                    {
                        Offset = at - context.Position,
                        Yaw = random.Next() * Mathf.PI * 2f,
                        Scale = arms,
                        Across = random.Range(0.85f, 1.15f),
                        Along = random.Range(0.85f, 1.15f),
                        Height = random.Range(0.8f, 1.15f),

                        // A colony multiplying in place: the parent is there first
                        // and the daughters open around it.
                        Delay = c * 0.35f + rank * 0.9f + random.Range(0f, 0.4f),
                        PoseCap = n == 0 ? 4f : random.Range(3.4f, 4f),

                        // The crown is what the eye rests on, so it keeps while the tufts go.
                        Importance = n == 0 ? 1f : Mathf.Lerp(0.75f, 0.35f, rank) * random.Range(0.8f, 1f),
                        Radius = context.Mature * arms
                    });
                }
            }

            // Single-plant stands of a few tufts.
            for (int o = 0; o < outliers; o++)
            {
                // Outliers may fall anywhere in the hex, clear of the colonies' spacing rules.
                var at = context.Hex.RandomPoint(ref random, 0.4f);
                float scale = random.Range(0.4f, 0.65f);
                if (!context.Settle(ref at, context.Mature * scale * TuftCore, TuftCore)) continue;

                copies.Add(new Copy
                {
                    Offset = at - context.Position,
                    Yaw = random.Next() * Mathf.PI * 2f,
                    Scale = scale,
                    Across = 1f,
                    Along = 1f,
                    Height = random.Range(0.85f, 1.1f),
                    Delay = random.Range(1.6f, 2.6f),
                    PoseCap = random.Range(2.8f, 3.6f),
                    // The expendable tier: taken first when a GPU cap bites.
                    Importance = random.Range(0.05f, 0.2f),
                    Radius = context.Mature * scale
                });
            }
            return copies;
        }

        /// <summary>
        /// Unmasked creeper layout: colony centres, runners walking out from them, then fill copies
        /// spaced away from what is already there.
        /// </summary>
        static List<Copy> Creeper(ref GroundRandom random, Context context)
        {
            // A few colony centres, each sending runners outward, then fill.
            var copies = new List<Copy>();
            int patchBudget = context.Budget - random.Int(7);

            // Three colonies for about 35% of draws, two otherwise.
            int colonies = random.Next() < 0.35f ? 3 : 2;
            var centres = new List<Vector2>();

            for (int c = 0; c < colonies; c++)
            {
                // The first colony is near the middle of the hex.
                var centre = c == 0
                    ? context.PickCenter(ref random, 1.0f, 3, near: context.Hex.Center, nearRadius: 1.6f)
                    : context.PickCenter(ref random, 0.9f, 4);
                foreach (var other in centres)
                {
                    var delta = centre - other;
                    if (delta.magnitude < 2.4f)
                        centre = other + delta.normalized * 2.4f;
                }
                // A centre that cannot be settled falls back to the hex centre instead of being
                // dropped, so centres.Count always equals colonies and the modulo below never
                // divides by zero.
                if (!context.Settle(ref centre, TuftCore, 0.8f)) centre = context.Hex.Center;
                // Every centre copy gets Radius Mature × 1.3 whatever scale it drew; the first
                // appears at 0 s and the others after 0.3 + 0.35 per colony.
                centres.Add(centre);

                // A large copy at each colony centre.
                copies.Add(new Copy
                {
                    Offset = centre - context.Position,
                    Yaw = random.Next() * Mathf.PI * 2f,
                    Scale = random.Range(1.2f, 1.4f),
                    Across = random.Range(0.95f, 1.1f),
                    Along = random.Range(1.0f, 1.2f),
                    Height = random.Range(0.55f, 0.7f),
                    Delay = c == 0 ? 0f : TuftCore + c * 0.35f + random.Range(0f, 0.2f),
                    PoseCap = 4f,
                    Grow = 2.4f,
                    Importance = 1f,
                    Radius = context.Mature * 1.3f
                });
            }

            // Runners take a share of what is left of the budget; the fill takes the rest.
            int total = Mathf.RoundToInt((patchBudget - centres.Count) * 0.4f);
            // Runners get 40% of the budget left after the centres, e.g. round((27 - 2) × 0.4) =
            // 10.
            int sent = 6 + random.Int(4);
            float headYaw = random.Next() * Mathf.PI * 2f;
            // Records each runner copy's point, its fraction along the runner and its colony, for
            // the fill pass to seed from.
            var ends = new List<(Vector2 at, float fraction, int from)>();
            int made = 0;

            for (int s = 0; s < sent && made < total; s++)
            {
                // Headings round the whole compass, each colony sending a share
                // from its own centre.
                int from = s % centres.Count;
                // The node each step is measured from; it advances as the runner walks.
                var from2 = centres[from];
                float heading = headYaw + s * (Mathf.PI * 2f / sent) + random.Range(-0.5f, 0.5f);

                int runners = 3 + random.Int(3);
                // Base delay per colony: 0.2 for colony 0, then 0.45 and 0.65, so later colonies'
                // runners come up later.
                float park = from == 0 ? 0.2f : 0.25f + from * 0.2f;
                for (int n = 0; n < runners && made < total; n++)
                {
                    heading += random.Centered() * 0.6f;
                    float step = random.Range(0.8f, 1.1f);
                    Vector2 at = from2 + new Vector2(Mathf.Cos(heading), Mathf.Sin(heading)) * step;
                    for (int tries = 0;
                         tries < 4 && (context.RockDepth(at, out _) > -0.1f || !context.Hex.Contains(at, 0.2f));
                         tries++)
                    {
                        // Retries turn by +0.9, -0.9, 0 and -1.8 rad from the incoming heading,
                        // and the turn is kept.
                        heading += (tries % 2 == 0 ? 1 : -2) * 0.9f;
                        at = from2 + new Vector2(Mathf.Cos(heading), Mathf.Sin(heading)) * step;
                    }
                    // A node still inside rock or outside the hex ends this runner.
                    if (context.RockDepth(at, out _) > -0.1f
                        || !context.Hex.Contains(at, 0.2f)) break;

                    // Between the last node and where this one lands, which is what the
                    // next one is measured against, so the leaflets step outward steadily.
                    var mid = (from2 + at) * 0.5f;
                    // The walk advances even when the midpoint check below rejects this copy, so
                    // the runner carries on past a skipped node.
                    from2 = at;
                    float t = (n + 1f) / runners;
                    // No copy and no budget are spent on a midpoint that falls on stone.
                    if (context.RockDepth(mid, out _) > -0.1f) continue;

                    // Scale shrinks from about 1.3 at the first node to 1.0 at the last.
                    float scale = Mathf.Lerp(1.3f, 1.0f, t) * random.Range(0.9f, 1.1f);
                    ends.Add((mid, t, from));
                    made++;

                    copies.Add(new Copy
                    {
                        Offset = mid - context.Position,
                        Yaw = Mathf.PI * 0.5f - heading + random.Range(-0.2f, 0.2f),
                        Scale = scale,
                        Across = random.Range(0.6f, 0.75f),
                        Along = random.Range(1.35f, 1.6f),
                        Height = random.Range(0.4f, 0.5f),

                        // Emerges along the runner after the colony that sends it.
                        Delay = park + t * 1.3f + random.Range(0f, 0.15f),
                        PoseCap = Mathf.Lerp(4f, 3.4f, t),
                        Grow = 1.3f,
                        Importance = Mathf.Lerp(0.7f, 0.2f, t),
                        Radius = context.Mature * scale
                    });
                }
            }

            // What the runners did not reach: the rest of the budget, placed where
            // it is farthest from any copy already there.
            int needed = patchBudget - copies.Count;
            // Fill happens only if at least one runner copy exists; each pass keeps the best of
            // four tries, the one farthest from every copy so far.
            for (int f = 0; f < needed && ends.Count > 0; f++)
            {
                Vector2 fill = Vector2.zero;
                float fillFraction = 0f;
                float best = -1f;
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    Vector2 offset;
                    float fraction;

                    // Every fourth fill lands near a colony centre, cycling through the colonies;
                    // the rest land 0.5 to 1.1 m from a random runner copy.
                    if (f % 4 == 0)
                    {
                        // Around one of the colony centres.
                        var fromHere = centres[(f / 4) % centres.Count]
                                       + new Vector2(random.Centered(), random.Centered()) * 1.6f;
                        offset = fromHere;
                        fraction = 0f;
                    }
                    else
                    {
                        // Near an existing runner leaflet.
                        var end = ends[random.Int(ends.Count)];
                        var jitter = new Vector2(random.Centered(), random.Centered());
                        // A zero jitter vector falls back to the +x direction.
                        offset = end.at + (jitter.sqrMagnitude > 0.0001f
                                               ? jitter.normalized : Vector2.right) * random.Range(0.5f, 1.1f);
                        fraction = end.fraction;
                    }

                    // Distance to the nearest copy already placed, so a fill copy is
                    // not stacked on top of one already there.
                    float spacing = float.MaxValue;
                    foreach (var c in copies) spacing = Mathf.Min(spacing, (offset - context.Position - c.Offset).magnitude);
                    // Tries outside the hex are discarded; if all four fail, best stays -1 and
                    // this fill slot is lost, not retried.
                    if (!context.Hex.Contains(offset, 0.2f)) continue;
                    if (spacing > best)
                    {
                        best = spacing;
                        fill = offset;
                        fillFraction = fraction;
                    }
                }
                if (best < 0f) continue;

                float fillScale = random.Range(1.65f, 2.1f);
                // The fill copy is dropped when no room can be made for it.
                if (!context.Settle(ref fill, context.Mature * fillScale * TuftCore, 0.2f)) continue;

                // Delay of 2 s plus the seed runner copy's fraction puts fill mostly after the
                // runners; Importance falls from 0.9 to 0.45 with that fraction.
                copies.Add(new Copy
                {
                    Offset = fill - context.Position,
                    Yaw = random.Next() * Mathf.PI * 2f,
                    Scale = fillScale,
                    Across = random.Range(1.0f, 1.2f),
                    Along = random.Range(1.0f, 1.3f),
                    Height = random.Range(0.5f, 0.65f),

                    // Emerges after the runners.
                    Delay = 2f + fillFraction * 1f + random.Range(0f, 0.4f),
                    PoseCap = random.Range(3.6f, 4f),
                    Importance = Mathf.Lerp(0.9f, 0.45f, fillFraction) * random.Range(0.85f, 1f),
                    Radius = context.Mature * fillScale
                });
            }

            return copies;
        }

        /// Where a patch stands and whether there is room to keep a plant there.
        class Context
        {
            /// <summary>
            /// Per-patch state shared by the layout helpers; the rock list is read only, and Mature
            /// and Budget come from the species in the constructor.
            /// </summary>
            public readonly RockLayout.HexShape Hex;
            public readonly List<(Vector2 center, float radius)> Rocks;
            public readonly Vector2 Position;
            public readonly float Mature;
            public readonly int Budget;

            // Clearance kept from a hard surface, metres.
            const float HardClearance = 0.25f;

            public Context(RockLayout.HexShape hex, List<(Vector2 center, float radius)> rocks,
                           Vector2 position, string species)
            {
                Hex = hex;
                Rocks = rocks;
                Position = position;
                Mature = MatureRadius(species);
                Budget = PatchCopies(species);
            }

            /// Depth of `p` inside the nearest rock or hard surface, negative when
            /// it is clear, with the direction that leads out of it.
            public float RockDepth(Vector2 p, out Vector2 away)
            {
                // Keeps the largest radius minus distance across all rocks; e.g. a rock of radius
                // 1 at 1.3 m gives -0.3. With no rocks and no hard surface it stays
                // float.MinValue, which every clearance test treats as open.
                float depth = float.MinValue;
                away = Vector2.zero;
                foreach (var (c, radius) in Rocks)
                {
                    float distance = (p - c).magnitude;
                    var outline = radius - distance;
                    if (outline > depth)
                    {
                        depth = outline;
                        // A point exactly at a rock's centre is pushed toward +x.
                        away = distance > 0.0001f ? (p - c) / distance : Vector2.right;
                    }
                }
                // A hard surface counts as rock, with its clearance added.
                var hard = Torlavex.Grass.GrassHardSurfaces.Current;
                if (hard != null)
                {
                    float surface = hard.DistanceAt(p.x, -p.y);
                    // Only surfaces within 3 m are considered. A signed distance of 0.1 m gives a
                    // depth of 0.25 - 0.1 = 0.15, so the point counts as inside.
                    if (surface < 3f && HardClearance - surface > depth)
                    {
                        depth = HardClearance - surface;
                        // Finite-difference gradient of the surface distance with a 0.25 m step;
                        // the y term is negated to match the negated lookup coordinate.
                        var uphill = new Vector2(
                            hard.DistanceAt(p.x + HardClearance, -p.y) - surface,
                            -(hard.DistanceAt(p.x, -p.y + HardClearance) - surface));
                        away = uphill.sqrMagnitude > 1e-6f ? uphill.normalized : Vector2.right;
                    }
                }
                return depth;
            }

            /// Headroom at a centre candidate.
            public float Score(Vector2 p, float margin)
            {
                // Outside the margin scores -10 and within 0.1 m of rock scores -5. Clear points
                // within 0.8 m of a rock score 1; farther ones score 0.
                if (!Hex.Contains(p, margin)) return -10f;
                float depth = RockDepth(p, out _);
                if (depth > -0.1f) return -5f;
                return depth > -0.8f ? 1f : 0f;
            }

            public Vector2 PickCenter(ref GroundRandom random, float margin, int tries,
                                      Vector2? near = null, float nearRadius = 0f)
            {
                // With tries above zero the first candidate always beats float.MinValue, so the
                // hex centre comes back only when tries is 0.
                var best = Hex.Center;
                float bestScore = float.MinValue;
                for (int i = 0; i < tries; i++)
                {
                    // With `near` set, candidates are drawn in a box of ±nearRadius around it and
                    // ignore the hex margin until scored.
                    var candidate = near.HasValue
                        ? near.Value + new Vector2(random.Centered(), random.Centered()) * nearRadius
                        : Hex.RandomPoint(ref random, margin);
                    // Jitter breaks ties between equally placed candidates.
                    float score = Score(candidate, margin) + random.Next() * 0.8f;
                    if (score > bestScore) { bestScore = score; best = candidate; }
                }
                return best;
            }

            /// Walks a point out of rock and keeps it in the hex. False when the point
            /// cannot be given room, and the caller drops it.
            public bool Settle(ref Vector2 p, float clearance, float margin)
            {
                // Up to three pushes, each moving p along the escape direction by its overlap plus
                // 0.02 m, e.g. depth 0.1 and clearance 0.3 move it 0.42 m.
                for (int i = 0; i < 3; i++)
                {
                    float depth = RockDepth(p, out var away);
                    if (depth + clearance <= 0f) break;
                    p = p + away * (depth + clearance + 0.02f);
                }
                // Up to six steps, each pulling the point 30% of the way toward the hex centre.
                if (!Hex.Contains(p, margin))
                    for (int i = 0; i < 6 && !Hex.Contains(p, margin); i++)
                        p = Vector2.Lerp(p, Hex.Center, TuftCore);
                // The final test is looser than the loop's: the margin drops by 0.01 and only half
                // the clearance is required, and it catches a pull toward the centre that lands
                // back on rock.
                return Hex.Contains(p, margin - 0.01f)
                    && RockDepth(p, out _) + clearance * 0.5f <= 0f;
            }
        }
    }
}
