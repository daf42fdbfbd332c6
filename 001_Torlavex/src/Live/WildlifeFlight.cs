/*
 * The wildlife's motion as pure functions of time: a creature, its trees and the seconds since the
 * site was entered give its pose, with no frame dependence, so any time can be posed in any order.
 * Time is cut into legs; each leg's spot (a perch or a bloom of one of the creature's trees, or its
 * feeding walk on the ground) is drawn from Pcg hashes of the creature's seed and the leg number. A
 * leg starts with the flight from the last leg's spot and rests for the rest of it. Day activity
 * (ActivityHistory) decides how many legs move: at night the birds stay on their perch. The
 * species are indexed as Wildlife's meshes: birds 0, 1 and 5 to 8, the owl 2, butterflies 3, 4 and
 * 9 to 19, and the nēnē and its gosling 20 and 21.
 */
using System;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Live
{
    public static class WildlifeFlight
    {
        public const int Kinds = 22;
        /// <summary>Wingbeats a second per species.</summary>
        public static readonly float[] BeatHz =
        {
            16f, 15f, 3.5f, 8f, 8f, 14f, 9f, 18f, 13f, 6f, 7f, 7f, 8f, 8f, 9f, 9f, 10f, 10f, 11f, 11f, 4f, 5f,
        };
        /// <summary>The side of one impostor tile per species, in metres.</summary>
        public static readonly float[] TileMeters =
        {
            0.3f, 0.3f, 1.2f, 0.14f, 0.14f, 0.28f, 0.45f, 0.26f, 0.32f, 0.12f, 0.12f, 0.12f, 0.11f, 0.11f,
            0.1f, 0.1f, 0.1f, 0.09f, 0.09f, 0.08f, 1.1f, 0.6f,
        };
        /// <summary>How far a perched creature of each species hunches (negative) over its feet.</summary>
        public static readonly float[] Posture =
        {
            -0.35f, -0.35f, -1f, 0f, 0f, -0.3f, -0.5f, -0.3f, -0.4f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, -0.2f, -0.3f,
        };

        public static bool IsButterfly(uint species) => species == 3 || species == 4 || species >= 9 && species <= 19;
        public static bool IsBird(uint species) => species < Kinds && !IsButterfly(species);
        public static bool IsGoose(uint species) => species == 20 || species == 21;

        /// <summary>The PCG hash of one word.</summary>
        public static uint Pcg(uint v)
        {
            uint state = v * 747796405u + 2891336453u;
            uint word = ((state >> (int)((state >> 28) + 4u)) ^ state) * 277803737u;
            return (word >> 22) ^ word;
        }

        /// <summary>A draw in [0, 1) from a seed and a salt; the same pair always gives the same draw.</summary>
        public static float Rand(uint seed, uint salt) => (Pcg(seed ^ Pcg(salt)) & 0xFFFFFF) / 16777216f;

        /// <summary>The share of a wingbeat one frame spans, which the wing blur is drawn over.</summary>
        public static float Exposure(float rate, float frameSeconds) => Mathf.Clamp01(rate * frameSeconds);

        /// <summary>Two ground slopes (rise over run, within ±1) in one float that holds them exactly.</summary>
        public static float PackGround(float ahead, float right)
        {
            int a = Mathf.RoundToInt((Mathf.Clamp(ahead, -1f, 1f) + 1f) * 1023.5f);
            int r = Mathf.RoundToInt((Mathf.Clamp(right, -1f, 1f) + 1f) * 1023.5f);
            return a * 2048 + r;
        }

        /// <summary>The slopes PackGround packed: ahead in x, right in y.</summary>
        public static Vector2 UnpackGround(float packed)
        {
            int v = Mathf.RoundToInt(packed);
            return new Vector2(v / 2048 / 1023.5f - 1f, v % 2048 / 1023.5f - 1f);
        }

        /// <summary>A plant the creatures use, in Unity space: its crown (w its spread), up to four
        /// perches and two blooms, and two feeding points on the ground with the walk between them.
        /// A point with w = 0 is unset.</summary>
        public struct Tree
        {
            public Vector4 crown;
            public Vector4 perch0, perch1, perch2, perch3;
            public Vector4 bloom0, bloom1;
            public Vector4 ground0, ground1;
            /// <summary>The walk between the feeding points: x is its sideways bend in metres, y its
            /// half width, w 1 once SetWalk has found it open.</summary>
            public Vector4 walk;
        }

        /// <summary>A creature: its species, seed and the trees it uses (tree0 its home, count of them in all).</summary>
        public struct Creature
        {
            public uint tree0, tree1, tree2, tree3;
            public uint count;
            public uint seed;
            public uint species;
            /// <summary>A butterfly's place in its plant's group, which staggers the group's legs.</summary>
            public uint spot;
        }

        /// <summary>A creature's pose: where and which way, its wings and body, and whether it rests.</summary>
        public struct Pose
        {
            public Vector3 position;
            public float yaw, pitch, bank;
            public float wing, flap, phase, rate;
            public float look, nod, tail, fan, flick, crouch, fluff, legs, posture;
            public bool resting;
            public float bob, step, stride;
            public float groundAhead, groundRight;
        }

        /// <summary>One arrival: a flight in from off screen to a perch, a stay and a flight away.</summary>
        public struct ArrivalPlan
        {
            public uint species, seed;
            public Vector3 from, perch, away;
            public float crownRadius;
            public float flightIn, linger, flightOut;
            public float yaw;
            public float Length => flightIn + linger + flightOut;
        }

        /// <summary>The ground the creatures stand and walk on: the drawn ground where there is one,
        /// else the height function, else the feeding points' own heights.</summary>
        public readonly struct Footing
        {
            readonly Func<float, float, float> groundY;
            readonly Vector4 circle;

            public Footing(Func<float, float, float> groundY, Vector4 circle)
            {
                this.groundY = groundY;
                this.circle = circle;
            }

            /// <summary>The ground's height under a point; the point's own height without a world.</summary>
            public float Y(Vector3 at)
            {
                if (groundY == null) return at.y;
                var (x, z) = SiteFrame.FromUnity(at);
                return DrawnGround.Height(x, z, circle) ?? groundY(x, z);
            }
        }

        /// <summary>Day activity (0 at night, 1 in full day) for each of the last samples.Length whole
        /// seconds, so a time just past is posed with the activity it had.</summary>
        public sealed class ActivityHistory
        {
            public readonly float[] samples = new float[128];
            /// <summary>The time of the latest sample, and its activity.</summary>
            public double Latest { get; private set; } = double.NaN;
            public float Current { get; private set; } = 1f;

            public void Record(double now, float activity)
            {
                long second = (long)Math.Floor(now);
                long from = double.IsNaN(Latest) || now < Latest ? second : (long)Math.Floor(Latest) + 1;
                // A gap longer than the ring fills the whole ring.
                from = Math.Max(from, second - samples.Length + 1);
                for (long s = from; s <= second; s++) samples[(int)(((s % samples.Length) + samples.Length) % samples.Length)] = activity;
                Latest = now;
                Current = activity;
            }

            /// <summary>The activity at a time: the current one from the latest sample on, the oldest
            /// kept one before the ring.</summary>
            public float At(double time)
            {
                if (double.IsNaN(Latest) || time >= Latest) return Current;
                long second = (long)Math.Floor(Math.Max(time, Latest - samples.Length + 1));
                return samples[(int)(((second % samples.Length) + samples.Length) % samples.Length)];
            }
        }

        // --- The feeding walk ---------------------------------------------------------------------

        /// <summary>Forgets a tree's feeding points and walk.</summary>
        public static void ClearGround(ref Tree tree)
        {
            tree.ground0 = tree.ground1 = Vector4.zero;
            tree.walk = Vector4.zero;
        }

        public static void CopyGround(in Tree from, ref Tree to)
        {
            to.ground0 = from.ground0;
            to.ground1 = from.ground1;
            to.walk = from.walk;
        }

        /// <summary>Node i (0 to 4 from ground0 to ground1) and j (0 to 2 across) of the walk; the
        /// middle row bends sideways by walk.x, most at its middle.</summary>
        public static Vector3 WalkNode(in Tree t, int i, int j)
        {
            Vector3 a = t.ground0, b = t.ground1;
            float u = i / 4f;
            var along = b - a;
            along.y = 0f;
            var side = along.sqrMagnitude > 1e-8f ? new Vector3(-along.z, 0f, along.x).normalized : Vector3.right;
            float half = t.walk.y > 0f ? t.walk.y : 0.25f;
            return Vector3.Lerp(a, b, u) + side * (t.walk.x * Mathf.Sin(u * Mathf.PI) + (j - 1) * half);
        }

        /// <summary>Finds a walk between the tree's feeding points whose nodes all lie on open
        /// ground: straight first, then bent half a metre or a metre to either side.</summary>
        public static bool SetWalk(ref Tree tree, Func<float, float, bool> open)
        {
            if (tree.ground0.w <= 0f || tree.ground1.w <= 0f) return false;
            foreach (float bend in new[] { 0f, 0.5f, -0.5f, 1f, -1f })
            {
                tree.walk = new Vector4(bend, 0.25f, 0f, 1f);
                bool clear = true;
                for (int i = 0; i < 5 && clear; i++)
                    for (int j = 0; j < 3 && clear; j++)
                    {
                        var (x, z) = SiteFrame.FromUnity(WalkNode(in tree, i, j));
                        clear = open(x, z);
                    }
                if (clear) return true;
            }
            tree.walk = Vector4.zero;
            return false;
        }

        /// <summary>A print of the walk, to tell when it changed: its bend and width to the centimetre.</summary>
        public static int WalkPrint(in Tree tree) =>
            tree.walk.w > 0f ? (int)Pcg((uint)Mathf.RoundToInt(tree.walk.x * 100f) * 65599u + (uint)Mathf.RoundToInt(tree.walk.y * 100f)) : 0;

        // --- Poses --------------------------------------------------------------------------------

        /// <summary>Seconds per leg for birds and for butterflies.</summary>
        public const float BirdLeg = 7f, ButterflyLeg = 5f, GooseLeg = 12f;

        static float Smooth(float u) { u = Mathf.Clamp01(u); return u * u * (3f - 2f * u); }

        static Vector3 Arc(Vector3 from, Vector3 to, float u, float lift)
        {
            var point = Vector3.Lerp(from, to, Smooth(u) * 0.3f + u * 0.7f);
            point.y += lift * Mathf.Sin(u * Mathf.PI);
            return point;
        }

        static Vector3 Point(Vector4 p) => new Vector3(p.x, p.y, p.z);

        /// <summary>One of the creature's trees by its place (0 to count - 1).</summary>
        static ref readonly Tree TreeOf(in Creature c, Tree[] trees, int k)
        {
            uint index = k switch { 1 => c.tree1, 2 => c.tree2, 3 => c.tree3, _ => c.tree0 };
            return ref trees[Math.Min(index, (uint)trees.Length - 1)];
        }

        /// <summary>A resting spot on a tree: one of its set perches (or blooms for a butterfly),
        /// else a point on its crown.</summary>
        static Vector3 SpotOn(in Tree t, bool butterfly, uint draw)
        {
            Span<Vector4> spots = stackalloc Vector4[4];
            int n = 0;
            if (butterfly)
            {
                if (t.bloom0.w > 0) spots[n++] = t.bloom0;
                if (t.bloom1.w > 0) spots[n++] = t.bloom1;
            }
            else
            {
                if (t.perch0.w > 0) spots[n++] = t.perch0;
                if (t.perch1.w > 0) spots[n++] = t.perch1;
                if (t.perch2.w > 0) spots[n++] = t.perch2;
                if (t.perch3.w > 0) spots[n++] = t.perch3;
            }
            if (n > 0) return Point(spots[(int)(draw % (uint)n)]);
            // On the crown's rim, at a drawn bearing.
            float angle = (draw & 0xFFFF) / 65536f * Mathf.PI * 2f;
            float spread = Mathf.Max(0.2f, t.crown.w);
            return Point(t.crown) + new Vector3(Mathf.Cos(angle), 0.3f, Mathf.Sin(angle)) * spread * 0.8f;
        }

        /// <summary>Whether the creature moves in a leg: a day-active leg moves, a night one stays.</summary>
        static bool Moves(in Creature c, long leg, float activity) => Rand(c.seed ^ (uint)leg, 11) < 0.15f + 0.8f * activity;

        /// <summary>Where a leg rests: its tree and spot, or its feeding walk (ground).</summary>
        static (int tree, Vector3 at, bool ground) LegSpot(in Creature c, Tree[] trees, long leg, float activity)
        {
            // A leg that does not move keeps the spot of the last leg that did, up to eight back;
            // a creature still for longer rests at its home spot.
            for (int back = 0; back < 8; back++, leg--)
            {
                if (!Moves(in c, leg, activity)) continue;
                uint draw = Pcg(c.seed + (uint)leg * 2654435761u);
                int k = (int)(draw % Math.Max(1u, Math.Min(c.count, 4u)));
                ref readonly var t = ref TreeOf(in c, trees, k);
                bool butterfly = IsButterfly(c.species);
                bool ground = !butterfly && t.ground0.w > 0 && t.walk.w > 0 && Rand(draw, 12) < 0.3f * activity;
                return (k, ground ? Point(t.ground0) : SpotOn(in t, butterfly, Pcg(draw)), ground);
            }
            return (0, SpotOn(in TreeOf(in c, trees, 0), IsButterfly(c.species), c.seed), false);
        }

        /// <summary>A creature's pose at a time.</summary>
        public static Pose Evaluate(Creature creature, Tree[] trees, float time, ActivityHistory history, Footing footing)
        {
            float activity = history?.At(time) ?? 1f;
            bool butterfly = IsButterfly(creature.species), goose = IsGoose(creature.species);
            float legSeconds = butterfly ? ButterflyLeg : goose ? GooseLeg : BirdLeg;
            int kind = (int)Math.Min(creature.species, Kinds - 1);
            float rate = BeatHz[kind];
            // Each creature's legs are offset by its seed (and a butterfly's place in its group),
            // so a tree's creatures do not all leave at once.
            float offset = Rand(creature.seed, 5) * legSeconds + creature.spot * 0.37f;
            float shifted = time + offset;
            long leg = (long)Math.Floor(shifted / legSeconds);
            float local = shifted - leg * legSeconds;
            var pose = new Pose { rate = rate, phase = time * rate };
            if (goose) return Graze(in creature, trees, leg, local, legSeconds, footing, ref pose);

            var (_, from, fromGround) = LegSpot(in creature, trees, leg - 1, activity);
            var (toTree, to, toGround) = LegSpot(in creature, trees, leg, activity);
            float distance = Vector3.Distance(from, to);
            float speed = butterfly ? 1.6f : 6f;
            float flight = distance < 0.05f ? 0f : Mathf.Clamp(distance / speed, butterfly ? 1.2f : 0.6f, legSeconds * 0.6f);
            uint legSeed = creature.seed ^ Pcg((uint)leg);

            if (local < flight)
            {
                float u = local / flight;
                float lift = butterfly ? 0.4f + 0.3f * Rand(legSeed, 21) : Mathf.Min(1.5f, distance * 0.15f) + 0.2f;
                pose.position = Arc(from, to, u, lift);
                if (butterfly)
                {
                    // A butterfly's path wanders up, down and sideways about the arc.
                    float w = time * (2.1f + Rand(legSeed, 22));
                    pose.position += new Vector3(Mathf.Sin(w * 1.3f), 0.6f * Mathf.Sin(w * 2.2f), Mathf.Cos(w * 0.9f)) * (0.25f * Mathf.Sin(u * Mathf.PI));
                }
                var ahead = Arc(from, to, Mathf.Min(1f, u + 0.02f), lift) - Arc(from, to, Mathf.Max(0f, u - 0.02f), lift);
                Head(ahead, ref pose);
                pose.flap = butterfly ? 1f
                    // Small birds bound: bursts of beats with the wings folded between them.
                    : (local + Rand(legSeed, 23)) % 0.9f < 0.6f || local < 0.4f || flight - local < 0.3f ? 1f : 0f;
                pose.wing = pose.flap > 0 ? 1f : 0.2f;
                pose.bank = 0.15f * Mathf.Sin(time * 1.7f + legSeed % 7);
                // Legs hang after takeoff and reach for the landing.
                float hi = Mathf.Clamp01((local - (flight - 0.3f)) / 0.25f);
                pose.legs = Mathf.Max(1f - Mathf.Clamp01(local / 0.2f), hi);
                pose.pitch = -0.6f * Smooth(hi);
                pose.fan = 0.2f + 0.6f * hi;
                return pose;
            }

            float rest = local - flight;
            if (toGround)
            {
                ref readonly var t = ref TreeOf(in creature, trees, toTree);
                return Walk(in t, legSeed, rest, legSeconds - flight, footing, ref pose);
            }
            // Perched: at rest, glancing about now and then, more fluffed at night.
            pose.position = to;
            pose.resting = true;
            pose.flap = 0f;
            pose.wing = butterfly ? 0.5f + 0.5f * Mathf.Sin(time * (1.1f + Rand(legSeed, 24))) : 1f;
            pose.legs = 1f;
            pose.posture = Posture[kind];
            pose.fluff = 0.15f + 0.5f * (1f - activity);
            long glance = (long)Math.Floor(rest / 1.3f);
            uint look = Pcg(legSeed + (uint)glance);
            pose.yaw = (Rand(legSeed, 25) * 2f - 1f) * Mathf.PI + (Rand(look, 26) - 0.5f) * 1.2f;
            pose.look = (Rand(look, 27) - 0.5f) * 1.4f;
            pose.nod = Rand(look, 28) < 0.2f ? 0.5f : 0f;
            pose.tail = 0.12f;
            pose.flick = Rand(look, 29) < 0.15f ? Mathf.Sin(Mathf.Clamp01((rest % 1.3f) / 0.3f) * Mathf.PI) : 0f;
            return pose;
        }

        /// <summary>A bird on its feeding walk: from ground0 along the walk to ground1 and back,
        /// pecking now and then, its feet on the ground.</summary>
        static Pose Walk(in Tree t, uint seed, float rest, float length, Footing footing, ref Pose pose)
        {
            const float Pace = 0.35f;
            float walkLength = 0f;
            for (int i = 0; i < 4; i++) walkLength += Vector3.Distance(WalkNode(in t, i, 1), WalkNode(in t, i + 1, 1));
            float there = Mathf.Max(0.1f, walkLength / Pace);
            // Out along the walk, then back, pausing to peck in the middle.
            float s = rest % (2f * there + 2f);
            float u = s < there ? s / there : s < there + 2f ? 1f : 1f - (s - there - 2f) / there;
            bool walking = s < there || s >= there + 2f;
            float f = Mathf.Clamp01(u) * 4f;
            int i0 = Mathf.Min(3, (int)f);
            var p = Vector3.Lerp(WalkNode(in t, i0, 1), WalkNode(in t, i0 + 1, 1), f - i0);
            var dir = WalkNode(in t, i0 + 1, 1) - WalkNode(in t, i0, 1);
            if (s >= there + 2f) dir = -dir;
            p.y = footing.Y(p);
            pose.position = p;
            Head(dir, ref pose);
            pose.pitch = 0f;
            pose.resting = true;
            pose.legs = 1f;
            pose.wing = 1f;
            pose.flap = 0f;
            pose.stride = walking ? 0.06f : 0f;
            pose.step = walking ? rest * 4f % 1f : 0f;
            pose.bob = walking ? Mathf.Abs(Mathf.Sin(rest * 4f * Mathf.PI)) * 0.01f : 0f;
            pose.crouch = !walking ? Mathf.Max(0f, Mathf.Sin(rest * 5f + seed % 11)) : 0f;
            Slopes(p, dir, footing, ref pose);
            return pose;
        }

        /// <summary>A goose grazes around its home tree's feeding ground (or under its crown): a slow
        /// walk to a drawn point, then grazing there for the rest of the leg.</summary>
        static Pose Graze(in Creature c, Tree[] trees, long leg, float local, float legSeconds, Footing footing, ref Pose pose)
        {
            ref readonly var t = ref TreeOf(in c, trees, 0);
            var centre = t.ground0.w > 0 ? Point(t.ground0) : Point(t.crown);
            uint seed = c.seed;
            Vector3 Spot(long l)
            {
                uint d = Pcg(seed + (uint)l * 40503u);
                float angle = Rand(d, 31) * Mathf.PI * 2f, reach = 1f + 3f * Rand(d, 32);
                return centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach;
            }
            var from = Spot(leg - 1);
            var to = Spot(leg);
            float walk = Mathf.Min(legSeconds * 0.5f, Vector3.Distance(from, to) / 0.5f);
            bool walking = local < walk;
            var p = walking ? Vector3.Lerp(from, to, local / Mathf.Max(walk, 1e-3f)) : to;
            p.y = footing.Y(p);
            var dir = to - from;
            pose.position = p;
            Head(walking ? dir : new Vector3(Mathf.Sin(leg), 0f, Mathf.Cos(leg)), ref pose);
            pose.pitch = 0f;
            pose.resting = true;
            pose.legs = 1f;
            pose.wing = 1f;
            pose.posture = Posture[(int)Math.Min(c.species, Kinds - 1)];
            pose.stride = walking ? 0.2f : 0f;
            pose.step = walking ? local * 1.5f % 1f : 0f;
            pose.crouch = walking ? 0f : 0.5f + 0.5f * Mathf.Sin(local * 0.8f);
            Slopes(p, dir, footing, ref pose);
            return pose;
        }

        /// <summary>The ground's rise ahead of and to the right of a standing creature.</summary>
        static void Slopes(Vector3 p, Vector3 dir, Footing footing, ref Pose pose)
        {
            dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.forward;
            var right = new Vector3(dir.z, 0f, -dir.x);
            const float Run = 0.1f;
            pose.groundAhead = (footing.Y(p + dir * Run) - footing.Y(p - dir * Run)) / (2f * Run);
            pose.groundRight = (footing.Y(p + right * Run) - footing.Y(p - right * Run)) / (2f * Run);
        }

        /// <summary>Turns the pose along a direction of travel: yaw about up, pitch with the climb.</summary>
        static void Head(Vector3 velocity, ref Pose pose)
        {
            var flat = new Vector2(velocity.x, velocity.z);
            if (flat.sqrMagnitude > 1e-10f) pose.yaw = Mathf.Atan2(velocity.x, velocity.z);
            pose.pitch = -Mathf.Atan2(velocity.y, Mathf.Max(flat.magnitude, 1e-5f)) * 0.5f;
        }

        /// <summary>An arrival's pose at an age: flying in from its start to the perch, perched for
        /// its stay, then flying away.</summary>
        public static Pose Arrival(ArrivalPlan plan, float age)
        {
            int kind = (int)Math.Min(plan.species, Kinds - 1);
            bool bird = IsBird(plan.species);
            var pose = new Pose { rate = BeatHz[kind], phase = age * BeatHz[kind] };
            float stay = plan.flightIn + plan.linger;
            if (age < plan.flightIn || age >= stay)
            {
                bool inbound = age < plan.flightIn;
                var (from, to, length, local) = inbound
                    ? (plan.from, plan.perch, plan.flightIn, age)
                    : (plan.perch, plan.away, plan.flightOut, age - stay);
                float u = Mathf.Clamp01(local / Mathf.Max(length, 1e-3f));
                float lift = bird ? 1.5f : 0.5f;
                pose.position = Arc(from, to, u, inbound ? -lift : lift);
                if (!bird)
                {
                    float w = age * 2.4f;
                    pose.position += new Vector3(Mathf.Sin(w * 1.3f), 0.5f * Mathf.Sin(w * 2.1f), Mathf.Cos(w)) * (0.3f * Mathf.Sin(u * Mathf.PI));
                }
                Head(Arc(from, to, Mathf.Min(1f, u + 0.02f), inbound ? -lift : lift) - Arc(from, to, Mathf.Max(0f, u - 0.02f), inbound ? -lift : lift), ref pose);
                pose.flap = 1f;
                pose.wing = 1f;
                // The legs reach for the perch over the last 0.3 s in and hang for 0.2 s out.
                float hi = inbound ? Mathf.Clamp01((local - (length - 0.3f)) / 0.25f) : 1f - Mathf.Clamp01(local / 0.2f);
                pose.legs = hi;
                pose.fan = 0.2f + 0.6f * hi;
                return pose;
            }
            float rest = age - plan.flightIn;
            pose.position = plan.perch;
            pose.resting = true;
            pose.legs = 1f;
            pose.wing = bird ? 1f : 0.5f + 0.5f * Mathf.Sin(rest * 1.3f);
            pose.posture = Posture[kind];
            pose.fluff = 0.15f;
            uint look = Pcg(plan.seed + (uint)Mathf.FloorToInt(rest / 1.5f));
            pose.yaw = plan.yaw + (Rand(look, 26) - 0.5f) * 1.2f;
            pose.look = (Rand(look, 27) - 0.5f) * 1.4f;
            return pose;
        }
    }
}
