/*
 * Builds, stores and sends developer capture reports. Metadata and then Finish assemble the JSON.
 * Finish writes into the "report" object that Metadata creates, so it needs Metadata's output. Log
 * gives the cleaned log tail, and Pack writes the package into the pending folder, records it with
 * FeedbackOutbox and trims the folder. SendAsync posts one package and prunes the sent folder
 * after a success, while Tick, called repeatedly, retries the retryable pending packages every
 * RetrySeconds, one batch at a time. Dropped packages feed a player notice whose count keeps
 * growing while that notice stays open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.Networking;

namespace Torlavex.UI
{
    // Developer capture reports: a capture is packed on the device with metadata, the recent log
    // and recent errors, kept (newest 10) until it can be sent to the world server, and retried
    // later when sending fails.
    public static class CaptureReports
    {
        /// <summary>
        /// Used both as the post path and as the route handed to FeedbackOutbox for sends and
        /// retries.
        /// </summary>
        public const string Route = "dev/reports";
        public const int MaxNote = 500;
        /// <summary>
        /// PruneSent keeps this many of the newest sent packages.
        /// </summary>
        public const int SentKept = 20;
        // Seconds between retries of kept reports.
        public const float RetrySeconds = 300f;

        // The pending folder keeps this many, newest first; older ones are removed.
        public const int PendingKept = 10;
        /// <summary>
        /// HasOpenDroppedNotice matches this key without regard to case.
        /// </summary>
        public const string DroppedPendingNoticeKey = "capture-report:dropped";

        // Replaces the reports folder, for tests.
        public static string FolderOverride;

        // A random id per device, kept so every report from one device has the same sender.
        static string SenderId
        {
            get
            {
                var id = DevicePrefs.GetString("capture-report-sender", "");
                // An id that is missing or not 32 characters long is replaced and saved; Guid
                // format "N" gives 32 hex digits with no hyphens.
                if (id.Length != 32)
                    DevicePrefs.SetString("capture-report-sender",
                        id = System.Guid.NewGuid().ToString("N"));
                return id;
            }
        }

        // -reportServer always wins; otherwise the session's server, or the production server when
        // there is no session or it is a local server without -tokenFile.
        public static string Destination(string sessionServer)
        {
            // The launch arguments are read again on every call.
            return Destination(sessionServer, LaunchArguments.Value("-reportServer"),
                LaunchArguments.Has("-tokenFile"));
        }

        public static string Destination(string sessionServer, string reportServer, bool tokenFile)
        {
            if (!string.IsNullOrEmpty(reportServer)) return reportServer;
            // Example: with no -reportServer, a local session server and no -tokenFile give the
            // production server; with -tokenFile the local server itself is used.
            return string.IsNullOrEmpty(sessionServer) || (ServerSetting.IsLocal(sessionServer) && !tokenFile)
                ? "https://world.game.example" : sessionServer;
        }

        /// <summary>
        /// The override replaces the whole root, so the pending, sent and files folders follow it.
        /// </summary>
        public static string Folder => FolderOverride ?? Path.Combine(DevicePrefs.DataFolder, "Reports");
        public static string PendingFolder => Path.Combine(Folder, "pending");
        public static string SentFolder => Path.Combine(Folder, "sent");
        public static string FilesFolder => Path.Combine(Folder, "files");

        // The layout class of the sender: "phone", "tablet" or "desktop".
        public static string LayoutName =>
            InterfaceLayout.Phone ? "phone" : InterfaceLayout.Tablet ? "tablet" : "desktop";

        // The feedback metadata without the user id, plus the report's kind, layout, capture time,
        // quality tier and, when there is a host, the world time.
        public static JObject Metadata(ISiteHost bootstrap, SiteController controller,
                                       bool siteMode, string kind, bool? interfaceHidden = null)
        {
            var metadata = FeedbackMetadata.Collect(bootstrap, controller, siteMode);
            metadata.Remove("userId");
            // capturedAt is UTC with milliseconds and a literal Z.
            metadata["report"] = new JObject
            {
                ["kind"] = kind,
                ["layout"] = LayoutName,
                ["capturedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            };
            // interfaceHidden is written only when the caller passes a value.
            if (interfaceHidden.HasValue)
                metadata["report"]["interfaceHidden"] = interfaceHidden.Value;
            metadata["tier"] = FieldHooks.QualityTierName();
            // The server time as epoch milliseconds.
            if (bootstrap != null)
                metadata["worldTime"] = DateTimeOffset
                    .FromUnixTimeMilliseconds((long)Math.Floor(bootstrap.ServerNow))
                    .UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            return metadata;
        }

        // Adds the interface flag, the recent errors, the clip's figures (when there is a clip)
        // and the log's line count.
        public static JObject Finish(JObject metadata, bool withInterface, ClipRecorder.Result clip, string log)
        {
            ((JObject)metadata["report"])["interface"] = withInterface;
            // The message and stack are scrubbed like the log; first and last keep only the time
            // of day.
            metadata["errors"] = new JArray(ErrorLog.RecentErrors().Select(error => (JToken)new JObject
            {
                ["type"] = error.Type,
                ["message"] = Scrub(error.Message),
                ["stack"] = Scrub(error.Stack),
                ["first"] = error.First.ToString("HH:mm:ss"),
                ["last"] = error.Last.ToString("HH:mm:ss"),
                ["count"] = error.Count,
            }));
            // Without a clip there is no "clip" entry; a null StopReason is recorded as "Stop".
            if (clip != null)
                metadata["clip"] = new JObject
                {
                    ["width"] = clip.Width,
                    ["height"] = clip.Height,
                    ["fps"] = ClipRecorder.Fps,
                    ["frames"] = clip.Frames,
                    ["skipped"] = clip.Skipped,
                    ["seconds"] = clip.Seconds,
                    ["bytes"] = clip.Bytes,
                    ["stopped"] = clip.StopReason ?? "Stop",
                    ["grabMsMean"] = clip.GrabMsMean,
                    ["grabMsMax"] = clip.GrabMsMax,
                    ["encodeMsMean"] = clip.EncodeMsMean,
                    ["encodeMsMax"] = clip.EncodeMsMax,
                };
            // Lines are counted by splitting on '\n', so "a\nb" gives 2, a trailing newline adds
            // one empty line, and an empty or null log gives 0.
            metadata["logLines"] = string.IsNullOrEmpty(log) ? 0 : log.Split('\n').Length;
            return metadata;
        }

        // The recent log lines, or else the log file's last 2000 lines, cleaned and kept within
        // 512 KiB.
        public static string Log()
        {
            var lines = ErrorLog.RecentLines();
            // Recorded lines are preferred and the log file is read only when none exist;
            // scrubbing comes before the byte cap because the masks change the length.
            return FitBytes(Scrub(lines.Count > 0
                ? string.Join("\n", lines)
                : FeedbackMetadata.LogTail(2000, 524288)),
                524288);
        }

        // E-mail addresses and tokens are masked before anything is packed.
        static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
            RegexOptions.Compiled);
        /// <summary>
        /// Runs after the e-mail mask; in the bearer form "[token]" replaces the word "bearer" too,
        /// and only that word ignores case.
        /// </summary>
        static readonly Regex Token = new Regex(
            @"\b[A-Fa-f0-9]{64,}\b" +               // raw tokens (hex)
            @"|\bey[A-Za-z0-9_\-]{20,}\.[A-Za-z0-9_\-]{10,}\.[A-Za-z0-9_\-]{10,}\b" + // session tokens (JWT)
            @"|(?i:bearer\s+)\S{16,}",              // Authorization headers
            RegexOptions.Compiled);
        public static string Scrub(string text) =>
            string.IsNullOrEmpty(text) ? text ?? "" : Token.Replace(Email.Replace(text, "[email]"), "[token]");

        // The newest end of a log, at most this many bytes, cut on a line boundary so the first
        // line is whole.
        internal static string FitBytes(string text, int maxBytes)
        {
            // A cap of zero or less gives an empty result.
            if (string.IsNullOrEmpty(text) || maxBytes <= 0) return "";
            // The cap is in UTF-8 bytes, not characters, so a two-byte character counts twice.
            var bytes = System.Text.Encoding.UTF8.GetByteCount(text);
            if (bytes <= maxBytes) return text;
            // Drop whole lines from the oldest end until the rest fits.
            var start = 0;
            // Example: "aa\nbbb\ncc" is 9 bytes; with a cap of 5, dropping "aa\n" leaves 6,
            // dropping "bbb\n" leaves 2, and "cc" is returned. Whole lines go, so the result can
            // be well under the cap.
            while (bytes > maxBytes)
            {
                var newline = text.IndexOf('\n', start);
                if (newline < 0)
                    return TrimUtf8Start(text, start, maxBytes);
                bytes -= System.Text.Encoding.UTF8.GetByteCount(text.AsSpan(start, newline - start + 1));
                start = newline + 1;
            }
            return text[start..];
        }

        static string TrimUtf8Start(string text, int start, int maxBytes)
        {
            var utf8 = System.Text.Encoding.UTF8.GetBytes(text[start..]);
            if (utf8.Length <= maxBytes) return text[start..];
            var begin = utf8.Length - maxBytes;
            while (begin < utf8.Length && (utf8[begin] & 0b1100_0000) == 0b1000_0000) begin++;
            return System.Text.Encoding.UTF8.GetString(utf8, begin, utf8.Length - begin);
        }

        // One trimmed line within the server's limit.
        public static string Note(string text)
        {
            // Each run of tabs and line breaks becomes one space, then the note is cut to MaxNote
            // characters; null gives an empty note.
            var trimmed = Regex.Replace(text ?? "", @"[\r\n\t]+", " ").Trim();
            return trimmed.Length > MaxNote ? trimmed.Substring(0, MaxNote) : trimmed;
        }

        // Writes the package, records it as pending, deletes the source file and removes the
        // oldest pending packages beyond PendingKept, counting them in dropped.
        public static string Pack(string file, string note, JObject metadata, string log,
                                  string server, string world, DateTime now, string pendingFolder,
                                  out int dropped)
        {
            var (package, files) = FeedbackPackage.Write(new FeedbackDraft
            {
                Text = Note(note),
                Attachments = { file },
            }, metadata, log, pendingFolder, now, "Report");
            FeedbackOutbox.RecordPending(package, server, world, files);
            // The capture file is deleted only after the package is written and recorded; an
            // IOException here is swallowed and the file stays.
            try { File.Delete(file); } catch (IOException) { }
            dropped = 0;
            // Packages are ordered newest first by creation time and everything past the newest
            // PendingKept is deleted: with 12 packages the 2 oldest go and dropped is 2.
            foreach (var old in Directory.GetFiles(pendingFolder, "*.tar.gz")
                                         .OrderByDescending(File.GetCreationTimeUtc)
                                         .Skip(PendingKept))
            {
                File.Delete(old);
                // Each package's ".json" sidecar is deleted with it.
                if (File.Exists(old + ".json")) File.Delete(old + ".json");
                dropped++;
            }
            return package;
        }

        // A report a device run left waiting, packed without a picture of its own: the summary
        // rides in the metadata and as the package's one file. A record without a run comes
        // back named, so the note and the log line say whose report went.
        public static string ReportWaiting(JObject summary, ref string run, ISiteHost bootstrap,
                                           SiteController controller, AuthorityClient client)
        {
            if (string.IsNullOrEmpty(run)) run = "unnamed";
            var metadata = Metadata(bootstrap, controller, bootstrap != null, "device-run");
            foreach (var field in summary.Properties()) metadata[field.Name] = field.Value.DeepClone();
            var log = Log();
            Finish(metadata, false, null, log);
            Directory.CreateDirectory(FilesFolder);
            var file = Captures.NewPath(FilesFolder, "Device run " + run, ".json");
            File.WriteAllText(file, summary.ToString(Formatting.Indented));
            var package = Pack(file, "Device run " + run + ": the report an earlier start left waiting.", metadata, log,
                Destination(client?.BaseUrl), client?.WorldNamespace ?? "", DateTime.Now, PendingFolder, out var dropped);
            ReportDroppedPending(dropped);
            return package;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetDroppedPendingOnLoad()
        {
            // Runs at each play start, so the total does not carry over between editor play
            // sessions even without a domain reload.
            lock (droppedGate) droppedPendingTotal = 0;
        }

        // Empty when nothing was dropped.
        public static string FormatDroppedPendingMessage(int dropped)
        {
            // Example: 1 gives the singular sentence and 3 gives "3 older unsent reports were
            // removed."
            return dropped <= 0 ? ""
                : dropped == 1 ? "1 older unsent report was removed."
                : $"{dropped} older unsent reports were removed.";
        }

        // Adds to the running total while the notice is still open, so its count grows rather
        // than being replaced; otherwise starts again from zero.
        public static string ReportDroppedPending(int dropped)
        {
            // A count of zero or less shows no notice and leaves the total as it is.
            if (dropped <= 0) return "";
            var merge = HasOpenDroppedNotice();
            int total;
            lock (droppedGate)
            {
                // Example: with the notice open at 3, dropping 2 more shows 5; once it is closed,
                // the same 2 show as 2.
                if (!merge) droppedPendingTotal = 0;
                droppedPendingTotal += dropped;
                total = droppedPendingTotal;
            }
            var message = FormatDroppedPendingMessage(total)
                        + " Check the connection so the rest can send.";
            var evidence = $"PendingKept={PendingKept}, dropped={total}";
            // HasOpenDroppedNotice looks for this key the next time packages are dropped.
            FailureNotice.ReportPlayerAffecting(
                DroppedPendingNoticeKey,
                message,
                evidence);
            return message;
        }

        static readonly object droppedGate = new object();
        static int droppedPendingTotal;

        internal static void ClearDroppedPendingNotice()
        {
            // Both the total and the notice are cleared, so the next drop counts from zero.
            lock (droppedGate) droppedPendingTotal = 0;
            FailureNotice.Clear(DroppedPendingNoticeKey);
        }

        // Case-insensitive key compare.
        static bool HasOpenDroppedNotice()
        {
            foreach (var entry in FailureNotice.Snapshot())
                if (string.Equals(entry.Thing, DroppedPendingNoticeKey, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public static async Task<FeedbackOutbox.SendResult> SendAsync(
            string server, AuthorityClient client, string package, CancellationToken cancel)
        {
            // The client posts when it talks to the same server; otherwise PostAsync does.
            Func<byte[], int, CancellationToken, Task<JObject>> post = client != null
                && client.BaseUrl == server
                    ? (bytes, seconds, c) => client.PostBytesAsync(Route, bytes, "application/gzip", seconds, c)
                    : (bytes, seconds, c) => PostAsync(server, Route, bytes, seconds, c);
            var result = await FeedbackOutbox.SendAsync(server, post, package, cancel,
                "Capture report", Classify, Route);
            // The sent folder is pruned only after a successful send.
            if (result.Sent) PruneSent();
            return result;
        }

        internal static async Task<JObject> PostAsync(
            string server, string route, byte[] bytes, int seconds, CancellationToken cancel)
        {
            // This check throws before any request is made.
            if (!ServerSetting.SecureEnough(server))
                throw new AuthorityException($"The app refuses plain HTTP to {server}.", true);
            // Trailing slashes are trimmed so exactly one slash joins server and route.
            using var request = new UnityWebRequest($"{server.TrimEnd('/')}/{route}", "POST");
            request.uploadHandler = new UploadHandlerRaw(bytes);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = seconds;
            request.SetRequestHeader("Content-Type", "application/gzip");
            // The world server uses this as a sender id, not a player credential.
            request.SetRequestHeader("Authorization", "Bearer " + SenderId);
            AuthorityClient.AddIdentityHeaders(request, new AuthorityConfig { BaseUrl = server });
            var pending = request.SendWebRequest();
            // Cancelling aborts the request; the registration is disposed when the method returns.
            using var stop = cancel.Register(request.Abort);
            while (!pending.isDone)
                await Awaitable.NextFrameAsync(cancel);
            // Covers a cancel that arrives in the same frame the request finished.
            cancel.ThrowIfCancellationRequested();
            var text = request.downloadHandler?.text ?? "";
            JObject body = null;
            // The body is parsed only when it looks like a JSON object; invalid JSON leaves it
            // null.
            try { if (text.TrimStart().StartsWith("{")) body = JObject.Parse(text); }
            catch (JsonException) { }
            var status = (int)request.responseCode;
            // Success needs both a successful transfer and a 2xx status.
            if (request.result == UnityWebRequest.Result.Success && status is >= 200 and < 300)
                return body ?? new JObject();
            // The message is the server's "error" field if present, else an unreachable sentence
            // for status 0, else the status.
            throw new AuthorityException(
                (string)body?["error"]
                ?? (status == 0 ? $"We can't reach {server} ({request.error})."
                    : $"{server} answered {status}."),
                false, status, body);
        }

        // The server's codes as player sentences, and whether the report is kept for a retry.
        public static (string Message, bool Keep) Classify(int status, string code, string message)
        {
            // "report-off" is checked first, and that report is not kept for a retry.
            if (code == "report-off")
                return ("This world server keeps no reports (no developer tools). The report stays on this device.", false);
            if (status == 404 || code == "invalid-world-namespace")
                return ("This world server does not take reports yet. We'll keep it on this device and send it once the server is updated.", true);
            // Example: 503 is kept and a retry sentence is appended; 400 keeps the server's
            // message and is not kept.
            return status is 0 or 408 or 429 or 500 or 502 or 503 or 504 or 507
                ? (message + " We'll keep it on this device and try again in a few minutes.", true)
                : (message, false);
        }

        static void PruneSent()
        {
            try
            {
                if (!Directory.Exists(SentFolder)) return;
                // Same rule as the pending folder, with SentKept; an IOException only logs a
                // warning.
                foreach (var old in Directory.GetFiles(SentFolder, "*.tar.gz")
                    .OrderByDescending(File.GetCreationTimeUtc).Skip(SentKept))
                {
                    File.Delete(old);
                    if (File.Exists(old + ".json")) File.Delete(old + ".json");
                }
            }
            catch (IOException error)
            {
                Debug.LogWarning("Capture report: the old sent reports were not removed (" + error.Message + ").");
            }
        }

        /// <summary>
        /// Only ".tar.gz" files are counted, not their sidecars.
        /// </summary>
        public static int PendingCount => Directory.Exists(PendingFolder)
            ? Directory.GetFiles(PendingFolder, "*.tar.gz").Length : 0;

        /// <summary>
        /// Since unscaled time starts at 0, the first retry comes RetrySeconds after startup.
        /// </summary>
        static float nextRetry = RetrySeconds;

        // The outcome of each retried report.
        public static event Action<FeedbackOutbox.SendResult> Retried;

        public static void Tick(AuthorityClient client, CancellationToken cancel)
        {
            // A running batch blocks a new one; unscaled time keeps retries going while the game
            // is paused.
            if (retrying || Time.unscaledTime < nextRetry) return;
            // The next retry time is set before the search, so an empty round also waits the full
            // interval.
            nextRetry = Time.unscaledTime + RetrySeconds;
            var server = Destination(client?.BaseUrl);
            var packages = FeedbackOutbox.Pending(server, PendingFolder).Where(FeedbackOutbox.Retryable).ToList();
            if (packages.Count == 0)
            {
                // With nothing to retry, the pending notice is synced with null.
                FeedbackOutbox.SyncPendingNotice(PendingFolder, null);
                return;
            }
            retrying = true;
            // The batch runs without being awaited; its result is discarded here and reported
            // through Retried.
            _ = RetryAll(server, client, packages, cancel);
        }

        static bool retrying;

        /// <summary>
        /// The finally clears retrying even when the batch throws, so later Ticks can start again.
        /// </summary>
        static async Task RetryAll(string server, AuthorityClient client, List<string> packages, CancellationToken cancel)
        {
            try
            {
                await FeedbackOutbox.RetryPackagesAsync(server, Route, packages,
                    package => SendAsync(server, client, package, cancel),
                    result => Retried?.Invoke(result), "Capture report", PendingFolder);
            }
            finally { retrying = false; }
        }

        // The next Tick retries at once.
        public static void RetryNow() => nextRetry = 0f;
    }
}
