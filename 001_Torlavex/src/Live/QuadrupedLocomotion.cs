/*
 * Steps a four-legged rig once per Update call, given a body centre, a heading, a planar velocity
 * and a turn rate. Update puts the root on the ground and eases a gait speed into a blend of two
 * gaits. It advances one shared stride phase and runs UpdateFoot on every leg to decide stance,
 * swing or settle and where each sole goes. PoseTrunk and WholeBody then place the hips and spine
 * from the planted feet, and SolveLeg bends each limb onto its sole with TwoBone and Aim. Later
 * steps read state written by earlier ones in the same frame, such as the Leg fields, the blade
 * weight and the smoothed drops, so the order of these calls matters. Every ground height comes
 * from the groundY callback given to the constructor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// Rhythmic locomotion for animals that walk on four limbs and keep a neck.
    /// Fish stay on the other system because their limbs only push and always
    /// pull the body forward; here the support limbs have to lift, swing, reach
    /// and plant while the whole body changes height, pitch, roll length and turn.
    ///
    /// A deliberately small inverse-kinematics walk cycle, not a physics model.
    /// </summary>
    public sealed class QuadrupedLocomotion
    {
        /// <summary>
        /// A full turn in radians. Phase values are fractions of a cycle and are multiplied by this
        /// before a sine or cosine.
        /// </summary>
        const float Tau = Mathf.PI * 2f;

        /// <summary>
        /// Per-leg data: rest measurements taken once by the constructor, plus step state that
        /// UpdateFoot writes and PoseTrunk, WholeBody and SolveLeg read. The step positions
        /// (planted, lift, landing, current, sole) are world space.
        /// </summary>
        public sealed class Leg
        {
            /// <summary>
            /// The leg's index 0 to 3 cast to QuadrupedLeg, in the order the constructor demands:
            /// fore left, fore right, hind left, hind right. It also indexes the gait's per-leg
            /// offsets, and id ^ 1 gives the other leg of the same pair.
            /// </summary>
            public QuadrupedLeg id;
            public bool fore;
            public Transform[] chain;      // 3 to 5 bones, proximal first
            public Transform scapula;      // present on 5-bone legs only
            public Transform upper, lower, metapodial, foot;
            public Vector3 soleInFoot;     // sole centre, foot coordinates, authored size
            public Vector3 neutral;        // sole in body coordinates, before motion
            public Quaternion footInRoot;  // foot rotation relative to the whole form
            public Vector3 metapodialDirection; // bone axis in body coordinates
            public float metapodialLength;      // distance from the toe joint to the sole
            public float standingHeight;   // hip height with the feet flat
            public float upperForward;     // where the front shoulder sits fore and aft
            public float reach;            // longest distance the foot can get from the shoulder
            public Vector3? pole;          // authored elbow direction, body coordinates
            /// <summary>
            /// When true, a hind leg decides its lift with the same sole-behind-the-shoulder rule
            /// the fore legs use in UpdateFoot, rather than the shoulder-to-joint distance rule.
            /// </summary>
            public bool liftAtStandingReach;
            /// <summary>
            /// 0.985 times the upper plus lower bone lengths, measured to the metapodial joint, or
            /// to the foot when there is no metapodial. Lower compares the shoulder with the toe
            /// joint against this.
            /// </summary>
            public float reachToJoint;
            /// <summary>
            /// Eased toward a sine of stance progress in Update, and only while BladeReach is on.
            /// Lower and Give turn it into toe-bone give and a lower trunk.
            /// </summary>
            public float load;             // elastic compression being returned
            public Vector3 planted;        // sole position while weight-bearing
            public Vector3 lift;
            public Vector3 landing;
            public Vector3 current;
            public bool stance = true;
            public bool settling;
            public float settleTime;
            public float stanceProgress = -1f; // -1 off the ground, 0 touchdown to 1 lift-off
            public float swing;            // 0 on the ground, rising to 1 at touchdown
            /// <summary>
            /// Cycle fraction at which this leg's stance ends. It is reset to the gait's duty at
            /// each new cycle and pulled earlier when UpdateFoot advances the step. The initial -1
            /// forces that reset on first use.
            /// </summary>
            public float liftAt = -1f;
            /// <summary>
            /// Seconds left until the swinging foot lands. PoseTrunk uses it to predict where the
            /// shoulder will be by then.
            /// </summary>
            public float untilLanding;
            public float stood;            // seconds on the ground, settles never counted
            /// <summary>
            /// Distance between the IK chain's end and its target after TwoBone, in world units.
            /// Values above small thresholds make UpdateFoot lift a clip-driven leg early and skip
            /// the climbing hold.
            /// </summary>
            public float contactError;
            /// <summary>
            /// Height of the limb joint above the sole in body units. It is always multiplied by
            /// scale where it meets world positions.
            /// </summary>
            public float jointAboveSole = 0.035f;
            public Vector3 sole;
            /// <summary>
            /// False until SolveLeg has posed the leg once since construction or a warp. Update
            /// reads it so that stance slip is only measured against a sole from an earlier frame.
            /// </summary>
            public bool hasSole;
            public bool wasStanding;      // on the ground at the start of this frame
            public float lastCycle;       // locomotion cycle position seen last frame
            public float scapulaSlingSlide;
            public float scapulaSlingLift;
            /// <summary>
            /// Exponential smoothing state for the scapula lift, carried across frames by SolveLeg;
            /// scapulaSlingLift is the copy it exposes.
            /// </summary>
            internal float slingLiftSmoothed;     // engine-owned smoothing, NOT to be overwritten
            public float pawRollDeg;
            public SwingPath clipSwing;   // recorded path replacing the constructed one
        }

        /// <summary>
        /// The foot path and nearest-metapodial direction recorded from an authored
        /// clip. Each sample is a pose in body coordinates: where the foot is and
        /// which way its long toe bone points.
        /// </summary>
        public sealed class SwingPath
        {
            /// <summary>
            /// Per-sample values: along is progress from lift-off to touchdown, normally 0 to 1;
            /// height is the rise above the straight line between them, in unscaled units that
            /// Swing multiplies by scale. The metapodial entries are zero vectors where the leg had
            /// none.
            /// </summary>
            public readonly float[] along, height;
            public readonly Quaternion[] foot;
            public readonly Vector3[] metapodial;

            public SwingPath(float[] along, float[] height, Quaternion[] foot, Vector3[] metapodial)
            {
                // At least two samples are needed, because At interpolates between a sample and
                // the next one.
                if (along.Length < 2 || height.Length != along.Length
                    || foot.Length != along.Length || metapodial.Length != along.Length)
                    throw new ArgumentException("A swing path needs two or more samples, the same number of each.");
                this.along = along; this.height = height; this.foot = foot; this.metapodial = metapodial;
            }

            /// <summary>
            /// Maps s, clamped to 0 to 1, onto the sample index and interpolates between the two
            /// samples either side. With 17 samples and s = 0.3, x = 4.8, so lower = 4 and unit =
            /// 0.8. With s = 1, x = 16 but lower is held at 15 and unit becomes 1, which returns
            /// the last sample exactly.
            /// </summary>
            public void At(float s, out float alongAt, out float heightAt, out Quaternion footAt, out Vector3 metapodialAt)
            {
                float x = Mathf.Clamp01(s) * (along.Length - 1);
                int lower = Mathf.Min(along.Length - 2, (int)x);
                float unit = x - lower;
                alongAt = Mathf.Lerp(along[lower], along[lower + 1], unit);
                heightAt = Mathf.Lerp(height[lower], height[lower + 1], unit);
                footAt = Quaternion.Slerp(foot[lower], foot[lower + 1], unit);
                metapodialAt = Vector3.Slerp(metapodial[lower], metapodial[lower + 1], unit);
            }
        }

        /// <summary>
        /// Filled by the constructor in the order of its legs argument, and always holding exactly
        /// four entries once construction succeeds.
        /// </summary>
        public readonly List<Leg> Legs = new List<Leg>();

        readonly Transform root, hips;
        readonly Transform[] spine;
        readonly QuadrupedGaits gaits;
        readonly QuadrupedGaits.Gait gait = new QuadrupedGaits.Gait();
        /// <summary>
        /// Ground height callback; Ground passes it the world x and the negated world z.
        /// </summary>
        readonly Func<float, float, float> groundY;
        readonly Vector3 hipsInRoot;
        readonly Quaternion hipsRotationInRoot;
        /// <summary>
        /// A point at hip height midway between the fore and hind foot centres, in body
        /// coordinates. PoseTrunk tilts the hips about it.
        /// </summary>
        readonly Vector3 pivotInRoot;
        readonly float bodyLength, bodyWidth;
        /// <summary>
        /// Local position and rotation of every transform under the root, captured at construction.
        /// RestPose restores them, and Update reads the hips entry to find what BeforeTrunk
        /// changed.
        /// </summary>
        readonly Dictionary<Transform, (Vector3 p, Quaternion r)> rest = new Dictionary<Transform, (Vector3, Quaternion)>();

        /// <summary>
        /// Time constant in seconds with which GaitSpeed follows the measured speed.
        /// </summary>
        public float gaitEase = 0.12f;
        public bool WholeBodyMotion = true;
        public float WholeBodyWeight = 1f;
        public float GaitFlexWeight = 1f;
        public float HipSway;
        public bool GirdleDrop, BladeReach;
        public float IdleSeed;
        /// <summary>
        /// The clamped dt of the last Update. SolveLeg reads it for the scapula lift smoothing,
        /// since dt is not passed to it.
        /// </summary>
        float lastDt = 1f / 60f;
        public bool ScapulaSling = true, ThreePhasePawRoll = true, CurvedTurnSpine = true, SlopeBiomechanics = true, IdleWeightShifts = true, GallopBiomechanics = true, RiserSupport = true, WalkTrotBiomechanics = true;
        public bool IdleWeightShiftAllowed = true;
        public float bladeSlide = 0.15f;
        public float bladeFullSpeed = 0.4f;
        public float hindToeRoll = 1f;
        public float toeRoll = 50f, toeRollRate = 120f;
        /// <summary>
        /// pitchFollow and rollFollow scale the fitted ground slope into trunk pitch and roll.
        /// turnLean rolls the trunk per unit of speed times turn rate. settleDistance is how far,
        /// in body units, a resting foot may sit from its rest spot before it steps back.
        /// </summary>
        public float pitchFollow = 0.85f, rollFollow = 0.3f, turnLean = 0.025f, settleDistance = 0.045f;

        /// <summary>
        /// Stride cycle position, always kept in 0 to 1 by QuadrupedGaits.Fraction, and shared by
        /// all four legs through their gait offsets.
        /// </summary>
        public float Phase { get; private set; }
        public float Speed { get; private set; }

        /// <summary>
        /// Weight 0 to 1 of the blade-reach model. Update recomputes it after the foot loop, so
        /// UpdateFoot and Target step with the previous frame's value, while PoseTrunk and SolveLeg
        /// use the new one.
        /// </summary>
        float blade;
        /// <summary>
        /// Largest angles in degrees, since the last ResetForeSweep, that a planted fore sole has
        /// reached ahead of and behind straight down from its shoulder.
        /// </summary>
        public float ForeAhead { get; private set; }
        public float ForeBehind { get; private set; }
        /// <summary>Starts a fresh measurement of the fore legs' stance sweep. Both
        /// values are running maxima, so they have to be cleared for each body.</summary>
        public void ResetForeSweep() { ForeAhead = 0f; ForeBehind = 0f; }
        public string GaitName => gait.name;
        public QuadrupedGaits Gaits => gaits;
        public float BodyPitch { get; private set; }
        public float BodyRoll { get; private set; }
        /// <summary>
        /// Largest distance this frame between a posed sole and its target, over all legs;
        /// MaxStanceError counts only planted legs.
        /// </summary>
        public float MaxContactError { get; private set; }
        public float MaxStanceError { get; private set; }
        public float SpineFlex { get; private set; }
        public float HeadNod { get; private set; }
        public float NeckDip { get; private set; }
        public float Bob { get; private set; }
        public float PelvisYaw { get; private set; }
        public float ShoulderYaw { get; private set; }
        public float PelvisRise { get; private set; }
        public float WithersRise { get; private set; }
        public float StrideFrequency { get; private set; }
        public float GallopWeight => gait.gallop;
        public float MaxStanceSlip { get; private set; }
        public float GaitSpeed { get; private set; }
        public float ClipLegs { get; private set; }

        /// <summary>
        /// Paths are matched to legs by index, so a non-null list needs an entry for every leg.
        /// Null clears every leg's path and sets ClipLegs to 0, which turns the clip blending off
        /// everywhere.
        /// </summary>
        public void SetClipSwing(IReadOnlyList<SwingPath> paths, float weight)
        {
            for (int i = 0; i < Legs.Count; i++) Legs[i].clipSwing = paths != null ? paths[i] : null;
            ClipLegs = paths == null ? 0f : Mathf.Clamp01(weight);
        }

        /// <summary>
        /// How much of gait g is in the current blend: gaitA weighs 1 - gaitT and gaitB weighs
        /// gaitT, and when both are the same object only the first term counts. With gaitA walk,
        /// gaitB trot and gaitT 0.3, walk gets 0.7, trot 0.3 and any other gait 0.
        /// </summary>
        public float Share(QuadrupedGaits.Gait g) =>
            (ReferenceEquals(gaitA, g) ? 1 - gaitT : 0f) + (ReferenceEquals(gaitB, g) && !ReferenceEquals(gaitB, gaitA) ? gaitT : 0f);
        /// <summary>
        /// The two gaits either side of GaitSpeed and the blend between them, as returned by
        /// gaits.Between. Share and Timed read them.
        /// </summary>
        QuadrupedGaits.Gait gaitA, gaitB;
        float gaitT;

        /// <summary>Where one leg's toe goes as it swings, measured from the asset
        /// rather than constructed, so the swing carries the character's own
        /// proportions:
        ///
        ///   the arc between lift-off and touchdown - how far along the step the
        ///   foot is and how high above the straight line it goes;
        ///   which way the long toe bone points;
        ///   how the foot is turned while it swings.</summary>
        public SwingPath MeasureSwing(Leg leg, Action<float> pose, float from, float to,
            float travel, int samples = 17)
        {
            // pose is called once per sample with a time evenly spaced from 'from' to 'to', and
            // must leave the rig in that pose. The sole, the foot rotation and the toe bone
            // direction are then read relative to the root. Fewer than two samples end in the
            // SwingPath constructor's exception.
            var feet = new Vector3[samples];
            var turns = new Quaternion[samples];
            var toes = new Vector3[samples];
            for (int i = 0; i < samples; i++)
            {
                pose(Mathf.Lerp(from, to, i / (samples - 1f)));
                feet[i] = root.InverseTransformPoint(leg.foot.position + leg.foot.rotation * leg.soleInFoot);
                turns[i] = Quaternion.Inverse(root.rotation) * leg.foot.rotation;
                toes[i] = leg.metapodial != null
                    ? root.InverseTransformDirection((leg.foot.position - leg.metapodial.position).normalized)
                    : Vector3.zero;
            }
            // The recorded foot moves in body coordinates, which travel with the body, so the
            // clip's travel is added to turn it into progress over the ground. For example, a foot
            // going from z -0.2 to 0.3 with travel 0.4 gives ahead = 0.9.
            float ahead = feet[feet.Length - 1].z - feet[0].z + travel;
            var alongs = new float[samples];
            var heights = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float t = i / (samples - 1f);
                // Progress is the foot's own forward move plus the share of travel at that time,
                // over ahead. In the example above, a foot at z 0.1 halfway through scores (0.3 +
                // 0.2) / 0.9 ≈ 0.56. If ahead is 0.01 or less, progress falls back to plain time.
                alongs[i] = ahead > 0.01f ? (feet[i].z - feet[0].z + travel * t) / ahead : t;
                // How far above the straight line from lift-off to touchdown the foot
                // actually goes. Clamped at nothing below it: a foot that has to be
                // lowered most of the way still has to leave the ground.
                heights[i] = Mathf.Max(0f, feet[i].y - Mathf.Lerp(feet[0].y, feet[feet.Length - 1].y, t));
            }
            return new SwingPath(alongs, heights, turns, toes);
        }

        /// <summary>
        /// The current sole position in body coordinates, using soleInFoot at its measured size.
        /// </summary>
        public Vector3 SoleInRoot(Leg leg) =>
            root.InverseTransformPoint(leg.foot.position + leg.foot.rotation * leg.soleInFoot);

        // The spine's bend into a turn, smoothed separately from the heading so the
        // trunk curves along the turn from head to tail.
        float turnCurve, turnCurveRate;
        public float TurnCurveRad => turnCurve;

        // The ground under the body: the support plane fitted through the feet,
        // smoothed, and the uphill, downhill and side-slope weights taken from it.
        float smoothedSlopePitch, smoothedSlopeRoll, lastRawSlopePitch;
        /// <summary>
        /// idleClock drives the idle sway sines and runs in every frame. idleWeight is the eased 0
        /// to 1 amount of idle shifting.
        /// </summary>
        float uphill01, downhill01, sideSlope01, idleClock, idleWeight;
        public bool bladeWalkOnly;
        float hindRoll;
        /// <summary>
        /// Called in Update just before PoseTrunk. Whatever it changes on the hips' local pose,
        /// relative to the rest pose, is captured as a base offset and rotation and reapplied after
        /// the trunk is posed.
        /// </summary>
        public Action BeforeTrunk;
        public float SlopePitchRad => smoothedSlopePitch;
        public float SlopeRollRad => smoothedSlopeRoll;
        public float UphillWeight => uphill01;
        public float DownhillWeight => downhill01;
        public float SideSlopeWeight => sideSlope01;
        public float IdleLateralShift { get; private set; }
        public float IdleWeight => idleWeight;

        /// <summary>
        /// Every length, direction and offset is measured from the transforms as they stand when
        /// this runs. Each entry of legs is a bone chain plus the neutral sole position in body
        /// coordinates.
        /// </summary>
        public QuadrupedLocomotion(Transform root, Transform hips, Transform[] spine,
            IReadOnlyList<(Transform[] chain, Vector3 neutral)> legs, QuadrupedGaits gaits,
            Func<float, float, float> groundY)
        {
            // Unity's bool conversion also rejects a destroyed Transform, not only a null
            // reference.
            if (!root) throw new ArgumentNullException(nameof(root));
            this.root = root;
            if (!hips) throw new ArgumentException("Quadruped locomotion needs the hips bone. Check the rig's spine list.");
            this.hips = hips;
            this.spine = spine ?? Array.Empty<Transform>();
            this.gaits = gaits ?? throw new ArgumentNullException(nameof(gaits));
            this.groundY = groundY ?? throw new ArgumentNullException(nameof(groundY));
            if (legs == null || legs.Count != 4)
                throw new ArgumentException("Quadruped locomotion needs four legs: fore left, fore right, hind left, hind right.");

            // Inactive children are included, so RestPose can restore the whole hierarchy.
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                rest[transform] = (transform.localPosition, transform.localRotation);

            hipsInRoot = root.InverseTransformPoint(hips.position);
            hipsRotationInRoot = Quaternion.Inverse(root.rotation) * hips.rotation;

            for (int i = 0; i < 4; i++)
            {
                var (chain, neutral) = legs[i];
                if (chain == null || chain.Length < 3 || chain.Length > 5
                    || Array.Exists(chain, b => b == null))
                    throw new ArgumentException($"Leg {(QuadrupedLeg)i} needs 3 to 5 bones (upper, lower, [metapodial,] foot, with a scapula first on a 5-bone fore leg).");
                var leg = new Leg { id = (QuadrupedLeg)i, fore = i < 2, chain = chain, neutral = neutral };
                // The chain layouts are: three bones for upper, lower, foot; four for upper,
                // lower, metapodial, foot; five for scapula, upper, lower, metapodial, foot.
                int offset = chain.Length == 5 ? 1 : 0;
                leg.scapula = chain.Length == 5 ? chain[0] : null;
                leg.upper = chain[offset];
                leg.lower = chain[offset + 1];
                leg.metapodial = chain.Length >= 4 ? chain[chain.Length - 2] : null;
                leg.foot = chain[chain.Length - 1];
                Vector3 sole = root.TransformPoint(neutral);
                // The neutral sole expressed in the foot's own frame, at the size the rig has now.
                // Later frames multiply it by scale to find the sole from the foot's position and
                // rotation.
                leg.soleInFoot = Quaternion.Inverse(leg.foot.rotation) * (sole - leg.foot.position);
                leg.footInRoot = Quaternion.Inverse(root.rotation) * leg.foot.rotation;
                if (leg.metapodial != null)
                {
                    // The toe bone runs from the toe joint down to the pad, so giving
                    // it a direction keeps the sole under the foot wherever the
                    // metapodial does not continue the ankle's line.
                    Vector3 toe = leg.foot.position - leg.metapodial.position;
                    leg.metapodialLength = toe.magnitude;
                    leg.metapodialDirection = root.InverseTransformDirection(toe.normalized);
                }
                // Height of the upper joint above the neutral sole in body coordinates, never less
                // than 0.05.
                leg.standingHeight = Mathf.Max(0.05f, root.InverseTransformPoint(leg.upper.position).y - neutral.y);
                leg.upperForward = root.InverseTransformPoint(leg.upper.position).z;
                // 0.97 of the summed bone lengths, so the straight-leg pose is never the goal.
                // With upper 0.3, lower 0.25 and metapodial 0.1, reach is 0.97 × 0.65 ≈ 0.63.
                // Without a metapodial the second term runs to the foot and metapodialLength stays
                // 0.
                leg.reach = 0.97f * (Vector3.Distance(leg.upper.position, leg.lower.position)
                    + Vector3.Distance(leg.lower.position, (leg.metapodial ?? leg.foot).position)
                    + leg.metapodialLength);
                leg.reachToJoint = 0.985f * (Vector3.Distance(leg.upper.position, leg.lower.position)
                    + Vector3.Distance(leg.lower.position, (leg.metapodial ?? leg.foot).position));
                leg.current = leg.planted = leg.landing = sole;
                Legs.Add(leg);
            }

            // The fore and hind pair centres give the body length along z, floored at 0.1, and the
            // fore track width, floored at 0.05.
            Vector3 fore = (Legs[0].neutral + Legs[1].neutral) * 0.5f;
            Vector3 hind = (Legs[2].neutral + Legs[3].neutral) * 0.5f;
            bodyLength = Mathf.Max(0.1f, fore.z - hind.z);
            bodyWidth = Mathf.Max(0.05f, Mathf.Abs(Legs[1].neutral.x - Legs[0].neutral.x));
            pivotInRoot = new Vector3(0, hipsInRoot.y, (fore.z + hind.z) * 0.5f);
            // Starts the gait blend at speed zero, so Share and Timed have gaits to read before
            // the first Update.
            gaits.At(0, gait);
            (gaitA, gaitB, gaitT) = gaits.Between(0);
        }

        /// <summary>
        /// The callback is given the world x and the negated world z; every height lookup in the
        /// class goes through here.
        /// </summary>
        float Ground(Vector3 p) => groundY(p.x, -p.z);

        /// <summary>
        /// Snaps the root onto the ground and plants every sole on the ground under its neutral
        /// spot, clearing step, turn, slope and idle state. Setting smoothedHeight to NaN makes the
        /// next PoseTrunk take its measured height, pitch, roll and slope directly instead of
        /// easing toward them. hasSole is left alone; Update clears it after a warp.
        /// </summary>
        public void Reset(Vector3 center, Vector3 forward, float scale)
        {
            Place(center, forward);
            foreach (var leg in Legs)
            {
                Vector3 sole = root.TransformPoint(leg.neutral * 1);
                sole.y = Ground(sole);
                leg.current = leg.planted = leg.landing = leg.lift = sole;
                leg.stance = true;
                leg.settling = false;
                leg.stood = 0;
            }
            smoothedHeight = float.NaN;
            Phase = 0;
            moving = false;
            GaitSpeed = 0f;
            turnCurve = 0f; turnCurveRate = 0f;
            smoothedSlopePitch = 0f; smoothedSlopeRoll = 0f;
            uphill01 = 0f; downhill01 = 0f; sideSlope01 = 0f; idleWeight = 0f; IdleLateralShift = 0f;
        }

        /// <summary>
        /// Only the flattened heading is used. A heading with no horizontal part keeps the root's
        /// current forward, and the root's height always comes from Ground.
        /// </summary>
        void Place(Vector3 center, Vector3 forward)
        {
            forward.y = 0;
            if (forward.sqrMagnitude < 1e-8f) forward = root.forward;
            root.SetPositionAndRotation(new Vector3(center.x, Ground(center), center.z),
                Quaternion.LookRotation(forward.normalized, Vector3.up));
        }

        // Movement is judged by whether the body actually moved, not by whether some
        // upstream controller decided it wanted to.
        Vector3 lastCenter;
        bool hasCenter;
        float stillTime;
        bool moving;

        public void Update(Vector3 center, Vector3 forward, Vector3 velocity, float turnRate,
            float scale, float deltaTime)
        {
            // Long frames are capped at 0.1 s so the springs and the phase cannot jump a large
            // step; a zero or negative dt gives 0.
            float dt = Mathf.Clamp(deltaTime, 0f, 0.1f);
            lastDt = dt;

            // Reappearing somewhere new is a different move, not a long step: carrying
            // the feet across an arbitrary teleport lands every subsequent toe at the
            // old place.
            //
            // This cannot read velocity instead, because on a compiled showing the
            // body is animated and its transform velocity reports zero.
            if (hasCenter)
            {
                // A flat move of more than three times max(0.3, scale) in one frame counts as a
                // warp. At scale 1 that is 3 units; at scale 0.2 it is 0.9 units.
                Vector3 jump = Flat(center - lastCenter);
                bool warped = jump.magnitude > 3f * Mathf.Max(0.3f, scale);
                lastCenter = center; hasCenter = true;
                if (warped)
                {
                    Reset(center, forward, scale);
                    foreach (var leg in Legs) leg.hasSole = false;
                }
            }
            else lastCenter = center; hasCenter = true;

            // The root follows the given centre every frame, with its height from the ground
            // callback.
            Place(center, forward);
            root.localScale = Vector3.one * scale;
            velocity.y = 0;
            trunkVelocity = velocity;
            // Speed per unit of body scale, so gait choice does not depend on size: velocity 2 at
            // scale 2 gives speed 1.
            float speed = velocity.magnitude / Mathf.Max(0.01f, scale);
            Speed = speed;

            // One gait for the whole body's whole speed run, blending between two
            // phase locks rather than switching between sets of leg joints.
            GaitSpeed += (speed - GaitSpeed) * (1 - Mathf.Exp(-dt / gaitEase));
            gaits.At(GaitSpeed, gait);
            (gaitA, gaitB, gaitT) = gaits.Between(GaitSpeed);
            // The gait's crouch fades in as GaitSpeed goes from 0 to 0.6, so a standing body keeps
            // its full height.
            float crouchWeight = Mathf.SmoothStep(0f, 1f, GaitSpeed / 0.6f);
            crouchFore = gait.crouchFore * crouchWeight;
            crouchHind = gait.crouchHind * crouchWeight;

            // Turning on the spot counts as moving, so the feet step around.
            bool turning = Mathf.Abs(turnRate) > 0.6f;
            // A body counts as commanded once it is faster than 0.06 or turning faster than 0.6
            // rad/s; stillTime counts only uncommanded time.
            bool commanded = speed > 0.06f || turning;
            if (commanded) { moving = true; stillTime = 0; }
            else stillTime += dt;

            // The stride beat follows the ground actually being covered, and a turn
            // on the spot keeps a minimum beat of its own.
            float strideBeat = Mathf.Max(commanded ? Mathf.Max(GaitSpeed, 0.5f * speed) : 0f,
                turning ? Mathf.Max(0.45f, Mathf.Abs(turnRate) * bodyLength * 0.9f) : 0f);
            float frequency = gait.Frequency(strideBeat);
            StrideFrequency = moving || commanded ? frequency : 0f;
            // The phase only advances while commanded. The first uncommanded frame clears moving,
            // and StrideFrequency still reports that frame's frequency.
            if (moving && commanded) Phase = QuadrupedGaits.Fraction(Phase + frequency * dt);
            else if (moving) moving = false; // body stopped: let it rest

            MaxContactError = 0; MaxStanceError = 0; MaxStanceSlip = 0;
            // Snapshot taken before any foot moves, so the slip measured after SolveLeg compares
            // the same planted leg across two frames.
            foreach (var leg in Legs) leg.wasStanding = leg.stance && !leg.settling && leg.hasSole;
            for (int i = 0; i < 4; i++)
                UpdateFoot(Legs[i], velocity, turnRate, frequency, scale, dt, commanded);

            // How much of the blade reach applies at this gait and speed, and the
            // elastic load each standing leg carries.
            blade = BladeReach
                ? (bladeWalkOnly ? Share(gaits.walk) : 1f - Share(gaits.gallop))
                  * (bladeFullSpeed > 0 ? Mathf.Clamp01(speed / bladeFullSpeed) : 1f)
                : 0f;
            // Hind toe roll only applies through the trot share of the blend, scaled by blade and
            // hindToeRoll.
            hindRoll = blade * hindToeRoll * Share(gaits.trot);
            if (BladeReach)
                foreach (var leg in Legs)
                {
                    // A sine over stance, scaled by π/2 over duty and by 0.3 for fore or 0.2 for
                    // hind legs. With duty 0.6 at mid-stance, a fore leg holds 0.5π / 0.6 × 0.3 ≈
                    // 0.79. A swinging leg holds 0, and load moves at most 12 per second toward
                    // the hold value.
                    float hold = leg.stanceProgress < 0
                        ? 0f
                        : Mathf.Sin(Mathf.PI * Mathf.Clamp01(leg.stanceProgress)) * 0.5f
                          * Mathf.PI / Mathf.Max(0.2f, gait.duty) * (leg.fore ? 0.3f : 0.2f);
                    leg.load = Mathf.MoveTowards(leg.load, hold, 12f * dt);
                }

            // Cleared every frame, so a base pose only survives while BeforeTrunk keeps setting
            // it.
            hipsBaseRotation = Quaternion.identity;
            hipsBaseOffset = Vector3.zero;
            if (BeforeTrunk != null)
            {
                var hipRest = rest[hips];
                BeforeTrunk();
                hipsBaseRotation = Quaternion.Inverse(hipRest.r) * hips.localRotation;
                hipsBaseOffset = hips.localPosition - hipRest.p;
            }
            // The trunk is posed before the legs are solved, because SolveLeg reads the shoulders
            // where the trunk has just put them.
            PoseTrunk(scale, dt, speed, turnRate);

            // Each leg is solved and its sole read back from the posed foot. That sole feeds the
            // fore sweep maxima and the slip between consecutive frames of one uninterrupted
            // stance.
            foreach (var leg in Legs)
            {
                bool wasStanding = leg.wasStanding;
                Vector3 before = leg.sole;
                SolveLeg(leg, scale);
                leg.sole = leg.foot.position + leg.foot.rotation * (leg.soleInFoot * scale);
                if (leg.fore && leg.stance && !leg.settling)
                {
                    // How far the planted sole sweeps ahead of and behind the shoulder,
                    // as an angle from straight down.
                    Vector3 along = leg.sole - leg.upper.position;
                    // Angle in degrees between the shoulder-to-sole line and straight down in the
                    // root's frame, positive when the sole is ahead of the shoulder.
                    float sweep = Mathf.Atan2(Vector3.Dot(along, root.forward), -Vector3.Dot(along, root.up)) * Mathf.Rad2Deg;
                    ForeAhead = Mathf.Max(ForeAhead, sweep); ForeBehind = Mathf.Max(ForeBehind, -sweep);
                }
                if (wasStanding && leg.stance && !leg.settling)
                {
                    float walked = MaxStanceSlip;
                    Vector3 moved = Flat(leg.sole - before);
                    MaxStanceSlip = Mathf.Max(walked, moved.magnitude);
                }
                leg.hasSole = true;
            }
        }

        /// <summary>
        /// Advances one leg's step state for this frame. While moving, the leg's cycle position
        /// decides stance or swing: a stance can end early once the foot has fallen far enough
        /// behind, and a late swing is finished rather than dropped. Landing targets come from
        /// Target every frame. While not moving, planted legs step back to their rest spots one at
        /// a time and swinging legs settle. It writes current, planted, lift, landing, swing,
        /// stance, settling and stanceProgress.
        /// </summary>
        void UpdateFoot(Leg leg, Vector3 velocity, float turnRate, float frequency,
            float scale, float dt, bool wantsToMove)
        {
            float offset = gait.offsets[(int)leg.id];
            float duty = gait.duty;

            if (wantsToMove)
            {
                leg.settling = false; // cancels a settle that was still waiting
                // The leg's own place in its cycle. With Phase 0.1 and a gait offset of 0.5 it is
                // 0.6.
                float cycle = QuadrupedGaits.Fraction(Phase - offset);
                // A drop of more than half a cycle means the cycle wrapped, so the stance end
                // returns to the gait's duty.
                if (cycle < leg.lastCycle - 0.5f || leg.liftAt < 0) leg.liftAt = duty;
                leg.lastCycle = cycle;
                // The early-lift check only runs for a leg still standing before its current lift
                // point.
                if (cycle < leg.liftAt && leg.stance && !leg.settling)
                {
                    // Only once the step is truly over: lifting too early drags the
                    // foot instead of levering the body forward.
                    bool ready = cycle > 0.05f || leg.stood * frequency > 0.05f;
                    if (ready)
                    {
                        // The limb joint over the planted sole, jointAboveSole above it.
                        Vector3 upper = leg.planted + Vector3.up * (leg.jointAboveSole * scale);
                        // How far the planted sole lies behind the shoulder along the flat
                        // heading, positive when behind.
                        float along = -Vector3.Dot(Flat(leg.planted - leg.upper.position), Flat(root.forward));
                        float height = leg.standingHeight - Crouch(leg) - leg.jointAboveSole;
                        // Horizontal distance at which the crouched standing height leaves the leg
                        // at reach + 0.01. With reach 0.63 and height 0.5 it is √(0.64² − 0.5²) ≈
                        // 0.40.
                        float passing = Mathf.Sqrt(Mathf.Max(0f,
                            (leg.reach + 0.01f) * (leg.reach + 0.01f) - height * height));
                        float soleReach;
                        // Fore rule: positive once the sole is farther behind than the passing
                        // distance, or than 0.74 of reach at a full gallop, scaled. Hind rule: how
                        // far the shoulder-to-joint distance exceeds scaled reach plus the gallop
                        // share of the trunk drop.
                        if (leg.fore || leg.liftAtStandingReach)
                            soleReach = along - Mathf.Lerp(Mathf.Max(passing, 0.3f * leg.reach),
                                0.74f * leg.reach, gait.gallop) * scale;
                        else
                            soleReach = Vector3.Distance(leg.upper.position, upper)
                                - (leg.reach * scale + smoothedDrop * gait.gallop);
                        if (blade > 0f)
                            // With the blade reach the limit is how low the trunk may
                            // come over the planted sole rather than the straight reach.
                            soleReach = Mathf.Lerp(soleReach,
                                Lower(leg, leg.planted, leg.upper.position, leg.load, scale)
                                    - gait.reachDip * leg.standingHeight * scale,
                                blade);
                        // Both conditions must hold, so a foot ahead of the shoulder is never
                        // lifted early.
                        bool advanced = along > 0 && soleReach > 0;
                        // A clip-driven leg whose chain cannot reach its sole is lifted as well.
                        if (ClipLegs > 0f && leg.contactError > 0.003f * scale) advanced = true;
                        // Climbing: do not unload a planted leg until a second limb
                        // already carries the body, otherwise the animal slides down
                        // instead of getting above its foot.
                        if (advanced && RiserSupport && gait.gallop < 0.25f)
                        {
                            // The hold applies below a quarter gallop while the fitted slope or
                            // the foot heights show ground to climb. It also needs the leg not yet
                            // far behind (under 0.78 standing heights) and its chain reaching its
                            // sole.
                            float rising = Mathf.Max(-smoothedSlopePitch, -lastRawSlopePitch);
                            float lowest = Mathf.Min(Legs[0].stance ? Legs[0].planted.y : Legs[0].landing.y,
                                Legs[1].stance ? Legs[1].planted.y : Legs[1].landing.y);
                            float highest = Mathf.Max(Legs[2].stance ? Legs[2].planted.y : Legs[2].landing.y,
                                Legs[3].stance ? Legs[3].planted.y : Legs[3].landing.y);
                            bool foregroundUp = rising > 0.06f || highest - lowest > 0.04f * scale
                                || leg.planted.y - Ground(leg.planted + Flat(root.forward) * (0.25f * scale)) > 0.04f * scale;
                            if (foregroundUp && along < 0.78f * leg.standingHeight * scale
                                && leg.contactError < 0.015f * scale)
                            {
                                // The other leg of the same pair: 0 with 1, 2 with 3.
                                int other = (int)leg.id ^ 1;
                                bool otherStands = Legs[other].stance && !Legs[other].settling;
                                int standing = 0; // legs carrying weight at the start of this step
                                for (int i = 0; i < Legs.Count; i++) if (Legs[i].stance && !Legs[i].settling) standing++;
                                // The lift waits until the pair partner is standing and more than
                                // two legs carry weight.
                                if (!otherStands || standing <= 2) advanced = false;
                            }
                        }
                        if (advanced) leg.liftAt = cycle; // advance the step where it starts, never mid-air
                        else if (Mathf.Abs(turnRate) > 0.6f)
                        {
                            Vector3 planar = Flat(velocity);
                            if (planar.magnitude < 0.5f * scale)
                            {
                                planar = Flat(leg.planted - Target(leg, Vector3.zero, 0f, 0f, 0f, scale));
                                if (planar.magnitude > 0.4f * leg.standingHeight * scale)
                                    leg.liftAt = cycle;
                            }
                        }
                    }
                }
                // The stance ends at whichever comes first, the gait's duty or the advanced lift
                // point.
                bool inStance = cycle < Mathf.Min(duty, leg.liftAt);

                // A foot still in the air when its stance begins keeps swinging at 1/0.12 per
                // second. It stays airborne while below 80% of its swing, or below 100% with more
                // than a frame left to land.
                if (inStance && !leg.stance)
                {
                    // Mid-swing when the stance began: finish the step first rather
                    // than planting the foot where it hangs.
                    if (leg.swing < 0.8f || leg.swing < 1f && leg.untilLanding > dt)
                    {
                        // It carries on where it left off, a little faster, so it is
                        // on the ground by the time it would have been anyway.
                        leg.swing = Mathf.Min(1f, leg.swing + dt / 0.12f);
                        leg.untilLanding = (1f - leg.swing) * 0.12f;
                        leg.landing = Target(leg, velocity, turnRate, leg.untilLanding, duty / Mathf.Max(0.2f, frequency), scale);
                        leg.current = Arc(leg.lift, leg.landing, leg.swing, gait.stepHeight * leg.standingHeight * scale);
                        // A foot never passes below the surface.
                        float standIn = Ground(leg.current);
                        if (leg.current.y < standIn) leg.current.y = standIn;
                        leg.stanceProgress = -1f;
                        // Only a swing that reaches 1 this frame falls through to planting below.
                        if (leg.swing < 1f) return;
                    }
                }

                if (inStance)
                {
                    if (!leg.stance)
                    {
                        // Near the end of a swing the landing point is the better read;
                        // otherwise the foot is planted on the ground below where it is.
                        if (leg.swing > 0.8f) leg.planted = leg.landing;
                        else { Vector3 measured = leg.current; measured.y = Ground(measured); leg.planted = measured; }
                        leg.stance = true;
                        leg.stood = 0;
                    }
                    leg.stood += dt;
                    leg.current = leg.planted;
                    leg.swing = 0;
                    // With cycle 0.3 and a stance end of 0.6 this gives 0.5, half way through
                    // stance. The divisor is floored at 0.05.
                    leg.stanceProgress = cycle / Mathf.Max(0.05f, Mathf.Min(duty, leg.liftAt));
                    return;
                }

                // Swing: s runs from 0 at the stance end to 1 at the cycle's end. With a stance
                // end of 0.6 and cycle 0.8, s = 0.5; at 2 strides a second, landing is (1 − 0.8) /
                // 2 = 0.1 s away. The landing target is recomputed every frame.
                leg.stanceProgress = -1f;
                if (leg.stance) { leg.lift = leg.current; leg.stance = false; }
                float stanceEnd = Mathf.Min(duty, leg.liftAt);
                float s = (cycle - stanceEnd) / (1f - stanceEnd);
                float untilLanding = (1f - cycle) / Mathf.Max(0.2f, frequency);
                leg.untilLanding = untilLanding;
                leg.landing = Target(leg, velocity, turnRate, untilLanding, duty / Mathf.Max(0.2f, frequency), scale);
                leg.current = Swing(leg, s, scale);
                leg.swing = s;
                return;
            }

            // Not asked to move. A leg swinging is finished, not discarded.
            leg.stanceProgress = -1f;
            if (leg.stance && !leg.settling)
            {
                leg.current = leg.planted;
                // Resettling waits 0.12 s after stopping and never starts while another leg is
                // settling.
                if (stillTime < 0.12f || AnySettling()) return;
                Vector3 error = Flat(Target(leg, Vector3.zero, 0f, 0f, 0f, scale) - leg.planted);
                // The error is measured in body units. At scale 2, a foot 0.1 from its rest spot
                // is 0.05 away, more than the default 0.045, so it may step.
                bool restIsBetter = error.magnitude / Mathf.Max(0.01f, scale) > settleDistance;
                // Only the leg farthest from its rest spot moves, so the other three keep carrying
                // the body.
                if (restIsBetter && Farthest(scale) == leg)
                {
                    // One leg at a time: the body is supported on its other three.
                    leg.settling = true;
                    leg.settleTime = 0;
                    leg.lift = leg.planted;
                }
            }
            else if (leg.settling || !leg.stance)
            {
                // Take the step that is already under way to its conclusion rather than
                // abandoning it where it stands, which happens whenever the body comes
                // to rest in the middle of a stride.
                if (!leg.settling)
                {
                    leg.settling = true;
                    // The settle starts at the swing already done, so a half-finished step (swing
                    // 0.5) lands in the remaining 0.11 of the 0.22 s settle time.
                    leg.settleTime = Mathf.Clamp01(leg.swing);
                    leg.lift = leg.current;
                }
                leg.settleTime += dt / 0.22f;
                leg.landing = Target(leg, Vector3.zero, 0f, 0f, 0f, scale);
                float s = Mathf.Clamp01(leg.settleTime);
                // A low arc, 0.08 of the standing height, from where the foot was to its rest
                // target, kept above the ground.
                leg.current = Arc(leg.lift, leg.landing, s, 0.08f * leg.standingHeight * scale);
                float settleStand = Ground(leg.current);
                if (leg.current.y < settleStand) leg.current.y = settleStand;
                leg.swing = s;
                // A completed settle plants the foot as a fresh stance.
                if (s >= 1f)
                {
                    leg.settling = false;
                    leg.stance = true;
                    leg.planted = leg.current;
                    leg.swing = 0;
                    leg.stood = 0;
                }
            }
        }

        bool AnySettling()
        {
            foreach (var leg in Legs) if (leg.settling) return true;
            return false;
        }

        /// <summary>
        /// The leg whose planted sole lies farthest, flat, from its rest target. It returns null
        /// when every leg sits exactly on its target.
        /// </summary>
        Leg Farthest(float scale)
        {
            Leg worst = null;
            float worstError = 0;
            foreach (var leg in Legs)
            {
                float error = Flat(Target(leg, Vector3.zero, 0f, 0f, 0f, scale) - leg.planted).magnitude;
                if (error > worstError) { worstError = error; worst = leg; }
            }
            return worst;
        }

        static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        /// <summary>Where the foot should land: under the body corrected for its own
        /// turning, with the stride kept within reach and off an edge.</summary>
        Vector3 Target(Leg leg, Vector3 velocity, float turnRate, float untilLanding,
            float stanceSeconds, float scale)
        {
            // The turn expected before touchdown: turnRate in rad/s times the seconds until
            // landing.
            Quaternion body = Quaternion.AngleAxis(turnRate * untilLanding * Mathf.Rad2Deg, Vector3.up);
            Vector3 ahead = root.position + velocity * untilLanding;
            Vector3 neutral = leg.neutral * scale;
            neutral.y = 0;
            // A moving fore foot lands 80% of the way from its neutral z toward the shoulder's z.
            if (leg.fore)
            {
                if (Flat(velocity).sqrMagnitude > 0.01f)
                    neutral.z = Mathf.Lerp(neutral.z, leg.upperForward * scale, 0.8f);
            }
            Vector3 travel = velocity * (stanceSeconds * 0.5f);

            float height = leg.standingHeight - Crouch(leg) - leg.jointAboveSole;
            // Horizontal reach at crouched standing height, kept within 0.35 to 0.78 standing
            // heights; a full gallop uses the upper bound.
            float preferred = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0f, (leg.reach + 0.02f) * (leg.reach + 0.02f) - height * height)),
                0.35f * leg.standingHeight, 0.78f * leg.standingHeight);
            float maxReach = Mathf.Lerp(preferred, 0.78f * leg.standingHeight, gait.gallop) * scale;
            if (blade > 0 && travel.sqrMagnitude > 1e-8f)
            {
                // With the blade reach the stride is limited by how far the foot can
                // go ahead before the trunk would have to come too low over it.
                Vector3 under = ahead + body * (root.rotation * neutral) + (body * (root.rotation * neutral) - root.rotation * neutral);
                Vector3 along = travel.normalized;
                Vector3 upper = leg.upper.position + velocity * untilLanding;
                float dip = gait.reachDip * leg.standingHeight * scale;
                // Positive when the trunk would have to come lower than the gait's reach dip to
                // stand over a sole that far along the travel.
                System.Func<float, float> Short = (distance) =>
                {
                    Vector3 p = under + along * distance; p.y = Ground(p);
                    return Lower(leg, p, upper, 0f, scale) - dip;
                };
                float backUntil = travel.magnitude;
                // When the full travel is too long, eight halvings between 0 and the travel find
                // the longest distance that is not, to within 1/256 of the travel. If even 0 is
                // too long, the result stays 0.
                if (Short(backUntil) > 0)
                {
                    float good = 0;
                    for (int i = 0; i < 8; i++)
                    {
                        float mid = 0.5f * (good + backUntil);
                        if (Short(mid) > 0) backUntil = mid; else good = mid;
                    }
                    backUntil = good;
                }
                maxReach = Mathf.Lerp(maxReach, backUntil, blade);
            }
            if (travel.magnitude > maxReach) travel = travel.normalized * maxReach;
            Vector3 target = ahead + body * (root.rotation * neutral) + travel;
            // The turn is added a second time so the foot leads the body into the turn.
            target += body * (root.rotation * neutral) - root.rotation * neutral;
            // Keep the footprint off the end of the surface it is standing on.
            target = OffEdge(target, root.rotation * Vector3.forward, Mathf.Max(0.03f, 0.16f * leg.standingHeight * scale));
            // The height is set after any edge shift, so the target always sits on the ground.
            target.y = Ground(target);
            return target;
        }

        /// <summary>Moves a planted position off an overhang or the end of a floor.
        /// A footprint on a surface that is ending is one stumble away from a fall.</summary>
        Vector3 OffEdge(Vector3 p, Vector3 forward, float margin)
        {
            // Tries shifts in steps of a quarter margin, first ahead and then behind, up to ten
            // steps each way, which is 2.5 margins. With margin 0.08 the steps are 0.02, up to
            // 0.2. If every point is near an edge, p is kept.
            forward.y = 0;
            if (forward.sqrMagnitude < 1e-6f) return p;
            forward.Normalize();
            if (!NearEdge(p, forward, margin)) return p;
            // Try the longer stride first, then walking it back, before settling for
            // standing where it is.
            float step = margin * 0.25f;
            for (int i = 1; i <= 10; i++)
            {
                Vector3 ahead = p + forward * (step * i);
                if (!NearEdge(ahead, forward, margin)) return ahead;
                Vector3 back = p - forward * (step * i);
                if (!NearEdge(back, forward, margin)) return back;
            }
            return p;
        }

        /// <summary>
        /// Heights a margin behind and ahead set a straight line. The point and the points half a
        /// margin either side must lie within 0.01 of it: the fractions (s + 2) / 4 give 0.25, 0.5
        /// and 0.75, exactly where those samples fall on the line. A steady slope passes; any step
        /// or kink counts as an edge.
        /// </summary>
        bool NearEdge(Vector3 p, Vector3 forward, float margin)
        {
            // Sampled ahead of and behind the point, so that a point which is itself
            // standing on the floor but close to a step or drop counts as an edge.
            float behind = Ground(p - forward * margin);
            float infront = Ground(p + forward * margin);
            for (int s = -1; s <= 1; s++)
            {
                float expected = Mathf.Lerp(behind, infront, (s + 2) * 0.25f);
                if (Mathf.Abs(Ground(p + forward * (margin * 0.5f * s)) - expected) > 0.01f) return true;
            }
            return false;
        }

        /// <summary>The swing path for one leg: the constructed arc, blended with a
        /// recorded clip path where there is one, and kept above the ground.</summary>
        Vector3 Swing(Leg leg, float s, float scale)
        {
            // A trot lifts the fore feet higher and the hind feet lower; a gallop
            // does a little of the same, capped below the standing height.
            float height = gait.stepHeight * leg.standingHeight * scale;
            float walk = WalkTrotBiomechanics ? Share(Gaits.walk) * Mathf.Clamp01(Speed / 0.35f) : 0f;
            float trotShare = WalkTrotBiomechanics ? Share(Gaits.trot) * Mathf.Clamp01(Speed / 0.5f) : 0f;
            if (trotShare > 0.001f) height *= 1f + trotShare * (leg.fore ? 0.24f : -0.1f);
            if (GallopBiomechanics && gait.gallop > 0.001f)
            {
                height *= 1f + gait.gallop * (leg.fore ? 0.06f : -0.02f);
                height = Mathf.Min(height, 0.78f * leg.standingHeight * scale);
            }
            Vector3 tracked = Arc(leg.lift, leg.landing, s, height);
            Vector3 measured;
            // With no clip weight or no recorded path, the constructed arc is used alone.
            if (ClipLegs <= 0f || leg.clipSwing == null) measured = tracked;
            else
            {
                leg.clipSwing.At(s, out float along, out float heightAbove, out _, out _);
                // A walk lifts the recorded path a little higher.
                if (walk > 0.001f) heightAbove *= 1f + 0.36f * walk;
                // LerpUnclamped lets recorded progress outside 0 to 1 overshoot the lift or
                // landing point.
                Vector3 recorded = Vector3.LerpUnclamped(leg.lift, leg.landing, along)
                    + Vector3.up * (heightAbove * scale);
                measured = Vector3.Lerp(tracked, recorded, ClipLegs);
            }
            // A recorded swing over uneven ground can dip into it between its
            // footholds; the foot never passes below the surface.
            float groundY = Ground(measured);
            if (measured.y < groundY) measured.y = groundY;
            return measured;
        }

        /// <summary>
        /// Horizontal progress follows a smoothstep, so the foot leaves and lands slowly. Height
        /// moves linearly between the ends plus a sine hump. The s^0.85 puts the hump's peak at s ≈
        /// 0.44, before the middle; at s = 0.5 horizontal progress is exactly 0.5.
        /// </summary>
        static Vector3 Arc(Vector3 from, Vector3 to, float s, float height)
        {
            s = Mathf.Clamp01(s);
            float unit = s * s * (3f - 2f * s);
            Vector3 flight = Vector3.Lerp(from, to, unit);
            flight.y = Mathf.Lerp(from.y, to.y, s) + height * Mathf.Sin(Mathf.PI * Mathf.Pow(s, 0.85f));
            return flight;
        }

        // --- body -----------------------------------------------------------

        float smoothedHeight = float.NaN, smoothedPitch, smoothedRoll, smoothedDrop, smoothedDropFore;
        /// <summary>
        /// Girdle yaw and roll, hip side shift and their spring rates, driven by WholeBody through
        /// Follow.
        /// </summary>
        float pelvisYaw, shoulderYaw, pelvisRoll, shoulderRoll, hipShift;
        float pelvisYawRate, shoulderYawRate, pelvisRollRate, shoulderRollRate, hipShiftRate;
        Vector3 trunkVelocity;
        Vector3 hipsBaseOffset;
        Quaternion hipsBaseRotation = Quaternion.identity;
        float dropRate, dropForeRate;
        /// <summary>
        /// Smoothed support over each pair, 0 to 1, with the rate-limited targets they follow and
        /// the crouch depths taken from the gait in Update.
        /// </summary>
        float hindSupport, foreSupport, hindSupportRate, foreSupportRate;
        float hindSupportTarget, foreSupportTarget, crouchFore, crouchHind;

        /// <summary>
        /// Poses the hips and spine from the feet. A plane fitted through the footholds gives slope
        /// pitch and roll. These are eased, and the gait's sway, rock, bob, spine flex, head nod
        /// and neck dip are added. WholeBody supplies girdle yaw, roll, shift and rise. The hips
        /// are then placed and tilted, idle shifts and turn bends are added, the spine is bent, and
        /// the trunk is lowered onto legs that cannot reach. The outputs feed SolveLeg.
        /// </summary>
        void PoseTrunk(float scale, float dt, float speed, float turnRate)
        {
            // Height and lean come from the planted feet rather than the hips'
            // hand-rigged offset, so the body rides on whatever ground it stands on.
            // A swinging leg counts where it will land, so the lean does not sway
            // with the limb in the air.
            Vector3 Foot(int i) { Vector3 p = Legs[i].stance ? Legs[i].planted : Legs[i].landing; p.y = Ground(p); return p; }
            Vector3 a = Foot(0), b = Foot(1), c = Foot(2), d = Foot(3);
            float foreHeight = (a.y + b.y) * 0.5f, hindHeight = (c.y + d.y) * 0.5f;
            Vector3 centre = (a + b + c + d) * 0.25f;
            // Least-squares fit of foothold height against along and across offsets from the foot
            // centre. The slope along is positive where the feet ahead stand higher, and uphill01
            // reads that sign.
            float suu = 0, suv = 0, svv = 0, suh = 0, svh = 0;
            void Add(Vector3 support)
            {
                Vector3 from = support - centre;
                float along = Vector3.Dot(Flat(from), root.forward);
                float across = Vector3.Dot(Flat(from), root.right);
                suu += along * along; suv += along * across; svv += across * across;
                suh += along * from.y; svh += across * from.y;
            }
            Add(a); Add(b); Add(c); Add(d);
            // Regularised so that feet in a line still give a well-defined plane.
            float regularise = 0.0025f * bodyLength * bodyLength * scale * scale;
            suu += regularise; svv += regularise;
            float determinant = suu * svv - suv * suv;
            float pitch = Mathf.Atan((suh * svv - svh * suv) / determinant);
            lastRawSlopePitch = pitch;
            float roll = Mathf.Atan((svh * suu - suh * suv) / determinant);
            float desiredPitch = pitch * pitchFollow;
            float slopeRoll = roll * rollFollow;
            // A turning animal leans into the turn.
            float lean = CurvedTurnSpine ? turnLean + 0.015f : turnLean;
            // With CurvedTurnSpine, the lean factor is 0.04. At speed 2 and turn rate 1 that gives
            // −0.08 rad of roll, clamped to ±0.22.
            slopeRoll += Mathf.Clamp(-lean * speed * turnRate, -0.22f, 0.22f);
            // The spine bends along the turn so the body follows the arc from head
            // to tail.
            float desiredTurn = CurvedTurnSpine ? Mathf.Clamp(turnRate * 0.22f * Mathf.Clamp01(0.45f + speed * 0.35f), -0.35f, 0.35f) : 0f;
            Follow(ref turnCurve, ref turnCurveRate, desiredTurn, 14f, dt);
            float slopeAlpha = dt > 1e-5f ? 1f - Mathf.Exp(-dt / 0.12f) : 1f;
            // Right after a reset, the slope takes the raw fit; afterwards it eases with a 0.12 s
            // time constant.
            if (float.IsNaN(smoothedHeight)) { smoothedSlopePitch = pitch; smoothedSlopeRoll = roll; }
            else
            {
                smoothedSlopePitch += (pitch - smoothedSlopePitch) * slopeAlpha;
                smoothedSlopeRoll += (roll - smoothedSlopeRoll) * slopeAlpha;
            }
            if (SlopeBiomechanics)
            {
                // Slopes below 0.03 rad give no weight and those above 0.21 rad give full weight.
                uphill01 = SmoothBand(0.03f, 0.21f, smoothedSlopePitch);
                downhill01 = SmoothBand(0.03f, 0.21f, -smoothedSlopePitch);
                sideSlope01 = SmoothBand(0.03f, 0.21f, Mathf.Abs(smoothedSlopeRoll));
            }
            else { uphill01 = downhill01 = sideSlope01 = 0f; }
            float walkSweep = Mathf.Clamp01(speed / 0.5f);
            slopeRoll += gait.sway * Mathf.Sin(Tau * Phase) * walkSweep;
            // The stride rock on the pitch, left to the gallop branch below when that
            // is active.
            float runBob = Mathf.Clamp01((speed - 0.3f) / 1.5f);
            // The once-a-stride pitch rock fades in from speed 0.3 over 1.5 units; the gallop
            // branch after WholeBody replaces it.
            if (!GallopBiomechanics || gait.gallop <= 0.001f) desiredPitch += gait.rock * Mathf.Sin(Tau * (Phase - 0.48f)) * runBob;

            float height = (foreHeight + hindHeight) * 0.5f;
            // Bob is twice a stride, fading in up to speed 0.8; the girdle rises are added to it
            // after WholeBody.
            Bob = -gait.bob * scale * Mathf.Cos(Tau * 2f * Phase) * Mathf.Clamp01(speed / 0.8f);
            // Height, pitch and roll ease with a 0.07 s time constant.
            float alpha = 1f - Mathf.Exp(-dt / 0.07f);
            if (float.IsNaN(smoothedHeight))
            {
                smoothedHeight = height;
                smoothedPitch = desiredPitch;
                smoothedRoll = slopeRoll;
            }
            smoothedHeight += (height - smoothedHeight) * alpha;
            smoothedPitch += (desiredPitch - smoothedPitch) * alpha;
            smoothedRoll += (slopeRoll - smoothedRoll) * alpha;

            BodyPitch = smoothedPitch;
            BodyRoll = smoothedRoll;
            // Whole-spine bend: a gallop arches and relaxes between the hind push
            // and the fore flight position, a walk keeps it level aside from a small
            // back sag under the hind pair.
            SpineFlex = gait.spineFlex * Mathf.Cos(Tau * (Phase - 0.73f))
                * Mathf.Clamp01((speed - 0.3f) / 1.5f) * Mathf.Clamp01(GaitFlexWeight);
            // The back sag follows the hind pair's load, centred so it alternates above and below
            // zero.
            SpineFlex -= Timed(g => g.backSag, 2, 3, 0.5f, true) * Mathf.Clamp01(speed / 0.5f);
            if (SlopeBiomechanics) SpineFlex += 0.09f * uphill01 - 0.07f * downhill01;
            // The cantilevered head dips with the load on the fore pair.
            NeckDip = Timed(g => g.neckDip, 0, 1, 0.25f, true) * Mathf.Clamp01(speed / 0.8f);
            // Midpoint of two legs' upper joints: 0 and 1 for the shoulders, 2 and 3 for the hips.
            Vector3 Joints(int first, int second) => (Legs[first].upper.position + Legs[second].upper.position) * 0.5f;

            // Head nod: twice a stride at slower gaits, once a stride at a gallop.
            float rise = Mathf.Sin(Tau * 2f * Phase), fall = Mathf.Cos(Tau * (Phase - 0.73f));
            HeadNod = gait.headNod * Mathf.Lerp(rise, fall, gait.gallop)
                * Mathf.Clamp01(speed / 0.8f);

            // The girdles and the weight over each pair. Everything downstream
            // reads these.
            WholeBody(scale, dt, speed);

            // The difference between the girdle rises becomes a pitch over the body length.
            // WithersRise 0.02, PelvisRise −0.01 and length 0.8 give about 0.037 rad.
            float pitchWithWithers = Mathf.Atan2(WithersRise - PelvisRise, bodyLength * scale);
            if (GallopBiomechanics && gait.gallop > 0.001f && Mathf.Abs(gait.rock) > 1e-5f)
            {
                pitchWithWithers += gait.rock * gait.gallop * Mathf.Cos(Tau * Phase) * runBob;
            }
            float walkShare = WalkTrotBiomechanics ? Share(Gaits.walk) * Mathf.Clamp01(speed / 0.45f) : 0f;
            float trotTransfer = WalkTrotBiomechanics ? Share(Gaits.trot) * Mathf.Clamp01(speed / 0.8f) : 0f;
            if (trotTransfer > 0.001f)
            {
                // A small pitch with each diagonal's grounding.
                float foreLiftOff = Gaits.trot.offsets[2] + 0.5f * Gaits.trot.duty;
                pitchWithWithers += 0.015f * trotTransfer
                    * Mathf.Sin(Tau * 2f * (Phase - foreLiftOff));
            }
            float withers = WithersRise;
            // The mean of the two girdle rises lifts the whole trunk.
            Bob += 0.5f * (PelvisRise + withers);

            Vector3 pivot = root.TransformPoint(pivotInRoot);
            Quaternion tilt = Quaternion.AngleAxis(-(smoothedPitch + pitchWithWithers) * Mathf.Rad2Deg, root.right)
                * Quaternion.AngleAxis(smoothedRoll * Mathf.Rad2Deg, root.forward);
            // The hips ride at the smoothed height of the feet plus the bob, tilted
            // about the body's pivot.
            float heightInRoot = smoothedHeight - root.position.y + Bob;
            Vector3 originInRoot = root.TransformPoint(hipsInRoot);
            // The rest hips point is rotated about the pivot by pitch and roll, raised, and given
            // the tilted rest rotation.
            hips.SetPositionAndRotation(pivot + tilt * (originInRoot - pivot)
                + Vector3.up * heightInRoot,
                tilt * root.rotation * hipsRotationInRoot);
            // An offset and rotation put on the hips before the trunk is posed
            // survive the pose.
            if (hips.parent != null && hipsBaseOffset.sqrMagnitude > 1e-12f)
                hips.position += hips.parent.TransformVector(hipsBaseOffset);
            hips.rotation *= hipsBaseRotation;

            // The tilted up and forward axes; the yaw, roll and spine bends below turn about
            // these.
            Vector3 up = tilt * root.up, forward = tilt * root.forward;

            // Idle weight shifts fade in once the body has stood still for a while,
            // and never while it is only briefly slow between two strides.
            idleClock += dt;
            // Idle shifting needs the body fully still, with no leg settling. Its target rises
            // from 0 at 0.35 s still to 1 at 1.15 s; 0.75 s still gives 0.5. It then eases with a
            // 0.28 s time constant.
            float stillAgain = IdleWeightShifts && IdleWeightShiftAllowed && !moving && !AnySettling() && speed < 0.05f
                ? SmoothBand(0.35f, 1.15f, stillTime) : 0f;
            idleWeight += (stillAgain - idleWeight) * (dt > 1e-5f ? 1f - Mathf.Exp(-dt / 0.28f) : 1f);
            // Two sines with weights 0.68 and 0.32, so the signal never exceeds 1; IdleSeed
            // spreads bodies apart.
            float idle = idleWeight > 0.0001f
                ? 0.68f * Mathf.Sin(idleClock * 1.01f + IdleSeed) + 0.32f * Mathf.Sin(idleClock * 0.65f + IdleSeed * 1.73f)
                : 0f;
            IdleLateralShift = 0.0085f * idleWeight * idle;
            // Some of the shift comes out in the roll so it does not read as rigid.
            float idleRoll = -0.022f * idleWeight * idle;
            float idleForward = 0.003f * idleWeight * Mathf.Cos(idleClock * 0.52f + IdleSeed * 0.9f);
            float slopeForward = SlopeBiomechanics ? (-0.010f * downhill01 + 0.008f * uphill01) : 0f;
            // The girdle side shift and the idle shift move the hips across the tilted right axis,
            // in scaled units.
            float shift = hipShift + IdleLateralShift;
            hips.position += tilt * root.right * (shift * scale)
                + forward * ((slopeForward + idleForward) * scale);
            // The hips turn against the spine's turn bend by 35% of it.
            float bodyTurn = -0.35f * turnCurve;
            hips.rotation = Quaternion.AngleAxis((pelvisYaw + HipSway + bodyTurn) * Mathf.Rad2Deg, up)
                * Quaternion.AngleAxis((pelvisRoll + idleRoll) * Mathf.Rad2Deg, forward)
                * hips.rotation;

            // Yaw and roll between the two girdles spread along the spine, heavier
            // toward the hips, so a turn reads as one arc from head to tail.
            if (spine.Length != 0)
            {
                // On a side slope the spine takes up part of the roll.
                float incline = SlopeBiomechanics ? -smoothedRoll * 0.5f * sideSlope01 : 0f;
                // At a walk the trunk sways gently with the stride to stay over the
                // supporting feet.
                float sway = 0f;
                if (walkShare > 0.001f)
                {
                    float liftOff = Gaits.walk.offsets[0] + 0.5f * Gaits.walk.duty;
                    sway = -0.055f * walkShare * Mathf.Cos(Tau * (Phase - liftOff));
                }
                // The yaw and roll left between the shoulder and pelvis girdles, plus the turn
                // bend and walk sway, are spread over the vertebrae.
                float bendToward = (shoulderYaw - pelvisYaw - HipSway + turnCurve + sway) * Mathf.Rad2Deg;
                float bendAcross = (shoulderRoll - pelvisRoll + incline - 0.5f * idleRoll) * Mathf.Rad2Deg;
                // SpineShare weights the vertebrae by n − i; with three vertebrae the shares are
                // 3/6, 2/6 and 1/6, largest at index 0.
                float totalShare = 0;
                for (int i = 0; i < spine.Length; i++) totalShare += SpineShare(i);
                for (int i = 0; i < spine.Length; i++)
                {
                    float share = SpineShare(i) / totalShare;
                    spine[i].rotation = Quaternion.AngleAxis(bendToward * share, up)
                        * Quaternion.AngleAxis(bendAcross * share, forward) * spine[i].rotation;
                }
            }

            // Finds how far the trunk must come down so each leg can reach its sole, split between
            // the fore pair and the rest when GirdleDrop is on.
            float restDrop = 0f, restStanding = 0f, foreRestDrop = 0f, foreRestStanding = 0f;
            foreach (var leg in Legs)
            {
                if (leg.settling) continue;
                // A swinging leg counts from 30% of its swing and fully at touchdown; settling
                // legs never count.
                float stanceness = leg.stance ? 1f : Mathf.SmoothStep(0f, 1f, (leg.swing - 0.3f) / 0.7f);
                if (stanceness <= 0f) continue;
                Vector3 hereSole = (leg.stance ? leg.current : leg.landing) + Vector3.up * (leg.jointAboveSole * scale);
                // A swinging leg's shoulder is taken where the trunk will carry it by the time it
                // lands.
                Vector3 hereShoulder = leg.stance ? leg.upper.position : leg.upper.position + trunkVelocity * leg.untilLanding;
                // Positive when the shoulder stands farther from the joint over the sole than
                // reach, which is how far the trunk must come down.
                float standing = Vector3.Distance(hereShoulder, hereSole) - leg.reach * scale;
                if (blade > 0) standing = Mathf.Lerp(standing,
                    Lower(leg, leg.stance ? leg.current : leg.landing, hereShoulder,
                        leg.stance ? leg.load : 0f, scale), blade);
                // A hind leg stepping down onto lower ground does not pull the trunk
                // the whole way down with it.
                if (RiserSupport && !leg.fore && !leg.stance && leg.landing.y < leg.lift.y - 0.04f * scale)
                    standing = Mathf.Min(standing, Mathf.Max(0.04f * scale, 0.25f * leg.standingHeight * scale));
                if (GirdleDrop && leg.fore)
                {
                    foreRestDrop = Mathf.Max(foreRestDrop, stanceness * standing);
                    if (leg.stance) foreRestStanding = Mathf.Max(foreRestStanding, standing);
                }
                else
                {
                    restDrop = Mathf.Max(restDrop, stanceness * standing);
                    if (leg.stance) restStanding = Mathf.Max(restStanding, standing);
                }
            }

            // The trunk's drop onto its legs is a damped spring.
            Settle(ref smoothedDrop, ref dropRate, restDrop, restStanding, scale, dt);
            if (smoothedDrop > 1e-4f) hips.position -= Vector3.up * smoothedDrop;

            if (GirdleDrop)
            {
                Settle(ref smoothedDropFore, ref dropForeRate, foreRestDrop, foreRestStanding, scale, dt);
                // The difference between the two girdles' drops tilts the trunk
                // about the hind girdle.
                Vector3 hindGirdle = (Legs[2].upper.position + Legs[3].upper.position) * 0.5f;
                float length = Mathf.Max(0.05f * scale, Flat((Legs[0].upper.position + Legs[1].upper.position) * 0.5f - hindGirdle).magnitude);
                float between = smoothedDropFore - smoothedDrop;
                float unevenness = Mathf.Clamp(between / length, -0.5f, 0.5f);
                if (RiserSupport && unevenness < 0f)
                {
                    // When climbing, the nose-up tilt is limited so the body comes
                    // up on both girdles.
                    float foreLift = 0f;
                    // The loop covers indices 2 and 3, the hind pair. It keeps the most any
                    // swinging hind leg's lift point stands above its landing point.
                    for (int i = 2; i < Legs.Count; i++)
                        if (!Legs[i].stance) foreLift = Mathf.Max(foreLift, Legs[i].lift.y - Legs[i].landing.y);
                    float rising = Mathf.Max(-smoothedSlopePitch, -pitch);
                    float climb01 = Mathf.Max(SmoothBand(0.05f, 0.14f, rising),
                        SmoothBand(0.04f * scale, 0.1f * scale, foreLift));
                    // The more the climb reads, the more the negative tilt is limited: from −0.5
                    // with none to −0.08 at full.
                    if (climb01 > 0f) unevenness = Mathf.Max(unevenness, Mathf.Lerp(-0.5f, -0.08f, climb01));
                }
                if (Mathf.Abs(unevenness) > 1e-5f)
                    hips.RotateAround(hindGirdle, root.right, Mathf.Asin(unevenness) * Mathf.Rad2Deg);
            }

            if (spine.Length != 0 && Mathf.Abs(SpineFlex) > 1e-4f)
            {
                // Girdle joint positions before the flex, used below to put both girdles back at
                // their heights.
                Vector3 foreBefore = Joints(0, 1), hindBefore = Joints(2, 3);
                // Part of the flex goes to the hips, the rest spreads along the spine.
                hips.rotation = Quaternion.AngleAxis(-SpineFlex * 0.45f * Mathf.Rad2Deg, root.right) * hips.rotation;
                float share = 0f;
                for (int i = 0; i < spine.Length; i++) share += SagittalSpineShare(i);
                for (int i = 0; i < spine.Length; i++)
                {
                    float measured = share > 1e-5f ? SagittalSpineShare(i) / share : 1f / spine.Length;
                    spine[i].rotation = Quaternion.AngleAxis(SpineFlex * 0.9f * measured * Mathf.Rad2Deg, root.right) * spine[i].rotation;
                }
                // Keep the hind girdle at the height it had before the bend.
                hips.position += Vector3.up * (hindBefore.y - Joints(2, 3).y);
                // Then tilt about the hind girdle so the shoulder girdle returns to
                // its height as well.
                Vector3 hindGirdle = Joints(2, 3);
                float length = Mathf.Max(0.05f * scale, Flat(Joints(0, 1) - hindGirdle).magnitude);
                // The shoulder girdle's height change over the girdle spacing, clamped to ±0.5, is
                // the sine of the tilt that cancels it.
                float relative = Mathf.Clamp((Joints(0, 1).y - foreBefore.y) / length, -0.5f, 0.5f);
                if (Mathf.Abs(relative) > 1e-5f)
                    hips.RotateAround(hindGirdle, root.right, Mathf.Asin(relative) * Mathf.Rad2Deg);
            }
        }

        /// <summary>Smooths a measured drop the way a limb takes the load: a damped
        /// spring that falls faster than it rises and never sits above what the
        /// standing feet allow.</summary>
        static void Settle(ref float value, ref float rate, float drop, float standing,
            float scale, float dt, float slack = 0.01f)
        {
            drop = Mathf.Min(drop, 0.25f * scale);
            standing = Mathf.Min(standing, 0.25f * scale);
            Follow(ref value, ref rate, drop, drop > value ? 45f : 16f, dt);
            if (value < 0) { value = 0; rate = Mathf.Max(0, rate); }
            float ceiling = standing - slack * scale;
            if (value < ceiling)
            {
                // Only accelerates toward the ceiling, which keeps the body from
                // overstretching the standing legs.
                if (dt > 1e-5f) rate = Mathf.Max(rate, (ceiling - value) / dt);
                value = ceiling;
            }
        }

        float SpineShare(int i) =>
            // Heavier toward the hips, lighter toward the neck.
            spine.Length - i;

        /// <summary>
        /// The crouch depth Update took from the gait for this leg's pair.
        /// </summary>
        float Crouch(Leg leg) => leg.fore ? crouchFore : crouchHind;

        // --- whole-body coordination: weight transfer, girdle yaw and roll
        // --- opposing their own pair of legs, squash/stretch -----------------

        void WholeBody(float scale, float dt, float speed)
        {
            // Fore-aft offset of the foot from its neutral spot, in standing heights, clamped to
            // ±0.9.
            float Reach(Leg leg) => Mathf.Clamp((root.InverseTransformPoint(leg.current) - leg.neutral).z
                / Mathf.Max(0.05f, leg.standingHeight), -0.9f, 0.9f);
            // 0 for a planted leg; for a swinging or settling one, a sine hump over its swing.
            float Lift(Leg leg) => (leg.stance && !leg.settling)
                ? 0f : Mathf.Sin(Mathf.PI * Mathf.Clamp01(leg.swing));
            // Rises from 0 at touchdown to 1 mid-stance and back to 0 at lift-off;
            // 0 while the leg is off the ground.
            float Support(Leg leg)
            {
                if (leg.stanceProgress >= 0f) return Mathf.Sin(Mathf.PI * Mathf.Clamp01(leg.stanceProgress));
                return 0f;
            }
            // Linear in support: 0 gives −vaultUp and 1 gives vaultDown.
            float Sink(float support) => gait.vaultUp * (support - 1f) + gait.vaultDown * support;
            float weight = WholeBodyMotion ? Mathf.Clamp01(WholeBodyWeight) : 0f;
            // Girdle yaw opposes the pair's reach difference. The shoulders take half the hips'
            // amount and roll 70% of the hips' roll.
            Follow(ref pelvisYaw, ref pelvisYawRate, weight * gait.girdleYaw * 0.5f * (Reach(Legs[2]) - Reach(Legs[3])), 22f, dt);
            Follow(ref shoulderYaw, ref shoulderYawRate, weight * 0.5f * gait.girdleYaw * 0.5f * (Reach(Legs[0]) - Reach(Legs[1])), 22f, dt);
            Follow(ref pelvisRoll, ref pelvisRollRate, weight * gait.girdleRoll * (Lift(Legs[2]) - Lift(Legs[3])), 22f, dt);
            Follow(ref shoulderRoll, ref shoulderRollRate, weight * 0.7f * gait.girdleRoll * (Lift(Legs[0]) - Lift(Legs[1])), 22f, dt);
            Follow(ref hipShift, ref hipShiftRate, weight * gait.sideShift * (Lift(Legs[2]) - Lift(Legs[3])), 22f, dt);
            PelvisYaw = pelvisYaw;
            ShoulderYaw = shoulderYaw;
            // The support over each pair follows its legs' stance, rate-limited and
            // then sprung so it does not jump at touchdown or lift-off.
            hindSupportTarget = Mathf.MoveTowards(hindSupportTarget,
                Mathf.Max(Support(Legs[2]), Support(Legs[3])), 12f * dt);
            foreSupportTarget = Mathf.MoveTowards(foreSupportTarget,
                Mathf.Max(Support(Legs[0]), Support(Legs[1])), 12f * dt);
            Follow(ref hindSupport, ref hindSupportRate, hindSupportTarget, 30f, dt);
            Follow(ref foreSupport, ref foreSupportRate, foreSupportTarget, 30f, dt);
            // The rise fades out at low speed.
            float rise = weight * Mathf.Clamp01(speed / 0.5f);
            // Sinking and rising over each pair with its support and with the
            // gait's bounce timing.
            PelvisRise = (GirdleDrop ? 0.8f : 0.5f) * scale * Sink(hindSupport) * rise
                - scale * (Timed(g => g.bounceHind, 2, 3, 0.5f, false) - gait.bounceRise * gait.bounceHind) * rise
                - crouchHind * scale;
            WithersRise = scale * Sink(foreSupport) * rise
                - scale * (Timed(g => g.bounceFore, 0, 1, 0.5f, false) - gait.bounceRise * gait.bounceFore) * rise
                - crouchFore * scale;
        }

        /// <summary>
        /// Load on a pair of legs, timed from a fraction into stance: 0.5 on average, swinging
        /// between 0 and 1. When the two legs' offsets are half a cycle apart, the once-a-stride
        /// terms cancel to a flat 0.5, while the twice-a-stride terms stay in step. A trot
        /// therefore loads the pair twice a stride and a gallop once.
        /// </summary>
        float PairLoad(QuadrupedGaits.Gait g, int a, int b, float into)
        {
            float c = g.offsets[a] + into * g.duty, d = g.offsets[b] + into * g.duty;
            float halfCycle = 0.5f + 0.25f * (Mathf.Cos(Tau * 2f * (Phase - c)) + Mathf.Cos(Tau * 2f * (Phase - d)));
            float wholeCycle = 0.5f + 0.25f * (Mathf.Cos(Tau * (Phase - c)) + Mathf.Cos(Tau * (Phase - d)));
            // Twice a stride while the legs trot, once once they start bounding,
            // with the same mean and extremes.
            return Mathf.Lerp(halfCycle, wholeCycle, g.gallop);
        }

        /// <summary>An amount taken from each of the two blended gaits, timed by the
        /// load on a pair of legs.</summary>
        float Timed(Func<QuadrupedGaits.Gait, float> amount, int a, int b, float into, bool centred)
        {
            float From(QuadrupedGaits.Gait g)
            {
                float value = amount(g);
                // A gait with none of the amount skips the load computation.
                if (value == 0) return 0;
                float load = PairLoad(g, a, b, into);
                return value * (centred ? 2f * load - 1f : load);
            }
            float first = From(gaitA);
            // Each gait is timed by its own offsets and duty before the two are blended.
            return gaitT <= 0 ? first : Mathf.Lerp(first, From(gaitB), gaitT);
        }

        /// <summary>Continuous PD spring with semi-implicit substepping at 240 Hz,
        /// so a stiff target cannot overshoot through a 60 Hz frame's single
        /// Euler step.</summary>
        static void Follow(ref float value, ref float rate, float target, float omega, float dt)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(dt * 240f));
            float h = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                rate += (omega * omega * (target - value) - 2f * omega * rate) * h;
                value += rate * h;
            }
        }

        /// <summary>
        /// 0 below edge0, 1 above edge1, smoothstep between. SmoothBand(0.03, 0.21, 0.12) is 0.5.
        /// </summary>
        static float SmoothBand(float edge0, float edge1, float x) => Mathf.SmoothStep(0f, 1f,
            Mathf.Clamp01((x - edge0) / Mathf.Max(1e-5f, edge1 - edge0)));

        /// <summary>Each vertebra's share of the sagittal bend: heavier near the
        /// hips, lighter toward the shoulders.</summary>
        float SagittalSpineShare(int index) =>
            spine.Length > 1 ? Mathf.Lerp(1.45f, 0.6f, (float)index / (spine.Length - 1)) : 1f;

        /// <summary>
        /// A forward shift of a fore shoulder with a scapula, in unscaled units, following a sine
        /// of the sole's place along the stride. It saturates at ±blade × bladeSlide ×
        /// standingHeight once the sole is 0.55 standing heights ahead or behind.
        /// </summary>
        float BladeSlide(Leg leg, float ahead)
        {
            if (blade <= 0 || !leg.fore || leg.scapula == null) return 0f;
            return blade * bladeSlide * leg.standingHeight
                * Mathf.Sin(Mathf.PI * 0.5f * Mathf.Clamp(ahead / (0.55f * leg.standingHeight), -1, 1));
        }

        /// <summary>
        /// The same sine-shaped slide, weighted by 1 − blade so the two hand over, and by how much
        /// the body is moving.
        /// </summary>
        float UniversalSlingSlide(Leg leg, float ahead, float moving01)
        {
            if (!ScapulaSling || !leg.fore || leg.scapula == null) return 0f;
            // A small shoulder-blade slide for every fore leg with a scapula, fading
            // out where the blade slide takes over.
            return (1f - blade) * 0.065f * leg.standingHeight * moving01
                * Mathf.Sin(Mathf.PI * 0.5f * Mathf.Clamp(ahead / (0.55f * leg.standingHeight), -1, 1));
        }

        /// <summary>Heel rise at the end of stance. A boot reaching back past its
        /// own sole's toe would otherwise either drop the ankle flat the moment
        /// the sole leaves the ground or keep the toe planted while the heel
        /// stays up, and neither is possible for one continuous strip.</summary>
        float HeelRise(float ahead)
        {
            if (ahead >= 0) return 0f;
            return blade * Mathf.Min(30f, 82f * ahead * ahead);
        }

        /// <summary>
        /// Degrees of toe roll for a sole behind its neutral spot. With toeRollRate 120 and ahead
        /// −0.5 it is 30°, under the toeRoll cap of 50°, times blade for fore legs or hindRoll for
        /// hind legs.
        /// </summary>
        float ToeRoll(Leg leg, float ahead) =>
            ahead < 0 ? (leg.fore ? blade : hindRoll) * Mathf.Min(toeRoll, toeRollRate * ahead * ahead) : 0f;

        /// <summary>How far, in degrees, the toe bone gives under the load the
        /// limb is carrying.</summary>
        float Give(Leg leg, float load) => blade * (leg.fore ? 12f : 8f) * load;

        /// <summary>How low the rigid trunk may come as this limb takes the load,
        /// with its own sole planted: the toe bone counted out as above, and the
        /// height the upper limb can stand the shoulder off the toe joint by,
        /// less whatever the load gave it.</summary>
        float Lower(Leg leg, Vector3 sole, Vector3 upper, float load, float scale)
        {
            Vector3 local = root.InverseTransformPoint(sole) - leg.neutral;
            float ahead = Mathf.Clamp(local.z / Mathf.Max(0.05f, leg.standingHeight), -0.8f, 0.8f);
            Quaternion foot = Quaternion.FromToRotation(Vector3.up, GroundNormal(sole, scale)) * root.rotation * leg.footInRoot;
            foot = Quaternion.AngleAxis(ToeRoll(leg, ahead), root.right) * foot;
            Vector3 toe = sole - foot * (leg.soleInFoot * scale);
            // The bone is hinged at the toe joint, so its length counts out past
            // that joint rather than against it.
            if (leg.metapodial != null)
            {
                float hind = leg.fore ? 12f : 10f;
                Vector3 direction = Quaternion.AngleAxis(hind * -ahead + HeelRise(ahead)
                    - Give(leg, load), root.right) * (root.rotation * leg.metapodialDirection);
                // With a recorded clip path, the metapodial's current posed length is used instead
                // of its measured length times scale.
                float length = leg.clipSwing != null
                    ? Vector3.Distance(leg.foot.position, leg.metapodial.position)
                    : leg.metapodialLength * scale;
                toe -= direction * length;
            }
            Vector3 stood = upper + root.forward * (BladeSlide(leg, local.z) * scale);
            float planar = Flat(toe - stood).magnitude;
            float full = leg.reachToJoint * scale;
            // Past its own reach the limb cannot stand the shoulder up at all, and
            // the shortfall counts linearly.
            return planar < full
                ? stood.y - toe.y - Mathf.Sqrt(full * full - planar * planar)
                : stood.y - toe.y + planar - full;
        }

        // --- IK and terrain -------------------------------------------------

        void SolveLeg(Leg leg, float scale)
        {
            Vector3 up = GroundNormal(leg.current, scale);
            Vector3 local = root.InverseTransformPoint(leg.current) - leg.neutral;
            // The foot's fore-aft place in standing heights, clamped to ±0.8; the scapula turn,
            // toe roll and metapodial tilt all follow it.
            float ahead = Mathf.Clamp(local.z / Mathf.Max(0.05f, leg.standingHeight), -0.8f, 0.8f);

            Vector3 pitchAxis = root.right;

            // A clip's recorded foot pose blends in mid-swing, fading out toward
            // lift-off and touchdown.
            float clipNow = 0f;
            Quaternion clipFoot = Quaternion.identity;
            Vector3 clipBone = Vector3.zero;
            if (ClipLegs > 0f && leg.clipSwing != null && !leg.stance && !leg.settling)
            {
                // Recorded poses ramp in over the first and last 15% of the swing. At swing 0.075
                // the ramp is smoothstep(0.5) = 0.5, times ClipLegs.
                clipNow = ClipLegs * Mathf.SmoothStep(0f, 1f, Mathf.Min(leg.swing, 1f - leg.swing) / 0.15f);
                leg.clipSwing.At(leg.swing, out _, out _, out clipFoot, out clipBone);
            }
            // 0 to 1 as speed reaches 0.4 × max(0.3, scale); it scales the sling lift and the paw
            // roll.
            float slingGait = Mathf.Clamp01(Speed / (0.4f * Mathf.Max(0.3f, scale)));
            if (leg.scapula != null)
            {
                Vector3 shoulder = leg.upper.position;
                float w = 1f - clipNow;
                // The scapula pitches 22° per unit of ahead, faded out as a clip pose takes over.
                leg.scapula.rotation = Quaternion.AngleAxis(-ahead * 22 * w, pitchAxis) * leg.scapula.rotation;
                float girdleSlide = leg.fore ? BladeSlide(leg, local.z) + UniversalSlingSlide(leg, local.z, slingGait) * w : 0f;
                float girdleLift = 0f;
                if (ScapulaSling && leg.fore)
                {
                    // Stance dips the girdle by a sine over stance, and swing lifts it by duty /
                    // (1 − duty) times a sine over swing. Each half lasts its share of the cycle,
                    // so the dip and lift average to zero over a stride; at duty 0.6 the lift is
                    // 1.5 times the dip.
                    float amplitude = 0.009f * leg.standingHeight * slingGait * w;
                    float duty = Mathf.Clamp(gait.duty, 0.2f, 0.72f);
                    if (leg.stance && !leg.settling && leg.stanceProgress >= 0)
                        girdleLift = -amplitude * Mathf.Sin(Mathf.PI * Mathf.Clamp01(leg.stanceProgress));
                    else if (!leg.stance && !leg.settling)
                        girdleLift = amplitude * (duty / (1f - duty))
                            * Mathf.Sin(Mathf.PI * Mathf.Clamp01(leg.swing));
                }
                // Smoothed with a 0.045 s time constant.
                float slingAlpha = lastDt > 1e-5f ? 1f - Mathf.Exp(-lastDt / 0.045f) : 1f;
                leg.slingLiftSmoothed += (girdleLift - leg.slingLiftSmoothed) * slingAlpha;
                leg.scapulaSlingSlide = girdleSlide;
                leg.scapulaSlingLift = leg.slingLiftSmoothed;
                // With blade reach, the scapula is moved so the upper joint returns to where it
                // was before the scapula turned, plus the slide and lift. Otherwise, only the
                // slide and lift are added.
                if (blade > 0 && leg.fore)
                    leg.scapula.position += shoulder + root.forward * (girdleSlide * scale)
                        + root.up * (leg.slingLiftSmoothed * scale) - leg.upper.position;
                else if (ScapulaSling && leg.fore && (Mathf.Abs(girdleSlide) > 1e-5f
                    || Mathf.Abs(leg.slingLiftSmoothed) > 1e-5f))
                    leg.scapula.position += root.forward * (girdleSlide * scale) + root.up * (leg.slingLiftSmoothed * scale);
            }
            else { leg.scapulaSlingSlide = 0f; leg.scapulaSlingLift = 0f; }

            // Ranges from 0.3 at rest up to 1 at 3 × max(0.3, scale).
            float gaitSpeed = Mathf.Clamp01(0.3f + Speed / (3f * Mathf.Max(0.3f, scale)));
            // Peak degrees the foot pitches mid-swing: 75 fore, 35 hind, with up to 15 and 13 more
            // at a full gallop.
            float aboveGround = leg.fore ? 75f : 35f;
            if (GallopBiomechanics && gait.gallop > 0.001f)
                aboveGround += (leg.fore ? 15f : 13f) * gait.gallop;
            float swingPitch = leg.stance && !leg.settling ? 0f : Mathf.Sin(Mathf.PI * leg.swing) * aboveGround * gaitSpeed;
            Quaternion footRotation = Quaternion.FromToRotation(Vector3.up, up) * root.rotation * leg.footInRoot;
            float runtimeRoll = ToeRoll(leg, ahead);
            // A paw footfall is not a rigid heel slam: centre pressure, local
            // counterrotation/push-off, then an unweighted fore-to-aft recovery.
            if (ThreePhasePawRoll && slingGait > 0.001f)
            {
                // Three phases: a negative roll fading out over the first 22% of stance, then a
                // push-off growing after 66%, then in late swing a blend to the negative roll by
                // touchdown.
                float amplitude = (leg.fore ? 11.5f : 7.5f) * slingGait * Mathf.Lerp(0.75f, 1f, gaitSpeed);
                if (leg.stance && !leg.settling && leg.stanceProgress >= 0)
                {
                    float t = Mathf.Clamp01(leg.stanceProgress);
                    float contact = t < 0.22f ? -amplitude * (1f - Mathf.SmoothStep(0f, 1f, t / 0.22f)) : 0f;
                    float push = t > 0.66f ? (leg.fore ? 24f : 20f) * slingGait * SmoothBand(0.66f, 1f, t) : 0f;
                    runtimeRoll = contact + Mathf.Max(runtimeRoll, push);
                }
                else if (!leg.stance && !leg.settling)
                {
                    float effective = Mathf.Max(swingPitch, runtimeRoll);
                    // Before 72% of the swing the larger of the swing pitch and toe roll is kept;
                    // after it, this blends toward −amplitude at touchdown.
                    runtimeRoll = leg.swing > 0.72f
                        ? Mathf.Lerp(effective, -amplitude, SmoothBand(0.72f, 1f, leg.swing))
                        : effective;
                }
                else runtimeRoll = Mathf.Max(swingPitch, runtimeRoll);
            }
            else runtimeRoll = Mathf.Max(swingPitch, runtimeRoll);
            leg.pawRollDeg = runtimeRoll;
            footRotation = Quaternion.AngleAxis(runtimeRoll, pitchAxis) * footRotation;
            // The recorded foot rotation is in body coordinates, so it is turned into world space
            // before blending.
            if (clipNow > 0) footRotation = Quaternion.Slerp(footRotation, root.rotation * clipFoot, clipNow);
            // The foot joint goes where the rotated foot puts the sole on the target;
            // with a metapodial the leg chain ends one bone further up.
            Vector3 footTarget = leg.current - footRotation * (leg.soleInFoot * scale);
            Vector3 toeTarget = footTarget;
            if (leg.metapodial != null)
            {
                // The toe bone tilts with the foot's place along the stride, and
                // further while it swings.
                float raw = (leg.fore ? 12f : 10f) * -ahead + (leg.stance ? 0f
                    : Mathf.Sin(Mathf.PI * leg.swing) * (leg.fore ? -55f : 25f)
                        * Mathf.Clamp01(0.3f + Speed / (3f * Mathf.Max(0.3f, scale))));
                if (blade > 0) raw += HeelRise(ahead) - Give(leg, leg.load);
                Vector3 direction = Quaternion.AngleAxis(raw, pitchAxis) * (root.rotation * leg.metapodialDirection);
                // A recorded direction is blended only when it is a unit vector; the zero vectors
                // stored for a leg without a metapodial are skipped.
                if (clipNow > 0 && clipBone.sqrMagnitude > 0.5f)
                    direction = Vector3.Slerp(direction, root.rotation * clipBone, clipNow);
                float length = leg.clipSwing != null
                    ? Vector3.Distance(leg.foot.position, leg.metapodial.position)
                    : leg.metapodialLength * scale;
                toeTarget -= direction * length;
            }

            // Default knee and elbow direction; an authored pole overrides it.
            Vector3 pole = leg.fore ? -root.forward : root.forward;
            if (leg.metapodial == null)
                pole = leg.fore ? root.forward * 0.2f - root.up : -root.forward;
            if (leg.pole is Vector3 authored) pole = root.TransformDirection(authored);
            leg.contactError = TwoBone(leg.upper, leg.lower, leg.metapodial ?? leg.foot, toeTarget, pole);
            // The metapodial is aimed after the IK so it ends at the foot joint.
            if (leg.metapodial != null) Aim(leg.metapodial, leg.foot, footTarget);
            // Set after the parents are posed, so the chosen world rotation is kept whatever Aim
            // did to the foot's parent.
            leg.foot.rotation = footRotation;
            // Remaining distance between the posed sole and its target, in world units.
            float postError = (leg.foot.position + leg.foot.rotation * (leg.soleInFoot * scale) - leg.current).magnitude;
            MaxContactError = Mathf.Max(MaxContactError, postError);
            if (leg.stance && !leg.settling) MaxStanceError = Mathf.Max(MaxStanceError, postError);
        }

        /// <summary>
        /// Slopes across x and z are read from three ground samples each, spaced 0.12 × max(0.3,
        /// scale) apart. The normal of that slope is (−sx, 1, −sz) normalised.
        /// </summary>
        Vector3 GroundNormal(Vector3 p, float scale)
        {
            float d = 0.12f * Mathf.Max(0.3f, scale);
            float centre = Ground(p);
            float sx = Slope(Ground(p - Vector3.right * d), centre, Ground(p + Vector3.right * d), d);
            float sz = Slope(Ground(p - Vector3.forward * d), centre, Ground(p + Vector3.forward * d), d);
            return new Vector3(-sx, 1, -sz).normalized;
        }

        /// <summary>
        /// If the slopes behind and ahead differ by less than 0.25 they are averaged; otherwise the
        /// gentler one is kept, so a step beside the foot does not tilt it. Heights 0, 0, 0.12 at
        /// step 0.12 give slopes 0 and 1, and 0 is kept.
        /// </summary>
        static float Slope(float behind, float here, float ahead, float step)
        {
            float slopeBehind = (here - behind) / step;
            float slopeAhead = (ahead - here) / step;
            return Mathf.Abs(slopeAhead - slopeBehind) < 0.25f ? 0.5f * (slopeBehind + slopeAhead)
                : Mathf.Abs(slopeBehind) < Mathf.Abs(slopeAhead) ? slopeBehind : slopeAhead;
        }

        /// <summary>Two-bone IK with reach clamped away from full extension.</summary>
        public static float TwoBone(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole)
        {
            Vector3 a = upper.position, b = lower.position, c = end.position;
            float lengthA = Vector3.Distance(a, b), lengthB = Vector3.Distance(b, c);
            float distance = Vector3.Distance(a, target);
            if (lengthA < 1e-6f || lengthB < 1e-6f) throw new InvalidOperationException("A leg has a zero-length bone. Re-export the rig.");
            float reach = Mathf.Clamp(distance, Mathf.Abs(lengthA - lengthB) + 1e-5f, lengthA + lengthB - 1e-5f);
            // A target on the upper joint itself gives a straight-down direction.
            Vector3 direction = distance < 1e-8f ? Vector3.down : (target - a) / distance;
            // Only the part of the pole at right angles to the reach line counts. When the pole
            // lies along that line, world right or world up is used instead.
            Vector3 pv = pole - direction * Vector3.Dot(pole, direction);
            if (pv.sqrMagnitude < 1e-8f)
            {
                pv = Mathf.Abs(direction.x) < 0.9f ? Vector3.right : Vector3.up;
                pv -= direction * Vector3.Dot(pv, direction);
            }
            pv.Normalize();
            float along = (lengthA * lengthA + reach * reach - lengthB * lengthB) / (2f * reach);
            Vector3 elbow = a + direction * along + pv * Mathf.Sqrt(Mathf.Max(0, lengthA * lengthA - along * along));
            Aim(upper, lower, elbow);
            Aim(lower, end, a + direction * reach);
            return Vector3.Distance(end.position, target);
        }

        /// <summary>Aims a bone at a target while preserving the authored twist.</summary>
        public static void Aim(Transform bone, Transform child, Vector3 target)
        {
            // Applies the shortest rotation taking the child's direction onto the target's, so
            // twist about the bone is kept. Zero-length directions leave the bone unchanged.
            Vector3 from = child.position - bone.position, to = target - bone.position;
            if (from.sqrMagnitude < 1e-12f || to.sqrMagnitude < 1e-12f) return;
            bone.rotation = Quaternion.FromToRotation(from, to) * bone.rotation;
        }

        // --- derivation -----------------------------------------------------

        public string Describe()
        {
            var legs = Legs.ConvertAll(l => $"{l.id}:{(l.stance ? "down" : "swing")}{(l.settling ? "/settle" : "")} {l.swing:0.00} " +
                $"short {(Vector3.Distance(l.upper.position, (l.stance ? l.current : l.landing) + Vector3.up * (l.jointAboveSole * root.localScale.y)) - l.reach * root.localScale.y) * 100f:0.0} cm " +
                $"back {-Vector3.Dot(Flat(l.current - l.upper.position), Flat(root.forward)) * 100f:0} cm");
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "gait {0} phase {1:0.00}, height {2:0.000}, drop {3:0.000}, pitch {4:0.0}°, rise {5:0.000}/{6:0.000}; {7}",
                gait.name, Phase, smoothedHeight - root.position.y, smoothedDrop,
                BodyPitch * Mathf.Rad2Deg, PelvisRise, WithersRise, string.Join(" ", legs));
        }

        /// <summary>
        /// Restores every captured local pose except the root's, skipping entries whose transforms
        /// have since been destroyed.
        /// </summary>
        public void RestPose()
        {
            foreach (var item in rest)
                if (item.Key != null && item.Key != root)
                    item.Key.SetLocalPositionAndRotation(item.Value.p, item.Value.r);
        }
    }
}
