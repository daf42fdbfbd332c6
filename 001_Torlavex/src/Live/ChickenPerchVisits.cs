/*
 * Runs occasional perch visits, overriding each visiting chicken's simulated state every frame
 * until the visit ends. In Apply, an idle chicken rolls at most once per time block to decide
 * whether to start. A started visit then moves through a walk to a ground spot beside the perch, a
 * flutter up, a stay, a flutter down, and a walk back to wherever the simulation now has the
 * chicken. The perch's Taken flag is set when a visit starts and cleared by Release. visits and
 * checkedBlock are sized by radius, so the chicken arrays passed to Apply must not be longer.
 */
using System;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>Chickens lift off from the ground, land on a resting site, and return.</summary>
    public sealed class ChickenPerchVisits
    {
        public const double CheckSeconds = 90.0;
        private const float Chance = 0.35f;
        private const float Reach = 4f;
        private const float WalkSpeed = 0.45f;
        private const float MinStay = 20f;
        private const float MaxStay = 70f;
        private const float HomeNear = 6f;
        public static float? ChanceOverride;
        /// <summary>
        /// Dog chases are searched for LongestVisit seconds ahead before a visit starts. A stay may
        /// run LongestWait seconds past its end before the chicken must come down regardless.
        /// </summary>
        private const double LongestVisit = 97.22222f;
        private const double LongestWait = 300.0;

        public static double? CheckOverride;

        private enum Phase : byte { None, Walk, Up, Stay, Down, Back }

        /// <summary>
        /// since is when the current phase began. until holds the stay length until landing, then
        /// the absolute end time of the stay. at is the current position, and foot is the ground
        /// spot used for takeoff and return. height is the height last recorded while flying up.
        /// </summary>
        private struct Visit
        {
            public Phase phase;
            public double since;
            public double until;
            public Vector2 at;
            public Vector2 foot;
            public Vector2 face;
            public float top;
            public float height;
            public DecorSpace.Perch perch;
        }

        private readonly Visit[] visits;
        /// <summary>
        /// Holds the last block each chicken rolled in. Because it starts at 0, a chicken whose
        /// first block is 0 waits for the next block before it can roll.
        /// </summary>
        private readonly long[] checkedBlock;
        private readonly float[] radius;
        private readonly uint seed;
        public int Landings { get; private set; }

        public ChickenPerchVisits(float[] radius, uint seed)
        {
            this.radius = radius;
            this.seed = seed;
            visits = new Visit[radius.Length];
            checkedBlock = new long[radius.Length];
        }

        public bool Aloft(int i) => visits[i].phase is Phase.Up or Phase.Stay or Phase.Down;
        public bool Visiting(int i) => visits[i].phase != Phase.None;
        public bool GoingUp(int i) => visits[i].phase == Phase.Up;
        public DecorSpace.Perch On(int i) => visits[i].phase == Phase.Stay ? visits[i].perch : null;

        /// <summary>
        /// Takes the hash shifted right by 8 and scales it by 2^-24. The salt keeps separate draws
        /// for the same chicken and block apart.
        /// </summary>
        private float Unit(int i, long block, uint salt)
            => (WildlifeFlight.Pcg(seed + (uint)(i * 7919) + (uint)block * 104729u + salt) >> 8) * (1f / (1 << 24));

        public void Apply(double t, float dt, ChickenState[] chickens, ChickenState[] drawn,
                          DecorSpace space, Func<int, Func<Vector2, bool>> blockedFor, IDogChases schedule)
        {
            for (int i = 0; i < chickens.Length; i++)
            {
                ref var v = ref visits[i];
                if (v.phase == Phase.None)
                {
                    // A visit that starts runs its first Pose in the same frame.
                    if (space.Count == 0 || !Start(i, t, ref chickens[i], space, blockedFor(i), schedule)) continue;
                }
                Pose(i, t, dt, ref chickens[i], drawn[i].position, ref v, space, blockedFor(i));
            }
        }

        private bool Start(int i, double t, ref ChickenState c, DecorSpace space,
                           Func<Vector2, bool> blocked, IDogChases schedule)
        {
            double step = CheckOverride ?? CheckSeconds;
            // The per-chicken offset staggers block edges. For example, step 90 and offset 0.4 put
            // the edges at t = 54, 144, 234.
            long block = (long)Math.Floor(t / step + Unit(i, 0, 3089u));
            if (block == checkedBlock[i]) return false;
            // The block is marked before any check, so a rejected start waits for the next block.
            checkedBlock[i] = block;
            if (Unit(i, block, 3090u) >= (ChanceOverride ?? Chance)) return false;
            if (c.perched || c.flapping || c.away || c.wall || c.running ||
                c.crouch > 0f || c.alert > 0.2f || c.sit > 0f) return false;
            var site = space.NearestPerch(c.position, Reach, 0.2f, 1.2f);
            if (site == null) return false;

            if (schedule != null)
            {
                foreach (var leg in schedule.Chases(t, t + LongestVisit))
                    if (leg.sim.Target == i) return false;
            }
            var mound = site.Site;
            var body = site.Owner;
            var nearest = body.Nearest(mound);
            var toward = c.position - nearest;
            toward = toward.sqrMagnitude > 1e-6f ? toward.normalized : Vector2.right;
            // The spot lies on the line from the body's nearest point toward the chicken, clear by
            // both radii plus 0.06. Body radius 0.5 and chicken radius 0.15 give 0.71.
            var foot = nearest + toward * (body.Radius + radius[i] + 0.06f);
            if (blocked != null && blocked(foot)) return false;
            if (!space.ClearWalk(c.position, foot, radius[i], body)) return false;
            if (!OpenWalk(c.position, foot, blocked)) return false;
            // The site is reserved only after every check has passed.
            site.Taken = true;
            visits[i] = new Visit
            {
                phase = Phase.Walk, since = t, at = c.position, foot = foot,
                perch = site, top = site.Height, until = Mathf.Lerp(MinStay, MaxStay, Unit(i, block, 3091u)),
                face = (mound - foot).normalized
            };
            return true;
        }

        /// <summary>
        /// Samples every 0.25 along the segment, skipping a and including b. A length of 1 tests 4
        /// points.
        /// </summary>
        private static bool OpenWalk(Vector2 a, Vector2 b, Func<Vector2, bool> blocked)
        {
            if (blocked == null) return true;
            const float step = 0.25f;
            int steps = Mathf.CeilToInt((b - a).magnitude / step);
            for (int n = 1; n <= steps; n++)
                if (blocked(Vector2.Lerp(a, b, (float)n / steps))) return false;
            return true;
        }

        private void Pose(int i, double t, float dt, ref ChickenState c, Vector2 drawn,
                          ref Visit v, DecorSpace space, Func<Vector2, bool> blocked)
        {
            // u is the chicken's position on entry, which later phases treat as home.
            bool gone = !space.Has(v.perch?.Owner);
            var u = c.position;
            bool resting = !c.perched && !c.flapping && !c.away;
            bool running = c.running;
            switch (v.phase)
            {
                case Phase.Walk:
                    if (gone || running) { Release(ref v); v.phase = Phase.Back; goto case Phase.Back; }
                    if (!Foot(ref c, ref v, v.foot, WalkSpeed, dt)) break;
                    v.phase = Phase.Up; v.since = t;
                    // Takeoff uses the rendered position, so the flutter begins where the bird is
                    // drawn.
                    v.foot = drawn;
                    goto case Phase.Up;
                case Phase.Up:
                    // If the perch is lost mid-climb, the chicken descends from the last recorded
                    // v.at and v.height.
                    if (gone) { v.phase = Phase.Down; v.since = t; goto case Phase.Down; }
                    float a = Mathf.Clamp01((float)(t - v.since) / FlutterSeconds(v.top));
                    Flutter(ref c, v.foot, v.perch.Site, 0f, v.top, a);
                    v.at = c.position;
                    v.height = c.height;
                    if (a < 1f) break;
                    // From here on, until is an absolute time.
                    v.phase = Phase.Stay; v.since = t; v.until += t; Landings++;
                    goto case Phase.Stay;
                case Phase.Stay:
                    // The stay ends after until only if LongestWait has also passed, or if the
                    // chicken is resting within HomeNear of the foot with an open path.
                    bool timeUp = t >= v.until && (t >= v.until + LongestWait ||
                                  (resting && (u - v.foot).sqrMagnitude < HomeNear * HomeNear && OpenWalk(v.foot, u, blocked)));
                    if (gone || timeUp || running) { v.phase = Phase.Down; v.since = t; }
                    else
                    {
                        Still(ref c);
                        c.position = v.perch.Site;
                        c.height = v.top;
                        c.perched = true;
                        c.wall = true;
                        // A chicken may sit only after 8 s on the perch and with at least 2 s
                        // left. Whether it sits is drawn once per visit with chance 0.4, keyed on
                        // until.
                        bool sat = t - v.since >= 8.0 && v.until - t >= 2.0;
                        c.sit = sat && Unit(i, (long)v.until, 3092u) < 0.4f ? 1f : 0f;
                        c.drowse = sat ? 1f : 0f;
                        // A standing bird turns a random angle within ±90° of face, redrawn every
                        // 3.5 s.
                        float a2 = c.sit > 0f ? 0f :
                            (Unit(i, (long)Math.Floor(t / 3.5), 3093u) - 0.5f) * 180f;
                        c.forward = Rotate(v.face, a2);
                        break;
                    }
                    goto case Phase.Down;
                case Phase.Down:
                    float f = Mathf.Clamp01((float)(t - v.since) / FlutterSeconds(v.height));
                    Flutter(ref c, v.at, v.foot, v.height, 0f, f);
                    if (f < 1f) break;
                    Release(ref v); v.phase = Phase.Back; v.at = v.foot;
                    break;
                case Phase.Back:
                    // Moves at WalkSpeed or 1.3 times the chicken's current speed, whichever is
                    // larger, toward u.
                    float speed = Mathf.Max(WalkSpeed, c.velocity.magnitude * 1.3f);
                    // Holds still if the next step lands on blocked ground while the current spot
                    // is clear.
                    if (blocked != null && blocked(Vector2.MoveTowards(v.at, u, speed * dt))
                        && !blocked(v.at)) speed = 0f;
                    // Arriving while resting resets the visit to None.
                    if (Foot(ref c, ref v, u, speed, dt) && resting) v = default;
                    break;
            }
        }

        private static void Release(ref Visit v)
        {
            if (v.perch != null) v.perch.Taken = false;
        }

        /// <summary>
        /// For example, a height of 1 gives 1.15 s.
        /// </summary>
        private static float FlutterSeconds(float height) => 0.7f + WalkSpeed * height;

        private static void Still(ref ChickenState c)
        {
            c.velocity = Vector2.zero;
            c.peck = 0f;
            c.scratch = 0f;
            c.crouch = 0f;
            c.running = false;
            c.flapping = false;
        }

        /// <summary>
        /// Writes a ground-walking state and returns true once within 0.03 of the target.
        /// </summary>
        private static bool Foot(ref ChickenState c, ref Visit v, Vector2 to, float speed, float dt)
        {
            var moved = Vector2.MoveTowards(v.at, to, speed * dt);
            var along = to - v.at;
            Still(ref c);
            c.perched = false;
            c.wall = false;
            c.height = 0f;
            c.sit = 0f;
            c.drowse = 0f;
            if (along.sqrMagnitude > 1e-6f)
            {
                c.forward = along.normalized;
                c.velocity = c.forward * speed;
            }
            v.at = moved;
            c.position = moved;
            return (to - moved).sqrMagnitude < 0.0009f;
        }

        private static void Flutter(ref ChickenState c, Vector2 from, Vector2 to,
                                    float fromHeight, float toHeight, float u)
        {
            Still(ref c);
            var along = to - from;
            if (along.sqrMagnitude > 1e-6f) c.forward = along.normalized;
            c.position = Vector2.Lerp(from, to, Mathf.SmoothStep(0f, 1f, u));
            // Height is linear plus an arc 4u(1-u) that peaks at 0.1 + 0.2 times the height
            // change. A climb from 0 to 1 peaks at 0.8 mid-flight.
            c.height = Mathf.Lerp(fromHeight, toHeight, u)
                + (0.1f + 0.2f * Mathf.Abs(toHeight - fromHeight)) * 4f * u * (1f - u);
            c.flapping = true;
            c.perched = false;
            c.wall = false;
            c.sit = 0f;
            c.drowse = 0f;
        }

        private static Vector2 Rotate(Vector2 v, float degrees)
        {
            // Rotates counter-clockwise.
            float r = degrees * Mathf.Deg2Rad, s = Mathf.Sin(r), c = Mathf.Cos(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
    }
}
