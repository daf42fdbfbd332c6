/*
 * Builds a UI Toolkit bar of three nested elements, track, fill and sheen, which the caller drives
 * through Set with the share loaded and the elapsed unscaled time. The two textures are built once
 * and shared between instances, and Set also saves screenshots at fixed shares when a folder is
 * given on the command line.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>The green line the start-up screen runs along the bottom of its panel while the site is made ready:
    /// a track whose fill shows the share loaded, from a dark green on the left to a brighter one on the right, and a
    /// soft lighter sheen that crosses the fill once every couple of seconds so the line moves even while the share
    /// does not. The fill is set as a percentage of the track, so a window resize is the bar's own concern.</summary>
    public sealed class LoadingBar
    {
        /// <summary>The sheen's period. The sweep crosses in roughly the first three quarters of it and is hidden for
        /// the rest.</summary>
        public const float SheenSeconds = 2.4f;

        /// <summary>The line itself, with the track behind it for its unfilled part.</summary>
        public readonly VisualElement Track;

        private readonly VisualElement fill;
        private readonly VisualElement sheen;

        /// <summary>The folder for screenshots of the bar at set shares, from <c>-loadingBarShots</c>, or null.</summary>
        public static readonly string ShotsFolder = ShotRecord.PictureFolder("-loadingBarShots") is { } chosen && !chosen.StartsWith('-')
            ? chosen : null;

        /// <summary>
        /// Ascending; shots indexes the next percentage still to be captured, and ResetShots starts
        /// them over.
        /// </summary>
        private static readonly int[] ShotPercents = { 15, 50, 85 };
        private int shots;

        /// <summary>
        /// Built on first use and shared by every bar.
        /// </summary>
        private static Texture2D fillTexture, sheenTexture;

        /// <summary>The share shown last, applied after the clamp so a repeated value is not applied again.</summary>
        public float Share { get; private set; } = -1;

        /// <summary>
        /// The elements ignore picking, so the bar takes no pointer events; since Share starts at
        /// -1, the closing Set(0, 0) always applies a width of zero.
        /// </summary>
        public LoadingBar(VisualElement parent)
        {
            Track = new VisualElement { name = "loading-bar", pickingMode = PickingMode.Ignore };
            Track.AddToClassList("loading-bar");
            fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("loading-bar-fill");
            fill.style.backgroundImage = FillTexture();
            sheen = new VisualElement { pickingMode = PickingMode.Ignore };
            sheen.AddToClassList("loading-bar-sheen");
            sheen.style.backgroundImage = SheenTexture();
            fill.Add(sheen);
            Track.Add(fill);
            parent.Add(Track);
            Set(0, 0);
        }

        public void ResetShots() => shots = 0;

        /// <summary>Sets the share of the bar that is filled, 0 to 1, and how long the sheen has been crossing, in
        /// unscaled seconds. With a shots folder and a shot name, the screen is also saved the first time the share
        /// reaches each of the set percentages, in order.</summary>
        public void Set(float share, float time, string shotName = null)
        {
            // At most one shot per call, checked on the raw share: a jump from 0 to 0.9 saves the
            // 15 % shot now and the 50 % and 85 % shots on the next two calls.
            if (ShotsFolder != null && shotName != null && shots < ShotPercents.Length && share * 100 >= ShotPercents[shots])
            {
                Directory.CreateDirectory(ShotsFolder);
                ScreenCapture.CaptureScreenshot(Path.Combine(ShotsFolder, $"{shotName}-{ShotPercents[shots]}.png"));
                Debug.Log($"Loading bar: {shotName} at {ShotPercents[shots]} %, {Time.realtimeSinceStartup:0.0} s, step \"{LoadingStatus.Step}\".");
                shots++;
            }
            // Clamped after the shot check, so the width is always between 0 and 100 %.
            share = Mathf.Clamp01(share);
            if (!Mathf.Approximately(share, Share))
            {
                Share = share;
                fill.style.width = Length.Percent(share * 100);
            }
            // The fraction of the period times 1.35; the sweep shows while this is below 1, the
            // first 1 / 1.35, about 74 %, of each period. At 1.2 s it is 0.5 × 1.35 = 0.675.
            var across = time / SheenSeconds % 1 * 1.35f;
            // The eased position runs from -60 to 110, and dividing by 0.55 gives about -109 % to
            // 200 %.
            sheen.style.translate =
                new Translate(Length.Percent(Mathf.Lerp(-60, 110, Mathf.SmoothStep(0, 1, Mathf.Min(1, across))) / 0.55f), 0);
            sheen.style.opacity = across < 1 ? 1 : 0;
        }

        /// <summary>A strip that runs dark green at the fill's left edge to a brighter green at its right, with a
        /// paler top row so the line has a single gloss line instead of a flat block.</summary>
        private static Texture2D FillTexture()
        {
            // Built once; later bars reuse the same texture.
            if (fillTexture != null)
                return fillTexture;
            // Texture rows count from the bottom, so y == 3 is the top row, blended 18 % toward
            // white.
            fillTexture = new Texture2D(64, 4, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var dark = new Color32(0x2D, 0x76, 0x54, 0xFF);
            var bright = new Color32(0x90, 0xD1, 0x6B, 0xFF);
            for (var x = 0; x < 64; x++)
            {
                var shade = Color.Lerp(dark, bright, Mathf.SmoothStep(0, 1, x / 63f));
                for (var y = 0; y < 4; y++)
                    fillTexture.SetPixel(x, y, y == 3 ? Color.Lerp(shade, Color.white, 0.18f) : shade);
            }
            // Apply uploads the pixels set above; without it the texture would not show them.
            fillTexture.Apply();
            return fillTexture;
        }

        /// <summary>One row of white whose alpha peaks in its middle and fades to its edges: the sheen is drawn across
        /// the fill by sliding this, never by tinting it.</summary>
        private static Texture2D SheenTexture()
        {
            if (sheenTexture != null)
                return sheenTexture;
            sheenTexture = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (var x = 0; x < 64; x++)
            {
                // Runs from -1 at the left edge to 1 at the right; the alpha 0.32 × exp(-4 ×
                // across²) peaks at 0.32 in the middle and falls to about 0.006 at the edges.
                var across = (x / 63f - 0.5f) * 2;
                sheenTexture.SetPixel(x, 0, new Color(1, 1, 1, 0.32f * Mathf.Exp(-across * across * 4)));
            }
            sheenTexture.Apply();
            return sheenTexture;
        }
    }
}
