/*
 * Models a trunk's cross-section as an unordered list of 2D segments with outward normals, and
 * answers containment, distance, nearest-edge and edge-along-a-bearing queries against it. A
 * BarkRing is filled through Add and then Finish, which computes the centroid and perimeter that
 * Radius, BearingOf, Outer and Toward rely on. Contains and Nearest read only the segment lists.
 * Toward tries Outer's ray hit first and falls back to the corner nearest by bearing.
 * BarkRingBlend queries each of its two rings separately and merges their answers in Blend,
 * interpolating only when the two points lie close together.
 */
namespace Torlavex.Vegetation
{
    /// <summary>
    /// The outline of the bark's cross-section at one height: a closed set
    /// of unordered segments, each with its outward normal.
    /// </summary>
    public sealed class BarkRing
    {
        /// <summary>The segments' start and end points.</summary>
        public readonly System.Collections.Generic.List<UnityEngine.Vector2> From
            = new System.Collections.Generic.List<UnityEngine.Vector2>();
        /// <summary>
        /// Index i of From, To and Normals together describes segment i, so the three lists must
        /// always stay the same length and in step.
        /// </summary>
        public readonly System.Collections.Generic.List<UnityEngine.Vector2> To
            = new System.Collections.Generic.List<UnityEngine.Vector2>();
        /// <summary>
        /// Outward normal of each segment, so a point that lands on a
        /// segment already knows which way is out.
        /// </summary>
        public readonly System.Collections.Generic.List<UnityEngine.Vector3> Normals
            = new System.Collections.Generic.List<UnityEngine.Vector3>();

        /// <summary>
        /// Length-weighted centroid of the outline's segments.
        /// </summary>
        public UnityEngine.Vector2 Middle;

        /// <summary>
        /// Length around.
        /// </summary>
        public float Perimeter;

        /// <summary>
        /// Length around / 2π: the radius of a circle with the same perimeter.
        /// </summary>
        public float Radius { get { return Perimeter / (2f * UnityEngine.Mathf.PI); } }

        /// <summary>
        /// Not read by any method of this class.
        /// </summary>
        public float Y;
        /// <summary>
        /// Counts segments, not distinct corners: a corner shared by two segments appears once in
        /// To and once in From.
        /// </summary>
        public int Count { get { return From.Count; } }

        /// <summary>
        /// An open outline contains no point.
        /// </summary>
        public bool Open;

        /// <summary>
        /// Appends to all three lists at once, which keeps them index-aligned. Adding to the public
        /// lists directly can break that. Call Finish after the last Add, or Middle and Perimeter
        /// stay stale.
        /// </summary>
        internal void Add(UnityEngine.Vector2 a, UnityEngine.Vector2 b,
            UnityEngine.Vector3 normal)
        {
            From.Add(a); To.Add(b); Normals.Add(normal);
        }

        /// <summary>
        /// Weights each segment's midpoint by its length. For a square of side 2 centred on the
        /// origin, the four segments each have n = 2, so Perimeter = 8, Middle = (0,0) and Radius =
        /// 8 / 2π ≈ 1.27.
        /// </summary>
        internal void Finish()
        {
            UnityEngine.Vector2 sum = UnityEngine.Vector2.zero;
            float length = 0f;
            for (int i = 0; i < From.Count; i++)
            {
                float n = (To[i] - From[i]).magnitude;
                sum += (From[i] + To[i]) * 0.5f * n;
                length += n;
            }
            Perimeter = length;
            // If every segment has zero length, the division would be by zero, so Middle falls
            // back to the first start point, or to the origin for an empty ring.
            Middle = length > 0f
                ? sum / length
                : (From.Count > 0 ? From[0] : UnityEngine.Vector2.zero);
        }

        /// <summary>
        /// Inside the silhouette, by the even-odd rule.
        /// </summary>
        public bool Contains(UnityEngine.Vector2 p)
        {
            // Open is checked first, so an open ring reports false whatever its segments are.
            if (Open)
            {
                return false;
            }
            bool inside = false;
            for (int i = 0; i < From.Count; i++)
            {
                UnityEngine.Vector2 a = From[i];
                UnityEngine.Vector2 b = To[i];
                // Casts a ray toward +x and flips the flag at each crossing. The half-open test
                // counts a shared corner once, and it is never true for a horizontal segment, so
                // b.y - a.y cannot be zero in the division.
                if ((a.y > p.y) != (b.y > p.y)
                    && a.x + (p.y - a.y) / (b.y - a.y) * (b.x - a.x) > p.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Distance from the silhouette; zero when the point is inside it.
        /// </summary>
        public float Distance(UnityEngine.Vector2 p)
        {
            // On an empty ring, Contains is false and Nearest returns p itself, so the distance
            // comes out as zero.
            return Contains(p) ? 0f : (Nearest(p, out _, out _) - p).magnitude;
        }

        /// <summary>Nearest point on the outline, its normal, and which piece.</summary>
        public UnityEngine.Vector2 Nearest(UnityEngine.Vector2 p,
            out UnityEngine.Vector3 normal, out int piece)
        {
            // These defaults are returned unchanged when the ring has no segments: the point
            // itself, a zero normal and piece -1.
            normal = UnityEngine.Vector3.zero;
            piece = -1;
            float best = float.PositiveInfinity;
            UnityEngine.Vector2 on = p;
            for (int i = 0; i < From.Count; i++)
            {
                UnityEngine.Vector2 a = From[i];
                UnityEngine.Vector2 ab = To[i] - a;
                float lenSq = ab.sqrMagnitude;
                // Projects p onto the segment and clamps t to [0,1], so q is the closest point on
                // the segment itself rather than on its infinite line. A zero-length segment uses
                // its start point.
                float t = lenSq > 1e-12f
                    ? UnityEngine.Mathf.Clamp01(
                        UnityEngine.Vector2.Dot(p - a, ab) / lenSq)
                    : 0f;
                UnityEngine.Vector2 q = a + ab * t;
                float d = (q - p).sqrMagnitude;
                // Only a strictly smaller squared distance replaces the best one, so on ties the
                // earliest segment wins.
                if (!(d >= best))
                {
                    best = d;
                    on = q;
                    piece = i;
                }
            }
            if (piece >= 0)
            {
                // The normal is the whole segment's normal, even when the nearest point is a
                // shared corner.
                normal = Normals[piece];
            }
            return on;
        }

        /// <summary>
        /// The farthest point where the ray from the centroid along the
        /// bearing meets the outline, and that segment's outward normal.
        /// Every segment is tested, because that is what "outer" means.
        /// </summary>
        public bool Outer(float bearing, out UnityEngine.Vector2 point, out UnityEngine.Vector3 normal)
        {
            // If no segment is hit, point stays at Middle and normal stays zero. Toward relies on
            // this starting point.
            point = Middle;
            normal = UnityEngine.Vector3.zero;
            UnityEngine.Vector2 dir = new UnityEngine.Vector2(
                UnityEngine.Mathf.Cos(bearing), UnityEngine.Mathf.Sin(bearing));
            float dist = -1f;
            for (int i = 0; i < From.Count; i++)
            {
                UnityEngine.Vector2 p = From[i];
                UnityEngine.Vector2 q = To[i] - p;
                // Cross of dir and q: zero only when the segment runs the way
                // the bearing does, in which case it has no edge to offer.
                float denom = dir.x * q.y - dir.y * q.x;
                if (UnityEngine.Mathf.Abs(denom) < 1e-12f)
                {
                    continue;
                }
                UnityEngine.Vector2 pc = p - Middle;
                // Solves Middle + dir·t = From[i] + q·u with 2D cross products. For example, with
                // Middle at the origin, bearing 0 and a segment from (2,-1) to (2,1): denom = 2, t
                // = 2 and u = 0.5, giving the hit (2,0).
                float t = (pc.x * q.y - pc.y * q.x) / denom;
                float u = (pc.x * dir.y - pc.y * dir.x) / denom;
                // The hit must lie ahead of the centroid (t ≥ 0) and within the segment. A small
                // tolerance on u keeps hits exactly at a corner.
                if (t < 0f || u < -1e-5f || u > 1f + 1e-5f)
                {
                    continue;
                }
                // The outer tip. Ties keep the first.
                if (!(t <= dist))
                {
                    dist = t;
                    normal = Normals[i];
                }
            }
            // dist starts at -1, so it stays negative only when no segment was hit.
            if (dist < 0f)
            {
                return false;
            }
            point = Middle + dir * dist;
            return true;
        }

        /// <summary>
        /// The outline seen from a bearing. When no segment meets the ray,
        /// falls back to the corner whose bearing is nearest to it, taking
        /// the one farther from the centroid when two are equally near.
        /// </summary>
        public bool Toward(float bearing, out UnityEngine.Vector2 point,
            out UnityEngine.Vector3 normal)
        {
            // On failure, Outer has left point at Middle, and the corner search below compares
            // distances against it.
            if (Outer(bearing, out point, out normal))
            {
                return true;
            }
            // Nothing in the outline sits in this direction, so the edge to
            // stand on is the corner nearest the way it is facing — and with
            // two equally far off, whichever lies farther from the centroid.
            float best = float.PositiveInfinity;
            for (int i = 0; i < From.Count; i++)
            {
                for (int c = 0; c < 2; c++)
                {
                    UnityEngine.Vector2 q = c == 0 ? From[i] : To[i];
                    // DeltaAngle works in degrees and gives the signed shortest turn, so gap lies
                    // in [0,180] regardless of how many full turns bearing carries.
                    float gap = UnityEngine.Mathf.Abs(UnityEngine.Mathf.DeltaAngle(
                        bearing * UnityEngine.Mathf.Rad2Deg,
                        BearingOf(q) * UnityEngine.Mathf.Rad2Deg));
                    // Corners more than 1e-4 degrees worse than the best so far are skipped.
                    // Within that band, a corner replaces the best only if it lies strictly
                    // farther from Middle.
                    if (gap > best + 1e-4f)
                    {
                        continue;
                    }
                    if (gap > best - 1e-4f
                        && (q - Middle).sqrMagnitude
                            <= (point - Middle).sqrMagnitude)
                    {
                        continue;
                    }
                    best = gap;
                    point = q;
                    // A corner shared by two segments takes the normal of the first segment that
                    // offered it, because the second copy is no farther and is skipped.
                    normal = Normals[i];
                }
            }
            // Returns true for any non-empty ring, even when only the corner fallback found the
            // point.
            return From.Count > 0;
        }

        /// <summary>Which way this point lies, seen from the centroid.</summary>
        public float BearingOf(UnityEngine.Vector2 p)
        {
            return UnityEngine.Mathf.Atan2(p.y - Middle.y, p.x - Middle.x);
        }
    }

    /// <summary>
    /// Two bark rings at neighbouring heights, interpolated by a share
    /// between them.
    /// </summary>
    public readonly struct BarkRingBlend
    {
        /// <summary>
        /// The closeness threshold in Blend.
        /// </summary>
        public const float Apart = 0.03f;
        public const float Other = 0.01f;

        public readonly BarkRing Low, High;
        public readonly float Share;

        public BarkRingBlend(BarkRing low, BarkRing high, float share)
        {
            Low = low;
            High = high;
            Share = share;
        }

        /// <summary>
        /// The rings' radii interpolated by the share; a missing ring
        /// leaves the other's.
        /// </summary>
        public float Radius
        {
            get
            {
                // At least one ring must be non-null, because when both are missing High is
                // dereferenced. Unity's Lerp clamps Share to [0,1].
                return Low == null ? High.Radius
                    : High == null ? Low.Radius
                    : UnityEngine.Mathf.Lerp(Low.Radius, High.Radius, Share);
            }
        }

        /// <summary>
        /// Which way this point lies, seen from the blend's own centroid.
        /// </summary>
        public float BearingOf(UnityEngine.Vector2 p)
        {
            // Blends the centroids with the same share, so the bearing is measured from a centre
            // lying between the two rings' centroids.
            UnityEngine.Vector2 ctr = Low == null ? High.Middle
                : High == null ? Low.Middle
                : UnityEngine.Vector2.Lerp(Low.Middle, High.Middle, Share);
            return UnityEngine.Mathf.Atan2(p.y - ctr.y, p.x - ctr.x);
        }

        /// <summary>
        /// The nearest point on the blended contour and its normal.
        /// </summary>
        public UnityEngine.Vector2 Nearest(UnityEngine.Vector2 p,
            out UnityEngine.Vector3 normal)
        {
            // A missing ring has no points, so the answer is the other one's.
            UnityEngine.Vector2 low = default, high = default;
            UnityEngine.Vector3 lowNormal = default, highNormal = default;
            int _;
            // Each ring searches on its own, and the segment index is not needed here.
            if (Low != null) low = Low.Nearest(p, out lowNormal, out _);
            if (High != null) high = High.Nearest(p, out highNormal, out _);
            return Blend(Low != null, low, lowNormal, High != null, high,
                highNormal, out normal);
        }

        /// <summary>
        /// The blended outer edge seen from a point's bearing turned by the
        /// given angle, and its normal.
        /// </summary>
        public bool Outer(UnityEngine.Vector2 from, float radians,
            out UnityEngine.Vector2 point, out UnityEngine.Vector3 normal)
        {
            UnityEngine.Vector2 low = default, high = default;
            UnityEngine.Vector3 lowNormal = default, highNormal = default;
            // Each ring measures the bearing of from from its own centroid before adding the turn,
            // so the two rays can start from different centres.
            bool hasLow = Low != null
                && Low.Outer(Low.BearingOf(from) + radians, out low,
                    out lowNormal);
            bool hasHigh = High != null
                && High.Outer(High.BearingOf(from) + radians, out high,
                    out highNormal);
            point = Blend(hasLow, low, lowNormal, hasHigh, high,
                highNormal, out normal);
            // When neither ring is hit, point and normal come back as zero values from Blend's
            // high side, and false is returned.
            return hasLow || hasHigh;
        }

        private UnityEngine.Vector2 Blend(bool hasLow,
            UnityEngine.Vector2 low, UnityEngine.Vector3 lowNormal,
            bool hasHigh, UnityEngine.Vector2 high, UnityEngine.Vector3 highNormal,
            out UnityEngine.Vector3 normal)
        {
            // Interpolate only where the two contours' points lie close together.
            if (hasLow && hasHigh && (high - low).sqrMagnitude <= Apart * Apart)
            {
                // Unity's Lerp clamps Share. Example: low (1,0), high (1.02,0) and Share 0.25 are
                // 0.02 apart, within 0.03, so the result is (1.005,0).
                normal = UnityEngine.Vector3.Lerp(lowNormal, highNormal, Share).normalized;
                return UnityEngine.Vector2.Lerp(low, high, Share);
            }
            // A missing ring always yields the other ring's answer. With both present but farther
            // apart than 0.03, Share below 0.5 picks the low ring and 0.5 or more picks the high
            // ring.
            bool lowSide = hasLow && (!hasHigh || Share < 0.5f);
            // Otherwise take the nearer ring's point and normal outright.
            normal = lowSide ? lowNormal : highNormal;
            return lowSide ? low : high;
        }
    }
}
