/*
 * Builds a Cancel button laid absolutely over a host control. The band runs from a point inside
 * the host down past its bottom, while a clip and a fill inside it show red only over the host's
 * lower part. Fit stores the host's box and the sizes to meet, then Refit works out the band's top
 * with Split and the red's height with Red. It then picks the word's size and baseline so the word
 * sits on the red, narrowed for a round host. TextWidth measures the word, and Baseline decides
 * whether a size fits.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// A red Cancel drawn beneath a host, its band reaching below
    /// the host's box, with its word baselined on the part of the
    /// red that shows: a hit target is the band, not the red.
    /// The band is placed by hand rather than flowed.
    /// </summary>
    public sealed class CancelBand : Button
    {
        /// <summary>The word the button carries.</summary>
        public const string Word = "Cancel";

        /// <summary>Of a host's height, the red may show: three in
        /// ten.</summary>
        public const float Share = 0.3f;

        // The word's cap height, ascent and line height, as shares
        // of its size.
        const float CapShare      = 0.72f;
        const float AscentShare   = 0.95f;
        const float LineShare     = 1.25f;

        /// <summary>
        /// clip is shaped like the host and shifted up to lie over the host's box; fill is the red
        /// inside it, and word sits on fill.
        /// </summary>
        readonly VisualElement clip, fill;
        readonly Label         word;
        Rect host;
        /// <summary>
        /// Set by Fit and read by Refit, so Refit needs Fit to have run first.
        /// </summary>
        float below, touch, leastControl, text, least, corner;

        /// <summary>The band's top, in the host's own coordinates.</summary>
        public float Top { get; private set; }

        /// <summary>The band's top, by another name.</summary>
        public float Above => Top;
        /// <summary>The band's height: from its top to the given
        /// distance below the host's box.</summary>
        public float Below { get; private set; }
        /// <summary>The red's top, within the host's box.</summary>
        public float RedTop { get; private set; }
        /// <summary>The red's height: Share of the host's, no more
        /// than what is left below the band's top.</summary>
        public float Drawn { get; private set; }
        /// <summary>Whether the host is round: its red then runs
        /// round the whole width as a cap.</summary>
        public bool Round { get; private set; }

        /// <summary>The label carrying the word.</summary>
        public Label WordLabel => word;

        /// <summary>How opaque the band is drawn: the opacity this
        /// element and its parents pass on.</summary>
        public float DrawnOpacity
        {
            // Multiplies the resolved opacity from this element up through every parent: 0.5 under
            // 0.8 gives 0.4.
            get { float o = 1f; for (VisualElement e = this; e != null; e = e.parent) o *= e.resolvedStyle.opacity; return o; }
        }

        /// <summary>
        /// WordFits is false when neither the text size nor the least size finds a baseline on the
        /// red; WordSize is the size last tried, which is then the least.
        /// </summary>
        public bool  WordFits { get; private set; }
        public float WordSize { get; private set; }

        public CancelBand(string name, Action cancel) : base(cancel)
        {
            this.name = name;
            AddToClassList("cancel-band");
            AddToClassList("on-parent");
            clip = new VisualElement { name = "cancel-band-clip", pickingMode = PickingMode.Ignore };
            clip.AddToClassList("cancel-band-clip");
            Add(clip);
            fill = new VisualElement { name = "cancel-band-fill", pickingMode = PickingMode.Ignore };
            fill.AddToClassList("cancel-band-fill");
            clip.Add(fill);
            word = new Label(Word) { name = "cancel-band-word", pickingMode = PickingMode.Ignore };
            word.AddToClassList("cancel-band-word");
            word.AddToClassList("w6");
            fill.Add(word);
            // The game's fonts are applied to the word.
            UiFonts.Apply(word);
        }

        /// <summary>Where the band's top is put within a host of the
        /// given height: seven tenths down, kept a touch target
        /// clear of the band's end where there is room, and the
        /// least control size where there is not.</summary>
        public static float Split(float height, float below, float touch, float least)
        {
            // With height 100, below 20 and touch 44, the reach of 120 is at least 88. The top is
            // then 70, kept between 44 and min(100, 76), and the band below it is 50 tall.
            float reach = height + below;
            float floor = 0.7f * height;
            if (reach >= 2f * touch)
                return Mathf.Clamp(floor, touch > height ? floor : touch, Mathf.Min(height, reach - touch));
            // When two touch targets do not fit, the band keeps at least half the reach and at
            // least least. Height 40, below 10, touch 44 and least 32 give fits = min(40, max(25,
            // 18)) = 25 and a top of 25.
            float fits = Mathf.Min(height, Mathf.Max(reach / 2f, reach - least));
            return Mathf.Clamp(floor, Mathf.Min(touch, Mathf.Min(reach / 2f, fits)), fits);
        }

        /// <summary>The red's height for a host at the Split its top
        /// landed on, to its end: Share, or what the band has left.</summary>
        public static float Red(float height, float top)
            => Mathf.Clamp(Mathf.Min(Share * height, height - top), 0f, height);

        /// <summary>Takes the host's box and the sizes the band is
        /// fitted to, then refits.</summary>
        public void Fit(Rect hostBox, bool round, float belowHost,
                        float touchTarget, float leastControlSize,
                        float textSize, float leastText, float cornerRadius = 0f)
        {
            host = hostBox; Round = round; below = belowHost; touch = touchTarget;
            leastControl = leastControlSize;
            text = textSize; least = leastText; corner = cornerRadius;
            Refit();
        }

        /// <summary>Places the band, its red and its word from what
        /// Fit was given.</summary>
        public void Refit()
        {
            // Below, Drawn and RedTop all follow from Top, and RedTop also from Drawn. A 100-tall
            // host with Top 70 gives Below 50, Drawn 30 and RedTop 70.
            Top = Split(host.height, below, touch, leastControl);
            Below = host.height + below - Top;
            Drawn = Red(host.height, Top);
            RedTop = host.height - Drawn;

            style.position = Position.Absolute;
            style.left = host.x; style.top = host.y + Top;
            style.width = host.width; style.height = Below;

            // Offset by −Top, the clip covers exactly the host's box inside the band, so the
            // band's part below the host shows no red.
            clip.style.top = -Top; clip.style.width = host.width; clip.style.height = host.height;
            // A round host rounds all four corners to half its
            // width; a flat one only the bottom ones, by its
            // corner radius.
            float r = Round ? host.width / 2f : corner;
            clip.style.borderTopLeftRadius = clip.style.borderTopRightRadius = Round ? r : 0f;
            clip.style.borderBottomLeftRadius = clip.style.borderBottomRightRadius = r;
            fill.style.top = RedTop;

            // The word takes the text size if it fits on the red,
            // else the least size; failing both, it sits at the
            // least baseline the least size allows.
            float baseline = -1f;
            // The text size is tried first, then the least; the loop stops at the first that gives
            // a baseline.
            foreach (float size in new[] { text, least })
            {
                WordSize = size;
                if ((baseline = Baseline(size)) >= 0f) break;
            }
            WordFits = baseline >= 0f;
            // The caps then start half a pixel below the red's top.
            if (!WordFits) baseline = 0.5f + CapShare * WordSize;
            word.style.fontSize = WordSize;
            // The label is placed by its line top, so the ascent is taken off the baseline.
            word.style.top = baseline - AscentShare * WordSize;
            word.style.height = LineShare * WordSize;
        }

        float Baseline(float size)
        {
            // Centres the caps on the red: a red 30 tall at size 16 gives 15 + 5.76 = 20.76.
            float drawn = Drawn / 2f + CapShare * size / 2f;
            float measured = TextWidth(size) + 4f;
            if (!Round)
            {
                if (measured > host.width) return -1f;
                return drawn < 0.5f + CapShare * size ? -1f : drawn;
            }
            float cx = host.width / 2f;
            if (measured >= 2f * cx) return -1f;
            // The lowest depth, from the host's top with the circle's centre half the width down,
            // at which a chord as wide as the word still lies inside the round. Subtracting RedTop
            // moves it into the red's coordinates.
            float chord = cx + Mathf.Sqrt(cx * cx - measured * measured / 4f) - RedTop;
            float cap = 0.5f + CapShare * size;
            float beneath = Mathf.Min(drawn, chord);
            // The centred baseline or the chord's, whichever is higher; refused when it would lift
            // the caps above the red's top.
            return beneath < cap ? -1f : beneath;
        }

        // The word's width at a given size: the size is set only
        // for the measurement and put back, and 3.1 times the size
        // stands in when it can't be measured.
        public float TextWidth(float size)
        {
            float width = 0f;
            var was = word.style.fontSize;
            try { word.style.fontSize = size;
                  width = word.MeasureTextSize(Word, 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined).x; }
            catch (Exception) {}
            word.style.fontSize = was;
            return width > 0f ? width : 3.1f * size;
        }
    }
}
