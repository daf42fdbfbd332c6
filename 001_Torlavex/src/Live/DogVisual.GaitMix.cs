/*
 * Sets up and plays the clip layer that blends recorded walk and gallop cycles over the procedural
 * quadruped model, and poses the shake and scratch actions. SetUpMix runs once: it reads each
 * clip's stance windows, measures landing offsets, duty, swing paths, back turn and end-to-end
 * seam, and hands MixLayer to Locomotion as its BeforeTrunk callback. MixLayer then runs through
 * Layer and Sample each frame, which share the seams, mix and clipSaved tables. Action brackets
 * its trunk turns with SaveFeet and PinFeet, so the feet keep the pose they had before the body
 * moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
public sealed partial class DogVisual
{
    void SetUpMix(JObject timed, QuadrupedGaits dogGaits)
    {
        // Leg order here matches Locomotion.Legs, so index p names the same leg in the stance
        // data, the offsets and the swing paths.
        var marks = new[] { "fl", "fr", "hl", "hr" };
        var make = new Dictionary<string, (AnimationClip clip, float lands, int strides, QuadrupedLocomotion.SwingPath[] paths, float[] offsets, float duty)>();

        foreach (var key in new[] { "walk", "gallop" })
        {
            // Each leg's stance windows say when it is on the ground, as fractions of the clip's cycle.
            if (timed[key]?["stance"] is not JObject stance || !gaitClips.TryGetValue(key, out var entry)) return;
            var (gaitClip, _, strides) = entry;
            void setPhase(float at) => gaitClip.SampleAnimation(clipRoot.gameObject, QuadrupedGaits.Fraction(at) * gaitClip.length);
            // Each leg's windows are sorted by start, so index 0 is always its earliest landing.
            var xs = marks.Select(m => stance["l" + m].Select(t => ((float)t[0], (float)t[1])).OrderBy(t => t.Item1).ToArray()).ToArray();
            if (xs.Any(w => w.Length != strides))
            {
                Debug.LogError(Root.name + ": the " + key + " clip's stance windows need one window a stride for each leg (rig metadata gaitClips."
                    + key + ".stance). Re-export it with dog_breeds.py (Bridge: bridge_acd.py).");
                return;
            }
            // The "hl" leg's earliest landing is the clip's reference point; every landing below
            // is measured from it, and MixLayer starts its clip time there.
            float lands = xs[2][0].Item1;

            // Measure where every bone ends up sampling the clip at both of its ends, in the clip root's frame, and
            // save the difference: Sample sheds it over the cycle, so the clip wraps with no snap between its ends.
            gaitClip.SampleAnimation(clipRoot.gameObject, gaitClip.length);
            // The pose at the clip's last frame must be read before sampling frame 0, which
            // overwrites the bones.
            var end = bones.Select(b => (b.localPosition, b.localRotation)).ToArray();
            gaitClip.SampleAnimation(clipRoot.gameObject, 0f);
            seams[gaitClip] = (bones.Select((b, i) => end[i].localPosition - b.localPosition).ToArray(),
                bones.Select((b, i) => b.localRotation * Quaternion.Inverse(end[i].localRotation)).ToArray());
            // Sampling has left the bones in clip poses, so the rig goes back to rest before the
            // next measurement.
            ResetToRest();

            var offsets = new float[4];
            float downfrac = 0;
            var paths = new QuadrupedLocomotion.SwingPath[4];
            for (int p = 0; p < 4; p++)
            {
                var xsp = xs[p];
                float cx = 0, cz = 0;
                foreach (var (at, off) in xsp)
                {
                    // The landing is placed in its own stride and turned into an angle. With
                    // strides 4, lands 0.05 and a landing at 0.30, (0.25 × 4) = 1.0 wraps to 0, so
                    // landings one stride apart share an angle and add up instead of cancelling.
                    float a = 2 * Mathf.PI * QuadrupedGaits.Fraction((at - lands) * strides);
                    cx += Mathf.Cos(a);
                    cz += Mathf.Sin(a);
                    // The duty is the mean share of its stride each stance window covers.
                    downfrac += QuadrupedGaits.Fraction(off - at) * strides / (4 * xsp.Length);
                }
                // The leg's offset is the circular mean of its landings, taken on the side nearest the trot's own.
                float central = dogGaits.trot.offsets[p];
                float da = Mathf.Atan2(cz, cx);
                // The mean angle is shifted by half a cycle around the trot's offset, wrapped and
                // shifted back. With a trot offset of 0.9 and a mean landing at 0.05, this gives
                // 1.05 rather than 0.05.
                offsets[p] = central + QuadrupedGaits.Fraction(da / (2 * Mathf.PI) - central + 0.5f) - 0.5f;

                var earliest = xsp.OrderBy(t => t.Item1).First();
                var next = xsp[(Array.IndexOf(xsp, earliest) + 1) % xsp.Length];
                // When the next window starts no later than this one ends, it is taken one cycle
                // on, so the time in the air stays positive.
                float inAir = next.Item1 <= earliest.Item2 ? next.Item1 + 1 : next.Item1;
                var leg = Locomotion.Legs[p];
                // The sole's forward position at landing and at lift-off gives how far the foot
                // slid back over the stance.
                setPhase(earliest.Item1); float fromAir = Locomotion.SoleInRoot(leg).z;
                setPhase(earliest.Item2); float onGround = Locomotion.SoleInRoot(leg).z;
                // The foot travels back at one contact speed over its stance; on the walk the lift is that speed over
                // the time in the air, on the gallop the rise at the next landing scaled by the air-to-ground ratio.
                float contactSpeed = (fromAir - onGround) / Mathf.Max(0.01f, QuadrupedGaits.Fraction(earliest.Item2 - earliest.Item1));
                float lift;
                if (key == "walk")
                {
                    // Backward contact speeds are clamped to zero, which leaves a flat lift.
                    lift = Mathf.Max(0, contactSpeed) * (inAir - earliest.Item2);
                }
                else
                {
                    setPhase(inAir); float airAtLift = Locomotion.SoleInRoot(leg).z - onGround;
                    float duty = dogGaits.gallop.duty;
                    // The rise is scaled by the gait's air-to-ground ratio; with duty 0.25 it is
                    // tripled.
                    lift = Mathf.Max(0, airAtLift) * (1 - duty) / duty;
                }
                // The swing is measured from this leg's lift-off to its next landing, sampling the
                // clip through setPhase.
                paths[p] = Locomotion.MeasureSwing(leg, setPhase, earliest.Item2, inAir, lift, 17);
            }

            // The back's mean turn over the cycle, from the shoulders down toward the hips, and the hips' mean offset
            // from rest.
            var backChain = new List<Transform>();
            // The chain climbs from above the foreleg's top bone, or from its upper bone when
            // there is no scapula, and stops at the hips or at the first bone without a rest pose.
            for (var t = (Locomotion.Legs[0].scapula != null ? Locomotion.Legs[0].scapula : Locomotion.Legs[0].upper).parent;
                t != null && t != hips && rest.ContainsKey(t); t = t.parent) backChain.Add(t);
            // On the walk the hips join the chain.
            if (key == "walk") backChain.Add(hips);
            var sums = new Vector4[backChain.Count];
            var hipsNet = Vector3.zero;
            // The clip is sampled at 32 evenly spaced points over one cycle.
            for (int k = 0; k < 32; k++)
            {
                setPhase(k / 32f);
                for (int i = 0; i < backChain.Count; i++)
                {
                    var q = backChain[i].localRotation;
                    // Each sample is flipped to the hemisphere of the rest rotation, so q and -q,
                    // which are the same turn, don't cancel in the sum.
                    sums[i] += new Vector4(q.x, q.y, q.z, q.w) * Mathf.Sign(Quaternion.Dot(q, rest[backChain[i]].rot));
                }
                hipsNet += (hips.localPosition - rest[hips].pos) / 32;
            }
            // Inverse(mean) × rest, multiplied onto a bone's local rotation, takes a bone at its
            // mean pose back to rest, so it removes the clip's average turn and keeps only its
            // motion around it.
            var back = backChain.Select((t, i) => Quaternion.Inverse(new Quaternion(sums[i].x, sums[i].y, sums[i].z, sums[i].w).normalized) * rest[t].rot).ToArray();
            // Each clip keeps its own back turn; the walk's only when reach isn't taken from rest.
            if (key == "gallop") { gallopBack = backChain.ToArray(); gallopBackTurn = back; }
            else if (!ReachFromRest) { walkBack = backChain.ToArray(); walkBackTurn = back; walkHipsAway = hipsNet; }
            ResetToRest();

            make[key] = (gaitClip, lands, strides, paths, offsets, downfrac);
        }

        // The gait tables are written only here, after both clips have been measured.
        foreach (var (key, (gaitClip, lands, strides, paths, offsets, fav)) in make)
        {
            if (key == "walk")
            {
                // The walk takes the offsets and duty the clip's stance windows measured.
                Array.Copy(offsets, dogGaits.walk.offsets, 4);
                dogGaits.walk.duty = fav;
            }
            else
            {
                // The middles of each leg pair, the gait's and the clip's, so the gait clock can be retimed onto the clip.
                var cd = dogGaits.gallop.offsets;
                // These four middles feed QuadrupedGaits.Retime in MixLayer, which maps the
                // gallop's clock onto the clip's own timing.
                gallopHinds = QuadrupedGaits.Middle(cd[2], cd[3]); gallopFores = QuadrupedGaits.Middle(cd[0], cd[1]);
                clipHinds = QuadrupedGaits.Middle(offsets[2], offsets[3]); clipFores = QuadrupedGaits.Middle(offsets[0], offsets[1]);
            }
            mix[key] = (gaitClip, lands, strides, paths);
        }

        // Each leg's own joint height above the sole, and the one the clip frame shows.
        var root = Root.transform;
        // The legs' own values are kept in ownJoints before being overwritten.
        ownJoints = Locomotion.Legs.Select(leg => leg.jointAboveSole).ToArray();
        // The new value is the foot bone's height above the leg's current point in the root's
        // frame, floored at zero.
        foreach (var leg in Locomotion.Legs) leg.jointAboveSole = Mathf.Max(0, root.InverseTransformPoint(leg.foot.position).y - root.InverseTransformPoint(leg.current).y);
        mixJoints = Locomotion.Legs.Select(leg => leg.jointAboveSole).ToArray();

        // The blends mix from the trot's shape with modest rises; a mix-only breed uses a plain gait instead.
        var walk = MixWalkOnly ? new QuadrupedGaits.Gait() : dogGaits.trot;
        walk.crouchFore = 0.01f * Size; walk.crouchHind = 0.005f * Size;
        // The frequency scale below multiplies both terms, so any speed gives 1.2 times the stride
        // rate.
        walk.bounceRise = 0.5f;
        // The gait runs a fifth quicker.
        walk.frequencyBase *= 1.2f; walk.frequencySlope *= 1.2f;
        walk.neckDip *= 0.4f;
        if (!ReachFromRest)
        {
            // With reach not taken from rest, blade reach is switched on and the walk's crouch is
            // cleared, with each gait given its own reach dip.
            Locomotion.BladeReach = true; Locomotion.bladeWalkOnly = MixWalkOnly;
            dogGaits.walk.crouchFore = dogGaits.walk.crouchHind = 0;
            dogGaits.walk.reachDip = 0.1f;
            walk.reachDip = 0.07f;
            if (!MixWalkOnly) dogGaits.gallop.reachDip = 0.06f;
        }
        // From here on Locomotion calls MixLayer before it poses the trunk.
        Locomotion.BeforeTrunk = MixLayer;
    }

    /// <summary>Blend the two gait clips over the procedural motion, each by the share its gait holds and ramped in
    /// with the speed, and hand the procedural model back whatever weight the clips don't take.</summary>
    void MixLayer()
    {
        // The clips fade in with speed and are at full strength from 0.4 up; at 0.2 they take half
        // their share.
        float ramp = Mathf.Clamp01(Locomotion.Speed / 0.4f);
        float walkShare = Locomotion.Share(Locomotion.Gaits.walk);
        float gallopShare = MixWalkOnly ? 0 : Locomotion.Share(Locomotion.Gaits.gallop);
        var w = mix["walk"]; var g = mix["gallop"];

        // The walk layer runs on the gait clock, one clip cycle covering its strides.
        Layer(w.clip, walkShare * ramp, QuadrupedGaits.Fraction(w.lands + Locomotion.Phase / w.strides) * w.clip.length);
        // Its gait travel goes out with its share: the hips' offset and the back's turn.
        hips.localPosition -= walkHipsAway * (walkShare * ramp);
        for (int i = 0; i < walkBack.Length; i++)
            walkBack[i].localRotation *= Quaternion.Slerp(Quaternion.identity, walkBackTurn[i], walkShare * ramp);

        float gsp = QuadrupedGaits.Retime(Locomotion.Phase, gallopHinds, gallopFores, clipHinds, clipFores);
        Layer(g.clip, gallopShare * ramp, QuadrupedGaits.Fraction(g.lands + gsp / g.strides) * g.clip.length);
        // Under the gallop the hips go back toward rest.
        hips.localPosition = Vector3.Lerp(hips.localPosition, rest[hips].pos, gallopShare * ramp);
        for (int i = 0; i < gallopBack.Length; i++)
            gallopBack[i].localRotation *= Quaternion.Slerp(Quaternion.identity, gallopBackTurn[i], gallopShare * ramp);

        // The feet follow the measured swing paths of the clip with the larger share, at the clips' combined weight.
        Locomotion.SetClipSwing(gallopShare > walkShare ? g.paths : w.paths, (walkShare + gallopShare) * ramp);

        // Each clip takes its own share of the coverage back from the procedural model.
        Locomotion.WholeBodyWeight = 1 - ramp * walkShare;
        Locomotion.GaitFlexWeight = 1 - ramp * gallopShare;
    }

    /// <summary>Play one gait clip over the current pose at a weight, at the given clip time or else the running time.
    /// Every bone but the model is blended toward the clip's pose.</summary>
    void Layer(AnimationClip clip, float weight, float? at)
    {
        // Weights under 0.01 skip the clip, which saves a sample and a pass over every bone.
        if (weight < 0.01f || clip == null || clip.length <= 0) return;
        // The pose before sampling is stored so the clip's pose can be blended back toward it.
        for (int i = 0; i < bones.Length; i++) clipSaved[i] = (bones[i].localPosition, bones[i].localRotation);
        // With no time given, the clip loops on the running time.
        Sample(clip, at ?? time % clip.length);
        float g = Mathf.Clamp01(weight);
        for (int i = 0; i < bones.Length; i++)
        {
            if (bones[i] == model) continue;
            // At g = 0 each bone keeps its saved pose and at g = 1 it takes the clip's pose.
            bones[i].SetLocalPositionAndRotation(Vector3.Lerp(clipSaved[i].pos, bones[i].localPosition, g),
                Quaternion.Slerp(clipSaved[i].rot, bones[i].localRotation, g));
        }
        // The model bone keeps its own pose.
        model.SetLocalPositionAndRotation(clipSaved[Array.IndexOf(bones, model)].pos, clipSaved[Array.IndexOf(bones, model)].rot);
    }

    /// <summary>Sample the clip at a time, keeping the breath, and shed the clip's seam.</summary>
    void Sample(AnimationClip clip, float clipTime)
    {
        // Breath is handled first, before the seam correction.
        KeepBreath(clip, clipTime);
        // Each bone shifts back by its own whole-cycle travel, weighted by how far round the cycle the clip is, so
        // both ends of the clip meet.
        if (!seams.TryGetValue(clip, out var seam)) return;
        // The fraction is clamped, so times outside the clip get no more than a full correction.
        // At the last frame, t = 1: the bone sits at its end pose, minus (end - start), which is
        // its start pose, and the rotation start × inverse(end) × end gives the start rotation.
        // Both ends therefore meet.
        float t = Mathf.Clamp01(clipTime / clip.length);
        for (int i = 0; i < bones.Length; i++)
            bones[i].SetLocalPositionAndRotation(bones[i].localPosition - seam.pos[i] * t,
                Quaternion.Slerp(Quaternion.identity, seam.rot[i], t) * bones[i].localRotation);
    }

    /// <summary>
    /// Two integers are turned into a repeatable value through AmbientAnimalsConfig's hash and unit
    /// mapping.
    /// </summary>
    float Hash01(int a, int b) => (float)AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash((uint)a, (uint)b, 0xD06u, 7));

        /// <summary>
        /// A 0-to-1 weight that rises over the rise time, falls over the fall time and is eased by
        /// smoothstep; it is zero outside (0, length). With length 2, rise 0.25 and fall 0.35: t =
        /// 0.125 gives 0.5, and t = 1.8 gives about 0.61.
        /// </summary>
        static float Envelope(float t, float length, float rise, float fall)
    {
        if (t <= 0 || t >= length) return 0;
        float a = Mathf.Min(Mathf.Clamp01(t / rise), Mathf.Clamp01((length - t) / fall));
        return a * a * (3 - 2 * a);
    }

        void Action(DogState state)
    {
        if (state.action == DogAction.Shake)
        {
            float t = state.actionTime;
            float w = Envelope(t, state.actionLength, 0.25f, 0.35f);
            if (w <= 0.001f) return;
            // The whole-body wave runs down from the head to the hips: each bone lags the one in front by a small
            // delay, so one sine at each bone's own lag reads as a wave travelling back.
            SaveFeet(4);
            ShakeBone(head, 54, 0, t, state.actionLength, 4.6f);
            ShakeBone(neck1, 36, 0.03f, t, state.actionLength, 4.6f);
            ShakeBone(neck2, 26, 0.05f, t, state.actionLength, 4.6f);
            ShakeBone(chest, 26, 0.08f, t, state.actionLength, 4.6f);
            ShakeBone(spineMid, 28, 0.12f, t, state.actionLength, 4.6f);
            ShakeBone(hips, 20, 0.16f, t, state.actionLength, 4.6f);
            // The ears flap at the shake's rate, 64 degrees at full weight, about the head's right
            // axis, with the second ear 0.9 radians behind the first. Both use the overall
            // envelope, not a lagged one.
            for (int i = 0; i < 2; i++) earTip[i].rotation = Quaternion.AngleAxis(64 * w * Mathf.Sin(4.6f * 2 * Mathf.PI * t + i * 0.9f), head.TransformDirection(Vector3.right)) * earTip[i].rotation;
            PinFeet(4);
        }
        else if (state.action == DogAction.Scratch && standing < 0.5f)
        {
            float t = state.actionTime;
            float w = Envelope(t, state.actionLength, 0.45f, 0.45f);
            if (w <= 0.001f) return;
            // The ear nearer the scratching leg, and the side of the body it is on.
            var vy = Vector3.Distance(earBase[0].position, scratchLeg[0].position) < Vector3.Distance(earBase[1].position, scratchLeg[0].position) ? earBase[0] : earBase[1];
            float side = Mathf.Sign(Vector3.Dot(vy.position - model.position, model.right));
            Vector3 outwardSide = side > 0 ? model.right : -model.right;
            // Only the first two legs are pinned, and only around the spine and chest turns; the
            // neck and head turns after PinFeet don't move the feet.
            SaveFeet(2);
            if (spineMid != hips) spineMid.rotation = Quaternion.AngleAxis(10 * w, model.right) * Quaternion.AngleAxis(16 * w * side, Vector3.up) * spineMid.rotation;
            chest.rotation = Quaternion.AngleAxis(10 * w, model.right) * Quaternion.AngleAxis(14 * w * side, Vector3.up) * chest.rotation;
            PinFeet(2);
            neck1.rotation = Quaternion.AngleAxis(32 * w, model.right) * Quaternion.AngleAxis(38f * w * side, Vector3.up) * neck1.rotation;
            neck2.rotation = Quaternion.AngleAxis(24 * w, model.right) * Quaternion.AngleAxis(28f * w * side, Vector3.up) * neck2.rotation;
            head.rotation = Quaternion.AngleAxis(-14 * w, model.right) * Quaternion.AngleAxis(-26 * w * side, head.TransformDirection(headForwardLocal)) * head.rotation;
            // The gesture: the foot reaches up beside the ear base and rubs there in quick strokes, the leg bending
            // toward a hint that swings from its own forward out and up past the ear.
            Vector3 nailSide = scratchLeg[2].position, shoulder = scratchLeg[3].position;
            Vector3 forward = scratchLeg[1].position - (scratchLeg[0].position + nailSide) * 0.5f;
            if (forward.sqrMagnitude < 1e-5f) forward = model.forward;
            // Strokes run at 5 per second with an amplitude of 0.026 × Scale, mostly upward.
            float stroke = Mathf.Sin(2 * Mathf.PI * 5 * t) * 0.026f * Scale;
            Vector3 upFront = vy.position + Vector3.up * 0.015f * Scale + outwardSide * 0.022f * Scale + (Vector3.up * 0.75f + model.forward * 0.25f) * stroke;
            Vector3 backEnd = upFront + Vector3.down * 0.02f * Scale + outwardSide * 0.042f * Scale - model.forward * 0.025f * Scale;
            Vector3 ohOne = (Vector3.up * 0.9f + outwardSide * 0.85f + model.forward * 0.35f).normalized;
            // The reach arcs upward on its way in and out.
            float outward = Mathf.Sin(Mathf.PI * w) * 0.14f * Scale * Size;
            Vector3 reach = Vector3.Lerp(shoulder, upFront, w) + Vector3.up * outward;
            Vector3 lift = Vector3.Lerp(nailSide, backEnd, w) + Vector3.up * (outward * 0.65f);
            // Both targets stay above the ground once the reach has settled in.
            float settled = Mathf.SmoothStep(0f, 1f, w / 0.12f);
            float floorShoulder = Mathf.Lerp(shoulder.y, groundY(reach.x, -reach.z) + 0.032f * Size, settled);
            if (reach.y < floorShoulder) reach.y = floorShoulder;
            float floorNail = Mathf.Lerp(nailSide.y, groundY(lift.x, -lift.z) + 0.03f * Size, settled);
            if (lift.y < floorNail) lift.y = floorNail;
            // The bend hint turns from the leg's own forward toward up, out and ahead as the
            // weight grows.
            Vector3 elbowHint = Vector3.Slerp(forward.normalized, ohOne, w);
            QuadrupedLocomotion.TwoBone(scratchLeg[0], scratchLeg[1], scratchLeg[2], lift, elbowHint);
            // Aim the foot at the reach target.
            QuadrupedLocomotion.Aim(scratchLeg[2], scratchLeg[3], reach);
        }
    }

    /// <summary>A bone's own roll into the shake for its window: the same pulse fades in and out at the body's, offset
    /// by the bone's lag along the sweep, so the joints trail one another from the head back.</summary>
    void ShakeBone(Transform bone, float amplitude, float lag, float t, float actionLength, float frequency)
    {
        // Both the start and the length move by the lag, so a later bone starts later but all
        // bones end at the same moment.
        float w = Envelope(t - lag, actionLength - lag, 0.25f, 0.35f);
        if (w <= 0.001f) return;
        float pitch = amplitude * w * Mathf.Sin(2 * Mathf.PI * frequency * (t - lag));
        // Each bone rolls about the model's forward axis.
        bone.rotation = Quaternion.AngleAxis(pitch, model.forward) * bone.rotation;
    }

    /// <summary>Record the feet's pose: position, rotation and the metapodial line's direction and length.</summary>
    void SaveFeet(int count)
    {
        var lg = Locomotion?.Legs; if (lg == null) return;
        // Only as many feet as both the count and the leg list allow are recorded.
        int n = Mathf.Min(count, lg.Count);
        for (int i = 0; i < n; i++)
        {
            var leg = lg[i];
            savedFootPos[i] = leg.foot != null ? leg.foot.position : leg.sole;
            savedFootRot[i] = leg.foot != null ? leg.foot.rotation : Quaternion.identity;
            if (leg.metapodial != null && leg.foot != null)
            {
                var d = leg.foot.position - leg.metapodial.position;
                savedMetaLen[i] = d.magnitude;
                // Under 1e-4 in length the direction falls back to straight down, which avoids
                // dividing by near zero.
                savedMetaDir[i] = savedMetaLen[i] > 1e-4f ? d / savedMetaLen[i] : Vector3.down;
            }
            else { savedMetaLen[i] = 0; savedMetaDir[i] = Vector3.down; }
        }
    }

    /// <summary>Settle the feet back to the saved pose: the two-bone chain aimed at the saved point, then the
    /// metapodial aimed at the saved foot and the foot rotation restored, so a foot stays put while the trunk moves.</summary>
    void PinFeet(int count)
    {
        var lg = Locomotion?.Legs; if (lg == null) return;
        int n = Mathf.Min(count, lg.Count);
        for (int i = 0; i < n; i++)
        {
            var leg = lg[i];
            if (leg.foot == null) continue;
            // With no metapodial, the foot itself ends the two-bone chain.
            Transform tip = leg.metapodial ?? leg.foot;
            // The chain's end goes back where it was saved, bending backward for a foreleg and forward for a hind.
            Vector3 toeTarget = leg.metapodial != null ? savedFootPos[i] - savedMetaDir[i] * savedMetaLen[i] : savedFootPos[i];
            Vector3 fwd = leg.fore ? -model.forward : model.forward;
            QuadrupedLocomotion.TwoBone(leg.upper, leg.lower, tip, toeTarget, fwd);
            // Aiming the metapodial, then restoring the foot's rotation, brings the foot back to
            // both its saved place and its saved facing.
            if (leg.metapodial != null) QuadrupedLocomotion.Aim(leg.metapodial, leg.foot, savedFootPos[i]);
            leg.foot.rotation = savedFootRot[i];
        }
    }
}
}
