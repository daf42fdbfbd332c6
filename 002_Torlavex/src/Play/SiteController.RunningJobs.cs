/*
 * Links the site's running jobs to the map selection, works out which jobs are short of materials,
 * and feeds tree falls to the world view. RunningJobsOf filters job handles by a button's family
 * of job verbs and by time, and the progress, show and come-back logic builds on it. ShowJob
 * selects a job's hexes and records a ShownJob stamped with the selection version, and any later
 * selection change drops it. StallOf rebuilds a shared stall table lazily: FenceWood charges
 * pending fence and mend items against wood, and StallCompost charges fertilize and mulch items
 * against a scratch copy of the materials. UpdateTimber prefetches raze falls a little ahead of
 * time, remembering per job how far it has already gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using Tips = Torlavex.UI.Tips;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, Presentation.ISiteSource, IHexPicker, IJobHost, Presentation.IJobSource, Presentation.ISelectionSource
    {
        /// <summary>
        /// Maps a button verb to the job verbs it stands for. All fence buttons cover Fence and
        /// Mend, and Delete covers Delete and Unfence. Any other verb gets an empty array, which
        /// RunningJobsOf treats as having no jobs.
        /// </summary>
        public static JobVerb[] JobVerbsOf(Verb verb) => verb switch
        {
            Verb.Collect => new[] { JobVerb.Collect },
            Verb.Raze => new[] { JobVerb.Raze },
            Verb.Fertilize => new[] { JobVerb.Fertilize },
            Verb.FenceAround or Verb.FenceLine or Verb.Fence => new[] { JobVerb.Fence, JobVerb.Mend },
            Verb.Delete => new[] { JobVerb.Delete, JobVerb.Unfence },
            Verb.Plant => new[] { JobVerb.Plant },
            _ => Array.Empty<JobVerb>()
        };

        /// <summary>
        /// Returns a new list each call. The slot only matters for Plant, where the species in that
        /// pouch slot narrows the match.
        /// </summary>
        public List<JobHandle> RunningJobsOf(Verb verb, int slot = -1)
        {
            JobVerb[] verbs = JobVerbsOf(verb);
            if (verbs.Length == 0 || Jobs == null) return new List<JobHandle>();
            long now = ServerNowMs;
            // For every verb but Plant the species stays null, and the condition below
            // short-circuits before handle.Plants is called.
            string species = verb == Verb.Plant ? PouchSpecies(slot) : null;
            return Jobs.Handles.Where(handle => verbs.Contains(handle.Verb)
                && handle.RunningAt(now) && (verb != Verb.Plant || handle.Plants(species))).ToList();
        }

        /// <summary>(done, shown-total) summed across the running jobs of a verb that are not stalled —
        /// null when none is in flight.</summary>
        public (int done, int total)? JobProgressOf(Verb verb, int slot = -1)
        {
            // Stalled jobs are left out, so the numbers show only jobs that are actually moving.
            // Every sum uses the same `now`.
            long now = ServerNowMs; List<JobHandle> ours = RunningJobsOf(verb, slot).Where(job => !job.StalledAt(now)).ToList();
            // This is also null when every running job is stalled. Example: jobs at 3 of 10 and 2
            // of 5 give (5, 15).
            return ours.Count == 0 ? null : (ours.Sum(job => job.DoneAt(now)), ours.Sum(job => job.ShownTotal(now)));
        }

        public Verb? ShownJobVerb => CurrentShownJob()?.Verb;

        /// <summary>The hexes the shown job has DONE, and a version string. The hexes are recomputed only
        /// when a job's settled item count moves; the version carries the count.</summary>
        public (IReadOnlyCollection<string> done, string version) ShownJobDone()
        {
            ShownJob job = CurrentShownJob();
            if (job == null) return (Array.Empty<string>(), null);
            long now = ServerNowMs;
            var running = RunningJobsOf(job.Verb, job.Slot);
            // One "id:firstUnsettledItem" entry per running job, e.g. "7:3,9:0". It changes when
            // any job settles another item or when the set of running jobs changes.
            string key = string.Join(",", running.Select(h => $"{h.Id}:{h.Times.FirstAfter(now)}"));
            if (key != job.DoneKey)
            {
                job.DoneKey = key;
                // On each key change, every settled item is walked again from item 0. Nothing here
                // removes hexes from job.Done.
                foreach (JobHandle handle in running)
                {
                    int settled = handle.Times.FirstAfter(now);
                    // The Total bound keeps a settled index past the item count from reaching
                    // ItemHexes.
                    for (int item = 0; item < settled && item < handle.Total; item++)
                        if (handle.Times.Happens(item))
                            foreach (string cell in JobSchedule.ItemHexes(handle.Record, item, Site))
                                job.Done.Add(cell);
                }
            }
            // The selection version plus the done count lets a reader spot change without
            // comparing collections, e.g. version 12 with 40 hexes done gives "12|40".
            return (job.Done, $"{job.Version}|{job.Done.Count}");
        }

        ShownJob CurrentShownJob()
        {
            // ShowJob stamps the version after applying its own selection, so only a later
            // selection change drops the shown job.
            if (shownJob != null && shownJob.Version != SelectionVersion) shownJob = null;
            return shownJob;
        }

        /// <summary>Whether the selection IS what that verb's shown job holds — the same button (or one
        /// sharing its job verbs), the same pouch slot for Plant, and the same set of hexes.</summary>
        public bool SelectionIsShownJob(Verb verb, int slot = -1)
        {
            ShownJob job = CurrentShownJob();
            // With Hexes a set, the count check plus the containment check mean equality, provided
            // the selection holds no repeats.
            return job != null && SameButton(job.Verb, verb)
                && (verb != Verb.Plant || job.Slot == slot)
                && job.Hexes.Count == selection.Count && job.Hexes.All(selection.Contains);
        }

        /// <summary>
        /// Different verbs match only when they map to the same non-empty list, e.g. FenceAround
        /// and FenceLine both give {Fence, Mend}. Verbs that map to nothing match only themselves.
        /// </summary>
        static bool SameButton(Verb a, Verb b) => a == b || (JobVerbsOf(a).Length > 0 && JobVerbsOf(a).SequenceEqual(JobVerbsOf(b)));

        /// <summary>
        /// Hexes come back in first-seen order with no repeats. A non-walk job contributes the
        /// hexes of every item that happens, settled or not.
        /// </summary>
        List<string> JobHexes(IEnumerable<JobHandle> jobs)
        {
            var all = new List<string>(); var seen = new HashSet<string>();
            foreach (JobHandle j in jobs)
            {
                // a walk's items are its steps — the route itself
                if (j.IsWalk) { foreach (string hex in j.Items) if (seen.Add(hex)) all.Add(hex); continue; }
                // Items whose Happens is false add nothing.
                for (int i = 0; i < j.Total; i++) if (j.Times.Happens(i))
                    foreach (string hex in JobSchedule.ItemHexes(j.Record, i, Site))
                    if (seen.Add(hex)) all.Add(hex);
            }
            return all;
        }

        /// <summary>
        /// Decides whether a button press should bring up the verb's running job instead of
        /// starting a new action. It returns true when it has handled the press.
        /// </summary>
        bool ComeBackToJob(Verb verb, int slot, bool keepOn, bool click)
        {
            if (ActiveBrush == verb) return false;   // already wielding it
            List<JobHandle> jobs = RunningJobsOf(verb, slot);
            if (jobs.Count == 0) return false;
            // "Fresh" means nothing is selected and no animal is chosen.
            bool fresh = selection.Count == 0 && SelectedAnimal == null;
            // For Plant, an existing selection is left for planting unless keepOn and click both
            // hold.
            if (verb == Verb.Plant && !fresh && !(keepOn && click)) return false;
            // A fresh press replaces the selection with the job's hexes. A keepOn click adds them
            // to the current selection instead.
            if (fresh || (keepOn && click)) { ShowJob(verb, slot, jobs, !fresh); return true; }
            // A selection that lies wholly inside the job, but is not the shown job, is widened to
            // the whole job.
            if (!SelectionIsShownJob(verb, slot) && SelectionInsideJob(verb, slot)) { ShowJob(verb, slot, jobs, false); return true; }
            if (SelectionIsShownJob(verb, slot))
            {
                (int done, int total) = JobProgressOf(verb, slot) ?? (0, 0);
                // When every running job is stalled, this reports (0, 0).
                LastResult = Tips.JobShown(VerbLabel(verb), done, total); LastResultTime = Time.unscaledTime; Changed?.Invoke();
                return true;   // the shown job already answers this button: report its progress
            }
            return false;
        }

        /// <summary>What a verb is CALLED when the current action is NAMED (the card's engaged-state line):
        /// a free function — takes the verb, reads no state.</summary>
        public static string VerbLabel(Verb verb) => verb is Verb.FenceAround or Verb.FenceLine ? "Fence" : verb.ToString();

        /// <summary>
        /// Returns false for an empty selection or when no job is running. Otherwise it is true
        /// only when every selected hex belongs to the running jobs' hexes.
        /// </summary>
        public bool SelectionInsideJob(Verb verb, int slot = -1)
        {
            if (selection.Count == 0) return false;
            List<JobHandle> jobs = RunningJobsOf(verb, slot);
            if (jobs.Count == 0) return false;
            var owned = new HashSet<string>(JobHexes(jobs));
            return selection.All(owned.Contains);
        }

        /// <summary>
        /// Focus and the chosen animal are cleared before the selection is applied. The ShownJob is
        /// built afterwards, so its Version matches the new selection and Hexes copies the result,
        /// including earlier hexes when adding.
        /// </summary>
        void ShowJob(Verb verb, int slot, List<JobHandle> jobs, bool add)
        {
            List<string> cells = JobHexes(jobs);
            ClearFocus();
            SelectedAnimal = null;
            ApplySelection(cells, add ? SelectOp.Add : SelectOp.Replace, true);
            shownJob = new ShownJob { Verb = verb, Slot = slot, Version = SelectionVersion, Hexes = new HashSet<string>(selection) };
            // Hexes missing from the site's cell index are dropped before centring.
            var inView = cells.Select(id => Site.CellsByIndex.TryGetValue(id, out SiteData.Cell c) ? c : null).Where(cell => cell != null).ToList();
            // The camera moves only when none of the job's cells is on screen. It glides to the
            // mean x and z of those cells.
            if (inView.Count > 0 && cameraController != null && !AnyOnScreen(inView))
                cameraController.GlideTo(new Vector2(inView.Average(cell => cell.x), inView.Average(cell => cell.z)));
            (int done, int total) = JobProgressOf(verb, slot) ?? (0, 0);
            LastResult = Tips.JobShown(VerbLabel(verb), done, total); LastResultTime = Time.unscaledTime; Changed?.Invoke();
        }

        bool AnyOnScreen(List<SiteData.Cell> cells)
        {
            IFieldCamera cam = FieldCamera;
            // With no field camera, everything counts as on screen, so ShowJob never glides.
            if (cam == null) return true;
            foreach (SiteData.Cell cell in cells)
            {
                // A cell counts as visible only in front of the camera (z > 0) and inside the
                // margins x 0.05–0.95 and y 0.15–0.95.
                Vector3 v = cam.WorldToViewportPoint(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z));
                if (v.z > 0f && v.x >= 0.05f && v.x <= 0.95f && v.y >= 0.15f && v.y <= 0.95f) return true;
            }
            return false;
        }

        /// <summary>Whether a fence, mend, fertilize or mulch handle is STALLED now. The stalls are
        /// recomputed when the jobs, the world or its materials change, or when the time slot moves — a
        /// quarter second while any stall is live, else a second.</summary>
        JobStall StallOf(JobHandle handle, long now)
        {
            // Walks, refused handles and other verbs can never stall.
            if (handle.IsWalk || handle.Refused || handle.Verb is not (JobVerb.Fence or JobVerb.Mend or JobVerb.Fertilize or JobVerb.Mulch)) return JobStall.None;
            // The time bucket is 250 ms wide while a stall is live, else 1000 ms. At now = 10,600
            // the slot is 42 or 10.
            JObject world = World; long slot = now / (stallsAny ? 250 : 1000);
            // The table is rebuilt when the jobs version or the time bucket moves, or when the
            // world or its materials token differs from the one last seen.
            if (jobs.Version != stallsVersion || slot != stallsSlot || world != stallsWorld || world?["materials"] != stallsMaterials)
            { stallsVersion = jobs.Version; stallsSlot = slot; stallsWorld = world; stallsMaterials = world?["materials"]; ComputeStalls(world, now); }
            // A handle with no entry in the table is not stalled.
            return stalls.TryGetValue(handle.Id, out JobStall s) ? s : JobStall.None;
        }

        /// <summary>The items of a job still to come, from the first unsettled one to the last that
        /// happens — skipped items only while they sit in an open run.</summary>
        static IEnumerable<int> PendingItems(JobTimes times, long now)
        {
            // Starts at the first unsettled item, capped at LastHappening + 1, so a job whose
            // items have all settled yields nothing.
            for (int i = Math.Min(times.FirstAfter(now), times.LastHappening + 1); i <= times.LastHappening; i++)
                if (!times.Skipped(i) || times.InOpenRun(i))
                    yield return i;
        }

        /// <summary>Rebuilds the stall table: the running fence/mend jobs against the wood, the running
        /// fertilize/mulch jobs against the compost — each only when the site's config prices it.</summary>
        void ComputeStalls(JObject world, long now)
        {
            // Resetting stallsAny returns StallOf to one-second buckets unless SetStall finds a
            // live stall again.
            stalls.Clear();
            stallsAny = false;
            IReadOnlyDictionary<string, long> values = world == null ? null : GameplayConfig.WorldValues(world);
            // With no config values or no jobs, the table stays empty.
            if (values == null || jobs == null) return;
            var fence = new List<JobHandle>(); var compost = new List<JobHandle>();
            foreach (JobHandle handle in jobs.Handles)
            {
                if (handle.IsWalk || handle.Refused || !handle.RunningAt(now)) continue;
                if (handle.Verb is JobVerb.Fence or JobVerb.Mend) fence.Add(handle);
                else if (handle.Verb is JobVerb.Fertilize or JobVerb.Mulch) compost.Add(handle);
            }
            if (fence.Count > 0 && (values.GetValueOrDefault("fence.buildWood") > 0 || values.GetValueOrDefault("fence.mendWood") > 0))
                StallFence(world, fence, now);
            if (compost.Count > 0 && (values.GetValueOrDefault("fertilizer.perHexTenths") > 0 || values.GetValueOrDefault("mulch.clippingsTenths") > 0))
                StallCompost(world, values, compost, now);
        }

        /// <summary>
        /// Unpaid is the shortage already settled plus the pending unpaid items, and no entry is
        /// made when that is zero. Example: 2 settled short and 3 unpaid out of 10 pending give
        /// Unpaid 5, PendingPaid 7 and those 3 items.
        /// </summary>
        void SetStall(JobHandle handle, long now, HashSet<int> unpaid, int pending)
        { int n = unpaid?.Count ?? 0, x = handle.Times.ShortageSettled(now) + n; if (x == 0) return; stallsAny = true; stalls[handle.Id] = new JobStall { Unpaid = x, PendingPaid = pending - n, UnpaidPending = n > 0 ? unpaid : null }; }

        void StallFence(JObject world, List<JobHandle> handles, long now)
        {
            // FenceWood is given every handle, so wood is charged for all pending fence and mend
            // items before the results are applied to the running ones.
            var fence = FenceWood(world, jobs.Handles, now);
            foreach (JobHandle handle in handles)
                SetStall(handle, now, fence.Unpaid.GetValueOrDefault(handle), fence.Pending.GetValueOrDefault(handle));
        }

        /// <summary>The shared fence accountant: every pending fence/mend item, in completion order, is
        /// charged against the site's wood. A line already standing or already claimed by an earlier
        /// item costs nothing, and a mend only counts on a broken line that is not old; an item the wood
        /// cannot cover is recorded as unpaid.</summary>
        public static FenceWoodWalk FenceWood(JObject world, IEnumerable<JobHandle> handles, long now)
        {
            var walk = new FenceWoodWalk();
            if (world == null || handles == null) return walk;
            // seq keeps insertion order as the tie-break for items that complete in the same
            // millisecond.
            var pending = new List<(long at, int seq, JobHandle job, int item)>(); var sets = new Dictionary<JobHandle, IReadOnlyList<string>>();
            foreach (JobHandle job in handles)
            {
                if (job.IsWalk || job.Refused || job.Verb is not (JobVerb.Fence or JobVerb.Mend)) continue;
                sets[job] = job.Items;
                foreach (int item in PendingItems(job.Times, now))
                { pending.Add((job.Times.CompletesAt(item), pending.Count, job, item)); walk.Pending[job] = walk.Pending.GetValueOrDefault(job) + 1; }
            }
            if (pending.Count == 0) return walk;
            // Items are sorted earliest completion first, so the wood goes to the earliest items.
            pending.Sort((a, b) => a.at != b.at ? a.at.CompareTo(b.at) : a.seq.CompareTo(b.seq));
            IReadOnlyDictionary<string, long> values = GameplayConfig.WorldValues(world);
            // A missing config value makes that cost zero.
            long buildCost = values?.GetValueOrDefault("fence.buildWood") ?? 0, mendCost = values?.GetValueOrDefault("fence.mendWood") ?? 0;
            long wood = Materials.Amount(world, "wood");
            HashSet<string> standing = SiteRules.FenceLines(world), broken = SiteRules.BrokenLines(world), old = SiteRules.OldLines(world);
            foreach (var (_, _, job, item) in pending)
            {
                IReadOnlyList<string> items = sets[job];
                // Each item is a "postA|postB" segment. A malformed or out-of-range item is
                // skipped, neither charged nor unpaid.
                string[] ends = item < items.Count ? items[item].Split('|') : null;
                if (ends == null || ends.Length != 2) continue;
                string key = SiteRules.SegmentKey(ends[0], ends[1]);
                bool mend = job.Verb == JobVerb.Mend;
                // Every pending mend segment is recorded here, before the free checks, so
                // MendTargetsAt can leave out lines already queued.
                if (mend) walk.MendQueued.Add(key);
                // A line that is already standing, or already claimed by an earlier item, costs
                // nothing.
                if (standing.Contains(key) || walk.Building.Contains(key) || walk.Mending.Contains(key)) continue;
                // A mend of a line that is not broken, or is old, costs nothing.
                if (mend && (!broken.Contains(key) || old.Contains(key))) continue;
                long cost = mend ? mendCost : buildCost;
                // A shortfall does not zero the wood, so a later, cheaper item can still be paid.
                // With wood 3, build 4 and mend 2, a build goes unpaid, then a mend is paid,
                // leaving 1.
                if (cost > 0 && wood < cost)
                {
                    if (!walk.Unpaid.TryGetValue(job, out HashSet<int> unpaid)) walk.Unpaid[job] = unpaid = new HashSet<int>();
                    unpaid.Add(item);
                }
                else
                {
                    // Items that cost nothing still claim their line, so later items on that line
                    // are free.
                    if (cost > 0) { wood -= cost; walk.Spent += cost; }
                    (mend ? walk.Mending : walk.Building).Add(key);
                }
            }
            return walk;
        }

        /// <summary>The broken, not-old fence lines from `post` to another post, as (post, peer) pairs —
        /// minus the lines a queued mend already covers. Null when there are none.</summary>
        public static List<string> MendTargetsAt(JObject world, string post, Func<string, bool> isPost, IEnumerable<JobHandle> handles, long now)
        {
            // Returns null for a null world or post.
            if (world == null || post == null) return null;
            var lines = new List<string>();
            HashSet<string> deferred = null;
            HashSet<string> old = SiteRules.OldLines(world);
            // Ordinal key order keeps the output stable from call to call.
            foreach (string key in SiteRules.BrokenLines(world).OrderBy(k => k, StringComparer.Ordinal))
            {
                if (old.Contains(key))
                    continue;

                string[] parts = key.Split('|');
                if (parts.Length != 2) continue;
                // the line through `post` to its peer, when that peer is a post too
                string peer = parts[0] == post ? parts[1] : parts[1] == post ? parts[0] : null;
                // Self-loops and peers that are not posts are skipped.
                if (peer == null || peer == post || !isPost(peer)) continue;
                // a line a queued mend is already closing is not offered again; the queue is read once per call
                deferred ??= FenceWood(world, handles, now).MendQueued;
                if (deferred.Contains(key))
                    continue;

                // The result is flat pairs, so two lines give [post, peerA, post, peerB].
                lines.Add(post);
                lines.Add(peer);
            }
            return lines.Count > 0 ? lines : null;
        }

        void StallCompost(JObject world, IReadOnlyDictionary<string, long> values, List<JobHandle> handles, long now)
        {
            // Items are queued in the same completion order as for fences, with a count of pending
            // items per job.
            var pending = new List<(long at, int seq, JobHandle job, int item)>(); var sets = new Dictionary<JobHandle, IReadOnlyList<string>>(); var count = new Dictionary<JobHandle, int>();
            foreach (JobHandle job in handles)
            { sets[job] = job.Items; foreach (int item in PendingItems(job.Times, now)) { pending.Add((job.Times.CompletesAt(item), pending.Count, job, item)); count[job] = count.GetValueOrDefault(job) + 1; } }
            pending.Sort((a, b) => a.at != b.at ? a.at.CompareTo(b.at) : a.seq.CompareTo(b.seq));
            // Spending goes against this copy, so the real world is untouched. Without a materials
            // object, the copy starts empty.
            var sim = new JObject(); if (world["materials"] is JObject wm) sim["materials"] = (JObject)wm.DeepClone();  // a scratch copy of the materials to spend against
            (long per, long cap) = (values.GetValueOrDefault("fertilizer.perHexTenths"), values.GetValueOrDefault("fertilizer.capTenths"));
            (long mulchPer, long mulchCap) = (values.GetValueOrDefault("mulch.clippingsTenths"), values.GetValueOrDefault("clippings.capTenths"));
            var reachedFert = new HashSet<string>(StringComparer.Ordinal); var reachedClip = new HashSet<string>(StringComparer.Ordinal);
            var unpaid = new Dictionary<JobHandle, HashSet<int>>(); bool stuckFert = false, stuckClip = false;
            foreach (var (at, _, job, item) in pending)
            {
                bool mulch = job.Verb == JobVerb.Mulch; long cost = mulch ? mulchPer : per, room = mulch ? mulchCap : cap;
                // An item of a kind that costs nothing is skipped, neither charged nor unpaid.
                if (cost <= 0) continue;
                // Once one kind of material has fallen short, every later item of that kind is
                // unpaid without a check. Example: fertilizer 5 and cost 3 pays the first item,
                // leaving 2, the second falls short, and the third is unpaid outright.
                if (mulch ? stuckClip : stuckFert)
                {
                    if (!unpaid.TryGetValue(job, out HashSet<int> stuck)) unpaid[job] = stuck = new HashSet<int>();
                    stuck.Add(item);
                    continue;
                }
                // Item indexes past the item list are skipped.
                IReadOnlyList<string> items = sets[job]; if (item >= items.Count) continue;
                string hex = items[item];
                // a hex already reached, or off the site, spends nothing
                if ((mulch ? reachedClip : reachedFert).Contains(hex)
                    || !Site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell)) continue;
                JToken preview = WorldCells.Hex(world, hex);
                // Blockers are judged against the world's preview of the hex, not the scratch
                // copy. A blocked hex spends nothing.
                if ((mulch ? GroundCoverSlots.MulchBlocker(cell, preview, at) : SiteRules.FertilizeBlocker(cell, preview)) != null) continue;
                // Stock is read from the scratch copy at the item's completion time.
                var (m, f, _) = Materials.CompostNow(sim, at, values);
                if ((mulch ? m : f) >= cost)
                { Materials.ChangeCompost(sim, at, values, mulch ? "clippings" : "fertilizer", -cost, room); (mulch ? reachedClip : reachedFert).Add(hex); }
                else
                {
                    if (mulch) stuckClip = true; else stuckFert = true;
                    if (!unpaid.TryGetValue(job, out HashSet<int> short_)) unpaid[job] = short_ = new HashSet<int>();
                    short_.Add(item);
                }
            }
            // Every handle passed in goes through SetStall, which adds no entry when nothing is
            // short.
            foreach (JobHandle job in handles) SetStall(job, now, unpaid.GetValueOrDefault(job), count.GetValueOrDefault(job));
        }

        // ---------------------------------------------------------------- razing
        // A raze job's items, cached per record; the hexes due to fall around now; and the falls
        // prefetched a little ahead of their time.

        IReadOnlyList<JToken> RazeItems(JobHandle handle)
        {
            // A cached list is reused only while the handle's Record equals the one it was built
            // from. Otherwise the items are rebuilt.
            if (razeItems.TryGetValue(handle.Id, out var cached) && cached.Item1 == handle.Record) return cached.Item2;
            IReadOnlyList<JToken> items = JobSchedule.Items(handle.Record, Site);
            razeItems[handle.Id] = (handle.Record, items);
            return items;
        }

        public bool RazeDue(string hex)
        {
            // Returns false without a hex, jobs or site.
            if (hex == null || jobs == null || Site == null) return false;
            long now = ServerNowMs;
            foreach (JobHandle handle in jobs.Handles)
                if (handle.Verb == JobVerb.Raze && !handle.IsWalk && !handle.Refused && DueIn(handle.Times, RazeItems(handle), hex, now))
                    return true;
            return false;
        }

        /// <summary>Whether `hex` is an unskipped item falling between RazeDueBeforeMs ago and
        /// RazeDueAfterMs from now.</summary>
        public static bool DueIn(JobTimes times, IReadOnlyList<JToken> items, string hex, long now)
        {
            // The window's last item is the smallest of: one before the first item after now +
            // RazeDueAfterMs, the last happening item, and the last index in items.
            int last = Math.Min(Math.Min(times.FirstAfter(now + RazeDueAfterMs) - 1, times.LastHappening), items.Count - 1);
            // The window starts at the first item settling after now − RazeDueBeforeMs.
            for (int item = times.FirstAfter(now - RazeDueBeforeMs); item <= last; item++)
                if (!times.Skipped(item) && (string)items[item] == hex)
                    return true;
            return false;
        }

        void UpdateTimber()
        {
            IWorldView view = bootstrap?.View;
            if (view == null || jobs == null) return;
            // RazeDue is hooked into the view only when no Razed callback is set yet.
            if (view.Razed == null) view.Razed = RazeDue;
            view.KeepTimberEffects(bootstrap.transform, this);
            if (jobs.Handles.Count == 0)
            {
                // With no jobs at all, the item cache and the prefetch marks are cleared together.
                if (razeItems.Count > 0) { razeItems.Clear(); prefetchedThrough.Clear(); }
                return;
            }
            long now = ServerNowMs;
            foreach (JobHandle handle in jobs.Handles)
            {
                if (handle.Verb != JobVerb.Raze || handle.IsWalk || handle.Refused) continue;
                JobTimes times = handle.Times;
                IReadOnlyList<JToken> items = RazeItems(handle);
                // Prefetching resumes after the last item already prefetched, so each fall is
                // requested once. With through = 8 and first unsettled item 5, it starts at 8.
                int from = Math.Max(times.FirstAfter(now), prefetchedThrough.TryGetValue(handle.Id, out int through) ? through : 0);
                // The range ends at the last item completing before now + FallPrefetchMs, bounded
                // by the last happening item and by the item list.
                int to = Math.Min(Math.Min(times.FirstAfter(now + FallPrefetchMs) - 1, times.LastHappening), items.Count - 1);
                for (int item = from; item <= to; item++)
                    if (!times.Skipped(item)) view.PrefetchFalls((string)items[item]);
                // The mark moves forward only when the range was not empty.
                if (to + 1 > from) prefetchedThrough[handle.Id] = to + 1;
            }
            int razing = jobs.Handles.Count(handle => handle.Verb == JobVerb.Raze);
            // Forget is called when the cache holds more entries than there are raze handles.
            if (razeItems.Count > razing) Forget();
        }
    }
}
