/*
 * Turns elapsed seconds into the owl's pose. Time is cut into 26-second legs. Each leg's perch,
 * whether it circles above the anchor, whether and where it makes a ground sortie, and every
 * perched glance are drawn from Pcg-based hashes of the leg number, so At can place the owl at any
 * time without history. An optional Visit overrides the schedule with a flight to a given perch,
 * and the legs after it are counted from its end. Pose samples At at the time and just around it
 * to get position and heading, then shapes wings, legs and head by phase, with Perched handling
 * the resting pose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using static Torlavex.Live.WildlifeFlight;

namespace Torlavex.Live
{
    /// <summary>
    /// The pueo's flight schedule - a pure function of the seconds since the park is
    /// entered, with no frame dependence, so a character hitched by a level load
    /// advances exactly as far for the time that passed as one that rendered every frame.
    /// </summary>
    public static class OwlFlight
    {
        /// <summary>
        /// Added to a visit's leg numbers, which puts them far from the legs counted from time
        /// zero; LegPerch relies on this so that only the first leg after a visit sees first - 1 as
        /// the visit's own leg.
        /// </summary>
        private const long FirstLegOffset = 7777777L;
        /// <summary>
        /// Seconds per leg: a flight to the leg's perch, then the rest of it perched, with at
        /// most one sortie to the ground.
        /// </summary>
        public const float Leg = 26f;
        /// <summary>
        /// The share of legs that circle above the anchor on the way to their perch.
        /// </summary>
        public const float LoopShare = 0.3f;
        /// <summary>
        /// Seconds spent on the circle itself; entering and leaving it take another 3 to 7 s each.
        /// </summary>
        public const float LoopSeconds = 8f;
        public const float PerchRadius = 70;
        /// <summary>
        /// Seconds before a departure over which the owl leans and turns; the same value is also
        /// used as a blend weight in the StrikeOut and Ground poses.
        /// </summary>
        public const float TakeoffLean = 0.8f;
        /// <summary>
        /// A sortie: out to a point on the ground, a while there, and back to the perch.
        /// </summary>
        public const float SortieOut = 2.6f;
        public const float SortieGround = 1.4f;
        public const float SortieBack = 3.4f;
        /// <summary>
        /// PerchedPosture applies to every perch kind but Ground, which uses GroundPerchPosture;
        /// GroundPosture is for a sortie's ground stay.
        /// </summary>
        public const float PerchedPosture = -1f;
        public const float GroundPosture = -0.45f;
        public const float GroundPerchPosture = -0.6f;
        /// <summary>
        /// Seconds over which an owl with no perches joins the loop after a visit ends.
        /// </summary>
        private const float JoinLoopSeconds = 5f;

        /// <summary>
        /// Smoothstep: 0 and 1 map to themselves with zero slope, and 0.25 maps to 0.15625.
        /// </summary>
        private static float Smooth(float u) => u * u * (3f - 2f * u);
        private static float Saturate(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
        private static float Rand(uint a, uint b) => WildlifeFlight.Rand(a, b);

        /// <summary>
        /// The perches within PerchRadius of the anchor, in a fixed order by position.
        /// </summary>
        public static List<Perch> Near(IReadOnlyList<Perch> all, Vector3 anchor, List<Perch> into)
        {
            // The caller's list is cleared and refilled so it can be reused; the 70 m test is
            // horizontal only and matches PerchRadius.
            into.Clear();
            foreach (var p in all)
            {
                var d = new Vector2(p.position.x - anchor.x, p.position.z - anchor.z);
                if (d.sqrMagnitude < PerchRadius * PerchRadius)
                    into.Add(p);
            }

            // Sorted by a hash of the position, so the same perches give the same order
            // every run, whatever order they were handed over in.
            into.Sort((a, b) => Key(a).CompareTo(Key(b)));
            return into;
        }

        /// <summary>
        /// Decimetre cells, not float compares: handed-over decimals differ in the last
        /// bits, and what must stay equal across a run here is the perch.
        /// </summary>
        private static uint Key(Perch p) =>
            Pcg((uint)(Mathf.RoundToInt(p.position.x * 10) * 73856093
                ^ Mathf.RoundToInt(p.position.z * 10) * 19349663));

        /// <summary>
        /// Hashes the low 32 bits of the leg number with Pcg and reduces it modulo the count, so
        /// the count must be at least 1; At reaches this only when the plan has perches. The
        /// previous leg's final pick is rebuilt the same way, and a match steps the index on by one:
        /// with three perches, a previous pick of 1 and a drawn 1 give 2. Two perches alternate.
        /// </summary>
        private static int PerchIndex(IReadOnlyList<Perch> perches, long leg)
        {
            int count = perches.Count;
            uint seed = (uint)(leg & 0xFFFFFFFF);
            int index = (int)(Pcg(seed * 2654435761u + 17u) % (uint)count);
            // Never the same perch twice in a row. Two perches can only alternate; with more, the
            // previous leg's own pick is rebuilt from the nearest leg before it whose pick cannot
            // have been stepped.
            if (count == 2)
                return (int)(seed & 1u);
            if (count > 2)
            {
                uint start = seed - 1u;
                while ((RawPick(start, count) - RawPick(start - 1u, count) + count) % count <= 1)
                    start--;
                int previous = RawPick(start, count);
                for (uint s = start + 1u; s != seed; s++)
                    previous = RawPick(s, count) == previous ? (previous + 1) % count : RawPick(s, count);
                if (index == previous)
                    index = (index + 1) % count;
            }
            return index;
        }

        private static int RawPick(uint seed, int count) =>
            (int)(Pcg(seed * 2654435761u + 17u) % (uint)count);

        /// <summary>
        /// Resolves a leg to its perch. The leg before visit.first stands for the visit itself, so
        /// the first leg after a visit takes the visit perch as its starting point.
        /// </summary>
        private static Perch LegPerch(in Plan plan, long leg)
        {
            if (plan.hasVisit && leg == plan.visit.first - 1)
                return plan.visit.perch;

            int index = PerchIndex(plan.perches, leg);
            // On the first leg after a visit, a pick within 0.1 m of the visit perch moves to the
            // next perch so that leg is a real flight; with one perch the owl stays put.
            if (plan.hasVisit && leg == plan.visit.first && plan.perches.Count > 1
                && (plan.perches[index].position - plan.visit.perch.position).sqrMagnitude < 0.01f)
                index = (index + 1) % plan.perches.Count;
            return plan.perches[index];
        }

        /// <summary>
        /// Salt 91 gives this decision its own draw per leg; legs drawing below LoopShare circle.
        /// </summary>
        private static bool Loops(long leg) => Rand((uint)leg, 91) < LoopShare;

        /// <summary>
        /// Straight flight at 7 m/s clamped to 2.5 to 8 s: 35 m takes 5 s, 10 m is raised to 2.5 s
        /// and 80 m is cut to 8 s.
        /// </summary>
        private static float DirectSeconds(Vector3 from, Vector3 to) =>
            Mathf.Clamp(Vector3.Distance(from, to) / 7f, 2.5f, 8f);

        /// <summary>
        /// Peak height added mid-flight: 12 % of the distance capped at 3 m, plus 0.5 m, so 10 m
        /// gives 1.7 m and anything from 25 m up gives 3.5 m.
        /// </summary>
        private static float Lift(Vector3 from, Vector3 to) =>
            Mathf.Min(3f, Vector3.Distance(from, to) * 0.12f) + 0.5f;

        /// <summary>
        /// A looping leg heads for where the circle will be at legStart, rides it for LoopSeconds,
        /// then leaves from where the circle is at that later time. Each approach is distance over
        /// 5 m/s clamped to 3 to 7 s, so 20 m in and 10 m out give 4 + 8 + 3 = 15 s. If either end
        /// is 35 m or more from the circle, the leg flies direct and loop is false.
        /// </summary>
        private static float Flight(Vector3 from, Vector3 to, long leg, Vector3 anchor, float legStart,
            Func<float, float, float> groundY, out bool loop, out float enter, out float leave)
        {
            enter = leave = 0f;
            loop = false;
            if (Loops(leg))
            {
                float toLoop = Vector3.Distance(from, LoopAt(legStart, anchor, groundY));
                enter = Mathf.Clamp(toLoop / 5f, 3f, 7f);
                float fromLoop = Vector3.Distance(to, LoopAt(legStart + enter + LoopSeconds, anchor, groundY));
                leave = Mathf.Clamp(fromLoop / 5f, 3f, 7f);
                loop = toLoop < 35f && fromLoop < 35f;
                if (loop)
                    return enter + LoopSeconds + leave;
            }
            return DirectSeconds(from, to);
        }

        private static Vector3 LoopAt(float time, Vector3 anchor, Func<float, float, float> groundY)
        {
            // 0.045 turns per second, about one lap every 22 s, on a 28 by 20 m ellipse with a 6 m
            // sideways wobble, 3.5 to 7.5 m above the ground beneath it.
            float angle = time * 0.045f * Mathf.PI * 2f;
            var point = anchor + new Vector3(
                Mathf.Cos(angle) * 28f + Mathf.Sin(angle * 2.3f) * 6f, 0f, Mathf.Sin(angle) * 20f);
            var (x, z) = Torlavex.World.SiteFrame.FromUnity(point);
            point.y = groundY(x, z) + 5.5f + 2f * Mathf.Sin(angle * 1.7f);
            return point;
        }

        private static Vector3 StrikePoint(Vector3 perch, long leg, Func<float, float, float> groundY)
        {
            // Salts 93 and 94 fix each leg's direction and a reach of 8 m plus up to 12 m, so
            // repeated calls for the same leg return the same point; the point lies on the ground.
            float angle = Rand((uint)leg, 93) * Mathf.PI * 2f;
            float reach = 8f + 12f * Rand((uint)leg, 94);
            var point = perch + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach;
            var (x, z) = Torlavex.World.SiteFrame.FromUnity(point);
            point.y = groundY(x, z);
            return point;
        }

        private static Vector3 Arc(Vector3 from, Vector3 to, float u, float lift)
        {
            // The blend is 70 % linear and 30 % smoothstep, easing the ends a little. The sine
            // adds the full lift at the midpoint and none at either end, and a negative lift dips
            // below the straight line.
            var point = Vector3.Lerp(from, to, Smooth(u) * 0.3f + u * 0.7f);
            point.y += lift * Mathf.Sin(u * Mathf.PI);
            return point;
        }

        /// <summary>
        /// Places the owl at a time and reports its phase. Pose and HeadingAt call this several
        /// times per frame, so it depends only on time and plan.
        /// </summary>
        private static Vector3 At(float time, in Plan plan, out Phase phase)
        {
            phase = default;
            var visit = plan.visit;

            // During a visit the schedule is ignored: a direct arc from visit.from, then perched
            // until visit.end. sortieStart is float.MaxValue so Perched sees no sortie, and length
            // stays infinite while the visit has no end.
            if (plan.hasVisit && time >= visit.start && time < visit.end)
            {
                var target = visit.perch.position;
                phase.leg = visit.first - 1;
                phase.local = time - visit.start;
                phase.flight = visit.Flight;
                phase.length = visit.end - visit.start;
                phase.sortieStart = float.MaxValue;
                phase.perch = visit.perch;
                phase.visit = true;
                if (phase.local < phase.flight)
                {
                    phase.kind = PhaseKind.Transit;
                    phase.u = phase.local / phase.flight;
                    return Arc(visit.from, target, phase.u, Lift(visit.from, target));
                }
                phase.kind = PhaseKind.Perched;
                return target;
            }

            // With no perches the owl only circles. After a visit ends it rises 1.5 m off the
            // visit perch and blends into the circle over 5 s; before the visit and after that
            // blend it follows the circle alone.
            if (plan.NoPerches)
            {
                phase.kind = PhaseKind.Hunt;
                var circle = LoopAt(time, plan.anchor, plan.groundY);
                if (!plan.hasVisit || time < visit.end || time >= visit.end + JoinLoopSeconds)
                    return circle;
                float join = Smooth((time - visit.end) / JoinLoopSeconds);
                return Vector3.Lerp(visit.perch.position + Vector3.up * 1.5f * join, circle, join);
            }

            long leg;
            float legStart;
            // After a visit, legs are counted from its end and numbered from visit.first: end 100
            // s and time 140 s give leg first + 1, which starts at 126 s, so the owl is 14 s in.
            // Otherwise time 60 s gives leg 2 starting at 52 s, 8 s in.
            if (plan.hasVisit && time >= visit.end)
            {
                float legs = Mathf.Floor((time - visit.end) / Leg);
                leg = visit.first + (long)legs;
                legStart = visit.end + legs * Leg;
            }
            else
            {
                float legs = Mathf.Floor(time / Leg);
                leg = (long)legs;
                legStart = legs * Leg;
            }

            float local = time - legStart;
            var from = LegPerch(in plan, leg - 1).position;
            var perch = LegPerch(in plan, leg);
            var to = perch.position;
            float flight = Flight(from, to, leg, plan.anchor, legStart, plan.groundY,
                out bool loops, out float enter, out float leave);
            // The first flight away from a visit perch, unless it circles, may take up to 20 s
            // instead of 8, still at 7 m/s: 100 m takes about 14.3 s.
            if (plan.hasVisit && leg == visit.first && !loops)
                flight = Mathf.Clamp(Vector3.Distance(from, to) / 7f, 2.5f, 20f);

            phase.leg = leg;
            phase.local = local;
            phase.flight = flight;
            phase.length = Leg;
            phase.perch = perch;

            if (local < flight)
            {
                phase.kind = loops ? PhaseKind.Loop : PhaseKind.Transit;
                phase.u = local / flight;
                if (phase.kind == PhaseKind.Transit)
                    return Arc(from, to, phase.u, Lift(from, to));

                var circle = LoopAt(time, plan.anchor, plan.groundY);
                // joined eases in over the entry seconds while the start point rises 1.5 m, and
                // parted eases toward the perch over the last leave seconds, so the circle is
                // joined and left without a jump.
                float joined = Smooth(Saturate(local / enter));
                float parted = Smooth(Saturate((local - (flight - leave)) / leave));
                return Vector3.Lerp(Vector3.Lerp(from + Vector3.up * 1.5f * joined, circle, joined), to, parted);
            }

            float rest = Leg - flight;
            // The sortie starts at least 3 s after landing, and the draw spreads it over the
            // slack, which is the rest minus 13.2 s. A 5 s flight leaves 21 s of rest and 7.8 s of
            // slack; a draw of 0.5 starts the sortie at 11.9 s, and it ends at 19.3 s with 6.7 s
            // to spare.
            float sortieStart = flight + 3f + Rand((uint)leg, 92)
                * Mathf.Max(0f, rest - 3f - TakeoffLean - SortieOut - SortieGround - SortieBack - 2f);
            // Only legs drawing under 0.65 with more than 14 s of rest make a sortie; otherwise
            // sortieStart is float.MaxValue, which Perched reads as no sortie.
            bool sortie = Rand((uint)leg, 95) < 0.65f && rest > 14f;
            phase.sortieStart = sortie ? sortieStart : float.MaxValue;

            float sortieTime = local - sortieStart;
            // 7.4 s is SortieOut + SortieGround + SortieBack: out from 0 to 2.6 s, on the ground
            // from 2.6 to 4 s, back from 4 to 7.4 s.
            if (sortie && sortieTime >= 0f && sortieTime < 7.4f)
            {
                var strike = StrikePoint(to, leg, plan.groundY);
                if (sortieTime < SortieOut)
                {
                    phase.kind = PhaseKind.StrikeOut;
                    phase.u = sortieTime / SortieOut;
                    var point = Arc(to, strike, phase.u, -0.4f);
                    // The dipping arc is kept from passing below the strike point's ground height.
                    point.y = Mathf.Max(point.y, strike.y);
                    return point;
                }
                if (sortieTime < 4f)
                {
                    phase.kind = PhaseKind.Ground;
                    phase.u = (sortieTime - SortieOut) / SortieGround;
                    return strike;
                }
                phase.kind = PhaseKind.StrikeBack;
                phase.u = (sortieTime - SortieOut - SortieGround) / SortieBack;
                // The return climbs 1.5 m above the straight line before landing back on the
                // perch.
                return Arc(strike, to, phase.u, 1.5f);
            }

            phase.kind = PhaseKind.Perched;
            return to;
        }

        /// <summary>
        /// What At found for a time: the kind and leg, the seconds into the leg or visit (local),
        /// the flight seconds, progress u from 0 to 1 through the current segment, the sortie start
        /// (float.MaxValue for none) and the length of the leg or visit.
        /// </summary>
        private struct Phase
        {
            public PhaseKind kind;
            public long leg;
            public float local, flight, u, sortieStart, length;
            public Perch perch;
            public bool visit;
        }

        /// <summary>
        /// A direct flight from `from` to a perch beginning at start, then perched facing face. end
        /// stays infinite until Ending returns a copy that ends, and first numbers the legs that
        /// follow.
        /// </summary>
        public readonly struct Visit
        {
            public readonly Vector3 from;
            public readonly Perch perch;
            public readonly float start, end;
            public readonly Vector3 face;
            public readonly long first;

            public Visit(Vector3 from, Perch perch, float start, Vector3 face,
                float end = float.PositiveInfinity)
            {
                this.from = from;
                this.perch = perch;
                this.start = start;
                this.face = face;
                this.end = end;
                // Leg numbering resumes from the leg that start falls in, shifted by
                // FirstLegOffset: a start of 60 s gives 2 + 7777777.
                first = (long)Mathf.Floor(start / Leg) + FirstLegOffset;
            }

            public Visit Ending(float at) => new Visit(from, perch, start, face, at);

            public float Flight => DirectSeconds(from, perch.position);
            public float Landed => start + Flight;
            /// <summary>
            /// True once Ending has set a finite end.
            /// </summary>
            public bool Leaving => !float.IsPositiveInfinity(end);
        }

        /// <summary>
        /// Bundles At's inputs; the nullable visit is split into a flag and a plain value so the
        /// struct can be passed by in reference.
        /// </summary>
        private readonly struct Plan
        {
            public readonly IReadOnlyList<Perch> perches;
            public readonly Vector3 anchor;
            public readonly Func<float, float, float> groundY;
            public readonly bool hasVisit;
            public readonly Visit visit;

            public Plan(IReadOnlyList<Perch> perches, Vector3 anchor,
                Func<float, float, float> groundY, Visit? visit)
            {
                this.perches = perches;
                this.anchor = anchor;
                this.groundY = groundY;
                hasVisit = visit.HasValue;
                this.visit = visit.GetValueOrDefault();
            }

            /// <summary>
            /// A null or empty perch list sends At into the circling Hunt phase.
            /// </summary>
            public bool NoPerches => perches == null || perches.Count == 0;
        }

        private enum PhaseKind { Transit, Loop, Perched, StrikeOut, Ground, StrikeBack, Hunt }

        public readonly struct Perch
        {
            public readonly Vector3 position;
            public readonly PerchKind kind;
            public Perch(Vector3 position, PerchKind kind) { this.position = position; this.kind = kind; }
        }

        /// <summary>
        /// Only Ground changes the pose, through its lower perched posture.
        /// </summary>
        public enum PerchKind { Tree, Post, Roof, Rock, Ground }

        /// <summary>
        /// The owl's pose at a time, from the schedule alone.
        /// </summary>
        public static Wildlife.NearCreature Pose(float time, IReadOnlyList<Perch> perches,
            Vector3 anchor, Func<float, float, float> groundY, float frameSeconds,
            Visit? visit = null)
        {
            // A fresh plan is built on every call and nothing carries over between frames, so any
            // time can be posed in any order.
            var plan = new Plan(perches, anchor, groundY, visit);
            float fl = WildlifeFlight.BeatHz[(int)Wildlife.Species.Owl];
            var c = new Wildlife.NearCreature
            {
                scale = 1, species = (float)Wildlife.Species.Owl,
                rate = fl, fade = 1,
                fan = 0.2f,
            };
            // Exposure uses the wingbeat rate and the frame time; the positions do not depend on
            // frameSeconds.
            c.exposure = WildlifeFlight.Exposure(fl, frameSeconds);
            var local = new Phase();
            c.position = At(time, in plan, out local);
            c.phase = time * fl;
            // Velocity over about 0.06 s either side of the time; Behind keeps the earlier sample
            // inside a visit that has just begun.
            var fore = At(time + 0.06f, in plan, out _) - At(Behind(time, in plan), in plan, out _);
            // The leg's low 32 bits seed its per-leg draws.
            var known = (uint)(local.leg & 0xFFFFFFFF);

            switch (local.kind)
            {
                case PhaseKind.Hunt:
                {
                    Head(fore, ref c);
                    // A 4.5 s cycle: wings ramp up over 0.25 s, beat until 2.5 s, fold over 0.25
                    // s, then glide.
                    var t = time % 4.5f;
                    c.flap = Smooth(Saturate(t / 0.25f)) * (1 - Smooth(Saturate((t - 2.5f) / 0.25f)));
                    c.bank = -0.25f + 0.08f * Mathf.Sin(time * 0.9f);
                    break;
                }
                case PhaseKind.Transit or PhaseKind.Loop or PhaseKind.StrikeBack:
                {
                    Head(fore, ref c);
                    // lt and flight are the seconds into this flight and its length; a return from
                    // a sortie is measured from its own start.
                    float lt = local.kind == PhaseKind.StrikeBack ? local.u * SortieBack : local.local;
                    float flight = local.kind == PhaseKind.StrikeBack ? SortieBack : local.flight;
                    // Flapping from takeoff, then bursts between glides, folding before touch-down.
                    float g = (lt + Rand(known, 97) * 3f) % 3.2f;
                    c.flap = lt < 1.2f ? 1
                           : Smooth(Saturate(g / 0.2f)) * (1 - Smooth(Saturate((g - 1.8f) / 0.25f)));
                    // Flapping fades over 0.3 s from 0.8 s before landing, so the wings are still
                    // by 0.5 s before touch-down.
                    c.flap *= 1 - Smooth(Saturate((lt - (flight - TakeoffLean)) / 0.3f));
                    c.bank = local.kind == PhaseKind.Loop
                        ? -0.25f + 0.08f * Mathf.Sin(time * 0.9f)
                        : 0.1f * Mathf.Sin(time * 0.7f);

                    // Legs trail just after takeoff and reach out again for the landing.
                    float lo = Mathf.Max(0, 1 - Saturate(lt / 0.25f));
                    // hi rises over 0.3 s from 0.4 s before landing and drives the legs, the
                    // nose-up pitch, the tail fan and the tail angle together.
                    float hi = Saturate((lt - (flight - 0.4f)) / 0.3f);
                    c.legs = Mathf.Max(lo, hi);
                    c.pitch = -0.9f * Smooth(hi);
                    c.fan = 0.2f + 0.7f * hi;
                    c.tail = -0.3f * hi;
                    break;
                }
                case PhaseKind.StrikeOut:
                {
                    Head(fore, ref c);
                    // u is seconds into the dive: wings beat only for the first 0.5 s, and the
                    // legs swing forward and the body pitches back between 2.1 and 2.5 s, just
                    // before the ground.
                    float u = local.u * SortieOut;
                    c.flap = u < 0.5f ? 1 : 0;
                    float lift = Saturate((u - 2.1f) / 0.4f);
                    c.legs = Mathf.Max(1 - Saturate(u / 0.25f), lift);
                    c.pitch = -1.1f * Smooth(lift);
                    c.fan = 0.2f + TakeoffLean * lift;
                    c.nod = 0.5f;
                    break;
                }
                case PhaseKind.Ground:
                {
                    float u = local.u * SortieGround;
                    // He turns from the heading he came in on to the one he leaves on.
                    float start = time - local.local;
                    // Headings are sampled 0.1 s before landing and 0.15 s after leaving, on the
                    // arcs either side; start is the leg's start, since local.local counts from
                    // it.
                    float fromHeading = HeadingAt(start + local.sortieStart + SortieOut - 0.1f, in plan);
                    float toHeading = HeadingAt(start + local.sortieStart + SortieOut + SortieGround + 0.15f, in plan);
                    // The turn runs over the middle of the stay, from 45 % to 90 % of it.
                    c.yaw = Mathf.LerpAngle(fromHeading * Mathf.Rad2Deg, toHeading * Mathf.Rad2Deg,
                        Smooth(Saturate((local.u - 0.45f) / 0.45f))) * Mathf.Deg2Rad;
                    c.resting = 1;
                    c.legs = 1;

                    float u1 = Smooth(Saturate(u / 0.3f));
                    // u1 settles over the first 0.3 s on the ground; u2 rises from 1.1 s, undoing
                    // the posture and folding the wing before takeoff.
                    float u2 = Smooth(Saturate((u - (SortieGround - LoopShare)) / 0.3f));
                    c.pitch = -1.1f * (1 - u1);
                    c.posture = GroundPosture * u1 * (1 - u2);
                    c.wing = Mathf.Lerp(Mathf.Lerp(0.35f, TakeoffLean, Smooth(Saturate((local.u - 0.5f) / 0.3f))),
                        0.2f, u2);
                    c.nod = 0.6f;
                    c.fluff = 0.3f;
                    // The owl crouches on impact, eases up, then crouches again over the last 15 %
                    // of the stay to spring off.
                    c.crouch = 0.5f * (1 - local.u) + 0.6f * Saturate((local.u - 0.85f) / 0.15f);
                    break;
                }
                default:
                {
                    // Both scheduled perching and visit perching are posed here.
                    Perched(time, local, in plan, ref c);
                    break;
                }
            }

            return c;
        }

        /// <summary>
        /// The horizontal heading in radians at a time, from the same window as Pose, so Ground and
        /// Perched can turn from or toward nearby flights; a standstill gives 0.
        /// </summary>
        private static float HeadingAt(float time, in Plan plan)
        {
            var velocity = At(time + 0.06f, in plan, out _)
                         - At(Behind(time, in plan), in plan, out _);
            return velocity.x * velocity.x + velocity.z * velocity.z < 1e-8f
                ? 0
                : Mathf.Atan2(velocity.x, velocity.z);
        }

        /// <summary>
        /// 0.06 s earlier, clamped to the start of a visit.
        /// </summary>
        private static float Behind(float time, in Plan plan) =>
            plan.hasVisit && time >= plan.visit.start && time - 0.06f < plan.visit.start
                ? plan.visit.start
                : time - 0.06f;

        /// <summary>
        /// A velocity near zero leaves yaw and pitch at their defaults.
        /// </summary>
        private static void Head(Vector3 velocity, ref Wildlife.NearCreature c)
        {
            if (velocity.sqrMagnitude < 1e-8f)
                return;
            c.yaw = Mathf.Atan2(velocity.x, velocity.z);
            // The pitch follows the climb or descent, damped and clamped.
            float ground = new Vector2(velocity.x, velocity.z).magnitude;
            // Pitch is 60 % of the climb angle, clamped to ±0.5 rad; a 45° descent gives +0.47.
            c.pitch = Mathf.Clamp(-Mathf.Atan2(velocity.y, ground) * 0.6f, -0.5f, 0.5f);
        }

        /// <summary>
        /// The perched pose: settling in, looking about, and leaning out before the next
        /// takeoff.
        /// </summary>
        private static void Perched(float time, Phase phase, in Plan plan, ref Wildlife.NearCreature c)
        {
            var seed = (uint)(phase.leg & 0xFFFFFFFF);
            // Look gives a yaw offset of (draw - 0.5) × 3.2 for a two-second slot; Nod gives a
            // 0.45 nod in slots drawing under 0.3, else a small tilt. Both are fixed per leg and
            // slot.
            float Look(float t) => (Rand(seed, 200 + (uint)t) - 0.5f) * 2 * 1.6f;
            float Nod(float u) => Rand(seed, 300 + (uint)u) < 0.3f
                ? 0.45f : (Rand(seed, 400 + (uint)u) - 0.5f) * 0.3f;

            // Seconds since landing, and since the last arrival on the perch (from the
            // flight, or back from a sortie).
            float hunt = phase.local - phase.flight;
            // With no sortie, sortieStart is float.MaxValue, so sortieEnd is never reached and
            // arrival stays the flight's landing.
            float sortieEnd = phase.sortieStart + SortieOut + SortieGround + SortieBack;
            float cut = phase.local >= sortieEnd ? sortieEnd : phase.flight;
            float since = phase.local - cut;

            c.resting = 1;
            c.legs = 1;
            c.wing = Smooth(Saturate(since / 0.4f));
            c.fluff = 0.25f;
            float UnfoldU = Smooth(Saturate(since / 0.4f));
            float perchPosture = phase.perch.kind == PerchKind.Ground ? GroundPerchPosture : PerchedPosture;
            c.posture = perchPosture * UnfoldU;
            c.pitch = -0.9f * (1 - UnfoldU);

            // He faces the visit's point of interest, or the anchor, turning to it from
            // the heading he arrived on.
            var toward = (phase.visit ? plan.visit.face : plan.anchor) - c.position;
            // A per-leg offset of up to 0.8 rad either way; the owl turns to the result over the
            // first second after arrival, from the heading sampled 0.1 s before it.
            float yawOff = (Rand(seed, 98) - 0.5f) * 1.6f;
            float yaw = Mathf.Atan2(toward.x, toward.z) + yawOff;
            float appliedAt = time - phase.local;
            yaw = Mathf.LerpAngle(HeadingAt(appliedAt + cut - 0.1f, in plan) * Mathf.Rad2Deg,
                yaw * Mathf.Rad2Deg, Smooth(Saturate(since / 1f))) * Mathf.Deg2Rad;

            // Before leaving he turns to the heading of the flight or sortie ahead.
            float sortieAt = phase.sortieStart < phase.length && phase.local < phase.sortieStart
                ? phase.sortieStart
                : phase.length;
            float untilLeave = sortieAt - phase.local;
            if (untilLeave < TakeoffLean)
            {
                // Sampled 0.15 s into the departure so the owl is already on its outward path.
                var headTo = HeadingAt(appliedAt + sortieAt + 0.15f, in plan);
                yaw = Mathf.LerpAngle(yaw * Mathf.Rad2Deg, headTo * Mathf.Rad2Deg,
                    Smooth(Saturate(1 - untilLeave / TakeoffLean))) * Mathf.Deg2Rad;
            }
            c.yaw = yaw;

            // A new look and nod every two seconds.
            float eyes = Mathf.Floor(hunt / 2f);
            // Slots are counted from landing; each eases in over 0.25 s from the previous slot's
            // look and nod, and the whole effect fades in between 0.3 and 0.7 s after arrival. The
            // bob runs two cycles per second from 0.4 to 1.4 s into its slot.
            float f = hunt - eyes * 2f;
            float head = Smooth(Saturate(f / 0.25f));
            float look = Mathf.Lerp(Look(eyes - 1), Look(eyes), head);
            c.look = look * Smooth(Saturate((since - 0.3f) / 0.4f));
            c.nod = Mathf.Lerp(Nod(eyes - 1), Nod(eyes), head) * Smooth(Saturate((since - 0.3f) / 0.4f));
            // One look in four carries a small bob.
            if (Rand(seed, 500 + (uint)eyes) < 0.25f && f > 0.4f && f < SortieGround)
                c.bob = 0.012f * Mathf.Sin((f - 0.4f) * Mathf.PI * 4);

            // The crouch and lean before takeoff.
            if (untilLeave < TakeoffLean)
            {
                // u rises from 0 to 1 over the last 0.8 s, while the open wing folds to 0.2 only
                // in the final 0.2 s.
                float u = Smooth(Saturate(1 - untilLeave / TakeoffLean));
                c.posture = Mathf.Lerp(perchPosture, -0.2f, u);
                c.crouch = u;
                c.look *= 1 - u;
                c.nod = Mathf.Lerp(c.nod, 0.3f, u);
                c.wing = Mathf.Lerp(1, 0.2f, Smooth(Saturate((0.2f - untilLeave) / 0.2f)));
            }

            // The landing's fanned tail and crouch settle out.
            c.fan = TakeoffLean * (1 - Saturate(since / 0.4f));
            // Applied after the lean, so the landing crouch, 0.7 at arrival and gone 0.3 s later,
            // acts as a floor under it.
            c.crouch = Mathf.Max(c.crouch, 0.7f * (1 - Saturate(since / 0.3f)));
        }
    }
}
