/*
 * Turns the site's charted canopies into ellipsoid crowns standing on the ground and tests whether
 * a straight sight line passes through any of them. Hides makes the test exact by scaling height
 * until the crown is a sphere. HiddenBy and Hidden apply it to one point or to many. Seat
 * describes a viewing spot, and NearScore ranks spots for the player's feet and heading, infinity
 * meaning the spot cannot be taken.
 */
using System;
using System.Collections.Generic;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// Line-of-sight tests against the charted tree crowns, each treated as an ellipsoid.
    /// </summary>
    public static class CrownSight
    {
        /// <summary>
        /// The charted canopies as crowns: the mapped ones minus the removed set, and the context ones.
        /// </summary>
        public static List<Crown> Crowns(SiteData site, ICollection<string> removed,
            Func<float, float, float> groundY)
        {
            var crowns = new List<Crown>();
            // Context canopies ignore the removed set; only mapped canopies can be taken out.
            void take(List<SiteData.MappedCanopy> canopies, bool mapped)
            {
                if (canopies == null) return;
                foreach (var canopy in canopies)
                {
                    // Canopies under LowestTree metres never become crowns, so they never block a
                    // view.
                    if (canopy == null || canopy.heightMeters < LowestTree) continue; // shrub rule
                    if (mapped && removed != null && removed.Contains(canopy.id)) continue;
                    var foot = SiteFrame.ToUnity(canopy.x, groundY(canopy.x, canopy.z), canopy.z);
                    // The recorded diameter is halved into the horizontal radius.
                    crowns.Add(Crown.Of(canopy.id, foot, canopy.heightMeters, canopy.crownDiameterMeters / 2f));
                }
            }
            take(site?.mappedCanopies, true);
            take(site?.contextCanopies, false);
            return crowns;
        }

        public readonly struct Crown
        {
            public readonly string Id;
            public readonly Vector3 Middle;
            public readonly float Across, Down;

            public Crown(string id, Vector3 middle, float across, float down)
            {
                Id = id; Middle = middle; Across = across; Down = down;
            }

            /// <summary>
            /// The crown over its own foot: horizontal radius as recorded, vertical half-depth at most
            /// four tenths of the height, its middle that half-depth below the top.
            /// </summary>
            public static Crown Of(string id, Vector3 foot, float height, float radius)
            {
                var h = Mathf.Max(height, 0.01f);
                var r = Mathf.Max(radius, 0.01f);
                // Example: height 10 and radius 3 give half-depth 3 and a middle 7 up; height 5
                // and radius 3 give half-depth 2 and a middle 3 up.
                var down = Mathf.Min(r, 0.4f * h);
                return new Crown(id, foot + Vector3.up * (h - down), r, down);
            }
        }

        public const float LowestTree = 2f;

        public const float Margin = 0.5f;

        /// <summary>
        /// Whether the straight segment from the eye to the point passes through the crown,
        /// grown by the margin.
        /// </summary>
        public static bool Hides(in Crown crown, Vector3 eye, Vector3 point, float margin = 0)
        {
            var across = crown.Across + margin;
            var down = Mathf.Max(crown.Down + margin, 0.01f);
            var stretch = across / down; // squash to a sphere both axes can measure alike
            var from = eye - crown.Middle;
            var to = point - crown.Middle;
            // Only y is scaled, so the crown becomes a sphere of radius across about the origin;
            // across 3 and down 1.5 give a stretch of 2.
            from.y *= stretch;
            to.y *= stretch;
            var span = to - from;
            var span2 = span.sqrMagnitude;
            // Parameter of the segment point nearest the crown's middle, clamped to the segment.
            // When eye and point coincide only the eye is tested.
            var t = span2 > 1e-6f ? Mathf.Clamp01(-Vector3.Dot(from, span) / span2) : 0;
            // A strict comparison, so a line grazing the grown surface counts as clear.
            return (from + span * t).sqrMagnitude < across * across;
        }

        /// <summary>
        /// The first crown on a point's line from the eye, or null.
        /// </summary>
        public static Crown? HiddenBy(Vector3 eye, Vector3 point, IReadOnlyList<Crown> crowns, float margin = 0)
        {
            // Returns the first hiding crown in list order, not the one nearest the eye.
            if (crowns != null) foreach (var crown in crowns)
                if (Hides(crown, eye, point, margin)) return crown;
            return null;
        }

        /// <summary>How many of the points are hidden from the eye.</summary>
        public static int Hidden(Vector3 eye, IReadOnlyList<Vector3> points, IReadOnlyList<Crown> crowns, float margin = 0)
        {
            var hidden = 0;
            // With no crowns nothing is hidden, and the points are not even read.
            if (crowns == null || crowns.Count == 0) return 0;
            foreach (var point in points) if (HiddenBy(eye, point, crowns, margin) != null) hidden++;
            return hidden;
        }
    }

    /// <summary>
    /// A place the player can view from: the eye, an optional fixed facing, and the stance on the
    /// ground, a segment with a radius.
    /// </summary>
    public sealed class Seat
    {
        public string Id;
        public Vector3 Eye;
        public float? Yaw;                 // null: the camera's facing is its own (a pan)
        public Vector3 FootFrom, FootTo;   // the stance
        public float FootRadius;

        public const float EyeAboveSeat = 0.7f;

        /// <summary>How far beyond the stance the feet may stand and still take the seat.</summary>
        public const float GroundReach = 4.5f;

        public const float FrontMarginDegrees = 10f;

        /// <summary>
        /// How far the player's feet may stand above or below the seat's feet before the seat stops
        /// holding.
        /// </summary>
        public const float MaxRise = 1.5f;

        /// <summary>The eye stands this far above the player's own feet.</summary>
        private const float EyeOverFeet = 1.15f;

        /// <summary>
        /// Half the horizontal field of view for the given vertical field and aspect, plus the front
        /// margin.
        /// </summary>
        public static float FrontDegrees(float verticalFovDegrees, float aspect) =>
            Mathf.Atan(Mathf.Tan(verticalFovDegrees * 0.5f * Mathf.Deg2Rad) * Mathf.Max(0.1f, aspect))
                * Mathf.Rad2Deg + FrontMarginDegrees;

        /// <summary>
        /// The compass bearing of a direction on the ground plane: 0 faces +Z, 90 faces +X.
        /// </summary>
        public static float Heading(Vector3 direction) =>
            Mathf.Repeat(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, 360f);

        /// <summary>
        /// The point of the stance segment nearest to the feet, measured on the ground plane.
        /// </summary>
        public Vector3 NearestMiddle(Vector3 feet)
        {
            // The projection ignores height, but the returned point interpolates FootFrom and
            // FootTo in all three axes; a zero-length stance returns FootFrom.
            var delta = new Vector2(FootTo.x - FootFrom.x, FootTo.z - FootFrom.z);
            var length2 = delta.sqrMagnitude;
            var t = length2 < 1e-8f ? 0f : Mathf.Clamp01(Vector2.Dot(
                new Vector2(feet.x - FootFrom.x, feet.z - FootFrom.z), delta) / length2);
            return Vector3.Lerp(FootFrom, FootTo, t);
        }

        /// <summary>
        /// How far the feet stand beyond the stance on the ground plane, 0 where they are within it.
        /// </summary>
        public float GroundGap(Vector3 feet)
        {
            var middle = NearestMiddle(feet);
            var gap = middle - feet;
            // Height is dropped so only the ground-plane distance counts against the radius.
            gap.y = 0;
            return Mathf.Max(0f, gap.magnitude - FootRadius);
        }

        /// <summary>
        /// A score, smaller for a better match, for taking this seat from where the feet stand and
        /// the camera faces; infinity where the feet are at the wrong height, out of reach, or facing
        /// away from the stance.
        /// </summary>
        public float NearScore(Vector3 feet, float heading, float frontDegrees)
        {
            // The seat's feet height is taken as its eye height minus EyeOverFeet, and must lie
            // within MaxRise of the player's feet.
            if (Mathf.Abs(Eye.y - EyeOverFeet - feet.y) > MaxRise) return float.PositiveInfinity;
            var middle = NearestMiddle(feet);
            var toward = new Vector2(middle.x - feet.x, middle.z - feet.z);
            var gap = Mathf.Max(0f, toward.magnitude - FootRadius);
            if (gap > GroundReach) return float.PositiveInfinity;
            // Facing is checked only when the feet stand outside the stance: the direction to the
            // stance must lie within frontDegrees of the heading.
            if (gap > 0f && Mathf.Abs(Mathf.DeltaAngle(Heading(new Vector3(toward.x, 0f, toward.y)), heading)) > frontDegrees)
                return float.PositiveInfinity;
            var eyeDistance = new Vector2(Eye.x - feet.x, Eye.z - feet.z).magnitude;
            // The gap dominates, eye distance breaks near ties and yaw difference breaks the rest:
            // gap 1, eye 3 m away and 20° off give 1 + 0.03 + 0.002 = 1.032.
            return gap + eyeDistance * 0.01f
                + (Yaw.HasValue ? Mathf.Abs(Mathf.DeltaAngle(Yaw.Value, heading)) * 0.0001f : 0f);
        }
    }
}
