/*
 * Turns a goat's JSON state and the current time into where and how it is drawn. SampleAt finds
 * which leg of the timed route the goat is on and how far along it is. Position turns that sample
 * into ground coordinates and a heading, and RouteDistance measures the same progress in three
 * dimensions using a caller-supplied height function. Growth-scaled routes pace progress by the
 * area under the size curve, so a young goat covers less of a leg early on. Death freezes sampling
 * at the moment of death, while SmoothHeading, DeathHeading and Correction smooth changes from
 * frame to frame, keeping state only in what the caller passes or holds.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.World;
using System;
using System.Collections.Generic;

namespace Torlavex.Live
{
    public static class GoatMotion
    {
        public const double MaturationMs = 60000;
        public const double DeathFadeMs = 10000;
        public const double TurnRate = 2.0943951023931953;
        public const double TurnSettleSeconds = 0.22;
        public const float ModelScale = .9f;
        public const double GaitHeightStepMeters = 1;
        /// <summary>
        /// One moment on a route: From and To are the keys of the leg's end cells, T is the
        /// fraction of that leg done, Hop is the leg's index, and Distance is set only for polyline
        /// routes.
        /// </summary>
        public readonly struct Sample
        {
            public readonly string From, To;
            public readonly double T;
            public readonly int Hop;
            public readonly bool Done;
            public readonly double? Distance;
            public Sample(string from, string to, double t, int hop, bool done, double? distance = null)
            {
                From = from; To = to; T = t; Hop = hop; Done = done; Distance = distance;
            }
        }
        // Per-segment running totals of a route's walked length, so whole segments are summed
        // once per route instead of every frame.
        public sealed class RouteLengths
        {
            public int Computed { get; private set; }
            double[] totals = new double[16];
            string id;
            double departed;
            int count;
            // The totals are only valid for the height function and ground key they were summed with.
            Func<float, float, float> height;
            Vector4 ground;
            internal void Bind(JObject route, int points, Func<float, float, float> heights, Vector4 groundKey) {
                string routeId = (string)route["id"];
                double at = (double?)route["departedAt"] ?? double.NaN;
                // Equals is used so that two NaN departure times count as the same, which == would
                // not do; any change of route, point count, height delegate or ground key drops
                // every cached sum.
                if (routeId == id && at.Equals(departed) && points == count && heights == height && groundKey.Equals(ground)) return;
                id = routeId; departed = at; count = points; height = heights; ground = groundKey;
                // Grows to at least the point count, doubling where that is larger, so repeated
                // rebinding rarely reallocates.
                if (totals.Length < points) totals = new double[Math.Max(points, totals.Length * 2)];
                // NaN marks a segment whose sum has not been stored yet, and TryGet treats it as a
                // miss.
                for (int i = 0; i < totals.Length; i++) totals[i] = double.NaN;
            }
            /// <summary>
            /// Bind must have run for the current route first, and segment must be below the array
            /// length.
            /// </summary>
            internal bool TryGet(int segment, out double total) {
                total = totals[segment];
                return !double.IsNaN(total);
            }
            /// <summary>
            /// Computed counts every sum stored and never resets.
            /// </summary>
            internal void Set(int segment, double total) { totals[segment] = total; Computed++; }
        }
        /// <summary>
        /// Mixes each UTF-16 char into the hash by xor and then multiply, wrapping at 32 bits; null
        /// hashes like an empty id, and a result of 0 becomes 1, so the hash is never zero.
        /// </summary>
        public static uint IdHash(string id)
        {
            const uint OFFSET = 2166136261, PRIME = 16777619;
            uint h = OFFSET;
            foreach (char c in id ?? "") h = (h ^ c) * PRIME;
            return h == 0 ? 1 : h;
        }
        static bool IsPolyline(JObject route)
        {
            return route?["points"] is JArray && route["distances"] is JArray;
        }
        /// <summary>
        /// Routes under "motion" are timed by arrivalTimes; otherwise the goat's own currentIndex,
        /// nextIndex, departedAt and arrivesAt describe a single leg.
        /// </summary>
        public static Sample SampleAt(JObject goat, double now)
        {
            var route = goat["motion"] as JObject;
            if (route != null)
            {
                var walk = (JArray)route["path"];
                var arrivals = (JArray)route["arrivalTimes"];
                int hop = 0;
                while (hop < arrivals.Count && now >= (double)arrivals[hop]) hop++;
                bool settled = (bool?)route["growthScaled"] == true;
                double? travelled = null;
                if (IsPolyline(route))
                {
                    double era = (double)route["departedAt"];
                    double final = (double)arrivals[arrivals.Count - 1];
                    // A growth-scaled route paces its progress by the goat's size.
                    double along = settled ? TravelProgress(goat, era, final, now) : Clamp01((now - era) / (final - era));
                    // The last distances entry is the route's full length, so travelled is the
                    // overall fraction multiplied by that length.
                    travelled = along * (double)((JArray)route["distances"])[((JArray)route["distances"]).Count - 1];
                }
                // Path holds one more cell than arrivalTimes, so once every arrival has passed the
                // goat rests on the final cell.
                if (hop == arrivals.Count)
                    return new Sample((string)walk[hop], (string)walk[hop], 0, hop, true, travelled);
                double prev = hop > 0 ? (double)arrivals[hop - 1] : (double)route["departedAt"];
                double next = (double)arrivals[hop];
                double leg = settled ? TravelProgress(goat, prev, next, now) : Clamp01((now - prev) / (next - prev));
                return new Sample((string)walk[hop], (string)walk[hop + 1], leg, hop, false, travelled);
            }
            string from = (string)goat["currentIndex"], to = (string)goat["nextIndex"];
            if (string.IsNullOrEmpty(to)) return new Sample(from, from, 0, 0, true);
            double t = Clamp01((now - (double)goat["departedAt"]) / ((double)goat["arrivesAt"] - (double)goat["departedAt"]));
            return new Sample(from, to, t, 0, t >= 1);
        }
        public static string CurrentHex(JObject goat, double now)
        {
            // A dead goat is sampled at its death time, and its cell flips to To once T passes
            // 0.5; T = 0.6 gives To.
            var sample = SampleAt(goat, Death(goat, now)?.At ?? now);
            return sample.T > .5 ? sample.To : sample.From;
        }
        // Size grows linearly from half at birth to full after MaturationMs; 1 without a birth time.
        public static double SizeAt(JObject goat, double now)
        {
            if (goat["bornAt"] == null) return 1;
            // For example, 30000 ms after birth gives .5 + .5 * 0.5 = 0.75.
            return .5 + .5 * Clamp01((now - (double)goat["bornAt"]) / MaturationMs);
        }
        // Integral of the size curve over age. A growing goat covers ground in proportion to its
        // size; since the size rises linearly, the integral is closed-form.
        static double SizeIntegral(double age)
        {
            // Before birth the size is held at half. After maturity the integral is .75 *
            // MaturationMs plus the full-size age beyond it, which gives age - MaturationMs / 4
            // and keeps the pieces continuous.
            if (age <= 0) return .5 * age;
            if (age >= MaturationMs) return age - MaturationMs / 4;
            return .5 * age + age * age / (4 * MaturationMs);
        }
        public static double TravelProgress(JObject goat, double start, double end, double now)
        {
            double at = Math.Max(start, Math.Min(end, now));
            // Returns a plain time fraction once the leg starts after maturity. Example with
            // bornAt 0, a leg from 0 to 60000 and now 30000: the size integral at 30000 is 18750
            // of the total 45000, so progress is about 0.417 rather than 0.5.
            if (goat["bornAt"] == null || start >= (double)goat["bornAt"] + MaturationMs) return (at - start) / (end - start);
            double bornAt = (double)goat["bornAt"];
            double from = SizeIntegral(start - bornAt), to = SizeIntegral(end - bornAt);
            return (SizeIntegral(at - bornAt) - from) / (to - from);
        }
        // Null while alive; otherwise the moment to sample motion at, a pose fraction that reaches
        // 1 one second after death, and a fade from 1 to 0 over DeathFadeMs.
        public static (double At, double Pose, double Fade)? Death(JObject goat, double now)
        {
            if (goat["deathAt"] == null) return null;
            double deathAt = (double)goat["deathAt"], since = Math.Max(0, now - deathAt);
            double pose = Math.Min(1, since / 1000), fade = Math.Max(0, 1 - since / DeathFadeMs);
            // At is capped at deathAt, so motion stops where the goat died. Half a second after
            // death, pose is 0.5 and fade is 0.95.
            return (Math.Min(now, deathAt), pose, fade);
        }
        // Ground-plane position and heading of a sample. Null when the start cell is unknown, so
        // the caller keeps the last placement.
        public static (double X, double Z, double HeadingZ, double HeadingX)? Position(
            JObject goat, Sample sample, IReadOnlyDictionary<string, SiteData.Cell> cells, bool blocked = false)
        {
            var route = goat["motion"] as JObject;
            if (IsPolyline(route))
            {
                var points = (JArray)route["points"];
                var distances = (JArray)route["distances"];
                // A blocked goat is held at the distances entry before its current hop, or 0 on
                // the first hop, instead of at its timed distance.
                double distance = blocked ? (sample.Hop > 0 ? (double)((JArray)route["distances"])[sample.Hop - 1] : 0)
                    : sample.Done ? (double)distances[distances.Count - 1] : sample.Distance.GetValueOrDefault();
                var along = Along(points, distance);
                bool moving = !blocked && !sample.Done;
                // Heading components are the raw delta of the polyline segment the goat is on, and
                // they are zeroed when it is not moving.
                return (along.X, along.Z, moving ? along.HeadingZ : 0, moving ? along.HeadingX : 0);
            }
            (double X, double Z)? start = route == null
                ? string.IsNullOrEmpty((string)goat["nextIndex"]) ? Point(goat["point"]) ?? Center((string)goat["currentIndex"], cells) : Center((string)goat["currentIndex"], cells)
                : Center((string)route["path"]?[sample.Hop], cells);
            if (start == null) return null;
            (double X, double Z)? end = blocked || sample.From == sample.To ? start : Center(sample.To, cells) ?? start;
            double t = blocked ? 0 : sample.T;
            return (start.Value.X + (end.Value.X - start.Value.X) * t, start.Value.Z + (end.Value.Z - start.Value.Z) * t,
                sample.Done ? 0 : end.Value.X - start.Value.X, sample.Done ? 0 : end.Value.Z - start.Value.Z);
        }
        public static (double X, double Z, double HeadingZ, double HeadingX) Along(JArray points, double distance)
        {
            // Walks the segments, subtracting each length. For example, with points (0,0), (3,4),
            // (3,10) and distance 7, the first length of 5 leaves 2, which is a third of the next
            // segment of length 6, so the result is (3,6) with heading delta (0,6).
            double remaining = distance;
            for (int i = 1; i < points.Count; i++) {
                var previous = Point(points[i - 1]) ?? (0d, 0d);
                var next = Point(points[i]) ?? (0d, 0d);
                double dx = next.X - previous.X, dz = next.Z - previous.Z;
                double length = Math.Sqrt(dx * dx + dz * dz);
                if (remaining <= length || i == points.Count - 1) {
                    // The offset is clamped to 0 to 1, so distances below zero stay on the first
                    // point and distances past the end land on the last point; a zero-length
                    // segment uses its end point.
                    double offset = length > 0 ? Math.Min(1, Math.Max(0, remaining / length)) : 1;
                    return (previous.X + dx * offset, previous.Z + dz * offset, dx, dz);
                }
                remaining -= length;
            }
            // Reached only when there are fewer than two points.
            var first = Point(points[0]) ?? (0d, 0d);
            return (first.X, first.Z, 0, 0);
        }
        // Distance walked so far, height changes included: along the route's polyline, sampled
        // every GaitHeightStepMeters, when it has one, otherwise between cell centers. Whole
        // polyline segments are cached in kept when one is given.
        public static double? RouteDistance(JObject goat, Sample sample, IReadOnlyDictionary<string, SiteData.Cell> cells, Func<float, float, float> height)
            => RouteDistance(goat, sample, cells, height, null, default);
        public static double? RouteDistance(JObject goat, Sample sample, IReadOnlyDictionary<string, SiteData.Cell> cells, Func<float, float, float> height, RouteLengths kept, Vector4 groundKey = default)
        {
            var route = goat["motion"] as JObject;
            double total = 0;
            if (IsPolyline(route))
            {
                var points = (JArray)route["points"];
                var distances = (JArray)route["distances"];
                double traveled = sample.Done ? (double)distances[distances.Count - 1] : sample.Distance.GetValueOrDefault();
                kept?.Bind(route, points.Count, height, groundKey);
                // Stops as soon as the travelled length is used up, so later segments are never
                // sampled.
                for (int i = 1; i < points.Count && traveled > 0; i++) {
                    (double X, double Z) a = Point(points[i - 1]) ?? (0d, 0d), b = Point(points[i]) ?? (0d, 0d);
                    double length = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Z - a.Z) * (b.Z - a.Z));
                    double step = Math.Min(length, traveled);
                    bool whole = step == length;
                    // Cached values are running totals up to and including segment i, so a hit
                    // replaces total rather than adding to it.
                    if (whole && kept != null && kept.TryGet(i, out double known)) { total = known; traveled -= length; continue; }
                    // Samples height at least once per segment, about every meter. For example, a
                    // 2.5 m partial step is split into 3 pieces of about 0.83 m each.
                    int steps = Math.Max(1, (int)Math.Ceiling(step / GaitHeightStepMeters));
                    double sx = a.X, sz = a.Z, sy = height((float)a.X, (float)a.Z);
                    for (int n = 1; n <= steps; n++) {
                        // The fraction of the full segment reached at sample n; a zero-length
                        // segment stays on its start point.
                        double u = length > 0 ? step * n / steps / length : 0;
                        double x = a.X + (b.X - a.X) * u, z = a.Z + (b.Z - a.Z) * u, y = height((float)x, (float)z);
                        total += Math.Sqrt((x - sx) * (x - sx) + (y - sy) * (y - sy) + (z - sz) * (z - sz));
                        sx = x; sz = z; sy = y;
                    }
                    if (whole && kept != null) kept.Set(i, total);
                    traveled -= length;
                }
                return total;
            }
            var walk = route?["path"] as JArray;
            // Without a path there is one leg, from currentIndex to nextIndex.
            int segments = walk?.Count ?? 2;
            // An idle goat with no route has both ends at the same place, so it adds no distance,
            // but it returns null if its cell is unknown.
            bool restPath = route == null && string.IsNullOrEmpty((string)goat["nextIndex"]);
            for (int s = 0; s < segments - 1 && s <= sample.Hop; s++)
            {
                var a = restPath && s == 0 ? (Point(goat["point"]) ?? Center((string)goat["currentIndex"], cells)) : Center(walk != null ? (string)walk[s] : (string)goat["currentIndex"], cells);
                var b = restPath ? a : Center(walk != null ? (string)walk[s + 1] : (string)goat["nextIndex"], cells);
                if (a == null || b == null) return null;
                // Legs before the current hop count in full, and the current leg counts by T.
                double u = s < sample.Hop ? 1 : sample.T, x = b.Value.X - a.Value.X, z = b.Value.Z - a.Value.Z;
                // Slope is taken as the straight chord between the heights at the two cell
                // centers, not sampled along the leg.
                double y = height((float)b.Value.X, (float)b.Value.Z) - height((float)a.Value.X, (float)a.Value.Z);
                total += Math.Sqrt(x * x + y * y + z * z) * u;
            }
            return total;
        }
        static (double X, double Z)? Point(JToken point)
        {
            var pair = point as JArray;
            return pair != null && pair.Count == 2 ? ((double)pair[0], (double)pair[1]) : null;
        }
        static (double X, double Z)? Center(string index, IReadOnlyDictionary<string, SiteData.Cell> cells)
        {
            return index != null && cells.TryGetValue(index, out var cell) ? (cell.x, cell.z) : null;
        }
        // Turns from current toward target: at TurnRate until within a fixed threshold, then
        // settling exponentially over TurnSettleSeconds. Rejects non-finite input and negative seconds.
        public static double SmoothHeading(double current, double target, double seconds)
        {
            if (!double.IsFinite(current) || !double.IsFinite(target) || !double.IsFinite(seconds) || seconds < 0) throw new ArgumentException("Goat heading needs finite radians and nonnegative elapsed seconds.");
            // Atan2 of sin and cos wraps the difference into -π to π, so the goat always turns the
            // short way.
            double delta = Math.Atan2(Math.Sin(target - current), Math.Cos(target - current));
            double turned = Math.Abs(delta);
            double rate = TurnRate;
            double threshold = 0.460766922526503;
            // Time needed to turn at TurnRate until only the threshold angle is left; it is 0 when
            // the gap already fits within the threshold.
            double turning = Math.Max(0, (turned - threshold) / rate);
            double spent = rate * Math.Min(seconds, turning);
            double settle = turned - spent;
            // After the constant-rate phase, the rest decays exponentially. For example, for a 1.0
            // rad gap, turning takes about 0.257 s, so after 0.1 s the goat has turned 0.209 rad
            // and no decay has started.
            double remaining = settle * Math.Exp(-Math.Max(0, seconds - turning) / TurnSettleSeconds);
            return current + Math.Sign(delta) * (turned - remaining);
        }
        // Eases a dying goat's heading toward target as sitting rises from the value captured on
        // the first call up to 1; blend holds that captured sitting value and starting heading.
        public static double DeathHeading(ref (double From, double Target)? blend, double? heading, double target, double sitting)
        {
            // The first call fixes the starting sitting value and heading; a missing heading
            // starts at the target.
            var set = blend ?? ((double)sitting, heading ?? target);
            blend = set;
            // Maps sitting from its captured start up to 1 onto 0 to 1. For example, with a start
            // of 0.2 and sitting at 0.6, release is 0.5; a start already at 1 jumps straight to
            // the target.
            double from = set.From, release = from >= 1 ? 1 : Math.Max(0, Math.Min(1, (sitting - from) / (1 - from)));
            // Smoothstep easing, so the turn starts and ends gently; 0.5 maps to 0.5.
            double ease = release * release * (3 - 2 * release);
            double delta = Math.Atan2(Math.Sin(target - set.Target), Math.Cos(target - set.Target));
            return set.Target + delta * ease;
        }
        static double Clamp01(double value) => value < 0 ? 0 : value > 1 ? 1 : value;

        // ---- Sync correction -------------------------------------------------------
        // Smooths jumps in a goat's drawn position: a step faster than MaxSpeed is absorbed into
        // an offset that decays with TimeConstant; a step of SnapDistance or more clears the offset.
        public struct Correction
        {
            public const double MaxSpeed = 4, TimeConstant = 0.3, SnapDistance = 25;
            double offsetX, offsetZ, lastX, lastZ;
            bool started;
            // Horizontal distance between the raw and corrected positions.
            public double Offset => Math.Sqrt(offsetX * offsetX + offsetZ * offsetZ);
            public (double X, double Z) Apply(double x, double z, double seconds)
            {
                // A negative elapsed time is treated as zero, which means no decay and a threshold
                // of only .02.
                seconds = Math.Max(0, seconds);
                if (started)
                {
                    double step = x - lastX, stepZ = z - lastZ, taken = Math.Sqrt(step * step + stepZ * stepZ);
                    // A step of SnapDistance or more is accepted as it is. A smaller step beyond
                    // MaxSpeed * seconds + .02 is cancelled by the offset, so the drawn position
                    // stays put for this frame.
                    if (taken >= SnapDistance) { offsetX = offsetZ = 0; }
                    else if (taken > MaxSpeed * seconds + .02)
                    {
                        // A jump: absorb it into the offset.
                        offsetX -= step; offsetZ -= stepZ;
                    }
                }
                // The first call only records a position, so the goat is drawn where it is.
                started = true; lastX = x; lastZ = z;
                // For example, an offset of -3 after 0.1 s is multiplied by about 0.717, leaving
                // about -2.15.
                double decay = Math.Exp(-seconds / TimeConstant);
                offsetX *= decay; offsetZ *= decay;
                // An offset under about 1 mm is cleared so it does not linger.
                if (offsetX * offsetX + offsetZ * offsetZ < 1e-6) offsetX = offsetZ = 0;
                return (x + offsetX, z + offsetZ);
            }
        }
    }
}
