/*
 * Builds a fall from a plant's placement. Start quantizes the rotation, scale and site
 * coordinates, samples the ground field around the foot and calls Build. Build creates one capsule
 * body per rig body, cuts or snaps the trunk or lifts a root plate, joins the rest with bends,
 * pins the falling part at a pivot, leans it and pre-stresses it. It then seeds spin, gust and
 * pace state in the returned FallStart. Every random choice is a FallBuild.Rand draw from the
 * plant id's FNV-1a seed under its own index. InputHash folds all inputs and the ground into one
 * 64-bit value.
 */
using System;
using System.Linq;
using Torlavex.Play;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>
    /// The construction of a fall: the wood's properties, the confining planes, and
    /// <see cref="Start"/> — one setup, poised for the integration loop.
    /// </summary>
    public static class FallSetup
    {
        /// <summary>The construction's content version, mixed into <see cref="InputHash"/>.</summary>
        public const int Version = 19;

        /// <summary>The wood properties by species.</summary>
        public static FallWood WoodOf(string species)
        {
            // Unknown or null species fall through to the default wood.
            switch (species)
            {
                case "acacia-koa":
                    return new FallWood(F.Int(610), F.Ratio(104, 10), F.Int(87), F.Ratio(45, 100));
                case "kiawe":
                    return new FallWood(F.Int(850), F.Int(7), F.Int(80), F.Ratio(3, 10));
                case "wiliwili":
                    return new FallWood(F.Int(300), F.Ratio(35, 10), F.Int(30), F.Ratio(6, 10));
                default:
                    return new FallWood(F.Int(600), F.Int(9), F.Int(70), F.Ratio(45, 100));
            }
        }

        /// <summary>The chance that a fall lifts a root plate, by wood.</summary>
        public static F PlateChance(string species)
        {
            switch (species)
            {
                case "acacia-koa":
                    return F.Ratio(6, 10);
                case "wiliwili":
                    return F.Ratio(35, 100);
                default:
                    return F.Half;
            }
        }

        /// <summary>Whether this fall's trunk comes up with a root plate.</summary>
        public static bool LiftsPlate(FallRig rig, string plantId)
        {
            return LiftsPlate(rig, Seed(plantId));
        }

        private static bool LiftsPlate(FallRig rig, uint seed)
        {
            // A plate is forced when the rig has several base stems or nowhere to snap; otherwise
            // draw 3 of the seed decides.
            return rig.baseStems > 1 || rig.snapBodies.Length == 0
                                     || FallBuild.Rand(seed, 3) < PlateChance(rig.species);
        }

        /// <summary>The FNV-1a hash of a plant id that seeds its random draws.</summary>
        public static uint Seed(string plantId)
        {
            // 32-bit FNV-1a over UTF-16 code units, each xored in whole rather than byte by byte.
            // A null id hashes the same as an empty one.
            var h = 0x811c9dc5u;
            var s = plantId ?? "";
            for (var i = 0; i < s.Length; i++)
            {
                h ^= s[i];
                h *= 16777619u;
            }

            return h;
        }

        /// <summary>
        /// A rotation in radians as an even yaw in turns/65536, rounded half up.
        /// </summary>
        public static int YawTurn16(double rotation)
        {
            // The half-size angle is rounded half up, then doubled so the yaw is always even.
            // Build relies on this to halve it exactly for the quaternion. The mask wraps
            // negatives and full turns into 0..65534.
            var t = (180.0 - rotation * 57.29577951308232) * 91.02222222222223;
            var f = Math.Floor(t);
            var trunc = t - f >= 0.5 ? f + 1.0 : f;
            // Written as a negated comparison so that NaN and infinities are rejected too.
            if (!(Math.Abs(trunc) < 1e9))
                throw new ArgumentOutOfRangeException(nameof(rotation), rotation,
                    "A plant's rotation must be a finite angle in radians.");
            var rounded = (long)trunc;
            return (int)((rounded * 2) & 65535);
        }

        private static long RoundJs(double x)
        {
            // Rounds half toward positive infinity: 2.5 becomes 3 and -2.5 becomes -2. The bound
            // rejects NaN, infinities and values too large to fit in a long.
            var f = Math.Floor(x);
            var r = x - f >= 0.5 ? f + 1.0 : f;
            if (!(Math.Abs(r) < 9e15))
                throw new ArgumentOutOfRangeException(nameof(x), x,
                    "A fall input must be a finite number.");
            return (long)r;
        }

        /// <summary>A coordinate in metres as fixed point, quantized to millimetres.</summary>
        public static F Millimeters(double meters)
        {
            // Example: 1.2345 m is 1234.5 mm, which rounds to 1235. The raw value is 1235 << 32 /
            // 1000, the 32-fraction-bit form of 1.235. The int range check keeps the shift within
            // a long.
            var mm = RoundJs(meters * 1000.0);
            if (mm <= int.MinValue || mm > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(meters), meters,
                    "A site coordinate must lie within 2,000 km.");
            return F.FromRaw((mm << 32) / 1000);
        }

        /// <summary>A copy's scale as fixed point, quantized to 2^-16; a scale that is not positive is one.</summary>
        public static F Scale(double scale)
        {
            if (!(scale > 0)) return F.One;
            // Example: a scale of 1.5 gives ws = 98304, raw 98304 << 16, which is exactly 1.5. A
            // NaN scale also takes the early return of one.
            var ws = RoundJs(scale * 65536.0);
            if (ws < 1 || ws >= (1L << 22))
                throw new ArgumentOutOfRangeException(nameof(scale), scale,
                    "A copy's scale must lie between 2^-16 and 64.");
            return F.FromRaw(ws << 16);
        }

        /// <summary>Builds the fall from a plant's placement; null where the field cannot be
        /// sampled around the foot.</summary>
        public static FallStart Start(
            FallRig rig,
            string plantId,
            double rotation,
            double scale,
            double baseX,
            double baseZ,
            FieldTriangles field,
            out F footY,
            bool ownLean = false,
            int cutCm = 0)
        {
            var inputs = new FallInputs
            {
                plantId = plantId,
                bearing = FallenTrees.Bearing(plantId),
                yawTurn16 = YawTurn16(rotation),
                scale = Scale(scale),
                ownLean = ownLean,
                uncaught = !CatchOn,
                cutCm = Math.Max(0, cutCm)
            };
            var sx = Millimeters(baseX);
            var sz = Millimeters(baseZ);
            // The ground is sampled over 1.4 times the scaled height plus 6 m around the foot.
            // footY is filled by the sampler, and null is returned when it yields no ground.
            var halo = FallRig.Length(rig.height) * inputs.scale * 14 / 10 + F.Int(6);
            var ground = FallField.Sample(field, sx, sz, halo, out footY);
            return ground == null ? null : Build(rig, in inputs, ground);
        }

        // Piecewise-linear x^0.42 over [0, 3] in steps of 0.1.
        private static F PowPoint42(F x)
        {
            // Example: x = 0.25 gives scaled 2.5 and i = 2, so the result lies halfway between the
            // 0.2 and 0.3 entries. i is capped one below the end, so x = 3 lands exactly on the
            // last entry.
            var scaled = F.Clamp(x * 10, F.Zero, F.Int(Pow042.Length - 1));
            var i = Math.Min(scaled.FloorToInt(), Pow042.Length - 2);
            var lo = F.FromRaw(Pow042[i]);

            return lo + (F.FromRaw(Pow042[i + 1]) - lo) * (scaled - F.Int(i));
        }

        /// <summary>
        /// Builds the simulation for a rig on its ground: the bodies and bends, the cut or the
        /// root plate, the pin the fall turns about, the initial lean and spin, and the gust.
        /// </summary>
        public static FallStart Build(FallRig rig, in FallInputs inputs, FallGround ground)
        {
            if (rig == null) throw new ArgumentNullException(nameof(rig));
            if (ground == null) throw new ArgumentNullException(nameof(ground));
            if (rig.mainStem.Length == 0)
                throw new ArgumentException("Fall rig " + rig.Key + " has no main stem.");
            // SinCos is called with the half yaw to build the quaternion, which must be an exact
            // integer.
            if ((inputs.yawTurn16 & 1) != 0)
                throw new ArgumentException(
                    "The yaw must be an even number of turns/65536 (FallSetup.YawTurn16).");

            var sim = new FallSim { ground = ground };
            var wood = WoodOf(rig.species);
            var seed = Seed(inputs.plantId);
            var count = rig.BodyCount;
            var scale = inputs.scale;
            var yawSc = FixedMath.SinCos(inputs.yawTurn16 / 2);
            var yaw = FQ.AxisSinCos(FV3.Up, yawSc.Item1, yawSc.Item2);

            // Every object-space rig point goes through here: scaled by the copy's scale, then
            // yawed about the vertical.
            FV3 P(FV3 objectPoint)
            {
                return yaw.Rotate(objectPoint * scale);
            }

            // Twig area and twig volume below scale with the square and cube of the copy's scale.
            var area = scale * scale;
            var volume = area * scale;
            var start = new FallStart
            {
                sim = sim,
                rigBodies = count,
                restX = new FV3[count],
                restQ = new FQ[count],
                still = new bool[count],
                onMain = new bool[count],
                ownLean = inputs.ownLean,
                caught = !inputs.uncaught
            };
            start.paced = start.caught && inputs.ownLean;
            // A caught fall loses all bounce and gets heavy damping on free pieces.
            if (start.caught)
            {
                sim.restitution = F.Zero;
                sim.freeDamping = F.Int(6);
            }

            foreach (var i in rig.mainStem) start.onMain[i] = true;

            // A cut shortens the main-stem body the cut height crosses to start at the cut.
            var cutBody = -1;
            var cutStart = FV3.Zero;
            var cutEnd = FV3.Zero;
            var cutY = F.Ratio(inputs.cutCm, 100);
            if (inputs.cutCm > 0 && rig.baseStems == 1)
            {
                // Walks the main stem from the base up. If a body already starts above the cut
                // height, no body is cut. Example: a body from y 0.2 to 1.2 with a 0.5 cut gives
                // cutAlong 0.3. A stub shorter than MinLength is stretched to that length along
                // the body.
                foreach (var i in rig.mainStem)
                {
                    var from = P(rig.Start(i));
                    var to = P(rig.End(i));
                    if (from.y > cutY) break;
                    if (to.y <= cutY) continue;
                    cutBody = i;
                    start.cutAlong = (cutY - from.y) / (to.y - from.y);
                    cutStart = from + (to - from) * start.cutAlong;
                    cutEnd = (to - cutStart).Length < FallBuild.MinLength
                        ? cutStart + (to - from).Normalized() * FallBuild.MinLength
                        : to;
                    break;
                }
            }

            for (var i = 0; i < count; i++)
            {
                // Body i of the sim is indexed as rig body i right after this call.
                FallBuild.Capsule(sim,
                    i == cutBody ? cutStart : P(rig.Start(i)),
                    i == cutBody ? cutEnd : P(rig.End(i)),
                    FallRig.Length(rig.radius[i]) * scale, wood.density, 0);
                ref var body = ref sim.bodies[i];
                FallSim.Cylinder(ref body, wood.density, wood.density * FallRig.Volume(rig.twigVolume[i]) * volume);
                // Drag is DragFactor times the capsule's side profile (2·radius by 2·half) plus
                // the twig area, per unit mass.
                body.drag = DragFactor * (body.radius * body.half * 4 + FallRig.Length(rig.twigArea[i]) * area)
                            / body.mass;
                start.restX[i] = body.x;
                start.restQ[i] = body.q;
            }

            start.plate = cutBody < 0 && LiftsPlate(rig, seed);
            if (!start.plate)
            {
                if (cutBody >= 0)
                {
                    start.snapBody = cutBody;
                }
                else
                {
                    // The snap body is drawn from the rig's snap list with draw 4, clamped in case
                    // the draw reaches the list's length.
                    var pick = Math.Min((FallBuild.Rand(seed, 4) * rig.snapBodies.Length).FloorToInt(),
                        rig.snapBodies.Length - 1);
                    start.snapBody = rig.snapBodies[pick];
                }

                // Everything below the snap stays standing.
                foreach (var i in rig.mainStem)
                {
                    if (i == start.snapBody) break;
                    start.still[i] = true;
                }

                // One forward pass: a branch stays standing when its parent does, or when it
                // leaves the cut body below the cut height. A parent with a higher index than its
                // child is not reached in this pass.
                for (var i = 0; i < count; i++)
                {
                    var parent = rig.previous[i];
                    if (start.still[i] || i == start.snapBody || parent < 0) continue;
                    if (start.still[parent]
                        || parent == cutBody && !start.onMain[i] && P(rig.Start(i)).y < cutY)
                        start.still[i] = true;
                }

                for (var i = 0; i < count; i++)
                {
                    if (!start.still[i]) continue;
                    sim.bodies[i].active = false;
                    sim.bodies[i].collides = false;
                }
            }

            // Each moving body is bent to its parent, except the snap body, whose missing joint is
            // the break. The jitter draw is keyed by the pair, and the last argument marks whether
            // the body continues the parent's line (0) or branches off it (1).
            for (var i = 0; i < count; i++)
            {
                var parent = rig.previous[i];
                if (parent < 0 || i == start.snapBody || start.still[i]) continue;
                var jitter = FallBuild.Rand(seed, (uint)(parent * 7919 + i * 104729));
                FallBuild.Bend(sim, parent, i, P(rig.Start(i)), FallRig.Length(rig.jointRadius[i]) * scale, wood,
                    FallRig.Share(rig.jointStrength[i]), jitter, rig.next[parent] == i ? 0 : 1);
            }

            var bearing = FallenTrees.Direction(inputs.bearing);
            // The bearing's components are read in ten-thousandths, with the second negated to
            // become z.
            var direction = new FV3(F.Ratio((int)bearing.Item1, 10000), F.Zero,
                F.Ratio((int)(-bearing.Item2), 10000)).Normalized();
            if (inputs.ownLean)
            {
                // Own-lean falls go the way the stem already leans, but only when its horizontal
                // spread exceeds 5% of its length.
                var spread = P(rig.End(rig.mainStem[rig.mainStem.Length - 1])) - P(rig.Start(rig.mainStem[0]));
                var flat = new FV3(spread.x, F.Zero, spread.z);
                if (flat.Length > spread.Length * F.Ratio(5, 100)) direction = flat.Normalized();
            }

            // A horizontal axis perpendicular to the fall direction; every lean, spin and drive
            // turns about it.
            var axis = FV3.Cross(FV3.Up, direction).Normalized();
            start.direction = direction;
            start.axis = axis;

            int baseBody;
            FV3 pivot;
            if (start.plate)
            {
                var trunk = FallRig.Length(rig.trunkRadius) * scale;
                // Plate radius = 1.8 · (trunk diameter)^0.42, kept between three trunk radii and 3
                // m. Its depth is 35% of the radius, kept between 0.3 m and 0.8 m.
                var plateRadius = F.Clamp(F.Ratio(18, 10) * PowPoint42(trunk * 2), trunk * 3, F.Int(3));
                var depth = F.Clamp(plateRadius * F.Ratio(35, 100), F.Ratio(3, 10), F.Ratio(8, 10));
                var plate = new FallBody
                {
                    x = new FV3(F.Zero, -depth / 2, F.Zero),
                    q = FQ.Identity,
                    half = depth / 2,
                    radius = plateRadius,
                    samples = 0,
                    active = true,
                    collides = false,
                    kind = 1
                };
                var rigMass = F.Zero;
                for (var i = 0; i < count; i++) rigMass += sim.bodies[i].mass;
                var plateVolume = Pi * plateRadius * plateRadius * depth;
                // The density is the lower of Soil and the value that would put a quarter of the
                // rig's mass into plateVolume.
                FallSim.Cylinder(ref plate, F.Min(Soil, rigMass / 4 / plateVolume), F.Zero);
                baseBody = sim.AddBody(plate);
                for (var i = 0; i < count; i++)
                {
                    // Every root body of the rig is welded to the plate, which then turns about a
                    // pin a quarter radius ahead of centre.
                    if (rig.previous[i] < 0) FallBuild.Weld(sim, baseBody, i, P(rig.Start(i)), 2);
                }

                pivot = direction * (plateRadius / 4);
                start.pinJoint = Pin(sim, baseBody, pivot, F.Zero);
            }
            else
            {
                baseBody = start.snapBody;
                var foot = cutBody >= 0 ? cutStart : P(rig.Start(start.snapBody));
                var footRadius = FallRig.Length(cutBody >= 0 ? rig.radius[cutBody] : rig.jointRadius[start.snapBody])
                                 * scale;
                // The hinge sits three quarters of the foot radius ahead of the foot in the fall
                // direction. The stump takes 95% of that radius.
                pivot = foot + direction * (footRadius * 3 / 4);
                start.pinRelease = Release(seed);
                start.pinJoint = Pin(sim, start.snapBody, pivot, F.Zero);
                sim.bodies[start.snapBody].noStump = true;
                if (rig.next[start.snapBody] >= 0) sim.bodies[rig.next[start.snapBody]].noStump = true;
                sim.stumpBase = new FV3(foot.x, F.Zero, foot.z);
                sim.stumpRadius = footRadius * 95 / 100;
                sim.stumpTop = foot.y;
            }

            start.pivot = pivot;
            // Lean is 6° plus 6° times draw 8 for a plate, or 3° plus 5° times the draw for a
            // snap. A paced fall starts upright and takes draw 8 for its pendulum angle instead,
            // so the draw is never used twice. Example: 9° becomes floor(9 · 65536 / 360) = 1638.
            var leanDegrees = start.paced
                ? F.Zero
                : start.plate
                    ? F.Int(6) + F.Int(6) * FallBuild.Rand(seed, 8)
                    : F.Int(3) + F.Int(5) * FallBuild.Rand(seed, 8);
            start.leanTurn16 = (leanDegrees * 65536 / 360).FloorToInt();
            FallBuild.Turn(sim, pivot, FallBuild.AxisAngle(axis, start.leanTurn16));
            // Contacts already touching in the leaned pose are masked before any step runs.
            sim.MaskStartingContacts();

            // Planes hold the main stem's ends in the fall's plane.
            if (!inputs.ownLean)
            {
                foreach (var i in rig.mainStem)
                {
                    if (start.still[i]) continue;
                    var body = sim.bodies[i];
                    // Both ends of each moving main-stem body are held to their current offset
                    // along the axis, keeping the stem in the fall's plane.
                    for (var end = -1; end <= 1; end += 2)
                    {
                        var tip = new FV3(F.Zero, body.half * end, F.Zero);
                        sim.AddJoint(new FallJoint
                        {
                            a = -1,
                            b = i,
                            plane = true,
                            ra = FV3.Zero,
                            rb = tip,
                            normal = axis,
                            offset = FV3.Dot(body.Point(tip), axis),
                            kind = 5
                        });
                    }
                }
            }

            // Prestress must follow the pin and planes it suspends, and come before the chord and
            // spin are measured.
            Prestress(sim, baseBody);

            start.chordLow = -1;
            foreach (var i in rig.mainStem)
            {
                if (start.still[i]) continue;
                start.chordLow = i;
                break;
            }

            start.chordHigh = rig.mainStem[rig.mainStem.Length - 1];
            var chord = start.Chord(sim);
            start.chordLength = chord.Length;
            start.chordUp0 = start.chordLength.raw > 0 ? chord.y / start.chordLength : F.One;
            // Unpaced falls start at 0.12 plus 0.1 times draw 6 about the axis. Each body gets the
            // rigid velocity spin × (x - pivot) about the pivot.
            start.spin0 = start.paced ? F.Zero : F.Ratio(12, 100) + F.Ratio(1, 10) * FallBuild.Rand(seed, 6);
            var spin = axis * start.spin0;
            for (var i = 0; i < sim.bodyCount; i++)
            {
                ref var body = ref sim.bodies[i];
                if (!body.active) continue;
                body.w = spin;
                body.v = FV3.Cross(spin, body.x - pivot);
            }

            // Gust strength is 4.5 plus 2 times draw 7, along the fall direction. A paced fall has
            // no gust window.
            sim.gust = direction * (F.Ratio(45, 10) + F.Int(2) * FallBuild.Rand(seed, 7));
            sim.gustUntil = start.paced ? -1 : 600;
            sim.gustBody = start.chordHigh;
            sim.gustTopY = sim.bodies[start.chordHigh].x.y * 3 / 10;
            sim.gustMinY = FallRig.Length(rig.height) * scale * 4 / 10;
            sim.anchor = start.plate ? rig.mainStem[0] : start.snapBody;
            sim.strikeFoot = F.Max(F.One, FallRig.Length(rig.height) * scale * 15 / 100);
            if (start.paced)
            {
                // paceK is ThreeG / 2 over the scaled height, with the height floored at 1 m. The
                // pendulum starts at 1° plus 1.5° times draw 8, in radians.
                start.paceK = F.Ratio(2943, 200) / F.Max(F.One, FallRig.Length(rig.height) * scale);
                start.paceAngle = (F.One + F.Ratio(3, 2) * FallBuild.Rand(seed, 8)) * Pi / 180;
            }

            start.inputHash = InputHash(rig, in inputs, ground);
            return start;
        }

        /// <summary>The pin's release, from a random angle between 20° and 55°.</summary>
        private static F Release(uint seed)
        {
            var degrees = F.Int(20) + F.Int(35) * FallBuild.Rand(seed, 5);
            // Item1 of SinCos at half the angle, doubled: 2·sin(θ/2). The degrees are floored to
            // turns/65536 before halving.
            return FixedMath.SinCos((degrees * 65536 / 360).FloorToInt() / 2).Item1 * 2;
        }

        private static int Pin(FallSim s, int b, FV3 at, F release)
        {
            var body = s.bodies[b];
            return s.AddJoint(new FallJoint
            {
                a = -1,
                b = b,
                pin = true,
                ra = at,
                rb = body.q.Conj.Rotate(at - body.x),
                release = release,
                bStart = body.q,
                kind = 3
            });
        }

        /// <summary>
        /// Lets the rig sag under its own weight with the base held, takes the sag into the
        /// bends' rest poses, then restores the bodies and the sim's clock.
        /// </summary>
        private static void Prestress(FallSim s, int baseBody)
        {
            // Pins and planes are suspended and a fixed weld holds the base in place. Forty
            // heavily damped steps without gust let the rig sag.
            var saved = (FallBody[])s.bodies.Clone();
            var reopen = new bool[s.jointCount];
            for (var i = 0; i < s.jointCount; i++)
            {
                if (!(s.joints[i].pin || s.joints[i].plane) || s.joints[i].broken) continue;
                s.joints[i].broken = true;
                reopen[i] = true;
            }

            var root = s.bodies[baseBody];
            s.AddJoint(new FallJoint
            {
                a = -1,
                b = baseBody,
                ra = root.x,
                rb = FV3.Zero,
                rest = root.q,
                yield = F.MaxValue,
                rupture = F.MaxValue,
                plasticMax = F.MaxValue,
                kind = 4
            });

            var airLinear = s.airLinear;
            var airAngular = s.airAngular;
            var gustUntil = s.gustUntil;
            s.airLinear = F.Int(3);
            s.airAngular = F.Int(6);
            s.gustUntil = -1;
            for (var i = 0; i < 40; i++) s.Step();
            // Drops the temporary weld, which is the last joint added, before the bends are read.
            s.jointCount--;
            for (var i = 0; i < s.jointCount; i++)
            {
                ref var j = ref s.joints[i];
                if (reopen[i])
                {
                    j.broken = false;
                }
                else if (!j.pin && !j.plane && j.a >= 0)
                {
                    if (j.k.raw > 0 && !j.broken)
                    {
                        // With pose = rest · sag, the new rest is rest · sag⁻¹, the sag mirrored
                        // about the old rest pose. Yield, load and break state from the sag run
                        // are cleared on every two-body joint.
                        var pose = (s.bodies[j.a].q.Conj * s.bodies[j.b].q).Normalized;
                        var sag = j.rest.Conj * pose;
                        j.rest = (j.rest * sag.Conj).Normalized;
                    }

                    j.broken = false;
                    j.plastic = F.Zero;
                    j.load = F.Zero;
                    j.peak = F.Zero;
                    j.breakFrame = 0;
                }
            }

            // Copies the saved body array back and resets the clock and counters, so the run
            // starts at frame zero.
            Array.Copy(saved, s.bodies, saved.Length);
            s.airLinear = airLinear;
            s.airAngular = airAngular;
            s.gustUntil = gustUntil;
            s.frame = 0;
            s.broken = 0;
            s.substepsRun = 0;
        }

        /// <summary>The FNV-1a hash of the version, the rig, the inputs and the ground.</summary>
        public static ulong InputHash(FallRig rig, in FallInputs inputs, FallGround ground)
        {
            // A 64-bit FNV-1a recurrence that mixes whole 64-bit values. The constant tags keep
            // the fields apart, and the -1 after the plant id marks where the id ends.
            var h = 1469598103934665603ul;

            void Mix(long v)
            {
                h ^= (ulong)v;
                h *= 1099511628211ul;
            }

            Mix(2);
            Mix(Version);
            Mix(1);
            Mix((long)rig.contentHash);
            var species = rig.species;
            for (var i = 0; i < species.Length; i++) Mix(species[i]);
            Mix(rig.variant);
            Mix(rig.stage);
            var plantId = inputs.plantId ?? "";
            for (var i = 0; i < plantId.Length; i++) Mix(plantId[i]);
            Mix(-1);
            Mix(inputs.bearing);
            Mix(inputs.yawTurn16);
            Mix(inputs.scale.raw);
            Mix(inputs.ownLean ? 1 : 0);
            Mix(inputs.uncaught ? 0 : 1);
            // The cut is mixed only when present, so uncut falls hash the same as when no cut
            // field was given.
            if (inputs.cutCm > 0)
            {
                Mix(-2);
                Mix(inputs.cutCm);
            }

            // The whole height grid is mixed, so any change to the sampled ground changes the
            // hash.
            Mix(ground.x0.raw);
            Mix(ground.z0.raw);
            Mix(ground.cell.raw);
            Mix(ground.nx);
            Mix(ground.nz);
            var heights = ground.h;
            for (var i = 0; i < heights.Length; i++) Mix(heights[i].raw);
            return h;
        }

        private static readonly long[] Pow042 =
        {
            /*   0.0 */0L,
            /*   0.1 */1632901023L,
            /*   0.2 */2184703274L,
            /*   0.3 */2590304310L,
            /*   0.4 */2922974709L,
            /*   0.5 */3210164318L,
            /*   0.6 */3465639512L,
            /*   0.7 */3697439173L,
            /*   0.8 */3910728405L,
            /*   0.9 */4109052737L,
            /*   1.0 */4294967296L,
            /*   1.1 */4470383578L,
            /*   1.2 */4636774598L,
            /*   1.3 */4795303167L,
            /*   1.4 */4946905751L,
            /*   1.5 */5092349352L,
            /*   1.6 */5232271292L,
            /*   1.7 */5367207778L,
            /*   1.8 */5497614881L,
            /*   1.9 */5623884252L,
            /*   2.0 */5746355092L,
            /*   2.1 */5865323426L,
            /*   2.2 */5981049369L,
            /*   2.3 */6093762900L,
            /*   2.4 */6203668500L,
            /*   2.5 */6310948917L,
            /*   2.6 */6415768241L,
            /*   2.7 */6518274448L,
            /*   2.8 */6618601515L,
            /*   2.9 */6716871198L,
            /*   3.0 */6813194517L
        };

        /// <summary>Whether falls are caught and steered once they strike.</summary>
        public static bool CatchOn = true;
        /// <summary>
        /// Upper bound on the root plate's density.
        /// </summary>
        private static readonly F Soil = F.Int(168);

        /// <summary>
        /// Scales the drag formula in Build.
        /// </summary>
        private static readonly F DragFactor = F.Ratio(36, 100);

        private static readonly F Pi = F.FromRaw(13493037705L);
    }
}
