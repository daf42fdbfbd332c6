// The stand-in's one call into the game's rules: Torlavex.Play.Prediction.Apply, the same code the
// client predicts with (002_Torlavex/src/Play/Prediction.cs and what it calls), never a copy.
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.World;

static class Rules
{
    /// <summary>
    /// Judges one action against the world, writing the change into it when the rules accept it.
    /// Returns null when accepted, else the rule's reason (the world may then hold partial writes).
    /// </summary>
    public static string Apply(JObject world, JObject action, string siteDirectory, long nowMs)
    {
        var context = Context(siteDirectory, nowMs);
        // Types Prediction does not know: jobs, pouch, dogs, progression, tutorials, Dev (Actions.cs).
        if (!Actions.TryApply(world, action, context, siteDirectory, out string reason)) reason = Prediction.Apply(world, action, context).Reason;
        // The plants the action changed are anchored where they now stand (Ecology.Settle).
        if (reason == null) Ecology.Settle(world);
        return reason;
    }

    /// <summary>Steps the ecology (Ecology.Step), then runs the job book up to now (Jobs.Tick) and anchors the plants its items changed; true when the world changed.</summary>
    public static bool Tick(JObject world, string siteDirectory, long nowMs) =>
        Ecology.Step(world, nowMs) | Jobs.Tick(world, Context(siteDirectory, nowMs), nowMs) | Ecology.Settle(world);

    static Prediction.Context Context(string siteDirectory, long nowMs)
    {
        var site = sites.GetOrAdd(siteDirectory, directory => new Lazy<Site>(() => new Site(directory))).Value;
        // The context as the client builds it (SiteController.PredictionContext): the site, its
        // species catalogue and cell locator, the server's clock; no reserved seeds (only plant
        // verb jobs reserve, and plantings are walks), and not a queued job's item.
        return new Prediction.Context
        {
            Site = site.Data,
            Catalog = site.Catalog,
            Locator = site.Locator,
            NowMs = nowMs,
            ReservedSeeds = null,
            JobItem = false,
        };
    }

    /// <summary>The site's data as the game reads it (SiteData.LoadProject of the folder's name: a
    /// project's tutorial and name over its map), read once per folder.</summary>
    public static SiteData SiteOf(string siteDirectory) =>
        sites.GetOrAdd(siteDirectory, directory => new Lazy<Site>(() => new Site(directory))).Value.Data;

    /// <summary>The site's species catalogue as the game builds it (SpeciesCatalog).</summary>
    public static SpeciesCatalog CatalogOf(string siteDirectory) =>
        sites.GetOrAdd(siteDirectory, directory => new Lazy<Site>(() => new Site(directory))).Value.Catalog;

    sealed class Site
    {
        public readonly SiteData Data;
        public readonly SpeciesCatalog Catalog;
        public readonly CellLocator Locator;

        public Site(string directory)
        {
            Data = SiteData.LoadProject(Path.GetFileName(directory));
            Catalog = new SpeciesCatalog(Data);
            Locator = CellLocator.For(Data);
        }
    }

    static readonly ConcurrentDictionary<string, Lazy<Site>> sites = new(StringComparer.Ordinal);
}
