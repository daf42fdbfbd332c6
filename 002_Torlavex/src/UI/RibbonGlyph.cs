/*
 * Draws a small ribbon icon as filled, outlined polygons through UI Toolkit's vector painter. The
 * constructor fixes a square size and hooks Draw into generateVisualContent. Draw scales a 24-unit
 * grid to the content width and paints five polygons in order, each filled with the current color
 * and stroked with dark ink, so later shapes cover earlier ones. Setting Color requests a repaint.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // <summary>
    // A tiny vector ribbon — two loops lying left and right, two more at the top and bottom,
    // and a knot where they cross. Pure flat-fill vector art, so the ribbon can be any color
    // with no art pipeline: Color drives every fill, Outline swaps them for translucent fills
    // under a stronger dark ink. Drawn on a 24×24 design grid scaled to the element's width.
    // </summary>
    public sealed class RibbonGlyph : VisualElement
    {
        // Default red; any color works unchanged.
        Color color = Color.red;
        public bool Outline;

        public Color Color
        {
            get => color;
            // Skipping an equal value avoids a needless repaint.
            set { if (color == value) return; color = value; MarkDirtyRepaint(); }
        }

        public RibbonGlyph(float size)
        {
            AddToClassList("ribbon-glyph");
            style.width = size;
            style.height = size;
            style.flexShrink = 0f;
            // Ignore lets pointer events pass through the icon to whatever lies beneath it.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            var p = context.painter2D;
            // Scale comes from width alone; the constructor sets width and height equal. E.g. a
            // size of 48 with no padding gives u = 2 and a 2.2-pixel stroke.
            float u = contentRect.width / 24f;      // the 24×24 design grid in pixels
            Vector2 Pt(float x, float y) => new Vector2(x * u, y * u);

            void Shape(float[] xy)
            {
                p.BeginPath();
                p.MoveTo(Pt(xy[0], xy[1]));
                for (int i = 2; i < xy.Length; i += 2) p.LineTo(Pt(xy[i], xy[i + 1]));
                p.ClosePath();
                // Outline keeps the hue but drops the fill alpha to 0.35, while the ink alpha
                // below rises from 0.55 to 0.9.
                p.fillColor = Outline ? new Color(color.r, color.g, color.b, 0.35f) : color;
                p.Fill();
                p.strokeColor = new Color(0.12f, 0.08f, 0.06f, Outline ? 0.9f : 0.55f);
                p.lineWidth = 1.1f * u;             // ~1.1 design px: reads as outlines

                p.lineJoin = LineJoin.Round;
                p.Stroke();
            }

            // Left and right loops.
            Shape(new float[] { 11, 11, 6.5f, 21, 9, 19.6f, 10.6f, 21.4f, 12.6f, 11.6f });   // left
            Shape(new float[] { 13, 11, 17.5f, 21, 15, 19.6f, 13.4f, 21.4f, 11.4f, 11.6f }); // right
            // Top and bottom loops.
            Shape(new float[] { 12, 9.5f, 4, 4.5f, 2.6f, 9, 4.4f, 13.6f });                  // top
            Shape(new float[] { 12, 9.5f, 20, 4.5f, 21.4f, 9, 19.6f, 13.6f });               // bottom
            // Knot at the crossing, drawn last so it sits on top.
            Shape(new float[] { 10.2f, 7.8f, 13.8f, 7.8f, 14.2f, 11.4f, 9.8f, 11.4f });
        }
    }
}
