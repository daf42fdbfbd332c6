/*
 * Decides which packs to download before any player asks for them, and in what order. OnStart
 * names one likely site from the device setting and then lists the globe's sites; the ground packs
 * of every listed site are fetched one after another, and only then are the sites' full pack sets
 * queued and started. Each batch carries a label such as "site:x", "ground:x" or "focus:x"; the
 * queued and done sets use it so that no batch is fetched twice until Reset. AtSite puts the next
 * tiers of a visited world's species at the front of the queue. Remember and Remembered keep each
 * site's species tiers as a small JSON file beside the pack cache, so the next launch can prefetch
 * the same tiers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Tutorials;
using UnityEngine;

namespace Torlavex.Packs
{
    /// <summary>
    /// What gets fetched before any player chooses it, and in what order, with downloads only:
    /// the site this device arrived at last, then the ground of each site the <see cref="Rule"/> lists,
    /// then those sites' packs. These fetches ride along at <see cref="PackPriority.Prefetch"/>.
    /// </summary>
    public static class PackPrefetch
    {
        /// <summary>
        /// Can be replaced at run time; it is read again each time the sites are listed.
        /// </summary>
        public static IPrefetchRule Rule = SiteListRule.FromSettings();

        /// <summary>
        /// Batches waiting for Pump, in order. AtSite inserts at the front so its batch starts
        /// before the site batches already waiting.
        /// </summary>
        private static readonly List<(string Label, List<string> Packs, PackPriority Priority)> work = new List<(string, List<string>, PackPriority)>();
        /// <summary>
        /// Labels that are waiting or downloading; Fetch removes its label when it ends.
        /// </summary>
        private static readonly HashSet<string> queued = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Labels whose fetch has ended, whether it succeeded or failed. Such a label is never
        /// queued again until Reset.
        /// </summary>
        private static readonly HashSet<string> done = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Set once the ground pass has begun. Until groundsDone is also set, OnGlobe only records
        /// the playable list.
        /// </summary>
        private static bool groundsStarted;
        private static bool groundsDone;
        /// <summary>
        /// The last list OnGlobe received. It is kept because OnGlobe(null) and AtSite reuse it.
        /// </summary>
        private static IReadOnlyList<string> playable = Array.Empty<string>();

        /// <summary>The site this device reached most recently, a device setting, over nothing.</summary>
        public const string LastSiteSetting = "packs.lastSite";
        public static string LastSite
        {
            get
            {
                // A missing key and an empty stored value both give null.
                var have = DevicePrefs.HasKey(LastSiteSetting)
                    ? DevicePrefs.GetString(LastSiteSetting, "")
                    : null;
                return have is { Length: > 0 } ? have : null;
            }
        }

        /// <summary>No rule, or a list rule that asks for no sites.</summary>
        public static bool RuleOff => Rule == null || Rule is SiteListRule { List: { Count: 0 } };

        /// <summary>The site fetched first, ahead of the rule's list (null until one is chosen); reset by <see cref="Reset"/> with everything else.</summary>
        public static string LikelySite { get; private set; }

        /// <summary>
        /// With LikelySite "x" and a rule named "list", this gives "likely:x;list"; with no rule
        /// and no likely site, it gives "none".
        /// </summary>
        public static string RuleName => (LikelySite != null ? $"likely:{LikelySite};" : "") + (Rule?.Name ?? "none");

        /// <summary>On when the player has real downloads.</summary>
        public static bool Active => PackAssets.Downloads;

        /// <summary>At launch, before anyone has chosen anything.</summary>
        public static void OnStart()
        {
            var last = LastSite;
            // A site that only a tutorial leads to stops being a launch target once that tutorial
            // is Done.
            if (last != null && TutorialCatalog.TutorialOnlySite(last))
            {
                // A site only a tutorial leads to does not count once that tutorial is done.
                var tutorial = TutorialCatalog.ForSite(last);
                if (tutorial != null && TutorialProgress.State(tutorial.Id) == TutorialState.Done)
                {
                    last = null;
                }
            }
            // Likely ignores a null site, so in that case no site is fetched ahead of the rest.
            Likely(last, "the site this device arrived at last");
            // A null list keeps the playable list recorded earlier, which is empty right after
            // Reset.
            OnGlobe(null);
        }

        /// <summary>Record a site the game has arrived at, for the next launch.</summary>
        public static void Arrived(string siteId)
        {
            // An unchanged site is not written again, so arriving at the same site twice costs no
            // save.
            if (string.IsNullOrEmpty(siteId) || siteId == LastSite) return;
            DevicePrefs.SetString(LastSiteSetting, siteId);
            DevicePrefs.Save();
        }

        /// <summary>The likely first site: its packs are fetched before the other sites'. Only one site is ever chosen so.</summary>
        public static void Likely(string siteId, string why)
        {
            // The first site accepted here wins; later calls return at the LikelySite check.
            if (!Active || RuleOff || LikelySite != null || string.IsNullOrEmpty(siteId)) return;
            var catalog = PackAssets.Catalog;
            if (catalog == null || !catalog.packs.ContainsKey(PackNeeds.ProjectPack(siteId))) return;
            var token = "site:" + siteId;
            // This is the same token that AddSite uses as its label, so the rule pass will not
            // queue this site again.
            if (done.Contains(token) || !queued.Add(token)) return;
            LikelySite = siteId;
            Debug.Log($"Packs: {siteId} is the likely first site ({why}); its packs come before the other sites'.");
            // The fetch is not awaited; Fetch logs a failed download itself.
            _ = Fetch(catalog, token, PackNeeds.PackIds(catalog, siteId, Remembered(siteId)), PackPriority.Prefetch);
        }

        /// <summary>The globe's sites can be listed: their grounds first, then their packs, in the order the rule chose.</summary>
        public static void OnGlobe(IEnumerable<string> playableSites)
        {
            if (!Active) return;
            if (playableSites != null) playable = playableSites.ToList();
            if (Rule == null) return;
            var sites = Rule.Sites(new PrefetchContext { Playable = playable });
            if (sites.Count > 0) Debug.Log($"Packs: prefetch from the globe ({RuleName}): {string.Join(", ", sites)}.");
            // While the grounds are pending, each call returns here. The ground pass lists the
            // sites again when it finishes, so any playable list recorded in the meantime still
            // applies.
            if (!groundsDone)
            {
                if (!groundsStarted)
                {
                    var catalog = PackAssets.Catalog;
                    // With no catalog or an empty list, groundsStarted stays false, so a later
                    // call can still start the pass.
                    if (catalog != null && sites.Count > 0)
                    {
                        groundsStarted = true;
                        _ = GroundsThenSites(catalog, sites);
                    }
                }
                return;
            }
            // Sites that are already queued or done drop out in Add; only new ones reach Pump.
            foreach (var id in sites) AddSite(id, PackPriority.Prefetch);
            Pump();
        }

        /// <summary>The ground packs of every listed site come first, one site after another, then the sites' own packs.</summary>
        private static async Task GroundsThenSites(PackCatalog catalog, IReadOnlyList<string> sites)
        {
            foreach (var siteId in sites)
            {
                // A site without a project pack in the catalog has nothing to fetch.
                if (!catalog.packs.ContainsKey(PackNeeds.ProjectPack(siteId))) continue;
                // Awaited in turn, so the grounds download one site after another, in the rule's
                // order.
                await Fetch(catalog, "ground:" + siteId, PackNeeds.OpenIds(catalog, siteId), PackPriority.Prefetch);
            }
            // This is set even when the catalog changed, so later OnGlobe calls go straight to
            // queuing.
            groundsDone = true;
            if (PackAssets.Catalog != catalog) return; // the catalog changed meanwhile
            foreach (var siteId in Rule?.Sites(new PrefetchContext { Playable = playable }) ?? Enumerable.Empty<string>()) AddSite(siteId, PackPriority.Prefetch);
            Pump();
        }

        /// <summary>The site under the cursor or selected: its packs are fetched ahead of the queue, once.</summary>
        public static void Focus(string siteId)
        {
            // This checks the "site:" token, so a site already fully fetched through Likely or
            // AddSite is skipped.
            if (!Active || string.IsNullOrEmpty(siteId) || done.Contains("site:" + siteId)) return;
            var catalog = PackAssets.Catalog;
            if (catalog == null || !catalog.packs.ContainsKey(PackNeeds.ProjectPack(siteId))) return;
            // While a focus fetch for the site is in flight, a repeat call is ignored.
            if (!queued.Add("focus:" + siteId)) return;
            Debug.Log($"Packs: {siteId} is under the cursor or selected; its packs come first.");
            _ = Fetch(catalog, "focus:" + siteId, PackNeeds.PackIds(catalog, siteId, Remembered(siteId)), PackPriority.Soon);
        }

        /// <summary>The site a player arrived at: the next stages of the species its world names, and of its seed bank, lead the queue; then the sites the rule lists next.</summary>
        public static void AtSite(string siteId, JObject world)
        {
            if (!Active) return;
            var catalog = PackAssets.Catalog;
            if (catalog == null) return;
            if (world != null)
            {
                // Each species the world names, one tier further than it needs now.
                var need = new SortedDictionary<string, int>(System.StringComparer.Ordinal);
                foreach (var kv in PackNeeds.FromWorld(world))
                {
                    var (id, tier) = kv;
                    // One tier beyond the current need, capped at 4: tier 2 becomes 3, and tier 4
                    // stays 4.
                    need[id] = Math.Min(4, tier + 1);
                }
                foreach (var kind in PackNeeds.SeedBankSpecies(world))
                {
                    // Seed bank species get at least tier 2. A species already raised to 3 stays
                    // at 3; one the world does not name becomes 2.
                    need[kind] = Math.Max(need.TryGetValue(kind, out var to) ? to : 0, 2);
                }
                var lead = new List<string>();
                foreach (var kv in need)
                {
                    var (id, tier) = kv;
                    foreach (var pack in PackNeeds.GroupPackIds(catalog, id, tier))
                        if (!lead.Contains(pack)) lead.Add(pack);
                }
                // The label includes the site, so each site's batch is queued once until Reset.
                if (lead.Count > 0) Add("next stages at " + siteId, lead, PackPriority.Soon, front: true);
            }
            foreach (var id in Rule?.Sites(new PrefetchContext { CurrentSite = siteId, Playable = playable }) ?? Enumerable.Empty<string>())
            {
                // The current site is skipped because its own packs come with the travel.
                if (id != siteId) AddSite(id, PackPriority.Prefetch);
            }
            Pump();
        }

        private static void AddSite(string siteId, PackPriority priority)
        {
            var catalog = PackAssets.Catalog;
            if (catalog == null || !catalog.packs.ContainsKey(PackNeeds.ProjectPack(siteId))) return;
            // The remembered tiers make the prefetch cover what the site opened with last time; on
            // a first visit the map is empty.
            Add("site:" + siteId, PackNeeds.PackIds(catalog, siteId, Remembered(siteId)), priority);
        }

        private static void Add(string label, List<string> packs, PackPriority priority, bool front = false)
        {
            // A label that is already waiting, downloading or done is dropped.
            if (done.Contains(label) || !queued.Add(label)) return;
            if (front) work.Insert(0, (label, packs, priority));
            else work.Add((label, packs, priority));
        }

        private static void Pump()
        {
            var catalog = PackAssets.Catalog;
            if (catalog == null) return;
            // Every waiting batch is started without being awaited, so several run at once. The
            // work order only decides which starts first; each runs at its own priority.
            while (work.Count > 0)
            {
                var (label, packs, priority) = work[0];
                work.RemoveAt(0);
                _ = Fetch(catalog, label, packs, priority);
            }
        }

        /// <summary>One prefetch of whatever of the packs is missing. A failure is logged and the rest moves on; the pack is fetched again by whoever needs it.</summary>
        private static async Task Fetch(PackCatalog catalog, string label, List<string> packs, PackPriority priority)
        {
            var downloads = new PackDownloads(catalog, null, null, null, priority);
            // Only entries that are not yet on the device count. If nothing is missing, no
            // download runs and the label is still marked done.
            var missing = downloads.Missing(packs);
            if (missing.Count > 0)
            {
                var started = Time.realtimeSinceStartup;
                var bytes = missing.Sum(b => b.DownloadBytes);
                try
                {
                    await downloads.EnsureAsync(packs, PackDownloads.RecompressToLz4);
                    // The bytes are summed before the download and shown in MiB: for example,
                    // 5,242,880 bytes shows as 5.0 MB.
                    Debug.Log($"Packs: prefetched {label}: {missing.Count} files, {bytes / 1048576.0:F1} MB in {Time.realtimeSinceStartup - started:F1} s.");
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"Packs: the prefetch of {label} stopped: {e.Message}");
                }
            }
            // Reached after success, after a logged failure, or when nothing was missing.
            queued.Remove(label);
            done.Add(label);
        }

        /// <summary>Where a site's last needs are kept, beside the pack cache.</summary>
        private static string NeedsPath(string siteId)
            => Path.Combine(PackCache.Folder(PackAssets.Catalog?.platform ?? PackAssets.PlatformName), "needs-" + siteId + ".json");

        /// <summary>Keep which species a site's world opened with, and at what tier, for the prefetch the next launch. Device-local, like the packs' own cache.</summary>
        public static void Remember(string siteId, IReadOnlyDictionary<string, int> needs)
        {
            if (string.IsNullOrEmpty(siteId) || needs == null || !PackAssets.Downloads) return;
            try
            {
                var path = NeedsPath(siteId);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var out_ = new JObject();
                // Tiers are stored as JSON integers, which Remembered reads back.
                foreach (var kv in needs) out_[kv.Key] = kv.Value;
                // The file is written to a .tmp file and then moved into place, so a reader never
                // sees a half-written file. File.Move does not overwrite, which is why the old
                // file is deleted first.
                File.WriteAllText(path + ".tmp", out_.ToString(Formatting.None));
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            catch (Exception e) { Debug.LogWarning($"Packs: could not keep what {siteId} needs: {e.Message}"); }
        }

        /// <summary>The tiers a site's world opened with last time, over nothing (the first launch, or a site not opened yet).</summary>
        public static Dictionary<string, int> Remembered(string siteId)
        {
            var needs = new Dictionary<string, int>(System.StringComparer.Ordinal);
            try
            {
                var path = NeedsPath(siteId);
                if (File.Exists(path))
                    foreach (var p in JObject.Parse(File.ReadAllText(path)).Properties())
                        if (p.Value.Type == JTokenType.Integer) needs[p.Name] = Math.Max(0, Math.Min(4, (int)p.Value));
            }
            catch (Exception e) { Debug.LogWarning($"Packs: could not read what {siteId} needed last time: {e.Message}"); }
            // Never null: a missing or unreadable file gives an empty map.
            return needs;
        }

        /// <summary>Forgets everything queued, fetched and chosen.</summary>
        public static void Reset()
        {
            // Fetches already running are not stopped; when one ends, it still moves its label
            // into done.
            work.Clear();
            queued.Clear();
            done.Clear();
            groundsStarted = groundsDone = false;
            playable = Array.Empty<string>();
            LikelySite = null;
        }
    }
}
