/*
 * Draws three chevrons spaced across the element in a palette colour, in one of three looks. Off
 * draws them at full opacity, and Paused swaps the middle chevron for two vertical bars. Flowing
 * resumes a 60 ms repaint tick, and each redraw sets the chevrons' opacity from unscaled time, so
 * a fade runs from left to right. Setting State pauses or resumes the tick and repaints.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// The compost share's directional arrow, updated in place.
    public sealed class CompostArrow : VisualElement
    {
        public enum Look { Off, Paused, Flowing }

        // Palette token the strokes are drawn in.
        public string StrokeToken = "text";

        public CompostArrow(float width, float height)
        {
            style.width = width;
            style.height = height;
            // The arrow itself must not stop the pick.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            // The tick starts paused and runs only while State is Flowing, so the other looks are
            // redrawn only when something changes.
            tick = schedule.Execute(MarkDirtyRepaint).Every(60);
            tick.Pause();
        }

        private readonly IVisualElementScheduledItem tick;
        private Look look;

        public Look State
        {
            get => look;
            set
            {
                if (look == value)
                {
                    return;
                }
                look = value;
                if (value == Look.Flowing)
                {
                    tick.Resume();
                }
                else
                {
                    tick.Pause();
                }
                MarkDirtyRepaint();
            }
        }

        private void Draw(MeshGenerationContext context)
        {
            var painter = context.painter2D;
            float width = contentRect.width;
            float height = contentRect.height;
            if (width <= 0 || height <= 0)
            {
                return;
            }
            var stroke = UiPalette.Color(StrokeToken);
            painter.lineWidth = Mathf.Max(1.5f, height * 0.13f);
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;
            // flow: 0.7s linear, each stroke a third of a cycle behind the one before, front-loaded.
            float phase = look == Look.Flowing ? Mathf.Repeat(Time.unscaledTime / 0.7f, 1f) : 0f;
            for (int i = 0; i < 3; i++)
            {
                // Chevron centres fall at 22%, 50% and 78% of the width.
                float x = width * (0.22f + 0.28f * i);
                float opacity = 1f;
                if (look == Look.Flowing)
                {
                    float t = Mathf.Repeat(phase - i / 3f, 1f);
                    // Each chevron drops from full to 0.3 opacity during the first third of its
                    // own cycle, then holds at 0.3. At phase 0.1 the first chevron has t 0.1 and
                    // opacity 0.79, while the second has t about 0.77 and stays at 0.3.
                    opacity = 0.3f + 0.7f * (t < 1f / 3f ? 1f - 3 * t : 0f);
                }
                painter.strokeColor = new Color(stroke.r, stroke.g, stroke.b, stroke.a * opacity);
                if (look == Look.Paused && i == 1)
                {
                    // Paused glyph: the two vertical strokes of ▌▌.
                    foreach (float dx in new[] { -0.09f, 0.09f })
                    {
                        painter.BeginPath();
                        // The two bars sit 0.09 of the height on either side of the middle
                        // chevron's centre and span 30% to 70% of the height.
                        painter.MoveTo(new Vector2(x + height * dx, height * 0.30f));
                        painter.LineTo(new Vector2(x + height * dx, height * 0.70f));
                        painter.Stroke();
                    }
                    continue;
                }
                painter.BeginPath();
                // Each chevron runs from upper left to a tip at mid-height and back to lower left,
                // all in proportion to the height.
                painter.MoveTo(new Vector2(x - height * 0.14f, height * 0.27f));
                painter.LineTo(new Vector2(x + height * 0.12f, height * 0.50f));
                painter.LineTo(new Vector2(x - height * 0.14f, height * 0.73f));
                painter.Stroke();
            }
        }
    }
}
