/*
 * Holds the placement arithmetic that surfaces share. The safe area is a root rect less margins,
 * and boxes and popups are kept within it, while the scale helpers choose sizes that fit a given
 * room. Everything here is pure math on rects and sizes except KeepInside. KeepInside computes a
 * shift in world space and writes it into an element's inline left and top.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>The shared rules of surface placement. One module so that no surface
    /// invents its own margin, attach point or repair rule.</summary>
    public static class SurfaceLayout
    {
        /// <summary>The accepted margin on a device whose pointer hovers: a surface
        /// may reach the safe area's edge, no closer.</summary>
        public const float DesktopMargin = 8f;

        /// <summary>Moves a surface the minimum distance that puts it wholly inside
        /// <paramref name="area"/>, by writing its left and top inset and releasing
        /// its right and bottom, and reports whether it moved.
        ///
        /// A move of less than half a pixel on both axes is left alone. Returns false
        /// where there is nothing to measure.</summary>
        public static bool KeepInside(VisualElement element, Rect area)
        {
            // Detached or hidden elements are skipped. worldBound is measured, so the area must be
            // given in the same world coordinates.
            if (element?.parent == null || element.ClassListContains("hidden")) return false;
            Rect box = element.worldBound;
            // An area with no width, which Area returns when the margins exceed the root, leaves
            // nothing to fit into.
            if (box.width <= 0 || area.width <= 0) return false;
            Rect moved = Inside(box, area);
            (float dx, float dy, Rect laidOut) = (moved.x - box.x, moved.y - box.y,
                element.layout);
            // Shifts under half a pixel on both axes are ignored, so repeated calls do not keep
            // nudging the element over rounding.
            if (Mathf.Abs(dx) < 0.5f && Mathf.Abs(dy) < 0.5f) return false;
            // A layout that has not happened is NaN, and NaN + a shove is NaN.
            if (float.IsNaN(laidOut.x) || float.IsNaN(laidOut.y)) return false;
            // Right and bottom are released so they do not compete with the new left and top. The
            // world-space shift is added to layout, which is in the parent's space. For example, a
            // box at world x −12 against an area starting at 0 gives dx 12, so a layout x of 40
            // becomes a left of 52.
            element.style.right = element.style.bottom = StyleKeyword.Null;
            element.style.left = laidOut.xMin + dx;
            element.style.top  = laidOut.yMin + dy;
            return true;
        }

        /// <summary>Where a box moves to have nothing cut off by
        /// <paramref name="area"/>. A box larger than the area keeps its leading edge
        /// inside.</summary>
        public static Rect Inside(Rect box, Rect area)
        {
            // For an area from 0 to 100, a box from 90 to 130 gives max(−90, −30) = −30 and moves
            // to 60..100. A box from −10 to 140 is wider than the area, so its left edge is pulled
            // to 0. A box from 0 to 150 stays where it is.
            float x = box.xMin < area.xMin ? area.xMin - box.xMin
                : box.xMax > area.xMax ? Mathf.Max(area.xMin - box.xMin, area.xMax - box.xMax) : 0f;
            float y = box.yMin < area.yMin ? area.yMin - box.yMin
                : box.yMax > area.yMax ? Mathf.Max(area.yMin - box.yMin, area.yMax - box.yMax) : 0f;
            // The distance moved, not a new edge: it applies to whatever the box's
            // edges are, which is what keeps it meaning the same thing across calls.
            return new Rect(box.x + x, box.y + y, box.width, box.height);
        }

        /// <summary>Where a window of <paramref name="size"/>, opened from
        /// <paramref name="from"/>, must sit to end up inside <paramref name="area"/>.
        ///
        /// An over-large window pins to the top-left of the area.</summary>
        public static Vector2 PopUpAt(Vector2 size, Rect area, Rect from)
        {
            // Negative sizes count as zero.
            float width  = size.x > 0 ? size.x : 0;
            float height = size.y > 0 ? size.y : 0;
            // Below the button while it fits, above it when that fits, and otherwise
            // on whichever side has more room (below on a tie).
            float top = from.yMax + height <= area.yMax ? from.yMax
                : from.yMin - height >= area.yMin ? from.yMin - height
                : area.yMax - from.yMax >= from.yMin - area.yMin ? from.yMax
                : from.yMin - height;
            // On each axis the position is first pulled back so the far edge fits, then the Max
            // keeps the near edge inside. Because Max is applied last, an over-large window pins
            // to the area's top-left.
            return new Vector2(
                Mathf.Max(area.xMin, Mathf.Min(from.xMin, area.xMax - width)),
                Mathf.Max(area.yMin, Mathf.Min(top, area.yMax - height)));
        }

        /// <summary>The largest scale, at most <paramref name="most"/>, at which
        /// something of the given width and height fits the room.</summary>
        public static float FitScale(float most, float width, float roomWidth,
            float height, float roomHeight)
        {
            float fit = most;
            // A width or height of zero or less leaves that axis unconstrained, and negative room
            // counts as zero, which gives a scale of 0. For example, most 1, width 200 in room 150
            // and height 50 in room 100 give min(1, 0.75, 2) = 0.75.
            if (width > 0) fit = Mathf.Min(fit, Mathf.Max(0, roomWidth) / width);
            if (height > 0) fit = Mathf.Min(fit, Mathf.Max(0, roomHeight) / height);
            return fit;
        }

        /// <summary>Two things that stand beside each other share one row: at their
        /// own scales when their ask of the row fits, and otherwise each gets a share
        /// of the row in proportion. A width of 0 means "not measured yet" and leaves
        /// both at what they want.</summary>
        public static (float left, float right) ShareRow(float wantLeft, float left,
            float wantRight, float right, float room)
        {
            if (left <= 0 || right <= 0) return (wantLeft, wantRight);
            room = Mathf.Max(0, room);
            if (wantLeft * left + wantRight * right <= room) return (wantLeft, wantRight);
            // The even scale is the one at which both sides together exactly fill the room.
            float scale = room / (left + right);
            // A side that asks less than the even scale keeps its ask, and the other takes what is
            // left, capped at its own ask. For left and right of 100 each and room 120, asks of
            // 0.5 and 1 give 0.6 as the even scale and return (0.5, 0.7).
            if (wantLeft <= scale) return (wantLeft, Mathf.Min(wantRight, (room - wantLeft * left) / right));
            if (wantRight <= scale) return (Mathf.Min(wantLeft, (room - wantRight * right) / left), wantRight);
            // Both sides ask more than the even share, so each gets it: asks of 1 and 1 in that
            // same room return (0.6, 0.6).
            return (scale, scale);
        }

        /// <summary>The safe area as a rect: <paramref name="root"/> less the
        /// surface's accepted margin on each side.</summary>
        public static Rect Area(Rect root, float left, float top, float right, float bottom) =>
            Rect.MinMaxRect(root.xMin + left, root.yMin + top, root.xMax - right, root.yMax - bottom);
    }
}
