/*
 * Turns tree geometry into the pieces of the fall simulation: capsule bodies added to a FallSim,
 * breakable bend joints, unbreakable welds and paired world pins. A bend joint's stiffness,
 * rupture torque and yield come from the wood and the stem radius. Attach records each joint's
 * anchor in both bodies' local frames and their relative rest rotation, so both bodies must
 * already be added and placed before a joint is built. Turn and Spin then move the whole assembly
 * about a pivot, or set it spinning. Turn also refreshes every pin's starting rotation. Mix and
 * Rand give repeatable values from a seed and a salt.
 */
using System;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>
    /// Builds a tree's bodies and joints for the fall simulation.
    /// </summary>
    public static class FallBuild
    {
        /// <summary>
        /// Shortest capsule length; shorter or coincident ends are stretched to this so the
        /// half-length never reaches zero.
        /// </summary>
        internal static readonly F MinLength = F.Ratio(5, 100);
        private static readonly F MinRadius = F.Ratio(4, 1000);
        /// <summary>
        /// Capsules longer than this get three samples instead of two.
        /// </summary>
        private static readonly F ThreeSamples = F.Ratio(8, 10);
        private static readonly F QuarterPi = F.FromRaw(3373259426L);

        /// <summary>Deterministic hash of a value and a salt.</summary>
        public static uint Mix(uint h, uint salt)
        {
            // The salt is scrambled into the value first, so one seed with different salts gives
            // unrelated results. The shifts and multiplies that follow spread every input bit
            // across the word, using integers only.
            h ^= salt * 0x9E3779B9u;
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return h;
        }

        /// <summary>Deterministic value in [0, 1) from a seed and a salt.</summary>
        public static F Rand(uint seed, uint salt)
        {
            // Keeps 24 bits of the mixed hash and moves them up 8 bits in the raw value.
            return F.FromRaw((long)(Mix(seed, salt) & 0xFFFFFFu) << 8);
        }

        /// <summary>A capsule along p0 to p1.</summary>
        public static int Capsule(FallSim s, FV3 p0, FV3 p1, F radius, F density,
            int kind = 0)
        {
            F length;
            // Normalized also hands back the segment length. The rotation below falls back to
            // identity when the direction has zero length.
            FV3 dir = (p1 - p0).Normalized(out length);
            if (length < MinLength) length = MinLength;
            FallBody b = new FallBody
            {
                x = (p0 + p1) / 2,
                q = dir.SqrLength.raw == 0 ? FQ.Identity : FQ.FromTo(FV3.Up, dir),
                half = length / 2,
                radius = F.Max(MinRadius, radius),
                samples = length > ThreeSamples ? 3 : 2,
                active = true,
                collides = true,
                kind = kind
            };
            // Cylinder fills in b by reference from the density before AddBody takes it.
            FallSim.Cylinder(ref b, density, F.Zero);
            // The returned index is how joints name this body.
            return s.AddBody(b);
        }

        /// <summary>Holds a world point on two bodies, remembering where the joint began.</summary>
        public static void Attach(FallSim s, ref FallJoint j, FV3 at)
        {
            FallBody a = s.bodies[j.a];
            FallBody b = s.bodies[j.b];
            // Anchor expressed in each body's local frame by undoing its rotation, so it follows
            // the body as it moves.
            j.ra = a.q.Conj.Rotate(at - a.x);
            j.rb = b.q.Conj.Rotate(at - b.x);
            // Relative rotation of b as seen from a at attach time; a later Turn turns both bodies
            // alike and leaves this unchanged.
            j.rest = (a.q.Conj * b.q).Normalized;
        }

        /// <summary>Bending stiffness of a round rod from its wood, radius and length.</summary>
        public static F Stiffness(FallWood wood, F r, F ell)
        {
            // Fourth power of the radius, times the wood's modulus and QuarterPi, over the span
            // ell. The four radius factors are scaled by 100, 100, 10 and 10; for r = 0.1 they
            // give 10·10·1·1 = 100 before the other terms.
            return wood.elasticGPa * (r * 100) * (r * 100) * (r * 10) * (r * 10) * QuarterPi / ell;
        }

        /// <summary>How much torque a stem of this radius takes before it snaps.</summary>
        public static F RuptureTorque(FallWood wood, F r)
        {
            // Cube of the radius, each factor scaled by 10, times rupture strength and QuarterPi;
            // doubling r multiplies the result by 8.
            return wood.ruptureMPa * (r * 10) * (r * 10) * (r * 10) * QuarterPi;
        }

        private static readonly F SnagStrength = F.Ratio(6, 10);
        private static readonly F YieldLow = F.Ratio(55, 100);
        private static readonly F YieldHigh = F.Ratio(97, 100);
        private static readonly F PlasticLow = F.Ratio(9, 10);
        private static readonly F PlasticHigh = F.Ratio(8, 100);
        private static readonly F BrittleBase = F.Ratio(2, 10);
        private static readonly F BrittleThick = F.Ratio(3, 10);
        private static readonly F ThickFrom = F.Ratio(3, 100);
        private static readonly F ThickOver = F.Ratio(2, 10);
        private static readonly F JointDamp = F.Int(250);

        /// <summary>A breakable bend at a point on two bodies' surfaces. Returns its index.</summary>
        public static int Bend(FallSim s, int a, int b, FV3 at, F r, FallWood wood,
            F strength, F jitter, int kind)
        {
            // The bending span is the two bodies' half-lengths added.
            F ell = s.bodies[a].half + s.bodies[b].half;
            F rupture = RuptureTorque(wood, r) * SnagStrength * strength;
            // Brittleness adds the wood's value, a base of 0.2, jitter centred on 0.5 (jitter 1
            // adds 0.25, jitter 0 takes 0.25 off), and up to 0.3 more as r grows from 0.03 to
            // 0.23. The sum is then clamped to [0, 1].
            F brittle = F.Clamp01(wood.brittle + BrittleBase
                + (jitter - F.Half) / 2
                + BrittleThick * F.Clamp01((r - ThickFrom) / ThickOver));
            // Fully brittle joints yield at 97% of rupture with 0.08 plastic room. Fully tough
            // ones yield at 55% and allow up to 0.9.
            FallJoint j = new FallJoint
            {
                a = a,
                b = b,
                rupture = rupture,
                yield = F.Lerp(YieldLow, YieldHigh, brittle) * rupture,
                plasticMax = F.Lerp(PlasticLow, PlasticHigh, brittle),
                damp = JointDamp,
                radius = r,
                kind = kind
            };
            j.SetStiffness(Stiffness(wood, r, ell));
            // Needs both bodies already in s.
            Attach(s, ref j, at);
            return s.AddJoint(j);
        }

        /// <summary>A weld at a point on two bodies that never yields or breaks. Returns its index.</summary>
        public static int Weld(FallSim s, int a, int b, FV3 at, int kind)
        {
            // MaxValue limits mean this joint never yields or breaks; damp and radius keep their
            // defaults.
            FallJoint j = new FallJoint
            {
                a = a,
                b = b,
                yield = F.MaxValue,
                rupture = F.MaxValue,
                plasticMax = F.MaxValue,
                kind = kind
            };
            Attach(s, ref j, at);
            return s.AddJoint(j);
        }

        /// <summary>
        /// Pins a body to the world at two points, either side of a pivot along an axis,
        /// each with the given release.
        /// </summary>
        public static void Hinge(FallSim s, int body, FV3 pivot, FV3 axis,
            F halfWidth, F release, int kind)
        {
            // i takes only -1 and 1, placing one pin on each side of the pivot, halfWidth away
            // along the axis.
            for (int i = -1; i <= 1; i += 2)
            {
                FV3 at = pivot + axis * (halfWidth * i);
                FallBody b = s.bodies[body];
                // a = -1 marks the world side. ra holds the world point itself rather than a local
                // offset, and bStart records the body's rotation when pinned.
                FallJoint j = new FallJoint
                {
                    a = -1,
                    b = body,
                    pin = true,
                    ra = at,
                    rb = b.q.Conj.Rotate(at - b.x),
                    release = release,
                    bStart = b.q,
                    kind = kind
                };
                s.AddJoint(j);
            }
        }

        /// <summary>Turns every body about a pivot and resets the pins' starting orientation.</summary>
        public static void Turn(FallSim s, FV3 pivot, FQ turn)
        {
            for (int i = 0; i < s.bodyCount; i++)
            {
                ref FallBody b = ref s.bodies[i];
                // Position and orientation turn together, so the local anchors of joints stay
                // valid.
                b.x = pivot + turn.Rotate(b.x - pivot);
                b.q = (turn * b.q).Normalized;
            }
            for (int j = 0; j < s.jointCount; j++)
            {
                // Only bStart is refreshed to the turned rotation; a pin's world point ra is left
                // where it was.
                if (s.joints[j].pin) s.joints[j].bStart = s.bodies[s.joints[j].b].q;
            }
        }

        /// <summary>Spins every body about a pivot.</summary>
        public static void Spin(FallSim s, FV3 pivot, FV3 w)
        {
            for (int i = 0; i < s.bodyCount; i++)
            {
                ref FallBody b = ref s.bodies[i];
                b.w = w;
                // Rigid spin: every body gets the same angular velocity, plus the linear velocity
                // w × (x − pivot). For example, w = (0,0,1) at offset (1,0,0) gives v = (0,1,0).
                b.v = FV3.Cross(w, b.x - pivot);
            }
        }

        /// <summary>A unit direction from a turn about up and an elevation.</summary>
        public static FV3 Direction(int turn16, int up16)
        {
            var t = FixedMath.SinCos(turn16);
            F sinT = t.Item1;
            F cosT = t.Item2;
            var u = FixedMath.SinCos(up16);
            F sinU = u.Item1;
            F cosU = u.Item2;
            // Turn sweeps around the horizontal plane and elevation lifts toward up; turn 0 and up
            // 0 give (1, 0, 0).
            return new FV3(cosT * cosU, sinU, sinT * cosU);
        }

        /// <summary>Rotation about an axis by a turn angle.</summary>
        public static FQ AxisAngle(FV3 axis, int turn16)
        {
            // Half the angle feeds sin and cos, as an axis-angle rotation needs; halving an odd
            // integer turn drops its lowest unit.
            var t = FixedMath.SinCos(turn16 / 2);
            F sin = t.Item1;
            F cos = t.Item2;
            return FQ.AxisSinCos(axis, sin, cos);
        }
    }
}
