/*
 * Drives one wind level and spell from static state shared by every caller. Game hours are derived
 * from wall-clock milliseconds and cut into 2000-hour blocks. Each block's spells are laid out by
 * hashing the site seed with the block index, so one site at one hour always gets the same spell;
 * one block at a time is cached. Tick reads the spell, blends neighbouring spells into a target
 * shaped by the daily profile, drift noise and cubed gust noise, then eases Level toward it.
 * Launch flags or PinNow can pin the level or force the spell; Configure sets the seed and profile
 * before ticking, and Reset restores the defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// The world's wind: spells of calm, windy and very windy weather laid out from
    /// the world's own seed on a shared game-hour clock, eased between neighbours and
    /// shaped by the day's profile, a slow drift and occasional gusts.
    ///
    /// The launch args play windy weather before a party exists (mirrors -hourOfDay):
    ///   -windLevel 1.7   a level pinned outright
    ///   -windSpell windy force a spell
    /// </summary>
    public static class SiteWind
    {
        public enum Spell { Calm, Windy, VeryWindy }
        public static float Level { get; private set; } = 1f;
        public static Spell Current { get; private set; } = Spell.Windy;
        /// <summary>
        /// Indexed by (int)Spell: the level each spell settles to and how strongly its gusts reach.
        /// </summary>
        public static readonly float[] SpellLevel = { 0.3f, 1f, 1.7f };
        public static readonly float[] SpellGust = { 0.08f, 0.35f, 0.5f };
        /// <summary>
        /// Spell lengths in game hours are a uniform draw between the min and max for that spell. A
        /// very windy spell of 2 to 6 hours lasts 100 to 300 wall-clock seconds.
        /// </summary>
        static readonly double[] DurationMin = { 8, 4, 2 }, DurationMax = { 30, 20, 6 };
        /// <summary>Chance a new spell is calm, windy or very windy.</summary>
        public static readonly double[] SpellChance = { 0.5511811023622046, 0.33661417322834647, 0.11220472440944881 };

        const double Norm = 0.0668421052631579;
        /// <summary>
        /// The default drift swing, and also the floor that Target clamps the level to.
        /// </summary>
        public const float TradeWindSwing = 0.15f;
        /// <summary>
        /// One block is about 27.8 wall-clock hours at GameHoursPerSecond.
        /// </summary>
        const double BlockHours = 2000d;

        /// <summary>A level pinned outright, from -windLevel or PinNow.</summary>
        public static float? Pinned = ParseLevel();
        /// <summary>A spell held for every frame, from -windSpell; only ever set there.</summary>
        public static Spell? ForcedSpell = ParseSpell();

        static float? ParseLevel()
        {
            string arg = LaunchArguments.Value("-windLevel");
            // An absent or unparsable value gives null; a parsed one is clamped to 0..2.5, so
            // -windLevel 9 pins 2.5.
            return arg != null && float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float level)
                ? Mathf.Clamp(level, 0f, 2.5f) : (float?)null;
        }

        static Spell? ParseSpell()
        {
            // Matching is exact and case-sensitive; any other value, or no flag, forces nothing.
            switch (LaunchArguments.Value("-windSpell"))
            {
                case "calm": return Spell.Calm;
                case "windy": return Spell.Windy;
                case "very-windy": return Spell.VeryWindy;
            }
            return null;
        }

        /// <summary>The trade wind's activity through the local game day, by hour:
        /// quiet through the night, rising to noon and easing after sunset.</summary>
        public static readonly float[] TradeWindHours = { 0f, 6f, 10f, 14f, 17f, 20f, 24f };
        public static readonly float[] TradeWindActivity = { 0.6f, 0.6f, 0.9f, 1.2f, 1f, 0.7f, 0.6f };
        public static float TradeWindDay(float hour)
        {
            // The hour wraps into [0, 24) first, then the table is interpolated linearly. Hour 8
            // gives 0.75, and hour -2 wraps to 22 and gives 0.65.
            hour -= 24f * Mathf.Floor(hour / 24f);
            for (int i = 1; i < TradeWindHours.Length; i++)
                if (hour <= TradeWindHours[i])
                {
                    float span = TradeWindHours[i] - TradeWindHours[i - 1];
                    float t = span > 0 ? (hour - TradeWindHours[i - 1]) / span : 1f;
                    return TradeWindActivity[i - 1] + (TradeWindActivity[i] - TradeWindActivity[i - 1]) * t;
                }
            return TradeWindActivity[TradeWindActivity.Length - 1];
        }

        static Func<float, float> daily;
        static float swing = TradeWindSwing;
        static bool started;

        /// <summary>Wire the site: its daily wind profile, its drift swing, and its
        /// own world's seed.</summary>
        public static void Configure(Func<float, float> dailyProfile, float driftSwing, string siteId)
        {
            daily = dailyProfile;
            swing = driftSwing;
            // A null id hashes like an empty one. Resetting blockIndex makes the next SpellAt lay
            // its block again with this seed.
            seed = Fnv(siteId ?? "");
            blockIndex = long.MinValue;
        }

        /// <summary>The game-hour clock of a run, from wall-clock milliseconds: 0.02
        /// game hours per second, so two runs reach the same spell at the same minute.</summary>
        public const double GameHoursPerSecond = 0.02;
        /// <summary>
        /// One game hour passes every 50 wall-clock seconds, since 1 / 0.02 = 50.
        /// </summary>
        public static double GameHours(long unixMs) { return unixMs / 1000.0 * GameHoursPerSecond; }

        /// <summary>One frame's wind: the spell that's blowing, and the level eased
        /// toward its target unless it is pinned.</summary>
        public static void Tick(float hour, float seconds, double gameHours)
        {
            // A forced spell is reported without reading the calendar, and a pinned level skips
            // Target entirely.
            Current = ForcedSpell ?? SpellAt(gameHours);
            float target = Pinned ?? Target(gameHours, hour);
            // The first tick after start or Reset snaps to the target; later ticks ease toward it.
            Level = started ? Ease(Level, target, seconds) : target;
            started = true;
        }

        /// <summary>The wind's target: the spells eased between their neighbours so a
        /// change of weather travels over minutes, on the day's character and drift,
        /// with the spell's gusts on top.</summary>
        public static float Target(double gameHours, float hour)
        {
            var blend = Blend(gameHours);
            float level = blend.level, block = blend.block;
            // Nonlinear swing: occasional strong pockets, not an always-breathing band.
            float n = Noise(gameHours / 0.08, 2u);
            // Cubing the 0..1 noise keeps most moments near no gust. At n 0.5 a windy block of
            // 0.35 adds about 11%, and only near n 1 does the factor approach 1 + 2.5 × block. The
            // result is clamped to 0.15..2.6.
            float gust = 1f + block * 2.5f * n * n * n;
            return Mathf.Clamp(Steady(level, gameHours, hour) * gust, TradeWindSwing, 2.6f);
        }

        /// <summary>The wind's settled level and its spells' gustiness, eased between
        /// neighbours so a change travels over minutes.</summary>
        public static (float level, float block) Blend(double gameHours)
        {
            if (ForcedSpell is Spell forced) return (SpellLevel[(int)forced], SpellGust[(int)forced]);
            float lw = 0f, gw = 0f, weight = 0f;
            // Nine samples 0.1 game hours apart are weighted 1 up to 5 and back to 1, for a total
            // of 25. A change of spell therefore fades in over about 0.8 game hours, some 40
            // wall-clock seconds. A forced spell skips this blending.
            for (int i = -4; i <= 4; i++)
            {
                int w = 5 - Math.Abs(i);
                int spell = (int)SpellAt(gameHours + i * 0.1);
                lw += w * SpellLevel[spell]; gw += w * SpellGust[spell]; weight += w;
            }
            return (lw / weight, gw / weight);
        }

        /// <summary>One frame's wind on the diagnostic clock: the spell's level and
        /// the day's character. Two runs at the same world and minute agree.</summary>
        public static float Steady(double gameHours, float hour)
        {
            return Steady(Blend(gameHours).level, gameHours, hour);
        }

        /// <summary>
        /// day maps the daily profile into 0.4..1, treating the profile's 1.2 as full. With no
        /// profile it is 1, and TradeWindDay's night value of 0.6 gives 0.7. drift multiplies the
        /// level by 1 ± swing, using noise cells half a game hour long.
        /// </summary>
        static float Steady(float level, double gameHours, float hour)
        {
            // a calm morning over a windy middle of the day, without ever going still
            float day = 0.4f + 0.6f * Mathf.Clamp01((daily?.Invoke(hour) ?? 1.2f) / 1.2f);
            // this world's own breeze breath, for drift
            float drift = 1f + swing * (2f * Noise(gameHours / 0.5, 1u) - 1f);
            return level * day * drift;
        }

        /// <summary>Constant-time easing between frames, independent of frame rate.</summary>
        public static float Ease(float level, float target, float seconds)
        {
            // An exponential approach with a two-second time constant closes about 63% of the gap
            // after 2 seconds. Two half-second steps equal one one-second step, so the frame rate
            // does not change the path.
            return level + (target - level) * (1f - Mathf.Exp(-seconds / 2f));
        }

        public static float Sway { get { return SwayFor(Level); } }

        /// <summary>Render elapsed-time multiplier per level, for callers that already
        /// apply their own shader-constant clock source.</summary>
        public static float SwayFor(float level)
        {
            // Level 0 gives 0.25, lifted to 0.4; level 1 gives 1; anything from about 2.07 upward
            // stops at 1.8.
            return Mathf.Clamp(0.25f + 0.75f * level, 0.4f, 1.8f);
        }

        #region spells

        /// <summary>The spell a moment is inside, from the world's own calendar. Time is
        /// cut into two-thousand-hour blocks at absolute offsets and each is laid out by
        /// its index — a run knows every time since it began from that, and the minute
        /// crossed a screen before is the same minute recounted, never a new draw.</summary>
        public static Spell SpellAt(double gameHours)
        {
            // Only a change of block lays the block again. The list holds one block, so moving
            // back and forth across a boundary lays each side again. The search finds the last
            // spell starting at or before the offset; block[0] starts at 0, so lo is always valid.
            long index = (long)Math.Floor(gameHours / BlockHours);
            if (index != blockIndex) Lay(index);
            double inside = gameHours - index * BlockHours;
            int lo = 0, hi = block.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (block[mid].start <= inside) lo = mid; else hi = mid - 1;
            }
            return block[lo].spell;
        }

        static void Lay(long index)
        {
            blockIndex = index;
            block.Clear();
            double t = 0; uint i = 0;
            while (t < BlockHours)
            {
                // Even counters draw each spell and odd counters its length, with the block index
                // split into low and high 32 bits. Spells are added until one reaches 2000 hours;
                // the last may run past the end and is cut off by the next block.
                double chance = Unit(Hash(seed, (uint)index, (uint)(index >> 32), i * 2));
                Spell spell = chance < SpellChance[0] ? Spell.Calm
                    : chance < SpellChance[0] + SpellChance[1] ? Spell.Windy : Spell.VeryWindy;
                double length = DurationMin[(int)spell] + (DurationMax[(int)spell] - DurationMin[(int)spell])
                    * Unit(Hash(seed, (uint)index, (uint)(index >> 32), i * 2 + 1));
                block.Add((t, spell));
                t += length; i++;
            }
        }

        /// <summary>Fowler–Noll–Vo over the world's own id — the block's key, so two
        /// worlds with one clock still keep to themselves.</summary>
        static uint Fnv(string text)
        {
            uint hash = 2166136261;
            // FNV-1a over UTF-16 chars: each char is XORed in, then the hash is multiplied,
            // wrapping in 32 bits.
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }

        /// <summary>Uniformly mixed bits of (a, b, c, d): an avalanche mix, so the
        /// 32-bit key's whole range is taken up.</summary>
        static uint Hash(uint a, uint b, uint c, uint d)
        {
            // Each input is multiplied by its own constant before the XOR, then shift-XOR-multiply
            // rounds spread every bit across the result.
            uint h = a * 2654435761u ^ b * 2246822519u ^ c * 3266489917u ^ d * 0x27d4eb2f;
            h = (h ^ (h >> 15)) * 0x2c1b3c6d;
            h = (h ^ (h >> 12)) * 0x297a2d39;
            return h ^ (h >> 15);
        }

        /// <summary>
        /// Maps to [0, 1); the largest hash gives just under 1.
        /// </summary>
        static double Unit(uint h) { return h / 4294967296.0; }

        /// <summary>Smooth noise in 0..1 along a continuous coordinate: lattice
        /// integers draw endpoints and smoothstep eases between, so the value drifts
        /// rather than jumps.</summary>
        static float Noise(double x, uint channel)
        {
            double floor = Math.Floor(x);
            long cell = (long)floor;
            // Channel 1 feeds the drift and channel 2 the gusts; the differing fourth input gives
            // each its own lattice from the same cells.
            float a = (float)Unit(Hash(seed, (uint)cell, (uint)(cell >> 32), 0x1000 + channel));
            float b = (float)Unit(Hash(seed, (uint)(cell + 1), (uint)((cell + 1) >> 32), 0x1000 + channel));
            // Smoothstep of the fraction gives a zero slope at each lattice point; the pattern
            // always matches.
            float t = (float)(x - floor) is var s ? s * s * (3 - 2 * s) : 0f;
            return a + (b - a) * t;
        }

        /// <summary>The spells' shares of a span, for the sweep's report: how long this
        /// world blew calm, windy and very windy between two hours.</summary>
        public static double[] Shares(double from, double hours, double step = 0.05)
        {
            double[] share = new double[3]; int n = 0;
            // Takes one sample per step from from up to from + hours, then divides by the sample
            // count. Each sample goes through SpellAt and can lay the shared block cache again.
            for (double h = from; h < from + hours; h += step) { share[(int)SpellAt(h)]++; n++; }
            for (int i = 0; i < 3; i++) share[i] /= n;
            return share;
        }
        #endregion

        /// <summary>Pins the level and settles it at once rather than easing; null
        /// releases it.</summary>
        public static void PinNow(float? level)
        {
            Pinned = level;
            // Setting started lets later ticks ease from the pinned value once it is released;
            // null leaves Level where it is.
            if (level is float now) { Level = now; started = true; }
        }

        public static void Reset()
        {
            // Pinned and ForcedSpell are left untouched.
            Level = 1f; started = false; daily = null; swing = TradeWindSwing;
            seed = 2654435769u; blockIndex = long.MinValue;
            Current = Spell.Windy;
        }

        /// <summary>
        /// Shared by every caller: the seed, the index of the cached block and that block's spells
        /// as start offsets in hours.
        /// </summary>
        static uint seed = 2654435769u;
        static long blockIndex = long.MinValue;
        static readonly List<(double start, Spell spell)> block = new List<(double, Spell)>();
    }
}
