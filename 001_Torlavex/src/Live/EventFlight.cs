/*
 * Turns a plan and a time into the position and pose of each animal in four scripted events, so
 * any moment can be sampled in any order without stored state. A swarm orbits in chasing pairs,
 * settles on flowers and leaves; a lone bird circles and flies off; a dancer spirals up to a
 * hovering clap display while its mate rings it; a goose family walks out and grazes. Every random
 * choice comes from the plan's seed through Rand with a fixed salt. Pose methods take velocity as
 * a finite difference of the position methods. Family precomputes the geese's walks and calls
 * once, and FamilyPose reads them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>Scripted flights for big wildlife events: a swarm that chases and settles on flowers,
    /// a bird that circles and leaves, a display dance with clap bursts, and a goose family walking
    /// out to graze. Every pose is a pure function of the plan and the time.</summary>
    public static class EventFlight
    {
        /// <summary>
        /// Swarm timeline in seconds: takeoffs are spread over StartSpread, the chase runs to about
        /// SwarmChase + StartSpread, landing eases over SwarmSettle, and each insect leaves at its
        /// StayEnd and is drawn for SwarmLeave more.
        /// </summary>
        public const float SwarmRise = 2.5f;
        public const float StartSpread = 3f;
        public const float SwarmChase = 40f;
        public const float SwarmSettle = 7f;
        public const float SwarmStay = 30f;
        public const float SwarmLeave = 12f;
        public const float SwarmMoment = SwarmChase + 10f;
        /// <summary>
        /// Linear orbit speed: Chase turns at ChaseSpeed / radius rad/s, and CircleLoopSeconds
        /// divides a circumference by it, so wider circles take longer rather than flying faster.
        /// </summary>
        public const float ChaseSpeed = 1.4f;
        public const float CircleRest = 0.6f;
        public const float CircleRise = 1.5f;
        public const float CircleLeave = 8f;
        public const int CircleLoops = 2;
        /// <summary>
        /// Dance timeline: the dancer joins its spiral by DanceJoin, climbs until DanceClimbEnd,
        /// hovers and claps until DanceDisplayEnd, swoops until DanceSwoopEnd and then leaves.
        /// </summary>
        public const float DanceJoin = 3f;
        public const float DanceClimbEnd = 11f;
        public const float DanceDisplayEnd = 33f;
        public const float DanceSwoopEnd = 37f;
        public const float DanceMoment = 45f;
        public const float DanceHeight = 20f;
        public const float ClapSeconds = 1.2f;
        /// <summary>
        /// Burst start times, each lasting ClapSeconds; Spiral dips the dancer's height at each
        /// one, and Clapping and ClapTimes read the same table.
        /// </summary>
        public static readonly float[] ClapBursts = { 13f, 18f, 23.5f, 28.5f };
        public static readonly (float t, int bird)[] DanceCalls = { (6f, 1), (10.5f, 0), (32.2f, 0) };
        public const float ClapHz = 5f;
        /// <summary>
        /// Swarm and circle exits move at LeaveSpeed * 0.26 along a normalised direction, while the
        /// dance exits multiply plan.away as given, so the length of that vector scales their
        /// speed.
        /// </summary>
        public const float LeaveSpeed = 7f;
        public const float DanceMaxLength = 80f;
        /// <summary>
        /// Target beat rate while hovering; HoverIn and HoverOut are the ramp seconds into and out
        /// of it, and SwoopFold and SwoopResume are the ramps around the swoop.
        /// </summary>
        public const float HoverHz = 5.5f;
        const float HoverIn = 0.8f;
        const float HoverOut = 0.5f;
        const float SwoopFold = 0.4f;
        const float SwoopResume = 0.4f;
        /// <summary>
        /// Walking speeds in units per second: FamilyWalk for the walk out of the shelter, the
        /// slower pair for the shuffles while grazing.
        /// </summary>
        public const float FamilyWalk = 0.2f;
        public const float GrazeWalkAdult = 0.09f;
        public const float GrazeWalkGosling = 0.12f;
        public const float FamilyMoment = 60f;
        public const float FamilyHorizon = 1200f;
        public const float GanderScale = 1.05f;
        public const float GooseScale = 0.95f;
        /// <summary>
        /// Seconds added to every walk so Travel has room to speed up and slow down.
        /// </summary>
        const float WalkRamp = 0.4f;
        /// <summary>
        /// Step lengths of species 20 and 21, the same codes FamilyPlan.Species returns, so
        /// FamilyPose counts steps against the right mesh.
        /// </summary>
        public static readonly float AdultStep = WildlifeMeshes.GooseOf(20).step;
        public static readonly float GoslingStep = WildlifeMeshes.GooseOf(21).step;

        /// <summary>
        /// Cubic ease 3u² − 2u³ with zero slope at both ends: 0 → 0, 0.5 → 0.5, 1 → 1. Callers
        /// saturate u first.
        /// </summary>
        static float Smooth(float u) { return u * u * (3f - 2f * u); }
        static float Saturate(float v) { return v < 0 ? 0 : v > 1 ? 1 : v; }
        /// <summary>
        /// All randomness goes through a seed and a salt, so the same plan always gives the same
        /// pose at the same time; each distinct salt gives a separate draw.
        /// </summary>
        static float Rand(uint seed, uint salt) { return WildlifeFlight.Rand(seed, salt); }

        /// <summary>
        /// starts and flowers are parallel per-insect arrays indexed by i; Count comes from starts,
        /// so flowers must be at least as long. centre and radius set the chase orbit, away the
        /// exit direction.
        /// </summary>
        public struct SwarmPlan
        {
            public uint seed; public Vector3[] starts; public Vector3[] flowers;
            public Vector3 centre; public float radius; public Vector3 away;
            public int Count => starts?.Length ?? 0;
        }

        /// <summary>
        /// One bird: it rests at start, orbits centre at about radius, then leaves along away.
        /// </summary>
        public struct CirclePlan
        {
            public uint seed;
            public Vector3 start;
            public Vector3 centre;
            public float radius;
            public Vector3 away;
        }

        /// <summary>
        /// Bird 0, the dancer, arrives from dancerFrom still carrying dancerVelocity; bird 1, the
        /// mate, flies in from mateFrom. spot is the centre of both circles and away is the exit
        /// direction.
        /// </summary>
        public struct DancePlan
        {
            public uint seed;
            public Vector3 spot;
            public Vector3 dancerFrom;
            public Vector3 dancerVelocity;
            public Vector3 mateFrom;
            public Vector3 away;
        }

        /// <summary>
        /// One walk along a polyline: lengths holds cumulative distances with lengths[0] = 0, leave
        /// and arrive bound it in time, before is the distance walked in all earlier moves, and nod
        /// is the head posture while walking.
        /// </summary>
        public sealed class FamilyMove
        {
            public Vector3[] points;
            public float[] lengths;
            public float leave;
            public float arrive;
            public float before;
            public float nod;
            public float Length => lengths[lengths.Length - 1];
        }

        /// <summary>
        /// Built only by Family. moves[bird] lists each bird's walks in time order; calls and peeps
        /// are (time, bird) pairs sorted by time.
        /// </summary>
        public sealed class FamilyPlan
        {
            public uint seed;
            public Vector3 shelter;
            public Vector3 graze;
            public float crown;
            public int goslings;
            public float outAt;
            public FamilyMove[][] moves;
            public float[] scales;
            public (float, int)[] calls;
            public (float, int)[] peeps;
            /// <summary>
            /// Bird 0 is the gander, birds 1..goslings are goslings and the last index is the
            /// goose.
            /// </summary>
            public int Count => goslings + 2;
            public bool IsGosling(int bird) { return bird > 0 && bird <= goslings; }
            public uint Species(int bird) { return IsGosling(bird) ? 21u : 20u; }
        }

        /// <summary>
        /// Eases from before to after across [start, start + seconds]; earlier times return before,
        /// later ones return after exactly.
        /// </summary>
        static Vector3 Blend(Vector3 before, Vector3 after, float t, float start, float seconds)
        {
            return Vector3.Lerp(before, after, Smooth(Saturate((t - start) / seconds)));
        }

        // ---------------------------------------------------------------- swarm

        public static float SwarmLength(in SwarmPlan plan)
        {
            // The last insect stays longest, so its StayEnd plus the exit time bounds the whole
            // event: with any count above one, 52 + 30 + 12 = 94 s.
            return StayEnd(in plan, plan.Count - 1) + SwarmLeave;
        }

        /// <summary>
        /// Spreads takeoffs by index across StartSpread with jitter: Count 5 and i = 4 gives 3 s ×
        /// (0.7 + 0.3·Rand). A single insect starts at once.
        /// </summary>
        static float Delay(in SwarmPlan plan, int i)
        {
            if (plan.Count <= 1) return 0f;
            return StartSpread * i / (plan.Count - 1) * (0.7f + 0.3f * Rand(plan.seed, (uint)(40 + i)));
        }

        /// <summary>
        /// About 43 s plus up to 1.2 × Rand, per insect, so landings do not all start together.
        /// </summary>
        static float ChaseEnd(in SwarmPlan plan, int i)
        {
            return SwarmChase + StartSpread + 1.2f * Rand(plan.seed, (uint)(41 + i));
        }

        static float SettleEnd(in SwarmPlan plan, int i)
        {
            return ChaseEnd(in plan, i) + SwarmSettle;
        }

        /// <summary>
        /// Stays end in index order with no randomness: with Count 5, i = 0 ends at 52 + 15 = 67 s
        /// and i = 4 at 82 s, both well after any SettleEnd.
        /// </summary>
        static float StayEnd(in SwarmPlan plan, int i)
        {
            float share = plan.Count > 1 ? 0.5f + 0.5f * i / (plan.Count - 1) : 1f;
            return 52f + SwarmStay * share;
        }

        /// <summary>
        /// Orbit position during the chase. Insects 2k and 2k+1 share a seed, so they fly the same
        /// wobbling orbit.
        /// </summary>
        static Vector3 Chase(in SwarmPlan plan, int i, float t)
        {
            uint pair = (uint)(i / 2);
            uint seed = plan.seed ^ pair * 2654435769u;
            // The odd member replays the even one's path delayed by this lag, so it appears to
            // chase it.
            float lag = (i & 1) == 0 ? 0f : 0.45f + 0.25f * Rand(seed, 7u);
            float local = t - lag;
            // The floor keeps the angular rate ChaseSpeed / radius at or below 1.75 rad/s when the
            // plan radius is small.
            float radius = Mathf.Max(0.8f, plan.radius * (0.55f + 0.45f * Rand(seed, 1u)));
            float turn = (Rand(seed, 2u) < 0.5f ? 1f : -1f) * ChaseSpeed / radius;
            float angle = Rand(seed, 3u) * 6.2831855f + turn * local + 0.4f * Mathf.Sin(0.9f * local + Rand(seed, 4u) * 6.28f);
            float reach = radius * (1f + 0.25f * Mathf.Sin(0.53f * local + Rand(seed, 5u) * 6.28f));
            float height = 0.5f + 0.9f * Rand(seed, 6u) + 0.45f * Mathf.Sin(0.77f * local + Rand(seed, 8u) * 6.28f) + 0.2f * Mathf.Sin(2.1f * local);
            Vector3 p = plan.centre + new Vector3(Mathf.Cos(angle) * reach, height, Mathf.Sin(angle) * reach);
            // Small fast jitter; seed modulo small primes shifts its phases per pair.
            p += 0.1f * new Vector3(Mathf.Sin(5.3f * local + seed % 7u), 0.7f * Mathf.Sin(4.1f * local + seed % 5u), Mathf.Cos(5.9f * local + seed % 3u));
            // The chaser also spins in a small loop around the shared path, using absolute t
            // rather than the lagged time.
            if ((i & 1) == 1)
            {
                float spin = 7.5f + 2f * Rand(seed, 9u);
                p += 0.2f * new Vector3(Mathf.Cos(spin * t), 0.6f * Mathf.Sin(spin * 0.8f * t), Mathf.Sin(spin * t));
            }
            return p;
        }

        /// <summary>
        /// Phases by time: parked at start until its delay, rising into the chase, easing onto its
        /// flower, then flying off from StayEnd.
        /// </summary>
        public static Vector3 SwarmPosition(in SwarmPlan plan, int i, float t)
        {
            Vector3 start = plan.starts[i];
            Vector3 flower = plan.flowers[i];
            float delay = Delay(in plan, i);
            if (t <= delay) return start;
            float chaseEnd = ChaseEnd(in plan, i);
            float stayEnd = StayEnd(in plan, i);
            if (t < chaseEnd)
                return Blend(start + Vector3.up * (0.5f * Saturate((t - delay) / SwarmRise)), Chase(in plan, i, t), t, delay, SwarmRise);
            if (t < stayEnd)
                return Blend(Chase(in plan, i, t), flower, t, chaseEnd, SwarmSettle);
            // Exit speed is 7 × 0.26 = 1.82 units/s along away tilted upward; a zero away still
            // climbs straight up.
            Vector3 gone = flower + (plan.away + Vector3.up * 0.6f).normalized * (LeaveSpeed * 0.26f * (t - stayEnd));
            gone += 0.1f * new Vector3(Mathf.Sin(5.3f * t), 0.7f * Mathf.Sin(4.1f * t), Mathf.Cos(5.9f * t));
            return Blend(flower, gone, t, stayEnd, SwarmRise);
        }

        /// <summary>
        /// True before takeoff and while sitting on the flower; the settle blend itself counts as
        /// flight.
        /// </summary>
        public static bool SwarmResting(in SwarmPlan plan, int i, float t)
        {
            return t <= Delay(in plan, i) || (t >= SettleEnd(in plan, i) && t < StayEnd(in plan, i));
        }

        /// <summary>
        /// Resting poses slowly open and close the wings; flying poses come from BlueInFlight.
        /// </summary>
        public static WildlifeFlight.Pose SwarmPose(in SwarmPlan plan, int i, float t)
        {
            WildlifeFlight.Pose pose = new WildlifeFlight.Pose { rate = WildlifeFlight.BeatHz[4], position = SwarmPosition(in plan, i, t) };
            uint seed = plan.seed ^ ((uint)i * 0x85EBCA6Bu);
            float delay = Delay(in plan, i);
            float settled = SettleEnd(in plan, i);
            if (SwarmResting(in plan, i, t))
            {
                bool before = t <= delay;
                // Before takeoff the wave runs on t offset by up to 10 × Rand so waiting insects
                // are out of step; after landing it restarts at zero.
                float local = before ? t + 10f * Rand(seed, 1u) : t - settled;
                float period = 3.2f + 1.5f * Rand(seed, 2u);
                float wave = 0.5f + 0.5f * Mathf.Sin(local * 6.2831855f / period + Rand(seed, 3u) * 6.28f);
                // The wave maps to a spread between 0.55 and 1.45.
                float open = 1.45f - 0.9f * Smooth(Saturate(wave * 1.6f - 0.6f));
                // After landing the wing eases from 0.5, the value BlueInFlight gives when edges
                // is 0, so touchdown shows no jump.
                pose.wing = before ? open : Mathf.Lerp(0.5f, open, Smooth(Saturate(local / 0.3f)));
                pose.yaw = Rand(seed, before ? 4u : 5u) * 6.2831855f + Mathf.Sin(local * 0.7f) * 0.3f;
                pose.resting = true;
                return pose;
            }
            float flying = t - delay;
            // Ramps glides in over 0.4 s after takeoff and out over the 0.4 s before landing;
            // after SettleEnd, while leaving, it stays 1.
            float edges = Saturate(flying / 0.4f) * (t < settled ? Saturate((settled - t) / 0.4f) : 1f);
            // Heading comes from the position 0.04 s ahead minus 0.04 s behind.
            BlueInFlight(ref pose, SwarmPosition(in plan, i, t + 0.04f) - SwarmPosition(in plan, i, t - 0.04f), t, flying, edges, seed);
            return pose;
        }

        /// <summary>
        /// Flight pose from a motion vector. yaw is set only when there is horizontal motion.
        /// </summary>
        static void BlueInFlight(ref WildlifeFlight.Pose pose, Vector3 ahead, float t, float flying, float edges, uint seed)
        {
            float beat = WildlifeFlight.BeatHz[4];
            Vector2 flat = new Vector2(ahead.x, ahead.z);
            if (flat.sqrMagnitude > 1e-10f)
                pose.yaw = Mathf.Atan2(ahead.x, ahead.z);
            // Pitch is half the climb angle, clamped to ±0.6 rad, plus a 0.2 rad bob.
            pose.pitch = Mathf.Clamp(-Mathf.Atan2(ahead.y, flat.magnitude + 0.0001f) * 0.5f, -0.6f, 0.6f) + 0.2f * Mathf.Sin(t * 5.3f);
            float offset = Rand(seed, 6u) * 6.2831855f;
            // Phase is the time integral of rate: integrating beat × (1 + 0.2 sin(1.7f + offset))
            // gives the 0.2 / 1.7 cosine term, so the wing cycle stays continuous while the rate
            // wobbles.
            pose.phase = beat * (flying - 0.11764706f * (Mathf.Cos(1.7f * flying + offset) - Mathf.Cos(offset)));
            pose.rate = beat * (1f + 0.2f * Mathf.Sin(1.7f * flying + offset));
            // Glides happen only while the sine exceeds 0.75, so they are short and occasional,
            // and edges blocks them near takeoff and landing.
            float glide = Smooth(Saturate((Mathf.Sin(flying * 2.3f + Rand(seed, 7u) * 6.2831855f) - 0.75f) / 0.25f)) * edges;
            pose.flap = 1f - glide;
            pose.wing = Mathf.Lerp(0.5f, 0.12f, glide);
        }

        /// <summary>
        /// True until the exit time has run out, including before takeoff.
        /// </summary>
        public static bool SwarmOut(in SwarmPlan plan, int i, float t)
        {
            return t < StayEnd(in plan, i) + SwarmLeave;
        }

        // ---------------------------------------------------------------- circle

        public static float CircleLoopSeconds(in CirclePlan plan)
        {
            // One orbit's duration: radius 2 gives 2π × 2 / 1.4 ≈ 8.98 s.
            return 6.2831855f * plan.radius / ChaseSpeed;
        }

        public static float CircleEnd(in CirclePlan plan)
        {
            // Rest, then 0.75 s of lift, then CircleLoops loops: with radius 2, 1.35 + 17.95 ≈
            // 19.3 s, and CircleLength adds 8 s to about 27.3 s.
            return CircleRest + 0.75f + CircleLoops * CircleLoopSeconds(in plan);
        }

        public static float CircleLength(in CirclePlan plan)
        {
            return CircleEnd(in plan) + CircleLeave;
        }

        static Vector3 Loop(in CirclePlan plan, float t)
        {
            uint seed = plan.seed;
            float turn = Rand(seed, 1u) < 0.5f ? 1f : -1f;
            Vector3 from = plan.start - plan.centre;
            // local is zero at CircleRest + 0.75, and the angle starts at the start point's
            // bearing from centre, so the loop begins beside where the bird rose.
            float local = t - CircleRest - 0.75f;
            float angle = Mathf.Atan2(from.z, from.x) + turn * local * 2f * 3.1415927f / CircleLoopSeconds(in plan);
            float reach = plan.radius * (1f + 0.12f * Mathf.Sin(1.9f * local + Rand(seed, 2u) * 6.28f));
            float height = 0.2f * Mathf.Sin(1.3f * local + Rand(seed, 3u) * 6.28f) + 0.08f * Mathf.Sin(3.1f * local);
            return plan.centre + new Vector3(Mathf.Cos(angle) * reach, height, Mathf.Sin(angle) * reach)
                + 0.08f * new Vector3(Mathf.Sin(5.3f * t + seed % 7u), 0.7f * Mathf.Sin(4.1f * t + seed % 5u), Mathf.Cos(5.9f * t + seed % 3u));
        }

        public static Vector3 CirclePosition(in CirclePlan plan, float t)
        {
            // Before CircleRest the bird sits at start.
            if (t <= CircleRest) return plan.start;
            float end = CircleEnd(in plan);
            if (t < end)
                return Blend(plan.start + Vector3.up * (0.3f * Saturate((t - CircleRest) / CircleRise)), Loop(in plan, t), t, CircleRest, CircleRise);
            // The exit starts from the orbit point at CircleEnd and moves at 1.82 units/s, the
            // same as the swarm.
            Vector3 gone = Loop(in plan, end) + (plan.away + Vector3.up * 0.6f).normalized * (LeaveSpeed * 0.26f * (t - end));
            gone += 0.1f * new Vector3(Mathf.Sin(5.3f * t), 0.7f * Mathf.Sin(4.1f * t), Mathf.Cos(5.9f * t));
            // Blends from the still-running orbit to the exit over 2 s so the turn away is
            // gradual.
            return Blend(Loop(in plan, t), gone, t, end, 2f);
        }

        public static WildlifeFlight.Pose CirclePose(in CirclePlan plan, float t)
        {
            WildlifeFlight.Pose pose = new WildlifeFlight.Pose { rate = WildlifeFlight.BeatHz[4], position = CirclePosition(in plan, t) };
            if (t <= CircleRest)
            {
                // 1.45 is the widest spread of the swarm's resting wave.
                pose.wing = 1.45f;
                pose.yaw = Rand(plan.seed, 4u) * 6.2831855f;
                pose.resting = true;
                return pose;
            }
            float flying = t - CircleRest;
            BlueInFlight(ref pose, CirclePosition(in plan, t + 0.04f) - CirclePosition(in plan, t - 0.04f), t, flying, Saturate(flying / 0.4f), plan.seed);
            return pose;
        }

        // ---------------------------------------------------------------- dance

        static Vector3 LeaveStart(in DancePlan plan)
        {
            // Point the dance exits pass through, 6 × away out and 3 up from spot.
            return plan.spot + plan.away * 6f + Vector3.up * 3f;
        }

        /// <summary>
        /// Exit path, advancing from LeaveStart from DanceSwoopEnd on; side offsets the bird across
        /// the away line and shifts the phase of its bob.
        /// </summary>
        static Vector3 Leaving(in DancePlan plan, float t, float side)
        {
            return LeaveStart(in plan) + plan.away * (LeaveSpeed * (t - DanceSwoopEnd))
                + Vector3.Cross(Vector3.up, plan.away) * side
                + Vector3.up * (0.6f * Mathf.Sin(0.8f * t + side));
        }

        /// <summary>
        /// Display circle around spot. Between DanceJoin and DanceClimbEnd the radius narrows from
        /// 8 to 5 and the height rises from 5 to DanceHeight.
        /// </summary>
        static Vector3 Spiral(in DancePlan plan, float t)
        {
            float start = Rand(plan.seed, 1u) * 6.2831855f;
            float turn = Rand(plan.seed, 2u) < 0.5f ? 1f : -1f;
            float climb = Smooth(Saturate((t - DanceJoin) / (DanceClimbEnd - DanceJoin)));
            float reach = Mathf.Lerp(8f, 5f, climb);
            // Turns at 0.55 rad/s, slowing to 0.15 rad/s once the climb ends.
            float angle = start + turn * (0.55f * (t - DanceJoin) - 0.4f * Mathf.Max(0f, t - DanceClimbEnd));
            float height = Mathf.Lerp(5f, DanceHeight, climb);
            // Each clap burst dips the height for 2.7 s, about 1.2 units at its deepest; bursts
            // are at least 4.5 s apart so dips never overlap.
            foreach (float burst in ClapBursts)
            {
                float u = (t - burst) / 2.7f;
                if (u > 0f && u < 1f)
                    height -= 1.6f * Mathf.Sin(u * 3.1415927f) * (1f - u * 0.5f);
            }
            height += 0.8f * Mathf.Sin(0.6f * t);
            return plan.spot + new Vector3(Mathf.Cos(angle) * reach, height, Mathf.Sin(angle) * reach);
        }

        /// <summary>
        /// The dancer arrives, spirals, swoops toward LeaveStart, then exits.
        /// </summary>
        static Vector3 DancerPosition(in DancePlan plan, float t)
        {
            float joined = Mathf.Min(t, DanceJoin);
            // Displacement v(j − j²/6) has rate v(1 − j/3), so the incoming velocity fades to zero
            // at DanceJoin (1.5 v travelled) while the blend hands over to the spiral.
            Vector3 p = Blend(plan.dancerFrom + plan.dancerVelocity * (joined - joined * joined / 6f), Spiral(in plan, t), t, 0f, DanceJoin);
            if (t < DanceDisplayEnd) return p;
            Vector3 leaveStart = LeaveStart(in plan);
            // The swoop target slides along away and reaches LeaveStart exactly at DanceSwoopEnd,
            // so Leaving continues from it.
            Vector3 swoop = Vector3.Lerp(Spiral(in plan, DanceDisplayEnd),
                leaveStart - plan.away * (LeaveSpeed * (DanceSwoopEnd - t)) * 0.4f,
                Smooth(Saturate((t - DanceDisplayEnd) / 4f)));
            p = Blend(Spiral(in plan, t), swoop, t, DanceDisplayEnd, 1.2f);
            if (t < DanceSwoopEnd) return p;
            // At DanceSwoopEnd, Leaving adds the side offset, and this 2.5 s blend hides the step.
            return Blend(swoop, Leaving(in plan, t, 1.5f), t, DanceSwoopEnd, 2.5f);
        }

        /// <summary>
        /// The mate rings spot at radius 10 and about height 4, turning at 0.32 rad/s.
        /// </summary>
        static Vector3 MatePosition(in DancePlan plan, float t)
        {
            float turn = Rand(plan.seed, 3u) < 0.5f ? 1f : -1f;
            float angle = Rand(plan.seed, 4u) * 6.2831855f + turn * 0.32f * t;
            Vector3 ring = plan.spot + new Vector3(Mathf.Cos(angle) * 10f, 4f + 1.2f * Mathf.Sin(0.7f * t), Mathf.Sin(angle) * 10f);
            // Flies in from mateFrom over 7 s, easing onto the moving ring point.
            Vector3 p = Blend(plan.mateFrom + (ring - plan.mateFrom) * Saturate(t / 7f), ring, t, 0f, 7f);
            if (t < 36f) return p;
            // Leaves at 36 s, on the opposite side (−1.5) from the dancer.
            return Blend(ring, Leaving(in plan, t, -1.5f), t, 36f, 3f);
        }

        public static Vector3 DancePosition(in DancePlan plan, int which, float t)
        {
            return which != 0 ? MatePosition(in plan, t) : DancerPosition(in plan, t);
        }

        /// <summary>
        /// Reports whether t falls in a burst and, if so, the seconds since it began; otherwise
        /// burstLocal is 0.
        /// </summary>
        public static bool Clapping(float t, out float burstLocal)
        {
            foreach (float burst in ClapBursts)
            {
                if (t >= burst && t < burst + ClapSeconds)
                {
                    burstLocal = t - burst;
                    return true;
                }
            }
            burstLocal = 0f;
            return false;
        }

        /// <summary>
        /// Round(1.2 × 5) = 6 claps per burst, centred in each 0.2 s slot: the first burst gives
        /// 13.1, 13.3 … 14.1 s, 24 times in all.
        /// </summary>
        public static float[] ClapTimes()
        {
            int perBurst = (int)Mathf.Round(ClapSeconds * ClapHz);
            float[] times = new float[ClapBursts.Length * perBurst];
            for (int b = 0; b < ClapBursts.Length; b++)
                for (int c = 0; c < perBurst; c++)
                    times[b * perBurst + c] = ClapBursts[b] + (c + 0.5f) / ClapHz;
            return times;
        }

        /// <summary>
        /// Integral of Smooth from 0 to x, x³ − x⁴/2, reaching 0.5 at x = 1; it lets phase
        /// integrate an eased rate change.
        /// </summary>
        static float SmoothIntegral(float x)
        {
            x = Saturate(x);
            return x * x * x - 0.5f * x * x * x * x;
        }

        /// <summary>
        /// Wing phase for the dancer, built as the integral of its beat rate so the beat never
        /// jumps when the rate changes.
        /// </summary>
        public static float DancerPhase(float t)
        {
            float rate = WildlifeFlight.BeatHz[2];
            float extra = HoverHz - rate;
            // From DanceClimbEnd the rate eases up to HoverHz over HoverIn, and from HoverOut
            // before DanceDisplayEnd it eases back.
            float Display(float x)
            {
                float phase = rate * x;
                if (x > DanceClimbEnd)
                    phase += extra * (HoverIn * SmoothIntegral((x - DanceClimbEnd) / HoverIn) + Mathf.Max(0f, x - DanceClimbEnd - HoverIn));
                float hoverEnd = DanceDisplayEnd - HoverOut;
                if (x > hoverEnd)
                    phase -= extra * (HoverOut * SmoothIntegral((x - hoverEnd) / HoverOut) + Mathf.Max(0f, x - hoverEnd - HoverOut));
                return phase;
            }
            if (t < DanceDisplayEnd) return Display(t);
            float atEnd = Display(DanceDisplayEnd);
            // Rounding up to the next whole cycle parks the wing at the start of its cycle while
            // DancePose takes the rate to 0.
            float folded = Mathf.Ceil(atEnd);
            float resume = DanceSwoopEnd - SwoopResume;
            if (t < resume)
                return Mathf.Lerp(atEnd, folded, Smooth(Saturate((t - DanceDisplayEnd) / SwoopFold)));
            // From DanceSwoopEnd − SwoopResume the rate ramps back over SwoopResume, continuing
            // from the parked phase.
            return folded + rate * (SwoopResume * SmoothIntegral((t - resume) / SwoopResume) + Mathf.Max(0f, t - resume - SwoopResume));
        }

        /// <summary>
        /// Pose for bird which (0 dancer, 1 mate); frameSeconds goes only to the exposure.
        /// </summary>
        public static Wildlife.NearCreature DancePose(in DancePlan plan, int which, float t, float frameSeconds)
        {
            float beat = WildlifeFlight.BeatHz[2];
            Wildlife.NearCreature c = new Wildlife.NearCreature { scale = 1f, species = 2f, rate = beat, fade = 1f, fan = 0.2f };
            c.position = DancePosition(in plan, which, t);
            // Heading from positions 0.06 s apart; yaw and pitch stay 0 when the bird barely
            // moves.
            Vector3 ahead = DancePosition(in plan, which, t + 0.06f) - DancePosition(in plan, which, t - 0.06f);
            float flat = new Vector2(ahead.x, ahead.z).magnitude;
            if (ahead.sqrMagnitude > 1e-08f)
            {
                c.yaw = Mathf.Atan2(ahead.x, ahead.z);
                c.pitch = Mathf.Clamp(-Mathf.Atan2(ahead.y, flat) * 0.6f, -0.5f, 0.5f);
            }
            c.phase = which == 0 ? DancerPhase(t) : t * beat;
            // Each bird has a 3.2 s cycle offset by up to 3 × Rand: it flaps for about 1.8 s,
            // eases out over 0.25 s, then glides.
            float cycle = (t + Rand(plan.seed, (uint)(10 + which)) * 3f) % 3.2f;
            c.flap = Smooth(Saturate(cycle / 0.2f)) * (1f - Smooth(Saturate((cycle - 1.8f) / 0.25f)));
            c.bank = 0.12f * Mathf.Sin(0.7f * t + which);
            // The dancer's legs start down and tuck over 0.6 s; the mate's stay tucked.
            c.legs = which == 0 ? 1f - Saturate(t / 0.6f) : 0f;
            if (which == 0)
            {
                // The climb forces steady flapping from 1 s onward with a fixed inward bank.
                if (t < DanceClimbEnd && t > 1f)
                {
                    c.flap = Mathf.Lerp(c.flap, 1f, Smooth(Saturate((t - 1f) / 0.5f)));
                    c.bank = -0.3f;
                }
                else if (t >= DanceClimbEnd && t < DanceDisplayEnd)
                {
                    // Hover weight: eases in over HoverIn after the climb and out over HoverOut
                    // before the swoop.
                    float hover = Smooth(Saturate((t - DanceClimbEnd) / HoverIn)) * (1f - Smooth(Saturate((t - (DanceDisplayEnd - HoverOut)) / HoverOut)));
                    c.flap = Mathf.Lerp(c.flap, 0.55f, hover);
                    c.rate = Mathf.Lerp(beat, HoverHz, hover);
                    c.pitch = Mathf.Lerp(c.pitch, -0.35f, hover);
                    c.fan = Mathf.Lerp(0.2f, 0.7f, hover);
                    if (Clapping(t, out float local))
                    {
                        // Envelope with 0.08 s edges at each end of the burst.
                        float clap = Smooth(Saturate(local / 0.08f)) * Smooth(Saturate((ClapSeconds - local) / 0.08f));
                        // Phase swings between 0.3 and 0.55 with a 0.2 s period, so it peaks at
                        // local 0.1, 0.3 …, the offsets of ClapTimes.
                        c.phase = 0.425f - 0.125f * Mathf.Cos(31.415928f * local);
                        c.flap = Mathf.Lerp(c.flap, 1.5f, clap);
                        c.rate = ClapHz;
                        c.legs = 0.5f * clap;
                    }
                }
                else if (t >= DanceDisplayEnd && t < DanceSwoopEnd)
                {
                    // Weight that folds the wings after the display and releases them over
                    // SwoopResume before DanceSwoopEnd, timed with DancerPhase's parked phase.
                    float fold = Smooth(Saturate((t - DanceDisplayEnd) / SwoopFold)) * (1f - Smooth(Saturate((t - (DanceSwoopEnd - SwoopResume)) / SwoopResume)));
                    c.flap = Mathf.Lerp(c.flap, 0.5f, fold);
                    c.rate = Mathf.Lerp(beat, 0f, fold);
                }
            }
            // Exposure depends on the final rate, so it is taken after every override.
            c.exposure = WildlifeFlight.Exposure(c.rate, frameSeconds);
            return c;
        }

        // ---------------------------------------------------------------- family

        public static FamilyPlan Family(uint seed, Vector3 shelter, float crown, Vector3 graze, int goslings)
        {
            // Goslings are clamped to 2–3, so count − 1 is never zero below, and crown to 0.3–1.5.
            goslings = Mathf.Clamp(goslings, 2, 3);
            FamilyPlan plan = new FamilyPlan { seed = seed, shelter = shelter, graze = graze, crown = Mathf.Clamp(crown, 0.3f, 1.5f), goslings = goslings };
            int count = plan.Count;
            plan.moves = new FamilyMove[count][];
            plan.scales = new float[count];

            Vector3 forward = graze - shelter;
            forward.y = 0f;
            // If graze is directly above or below shelter, +Z is used as forward.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            // A seed bit mirrors the layout, and forward turns by up to ±0.4 rad of Rand swing.
            float side = (seed & 1u) == 0u ? 1f : -1f;
            float swing = (Rand(seed, 1u) - 0.5f) * 0.8f;
            forward = Quaternion.AngleAxis(swing * Mathf.Rad2Deg, Vector3.up) * forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward) * side;
            Vector3 At(float along, float across) { return graze + forward * along + right * across; }

            Vector3[] spots = new Vector3[count];
            float[] ranges = new float[count];
            // Gander ahead and to one side, goose behind on the other, goslings between; ranges
            // are how far each wanders from its spot.
            spots[0] = At(0.55f, 0.65f);
            ranges[0] = 0.3f;
            spots[count - 1] = At(-0.35f, -0.55f);
            ranges[count - 1] = 0.25f;
            for (int g = 0; g < goslings; g++)
            {
                // Goslings sit side by side 0.32 apart across forward, centred on −0.2, with small
                // jitter along it.
                spots[1 + g] = At(0.15f + 0.08f * (Rand(seed, (uint)(10 + g)) - 0.5f), -0.2f + 0.32f * (g - (goslings - 1) * 0.5f));
                ranges[1 + g] = 0.12f;
            }

            // Every exit path bends through this point crown units ahead of the shelter.
            Vector3 gap = shelter + forward * plan.crown;
            float[] leaves = new float[count];
            // Gander at 1.5 s, goslings from 3.4 s about 0.9 s apart, goose 1.6 s after the last
            // gosling.
            leaves[0] = 1.5f;
            for (int g = 1; g <= goslings; g++)
                leaves[g] = 3.4f + 0.9f * (g - 1) + 0.2f * Rand(seed, (uint)(20 + g));
            leaves[count - 1] = leaves[goslings] + 1.6f;

            List<(float, int)> calls = new List<(float, int)>();
            List<(float, int)> peeps = new List<(float, int)>();
            for (int n = 0; n < count; n++)
            {
                bool gosling = plan.IsGosling(n);
                uint salt = (uint)(1000 * (n + 1));
                // Adults have fixed scales; gosling scales are 0.9 + 0.2 × Rand.
                plan.scales[n] = n == 0 ? GanderScale : n == count - 1 ? GooseScale : 0.9f + 0.2f * Rand(seed, salt);

                List<FamilyMove> moves = new List<FamilyMove>();
                // Starts are spread along forward from +0.25 crown for the gander to −0.25 crown
                // for the goose, jittered sideways, at shelter height.
                Vector3 from = shelter + forward * plan.crown * (0.25f - 0.5f * n / (count - 1)) + right * plan.crown * 0.3f * (Rand(seed, salt + 1u) - 0.5f);
                from.y = shelter.y;
                // 17 points on a quadratic Bezier from the start through gap to the bird's spot.
                Vector3[] path = new Vector3[17];
                for (int k = 0; k < path.Length; k++)
                {
                    float u = k / (float)(path.Length - 1);
                    path[k] = (1f - u) * (1f - u) * from + 2f * (1f - u) * u * gap + u * u * spots[n];
                }

                float walked = 0f;
                FamilyMove first = Move(path, leaves[n], FamilyWalk, walked, gosling ? 0.15f : 0f);
                moves.Add(first);
                // outAt ends up as the time the last bird finishes walking out.
                plan.outAt = Mathf.Max(plan.outAt, first.arrive);
                walked += first.Length;
                float clock = first.arrive;
                Vector3 at = spots[n];
                uint step = 0u;
                // Schedules grazing shuffles until FamilyHorizon; the step cap bounds the loop.
                while (clock < FamilyHorizon && step < 2000u)
                {
                    step++;
                    float pause = gosling ? 1.2f + 2.3f * Rand(seed, salt + 10u + step) : 2.5f + 3.5f * Rand(seed, salt + 10u + step);
                    // The square root makes targets uniform over the disc rather than bunched at
                    // its centre.
                    float reach = ranges[n] * Mathf.Sqrt(Rand(seed, salt + 3000u + step));
                    float angle = Rand(seed, salt + 6000u + step) * 6.2831855f;
                    Vector3 to = spots[n] + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach;
                    to.y = graze.y;
                    // A target under 0.04 away is not walked; the pause simply passes.
                    if ((to - at).magnitude < 0.04f)
                    {
                        clock += pause;
                    }
                    else
                    {
                        // Each shuffle leaves after the pause, and before carries the total
                        // distance walked so the step count continues across moves.
                        FamilyMove next = Move(new[] { at, to }, clock + pause, gosling ? GrazeWalkGosling : GrazeWalkAdult, walked, gosling ? 0.5f : n == 0 ? 0.15f : 0.55f);
                        moves.Add(next);
                        walked += next.Length;
                        clock = next.arrive;
                        at = to;
                    }
                }
                plan.moves[n] = moves.ToArray();

                if (!gosling)
                {
                    // Adults call: the gander 0.6 s before leaving, the goose 2 s after. Gaps are
                    // 7 + 8 × Rand s until FamilyMoment, then 25 + 30 × Rand s.
                    float when = n == 0 ? leaves[0] - 0.6f : leaves[n] + 2f;
                    uint k = 0u;
                    while (when < FamilyHorizon && k < 500u)
                    {
                        calls.Add((when, n));
                        k++;
                        when += when < FamilyMoment ? 7f + 8f * Rand(seed, salt + 9000u + k) : 25f + 30f * Rand(seed, salt + 9000u + k);
                    }
                }
                else
                {
                    // Goslings peep from 0.3 s before leaving, quickest while walking out, slower
                    // until FamilyMoment, slowest after.
                    float when = leaves[n] - 0.3f;
                    uint k = 0u;
                    while (when < FamilyHorizon && k < 3000u)
                    {
                        peeps.Add((when, n));
                        k++;
                        when += when < plan.moves[n][0].arrive ? 0.9f + 1.4f * Rand(seed, salt + 12000u + k)
                            : when < FamilyMoment ? 2.5f + 4f * Rand(seed, salt + 12000u + k)
                            : 5f + 9f * Rand(seed, salt + 12000u + k);
                    }
                }
            }
            // Calls from all birds are merged and sorted by time.
            calls.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            peeps.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            plan.calls = calls.ToArray();
            plan.peeps = peeps.ToArray();
            return plan;
        }

        /// <summary>
        /// Builds cumulative lengths and the arrive time for a walk along points.
        /// </summary>
        static FamilyMove Move(Vector3[] points, float leave, float speed, float before, float nod)
        {
            float[] lengths = new float[points.Length];
            for (int i = 1; i < points.Length; i++)
                lengths[i] = lengths[i - 1] + Vector3.Distance(points[i - 1], points[i]);
            // Adding WalkRamp lets Travel's peak speed equal speed: 0.2 units at 0.09 takes 2.22 +
            // 0.4 = 2.62 s.
            float seconds = lengths[points.Length - 1] / speed + WalkRamp;
            return new FamilyMove { points = points, lengths = lengths, leave = leave, arrive = leave + seconds, before = before, nod = nod };
        }

        /// <summary>
        /// Fraction of a walk done after t of total seconds, with a linear ramp up and down; moving
        /// reports the current speed as a fraction of peak. Example: total 2.4 gives ramp 0.4 and
        /// speed 0.5, so 0.1 at t = 0.4 and 0.5 at t = 1.2.
        /// </summary>
        static float Travel(float t, float total, out float moving)
        {
            // Walks shorter than twice WalkRamp ramp over half their length instead.
            float ramp = Mathf.Min(WalkRamp, total * 0.5f);
            float speed = 1f / (total - ramp);
            if (t <= 0f) { moving = 0f; return 0f; }
            if (t >= total) { moving = 0f; return 1f; }
            if (t < ramp)
            {
                moving = t / ramp;
                return 0.5f * speed * t * t / ramp;
            }
            if (t > total - ramp)
            {
                float left = total - t;
                moving = left / ramp;
                return 1f - 0.5f * speed * left * left / ramp;
            }
            moving = 1f;
            return 0.5f * speed * ramp + speed * (t - ramp);
        }

        /// <summary>
        /// Point at a distance along the polyline; zero-length segments resolve to their end.
        /// </summary>
        static Vector3 Along(FamilyMove move, float distance)
        {
            float[] lengths = move.lengths;
            if (distance <= 0f) return move.points[0];
            for (int i = 1; i < lengths.Length; i++)
            {
                if (distance <= lengths[i])
                {
                    float span = lengths[i] - lengths[i - 1];
                    return Vector3.Lerp(move.points[i - 1], move.points[i], span > 1e-06f ? (distance - lengths[i - 1]) / span : 1f);
                }
            }
            return move.points[move.points.Length - 1];
        }

        static float Heading(FamilyMove move, float distance)
        {
            // Direction from 0.05 units ahead minus 0.05 behind, clamped to the path.
            Vector3 d = Along(move, Mathf.Min(distance + 0.05f, move.Length)) - Along(move, Mathf.Max(distance - 0.05f, 0f));
            return Mathf.Atan2(d.x, d.z);
        }

        static float TurnTo(float from, float to, float u)
        {
            // Takes the short way round: the difference is wrapped into −π..π before scaling by u.
            float delta = Mathf.Repeat(to - from + 3.1415927f, 6.2831855f) - 3.1415927f;
            return from + delta * u;
        }

        /// <summary>
        /// Pose of one goose at time t, read from its precomputed moves.
        /// </summary>
        public static WildlifeFlight.Pose FamilyPose(FamilyPlan plan, int bird, float t)
        {
            FamilyMove[] moves = plan.moves[bird];
            bool gosling = plan.IsGosling(bird);
            float scale = plan.scales[bird];
            float stepLength = (gosling ? GoslingStep : AdultStep) * scale;
            WildlifeFlight.Pose pose = new WildlifeFlight.Pose { resting = true, legs = 1f, wing = 1f, flap = 0f };
            uint seed = plan.seed ^ ((uint)(bird + 1) * 0x9E3779B9u);

            int index = 0;
            // Moves are in time order, so this finds the latest one that has begun, or the first
            // if none has.
            while (index + 1 < moves.Length && moves[index + 1].leave <= t)
                index++;
            FamilyMove move = moves[index];

            float moving;
            Vector3 position;
            float yaw;
            float walked;
            // Before the first walk the bird stands at its start facing along the path.
            if (t < move.leave)
            {
                moving = 0f;
                position = move.points[0];
                yaw = Heading(move, 0f);
                walked = move.before;
            }
            else if (t < move.arrive)
            {
                float along = Travel(t - move.leave, move.arrive - move.leave, out moving) * move.Length;
                position = Along(move, along);
                yaw = Heading(move, along);
                walked = move.before + along;
            }
            else
            {
                moving = 0f;
                position = move.points[move.points.Length - 1];
                yaw = Heading(move, move.Length);
                walked = move.before + move.Length;
                // Between moves the bird turns toward the next heading over up to 1.5 s before
                // leaving; pauses are at least 1.2 s, so turn stays positive.
                if (index + 1 < moves.Length)
                {
                    FamilyMove next = moves[index + 1];
                    float turn = Mathf.Min(1.5f, next.leave - move.arrive - 0.1f);
                    float u = Smooth(Saturate((t - (next.leave - turn)) / turn));
                    yaw = TurnTo(yaw, Heading(next, 0f), u);
                }
                else
                {
                    // After the last move the heading drifts slowly, eased in over 3 s.
                    yaw += 0.3f * Mathf.Sin(t * 0.21f + Rand(seed, 4u) * 6.28f) * Saturate((t - move.arrive) / 3f);
                }
            }
            pose.position = position;
            pose.yaw = yaw;
            // One unit of step per two steps of this bird's scaled step length.
            pose.step = walked / (2f * stepLength);
            pose.stride = moving;

            // Shifts the head-up threshold: the gander looks up most often, goslings least.
            float alert = bird == 0 ? 0.45f : gosling ? -0.45f : -0.15f;
            float offsetA = Rand(seed, 5u) * 6.2831855f;
            float offsetB = Rand(seed, 6u) * 6.2831855f;
            // up is 0 head-down to 1 head-up, from two slow sines with per-bird phases.
            float up = Smooth(Saturate((0.6f * Mathf.Sin(t * 0.43f + offsetA) + 0.4f * Mathf.Sin(t * 0.71f + offsetB) - (0.2f - alert)) / 0.45f));
            float peck = 0.08f * (0.5f + 0.5f * Mathf.Sin(t * 2f * 3.1415927f * (gosling ? 2.4f : 1.8f) + offsetA));
            // Head down with a small peck (1.8 Hz adults, 2.4 Hz goslings), lifted when up.
            float grazing = Mathf.Lerp(1f - peck, gosling ? 0.1f : 0f, up);
            float walking = move.nod;
            // After walking out, the grazing head eases in over 1.5 s instead of snapping down.
            if (index == 0)
                grazing = Mathf.Lerp(gosling ? 0.15f : 0f, grazing, Smooth(Saturate((t - move.arrive) / 1.5f)));
            // While walking the head takes the move's nod, weighted by the walking speed.
            pose.nod = Mathf.Lerp(grazing, walking, moving);
            float look = Mathf.Lerp(0.15f * Mathf.Sin(t * 0.5f + offsetB), 0.6f * Mathf.Sin(t * 0.9f + offsetA), up);
            pose.look = Mathf.Lerp(look, 0.1f * Mathf.Sin(t * 0.8f + offsetB), moving);
            pose.fluff = gosling ? 0.3f : 0.1f;
            return pose;
        }
    }
}
