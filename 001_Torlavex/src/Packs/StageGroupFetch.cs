/*
 * Tracks which plant species wait for growth-stage groups that are not on the device, downloads
 * the packs they lack, and reports progress and stalls. Waiting and Want record a species' need
 * and queue a Fetch. Each Fetch is chained after the previous one on a static task, so downloads
 * run one at a time. A failed Fetch backs off, schedules RetryLater, and past a time limit raises
 * Problem with Retry attached. Watch, called each frame, feeds a watchdog with a progress figure
 * from Measure. All state is static and shared through the cached lacking list, which Refresh
 * rebuilds, and it lasts until Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Vegetation;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Torlavex.Packs
{
    public static class StageGroupFetch
    {
        /// <summary>
        /// Counts distinct species-and-stage pairs reported through Waiting since the last Reset,
        /// not the species still waiting.
        /// </summary>
        public static int Waits { get; private set; }
        /// <summary>
        /// Null when nothing waits, so callers can hide the line; otherwise the byte progress of
        /// every pack the waiting species lack.
        /// </summary>
        public static string WaitingLine
        {
            get
            {
                Refresh();
                if (waits.Count == 0) return null;
                // Refresh runs first so Measure reads a lacking list that matches the current
                // waits.
                long done, total; bool starting; Measure(out done, out total, out starting);
                return LineFor(done, total);
            }
        }
        /// <summary>
        /// Receives the message for the player and the Retry action to run when the player asks to
        /// try again.
        /// </summary>
        public static System.Action<string, System.Action> Problem;
        /// <summary>
        /// Needed packs must keep failing this long before Problem is raised; five times this, 600
        /// s after a pack's first failure, automatic retries stop.
        /// </summary>
        public const float ProblemSeconds = 120f;
        /// <summary>
        /// Base of the retry pause, min(60, this × 2^(attempts−1)) seconds: attempt 1 waits 10 s, 2
        /// waits 20 s, 3 waits 40 s, and 4 or more waits 60 s.
        /// </summary>
        public const float RetryMinutes = 10f;

        /// <summary>
        /// Sums bytes over the lacking packs; a pack on the device counts in full, one with a queue
        /// job counts its finished bytes, and any other pack counts nothing.
        /// </summary>
        static void Measure(out long done, out long total, out bool starting)
        {
            done = 0;
            total = 0;
            starting = false;
            for (int i = 0; i < lacking.Count; i++)
            {
                var l = lacking[i];
                total += l.Bytes;
                // −1 means no job was found, and the clamp below turns it into 0 bytes.
                var finished = -1L;
                // A job is looked up by the bundle's local path, so a pack whose bundle the
                // catalog does not list never shows partial progress.
                var job = !l.OnDevice && l.Local != null ? PackQueue.Find(l.Local) : null;
                if (job != null)
                {
                    // Done is read atomically because the download writes it elsewhere while this
                    // runs on the main thread.
                    finished = Interlocked.Read(ref job.Done);
                    starting |= !job.Started;
                    // The list holds value tuples, so the changed copy has to be stored back or
                    // the flag is lost.
                    if (!l.Job)
                    {
                        l.Job = true;
                        lacking[i] = l;
                    }
                }
                else if (l.Job)
                {
                    // The job seen last time is gone, so the download ended one way or the other;
                    // re-checking the device decides whether the pack now counts in full.
                    l.Job = false;
                    l.OnDevice = PackAssets.OnDevice(l.Bundle);
                    lacking[i] = l;
                }
                // Example: a 50 MB pack reporting 60 MB counts 50 MB, and one still at −1 counts
                // 0.
                done += l.OnDevice ? l.Bytes : Math.Min(l.Bytes, Math.Max(0L, finished));
            }
        }

        /// <summary>
        /// Example: done 31,457,280 and total 104,857,600 give "30 of 100 MB".
        /// </summary>
        public static string LineFor(long done, long total)
        {
            if (total <= 0) return "Loading plant detail";
            // At least 1 so a pack of a few kilobytes does not read "of 0 MB".
            var megabytes = Math.Max(1d, total / 1048576d);
            var line = $"Loading plant detail · {done / 1048576d:F0} of {megabytes:F0} MB";
            // All bytes are in, but the species has not taken its stage groups yet.
            return done < total ? line : line + " · unpacking";
        }

        /// <summary>
        /// Packs with a Fetch queued or running; Want, Planted and RetryLater skip these so a pack
        /// is never fetched twice at once.
        /// </summary>
        static readonly HashSet<string> requested = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Packs with a RetryLater pending; scheduled.Add doubles as the check that no second retry
        /// is scheduled.
        /// </summary>
        static readonly HashSet<string> scheduled = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Until is the earliest time Want or Planted may ask for the pack again, and Since is the
        /// time of its first failure, kept across attempts.
        /// </summary>
        static readonly Dictionary<string, (float Until, int Attempts, float Since, string Error)> failures
            = new Dictionary<string, (float Until, int Attempts, float Since, string Error)>(System.StringComparer.Ordinal);
        /// <summary>
        /// Each waiting species with the highest stage it needs; Refresh drops a species once it
        /// draws that stage.
        /// </summary>
        static readonly Dictionary<VegetationSpecies, int> waits = new Dictionary<VegetationSpecies, int>();
        /// <summary>
        /// Cache built by Refresh. Each pack appears once even when several species need it, and
        /// Job records whether Measure saw a queue job for it.
        /// </summary>
        static readonly List<(string Pack, long Bytes, string Bundle, string Local, bool OnDevice, bool Job)> lacking = new List<(string, long, string, string, bool, bool)>();
        /// <summary>
        /// Key of the last Refresh build; waitsChanged never goes below 0, so this start value
        /// makes the first Refresh build.
        /// </summary>
        static (int Waits, int Revision, int Arrived) madeAt = (-1, -1, -1);
        /// <summary>
        /// Bumped whenever waits changes so that Refresh rebuilds the lacking list.
        /// </summary>
        static int waitsChanged;
        static PackCatalog madeFor;
        static PackDownloads downloads;
        static bool problemShown;
        static readonly LoadWatchdog watchdog = new LoadWatchdog(20f);
        /// <summary>
        /// Stops the same species and stage from being logged and counted in Waits more than once.
        /// </summary>
        static readonly HashSet<(string, int)> noted = new HashSet<(string, int)>();
        /// <summary>
        /// Highest stage Want has already requested per species key; a lower or equal stage returns
        /// early until Fetch, Forget or Retry removes the marker.
        /// </summary>
        static readonly Dictionary<string, int> asked = new Dictionary<string, int>(System.StringComparer.Ordinal);

        /// <summary>Called each frame while plants wait for their stage groups: when neither bytes nor
        /// drawn stages move for long, the problem is shown once, with what each pack is doing.</summary>
        public static void Watch(float frameSeconds)
        {
            Refresh();
            if (waits.Count == 0)
            {
                // With nothing waiting the stall clock restarts, and a later stall can show the
                // problem again.
                watchdog.Reset();
                problemShown = false;
                return;
            }
            Measure(out long done, out long total, out bool starting);
            long drawn = 0;
            // DrawableStage + 1 stages draw, so a species drawing nothing adds 0 and each newly
            // drawn stage counts as progress.
            foreach (var species in waits.Keys)
                if (species != null) drawn += species.DrawableStage + 1;
            // The progress figure adds bytes, drawn stages and, while some job has not started,
            // PackQueue.Received. A rise in any of them holds off the stall. Once problemShown is
            // set nothing more happens until Dismissed, Retry or an empty wait clears it.
            if (!watchdog.Tick("plant detail", frameSeconds, done + drawn + (starting ? PackQueue.Received : 0), 0L) || problemShown) return;
            string detail;
            // A failing diagnosis still shows the problem, with the error text in place of the
            // details.
            try { detail = Diagnose(watchdog.Elapsed); }
            catch (System.Exception error) { detail = $"Plants waited {watchdog.Elapsed:0} s and nothing moved; the details failed: {error.Message}"; }
            problemShown = true;
            Debug.LogError("Vegetation: the plant detail line made no progress; showing the problem. " + detail);
            Problem?.Invoke(detail, Retry);
        }

        public static void Want(VegetationSpecies species, int stage)
        {
            // A species that is not split, or has every stage, needs no packs.
            if (species == null || !species.Split || species.AllStagesPresent) return;
            // Stages past the last one are clamped: with 5 stages, asking for stage 9 becomes
            // stage 4.
            stage = Math.Min(stage, species.StageCount - 1);
            // The want is recorded with VegetationSpecies even when downloads are off, so packs
            // already on the device can still be taken.
            if (stage <= species.DrawableStage) return;
            VegetationSpecies.WantStage(species.key, stage);
            if (!PackAssets.Downloads) return;
            if (asked.TryGetValue(species.key, out var previous) && stage <= previous) return;
            var catalog = PackAssets.Catalog;
            if (catalog == null) return;
            float now = Time.realtimeSinceStartup;
            // The filter leaves out packs already in flight, waiting on a scheduled retry, or
            // still inside their backoff pause.
            var wanted = Lacking(catalog, species, stage)
                .Where(p => !requested.Contains(p) && !scheduled.Contains(p)
                       && (!failures.TryGetValue(p, out var f) || now >= f.Until)).ToList();
            if (wanted.Count == 0) return;
            // The marker is set only when something is fetched, so a call blocked by backoff can
            // ask again once Until has passed.
            asked[species.key] = stage;
            foreach (var pack in wanted) requested.Add(pack);
            Debug.Log($"Vegetation: {species.key} needs stage {stage} (stages 0–{species.DrawableStage} here); downloading {string.Join(", ", wanted)}.");
            // The new Fetch awaits the previous one, so downloads for waiting plants never overlap
            // each other.
            queue = Fetch(queue, catalog, wanted, species.key);
        }

        public static void Waiting(VegetationSpecies species, int stage, int shown)
        {
            if (species == null) return;
            // Example: stage 7, a last group stage of 5 and 4 stages in the species give need 3.
            int need = Math.Min(Math.Min(stage, VegetationStageGroup.Groups[^1].Stage),
                species.StageCount - 1);
            // a solid species needs none of these groups; a stage group that is already drawing
            // would put the line on a plant that stays where it is
            if (species.Split && need > species.DrawableStage)
            {
                // Only a higher need is stored, and the change is counted so the lacking list is
                // rebuilt.
                if (!waits.TryGetValue(species, out var recorded) || need > recorded)
                {
                    waits[species] = need;
                    waitsChanged++;
                }
            }
            if (noted.Add((species.key, stage)))
            {
                Waits++;
                Debug.Log($"Vegetation: {species.key} stage {stage} is not on this device yet; its plants show stage {shown} until it arrives (wait {Waits}).");
            }
            // Want gets the unclamped stage and applies its own clamp and filters.
            Want(species, stage);
        }

        /// <summary>The player closed the problem: the watch starts over, so the problem shows again
        /// if the wait still does not move.</summary>
        public static void Dismissed()
        {
            problemShown = false;
            watchdog.Reset();
        }

        /// <summary>The species is gone; its waits cannot be satisfied and the line must not stay up.</summary>
        public static void Forget(VegetationSpecies species)
        {
            if (species is null) return;
            if (waits.Remove(species)) waitsChanged++;
            // Clearing the marker lets the species ask again if it comes back.
            asked.Remove(species.key);
        }

        /// <summary>A player just planted this species, so its growth-stage packs are worth taking
        /// ahead of the first time one of those stages is needed.</summary>
        public static void Planted(string speciesId)
        {
            if (string.IsNullOrEmpty(speciesId) || !PackAssets.Downloads) return;
            var catalog = PackAssets.Catalog;
            if (catalog == null) return;
            float now = Time.realtimeSinceStartup;
            var wanted = PlantedPacks(catalog, speciesId)
                .Where(p => !requested.Contains(p) && !scheduled.Contains(p)
                       && (!failures.TryGetValue(p, out var f) || now >= f.Until)).ToList();
            // only packs the device still lacks are worth taking ahead
            if (wanted.Count == 0) return;
            // Unlike Want, this filters out packs the device already has, because nothing waits on
            // them.
            downloads ??= new PackDownloads(catalog);
            wanted = wanted.Where(p => downloads.Missing(new[] { p }).Count > 0).ToList();
            if (wanted.Count == 0) return;
            foreach (var pack in wanted) requested.Add(pack);
            Debug.Log($"Vegetation: {speciesId} was planted; downloading its later stages now: {string.Join(", ", wanted)}.");
            // Uses its own chain, so fetching ahead of a planting neither waits behind the fetches
            // for waiting plants nor holds them up.
            plantedQueue = Fetch(plantedQueue, catalog, wanted, VegetationSpecies.PlantKey(speciesId));
        }

        /// <summary>The species a planting intent uses, whichever shape the intent carries.</summary>
        public static string PlantedSpecies(JObject intent)
        {
            // A null intent casts to a null string and falls to default.
            switch ((string)intent?["type"])
            {
                case "plant":
                case "job.add":
                    return (string)intent["species"];
                case "job.start":
                    // "job.start" names a species only when its verb is "plant".
                    return (string)intent["verb"] == "plant" ? (string)intent["species"] : null;
                default:
                    return null;
            }
        }

        /// <summary>The species' stage-group packs, and for each of them the pack of its near group,
        /// so a planted species has its later shapes on hand.</summary>
        public static List<string> PlantedPacks(PackCatalog catalog, string speciesId)
        {
            // The requested stage is the last group's, so every group pack of the species is
            // included.
            var packs = PackNeeds.GroupPackIds(catalog, speciesId, VegetationStageGroup.Groups[^1].Stage).ToList();
            var ids = new List<string>(packs);
            foreach (var id in packs)
            {
                if (!catalog.packs.TryGetValue(id, out var pack)) continue;
                // A near group is added only when the catalog has that pack for the species.
                var near = catalog.GroupPack(speciesId, PackNeeds.NearGroup(pack.group));
                if (near != null) ids.Add(near.id);
            }
            return ids;
        }

        /// <summary>The stage-group packs up to the given stage, from the first group the species
        /// cannot draw yet.</summary>
        static IEnumerable<string> Lacking(PackCatalog catalog, VegetationSpecies species, int stage)
        {
            // Example: if GroupOf(DrawableStage) returns 1, the first two group ids are skipped; a
            // species drawing nothing skips none.
            int fromGroup = species.DrawableStage < 0 ? 0 : VegetationStageGroup.GroupOf(species.DrawableStage) + 1;
            return PackNeeds.GroupPackIds(catalog, SpeciesId(species), stage).Skip(fromGroup);
        }

        /// <summary>One pass over the waiting species; kept up to date by the three things that change
        /// it: a species starting to want a stage, a stage group unpacking, and a bundle arriving.</summary>
        static void Refresh()
        {
            if (waits.Count > 0)
            {
                // Species to drop are collected first because removing from waits while
                // enumerating it would throw.
                var gone = (List<VegetationSpecies>)null;
                foreach (var (species, stage) in waits)
                    if (species == null || !species.Split || species.DrawableStage >= stage)
                        (gone ?? (gone = new List<VegetationSpecies>())).Add(species);
                if (gone != null)
                {
                    foreach (var species in gone) waits.Remove(species);
                    waitsChanged++;
                }
            }
            var catalog = PackAssets.Catalog;
            var key = (waitsChanged, VegetationSpecies.StageRevision, PackDownloads.Arrived);
            // The rebuild is skipped while waits, the stage revision and the arrived count are
            // unchanged and the catalog is the same object.
            if (key == madeAt && ReferenceEquals(catalog, madeFor)) return;
            madeAt = key;
            madeFor = catalog;
            lacking.Clear();
            if (catalog == null) return;
            // Ids the catalog does not list are left out. The local path is null when the pack's
            // bundle is not in the catalog, and then Measure never finds a job for it.
            foreach (var (species, stage) in waits)
                foreach (var id in Lacking(catalog, species, stage))
                    if (catalog.packs.TryGetValue(id, out var pack) && !lacking.Exists(l => l.Pack == id))
                        lacking.Add((id, pack.downloadBytes, pack.bundle,
                            catalog.bundles.TryGetValue(pack.bundle ?? "", out var b)
                                ? PackCache.BundlePath(catalog, b) : null,
                            PackAssets.OnDevice(pack.bundle), false));
        }

        /// <summary>
        /// True only for packs some waiting species lacks, as opposed to packs fetched ahead of a
        /// planting.
        /// </summary>
        static bool Needed(string packId)
        {
            Refresh();
            return lacking.Exists(l => l.Pack == packId);
        }

        // ------------------------------------------------------------------ the problem case

        /// <summary>What the load ended as, in the player's words: every waiting species, the packs it
        /// is waiting for, what each pack's download did and how often it was tried.</summary>
        static string Diagnose(float seconds)
        {
            var catalog = PackAssets.Catalog;
            var report = new System.Text.StringBuilder(
                $"Plants waited {seconds:0} s for their next growth stages, and nothing moved: no pack bytes arrived, no pack finished, no stage group was taken.");
            foreach (var (species, stage) in waits)
            {
                if (species == null) continue;
                string floor = species.DrawableStage < 0 ? "no stage draws yet"
                    : $"stages 0–{species.DrawableStage} draw";
                report.Append($"\n{species.key}: its plants wait for stage {stage}; {floor}.");
                if (catalog == null) { report.Append(" The app has no pack catalog."); continue; }
                bool any = false;
                foreach (var id in Lacking(catalog, species, stage))
                {
                    any = true;
                    report.Append("\n  ").Append(StateOf(catalog, species, id));
                }
                if (!any) report.Append(" The catalog lists no stage group for it.");
            }
            return report.ToString();
        }

        static string StateOf(PackCatalog catalog, VegetationSpecies species, string id)
        {
            // Each state is checked in this order: on the device, held by a queue job, failed,
            // then only asked for.
            if (!catalog.packs.TryGetValue(id, out var pack)) return id + ": not in the catalog.";
            string size = $"{id} ({pack.downloadBytes / 1048576d:0.0} MB)";
            if (PackAssets.OnDevice(pack.bundle))
            {
                // The group's position in Groups is the index that names the stage-group asset
                // this species would load.
                int index = System.Array.FindIndex(VegetationStageGroup.Groups, g => g.Group == pack.group);
                string expected = index < 0 ? null : "Vegetation/" + VegetationStageGroup.Key(species.key, index);
                return expected == null || PackAssets.Has(expected)
                    ? size + ": on the device; the species has not taken it."
                    : size + ": on the device, but it has no " + expected + ", so the species cannot take it.";
            }
            string local = catalog.bundles.TryGetValue(pack.bundle ?? "", out var bundle)
                ? PackCache.BundlePath(catalog, bundle) : null;
            // A job that has started shows its bytes and any reason it is waiting; one that has
            // not started shows its priority.
            if (local != null && PackQueue.Find(local) is { } job)
                return job.Started
                    ? $"{size}: downloading, {job.Done / 1048576d:0.0} of {job.Bytes / 1048576d:0.0} MB{(job.Waiting != null ? "; waiting to try again after: " + job.Waiting : "")}."
                    : $"{size}: queued ({job.Priority}), not started.";
            // "not tried again on its own" means the pack is not in scheduled: its 600 s limit has
            // passed or no retry was set.
            if (failures.TryGetValue(id, out var failure))
                return $"{size}: failed {failure.Attempts} time{(failure.Attempts == 1 ? "" : "s")} ({failure.Error}); {(scheduled.Contains(id) ? "tried again soon" : "not tried again on its own")}.";
            return requested.Contains(id) ? size + ": asked for, but not downloading." : size + ": not asked for.";
        }

        /// <summary>
        /// Example: "plant-fern" becomes "fern"; keys without the prefix are used unchanged.
        /// </summary>
        static string SpeciesId(VegetationSpecies species)
            => species.key.StartsWith("plant-", System.StringComparison.Ordinal)
                ? species.key[6..] : species.key;

        /// <summary>Fetches run one after another, so a run of waits does not start overlapping downloads.</summary>
        static Task queue = Task.CompletedTask;
        /// <summary>
        /// Chain for fetches started by Planted.
        /// </summary>
        static Task plantedQueue = Task.CompletedTask;

        static async Task Fetch(Task before, PackCatalog catalog, List<string> packs, string speciesKey)
        {
            // The earlier fetch's failure is its own business and must not stop this one.
            try { await before; } catch (System.Exception) { }
            try
            {
                // Created lazily; Retry and Reset set it to null so the next fetch builds one from
                // the current catalog.
                downloads ??= new PackDownloads(catalog);
                await downloads.EnsureAsync(packs, PackDownloads.RecompressToLz4);
                // Success clears the backoff, and the groups now on the device are attached to
                // their species.
                foreach (var pack in packs) failures.Remove(pack);
                VegetationSpecies.AttachAvailableGroups();
                Debug.Log($"Vegetation: stage groups arrived: {string.Join(", ", packs)}.");
            }
            catch (System.Exception error)
            {
                float now = Time.realtimeSinceStartup;
                int attempts = 0;
                float seconds = 0;
                foreach (var pack in packs)
                {
                    // Dropping the marker lets Want, Planted or RetryLater request the pack again.
                    requested.Remove(pack);
                    // A first failure starts Since at now; later failures keep the earlier Since.
                    var fail = failures.TryGetValue(pack, out var f) ? f : (0f, 0, now, null);
                    attempts = fail.Item2 + 1;
                    // Example: first failure at t=100 gives Until 110; a second at t=112 gives
                    // Until 132, with Since still 100.
                    failures[pack] = (now + Mathf.Min(60f, RetryMinutes * Mathf.Pow(2, attempts - 1)),
                                      attempts, fail.Item3, error.Message);
                    // only what a plant is waiting on clocks the time — a pack downloaded ahead of a
                    // planting is nobody's problem until a visible plant needs it
                    if (Needed(pack)) seconds = Mathf.Max(seconds, now - fail.Item3);
                }
                // the asked-for marker would keep Want from asking again
                asked.Remove(speciesKey);
                // Uses the attempts of the last pack in the loop, so the pause follows that pack's
                // count.
                float waited = Mathf.Min(60f, RetryMinutes * Mathf.Pow(2, attempts - 1));
                // Only packs within 600 s of their first failure are rescheduled. scheduled.Add
                // also skips packs that already have a retry pending, and ToList applies it once.
                var due = packs.Where(p => now - failures[p].Since < ProblemSeconds * 5 && scheduled.Add(p)).ToList();
                if (due.Count > 0) RetryLater(catalog, due, speciesKey, waited);
                Debug.LogWarning($"Vegetation: could not download {string.Join(", ", packs)} (attempt {attempts}; tried again in {waited:0} s): {error.Message}");
                // Raised once a needed pack has been failing for at least 120 s and no problem is
                // showing.
                if (seconds >= ProblemSeconds && !problemShown)
                {
                    problemShown = true;
                    Debug.LogError($"Vegetation: {string.Join(", ", packs)} kept failing for {seconds:0} s; showing the problem.");
                    Problem?.Invoke(error.Message, Retry);
                }
            }
        }

        static async Task RetryLater(PackCatalog catalog, List<string> packs, string speciesKey, float seconds)
        {
            await Task.Delay(System.TimeSpan.FromSeconds(seconds));
            // The scheduled marks are cleared before the checks below, so a later failure can
            // schedule again.
            foreach (var pack in packs) scheduled.Remove(pack);
            // Packs that succeeded meanwhile are skipped, and so are packs Want or Planted already
            // requested again.
            var again = packs.Where(p => failures.ContainsKey(p) && !requested.Contains(p)).ToList();
            // A catalog swapped since the failure makes these pack ids stale, so nothing is
            // retried.
            if (again.Count == 0 || !ReferenceEquals(PackAssets.Catalog, catalog)) return;
            foreach (var pack in again) requested.Add(pack);
            Debug.Log($"Vegetation: trying {string.Join(", ", again)} again.");
            // Retries join the chain for waiting plants even when a planting first requested them.
            queue = Fetch(queue, catalog, again, speciesKey);
        }

        /// <summary>For the player's "Try again": forget what gave up, stop the running downloads of
        /// the waiting packs and let every waiting species ask for its stage groups again.</summary>
        static void Retry()
        {
            problemShown = false;
            watchdog.Reset();
            float now = Time.realtimeSinceStartup;
            // Until and Since move to now: the packs may be asked for at once, and the 120 s and
            // 600 s clocks restart. Attempts is kept, so the backoff keeps growing.
            foreach (var pack in failures.Keys.ToList())
                failures[pack] = (now, failures[pack].Attempts, now, failures[pack].Error);
            scheduled.Clear();
            asked.Clear();
            Refresh();
            foreach (var l in lacking)
                if (!l.OnDevice)
                {
                    // A started job is cancelled; a pack with no job loses its requested marker so
                    // Want can ask for it again.
                    var job = (l.Local != null ? PackQueue.Find(l.Local) : null);
                    if (job != null && job.Started) job.Stop?.Cancel();
                    else if (job == null) requested.Remove(l.Pack);
                }
            // New fetches start fresh chains instead of waiting behind the ones being stopped.
            queue = plantedQueue = Task.CompletedTask;
            downloads = null;
            // Groups already on the device are attached first, so a species that can now draw its
            // stage leaves the waits before Want runs.
            VegetationSpecies.AttachAvailableGroups();
            // A snapshot of waits is iterated, not the dictionary itself.
            foreach (var (species, stage) in waits.ToList())
                if (species != null) Want(species, stage);
            Debug.Log($"Vegetation: Retry; {waits.Count} waiting species ask for their stage groups again.");
        }

        /// <summary>A loaded scene starts with nothing requested, drawn nor waiting.</summary>
        public static void Reset()
        {
            requested.Clear();
            scheduled.Clear();
            failures.Clear();
            waits.Clear();
            lacking.Clear();
            noted.Clear();
            asked.Clear();
            waitsChanged = 0;
            // Together with waitsChanged at 0, this makes the next Refresh rebuild the lacking
            // list.
            madeAt = (-1, -1, -1);
            madeFor = null;
            watchdog.Reset();
            downloads = null;
            queue = Task.CompletedTask;
            plantedQueue = Task.CompletedTask;
            problemShown = false;
            Waits = 0;
        }
    }
}
