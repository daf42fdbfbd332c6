/*
 * Draws a progress outline around its parent element as an absolutely positioned overlay, with a
 * spinning arrow icon and a cancel button. The caller reports state through Set and must call Tick
 * with each frame's delta time. Set opens, updates or closes a run, and Tick eases the drawn
 * fraction, runs the hold and fade, hides the overlay and raises Ended. Tick repaints every frame.
 * The outline is cached as a polyline with running lengths so any fraction can be stroked, and
 * FitHost matches the overlay to the host's world bounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// Stays hidden, and Tick does nothing, until Set is first called with isBusy true.
    /// </summary>
    public sealed class ProgressLoop : VisualElement
    {
        readonly VisualElement spinner;
        readonly Color Gold;
        readonly Button cancel;
        readonly float radius;

        /// <summary>
        /// shown is the fraction actually drawn and target the one it eases toward; Tick never
        /// leaves shown above target.
        /// </summary>
        float shown;
        float target;
        /// <summary>
        /// alpha fades from 1 to 0 only after a run closes, and hold counts down the pause at full
        /// before that fade begins.
        /// </summary>
        float alpha;
        float spin;
        float hold;
        /// <summary>
        /// pulse accumulates visible time and drives the glow's brightness wave in DrawArc.
        /// </summary>
        float pulse;
        bool busy;
        bool closing;
        int done;
        int total;

        /// <summary>
        /// Each Tick closes 1 − e^(−9·dt) of the gap; at 60 frames a second that is about 14% per
        /// frame.
        /// </summary>
        const float Ease = 9f;
        const float HoldSeconds = 0.35f;
        const float FadeSeconds = 0.45f;

        public event Action Ended;
        /// <summary>
        /// Remembers which parent already has the hover and geometry callbacks, so reattaching to
        /// the same host does not register them twice.
        /// </summary>
        VisualElement hostWatched;
        bool hovered;

        public Color Color => Gold;

        readonly List<Vector2> perimeter = new();
        readonly List<float> lengths = new();
        Rect perimeterRect;
        /// <summary>
        /// These start at -1 to match the constructor's inline offsets, and FitHost adjusts them
        /// cumulatively.
        /// </summary>
        float offsetLeft = -1, offsetRight = -1, offsetTop = -1, offsetBottom = -1;

        // Pulls each edge out to the host's world bounds, converting the gap back
        // into the host's own layout units.
        void FitHost()
        {
            if (parent == null) return;
            var host = parent.worldBound;
            var own = worldBound;
            // Before layout, world bounds can be NaN or empty, and fitting then would store
            // meaningless offsets.
            if (float.IsNaN(host.width) || float.IsNaN(own.width) || host.width <= 0f || own.width <= 0f) return;

            float left = own.xMin - host.xMin;
            float right = host.xMax - own.xMax;
            float top = own.yMin - host.yMin;
            float bottom = host.yMax - own.yMax;
            // Setting the offsets can raise another GeometryChangedEvent here; once the edges line
            // up within half a pixel in total, this return ends that cycle.
            if (Mathf.Abs(left) + Mathf.Abs(right) + Mathf.Abs(top) + Mathf.Abs(bottom) < 0.5f) return;

            // World pixels per layout unit: a host 200 px wide on screen with layout width 100
            // gives 2, so a 4 px gap on one side moves that offset by 2.
            float scale = parent.layout.width > 0f ? host.width / parent.layout.width : 1f;
            if (scale <= 0f || float.IsNaN(scale)) scale = 1f;

            // Subtracting the gap moves an edge outward when it sits inside the host and inward
            // when it overhangs.
            offsetLeft -= left / scale;
            offsetRight -= right / scale;
            offsetTop -= top / scale;
            offsetBottom -= bottom / scale;
            style.left = offsetLeft;
            style.right = offsetRight;
            style.top = offsetTop;
            style.bottom = offsetBottom;
        }

        public ProgressLoop(float cornerRadius, Color color, Action onCancel)
        {
            radius = cornerRadius;
            Gold = color;
            name = "progress-loop";
            AddToClassList("progress-loop");
            // Ignoring picks keeps the overlay from taking pointer input from the host; the cancel
            // button keeps its default mode and stays clickable.
            pickingMode = PickingMode.Ignore;

            style.position = Position.Absolute;
            // Outset by one unit on every side until FitHost replaces these with measured offsets.
            style.left = style.top = style.right = style.bottom = -1;
            generateVisualContent += DrawArc;

            spinner = new VisualElement { name = "progress-spinner", pickingMode = PickingMode.Ignore };
            spinner.AddToClassList("progress-spinner");
            spinner.style.borderTopLeftRadius = spinner.style.borderTopRightRadius =
            spinner.style.borderBottomLeftRadius = spinner.style.borderBottomRightRadius = 8;
            spinner.generateVisualContent += DrawArrows;
            Add(spinner);

            cancel = new Button(() => onCancel?.Invoke()) { name = "progress-cancel", text = "×", tooltip = "Stop remaining work" };
            cancel.AddToClassList("progress-cancel");
            cancel.style.backgroundColor = color;
            // Stopping propagation keeps the host's own click and pointer handlers from firing
            // when the button is pressed.
            cancel.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            cancel.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
            cancel.RegisterCallback<PointerUpEvent>(e => e.StopPropagation());
            Add(cancel);

            style.display = DisplayStyle.None;

            // Once attached, tracks hover on the host and keeps the ring fitted to
            // the host's bounds.
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                if (parent == null || hostWatched == parent) return;
                hostWatched = parent;
                parent.RegisterCallback<PointerEnterEvent>(_ => hovered = true);
                parent.RegisterCallback<PointerLeaveEvent>(_ => hovered = false);
                parent.RegisterCallback<GeometryChangedEvent>(_ => FitHost());
                RegisterCallback<GeometryChangedEvent>(_ => FitHost());
            });
        }

        public int Done => done;
        public int Total => total;
        public bool Busy => busy;
        public float Shown => shown;
        public float Target => target;
        /// <summary>
        /// Compares the inline display that Set and Tick write, not the resolved style.
        /// </summary>
        public bool Visible => style.display == DisplayStyle.Flex;
        public float Spin => spin;

        // Bumped each time a run finishes by reaching its end rather than being cut
        // short, so a test can see the moment the run dissolves and the flag clears.
        public int Completions { get; private set; }

        public Button CancelButton => cancel;
        public VisualElement Spinner => spinner;

        // How long a second press has to land.
        public const float ArmSeconds = 3f;
        float armedUntil = float.NegativeInfinity;
        /// <summary>
        /// True for ArmSeconds after the latest Arm; once it lapses, Tick restores the button's
        /// normal look.
        /// </summary>
        public bool Armed => armedUntil > Time.unscaledTime;

        public void Arm(int left)
        {
            // Arming again restarts the window from now instead of adding to it.
            armedUntil = Time.unscaledTime + ArmSeconds;
            cancel.AddToClassList("progress-cancel-armed");
            cancel.tooltip = Tips.StopArmed(left);
        }

        void Disarm()
        {
            armedUntil = float.NegativeInfinity;
            cancel.RemoveFromClassList("progress-cancel-armed");
            cancel.tooltip = "Stop remaining work";
        }

        /// <summary>
        /// Sets the flag the host's pointer callbacks set, so Tick swaps the spinner and cancel
        /// button just as on real hover.
        /// </summary>
        public void SimulateHover(bool on) => hovered = on;

        public void Set(bool isBusy, int doneItems, int totalItems, bool cancelled = false)
        {
            if (isBusy)
            {
                // A zero or negative total reads as no progress instead of dividing by zero.
                float to = totalItems > 0 ? Mathf.Clamp01(doneItems / (float)totalItems) : 0f;
                // A new, smaller run must not fill back up from the last one;
                // a mid-run fraction regression just pins the target lower.
                if (to < target - 0.0001f || (totalItems > total && to < shown)) shown = to;
                target = to;
                done = doneItems;
                total = totalItems;
                // Starting from idle or reviving a closing run restores full opacity and cancels
                // the hold and fade; from idle, shown is also capped at the new fraction.
                if (!busy || closing)
                {
                    alpha = 1f;
                    closing = false;
                    hold = 0f;
                    if (!busy) shown = Mathf.Min(shown, to);
                }
                busy = true;
                style.display = DisplayStyle.Flex;
            }
            else if (busy)
            {
                busy = false;
                Disarm();
                closing = true;
                // A cancelled run gets no hold. A finished one must first fill the full loop and
                // then waits HoldSeconds before fading.
                hold = cancelled ? 0f : HoldSeconds;
                if (!cancelled)
                {
                    target = 1f;
                    done = total;
                }
            }
        }

        public void Tick(float dt)
        {
            // While hidden nothing advances, including spin and pulse.
            if (style.display == DisplayStyle.None) return;
            if (armedUntil > float.NegativeInfinity && !Armed) Disarm();
            pulse += dt;
            // A lower target is taken at once, while a higher one is approached exponentially.
            shown = target < shown ? target : shown + (target - shown) * (1f - Mathf.Exp(-Ease * dt));
            // The exponential approach never quite arrives, so within 0.0015 it snaps to target.
            if (Mathf.Abs(target - shown) < 0.0015f) shown = target;
            // 300 degrees a second, wrapped to 0–360; once the run ends, the spinner stops where
            // it is.
            if (busy) spin = (spin + dt * 300f) % 360f;

            if (closing)
            {
                // A run closed short of the full loop, which only a cancel leaves, skips the wait
                // to fill; a finished one waits until shown reaches 0.999.
                bool cut = target < 1f;
                if (cut || shown >= 0.999f)
                {
                    if (hold > 0f)
                    {
                        if (hold >= HoldSeconds && target >= 1f) Completions++;
                        hold -= dt;
                    }
                    else alpha -= dt / FadeSeconds;
                }
                // A full reset, so the next run starts empty. Ended fires after the overlay is
                // hidden, and the return skips the updates below.
                if (alpha <= 0f)
                {
                    closing = false;
                    alpha = 0f;
                    shown = target = 0f;
                    total = done = 0;
                    style.display = DisplayStyle.None;
                    Ended?.Invoke();
                    return;
                }
            }

            spinner.style.rotate = new Rotate(spin);
            // While busy the spinner is fully opaque; after the run ends it fades with the ring.
            spinner.style.opacity = busy ? 1 : alpha;
            // While the host is hovered during a run, the cancel button takes the
            // spinner's place.
            cancel.style.display = busy && hovered ? DisplayStyle.Flex : DisplayStyle.None;
            spinner.style.display = busy && hovered ? DisplayStyle.None : DisplayStyle.Flex;
            // Both elements redraw every Tick, since shown, pulse and alpha change continuously.
            MarkDirtyRepaint();
            spinner.MarkDirtyRepaint();
        }

        void BuildPerimeter(Rect rect, float inset)
        {
            // The polyline depends only on the content rect, so it is rebuilt only when the size
            // changes.
            if (rect == perimeterRect && perimeter.Count > 0) return;
            perimeterRect = rect;
            perimeter.Clear();
            lengths.Clear();

            const int segments = 8;
            float left = inset, top = inset, right = rect.width - inset, bottom = rect.height - inset;
            // The radius shrinks by the inset and is capped at half the shorter inner side, never
            // below zero: a 100 by 40 rect with inset 2.5 and radius 8 gives 5.5, and with radius
            // 30 it caps at 17.5.
            float cr = Mathf.Max(0f, Mathf.Min(radius - inset, Mathf.Min(right - left, bottom - top) / 2f));

            // The path starts and ends at top centre and, with y pointing down, runs clockwise
            // through the top-right, bottom-right, bottom-left and top-left corners.
            perimeter.Add(new Vector2((left + right) / 2f, top));
            void Corner(float cx, float cy, float from)
            {
                // Each corner adds segments + 1 points, so the closed path has 4 × 9 + 2 = 38
                // points, and the straight edges are the gaps between corners.
                for (int s = 0; s <= segments; s++)
                {
                    float a = (from + 90f * s / segments) * Mathf.Deg2Rad;
                    perimeter.Add(new Vector2(cx + cr * Mathf.Cos(a), cy + cr * Mathf.Sin(a)));
                }
            }
            Corner(right - cr, top + cr, -90f);
            Corner(right - cr, bottom - cr, 0f);
            Corner(left + cr, bottom - cr, 90f);
            Corner(left + cr, top + cr, 180f);
            perimeter.Add(new Vector2((left + right) / 2f, top));

            // lengths[i] is the distance from the start to point i, so the last entry is the full
            // loop length that Stroke scales.
            float total = 0f;
            lengths.Add(0f);
            for (int i = 1; i < perimeter.Count; i++)
            {
                total += (perimeter[i] - perimeter[i - 1]).magnitude;
                lengths.Add(total);
            }
        }

        void Stroke(Painter2D painter, float fraction, float width, Color color)
        {
            // For example, a 200-unit loop at fraction 0.25 stops 50 units clockwise from top
            // centre.
            float remaining = lengths[lengths.Count - 1] * fraction;
            painter.strokeColor = color;
            painter.lineWidth = width;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;
            painter.BeginPath();
            painter.MoveTo(perimeter[0]);
            for (int i = 1; i < perimeter.Count; i++)
            {
                // At the first point that reaches the distance, the stroke ends partway along that
                // segment; earlier segments are drawn whole.
                if (lengths[i] >= remaining)
                {
                    float step = lengths[i] - lengths[i - 1];
                    // A zero-length segment, such as one inside a corner with zero radius, would
                    // divide by zero, so it uses the segment's start.
                    painter.LineTo(Vector2.Lerp(perimeter[i - 1], perimeter[i], step > 0f ? (remaining - lengths[i - 1]) / step : 0f));
                    break;
                }
                painter.LineTo(perimeter[i]);
            }
            painter.Stroke();
        }

        void DrawArc(MeshGenerationContext context)
        {
            var r = contentRect;
            if (r.width < 8f || r.height < 8f) return;
            BuildPerimeter(r, 2.5f);

            var p = context.painter2D;
            float masterAlpha = busy ? 1f : Mathf.Clamp01(alpha);
            // The faint full-loop track is drawn whenever the overlay is shown, even at zero
            // progress.
            Stroke(p, 1f, 2f, new Color(Gold.r, Gold.g, Gold.b, 0.16f * masterAlpha));

            if (shown <= 0.0005f) return;

            // wash swings between 0.5 and 1.0 once every 2π/4 ≈ 1.57 seconds of pulse, and it dims
            // only the two widest layers.
            float wash = 0.75f + 0.25f * Mathf.Sin(pulse * 4f);
            // Wide faint strokes sit under narrower brighter ones to form a glow, topped by a core
            // of the colour moved 55% toward white.
            Stroke(p, shown, 13f, new Color(Gold.r, Gold.g, Gold.b, 0.14f * wash * masterAlpha));
            Stroke(p, shown, 8f, new Color(Gold.r, Gold.g, Gold.b, 0.30f * wash * masterAlpha));
            Stroke(p, shown, 4.5f, new Color(Gold.r, Gold.g, Gold.b, 0.65f * masterAlpha));
            Stroke(p, shown, 2.4f, new Color(Mathf.Lerp(Gold.r, 1f, 0.55f), Mathf.Lerp(Gold.g, 1f, 0.55f), Mathf.Lerp(Gold.b, 1f, 0.55f), masterAlpha));
        }

        void DrawArrows(MeshGenerationContext context)
        {
            var r = spinner.contentRect;
            var c = r.center;
            float len = Mathf.Min(r.width, r.height) * 0.36f;
            var p = context.painter2D;
            p.strokeColor = Gold;
            p.fillColor = Gold;
            p.lineWidth = 1.8f;
            p.lineCap = LineCap.Round;

            // Two 125° arcs half a turn apart, each ending in a small filled head.
            foreach (float start in new[] { 20f, 200f })
            {
                p.BeginPath();
                p.Arc(c, len, Angle.Degrees(start), Angle.Degrees(start + 125f));
                p.Stroke();
                float end = (start + 125f) * Mathf.Deg2Rad;
                var tip = c + new Vector2(Mathf.Cos(end), Mathf.Sin(end)) * len;
                // back is the tangent at the arc's end, pointing toward increasing angle, and
                // along is the outward radius. The head's point lies 2.6 px ahead along the
                // tangent. Its base spans 4.8 px across the radius, 1.2 px behind the end.
                var back = new Vector2(-Mathf.Sin(end), Mathf.Cos(end));
                var along = new Vector2(Mathf.Cos(end), Mathf.Sin(end));
                p.BeginPath();
                p.MoveTo(tip + back * 2.6f);
                p.LineTo(tip - back * 1.2f + along * 2.4f);
                p.LineTo(tip - back * 1.2f - along * 2.4f);
                p.ClosePath();
                p.Fill();
            }
        }
    }
}
