/*
 * Shrinks a label's font in half-point steps from its base size until the text fits its content
 * box, no smaller than a floor, and switches to an ellipsis when even the floor does not fit.
 * Shrink attaches a per-label Fit record, held in a weak table so it lives only as long as the
 * label, and reruns Apply on each geometry change and every 50 ms; Refit reruns it at once. Apply
 * skips unchanged input and warns once about a box that changes along with the size just written.
 * Otherwise it rewrites the inline font size and text overflow, and Fits measures every trial at
 * the current size and scales the result, so no trial size is ever written.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// Makes a label's font size follow its words, so that a label which is told a
    /// new string is re-measured against its own box every time. A label that does
    /// not fit even at the floor ends in an ellipsis there.
    ///
    /// A label whose box changes in the same frame the fit wrote a size that still
    /// holds has a width that follows its own size; it is flagged once.
    /// </summary>
    public static class TextFit
    {
        /// <summary>
        /// BaseSize is the unshrunk size and Applied the last size chosen. WroteAt and
        /// WritesThatFrame record the frame of the last size change and how many changes happened
        /// in it.
        /// </summary>
        private sealed class Fit
        {
            /// <summary>The string the decision was made for.</summary>
            public string Text;
            /// <summary>The box it was made for.</summary>
            public Rect Box;
            public float BaseSize;
            public float Minimum;
            public float Applied;
            public int WritesThatFrame;
            public bool Warned;
            /// <summary>
            /// This starts far in the past, so the first frame can never match it.
            /// </summary>
            public int WroteAt = -100;
        }

        private static readonly ConditionalWeakTable<Label, Fit> fits = new();
        /// <summary>0.5pt steps; 8.5pt floor keeps the label glyph legible at panel scale.</summary>
        public const float MinimumSize = 8.5f;
        private const float Step = 0.5f;
        /// <summary>
        /// Fits subtracts this from the box width and height, so the text must clear the box by
        /// half a unit.
        /// </summary>
        private const float Tolerance = 0.5f;

        /// <summary>Shrink-to-fit now; again on geometry change or text change.</summary>
        /// <param name="minimum">The smallest size the label may shrink to.</param>
        public static Label Shrink(Label label, float minimum = MinimumSize)
        {
            var fit = new Fit { Minimum = minimum };
            fits.AddOrUpdate(label, fit);
            label.RegisterCallback<GeometryChangedEvent>(_ => Apply(label, fit, minimum));
            // The poll means a changed text is picked up even when Refit is not called and the box
            // does not change.
            label.schedule.Execute(() => Apply(label, fit, minimum)).Every(50);
            return label;
        }

        /// <summary>Call after changing label.text.</summary>
        public static void Refit(Label label)
        {
            // Labels never passed to Shrink are ignored.
            if (label != null && fits.TryGetValue(label, out Fit fit)) Apply(label, fit, fit.Minimum);
        }

        private static void Apply(Label label, Fit fit, float minimum)
        {
            // Nothing is decided until the label is in a panel, with a non-empty box, text and a
            // resolved size.
            if (label.panel == null) return;
            Rect box = label.contentRect;
            if (box.width <= 0 || box.height <= 0 || string.IsNullOrEmpty(label.text)) return;

            float current = label.resolvedStyle.fontSize;
            if (current <= 0) return;

            // Text, box and size are all unchanged, so the last decision stands.
            if (label.text == fit.Text && box == fit.Box
                && Mathf.Abs(current - fit.Applied) < 0.01f) return;
            // Only the width is compared here, so a box that only moved or changed height keeps
            // the decision and just records the new box.
            if (label.text == fit.Text && Mathf.Abs(box.width - fit.Box.width) < 0.01f
                && fit.Applied > 0 && Mathf.Abs(current - fit.Applied) < 0.01f)
            {
                fit.Box = box;
                return;
            }

            // The box moved in the same frame the fit wrote a size that still holds:
            // either the fit has written twice this frame, or the text fits at the
            // current size. The size is kept and the label is flagged once.
            if (label.text == fit.Text && fit.Applied > 0
                && Mathf.Abs(current - fit.Applied) < 0.01f && fit.WroteAt == Time.frameCount
                && (fit.WritesThatFrame >= 2 || Fits(label, box, current, current, 0.01f)))
            {
                // Warned is never reset, so a label warns at most once per Fit.
                if (!fit.Warned)
                {
                    fit.Warned = true;
                    Debug.LogWarning("TextFit: the box of " + LayoutLoopProbe.Describe(label)
                        + " \"" + label.text + "\" changed with its own font size "
                        + $"({fit.Box.width:0.#} pt wide at the decision, {box.width:0.#} pt at "
                        + $"{current:0.#} px): its width follows its words, or a "
                        + "neighbour's. Give it a width, flex-grow with min-width 0, absolute left and right, or align-self: stretch (TextFit.cs).");
                }
                // The new box is still recorded, so the next tick compares against it.
                fit.Box = box;
                return;
            }

            // The base is read from the first fit. If style drives the size back
            // later, that later size becomes the base again, so the shrink never
            // compounds across frames.
            if (label.style.fontSize.keyword != StyleKeyword.Undefined || fit.BaseSize <= 0f)
                fit.BaseSize = current;
            fit.Text = label.text;
            fit.Box = box;

            float size = fit.BaseSize;
            while (size - Step >= minimum - 0.01f && !Fits(label, box, current, size)) size -= Step;

            // True when the chosen size fits, including the case where no shrinking was needed.
            bool shrunk = Fits(label, box, current, size);
            bool atBase = Mathf.Abs(size - fit.BaseSize) < 0.01f;

            // Restore by clearing the inline style, so a missing name or stylesheet
            // entry can't leave a stale inline size pinned.
            StyleLength sizeNow = label.style.fontSize;
            if (atBase && sizeNow.keyword != StyleKeyword.Null)
            {
                label.style.fontSize = StyleKeyword.Null;
            }
            // A size that differs from the one written is set once (the comparison
            // reads the last written value, so a write is never compounded).
            else if (!atBase && (sizeNow.keyword != StyleKeyword.Undefined || Mathf.Abs(sizeNow.value.value - size) > 0.01f))
            {
                label.style.fontSize = size;
            }
            // A second size change within one frame is what the layout-loop check above looks for.
            if (Mathf.Abs(size - current) > 0.01f)
            {
                fit.WritesThatFrame = fit.WroteAt == Time.frameCount ? fit.WritesThatFrame + 1 : 1;
                fit.WroteAt = Time.frameCount;
            }
            fit.Applied = size;

            var overflow = label.style.textOverflow;
            // Each overflow write happens only when the inline value differs, so a settled label
            // writes nothing.
            if (shrunk && overflow.keyword != StyleKeyword.Null)
            {
                label.style.textOverflow = StyleKeyword.Null;
            }
            else if (!shrunk && (overflow.keyword != StyleKeyword.Undefined ||
                                 overflow.value != TextOverflow.Ellipsis))
            {
                label.style.textOverflow = TextOverflow.Ellipsis;
            }

            // This warns on each Apply that ends without a fit, not just once.
            if (!shrunk)
                Debug.LogWarning($"TextFit: \"{label.text}\" does not fit {box.width:0}×{box.height:0} even at {size:0.#} px; it ends in an ellipsis.");
        }

        /// <summary>At `size`, can this label's text live in its box? Under a
        /// wrapping white-space, every word must fit the width and the wrapped text
        /// the height; otherwise the whole text must fit the width. Sizes are
        /// measured at the current size and scaled.</summary>
        private static bool Fits(Label label, Rect box, float current, float size,
            float tolerance = Tolerance)
        {
            // The ratio from the current size to the trial size, with both rounded up to whole
            // units: a current size of 14 and a trial of 10.5 give 11/14.
            float q = Mathf.Ceil(size - 0.01f) / Mathf.Ceil(current - 0.01f);
            WhiteSpace whiteSpace = label.resolvedStyle.whiteSpace;
            // Measured on a quantized size, as the fit's own writes are.
            if (whiteSpace is not (WhiteSpace.NoWrap or WhiteSpace.Pre))
            {
                // Words are split on spaces only, and a single word wider than the box fails on
                // its own, since it cannot wrap. The whole text is then wrapped at the width that
                // the box has at the trial size, and its height is scaled back.
                foreach (string word in label.text.Split(' '))
                    if (word.Length > 0
                        && label.MeasureTextSize(word, 0f, VisualElement.MeasureMode.Undefined,
                            0f, VisualElement.MeasureMode.Undefined).x * q > box.width - tolerance)
                        return false;
                return label.MeasureTextSize(label.text, (box.width - tolerance) / q,
                    VisualElement.MeasureMode.Exactly, 0f, VisualElement.MeasureMode.Undefined).y * q
                    <= box.height - tolerance;
            }
            // NoWrap and Pre give one line, so only the width is checked.
            float width = label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined,
                0f, VisualElement.MeasureMode.Undefined).x;
            return width * q <= box.width - tolerance;
        }
    }
}
