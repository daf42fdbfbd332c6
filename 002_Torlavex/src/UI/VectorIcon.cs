/*
 * The interface's line icons, drawn with Painter2D rather than loaded: each icon is a square
 * element of the given size whose drawing works in a 24-unit box scaled by s = size / 24, so one
 * drawing serves every size. The stroke colour is set directly (Stroke) or named as a palette token
 * (StrokeToken), which follows the palette as it changes. OverPicture, when set, is drawn over the
 * icon while it sits on a picture (an ancestor with the "over-picture" class). Gradient makes the
 * small linear-gradient textures that the round marks use as backgrounds.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public class VectorIcon : VisualElement
    {
        /// <summary>
        /// Every drawing gives its points in a 0 to 24 box, and Paint scales them by s = size /
        /// Box. For size 16, s is about 0.667, so the point (12, 12) lands at (8, 8) and the 2-unit
        /// line is about 1.33 pixels wide.
        /// </summary>
        const float Box = 24f;

        readonly Action<Painter2D, float> draw;
        readonly float size;
        /// <summary>
        /// The stroke colour used until Stroke is set or a palette token is named.
        /// </summary>
        Color stroke = new Color32(0x23, 0x1C, 0x00, 0xFF);
        /// <summary>
        /// When this is not null it wins over the stroke field, and the icon repaints as the
        /// palette changes.
        /// </summary>
        string strokeToken;

        /// A drawing over the icon while it sits on a picture.
        public Action<Painter2D, float> OverPicture { get; set; }

        public Color Stroke
        {
            // The palette is read again on each get, so each paint picks up the token's current
            // colour rather than the colour it had when the token was set.
            get => strokeToken != null ? UiPalette.Color(strokeToken) : stroke;
            // Setting a fixed colour drops any token; without that, the token would keep winning
            // in the getter and the new colour would never show.
            set { stroke = value; strokeToken = null; MarkDirtyRepaint(); }
        }

        /// A palette token (e.g. "text") the stroke follows; null for the colour set in Stroke.
        public string StrokeToken
        {
            get => strokeToken;
            // Setting the token back to null makes the icon draw the last colour given to Stroke,
            // or the default if none was given.
            set { strokeToken = value; MarkDirtyRepaint(); }
        }

        /// <summary>
        /// An icon made without a name carries only the shared "vector-icon" class.
        /// </summary>
        public VectorIcon(float size, Action<Painter2D, float> draw) : this(null, size, draw) { }

        public VectorIcon(string name, float size, Action<Painter2D, float> draw)
        {
            this.size = size;
            this.draw = draw;
            // The per-icon class, such as "vector-icon-speaker" from Speaker, lets a stylesheet
            // reach one kind of icon apart from the rest.
            if (name != null) AddToClassList("vector-icon-" + name);
            AddToClassList("vector-icon");
            style.width = size;
            style.height = size;
            // With no shrinking, a crowded flex row cannot squeeze the icon below its size; the
            // drawing is scaled to size, not to the laid-out box.
            style.flexShrink = 0;
            // Pointer events pass through the icon to the control beneath, so a button wrapping an
            // icon still gets its clicks.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Paint;
            // Every icon subscribes to palette changes, whether or not it follows a token; Repaint
            // below decides whether to redraw.
            UiPalette.Changed += Repaint;
        }

        /// <summary>
        /// Only an icon that follows a token needs a new paint when the palette changes; an icon
        /// with a fixed colour would draw the same thing again.
        /// </summary>
        void Repaint() { if (strokeToken != null) MarkDirtyRepaint(); }

        /// <summary>
        /// Walks from the icon itself up through each ancestor and stops at the first one with
        /// "over-picture". The check runs at paint time, so a change of class or parent shows only
        /// after the icon repaints.
        /// </summary>
        bool OnPicture()
        {
            for (VisualElement e = this; e != null; e = e.parent)
                if (e.ClassListContains("over-picture")) return true;
            return false;
        }

        void Paint(MeshGenerationContext context)
        {
            // One painter serves both the base drawing and OverPicture, so both begin from the
            // settings set here.
            var p = context.painter2D;
            float s = size / Box;
            // Stroke and fill take the same colour, so filled dots and outlined lines within one
            // icon match.
            p.strokeColor = Stroke;
            p.fillColor = Stroke;
            // The width scales with the icon: two box units, 2 pixels at size 24 and 4 pixels at
            // size 48.
            p.lineWidth = 2f * s;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            // A null drawing leaves the element empty.
            draw?.Invoke(p, s);
            // OverPicture runs after the base drawing, so it lies on top. It uses the same painter
            // and scale, with whatever settings the base drawing left.
            if (OverPicture != null && OnPicture()) OverPicture(p, s);
        }

        // ── drawing helpers ─────────────────────────────────────────────────

        /// Strokes one open line through the points, given as x, y pairs in the 24-unit box.
        public static void StrokeLine(Painter2D p, float s, params float[] points)
        {
            // Points come as flat x, y pairs. The first pair starts the path and each later pair
            // adds a segment, so { 6, 6, 18, 18 } strokes one line. The call needs at least one
            // pair.
            p.BeginPath();
            p.MoveTo(new Vector2(points[0], points[1]) * s);
            // The loop stops when fewer than two values remain, so a trailing odd value is
            // ignored.
            for (int i = 2; i + 1 < points.Length; i += 2) p.LineTo(new Vector2(points[i], points[i + 1]) * s);
            p.Stroke();
        }

        /// <summary>
        /// Like StrokeLine, but the path is closed back to its first point, so a four-point list
        /// makes a full square. It is filled when fill is set, otherwise outlined.
        /// </summary>
        static void Shape(Painter2D p, float s, bool fill, params float[] points)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(points[0], points[1]) * s);
            for (int i = 2; i + 1 < points.Length; i += 2) p.LineTo(new Vector2(points[i], points[i + 1]) * s);
            p.ClosePath();
            if (fill) p.Fill(); else p.Stroke();
        }

        /// <summary>
        /// A full 0 to 360 degree arc around (x, y), with the radius in box units. Filled circles
        /// serve as dots, such as the one on Info.
        /// </summary>
        static void Circle(Painter2D p, float s, float x, float y, float r, bool fill = false)
        {
            p.BeginPath();
            p.Arc(new Vector2(x, y) * s, r * s, 0f, 360f);
            p.ClosePath();
            if (fill) p.Fill(); else p.Stroke();
        }

        /// <summary>
        /// An open arc from `from` to `to`, in degrees, turning in the given direction. It is
        /// stroked and not closed.
        /// </summary>
        static void ArcLine(Painter2D p, float s, float x, float y, float r, float from, float to, ArcDirection direction = ArcDirection.Clockwise)
        {
            p.BeginPath();
            p.Arc(new Vector2(x, y) * s, r * s, from, to, direction);
            p.Stroke();
        }

        /// <summary>
        /// Each array becomes its own path, so separate strokes are never joined to one another.
        /// </summary>
        static VectorIcon Lines(float size, params float[][] lines)
            => new VectorIcon(size, (p, s) => { foreach (var line in lines) StrokeLine(p, s, line); });

        // ── the icons ────────────────────────────────────────────────────────

        public static VectorIcon Close(float size) => Lines(size, new[] { 6f, 6f, 18f, 18f }, new[] { 18f, 6f, 6f, 18f });
        public static VectorIcon Check(float size) => Lines(size, new[] { 5f, 12.5f, 10f, 17.5f, 19f, 7f });
        public static VectorIcon Plus(float size) => Lines(size, new[] { 12f, 5f, 12f, 19f }, new[] { 5f, 12f, 19f, 12f });
        public static VectorIcon Menu(float size) => Lines(size, new[] { 5f, 7f, 19f, 7f }, new[] { 5f, 12f, 19f, 12f }, new[] { 5f, 17f, 19f, 17f });
        public static VectorIcon MenuLines(float size) => Lines(size, new[] { 4f, 8f, 20f, 8f }, new[] { 4f, 16f, 20f, 16f });
        public static VectorIcon LineMark(float size) => Lines(size, new[] { 5f, 12f, 19f, 12f });
        public static VectorIcon Expand(float size) => Lines(size, new[] { 14f, 5f, 19f, 5f, 19f, 10f }, new[] { 19f, 5f, 13f, 11f },
            new[] { 10f, 19f, 5f, 19f, 5f, 14f }, new[] { 5f, 19f, 11f, 13f });
        public static VectorIcon Move(float size) => Lines(size, new[] { 12f, 3f, 12f, 21f }, new[] { 3f, 12f, 21f, 12f },
            new[] { 9f, 6f, 12f, 3f, 15f, 6f }, new[] { 9f, 18f, 12f, 21f, 15f, 18f }, new[] { 6f, 9f, 3f, 12f, 6f, 15f }, new[] { 18f, 9f, 21f, 12f, 18f, 15f });
        public static VectorIcon Height(float size) => Lines(size, new[] { 12f, 4f, 12f, 20f }, new[] { 8f, 8f, 12f, 4f, 16f, 8f },
            new[] { 8f, 16f, 12f, 20f, 16f, 16f }, new[] { 5f, 20f, 19f, 20f });
        public static VectorIcon ChevronsDown(float size) => Lines(size, new[] { 7f, 7f, 12f, 12f, 17f, 7f }, new[] { 7f, 13f, 12f, 18f, 17f, 13f });
        /// <summary>
        /// The icon used for a resize grip in one corner; right and down choose that corner.
        /// </summary>
        public static VectorIcon Grip(float size, bool right, bool down)
        {
            // Three diagonal strokes in the corner the grip sits at.
            float x0 = right ? 20f : 4f, y0 = down ? 20f : 4f, dx = right ? -1f : 1f, dy = down ? -1f : 1f;
            // With right and down both true, x0 = y0 = 20 and dx = dy = -1. The longest stroke
            // runs from (6, 20) to (20, 6), and the next two are 9 and 4 units in from the corner.
            return Lines(size, new[] { x0 + dx * 14f, y0, x0, y0 + dy * 14f }, new[] { x0 + dx * 9f, y0, x0, y0 + dy * 9f },
                new[] { x0 + dx * 4f, y0, x0, y0 + dy * 4f });
        }

        /// A chevron pointing up or down.
        public static VectorIcon Chevron(float size = 16f, bool up = false)
            => up ? Lines(size, new[] { 6f, 15f, 12f, 9f, 18f, 15f }) : Lines(size, new[] { 6f, 9f, 12f, 15f, 18f, 9f });

        /// A chevron pointing right or left.
        public static VectorIcon ChevronSide(float size, bool right)
            => right ? Lines(size, new[] { 9f, 6f, 15f, 12f, 9f, 18f }) : Lines(size, new[] { 15f, 6f, 9f, 12f, 15f, 18f });

        /// The fold handle's chevron, filled.
        public static VectorIcon FoldChevron(float size, bool up)
            => new VectorIcon(size, (p, s) => Shape(p, s, true, up ? new[] { 5f, 16f, 12f, 8f, 19f, 16f } : new[] { 5f, 8f, 12f, 16f, 19f, 8f }));

        /// The fold handle's chevron, outlined.
        public static VectorIcon FoldChevronOutline(float size, bool up)
            => new VectorIcon(size, (p, s) => Shape(p, s, false, up ? new[] { 5f, 16f, 12f, 8f, 19f, 16f } : new[] { 5f, 8f, 12f, 16f, 19f, 8f }));

        /// A turning arrow: clockwise or counter-clockwise.
        public static VectorIcon Turn(float size, bool clockwise) => new VectorIcon(size, (p, s) =>
        {
            // Either way the arc spans 280 degrees (200 to 480 clockwise, -20 to -300
            // counter-clockwise), leaving a gap at the top where the arrowhead is drawn.
            ArcLine(p, s, 12f, 13f, 7f, clockwise ? 200f : -20f, clockwise ? 480f : -300f, clockwise ? ArcDirection.Clockwise : ArcDirection.CounterClockwise);
            // The arrowhead is a separate open stroke placed at the end of the arc, on the side
            // matching the direction.
            if (clockwise) StrokeLine(p, s, 14f, 3f, 18f, 6f, 14f, 9f);
            else StrokeLine(p, s, 10f, 3f, 6f, 6f, 10f, 9f);
        });

        /// A map square with a turning arrow over it.
        public static VectorIcon TurnMap(float size, bool clockwise) => new VectorIcon(size, (p, s) =>
        {
            // The map square is drawn first, so the arrow arc is stroked over it.
            Shape(p, s, false, 7f, 9f, 17f, 9f, 17f, 19f, 7f, 19f);
            // A 120 degree arc above the square; its radius of 9 about (12, 12) keeps it clear of
            // the square's top edge at y = 9.
            ArcLine(p, s, 12f, 12f, 9f, clockwise ? 210f : -30f, clockwise ? 330f : -150f, clockwise ? ArcDirection.Clockwise : ArcDirection.CounterClockwise);
            if (clockwise) StrokeLine(p, s, 17f, 2.5f, 20f, 7.5f, 15f, 8f);
            else StrokeLine(p, s, 7f, 2.5f, 4f, 7.5f, 9f, 8f);
        });

        public static VectorIcon Undo(float size) => new VectorIcon(size, (p, s) =>
        {
            StrokeLine(p, s, 9f, 5f, 4f, 10f, 9f, 15f);
            // The shaft starts at the arrowhead's tip (4, 10), runs straight to (14, 10), then
            // curves round to (14, 20).
            p.BeginPath(); p.MoveTo(new Vector2(4f, 10f) * s); p.LineTo(new Vector2(14f, 10f) * s);
            p.BezierCurveTo(new Vector2(22f, 10f) * s, new Vector2(22f, 20f) * s, new Vector2(14f, 20f) * s); p.Stroke();
        });

        public static VectorIcon Info(float size) => new VectorIcon(size, (p, s) =>
        {
            Circle(p, s, 12f, 12f, 9f);
            StrokeLine(p, s, 12f, 11f, 12f, 17f);
            // A small filled circle forms the dot above the stem.
            Circle(p, s, 12f, 7.5f, 1.2f, true);
        });

        public static VectorIcon Lock(float size) => new VectorIcon(size, (p, s) =>
        {
            Shape(p, s, false, 5f, 11f, 19f, 11f, 19f, 20f, 5f, 20f);
            // The shackle's half arc from 180 to 360 degrees is joined to the body by two straight
            // legs.
            ArcLine(p, s, 12f, 8f, 4f, 180f, 360f);
            StrokeLine(p, s, 8f, 8f, 8f, 11f);
            StrokeLine(p, s, 16f, 8f, 16f, 11f);
        });

        public static VectorIcon Gear(float size) => new VectorIcon(size, (p, s) =>
        {
            Circle(p, s, 12f, 12f, 3f);
            Circle(p, s, 12f, 12f, 6.5f);
            // Eight teeth, each π/4 (45 degrees) apart, starting at angle 0 on the right.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                // Each tooth runs outward from the outer ring at radius 6.5 to radius 9.5, so the
                // teeth touch the ring.
                StrokeLine(p, s, 12f + Mathf.Cos(a) * 6.5f, 12f + Mathf.Sin(a) * 6.5f, 12f + Mathf.Cos(a) * 9.5f, 12f + Mathf.Sin(a) * 9.5f);
            }
        });

        public static VectorIcon Globe(float size) => new VectorIcon(size, (p, s) =>
        {
            Circle(p, s, 12f, 12f, 9f);
            StrokeLine(p, s, 3f, 12f, 21f, 12f);
            // Two curves, out to the left and back on the right, meet at the top and bottom of the
            // circle to form the meridian.
            p.BeginPath(); p.MoveTo(new Vector2(12f, 3f) * s);
            p.BezierCurveTo(new Vector2(7f, 8f) * s, new Vector2(7f, 16f) * s, new Vector2(12f, 21f) * s);
            p.BezierCurveTo(new Vector2(17f, 16f) * s, new Vector2(17f, 8f) * s, new Vector2(12f, 3f) * s); p.Stroke();
        });

        public static VectorIcon Hex(float size) => new VectorIcon(size, (p, s) =>
            Shape(p, s, false, 12f, 3f, 19.8f, 7.5f, 19.8f, 16.5f, 12f, 21f, 4.2f, 16.5f, 4.2f, 7.5f));

        public static VectorIcon Tiles(float size) => new VectorIcon(size, (p, s) =>
        {
            Shape(p, s, false, 4f, 4f, 11f, 4f, 11f, 11f, 4f, 11f);
            Shape(p, s, false, 13f, 4f, 20f, 4f, 20f, 11f, 13f, 11f);
            Shape(p, s, false, 4f, 13f, 11f, 13f, 11f, 20f, 4f, 20f);
            Shape(p, s, false, 13f, 13f, 20f, 13f, 20f, 20f, 13f, 20f);
        });

        public static VectorIcon Map(float size) => Lines(size, new[] { 3f, 6f, 9f, 4f, 15f, 6f, 21f, 4f, 21f, 18f, 15f, 20f, 9f, 18f, 3f, 20f, 3f, 6f },
            new[] { 9f, 4f, 9f, 18f }, new[] { 15f, 6f, 15f, 20f });

        public static VectorIcon House(float size) => Lines(size, new[] { 3f, 12f, 12f, 4f, 21f, 12f }, new[] { 6f, 10f, 6f, 20f, 18f, 20f, 18f, 10f },
            new[] { 10f, 20f, 10f, 14f, 14f, 14f, 14f, 20f });

        public static VectorIcon Fence(float size) => Lines(size, new[] { 6f, 20f, 6f, 6f, 7.5f, 4f, 9f, 6f, 9f, 20f }, new[] { 15f, 20f, 15f, 6f, 16.5f, 4f, 18f, 6f, 18f, 20f },
            new[] { 3f, 10f, 21f, 10f }, new[] { 3f, 16f, 21f, 16f });

        public static VectorIcon Flag(float size) => new VectorIcon(size, (p, s) =>
        {
            StrokeLine(p, s, 6f, 21f, 6f, 3f);
            Shape(p, s, false, 6f, 4f, 18f, 4f, 15f, 8.5f, 18f, 13f, 6f, 13f);
        });

        public static VectorIcon Person(float size) => new VectorIcon(size, (p, s) =>
        {
            Circle(p, s, 12f, 8f, 3.5f);
            p.BeginPath(); p.MoveTo(new Vector2(5f, 20f) * s);
            p.BezierCurveTo(new Vector2(5f, 13f) * s, new Vector2(19f, 13f) * s, new Vector2(19f, 20f) * s); p.Stroke();
        });

        public static VectorIcon Seed(float size) => new VectorIcon(size, (p, s) =>
        {
            p.BeginPath(); p.MoveTo(new Vector2(12f, 3f) * s);
            p.BezierCurveTo(new Vector2(20f, 9f) * s, new Vector2(18f, 21f) * s, new Vector2(12f, 21f) * s);
            p.BezierCurveTo(new Vector2(6f, 21f) * s, new Vector2(4f, 9f) * s, new Vector2(12f, 3f) * s); p.Stroke();
            StrokeLine(p, s, 12f, 8f, 12f, 17f);
        });

        public static VectorIcon Sprout(float size) => new VectorIcon(size, (p, s) =>
        {
            StrokeLine(p, s, 12f, 21f, 12f, 11f);
            p.BeginPath(); p.MoveTo(new Vector2(12f, 12f) * s);
            p.BezierCurveTo(new Vector2(12f, 6f) * s, new Vector2(8f, 4f) * s, new Vector2(4f, 5f) * s);
            p.BezierCurveTo(new Vector2(4f, 10f) * s, new Vector2(8f, 12f) * s, new Vector2(12f, 12f) * s); p.Stroke();
            p.BeginPath(); p.MoveTo(new Vector2(12f, 14f) * s);
            p.BezierCurveTo(new Vector2(12f, 9f) * s, new Vector2(16f, 7f) * s, new Vector2(20f, 8f) * s);
            p.BezierCurveTo(new Vector2(20f, 12f) * s, new Vector2(16f, 14f) * s, new Vector2(12f, 14f) * s); p.Stroke();
        });

        public static VectorIcon Trowel(float size) => new VectorIcon(size, (p, s) =>
        {
            Shape(p, s, false, 11f, 13f, 19f, 5f, 20f, 11f, 14f, 16f);
            StrokeLine(p, s, 11f, 13f, 4f, 20f);
        });

        public static VectorIcon Clippings(float size) => Lines(size, new[] { 4f, 18f, 12f, 6f }, new[] { 8f, 20f, 14f, 9f }, new[] { 13f, 20f, 18f, 10f },
            new[] { 10f, 10f, 7f, 8f }, new[] { 15f, 13f, 19f, 13f });

        public static VectorIcon Log(float size) => new VectorIcon(size, (p, s) =>
        {
            Shape(p, s, false, 6f, 8f, 19f, 8f, 19f, 16f, 6f, 16f);
            Circle(p, s, 6f, 12f, 4f);
            Circle(p, s, 6f, 12f, 1.5f);
        });

        public static VectorIcon Sparkle(float size) => new VectorIcon(size, (p, s) =>
        {
            Shape(p, s, false, 12f, 3f, 14f, 10f, 21f, 12f, 14f, 14f, 12f, 21f, 10f, 14f, 3f, 12f, 10f, 10f);
        });

        public static VectorIcon Bubble(float size) => new VectorIcon(size, (p, s) =>
            Shape(p, s, false, 4f, 5f, 20f, 5f, 20f, 16f, 11f, 16f, 6f, 20f, 7f, 16f, 4f, 16f));

        public static VectorIcon Note(float size) => new VectorIcon(size, (p, s) =>
        {
            StrokeLine(p, s, 9f, 17f, 9f, 4f, 19f, 3f, 19f, 15f);
            Circle(p, s, 6.5f, 17f, 2.5f, true);
            Circle(p, s, 16.5f, 15f, 2.5f, true);
        });

        /// The speaker, with waves while on() holds and a cross while it does not.
        public static VectorIcon Speaker(float size, Func<bool> on) => new VectorIcon("speaker", size, (p, s) =>
        {
            Shape(p, s, false, 4f, 9f, 8f, 9f, 13f, 5f, 13f, 19f, 8f, 15f, 4f, 15f);
            // A null on() counts as on, so the speaker shows waves.
            if (on == null || on())
            {
                // Two arcs from -45 to 45 degrees about the cone's tip at (13, 12), at radii 4 and
                // 7.5, make the sound waves.
                ArcLine(p, s, 13f, 12f, 4f, -45f, 45f);
                ArcLine(p, s, 13f, 12f, 7.5f, -45f, 45f);
            }
            else
            {
                StrokeLine(p, s, 16f, 9f, 21f, 15f);
                StrokeLine(p, s, 21f, 9f, 16f, 15f);
            }
        });

        /// <summary>
        /// The filled and outlined play icons share the same three points, so swapping one for the
        /// other keeps the triangle in place.
        /// </summary>
        public static VectorIcon PlayTriangle(float size) => new VectorIcon(size, (p, s) => Shape(p, s, true, 7f, 5f, 19f, 12f, 7f, 19f));
        public static VectorIcon PlayOutline(float size) => new VectorIcon(size, (p, s) => Shape(p, s, false, 7f, 5f, 19f, 12f, 7f, 19f));

        public static VectorIcon PhotoCamera(float size) => new VectorIcon(size, (p, s) =>
        {
            Shape(p, s, true, 3f, 8f, 7.5f, 8f, 9f, 5.5f, 15f, 5.5f, 16.5f, 8f, 21f, 8f, 21f, 19f, 3f, 19f);
        });

        public static VectorIcon PhotoCameraOutline(float size) => new VectorIcon(size, (p, s) =>
        {
            Shape(p, s, false, 3f, 8f, 7.5f, 8f, 9f, 5.5f, 15f, 5.5f, 16.5f, 8f, 21f, 8f, 21f, 19f, 3f, 19f);
            Circle(p, s, 12f, 13f, 3.6f);
        });

        public static VectorIcon Paw(float size) => new VectorIcon(size, (p, s) =>
        {
            Circle(p, s, 12f, 15.5f, 4.5f, true);
            Circle(p, s, 6f, 10f, 2f, true);
            Circle(p, s, 10f, 6.5f, 2f, true);
            Circle(p, s, 14f, 6.5f, 2f, true);
            Circle(p, s, 18f, 10f, 2f, true);
        });

        public static VectorIcon Dog(float size) => new VectorIcon(size, (p, s) =>
        {
            // The head outline and the two ears are separate closed shapes that meet at (6, 9) and
            // (18, 9).
            Shape(p, s, false, 6f, 9f, 9f, 5f, 15f, 5f, 18f, 9f, 17f, 16f, 12f, 20f, 7f, 16f);
            Shape(p, s, false, 6f, 9f, 3f, 14f, 6f, 15f);
            Shape(p, s, false, 18f, 9f, 21f, 14f, 18f, 15f);
            Circle(p, s, 12f, 15f, 1.3f, true);
        });

        public static VectorIcon Goat(float size) => new VectorIcon(size, (p, s) =>
        {
            Shape(p, s, false, 8f, 10f, 16f, 10f, 15f, 17f, 12f, 21f, 9f, 17f);
            StrokeLine(p, s, 9f, 10f, 6f, 4f, 3f, 5f);
            StrokeLine(p, s, 15f, 10f, 18f, 4f, 21f, 5f);
            StrokeLine(p, s, 12f, 21f, 12f, 23f);
        });

        public static VectorIcon Cow(float size) => new VectorIcon(size, (p, s) =>
        {
            Shape(p, s, false, 7f, 8f, 17f, 8f, 17f, 15f, 15f, 20f, 9f, 20f, 7f, 15f);
            StrokeLine(p, s, 7f, 9f, 3f, 6f, 3f, 4f);
            StrokeLine(p, s, 17f, 9f, 21f, 6f, 21f, 4f);
            Circle(p, s, 10.5f, 17f, 0.8f, true);
            Circle(p, s, 13.5f, 17f, 0.8f, true);
        });

        /// A square texture of size pixels filled with a linear gradient from `from` to `to`,
        /// running at angleDegrees as CSS counts it (0 upwards, 90 to the right, 180 downwards).
        public static Texture2D Gradient(Color32 from, Color32 to, float angleDegrees, int size)
        {
            // Clamp wrapping keeps the edges from sampling the opposite side. No mipmaps are made,
            // so the texture is a single level.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "Gradient" };
            // CSS angles turn clockwise from straight up, so sin gives the x part and -cos gives
            // the y part of the direction.
            float a = angleDegrees * Mathf.Deg2Rad;
            // At 90 degrees the direction is (1, 0), so the colour changes only along x. At 0 it
            // is (0, -1), so t grows as y falls and rows with low y come nearest `to`.
            var direction = new Vector2(Mathf.Sin(a), -Mathf.Cos(a));     // in texture space, y up
            // The gradient line's half length, so the corners get the end colours, as in CSS.
            float half = (Mathf.Abs(direction.x) + Mathf.Abs(direction.y)) * 0.5f;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Each pixel centre is mapped into -0.5 to 0.5 about the texture's middle.
                    // With size 4, column 0 sits at -0.375 and column 3 at 0.375.
                    var at = new Vector2((x + 0.5f) / size - 0.5f, (y + 0.5f) / size - 0.5f);
                    // The dot is scaled to -0.5 to 0.5 along the gradient line and then shifted to
                    // 0 to 1. At 90 degrees with size 4, columns 0 and 3 get t = 0.125 and 0.875.
                    // Clamping guards against rounding just past the ends.
                    float t = Mathf.Clamp01(Vector2.Dot(at, direction) / (2f * half) + 0.5f);
                    // Rows are stored one after another from y = 0, the bottom-up order
                    // SetPixels32 reads.
                    pixels[y * size + x] = Color32.Lerp(from, to, t);
                }
            texture.SetPixels32(pixels);
            // Apply sends the pixels to the GPU; until it runs, anything drawing the texture would
            // not see them.
            texture.Apply();
            return texture;
        }
    }
}
