/*
 * Styles a coach window's paper by adding its class and hooking a shadow painter into the
 * element's generateVisualContent, so the shadow is drawn again with every repaint. DrawShadow
 * strokes six one-pixel rings outward from the element's box, each fainter than the one inside it,
 * with corner radii grown to stay concentric. Rings are left open on sides marked as joined to a
 * neighbour, and the line under a free bottom edge is deepened. OpenRing and RoundedRect trace the
 * two kinds of path.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// The paper the coach window is drawn on: its class, and a
    /// soft shadow drawn around it with Painter2D, ring by ring.
    /// </summary>
    public static class CoachPaper
    {
        /// <summary>The paper's tint and the ink printed on it.</summary>
        public static readonly Color Paper =
            new Color32(247, 239, 226, 255);
        public static readonly Color Ink   =
            new Color32( 90,  66,  72, 255);

        const int ShadowRings = 6;

        /// <summary>The class that styles the coach window's paper.</summary>
        public const string ClassName = "coach-paper";

        /// <summary>The class that says another element is joined
        /// below this one.</summary>
        public const string JoinedBelow = "fr5-acc-above";

        // The shadow's colour.
        static readonly Color Shade = new Color32(107, 74, 58, 255);

        public static void Apply(VisualElement note)
        {
            note.AddToClassList(ClassName);
            note.generateVisualContent +=
                (MeshGenerationContext context) => DrawShadow(context);
        }

        // Six one-pixel rings around the element, fading out from
        // an opacity of 0.1.
        static void DrawShadow(MeshGenerationContext context)
        {
            var element = context.visualElement;
            var rect    = new Rect(0f, 0f,
                element.layout.width, element.layout.height);
            // An element not yet laid out, or of zero size, gets no shadow.
            if (rect.width <= 0f || rect.height <= 0f) return;

            var resolved = element.resolvedStyle;
            var painter  = context.painter2D;
            painter.lineWidth = 1f;

            // The ring is left open on a side joined to another
            // element: only its two sides are drawn when both are.
            bool unjoined = !element.ClassListContains("fr5-acc-joined"),
                 below    = !element.ClassListContains(JoinedBelow);
            // unjoined is false when fr5-acc-joined is present, and below is false when
            // JoinedBelow is. Both true gives closed rings; any other mix goes to OpenRing.
            for (int ring = 1; ring <= ShadowRings; ring++)
            {
                // Opacity 0.1 × step²: rings 1 to 6 get 0.1, about 0.069, 0.044, 0.025, 0.011 and
                // 0.003.
                float step = 1f - (ring - 1f) / ShadowRings;
                painter.strokeColor = new Color(
                    Shade.r, Shade.g, Shade.b, 0.1f * step * step);
                // Outsets of 0.5 to 5.5 centre each one-pixel stroke on a whole pixel outside the
                // box.
                float outset = ring - 0.5f;
                var box = new Rect(rect.x - outset, rect.y - outset,
                    rect.width + 2f * outset, rect.height + 2f * outset);
                // Each radius grows with its outset, so every ring stays concentric with the
                // element's own rounded corners.
                float tl = resolved.borderTopLeftRadius + outset,
                      tr = resolved.borderTopRightRadius + outset,
                      br = resolved.borderBottomRightRadius + outset,
                      bl = resolved.borderBottomLeftRadius + outset;
                if (unjoined && below)
                    RoundedRect(painter, box, tl, tr, br, bl);
                else
                    OpenRing(painter, box, rect, unjoined, below,
                        tl, tr, br, bl);
                painter.Stroke();
            }

            // The darker bottom lines are drawn only when nothing is joined below.
            if (!below) return;

            // Two more lines darken the shadow just below the
            // bottom edge, between its corners.
            for (int line = 0; line < 2; line++)
            {
                painter.strokeColor = new Color(Shade.r, Shade.g, Shade.b,
                    line == 0 ? 0.12f : 0.07f);
                // At 0.5 and 1.5 below the bottom edge, inset past each bottom corner radius and
                // one pixel more, so they stay on the straight edge.
                float y = rect.yMax + 0.5f + line;
                painter.BeginPath();
                painter.MoveTo(new Vector2(
                    rect.xMin + resolved.borderBottomLeftRadius + 1f, y));
                painter.LineTo(new Vector2(
                    rect.xMax - resolved.borderBottomRightRadius - 1f, y));
                painter.Stroke();
            }
        }

        /// <summary>A ring open at the element's bottom (top), open
        /// at its top (bottom), or, with neither, only its two
        /// sides.</summary>
        static void OpenRing(Painter2D p, Rect r, Rect box,
                             bool top, bool bottom,
                             float tl, float tr, float br, float bl)
        {
            // r is the ring's rect and box the element's; open paths end at the element's top or
            // bottom, so the open sides stop level with the element rather than the ring.
            p.BeginPath();
            // With top set, the path climbs the left side, rounds both top corners and comes down
            // the right, leaving the bottom open: the case of an element with JoinedBelow.
            if (top)
            {
                p.MoveTo(new Vector2(r.xMin, box.yMax));
                p.LineTo(new Vector2(r.xMin, r.yMin + tl));
                p.ArcTo(new Vector2(r.xMin, r.yMin),
                    new Vector2(r.xMin + tl, r.yMin), tl);
                p.LineTo(new Vector2(r.xMax - tr, r.yMin));
                p.ArcTo(new Vector2(r.xMax, r.yMin),
                    new Vector2(r.xMax, r.yMin + tr), tr);
                p.LineTo(new Vector2(r.xMax, box.yMax));
            }
            else if (bottom)
            {
                // With only bottom set, the mirror: down both sides and round the bottom corners,
                // leaving the top open, for an element with fr5-acc-joined but not JoinedBelow.
                p.MoveTo(new Vector2(r.xMin, box.yMin));
                p.LineTo(new Vector2(r.xMin, r.yMax - bl));
                p.ArcTo(new Vector2(r.xMin, r.yMax),
                    new Vector2(r.xMin + bl, r.yMax), bl);
                p.LineTo(new Vector2(r.xMax - br, r.yMax));
                p.ArcTo(new Vector2(r.xMax, r.yMax),
                    new Vector2(r.xMax, r.yMax - br), br);
                p.LineTo(new Vector2(r.xMax, box.yMin));
            }
            else
            {
                // Neither set: two separate vertical strokes spanning the element's height, one
                // for each side.
                p.MoveTo(new Vector2(r.xMin, box.yMin));
                p.LineTo(new Vector2(r.xMin, box.yMax));
                p.MoveTo(new Vector2(r.xMax, box.yMin));
                p.LineTo(new Vector2(r.xMax, box.yMax));
            }
        }

        // A closed rounded rectangle, clockwise from the top-left
        // corner.
        static void RoundedRect(Painter2D p, Rect r,
                                float tl, float tr, float br, float bl)
        {
            // Starts just after the top-left arc and ends with it, so ClosePath joins on a
            // straight edge.
            p.BeginPath();
            p.MoveTo(new Vector2(r.xMin + tl, r.yMin));
            p.LineTo(new Vector2(r.xMax - tr, r.yMin));
            p.ArcTo(new Vector2(r.xMax, r.yMin),
                new Vector2(r.xMax, r.yMin + tr), tr);
            p.LineTo(new Vector2(r.xMax, r.yMax - br));
            p.ArcTo(new Vector2(r.xMax, r.yMax),
                new Vector2(r.xMax - br, r.yMax), br);
            p.LineTo(new Vector2(r.xMin + bl, r.yMax));
            p.ArcTo(new Vector2(r.xMin, r.yMax),
                new Vector2(r.xMin, r.yMax - bl), bl);
            p.LineTo(new Vector2(r.xMin, r.yMin + tl));
            p.ArcTo(new Vector2(r.xMin, r.yMin),
                new Vector2(r.xMin + tl, r.yMin), tl);
            p.ClosePath();
        }
    }
}
