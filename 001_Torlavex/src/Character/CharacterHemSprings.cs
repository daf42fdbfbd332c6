/*
 * Turns each hem ring about the body's up axis as a spring, keeping only its root segment free and
 * holding the rest rigid. Bind takes the rings and the hips anchor. The constructor grades
 * frequency and turn limit from the top ring to the hem and, when a readable body mesh is given,
 * narrows each ring's limit from that ring's measured body outline. BeginStep caches the world up
 * axis each step; Constrain uses it to flatten root motion into a turn, and MeasureClearance uses
 * it to compare the outline with itself turned.
 */
using System;
using UnityEngine;

namespace Torlavex.Character {
    public sealed class CharacterHemSprings : CharacterSpringChains {
        public const string BonePrefix = "HemChain_";
        public const float UpperHz = 4f;
        public const float HemHz = 2.6f;
        public const float Damping = 0.55f;
        public const float UpperTurnDegrees = 2.5f;
        public const float HemTurnDegrees = 4.5f;
        public const float MaxSinkMeters = 0.005f;
        private const int Sectors = 36;

        private readonly Transform spine;
        private readonly Vector3 spineUp;
        private readonly float[][] outline;  // [ring][sector] meters
        private Vector3 upW;

        private CharacterHemSprings(Transform anchor, Transform spine, Transform[][] rings,
                                    SkinnedMeshRenderer body) : base(
            anchor, null, rings, Array.Empty<Transform>(), Array.Empty<Transform>(),
            Array.Empty<float>(), UpperHz, UpperHz, Damping, 0f, 0f) {
            this.spine = spine;
            spineUp = spine.InverseTransformDirection(anchor.root.up).normalized;
            // Every ring gets zero wind exposure.
            for (int i = 0; i < rings.Length; i++) windExposure[i] = 0f;
            outline = body != null ? Outlines(body, rings) : null;
            for (int i = 0; i < rings.Length; i++) {
                // f runs from 0 at the top ring to 1 at the hem. Example with three rings: 4, 3.3
                // and 2.6 Hz, and turns of 2.5, 3.5 and 4.5 degrees.
                float f = rings.Length > 1 ? (float)i / (rings.Length - 1) : 1f;
                omega[i][0] = 2f * Mathf.PI * Mathf.Lerp(UpperHz, HemHz, f);
                float turn = Mathf.Lerp(UpperTurnDegrees, HemTurnDegrees, f);
                // The outline can only tighten the graded turn.
                if (outline != null) turn = Mathf.Min(turn, SinkLimitedTurn(outline[i]));
                maxBend[i][0] = turn * Mathf.Deg2Rad;
                // Only the root segment may turn; every later segment keeps a zero bend limit.
                for (int j = 1; j < rings[i].Length; j++) maxBend[i][j] = 0f;
            }
        }

        public static CharacterHemSprings Bind(Transform[] bones,
                                               SkinnedMeshRenderer body = null) {
            if (bones == null) return null;
            Transform[][] rings = GroupChains(BonePrefix, bones);
            if (rings == null) return null;
            Transform anchor = CastCharacterRig.FindBone(bones, "mixamorig:Hips");
            // The first ring bone's parent is the frame that the outlines and the up axis are
            // measured in.
            Transform spine = rings[0][0].parent;
            return anchor == null || spine == null ? null
                : new CharacterHemSprings(anchor, spine, rings, body);
        }

        private float[][] Outlines(SkinnedMeshRenderer body, Transform[][] rings) {
            Mesh mesh = body.sharedMesh;
            // Without CPU-readable mesh data no outline is built, and the turns keep their graded
            // limits.
            if (mesh == null || !mesh.isReadable) return null;
            Vector3[] vertices = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            Transform[] bones = body.bones;
            float[][] lines = new float[rings.Length][];
            for (int ring = 0; ring < rings.Length; ring++) {
                // If a ring's first bone is not among the renderer's bones, that ring finds no
                // vertices, and then all outlines are dropped.
                int hip = Array.IndexOf(bones, rings[ring][0]);
                float[] total = new float[Sectors];
                int[] count = new int[Sectors];
                for (int v = 0; v < vertices.Length && hip >= 0; v++) {
                    BoneWeight w = weights[v];
                    float amount = (w.boneIndex0 == hip ? w.weight0 : 0f)
                        + (w.boneIndex1 == hip ? w.weight1 : 0f)
                        + (w.boneIndex2 == hip ? w.weight2 : 0f)
                        + (w.boneIndex3 == hip ? w.weight3 : 0f);
                    // Only vertices weighted at least half to the ring bone count; each adds its
                    // distance from the up axis to its 10-degree sector.
                    if (amount < 0.5f) continue;
                    Vector3 radial = Radial(spine.InverseTransformPoint(
                        body.transform.TransformPoint(vertices[v])));
                    int s = Sector(radial);
                    total[s] += radial.magnitude;
                    count[s]++;
                }
                float[] line = new float[Sectors];
                bool any = false;
                for (int s = 0; s < Sectors; s++)
                    if (count[s] > 0) { line[s] = total[s] / count[s]; any = true; }
                if (!any) return null;
                // Each empty sector takes the mean of the nearest filled sector on each side,
                // wrapping around. count is left unchanged, so filled-in values never feed later
                // gaps, and the search ends because at least one sector is filled.
                for (int s = 0; s < Sectors; s++) if (count[s] <= 0) {
                    int lo = s, hi = s;
                    do lo = (lo - 1 + Sectors) % Sectors; while (count[lo] == 0);
                    do hi = (hi + 1) % Sectors; while (count[hi] == 0);
                    line[s] = 0.5f * (line[lo] + line[hi]);
                }
                lines[ring] = line;
            }
            return lines;
        }

        private Vector3 Radial(Vector3 local) => local - spineUp * Vector3.Dot(local, spineUp);

        /// <summary>
        /// worst is the largest radius jump between neighbouring sectors, spread over one sector's
        /// degrees; the method returns the turn that changes radius by MaxSinkMeters. Example: a
        /// 0.02 m jump over 10 degrees is 0.002 m per degree, giving 2.5 degrees. A flat outline
        /// returns MaxValue and leaves the graded limit in place.
        /// </summary>
        private static float SinkLimitedTurn(float[] line) {
            float worst = 0f;
            for (int s = 0; s < line.Length; s++)
                worst = Mathf.Max(worst, Mathf.Abs(line[(s + 1) % line.Length] - line[s]));
            float secant = worst / (360f / line.Length);
            return secant > 1e-7f ? MaxSinkMeters / secant : float.MaxValue;
        }

        /// <summary>
        /// Converts the stored radian limit back to degrees.
        /// </summary>
        public float RingTurnDegrees(int ring) => maxBend[ring][0] * Mathf.Rad2Deg;

        private int Sector(Vector3 radial) {
            // Angles count from the character's forward, flattened onto the ring plane, toward up
            // × forward. Sectors are 10 degrees, and the clamp catches an angle that rounds to
            // 360.
            Vector3 reference = Radial(spine.InverseTransformDirection(anchor.root.forward));
            Vector3 across = Vector3.Cross(spineUp, reference);
            float angle = Mathf.Repeat(Mathf.Atan2(Vector3.Dot(radial, across),
                                                   Vector3.Dot(radial, reference)) * Mathf.Rad2Deg,
                                       360f);
            return Mathf.Clamp(Mathf.FloorToInt(angle / (360f / Sectors)), 0, Sectors - 1);
        }

        protected override void BeginStep() => upW = spine.TransformDirection(spineUp).normalized;

        protected override bool Constrain(int i, int j, ref Vector3 p, ref Vector3 v,
                                          Vector3 origin, float len) {
            // For the root segment only, the offset along the body's up axis is removed from both
            // position and velocity, so the root can only turn about the body. It still reports no
            // push.
            if (j != 0) return false;
            Vector3 axis = upW;
            float offset = Vector3.Dot(p - origin, axis);
            if (Mathf.Abs(offset) < 1e-6f) return false;
            p = p - axis * offset;
            v = v - axis * Vector3.Dot(v, axis);
            return false;
        }

        protected override void MeasureClearance(int i, int j, Vector3 p, Vector3 origin) {
            if (j != 0 || outline == null) return;
            Vector3 axis = upW;
            // The turn from target to current root, in sectors; 15 degrees gives 1.5.
            float turned = Vector3.SignedAngle(tgt[i][0] - origin, p - origin, axis) / (360f / Sectors);
            float[] line = outline[i];
            float clearance = float.MaxValue;
            // Each sector's outline radius is compared with the outline read back at the turned
            // position, interpolating between neighbouring sectors. The smallest difference is
            // reported as collider 0. With no turn, every difference, and so the clearance, is 0.
            for (int s = 0; s < Sectors; s++) {
                float u = Mathf.Repeat(s + turned, Sectors);
                int lo = Mathf.FloorToInt(u) % Sectors;
                int hi = (lo + 1) % Sectors;
                float required = Mathf.Lerp(line[lo], line[hi], u - Mathf.Floor(u));
                clearance = Mathf.Min(clearance, line[s] - required);
            }
            Clear(clearance, i, 0, 0, 0f);
        }
    }
}
