/*
 * Draws a progress ring around the player's portrait and level badge, animates it with a scheduled
 * tick, and plays a glow on a level-up. Set moves the arc within a level. LevelUp sets the target
 * to full. When Tick sees the arc reach full, it shows the new number and starts the glow. After
 * the glow, Tick restarts the arc from zero towards the stored share of the new level.
 * pendingLevel, glowStarted, afterLevelUp and latestLevel are the state that lets Set record
 * values without disturbing a level-up under way. The ticker runs only while the arc is moving or
 * a glow lasts.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // The arc around the player's badge, a share of the level it is
    // measured against: zero to one while the level stays the same,
    // filled to the top and restarted on the new level when it goes
    // up, so a level-up is the bar emptying while the number rises
    // with it rather than a second display it has to track.
    //
    // Drawn with Painter2D over the whole outline instead of held in
    // two borders, because a border cannot be cut at a fraction of a
    // circle.
    public sealed class LevelRing : VisualElement
    {
        public event Action GlowStarted;
        public event Action LevelShown;
        /// <summary>
        /// The number on the badge, which can lag latestLevel, the newest level any call has given.
        /// </summary>
        public int Level { get; private set; } = 1;
        public float Shown { get { return shown; } }
        // The fraction the ring is animating towards; while a level-up
        // is pending, the share of the level after it.
        public float Target
        {
            get { return pendingLevel >= 0 ? afterLevelUp : target; }
        }
        public bool Glowing { get { return glowStarted >= 0f; } }
        /// <summary>
        /// True from a LevelUp call until its glow ends, the window in which Set only records.
        /// </summary>
        public bool LevelingUp { get { return pendingLevel >= 0 || Glowing; } }

        const float Stroke = 4f;
        const float FillSeconds = 0.6f;
        const float GlowSeconds = 1.4f;
        static readonly Color Track = new Color(1, 1, 1, 0.16f);
        /// <summary>
        /// -1 means no level-up is waiting for the arc to fill; glowStarted is likewise -1 when no
        /// glow runs.
        /// </summary>
        int pendingLevel = -1;
        int latestLevel = 1;
        float glowStarted = -1f;
        readonly Label badge;
        readonly VisualElement portrait, face;
        /// <summary>
        /// shown is the drawn fraction and target is where Tick moves it; lastTick is the unscaled
        /// time of the previous tick.
        /// </summary>
        float shown, target, afterLevelUp, lastTick;
        IVisualElementScheduledItem ticker;

        public LevelRing(float size, bool badge = true)
        {
            AddToClassList("level-ring");
            EnableInClassList("level-ring-plain", !badge);
            pickingMode = PickingMode.Ignore;
            // Square at the given size, though Draw uses the smaller side in any case.
            style.width = style.height = size;
            portrait = new VisualElement { name = "player-portrait", pickingMode = PickingMode.Ignore };
            portrait.AddToClassList("level-portrait");
            var face = VectorIcon.Person(size);
            face.name = "player-face";
            face.StrokeToken = "text";
            face.style.position = Position.Absolute;
            face.style.left = face.style.top = 0f;
            face.style.width = face.style.height = Length.Percent(100f);
            // The local face hides the field, so it is assigned explicitly for ShowPicture to use.
            this.face = face;
            portrait.Add(face);
            Add(portrait);
            this.badge = new Label("1")
            {
                name = "player-level-badge",
                pickingMode = PickingMode.Ignore,
            };
            this.badge.AddToClassList("level-badge");
            this.badge.AddToClassList("w7");
            Add(this.badge);
            generateVisualContent += Draw;
            // Palette and picture handlers are added on attach and removed on detach, so a ring
            // off its panel stops reacting; ShowPicture runs on attach to catch up with any
            // picture set meanwhile.
            RegisterCallback<AttachToPanelEvent>(e => { UiPalette.Changed += MarkDirtyRepaint; PlayerPicture.Changed += ShowPicture; ShowPicture(); });
            RegisterCallback<DetachFromPanelEvent>(e => { UiPalette.Changed -= MarkDirtyRepaint; PlayerPicture.Changed -= ShowPicture; });
        }

        public bool PictureShown { get; private set; }

        void ShowPicture()
        {
            var picture = PlayerPicture.Shown;
            PictureShown = picture != null;
            // Cover, not fit: a fitted picture leaves the portrait's own
            // background showing around two edges of it, and that
            // background is the circle's fill rather than a frame.
            portrait.style.backgroundImage = PictureShown
                ? new StyleBackground(picture) : new StyleBackground(StyleKeyword.Null);
            portrait.style.backgroundSize = PictureShown
                ? new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover))
                : new StyleBackgroundSize(StyleKeyword.Null);
            // The drawn person icon is hidden only while a picture covers the portrait.
            face.style.display = PictureShown ? DisplayStyle.None : DisplayStyle.Flex;
        }

        // Where the arc is heading outside a level-up.
        public void Set(int level, float fraction, bool animate = true)
        {
            // Clamped, so 1.3 draws a full ring and -0.2 an empty one.
            fraction = Mathf.Clamp01(fraction);
            latestLevel = level;
            if (LevelingUp)
            {
                // Remembered rather than followed, so a refresh never
                // re-numbers a badge that is saying Level Up; what is
                // stored decides what the next tick shows.
                afterLevelUp = fraction;
                return;
            }
            // A different level given outside a level-up relabels the badge at once, with no glow.
            if (level != Level) ShowLevel(level);
            target = fraction;
            // Without animation the arc jumps straight there and the ticker is not started.
            if (!animate) { shown = fraction; MarkDirtyRepaint(); return; }
            if (!Mathf.Approximately(shown, target)) Run();
        }

        public void LevelUp(int level, float fraction)
        {
            // Max keeps the highest level when calls overlap: LevelUp(5) then LevelUp(4) still
            // ends on 5.
            pendingLevel = Mathf.Max(level, pendingLevel);
            latestLevel = Mathf.Max(latestLevel, level);
            afterLevelUp = Mathf.Clamp01(fraction);
            // A level-up already glowing is already saying where it is
            // going: letting it refill from wherever the bar happens to
            // be would read as the badge counting again.
            if (Glowing) return;
            // Fills to the top first; the new level's own share is applied by Tick after the glow.
            target = 1f;
            Run();
        }

        void ShowLevel(int level)
        {
            Level = level;
            badge.text = level.ToString(CultureInfo.InvariantCulture);
            LevelShown?.Invoke();
        }

        void Run()
        {
            lastTick = Time.unscaledTime;
            // Created once and paused rather than removed, so later runs reuse it; every 16 ms is
            // about sixty ticks a second.
            if (ticker == null) ticker = schedule.Execute(Tick).Every(16);
            ticker.Resume();
        }

        void Tick()
        {
            float now = Time.unscaledTime;
            // Unscaled time, so a zero time scale does not freeze the ring; a negative gap counts
            // as zero.
            float dt = Mathf.Max(0f, now - lastTick);
            lastTick = now;
            // The same speed for every leg, so a level that arrived
            // already full is the same six tenths of a second as one
            // earned by reaching the top: what changes between a minor
            // refresh and a level-up is the target, never the pace.
            float step = dt / FillSeconds;
            // A whole ring takes 0.6 s, so going from 0.25 to 1 takes 0.45 s, about 0.027 per 16
            // ms tick.
            shown = Mathf.MoveTowards(shown, target, step);
            // Reaching full while a level waits swaps the badge and starts the glow in the same
            // tick.
            if (pendingLevel >= 0 && shown >= 1f)
            {
                int level = pendingLevel; pendingLevel = -1;
                glowStarted = now;
                AddToClassList("level-ring-glow");
                ShowLevel(level);
                GlowStarted?.Invoke();
            }
            if (Glowing && now - glowStarted >= GlowSeconds)
            {
                glowStarted = -1f;
                RemoveFromClassList("level-ring-glow");
                // The arc empties and runs again for the share the new
                // level opened rather than sitting at zero waiting for
                // the next refresh.
                shown = 0f; target = pendingLevel >= 0 ? 1f : afterLevelUp;
                // Only when no further level-up came during the glow, so a newer level given to
                // Set meanwhile shows here.
                if (pendingLevel < 0 && latestLevel != Level) ShowLevel(latestLevel);
            }
            MarkDirtyRepaint();
            // Keeps ticking through the glow even when the arc is still, because Draw fades the
            // halo with time.
            if (!Glowing && pendingLevel < 0 && Mathf.Approximately(shown, target)) ticker.Pause();
        }

        void Draw(MeshGenerationContext context)
        {
            Vector2 size = contentRect.size;
            // Nothing is drawn before the element has a size.
            if (size.x <= 0f || size.y <= 0f) return;
            var painter = context.painter2D;
            Vector2 centre = size / 2f;
            // Inset by the half-stroke so the outer edge is not shaved
            // off by clipping at the element's bounds.
            float radius = Mathf.Min(size.x, size.y) / 2f - Stroke / 2f - 1f;
            var accent = UiPalette.Color("accent");
            if (Glowing)
            {
                // A fading halo behind the ring, in the ring's own colour,
                // strongest halfway through the glow.
                float t = Mathf.Clamp01((Time.unscaledTime - glowStarted) / GlowSeconds);
                float ease = Mathf.Sin(t * Mathf.PI);
                // Widest and faintest first: band 3 is 13 px wide at a third of the alpha, band 1
                // is 7 px at the full 0.22 times ease.
                for (int band = 3; band >= 1; band--)
                {
                    painter.strokeColor = new Color(accent.r, accent.g, accent.b, 0.22f * ease / band);
                    painter.lineWidth = Stroke + band * 3f;
                    painter.BeginPath();
                    painter.Arc(centre, radius, Angle.Degrees(0f), Angle.Degrees(360f));
                    painter.Stroke();
                }
            }
            painter.lineCap = LineCap.Butt;
            painter.lineWidth = Stroke;
            painter.strokeColor = Track;
            painter.BeginPath();
            painter.Arc(centre, radius, Angle.Degrees(0f), Angle.Degrees(360f));
            painter.Stroke();
            // An empty ring draws only the grey track.
            if (shown <= 0f) return;
            painter.lineCap = LineCap.Round;
            painter.strokeColor = Glowing ? Color.Lerp(accent, Color.white, 0.35f) : accent;
            painter.BeginPath();
            // Starts at -90 degrees, the top, and is capped at 0.9999 of a turn, so a full ring
            // ends just short of where it starts.
            painter.Arc(centre, radius, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Min(shown, 0.9999f)));
            painter.Stroke();
        }
    }
}
