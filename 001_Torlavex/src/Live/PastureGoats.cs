/*
 * Places goats in paddocks read from a site's override JSON and computes each goat's position from
 * its number and a clock time in milliseconds, keeping no state between calls. Load finds the
 * site's file, and FromJson checks each paddock and works out its centre and size. Goat numbers
 * are shared out across the paddocks in order. For each goat, Timing gives a leg length and
 * offset. StateAt picks the current leg from the clock and writes a sit, then a walk from the
 * previous leg's spot to this leg's spot. Spots come from PointAt, which scatters them around
 * HerdCenter's slow drift, and Clamp keeps every point inside the outline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>The field goats grazing their paddocks, from the overrides the build machinery wrote.</summary>
    /// <remarks>
    /// <para>Every position is a pure function of wall-clock time, the site and the goat's
    /// number, with no state, so this device, the next one and the laptop all compute the
    /// same field, at every moment.</para>
    ///
    /// <para>A goat lives on a walking leg: it sits for a while, then walks to its next spot
    /// near the herd's centre, and stands there until the next leg begins.</para>
    /// </remarks>
    public sealed class PastureGoats
    {
        /// <summary>
        /// Kept in file order, and that order decides which goat numbers belong to which paddock.
        /// </summary>
        public readonly List<Paddock> paddocks = new List<Paddock>();
        /// <summary>
        /// Mixed into every goat's hash, and FromJson derives it from the site id, so sites with
        /// identical paddocks still graze differently.
        /// </summary>
        public uint seed;

        public int Count
        {
            get
            {
                int n = 0;
                // Goat numbers that Goat accepts run from 0 to this total minus one.
                foreach (var p in paddocks) n += p.count;
                return n;
            }
        }

        /// <summary>
        /// The slowest walking speed StateAt allows, per second.
        /// </summary>
        public const double WalkSpeed = 0.55;
        public const double LegMin = 35, LegMax = 70;
        /// <summary>
        /// Stray caps how far a goat's spot lies from its herd centre; Drift scales a paddock's
        /// halfSize into how far that centre may wander on each axis.
        /// </summary>
        public const float Stray = 7, Drift = 0.45f;

        /// <summary>The goats of a site, or null when it has none or its file is missing.</summary>
        public static PastureGoats Load(string siteId)
        {
            if (string.IsNullOrEmpty(siteId)) return null;
            var path = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            return File.Exists(path) ? FromJson(SiteOverrides.Read(path), path) : null;
        }

        /// <summary>Reads the <c>pastureGoats</c> section of a site's overrides, or null when
        /// there is none.</summary>
        public static PastureGoats FromJson(JObject document, string path)
        {
            // A document without this section gives null, so a site with no goats is not an error;
            // any malformed part of a present section throws, naming the file.
            if (!(document["pastureGoats"] is JObject section)) return null;

            var bank = new PastureGoats { seed = Fnv((string)document["siteId"] + "/pasture-goats") };
            foreach (var paddockToken in section["paddocks"] as JArray ?? throw new InvalidDataException(path + ": pastureGoats needs \"paddocks\"."))
            {
                var id = (string)paddockToken["id"] ?? throw new InvalidDataException(path + ": a pastureGoats paddock needs an \"id\".");

                var outline = new List<Vector2>();
                foreach (var point in paddockToken["outline"] as JArray ?? throw new InvalidDataException(path + ": paddock " + id + " needs an \"outline\"."))
                {
                    // Each point is a two-number array, read as x and z into the Vector2's x and
                    // y.
                    if (!(point is JArray pair) || pair.Count != 2) throw new InvalidDataException(path + ": paddock " + id + ": each outline point is [x, z].");
                    outline.Add(new Vector2((float)pair[0], (float)pair[1]));
                }
                if (outline.Count < 3) throw new InvalidDataException(path + ": paddock " + id + " needs at least 3 outline points.");

                if (((int?)paddockToken["count"]) is not { } count) throw new InvalidDataException(path + ": paddock " + id + " needs a \"count\".");
                // A count of 0 is allowed: the paddock stays in the list, but no goat numbers land
                // in it.
                if (count < 0 || count > 24) throw new InvalidDataException(path + ": paddock " + id + ": count must be 0 to 24.");

                var paddock = new Paddock { id = id, outline = outline.ToArray(), count = count };
                var min = outline[0]; var max = outline[0]; var sum = Vector2.zero;
                foreach (var point in outline) { min = Vector2.Min(min, point); max = Vector2.Max(max, point); sum += point; }
                // This is the plain average of the outline points, not the area centroid; for
                // example, (0,0), (10,0), (10,10), (0,10) gives (5,5). Clamp bisects from this
                // point, so it must lie inside the outline, and the next check enforces that.
                paddock.center = sum / outline.Count;
                if (!Inside(paddock.outline, paddock.center)) throw new InvalidDataException(path + ": paddock " + id + " must be convex enough to hold its own centre.");
                // Half the bounding box's shorter side: a 40 by 20 outline gives 10, so with Drift
                // 0.45 its herd centre moves at most 4.5 per axis.
                paddock.halfSize = Mathf.Min(max.x - min.x, max.y - min.y) / 2;

                bank.paddocks.Add(paddock);
            }
            return bank;
        }

        /// <summary>Which paddock a goat's number belongs to, and its place inside it:</summary>
        public (Paddock paddock, int within) Goat(int goat)
        {
            foreach (var paddock in paddocks)
            {
                // With counts 3 and 5, goat 4 passes the first paddock and becomes place 1 of the
                // second.
                if (goat < paddock.count) return (paddock, goat);
                goat -= paddock.count;
            }
            throw new ArgumentOutOfRangeException(nameof(goat));
        }

        /// <summary>The goat's stable id: its paddock and its place inside it.</summary>
        public string Id(int goat)
        {
            var (paddock, within) = Goat(goat);
            return "pasture-" + paddock.id + "-" + within;
        }

        // Each goat's own leg and each leg's own timing, from the goat's number and the leg's
        // number, so nothing walks in step and nothing depends on who started first:

        (double length, double offset) Timing(int goat)
        {
            // A leg lasts 35 000 ms plus up to 35 000 more from the goat's hash; the offset is a
            // fraction of that length and staggers goats whose legs are equally long.
            var length = 1000 * (LegMin + LegMin * Unit(goat, 0, 1));
            return (length, length * Unit(goat, 0, 2));
        }

        /// <summary>Where a goat stands on a given leg: a spot within <see cref="Stray"/> of
        /// its herd's centre, kept inside its paddock.</summary>
        public Vector2 PointAt(int goat, long leg)
        {
            var (paddock, _) = Goat(goat);
            var (length, time) = Timing(goat);
            // This is the leg's start in clock ms, the same departAt that StateAt computes, so the
            // herd centre is sampled where the leg begins.
            var ms = leg * length - time;
            var herd = HerdCenter(paddock, ms);
            var angle = 2 * Mathf.PI * Unit(goat, leg, 3);
            // Taking the square root of a uniform value spreads spots evenly over the disc's area
            // instead of bunching them at the centre.
            var reach = Stray * Mathf.Sqrt(Unit(goat, leg, 4));
            return Clamp(paddock, herd + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach);
        }

        /// <summary>Where a paddock's herd gathers: two slow sine waves per axis, salted by the
        /// paddock, bounded by Drift * halfSize on each axis and kept inside the paddock.</summary>
        public Vector2 HerdCenter(Paddock paddock, double ms)
        {
            var key = Fnv(paddock.id);
            double Wave(uint salt, double periodMinutes)
                => Math.Sin(2 * Math.PI * ms / (periodMinutes * 60000) + 2 * Math.PI * Hash01(key, salt));
            var reach = Drift * paddock.halfSize;
            // The weights 0.6 and 0.4 sum to 1, so each axis stays within plus or minus reach
            // before clamping. Periods of 11 and 23 minutes on x, and 7 and 17 on y, keep the
            // drift from repeating soon.
            var x = 0.6 * Wave(1, 11d) + 0.4 * Wave(2, 23d);
            var y = 0.6 * Wave(3, 7d) + 0.4 * Wave(4, 17d);
            return Clamp(paddock, paddock.center + new Vector2((float)x, (float)y) * reach);
        }

        // --- The state in the shape the scene carries:

        /// <summary>Writes the goat's current leg into a creature state: a sit, then a walk from
        /// the previous leg's spot to this one's. False when the state already holds this leg.</summary>
        public bool StateAt(int goat, double nowMs, JObject state)
        {
            var (length, offset) = Timing(goat);
            // Take a leg length of 50 000 and an offset of 10 000: a clock of 1 000 000 gives
            // floor(20.2), leg 20, which began at 990 000.
            var leg = (long)Math.Floor((nowMs + offset) / length);
            var id = Id(goat) + "-" + leg;
            if ((string)state["motion"]?["id"] == id) return false; // The same leg: nothing to change.

            // The walk starts from the previous leg's spot, so consecutive legs join without a
            // jump.
            var from = PointAt(goat, leg - 1);
            var to = PointAt(goat, leg);
            var departAt = leg * length - offset;
            // The sit lasts 2 to 8 seconds after the leg begins, and the walk starts when it ends.
            var arriveAt = departAt + 1000 * (2 + 6 * Unit(goat, leg, 5));
            var distance = Vector2.Distance(from, to);
            // Speed is set so the walk ends 3 seconds before the next leg, but never below
            // WalkSpeed. Example: a 50 s leg with a 5 s sit leaves 42 s, so a 10-unit walk would
            // need only 0.24 and runs at 0.55. It then arrives about 18.2 s after the sit.
            var speed = Math.Max(WalkSpeed, distance / Math.Max(1, (departAt + length - 3000 - arriveAt) / 1000));
            var arriveNext = arriveAt + Math.Max(1, 1000 * distance / speed);

            state["id"] = Id(goat);
            state["currentIndex"] = "pasture";
            state["nextIndex"] = null;
            state["motionStopReason"] = "meal";
            // departedAt holds the end of the sit, so the goat waits at its start point until
            // then.
            state["motion"] = new JObject
            {
                ["id"] = id,
                ["gait"] = "walk",
                ["path"] = new JArray("pasture", "pasture"),
                ["departedAt"] = arriveAt,
                ["arrivalTimes"] = new JArray(arriveNext),
                ["points"] = new JArray(new JArray(from.x, from.y), new JArray(to.x, to.y)),
                ["distances"] = new JArray(0d, (double)distance),
            };
            return true;
        }

        /// <summary>Keep a point inside its paddock, pulled back along the line to the
        /// paddock's centre:</summary>
        public static Vector2 Clamp(Paddock paddock, Vector2 point)
        {
            if (Inside(paddock.outline, point)) return point;
            // Bisects the line from the centre (fraction 0, inside) to the point (fraction 1,
            // outside). Twenty halvings place the crossing within about a millionth of that
            // segment.
            var inside = 0f; var outside = 1f;
            for (var i = 0; i < 20; i++)
            {
                var middle = (inside + outside) / 2;
                if (Inside(paddock.outline, Vector2.Lerp(paddock.center, point, middle))) inside = middle; else outside = middle;
            }
            // Stepping back to 97% of the found fraction keeps the result just off the fence line.
            return Vector2.Lerp(paddock.center, point, inside * 0.97f);
        }

        /// <summary>Even-odd crossing count:</summary>
        public static bool Inside(Vector2[] outline, Vector2 point)
        {
            var inside = false;
            for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
            {
                var a = outline[i]; var b = outline[j];
                // Casts a ray from the point toward +x and flips at each edge crossed. The
                // division runs only for edges that straddle the point's y, so b.y - a.y is never
                // zero there.
                if ((a.y > point.y) != (b.y > point.y) && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// The goat goes into the key and the leg into the salt, with the leg's high 32 bits folded
        /// in. Different salts give unrelated values for the same goat and leg.
        /// </summary>
        float Unit(int goat, long leg, uint salt) => (float)Hash01(seed ^ (uint)(goat * 7919), (uint)(leg * 31 + salt) ^ (uint)(leg >> 32));

        static double Hash01(uint key, uint salt)
        {
            // Multiplication binds before xor, so the salt is spread before meeting the key. The
            // shift-multiply rounds scramble the bits, and dividing by 2^32 maps the result into 0
            // up to 1.
            uint h = key ^ salt * 0x9E3779B9u;
            h = (h ^ (h >> 16)) * 0x7feb352dU;
            h = (h ^ (h >> 15)) * 0x846ca68bU;
            return (h ^ (h >> 16)) / 4294967296.0;
        }
        static uint Fnv(string text)
        {
            // 32-bit FNV-1a over the string's UTF-16 characters; uint arithmetic wraps on
            // overflow.
            uint hash = 0x811C9DC5;
            foreach (var c in text) { hash ^= c; hash *= 0x01000193; }
            return hash;
        }

        /// <summary>
        /// Outline points are x, z pairs; FromJson derives center and halfSize, which HerdCenter
        /// and Clamp rely on.
        /// </summary>
        public sealed class Paddock
        {
            public string id;
            public Vector2[] outline;
            public int count;
            public Vector2 center;
            public float halfSize;
        }
    }
}
