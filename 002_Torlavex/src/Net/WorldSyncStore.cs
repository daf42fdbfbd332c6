/*
 * Keeps the client's copy of the authority's world as cell and global leaves whose sixteen-byte
 * hashes feed a Merkle tree, with every member guarded by one lock. Receive takes a reply's sync
 * object and decides from its kind (resume, full, bucket-resumed or delta) and its revision
 * whether to apply it. It merges leaves through Set, SetFlat and TakePatches, checks the root,
 * then may rebuild a world through the publisher and put it into the reply. Query builds the next
 * request from the same flags that Receive and CheckRoot leave behind. RepairAsync walks the
 * authority's tree outside the lock and passes the differing leaves to SetRepairedLeaves. Snapshot
 * and TakeLeaves save and reload the copy, and Claim and Release decide which caller may change
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net
{
    // The client's copy of the authority's world-sync state (contracts/WORLD-SYNC.md).
    //
    // A reply that carries `sync` moves this copy to another version of the world:
    // the changed leaves replace the stored ones, a root check confirms the copies
    // agree, and the world published to the scene is rebuilt only when something
    // shown changed.
    //
    // The walking clock travels beside the world rather than inside its leaves,
    // and is attached to each world as it is published.
    public sealed class WorldSyncStore : IDisposable
	{
        /// <summary>
        /// Sent as the query's `sync=` value and compared with each reply's sync version; any other
        /// version, or none at all, makes Receive throw.
        /// </summary>
        public const int Version = 1;

        // -worldStore selects the leaf store: 'compact' (the default) or 'json'.
        public static bool Compact = LaunchArguments.Value("-worldStore") switch
        {
            "compact" => true,
            "json" => false,
            { } v => throw new ArgumentException(
                "-worldStore takes 'compact' or 'json', not '" + v + "'."),
            _ => true
        };

        // Reads what the store put where, and says what it weighs, whenever about
        // this many leaves have gone in with no log since.  See WorldStoreCheck.
        public static readonly bool CheckStore = LaunchArguments.Has("-worldStoreCheck");
        /// <summary>
        /// The storeCheck.Values count at the last log line; CheckLeaf logs again once 1000 more
        /// leaves have gone in, and LogStoreCheck stays silent when the count has not moved.
        /// </summary>
        long storeCheckLogged;

        /// <summary>
        /// Once the lag since the last publish reaches this, Receive tells Publish to catch up.
        /// Example: published at tick 10000 and now at 12500, the lag is 2500 ≥ 2000, so the flag
        /// is true.
        /// </summary>
        public const long CatchUpMs = 2000;

        // The authority's step length; the next ecology step is one step after stepAt.
        const long StepMs = 1000;

        // How often the world may be rebuilt while the authority keeps stepping.
        // A quiet world rebuilds at once; one whose ecology is ticking while no
        // hex changes rebuilds about this often, because the published day and
        // season move with those steps.
        public const long ChangeIntervalMs = 1000;

        // After this many repaired replies in a row that still disagree over the
        // root, ask for the whole world once.
        public const int MaxRepairAttempts = 3;

        /// <summary>
        /// Every public member takes this lock before touching state, and the private helpers (Set,
        /// TakeWalks, CheckRoot, TakeResume) expect it to be held already. RepairAsync holds it
        /// only between its awaits.
        /// </summary>
        readonly object gate = new object();

        /// <summary>
        /// Null means the copy holds no world: Query then names only the version, and Snapshot,
        /// MaterializeAt and PublishOffline return null.
        /// </summary>
        long? revision;
        /// <summary>
        /// Taken from the reply's top-level generation, which counts as 0 when the reply has none.
        /// </summary>
        long generation;
        /// <summary>
        /// Receive only ever moves this forward; TakeLeaves sets it directly from a saved state.
        /// </summary>
        long? stepAt;
        /// <summary>
        /// Moved only forward by TakeWalks, or loaded by TakeLeaves, so an older body cannot wind
        /// the clock back.
        /// </summary>
        long? simulatedAt;
        /// <summary>
        /// Ordinal ordering fixes the order in which Snapshot writes hexes and CorruptForTest(int)
        /// picks a cell by index.
        /// </summary>
        readonly SortedDictionary<string, WorldPublisher.Hex> cells
            = new SortedDictionary<string, WorldPublisher.Hex>(StringComparer.Ordinal);
        /// <summary>
        /// Leaves whose id starts with g: or goat:, kept as documents together with a version made
        /// of the first eight bytes of their leaf hash.
        /// </summary>
        readonly Dictionary<string, (JToken value, ulong hash)> globals
            = new Dictionary<string, (JToken, ulong)>(StringComparer.Ordinal);
        /// <summary>
        /// Replaced on Claim and Release (keeping StaleCopySeconds), so the next publish starts
        /// from a publisher that has sent nothing yet.
        /// </summary>
        WorldPublisher publisher = new WorldPublisher();
        /// <summary>
        /// Null under -worldStore json; each Hex is then built with a null store.
        /// </summary>
        readonly WorldStore store = Compact ? new WorldStore() : null;
        readonly WorldStoreCheck.Totals storeCheck = CheckStore ? new WorldStoreCheck.Totals() : null;
        /// <summary>
        /// A full reply or a Clear disposes this tree and replaces it with an empty one.
        /// </summary>
        MerkleTree tree = new MerkleTree();
        /// <summary>
        /// The one hasher behind both Set and SetFlat, so a leaf hashes the same whichever form it
        /// arrives in; Dispose releases it.
        /// </summary>
        readonly WorldHash.Hasher hasher = new WorldHash.Hasher();
        /// <summary>
        /// One buffer reused by Set for every leaf it reads into flat form, which is only sound
        /// while the lock is held.
        /// </summary>
        readonly FlatJson flat = new FlatJson();

        // The world's walking clock: one record per walker, an object keyed by
        // walker (WALK-ANCHORS.md "The walking clock").  Kept beside the copy and
        // passed to each publish.  walksStamp is the stamp the latest kept clock
        // came with.
        JObject walks;
        /// <summary>
        /// Replaced only when a taken body carries walksStamp, so a clock that arrives without a
        /// stamp keeps the previous stamp.
        /// </summary>
        long? walksStamp;

        // What the latest sync reply moved, waiting for the rebuild.
        long? publishedAt;
        /// <summary>
        /// Makes the next Receive publish regardless of lag and ask Publish to catch up. Clocks
        /// changes, shifts, resumes, loads, repairs, claims and offline publishes set it, and only
        /// a successful publish in Receive clears it.
        /// </summary>
        bool forcePublish;
        bool playerWorld;  // the next reply carries a player action's result
        bool unshown;      // a delta or a full reply arrived after the last rebuild
        bool forceFull;   // the store cannot be brought forward by deltas alone
        bool needsRepair;  // a user-visible root mismatch needing verification
        bool hashDisagrees;  // a full reply still differed: the leaf hashes do not match
        bool resumeNext;   // the next request asks the authority to resume this copy
        bool needsBucketResume;  // a local root differs but its changed buckets are unknown
        /// <summary>
        /// Example: the resume's shift list is [300, 200] and both are folded in, so this is 2; a
        /// later reply listing [300, 200, 500] adds only the 500.
        /// </summary>
        int shiftsApplied;  // the reply's cumulative shift list, already folded in
        /// <summary>
        /// Raised by BeginRepair before a repair's outcome is known, and reset to 0 by a matching
        /// root; CheckRoot compares it with MaxRepairAttempts.
        /// </summary>
        int failedRepairs;
        /// <summary>
        /// Tallies read through Counters; each is updated under the lock.
        /// </summary>
        SyncCounters counters;

        // The client that owns this store; null before any client has claimed it.
        // A reply, load or repair from any other caller is refused and counted,
        // and the first refusal is logged.  previousOwner remembers who last
        // owned the store, so a refusal can say whether it came to a released
        // client.
        object owner;
        /// <summary>
        /// A weak reference, so remembering the released client does not keep it alive.
        /// </summary>
        WeakReference previousOwner;
        /// <summary>
        /// Reset on Claim and Release, so each change of ownership logs its first refusal once.
        /// </summary>
        bool refusalLogged;
        /// <summary>
        /// The owner after Release: it is not null, so Refuses turns away every caller, including a
        /// null one, until a new Claim.
        /// </summary>
        static readonly object ReleasedMark = new object();

        // The globals whose clocks a shift moves along with the cells'.
        public static readonly IReadOnlyList<string> ShiftedGlobals = Array.AsReadOnly(new[]
        {
            "g:wildHarvests", "g:gameplay", "g:training", "g:materials",
            "g:calendar", "g:brokenFenceSegments", "g:seedBank"
        });

        public WorldSyncStore()
        {
            LeakCensus.Track(this);
        }

        // -worldSync turns world sync on (the default) or off.
        public static bool EnabledByLaunchArguments()
        {
            // An absent flag means on.
            if (!LaunchArguments.Has("-worldSync")) return true;
            var value = LaunchArguments.Value("-worldSync");
            switch (value)
            {
                case "on": return true;
                case "off": return false;
                // Any value other than on or off throws, so a mistyped flag is reported instead of
                // being read as a default.
                default:
                    throw new ArgumentException(
                        "-worldSync takes 'on' or 'off', not '" + value + "'.");
            }
        }

        public System.Nullable<long> WalksStamp
        {
            get { lock (gate) { return walksStamp; } }
        }

        public System.Nullable<long> Revision
        {
            get { lock (gate) { return revision; } }
        }

        // The authority instance (run id) the copy was built against.  A sync
        // parameter must name it: the authority rejects a request whose
        // generation disagrees.
        public long Generation
        {
            get { lock (gate) { return generation; } }
        }

        /// <summary>
        /// Set by CheckRoot when a non-full reply's root disagrees and fewer than MaxRepairAttempts
        /// repairs have failed. It is cleared by a matching root, by the limit forcing a full
        /// reply, by a full reply's mismatch, and by repaired leaves that arrive for an older
        /// revision.
        /// </summary>
        public bool NeedsRepair
        {
            get { lock (gate) { return needsRepair; } }
        }

        /// <summary>
        /// Set by TakeResume when the shifted copy's root still differs. While it is set, Receive
        /// publishes nothing and TakeWalks ignores clocks; the next applied reply clears it.
        /// </summary>
        public bool NeedsBucketResume
        {
            get { lock (gate) { return needsBucketResume; } }
        }

        // True when a reply moved the copy but the world has not been rebuilt yet.
        public bool HasUnshownChanges
        {
            get { lock (gate) { return unshown; } }
        }

        // The simulated time of the copy's last step of its mechanisms, which is
        // what a background repair has to have run to speak for this copy.
        public System.Nullable<long> StepAt
        {
            get { lock (gate) { return stepAt; } }
        }

        /// <summary>
        /// The tree's current root, which CheckRoot and TakeResume compare with the authority's.
        /// </summary>
        public string Root
        {
            get { lock (gate) { return tree.Root; } }
        }

        public SyncCounters Counters
        {
            get { lock (gate) { return counters; } }
        }

        // The sync member of the next request's query.  Before the first reply
        // to have carried a sync object it names only the version.
        public string Query()
        {
            // Example: revision 42 and generation 7 with no flags set give
            // "sync=1&since=42&generation=7&patches=1&shifts=1". forceFull wins over resumeNext,
            // and patches=1 is dropped for good once the hashes have been found to disagree.
            lock (gate)
                return revision == null
                    ? "sync=" + Version
                    : "sync=" + Version
                      + "&since=" + revision
                      + "&generation=" + generation
                      + (hashDisagrees ? "" : "&patches=1")
                      + (forceFull ? "&full=1" : resumeNext ? "&resume=1&shifts=1" : "&shifts=1");
        }

        // Takes a reply's sync object and removes it from the reply, so the client
        // never sees a document it does not know.  The simulated time -- declared
        // optional in the protocol -- is read where the reply carried it; the hex
        // copies are merged, and the root is checked.  A copy whose root keeps
        // disagreeing after repairs asks for the whole world once.
        // `caller` identifies the client that asked: while a released client still
        // has replies in flight, neither its own nor another client's reply may
        // change a store it no longer owns.
        public void Receive(JObject reply, object caller = null)
        {
            // A null reply, or one without a sync object, leaves the store untouched.
            var sync = reply?["sync"] as JObject;
            if (sync == null) return;
            // Removed before the version check, so even a reply that throws below reaches the
            // client without its sync object.
            reply.Remove("sync");

            // A missing version casts to null, which differs from Version, so it throws too.
            var version = (int?)sync["version"];
            if (version != Version)
                throw new AuthorityException(
                    $"The authority sent world sync version {version}; this client reads version {Version}. " +
                    "Update the client, or start it with -worldSync off.",
                    reconnectable: true, siteProblem: SiteProblem.SyncVersion);

            // This local shadows the field; a reply without a generation counts as generation 0
            // when compared with the copy's.
            var generation = (long?)reply["generation"] ?? 0;
            // Cast with no fallback, so a sync object without a revision throws here before any
            // state changes.
            var replyRevision = (long)sync["revision"];
            var full = (bool?)sync["full"] == true;
            var replyBase = (long?)sync["base"];
            // The array form is what the branches use; the raw token is checked as well, so a
            // `resumed` that is present but not a list throws rather than being read as absent.
            var resumed = sync["resumed"] as JArray;
            var resumedToken = sync["resumed"];
            if (resumedToken != null && resumedToken.Type != JTokenType.Null)
                CheckBucketPaths(resumedToken);
            // The timer, the heap reading and these three counts feed only the measurements and
            // the slow-apply note below.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var heapStart = SnapshotPreparation.HeapBytes();
            var syncCells = (sync["cells"] as JObject)?.Count ?? 0;
            var syncGlobals = (sync["globals"] as JObject)?.Count ?? 0;
            var syncPatches = (sync["patches"] as JObject)?.Count ?? 0;

            lock (gate)
            {
                // A refused reply changes nothing but the refusal count; its sync object is
                // already gone from the reply.
                if (Refuses(caller, "a reply")) return;
            counters.Replies += 1;
            // True only when the copy holds a world from the same authority run as this reply,
            // which every partial reply needs before it can apply.
            bool deltaOnCopy = revision != null && generation == this.generation;
            bool forceFreshPublish = false;
            // A resume never sets forceFreshPublish; TakeResume may move revision itself, and then
            // the clock block below runs because replyRevision now equals revision.
            if ((bool?)sync["resume"] == true && !full)
                TakeResume(sync, deltaOnCopy, replyRevision);
            else if (full)
            {
                // A full reply from another run, or to a store with no world, always applies; on
                // the same run it must not be older. Example: copy at 50, full reply at 48 →
                // ignored.
                forceFreshPublish = !deltaOnCopy || replyRevision >= revision;
            }
            else if (resumed != null)
            {
                // A bucket resume applies only on the same run and when it is not older than the
                // copy.
                forceFreshPublish = deltaOnCopy && replyRevision >= revision;
            }
            else
            {
                // Example: copy at 10, base 8, reply 12 → applies. Base 11 leaves a gap, so it
                // does not apply and the next query asks for the whole world. A null base makes
                // both comparisons false.
                bool sequential = deltaOnCopy
                    && replyBase <= revision && replyRevision > revision;
                // While a resume's shifts are folded in but not yet confirmed by a matching root,
                // plain deltas are not applied.
                forceFreshPublish = sequential && shiftsApplied == 0;
                if (deltaOnCopy && replyBase > revision)
                    forceFull = true;
            }

            if (forceFreshPublish)
            {
                if (full)
                {
                    counters.FullReplies += 1;
                    // A full reply answers every question: what the copies hold
                    // is exactly this set of leaves, so the tree is rebuilt
                    // around them (contracts/WORLD-SYNC.md).
                    cells.Clear();
                    globals.Clear();
                    // Every cell is marked before the new leaves arrive, so the next publish
                    // rebuilds each hex and none is left over from the cleared copy.
                    publisher.MarkAllCells();
                    tree.Dispose();
                    tree = new MerkleTree();
                    // The full reply is what the flag asked for, so the next query goes back to
                    // deltas.
                    forceFull = false;
                } else if (resumed != null)
                {
                    counters.BucketResumes += 1;
                    // Runs before the cells and globals are taken: leaves of the resumed buckets
                    // that the reply did not resend are deleted, and the resent ones are then set
                    // over the rest.
                    ClearBuckets(
                        resumed, sync["cells"] as JObject, sync["globals"] as JObject);
                } else
                {
                    counters.Deltas += 1;
                }

                // Something was said about the world, so the world must be
                // checked and rebuilt.
                if (full || resumed != null || (sync["cells"] as JObject)?.Count > 0
                    || (sync["globals"] as JObject)?.Count > 0
                    || (sync["patches"] as JObject)?.Count > 0)
                    unshown = true;
                // Cells, then globals, then patches: a patch edits the leaf as it stands after
                // this reply's own leaves were set.
                Take(sync["cells"] as JObject);
                Take(sync["globals"] as JObject);
                TakePatches(sync["patches"] as JObject);
                revision = replyRevision;
                // After a full load the store check reports what the whole world weighs, provided
                // the check is on.
                if (full) LogStoreCheck();
                this.generation = generation;
                resumeNext = false;
                shiftsApplied = 0;
                needsBucketResume = false;
                // The root is checked only after revision and generation have moved, so a mismatch
                // belongs to the reply's revision.
                CheckRoot((string)sync["root"], full);
            }

            // The step time and the walking clock are taken from a reply that
            // moved the copy, or from one that speaks for the revision it holds.
            if (forceFreshPublish
                || (deltaOnCopy && replyRevision == revision))
            {
                // A step time earlier than the kept one is ignored.
                var stepToken = (long?)sync["stepAt"];
                if (stepToken.HasValue && (stepAt == null || stepToken > stepAt))
                    stepAt = stepToken;
                // A reply that moved the copy passes withRecords, so its clock replaces the kept
                // one whatever its simulated time.
                TakeWalks(sync, forceFreshPublish);
            }

            SnapshotPreparation.Record("sync apply", timer.Elapsed.TotalMilliseconds);
            var heapAfterApply = SnapshotPreparation.HeapBytes() - heapStart;
            SnapshotPreparation.RecordSize("allocated: sync apply", heapAfterApply);
            // A note is written only while recording, and only for an apply that allocated at
            // least 4 MiB or took at least 50 ms.
            if (SnapshotPreparation.Recording
                && (heapAfterApply >= 4L * 1024 * 1024
                    || timer.Elapsed.TotalMilliseconds >= 50))
            {
                SnapshotPreparation.Note(
                    $"sync apply: {(full ? "full" : (bool?)sync["resume"] == true ? "resume" : resumed != null ? "resumed" : "delta")} reply, {syncCells} cell buckets, {syncGlobals} globals, {syncPatches} patches, applied {forceFreshPublish}");
            }
            var heapBeforePublish = SnapshotPreparation.HeapBytes();
            // No world has been taken yet, for example after a delta that arrived at an empty
            // store, so there is nothing to publish.
            if (revision == null)
                return;

            // The rebuild waits while changed buckets are still to be resumed and
            // while the authority is stepping faster than anyone asked for a new world.
            if (needsBucketResume)
                return;
            timer.Restart();
            // The simulated time is preferred and the step time is the fallback; with neither, the
            // tick is 0.
            long tick = simulatedAt ?? stepAt.GetValueOrDefault();
            // Before the first publish the lag is long.MaxValue, so the interval never holds back
            // the first world. Example: published at 5000 and now at 5600 → lag 600 < 1000.
            long lag = publishedAt.HasValue ? tick - publishedAt.Value : long.MaxValue;
            // Only a player action's reply skips the lag (contracts/WORLD-SYNC.md);
            // the four-second loop and the background repairs it can carry are
            // not for the player to wait on.
            bool player = playerWorld && reply["results"] is JArray results
                && results.Count > 0;
            // Held back: unshown stays true, so HasUnshownChanges still reports the pending
            // change.
            if (!forcePublish && !player && lag < ChangeIntervalMs) return;
            if (player) playerWorld = false;

            // The step time goes in ahead of the simulated time as the world's clock. The catch-up
            // flag is forcePublish or a lag of at least CatchUpMs.
            var world = publisher.Publish(cells, globals, revision, stepAt ?? simulatedAt ?? 0,
                simulatedAt, forcePublish || lag >= CatchUpMs, out int changedHexes);
            // Cleared even when Publish returns null, since the copy's changes have been handed to
            // the publisher.
            unshown = false;
            // On null, publishedAt and forcePublish are kept, so a forced publish is attempted
            // again on the next reply.
            if (world == null) return;
            AddWalks(world);
            reply["world"] = world;
            // The lag of later replies is measured from this tick.
            publishedAt = tick;
            forcePublish = false;
            counters.Worlds += 1;
            counters.ChangedHexes += changedHexes;
            // These three counters copy the publisher's running totals rather than adding to them.
            counters.FullBuilds = publisher.FullBuilds;
            counters.GoatsMade = publisher.GoatsMade;
            counters.HexesStamped = publisher.HexesStamped;
            SnapshotPreparation.Record("sync publish", timer.Elapsed.TotalMilliseconds);
            SnapshotPreparation.RecordSize("allocated: sync publish",
                SnapshotPreparation.HeapBytes() - heapBeforePublish);
            }
        }

        // Takes the reply's walking clock.  A body that carried the leaves' own
        // records (`withRecords`) always replaces the kept clock; any other body
        // replaces it only when its simulated time is not older than the copy's.
        // A changed clock forces the next world rebuild.
        void TakeWalks(JToken head, bool withRecords)
        {
            // The body's simulated time decides whether its clock is older than the copy's.
            var headStamp = (long?)head["simulatedAt"];
            var token = head["walks"] as JObject;
            // Example: the copy is at 9000 and a body without records is stamped 8500 → its clock
            // is ignored, and simulatedAt stays 9000. No clock is taken at all while buckets still
            // await a resume.
            if (token != null && !needsBucketResume
                && (withRecords || headStamp == null || simulatedAt == null
                    || headStamp >= simulatedAt))
            {
                // The first clock taken forces nothing; only replacing a kept clock with a
                // different one forces the next rebuild.
                if (walks == null
                    || !JToken.DeepEquals(walks, token))
                    forcePublish |= walks != null;
                walks = token;
                var stamp = (long?)head["walksStamp"];
                // A body without walksStamp keeps the previous stamp beside the new clock.
                if (stamp.HasValue) walksStamp = stamp;
            }

            // Runs even when the clock itself was refused, but only ever moves the simulated time
            // forward.
            if (headStamp.HasValue && (simulatedAt == null || headStamp > simulatedAt))
                simulatedAt = headStamp;
        }

        // The published world carries the walking clock inside it; the copy keeps
        // the two apart, so the clock is attached only when a world goes out, and
        // only when it has records.
        void AddWalks(JObject world)
        {
            // An empty clock adds no walkProgress. DeepClone keeps the kept clock apart from the
            // published world.
            if (walks != null && walks.Count > 0)
                world["walkProgress"] = walks.DeepClone();
        }

        // A resume: the authority says how far its clocks shifted since this copy
        // was saved.  When the shifted copy's root matches, the copy moves to the
        // reply's revision; otherwise the differing buckets must be resumed.
        void TakeResume(JObject sync, bool sameStream, long replyRevision)
        {
            counters.Resumes += 1;
            // A resume from another run, or to a store with no world, cannot be shifted into
            // place, so the next query asks for everything.
            if (!sameStream)
            {
                forceFull = true;
                return;
            }
            // An older resume changes nothing, and because revision does not move, Receive takes
            // no clock from it either.
            if (replyRevision < revision)
                return;

            var root = (string)sync["root"];
            // The shift list is cumulative, so only entries past shiftsApplied are new. Example:
            // [300, 200, 500] with 2 applied → 500 ms, and shiftsApplied becomes 3. Nothing shifts
            // when the roots already agree.
            if (sync["shifts"] is JArray shifts && shifts.Count > shiftsApplied && root != tree.Root)
            {
                long ms = 0;
                for (int i = shiftsApplied; i < shifts.Count; i++)
                    ms += (long)shifts[i];
                ShiftClocks(ms);
                counters.Shifts += shifts.Count - shiftsApplied;
                shiftsApplied = shifts.Count;
            }

            // A missing root never matches, so such a resume leaves the copy waiting for a bucket
            // resume.
            if (root != null && root == tree.Root)
            {
                revision = replyRevision;
                shiftsApplied = 0;
                resumeNext = false;
                needsBucketResume = false;
                forcePublish = true;
                return;
            }
            // The revision stays put, so Receive's clock block skips this reply, and publishing
            // waits until the flag clears.
            needsBucketResume = true;
        }

        // Moves every cell's clocks, and those of the shifted globals, by `ms`.
        void ShiftClocks(long ms)
        {
            // A buffer of its own, reused for each leaf; the shared flat field is left to Set.
            var leaf = new FlatJson();
            // A copy of the keys, because SetFlat writes back into cells, and may remove a leaf,
            // while the loop runs.
            foreach (var id in new List<string>(cells.Keys))
            {
                cells[id].ReadFlat(leaf);
                WorldAnchors.ShiftLeaf(id, leaf, ms);
                SetFlat(id, leaf);
            }
            foreach (var id in ShiftedGlobals)
            {
                // A shifted global missing from the copy, or one the flat form cannot read, keeps
                // its clocks as they are.
                if (globals.TryGetValue(id, out var global) && FlatJson.From(global.value, leaf, true))
                {
                    WorldAnchors.ShiftLeaf(id, leaf, ms);
                    SetFlat(id, leaf);
                }
            }
            // Every cell's clocks moved, so every cell is marked for the rebuild.
            publisher.MarkAllCells();
            forcePublish = true;
        }

        // Removes every leaf of the resumed buckets that the reply did not resend.
        void ClearBuckets(JArray paths, JObject cellsGroup, JObject globalsGroup)
        {
            // Example: bucket "0a3" holds c1 and c2 and the reply resends only c1 → c2 is deleted,
            // and c1 is then set by Take.
            foreach (var path in paths)
                foreach (var id in tree.Bucket((string)path).Keys)
                    if (cellsGroup?[id] == null && globalsGroup?[id] == null)
                        Set(id, null);
        }

        /// <summary>
        /// Runs before the lock is taken, so a malformed list throws before any state changes; the
        /// error is not reconnectable.
        /// </summary>
        static void CheckBucketPaths(JToken paths)
        {
            if (!(paths is JArray list))
                throw new AuthorityException(
                    $"The authority sent `resumed` as {paths.Type}, not a list of bucket paths.",
                    reconnectable: false, siteProblem: SiteProblem.Other);
            foreach (var entry in list)
            {
                var path = entry.Type == JTokenType.String ? (string)entry : null;
                // Example: "0af" passes; "0AF", "0a" and a number fail.
                bool valid = path != null && path.Length == 3;
                if (valid)
                    foreach (var c in path)
                        if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                            valid = false;
                if (!valid)
                    throw new AuthorityException(
                        "The authority sent `resumed` entry " + entry.ToString(Formatting.None)
                        + "; a bucket path is three lowercase hexadecimal digits. The reply was not applied.",
                        reconnectable: false, siteProblem: SiteProblem.Other);
            }
        }

        bool Refuses(object caller, string what)
        {
            // With no owner yet, any caller is accepted, null included; after Release the owner is
            // ReleasedMark and every caller is refused.
            if (owner == null || owner == caller) return false;
            counters.Refused += 1;
            // Every refusal is counted, but only the first since the last Claim or Release is
            // logged.
            if (refusalLogged) return true;
            refusalLogged = true;
            var line = $"World sync: the store refused {what} ({counters.Refused} refused, {counters.Replies} replies applied or ignored).";
            // Three cases are told apart: a late reply for the released client, a reply after
            // release from no known client, and a second client using a store it does not own.
            if (caller != null && caller == previousOwner?.Target)
                Debug.Log(line + " It came to the released client, after its session ended.");
            else
                Debug.LogWarning(line + (owner == ReleasedMark
                    ? " The store was released and no client claims it; a reply came without its old client."
                    : " Another client claims this store: only one client may use a store."));
            return true;
        }

        // Makes `client` the store's owner.  A copy that already holds a world
        // resumes it and publishes it anew for the new owner.
        public void Claim(object client)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            lock (gate)
            {
                // Replaces any current owner without refusing it.
                owner = client;
                refusalLogged = false;
                // A store with no world needs nothing more; the first reply builds it.
                if (revision == null) return;
                // The next query asks to resume, and a fresh publisher with no publish time makes
                // the next reply rebuild the whole world for the new owner.
                resumeNext = true;
                publisher = new WorldPublisher { StaleCopySeconds = publisher.StaleCopySeconds };
                publishedAt = null;
                forcePublish = true;
            }
        }

        public void Release(object client)
        {
            lock (gate)
            {
                // A caller that is not the owner cannot release the store.
                if (owner != client) return;
                owner = ReleasedMark;
                previousOwner = new WeakReference(client);
                refusalLogged = false;
                // The publisher and its publish time are reset here too, so whoever claims the
                // store next starts from a full rebuild.
                publisher = new WorldPublisher { StaleCopySeconds = publisher.StaleCopySeconds };
                publishedAt = null;
                forcePublish = true;
            }
        }

        // The copy as it stands, for saving; null before it holds a world.
        public StoreSnapshot Snapshot()
        {
            lock (gate)
            {
                if (revision == null) return null;
                // Hexes follow the cells' ordinal order, each with its leaf's hash bytes from the
                // tree. Globals are sorted ordinally here because their dictionary keeps no order.
                var hexes = new (string, WorldPublisher.Hex, byte[])[cells.Count];
                int i = 0;
                foreach (var (id, hex) in cells)
                    hexes[i++] = (id, hex, tree.Leaf(id));
                var ids = new List<string>(globals.Keys);
                ids.Sort(StringComparer.Ordinal);
                var globalLeaves = new (string, JToken, byte[])[ids.Count];
                for (i = 0; i < ids.Count; i++)
                    globalLeaves[i] = (ids[i], globals[ids[i]].value, tree.Leaf(ids[i]));
                return new StoreSnapshot(
                    new SavedState(revision.Value, generation, tree.Root, stepAt, simulatedAt),
                    hexes, globalLeaves);
            }
        }

        public sealed class StoreSnapshot
        {
            readonly (string Id, WorldPublisher.Hex Hex, byte[] Leaf)[] hexes;
            readonly (string Id, JToken Value, byte[] Leaf)[] globalLeaves;
            public SavedState State { get; }
            public int HexCount => hexes.Length;

            // A leaf's wire hash is sixteen bytes (contracts/WORLD-SYNC.md), and
            // the copy can answer for any leaf as hex without serializing it.
            public IEnumerable<(string Id, JToken Leaf, string Hash)> Hexes
            {
                get
                {
                    // The leaf's sixteen bytes become text only as each item is read.
                    foreach (var (id, hex, leaf) in hexes)
                        yield return (id, hex.Leaf, WorldHash.Hex(leaf));
                }
            }

            // The same cells read without building a leaf document, each into
            // the one buffer given.
            public IEnumerable<(string Id, FlatJson Leaf)> HexesFlat(FlatJson into)
            {
                // Every item yields the same buffer refilled, so a consumer must finish with one
                // leaf before taking the next.
                foreach (var (id, hex, _) in hexes)
                {
                    hex.ReadFlat(into);
                    yield return (id, into);
                }
            }

            public IEnumerable<(string Id, JToken Leaf, string Hash)> Globals
            {
                get
                {
                    foreach (var (id, value, leaf) in globalLeaves)
                        yield return (id, value, WorldHash.Hex(leaf));
                }
            }
            internal StoreSnapshot(
                SavedState state,
                (string, WorldPublisher.Hex, byte[])[] hexes,
                (string, JToken, byte[])[] globals)
            { State = state; this.hexes = hexes; globalLeaves = globals; }
        }

        /// <summary>
        /// The copy's position when saved: TakeLeavesCore checks Root against the rebuilt tree and
        /// restores the other four from here.
        /// </summary>
        public sealed class SavedState
        {
            public long Revision { get; }
            public long Generation { get; }
            public string Root { get; }
            public long? StepAt { get; }
            public long? SimulatedAt { get; }
            public SavedState(long revision, long generation, string root,
                long? stepAt, long? simulatedAt)
            { Revision = revision; Generation = generation; Root = root;
              StepAt = stepAt; SimulatedAt = simulatedAt; }
        }

        // Loads a saved copy into a store that holds no world yet.  When the
        // loaded leaves do not build the saved root, the store is emptied again
        // and false is returned.
        public bool TakeLeaves(SavedState state,
            IEnumerable<(string id, JToken leaf)> leaves,
            object caller = null)
        {
            // Each leaf goes through Set, so a null leaf deletes instead of loading.
            return TakeLeavesCore( state, caller, say =>
            {
                foreach (var ( id, leaf ) in leaves)
                    Set( id, leaf );
            } );
        }

        // The flat form: a leaf supplied as a store's own buffer together with
        // its start offset, never as a document.
        public bool TakeLeaves( SavedState state,
            IEnumerable<(string id, FlatJson leaf)> leaves, object caller = null )
        {
            // Each buffer goes through SetFlat, so a leaf whose first token is null deletes.
            return TakeLeavesCore( state, caller, say =>
            {
                foreach (var ( id, leaf ) in leaves)
                    SetFlat( id, leaf );
            } );
        }

        /// <summary>
        /// The loader runs under the lock into an empty store. Any exception empties the store
        /// again and is rethrown, so a failed load leaves no partial world.
        /// </summary>
        bool TakeLeavesCore( SavedState state, object caller, Action<int> load )
        {
            if (state == null) throw new ArgumentNullException( nameof( state ) );
            lock (gate)
            {
                // A refused load returns false, the same answer as a root mismatch.
                if (Refuses( caller, "a load" )) return false;
            if (revision != null)
                throw new InvalidOperationException(
                    "TakeLeaves loads a store that holds no world yet." );
            try { load( 0 ); }
            catch { Clear(); throw; }
            // A mismatch leaves revision null, so the store can still take another load or a full
            // reply.
            if (tree.Root != state.Root) { Clear(); return false; }
            revision = state.Revision;
            generation = state.Generation;
            stepAt = state.StepAt;
            simulatedAt = state.SimulatedAt;
            // The loaded copy is resumed on the next query and published on the next reply.
            resumeNext = true;
            forcePublish = true;
            counters.LoadedLeaves = tree.Count;
            return true;
            }
        }

        /// <summary>
        /// Resets the leaves, the clock and the tree but not revision or the flags; both callers
        /// run it only while revision is still null.
        /// </summary>
        void Clear()
        { cells.Clear(); globals.Clear();
          walks = null; walksStamp = null;
          publisher.MarkAllCells();
          tree.Dispose(); tree = new MerkleTree(); }

        // The sixteen-byte node hash of each of the 4096 first-level buckets,
        // concatenated.
        public byte[] BucketHashes()
        {
            lock (gate)
            {
                // 4096 × 16 = 65536 bytes. Bucket i is path i in three lowercase hex digits at
                // offset i·16; for example i = 255 is "0ff" at offset 4080.
                var map = new byte[4096 * 16];
                for (int i = 0; i < 4096; i++)
                    Array.Copy(tree.Node(i.ToString("x3")), 0, map, i * 16, 16);
                return map;
            }
        }

        /// <summary>
        /// Each property's value goes to Set under its name, so a null value deletes that leaf.
        /// </summary>
        void Take(JObject group)
        {
            if (group == null) return;
            foreach (var property in group.Properties())
                Set(property.Name, property.Value);
            group.RemoveAll();  // the objects were adopted, not copied
        }

        // A hex patch (contracts/WORLD-SYNC.md).  Applied to the stored leaf's
        // copy rather than to the leaf itself, so a failure leaves the store
        // exactly as it was; the root check repairs what a patch could not.
        void TakePatches(JObject group)
        {
            // A patch for a cell the copy lacks, or one that is not an object, counts as a
            // failure.
            if (group == null) return;
            foreach (var property in group.Properties())
            {
                counters.Patches += 1;
                bool applied = false;
                if (cells.TryGetValue(property.Name, out var existing)
                    && property.Value is JObject patch)
                {
                    // The leaf itself is used when LeafIsNew; otherwise a deep clone, so a patch
                    // that fails halfway leaves the stored leaf untouched.
                    var leaf = (existing.LeafIsNew
                            ? existing.Leaf : existing.Leaf.DeepClone()) as JObject;
                    if (leaf != null && ApplyPatch(leaf, patch))
                    {
                        // A soil-bank move leaves the hex's own version alone
                        // (contracts/WORLD-SYNC.md).
                        var carried = existing.VersionWithoutSoilBank;
                        Set(property.Name, leaf);  // follows the copy's current store
                        // Only when WorldChange.SkipSoilBankOnly is on does a soil-bank-only patch
                        // keep the hex's previous version.
                        if (WorldChange.SkipSoilBankOnly && MovesSoilBankAlone(patch)
                            && cells.TryGetValue(property.Name, out var hex))
                            hex.VersionWithoutSoilBank = carried;
                        applied = true;
                    }
                }
                // Every failure is counted, but the post-increment logs only the first ever.
                if (!applied && counters.PatchFailures++ == 0)
                    Debug.LogWarning("World sync: the patch of hex " + property.Name
                        + " does not fit this store's leaf; the root check repairs it.");
            }
            group.RemoveAll();
        }

        // True when the patch sets or unsets no key but soilBank.
        public static bool MovesSoilBankAlone(JObject patch)
        {
            // Example: {"set":{"soilBank":3}} → true. Adding any other set key, an unset of
            // anything else, or any third member such as "items" → false. An empty patch → true.
            foreach (var p in patch.Properties())
            {
                if (p.Name == "set" && p.Value is JObject set)
                {
                    foreach (var q in set.Properties())
                        if (q.Name != "soilBank") return false;
                }
                else if (p.Name == "unset" && p.Value is JArray unset)
                {
                    foreach (var q in unset)
                        if (q.Type != JTokenType.String || (string)q != "soilBank") return false;
                }
                else return false;
            }
            return true;
        }

        // Mutates the stored leaf's copy in place; returns false (and may have
        // changed the copy -- the caller's is a throwaway) when the patch is not
        // applicable.  Applicable means: an item edit needs the leaf's decor
        // items, each with an integer `n`, sorted by `n` with distinct values.
        public static bool ApplyPatch(JObject leaf, JObject patch)
        {
            // Set assigns each key and unset removes each named key, on whatever object is given.
            void Keys(JObject target, JToken set, JToken unset)
            {
                if (set is JObject edits)
                    foreach (var p in edits.Properties()) target[p.Name] = p.Value;
                if (unset is JArray gone)
                    foreach (var k in gone) target.Remove((string)k);
            }

            // Top-level keys change first, so even a patch rejected below has altered the copy.
            Keys(leaf, patch["set"], patch["unset"]);
            // A patch with no decor or item edits is done once its keys are applied.
            if (patch["decorSet"] == null && patch["decorUnset"] == null
                && patch["items"] == null && patch["itemsGone"] == null) return true;
            if (!(leaf["decor"] is JObject decor) || !(decor["items"] is JArray items))
                return false;

            // The existing ns, which must be strictly increasing.
            var ns = new List<long>(items.Count);
            foreach (var item in items)
            {
                if (!(item is JObject value) || !(value["n"] is JValue n)
                    || n.Type != JTokenType.Integer) return false;
                var at = (long)n;
                if (ns.Count > 0 && at <= ns[ns.Count - 1]) return false;
                ns.Add(at);
            }

            // Decor keys change only after every existing item has passed the ordering check.
            Keys(decor, patch["decorSet"], patch["decorUnset"]);
            if (patch["itemsGone"] is JArray gone)
                foreach (var token in gone)
                {
                    // Example: ns [2, 5, 9] with itemsGone [5] → index 1 is removed from both
                    // lists. An n that is not there is ignored.
                    int at = ns.BinarySearch((long)token);
                    if (at >= 0) { items.RemoveAt(at); ns.RemoveAt(at); }
                }
            if (patch["items"] is JArray arrived)
                foreach (var token in arrived)
                {
                    if (!(token is JObject value) || !(value["n"] is JValue n)
                        || n.Type != JTokenType.Integer) return false;
                    var at = (long)n;
                    // Example: ns [2, 9] and an arriving n = 7 → BinarySearch gives ~1, so it is
                    // inserted at 1. An arriving n = 9 replaces the item already there.
                    int place = ns.BinarySearch(at);
                    if (place >= 0) items[place] = value;
                    else { items.Insert(~place, value); ns.Insert(~place, at); }
                }
            return true;
        }

        void Set(string id, JToken value)
        {
            // The id's prefix alone decides between globals and cells.
            bool global = id.StartsWith("g:", StringComparison.Ordinal)
                      || id.StartsWith("goat:", StringComparison.Ordinal);
            counters.Leaves += 1;
            // A cell is marked for the rebuild even when it is being deleted.
            if (!global) publisher.MarkCell(id);
            if (value == null || value.Type == JTokenType.Null)
            {
                if (global) globals.Remove(id);
                else cells.Remove(id);
                // Deleting removes the leaf from both its map and the tree, so the root no longer
                // counts it.
                tree.Set(id, null);
            }
            else if (!FlatJson.From(value, flat, true))
            {
                // Not a shape the flat form reads: the document stays.
                var hash = hasher.Leaf(id, value);
                // The version is the first eight bytes of the leaf hash, read in the machine's
                // byte order.
                ulong version = BitConverter.ToUInt64(hash, 0);
                if (global) globals[id] = (value, version);
                else cells[id] = new WorldPublisher.Hex(value, version, store);
                tree.Set(id, hash);
            }
            else
            {
                // The leaf string is not kept: the tree holds its sixteen bytes.
                // The node hash comes from the same hasher as the wire leaf's, so
                // the compact store's hashes cannot diverge from the chunks'.
                var hash = hasher.Leaf(id, flat, 0);
                ulong version = BitConverter.ToUInt64(hash, 0);
                if (global)
                    globals[id] = (value, version);
                else
                {
                    if (storeCheck != null)
                        CheckLeaf(id, value);
                    // The cell is built from the shared buffer at offset 0 together with the
                    // document.
                    cells[id] = new WorldPublisher.Hex(
                        flat, 0, version, store, value);
                }
                tree.Set(id, hash);
            }
        }

        // A leaf given as a store's own buffer, by its start offset.  The caller
        // still owns the buffer, so only the shape is kept; the node hash is the
        // same hasher's leaf hash as the tree form's, and the version likewise.
        void SetFlat(string id, FlatJson leaf)
        {
            // A buffer whose first token is null deletes the leaf, the same as a null document in
            // Set.
            if (leaf[0].Kind == FlatJson.Kind.Null) { Set(id, null); return; }
            bool global = id.StartsWith("g:", StringComparison.Ordinal)
                      || id.StartsWith("goat:", StringComparison.Ordinal);
            counters.Leaves += 1;
            if (!global) publisher.MarkCell(id);
            var hash = hasher.Leaf(id, leaf, 0);
            ulong version = BitConverter.ToUInt64(hash, 0);
            if (global)
                globals[id] = (leaf.ToJToken(0), version);
            else
            {
                if (storeCheck != null)
                    CheckLeaf(id, leaf.ToJToken(0));
                cells[id] = new WorldPublisher.Hex(leaf, 0, version, store);
            }
            tree.Set(id, hash);
        }

        void CheckLeaf(string id, JToken value)
        {
            // Under the json store there is no table, so each checked leaf gets a new WorldStore
            // of its own.
            storeCheck.Add(store ?? new WorldStore(), hasher, id, value);
            if (storeCheck.Values - storeCheckLogged >= 1000)
                LogStoreCheck();
        }

        void LogStoreCheck()
        {
            if (storeCheck == null || storeCheck.Values == storeCheckLogged)
                return;
            storeCheckLogged = storeCheck.Values;
            // The chunk bytes are shown in MB, bytes divided by 1048576, to two places.
            var line = "World store check: " + storeCheck.Values + " leaves round-tripped, "
                + storeCheck.Failures + " differences, "
                + (storeCheck.ChunkBytes / 1048576.0).ToString("0.00") + " MB of chunks ("
                + (store != null ? store.Strings + " strings, " + store.Shapes + " shapes"
                    : "JSON leaves") + ").";
            // Any difference turns the line into an error that lists the differences.
            if (storeCheck.Failures > 0)
                Debug.LogError(line + " " + string.Join("; ", storeCheck.Differences));
            else Debug.Log(line);
        }

        // The store's share of the memory: the table and every compact cell's
        // chunks.  Under -worldStore json there is no table, so the same count
        // reads as the floor.
        public (long Bytes, int Cells) CompactSize
        {
            get
            {
                lock (gate)
                {
                // With no table the count starts at 0, and the cells' compact bytes are added onto
                // it.
                long bytes = store?.TableBytes ?? 0;
                foreach (var hex in cells.Values)
                    bytes += hex.CompactBytes;
                return (bytes, cells.Count);
                }
            }
        }

        /// <summary>
        /// Stays set until a reply with a non-empty results array consumes it in Receive.
        /// </summary>
        public void PublishNextReply() { lock (gate) { playerWorld = true; } }

        public double StaleCopySeconds
        {
            get { lock (gate) { return publisher.StaleCopySeconds; } }
            set { lock (gate) { publisher.StaleCopySeconds = value; } }
        }

        // Local offline steps move the world's clock (contracts/WORLD-SYNC.md),
        // so a new world is published at the last whole step before `time`.
        // Returns null when there is nothing to publish.
        public JObject PublishOffline(long time)
        {
            lock (gate)
            {
            // Nothing is published before the copy holds a world and a step time, or for a time
            // before the step.
            if (revision == null || stepAt == null || time < stepAt)
                return null;
            // Whole steps only. Example: stepAt 10000 and time 13700 → 3700 / 1000 = 3 steps →
            // next = 13000.
            var next = stepAt.GetValueOrDefault() + (time - stepAt.GetValueOrDefault()) / StepMs * StepMs;
            var world = publisher.Publish(cells, globals, revision, next, time,
                false, out int changedHexes);
            if (world == null) return null;
            AddWalks(world);
            // publishedAt is not moved, and forcing makes the next sync reply publish the copy
            // regardless of lag.
            forcePublish = true;
            counters.Worlds += 1;
            counters.ChangedHexes += changedHexes;
            return world;
            }
        }

        public void RequestFull()
        {
            lock (gate)
            {
                // A store without a world only forces the next publish; its query has no since
                // anyway.
                if (revision != null) forceFull = true;
                forcePublish = true;
            }
        }

        // The publisher's spare-goat switch (WorldPublisher.ReuseGoats).
        public static bool ReuseGoats
        {
            // These switches and tallies are WorldPublisher's static state, shared by every store.
            get { return WorldPublisher.ReuseGoats; }
            set { WorldPublisher.ReuseGoats = value; }
        }

        // The verification's own tally (WorldPublisher.GoatChecks).
        public static long GoatChecks => WorldPublisher.GoatChecks;
        public static long GoatMismatches => WorldPublisher.GoatMismatches;

        // A measurement's switch (WorldPublisher.ScanWhole); kept here, where
        // every sync caller already depends on this type.
        public static bool ScanWhole
        {
            get { return WorldPublisher.ScanWhole; }
            set { WorldPublisher.ScanWhole = value; }
        }

        // Its tally, read alongside the spare-goat one.
        public static long ScanChecks => WorldPublisher.ScanChecks;
        public static long ScanMismatches => WorldPublisher.ScanMismatches;

        // The displayed world's pins, forwarded to the publisher.
        public void Pin(JObject world) { publisher.Pin(world); }
        public void Unpin(JObject world) { publisher.Unpin(world); }
        public void Released(JObject world) { publisher.Released(world); }

        void CheckRoot(string authorityRoot, bool full)
        {
            // Once the hashes are found to disagree, no root is checked again; a reply without a
            // root is skipped.
            if (hashDisagrees || authorityRoot == null) return;
            if (tree.Root == authorityRoot)
            {
                // A match counts as a repair only when a mismatch or a failed repair was pending.
                if (needsRepair || failedRepairs > 0) counters.Repairs += 1;
                needsRepair = false;
                failedRepairs = 0;
            } else
            {
                counters.Mismatches += 1;
                if (full)
                {
                    // Repairing cannot help: the copies agree on every leaf value
                    // yet hash them differently.  Say so once and stop checking.
                    hashDisagrees = true;
                    needsRepair = false;
                    Debug.LogError("World sync: after a full reply the Merkle root is " + tree.Root
                        + ", the authority's is " + authorityRoot
                        + ". The client and the authority hash leaves differently "
                        + "(contracts/WORLD-SYNC.md); root checks are off.");
                }
                else if (failedRepairs >= MaxRepairAttempts)
                {
                    // Repairs have not cleared the mismatch; replacing the copy will.
                    forceFull = true;
                    needsRepair = false;
                }
                else needsRepair = true;
            }
        }

        // The world as the scene reads it: JSON with the globals expanded back to
        // the world document's own keys, for a diagnostic that wants one.
        JObject Materialize(long time, long? goatTime = null)
        {
            // Each g: global goes in under its key without the prefix, so "g:calendar" becomes
            // "calendar". goat: leaves and g:goatOrder are left out here.
            var world = new JObject();
            foreach (var (id, value) in globals)
                if (id.StartsWith("g:", StringComparison.Ordinal) && id != "g:goatOrder")
                    world.Add(id[2..], value.value.DeepClone());

            var goats = new JArray();
            // goatTime, when given, is the instant every goat is stamped at.
            long tick = WorldAnchors.GoatTick(goatTime ?? simulatedAt ?? time);
            // goatOrder is the authority's spawn order; assembling the goats by it
            // keeps the scene's order the authority's.
            if (globals.TryGetValue("g:goatOrder", out var order)
                && order.value is JArray listed)
                foreach (var goat in listed)
                    if (globals.TryGetValue("goat:" + (string)goat, out var leaf))
                        goats.Add(WorldAnchors.MaterializeGoat(leaf.value, tick));
            world["goats"] = goats;

            world["cells"] = MaterializeCells(time);
            world["revision"] = revision;
            if (stepAt != null)
                world["nextEcologyAt"] = stepAt + StepMs;
            if (simulatedAt != null) world["simulatedAt"] = simulatedAt;
            return world;
        }

        // The world at the given instant, for a reply that must line a moved
        // animal up with the cells it departed and reached (WEB-REFRESH.md).
        public JObject MaterializeAt(long time, long? goatTime = null)
        {
            lock (gate)
                return revision == null ? null : Materialize(time, goatTime);
        }

        JObject MaterializeCells(long time)
        {
            // This local shadows the cells field; each cell is materialized at the given time.
            var cells = new JObject();
            foreach (var (id, hex) in this.cells)
                cells.Add(id, WorldAnchors.MaterializeCell(hex.Leaf, time));
            return cells;
        }

        // The Merkle-directed repair (contracts/WORLD-SYNC.md): compare this
        // copy's branches with the authority's through `get world sync nodes`,
        // descending into differing subtrees, then fetch the differing leaves
        // and the clock.  The leaves are applied through SetRepairedLeaves, and
        // the repair gives up if the authority restarted while the requests were
        // in flight.  Returns how many leaves were asked for.
        // `request` sends a query string to the authority and returns its reply.
        public async Task<int> RepairAsync(Func<string, Task<JObject>> request, object caller = null)
        {
            long requestGeneration;
            var paths = new List<string>();
            var leaves = new List<string>();
            // The lock covers only the setup: every request is awaited outside it, so replies may
            // change the copy while the repair runs.
            lock (gate)
            {
                if (Refuses(caller, "a repair")) return 0;
                // Counts the attempt as failed in advance; a matching root in SetRepairedLeaves is
                // what resets the count.
                BeginRepair();
                requestGeneration = generation;
                paths = new List<string> { "" };
                leaves = new List<string>();
            }

            while (paths.Count > 0)
            {
                var next = new List<string>();
                // Batches of 64 paths; 100 differing paths go out as 64 and then 36.
                for (int i = 0; i < paths.Count; i += 64)
                {
                    var batch = paths.GetRange(i, Math.Min(64, paths.Count - i));
                    CountRepairRequest();
                    var reply = await request("nodes=" + string.Join(",",
                        batch.ConvertAll(path => path.Length == 0 ? "root" : path)));
                    // Any batch from another authority run abandons the repair with 0, and nothing
                    // is applied.
                    if (((long?)reply["generation"] ?? 0) != requestGeneration) return 0;
                    var nodes = reply["nodes"] as JObject ?? new JObject();
                    foreach (var (path, node) in nodes)
                    {
                        // Each of the sixteen child hashes is compared with the local one, and a
                        // differing child adds its hex digit. Example: path "0a" and shard 11 →
                        // "0ab".
                        if (node["children"] is JArray children)
                        {
                            var local = Children(path);
                            for (int shard = 0; shard < 16; shard++)
                                if ((string)children[shard] != local[shard])
                                    next.Add(path + "0123456789abcdef"[shard]);
                        }
                        else if (node["leaves"] is JObject bucket)
                        {
                            var copy = Bucket(path);
                            foreach (var (id, hash) in bucket)
                                if (!copy.TryGetValue(id, out var mine) || mine != (string)hash)
                                    leaves.Add(id);
                            foreach (var id in copy.Keys)
                                if (bucket[id] == null) leaves.Add(id);
                        }
                    }
                }
                (paths, next) = (next, new List<string>());
            }

            // Fetched leaves collect across every batch and are applied together at the end.
            var applied = new JObject();
            long replyRevision = -1;
            string replyRoot = null;
            JObject head = null;
            bool jobsWon = false;
            // Fetched in batches of 256 ids.
            for (int i = 0; i < leaves.Count; i += 256)
            {
                var batch = leaves.GetRange(i, Math.Min(256, leaves.Count - i));
                // Escaped: an id may carry characters a query would split on.
                CountRepairRequest();
                var reply = await request("leaves=" + string.Join(",",
                    batch.ConvertAll(Uri.EscapeDataString)));
                if (((long?)reply["generation"] ?? 0) != requestGeneration) return 0;
                var bucket = reply["leaves"] as JObject ?? new JObject();
                foreach (var (id, leaf) in bucket)
                    applied[id] = leaf.DeepClone();
                // The revision and root come from the last batch answered.
                replyRevision = (long?)reply["revision"] ?? -1;
                replyRoot = (string)reply["root"];
                // The clock is taken from each batch until one carries g:jobs, and after that it
                // no longer changes.
                if (!jobsWon) {
                    head = new JObject {
                        ["simulatedAt"] = reply["simulatedAt"],
                        ["walks"] = reply["walks"],
                        ["walksStamp"] = reply["walksStamp"]
                    };
                    jobsWon = bucket.ContainsKey("g:jobs");
                }
            }
            // With no differing leaves, replyRevision stays -1, so SetRepairedLeaves only clears
            // needsRepair and forces a publish.
            SetRepairedLeaves(applied, replyRevision, requestGeneration, replyRoot, caller, head);
            return leaves.Count;
        }

        // Counts a repair attempt, and each request a repair makes.
        public void BeginRepair() { lock (gate) { failedRepairs += 1; counters.RepairAttempts += 1; } }
        /// <summary>
        /// Only counts; the repair's own requests call it once per batch.
        /// </summary>
        public void CountRepairRequest() { lock (gate) counters.RepairRequests += 1; }

        public string[] Children(string path)
        {
            // Each call takes the lock on its own, so the answer reflects the copy at that moment
            // of the walk.
            lock (gate)
                return tree.Children(path);
        }

        public Dictionary<string, string> Bucket(string path)
        {
            lock (gate)
                return tree.Bucket(path);
        }

        // Applies repaired leaves.  `caller` is the repairing client: its results
        // may come back after the session was released.
        public void SetRepairedLeaves(JObject values, long replyRevision,
            long replyGeneration, string authorityRoot, object caller = null,
            JObject head = null)
        {
            lock (gate)
            {
                // A refused caller changes nothing.
                if (Refuses(caller, "repaired leaves")) return;
            // A response from before an authority restart describes another world.
            if (replyGeneration != generation)
                return;
            if (revision == null)
                return;
            // Taken before Set, since Set's deletion path may also remove entries from values.
            bool jobsWon = values.ContainsKey("g:jobs");
            // Each value replaces the leaf; a null value deletes a leaf that only the copy held.
            foreach (var property in values.Properties())
                Set(property.Name, property.Value);
            values.RemoveAll();

            if (head != null) {
                // A clock from the leaves' body is a full copy of that body's
                // walk records; otherwise it is taken only for the copy's own
                // revision.
                if (jobsWon || replyRevision == revision) TakeWalks(head, jobsWon);
            }

            // The root is checked only for the revision the leaves describe; a copy that moved on
            // meanwhile would not match anyway.
            if (replyRevision == revision)
                CheckRoot(authorityRoot, full: false);
            else needsRepair = false;  // the copy moved on; repairing was for an older revision
            forcePublish = true;
            }
        }

        // Whether the named leaf carries the marker CorruptForTest sets.
        public bool CorruptedForTest(string id) {
            lock (gate)
            {
                // False for a null id, a missing cell, or a leaf without the marker.
                return id != null && cells.TryGetValue(id, out var hex)
                    && (bool?)hex.Leaf?["corruptedForTest"] == true;
            }
        }

        public string CorruptForTest( string id ) {
            lock( gate ) {
                // Any id is accepted, even one the copy does not hold, which adds a new marked
                // leaf.
                if( id == null || revision == null ) return null;
                Set( id, new JObject { ["corruptedForTest"] = true } );
                return id;
            }
        }
        // Replaces one cell's leaf with a corruption marker, so the copy's root
        // no longer matches the authority's; returns the id of that cell.
        public string CorruptForTest(int which = 0) {
            lock (gate) {
                if (cells.Count == 0) return null;
                // Example: which = -1 becomes 4294967295 as uint; with 10 cells that is index 5 in
                // ordinal key order.
                string id = cells.Keys.ElementAt((int)((uint)which % (uint)cells.Count));
                Set( id, new JObject { ["corruptedForTest"] = true } );
                return id;
            }
        }

        /// <summary>
        /// Disposes the tree and the hasher under the lock.
        /// </summary>
        public void Dispose() { lock (gate) { tree.Dispose(); hasher.Dispose(); } }
	}
}
