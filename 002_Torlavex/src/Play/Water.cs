/*
 * Computes a planted flower's growth speed in quarters, from 0 to Full. Speed gets a water need in
 * sixteenths from the site climate for the month at time t, gathers nearby tree roots with Roots
 * unless a list is passed in, and hands both to SpeedAt. SpeedAt measures the water share the
 * plant keeps against overlapping roots with KeptMilli and compares it with the need through
 * SpeedQuarters. Shade from the overlapping crowns lowers that need. Positions are whole
 * centimetres, while crowns carry metres.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Play
{
    public static class Water
    {
        /// <summary>
        /// Full is the top speed in quarters, returned by every shortcut in SpeedAt and Speed when
        /// water does not limit the plant.
        /// </summary>
        public const int RootRatio = 3, Full = 4;
        /// <summary>
        /// Upper bound for RootCm; Roots also bounds its search by this plus the plant's footprint.
        /// </summary>
        public const long RootCapCm = 2000;

        // Equal counts each root's whole contested share; Spread weights it by the
        // ratio of crown area to root area.
        public enum Pulls { Spread, Equal }
        public const Pulls Pull = Pulls.Spread;

        public readonly struct Reach
        {
            public readonly long Dx, Dz, RootCm, CrownCm;
            public Reach(long dx, long dz, long rootCm, long crownCm)
            { Dx = dx; Dz = dz; RootCm = rootCm; CrownCm = crownCm; }
        }

        /// <summary>
        /// Three times the crown radius in centimetres, kept within 1..2000: a 2.5 m crown gives
        /// 750, and an 8 m crown would give 2400 so is capped. The floor of 1 keeps KeptMilli's
        /// division by the squared root radius nonzero.
        /// </summary>
        public static long RootCm(double crownM) => Math.Min(RootCapCm, Math.Max(1, (long)Math.Floor(300 * crownM)));
        public static long CrownCm(double crownM) => Math.Max(1, (long)Math.Floor(100 * crownM));

        private const double MaxSafe = 9007199254740991;
        /// <summary>
        /// True only for a present whole number within ±(2^53−1), where doubles hold every integer
        /// exactly; NaN and infinities fail.
        /// </summary>
        private static bool SafeInt(double? value) =>
            value != null && Math.Floor(value.Value) == value.Value && value.Value <= MaxSafe && value.Value >= -MaxSafe;

        /// <summary>
        /// Null when Calendar.Of finds no field, and Need16 then uses yearly rain.
        /// </summary>
        public static int? Month(JObject world, long t)
        {
            Calendar.Field? field = Calendar.Of(world);
            return field == null ? (int?)null : (int)Calendar.CivilDate(Calendar.At(field.Value, t).Day).Month;
        }

        // Evaporative demand against rainfall in sixteenths, capped at 16, using
        // integer division; null when the climate figures are missing or invalid.
        public static long? Need16(SiteData.Climate climate, int? month = null)
        {
            // A null climate fails here too, because SafeInt receives null.
            if (!SafeInt(climate?.et0Mm) || climate.et0Mm.Value < 0) return null;
            long e = (long)climate.et0Mm.Value;
            if (month != null)
            {
                var m = month.Value;
                // A month outside 1..12 rejects the figure outright, but a valid month without a
                // monthly list falls back to yearly rain.
                if (m < 1 || m > 12) return null;
                if (climate.rainMmByMonth != null)
                {
                    if (climate.rainMmByMonth.Count != 12) return null;
                    foreach (var v in climate.rainMmByMonth)
                        if (!SafeInt(v) || v.Value < 0) return null;
                    long rm = (long)climate.rainMmByMonth[m - 1];
                    // Monthly rain is scaled by 60: 1000 mm against 50 mm gives 16000/3000 = 5. A
                    // dry month gives 16, or 0 if nothing evaporates.
                    return rm == 0 ? (e == 0 ? 0 : (long?)16) : Math.Min(16, 16 * e / (60 * rm));
                }
            }
            if (!SafeInt(climate.rainMm) || climate.rainMm.Value < 1) return null;
            long r = (long)climate.rainMm.Value;
            // Yearly rain is scaled by 5: 1000 mm against 800 mm gives 16000/4000 = 4. The check
            // above keeps the divisor nonzero.
            return Math.Min(16, 16 * e / (5 * r));
        }

        // Each eighth of shade lowers the need by 7/64.
        public static long NeedMilli(long need16, int s8) => need16 * (64 - 7 * s8) * 1000 / 1024;

        // Kept share against need, rounded to whole quarters and capped at four.
        public static int SpeedQuarters(long kept, long need) =>
            need > 0 ? (int)Math.Min(Full, (4 * kept + need / 2) / need) : Full;

        /// <summary>
        /// Only roots whose circle overlaps the footprint circle count. Under Spread, each
        /// contested share is weighted by crown over root area, roughly 1/9 below the cap. The kept
        /// share is 1000000/(1000 + sum), so no contest keeps 1000 and a sum of 1000 keeps 500.
        /// </summary>
        public static long KeptMilli(long footCm, IReadOnlyList<Reach> roots, Pulls pull = Pulls.Spread)
        {
            var plant = new PlantCrowding.Plant(0, 0, footCm, 0);
            long sum = 0;
            foreach (var r in roots)
                if (r.Dx * r.Dx + r.Dz * r.Dz < (r.RootCm + footCm) * (r.RootCm + footCm))
                {
                    long m = PlantCrowding.ContestedMilli(plant,
                        new PlantCrowding.Plant(r.Dx, r.Dz, r.RootCm, 0));
                    sum += pull == Pulls.Equal ? m : m * r.CrownCm * r.CrownCm / (r.RootCm * r.RootCm);
                }
            return 1000000 / (1000 + sum);
        }

        public readonly struct Root
        {
            public readonly string Id;
            public readonly long XCm, ZCm, RootCm, CrownCm;
            public readonly ForestShade.Crown Crown;
            /// <summary>
            /// The crown's X and Z are set in metres from the centimetre position, so shading uses
            /// the root's spot.
            /// </summary>
            public Root(ForestShade.Crown crown, long xCm, long zCm)
            {
                crown.X = xCm / 100.0;
                crown.Z = zCm / 100.0;
                Id = crown.Id; XCm = xCm; ZCm = zCm;
                RootCm = Water.RootCm(crown.R); CrownCm = Water.CrownCm(crown.R); Crown = crown;
            }
        }

        public static List<Root> Roots(JObject world, SiteData site, SpeciesCatalog catalog,
            long xCm, long zCm, long extraCm, long t)
        {
            var rs = new List<Root>();
            if (site?.cells == null) return rs;
            // Root cap plus footprint, in metres, is the farthest a root can reach the plant.
            double reachM = (RootCapCm + extraCm) / 100.0, x = xCm / 100.0, z = zCm / 100.0;
            // The largest cell offset and 2 m more are added so trees placed off their cell center
            // are not missed.
            foreach (var c in CrownSpace.CellsNear(site, x, z, reachM + CrownSpace.MaxCellOffset(site) + 2))
            {
                var ct = WorldCells.Of(world)?[c.index];
                if (ct == null) continue;
                // Only tree rules not marked preExisting that give a crown at their stage for time
                // t are kept, placed at the cell center plus the rule's offset rounded to
                // centimetres, where a missing offset counts as 0.
                long pcx = Decor.CenterCm(c.ExactX), pcz = Decor.CenterCm(c.ExactZ);
                foreach (var (class_, rule) in SiteRules.Entries(ct))
                    if (class_ == "tree" && (bool?)rule["preExisting"] != true
                        && ForestShade.TreeCrown(rule, SoilValue.StageAt(rule, t), c.ExactX, c.ExactZ, catalog, site) is ForestShade.Crown tc)
                        rs.Add(new Root(tc,
                            pcx + Decor.RoundJs(((double?)rule["position"]?["x"] ?? 0) * 100),
                            pcz + Decor.RoundJs(((double?)rule["position"]?["z"] ?? 0) * 100)));
            }
            // Listed ids are matched ordinally; the set stays null when the array is absent or
            // empty.
            HashSet<string> removed = null;
            if (world?["removedCanopyIds"] is JArray ra && ra.Count > 0)
            {
                removed = new HashSet<string>(StringComparer.Ordinal);
                foreach (var v in ra) removed.Add((string)v);
            }
            var bare = world?["mappedCrownEnvelopes"] as JObject;
            // Mapped canopies are kept up to 3 m past the root reach, compared by squared
            // distance.
            double reachM2 = reachM + 3;
            foreach (var m in site.mappedCanopies ?? new List<SiteData.MappedCanopy>())
            {
                if (removed != null && removed.Contains(m.id)) continue;
                double dx = m.x - x, dz = m.z - z;
                if (dx * dx + dz * dz > reachM2 * reachM2) continue;
                long s = Decor.CenterCm(m.x), sz = Decor.CenterCm(m.z);
                var envelope = bare?[m.id];
                if (ForestShade.MappedCrown(m.id, s / 100.0, sz / 100.0, m.speciesId,
                        (double?)envelope?["radiusMeters"], catalog, site) is ForestShade.Crown cc)
                    rs.Add(new Root(cc, s, sz));
            }
            return rs;
        }

        // No need figure, or no roots around, means full speed.
        public static int SpeedAt(Decor.Entry entry, long xCm, long zCm,
            IReadOnlyList<Root> roots, long? need16, Pulls pull = Pulls.Spread)
        {
            // Returns Full without any root work when the need is missing or not positive, or when
            // no roots are given.
            if (need16 == null || need16.Value <= 0 || roots == null || roots.Count == 0) return Full;
            long foot = entry.FootprintCm;
            var reach = new Reach[roots.Count];
            for (int i = 0; i < roots.Count; i++)
                reach[i] = new Reach(roots[i].XCm - xCm, roots[i].ZCm - zCm,
                    roots[i].RootCm, roots[i].CrownCm);
            long kept = KeptMilli(foot, reach, pull);
            // Shade only lowers the need, so a Full result without shade ends here.
            if (SpeedQuarters(kept, NeedMilli(need16.Value, 0)) == Full) return Full;
            var near = new List<ForestShade.Crown>(roots.Count);
            for (int i = 0; i < roots.Count; i++)
            {
                // Same overlap test as KeptMilli, so only crowns of contesting roots shade the
                // plant.
                long ddx = reach[i].Dx, ddz = reach[i].Dz, reachCm = roots[i].RootCm + foot;
                if (ddx * ddx + ddz * ddz < reachCm * reachCm) near.Add(roots[i].Crown);
            }
            // A missing height counts as 0.
            var self = new ForestShade.Crown
            { Id = "flower", X = xCm / 100.0, Z = zCm / 100.0, R = foot / 100.0, H = entry.HeightCm.GetValueOrDefault() / 100.0 };
            // With need16 = 4 the unshaded need is 250: kept 500 gives (2000+125)/250 = 8, capped
            // at 4, and kept 100 gives 525/250 = 2. Eight eighths of shade cut the need to 31.
            return SpeedQuarters(kept, NeedMilli(need16.Value, ForestShade.ShadeEighths(self, near)));
        }

        public static int Speed(JObject world, SiteData site, SpeciesCatalog catalog,
            SiteData.Cell cell, Decor.Entry entry, long x, long z, long t, List<Root> roots = null)
        {
            // Checked here too so that Roots is not built when water does not limit.
            long? need = Need16(site?.climate, Month(world, t));
            if (need == null || need.Value <= 0) return Full;
            // Cell center plus offsets x and z; the root search is widened by the footprint, and
            // SpeedAt's default Spread weighting applies.
            long px = Decor.CenterCm(cell.ExactX) + x, pz = Decor.CenterCm(cell.ExactZ) + z;
            return SpeedAt(entry, px, pz, roots ?? Roots(world, site, catalog, px, pz, entry.FootprintCm, t), need);
        }
    }
}
