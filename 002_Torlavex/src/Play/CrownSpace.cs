/*
 * Where a new tree's stem and crown may go in a hex. A tree stands at the hex centre, on a stump
 * it names, or at a random spot of the hex clear of roads and other stems; its young crown (the
 * birth stage cap, at most stage 3) grows only as wide as the crowns around it leave room for.
 * Radii come from the site's crownSpecies envelope (stages 1 to 5), scaled by the tree's
 * proportional height factor. Prediction, the job dry runs, the forest shade and the fallen trees
 * read the same space, so a placement is refused the same everywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Play
{
    public static class CrownSpace
    {
        /// <summary>Closest two stems may stand, in meters; also the centre's own clearance.</summary>
        public const double StemClearance = 0.6;
        /// <summary>The stage a new tree is born to when its crown has room.</summary>
        public const int BirthStage = 3;
        /// <summary>Random spots tried before a random planting gives up as no-trunk-space.</summary>
        const int RandomTries = 24;

        /// <summary>
        /// One planned tree. Reason refuses the planting; Known is false for a tree whose crown
        /// envelope the site does not publish (it spends its seed only). Position is the stem's
        /// offset from the hex centre; Radii the crown radius by stage (index 0 to 5, index 0 unused),
        /// Stage the birth stage cap, Scale the proportional height factor and Host the stump it
        /// stands on.
        /// </summary>
        public sealed class Placement
        {
            public string Reason;
            public bool Known;
            public (double, double)? Position;
            public double[] Radii;
            public int? Stage;
            public double Scale = 1d;
            public string Host;
        }

        /// <summary>A tree planned earlier in the same run: its id, stem in world meters, crown radius and stem base.</summary>
        public sealed class PlannedTree
        {
            public readonly string Id;
            public readonly double X, Z, Radius;
            public readonly long BaseCm;
            public PlannedTree(string id, double x, double z, double radius, long baseCm)
            {
                Id = id; X = x; Z = z; Radius = radius; BaseCm = baseCm;
            }
        }

        /// <summary>The world's removed mapped canopies (removedCanopyIds), as an ordinal set.</summary>
        public static HashSet<string> RemovedCanopies(JToken world) =>
            new HashSet<string>(((world?["removedCanopyIds"] as JArray) ?? new JArray()).Select(id => (string)id).Where(id => id != null), StringComparer.Ordinal);

        /// <summary>A BigInteger as the nearest double (JSON numbers too large for a long).</summary>
        public static double ToDouble(BigInteger value) => (double)value;

        /// <summary>
        /// A tree's proportional height factor, 0.85 to 1.15, the same for a plant id and species on
        /// every run.
        /// </summary>
        public static double TreeHeightFactor(string plantId, string species)
        {
            uint hash = Hash(plantId, species, "height");
            return Math.Round(0.85 + 0.30 * (hash / (double)uint.MaxValue), 4);
        }

        /// <summary>The stem radius in cm of a new tree of the species at stage 1 with this scale.</summary>
        public static long SeedlingBaseCm(string species, double scale, SiteData site) =>
            FallenTrees.StemRadiusCm(new JObject { ["species"] = species, ["proportionalScale"] = scale, ["growth"] = 1 }, 1, site);

        /// <summary>
        /// Whether an offset from the cell centre (meters) lies in one of its exclusion pieces
        /// (roads, paths, walls, lots); pieces that keep out only trunks count when @trunks.
        /// </summary>
        public static bool InsideExclusion(SiteData.Cell cell, double x, double z, bool trunks = false)
        {
            if (cell?.exclusions == null) return false;
            foreach (var piece in cell.exclusions)
            {
                if (piece?.points == null || piece.points.Count < 3 || (piece.trunksOnly && !trunks)) continue;
                if (SiteRules.PointInPolygon(x, z, piece.points.Select(p => (p[0], p[1])).ToList())) return true;
            }
            return false;
        }

        static readonly ConditionalWeakTable<SiteData, object> cellOffsets = new ConditionalWeakTable<SiteData, object>();

        /// <summary>The farthest any boundary corner lies from its cell centre, over the site: how far a stem may stand from its hex centre.</summary>
        public static double MaxCellOffset(SiteData site)
        {
            if (site?.cells == null) return 0d;
            return (double)cellOffsets.GetValue(site, s =>
            {
                double most = 0d;
                foreach (var cell in s.cells)
                    if (cell.boundary != null)
                        foreach (var p in cell.boundary)
                            most = Math.Max(most, Math.Sqrt((p.x - cell.ExactX) * (p.x - cell.ExactX) + (p.z - cell.ExactZ) * (p.z - cell.ExactZ)));
                return most;
            });
        }

        /// <summary>The cells whose centre lies within @r of the point, from the site's locator.</summary>
        public static List<SiteData.Cell> CellsNear(SiteData site, double x, double z, double r)
        {
            if (site?.cells == null) return new List<SiteData.Cell>();
            return CellLocator.For(site).Near((float)x, (float)z, (float)r)
                .Where(c => (c.ExactX - x) * (c.ExactX - x) + (c.ExactZ - z) * (c.ExactZ - z) <= r * r).ToList();
        }

        static readonly ConditionalWeakTable<JObject, Tuple<string, double?>> bounds = new ConditionalWeakTable<JObject, Tuple<string, double?>>();

        /// <summary>
        /// The widest crown any tree of the world can reach (its full-grown radius), kept per world
        /// revision; null when no tree has a crown envelope.
        /// </summary>
        public static double? CrownBound(JObject world, SiteData site)
        {
            if (world == null) return null;
            string revision = world["revision"]?.ToString();
            if (bounds.TryGetValue(world, out var kept) && kept.Item1 == revision) return kept.Item2;
            return ScanBound(world, site);
        }

        /// <summary>Scans every planted tree and mapped canopy species for the widest crown and keeps it for the world's revision.</summary>
        public static double? ScanBound(JObject world, SiteData site)
        {
            if (world == null) return null;
            double? widest = null;
            var cells = WorldCells.Of(world);
            if (cells != null)
                foreach (var pair in cells)
                    foreach (var plant in SiteRules.Residents(pair.Value))
                        if (ForestShade.TreeShape(plant, 5, site) is (double r, double _))
                            widest = Math.Max(widest ?? 0d, r);
            if (site?.crownSpecies != null)
                foreach (var spec in site.crownSpecies.Values)
                    if (spec?.stageRadiiMeters is { Length: 5 } radii)
                        widest = Math.Max(widest ?? 0d, radii[4]);
            string revision = world["revision"]?.ToString();
            bounds.Remove(world);
            bounds.Add(world, Tuple.Create(revision, widest));
            return widest;
        }

        /// <summary>
        /// The cheap per-hex refusal of a sweep: ground covers pass; a tree needs the mapped
        /// canopies gone and, when centred, a free centre clear of roads. The placement it implies
        /// (the centre, or none for a random spot) is given back.
        /// </summary>
        public static string HexRefusal(JObject world, SiteData site, SiteData.Cell cell, bool isGroundCover, string placement, ICollection<string> removed, out (double, double)? position)
        {
            position = null;
            if (cell == null) return "outside-play-area";
            if (isGroundCover) return null;
            if (cell.canopies != null && cell.canopies.Any(id => removed == null || !removed.Contains(id))) return "existing-canopy";
            if (placement != "centered") return null;
            var state = WorldCells.Hex(world, cell.index);
            if (Stems(state, cell, site, world).Any(s => s.Item1 * s.Item1 + s.Item2 * s.Item2 < StemClearance * StemClearance)) return "tree-center-occupied";
            if (InsideExclusion(Decor.PavedCell(world, site, cell, null), 0d, 0d, true)) return "road";
            position = (0d, 0d);
            return null;
        }

        /// <summary>
        /// Plans a new plant on the cell. Ground covers take no stem or crown. A tree needs the
        /// mapped canopies gone, then a stem spot by @placement ("centered", "random", "trunk" on
        /// @host), then a birth stage its crown has room for beside the crowns around it and the
        /// trees @planned earlier. @number is the plant number the tree will take (null: the
        /// world's nextPlantId).
        /// </summary>
        public static Placement Plan(JObject world, SiteData site, SiteData.Cell cell, string species, bool isGroundCover, string placement, double[] stageRadii, long? number, List<PlannedTree> planned, string host)
        {
            var plan = new Placement();
            if (cell == null) { plan.Reason = "outside-play-area"; return plan; }
            if (isGroundCover) { plan.Known = true; return plan; }
            string id = $"plant-{number ?? (long?)world?["nextPlantId"] ?? 0}";
            var removed = RemovedCanopies(world);
            if (cell.canopies != null && cell.canopies.Any(c => !removed.Contains(c))) { plan.Reason = "existing-canopy"; return plan; }
            plan.Scale = TreeHeightFactor(id, species);
            plan.Known = stageRadii != null && stageRadii.Length == 5;
            if (plan.Known)
            {
                plan.Radii = new double[6];
                for (int s = 1; s <= 5; s++) plan.Radii[s] = stageRadii[s - 1] * plan.Scale;
            }
            var state = WorldCells.Hex(world, cell.index);
            var stems = Stems(state, cell, site, world);
            if (planned != null)
                stems.AddRange(planned.Where(p => CellOf(site, p.X, p.Z) == cell).Select(p => (p.X - cell.ExactX, p.Z - cell.ExactZ)));
            var ground = Decor.PavedCell(world, site, cell, null);
            (double, double)? spot = null;
            switch (placement ?? "centered")
            {
                case "trunk":
                {
                    long t = FallenTrees.RuleTime(world);
                    var stump = host == null ? null : FallenTrees.StumpsOf(state, site?.siteId, t).FirstOrDefault(p => (string)p["id"] == host);
                    if (stump == null) { plan.Reason = "not-a-trunk"; return plan; }
                    if (FallenTrees.HostedBy(state, host) != null) { plan.Reason = "trunk-occupied"; return plan; }
                    spot = ((double?)stump["position"]?["x"] ?? 0d, (double?)stump["position"]?["z"] ?? 0d);
                    plan.Host = host;
                    break;
                }
                case "centered":
                    if (stems.Any(s => s.Item1 * s.Item1 + s.Item2 * s.Item2 < StemClearance * StemClearance)) { plan.Reason = "tree-center-occupied"; return plan; }
                    if (InsideExclusion(ground, 0d, 0d, true)) { plan.Reason = "road"; return plan; }
                    spot = (0d, 0d);
                    break;
                case "random":
                    for (int attempt = 0; attempt < RandomTries && spot == null; attempt++)
                    {
                        uint a = Hash(id, species, cell.index + "#" + attempt), b = Hash(cell.index, id, "z" + attempt);
                        double reach = MaxCellOffset(site);
                        double x = (a / (double)uint.MaxValue * 2 - 1) * reach, z = (b / (double)uint.MaxValue * 2 - 1) * reach;
                        if (!SiteRules.PlantPositionInside(cell, x, z) || InsideExclusion(ground, x, z, true)) continue;
                        if (stems.Any(s => (s.Item1 - x) * (s.Item1 - x) + (s.Item2 - z) * (s.Item2 - z) < StemClearance * StemClearance)) continue;
                        spot = (Math.Round(x, 3), Math.Round(z, 3));
                    }
                    if (spot == null) { plan.Reason = "no-trunk-space"; return plan; }
                    break;
                default:
                    plan.Reason = "invalid-placement";
                    return plan;
            }
            plan.Position = spot;
            if (!plan.Known) return plan;
            // The young crown grows to the largest stage up to BirthStage that reaches no other
            // stem; stage 1 always fits.
            double wx = cell.ExactX + spot.Value.Item1, wz = cell.ExactZ + spot.Value.Item2;
            var others = new List<(double X, double Z)>();
            foreach (var near in CellsNear(site, wx, wz, plan.Radii[BirthStage] + MaxCellOffset(site)))
                foreach (var s in Stems(WorldCells.Hex(world, near.index), near, site, world))
                    if (near != cell || s != (spot.Value.Item1, spot.Value.Item2)) others.Add((near.ExactX + s.Item1, near.ExactZ + s.Item2));
            if (planned != null) others.AddRange(planned.Select(p => (p.X, p.Z)));
            int stage = BirthStage;
            while (stage > 1 && others.Any(o => (o.X - wx) * (o.X - wx) + (o.Z - wz) * (o.Z - wz) < plan.Radii[stage] * plan.Radii[stage])) stage--;
            plan.Stage = stage;
            return plan;
        }

        /// <summary>The stems standing in a hex, as offsets from its centre: living trees and standing dead ones.</summary>
        static List<(double, double)> Stems(JToken state, SiteData.Cell cell, SiteData site, JObject world)
        {
            var stems = new List<(double, double)>();
            foreach (var entry in SiteRules.Entries(state))
                if (entry.Kind == "tree") stems.Add(((double?)entry.Plant["position"]?["x"] ?? 0d, (double?)entry.Plant["position"]?["z"] ?? 0d));
            foreach (var dead in FallenTrees.DeadTrees(state))
                stems.Add(((double?)dead["position"]?["x"] ?? 0d, (double?)dead["position"]?["z"] ?? 0d));
            return stems;
        }

        static SiteData.Cell CellOf(SiteData site, double x, double z) => site == null ? null : CellLocator.For(site).Find((float)x, (float)z);

        static uint Hash(params string[] texts)
        {
            uint hash = 2166136261u;
            unchecked
            {
                foreach (string text in texts)
                {
                    foreach (char c in text ?? "") { hash ^= c; hash *= 16777619u; }
                    hash ^= 0xff; hash *= 16777619u;
                }
            }
            return hash;
        }
    }
}
