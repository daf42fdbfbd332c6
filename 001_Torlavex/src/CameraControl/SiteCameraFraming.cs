/*
 * The site camera's opening view: from the site's framing inputs (the bounds of its cells and the
 * height of its trees), a target on the ground at the middle of the cells, a pitch, and the
 * distance at which the whole of the cells with their trees fits the screen; DistanceUnder keeps
 * a framed camera below a cloud ceiling.
 */
using System;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.CameraControl
{
    public static class SiteCameraFraming
    {
        /// <summary>The opening pitch in radians, the controller's resting one.</summary>
        public const float OpeningPitch = 0.36f;
        /// <summary>How far beyond the opening distance the player may pull back.</summary>
        public const float MaxDistanceFactor = 2.5f;

        public readonly struct Framing
        {
            public readonly Vector3 Target;
            public readonly float Distance, MaxDistance, Pitch, Yaw;
            public Framing(Vector3 target, float distance, float maxDistance, float pitch, float yaw)
            { Target = target; Distance = distance; MaxDistance = maxDistance; Pitch = pitch; Yaw = yaw; }
        }

        /// <summary>
        /// Frames the site's cells: the target is the ground at the middle of cellBounds, and the
        /// distance fits a circle round the bounds, raised by the tree height, in the narrower of
        /// the two view angles. A site without framing inputs is framed at its origin from the
        /// closest distance.
        /// </summary>
        public static Framing Compute(SiteData site, Func<float, float, float> groundY, float aspect, float fieldOfView)
        {
            var inputs = site?.cameraFraming;
            var bounds = inputs?.cellBounds ?? default;
            float x = (bounds.minX + bounds.maxX) * 0.5f, z = (bounds.minZ + bounds.maxZ) * 0.5f;
            var target = new Vector3(x, groundY?.Invoke(x, z) ?? 0f, z);
            float radius = 0.5f * Mathf.Sqrt((bounds.maxX - bounds.minX) * (bounds.maxX - bounds.minX)
                + (bounds.maxZ - bounds.minZ) * (bounds.maxZ - bounds.minZ));
            // The trees stand up towards the camera: their height seen across the view adds to
            // the radius as the pitch's cosine of it.
            radius += Mathf.Max(0f, inputs?.treeHeightMeters ?? 0f) * Mathf.Cos(OpeningPitch);
            float vertical = Mathf.Clamp(fieldOfView, 1f, 179f) * 0.5f * Mathf.Deg2Rad;
            float horizontal = Mathf.Atan(Mathf.Tan(vertical) * (aspect > 0f ? aspect : 16f / 9f));
            float distance = Mathf.Max(SiteCameraController.MinDistance, radius / Mathf.Sin(Mathf.Min(vertical, horizontal)));
            return new Framing(target, distance, distance * MaxDistanceFactor, OpeningPitch, 0f);
        }

        /// <summary>
        /// The distance along a view of this pitch (radians) that keeps the camera below a
        /// ceiling: the given distance when it already does, else the one putting the camera at
        /// the ceiling, never closer than the controller's least distance.
        /// </summary>
        public static float DistanceUnder(float targetY, float distance, float pitch, float ceiling)
        {
            float sin = Mathf.Sin(pitch);
            if (sin <= 0f || targetY + distance * sin <= ceiling) return distance;
            return Mathf.Max(SiteCameraController.MinDistance, (ceiling - targetY) / sin);
        }
    }
}
