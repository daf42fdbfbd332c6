/*
 * Holds one built fall and runs it. Run steps the FallSim frame by frame and fades the guide
 * planes over the first PlaneFrames frames. Each frame, Drive spins the falling part up about the
 * horizontal axis, Steer damps and brakes a caught fall once its crown strikes, and YieldToPlanes
 * lets the main stem's bends relax into the plane-held pose. Drive, Steer and SetBends all read
 * the chord from the lowest moving main-stem foot to the top tip, and its vertical share decides
 * when driving stops. Drive, strike and pace state lives in fields, so it carries across frames
 * and across calls to Run. FallSetup.Build fills the chord, pin and pace fields before Run may be
 * called.
 */
using System;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>
    /// One fall, built and ready to run: the simulation, each body's rest pose, the geometry
    /// the controller reads, and the drive and steering state it carries across frames.
    /// </summary>
    public sealed class FallStart
    {
        public FallSim sim;
        public int rigBodies;
        /// <summary>
        /// Each rig body's position as built, before the lean turn; restQ holds the matching
        /// orientations.
        /// </summary>
        public FV3[] restX;
        public FQ[] restQ;
        /// <summary>
        /// Bodies below the snap that stay standing; Build deactivates them and they take no part
        /// in contacts, the chord or the planes.
        /// </summary>
        public bool[] still;
        public bool plate;
        public FV3 direction;
        public FV3 axis;
        public FV3 pivot;
        /// <summary>The initial lean about <see cref="axis"/>, in turns/65536.</summary>
        public int leanTurn16;
        /// <summary>Hash of every input the construction read.</summary>
        public ulong inputHash;
        /// <summary>
        /// Over this many frames the guide planes' scale falls linearly to zero. Past it,
        /// YieldToPlanes stops and Steer's guard switches from the chord's twist to all off-axis
        /// spin.
        /// </summary>
        public const int PlaneFrames = 120;
        /// <summary>
        /// An unpaced drive gives up at this relative frame; a paced drive has no time limit.
        /// </summary>
        public const int DriveFrames = 180;
        public const int MaxFrames = 720;
        internal int chordLow;
        internal int chordHigh;
        /// <summary>
        /// Chord length and vertical share (chordUp0) measured once after the lean; Drive compares
        /// the live share against chordUp0 to measure how far the fall has gone down.
        /// </summary>
        internal F chordLength;
        internal F chordUp0;
        /// <summary>
        /// When set, Drive follows a pendulum stepped by PaceStep instead of the energy-based
        /// target rate.
        /// </summary>
        internal bool paced;
        internal F paceK;
        internal F paceAngle;
        internal F paceRate;
        internal F spin0;
        internal bool[] onMain;

        /// <summary>Whether the joints' rest poses have been set to the pose the fall reached.</summary>
        public bool BendsSet
        {
            get;
            private set;
        }

        private const int SettleAfterFrames = 20;
        private const int SettleRampFrames = 60;
        private const int CreepFrames = 45;
        private const int NoReboundFrames = 60;
        private const int RestAfterFrames = 180;
        private const int BendCheckFrames = 60;
        private const int RestCheckFrames = 18;
        private const int RestCheckAfterFrames = 150;

        private int catchFrames;
        private F struckRate;
        internal bool caught;
        internal bool ownLean;
        /// <summary>
        /// Sum of the main stem's axial rate divided by 60, kept up by Steer; Drive uses half of it
        /// as a lower bound on the ascent of a caught fall.
        /// </summary>
        private F turned;

        internal F pinRelease;

        /// <summary>
        /// One semi-implicit Euler step of a pendulum at 60 steps per second: the rate gains paceK
        /// times the sine of the angle, then the angle advances by the new rate. The angle is
        /// converted from radians to turns/65536 and floored before SinCos.
        /// </summary>
        internal void PaceStep()
        {
            var sc = FixedMath.SinCos((paceAngle * TurnsPerRadian).FloorToInt());
            paceRate += paceK * sc.Item1 / 60;
            paceAngle += paceRate / 60;
        }

        /// <summary>
        /// Runs the fall frame by frame until it comes to rest, a caught fall has settled after
        /// its strike, or <paramref name="maxFrames"/> have passed; returns the frames run. It
        /// resumes from the sim's current frame. <paramref name="afterStep"/>, when set, runs
        /// after each frame's step.
        /// </summary>
        public int Run(int maxFrames = MaxFrames, Action<FallSim> afterStep = null)
        {
            // f counts frames from this call's start, so every frame threshold below is relative
            // even when the sim has already run.
            var sim = this.sim;
            FV3[] prev = null;
            var start = sim.frame;
            while (sim.frame - start < maxFrames)
            {
                var f = sim.frame - start;
                // Example: at f = 30 the planes hold at (120 - 30) / 120 = 0.75 of full scale.
                sim.planeScale = f >= PlaneFrames
                    ? F.Zero
                    : F.Ratio(PlaneFrames - f, PlaneFrames);
                Drive(sim, f);
                if (caught) Steer(sim, f);
                // The bound is inclusive, so the bends still yield on the frame where the plane
                // scale has just reached zero.
                if (f <= PlaneFrames && !ownLean) YieldToPlanes(sim);
                sim.Step();
                afterStep?.Invoke(sim);
                // Uses the absolute sim frame, so a resumed run keeps the same 60-frame cadence.
                if (sim.frame % BendCheckFrames == 0) sim.Lost();
                // A caught fall stops RestAfterFrames after its strike frame, whether or not it
                // has come to rest.
                if (caught && struck >= 0 && start + f - struck >= RestAfterFrames)
                {
                    break;
                }

                // MaxEndMove runs before the frame-count test so that prev is refreshed on every
                // check; otherwise the first check after frame 150 would compare against a stale
                // or null pose.
                if ((sim.frame - start) % RestCheckFrames == 0
                    && sim.MaxEndMove(ref prev) < RestMove
                    && sim.frame - start > RestCheckAfterFrames)
                    break;
            }

            return sim.frame - start;
        }

        /// <summary>
        /// Damps the bodies' mean spin and, once the crown strikes, brakes the main stem's turn
        /// down to a floor rate, ramps up the settling and creeps the bends toward the current pose.
        /// </summary>
        private void Steer(FallSim s, int t)
        {
            // Skips everything when the chord has zero length, since the chord is divided by its
            // length below.
            var chord = Chord(s);
            var length = chord.Length;
            if (length.raw == 0) return;
            var totalMass = F.Zero;
            var lo = F.Zero;
            var loN = F.Zero;
            var midW = FV3.Zero;
            // Mass-weighted sums over active, non-free bodies: midW becomes the mean angular
            // velocity; lo and loN give the main stem's mass and its spin about the axis.
            for (var i = 0; i < s.bodyCount; i++)
            {
                ref var body = ref s.bodies[i];
                if (!body.active || body.free) continue;
                totalMass += body.mass;
                midW += body.w * body.mass;
                if (i < onMain.Length && onMain[i])
                {
                    lo += body.mass;
                    loN += FV3.Dot(body.w, axis) * body.mass;
                }
            }

            if (totalMass.raw == 0 || lo.raw == 0) return;
            midW *= F.One / totalMass;
            var omega = loN / lo;
            turned += omega / 60;
            FV3 guard;
            // Before the planes have faded (and when they exist), only the twist about the chord
            // is damped. Afterwards a third of any spin off the fall axis is taken out.
            if (ownLean || t >= PlaneFrames)
            {
                // The mean's spin comes off only perpendicular to the axis.
                var spinAxial = FV3.Dot(midW, axis);
                guard = (midW - axis * spinAxial) * -GuardShare;
            }
            else
            {
                var unit = chord * (F.One / length);
                guard = unit * (FV3.Dot(midW, unit) * -GuardShare);
            }

            if (s.strikeBody >= 0)
            {
                // First strike: records the sim frame and the strike rate, floored at zero.
                // catchFrames = (1/4 + chordLength/20) * 60; for a 10 m chord that is (0.25 + 0.5)
                // * 60 = 45 frames. It also cuts the gust off and caps the rise.
                if (struck < 0)
                {
                    struck = s.frame;
                    struckRate = F.Max(F.Zero, omega);
                    catchFrames = ((F.Ratio(1, 4) + chordLength * F.Ratio(1, SettleAfterFrames))
                        * 60).FloorToInt();
                    s.gustUntil = Math.Min(s.gustUntil, s.frame);
                    s.riseCap = RiseCap;
                }

                var since = s.frame - struck;
                // altitude is how far the chord's vertical share stands above DownShare. The floor
                // is the larger of sqrt(Brake * altitude * 12/5) = sqrt(6 * altitude), for example
                // sqrt(6 * 0.25) ≈ 1.22 at a share of 0.5, and the strike rate ramping linearly to
                // zero over catchFrames.
                var altitude = chord.y / length - DownShare;
                var floor = F.Max(
                    altitude.raw > 0 ? F.Sqrt(Brake * altitude * 12 / 5) : F.Zero,
                    since < catchFrames
                        ? struckRate * F.Ratio(catchFrames - since, catchFrames)
                        : F.Zero);
                // Any turn faster than the floor is removed in full. A backward rebound faster
                // than ReboundRate within NoReboundFrames is halved instead.
                if (omega > floor) guard -= axis * (omega - floor);
                else if (omega < -ReboundRate && since < NoReboundFrames)
                    guard -= axis * (omega * F.Half);
                // Settling stays off for 20 frames, then ramps by SettleRate per 60 frames, capped
                // at three times. At 80 frames after the strike it is 14 * 1 = 14.
                if (since <= SettleAfterFrames)
                    s.settling = F.Zero;
                else
                    s.settling = SettleRate
                                 * F.Min(F.Int(3), F.Ratio(since - SettleAfterFrames, SettleRampFrames));

                // For CreepFrames after the strike, each live bend's rest pose moves about an
                // eighth of the way toward the current relative pose. The offset's vector part is
                // scaled with w set to one, then normalized; the sign flip keeps the shorter way
                // round.
                if (since <= CreepFrames)
                {
                    for (var i = 0; i < s.jointCount; i++)
                    {
                        ref var j = ref s.joints[i];
                        if (j.broken || j.pin || j.plane || j.a < 0 || j.k.raw <= 0)
                            continue;
                        var offset = j.rest.Conj * (s.bodies[j.a].q.Conj * s.bodies[j.b].q).Normalized;
                        if (offset.w.raw < 0) offset = FQ.Neg(offset);
                        var target = new FQ(offset.x * Creep, offset.y * Creep, offset.z * Creep, F.One);
                        j.rest = (j.rest * target.Normalized).Normalized;
                    }
                }
            }

            // The guard is applied as a rigid change of spin about the pivot, so each body's
            // velocity gets the matching guard × (x - pivot) term.
            for (var i = 0; i < s.bodyCount; i++)
            {
                ref var body = ref s.bodies[i];
                if (!body.active || body.free) continue;
                body.w += guard;
                body.v += FV3.Cross(guard, body.x - pivot);
            }
        }

        /// <summary>From the foot of the lowest moving main-stem body to the tip of the top one.</summary>
        public FV3 Chord(FallSim s)
        {
            // Bodies are capsules along their local y axis: -half is the foot of chordLow and
            // +half the tip of chordHigh.
            ref var a = ref s.bodies[chordLow];
            ref var b = ref s.bodies[chordHigh];
            var tipper = new FV3(F.Zero, b.half, F.Zero);
            return b.Point(tipper) - a.Point(new FV3(F.Zero, -a.half, F.Zero));
        }

        /// <summary>
        /// While the guide planes hold, the main stem's bends take their current pose as rest.
        /// </summary>
        private void YieldToPlanes(FallSim s)
        {
            for (var i = 0; i < s.jointCount; i++)
            {
                ref var j = ref s.joints[i];
                // Pins, planes, world-anchored joints (a < 0), broken bends and bends without
                // stiffness are never re-rested, here or in SetBends and Steer.
                if (j.broken || j.pin || j.plane || j.a < 0 || j.k.raw <= 0)
                    continue;
                // Only bends that touch a main-stem body on either side take the pose.
                if ((j.a >= onMain.Length || !onMain[j.a])
                    && (j.b >= onMain.Length || !onMain[j.b]))
                    continue;
                j.rest = (s.bodies[j.a].q.Conj * s.bodies[j.b].q).Normalized;
            }
        }

        /// <summary>Ends the drive and hands the pin its release.</summary>
        private void StopDrive(FallSim s)
        {
            driving = false;
            // A plate fall never sets pinRelease, so its pin is handed a zero release.
            if (pinJoint >= 0) s.joints[pinJoint].release = pinRelease;
        }

        private void SetBends(FallSim s)
        {
            // An uncaught fall sets its bends only while the chord still stands above the down share.
            if (!caught)
            {
                var chord = Chord(s);
                var length = chord.Length;
                if (length.raw == 0 || chord.y / length < DownShare) return;
            }

            BendsSet = true;
            for (var i = 0; i < s.jointCount; i++)
            {
                ref var j = ref s.joints[i];
                if (j.broken || j.pin || j.plane || j.a < 0 || j.k.raw <= 0)
                    continue;
                j.rest = (s.bodies[j.a].q.Conj * s.bodies[j.b].q).Normalized;
            }
        }

        /// <summary>
        /// Spins the falling part up about the axis toward a target rate until it has gone
        /// down, the pin is gone or the drive time is over.
        /// </summary>
        private void Drive(FallSim s, int t)
        {
            if (!driving) return;
            // && binds tighter than ||, so the time limit applies only to unpaced drives, while a
            // missing or broken pin ends any drive.
            if (!paced && t >= DriveFrames || pinJoint < 0 || s.joints[pinJoint].broken)
            {
                SetBends(s);
                StopDrive(s);
                return;
            }

            var chord = Chord(s);
            var length = chord.Length;
            if (length.raw == 0) return;
            var altitude = chord.y / length;
            // Below DownShare the drive stops, except for a paced fall that has not struck and
            // whose pendulum angle is still at most a right angle.
            if (altitude < DownShare)
            {
                if (!paced || s.strikeBody >= 0 || paceAngle > HalfPi)
                {
                    if (caught) SetBends(s);
                    StopDrive(s);
                    s.gustUntil = Math.Min(s.gustUntil, s.frame);
                    return;
                }
            }

            var paceCatching = paced && s.strikeBody < 0;
            F omega;
            if (paced)
            {
                PaceStep();
                // A paced fall tracks the pendulum rate exactly until it strikes, then only pushes
                // toward three quarters of it.
                omega = paceCatching ? paceRate : paceRate * 3 / 4;
            }
            else
            {
                // Target rate = 3/4 * sqrt(spin0² + ThreeG / chordLength * ascent). Example: spin0
                // 0.12, chord 10, share down by 0.3 gives sqrt(0.0144 + 0.883) ≈ 0.947, so a
                // target of 0.71. A caught fall's ascent is at least half of turned.
                var ascent = caught
                    ? F.Max(chordUp0 - altitude, turned / 2)
                    : chordUp0 - altitude;
                omega = F.Sqrt(spin0 * spin0 + ThreeG / chordLength * F.Max(F.Zero, ascent)) * 3 / 4;
            }

            var totalMass = F.Zero;
            var lo = F.Zero;
            for (var i = 0; i < onMain.Length; i++)
            {
                if (!onMain[i]) continue;
                ref var b = ref s.bodies[i];
                if (!b.active || b.free) continue;
                totalMass += b.mass;
                lo += FV3.Dot(b.w, axis) * b.mass;
            }

            if (totalMass.raw == 0) return;
            var spin = lo / totalMass;
            // Spinning backward after the chord share has dropped by more than BackDrop ends the
            // drive with the bends set.
            if (!paceCatching && spin.raw < 0 && altitude < chordUp0 - BackDrop)
            {
                SetBends(s);
                StopDrive(s);
                return;
            }

            // Outside paced catching the drive only ever adds spin. While catching, the delta may
            // be negative and pins the stem's mean spin to paceRate.
            if (!paceCatching && spin >= omega) return;
            var delta = axis * (omega - spin);
            for (var i = 0; i < s.bodyCount; i++)
            {
                ref var b = ref s.bodies[i];
                if (!b.active || b.free) continue;
                b.w += delta;
                b.v += FV3.Cross(delta, b.x - pivot);
            }
        }

        /// <summary>
        /// Stays -1 for a plate fall; cutAlong stays -1 when there is no cut.
        /// </summary>
        public int snapBody = -1;
        public F cutAlong = -F.One;
        internal int pinJoint = -1;

        private bool driving = true;
        /// <summary>
        /// Sim frame of the first strike, or -1 before one.
        /// </summary>
        private int struck = -1;

        /// <summary>
        /// Largest end movement over one rest check that still counts as resting.
        /// </summary>
        private static readonly F RestMove = F.Ratio(1, 100);

        /// <summary>
        /// Chord vertical share below which the fall counts as down.
        /// </summary>
        private static readonly F DownShare = F.Ratio(1, 4);

        /// <summary>Three times gravity.</summary>
        private static readonly F ThreeG = F.Ratio(2943, 100);

        private static readonly F HalfPi = F.FromRaw(13493037705L) / 2;

        /// <summary>turns/65536 per radian, written out.</summary>
        private static readonly F TurnsPerRadian = F.Ratio(1043038, 100);

        private static readonly F GuardShare = F.Ratio(1, 3);

        private static readonly F Brake = F.Ratio(5, 2);

        private static readonly F RiseCap = F.Ratio(3, 2);
        private static readonly F Creep = F.Ratio(1, 8);
        private static readonly F SettleRate = F.Int(14);

        private static readonly F ReboundRate = F.Ratio(1, 20);

        private static readonly F BackDrop = F.Ratio(15, 100);
    }
}
