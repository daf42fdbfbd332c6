/*
 * Draws a row of leaf shapes with a vector painter to show progress through a lesson's steps. Set
 * stores the leaf count, the one-based current step and whether the lesson is won, and asks for a
 * repaint only when one of them changed. Draw then lays the leaves out at a fixed pitch, narrowed
 * when the box is too small. Each leaf is a closed two-curve outline plus a stem.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// A strip of leaves, one per step: passed steps filled, the current step
    /// drawn full size in its own color, the rest outlined. The leaves shrink
    /// to fit when the container is narrower than the strip.
    public sealed class StepLeaves : VisualElement
    {
        const float Pitch = 13f;
        const float Height = 12f;
        static readonly Color PassedFill = new Color32(0x8D, 0xAA, 0x7E, 0xFF);
        static readonly Color CurrentFill = new Color32(0xE9, 0xA6, 0xA1, 0xFF);

        public int Count { get; private set; }
        public int Step { get; private set; }
        public bool Won { get; private set; }

        public StepLeaves(string name)
        {
            this.name = name;
            pickingMode = PickingMode.Ignore;
            AddToClassList("coach-leaves");
            style.height = Height;
            style.flexShrink = 1f;
            style.minWidth = 0f;
            generateVisualContent += Draw;
        }

        /// Count the leaves, Step the current step,
        /// Won whether the check has passed.
        public void Set(int count, int step, bool won)
        {
            if (count == Count && step == Step && won == Won)
                return;
            // Width is set only when the count changes, asking for a full-pitch strip; flexShrink
            // and a zero minWidth let the layout narrow it.
            if (count != Count)
                style.width = count * Pitch;
            Count = count;
            Step = step;
            Won = won;
            MarkDirtyRepaint();
        }

        void Draw(MeshGenerationContext context)
        {
            Rect box = contentRect;
            if (Count <= 0 || box.width <= 0f || box.height <= 0f)
                return;
            // Example: 5 leaves in a 40-pixel box give a pitch of 8, so each non-current leaf is 8
            // × 0.82 = 6.56 across.
            float pitch = Mathf.Min(Pitch, box.width / Count);
            Painter2D p = context.painter2D;
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            for (int i = 0; i < Count; i++)
            {
                // Step is one-based: Step 2 of 3, not won, fills leaf 0 as passed, marks leaf 1
                // current and outlines leaf 2. Step 0 outlines every leaf, and Won fills them all.
                bool passed = Won || i < Step - 1;
                bool current = !Won && i == Step - 1;
                float size = Mathf.Min(pitch, box.height) * (current ? 1f : 0.82f);
                var centre = new Vector2(box.x + pitch * (i + 0.5f), box.y + box.height / 2f);
                DrawLeaf(p, centre, size, passed ? PassedFill : current ? CurrentFill : (Color?)null);
            }
        }

        /// One leaf (two tapered petals about a diagonal midrib and a stem),
        /// filled when it wears a status.
        static void DrawLeaf(Painter2D p, Vector2 centre, float size, Color? fill)
        {
            float r = size / 2f;
            var base_ = centre + new Vector2(-r * 0.8f, r * 0.8f);
            var mid = centre + new Vector2(-r * 0.45f, r * 0.45f);
            var tip = centre + new Vector2(r * 0.8f, -r * 0.8f);
            var along = tip - mid;
            // A perpendicular to the midrib, 30% of its length, that sets how far the petals swell
            // on each side.
            var off = new Vector2(along.y, -along.x).normalized * (along.magnitude * 0.30f);
            p.BeginPath();
            p.MoveTo(mid);
            // The two curves run on opposite sides of the midrib and meet at mid and tip to close
            // the leaf.
            p.BezierCurveTo(mid + along * 0.2f + off, mid + along * 0.75f + off * 0.8f, tip);
            p.BezierCurveTo(mid + along * 0.75f - off * 0.8f, mid + along * 0.2f - off, mid);
            p.ClosePath();
            if (fill is Color filled)
            {
                p.fillColor = filled;
                p.Fill();
            }
            // The stroke comes after the fill so the outline sits on top, and its width never
            // falls below one pixel.
            p.strokeColor = CoachPaper.Ink;
            p.lineWidth = Mathf.Max(1f, size * 0.1f);
            p.Stroke();
            p.BeginPath();
            p.MoveTo(base_);
            p.LineTo(mid);
            p.Stroke();
        }
    }
}
