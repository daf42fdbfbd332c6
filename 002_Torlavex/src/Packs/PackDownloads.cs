/*
 * Works out which content bundles the wanted packs still lack, hands each one to a shared priority
 * queue as its own job, and waits for all of them, rethrowing the first failure only after every
 * job has settled. Each queue job runs Download, which fetches the wire file beside the final path
 * and then gunzips and hash-checks it, recompresses it, or moves it into place. The jobs and seen
 * dictionaries, guarded by locking jobs, are shared between the Get loops and the Progress,
 * Received and Waiting readers polled by a downloads panel. Static helpers build the panel's lines
 * and labels and rank bundles into download order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Torlavex.Packs
{
    /// <summary>
    /// Fetches pack bundles onto the device, in the background, into the cache folder.
    /// <see cref="Missing"/> says which bundles the wanted packs need that the cache does not
    /// have, <see cref="EnsureAsync"/> takes them down through the shared queue
    /// (<see cref="PackQueue"/>), and <see cref="Arrived"/> counts the bundles that have landed.
    /// A bundle is verified and unpacked or recompressed beside its final file before it is
    /// renamed, so only a finished file ever carries the cache name.
    /// </summary>
    public sealed class PackDownloads
    {
        /// <summary>How many bundles have arrived, across every instance.</summary>
        public static int Arrived => Volatile.Read(ref arrived);

        /// <summary>The bundle whose download started last, or null once
        /// <see cref="EnsureAsync"/> is done.</summary>
        public string Current => current;

        /// <summary>
        /// The catalog that the bundles, their hashes, sizes and URLs are read from; the
        /// constructor makes sure it is never null.
        /// </summary>
        public readonly PackCatalog Catalog;

        // Where the requests go. Read each time a download starts.
        private readonly Func<IReadOnlyList<string>> hosts;
        /// <summary>
        /// Root of the cache; bundles live in its "bundles" subfolder, each named by its sha256.
        /// </summary>
        private readonly string folder;

        /// <summary>Makes the fetcher each download runs on.</summary>
        private readonly Func<PackFetcher> newFetcher;

        // Whether this instance's fetchers give up without progress: a download that failed
        // on a queue job with fewer retries is then tried again with this one's (see Get).
        private readonly bool persistent;

        // The queue's job for each bundle wanted, by name.
        private readonly Dictionary<string, PackQueue.Job> jobs = new Dictionary<string, PackQueue.Job>(StringComparer.Ordinal);
        /// <summary>
        /// total holds the download bytes of the bundles EnsureAsync found missing, finishedBytes
        /// the sum for those that have arrived, and received the running count Observe adds to; all
        /// go through Interlocked because Get's continuations and the panel's readers can run on
        /// different threads.
        /// </summary>
        private long total, finishedBytes, received;
        // The bytes each job had counted at the last read, so Received counts each byte once.
        private readonly Dictionary<PackQueue.Job, long> seen = new Dictionary<PackQueue.Job, long>();
        // The bundle whose download started last, for the downloads panel.
        private string current;
        // Bundles that have arrived, across every instance.
        private static int arrived;

        /// <summary>How soon this download is wanted (<see cref="PackQueue"/>).</summary>
        public PackPriority Priority { get; private set; }

        /// <summary>Draws the download forward: a priority ahead of the current one is
        /// passed on to the queue (<see cref="PackQueue.Raise"/>); any other is ignored.</summary>
        public void Raise(PackPriority priority)
        {
            // Lower enum values rank ahead, since Priority only ever moves downward here; an equal
            // or later priority returns without touching the queue.
            if (priority >= Priority) return;
            Priority = priority;
            // The queue is told with this instance, the same owner that Get passes to
            // PackQueue.Want.
            PackQueue.Raise(this, priority);
        }

        public PackDownloads(PackCatalog catalog,
            Func<IReadOnlyList<string>> hosts = null, string folder = null,
            Func<PackFetcher> fetcher = null, PackPriority priority = PackPriority.Travel)
        {
            Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            // Defaults: the hosts come from PackHosts for this catalog on every call, the folder
            // from PackCache for the catalog's platform, and fetchers are built with a null
            // argument.
            this.hosts = hosts ?? (() => PackHosts.For(catalog));
            this.folder = folder ?? PackCache.Folder(catalog.platform);
            this.newFetcher = fetcher ?? (() => new PackFetcher(null));
            Priority = priority;

            // A throwaway fetcher is made and disposed only to learn whether this factory's
            // fetchers set GiveUpWithoutProgress; the answer fixes persistent for the instance's
            // lifetime.
            using (var probe = newFetcher())
                persistent = probe.GiveUpWithoutProgress != null;
        }

        /// <summary>What has come and what it will come to: the finished bundles' bytes
        /// plus what the running jobs have counted so far, never more than the total.</summary>
        public (long done, long total) Progress
        {
            get
            {
                // Each running job counts at most its own Bytes, and the sum is clamped to total
                // as well: with a total of 100 MB, 40 MB finished and jobs at 35 and 30 MB, done
                // is min(100, 105) = 100.
                long flying = 0;
                lock (jobs)
                    foreach (var job in jobs.Values)
                        flying += Math.Min(Interlocked.Read(ref job.Done), job.Bytes);
                long finish = Interlocked.Read(ref total);
                return (Math.Min(finish, Interlocked.Read(ref finishedBytes) + flying), finish);
            }
        }

        /// <summary>Every byte this instance's jobs have received: on each read, what the
        /// running jobs have counted since they were last read is added once.</summary>
        public long Received
        {
            get
            {
                // Reading Received folds in every running job's new bytes; Get also calls Observe
                // once a job succeeds, so its last bytes are counted before the job is removed.
                lock (jobs) foreach (var job in jobs.Values) Observe(job);
                return Interlocked.Read(ref received);
            }
        }

        /// <summary>Counts what a job has received since it was last read, under
        /// <see cref="jobs"/>; a count that has not grown past the last one is left as it is.</summary>
        private void Observe(PackQueue.Job job)
        {
            long done = Interlocked.Read(ref job.Done);
            // The first sighting of a job only records a baseline and adds nothing; Get seeds this
            // baseline when it registers the job, so bytes the job had counted before this
            // instance wanted it are never counted here. A job first seen at 5 MB and later read
            // at 8 MB adds 3 MB.
            if (!seen.TryGetValue(job, out long read)) { seen[job] = done; return; }
            // A count that went backwards keeps the old baseline, so those bytes are counted again
            // only once the job passes its earlier high mark.
            if (done > read) { Interlocked.Add(ref received, done - read); seen[job] = done; }
        }

        /// <summary>A line for a download's panel: what this download is fetching and
        /// its share, or null when nothing of it is outstanding.</summary>
        public string Line(string what)
        {
            var (done, total) = Progress;
            // Returns null when the total is zero, as when nothing was missing or EnsureAsync has
            // not run yet, and once every byte has arrived.
            if (total <= 0 || done >= total) return null;
            // The waiting line instead, when one of the jobs says it is waiting.
            return Waiting == null ? LineFor(what, done, total) : WaitingLineFor(done, total);
        }

        /// <summary>The line of a download that is waiting for the network, with the same
        /// progress as <see cref="LineFor"/> after the words.</summary>
        public static string WaitingLineFor(long done, long total) =>
            "Waiting for the network" + LineFor("", done, total).Substring("Downloading ".Length);

        /// <summary>What the first waiting job says it is waiting for, or null when none
        /// is waiting.</summary>
        public string Waiting
        {
            get
            {
                // Among several waiting jobs, the first non-null message in the dictionary's
                // enumeration order wins.
                lock (jobs)
                    return jobs.Values.Select(j => j.Waiting).FirstOrDefault(w => w != null);
            }
        }

        public static string LineFor(string what, long done, long total)
        {
            // Example: a 300 MB total gives a step of round(300 / 50) = 6, and 100 MB done shows
            // as floor(100 / 6) × 6 = 96, so the line reads "96 of 300 MB"; totals under about 75
            // MB step by 1 MB.
            double mb = total / 1048576d;
            // Rounded down to steps of about a fiftieth of the total, at least 1 MB, so the
            // figure does not change with every read.
            double step = Math.Max(1, Math.Round(mb / 50));
            double shown = Math.Floor(done / 1048576d / step) * step;
            // WaitingLineFor cuts the leading "Downloading " from a line with an empty what,
            // leaving " · 96 of 300 MB" behind its own words, so this prefix and the text after it
            // must stay in this shape.
            return $"Downloading {what} · {shown:F0} of {mb:F0} MB";
        }

        public string BundlePath(PackCatalog.Bundle bundle)
        {
            // The file is named by the content hash alone, so bundles sharing a sha256 share a
            // file, and Missing counts any file at this path as present without reading it.
            return System.IO.Path.Combine(folder, "bundles", bundle.sha256 + ".bundle");
        }

        /// <summary>Every bundle the given packs and their dependencies need that the
        /// cache does not have — <see cref="EnsureAsync"/> takes exactly these down.</summary>
        public List<PackCatalog.Bundle> Missing(IEnumerable<string> packIds) =>
            Catalog.BundlesFor(packIds.SelectMany(Catalog.WithDependencies).GroupBy(p => p.id)
                       .Select(g => g.First()).ToList())
                   .Where(b => !File.Exists(BundlePath(b))).ToList();

        /// <summary>Downloads what is missing, in the background; throws on the first
        /// failure once the others are done. Each download verifies itself, is written
        /// next to the final file and recompressed to LZ4 before it is renamed, so a
        /// partial or untranscoded bundle never carries the cache name. When
        /// <paramref name="recompress"/> is null the host's bytes are the file.</summary>
        public async Task EnsureAsync(IEnumerable<string> packIds,
            Func<string, string, Task> recompress, CancellationToken cancel = default)
        {
            // Materialised because the ids are enumerated twice, once by Missing and once for the
            // hit counting.
            var ids = packIds.ToList();
            // The missing bundles are put in download order before any is wanted, so project
            // bundles enter the queue first.
            var missing = FarFirst(Missing(ids));
            // The bundles already in the cache are counted as hits.
            if (Priority < PackPriority.Render)
                foreach (var bundle in Catalog.BundlesFor(
                         ids.SelectMany(Catalog.WithDependencies).GroupBy(p => p.id)
                            .Select(g => g.First())).Except(missing))
                    PackStats.Hit(bundle.name);
            // total is reset to this call's missing bytes and finishedBytes to zero, so a second
            // EnsureAsync on the same instance starts its progress afresh; received keeps growing
            // across calls.
            Interlocked.Exchange(ref total, missing.Sum(b => b.DownloadBytes));
            Interlocked.Exchange(ref finishedBytes, 0);
            // Every missing bundle is its own want in the queue (PackQueue). One failure
            // does not take the others down: the first is rethrown once all are done.
            var wanted = missing.Select(bundle => Get(bundle, recompress, cancel)).ToList();
            // Every task is awaited in order even after one fails, so all downloads settle before
            // the first error is rethrown; a cancellation while cancel is set is rethrown at once
            // without awaiting the remaining tasks.
            Exception first = null;
            foreach (var task in wanted)
                try { await task; }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
                catch (Exception error) { first ??= error; }
            // Cleared on success and failure alike, before any rethrow, so the panel stops naming
            // a bundle.
            current = null;
            // ExceptionDispatchInfo rethrows the first failure with its original stack trace.
            if (first != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(first).Throw();
        }

        /// <summary>Wants <paramref name="bundle"/> from the queue and waits for it. A job
        /// the queue ran with fewer retries than this instance allows is wanted once more
        /// when it fails.</summary>
        private async Task Get(PackCatalog.Bundle bundle,
            Func<string, string, Task> recompress, CancellationToken cancel)
        {
            string path = BundlePath(bundle);
            // The loop runs at most twice: the only catch that lets it continue matches on attempt
            // 0, and every other outcome returns or throws.
            for (int attempt = 0; ; attempt++)
            {
                var job = PackQueue.Want(path, Label(bundle.name), bundle.name, bundle.DownloadBytes,
                    Priority, this, persistent,
                    (stop, progress, waitingFor) => Download(bundle, recompress, stop, progress, waitingFor),
                    true);
                lock (jobs)
                {
                    // A retry's job replaces the earlier one under the same name, so Progress and
                    // Waiting see only the current attempt.
                    jobs[bundle.name] = job;
                    if (!seen.ContainsKey(job)) seen[job] = Interlocked.Read(ref job.Done);
                }
                try
                {
                    // RunContinuationsAsynchronously keeps the cancel callback from running this
                    // method's continuation inline on the thread that cancels.
                    var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    using (cancel.Register(() => cancelled.TrySetCanceled()))
                    {
                        // A cancelled want lets go of the job rather than waiting it out.
                        if (await Task.WhenAny(job.Task, cancelled.Task) != job.Task)
                        {
                            // The queue is told this want is withdrawn;
                            // ThrowIfCancellationRequested then throws OperationCanceledException,
                            // which the retry filter excludes, so it leaves the method after the
                            // finally runs.
                            PackQueue.Release(job, this);
                            cancel.ThrowIfCancellationRequested();
                        }
                    }
                    // Awaits the job itself to surface its exception here, since WhenAny completes
                    // without throwing.
                    await job.Task;
                    lock (jobs) Observe(job);
                    // Adds the bundle's listed size rather than the bytes counted, and does so
                    // before the finally removes the job, so Progress reaches the total and never
                    // dips between the two steps.
                    Interlocked.Add(ref finishedBytes, bundle.DownloadBytes);
                    Interlocked.Increment(ref arrived);
                    return;
                }
                catch (Exception error) when (!(error is OperationCanceledException)
                                              && attempt == 0 && persistent && !job.Persistent)
                {
                    // Reached only on the first attempt of a persistent instance whose job came
                    // from a non-persistent want; the loop then wants the bundle again, now with
                    // persistent set.
                    Debug.LogWarning("Packs: " + Label(bundle.name) + ": a download with fewer retries failed ("
                                     + error.Message + "); trying again with this one's.");
                }
                finally
                {
                    // Runs on every exit, the retry path included, so the next attempt registers a
                    // fresh job and baseline.
                    lock (jobs)
                    {
                        jobs.Remove(bundle.name);
                        seen.Remove(job);
                    }
                }
            }
        }

        /// <summary>Fetches one bundle for the queue: downloads it beside its final file,
        /// then unpacks or recompresses it into place. Returns the host it came from.</summary>
        private async Task<string> Download(PackCatalog.Bundle bundle,
            Func<string, string, Task> recompress, CancellationToken stop,
            Action<long> progress, Action<string> waitingFor)
        {
            // The download lands beside the final file and is recompressed to LZ4
            // before it is renamed, so neither a partial download nor an uncompressed
            // one ever carries the cache name.
            string final = BundlePath(bundle);
            bool gzip = bundle.transport == "gzip";
            // Example: a gzip transport lands as "<sha256>.bundle.gz", an LZMA bundle as
            // "<sha256>.lzma" beside it, and anything else straight at the final path, with no
            // step after the fetch.
            string downloaded = gzip ? final + ".gz"
                                     : bundle.compression == "lzma" ? Path.Combine(folder, "bundles", bundle.sha256 + ".lzma")
                                                                    : final;
            string label = Label(bundle.name);
            // Overwritten by each download that starts, so with several running it names only the
            // latest.
            current = bundle.name;

            var request = new PackFetcher.Request
            {
                Label = label,
                RelativeUrl = Catalog.BundleUrl(bundle),
                // The gzip copy is a different wire file hashed by transportSha256.
                Sha256 = gzip ? bundle.transportSha256 : bundle.sha256,
                Bytes = bundle.DownloadBytes, Destination = downloaded,
            };

            using var fetcher = newFetcher();
            // The highest byte count reported so far; -1 until the first progress call.
            long last = -1;
            fetcher.Retrying = (attempt, wait) =>
            {
                // The attempt's problem goes to the queue's waitingFor, which is what Waiting
                // later reports.
                waitingFor(attempt.Problem);
                // The next attempt goes on from what is on the device.
                if (attempt.BytesOnDevice < last) last = attempt.BytesOnDevice;
                Debug.LogWarning($"Packs: {label}: {attempt}; trying again in {wait.TotalSeconds:0.#} s.");
            };

            string host = await fetcher.FetchAsync(request, hosts(),
                bytes =>
                {
                    // Bytes past the last count mean the download is moving again.
                    if (last >= 0 && bytes > last) waitingFor(null);
                    if (bytes > last) last = bytes;
                    progress(bytes);
                },
                stop);
            // Any waiting message is cleared once the fetch succeeds, even if no byte count passed
            // last.
            waitingFor(null);

            try
            {
                // Gunzip runs on the thread pool because decompressing and hashing are blocking
                // file work.
                if (gzip) await Task.Run(() => Gunzip(downloaded, final, bundle, label));
                else if (downloaded != final)
                {
                    if (recompress == null) File.Move(downloaded, final);
                    else
                    {
                        // The recompressed copy is written beside the final file; the old final is
                        // removed just before the rename, and the downloaded LZMA file only after
                        // the new file is in place.
                        string temporary = final + ".lz4";
                        await recompress(downloaded, temporary);
                        if (File.Exists(final)) File.Delete(final);
                        File.Move(temporary, final);
                        File.Delete(downloaded);
                    }
                }
            }
            catch (Exception error) when (error is not PackException and not OperationCanceledException)
            {
                // The download was verified, but the bytes did not become the file
                // (unpacking, transcoding): reported as a pack failure, with a word on
                // storage when the device is low on space.
                throw new PackException(label,
                    "The app could not unpack it: " + error.Message + PackFetcher.LowSpace(final, bundle.bytes * 2),
                    Array.Empty<PackException.Attempt>(), bundle.DownloadBytes,
                    File.Exists(downloaded) ? new FileInfo(downloaded).Length : 0);
            }

            // The host FetchAsync reports becomes the result of the queue's job.
            return host;
        }

        /// <summary>The same bundles in download order (<see cref="DownloadOrder"/>),
        /// bundles of the same rank kept in the order given.</summary>
        public static List<PackCatalog.Bundle> FarFirst(List<PackCatalog.Bundle> bundles) =>
            bundles.Select((b, i) => (b, i)).OrderBy(x => PackDownloads.DownloadOrder(x.b.name)).ThenBy(x => x.i)
                   .Select(x => x.b).ToList();

        /// <summary>Unpacks a downloaded gzip bundle and checks the unpacked bytes —
        /// the hash the catalog lists for the final file — before they become the file,
        /// so a file can only appear under a name whose content was verified.</summary>
        private static void Gunzip(string gz, string final, PackCatalog.Bundle bundle, string label)
        {
            // The unpacked bytes go to a separate file beside the final one until their hash has
            // been checked.
            string unpacking = final + ".unpacking";
            try
            {
                using (var input = File.OpenRead(gz))
                using (var gunzip = new GZipStream(input, CompressionMode.Decompress))
                using (var output = new FileStream(unpacking, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    gunzip.CopyTo(output, 65536);
            }
            catch (Exception error)
            {
                // A partly unpacked file is removed so no half-written copy is left behind.
                if (File.Exists(unpacking)) File.Delete(unpacking);
                // The gzip is dropped so the next try downloads it afresh, unless the
                // device is low on space: then the failure is a room problem and the
                // file is kept.
                if (File.Exists(gz) && PackFetcher.LowSpace(final, bundle.bytes) == "") File.Delete(gz);
                Debug.LogWarning($"Packs: {label}: unpacking failed ({error.GetType().Name}: {error.Message}).");
                // Rethrows the original error; Download's catch then wraps it in a PackException
                // carrying the bundle's label.
                throw;
            }

            // Compared without regard to case so that upper- and lower-case hex digests match;
            // both hashes need at least 12 characters for the message.
            string actual = PackFetcher.Sha256Of(unpacking);
            if (!string.Equals(actual, bundle.sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Both the unpacked copy and the gzip are removed, so nothing of this download is
                // reused.
                File.Delete(unpacking);
                File.Delete(gz);
                throw new PackException(label,
                    $"The unpacked file has SHA-256 {actual.Substring(0, 12)}…, expected {bundle.sha256.Substring(0, 12)}… " +
                    "The download starts again on the next try.",
                    Array.Empty<PackException.Attempt>(), bundle.DownloadBytes, 0);
            }

            // An existing final file is replaced, and the gzip is deleted only after the verified
            // file has its name.
            if (File.Exists(final)) File.Delete(final);
            File.Move(unpacking, final);
            File.Delete(gz);
        }

        public static string Label(string bundle)
        {
            // Example: "species-oak" becomes "Species: oak"; a name with none of these prefixes
            // becomes "Pack: " plus the whole name.
            if (bundle.StartsWith("species-", StringComparison.Ordinal)) return "Species: " + bundle.Substring("species-".Length);
            if (bundle.StartsWith("project-", StringComparison.Ordinal)) return "Project: " + bundle.Substring("project-".Length);
            if (bundle.StartsWith("trees-", StringComparison.Ordinal)) return "Trees: " + bundle.Substring("trees-".Length);
            if (bundle.StartsWith("region-", StringComparison.Ordinal)) return "Region: " + bundle.Substring("region-".Length);
            return "Pack: " + bundle;
        }

        /// <summary>Transcodes an LZMA bundle to LZ4 through Unity's own recompression. A
        /// failure is turned into an IOException, so it is handled like any other failed
        /// bundle.</summary>
        public static Task RecompressToLz4(string input, string output)
        {
            // The task finishes only from Unity's completed callback, with true on success or with
            // an IOException carrying Unity's result code and text.
            var done = new TaskCompletionSource<bool>();
            var operation = AssetBundle.RecompressAssetBundleAsync(input, output, BuildCompression.LZ4Runtime,
                0, UnityEngine.ThreadPriority.Low);
            operation.completed += _ =>
            {
                if (operation.success)
                {
                    done.TrySetResult(true);
                    return;
                }
                done.TrySetException(new IOException(
                    $"Cannot unpack the pack file {Path.GetFileName(input)}: {operation.result} ({operation.humanReadableResult}). " +
                    "Free some space on this device, or remove the game's downloaded data in Settings, then try again."));
            };
            return done.Task;
        }

        /// <summary>The download order of a bundle by its name: project bundles first, then
        /// trees and textures, then regions, then the -s01 to -s4 levels, all else last.</summary>
        internal static int DownloadOrder(string name)
        {
            // Tests run in order, so the first match wins: "region-x-s2" ranks 2, not 4, and
            // "x-s1" matches none and ranks 7.
            if (name.StartsWith("project-", StringComparison.Ordinal)) return 0;
            if (name.StartsWith("trees-", StringComparison.Ordinal) || name.EndsWith("-textures", StringComparison.Ordinal)) return 1;
            if (name.StartsWith("region-", StringComparison.Ordinal)) return 2;
            if (name.EndsWith("-s01", StringComparison.Ordinal)) return 3;
            if (name.EndsWith("-s2", StringComparison.Ordinal)) return 4;
            if (name.EndsWith("-s3", StringComparison.Ordinal)) return 5;
            if (name.EndsWith("-s4", StringComparison.Ordinal)) return 6;
            return 7;
        }
    }
}
