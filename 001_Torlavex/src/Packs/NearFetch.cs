/*
 * Downloads the near tree-level packs the device lacks. A download starts at once when a tree asks
 * for an asset through Want, or in a background sweep of a site's packs after landing, ordered by
 * how strongly the view asks for each. Fetch runs every download and keeps the shared bookkeeping:
 * failure times that gate retries, a failing spell that raises a notice once, and the NearRequests
 * sets that stop a pack from being asked for twice. SiteShown starts the cover's count and
 * CoverHolds is then polled each frame; when the cover lifts, LandingSweep runs any sweep kept for
 * an announced travel. Reset bumps a generation so downloads still running drop their results.
 */
namespace Torlavex.Packs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Torlavex.Vegetation;
    using UnityEngine;
    using Debug = UnityEngine.Debug;

    /// <summary>
    /// Near tree levels the device lacks are downloaded as the player comes near
    /// them: at once when a tree wants one, and after landing for the site's near
    /// packs, nearest first. While a site's view is first shown, the cover waits
    /// a few frames and then up to LandingSeconds for the near levels that view
    /// draws with.
    /// </summary>
    public static class NearFetch
    {
        /// <summary>The longest the cover waits for the landing view's near level
        /// packs.</summary>
        public const float LandingSeconds = 10f;

        /// <summary>How many frames the cover holds before it looks at what the
        /// landing view is still waiting on.</summary>
        public const int SettleFrames = 3;

        /// <summary>What a failed download may be tried again after, measured from
        /// the failure, and how long a pack may keep failing before its failure
        /// is reported as a notice.</summary>
        public const float RetrySeconds = 30f;
        public const float ProblemSeconds = 120f;

        /// <summary>
        /// The catalog packOfBundle was built from; a different catalog reference rebuilds the map.
        /// </summary>
        static PackCatalog indexed;
        static Dictionary<string, string> packOfBundle = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys Want has already dealt with. It is cleared on every failure so keys whose pack
        /// failed are looked at again.
        /// </summary>
        static readonly HashSet<string> answered = new(StringComparer.Ordinal);
        static readonly NearRequests asked = new();
        /// <summary>
        /// When each pack last failed; read by Retryable.
        /// </summary>
        static readonly Dictionary<string, float> failedAt = new(StringComparer.Ordinal);
        /// <summary>
        /// When each pack's current run of failures began; removed on success.
        /// </summary>
        static readonly Dictionary<string, float> failingSince = new(StringComparer.Ordinal);
        /// <summary>
        /// Packs whose failure notice has been reported, so each is reported once per failing
        /// spell.
        /// </summary>
        static readonly HashSet<string> escalated = new(StringComparer.Ordinal);
        /// <summary>
        /// The latest task Want started for each pack. The cover waits on these and not on sweep
        /// downloads.
        /// </summary>
        static readonly Dictionary<string, Task> fetching = new(StringComparer.Ordinal);
        /// <summary>
        /// Raised by Reset; a fetch that captured an older value ignores its own outcome.
        /// </summary>
        static int generation;
        /// <summary>
        /// Both are created on first use: wanted with Landing priority for trees that asked,
        /// background with Near priority for the sweep.
        /// </summary>
        static PackDownloads wanted;
        static PackDownloads background;

        static string shownSite;
        /// <summary>
        /// -1 until CoverHolds first runs for the shown site, then the frame it ran on.
        /// </summary>
        static int holdFrame = -1;
        static float holdFrom;
        /// <summary>
        /// Whether the landing fetches have been collected into holding for this showing.
        /// </summary>
        static bool holdingTaken;
        static readonly List<Task> holding = new();
        static readonly LandingSweep sweeps = new();

        /// <summary>True from the cover's first test of a shown site until the
        /// cover lifts.</summary>
        public static bool Holding => shownSite != null && holdFrame >= 0;

        /// <summary>A travel to the site is under way: its after-landing sweep is
        /// kept until the site's cover lifts.</summary>
        public static void Travel(string siteId)
        {
            sweeps.Announce(siteId);
        }

        /// <summary>Counts and timings of the near fetches; cleared by Reset.</summary>
        public static int Wants { get; private set; }
        public static int Arrived { get; private set; }
        public static double LongestTakeMilliseconds { get; private set; }

        /// <summary>Where the quiet window is measured from: the time the site was
        /// shown. Injected by tests, whose clock is not Unity's.</summary>
        public static Func<float> ClockForTest = () => Time.realtimeSinceStartup;
        static float Now() => ClockForTest?.Invoke() ?? Time.realtimeSinceStartup;

        /// <summary>What a download is made of; injected by tests with one that
        /// fails the way the network does.</summary>
        public static Func<PackDownloads, string, Task> EnsurePackForTest = DefaultEnsurePack;
        static Task DefaultEnsurePack(PackDownloads downloads, string pack)
            => downloads.EnsureAsync(new[] { pack }, PackDownloads.RecompressToLz4);

        /// <summary>The notice key a pack's failure is reported under; tests read it.</summary>
        public static string NoticeKey(string pack) => "near-pack:" + pack;

        /// <summary>
        /// Whether the cover stays up: for SettleFrames frames, then while any near
        /// level pack the landing view asked for is still downloading, up to
        /// LandingSeconds. When it lifts, the sweep kept for the site runs.
        /// </summary>
        public static bool CoverHolds()
        {
            if (shownSite == null) return false;
            // The first call for a showing fixes the frame and the time that both limits count
            // from.
            if (holdFrame < 0) { holdFrame = Time.frameCount; holdFrom = Now(); }
            // Example: a first call on frame 100 holds through frame 102, and frame 103 is the
            // first to look at downloads.
            if (Time.frameCount - holdFrame < SettleFrames) return true;
            if (!holdingTaken)
            {
                // Once, when the settle frames are over: the fetches the landing
                // view's near levels are waiting on.
                holdingTaken = true;
                LandingFetches(holding);
            }
            var now = Now();
            int left = 0;
            foreach (var task in holding) if (!task.IsCompleted) left++;
            // Holds while a collected download still runs, for at most LandingSeconds from the
            // first call. An empty list lifts at once after the settle frames.
            if (left > 0 && now - holdFrom < LandingSeconds) return true;
            Debug.Log(holding.Count == 0
                ? $"Packs: the landing view draws no near level that is not on the device " +
                  $"({Wants} asked so far); the cover held {Time.frameCount - holdFrame} frames."
                : $"Packs: the cover waited {now - holdFrom:0.0} s for {holding.Count} near level packs " +
                  $"of the landing view{(left > 0 ? $" and lifts without {left}" : "")}.");
            var kept = shownSite;
            // shownSite is cleared before the sweep runs, so Holding turns false and later calls
            // return false until SiteShown.
            shownSite = null;
            holding.Clear();
            sweeps.HoldEnded(kept);
            return false;
        }

        /// <summary>Wants every near level the view asks for with at least one
        /// half, and collects the fetches still running for them.</summary>
        static void LandingFetches(List<Task> into)
        {
            var catalog = PackAssets.Catalog;
            if (catalog == null) return;
            foreach (var level in VegetationRenderer.NearAsks())
            {
                // Levels asked for with less than a half are skipped.
                if (level.Value < 0.5f) continue;
                var relative = "Vegetation/" + level.Key;
                // Want may start the download, and only after that can the pack's running task be
                // found in fetching.
                Want(relative);
                string pack = PackOf(catalog, PackAssets.BundleHolding(relative));
                // Keys with no pack, packs with no unfinished task from Want, and tasks already
                // collected are not waited on.
                if (pack == null || !fetching.TryGetValue(pack, out var task) ||
                    task.IsCompleted || into.Contains(task)) continue;
                into.Add(task);
            }
        }

        /// <summary>After landing, the site's near packs the device lacks are
        /// fetched in the background, nearest first; while a travel to the site is
        /// announced, the sweep is kept until the site's cover lifts.</summary>
        public static void AfterLanding(PackCatalog catalog, IReadOnlyList<string> packs, string siteId, string siteName)
        {
            // Nothing happens without a catalog, with streaming off, or with no packs.
            if (catalog == null || !PackAssets.Downloads || packs == null || packs.Count == 0) return;
            // Sweep either runs now or waits in sweeps until this site's cover lifts.
            sweeps.Run(siteId, () => Sweep(catalog, packs, siteName));
        }

        static void Sweep(PackCatalog catalog, IReadOnlyList<string> packs, string siteName)
        {
            // Bundle names the device lacks among the site's packs.
            var missing = new HashSet<string>(StringComparer.Ordinal);
            foreach (var bundle in new PackDownloads(catalog, priority: Packs.PackPriority.Near)
                     .Missing(packs)) missing.Add(bundle.name);

            // A pack qualifies when its bundle is missing, it is not waiting out a failure, and
            // the sweep has not asked for it yet. asked.Soon comes last because it records the
            // pack, so only packs that are actually fetched get recorded.
            var packs_ = NearestFirst(catalog, packs, VegetationRenderer.NearAsks())
                .Where(id => catalog.packs.TryGetValue(id, out var p)
                          && p.bundle != null
                          && missing.Contains(p.bundle)
                          && Retryable(id)
                          && asked.Soon(id))
                .ToList();
            if (packs_.Count == 0) return;

            background ??= new PackDownloads(catalog, priority: Packs.PackPriority.Near);
            long bytes = packs_.Sum(id => catalog.packs[id].downloadBytes);
            Debug.Log($"Packs: {siteName}'s near levels follow after landing, nearest first: " +
                      $"{packs_.Count} packs, {bytes / (1024d * 1024):0.0} MB " +
                      $"({string.Join(", ", packs_.Take(4))}{(packs_.Count > 4 ? ", …" : "")}).");
            // Tasks started here are not stored in fetching, so the cover never waits on them.
            foreach (var pack in packs_) Fetch(background, pack);
        }

        /// <summary>Packs ordered by the strongest ask among their assets, highest
        /// first, keeping the given order where asks tie.</summary>
        public static List<string> NearestFirst(PackCatalog catalog, IEnumerable<string> packs,
                                                IReadOnlyDictionary<string, float> asks)
        {
            // A pack's ask is the largest ask on any of its assets, matched by file name without
            // extension. Packs with no matching asset, or no asks at all, score 0.
            float Frac(string id)
            {
                float f = 0f;
                if (asks != null && catalog.packs.TryGetValue(id, out var pack))
                    foreach (var asset in pack.assets)
                        if (asks.TryGetValue(Path.GetFileNameWithoutExtension(asset), out var v))
                            f = Math.Max(f, v);
                return f;
            }
            // Example: packs a, b and c scoring 0.2, 0.9 and 0.2 come out b, a, c, with the tie
            // kept in the given order by index.
            return packs.Select((id, i) => (id, i, f: Frac(id)))
                        .OrderByDescending(x => x.f).ThenBy(x => x.i)
                        .Select(x => x.id).ToList();
        }

        static string PackOf(PackCatalog catalog, string bundle)
        {
            if (bundle == null) return null;
            // Reverse map from bundle name to pack id; if two packs name one bundle, the one
            // enumerated later wins.
            if (indexed != catalog)
            {
                indexed = catalog;
                packOfBundle.Clear();
                foreach (var p in catalog.packs.Values) if (p.bundle != null) packOfBundle[p.bundle] = p.id;
            }
            return packOfBundle.TryGetValue(bundle, out var id) ? id : null;
        }

        static bool Retryable(string pack)
        {
            // Example: a failure at 50 s makes the pack retryable from 80 s, and a pack that never
            // failed always is.
            return !failedAt.TryGetValue(pack, out var at) || Now() - at >= RetrySeconds;
        }

        static async Task Fetch(PackDownloads downloads, string pack)
        {
            // Captured before awaiting so that a Reset during the download can be detected.
            int gen = generation;
            try
            {
                await (EnsurePackForTest ?? new Func<PackDownloads, string, Task>(DefaultEnsurePack))(downloads, pack);
                if (gen != generation) return;
                // Success ends the failing spell and withdraws any notice that was reported.
                failedAt.Remove(pack);
                failingSince.Remove(pack);
                if (escalated.Remove(pack)) FailureNotice.Clear(NoticeKey(pack));
                // Only the first arrival since the last failure counts and makes trees take the
                // new levels.
                if (!asked.Landed(pack)) return;
                Arrived++;
                // Times taking the levels and refreshing the renderer, keeping the longest in
                // LongestTakeMilliseconds.
                var took_timer = Stopwatch.StartNew();
                int took = VegetationSpecies.TakeArrivedNearLevels();
                VegetationRenderer.NearLevelsChanged();
                double took_ms = took_timer.Elapsed.TotalMilliseconds;
                LongestTakeMilliseconds = Math.Max(LongestTakeMilliseconds, took_ms);
                Debug.Log($"Packs: near levels arrived: {pack} at frame {Time.frameCount}" +
                          $"{(took > 0 ? $" ({took} levels taken in {took_ms:0.0} ms)" : "")}.");
            }
            catch (Exception error)
            {
                if (gen != generation) return;
                float now = Now();
                // Forgets the pack in asked so Want or the sweep may ask for it again once
                // Retryable allows.
                asked.Failed(pack);
                failedAt[pack] = now;
                // Want memoises keys in answered, so clearing it lets trees waiting on this pack
                // want it again.
                answered.Clear();
                // Every failure is logged; a pack that keeps failing for
                // ProblemSeconds is reported once as a notice.
                if (!failingSince.TryGetValue(pack, out var since)) failingSince[pack] = since = now;
                // Example: a first failure at 10 s with retries at 40, 70, 100 and 130 s gives a
                // spell of 120 s at the last one, which reports the notice once.
                float spell = now - since;
                Debug.LogWarning($"Packs: could not download the near levels {pack}; their trees draw " +
                                 $"from LOD1 up (tried again when one is wanted after {RetrySeconds:0} s): " +
                                 error.Message);
                if (spell >= ProblemSeconds && escalated.Add(pack))
                {
                    string detail = string.IsNullOrWhiteSpace(error.Message)
                        ? $"failing for {spell:0} s"
                        : $"failing for {spell:0} s: {error.Message}";
                    FailureNotice.Report(NoticeKey(pack),
                        "Near-level pack " + pack + " failed to download; trees draw from LOD1 up.", detail);
                }
            }
        }

        public static void Reset()
        {
            // Raised first so downloads still running drop their results instead of writing into
            // the state cleared below.
            generation++;
            // Notices are withdrawn before escalated is cleared, while the reported packs are
            // still known.
            foreach (var pack in escalated) FailureNotice.Clear(NoticeKey(pack));
            indexed = null;
            packOfBundle.Clear();
            asked.Clear();
            answered.Clear();
            failedAt.Clear();
            failingSince.Clear();
            escalated.Clear();
            fetching.Clear();
            background = null;
            wanted = null;
            shownSite = null;
            holdFrame = -1;
            holdFrom = 0f;
            holdingTaken = false;
            sweeps.Clear();
            holding.Clear();
            (Wants, Arrived, LongestTakeMilliseconds) = (0, 0, 0);
            ClockForTest = () => Time.realtimeSinceStartup;
            EnsurePackForTest = DefaultEnsurePack;
        }

        public static void Want(string key)
        {
            // A key already answered returns at once, so a key asked for every frame is looked up
            // only once.
            if (key == null || !PackAssets.Downloads || answered.Contains(key)) return;
            var catalog = PackAssets.Catalog;
            if (catalog == null) return;
            // Keys with no bundle or no pack give null and are memoised below without a download.
            string pack = PackOf(catalog, PackAssets.BundleHolding(key));
            // A pack still answering for its failure: the key is not memoised in
            // answered, so it is wanted again once the pack may be retried.
            if (pack != null && !Retryable(pack)) return;
            answered.Add(key);
            // asked.Needed comes last because it records the pack. It is true only the first time
            // since the pack last failed, so several keys from one pack start one download. It
            // does not look at the sweep's set, so a pack the sweep started can be started here as
            // well.
            if (pack == null || PackAssets.Has(key) || !Retryable(pack) || !asked.Needed(pack)) return;
            Wants++;
            wanted ??= new PackDownloads(catalog, priority: Packs.PackPriority.Landing);
            Debug.Log($"Packs: a tree came near {Path.GetFileName(key)} before its pack; downloading {pack} first.");
            // Replaces any earlier task for the pack, so the cover waits on the newest one.
            fetching[pack] = Fetch(wanted, pack);
        }

        /// <summary>A site's view is shown; the cover starts counting afresh for it.</summary>
        public static void SiteShown(string siteId)
        {
            // With streaming off, shownSite stays null and CoverHolds lifts at once.
            shownSite = PackAssets.Downloads ? siteId : null;
            // holdFrom is left as it was; the next CoverHolds sets it together with holdFrame.
            holdFrame = -1;
            holding.Clear();
            holdingTaken = false;
        }
    }

    /// <summary>
    /// Which near packs have been asked for, by a wanted tree or by the landing
    /// sweep, and which have landed; a failure forgets a pack so it may be asked
    /// for again.
    /// </summary>
    public sealed class NearRequests
    {
        /// <summary>
        /// Packs the sweep has asked for.
        /// </summary>
        readonly HashSet<string> soon = new(StringComparer.Ordinal);
        /// <summary>
        /// Packs a wanted tree has asked for; Soon refuses these.
        /// </summary>
        readonly HashSet<string> needed = new(StringComparer.Ordinal);
        readonly HashSet<string> landed = new(StringComparer.Ordinal);

        /// <summary>True the first time <paramref name="pack"/> is needed.</summary>
        public bool Needed(string pack) => needed.Add(pack);

        /// <summary>True the first time the sweep asks for a pack that nothing has
        /// needed yet.</summary>
        public bool Soon(string pack) => !needed.Contains(pack) && soon.Add(pack);

        /// <summary>
        /// True the first time the pack lands since it last failed.
        /// </summary>
        public bool Landed(string pack) => landed.Add(pack);

        public void Failed(string pack)
        {
            soon.Remove(pack);
            // A failed pack is forgotten so the next want asks for it again.
            needed.Remove(pack);
            landed.Remove(pack);
        }

        public void Clear()
        {
            soon.Clear();
            needed.Clear();
            landed.Clear();
        }
    }

    /// <summary>
    /// Runs a site's after-landing sweep at once, or keeps it while a travel to
    /// that site is announced until that site's cover lifts.
    /// </summary>
    public sealed class LandingSweep
    {
        /// <summary>
        /// Only one travel site and one kept sweep are held; a later Announce or a later kept sweep
        /// replaces the earlier one.
        /// </summary>
        string travelSite;
        string keptSite;
        Action kept;

        /// <summary>A travel to the site is announced; its sweep waits for the
        /// site's cover to lift.</summary>
        public void Announce(string site) => travelSite = site;

        /// <summary>Runs the sweep unless a travel to this site is pending, in which
        /// case it is kept for that journey's HoldEnded. True when kept.</summary>
        public bool Run(string site, Action sweep)
        {
            // A null site never matches, so its sweep always runs at once.
            if (site != null && site == travelSite) { kept = sweep; keptSite = site; return true; }
            sweep();
            return false;
        }

        /// <summary>The site's cover lifted: the announcement retires and whatever
        /// sweep was kept for this site runs.</summary>
        public void HoldEnded(string site)
        {
            // The announcement retires even when no sweep was kept for it.
            if (site == travelSite) travelSite = null;
            if (site != keptSite) return;
            var go = kept;
            // Cleared before running, so the kept sweep runs only once.
            kept = null; keptSite = null;
            go?.Invoke();
        }

        public void Clear()
        {
            // Drops a kept sweep without running it.
            travelSite = keptSite = null;
            kept = null;
        }
    }
}
