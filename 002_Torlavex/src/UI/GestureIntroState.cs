/*
 * Tracks a five-step touch lesson and lays out its controls. The pad calls Start, then passes
 * every touch update to Observe. Observe adds the current step's motion to progress until that
 * step's threshold is met, then advances Step; requireRelease holds back the next step until the
 * fingers lift. Skip and Cancel act on the same state. The static helpers are separate geometry:
 * SliderPills finds a vertical span shared by the two side pads using ClipEdgeBand, SliderTrackX
 * centers a track inside a pad against safe-area insets, and PlacePanelClear finds an
 * obstacle-free spot for a panel.
 */
using System.Collections.Generic;
using Torlavex.Touch;
using UnityEngine;

namespace Torlavex.UI
{
    // <summary>
    // The five-step gesture lesson. Each step is answered by the matching gesture:
    // drag = one-finger pan, pinch = two-finger zoom, twist = two-finger rotate, left/right
    // edge = slide along one edge of the screen. The last edge completes the lesson. After a
    // step is answered, fingers still down must lift before the next step can score.
    // Pure state so it is testable without UI.
    // </summary>
    public sealed class GestureIntroState
    {
        public const int StepCount = 5;
        public const int MorningBloomGrowStep = 5;
        // Points of movement; touch deltas are divided by TouchGestures.PixelsPerPoint.
        public const float DragThresholdPoints = 20f;
        // Accumulated |ln zoom|; roughly a 13% zoom answers a pinch.
        public const float PinchLogThreshold = 0.12f;
        // Radians of twist.
        public const float TwistThresholdRadians = 0.20943952f;
        // Same logical distance as drag, and the finger must be released to score.
        public const float EdgeSlideThresholdPoints = 20f;

        /// <summary>
        /// Running total of the current step's motion in that step's unit: points for drag and
        /// edges, summed |ln zoom| for pinch, radians for twist. It is zeroed on start, cancel,
        /// every step change, and whenever the fingers lift without answering.
        /// </summary>
        private float progress;
        // After advancing, the new gesture must let go before it can score.
        private bool requireRelease;

        public bool Active { get; private set; }
        public bool Replay { get; private set; }
        public bool Completed { get; private set; }
        public bool Skipped { get; private set; }
        public GestureLessonStep Step { get; private set; }

        // For the menu label: how many of the five steps are already settled.
        public int StepsDone => Active ? (int)Step : (Completed ? StepCount : 0);

        /// <summary>
        /// Resets every flag and the accumulator, so calling it mid-lesson restarts from the drag
        /// step. Replay is only recorded here and never read by this class.
        /// </summary>
        public void Start(bool replay)
        {
            Active = true;
            Replay = replay;
            Completed = false;
            Skipped = false;
            Step = GestureLessonStep.Drag;
            progress = 0f;
            requireRelease = false;
        }

        // Jump to the next step; skipping the last one finishes the lesson.
        public void Skip()
        {
            if (!Active) return;
            progress = 0f;
            if (Step == GestureLessonStep.RightEdge)
            {
                Active = false;
                Skipped = true;
                requireRelease = false;
                return;
            }
            Step = (GestureLessonStep)((int)Step + 1);
            // Fingers still down from the skipped step must lift before the new step can score,
            // the same rule Observe applies after an answered step.
            requireRelease = true;
        }

        // The pad got shut mid-lesson.
        public void Cancel()
        {
            Active = false;
            progress = 0f;
            requireRelease = false;
        }

        // True when leaving a step past MorningBloomGrowStep, never for Soldera.
        public static bool ShouldMarkSeenOnStepLeave(int step, bool isSoldera) =>
            !isSoldera && step > MorningBloomGrowStep;

        // Feed the pad's current per-finger snapshot. Returns true exactly when the step
        // was just answered — the pad moves on, with a bubble saying what was got right.
        public bool Observe(TouchGestures touches)
        {
            if (!Active || touches == null) return false;
            // While a release is pending nothing accumulates. The update with no finger down only
            // clears the flag, so scoring resumes on the following call.
            if (requireRelease)
            {
                if (!touches.Active) requireRelease = false;
                return false;
            }
            // A non-positive scale falls back to 1, so the point conversions below never divide by
            // zero.
            float perPoint = touches.PixelsPerPoint > 0f ? touches.PixelsPerPoint : 1f;

            bool done = false;
            switch (Step)
            {
                case GestureLessonStep.Drag:
                    // Only a one-finger pan with no edge motion counts, so an edge slide can't
                    // also score the drag. E.g. with PixelsPerPoint 2, a 10-pixel pan adds 5
                    // points, and four such updates reach 20.
                    if (touches.PanFingers == 1 && touches.EdgeRise == 0f && touches.EdgeTilt == 0f
                        && touches.Pan != Vector2.zero)
                    {
                        progress += touches.Pan.magnitude / perPoint;
                        done = progress >= DragThresholdPoints;
                    }
                    break;
                case GestureLessonStep.Pinch:
                    // A zoom of exactly 1, or one that is non-positive and has no log, adds
                    // nothing. Zooming by 1.13 adds ln 1.13 ≈ 0.122, just past the threshold;
                    // zooming in and zooming out both add, because the absolute log is summed.
                    if (touches.Zoom > 0f && Mathf.Abs(touches.Zoom - 1f) > 0.0001f)
                    {
                        progress += Mathf.Abs(Mathf.Log(touches.Zoom));
                        done = progress >= PinchLogThreshold;
                    }
                    break;
                case GestureLessonStep.Twist:
                    if (touches.Twist != 0f)
                    {
                        // Either direction counts; twists add up across updates.
                        progress += Mathf.Abs(touches.Twist);
                        done = progress >= TwistThresholdRadians;
                    }
                    break;
                case GestureLessonStep.LeftEdge:
                    // Only along (or off) the left edge. EdgeRise is in logical touch pixels.
                    if (touches.EdgeRise != 0f)
                        progress += Mathf.Abs(touches.EdgeRise) / perPoint;
                    // Edge steps score only on an update with no finger down, so the distance
                    // gathered while sliding is judged at release. A slide that falls short is
                    // cleared by the reset below.
                    done = !touches.Active && progress >= EdgeSlideThresholdPoints;
                    break;
                case GestureLessonStep.RightEdge:
                    // Only along (or off) the right edge.
                    if (touches.EdgeTilt != 0f)
                        progress += Mathf.Abs(touches.EdgeTilt) / perPoint;
                    done = !touches.Active && progress >= EdgeSlideThresholdPoints;
                    break;
            }

            // For drag, pinch and twist, the motion must add up within one continuous touch:
            // lifting all fingers before the threshold discards the partial progress.
            if (!touches.Active && !done)
                progress = 0f;

            if (!done)
                return false;

            progress = 0f;
            if (Step == GestureLessonStep.RightEdge)
            {
                Active = false;
                Completed = true;
                requireRelease = false;
            }
            else
            {
                Step = (GestureLessonStep)((int)Step + 1);
                // If fingers are still down from the answered gesture, the next step waits for
                // them to lift, so one long gesture can't answer two steps.
                requireRelease = touches.Active;
            }
            return true;
        }

        // The lesson's slider pads sit in two side bands. Both pads share the vertical span
        // the bands have in common; any obstacle overlapping either band is cut out of that
        // span (SliderClipGap around it) and the longest clear run is kept, so the left and
        // right pads end at the same level. Empty rects mean “no usable pad”.
        public const float SliderClipGap = 3f;
        /// <summary>
        /// E.g. a left band at y 10..200 and a right band at y 50..300 share 50..200. An obstacle
        /// at y 100..120 beside either band splits this into 50..97 and 123..200 (gap 3), and both
        /// pads get 123..200. Obstacles are projected onto the left band's x-range so that one
        /// ClipEdgeBand call covers both sides.
        /// </summary>
        public static (Rect Left, Rect Right) SliderPills(Rect left, Rect right, IReadOnlyList<Rect> obstacles)
        {
            if (left.width <= 0f || left.height <= 0f || right.width <= 0f || right.height <= 0f)
                return (Rect.zero, Rect.zero);
            float top = Mathf.Max(left.yMin, right.yMin), bottom = Mathf.Min(left.yMax, right.yMax);
            if (bottom <= top) return (Rect.zero, Rect.zero);
            Rect bandL = Rect.MinMaxRect(left.xMin, top, left.xMax, bottom);
            // Obstacles over either band, projected onto the left band.
            var extra = new List<Rect>();
            if (obstacles != null) foreach (Rect r in obstacles)
            {
                if (r.width <= 0f || r.height <= 0f) continue;
                // The 2-unit tolerance counts obstacles that merely touch a band's side as
                // overlapping it, the same horizontal test ClipEdgeBand applies.
                bool ev = r.xMax > left.xMin - 2f && r.xMin < left.xMax + 2f;
                bool od = r.xMax > right.xMin - 2f && r.xMin < right.xMax + 2f;
                if (ev || od) extra.Add(new Rect(bandL.xMin, r.yMin, bandL.width, r.height));
            }
            // The right pad takes the same clear span as the left one.
            Rect bandR = ClipEdgeBand(bandL, extra, SliderClipGap);
            if (bandR.height <= 0f) return (Rect.zero, Rect.zero);
            return (bandR, Rect.MinMaxRect(right.xMin, bandR.yMin, right.xMax, bandR.yMax));
        }

        // Horizontal center of one edge pad's track: the track's outer end is pulled in by
        // the safe-area inset of that side, but never to less than 24 wide within the pad.
        public static float SliderTrackX(Rect pill, InterfaceLayout.Insets safe, float screenWidth, bool right)
        {
            // For a left pad at x 0..100 with a left inset of 40, the track starts at 40 and
            // centers at 70. With an inset of 90 it starts at 76, keeping 24 wide, and centers at
            // 88. The right pad mirrors this from screenWidth minus the right inset.
            float ix = right ? pill.xMin : Mathf.Max(pill.xMin, Mathf.Min(safe.Left, pill.xMax - 24f));
            float rx = right ? Mathf.Min(pill.xMax, Mathf.Max(screenWidth - safe.Right, pill.xMin + 24f)) : pill.xMax;
            return 0.5f * (ix + rx);
        }

        // The longest run of `band` left after cutting out every obstacle that overlaps it
        // (widened by `gap`). Empty when no run of at least 24 remains; the band itself when
        // there are no obstacles. Pure, testable.
        public static Rect ClipEdgeBand(Rect band, IReadOnlyList<Rect> obstacles, float gap = 4f)
        {
            if (band.width <= 0f || band.height <= 0f || obstacles == null || obstacles.Count == 0)
                return band;
            // Starts from one span covering the whole band. Each obstacle splits every span it
            // overlaps into the parts above and below it, and span order stays top to bottom.
            var spans = new List<(float Top, float Bottom)> { (band.yMin, band.yMax) };
            foreach (Rect r in obstacles)
            {
                if (r.width <= 0f || r.height <= 0f) continue;
                if (r.xMax <= band.xMin - 2f || r.xMin >= band.xMax + 2f) continue;
                float cut = r.yMin - gap, below = r.yMax + gap;
                var next = new List<(float Top, float Bottom)>(spans.Count + 1);
                foreach ((float t, float b) in spans)
                {
                    // Spans clear of the widened obstacle pass through unchanged, and a span the
                    // obstacle fully covers is dropped. E.g. span 0..100 with an obstacle at y
                    // 40..50 and gap 4 leaves 0..36 and 54..100.
                    if (below <= t || cut >= b) { next.Add((t, b)); continue; }
                    if (cut > t) next.Add((t, cut));
                    if (below < b) next.Add((below, b));
                }
                spans = next;
                if (spans.Count == 0) return Rect.zero;
            }
            (float Top, float Bottom) main = (0f, 0f);
            // Strict comparison keeps the first of equally long spans; in the example above,
            // 54..100 (46) beats 0..36 (36).
            foreach ((float t, float b) in spans)
                if (b - t > main.Bottom - main.Top) main = (t, b);
            if (main.Bottom - main.Top < 24f) return Rect.zero; // too little run to be a usable pad
            return Rect.MinMaxRect(band.xMin, main.Top, band.xMax, main.Bottom);
        }

        // Where a panel the size of `preferred` fits inside `bounds` without coming within
        // `gap` of any obstacle: the preferred spot (clamped into bounds) if it is free;
        // otherwise the free candidate whose center is nearest the preferred center;
        // otherwise null. Ties keep the earlier candidate. Pure and testable.
        public static Rect? PlacePanelClear(
            Rect preferred, Rect bounds, IReadOnlyList<Rect> obstacles, float gap = 6f)
        {
            float w = preferred.width, h = preferred.height;
            // Null when the panel has no size or can't fit inside bounds at all; past this check,
            // Clamped always yields a rect fully inside bounds.
            if (w <= 0f || h <= 0f || bounds.width < w || bounds.height < h) return null;

            Rect Clamped(float x, float y) => new Rect(
                Mathf.Clamp(x, bounds.xMin, bounds.xMax - w),
                Mathf.Clamp(y, bounds.yMin, bounds.yMax - h), w, h);
            bool Free(Rect r)
            {
                if (obstacles == null) return true;
                foreach (Rect o in obstacles)
                {
                    if (o.width <= 0f || o.height <= 0f) continue;
                    // Each obstacle is grown by gap on every side. A panel exactly at the gap
                    // distance counts as free.
                    if (r.xMax > o.xMin - gap && r.xMin < o.xMax + gap
                        && r.yMax > o.yMin - gap && r.yMin < o.yMax + gap) return false;
                }
                return true;
            }

            Rect pref = Clamped(preferred.x, preferred.y);
            if (Free(pref)) return pref;
            // Candidates are the clamped preferred spot, both bounds edges, the bounds center and,
            // for each obstacle, the spots just before and just after it at gap distance. Every x
            // is tried with every y.
            var xs = new List<float> { pref.x, bounds.xMin, bounds.xMax - w, bounds.center.x - w * 0.5f };
            var ys = new List<float> { pref.y, bounds.yMin, bounds.yMax - h, bounds.center.y - h * 0.5f };
            if (obstacles != null) foreach (Rect o in obstacles)
            {
                if (o.width <= 0f || o.height <= 0f) continue;
                xs.Add(o.xMin - gap - w); xs.Add(o.xMax + gap);
                ys.Add(o.yMin - gap - h); ys.Add(o.yMax + gap);
            }
            Rect? best = null;
            float bestD = float.PositiveInfinity;
            Vector2 want = preferred.center;
            // Each candidate is clamped before it is tested, so obstacle-adjacent spots that fall
            // outside bounds become edge positions. Distance is squared and measured to the
            // unclamped preferred center, and strict < keeps the earlier candidate on ties.
            foreach (float x in xs) foreach (float y in ys)
            {
                Rect r = Clamped(x, y);
                if (!Free(r)) continue;
                float d = (r.center - want).sqrMagnitude;
                if (d < bestD) { bestD = d; best = r; }
            }
            return best;
        }
    }
}
