/*
 * Collects timestamps from loading events into static state and turns them into one JSON load
 * profile per report. GlobeShown and TravelStarted set the clocks, and Waiting, SessionStarting,
 * FirstWorld, WorldShown and DetailReady fill them in during a travel. WorldShown starts
 * ReportWhenReady, which waits frame by frame for a detail time and then calls Report. Report
 * calls Build, keeps the result in Last, logs it and may hand it to SendAsync. Build reads
 * download, tile and device figures from other classes and advances downloadsReported, so each
 * call changes what the next one contains.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.Packs;

using UnityEngine;

namespace Torlavex
{
    /// <summary>
    /// How long loading took, and what was waiting. Opening an island means
    /// waiting for two unrelated things at once - the ground (built on the
    /// device) and the trees, plants and houses (downloaded) - and which one we
    /// wait for most decides what can be made faster.
    ///
    /// Everything is measured on the device that experiences it and, when
    /// reporting is on, sent to the authority, so it can be compared across
    /// devices and networks.
    ///
    /// Most times are seconds since CLICKING the island, which is what loading
    /// feels like to a player; the first report also carries the journey from
    /// opening the app, and later ones only the downloads not yet reported.
    /// </summary>
    public static partial class LoadProfile
    {
        /// <summary>Where profiles are sent.</summary>
        public const string Route = "dev/load";

        /// <summary>The request timeout handed to <see cref="AuthorityClient"/>.</summary>
        const double RequestSeconds = 20.0;

        /// <summary>
        /// How long to keep listening for the detail pack, in seconds.
        /// </summary>
        public const float DetailWaitSeconds = 180f;

        /// <summary>Bytes in a megabyte, as the report counts them.</summary>
        const double MegabyteBytes = 1024.0 * 1024.0;

        /// <summary>
        /// Unscaled real time since startup in seconds, so a slowed or paused game clock does not
        /// distort the measured stages.
        /// </summary>
        static double Now => Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Moved on every showing of the globe, so globeToTravel measures the last look at the
        /// globe before the click.
        /// </summary>
        static double? globeAt;
        /// <summary>
        /// Set once on the first showing and kept across travels; only ResetForTest clears it.
        /// </summary>
        static double? firstGlobeAt;
        /// <summary>
        /// Set only by TravelStarted; while it is null, Waiting, WorldShown and DetailReady do
        /// nothing, and ReportWhenReady compares it to tell whether a new travel has begun.
        /// </summary>
        static double? travelAt;
        /// <summary>
        /// worldAt also ends wait accounting in Waiting; detailAt is set once per travel by
        /// whichever of WorldShown or DetailReady gets there first, because both use ??=.
        /// </summary>
        static double? worldAt;
        static double? detailAt;
        static double? sessionAt;

        /// <summary>Seconds from the island starting to stream in until the
        /// first of its world data arrived.</summary>
        static double? worldDataSeconds;

        /// <summary>
        /// The island id from TravelStarted, written into the profile only when not null.
        /// </summary>
        static string site;
        /// <summary>
        /// Report compares this with the client's BaseUrl and sends nothing to a client whose URL
        /// matches.
        /// </summary>
        static string refusedBy;

        /// <summary>Seconds spent waiting, by what we were waiting for.</summary>
        static double waitPacks, waitWorld, waitBuild;

        /// <summary>How many downloads earlier profiles already described, so a
        /// detail report does not repeat them.</summary>
        static int downloadsReported;

        /// <summary>
        /// Every showing moves globeAt, but only the first showing sets firstGlobeAt.
        /// </summary>
        public static void GlobeShown()
        {
            globeAt = Now;
            if (!firstGlobeAt.HasValue) firstGlobeAt = globeAt;
        }

        /// <summary>The user clicked an island (or the travel page was given one).</summary>
        public static void TravelStarted(string siteId)
        {
            site = siteId;
            travelAt = Now;
            // Clears the previous travel's timings so a second trip measures from its own click;
            // firstGlobeAt and downloadsReported are kept across travels.
            worldAt = detailAt = sessionAt = worldDataSeconds = null;
            waitPacks = waitWorld = waitBuild = 0;
        }

        /// <summary>While travelling, one frame of waiting, attributed to what
        /// the loader is doing - so "packs" is time spent downloading rather than
        /// running out of island to load, and "build" the reverse.</summary>
        public static void Waiting(float seconds, bool packs, bool world)
        {
            // Only frames between a click and the world appearing are counted; frames before any
            // travel or after WorldShown are dropped. When both packs and world are true, the
            // frame goes to packs.
            if (!travelAt.HasValue || worldAt.HasValue) return;
            if (packs) waitPacks += seconds;
            else if (world) waitWorld += seconds;
            else waitBuild += seconds;
        }

        /// <summary>The island itself has started streaming in.</summary>
        public static void SessionStarting() => sessionAt = Now;

        /// <summary>The first of the island's world data has arrived.</summary>
        public static void FirstWorld()
        {
            // Only the first arrival after SessionStarting counts; later arrivals, or an arrival
            // with no session start, change nothing until TravelStarted clears the value.
            if (sessionAt.HasValue && !worldDataSeconds.HasValue) worldDataSeconds = Now - sessionAt.Value;
        }

        /// <summary>The island is on screen in full. The trees and plants, which
        /// may arrive later still, are measured by <see cref="DetailReady"/>.</summary>
        public static void WorldShown()
        {
            // A second WorldShown in the same travel is ignored, so the world time is taken and a
            // report is started only once.
            if (!travelAt.HasValue || worldAt.HasValue) return;
            worldAt = Now;
            // When packs are not downloaded, or this site has no detail pending, the detail counts
            // as ready at the same moment, so ReportWhenReady reports at once; ??= keeps an
            // earlier DetailReady time.
            if (!PackAssets.Downloads || !PackTravel.DetailPending(site)) detailAt ??= worldAt;
            // Not awaited: the report goes out later from a frame loop while this method returns.
            ReportWhenReady();
        }

        /// <summary>The detail pack for this island has arrived (or there was
        /// nothing to download).</summary>
        public static void DetailReady()
        {
            // Before any travel this does nothing; within a travel only the first call sets the
            // time.
            if (travelAt.HasValue) detailAt ??= Now;
        }

        /// <summary>The detail pack can still be missing when the world is on screen,
        /// so hold the profile until it arrives, or until the wait runs out.</summary>
        static async Task ReportWhenReady()
        {
            // Remembers this travel by its start time; a new TravelStarted changes travelAt and
            // ends the loop with no report.
            var started = travelAt;
            // The deadline falls 180 s after the world was shown; past it the report goes out
            // without a detail time, and travelToDetail is then left out.
            double deadline = Now + DetailWaitSeconds;
            while (detailAt == null && Now < deadline)
            {
                await Awaitable.NextFrameAsync();
                if (travelAt != started) return;  // the traveller went elsewhere
            }
            if (travelAt == started) Report("travel");
        }

        /// <summary>
        /// Halves round away from zero, so 0.125 to two digits becomes 0.13 rather than the 0.12 of
        /// the default rounding.
        /// </summary>
        static double Round(double value, int digits = 2) => Math.Round(value, digits, MidpointRounding.AwayFromZero);

        /// <summary>The profile as JSON; public so the shape can be tested without a
        /// network or a running application.</summary>
        public static JObject Build(string what)
        {
            var steps = new JObject();
            // A step is written only when it has a value that is not negative, so a missing or
            // out-of-order time leaves its key out rather than writing null or a negative number.
            void Step(string name, double? seconds)
            {
                if (seconds is double s && s >= 0) steps[name] = Round(s);
            }
            // Only the FIRST report carries how long the first frame took: a later
            // one describes the traveller, not the desktop.
            if (!firstReportSent) Step("appToGlobe", firstGlobeAt);
            // Written only when the click came after the last globe showing; globe at 12.0 s and
            // click at 15.5 s gives 3.5.
            if (globeAt is double g && travelAt is double t && t >= g) Step("globeToTravel", t - g);
            if (travelAt is double a)
            {
                Step("travelToWorld", worldAt is double world ? world - a : (double?)null);
                // Measured to whichever came later, the detail or the world on screen: click at 2
                // s, detail at 8 s, world at 10 s gives 8. Without a world time the step is left
                // out.
                Step("travelToDetail", detailAt is double detail && worldAt is double shown ? Math.Max(detail, shown) - a : (double?)null);
            }
            Step("worldData", worldDataSeconds);
            Step("waitPacks", waitPacks);
            Step("waitWorld", waitWorld);
            Step("waitBuild", waitBuild);
            // All data waiting, packs plus world, as against building.
            Step("waitData", waitPacks + waitWorld);

            // Each download ONCE, the first time it is reported: the detail profile
            // that follows a travel report must not repeat them.
            var all = PackStats.Downloads;
            // Skips the downloads that earlier reports covered. If the list is now shorter than
            // the count, nothing is fresh and the count is reset to the list's length.
            var fresh = all.Skip(Math.Min(downloadsReported, all.Count)).ToList();
            // Advanced inside Build, so a call to Build on its own also marks these downloads as
            // reported.
            downloadsReported = all.Count;

            var byHost = new JObject();
            // Megabytes per host to one decimal; 3,670,016 bytes from one host gives 3.5.
            foreach (var group in fresh.GroupBy(d => d.Host))
                byHost[group.Key] = Round(group.Sum(d => d.Bytes) / MegabyteBytes, 1);
            // hits, readyInTime and late are PackStats totals, not limited to the fresh downloads
            // like the other counts here.
            var downloads = new JObject
            {
                ["downloads"] = fresh.Count,
                ["downloadMb"] = Round(fresh.Sum(d => d.Bytes) / MegabyteBytes, 1),
                ["prefetched"] = fresh.Count(d => d.Prefetched),
                ["hits"] = PackStats.Hits,
                ["readyInTime"] = PackStats.ReadyInTime,
                ["late"] = PackStats.Late,
                ["byHost"] = byHost,
            };

            // The biggest few, so the report says WHICH packs the time went on.
            var biggest = new JArray();
            // At most 40 entries, largest first.
            foreach (var d in fresh.OrderByDescending(d => d.Bytes).Take(40))
                biggest.Add(new JObject
                {
                    ["bundle"] = d.Bundle,
                    ["mb"] = Round(d.Bytes / MegabyteBytes, 2),
                    ["seconds"] = Round(d.Seconds, 2),
                    ["host"] = d.Host,
                    ["priority"] = d.Priority,
                    ["prefetched"] = d.Prefetched,
                });

            var tiles = new JObject
            {
                ["prefetched"] = TilePrefetch.Queued,
                ["cacheHits"] = ViewportImagery.CacheHits,
                ["cacheMisses"] = ViewportImagery.CacheMisses,
                ["blurryFrames"] = ViewportImagery.BlurryFrames,
                ["downloadMb"] = Round(TilePrefetch.Bytes / MegabyteBytes, 2),
                ["seconds"] = Round(TilePrefetch.Seconds, 2),
            };

            // sentAt is UTC in a fixed format with the invariant culture, so the device locale
            // cannot change it. For tier, Lite is checked before Mobile.
            var json = new JObject
            {
                ["sentAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["event"] = what,
                ["platform"] = PackAssets.PlatformName,
                ["device"] = SystemInfo.deviceModel,
                ["os"] = SystemInfo.operatingSystem,
                ["gpu"] = SystemInfo.graphicsDeviceName,
                ["tier"] = QualityTier.Lite ? "mobile-lite" : QualityTier.Mobile ? "mobile" : "desktop",
                ["network"] = Network(),
                // The build in both columns: `build` and `commit`.
                ["build"] = BuildInfo.Id,
                ["commit"] = BuildInfo.Id,
                ["downloadsPacks"] = PackAssets.Downloads,
                ["prefetchRule"] = PackPrefetch.RuleName,
                ["steps"] = steps,
                ["packs"] = downloads,
                ["tiles"] = tiles,
                ["downloadList"] = biggest,
            };
            if (site != null) json["site"] = site;
            BuildInfo.AddIdentity(json);
            return json;
        }

        /// <summary>
        /// Any other reachability is reported as none.
        /// </summary>
        static string Network() => Application.internetReachability switch
        {
            NetworkReachability.ReachableViaLocalAreaNetwork => "wifi",
            NetworkReachability.ReachableViaCarrierDataNetwork => "cellular",
            _ => "none",
        };

        static bool sending;

        /// <summary>Records the profile and, when reporting is on, sends it to the
        /// authority. An authority that has refused a profile is not asked again.</summary>
        public static void Report(string what)
        {
            // Build consumes the fresh downloads, so every Report advances downloadsReported
            // whether or not the profile is sent.
            var json = Build(what);
            Last = json;
            // Set after Build, so this report still carries appToGlobe and later ones do not.
            firstReportSent = true;
            reports++;
            Debug.Log("Load profile: " + json.ToString(Formatting.None));

            var target = PerfReport.Client;
            // Nothing is sent when reporting is off, a send is flagged as running, there is no
            // client, or this client's URL refused before; the profile is still logged and kept in
            // Last.
            if (!PerfReport.Sends || sending || target == null || refusedBy == target.BaseUrl) return;
            // The task is discarded, so the send runs on without holding up the caller.
            _ = SendAsync(target, json);
        }

        /// <summary>
        /// Sends one profile; `sending` keeps it to one at a time. A server that refuses profiles
        /// is not asked again while the client points at it; any other failure is logged and the
        /// profile is not sent again, since the next travel reports afresh.
        /// </summary>
        static async Task SendAsync(AuthorityClient target, JObject json)
        {
            sending = true;
            try
            {
                using var budget = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                await target.PostJsonAsync(Route, json, budget.Token, allowRefusal: true, attempts: 1);
            }
            catch (AuthorityRefusedException refusal)
            {
                refusedBy = target.BaseUrl;
                Debug.Log($"Load profile: refused by the server (error {refusal.Error}); no more are sent to it.");
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Load profile: not sent ({exception.GetType().Name}: {exception.Message}).");
            }
            finally { sending = false; }
        }

        /// <summary>How many profiles this session has produced.</summary>
        public static int Reports => reports;

        /// <summary>The most recent profile, for a test driving travel. Null
        /// until something has been reported.</summary>
        public static JObject Last { get; private set; }

        /// <summary>True once the first report has gone out, so later ones do not
        /// repeat the first frame.</summary>
        static bool firstReportSent;

        static int reports;

        /// <summary>Tests start from nothing.</summary>
        public static void ResetForTest()
        {
            // Clears every static, including firstGlobeAt and the downloads counter, which no
            // travel resets.
            worldDataSeconds = sessionAt = detailAt = worldAt = travelAt = firstGlobeAt = globeAt = null;
            refusedBy = site = null;
            waitPacks = waitWorld = waitBuild = 0;
            downloadsReported = reports = 0;
            Last = null;
            sending = firstReportSent = false;
        }
    }
}
