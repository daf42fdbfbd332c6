/*
 * Mutable data for one collection-panel row, filled by whoever builds the list and read as plain
 * fields. Key decides what a row stands for, and ribbon rows reuse the same type, with Key
 * starting with RibbonRowPrefix and the Ribbon fields set. Middle, SeedsShort and SpeciesKeys
 * start empty rather than null, so a drawer can read those three without null checks. The other
 * strings start null.
 */
using System.Collections.Generic;
using static Torlavex.World.SiteData;

namespace Torlavex.Presentation
{
    // one row of the collection panel a species, sown pods, or a mix. Built by the service,
    // drawn by the adapter; ribbons are the same window with "ribbon:" keys

    public sealed class PlantRowView
    {
        /// <summary>
        /// A const, so its value is compiled into any code that reads it; a Key that starts with it
        /// marks a ribbon row.
        /// </summary>
        public const string RibbonRowPrefix = "ribbon:";

        public string Key;                       // species for real rows, "ribbon:cell|plant" for the ribbon list rows
        public string Species;
        public string Name;                      // common name alone: "grass", "(none)", "butterfly", "pill bug"
        public string Text;                      // what the description block shows for the row's text, when the row is one whole text (the tool and species lists)
        public string Middle = "";               // at list size only: the class column, an invasive mark for a collected mix
        public string SeedsShort = "";           // the seeds column, right-aligned, at the size of the range numbers
        public List<string> SpeciesKeys = new List<string>();  // a mix row: the species in it, by these keys, ordered most-wanted first
        public string Status;                    // a sentence, not a control state
        public bool Selected;
        public bool Wild;
        public bool Animal;
        public string Tooltip;
        public string RibbonColor;
        public bool RibbonRow;                   // a ribbon's list row shows as a configured dot, not as the meter the other rows show
        public Cell RibbonCell;
        public string RibbonPlant;
    }
}
