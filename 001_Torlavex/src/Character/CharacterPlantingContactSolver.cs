/*
 * Drives both arms of a rigged character through a planting motion that is keyed by a normalized
 * phase. Bind looks up the skeleton, fits clothing capsules around the torso and thighs from the
 * body mesh, and derives grip frames for both hands. Each frame, RestoreBeforeSample puts back the
 * animated arm rotations and Solve works on the freshly sampled pose. Solve refreshes the
 * capsules, then places the pot with the left arm according to the phase and moves the trowel with
 * the right arm. It then pushes the arms out of the capsules, lifts the hands clear of the soil,
 * re-seats both props on the final hands and stores LastMetrics. The smoothing and event state
 * lives in fields, so it carries over between Solve calls until the motion id changes or
 * ResetState runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Character
{
    public sealed partial class CharacterPlantingContactSolver
    {
        /// <summary>
        /// Clothing volume around one body segment. It runs from boneA to boneB, or along a
        /// fallback direction when boneB is missing, and is inflated by radius. Its index is
        /// significant: Bind builds pelvis, abdomen and chest at 0–2 and the left and right thighs
        /// at 3–4, and PushPointOutsideClothingCapsules treats index 3 and above as legs.
        /// </summary>
        private struct ClothingCapsule
        {
            /// <summary>
            /// A null boneA turns the capsule off in every loop that reads it.
            /// </summary>
            public Transform boneA;
            public Transform boneB;
            /// <summary>
            /// A direction in boneA's local space and a length in metres. Together they place
            /// worldB when boneB is null.
            /// </summary>
            public Vector3 fallbackDirLocal;
            public float fallbackLen;
            public float radius;
            /// <summary>
            /// Cached world endpoints. UpdateLiveClothingCapsules writes them each Solve, and every
            /// push and measurement in that frame reads them.
            /// </summary>
            public Vector3 worldA;
            public Vector3 worldB;
        }

        /// <summary>
        /// Fraction of the full upper-plus-lower arm length that SolveTwoBone lets a target sit
        /// from the shoulder, so the arm never locks straight.
        /// </summary>
        private const float TwoBoneMaxReach = 0.965f;
        /// <summary>
        /// Phase at which the left hand takes hold of the pot. From here until ReleasePhase the pot
        /// is carried.
        /// </summary>
        private const float PickUpPhase = 0.21f;
        private const float ReleasePhase = 0.61f;
        /// <summary>
        /// Soft clearance in metres that the smoothed lift tries to keep between the right hand's
        /// skin probes and the soil.
        /// </summary>
        private const float FingerSoilClear = 0.01f;
        /// <summary>
        /// Hard minimum skin clearance in metres. The unsmoothed lift and KeepHandSkinOffSoil
        /// enforce it every frame.
        /// </summary>
        private const float FingerSoilHardClear = 0.008f;

        /// <summary>
        /// Every transform below may be null except hips, the upper arms, forearms and hands, which
        /// Bind requires before it calls the constructor.
        /// </summary>
        private readonly Transform root;
        private readonly Transform hips;
        private readonly Transform spine;
        private readonly Transform spine1;
        private readonly Transform spine2;
        private readonly Transform neck;
        private readonly Transform leftShoulder;
        private readonly Transform leftArm;
        private readonly Transform leftForeArm;
        private readonly Transform leftHand;
        private readonly Transform leftMiddle1;
        private readonly Transform leftIndex1;
        private readonly Transform leftPinky1;
        private readonly Transform rightShoulder;
        private readonly Transform rightArm;
        private readonly Transform rightForeArm;
        private readonly Transform rightHand;
        private readonly Transform rightMiddle1;
        private readonly Transform rightIndex1;
        private readonly Transform rightPinky1;
        /// <summary>
        /// Bone lengths measured from the bind pose, with floors of 0.18 m for the upper arm and
        /// 0.16 m for the forearm.
        /// </summary>
        private readonly float leftUpperLen;
        private readonly float leftLowerLen;
        private readonly float rightUpperLen;
        private readonly float rightLowerLen;
        /// <summary>
        /// Body-size factor clamped to 0.86–1.14. Every distance in the solve is multiplied by it.
        /// </summary>
        private readonly float rigHeightScale;
        /// <summary>
        /// Outward arm rotation in degrees, derived in Bind from the measured chest half-width.
        /// </summary>
        private readonly float bodyArmSpreadDeg;
        /// <summary>
        /// Grip point in the right hand's local space, where the trowel's GripRight anchor should
        /// sit.
        /// </summary>
        private readonly Vector3 rightGripSocketInHand;
        /// <summary>
        /// Trowel orientation relative to the right hand: the trowel's world rotation is
        /// rightHand.rotation times this value.
        /// </summary>
        private readonly Quaternion rightTrowelRotInHand;
        /// <summary>
        /// Left-hand grip point and pot orientation in the left hand's local space. They play the
        /// same roles as the right-hand pair.
        /// </summary>
        private readonly Vector3 leftGripSocketInHand;
        private readonly Quaternion leftPotRotInHand;
        private readonly ClothingCapsule[] clothingCapsules;

        /// <summary>
        /// True between the capture in Solve and the next RestoreBeforeSample. While it is set, the
        /// saved rotations below hold the animated pose from before this solver touched the bones.
        /// </summary>
        private bool hasSaved;
        private Quaternion savedLShoulder;
        private Quaternion savedLArm;
        private Quaternion savedLForeArm;
        private Quaternion savedLHand;
        private Quaternion savedRShoulder;
        private Quaternion savedRArm;
        private Quaternion savedRForeArm;
        private Quaternion savedRHand;

        /// <summary>
        /// Phase from the previous squat_plant frame, used to detect when the pick-up and release
        /// phases are crossed.
        /// </summary>
        private bool hasPrevPhase;
        private float prevPhase;
        private bool potAttached;
        private int pickUpEventCount;
        private int releaseEventCount;
        /// <summary>
        /// Motion id of the last accepted Solve. A change of id clears the smoothing and event
        /// state.
        /// </summary>
        private string activeMotionId;
        private Vector3 smoothedLeftPole;
        private Vector3 smoothedRightPole;
        /// <summary>
        /// False until the first full right-arm pass. While false, SmoothScalar and the
        /// root-relative wrist smoothing snap straight to their targets.
        /// </summary>
        private bool hasRightSmoothState;
        private float smoothedRightPitchGuardW;
        private float smoothedRightPotPushOut;
        private float smoothedRightTipLift;
        /// <summary>
        /// The right wrist position and hand rotation, smoothed in the root's local frame so the
        /// character's own travel and turning are not filtered.
        /// </summary>
        private Vector3 smoothedRightWristRel;
        private Quaternion smoothedRightHandRotRel;

        private SurfaceContacts.Part leftHandSkin;
        private SurfaceContacts.Part rightHandSkin;
        /// <summary>
        /// Right-hand skin probe positions in the hand's local frame. They let
        /// PredictRightSkinClearance treat the hand as rigid and test a wrist pose before any bone
        /// moves.
        /// </summary>
        private Vector3[] rightSkinOffsets = Array.Empty<Vector3>();
        private bool hasRightSkinOffsets;

        /// <summary>
        /// Set when the planting props cannot be acquired, and cleared on the next successful
        /// acquisition or by ResetState.
        /// </summary>
        public bool PropsUnavailable { get; private set; }

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Parts with no probes count as absent, which makes every clearance check for that hand
        /// return +infinity. Replacing the right part resizes the offset cache to its probe count
        /// and marks it stale, so the next use recaptures it.
        /// </summary>
        public void SetHandSkinProbes(SurfaceContacts.Part left, SurfaceContacts.Part right)
        {
            leftHandSkin = left != null && left.probes.Length > 0 ? left : null;
            rightHandSkin = right != null && right.probes.Length > 0 ? right : null;
            rightSkinOffsets = rightHandSkin != null ? new Vector3[rightHandSkin.probes.Length] : Array.Empty<Vector3>();
            hasRightSkinOffsets = false;
        }

        /// <summary>
        /// Skins each probe from the part's current bone matrices, which it writes into
        /// part.matrices as a scratch buffer. It returns the lowest probe height above the ground
        /// sampled under that probe. When offsets is given, it also stores each probe relative to
        /// the hand. A null part or hand, or a part with no probes, returns +infinity.
        /// </summary>
        private static float MeasureSkinClearance(
            SurfaceContacts.Part part,
            Transform hand,
            Vector3[] offsets,
            Func<float, float, float> groundHeight,
            float fallbackFloorY)
        {
            if (part == null || hand == null) return float.PositiveInfinity;
            var matrices = part.matrices;
            for (int b = 0; b < matrices.Length; b++) matrices[b] = part.bones[b].localToWorldMatrix;
            var worldOrigin = hand.position;
            var handInv = Quaternion.Inverse(hand.rotation);
            var minClear = float.PositiveInfinity;
            for (int i = 0; i < part.probes.Length; i++)
            {
                var p = part.probes[i];
                var bs = part.boneOf[i];
                Vector3 pos;
                // A probe with one bone is transformed directly. Otherwise its bind-local
                // positions are blended by their weights.
                if (bs.Length == 1) pos = matrices[bs[0]].MultiplyPoint3x4(p.locals[0]);
                else
                {
                    pos = Vector3.zero;
                    for (int k = 0; k < bs.Length; k++) pos += p.weights[k] * matrices[bs[k]].MultiplyPoint3x4(p.locals[k]);
                }
                if (offsets != null) offsets[i] = handInv * (pos - worldOrigin);
                // Without a height function, every probe is compared against the single fallback
                // floor height.
                var floorY = groundHeight != null ? groundHeight(pos.x, pos.z) : fallbackFloorY;
                var clear = pos.y - floorY;
                if (clear < minClear) minClear = clear;
            }
            return minClear;
        }

        /// <summary>
        /// Records the right hand's current probe layout for later predictions and returns the
        /// present clearance.
        /// </summary>
        private float CaptureRightSkinOffsets(Func<float, float, float> groundHeight, float fallbackFloorY)
        {
            if (rightHandSkin == null || rightHand == null) return float.PositiveInfinity;
            var clear = MeasureSkinClearance(rightHandSkin, rightHand, rightSkinOffsets, groundHeight, fallbackFloorY);
            hasRightSkinOffsets = true;
            return clear;
        }

        /// <summary>
        /// Moves the cached probe offsets by a candidate wrist and rotation. It samples the ground
        /// only under the lowest probe, so one height query serves the whole hand. It returns
        /// +infinity until offsets have been captured.
        /// </summary>
        private float PredictRightSkinClearance(Vector3 wrist, Quaternion handRot, Func<float, float, float> groundHeight, float fallbackFloorY)
        {
            if (!hasRightSkinOffsets) return float.PositiveInfinity;
            var minClear = float.PositiveInfinity;
            var arg = wrist;
            for (int i = 0; i < rightSkinOffsets.Length; i++)
            {
                var pos = wrist + handRot * rightSkinOffsets[i];
                if (pos.y < minClear) { minClear = pos.y; arg = pos; }
            }
            var floorY = groundHeight != null ? groundHeight(arg.x, arg.z) : fallbackFloorY;
            return minClear - floorY;
        }

        /// <summary>
        /// Raises a hand whose skin is closer to the soil than FingerSoilHardClear. It does this by
        /// rotating the upper arm so the hand's point moves up by the shortfall, then restoring the
        /// hand's world rotation. Rotating about the shoulder moves the hand on an arc rather than
        /// straight up, so clearance is measured again and up to two passes are made. For example,
        /// a clearance of 0.002 m asks for a lift of 0.006 m.
        /// </summary>
        private float KeepHandSkinOffSoil(bool isLeft, Func<float, float, float> groundHeight, float fallbackFloorY)
        {
            var part = isLeft ? leftHandSkin : rightHandSkin;
            var arm = isLeft ? leftArm : rightArm;
            var hand = isLeft ? leftHand : rightHand;
            var offsets = isLeft ? null : rightSkinOffsets;
            if (part == null || arm == null || hand == null) return float.PositiveInfinity;
            var clear = MeasureSkinClearance(part, hand, offsets, groundHeight, fallbackFloorY);
            // Measuring the right hand also refreshes its offset cache, so later predictions
            // follow the pose this step leaves.
            if (!isLeft) hasRightSkinOffsets = true;
            for (int pass = 0; pass < 2 && clear < FingerSoilHardClear - 0.0001f; pass++)
            {
                var rot = hand.rotation;
                var origin = hand.position;
                AimBone(arm, origin, origin + Vector3.up * (FingerSoilHardClear - clear));
                hand.rotation = rot;
                clear = MeasureSkinClearance(part, hand, offsets, groundHeight, fallbackFloorY);
            }
            return clear;
        }

        public PlantingContactMetrics LastMetrics { get; private set; }

        /// <summary>
        /// Only Bind calls this, after it has checked that the required bones exist.
        /// </summary>
        private CharacterPlantingContactSolver(
            Transform root,
            Transform hips,
            Transform spine,
            Transform spine1,
            Transform spine2,
            Transform neck,
            Transform leftShoulder,
            Transform leftArm,
            Transform leftForeArm,
            Transform leftHand,
            Transform leftMiddle1,
            Transform leftIndex1,
            Transform leftPinky1,
            Transform rightShoulder,
            Transform rightArm,
            Transform rightForeArm,
            Transform rightHand,
            Transform rightMiddle1,
            Transform rightIndex1,
            Transform rightPinky1,
            float heightMeters,
            float bodyArmSpreadDeg,
            ClothingCapsule[] clothingCapsules)
        {
            this.root = root;
            this.hips = hips;
            this.spine = spine;
            this.spine1 = spine1;
            this.spine2 = spine2;
            this.neck = neck;
            this.leftShoulder = leftShoulder;
            this.leftArm = leftArm;
            this.leftForeArm = leftForeArm;
            this.leftHand = leftHand;
            this.leftMiddle1 = leftMiddle1;
            this.leftIndex1 = leftIndex1;
            this.leftPinky1 = leftPinky1;
            this.rightShoulder = rightShoulder;
            this.rightArm = rightArm;
            this.rightForeArm = rightForeArm;
            this.rightHand = rightHand;
            this.rightMiddle1 = rightMiddle1;
            this.rightIndex1 = rightIndex1;
            this.rightPinky1 = rightPinky1;
            this.bodyArmSpreadDeg = bodyArmSpreadDeg;
            this.clothingCapsules = clothingCapsules;

            // Height is compared with 1.72 m. A height of 1.9 m gives about 1.105, 2.0 m is
            // clamped to 1.14, and anything up to 0.5 m counts as unknown and gives 1.
            rigHeightScale = heightMeters > 0.5f ? Mathf.Clamp(heightMeters / 1.72f, 0.86f, 1.14f) : 1f;
            leftUpperLen = leftArm != null && leftForeArm != null
                ? Mathf.Max(0.18f, Vector3.Distance(leftArm.position, leftForeArm.position))
                : 0.270f * rigHeightScale;
            leftLowerLen = leftForeArm != null && leftHand != null
                ? Mathf.Max(0.16f, Vector3.Distance(leftForeArm.position, leftHand.position))
                : 0.240f * rigHeightScale;
            rightUpperLen = rightArm != null && rightForeArm != null
                ? Mathf.Max(0.18f, Vector3.Distance(rightArm.position, rightForeArm.position))
                : 0.270f * rigHeightScale;
            rightLowerLen = rightForeArm != null && rightHand != null
                ? Mathf.Max(0.16f, Vector3.Distance(rightForeArm.position, rightHand.position))
                : 0.240f * rigHeightScale;

            // Builds a hand frame from the knuckles: fwd points toward the middle knuckle and up
            // is perpendicular to the knuckle line. The sign of across is flipped so it always
            // points from pinky toward index, which makes the frame independent of bone axis
            // conventions.
            if (rightHand != null && rightMiddle1 != null && rightIndex1 != null && rightPinky1 != null)
            {
                var fwd = (rightMiddle1.position - rightHand.position).normalized;
                var up  = Vector3.Cross(rightPinky1.position - rightIndex1.position, fwd).normalized;
                var across = Vector3.Cross(up, fwd).normalized;
                if (Vector3.Dot(across, rightIndex1.position - rightPinky1.position) < 0f) across = -across;
                // The grip point sits slightly back from the middle knuckle and above it, scaled
                // by body size.
                var targetMid = rightMiddle1.position - fwd * (0.015f * rigHeightScale) + up * (0.035f * rigHeightScale);
                rightGripSocketInHand = Quaternion.Inverse(rightHand.rotation) * (targetMid - rightHand.position);

                // 0.9755 and 0.22 form a unit pair, so the blade axis runs mostly across the palm
                // with a small forward lean, and bladeNormal is perpendicular to it within the
                // horizontal pair.
                var bladeAxis = (across * 0.9755f + fwd * 0.22f).normalized;
                var bladeNormal = across * 0.22f - fwd * 0.9755f;
                var bladeUp = Vector3.ProjectOnPlane(-up * 0.78f + bladeNormal * 0.62f, bladeAxis).normalized;
                // If the up hint is parallel to the blade axis, the projection collapses, so the
                // hand's down direction is used instead to keep LookRotation well defined.
                if (bladeUp.sqrMagnitude < 1e-4f) bladeUp = -up;
                var trowelRot = Quaternion.LookRotation(bladeAxis, bladeUp);
                rightTrowelRotInHand = Quaternion.Inverse(rightHand.rotation) * trowelRot;
            }
            else
            {
                // Without knuckle bones, a fixed offset and no extra rotation stand in for the
                // grip frame.
                rightGripSocketInHand = new Vector3(0f, 0.06f, 0.02f);
                rightTrowelRotInHand = Quaternion.identity;
            }

            if (leftHand != null && leftMiddle1 != null && leftIndex1 != null && leftPinky1 != null)
            {
                var fwd   = (leftMiddle1.position - leftHand.position).normalized;
                // The left frame uses the opposite cross order to the right, and up is flipped
                // toward the index side. The pot's up axis ends up on the index side of the left
                // hand.
                var across = Vector3.Cross(fwd, leftPinky1.position - leftIndex1.position).normalized;
                var up    = Vector3.Cross(fwd, across).normalized;
                if (Vector3.Dot(up, leftIndex1.position - leftPinky1.position) < 0f) up = -up;
                var targetMid = leftMiddle1.position - fwd * (FingerSoilHardClear * rigHeightScale) + across * (0.024f * rigHeightScale);
                leftGripSocketInHand = Quaternion.Inverse(leftHand.rotation) * (targetMid - leftHand.position);

                var potN  = up;
                var potZ = Vector3.ProjectOnPlane(fwd, potN).normalized;
                // Falls back to a forward axis built from across when the fingers point along the
                // pot's up axis.
                if (potZ.sqrMagnitude < 1e-4f) potZ = Vector3.Cross(across, potN).normalized;
                var potRot = Quaternion.LookRotation(potZ, potN);
                leftPotRotInHand = Quaternion.Inverse(leftHand.rotation) * potRot;
            }
            else
            {
                leftGripSocketInHand = new Vector3(0f, 0.06f, 0.02f);
                leftPotRotInHand = Quaternion.identity;
            }
        }

        /// <summary>
        /// Resolves the arm transforms by their Mixamo name from the body's skeleton
        /// array and sizes the clothing capsules from the body mesh.
        /// </summary>
        public static CharacterPlantingContactSolver Bind(
            Transform root,
            Transform[] bones,
            SkinnedMeshRenderer bodySkin,
            float heightMeters)
        {
            // Returns null instead of throwing when the skeleton is missing. Callers must handle a
            // null solver.
            if (root == null || bones == null || bones.Length == 0) return null;

            // Exact, case-sensitive match on the prefixed name. The first match in the array wins,
            // and null is returned when there is none.
            Transform Find(string mixamoShort)
            {
                var target = "mixamorig:" + mixamoShort;
                for (int i = 0; i < bones.Length; i++)
                {
                    var t = bones[i];
                    if (t != null && string.Equals(t.name, target, StringComparison.Ordinal)) return t;
                }
                return null;
            }

            var hips = Find("Hips");
            var spine = Find("Spine");
            var spine1 = Find("Spine1");
            var spine2 = Find("Spine2");
            var neck = Find("Neck");

            var leftShoulder = Find("LeftShoulder");
            var leftArm = Find("LeftArm");
            var leftForeArm = Find("LeftForeArm");
            var leftHand = Find("LeftHand");
            var leftMiddle1 = Find("LeftHandMiddle1");
            var leftIndex1 = Find("LeftHandIndex1");
            var leftPinky1 = Find("LeftHandPinky1");

            var rightShoulder = Find("RightShoulder");
            var rightArm = Find("RightArm");
            var rightForeArm = Find("RightForeArm");
            var rightHand = Find("RightHand");
            var rightMiddle1 = Find("RightHandMiddle1");
            var rightIndex1 = Find("RightHandIndex1");
            var rightPinky1 = Find("RightHandPinky1");

            var leftUpLeg = Find("LeftUpLeg");
            var leftLeg = Find("LeftLeg");
            var rightUpLeg = Find("RightUpLeg");
            var rightLeg = Find("RightLeg");

            // Only these bones are required. The shoulders, spine, neck, fingers and legs may be
            // null, and the code checks or substitutes them where they are used.
            if (hips == null || leftArm == null || leftForeArm == null || leftHand == null ||
                rightArm == null || rightForeArm == null || rightHand == null)
            {
                return null;
            }
            // Same scale rule as the constructor. The default radii below are used unless the mesh
            // measurement replaces them.
            var rigHeightScale = heightMeters > 0.5f ? Mathf.Clamp(heightMeters / 1.72f, 0.86f, 1.14f) : 1f;
            var pelvisR = 0.145f * rigHeightScale;
            var abdomenR = 0.140f * rigHeightScale;
            var chestR = 0.155f * rigHeightScale;
            var lThighR = 0.095f * rigHeightScale;
            var rThighR = 0.095f * rigHeightScale;
            var chestHalfWidth = 0.165f * rigHeightScale;
            MeasureOutermostClothingRadii(bodySkin, root, hips, spine, spine1, spine2, neck, leftUpLeg, leftLeg, rightUpLeg, rightLeg,
                ref pelvisR, ref abdomenR, ref chestR, ref lThighR, ref rThighR, ref chestHalfWidth);

            // Wider clothing spreads the arms further, within 6–16 degrees. A half-width of 0.165
            // m gives (0.027 × 115) + 6 ≈ 9.1 degrees, and 0.20 m gives about 13.1 degrees.
            var bodyArmSpreadDeg = Mathf.Clamp((chestHalfWidth - 0.138f) * 115f + 6f, 6f, 16f);

            // The order here fixes the capsule indices. Torso capsules must stay at 0–2 and legs
            // at 3–4 for the leg test in PushPointOutsideClothingCapsules and for the metrics'
            // capsule indices. The ?? chains let a missing spine bone borrow a neighbour as an
            // endpoint.
            var clothingCapsules = new[]
            {
                MakeCapsule(hips, spine ?? spine1, Vector3.up, 0.12f * rigHeightScale, pelvisR),
                MakeCapsule(spine ?? hips, spine1 ?? spine2, Vector3.up, 0.13f * rigHeightScale, abdomenR),
                MakeCapsule(spine1 ?? spine ?? hips, spine2 ?? neck, Vector3.up, 0.16f * rigHeightScale, chestR),
                MakeCapsule(leftUpLeg, leftLeg, Vector3.down, 0.40f * rigHeightScale, lThighR),
                MakeCapsule(rightUpLeg, rightLeg, Vector3.down, 0.40f * rigHeightScale, rThighR)
            };
            return new CharacterPlantingContactSolver(
                root, hips, spine, spine1, spine2, neck,
                leftShoulder, leftArm, leftForeArm, leftHand, leftMiddle1, leftIndex1, leftPinky1,
                rightShoulder, rightArm, rightForeArm, rightHand, rightMiddle1, rightIndex1, rightPinky1,
                heightMeters, bodyArmSpreadDeg,
                clothingCapsules);
        }

        private static ClothingCapsule MakeCapsule(Transform a, Transform b, Vector3 fallbackDir, float fallbackLen, float radius)
        {
            return new ClothingCapsule { boneA = a, boneB = b, fallbackDirLocal = fallbackDir, fallbackLen = fallbackLen, radius = radius };
        }

        /// <summary>
        /// Overwrites the default radii only when the body mesh is readable and has matching vertex
        /// and weight arrays. Any missing piece returns early and leaves every ref value as Bind
        /// set it.
        /// </summary>
        private static void MeasureOutermostClothingRadii(
            SkinnedMeshRenderer skin,
            Transform root,
            Transform hips, Transform spine, Transform spine1, Transform spine2, Transform neck,
            Transform lUpLeg, Transform lLeg, Transform rUpLeg, Transform rLeg,
            ref float pelvisR, ref float abdomenR, ref float chestR, ref float lThighR, ref float rThighR, ref float chestHalfWidth)
        {
            if (skin == null || skin.sharedMesh == null || skin.bones == null || skin.bones.Length == 0) return;
            var mesh = skin.sharedMesh;
            if (!mesh.isReadable) return;

            var verts = mesh.vertices;
            var weights = mesh.boneWeights;
            if (verts == null || weights == null || verts.Length != weights.Length) return;

            var bones = skin.bones;
            var hipsIdx = Array.IndexOf(bones, hips);
            var spineIdx = Array.IndexOf(bones, spine);
            var spine1Idx = Array.IndexOf(bones, spine1);
            var spine2Idx = Array.IndexOf(bones, spine2);
            var lUpLegIdx = Array.IndexOf(bones, lUpLeg);
            var rUpLegIdx = Array.IndexOf(bones, rUpLeg);

            // Marks as arm bones every skin bone whose name contains Arm, Shoulder or Hand, which
            // also catches forearms and finger bones.
            var armSkinBoneIdx = new HashSet<int>();
            for (int i = 0; i < bones.Length; i++)
            {
                var name = bones[i] != null ? bones[i].name : "";
                if (name.Contains("Arm") || name.Contains("Shoulder") || name.Contains("Hand")) armSkinBoneIdx.Add(i);
            }

            var pelvisD = new List<float>(128);
            var abdomenD = new List<float>(128);
            var chestD = new List<float>(128);
            var lThighD = new List<float>(128);
            var rThighD = new List<float>(128);
            var chestHorizO = new List<float>(128);

            // Vertices in mesh space are moved into world space by the renderer's transform and
            // measured against the current bone positions.
            var worldToRoot = skin.transform.localToWorldMatrix;
            var charRight = root != null ? Vector3.ProjectOnPlane(root.right, Vector3.up).normalized : Vector3.right;
            if (charRight.sqrMagnitude < 1e-4f) charRight = Vector3.right;

            var hipsWorld = hips != null ? hips.position : Vector3.zero;
            // A missing spine bone is replaced by a point a fixed distance above the previous one,
            // so each segment still has length.
            var spineWorld = spine != null ? spine.position : hipsWorld + Vector3.up * 0.12f;
            var spine1World = spine1 != null ? spine1.position : spineWorld + Vector3.up * 0.12f;
            var spine2World = spine2 != null ? spine2.position : spine1World + Vector3.up * 0.14f;
            var neckWorld = neck != null ? neck.position : spine2World + Vector3.up * 0.16f;
            var lUpLegWorld = lUpLeg != null ? lUpLeg.position : Vector3.zero;
            var lLegWorld = lLeg != null ? lLeg.position : lUpLegWorld + Vector3.down * 0.4f;
            var rUpLegWorld = rUpLeg != null ? rUpLeg.position : Vector3.zero;
            var rLegWorld = rLeg != null ? rLeg.position : rUpLegWorld + Vector3.down * 0.4f;

            for (int i = 0; i < verts.Length; i++)
            {
                var bw = weights[i];
                // Only the first two influences are checked. A vertex with more than 25% weight on
                // an arm bone is skipped so sleeves do not enlarge the torso radii.
                if (armSkinBoneIdx.Contains(bw.boneIndex0) && bw.weight0 > 0.25f) continue;
                if (armSkinBoneIdx.Contains(bw.boneIndex1) && bw.weight1 > 0.25f) continue;

                // Each vertex is assigned to its first bone influence alone.
                int dom = bw.boneIndex0;
                var pw = worldToRoot.MultiplyPoint3x4(verts[i]);

                if (dom == hipsIdx) pelvisD.Add(PointToSegmentRadius(pw, hipsWorld, spineWorld));
                else if (dom == spineIdx) abdomenD.Add(PointToSegmentRadius(pw, spineWorld, spine1World));
                else if (dom == spine1Idx || dom == spine2Idx)
                {
                    var segA = dom == spine1Idx ? spine1World : spine2World;
                    var segB = dom == spine1Idx ? spine2World : neckWorld;
                    chestD.Add(PointToSegmentRadius(pw, segA, segB));
                    // Records how far each chest vertex lies sideways from Spine2 along the
                    // character's right axis. The absolute value lets both sides feed one
                    // half-width.
                    chestHorizO.Add(Mathf.Abs(Vector3.Dot(pw - spine2World, charRight)));
                }
                else if (dom == lUpLegIdx && lUpLeg != null && lLeg != null) lThighD.Add(PointToSegmentRadius(pw, lUpLegWorld, lLegWorld));
                else if (dom == rUpLegIdx && rUpLeg != null && rLeg != null) rThighD.Add(PointToSegmentRadius(pw, rUpLegWorld, rLegWorld));
            }

            // A group needs at least eight samples before its default is replaced. The
            // 95th-percentile distance plus a small margin ignores stray outlying vertices, and
            // the clamp keeps a bad mesh from producing extreme capsules.
            if (pelvisD.Count >= 8) pelvisR = Mathf.Clamp(Percentile(pelvisD, 0.95f) + 0.012f, 0.12f, 0.22f);
            if (abdomenD.Count >= 8) abdomenR = Mathf.Clamp(Percentile(abdomenD, 0.95f) + 0.012f, 0.12f, 0.22f);
            if (chestD.Count >= 8) chestR = Mathf.Clamp(Percentile(chestD, 0.95f) + 0.012f, 0.13f, 0.23f);
            if (lThighD.Count >= 8) lThighR = Mathf.Clamp(Percentile(lThighD, 0.95f) + 0.010f, 0.075f, 0.145f);
            if (rThighD.Count >= 8) rThighR = Mathf.Clamp(Percentile(rThighD, 0.95f) + 0.010f, 0.075f, 0.145f);
            if (chestHorizO.Count >= 8) chestHalfWidth = Mathf.Clamp(Percentile(chestHorizO, 0.95f), 0.13f, 0.26f);
        }

        /// <summary>
        /// Distance from p to the nearest point of segment ab. A segment shorter than about 1 mm is
        /// treated as the point a.
        /// </summary>
        private static float PointToSegmentRadius(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            var denom = ab.sqrMagnitude;
            var t = denom > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / denom) : 0f;
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Sorts the list in place. With 100 values and q = 0.95, the index is round(99 × 0.95) =
        /// 94. Callers make sure the list is not empty.
        /// </summary>
        private static float Percentile(List<float> vals, float q)
        {
            vals.Sort();
            var idx = Mathf.Clamp(Mathf.RoundToInt((vals.Count - 1) * q), 0, vals.Count - 1);
            return vals[idx];
        }

        /// <summary>
        /// Undoes last frame's solver-owned rotations on the arm transforms so the next
        /// sample reads the animated pose instead of compounding last frame's solve.
        /// </summary>
        public void RestoreBeforeSample()
        {
            // Does nothing unless Solve captured a pose. Clearing hasSaved makes the next Solve
            // capture the new animated pose rather than reuse this one.
            if (!hasSaved) return;
            if (leftShoulder != null) leftShoulder.localRotation = savedLShoulder;
            if (leftArm != null) leftArm.localRotation = savedLArm;
            if (leftForeArm != null) leftForeArm.localRotation = savedLForeArm;
            if (leftHand != null) leftHand.localRotation = savedLHand;
            if (rightShoulder != null) rightShoulder.localRotation = savedRShoulder;
            if (rightArm != null) rightArm.localRotation = savedRArm;
            if (rightForeArm != null) rightForeArm.localRotation = savedRForeArm;
            if (rightHand != null) rightHand.localRotation = savedRHand;
            hasSaved = false;
        }

        /// <summary>
        /// Clears phase tracking, event counts, smoothing and metrics. It leaves Enabled and the
        /// saved rotations alone, so a pending RestoreBeforeSample still works after a reset.
        /// </summary>
        public void ResetState()
        {
            hasPrevPhase = false;
            PropsUnavailable = false;
            prevPhase = 0f;
            potAttached = false;
            pickUpEventCount = 0;
            releaseEventCount = 0;
            activeMotionId = null;
            smoothedLeftPole = Vector3.zero;
            smoothedRightPole = Vector3.zero;
            hasRightSmoothState = false;
            smoothedRightPitchGuardW = 0f;
            smoothedRightPotPushOut = 0f;
            smoothedRightTipLift = 0f;
            smoothedRightWristRel = Vector3.zero;
            smoothedRightHandRotRel = Quaternion.identity;
            hasRightSkinOffsets = false;
            LastMetrics = default;
        }

        public bool Solve(
            string motionId,
            float normalizedPhase,
            float dt,
            CharacterLabPropRig propRig,
            CharacterSecondaryMotion secondaryMotion,
            Func<float, float, float> groundHeight)
        {
            // Motion ids are compared ignoring case. Only squat_plant runs the full prop solve,
            // and plant_tree only gets clipping and soil fixes.
            var isSquatPlant = string.Equals(motionId, "squat_plant", StringComparison.OrdinalIgnoreCase);
            var isPlantTree = string.Equals(motionId, "plant_tree", StringComparison.OrdinalIgnoreCase);
            // An unsupported motion, a disabled solver or a missing prop rig turns the finger
            // layer off, drops all state and leaves the pose as animated.
            if (!Enabled || (!isSquatPlant && !isPlantTree) || propRig == null)
            {
                if (secondaryMotion != null) secondaryMotion.PlantingContactLayerActive = false;
                ResetState();
                return false;
            }

            // Captured only once per restore cycle, before any bone is changed in this call, so
            // RestoreBeforeSample returns exactly the sampled pose.
            if (!hasSaved)
            {
                if (leftShoulder != null) savedLShoulder = leftShoulder.localRotation;
                if (leftArm != null) savedLArm = leftArm.localRotation;
                if (leftForeArm != null) savedLForeArm = leftForeArm.localRotation;
                if (leftHand != null) savedLHand = leftHand.localRotation;
                if (rightShoulder != null) savedRShoulder = rightShoulder.localRotation;
                if (rightArm != null) savedRArm = rightArm.localRotation;
                if (rightForeArm != null) savedRForeArm = rightForeArm.localRotation;
                if (rightHand != null) savedRHand = rightHand.localRotation;
                hasSaved = true;
            }

            // Wraps the phase into [0, 1): 1.3 becomes 0.3 and −0.2 becomes 0.8.
            var phase = Mathf.Repeat(normalizedPhase, 1f);
            if (!string.Equals(activeMotionId, motionId, StringComparison.OrdinalIgnoreCase))
            {
                activeMotionId = motionId;
                hasPrevPhase = false;
                // On entering squat_plant mid-cycle, the pot starts attached when the phase is
                // already inside the carry window.
                potAttached = isSquatPlant && phase >= PickUpPhase && phase < ReleasePhase;
                pickUpEventCount = 0;
                releaseEventCount = 0;
                smoothedLeftPole = Vector3.zero;
                smoothedRightPole = Vector3.zero;
                hasRightSmoothState = false;
                smoothedRightPitchGuardW = 0f;
                smoothedRightPotPushOut = 0f;
                smoothedRightTipLift = 0f;
                smoothedRightWristRel = Vector3.zero;
                smoothedRightHandRotRel = Quaternion.identity;
            }

            // Must run before any push or penetration test below, because those read the cached
            // capsule endpoints.
            UpdateLiveClothingCapsules();

            var charFwd = root != null ? Vector3.ProjectOnPlane(root.forward, Vector3.up) : Vector3.forward;

            // Turns the pot so it faces 72% of the way from the character's forward toward the
            // flat direction from the left shoulder to the target. The local function captures
            // charFwd, so calls made after the normalization below see the normalized vector.
            // leftArm is never null here because Bind requires it.
            Quaternion PotUprightRotForTarget(Vector3 potTargetPos)
            {
                var shoulderPos = leftArm.position;
                var toTarget = Vector3.ProjectOnPlane(potTargetPos - shoulderPos, Vector3.up);
                var facing = toTarget.sqrMagnitude > 0.0001f ? Vector3.Slerp(charFwd, toTarget.normalized, 0.72f).normalized : charFwd;
                return Quaternion.LookRotation(facing, Vector3.up);
            }

            // If root.forward points almost straight up or down, its flat projection vanishes, and
            // world forward is used instead.
            if (charFwd.sqrMagnitude < 1e-5f) charFwd = Vector3.forward;
            charFwd.Normalize();
            var charRight = Vector3.Cross(Vector3.up, charFwd).normalized;
            var rootPos = root != null ? root.position : Vector3.zero;

            // The spread is added to whatever rotation the bones hold now. It relies on each frame
            // starting from a freshly sampled or restored pose, otherwise it would build up.
            ApplyPerBodyArmSpread(charFwd, isSquatPlant ? 1f : 0.75f);

            // plant_tree uses three-quarter spread and only fixes clipping and soil contact. It
            // still fills LastMetrics but returns false because no props are driven.
            if (!isSquatPlant)
            {
                if (secondaryMotion != null) secondaryMotion.PlantingContactLayerActive = false;
                ResolveArmClipping(true, charFwd, charRight, 0.058f * rigHeightScale, dt);
                ResolveArmClipping(false, charFwd, charRight, 0.042f * rigHeightScale, dt);
                // Run after both arms are re-solved, so the redistribution sees the final arm
                // rotations.
                secondaryMotion?.RedistributeForearmTwistOnly();
                KeepHandSkinOffSoil(false, groundHeight, rootPos.y);
                KeepHandSkinOffSoil(true, groundHeight, rootPos.y);
                var treeArmPen = MeasureMaxArmClothingPenetrationCm(out var treeWorstCap, out var treeWorstPt);
                LastMetrics = new PlantingContactMetrics
                {
                    Active = true,
                    Phase01 = phase,
                    BodyArmSpreadDeg = bodyArmSpreadDeg,
                    MaxArmClothingPenetrationCm = treeArmPen,
                    WorstArmPenCapsuleIdx = treeWorstCap,
                    WorstArmPenPointIdx = treeWorstPt
                };
                return false;
            }

            // Failing to get props disables the finger layer for this frame and clears the
            // metrics. Later frames try to acquire the props again.
            if (!propRig.AcquirePlantingProps(out var trowel, out var pot))
            {
                PropsUnavailable = true;
                if (secondaryMotion != null) secondaryMotion.PlantingContactLayerActive = false;
                FailureNotice.Report("planting-prop:missing", "Planting props (hand trowel or seedling pot) failed to load; disabling planting contact layer.", null);
                LastMetrics = default;
                return false;
            }

            PropsUnavailable = false;
            if (secondaryMotion != null) secondaryMotion.PlantingContactLayerActive = true;
            if (trowel.GripRightSocket == null)
                FailureNotice.Report("planting-prop:hand-trowel:GripRight", "Hand trowel prop is missing its GripRight anchor; using fallback handle offset.", null);
            if (pot.GripLeftSocket == null)
                FailureNotice.Report("planting-prop:seedling-pot:GripLeft", "Seedling pot prop is missing its GripLeft anchor; using fallback pot offset.", null);

            // Counts threshold crossings. When the phase drops by more than half a cycle, it is
            // treated as a loop and counted from 0. For example, prev 0.95 and phase 0.25 counts a
            // pick-up because 0 < 0.21 ≤ 0.25. One frame that jumps over both thresholds counts
            // both.
            if (hasPrevPhase)
            {
                var fromPhase = phase < prevPhase - 0.5f ? 0f : prevPhase;
                if (fromPhase < PickUpPhase && phase >= PickUpPhase) pickUpEventCount++;
                if (fromPhase < ReleasePhase && phase >= ReleasePhase) releaseEventCount++;
            }
            // Attachment comes from the phase alone, so scrubbing backward drops the pot again and
            // jumping forward picks it up with no event logic.
            potAttached = phase >= PickUpPhase && phase < ReleasePhase;
            prevPhase = phase;
            hasPrevPhase = true;

            var scale = rigHeightScale;
            var trowelScale = scale * 1.05f;
            var potScale = scale * 1f;

            // The pot starts on the ground to the character's left front, and the planting spot is
            // just right of centre and further forward. Both are snapped to the ground when a
            // height function is given.
            var potStartFlat = rootPos - charRight * (0.28f * scale) + charFwd * (0.3f * scale);
            var potStartGround = groundHeight != null ? groundHeight(potStartFlat.x, potStartFlat.z) : rootPos.y;
            var potStart = new Vector3(potStartFlat.x, potStartGround, potStartFlat.z);
            var plantFlat = rootPos + charRight * (0.04f * scale) + charFwd * (0.47f * scale);
            var plantGround = groundHeight != null ? groundHeight(plantFlat.x, plantFlat.z) : rootPos.y;
            var plantSpot = new Vector3(plantFlat.x, plantGround, plantFlat.z);

            var potReachW = 0f;
            var potGripW = 0f;
            var potOpenW = 0f;
            Vector3 potPos;
            Quaternion potRot;

            // Before pick-up, the pot rests upright at its start point. The reach eases in over
            // phase 0.06–0.19, the hand opens and then closes toward 0.21, and the grip weight
            // rises over 0.18–0.21.
            if (!potAttached && phase < PickUpPhase)
            {
                potRot = PotUprightRotForTarget(potStart);
                pot.PlaceUprightOnGround(potStart, potRot * Vector3.forward, potScale, groundHeight);
                potReachW = SmoothBand01(0.06f, 0.19f, phase);
                potOpenW = SmoothBand01(0.07f, 0.175f, phase) * (1f - SmoothBand01(0.18f, PickUpPhase, phase));
                potGripW = SmoothBand01(0.18f, PickUpPhase, phase);
                if (potReachW > 0.001f)
                {
                    // The hand approaches from a little above and to the left of the grip, and
                    // both offsets fade to zero just before contact.
                    var hover = (1f - SmoothBand01(0.14f, 0.195f, phase)) * 0.045f * scale;
                    var sideOffset = (1f - SmoothBand01(0.14f, 0.2f, phase)) * 0.032f * scale;
                    var reachGrip = pot.GripLeftWorld + Vector3.up * hover - charRight * sideOffset;
                    // The pot's rotation equals the hand rotation times leftPotRotInHand, so the
                    // hand rotation needed is potRot times its inverse. The wrist then sits the
                    // grip socket's offset back from the grip.
                    var reachHandRot = potRot * Quaternion.Inverse(leftPotRotInHand);
                    var reachWrist = reachGrip - reachHandRot * leftGripSocketInHand;
                    SolveArmWithClothingClearance(true, reachWrist, reachHandRot, potReachW, charFwd, charRight, 0.046f * scale, dt, -1f, default, null, -1f, 0f);
                }
                else
                {
                    ResolveArmClipping(true, charFwd, charRight, 0.044f * scale, dt);
                }
                potPos = pot.Root.transform.position;
            }
            else if (potAttached)
            {
                potReachW = 1f;
                potGripW = 1f;
                var carryFlat = rootPos - charRight * (0.31f * scale) + charFwd * (0.33f * scale);
                var carryGround = groundHeight != null ? groundHeight(carryFlat.x, carryFlat.z) : rootPos.y;
                var carryPos = new Vector3(carryFlat.x, carryGround + 0.08f * scale, carryFlat.z);
                Vector3 potTarget;
                if (phase < 0.3f)
                {
                    var lift = Smooth01((phase - PickUpPhase) / (0.3f - PickUpPhase));
                    potTarget = Vector3.Lerp(potStart, carryPos, lift);
                    potTarget.y += Mathf.Sin(lift * Mathf.PI) * 0.025f * scale;
                }
                else if (phase < 0.49f)
                {
                    var bob = Mathf.Sin((phase - 0.3f) * Mathf.PI * 2f) * 0.006f * scale;
                    potTarget = carryPos + Vector3.up * bob;
                }
                else
                {
                    var setDown = Smooth01((phase - 0.49f) / (ReleasePhase - 0.49f));
                    potTarget = Vector3.Lerp(carryPos, plantSpot, setDown);
                    potTarget.y += Mathf.Sin(setDown * Mathf.PI) * 0.04f * scale;
                }
                potRot = PotUprightRotForTarget(potTarget);
                // Converts the tip target into a target for the grip anchor by adding the
                // pot-space offset from tip to grip, rotated and scaled.
                var tipToGrip = (pot.GripLeftLocal - pot.TipLocal) * potScale;
                var carryGrip = potTarget + potRot * tipToGrip;
                var carryHandRot = potRot * Quaternion.Inverse(leftPotRotInHand);
                var carryWrist = carryGrip - carryHandRot * leftGripSocketInHand;
                // This sum equals the grip minus the pot-space grip offset, which is where the
                // pot's root lands for this wrist. That point is pushed out of the clothing with a
                // 6.6 cm × scale radius, and the wrist moves by the same amount.
                var wristToPot = carryHandRot * leftGripSocketInHand - potRot * (pot.GripLeftLocal * potScale);
                var potCentre = carryWrist + wristToPot;
                var pushedCentre = PushPointOutsideClothingCapsules(potCentre, 0.066f * scale, charFwd, -charRight, true);
                carryWrist += pushedCentre - potCentre;
                SolveArmWithClothingClearance(true, carryWrist, carryHandRot, 1f, charFwd, charRight, 0.048f * scale, dt, -1f, default, null, -1f, 0f);
                // The pot is placed from where the hand actually ended up rather than from the
                // target, so grip and pot stay together even when the arm falls short.
                var heldGrip = leftHand.position + leftHand.rotation * leftGripSocketInHand;
                pot.PlaceByGripSocket(true, heldGrip, potRot, potScale, groundHeight, 0f);
                potPos = pot.Root.transform.position;
            }
            else
            {
                // After release, the pot stands at the planting spot and is sunk 6 mm × scale. The
                // hand keeps its grip orientation while it withdraws left and back over 0.61–0.655
                // and rises over 0.64–0.74. The reach fades out over 0.78–0.92.
                potRot = PotUprightRotForTarget(plantSpot);
                pot.PlaceUprightOnGround(plantSpot, potRot * Vector3.forward, potScale, groundHeight);
                pot.Root.transform.position += Vector3.down * (0.006f * scale);
                var withdraw = Smooth01((phase - ReleasePhase) / 0.045f);
                var raise = Smooth01((phase - 0.64f) / 0.1f);
                var reachFade = 1f - Smooth01((phase - 0.78f) / 0.14f);
                potReachW = reachFade;
                potOpenW = reachFade * (1f - raise * 0.7f);
                // The grip lets go within 0.035 of ReleasePhase, and the open-hand weight drops by
                // up to 70% as the hand rises.
                potGripW = 1f - Smooth01((phase - ReleasePhase) / 0.035f);
                if (reachFade > 0.001f)
                {
                    var releaseGrip = pot.GripLeftWorld
                        - charRight * (0.18f * scale * withdraw)
                        - charFwd * (0.06f * scale * withdraw)
                        + Vector3.up * (0.16f * scale * raise);
                    var releaseHandRot = potRot * Quaternion.Inverse(leftPotRotInHand);
                    var releaseWrist = releaseGrip - releaseHandRot * leftGripSocketInHand;
                    SolveArmWithClothingClearance(true, releaseWrist, releaseHandRot, reachFade, charFwd, charRight, 0.046f * scale, dt, -1f, default, null, -1f, 0f);
                }
                else
                {
                    ResolveArmClipping(true, charFwd, charRight, 0.044f * scale, dt);
                }
                potPos = pot.Root.transform.position;
            }

            // Dig is active over roughly 0.18–0.56, tamp over 0.64–0.89, and trowel control over
            // 0.03–0.96. The dig and tamp windows do not overlap, and the else-if below checks dig
            // first.
            var digW = SmoothBand01(0.18f, 0.3f, phase) * (1f - SmoothBand01(0.46f, 0.56f, phase));
            var tampW = SmoothBand01(0.64f, 0.72f, phase) * (1f - SmoothBand01(0.81f, 0.89f, phase));
            var trowelW = SmoothBand01(0.03f, 0.14f, phase) * (1f - SmoothBand01(0.83f, 0.96f, phase));

            // The resting trowel tip hovers 18 cm × scale above the ground at the right front. It
            // points forward and turned toward the left, pitched 24 degrees downward.
            var readyFlat = rootPos + charRight * (0.26f * scale) + charFwd * (0.31f * scale);
            var readyGround = groundHeight != null ? groundHeight(readyFlat.x, readyFlat.z) : rootPos.y;
            var readyTip = new Vector3(readyFlat.x, readyGround + 0.18f * scale, readyFlat.z);
            var readyHeading = (charFwd * 0.9f - charRight * 0.44f).normalized;
            var readyPitchAxis = Vector3.Cross(Vector3.up, readyHeading).normalized;
            var readyDir = (Quaternion.AngleAxis(24f, readyPitchAxis) * readyHeading).normalized;
            var readyRot = Quaternion.LookRotation(readyDir, Vector3.ProjectOnPlane(Vector3.up, readyDir).normalized);

            var tipTarget = readyTip;
            var trowelTargetRot = readyRot;
            if (digW > 0.001f)
            {
                // Two dig strokes fit into phase 0.28–0.47. At phase 0.3275 the clamped fraction
                // is 0.25, so stroke = 0.5, plunge = 1, and the tip moves back 2.5 cm × scale. The
                // scoop lift starts after stroke 0.55 and peaks at 2.2 cm × scale when the stroke
                // is 0.775.
                var stroke = Mathf.Repeat(Mathf.Clamp01((phase - 0.28f) / 0.19f) * 2f, 1f);
                var plunge = Mathf.Sin(stroke * Mathf.PI);
                var scoopLift = stroke > 0.55f ? Mathf.Sin((stroke - 0.55f) / 0.45f * Mathf.PI) * 0.022f * scale : 0f;
                var sweep = SmoothBand01(0.42f, 0.72f, stroke) * (1f - SmoothBand01(0.78f, 0.98f, stroke));
                var sideOff = Mathf.Lerp(-0.01f, 0.055f, sweep) * scale;
                var fwdOff = Mathf.Lerp(0.03f, -0.025f, plunge) * scale;
                var digX = plantSpot.x + charRight.x * sideOff + charFwd.x * fwdOff;
                var digZ = plantSpot.z + charRight.z * sideOff + charFwd.z * fwdOff;
                // The dig tip rides 9 mm × scale above the ground sampled at its own position,
                // plus the scoop lift, so it follows a sloped bed.
                var digY = (groundHeight != null ? groundHeight(digX, digZ) : plantSpot.y) + 0.009f * scale + scoopLift;
                var digTip = new Vector3(digX, digY, digZ);
                var digHeading = (charFwd * 0.84f - charRight * 0.54f).normalized;
                // The blade flattens from 38 to 26 degrees of pitch as the scoop lifts. The Max
                // keeps the division away from zero.
                var digPitch = Mathf.Lerp(38f, 26f, scoopLift / Mathf.Max(0.001f, 0.022f * scale));
                var digPitchAxis = Vector3.Cross(Vector3.up, digHeading).normalized;
                var digDir = (Quaternion.AngleAxis(digPitch, digPitchAxis) * digHeading).normalized;
                var digRot = Quaternion.LookRotation(digDir, Vector3.ProjectOnPlane(Vector3.up, digDir).normalized);
                tipTarget = Vector3.Lerp(readyTip, digTip, digW);
                trowelTargetRot = Quaternion.Slerp(readyRot, digRot, digW);
            }
            else if (tampW > 0.001f)
            {
                // One tamping loop runs over phase 0.71–0.82. The tip traces a small ellipse about
                // 17 cm × scale to the right of the plant spot and lifts up to 1.6 cm on the
                // positive half of the wave.
                var pat = Mathf.Clamp01((phase - 0.71f) / 0.11f);
                var patWave = Mathf.Sin(pat * Mathf.PI * 2f);
                var sideOff = (0.17f + 0.022f * patWave) * scale;
                var fwdOff = (0.015f + 0.028f * Mathf.Cos(pat * Mathf.PI * 2f)) * scale;
                var tampX = plantSpot.x + charRight.x * sideOff + charFwd.x * fwdOff;
                var tampZ = plantSpot.z + charRight.z * sideOff + charFwd.z * fwdOff;
                var tampY = (groundHeight != null ? groundHeight(tampX, tampZ) : plantSpot.y) + 0.006f * scale + Mathf.Max(0f, patWave) * 0.016f * scale;
                var tampTip = new Vector3(tampX, tampY, tampZ);
                var tampHeading = (charFwd * 0.96f - charRight * 0.28f).normalized;
                var tampPitchAxis = Vector3.Cross(Vector3.up, tampHeading).normalized;
                var tampDir = (Quaternion.AngleAxis(30f, tampPitchAxis) * tampHeading).normalized;
                var tampRot = Quaternion.LookRotation(tampDir, Vector3.ProjectOnPlane(Vector3.up, tampDir).normalized);
                tipTarget = Vector3.Lerp(readyTip, tampTip, tampW);
                trowelTargetRot = Quaternion.Slerp(readyRot, tampRot, tampW);
            }

            // The pitch guard reads the animated hand before any right-arm change in this frame.
            // It ramps in as the animated blade tips upward between y = 0.05 and y = 0.25, capped
            // at 0.85.
            var animWrist = rightHand.position;
            var animHandRot = rightHand.rotation;
            var animBladeDir = animHandRot * rightTrowelRotInHand * Vector3.forward;
            var pitchGuardTarget = SmoothBand01(0.05f, 0.25f, animBladeDir.y) * 0.85f;
            smoothedRightPitchGuardW = SmoothScalar(smoothedRightPitchGuardW, pitchGuardTarget, dt, 0.09f, hasRightSmoothState);
            var guardedHandRot = animHandRot;
            if (smoothedRightPitchGuardW > 0.0001f)
            {
                var bladeFlat = Vector3.ProjectOnPlane(animBladeDir, Vector3.up);
                if (bladeFlat.sqrMagnitude < 0.0001f) bladeFlat = charFwd;
                bladeFlat.Normalize();
                // The guard orientation keeps the blade's flat heading and tilts it about 23
                // degrees below horizontal, then removes the trowel's in-hand rotation to get the
                // hand rotation.
                var bladeDown = (bladeFlat * 0.92f + Vector3.down * 0.39f).normalized;
                var bladeDownHandRot = Quaternion.LookRotation(bladeDown, Vector3.ProjectOnPlane(Vector3.up, bladeDown).normalized)
                    * Quaternion.Inverse(rightTrowelRotInHand);
                guardedHandRot = Quaternion.Slerp(animHandRot, bladeDownHandRot, smoothedRightPitchGuardW);
            }

            // Works back from tip to grip to wrist. solvedTip rebuilds the tip from that wrist, so
            // the pot test below sees the tip that this wrist pose would produce.
            var gripToTip = (trowel.TipLocal - trowel.GripRightLocal) * trowelScale;
            var trowelGripTarget = tipTarget - trowelTargetRot * gripToTip;
            var solvedHandRot = trowelTargetRot * Quaternion.Inverse(rightTrowelRotInHand);
            var solvedWrist = trowelGripTarget - solvedHandRot * rightGripSocketInHand;
            var solvedTip = solvedWrist + solvedHandRot * rightGripSocketInHand + trowelTargetRot * gripToTip;
            var tipToPotFlat = new Vector2(solvedTip.x - potPos.x, solvedTip.z - potPos.z);
            var potKeepOut = 0.15f * scale;
            // The push applies only while the tip is below a band 11–17 cm × scale above the pot's
            // position. For example, a tip 10 cm from the pot horizontally at scale 1 and well
            // below the rim pushes the wrist 5 cm to the right.
            var belowRim = 1f - SmoothBand01(potPos.y + 0.11f * scale, potPos.y + 0.17f * scale, solvedTip.y);
            var potPushOut = Mathf.Max(0f, potKeepOut - tipToPotFlat.magnitude) * belowRim;
            smoothedRightPotPushOut = SmoothScalar(smoothedRightPotPushOut, potPushOut, dt, 0.06f, hasRightSmoothState);
            solvedWrist += charRight * smoothedRightPotPushOut;

            // The trowel weight fades between the guarded animation and the solved grip, so the
            // right arm is fully animated near the ends of the cycle.
            var blendedWrist = Vector3.Lerp(animWrist, solvedWrist, trowelW);
            var blendedHandRot = Quaternion.Slerp(guardedHandRot, solvedHandRot, trowelW);
            var rootRot = root != null ? root.rotation : Quaternion.identity;
            var invRootRot = Quaternion.Inverse(rootRot);
            // Smoothing in the root's frame lets the wrist track the character when it moves or
            // turns and filters only the hand's own motion. With dt = 1/60, the position blend is
            // about 0.26 per frame.
            var wristRel = invRootRot * (blendedWrist - rootPos);
            var handRotRel = invRootRot * blendedHandRot;
            if (!hasRightSmoothState || dt <= 0.0001f)
            {
                smoothedRightWristRel = wristRel;
                smoothedRightHandRotRel = handRotRel;
            }
            else
            {
                var posBlend = 1f - Mathf.Exp(-dt / 0.055f);
                var rotBlend = 1f - Mathf.Exp(-dt / 0.075f);
                smoothedRightWristRel = Vector3.Lerp(smoothedRightWristRel, wristRel, posBlend);
                smoothedRightHandRotRel = Quaternion.Slerp(smoothedRightHandRotRel, handRotRel, rotBlend);
            }

            var rightWrist = rootPos + rootRot * smoothedRightWristRel;
            var rightHandRot = rootRot * smoothedRightHandRotRel;
            // Wrist-to-tip offset for the smoothed hand. It is passed into
            // SolveArmWithClothingClearance and is also used to predict the tip below.
            var wristToTip = rightHandRot * rightGripSocketInHand + rightHandRot * rightTrowelRotInHand * gripToTip;
            var predictedTip = rightWrist + wristToTip;
            var tipGround = groundHeight != null ? groundHeight(predictedTip.x, predictedTip.z) : rootPos.y;
            // Tip clearance shrinks from 12 mm to 6 mm during digging so the blade can touch the
            // bed. The skin gap is measured against FingerSoilClear.
            var tipClearance = Mathf.Lerp(0.012f, 0.006f, digW);
            var tipGap = Mathf.Max(0f, tipGround + tipClearance - predictedTip.y);
            // Offsets are captured from the current right-hand pose the first time they are needed
            // after a reset or a probe change.
            if (!hasRightSkinOffsets) CaptureRightSkinOffsets(groundHeight, rootPos.y);
            var skinClear = PredictRightSkinClearance(rightWrist, rightHandRot, groundHeight, rootPos.y);
            var skinGap = Mathf.Max(0f, FingerSoilClear - skinClear);
            var liftTarget = Mathf.Max(tipGap, skinGap);
            // The lift rises faster (tau 0.04 s) than it falls (0.09 s), so the hand leaves the
            // soil quickly and settles slowly.
            var liftTau = liftTarget > smoothedRightTipLift ? 0.04f : 0.09f;
            smoothedRightTipLift = SmoothScalar(smoothedRightTipLift, liftTarget, dt, liftTau, hasRightSmoothState);
            // Enforces a 2 mm tip clearance and FingerSoilHardClear for the skin every frame,
            // whatever the smoothing, and the larger of the smoothed and hard lifts is applied.
            var hardLift = Mathf.Max(Mathf.Max(0f, tipGround + 0.002f - predictedTip.y), FingerSoilHardClear - skinClear);
            rightWrist.y += Mathf.Max(smoothedRightTipLift, hardLift);
            hasRightSmoothState = true;

            SolveArmWithClothingClearance(false, rightWrist, rightHandRot, 1f, charFwd, charRight, 0.044f * scale, dt, trowelW, wristToTip, groundHeight, 0.003f, rootPos.y);

            // The grip and open weights from the pot branch drive the finger layer before the skin
            // checks, so the soil test measures the final finger pose.
            if (secondaryMotion != null) secondaryMotion.ApplyPlantingFingerLayer(dt, potGripW, potOpenW, true);

            // The soil checks run after the arm solve and the finger layer because both move the
            // hands. The pot is re-seated afterwards because the left check can rotate the left
            // arm.
            KeepHandSkinOffSoil(false, groundHeight, rootPos.y);
            KeepHandSkinOffSoil(true, groundHeight, rootPos.y);

            // Both props are placed from the final hand transforms, so the props follow every
            // correction made above.
            var trowelGrip = rightHand.position + rightHand.rotation * rightGripSocketInHand;
            var trowelRot = rightHand.rotation * rightTrowelRotInHand;
            trowel.PlaceByGripSocket(false, trowelGrip, trowelRot, trowelScale, groundHeight, 0f);
            if (potAttached)
            {
                var heldGrip = leftHand.position + leftHand.rotation * leftGripSocketInHand;
                pot.PlaceByGripSocket(true, heldGrip, potRot, potScale, groundHeight, 0f);
                potPos = pot.Root.transform.position;
            }

            // Clearance is measured after the pot's final placement. The tip and grip metrics
            // below compare the placed props with the hand sockets, so they reveal any gap that
            // placement left.
            var trowelPotClearance = trowel.MeasurePotClearance(potPos, 0.062f * scale, -0.04f * scale, 0.095f * scale, scale);
            propRig.SyncPlantingClearance(trowel, pot);

            var rightHandToGripCm = Vector3.Distance(trowelGrip, trowel.GripRightWorld) * 100f;
            var rightGripAngleDeg = Quaternion.Angle(trowelRot, trowel.Root.transform.rotation);
            var leftHandToGripCm = Vector3.Distance(leftHand.position + leftHand.rotation * leftGripSocketInHand, pot.GripLeftWorld) * 100f;
            var tipWorld = trowel.TipWorld;
            var tipSoil = groundHeight != null ? groundHeight(tipWorld.x, tipWorld.z) : rootPos.y;
            var tipToSoilCm = (tipWorld.y - tipSoil) * 100f;
            // Blade pitch below horizontal in degrees: −asin of the blade forward's y. The clamp
            // guards Asin against values just outside [−1, 1].
            var bladePitchDownDeg = Mathf.Asin(Mathf.Clamp(-(trowel.Root.transform.rotation * Vector3.forward).y, -1f, 1f)) * Mathf.Rad2Deg;
            var armPenCm = MeasureMaxArmClothingPenetrationCm(out var worstCapIdx, out var worstPtIdx);

            LastMetrics = new PlantingContactMetrics
            {
                Active = true,
                Phase01 = phase,
                IsPotAttached = potAttached,
                DigWeight = digW,
                TampWeight = tampW,
                PotReachWeight = potReachW,
                RightHandToGripCm = rightHandToGripCm,
                RightGripAngleDeg = rightGripAngleDeg,
                LeftHandToGripCm = leftHandToGripCm,
                TrowelTipToSoilCm = tipToSoilCm,
                TrowelBladePitchDownDeg = bladePitchDownDeg,
                TrowelPot3DClearanceCm = trowelPotClearance * 100f,
                MaxArmClothingPenetrationCm = armPenCm,
                WorstArmPenCapsuleIdx = worstCapIdx,
                WorstArmPenPointIdx = worstPtIdx,
                MaxPropClothingPenetrationCm = MeasurePropClothingPenetrationCm(pot.Root.transform.position, 0.052f * scale),
                PickUpEventCount = pickUpEventCount,
                ReleaseEventCount = releaseEventCount,
                BodyArmSpreadDeg = bodyArmSpreadDeg
            };
            // True only when squat_plant completed with props.
            return true;
        }

        /// <summary>
        /// Refreshes the endpoints from the current bones. With no boneB, the capsule extends
        /// fallbackLen along the fallback direction expressed in boneA's frame, for example 0.40 m
        /// × scale along the thigh's local down.
        /// </summary>
        private void UpdateLiveClothingCapsules()
        {
            for (int i = 0; i < clothingCapsules.Length; i++)
            {
                ref var cap = ref clothingCapsules[i];
                if (cap.boneA == null) continue;
                cap.worldA = cap.boneA.position;
                cap.worldB = cap.boneB != null
                    ? cap.boneB.position
                    : cap.worldA + cap.boneA.TransformDirection(cap.fallbackDirLocal) * cap.fallbackLen;
            }
        }

        /// <summary>
        /// Left uses −1 and right +1 so each arm is rotated away from the body. Below 0.1 degrees
        /// nothing is applied.
        /// </summary>
        private void ApplyPerBodyArmSpread(Vector3 charFwd, float weight)
        {
            var deg = bodyArmSpreadDeg * weight;
            if (deg <= 0.1f) return;
            ApplyOneArmSpread(leftShoulder, leftArm, leftForeArm, -1f, deg, charFwd);
            ApplyOneArmSpread(rightShoulder, rightArm, rightForeArm, 1f, deg, charFwd);
        }

        private void ApplyOneArmSpread(Transform shoulder, Transform arm, Transform foreArm, float sideSign, float deg, Vector3 charFwd)
        {
            if (arm == null || foreArm == null || hips == null) return;
            var outward = Vector3.Cross(Vector3.up, charFwd).normalized * sideSign;
            var upperDir = foreArm.position - arm.position;
            // Tests which rotation sign about charFwd moves the upper-arm direction outward by
            // rotating it 1 degree and checking the change against the outward axis. The spread
            // then works for any bone axis convention.
            var sign = Vector3.Dot(Quaternion.AngleAxis(1f, charFwd) * upperDir - upperDir, outward) >= 0f ? 1f : -1f;
            // The rotation is split 30% into the shoulder and 70% into the upper arm. It is
            // applied in world space about the character's forward axis.
            if (shoulder != null) shoulder.rotation = Quaternion.AngleAxis(sign * deg * 0.3f, charFwd) * shoulder.rotation;
            arm.rotation = Quaternion.AngleAxis(sign * deg * 0.7f, charFwd) * arm.rotation;
        }

        /// <summary>
        /// Frame-rate independent exponential approach. With dt = 1/60 and tau = 0.09, blend ≈
        /// 0.169. Without prior state, zero dt or zero tau, it jumps straight to the target.
        /// </summary>
        private static float SmoothScalar(float current, float target, float dt, float tau, bool hasState)
        {
            if (!hasState || dt <= 0.0001f || tau <= 1e-5f) return target;
            var blend = 1f - Mathf.Exp(-dt / tau);
            return Mathf.Lerp(current, target, blend);
        }

        /// <summary>
        /// Re-solves an arm only when its wrist sits inside a clothing capsule or its forearm
        /// overlaps one by more than 1 mm. The current wrist pose is passed to
        /// SolveArmWithClothingClearance with full weight.
        /// </summary>
        private void ResolveArmClipping(bool isLeft, Vector3 charFwd, Vector3 charRight, float wristClearRadius, float dt)
        {
            var hand = isLeft ? leftHand : rightHand;
            if (hand == null) return;
            var wrist = hand.position;
            var handRot = hand.rotation;
            var push = PushPointOutsideClothingCapsules(wrist, wristClearRadius, charFwd, isLeft ? -charRight : charRight, true) - wrist;
            if (!(push.sqrMagnitude > 1e-6f || MeasureSingleArmPen(isLeft) > 0.001f)) return;
            SolveArmWithClothingClearance(isLeft, wrist, handRot, 1f, charFwd, charRight, wristClearRadius, dt, 0f, default, null, -1f, 0f);
        }

        /// <summary>
        /// Returns the worst forearm overlap in metres. It uses probe indices 0–2 for the left arm
        /// and 3–5 for the right.
        /// </summary>
        private float MeasureSingleArmPen(bool isLeft)
        {
            var foreArm = isLeft ? leftForeArm : rightForeArm;
            var hand = isLeft ? leftHand : rightHand;
            var worst = 0f;
            var worstCap = -1;
            var worstPt = -1;
            CheckArmPen(foreArm, hand, rigHeightScale, isLeft ? 0 : 3, ref worst, ref worstCap, ref worstPt);
            return worst;
        }

        /// <summary>
        /// Walks the point out of each capsule it overlaps, with a 5 mm margin beyond both radii.
        /// The step blends the surface normal with a sideways and forward bias, plus an upward bias
        /// for legs when preferUp is set. Three passes are made because a push out of one capsule
        /// can land inside another. For example, radius 0.15, probe 0.05 and distance 0.18 give a
        /// step of 0.025.
        /// </summary>
        private Vector3 PushPointOutsideClothingCapsules(Vector3 point, float probeRadius, Vector3 charFwd, Vector3 outSide, bool preferUp)
        {
            var p = point;
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < clothingCapsules.Length; i++)
                {
                    ref var cap = ref clothingCapsules[i];
                    if (cap.boneA == null) continue;
                    var closest = ClosestPointOnSegment(p, cap.worldA, cap.worldB);
                    var away = p - closest;
                    var dist = away.magnitude;
                    var minDist = cap.radius + probeRadius + 0.005f;
                    if (dist >= minDist) continue;
                    var depth = minDist - dist;
                    // A point on the capsule axis has no normal, so it is pushed toward the given
                    // side.
                    var normal = dist > 0.0001f ? away / dist : outSide;
                    var isLeg = i >= 3;
                    var dir = normal + outSide * 0.5f + charFwd * (isLeg ? 0.15f : 0.35f)
                        + (preferUp && isLeg ? Vector3.up * 0.55f : Vector3.zero);
                    if (dir.sqrMagnitude < 1e-6f) dir = outSide;
                    p += dir.normalized * depth;
                }
            }
            return p;
        }

        /// <summary>
        /// Reports the largest overlap in centimetres, found with three probes on each forearm.
        /// When nothing overlaps, it returns 0 and both indices stay −1.
        /// </summary>
        private float MeasureMaxArmClothingPenetrationCm(out int worstCapIdx, out int worstPtIdx)
        {
            var worst = 0f;
            worstCapIdx = -1;
            worstPtIdx = -1;
            var s = rigHeightScale;
            CheckArmPen(leftForeArm, leftHand, s, 0, ref worst, ref worstCapIdx, ref worstPtIdx);
            CheckArmPen(rightForeArm, rightHand, s, 3, ref worst, ref worstCapIdx, ref worstPtIdx);
            return worst * 100f;
        }

        /// <summary>
        /// Probes the elbow, the forearm midpoint and the wrist with radii that taper from 3.2 to
        /// 2.8 cm × scale. Point indices are ptBase, ptBase + 1 and ptBase + 2.
        /// </summary>
        private void CheckArmPen(Transform foreArm, Transform hand, float s, int ptBase, ref float worstM, ref int worstCapIdx, ref int worstPtIdx)
        {
            if (foreArm == null || hand == null) return;
            var elbow = foreArm.position;
            var wrist = hand.position;
            var mid = Vector3.Lerp(elbow, wrist, 0.5f);
            MeasurePointPen(elbow, 0.032f * s, ptBase, ref worstM, ref worstCapIdx, ref worstPtIdx);
            MeasurePointPen(mid, 0.03f * s, ptBase + 1, ref worstM, ref worstCapIdx, ref worstPtIdx);
            MeasurePointPen(wrist, 0.028f * s, ptBase + 2, ref worstM, ref worstCapIdx, ref worstPtIdx);
        }

        /// <summary>
        /// Treats the prop as a sphere and tags it with point index 9 so it cannot be mistaken for
        /// an arm probe in the metrics.
        /// </summary>
        private float MeasurePropClothingPenetrationCm(Vector3 propCenter, float propRadius)
        {
            var worst = 0f;
            var worstCap = -1;
            var worstPt = -1;
            MeasurePointPen(propCenter, propRadius, 9, ref worst, ref worstCap, ref worstPt);
            return worst * 100f;
        }

        /// <summary>
        /// Overlap is the sum of the two radii minus the distance to the capsule axis. Only a
        /// positive value above the current worst replaces it and records which capsule and point
        /// produced it.
        /// </summary>
        private void MeasurePointPen(Vector3 point, float probeRadius, int ptIdx, ref float worstM, ref int worstCapIdx, ref int worstPtIdx)
        {
            for (int i = 0; i < clothingCapsules.Length; i++)
            {
                ref var cap = ref clothingCapsules[i];
                if (cap.boneA == null) continue;
                var closest = ClosestPointOnSegment(point, cap.worldA, cap.worldB);
                var dist = Vector3.Distance(point, closest);
                var pen = cap.radius + probeRadius - dist;
                if (pen > worstM)
                {
                    worstM = pen;
                    worstCapIdx = i;
                    worstPtIdx = ptIdx;
                }
            }
        }

        /// <summary>
        /// A segment shorter than about 1 mm collapses to its first point.
        /// </summary>
        private static Vector3 ClosestPointOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            var denom = ab.sqrMagnitude;
            if (denom < 1e-6f) return a;
            var t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / denom);
            return a + ab * t;
        }

        /// <summary>
        /// Analytic two-bone IK using the law of cosines. The reach is clamped between |a − b| +
        /// 1.5 cm and 96.5% of a + b. With a = 0.27, b = 0.24 and distance 0.4, the elbow lies
        /// 0.219 along the line to the target and 0.158 off it toward the pole. The upper bone is
        /// aimed first so the lower bone is aimed from its new position.
        /// </summary>
        private static void SolveTwoBone(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole, float a, float b)
        {
            var rootPos = upper.position;
            var toTarget = target - rootPos;
            var dist = toTarget.magnitude;
            if (dist < 1e-5f) return;
            var dir = toTarget / dist;
            dist = Mathf.Clamp(dist, Mathf.Abs(a - b) + 0.015f, (a + b) * TwoBoneMaxReach);
            var bend = Vector3.ProjectOnPlane(pole, dir);
            // When the pole lies along the reach line, the elbow bends toward world down, or
            // toward world right as a last resort.
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.ProjectOnPlane(Vector3.down, dir);
            if (bend.sqrMagnitude < 1e-6f) bend = Vector3.right;
            bend.Normalize();
            var along = (a * a + dist * dist - b * b) / (2f * dist);
            var height = Mathf.Sqrt(Mathf.Max(0f, a * a - along * along));
            var joint = rootPos + dir * along + bend * height;
            AimBone(upper, lower.position, joint);
            AimBone(lower, end.position, rootPos + dir * dist);
        }

        /// <summary>
        /// Applies the smallest world rotation that turns the bone's current child direction toward
        /// the target. Degenerate vectors leave the bone unchanged.
        /// </summary>
        private static void AimBone(Transform bone, Vector3 childAt, Vector3 target)
        {
            var from = childAt - bone.position;
            var to = target - bone.position;
            if (from.sqrMagnitude < 1e-10f || to.sqrMagnitude < 1e-10f) return;
            bone.rotation = Quaternion.FromToRotation(from, to) * bone.rotation;
        }

        /// <summary>
        /// Smoothstep on the clamped input. 0.25 maps to 0.15625 and 0.5 maps to 0.5.
        /// </summary>
        private static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Rises smoothly from 0 at edge0 to 1 at edge1. Equal or reversed edges become a hard step
        /// at edge1.
        /// </summary>
        private static float SmoothBand01(float edge0, float edge1, float x)
        {
            if (edge1 <= edge0) return x >= edge1 ? 1f : 0f;
            return Smooth01((x - edge0) / (edge1 - edge0));
        }
    }
}
