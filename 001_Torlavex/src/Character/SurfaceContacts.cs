/*
 * Keeps a skinned humanoid out of a height-function surface. Solve lifts feet and toes toward soft
 * clearance targets, raises the hips by the deepest knee clip, tucks the spine while the head
 * clips, then bends the wrists and runs two-bone IK on the arms. Every check is made at skin
 * probes, which each Part re-blends from bind-pose offsets on every measurement. When the squat
 * flag is on and the knees bend, arm i instead lays its palm on leg i's thigh, using a
 * closest-point search over a fixed 64-leaf bounding-volume tree of thigh triangles, and then
 * drapes the fingers. A caller sets the squat flag and viewer distance, calls Solve after the pose
 * is written, and calls RestoreBeforeSample before the next sample. Per-arm state such as previous
 * rotations, palm distance caches and push velocity persists across frames until Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torlavex.Character
{
    /// <summary>
    /// A rigged person touching the ground. Relief is configurable surfaces (meshes and cliffs),
    /// which is why this solves against a height function rather than the terrain. Bone lengths are
    /// preserved; IK never squashes or stretches a limb.
    /// </summary>
    /// <remarks>
    /// Probes are local points on the skin meshes, re-planted as weighted blends of their bind poses
    /// so they follow the animation. Measuring skin instead of transform origins is the point:
    /// origins sit in palms and soles, inside the ground, so a hand touching the ground would read
    /// as clipping a surface it belongs on. Positive distances are open space and negative
    /// distances are penetration, in metres.
    /// </remarks>
    public sealed class SurfaceContacts
    {
        /// <summary>
        /// Zones are clearances, in metres, below which Soft starts easing a part upward. Each
        /// margin is subtracted from every clearance its part measures, so with HandMargin a probe
        /// exactly on the surface reads as 2 mm deep. Toes react from 1 cm and the sole only from 5
        /// mm.
        /// </summary>
        public const float HandZone = 0.03f;
        public const float HandMargin = 0.002f;
        public const float KneeZone = 0.015f;
        public const float KneeMargin = 0.002f;
        public const float SoleZone = 0.005f;
        public const float ToeZone = 0.01f;
        public const float FootMargin = 0.00f;
        public const float HeadZone = 0.04f;
        public const float HeadMargin = 0.01f;

        /// <summary>
        /// Maps a world x and z to the surface height y. It is called once per probe per
        /// measurement and four times per Normal call.
        /// </summary>
        private readonly Func<float, float, float> surface;

        /// <summary>
        /// The flattened root.forward is the leg pole fallback and the base of the squat contact
        /// frame, and root.right decides which side a thigh push leans toward. hips is the
        /// transform raised by BodyLift.
        /// </summary>
        public readonly Transform root;
        public readonly Transform hips;
        /// <summary>
        /// Legs and arms pair by index: in the squat, arm i rests on leg i, so both arrays must
        /// list the sides in the same order, as ForMixamo does with Left then Right.
        /// </summary>
        public readonly Leg[] legs;
        public readonly Trunk trunk;
        public readonly Arm[] arms;

        /// <summary>
        /// Outside this distance, the squat solve keeps the last full-detail arm and hand pose instead
        /// of resolving pole, hand-on-thigh, and palm clearance every frame for a barely visible skin.
        /// </summary>
        public const float SquatDetailMaxDistanceMeters = 12f;

        /// <summary>
        /// Squared so it can be compared with viewerDistanceSq without a square root: 12 m gives
        /// 144.
        /// </summary>
        private const float SquatDetailMaxDistanceSq =
            SquatDetailMaxDistanceMeters * SquatDetailMaxDistanceMeters;

        /// <summary>
        /// Starts at 0, so a fresh or reset instance is inside the detail range until a caller
        /// reports otherwise.
        /// </summary>
        private float viewerDistanceSq;
        /// <summary>
        /// Set by SetViewerDistanceSq when the viewer crosses back inside the detail range. Both
        /// Solve paths clear it at their end, so it lasts for one Solve call.
        /// </summary>
        private bool cutToDetailThisFrame;
        /// <summary>
        /// True once Solve has done its full pass for the current sample. SetSquatHandOnThigh and
        /// RestoreBeforeSample clear it; that is how a second Solve in the same sample knows it may
        /// take the short re-detail path.
        /// </summary>
        private bool solvedThisSample;
        /// <summary>
        /// Hand-on-thigh weight used by the last full pass, kept so the re-detail path can resolve
        /// the same blend without measuring knee flex again.
        /// </summary>
        private float solvedSquatWeight;
        /// <summary>
        /// The caller's squat flag. Without it the hand weight target is 0 and the squat pass eases
        /// out.
        /// </summary>
        private bool squatRestActive;
        /// <summary>
        /// Seconds between squat steps, as given to SetSquatHandOnThigh. Zero or tiny values make
        /// the blend and depth snap to their targets and skip the per-step rotation limits.
        /// </summary>
        private float squatStepDt;
        /// <summary>
        /// Linear 0..1 blend, moved toward the flex target at 3.6 per second. UpdateSquatHandWeight
        /// returns its smoothstep, not this raw value.
        /// </summary>
        private float squatBlend;
        /// <summary>
        /// Eased 0..1 squat depth taken from knee flex. It turns the contact frame toward world up,
        /// shifts the palm target along the thigh and chooses the elbow pole blend.
        /// </summary>
        private float squatDepth;

        /// <summary>Fixed-size BVH over the thigh triangles: 63 internal nodes over 64 leaves.</summary>
        private const int BvhInternalCount = BvhLeafCount - 1;
        /// <summary>
        /// The tree is six levels deep: internal nodes use indices 0..62, leaves 63..126, and
        /// BvhNodeCount is 127. A thigh with fewer than 64 triangles still fills every leaf, so
        /// some leaves are empty.
        /// </summary>
        private const int BvhLeafCount = 64;
        private const int BvhNodeCount = BvhInternalCount + BvhLeafCount;

        /// <summary>
        /// SmoothDamp times, in seconds, for the thigh push: a growing push settles in about 0.08 s
        /// and a shrinking one in 0.2 s. ThighPushRise is also the thigh fraction where the push
        /// band begins.
        /// </summary>
        private const float ThighPushRise = 0.08f;
        private const float ThighPushFall = 0.2f;

        /// <summary>How much, in metres, the solve lifted the hips when a knee was clipping.</summary>
        public float BodyLift { get; private set; }

        /// <summary>0 = hands reach toward the floor; 1 = hands are on the thighs.</summary>
        public float SquatHandContactWeight { get; private set; }

        /// <summary>
        /// Stores the squared viewer distance. Returns true only when the distance crosses from
        /// beyond 144 to within it while the squat is active or still blending out. For example,
        /// 200 then 100 with the squat on returns true and marks the next Solve as a cut back to
        /// detail. Moving outward never sets the flag.
        /// </summary>
        public bool SetViewerDistanceSq(float distSq)
        {
            bool wasBeyondDetail = viewerDistanceSq > SquatDetailMaxDistanceSq;
            viewerDistanceSq = distSq;
            bool wantsCutBack = wasBeyondDetail
                                && viewerDistanceSq <= SquatDetailMaxDistanceSq
                                && (squatRestActive || squatBlend > 0.001f);
            if (wantsCutBack)
                cutToDetailThisFrame = true;
            return wantsCutBack;
        }

        /// <summary>
        /// Starts a new sample: stores the squat flag and step time and marks the sample unsolved,
        /// so the next Solve runs its full pass. It also drops each arm's saved pre-squat pose,
        /// which belonged to the previous sample.
        /// </summary>
        public void SetSquatHandOnThigh(bool active, float dt)
        {
            squatRestActive = active;
            squatStepDt = dt;
            solvedThisSample = false;
            for (int sideIndex = 0; sideIndex < arms.Length; sideIndex++)
                arms[sideIndex].hasPreSquatPose = false;
        }

        /// <summary>Penetration depth, in metres, at which toe bending takes its full share.</summary>
        public float BendDepth = 0.1f;

        /// <summary>Share of a hand's missing clearance the wrist bend may take. 0..1.</summary>
        public float WristShare = 0.5f;

        /// <summary>Clearance band over which a knee lower than its sole counts as kneeling.</summary>
        public float KneelBand = 0.05f;

        /// <summary>
        /// Per-solve caps: wrist, toe and total spine bends in degrees, and hip rise in metres. The
        /// toe cap also limits the calf tilt when kneeling.
        /// </summary>
        public float MaxWristDegrees = 60f;
        public float MaxToeDegrees = 70f;
        public float MaxTrunkDegrees = 30f;
        public float MaxBodyLift = 0.15f;

        /// <summary>How far a limb may reach, as a share of its length. 1 is straight.</summary>
        public float Reach = 0.995f;

        /// <summary>
        /// Only surface and root are required. hips may be null when there are no legs, trunk may
        /// be null to skip the head pass, and null leg or arm arrays become empty. Limb lengths and
        /// parts come from the objects passed in; nothing is measured here.
        /// </summary>
        public SurfaceContacts(Func<float, float, float> surface, Transform root, Transform hips,
            Leg[] legs, Trunk trunk, Arm[] arms)
        {
            this.surface = surface ?? throw new ArgumentNullException(nameof(surface));
            this.root = root ?? throw new ArgumentNullException(nameof(root));
            this.hips = hips;
            this.legs = legs ?? Array.Empty<Leg>();
            this.trunk = trunk;
            this.arms = arms ?? Array.Empty<Arm>();

            // SolveLegs moves hips.position when a knee clips, so legs without hips are refused
            // here rather than failing mid-solve.
            if (this.legs.Length > 0 && hips == null)
                throw new ArgumentException("Legs need the hips, which the knees lift.", nameof(hips));
        }

        /// <summary>
        /// Softened clearance: unchanged at or above <paramref name="zone"/>, eased toward a small
        /// positive value below it.
        /// </summary>
        public static float Soft(float c, float zone)
        {
            // With no zone there is nothing to ease: any penetration maps to 0, and open space
            // passes through unchanged.
            if (zone <= 0f)
                return Mathf.Max(c, 0f);
            // From the zone upward the part is clear enough already, so Lift returns 0 for it.
            if (c >= zone)
                return c;
            // z is 0 at the zone edge and grows as c falls. The result equals zone at z = 0 with
            // slope 1, so it joins the unchanged branch smoothly, then shrinks toward 0 without
            // going negative. For zone 0.01: c = 0 gives z = 1 and 0.01·e^-1.5 ≈ 0.0022, and c =
            // -0.01 gives z = 2 and 0.01·e^-4 ≈ 0.00018. Lift is then about 0.0022 and 0.0102.
            float z = 1f - c / zone;
            return zone * Mathf.Exp(-z - 0.5f * z * z);
        }

        /// <summary>How far <paramref name="part"/> must rise to be cleared at its most extreme probe.</summary>
        public static float Lift(Part part, float c) => Soft(c, part.zone) - c;

        /// <summary>
        /// Signed distance from a point to the surface, minus a margin. Positive is open space and
        /// negative is penetration.
        /// </summary>
        public float Clearance(Vector3 p, float margin) => p.y - surface(p.x, p.z) - margin;

        /// <summary>The most extreme clearance of a part's skin probes, and where it is.</summary>
        public float Lowest(Part part, out Vector3 at)
        {
            // A part with no probes returns positive infinity and leaves at at zero. Callers
            // compare the result against a zone, so an empty part never triggers a lift.
            float lowest = float.PositiveInfinity;
            at = Vector3.zero;

            // part.matrices is reused scratch: each bone's matrix is read once here and shared by
            // every probe weighted to that bone. Calls on the same Part must not overlap.
            Matrix4x4[] world = part.matrices;
            for (int i = 0; i < world.Length; i++)
                world[i] = part.bones[i].localToWorldMatrix;

            for (int probe = 0; probe < part.probes.Length; probe++)
            {
                Probe point = part.probes[probe];
                int[] indices = part.boneOf[probe];

                Vector3 position;
                // Single-bone probes skip the blend. Multi-bone probes sum weighted positions;
                // ProbesOf and BuildThighSurfacePart normalise the weights to sum 1, so the blend
                // stays a point on the skin.
                if (indices.Length == 1)
                    position = world[indices[0]].MultiplyPoint3x4(point.locals[0]);
                else
                {
                    position = Vector3.zero;
                    for (int i = 0; i < indices.Length; i++)
                        position += point.weights[i] * world[indices[i]].MultiplyPoint3x4(point.locals[i]);
                }

                // Ties keep the first probe reached, so at stays stable when several probes sit at
                // the same depth.
                float c = Clearance(position, part.margin);
                if (c < lowest)
                {
                    lowest = c;
                    at = position;
                }
            }

            return lowest;
        }

        /// <summary>The surface's normal at a point, taken from the height function.</summary>
        public Vector3 Normal(float x, float z)
        {
            // Central differences 5 mm either side give the height gradient, and (-dx, 1, -dz) is
            // perpendicular to the surface. For height 0.5·x, dx = 0.5 and the normal is about
            // (-0.447, 0.894, 0).
            const float e = 0.005f;
            float dx = (surface(x + e, z) - surface(x - e, z)) / (2f * e);
            float dz = (surface(x, z + e) - surface(x, z - e)) / (2f * e);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        /// <summary>
        /// Writes back the finger local rotations that PrepareSquatFingersBase saved, then clears
        /// the saved flag so the next squat pass saves a fresh animated pose.
        /// </summary>
        private void RestoreSquatFingers()
        {
            for (int s = 0; s < arms.Length; s++)
            {
                var arm = arms[s];
                // Arms whose fingers were never overridden keep whatever the animation wrote.
                if (!arm.hasSavedSquatFingers || arm.squatFingers == null) continue;
                for (int f = 0; f < arm.squatFingers.Length; f++)
                {
                    ref var sf = ref arm.squatFingers[f];
                    if (sf.b1 != null) sf.b1.localRotation = sf.saved1;
                    if (sf.b2 != null) sf.b2.localRotation = sf.saved2;
                    if (sf.b3 != null) sf.b3.localRotation = sf.saved3;
                }
                arm.hasSavedSquatFingers = false;
            }
        }

        /// <summary>Puts back the finger pose the squat solve overrode, before the animator samples again.</summary>
        public void RestoreBeforeSample()
        {
            // PrepareSquatFingersBase and DrapeSquatFingers turn the fingers relative to their
            // current rotations. Without this step, a frame that leaves the fingers untouched
            // would stack another round of curls on top of the last. Clearing solvedThisSample and
            // the pre-squat poses also forces the next Solve to run in full.
            RestoreSquatFingers();
            solvedThisSample = false;
            for (int s = 0; s < arms.Length; s++)
                arms[s].hasPreSquatPose = false;
        }

        /// <summary>
        /// Returns the instance to its just-built state. It restores the fingers, zeroes squat
        /// blend, depth and weights, forgets every arm's previous rotations and thigh push, and
        /// puts the viewer back in detail range. Bones other than the fingers are not touched.
        /// </summary>
        public void Reset()
        {
            RestoreBeforeSample();
            viewerDistanceSq = 0f;
            cutToDetailThisFrame = false;
            solvedThisSample = false;
            solvedSquatWeight = 0f;
            squatRestActive = false;
            squatStepDt = 0f;
            squatBlend = 0f;
            squatDepth = 0f;
            SquatHandContactWeight = 0f;
            for (int s = 0; s < arms.Length; s++)
            {
                arms[s].hasPrevUpperRot = false;
                arms[s].hasPrevForeRot = false;
                arms[s].hasPrevHandRot = false;
                arms[s].hasPreSquatPose = false;
                arms[s].thighPush = Vector3.zero;
                arms[s].thighPushVelocity = Vector3.zero;
                // Infinity marks that there is no hand-on-thigh result.
                arms[s].thighClearance = float.PositiveInfinity;
            }
        }

        /// <summary>Settles the rig in place against the surface.</summary>
        public void Solve()
        {
            // Coming back into detail range after this sample was already solved: redo only the
            // hand-on-thigh pass from the stored pre-squat arm pose.
            if (solvedThisSample && cutToDetailThisFrame)
            {
                // Only meaningful when the last full pass actually placed hands on thighs.
                // Otherwise there is nothing to redo, and only the flag is cleared.
                if (solvedSquatWeight > 0.001f)
                {
                    // Fingers are restored first, so the detailed pass curls from the animated
                    // finger pose rather than the partial curl left by the distant pass.
                    RestoreSquatFingers();
                    for (int s = 0; s < arms.Length; s++)
                    {
                        var arm = arms[s];
                        if (s < legs.Length && arm.hasHandFrame
                            && legs[s].thighSurface != null && legs[s].thighSurface.probes.Length != 0)
                        {
                            // The stored pose is the arm after SolveArm and before the squat
                            // override, so the redo starts exactly where the full pass did.
                            // Without it, the detailed solve would start from the distant pass's
                            // result.
                            if (arm.hasPreSquatPose)
                            {
                                arm.upper.localRotation = arm.preSquatUpperLocal;
                                arm.lower.localRotation = arm.preSquatForeLocal;
                                arm.hand.localRotation = arm.preSquatHandLocal;
                            }
                            SolveSquatHandOnThigh(arm, legs[s], solvedSquatWeight);
                        }
                    }
                }
                // Cleared on both paths, so one crossing triggers one redo.
                cutToDetailThisFrame = false;
                return;
            }

            // Reset on each full pass, so a frame without a knee clip reports 0.
            BodyLift = 0f;
            // Order matters: the legs may raise the hips, and the trunk, knee-flex and arm passes
            // then read live transforms from the lifted pose.
            if (legs.Length > 0)
                SolveLegs();
            if (trunk != null)
                SolveTrunk();

            // Knee flex is measured only while the squat is on or still blending out. Otherwise a
            // flex of 0 drives the blend toward 0 anyway.
            float avgFlex = squatRestActive || squatBlend > 0.001f ? MeasureAverageKneeFlexDeg() : 0f;
            float squatHandWeight = UpdateSquatHandWeight(avgFlex);
            // Depth tracks the knees only while the hands have weight. At zero weight it snaps to
            // 0, so the next squat starts its depth from scratch.
            if (squatHandWeight > 0.001f)
                UpdateSquatDepth(avgFlex);
            else
                squatDepth = 0f;
            SquatHandContactWeight = squatHandWeight;
            // Kept for the re-detail path, together with solvedThisSample, which marks this sample
            // as done.
            solvedSquatWeight = squatHandWeight;
            solvedThisSample = true;

            for (int index = 0; index < arms.Length; index++)
            {
                // Cleared before each arm so that an arm outside the squat, which nothing else
                // measures against a thigh mesh, reports no thigh result.
                arms[index].thighClearance = float.PositiveInfinity;
                // Every arm first gets the ordinary ground-contact solve. The squat pass then
                // overrides the pose, starting from this result.
                SolveArm(arms[index]);
                // The squat pass needs a leg paired by index, a built hand frame and a thigh
                // surface with probes. An arm missing any of these falls back on the thigh push.
                bool wantsSquatHand = squatHandWeight > 0.001f
                                       && index < legs.Length
                                       && arms[index].hasHandFrame
                                       && legs[index].thighSurface != null
                                       && legs[index].thighSurface.probes.Length != 0;
                if (wantsSquatHand)
                {
                    // The squat pass owns the arm, so any thigh push is dropped at once rather
                    // than easing out. The arm's pose after SolveArm is saved for a possible
                    // re-detail redo.
                    arms[index].thighPush = Vector3.zero;
                    arms[index].thighPushVelocity = Vector3.zero;
                    arms[index].preSquatUpperLocal = arms[index].upper.localRotation;
                    arms[index].preSquatForeLocal = arms[index].lower.localRotation;
                    arms[index].preSquatHandLocal = arms[index].hand.localRotation;
                    arms[index].hasPreSquatPose = true;
                    SolveSquatHandOnThigh(arms[index], legs[index], squatHandWeight);
                }
                else
                {
                    // Outside the squat, the rotation history is discarded, so the next squat
                    // seeds its rate limits from its own first pose instead of a stale one.
                    arms[index].hasPrevForeRot = false;
                    arms[index].hasPrevUpperRot = false;
                    arms[index].hasPrevHandRot = false;
                    arms[index].hasPreSquatPose = false;
                    // Pushes the hand out of either thigh, modelled as a tapered cylinder, and
                    // eases the push over squatStepDt.
                    SolveArmThighClearance(arms[index], squatStepDt);
                }
            }

            cutToDetailThisFrame = false;
        }

        private void SolveLegs()
        {
            // Aim each knee, bend the toes, then work out how far each foot has to rise.
            foreach (Leg leg in legs)
            {
                // Pole reads the knee's bend direction from the animated pose, keeps the last pole
                // when the leg is straight, and otherwise falls back on the character's flattened
                // forward.
                leg.pole = Pole(leg.upper.position, leg.lower.position, leg.foot.position, leg.pole,
                                Flat(root.forward));
                // Output fields are reset so a foot that needs nothing reports 0.
                leg.toeDegrees = 0f;

                // The toes first, because their remaining lift feeds the sole's.
                float toeRise = 0f;
                // Infinity marks that there is no toe measurement, so later min() calls fall back
                // on the sole.
                leg.toes.clipClearance = float.PositiveInfinity;
                if (leg.toe != null && leg.toes.probes.Length > 0)
                {
                    // The bend share grows from 0 at the surface to 1 at BendDepth deep, capped at
                    // MaxToeDegrees.
                    float c = Lowest(leg.toes, out _);
                    leg.toes.clipClearance = c;
                    if (c < leg.toes.zone)
                    {
                        leg.toeDegrees = Bend(leg.toe, leg.toes, PushShare(c), MaxToeDegrees);
                        // After bending, whatever the toes still lack of their soft target becomes
                        // toeRise. A bend that fully clears the toes leaves 0.
                        toeRise = Mathf.Max(0f, Soft(c, leg.toes.zone) - Lowest(leg.toes, out _));
                    }
                }

                float lowest = Lowest(leg.sole, out _);
                leg.sole.clipClearance = lowest;
                // The foot rises by the larger of the sole's own lift and the toes' leftover.
                // Example: a sole clearance of -0.01 with the 5 mm zone gives Soft ≈ 0.0000028, so
                // the lift is about 0.01 m.
                leg.lift = Mathf.Max(lowest < leg.sole.zone ? Lift(leg.sole, lowest) : 0f, toeRise);
                // The target is taken before the hips move. The later IK therefore holds the foot
                // at this world point while the hips rise, bending the knee instead of lifting the
                // foot further.
                leg.target = leg.foot.position + Vector3.up * leg.lift;
                // The world foot rotation is saved so the IK, which turns the thigh and shin,
                // cannot leave the foot tilted.
                leg.footRotation = leg.foot.rotation;
            }

            // Knees are measured after every foot has been planned but before anything moves, so
            // all knees are judged against the same pose.
            foreach (Leg leg in legs)
                leg.knee.clipClearance = Lowest(leg.knee, out _);

            float lift = 0f;
            foreach (Leg leg in legs)
            {
                // Body lift is the largest knee lift: a knee at -0.03 m asks for about 0.03 m.
                if (leg.knee.clipClearance < leg.knee.zone)
                    lift = Mathf.Max(lift, Lift(leg.knee, leg.knee.clipClearance));
            }

            // Cap the lift so a knee that cannot settle does not drag the whole body around.
            lift = Mathf.Min(lift, MaxBodyLift);
            if (lift > 1e-5f)
                hips.position += Vector3.up * lift;

            foreach (Leg leg in legs)
            {
                // A leg with no foot lift, while the hips stayed put, keeps its animated pose
                // untouched.
                if (lift <= 1e-5f && leg.lift <= 1e-5f)
                    continue;

                // A knee lower than its sole is kneeling: keep most of the thigh and calf pose
                // rather than letting the IK pull the knee back up.
                float kneeling = Mathf.SmoothStep(
                    0f, 1f,
                    Mathf.Clamp01((leg.sole.clipClearance - leg.knee.clipClearance) / KneelBand));
                // kneeling goes from 0 to 1 as the knee drops below the sole by up to KneelBand. A
                // sole at 0.03 and a knee at -0.02 differ by 0.05, which gives 1 and keeps the
                // pose; a 0.01 difference gives 0.2, smoothed to 0.104. The animated thigh and
                // calf rotations are saved first so the IK result can be blended back toward them.
                Quaternion standing = leg.upper.rotation;
                Quaternion calf = leg.lower.rotation;
                // Reach clamps the target, so the foot may stop short of a lift that exceeds the
                // leg's length.
                TwoBone(leg.upper, leg.lower, leg.foot, leg.target, leg.pole, leg.upperLength, leg.lowerLength);
                if (kneeling > 0f)
                {
                    // World-space slerps back toward the animated pose, by the kneeling weight.
                    leg.upper.rotation = Quaternion.Slerp(leg.upper.rotation, standing, kneeling);
                    leg.lower.rotation = Quaternion.Slerp(leg.lower.rotation, calf, kneeling);
                    // Restored before re-measuring, because the slerps turned the foot along with
                    // the calf.
                    leg.foot.rotation = leg.footRotation;

                    // If the foot now sits higher than it needs to, tilt the calf down about its
                    // lowest point.
                    Vector3 lip;
                    // Finds the lowest of the sole and toe probes after the blend, and where it
                    // is. That point is the pivot for the calf tilt below.
                    float soleAfter = Lowest(leg.sole, out lip);
                    if (leg.toes.probes.Length > 0)
                    {
                        float toesAfter = Lowest(leg.toes, out var toesAt);
                        if (toesAfter < soleAfter)
                        {
                            soleAfter = toesAfter;
                            lip = toesAt;
                        }
                    }
                    // The clearance the foot should end at: the lower of its pre-IK sole and toe
                    // clearances, eased by the toe zone. Without toe probes, toes.clipClearance is
                    // infinite and the sole value decides.
                    float kneeAfter = Soft(Mathf.Min(leg.sole.clipClearance,
                                                     leg.toes.clipClearance), leg.toes.zone);
                    // Turn with a negative rise lowers the pivot point by the excess times
                    // kneeling, capped at MaxToeDegrees. A kneeling foot that the blend left
                    // hanging thus drops back toward the surface.
                    if (soleAfter > kneeAfter)
                        Turn(leg.lower, lip, -(soleAfter - kneeAfter) * kneeling, Vector3.up, MaxToeDegrees);
                }

                // Applied to every adjusted leg, kneeling or not, so the foot keeps the world
                // orientation it had before the IK.
                leg.foot.rotation = leg.footRotation;
            }

            // Publishes the capped amount that was actually applied.
            BodyLift = lift;

            foreach (Leg leg in legs)
            {
                // Final clearances after all moves, kept separate from the clipClearance values
                // that drove the solve.
                leg.knee.clearance = Lowest(leg.knee, out _);
                leg.sole.clearance = Lowest(leg.sole, out _);
                leg.toes.clearance = leg.toes.probes.Length > 0 ? Lowest(leg.toes, out _) : float.PositiveInfinity;
            }
        }

        private void SolveTrunk()
        {
            // The head is measured before any tuck, and degrees counts the tuck taken this frame.
            float current = Lowest(trunk.head, out _);
            trunk.head.clipClearance = current;
            trunk.degrees = 0f;
            if (current < trunk.head.zone)
            {
                // Fixed from the first measurement, so each iteration aims at the same soft
                // clearance.
                float target = Soft(current, trunk.head.zone);

                // Re-measure between steps; the lever is the mean horizontal distance from each
                // spine bone to the lowest head point.
                for (int iteration = 0; iteration < 2; iteration++)
                {
                    // Two iterations, each re-measuring, because turning the spine changes which
                    // head probe is lowest and how far it sits from the spine.
                    float c = Lowest(trunk.head, out Vector3 at);
                    float deficit = target - c;
                    if (deficit <= 1e-5f)
                        break;

                    // The offset from the first spine bone to the lowest head point sets the turn
                    // axis.
                    Vector3 offset = at - trunk.spine[0].position;

                    // A turn of θ radians raises a point by about lever·θ, so the step divides the
                    // deficit by the mean horizontal distance. Example: a 0.02 m deficit over a
                    // 0.4 m lever is 0.05 rad, about 2.9°.
                    float lever = 0f;
                    foreach (Transform bone in trunk.spine)
                        lever += new Vector2(at.x - bone.position.x, at.z - bone.position.z).magnitude;
                    lever /= trunk.spine.Length;
                    // A head point almost straight above the spine cannot be lifted by turning, so
                    // the loop stops instead of producing a huge angle.
                    if (lever < 0.02f)
                        break;

                    // Never more than what remains of MaxTrunkDegrees this frame.
                    float step = Mathf.Min(deficit / lever * Mathf.Rad2Deg, MaxTrunkDegrees - trunk.degrees);
                    if (step <= 0.001f)
                        break;

                    // The spine turns uniformly, each bone taking an equal share of the step.
                    Vector3 n = Vector3.Cross(offset, Vector3.up);
                    // The axis is horizontal and perpendicular to the offset. A positive turn
                    // about offset × up swings the offset toward world up, which lifts the head
                    // point.
                    Vector3 axis = n.normalized;
                    // Each bone turns about its own position in world space. With three spine
                    // bones and a 2.9° step, each turns about 0.95°.
                    float angle = step / trunk.spine.Length;
                    foreach (Transform bone in trunk.spine)
                        bone.rotation = Quaternion.AngleAxis(angle, axis) * bone.rotation;

                    // The next step checks this running total against MaxTrunkDegrees.
                    trunk.degrees += step;
                }
            }

            // Re-measured after the tuck for callers; the value is unchanged when no tuck ran.
            trunk.head.clearance = Lowest(trunk.head, out _);
        }

        private void SolveArm(Arm arm)
        {
            // The elbow pole comes from the animated pose, with straight down as the last
            // fallback.
            arm.pole = Pole(arm.upper.position, arm.lower.position, arm.hand.position, arm.pole, Vector3.down);
            arm.wristDegrees = 0f;
            arm.lift = 0f;

            // clipClearance keeps this pre-solve reading, and clearance at the end keeps the
            // result.
            float current = Lowest(arm.part, out _);
            arm.part.clipClearance = current;
            if (current < arm.part.zone)
            {
                // Bend the wrist first, by the share of the depth it should take.
                Quaternion rotation = arm.hand.rotation;
                // depth is how far the hand must rise to reach its soft target.
                float depth = Soft(current, arm.part.zone) - current;
                // A trial bend at full share measures how much clearance the wrist alone can gain.
                // The trial is undone before the real bend.
                if (Bend(arm.hand, arm.part, 1f, MaxWristDegrees) > 0f)
                {
                    // more is the clearance the full bend gained. Example: a depth of 0.02 m, a
                    // full bend gaining 0.015 m and a WristShare of 0.5 give a share of
                    // 0.5·0.02/0.015 ≈ 0.67 of the full angle.
                    float more = Lowest(arm.part, out _) - current;
                    arm.hand.rotation = rotation;
                    if (more > 1e-5f)
                        arm.wristDegrees = Bend(arm.hand, arm.part, Mathf.Min(1f, WristShare * depth / more),
                            MaxWristDegrees);
                }

                // The hand's world rotation after the wrist bend is kept, so the IK below, which
                // turns the parent bones, does not undo the bend.
                rotation = arm.hand.rotation;
                float lowest = Lowest(arm.part, out _);
                // Whatever clearance the wrist did not recover becomes arm lift.
                arm.lift = Mathf.Max(0f, Soft(current, arm.part.zone) - lowest);

                if (arm.lift > 1e-5f)
                {
                    // The target is straight up from the current wrist.
                    Vector3 target = arm.hand.position + Vector3.up * arm.lift;
                    Vector3 shoulder = arm.upper.position;
                    float maxReach = (arm.upperLength + arm.lowerLength) * Reach;
                    Vector3 toTarget = target - shoulder;
                    // A target beyond reach keeps its height relative to the shoulder and is
                    // pulled in horizontally onto the reach sphere. Example: a reach of 0.55 and a
                    // drop of 0.3 give a horizontal distance of √(0.3025 − 0.09) ≈ 0.46 m. When
                    // the height alone exceeds reach, the target passes on unchanged to TwoBone's
                    // distance clamp.
                    if (toTarget.magnitude > maxReach && Mathf.Abs(toTarget.y) < maxReach)
                    {
                        float lateral = Mathf.Sqrt(Mathf.Max(0f, maxReach * maxReach - toTarget.y * toTarget.y));
                        Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z);
                        // A target straight above or below the shoulder has no horizontal
                        // direction to shorten along, so it is left unchanged.
                        if (flat.sqrMagnitude > 1e-8f)
                            target = shoulder + Vector3.up * toTarget.y + flat.normalized * lateral;
                    }

                    Vector3 pole = arm.pole;
                    // Forearm clearance with a 5 cm margin, used to tell when the forearm is near
                    // the ground.
                    float forearmClearance = Clearance(arm.lower.position, 0.05f);
                    // positionLift reaches 1 at a 7 cm lift. raisedPalm starts above HeadZone (4
                    // cm) and reaches 1 at 20 cm. tightChest is 0 at a margin-adjusted forearm
                    // clearance of 0.14 m and 1 at 0.02 m or less. wedgePressure needs a real lift
                    // and at least one of the other two.
                    float positionLift = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(arm.lift / 0.07f));
                    float raisedPalm = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((arm.lift - HeadZone) / 0.16f));
                    float tightChest = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.14f - forearmClearance) / 0.12f));
                    float wedgePressure = positionLift * Mathf.Max(tightChest, raisedPalm);
                    // A pole that already points mostly upward is left alone.
                    if (wedgePressure > 1e-4f && pole.y < 0.86f)
                    {
                        // A raised palm or a forearm close to the ground opens the elbow upward
                        // and sideways, more so as the lift grows.
                        float lateralResidual = Mathf.Lerp(0.88f, 0.5f, raisedPalm);
                        // A higher raisedPalm keeps less of the pole's sideways part and more of
                        // its upward part, opening the elbow more steeply.
                        float upwardResidual = Mathf.Lerp(0.52f, 0.88f, raisedPalm);
                        Vector3 openElbow = new Vector3(
                            pole.x * lateralResidual,
                            Mathf.Max(pole.y, upwardResidual),
                            pole.z * lateralResidual).normalized;
                        // Degrees per solve, from 22 to 64 as the palm rises, scaled by the
                        // pressure and converted to radians for RotateTowards.
                        float openingRate = Mathf.Lerp(22f, 64f, raisedPalm) * Mathf.Deg2Rad * wedgePressure;
                        pole = Vector3.RotateTowards(pole, openElbow, openingRate, 0f).normalized;
                    }

                    TwoBone(arm.upper, arm.lower, arm.hand, target, pole, arm.upperLength, arm.lowerLength);
                    // The hand keeps its world rotation from before the IK, which would otherwise
                    // carry the wrist bend away.
                    arm.hand.rotation = rotation;
                }
            }

            // Final hand clearance after the wrist and arm moves.
            arm.part.clearance = Lowest(arm.part, out _);
        }

        /// <summary>Mean knee flex over the legs, in degrees: 0 with straight legs.</summary>
        private float MeasureAverageKneeFlexDeg()
        {
            // Squat detection needs at least two legs; with fewer, the legs always read as
            // straight.
            if (legs.Length < 2)
                return 0f;
            float total = 0f;
            int n = 0;
            for (int i = 0; i < legs.Length; i++)
            {
                var L = legs[i];
                if (L.upper == null || L.lower == null || L.foot == null)
                    continue;
                // Flex is 180° minus the hip-knee-foot angle, so a 120° angle at the knee gives
                // 60° of flex. Legs with a missing bone are left out of the mean.
                float hipKneeFoot = Vector3.Angle(L.upper.position - L.lower.position,
                                                 L.foot.position - L.lower.position);
                total += Mathf.Max(0f, 180f - hipKneeFoot);
                n++;
            }
            return n > 0 ? total / n : 0f;
        }

        /// <summary>Squat depth target from average knee flex; drives hand-on-thigh aim blend.</summary>
        private float UpdateSquatDepth(float avgFlex)
        {
            // Depth is 0 below 10° of flex and reaches 1 at 75°, smoothstepped in between. At
            // 42.5° the raw ratio is 0.5, and so is the result.
            float target = legs.Length >= 2
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((avgFlex - 10f) / 65f))
                : 0f;
            if (squatStepDt <= 1e-5f)
                squatDepth = target;
            else
            {
                // Rising depth moves at 9 per second and falling depth at 10, so a full 0-to-1
                // rise takes about 0.11 s. A zero step time snaps straight to the target.
                float span = target < squatDepth ? 10f : 9f;
                squatDepth = Mathf.MoveTowards(squatDepth, target, squatStepDt * span);
            }
            return squatDepth;
        }

        /// <summary>
        /// Eased 0..1 hand-to-thigh contact weight. Requires squat-like knee flex and the squat flag.
        /// </summary>
        private float UpdateSquatHandWeight(float avgFlex)
        {
            // The target weight is 0 below 16° of average flex and full at 42°, and it applies
            // only with the squat flag on and at least two legs.
            float hipKneeFootFlex = Mathf.SmoothStep(
                0f, 1f, Mathf.Clamp01((avgFlex - 16f) / 26f));
            float target = squatRestActive && legs.Length >= 2 ? hipKneeFootFlex : 0f;

            if (squatStepDt <= 1e-5f)
                squatBlend = target;
            else
                squatBlend = Mathf.MoveTowards(squatBlend, target, squatStepDt * 3.6f);

            // The linear blend moves at 3.6 per second, about 0.28 s from end to end, and the
            // return applies smoothstep to it: a blend of 0.25 gives 0.156, and 0.5 gives 0.5.
            return squatBlend * squatBlend * (3f - 2f * squatBlend);
        }

        /// <summary>
        /// Writes every probe's world position into dest, using the same blend as Lowest. dest must
        /// hold at least one entry per probe, in the order of part.probes, which the thigh
        /// triangles index.
        /// </summary>
        private static void EvaluatePartProbesWorld(Part part, Vector3[] dest)
        {
            Matrix4x4[] world = part.matrices;
            Transform[] bones = part.bones;
            for (int i = 0; i < world.Length; i++)
                world[i] = bones[i].localToWorldMatrix;

            Probe[] probes = part.probes;
            int[][] boneOf = part.boneOf;
            for (int probe = 0; probe < probes.Length; probe++)
            {
                Probe point = probes[probe];
                int[] indices = boneOf[probe];
                if (indices.Length == 1)
                    dest[probe] = world[indices[0]].MultiplyPoint3x4(point.locals[0]);
                else
                {
                    Vector3 p = Vector3.zero;
                    for (int i = 0; i < indices.Length; i++)
                        p += point.weights[i] * world[indices[i]].MultiplyPoint3x4(point.locals[i]);
                    dest[probe] = p;
                }
            }
        }

        /// <summary>Only the probes listed in <paramref name="activeIndices"/>.</summary>
        private static void EvaluatePartProbesWorldSubset(Part part, Vector3[] dest, int[] activeIndices)
        {
            // Only the listed entries of dest are rewritten; the others keep whatever an earlier
            // evaluation left there.
            Matrix4x4[] world = part.matrices;
            Transform[] bones = part.bones;
            for (int i = 0; i < world.Length; i++)
                world[i] = bones[i].localToWorldMatrix;

            Probe[] probes = part.probes;
            int[][] boneOf = part.boneOf;
            for (int n = 0; n < activeIndices.Length; n++)
            {
                int probeIndex = activeIndices[n];
                Probe point = probes[probeIndex];
                int[] indices = boneOf[probeIndex];
                if (indices.Length == 1)
                    dest[probeIndex] = world[indices[0]].MultiplyPoint3x4(point.locals[0]);
                else
                {
                    Vector3 p = Vector3.zero;
                    for (int i = 0; i < indices.Length; i++)
                        p += point.weights[i] * world[indices[i]].MultiplyPoint3x4(point.locals[i]);
                    dest[probeIndex] = p;
                }
            }
        }

        /// <summary>Closest point on triangle abc to p, by Voronoi region, and its squared distance.</summary>
        private static void ClosestPointOnTriangle(in Vector3 p, in Vector3 a, in Vector3 b, in Vector3 c,
            out Vector3 closest, out float distSq)
        {
            // Tests the regions in order: vertex A, vertex B, edge AB, vertex C, edge AC, edge BC,
            // then the face interior. Each is decided by dot products of the edges with p's
            // offsets from the vertices, and the method returns as soon as p falls in one.
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            // p lies behind A along both edges, so A is nearest.
            if (d1 <= 0f && d2 <= 0f)
            {
                closest = a;
                distSq = (p - a).sqrMagnitude;
                return;
            }

            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            // p is past B along AB and no further along AC than along AB, so B is nearest.
            if (d3 >= 0f && d4 <= d3)
            {
                closest = b;
                distSq = (p - b).sqrMagnitude;
                return;
            }

            float vc = d1 * d4 - d3 * d2;
            // vc is the signed area factor opposite C. When it is non-positive and p lies between
            // A and B along AB, the nearest point is on edge AB at fraction v.
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                float v = d1 / (d1 - d3);
                closest = a + v * ab;
                distSq = (p - closest).sqrMagnitude;
                return;
            }

            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            // Vertex C region, mirroring the test for B.
            if (d6 >= 0f && d5 <= d6)
            {
                closest = c;
                distSq = (p - c).sqrMagnitude;
                return;
            }

            float vb = d5 * d2 - d1 * d6;
            // Edge AC region, decided by the factor vb opposite B.
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                float w = d2 / (d2 - d6);
                closest = a + w * ac;
                distSq = (p - closest).sqrMagnitude;
                return;
            }

            float va = d3 * d6 - d5 * d4;
            // Edge BC region, decided by the factor va opposite A; w is the fraction from B to C.
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                float w = (d4 - d3) / (d4 - d3 + (d5 - d6));
                closest = b + w * (c - b);
                distSq = (p - closest).sqrMagnitude;
                return;
            }

            // Inside the face: vb and vc divided by their sum with va are the barycentric weights
            // of B and C.
            float denom = 1f / (va + vb + vc);
            float vFace = vb * denom;
            float wFace = vc * denom;
            closest = a + ab * vFace + ac * wFace;
            distSq = (p - closest).sqrMagnitude;
        }

        // ------------------------------------------------------------------
        // Axis-aligned BVH over the thigh surface triangles.
        // ------------------------------------------------------------------
        //
        // Node 0 is the root; children of internal node i are 2*i+1 and 2*i+2; leaf L is at node
        // index BvhInternalCount + L. Built once per leg over the bind pose; the bounds are
        // refreshed from the deformed vertices before each query batch.

        /// <summary>
        /// Builds the BVH over the thigh's triangles by median splits along the widest centroid
        /// axis, storing the triangles in leaf order.
        /// </summary>
        private static void BuildThighBvh(Leg leg, Vector3[] restPts)
        {
            // T is the triangle count and Tverts the number of thigh points. restPts must be in
            // the same order as the probes that thighTris indexes.
            int[] tris = leg.thighTris;
            int T = tris.Length / 3;
            int Tverts = restPts.Length;

            // Triangle centroids, the split key.
            int[] order = new int[T];
            // Centroids are computed once; each split reorders only order, never the centroid
            // arrays.
            float[] cx = new float[T], cy = new float[T], cz = new float[T];
            for (int t = 0; t < T; t++)
            {
                order[t] = t;
                int a0 = tris[t * 3], a1 = tris[t * 3 + 1], a2 = tris[t * 3 + 2];
                Vector3 p0 = restPts[a0], p1 = restPts[a1], p2 = restPts[a2];
                cx[t] = (p0.x + p1.x + p2.x) * (1f / 3f);
                cy[t] = (p0.y + p1.y + p2.y) * (1f / 3f);
                cz[t] = (p0.z + p1.z + p2.z) * (1f / 3f);
            }

            // Median splits over the permuted `order` buffer.
            float[] keys = new float[T];
            // leafStart and leafEnd hold one range per leaf, pointing into the final order buffer.
            int[] leafStart = new int[BvhLeafCount], leafEnd = new int[BvhLeafCount];
            void Split(int node, int start, int end)
            {
                // Reaching leaf depth records the range. Every path reaches a leaf, because the
                // tree's shape is fixed rather than driven by the triangle count.
                if (node >= BvhInternalCount)
                {
                    int leafIdx = node - BvhInternalCount;
                    leafStart[leafIdx] = start;
                    leafEnd[leafIdx] = end;
                    return;
                }
                // With one triangle or none left there is nothing to split. The whole range goes
                // to the left child and the right subtree gets an empty range, so small meshes
                // leave many empty leaves.
                if (end - start <= 1)
                {
                    Split(node * 2 + 1, start, end);
                    Split(node * 2 + 2, end, end);
                    return;
                }

                float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
                float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
                float minZ = float.PositiveInfinity, maxZ = float.NegativeInfinity;
                for (int i2 = start; i2 < end; i2++)
                {
                    int t = order[i2];
                    float x = cx[t], y = cy[t], z = cz[t];
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                    if (z < minZ) minZ = z;
                    if (z > maxZ) maxZ = z;
                }
                float rngX = maxX - minX, rngY = maxY - minY, rngZ = maxZ - minZ;
                // Splits on the axis where the centroids spread widest; ties go to x before y and
                // to y before z.
                int axis = rngX >= rngY ? (rngX >= rngZ ? 0 : 2) : (rngY >= rngZ ? 1 : 2);
                float[] bucket = axis == 0 ? cx : (axis == 1 ? cy : cz);

                for (int i2 = start; i2 < end; i2++)
                    keys[i2] = bucket[order[i2]];
                // Sorting the keys permutes order in step with them, so the range ends up ordered
                // along the chosen axis.
                Array.Sort(keys, order, start, end - start);
                // Median split: a range 0..10 goes 0..5 left and 5..10 right. With an odd count,
                // the right side gets the extra triangle.
                int mid = (start + end) >> 1;
                Split(node * 2 + 1, start, mid);
                Split(node * 2 + 2, mid, end);
            }
            // Starts at the root over all T triangles.
            Split(0, 0, T);

            // Triangles in leaf order.
            int[] sorted = new int[T * 3];
            // Triangles are copied into leaf order so each leaf's triangles are contiguous; slot i
            // in sorted is original triangle order[i].
            for (int t = 0; t < T; t++)
            {
                int src = order[t];
                sorted[t * 3] = tris[src * 3];
                sorted[t * 3 + 1] = tris[src * 3 + 1];
                sorted[t * 3 + 2] = tris[src * 3 + 2];
            }
            // Lowest original triangle index per node, int.MaxValue for an empty subtree. Children
            // come after their parent, so a reverse pass folds the leaves up.
            int[] nodeMinOrigTri = new int[BvhNodeCount];
            // Empty leaves get int.MaxValue, which queries use to skip empty subtrees.
            for (int leafIdx = 0; leafIdx < BvhLeafCount; leafIdx++)
            {
                int m = int.MaxValue;
                for (int i2 = leafStart[leafIdx]; i2 < leafEnd[leafIdx]; i2++)
                    if (order[i2] < m) m = order[i2];
                nodeMinOrigTri[BvhInternalCount + leafIdx] = m;
            }
            // A parent's index is always lower than its children's, so walking nodes from 62 down
            // to 0 finds both children already done.
            for (int n = BvhInternalCount - 1; n >= 0; n--)
            {
                int a = nodeMinOrigTri[n * 2 + 1], b = nodeMinOrigTri[n * 2 + 2];
                nodeMinOrigTri[n] = a < b ? a : b;
            }

            // The per-vertex, per-triangle and per-node bound arrays are only allocated here.
            // UpdateThighTriAxialBounds fills them and must run before any query.
            leg.thighVertAx = new float[Tverts];
            leg.thighVertUp = new float[Tverts];
            leg.thighVertLat = new float[Tverts];
            leg.bvhTriOrder = order;
            leg.bvhSortedTris = sorted;
            leg.bvhLeafStart = leafStart;
            leg.bvhLeafEnd = leafEnd;
            leg.bvhNodeMinOrigTri = nodeMinOrigTri;
            leg.thighTriMinAx = new float[T];  leg.thighTriMaxAx = new float[T];
            leg.thighTriMinUp = new float[T];  leg.thighTriMaxUp = new float[T];
            leg.thighTriMinLat = new float[T]; leg.thighTriMaxLat = new float[T];
            leg.bvhMinAx = new float[BvhNodeCount]; leg.bvhMaxAx = new float[BvhNodeCount];
            leg.bvhMinUp = new float[BvhNodeCount]; leg.bvhMaxUp = new float[BvhNodeCount];
            leg.bvhMinLat = new float[BvhNodeCount]; leg.bvhMaxLat = new float[BvhNodeCount];
            // Traversing a six-level tree leaves at most one pending sibling per level plus the
            // two children just pushed. That is at most seven entries, within the 16 allocated.
            leg.bvhStack = new int[16];
            leg.bvhStackBoxSq = new float[16];
            // Slot 0 is the first warm-start seed.
            leg.lastClosestTri = 0;
        }

        /// <summary>
        /// Per-vertex, per-triangle and per-node bounds in the axial / up / lateral frame of the
        /// thigh, from the live deformed positions.
        /// </summary>
        private static void UpdateThighTriAxialBounds(
            Leg leg, Vector3 hipPos, Vector3 axisDir, Vector3 upPerp, Vector3 latPerp)
        {
            // The up and lateral axes are stored on the leg because SignedDistToThighMesh projects
            // its query point onto this same frame. axisDir, upPerp and latPerp must be
            // orthonormal for the box distances to stay lower bounds on the true distance.
            leg.bvhUpPerp = upPerp;
            leg.bvhLatPerp = latPerp;

            Vector3[] tp = leg.thighProbeWorld;
            float[] VertAx = leg.thighVertAx, VertUp = leg.thighVertUp, VertLat = leg.thighVertLat;
            int VC = tp.Length;
            // Each thigh point's coordinates along the thigh axis and the two perpendiculars,
            // measured from the hip.
            for (int v = 0; v < VC; v++)
            {
                Vector3 d = tp[v] - hipPos;
                VertAx[v] = Vector3.Dot(d, axisDir);
                VertUp[v] = Vector3.Dot(d, upPerp);
                VertLat[v] = Vector3.Dot(d, latPerp);
            }

            int[] sorted = leg.bvhSortedTris;
            float[] mnA = leg.thighTriMinAx, mxA = leg.thighTriMaxAx;
            float[] mnU = leg.thighTriMinUp, mxU = leg.thighTriMaxUp;
            float[] mnL = leg.thighTriMinLat, mxL = leg.thighTriMaxLat;
            int[] lStart = leg.bvhLeafStart, lEnd = leg.bvhLeafEnd;
            float[] bAxMin = leg.bvhMinAx, bAxMax = leg.bvhMaxAx;
            float[] bUpMin = leg.bvhMinUp, bUpMax = leg.bvhMaxUp;
            float[] bLatMin = leg.bvhMinLat, bLatMax = leg.bvhMaxLat;

            // Triangle bounds are stored by sorted slot rather than original index, so the leaf
            // loops read them with the same i as bvhSortedTris.
            for (int L = 0; L < BvhLeafCount; L++)
            {
                int sStart = lStart[L], sEnd = lEnd[L];
                float lMnA = float.PositiveInfinity, lMxA = float.NegativeInfinity;
                float lMnU = float.PositiveInfinity, lMxU = float.NegativeInfinity;
                float lMnL = float.PositiveInfinity, lMxL = float.NegativeInfinity;
                for (int i2 = sStart; i2 < sEnd; i2++)
                {
                    int v0 = sorted[i2 * 3], v1 = sorted[i2 * 3 + 1], v2 = sorted[i2 * 3 + 2];
                    float aA = VertAx[v0], bA = VertAx[v1], cA = VertAx[v2];
                    float aU = VertUp[v0], bU = VertUp[v1], cU = VertUp[v2];
                    float aL = VertLat[v0], bL = VertLat[v1], cL = VertLat[v2];
                    float tMinA = aA < bA ? (aA < cA ? aA : cA) : (bA < cA ? bA : cA);
                    float tMaxA = aA > bA ? (aA > cA ? aA : cA) : (bA > cA ? bA : cA);
                    float tMinU = aU < bU ? (aU < cU ? aU : cU) : (bU < cU ? bU : cU);
                    float tMaxU = aU > bU ? (aU > cU ? aU : cU) : (bU > cU ? bU : cU);
                    float tMinL = aL < bL ? (aL < cL ? aL : cL) : (bL < cL ? bL : cL);
                    float tMaxL = aL > bL ? (aL > cL ? aL : cL) : (bL > cL ? bL : cL);
                    mnA[i2] = tMinA; mxA[i2] = tMaxA;
                    mnU[i2] = tMinU; mxU[i2] = tMaxU;
                    mnL[i2] = tMinL; mxL[i2] = tMaxL;
                    if (tMinA < lMnA) lMnA = tMinA;
                    if (tMaxA > lMxA) lMxA = tMaxA;
                    if (tMinU < lMnU) lMnU = tMinU;
                    if (tMaxU > lMxU) lMxU = tMaxU;
                    if (tMinL < lMnL) lMnL = tMinL;
                    if (tMaxL > lMxL) lMxL = tMaxL;
                }
                // An empty leaf keeps a +∞ minimum and a −∞ maximum, which drop out when folded
                // into its parent.
                int nodeIdx = BvhInternalCount + L;
                bAxMin[nodeIdx] = lMnA; bAxMax[nodeIdx] = lMxA;
                bUpMin[nodeIdx] = lMnU; bUpMax[nodeIdx] = lMxU;
                bLatMin[nodeIdx] = lMnL; bLatMax[nodeIdx] = lMxL;
            }
            // Children come after parents, so a reverse pass folds bounds up.
            for (int n = BvhInternalCount - 1; n >= 0; n--)
            {
                // Each internal box encloses both of its children's boxes.
                int c0 = n * 2 + 1, c1 = n * 2 + 2;
                bAxMin[n] = bAxMin[c0] < bAxMin[c1] ? bAxMin[c0] : bAxMin[c1];
                bAxMax[n] = bAxMax[c0] > bAxMax[c1] ? bAxMax[c0] : bAxMax[c1];
                bUpMin[n] = bUpMin[c0] < bUpMin[c1] ? bUpMin[c0] : bUpMin[c1];
                bUpMax[n] = bUpMax[c0] > bUpMax[c1] ? bUpMax[c0] : bUpMax[c1];
                bLatMin[n] = bLatMin[c0] < bLatMin[c1] ? bLatMin[c0] : bLatMin[c1];
                bLatMax[n] = bLatMax[c0] > bLatMax[c1] ? bLatMax[c0] : bLatMax[c1];
            }
        }

        /// <summary>
        /// Signed closest-point query against the thigh triangles: signed distance (positive outside)
        /// and the outward direction at the closest point. A first pass only considers triangles
        /// whose axial extent, padded by 6 cm, covers the point; a second pass drops that limit.
        /// The search is warm-started from <paramref name="lastClosestSlot"/>.
        /// </summary>
        private static bool SignedDistToThighMesh(
            Leg leg, Vector3 hipPos, float thighLen, Vector3 axisDir, in Vector3 p, ref int lastClosestSlot,
            out float signedDist, out Vector3 outDir)
        {
            // UpdateThighTriAxialBounds must first have run for the current pose and frame,
            // because every prune reads its bounds and bvhUpPerp. All distances are squared until
            // the end.
            Vector3[] pts = leg.thighProbeWorld;
            int[] sorted = leg.bvhSortedTris;
            int[] triOrder = leg.bvhTriOrder;
            int N = triOrder.Length;

            // The query point in the thigh frame, compared against node and triangle boxes.
            Vector3 toP = p - hipPos;
            float qAx = Vector3.Dot(toP, axisDir);
            float qUp = Vector3.Dot(toP, leg.bvhUpPerp);
            float qLat = Vector3.Dot(toP, leg.bvhLatPerp);

            float[] mnA = leg.thighTriMinAx, mxA = leg.thighTriMaxAx;
            float[] mnU = leg.thighTriMinUp, mxU = leg.thighTriMaxUp;
            float[] mnL = leg.thighTriMinLat, mxL = leg.thighTriMaxLat;
            float[] bAxMin = leg.bvhMinAx, bAxMax = leg.bvhMaxAx;
            float[] bUpMin = leg.bvhMinUp, bUpMax = leg.bvhMaxUp;
            float[] bLatMin = leg.bvhMinLat, bLatMax = leg.bvhMaxLat;
            int[] nodeMinTri = leg.bvhNodeMinOrigTri;
            int[] lStart = leg.bvhLeafStart, lEnd = leg.bvhLeafEnd;

            // best is a squared distance. bestTriOrig breaks ties toward the lowest original
            // triangle index, which is the same winner the exhaustive reference picks by scanning
            // in index order.
            float best = float.PositiveInfinity;
            Vector3 bestPt = Vector3.zero;
            int bestTriOrig = int.MaxValue;
            int bestTri = -1;
            bool found = false;
            // The seed is a slot in leaf order, as stored in lastClosestSlot. A negative or
            // out-of-range seed is ignored.
            int seed = lastClosestSlot;

            for (int pass = 0; pass < 2; pass++)
            {
                // The first pass keeps only triangles whose axial extent, padded by 6 cm, covers
                // the point. If none passes, the second pass searches everything.
                bool padded = (pass == 0);

                // Evaluating the seed first gives a tight bound, so most boxes are pruned at their
                // first test.
                if (seed >= 0 && seed < N)
                {
                    if (!padded || (qAx >= mnA[seed] - 0.06f && qAx <= mxA[seed] + 0.06f))
                    {
                        int t = sorted[seed * 3];
                        Vector3 a = pts[t];
                        Vector3 b = pts[sorted[seed * 3 + 1]];
                        Vector3 c = pts[sorted[seed * 3 + 2]];
                        ClosestPointOnTriangle(in p, in a, in b, in c, out bestPt, out best);
                        bestTriOrig = triOrder[seed];
                        bestTri = seed;
                        found = true;
                    }
                }
                // The seed's slot is skipped in the leaf loop because its distance is already in
                // best.
                int seedTriExclude = found ? bestTri : -1;

                // Traversal is skipped for an empty tree, or in the padded pass for a point beyond
                // the whole tree's axial range.
                if (nodeMinTri[0] != int.MaxValue && (!padded || (qAx >= bAxMin[0] - 0.06f && qAx <= bAxMax[0] + 0.06f)))
                {
                    // The bound is widened by 0.05% plus a tiny constant, so boxes and triangles
                    // exactly as far as the current best are still visited and the tie-break sees
                    // them.
                    float effBul3Sq = best * 1.0005f + 1e-10f;
                    float dA0 = qAx < bAxMin[0] ? bAxMin[0] - qAx : (qAx > bAxMax[0] ? qAx - bAxMax[0] : 0f);
                    float dU0 = qUp < bUpMin[0] ? bUpMin[0] - qUp : (qUp > bUpMax[0] ? qUp - bUpMax[0] : 0f);
                    float dL0 = qLat < bLatMin[0] ? bLatMin[0] - qLat : (qLat > bLatMax[0] ? qLat - bLatMax[0] : 0f);
                    // In an orthonormal frame this box distance never exceeds the distance to any
                    // triangle inside the box, so skipping a box beyond best cannot skip the
                    // answer.
                    float rootD2 = dA0 * dA0 + dU0 * dU0 + dL0 * dL0;
                    if (rootD2 <= effBul3Sq)
                    {
                        int skArr = 0;
                        leg.bvhStack[skArr] = 0; leg.bvhStackBoxSq[skArr] = rootD2; skArr++;
                        while (skArr > 0)
                        {
                            skArr--;
                            int nd = leg.bvhStack[skArr];
                            float ndSq = leg.bvhStackBoxSq[skArr];
                            float effBulSq = best * 1.0005f + 1e-10f;
                            // best may have shrunk since this node was pushed, so its stored box
                            // distance is tested again.
                            if (ndSq > effBulSq) continue;

                            if (nd < BvhInternalCount)
                            {
                                int nl = nd * 2 + 1, nr = nd * 2 + 2;
                                // A child is kept only if it is non-empty, passes the padded axial
                                // test, and its box distance stays within the bound. That distance
                                // is summed axis by axis, with an early exit.
                                bool haveL = nodeMinTri[nl] != int.MaxValue
                                             && (!padded || (qAx >= bAxMin[nl] - 0.06f && qAx <= bAxMax[nl] + 0.06f));
                                float dLsq = 0f;
                                if (haveL)
                                {
                                    float dAxL = qAx < bAxMin[nl] ? bAxMin[nl] - qAx : (qAx > bAxMax[nl] ? qAx - bAxMax[nl] : 0f);
                                    dLsq = dAxL * dAxL;
                                    if (dLsq > effBulSq) haveL = false;
                                    else
                                    {
                                        float dU = qUp < bUpMin[nl] ? bUpMin[nl] - qUp : (qUp > bUpMax[nl] ? qUp - bUpMax[nl] : 0f);
                                        dLsq += dU * dU;
                                        if (dLsq > effBulSq) haveL = false;
                                        else
                                        {
                                            float dL = qLat < bLatMin[nl] ? bLatMin[nl] - qLat : (qLat > bLatMax[nl] ? qLat - bLatMax[nl] : 0f);
                                            dLsq += dL * dL;
                                            if (dLsq > effBulSq) haveL = false;
                                        }
                                    }
                                }
                                bool haveR = nodeMinTri[nr] != int.MaxValue
                                             && (!padded || (qAx >= bAxMin[nr] - 0.06f && qAx <= bAxMax[nr] + 0.06f));
                                float dRsq = 0f;
                                if (haveR)
                                {
                                    float dAxR = qAx < bAxMin[nr] ? bAxMin[nr] - qAx : (qAx > bAxMax[nr] ? qAx - bAxMax[nr] : 0f);
                                    dRsq = dAxR * dAxR;
                                    if (dRsq > effBulSq) haveR = false;
                                    else
                                    {
                                        float dU = qUp < bUpMin[nr] ? bUpMin[nr] - qUp : (qUp > bUpMax[nr] ? qUp - bUpMax[nr] : 0f);
                                        dRsq += dU * dU;
                                        if (dRsq > effBulSq) haveR = false;
                                        else
                                        {
                                            float dL = qLat < bLatMin[nr] ? bLatMin[nr] - qLat : (qLat > bLatMax[nr] ? qLat - bLatMax[nr] : 0f);
                                            dRsq += dL * dL;
                                            if (dRsq > effBulSq) haveR = false;
                                        }
                                    }
                                }
                                // Nearer child pushed last, so it is visited first.
                                if (haveL && haveR)
                                {
                                    if (dLsq <= dRsq) { leg.bvhStack[skArr] = nr; leg.bvhStackBoxSq[skArr] = dRsq; skArr++; leg.bvhStack[skArr] = nl; leg.bvhStackBoxSq[skArr] = dLsq; skArr++; }
                                    else { leg.bvhStack[skArr] = nl; leg.bvhStackBoxSq[skArr] = dLsq; skArr++; leg.bvhStack[skArr] = nr; leg.bvhStackBoxSq[skArr] = dRsq; skArr++; }
                                }
                                else if (haveL) { leg.bvhStack[skArr] = nl; leg.bvhStackBoxSq[skArr] = dLsq; skArr++; }
                                else if (haveR) { leg.bvhStack[skArr] = nr; leg.bvhStackBoxSq[skArr] = dRsq; skArr++; }
                            }
                            else
                            {
                                // In a leaf, each triangle must pass the padded test and a
                                // per-axis box test before the exact closest-point call.
                                int leafIdx = nd - BvhInternalCount;
                                int s = lStart[leafIdx], e = lEnd[leafIdx];
                                float leafBound = best * 1.0005f + 1e-10f;
                                for (int i = s; i < e; i++)
                                {
                                    if (i == seedTriExclude) continue;
                                    // Per-triangle box reject before the exact evaluation.
                                    if (padded && (qAx < mnA[i] - 0.06f || qAx > mxA[i] + 0.06f)) continue;
                                    float tm = qAx < mnA[i] ? mnA[i] - qAx : (qAx > mxA[i] ? qAx - mxA[i] : 0f);
                                    float dsq = tm * tm;
                                    if (dsq > leafBound) continue;
                                    float tu = qUp < mnU[i] ? mnU[i] - qUp : (qUp > mxU[i] ? qUp - mxU[i] : 0f);
                                    dsq += tu * tu;
                                    if (dsq > leafBound) continue;
                                    float tl = qLat < mnL[i] ? mnL[i] - qLat : (qLat > mxL[i] ? qLat - mxL[i] : 0f);
                                    dsq += tl * tl;
                                    if (dsq > leafBound) continue;
                                    int oi = triOrder[i];
                                    Vector3 a = pts[sorted[i * 3]];
                                    Vector3 b = pts[sorted[i * 3 + 1]];
                                    Vector3 c = pts[sorted[i * 3 + 2]];
                                    Vector3 cp; float d;
                                    ClosestPointOnTriangle(in p, in a, in b, in c, out cp, out d);
                                    // Equal distances go to the lower original index, matching the
                                    // reference.
                                    if (d < best || (d == best && oi < bestTriOrig))
                                    {
                                        best = d; bestPt = cp; bestTriOrig = oi; bestTri = i; found = true;
                                        // The bound tightens at once, so the rest of this leaf is
                                        // pruned against the new best.
                                        leafBound = best * 1.0005f + 1e-10f;
                                    }
                                }
                            }
                        }
                    }
                }
                // A hit in the padded pass ends the search; only a miss goes on to the
                // unrestricted pass.
                if (found) break;
            }

            // Reached only when no triangle could be evaluated, as with an empty mesh.
            if (!found)
            {
                signedDist = float.PositiveInfinity;
                outDir = Vector3.up;
                return false;
            }
            // The winner's slot becomes the next warm start for this caller and for the leg.
            lastClosestSlot = bestTri;
            leg.lastClosestTri = bestTri;

            Vector3 a0 = pts[sorted[bestTri * 3]], b0 = pts[sorted[bestTri * 3 + 1]], c0 = pts[sorted[bestTri * 3 + 2]];
            // The triangle's geometric normal is flipped when needed to agree with the radial
            // direction. That direction runs from the thigh axis, clamped to the hip-knee span,
            // out to the closest point.
            Vector3 normal = Vector3.Cross(b0 - a0, c0 - a0);

            float closestAxial = Mathf.Clamp(Vector3.Dot(bestPt - hipPos, axisDir), 0f, thighLen);
            Vector3 radialCenterPt = hipPos + axisDir * closestAxial;
            Vector3 awayRadialPt = bestPt - radialCenterPt;
            Vector3 awayRadial = awayRadialPt.sqrMagnitude > 1e-8f ? awayRadialPt.normalized : Vector3.up;
            Vector3 orientedGeomNormal = normal.sqrMagnitude > 1e-10f ? normal.normalized : awayRadial;
            if (Vector3.Dot(orientedGeomNormal, awayRadial) < 0f) orientedGeomNormal = -orientedGeomNormal;
            // The outward direction is that normal plus 0.35 of the radial direction,
            // renormalised. A zero result falls back on the radial direction.
            outDir = orientedGeomNormal + awayRadial * 0.35f;
            outDir = outDir.sqrMagnitude > 1e-8f ? outDir.normalized : awayRadial;

            // The sign depends on which side of the closest point p lies along the outward
            // direction: a point 1 cm outside returns +0.01, and one 1 cm inside returns −0.01.
            float sqrt = Mathf.Sqrt(best);
            signedDist = Vector3.Dot(p - bestPt, outDir) >= 0f ? sqrt : -sqrt;
            return true;
        }

        /// <summary>Exhaustive reference for <see cref="SignedDistToThighMesh"/>.</summary>
        internal static bool SignedDistToThighMeshBruteForceReference(
            Vector3[] pts, int[] tris, Vector3 hipPos, float thighLen, Vector3 axisDir, in Vector3 p,
            out float signedDist, out Vector3 outDir, out int winningTri)
        {
            // Scans every triangle without a tree, using the same padded-then-unrestricted rule,
            // outward direction and sign. Axial extents are recomputed from pts for each triangle,
            // so it needs no prepared bounds.
            int T = tris.Length / 3;
            float qAx = Vector3.Dot(p - hipPos, axisDir);
            float best = float.PositiveInfinity;
            Vector3 bestPt = Vector3.zero;
            Vector3 normal = Vector3.up;
            bool found = false;
            winningTri = -1;

            // Pass 0 applies the 6 cm axial padding; pass 1 runs only when pass 0 found nothing.
            for (int allowSharedVertex = 0; allowSharedVertex < 2; allowSharedVertex++)
            {
                bool requireAlong = allowSharedVertex == 0;
                for (int i = 0; i < T; i++)
                {
                    Vector3 a = pts[tris[i * 3]];
                    Vector3 b = pts[tris[i * 3 + 1]];
                    Vector3 c = pts[tris[i * 3 + 2]];
                    float ta = Vector3.Dot(a - hipPos, axisDir);
                    float tb = Vector3.Dot(b - hipPos, axisDir);
                    float tc = Vector3.Dot(c - hipPos, axisDir);
                    float minA = ta < tb ? (ta < tc ? ta : tc) : (tb < tc ? tb : tc);
                    float maxA = ta > tb ? (ta > tc ? ta : tc) : (tb > tc ? tb : tc);
                    if (requireAlong && (qAx < minA - 0.06f || qAx > maxA + 0.06f)) continue;
                    ClosestPointOnTriangle(in p, in a, in b, in c, out Vector3 cp, out float d);
                    // Strict less-than keeps the first triangle reached in a tie, which is the
                    // lowest index.
                    if (d < best)
                    {
                        best = d; bestPt = cp; normal = Vector3.Cross(b - a, c - a); winningTri = i; found = true;
                    }
                }
                if (found) break;
            }

            if (!found)
            {
                signedDist = float.PositiveInfinity;
                outDir = Vector3.up;
                return false;
            }

            float ahC = Mathf.Clamp(Vector3.Dot(bestPt - hipPos, axisDir), 0f, thighLen);
            Vector3 radialCenterPt = hipPos + axisDir * ahC;
            Vector3 awayRadialPt = bestPt - radialCenterPt;
            Vector3 awayRadial = awayRadialPt.sqrMagnitude > 1e-8f ? awayRadialPt.normalized : Vector3.up;
            Vector3 orientedGeomNormal = normal.sqrMagnitude > 1e-10f ? normal.normalized : awayRadial;
            if (Vector3.Dot(orientedGeomNormal, awayRadial) < 0f) orientedGeomNormal = -orientedGeomNormal;
            outDir = orientedGeomNormal + awayRadial * 0.35f;
            outDir = outDir.sqrMagnitude > 1e-8f ? outDir.normalized : awayRadial;

            float sqrt = Mathf.Sqrt(best);
            signedDist = Vector3.Dot(p - bestPt, outDir) >= 0f ? sqrt : -sqrt;
            return true;
        }

        /// <summary>
        /// Test hook: runs the BVH query and the exhaustive reference on the same input and reports
        /// both results.
        /// </summary>
        public static bool VerifyThighAabbEquivalenceForTest(
            Vector3[] worldPts, int[] tris, Vector3 hipPos, float thighLen, Vector3 axisDir,
            Vector3 p, int seedTri,
            out float optDist, out Vector3 optDir, out int optWinTri,
            out float bruteDist, out Vector3 bruteDir, out int bruteWinTri)
        {
            // A throwaway leg holding only the given points and triangles; BuildThighBvh indexes
            // those points directly.
            var leg = new Leg { thighProbeWorld = worldPts, thighTris = tris };
            BuildThighBvh(leg, worldPts);
            // seedTri is an original triangle index, but the warm start needs its slot in leaf
            // order, found by scanning bvhTriOrder. -1 means no seed.
            int seedSlot = -1;
            if (seedTri >= 0)
            {
                for (int i = 0; i < leg.bvhTriOrder.Length; i++)
                {
                    if (leg.bvhTriOrder[i] == seedTri)
                    {
                        seedSlot = i;
                        break;
                    }
                }
            }

            leg.lastClosestTri = seedSlot;
            // An orthonormal frame around the axis: world up projected off the axis, or world
            // forward when the axis is near vertical.
            Vector3 seedUp = Vector3.ProjectOnPlane(
                    Mathf.Abs(axisDir.y) < 0.9f ? Vector3.up : Vector3.forward, axisDir).normalized;
            Vector3 seedLat = Vector3.Cross(axisDir, seedUp).normalized;
            UpdateThighTriAxialBounds(leg, hipPos, axisDir, seedUp, seedLat);
            bool ok = SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in p,
                                                ref leg.lastClosestTri,
                                                out optDist, out optDir);
            // The tree's winning slot is translated back to an original index so it can be
            // compared with bruteWinTri.
            optWinTri = ok && leg.lastClosestTri >= 0 ? leg.bvhTriOrder[leg.lastClosestTri] : -1;
            bool bruteOk = SignedDistToThighMeshBruteForceReference(
                worldPts, tris, hipPos, thighLen, axisDir, in p,
                out bruteDist, out bruteDir, out bruteWinTri);
            // Returns only whether both searches agree on finding a triangle. Distances,
            // directions and winners go out for the caller to compare.
            return ok == bruteOk;
        }

        /// <summary>
        /// Highest thigh point along <paramref name="upPerp"/> inside a disk around
        /// (<paramref name="qAxial"/>, <paramref name="qLat"/>); points toward the rim are shaded down.
        /// </summary>
        private static bool SampleDeformedThighTopAt(
            Vector3[] thighPts, int count, Vector3 hipPos, Vector3 axisDir,
            Vector3 upPerp, Vector3 latPerp, float qAxial, float qLat, float diskRadius,
            out float maxUp)
        {
            // Points within the inner 55% of the disk radius count at full height. Beyond that, up
            // to 8 mm is subtracted, smoothstepped to the rim. With a radius of 0.042 the inner
            // ring is 0.0231, and a point on the rim loses 0.008.
            float diskRadiusSq = diskRadius * diskRadius;
            float fullDiskInner = diskRadius * 0.55f;
            maxUp = float.NegativeInfinity;
            bool any = false;
            for (int img = 0; img < count; img++)
            {
                Vector3 toS = thighPts[img] - hipPos;
                // The disk lies in the axial-lateral plane, so a point's distance from its centre
                // ignores the up coordinate.
                float dA = Vector3.Dot(toS, axisDir) - qAxial;
                float dL = Vector3.Dot(toS, latPerp) - qLat;
                float r2 = dA * dA + dL * dL;
                if (r2 > diskRadiusSq) continue;
                float upPos = Vector3.Dot(toS, upPerp);
                // Points less than 2 cm above the thigh axis along upPerp are ignored.
                if (upPos < 0.02f) continue;
                float radial = Mathf.Sqrt(r2);
                float drop = radial > fullDiskInner
                    ? Mathf.SmoothStep(0f, 1f, (radial - fullDiskInner)
                        / Mathf.Max(0.0001f, diskRadius - fullDiskInner)) * 0.008f
                    : 0f;
                float shadedUp = upPos - drop;
                if (shadedUp > maxUp) { maxUp = shadedUp; any = true; }
            }
            // Returns false when no point qualifies; callers then place the target 16% of the
            // thigh length above the axis.
            return any;
        }

        private static void EnsureActivePalmProbes(Arm arm, Part palmPart, float[] pAlong)
        {
            // Rebuilt only when missing or when the palm's probe count no longer matches;
            // otherwise cached distances and warm starts are kept.
            int n = palmPart.probes.Length;
            if (arm.activePalmProbes != null && arm.palmLastTri != null
                                             && arm.palmLastTri.Length == n)
                return;

            int count = 0;
            for (int p = 0; p < n; p++)
            {
                // Probes less than 1.8 cm forward of the wrist, by palmProbeAlong, are left out of
                // every palm measurement.
                if (pAlong != null && p < pAlong.Length && pAlong[p] < 0.018f) continue;
                count++;
            }
            var idx = new int[count];
            var last = new int[n];
            int k = 0;
            for (int p = 0; p < n; p++)
            {
                // palmLastTri is indexed by probe, with -1 meaning no warm start. The cached
                // position, distance and direction arrays are indexed by active slot.
                last[p] = -1;
                if (pAlong != null && p < pAlong.Length && pAlong[p] < 0.018f) continue;
                idx[k++] = p;
            }
            arm.activePalmProbes = idx;
            arm.palmLastTri = last;
            arm.palmCachedPos = new Vector3[count];
            arm.palmCachedSd = new float[count];
            arm.palmCachedOutDir = new Vector3[count];
            arm.palmCacheValid = new bool[count];
            // Slot 0 is the first candidate for the best probe.
            arm.lastMinPalmSlot = 0;
        }

        private static void InvalidatePalmFrameCache(Arm arm)
        {
            // Called once per squat pass after the thigh bounds change, because cached distances
            // were taken against the previous thigh pose.
            bool[] valid = arm.palmCacheValid;
            if (valid == null) return;
            Array.Clear(valid, 0, valid.Length);
        }

        /// <summary>
        /// Palm-to-thigh measurement: overall minimum plus heel / knuckle and thumb / pinky side
        /// minima, and the outward direction at the closest contact.
        /// </summary>
        private static void MeasurePalmToThighMesh(
            Arm arm, Leg leg, Vector3 hipPos, float thighLen, Vector3 axisDir,
            out float minPalm, out float minHeel, out float minKnuckle,
            out float minThumbSide, out float minPinkySide, out Vector3 contactOutDir)
        {
            // Without a separate palm part, the hand part and its probe buffer are used instead.
            Part palmPart = arm.palmPart ?? arm.part;
            Vector3[] pts = arm.palmPart != null ? arm.palmProbeWorld : arm.handProbeWorld;
            float[] pAlong = arm.palmProbeAlong;
            float[] pSide = arm.palmProbeSide;
            EnsureActivePalmProbes(arm, palmPart, pAlong);
            int[] active = arm.activePalmProbes;
            int[] palmLastTri = arm.palmLastTri;
            Vector3[] lastPos = arm.palmCachedPos;
            float[] lastSd = arm.palmCachedSd;
            Vector3[] lastDir = arm.palmCachedOutDir;
            bool[] valid = arm.palmCacheValid;

            // Only the active probes' positions are refreshed; no other entry of the buffer is
            // read here.
            EvaluatePartProbesWorldSubset(palmPart, pts, active);

            minPalm = float.PositiveInfinity;
            minHeel = float.PositiveInfinity;
            minKnuckle = float.PositiveInfinity;
            minThumbSide = float.PositiveInfinity;
            minPinkySide = float.PositiveInfinity;
            contactOutDir = Vector3.up;

            int bestK = 0;
            for (int k = 0; k < active.Length; k++)
            {
                int p = active[k];
                ref Vector3 pt = ref pts[p];
                float sd;
                Vector3 outDir;
                // A cached result is reused only for a probe whose world position is exactly
                // unchanged since it was measured in this pass.
                if (valid[k] && pt.x == lastPos[k].x && pt.y == lastPos[k].y && pt.z == lastPos[k].z)
                {
                    sd = lastSd[k];
                    outDir = lastDir[k];
                }
                else
                {
                    // The warm start is this probe's own last winner, or else the leg's, which the
                    // previous query updated.
                    int slot = palmLastTri[p] >= 0 ? palmLastTri[p] : leg.lastClosestTri;
                    if (!SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in pt, ref slot, out sd, out outDir))
                    {
                        // A failed query invalidates the cache slot and leaves the probe out of
                        // every minimum.
                        valid[k] = false;
                        continue;
                    }
                    palmLastTri[p] = slot;
                    lastPos[k] = pt;
                    lastSd[k] = sd;
                    lastDir[k] = outDir;
                    valid[k] = true;
                }

                if (sd < minPalm)
                {
                    minPalm = sd;
                    contactOutDir = outDir;
                    bestK = k;
                }

                // Probes less than 4.4 cm forward count as heel and the rest as knuckle, so their
                // difference shows which end of the palm is nearer the thigh.
                if (pAlong != null && p < pAlong.Length)
                {
                    if (pAlong[p] < 0.044f)
                    {
                        if (sd < minHeel) minHeel = sd;
                    }
                    else if (sd < minKnuckle) { minKnuckle = sd; }
                }
                // Probes 8 mm or more across one way count as thumb side, and 8 mm or more the
                // other way as pinky side. The band between feeds neither.
                if (pSide != null && p < pSide.Length)
                {
                    if (pSide[p] >= 0.008f)
                    {
                        if (sd < minThumbSide) minThumbSide = sd;
                    }
                    else if (pSide[p] <= -0.008f && sd < minPinkySide)
                    {
                        minPinkySide = sd;
                    }
                }
            }

            // The overall best slot seeds the next MeasureMinPalmOnlyToThighMesh.
            arm.lastMinPalmSlot = bestK;

            // Thumb-base probes join only the thumb-side minimum; they never affect minPalm or the
            // contact direction.
            if (arm.thenarPart != null && arm.thenarProbeWorld != null)
            {
                EvaluatePartProbesWorld(arm.thenarPart, arm.thenarProbeWorld);
                Vector3[] tPts = arm.thenarProbeWorld;
                int[] thenarLast = arm.thenarLastTri;
                for (int k = 0; k < tPts.Length; k++)
                {
                    int slot = thenarLast[k] >= 0 ? thenarLast[k] : leg.lastClosestTri;
                    if (!SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in tPts[k], ref slot,
                            out float sdt, out _))
                        continue;
                    thenarLast[k] = slot;
                    if (sdt < minThumbSide) minThumbSide = sdt;
                }
            }
        }

        /// <summary>
        /// Minimum palm-to-thigh distance only, reusing cached results for unmoved probes and
        /// skipping probes that cannot have come closer than the current best.
        /// </summary>
        private static void MeasureMinPalmOnlyToThighMesh(
            Arm arm, Leg leg, Vector3 hipPos, float thighLen, Vector3 axisDir,
            out float minPalm, out Vector3 contactOutDir)
        {
            // Uses the same probe set, caches and warm starts as MeasurePalmToThighMesh, but keeps
            // only the overall minimum.
            Part palmPart = arm.palmPart ?? arm.part;
            Vector3[] pts = arm.palmPart != null ? arm.palmProbeWorld : arm.handProbeWorld;
            float[] pAlong = arm.palmProbeAlong;
            EnsureActivePalmProbes(arm, palmPart, pAlong);
            int[] active = arm.activePalmProbes;

            minPalm = float.PositiveInfinity;
            contactOutDir = Vector3.up;

            // With no active probes minPalm stays infinite, which stops the squat iteration.
            if (active.Length == 0) return;

            int[] palmLastTri = arm.palmLastTri;
            Vector3[] lastPos = arm.palmCachedPos;
            float[] lastSd = arm.palmCachedSd;
            Vector3[] lastDir = arm.palmCachedOutDir;
            bool[] valid = arm.palmCacheValid;

            EvaluatePartProbesWorldSubset(palmPart, pts, active);

            // The last best slot is measured first, so the later probes have a small minimum to be
            // compared against.
            int bestSlot = arm.lastMinPalmSlot;
            if (bestSlot < 0 || bestSlot >= active.Length) bestSlot = 0;
            // int.MaxValue means no best yet, so the tie rule k < bestK accepts the first real
            // result.
            int bestK = int.MaxValue;

            {
                int p0 = active[bestSlot];
                ref Vector3 pt0 = ref pts[p0];
                float sd0;
                Vector3 dir0;
                bool ok0 = true;
                if (valid[bestSlot] && pt0.x == lastPos[bestSlot].x
                                    && pt0.y == lastPos[bestSlot].y
                                    && pt0.z == lastPos[bestSlot].z)
                {
                    sd0 = lastSd[bestSlot];
                    dir0 = lastDir[bestSlot];
                }
                else
                {
                    int slot0 = palmLastTri[p0] >= 0 ? palmLastTri[p0] : leg.lastClosestTri;
                    ok0 = SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in pt0, ref slot0, out sd0, out dir0);
                    if (ok0)
                    {
                        palmLastTri[p0] = slot0;
                        lastPos[bestSlot] = pt0;
                        lastSd[bestSlot] = sd0;
                        lastDir[bestSlot] = dir0;
                        valid[bestSlot] = true;
                    }
                    else valid[bestSlot] = false;
                }
                if (ok0)
                {
                    minPalm = sd0;
                    contactOutDir = dir0;
                    bestK = bestSlot;
                }
            }

            // Ties go to the lower slot, so the result does not depend on which probe was measured
            // first.
            for (int k = 0; k < active.Length; k++)
            {
                if (k == bestSlot) continue;
                int p = active[k];
                ref Vector3 pt = ref pts[p];
                float sd;
                Vector3 outDir;

                // A valid slot either reuses its cached result outright, when unmoved, or may be
                // skipped by a distance bound.
                if (valid[k])
                {
                    float dx = pt.x - lastPos[k].x, dy = pt.y - lastPos[k].y, dz = pt.z - lastPos[k].z;
                    if (dx == 0f && dy == 0f && dz == 0f)
                    {
                        sd = lastSd[k];
                        outDir = lastDir[k];
                        if (sd < minPalm || (sd == minPalm && k < bestK))
                        {
                            minPalm = sd;
                            contactOutDir = outDir;
                            bestK = k;
                        }
                        continue;
                    }

                    // Distance to a mesh changes no faster than the point moves. A probe last
                    // measured at lastSdK that has moved less than lastSdK − effBestK cannot come
                    // within 0.8 mm of the current best, with 2.5 mm as a floor. Example: a last
                    // reading of 0.02 and a best of 0.001 give an effBestK of 0.0025 and a budget
                    // of 0.0175, so a 1 cm move is skipped. The cache keeps its old position, so
                    // movement keeps accumulating from the measured point.
                    float lastSdK = lastSd[k];
                    if (lastSdK > 0.003f && minPalm < float.PositiveInfinity)
                    {
                        float effBestK = minPalm + 0.0008f;
                        if (effBestK < 0.0025f) effBestK = 0.0025f;
                        float budgetK = lastSdK - effBestK;
                        if (budgetK > 0f
                            && dx * dx + dy * dy + dz * dz < budgetK * budgetK)
                            continue;
                    }
                }

                int slot = palmLastTri[p] >= 0 ? palmLastTri[p] : leg.lastClosestTri;
                if (!SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in pt, ref slot, out sd, out outDir))
                {
                    valid[k] = false;
                    continue;
                }
                palmLastTri[p] = slot;
                lastPos[k] = pt;
                lastSd[k] = sd;
                lastDir[k] = outDir;
                valid[k] = true;
                if (sd < minPalm || (sd == minPalm && k < bestK))
                {
                    minPalm = sd;
                    contactOutDir = outDir;
                    bestK = k;
                }
            }

            // Only updated when some probe produced a result.
            if (bestK < active.Length) arm.lastMinPalmSlot = bestK;
        }

        /// <summary>Partially curls the Mixamo fingers before the palm solve.</summary>
        private static void PrepareSquatFingersBase(Arm arm, float w)
        {
            // Nothing happens at weights of 0.05 or less.
            if (arm.squatFingers == null || arm.squatFingers.Length == 0 || w <= 0.05f) return;

            // Unity's SmoothStep interpolates between its first two arguments. The blend toward
            // the curled pose therefore runs from 0.1 at low weight to 0.7 at full weight.
            float blendSf = Mathf.SmoothStep(0.1f, 0.7f, w);
            // Mirrors the splay between the left and right hands.
            float side = arm.isLeft ? 1f : -1f;

            for (int f = 0; f < arm.squatFingers.Length; f++)
            {
                ref var sf = ref arm.squatFingers[f];
                // The animated finger pose is saved once between restores, before the first
                // override, so RestoreSquatFingers can put it back.
                if (!arm.hasSavedSquatFingers)
                {
                    if (sf.b1 != null) sf.saved1 = sf.b1.localRotation;
                    if (sf.b2 != null) sf.saved2 = sf.b2.localRotation;
                    if (sf.b3 != null) sf.saved3 = sf.b3.localRotation;
                }

                // Fingers without their first two joints are skipped, though their rotations were
                // still saved above.
                if (sf.b1 == null || sf.b2 == null) continue;
                // Indices follow BuildHandFrame's order: 0 thumb, 1 index, 2 middle, 3 ring, 4
                // pinky. Index splays one way, ring and pinky the other, and middle and thumb not
                // at all. The base curl grows in size from 0 on the thumb to 18° on the pinky.
                float splayDeg = f == 1 ? 5f : (f == 3 ? -4f : (f == 4 ? -7f : 0f));
                float splayS = splayDeg * side;
                float curlDeg = f == 0 ? 0f : (f == 1 ? -4f : (f == 2 ? -6f : (f == 3 ? -10f : (f == 4 ? -18f : 0f))));
                // Targets are built from the bind rotations rather than the animated ones, so the
                // curl shape is the same whatever pose the animation held. The slerp then moves
                // the current rotation part of the way there.
                Quaternion start = sf.bind1 * Quaternion.AngleAxis(splayS, sf.spreadAxis1)
                                           * Quaternion.AngleAxis(curlDeg, sf.curlAxis1);
                Quaternion mid = sf.bind2 * Quaternion.AngleAxis(sf.isThumb ? -4f : -10f, sf.curlAxis2);
                Quaternion tip = sf.bind3 * Quaternion.AngleAxis(sf.isThumb ? -2f : -6f, sf.curlAxis3);
                sf.b1.localRotation = Quaternion.Slerp(sf.b1.localRotation, start, blendSf);
                sf.b2.localRotation = Quaternion.Slerp(sf.b2.localRotation, mid, blendSf);
                if (sf.b3 != null)
                    sf.b3.localRotation = Quaternion.Slerp(sf.b3.localRotation, tip, blendSf);
            }

            arm.hasSavedSquatFingers = true;
        }

        /// <summary>
        /// Curls each finger's three joints so its segments settle onto the thigh surface, then
        /// lifts the base joint if the tip still ends up inside.
        /// </summary>
        private static void DrapeSquatFingers(Arm arm, Leg leg, Vector3 hipPos, float thighLen,
                                              Vector3 axisDir, float w)
        {
            // Needs the thigh bounds prepared by the current squat pass, because every call below
            // is a thigh distance query.
            if (arm.squatFingers == null || arm.squatFingers.Length == 0 || w <= 0.05f) return;

            for (int f = 0; f < arm.squatFingers.Length; f++)
            {
                ref var sf = ref arm.squatFingers[f];
                if (sf.b1 == null || sf.b2 == null) continue;

                // Degrees added this call to each joint, kept so the per-joint clamps hold across
                // iterations.
                float accCurl1Deg = 0f;
                float accCurl2Deg = 0f;
                float accCurl3Deg = 0f;
                float rDistB3Final = 0f;
                float rDistTipFinal = 0f;

                Vector3 b3Cur = default;
                Vector3 tipCur = default;
                bool rDistsLiveFinal = true;
                // Up to two passes on the base joint, each re-measuring the live pose, because
                // turning b1 moves every later segment.
                for (int stagePass = 0; stagePass < 2; stagePass++)
                {
                    Vector3 b2P = sf.b2.position;
                    SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in b2P, ref sf.lastTri2,
                            out float rDist2, out _);

                    Vector3 b3P;
                    Vector3 tipP;
                    float rDist3;
                    float rDistTip;
                    if (sf.b3 != null)
                    {
                        b3P = sf.b3.position;
                        tipP = sf.b3.TransformPoint(sf.tipLocalOnB3);
                        SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in b3P, ref sf.lastTri3,
                                out rDist3, out _);
                        SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in tipP, ref sf.lastTriTip,
                                out rDistTip, out _);
                    }
                    else
                    {
                        // Without a third joint, b2 stands for all three measuring points.
                        b3P = b2P;
                        tipP = b2P;
                        rDist3 = rDist2;
                        rDistTip = rDist2;
                    }
                    b3Cur = b3P;
                    tipCur = tipP;
                    rDistB3Final = rDist3;
                    rDistTipFinal = rDistTip;
                    rDistsLiveFinal = false;

                    // Each gap is the signed distance minus that segment's radius, so 0 means the
                    // segment's skin touches the thigh.
                    float d1 = rDist2 - sf.r2, d2 = rDist3 - sf.r3, d3 = rDistTip - sf.rTip;

                    // The lever for turning b1 is the distance to whichever point is nearest the
                    // thigh. It is floored so a short segment cannot turn a small gap into a large
                    // angle.
                    float armSpan = Mathf.Max(0.025f, Vector3.Distance(sf.b1.position, b2P));
                    if (sf.isThumb)
                    {
                        // The thumb also tests a point 55% of the way to its second joint, with a
                        // 1.55 cm radius, so a thumb whose base segment is nearest the thigh is
                        // steered by that segment.
                        Vector3 thumbStrikeP = Vector3.Lerp(sf.b1.position, b2P, 0.55f);
                        SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in thumbStrikeP, ref sf.lastTri1,
                                out float rDist1, out _);
                        float thumbMargin = rDist1 - 0.0155f;
                        if (thumbMargin < d1)
                        {
                            d1 = thumbMargin;
                            armSpan = Mathf.Max(0.018f, Vector3.Distance(sf.b1.position, thumbStrikeP));
                        }
                    }
                    if (d2 < d1) { d1 = d2; armSpan = Mathf.Max(0.042f, Vector3.Distance(sf.b1.position, b3P)); }
                    if (d3 < d1) { d1 = d3; armSpan = Mathf.Max(0.058f, Vector3.Distance(sf.b1.position, tipP)); }

                    // The gap minus 3 mm, divided by the lever, is the angle in radians that would
                    // close it. Example: a 1.3 cm gap on a 4 cm lever is 0.25 rad, or 14.3°, and
                    // the 0.8 gain at full weight gives 11.5°.
                    float targetDist = 0.003f;
                    float armReach = Mathf.SmoothStep(0.25f, 0.8f, w);
                    // Closing a gap eases in with the contact weight; backing out of the thigh
                    // goes at the full weight.
                    float raw1 = (d1 - targetDist) / armSpan * Mathf.Rad2Deg * (d1 > targetDist ? armReach : w);
                    // The accumulated base curl stays between -24° and 8° for the thumb. Other
                    // fingers have a lower limit of -18° and upper caps of 16° for index and
                    // middle, 12° for ring and 10° for pinky.
                    float curlLimit = sf.isThumb ? -24f : -18f;
                    float curlCap = sf.isThumb ? 8f : (f == 4 ? 10f : (f == 3 ? 12f : 16f));
                    float accCurlTotalDeg = Mathf.Clamp(accCurl1Deg + raw1, curlLimit, curlCap);
                    float stepCurl = accCurlTotalDeg - accCurl1Deg;
                    // A step of 0.2° or less stops the loop and leaves the pose as measured.
                    if (Mathf.Abs(stepCurl) <= 0.2f) break;

                    // Turning the base joint moves every segment after it, so the later
                    // measurements are taken again from the live pose.
                    sf.b1.localRotation = sf.b1.localRotation * Quaternion.AngleAxis(stepCurl, sf.curlAxis1);
                    accCurl1Deg = accCurlTotalDeg;
                    // Marks that the b3 and tip readings below must be taken again.
                    rDistsLiveFinal = true;
                }

                // Second stage: the middle joint closes toward the nearer of b3 and the tip, then
                // the last joint toward the tip. Both only curl one way: up to 12° for the middle
                // joint and 8° for the last, or 8° and 6° on the thumb.
                if (sf.b3 != null)
                {
                    Vector3 b3Measure;
                    Vector3 tipMeasure;
                    float rDistB3Measure;
                    float rDistTipMeasure;
                    // If the base joint did not move after the last reading, those readings are
                    // reused instead of queried again.
                    if (rDistsLiveFinal)
                    {
                        b3Measure = sf.b3.position;
                        tipMeasure = sf.b3.TransformPoint(sf.tipLocalOnB3);
                        SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in b3Measure, ref sf.lastTri3,
                                out rDistB3Measure, out _);
                        SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in tipMeasure, ref sf.lastTriTip,
                                out rDistTipMeasure, out _);
                    }
                    else
                    {
                        b3Measure = b3Cur;
                        tipMeasure = tipCur;
                        rDistB3Measure = rDistB3Final;
                        rDistTipMeasure = rDistTipFinal;
                    }

                    // The smaller gap picks the lever: b2 to b3, floored at 1.8 cm, or b2 to the
                    // tip, floored at 3.2 cm.
                    float dP1 = rDistB3Measure - sf.r3;
                    float dT0 = rDistTipMeasure - sf.rTip;
                    float d2 = dP1 < dT0 ? dP1 : dT0;
                    float refArmSpan2 = dP1 < dT0
                        ? Mathf.Max(0.018f, Vector3.Distance(sf.b2.position, b3Measure))
                        : Mathf.Max(0.032f, Vector3.Distance(sf.b2.position, tipMeasure));
                    float armReach2 = Mathf.SmoothStep(0.25f, 0.8f, w);
                    float rawCurl2 = (d2 - 0.003f) / refArmSpan2 * Mathf.Rad2Deg * armReach2;
                    float accCurl2Total = Mathf.Clamp(accCurl2Deg + rawCurl2, 0f,
                        sf.isThumb ? 8f : 12f);
                    float stepCurl2 = accCurl2Total - accCurl2Deg;
                    bool midMoved = false;
                    if (Mathf.Abs(stepCurl2) > 0.2f)
                    {
                        sf.b2.localRotation = sf.b2.localRotation * Quaternion.AngleAxis(stepCurl2, sf.curlAxis2);
                        accCurl2Deg = accCurl2Total;
                        midMoved = true;
                    }
                    // Turning b2 moves the tip, so the tip is measured again before the last joint
                    // turns.
                    if (midMoved)
                    {
                        tipMeasure = sf.b3.TransformPoint(sf.tipLocalOnB3);
                        SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in tipMeasure, ref sf.lastTriTip,
                                out rDistTipMeasure, out _);
                    }

                    float dT1 = rDistTipMeasure - sf.rTip;
                    float rawCurl3 = (dT1 - 0.003f) / Mathf.Max(0.014f, Vector3.Distance(sf.b3.position, tipMeasure))
                                     * Mathf.Rad2Deg * armReach2;
                    float accCurl3Total = Mathf.Clamp(accCurl3Deg + rawCurl3, 0f, sf.isThumb ? 6f : 8f);
                    float stepCurl3 = accCurl3Total - accCurl3Deg;
                    bool tipMoved = false;
                    if (Mathf.Abs(stepCurl3) > 0.2f)
                    {
                        sf.b3.localRotation = sf.b3.localRotation * Quaternion.AngleAxis(stepCurl3, sf.curlAxis3);
                        accCurl3Deg = accCurl3Total;
                        tipMoved = true;
                    }
                    if (tipMoved)
                    {
                        tipMeasure = sf.b3.TransformPoint(sf.tipLocalOnB3);
                        SignedDistToThighMesh(leg, hipPos, thighLen, axisDir, in tipMeasure, ref sf.lastTriTip,
                                out rDistTipMeasure, out _);
                    }

                    // The tip's gap after both stages decides whether the base joint must back
                    // off.
                    dT1 = rDistTipMeasure - sf.rTip;
                    if (dT1 < 0.001f) // tip still inside: lift the base joint back out
                    {
                        // The kick is the tip's depth over the b1-to-tip lever, at least 5.5 cm,
                        // clamped to -20°..0 and scaled by weight. It therefore only turns the
                        // base opposite to a positive curl.
                        float rawKick = Mathf.Clamp(
                            (dT1 - 0.003f) / Mathf.Max(0.055f, Vector3.Distance(sf.b1.position, tipMeasure)) * Mathf.Rad2Deg, -20f, 0f)
                            * w;
                        if (Mathf.Abs(rawKick) > 0.2f)
                        {
                            sf.b1.localRotation = sf.b1.localRotation * Quaternion.AngleAxis(rawKick, sf.curlAxis1);
                        }
                    }
                }
            }
        }

        private void SolveSquatHandOnThigh(Arm arm, Leg leg, float w)
        {
            // Needs at least one thigh triangle.
            if (leg.thighTris == null || leg.thighTris.Length < 3) return;

            Vector3[] tPts = leg.thighProbeWorld;
            int B = leg.thighSurface.probes.Length;
            // Thigh probe positions are refreshed from the current skinned pose before any bounds
            // or query use them. B is the point count for the top sampling.
            EvaluatePartProbesWorld(leg.thighSurface, tPts);

            Vector3 forwardFlat = Flat(root.forward);
            // Cross(up, forward) is the character's flat right. The left arm negates it, so
            // outward always points away from the body on that arm's side.
            Vector3 outwardFlat = Vector3.Cross(Vector3.up, forwardFlat).normalized;
            Vector3 outward = arm.isLeft ? -outwardFlat : outwardFlat;
            // Distances and the thigh frame are measured from the thigh bone's origin toward the
            // next leg bone.
            Vector3 thighBone = leg.upper.position;
            Vector3 thighDelta = leg.lower.position - thighBone;
            float thighLen = thighDelta.magnitude;
            // A collapsed thigh gives no axis, so the arm keeps its SolveArm pose.
            if (thighLen < 0.0001f) return;

            Vector3 axisDir = thighDelta / thighLen;
            float depth = squatDepth;
            // The contact frame's up turns from forward toward the world up as the squat deepens.
            Vector3 flatContact = (forwardFlat * 0.98f + outward * 0.16f).normalized;
            // At depth 0 the contact up is almost the character's forward, turned slightly
            // outward; at depth 1 it is almost world up. The blend is projected off the thigh axis
            // so it is perpendicular to it.
            Vector3 topRayHint = (Vector3.up + outward * 0.04f).normalized;
            Vector3 upPerp = Vector3.ProjectOnPlane(Vector3.Slerp(flatContact, topRayHint, depth), axisDir);
            // Fallback for when the blend runs along the thigh axis.
            if (upPerp.sqrMagnitude < 0.00001f) upPerp = Vector3.ProjectOnPlane(forwardFlat, axisDir);
            upPerp.Normalize();
            // latPerp completes an orthonormal frame with the thigh axis and upPerp, which the
            // tree's box tests rely on.
            Vector3 latPerp = Vector3.Cross(axisDir, upPerp).normalized;

            // Bounds are updated first, then the palm cache is cleared, because cached palm
            // distances belong to the previous thigh pose.
            UpdateThighTriAxialBounds(leg, thighBone, axisDir, upPerp, latPerp);
            InvalidatePalmFrameCache(arm);

            Vector3 shoulder = arm.upper.position;
            // Hand targets stay within 98.5% of the arm's length, below the default Reach of 0.995
            // that TwoBone applies.
            float maxArmReach = (arm.upperLength + arm.lowerLength) * 0.985f;
            // The palm aims 45% along the thigh when shallow and 64% when deep. On a 0.45 m thigh
            // at depth 0.5 that is 0.545·0.45 ≈ 0.245 m from the hip.
            float qAxial = Mathf.Lerp(0.45f, 0.64f, depth) * thighLen;
            float qLat = 0f;
            float probeDiskRadius = 0.042f;
            Vector3 sample;
            // The target height is the highest sampled thigh point in a 4.2 cm disk around that
            // spot.
            if (!SampleDeformedThighTopAt(tPts, B, thighBone, axisDir, upPerp, latPerp,
                                              qAxial, qLat, probeDiskRadius, out float maxUp))
                sample = thighBone + axisDir * qAxial + upPerp * (thighLen * 0.16f);
            else
                sample = thighBone + axisDir * qAxial + upPerp * maxUp;
            Vector3 palmCenterRaw = sample;
            // If the shoulder cannot reach the sample with margin, the spot slides toward the hip
            // by 1.1 times the shortfall, to no less than 24% of the thigh, and is sampled again
            // with a smaller disk. Example: being 0.06 m beyond budget moves it 0.066 m.
            float reachBudget0 = maxArmReach * 0.97f;
            float toGoal0 = (palmCenterRaw - shoulder).magnitude;
            if (toGoal0 > reachBudget0)
            {
                qAxial = Mathf.Max(0.24f * thighLen,
                    qAxial - (toGoal0 - reachBudget0) * 1.1f);
                probeDiskRadius = 0.038f;
                if (!SampleDeformedThighTopAt(tPts, B, thighBone, axisDir, upPerp, latPerp,
                                                  qAxial, qLat, probeDiskRadius, out maxUp))
                    sample = thighBone + axisDir * qAxial + upPerp * (thighLen * 0.16f);
                else
                    sample = thighBone + axisDir * qAxial + upPerp * maxUp;
                palmCenterRaw = sample;
            }

            // Tilt the palm's up with the thigh's slope along its axis.
            Vector3 slopeDir = upPerp;
            // Heights 4.5 cm either side along the axis give the slope over 9 cm; a 1.8 cm rise
            // toward the knee reads 0.2, clamped to ±0.45. Both samples must succeed, or the palm
            // stays square to upPerp.
            if (SampleDeformedThighTopAt(tPts, B, thighBone, axisDir, upPerp, latPerp,
                                             qAxial - 0.045f, qLat, 0.036f, out float maxUpAtLessAxial)
                && SampleDeformedThighTopAt(tPts, B, thighBone, axisDir, upPerp, latPerp,
                                             qAxial + 0.045f, qLat, 0.036f, out float maxUpAtMoreAxial))
            {
                float widthHeightSlope = Mathf.Clamp(
                    (maxUpAtMoreAxial - maxUpAtLessAxial) / 0.09f, -0.45f, 0.45f);
                // Tilting the contact normal back along the axis by the slope keeps it roughly
                // perpendicular to the sampled top surface.
                slopeDir = (upPerp - axisDir * widthHeightSlope).normalized;
            }

            // The fingers point along the thigh, turned 5% inward, and lie in the tilted contact
            // plane.
            Vector3 palmSideTangent = Vector3.ProjectOnPlane(axisDir - outward * 0.05f, slopeDir);
            if (palmSideTangent.sqrMagnitude < 0.00001f)
                palmSideTangent = Vector3.ProjectOnPlane(forwardFlat, slopeDir);
            palmSideTangent.Normalize();

            // This is the hand's own frame: local forward to the fingers and local up against the
            // palm. Multiplying the contact frame by its inverse gives a world rotation that sends
            // the hand's forward along palmSideTangent and its palm-down direction to -slopeDir,
            // so the palm faces into the thigh.
            Quaternion forearmAtSquat0 = Quaternion.LookRotation(arm.handFwdUnit, -arm.handPalmDownUnit);
            Quaternion palmSquat0 = Quaternion.LookRotation(palmSideTangent, slopeDir)
                                    * Quaternion.Inverse(forearmAtSquat0);
            // The wrist sits back from the palm centre by palmCenterForward along the fingers, and
            // above the surface by the palm thickness plus 1 mm.
            Vector3 wristCenterSquat0 = palmCenterRaw - palmSideTangent * arm.palmCenterForward
                                         + slopeDir * (arm.palmThickness + 0.001f);

            // A wrist target out of reach is pulled straight toward the shoulder.
            Vector3 toWristSquat = wristCenterSquat0 - shoulder;
            if (toWristSquat.magnitude > maxArmReach)
                wristCenterSquat0 = shoulder + toWristSquat.normalized * maxArmReach;

            // Elbow pole: outward, back and down, blending from the shallow to the deep squat.
            Vector3 toThighPoleShallow = (outward * 0.48f - forwardFlat * 0.74f
                                        - Vector3.up * 0.47f).normalized;
            // The deep pole points a little less outward and more downward than the shallow one,
            // and depth slerps between them.
            Vector3 toThighPoleDeep = (outward * 0.44f - forwardFlat * 0.72f
                                        - Vector3.up * 0.53f).normalized;
            Vector3 toThighPole = Vector3.Slerp(toThighPoleShallow, toThighPoleDeep, depth).normalized;

            // Local rotations from before the squat placement seed the rate limits. The world hand
            // pose is the blend source for weight w.
            Quaternion upperSquatSaved = arm.upper.localRotation;
            Quaternion foreSquatSaved = arm.lower.localRotation;
            Quaternion handSquatSaved = arm.hand.localRotation;
            Vector3 handPosSquatSaved = arm.hand.position;
            Quaternion handRotSquatSaved = arm.hand.rotation;
            // Elbow pole from the current pose, with the thigh pole as the fallback for a straight
            // arm.
            Vector3 poleSquat = Pole(arm.upper.position, arm.lower.position, arm.hand.position,
                                     arm.pole, toThighPole);
            // At weight w, the wrist, hand rotation and pole each move that far from the SolveArm
            // pose toward the squat pose, so low weights barely change the arm.
            Vector3 wristCenterSquat0Blend = Vector3.Lerp(handPosSquatSaved, wristCenterSquat0, w);
            Quaternion palmSquat0Blend = Quaternion.Slerp(handRotSquatSaved, palmSquat0, w);
            Vector3 poleSquat0Blend = Vector3.Slerp(poleSquat, toThighPole, w);
            if (poleSquat0Blend.sqrMagnitude > 1e-6f) poleSquat0Blend.Normalize();
            else poleSquat0Blend = toThighPole;
            TwoBone(arm.upper, arm.lower, arm.hand, wristCenterSquat0Blend, poleSquat0Blend,
                    arm.upperLength, arm.lowerLength);
            // The hand's world rotation is set after the IK so its parents' turns do not carry it.
            arm.hand.rotation = palmSquat0Blend;

            // Without hand probes, only the coarse placement is done.
            if (arm.part.probes.Length == 0 || arm.handProbeWorld == null) return;

            // The fingers get their base curl in both the distant and the detailed branch.
            PrepareSquatFingersBase(arm, w);

            // Beyond the detail range the palm is not measured at all. Only the per-step rotation
            // limits run, then the pass ends with the coarse pose and thighClearance keeps its
            // infinite value.
            if (viewerDistanceSq > SquatDetailMaxDistanceSq)
            {
                if (squatStepDt > 1e-5f)
                {
                    // stepScale scales the per-step limits by step time relative to 0.04 s,
                    // clamped to 0.25..2.5. At 1/60 s it is about 0.42, allowing 5.75° for the
                    // upper arm and forearm and 4.6° for the hand.
                    float cadenceStepScale = Mathf.Clamp(squatStepDt / 0.04f, 0.25f, 2.5f);
                    SeedAndClampSquatArmRotations(arm, upperSquatSaved, foreSquatSaved, handSquatSaved,
                                                  cadenceStepScale);
                    ClampSquatHandAndRecordPrev(arm, cadenceStepScale, ref palmSquat0Blend);
                }
                return;
            }

            // First full measurement: the overall minimum, the heel and knuckle minima, the thumb
            // and pinky side minima, and the outward direction at the closest probe.
            MeasurePalmToThighMesh(arm, leg, thighBone, thighLen, axisDir,
                                    out float minPalmSq0, out float minHeelSq0, out float minKnuckleSq0,
                                    out float minThumbSq0, out float minPinkySq0, out Vector3 palmOutDirSq0);

            // When heel and knuckle differ by more than 0.8 mm, the palm turns about palmYaw, the
            // axis across the palm, to even them. A 1 cm difference is 0.01/0.052 rad, about 11°,
            // clamped to ±26° and scaled by weight.
            if (minHeelSq0 < float.PositiveInfinity && minKnuckleSq0 < float.PositiveInfinity
                && Mathf.Abs(minKnuckleSq0 - minHeelSq0) > 0.0008f)
            {
                Vector3 palmYaw = Vector3.Cross(slopeDir, palmSideTangent).normalized;
                float yaw = Mathf.Clamp((minKnuckleSq0 - minHeelSq0) / 0.052f * Mathf.Rad2Deg, -26f, 26f) * w;
                if (Mathf.Abs(yaw) > 0.25f)
                {
                    palmSquat0Blend = Quaternion.AngleAxis(yaw, palmYaw) * palmSquat0Blend;
                    arm.hand.rotation = palmSquat0Blend;
                    MeasurePalmToThighMesh(arm, leg, thighBone, thighLen, axisDir,
                                    out minPalmSq0, out minHeelSq0, out minKnuckleSq0,
                                    out minThumbSq0, out minPinkySq0, out palmOutDirSq0);
                }
            }

            // A thumb/pinky difference over 1 mm rolls the palm about its finger axis. A 5 mm
            // difference gives about 5.7°, clamped to ±14°, mirrored for the left hand and scaled
            // by weight. Only the minimum is re-measured after the roll.
            if (minThumbSq0 < float.PositiveInfinity && minPinkySq0 < float.PositiveInfinity
                && Mathf.Abs(minPinkySq0 - minThumbSq0) > 0.001f)
            {
                float lateral = arm.isLeft ? 1f : -1f;
                float toe = Mathf.Clamp((minPinkySq0 - minThumbSq0) / 0.05f * Mathf.Rad2Deg, -14f, 14f)
                            * lateral * w;
                if (Mathf.Abs(toe) > 0.25f)
                {
                    palmSquat0Blend = Quaternion.AngleAxis(toe, palmSideTangent) * palmSquat0Blend;
                    arm.hand.rotation = palmSquat0Blend;
                    MeasureMinPalmOnlyToThighMesh(arm, leg, thighBone, thighLen, axisDir,
                                    out minPalmSq0, out palmOutDirSq0);
                }
            }

            // Move the wrist out of the thigh when the palm is inside, or in toward it when there
            // is a gap, until the closest palm point sits at the target distance.
            float targetSdRaw = Mathf.Lerp(0.0018f, -0.001f,
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.02f, 0.25f, depth)));
            // At most four moves; the loop stops once a move would be 0.15 mm or less, or when no
            // palm probe was measured.
            for (int iter = 0; iter < 4 && minPalmSq0 < float.PositiveInfinity; iter++)
            {
                Vector3 translateAway = (slopeDir * 0.55f + palmOutDirSq0 * 0.45f).normalized;
                float moveAway;
                // Inside the target, the wrist backs out by the full shortfall, up to 6 cm. With a
                // gap, it closes only by the gap times w², at most 4.5 cm times w. The direction
                // is 55% contact up and 45% measured outward direction.
                if (minPalmSq0 < targetSdRaw)
                    moveAway = Mathf.Clamp(targetSdRaw - minPalmSq0, 0f, 0.06f);
                else
                    moveAway = Mathf.Clamp((targetSdRaw - minPalmSq0) * (w * w),
                                            -0.045f * w, 0f);
                if (Mathf.Abs(moveAway) <= 0.00015f) break;

                // Reach is clamped after each move, then the arm is re-solved with the same pole
                // and palm rotation and the palm is re-measured.
                wristCenterSquat0Blend += translateAway * moveAway;
                Vector3 toAfter = wristCenterSquat0Blend - shoulder;
                if (toAfter.magnitude > maxArmReach)
                    wristCenterSquat0Blend = shoulder + toAfter.normalized * maxArmReach;

                TwoBone(arm.upper, arm.lower, arm.hand, wristCenterSquat0Blend, poleSquat0Blend,
                        arm.upperLength, arm.lowerLength);
                arm.hand.rotation = palmSquat0Blend;
                MeasureMinPalmOnlyToThighMesh(arm, leg, thighBone, thighLen, axisDir,
                                    out minPalmSq0, out palmOutDirSq0);
            }

            // The rate limits run only with a positive step time.
            if (squatStepDt > 1e-5f)
            {
                if (cutToDetailThisFrame)
                {
                    // Back in detail range: record the settled pose as the previous one without clamping.
                    arm.prevUpperLocalRot = arm.upper.localRotation; arm.hasPrevUpperRot = true;
                    arm.prevForeLocalRot = arm.lower.localRotation; arm.hasPrevForeRot = true;
                    arm.prevHandLocalRot = arm.hand.localRotation; arm.hasPrevHandRot = true;
                }
                else
                {
                    float stepScale = Mathf.Clamp(squatStepDt / 0.04f, 0.25f, 2.5f);
                    // When the upper arm or forearm was clamped, the palm may have moved into the
                    // thigh, so it is re-measured. If it is more than 1.5 mm inside, the wrist is
                    // pushed out along the contact direction by the depth plus 1 mm.
                    if (SeedAndClampSquatArmRotations(arm, upperSquatSaved, foreSquatSaved, handSquatSaved,
                                                      stepScale))
                    {
                        MeasureMinPalmOnlyToThighMesh(arm, leg, thighBone, thighLen, axisDir,
                                    out minPalmSq0, out palmOutDirSq0);
                        if (minPalmSq0 < -0.0015f)
                        {
                            Vector3 wristAfterWarmPush = arm.hand.position + palmOutDirSq0 * (-minPalmSq0 + 0.001f);
                            Vector3 wristPushReach = wristAfterWarmPush - shoulder;
                            if (wristPushReach.magnitude > maxArmReach)
                                wristAfterWarmPush = shoulder + wristPushReach.normalized * maxArmReach;
                            TwoBone(arm.upper, arm.lower, arm.hand, wristAfterWarmPush, poleSquat0Blend,
                                    arm.upperLength, arm.lowerLength);
                            arm.hand.rotation = palmSquat0Blend;
                            MeasureMinPalmOnlyToThighMesh(arm, leg, thighBone, thighLen, axisDir,
                                    out minPalmSq0, out palmOutDirSq0);
                        }
                    }
                    // The same check runs after the hand clamp. When it pushes, the previous
                    // rotations are overwritten with the pushed pose, so the next step's limits
                    // start from where the arm actually ended.
                    if (ClampSquatHandAndRecordPrev(arm, stepScale, ref palmSquat0Blend))
                    {
                        MeasureMinPalmOnlyToThighMesh(arm, leg, thighBone, thighLen, axisDir,
                                    out minPalmSq0, out palmOutDirSq0);
                        if (minPalmSq0 < -0.0015f)
                        {
                            Vector3 wristAfterHandPush = arm.hand.position + palmOutDirSq0 * (-minPalmSq0 + 0.001f);
                            Vector3 wristHandPushReach = wristAfterHandPush - shoulder;
                            if (wristHandPushReach.magnitude > maxArmReach)
                                wristAfterHandPush = shoulder + wristHandPushReach.normalized * maxArmReach;
                            TwoBone(arm.upper, arm.lower, arm.hand, wristAfterHandPush, poleSquat0Blend,
                                    arm.upperLength, arm.lowerLength);
                            arm.hand.rotation = palmSquat0Blend;
                            arm.prevUpperLocalRot = arm.upper.localRotation;
                            arm.prevForeLocalRot = arm.lower.localRotation;
                            arm.prevHandLocalRot = arm.hand.localRotation;
                            MeasureMinPalmOnlyToThighMesh(arm, leg, thighBone, thighLen, axisDir,
                                    out minPalmSq0, out palmOutDirSq0);
                        }
                    }
                }
            }

            // Fingers drape after the palm has settled, because their distances depend on the
            // final hand pose.
            DrapeSquatFingers(arm, leg, thighBone, thighLen, axisDir, w);

            MeasureMinPalmOnlyToThighMesh(arm, leg, thighBone, thighLen, axisDir,
                                    out minPalmSq0, out palmOutDirSq0);
            // In a deep squat, a small gap of 0.5 mm to 1.5 cm is closed by up to 8 mm more,
            // scaled by weight.
            if (depth > 0.4f && minPalmSq0 > 0.0005f && minPalmSq0 < 0.015f)
            {
                float extraPush = Mathf.Clamp((targetSdRaw - minPalmSq0) * w, -0.008f, 0.0f);
                Vector3 wristExtra = arm.hand.position + (slopeDir * 0.55f + palmOutDirSq0 * 0.45f).normalized * extraPush;
                Vector3 wristExtraReach = wristExtra - shoulder;
                if (wristExtraReach.magnitude > maxArmReach)
                    wristExtra = shoulder + wristExtraReach.normalized * maxArmReach;
                TwoBone(arm.upper, arm.lower, arm.hand, wristExtra, poleSquat0Blend,
                        arm.upperLength, arm.lowerLength);
                arm.hand.rotation = palmSquat0Blend;
                arm.prevUpperLocalRot = arm.upper.localRotation;
                arm.prevForeLocalRot = arm.lower.localRotation;
                MeasureMinPalmOnlyToThighMesh(arm, leg, thighBone, thighLen, axisDir,
                                    out minPalmSq0, out palmOutDirSq0);
            }

            // Published as the arm's thigh clearance; it stays infinite when the distant branch
            // returned early.
            arm.thighClearance = minPalmSq0;
        }

        /// <summary>
        /// Limits how far the upper arm and forearm may turn per squat step; the first step seeds
        /// the previous pose from the given local rotations.
        /// </summary>
        private static bool SeedAndClampSquatArmRotations(
            Arm arm, Quaternion preUpperLocal, Quaternion preForeLocal, Quaternion preHandLocal,
            float stepScale)
        {
            // On the first step, the history is seeded from the pose before the squat placement,
            // so the first step is limited relative to the animated arm.
            if (!arm.hasPrevUpperRot) { arm.prevUpperLocalRot = preUpperLocal; arm.hasPrevUpperRot = true; }
            if (!arm.hasPrevForeRot)  { arm.prevForeLocalRot = preForeLocal;  arm.hasPrevForeRot = true; }
            if (!arm.hasPrevHandRot)  { arm.prevHandLocalRot = preHandLocal;  arm.hasPrevHandRot = true; }

            // 13.8° per 0.04 s step, scaled by stepScale.
            float armMaxPerSquatStepDeg = 13.8f * stepScale;
            bool clamped = false;
            if (arm.hasPrevUpperRot
                && Quaternion.Angle(arm.prevUpperLocalRot, arm.upper.localRotation) > armMaxPerSquatStepDeg)
            {
                // Clamping a parent bone would turn the hand with it, so the hand's world rotation
                // is put back.
                Quaternion handRotBefore = arm.hand.rotation;
                arm.upper.localRotation = Quaternion.RotateTowards(
                    arm.prevUpperLocalRot, arm.upper.localRotation, armMaxPerSquatStepDeg);
                arm.hand.rotation = handRotBefore;
                clamped = true;
            }
            if (arm.hasPrevForeRot
                && Quaternion.Angle(arm.prevForeLocalRot, arm.lower.localRotation) > armMaxPerSquatStepDeg)
            {
                Quaternion handRotBefore = arm.hand.rotation;
                arm.lower.localRotation = Quaternion.RotateTowards(
                    arm.prevForeLocalRot, arm.lower.localRotation, armMaxPerSquatStepDeg);
                arm.hand.rotation = handRotBefore;
                clamped = true;
            }
            // True when either joint was limited, which tells the caller to re-measure the palm.
            return clamped;
        }

        private static bool ClampSquatHandAndRecordPrev(Arm arm, float stepScale, ref Quaternion handRot)
        {
            // Limits the hand to 11° per 0.04 s step from its previous local rotation. handRot is
            // updated so later re-placements reuse the clamped orientation.
            float handMaxPerSquatStepDeg = 11f * stepScale;
            bool clamped = false;
            if (arm.hasPrevHandRot
                && Quaternion.Angle(arm.prevHandLocalRot, arm.hand.localRotation) > handMaxPerSquatStepDeg)
            {
                arm.hand.localRotation = Quaternion.RotateTowards(
                    arm.prevHandLocalRot, arm.hand.localRotation, handMaxPerSquatStepDeg);
                handRot = arm.hand.rotation;
                clamped = true;
            }
            // All three previous rotations are recorded on every call, clamped or not, so the next
            // step is limited against this step's result.
            arm.prevUpperLocalRot = arm.upper.localRotation; arm.hasPrevUpperRot = true;
            arm.prevForeLocalRot = arm.lower.localRotation;  arm.hasPrevForeRot = true;
            arm.prevHandLocalRot = arm.hand.localRotation;   arm.hasPrevHandRot = true;
            return clamped;
        }

        /// <summary>
        /// Collects the thigh surface triangles (dominantly weighted to the thigh or shin, centroid
        /// between 12% and 110% along the thigh) as probes for the hand-on-thigh solve, and builds
        /// the BVH over them.
        /// </summary>
        private static void BuildThighSurfacePart(Leg leg, List<SkinnedMeshRenderer> skins)
        {
            // Positions along the thigh are fractions of the vector from leg.upper to leg.lower,
            // measured from leg.upper. The floor on axisSq avoids dividing by zero for a collapsed
            // bone.
            Vector3 shin = leg.upper.position;
            Vector3 axis = leg.lower.position - shin;
            float axisSq = Mathf.Max(0.000001f, axis.sqrMagnitude);

            var probes = new List<Probe>();
            var triList = new List<int>();
            var share = new List<(int index, float weight)>(4);

            foreach (SkinnedMeshRenderer skin in skins)
            {
                Mesh mesh = skin.sharedMesh;
                if (mesh == null)
                    continue;
                Vector3[] vertices = mesh.vertices;
                BoneWeight[] weights = mesh.boneWeights;
                Matrix4x4[] bind = mesh.bindposes;
                Transform[] bones = skin.bones;
                // Maps a mesh vertex index to its probe index, per skin, so triangles sharing a
                // vertex share one probe.
                var vertRemap = new Dictionary<int, int>();

                // Creates a probe from a vertex's bone weights above 0.0001 whose bones are
                // present, normalised to sum 1, each with the vertex placed in that bone's bind
                // space. Returns -1 when no bone qualifies.
                int GetOrAddVertex(int vi)
                {
                    if (vertRemap.TryGetValue(vi, out int existing))
                        return existing;
                    BoneWeight bw = weights[vi];
                    share.Clear();
                    AddW(bw.boneIndex0, bw.weight0);
                    AddW(bw.boneIndex1, bw.weight1);
                    AddW(bw.boneIndex2, bw.weight2);
                    AddW(bw.boneIndex3, bw.weight3);
                    if (share.Count == 0)
                        return -1;
                    float total = 0f;
                    foreach (var entry in share)
                        total += entry.weight;
                    var b = new Transform[share.Count];
                    var l = new Vector3[share.Count];
                    var wgt = new float[share.Count];
                    Vector3 vert = vertices[vi];
                    for (int s = 0; s < share.Count; s++)
                    {
                        b[s] = bones[share[s].index];
                        l[s] = bind[share[s].index].MultiplyPoint3x4(vert);
                        wgt[s] = share[s].weight / total;
                    }
                    var probe = new Probe(b, l, wgt);
                    int idx = probes.Count;
                    probes.Add(probe);
                    vertRemap[vi] = idx;
                    return idx;
                }

                void AddW(int bi, float w)
                {
                    if (w > 0.0001f && bi >= 0 && bi < bones.Length && bones[bi] != null)
                        share.Add((bi, w));
                }

                int[] triangles = mesh.triangles;
                // Meshes without per-vertex weights or triangles are skipped.
                if (weights.Length != vertices.Length || triangles == null
                                                       || triangles.Length < 3)
                    continue;

                // Marks which skin bone slots are the thigh or shin bone. A skin with neither
                // contributes nothing.
                bool[] onThigh = new bool[bones.Length];
                bool any = false;
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == leg.upper || bones[i] == leg.lower)
                    {
                        onThigh[i] = true;
                        any = true;
                    }
                }
                if (!any)
                    continue;

                // A vertex touches the thigh when its heaviest bone is one of those two; in a tie,
                // the earlier weight slot wins.
                var touches = new bool[vertices.Length];
                bool anyTouch = false;
                for (int i = 0; i < vertices.Length; i++)
                {
                    BoneWeight bw = weights[i];
                    int dominant = bw.boneIndex0;
                    float best = bw.weight0;
                    if (bw.weight1 > best) { dominant = bw.boneIndex1; best = bw.weight1; }
                    if (bw.weight2 > best) { dominant = bw.boneIndex2; best = bw.weight2; }
                    if (bw.weight3 > best) { dominant = bw.boneIndex3; best = bw.weight3; }
                    if (dominant < 0 || dominant >= onThigh.Length || !onThigh[dominant])
                        continue;
                    touches[i] = true;
                    anyTouch = true;
                }
                if (!anyTouch)
                    continue;

                // Centroids come from the mesh's stored vertices placed by the renderer's
                // transform, not from the skinned pose.
                Matrix4x4 localToWorld = skin.transform.localToWorldMatrix;
                for (int t = 0; t + 2 < triangles.Length; t += 3)
                {
                    int i0 = triangles[t], i1 = triangles[t + 1], i2 = triangles[t + 2];
                    if (!touches[i0] && !touches[i1] && !touches[i2])
                        continue;
                    Vector3 center = (vertices[i0] + vertices[i1] + vertices[i2]) * (1f / 3f);
                    // along is 0 at leg.upper and 1 at leg.lower. A triangle touching the thigh is
                    // kept when its centroid lies between 0.12 and 1.1 of that span.
                    float along = Vector3.Dot(localToWorld.MultiplyPoint3x4(center) - shin, axis) / axisSq;
                    if (along < 0.12f || along > 1.1f)
                        continue;
                    int k0 = GetOrAddVertex(i0), k1 = GetOrAddVertex(i1), k2 = GetOrAddVertex(i2);
                    // A triangle with any vertex lacking usable weights is dropped.
                    if (k0 < 0 || k1 < 0 || k2 < 0)
                        continue;
                    triList.Add(k0); triList.Add(k1); triList.Add(k2);
                }
            }

            // When nothing qualifies no surface is built: leg.thighSurface stays null, and Solve
            // never tries the squat pass for this leg.
            if (probes.Count == 0 || triList.Count < 3)
                return;

            // The thigh part uses HandZone and no margin; the squat pass uses only its probe
            // positions.
            leg.thighSurface = new Part(leg.upper.name + "_thigh", probes.ToArray(), HandZone, 0f);
            leg.thighProbeWorld = new Vector3[leg.thighSurface.probes.Length];
            leg.thighTris = triList.ToArray();
            // Positions are evaluated in the current pose and the tree is built over them. Later
            // frames refresh only its bounds, not its shape.
            EvaluatePartProbesWorld(leg.thighSurface, leg.thighProbeWorld);
            BuildThighBvh(leg, leg.thighProbeWorld);
        }

        private static SquatFingerChain BindSquatFinger(
            Transform b1, Transform b2, Transform b3, Vector3 palmDownWorld, bool isThumb)
        {
            // Segment radii are fixed per finger type, thicker for thumbs. Warm-start slots begin
            // at -1 for no seed, and the bind rotations are the local rotations at build time.
            var f = new SquatFingerChain
            {
                b1 = b1,
                b2 = b2,
                b3 = b3,
                bind1 = b1 != null ? b1.localRotation : Quaternion.identity,
                bind2 = b2 != null ? b2.localRotation : Quaternion.identity,
                bind3 = b3 != null ? b3.localRotation : Quaternion.identity,
                isThumb = isThumb,
                r2 = isThumb ? 0.0135f : 0.0102f,
                r3 = isThumb ? 0.0102f : 0.009f,
                rTip = isThumb ? 0.0088f : 0.0076f,
                lastTri1 = -1, lastTri2 = -1, lastTri3 = -1, lastTriTip = -1
            };
            // Without the first two joints no axes are computed, and both finger solvers skip the
            // chain.
            if (b1 == null || b2 == null)
                return f;

            // Segment directions run from joint to joint, falling back on world forward or the
            // previous segment when joints coincide.
            Vector3 d0 = b2.position - b1.position;
            d0 = d0.sqrMagnitude > 1e-7f ? d0.normalized : Vector3.forward;
            Vector3 d1 = b3 != null && (b3.position - b2.position).sqrMagnitude > 1e-7f
                ? (b3.position - b2.position).normalized : d0;
            // The curl axis is perpendicular to the segment and to the palm-down direction, so
            // turning about it moves the segment toward or away from the palm side. It is stored
            // in each bone's local space so it turns with the bone.
            Vector3 n0 = Vector3.Cross(d0, palmDownWorld);
            n0 = n0.sqrMagnitude > 1e-6f ? n0.normalized : Vector3.right;
            Vector3 n1 = Vector3.Cross(d1, palmDownWorld);
            n1 = n1.sqrMagnitude > 1e-6f ? n1.normalized : n0;
            f.curlAxis1 = (Quaternion.Inverse(b1.rotation) * n0).normalized;
            f.curlAxis2 = (Quaternion.Inverse(b2.rotation) * n1).normalized;
            f.curlAxis3 = b3 != null
                ? (Quaternion.Inverse(b3.rotation) * n1).normalized
                : f.curlAxis2;
            // Splay turns about the palm-down direction, expressed in b1's local space.
            f.spreadAxis1 = (Quaternion.Inverse(b1.rotation) * palmDownWorld).normalized;

            if (b3 != null)
            {
                // The fingertip is placed past b3 along the last segment, at 85% of the b2-b3
                // length kept between 1.2 and 3.2 cm; a 2.5 cm segment gives about 2.1 cm.
                float tipLenM = Mathf.Clamp(Vector3.Distance(b2.position, b3.position) * 0.85f,
                    0.012f, 0.032f);
                Vector3 tipWorld = b3.position + d1 * tipLenM;
                f.tipLocalOnB3 = b3.InverseTransformPoint(tipWorld);
            }
            return f;
        }

        /// <summary>
        /// Builds the palm frame of a Mixamo hand from HandMiddle1, HandIndex1 and HandPinky1: forward,
        /// palm-down and across, plus palm, thenar and finger data for the hand-on-thigh solve.
        /// </summary>
        private static void BuildHandFrame(
            Arm arm, bool isLeft, List<SkinnedMeshRenderer> skins,
            Dictionary<string, Transform> bones, string side, Transform root)
        {
            // Looks up a bone on this side by its prefixed name, returning null when it is absent.
            Transform Maybe(string suffix) =>
                bones.TryGetValue("mixamorig:" + side + suffix, out Transform b) ? b : null;
            Transform middle1 = Maybe("HandMiddle1");
            Transform index1 = Maybe("HandIndex1");
            Transform pinky1 = Maybe("HandPinky1");
            arm.isLeft = isLeft;
            arm.handProbeWorld = new Vector3[arm.part.probes.Length];
            // Palm probes are vertices whose heaviest bone is the hand itself, on a 3 mm grid,
            // with the same zone and margin as the hand part.
            Probe[] palmProbes = ProbesOf(skins, t => t == arm.hand, 0.003f);
            if (palmProbes.Length != 0)
            {
                arm.palmPart = new Part(arm.hand.name + "_palm", palmProbes, HandZone, HandMargin);
                arm.palmProbeWorld = new Vector3[palmProbes.Length];
                arm.palmProbeAlong = new float[palmProbes.Length];
                arm.palmProbeSide = new float[palmProbes.Length];
            }
            Transform thumb1 = Maybe("HandThumb1");
            if (thumb1 != null)
            {
                // Thumb-base probes on a 4 mm grid, each with its own warm-start slot starting at
                // -1.
                Probe[] tProbes = ProbesOf(skins, t => t == thumb1, 0.004f);
                if (tProbes.Length != 0)
                {
                    arm.thenarPart = new Part(arm.hand.name + "_thenar", tProbes, HandZone, HandMargin);
                    arm.thenarProbeWorld = new Vector3[tProbes.Length];
                    arm.thenarLastTri = new int[tProbes.Length];
                    for (int k = 0; k < arm.thenarLastTri.Length; k++)
                        arm.thenarLastTri[k] = -1;
                }
            }
            // The directions below are expressed in the hand's local space, so they stay valid as
            // the hand turns.
            Quaternion inverseToWrist = Quaternion.Inverse(arm.hand.rotation);
            Vector3 fwd;
            // Forward runs from the wrist to the middle finger's first joint. Without that joint
            // it is the mean offset of the hand probes, and without those it is local forward.
            if (middle1 != null && (middle1.position - arm.hand.position).sqrMagnitude > 1e-6f)
            {
                fwd = (inverseToWrist * (middle1.position - arm.hand.position)).normalized;
            }
            else if (arm.part.probes.Length != 0)
            {
                Vector3 acc = Vector3.zero;
                for (int i = 0; i < arm.part.probes.Length; i++)
                    acc += inverseToWrist * (arm.part.probes[i].World - arm.hand.position);
                fwd = acc.sqrMagnitude > 1e-6f ? acc.normalized : Vector3.forward;
            }
            else
            {
                fwd = Vector3.forward;
            }

            Vector3 palmDown;
            // Palm-down is perpendicular to forward and to the index-to-pinky line, with its sign
            // flipped for the left hand, and projected to be exactly perpendicular to forward.
            if (index1 != null && pinky1 != null && (index1.position - pinky1.position).sqrMagnitude > 1e-6f)
            {
                Vector3 acrossFace = (inverseToWrist * (index1.position - pinky1.position)).normalized;
                Vector3 rect = isLeft ? -Vector3.Cross(fwd, acrossFace) : Vector3.Cross(fwd, acrossFace);
                palmDown = Vector3.ProjectOnPlane(rect, fwd);
                palmDown = palmDown.sqrMagnitude > 1e-6f ? palmDown.normalized : Vector3.down;
            }
            else
            {
                // Without those joints, the root's down direction in hand space is used, projected
                // off forward.
                palmDown = Vector3.ProjectOnPlane(inverseToWrist * -root.up, fwd);
                palmDown = palmDown.sqrMagnitude > 1e-6f ? palmDown.normalized : Vector3.down;
            }

            // Across runs from pinky to index, or otherwise follows the cross of palm-down and
            // forward with a sign for the side.
            Vector3 across = index1 != null && pinky1 != null
                                            && (index1.position - pinky1.position).sqrMagnitude > 1e-6f
                ? (inverseToWrist * (index1.position - pinky1.position)).normalized
                : Vector3.Cross(palmDown, fwd).normalized * (isLeft ? 1f : -1f);

            Probe[] palmProbesForFrame = arm.palmPart != null ? arm.palmPart.probes : arm.part.probes;
            float maxAlong = 0f;
            float maxSide = 0f;
            for (int i = 0; i < palmProbesForFrame.Length; i++)
            {
                // Each palm probe's offset along forward, palm-down and across is recorded for the
                // heel/knuckle and thumb/pinky splits.
                Vector3 inG = inverseToWrist * (palmProbesForFrame[i].World - arm.hand.position);
                float along = Vector3.Dot(inG, fwd);
                float down = Vector3.Dot(inG, palmDown);
                float cross = Vector3.Dot(inG, across);
                if (arm.palmProbeAlong != null && i < arm.palmProbeAlong.Length)
                    arm.palmProbeAlong[i] = along;
                if (arm.palmProbeSide != null && i < arm.palmProbeSide.Length)
                    arm.palmProbeSide[i] = cross;
                if (along > maxAlong)
                    maxAlong = along;
                // maxSide is the largest palm-down offset among probes between HandMargin and 9.5
                // cm forward; it becomes the palm thickness.
                if (along >= HandMargin && along <= 0.095f && down > maxSide)
                    maxSide = down;
            }
            // Builds the active probe list now, from the along values just written.
            EnsureActivePalmProbes(arm, arm.palmPart ?? arm.part, arm.palmProbeAlong);
            arm.handFwdUnit = fwd;
            arm.handPalmDownUnit = palmDown;
            // The palm centre sits at 52% of the farthest probe's reach, or 4.8 cm when that reach
            // is under 4 cm, always within 3.8..6.8 cm; a 10 cm reach gives 5.2 cm. Thickness is
            // maxSide when above 8 mm and 1.6 cm otherwise, within 1.2..2.6 cm.
            arm.palmCenterForward =
                Mathf.Clamp(maxAlong > 0.04f ? maxAlong * 0.52f : 0.048f, 0.038f, 0.068f);
            arm.palmThickness = Mathf.Clamp(maxSide > 0.008f ? maxSide : 0.016f, 0.012f, 0.026f);

            // Finger curl axes are built from the palm-down direction in world space, at the
            // current pose.
            Vector3 palmDownWorld = (arm.hand.rotation * palmDown).normalized;
            // This order fixes the per-index angles in PrepareSquatFingersBase and the curl caps
            // in DrapeSquatFingers.
            arm.squatFingers = new[]
            {
                BindSquatFinger(Maybe("HandThumb1"), Maybe("HandThumb2"), Maybe("HandThumb3"),
                    palmDownWorld, isThumb: true),
                BindSquatFinger(Maybe("HandIndex1"), Maybe("HandIndex2"), Maybe("HandIndex3"),
                    palmDownWorld, isThumb: false),
                BindSquatFinger(Maybe("HandMiddle1"), Maybe("HandMiddle2"), Maybe("HandMiddle3"),
                    palmDownWorld, isThumb: false),
                BindSquatFinger(Maybe("HandRing1"), Maybe("HandRing2"), Maybe("HandRing3"),
                    palmDownWorld, isThumb: false),
                BindSquatFinger(Maybe("HandPinky1"), Maybe("HandPinky2"), Maybe("HandPinky3"),
                    palmDownWorld, isThumb: false)
            };

            // Solve runs the squat pass only for arms that got this far.
            arm.hasHandFrame = true;
        }

        /// <summary>
        /// Pushes a hand out of the thighs it is sinking into, modelling each thigh as a tapered
        /// cylinder. <paramref name="dt"/> 0 solves statically; otherwise the push eases in and out.
        /// </summary>
        private void SolveArmThighClearance(Arm arm, float dt)
        {
            // Nothing to push against without legs or hand probes.
            if (legs.Length == 0 || arm.part.probes.Length == 0)
                return;

            // The flat side axis from root.right decides which way is outward for this arm: toward
            // the side of the hips its shoulder is on.
            Vector3 side = root != null ? Vector3.ProjectOnPlane(root.right, Vector3.up).normalized : Vector3.right;
            if (side.sqrMagnitude < 0.0001f)
                side = Vector3.right;
            Vector3 sideFor = Vector3.Dot(arm.upper.position - hips.position, side) >= 0f ? side : -side;

            float depth = 0f;
            Vector3 push = Vector3.zero;
            foreach (Leg thigh in legs)
            {
                if (thigh.upper == null || thigh.lower == null)
                    continue;
                Vector3 a = thigh.upper.position;
                Vector3 axis = thigh.lower.position - a;
                float axisSq = axis.sqrMagnitude;
                if (axisSq < 1e-4f)
                    continue;
                // Thigh size comes from the thigh bone's length, at least 0.25 m.
                float thickness = Mathf.Max(0.25f, thigh.upperLength);
                // The hand origin is checked too, as well as every hand probe.
                int probeCount = arm.part.probes.Length;
                // Index -1 stands for the hand transform's origin, which is tested along with
                // every probe.
                for (int i = -1; i < probeCount; i++)
                {
                    Vector3 pW = i < 0 ? arm.hand.position : arm.part.probes[i].World;
                    float along = Vector3.Dot(pW - a, axis) / axisSq;
                    // The push acts only between about 8% and 98% along the thigh: it ramps up
                    // from 0.08 to 0.16 and down from 0.9 to 0.98.
                    float band = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ThighPushRise, 0.16f, along))
                                 * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.98f, 0.9f, along));
                    if (band <= 1e-4f)
                        continue;
                    // The axis point is clamped to 10..96% of the thigh. The radius tapers from
                    // 22% to 17.2% of thickness, plus 2.4 cm; for a 0.45 m thigh at the middle
                    // that is 0.45·0.196 + 0.024 ≈ 0.112 m.
                    float fraction = Mathf.Clamp(along, 0.1f, 0.96f);
                    Vector3 axisPoint = a + axis * fraction;
                    // Thighs taper toward the knee.
                    float rPad = thickness * Mathf.Lerp(0.22f, 0.172f, fraction) + 0.024f;
                    Vector3 axisToProbe = pW - axisPoint;
                    float radial = axisToProbe.magnitude;
                    float gap = radial - rPad;
                    // Probes 2.5 cm or more outside the radius are ignored.
                    if (gap >= 0.025f)
                        continue;
                    // Soft with a 2.5 cm zone turns the gap into a lift, so the push begins gently
                    // before contact; the band scales it near the ends.
                    float dist = (Soft(gap, 0.025f) - gap) * band;
                    // Only the deepest probe over both thighs sets the push and its direction.
                    if (dist <= depth)
                        continue;
                    depth = dist;
                    Vector3 radialDir = radial > 1e-4f ? axisToProbe / radial : (Vector3.up * 0.7f + sideFor * 0.7f).normalized;
                    // The push leans away from the thigh axis, upward and outward. A probe on the
                    // axis uses a fixed up-and-out direction.
                    Vector3 pushDir = radialDir + Vector3.up * 0.65f + sideFor * 0.5f;
                    push = pushDir.sqrMagnitude > 1e-6f ? pushDir.normalized : Vector3.up;
                }
            }

            // The target overshoots the measured depth by up to 4 mm.
            Vector3 target = depth > 1e-5f
                ? push * (depth + Mathf.Min(depth, 0.004f))
                : Vector3.zero;

            // A zero step time applies the push at once and clears its velocity.
            if (dt <= 1e-5f)
            {
                arm.thighPush = target;
                arm.thighPushVelocity = Vector3.zero;
            }
            else
            {
                // A growing push uses the faster time and a shrinking one the slower.
                bool rising = target.sqrMagnitude >= arm.thighPush.sqrMagnitude;
                arm.thighPush = Vector3.SmoothDamp(arm.thighPush, target, ref arm.thighPushVelocity,
                    rising ? ThighPushRise : ThighPushFall, float.PositiveInfinity, dt);
            }

            // A negligible push leaves the arm untouched.
            if (arm.thighPush.sqrMagnitude < 1e-10f)
                return;

            Quaternion rotation = arm.hand.rotation;
            Vector3 wrist = arm.hand.position + arm.thighPush;
            // The elbow pole falls back on the outward side mixed with world backward.
            Vector3 pole = Pole(arm.upper.position, arm.lower.position, arm.hand.position,
                arm.pole, sideFor - Vector3.forward * 0.4f);
            TwoBone(arm.upper, arm.lower, arm.hand, wrist, pole, arm.upperLength, arm.lowerLength);
            // The hand's world rotation is restored after the IK.
            arm.hand.rotation = rotation;
        }

        /// <summary>
        /// Turns <paramref name="end"/> so the part's probe centre tips away from the surface, by a
        /// share of the angle it points into it. Returns the degrees turned.
        /// </summary>
        private float Bend(Transform end, Part part, float share, float maxDegrees)
        {
            // Returns 0 and does nothing when there is no share or no probes.
            if (share <= 0f || part.probes.Length == 0)
                return 0f;

            // The lever runs from the end joint to the mean of the part's probes.
            Vector3 center = Vector3.zero;
            foreach (Probe probe in part.probes)
                center += probe.World;
            center /= part.probes.Length;

            Vector3 lever = center - end.position;
            if (lever.magnitude < 0.01f)
                return 0f;

            Vector3 normal = Normal(center.x, center.z);
            // dip is the sine of the angle by which the lever points into the surface; 0 or less
            // means it already points away.
            float dip = -Vector3.Dot(lever.normalized, normal);
            if (dip <= 0f)
                return 0f;

            // The turn is share times that angle, capped: a lever dipping 30° with a share of 0.5
            // turns 15°.
            float degrees = Mathf.Min(share * Mathf.Asin(Mathf.Clamp01(dip)) * Mathf.Rad2Deg, maxDegrees);
            if (degrees <= 0.001f)
                return 0f;

            // Turning about lever × normal swings the lever toward the normal, lifting the probe
            // centre.
            end.rotation = Quaternion.AngleAxis(degrees, Vector3.Cross(lever, normal).normalized) * end.rotation;
            return degrees;
        }

        /// <summary>Share of a full bend for a clearance: 0 at the surface, 1 at <see cref="BendDepth"/> deep.</summary>
        private float PushShare(float c) =>
            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(-c / Mathf.Max(0.0001f, BendDepth)));

        /// <summary>
        /// Turns <paramref name="bone"/> so the point <paramref name="at"/> rises by
        /// <paramref name="rise"/> along <paramref name="n"/>. Returns the degrees turned.
        /// </summary>
        private static float Turn(Transform bone, Vector3 at, float rise, Vector3 n, float maxDegrees)
        {
            // current is the elevation of the point from the bone relative to the plane
            // perpendicular to n. The target elevation adds rise·n.y to the height.
            Vector3 offset = at - bone.position;
            float height = Vector3.Dot(offset, n);
            float run = Vector3.ProjectOnPlane(offset, n).magnitude;
            float length = offset.magnitude;
            // Nothing is done for a point almost on the line through the bone along n, a point
            // very close to the bone, or no rise.
            if (run < 0.005f || length < 0.01f || Mathf.Abs(rise) < 1e-6f)
                return 0f;

            float current = Mathf.Atan2(height, run);
            // Example with n up: height -0.1, run 0.3, length ≈ 0.316 and rise -0.02 give
            // asin(-0.12/0.316) ≈ -0.389 against atan2 ≈ -0.322. That is a turn of about -3.9°,
            // which lowers the point.
            float degrees = Mathf.Clamp(
                (Mathf.Asin(Mathf.Clamp((height + rise * n.y) / length, -1f, 1f)) - current) * Mathf.Rad2Deg,
                -maxDegrees, maxDegrees);
            if (Mathf.Abs(degrees) <= 0.001f)
                return 0f;

            // A positive angle about offset × n raises the point toward n, so the sign of degrees
            // carries the direction.
            bone.rotation = Quaternion.AngleAxis(degrees, Vector3.Cross(offset, n).normalized) * bone.rotation;
            return degrees;
        }

        /// <summary>
        /// Returns a horizontal unit vector, or world forward when v is vertical or zero.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-8f ? v.normalized : Vector3.forward;
        }

        /// <summary>
        /// The direction the middle joint bends toward, from the current pose; falls back on the
        /// last pole, then on <paramref name="fallback"/>, when the limb is straight.
        /// </summary>
        private static Vector3 Pole(Vector3 top, Vector3 middle, Vector3 end, Vector3 last, Vector3 fallback)
        {
            // The pole is the middle joint's offset from the top-to-end line.
            Vector3 reach = end - top;
            Vector3 bend = Vector3.ProjectOnPlane(middle - top,
                reach.sqrMagnitude > 1e-8f ? reach.normalized : Vector3.down);
            // Less than 1 cm off the line counts as straight.
            if (bend.magnitude > 0.01f)
                return bend.normalized;
            // Stored poles are unit vectors; the zero vector on first use fails this test, so the
            // fallback is used.
            return last.sqrMagnitude > 0.5f ? last : fallback;
        }

        /// <summary>Two-bone IK: places <paramref name="end"/> at the target, bending toward the pole.</summary>
        private void TwoBone(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole,
            float upperLength, float lowerLength)
        {
            // Law of cosines: with upper 0.3, lower 0.3 and distance 0.42, the joint lies 0.21
            // along the line and √(0.09 − 0.0441) ≈ 0.214 off it, toward the pole.
            Vector3 origin = upper.position;
            Vector3 toTarget = target - origin;
            float distance = toTarget.magnitude;
            // A target at the root joint has no direction.
            if (distance < 1e-5f)
                return;

            Vector3 direction = toTarget / distance;
            // The distance is kept between the difference of the two lengths and their sum times
            // Reach. An out-of-reach end stops short on the line to the target.
            distance = Mathf.Clamp(distance, Mathf.Abs(upperLength - lowerLength) + 0.0001f,
                (upperLength + lowerLength) * Reach);

            Vector3 bend = Vector3.ProjectOnPlane(pole, direction);
            // A pole along the reach line has no sideways part, so world down is used instead.
            if (bend.sqrMagnitude < 1e-8f)
                bend = Vector3.ProjectOnPlane(Vector3.down, direction);
            bend.Normalize();

            float along = (upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2f * distance);
            Vector3 joint = origin + direction * along
                            + bend * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));

            // The upper bone is aimed first. lower.position and end.position are read after that
            // turn, so the second aim starts from the moved chain.
            Aim(upper, lower.position, joint);
            Aim(lower, end.position, origin + direction * distance);
        }

        private static void Aim(Transform bone, Vector3 childAt, Vector3 target)
        {
            // Rotates the bone in world space by the shortest turn that takes its child's
            // direction onto the target direction. Degenerate directions leave the bone unchanged.
            Vector3 from = childAt - bone.position;
            Vector3 to = target - bone.position;
            if (from.sqrMagnitude < 1e-10f || to.sqrMagnitude < 1e-10f)
                return;
            bone.rotation = Quaternion.FromToRotation(from, to) * bone.rotation;
        }

        // ------------------------------------------------------------------
        // Setup helpers.
        // ------------------------------------------------------------------

        /// <summary>
        /// Weighted bind-pose sample points over skinned meshes, one per bone and grid cell of
        /// size <paramref name="cell"/>, for vertices whose dominant bone passes
        /// <paramref name="pick"/>.
        /// </summary>
        public static Probe[] ProbesOf(
            IEnumerable<SkinnedMeshRenderer> skins, Func<Transform, bool> pick, float cell = 0.02f)
        {
            // seen deduplicates by dominant bone and bind-space cell, so each bone gets at most
            // one probe per cell; with the 0.02 default, that is one per 2 cm cube.
            var found = new List<Probe>();
            var seen = new HashSet<(Transform bone, Vector3Int cell)>();
            var bones = new List<(int index, float weight)>(4);

            foreach (SkinnedMeshRenderer skin in skins)
            {
                Mesh mesh = skin.sharedMesh;
                if (mesh == null)
                    continue;

                Vector3[] vertices = mesh.vertices;
                BoneWeight[] weights = mesh.boneWeights;
                Matrix4x4[] bind = mesh.bindposes;
                Transform[] skinBones = skin.bones;
                if (weights.Length != vertices.Length)
                    continue;

                for (int n = 0; n < vertices.Length; n++)
                {
                    BoneWeight bw = weights[n];
                    bones.Clear();
                    foreach ((int index, float weight) in new[]
                             {
                                 (bw.boneIndex0, bw.weight0), (bw.boneIndex1, bw.weight1),
                                 (bw.boneIndex2, bw.weight2), (bw.boneIndex3, bw.weight3)
                             })
                    {
                        // Weights of 0.01 or less and missing bones are dropped before the
                        // dominant bone is chosen.
                        if (weight > 0.01f && index >= 0 && index < skinBones.Length && skinBones[index] != null)
                            bones.Add((index, weight));
                    }
                    if (bones.Count == 0)
                        continue;

                    // Sorted by weight, largest first, so bones[0] is dominant and each probe's
                    // first bone is its dominant one.
                    bones.Sort((p, q) => q.weight.CompareTo(p.weight));
                    int dominant = bones[0].index;
                    if (!pick(skinBones[dominant]))
                        continue;

                    Vector3 vertex = vertices[n];
                    (Transform bone, Vector3Int cell) key = (
                        skinBones[dominant], Vector3Int.FloorToInt(bind[dominant].MultiplyPoint3x4(vertex) / cell));
                    // The first vertex seen in a cell wins; later vertices in that cell are
                    // skipped.
                    if (!seen.Add(key))
                        continue;

                    // The remaining weights are normalised so they sum to 1.
                    float total = 0f;
                    foreach (var entry in bones)
                        total += entry.weight;
                    found.Add(new Probe(
                        bones.Select(x => skinBones[x.index]).ToArray(),
                        bones.Select(x => bind[x.index].MultiplyPoint3x4(vertex)).ToArray(),
                        bones.Select(x => x.weight / total).ToArray()));
                }
            }

            return found.ToArray();
        }

        /// <summary>Builds the contacts for a Mixamo-rigged humanoid under <paramref name="root"/>.</summary>
        public static SurfaceContacts ForMixamo(Transform root, Func<float, float, float> surface,
            IEnumerable<SkinnedMeshRenderer> skins, float cell = 0.02f)
        {
            // The name lookup covers inactive children too, and TryAdd keeps the first transform
            // found for a duplicated name.
            var all = new List<SkinnedMeshRenderer>(skins);
            var bones = new Dictionary<string, Transform>();
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                bones.TryAdd(t.name, t);

            // Finer than the rest: the hand is small.
            float handCell = Mathf.Min(cell, 0.008f);

            // Required bones throw with the missing name; optional ones come back null.
            Transform Find(string name)
            {
                if (!bones.TryGetValue("mixamorig:" + name, out Transform bone))
                    throw new InvalidOperationException(
                        "The skeleton under " + root.name + " has no mixamorig:" + name + ".");
                return bone;
            }

            Transform Maybe(string name)
                => bones.TryGetValue("mixamorig:" + name, out Transform bone) ? bone : null;

            // Probe picker for body parts: only prefixed bones, with the prefix stripped before
            // the name test, on the default grid.
            Probe[] Of(Func<string, bool> pick) => ProbesOf(
                all, t => t.name.StartsWith("mixamorig:", StringComparison.Ordinal)
                         && pick(t.name.Substring("mixamorig:".Length)), cell);

            // Knee probes cover both the thigh and shin bones, sole probes the foot, and toe
            // probes every bone starting with the side's Toe name. The thigh surface for the squat
            // is built right after.
            Leg LegOf(string side)
            {
                var leg = new Leg(
                    Find(side + "UpLeg"), Find(side + "Leg"), Find(side + "Foot"),
                    Maybe(side + "ToeBase"),
                    Of(n => n == side + "UpLeg" || n == side + "Leg"),
                    Of(n => n == side + "Foot"),
                    Of(n => n.StartsWith(side + "Toe", StringComparison.Ordinal)));
                BuildThighSurfacePart(leg, all);
                return leg;
            }

            // Hand probes use the finer hand grid and every bone whose name starts with the side's
            // Hand name, so finger bones count as hand skin.
            Arm ArmOf(string side)
            {
                var a = new Arm(
                    Find(side + "Arm"), Find(side + "ForeArm"), Find(side + "Hand"),
                    ProbesOf(all,
                        t => t.name.StartsWith("mixamorig:", StringComparison.Ordinal)
                             && t.name.Substring("mixamorig:".Length)
                                 .StartsWith(side + "Hand", StringComparison.Ordinal),
                        handCell));
                // The hand frame is built after the hand part exists, because it sizes its buffers
                // from it.
                BuildHandFrame(a, side == "Left", all, bones, side, root);
                return a;
            }

            // Spine is required; Spine1 and Spine2 join when present, so the tuck spreads over one
            // to three bones.
            var spine = new List<Transform> { Find("Spine") };
            foreach (string name in new[] { "Spine1", "Spine2" })
            {
                if (Maybe(name) is Transform bone)
                    spine.Add(bone);
            }

            // Head probes come from every bone whose name starts with Head.
            var trunk = new Trunk(
                spine.ToArray(),
                Of(n => n.StartsWith("Head", StringComparison.Ordinal)));

            // Legs and arms are both listed left then right, so the index pairing for
            // hand-on-thigh matches sides.
            return new SurfaceContacts(
                surface, root, Find("Hips"), new[] { LegOf("Left"), LegOf("Right") }, trunk,
                new[] { ArmOf("Left"), ArmOf("Right") });
        }

        /// <summary>A point on the skin, as weighted bind-pose positions relative to its bones.</summary>
        public readonly struct Probe
        {
            /// <summary>
            /// Parallel arrays: one bone, one bind-space offset and one weight per influence.
            /// </summary>
            public readonly Transform[] bones;
            public readonly Vector3[] locals;
            public readonly float[] weights;

            /// <summary>
            /// Single-bone form, with weight 1.
            /// </summary>
            public Probe(Transform bone, Vector3 local)
                : this(new[] { bone }, new[] { local }, new[] { 1f })
            {
            }

            public Probe(Transform[] bones, Vector3[] locals, float[] weights)
            {
                this.bones = bones;
                this.locals = locals;
                this.weights = weights;
            }

            /// <summary>
            /// The first bone, which is the dominant one for probes from ProbesOf.
            /// </summary>
            public Transform Bone => bones[0];

            /// <summary>
            /// Reads live transforms on every call. It uses the same blend as Part's cached-matrix
            /// path but does not share bone matrices between probes.
            /// </summary>
            public Vector3 World
            {
                get
                {
                    if (bones.Length == 1)
                        return bones[0].TransformPoint(locals[0]);
                    Vector3 sum = Vector3.zero;
                    for (int i = 0; i < bones.Length; i++)
                        sum += weights[i] * bones[i].TransformPoint(locals[i]);
                    return sum;
                }
            }
        }

        /// <summary>A set of probes measured together, with its zone and margin.</summary>
        public sealed class Part
        {
            public readonly string name;
            public readonly Probe[] probes;
            public float zone;
            public float margin;
            /// <summary>
            /// clipClearance is the reading that drove the solve and clearance the reading after
            /// it; both are negative when clipping.
            /// </summary>
            public float clipClearance;
            public float clearance;

            /// <summary>
            /// Unique bones across all probes, each probe's mapping into that list, and a matrix
            /// buffer of the same length, so one measurement reads each bone's matrix only once.
            /// </summary>
            internal readonly Transform[] bones;
            internal readonly int[][] boneOf;
            internal readonly Matrix4x4[] matrices;

            public Part(string name, Probe[] probes, float zone, float margin)
            {
                this.name = name;
                this.probes = probes ?? Array.Empty<Probe>();
                this.zone = zone;
                this.margin = margin;

                var unique = new List<Transform>();
                boneOf = new int[this.probes.Length][];
                for (int p = 0; p < this.probes.Length; p++)
                {
                    Transform[] probeBones = this.probes[p].bones;
                    boneOf[p] = new int[probeBones.Length];
                    for (int i = 0; i < probeBones.Length; i++)
                    {
                        // A linear search keeps the bones in first-seen order.
                        int index = unique.IndexOf(probeBones[i]);
                        if (index < 0)
                        {
                            index = unique.Count;
                            unique.Add(probeBones[i]);
                        }
                        boneOf[p][i] = index;
                    }
                }
                bones = unique.ToArray();
                matrices = new Matrix4x4[bones.Length];
            }
        }

        /// <summary>An upper arm, forearm and hand, with the hand's probes.</summary>
        public sealed class Arm
        {
            public readonly Transform upper;
            public readonly Transform lower;
            public readonly Transform hand;
            public readonly Part part;

            /// <summary>
            /// Measured once, at construction, from the build pose; the IK keeps these lengths
            /// fixed.
            /// </summary>
            public readonly float upperLength;
            public readonly float lowerLength;

            /// <summary>
            /// Outputs of the last SolveArm: wrist bend in degrees and arm lift in metres.
            /// </summary>
            public float wristDegrees;
            public float lift;

            /// <summary>
            /// The last elbow pole, used as the straight-arm fallback for the next pole read.
            /// </summary>
            internal Vector3 pole;
            /// <summary>
            /// Eased push offset applied to the wrist, and its SmoothDamp velocity.
            /// </summary>
            internal Vector3 thighPush;
            internal Vector3 thighPushVelocity;

            /// <summary>
            /// Set once BuildHandFrame has finished; the squat pass requires it.
            /// </summary>
            internal bool hasHandFrame;
            internal bool isLeft;
            /// <summary>
            /// Hand-local finger direction and palm-down direction, then the palm centre distance
            /// and thickness in metres.
            /// </summary>
            internal Vector3 handFwdUnit;
            internal Vector3 handPalmDownUnit;
            internal float palmCenterForward;
            internal float palmThickness;
            /// <summary>
            /// Scratch world positions for the hand and palm probes, overwritten on each
            /// measurement.
            /// </summary>
            internal Vector3[] handProbeWorld;
            internal Part palmPart;
            internal Vector3[] palmProbeWorld;
            /// <summary>
            /// Each palm probe's offsets along forward and across, in metres, taken from the build
            /// pose.
            /// </summary>
            internal float[] palmProbeAlong;
            internal float[] palmProbeSide;

            /// <summary>
            /// The palm probes in use, plus a per-slot cache of last position, signed distance and
            /// outward direction; palmLastTri is indexed per probe.
            /// </summary>
            internal int[] activePalmProbes;
            internal int[] palmLastTri;
            internal Vector3[] palmCachedPos;
            internal float[] palmCachedSd;
            internal Vector3[] palmCachedOutDir;
            internal bool[] palmCacheValid;
            /// <summary>
            /// Active slot of the last closest palm probe.
            /// </summary>
            internal int lastMinPalmSlot;

            /// <summary>
            /// Thumb-base probes, their world buffer and their per-probe warm starts.
            /// </summary>
            internal Part thenarPart;
            internal Vector3[] thenarProbeWorld;
            internal int[] thenarLastTri;

            internal SquatFingerChain[] squatFingers;
            /// <summary>
            /// True while the finger pose saved before the squat override has not been restored.
            /// </summary>
            internal bool hasSavedSquatFingers;

            /// <summary>
            /// Previous local rotations for the per-step squat limits; a false flag means the next
            /// step seeds them.
            /// </summary>
            internal bool hasPrevForeRot;
            internal Quaternion prevForeLocalRot;
            internal bool hasPrevUpperRot;
            internal Quaternion prevUpperLocalRot;
            internal bool hasPrevHandRot;
            internal Quaternion prevHandLocalRot;

            /// <summary>
            /// The arm pose after SolveArm and before the squat override, for the re-detail redo
            /// within the same sample.
            /// </summary>
            internal bool hasPreSquatPose;
            internal Quaternion preSquatUpperLocal;
            internal Quaternion preSquatForeLocal;
            internal Quaternion preSquatHandLocal;

            public Vector3 ThighPush => thighPush;
            public Vector3 ThighPushVelocity => thighPushVelocity;

            /// <summary>Palm-to-thigh distance from the last hand-on-thigh solve; infinity otherwise.</summary>
            public float thighClearance = float.PositiveInfinity;

            public Arm(Transform upper, Transform lower, Transform hand, Probe[] probes)
            {
                this.upper = upper;
                this.lower = lower;
                this.hand = hand;
                // The hand part uses the hand zone and margin.
                part = new Part(hand.name, probes, HandZone, HandMargin);

                upperLength = Vector3.Distance(upper.position, lower.position);
                lowerLength = Vector3.Distance(lower.position, hand.position);
                // A zero-length bone would leave the IK with no triangle to solve.
                if (upperLength < 0.0001f || lowerLength < 0.0001f)
                    throw new InvalidOperationException("Arm " + upper.name + " has a zero-length bone.");
            }
        }

        /// <summary>A thigh, shin, foot and optional toe, with knee, sole and toe probes.</summary>
        public sealed class Leg
        {
            public readonly Transform upper;
            public readonly Transform lower;
            public readonly Transform foot;
            public readonly Transform toe;
            public readonly Part knee;
            public readonly Part sole;
            public readonly Part toes;

            public readonly float upperLength;
            public readonly float lowerLength;

            /// <summary>
            /// Outputs of the last SolveLegs: toe bend in degrees and foot lift in metres.
            /// </summary>
            public float toeDegrees;
            public float lift;

            /// <summary>
            /// The last knee pole, this solve's foot target, and the foot's world rotation to
            /// restore after the IK.
            /// </summary>
            internal Vector3 pole;
            internal Vector3 target;
            internal Quaternion footRotation;

            /// <summary>
            /// Thigh surface for the squat: its probes, their world buffer and the triangle indices
            /// into it. Null when no triangle qualified.
            /// </summary>
            internal Part thighSurface;
            internal Vector3[] thighProbeWorld;
            internal int[] thighTris;
            /// <summary>
            /// Each thigh point's coordinates in the thigh frame, refreshed by
            /// UpdateThighTriAxialBounds.
            /// </summary>
            internal float[] thighVertAx;
            internal float[] thighVertUp;
            internal float[] thighVertLat;

            /// <summary>
            /// The frame the bounds were built in, reused by queries.
            /// </summary>
            internal Vector3 bvhUpPerp;
            internal Vector3 bvhLatPerp;
            /// <summary>
            /// Per-triangle bounds, indexed by leaf-order slot.
            /// </summary>
            internal float[] thighTriMinAx;
            internal float[] thighTriMaxAx;
            internal float[] thighTriMinUp;
            internal float[] thighTriMaxUp;
            internal float[] thighTriMinLat;
            internal float[] thighTriMaxLat;
            /// <summary>
            /// Triangles in leaf order, their original indices, each leaf's slot range, and the
            /// lowest original index per node.
            /// </summary>
            internal int[] bvhSortedTris;
            internal int[] bvhTriOrder;
            internal int[] bvhLeafStart;
            internal int[] bvhLeafEnd;
            internal int[] bvhNodeMinOrigTri;
            /// <summary>
            /// Per-node bounds, indexed like the tree.
            /// </summary>
            internal float[] bvhMinAx;
            internal float[] bvhMaxAx;
            internal float[] bvhMinUp;
            internal float[] bvhMaxUp;
            internal float[] bvhMinLat;
            internal float[] bvhMaxLat;
            /// <summary>
            /// Traversal stack of nodes and their box distances, reused between queries.
            /// </summary>
            internal int[] bvhStack;
            internal float[] bvhStackBoxSq;
            /// <summary>
            /// Slot of the last winning triangle on this leg, used as a shared warm start.
            /// </summary>
            internal int lastClosestTri;

            /// <summary>
            /// A bare leg that holds only thigh data; its bones and parts stay null.
            /// </summary>
            internal Leg()
            {
            }

            public Leg(Transform upper, Transform lower, Transform foot, Transform toe,
                Probe[] knee, Probe[] sole, Probe[] toes)
            {
                this.upper = upper;
                this.lower = lower;
                this.foot = foot;
                this.toe = toe;
                // Knees, soles and toes each get their own zone and margin constants, and feet
                // have no margin. Without a toe bone, the toe part is named after the foot.
                this.knee = new Part(lower.name, knee, KneeZone, KneeMargin);
                this.sole = new Part(foot.name, sole, SoleZone, FootMargin);
                this.toes = new Part(toe != null ? toe.name : foot.name + " toes",
                    toes, ToeZone, FootMargin);

                // Lengths come from the build pose.
                upperLength = Vector3.Distance(upper.position, lower.position);
                lowerLength = Vector3.Distance(lower.position, foot.position);
                if (upperLength < 0.0001f || lowerLength < 0.0001f)
                    throw new InvalidOperationException("Leg " + upper.name + " has a zero-length bone.");
            }
        }

        /// <summary>A head and the spine under it, which tuck rather than coming off the ground.</summary>
        public sealed class Trunk
        {
            /// <summary>
            /// Spine bones in the order given; ForMixamo passes Spine, then Spine1 and Spine2.
            /// </summary>
            public readonly Transform[] spine;
            public readonly Part head;

            /// <summary>
            /// Total spine turn, in degrees, from the last solve.
            /// </summary>
            public float degrees;

            public Trunk(Transform[] spine, Probe[] head)
            {
                // The trunk tuck divides by the spine count, so at least one bone is required.
                if (spine == null || spine.Length == 0)
                    throw new ArgumentException("A trunk needs at least one spine bone.", nameof(spine));

                this.spine = spine;
                this.head = new Part("head", head, HeadZone, HeadMargin);
            }
        }

        /// <summary>
        /// One finger's three joints with their bind rotations, curl and spread axes, tip offset,
        /// segment radii, the pose saved before the squat solve, and per-segment closest-triangle caches.
        /// </summary>
        internal struct SquatFingerChain
        {
            /// <summary>
            /// Base, middle and last joints; b3 may be null.
            /// </summary>
            public Transform b1;
            public Transform b2;
            public Transform b3;
            /// <summary>
            /// A curl axis per joint and a splay axis for the base, each in its bone's local space.
            /// </summary>
            public Vector3 curlAxis1;
            public Vector3 curlAxis2;
            public Vector3 curlAxis3;
            public Vector3 spreadAxis1;
            /// <summary>
            /// Local rotations at build time, which the curled target pose starts from.
            /// </summary>
            public Quaternion bind1;
            public Quaternion bind2;
            public Quaternion bind3;
            /// <summary>
            /// The fingertip point, in b3's space.
            /// </summary>
            public Vector3 tipLocalOnB3;
            /// <summary>
            /// Radii, in metres, subtracted from each measured distance.
            /// </summary>
            public float r2;
            public float r3;
            public float rTip;
            public bool isThumb;
            /// <summary>
            /// Animated local rotations, saved before the override.
            /// </summary>
            public Quaternion saved1;
            public Quaternion saved2;
            public Quaternion saved3;
            /// <summary>
            /// Warm-start slots for the thumb strike point, b2, b3 and the tip; -1 means none.
            /// </summary>
            public int lastTri1;
            public int lastTri2;
            public int lastTri3;
            public int lastTriTip;
        }
    }
}
