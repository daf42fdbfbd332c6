/*
 * Tracks the walk that the latest plant click started, keyed by the selection version it was
 * started for. Target and Follow compare a version against that one. A matching version means
 * clicks can keep steering the walk; a changed version makes Follow forget the walk and release
 * it.
 */
namespace Torlavex.Play
{
    /// <summary>
    /// Remembers the last walk a plant click started, so a later click can aim at it while
    /// the selection is unchanged, and releases it once the selection has moved on.
    /// </summary>
    public sealed class PlantClicks
    {
        private readonly ActionJobs jobs;
        private JobHandle last;
        /// <summary>
        /// Starts at -1, together with a null walk, so Target returns nothing until Started is
        /// called.
        /// </summary>
        private int lastVersion = -1;
        public PlantClicks(ActionJobs jobs) => this.jobs = jobs;

        /// <summary>The walk a plant can be aimed at: the one that last took a plant, while the
        /// selection is unchanged and its plan is live and not yet released.</summary>
        public JobHandle Target(int selectionVersion) =>
            last != null && lastVersion == selectionVersion && jobs.WalkOf(last) is { Live: true, Released: false } ? last : null;

        /// <summary>A walk went out for the given selection.</summary>
        public void Started(JobHandle job, int selectionVersion)
        {
            last = job;
            lastVersion = selectionVersion;
        }

        /// <summary>When the selection has moved on, forgets the last walk and releases it if it is
        /// still live; returns whether it was released.</summary>
        public bool Follow(int selectionVersion)
        {
            // With no remembered walk, or with the selection unchanged, there is nothing to
            // forget.
            if (last == null || lastVersion == selectionVersion) return false;
            JobHandle old = last;
            // The walk is forgotten before the release is tried, so a failed release still leaves
            // nothing remembered.
            last = null;
            // Release is called only for a walk that is still live and not yet released.
            return jobs.WalkOf(old) is { Live: true, Released: false } && jobs.Release(old);
        }

        public JobHandle Last => last;
    }
}
