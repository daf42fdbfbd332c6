/*
 * Draws three ornament shapes (a rising tab, a hanging tab and a side close tab), plus a filled
 * triangle, onto full-size, click-through elements that repaint whenever the palette, their own
 * custom style or their brightness changes. Each factory hands the private constructor a draw
 * delegate that generates the shape's path geometry from the content rect. The tab delegates pass
 * their outline as a path callback to DrawLit, which either strokes it in the element's own
 * outline colour or fills it twice from palette tokens to leave a lit lip. Outline and mark
 * colours are read from custom style properties and dimmed by GlassLevel before painting.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// Frame-5's vector ornament, drawn with the <see cref="Painter2D"/> that the runtime
    /// rasterises <b>straight into the frame</b>.
    ///
    /// <para>Nothing here mints a drawn-colour state. The fill descends from a
    /// <see cref="UiPalette"/> token and the line it bears from the element's own
    /// custom style, which is how a fresh faction's tokens descend into a list without
    /// this file paying attention.</para>
    /// </summary>
    public sealed class Frame5Shape : VisualElement
    {
        /// <summary>
        /// Only the factories below call this, and each supplies the geometry as the draw delegate.
        /// The element ignores picking, so pointer events reach whatever lies beneath, and it is
        /// stretched absolutely over its parent.
        /// </summary>
        Frame5Shape(string name, Action<Frame5Shape, Painter2D, Rect> draw)
        {
            this.name     = name;
            this.draw     = draw;
            pickingMode   = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left    = style.top = style.right = style.bottom = 0;
            // Drawn is set before the delegate runs, so it becomes true even when a zero-sized
            // rect makes the delegate return early.
            generateVisualContent += context =>
            {
                Drawn = true;
                this.draw(this, context.painter2D, contentRect);
            };

            // Subscribing only while attached means a detached shape stops repainting on theme
            // changes and is not kept alive by the static event.
            RegisterCallback<AttachToPanelEvent>(a =>
                UiPalette.Changed += MarkDirtyRepaint);
            RegisterCallback<DetachFromPanelEvent>(a =>
                UiPalette.Changed -= MarkDirtyRepaint);

            RegisterCallback<CustomStyleResolvedEvent>(ReadTrialColours);
        }

        /// <summary>
        /// Called with this element, the painter and contentRect on every repaint.
        /// </summary>
        readonly System.Action<Frame5Shape, Painter2D, Rect> draw;

        /// <summary>
        /// Stroke width used only when an outline colour is set; LitEdge is the downward offset of
        /// the inner fill that leaves the lit lip visible.
        /// </summary>
        const float OutlineWidth = 1.5f;
        public const float AssignSlant = 0.55f;
        public const float LitEdge = 1.25f;
        public const float Fillet = 4f;

        public string FillToken = "card-accent-soft";
        public string LitToken = "card-accent-lit";
        public string MarkToken = "disc-fill";

        /// <summary>
        /// Brightness scale applied to the element's own outline and mark colours;
        /// 1 paints them at full strength.
        /// </summary>
        public float GlassLevel
        {
            get => glassLevel;
            set
            {
                // The repaint is skipped when the element has no outline or mark of its own,
                // because token colours never pass through AtLevel.
                if (Mathf.Approximately(glassLevel, value))
                    return;
                glassLevel = value;
                if (outline is not null || mark is not null) MarkDirtyRepaint();
            }
        }
        float glassLevel = 1f;

        /// <summary>
        /// Scales RGB and keeps alpha, so level 0.5 turns (1, 0.8, 0.6, 1) into (0.5, 0.4, 0.3, 1).
        /// </summary>
        Color AtLevel(Color colour) =>
            new Color(colour.r * glassLevel, colour.g * glassLevel, colour.b * glassLevel, colour.a);

        static readonly CustomStyleProperty<Color> OutlineProperty =
            new CustomStyleProperty<Color>("--shape-outline");
        static readonly CustomStyleProperty<Color> MarkProperty =
            new CustomStyleProperty<Color>("--shape-mark");

        Color? outline;
        Color? mark;

        void ReadTrialColours(CustomStyleResolvedEvent e)
        {
            // A property missing from the resolved style yields null, so removing it from the
            // stylesheet falls back to the token colours.
            Color? o = e.customStyle.TryGetValue(OutlineProperty, out Color onColour) ? onColour : null;
            Color? m = e.customStyle.TryGetValue(MarkProperty, out Color dialColour) ? dialColour : null;
            // Unchanged values skip the repaint.
            if (o == outline && m == mark) return;
            outline = o;
            mark    = m;
            MarkDirtyRepaint();
        }

        /// <summary>
        /// <c>--shape-outline</c>, when the element carries one; otherwise the
        /// <see cref="LitEdge"/> lip of the token fill beneath, which every unpainted
        /// surface keeps as its drawn colour state.
        /// </summary>
        static void DrawLit(Frame5Shape shape, Painter2D p, Action<float> path)
        {
            // With an outline colour the path is stroked once at offset 0 and no token fill is
            // drawn.
            if (shape.outline is Color line)
            {
                p.strokeColor = shape.AtLevel(line);
                p.lineWidth   = OutlineWidth;
                p.lineJoin    = LineJoin.Round;
                p.BeginPath();
                path(0f);
                p.ClosePath();
                p.Stroke();
                return;
            }
            // The first fill covers the whole shape in the lit token; the second is the same path
            // pushed down by LitEdge in the fill token, so only a 1.25-unit band along the upper
            // edges keeps the lit colour.
            p.fillColor = UiPalette.Color(shape.LitToken);
            p.BeginPath();
            path(0f);
            p.ClosePath();
            p.Fill();
            p.fillColor = UiPalette.Color(shape.FillToken);
            p.BeginPath();
            path(LitEdge);
            p.ClosePath();
            p.Fill();
        }

        //---------- the assignment tab ----------

        /// <summary>Swatch / ready tray crown — the list's own corner.</summary>
        public const float ListCorner = 14f;

        public static Frame5Shape AssignTab(bool overLeft = false, bool overRight = false) =>
            new Frame5Shape("frame5-assign-shape", (shape, p, r) =>
            {
                // Written as negated comparisons so NaN sizes are rejected as well as zero and
                // negative ones.
                if (!(r.width > 0f) || !(r.height > 0f)) return;
                // For a rect 20 high: slant 11, radius min(9, 6.67) = 6.67 and foot min(4, 4) = 4.
                float slant  = r.height * AssignSlant;
                float radius = Mathf.Min(9f, r.height / 3f);
                float foot   = Mathf.Min(4f, r.height / 5f);
                DrawLit(shape, p, dy =>
                {
                    // top is the rect's bottom edge, where the tab stands, and end lies one unit
                    // below it so the closed shape overlaps what sits underneath.
                    float top = r.yMax + dy, end = top + 1f;
                    Vector2 sw = new Vector2(r.xMin + slant, r.yMin + dy);
                    Vector2 se = new Vector2(r.xMax - slant, r.yMin + dy);
                    if (shape.overLeft)
                    {
                        p.MoveTo(new Vector2(r.xMin, end));
                        p.LineTo(new Vector2(r.xMin, top));
                    }
                    else
                    {
                        // Without overLeft the base flares 2·foot outside the rect and curves into
                        // the slanted side with a foot-radius arc.
                        p.MoveTo(new Vector2(r.xMin - 2f * foot, end));
                        p.LineTo(new Vector2(r.xMin - 2f * foot, top));
                        p.ArcTo(new Vector2(r.xMin, top), sw, foot);
                    }
                    // These two arcs round the top corners where the slanted sides meet the tab's
                    // upper edge.
                    p.ArcTo(sw, se, radius);
                    p.ArcTo(se, new Vector2(r.xMax, top), radius);
                    if (shape.OverRight)
                    {
                        p.LineTo(new Vector2(r.xMax, top));
                        p.LineTo(new Vector2(r.xMax, end));
                    }
                    else
                    {
                        p.ArcTo(new Vector2(r.xMax, top),
                                new Vector2(r.xMax + 2f * foot, top), foot);
                        p.LineTo(new Vector2(r.xMax + 2f * foot, top));
                        p.LineTo(new Vector2(r.xMax + 2f * foot, end));
                    }
                });
            })
            {
                // overLeft has no public setter, so only this initializer sets it.
                overLeft  = overLeft,
                OverRight = overRight,
            };

        /// <summary>
        /// True → the right flank ends square at the frame's edge instead of
        /// opening into a foot. Default false.
        /// </summary>
        public bool OverRight
        {
            get => overRight;
            set
            {
                if (overRight == value) return;
                overRight = value;
                MarkDirtyRepaint();
            }
        }
        bool overLeft, overRight;

        public const int CloseMarksMost = 3;

        /// <summary>
        /// side is pointing turned 90°. For pointing (1, 0) in a 20×20 rect at the origin: the tip
        /// is at (20, 10) and the base corners are at (0, 20) and (0, 0).
        /// </summary>
        public static Frame5Shape Triangle(Vector2 pointing) =>
            new Frame5Shape("frame5-triangle", (shape, p, r) =>
            {
                if (!(r.width > 0f) || !(r.height > 0f)) return;
                Vector2 c = r.center;
                float radius = Mathf.Min(r.width, r.height) / 2f;
                Vector2 side = new Vector2(-pointing.y, pointing.x);
                // The element's own mark colour, dimmed, takes precedence over the MarkToken fill.
                p.fillColor = shape.mark is { } m ? shape.AtLevel(m) : UiPalette.Color(shape.MarkToken);
                p.BeginPath();
                p.MoveTo(c + pointing * radius);
                p.LineTo(c - pointing * radius + side * radius);
                p.LineTo(c - pointing * radius - side * radius);
                p.ClosePath();
                p.Fill();
            });

        //---------- the hanging tab ----------

        public static Frame5Shape HangingTab() =>
            new Frame5Shape("frame5-hanging-shape", (shape, p, r) =>
            {
                if (!(r.width > 0f) || !(r.height > 0f)) return;
                // A mirror of the assignment tab: it hangs from the rect's top edge down to its
                // bottom. The slant is 0.3 of the height, and end sits one unit above the top
                // edge.
                float slant  = r.height * 0.3f;
                float radius = Mathf.Min(10f, r.height / 3f);
                float foot   = Mathf.Min(4f, r.height / 5f);
                DrawLit(shape, p, dy =>
                {
                    float frame = r.yMin + dy, end = frame - 1f;
                    p.MoveTo(new Vector2(r.xMin - 2f * foot, end));
                    p.LineTo(new Vector2(r.xMin - 2f * foot, frame));
                    Vector2 sw = new Vector2(r.xMin + slant, r.yMax + dy);
                    Vector2 se = new Vector2(r.xMax - slant, r.yMax + dy);
                    p.ArcTo(new Vector2(r.xMin, frame), sw, foot);
                    p.ArcTo(sw, se, radius);
                    p.ArcTo(se, new Vector2(r.xMax, frame), radius);
                    p.ArcTo(new Vector2(r.xMax, frame),
                            new Vector2(r.xMax + 2f * foot, frame), foot);
                    p.LineTo(new Vector2(r.xMax + 2f * foot, frame));
                    p.LineTo(new Vector2(r.xMax + 2f * foot, end));
                });
            });

        /// <summary>How many marks the close tab's last paint drew.</summary>
        public int Marks { get; private set; }

        /// <summary>True once the paint callback has run.</summary>
        public bool Drawn { get; private set; }

        //---------- the close tab ----------

        public static float CloseTabTop(Rect r) => r.yMin + ListCorner + 4f;

        /// <summary>
        /// Returns the mark width (42% of the rect width), mark height (80% of that width) and the
        /// spacing between marks, which is never under 6.
        /// </summary>
        static (float width, float height, float ring) CloseMarkSize(Rect r)
        {
            float width = r.width * 0.42f;
            return (width, width * 0.8f, Mathf.Max(6f, r.width * 0.16f));
        }

        /// <summary>How many marks stack under the tab's top, at most
        /// <see cref="CloseMarksMost"/>; 0 → no marks, rim still draws.</summary>
        public static int CloseMarksFit(Rect r)
        {
            if (!(r.width > 0f) || !(r.height > 0f)) return 0;
            float top = CloseTabTop(r);
            if (r.yMax - top <= 0f) return 0;
            // Must match outerFoot in CloseTab. The stack has to end at least 2 units above the
            // point where the rim turns diagonal.
            float outerFoot = r.yMax - Mathf.Min(r.width, (r.yMax - top) / 2f);
            var (_, marking, ring) = CloseMarkSize(r);
            int fit = 0;
            // For a 30×200 rect at y 0: top 18, outerFoot 170, mark height 10.08, spacing 6. Marks
            // end at 34.08, 50.16 and 66.24, so 3 fit before the cap stops the loop. With a height
            // of 40, outerFoot is 29, and the first mark's end of 34.08 is past 27, so 0 fit.
            while (fit < CloseMarksMost &&
                   top + ring + fit * (marking + ring) + marking <= outerFoot - 2f)
                fit++;
            return fit;
        }

        public static Frame5Shape CloseTab() =>
            new Frame5Shape("frame5-close-shape", (shape, p, r) =>
            {
                // Reset first so an early return reports no marks.
                shape.Marks = 0;
                if (!(r.width > 0f) || !(r.height > 0f)) return;
                float top = CloseTabTop(r);
                if (r.yMax - top <= 0f) return;
                float capInset = Mathf.Min(r.width, (r.yMax - top) / 2f);
                float outerFoot = r.yMax - capInset;
                float radius = Mathf.Min(8f, r.width / 3f);
                DrawLit(shape, p, dy =>
                {
                    // The rim starts one unit past the right edge and turns a 4-radius corner at
                    // top. It then rounds the top-left corner, runs down the left side to
                    // outerFoot and closes diagonally to just beyond the bottom-right corner.
                    p.MoveTo(new Vector2(r.xMax + 1f, top - 4f + dy));
                    p.LineTo(new Vector2(r.xMax, top - 4f + dy));
                    p.ArcTo(new Vector2(r.xMax, top + dy),
                            new Vector2(r.xMin, top + dy), 4f);
                    p.ArcTo(new Vector2(r.xMin, top + dy),
                            new Vector2(r.xMin, outerFoot + dy), radius);
                    p.LineTo(new Vector2(r.xMin, outerFoot + dy));
                    p.LineTo(new Vector2(r.xMax + 1f, r.yMax + 1f));
                });

                var (triangle, gap, ring) = CloseMarkSize(r);
                // Reuses CloseMarksFit so the count drawn here and the count callers query come
                // from the same arithmetic.
                int marks = CloseMarksFit(r);
                float cx = r.center.x;
                p.strokeColor = shape.mark is { } m ? shape.AtLevel(m) : UiPalette.Color(shape.MarkToken);
                p.lineWidth = 2f;
                p.lineJoin = LineJoin.Round;
                for (int i = 0; i < marks; i++)
                {
                    // Each mark is a downward-pointing triangle with its base at foot and its apex
                    // one mark-height below. Successive marks step by height plus spacing.
                    float foot = top + ring + i * (gap + ring);
                    p.BeginPath();
                    p.MoveTo(new Vector2(cx - triangle / 2, foot));
                    p.LineTo(new Vector2(cx + triangle / 2, foot));
                    p.LineTo(new Vector2(cx, foot + gap));
                    p.ClosePath();
                    p.Stroke();
                    // Updated per mark, so Marks equals the number of marks actually stroked.
                    shape.Marks = i + 1;
                }
            });
    }
}
