/*
 * Tracks one on-foot body from step to step. Keys or Steer ramp the input speeds; GroundVelocity
 * turns them into ground travel, and while airborne Steer nudges the carried AirVelocity instead.
 * TryJump, StepVertical and EndInAir share the Airborne and OnLedge flags and the jump-buffer and
 * coyote timers. StepVertical applies gravity, follows ledges and kicks the Dip spring on landing,
 * but it leaves AirVelocity in place, so Land must run after a landing to turn that velocity back
 * into ramped speeds. Stride adds up the ground crossed and flips Foot each time it passes the
 * gait's step length.
 */
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// How a person on foot gets around: ramping speeds, a jump with coyote time and a jump
    /// buffer, a fall that accelerates under gravity and lands with a springy dip, and the
    /// stride timing of the feet.
    /// </summary>
    public sealed class GroundWalk
    {
        /// <summary>
        /// Seconds for Ramp to move a value by a full unit when speeding up. StopSeconds is the
        /// same for slowing or reversing. Steer also scales its air push by AccelSeconds.
        /// </summary>
        public const float AccelSeconds = 0.15f;
        public const float StopSeconds = 0.12f;
        /// <summary>
        /// The share of ground acceleration that Steer applies toward the pressed direction while
        /// in the air.
        /// </summary>
        public const float AirControl = 0.2f;
        /// <summary>Downward acceleration for on-foot play.</summary>
        public const float Gravity = 20f;
        /// <summary>Jump apex, measured from where the feet meet the ground.</summary>
        public const float JumpHeight = 1.35f;
        /// <summary>The take-off speed that reaches JumpHeight.</summary>
        public static readonly float JumpSpeed = Mathf.Sqrt(2f * Gravity * JumpHeight);
        /// <summary>How long a pressed jump is remembered for landing on the ground.</summary>
        public const float BufferSeconds = 0.12f;
        /// <summary>How long after leaving the ground a jump is still allowed.</summary>
        public const float CoyoteSeconds = 0.1f;
        /// <summary>
        /// The dip spring's rate in StepDip, and also the smoothing rate for StepSpeed in Stride.
        /// </summary>
        public const float DipFrequency = 12f;
        /// <summary>
        /// Turns landing impact speed into a downward dip velocity. For example, a 7.35 m/s impact
        /// gives 1.98. Above about 10.4 m/s the MaxDipSpeed cap of 2.8 holds.
        /// </summary>
        public const float DipPerSpeed = 0.27f;
        public const float MaxDipSpeed = 2.8f;
        /// <summary>
        /// Used two ways: in Stride as a ground speed (m/s) below which the feet count as still,
        /// and in StepVertical as a height tolerance (metres) for following or dropping off a
        /// ledge.
        /// </summary>
        public const float StopSpeed = 0.3f;
        /// <summary>
        /// Stride treats a single step's movement larger than this as a jump and resets the cycle.
        /// </summary>
        public const float MaxStride = 3f;
        /// <summary>
        /// Gait.StepLength raises speeds below its slowest table row up to that row, so this never
        /// returns a length for a pace slower than 1.2 m/s.
        /// </summary>
        public static float StepLength(float speed) => Gait.StepLength(speed);

        public float Right { get; private set; }
        public float Forward { get; private set; }
        public float Turn { get; private set; }
        /// <summary>Ramped 0..1 toward a sprint.</summary>
        public float Fast { get; private set; }
        /// <summary>
        /// Each Mid value is the average of the value before and after the latest Keys or Steer
        /// update. Follow sets it equal to the value.
        /// </summary>
        public float MidRight { get; private set; }
        public float MidForward { get; private set; }
        public float MidTurn { get; private set; }
        public float MidFast { get; private set; }
        public bool Airborne { get; private set; }
        /// <summary>
        /// Standing on a raised surface, with Feet at its top. OffGround is true for this or for
        /// Airborne.
        /// </summary>
        public bool OnLedge { get; private set; }
        public bool OffGround => Airborne || OnLedge;
        /// <summary>
        /// Set only by TryJump and cleared by a landing or EndInAir, so a fall from stepping off a
        /// ledge leaves it false.
        /// </summary>
        public bool Jumped { get; private set; }
        /// <summary>Feet height while off the ground, in land metres.</summary>
        public float Feet { get; private set; }
        /// <summary>
        /// Positive upward, in m/s.
        /// </summary>
        public float VerticalSpeed { get; private set; }
        /// <summary>Horizontal velocity carried while airborne.</summary>
        public Vector2 AirVelocity { get; private set; }
        /// <summary>A spring-damped heave (in land metres), set going by a landing's impact.</summary>
        public float Dip { get; private set; }
        /// <summary>The foot that will come down next.</summary>
        public int Foot { get; private set; }
        /// <summary>Smoothed ground speed (m/s) that sizes the strides.</summary>
        public float StepSpeed { get; private set; }
        /// <summary>How far the last completed stride overshot its length, as a share of that
        /// step's movement (0 to 1).</summary>
        public float AfterStep { get; private set; }

        /// <summary>
        /// dipSpeed is the Dip spring's velocity. jumpBuffer and coyote count down in seconds.
        /// stride is the ground crossed since the last foot plant. still is the time spent below
        /// StopSpeed.
        /// </summary>
        private float dipSpeed;
        private float jumpBuffer;
        private float coyote;
        private float stride;
        private float still;

        /// <summary>
        /// Foot is left as it is, so the next stride comes down on whichever foot was due.
        /// </summary>
        public void Reset()
        {
            Right = Forward = Turn = Fast = 0f;
            MidRight = MidForward = MidTurn = MidFast = 0f;
            OnLedge = Airborne = Jumped = false;
            coyote = jumpBuffer = dipSpeed = Dip = VerticalSpeed = Feet = 0f;
            AirVelocity = Vector2.zero;
            AfterStep = still = StepSpeed = 0f;
            stride = 0f;
        }

        public GroundWalk() => Reset();

        /// <summary>
        /// Moves value toward target by a fixed rate per second. For example, value 1, target −1,
        /// delta 0.06: braking toward 0 at 0.06/0.12 gives 0.5, and the next step gives 0. From 0
        /// it accelerates toward −1 at 0.06/0.15, giving −0.4. A reversal therefore always passes
        /// through zero. A delta of 0 or less changes nothing.
        /// </summary>
        public static float Ramp(float value, float target, float delta)
        {
            if (value == target || delta <= 0f) return value;
            // Braking applies when the target has the opposite sign (head for 0 first) or is
            // smaller in size. Starting from 0 always counts as speeding up.
            if (value != 0f && (value * target < 0f || Mathf.Abs(target) < Mathf.Abs(value)))
                return Mathf.MoveTowards(value, value * target < 0f ? 0f : target,
                    delta / GroundWalk.StopSeconds);
            return Mathf.MoveTowards(value, target, delta / GroundWalk.AccelSeconds);
        }

        /// <summary>Sets the speeds directly, without ramping.</summary>
        public void Follow(float right, float forward, float turn, bool fast)
        {
            Right = MidRight = right;
            Forward = MidForward = forward;
            Turn = MidTurn = turn;
            Fast = MidFast = fast ? 1f : 0f;
        }

        /// <summary>One step of keyboard input; the speeds head for their targets and the middle of
        /// the step is kept too.</summary>
        public void Keys(float delta, float right, float forward, float turn, bool fast)
        {
            float nextRight = Ramp(Right, right, delta);
            float nextForward = Ramp(Forward, forward, delta);
            float nextTurn = Ramp(Turn, turn, delta);
            float nextFast = Ramp(Fast, fast ? 1f : 0f, delta);
            // The midpoints are taken before the fields are overwritten below. Writing Right first
            // would make MidRight equal the new value.
            MidRight = (Right + nextRight) * 0.5f;
            MidForward = (Forward + nextForward) * 0.5f;
            MidTurn = (Turn + nextTurn) * 0.5f;
            MidFast = (Fast + nextFast) * 0.5f;
            Right = nextRight;
            Forward = nextForward;
            Turn = nextTurn;
            Fast = nextFast;
        }

        /// <summary>
        /// Unit vectors on the ground plane for a yaw in radians. At yaw 0, right is (1, 0) and
        /// forward is (0, −1). The two are always perpendicular.
        /// </summary>
        public static Vector2 RightOf(float yaw) => new Vector2(Mathf.Cos(yaw), -Mathf.Sin(yaw));
        public static Vector2 ForwardOf(float yaw) => new Vector2(-Mathf.Sin(yaw), -Mathf.Cos(yaw));

        public Vector2 GroundVelocity(float yaw, float runSpeed, float sprintFactor)
        {
            var intent = new Vector2(Right, Forward);
            // Only intents longer than 1 are shortened, so a diagonal (1, 1) becomes about (0.707,
            // 0.707), while a half-pressed stick keeps half speed.
            if (intent.sqrMagnitude > 1f) intent.Normalize();
            // Fast blends from run to sprint. For example, run 4, sprintFactor 1.5 and Fast 0.5
            // give 5 m/s.
            float speed = runSpeed * Mathf.Lerp(1f, sprintFactor, Fast);
            return (RightOf(yaw) * intent.x + ForwardOf(yaw) * intent.y) * speed;
        }

        /// <summary>Steering in the air: the turn still ramps, and the pressed direction nudges
        /// AirVelocity slowly (GroundWalk.AirControl) toward running speed. Returns this step's
        /// horizontal travel.</summary>
        public Vector2 Steer(float delta, float right, float forward, float turn, bool fast,
            float yaw, float runSpeed, float sprintFactor)
        {
            float nextTurn = Ramp(Turn, turn, delta);
            float nextFast = Ramp(Fast, fast ? 1f : 0f, delta);
            MidTurn = (Turn + nextTurn) * 0.5f;
            MidFast = (Fast + nextFast) * 0.5f;
            Turn = nextTurn;
            Fast = nextFast;
            // Air travel comes from AirVelocity rather than Right and Forward, which are left
            // unchanged, so their midpoints are zeroed.
            MidRight = MidForward = 0f;
            // Uses the raw input, not the ramped Right and Forward. Near-zero input is skipped so
            // that Normalize never sees a zero vector.
            var intent = new Vector2(right, forward);
            if (intent.sqrMagnitude > 1e-6f)
            {
                // Always a full unit here, unlike GroundVelocity, so any pressed direction aims at
                // full top speed.
                intent.Normalize();
                Vector2 wanted = RightOf(yaw) * intent.x + ForwardOf(yaw) * intent.y;
                float top = runSpeed * Mathf.Lerp(1f, sprintFactor, Fast);
                // For example, top 4, a current speed of 3 along wanted and delta 0.02: the cap is
                // 0.2·4/0.15·0.02 ≈ 0.107, so about 0.107 is added. Velocity across the wanted
                // direction is left untouched.
                float short_ = top - Vector2.Dot(AirVelocity, wanted);
                if (short_ > 0f)
                    // Only the shortfall along the wanted direction is made up, so steering never
                    // pushes past running speed.
                    AirVelocity += wanted * Mathf.Min(short_, AirControl * top / AccelSeconds * delta);
            }
            // The travel uses the velocity after this step's nudge.
            return AirVelocity * delta;
        }

        /// <summary>
        /// A jump is allowed from the ground, from a ledge, or within the coyote window after
        /// stepping off. Otherwise, in the air, it only arms the buffer (seen through JumpWaiting)
        /// and returns false; it never fires later on its own.
        /// </summary>
        public bool TryJump(float standFeet, Vector2 groundVelocity)
        {
            // coyote is only set by stepping off a ledge in StepVertical, so a jump's own fall
            // never counts as carried.
            bool carried = Airborne && coyote > 0f;
            if (Airborne && !carried)
            {
                jumpBuffer = BufferSeconds;
                return false;
            }
            // Only flat ground needs this. On a ledge, or during coyote, Feet already holds the
            // current height.
            if (!OffGround) Feet = standFeet;
            // A coyote jump keeps the fall's AirVelocity. Any other jump takes on the ground
            // velocity it left with.
            if (!carried) AirVelocity = groundVelocity;
            Airborne = true;
            OnLedge = false;
            Jumped = true;
            // Replaces any downward speed, so a coyote jump cancels a fall that has already begun.
            VerticalSpeed = JumpSpeed;
            coyote = jumpBuffer = 0f;
            return true;
        }

        /// <summary>Clears the air state: back on the ground with no vertical or air travel.</summary>
        public void EndInAir()
        {
            // Dip and dipSpeed are not touched, so a running dip carries on.
            OnLedge = Airborne = Jumped = false;
            VerticalSpeed = jumpBuffer = coyote = Feet = 0f;
            AirVelocity = Vector2.zero;
        }

        public bool JumpWaiting => jumpBuffer > 0f;

        /// <summary>
        /// Both replace AirVelocity whole; no earlier air travel is kept.
        /// </summary>
        public void Blocked(Vector2 velocity) => AirVelocity = velocity;
        public void LeaveGround(Vector2 groundVelocity) => AirVelocity = groundVelocity;

        /// <summary>
        /// One vertical step. <paramref name="ledge"/> gives the surface top for a feet height;
        /// <paramref name="steppedOff"/> is set when the body steps off a ledge to fall;
        /// <paramref name="ceilingFeet"/> caps how high the feet may rise; <paramref name="step"/>,
        /// when given, lets a grounded body step up onto a higher surface. Returns the landing
        /// impact speed, or 0 when there was no landing.
        /// </summary>
        public float StepVertical(float delta, float standFeet, System.Func<float, float> ledge,
            out bool steppedOff, float ceilingFeet = float.PositiveInfinity,
            System.Func<float, float> step = null)
        {
            steppedOff = false;
            // The dip and the buffer step before the delta check. With a delta of 0 both come out
            // unchanged.
            StepDip(delta);
            if (jumpBuffer > 0f) jumpBuffer = Mathf.Max(0f, jumpBuffer - delta);
            if (delta <= 0f) return 0f;
            // A ledge has three outcomes: keep following its top, drop straight to the ground when
            // within StopSpeed of it, or start a fall that runs through the airborne code below in
            // this same step.
            if (OnLedge)
            {
                float top = ledge(Feet);
                // For example, Feet 1.0 and ledge(1.0) = 0.8: since 0.8 ≥ 0.7, Feet snaps down to
                // 0.8. A surface that has dropped by more than 0.3 m is left behind.
                if (top > standFeet && top >= Feet - StopSpeed)
                {
                    // Follows a ledge surface that is still there, even if it has risen.
                    Feet = top;
                    return 0f;
                }
                // If the ledge has gone but the feet are within 0.3 m of the ground, they are set
                // down with no fall and no impact.
                if (Feet - standFeet <= StopSpeed)
                {
                    OnLedge = false;
                    Feet = 0f;
                    return 0f;
                }
                OnLedge = false;
                Airborne = true;
                VerticalSpeed = 0f;
                coyote = CoyoteSeconds;
                steppedOff = true;
            }
            else if (!Airborne && step != null)
            {
                // step looks for a surface above the ground height. The 1 mm margin keeps flat
                // ground from being taken as a ledge.
                float above = step(standFeet);
                if (above > standFeet + 0.001f)
                {
                    OnLedge = true;
                    Feet = above;
                    return 0f;
                }
            }
            if (!Airborne) return 0f;
            // Counts down only while airborne, and keeps counting after any jump that was not
            // taken.
            coyote = Mathf.Max(0f, coyote - delta);
            float from = Feet;
            float fromSpeed = VerticalSpeed;
            // Averaging the old and new speeds gives exact travel under constant gravity. For
            // example, from rest with delta 0.1, the speed becomes −2 and Feet drops 0.1 m.
            VerticalSpeed -= Gravity * delta;
            Feet += (fromSpeed + VerticalSpeed) * 0.5f * delta;
            // A ceiling stops the rise; the fall then starts again from rest.
            if (Feet > ceilingFeet)
            {
                // Never placed below standFeet, even under a ceiling lower than the ground.
                Feet = Mathf.Max(ceilingFeet, standFeet);
                if (VerticalSpeed > 0f) VerticalSpeed = 0f;
            }
            // The ledge is sampled at the height where the step began, so a surface the feet
            // passed through during this step still catches them.
            float surface = Mathf.Max(standFeet, ledge(from));
            if (Feet > surface) return 0f;
            // This happens, for example, when a jump starts below a ledge's top. The body is
            // lifted onto the ledge but stays airborne.
            if (VerticalSpeed > 0f)
            {
                // Still rising but below the surface: set onto it and keep going.
                Feet = surface;
                return 0f;
            }
            // Uses energy over the drop from the starting height (v² = v₀² + 2g·h) instead of the
            // overshot VerticalSpeed. For example, from rest 1.8 m above a surface: √72 ≈ 8.49
            // m/s, which gives a dip kick of about −2.29.
            float impact = Mathf.Sqrt(Mathf.Max(0f, fromSpeed * fromSpeed + 2f * Gravity * (from - surface)));
            // Landing on a raised surface leaves the body on a ledge. AirVelocity stays set until
            // Land or EndInAir clears it.
            OnLedge = surface > standFeet + 0.001f;
            Feet = OnLedge ? surface : 0f;
            Airborne = false;
            Jumped = false;
            VerticalSpeed = 0f;
            coyote = 0f;
            // The landing kicks the dip spring, scaled by the impact speed and capped.
            dipSpeed -= Mathf.Min(MaxDipSpeed, impact * DipPerSpeed);
            return impact;
        }

        /// <summary>How far the feet are above the standing ground, in land metres (0 when on
        /// the ground).</summary>
        public float Lift(float standFeet) => OffGround ? Feet - standFeet : 0f;

        /// <summary>Back onto the ground: the carried travel becomes the ramped speeds again, so a
        /// slower direction right after a jump still brakes over StopSeconds.</summary>
        public void Land(float yaw, float runSpeed, float sprintFactor)
        {
            // Projects the air velocity onto the yaw's right and forward axes to get local travel
            // in m/s.
            var travel = new Vector2(Vector2.Dot(AirVelocity, RightOf(yaw)),
                Vector2.Dot(AirVelocity, ForwardOf(yaw)));
            float speed = travel.magnitude;
            if (speed > runSpeed && sprintFactor > 1f)
            {
                // For example, run 4, factor 1.5 and a speed of 5: Fast = (1.25 − 1)/0.5 = 0.5,
                // and travel becomes a unit direction.
                Fast = Mathf.Clamp01((speed / runSpeed - 1f) / (sprintFactor - 1f));
                travel /= speed;
            }
            else
            {
                Fast = 0f;
                // For example, 2 m/s at run 4 gives a magnitude of 0.5. The 0.001 floor keeps a
                // zero runSpeed from dividing by zero.
                travel /= Mathf.Max(runSpeed, 0.001f);
            }
            Right = travel.x;
            Forward = travel.y;
            // From here, GroundVelocity drives travel from Right and Forward.
            AirVelocity = Vector2.zero;
        }

        /// <summary>
        /// A closed-form step of a critically damped spring with rate DipFrequency. From a landing
        /// kick (Dip 0, dipSpeed negative), Dip sinks and returns toward 0 without crossing it.
        /// </summary>
        private void StepDip(float delta)
        {
            if (Dip == 0f && dipSpeed == 0f) return;
            float decay = Mathf.Exp(-DipFrequency * delta);
            float position = Dip;
            float velocity = dipSpeed;
            float force = velocity + DipFrequency * position;
            Dip = (position + force * delta) * decay;
            dipSpeed = (velocity - DipFrequency * force * delta) * decay;
            // Snaps to exact zero once tiny, so the early return above skips later steps.
            if (Mathf.Abs(Dip) < 0.0001f && Mathf.Abs(dipSpeed) < 0.001f) Dip = dipSpeed = 0f;
        }

        /// <returns>True when a stride completes and the other foot comes down.
        /// <paramref name="onFoot"/> says whether the body is walking; <paramref name="moved"/> is
        /// this step's ground crossed, in land metres. Not walking, or a jump larger than
        /// MaxStride, resets the cycle.
        /// </returns>
        public bool Stride(float delta, float moved, bool onFoot)
        {
            if (delta <= 0f) return false;
            // A reset also clears the smoothed speed, so strides after a jump or a stop size up
            // from 0 again.
            if (!onFoot || moved > MaxStride)
            {
                StepSpeed = 0f;
                still = 0f;
                stride = 0f;
                return false;
            }
            float speed = moved / delta;
            // Smoothed, so brief changes in speed do not jolt the stride length.
            StepSpeed = Mathf.Lerp(StepSpeed, speed, 1f - Mathf.Exp(-DipFrequency * delta));
            if (speed < StopSpeed)
            {
                still += delta;
                // A pause of up to 0.25 s keeps the partial stride. A longer stand clears it, so
                // walking resumes with a full stride.
                if (still > 0.25f) stride = 0f;
                return false;
            }
            still = 0f;
            stride += moved;
            // For example, StepSpeed 3 m/s gives cadence 2.8 and a length of about 1.07 m.
            float length = StepLength(StepSpeed);
            if (stride < length) return false;
            // The share of this step's movement that came after the plant. For example, stride 1.0
            // plus moved 0.1 against length 1.07 overshoots by 0.03, so AfterStep is 0.3.
            AfterStep = Mathf.Clamp01((stride - length) / moved);
            // The overshoot carries into the next stride, capped at one length, since only one
            // foot flips per call.
            stride = Mathf.Min(stride - length, length);
            Foot = 1 - Foot;
            return true;
        }

    }
}
