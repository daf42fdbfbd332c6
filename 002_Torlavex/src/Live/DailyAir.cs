/*
 * Picks each day's haze depth from a seeded per-day roll within a weather-chosen range, then steps
 * from yesterday's depth to today's across the early morning. It maps the resulting depth to a fog
 * lobe coefficient and a sight multiplier, both through Haziness, so one scalar moves them
 * together.
 */
using System.Globalization;
using UnityEngine;
using Torlavex.Play;
using static Torlavex.Play.Rain;

namespace Torlavex.Live
{
// Air that differs by day within one season, and hangs in the morning.
//
// Season changes the air more than weather does: nine haze steps across the
// span against biome's single clarity value. But a winter morning after heavy
// rain is the same weather and season as a winter noon, so everything below
// reads as much fine as it did before this existed.
//
// All haze is what dilutes, so one scalar drives all three: clean air is a
// touch clearer and caves spread light further; hazy air puts more white in
// the sky, reaches fog sooner, and spreads further. Haziness itself rolls -
// rain ends through mud down to fully clean, overcast over a narrower range
// that stays hazy. Morning is not a colour at all: the sun passes through a
// thicker band of air and its final step happens under it, which sits between
// sightings. Caves stay exempt - the cave pass replaces these outputs, so
// what differs between surface days differs not a bit in caverns.
public static class DailyAir
{
    // Sixth engaged: sightings say the depth band still reads as one value.
    public const string Stream = "air-day";
    /// <summary>
    /// The morning blend runs from minute 60 to 240 in six equal jumps of 30 minutes each;
    /// ChangeToMinute must stay above ChangeFromMinute or At divides by zero or runs backwards.
    /// </summary>
    public const float ChangeFromMinute = 60f;
    public const float ChangeToMinute = 240f;
    public const int ChangeSteps = 6;

    // Hazy's *exclusive* top is the mud boundary under this range: if it
    // reaches AfterRainHigh exactly the morning after rain rolls as mud. Mud
    // is sticky - if the range turns out too narrow a rainy day gets both the
    // overnight clean-up and its own mud, and the fix was observed, not
    // guessed: instrument first (this had no counter), shape the soft gate, if
    // it persists hand mud its own bucket.
    [Tune] public static float AfterRainLow = 0.03f;
    [Tune] public static float AfterRainHigh = 0.050f;
    [Tune] public static float ClearLow = 0.04f;
    [Tune] public static float ClearHigh = 0.08f;
    [Tune] public static float HazyLow = 0.08f;
    [Tune] public static float HazyHigh = 0.15f;

    // Lerp coefficients for grading colour and sight against the shared depth
    // after any overlay, rather than having the overlay reach past the
    // mapping that set the values (BIOMES presumption 46).
    [Tune] public static float LobeClean = 0.8f;
    [Tune] public static float LobeHazy = 0.7f;
    [Tune] public static float SightClean = 1.15f;
    [Tune] public static float SightHazy = 0.6f;

    // Never TimeOfDay.Minute: that overload shifts for scarcity, and this
    // completes some number of hours after noon. The minute has done its work
    // on what it picked.
    public static float Depth(uint seed, long day, Weather weather)
    {
        // The roll is keyed by seed, stream and the day as an invariant-culture string, so a day
        // rolls alike on every machine; Lerp clamps it to 0..1. Rain is tested first, so a rainy
        // cloudy day takes the rain range.
        float roll = (float)Draws.At(seed, Stream, day.ToString(CultureInfo.InvariantCulture), 0);
        if (weather.Rain) return Mathf.Lerp(AfterRainLow, AfterRainHigh, roll);
        if (weather.Cloudy) return Mathf.Lerp(HazyLow, HazyHigh, roll);
        return Mathf.Lerp(ClearLow, ClearHigh, roll);
    }

    /// <summary>
    /// Example: minute 150 gives through 0.5 and floor(3)/6 = 0.5, halfway; minute 89 gives 0.161,
    /// floor(0.97) = 0, still yesterday. Before minute 60 the result is yesterday's depth, and from
    /// 240 on it is today's.
    /// </summary>
    public static float At(float yesterday, float today, double minute)
    {
        float through = Mathf.Clamp01(((float)minute - ChangeFromMinute)
            / (ChangeToMinute - ChangeFromMinute));
        return Mathf.Lerp(yesterday, today, Mathf.Floor(through * ChangeSteps) / ChangeSteps);
    }

    /// <summary>
    /// Clamped to 0..1 between rain's low end and hazy's top; depth 0.09 gives (0.09 - 0.03) / 0.12
    /// = 0.5, so Lobe returns 0.75 and Sight 0.875.
    /// </summary>
    public static float Haziness(float depth)
    {
        return Mathf.InverseLerp(AfterRainLow, HazyHigh, depth);
    }

    public static float Lobe(float depth)
    {
        return Mathf.Lerp(LobeClean, LobeHazy, Haziness(depth));
    }

    public static float Sight(float depth)
    {
        return Mathf.Lerp(SightClean, SightHazy, Haziness(depth));
    }
}
}
