/*
 * Chooses which other sites' packs to prepare while one site is open: SiteListRule holds an
 * ordered list of site ids read from a launch argument or a stored setting, and Sites filters it
 * against a PrefetchContext's playable sites and moves the current site to the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlavex.Packs
{
    /// <summary>What preparing site packs needs to know: where the client is now,
    /// and which sites the world can actually be seen at.</summary>
    public sealed class PrefetchContext
    {
        public string CurrentSite;
        /// The playable sites; empty makes Sites keep the whole list.
        public IReadOnlyList<string> Playable = Array.Empty<string>();
    }

    /// Which other sites' packs the client prepares while one is open, named by
    /// -prefetchSites=<comma list> or the packs.prefetchSites setting. Unset, the
    /// default list is used; "off" turns prefetching off.
    public sealed class SiteListRule : IPrefetchRule
    {
        public const string Setting = "packs.prefetchSites";
        public static readonly string[] DevDefault = { "pacific-flight", "ohia-lani" };
        public readonly IReadOnlyList<string> List;

        /// <summary>
        /// Example: a list of a and b gives sites:a,b; an empty list gives sites:off.
        /// </summary>
        public string Name => "sites:" + (List.Count == 0 ? "off" : string.Join(",", List));

        /// <summary>
        /// Parse passes this trimmed, non-blank, distinct ids in first-seen order, so " a, ,b,a"
        /// becomes a, b.
        /// </summary>
        public SiteListRule(IEnumerable<string> list) => List = list.ToList();

        /// "off" clears the list; anything else is a comma-separated list of
        /// site ids, blanks dropped.
        public static SiteListRule Parse(string text)
            => text == null ? new SiteListRule(DevDefault)
               : text.Trim().Equals("off", StringComparison.OrdinalIgnoreCase) ? new SiteListRule(Array.Empty<string>())
               : new SiteListRule(text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct());

        public static SiteListRule FromSettings()
        {
            var argument = LaunchArguments.Value("-prefetchSites");
            // The launch argument wins over the stored setting. A stored setting that is present
            // but empty parses to no sites, the same as off; only an absent setting reaches
            // Parse(null) and the default list.
            if (argument != null) return Parse(argument);
            return Parse(DevicePrefs.HasKey(Setting) ? DevicePrefs.GetString(Setting, "") : null);
        }

        /// The listed sites that are playable, or all of them when no playable
        /// sites are known, with the current site last.
        public IReadOnlyList<string> Sites(PrefetchContext context)
        {
            // A null Playable is treated as empty, which keeps every listed site.
            var playable = new HashSet<string>((context.Playable ?? Array.Empty<string>()), StringComparer.Ordinal);
            // Example: list a, b, c with current site a and no playable sites known gives b, c, a;
            // OrderBy is stable, so the others keep their listed order. The current site is moved,
            // not removed.
            return List.Where(s => playable.Count == 0 || playable.Contains(s))
                .OrderBy(s => s == context.CurrentSite ? 1 : 0).ToList();
        }
    }
}
