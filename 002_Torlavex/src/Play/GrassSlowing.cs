/*
 * Works out how much tall invasive plants in a cell slow a resident plant's growth. Suppressed
 * walks the cell's wild slots and the ground covers in the state, adding the suppression term of
 * each one that is invasive in the region and has reached stage 3. FactorOf turns that sum into a
 * factor of one minus the sum, never below 0.25. An invasive resident is not slowed. Factor chains
 * the two, taking the resident's status from SoilValue.
 */
using Newtonsoft.Json.Linq;
using System;
using Torlavex.Live;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>
    /// How tall invasive plants slow a resident plant's growth: a cell holding tall-or-better
    /// invasive slots grows a resident plant at factor (1 − the sum of their suppression
    /// terms), floored at 0.25 — never zero, and a cell with none is unchanged.
    /// </summary>
    public static class GrassSlowing
    {
        /// <summary>The standard per-invasive-slot cost.</summary>
        public const double PerInvasiveSlot = 0.25;

        /// <summary>The floor the factor clamps at.</summary>
        public const double MinGrowthFactor = 0.25;

        /// <summary>The stage from which a slot counts as tall.</summary>
        public const int TallGrassStage = 3;

        /// <summary>
        /// A species' suppression term, the fraction of growth one slot of it costs.
        /// Falls back to the standard term when the species names none.
        /// </summary>
        public static double SuppressionOf(SpeciesCatalog.Entry entry) =>
            SoilBank.Of(entry).Suppression ?? PerInvasiveSlot;

        /// <summary>
        /// The factor a resident plant of `speciesId` sees on `cell`. Status comes through
        /// SoilValue.StatusOf; an invasive resident passes 1.
        /// </summary>
        public static double Factor(string speciesId, SiteData.Cell cell, JToken state,
            SpeciesCatalog catalog, string region, long now)
        {
            // For example, two tall invasive slots at 0.25 each sum to 0.5, giving a factor of
            // 0.5. Adding a third slot at 0.4 makes the sum 0.9, and the factor stops at the 0.25
            // floor instead of reaching 0.1.
            double suppressed = Suppressed(cell, state, catalog, region, now);
            return FactorOf(SoilValue.StatusOf(catalog, speciesId, region), suppressed);
        }

        /// <summary>
        /// The factor formed from `status` and a sum already collected —
        /// Factor's own combination, split out so a caller holding its own
        /// sum applies the same arithmetic without re-walking a cell here.
        /// </summary>
        public static double FactorOf(string status, double suppressed) =>
            status == "invasive" ? 1 : Math.Max(MinGrowthFactor, 1 - suppressed);

        /// <summary>
        /// The cell's suppression sum — the suppression terms of its wild slots and ground
        /// covers that are invasive in `region` and have reached TallGrassStage, the wild
        /// slots' stage taken at `now`.
        /// </summary>
        public static double Suppressed(SiteData.Cell cell, JToken state, SpeciesCatalog catalog,
            string region, long now)
        {
            double sum = 0;
            foreach (var slot in GroundCoverSlots.WildCover(cell, state))
            {
                // With no catalog, every entry is null, so nothing counts and the factor stays 1.
                var entry = catalog?.Get(slot.Species);
                if (entry == null || entry.Status(region) != "invasive") continue;
                // A wild slot's stage depends on `now` and on its species' greatest stage in this
                // region. A slot still below stage 3 adds nothing.
                if (GroundCoverSlots.WildSlotStage(slot, GroundCoverSlots.WildMaxStage(entry, region), now) < TallGrassStage) continue;
                sum += SuppressionOf(entry);
            }
            foreach (JObject g in GroundCoverSlots.GroundCovers(state))
            {
                var entry = catalog?.Get((string)g["species"]);
                if (entry == null || entry.Status(region) != "invasive") continue;
                // Ground covers use their stored growth as the stage, not time.
                if (Growth(g) < TallGrassStage) continue;
                sum += SuppressionOf(entry);
            }
            return sum;
        }

        /// <summary>
        /// A missing, null or zero growth reads as stage 1, which falls short of tall.
        /// </summary>
        static int Growth(JToken plant) => (int?)plant["growth"] is int n && n != 0 ? n : 1;
    }
}
