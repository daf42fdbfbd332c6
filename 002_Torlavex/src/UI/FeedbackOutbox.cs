/*
 * Keeps player packages on disk in a pending folder, each with a sibling ".json" record naming its
 * server, world, attempt count and last problem. SendAsync posts one package and classifies any
 * failure as retryable or refused. On success it moves the package and its record to the sent
 * folder; otherwise it rewrites the record in place. Tick, called regularly, starts at most one
 * background sweep per RetrySeconds over the retryable packages for the client's destination.
 * SyncPendingNotice recounts waiting packages across the feedback and capture-report folders to
 * show or clear the player notice. Drafts are stored per server and world, and the last sender in
 * sender.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using UnityEngine;

namespace Torlavex.UI
{
    /// <summary>
    /// Packages players send the developers: feedback notes and diagnostic packages. Each one waits on this
    /// computer until a server takes it. pending/ holds those waiting for a retry or refused by the server,
    /// sent/ those the server received. A refused package is kept and the player is told about it.
    /// </summary>
    public static class FeedbackOutbox
    {
        /// <summary>How long between retries while one is waiting.</summary>
        public const float RetrySeconds = 300f;
        /// <summary>Player-facing notice while packages wait for the next retry (FailureNotice.ReportPlayerAffecting).</summary>
        public const string PendingNoticeKey = "feedback-outbox:pending";
        /// <summary>
        /// Notice key for a package the server refused (retry=false). It is reported by SendAsync
        /// and cleared by the next successful send.
        /// </summary>
        public const string NonRetryableNoticeKey = "feedback-outbox:refused";
        /// <summary>
        /// Notice key for a background sweep that threw while no package counted as waiting. It is
        /// cleared on a successful send or when nothing waits.
        /// </summary>
        public const string RetryErrorNoticeKey = "feedback-outbox:retry";

        /// <summary>Where the packages wait: DevicePrefs.DataFolder/Feedback, with pending/ for packages
        /// waiting or refused, and sent/ for the ones that went out on this computer.
        /// A set value means that folder directly (tests).</summary>
        public static string FolderOverride;
        /// <summary>
        /// Every path here, including drafts and sender.json, follows FolderOverride when it is
        /// set, so changing it moves them all at once.
        /// </summary>
        public static string Folder =>
            FolderOverride ?? Path.Combine(DevicePrefs.DataFolder, "Feedback");
        public static string PendingFolder => Path.Combine(Folder, "pending");
        public static string SentFolder => Path.Combine(Folder, "sent");

        /// <summary>What a package's record names as its server when there was none.</summary>
        public const string NoServer = "no server";

        // ----- Where packages go -----

        /// <summary>The receiving routes: the connected world's own feedback route, and the
        /// front server's.</summary>
        public const string SessionRoute = "feedback";
        public const string FrontRoute = "dev/feedback";
        /// <summary>
        /// Passes the client's base URL, or null when there is no client, to
        /// CaptureReports.Destination. Tick uses the result both as the send target and as the key
        /// for PendingFor.
        /// </summary>
        public static string Destination(AuthorityClient client) =>
            CaptureReports.Destination(client?.BaseUrl);

        /// <summary>Session feedback for the connected world; front feedback for any
        /// other server.</summary>
        public static string RouteFor(string server, string sessionServer) =>
            server == sessionServer ? SessionRoute : FrontRoute;

        /// <summary>Sends one package through the client to the given route.</summary>
        public static Task<SendResult> SendAsync(AuthorityClient client, string package, CancellationToken cancel,
            string route = SessionRoute, string label = "Feedback",
            Func<int, string, string, (string message, bool retry)> classify = null) =>
            SendAsync(client.BaseUrl, (bytes, seconds, c) =>
                client.PostBytesAsync(route, bytes, "application/gzip", seconds, c),
                package, cancel, label, classify, route);

        /// <summary>Session feedback to the client's connected world; front feedback
        /// otherwise, and on the path that has no client at all.</summary>
        public static Task<SendResult> SendAsync(string server, AuthorityClient client,
            string package, CancellationToken cancel)
        {
            if (client != null && RouteFor(server, client.BaseUrl) == SessionRoute)
                return SendAsync(client, package, cancel, SessionRoute, "Feedback",
                    (System.Func<int, string, string, (string, bool)>)null);
            // Front sends are classified by ClassifyFront, so a 401 keeps the package waiting
            // instead of refusing it.
            return SendAsync(server, (bytes, seconds, c) =>
                CaptureReports.PostAsync(server, FrontRoute, bytes, seconds, c),
                package, cancel, "Feedback", ClassifyFront, FrontRoute);
        }

        /// <summary>
        /// Send one package and index it accordingly — left pending for a retry, or moved to sent.
        /// The first attempt and the background retry both run through here, so there is one
        /// send path and one set of outcomes.
        /// <paramref name="route"/> is the receiving route: the feedback route, or
        /// dev/reports for capture reports.
        /// </summary>
        public static async Task<SendResult> SendAsync(string server, Func<byte[], int, CancellationToken, Task<JObject>> post,
            string package, CancellationToken cancel, string label,
            Func<int, string, string, (string message, bool retry)> classify,
            string route = null)
        {
            // Callers that pass no classifier get the session rules.
            classify ??= Classify;
            // The endpoint only appears in logs and notice details. The post delegate decides
            // where the bytes actually go.
            string endpoint = FormatEndpoint(server, ResolveRoute(route, label));
            // The sent folder is derived from this folder, so a package in another tree's pending
            // folder moves to that tree's sent folder.
            string pendingDir = Path.GetDirectoryName(package);
            // A missing or unreadable record starts empty. The rewritten record then has no
            // server, so IsWaitingToSend and PendingFor will not pick the package up again.
            JObject record = ReadRecord(package) ?? new JObject();
            var result = new SendResult();
            string name;
            try
            {
                // A token cancelled before the read starts throws OperationCanceledException,
                // which is rethrown below rather than recorded as a failure.
                byte[] bytes = await Task.Run(() => File.ReadAllBytes(package), cancel);
                // Half a minute, plus a second per 256 KB, at most ten minutes.
                int seconds = Mathf.Clamp(30 + bytes.Length / 262144, 30, 600);
                // The computed seconds are the timeout handed to post. A 10 MB package gives 30 +
                // 10485760/262144 = 70 seconds, and a 200 MB one gives 830, clamped to 600.
                JObject reply = await post(bytes, seconds, cancel);
                // A null reply or a reply without "id" leaves Id null, which SendResult treats as
                // not sent.
                result.Id = (string)reply?["id"];
                if (result.Id == null)
                {   // The server acknowledged over 2xx but without an id: leave it waiting.
                    // Status 200 marks "reached but no id", distinct from 0, which means no reply
                    // at all.
                    result.Status = 200;
                    result.Problem = "The server's reply has no id.";
                    result.Retry = true;
                }
            }
            catch (System.OperationCanceledException) { throw; }
            catch (AuthorityException e)
            {
                // The error code comes from the reply's "code", falling back to "error". The
                // classifier alone decides the player message and whether to keep retrying.
                result.Status = e.Status;
                (result.Problem, result.Retry) = classify(e.Status,
                    (string)e.Reply?["code"] ?? (string)e.Reply?["error"], e.Message);
            }
            catch (Exception e)
            {
                (result.Problem, result.Retry) = classify(0, null, e.Message);
            }

            // Attempts count every outcome, success included. Records written by RecordPending
            // start at 0.
            record["attempts"] = ((int?)record["attempts"] ?? 0) + 1;
            // Timestamps use the round-trip "o" format in UTC.
            record["lastTriedAt"] = DateTime.UtcNow.ToString("o");
            name = Path.GetFileName(package);
            if (result.Sent)
            {
                // The server's id is stored beside the moved package so the sent folder keeps what
                // the server called it.
                record["id"] = result.Id;
                record["sentAt"] = DateTime.UtcNow.ToString("o");
                record.Remove("problem");
                // The sent folder sits beside the package's own folder. If that folder has no
                // parent, it falls back to Folder.
                string sent = Path.Combine(Path.GetDirectoryName(pendingDir) ?? Folder, "sent");
                Directory.CreateDirectory(sent);
                string to = Path.Combine(sent, name);
                // The move, the record writes and the delete sit outside the try, so an IO error
                // here propagates to the caller instead of becoming a SendResult. The package
                // moves first, then its record is written at the new path, and only then is the
                // old record deleted.
                File.Move(package, to);
                File.WriteAllText(RecordPath(to), record.ToString(Formatting.Indented));
                File.Delete(RecordPath(package));
                Debug.Log($"{label}: sent {name} to {endpoint} as {result.Id}.");
                // A success clears both the refusal and the sweep-error notices, even if they were
                // raised for other packages.
                FailureNotice.Clear(RetryErrorNoticeKey);
                FailureNotice.Clear(NonRetryableNoticeKey);
                // The recount drops the package just moved out, clearing the pending notice when
                // it was the last.
                SyncPendingNotice(pendingDir);
            }
            else
            {
                // Storing retry=false makes Retryable and IsWaitingToSend skip this package from
                // now on, though it stays in pending.
                record["problem"] = result.Problem;
                record["retry"] = result.Retry;
                File.WriteAllText(RecordPath(package), record.ToString(Formatting.Indented));
                string detail = $"{name} -> POST {endpoint} (status {result.Status}, retry={result.Retry})";
                Debug.LogError($"{label}: {name} was not sent to {endpoint} (status {result.Status}, retry={result.Retry}): {result.Problem}");
                // Only refusals raise the refused notice. Retryable failures rely on the pending
                // count.
                if (!result.Retry)
                    FailureNotice.ReportPlayerAffecting(NonRetryableNoticeKey, FormatRefusedNotice(label, result.Problem), detail);
                // Runs on refusals too; a refused package simply no longer counts as waiting.
                SyncPendingNotice(pendingDir, detail);
            }
            return result;
        }

        /// <summary>
        /// An empty route is inferred from the label: "Capture report" in any case maps to
        /// dev/reports, and anything else to the session route. A given route loses its leading
        /// slashes, so "/dev/feedback" becomes "dev/feedback".
        /// </summary>
        private static string ResolveRoute(string route, string label)
        {
            if (string.IsNullOrWhiteSpace(route))
                return string.Equals(label, "Capture report", StringComparison.OrdinalIgnoreCase)
                    ? "dev/reports" : SessionRoute;
            return route.TrimStart('/');
        }

        /// <summary>Full URL being POSTed, or "/route" when the server base URL is empty.</summary>
        private static string FormatEndpoint(string server, string route)
        {
            string path = (route ?? "").TrimStart('/');
            return string.IsNullOrWhiteSpace(server)
                ? $"/{path}"
                : $"{server.TrimEnd('/')}/{path}";
        }

        /// <summary>
        /// For example, label "Feedback" and problem "Too large" give "Feedback was refused by the
        /// server. Too large."
        /// </summary>
        private static string FormatRefusedNotice(string label, string problem)
        {
            string what = string.IsNullOrWhiteSpace(label) ? "A report" : label;
            string why = string.IsNullOrWhiteSpace(problem) ? "The server rejected this package and it won't retry." : EnsureSentence(problem.Trim());
            return $"{what} was refused by the server. {why}";
        }

        /// <summary>
        /// Adds a period only when the text doesn't already end in '.', '!' or '?'.
        /// </summary>
        private static string EnsureSentence(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            char end = text[text.Length - 1];
            return end == '.' || end == '!' || end == '?' ? text : text + ".";
        }

        /// <summary>True when both paths name the same folder, compared case-insensitively and trailing-slash-insensitively.
        /// Null or empty either side is never equal.</summary>
        private static bool FolderEquals(string a, string b)
        {
            // GetFullPath resolves relative paths against the current directory before comparing.
            // The comparison ignores case on every platform.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                return string.Equals(
                    Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Not a valid path: compare the text as it stands.
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>A package with a server in its record that the server has not refused.</summary>
        internal static bool IsWaitingToSend(string package)
        {
            // A missing retry flag counts as waiting. Any non-blank server qualifies, including
            // the NoServer text.
            var record = ReadRecord(package);
            return record != null && !string.IsNullOrWhiteSpace((string)record["server"]) && (bool?)record["retry"] != false;
        }

        /// <summary>
        /// Pending packages across the feedback and reports folders plus an optional extra folder,
        /// each folder counted once.
        /// </summary>
        private static List<string> ActivePendingPackages(string extraFolder = null)
        {
            // Which folders are watched depends on the overrides. With neither set, both are
            // watched; with only FolderOverride set, feedback only; with only
            // CaptureReports.FolderOverride set, reports only; with both set, both. The extra
            // folder is skipped when it is an unwatched folder or is already listed. For example,
            // with only FolderOverride set, passing CaptureReports.PendingFolder adds nothing.
            var folders = new List<string>(3);
            bool observesFeedback = FolderOverride != null || CaptureReports.FolderOverride == null;
            bool observesReports = CaptureReports.FolderOverride != null || FolderOverride == null;
            if (observesFeedback) folders.Add(PendingFolder);
            if (observesReports) folders.Add(CaptureReports.PendingFolder);
            if (!string.IsNullOrEmpty(extraFolder)
                && (observesFeedback || !FolderEquals(extraFolder, PendingFolder))
                && (observesReports || !FolderEquals(extraFolder, CaptureReports.PendingFolder))
                && !folders.Any(f => FolderEquals(f, extraFolder)))
                folders.Add(extraFolder);
            var files = new List<string>();
            foreach (var folder in folders)
            {
                // Missing folders are skipped. Only packages are listed, never their ".json"
                // records.
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    files.AddRange(Directory.GetFiles(folder, "*.tar.gz"));
            }
            return files;
        }

        /// <summary>Shows or clears the notice for packages waiting to be retried. logDetail, when set,
        /// is logged along with the notice.</summary>
        internal static void SyncPendingNotice(string extraFolder = null, string logDetail = null)
        {
            // The same watching rule as ActivePendingPackages decides whether the reports folder
            // is considered at all.
            bool observesReports = CaptureReports.FolderOverride != null || FolderOverride == null;
            var packages = ActivePendingPackages(extraFolder);
            if (observesReports
                && !packages.Any(p => FolderEquals(Path.GetDirectoryName(p), CaptureReports.PendingFolder)))
                CaptureReports.ClearDroppedPendingNotice();
            // Refused packages and packages without a server in their record are listed but not
            // counted.
            int waiting = packages.Count(IsWaitingToSend);
            if (waiting == 0)
            {
                // With nothing waiting, a leftover sweep-error notice is cleared as well.
                FailureNotice.Clear(PendingNoticeKey);
                FailureNotice.Clear(RetryErrorNoticeKey);
                return;
            }
            string message = waiting == 1
                ? "1 report waiting to send. We'll keep trying."
                : $"{waiting} reports waiting to send. We'll keep trying.";
            FailureNotice.ReportPlayerAffecting(PendingNoticeKey, message, logDetail);
        }

        /// <summary>
        /// What a failed attempt means: whether to keep the package for a future retry, and what to tell the player.
        /// Server 404 means no feedback route yet — retry once the server is updated.
        /// </summary>
        public static (string message, bool retry) Classify(int status, string code, string message)
        {
            // A 404 or the "invalid-world-namespace" code keeps the package and replaces the
            // message.
            if (status == 404 || code == "invalid-world-namespace")
                return ("This world server does not take feedback yet. We'll keep your feedback on this computer and send it once the server is updated.", true);
            switch (status)
            {
                // Status 0 reaches here from any exception that was not an AuthorityException.
                case 0:   // No reply at all: the network or the server is down.
                case 429: // Too many requests — it opens again.
                // Only these server errors retry. A 501 or 505, for example, falls to the default
                // and the package is refused.
                case 500: case 502: case 503: case 504: case 507:
                    return (message + " We'll keep your feedback on this computer and try again later.", true);
                default:  // Anything else: a retry sends the same package.
                    return (message, false);
            }
        }

        /// <summary>
        /// The front server's answer: 401 and 404 mean it does not take feedback from this
        /// copy of the game yet, so the package waits; anything else as Classify.
        /// </summary>
        public static (string message, bool retry) ClassifyFront(
            int status, string code, string message)
        {
            // Only 401 and 404 differ from Classify. A 403, say, is still refused there.
            switch (status)
            {
                case 401:
                case 404:
                    return ("The team's server does not take feedback from this copy of the " +
                            "game yet. We'll keep your feedback on this computer and send it " +
                            "once the server is updated.", true);
            }
            return Classify(status, code, message);
        }

        // ----- Retrying in the background while the game is running -----

        /// <summary>Raised once a package has been received on a retry, so the success can be shown.</summary>
        public static event Action<SendResult> Retried;

        /// <summary>
        /// Called regularly while the game runs. Only one retry attempt runs at a time.
        /// Only packages for this client's destination are retried, and never those the
        /// server refused (retry=false).
        /// </summary>
        public static void Tick(AuthorityClient client, CancellationToken cancel)
        {
            // unscaledTime keeps retries on schedule while the game is paused or time is scaled.
            // The first call runs at once because nextRetry starts at 0.
            if (retrying || Time.unscaledTime < nextRetry) return;
            // The next slot is booked before the check, so even a tick that finds nothing waits
            // RetrySeconds before looking again.
            nextRetry = Time.unscaledTime + RetrySeconds;
            string server = Destination(client);
            // Refused packages are dropped here. PendingFor already orders the rest oldest first.
            var waiting = PendingFor(server).Where(Retryable).ToList();
            // With nothing to retry, no sweep starts and retrying stays false. Only the notice is
            // brought up to date.
            if (waiting.Count == 0) { SyncPendingNotice(PendingFolder); return; }
            // Set before the sweep starts so overlapping ticks return early. RetryAll resets it in
            // its finally block.
            retrying = true;
            // The task is discarded; RetryPackagesAsync catches its own failures, and RetryAll
            // always clears the flag.
            _ = RetryAll(server, client, waiting, cancel);
        }

        /// <summary>
        /// Sends the waiting packages once each, stopping at the first that still can't get through.
        /// A failure of the sweep itself is logged and shown as a notice.
        /// </summary>
        internal static async Task RetryPackagesAsync(string server, string route,
            List<string> packages, Func<string, Task<SendResult>> send,
            Action<SendResult> onRetried, string label, string pendingFolder)
        {
            try
            {
                foreach (string package in packages)
                {
                    // Skips a package that has already left the folder since the list was made,
                    // for example one sent in the meantime.
                    if (!File.Exists(package)) continue;
                    var result = await send(package);
                    if (result.Sent)
                    {
                        // After a success the loop moves on; after a refusal it also continues,
                        // because that package no longer blocks the rest.
                        onRetried?.Invoke(result);
                        continue;
                    }
                    // Unreachable again: leave the rest waiting.
                    if (result.Retry) break;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelled; the next tick will try again.
            }
            catch (Exception e)
            {
                // Only an AuthorityException carries a status; anything else logs status 0.
                int status = e is AuthorityException authorityError ? authorityError.Status : 0;
                string endpoint = FormatEndpoint(server, ResolveRoute(route, label));
                string detail = $"{endpoint} (status {status}): {e.Message}";
                Debug.LogError($"{label}: background retry failed for {detail}");
                // Counts again from disk, so packages sent earlier in this sweep are no longer
                // included.
                int waiting = ActivePendingPackages(pendingFolder).Count(IsWaitingToSend);
                if (waiting > 0)
                {
                    // While something still waits, the pending notice carries the failure;
                    // otherwise the separate sweep-error notice does.
                    FailureNotice.Clear(RetryErrorNoticeKey);
                    string message = waiting == 1
                        ? "1 report waiting to send. Last retry failed; we'll try again later."
                        : $"{waiting} reports waiting to send. Last retry failed; we'll try again later.";
                    FailureNotice.ReportPlayerAffecting(PendingNoticeKey, message, $"{label}: {detail}");
                }
                else
                {
                    // Nothing waits, so the pending notice is cleared and the sweep error alone is
                    // reported to the player.
                    FailureNotice.Clear(PendingNoticeKey);
                    FailureNotice.ReportPlayerAffecting(RetryErrorNoticeKey,
                        "Saved reports couldn't be sent right now. We'll try again later.",
                        $"{label}: {detail}");
                }
            }
        }

        /// <summary>
        /// The route computed here is only for the failure log. SendAsync(server, client, ...)
        /// picks the same route again with RouteFor.
        /// </summary>
        private static async Task RetryAll(string server, AuthorityClient client, List<string> packages, CancellationToken cancel)
        {
            try
            {
                string route = RouteFor(server, client?.BaseUrl);
                // Every package goes through the same SendAsync as a first attempt, so records,
                // moves and notices are handled identically.
                await RetryPackagesAsync(server, route, packages, package =>
                        SendAsync(server, client, package, cancel),
                    result => Retried?.Invoke(result), label: "Feedback", pendingFolder: PendingFolder);
            }
            finally { retrying = false; }
        }

        /// <summary>
        /// Shared by Tick, RetryAll and RetryNow. Setting it to 0 makes the next Tick eligible
        /// immediately.
        /// </summary>
        private static float nextRetry;
        /// <summary>
        /// Cleared only in RetryAll's finally. Without that, a thrown sweep would stop all later
        /// ticks.
        /// </summary>
        private static bool retrying;

        /// <summary>Try again now (after the server comes back, say). Only one attempt runs.</summary>
        public static void RetryNow() { nextRetry = 0f; }

        /// <summary>
        /// Sent is derived from Id alone. Status 0 means there was no HTTP reply, and 200 means a
        /// reply arrived with no id.
        /// </summary>
        public sealed class SendResult
        {
            public string Id;
            public string Problem;
            public int Status;
            public bool Retry;   // The package stays for a later attempt.
            public bool Sent => Id != null;
        }

        // ----- A note the player is writing -----
        // Kept so a note is not lost to a dialog dismissed by accident. The name and email are remembered across sessions as well.

        /// <summary>
        /// The note on one world in progress, so leaving the dialog (Escape included) or losing the server doesn't throw away
        /// what was written. Per destination: a note to this game's server is not a note about another world.
        /// </summary>
        private static string DraftPath(string server, string world)
        {
            // The name is the first 6 bytes of SHA-256 over server, newline and world, as 12 hex
            // characters. The newline keeps ("ab","c") and ("a","bc") apart, and a null server or
            // world hashes as empty text.
            using var sha = SHA256.Create();
            string hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(server + "\n" + world)).Take(6).Select(b => b.ToString("x2")));
            return Path.Combine(Folder, $"draft-{hash}.json");
        }

        /// <summary>
        /// Returns null for a missing file or a wrong version. A read or parse error is also logged
        /// as a warning.
        /// </summary>
        public static FeedbackDraft LoadDraft(string server, string world)
        {
            try
            {
                string path = DraftPath(server, world);
                if (!File.Exists(path)) return null;
                var draft = JObject.Parse(File.ReadAllText(path));
                // A missing version field fails this check as well.
                if ((int?)draft["version"] != 1) return null;
                return new FeedbackDraft
                {
                    Name = (string)draft["name"] ?? "",
                    Email = (string)draft["email"] ?? "",
                    Text = (string)draft["text"] ?? "",
                    // Lost files stay listed (the form shows them as such), others can be added.
                    Attachments = draft["attachments"]?.Values<string>()
                        .Where(p => !string.IsNullOrEmpty(p)).ToList() ?? new List<string>()
                };
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Feedback: the saved draft could not be read ({e.Message}).");
                return null;
            }
        }

        /// <summary>Null when saved. An empty draft removes the file. On failure the message is worth showing — the dialog stays up too.</summary>
        public static string SaveDraft(string server, string world, FeedbackDraft draft)
        {
            try
            {
                string path = DraftPath(server, world);
                // A draft with no text, no attachments, no name and no email is deleted instead of
                // saved.
                if (draft == null || (draft.Empty && string.IsNullOrWhiteSpace(draft.Name) && string.IsNullOrWhiteSpace(draft.Email)))
                {
                    if (File.Exists(path)) File.Delete(path);
                    return null;
                }
                Directory.CreateDirectory(Folder);
                var data = new JObject
                {
                    ["version"] = 1,
                    ["server"] = server, ["world"] = world,
                    ["savedAt"] = DateTime.UtcNow.ToString("o"),
                    ["name"] = draft.Name, ["email"] = draft.Email, ["text"] = draft.Text,
                    ["attachments"] = new JArray(draft.Attachments)
                };
                // Writing to ".part" first means an exception during the write leaves the previous
                // draft untouched. File.Move does not overwrite, hence the delete before it.
                File.WriteAllText(path + ".part", data.ToString(Formatting.Indented));
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".part", path);
                return null;
            }
            catch (Exception e)
            {
                Debug.LogError($"Feedback: the draft was not saved ({e.Message}).");
                return $"The draft was not saved: {e.Message}";
            }
        }

        /// <summary>
        /// Any error message from SaveDraft is dropped here.
        /// </summary>
        public static void ClearDraft(string server, string world) => SaveDraft(server, world, null);

        /// <summary>
        /// Missing or unreadable data yields two empty strings instead of failing.
        /// </summary>
        public static (string name, string email) LastSender()
        {
            try
            {
                string path = Path.Combine(Folder, "sender.json");
                if (!File.Exists(path)) return ("", "");
                var data = JObject.Parse(File.ReadAllText(path));
                return ((string)data["name"] ?? "", (string)data["email"] ?? "");
            }
            catch { return ("", ""); }
        }

        /// <summary>
        /// Null values are stored as empty strings. A failure is only logged, never returned to the
        /// caller.
        /// </summary>
        public static void RememberSender(string name, string email)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "sender.json"),
                    new JObject { ["name"] = name ?? "", ["email"] = email ?? "" }.ToString(Formatting.Indented));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Feedback: the name and email were not remembered ({e.Message}).");
            }
        }

        // ----- The pending folder: packages waiting for the next retry, waiting on the player's judgement, or sent on this computer -----

        private static string RecordPath(string package) => package + ".json";

        /// <summary>Writes the index entry beside a package waiting to be sent.</summary>
        public static void RecordPending(string package, string server, string world, string packageId)
        {
            // Overwrites any existing record. With no retry key yet, the package counts as
            // retryable. Callers pass NoServer when there is no server, and PendingFor maps it
            // back to null.
            var record = new JObject
            {
                ["server"] = server,
                ["world"] = world,
                ["packageId"] = packageId,
                ["attempts"] = 0
            };
            File.WriteAllText(RecordPath(package), record.ToString(Formatting.Indented));
        }

        private static JObject ReadRecord(string package)
        {
            // Any failure, a missing file included, yields null.
            try { return JObject.Parse(File.ReadAllText(RecordPath(package))); }
            catch { return null; }
        }

        /// <summary>Packages waiting for a server, oldest first.</summary>
        public static List<string> Pending(string server, string folder = null)
        {
            // Matches the recorded server by exact text, unlike PendingFor, which compares
            // destinations.
            folder ??= PendingFolder;
            if (!Directory.Exists(folder)) return new List<string>();
            return Directory.GetFiles(folder, "*.tar.gz")
                .Where(path => (string)ReadRecord(path)?["server"] == server)
                .OrderBy(File.GetCreationTimeUtc).ToList();
        }

        /// <summary>
        /// Waiting packages whose recorded server maps to the given destination, oldest first.
        /// A package without a server in its record belongs to none.
        /// </summary>
        public static List<string> PendingFor(string server)
        {
            // Looks only in the feedback pending folder. Each recorded server goes through
            // CaptureReports.Destination, NoServer as null, and must equal the given destination.
            if (!Directory.Exists(PendingFolder)) return new List<string>();
            return Directory.GetFiles(PendingFolder, "*.tar.gz")
                .Where(path => { var s = (string)ReadRecord(path)?["server"]; return s != null && CaptureReports.Destination(s == NoServer ? null : s) == server; })
                .OrderBy(File.GetCreationTimeUtc).ToList();
        }

        /// <summary>
        /// A missing record or missing flag counts as retryable; only an explicit false does not.
        /// </summary>
        public static bool Retryable(string package) => (bool?)ReadRecord(package)?["retry"] != false;
        /// <summary>
        /// These counts include refused packages, since those stay in the pending folder.
        /// </summary>
        public static int PendingCount => Directory.Exists(PendingFolder) ? Directory.GetFiles(PendingFolder, "*.tar.gz").Length : 0;
        public static int SentCount => Directory.Exists(SentFolder) ? Directory.GetFiles(SentFolder, "*.tar.gz").Length : 0;
    }

    /// <summary>A feedback note in progress: free text and file paths chosen in the dialog.</summary>
    public sealed class FeedbackDraft
    {
        public string Name = "", Email = "", Text = "";
        public List<string> Attachments = new List<string>();
        /// <summary>
        /// Name and email are ignored here; SaveDraft checks them separately before deleting a
        /// draft.
        /// </summary>
        public bool Empty => string.IsNullOrWhiteSpace(Text) && Attachments.Count == 0;
    }
}
