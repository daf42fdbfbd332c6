/*
 * Immutable record of what razing yields: wood and green-waste totals, each with the amount
 * actually added, the added amounts in tenths. It turns them into one short line of text for a
 * palette row or panel.
 */
using System.Globalization;
using System.Linq;
using Torlavex.Play;

namespace Torlavex.Presentation
{
    // what raze does, as the deep service computed it grass omitted because there is none
    // and green waste is the likeness, so 0 turns wood into the green waste its wood becomes
    // parts are the totals and the amounts actually added, as floors, and say nothing when the
    // floor lifted nothing

    //STORY:598

    public readonly struct RazeGain
    {
        public readonly long Wood;
        public readonly long WoodAdded;
        public readonly long GreenWaste;
        public readonly long GreenWasteAdded;

        public RazeGain(long wood, long woodAdded, long greenWaste, long greenWasteAdded)
        {
            Wood = wood;
            WoodAdded = woodAdded;
            GreenWaste = greenWaste;
            GreenWasteAdded = greenWasteAdded;
        }

        // "+12 wood · +3.5 green waste": only the parts that gain and add something
        public string Text
        {
            get
            {
                // A part shows only when both its total and its added amount are positive;
                // otherwise it is null, which the Where below drops.
                string Part(long gain, long added, string name) =>
                    gain > 0 && added > 0 ? "+" + Short(added) + " " + name : null;
                var parts = new[] { Part(Wood, WoodAdded, "wood"), Part(GreenWaste, GreenWasteAdded, "green waste") }
                    .Where(p => p != null);
                // Example: a positive Wood with WoodAdded 120 gives "+12 wood", since 120 is a
                // whole ten; with no part left, Join returns an empty string.
                return string.Join(" · ", parts);
            }
        }

        // tenths as a whole number where they are whole, else in the materials' tenths form
        public static string Short(long tenths) =>
            tenths % 10 != 0 ? Materials.Tenths(tenths) : (tenths / 10).ToString("#,##0", CultureInfo.InvariantCulture);
    }
}
