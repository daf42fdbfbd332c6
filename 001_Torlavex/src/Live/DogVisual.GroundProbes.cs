/*
 * Builds ground probes from the dog's baked skin and uses them to keep parts of the posed skeleton
 * above the terrain. BuildGroundProbes must run first: it fills bodyProbes, headProbes, pawProbes
 * and tailProbes, and the clearance passes read those arrays every time they run.
 * ClearTailFromGround rotates tail chain joints up out of the ground and then bends the chain's
 * middle down toward a target clearance. ClearForelegElbow re-solves a foreleg with the two-bone
 * solver so its paw slides forward until the elbow region clears, and LiftLieFrontSpine pitches
 * the front spine bone up. Every penetration test compares a world point's height with groundY
 * sampled at its x and negated z, plus a small margin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    public sealed partial class DogVisual
    {
        /// <summary>Samples ground probes from the body's skin. Each baked vertex is
        ///  taken into the space of its strongest bone, and per bone the extreme point
        ///  along each of 14 directions is kept (near-duplicates merged). The points
        ///  are then sorted into tail, head, per-leg paw and body sets.</summary>
        private void BuildGroundProbes()
        {
            // Every probe array is reset to empty before any early return, so a missing body mesh
            // leaves the clearance passes with nothing to test instead of probes from an earlier
            // build.
            bodyProbes = System.Array.Empty<BoneProbe>();
            headProbes = System.Array.Empty<BoneProbe>();
            for (int i = 0; i < 4; i++) pawProbes[i] = System.Array.Empty<BoneProbe>();
            tailProbes = new BoneProbe[tailChain.Length][];
            for (int i = 0; i < tailChain.Length; i++) tailProbes[i] = System.Array.Empty<BoneProbe>();

            // A renderer named BridgeBody or DogBody wins; otherwise the first renderer whose name
            // does not end in LOD1, LOD2, Fur or Lids is used. Inactive children are searched too.
            SkinnedMeshRenderer body = null;
            foreach (var smr in Root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.name == "BridgeBody" || smr.name == "DogBody") { body = smr; break; }
            if (body == null)
                foreach (var smr in Root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    var nm = smr.name;
                    if (!nm.EndsWith("LOD1", System.StringComparison.Ordinal)
                        && !nm.EndsWith("LOD2", System.StringComparison.Ordinal)
                        && !nm.EndsWith("Fur", System.StringComparison.Ordinal)
                        && !nm.EndsWith("Lids", System.StringComparison.Ordinal)) { body = smr; break; }
                }
            if (body == null || body.sharedMesh == null) return;

            // Sample the deformed mesh vertices and take each back into the space of
            // its strongest bone, keeping that bone's outermost point per direction.
            var body_sample_dirs = new Vector3[14]
            {
                Vector3.right, -Vector3.right, Vector3.up, Vector3.down, Vector3.forward, -Vector3.forward,
                new Vector3( 1,  1,  1).normalized, new Vector3( 1,  1, -1).normalized,
                new Vector3( 1, -1,  1).normalized, new Vector3( 1, -1, -1).normalized,
                new Vector3(-1,  1,  1).normalized, new Vector3(-1,  1, -1).normalized,
                new Vector3(-1, -1,  1).normalized, new Vector3(-1, -1, -1).normalized
            };
            // The baked mesh is temporary; the finally block destroys it even if baking or
            // sampling throws, using DestroyImmediate outside play mode, where Destroy cannot be
            // used.
            var bakedBody = new Mesh();
            var extremes = new Dictionary<Transform, (Vector3[] points, float[] reach)>();
            try
            {
                body.BakeMesh(bakedBody);
                var verts = bakedBody.vertices;
                var weights = body.sharedMesh.boneWeights;
                var skinBones = body.bones;
                // World positions are rebuilt from the renderer's position and rotation only, then
                // taken into the bone's local space so the probes follow the bone in later poses.
                Vector3 origin = body.transform.position;
                Quaternion turn = body.transform.rotation;
                // The loop stops at the shorter of the vertex and weight arrays.
                for (int v = 0; v < verts.Length && v < weights.Length; v++)
                {
                    // Only the first bone influence is used, which the summary treats as the
                    // strongest; an out-of-range index or a null bone skips the vertex.
                    int index = weights[v].boneIndex0;
                    if (index < 0 || index >= skinBones.Length || skinBones[index] == null) continue;
                    Transform bone = skinBones[index];
                    Vector3 local = bone.InverseTransformPoint(origin + turn * verts[v]);
                    if (!extremes.TryGetValue(bone, out var ext))
                    {
                        ext = (new Vector3[body_sample_dirs.Length], new float[body_sample_dirs.Length]);
                        // A reach of negative infinity marks a direction with no sample yet, so
                        // the first vertex of a bone always sets every direction.
                        for (int k = 0; k < body_sample_dirs.Length; k++) ext.reach[k] = float.NegativeInfinity;
                        extremes[bone] = ext;
                    }
                    for (int k = 0; k < body_sample_dirs.Length; k++)
                    {
                        // Example: a local point (0.1, -0.2, 0) scores 0.1 along right, 0.2 along
                        // down and (0.1 + 0.2) / 1.732 ≈ 0.173 along both (1, -1, ±1) diagonals.
                        float along = Vector3.Dot(local, body_sample_dirs[k]);
                        if (along > ext.reach[k])
                        {
                            ext.reach[k] = along;
                            ext.points[k] = local;
                        }
                    }
                }
            }
            finally
            {
                if (Application.isPlaying) Object.Destroy(bakedBody); else Object.DestroyImmediate(bakedBody);
            }

            // Maps each captured tail joint to its chain index, so probes of those bones land
            // directly in that slot.
            var tailOf = new Dictionary<Transform, int>();
            for (int i = 0; i < tailChain.Length; i++) tailOf[tailChain[i]] = i;
            var bodyOut = new List<BoneProbe>();     // spine + legs: the body's own envelope
            var headOut = new List<BoneProbe>();     // neck + skull + ears + muzzle
            var pawOut = new List<BoneProbe>[4];
            for (int i = 0; i < 4; i++) pawOut[i] = new List<BoneProbe>();
            var tailOut = new List<BoneProbe>[tailChain.Length];
            for (int i = 0; i < tailChain.Length; i++) tailOut[i] = new List<BoneProbe>();

            var leglist = Locomotion?.Legs;
            foreach (var pair in extremes)
            {
                Transform bone = pair.Key;
                var ext = pair.Value;
                // Points closer than 0.003 units to an already kept point are merged, so a bone
                // whose extremes coincide yields fewer than 14 probes.
                var locals = new List<Vector3>(body_sample_dirs.Length);
                for (int k = 0; k < body_sample_dirs.Length; k++)
                {
                    if (float.IsNegativeInfinity(ext.reach[k])) continue;
                    Vector3 point = ext.points[k];
                    bool duplicate = false;
                    for (int q = 0; q < locals.Count; q++)
                        if ((locals[q] - point).sqrMagnitude < 9e-06f) { duplicate = true; break; }
                    if (!duplicate) locals.Add(point);
                }

                // The order of these tests sets priority: captured tail joints, other bones named
                // Tail, the head set, paw sets, then the body. A bone matching several tests goes
                // to the first.
                if (tailOf.TryGetValue(bone, out int t))
                {
                    foreach (var local in locals)
                        tailOut[t].Add(new BoneProbe { bone = bone, local = local });
                    continue;
                }
                // Tail bones outside the captured chain go to the nearest chain joint.
                if (bone.name.Contains("Tail") && tailChain.Length != 0)
                {
                    // Other tail bones go to the chain joint nearest in the current pose, by
                    // squared world distance between bone positions.
                    int nearest = 0;
                    float best = float.PositiveInfinity;
                    for (int c = 0; c < tailChain.Length; c++)
                    {
                        float dist = (tailChain[c].position - bone.position).sqrMagnitude;
                        if (dist < best) { best = dist; nearest = c; }
                    }
                    foreach (var local in locals)
                        tailOut[nearest].Add(new BoneProbe { bone = bone, local = local });
                    continue;
                }
                // Explicit joint membership for the head: the named face joints and
                // everything below the first neck joint.
                if (bone == neck1 || bone == neck2 || bone == head || bone == jaw
                    || bone == tongue1 || bone == tongue2
                    || bone == earBase[0] || bone == earBase[1]
                    || bone == earTip[0] || bone == earTip[1]
                    || bone.IsChildOf(neck1))
                {
                    foreach (var local in locals)
                        headOut.Add(new BoneProbe { bone = bone, local = local });
                    continue;
                }
                // Each of the first four legs ends at its metapodial if present, else its foot;
                // that bone and everything beneath it feed the leg's paw set.
                int limb_paw = -1;
                if (leglist != null)
                    for (int s = 0; s < Mathf.Min(4, leglist.Count); s++)
                    {
                        var end = leglist[s].metapodial ?? leglist[s].foot;
                        if (end != null && (bone == end || bone.IsChildOf(end)))
                        {
                            limb_paw = s;
                            break;
                        }
                    }
                if (limb_paw >= 0)
                {
                    foreach (var local in locals)
                        pawOut[limb_paw].Add(new BoneProbe { bone = bone, local = local });
                    continue;
                }
                foreach (var local in locals)
                    bodyOut.Add(new BoneProbe { bone = bone, local = local });
            }
            // The finished lists replace the previous probe arrays wholesale.
            bodyProbes = bodyOut.ToArray();
            headProbes = headOut.ToArray();
            for (int i = 0; i < 4; i++) pawProbes[i] = pawOut[i].ToArray();
            for (int i = 0; i < tailChain.Length; i++) tailProbes[i] = tailOut[i].ToArray();
        }

        /// <summary>The sit's ground clearance for the tail. Up to five passes lift
        /// any tail bone whose skin probes or next joint dip below the ground,
        /// spreading the lift over the run of inboard bones near the deepest point.
        /// While sitting or lying, the middle bones are then curved down toward a
        /// target clearance, limited so no outboard point is pushed into the ground.</summary>
        private void ClearTailFromGround()
        {
            // Runs only when the probe slots were built for a chain of the same length.
            int n = tailChain.Length;
            if (n == 0 || tailProbes.Length != n) return;
            // First clear the skin: pitch the bones up until the deepest sampled
            // point clears the ground.
            for (int round = 0; round < 5; round++)
            {
                bool moved = false;
                // Joints are scanned root to tip, so later joints see the rotations already
                // applied this round. A round that moves nothing ends the loop early.
                for (int i = 0; i < n; i++)
                {
                    var probes = tailProbes[i];
                    float worst = 0f; Vector3 worst_at = Vector3.zero;
                    for (int k = 0; k < probes.Length; k++)
                    {
                        Vector3 wp = probes[k].bone.TransformPoint(probes[k].local);
                        float px = wp.x, pz = -wp.z;
                        // Positive pen means the point lies below ground plus a 0.002 margin;
                        // worst starts at zero, so only penetrating points are kept.
                        float pen = groundY(px, pz) + 0.002f - wp.y;
                        if (pen > worst) { worst = pen; worst_at = wp; }
                    }
                    // The next joint's position is tested too, covering the segment's far end when
                    // its bone has few probes.
                    if (i + 1 < n)
                    {
                        Vector3 j = tailChain[i + 1].position;
                        float pen = groundY(j.x, -j.z) + 0.002f - j.y;
                        if (pen > worst) { worst = pen; worst_at = j; }
                    }
                    // The 0.0005 tolerance accepts a joint once its deepest point sits at least
                    // 0.0015 above the ground.
                    if (worst <= 0.0005f) continue;
                    moved = true;
                    // Walks inward from this joint past joints within 0.06 × Size of the deepest
                    // point, stopping at the first joint farther away or at the root.
                    int lowest = i;
                    while (lowest > 0 && (worst_at - tailChain[lowest].position).magnitude < 0.06f * Size) lowest--;
                    // The lift is shared over up to five joints ending at lowest. Example: lowest
                    // = 6 gives first = 2 and span = 5, so each joint raises worst / 5.
                    int first = System.Math.Max(0, lowest - 4);
                    int span = lowest - first + 1;
                    for (int k = first; k <= lowest; k++)
                    {
                        Vector3 arm = worst_at - tailChain[k].position;
                        Vector3 level = new Vector3(arm.x, 0f, arm.z);
                        // The axis lies horizontal and perpendicular to the arm. The 1-degree test
                        // flips it so a positive rotation raises the arm's end. model.right is the
                        // fallback when the point is almost straight above or below the joint.
                        Vector3 axis = level.sqrMagnitude > 0.0001f ? Vector3.Cross(level, Vector3.up).normalized : model.right;
                        if ((Quaternion.AngleAxis(1f, axis) * arm).y < arm.y) axis = -axis;
                        float amount = worst / span;
                        float level_len = Mathf.Max(0.03f * Size, level.magnitude);
                        // Example: worst 0.02 over span 5 gives amount 0.004; with a level lever
                        // of 0.1, atan(0.04) ≈ 2.29°, and ×1.05 gives ≈ 2.4°. The clamp keeps each
                        // step between 0.4° and 12°.
                        float degrees = Mathf.Clamp(Mathf.Atan2(amount, level_len) * Mathf.Rad2Deg * 1.05f, 0.4f, 12f);
                        tailChain[k].rotation = Quaternion.AngleAxis(degrees, axis) * tailChain[k].rotation;
                        // worst_at is carried along with this rotation, so the next joint in the
                        // run aims at the point's new position.
                        worst_at = tailChain[k].position + Quaternion.AngleAxis(degrees, axis) * arm;
                    }
                }
                if (!moved) break;
            }

            // Then curve the middle bones down toward the target clearance,
            // weighted by how far into the sit or lie the dog is.
            float s = Mathf.Max(sitShaped, lieShaped);
            if (s > 0.001f && n >= 3)
            {
                // The root and the tip are never bent here; each bent joint has at least one
                // outboard joint to measure.
                for (int i = 1; i + 1 < n; i++)
                {
                    var bone = tailChain[i];
                    var next = tailChain[i + 1];
                    Vector3 seg = next.position - bone.position;
                    if (seg.magnitude < 0.0001f) continue;
                    Vector3 downhill = Vector3.ProjectOnPlane(seg, Vector3.up);
                    if (downhill.sqrMagnitude < 1e-8f) continue;
                    Vector3 axis = Vector3.Cross(Vector3.up, downhill).normalized;
                    // Flipped the opposite way from the lift: a positive rotation about this axis
                    // lowers the segment's far end.
                    if ((Quaternion.AngleAxis(1f, axis) * seg).y > seg.y) axis = -axis;
                    // arc_limit caps the bend at 20°; needed collects the largest bend any
                    // outboard joint asks for.
                    float arc_limit = 20f, needed = 0f;

                    // Every outboard joint and skin probe limits how far this bone
                    // may bend down; joints above their target clearance ask for it.
                    for (int j = i + 1; j < n; ++j)
                    {
                        Vector3 tail_point = tailChain[j].position;
                        Vector3 from_root = tail_point - bone.position;
                        float level = Mathf.Max(0.02f * Size,
                            new Vector2(from_root.x, from_root.z).magnitude);
                        // The limit is the angle, about this joint over the horizontal lever, that
                        // would bring the point down to the ground plus 0.005 (0.003 for skin
                        // probes). A point already below that line gives a zero limit and blocks
                        // the bend entirely.
                        float clearance = tail_point.y
                            - (groundY(tail_point.x, -tail_point.z) + 0.002f + 0.003f);
                        arc_limit = Mathf.Min(arc_limit,
                            Mathf.Atan2(Mathf.Max(0f, clearance), level) * Mathf.Rad2Deg);

                        // fraction reaches 1 at the tip, so the target clearance blends from
                        // SitTailClearance toward SitTailTipClearance along the chain, scaled by
                        // Size × Scale.
                        float fraction = (float)j / (n - 1);
                        float target = Mathf.Lerp(SitTailClearance, SitTailTipClearance, fraction) * Size * Scale;
                        float needs = tail_point.y - groundY(tail_point.x, -tail_point.z) - target;
                        // Only joints more than 0.002 above their target ask for a bend, and each
                        // asks for 55% of the full angle.
                        if (needs > 0.002f)
                            needed = Mathf.Max(needed,
                                Mathf.Atan2(needs, level) * Mathf.Rad2Deg * 0.55f);

                        var probes = tailProbes[j];
                        for (int k = 0; k < probes.Length; ++k)
                        {
                            Vector3 probe = probes[k].bone.TransformPoint(probes[k].local);
                            Vector3 root = probe - bone.position;
                            float probe_level = Mathf.Max(0.02f * Size,
                                new Vector2(root.x, root.z).magnitude);
                            float probe_clearance = probe.y
                                - (groundY(probe.x, -probe.z) + 0.002f + 0.001f);
                            arc_limit = Mathf.Min(arc_limit,
                                Mathf.Atan2(Mathf.Max(0f, probe_clearance), probe_level)
                                * Mathf.Rad2Deg);
                        }
                    }
                    // Example: needed 14°, arc_limit 8°, s 0.5 gives min(10, 7.2) × 0.5 = 3.6°.
                    // Bends of 0.25° or less are skipped.
                    float degrees = Mathf.Min(Mathf.Min(needed, 10f), arc_limit * 0.9f) * s;
                    if (degrees > 0.25f)
                        bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
                }
            }
        }

        /// <summary>
        /// Probes on chest have their local offset divided by swell, with swell floored at 0.5,
        /// before being taken to world space; all other probes use the stored offset as is.
        /// </summary>
        private Vector3 ProbeWorld(BoneProbe probe)
        {
            if (probe.bone == chest)
                return probe.bone.TransformPoint(probe.local / Mathf.Max(0.5f, swell));
            return probe.bone.TransformPoint(probe.local);
        }

        /// <summary>
        /// True when the bone is the upper or lower bone of any fore leg; false when there are no
        /// locomotion legs.
        /// </summary>
        private bool IsForelegUpperOrLower(Transform bone)
        {
            var lj = Locomotion?.Legs;
            if (lj == null) return false;
            for (int i = 0; i < lj.Count; i++)
                if (lj[i].fore && (bone == lj[i].upper || bone == lj[i].lower)) return true;
            return false;
        }

        private void ClearForelegElbow(QuadrupedLocomotion.Leg leg, float weight)
        {
            // Nothing happens for a hind leg, a null leg, a near-zero weight, a leg without an end
            // bone, or a model facing straight up or down.
            if (weight <= 0.001f || leg == null || !leg.fore) return;
            Transform end = leg.metapodial ?? leg.foot;
            if (end == null) return;
            Vector3 forward = Vector3.ProjectOnPlane(model.forward, Vector3.up);
            if (forward.sqrMagnitude < 1e-5f) return;
            forward.Normalize();
            // The shoulder position is captured once, before any solve rotates the leg.
            Vector3 shoulder_position = leg.upper.position;

            // Measures penetration only around the elbow: upper-bone probes in the first 35% of
            // the shoulder-to-elbow span are skipped, as are lower-bone probes beyond 65% of the
            // way from elbow to end.
            float MeasurePen()
            {
                float measured = 0f;
                Vector3 elbow = leg.lower.position, metapodial = end.position;
                Vector3 upper_to_lower = elbow - shoulder_position;
                float upper_len2 = Mathf.Max(1e-5f, upper_to_lower.sqrMagnitude);
                Vector3 lower_to_end = metapodial - elbow;
                float lower_len2 = Mathf.Max(1e-5f, lower_to_end.sqrMagnitude);
                for (int i = 0; i < bodyProbes.Length; i++)
                {
                    Transform bone = bodyProbes[i].bone;
                    if (bone != leg.upper && bone != leg.lower) continue;
                    Vector3 p = ProbeWorld(bodyProbes[i]);
                    if (bone == leg.upper && Vector3.Dot(p - shoulder_position, upper_to_lower) < 0.35f * upper_len2) continue;
                    if (bone == leg.lower && Vector3.Dot(p - elbow, lower_to_end) > 0.65f * lower_len2) continue;
                    float pen = groundY(p.x, -p.z) + 0.0005f - p.y;
                    if (pen > measured) measured = pen;
                }
                return measured;
            }

            // Allows 95.5% of the full chain length, so the solve never fully straightens the leg.
            float reach = (Vector3.Distance(shoulder_position, leg.lower.position)
                + Vector3.Distance(leg.lower.position, end.position)) * 0.955f;
            float pen = MeasurePen();
            if (pen <= 0.0005f) return;

            // The pole points back and slightly down, keeping the sideways part of the elbow's
            // current bend.
            Vector3 naturalJointDir = leg.lower.position - (shoulder_position + end.position) * 0.5f;
            Vector3 poleHint = -model.forward - model.up * 0.15f + Vector3.Project(naturalJointDir, model.right);
            for (int iter = 0; iter < 5 && pen > 0.0005f; iter++)
            {
                Vector3 currentEnd = end.position;
                float endReach = Vector3.Distance(shoulder_position, currentEnd);
                // The room left before the leg reaches its allowed length; the loop stops once the
                // end is at or beyond it.
                float plannedReach = Mathf.Max(0f, reach - endReach);
                if (plannedReach < 0.001f) break;
                Quaternion rotation = end.rotation, foot = leg.foot != null ? leg.foot.rotation : Quaternion.identity;
                Quaternion upperOld = leg.upper.rotation, lowerOld = leg.lower.rotation;
                // Example: pen 0.01 and weight 1 give a step of 0.0115 along the horizontal
                // forward, capped by the remaining reach.
                float plannedLift = Mathf.Min(plannedReach, pen * 1.15f * weight);
                Vector3 target = currentEnd + forward * plannedLift;
                // Follow the ground's height change between the current and the
                // target foot position.
                target.y += groundY(target.x, -target.z) - groundY(currentEnd.x, -currentEnd.z);
                QuadrupedLocomotion.TwoBone(leg.upper, leg.lower, end, target, poleHint);
                // End and foot world rotations are restored after the solve, so the paw keeps its
                // orientation.
                end.rotation = rotation;
                if (leg.foot != null && end != leg.foot) leg.foot.rotation = foot;
                float after = MeasurePen();
                // Keep the solved rotations in proportion to how much penetration
                // they removed; removing half of it counts as full success.
                float improvement = Mathf.Clamp01((pen - after) / (0.5f * pen));
                float keep = Mathf.SmoothStep(0f, 1f, improvement);
                if (keep < 1f)
                {
                    leg.upper.rotation = Quaternion.Slerp(upperOld, leg.upper.rotation, keep);
                    leg.lower.rotation = Quaternion.Slerp(lowerOld, leg.lower.rotation, keep);
                    end.rotation = rotation;
                    if (leg.foot != null && end != leg.foot) leg.foot.rotation = foot;
                    after = MeasurePen();
                }
                pen = after;
            }
        }

        private void LiftLieFrontSpine(float weight)
        {
            // Needs a spine bone ahead of, and distinct from, spineRoot.
            if (weight <= 0.001f || spineNext == null || spineNext == spineRoot) return;
            Vector3 front = Vector3.ProjectOnPlane(model.forward, Vector3.up);
            if (front.sqrMagnitude < 1e-5f) return;
            front.Normalize();
            Vector3 lateral = model.right;

            // Lift the spine's front span against its lowest body probe: rotating
            // the front spine bone raises the whole envelope beneath it while the
            // limbs keep their own solution. Two passes, re-measuring in between.
            for (int pass = 0; pass < 2; pass++)
            {
                float overlap = 0f;
                Vector3 lowest = Vector3.zero;
                for (int i = 0; i < bodyProbes.Length; i++)
                {
                    Transform bone = bodyProbes[i].bone;
                    // Only probes on spineNext or its descendants count, since only those move
                    // with its rotation.
                    if (bone != spineNext && !bone.IsChildOf(spineNext)) continue;
                    Vector3 p = ProbeWorld(bodyProbes[i]);
                    float pen = groundY(p.x, -p.z) + 0.0015f - p.y;
                    if (pen > overlap) { overlap = pen; lowest = p; }
                }
                if (overlap <= 0.0005f) break;

                // Pitch by the angle the overlap subtends over the forward lever,
                // capped at 12 degrees and scaled by the lie weight.
                float lever = Mathf.Max(0.12f * Size, Vector3.Dot(lowest - spineNext.position, front));
                float pitch = Mathf.Clamp(Mathf.Atan2(overlap, lever) * Mathf.Rad2Deg * 1.05f, 0f, 12f) * weight;
                // A negative rotation about model.right raises the front of the bone, and with it
                // every probe beneath.
                spineNext.RotateAround(spineNext.position, lateral, -pitch);
            }
        }
    }
}
