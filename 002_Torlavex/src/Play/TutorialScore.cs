/*
 * Turns a finished tutorial run's score JSON into a read-only TutorialScore, or null when any part
 * fails validation. Of walks the top-level fields, then each measure, summing measure points, and
 * only when a saltHarm object is present does it recompute the penalty through TryReadSaltHarm and
 * cross-check total against the sum. TryReadWhole is the shared strict integer reader for points,
 * total and the penalty fields. Some rejections are logged through Debug.LogError, while the early
 * shape checks return null silently. Above lets callers rank two ratings by their position on the
 * Ratings ladder.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Play
{
    // Reader of a tutorial run's score artifact.
    public sealed class TutorialScore
    {
        // The whole rating ladder worst-to-best; Rating must be one of these and Above compares by position in it.
        public static readonly string[] Ratings = { "E", "D", "C", "B", "A", "S" };
        // Salt harm penalty tuning: the cap on penalty points, and the points charged per salted hex.
        public const long SaltHarmMax = 2500;
        public const long SaltHarmPointsPerHex = 10;
        public IReadOnlyList<Measure> Measures { get; private set; }
        /// <summary>
        /// Total is only cross-checked against the measures when SaltHarm is present; otherwise it
        /// is taken as written, defaulting to 0 when missing.
        /// </summary>
        public long Total { get; private set; }
        /// <summary>
        /// Max defaults to 0 when missing and is never compared with the measure maxima.
        /// </summary>
        public long Max { get; private set; }
        public string Rating { get; private set; }
        public SaltHarmPenalty SaltHarm { get; private set; }   // null unless the artifact carries one

        // One measure entry: behavior extras (species, hexes) ride along only where a behavior defines them.
        public sealed class Measure
        {
            public string Id;
            public string Unit;
            /// <summary>
            /// Null when the value key is missing or holds JSON null, so callers can tell "no
            /// reading" from zero.
            /// </summary>
            public long? Value;
            public long Points;
            public long Max;
            public long? Species;
            public long? Hexes;
        }

        // Self-inflicted penalty: points are a cost against total, bounded to (0, saltHarm.max].
        public sealed class SaltHarmPenalty
        {
            public long SaltedHexes;
            public long BrineAtSeaM3;
            public long Points;
            public long Max;
        }

        // Parses the artifact: version must be 1, measures a non-empty array of entries with id and unit, rating one of Ratings,
        // and an optional saltHarm whose points reconcile against total; on any violation the score is ignored entirely
        // rather than half-trusted.
        public static TutorialScore Of(JToken json)
        {
            JObject obj = json as JObject;
            if (obj == null || (int?)obj["version"] != 1 ||
                !(obj["measures"] is JArray measures) || measures.Count == 0)
            {
                // A missing version casts to null and fails the equality, so it is rejected like a
                // wrong one.
                return null;
            }
            string rating = (string)obj["rating"];
            // A missing rating casts to null, which is not on the ladder and is rejected here.
            if (Array.IndexOf(Ratings, rating) < 0)
            {
                return null;
            }
            List<Measure> parsedMeasures = new List<Measure>();
            long measureSum = 0;
            foreach (JToken token in measures)
            {
                if (!(token is JObject m) || (string)m["id"] == null || (string)m["unit"] == null)
                {
                    return null;
                }
                JToken valueToken = m["value"];
                // Points stays 0 when the key is absent, so that measure adds nothing to
                // measureSum.
                long points = 0;
                if (m.ContainsKey("points") && !TryReadWhole(m, "points", out points))
                {
                    // Malformed (or negative) points mean a bad artifact, so surface it and ignore the whole score.
                    Debug.LogError($"TutorialScore: invalid training.score (malformed measure points for '{(string)m["id"]}'); ignoring score.");
                    return null;
                }
                measureSum += points;
                parsedMeasures.Add(new Measure
                {
                    Id = (string)m["id"],
                    Unit = (string)m["unit"],
                    Value = valueToken != null && valueToken.Type != JTokenType.Null ? (long?)valueToken : null,
                    Points = points,
                    Max = (long?)m["max"] ?? 0,
                    Species = (long?)m["species"],
                    Hexes = (long?)m["hexes"]
                });
            }
            SaltHarmPenalty saltHarm = null;
            if (obj.TryGetValue("saltHarm", out JToken saltHarmToken))
            {
                // Presence is the flag: a malformed saltHarm ignores the score.
                if (!TryReadSaltHarm(saltHarmToken, out saltHarm))
                {
                    Debug.LogError("TutorialScore: invalid training.score (malformed saltHarm); ignoring score.");
                    return null;
                }
                // Self-consistency backstop: total must be exactly max(0, measureSum - saltHarm.points).
                if (!TryReadWhole(obj, "total", out long checkedTotal))
                {
                    Debug.LogError("TutorialScore: invalid training.score (malformed total with saltHarm); ignoring score.");
                    return null;
                }
                // For example, measures worth 300 and 200 give a measureSum of 500, so a penalty
                // of 120 requires a total of 380. A penalty of 600 clamps to a required total of
                // 0.
                if (checkedTotal != Math.Max(0L, measureSum - saltHarm.Points))
                {
                    Debug.LogError($"TutorialScore: invalid training.score (total {checkedTotal} does not match measureSum {measureSum} minus saltHarm {saltHarm.Points}); ignoring score.");
                    return null;
                }
            }
            return new TutorialScore
            {
                Measures = parsedMeasures,
                Total = (long?)obj["total"] ?? 0,
                Max = (long?)obj["max"] ?? 0,
                Rating = rating,
                SaltHarm = saltHarm
            };
        }

        // Whole numbers only: the token must be of JTokenType.Integer and non-negative; anything else is rejected.
        private static bool TryReadWhole(JObject obj, string key, out long value)
        {
            value = 0;
            // Only integer tokens pass, so 5.0 or "5" are rejected even though they would cast to
            // 5.
            if (!(obj.TryGetValue(key, out JToken token) && token.Type == JTokenType.Integer))
            {
                return false;
            }
            try
            {
                value = token.Value<long>();
            }
            catch
            {
                // A conversion that throws, such as an integer too large for long, becomes a
                // rejection instead of an exception.
                return false;
            }
            // Zero is allowed here, and callers that need positive values check for that
            // themselves.
            return value >= 0;
        }

        // Exact-key shape: exactly the four known keys, each a whole number.
        private static bool TryReadSaltHarm(JToken token, out SaltHarmPenalty result)
        {
            result = null;
            // With exactly four keys and all four required reads succeeding, no extra keys can be
            // present.
            if (!(token is JObject obj) || obj.Count != 4 ||
                !TryReadWhole(obj, "saltedHexes", out long saltedHexes) ||
                !TryReadWhole(obj, "brineAtSeaM3", out long brineAtSeaM3) ||
                !TryReadWhole(obj, "points", out long points) ||
                !TryReadWhole(obj, "max", out long max))
            {
                return false;
            }
            // 250 salted hexes reach the cap at 10 points per hex; brine at sea counts one point per m3 up to the cap.
            long salted = saltedHexes >= 250 ? SaltHarmMax : saltedHexes * SaltHarmPointsPerHex;
            long sea = brineAtSeaM3 >= SaltHarmMax ? SaltHarmMax : brineAtSeaM3;
            // For example, 30 salted hexes give 300 and 80 m3 of brine give 80, so points must be
            // 380. Since points must be positive, a penalty with no salted hexes and no brine is
            // always rejected.
            if (max != SaltHarmMax || points <= 0 || points > max || points != Math.Min(SaltHarmMax, salted + sea))
            {
                return false;
            }
            result = new SaltHarmPenalty
            {
                SaltedHexes = saltedHexes,
                BrineAtSeaM3 = brineAtSeaM3,
                Points = points,
                Max = max
            };
            return true;
        }

        // True when rating `a` ranks strictly better than `b` (compared by position in Ratings, not as strings).
        public static bool Above(string a, string b) => Array.IndexOf(Ratings, a) > Array.IndexOf(Ratings, b);
    }
}
