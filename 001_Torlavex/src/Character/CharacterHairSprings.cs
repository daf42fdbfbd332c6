/*
 * Drives hair bone chains as springs whose tips blend between the animated head pose and a rest
 * pose carried by the upper spine, then pushes each point out of a head sphere, neck and arm
 * capsules and a stack of torso bands. Bind looks up the body bones by name and builds the capsule
 * lists. The constructor measures every collider radius once from the rest pose, so no strand
 * starts inside a collider. Each step, BeginStep caches the head centre and spine matrices that
 * PoseTarget, Constrain and MeasureClearance then read, so it must run before them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Character {
    public sealed class CharacterHairSprings : CharacterSpringChains {
        public const string BonePrefix = "HairChain_";
        public const float RootHz = 5f;
        public const float TipHz = 2.8f;
        public const float Damping = 0.7f;
        public const float RootBendDegrees = 8f;
        public const float MaxBendDegrees = 16f;

        private readonly Transform head, spine;
        /// <summary>
        /// Per point, from 0 to 0.75: how far PoseTarget pulls the tip toward the spine-carried
        /// rest position instead of the head-posed one.
        /// </summary>
        private readonly float[][] bodyShare;
        private readonly Vector3 headCenterLocal;
        private readonly float headRadius;
        private const float BodyCarry = 1.2f;
        /// <summary>
        /// Indexed by band below torsoTop; a radius of 0 marks a band with no collision.
        /// </summary>
        private readonly float[] torsoBandRadius = new float[TorsoBands];
        private readonly Vector3 torsoLat, torsoFwd, torsoUp;
        private readonly float torsoTop;
        private Vector3 headC;
        /// <summary>
        /// Refreshed by BeginStep. Without a spine these stay unset, which only works because
        /// bodyShare is then 0 and the torso checks are skipped.
        /// </summary>
        private Matrix4x4 spineToWorld, worldToSpine;
        private const float TorsoAspect = 1.7f;
        private const float TorsoSlack = 0.006f;
        private const int TorsoBands = 6;
        private const float TorsoBandHeight = 0.06f;

        private CharacterHairSprings(Transform head, Transform spine, Transform[][] chains,
                                     Transform[] capA, Transform[] capB, float[] capMax)
            : base(head, spine, chains, capA, capB, capMax, RootHz, TipHz, Damping,
                   RootBendDegrees, MaxBendDegrees) {
            this.head = head;
            this.spine = spine;
            Vector3 headUp = head.root.up;
            // The head sphere centre sits 0.085 m above the head bone along the character's up,
            // and is stored in head space so it follows the head's rotation.
            Vector3 c = head.position + headUp * 0.085f;
            headCenterLocal = head.InverseTransformPoint(c);
            // MaxValue marks bands that no rest point falls in yet; the loop after the chains
            // fills them.
            for (int i = 0; i < TorsoBands; i++) torsoBandRadius[i] = float.MaxValue;
            if (spine != null) {
                torsoLat = spine.InverseTransformDirection(head.root.right).normalized;
                torsoFwd = spine.InverseTransformDirection(head.root.forward).normalized;
                torsoUp = spine.InverseTransformDirection(headUp).normalized;
                // The first capsule's start, or a point 0.1 m below the head, sets the neck
                // height; the torso top lies 0.03 m below it.
                Vector3 neck = capA.Length > 0 ? capA[0].position : head.position - headUp * 0.1f;
                torsoTop = Vector3.Dot(spine.InverseTransformPoint(neck), torsoUp) - 0.03f;
            }
            // The head radius starts at 0.1 m and shrinks to 3 mm inside the nearest rest point,
            // so no strand begins inside the sphere.
            float limit = 0.1f;
            bodyShare = new float[chains.Length][];
            for (int c2 = 0; c2 < chains.Length; c2++) {
                int m = chains[c2].Length;
                bodyShare[c2] = new float[m];
                for (int j = 0; j < m; j++) {
                    Vector3 point = pos[c2][j];
                    // Height below the head along up. Example: 0.175 m gives (0.175 - 0.05) / 0.25
                    // = 0.5, so a share of 0.375; 0.05 m or less gives 0, and 0.3 m or more gives
                    // the cap of 0.75.
                    float distance = Vector3.Dot(head.position - point, headUp);
                    bodyShare[c2][j] = spine != null
                        ? Mathf.Clamp01((distance - 0.05f) / 0.25f) * 0.75f : 0f;
                    // BodyCarry scales the share into carryShare, so the 0.75 cap becomes 0.9.
                    carryShare[c2][j] = Mathf.Min(1f, bodyShare[c2][j] * BodyCarry);
                    // Each torso band shrinks to 6 mm inside the closest rest point that falls in
                    // it, so the rest pose clears the torso.
                    if (spine != null && TorsoBand(restTipCarrier[c2][j], out int band))
                        torsoBandRadius[band] = Mathf.Min(torsoBandRadius[band],
                            TorsoDistance(restTipCarrier[c2][j]) - TorsoSlack);
                    limit = Mathf.Min(limit, Vector3.Distance(point, c) - 0.003f);
                }
            }
            headRadius = Mathf.Max(0.02f, limit);
            // Going downward, an empty band takes the radius of the band above (0 for empty top
            // bands), and any radius under 3 cm turns the band off.
            float next = 0f;
            for (int t = 0; t < TorsoBands; t++) {
                if (spine == null) { torsoBandRadius[t] = 0f; continue; }
                if (torsoBandRadius[t] == float.MaxValue) torsoBandRadius[t] = next;
                if (torsoBandRadius[t] < 0.03f) torsoBandRadius[t] = 0f;
                next = torsoBandRadius[t];
            }
        }

        /// <summary>
        /// Collider indices match MeasureClearance: 0 to CapsuleCount - 1 are capsules, higher
        /// values are torso bands clamped to the last band, and negative values mean the head
        /// sphere.
        /// </summary>
        public override float ColliderRadius(int c) {
            if (c >= 0 && c < CapsuleCount) return base.ColliderRadius(c);
            if (c >= CapsuleCount) return torsoBandRadius[Mathf.Min(c - CapsuleCount, TorsoBands - 1)];
            return headRadius;
        }

        public static CharacterHairSprings Bind(Transform head, Transform[] bones) {
            static Transform Find(Transform[] bones, string name) {
                return CastCharacterRig.FindBone(bones, name);
            }
            // Returns null when the head, the bone list or the hair chains are missing; a missing
            // body bone only drops the capsules that need it.
            if (head == null || bones == null) return null;
            Transform[][] chains = GroupChains(BonePrefix, bones);
            if (chains == null) return null;
            Transform neck = Find(bones, "mixamorig:Neck");
            Transform torso = Find(bones, "mixamorig:Spine2");
            Transform chest = Find(bones, "mixamorig:Spine1");
            Transform leftShoulder = Find(bones, "mixamorig:LeftShoulder");
            Transform leftArm = Find(bones, "mixamorig:LeftArm");
            Transform rightShoulder = Find(bones, "mixamorig:RightShoulder");
            Transform rightArm = Find(bones, "mixamorig:RightArm");
            Transform leftForeArm = Find(bones, "mixamorig:LeftForeArm");
            Transform rightForeArm = Find(bones, "mixamorig:RightForeArm");

            // Capsule pairs with their radius caps: neck to chest and each shoulder to upper arm
            // at 0.11 m, each upper arm to forearm at 0.05 m. When the neck capsule exists it
            // comes first, and the constructor places the torso top from it.
            List<Transform> ca = new List<Transform>(5), cb = new List<Transform>(5);
            List<float> cm = new List<float>(5);
            if (neck != null && chest != null) { ca.Add(neck); cb.Add(chest); cm.Add(0.11f); }
            if (leftShoulder != null && leftArm != null) { ca.Add(leftShoulder); cb.Add(leftArm); cm.Add(0.11f); }
            if (rightShoulder != null && rightArm != null) { ca.Add(rightShoulder); cb.Add(rightArm); cm.Add(0.11f); }
            if (leftArm != null && leftForeArm != null) { ca.Add(leftArm); cb.Add(leftForeArm); cm.Add(0.05f); }
            if (rightArm != null && rightForeArm != null) { ca.Add(rightArm); cb.Add(rightForeArm); cm.Add(0.05f); }
            // Spine2 is passed as the torso frame; if it is missing, torso bands and body blending
            // are both off.
            return new CharacterHairSprings(head, torso, chains, ca.ToArray(), cb.ToArray(), cm.ToArray());
        }

        protected override Vector3 PoseTarget(int i, int j, Vector3 posedTip) {
            // Points with no body share, which is every point when there is no spine, keep the
            // head-driven target.
            if (bodyShare[i][j] <= 0f) return posedTip;
            return Vector3.Lerp(posedTip, spineToWorld.MultiplyPoint3x4(restTipCarrier[i][j]), bodyShare[i][j]);
        }

        protected override void BeginStep() {
            headC = head.TransformPoint(headCenterLocal);
            if (spine == null) return;
            spineToWorld = spine.localToWorldMatrix;
            worldToSpine = spine.worldToLocalMatrix;
        }

        protected override bool Constrain(int i, int j, ref Vector3 p, ref Vector3 v, Vector3 origin, float len) {
            // The head sphere is checked first, then the capsules, then the torso; the result is
            // true if any of them moved the point.
            bool pushed = SlideOut(ref p, ref v, origin, len, headC, headRadius);
            pushed |= ConstrainCapsules(ref p, ref v, origin, len);
            if (spine != null) pushed |= TorsoOut(ref p, ref v, origin, len);
            return pushed;
        }

        protected override void MeasureClearance(int i, int j, Vector3 p, Vector3 origin) {
            // The head is reported as collider -1, so ColliderRadius returns headRadius for it;
            // the last argument is the same clearance measured at the segment origin.
            Clear(Vector3.Distance(p, headC) - headRadius, i, j, -1,
                  Vector3.Distance(origin, headC) - headRadius);
            MeasureCapsules(i, j, p, origin);
            if (spine == null) return;
            Vector3 local = worldToSpine.MultiplyPoint3x4(p);
            // Disabled bands (radius 0) are not reported.
            if (TorsoBand(local, out int band) && torsoBandRadius[band] > 0f)
                Clear(TorsoDistance(local) - torsoBandRadius[band], i, j, CapsuleCount + band,
                      TorsoDistance(worldToSpine.MultiplyPoint3x4(origin)) - torsoBandRadius[band]);
        }

        private bool TorsoBand(Vector3 local, out int band) {
            // Height is measured downward from torsoTop. Bands are 0.06 m tall, and everything
            // below the sixth falls in the last. Example: 0.14 m gives band 2. Points above the
            // top return false, and their negative band is never used.
            float height = torsoTop - Vector3.Dot(local, torsoUp);
            band = Mathf.Min(TorsoBands - 1, Mathf.FloorToInt(height / TorsoBandHeight));
            return height > 0f;
        }

        private float TorsoDistance(Vector3 local) {
            // A rounded-square norm, (lat^4 + fwd^4)^(1/4), with the side-to-side axis divided by
            // 1.7 so the section is wider than it is deep; height along the spine is ignored.
            // Example: 0.17 m sideways and 0 forward gives 0.1 m.
            float lat = Vector3.Dot(local, torsoLat) / TorsoAspect;
            float fwd = Vector3.Dot(local, torsoFwd);
            float lat2 = lat * lat, fwd2 = fwd * fwd;
            return Mathf.Sqrt(Mathf.Sqrt(lat2 * lat2 + fwd2 * fwd2));
        }

        private bool TorsoOut(ref Vector3 p, ref Vector3 v, Vector3 origin, float len) {
            Vector3 local = worldToSpine.MultiplyPoint3x4(p);
            if (!TorsoBand(local, out int band) || torsoBandRadius[band] <= 0f) return false;
            float radius = torsoBandRadius[band], distance = TorsoDistance(local);
            if (distance >= radius - 1e-5f) return false;
            // Scaling both cross-section components by radius / distance lands exactly on the band
            // surface because the norm scales linearly. The height component is kept, so the push
            // is horizontal in spine space.
            float lat = Vector3.Dot(local, torsoLat);
            float fwd = Vector3.Dot(local, torsoFwd);
            // A point on the axis gets no scale, so worldDelta is zero and nothing is pushed.
            float scale = distance > 1e-6f ? radius / distance - 1f : 0f;
            Vector3 worldDelta = spineToWorld.MultiplyPoint3x4(local + torsoLat * (lat * scale)
                + torsoFwd * (fwd * scale)) - p;
            float depth = worldDelta.magnitude;
            if (depth < 1e-6f) return false;
            // The segment direction from the origin goes to SlideBy alongside the push direction;
            // the push direction takes its place only when the point sits on its origin.
            Vector3 outward = (p - origin).sqrMagnitude > 1e-12f ? (p - origin).normalized : worldDelta / depth;
            SlideBy(ref p, ref v, outward, len, worldDelta / depth, depth);
            return true;
        }
    }
}
