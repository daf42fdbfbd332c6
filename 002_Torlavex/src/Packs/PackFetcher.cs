/*
 * Fetches one pack file over HTTP into a .part file beside its destination, resuming from the
 * partial's length with a Range request, and renames it to the destination only after its SHA-256
 * matches the catalog's. FetchAsync checks the request, then either gives each host a fixed number
 * of attempts with doubling pauses, or, when GiveUpWithoutProgress is set, hands off to
 * FetchWhileProgressAsync, which rotates through hosts until no new bytes have arrived for that
 * long. Both loops call TryOnce, which times and logs one attempt, and TryOnceTimed, which sends
 * the request, reads the body under a per-read stall watchdog and calls Finish. A failed attempt
 * comes back as a PackException.Attempt value; only cancellation, bad arguments and the final
 * report from Failed are thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Torlavex.Packs
{
    /// <summary>
    /// Downloads a pack file: hosts are tried in the order given, with a pause that grows; a file that
    /// stops short is asked for from where it stopped the next time rather than from the start, and the
    /// finished file gets its own name only when its SHA-256 is right.
    /// </summary>
    public sealed class PackFetcher : IDisposable
    {
        /// <summary>
        /// One catalog entry; Bytes and Sha256 are the only checks the content must pass.
        /// </summary>
        public sealed class Request
        {
            public string Label;
            public string RelativeUrl;
            public string Sha256;
            /// <summary>
            /// Expected length: an existing destination of this length counts as done, a longer
            /// partial is deleted, and a body that would pass it ends the attempt.
            /// </summary>
            public long Bytes;
            /// <summary>Where the finished file goes, beside which the same name with .part keeps the loaded bytes.</summary>
            public string Destination;
        }

        private readonly HttpClient client;
        /// <summary>
        /// Set to true in the constructor in every case, so Dispose always disposes the client.
        /// </summary>
        private readonly bool ownsClient;

        /// <summary>
        /// Restarted before every body read; it is also the limit for the response headers, unless
        /// the shorter LAN limit applies.
        /// </summary>
        public TimeSpan StallTimeout = TimeSpan.FromSeconds(30);
        /// <summary>When set, the hosts are tried in turn until no data has arrived for this long.</summary>
        public TimeSpan? GiveUpWithoutProgress;
        /// <summary>
        /// Raised only by the progress-based loop, with the failed attempt and the pause about to
        /// be taken.
        /// </summary>
        public Action<PackException.Attempt, TimeSpan> Retrying;
        /// <summary>
        /// Used only by the fixed loop; with 3 attempts and a RetryDelay of 1 s, the pauses on one
        /// host are 1 s and then 2 s.
        /// </summary>
        public int AttemptsPerHost = 3;
        public TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Caps the pause only in the progress-based loop.
        /// </summary>
        public TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);

        /// <summary>Spreads the pauses between tries; shared by every fetch, so it is locked when used.</summary>
        private static readonly Random Jitter = new Random();
        /// <summary>Time on the fetcher's own clock, so a stall is measured from the same clock every attempt uses.</summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>How many failed attempts a fetch that waits for progress keeps for its report.</summary>
        private const int AttemptsKept = 12;

        /// <summary>
        /// Used by Failed when no attempt was made and no summary was given, for example when every
        /// host was skipped.
        /// </summary>
        internal const string NoServerAnswered = "No download server answered. Check the network, then start the app again.";

        public PackFetcher(HttpMessageHandler handler = null)
        {
            // Passing false means disposing the client leaves a handler from the caller
            // undisposed.
            client = handler != null ? new HttpClient(handler, false) : new HttpClient();
            // A cap on the whole body would cut a long transfer off although it is still arriving; the stall
            // watchdog is what ends an unresponsive one.
            client.Timeout = Timeout.InfiniteTimeSpan;
            ownsClient = true;
        }

        public void Dispose()
        {
            if (ownsClient) client.Dispose();
        }

        /// <summary>
        /// "pack.bin" gives "pack.bin.part"; this is the only place the partial's name is formed.
        /// </summary>
        public static string PartPath(string destination) => destination + ".part";

        /// <summary>
        /// Downloads the file and returns the host that served it, or returns null when the file is
        /// already there with the catalog's length.
        /// </summary>
        public async Task<string> FetchAsync(Request request,
                                             IReadOnlyList<string> hosts,
                                             Action<long> progress = null,
                                             CancellationToken cancel = default)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrEmpty(request.Destination))
                throw new ArgumentException("The pack file has no destination path.");
            // A SHA-256 in hex is 64 characters; any other length is rejected before the network
            // is touched.
            if (string.IsNullOrEmpty(request.Sha256) || request.Sha256.Length != 64)
                throw new ArgumentException(request.Label + ": the catalog gives no SHA-256.");

            // The existing file is accepted on its length alone, without hashing; returning null
            // instead of a host tells the caller nothing was downloaded.
            if (File.Exists(request.Destination) && new FileInfo(request.Destination).Length == request.Bytes)
            {
                progress?.Invoke(request.Bytes);
                return null;
            }
            // Hosts are checked only after the shortcut, so a finished file needs no host.
            if (hosts == null || hosts.Count == 0)
                throw new PackException(request.Label,
                    "No pack host is configured, so the app cannot download it. Start the app with -packHost URL, or use a build whose catalog names a host.",
                    Array.Empty<PackException.Attempt>(), request.Bytes, 0);

            // GetDirectoryName gives null for a root path, hence the "." fallback.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.Destination)) ?? ".");
            var part = PartPath(request.Destination);
            var attempts = new List<PackException.Attempt>();

            if (GiveUpWithoutProgress is TimeSpan giveUp)
                return await FetchWhileProgressAsync(request, hosts, part, attempts, giveUp, progress, cancel).ConfigureAwait(false);

            // A LAN host that gave no answer earlier in this session is skipped and named in the report.
            var skipped = new List<string>();
            foreach (var host in hosts)
            {
                if (LanHosts.IsSilent(host))
                {
                    skipped.Add(host);
                    continue;
                }
                // Attempt k waits RetryDelay × 2^(k−2) first: with 1 s, attempt 2 waits 1 s and
                // attempt 3 waits 2 s. The delay throws if the caller cancels.
                for (var attempt = 1; attempt <= AttemptsPerHost; attempt++)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (attempt > 1)
                        await Task.Delay(TimeSpan.FromMilliseconds(
                            RetryDelay.TotalMilliseconds * Math.Pow(2, attempt - 2)), cancel).ConfigureAwait(false);

                    var url = Combine(host, request.RelativeUrl);
                    // Null means the file was verified and moved to its destination.
                    var fault = await TryOnce(request, url, part, progress, cancel).ConfigureAwait(false);
                    if (fault == null)
                        return Served(request, host, attempts);
                    attempts.Add(fault);

                    // A host that cannot serve this file is given no more attempts, and the loop
                    // moves on to the next host.
                    if (fault.HostCannotServe) break;
                    // Marking the host with LanHosts.Silent makes later fetches skip it as well.
                    if (fault.NoAnswer && LanHosts.IsLan(host))
                    {
                        LanHosts.Silent(host);
                        break;
                    }
                }
            }

            throw Failed(request, null, attempts, part, skipped);
        }

        /// <summary>
        /// Rotates round-robin through the hosts, for as many attempts as it takes, until a try
        /// succeeds, no host is left, or no new bytes have arrived for giveUp.
        /// </summary>
        private async Task<string> FetchWhileProgressAsync(Request request,
                                                           IReadOnlyList<string> hosts,
                                                           string part,
                                                           List<PackException.Attempt> attempts,
                                                           TimeSpan giveUp,
                                                           Action<long> progress,
                                                           CancellationToken cancel)
        {
            var skipped = new List<string>();
            // sticky is the rotation. Hosts already silent at the start go straight into the
            // skipped list.
            var sticky = new List<string>(hosts.Where(host => !LanHosts.IsSilent(host)));
            foreach (var host in hosts)
                if (LanHosts.IsSilent(host)) skipped.Add(host);
            // With no attempts and no summary, Failed reports NoServerAnswered.
            if (sticky.Count == 0)
                throw Failed(request, null, attempts, part, skipped);

            var downloaded = Stopwatch.StartNew();
            // best starts at the partial's length, so resending bytes already on disk is not
            // counted as progress.
            var best = File.Exists(part) ? new FileInfo(part).Length : 0L;
            var lastProgress = downloaded.Elapsed;
            // Progress callback for TryOnce: only a byte count above best moves the high-water
            // mark and restarts the quiet time, so a resumed attempt reporting its starting offset
            // does not. Every count is still passed to the caller.
            Action<long> reset = bytes =>
            {
                if (bytes > Interlocked.Read(ref best))
                {
                    Interlocked.Exchange(ref best, bytes);
                    lastProgress = downloaded.Elapsed;
                }
                progress?.Invoke(bytes);
            };

            // Counts the attempts since mark last rose; it is the exponent of the backoff.
            var stalled = 0;
            var mark = best;
            // Undoing the increment after a host is removed keeps the rotation from skipping one:
            // with [A,B,C] at index 1, removing B gives [A,C], and index 1 on the next pass picks
            // C.
            for (var hostsTried = 0; ; hostsTried++)
            {
                cancel.ThrowIfCancellationRequested();
                var host = sticky[hostsTried % sticky.Count];
                if (LanHosts.IsSilent(host))
                {
                    // Another fetch found this host silent meanwhile, so it is left out.
                    sticky.Remove(host);
                    skipped.Add(host);
                    hostsTried--;
                    if (sticky.Count == 0) break;
                    continue;
                }
                var fault = await TryOnce(request, Combine(host, request.RelativeUrl), part, reset, cancel).ConfigureAwait(false);
                if (fault == null)
                    return Served(request, host, attempts);

                attempts.Add(fault);
                if (attempts.Count > AttemptsKept) attempts.RemoveAt(0);
                if (fault.NoAnswer && LanHosts.IsLan(host))
                {
                    LanHosts.Silent(host);
                    sticky.Remove(host);
                    hostsTried--;
                    if (sticky.Count == 0) break;
                    continue;
                }
                if (fault.HostCannotServe)
                {
                    sticky.Remove(host);
                    if (sticky.Count == 0) break;
                    // Unlike the other removals, the decrement comes after the empty check; the
                    // loop ends either way.
                    hostsTried--;
                    continue;
                }

                // A fault with fewer bytes on the device than best means the partial was deleted
                // (after a 416 or a wrong hash). best and mark drop to that size and the quiet
                // time restarts, so the restarted file is judged from its new size.
                if (fault.BytesOnDevice < Interlocked.Read(ref best))
                {
                    Interlocked.Exchange(ref best, fault.BytesOnDevice);
                    mark = fault.BytesOnDevice;
                    lastProgress = downloaded.Elapsed;
                }
                var onDevice = Interlocked.Read(ref best);
                // If best rose during the attempt, stalled resets before the increment below, so
                // the next pause is back to one RetryDelay.
                if (onDevice > mark)
                {
                    mark = onDevice;
                    stalled = 0;
                }
                // Without progress, stalled runs 1, 2, 3…, giving 1 s, 2 s, 4 s… with a 1 s
                // RetryDelay, capped at MaxRetryDelay. Capping the exponent at 20 keeps Math.Pow
                // finite.
                stalled++;

                var quiet = downloaded.Elapsed - lastProgress;
                // Checked only after a failed attempt, so a transfer that is still running is
                // never cut off by this limit.
                if (quiet >= giveUp)
                    throw Failed(request, $"No data arrived for {quiet.TotalSeconds:F0} s, so the app stopped trying. " +
                        "The download continues where it stopped on the next try.",
                        attempts, part, skipped);

                // Randomised: after an outage every fetch otherwise waits the same.
                var wait = TimeSpan.FromMilliseconds(Math.Min(
                    MaxRetryDelay.TotalMilliseconds,
                    RetryDelay.TotalMilliseconds * Math.Pow(2, Math.Min(stalled - 1, 20))));
                double jitter;
                // The factor lies in [0.5, 1), so the pause falls between half and all of the
                // backoff. The lock is there because System.Random is not thread-safe and this
                // instance is static and shared.
                lock (Jitter) jitter = 0.5 + 0.5 * Jitter.NextDouble();
                // Shortened rather than overshooting: a pause that outlived the limit would be the
                // thing that ended this fetch rather than the limit itself.
                wait = TimeSpan.FromMilliseconds(Math.Min(wait.TotalMilliseconds * jitter,
                                                          (giveUp - quiet).TotalMilliseconds + 1));
                Retrying?.Invoke(fault, wait);
                await Task.Delay(wait, cancel).ConfigureAwait(false);
            }

            // Reached only through a break, once every host has been removed from the rotation.
            throw Failed(request, null, attempts, part, skipped);
        }

        /// <summary>Logs which host served a fetch that had failed attempts before, and returns that host.</summary>
        private static string Served(Request request, string host, List<PackException.Attempt> attempts)
        {
            // Identical attempt descriptions are merged, so three identical stalls log as one
            // entry with "(3 times)". A fetch that succeeded at once logs nothing.
            if (attempts.Count > 0)
                UnityEngine.Debug.Log($"Packs: {request.Label}: served by {HostOf(host)} after " + string.Join("; ",
                    attempts.GroupBy(a => a.ToString()).Select(g => g.Count() > 1 ? $"{g.Key} ({g.Count()} times)" : g.Key)) + ".");
            return host;
        }

        private static PackException Failed(Request request,
                                            string summary,
                                            List<PackException.Attempt> attempts,
                                            string part,
                                            List<string> skipped)
        {
            if (skipped.Count > 0)
                UnityEngine.Debug.Log($"Packs: {request.Label}: skipped " +
                    string.Join(", ", skipped.Select(HostOf)) + ", pack hosts on the local network that gave no answer earlier in this session.");
            if (attempts.Count == 0 && summary == null) summary = NoServerAnswered;
            // Reports the bytes now in the .part file, so the exception shows how far the download
            // got.
            return new PackException(request.Label, summary, attempts, request.Bytes,
                File.Exists(part) ? new FileInfo(part).Length : 0);
        }

        private async Task<PackException.Attempt> TryOnce(Request request,
                                                         string url,
                                                         string part,
                                                         Action<long> progress,
                                                         CancellationToken cancel)
        {
            var timing = new Timing(request.Label, HostOf(url));
            var fault = await TryOnceTimed(request, url, part, progress, timing, cancel).ConfigureAwait(false);
            // A clean download from the first byte logs nothing. AskedFrom stays −1 when a
            // full-length partial goes straight to Finish, so that case logs only on failure.
            if (fault != null || timing.AskedFrom > 0)
                UnityEngine.Debug.Log(timing.Line(request.Bytes, StallTimeout, fault));
            return fault;
        }

        /// <summary>What happened to each clock during one attempt, all on this fetcher's own stopwatch so they compare directly.</summary>
        private sealed class Timing
        {
            /// <summary>
            /// All times are ticks on the shared Clock, and −1 means the event never happened.
            /// </summary>
            public readonly long Began = Clock.Elapsed.Ticks;
            public long AskedFrom = -1;
            public long LastByte = -1;
            public long Fired = -1;
            private long readEnded = -1;
            private string readEnd;
            private bool readLeft, logged;
            private readonly string label, host;

            public Timing(string label, string host)
            {
                this.label = label;
                this.host = host;
            }

            /// <summary>
            /// Written by the read path and read by Line, which can run on another thread.
            /// </summary>
            public void Byte() => Volatile.Write(ref LastByte, Clock.Elapsed.Ticks);

            /// <summary>
            /// CompareExchange against −1 keeps only the first firing time.
            /// </summary>
            public void WatchdogFired() => Interlocked.CompareExchange(ref Fired, Clock.Elapsed.Ticks, -1);

            public void ReadEnded(Task<int> read)
            {
                // Result is read only when the task neither faulted nor was cancelled, so it
                // cannot throw here.
                var how = read.IsFaulted ? "it threw " + read.Exception?.GetBaseException().GetType().Name + ": " + Describe(read.Exception?.GetBaseException())
                        : read.IsCanceled ? "it was cancelled"
                        : $"it returned {read.Result:N0} bytes";
                bool wasLogged;
                lock (this)
                {
                    // The first end recorded wins; a second call returns without logging.
                    if (readEnded >= 0) return;
                    readEnded = Clock.Elapsed.Ticks;
                    readEnd = how;
                    // Reading logged under the same lock as Line means either the attempt's line
                    // includes this end, or this method writes a line of its own, never both.
                    wasLogged = logged;
                }
                // Once the attempt's line is out, the end of a read left behind gets a line of its own.
                if (wasLogged)
                    UnityEngine.Debug.Log($"Packs: {label}: the read that the watchdog left at {At(Volatile.Read(ref Fired))} s on the pack clock (at {host}) ended at {At(readEnded)} s: {how}.");
            }

            /// <summary>Marks the read as left behind by the watchdog, so the attempt's line says a later one follows.</summary>
            public void ReadLeftBehind()
            {
                lock (this) readLeft = true;
            }

            public string Line(long bytes, TimeSpan stallLimit, PackException.Attempt result)
            {
                lock (this)
                {
                    // After this, a late ReadEnded writes its own line instead of changing this
                    // one.
                    logged = true;
                    // −1 means no request was sent, 0 means from the first byte, and more means a
                    // Range from that byte.
                    var asked = AskedFrom < 0 ? "no request" : AskedFrom > 0 ? $"asked from byte {AskedFrom:N0} (a range)" : "asked from the first byte";
                    var ender = readEnded >= 0 ? At(readEnded) + " (" + readEnd + ")" : readLeft ? "not yet (it was left behind; a line follows when it ends)" : "never";
                    var outcome = result == null ? $"complete, {bytes:N0} bytes"
                                : $"{result.Problem}; kept {result.BytesOnDevice:N0} of {bytes:N0} bytes, so the next attempt asks from " +
                                  (result.BytesOnDevice > 0 ? $"byte {result.BytesOnDevice:N0}" : "the first byte");
                    return $"Packs: {label}: attempt at {host}, {asked}, stall limit {stallLimit.TotalSeconds:F0} s. Pack clock (s): began {At(Began)}, " +
                        $"last byte {At(Volatile.Read(ref LastByte))}, watchdog fired {At(Volatile.Read(ref Fired))}, read ended {ender}. {outcome}.";
                }
            }
        }

        /// <summary>
        /// 15,000,000 ticks gives "1.500"; a negative value gives "never".
        /// </summary>
        private static string At(long ticks) => ticks < 0 ? "never" : $"{TimeSpan.FromTicks(ticks).TotalSeconds:F3}";

        /// <summary>
        /// Reads the next chunk, or gives up on it as soon as the watchdog fires, leaving behind a read
        /// that does not respond to its token.
        /// </summary>
        private static async Task<int> ReadOrStall(Stream body, byte[] buffer, CancellationToken token,
                                                   Task watchdogFired, Timing timing)
        {
            var reading = body.ReadAsync(buffer, 0, buffer.Length, token);
            // Returns when the read completes or the watchdog's task completes, whichever comes
            // first.
            await Task.WhenAny(reading, watchdogFired).ConfigureAwait(false);
            // The token is cancelled on a stall or when the caller cancels. The read is then
            // abandoned, even if it has just returned data; those bytes were never written, so the
            // .part length still matches what was saved. The continuation records when the
            // abandoned read finally ends.
            if (token.IsCancellationRequested)
            {
                if (!reading.IsCompleted) timing.ReadLeftBehind();
                reading.ContinueWith(timing.ReadEnded, TaskContinuationOptions.ExecuteSynchronously);
                throw new OperationCanceledException(token);
            }
            try
            {
                var n = await reading.ConfigureAwait(false);
                if (n > 0) timing.Byte();
                return n;
            }
            catch (Exception)
            {
                // A failed read is recorded before it is rethrown, so the attempt's line shows how
                // it ended.
                timing.ReadEnded(reading);
                throw;
            }
        }

        private async Task<PackException.Attempt> TryOnceTimed(Request request,
                                                               string url,
                                                               string part,
                                                               Action<long> progress,
                                                               Timing timing,
                                                               CancellationToken cancel)
        {
            var host = HostOf(url);
            var resume = File.Exists(part) ? new FileInfo(part).Length : 0L;
            // A partial longer than the catalog's length cannot be a prefix of this file.
            if (resume > request.Bytes)
            {
                // More on disk than the catalog says exists: an older partial from a different file.
                File.Delete(part);
                resume = 0;
            }
            // A partial of exactly the full length skips the network and goes straight to the hash
            // check. Requiring Bytes > 0 stops an empty partial of a zero-length entry from taking
            // this path.
            if (resume == request.Bytes && request.Bytes > 0)
                return Finish(request, part, host, resumed: true);
            var resumed = resume > 0;
            timing.AskedFrom = resume;

            // The linked source is cancelled either by the caller or by its own CancelAfter; the
            // catch filters below check cancel to tell the two apart.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // Sends "bytes=resume-", an open-ended range to the end of the file.
            if (resume > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resume, null);
            // Tells the host which ruleset and protocol version the packs are asked for.
            req.Headers.TryAddWithoutValidation("X-Torlavex-Ruleset", "pac-flight-272");
            req.Headers.TryAddWithoutValidation("X-Torlavex-Protocol",
                1.ToString(CultureInfo.InvariantCulture));

            HttpResponseMessage response = null;
            // Continuations run asynchronously, so completing this task inside the cancellation
            // callback does not run the read path on the thread that is cancelling.
            var fired = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Stream body = null;
            // Runs once the linked token is cancelled, whether by the header limit, the stall
            // limit or the caller.
            var settle = attempt.Token.Register(() =>
            {
                timing.WatchdogFired();
                fired.TrySetResult(true);
                // Disposing the body and the response is what ends a read or a call that ignores the token.
                try { Volatile.Read(ref body)?.Dispose(); } catch (Exception) { }
                try { Volatile.Read(ref response)?.Dispose(); } catch (Exception) { }
            });
            try
            {
                // A shorter limit for a LAN host that has not answered yet.
                var limit = LanHosts.IsLan(url) && !LanHosts.HasAnswered(url) && LanHosts.AnswerTimeout < StallTimeout
                    ? LanHosts.AnswerTimeout : StallTimeout;
                // Covers only SendAsync up to the response headers; the body loop sets its own
                // limit before each read.
                attempt.CancelAfter(limit);
                try
                {
                    // HttpCompletionOption.ResponseHeadersRead: the body is read below, under the stall watchdog.
                    var sent = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false);
                    // Published for the registration, which disposes the response.
                    Volatile.Write(ref response, sent);
                }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    return new PackException.Attempt(host, 0, $"no answer within {limit.TotalSeconds:F0} s",
                                                     resume, transferStarted: false, noAnswer: true);
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    // A cancellation by the caller takes priority over reporting the fault.
                    cancel.ThrowIfCancellationRequested();
                    // Any other send failure also counts as no answer. If the timer had already
                    // fired, the exception probably came from the watchdog disposing the request,
                    // so the message names the time limit instead.
                    return new PackException.Attempt(host, 0,
                        attempt.IsCancellationRequested ? $"no answer within {limit.TotalSeconds:F0} s" : Describe(e),
                        resume, transferStarted: false, noAnswer: true);
                }

                // Reached only once response headers have arrived.
                LanHosts.Answered(url);

                using (response)
                {
                    int status = (int)response.StatusCode;
                    // A 206 to a request that sent no Range does not match here and fails in the
                    // last branch.
                    if (status == 206 && resume > 0)
                    {
                        // A range answer that does not start where it was asked to deletes the partial, so the
                        // next attempt starts again from byte 0 without a Range.
                        resumed = response.Content.Headers.ContentRange?.From == resume;
                        if (!resumed)
                        {
                            File.Delete(part);
                            return new PackException.Attempt(host, status,
                                $"the host answered HTTP 206 with a range not starting at byte {resume:N0}; starting again", 0, transferStarted: false);
                        }
                    }
                    else if (status == 200)
                    {
                        // A host that ignores a Range answers the whole file; write that instead, from byte 0,
                        // unless the length is not the one the catalog gave.
                        long? total = response.Content.Headers.ContentLength;
                        // A fresh request takes a 200 whatever its Content-Length; the length is
                        // then enforced while reading.
                        if (resume > 0 && total != request.Bytes)
                            return new PackException.Attempt(host, status,
                                $"the host answered a resume with HTTP 200 and {(total.HasValue ? $"{total.Value:N0} bytes" : "no size")}, " +
                                $"not the file's {request.Bytes:N0}; the {resume:N0} bytes on the device were kept", resume, transferStarted: false);
                        resumed = false;
                        resume = 0;
                    }
                    else
                    {
                        // 416: our partial is no longer a prefix of this file (a restaged catalog). Start again.
                        if (status == 416 && resume > 0)
                        {
                            // The partial is deleted and 0 bytes are reported, which lowers best
                            // in the progress-based loop.
                            File.Delete(part);
                            return new PackException.Attempt(host, status, "the host refused to resume (HTTP 416); starting again",
                                                             0, transferStarted: false);
                        }
                        // Any other status leaves the partial as it is.
                        return new PackException.Attempt(host, status, $"HTTP {status} {response.ReasonPhrase}", resume, transferStarted: false);
                    }

                    try
                    {
                        using (var http = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            // Published so the watchdog callback can dispose the stream.
                            Volatile.Write(ref body, http);
                            // Append continues the partial, while Create truncates it.
                            // FileShare.None makes a second open of the same .part fail with an
                            // IOException, which the catch below reports.
                            using var file = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
                            var buffer = new byte[64 * 1024];
                            // Counts every byte in the file, including the resumed prefix, so
                            // progress always reports an absolute position.
                            long read = resumed ? resume : 0;
                            progress?.Invoke(read);
                            for (;;)
                            {
                                // The stall limit starts again before every read.
                                attempt.CancelAfter(StallTimeout);
                                var n = await ReadOrStall(http, buffer, attempt.Token, fired.Task, timing).ConfigureAwait(false);
                                if (n == 0) break;

                                // Checked before writing, so the .part never grows past Bytes;
                                // read is the number of bytes already saved.
                                if (read + n > request.Bytes)
                                    return new PackException.Attempt(host, status,
                                        $"the host sent more than the catalog's {request.Bytes:N0} bytes", read, transferStarted: false);

                                // The write uses only the caller's token, so a stall firing
                                // meanwhile does not abandon the write.
                                await file.WriteAsync(buffer, 0, n, cancel).ConfigureAwait(false);
                                read += n;
                                progress?.Invoke(read);
                            }
                            await file.FlushAsync(cancel).ConfigureAwait(false);

                            // A short body keeps its partial for the next attempt to resume.
                            if (read < request.Bytes)
                                return new PackException.Attempt(host, status,
                                    $"the connection ended after {read:N0} of {request.Bytes:N0} bytes", read, transferStarted: false);
                        }
                    }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    {
                        // The using blocks have already disposed the FileStream by the time this
                        // runs, so the file length includes its buffered bytes.
                        var onDevice = File.Exists(part) ? new FileInfo(part).Length : 0L;
                        return new PackException.Attempt(host, status, $"no data for {StallTimeout.TotalSeconds:F0} s (stalled)", onDevice, transferStarted: false);
                    }
                    catch (Exception e) when (!(e is OperationCanceledException) && !(e is UnauthorizedAccessException))
                    {
                        cancel.ThrowIfCancellationRequested();
                        var onDevice = File.Exists(part) ? new FileInfo(part).Length : 0L;
                        // An error raised because the watchdog disposed the stream is reported as
                        // a stall, not under its own message.
                        var stalled = attempt.IsCancellationRequested;
                        var why = stalled ? $"no data for {StallTimeout.TotalSeconds:F0} s (stalled)" : Describe(e);
                        return new PackException.Attempt(host, status, why + LowSpace(part, request.Bytes - onDevice), onDevice, transferStarted: false);
                    }
                }

                // Reached only after a body of exactly Bytes; the response has already been
                // disposed.
                return Finish(request, part, host, resumed);
            }
            finally
            {
                // Disposing the registration stops its callback from disposing anything once this
                // attempt is over.
                settle.Dispose();
            }
        }

        private static PackException.Attempt Finish(Request request, string part, string host, bool resumed)
        {
            try
            {
                var sha = Sha256Of(part);
                if (!string.Equals(sha, request.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The .part does not hold this catalog's file, so the next attempt must not inherit it.
                    File.Delete(part);
                    return new PackException.Attempt(host, 0,
                        $"wrong content: SHA-256 {sha[..12]}…, expected {request.Sha256[..12]}…",
                        0, transferStarted: !resumed, noAnswer: false);
                }
                // File.Move does not overwrite here, so an existing destination, such as one of
                // the wrong length, is deleted first.
                if (File.Exists(request.Destination)) File.Delete(request.Destination);
                File.Move(part, request.Destination);
                return null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                var onDevice = File.Exists(part) ? new FileInfo(part).Length : 0L;
                return new PackException.Attempt(host, 0,
                    "the finished file could not take its name: " + Describe(e) + LowSpace(part, 0),
                    onDevice, transferStarted: false);
            }
        }

        public static string Sha256Of(string path)
        {
            using var file = File.OpenRead(path);
            using var sha = SHA256.Create();
            // Produces 64 lowercase hex characters; FetchAsync's comparison ignores case.
            return string.Concat(sha.ComputeHash(file).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Names whether the drive the file is written to has room for the rest of it.
        /// </summary>
        /// <returns>A clause to append to a failure message, or "" when space is not in question.</returns>
        internal static string LowSpace(string path, long needed)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                // Adds a 64 MB margin: with 100 MB still needed and 150 MB free, 150 < 164, so the
                // clause is added. Finish passes 0, so it warns only when less than 64 MB is free.
                return drive.AvailableFreeSpace < needed + 64L * 1024 * 1024
                    ? $" (the device has {drive.AvailableFreeSpace / 1048576.0:N0} MB free; this file needs {needed / 1048576.0:N0} MB more)"
                    : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>An exception's message, with its inner exception's message when that adds something.</summary>
        private static string Describe(Exception error)
        {
            var inner = error.InnerException?.Message?.Trim();
            // The inner message is added only if it is not already part of the outer one: "An
            // error occurred while sending the request." with inner "Connection refused" gives
            // both, the inner in brackets.
            var message = string.IsNullOrEmpty(inner) || error.Message.Contains(inner)
                ? error.Message
                : $"{error.Message} ({inner})";
            // Line breaks are collapsed so the message stays on one log line.
            return message.Replace(".\r\n.", ".").Replace("\r\n", " ").Trim();
        }

        /// <summary>
        /// Exactly one slash joins the two: "h/packs/" and "/a.pak" give "h/packs/a.pak".
        /// </summary>
        public static string Combine(string host, string relative)
            => host.TrimEnd('/') + "/" + relative.TrimStart('/');

        private static string HostOf(string url)
        {
            // Authority is the host plus any non-default port; a string that is not an absolute
            // URI is returned unchanged.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Authority : url;
        }
    }
}
