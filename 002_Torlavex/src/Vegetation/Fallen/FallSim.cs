/*
 * Advances a felled tree, a chain of capsule bodies tied by pin, plane and bending joints, through
 * frames of twelve substeps each. Each substep integrates gravity and any gust into the pose. It
 * then moves bodies to satisfy the joints and pushes sphere samples along each capsule out of the
 * heightfield and the stump, recording each contact. Velocities are then rebuilt from the pose
 * change. The recorded contacts apply friction, bounce and rolling resistance, followed by joint
 * damping, drag and speed caps. After a counted break, a union-find pass marks pieces cut off from
 * the anchor.
 */
using System;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>
    /// The felling physics: short capsules the shape of the trunk and its limbs,
    /// hinged end to end, falling over under gravity. A fixed-point verlet
    /// integrator with inverse mass, pin and bend constraints with a restoring
    /// torque and a plastic heal, and contacts against a heightfield ground and
    /// the stump the tree was cut from.
    /// </summary>
    public sealed class FallSim
    {
        /// <summary>
        /// What this integrator computes. Bump it whenever a change to the
        /// contact, hinge, or friction model can move one body in one frame.
        /// </summary>
        public const int Version = 2;

        /// <summary>
        /// One simulated frame is this many substeps: each 60th of a second is
        /// split into twelve substeps of 1/720 s.
        /// </summary>
        public const int StepsPerSecond = 60;
        public const int Substeps = 12;
        /// <summary>
        /// Substeps per simulated second; every per-second rate in this class is divided by it to
        /// get its per-substep share.
        /// </summary>
        public const int PerSecond = StepsPerSecond * Substeps;

        /// <summary>
        /// Bodies and joints are held by value in arrays that grow by doubling, and only the first
        /// bodyCount and jointCount entries are live. Code changes them through ref so that the
        /// stored struct is what gets updated.
        /// </summary>
        public FallBody[] bodies = Array.Empty<FallBody>();
        public FallJoint[] joints = Array.Empty<FallJoint>();
        public int bodyCount;
        public int jointCount;

        /// <summary>
        /// Read for every active colliding body each substep, so it must be set before such bodies
        /// are stepped.
        /// </summary>
        public FallGround ground;

        /// <summary>A stump standing on the ground: a body that does not move
        /// and is round about the vertical axis through <see cref="stumpBase"/>.
        /// Below <see cref="stumpTop"/> a sample is pushed out sideways; above
        /// the cut it rests on the top. Zero radius turns it off.</summary>
        public FV3 stumpBase;
        public F stumpRadius;
        public F stumpTop;

        /// <summary>
        /// With these defaults, friction holds at 0.8 and slides at 0.6 of the normal push, and an
        /// impact keeps a quarter of its approach speed as bounce.
        /// </summary>
        public F gravity = F.Ratio(981, 100);
        public F staticFriction = F.Ratio(8, 10);
        public F dynamicFriction = F.Ratio(6, 10);
        public F restitution = F.Ratio(1, 4);

        /// <summary>Air drag as a fraction of speed lost per second, and as a
        /// fraction of spin lost per second.</summary>
        public F airLinear = F.Ratio(5, 100);
        public F airAngular = F.Ratio(3, 10);

        /// <summary>Rolling resistance per second: what keeps a felled log from
        /// rolling forever on flattish ground.</summary>
        public F rolling = F.Int(3);

        /// <summary>Scale applied to a plane joint's held offset.</summary>
        public F planeScale = F.One;

        /// <summary>A push added to every body above <see cref="gustMinY"/>
        /// for each frame before <see cref="gustUntil"/>.</summary>
        public int gustUntil = -1;
        /// <summary>
        /// The gust is a velocity per second, added as gust/720 each substep, so it acts as a
        /// steady acceleration. gustUntil is exclusive, so -1 lets no frame qualify.
        /// </summary>
        public FV3 gust;
        public F gustMinY;

        /// <summary>The gust only blows while this body stands higher than
        /// <see cref="gustTopY"/>. -1 runs it regardless.</summary>
        public int gustBody = -1;
        /// <summary>
        /// This default lies far below any sensible ground, so when a gust body is chosen the
        /// height test passes until a caller sets a real limit.
        /// </summary>
        public F gustTopY = F.Int(-1000000);

        /// <summary>The body the rest of the pile is tested for connection to:
        /// bodies no longer joined to it are marked free. -1 marks none.</summary>
        public int anchor = -1;
        /// <summary>
        /// The value of broken when MarkFree last ran. Starting at -1 forces one pass after the
        /// first frame, since broken starts at 0.
        /// </summary>
        private int brokenSeen = -1;
        /// <summary>
        /// Per-second damping for free bodies, applied on top of air drag.
        /// </summary>
        public F freeDamping = F.Int(3);

        /// <summary>Cap on a body's linear speed.</summary>
        public F maxSpeed = F.Int(25);

        /// <summary>Count of joints broken so far.</summary>
        public int broken;

        /// <summary>Damping per second applied to every body, when positive.</summary>
        public F settling;

        /// <summary>Cap on upward speed, when positive.</summary>
        public F riseCap;

        /// <summary>The first body not yet free that strikes something faster
        /// than <see cref="strikeSpeed"/> outside <see cref="strikeFoot"/> of
        /// the vertical axis, and the frame it did so.</summary>
        public int strikeFrame = -1;
        /// <summary>
        /// Stays -1 until the first qualifying hit; later hits never overwrite it.
        /// </summary>
        public int strikeBody = -1;
        public F strikeSpeed = F.Int(2);

        /// <summary>
        /// Rebuilt from zero every substep and grown by doubling; consumed by ContactVelocity once
        /// velocities have been rebuilt.
        /// </summary>
        private FallContact[] contacts = new FallContact[256];
        private int contactCount;

        /// <summary>
        /// Low-pass weight 250/720, about 0.347: each bend solve moves a joint's load about a third
        /// of the way toward the new torque.
        /// </summary>
        private static readonly F Smooth = F.Min(F.One, F.Ratio(250, 720));
        /// <summary>
        /// Thresholds in raw units. MinPin skips tiny pin and plane errors and MinBend tiny hinge
        /// errors. MinTangent and MinSlip skip tiny static and dynamic slips, and MinDev skips tiny
        /// rest drift. StumpAway keeps the side normal from dividing by a near-zero distance.
        /// </summary>
        private static readonly F MinPin = F.FromRaw(430L);
        private static readonly F MinBend = F.FromRaw(43L);
        private static readonly F MinTangent = F.FromRaw(430L);
        private static readonly F MinSlip = F.FromRaw(4295L);
        private static readonly F MinDev = F.FromRaw(43L);
        private static readonly F StumpAway = F.FromRaw(429497L);
        /// <summary>
        /// Samples stop short of each end by min(radius, 0.45·half), measured from the tip.
        /// </summary>
        private static readonly F SampleInset = F.Ratio(45, 100);
        /// <summary>
        /// Rest means no body end moved 0.01 or more over RunToRest's 18-frame window.
        /// </summary>
        private static readonly F RestMove = F.Ratio(1, 100);

        /// <summary>Whether the joints' share ratios have been computed from
        /// the bodies' masses.</summary>
        private bool massesSeen;

        /// <summary>Simulated time in seconds.</summary>
        public F Time => F.Ratio(frame, StepsPerSecond);

        /// <summary>
        /// Returns the new body's index, which joints, the anchor and gustBody refer to.
        /// </summary>
        public int AddBody(FallBody b)
        {
            if (bodyCount == bodies.Length)
                Array.Resize(ref bodies, Math.Max(16, bodies.Length * 2));
            bodies[bodyCount] = b;
            return bodyCount++;
        }

        public int AddJoint(FallJoint j)
        {
            if (jointCount == joints.Length)
                Array.Resize(ref joints, Math.Max(16, joints.Length * 2));
            joints[jointCount] = j;
            return jointCount++;
        }

        /// <summary>Set <paramref name="b"/>'s mass and moment of inertia from
        /// one density and an extra mass hung from it.</summary>
        public static void Cylinder(ref FallBody b, F density, F extraMass)
        {
            // Density times the volume π·r²·len of a cylinder of the body's radius and full
            // length, then extraMass added.
            F len = b.half * 2, rr = b.radius * b.radius;
            // π in raw fixed point.
            F m = density * F.FromRaw(13493037705L) * rr * len + extraMass;
            SetMass(ref b, m);
        }

        /// <summary>Set a body's mass and moment from a chosen mass, taking the
        /// body's radius and half-length as given.</summary>
        public static void SetMass(ref FallBody b, F m)
        {
            F len = b.half * 2, rr = b.radius * b.radius;
            // Zero or negative mass gives inverse mass zero, so no correction shifts the body's
            // centre.
            F invMass = m.raw > 0 ? F.One / m : F.Zero;
            b.mass = m;
            b.invMass = invMass;
            // The capsule axis is local y, so ia, the axial moment m·r²/2, goes in invI.y. ib is
            // the transverse moment m(3r²+L²) divided by Substeps, and it goes in x and z.
            F ia = m * rr / 2;
            F ib = m * (rr * 3 + len * len) / Substeps;
            // The axial moment is raised to at least a quarter of the transverse one. Example: m
            // 10, r 0.1, L 2 gives ia 0.05 and ib ≈ 3.358, so ia becomes ≈ 0.84.
            ia = F.Max(ia, ib / 4);
            b.invI = m.raw > 0 ? new FV3(F.One / ib, F.One / ia, F.One / ib) : FV3.Zero;
        }

        /// <summary>One frame: gravity, drag, verlet, then constraint passes,
        /// then velocity from the recovered motion and the ground's friction and
        /// restitution as velocity corrections.</summary>
        public void Step()
        {
            // Joint shares are computed from the masses once, before the first
            // substep.
            if (!massesSeen)
                MassesChanged();
            for (int sub = 0; sub < Substeps; sub++)
                Substep();
            // Incremented after the substeps. Breaks during this frame record the old value, while
            // strikes record frame + 1.
            frame++;
            // A joint broke this frame: recompute which bodies are free before
            // the caller reads this frame's state.
            if (broken != brokenSeen) MarkFree();
        }

        /// <summary>
        /// Union-find parents for MarkFree, reused between calls and regrown only when bodyCount
        /// outgrows it.
        /// </summary>
        private int[] root;

        private int Find(int i)
        {
            // Path halving: each step points a node at its grandparent, flattening later lookups.
            while (root[i] != i)
                i = root[i] = root[root[i]];
            return i;
        }

        /// <summary>
        /// Mark <see cref="FallBody.free"/> for the bodies that are not connected
        /// to <see cref="anchor"/> through the joints that are not broken:
        /// connectivity, not the list order.
        /// </summary>
        public void MarkFree()
        {
            brokenSeen = broken;
            // With no anchor the free flags keep whatever they held; brokenSeen is still updated,
            // so Step does not retry.
            if (anchor < 0) return;
            if (root == null || root.Length < bodyCount)
                root = new int[bodyCount];
            // Each body starts in its own set. Every unbroken body-to-body joint merges two sets,
            // while joints to the world (a < 0) merge nothing.
            for (int i = 0; i < bodyCount; i++) root[i] = i;
            for (int j = 0; j < jointCount; j++)
            {
                ref var jt = ref joints[j];
                if (!jt.broken && jt.a >= 0)
                    root[Find(jt.a)] = Find(jt.b);
            }
            int keep = Find(anchor);
            // Free exactly when a body's root differs from the anchor's, so the anchor itself is
            // never free.
            for (int i = 0; i < bodyCount; i++) bodies[i].free = Find(i) != keep;
        }

        /// <summary>How many substeps have run.</summary>
        public long substepsRun;

        private void Substep()
        {
            substepsRun++;
            // Decided once per substep from gustBody's centre height at the substep's start;
            // gustBody -1 skips that test.
            bool gusting = frame < gustUntil && (gustBody < 0 || bodies[gustBody].x.y > gustTopY);
            F gdt = gravity / PerSecond;
            FV3 gustPerStep = gust / PerSecond;
            for (int i = 0; i < bodyCount; i++)
            {
                ref var b = ref bodies[i];
                if (!b.active) continue;
                // The velocities before gravity are kept for Resolve's strike test and bounce
                // decision, which need the approach speed before this substep changes it.
                b.vPre = b.v;
                b.wPre = b.w;
                // Example: gravity 9.81 lowers v.y by 9.81/720 ≈ 0.0136 per substep, about 0.1635
                // per frame.
                b.v.y -= gdt;
                if (gusting && b.x.y > gustMinY) b.v += gustPerStep;
                // The previous pose is kept so that velocity can be rebuilt from the pose as it
                // stands after joints and contacts have moved it.
                b.xPrev = b.x;
                b.x += b.v / PerSecond;
                b.qPrev = b.q;
                b.q = FQ.AddRot(b.q, b.w / PerSecond);
            }
            // Joints are solved once each, in list order, so later joints see earlier corrections.
            // Plane joints run only SolvePlane; all others run SolvePin, and those that are not
            // pins add SolveBend.
            for (int j = 0; j < jointCount; j++)
            {
                ref var jt = ref joints[j];
                if (jt.broken) continue;
                // A joint whose body on either end is no longer active breaks.
                if (!bodies[jt.b].active || (jt.a >= 0 && !bodies[jt.a].active))
                {
                    jt.broken = true;
                    jt.breakFrame = frame;
                    broken++;
                    continue;
                }
                if (jt.plane)
                    SolvePlane(ref jt);
                else
                {
                    SolvePin(ref jt);
                    if (!jt.pin) SolveBend(ref jt);
                }
            }
            // Contacts of each body's samples with the ground and the stump.
            contactCount = 0;
            for (int i = 0; i < bodyCount; i++)
            {
                ref var b = ref bodies[i];
                if (!b.active || !b.collides) continue;
                // Bodies within reach of the stump skip the ground pruning. Any other body whose
                // centre sits higher above the ground than half·climbFactor + radius·reachFactor
                // cannot touch it, so its samples go untested.
                bool reach = stumpRadius.raw != 0
                    && !b.noStump && b.x.y <= stumpTop + b.half + b.radius;
                if (!reach && (b.x.y - ground.HeightAt(b.x.x, b.x.z)
                    - b.half * ground.climbFactor - b.radius * ground.reachFactor).raw > 0) continue;
                int n = b.samples;
                // Samples are spread evenly from -inset to +inset along local y, and n = 1 puts
                // one at the centre. Example: half 0.75, radius 0.25 and n 3 give inset 0.5 and
                // samples at -0.5, 0 and 0.5.
                F inset = b.half - F.Min(b.radius, b.half * SampleInset);
                for (int k = 0; k < n; k++)
                {
                    if ((b.skip & (1 << k)) != 0) continue;
                    F k0 = n == 1 ? F.Zero : -inset + inset * 2 * k / (n - 1);
                    FV3 p = b.Point(new FV3(F.Zero, k0, F.Zero));
                    GroundContact(i, p);
                    if (stumpRadius.raw > 0 && !b.noStump) StumpContact(i, p);
                }
            }
            for (int i = 0; i < bodyCount; i++)
            {
                ref var b = ref bodies[i];
                if (!b.active) continue;
                // Rebuilding velocity from the net pose change turns every joint and contact
                // correction into motion.
                b.v = (b.x - b.xPrev) * PerSecond;
                FQ dq = b.q * b.qPrev.Conj;
                // For a small turn the vector part is half the angle times the axis, hence the
                // factor of two. A negative w is flipped so the shorter way round is taken.
                b.w = dq.Vec * (PerSecond * 2);
                if (dq.w.raw < 0) b.w = -b.w;
            }
            // Contacts act only now, since the rebuild above would overwrite any velocity change
            // made earlier.
            for (int c = 0; c < contactCount; c++)
                ContactVelocity(ref contacts[c]);
            // Joint damping after friction, before drag.
            for (int j = 0; j < jointCount; j++)
            {
                ref var jt = ref joints[j];
                if (jt.broken || jt.pin || jt.plane || jt.damp.raw <= 0) continue;
                JointDamping(ref jt);
            }
            // Per-substep keep factors, floored at zero; 0.05 per second keeps 1 - 0.05/720 of the
            // speed each substep.
            F airLin = F.Max(F.Zero, F.One - airLinear / PerSecond);
            F airAng = F.Max(F.Zero, F.One - airAngular / PerSecond);
            F freeK = F.Max(F.Zero, F.One - freeDamping / PerSecond);
            for (int i = 0; i < bodyCount; i++)
            {
                ref var b = ref bodies[i];
                if (!b.active) continue;
                b.v *= airLin;
                b.w *= airAng;
                // A body no longer connected to the anchor is damped further.
                if (b.free)
                {
                    b.v *= freeK;
                    b.w *= freeK;
                }
                if (settling.raw > 0)
                {
                    F settleDamp = F.Max(F.Zero, F.One - settling / PerSecond);
                    b.v *= settleDamp;
                    b.w *= settleDamp;
                }
                // The speed cap rescales the whole vector, keeping its direction, after the rise
                // cap has clipped the upward part.
                if (riseCap.raw > 0 && b.v.y > riseCap) b.v.y = riseCap;
                F speed = b.v.Length;
                if (speed > maxSpeed)
                    b.v *= maxSpeed / speed;
                if (b.drag.raw > 0)
                {
                    // Drag grows with speed: the keep factor is 1/(1 + drag·speed/720), and the
                    // spin term uses half as a lever arm.
                    b.v *= Shrink(b.drag * b.v.Length / PerSecond);
                    b.w *= Shrink(b.drag * b.w.Length * b.half / PerSecond);
                }
            }
        }

        /// <summary>The argument below which <see cref="Shrink"/> takes its
        /// series.</summary>
        private static readonly F SeriesLimit = F.Ratio(1, 64);

        /// <summary>1/(1+x): a third-order series for small arguments, the
        /// division otherwise.</summary>
        private static F Shrink(F x)
        {
            // Example: at x 0.01 the series gives 0.990099, matching 1/1.01 to six places.
            if (x < SeriesLimit)
            {
                F x2 = x * x;
                return F.One - x + x2 - x2 * x;
            }
            return F.One / (F.One + x);
        }

        /// <summary>
        /// A distance constraint between two local points, solved with inverse
        /// mass and rotational inverse inertia so an end's effective mass reflects
        /// what's behind it.
        /// </summary>
        private void SolvePin(ref FallJoint jt)
        {
            ref var B = ref bodies[jt.b];
            FV3 pB = B.Point(jt.rb);
            bool hasA = jt.a >= 0;
            FV3 pA = hasA ? bodies[jt.a].Point(jt.ra) : jt.ra;
            // The two anchor points are driven together: d is the gap and the target is zero.
            FV3 diff = pA - pB;
            FV3 n = diff.Normalized(out F d);
            if (d < MinPin) return;

            FV3 rB = pB - B.x;
            FV3 cB = FV3.Cross(rB, n);
            FV3 aB = B.InvIWorld(cB);
            // B's inverse mass along n, counting both translation and the rotation a unit push at
            // rB causes; a world joint adds nothing for A.
            F denom = B.invMass + FV3.Dot(cB, aB);
            FV3 aA = default;
            F idA = F.Zero;
            if (hasA)
            {
                ref var A = ref bodies[jt.a];
                FV3 rA = pA - A.x;
                FV3 cA = FV3.Cross(rA, n);
                aA = A.InvIWorld(cA);
                idA = A.invMass + FV3.Dot(cA, aA);
            }

            // B moves toward A and A away from B, each by its own inverse mass and inertia, which
            // closes the gap to first order.
            F total = d / (idA + denom);
            B.x += n * (total * B.invMass);
            B.q = FQ.AddRot(B.q, aB * total);
            if (hasA)
            {
                ref var A = ref bodies[jt.a];
                A.x -= n * (total * A.invMass);
                A.q = FQ.AddRot(A.q, aA * -total);
            }
            // The pin releases once B has turned from its starting rotation by
            // more than the release angle.
            if (jt.release.raw > 0 && (B.q * jt.bStart.Conj).Measure > jt.release)
            {
                jt.broken = true;
                jt.breakFrame = frame;
                broken++;
            }
        }

        /// <summary>
        /// Holds B's end point at the joint's offset along a fixed normal from
        /// <see cref="FallJoint.ra"/>, correcting B alone.
        /// </summary>
        private void SolvePlane(ref FallJoint jt)
        {
            ref var B = ref bodies[jt.b];
            FV3 pB = B.Point(jt.rb);
            // s is how far B's point must move along normal to sit at offset·planeScale from ra,
            // which is used as a world point; its sign picks the push direction.
            F s = jt.offset * planeScale - FV3.Dot(pB - jt.ra, jt.normal);
            F m = F.Abs(s);
            if (m < MinPin) return;
            FV3 n = s.raw > 0 ? jt.normal : -jt.normal;
            FV3 rB = pB - B.x;
            FV3 cB = FV3.Cross(rB, n);
            FV3 aB = B.InvIWorld(cB);
            F lambda = m / (B.invMass + FV3.Dot(cB, aB));
            B.x += n * (lambda * B.invMass);
            B.q = FQ.AddRot(B.q, aB * lambda);
        }

        /// <summary>
        /// Relaxing angle constraint against one neighbour (the previous body, or
        /// the world for the first), with the joint's load, rupture, and plastic
        /// yield.
        /// </summary>
        private void SolveBend(ref FallJoint jt)
        {
            ref var B = ref bodies[jt.b];
            bool hasA = jt.a >= 0;
            FQ qa = hasA ? bodies[jt.a].q : FQ.Identity;
            // comp is the turn still separating B from A composed with rest. Flipping to
            // non-negative w keeps the shorter way, and twice the vector part approximates the
            // rotation vector.
            FQ comp = qa * jt.rest * B.q.Conj;
            if (comp.w.raw < 0) comp = FQ.Neg(comp);
            FV3 c = comp.Vec * 2;
            FV3 n = c.Normalized(out F mag);
            if (mag < MinBend) return;

            FV3 aB = B.InvIWorld(n);
            F wB = FV3.Dot(n, aB);
            FV3 aA = hasA ? bodies[jt.a].InvIWorld(n) : FV3.Zero;
            F wA = hasA ? FV3.Dot(n, aA) : F.Zero;
            // With a Baumgarte term the correction also counts the change of
            // the hinge angle since the previous substep.
            F dir;
            // Example: beta 0.004 gives bps 2.88. An error unchanged since the last substep
            // divides by 3.88·(wA+wB) + alpha, while a growing one adds 2.88 times its growth.
            // Without stiffness or beta, alpha alone softens the step, and alpha zero makes it
            // rigid.
            if (jt.k.raw > 0 && jt.beta.raw > 0)
            {
                FQ hingeOld = (hasA ? bodies[jt.a].qPrev : FQ.Identity) * jt.rest * B.qPrev.Conj;
                if (hingeOld.w.raw < 0) hingeOld = FQ.Neg(hingeOld);
                F pred = FV3.Dot(hingeOld.Vec * 2, n);
                F bps = jt.beta * PerSecond;
                dir = (mag + bps * (mag - pred)) / ((F.One + bps) * (wA + wB) + jt.alpha);
            }
            else dir = mag / (wA + wB + jt.alpha);
            B.q = FQ.AddRot(B.q, aB * dir);
            if (hasA)
            {
                ref var A = ref bodies[jt.a];
                A.q = FQ.AddRot(A.q, aA * -dir);
            }
            // Reaction torque, smoothed into the joint's load.
            F torque = dir * 5184 / 10;

            // Load follows the torque through the Smooth low-pass, so a one-substep spike raises
            // it by only about a third; peak keeps the largest load seen.
            jt.load += (torque - jt.load) * Smooth;
            if (jt.load > jt.peak) jt.peak = jt.load;

            // No stiffness means no rupture and no plastic model.
            if (jt.k.raw <= 0) return;
            // Rupture is tested before yield, so a load past both breaks the joint without plastic
            // flow.
            if (jt.load > jt.rupture)
            {
                jt.broken = true;
                jt.breakFrame = frame;
                broken++;
                return;
            }
            if (jt.load > jt.yield)
            {
                // Flow grows with the load's excess over yield and with 1/k. Its running total
                // breaks the joint once it passes plasticMax.
                F rate = (jt.load - jt.yield) / jt.k * Smooth;
                jt.plastic += rate;
                if (jt.plastic > jt.plasticMax)
                {
                    jt.broken = true;
                    jt.breakFrame = frame;
                    broken++;
                    return;
                }
                // Heal the rest orientation toward the current one by the
                // plastic rate; a deviation under MinDev is left alone.
                FQ newDq = (qa.Conj * B.q).Normalized;
                // nd is how far B, relative to A, has drifted from rest, in the same sense as
                // comp.
                FQ nd = jt.rest.Conj * newDq;
                if (nd.w.raw < 0) nd = FQ.Neg(nd);
                FV3 vH = nd.Vec;
                F dev = vH.Length * 2;
                if (dev > MinDev)
                {
                    // healed turns rest by about frac·dev, which equals rate, toward the current
                    // pose, capped at the whole drift. Example: drift 0.1 and rate 0.02 heal a
                    // fifth of it.
                    F frac = F.Min(F.One, rate / dev);
                    FQ healed = new FQ(vH.x * frac, vH.y * frac, vH.z * frac, F.One).Normalized;
                    jt.rest = (jt.rest * healed).Normalized;
                }
            }
        }

        /// <summary>
        /// Viscous damping on one joint: remove a fraction of the joint-relative
        /// velocity and angular velocity, shared between the ends by
        /// <see cref="FallJoint.shareB"/>.
        /// </summary>
        private void JointDamping(ref FallJoint jt)
        {
            ref var B = ref bodies[jt.b];
            // The share of the relative motion removed this substep, capped at all of it.
            F frac = F.Min(F.One, jt.damp / PerSecond);
            // A joint to the world damps B's own motion.
            if (jt.a < 0)
            {
                B.v *= F.One - frac;
                B.w *= F.One - frac;
                return;
            }
            ref var A = ref bodies[jt.a];
            // B's velocity relative to the one A's rigid motion would give at B's centre.
            FV3 dv = B.v - (A.v + FV3.Cross(A.w, B.x - A.x));
            FV3 dw = B.w - A.w;
            F shareB = jt.shareB;
            F shareA = F.One - shareB;
            // With shareB = mA/(mA+mB), B's momentum change mB·shareB·frac·dv equals A's opposite
            // one, so the pair's linear momentum is kept.
            B.v -= dv * (frac * shareB);
            B.w -= dw * (frac * shareB);
            A.v += dv * (frac * shareA);
            A.w += dw * (frac * shareA);
        }

        /// <summary>
        /// local is in the body's frame so ContactVelocity can locate the point after later
        /// corrections; lambdaN is the position push along n.
        /// </summary>
        private void AddContact(int i, FV3 local, FV3 n, F lambdaN, F vnPre)
        {
            if (contactCount == contacts.Length)
                Array.Resize(ref contacts, contacts.Length * 2);
            contacts[contactCount++] = new FallContact
            {
                body = i, local = local, n = n, lambdaN = lambdaN, vnPre = vnPre,
            };
        }

        private void GroundContact(int i, FV3 p)
        {
            ref var B = ref bodies[i];
            // Cheap height test before the normal is computed.
            if (p.y - ground.HeightAt(p.x, p.z) > B.radius * ground.reachFactor) return;
            F h = ground.Height(p.x, p.z, out FV3 nrm);
            // The vertical gap is projected onto the normal. Example: flat ground at 0, sample at
            // 0.2 and radius 0.25 give depth 0.05, with the contact at the sphere's point along
            // -nrm.
            F depth = B.radius - (p.y - h) * nrm.y;
            if (depth.raw <= 0) return;
            Resolve(i, p - nrm * B.radius, nrm, depth);
        }

        private void StumpContact(int i, FV3 p)
        {
            ref var B = ref bodies[i];
            // Samples below the stump base or above the top plus radius are ignored; r is measured
            // horizontally from the stump's axis.
            if (p.y > stumpTop + B.radius || p.y < stumpBase.y) return;
            F rx = p.x - stumpBase.x, rz = p.z - stumpBase.z;
            F r = F.FromRaw(FixedMath.LengthRaw(rx.raw, 0, rz.raw));
            if (r > stumpRadius + B.radius) return;
            // Near the top and inside the ring: rests on the cut.
            if (p.y > stumpTop - B.radius / 2 && r < stumpRadius)
            {
                F depth = stumpTop + B.radius - p.y;
                Resolve(i, p - FV3.Up * B.radius, FV3.Up, depth);
                return;
            }
            // Samples under the top band and nearer the axis than StumpAway get no side push,
            // since no outward direction can be formed.
            if (r > StumpAway)
            {
                F inv = F.One / r;
                // The side normal is purely horizontal.
                FV3 nn = new FV3(rx * inv, F.Zero, rz * inv);
                // Example: stump radius 0.23, sample radius 0.1 and r 0.3 give depth 0.03.
                F depth = stumpRadius + B.radius - r;
                Resolve(i, p - nn * B.radius, nn, depth);
            }
        }

        public FV3 strikePoint; // where the strike landed (strikeFrame >= 0)
        public F strikeFoot;    // the radius it had to land outside of

        private void Resolve(int i, FV3 c, FV3 n, F depth)
        {
            ref var B = ref bodies[i];
            FV3 rContact = c - B.x;
            F vn = FV3.Dot(B.vPre + FV3.Cross(B.wPre, rContact), n);
            // vn is this substep's pre-integration normal velocity at the contact.
            if (strikeBody < 0 && !B.free && vn < -strikeSpeed
                && c.x * c.x + c.z * c.z > strikeFoot * strikeFoot)
            {
                // Only the first hit by a non-free body is kept, with strikeFoot measured from the
                // world's vertical axis through the origin. Its frame is stamped frame + 1, the
                // value Step reaches after this frame.
                strikeBody = i;
                strikeFrame = frame + 1;
                strikePoint = c;
            }
            FV3 cross = FV3.Cross(rContact, n);
            FV3 aw = B.InvIWorld(cross);
            F denom = B.invMass + FV3.Dot(cross, aw);
            // Clears the full depth to first order, split between translation and rotation.
            F lambdaN = depth / denom;
            B.x += n * (lambdaN * B.invMass);
            B.q = FQ.AddRot(B.q, aw * lambdaN);

            // Static friction: where the contact point would have got to from its
            // start-of-substep position, cut back along the tangent.
            FV3 cLocal = B.q.Conj.Rotate(c + n * depth - B.x);
            FV3 contactPos = B.Point(cLocal);
            FV3 contactPrev = B.xPrev + B.qPrev.Rotate(cLocal);
            FV3 slip = contactPos - contactPrev;
            FV3 tvec = slip - n * FV3.Dot(slip, n);
            FV3 t = tvec.Normalized(out F tMag);
            if (tMag > MinTangent)
            {
                FV3 cr = FV3.Cross(contactPos - B.x, t);
                FV3 aw2 = B.InvIWorld(cr);
                F d2 = B.invMass + FV3.Dot(cr, aw2);
                F lambdaT = tMag / d2;
                // Static friction holds only if undoing the whole slip takes less than
                // staticFriction·lambdaN; otherwise the slip stays and the velocity pass applies
                // dynamic friction.
                if (lambdaT < staticFriction * lambdaN)
                {
                    B.x -= t * (lambdaT * B.invMass);
                    B.q = FQ.AddRot(B.q, aw2 * -lambdaT);
                }
            }

            AddContact(i, cLocal, n, lambdaN, vn);
        }

        /// <summary>
        /// Velocity-level correction for one contact, after the whole constraint
        /// set has moved bodies (velocity is recovered from positions afterward,
        /// so the contact must act on velocity directly).
        /// </summary>
        private void ContactVelocity(ref FallContact ct)
        {
            // Runs once per recorded contact, so a body with several contacts gets friction,
            // bounce and rolling resistance from each in turn.
            ref var B = ref bodies[ct.body];
            FV3 r = B.q.Rotate(ct.local);
            FV3 v = B.v + FV3.Cross(B.w, r);
            F vn = FV3.Dot(v, ct.n);
            FV3 tangent = v - ct.n * vn;
            FV3 t = tangent.Normalized(out F tMag);
            if (tMag > MinSlip)
            {
                FV3 cr = FV3.Cross(r, t);
                FV3 aw = B.InvIWorld(cr);
                F k = B.invMass + FV3.Dot(cr, aw);
                // Multiplying lambdaN, a position push, by 720 makes it a velocity-level impulse.
                // The friction impulse never exceeds what would stop the tangential motion.
                F jt = F.Min(dynamicFriction * ct.lambdaN * PerSecond, tMag / k);
                B.v -= t * (jt * B.invMass);
                B.w -= aw * jt;
            }
            // Bounce off an impact, never off a resting contact.
            F bounce = ct.vnPre < -(gravity * 2 / PerSecond)
                ? -(restitution * ct.vnPre) : F.Zero;
            // Example: gravity 9.81 sets the threshold at 2·9.81/720 ≈ 0.027; an approach of 4
            // with restitution 0.25 targets 1 outward. Only a shortfall is corrected, so a contact
            // never pulls.
            F dvn = bounce - vn;
            if (dvn.raw > 0)
            {
                FV3 cr = FV3.Cross(r, ct.n);
                FV3 aw = B.InvIWorld(cr);
                F k = B.invMass + FV3.Dot(cr, aw);
                F jn = dvn / k;
                B.v += ct.n * (jn * B.invMass);
                B.w += aw * jn;
            }
            // Rolling resistance.
            B.w *= F.Max(F.Zero, F.One - rolling / PerSecond);
        }

        /// <summary>Turns off every end sample that already touches the ground
        /// or the stump at the bodies' starting positions; returns how many.</summary>
        public int MaskStartingContacts()
        {
            // Uses Substep's sample spacing and GroundContact's depth test, but a plain cylinder
            // up to stumpTop + radius for the stump. Bits are only ever set, so call it after
            // posing and before stepping.
            int masked = 0;
            for (int i = 0; i < bodyCount; i++)
            {
                ref var b = ref bodies[i];
                if (!b.collides) continue;
                F inset = b.half - F.Min(b.radius, b.half * SampleInset);
                for (int k = 0; k < b.samples; k++)
                {
                    F k0 = b.samples == 1 ? F.Zero
                        : -inset + inset * 2 * k / (b.samples - 1);
                    FV3 p = b.Point(new FV3(F.Zero, k0, F.Zero));
                    F h = ground.Height(p.x, p.z, out FV3 nrm);
                    bool in0 = (b.radius - (p.y - h) * nrm.y).raw > 0;
                    if (stumpRadius.raw > 0 && !b.noStump)
                    {
                        F rx = p.x - stumpBase.x, rz = p.z - stumpBase.z;
                        F r = stumpRadius + b.radius;
                        if (p.y < stumpTop + b.radius
                            && F.FromRaw(FixedMath.LengthRaw(rx.raw, 0, rz.raw)) < r) in0 = true;
                    }
                    if (in0) { b.skip |= 1 << k; masked++; }
                }
            }
            return masked;
        }

        /// <summary>Greatest movement of any active body's end since the
        /// positions stored in <paramref name="ends"/>, which are then updated.
        /// A missing or mis-sized buffer is filled with far-away points.</summary>
        public F MaxEndMove(ref FV3[] ends)
        {
            // The far fill makes the first call return about a million, so a new buffer never
            // signals rest.
            if (ends == null || ends.Length != 2 * bodyCount)
            {
                ends = new FV3[2 * bodyCount];
                for (int i = 0; i < ends.Length; i++)
                    ends[i] = new FV3(F.Int(1_000_000), F.Zero, F.Zero);
            }
            F max = F.Zero;
            for (int i = 0; i < bodyCount; i++)
            {
                // Ends lie at ±half along local y; inactive bodies update their entries but never
                // raise the maximum.
                FallBody b = bodies[i];
                FV3 h = b.q.Rotate(new FV3(F.Zero, b.half, F.Zero));
                FV3 x0 = b.x - h, x1 = b.x + h;
                if (b.active)
                    max = F.Max(max, F.Max((x0 - ends[2 * i]).Length,
                                           (x1 - ends[2 * i + 1]).Length));
                ends[2 * i] = x0;
                ends[2 * i + 1] = x1;
            }
            return max;
        }

        /// <summary>Deactivates bodies that have fallen through into the ground;
        /// returns how many.</summary>
        public int Lost()
        {
            int n = 0;
            for (int i = 0; i < bodyCount; i++)
            {
                ref var b = ref bodies[i];
                if (!b.active || !b.collides) continue;
                // Only the centre is tested, 2 below the surface; joints on a body deactivated
                // here break in the next substep.
                if (b.x.y < ground.HeightAt(b.x.x, b.x.z) - F.Two)
                {
                    b.active = false;
                    n++;
                }
            }
            return n;
        }

        /// <summary>Call after changing any body's mass: each joint needs its
        /// <see cref="FallJoint.shareB"/> proportion recomputed.</summary>
        public void MassesChanged()
        {
            for (int j = 0; j < jointCount; j++)
            {
                ref var jt = ref joints[j];
                // Example: A 30 and B 10 give shareB 0.75, so damping puts three quarters of the
                // correction on the lighter B.
                jt.shareB = jt.a < 0 ? F.One
                    : bodies[jt.a].mass / (bodies[jt.a].mass + bodies[jt.b].mass);
            }
            massesSeen = true;
        }

        public int frame;

        /// <summary>
        /// Steps until the bodies come to rest or <paramref name="maxFrames"/>
        /// have run; returns the frames run. Rest is tested every 18 frames once
        /// 150 have passed.
        /// </summary>
        public int RunToRest(int maxFrames = 720, Action<FallSim> afterStep = null)
        {
            FV3[] ends = null;
            int start = frame;
            while (frame - start < maxFrames)
            {
                Step();
                afterStep?.Invoke(this);
                // frame is absolute, so culling happens on whole-second frames of the simulation,
                // not of this call.
                if (frame % StepsPerSecond == 0)
                {
                    Lost();
                }
                // MaxEndMove runs on every 18th frame even before 150, so each test compares with
                // the ends 18 frames earlier; the earliest stop is 162 frames.
                if ((frame - start) % 18 == 0
                    && MaxEndMove(ref ends) < RestMove
                    && frame - start > 150)
                    break;
            }
            return frame - start;
        }

        /// <summary>An FNV-1a style fold over the pose, the active flags and the
        /// joints' break frames.</summary>
        public ulong PoseHash()
        {
            ulong h = 1469598103934665603UL;
            // Raw values are folded, so a difference in the last bit of any pose value changes the
            // hash; unbroken joints add -1, broken ones their break frame.
            void Mix(long v) { h = (h ^ (ulong)v) * 1099511628211UL; }
            for (int i = 0; i < bodyCount; i++)
            {
                FallBody b = bodies[i];
                Mix(b.x.x.raw); Mix(b.x.y.raw); Mix(b.x.z.raw);
                Mix(b.q.x.raw); Mix(b.q.y.raw); Mix(b.q.z.raw); Mix(b.q.w.raw);
                Mix(b.active ? 1 : 0);
            }
            for (int j = 0; j < jointCount; j++)
                Mix(joints[j].broken ? joints[j].breakFrame : -1);
            return h;
        }
    }
}
