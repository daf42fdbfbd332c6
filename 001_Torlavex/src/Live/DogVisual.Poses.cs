/*
 * Poses a four-legged rig in world space. ShapeSit and ShapeLie bend the standing skeleton by a
 * blend weight, and Ground then fits the posed model to the terrain. ShapeSit pitches the trunk
 * about the hip midpoint, tilts the pelvis and lowers the spine root, using a drop smoothed in
 * sitDropAt. It then re-solves each leg toward its end position from before the bend. Ground fits
 * height, pitch and roll to the pose's contact points by least squares, lifts the model out of the
 * ground, moves each leg end and records the worst contact miss in ContactError. Both shaping
 * methods carry smoothed state from call to call.
 */
using UnityEngine;

namespace Torlavex.Live
{
    public sealed partial class DogVisual {
        /// <summary>Reshapes the standing skeleton into the sitting pose, blended by <paramref name="k"/>.</summary>
        private void ShapeSit(float k, float dt) {
            // Cleared first so every early return reports no sit shaping; it becomes k only once
            // the trunk has actually moved.
            sitShaped = 0f;
            if (k <= 0.001f || spineRoot == null || Locomotion == null) {
                // NaN marks the drop smoother as empty, so the next active call snaps to its
                // target instead of easing from a stale value.
                sitDropAt = float.NaN;
                return;
            }
            var legs = Locomotion.Legs;
            if (legs.Count < 4) return;
            // Falls back to BridgeWithers when WithersHeight is not above zero; every sit distance
            // below is a share of w.
            float w = (WithersHeight > 0f ? WithersHeight : BridgeWithers) * Scale;
            Vector3 up = model.up, right = model.right;
            Vector3 fwd = model.forward;
            Vector3 origin = model.position;
            // H and F measure along model up and model forward from origin, which the contact step
            // below may shift.
            float H(Vector3 p)  { return Vector3.Dot(p - origin, up); }
            float F(Vector3 p)  { return Vector3.Dot(p - origin, fwd); }
            // Averages the upper-bone positions of the fore or hind legs; with no matching leg it
            // returns origin.
            Vector3 Mid(bool fore) {
                Vector3 s = Vector3.zero; int n = 0;
                foreach (var l in legs) if (l.fore == fore) { s += l.upper.position; n++; }
                return n > 0 ? s / n : origin;
            }
            // Heights are measured from the average resting level of the sit contacts.
            if (contacts.TryGetValue(DogPose.Sit, out var ground) && ground.Length > 0) {
                float o = 0f;
                // Each term is a contact's height above origin minus its intended height over the
                // ground, so the mean moves the reference level to where the contacts should rest.
                foreach (var c in ground) o += Vector3.Dot(c.bone.TransformPoint(c.local) - origin, up) - c.height;
                origin += up * (o / ground.Length);
            }
            Vector3 hips = Mid(false);
            Vector3 armTop = Mid(true);
            // The hip-to-shoulder line gives the trunk length armLen and its current angle above
            // forward, shaftAngle.
            float L = F(armTop) - F(hips);
            float Hh = H(armTop) - H(hips);
            float armLen = Mathf.Sqrt(L * L + Hh * Hh);
            if (armLen < 0.0001f) return;
            float shaftAngle = Mathf.Atan2(Hh, L) * Mathf.Rad2Deg;
            // The buffer only grows and is reused across calls.
            if (sitSaved.Length < legs.Count) sitSaved = new (Quaternion, Quaternion, Quaternion, Quaternion, Vector3)[legs.Count];
            var saved = sitSaved;
            float armReach = float.PositiveInfinity;
            for (int i = 0; i < legs.Count; i++) {
                var l = legs[i];
                Transform endT = l.metapodial ?? l.foot;
                // World poses are saved before any spine move, because moving the body drags the
                // legs; the leg pass restores them.
                saved[i] = (l.upper.rotation, l.lower.rotation, endT.rotation, l.foot.rotation, endT.position);
                // armReach is the lowest value across the forelegs of leg length × 0.985 plus the
                // current end height: how high a shoulder can sit with the paw fixed and the leg
                // nearly straight.
                if (l.fore)
                    armReach = Mathf.Min(armReach, (Vector3.Distance(l.upper.position, l.lower.position)
                        + Vector3.Distance(l.lower.position, endT.position)) * 0.985f + H(endT.position));
            }
            // Hip height after the sit drop, capped at a share of the withers height.
            float need = H(hips) - SitHipHeight * w;
            // need is positive when the hips stand above SitHipHeight·w; the drop is capped at
            // 0.15·w and scaled by k, and a negative need gives no drop.
            float hipHeight = H(hips) - Mathf.Clamp(need, 0f, 0.15f * w) * k;
            // a is the trunk angle at which shoulders armLen from the lowered hips reach armReach;
            // the ratio is clamped so Asin stays defined.
            float a = UnityEngine.Mathf.Asin(
                UnityEngine.Mathf.Clamp((armReach - hipHeight) / armLen, -1, 1)) * Mathf.Rad2Deg;
            // Example: shaftAngle 5°, SitTrunkDegrees 30°, a 40° gives 30 − 5 = 25°, within the
            // clamp, so k = 0.5 turns 12.5°.
            float T = Mathf.Clamp(Mathf.Min(SitTrunkDegrees, a) - shaftAngle, 0f, 25f) * k;
            // The negative angle about right lifts the shoulders around the hip midpoint.
            spineRoot.RotateAround(hips, right, -T);
            float P = SitPelvisTilt * k;
            // Pelvis tilt: split between the spine root and the next spine bone,
            // keeping spine2 where it was.
            if (spine2 != spineNext && spineNext != spineRoot) {
                // Restoring spine2 after both turns confines the tilt to the bones between
                // spineRoot and spine2; MassCentreFromHips splits it between the root pivoting on
                // the hips and spineNext turning in place.
                Quaternion s2Rot = spine2.rotation;
                Vector3 s2Pos = spine2.position;
                spineRoot.RotateAround(hips, right, P * MassCentreFromHips);
                spineNext.RotateAround(spineNext.position, right, P * (1f - MassCentreFromHips));
                spine2.SetPositionAndRotation(s2Pos, s2Rot);
            } else {
                // With no separate spineNext these placeholders are never applied, because the
                // restore is guarded by the same test.
                Quaternion srRot = spineNext != spineRoot ? spineNext.rotation : Quaternion.identity;
                Vector3 srPos = spineNext != spineRoot ? spineNext.position : Vector3.zero;
                spineRoot.RotateAround(hips, right, P);
                if (spineNext != spineRoot)
                    spineNext.SetPositionAndRotation(srPos, srRot);
            }
            // Body drop: limited by the lowest probe on the spine root bones.
            float deep = float.PositiveInfinity;
            // Only probes on the two rear spine bones limit the drop; with none, deep stays
            // infinite and need alone decides.
            foreach (var p in bodyProbes) {
                if (p.bone != spineRoot && p.bone != spineNext) continue;
                deep = Mathf.Min(deep, H(ProbeWorld(p)));
            }
            // The lowest such probe stays 0.005·w above the reference level, and the drop never
            // exceeds 0.12·w.
            float endDrop = Mathf.Clamp(Mathf.Min(need, deep - 0.005f * w), 0f, 0.12f * w) * k;
            // The drop approaches its target with a short time constant.
            sitDropAt = float.IsNaN(sitDropAt) ? endDrop
                : sitDropAt + (endDrop - sitDropAt) * (1f - Mathf.Exp(-dt / 0.08f));
            // Re-capped because k may have fallen since the smoothed value was reached.
            float drop = Mathf.Min(sitDropAt, 0.12f * w * k);
            spineRoot.position -= up * drop;
            sitShaped = k;

            // Legs: back to their saved end positions; forepaws move ahead under the shoulders.
            for (int i = 0; i < legs.Count; i++) {
                var leg = legs[i];
                Transform endB = leg.metapodial ?? leg.foot;
                // Restoring the saved world rotations undoes the drag from the trunk moves before
                // the end is re-solved.
                leg.upper.rotation = saved[i].Item1;
                leg.lower.rotation = saved[i].Item2;
                Vector3 tgt = saved[i].Item5;
                if (leg.fore) {
                    Vector3 sh = leg.upper.position;
                    // The forepaw target slides along forward until it is SitForepawAhead·w ahead
                    // of its shoulder, blended by k; its height stays.
                    tgt += fwd * ((F(sh) + SitForepawAhead * w - F(tgt)) * k);
                }
                // The bend hint keeps the middle joint bending the way it already does.
                Vector3 bend = leg.lower.position - (leg.upper.position + endB.position) * 0.5f;
                QuadrupedLocomotion.TwoBone(leg.upper, leg.lower, endB, tgt, bend);
                // The end and foot bones get their saved world rotations back, so the paws keep
                // their orientation.
                endB.rotation = saved[i].Item3;
                leg.foot.rotation = saved[i].Item4;
            }
            neck1.rotation = Quaternion.AngleAxis(-SitNeckLift * k, right) * neck1.rotation;
            // back is the head-forward pitch above the model's horizontal in degrees; the head
            // turns through 85% of the gap to SitMuzzleDegrees, scaled by k.
            float back = Mathf.Asin(Mathf.Clamp(Vector3.Dot(HeadForward.normalized, up), -1f, 1f)) * Mathf.Rad2Deg;
            head.rotation = Quaternion.AngleAxis(-(SitMuzzleDegrees - back) * 0.85f * k, right) * head.rotation;
        }
        private void ShapeLie(float k, float dt) {
            lieShaped = 0f;
            if (k <= 0.001f || Locomotion == null) {
                // Reset so the next activation eases in from zero.
                lieWeightAt = 0;
                return;
            }
            // The weight is followed with a ~0.14 s settle; the pose uses the lower of the two.
            if (dt <= 0.00001f) lieWeightAt = k;
            else lieWeightAt += (k - lieWeightAt) * (1f - Mathf.Exp(-dt / 0.14f));
            // Taking the lower value makes a falling weight apply at once, while a rising weight
            // eases in.
            k = Mathf.Min(k, lieWeightAt);
            lieShaped = k;
            Vector3 up = model.up, right = model.right;
            neck1.rotation = Quaternion.AngleAxis(-LieNeckLift * k, right) * neck1.rotation;
            // Same head rule as the sit pose, with the lie values.
            float back = Mathf.Asin(Mathf.Clamp(Vector3.Dot(HeadForward.normalized, up), -1f, 1f)) * Mathf.Rad2Deg;
            head.rotation = Quaternion.AngleAxis(-(LieMuzzleDegrees - back) * 0.85f * k, right) * head.rotation;
        }
        /// <summary>Fits height and tilt to the pose's contact points, lifts the body clear of the
        /// ground and moves the legs onto it.</summary>
        private void Ground(DogPose which, float weight) {
            // The terrain function is sampled with z negated.
            float G(Vector3 q) { return groundY(q.x, -q.z); }
            if (!contacts.TryGetValue(which, out var pad) || pad.Length == 0) return;
            int n = pad.Length;
            var world = new Vector3[n];
            Vector3 cent = Vector3.zero;
            for (int i = 0; i < n; i++) {
                world[i] = pad[i].bone.TransformPoint(pad[i].local);
                cent += world[i];
            }
            cent /= n;
            // The fit uses a horizontal frame, so pitch and roll are measured apart from the
            // model's current tilt.
            Vector3 flatFwd = Vector3.ProjectOnPlane(model.forward, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, flatFwd).normalized;
            // Sums for the normal equations of dy ≈ h + rollF·e + rollS·s; the 0.0001 seeds on See
            // and Srr keep the system solvable when all contacts lie along one line.
            double Se = n, Ss = 0, Ser = 0, See = 0.0001, Ses = 0, Srr = 0.0001, Ssr = 0, Ssy = 0, See2 = 0;
            for (int i = 0; i < n; i++) {
                Vector3 d = world[i] - cent;
                // dy is the vertical move that puts the contact 0.003 above its own height over
                // the ground.
                double e = Vector3.Dot(d, flatFwd), s = Vector3.Dot(d, right), dy = G(world[i]) + pad[i].height + 0.003f - world[i].y;
                Ss += e; Ser += s; See += e * e; Ses += e * s; Srr += s * s;
                Ssy += dy; See2 += e * dy; Ssr += s * dy;
            }
            // Solved by Cramer's rule. Example: contacts at e = ±0.2, s = 0, needing dy 0.03 and
            // 0.01, give det ≈ 1.6e-5 thanks to the Srr seed, hMid = 0.02 and rollF ≈ 0.004 /
            // 0.0801 ≈ 0.05.
            double det = Se * (See * Srr - Ses * Ses) - Ss * (Ss * Srr - Ses * Ser) + Ser * (Ss * Ses - See * Ser);
            double hMid = Ssy / n, rollF = 0, rollS = 0;
            // A near-singular system falls back to the mean lift with no tilt.
            if (System.Math.Abs(det) > 1e-9) {
                hMid = (Ssy * (See * Srr - Ses * Ses) - Ss * (See2 * Srr - Ses * Ssr) + Ser * (See2 * Ses - See * Ssr)) / det;
                rollF = (Se * (See2 * Srr - Ses * Ssr) - Ssy * (Ss * Srr - Ses * Ser) + Ser * (Ss * Ssr - See2 * Ser)) / det;
                rollS = (Se * (See * Ssr - See2 * Ses) - Ss * (Ss * Ssr - See2 * Ser) + Ssy * (Ss * Ses - See * Ser)) / det;
            }
            float rollFB = Mathf.Clamp((float)rollF, -0.466f, 0.466f) * weight;
            float rollSB = Mathf.Clamp((float)rollS, -0.466f, 0.466f) * weight;
            // Tipping up against the slopes means that, for small slopes, a point e ahead rises by
            // about rollF·e, matching the fit.
            Vector3 tilt = Vector3.up - flatFwd * rollFB - right * rollSB;
            Quaternion R = Quaternion.FromToRotation(Vector3.up, tilt.normalized);
            Vector3 dlift = Vector3.up * ((float)hMid * weight);
            // Rotating about the contact centroid keeps the contacts centred; the weighted hMid is
            // then added as a lift.
            model.SetPositionAndRotation(cent + R * (model.position - cent) + dlift, R * model.rotation);
            // Lift the body so that no probe stays below the ground.
            float bridge = 0;
            for (int i = 0; i < bodyProbes.Length; i++) {
                // When lying, probes on foreleg upper and lower bones are skipped;
                // ClearForelegElbow deals with those legs.
                if (which == DogPose.Lie && IsForelegUpperOrLower(bodyProbes[i].bone)) continue;
                Vector3 q = ProbeWorld(bodyProbes[i]);
                float d = G(q) + 0.001f - q.y;
                if (d > bridge) bridge = d;
            }
            // Penetrations under 0.0005 are ignored.
            if (bridge > 0.0005f) model.position += Vector3.up * (bridge * weight);
            // Limbs: move each leg's end so its contacts meet the ground.
            foreach (var leg in Locomotion.Legs) {
                // k flags or counts the contacts found under this leg; if it stays 0 the leg is
                // left alone.
                float maxLift = 0f; int k = 0;
                if (which == DogPose.Sit) {
                    float bestJ = float.PositiveInfinity; Vector3 tgt = Vector3.zero; bool toes = false;
                    float fallJ = float.PositiveInfinity; Vector3 fallP = Vector3.zero; float fallback = 0f;
                    for (int i = 0; i < n; i++) {
                        if (!pad[i].bone.IsChildOf(leg.upper)) continue;
                        Vector3 p = pad[i].bone.TransformPoint(pad[i].local);
                        string bn = pad[i].bone.name;
                        // Toe-like contacts are picked by bone-name substrings.
                        bool t = bn.Contains("Ball") || bn.Contains("Ankle") || bn.Contains("Foot") || bn.Contains("Toe");
                        fallback = Mathf.Max(fallback, G(p) + pad[i].height + 0.003f - p.y);
                        if (t && pad[i].height < bestJ) { bestJ = pad[i].height; tgt = p; toes = true; }
                        // The lowest-height contact of the leg is the fallback when no toe-like
                        // contact exists.
                        if (pad[i].height < fallJ) { fallJ = pad[i].height; fallP = p; k = 1; }
                    }
                    // The chosen contact is lifted to 0.001 above the ground, ignoring its own
                    // height, and the move is clamped to −0.028..0.06.
                    if (toes) { maxLift = Mathf.Clamp(G(tgt) + 0.001f - tgt.y, -0.028f, 0.06f) * weight; k = 1; }
                    else if (k > 0) maxLift = Mathf.Clamp(G(fallP) + 0.001f - fallP.y, -0.028f, 0.06f) * weight;
                    if (k > 0 && !leg.fore) // hind legs: lifted at least by the deepest contact's shortfall
                        maxLift = Mathf.Max(maxLift, Mathf.Min(fallback, 0.06f) * weight);
                } else if (which == DogPose.Lie && leg.fore) {
                    ClearForelegElbow(leg, weight);
                    float bestJ = float.PositiveInfinity; Vector3 tgt = Vector3.zero; bool toe = false;
                    // floor is the most negative lift allowed: no contact may end more than 0.009
                    // below its rest height (height + 0.003 − 0.012), and floor is kept within
                    // −0.045..0.
                    float floor = -0.045f;
                    for (int i = 0; i < n; i++) {
                        if (!pad[i].bone.IsChildOf(leg.upper)) continue;
                        string bn = pad[i].bone.name;
                        Vector3 p = pad[i].bone.TransformPoint(pad[i].local);
                        floor = Mathf.Max(floor, G(p) + pad[i].height + 0.003f - 0.012f - p.y);
                        if (bn.Contains("Ball") || bn.Contains("Ankle") || bn.Contains("Foot") || bn.Contains("Toe"))
                            if (pad[i].height < bestJ) { bestJ = pad[i].height; tgt = p; toe = true; }
                    }
                    floor = Mathf.Min(floor, 0f);
                    if (toe) {
                        // The toe target sits at most 0.0025 above the ground, or lower when bestJ
                        // + 0.003 is smaller.
                        float desiredH = Mathf.Min(bestJ + 0.003f, 0.0025f);
                        maxLift = Mathf.Clamp(G(tgt) + desiredH - tgt.y, floor, 0.05f) * weight;
                        k = 1;
                    }
                } else {
                    // Remaining cases move the leg by the average shortfall of its contacts.
                    for (int i = 0; i < n; i++)
                        if (pad[i].bone.IsChildOf(leg.upper)) {
                            Vector3 p = pad[i].bone.TransformPoint(pad[i].local);
                            maxLift += G(p) + pad[i].height + 0.003f - p.y;
                            k++;
                        }
                    if (k > 0) maxLift = maxLift / k * weight;
                }
                Transform endT = leg.metapodial ?? leg.foot;
                if (k > 0 && Mathf.Abs(maxLift) >= 0.00001f) {
                    // A downward move never takes the leg end below its minimum height over the ground.
                    if (maxLift < 0f && endT != leg.foot) {
                        float standMin = which == DogPose.Lie ? 0.003f * Size : 0.022f * Size;
                        // margin is how far the metapodial stands above ground plus standMin; a
                        // downward lift is cut to it, or to zero when it is used up.
                        float margin = endT.position.y - (G(endT.position) + standMin);
                        if (margin <= 0f) maxLift = 0f;
                        else if (-maxLift > margin) maxLift = -margin;
                    }
                    if (Mathf.Abs(maxLift) >= 0.00001f) {
                        Vector3 bend = leg.lower.position - (leg.upper.position + endT.position) * 0.5f;
                        Quaternion preFoot = leg.foot.rotation, preEnd = endT.rotation;
                        QuadrupedLocomotion.TwoBone(leg.upper, leg.lower, endT,
                            endT.position + Vector3.up * maxLift, bend);
                        // Lying hind legs keep the end bone's world rotation, and every leg with a
                        // metapodial keeps its foot rotation.
                        if (which == DogPose.Lie && !leg.fore) endT.rotation = preEnd;
                        if (endT != leg.foot) leg.foot.rotation = preFoot;
                    }
                }
                // Called again after the solve, so it also sees the leg after its move.
                if (which == DogPose.Lie && leg.fore)
                    ClearForelegElbow(leg, weight);
            }
            // Sit only: pivots each metapodial so its toe contacts come down toward the ground.
            if (which == DogPose.Sit) foreach (var leg in Locomotion.Legs) {
                Transform endT = leg.metapodial ?? leg.foot;
                if (endT == leg.foot || leg.foot == null) continue;
                float worstAngle = float.PositiveInfinity; Vector3 rearWorld = Vector3.zero;
                float worstDrop = 0f;
                for (int i = 0; i < n; i++) {
                    if (!pad[i].bone.IsChildOf(leg.upper)) continue;
                    string bn = pad[i].bone.name;
                    if (!(bn.Contains("Ball") || bn.Contains("Ankle") || bn.Contains("Foot") || bn.Contains("Toe"))) continue;
                    Vector3 p = pad[i].bone.TransformPoint(pad[i].local);
                    Vector3 fromJoint = p - endT.position;
                    float horz = new Vector2(fromJoint.x, fromJoint.z).magnitude;
                    // Contacts within 0.02 horizontally are skipped, because a short lever would
                    // give a steep, unstable angle.
                    if (horz <= 0.02f) continue;
                    // drop is how far the contact stands above its target height over the ground,
                    // a target never above 0.0045.
                    float drop = (p.y - G(p) - Mathf.Min(pad[i].height + 0.003f, 0.0045f)) * weight;
                    float angle = Mathf.Atan2(drop, horz) * Mathf.Rad2Deg;
                    // The smallest angle wins, so turning by it pushes no other toe contact below
                    // its target.
                    if (angle >= worstAngle) continue;
                    worstAngle = angle;
                    rearWorld = fromJoint;
                    worstDrop = drop;
                }
                if (worstDrop <= 0.00001f) continue;
                // Turning about rearWorld × down by a positive angle swings the contact direction
                // toward straight down; the turn is capped at 18°.
                Vector3 axis = Vector3.Cross(rearWorld, Vector3.down).normalized;
                if (axis.sqrMagnitude <= 0.01f) continue;
                endT.rotation = Quaternion.AngleAxis(Mathf.Min(worstAngle, 18f), axis) * endT.rotation;
            }
            // Measured after every move; Ground only ever raises ContactError, never lowers it.
            for (int i = 0; i < n; i++) {
                Vector3 p = pad[i].bone.TransformPoint(pad[i].local);
                ContactError = Mathf.Max(ContactError, Mathf.Abs(G(p) + pad[i].height + 0.003f - p.y));
            }
        }
        /// <summary>
        /// Central differences 0.35 to each side; for example, ground rising 0.07 across the 0.7
        /// span in x gives rx = 0.1 and a normal of (−0.1, 1, 0) normalised.
        /// </summary>
        private Vector3 GroundNormal(Vector3 p) {
            float gy(Vector3 q) { return groundY(q.x, -q.z); }
            float rx = (gy(p + Vector3.right * 0.35f) - gy(p - Vector3.right * 0.35f)) / (0.35f * 2f);
            float rz = (gy(p + Vector3.forward * 0.35f) - gy(p - Vector3.forward * 0.35f)) / (0.35f * 2f);
            return new Vector3(-rx, 1f, -rz).normalized;
        }
    }
}
