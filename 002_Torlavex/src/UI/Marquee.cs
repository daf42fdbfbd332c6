/*
 * Holds one Label in a strip. When the text is wider than the strip, it slides the text left until
 * the end shows, waits, jumps back to the start and waits again. A tick every 33 ms, running only
 * while attached, advances offset. Apply turns offset, or centring when the text fits, into the
 * label's translate, and geometry changes call Apply so the position follows resizes. FitText
 * instead sizes the strip to its text.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // One line of text at a fixed size, turned back and forth when it is
    // wider than the strip it is shown in rather than getting smaller.
    public sealed class Marquee : VisualElement
    {
        // pixels/second and the seconds each end waits before turning
        public const float Speed = 22f, StartHold = 2f, EndHold = 2f, ClickHold = 5f;
        readonly Label label;
        /// <summary>
        /// offset is how far left the text has moved, from 0 to the overflow; before holdUntil, in
        /// unscaled time, Tick leaves it still.
        /// </summary>
        float offset, holdUntil, lastTick;
        bool atEnd;
        IVisualElementScheduledItem ticker;
        // Whether the text sits in the middle once it all fits. A
        // moving sentence keeps being measured from its left, which is
        // what keeps its swing ending on its last word.
        public bool Centered;
        bool fitText;

        public Marquee(params string[] textClasses)
        {
            AddToClassList("marquee");
            label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList("marquee-text");
            foreach (string c in textClasses) label.AddToClassList(c);
            Add(label);
            // A tap starts the sentence again rather than leaving it
            // mid-word.
            RegisterCallback<ClickEvent>(_ => Restart(ClickHold));
            RegisterCallback<GeometryChangedEvent>(_ => Apply());
            // When FitText is on, a change in the label's size resizes the strip first, then
            // places the text again.
            label.RegisterCallback<GeometryChangedEvent>(_ => { FitToText(); Apply(); });
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                if (ticker == null) ticker = schedule.Execute(Tick).Every(33);
                ticker.Resume();
                // Every attach starts from the beginning, with the normal wait.
                Restart(StartHold);
            });
            RegisterCallback<DetachFromPanelEvent>(_ => ticker?.Pause());
        }

        public string Text { get { return label.text; } set { SetText(value, true); } }

        public void SetText(string text, bool restart)
        {
            text ??= "";
            // Unchanged text returns early, so a refresh does not restart the scroll.
            if (label.text == text) return;
            label.text = text;
            if (restart) Restart(StartHold);
        }

        public Label Label { get { return label; } }
        public float Offset { get { return offset; } }
        /// <summary>
        /// Half a pixel of slack, so rounding does not start a scroll.
        /// </summary>
        public bool Overflowing { get { return Overflow > 0.5f; } }

        float Overflow
        {
            get
            {
                // Label width minus strip width: positive when the text is too wide, negative when
                // it fits, and 0 before either is laid out.
                float width = label.layout.width, strip = contentRect.width;
                return float.IsNaN(width) || float.IsNaN(strip) || strip <= 0f ? 0f : width - strip;
            }
        }

        public void Restart(float hold)
        {
            offset = 0f; atEnd = false;
            holdUntil = Time.unscaledTime + hold;
            lastTick = Time.unscaledTime;
            Apply();
        }

        void Tick()
        {
            float now = Time.unscaledTime;
            // Capped at a tenth of a second, so the text does not leap after a stall.
            float dt = Mathf.Clamp(now - lastTick, 0f, 0.1f);
            lastTick = now;
            float overflow = Overflow;
            if (overflow <= 0.5f)
            {
                // Snaps back when the text comes to fit.
                if (offset != 0f) { offset = 0f; atEnd = false; Apply(); }
                return;
            }
            if (now < holdUntil) return;
            // After the end hold it returns to the start in one jump, not by scrolling back.
            if (atEnd) { Restart(StartHold); return; }
            // At 22 px/s and 33 ms ticks each step is about 0.73 px, so 44 px of overflow takes
            // two seconds after the start hold.
            offset = Mathf.Min(overflow, offset + Speed * dt);
            if (offset >= overflow) { atEnd = true; holdUntil = now + EndHold; }
            Apply();
        }

        // Sized to what the text actually is rather than to the strip it
        // is shown in.
        public bool FitText
        {
            get { return fitText; }
            set { fitText = value; FitToText(); }
        }

        // From the label's laid-out width, with its text's own measured
        // size as the answer while that is not known yet.
        void FitToText()
        {
            if (!fitText) return;
            float strip = label.layout.width;
            if (float.IsNaN(strip) || strip <= 0f)
                strip = label.MeasureTextSize(label.text ?? "", 0f, MeasureMode.Undefined,
                    0f, MeasureMode.Undefined).x;
            if (float.IsNaN(strip)) return;
            float width = Mathf.Ceil(strip);
            // Writing the same width back would be another layout pass
            // for nothing.
            var pinned = style.width;
            // The width stays as it is when it is already set to the same whole number of pixels.
            if (pinned.keyword == StyleKeyword.Undefined && Mathf.Approximately(pinned.value.value, width)) return;
            style.width = width;
        }

        void Apply()
        {
            // Centred when it all fits and it is being asked for. Once it
            // overflows there is no gap to centre into and it scrolls.
            float overflow = Overflow;
            // A 100 px label in a 160 px strip has an overflow of -60, so centring moves it right
            // by 30; otherwise it moves left by offset.
            label.style.translate = new Translate(Centered && overflow < 0f ? -overflow / 2f : -offset, 0);
        }
    }
}
