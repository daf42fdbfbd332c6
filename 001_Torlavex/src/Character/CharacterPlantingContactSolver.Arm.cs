/*
 * The arm solve the planting phases share: one wrist is moved toward its target by a weight, kept
 * outside the clothing capsules and, with a tool in the hand, lifted so the tool tip keeps its
 * clearance above the soil; the shoulder-elbow-wrist chain is then solved with SolveTwoBone around
 * a smoothed elbow pole, and the hand turned toward the target rotation by the same weight.
 */
using System;
using UnityEngine;

namespace Torlavex.Character
{
    public sealed partial class CharacterPlantingContactSolver
    {
        /// <summary>
        /// Seconds for the elbow pole to ease most of the way to a new direction.
        /// </summary>
        private const float PoleTau = 0.08f;

        /// <param name="isLeft">Which arm.</param>
        /// <param name="wristTarget">Where the wrist should go, in world space.</param>
        /// <param name="handRot">The hand's target world rotation.</param>
        /// <param name="weight">0 keeps the animated arm, 1 reaches the target fully.</param>
        /// <param name="wristClearRadius">Probe radius kept between the wrist and the clothing.</param>
        /// <param name="trowelW">Weight of the tool-tip soil clearance; 0 or less without a tool.</param>
        /// <param name="wristToTip">World offset from the wrist to the tool tip at the target pose.</param>
        /// <param name="groundHeight">Soil height at (x, z); null falls back to floorY.</param>
        /// <param name="tipClearance">Height the tip keeps above the soil; negative turns the check off.</param>
        /// <param name="floorY">Soil height used without groundHeight.</param>
        private void SolveArmWithClothingClearance(bool isLeft, Vector3 wristTarget, Quaternion handRot, float weight,
            Vector3 charFwd, Vector3 charRight, float wristClearRadius, float dt, float trowelW, Vector3 wristToTip,
            Func<float, float, float> groundHeight, float tipClearance, float floorY)
        {
            var upper = isLeft ? leftArm : rightArm;
            var lower = isLeft ? leftForeArm : rightForeArm;
            var hand = isLeft ? leftHand : rightHand;
            var w = Mathf.Clamp01(weight);
            if (upper == null || lower == null || hand == null || w <= 0f) return;

            var outSide = isLeft ? -charRight : charRight;
            var animHandRot = hand.rotation;
            var wrist = Vector3.Lerp(hand.position, wristTarget, w);
            wrist = PushPointOutsideClothingCapsules(wrist, wristClearRadius, charFwd, outSide, false);

            // The tip rides with the wrist, so any shortfall below the soil plus clearance lifts
            // the wrist by that much, scaled by the tool weight.
            if (trowelW > 0f && tipClearance >= 0f)
            {
                var tip = wrist + wristToTip;
                var soil = groundHeight != null ? groundHeight(tip.x, tip.z) : floorY;
                var shortfall = soil + tipClearance - tip.y;
                if (shortfall > 0f) wrist.y += shortfall * Mathf.Clamp01(trowelW);
            }

            // The elbow points down, out to its own side and a little back, eased so it does not
            // flip between frames.
            var poleTarget = (Vector3.down + outSide * 0.6f - charFwd * 0.35f).normalized;
            ref var pole = ref isLeft ? ref smoothedLeftPole : ref smoothedRightPole;
            if (pole.sqrMagnitude < 1e-6f || dt <= 0.0001f) pole = poleTarget;
            else pole = Vector3.Slerp(pole, poleTarget, 1f - Mathf.Exp(-dt / PoleTau)).normalized;

            SolveTwoBone(upper, lower, hand, wrist, pole,
                isLeft ? leftUpperLen : rightUpperLen, isLeft ? leftLowerLen : rightLowerLen);
            hand.rotation = Quaternion.Slerp(animHandRot, handRot, w);
        }
    }
}
