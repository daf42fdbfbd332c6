/*
 * Gives one submitted job a read-only view. Setting Record rebuilds the JobTimes, decides whether
 * the job is a walk and tells the owning ActionJobs. The queries then take one of two paths: an
 * ordinary job reads its JobTimes, while a walk asks the owner for its plan and track. A refused
 * job reports nothing as done or running. Stalls come from a callback on the owner and reduce both
 * the total and the progress shown.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    /// <summary>
    /// One running or finished job: its record with its answer when it has one, read
    /// through the run it was read from.
    /// </summary>
    public sealed class JobHandle
    {
        /// <summary>
        /// This may be null. Every member that uses it falls back to a default value or to the
        /// record alone.
        /// </summary>
        internal ActionJobs Owner;
        private JObject record;
        /// <summary>
        /// Created the first time a walk record arrives, and kept when later records replace that
        /// one.
        /// </summary>
        internal ActionJobs.WalkTrack Walk;
        public string Id { get; internal set; }
        public JobVerb Verb { get; internal set; }
        public JObject Record
        {
            get => record;
            // Times and IsWalk are set before Touch, so the owner sees the new state when it is
            // notified.
            internal set { record = value; Times = JobTimes.Of(value); IsWalk = WalkJobs.IsWalk(value); if (IsWalk) Walk ??= new ActionJobs.WalkTrack(); Owner?.Touch(); }
        }
        public JobTimes Times { get; private set; }
        /// <summary>The answer came back and writes are on.</summary>
        public bool Confirmed { get; internal set; }
        /// <summary>The answer could not run at all, named by <see cref="RefusalReason"/>.</summary>
        public bool Refused { get; internal set; }
        public string RefusalReason { get; internal set; }
        /// <summary>Plants a request named and the land does not hold — what they say does not touch the job.</summary>
        public IReadOnlyList<string> LeftOut { get; internal set; }
        internal long NotifiedThrough;
        internal SortedSet<int> StartsUnpaid;
        internal bool StartedHere;
        internal int StartsRaisedThrough = -1;
        internal bool EndReported;

        public bool IsWalk { get; private set; }
        /// <summary>What is holding the job back at a moment; none for a walk or a refused job.</summary>
        public JobStall StallAt(long nowMs) => !Refused && !IsWalk ? Owner?.StallOf?.Invoke(this, nowMs) ?? JobStall.None : JobStall.None;
        /// <summary>The job runs but is held back by a stall.</summary>
        public bool StalledAt(long nowMs) => RunningAt(nowMs) && StallAt(nowMs).Stalled;
        /// <summary>The total less what the stall leaves unpaid.</summary>
        public int ShownTotal(long nowMs) => Total - StallAt(nowMs).Unpaid;

        /// <summary>How many plants the job will shape — for a walk, what it has decided so far.</summary>
        public int Total => IsWalk ? Owner?.WalkTotal(this) ?? 0 : Times.Count;
        public long StartedAtMs => Times.StartedAt;
        /// <summary>When the job was cancelled; null if it was not.</summary>
        public long? CancelledAtMs => IsWalk ? WalkNow?.CancelledAt : Times.CancelledAt;
        /// <summary>How many plants the job has shaped by a moment.</summary>
        public int DoneAt(long nowMs) => Refused ? 0 : IsWalk ? Walk.DoneAt(nowMs) : Times.DoneCount(nowMs);
        /// <summary>Still working at a moment; a job that cannot begin yet still counts.</summary>
        public bool RunningAt(long nowMs) => !Refused && (IsWalk ? WalkNow?.Busy ?? false : Times.Running(nowMs));
        /// <summary>A walk whose plan is still live.</summary>
        public bool Live => !Refused && IsWalk && (WalkNow?.Live ?? false);

        /// <summary>What happens in order: plant ids, or pairs joined with "|" for a job that takes plants without placing them; the plan's list for a walk.</summary>
        public IReadOnlyList<string> Items => !IsWalk
            ? (Owner != null ? JobSchedule.Items(Record, Owner.Site) : (Record["items"] as JArray)?.ToList() ?? new List<JToken>())
                .Select(item => item is JArray pick ? (string)pick[0] + "|" + (string)pick[1] : (string)item).ToList()
            : WalkNow?.List ?? System.Array.Empty<string>();

        /// <summary>The plan the walk has set out, null for a job that is not a walk.</summary>
        public WalkState WalkNow => IsWalk ? Owner?.WalkOf(this) : null;

        /// <summary>The kind a single-kind job works on, for a job or a walk's first entry — null where the walk has none.</summary>
        public string Species => IsWalk ? WalkNow?.Entries is { Count: > 0 } entries ? entries[0].Species : null : (string)Record?["species"];

        /// <summary>
        /// A walk matches when any of its entries plants the kind. Any other job matches only the
        /// record's "species".
        /// </summary>
        public bool Plants(string species) => IsWalk ? WalkNow?.Entries is { } entries && entries.Exists(entry => entry.Species == species) : (string)Record?["species"] == species;
        /// <summary>Where the job is right now: the item under way and how far it is through, null while it does nothing.</summary>
        public (int index, double fraction)? ActiveItem(long nowMs)
        {
            // The start-time check keeps ItemAt from being asked about a moment before the
            // timeline begins.
            if (Refused || IsWalk || !Times.Running(nowMs) || nowMs < Times.StartedAt) return null;
            (long item, long itemStarted, long step) = Times.ItemAt(nowMs);
            // An item the stall leaves unpaid shows no progress.
            if (StallAt(nowMs).Unpays((int)item)) return null;
            // Example: an item that began at 1400 with a step of 200 is 0.25 through at 1450.
            return ((int)item, (double)(nowMs - itemStarted) / step);
        }

        /// <summary>Stops this job from taking any more handoffs; what it has already done stays.</summary>
        public void Cancel() => Owner?.Cancel(Id);
    }
}
