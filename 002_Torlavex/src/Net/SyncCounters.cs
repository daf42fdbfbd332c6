/*
 * Holds running totals of sync replies, simulated worlds, root mismatches, repairs, resumes and
 * patch traffic as plain long fields, and flattens them into one JSON object for diagnostics
 * output. Callers increment the fields directly, and ToJson reads them all at the moment it is
 * called.
 */
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    // RESEARCH p.48: what sync actually costs, measurable not guessed. Valley of Steel
    // and Subnautica both discovered their overhead needed numbers. Counters, not
    // profiling - cheap enough to leave on, near zero overhead, no extra machinery.
    public struct SyncCounters
    {
        public long Replies;       // every sync reply, empty changed sets included
        public long FullReplies;
        public long Deltas;
        public long Leaves;        // every leaf object built, either mode
        public long Worlds;        // every world the host simulated ahead
        public long ChangedHexes;  // the changed sets
        public long FullBuilds;    // confirmed empty, never built: must stay small
        public long Mismatches;    // roots that disagreed
        public long RepairAttempts;// disagreements routed into the recovery path
        public long Repairs;       // confirmed repair ticks
        public long RepairRequests;// leaves pulled during recovery
        public long Resumes;       // answers that fresh generation could not have
        public long BucketResumes; // the resumes made per bucket rather than per hour
        public long LoadedLeaves;  // receipts served from a saved world
        public long Refused;       // answers withheld because this client had no base
        public long Shifts;        // hosts that had to move worlds
        public long GoatsMade;     // goats our build-ups spawned, total
        public long HexesStamped;
        public long Patches;           // patch messages received
        public long PatchFailures;     // patches whose owning object wasn't there

        /// <summary>
        /// Because SyncCounters is a struct, a copy taken from a field or returned by a property
        /// carries its own totals, so increments must land on the stored instance to show up here.
        /// Keys are mostly the camel-cased field names, but Mismatches is written as
        /// rootMismatches, and keys come out in this listed order rather than field order; anything
        /// parsing the output must match these strings.
        /// </summary>
        public JObject ToJson() => new JObject
        {
            ["replies"] = Replies,
            ["fullReplies"] = FullReplies,
            ["deltas"] = Deltas,
            ["leaves"] = Leaves,
            ["worlds"] = Worlds,
            ["changedHexes"] = ChangedHexes,
            ["fullBuilds"] = FullBuilds,
            ["goatsMade"] = GoatsMade,
            ["hexesStamped"] = HexesStamped,
            ["rootMismatches"] = Mismatches,
            ["repairAttempts"] = RepairAttempts,
            ["repairs"] = Repairs,
            ["repairRequests"] = RepairRequests,
            ["resumes"] = Resumes,
            ["bucketResumes"] = BucketResumes,
            ["loadedLeaves"] = LoadedLeaves,
            ["refused"] = Refused,
            ["shifts"] = Shifts,
            ["patches"] = Patches,
            ["patchFailures"] = PatchFailures
        };
    }
}
