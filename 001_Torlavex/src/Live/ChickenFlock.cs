/*
 * Plans each chicken's day in ten-minute blocks, as a pure function of the site's seed, the chicken
 * and the block, so every client lays the same walks and a block can be laid on a worker ahead of
 * time. A block begins at the chicken's anchor for that block and ends at the next block's anchor;
 * in between it grazes, walks, sits, flutters up to a low rock or a wall and down again. Chickens
 * of a range keep to it; chickens that roam follow their cover band's tour of patches; chickens
 * that walk around plantings avoid the live obstacles too. Sample and Normal read the laid
 * segments; replans replace the segments of some chickens from a cut on, and the flock adopts the
 * worker's results only for the live world and cover they were laid with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    public sealed class ChickenFlock
    {
        public const double BlockSeconds = 600;
        public const float WalkSpeed = 0.55f, RunSpeed = 2.2f;
        /// <summary>How far a chicken keeps from what blocks it, and the highest perch she flies to.</summary>
        public const float Clearance = 0.12f, HighestPerch = 1.2f;
        /// <summary>The share of the flock that are young birds.</summary>
        public const float YoungShare = 0.2f;

        public enum Kind { Graze, Walk, Sit, Perch, Flutter }

        [Flags]
        public enum Marks { None = 0, Sit = 1, Wall = 2, Away = 4, Drowse = 8 }

        /// <summary>One stretch of a chicken's plan: from start to end she goes from `from` to `to`
        /// (the same point unless she walks or flutters), lift metres up at its end.</summary>
        public struct Segment
        {
            public Kind kind;
            public Marks marks;
            public Vector2 from, to;
            public double start, end;
            /// <summary>Height above the ground at the end (a perch or a wall top); a flutter rises
            /// from the height before it to this one.</summary>
            public float lift, liftFrom;
        }

        readonly AmbientAnimalsConfig config;
        readonly Func<Vector2, bool> blocked;
        readonly ChickenLook[] looks;
        readonly int[] bands;
        readonly Dictionary<(int, long), List<Segment>> laid;
        List<Vector3> perches = new List<Vector3>();

        /// <summary>The dog whose chases take chickens off their own schedule.</summary>
        public IDogChases Dog { get; set; }
        /// <summary>The cover the roaming chickens tour; null without cover rules.</summary>
        public ChickenCover Cover { get; private set; }
        /// <summary>The live world's obstacles the planting-walkers avoid.</summary>
        public LiveObstacles Live { get; private set; } = LiveObstacles.Empty;

        public ChickenFlock(AmbientAnimalsConfig config, Func<Vector2, bool> blocked)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.blocked = blocked ?? (_ => false);
            looks = new ChickenLook[Math.Max(0, config.chickenCount)];
            for (int i = 0; i < looks.Length; i++)
                looks[i] = ChickenLook.For(i, config.seed, config.roosterShare, YoungShare);
            bands = new int[looks.Length];
            for (int i = 0; i < bands.Length; i++) bands[i] = -1;
            laid = new Dictionary<(int, long), List<Segment>>();
        }

        ChickenFlock(ChickenFlock from, LiveObstacles live, ChickenCover cover)
        {
            config = from.config;
            blocked = from.blocked;
            looks = from.looks;
            perches = from.perches;
            Live = live ?? from.Live;
            Cover = cover ?? from.Cover;
            bands = cover != null && cover != from.Cover ? BandsFor(config, cover, from.looks.Length) : from.bands;
            laid = new Dictionary<(int, long), List<Segment>>();
        }

        public int Count => looks.Length;
        public ChickenLook Look(int i) => looks[i];
        /// <summary>Whether a chicken walks around the plantings and fences of the live world.</summary>
        public bool UsesLive(int i) => config.WalksAroundPlantings(i);
        public bool AnyLive => Enumerable.Range(0, Count).Any(UsesLive);
        /// <summary>Whether a chicken ranges out through the cover rather than keeping to her range.</summary>
        public bool Roams(int i) => Cover != null && i >= 0 && i < bands.Length && bands[i] >= 0;
        /// <summary>Whether a chicken makes wall visits.</summary>
        public bool Visits(int i) => config.wallSpots.Count > 0 && !Roams(i)
            && Unit(i, 0, 7101u) < config.wallVisitShare;
        /// <summary>How many chickens the dog may chase: those not kept in a fixed flock.</summary>
        public int ChaseCount => Enumerable.Range(0, Count).Count(i => !config.InFixedFlock(i));
        public int PerchCount => perches.Count;

        /// <summary>What blocks a chicken: the site and its rocks, and for a planting-walker the live world.</summary>
        public Func<Vector2, bool> BlockedFor(int i) => UsesLive(i) ? p => blocked(p) || Live.Blocked(p) : blocked;

        public void SetLive(LiveObstacles live)
        {
            Live = live ?? LiveObstacles.Empty;
            Forget(UsesLive);
        }

        /// <summary>Builds the cover from the crowns and assigns the roaming chickens to its bands.</summary>
        public void SetCover(IEnumerable<(Vector2 center, float radius)> crowns, Func<Vector2, bool> inSite, Func<Vector2, bool> blocked)
        {
            if (config.cover == null) return;
            SetCoverBeforeDay(new ChickenCover(config, crowns, inSite, blocked));
        }

        /// <summary>Takes a new cover before any day is laid on it.</summary>
        public void SetCoverBeforeDay(ChickenCover cover)
        {
            Cover = cover;
            var assigned = cover != null ? BandsFor(config, cover, Count) : Enumerable.Repeat(-1, Count).ToArray();
            Array.Copy(assigned, bands, bands.Length);
            laid.Clear();
        }

        static int[] BandsFor(AmbientAnimalsConfig config, ChickenCover cover, int count)
        {
            var result = new int[count];
            int roaming = 0;
            for (int i = 0; i < count; i++)
            {
                bool roams = cover.Bands > 0 && !config.InFixedFlock(i) && !config.WalksAroundPlantings(i)
                    && AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(config.seed, (uint)i, 7207u, 1u)) < (config.cover?.share ?? 0f);
                result[i] = roams ? roaming++ % cover.Bands : -1;
            }
            return result;
        }

        /// <summary>The low rock tops the chickens may fly up to.</summary>
        public void SetPerches(IEnumerable<Vector3> tops)
        {
            perches = tops.Where(p => p.y > 0.15f && p.y <= HighestPerch).ToList();
            laid.Clear();
        }

        /// <summary>Throws when a range the chickens use has no open ground at its centre.</summary>
        public void CheckRanges()
        {
            if (Count > 0 && config.chickenRanges.Count == 0 && config.flockRadius <= 0f)
                throw new InvalidOperationException("the site has chickens but no range for them.");
            for (int r = 0; r < config.chickenRanges.Count; r++)
            {
                var (center, radius) = config.chickenRanges[r];
                if (!(radius > 0f))
                    throw new InvalidOperationException($"chicken range {r} has no radius.");
                if (OpenPoint(center, radius, blocked, 1u, (uint)r) == null)
                    throw new InvalidOperationException($"chicken range {r} at ({center.x:0.0}, {center.y:0.0}) has no open ground.");
            }
        }

        /// <summary>A copy for a worker: the same chickens and rules, its own laid blocks, the given
        /// live world and cover (the flock's own when null).</summary>
        public ChickenFlock CopyForWorker(LiveObstacles live, ChickenCover cover) => new ChickenFlock(this, live, cover);

        // --- Sampling ------------------------------------------------------------------------------

        /// <summary>A chicken's segments for a block, laid on first use.</summary>
        public List<Segment> Segments(int i, long block)
        {
            lock (laid)
            {
                if (!laid.TryGetValue((i, block), out var list))
                    laid[(i, block)] = list = Lay(i, block, 0u);
                return list;
            }
        }

        public Segment SegmentAt(int i, double t)
        {
            var list = Segments(i, (long)Math.Floor(t / BlockSeconds));
            foreach (var s in list)
                if (t < s.end) return s;
            return list[list.Count - 1];
        }

        /// <summary>Where a chicken is at a time on her own plan.</summary>
        public ChickenState Normal(int i, double t)
        {
            var s = SegmentAt(i, t);
            float u = s.end > s.start ? (float)((t - s.start) / (s.end - s.start)) : 1f;
            u = Mathf.Clamp01(u);
            var along = s.to - s.from;
            var state = new ChickenState
            {
                position = Vector2.Lerp(s.from, s.to, u),
                forward = along.sqrMagnitude > 1e-6f ? along.normalized : Forward(i, s.start),
            };
            switch (s.kind)
            {
                case Kind.Walk:
                    state.velocity = along / (float)Math.Max(1e-3, s.end - s.start);
                    state.running = state.velocity.magnitude > 1.2f;
                    break;
                case Kind.Flutter:
                    state.flapping = true;
                    state.height = Mathf.Lerp(s.liftFrom, s.lift, u) + 0.35f * Mathf.Sin(u * Mathf.PI);
                    state.velocity = along / (float)Math.Max(1e-3, s.end - s.start);
                    break;
                case Kind.Perch:
                    state.perched = true;
                    state.height = s.lift;
                    break;
                case Kind.Sit:
                    state.sit = 1f;
                    break;
                case Kind.Graze:
                    // Pecks and scratches come in bouts, each a second or two, from the segment's draws.
                    double into = t - s.start;
                    uint bout = (uint)(into / 1.7);
                    float draw = Unit(i, (long)(s.start * 10) + bout, 7301u);
                    float phase = (float)(into % 1.7);
                    if (draw < 0.45f) state.peck = phase;
                    else if (draw < 0.7f) state.scratch = phase;
                    break;
            }
            state.wall = (s.marks & Marks.Wall) != 0;
            state.away = (s.marks & Marks.Away) != 0;
            if ((s.marks & Marks.Sit) != 0) state.sit = 1f;
            if ((s.marks & Marks.Drowse) != 0) state.drowse = 1f;
            return state;
        }

        /// <summary>A chicken at a time, as the scene starts from before it adds the dog and the others.</summary>
        public ChickenState Sample(int i, double t) => Normal(i, t);

        Vector2 Forward(int i, double t)
        {
            float angle = Unit(i, (long)Math.Floor(t), 7401u) * Mathf.PI * 2f;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>Whether no chase of the dog's takes the chicken between the two times.</summary>
        public bool OnOwnSchedule(int i, double from, double to)
        {
            if (Dog == null) return true;
            foreach (var chase in Dog.Chases(from, to))
                if (chase.sim.Target == i) return false;
            return true;
        }

        /// <summary>A chicken for the dog to chase: one of those in the field at the time, on their
        /// own feet (not perched, away or on a wall), picked by the draw; -1 when there is none.</summary>
        public int ChaseTarget(double draw, double t, Vector2 center, float radius)
        {
            var candidates = new List<int>();
            for (int i = 0; i < Count; i++)
            {
                if (config.InFixedFlock(i)) continue;
                var s = SegmentAt(i, t);
                if (s.kind == Kind.Perch || s.kind == Kind.Flutter || s.marks != Marks.None) continue;
                if ((Normal(i, t).position - center).sqrMagnitude <= radius * radius) candidates.Add(i);
            }
            if (candidates.Count == 0) return -1;
            return candidates[Math.Min(candidates.Count - 1, (int)(draw * candidates.Count))];
        }

        // --- Laying and adopting -------------------------------------------------------------------

        /// <summary>Every chicken's segments for a block (on a worker's copy).</summary>
        public List<Segment>[] LayAll(long block)
        {
            var result = new List<Segment>[Count];
            for (int i = 0; i < Count; i++) result[i] = Segments(i, block);
            return result;
        }

        /// <summary>Takes a worker's block, unless the live world or the cover changed since it was laid.</summary>
        public void Adopt(long block, List<Segment>[] lay, LiveObstacles live, ChickenCover cover)
        {
            if (lay == null || lay.Length != Count) return;
            lock (laid)
                for (int i = 0; i < lay.Length; i++)
                {
                    if (UsesLive(i) && live != Live) continue;
                    if (Roams(i) && cover != Cover) continue;
                    if (lay[i] != null && !laid.ContainsKey((i, block))) laid[(i, block)] = lay[i];
                }
        }

        /// <summary>A chicken's block laid again from the cut on, around the copy's live world: what
        /// she does before the cut stays, and from there she walks to the next anchor. Null when no
        /// open way is found.</summary>
        public List<Segment> Replan(int body, IReadOnlyList<Segment> old, long block, double cut, uint salt)
        {
            var kept = KeepBefore(old, cut, out var at);
            if (kept == null) return null;
            var fresh = Lay(body, block, salt, cut, at);
            if (fresh == null) return null;
            kept.AddRange(fresh);
            return kept;
        }

        /// <summary>The cover replan of a roaming chicken: the cut's block laid again on the copy's
        /// cover from the cut on, and the next block laid afresh.</summary>
        public List<Segment>[] ReplanCover(int body, IReadOnlyList<Segment> old, long block, double cut, uint salt)
        {
            var first = Replan(body, old, block, cut, salt);
            if (first == null) return null;
            return new[] { first, Lay(body, block + 1, 0u) };
        }

        public void AdoptReplan(long block, int[] bodies, List<Segment>[] results, LiveObstacles live)
        {
            lock (laid)
            {
                Live = live ?? Live;
                for (int k = 0; k < bodies.Length; k++)
                {
                    ForgetFrom(bodies[k], block);
                    laid[(bodies[k], block)] = results[k];
                }
            }
        }

        public void AdoptCoverReplan(long block, int[] roamers, List<Segment>[][] results, ChickenCover growth)
        {
            lock (laid)
            {
                Cover = growth;
                for (int k = 0; k < roamers.Length; k++)
                {
                    ForgetFrom(roamers[k], block);
                    for (int b = 0; b < results[k].Length; b++) laid[(roamers[k], block + b)] = results[k][b];
                }
            }
        }

        void Forget(Func<int, bool> which)
        {
            lock (laid)
                foreach (var key in laid.Keys.Where(k => which(k.Item1)).ToList()) laid.Remove(key);
        }

        void ForgetFrom(int body, long block)
        {
            foreach (var key in laid.Keys.Where(k => k.Item1 == body && k.Item2 >= block).ToList()) laid.Remove(key);
        }

        static List<Segment> KeepBefore(IReadOnlyList<Segment> old, double cut, out Vector2 at)
        {
            at = default;
            if (old == null || old.Count == 0) return null;
            var kept = new List<Segment>();
            foreach (var s in old)
            {
                if (s.end <= cut) { kept.Add(s); at = s.to; continue; }
                // The segment running at the cut ends there, where she is then; a flutter or a perch
                // cannot be cut, so it is kept whole.
                if (s.kind == Kind.Flutter || s.kind == Kind.Perch || s.lift > 0f) return null;
                var part = s;
                float u = s.end > s.start ? (float)((cut - s.start) / (s.end - s.start)) : 1f;
                part.to = Vector2.Lerp(s.from, s.to, u);
                part.end = cut;
                if (part.end > part.start) kept.Add(part);
                at = part.to;
                break;
            }
            return kept;
        }

        // --- The plan --------------------------------------------------------------------------------

        float Unit(int i, long k, uint salt) => (float)AmbientAnimalsConfig.Unit(
            AmbientAnimalsConfig.Hash(config.seed, (uint)i, (uint)k ^ (uint)(k >> 32) * 40503u, salt));

        /// <summary>Where a chicken is at the start of a block: an open point of her range, or of her
        /// band's patch for the block when she roams.</summary>
        Vector2 Anchor(int i, long block)
        {
            var (center, radius) = Area(i, block);
            return OpenPoint(center, radius, BlockedFor(i), (uint)i, (uint)block ^ 0x5EEDu) ?? center;
        }

        (Vector2 center, float radius) Area(int i, long block)
        {
            if (Roams(i))
            {
                int patch = Cover.PatchAt(bands[i], block);
                return Cover.Patches[patch];
            }
            var ranges = config.RangesOf(i);
            if (ranges.Length == 0) return (config.flockCenter, Mathf.Max(1f, config.flockRadius));
            int r = ranges[(int)(Unit(i, block, 7501u) * ranges.Length) % ranges.Length];
            return config.chickenRanges[r];
        }

        Vector2? OpenPoint(Vector2 center, float radius, Func<Vector2, bool> isBlocked, uint a, uint b)
        {
            for (int k = 0; k < 24; k++)
            {
                double u = AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(config.seed, a, b, 7601u + (uint)k));
                double v = AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(config.seed, a, b, 7701u + (uint)k));
                float r = radius * Mathf.Sqrt((float)u) * (k < 12 ? 1f : 0.5f);
                float angle = (float)v * Mathf.PI * 2f;
                var p = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
                if (!isBlocked(p)) return p;
            }
            return isBlocked(center) ? (Vector2?)null : center;
        }

        /// <summary>A way from a to b that keeps clear of what blocks the chicken: straight, else
        /// through a point beside the middle; null when neither is open.</summary>
        List<Vector2> Way(int i, Vector2 a, Vector2 b)
        {
            var isBlocked = BlockedFor(i);
            if (Open(i, a, b, isBlocked)) return new List<Vector2> { a, b };
            var middle = (a + b) * 0.5f;
            var side = b - a;
            side = side.sqrMagnitude > 1e-8f ? new Vector2(-side.y, side.x).normalized : Vector2.right;
            foreach (float off in new[] { 1.5f, -1.5f, 3f, -3f, 6f, -6f })
            {
                var via = middle + side * off;
                if (!isBlocked(via) && Open(i, a, via, isBlocked) && Open(i, via, b, isBlocked))
                    return new List<Vector2> { a, via, b };
            }
            return null;
        }

        bool Open(int i, Vector2 a, Vector2 b, Func<Vector2, bool> isBlocked)
        {
            if (UsesLive(i) && Live.Along(a, b, Clearance) != 0) return false;
            int steps = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / 0.5f));
            for (int s = 1; s < steps; s++)
                if (isBlocked(Vector2.Lerp(a, b, (float)s / steps))) return false;
            return true;
        }

        /// <summary>Adds the walk along a way, at the pace; returns the time she arrives.</summary>
        static double AddWalk(List<Segment> into, List<Vector2> way, double t, float speed, Marks marks = Marks.None)
        {
            for (int k = 0; k + 1 < way.Count; k++)
            {
                double length = Math.Max(0.2, (way[k + 1] - way[k]).magnitude / speed);
                into.Add(new Segment { kind = Kind.Walk, marks = marks, from = way[k], to = way[k + 1], start = t, end = t + length });
                t += length;
            }
            return t;
        }

        static double AddStay(List<Segment> into, Kind kind, Vector2 at, double t, double length, Marks marks = Marks.None, float lift = 0f)
        {
            into.Add(new Segment { kind = kind, marks = marks, from = at, to = at, start = t, end = t + length, lift = lift, liftFrom = lift });
            return t + length;
        }

        static double AddFlutter(List<Segment> into, Vector2 from, Vector2 to, double t, float liftFrom, float lift, Marks marks = Marks.None)
        {
            double length = 0.8 + 0.25 * (to - from).magnitude;
            into.Add(new Segment { kind = Kind.Flutter, marks = marks, from = from, to = to, start = t, end = t + length, lift = lift, liftFrom = liftFrom });
            return t + length;
        }

        /// <summary>Lays a chicken's block, or its part from `from` (where she is then, at `at`).</summary>
        List<Segment> Lay(int i, long block, uint salt, double? from = null, Vector2? at = null)
        {
            double start = block * BlockSeconds, end = start + BlockSeconds;
            double t = from ?? start;
            var here = at ?? Anchor(i, block);
            var next = Anchor(i, block + 1);
            var (center, radius) = Area(i, block);
            var isBlocked = BlockedFor(i);
            var list = new List<Segment>();
            // The last stretch is kept for the walk to the next anchor.
            double home = end - Math.Min(120, 10 + (next - here).magnitude / WalkSpeed);
            for (int episode = 0; t < home && episode < 200; episode++)
            {
                uint key = salt + (uint)episode;
                float pick = Unit(i, block * 1000 + key, 7801u);
                float length = Unit(i, block * 1000 + key, 7802u);
                if (pick < 0.45f)
                {
                    t = AddStay(list, Kind.Graze, here, t, Math.Min(home - t, 8 + 40 * length));
                }
                else if (pick < 0.75f)
                {
                    var to = OpenPoint(center, radius, isBlocked, (uint)i, (uint)(block * 1000 + key));
                    var way = to is { } point ? Way(i, here, point) : null;
                    if (way == null) { t = AddStay(list, Kind.Graze, here, t, Math.Min(home - t, 10)); continue; }
                    t = AddWalk(list, way, t, WalkSpeed);
                    here = way[way.Count - 1];
                }
                else if (pick < 0.88f)
                {
                    // A rest: a long one is a doze.
                    double rest = Math.Min(home - t, 20 + 150 * length);
                    t = AddStay(list, Kind.Sit, here, t, rest, rest > 90 ? Marks.Sit | Marks.Drowse : Marks.Sit);
                }
                else
                {
                    // Up onto a rock, or now and then a wall visit; failing both, more grazing.
                    bool went = pick < 0.95f
                        ? Perch(i, ref here, ref t, home, center, radius, list, length)
                        : Visits(i) && Unit(i, block, 7901u) < config.wallVisitPerBlock && WallVisit(i, ref here, ref t, home, list, key);
                    if (!went) t = AddStay(list, Kind.Graze, here, t, Math.Min(home - t, 15));
                }
            }
            var last = Way(i, here, next) ?? new List<Vector2> { here, next };
            // The walk home is paced to end with the block, hurried when short of time.
            double walk = 0;
            for (int k = 0; k + 1 < last.Count; k++) walk += (last[k + 1] - last[k]).magnitude;
            double left = Math.Max(1, end - t);
            float speed = Mathf.Max(WalkSpeed * 0.5f, (float)(walk / left));
            if (walk / speed < left) t = AddStay(list, Kind.Graze, here, t, left - walk / speed);
            AddWalk(list, last, t, Mathf.Min(speed, RunSpeed));
            var tail = list[list.Count - 1];
            tail.end = end;
            list[list.Count - 1] = tail;
            return list;
        }

        /// <summary>Up onto a low rock near her, a while there, and down again.</summary>
        bool Perch(int i, ref Vector2 here, ref double t, double home, Vector2 center, float radius, List<Segment> list, float length)
        {
            Vector3? best = null;
            var near = here;
            foreach (var p in perches)
            {
                var top = new Vector2(p.x, p.z);
                if ((top - center).sqrMagnitude > radius * radius || (top - near).sqrMagnitude > 15f * 15f) continue;
                if (best == null || (top - near).sqrMagnitude < (new Vector2(best.Value.x, best.Value.z) - near).sqrMagnitude) best = p;
            }
            if (best is not { } rock) return false;
            var rockTop = new Vector2(rock.x, rock.z);
            var foot = rockTop + (here - rockTop).normalized * 0.5f;
            var way = Way(i, here, foot);
            if (way == null) return false;
            double stay = 30 + 60 * length;
            if (t + stay + 20 > home) return false;
            t = AddWalk(list, way, t, WalkSpeed);
            t = AddFlutter(list, foot, rockTop, t, 0f, rock.y);
            t = AddStay(list, Kind.Perch, rockTop, t, stay, Marks.None, rock.y);
            t = AddFlutter(list, rockTop, foot, t, rock.y, 0f);
            here = foot;
            return true;
        }

        /// <summary>Up onto a wall from outside, along its top a while, and down: back outside, or
        /// inside, out of the scene, along the wall's inside walk and back.</summary>
        bool WallVisit(int i, ref Vector2 here, ref double t, double home, List<Segment> list, uint key)
        {
            var spots = config.wallSpots;
            var spot = spots[(int)(Unit(i, key, 8001u) * spots.Count) % spots.Count];
            var way = Way(i, here, spot.outside);
            if (way == null || t + 200 > home) return false;
            t = AddWalk(list, way, t, WalkSpeed);
            t = AddFlutter(list, spot.outside, spot.wall, t, 0f, spot.top, Marks.Wall);
            t = AddStay(list, Kind.Perch, spot.wall, t, 20 + 60 * Unit(i, key, 8002u), Marks.Wall, spot.top);
            if (Unit(i, key, 8003u) < config.wallVisitInside && spot.insideWalk != null && spot.insideWalk.Length > 0)
            {
                t = AddFlutter(list, spot.wall, spot.inside, t, spot.top, 0f, Marks.Away);
                var inside = new List<Vector2> { spot.inside };
                inside.AddRange(spot.insideWalk);
                t = AddWalk(list, inside, t, WalkSpeed, Marks.Away);
                inside.Reverse();
                t = AddWalk(list, inside, t, WalkSpeed, Marks.Away);
                t = AddFlutter(list, spot.inside, spot.wall, t, 0f, spot.top, Marks.Wall);
            }
            t = AddFlutter(list, spot.wall, spot.outside, t, spot.top, 0f, Marks.Wall);
            here = spot.outside;
            return true;
        }
    }
}
