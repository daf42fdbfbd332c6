/*
 * Gives each tuning constant a player-facing name and renders its raw integer in a unit read off
 * the constant's name. Switches read Yes or No, milliseconds become seconds, minutes or hours,
 * tenths become wood, fertilizer or green waste, basis points become percent, and sixteenths
 * and the rain scale become a multiplier. SkillRules passes every before and after value through Label and Format
 * when it builds rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Torlavex.UI.TechTree
{
    /// <summary>Turns constants into words a player can read.</summary>
    public static class SkillLabels
    {
        private static readonly Dictionary<string, string> Labels = new()
        {
            ["jobs.plant.itemMs"] = "Time to plant a hex",
            ["jobs.raze.itemMs"] = "Time to raze a hex",
            ["jobs.raze.grassTimeBp"] = "Time to raze only grass and ground cover",
            ["jobs.collect.itemMs"] = "Time to collect a hex",
            ["jobs.fertilize.itemMs"] = "Time to fertilize a hex",
            ["jobs.fence.itemMs"] = "Time to build a segment",
            ["jobs.mend.itemMs"] = "Time to mend a segment",
            ["jobs.weed.itemMs"] = "Time to pull a tuft",
            ["jobs.mulch.itemMs"] = "Time to mulch a hex",
            ["jobs.delete.itemMs"] = "Time to delete a segment",
            ["jobs.queueSize"] = "Hexes in the queue",
            ["selection.brushSize"] = "Hexes in the biggest brush",
            ["jobs.raze.parallel"] = "Hexes razed at once",
            ["rain.scaleTenths"] = "Rain days, times the real count",
            ["fence.buildWood"] = "Wood to build a segment",
            ["fence.mendWood"] = "Wood to mend a segment",
            ["fence.refundWood"] = "Wood back for a segment",
            ["fence.brokenRefundWood"] = "Wood back for a broken segment",
            ["fence.wearChanceBp"] = "Chance a rail breaks",
            ["fence.wearPeriodMs"] = "Time between rail checks",
            ["fence.brokenVanishMs"] = "Time before broken rails vanish",
            ["goats.jumpChanceBp"] = "Chance a goat jumps each day",
            ["electricFence.unlocked"] = "Animals stay away from fences",
            ["dogs.breedTier"] = "Dog breeds you can adopt",
            ["dogGuard.unlocked"] = "Dogs guard a flag",
            ["dogTalents.unlocked"] = "Dog breeds use their talents",
            ["wood.capTenths"] = "Wood you can hold",
            ["wood.stage3Tenths"] = "Wood from a young tree",
            ["wood.stage4Tenths"] = "Wood from a grown tree",
            ["wood.stage5Tenths"] = "Wood from a mature tree",
            ["pouch.slots"] = "Pouches",
            ["pouch.slotSeeds"] = "Seeds in each pouch",
            ["collect.fractionBp"] = "Seeds you collect",
            ["collect.extraSeeds"] = "Extra seeds from each plant",
            ["collect.extraBp"] = "Extra seeds, of the seeds taken",
            ["seeds.freshHalfLifeMs"] = "Fresh seeds' half-life",
            ["bench.cleanMs"] = "Time to clean seeds",
            ["bench.dryMs"] = "Time to dry seeds",
            ["bench.cleanLossBp"] = "Seeds lost in cleaning",
            ["bench.dryLossBp"] = "Seeds lost in drying",
            ["seedBank.speciesCap"] = "Seeds of each kind in the bank",
            ["plant.sproutBp"] = "Chance a planting sprouts",
            ["plant.growthSixteenths"] = "Growth speed of new plantings",
            ["fertilizer.growthSixteenths"] = "Growth speed with fertilizer",
            ["fertilizer.perHexTenths"] = "Fertilizer for a hex",
            ["fertilizer.capTenths"] = "Fertilizer you can hold",
            ["grass.clippingsTenths"] = "Green waste from grass",
            ["mulch.clippingsTenths"] = "Green waste to mulch a hex",
            ["grass.bankLossBp"] = "Grass seeds a raze pulls from the soil",
            ["compost.fertilizerPerClippingTenths"] = "Fertilizer from 1 green waste",
            ["compost.msPerClipping"] = "Time to compost 1 green waste",
            ["clippings.capTenths"] = "Green waste you hold",
            ["chipper.woodPerClippingTenths"] = "Wood for 1 green waste",
            ["chipper.msPerClipping"] = "Time to chip wood into 1 green waste",
            ["compost.unlocked"] = "Compost makes fertilizer",
            ["chipper.unlocked"] = "Wood chipper runs",
            ["timelapse.unlocked"] = "Time-lapse cameras",
        };

        /// <summary>
        /// A constant missing from the table shows its raw name.
        /// </summary>
        public static string Label(string constant) =>
            Labels.TryGetValue(constant, out var label) ? label : constant;

        // Two constants are times whose names do not end in "Ms".
        private static readonly HashSet<string> TimesNotNamedMs = new()
        {
            "compost.msPerClipping",
            "chipper.msPerClipping",
        };

        public static string Format(string c, long v)
        {
            var inv = CultureInfo.InvariantCulture;
            // The suffix tests run in order, so a name matching several takes the first. Any value
            // above zero reads Yes.
            if (c.EndsWith(".unlocked", StringComparison.Ordinal))
                return v > 0 ? "Yes" : "No";
            if (c.EndsWith("Ms", StringComparison.Ordinal) || TimesNotNamedMs.Contains(c))
            {
                // Hours are used only from one hour up on whole tenths of an hour (360,000 ms),
                // and minutes only from one minute up on tenths of a minute. Examples: 5,400,000
                // gives 1.5 h, 90,000 gives 1.5 min, 3,700,000 fits neither and gives 3,700 s, and
                // 45,500 gives 45.5 s.
                if (v >= 3_600_000 && v % 360_000 == 0)
                    return (v / 3_600_000.0).ToString("0.#", inv) + " h";
                if (v >= 60_000 && v % 6_000 == 0)
                    return (v / 60_000.0).ToString("0.#", inv) + " min";
                return (v / 1000.0).ToString("#,0.##", inv) + " s";
            }
            // The rain scale is a multiplier stored in tenths: 15 gives ×1.5.
            if (c == "rain.scaleTenths")
                return "×" + (v / 10.0).ToString("0.#", inv);
            // Tenths constants and fence wood amounts are both stored in tenths, so 25 reads as
            // 2.5.
            if (c.EndsWith("Tenths", StringComparison.Ordinal)
                || (c.StartsWith("fence.", StringComparison.Ordinal)
                    && c.EndsWith("Wood", StringComparison.Ordinal)))
            {
                // Any name containing fertilizer gets that unit. Clipping names get green waste
                // unless they start with compost or chipper.wood, and everything else gets wood.
                // So clippings.capTenths reads green waste, chipper.woodPerClippingTenths reads
                // wood, and compost.fertilizerPerClippingTenths reads fertilizer.
                var unit = c.Contains("ertilizer") ? "fertilizer"
                    : c.Contains("lipping")
                      && !c.StartsWith("compost")
                      && !c.StartsWith("chipper.wood") ? "green waste"
                    : "wood";
                return (v / 10.0).ToString("#,0.#", inv) + " " + unit;
            }
            // Basis points become percent: 250 gives 2.5 % and 300 gives 3 %, the format dropping
            // decimals on whole percents.
            if (c.EndsWith("Bp", StringComparison.Ordinal))
                return (v / 100.0).ToString(v % 100 == 0 ? "0" : "0.##", inv) + " %";
            // Sixteenths become a multiplier: 24 gives ×1.5.
            if (c.EndsWith("Sixteenths", StringComparison.Ordinal))
                return "×" + (v / 16.0).ToString("0.##", inv);
            // Anything else is a plain count in invariant formatting.
            return v.ToString(inv);
        }
    }
}
