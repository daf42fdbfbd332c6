/*
 * Builds one fixed felling scene and reduces its outcome to a single hash. The scene is a sloped,
 * bumpy ground with a stump at its centre, a tapering six-segment trunk, eight branches each
 * carrying a twig, and a non-colliding dead branch welded on. The base is hinged to the stump
 * edge, and the whole tree is tilted and spun before a gust and per-body drag are set. Run steps
 * it to rest within Frames and mixes the frame count into the pose hash.
 */
namespace Torlavex.Vegetation.Fallen
{
    /// <summary>
    /// A synthetic tree, felled: a fixed scene whose resulting pose hash
    /// checks that the simulation computes the same result wherever it runs.
    /// </summary>
    public static class FallTestTree
    {
        /// <summary>
        /// Both the cap for RunToRest and the end of the gust.
        /// </summary>
        public const int Frames = 600;
        public const ulong ExpectedHash = 12707653058183420950UL;

        /// <summary>
        /// Only its density is read here; the whole wood goes to each Bend.
        /// </summary>
        private static readonly FallWood Koa = new FallWood(
            F.Int(610), F.Ratio(104, 10), F.Int(87), F.Ratio(45, 100));

        /// <summary>The scene: a knobbly sloping ground, a tapering trunk on
        /// its stump, cross-branches each with a twig, and a dead branch welded
        /// to the trunk.</summary>
        public static FallSim Build()
        {
            var sim = new FallSim();

            // Example: at grid point 16,16 the slope term is 0 and (112 + 208) % 5 is 0, giving
            // -2/50 = -0.04.
            F[] g = new F[33 * 33];
            for (int iz = 0; iz < 33; iz++)
                for (int ix = 0; ix < 33; ix++)
                    g[iz * 33 + ix] = F.Ratio(-3 * (ix - 16) + (iz - 16), 40)
                        + F.Ratio(((ix * 7 + iz * 13) % 5) - 2, 50);
            // Origin -16 with unit cells spans -16 to 16, so world 0,0 is grid point 16,16 and top
            // is about 0.76.
            sim.ground = new FallGround(F.Int(-16), F.Int(-16), F.One, 33, 33, g);

            F groundY = sim.ground.HeightAt(F.Zero, F.Zero);
            F top = groundY + F.Ratio(80, 100);
            sim.stumpBase = new FV3(F.Zero, groundY, F.Zero);
            sim.stumpRadius = F.Ratio(23, 100);
            sim.stumpTop = top;

            int[] trunk = new int[6];
            for (int i = 0; i < 6; i++)
            {
                F ay = top + F.Ratio(15, 10) * i;
                F by = top + F.Ratio(15, 10) * (i + 1);
                // Radius tapers from 0.25 in the first segment to 0.12 in the sixth; each segment
                // is 1.5 long.
                F r = F.Ratio(250, 1000) - F.Ratio(130, 1000) * i / 5;
                trunk[i] = FallBuild.Capsule(sim, new FV3(F.Zero, ay, F.Zero),
                    new FV3(F.Zero, by, F.Zero), r, Koa.density, 0);
                if (i > 0)
                { // The upper hinges get a Baumgarte term.
                    int h = FallBuild.Bend(sim, trunk[i - 1], trunk[i],
                        new FV3(F.Zero, ay, F.Zero), r, Koa, F.One,
                        FallBuild.Rand(7, (uint)i), 0);
                    if (i >= 3) sim.joints[h].beta = F.Ratio(4, 1000);
                }
            }

            // The crown: two branches off each upper trunk segment, each with
            // a thinner twig at its end.
            for (int d = 2; d < 6; d++)
                for (int s = 0; s < 2; s++)
                {
                    var a = new FV3(F.Zero, top + F.Ratio(15, 10) * d + F.Ratio(6, 10), F.Zero);
                    var dir = FallBuild.Direction(d * 9001 + s * 32768 + 4000 & 65535, 7282);
                    var bNode = a + dir * F.Ratio(12, 10);
                    var cNode = bNode + dir * F.Ratio(12, 10);
                    // From 0.08 at d 2 to 0.05 at d 5; each twig gets half.
                    F r = F.Ratio(100, 1000) - F.Ratio(10, 1000) * d;
                    // Added as branch then twig, so from index 6 on the twigs sit at odd offsets,
                    // as the drag loop assumes.
                    int bi = FallBuild.Capsule(sim, a, bNode, r, Koa.density, 0);
                    int ci = FallBuild.Capsule(sim, bNode, cNode, r / 2, Koa.density, 0);
                    FallBuild.Bend(sim, trunk[d], bi, a, r,
                        Koa, F.Ratio(7, 10), FallBuild.Rand(11, (uint)(d * 2 + s)), 1);
                    FallBuild.Bend(sim, bi, ci, bNode, r * 3 / 4, Koa, F.One,
                        FallBuild.Rand(13, (uint)(d * 2 + s)), 0);
                }

            // Dead wood: a branch that collides with nothing, welded to the
            // second trunk segment.
            var twig = new FV3(F.Ratio(10, 100), top + F.Ratio(25, 10), F.Ratio(15, 100));
            int deadIdx = FallBuild.Capsule(sim, twig,
                twig + new FV3(F.Ratio(30, 100), F.Ratio(10, 100), F.Ratio(30, 100)),
                F.Ratio(70, 1000), Koa.density, 0);
            sim.bodies[deadIdx].collides = false;
            FallBuild.Weld(sim, trunk[1], deadIdx, twig, 2);

            var axis = new FV3(F.One, F.Zero, F.Zero);
            var normal = new FV3(F.Zero, F.Zero, -F.One);
            var start = new FV3(F.Ratio(180, 1000), top, F.Zero);
            F side = FixedMath.SinCos(3185).Item1;
            FallBuild.Hinge(sim, trunk[0], start, normal, F.Ratio(110, 1000),
                side * 2, 3);
            // The turn precedes MaskStartingContacts, so samples are masked against the tilted
            // pose.
            FallBuild.Turn(sim, start, FallBuild.AxisAngle(normal, 728));
            sim.MaskStartingContacts();
            FallBuild.Spin(sim, start, normal * F.Ratio(150, 1000));

            // The push: along the felling axis, on the bodies high up, while
            // the top trunk segment stands above the limit.
            sim.gust = axis * F.Int(5);
            sim.gustUntil = Frames;
            sim.gustMinY = top + F.Ratio(36, 10);
            sim.gustBody = trunk[5];
            // Read after the turn: three tenths of the top segment's tilted centre height.
            sim.gustTopY = sim.bodies[trunk[5]].x.y * F.Ratio(3, 10);

            sim.anchor = trunk[0];

            for (int b = 0; b < sim.bodyCount; b++)
            {
                ref var body = ref sim.bodies[b];
                // Twigs and the dead branch carry extra drag area.
                F a = body.radius * body.half * 4
                    + (b == sim.bodyCount - 1 || (b >= trunk.Length
                        && (b - trunk.Length) % 2 == 1)
                        ? F.Ratio(15, 10) : F.Zero);
                body.drag = F.Ratio(360, 1000) * a / body.mass;
            }
            return sim;
        }

        public static ulong Run()
        {
            var sim = Build();
            int frames = sim.RunToRest(Frames);
            // A different stopping frame changes the result even for an identical pose.
            return (sim.PoseHash() ^ (ulong)frames) * 1099511628211UL;
        }
    }
}
