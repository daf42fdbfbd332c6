/*
 * Steps a CritterScene at Rate samples a second and turns each sample's sprites and shadows into
 * affine maps in screen pixels, packed 30 samples to a chunk. Tick keeps the plan up to
 * AheadSeconds past the compositor's clock, within a per-call budget. The scene only steps
 * forward, so a layout change that lands inside what is already planned rebuilds the scene from
 * sample zero up to the change and flags the next chunk as replacing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Play
{
    /// The loading sprites' samples, planned ahead of the compositor's clock
    /// at Rate a second and packed into chunks of ChunkSamples samples: a
    /// header, then each sprite slot's samples, then each shadow slot's.
    public sealed class CritterPlan
    {
        public const int Rate = 60;
        public const int ChunkSamples = 30;
        public const float AheadSeconds = 8f;
        /// <summary>
        /// The first Tick may send 240 samples (8 chunks, 4 s) and later ones 60 (2 chunks), so the
        /// 8 s horizon fills over several frames.
        /// </summary>
        public const int FirstTickSamples = 240;
        public const int TickSamples = 60;
        public const int LeadSamples = 6;
        /// <summary>
        /// A chunk is 5 header floats, then per sample 11 floats for each sprite slot (map 6,
        /// alpha, source rect 4) and 7 for each shadow slot (map 6, alpha).
        /// </summary>
        public const int HeaderFloats = 5;
        public const int SpriteFloats = 11;
        public const int ShadowFloats = 7;

        readonly CritterSheet sheet;
        readonly int seed;
        CritterScene scene;
        int planned;
        /// <summary>
        /// The most sprites and shadows seen in one sample so far; they never shrink, not even on a
        /// rewind, and they set every chunk's width.
        /// </summary>
        int spriteSlots;
        int shadowSlots;
        bool replacing;
        readonly List<(int from, Layout layout)> layouts = new List<(int from, Layout layout)>();
        float[] chunk = Array.Empty<float>();
        float[] samples = Array.Empty<float>();
        readonly int[] spriteCounts = new int[ChunkSamples];
        readonly int[] shadowCounts = new int[ChunkSamples];
        readonly int[] sampleStarts = new int[ChunkSamples];

        public CritterPlan(CritterSheet sheet, int seed) {
            this.sheet = sheet ?? throw new ArgumentNullException(nameof(sheet));
            this.seed = seed;
        }

        public int Planned => planned;
        public CritterScene Scene => scene;
        /// <summary>How often a layout change rewound samples already planned.</summary>
        public int Replans { get; private set; }

        /// <summary>
        /// False before anything is planned; otherwise true once the clock is more than 60 samples
        /// (1 s) past the end of the plan.
        /// </summary>
        public bool Behind(double clock) => planned > 0 && clock > planned + Rate;

        /// <summary>Plans up to AheadSeconds past <paramref name="clock"/> (negative:
        /// from the start), a limited number of samples a tick, and hands each
        /// chunk to <paramref name="submit"/>. Returns the chunks sent.</summary>
        public int Tick(Layout layout, double clock, Func<float[], int, bool> submit) {
            int now = clock < 0 ? 0 : (int)Math.Ceiling(clock);
            if (layouts.Count == 0) {
                layouts.Add((0, layout));
            } else if (!layouts[layouts.Count - 1].layout.Same(layout)) {
                // a new layout takes effect a little past now; samples already
                // planned beyond that are planned again
                int lead = clock < 0 || planned == 0 ? 0 : now + LeadSamples;
                int from = Math.Max(lead, layouts[layouts.Count - 1].from);
                if (from < planned) Rewind(from);
                // from never falls before the last entry's start, which keeps the list in order; a
                // change on the same sample overwrites that entry.
                if (layouts[layouts.Count - 1].from == from) layouts[layouts.Count - 1] = (from, layout);
                else layouts.Add((from, layout));
            }
            int until = now + Mathf.CeilToInt(AheadSeconds * Rate);
            int budget = planned == 0 ? FirstTickSamples : TickSamples;
            int sent = 0;
            // Whole chunks only, so the plan can run up to 29 samples past until (now + 480); a
            // refused submit stops the loop but still counts in sent.
            while (planned < until && budget > 0) {
                int packed = Pack();
                budget -= packed;
                sent++;
                if (!submit(chunk, HeaderFloats + packed * (spriteSlots * SpriteFloats + shadowSlots * ShadowFloats))) break;
            }
            return sent;
        }

        /// <summary>
        /// The scene cannot step back, so it is rebuilt from the seed and stepped through every
        /// sample before from. With from 0 nothing is stepped and the next Tick plans as a first
        /// one.
        /// </summary>
        void Rewind(int from) {
            scene = null;
            planned = 0;
            for (int sample = 0; sample < from; sample++) Step(sample);
            replacing = true;
            Replans++;
        }

        void Step(int sample) {
            if (scene == null) scene = new CritterScene(sheet, seed);
            Layout at = LayoutAt(sample);
            scene.Step(sample == 0 ? 0f : 1f / Rate, at.bands, at.edgeFade);
            planned = sample + 1;
        }

        Layout LayoutAt(int sample) {
            for (int i = layouts.Count - 1; i > 0; i--)
                if (layouts[i].from <= sample) return layouts[i].layout;
            return layouts[0].layout;
        }

        /// <summary>
        /// Steps the next 30 samples, writing each one's floats into samples one sample after
        /// another, then transposes them into chunk slot by slot: all 30 samples of sprite slot 0,
        /// then slot 1 and so on, then the shadow slots. The slot count is known only after the
        /// 30th sample, hence the two passes.
        /// </summary>
        int Pack() {
            int first = planned;
            int written = 0;
            for (int i = 0; i < ChunkSamples; i++) {
                Step(first + i);
                spriteCounts[i] = scene.Sprites.Count;
                shadowCounts[i] = scene.Shadows.Count;
                spriteSlots = Math.Max(spriteSlots, spriteCounts[i]);
                shadowSlots = Math.Max(shadowSlots, shadowCounts[i]);
                sampleStarts[i] = written;
                int needed = written + spriteCounts[i] * SpriteFloats + shadowCounts[i] * ShadowFloats;
                if (samples.Length < needed) Array.Resize(ref samples, Math.Max(needed, samples.Length * 2));
                written = WriteSample(LayoutAt(first + i), written);
            }
            int length = HeaderFloats + ChunkSamples * (spriteSlots * SpriteFloats + shadowSlots * ShadowFloats);
            if (chunk.Length < length) chunk = new float[Math.Max(length, chunk.Length * 2)];
            chunk[0] = first;
            chunk[1] = ChunkSamples;
            chunk[2] = spriteSlots;
            chunk[3] = shadowSlots;
            chunk[4] = replacing ? 1 : 0;
            replacing = false;
            int at = HeaderFloats;
            // slot by slot, each slot's samples in order; empty slots are zeros
            for (int slot = 0; slot < spriteSlots; slot++)
                for (int i = 0; i < ChunkSamples; i++, at += SpriteFloats) {
                    if (slot < spriteCounts[i]) Array.Copy(samples, sampleStarts[i] + slot * SpriteFloats, chunk, at, SpriteFloats);
                    else Array.Clear(chunk, at, SpriteFloats);
                }
            for (int slot = 0; slot < shadowSlots; slot++)
                for (int i = 0; i < ChunkSamples; i++, at += ShadowFloats) {
                    if (slot < shadowCounts[i])
                        Array.Copy(samples, sampleStarts[i] + spriteCounts[i] * SpriteFloats + slot * ShadowFloats, chunk, at, ShadowFloats);
                    else Array.Clear(chunk, at, ShadowFloats);
                }
            return ChunkSamples;
        }

        /// <summary>
        /// Source rects become fractions of the page size; a zero size divides by 1 instead.
        /// </summary>
        int WriteSample(Layout layout, int at) {
            float width = Mathf.Max(1, sheet.width);
            float height = Mathf.Max(1, sheet.height);
            foreach (CritterScene.Sprite sprite in scene.Sprites) {
                Map(sprite, layout, samples, at);
                samples[at + 6] = sprite.alpha;
                Rect rect = sprite.frame.rect;
                samples[at + 7] = rect.xMin / width;
                samples[at + 8] = rect.yMin / height;
                samples[at + 9] = rect.width / width;
                samples[at + 10] = rect.height / height;
                at += SpriteFloats;
            }
            foreach (CritterScene.Shadow shadow in scene.Shadows) {
                Vector2 corner = shadow.centre - new Vector2(shadow.width, shadow.height) * 0.5f;
                Affine(layout, corner, new Vector2(shadow.width, 0f), new Vector2(0f, shadow.height), samples, at);
                samples[at + 6] = shadow.alpha;
                at += ShadowFloats;
            }
            return at;
        }

        /// <summary>The sprite's quad as an affine map of the unit square, in pixels.</summary>
        public static void Map(CritterScene.Sprite sprite, Layout layout, float[] into, int at) {
            // A mirrored sprite takes corner 1 as origin and runs across back towards corner 0,
            // reversing the image along that edge without changing its source rect.
            CritterScene.Corners(sprite, corners);
            if (sprite.mirror) {
                Affine(layout, corners[1], corners[0] - corners[1], corners[2] - corners[1], into, at);
                return;
            }
            Affine(layout, corners[0], corners[1] - corners[0], corners[3] - corners[0], into, at);
        }

        /// <summary>
        /// The six floats a, b, c, d, tx and ty send a point (u, v) of the unit square to (a u + c
        /// v + tx, b u + d v + ty), as Apply reads them. Example: scale 100, origin (1, 1), corner
        /// (1.5, 2) and across (0.5, 0) give a = 50, b = 0, tx = 50 and ty = 100.
        /// </summary>
        static void Affine(Layout layout, Vector2 corner, Vector2 across, Vector2 down, float[] into, int at) {
            float scale = layout.pixelsPerUnit;
            into[at] = across.x * scale;
            into[at + 1] = across.y * scale;
            into[at + 2] = down.x * scale;
            into[at + 3] = down.y * scale;
            into[at + 4] = (corner.x - layout.origin.x) * scale;
            into[at + 5] = (corner.y - layout.origin.y) * scale;
        }

        public static Vector2 Apply(float[] map, int at, float u, float v) =>
            new Vector2(map[at] * u + map[at + 2] * v + map[at + 4], map[at + 1] * u + map[at + 3] * v + map[at + 5]);

        static readonly Vector2[] corners = new Vector2[4];

        public struct Layout
        {
            public CritterScene.Bands bands;
            public bool edgeFade;
            public Vector2 origin;
            public float pixelsPerUnit;

            /// <summary>
            /// Sizes and positions within half a unit, and scales within 0.0001, count as the same,
            /// so smaller drift does not replan.
            /// </summary>
            public bool Same(Layout other) =>
                edgeFade == other.edgeFade
                && Near(bands.width, other.bands.width)
                && Near(bands.height, other.bands.height)
                && Near(bands.card.yMin, other.bands.card.yMin)
                && Near(bands.card.yMax, other.bands.card.yMax)
                && Near(bands.card.height, other.bands.card.height)
                && Mathf.Abs(bands.unitsPerPixel - other.bands.unitsPerPixel) < 0.0001f
                && Near(origin.x, other.origin.x)
                && Near(origin.y, other.origin.y)
                && Mathf.Abs(pixelsPerUnit - other.pixelsPerUnit) < 0.0001f;

            static bool Near(float a, float b) => Mathf.Abs(a - b) < 0.5f;
        }
    }
}
