/*
 * Holds what was read about one save file and turns it into a one-line summary: a read problem
 * replaces everything, otherwise the saved time, site and counts are joined with middle dots.
 */
using System;
using System.Collections.Generic;

namespace Torlavex.Presentation
{
    /// <summary>One named datafile: its file, and what could be read out of its
    /// header — the site it was written from, what it holds, and when.</summary>
    public sealed class DatafileEntry
    {
        public string Path;

        /// <summary>The name the file was saved under — its own file stem, not the
        /// header's site.</summary>
        public string Name;

        /// <summary>
        /// Null shows as Unknown project in the summary.
        /// </summary>
        public string SiteName;
        /// <summary>
        /// Null leaves the time out of the summary.
        /// </summary>
        public DateTimeOffset? SavedAt;
        public int Plants, RestoredHexes, Goats, Cows, FencePosts, FenceLines;

        /// <summary>False for a save written before the headline existed: its name
        /// and when are all that could be read at all.</summary>
        public bool HasHeader;

        /// <summary>Why the file could not be read, when it could not.</summary>
        public string Problem;

        public string Summary()
        {
            // A read problem is shown alone, in place of every other part.
            if (Problem is {} bad) return bad;
            var parts = new List<string>();
            // Shown in local time as abbreviated month, day and 12-hour clock time.
            if (SavedAt is {} at) parts.Add(at.ToLocalTime().ToString("MMM d, h:mm tt", DatafileLibrary.English));
            parts.Add(SiteName ?? "Unknown project");
            parts.Add(Count(Plants, "plant"));
            parts.Add(Count(RestoredHexes, "restored hex", "restored hexes"));
            // Goats are listed when there are any or when there are no cows, so a file with
            // neither still shows 0 goats; cows appear only above zero.
            if (Goats > 0 || Cows == 0) parts.Add(Count(Goats, "goat"));
            if (Cows > 0) parts.Add(Count(Cows, "cow"));
            parts.Add(Count(FencePosts, "fence post"));
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// N0 adds group separators and no decimals, and only exactly 1 is singular: 1 gives 1
        /// plant, 1234 gives 1,234 plants, 0 gives 0 plants. Without many, the plural is one plus
        /// s.
        /// </summary>
        private static string Count(int value, string one, string many = null)
            => value.ToString("N0", DatafileLibrary.English) + " " + (value == 1 ? one : many ?? one + "s");
    }
}
