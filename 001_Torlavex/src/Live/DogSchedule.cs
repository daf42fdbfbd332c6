/*
 * Lays out and plays back a dog's day as fixed two-hour blocks, each rebuilt the same way from
 * hashed draws. MoveAt finds a time's block and lays it on first use through Lay. Lay picks
 * episodes from a per-block hash and turns each into Walk, Stay, Rest or Chase moves, using
 * WalkTo, AddWalk, RestAt, StayAt and AddChase, with obstacle detours and route entry points.
 * Sample and the chase queries read those moves and add panting after recent chases. Blocks, route
 * lengths and detours are cached in dictionaries that reads can fill or evict, so even sampling
 * changes the instance's state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// The dog's day as 2-hour blocks drawn from a counter-based hash: <c>MoveAt(t)</c> only
    /// lays the block it needs, and warping a week ahead regenerates the same week.
    /// <para>A block is a sequence of episodes - rest, watch, sniff, patrol or a chase of a
    /// chicken - and ends with the dog walking home to rest out the block.</para>
    /// <para>Inside a rest the posture is drawn from a next-pose table and each bout's
    /// length from a lognormal, with occasional get-up, scratch and yawn actions.</para>
    /// </summary>
    public sealed class DogSchedule : IDogChases
    {
        /// <summary>
        /// Block index is floor(t / 7200); for example t = 16000 lies in block 2, which runs from
        /// 14400 to 21600.
        /// </summary>
        public const double BlockSeconds = 7200;

        /// <summary>Metres per second.</summary>
        public const float WalkSpeed = 1.05f, TrotSpeed = 2.4f, ReturnTrotSpeed = 2.1f;
        /// <summary>
        /// Time constant of the pant fade: pant = exp(-(seconds since the chase ended) / 90), so
        /// about 0.37 after 90 s.
        /// </summary>
        public const double PantDecay = 90;
        /// <summary>
        /// Chases that ended more than this long ago are not looked at for panting, where the fade
        /// is down to about 0.07. Lay also uses it as the shortest drawn rest.
        /// </summary>
        public const double PantSeconds = 240;
        private readonly AmbientAnimalsConfig config;
        public AmbientAnimalsConfig Config { get { return config; } }
        /// <summary>
        /// May be null; then no chase episode is chosen, and AddChase throws if called.
        /// </summary>
        private readonly ChickenFlock flock;
        /// <summary>
        /// Metres added to the configured field radius when asking the flock for a chase target.
        /// </summary>
        public const float ChaseFieldMargin = 8;
        /// <summary>
        /// Point obstacle test used by every clearance check; the constructor puts a never-blocked
        /// test in place of null.
        /// </summary>
        private readonly Func<Vector2, bool> blocked;

        /// <summary>How long the dog stares before it runs.</summary>
        public const double StareSeconds = 2.2;
        /// <summary>
        /// Total seconds spent lying down after which standing up may come with a get-up action.
        /// </summary>
        public const double LongLieSeconds = 60;
        /// <summary>
        /// Chance of a scratch in a long enough sit bout, and of a yawn in a long enough bout that
        /// is not standing.
        /// </summary>
        public const double ScratchChance = 0.18, YawnChance = 0.12;
        /// <summary>The dog's room: the gap its shoulders need to get through.</summary>
        private const float DetourRoom = 0.2f;

        /// <summary>Smoothstep on [0, 1].</summary>
        private static float Smooth(float t)
        {
            // Clamping first means arguments outside the range act like 0 or 1, which the sampling
            // code relies on before and after each ease.
            t = Mathf.Clamp01(t);
            // For example t = 0.25 gives 0.15625 and t = 0.5 gives 0.5.
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Positive degrees turn counter-clockwise: (1, 0) rotated by 90 gives (0, 1).
        /// </summary>
        public static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        public DogSchedule(AmbientAnimalsConfig config, ChickenFlock flock, Func<Vector2, bool> blocked)
        {
            // Nothing works without a config, so a null one fails here.
            this.config = config ?? throw new ArgumentNullException("config");
            this.flock = flock;
            // A null obstacle test means nothing is ever blocked, so detours and clearance checks
            // always pass.
            this.blocked = blocked ?? new Func<Vector2, bool>(_ => false);
        }

        /// <summary>
        /// Laid blocks by index; MoveAt, the chase queries and NextChase all go through this cache.
        /// </summary>
        private readonly Dictionary<long, List<Move>> blocks = new Dictionary<long, List<Move>>();
        /// <summary>
        /// For each goal spot id, the route length from every spot to that goal, filled the first
        /// time EntrySpot meets the goal.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, float>> routeLengths =
            new Dictionary<string, Dictionary<string, float>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed on the exact pair of leg ends, so the same corner list always gets the same detour
        /// without running the grid search again.
        /// </summary>
        private readonly Dictionary<(Vector2, Vector2), List<Vector2>> detours =
            new Dictionary<(Vector2, Vector2), List<Vector2>>();

        /// <summary>The moves of one block, laid on first use and cached.</summary>
        public List<Move> Block(long index)
        {
            // A hit returns the cached list itself, so callers share it and must not change it.
            if (blocks.TryGetValue(index, out List<Move> moves)) return moves;
            // Evict runs before the insert, so right after a new block is added the cache can hold
            // seven.
            Evict();
            // Lay is deterministic per index, so a block that was evicted and laid again comes out
            // with the same moves.
            return blocks[index] = Lay(index);
        }

        /// <summary>Adopts a block laid elsewhere, unless the block is already there.</summary>
        public void Adopt(long index, List<Move> moves)
        {
            // The first list stored for an index wins; a later adopted list is ignored.
            if (blocks.ContainsKey(index)) return;
            Evict();
            blocks[index] = moves;
        }

        /// <summary>Bounds the cache: once it grows past six blocks, drops those more than two
        /// behind the newest, and everything if that is not enough.</summary>
        private void Evict()
        {
            // For example, holding blocks 0 to 6 (seven) with newest 6 drops 0 to 3 and keeps 4, 5
            // and 6.
            if (blocks.Count <= 6) return;
            // "Newest" is the highest index, not the one used last, so after a jump back in time
            // the earlier block is the first to go at the next eviction and is laid again when
            // needed.
            long current = long.MinValue;
            foreach (long key in blocks.Keys) current = Math.Max(current, key);
            var stale = new List<long>();
            foreach (long key in blocks.Keys)
                if (key < current - 2) stale.Add(key);
            foreach (long key in stale) blocks.Remove(key);
            if (blocks.Count > 6) blocks.Clear();
        }

        /// <summary>
        /// Blocks start at multiples of 7200 and Lay starts the first move at the block start, so
        /// the search below always finds a move that has started.
        /// </summary>
        public Move MoveAt(double t)
        {
            var moves = Block((long)Math.Floor(t / BlockSeconds));
            // Binary search for the last move whose start is at or before t; moves are appended in
            // time order, so starts never decrease.
            int lo = 0, hi = moves.Count - 1;
            while (lo < hi)
            {
                // Rounding mid up keeps the loop moving when lo = mid. For starts 0, 30, 95 and t
                // = 50 it ends at lo = 1.
                int mid = (lo + hi + 1) / 2;
                if (moves[mid].start <= t) lo = mid; else hi = mid - 1;
            }
            return moves[lo];
        }

        public DogState Sample(double t)
        {
            // The default heading (0, -1) is there for any move sample that leaves forward unset.
            var state = new DogState { forward = new Vector2(0, -1) };
            MoveAt(t).Sample(t, ref state);
            // Only chases that overlap the last 240 s count; one still running is skipped, and the
            // strongest fade among those that have ended wins.
            foreach (Chase chase in Chases(t - PantSeconds, t))
            {
                if (t <= chase.end) continue;
                state.pant = Mathf.Max(state.pant,
                    (float)Math.Exp(-(t - chase.end) / PantDecay));
            }
            return state;
        }

        /// <summary>The chase the moment lies inside, or none.</summary>
        public Chase ChaseAt(double t)
        {
            // Null when the move at t is a walk, stay or rest.
            return MoveAt(t) as Chase;
        }

        /// <summary>When the dog next starts a chase at or after t - at most four blocks ahead.</summary>
        public double? NextChase(double t)
        {
            // Looks at this block and the next three, laying them if needed; a chase further off
            // gives null. Moves are in time order, so the first match is the earliest.
            long b0 = (long)Math.Floor(t / BlockSeconds);
            for (long b = b0; b < b0 + 4; b++)
                foreach (Move move in Block(b))
                    if (move is Chase && move.start >= t) return move.start;
            return null;
        }

        /// <summary>
        /// A struct range with a struct enumerator lets the foreach in Sample run without
        /// allocating an iterator.
        /// </summary>
        public ChaseRange Chases(double from, double to)
        {
            return new ChaseRange(this, from, to);
        }

        /// <summary>The chases overlapping from to to, in start order.</summary>
        public readonly struct ChaseRange : IEnumerable<Chase>
        {
            /// <summary>
            /// Exactly one source is set: a schedule to lay blocks from, or a fixed list.
            /// </summary>
            private readonly DogSchedule schedule;
            private readonly IReadOnlyList<Chase> list;
            private readonly double from, to;
            public ChaseRange(DogSchedule schedule, double from, double to)
            {
                this.schedule = schedule; list = null; this.from = from; this.to = to;
            }
            /// <summary>
            /// Over a given list, chases come back in list order, filtered only by overlap with
            /// from to to.
            /// </summary>
            public ChaseRange(IReadOnlyList<Chase> list, double from, double to)
            {
                schedule = null; this.list = list; this.from = from; this.to = to;
            }
            public Enumerator GetEnumerator()
            {
                // The pattern-based GetEnumerator returns the struct itself; the interface
                // versions below box it.
                return list == null ? new Enumerator(schedule, from, to) : new Enumerator(list, from, to);
            }

            IEnumerator<Chase> IEnumerable<Chase>.GetEnumerator()
            {
                return GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
            public struct Enumerator : IEnumerator<Chase>
            {
                private readonly DogSchedule schedule;
                private readonly double from, to;
                /// <summary>
                /// Last block index to scan, floor(to / 7200); the first is held in block and moves
                /// up as each block is used up.
                /// </summary>
                private readonly long last;
                private long block;
                /// <summary>
                /// The list of the block being scanned, null between blocks; index is the position
                /// in it.
                /// </summary>
                private List<Move> moves;
                private int index;
                public Chase Current { get; private set; }
                object System.Collections.IEnumerator.Current { get { return Current; } }
                public Enumerator(DogSchedule schedule, double from, double to)
                {
                    this.schedule = schedule; this.from = from; this.to = to;
                    block = (long)Math.Floor(from / BlockSeconds);
                    last = (long)Math.Floor(to / BlockSeconds);
                    // Every field, list included, must be set before a struct constructor returns,
                    // hence list = null here.
                    moves = null; index = -1; Current = null; list = null;
                }
                private readonly IReadOnlyList<Chase> list;
                public Enumerator(IReadOnlyList<Chase> list, double from, double to)
                {
                    schedule = null; this.from = from; this.to = to;
                    // Block and last are unused on the list path and just zeroed.
                    block = 0; last = 0; moves = null; index = -1; Current = null; this.list = list;
                }
                public bool MoveNext()
                {
                    if (list != null)
                    {
                        while (++index < list.Count)
                            if (list[index].end >= from && list[index].start <= to)
                            {
                                Current = list[index];
                                return true;
                            }
                        return false;
                    }
                    for (;;)
                    {
                        if (moves != null)
                        {
                            // Moves are scanned one by one, and only chases overlapping the range
                            // are returned; a chase crossing a block edge is found in the block
                            // where it was laid.
                            while (++index < moves.Count)
                                if (moves[index] is Chase chase && chase.end >= from
                                    && chase.start <= to)
                                {
                                    Current = chase; return true;
                                }
                            // When the block is used up, step to the next one and fetch its list
                            // below.
                            moves = null; block++;
                        }
                        if (block > last) return false;
                        // This may lay the block and evict others; the enumerator keeps its own
                        // reference to the list, so an eviction does not change what it is
                        // scanning.
                        moves = schedule.Block(block); index = -1;
                    }
                }
                /// <summary>
                /// Resetting is not supported; a new range gives a fresh enumeration.
                /// </summary>
                public void Reset() { throw new NotSupportedException(); }
                public void Dispose() { }
            }
        }

        /// <summary>A uniform draw keyed on the block, the episode and a salt.</summary>
        private double Draw(long block, int episode, uint salt)
        {
            // The block's low and high 32 bits go into the hash, with the episode times 40503
            // mixed into the high word. The salt picks a separate draw within one episode, so
            // changing one decision never shifts another. Nothing is advanced between calls, so
            // the draws don't depend on call order.
            return AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(config.seed, (uint)block,
                (uint)(block >> 32) ^ (uint)(episode * 40503), salt));
        }

        // -- Laying out a block ----------------------------------------------------

        /// <summary>The spots of a group of the given kind; with no kind, every spot but
        /// path spots.</summary>
        private List<AmbientAnimalsConfig.Spot> SpotsOf(string group, string kind)
        {
            // Callers fall back to the kind-less list when a group has no spot of the asked kind;
            // the list can come back empty.
            var list = new List<AmbientAnimalsConfig.Spot>();
            foreach (var spot in config.spots)
                if (spot.group == group && (kind == null ? spot.kind != "path" : spot.kind == kind))
                    list.Add(spot);
            return list;
        }

        /// <summary>Lays out one block: episodes until eight minutes are left, then the walk
        /// home and a rest to the end of the block.</summary>
        private List<Move> Lay(long block)
        {
            // The block always starts at the home spot with the home look heading, so no block
            // depends on how the previous one ended.
            var moves = new List<Move>();
            double blockStart = block * BlockSeconds, blockEnd = blockStart + BlockSeconds;
            double now = blockStart;
            var at = config.byId[config.home];
            // Headings within 0.1 m of the spot (squared 0.01) count as unset and fall back to (0,
            // -1).
            var forward = (at.look - at.point).sqrMagnitude > 0.01f ? (at.look - at.point).normalized : new Vector2(0, -1);
            // The last episode type that actually added moves; a chase here blocks another chase,
            // and a patrol blocks another patrol.
            string previous = "";
            int episode = 0;
            // New episodes start only while more than eight minutes remain; together with Fit's
            // seven-minute reserve, this leaves time for the walk home.
            while (now < blockEnd - 480)
            {
                // Near the chickens, one episode in five is a chase - never two in a row.
                double pick = Draw(block, episode, 1);
                string group0 = at.group;
                // A chase is only possible when there is a flock with chickens to chase, the dog
                // is in the same group as the chase start spot, and the last episode was not a
                // chase.
                bool tempting = flock != null && flock.ChaseCount > 0
                    && group0 == config.byId[config.chaseFrom].group && previous != "chase";
                // The flock is only asked for a target when a chase has been drawn; a negative
                // answer means no chicken can be chased.
                int target = tempting && pick < 0.2 ? flock.ChaseTarget(Draw(block, episode, 4), now,
                    config.fieldCenter, config.fieldRadius + ChaseFieldMargin) : -1;
                // With no target, a draw under 0.2 falls through the table below and becomes a
                // rest.
                if (target < 0) tempting = false;
                string type = tempting && pick < 0.2 ? "chase"
                    : pick < 0.52 ? "rest"
                    : pick < 0.74 ? "watch"
                    : pick < 0.88 ? "sniff"
                    : "patrol";
                if (type == "patrol" && previous == "patrol") type = "rest";
                int epoch = moves.Count;
                switch (type)
                {
                    case "rest":
                    {
                        var spots = SpotsOf(group0, "rest");
                        if (spots.Count == 0) spots = SpotsOf(group0, null);
                        // Draw times count, floored, gives an index into the spots.
                        var goal = spots[(int)(Draw(block, episode, 2) * spots.Count)];
                        now = WalkTo(moves, now, ref at, ref forward, goal, WalkSpeed, type);
                        // Rests are drawn between 240 and 840 s before Fit shortens them; for
                        // example, at 900 s before the block end a 700 s draw becomes min(700, 900
                        // - 420) = 480.
                        var length = PantSeconds + Draw(block, episode, 3) * 600;
                        now = RestAt(moves, now, at, ref forward, Fit(length, now, blockEnd), type, false, block, episode);
                        break;
                    }
                    case "watch":
                    {
                        var spots = SpotsOf(group0, "watch");
                        if (spots.Count == 0) spots = SpotsOf(group0, null);
                        var goal = spots[(int)(Draw(block, episode, 2) * spots.Count)];
                        now = WalkTo(moves, now, ref at, ref forward, goal, WalkSpeed, type);
                        // Watches run 45 to 165 s, and RestAt is told to weight sitting up.
                        var length = 45 + Draw(block, episode, 3) * 120;
                        now = RestAt(moves, now, at, ref forward, Fit(length, now, blockEnd), type, true, block, episode);
                        break;
                    }
                    case "sniff":
                    {
                        var points = SpotsOf(group0, null);
                        // Two or three stops, each walked at 0.84 m/s and held standing for 2.5 to
                        // 6.5 s with the nose down.
                        int count = 2 + (int)(Draw(block, episode, 2) * 2);
                        for (int i = 0; i < count; i++)
                        {
                            var sniffAt = points[(int)(Draw(block, episode, (uint)(10 + i)) * points.Count)];
                            // A stop at the spot the dog already stands on is skipped, so a sniff
                            // can add fewer stops or none.
                            if (sniffAt == at) continue;
                            now = WalkTo(moves, now, ref at, ref forward, sniffAt, 0.84f, type);
                            now = StayAt(moves, now, at, ref forward, DogPose.Stand,
                                2.5 + Draw(block, episode, (uint)(20 + i)) * 4, type, false, 1, block, episode);
                        }
                        break;
                    }
                    case "patrol":
                    {
                        // A dog in any group but house patrols to house.
                        var other = group0 == "house" ? "barn" : "house";
                        var spots = SpotsOf(other, null);
                        // With no spots in the other group the episode adds nothing, and previous
                        // keeps its value.
                        if (spots.Count == 0) break;
                        var goal = spots[(int)(Draw(block, episode, 2) * spots.Count)];
                        now = WalkTo(moves, now, ref at, ref forward, goal, 1.176f, type);
                        now = StayAt(moves, now, at, ref forward, DogPose.Stand,
                            3 + Draw(block, episode, 3) * 3, type, false, 1, block, episode);
                        break;
                    }
                    case "chase":
                    {
                        var room = config.byId[config.chaseFrom];
                        // The dog first walks to the chase start spot, then stares and runs from
                        // there.
                        now = WalkTo(moves, now, ref at, ref forward, room, 1.26f, type);
                        now = AddChase(moves, now, at.point, ref forward, target,
                            AmbientAnimalsConfig.Hash(config.seed, (uint)block, (uint)episode, 0xC4A5Eu), type);
                        var chase = (Chase)moves[moves.Count - 1];
                        var watchSpots = SpotsOf(room.group, "watch");
                        if (watchSpots.Count == 0) watchSpots = SpotsOf(room.group, null);
                        var resting = watchSpots[(int)(Draw(block, episode, 5) * watchSpots.Count)];
                        // The way back starts where the simulation left the dog, which is usually
                        // off the route network.
                        var waypoints = new List<Vector2> { chase.sim.DogEnd };
                        // The join point is chosen by straight distance plus route onward to the
                        // watch spot, with the start spot as fallback when nothing is reachable.
                        var entry = EntrySpot(chase.sim.DogEnd, resting, room);
                        if (entry.detour is Vector2 stray) waypoints.Add(stray);
                        waypoints.AddRange(config.Route(entry.spot.id, resting.id));
                        // The dog trots back at 2.1 m/s along the chase end, any detour point,
                        // then the route.
                        now = AddWalk(moves, now, waypoints, ref forward, ReturnTrotSpeed, type);
                        at = resting;
                        // After the chase the dog sits for 25 to 65 s and looks around.
                        now = StayAt(moves, now, at, ref forward, DogPose.Sit, 25 + Draw(block, episode, 6) * 40, type, true, 0, block, episode);
                        break;
                    }
                }
                // Episodes that added nothing leave previous as it was, so skipped episodes don't
                // count for the chase and patrol rules.
                if (moves.Count > epoch) previous = type;
                // A cap, in case no episode moves the clock on.
                if (++episode > 400) break;
            }
            var home = config.byId[config.home];
            now = WalkTo(moves, now, ref at, ref forward, home, WalkSpeed, "home");
            // If episodes leave too little time for the walk home, the block cannot be laid and an
            // exception is thrown instead of a block that runs into the next one.
            if (now >= blockEnd)
                throw new InvalidOperationException($"Ambient animals: the dog's block {block} overran by {now - blockEnd:0} s. Shorten the episodes.");
            // The final rest fills whatever is left, so every block ends at rest at home.
            RestAt(moves, now, at, ref forward, blockEnd - now, "home", false, block, episode);
            // Pinning the last end to the block end means there is no gap between this block's
            // last move and the next block's first.
            moves[moves.Count - 1].end = blockEnd;
            return moves;
        }

        /// <summary>Stares at the target chicken, then runs the chase. Returns when the
        /// run ends.</summary>
        public double AddChase(List<Move> moves, double t, Vector2 point, ref Vector2 forward,
            int target, uint seed, string activity)
        {
            if (flock == null) throw new InvalidOperationException("A chase needs the site's chickens: this schedule has none.");
            // The chicken's position at the end of the stare, so the dog faces where the chicken
            // will be when it runs.
            var at = flock.Normal(target, t + StareSeconds).position;
            // Unless the chicken is within 0.1 m, the dog turns to face it during the 2.2 s stare.
            moves.Add(new Stay { start = t, end = t + StareSeconds, point = point,
                arriveForward = forward,
                forward = (at - point).sqrMagnitude > 0.01f ? (at - point).normalized : forward,
                pose = DogPose.Stand, look = at, activity = activity });
            t += StareSeconds;
            // The stare's final heading becomes the heading the chase starts with.
            forward = ( (Stay)moves[moves.Count - 1] ).forward;
            // The simulation gets the obstacle test, so the dog's run keeps to the same obstacles
            // as the walks.
            var sim = ChaseSimulation.Run(point, forward, flock.Normal(target, t).position, target, config, seed, blocked);
            moves.Add(new Chase { start = t, end = t + sim.Duration, sim = sim, activity = activity });
            // Later walks start from the heading the simulation ends with.
            forward = sim.DogEndForward;
            return ( (Chase)moves[moves.Count - 1] ).end;
        }

        /// <summary>Shortens a length to what is left of the block, keeping seven minutes
        /// spare, but never below twenty seconds.</summary>
        private static double Fit(double length, double t, double finish)
        {
            // Keeps 420 s before the finish: with 1000 s left, a 600 s length becomes 580. With
            // under 440 s left it still returns 20, even past that reserve.
            return Math.Max(20, Math.Min(length, finish - 60 * 7 - t));
        }

        /// <summary>The spot to join the route network at on the way to the goal: the
        /// clear-reachable spot with the shortest straight distance plus route onward, ties
        /// to the lower id. If none is clear, a step of two to ten metres around is tried
        /// first; failing that, the fallback.</summary>
        private (Vector2? detour, AmbientAnimalsConfig.Spot spot) EntrySpot(Vector2 from, AmbientAnimalsConfig.Spot goal,
            AmbientAnimalsConfig.Spot fallback)
        {
            // Every spot's route length to the goal, computed once per goal.
            if (!routeLengths.TryGetValue(goal.id, out Dictionary<string, float> onward))
            {
                // Each spot's route to the goal is measured once as the sum of its leg lengths;
                // the result is cached per goal id.
                onward = new Dictionary<string, float>(StringComparer.Ordinal);
                foreach (AmbientAnimalsConfig.Spot spot in config.spots)
                {
                    List<Vector2> route = config.Route(spot.id, goal.id);
                    float length = 0;
                    for (int i = 1; i < route.Count; i++)
                        length += Vector2.Distance(route[i - 1], route[i]);
                    onward[spot.id] = length;
                }
                routeLengths[goal.id] = onward;
            }
            AmbientAnimalsConfig.Spot Best(Vector2 start)
            {
                // Each spot is scored by its straight distance from the start plus its route
                // length onward.
                var spots = new List<(float, AmbientAnimalsConfig.Spot)>();
                foreach (AmbientAnimalsConfig.Spot spot in config.spots)
                    spots.Add((Vector2.Distance(start, spot.point) + onward[spot.id], spot));
                // Equal scores are ordered by ordinal id, so the choice is the same on every run.
                spots.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1)
                    : string.CompareOrdinal(x.Item2.id, y.Item2.id));
                foreach ((float _, AmbientAnimalsConfig.Spot spot) in spots)
                    if (Clear(start, spot.point)) return spot;
                return null;
            }
            AmbientAnimalsConfig.Spot best = Best(from);
            // Null for the detour means the dog can go straight to the chosen spot.
            if (best != null) return (null, best);
            // Nothing is clear from here: step a little way around first.
            for (float radius = 2; radius <= 10; radius += 2)
            for (int i = 0; i < 16; i++)
            {
                // Eighty points are tried: rings of 2, 4, 6, 8 and 10 m, nearest first, each with
                // sixteen directions 22.5 degrees apart, starting east and going
                // counter-clockwise.
                Vector2 around = from + Rotate(new Vector2(1, 0), i * 22.5f) * radius;
                // The point must be free itself and clear from the start before spots are looked
                // for from it.
                if (blocked(around) || !Clear(from, around)) continue;
                AmbientAnimalsConfig.Spot spot = Best(around);
                if (spot != null) return (around, spot);
            }
            // When nothing works, the fallback is used and the walk from here is not checked.
            return (null, fallback);
        }

        /// <summary>The way between two points: straight across when it is clear, otherwise
        /// through the route network, joined at entry spots at both ends.</summary>
        public List<Vector2> WayBetween(Vector2 from, Vector2 to)
        {
            if (Clear(from, to)) return new List<Vector2> { from, to };
            // The chase start spot is the fallback at both ends.
            AmbientAnimalsConfig.Spot fallback = config.byId[config.chaseFrom];
            // The goal end is chosen first, scored by its route toward the fallback; the start end
            // is then scored toward that spot.
            var in1 = EntrySpot(to, fallback, fallback);
            var in0 = EntrySpot(from, in1.spot, in1.spot);
            var points = new List<Vector2> { from };
            // Skips points within 0.01 m of the last one, so a route starting on its own entry
            // spot does not add a zero-length hop.
            void Push(Vector2 p) { if ((p - points[points.Count - 1]).sqrMagnitude > 0.0001f) points.Add(p); }
            if (in0.detour is Vector2 a) Push(a);
            foreach (Vector2 p in config.Route(in0.spot.id, in1.spot.id)) Push(p);
            // The goal end's detour was found stepping out from to, so it is the last point before
            // to.
            if (in1.detour is Vector2 b) Push(b);
            Push(to);
            return points;
        }

        /// <summary>Whether the dog can go straight from a to b: the centre line is checked
        /// throughout, and both shoulders past the first half metre.</summary>
        private bool Clear(Vector2 a, Vector2 b)
        {
            var delta = b - a;
            // One sample about every 0.2 m, ending exactly at b; the start point a is never
            // tested.
            int steps = Mathf.CeilToInt(delta.magnitude / DetourRoom);
            // Shoulder points are 0.3 m either side of the centre line; a zero-length line gets no
            // offset and no samples.
            var side = delta.sqrMagnitude > 1e-8f ? new Vector2(-delta.y, delta.x).normalized * 0.3f : Vector2.zero;
            for (int i = 1; i <= steps; i++)
            {
                var p = Vector2.Lerp(a, b, (float)i / Mathf.Max(1, steps));
                // Shoulders are tested only once a sample is more than 0.5 m out, from the third
                // on: for a 1 m line at 0.6, 0.8 and 1.0 m, so a dog starting next to a wall can
                // still leave.
                if (blocked(p) || i * DetourRoom > 0.5f && (blocked(p + side) || blocked(p - side)))
                    return false;
            }
            return true;
        }

        /// <summary>Walks to another spot along the configured route.</summary>
        private double WalkTo(List<Move> moves, double t, ref AmbientAnimalsConfig.Spot at,
            ref Vector2 forward, AmbientAnimalsConfig.Spot to, float speed, string activity)
        {
            // Walking to the spot already held adds no move and takes no time.
            if (to == at) return t;
            var points = config.Route(at.id, to.id);
            t = AddWalk(moves, t, points, ref forward, speed, activity);
            // The dog's current spot moves only when a walk was laid, so callers see the new spot
            // afterwards.
            at = to;
            return t;
        }

        /// <summary>Walks the corners around obstacles, turning in place first if the start
        /// angle is sharp.</summary>
        public double AddWalk(List<Move> moves, double t, List<Vector2> points,
            ref Vector2 forward, float speed, string activity)
        {
            // Replayability: the same corner list always detours into the same detour.
            points = AroundObstacles(points);
            // The second argument is the corner radius in metres: 2.4 for trots (the TrotSpeed
            // value) and 1.6 for walks.
            var path = new Path(points, speed > 2 ? TrotSpeed : 1.6f);
            // The rounded corners can graze what the straight ways keep clear.
            if (!PathClear(path)) path = new Path(points, 0.3f);
            // A walk under 5 cm adds nothing and keeps the heading.
            if (path.Length < 0.05f) return t;
            var direction = path.DirectionAt(0.05f);
            float angle = Math.Abs(Vector2.SignedAngle(forward, direction));
            // Turns over 35 degrees are done in place first: 90 degrees gives a 0.75 s turn in a
            // 0.85 s stay.
            if (angle > 35)
            {
                float hop = 0.3f + 0.9f * angle / 180;
                var point = path.At(0);
                moves.Add(new Stay { start = t, end = t + hop + 0.1, point = point,
                    arriveForward = forward, forward = direction,
                    pose = DogPose.Stand, look = point + direction * 5, turnSeconds = hop,
                    activity = activity });
                t += hop + 0.1;
                forward = direction;
            }
            // Trots speed up and slow down at 3 m/s², walks at 1.4 m/s².
            float accel = speed > 2 ? 3 : 1.4f;
            var walk = new Walk { start = t, path = path, speed = speed, accel = accel,
                activity = activity };
            walk.end = t + Walk.Duration(path.Length, speed, accel);
            moves.Add(walk);
            forward = walk.EndForward;
            return walk.end;
        }

        /// <summary>A rest at a spot, as a chain of posture bouts, so the dog is never frozen
        /// for the length of a rest.</summary>
        private double RestAt(List<Move> moves, double t, AmbientAnimalsConfig.Spot at,
            ref Vector2 forward, double length, string activity, bool watching,
            long block, int episode, bool endStanding = true)
        {
            // This is the spot's look heading, which the rest turns to from the incoming heading;
            // the naming is the other way round.
            var arriveForward = (at.look - at.point).sqrMagnitude > 0.01f
                ? (at.look - at.point).normalized : forward;
            // The rest's draws are keyed on the rest alone.
            uint seed = AmbientAnimalsConfig.Hash(config.seed, (uint)block, (uint)episode, 0x5EEu);
            // Every pose and action choice draws from the rest's seed and a running index, so the
            // bout chain depends only on the block and episode.
            double Sub(uint salt) { return AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(seed, salt, 0x8E57u, 1)); }
            double Bout(DogPose pose, uint salt)
            {
                // Lognormal bout lengths: z / 1.645 scaled by ln(spread) puts the 95th percentile
                // at median × spread. A lie with 70 and 2.8 is below 196 s ninety-five times in a
                // hundred.
                var (median, spread) = BoutLength[pose];
                // Box-Muller: 1.645 is the 95th percentile of a standard normal.
                double p = Math.Max(1e-9, Sub(salt)), q = Sub(salt + 1);
                double z = Math.Sqrt(-2 * Math.Log(p)) * Math.Cos(2 * Math.PI * q);
                return median * Math.Exp(z * Math.Log(spread) / 1.645);
            }
            var rest = new Rest { start = t, end = t + length, point = at.point,
                arriveForward = forward, forward = arriveForward,
                look = at.look, seed = seed, activity = activity };
            double now = t;
            // When the rest must end standing, 4 s are kept free for getting up.
            double finish = t + length - (endStanding ? 4 : 0);
            // The first 1.2 s stand matches the 1.2 s turn in Rest.Sample, so the dog turns to the
            // spot's heading before it settles.
            rest.bouts.Add(new Rest.Bout { start = now, end = now + 1.2, pose = DogPose.Stand });
            now = now + 1.2;
            var posture = DogPose.Stand;
            double down = 0;
            uint drawIndex = 10;
            // No new bout starts with 3 s or less left.
            while (now < finish - 3)
            {
                // The rows are shared static data, so they are copied before being changed.
                float[] weights = (float[])NextWeights[posture].Clone();
                if (watching) { weights[2] *= 2.2f; weights[0] *= 0.3f; }
                // A dog that has not yet lain down is pushed toward lying: from standing, (0.05,
                // 0.25, 0.6, 0) becomes (0.1, 0.4, 0.6, 0).
                if (posture == DogPose.Stand && down == 0 && !watching)
                {
                    weights[1] *= 1.6f;
                    weights[0] *= 2.0f;
                }
                float total = 0;
                foreach (float weight in weights)
                    total += weight;
                // Weighted pick: with those weights, total 1.1 and roll 0.45, 0.45 passes 0.1 and
                // leaves 0.35, which is under 0.4, so Lie.
                float roll = (float)Sub(drawIndex++) * total;
                // Stand is kept if float rounding lets the roll pass every weight.
                var pose = Postures[Postures.Length - 1];
                for (int i = 0; i < weights.Length; i++)
                {
                    if (roll < weights[i])
                    {
                        pose = Postures[i];
                        break;
                    }
                    roll -= weights[i];
                }
                // A pick equal to the current posture turns into standing, so consecutive bouts
                // always change pose.
                if (pose == posture) pose = DogPose.Stand;
                // Leaving a side-lie always passes through a lie.
                if (posture == DogPose.LieSide && pose != DogPose.Lie)
                {
                    // A 1.5 to 4 s lie comes before leaving a side-lie.
                    AddBout(rest, ref now, DogPose.Lie, 1.5 + Sub(drawIndex++) * 2.5, 1, 0, DogAction.None, 0);
                    posture = DogPose.Lie;
                    if (now >= finish - 3) break;
                }
                // ...and so does entering one.
                if (pose == DogPose.LieSide && posture != DogPose.Lie)
                {
                    // Going into a side-lie from sitting or standing first folds into a lie for 4
                    // to 14 s, cut to what remains.
                    double fold = Math.Min(finish - now, 4 + Sub(drawIndex++) * 10);
                    AddBout(rest, ref now, DogPose.Lie, fold, posture == DogPose.Stand ? 1.6f : 1.1f, 0, DogAction.None, 0);
                    posture = DogPose.Lie;
                    if (now >= finish - 3) break;
                }
                // Half the time a standing dog circles once before it lies down.
                if (posture == DogPose.Stand)
                {
                    if (pose == DogPose.Lie || pose == DogPose.LieSide)
                    {
                        if (Sub(drawIndex++) < 0.5)
                        {
                            // A 2.6 s bout at ±138.5 degrees per second: one full turn, direction
                            // drawn.
                            float phase = (Sub(drawIndex++) < 0.5 ? 1 : -1) * 360f / 2.6f;
                            AddBout(rest, ref now, DogPose.Stand, 2.6, 0, phase, DogAction.None, 0);
                        }
                    }
                }
                // The lognormal draw uses two indices, hence the step of two; a bout under 2 s
                // ends the chain and the closing steps follow.
                double boutLength = Math.Min(Bout(pose, drawIndex), finish - now);
                drawIndex += 2;
                if (boutLength < 2) break;
                // Blend seconds: standing up takes 0.8 from a sit and 1.2 from lying; anything
                // involving a side-lie 1.4; between a lie and a sit 1.1; standing to sit 0.9;
                // standing to lie 1.5.
                float blend = pose == DogPose.Stand ? (posture == DogPose.Sit ? 0.8f : 1.2f)
                    : pose == DogPose.LieSide || posture == DogPose.LieSide ? 1.4f
                    : posture != DogPose.Stand ? 1.1f
                    : pose == DogPose.Sit ? 0.9f : 1.5f;
                var action = DogAction.None;
                double actionDelay = 0;
                // Lying time counts for the get-up action; a sit in between keeps the count, only
                // standing resets it.
                bool wasDown = posture == DogPose.Lie || posture == DogPose.LieSide;
                if (pose == DogPose.Stand && wasDown && down > LongLieSeconds)
                {
                    // Getting up after a long lie.
                    action = GetUpAction(Sub(drawIndex++));
                    // The get-up action starts 0.2 s after the blend to standing ends, and the
                    // bout grows if needed to fit the action plus half a second.
                    actionDelay = blend + 0.2;
                    if (action != DogAction.None)
                        boutLength = Math.Max(boutLength, actionDelay + ActionLength(action) + 0.5);
                }
                else if (pose == DogPose.Sit && Sub(drawIndex++) < ScratchChance && boutLength > 6)
                {
                    action = DogAction.Scratch;
                    // The scratch starts between 1.5 s and length minus 3.5 s, so the 3.2 s
                    // scratch ends at least 0.3 s before the bout does.
                    actionDelay = 1.5 + Sub(drawIndex++) * (boutLength - 5);
                }
                else if (pose != DogPose.Stand && Sub(drawIndex++) < YawnChance && boutLength > 5)
                {
                    action = DogAction.Yawn;
                    // The yawn starts between 1.5 s and length minus 2.5 s, so the 2.2 s yawn ends
                    // at least 0.3 s before the bout does.
                    actionDelay = 1.5 + Sub(drawIndex++) * (boutLength - 4);
                }
                AddBout(rest, ref now, pose, boutLength, blend, 0, action, actionDelay);
                if (pose == DogPose.Lie || pose == DogPose.LieSide) down += boutLength;
                else if (pose == DogPose.Stand) down = 0;
                posture = pose;
            }
            var lastBout0 = rest.bouts[rest.bouts.Count - 1];
            // The last bout is stretched to the end below, so a trailing circle would keep
            // turning; a standing bout is added after it.
            if (lastBout0.circle != 0)
                AddBout(rest, ref now, DogPose.Stand, Math.Max(0.5, t + length - now), 0, 0, DogAction.None, 0);
            // A side-lie at the end goes through a 1.5 s lie before the dog stands.
            if (endStanding && posture == DogPose.LieSide)
            {
                AddBout(rest, ref now, DogPose.Lie, 1.5, 1, 0, DogAction.None, 0);
                posture = DogPose.Lie;
            }
            if (endStanding && posture != DogPose.Stand)
            {
                // The closing stand takes whatever remains, at least half a second.
                AddBout(rest, ref now, DogPose.Stand, Math.Max(0.5, t + length - now),
                    posture == DogPose.Sit ? 0.8f : 1.2f, 0, DogAction.None, 0);
            }
            if (rest.bouts.Count > 0)
            {
                // The last bout runs to the end of the rest.
                rest.bouts[rest.bouts.Count - 1] = Extend(rest.bouts[rest.bouts.Count - 1], t + length);
            }
            moves.Add(rest);
            // The end heading includes any circling done during the rest.
            forward = rest.EndForward;
            return rest.end;
        }

        /// <summary>
        /// Bout is a struct, so the copy is changed and returned for the caller to store back in
        /// the list.
        /// </summary>
        private static Rest.Bout Extend(Rest.Bout bout, double end)
        {
            bout.end = end;
            return bout;
        }

        /// <summary>The degrees the dog turns through over all of a rest's circling bouts.</summary>
        private static float TotalCircle(Rest rest)
        {
            float total = 0;
            foreach (Rest.Bout bout in rest.bouts)
                total += bout.circle * (float)(bout.end - bout.start);
            return total;
        }

        public static DogAction GetUpAction(double draw)
        {
            // Thirty per cent stretch, twenty-five shake, thirty yawn, fifteen nothing.
            if (draw < 0.3) return DogAction.Stretch;
            if (draw < 0.55) return DogAction.Shake;
            if (draw < 0.85) return DogAction.Yawn;
            return DogAction.None;
        }

        public static double BoutMedian(DogPose pose)
        {
            return BoutLength[pose].Median;
        }

        /// <summary>
        /// Seconds each action plays for; no action is zero.
        /// </summary>
        public static float ActionLength(DogAction action)
        {
            switch (action)
            {
                case DogAction.Shake: return 1.4f;
                case DogAction.Scratch: return 3.2f;
                case DogAction.Yawn: return 2.2f;
                case DogAction.Stretch: return 3f;
                default: return 0;
            }
        }

        private static void AddBout(Rest rest, ref double now, DogPose pose, double length, float blend,
            float circle, DogAction action, double actionDelay)
        {
            // The action time is stored as an absolute time, now plus the delay, which Rest.Sample
            // compares with t.
            rest.bouts.Add(new Rest.Bout { start = now, end = now + length, pose = pose, blend = blend,
                circle = circle, action = action, actionAt = now + actionDelay,
                actionLength = ActionLength(action) });
            now = now + length;
        }

        private double StayAt(List<Move> moves, double t, AmbientAnimalsConfig.Spot at,
            ref Vector2 forward, DogPose pose, double length, string activity,
            bool lookAround, float sniff, long block, int episode)
        {
            // The hold faces the spot's look heading unless that is within 0.1 m, then the current
            // heading.
            var lookAt = (at.look - at.point).sqrMagnitude > 0.01f ? (at.look - at.point).normalized : forward;
            if (sniff > 0) // a sniffing dog keeps the heading it came in on
                lookAt = forward;
            var stay = new Stay { start = t, end = t + length, point = at.point,
                arriveForward = forward, forward = lookAt, pose = pose,
                sniff = sniff, look = at.look, lookAround = lookAround,
                seed = AmbientAnimalsConfig.Hash(config.seed, (uint)block, (uint)episode, 0x5EEu),
                activity = activity };
            moves.Add(stay);
            // Later walks start from the heading the hold ends facing.
            forward = lookAt;
            return stay.end;
        }

        // -- Obstacles -------------------------------------------------------------

        private bool LineClear(Vector2 a, Vector2 b)
        {
            return LineClear(a, b, blocked);
        }

        private static bool LineClear(Vector2 a, Vector2 b, Func<Vector2, bool> test)
        {
            // Samples every 0.1 m and tests only the inner points, never a or b: a 1 m line gets
            // nine tests.
            int steps = Mathf.CeilToInt(Vector2.Distance(a, b) / 0.1f);
            for (int i = 1; i < steps; i++)
                if (test(Vector2.Lerp(a, b, (float)i / steps)))
                    return false;
            return true;
        }

        /// <summary>Whether a point, or anywhere a body could be, is blocked.</summary>
        private bool BlockedWide(Vector2 p)
        {
            // The centre plus eight compass points 0.2 m out, so a cell is free only with room
            // around it.
            if (blocked(p)) return true;
            for (int i = 0; i < 8; i++)
                if (blocked(p + new Vector2(Compass[i, 0], Compass[i, 1]) * DetourRoom)) return true;
            return false;
        }

        private bool PathClear(Path path)
        {
            // Centre samples every 0.2 m, skipping the first 0.2 m and the last 0.1 m, so start
            // and end on the edge of an obstacle still pass.
            for (float s = DetourRoom; s < path.Length - 0.1f; s += DetourRoom)
                if (blocked(path.At(s))) return false;
            return true;
        }

        private List<Vector2> AroundObstacles(List<Vector2> points)
        {
            // A single point or an empty list is returned unchanged.
            if (points.Count < 2) return points;
            var result = new List<Vector2> { points[0] };
            for (int i = 1; i < points.Count; i++)
            {
                var a = points[i - 1];
                var b = points[i];
                // Clear legs keep their end point; blocked legs add their detour, which already
                // ends at b.
                if (LineClear(a, b))
                {
                    result.Add(b);
                    continue;
                }
                if (!detours.TryGetValue((a, b), out var detour))
                    detours[(a, b)] = detour = Detour(a, b);
                result.AddRange(detour);
            }
            return result;
        }

        /// <summary>A way around what blocks the straight line from a to b: breadth-first
        /// search over a quarter-metre grid spanning the two ends' box plus six metres,
        /// then string-pulled. If nothing reaches the goal, the goal alone.</summary>
        private List<Vector2> Detour(Vector2 a, Vector2 b)
        {
            // The grid covers the box around both ends plus 6 m each way, in 0.25 m cells; a 10 m
            // leg along x is 89 by 49 cells.
            var min = Vector2.Min(a, b) - new Vector2(6, 6);
            float steps = 0.25f;
            int w = Mathf.CeilToInt((Mathf.Abs(b.x - a.x) + 12) / steps) + 1;
            int h = Mathf.CeilToInt((Mathf.Abs(b.y - a.y) + 12) / steps) + 1;
            Vector2 At(int k) { return min + new Vector2(k % w, k / w) * steps; }
            // Points outside the grid are clamped to its edge cells.
            int Cell(Vector2 p) { return Mathf.Clamp(Mathf.RoundToInt((p.y - min.y) / steps), 0, h - 1) * w + Mathf.Clamp(Mathf.RoundToInt((p.x - min.x) / steps), 0, w - 1); }
            // Near either end only the centre counts; everywhere else the dog's own room.
            bool BlockedAt(Vector2 q) { return Vector2.Distance(q, a) > 0.6f && Vector2.Distance(q, b) > 0.6f ? BlockedWide(q) : blocked(q); }

            // Visited marks: -1 unvisited, otherwise the cell it was reached from; the start
            // points to itself.
            var previous = new int[w * h];
            for (int k = 0; k < previous.Length; k++) previous[k] = -1;
            int start = Cell(a), goal = Cell(b);
            var queue = new Queue<int>();
            queue.Enqueue(start);
            previous[start] = start;
            // Blocked cache per cell: 0 untested, 1 free, -1 blocked.
            var free = new sbyte[w * h];
            // Breadth-first over eight neighbours; stops as soon as the goal is reached, giving a
            // path with the fewest steps rather than the shortest length.
            while (queue.Count > 0 && previous[goal] < 0)
            {
                int k = queue.Dequeue();
                int x = k % w, y = k / w;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        int nx = x + dx, ny = y + dy;
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                        int n = ny * w + nx;
                        if (previous[n] >= 0) continue;
                        // Each cell is tested once.
                        if (free[n] == 0) free[n] = (sbyte)((Vector2.Distance(At(n), a) > 0.6f && Vector2.Distance(At(n), b) > 0.6f
                            ? BlockedWide(At(n)) : blocked(At(n))) ? -1 : 1);
                        // The goal may lie inside a blocked cell and is still entered.
                        if (free[n] < 0 && n != goal) continue; // a blocked goal still counts as reached
                        previous[n] = k;
                        queue.Enqueue(n);
                    }
            }
            // With no way found the leg stays straight to b.
            if (previous[goal] < 0) return new List<Vector2> { b };
            // The trace ends at b itself and starts at a itself, not at their cell centres.
            var cells = new List<Vector2> { b };
            for (int k = previous[goal]; k != start; k = previous[k]) cells.Add(At(k));
            cells.Add(a);
            cells.Reverse();
            var path = new List<Vector2>();
            int i = 0;
            // String-pulling: from each point, jump to the farthest later point still in line of
            // sight; the next point is always accepted.
            while (i < cells.Count - 1)
            {
                int j = cells.Count - 1;
                while (j > i + 1 && !LineClear(cells[i], cells[j], BlockedAt)) j--;
                // The path leaves out a, which the caller already has, and ends at b.
                path.Add(cells[j]);
                i = j;
            }
            return path;
        }

        #region Data

        /// <summary>
        /// Median bout seconds per pose and spread, the ratio of the 95th percentile to the median.
        /// </summary>
        private static readonly Dictionary<DogPose, (double Median, double Spread)> BoutLength = new Dictionary<DogPose, (double, double)>
        {
            [DogPose.LieSide] = (150, 2.6), [DogPose.Lie] = (70, 2.8),
            [DogPose.Sit] = (28, 2.8), [DogPose.Stand] = (9, 2.2),
        };
        /// <summary>
        /// Order matches the columns of each NextWeights row.
        /// </summary>
        private static readonly DogPose[] Postures = { DogPose.LieSide, DogPose.Lie, DogPose.Sit, DogPose.Stand };

        /// <summary>Next-pose weights in the order of <see cref="Postures"/>, with the diagonal
        /// removed.</summary>
        private static readonly Dictionary<DogPose, float[]> NextWeights = new Dictionary<DogPose, float[]>
        {
            [DogPose.LieSide] = new float[] { 0, 0.80f, 0.10f, 0.10f },
            [DogPose.Lie]     = new float[] { 0.30f, 0, 0.30f, 0.40f },
            [DogPose.Sit]     = new float[] { 0, 0.40f, 0, 0.60f },
            [DogPose.Stand]   = new float[] { 0.05f, 0.25f, 0.60f, 0 }
        };
        /// <summary>
        /// Unit vectors every 45 degrees, counter-clockwise from east.
        /// </summary>
        private static readonly float[,] Compass = { { 1, 0 }, { 0.7071068f, 0.7071068f }, { 0, 1 }, { -0.7071068f, 0.7071068f }, { -1, 0 }, { -0.7071068f, -0.7071068f }, { 0, -1 }, { 0.7071068f, -0.7071068f } };

        #endregion


        #region Step types

        /// <summary>One step of the day: where the dog is and how it moves, as a function of
        /// time.</summary>
        public abstract class Move
        {
            /// <summary>
            /// Absolute seconds; one move ends where the next begins in a block.
            /// </summary>
            public double start, end;
            public string activity;
            public abstract Vector2 EndPoint { get; }
            public abstract Vector2 EndForward { get; }
            /// <summary>
            /// Fills the state for a time inside the move; each subclass sets the fields it uses.
            /// </summary>
            public abstract void Sample(double t, ref DogState state);
        }

        /// <summary>A walk along a polyline, at constant speed with eased ends.</summary>
        public sealed class Walk : Move
        {
            public Path path;
            public float speed, accel;
            public override Vector2 EndPoint { get { return path.End; } }
            public override Vector2 EndForward { get { return path.DirectionAt(path.Length); } }
            /// <summary>Short walks never reach the cruise speed: the triangular profile keeps
            /// the same acceleration at the ends.</summary>
            public static double Duration(float length, float speed, float accel)
            {
                // Speeding up to cruise and slowing down take speed/accel seconds each; when the
                // walk is long enough for both (length at least speed²/accel) the total is
                // length/speed + speed/accel. At 1.05 m/s and 1.4 m/s² a 10 m walk takes about
                // 10.27 s.
                if (length >= speed * speed / accel) return length / speed + speed / accel;
                // Shorter walks speed up halfway and slow down: 0.5 m takes about 1.2 s.
                return 2 * Math.Sqrt(length / accel);
            }
            public float DistanceAt(double t, out float velocity)
            {
                double span = end - start;
                float length = path.Length;
                double elapsed = Math.Clamp(t - start, 0, span);
                // The top speed is the cruise speed, or the triangular peak for short walks,
                // matching Duration.
                double peak = Math.Min(speed, Math.Sqrt(length * accel));
                double ramp = peak / accel, s;
                // Three phases: speeding up from the start, slowing down to the end, cruising
                // between.
                if (elapsed < ramp) { s = 0.5 * accel * elapsed * elapsed; velocity = (float)(accel * elapsed); }
                else if (elapsed > span - ramp) { double r = span - elapsed; s = length - 0.5 * accel * r * r; velocity = (float)(accel * r); }
                else { s = 0.5 * accel * ramp * ramp + peak * (elapsed - ramp); velocity = (float)peak; }
                // Clamped so rounding never puts the dog past either end.
                return (float)Math.Clamp(s, 0, length);
            }
            public override void Sample(double t, ref DogState state)
            {
                float distance, magnitude;
                distance = DistanceAt(t, out magnitude);
                state.position = path.At(distance);
                var forward = path.DirectionAt(distance);
                state.forward = forward;
                state.velocity = forward * magnitude;
                // Turn rate from the headings a little behind and a little ahead.
                float ahead = Mathf.Max(0.15f, magnitude * 0.12f);
                var a = path.DirectionAt(distance - ahead);
                var b = path.DirectionAt(distance + ahead);
                float relative = Mathf.Atan2(a.x * b.y - a.y * b.x, Vector2.Dot(a, b));
                // Turn rate is the heading change over the window divided by the time to cover it;
                // a nearly stopped dog reports none.
                state.turnRate = magnitude > 0.01f ? relative / (2 * ahead / Mathf.Max(0.05f, magnitude)) : 0;
                state.pose = DogPose.Stand;
                // Walking is standing with no pose weight.
                state.poseWeight = 0;
                state.activity = activity;
            }
        }

        /// <summary>A hold: turns in place to the new heading, eases into the pose, and holds
        /// it, optionally looking around.</summary>
        public sealed class Stay : Move
        {
            public Vector2 point;
            public Vector2 arriveForward, forward;
            public DogPose pose;
            public float sniff; // 1 while the dog noses the ground here
            public uint seed;
            public Vector2 look;
            public bool lookAround;
            /// <summary>
            /// The turn-in-place time; AddWalk sets shorter turns.
            /// </summary>
            public float turnSeconds = 1.2f;
            public override Vector2 EndPoint { get { return point; } }
            public override Vector2 EndForward { get { return forward; } }
            public override void Sample(double t, ref DogState state)
            {
                double elapsed = t - start, span = end - start;
                state.position = point;
                state.velocity = Vector2.zero;
                // Eased turn-in-place.
                float phase = (float)Math.Clamp(elapsed / turnSeconds, 0, 1);
                float angle = Vector2.SignedAngle(arriveForward, forward);
                state.forward = Rotate(arriveForward, angle * Smooth(phase));
                // A triangle peaking at 1.5 in mid-turn, the same peak as the smoothstep's slope;
                // the sign is the negative of the turn angle.
                state.turnRate = phase < 1 ? -angle * Mathf.Deg2Rad / turnSeconds * 1.5f * (1 - Mathf.Abs(2 * phase - 1)) : 0;
                state.pose = pose;
                // The pose eases in after the turn and out before the end.
                float rise = pose == DogPose.Stand ? 0 : Smooth((float)(( elapsed - turnSeconds ) / 0.9));
                float fall = pose == DogPose.Stand ? 0 : Smooth((float)(( span - elapsed ) / 0.9));
                state.poseWeight = Mathf.Min(rise, fall);
                // The nose-down weight eases in over 0.6 s and out over the last 0.5 s.
                state.sniff = sniff * Mathf.Min(Smooth((float)(elapsed / 0.6)), Smooth((float)(( span - elapsed ) / 0.5)));
                state.activity = activity;
                if (lookAround)
                {
                    // A new glance every seven seconds, up to 110 degrees either side.
                    long slot = (long)Math.Floor(elapsed / 7);
                    // A new glance every 7 s, up to 110 degrees either side, from the stay's seed
                    // and the slot number.
                    float offset = (float)(AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(seed, (uint)slot, (uint)( slot >> 32 ), 0x4Du)) - 0.5) * 220;
                    var base2 = ( look - point ).sqrMagnitude > 0.01f ? ( look - point ).normalized : forward;
                    // The look point is 8 m out along the glance.
                    state.look = point + Rotate(base2, offset) * 8;
                }
                else state.look = look;
            }
        }

        /// <summary>A rest at one spot: a chain of posture bouts, each blending in from the
        /// one before, with circling and actions.</summary>
        public sealed class Rest : Move
        {
        public UnityEngine.Vector2 point, arriveForward, forward, look;
        public uint seed;
        public readonly List<Bout> bouts = new List<Bout>();
        public override UnityEngine.Vector2 EndPoint => point;
        public override UnityEngine.Vector2 EndForward => Rotate(forward, TotalCircle(this));

        public override void Sample(double t, ref DogState state)
        {
            state.position = point;
            state.velocity = UnityEngine.Vector2.zero;
            state.activity = activity;
            // The bout the moment falls in, and the pose it blends from.
            int i = 0;
            while (i + 1 < bouts.Count && bouts[i + 1].start <= t) i++;
            Bout bout = bouts[i];
            DogPose previous = i > 0 ? bouts[i - 1].pose : DogPose.Stand;
            float inBout = bout.blend > 0 ? Smooth((float)( ( t - bout.start ) / bout.blend )) : 1;
            // A standing bout shows the previous pose fading out; entering a down pose from
            // standing fades it in; between two down poses the old pose is held at full weight
            // under the new one as it fades in.
            if (bout.pose == DogPose.Stand){ state.pose = previous; state.poseWeight = previous == DogPose.Stand ? 0 : 1 - inBout; }
            else if (previous == DogPose.Stand || previous == bout.pose){ state.pose = bout.pose; state.poseWeight = previous == bout.pose ? 1 : inBout; }
            else { state.pose2 = previous; state.pose2Weight = 1; state.pose = bout.pose; state.poseWeight = inBout; }

            // Turn from the arrival heading to the rest heading over the first 1.2 seconds.
            float resume = (float)Math.Clamp(( t - start ) / 1.2, 0, 1);
            float angle0 = UnityEngine.Vector2.SignedAngle(arriveForward, forward);
            var circled = Rotate(arriveForward, angle0 * Smooth(resume));
            state.turnRate = resume < 1 ? -angle0 * UnityEngine.Mathf.Deg2Rad / 1.2f * 1.5f * (1 - UnityEngine.Mathf.Abs(2 * resume - 1)) : 0;
            // Every circling bout up to now adds its turn, each limited to its own length, so
            // finished circles stay in the heading.
            for (int n = 0; n <= i; n++) if (bouts[n].circle != 0)
            {
                float span = (float)( bouts[n].end - bouts[n].start );
                float elapsed = (float)Math.Clamp(t - bouts[n].start, 0, span);
                circled = Rotate(circled, bouts[n].circle * elapsed);
                // While a circle is running, it sets the turn rate.
                if (n == i) state.turnRate = -bouts[n].circle * UnityEngine.Mathf.Deg2Rad;
            }
            state.forward = circled;
            // The action plays only inside its window, given as elapsed time and length.
            if (bout.action != DogAction.None && t>= bout.actionAt && t < bout.actionAt + bout.actionLength)
            {
                state.action = bout.action;
                state.actionTime = (float)( t - bout.actionAt );
                state.actionLength = bout.actionLength;
            }
            // Unless flat on its side, the dog glances about on a 7 s clock.
            if (bout.pose != DogPose.LieSide)
            {
                // Glances change every 7 s from the rest's start, up to 100 degrees either side; a
                // side-lie leaves the look unset.
                long slot = (long)Math.Floor((t - start) / 7);
                float offset = (float)(AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(seed, (uint)slot, (uint)( slot >> 32 ), 0x4Du)) - 0.5) * 200;
                var base2 = ( look - point ).sqrMagnitude > 0.01f ? ( look - point ).normalized : circled;
                state.look = point + Rotate(base2, offset) * 8;
            }
        }


        /// <summary>
        /// Times absolute; blend in seconds; circle in degrees per second; actionAt absolute.
        /// </summary>
        public struct Bout { public double start, end; public DogPose pose; public float blend, circle; public DogAction action; public double actionAt; public float actionLength; }
        }
        /// <summary>A chase, sampled from its simulation.</summary>
        public sealed class Chase : Move
        {
            public ChaseSimulation sim;
            public override UnityEngine.Vector2 EndPoint { get => sim.DogEnd; }
            public override UnityEngine.Vector2 EndForward { get => sim.DogEndForward; }
            public override void Sample(double t, ref DogState state)
            {
                // The simulation runs on time since the chase started.
                sim.SampleDog(t - start, ref state);
                state.activity = activity;
                state.chasing = true;
            }
        }
        #endregion

        #region Path

        /// <summary>A polyline with length parameterization. The corners are rounded by
        /// quadratic Bézier pieces between points on the two legs.</summary>
        public sealed class Path
        {
            public const int CornerPieces = 24;
            public float Length => distances[distances.Count - 1];
            public Vector2 End => points[points.Count - 1];
            private readonly List<Vector2> points = new List<Vector2>();
            private readonly List<float> distances = new List<float>();

            public Path(IReadOnlyList<Vector2> corners, float radius, int pieces = CornerPieces)
            {
                // Collapse zero-length hops.
                var clean = new List<Vector2>();
                foreach (var corner in corners)
                {
                    if (clean.Count > 0 && ( corner - clean[clean.Count - 1] ).sqrMagnitude <= 0.0001f) continue;
                    clean.Add(corner);
                }
                points.Add(clean[0]);
                for (int i = 1; i < clean.Count - 1; i++)
                {
                    var before = clean[i - 1];
                    var corner = clean[i];
                    var after = clean[i + 1];
                    // The rounding reaches at most 45 per cent of each adjacent leg, so
                    // neighbouring rounded corners never overlap: legs of 2 and 10 m with radius
                    // 1.6 give 0.9 m.
                    float room = Mathf.Min(new[] { radius, Vector2.Distance(before, corner) * 0.45f, Vector2.Distance(corner, after) * 0.45f });
                    var entry = corner + (before - corner).normalized * room;
                    var exit = corner + (after - corner).normalized * room;
                    for (int piece = 0; piece <= pieces; piece++)
                    {
                        float c = (float)piece / pieces;
                        // A quadratic Bézier from entry to exit with the corner as control point,
                        // adding pieces + 1 points.
                        points.Add((1 - c) * (1 - c) * entry + 2 * (1 - c) * c * corner + c * c * exit);
                    }
                }
                // A path of one point keeps just that point and has length zero.
                if (clean.Count > 1) points.Add(clean[clean.Count - 1]);
                // Cumulative arc length for each point, which At, DirectionAt and Segment search.
                distances.Add(0);
                for (int i = 1; i < points.Count; i++)
                    distances.Add(distances[i - 1] + Vector2.Distance(points[i - 1], points[i]));
            }

            /// <summary>The index of the segment holding arc length s.</summary>
            private int Segment(float s)
            {
                // Capped at the second-to-last index so the segment always has an end point.
                int lo = 0, hi = distances.Count - 2;
                while (lo < hi)
                {
                    int mid = ( lo + hi + 1 ) / 2;
                    if (distances[mid] <= s) lo = mid; else hi = mid - 1;
                }
                // Returns the last segment whose start is at or before s.
                return Math.Max(0, lo);
            }

            public Vector2 At(float s)
            {
                if (points.Count == 1) return points[0];
                s = Mathf.Clamp(s, 0, Length);
                int i = Segment(s);
                float span = distances[i + 1] - distances[i];
                // A zero-length segment returns its start to avoid dividing by zero.
                return span < 0.000001f ? points[i] : Vector2.Lerp(points[i], points[i + 1], (s - distances[i]) / span);
            }

            public Vector2 DirectionAt(float s)
            {
                // With no segment, and for degenerate segments below, the heading falls back to
                // (0, -1).
                if (points.Count == 1) return new Vector2(0, -1);
                s = Mathf.Clamp(s, 0, Length);
                int i = Segment(s);
                var delta = points[Mathf.Min(i + 1, points.Count - 1)] - points[i];
                return delta.sqrMagnitude <= 0.0000000001f ? new Vector2(0, -1) : delta.normalized;
            }
        }
        #endregion
    }
}
