/*
 * Runs the downloads for one travel, with at most one PackTravel per site id, kept in a static
 * map. Run reads the pack host, fetches the open-time packs, and sets Opened; StartDetail then
 * runs RunDetail, which fetches the remembered tiers, waits for WorldArrived or WorldFailed,
 * fetches what that world names, and sets Done. Start rejoins a running travel or stops another
 * site's detail, Resume and Raise make deferred detail start, and Forget cancels everything
 * through one token. The static queries (Pending, DetailWaits, CoverLine, Bytes) read the flags
 * and the progress of the two PackDownloads for the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using UnityEngine;

namespace Torlavex.Packs
{
    /// <summary>
    /// The downloads of a travel to a site. First the site's pack host is read from its server,
    /// then the packs the site opens with are fetched at <see cref="PackPriority.First"/>, after which
    /// the site counts as <see cref="Opened"/>. Then its detail, the trees and plants, is fetched at the
    /// detail priority; the cover may wait for it (<see cref="Done"/>). The detail is fetched in two rounds:
    /// what the site needed last time, then what the world its boot produced names.
    /// </summary>
    public sealed class PackTravel
    {
        /// <summary>
        /// One travel per site. Start adds entries, Finish removes a travel that ended cleanly, and
        /// Forget removes one and cancels it.
        /// </summary>
        private static readonly Dictionary<string, PackTravel> running = new(System.StringComparer.Ordinal);

        /// <summary>Whether the travel cover waits for the site's trees and plants: on unless <c>-coverWaitsForPlants off</c>.</summary>
        public static readonly bool CoverWaitsForPlants = Torlavex.LaunchArguments.Value("-coverWaitsForPlants") != "off";

        /// <summary>
        /// Both downloads share the catalog. This one fetches the open-time packs at First; detail
        /// fetches the trees and plants at a priority that Raise can change.
        /// </summary>
        private readonly PackDownloads downloads;
        private readonly PackDownloads detail;
        private readonly string siteId;
        private readonly string siteName;
        /// <summary>
        /// The byte total of the first detail round, added to the detail's progress so the shown
        /// totals keep growing across both rounds. With 40 before and progress (10, 25), a line
        /// shows 50 of 65.
        /// </summary>
        private long detailBefore;
        private bool detailStarted;
        private bool detailFailed;
        /// <summary>
        /// True only while RunDetail awaits the world; WaitsForWorld reads it.
        /// </summary>
        private bool awaitingWorld;
        /// <summary>
        /// Forget cancels this token, which stops the host read, both downloads and the wait for
        /// the world.
        /// </summary>
        private readonly CancellationTokenSource cancel = new();
        /// <summary>
        /// Completed by WorldArrived, WorldFailed or cancellation. Continuations run
        /// asynchronously, so the code that calls WorldArrived does not run the rest of the detail
        /// inline.
        /// </summary>
        private readonly TaskCompletionSource<JObject> world = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Shows a failed detail download with a retry action; when null, a failed detail just ends the travel's download.</summary>
        public static Action<string, Action> Problem;

        /// <summary>How long a download may go without progress before the fetcher gives up.</summary>
        public const float GiveUpSeconds = 120f;

        /// <summary>The fetcher's stall timeout.</summary>
        public const float StallSeconds = 20f;

        /// <summary>The packs the site opens with are on the device (or the attempt ended).</summary>
        public bool Opened { get; private set; }

        /// <summary>The travel's download has ended, with its detail or without.</summary>
        public bool Done { get; private set; }

        /// <summary>Why the open-time download failed, if it did.</summary>
        public Exception Error { get; private set; }

        /// <summary>The progress line of the open-time download.</summary>
        public string Line
        {
            get
            {
                var line = downloads.Line(siteName);
                // Before the download reports anything, and while the site is not yet open, the
                // line is "Checking what <site> needs".
                if (line == null && !Opened) return "Checking what " + siteName + " needs";
                return line;
            }
        }

        /// <summary>The detail is waiting for the world the site's boot produces.</summary>
        public bool WaitingForWorld => !Done && !world.Task.IsCompleted;

        /// <summary>The bytes received by both downloads.</summary>
        public long Received => downloads.Received + detail.Received;

        /// <param name="detailPriority">
        /// The priority of the site's detail download: <see cref="PackPriority.Next"/> when the player
        /// travels on it, <see cref="PackPriority.Prefetch"/> when nobody waits on it. The open-time
        /// packs are fetched at <see cref="PackPriority.First"/> regardless.
        /// </param>
        private PackTravel(PackCatalog catalog, string siteId, string siteName, PackPriority detailPriority)
        {
            // Each PackDownloads gets its own fetcher with the give-up and stall limits.
            PackFetcher Fetcher() => new(null) { GiveUpWithoutProgress = TimeSpan.FromSeconds(GiveUpSeconds), StallTimeout = TimeSpan.FromSeconds(StallSeconds) };
            downloads = new PackDownloads(catalog, null, null, Fetcher, PackPriority.First);
            detail = new PackDownloads(catalog, null, null, Fetcher, detailPriority);
            this.siteId = siteId;
            this.siteName = siteName ?? siteId;
        }

        /// <summary>Starts, or rejoins, the travel's download for a site. Another site's detail still downloading stops. Null when the packs are bundled or there is no catalog.</summary>
        public static PackTravel Start(string siteId, string siteName, AuthorityConfig server, PackPriority detail = PackPriority.Next)
        {
            var catalog = PackAssets.Catalog;
            // A bundled catalog carries its packs already, so there is no travel.
            if (catalog == null || catalog.bundled) return null;
            if (running.TryGetValue(siteId, out var current))
            {
                // The same site again: one download, raised to what the new travel wants of it.
                current.detail.Raise(detail);
                // If the site has not opened yet, StartDetail returns without starting. Run then
                // starts the detail itself, because the raised priority now passes its Prefetch
                // check.
                if (detail < PackPriority.Prefetch && !current.detailStarted)
                {
                    current.StartDetail();
                    if (current.detailStarted)
                        Debug.Log($"Packs: the player travels to {current.siteName}, which the start built behind the planetary view; its trees and plants download now.");
                }
                return current;
            }
            // The map is copied first because Forget removes entries during the loop.
            foreach (var (other, leaving) in running.ToList())
            {
                // Only travels that are open and still fetching detail stop; one still fetching
                // its open-time packs continues.
                if (other != siteId && leaving.Opened && !leaving.Done)
                {
                    Debug.Log($"Packs: {leaving.siteName}'s detail stops; the player travels to {siteName ?? siteId}.");
                    Forget(other);
                }
            }
            var travel = new PackTravel(catalog, siteId, siteName, detail);
            running[siteId] = travel;
            // Run is async void, so Start returns at its first await.
            travel.Run(server);
            return travel;
        }

        /// <summary>The player travels to a site whose detail was left for later: it downloads now.</summary>
        public static void Resume(string siteId)
        {
            if (siteId == null || !running.TryGetValue(siteId, out var t)) return;
            // As in Start, if the site has not opened yet, Run starts the detail after opening
            // because of this raise.
            t.detail.Raise(PackPriority.Next);
            t.StartDetail();
        }

        /// <summary>Whether a travel's open-time download is in flight for the site.</summary>
        public static bool Pending(string siteId) => siteId != null && running.TryGetValue(siteId, out var t) && !t.Opened;

        /// <summary>Whether a travel's download for the site has not ended yet.</summary>
        public static bool DetailPending(string siteId) => siteId != null && running.TryGetValue(siteId, out var t) && !t.Done;

        /// <summary>The progress line of the detail once the site has opened; null in every other moment.</summary>
        public static string DetailLine(string siteId)
        {
            if (siteId == null || !running.TryGetValue(siteId, out var t) || !t.Opened || t.Done) return null;
            var (got, total) = t.detail.Progress;
            (got, total) = (got + t.detailBefore, total + t.detailBefore);
            // With no total yet, or everything received, a plain line is shown.
            if (total <= 0 || got >= total) return "Loading detail";
            return t.detail.Waiting != null
                ? PackDownloads.WaitingLineFor(got, total)
                : "Loading detail" + PackDownloads.LineFor("", got, total).Substring("Downloading ".Length);
        }

        /// <summary>Abandons whatever the download is doing for a site: nobody waits for it any more.</summary>
        public static void Forget(string siteId)
        {
            // A travel that has already finished needs no cancellation.
            if (siteId != null && running.Remove(siteId, out var abandoned) && !abandoned.Done)
                abandoned.cancel.Cancel();
        }

        /// <summary>The world the site's own boot produced, handed to the downloads: the species it names build up the detail.</summary>
        public static void WorldArrived(string siteId, JObject world)
        {
            // Only the first of WorldArrived and WorldFailed takes effect; later calls and unknown
            // sites are ignored.
            if (siteId != null && running.TryGetValue(siteId, out var t)) t.world.TrySetResult(world);
        }

        /// <summary>The site's boot failed: the detail falls back to the site's own species.</summary>
        public static void WorldFailed(string siteId, Exception error)
        {
            if (siteId != null && running.TryGetValue(siteId, out var t)) t.world.TrySetException(error);
        }

        /// <summary>Reads the site's pack host, fetches the packs the site opens with, then starts the detail unless nobody travels there yet.</summary>
        private async void Run(AuthorityConfig server)
        {
            try
            {
                var catalog = downloads.Catalog;
                await ReadPackHost(server);
                // The host is read first because the open-time packs are fetched only after it.
                await downloads.EnsureAsync(PackNeeds.OpenIds(catalog, siteId), PackDownloads.RecompressToLz4, cancel.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation means Forget already took the travel out of running; both flags are
                // set so every wait on it ends.
                Opened = Done = true;
                Finish();
                return;
            }
            catch (Exception error)
            {
                Debug.LogError($"Packs for {siteName}: {error.Message}\n{error}");
                // With Error set, Finish keeps this travel in running, so a later Start for the
                // site returns it with its Error.
                Error = error;
                Opened = Done = true;
                Finish();
                // As a failed detail does, the failure is the player's to hear, with a retry that
                // runs the travel again while it is still the site's.
                Problem?.Invoke(error.Message, () =>
                {
                    if (running.TryGetValue(siteId, out var t) && ReferenceEquals(t, this))
                    {
                        Error = null;
                        Opened = Done = false;
                        Run(server);
                    }
                });
                return;
            }

            Opened = true;
            // At Prefetch priority or lower, only the ground is fetched; the detail waits for
            // Resume or a more urgent Start.
            if (detail.Priority >= PackPriority.Prefetch)
            {
                // Nobody travels there yet: the detail waits for Resume or a new Start.
                Debug.Log($"Packs: {siteName} opens with its ground behind the planetary view; its trees and plants follow when the player travels there.");
                return;
            }
            Debug.Log(CoverWaitsForPlants
                ? $"Packs: {siteName}'s ground is on the device; the travel cover waits for its trees and plants."
                : $"Packs: {siteName} opens with its ground; its trees and plants follow (far first).");
            StartDetail();
        }

        /// <summary>Whether the cover waits for the site's detail: on, and the detail neither done nor failed.</summary>
        public static bool DetailWaits(string siteId)
            => CoverWaitsForPlants && siteId != null && running.TryGetValue(siteId, out var t) && !t.Done && !t.detailFailed;

        /// <summary>Whether the cover waits for the detail, and the detail for the site's world.</summary>
        public static bool WaitsForWorld(string siteId) => DetailWaits(siteId) && running[siteId].awaitingWorld;

        /// <summary>The bytes received and expected for a site's travel, the detail included once it has started.</summary>
        public static (long, long) Bytes(string siteId)
        {
            if (siteId == null || !running.TryGetValue(siteId, out var t)) return (0, 0);
            var (got, total) = t.downloads.Progress;
            if (!t.detailStarted) return (got, total);
            var (detailGot, detailTotal) = t.detail.Progress;
            return (got + detailGot + t.detailBefore, total + detailTotal + t.detailBefore);
        }

        /// <summary>The bytes a site's travel has received, zero with no travel.</summary>
        public static long ReceivedFor(string siteId)
        {
            if (siteId == null || !running.TryGetValue(siteId, out var t)) return 0;
            return t.Received;
        }

        /// <summary>The cover's line while it waits for the detail; null when it does not wait.</summary>
        public static string CoverLine(string siteId)
        {
            if (!DetailWaits(siteId)) return null;
            var t = running[siteId];
            var (got, total) = t.detail.Progress;
            (got, total) = (got + t.detailBefore, total + t.detailBefore);
            if (total <= 0 || got >= total) return "Downloading the trees and plants";
            return t.detail.Waiting != null
                ? PackDownloads.WaitingLineFor(got, total)
                : PackDownloads.LineFor("the trees and plants", got, total);
        }

        private void StartDetail()
        {
            // Only one detail run per travel, and only after a clean open.
            if (!Opened || Done || detailStarted || Error != null) return;
            detailStarted = true;
            _ = RunDetail();
        }

        private async Task RunDetail()
        {
            try
            {
                var catalog = detail.Catalog;
                // First round: the tiers remembered from the last visit, which is an empty map on
                // a first visit.
                await detail.EnsureAsync(PackNeeds.PackIds(catalog, siteId, PackPrefetch.Remembered(siteId)), PackDownloads.RecompressToLz4, cancel.Token);
                detailBefore += detail.Progress.Item2;
                // The world the site's own boot built names its species: the rest of the detail comes from it.
                JObject first = null;
                try
                {
                    awaitingWorld = true;
                    // The registration turns a Forget into a cancelled world task, so this await
                    // throws OperationCanceledException.
                    using (cancel.Token.Register(() => world.TrySetCanceled()))
                        first = await world.Task;
                }
                catch (Exception error) when (!(error is OperationCanceledException))
                {
                    Debug.LogWarning($"Packs for {siteName}: no world names its species ({error.Message}); the site's own species only.");
                }
                finally
                {
                    awaitingWorld = false;
                }
                var needs = PackNeeds.FromWorld(first);
                // Only a real world overwrites the remembered needs, so a failed boot keeps last
                // time's file.
                if (first != null) PackPrefetch.Remember(siteId, needs);
                await detail.EnsureAsync(PackNeeds.PackIds(catalog, siteId, needs), PackDownloads.RecompressToLz4, cancel.Token);
                // Done is set before Finish, which retires only travels that are Done. Near packs
                // and the next sites follow once the cover no longer waits.
                Done = true;
                Torlavex.LoadProfile.DetailReady();
                Debug.Log($"Packs: every pack of {siteName} that the cover waits for is on the device.");
                Finish();
                NearFetch.AfterLanding(catalog, PackNeeds.NearPackIds(catalog, siteId, needs), siteId, siteName);
                PackPrefetch.AtSite(siteId, first);
            }
            catch (OperationCanceledException)
            {
                Done = true;
                Finish();
            }
            catch (Exception error)
            {
                Debug.LogError($"Packs for {siteName} (after the site opened): {error.Message}\n{error}");
                // After Forget, or with no Problem handler, a failed detail simply ends the
                // travel.
                if (cancel.IsCancellationRequested || Problem == null)
                {
                    Done = true;
                    Finish();
                    return;
                }
                // The site opened before this; the detail failing is the player's to hear, with a retry.
                detailFailed = true;
                Problem(error.Message, () =>
                {
                    // A retry after Forget is ignored; otherwise both rounds run again.
                    if (!cancel.IsCancellationRequested)
                    {
                        detailFailed = false;
                        _ = RunDetail();
                    }
                });
            }
        }

        private void Finish()
        {
            // This travel retires here, unless another has taken its place.
            if (running.TryGetValue(siteId, out var t) && ReferenceEquals(t, this) && Done && Opened && Error == null)
                running.Remove(siteId);
        }

        /// <summary>Asks the site's server where its packs are, trying again a few times on errors that are not fatal.</summary>
        private async Task ReadPackHost(AuthorityConfig source)
        {
            // A separate client for this site, whose token is not kept and which reports no health
            // notices.
            var client = new AuthorityClient(new AuthorityConfig { BaseUrl = source.BaseUrl, SiteId = siteId, PersistToken = false, ReportHealthNotices = false }, null);
            int attempt = 1;
            while (true)
            {
                try
                {
                    await client.ReadPackHostAsync(cancel.Token);
                    break;
                }
                catch (AuthorityException error) when (!error.Fatal && attempt < 4)
                {
                    Debug.LogWarning($"Packs for {siteName}: cannot ask {source.BaseUrl} where the packs are ({error.Message}); trying again.");
                    await Awaitable.WaitForSecondsAsync(attempt * 2, cancel.Token);
                }
                // Reached only after a failed attempt; break skips it.
                attempt++;
            }
        }
    }
}
