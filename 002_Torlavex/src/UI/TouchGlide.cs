/*
 * Stops a touch scroll view's inertial glide where its scroller reaches either end. One
 * trickle-down callback on the root sees the float change events of every descendant. It keeps
 * only those from a scroll view's own scroller slider moving into an end. It then sets the view's
 * deceleration rate to zero and schedules the old rate back after PauseMs.
 */
using System;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// On a touchscreen a scroll view keeps gliding on its own inertia until the scroller reaches its end, where
    /// the glide stops abruptly. While a thumb arrives at an end, the inertia is switched off for a moment, so
    /// the glide ends there instead of sliding the last stretch into it.
    /// </summary>
    public static class TouchGlide
    {
        /// <summary>How long the glide stays switched off after a thumb reaches an end, in milliseconds.</summary>
        public const long PauseMs = 100;

        /// <summary>
        /// Tolerance in scroller value units: with lowValue 0 and highValue 300, a value of 299.6
        /// reached while rising counts as the far end.
        /// </summary>
        const float Edge = 0.5f;

        /// <summary>Makes the scroll views under <paramref name="root"/> stop gliding when their scroller's
        /// thumb moves to either end.</summary>
        public static void EndAtEdges(VisualElement root)
        {
            root.RegisterCallback<ChangeEvent<float>>(OnValue, TrickleDown.TrickleDown);
        }

        static void OnValue(ChangeEvent<float> evt)
        {
            //Only a scroll view's own scroller thumb, arriving at either end while moving towards it.
            if (evt.target is not VisualElement thumb
                || thumb.GetFirstAncestorOfType<Scroller>() is not { } scroller
                || scroller.slider != thumb
                || scroller.GetFirstAncestorOfType<ScrollView>() is not { } view
                || (view.verticalScroller != scroller && view.horizontalScroller != scroller)
                || !(evt.newValue <= System.Math.Min(scroller.lowValue, scroller.highValue) + Edge && evt.previousValue > evt.newValue
                    || evt.newValue >= System.Math.Max(scroller.lowValue, scroller.highValue) - Edge && evt.previousValue < evt.newValue)
                || view.scrollDecelerationRate <= 0)
                return;
            // While a pause runs the rate is zero and the guard above returns, so a second arrival
            // never captures zero as the rate to restore.
            var rate = view.scrollDecelerationRate;
            view.scrollDecelerationRate = 0;
            view.schedule.Execute(() => view.scrollDecelerationRate = rate).StartingIn(PauseMs);
        }
    }
}
