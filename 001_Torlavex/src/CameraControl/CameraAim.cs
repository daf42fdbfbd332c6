/*
 * Angle helpers shared by the site's camera views, working in degrees: a view direction converted
 * to yaw and pitch, pitch and field-of-view clamps, a zoom by tangent ratio, and a smootherstep
 * ease.
 */
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>Camera angle sums shared by the site's camera views.</summary>
    public static class CameraAim
    {
        public static Quaternion Rotation(float yaw, float pitch)
        {
            // The pitch is negated because Unity tilts the view down for a positive x angle.
            return Quaternion.Euler(-pitch, yaw, 0f);
        }

        // Yaw in [0, 360) and pitch, both in degrees, of a view direction.
        public static (float yaw, float pitch) FromForward(Vector3 forward)
        {
            forward.Normalize();
            // Atan2(x, z) measures yaw from +z towards +x.
            var yaw = Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f);
            var pitch = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            return (yaw, pitch);
        }

        public static float ClampPitch(float pitch)
        {
            // Pitch is held between -80° and 85°.
            return Mathf.Clamp(pitch, -80f, 85f);
        }

        public static float ClampFov(float fov)
        {
            return Mathf.Clamp(fov, 10f, 90f);
        }

        // The field of view whose half-angle tangent is the given one's times ratio.
        public static float Zoomed(float fov, float ratio)
        {
            // A zero, negative or NaN ratio leaves the view unzoomed.
            if (!(ratio > 0f)) return ClampFov(fov);
            var tan = Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * ratio;
            // For example, 60° with ratio 0.5 gives a half-tangent of 0.289, so about 32°.
            return ClampFov(2f * Mathf.Atan(tan) * Mathf.Rad2Deg);
        }

        // Smootherstep.
        public static float Ease(float u)
        {
            u = Mathf.Clamp01(u);
            // 6u⁵ - 15u⁴ + 10u³; u = 0.25 gives about 0.104.
            return u * u * u * (u * (u * 6f - 15f) + 10f);
        }
    }
}
