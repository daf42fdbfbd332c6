/*
 * Simulates loose bone chains as damped springs that lag their posed targets, then writes the
 * result back as bone rotations. The constructor records rest rotations, segment lengths and
 * per-joint spring frequency and bend limits, and shrinks the collider capsules so the rest pose
 * starts outside them. Each Step() either snaps everything to the pose (first step, long gap,
 * jump, test flag) or, per chain root to tip, builds a rest frame from the already-simulated
 * parent, offsets the target by wind, advances the exact spring, caps the bend, pushes the tip out
 * of capsules, and rotates the bone. Subclasses hook in through BeginStep, PoseTarget, Constrain
 * and MeasureClearance, and report clearance through Clear(), which Step collects into the public
 * lag and clearance figures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Character
{
    // Generic verlet spring chains shared by character secondary motion (legs, tails, capes,
    // head chains): a chain of bone transforms simulated with its own persistent world state
    // (pos/vel/tgt). Each bone springs toward its posed target, is limited by a per-joint bend
    // cap, and is pushed out of collider capsules that track live body parts.
    //
    // Chains can be grouped by naming pattern: a bone named "<Prefix><chain>_<joint>"
    // (e.g. "Leg_L0_0", "Tail3_4") joins chain <chain>, ordered by joint index. Subclasses may
    // override BeginStep()/PoseTarget()/Constrain()/MeasureClearance() to add their own
    // targets and constraints.
    public abstract class CharacterSpringChains
    {
        /// <summary>
        /// A dt above this makes Step() snap instead of simulate.
        /// </summary>
        private const float ResetGapSeconds = 0.25f;
        private const float TeleportMeters = 0.5f;
        protected readonly Transform anchor, carrier;                                      // teleport-detection anchor; optional carrier frame
        protected readonly Transform[][] chains;                                           // bone chains, root to tip
        protected readonly Quaternion[][] restLocal;                                       // rest local rotation
        protected readonly Vector3[][] tipLocal;                                           // rest tip in bone local space
        protected readonly Vector3[][] restTipCarrier;                                     // rest tip in carrier space
        protected readonly float[][] segLength;                                            // rest bone length (segment invariant)
        protected readonly float[][] omega, maxBend;                                       // per-joint spring frequency (rad/s); per-joint bend cap (rad)
        /// <summary>
        /// Lerp weight between the uncarried and carried state: 0 leaves the joint's state in world
        /// space, 1 moves it fully with the carrier.
        /// </summary>
        protected readonly float[][] carryShare;                                           // share of the carrier's motion applied to the verlet state
        private readonly Vector3[][] restLocalPos;                                         // rest localPosition
        private readonly Vector3[][] restLocalScale;                                       // rest localScale
        private readonly bool[] linked;                                                    // is chain i a parent-linked hierarchy?
        /// <summary>
        /// Starts at -1 so the first Step() always builds the matrix; rebuilt whenever dt differs
        /// from the cached value.
        /// </summary>
        private readonly float[][] springDt;                                               // per-joint cached step dt and
        private readonly Vector4[][] springM;                                              // its exact step matrix
        private readonly float damping;
        /// <summary>
        /// Peak wind offset of a joint's target as a fraction of its segment length, before level,
        /// exposure, ramp and flutter scale it.
        /// </summary>
        public const float WindBend = 0.34f;
        protected readonly float[] windExposure;
        private Vector3 windDir;
        private float windLevel, windTime;
        protected readonly Vector3[][] pos;                                                // simulated world positions (persistent)
        protected readonly Vector3[][] vel;                                                // simulated world velocities (persistent)
        protected readonly Vector3[][] tgt;                                                // posed targets
        protected readonly Transform[] capA, capB;                                         // collider end points (track live body parts)
        protected readonly float[] capRadius;                                              // radius per capsule
        protected readonly Vector3[] capPa, capPb;                                         // this step's cached collider endpoints
        private Vector3 lastAnchorPos;
        private Matrix4x4 lastCarrier;
        private bool primed;

        // Per-step minimum clearance, folded in through Clear().
        private float stepMinClear;

        /// <summary>Test hook: every Step() snaps the chains to their posed targets.</summary>
        public static bool DisabledForTest { get; set; }

        public int ChainCount => chains.Length;
        public int JointCount { get; }
        // The most-lagged bone's angle off its target direction this step, in degrees.
        public float MaxLagDegrees { get; private set; }
        /// <summary>
        /// Stays float.MaxValue after a Step() in which nothing reported through Clear(); Snap()
        /// sets it to 0.
        /// </summary>
        public float MinClearance { get; private set; }                                   // step min surface distance to any collider; <0 = inside its radius
        // The same lag restricted to joints whose collider constraint did not act this step.
        public float MaxFreeLagDegrees { get; private set; }
        public float MaxTipSpeed { get; private set; }                                    // fastest simulated tip motion this step
        /// <summary>Collider radius used for clearance measurement.</summary>
        public virtual float ColliderRadius(int c) => c >= 0 && c < capRadius.Length ? capRadius[c] : 0f;
        // Diagnosis of MinClearance (must be read before Rest()/Snap() reset): which chain,
        // joint and collider produced it.
        public int WorstClearChain { get; private set; }
        public int WorstClearJoint { get; private set; }
        public int WorstClearCollider { get; private set; }
        public float WorstClearOrigin { get; private set; }                               // clearance at the joint's origin for that collider

        /// <summary>The chain in root-to-tip index order. Joints index tgt/pos/vel.</summary>
        public IReadOnlyList<Transform> Chain(int i) => chains[i];

        public Vector3 SimulatedTip(int chain, int joint) => pos[chain][joint];

        public Vector3 PoseTip(int chain, int joint) => tgt[chain][joint];
        public int CapsuleCount => capA.Length;

        /// <summary>
        /// capB and capMax must be at least as long as capA, anchor must not be null, and every
        /// chain needs at least one bone; Step() also reads the root bone's parent.
        /// </summary>
        protected CharacterSpringChains(Transform anchor, Transform carrier,
            Transform[][] chains,
            Transform[] capA, Transform[] capB, float[] capMax,
            float rootHz, float tipHz, float damping,
            float rootBendDegrees, float tipBendDegrees)
        {
            this.anchor = anchor;
            this.carrier = carrier;
            this.chains = chains;
            this.capA = capA;
            this.capB = capB;
            this.damping = damping;
            int c = chains.Length;
            restLocal = new Quaternion[c][];
            tipLocal = new Vector3[c][];
            restTipCarrier = new Vector3[c][];
            segLength = new float[c][];
            omega = new float[c][];
            maxBend = new float[c][];
            carryShare = new float[c][];
            pos = new Vector3[c][];
            vel = new Vector3[c][];
            tgt = new Vector3[c][];
            windExposure = new float[c];
            for (int i = 0; i < c; ++i)
                windExposure[i] = 1f; // fully exposed until the subclass says otherwise
            capRadius = new float[capA.Length];
            capPa = new Vector3[capA.Length];
            capPb = new Vector3[capA.Length];
            restLocalPos = new Vector3[c][];
            restLocalScale = new Vector3[c][];
            linked = new bool[c];
            springDt = new float[c][];
            springM = new Vector4[c][];
            for (int i = 0; i < capA.Length; ++i) capRadius[i] = capMax[i];
            // Geometry from the rest pose: rest aim = toward the next joint, tip extrapolated
            // one segment past the last bone.
            Vector3 down = -anchor.root.up;
            int total = 0;
            for (int ci = 0; ci < c; ++ci)
            {
                Transform[] ch = chains[ci];
                int n = ch.Length;
                total += n;
                restLocal[ci] = new Quaternion[n];
                restLocalPos[ci] = new Vector3[n];
                restLocalScale[ci] = new Vector3[n];
                springDt[ci] = new float[n];
                springM[ci] = new Vector4[n];
                linked[ci] = true;
                // A chain counts as linked only if every bone is the direct child of the one
                // before it, which lets Step() reuse the simulated parent frame.
                for (int j = 1; j < n; ++j) linked[ci] &= ch[j].parent == ch[j - 1];
                tipLocal[ci] = new Vector3[n];
                restTipCarrier[ci] = new Vector3[n];
                segLength[ci] = new float[n];
                omega[ci] = new float[n];
                maxBend[ci] = new float[n];
                carryShare[ci] = new float[n];
                pos[ci] = new Vector3[n];
                vel[ci] = new Vector3[n];
                tgt[ci] = new Vector3[n];
                for (int j = 0; j < n; ++j)
                {
                    restLocal[ci][j] = ch[j].localRotation;
                    restLocalPos[ci][j] = ch[j].localPosition;
                    restLocalScale[ci][j] = ch[j].localScale;
                    springDt[ci][j] = -1f;
                    Vector3 tip = RestTip(ch, j, down);
                    tipLocal[ci][j] = ch[j].InverseTransformPoint(tip);
                    // Floor of 0.1 mm keeps later divisions by the length finite when two joints
                    // coincide.
                    segLength[ci][j] = Mathf.Max(1e-4f, (tip - ch[j].position).magnitude);
                    restTipCarrier[ci][j] = carrier != null ? carrier.InverseTransformPoint(tip) : Vector3.zero;
                    // Fraction along the chain: with rootHz 2, tipHz 4 and three bones, joint 1
                    // gets t = 0.5, 3 Hz, so omega is about 18.85 rad/s; a single bone uses the
                    // tip values.
                    float t = n > 1 ? j / (float)(n - 1) : 1f;
                    omega[ci][j] = 2f * Mathf.PI * Mathf.Lerp(rootHz, tipHz, t);            // rad/s
                    maxBend[ci][j] = Mathf.Lerp(rootBendDegrees, tipBendDegrees, t) * Mathf.Deg2Rad;
                    pos[ci][j] = tip;
                    tgt[ci][j] = tip;
                    // Shrink each capsule so the rest tip and the rest segment's midpoint stay
                    // outside it by a 4 mm skin.
                    for (int s = 0; s < capA.Length; ++s)
                    {
                        // Example: a capsule given 0.10 m whose segment lies 0.08 m from a rest
                        // tip ends at 0.076 m, unless a closer tip or midpoint shrinks it further.
                        capRadius[s] = Mathf.Min(capRadius[s],
                            DistanceToSegment(tip, capA[s].position, capB[s].position) - 0.004f);
                        Vector3 mid = (ch[j].position + tip) * 0.5f;
                        capRadius[s] = Mathf.Min(capRadius[s],
                            DistanceToSegment(mid, capA[s].position, capB[s].position) - 0.004f);
                    }
                }
            }
            // Keep a 2 cm floor so no capsule shrinks away entirely.
            for (int s = 0; s < capRadius.Length; ++s) capRadius[s] = Mathf.Max(0.02f, capRadius[s]);
            JointCount = total;
            lastAnchorPos = anchor.position;
        }

        // The bone's rest tip: the next joint, or for the last joint one segment past it
        // (a short step along `down` for a single-bone chain).
        private static Vector3 RestTip(Transform[] ch, int j, Vector3 down)
        {
            if (j + 1 < ch.Length) return ch[j + 1].position;
            // For a longer chain the last segment's vector is repeated: joints at heights 0 and
            // -0.1 give a tip at -0.2; a lone bone gets a 6 cm step down.
            Vector3 dir = ch.Length > 1 ? ch[j].position - ch[j - 1].position : down * 0.06f;
            return ch[j].position + dir;
        }
        // Groups bones into chains from "<prefix><chain>_<joint>" names: every bone of a
        // group becomes one chain ordered by joint index. Returns null if nothing matches.
        protected static Transform[][] GroupChains(string prefix, Transform[] bones)
        {
            // Sorted maps put chains in ascending chain number and bones in ascending joint index;
            // gaps collapse, so joints 0, 2, 5 become indices 0, 1, 2.
            var groups = new SortedDictionary<int, SortedDictionary<int, Transform>>();
            for (int i = 0; i < bones.Length; i++)
            {
                Transform b = bones[i];
                if (b == null || !b.name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                string[] parts = b.name.Substring(prefix.Length).Split('_');
                if (parts.Length != 2 || !int.TryParse(parts[0], out int chain) || !int.TryParse(parts[1], out int joint))
                    continue; // other sub-structure bones
                if (!groups.TryGetValue(chain, out var g)) groups[chain] = g = new SortedDictionary<int, Transform>();
                // A repeated chain and joint pair keeps the bone that comes last in the array.
                g[joint] = b;
            }
            if (groups.Count == 0) return null;
            var result = new Transform[groups.Count][];
            int k = 0;
            foreach (var kv in groups)
            {
                result[k] = new Transform[kv.Value.Count];
                int p = 0;
                foreach (var kv2 in kv.Value) result[k][p++] = kv2.Value;
                k++;
            }
            return result;
        }
        protected virtual Vector3 PoseTarget(int i, int j, Vector3 posedTip) => posedTip;    // -> tgt[i][j]
        protected virtual void BeginStep() { }                                             // per-step subclass snapshot
        /// <summary>
        /// Only the horizontal part of the direction is used: (3, 5, 4) becomes (0.6, 0, 0.8); a
        /// vertical or zero direction switches wind off, and a negative level counts as 0.
        /// </summary>
        public void SetWind(Vector3 directionWorld, float level, float time)
        {
            directionWorld.y = 0f;
            float mag = directionWorld.magnitude;
            windDir = mag > 1e-6f ? directionWorld / mag : Vector3.zero;
            windLevel = mag > 1e-6f ? Mathf.Max(0f, level) : 0f;
            windTime = time;
        }
        protected virtual bool Constrain(int i, int j, ref Vector3 p, ref Vector3 v,
                                         Vector3 origin, float len)
            => ConstrainCapsules(ref p, ref v, origin, len);                               // per-joint collider capsules
        protected virtual void MeasureClearance(int i, int j, Vector3 p, Vector3 origin)
            => MeasureCapsules(i, j, p, origin);

        /// <summary>
        /// The next Step() will snap to the pose and restart the simulation.
        /// </summary>
        public void Reset() => primed = false;

        /// <summary>Seat the rest pose for measurement; undone by a subsequent Step().</summary>
        public void Rest()
        {
            for (int ci = 0; ci < chains.Length; ++ci)
                for (int j = 0; j < chains[ci].Length; ++j)
                    chains[ci][j].localRotation = restLocal[ci][j];
            // Clearing primed makes the next Step() snap, which replaces these rest rotations.
            primed = false;
        }

        // Snapshot live collider endpoints.
        private void CacheColliders()
        {
            for (int i = 0; i < capA.Length; ++i)
            {
                capPa[i] = capA[i].position;
                capPb[i] = capB[i].position;
            }
        }

        // Exact step of a damped oscillator with frequency w and damping ratio z over time h:
        // (offset, velocity) -> (m.x*offset + m.y*velocity, m.z*offset + m.w*velocity).
        // Unconditionally stable for any h; cached per joint for the current dt.
        private static Vector4 SpringStep(float w, float z, float h)
        {
            // A zero or negative step leaves offset and velocity unchanged (identity matrix).
            if (h <= 0f) return new Vector4(1, 0, 0, 1);
            // wd is the decay rate and wf the damped frequency; the 1e-6 floor keeps wf real and
            // nonzero when the damping ratio is 1 or more.
            float wd = z * w, wf = w * Mathf.Sqrt(Mathf.Max(1e-6f, 1f - z * z));
            float e = Mathf.Exp(-wd * h), co = Mathf.Cos(wf * h), si = Mathf.Sin(wf * h) / wf;
            return new Vector4(e * (co + wd * si), e * si, -e * w * w * si, e * (co - wd * si));
        }
        /// <summary>
        /// Advances every chain by dt; each joint's rest frame comes from the joint before it, so
        /// chains are processed root to tip and the order matters.
        /// </summary>
        public void Step(float dt)
        {
            if (anchor == null) return;
            Vector3 anchorPos = anchor.position;
            // Snaps on the first step, under the test flag, after a gap longer than 0.25 s, or
            // when the anchor's squared displacement exceeds 0.25 (a jump over 0.5 m).
            if (DisabledForTest || !primed || dt > ResetGapSeconds
                || (anchorPos - lastAnchorPos).sqrMagnitude > ResetGapSeconds)
            {
                Snap();
                primed = true;
                lastAnchorPos = anchorPos;
                // Seeds the carrier matrix so the first simulated step measures carrier motion
                // from the snap.
                if (carrier != null) lastCarrier = carrier.localToWorldMatrix;
                return;
            }
            lastAnchorPos = anchorPos;
            // Carrier carry: each joint's persistent state (position and velocity) follows the
            // carrier's motion since the last step, by that joint's carry share.
            Matrix4x4 carry = Matrix4x4.identity;
            bool carryValid = false;
            if (carrier != null && dt > 0f)
            {
                Matrix4x4 cur = carrier.localToWorldMatrix;
                // Maps a point where the carrier was last step to where it is now.
                carry = cur * lastCarrier.inverse;
                lastCarrier = cur;
                carryValid = true;
            }
            CacheColliders();
            BeginStep();
            float clamp = 0f, tipClamp = 0f, tipSpeed = 0f;
            stepMinClear = float.MaxValue;
            for (int ci = 0; ci < chains.Length; ++ci)
            {
                Transform[] ch = chains[ci];
                // Reference frame: the chain root's parent; for parent-linked chains it is
                // advanced along the simulated bones, otherwise each bone's own parent.
                Transform cm = ch[0].parent;
                Matrix4x4 refM = cm.localToWorldMatrix;
                Quaternion refR = cm.rotation;
                for (int j = 0; j < ch.Length; ++j)
                {
                    Transform t = ch[j];
                    if (j > 0 && !linked[ci])
                    {
                        refM = t.parent.localToWorldMatrix;
                        refR = t.parent.rotation;
                    }
                    Quaternion pr = refR * restLocal[ci][j];                               // bone's world rotation at rest
                    Matrix4x4 pm = refM * Matrix4x4.TRS(restLocalPos[ci][j], restLocal[ci][j], restLocalScale[ci][j]);    // and its world transform
                    // Translation column of the bone's rest world transform: the bone's own pivot,
                    // from which its tip swings.
                    Vector3 parentPos = pm.GetColumn(3);
                    Vector3 restTip = pm.MultiplyPoint3x4(tipLocal[ci][j]);
                    Vector3 aim = PoseTarget(ci, j, restTip);
                    // Wind: a bounded offset of the target, two detuned sines per chain, ramped
                    // from root to tip; the constraints below still clamp it.
                    if (windLevel > 0f && windExposure[ci] > 0f)
                    {
                        // A per-chain phase keeps neighbouring chains from swaying in step.
                        float pj = ci * 1.37f;
                        // Flutter ranges from 0.1 to 1.0; with segment 0.1 m, level 1 and full
                        // exposure the tip joint's target moves at most 0.034 m.
                        float flutter = 0.55f + 0.30f * Mathf.Sin(windTime * 2.1f + pj)
                                      + 0.15f * Mathf.Sin(windTime * 5.3f + pj * 1.7f);
                        // The root of a four-bone chain gets a ramp of 0.25, the tip 1.
                        float ramp = (j + 1f) / ch.Length;
                        aim += windDir * (segLength[ci][j] * WindBend * windLevel
                                          * windExposure[ci] * ramp * flutter);
                    }
                    tgt[ci][j] = aim;
                    Vector3 p = pos[ci][j], v = vel[ci][j];
                    float share = carryShare[ci][j];
                    if (carryValid && share > 0f)
                    {
                        p = Vector3.Lerp(p, carry.MultiplyPoint3x4(p), share);
                        v = Vector3.Lerp(v, carry.MultiplyVector(v), share);
                    }
                    // Exact float comparison: any change in dt, however small, rebuilds the
                    // matrix.
                    if (springDt[ci][j] != dt)
                    {
                        springM[ci][j] = SpringStep(omega[ci][j], damping, dt);
                        springDt[ci][j] = dt;
                    }
                    Vector4 m = springM[ci][j];
                    // The spring acts on the offset from the target, so a target reached with zero
                    // velocity stays put.
                    Vector3 o = p - aim;                                                   // verlet offset from target
                    p = aim + o * m.x + v * m.y;
                    v = o * m.z + v * m.w;
                    float len = segLength[ci][j];
                    Vector3 dir = (aim - parentPos).normalized;
                    Vector3 candidate = p - parentPos;
                    // If the spring lands on the pivot there is no direction, so the target
                    // direction is used.
                    candidate = candidate.sqrMagnitude > 1e-10f ? candidate.normalized : dir;
                    float bend = maxBend[ci][j];
                    // Bend cap: the tip direction may deviate at most `bend` from the target
                    // direction; the velocity loses its share pushing further out.
                    Vector3 clamped = parentPos + candidate * len;           // arc endpoint before the cap
                    // Example: a 30 degree cap and a candidate 50 degrees off is rotated back to
                    // exactly 30 degrees toward the target direction.
                    if (Vector3.Angle(candidate, dir) * Mathf.Deg2Rad > bend)
                    {
                        candidate = Vector3.RotateTowards(dir, candidate, bend, 0f);
                        Vector3 gap = clamped - (parentPos + candidate * len);
                        float gapMag = gap.magnitude;
                        if (gapMag > 1e-7f)
                        {
                            Vector3 outward = gap / gapMag;
                            float outV = Vector3.Dot(v, outward);
                            // Only the velocity pushing past the cap is removed; motion back
                            // toward the target keeps its speed.
                            if (outV > 0f) v -= outward * outV;
                        }
                    }
                    p = parentPos + candidate * len;
                    bool hit = false;
                    // Up to four passes, since pushing out of one capsule can move the tip into
                    // another; hit records whether any pass pushed.
                    for (int iter = 0; iter < 4; ++iter)
                    {
                        bool stepHit = Constrain(ci, j, ref p, ref v, parentPos, len);
                        // Keep the segment length after each push.
                        Vector3 offset = p - parentPos;
                        float r = offset.magnitude;
                        // Capsule pushes can change the distance from the pivot, so the tip is put
                        // back on the sphere of the segment length.
                        if (r > 1e-5f) p = parentPos + offset * (len / r);
                        if (!stepHit) break;
                        hit = true;
                    }
                    // Removing the radial component keeps the velocity from stretching or
                    // compressing the segment on the next step.
                    candidate = (p - parentPos).normalized;      // the velocity lies in the
                    v -= candidate * Vector3.Dot(v, candidate);  // final constraint surface
                    // Measured against last step's stored position, so carrier motion counts
                    // toward tip speed; skipped when dt is 0.
                    if (dt > 0f) tipSpeed = Mathf.Max(tipSpeed, (p - pos[ci][j]).magnitude / dt);
                    vel[ci][j] = v;
                    pos[ci][j] = p;
                    // Rotate the bone so its rest tip points at the simulated tip.
                    Vector3 restAim = restTip - parentPos;
                    Vector3 simAim = p - parentPos;
                    if (restAim.sqrMagnitude > 1e-10f && simAim.sqrMagnitude > 1e-10f)
                        pr = Quaternion.FromToRotation(restAim, simAim) * pr;
                    Quaternion local = Quaternion.Inverse(refR) * pr;
                    t.localRotation = local;
                    // Advances the frame by the bone's new local transform so a linked child
                    // builds its rest frame on this simulated bone; an unlinked chain overwrites
                    // it at the next joint.
                    refM *= Matrix4x4.TRS(restLocalPos[ci][j], local, restLocalScale[ci][j]);
                    refR = pr;
                    // Lag is the angle between the target direction and the final simulated
                    // direction, in degrees.
                    float lag = Vector3.Angle(dir, simAim);
                    clamp = Mathf.Max(clamp, lag);
                    // Joints pushed by a collider are left out, so the free figure isolates lag
                    // from the spring and bend cap.
                    if (!hit) tipClamp = Mathf.Max(tipClamp, lag);
                    MeasureClearance(ci, j, p, parentPos);
                }
            }
            MaxLagDegrees = clamp;
            MaxFreeLagDegrees = tipClamp;
            MaxTipSpeed = tipSpeed;
            MinClearance = stepMinClear;
        }

        // Snap: verlet state := posed target, seated along each chain (parents first).
        private void Snap()
        {
            // Resets each bone to rest, then turns it so its rest tip points at the target;
            // parents go first, so each child reads its parent's new pose.
            CacheColliders();
            BeginStep();
            for (int ci = 0; ci < chains.Length; ++ci)
            {
                Transform[] ch = chains[ci];
                for (int j = 0; j < ch.Length; ++j)
                {
                    ch[j].localRotation = restLocal[ci][j];
                    Vector3 aim = PoseTarget(ci, j, ch[j].TransformPoint(tipLocal[ci][j]));
                    Vector3 jointPos = ch[j].position;
                    Vector3 pretip = ch[j].TransformPoint(tipLocal[ci][j]) - jointPos;
                    // The tip is placed along the target direction at the rest segment length, so
                    // pos keeps the segment invariant even if the target is nearer or farther.
                    Vector3 dob = (aim - jointPos).normalized * segLength[ci][j];
                    if (pretip.sqrMagnitude > 1e-10f && dob.sqrMagnitude > 1e-10f)
                        ch[j].rotation = Quaternion.FromToRotation(pretip, dob) * ch[j].rotation;
                    pos[ci][j] = jointPos + dob;
                    tgt[ci][j] = aim;
                    vel[ci][j] = Vector3.zero;
                }
            }
            MaxLagDegrees = 0f;
            MaxFreeLagDegrees = 0f;
            MaxTipSpeed = 0f;
            MinClearance = 0f;
        }

        // Folds one clearance reading into the step minimum, recording where it came from.
        protected void Clear(float clearance, int i, int j, int collider, float originClearance)
        {
            // Only a strictly smaller reading replaces the minimum, so on a tie the first reporter
            // is kept.
            if (clearance >= stepMinClear) return;
            stepMinClear = clearance;
            WorstClearChain = i;
            WorstClearJoint = j;
            WorstClearCollider = collider;
            WorstClearOrigin = originClearance;
        }

        // A tip inside any collider capsule is moved onto its surface, preferring the bone's
        // own direction; the midpoint of the origin-to-tip segment is pushed out as well.
        protected bool ConstrainCapsules(ref Vector3 p, ref Vector3 v, Vector3 origin, float len)
        {
            bool hit = false;
            for (int s = 0; s < capA.Length; ++s)
                hit |= SlideOut(ref p, ref v, origin, len,
                    ClosestOnSegment(p, capPa[s], capPb[s]), capRadius[s]);
            Vector3 mid = (origin + p) * 0.5f;
            for (int s = 0; s < capA.Length; ++s)
            {
                Vector3 cp = ClosestOnSegment(mid, capPa[s], capPb[s]);
                Vector3 diff = mid - cp;
                float d = diff.magnitude;
                // Skipped when the midpoint is outside, and when it sits on the capsule axis,
                // where no push direction exists.
                if (d >= capRadius[s] - 1e-5f || d < 1e-6f) continue;
                Vector3 axis = p - origin;
                SlideBy(ref p, ref v, axis.sqrMagnitude > 1e-12f ? axis.normalized : diff / d, len,
                    diff / d, 2f * (capRadius[s] - d));
                hit = true;
            }
            return hit;
        }

        // Clearance of the joint tip (and its origin) to each capsule: distance to the capsule
        // segment minus its radius.
        protected void MeasureCapsules(int i, int j, Vector3 p, Vector3 origin)
        {
            for (int s = 0; s < capA.Length; ++s)
                Clear(DistanceToSegment(p, capPa[s], capPb[s]) - capRadius[s],
                    i, j, s, DistanceToSegment(origin, capPa[s], capPb[s]) - capRadius[s]);
        }

        // Move a point that penetrated a sphere around c onto its surface, preferring the
        // bone's direction. v loses its into-surface component. Returns whether p was inside.
        protected static bool SlideOut(ref Vector3 p, ref Vector3 v, Vector3 origin, float len,
                                       Vector3 c, float r)
        {
            Vector3 diff = p - c;
            float d = diff.magnitude;
            if (d >= r - 1e-5f) return false;
            // A point exactly at the center has no normal, so it is pushed straight up.
            Vector3 n = d > 1e-6f ? diff / d : Vector3.up;
            Vector3 axis = p - origin;                  // bone direction on this step
            float axisMag = axis.magnitude;
            Vector3 desired = axisMag > 1e-6f ? axis / axisMag : n;
            SlideBy(ref p, ref v, desired, len, n, r - d);
            return true;
        }

        // Resolve a penetration of depth `pen` along the part of the surface normal `n`
        // perpendicular to `dir` (capped at half the segment length); if that part is small
        // the point is pushed along the normal instead. v loses its into-surface component.
        protected static void SlideBy(ref Vector3 p, ref Vector3 v, Vector3 dir, float len,
                                      Vector3 n, float pen)
        {
            // t is the normal with the bone-direction component removed, so the push mostly swings
            // the bone instead of lengthening it.
            Vector3 t = n - dir * Vector3.Dot(n, dir);
            float tm = t.magnitude;
            // Below 0.2 the bone points almost along the normal and a sideways push would need a
            // large step.
            if (tm < 0.2f) p = p + n * pen;             // nearly normal: push radially
            else p = p + t * (Mathf.Min(pen / tm, 0.5f * len) / tm);
            float into = Vector3.Dot(v, n);
            if (into < 0f) v = v - n * into;
        }

        protected static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // The 1e-10 floor handles a capsule whose ends coincide: the dot product is then 0, t
            // is 0 and the result is a.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-10f));
            return a + ab * t;
        }
        // Distance from p to the segment ab.
        protected static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // Same projection as ClosestOnSegment, returning only the distance.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-10f));
            return Vector3.Distance(p, a + ab * t);
        }
    }
}
