/*
 * Maps a flag's 1-based number to a fill colour from a fixed ten-entry table, and picks a dark or
 * a white numeral to draw on that fill.
 */
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>8-bit sRGB colours for the flags that plan how many boxes go
    /// to a numbered spot.  Display-only, never saved.</summary>
    public static class PlanFlagColours
    {
        /// <summary>Red, blue, yellow, white, orange, purple, cyan, pink,
        /// charcoal, light blue — ten values in order; numbers above ten keep
        /// the tenth.</summary>
        public static readonly Color32[] Colours =
        {
            new Color32(214, 48, 39, 255), new Color32(35, 99, 196, 255), new Color32(245, 196, 40, 255),
            new Color32(246, 243, 234, 255), new Color32(222, 104, 18, 255), new Color32(122, 62, 178, 255),
            new Color32(18, 160, 170, 255), new Color32(226, 84, 158, 255), new Color32(52, 50, 48, 255),
            new Color32(128, 196, 236, 255),
        };

        /// <summary>The colour for the n-th flag of a 1-based number.</summary>
        public static Color32 ColourOf(int n)
        {
            // Zero and negative numbers get the first colour, and 11 and above get the tenth.
            return Colours[Mathf.Clamp(n, 1, 10) - 1];
        }

        /// <summary>Flags light enough to need a dark number: yellow, white
        /// and light blue.</summary>
        public static bool DarkNumber(int n)
        {
            return n == 3 || n == 4 || n == 10;
        }

        public static Color32 NumberColour(int n)
        {
            // Dark numerals go on the three light fills; every other number gets white.
            return DarkNumber(n) ? new Color32(40, 34, 28, 255) : new Color32(255, 255, 255, 255);
        }
    }
}
