/*
 * The one-hand placement CharacterLabPropRig uses for every prop but the scythe: a tool held in the
 * right hand along the fingers, or a pot, bowl or basket carried upright in the left. The spec's
 * offset places the grip from the palm, its tip-check or bottom point is kept above the soil, and
 * with EnhancedGripAndPendulumEnabled the prop lags the wrist's acceleration on a damped spring
 * about its grip (the wrist-drag lag ResetPendulum clears).
 */
using System;
using UnityEngine;

namespace Torlavex.Character
{
    public sealed partial class CharacterToolProp
    {
        /// <summary>Degrees of lag per m/s² of grip acceleration, and the most the lag may reach.</summary>
        private const float PendulumDegPerAccel = 1.6f;
        private const float PendulumMaxDeg = 14f;
        /// <summary>Spring stiffness and damping of the lag (per second squared and per second).</summary>
        private const float PendulumStiffness = 90f;
        private const float PendulumDamping = 11f;
        /// <summary>A hanging basket swings fully; held props only by this share.</summary>
        private const float HeldPendulumShare = 0.35f;
        /// <summary>The most a tool is pitched up about its grip to keep its tip off the soil.</summary>
        private const float MaxTipLiftDeg = 35f;

        /// <summary>
        /// Places a single-hand prop from the frame's hands: RightHandTool along the right hand's
        /// fingers, LeftHandUpright resting upright on the left palm, LeftHandBasket hanging upright
        /// from the left hand by its grip. Records the check point's clearance in the Last*
        /// properties as the other placements do.
        /// </summary>
        public void UpdateSingleHandPose(in CharacterPropSpec spec, in CharacterHandFrame hand,
            Func<float, float, float> groundHeight)
        {
            if (instance == null || !visible)
            {
                return;
            }

            bool tool = spec.Mode == CharacterPropAttachMode.RightHandTool;
            bool basket = spec.Mode == CharacterPropAttachMode.LeftHandBasket;
            float scale = spec.BaseScale * Mathf.Clamp(hand.RigHeightScale > 0f ? hand.RigHeightScale : 1f, 0.86f, 1.14f);
            Vector3 forward = Unit(hand.CharacterForward, Vector3.forward);
            Vector3 right = Unit(hand.CharacterRight, Vector3.Cross(Vector3.up, forward));

            Vector3 palm;
            Quaternion rot;
            if (tool)
            {
                // The blade runs along the fingers with the thumb side up: with the palm facing
                // left and the fingers forward, up is world up.
                palm = hand.RightPalm;
                Vector3 finger = Unit(hand.RightFingerDir, forward);
                Vector3 inward = Unit(hand.RightPalmInward, -right);
                Vector3 up = Vector3.Cross(inward, finger);
                rot = Quaternion.LookRotation(finger, up.sqrMagnitude > 1e-6f ? up : Vector3.up);
            }
            else
            {
                palm = hand.LeftPalm;
                Vector3 flat = Vector3.ProjectOnPlane(forward, Vector3.up);
                rot = Quaternion.LookRotation(flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward, Vector3.up);
            }

            rootTransform.localScale = Vector3.one * scale;
            Vector3 grip = palm + rot * (spec.LocalOffset * scale);
            // A tool is held by its right grip, a basket hangs from its left grip, and a pot or
            // bowl sits on the palm by its bottom.
            Vector3 root = tool ? grip - rot * (gripRightLocal * scale)
                : basket ? grip - rot * (gripLeftLocal * scale)
                : grip - rot * (new Vector3(0f, spec.LocalBottomY, 0f) * scale);

            // Wrist-drag lag about the grip.
            float dt = hand.DeltaTime;
            if (EnhancedGripAndPendulumEnabled && dt > 1e-5f)
            {
                Vector3 vel = hasPrevGripPos ? (grip - prevGripPos) / dt : Vector3.zero;
                Vector3 accel = hasPrevGripPos ? (vel - prevGripVel) / dt : Vector3.zero;
                float share = basket ? 1f : HeldPendulumShare;
                float fwdTarget = Mathf.Clamp(-Vector3.Dot(accel, forward) * PendulumDegPerAccel, -PendulumMaxDeg, PendulumMaxDeg) * share;
                float rightTarget = Mathf.Clamp(Vector3.Dot(accel, right) * PendulumDegPerAccel, -PendulumMaxDeg, PendulumMaxDeg) * share;
                pendFwdVel += (PendulumStiffness * (fwdTarget - pendFwdDeg) - PendulumDamping * pendFwdVel) * dt;
                pendRightVel += (PendulumStiffness * (rightTarget - pendRightDeg) - PendulumDamping * pendRightVel) * dt;
                pendFwdDeg = Mathf.Clamp(pendFwdDeg + pendFwdVel * dt, -PendulumMaxDeg, PendulumMaxDeg);
                pendRightDeg = Mathf.Clamp(pendRightDeg + pendRightVel * dt, -PendulumMaxDeg, PendulumMaxDeg);
                prevGripPos = grip;
                prevGripVel = vel;
                hasPrevGripPos = true;
            }
            else if (!EnhancedGripAndPendulumEnabled)
            {
                ResetPendulum();
            }
            Quaternion lag = Quaternion.AngleAxis(pendFwdDeg, right) * Quaternion.AngleAxis(pendRightDeg, forward);
            root = grip + lag * (root - grip);
            rot = lag * rot;
            LastPendulumTiltDeg = Mathf.Sqrt(pendFwdDeg * pendFwdDeg + pendRightDeg * pendRightDeg);

            // The check point is the tool's tip check, or the carried prop's bottom.
            Vector3 checkLocal = tool ? spec.LocalTipCheck : new Vector3(0f, spec.LocalBottomY, 0f);
            Vector3 check = root + rot * (checkLocal * scale);
            float ground = groundHeight != null ? groundHeight(check.x, check.z) : 0f;
            float clearance = check.y - ground;
            if (ContactPolishEnabled && clearance < spec.MinGroundClearance)
            {
                float shortfall = spec.MinGroundClearance - clearance;
                if (tool)
                {
                    // The tool stays in the hand: it pitches up about its grip until the tip clears.
                    Vector3 lever = check - grip;
                    float reach = Mathf.Max(0.01f, new Vector2(lever.x, lever.z).magnitude);
                    float deg = Mathf.Min(MaxTipLiftDeg, Mathf.Asin(Mathf.Clamp01(shortfall / reach)) * Mathf.Rad2Deg);
                    Vector3 axis = Vector3.Cross(lever, Vector3.up);
                    if (axis.sqrMagnitude > 1e-8f)
                    {
                        Quaternion lift = Quaternion.AngleAxis(deg, axis.normalized);
                        root = grip + lift * (root - grip);
                        rot = lift * rot;
                        check = root + rot * (checkLocal * scale);
                        clearance = check.y - (groundHeight != null ? groundHeight(check.x, check.z) : 0f);
                    }
                }
                else
                {
                    root.y += shortfall;
                    clearance += shortfall;
                }
            }

            rootTransform.SetPositionAndRotation(root, rot);
            LastLowerNibWorld = grip;
            LastUpperNibWorld = grip;
            LastBladeClearanceMeters = clearance;
            LastPotAvoidYawDeg = 0f;
            LastPotBladeClearanceMeters = 1f;
        }

        private static Vector3 Unit(Vector3 v, Vector3 fallback)
        {
            return v.sqrMagnitude > 1e-8f ? v.normalized : fallback.normalized;
        }
    }
}
