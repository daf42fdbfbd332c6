/*
 * Reads the world's materials at one instant, nowMs, into the values the Materials screen draws.
 * Read takes the balances from Materials.Now and decides whether the compost and chipper are
 * locked, running, and how far through their current unit they are. Full tests a balance against
 * its cap. Without a world or its values every field keeps its default.
 */
using System;
using Newtonsoft.Json.Linq;
using Torlavex.Play;

namespace Torlavex.Presentation;

/// <summary>The Materials screen, value for value, at one instant: the wood, clippings and fertilizer
/// balances and their caps, and the compost and chipper gauges.</summary>
public sealed class MaterialsView
{
    /// <summary>Balances at the view's instant; null without a world.</summary>
    public long? WoodTenths, ClippingsTenths, FertilizerTenths;

    /// <summary>Current caps from the world's values; null without a world.</summary>
    public long? WoodCapTenths, ClippingsCapTenths, FertilizerCapTenths;

    /// <summary>False in god mode or without a world.</summary>
    public bool Economy;

    /// <summary>The compost switch as the world has it (on by default), and the compost gauge.</summary>
    public bool CompostOn = true;
    public bool CompostRunning;
    public float CompostProgress;
    public long CompostMsPerUnit, CompostGainTenths;
    public bool ChipperOn;
    public bool ChipperRunning;
    public float ChipperProgress;
    public long ChipperMsPerUnit, ChipperWoodTenths;

    /// <summary>The compost or chipper is not unlocked yet in this world (never in god mode).</summary>
    public bool CompostLocked, ChipperLocked;

    public static MaterialsView Read(JObject world, long nowMs = 0)
    {
        // No world or values gives the default view: null balances and caps, Economy false and
        // compost on.
        if (world is null || GameplayConfig.WorldValues(world) is not { } values) return new();
        // God mode is never locked.
        var economy = !GameplayConfig.God(world);
        var compostLocked = economy && !Materials.CompostUnlocked(values);
        var chipperLocked = economy && !Materials.ChipperUnlocked(values);
        // Balances are in tenths; compostSteps is the count of whole compost units already done
        // since the compost clock.
        var (wood, leaves, fert, compostSteps, _) = Materials.Now(world, nowMs, values);
        var rate = Materials.CompostRate(world, values);
        var gain = values["compost.fertilizerPerClippingTenths"];
        var compostOn = Materials.CompostOn(world);
        // A locked chipper counts as off for the gauges, but the ChipperOn field still reports the
        // world's own switch.
        var chipperOn = Materials.ChipperOn(world) && !chipperLocked; // a locked chipper reads resting here
        var (chipperAt, runningAt) = chipperOn ? Materials.Running(world, nowMs, values) : (null, null);
        // Where the compost's current unit started, when it is working.
        long? compostStart = null;
        if (compostOn && !compostLocked && rate > 0)
        {
            // While the chipper runs, the compost's current unit is taken to start at the
            // chipper's running time.
            if (chipperOn) compostStart = runningAt;
            else if (Materials.CompostAt(world) is { } clock && leaves >= 10 &&
                     (gain == 0 || values["fertilizer.capTenths"] - fert >= gain))
                compostStart = clock + compostSteps * rate;
        }
        // A switched-off compost shows where it stopped.
        var compostMotion = compostStart is { } start ? (double)(nowMs - start) / rate
            : !compostOn && !compostLocked && rate > 0 && Materials.CompostOffMs(world) is { } offMs ? (double)offMs / rate
            : 0d;
        // A gain of a whole unit or more shows the motion directly. A smaller gain shows the
        // fertilizer's tenth fraction plus the part gained so far: fert 23, motion 0.5 and gain 4
        // give (3 + 2) / 10 = 0.5.
        var compostProgress = compostLocked ? 0d
            : gain >= 10 ? compostMotion
            : (fert % 10 + Math.Clamp(compostMotion, 0, 1) * gain) / 10;
        return new()
        {
            WoodTenths = wood, ClippingsTenths = leaves, FertilizerTenths = fert,
            WoodCapTenths = values["wood.capTenths"], ClippingsCapTenths = values["clippings.capTenths"],
            FertilizerCapTenths = values["fertilizer.capTenths"], Economy = economy,
            CompostOn = compostOn, CompostRunning = compostStart is not null,
            CompostProgress = (float)Math.Clamp(compostProgress, 0, 1),
            CompostMsPerUnit = rate, CompostGainTenths = gain,
            ChipperOn = Materials.ChipperOn(world),
            ChipperRunning = chipperAt is not null,
            ChipperProgress = chipperAt is { } at && Materials.ChipperRate(world, values) is var period && period > 0
                ? (float)Math.Clamp((double)(nowMs - at) / period, 0, 1) : 0f,
            ChipperMsPerUnit = Materials.ChipperRate(world, values),
            ChipperWoodTenths = values["chipper.woodPerClippingTenths"],
            CompostLocked = compostLocked, ChipperLocked = chipperLocked,
        };
    }

    /// <summary>The balance sits at its cap; never outside the economy.</summary>
    public static bool Full(long? amount, long? cap, bool economy) =>
        economy && amount is { } value && cap is { } ceiling && value >= ceiling;
}
