// The stand-in's one call into the game's rules: Torlavex.Play.Prediction.Apply, the same code the
// client predicts with (002_Torlavex/src/Play/Prediction.cs and what it calls), never a copy.
// It is compiled in with PREDICTION, which the project defines once Game/LeftOut.props no longer
// leaves Prediction.cs out of the game's build; until then every action is refused, saying so.
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
#if PREDICTION
using Torlavex.Play;
using Torlavex.World;
#endif

static class Rules
{
    public const string NotInBuild = "The rules are not in this build yet.";

    /// <summary>
    /// Judges one action against the world, writing the change into it when the rules accept it.
    /// Returns null when accepted, else the rule's reason (the world may then hold partial writes).
    /// </summary>
    public static string Apply(JObject world, JObject action, string siteDirectory, long nowMs)
    {
#if PREDICTION
        var context = Context(siteDirectory, nowMs);
        // Types Prediction does not know: jobs, pouch, dogs, progression, tutorials, Dev (Actions.cs).
        if (Actions.TryApply(world, action, context, siteDirectory, out string reason)) return reason;
        return Prediction.Apply(world, action, context).Reason;
#else
        return NotInBuild;
#endif
    }

    /// <summary>Runs the job book up to now (Jobs.Tick); true when the world changed.</summary>
    public static bool Tick(JObject world, string siteDirectory, long nowMs)
    {
#if PREDICTION
        return Jobs.Tick(world, Context(siteDirectory, nowMs), nowMs);
#else
        return false;
#endif
    }

#if PREDICTION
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

    sealed class Site
    {
        public readonly SiteData Data;
        public readonly SpeciesCatalog Catalog;
        public readonly CellLocator Locator;

        public Site(string directory)
        {
            Data = SiteData.Load(directory);
            Catalog = new SpeciesCatalog(Data);
            Locator = CellLocator.For(Data);
        }
    }

    static readonly ConcurrentDictionary<string, Lazy<Site>> sites = new(StringComparer.Ordinal);
#endif
}
