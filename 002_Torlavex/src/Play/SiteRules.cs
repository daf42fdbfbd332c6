/*
 * The site's shared rules over the world document: seed stocks and their fresh seeds' half-life,
 * the plants living on a cell, and fence line keys. Prediction, SeedBench, JobSchedule and the
 * views read them, so a refusal or a count is the same everywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    public static partial class SiteRules
    {
        /// <summary>
        /// The world's seeds.freshHalfLifeMs; 0 (fresh seeds never fade) when the world has no
        /// gameplay config or the value is missing.
        /// </summary>
        public static long FreshHalfLife(JToken world)
        {
            var values = GameplayConfig.WorldValues(world);
            return values != null && values.TryGetValue("seeds.freshHalfLifeMs", out long halfLife) ? halfLife : 0;
        }

        /// <summary>
        /// The bank's stock rows: its carried list, then its legacy pouch (both share one row shape:
        /// species, fresh, freshAt, dry, giftedDry). Rows that are not objects are skipped.
        /// </summary>
        public static IEnumerable<JObject> CarriedStocks(JObject bank)
        {
            if (bank == null) yield break;
            foreach (string key in new[] { "carried", "pouch" })
                if (bank[key] is JArray rows)
                    foreach (JObject row in rows.OfType<JObject>()) yield return row;
        }

        /// <summary>
        /// A row's fresh seeds at @t: its fresh count halved every @halfLife ms since freshAt, floored.
        /// With no half-life, no freshAt, or @t not after freshAt the count is as stored.
        /// </summary>
        public static long Fresh(JObject stock, long t, long halfLife)
        {
            long fresh = (long?)stock?["fresh"] ?? 0;
            long? at = (long?)stock?["freshAt"];
            if (fresh <= 0 || halfLife <= 0 || at == null || t <= at.Value) return Math.Max(0, fresh);
            return (long)Math.Floor(fresh * Math.Pow(0.5, (double)(t - at.Value) / halfLife));
        }

        /// <summary>
        /// Settles the row's fresh seeds at @t, adds @amount (negative to take) and restamps freshAt,
        /// so the fade runs on from now.
        /// </summary>
        public static void AddFresh(JObject stock, long amount, long t, long halfLife)
        {
            stock["fresh"] = Math.Max(0, Fresh(stock, t, halfLife) + amount);
            stock["freshAt"] = t;
        }

        /// <summary>A species' fresh seeds (the legacy fresh count plus every row's) and dry seeds at @t.</summary>
        public static (long fresh, long dry) SeedParts(JObject bank, string species, long t, long halfLife)
        {
            long fresh = bank?["legacyFresh"]?[species] is JValue legacy && (long)legacy > 0 ? (long)legacy : 0;
            long dry = 0;
            foreach (var row in CarriedStocks(bank).Where(s => (string)s["species"] == species))
            {
                fresh += Fresh(row, t, halfLife);
                dry += (long?)row["dry"] ?? 0;
            }
            return (fresh, dry);
        }

        /// <summary>All the seeds of a species the player holds at @t, fresh and dry.</summary>
        public static long SeedCount(JObject bank, string species, long t, long halfLife)
        {
            var (fresh, dry) = SeedParts(bank, species, t, halfLife);
            return fresh + dry;
        }

        /// <summary>The plants living on a cell, trees first, on a fresh list each call.</summary>
        public static List<JObject> Residents(JToken state) => Torlavex.Live.PlantEcology.Residents(state);

        /// <summary>
        /// The key of the fence line between two cells: the ordinally lower id, '|', the higher, so
        /// either direction names the same line.
        /// </summary>
        public static string SegmentKey(string a, string b) =>
            string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;

        /// <summary>Whether every line along the route already stands.</summary>
        public static bool LinesStand(IReadOnlyList<string> path, ICollection<string> segments)
        {
            for (int i = 1; i < path.Count; i++)
                if (!segments.Contains(SegmentKey(path[i - 1], path[i]))) return false;
            return true;
        }

        /// <summary>The keys of the world's broken fence lines (brokenFenceSegments[].key).</summary>
        public static HashSet<string> BrokenLines(JToken world) =>
            new HashSet<string>(((world?["brokenFenceSegments"] as JArray) ?? new JArray()).OfType<JObject>()
                .Select(b => (string)b["key"]).Where(key => key != null), StringComparer.Ordinal);

        /// <summary>The keys of the fence lines that stood on the site before play (preExistingFenceSegments).</summary>
        public static HashSet<string> OldLines(JToken world) =>
            new HashSet<string>(((world?["preExistingFenceSegments"] as JArray) ?? new JArray())
                .Select(s => s.Type == JTokenType.Object ? (string)s["key"] : (string)s).Where(key => key != null), StringComparer.Ordinal);
    }
}
