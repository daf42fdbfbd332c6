/*
 * Gives every chart series a colour and dash style and draws that style the same way on the canvas
 * and on its legend swatch. Assign hands out styles in two passes: series with their own colour
 * claim it solid first, then the rest walk a palette-by-dash grid in order, skipping pairs already
 * taken. StrokeDashed draws a polyline through a Painter2D with the chosen pattern. PaintSwatch
 * builds a small element tree that SwatchStyle reads back by child count, so the two must agree on
 * those counts. Key reduces a colour to its RGB bytes, which is how claimed colours are compared.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;


namespace Torlavex.UI
{
    /// <summary>
    /// The one way a line is drawn, by every chart and the graph edge, so labels
    /// can cite each route against its swatch. Alternates by position rather than
    /// identity.
    /// </summary>
    public static class GraphStyles
    {
        /// <summary>
        /// Twelve hues chosen to stay apart under the three common colour-vision
        /// deficiencies, so a dose and its derived dose never rely on hue alone.
        /// </summary>
        public static readonly Color32[] Palette =
        {
            Rgb(0x0072B2), Rgb(0xE69F00), Rgb(0x000000), Rgb(0x994455),
            Rgb(0x56B4E9), Rgb(0x332288), Rgb(0xD55E00), Rgb(0x009E73),
            Rgb(0xA50026), Rgb(0xCC79A7), Rgb(0x882255), Rgb(0xEE99AA),
        };

        /// <summary>Spoken where the legend stops drawing one.</summary>
        public static readonly string[] PaletteNames =
            { "blue", "orange", "black", "dusty rose", "sky blue", "indigo",
              "vermilion", "bluish green", "crimson", "reddish purple", "wine", "pink" };

        /// <summary>Series with a colour of their own keep it, solid, when no earlier
        /// series claimed it; the rest take palette colours and dashes in order,
        /// skipping any colour and dash pair already claimed.</summary>
        public static Dictionary<string, SeriesStyle> Assign(
            IReadOnlyList<string> ids, Func<string, Color?> ownColor)
        {
            var assigned = new Dictionary<string, SeriesStyle>();
            // Colour key and dash index pairs already taken, shared by both passes, so a palette
            // slot equal to an own colour drawn solid is never handed out again.
            var claimed = new HashSet<(int, int)>();

            foreach (var id in ids)
            {
                if (assigned.ContainsKey(id) || ownColor(id) is not Color own) continue;
                // When two series own the same RGB, only the first gets it solid; the later one
                // stays unassigned and falls through to the palette pass.
                if (claimed.Add((Key(own), 0))) assigned[id] = new SeriesStyle(own);
            }

            // Position walks Palette.Length × Dashes.Length slots: 0 to 11 solid, 12 to 23 dashed,
            // 24 to 35 dotted. If an own colour already took Palette[0] solid, the first palette
            // series finds slot 0 claimed, moves to slot 1 and gets Palette[1] solid.
            var position = 0;
            var total = Palette.Length * Dashes.Length;
            foreach (var id in ids)
            {
                if (assigned.ContainsKey(id)) continue;
                while (position < total
                    && !claimed.Add((Key(Palette[position % Palette.Length]),
                        position / Palette.Length))) position++;

                // Once all 36 slots are used, the index falls back to the number of styles
                // assigned so far, so pairs repeat: with 36 assigned, index 36 gives Palette[0]
                // and dash 36 / 12 % 3 = 0.
                var index = position < total ? position++ : assigned.Count;
                assigned[id] = new SeriesStyle(
                    Palette[index % Palette.Length], index / Palette.Length % Dashes.Length);
            }
            return assigned;
        }

        /// <summary>Solid, dashed and dotted: each pair is the drawn length and the
        /// gap that follows it.</summary>
        public static readonly (float, float)[] Dashes = { (0f, 0f), (6f, 6f), (0.01f, 5f) };

        /// <summary>R, G and B in one number, so the fill the graph sets on a swatch
        /// and the colour the chart reports back for it match exactly — alpha is
        /// theirs alone, the fill being faint and transparent where the line is not.</summary>
        public static int Key(Color color)
        {
            // Each channel becomes a byte and alpha is dropped, so pure red packs to 0xFF0000.
            var rgb = (Color32)color;
            return (rgb.r << 16) | (rgb.g << 8) | rgb.b;
        }

        /// <summary>
        /// Strokes the polyline through <paramref name="points"/> with the given dash
        /// pattern; dash 0 is a solid line.
        /// </summary>
        public static void StrokeDashed(Painter2D painter, IReadOnlyList<Vector2> points, int dash)
        {
            var (on, off) = Dashes[Mathf.Clamp(dash, 0, Dashes.Length - 1)];
            if (points.Count < 2) return;
            painter.BeginPath();

            if (on + off <= 0f)
            {
                painter.MoveTo(points[0]);
                for (var i = 1; i < points.Count; i++) painter.LineTo(points[i]);
                painter.Stroke();
                return;
            }

            // The phase carries across points, so the dashing is one continuous
            // pattern along the run rather than restarting at every vertex.
            var phaseIn = 0f;
            for (var i = 1; i < points.Count; i++)
            {
                var from = points[i - 1];
                var length = Vector2.Distance(from, points[i]);
                // A repeated point has zero length and would divide by zero below; skipping it
                // leaves the phase untouched.
                if (length <= 0f) continue;

                var direction = (points[i] - from) / length;
                for (var along = 0f; along < length;)
                {
                    var drawing = phaseIn < on;
                    // A step ends at the end of the current dash or gap, or at the end of the
                    // segment, whichever comes first. With (6, 6) and a 10-unit segment: draw 6
                    // (phase 6), then gap min(6, 4) = 4 (phase 10), and the next segment opens
                    // with the remaining 2 of gap.
                    var step = Mathf.Min(drawing ? on - phaseIn : on + off - phaseIn,
                        length - along);
                    if (drawing)
                    {
                        painter.MoveTo(from + direction * along);
                        painter.LineTo(from + direction * (along + step));
                    }
                    along += step;
                    phaseIn = (phaseIn + step) % (on + off);
                }
            }
            painter.Stroke();
        }

        /// <summary>
        /// The swatch shows the line it stands for, so a faint stroke reads faint
        /// and a dash reads as a dash rather than as a solid bar.
        /// </summary>
        public static void PaintSwatch(VisualElement swatch, Color color, int dash)
        {
            swatch.Clear();
            swatch.style.backgroundColor = dash == 0 ? color : Color.clear;
            if (dash == 0) return;

            swatch.style.flexDirection = FlexDirection.Row;
            swatch.style.justifyContent = Justify.SpaceBetween;
            // Dash 1 gets three bars at 26%, leaving 22% for two gaps; any other non-zero dash
            // gets five bars at 13%, leaving 35% for four gaps.
            var dashes = dash == 1 ? 3 : 5;
            for (var i = 0; i < dashes; i++)
            {
                var element = new VisualElement { name = "swatch-dash", pickingMode = PickingMode.Ignore };
                element.style.width = Length.Percent(dash == 1 ? 26f : 13f);
                element.style.height = Length.Percent(100f);
                element.style.backgroundColor = color;
                swatch.Add(element);
            }
        }

        /// <summary>Reads back the style <see cref="PaintSwatch"/> wrote on a swatch.</summary>
        public static SeriesStyle SwatchStyle(VisualElement swatch)
        {
            // Decodes by child count alone: none means solid, three means dash 1, and any other
            // count means dash 2.
            return swatch.childCount == 0
                ? new SeriesStyle(swatch.style.backgroundColor.value)
                : new SeriesStyle(swatch[0].style.backgroundColor.value,
                    swatch.childCount == 3 ? 1 : 2);
        }

        static Color32 Rgb(int hex) => new(
            (byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, byte.MaxValue);
    }
}
