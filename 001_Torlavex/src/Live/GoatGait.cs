/*
 * Poses a rigged goat each frame by writing bone transforms directly. Update advances the gait
 * phase and samples the walk, run, stand or jump clip. After a gait, stand or leap change it
 * cross-fades from a captured pose, then turns the root onto the terrain and adds leap tilt and
 * Life motion before pinning each stance hoof to a ground anchor with LegSolver. Sit and Rest
 * instead start from the rest pose, align to the slope, lower the body bone and fold the legs,
 * blending from the last moving pose. Anchors, held hoof rotations and contact flags persist in
 * FootState across frames, so a hoof stays where it was set until its stance cycle or jump window
 * changes. Each planting pass clears and then refills StanceFeet, UnreachableFeet and
 * MaxContactErrorMeters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// Drives a goat's pose from its clips and pins its hooves to the terrain.
    ///
    /// The walk, run, stand and jump clips are sampled onto the skeleton and
    /// blended across gait changes. The body is then tilted to the slope under
    /// it, and each leg planted on the ground is solved with two-bone IK
    /// toward where its hoof was set down.
    /// </summary>
    public sealed class GoatGait
    {
        /// <summary>
        /// Length in seconds of the cross-fade after a gait or stand change. Update advances it by
        /// the clamped frame time, so a 0.06 s frame covers a third of it.
        /// </summary>
        private const float TransitionSeconds = 0.18f;
        /// <summary>
        /// Shorter cross-fade, passed to CapturePose only on the frame a leap starts.
        /// </summary>
        private const float LeapTransitionSeconds = 0.12f;
        /// <summary>
        /// Seconds over which Free eases a released hoof from where it let go back to where the
        /// clip holds it.
        /// </summary>
        private const float ReleaseSeconds = 0.08f;
        /// <summary>
        /// Reach tolerance, times scale, for a foot kept from take-off in PlantJump. Other planted
        /// feet are allowed 0.025 times scale before they count as out of reach.
        /// </summary>
        private const float KeptReach = 0.005f;

        // Share of the slope along the facing that the hips pitch with, and
        // of the slope across it that they roll with.
        private const float PitchFollow = 0.85f;
        /// <summary>
        /// These shares scale angles: a 10 degree rise along the facing gives about 8.5 degrees of
        /// pitch, and a 10 degree cross slope gives 3 degrees of roll.
        /// </summary>
        private const float RollFollow = 0.3f;

        // Belly clearance of a lying goat, and the outward share of a folded
        // hind leg, as fractions.
        private const float LieBelly = 0.03f;
        /// <summary>
        /// LegSolver also reuses HindSpread as its threshold on the leg axis's x component. In
        /// Folded, a leg bending against the facing takes 0.9 of the sideways direction, and any
        /// other leg takes 0.15.
        /// </summary>
        private const float HindSpread = 0.9f;

        // Steepest terrain gradient the body follows: 35 degrees.
        private static readonly float TiltLimit = Mathf.Tan(35f * Mathf.Deg2Rad);

        /// <summary>
        /// The launch argument `-goatLocomotion legacy` restores the earlier
        /// alignment, which turns the body straight onto the terrain normal
        /// under it. The argument is read once at first use.
        /// </summary>
        public static readonly bool LegacyTerrain =
            LaunchArguments.Value("-goatLocomotion") == "legacy";

        /// <summary>
        /// Pairs a gait's clip with its rig gait, keyed "walk" or "run" in profiles. SelectGait
        /// reads the clip and the stride from here, and Update reads the stance phases.
        /// </summary>
        private sealed class Profile
        {
            public AnimationClip clip;
            public GoatRig.Gait gait;
        }

        /// <summary>
        /// Optional head and body motion. When it is set, Update and Rest apply it to the root
        /// after alignment and before the legs are planted, so the IK follows it.
        /// </summary>
        public GoatLife Life;

        /// <summary>
        /// The goat's top transform. AlignToTerrain overwrites its rotation every call from a level
        /// facing and may lower its position.
        /// </summary>
        private readonly Transform root;
        private readonly Dictionary<string, Profile> profiles = new Dictionary<string, Profile>();
        /// <summary>
        /// The bone named "root" under the goat. Sit and Rest lower its local position to bring the
        /// belly down, and both throw when it is null.
        /// </summary>
        private readonly Transform body;
        /// <summary>
        /// Object the clips are sampled onto, as chosen in Create.
        /// </summary>
        private readonly GameObject clipRoot;
        private readonly GoatRig rig;
        /// <summary>
        /// One entry per rig foot, in rig order. Each entry keeps its anchor and contact state
        /// across frames.
        /// </summary>
        private readonly List<FootState> feet;
        /// <summary>
        /// Every distinct bone used by any skinned mesh, with its rest transform. The snapshots in
        /// SitBlend.bones and standingPose are read back by index in this same order.
        /// </summary>
        private readonly List<Pose> poses;
        private AnimationClip clip;
        private readonly AnimationClip standClip;
        private readonly AnimationClip jumpClip;
        /// <summary>
        /// Starts at "walk" to match the clip and phase set in the constructor, so the first
        /// SelectGait("walk") returns at once.
        /// </summary>
        private string mode = "walk";
        /// <summary>
        /// Accumulated time in the stand clip, wrapped by the clip length when sampled. It is never
        /// reset.
        /// </summary>
        private float standTime;
        /// <summary>
        /// Seconds into the current cross-fade, or -1 when none is running. Update tests it with
        /// &gt;= 0.
        /// </summary>
        private float transitionElapsed = -1f;
        private float transitionSeconds = TransitionSeconds;
        private bool standing;
        private bool leaping;
        private GoatGaitPhase phase;
        /// <summary>
        /// Set after the first Update. Until then there is no sampled pose to capture, so
        /// CapturePose is skipped and Sit does not blend.
        /// </summary>
        private bool hasUpdated;
        /// <summary>
        /// Sit chooses its blend once per sitting spell. Update clears both fields, so the next Sit
        /// after moving takes a new snapshot.
        /// </summary>
        private bool sitBlendChosen;
        private SitBlend sitBlend;
        /// <summary>
        /// Bone transforms of the moving pose that Rest blends from while lying is part way. The
        /// array is allocated once and overwritten on every such frame.
        /// </summary>
        private (Vector3 position, Quaternion rotation, Vector3 scale)[] standingPose;
        /// <summary>
        /// Step returned by the last Rest call. It is reused once lying is complete, so the phase
        /// stops advancing, and cleared when the fraction eases to zero.
        /// </summary>
        private GoatGaitPhase.Step? restStep;

        /// <summary>
        /// Per-foot state kept across frames. anchor is the world point the sole is pinned to.
        /// rotation, pasternRotation and pasternToHoof hold the world pose captured by Hold before
        /// IK and restored by Reach. cycle is the stance cycle the anchor belongs to. window,
        /// skipWindow and kept track jump contact windows. release counts seconds since letting go,
        /// or is -1.
        /// </summary>
        private sealed class FootState
        {
            public GoatRig.Foot rig;
            public Transform hoof;
            public Transform top;
            public Transform pastern;
            public LegSolver solver;
            public Vector3 anchor;
            /// <summary>
            /// Knee direction computed by Folded, passed as the pole when a lying leg is planted.
            /// </summary>
            public Vector3 fold;
            public Quaternion rotation;
            public Quaternion pasternRotation;
            public Vector3 pasternToHoof;
            public bool contact;
            public long cycle;
            public int window = -1;
            public int skipWindow = -1;
            public bool kept;
            public float release = -1f;
            public Vector3 releaseFrom;
        }

        /// <summary>
        /// position and rotation hold the snapshot that a cross-fade blends from, written by
        /// CapturePose. The rest fields hold the local transform read at construction. The
        /// cross-fade skips expression bones.
        /// </summary>
        private sealed class Pose
        {
            public Transform bone;
            public bool expression;
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 restPosition;
            public Quaternion restRotation;
            public Vector3 restScale;
        }

        /// <summary>
        /// Snapshot taken when sitting starts from a moving pose: the fraction at that moment, the
        /// root rotation, and every bone's local transform in poses order.
        /// </summary>
        private sealed class SitBlend
        {
            public float start;
            public Quaternion rootRotation;
            public (Vector3 position, Quaternion rotation, Vector3 scale)[] bones;
        }

        // One two-bone chain: the knee is placed in the plane of the pole,
        // then each bone is turned from its current direction toward its
        // target.
        private sealed class LegSolver
        {
            public readonly Transform upper;
            public readonly Transform lower;
            public readonly Transform end;

            public LegSolver(Transform upper, Transform lower, Transform end)
            {
                this.upper = upper;
                this.lower = lower;
                this.end = end;
            }

            /// <summary>
            /// Turns upper and lower so that end lands on target, and returns the distance still
            /// left. That distance is nonzero when the target is beyond reach or too near the hip.
            /// Bone lengths are measured from the current pose on every call.
            /// </summary>
            public float Solve(Vector3 target, Vector3 pole)
            {
                var a = upper.position;
                var b = lower.position;
                var c = end.position;
                var upperLength = Vector3.Distance(a, b);
                var lowerLength = Vector3.Distance(b, c);
                var distance = Vector3.Distance(a, target);
                if (upperLength < 1e-6f || lowerLength < 1e-6f)
                {
                    throw new InvalidOperationException(
                        "Goat leg has a zero-length segment. Re-export the rig.");
                }

                // Clamps the distance used into the reachable band. With bones 0.3 and 0.2 and a
                // target 0.7 away, reach is about 0.5, so the leg straightens toward the target
                // and about 0.2 of error is returned. A target 0.05 away gives a reach of about
                // 0.1.
                var reach = Mathf.Max(
                    Mathf.Abs(upperLength - lowerLength) + 1e-6f,
                    Mathf.Min(upperLength + lowerLength - 1e-6f, distance));
                var axis = distance < 1e-8f ? Vector3.down : (target - a) / distance;
                // Removes the pole's component along the leg line, so the knee is pushed only
                // sideways from it.
                var hint = pole - axis * Vector3.Dot(pole, axis);
                if (hint.sqrMagnitude < 1e-8f)
                {
                    // The pole lies on the leg line; fall back to world right,
                    // or to up when the leg runs along x.
                    hint = Mathf.Abs(axis.x) < HindSpread ? Vector3.right : Vector3.up;
                    hint -= axis * Vector3.Dot(hint, axis);
                }
                hint.Normalize();

                // Law of cosines gives the distance from the hip along the axis to the foot of the
                // knee's perpendicular. With both bones 1 and reach 1.2, along is 0.6 and the knee
                // sits 0.8 out along hint.
                var along = (upperLength * upperLength + reach * reach - lowerLength * lowerLength)
                            / (2f * reach);
                var knee = a + axis * along
                               + hint * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength
                                                                 - along * along));
                // Upper must be aimed first, because turning it moves lower and end. Aiming lower
                // then uses the moved positions.
                Aim(upper, lower, knee);
                Aim(lower, end, target);
                // Measured after both turns, so it includes whatever the clamp on reach could not
                // cover.
                return Vector3.Distance(end.position, target);
            }

            /// <summary>
            /// Turns bone in world space by the shortest rotation that points its child at the
            /// target. Twist about the bone is left as it was.
            /// </summary>
            private static void Aim(Transform bone, Transform child, Vector3 target)
            {
                var from = (child.position - bone.position).normalized;
                var to = (target - bone.position).normalized;
                bone.rotation = Quaternion.FromToRotation(from, to) * bone.rotation;
            }
        }

        public GoatRig Rig { get { return rig; } }

        /// <summary>Foot soles (world positions and whether each is planted)
        /// for the footprint ledger.</summary>
        public (Vector3 position, bool contact)[] Soles()
        {
            // The sole is contactOffset taken in the hoof's local space, so it follows the hoof's
            // rotation and scale.
            return feet.Select(foot => (foot.hoof.TransformPoint(foot.rig.contactOffset),
                                        foot.contact)).ToArray();
        }

        /// <summary>How many feet were planted by the last pose.</summary>
        public int StanceFeet { get; private set; }

        /// <summary>Planted feet whose target was out of reach in the last
        /// pose.</summary>
        public int UnreachableFeet { get; private set; }

        /// <summary>Worst distance, in the last pose, from a planted foot's
        /// solved end to its target, in scaled meters.</summary>
        public float MaxContactErrorMeters { get; private set; }

        /// <summary>Terrain slope under the body at the last alignment, in
        /// radians, after the tilt limit.</summary>
        public float TerrainTiltRadians { get; private set; }

        /// <summary>Whether the terrain slope under the body exceeded the tilt
        /// limit at the last alignment and was limited to it.</summary>
        public bool TerrainTiltLimited { get; private set; }

        /// <summary>
        /// Uses the rig JSON when one is given, else GoatRig.Legacy. The clip root is taken by
        /// path, else the first Animator's object, else the first Animation's, else the goat root
        /// itself. Throws when no non-null clip is listed.
        /// </summary>
        public static GoatGait Create(Transform root, Torlavex.World.ModelLibrary models)
        {
            if (models.goatClips == null
                || !models.goatClips.Any(clip => clip != null))
            {
                throw new InvalidOperationException(
                    "The model library lists no goat clips. Run Torlavex ▸ Setup Project.");
            }

            var rig = string.IsNullOrEmpty(models.goatRig)
                ? GoatRig.Legacy(root)
                : GoatRig.Parse(JObject.Parse(models.goatRig), root);

            Transform clipRoot = null;
            if (!string.IsNullOrEmpty(models.goatClipRoot))
            {
                clipRoot = root.Find(models.goatClipRoot);
            }
            if (clipRoot == null)
            {
                var animator = root.GetComponentInChildren<Animator>(true);
                if (animator != null) clipRoot = animator.transform;
                else
                {
                    var legacy = root.GetComponentInChildren<Animation>(true);
                    clipRoot = legacy != null ? legacy.transform : root;
                }
            }

            return new GoatGait(root, clipRoot.gameObject, rig, models.goatClips);
        }

        /// <summary>
        /// Looks up each clip the rig names by exact name and throws when a required clip is
        /// missing or has zero length. Run, stand and jump are required only when the rig declares
        /// them. It then disables every Animator and Animation under the root so they do not
        /// overwrite the poses written here, and records the rest pose of all skinned bones.
        /// </summary>
        public GoatGait(Transform root, GameObject clipRoot, GoatRig rig,
                        IReadOnlyList<AnimationClip> clips)
        {
            AnimationClip Named(string name)
            {
                return clips.FirstOrDefault(
                    candidate => candidate != null && candidate.name == name);
            }

            this.root = root;
            this.clipRoot = clipRoot;
            this.rig = rig;

            clip = Named(rig.walk.clip);
            if (clip == null || clip.length <= 0f)
            {
                throw new InvalidOperationException(
                    "Goat gait needs the " + rig.walk.clip + " clip. Run "
                    + "Torlavex ▸ Setup Project to list the goat clips.");
            }
            profiles["walk"] = new Profile { clip = clip, gait = rig.walk };
            if (rig.run != null)
            {
                var run = Named(rig.run.clip);
                if (run == null || run.length <= 0f)
                {
                    throw new InvalidOperationException(
                        "Goat run gait needs the " + rig.run.clip + " clip. Run Torlavex ▸ "
                        + "Setup Project to list the goat clips.");
                }
                profiles["run"] = new Profile { clip = run, gait = rig.run };
            }
            if (rig.standClip != null)
            {
                var stand = Named(rig.standClip);
                if (stand == null || stand.length <= 0f)
                {
                    throw new InvalidOperationException(
                        "Goat stand needs the " + rig.standClip + " clip. Run Torlavex ▸ "
                        + "Setup Project to list the goat clips.");
                }
                standClip = stand;
            }
            if (rig.jump != null)
            {
                jumpClip = Named(rig.jump.clip);
                if (jumpClip == null || jumpClip.length <= 0f)
                {
                    throw new InvalidOperationException(
                        "Goat jump needs the " + rig.jump.clip + " clip. Run Torlavex ▸ "
                        + "Setup Project to list the goat clips.");
                }
            }

            foreach (var animator in root.GetComponentsInChildren<Animator>(true))
            {
                animator.enabled = false;
            }
            foreach (var legacy in root.GetComponentsInChildren<Animation>(true))
            {
                legacy.enabled = false;
            }

            // Null when no bone is named "root". Only Sit and Rest need it.
            body = Find(root, "root");
            // Distinct keeps a bone shared by several renderers to one entry, so blends are not
            // applied to it twice.
            poses = root.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .SelectMany(renderer => renderer.bones)
                .Where(bone => bone != null)
                .Distinct()
                .Select(bone => new Pose
                {
                    bone = bone,
                    restPosition = bone.localPosition,
                    restRotation = bone.localRotation,
                    restScale = bone.localScale,
                    expression = rig.expression.ContainsValue(bone.name),
                })
                .ToList();

            // top falls back to the upper bone, and the solver's end is the pastern when one
            // exists. With a pastern, IK turns hip and knee only, and Reach restores the pastern's
            // held rotation.
            feet = rig.feet.Select(foot => new FootState
            {
                rig = foot,
                hoof = Find(root, foot.hoof),
                top = Find(root, foot.top ?? foot.upper),
                pastern = Find(root, foot.pastern),
                solver = new LegSolver(
                    Find(root, foot.upper), Find(root, foot.lower),
                    Find(root, foot.pastern ?? foot.hoof)),
            }).ToList();
            // The stride comes from the walk gait, matching the initial mode.
            phase = new GoatGaitPhase(rig.walk.strideMeters);
        }

        /// Finds a descendant by name, inactive ones included.
        public static Transform Find(Transform root, string name)
        {
            if (name == null) return null;
            // Returns the first match in GetComponentsInChildren order, with root itself included,
            // so a duplicated name resolves to the earlier bone.
            foreach (var candidate in root.GetComponentsInChildren<Transform>(true))
            {
                if (candidate.name == name) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Snapshots the current local pose as the start of a cross-fade and restarts its clock.
        /// The following Update frames lerp each newly sampled pose toward this snapshot with a
        /// weight that falls to zero.
        /// </summary>
        private void CapturePose(float seconds = TransitionSeconds)
        {
            foreach (var pose in poses)
            {
                pose.position = pose.bone.localPosition;
                pose.rotation = pose.bone.localRotation;
            }
            transitionElapsed = 0f;
            transitionSeconds = seconds;
        }

        private void SelectGait(string requested)
        {
            // An unknown gait key falls back to walk.
            var selected = profiles.ContainsKey(requested) ? requested : "walk";
            if (mode == selected) return;
            // Capturing before the clip changes makes the blend start from the last frame of the
            // old gait.
            if (hasUpdated) CapturePose();
            mode = selected;
            clip = profiles[selected].clip;
            // A new phase restarts the stride count with the new gait's stride length.
            phase = new GoatGaitPhase(profiles[selected].gait.strideMeters);
            // Clearing contact makes every stance foot pick a new anchor under the new gait.
            foreach (var foot in feet)
            {
                foot.contact = false;
            }
        }

        /// Turn the whole body onto the terrain for this frame from the
        /// level facing, so no tilt accumulates between frames. The hips
        /// pitch with a share of the slope along the facing and roll with a
        /// share of the slope across it (the legacy branch turns them onto
        /// the terrain normal instead), with the slope limited to 35 degrees.
        private void AlignToTerrain(float heading, float scale, Func<float, float, float> groundY)
        {
            if (!float.IsFinite(heading))
            {
                throw new ArgumentException(
                    "Goat terrain alignment needs a finite heading in radians.");
            }

            var (east, north) = Torlavex.World.SiteFrame.FromUnity(root.position);
            // Half-width of the central-difference sample, at least 0.1. With scale 2 it is 0.9,
            // so the two heights for each gradient are 1.8 apart.
            var span = Mathf.Max(0.1f, scale * 0.45f);
            // fallSouth is the height gradient along east, and fallEast the gradient along north,
            // both from central differences.
            var fallSouth = (groundY(east + span, north) - groundY(east - span, north)) / (2f * span);
            var fallEast = (groundY(east, north + span) - groundY(east, north - span)) / (2f * span);
            if (!float.IsFinite(fallSouth) || !float.IsFinite(fallEast))
            {
                throw new InvalidOperationException(
                    "Goat terrain alignment received a non-finite terrain height.");
            }
            // Steepness of the sampled plane. Above the limit, both components shrink by the same
            // factor and keep their direction. A gradient of 1 (45 degrees) is scaled to about
            // 0.70, which gives 35 degrees in TerrainTiltRadians.
            var along = Mathf.Sqrt(fallSouth * fallSouth + fallEast * fallEast);
            TerrainTiltLimited = along > TiltLimit;
            if (TerrainTiltLimited)
            {
                fallSouth *= TiltLimit / along;
                fallEast *= TiltLimit / along;
            }
            TerrainTiltRadians = Mathf.Atan(Mathf.Sqrt(fallSouth * fallSouth + fallEast * fallEast));

            // Facing in site coordinates.
            var sinHeading = Mathf.Sin(heading);
            var cosHeading = Mathf.Cos(heading);

            // Ground height at an offset along and across the facing.
            float Ground(float distanceAlong, float distanceAcross) => groundY(
                east + sinHeading * distanceAlong + cosHeading * distanceAcross,
                north + cosHeading * distanceAlong - sinHeading * distanceAcross);

            // Legacy mode sets the rotation straight from the gradient plane, with up along its
            // normal and forward along the plane in the heading direction. It returns before the
            // root is lowered.
            if (LegacyTerrain)
            {
                var groundNormal = new Vector3(-fallSouth, 1f, -fallEast).normalized;
                var legacySurfaceForward = new Vector3(
                    sinHeading,
                    fallSouth * sinHeading + fallEast * cosHeading,
                    cosHeading).normalized * rig.forwardSign;
                root.rotation = Quaternion.LookRotation(
                    Torlavex.World.SiteFrame.ToUnity(
                        legacySurfaceForward.x, legacySurfaceForward.y, legacySurfaceForward.z),
                    Torlavex.World.SiteFrame.ToUnity(
                        groundNormal.x, groundNormal.y, groundNormal.z));
                return;
            }

            // The body samples the ground at the ends and sides of a rectangle centred on the
            // root, 0.56 of scale along the facing and 0.19 across it.
            var footprintLength = 0.56f * scale;
            var footprintWidth = 0.19f * scale;
            // Pitch comes from the front sample minus the back one. A rise of 0.1 over a 0.56
            // footprint is about 10.1 degrees, which the 0.85 share turns into about 8.6.
            var pitch = Mathf.Atan(
                (Ground(footprintLength / 2f, 0f) - Ground(-footprintLength / 2f, 0f))
                / footprintLength)
                        * PitchFollow;
            // Roll uses the sample at the negative across offset minus the one at the positive
            // offset.
            var roll = Mathf.Atan(
                (Ground(0f, -footprintWidth / 2f) - Ground(0f, footprintWidth / 2f))
                / footprintWidth)
                       * RollFollow;
            // Pitch is clamped to 35 degrees as an angle. Roll is not clamped here.
            var pitchLimit = Mathf.Atan(TiltLimit);
            pitch = Mathf.Clamp(pitch, -pitchLimit, pitchLimit);
            // The level facing is rebuilt from the heading on every call, so root rotation from
            // earlier frames never feeds in.
            var level = Quaternion.LookRotation(
                Torlavex.World.SiteFrame.ToUnity(sinHeading, 0f, cosHeading) * rig.forwardSign,
                Vector3.up);
            // forwardSign flips these axes together with the facing.
            var pitchAxis = level * Vector3.right * rig.forwardSign;
            var rollAxis = level * Vector3.forward * rig.forwardSign;

            // Pitch and roll are both applied to the level facing.
            var orientedHips = Quaternion.AngleAxis(-pitch * Mathf.Rad2Deg, pitchAxis)
                               * Quaternion.AngleAxis(roll * Mathf.Rad2Deg, rollAxis)
                               * level;
            root.rotation = orientedHips;

            // Lower the body by how far the tilted footprint rises above the
            // ground at its highest corner, by at most a quarter of the scale.
            var depth = 0f;
            // Each candidate is one corner of the footprint: 0 and 1 at the front, 2 and 3 at the
            // back, and the even ones at the positive across offset.
            for (var candidate = 0; candidate < 4; candidate++)
            {
                var offAlong = candidate < 2 ? footprintLength / 2f : -footprintLength / 2f;
                var offAcross = candidate % 2 == 0 ? footprintWidth / 2f : -footprintWidth / 2f;
                // Corner height on the tilted body plane through the root. depth stays zero when
                // every corner is at or below the ground.
                var hipY = root.position.y
                           + Mathf.Tan(pitch) * offAlong
                           - Mathf.Tan(roll) * offAcross;
                depth = Mathf.Max(depth, hipY - Ground(offAlong, offAcross));
            }
            // At scale 1 the drop is capped at 0.25.
            root.position -= Vector3.up * Mathf.Min(depth, 0.25f * scale);
        }

        /// <summary>A goat folding down onto the ground by `fraction` (zero
        /// to one), aligned to the slope, blending out of the last moving
        /// pose when sitting began part way.</summary>
        public void Sit(float fraction, float scale, float heading, Func<float, float, float> groundY)
        {
            if (!float.IsFinite(fraction) || fraction < 0f || fraction > 1f)
            {
                throw new ArgumentException("Goat sitting fraction must be between zero and one.");
            }
            if (body == null)
            {
                throw new InvalidOperationException(
                    "Goat sitting needs the authored root bone. Load the matching goat rig.");
            }
            // The first Sit after an Update decides, once, whether to blend. It blends only when
            // the goat has been updated and sitting starts below one; sitting that starts at 1
            // snaps straight into the pose.
            if (!sitBlendChosen)
            {
                sitBlendChosen = true;
                sitBlend = hasUpdated && fraction < 1f ? new SitBlend
                {
                    start = fraction,
                    rootRotation = root.rotation,
                    bones = poses.Select(pose => (pose.bone.localPosition,
                        pose.bone.localRotation, pose.bone.localScale)).ToArray(),
                } : null;
            }

            // Sitting is built from the rest pose rather than the clip, so every frame starts from
            // the same bones.
            foreach (var pose in poses)
            {
                pose.bone.localPosition = pose.restPosition;
                pose.bone.localRotation = pose.restRotation;
                pose.bone.localScale = pose.restScale;
            }
            // Ends any cross-fade from Update so it does not carry on over the sitting pose.
            transitionElapsed = -1f;
            AlignToTerrain(heading, scale, groundY);

            // Smoothstep of the fraction: 0.25 eases to about 0.16, 0.5 to 0.5, and 0.75 to about
            // 0.84.
            var easedFraction = fraction * fraction * (3f - 2f * fraction);

            // Each hoof draws in under the body and toward its hip as the
            // goat folds, set on the ground.
            foreach (var foot in feet)
            {
                Hold(foot);
                // The sole in root space. Its x narrows by up to 40 percent at full sit, and its z
                // is drawn toward the hip's z. At eased 0.5, x shrinks by 20 percent and z moves
                // halfway.
                var bhSole = root.InverseTransformPoint(foot.hoof.TransformPoint(foot.rig.contactOffset));
                bhSole.x *= 1f - 0.4f * easedFraction;
                var upper = root.InverseTransformPoint(foot.solver.upper.position);
                bhSole.z += (upper.z - bhSole.z) * easedFraction;
                var paneled = root.TransformPoint(bhSole);
                // Sets the drawn-in point's height to the ground at that spot.
                paneled.y = Ground(groundY, paneled);
                foot.anchor = paneled;
                // Contact stays false because sit anchors are recomputed on every frame.
                foot.contact = false;
            }

            // At full sit the body bone drops by the belly height less 0.01. The drop is in the
            // bone's local space and is not multiplied by scale, unlike the leg tolerances.
            body.localPosition -= new Vector3(
                0f, (rig.bellyHeightMeters - 0.01f) * easedFraction, 0f);
            ResetStats();
            foreach (var foot in feet)
            {
                // A leg more than 0.025 of scale short of its anchor counts as unreachable. The
                // pose is kept either way.
                if (Plant(foot, scale) > 0.025f * scale)
                {
                    UnreachableFeet++;
                }
            }

            if (sitBlend == null) return;

            // Blend from the pose held when sitting began to the sitting pose.
            var blend = Mathf.Clamp01((fraction - sitBlend.start) / (1f - sitBlend.start));
            var eased = blend * blend * (3f - 2f * blend);
            for (var index = 0; index < poses.Count; index++)
            {
                var bone = poses[index].bone;
                var (position, rotation, boneScale) = sitBlend.bones[index];
                // The weight 1 - eased keeps the captured pose at the start and reaches the
                // sitting pose at fraction 1.
                bone.localPosition = Vector3.Lerp(bone.localPosition, position, 1f - eased);
                bone.localRotation = Quaternion.Slerp(bone.localRotation, rotation, 1f - eased);
                bone.localScale = Vector3.Lerp(bone.localScale, boneScale, 1f - eased);
            }
            root.rotation = Quaternion.Slerp(root.rotation, sitBlend.rootRotation, 1f - eased);
        }

        /// A goat lying down on the ground: aligned to the slope like the
        /// sit, belly lowered, all four legs folded under the body. While
        /// `fraction` is below one the moving pose is updated underneath and
        /// blended into the lie; once fully lying, the last step is held.
        public GoatGaitPhase.Step Rest(float fraction, string command, double distance,
                                       float scale, bool blocked, bool moving,
                                       Func<float, float, float> groundY,
                                       float heading, string gait, float deltaSeconds)
        {
            if (!float.IsFinite(fraction))
            {
                throw new ArgumentException("A goat's lying fraction must be finite.");
            }
            if (body == null)
            {
                throw new InvalidOperationException(
                    "Goat lying needs the authored root bone. Load the matching goat rig.");
            }
            // Unlike Sit, an out-of-range fraction is clamped here rather than rejected.
            fraction = Mathf.Clamp01(fraction);
            var easedFraction = fraction * fraction * (3f - 2f * fraction);

            // Once fully lying, the step from the last update is kept rather
            // than advanced.
            var motion = easedFraction >= 1f && restStep.HasValue
                ? restStep.Value
                : Update(command, distance, scale, blocked, moving, groundY,
                         heading, gait, deltaSeconds);
            // The step is stored on every call so that a later full-lying frame has one to repeat.
            // Below full lying, Update still runs each frame, so walking, gait blends and IK go on
            // underneath the blend.
            restStep = motion;

            // At zero the goat is fully up. The Update pose is left untouched, and the held step
            // is dropped so a later lie starts from a fresh one.
            if (easedFraction <= 0f)
            {
                restStep = null;
                return motion;
            }

            // Keep the moving pose to blend from.
            if (easedFraction < 1f)
            {
                if (standingPose == null)
                {
                    standingPose = new (Vector3 position, Quaternion rotation, Vector3 scale)[poses.Count];
                }
                for (var index = 0; index < poses.Count; index++)
                {
                    standingPose[index] = (poses[index].bone.localPosition,
                                           poses[index].bone.localRotation,
                                           poses[index].bone.localScale);
                }
            }
            // Lying is built from the rest pose on each frame, replacing the Update pose that was
            // just saved.
            foreach (var pose in poses)
            {
                pose.bone.localPosition = pose.restPosition;
                pose.bone.localRotation = pose.restRotation;
                pose.bone.localScale = pose.restScale;
            }

            // Lower the body until the belly rests just above the ground.
            AlignToTerrain(heading, scale, groundY);
            // Drops the body bone by the belly height less LieBelly, in the bone's local space.
            body.localPosition -= new Vector3(
                0f, rig.bellyHeightMeters - LieBelly, 0f);

            foreach (var foot in feet)
            {
                Hold(foot);
                // Folded sets both the anchor and foot.fold, which is used as the pole when
                // planting below.
                foot.anchor = Folded(foot, scale, groundY);
                foot.contact = false;
            }

            // Life motion is applied before planting so the folded legs follow the moved body.
            Life?.Apply(root, rig.forwardSign);
            ResetStats();
            foreach (var foot in feet)
            {
                if (Plant(foot, scale, foot.fold) > 0.025f * scale)
                {
                    UnreachableFeet++;
                }
            }

            // At full lying there is no moving pose to blend from, so standingPose is not read.
            if (easedFraction >= 1f)
            {
                return motion;
            }

            // Blends by the eased fraction: at fraction 0.5 each bone sits halfway between the
            // moving pose and the lie.
            for (var index = 0; index < poses.Count; index++)
            {
                var bone = poses[index].bone;
                var (position, rotation, boneScale) = standingPose[index];
                bone.localPosition = Vector3.Lerp(position, bone.localPosition, easedFraction);
                bone.localRotation = Quaternion.Slerp(rotation, bone.localRotation, easedFraction);
                bone.localScale = Vector3.Lerp(boneScale, bone.localScale, easedFraction);
            }
            return motion;
        }

        /// <summary>
        /// Runs one moving frame and returns the step from GoatGaitPhase.Update. Each call selects
        /// the gait and samples a clip, cross-fades after a state change and aligns to the terrain.
        /// It then applies the leap and Life motion and plants the feet.
        /// </summary>
        public GoatGaitPhase.Step Update(string command, double distance,
                                         float scale, bool blocked, bool moving,
                                         Func<float, float, float> groundY,
                                         float heading, string gait,
                                         float deltaSeconds, GoatLeap leap = default(GoatLeap))
        {
            // Any moving frame ends a sitting spell, so the next Sit chooses its blend again.
            sitBlendChosen = false;
            sitBlend = null;
            // A goat that is not moving, or is blocked, keeps the walk
            // profile.
            SelectGait(moving && !blocked ? (gait ?? "walk") : "walk");
            // The phase advances on every Update, including standing and leaping frames. Only the
            // walk or run clip reads its Phase, while the stance tests below read Phase and
            // Cycles.
            var step = phase.Update(command, distance, scale, blocked);
            var standing = standClip != null && !moving;
            var leaping = jumpClip != null && leap.Active;
            using (var markerScope = Torlavex.PerfMarkers.GoatClip.Auto())
            {
                // A change of stand or leap state starts a cross-fade from the last pose. A gait
                // change has already captured its own in SelectGait.
                if (standing != this.standing || leaping != this.leaping)
                {
                    if (hasUpdated)
                    {
                        CapturePose(leaping && !this.leaping
                            ? LeapTransitionSeconds : TransitionSeconds);
                    }
                }

                // At take-off, each foot's current jump window sets its role. A planted foot in a
                // window keeps it, a planted foot outside every window has none, and a swinging
                // foot skips the window it is in.
                if (leaping && !this.leaping)
                {
                    // Feet on the ground at take-off keep the jump window they
                    // are in; feet in the air skip it.
                    foreach (var foot in feet)
                    {
                        var keeps = JumpWindow(foot, leap.Progress);
                        foot.window = foot.contact ? keeps : -1;
                        foot.skipWindow = foot.contact ? -1 : keeps;
                        foot.kept = foot.contact && keeps >= 0;
                    }
                }
                if (!leaping && this.leaping)
                {
                    // The jump has ended: every hoof is released.
                    foreach (var foot in feet)
                    {
                        // Clearing contact makes the next walk stance pick fresh anchors instead
                        // of reusing the jump's.
                        foot.contact = false;
                        foot.kept = false;
                        foot.release = -1f;
                    }
                }

                this.standing = standing;
                this.leaping = leaping;
                if (leaping)
                {
                    // The jump clip is driven by leap progress, not time: progress 0.5 samples the
                    // middle of the clip.
                    jumpClip.SampleAnimation(clipRoot, leap.Progress * jumpClip.length);
                }
                else if (standing)
                {
                    // Frame time is clamped to 0 to 0.1 s, so a stall or a negative delta cannot
                    // push the idle or a blend far ahead.
                    standTime += Mathf.Clamp(deltaSeconds, 0f, 0.1f);
                    standClip.SampleAnimation(clipRoot, standTime % standClip.length);
                }
                else
                {
                    // Phase is a fraction of the cycle, so phase 0.25 samples a quarter of the
                    // clip length.
                    clip.SampleAnimation(clipRoot, (float)(step.Phase * clip.length));
                }
                if (transitionElapsed >= 0f)
                {
                    transitionElapsed += Mathf.Clamp(deltaSeconds, 0f, 0.1f);
                    // With a delta of 0.05 and the 0.18 s blend, the first frame gives amount
                    // about 0.28 and eased about 0.19. The bones therefore keep about 81 percent
                    // of the snapshot.
                    var amount = Mathf.Min(1f, transitionElapsed / transitionSeconds);
                    var eased = amount * amount * (3f - 2f * amount);
                    foreach (var pose in poses)
                    {
                        // `expression` bones stay on the clip so the gait keeps
                        // its breathing and ear motion.
                        if (pose.expression) continue;
                        pose.bone.localPosition = Vector3.Lerp(
                            pose.bone.localPosition, pose.position, 1f - eased);
                        pose.bone.localRotation = Quaternion.Slerp(
                            pose.bone.localRotation, pose.rotation, 1f - eased);
                    }
                    if (amount >= 1f)
                    {
                        transitionElapsed = -1f;
                        // Once the blend ends, feet outside a jump are set
                        // down afresh.
                        if (!leaping)
                        {
                            foreach (var foot in feet) foot.contact = false;
                        }
                    }
                }
                this.hasUpdated = true;
            }

            using (var markerScope = Torlavex.PerfMarkers.GoatAlign.Auto())
            {
                AlignToTerrain(heading, scale, groundY);
            }

            // The leap tilts the finished pose about its cross axis and
            // raises it whole.
            if (leap.Active)
            {
                // Applied after alignment, because Leap turns the root from the rotation
                // AlignToTerrain just set.
                Leap(heading, leap, scale);
            }

            // Life motion of head and body goes on top of the pose.
            using (var markerScope = Torlavex.PerfMarkers.GoatLife.Auto())
            {
                if (Life != null) Life.Apply(root, rig.forwardSign);
            }

            using (var markerScope = Torlavex.PerfMarkers.GoatLegs.Auto())
            {
                ResetStats();
                // stance maps each foot id to its take and landing phases for the active gait.
                var stance = profiles[mode].gait.stance;
                // True while a cross-fade runs. Swinging feet then go through Free so they stay
                // above the ground.
                var easing = transitionElapsed >= 0f;

                foreach (var foot in feet)
                {
                    if (leaping)
                    {
                        // In a leap with the jump clip, planting follows the jump's contact
                        // windows. The gait stance only decides whether a kept foot may stay.
                        var (take, landing) = stance[foot.rig.id];
                        PlantJump(
                            foot, leap.Progress, groundY, scale,
                            GoatGaitPhase.FootInStance(
                                step.Phase, take, landing), deltaSeconds);
                        continue;
                    }

                    if (leap.Lift > 0f)
                    {
                        // A leap without the jump clip: every hoof is off the
                        // ground and folds toward the body by the tuck.
                        foot.contact = false;
                        if (leap.Tuck > 0f)
                        {
                            Fold(foot, leap.Tuck);
                        }
                        continue;
                    }

                    var (take2, landing2) = stance[foot.rig.id];
                    // A goat that is not moving treats every foot as in stance.
                    var runDown = !moving || GoatGaitPhase.FootInStance(
                        step.Phase, take2, landing2);
                    // The cycle count is measured from this foot's take phase, so it ticks when
                    // the foot's own stance begins. With take 0.6, Cycles 3.7 gives cycle 3 and
                    // Cycles 3.5 gives 2.
                    var cycle = (long)Math.Floor(step.Cycles - take2);
                    if (!runDown)
                    {
                        // Swinging: while a gait blend runs the hoof is kept
                        // above the ground.
                        foot.contact = false;
                        if (easing) Free(foot, groundY, scale, 0f);
                        continue;
                    }

                    // Captures the clip's hoof rotation before IK moves the leg, so Reach can
                    // restore it.
                    Hold(foot);
                    // The anchor is kept while the foot stays in the same stance cycle, which pins
                    // the hoof as the body moves. A new cycle, lost contact or a phase reset sets
                    // it down again.
                    if (!foot.contact || foot.cycle != cycle || step.ResetContacts)
                    {
                        // A new stance sets the hoof down where the clip put
                        // it, on the ground.
                        var set = foot.hoof.TransformPoint(foot.rig.contactOffset);
                        set.y = Ground(groundY, set);
                        foot.anchor = set;
                    }

                    foot.contact = true;
                    foot.cycle = cycle;
                    if (Plant(foot, scale) > 0.025f * scale)
                    {
                        // A hoof the leg cannot reach is lifted and set down
                        // afresh on the next stance frame.
                        foot.contact = false;
                        UnreachableFeet++;
                    }
                }

                return step;
            }
        }

        /// Clears the planting counts before a pose plants its feet.
        private void ResetStats()
        {
            StanceFeet = 0;
            UnreachableFeet = 0;
            MaxContactErrorMeters = 0f;
        }

        /// <summary>
        /// Plants one foot during a jump by its contact windows. Outside a window, or in the window
        /// it skips, the foot is freed and eases away from its anchor. Inside a window, it is
        /// pinned at the anchor set when the window began.
        /// </summary>
        private void PlantJump(FootState foot, float progress,
                               Func<float, float, float> groundY,
                               float scale, bool runDown, float deltaSeconds)
        {
            var window = JumpWindow(foot, progress);
            if (foot.kept && !runDown)
            {
                // A kept foot whose gait stance has ended lets go for the
                // rest of this window.
                foot.kept = false;
                foot.skipWindow = window;
            }
            if (window < 0 || window == foot.skipWindow)
            {
                if (foot.contact) LetGo(foot, foot.anchor);
                foot.contact = false;
                foot.window = -1;
                foot.kept = false;
                Free(foot, groundY, scale, deltaSeconds);
                return;
            }
            Hold(foot);
            // A new window or regained contact sets a fresh anchor, and that foot no longer counts
            // as kept from take-off.
            if (!foot.contact || foot.window != window)
            {
                var set = foot.hoof.TransformPoint(foot.rig.contactOffset);
                set.y = Ground(groundY, set);
                foot.anchor = set;
                foot.kept = false;
            }
            foot.contact = true;
            foot.window = window;
            foot.release = -1f;
            // A kept foot gets the tighter limit: at scale 1 that is 0.005, against 0.025 for the
            // others.
            var limit = (foot.kept ? KeptReach : 0.025f) * scale;
            if (Plant(foot, scale) <= limit)
            {
                return;
            }
            /*
             * Out of reach: the foot lets go from where the clip holds it. A
             * kept foot is done with this window; any other counts as
             * unreachable.
             */
            var lifted = foot.hoof.TransformPoint(foot.rig.contactOffset);
            LetGo(foot, lifted);
            foot.contact = false;
            if (foot.kept)
            {
                foot.kept = false;
                foot.skipWindow = window;
                return;
            }
            UnreachableFeet++;
        }

        /// <summary>
        /// Starts the release ease that Free runs from the given sole point.
        /// </summary>
        private static void LetGo(FootState foot, Vector3 sole)
        {
            foot.release = 0f;
            foot.releaseFrom = sole;
        }

        /// <summary>
        /// Moves a swinging hoof toward where the clip holds it. For ReleaseSeconds after a let-go
        /// it eases from the release point, and it is raised to the ground when the clip would put
        /// it below. The IK is skipped when nothing needs to change.
        /// </summary>
        private void Free(FootState foot, Func<float, float, float> groundY, float scale, float deltaSeconds)
        {
            var sole = foot.hoof.TransformPoint(foot.rig.contactOffset);
            var target = sole;
            if (foot.release >= 0f)
            {
                foot.release += Mathf.Clamp(deltaSeconds, 0f, 0.1f);
                // With 0.02 s frames, four frames complete the 0.08 s ease.
                var amount = Mathf.Clamp01(foot.release / ReleaseSeconds);
                target = Vector3.Lerp(foot.releaseFrom, sole,
                                      amount * amount * (3f - 2f * amount));
                if (amount >= 1f)
                {
                    foot.release = -1f;
                }
            }
            // A free hoof never goes below the ground.
            target.y = Mathf.Max(target.y, Ground(groundY, target));
            // Skips the solve when the target is within about 1e-5 of the sole.
            if ((target - sole).sqrMagnitude < 1e-10f)
            {
                return;
            }
            Hold(foot);
            foot.anchor = target;
            Reach(foot, scale);
        }

        /// Which of the foot's contact windows in the jump rig holds it down
        /// at this progress; negative while it is in the air.
        private int JumpWindow(FootState foot, float progress)
        {
            // Windows are (start, end) progress pairs checked inclusively in order, so at a
            // boundary shared by two windows the earlier one wins.
            var windows = rig.jump.contacts[foot.rig.id];
            for (var index = 0; index < windows.Length; index++)
            {
                if (progress >= windows[index].Item1 && progress <= windows[index].Item2)
                {
                    return index;
                }
            }
            return -1;
        }

        /// Tilt the posed body about its own right axis at the hips and raise
        /// it whole above the IK, before the feet are pinned.
        private void Leap(float heading, GoatLeap leap, float scale)
        {
            // The pitch axis comes from a level facing, as in AlignToTerrain, but the turn is
            // applied on top of the slope-aligned rotation.
            var level = Quaternion.LookRotation(
                Torlavex.World.SiteFrame.ToUnity(
                    Mathf.Sin(heading), 0f, Mathf.Cos(heading))
                    * rig.forwardSign,
                Vector3.up);
            var pitchAxis = level * Vector3.right * rig.forwardSign;
            root.rotation = Quaternion.AngleAxis(
                -leap.Pitch * Mathf.Rad2Deg, pitchAxis) * root.rotation;
            root.position += Vector3.up * leap.RootLift(scale);
        }

        /// <summary>
        /// Fold one leg for a leap: by `tuck`, the hoof moves from where the
        /// clip holds it toward a point below and behind the top of the leg.
        /// </summary>
        private void Fold(FootState foot, float tuck)
        {
            var solver = foot.solver;
            var shoulder = foot.top.position;
            var hoofStart = solver.end.position;
            var length = 0f;
            // Sums bone lengths by walking parents from the solver end until it reaches top.
            for (var bone = solver.end; bone != foot.top; bone = bone.parent)
            {
                length += Vector3.Distance(bone.position, bone.parent.position);
            }
            var forward = root.TransformDirection(
                new Vector3(0f, 0f, rig.forwardSign));
            // A leg whose pole points forward along the facing counts as hindFolds. It folds to
            // 0.68 of the leg length below the top and 0.12 behind it. Other legs fold to 0.72
            // below and 0.3 behind.
            var hindFolds = foot.rig.pole.z * rig.forwardSign > 0f;
            var draw = hindFolds ? 0.68f : 0.72f;
            var target = shoulder - root.up * (length * draw)
                                  - forward * (length * (hindFolds ? 0.12f : 0.3f));
            // A tuck of 0 leaves the hoof where the clip put it, and a tuck of 1 reaches the
            // folded point.
            solver.Solve(Vector3.Lerp(hoofStart, target, tuck),
                         root.TransformDirection(foot.rig.pole));
        }

        /// Target of a leg folded under a lying goat: the knee set just above
        /// the ground toward the leg's bend, hind knees spread outward, and
        /// the lower leg laid back from the knee onto the ground.
        private Vector3 Folded(FootState foot, float scale,
                               Func<float, float, float> groundY)
        {
            var upper = foot.solver.upper.position;
            var lower = foot.solver.lower.position;
            var upperLength = Vector3.Distance(upper, lower);
            var lowerLength = Vector3.Distance(
                lower, foot.solver.end.position);
            var sole = LieBelly * scale;
            var bend = root.TransformDirection(foot.rig.pole);
            bend.y = 0f;
            // The bend direction is flattened to horizontal. When the pole is vertical, the root's
            // forward is used instead.
            var toward = bend.sqrMagnitude > 1e-8f
                ? bend.normalized : root.forward;
            var front = root.TransformDirection(new Vector3(0f, 0f, rig.forwardSign));
            var side = root.TransformDirection(new Vector3(
                Mathf.Sign(root.InverseTransformPoint(upper).x), 0f, 0f));
            side.y = 0f;
            if (side.sqrMagnitude > 1e-8f)
            {
                // A leg whose bend points against the facing gets 0.9 of the outward side added,
                // and any other leg 0.15. The sum is then renormalized.
                toward = (toward + side.normalized
                          * (Vector3.Dot(toward, front) < 0f ? HindSpread : 0.15f))
                         .normalized;
            }
            // Knee height above the ground, kept between 0 and the upper length. The knee sits
            // that far down and the rest of the upper length out along toward. An upper of 0.3
            // with height 0.18 places the knee 0.24 out.
            var height = Mathf.Clamp(upper.y - Ground(groundY, upper) - sole,
                                     0f, upperLength);
            lower = upper + toward * Mathf.Sqrt(Mathf.Max(
                        0f, upperLength * upperLength - height * height))
                      + Vector3.down * height;
            var soleOffset = SoleFromEnd(foot, scale);
            var endTarget = lower - toward * lowerLength;
            // How far the ground under the shin's end lies below or above the knee, clamped to the
            // lower length. This pivots the shin down onto the ground.
            var drop = Mathf.Clamp(Ground(groundY, endTarget) - soleOffset.y - lower.y,
                                   -lowerLength, lowerLength);
            endTarget = lower - toward * Mathf.Sqrt(Mathf.Max(
                            0f, lowerLength * lowerLength - drop * drop))
                          + Vector3.up * drop;
            // The knee's direction serves as the pole when the fold is
            // planted.
            foot.fold = (lower - upper).normalized;
            // Adding the sole offset turns the end target into a sole anchor, from which Reach
            // subtracts the offset again.
            return endTarget + soleOffset;
        }

        /// <summary>
        /// Records the world hoof rotation and, when there is a pastern, its rotation and the
        /// pastern-to-hoof vector. Reach and SoleFromEnd read these, so Hold runs on the clip pose
        /// before each solve.
        /// </summary>
        private static void Hold(FootState foot)
        {
            foot.rotation = foot.hoof.rotation;
            if (foot.pastern == null) return;
            foot.pasternRotation = foot.pastern.rotation;
            foot.pasternToHoof = foot.hoof.position - foot.pastern.position;
        }

        /// <summary>
        /// World offset from the solver end to the sole: the pastern-to-hoof vector plus the scaled
        /// contact offset in the held hoof rotation. Without a pastern, pasternToHoof stays at its
        /// default of zero.
        /// </summary>
        private static Vector3 SoleFromEnd(FootState foot, float scale)
        {
            return foot.pasternToHoof + foot.rotation * (foot.rig.contactOffset * scale);
        }

        /// <summary>
        /// Counts the foot as planted and raises the worst error when this one is larger.
        /// </summary>
        private float Plant(FootState foot, float scale, Vector3? pole = null)
        {
            var error = Reach(foot, scale, pole);
            StanceFeet++;
            MaxContactErrorMeters = Mathf.Max(MaxContactErrorMeters, error);
            return error;
        }

        /// Solves the leg toward the foot's anchor, restores the held pastern
        /// and hoof rotations, and returns the distance left to the target.
        private float Reach(FootState foot, float scale, Vector3? pole = null)
        {
            // The solver moves the end bone, so its target is the anchor minus the sole offset.
            var target = foot.anchor - SoleFromEnd(foot, scale);
            var hint = pole ?? root.TransformDirection(foot.rig.pole);
            var error = foot.solver.Solve(target, hint);
            if (foot.pastern != null)
            {
                // Restoring the world rotations after the solve keeps pastern and hoof in the
                // clip's orientation however the knee turned.
                foot.pastern.rotation = foot.pasternRotation;
            }
            foot.hoof.rotation = foot.rotation;
            return error;
        }

        /// <summary>
        /// Ground height under a world point, read through its east and north site coordinates.
        /// </summary>
        private static float Ground(Func<float, float, float> groundY, Vector3 point)
        {
            var (east, north) = Torlavex.World.SiteFrame.FromUnity(point);
            return groundY(east, north);
        }
    }
}
