/*
 * Draws each named action symbol as vector strokes inside a UI Toolkit element. The constructor
 * checks the name against Names and hooks Draw into generateVisualContent. Draw scales the 24-unit
 * drawing to the smaller side of the content box and passes the whole path list from Strokes
 * twice: first a wider translucent dark line, then the white at the current Level. Setting Level
 * repaints only when the value really changes. Attach and AttachCentred place a glyph on a round
 * button or centred in any holder, and tag the element it replaces with the glass-swap class.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // The action symbols the glass buttons wear, drawn as strokes on a 24-unit square rather than taken from images.
    //
    //   Collect     a dome over a closed tray.
    //   Fertilize   a sack with its neck tied off above it.
    //   Fence       three pointed stakes and the two rails between each pair.
    //   Raze        a curved blade on a short handle.
    //   Delete      a bin: the lid, its handle, the body and two lines down it.
    //   Turn        three quarters of a circle with an arrowhead at its end and a small hexagon at its centre, one the mirror of the other.
    //   Menu        three level lines.
    //   Hex-plus    a hexagon with a plus above its right shoulder.
    //   Gear        a ring with six teeth round it and a small hub.
    //   Line-mark   a line between two small circles.
    //
    // All of them are drawn in a white at the level they are given, over a dark line a little wider than the white, so the
    // picture reads the same wherever it lands.
    public sealed class GlassGlyph : VisualElement
    {
        public const float LeastStroke = 2.25f;//The thinnest line, in pixels.
        const float Stroke = 1.9f;//The round strokes, in the style's 24-unit space.

        /// <summary>
        /// Fixed at construction and always one of Names, because the constructor throws for
        /// anything else.
        /// </summary>
        readonly string glyph;

        /// <summary>
        /// The only names the constructor accepts; Strokes has a case for each, so a name added
        /// here also needs a case there or it draws nothing.
        /// </summary>
        public static readonly string[] Names = { "collect", "fertilize", "fence", "raze", "delete", "turn-left", "turn-right", "menu", "hex-plus", "gear", "line-mark" };
        /// <summary>
        /// Both fence icons share the one fence glyph. Any other icon returns null, including a
        /// null icon, since a switch on a null string falls to default.
        /// </summary>
        public static string ForAction(string icon)
        {
            switch (icon)
            {
                case "collect": return "collect";
                case "fertilize": return "fertilize";
                case "raze": return "raze";
                case "delete": return "delete";
                case "fence-around": return "fence";
                case "fence-line": return "fence";
                default: return null;
            }
        }
        /// <summary>
        /// Full white until something sets Level, so a new glyph is drawn at its brightest.
        /// </summary>
        float level = 1;
        public GlassGlyph(string glyph)
        {
            // Array.IndexOf finds no match for null either, so a null name also throws here.
            if (Array.IndexOf(Names, glyph) < 0) throw new ArgumentException("No glass glyph is called " + glyph + ".", nameof(glyph));
            this.glyph = glyph;
            name = "glass-" + glyph;
            // The glyph ignores pointer events, which then reach the element under it.
            pickingMode = PickingMode.Ignore;
            AddToClassList("glass-glyph");
            generateVisualContent += Draw;
        }
        public string Glyph { get { return glyph; } }
        /// <summary>
        /// Set only by Attach and AttachCentred; null when no element was given.
        /// </summary>
        public VisualElement Replaces { get; private set; }
        public float Level
        {
            get { return level; }
            set
            {
                // A level that is reset to about the same value every frame does not cause a
                // repaint each time.
                if (Mathf.Approximately(level, value)) return;
                level = value;
                MarkDirtyRepaint();
            }
        }

        //Puts the glyph on a round button; the element it stands in for is marked with the glass-swap class.
        public static GlassGlyph Attach(RoundButton disc, string glyph, float size, VisualElement stands)
        {
            stands?.AddToClassList("glass-swap");
            return disc.SetIcon(new GlassGlyph(glyph) { Replaces = stands }, size);
        }
        //The glyph is centred with its own transform: placed at half the holder's size and moved back by half its own.
        public static GlassGlyph AttachCentred(VisualElement holder, string glyph, float percent, VisualElement stands = null)
        {
            stands?.AddToClassList("glass-swap");
            var tile = new GlassGlyph(glyph) { Replaces = stands };
            tile.style.position = Position.Absolute;
            tile.style.width = new Length(percent, LengthUnit.Percent);
            // Height follows width, which is a percent of the holder's width, so the tile stays
            // square.
            tile.style.aspectRatio = 1;
            tile.style.left = tile.style.top = new Length(50, LengthUnit.Percent);
            tile.style.translate = new Translate(new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent));
            holder.Add(tile);
            return tile;
        }
        void Draw(MeshGenerationContext context)
        {
            // The smaller side is used so the square drawing fits a box that is not square; a box
            // with no size yet, before layout, draws nothing.
            float side = Mathf.Min(contentRect.width, contentRect.height);
            if (side <= 0) return;
            float s = side / 24;//One unit of the drawing is this many pixels.
            //The dark plate goes down first, two pixels wider than the line, in GlassStyle.SideLine; the white line goes over it.
            float outer = Mathf.Max(LeastStroke, Stroke * s);
            var p = context.painter2D;
            // Round joins and caps keep the dark rim an even width at corners and line ends, where
            // the two passes differ only by width.
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            p.strokeColor = GlassStyle.SideLine;
            p.lineWidth = outer + 2;
            // The same paths are stroked twice; the white comes second so that it lies on top and
            // leaves a one-pixel dark edge on each side.
            Strokes(p, s);
            p.strokeColor = GlassStyle.White(level);
            p.lineWidth = outer;
            Strokes(p, s);
        }
        void Strokes(Painter2D p, float s)
        {
            // Coordinates are in the 24-unit square with y growing downward, and Line and Arc
            // scale them by s.
            switch (glyph)
            {
                case "collect":
                    // With y downward, angles from 180 to 360 pass through 270, the top of the
                    // circle, so this arc is the upper half of the dome.
                    Arc(p, s, 12, 11, 7, 180, 360);
                    // The tray is a closed trapezium: full width at the dome's base, y 11,
                    // narrowing to 6 to 18 at the bottom, y 20.
                    Line(p, s, true, 3.5f, 11, 20.5f, 11, 18, 20, 6, 20);
                    break;
                case "fertilize":
                    Line(p, s, true, 9, 8.5f, 6, 13, 5.5f, 18, 7.5f, 20.5f, 16.5f, 20.5f, 18.5f, 18, 18, 13, 15, 8.5f);
                    Line(p, s, false, 9, 8.5f, 7.5f, 4.5f, 12, 5.8f, 16.5f, 4.5f, 15, 8.5f);
                    break;
                case "fence":
                    // Each stake is a closed five-point outline, 3.4 units wide with a point at y
                    // 4.5, centred on x 5, 12 and 19.
                    foreach (float x in new[] { 5f, 12, 19 })
                    {
                        Line(p, s, true, x - 1.7f, 7.5f, x, 4.5f, x + 1.7f, 7.5f, x + 1.7f, 20, x - 1.7f, 20);
                    }
                    // Rails run from one stake's right edge to the next stake's left edge: 5 + 1.7
                    // = 6.7 to 12 − 1.7 = 10.3.
                    Line(p, s, false, 6.7f, 10.5f, 10.3f, 10.5f);
                    Line(p, s, false, 13.7f, 10.5f, 17.3f, 10.5f);
                    Line(p, s, false, 6.7f, 16, 10.3f, 16);
                    Line(p, s, false, 13.7f, 16, 17.3f, 16);
                    break;
                case "raze":
                    // A sweep of 235 degrees, from 150 to 385, leaves the gap of the blade's open
                    // side.
                    Arc(p, s, 13, 10.5f, 7, 150, 385);
                    Line(p, s, false, 6.9f, 14, 4.6f, 20.5f);
                    break;
                case "delete":
                    Line(p, s, false, 4.5f, 7.5f, 19.5f, 7.5f);
                    Line(p, s, false, 9.5f, 7.5f, 9.5f, 4.5f, 14.5f, 4.5f, 14.5f, 7.5f);
                    Line(p, s, false, 6.2f, 7.5f, 7.2f, 20.5f, 16.8f, 20.5f, 17.8f, 7.5f);
                    Line(p, s, false, 10.2f, 11.5f, 10.4f, 16.8f);
                    Line(p, s, false, 13.8f, 11.5f, 13.6f, 16.8f);
                    break;
                case "turn-left": case "turn-right":
                    Turn(p, s, glyph == "turn-left");
                    break;
                case "menu":
                    foreach (float y in new[] { 7f, 12, 17 })
                    {
                        Line(p, s, false, 5, y, 19, y);
                    }
                    break;
                case "hex-plus":
                    {
                        // Six corners 60 degrees apart from 0, radius 6.8 round (10, 14), so the
                        // hexagon has points left and right and flat top and bottom; the first
                        // corner is (16.8, 14).
                        float[] hex = new float[12];
                        for (int i = 0; i < 6; i++)
                        {
                            float a = Mathf.Deg2Rad * 60 * i;
                            hex[2 * i] = 10 + 6.8f * Mathf.Cos(a);
                            hex[2 * i + 1] = 14 + 6.8f * Mathf.Sin(a);
                        }
                        Line(p, s, true, hex);
                        // The plus is centred on (19.5, 5) with arms of 3 units each way.
                        Line(p, s, false, 16.5f, 5, 22.5f, 5);
                        Line(p, s, false, 19.5f, 2, 19.5f, 8);
                    }
                    break;
                case "line-mark":
                    Line(p, s, false, 7.5f, 15.5f, 16.5f, 8.5f);
                    // Each end circle has a radius equal to Stroke in drawing units; the line
                    // stops short of the circle centres at (6, 17) and (18, 7).
                    Arc(p, s, 6, 17, Stroke, 0, 360);
                    Arc(p, s, 18, 7, Stroke, 0, 360);
                    break;
                case "gear":
                    Arc(p, s, 12, 12, 6.2f, 0, 360);
                    Arc(p, s, 12, 12, 1.6f, 0, 360);
                    for (int i = 0; i < 6; i++)
                    {
                        // Teeth sit between the hexagon directions, at 30, 90, 150 degrees and so
                        // on.
                        float a = Mathf.Deg2Rad * (60 * i + 30);
                        Vector2 outward = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        Vector2 along = new Vector2(-Mathf.Sin(a), Mathf.Cos(a));
                        // Each tooth is a 3-unit stroke laid across its radius at 9.2 units out,
                        // clear of the ring at 6.2.
                        Vector2 tooth = new Vector2(12, 12) + outward * 9.2f;
                        Line(p, s, false, tooth.x - along.x * 1.5f, tooth.y - along.y * 1.5f, tooth.x + along.x * 1.5f, tooth.y + along.y * 1.5f);
                    }
                    break;
            }
        }
        
        //Three quarters of a circle of radius 8 round the centre, from 135 to 405 degrees, with an open arrowhead at its end and a
        //small hexagon at the centre. turn-right is turn-left mirrored about the middle of the drawing.
        static void Turn(Painter2D p, float s, bool left)
        {
            // Only x is mirrored, so the arc and its arrowhead are worked out for turn-left and
            // flipped through X as they are emitted.
            float X(float x) { return left ? x : 24 - x; }
            var arc = new System.Collections.Generic.List<float>();
            // 29 points give 28 segments of 270 / 28, about 9.6 degrees each, which is fine enough
            // to read as a curve.
            for (int i = 0; i <= 28; i++)
            {
                float a = Mathf.Deg2Rad * Mathf.Lerp(135, 405, i / 28f);
                arc.Add(X(12 + 8 * Mathf.Cos(a)));
                arc.Add(12 + 8 * Mathf.Sin(a));
            }
            Line(p, s, false, arc.ToArray());
            float end = 7.0685835f;//405 degrees, where the arc ends.
            // At 45 degrees the arc ends at about (17.66, 17.66), below and to the right of the
            // centre with y downward.
            Vector2 arrow = new Vector2(12 + 8 * Mathf.Cos(end), 12 + 8 * Mathf.Sin(end));
            // hold is the direction the arc travels at its end and across is at a right angle to
            // it; the arrowhead is built from these two directions.
            Vector2 hold = new Vector2(-Mathf.Sin(end), Mathf.Cos(end)), across = new Vector2(hold.y, -hold.x);
            // The tip sits 1.2 units past the end along the travel direction, and the two barbs
            // sit 4.6 units back and 3.4 units out on either side, making an open V.
            Vector2 lead = arrow - hold * 4.6f + across * 3.4f, back = arrow - hold * 4.6f - across * 3.4f, tip = arrow + hold * 1.2f;
            Line(p, s, false, X(lead.x), lead.y, X(tip.x), tip.y, X(back.x), back.y);
            float[] dot = new float[12];
            for (int i = 0; i < 6; i++)
            {
                float a = Mathf.Deg2Rad * 60 * i;
                dot[2 * i] = 12 + 2.9f * Mathf.Cos(a);
                dot[2 * i + 1] = 12 + 2.9f * Mathf.Sin(a);
            }
            Line(p, s, true, dot);
        }
        /// <summary>
        /// xy holds x, y pairs in drawing units; a trailing odd value is ignored by the loop test,
        /// and at least one pair is needed for the first MoveTo.
        /// </summary>
        static void Line(Painter2D p, float s, bool closed, params float[] xy)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(xy[0] * s, xy[1] * s));
            for (int i = 2; i + 1 < xy.Length; i += 2) p.LineTo(new Vector2(xy[i] * s, xy[i + 1] * s));
            if (closed) p.ClosePath();
            p.Stroke();
        }
        /// <summary>
        /// Only the centre and radius are scaled to pixels; from and to are angles in degrees.
        /// </summary>
        static void Arc(Painter2D p, float s, float cx, float cy, float r, float from, float to)
        {
            p.BeginPath();
            p.Arc(new Vector2(cx * s, cy * s), r * s, new Angle(from), new Angle(to));
            p.Stroke();
        }
    }
}
