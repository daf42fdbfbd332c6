/*
 * The one-line summary shown when a job ends: what it did, how many of its items happened, and
 * whether it was cancelled or some items were skipped. Null for a refused job.
 */
using System.Globalization;

namespace Torlavex.Play
{
    public static class JobSummary
    {
        /// <summary>"Razing finished: 12 of 14 done, 2 skipped." and the like.</summary>
        public static string Of(JobHandle handle)
        {
            if (handle == null || handle.Refused) return null;
            int total = handle.Total;
            int done = handle.DoneAt(long.MaxValue);
            string how = handle.CancelledAtMs != null ? "stopped" : "finished";
            string count = total <= 0 ? "nothing to do" : done == total
                ? done.ToString("N0", CultureInfo.InvariantCulture) + " done"
                : done.ToString("N0", CultureInfo.InvariantCulture) + " of " + total.ToString("N0", CultureInfo.InvariantCulture) + " done";
            int skipped = handle.CancelledAtMs == null ? total - done : 0;
            return SiteController.JobLabel(handle.Verb) + " " + how + ": " + count + (skipped > 0 ? ", " + skipped.ToString("N0", CultureInfo.InvariantCulture) + " skipped" : "") + ".";
        }
    }
}
