/*
 * Defines the fixed colour for each player action, both as named constants and keyed by USS-style
 * class names. ClassOf sorts every JobVerb into one of four classes, and Of turns that class into
 * a colour. The tutorial overload of Of swaps in the softer raze colour.
 */
using UnityEngine;

namespace Torlavex.UI
{
    /// The action colours, each tied to an action-* class.
    public static class ActionPalette
    {
        /// <summary>
        /// The colours are written as 8-bit Color32 values and converted implicitly to float Color.
        /// </summary>
        public static readonly Color Collect = new Color32(0x79, 0xFF, 0x4A, 0xFF);     // #79FF4A
        public static readonly Color Fertilize = new Color32(0xFF, 0x8F, 0x1F, 0xFF);   // #FF8F1F
        public static readonly Color Fence = new Color32(0xFF, 0xF2, 0x3D, 0xFF);       // #FFF23D
        public static readonly Color Raze = new Color32(0xFF, 0x30, 0x30, 0xFF);        // #FF3030
        // The softer raze colour shown in tutorial mode.
        public static readonly Color RazeSoft = new Color32(0xE6, 0x84, 0x9A, 0xFF);    // #E6849A
        public static readonly Color SpareBlue = new Color32(0x38, 0xC0, 0xFF, 0xFF);   // #38C0FF

        /// <summary>
        /// Only the four verb classes are listed here; the soft raze and spare blue tokens appear
        /// only in Tokens.
        /// </summary>
        public static readonly string[] VerbClasses =
            { "action-collect", "action-fertilize", "action-fence", "action-raze" };

        /// The colour for each action class.
        public static readonly System.Collections.Generic.IReadOnlyDictionary<string, Color> Tokens =
            new System.Collections.Generic.Dictionary<string, Color>
            {
                ["action-collect"] = Collect,
                ["action-fertilize"] = Fertilize,
                ["action-fence"] = Fence,
                ["action-raze"] = Raze,
                ["action-raze-soft"] = RazeSoft,
                ["action-spare-blue"] = SpareBlue
            };

        /// <summary>
        /// Plant shares the collect class and Mend shares the fence class. Every verb not named
        /// here falls to raze, so a verb with no mapping of its own shows red.
        /// </summary>
        public static string ClassOf(Play.JobVerb verb) => verb switch
        {
            Play.JobVerb.Plant => "action-collect",
            Play.JobVerb.Collect => "action-collect",
            Play.JobVerb.Fertilize => "action-fertilize",
            Play.JobVerb.Fence => "action-fence",
            Play.JobVerb.Mend => "action-fence",
            _ => "action-raze"
        };

        /// <summary>
        /// The lookup cannot miss, because ClassOf only ever returns keys that Tokens contains.
        /// </summary>
        public static Color Of(Play.JobVerb verb) => Tokens[ClassOf(verb)];

        /// In tutorial mode a raze shows the soft colour in place of the hard red.
        public static Color Of(Play.JobVerb verb, bool tutorial) =>
            tutorial && ClassOf(verb) == "action-raze" ? RazeSoft : Of(verb);
    }
}
