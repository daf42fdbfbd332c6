/*
 * Mutable data for one tool-palette row, set field by field by whoever builds the palette. Slot
 * starts at -1, the same default ISelectionSource uses for its slot parameters.
 */
using Torlavex.Play;

namespace Torlavex.Presentation
{
    // one row of the tool palette: a verb, its cost, whether it would do anything, and say the source is the
    // service's PlanVerb verb right click follows in the site list, the slot too when one verb stands for
    // selected animals of different species the slot is planning's, never met in here

    public sealed class VerbView
    {
        public Verb Verb;
        public string Label;
        public string Key;
        public string Tooltip;
        public string Icon;
        public string Species;           // a plant verb's kind: its art scheme, which its two colors are drawn in
        public bool Enabled;
        public bool Active;
        public string Reason;
        /// <summary>
        /// The -1 here matches the default slot argument of PlanVerb, JobProgressOf and the other
        /// slot-taking reads, so passing an unset row's Slot through is the same as omitting the
        /// argument.
        /// </summary>
        public int Slot = -1;

        // two strings, never merged that one text answers for the cost sentence and the right-click sentence
        // about the selection, where this text answers for the click with no selection to mean anything
        public string Effect;
        public bool EffectShort;

        // what raze does to the stock, in total and beyond the stock: null where the verb is not raze
        // or the selection lifts nothing, so the row and the left panel say nothing
        public RazeGain? Gain;
    }
}
