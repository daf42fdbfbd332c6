/*
 * Lists the tutorials in a fixed array in menu order and answers lookups against it: by tutorial
 * id, by the site a tutorial runs in, and whether a site exists only for a tutorial. Started joins
 * the site lookup with TutorialProgress. TutorialGate reads the server's tutorial feature flag
 * each time it is asked.
 */
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;

namespace Torlavex.Tutorials
{
    /// <summary>A tutorial's life in the world's static data.</summary>
    public sealed class TutorialInfo
    {
        /// <summary>The short name the tutorial is found by.</summary>
        public string Id;
        /// <summary>The world the tutorial runs in.</summary>
        public string SiteId;
        public string Title;
        /// <summary>What sits on the button, before it is started.</summary>
        public string Line;
        /// <summary>
        /// The backyard's count is a fixed number, while the other two take the length of their
        /// step arrays, so their counts follow those arrays.
        /// </summary>
        public int Steps;
        /// <summary>Whether starting it is real.</summary>
        public bool Available;
        /// <summary>Whether the tutorial lives in its own world made for it.</summary>
        public bool OwnSite;
        public string Later;
    }

    /// <summary>
    /// Every tutorial, in menu order.
    /// </summary>
    public static class TutorialCatalog
    {
        /// <summary>
        /// Serves as both the backyard entry's tutorial id and its site id.
        /// </summary>
        public const string BackyardId = "backyard";

        public static readonly IReadOnlyList<TutorialInfo> All = new TutorialInfo[]
        {
            new()
            {
                Id = BackyardId, SiteId = BackyardId,
                Title = "Waimea Backyard",
                Line = "Learn basic weeding, planting, and seed collection at home from your Aunty.",
                Steps = 9, Available = true, OwnSite = true,
            },
            new()
            {
                Id = "orchard", SiteId = "orchard",
                Title = "Hoʻohui: Old Orchard",
                Line = "Help a local group turn an old macadamia orchard into a forest.",
                Steps = Torlavex.Play.Tutorial.OrchardSteps.Length,
                Available = true, OwnSite = true,
            },
            new()
            {
                Id = "soldera", SiteId = "soldera",
                Title = "Pacific Flight: Soldera",
                Line = "Try your hand at restoring a wind-swept hillside on the Kohala coast.",
                Steps = Torlavex.Play.Tutorial.SolderaSteps.Length,
                Available = true, OwnSite = true,
            },
        };

        /// <summary>
        /// Matches on Id only, whether or not the tutorial is available.
        /// </summary>
        public static TutorialInfo? Find(string id) =>
            All.FirstOrDefault(t => t.Id == id);

        /// <summary>The tutorial that lives in a site, if any uses it.</summary>
        public static TutorialInfo? ForSite(string siteId) =>
            All.FirstOrDefault(t => t.SiteId == siteId && t.Available);

        /// <summary>Whether a site belongs to a tutorial and to no other world.</summary>
        public static bool TutorialOnlySite(string siteId) =>
            All.Any(t => t.OwnSite && t.SiteId == siteId);

        /// <summary>
        /// Whether the site's tutorial has been started.
        /// </summary>
        public static bool Started(string siteId)
        {
            // ForSite skips tutorials that are not available, so a site whose tutorial is
            // unavailable never counts as started.
            var tutorial = ForSite(siteId);
            return tutorial != null
                && TutorialProgress.State(tutorial.Id) != TutorialState.New;
        }
    }

    /// <summary>
    /// Whether this client offers the tutorials at all, as the server's
    /// features say.
    /// </summary>
    public static class TutorialGate
    {
        /// <summary>
        /// An expression-bodied property, so each read returns the server's tutorial feature as it
        /// stands at that moment.
        /// </summary>
        public static bool Open => Net.ServerFeatures.Tutorial;
    }
}
