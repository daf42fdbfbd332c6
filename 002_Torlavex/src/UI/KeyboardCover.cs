/*
 * The on-screen keyboard and the part of the screen it covers. IsTextBox tells the fields that
 * raise a keyboard; Height gives the keyboard's height in points (a simulated one when a test sets
 * Simulated); a Watch reads, once a frame, the focused text box and how much the keyboard covers,
 * and is Settling for a short while after that cover changes, while the keyboard slides in or out.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public static class KeyboardCover
    {
        /// A keyboard this many points tall stands in for the device's, for tests; null for the real one.
        public static float? Simulated;

        /// Whether focusing the element raises a keyboard: an editable text field.
        public static bool IsTextBox(Focusable element) => element switch
        {
            TextInputBaseField<string> text => !text.isReadOnly,
            TextInputBaseField<int> number => !number.isReadOnly,
            TextInputBaseField<long> number => !number.isReadOnly,
            TextInputBaseField<float> number => !number.isReadOnly,
            TextInputBaseField<double> number => !number.isReadOnly,
            _ => false,
        };

        /// The text editing of a text field, through which its keyboard is reached; null for anything else.
        public static ITextEdition TextEdition(VisualElement element) => element switch
        {
            TextInputBaseField<string> text => text.textEdition,
            TextInputBaseField<int> number => number.textEdition,
            TextInputBaseField<long> number => number.textEdition,
            TextInputBaseField<float> number => number.textEdition,
            TextInputBaseField<double> number => number.textEdition,
            _ => null,
        };

        /// The keyboard's height in points at this scale; 0 while none is up.
        public static float Height(float scale)
        {
            if (Simulated is float simulated) return simulated;
            if (!TouchScreenKeyboard.visible) return 0f;
            return TouchScreenKeyboard.area.height / Mathf.Max(0.01f, scale);
        }

        /// Scrolls the scroll view holding the element so the element shows.
        public static void ScrollIntoView(VisualElement element)
        {
            for (var e = element?.parent; e != null; e = e.parent)
                if (e is ScrollView scroll) { scroll.ScrollTo(element); return; }
        }

        /// Follows the focused text box and the keyboard's cover from frame to frame.
        public sealed class Watch
        {
            const float SettleSeconds = 0.6f;
            float cover;
            float changedAt = float.NegativeInfinity;

            /// Whether the cover changed a moment ago and the keyboard may still be moving.
            public bool Settling => Time.unscaledTime - changedAt < SettleSeconds;

            /// The focused text box (null when the focus is not one) and the points the keyboard
            /// covers for it (0 without a text box).
            public (VisualElement, float) Read(Focusable focused, float scale)
            {
                var box = IsTextBox(focused) ? focused as VisualElement : null;
                float now = box != null ? Height(scale) : 0f;
                if (Mathf.Abs(now - cover) > 0.5f) changedAt = Time.unscaledTime;
                cover = now;
                return (box, now);
            }
        }
    }
}
