/*
 * Turns planted trees and mapped canopies into crowns, which are circles with a height and a cast
 * strength, and from their overlaps derives shade eighths, a shade speed and a crowding speed for
 * one plant. Of is the entry point: it builds the target's crown, gathers nearby crowns through
 * CrownsWithin (or takes a list already built by CrownsAround), then runs ShadeEighths and
 * CrowdKeptMilli over the same list. Cells held in compact world form get their per-stage crowns
 * built once into a weak cache keyed by the hex entry; KeepTrees fills that cache ahead of time.
 * Other cells are read from their JSON plants on every call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>
    /// Shade and crowding of planted trees. Every tree crown is a circle with a
    /// height. A crown shades a tree when it overtops it: four times its height
    /// is greater than five times the tree's. Crowns of about the same height
    /// crowd each other instead.
    /// </summary>
    public static class ForestShade
    {
        /// <summary>1/8 shade units cast per stage of growth (index 1–5).</summary>
        public static readonly int[] StageCastEighths = { 0, 0, 1, 2, 4, 8 };

        /// <summary>
        /// With OvertopShorter this gives the overtop test 4·a.H &gt; 5·b.H, so a crown must be
        /// more than 1.25 times as tall. Heights 10 and 8 give 40 &gt; 40, which is false, so those
        /// two crowd each other instead of one shading the other.
        /// </summary>
        public const int OvertopTaller = 4;
        public const int OvertopShorter = 5;
        /// <summary>
        /// Base ceiling, scaled by StageTimeMultiplier in SuppressedLifetimeMsOf; a multiplier of 3
        /// gives 2,160,000.
        /// </summary>
        public const long SuppressedLifetimeMs = 720_000;

        /// <summary>Tolerance of a plant whose shadeSprout is 1 or more: it never stops growing in shade.</summary>
        public const int NeverStops = 9;

        /// <summary>Catalog <c>stageTimeMultiplier</c> (1–64) when catalog stage times
        /// are used, otherwise 1.</summary>
        public static int StageTimeMultiplier(SpeciesCatalog.Entry entry, bool catalogStageTimes)
        {
            // With catalog stage times off, or with no entry, the multiplier falls back to 1.
            double? m = catalogStageTimes ? entry?.stageTimeMultiplier : null;
            double v = m ?? 1;
            // The negated range test also rejects NaN, because NaN fails both comparisons. The
            // Floor test rejects fractions such as 2.5.
            if (!(v >= 1 && v <= MaxStageTimeMultiplier) || Math.Floor(v) != v)
                throw new InvalidOperationException(
                    $"Stage time multiplier of {entry.id} is {v}: give a whole number from 1 to {MaxStageTimeMultiplier}. Fix the species catalog.");
            return (int)v;
        }

        /// <summary>Suppressed-lifetime ceiling for a plant at @entry:
        /// <see cref="SuppressedLifetimeMs"/> × <see cref="StageTimeMultiplier"/>.</summary>
        public static long SuppressedLifetimeMsOf(SpeciesCatalog.Entry entry, bool catalogStageTimes) =>
            SuppressedLifetimeMs * StageTimeMultiplier(entry, catalogStageTimes);

        /// <summary>
        /// The largest whole stage time multiplier StageTimeMultiplier accepts.
        /// </summary>
        public const int MaxStageTimeMultiplier = 64;

        /// <summary>
        /// Converts a fraction to whole eighths and rejects any value off the 1/8 grid. 0.375 gives
        /// 3, while 0.3 gives 2.4 and throws, as do NaN and values above 1.
        /// </summary>
        private static int Eighths(double value, string what)
        {
            double u = 8 * value;
            if (!(u >= 0 && u <= 8) || Math.Floor(u) != u)
                throw new InvalidOperationException(
                    $"Forest shade: {what} {value} is not a multiple of 1/8 between 0 and 1. Fix the species catalog.");
            return (int)u;
        }

        /// <summary>1/8 shade units cast by a kind of plant (its shadeCast).</summary>
        public static int CastEighths(SpeciesCatalog.Entry entry) => Eighths(SoilBank.Of(entry).ShadeCast, $"shadeCast of {entry?.id}");

        /// <summary>1/8 shade units a kind of plant tolerates (its shadeSprout);
        /// 1 or more is <see cref="NeverStops"/>.</summary>
        public static int ToleranceEighths(SpeciesCatalog.Entry entry)
        {
            // A tolerance of 1 or more maps to 9 instead of 8. Shade never exceeds 8, so SpeedOf
            // still sees a positive margin and the plant keeps at least quarter speed.
            double t = SoilBank.Of(entry).ShadeSprout;
            return t >= 1 ? NeverStops : Eighths(t, $"shadeSprout of {entry?.id}");
        }

        /// <summary>
        /// Growth speed by margin in eighths, indexed 0–4, in quarter steps.
        /// </summary>
        public static readonly double[] Speeds = { 0, 0.25, 0.5, 0.75, 1 };

        /// <summary>
        /// s8 is shade on the plant and t8 its tolerance, both in eighths. No shade gives full
        /// speed. Otherwise the margin t8 − s8, capped at 4, picks the speed: t8 3 and s8 1 give
        /// 0.5, and t8 9 with s8 8 gives 0.25. Shade at or above tolerance gives 0.
        /// </summary>
        public static double SpeedOf(int s8, int t8)
        {
            if (s8 <= 0) return 1;
            int red = t8 - s8;
            return red > 0 ? Speeds[Math.Min(4, red)] : 0;
        }

        /// <summary>
        /// Keeps stage indices within 1–5 so the five-slot stage arrays and StageCastEighths are
        /// never read out of range.
        /// </summary>
        private static int ClampStage(int stage) => Math.Max(1, Math.Min(5, stage));

        /// <summary>Only a planted tree takes shade: not a pre-existing one, and not
        /// one whose establishment starts from a map.</summary>
        public static bool TakesShade(JObject plant)
        {
            if ((bool?)plant["preExisting"] == true) return false;
            var establishment = plant["establishment"];
            // A plant with no establishment block takes shade. One whose establishment has a
            // startMap that is not a string also takes shade.
            return establishment == null || establishment["startMap"]?.Type != JTokenType.String;
        }

        /// <summary>A tree's crown radius and height in world metres at @stage, from
        /// the site's crownSpecies block. <c>null</c> when the site delivers no crown
        /// envelope for the species.</summary>
        public static (double r, double h)? TreeShape(JObject plant, int stage, SiteData site)
        {
            // Out-of-range stages are clamped, so stage 0 reads stage 1's envelope.
            int s = ClampStage(stage);
            string id = plant["species"]?.Value<string>() ?? "";
            if (site?.crownSpecies == null
                || !site.crownSpecies.TryGetValue(id, out var spec)
                || spec.stageRadiiMeters == null || spec.stageRadiiMeters.Length != 5
                || spec.stageMaxYMeters == null || spec.stageMaxYMeters.Length != 5)
                return null;                        // no crown envelope, no crown height

            // A per-plant crownEnvelope radius keyed by the stage number as a string ("1" to "5")
            // wins when it is finite. Otherwise the species radius is scaled by proportionalScale.
            double crownSpec = spec.stageRadiiMeters[s - 1];
            double? mapped = (double?)plant["crownEnvelope"]?["stageRadiiMeters"]?[s.ToString()];
            double radius = mapped is double m && double.IsFinite(m)
                ? m
                : crownSpec * ((double?)plant["proportionalScale"] ?? 1.0);

            // A widened species keeps its own radii as the height base unless the
            // envelope was published for the table's revision.
            double radiusBase = WidenedCrowns.TryGetValue(id, out var w)
                && plant["crownEnvelope"]?["contentRevision"] is JToken publishedRevision
                && publishedRevision.Type == JTokenType.String
                && (string)publishedRevision != w.revision
                ? w.radiiMeters[s - 1]
                : crownSpec;
            // Height scales with the radius ratio and heightFactor. Spec radius 2, maxY 6 and
            // proportionalScale 1.5 give radius 3 and height 6 × 3/2 = 9.
            return (radius, spec.stageMaxYMeters[s - 1] * (radius / radiusBase)
                * ((double?)plant["heightFactor"] ?? 1.0));
        }

        /// <summary>The tree's crown in world metres from its stage of growth,
        /// species, and cell centre, or <c>null</c> when it has no crown shape.
        /// <c>Cast</c> is the species' cast eighths times the stage's.</summary>
        public static Crown? TreeCrown(JObject plant, int stage, double cellX, double cellZ, SpeciesCatalog catalog, SiteData site)
        {
            // A plant without a crown shape yields no crown, and it is then skipped both as a
            // shader and as a target.
            if (TreeShape(plant, stage, site) is not (double r, double h)) return null;
            // Cast runs 0–64: species eighths (0–8) times stage eighths (0–8). Stages 1 and 2 cast
            // nothing.
            int cast = CastEighths(catalog?.Get(plant["species"]?.Value<string>())) * StageCastEighths[ClampStage(stage)];
            return new Crown
            {
                Id = plant["id"]?.Value<string>(),
                X = cellX + ((double?)plant["position"]?["x"] ?? 0.0),
                Z = cellZ + ((double?)plant["position"]?["z"] ?? 0.0),
                R = r,
                H = h,
                Cast = cast,
            };
        }

        /// <summary>A mapped crown: its site.crownSpecies envelope at full growth,
        /// scaled to its radius.</summary>
        public static Crown? MappedCrown(string id, double x, double z, string speciesId, double? envelopeRadius, SpeciesCatalog catalog, SiteData site)
        {
            // Mapped crowns always use the full-grown stage, both for shape and for the stage cast
            // of 8.
            if (MappedShape(speciesId, envelopeRadius, site) is not (double r, double y)) return null;
            return new Crown
            {
                Id = $"mapped:{id}",
                X = x,
                Z = z,
                R = r,
                H = y,
                Cast = CastEighths(catalog?.Get(speciesId ?? "kiawe")) * StageCastEighths[5],
            };
        }

        /// <summary>A mapped tree's full-grown crown from its radius only, scaled off
        /// the site.crownSpecies oldest envelope.</summary>
        public static (double r, double h)? MappedShape(string speciesId, double? envelopeRadius, SiteData site)
        {
            string id = speciesId ?? "kiawe";
            if (site?.crownSpecies == null
                || !site.crownSpecies.TryGetValue(id, out var spec)
                || spec.stageRadiiMeters == null || spec.stageRadiiMeters.Length != 5
                || spec.stageMaxYMeters == null || spec.stageMaxYMeters.Length != 5)
                return null;
            // The radius falls back to the stage-5 radius, which keeps the height at that stage's
            // maxY. Envelope radius 3 with spec radius 4 and maxY 8 gives height 6.
            double radius = envelopeRadius is double e && double.IsFinite(e) ? e : spec.stageRadiiMeters[4];
            return (radius, spec.stageMaxYMeters[4] * (radius / spec.stageRadiiMeters[4]));
        }

        /// <summary>Shade on @target in 1/8 units (0–8) from every crown that
        /// overtops it, weighted by how far the circles overlap.</summary>
        public static int ShadeEighths(Crown target, IEnumerable<Crown> crowns)
        {
            // A target with zero, negative or NaN radius gets no shade.
            if (!(target.R > 0)) return 0;
            long pressure = 0;
            foreach (var c in crowns)
            {
                // Only crowns that overtop the target and cast something count. The Id test skips
                // the target's own crown when it is in the list.
                if (c.Id == target.Id || !Overtops(c, target) || c.Cast <= 0) continue;
                double dx = c.X - target.X, dz = c.Z - target.Z, rr = target.R + c.R;
                // A squared-distance test drops crowns whose circles do not overlap, before the
                // square root is taken.
                if (dx * dx + dz * dz >= rr * rr) continue;
                double d = Math.Sqrt(dx * dx + dz * dz);
                if (d >= rr) continue;
                // Overlap depth (rr − d) over the target's diameter, in 64ths and capped at 64, is
                // weighted by cast. Equal radii of 2 at distance 2 give 32; with cast 32 that adds
                // 1024. Dividing by 512 then yields 2 eighths, and a single full-overlap,
                // full-cast crown reaches 8 alone.
                pressure += (long)Math.Min(64, Math.Floor(64 * (rr - d) / (2 * target.R))) * c.Cast;
            }
            return (int)Math.Min(8, pressure / 512);
        }

        private static bool Overtops(Crown a, Crown b) => OvertopTaller * a.H > OvertopShorter * b.H;

        /// <summary>Metres as whole centimetres, floored, never below @least.</summary>
        private static long WholeCm(double meters, long least) => Math.Max(least, (long)Math.Floor(100 * meters));

        /// <summary>A tree's keep, in thousandths, among the crowns of about its own
        /// height that overlap it; crowns that overtop either way are left to shade.</summary>
        public static int CrowdKeptMilli(Crown target, IEnumerable<Crown> crowns)
        {
            // Crowding is reported in thousandths, and 1000 means nothing is lost.
            if (!(target.R > 0)) return 1000;
            // The target sits at the origin and neighbours are placed by centimetre offsets from
            // it. Radius is at least 1 cm and height at least 0.
            var one = new PlantCrowding.Plant(0, 0, WholeCm(target.R, 1), WholeCm(target.H, 0));
            List<PlantCrowding.Plant> others = null;
            foreach (var c in crowns)
            {
                // Neighbours that overtop, or are overtopped by, the target are left to shade, so
                // crowding counts only crowns of near-equal height.
                if (c.Id == target.Id || c.R <= 0 || Overtops(c, target) || Overtops(target, c)) continue;
                double dx = c.X - target.X, dz = c.Z - target.Z, d = target.R + c.R;
                if (dx * dx + dz * dz >= d * d) continue;
                (others ??= new List<PlantCrowding.Plant>()).Add(
                    new PlantCrowding.Plant((long)Math.Floor(100 * dx), (long)Math.Floor(100 * dz), WholeCm(c.R, 1), WholeCm(c.H, 0)));
            }
            // If no neighbour overlaps, PlantCrowding is not called and the full keep of 1000 is
            // returned.
            return others == null ? 1000 : PlantCrowding.KeptMilli(one, others, PlantCrowding.Sharing.BySize);
        }

        /// <summary>CrowdKeptMilli's keep rounded to the nearest quarter speed.</summary>
        public static double CrowdSpeedOfKept(int kept) =>
            Speeds[(4 * kept + 500) / 1000];

        /// <summary>A plant's shade eighths, shade speed and crowding speed from the world.</summary>
        public static (int shadeEighths, double speed, double crowdSpeed) Of(JObject world, SiteData site, SpeciesCatalog catalog, string hex, JObject plant, long time,
            List<Crown> around = null)
        {
            // Plants that take no shade, ground cover, unknown species and cells not on the site
            // all return no shade with full speeds.
            var entry = catalog?.Get(plant["species"]?.Value<string>());
            if (!TakesShade(plant) || entry == null || entry.isGroundCover
                || site?.CellsByIndex == null || !site.CellsByIndex.TryGetValue(hex, out var owner)) return (0, 1, 1);
            if (TreeCrown(plant, SoilValue.StageAt(plant, time), owner.ExactX, owner.ExactZ, catalog, site) is not Crown c) return (0, 1, 1);
            // A caller-supplied list is reused as is. Otherwise crowns are gathered within the
            // target's own radius plus the crown bound.
            var crowns = around ?? CrownsWithin(world, site, catalog, c.X, c.Z, c.R, time);
            int s8 = ShadeEighths(c, crowns);
            // Shade speed and crowding speed come from the same crown list but are returned
            // separately.
            return (s8, SpeedOf(s8, ToleranceEighths(entry)), CrowdSpeedOfKept(CrowdKeptMilli(c, crowns)));
        }

        /// <summary>Every crown that could shade or crowd a tree of the given cell.</summary>
        public static List<Crown> CrownsAround(JObject world, SiteData site, SpeciesCatalog catalog, string hex, long time)
        {
            if (site?.CellsByIndex == null
                || !site.CellsByIndex.TryGetValue(hex, out var owner)) return new List<Crown>();

            // A missing bound becomes 0 here. CrownsWithin then finds no bound either and scans
            // every cell and canopy, so nothing is missed.
            double bound = CrownSpace.CrownBound(world, site).GetValueOrDefault() + CrownSpace.MaxCellOffset(site);
            return CrownsWithin(world, site, catalog, owner.ExactX, owner.ExactZ, bound, time);
        }

        /// <summary>Every crown whose circle can reach within @r of @x/@z: planted trees
        /// of the nearby cells and the mapped canopies not removed. Without a crown
        /// bound every cell and every mapped canopy is scanned.</summary>
        private static List<Crown> CrownsWithin(JObject world, SiteData site, SpeciesCatalog catalog, double x, double z, double r, long time)
        {
            double? bound = CrownSpace.CrownBound(world, site);
            var crowns = new List<Crown>();
            var cells = WorldCells.Of(world);
            IEnumerable<SiteData.Cell> near;
            // With a known bound, only cells within the query radius plus the largest crown, the
            // cell offset and a 2 m margin are visited.
            if (bound is double b)
                near = CrownSpace.CellsNear(site, x, z, r + b + CrownSpace.MaxCellOffset(site) + 2);
            else
                near = site.cells;
            foreach (var cell in near)
            {
                // Compact cells use cached per-stage crowns. A null result means the hex is still
                // JSON, and its plants are read below.
                var trees = KeptTrees(cells, cell, catalog, site);
                if (trees != null)
                {
                    foreach (var tree in trees)
                    {
                        if (tree.CrownAt(time) is Crown c) crowns.Add(c);
                    }
                    continue;
                }
                foreach (var (kind, plant) in SiteRules.Entries(cells?[cell.index]))
                {
                    // Pre-existing trees are skipped here. Planted trees established from a map
                    // still cast crowns even though TakesShade excludes them as targets.
                    if (kind != "tree" || (bool?)plant["preExisting"] == true) continue;
                    if (TreeCrown(plant, SoilValue.StageAt(plant, time), cell.ExactX, cell.ExactZ, catalog, site) is Crown c) crowns.Add(c);
                }
            }

            // Ids listed in removedCanopyIds suppress mapped canopies; the comparison is ordinal.
            var removed = new HashSet<string>(StringComparer.Ordinal);
            if (world["removedCanopyIds"] is JArray removedIds)
            {
                foreach (var t in removedIds) removed.Add((string)t);
            }
            var extraEnvelopes = world["mappedCrownEnvelopes"] as JObject;
            foreach (var tree in site.mappedCanopies ?? new List<SiteData.MappedCanopy>())
            {
                if (removed.Contains(tree.id)) continue;
                // Without a bound every canopy not removed is kept. With one, the same
                // reach-plus-2 m margin is applied by squared distance.
                if (bound is double reach)
                {
                    double dx = tree.x - x, dz = tree.z - z, outOfReach = r + reach + 2;
                    if (dx * dx + dz * dz > outOfReach * outOfReach) continue;
                }
                // A per-world mappedCrownEnvelopes entry can override a canopy's radius.
                if (MappedCrown(tree.id, tree.x, tree.z, tree.speciesId, (double?)extraEnvelopes?[tree.id]?["radiusMeters"], catalog, site) is Crown c)
                    crowns.Add(c);
            }
            return crowns;
        }

        /// <summary>
        /// Returns null for a cell with no compact entry. Otherwise it returns that entry's trees
        /// from the weak cache, rebuilding them when the cached site, catalog or owner is a
        /// different object.
        /// </summary>
        private static HexTree[] KeptTrees(WorldCells.View cells, SiteData.Cell owner, SpeciesCatalog catalog, SiteData site)
        {
            var entry = cells?.CompactEntry(owner.index);
            if (entry == null) return null;   // a hex whose plants stay in JSON
            if (hexTrees.TryGetValue(entry, out var cached) && ReferenceEquals(cached.Site, site)
                && ReferenceEquals(cached.Catalog, catalog) && ReferenceEquals(cached.Owner, owner))
                return cached.Trees;
            var made = new HexTrees { Site = site, Catalog = catalog, Owner = owner, Trees = Read(cells[owner.index], owner, catalog, site) };
            // AddOrUpdate replaces an entry built for another site or catalog. The weak table
            // keeps the trees alive only as long as the entry object.
            hexTrees.AddOrUpdate(entry, made);
            return made.Trees;
        }

        /// <summary>Warms the kept trees of every cell whose hex lives in the compact
        /// form, and the crown bound.</summary>
        public static void KeepTrees(JObject world, SiteData site, SpeciesCatalog catalog)
        {
            // Bails out quietly without a world, cells or a compact view.
            if (world == null || site?.cells == null) return;
            var cells = WorldCells.Of(world);
            if (cells == null) return;
            foreach (var cell in site.cells)
            {
                if (cells.CompactEntry(cell.index) == null) continue;
                // A failing cell is left uncached and skipped, so warming the rest goes on.
                // CrownsWithin then rebuilds it, and throws, when it reads that cell.
                try { KeptTrees(cells, cell, catalog, site); } catch (Exception) { }
            }
            try { CrownSpace.ScanBound(world, site); } catch (Exception) { }
        }

        /// <summary>A hex's planted trees, each with its crowns by stage.</summary>
        private static HexTree[] Read(JToken hex, SiteData.Cell owner, SpeciesCatalog catalog, SiteData site)
        {
            List<HexTree> trees = null;
            foreach (var (kind, plant) in SiteRules.Entries(hex))
            {
                if (kind != "tree" || (bool?)plant["preExisting"] == true) continue;
                (trees ??= new List<HexTree>()).Add(new HexTree(plant, owner, catalog, site));
            }
            // Hexes with no planted trees share one empty array. That keeps them cached and
            // non-null, so they are not reread as JSON.
            return trees?.ToArray() ?? NoTrees;
        }

        /// <summary>
        /// Maps a species id to a revision string and five per-stage radii. TreeShape uses these as
        /// the height base when a plant's envelope names a different revision.
        /// </summary>
        private static readonly Dictionary<string, (string revision, double[] radiiMeters)> WidenedCrowns =
            new Dictionary<string, (string revision, double[] radiiMeters)>(StringComparer.Ordinal)
            {
                ["wiliwili"] = ("cb7c79ed745b39f59f606c19e52d6057402f2c3dfea5a28c281a0c900b20ac3d",
                    new[] { 0.20588849671268442, 1.0493233434235156, 2.199466831951226, 3.852065881054747, 5.224467495048328 }),
            };

        /// <summary>
        /// Keyed weakly by compact hex entry, so cached trees go away together with their entry.
        /// </summary>
        private static readonly ConditionalWeakTable<WorldCells.Entry, HexTrees> hexTrees =
            new ConditionalWeakTable<WorldCells.Entry, HexTrees>();

        private static readonly HexTree[] NoTrees = Array.Empty<HexTree>();

        /// <summary>
        /// One planted tree of a compact hex, with all five stage crowns built up front and the
        /// stage picked by time on each read.
        /// </summary>
        private sealed class HexTree
        {
            private readonly Crown?[] byStage = new Crown?[5];
            /// <summary>
            /// Allocated only when some stage fails to build; the slot holds that stage's captured
            /// exception.
            /// </summary>
            private readonly ExceptionDispatchInfo[] failed;
            private readonly bool anchored;
            private readonly Net.WorldAnchors.PlantAnchor anchor;
            private readonly double growth;

            public HexTree(JObject plant, SiteData.Cell owner, SpeciesCatalog catalog, SiteData site)
            {
                // Each stage's crown is built once; a stage that fails to build
                // is rethrown where it is read.
                for (int stage = 1; stage <= 5; stage++)
                {
                    // A failing stage does not stop the other stages from being built.
                    try { byStage[stage - 1] = TreeCrown(plant, stage, owner.ExactX, owner.ExactZ, catalog, site); }
                    catch (Exception caching) { (failed ??= new ExceptionDispatchInfo[5])[stage - 1] = ExceptionDispatchInfo.Capture(caching); }
                }
                // When the plant holds fields of its own, anchored is false and its anchor is not
                // used for staging.
                anchored = Net.WorldAnchors.PlantAnchor.TryRead(plant, out anchor) && !SoilValue.HoldsFields(plant);
                growth = (double?)plant["growth"] ?? 1;
            }

            public Crown? CrownAt(long time)
            {
                // The stage comes from the anchor or growth at the given time and is clamped to
                // 1–5 before indexing.
                int stage = ClampStage(SoilValue.StageAt(anchored, in anchor, growth, time)) - 1;
                // Rethrows with the original stack trace, so a bad stage fails only when it is
                // actually used.
                failed?[stage]?.Throw();
                return byStage[stage];
            }
        }

        /// <summary>The kept trees of one hex entry, valid only for the same site,
        /// catalog and owner cell.</summary>
        private sealed class HexTrees
        {
            public SiteData Site;
            public SpeciesCatalog Catalog;
            public SiteData.Cell Owner;
            public HexTree[] Trees;
        }

        /// <summary>
        /// X and Z are world metres, R is the crown radius, H the height, and Cast is species
        /// eighths times stage eighths (0–64).
        /// </summary>
        public struct Crown { public string Id; public double X, Z, R, H; public int Cast; }
    }
}
