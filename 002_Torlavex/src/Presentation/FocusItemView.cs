/*
 * Mutable holder for one focus-menu choice: the four values of a FocusVerbs entry plus Armed,
 * unchecked.
 */
using Torlavex.Play;

namespace Torlavex.Presentation
{
    // one choice of the focus menu: the verb, its words and key, whether it can run, whether it is armed
    public sealed class FocusItemView
    {
        public FocusVerb Verb;
        public string Label;
        public string Key;
        public bool Enabled;
        public bool Armed;
    }
}
