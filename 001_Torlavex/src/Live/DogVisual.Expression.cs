/*
 * Layers the dog's face, head, ears, jaw, tongue, chest and tail on top of the pose the bones
 * already hold. Nearly every step multiplies an extra rotation onto the current bone rotation
 * instead of setting it, so these calls must run after the base pose has been sampled. Expression
 * eases smoothed fields toward the AI's targets, picks a gaze point and aims the head with Look.
 * It then stacks sniff, eye, trot, nod and slope offsets, runs the ear springs, calls Tail, and
 * sets the jaw and tongue last. Breath drives both the chest swell and idle neck scanning;
 * GaitClipLayer blends walk and gallop clips at the stride phase.
 */
namespace Torlavex.Live;

using UnityEngine;
using Torlavex.World;

/// <summary>The dog's projection into the 3D scene: mesh, expression, wag and bark.</summary>
public sealed partial class DogVisual
{
    /// <summary>
    /// The dog's expression: gaze toward what she sniffs, eyes or glances at, head carriage from
    /// gait and slope, spring-driven ears, then tail, jaw and tongue.
    /// </summary>
    /// <param name="state">persona, mood, action and look target from the AI.</param>
    /// <param name="dt">time step in seconds.</param>
    /// <param name="eye">world point she watches while standing.</param>
    /// <param name="daylight">terrain daylight; bright light adds a gentle pant.</param>
    void Expression(DogState state, float dt, Vector3? eye, float daylight)
    {
        // Frame-rate independent exponential approach. With seconds = 0.4 and dt = 0.4 it closes 1
        // - e^-1 ≈ 63% of the gap. Two frames of 0.2 s close the same total.
        float Ease(float current, float target, float seconds) => current + (target - current) * (1f - Mathf.Exp(-dt / seconds));
        var speed = Locomotion.Speed;

        // The pant target is the largest of three terms: the AI's pant, a speed term, and a 0.12
        // daylight pant. The speed term is zero up to speed 1.6 and reaches 1 at 4.6; at speed 3.1
        // it gives (3.1 - 1.6) / 3 = 0.5.
        panting = Ease(panting, Mathf.Max(state.pant, Mathf.Clamp01((speed - 1.6f) / 3f),
            daylight > MassCentreFromHips ? 0.12f : 0f), 2.5f);
        breathPhase = Mathf.Repeat(breathPhase + dt * 2f * Mathf.PI * Mathf.Lerp(0.35f, 3.1f, panting), 2f * Mathf.PI);
        wagging = Ease(wagging, state.wag, 0.4f);
        tailHigh = Ease(tailHigh, state.tailUp, 0.4f);
        // Merely having a look target keeps alertness easing toward at least 0.5.
        alert = Ease(alert, Mathf.Max(state.alert, state.look.HasValue ? 0.5f : 0f), 0.5f);

        var headPos = head.position;
        Vector3 gaze;
        // A look target counts only while sniff is below 0.5; the head then aims 0.35 above the
        // ground at that point. Otherwise it aims 2 ahead and below the head: 0.35 lower, plus up
        // to 0.5 more at speed 6. That drop fades as sit or lie shaping grows and is replaced by
        // the SitLookUp and LieLookUp offsets.
        if (state.look is { } sniffed && state.sniff < 0.5f)
            gaze = SiteFrame.ToUnity(sniffed.x, groundY(sniffed.x, sniffed.y) + 0.35f, sniffed.y);
        else
            gaze = headPos + model.forward * 2f
                + Vector3.down * ((0.35f + 0.5f * Mathf.Clamp01(speed / 6f)) * (1f - Mathf.Max(sitShaped, lieShaped)) - SitLookUp * sitShaped - LieLookUp * lieShaped);
        // Sniffing: chin toward a specific ground point
        if (state.sniff > 0.01f)
        {
            // The ground point sits 0.25 ahead of the head. Its height comes from groundY with z
            // negated, matching how the other calls pass a site point's second coordinate.
            var ground = headPos + model.forward * 0.25f;
            ground.y = groundY(ground.x, -ground.z);
            // At sniff = 1 the gaze lands fully on that ground point; lower sniff values blend it
            // in proportionally.
            gaze = Vector3.Lerp(gaze, ground, state.sniff);
        }
        // Eyeing: chin toward the look target or the watched world point
        eyeing = Ease(eyeing, state.eye, 0.35f);
        // Eyeing blends toward the look target, placed 0.34 above the ground, when one exists.
        // Only without a look target does it blend toward the watched world point.
        if (eyeing > 0.01f)
        {
            if (state.look is { } seen)
                gaze = Vector3.Lerp(gaze, SiteFrame.ToUnity(seen.x, groundY(seen.x, seen.y) + 0.34f, seen.y), eyeing);
            else if (eye is { } pack)
                gaze = Vector3.Lerp(gaze, pack, eyeing);
        }
        // Occasional brief camera glance, at most one bout per 6 s window.
        var glanced = false;
        // A glance needs all of the following: the Glance flag, the watched point within 10 units
        // (squared distance under 100), no more than 2.5 above the head, sniff below 0.2, no
        // chase, and eyeing below 0.3.
        if (Glance && eye is { } target && (target - headPos).sqrMagnitude < 100f && target.y - headPos.y < 2.5f
            && state.sniff < 0.2f && !state.chasing && eyeing < 0.3f)
        {
            // Time is cut into 6 s windows, and each window is hashed on its own. A glance happens
            // when Hash01(period, 1) is under the chance and the window is still inside its first
            // 2.5 to 5.5 s. The chance is higher when she isn't standing. StareAtCamera forces the
            // glance regardless.
            var period = (int)Mathf.Floor(time / 6f);
            var chance = standing < 0.5f ? 0.75f : 0.45f;
            glanced = StareAtCamera
                || (Hash01(period, 1) < chance && time - period * 6f < 2.5f + 3f * Hash01(period, 2));
            if (glanced) gaze = target;
            // lookBout changes only on a window's first glancing frame. cameraLookSince therefore
            // marks the bout's start rather than the current frame.
            if (glanced && lookBout != period)
            {
                lookBout = period;
                cameraLookSince = time;
            }
        }
        // cameraLook is the smoothed glance weight. It scales the Look weight here and, inside
        // Tail, suppresses calm sway and triggers thumps.
        cameraLook = Ease(cameraLook, glanced ? 1f : 0f, 0.3f);
        // Some glances get a curious head tilt to one side
        var tilted = glanced && Hash01(lookBout, 3) < 0.17f
            && time - cameraLookSince > MassCentreFromHips && time - cameraLookSince < 2.2f;
        // The tilt side is chosen by a separate hash of the same bout, so it stays fixed for the
        // whole bout. The tilt is only active within a time band after the bout starts, ending at
        // 2.2 s.
        tilt = Ease(tilt, tilted ? (Hash01(lookBout, 4) < MassCentreFromHips ? 1f : -1f) : 0f, 0.18f);
        // gazeTarget is non-null only when she is looking at something specific or glancing. It is
        // the gaze before the running override below.
        gazeTarget = state.look.HasValue || glanced ? gaze : (Vector3?)null;
        faceAlert = Mathf.Max(alert, eyeing);
        // Running: head forward and low
        var running = Mathf.Max(Locomotion.GallopWeight, 0.4f * Mathf.Clamp01((speed - 1.5f) / 1.5f));
        // The running weight is GallopWeight, or up to 0.4 from speed as it rises from 1.5 to 3,
        // whichever is larger. It pulls the gaze toward a low point ahead by up to 85%.
        if (running > 0.01f)
            gaze = Vector3.Lerp(gaze, headPos + model.forward * 2f + Vector3.down * 0.55f, running * 0.85f);
        // Point toward the gaze: soft body first, then neck and head
        var gazeDirection = (gaze - headPos).normalized;
        // The first frame (zero vector) snaps straight to the gaze. Later frames slerp toward it
        // with a 0.35 s time constant.
        lookDirection = lookDirection == Vector3.zero ? gazeDirection
            : Vector3.Slerp(lookDirection, gazeDirection, 1f - Mathf.Exp(-dt / 0.35f));
        // The Look weight falls as lyingFlat rises. Glancing or barking restores part of it: with
        // lyingFlat = 1 and cameraLook = 1 the weight is 1 - (1 - 0.35) = 0.35.
        Look(lookDirection, 1f - lyingFlat * (1f - 0.35f * Mathf.Max(cameraLook, barking)));
        // extra maps sniff 0.25 to 0.75 onto 0 to 1, scaled by standing. The neck bones turn 32°
        // in total and the head turns back 14°. All three are world-space rotations about
        // model.right, applied on top of Look's result.
        if (state.sniff > 0.25f && standing > 0.5f)
        {
            // Head lowered further to the ground while really smelling something
            var extra = Mathf.Clamp01((state.sniff - 0.25f) / 0.5f) * standing;
            neck1.rotation = Quaternion.AngleAxis(24f * extra, model.right) * neck1.rotation;
            neck2.rotation = Quaternion.AngleAxis(8f * extra, model.right) * neck2.rotation;
            head.rotation = Quaternion.AngleAxis(-14f * extra, model.right) * head.rotation;
        }
        // Watching something adds an inquisitive tilt
        var headTilt = Mathf.Abs(tilt) > 0.01f ? tilt : eyeing > 0.25f ? 0.72f * eyeing : 0f;
        if (eyeing > 0.25f && standing > 0.5f)
        {
            var extra = Mathf.Clamp01((eyeing - 0.25f) / 0.5f) * standing;
            // Chin up while eyeing
            neck1.rotation = Quaternion.AngleAxis(12f * extra, model.right) * neck1.rotation;
            head.rotation = Quaternion.AngleAxis(-8f * extra, model.right) * head.rotation;
        }
        // The tilt rolls the head about its own forward axis at 26° per unit. Eyeing = 1 with no
        // glance gives 0.72 × 26 ≈ 18.7°.
        if (Mathf.Abs(headTilt) > 0.01f)
            head.rotation = Quaternion.AngleAxis(26f * headTilt, head.TransformDirection(headForwardLocal)) * head.rotation;
        // Trotting carries the neck and head at their own angle
        neckCarry = Ease(neckCarry, (ClipMix && !MixWalkOnly ? 1f : 0f) * Locomotion.Share(Locomotion.Gaits.trot)
                                    * Mathf.Clamp01(speed / 0.4f) * standing * (1f - state.sniff), TrotCarryEase);
        // neckCarry is nonzero only while clip mixing is on without MixWalkOnly, and it scales
        // with the trot share, movement, standing and lack of sniffing.
        var carry = neckCarry;
        if (carry > 0.001f)
        {
            // The two neck bones share TrotNeckCarry × carry in the ratio TrotNeckBase : 1 -
            // TrotNeckBase. The head then adds (TrotHeadTilt - TrotNeckCarry) × carry about the
            // same axis, so its net change is TrotHeadTilt × carry.
            neck1.rotation = Quaternion.AngleAxis(TrotNeckBase * TrotNeckCarry * carry, model.right) * neck1.rotation;
            neck2.rotation = Quaternion.AngleAxis((1f - TrotNeckBase) * TrotNeckCarry * carry, model.right) * neck2.rotation;
            head.rotation = Quaternion.AngleAxis((TrotHeadTilt - TrotNeckCarry) * carry, model.right) * head.rotation;
        }
        // Gait-driven head nod and neck dip
        var nod = Locomotion.HeadNod;
        // HeadNod is in radians, hence the conversion to degrees.
        if (Mathf.Abs(nod) > 1e-4f) head.rotation = Quaternion.AngleAxis(Mathf.Rad2Deg * nod, model.right) * head.rotation;
        var neckCrest = Locomotion.NeckDip * standing;
        if (Mathf.Abs(neckCrest) > 1e-4f)
        {
            // The gallop share only bends neck2 when GallopBiomechanics is enabled.
            var gallopWeight = Locomotion.GallopBiomechanics ? Locomotion.GallopWeight : 0f;
            neck1.rotation = Quaternion.AngleAxis(Mathf.Rad2Deg * neckCrest, model.right) * neck1.rotation;
            if (gallopWeight > 1e-3f && neck2 != null)
                neck2.rotation = Quaternion.AngleAxis(Mathf.Rad2Deg * neckCrest * 0.32f * gallopWeight, model.right) * neck2.rotation;
            // The head counter-rotates 50% of the neck dip, rising to 72% at full gallop, which
            // keeps the head steadier than the neck.
            var stabilise = Mathf.Lerp(0.5f, 0.72f, gallopWeight);
            head.rotation = Quaternion.AngleAxis(-Mathf.Rad2Deg * stabilise * neckCrest, model.right) * head.rotation;
        }
        // Sloped ground: neck lifts uphill, head drops downhill
        if (standing > 0.05f)
        {
            // Uphill weight gives the neck +6.5° and the head -4.5°; downhill gives the neck -3.5°
            // and the head +7.5°. Both terms vanish when sniff is 1 or she isn't standing.
            var alertLift = (6.5f * Locomotion.UphillWeight - 3.5f * Locomotion.DownhillWeight) * standing * (1f - state.sniff);
            var searchDrop = (-4.5f * Locomotion.UphillWeight + 7.5f * Locomotion.DownhillWeight) * standing * (1f - state.sniff);
            // Idle scanning: the breath rhythm lifts the neck and drops the head
            var scanning = Locomotion.IdleWeight * standing * (1f - state.sniff);
            if (scanning > 1e-3f)
            {
                // While idle, the breath cycle adds ±1.4° to the neck and ∓0.7° to the head.
                alertLift += 1.4f * Breath * scanning;
                searchDrop -= 0.7f * Breath * scanning;
            }
            if (Mathf.Abs(alertLift) > 1e-3f)
                neck1.rotation = Quaternion.AngleAxis(alertLift, model.right) * neck1.rotation;
            if (Mathf.Abs(searchDrop) > 1e-3f)
                head.rotation = Quaternion.AngleAxis(searchDrop, model.right) * head.rotation;
        }
        // Ears: back with speed, fear and a tucked tail, forward when alert
        var back = Mathf.Clamp01((speed - 2f) / 4f) * 45f + 16f * FaceState.EarsBack + 35f * tucking;
        var tip = alert * 10f;
        var pitch = back - tip;
        // Head motion drives the ears through a spring-damper at base and tip
        var earCentre = 0.5f * (earBase[0].position + earBase[1].position);
        var headForward = head.TransformDirection(headForwardLocal).normalized;
        var headUp = head.TransformDirection(headUpLocal).normalized;
        var headSide = Vector3.Cross(headUp, headForward);
        // Falls back to the head's local right axis when up and forward are nearly parallel.
        headSide = headSide.sqrMagnitude > 1e-6f ? headSide.normalized : head.TransformDirection(Vector3.right);
        var earAxis = head.TransformDirection(Vector3.right);
        var yawAccel = 0f;
        // With dt near zero the history is left untouched, avoiding a divide by zero.
        if (dt > 1e-4f)
        {
            // The ears restart when there is no history or when the ear midpoint moved more than
            // 0.5 in one frame (squared distance over 0.25).
            if (!hasEarHeadHistory || (earCentre - earHeadPrevPos).sqrMagnitude > 0.25f)
            {
                // First frame or a teleport: restart the ears at rest
                earHeadPrevPos = earCentre;
                earHeadPrevVel = Vector3.zero;
                earHeadPrevFwd = headForward;
                earHeadPrevYawRate = 0f;
                earHeadAccelSmoothed = Vector3.zero;
                hasEarHeadHistory = true;
                for (var ear = 0; ear < 2; ear++)
                {
                    // The base starts at its target pitch with zero velocity, so no spring swing
                    // is visible on the first frame.
                    earBasePitch[ear] = pitch;
                    earBasePitchVel[ear] = 0f;
                    earBaseRoll[ear] = 0f;
                    earBaseRollVel[ear] = 0f;
                    earTipPitch[ear] = 0f;
                    earTipPitchVel[ear] = 0f;
                    earTipRoll[ear] = 0f;
                    earTipRollVel[ear] = 0f;
                }
            }
            else
            {
                // Finite differences give velocity and acceleration. Acceleration is clamped to 30
                // and smoothed with a 25 ms time constant.
                var velocity = (earCentre - earHeadPrevPos) / dt;
                var acceleration = Vector3.ClampMagnitude((velocity - earHeadPrevVel) / dt, 30f);
                earHeadAccelSmoothed += (acceleration - earHeadAccelSmoothed) * (1f - Mathf.Exp(-dt / 0.025f));
                // Yaw rate is the signed change of head forward about world up, in radians per
                // second. Its change gives yawAccel, clamped to ±40.
                var yawRate = Vector3.SignedAngle(earHeadPrevFwd, headForward, Vector3.up) * Mathf.Deg2Rad / dt;
                yawAccel = Mathf.Clamp((yawRate - earHeadPrevYawRate) / dt, -40f, 40f);
                earHeadPrevPos = earCentre;
                earHeadPrevVel = velocity;
                earHeadPrevFwd = headForward;
                earHeadPrevYawRate = yawRate;
            }
        }
        // Lying flat keeps only 15% of the head-motion forcing and of the idle tip drift.
        var hearingDamp = 1f - 0.85f * lyingFlat;
        var lift = Vector3.Dot(earHeadAccelSmoothed, headUp) * hearingDamp;
        var surge = Vector3.Dot(earHeadAccelSmoothed, headForward) * hearingDamp;
        // Sideways forcing combines lateral acceleration with 0.14 × yaw acceleration.
        var sway = Vector3.Dot(earHeadAccelSmoothed, headSide) * hearingDamp + yawAccel * 0.14f * hearingDamp;
        // At most 120 Hz substeps, so the response depends only on elapsed time
        var steps = dt > 1e-5f ? Mathf.Max(1, Mathf.CeilToInt(dt * 120f)) : 0;
        var subStep = steps > 0 ? dt / steps : 0f;
        // Alertness stiffens the ears by up to 25% and raises both damping ratios.
        var stiffness = 1f + 0.25f * alert;
        var baseZeta = Mathf.Lerp(0.54f, 0.72f, alert);
        var tipZeta = Mathf.Lerp(0.38f, 0.56f, alert);
        for (var ear = 0; ear < 2; ear++)
        {
            var sign = ear == 0 ? -1f : 1f;
            // Each ear has slightly different frequencies, so the two don't swing in lockstep.
            var baseFreq = (ear == 0 ? 17f : 18f) * stiffness;
            var tipFreq = (ear == 0 ? 11.5f : 12.2f) * stiffness;
            // The tip rests on a slow ±1.5° drift, offset by one radian per ear.
            var tipRest = Mathf.Sin(time * 0.9f + ear) * 1.5f * hearingDamp;
            // The gains are ω²/9.81, so forcing is measured in g. For the base, a steady lift of
            // 9.81 settles at 7 × 0.35 = 2.45° extra pitch.
            var baseGain = baseFreq * baseFreq / 9.81f;
            var tipGain = tipFreq * tipFreq / 9.81f;
            for (var i = 0; i < steps; i++)
            {
                // Damped spring: ω² × (rest - angle) - 2ζω × velocity, plus the acceleration
                // forcing.
                var basePitchForce = baseFreq * baseFreq * (pitch - earBasePitch[ear]) - 2f * baseZeta * baseFreq * earBasePitchVel[ear]
                    + (lift * 7f + surge * 4.5f) * (baseGain * 0.35f);
                var baseRollForce = -baseFreq * baseFreq * earBaseRoll[ear] - 2f * baseZeta * baseFreq * earBaseRollVel[ear]
                    - sway * 6f * (baseGain * 0.35f);
                earBasePitchVel[ear] += basePitchForce * subStep;
                // Velocity is updated before position (semi-implicit Euler). Each angle is clamped
                // to its range after every substep.
                earBasePitch[ear] = Mathf.Clamp(earBasePitch[ear] + earBasePitchVel[ear] * subStep, -28f, 60f);
                earBaseRollVel[ear] += baseRollForce * subStep;
                earBaseRoll[ear] = Mathf.Clamp(earBaseRoll[ear] + earBaseRollVel[ear] * subStep, -22f, 22f);
                // The tip trails the base
                var tipPitchForce = tipFreq * tipFreq * (tipRest - earTipPitch[ear]) - 2f * tipZeta * tipFreq * earTipPitchVel[ear]
                    + (lift * 19f + surge * 8.5f) * (tipGain * 0.35f) - basePitchForce * 0.22f;
                // The tip also receives 22% to 24% of the base force with the opposite sign, which
                // makes it trail the base.
                var tipRollForce = -tipFreq * tipFreq * earTipRoll[ear] - 2f * tipZeta * tipFreq * earTipRollVel[ear]
                    - sway * 15f * (tipGain * 0.35f) - baseRollForce * 0.24f;
                earTipPitchVel[ear] += tipPitchForce * subStep;
                earTipPitch[ear] = Mathf.Clamp(earTipPitch[ear] + earTipPitchVel[ear] * subStep, -38f, 42f);
                earTipRollVel[ear] += tipRollForce * subStep;
                earTipRoll[ear] = Mathf.Clamp(earTipRoll[ear] + earTipRollVel[ear] * subStep, -25f, 25f);
            }
            // Pitch turns about the head's right axis and roll about head forward, applied on top
            // of the current ear rotation.
            earBase[ear].rotation = Quaternion.AngleAxis(earBasePitch[ear], earAxis)
                                    * Quaternion.AngleAxis(earBaseRoll[ear], headForward) * earBase[ear].rotation;
            earTip[ear].rotation = Quaternion.AngleAxis(earTipPitch[ear], earAxis)
                                   * Quaternion.AngleAxis(earTipRoll[ear], headForward) * earTip[ear].rotation;
            // Rare brief outward flick
            var flick = Mathf.Max(0f, Mathf.Sin(time * 0.53f + ear * 2.1f) - 0.96f) * 25f * 40f;
            // The sine exceeds 0.96 only briefly each cycle, peaking at 0.04 × 1000 = 40, then
            // capped at 18°. The two ears flick in mirrored directions.
            earBase[ear].rotation = Quaternion.AngleAxis(Mathf.Min(flick, 18f) * sign, head.up) * earBase[ear].rotation;
        }
        // Tail runs after the ears, so the ears' tucking term uses the previous frame's value.
        Tail(state, dt, speed, eye);
        // Jaw and tongue follow panting, yawns and stretches
        var breath = Breath;
        // The jaw goes from -8° when closed to JawPanting plus a ±3° breath at full pant. Mouth
        // can hold it open to at least 26°.
        var jawAngle = Mathf.Lerp(-8f, JawPanting + 3f * breath, panting);
        jawAngle = Mathf.Max(jawAngle, 26f * Mouth);
        // A yawn or stretch opens the jaw toward 40°, lifts the head 12° and turns the ears 25°,
        // all scaled by the envelope. The stretch envelope starts later and is shortened by 1.2.
        if (state.action == DogAction.Yawn || state.action == DogAction.Stretch)
        {
            var open = state.action == DogAction.Yawn
                ? Envelope(state.actionTime, state.actionLength, MassCentreFromHips, PantVolumeOpening)
                : PantVolumeOpening * Envelope(state.actionTime - MassCentreFromHips, state.actionLength - 1.2f, 0.5f, MassCentreFromHips);
            jawAngle = Mathf.Lerp(jawAngle, 40f, open);
            head.rotation = Quaternion.AngleAxis(-12f * open, model.right) * head.rotation;
            for (var side = 0; side < 2; side++)
                earBase[side].rotation = Quaternion.AngleAxis(25f * open, head.TransformDirection(Vector3.right)) * earBase[side].rotation;
        }
        // The jaw is set last, after any yawn override, in one rotation about model.right.
        jaw.rotation = Quaternion.AngleAxis(jawAngle, model.right) * jaw.rotation;
        tongue1.rotation = Quaternion.AngleAxis(panting * 8f, model.right) * tongue1.rotation;
        tongue2.rotation = Quaternion.AngleAxis(panting * 30f, model.right) * tongue2.rotation;
        // The tongue tip is pushed forward and down in world units, scaled with Scale.
        tongue2.position += model.forward * (0.022f * panting * Scale) + Vector3.down * (0.006f * panting * Scale);
    }

    /// <summary>Breathing cycle in [-1, 1], faster while panting.</summary>
    float Breath => Mathf.Sin(breathPhase);

    float breathPhase;

    /// <summary>
    /// Chest swell amplitude is 1.2% at rest, rising to 2.2% at full pant.
    /// </summary>
    void Breathe()
    {
        swell = 1f + (0.012f + 0.01f * panting) * Breath;
        Swell();
    }

    /// <summary>Scales the chest, keeping its children at their own size.</summary>
    void Swell()
    {
        // The chest's scale is uniform, so dividing each listed child by swell exactly cancels the
        // growth for them.
        chest.localScale = Vector3.one * swell;
        foreach (Transform child in chestChildren)
            child.localScale = Vector3.one / swell;
    }

    /// <summary>Samples a clip without losing the chest's breathing scale.</summary>
    void KeepBreath(AnimationClip clip, float clipTime)
    {
        // Sampling a clip rewrites the chest scale, so Swell is reapplied straight after.
        clip.SampleAnimation(clipRoot.gameObject, clipTime);
        Swell();
    }

    /// <summary>Tail: carriage by gait, wag, calm sway, tuck, thumps, and curl when sitting or lying.</summary>
    void Tail(DogState state, float dt, float speed, Vector3? eye)
    {
        // tailChain runs from root to tip, and tailAngle and tailRate are indexed per bone.
        var count = tailChain.Length;
        float Ease(float current, float target, float seconds) => current + (target - current) * (1f - Mathf.Exp(-dt / seconds));
        Vector3 TailMassCentre()
        {
            var sum = Vector3.zero;
            for (var index = 1; index < count; index++) sum += tailChain[index].position;
            // TailMassCentre averages every bone after the root, relative to the root. Its result
            // is only used when count > 1.
            return sum / Mathf.Max(1, count - 1) - tailChain[0].position;
        }
        // An empty chain returns before any tail state is eased.
        if (count == 0) return;

        tucking = Ease(tucking, state.tuck, 0.35f);
        swaying = Ease(swaying, state.sway, 1f);
        thumping = Ease(thumping, state.thump, 0.5f);
        // Wagging runs at 4.2 Hz when idle and slows to 3 Hz at full wag. Repeat keeps both phases
        // in [0, 2π).
        wagPhase = Mathf.Repeat(wagPhase + dt * 2f * Mathf.PI * Mathf.Lerp(4.2f, 3f, wagging), 2f * Mathf.PI);
        swayPhase = Mathf.Repeat(swayPhase + dt * 2f * Mathf.PI * CalmSwayHz, 2f * Mathf.PI);
        // The root sits at position 0 and the other bones span positions 1 to 7 in equal steps.
        // With 7 bones the spacing is 1 (positions 0 to 6); with 4 bones it is 2 (positions 0, 1,
        // 3, 5). weight is this spacing, so fewer bones each carry a larger share.
        var spacing = count > 1 ? 6f / (count - 1) : 1f;
        var tailDirection = -model.forward;
        var gallop = Locomotion.GallopWeight;
        // Trot fades in as GaitSpeed goes from 1.2 to 1.7. Walk takes what trot and gallop leave,
        // and the three shares sum to at most 1.
        var trot = Mathf.Clamp01((Locomotion.GaitSpeed - 1.2f) / 0.5f) * (1f - gallop);
        var walk = Mathf.Clamp01(speed / 0.4f) * (1f - trot - gallop);
        // Lift is a sum of degrees from gait, alertness (unless eyeing), wag and the AI's tail
        // height. Gallop partly cancels the tail-height term.
        var lift = walk * 6f + trot * 20f + gallop * 45f + alert * 8f * (1f - eyeing) + wagging * 6f
                   + tailHigh * 50f * (1f - MassCentreFromHips * gallop);
        // Pelvis-following swing is zero unless Locomotion.WholeBodyMotion is on.
        var swing = (walk * 1.3f + trot * 1f + gallop * 0.5f) * Mathf.Clamp01(speed / 0.3f) * (Locomotion.WholeBodyMotion ? 1f : 0f);
        var pelvisYaw = Locomotion.PelvisYaw * Mathf.Rad2Deg;
        // Turning bends the tail opposite the turn rate, with speed floored at 0.5 and the result
        // clamped to ±28°.
        var turn = Mathf.Clamp(-lastTurnRate * Mathf.Max(speed, 0.5f) * 4f, -28f, 28f);
        var upright = standing;
        lift -= eyeing * 22f * upright;
        swing *= 1f - PantVolumeOpening * eyeing;
        // At full tuck the lift becomes -TuckRootDegrees, and the curl adds TuckCurlDegrees on the
        // middle segments.
        lift = (lift + walk * WalkCarryDegrees + wagging * WagLiftDegrees) * (1f - tucking) - tucking * TuckRootDegrees;
        swing *= 1f - 0.67f * tucking;
        var curl = tucking * TuckCurlDegrees;
        // Wag amplitude grows from 26° toward GreetWagDegrees as wagging rises, and tucking
        // removes it entirely.
        var wag = wagging * Mathf.Lerp(26f, GreetWagDegrees, wagging) * (1f - tucking);
        // Calm sway shows only when all of motion, eyeing, tuck, wag and camera glance are absent.
        var calmSway = swaying * (1f - Mathf.Clamp01(speed / 0.4f)) * (1f - eyeing) * (1f - tucking) * (1f - wagging) * (1f - cameraLook);

        // Thumps on the ground while resting: when glanced at, or in occasional bouts
        var thumpTime = -1f;
        var thumps = 0;
        // Resting while glanced at gives 2 to 6 thumps, timed from the glance start.
        if (standing < 0.5f && cameraLook > 0.5f)
        {
            thumpTime = time - cameraLookSince;
            thumps = 2 + (int)(Hash01(lookBout, 5) * 5f);
        }
        else if (standing < 0.5f && thumping > 0.5f)
        {
            // tailKey shifts each dog's clock and seed, so bouts differ between dogs. A bout fires
            // with chance 0.9 when the watched point is within 5 units.
            var clock = time + tailKey * 1.37f;
            var bout = Mathf.FloorToInt(clock / ThumpBoutSeconds);
            var seed = bout * 131 + tailKey;
            var near = eye is { } watched && (watched - model.position).sqrMagnitude < 25f;
            if (Hash01(seed, 6) < (near ? 0.9f : MassCentreFromHips))
            {
                // Thumps in a bout start 0 to 1.5 s into it.
                thumpTime = clock - bout * ThumpBoutSeconds - 1.5f * Hash01(seed, 7);
                thumps = 2 + (int)(Hash01(seed, 8) * 5f);
            }
        }
        var thumpLift = 0f;
        var thumpSide = 0f;
        // The secondary pose only contributes what the primary pose's weight leaves.
        var sitWeight = (state.pose == DogPose.Sit ? state.poseWeight : 0f)
                        + (state.pose2 == DogPose.Sit ? state.pose2Weight * (1f - state.poseWeight) : 0f);
        // Beats fall every 0.48 s, starting once 0.3 s have passed.
        var beat = thumpTime / 0.48f;
        if (thumpTime > 0.3f && beat < thumps + MassCentreFromHips)
        {
            var fraction = beat - Mathf.Floor(beat);
            // Each beat's lift rises along a quarter sine and then falls along a quarter cosine.
            var rise = fraction < MassCentreFromHips
                ? Mathf.Sin(fraction / MassCentreFromHips * Mathf.PI * 0.5f)
                : Mathf.Cos((fraction - MassCentreFromHips) / 0.4f * Mathf.PI * 0.5f);
            // The sideways sweep runs only during the counted beats, not during the extra fraction
            // after them.
            var sideways = beat < thumps ? Mathf.Sin(fraction * 2f * Mathf.PI) : 0f;
            // Sideways thumps need the dog not upright and not lying flat; this also scales how
            // much of the lift remains.
            var grounded = Mathf.Clamp01(1f - lyingFlat) * (1f - upright);
            thumpLift = 16f * rise * (1f - MassCentreFromHips * grounded);
            thumpSide = ThumpSideDegrees * sideways * grounded;
        }

        // The mass centre is taken before any tail rotation. It is compared afterwards to compute
        // tailShift.
        var massCentre = TailMassCentre();
        var prevHeading = Vector3.zero;
        var prevDirection = Vector3.zero;
        for (var bone = 0; bone < count; bone++)
        {
            var position = bone == 0 ? 0f : 1f + (bone - 1) * spacing;
            var segment = (int)position;
            var weight = bone == 0 ? 1f : spacing;
            var share = position / 6f;
            // Lift is concentrated at the base: the root segment takes all of it, the next two
            // take 0.4 and 0.25, and the rest take none.
            var liftShare = segment switch { 0 => 1f, 1 => 0.4f, 2 => 0.25f, _ => 0f };
            var lean = liftShare * weight;
            // x is the side angle: pelvis swing, a wag wave whose phase lags with position so it
            // travels down the tail, and turn. y is the vertical angle: lift, minus curl on
            // segments 1 to 4. Both are scaled by upright.
            var target = new Vector2(
                (-swing * (0.4f + PantVolumeOpening * share) * pelvisYaw
                 + wag * (MassCentreFromHips + MassCentreFromHips * share) * Mathf.Sin(wagPhase - Mathf.Lerp(0.7f, 0.4f, wagging) * position)
                 + turn * (0.3f + 0.4f * share)) * weight,
                lift * lean - (segment >= 1 && segment <= 4 ? curl * weight : 0f)) * upright;
            target.x += calmSway * CalmSwayDegrees * (segment == 0 ? 1f : 0.35f * weight) * Mathf.Sin(swayPhase - 0.35f * position);
            if (segment < 2)
                target += new Vector2(thumpSide, thumpLift) * (segment == 0 ? 1f : 0.5f * weight);

            // Spring toward the target, softer toward the tip
            var omega = 2f * Mathf.PI * Mathf.Lerp(6f, 3f, share);
            var zeta = 0.65f;
            var steps = Mathf.Max(1, Mathf.CeilToInt(dt * 240f));
            var subStep = dt / steps;
            for (var i = 0; i < steps; i++)
            {
                var acceleration = omega * omega * (target - tailAngle[bone]) - 2f * zeta * omega * tailRate[bone];
                tailRate[bone] += acceleration * subStep;
                tailAngle[bone] += tailRate[bone] * subStep;
            }
            // The limits are ±60° sideways and -30° to 75° vertical, each scaled by the bone's
            // weight.
            tailAngle[bone] = Vector2.Max(new Vector2(-60f, -30f) * weight, Vector2.Min(new Vector2(60f, 75f) * weight, tailAngle[bone]));

            var link = tailChain[bone];
            if (bone == 0 && wagRootTurn != 0f)
                link.rotation = Quaternion.AngleAxis(wagRootTurn, model.up) * link.rotation;
            // Each bone's wag axis is built from the direction to the next bone. The last bone
            // reuses the previous bone's direction.
            if (bone + 1 < count && (tailChain[bone + 1].position - link.position).sqrMagnitude > 1e-8f)
                tailDirection = (tailChain[bone + 1].position - link.position).normalized;
            var wagAxis = Vector3.Cross(tailDirection, model.right);
            // Falls back to model.up when the tail runs parallel to model.right.
            if (wagAxis.sqrMagnitude < 1e-6f) wagAxis = model.up;
            link.rotation = Quaternion.AngleAxis(tailAngle[bone].x, wagAxis.normalized)
                            * Quaternion.AngleAxis(tailAngle[bone].y, model.right) * link.rotation;
            // Sitting swings the root aside by SitTailDegrees.
            if (bone == 0 && sitWeight > 0f)
                link.rotation = Quaternion.AngleAxis(-sitWeight * SitTailDegrees, model.up) * link.rotation;

            // Sitting or lying: lay the tail along the ground, clear of the body
            var shaped = Mathf.Max(sitShaped, lieShaped);
            // Each bone is shaped using the offset to its next bone, so the last bone is never
            // shaped.
            if (shaped > 0.001f && bone + 1 < count)
            {
                var offset = tailChain[bone + 1].position - link.position;
                var length = offset.magnitude;
                if (length > 1e-4f)
                {
                    var flat = Vector3.ProjectOnPlane(offset, Vector3.up);
                    if (flat.sqrMagnitude < 1e-8f) flat = -model.forward;
                    var heading = flat.normalized;
                    // Lying curls the tail to one side. The root slerps partway toward curlSide,
                    // and each later bone turns its heading a fixed step about world up from the
                    // previous bone's. The bend per bone is limited to max(10°, 1.5 × step).
                    if (lieShaped > sitShaped)
                    {
                        var curlSide = (-model.forward * 0.85f + model.right * 0.52f).normalized;
                        if (bone == 0)
                            heading = Vector3.Slerp(heading, curlSide, MassCentreFromHips).normalized;
                        else if (prevHeading.sqrMagnitude > 1e-4f)
                        {
                            var step = LieTailCurl / Mathf.Max(1, count - 2)
                                       * Mathf.Sign(Vector3.SignedAngle(-model.forward, model.right, Vector3.up));
                            heading = Vector3.Slerp(heading, Quaternion.AngleAxis(step, Vector3.up) * prevHeading, 0.75f).normalized;
                            var limit = Mathf.Max(10f, Mathf.Abs(step) * 1.5f);
                            var bend = Vector3.Angle(prevHeading, heading);
                            if (bend > limit) heading = Vector3.Slerp(prevHeading, heading, limit / bend).normalized;
                        }
                    }
                    else if (bone > 0 && prevHeading.sqrMagnitude > 1e-4f)
                    {
                        // Sitting only limits the bend between headings to 10° per bone.
                        var bend = Vector3.Angle(prevHeading, heading);
                        if (bend > 10f) heading = Vector3.Slerp(prevHeading, heading, 10f / bend).normalized;
                    }
                    prevHeading = heading;

                    // fur is how far the bone sits above its probe points, capped at 4% of Size ×
                    // Scale. Clearance is kept at least 2 mm above it.
                    var fur = 0f;
                    if (bone < tailProbes.Length)
                    {
                        var height = link.position.y;
                        var probes = tailProbes[bone];
                        for (var p = 0; p < probes.Length; p++)
                            fur = Mathf.Max(fur, height - probes[p].bone.TransformPoint(probes[p].local).y);
                    }
                    fur = Mathf.Clamp(fur, 0f, 0.04f * Size * Scale);
                    var along = count > 1 ? (float)bone / (count - 1) : 1f;
                    var clearance = Mathf.Max(Mathf.Lerp(SitTailClearance, SitTailTipClearance, along) * Size * Scale, fur + 0.002f);
                    // Height above the ground after clearance sets the drop. Positive height drops
                    // the bone toward the ground; negative height raises it by up to 22% of its
                    // length.
                    var aboveGround = link.position.y - groundY(link.position.x, -link.position.z) - clearance;
                    var withers = (WithersHeight > 0f ? WithersHeight : BridgeWithers) * Scale;
                    var maxDrop = lieShaped > sitShaped ? LieTailDrop : 0.42f;
                    var dropRate = Mathf.Clamp(length / (0.16f * withers), 0.16f, maxDrop);
                    var drop = Mathf.Clamp(aboveGround * dropRate, -0.22f * length, maxDrop * length);
                    // The bone's length is preserved: for length 0.1 and drop 0.06, the horizontal
                    // part is sqrt(0.01 - 0.0036) = 0.08.
                    var direction = (heading * Mathf.Sqrt(Mathf.Max(0f, length * length - drop * drop)) - Vector3.up * drop).normalized;
                    if (bone > 0 && prevDirection.sqrMagnitude > 1e-4f)
                    {
                        // A kink of more than 14° between successive segment directions is clamped
                        // back to 14°.
                        var kink = Vector3.Angle(prevDirection, direction);
                        if (kink > 14f) direction = Vector3.Slerp(prevDirection, direction, 14f / kink).normalized;
                    }
                    prevDirection = direction;
                    // The ground-following rotation blends in with shaping. At full thump lift
                    // (16°) it keeps only 30%, so the thumps stay visible.
                    link.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(offset, direction * length),
                        shaped * (1f - 0.7f * thumpLift / 16f)) * link.rotation;
                }
            }
        }
        var settled = Mathf.Max(sitShaped, lieShaped);
        // tailShift is how far the tail's mass centre moved along model.right, excluding the
        // sitting root yaw. It fades to zero as sit or lie shaping completes.
        tailShift = count > 1
            ? (1f - settled) * Vector3.Dot(Quaternion.AngleAxis(sitWeight * SitTailDegrees, model.up) * TailMassCentre() - massCentre, model.right)
            : 0f;
    }

    /// <summary>Layers the walk and gallop clips by gait weight, in phase with the stride.</summary>
    void GaitClipLayer()
    {
        // Walk and gallop share the moving weight; trot's share plays no clip here.
        var moving = Mathf.Clamp01(Locomotion.Speed / 0.4f);
        var gallop = Locomotion.GallopWeight;
        var trot = Mathf.Clamp01((Locomotion.GaitSpeed - 1.2f) / 0.5f) * (1f - gallop);
        foreach (var (name, weight) in new[] { ("walk", moving * (1f - trot - gallop)), ("gallop", moving * gallop) })
        {
            // Layers under 1% weight are skipped, as are clips missing from gaitClips.
            if (weight < 0.01f || !gaitClips.TryGetValue(name, out var clip)) continue;
            // The clip time comes from the stride phase divided by the entry's third item, plus
            // its second item as an offset. QuadrupedGaits.Fraction of that sum is then scaled by
            // the clip length.
            var clipTime = QuadrupedGaits.Fraction(clip.Item2 + Locomotion.Phase / clip.Item3) * clip.Item1.length;
            Layer(clip.Item1, weight, clipTime);
        }
    }
}
