/*
 * Turns errors into JSON reports and delivers them one at a time to the server behind the client
 * passed to Use. Report builds a body, logs it and queues it, dropping the oldest past 20. TrySend
 * starts SendAsync for the head of the queue only when no send is running, a client is set, the
 * server has not switched reports off and any retry wait has passed. Because TrySend runs only
 * from Use and Report, a waiting report is retried on the next such call after the wait. This
 * class's own log lines carry prefixes that ErrorLog recognises, so they are never reported back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex
{
    public static class ErrorReport
    {
        public const string Route = "dev/errors";
        const double FirstRetrySeconds = 120, LongestRetrySeconds = 900, RequestSeconds = 20;
        const int QueueLimit = 20;
        static Torlavex.Net.AuthorityClient client;
        /// <summary>
        /// Base URL of a server that answered "disabled"; while the client points there, every
        /// TrySend empties the queue instead of sending.
        /// </summary>
        static string refusedBy;
        /// <summary>One report in flight at a time.</summary>
        static bool sending;
        /// <summary>
        /// Realtime seconds before which TrySend waits, set from the retry delay after a failure.
        /// </summary>
        static double nextTry;
        /// <summary>Consecutive failures of the in-flight report, reset by any success.</summary>
        static int failures;
        static readonly List<JObject> queue = new List<JObject>();
        /// <summary>
        /// Cut lengths in characters for the message and stack in the body, and for the one-line
        /// summary logged when no server is connected.
        /// </summary>
        const int MessageLimit = 4000, StackLimit = 8000, OfflineSummaryLimit = 200;

        static string Cut(string text, int limit)
        {
            return text.Length <= limit ? text : text.Substring(0, limit);
        }

        /// <summary>
        /// Returns the first non-empty line after trimming, cut to 200 characters; blank input
        /// gives "(no message)".
        /// </summary>
        static string FirstLine(string text, int limit = OfflineSummaryLimit)
        {
            if (string.IsNullOrWhiteSpace(text)) return "(no message)";
            var trimmed = text.Trim();
            var newlineIndex = trimmed.IndexOfAny(new[] { '\r', '\n' });
            var line = newlineIndex >= 0 ? trimmed.Substring(0, newlineIndex).Trim() : trimmed;
            return line.Length == 0 ? "(no message)" : Cut(line, limit);
        }

        static string ServerLabel(string baseUrl)
        {
            return string.IsNullOrWhiteSpace(baseUrl) ? "(unknown server)" : baseUrl;
        }

        public static int Sent { get; private set; }
        /// <summary>Why the last send could not be made, for tests that watch the queue stand still.</summary>
        public static string LastProblem { get; private set; }
        public static string RefusedBy => refusedBy;

        /// <summary>Reports waiting for a usable server, in order.</summary>
        public static int Waiting => queue.Count;
        /// <summary>The view is where the player is, which is the most useful fact in a report
        /// from a build nobody has watched. The seam keeps platform code out of Shared.</summary>
        public static System.Func<(string view, string site)> Where;

        /// <summary>Sends waiting reports through a connected server.</summary>
        public static void Use(Torlavex.Net.AuthorityClient connected)
        {
            // A null client is ignored, so an earlier connection stays in use.
            if (connected == null) return;
            client = connected;
            TrySend();
        }

        /// <summary>The report body.</summary>
        public static Newtonsoft.Json.Linq.JObject Build(string kind, string message,
            string stack, System.Collections.Generic.IReadOnlyList<string> logLines, string player)
        {
            // Without a Where callback, the view is "unknown" and no site is added.
            var context = Where == null ? (view: "unknown", site: null) : Where();
            var report = new JObject
            {
                ["kind"] = kind,
                ["sentAt"] = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",
                    System.Globalization.CultureInfo.InvariantCulture),
                ["commit"] = BuildInfo.Id,
                ["build"] = BuildInfo.Id,
                ["platform"] = UnityEngine.Application.platform.ToString(),
                ["device"] = Torlavex.Net.ClientIdentity.DeviceName,
                ["os"] = UnityEngine.SystemInfo.operatingSystem,
                ["view"] = context.view
            };
            // The name falls back from the caller's value to the configured display name and then
            // to the default; the key is left out only if all three are null.
            var name = player ?? Torlavex.Net.ServerSetting.DisplayName ?? Torlavex.Net.ClientIdentity.DefaultPlayerName;
            if (name != null) report["player"] = name;
            if (context.site != null) report["site"] = context.site;
            // An empty message, stack or log-line list leaves its key out rather than sending an
            // empty value.
            if (!string.IsNullOrEmpty(message)) report["message"] = Cut(message, MessageLimit);
            if (!string.IsNullOrEmpty(stack)) report["stack"] = Cut(stack, StackLimit);
            if (logLines != null && logLines.Count > 0) report["logLines"] = new JArray(logLines);
            BuildInfo.AddIdentity(report);
            return report;
        }

        /// <summary>Exceptions, logged errors and background-task faults land here.</summary>
        public static void Report(string kind, string message, string stack,
            System.Collections.Generic.IReadOnlyList<string> logLines, string player = null)
        {
            // Nothing is reported while an internal line is being emitted, which keeps the
            // no-server error below from becoming a report of its own.
            if (IsEmittingInternalLog) return;
            var report = Build(kind, message, stack, logLines, player);
            // This line starts with "Error report:", so ErrorLog keeps it but does not report it.
            Debug.Log("Error report: " + report.ToString(Newtonsoft.Json.Formatting.None));
            queue.Add(report);
            while (queue.Count > QueueLimit) queue.RemoveAt(0);
            if (client == null) EmitInternal(() => Debug.LogError($"Error report: no connected server yet; queued {kind} ({queue.Count} waiting): {FirstLine(message)}"));
            else TrySend();
        }

        static void TrySend()
        {
            if (sending || client == null || queue.Count == 0) return;
            var target = client;
            if (refusedBy == target.BaseUrl) { queue.Clear(); return; }
            if (Time.realtimeSinceStartupAsDouble < nextTry) return;
            // Fire and forget. An exception other than AuthorityException leaves the discarded
            // task faulted, and the finally still clears sending.
            _ = SendAsync(target, queue[0]);
        }

        /// <summary>
        /// Servers that have rejected a report at least once; together with the server-and-message
        /// pairs below, these make a repeated rejection log a warning only when its message is new.
        /// </summary>
        static readonly HashSet<string> rejectedServers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static readonly HashSet<string> rejectedReasons = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A global count, not a per-thread one: while any thread is inside EmitInternal,
        /// IsEmittingInternalLog is true everywhere.
        /// </summary>
        static int internalLogDepth;
        public static bool IsEmittingInternalLog => Volatile.Read(ref internalLogDepth) > 0;

        static void EmitInternal(Action emit)
        {
            Interlocked.Increment(ref internalLogDepth);
            try { emit(); }
            finally { Interlocked.Decrement(ref internalLogDepth); }
        }

        /// <summary>
        /// Matches notices raised by this class (key prefix error-report:, compared without case)
        /// and lines starting with "Error report:".
        /// </summary>
        public static bool IsOwnLogLine(string condition)
            => !string.IsNullOrEmpty(condition) &&
               (condition.StartsWith(NoticeLogPrefix, StringComparison.OrdinalIgnoreCase) ||
                condition.StartsWith(InternalLogPrefix, StringComparison.Ordinal));

        const string NoticePrefix = "error-report:";
        const string NoticeLogPrefix = "FailureNotice [" + NoticePrefix;
        const string InternalLogPrefix = "Error report:";

        static string RefusedNoticeKey(string server) => NoticePrefix + "refused:" + server;
        static string RejectedNoticeKey(string server) => NoticePrefix + "rejected:" + server;

        internal static Func<Torlavex.Net.AuthorityClient, string, Newtonsoft.Json.Linq.JObject, System.Threading.CancellationToken, Task> PostForTest;

        static async Task SendAsync(Torlavex.Net.AuthorityClient target, JObject report)
        {
            Torlavex.Net.AuthorityException error;
            sending = true;
            try
            {
                // The request is cancelled after 20 seconds.
                using var deadline = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(RequestSeconds));
                if (PostForTest != null) await PostForTest(target, Route, report, deadline.Token);
                else await target.PostAccountJsonAsync(Route, report, deadline.Token);
                queue.Remove(report);
                Sent++;
                failures = 0;
                LastProblem = null;
                return;
            }
            catch (Torlavex.Net.AuthorityException refused)
            {
                error = refused;
            }
            finally
            {
                sending = false;
            }
            // Only AuthorityException reaches this switch, because success returns inside the try.
            switch (error.Reason)
            {
                // The server has switched reports off: remember it, drop everything queued, and
                // raise a notice keyed by server, so it shows once per server.
                case "disabled":
                {
                    refusedBy = target.BaseUrl;
                    queue.Clear();
                    var server = ServerLabel(target.BaseUrl);
                    FailureNotice.Report(RefusedNoticeKey(server), $"error reports off: {server} {error.Status}", error.Message);
                    break;
                }
                case "client rejected":
                {
                    // Drops only the rejected report, and only if it is still at the head, since
                    // the queue may have changed while the request was out.
                    if (queue.Count > 0 && queue[0] == report) queue.RemoveAt(0);
                    var server = ServerLabel(target.BaseUrl);
                    var firstForServer = rejectedServers.Add(server);
                    var newReason = rejectedReasons.Add(server + "\n" + error.Message);
                    FailureNotice.Report(RejectedNoticeKey(server), $"error report rejected: {server} {error.Status}", error.Message);
                    if (!firstForServer && newReason) Debug.LogWarning($"Error report: rejected by {server} ({error.Status}: {error.Message}).");
                    break;
                }
                default:
                {
                    Debug.LogWarning($"Error report: {error.Describe()}. Waiting {queue.Count}; next try later.");
                    // Status 0 means no answer came from the server.
                    LastProblem = error.Status == 0 ? error.Reason ?? "timed out or unreachable" : $"{error.Status}: {error.Reason}";
                    failures++;
                    // A dead server must not ring the alarm every 20 s for as long
                    // as it stays dead; thinning turns a storm into a murmur.
                    var delay = FirstRetrySeconds * (1 << Math.Min(failures - 1, 4));
                    // With failures at 1, 2 and 3, the wait is 120, 240 and 480 seconds; from the
                    // fourth failure on, the doubled delay (960, then 1920) is capped to 900.
                    nextTry = Time.realtimeSinceStartupAsDouble + Math.Min(delay, LongestRetrySeconds);
                    break;
                }
            }
        }

        /// <summary>Tests only.</summary>
        public static void ResetForTest()
        {
            client = null; refusedBy = null; sending = false; nextTry = 0; failures = 0;
            Sent = 0; LastProblem = null; PostForTest = null;
            Interlocked.Exchange(ref internalLogDepth, 0);
            queue.Clear(); rejectedServers.Clear(); rejectedReasons.Clear();
        }
    }
}
