/*
 * Describes the board an action plans against and submits jobs to, as seen by the job code.
 */
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>
    /// What an action needs from the board it acts on: the site and catalog, the cell
    /// grid, the picture to plan against, and a way to submit a job.
    /// </summary>
    public interface IJobHost
    {
        SiteData Site { get; }
        SpeciesCatalog Catalog { get; }
        CellLocator Locator { get; }
        /// <summary>The picture under way work lands on — what time says has settled is
        /// in it, answers still due are not.</summary>
        JObject World { get; }
        /// <summary>The settled picture alone — no answer still due is in it.</summary>
        JObject ConfirmedWorld { get; }
        /// <summary>
        /// Millisecond clock used to place job records in time.
        /// </summary>
        long ServerNowMs { get; }

        (string JobId, string SiteRev) SubmitJob(JObject intent);
        /// <summary>
        /// A default interface member. Unless an implementer overrides it, an action's clock is the
        /// server clock.
        /// </summary>
        long ActionNowMs { get => ServerNowMs; }
    }
}
