/*
 * Measures how close two cows stand by treating each as a capsule on the ground plane. Capsule
 * turns a cow's transform into a segment along its facing plus a radius, both scaled by the cow's
 * Y scale. Gap subtracts the two radii from the segment-to-segment distance that SegmentDistance
 * computes with PointDistance.
 */
using System;
using Torlavex.Play;
using UnityEngine;




namespace Torlavex.Live
{
    /// <summary>
    /// THE COW'S FOOTPRINT, AS GEOMETRY — the capsule a cow occupies, in ground
    /// coordinates, and the gap between two such capsules.
    /// </summary>
    public static class CowBody
    {
        public const float Spacing = 3f;
        public const float Reach = 1.49f;

        /// Half-width of a cow across (local X), and half-length nose to tail.
        public const float Side = 0.63f;
        public const float HalfLength = 0.86f;

        /// <summary>
        /// The shortest distance between two cows' CAPSULES (the segment each, widened
        /// by its radius), in ground units — negative when they overlap.
        /// </summary>
        /// <remarks>
        /// Both capsules are segments in XZ ground space, so their separation is
        /// unaffected by the height each cow stands at.
        /// </remarks>
        public static float Gap(Transform a, Transform b)
        {
            // Example: two unscaled cows side by side, facing the same way with centres 2 apart,
            // have segment distance 2, so Gap = 2 − 0.63 − 0.63 = 0.74.
            var (a0, a1, aRadius) = Capsule(a);
            var (b0, b1, bRadius) = Capsule(b);
            return SegmentDistance(a0, a1, b0, b1) - aRadius - bRadius;
        }

        /// <summary>
        /// One cow's own capsule: its length axis in XZ, both ends <see cref="HalfLength"/>
        /// from its centre, <see cref="Side"/> as its radius — all scaled by the cow's own scale.
        /// </summary>
        private static (Vector2 A, Vector2 B, float Radius) Capsule(Transform cow)
        {
            // A mirrored scale negates; the absolute value keeps the footprint on either hand.
            var scale = Mathf.Abs(cow.localScale.y);
            // Height is dropped here, so a cow standing higher or lower than another does not
            // change the gap.
            var center = new Vector2(cow.position.x, cow.position.z);

            // The body's length axis projected onto the ground, falling back to +Y when it
            // points straight up or down.
            var forward = new Vector2(cow.forward.x, cow.forward.z);
            // The fallback Vector2.up is ground +Z. A cow facing straight up or down still gets a
            // segment 2 × HalfLength × scale long (1.72 at scale 1).
            forward = forward.sqrMagnitude > 1e-8f ? forward.normalized : Vector2.up;
            return (center - forward * HalfLength * scale, center + forward * HalfLength * scale, Side * scale);
        }

        /// <summary>The shortest distance between two segments, standard segment-segment
        /// closest-point: zero at a crossing proper, else the nearer of the two endpoints'
        /// distance to the other segment.</summary>
        public static float SegmentDistance(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1)
        {
            // A real crossing proper — each segment's endpoints strictly straddling the
            // other's line, whatever its own orientation — is zero distance; every other
            // case (parallel, or endpoints only just touching) falls straight through to
            // the four endpoint distances below, which already cover "just touching".
            static float Cross(Vector2 o, Vector2 p, Vector2 q) =>
                (p.x - o.x) * (q.y - o.y) - (p.y - o.y) * (q.x - o.x);
            var d1 = Cross(b0, b1, a0);
            var d2 = Cross(b0, b1, a1);
            var d3 = Cross(a0, a1, b0);
            var d4 = Cross(a0, a1, b1);
            // The four cross products must straddle zero pairwise. A zero from an endpoint lying
            // on the other line fails the strict test and is handled by the endpoint distances.
            if ((d1 > 0f) != (d2 > 0f) && (d3 > 0f) != (d4 > 0f)) return 0f;

            // When the segments do not cross, the closest pair always includes an endpoint of one
            // segment, so the minimum of these four point-to-segment distances is exact.
            return Mathf.Min(
                Mathf.Min(PointDistance(a0, b0, b1), PointDistance(a1, b0, b1)),
                Mathf.Min(PointDistance(b0, a0, a1), PointDistance(b1, a0, a1)));
        }

        private static float PointDistance(Vector2 p, Vector2 s0, Vector2 s1)
        {
            // The closest point is found by projecting p onto the segment and clamping to its
            // ends. A zero-length segment uses s0, so the result is the distance to that point.
            var direction = s1 - s0;
            var t = direction.sqrMagnitude > 0f
                ? Mathf.Clamp01(Vector2.Dot(p - s0, direction) / direction.sqrMagnitude) : 0f;
            return (p - (s0 + direction * t)).magnitude;
        }
    }
}
