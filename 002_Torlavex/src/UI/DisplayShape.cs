/*
 * Describes a display's outline and answers how deep its rounded corner cuts in at a given
 * distance from either edge. Both lookups walk the Corner samples in pairs and interpolate
 * linearly between the two that bracket the distance. Anything at or past the corner's reach
 * counts as zero depth.
 */
using UnityEngine;

namespace Torlavex.UI
{
    /// A display's physical outline: its size, rounded corner, notch and island.
    ///
    /// Corner[i] is { reach from the top edge, reach from the side edge } for the i-th
    /// sample, ordered from the horizontal edge to the vertical edge.
    public sealed class DisplayShape
    {
        public readonly float Width;
        public readonly float Height;
        public readonly Vector2[] Corner;
        public readonly Vector2[] Notch;
        public readonly Rect Island;
        public readonly string Source;

        public DisplayShape(float width, float height, Vector2[] corner, Vector2[] notch, Rect island, string source)
        {
            Width = width;
            Height = height;
            // The array is stored as passed, not copied, so later changes the caller makes to it
            // show through here.
            Corner = corner;
            Notch = notch;
            Island = island;
            Source = source;
        }

        /// How far the corner bulges inward from the top edge, at its flat part.
        public float ReachTop => Corner.Length > 0 ? Corner[0].x : 0f;

        /// How far the corner bulges inward from the side edge, at its flat part.
        public float ReachSide => Corner.Length > 0 ? Corner[Corner.Length - 1].y : 0f;

        /// Whether a camera housing (a notch) cuts into the top edge.
        public bool HasHousing => Notch != null && Notch.Length > 0;

        /// How deep the housing reaches down, this far along the top edge; zero
        /// outside it. Notch[i] is { distance along the top edge, depth }, in order.
        public float HousingDepth(float along)
        {
            if (!HasHousing || along <= Notch[0].x || along >= Notch[Notch.Length - 1].x)
                return 0f;
            for (int i = 1; i < Notch.Length; i++)
            {
                Vector2 before = Notch[i - 1], after = Notch[i];
                if (along <= after.x)
                    return after.x - before.x > 1e-6f
                        ? Mathf.Lerp(before.y, after.y, (along - before.x) / (after.x - before.x))
                        : after.y;
            }
            return 0f;
        }

        /// How far the corner reaches in, this many pixels from the side edge.
        public float CornerDepth(float fromSide)
        {
            // Samples start at the top edge, so x shrinks along the array: Corner[0].x is the
            // widest reach, and anything at or beyond it lies outside the corner.
            if (Corner.Length == 0 || fromSide >= ReachTop)
                return 0f;
            if (fromSide <= 0f)
                return ReachSide;
            for (int i = 1; i < Corner.Length; i++)
            {
                Vector2 upper = Corner[i - 1], lower = Corner[i];
                // Example: with samples (10,0) then (0,10) and fromSide 4, the fraction is
                // (10−4)/10 = 0.6, giving a depth of 6.
                if (fromSide <= upper.x && fromSide >= lower.x)
                    return upper.x - lower.x > 1e-6f
                        ? Mathf.Lerp(upper.y, lower.y, (upper.x - fromSide) / (upper.x - lower.x))
                        : lower.y;
            }
            return 0f;
        }

        /// How far the corner reaches in, this many pixels from the top edge.
        public float SideDepth(float fromTop)
        {
            if (Corner.Length == 0 || fromTop >= ReachSide)
                return 0f;
            if (fromTop <= 0f)
                return ReachTop;
            for (int i = 1; i < Corner.Length; i++)
            {
                Vector2 lower = Corner[i - 1], upper = Corner[i];
                // This mirrors CornerDepth with y growing along the array; a pair with equal y
                // returns the earlier sample's x.
                if (fromTop >= lower.y && fromTop <= upper.y)
                    return upper.y - lower.y > 1e-6f
                        ? Mathf.Lerp(lower.x, upper.x, (fromTop - lower.y) / (upper.y - lower.y))
                        : lower.x;
            }
            return 0f;
        }
    }
}
