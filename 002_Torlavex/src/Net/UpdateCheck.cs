/*
 * Decides whether a staging build shows a notice about a newer build on the release page. Begin
 * runs at most once. It records whether this is the first launch of the build, then, for a staging
 * build outside a self-test, fetches kit.json without waiting. TryReadKitResponse turns the answer
 * into a JObject or reports why it could not, always under one FailureNotice key. Accept passes
 * the kit to the desktop updater when that is active; otherwise Decide produces the notice that
 * Pending holds until MarkShown. A generation counter lets ResetForTest drop answers to a fetch
 * that was started earlier.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Torlavex.Net
{
    /// <summary>
    /// Staging builds read the release page's kit.json and show a notice when
    /// the page offers a newer staging version. A Dev build, a kit that is not
    /// a staging version, or a failed request logs one line and the client
    /// continues.
    /// </summary>
    public static class UpdateCheck
    {
        /// <summary>
        /// Notice stays null when no notice should be shown. Reason is always set and ends up in
        /// the log.
        /// </summary>
        public sealed class Decision
        {
            public string Notice, Reason;
        }

        /// <summary>
        /// The title must start with "Staging ", followed by 1 to 6 digits with no leading zero,
        /// followed by the end or whitespace. "Staging 42 beta" gives 42, while "Staging 042" and
        /// "Staging 42b" give nothing.
        /// </summary>
        static readonly Regex StagingTitle = new Regex(@"^Staging ([1-9][0-9]{0,5})(?=$|\s)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Every failure is reported under this one key, and every success clears it, so at most
        /// one update-check failure notice is shown.
        /// </summary>
        public const string FailureNoticeKey = "update-check";
        const int TimeoutSeconds = 10;
        /// <summary>
        /// Device preference that holds the label and commit of the last launched build.
        /// </summary>
        public const string LaunchedBuildKey = "torlavex-launched-build-v1";

        public static string KitUrl => ReleaseChannel.KitUrl;
        public static string PageUrl => ReleaseChannel.PageUrl;
        public static string PageName => ReleaseChannel.PageName;

        public static int? StagingOfTitle(string title)
        {
            if (title == null) return null;
            Match match = StagingTitle.Match(title);
            // int.Parse cannot overflow here, because the pattern allows at most six digits.
            return match.Success ? int.Parse(match.Groups[1].Value) : (int?)null;
        }

        // The kit's staging number; a kit without one is read by its title.
        public static int? StagingOf(JObject kit)
        {
            // An integer "staging" field within 1 to 999999 wins. Anything else, for example 0, a
            // string or a missing field, falls back to the title.
            if (kit?["staging"] is JValue v && v.Type == JTokenType.Integer
                && (long)v >= 1 && (long)v <= 999999)
                return (int)(long)v;
            return StagingOfTitle(kit?["title"] is JValue t && t.Type == JTokenType.String ? (string)t : null);
        }

        /// <summary>
        /// Checks run in order, and the first one that fails returns a decision with a reason but
        /// no notice.
        /// </summary>
        public static Decision Decide(int? ownStaging, string ownCommit, JObject kit, string channel = null)
        {
            Decision None(string reason) => new Decision { Reason = reason };

            if (!ownStaging.HasValue)
                return None("this is a Dev build, not a staging version");
            int own = ownStaging.Value;
            if (kit == null)
                return None("the page's kit.json is not a kit description");
            string kitChannel = kit["channel"] is JValue c && c.Type == JTokenType.String ? (string)c : null;
            // A channel mismatch only counts when both channels are known. If either is null, this
            // check is skipped.
            if (channel != null && kitChannel != null && kitChannel != channel)
                return None("the page offers a build of the " + kitChannel + " channel, and this build is of the " + channel + " channel");
            string tag = kit["tag"] is JValue t && t.Type == JTokenType.String ? (string)t : "an unnamed kit";
            int? offered = StagingOf(kit);
            if (!offered.HasValue)
                return None("the page offers " + tag + ", which is not a staging version");
            int staging = offered.Value;
            // With own 40, an offered 40 or lower gives no notice, while 41 goes on to the commit
            // check.
            if (staging <= own)
                return None(string.Format("this build is Staging version {0}; the page offers Staging version {1}", own, staging));
            string commit = kit["commit"] is JValue m && m.Type == JTokenType.String ? (string)m : null;
            // Even a higher staging number gives no notice when it points at the same commit as
            // this build.
            if (SameCommit(ownCommit, commit))
                return None(string.Format("the page's Staging version {0} is the same commit as this build ({1})", staging, commit));
            string label = kit["label"] is JValue l && l.Type == JTokenType.String ? (string)l : null;
            string page = ReleaseChannel.PageNameOf(channel);
            string notice;
            // The wording depends on this build's channel. The kit's label is used only when the
            // kit itself is of the tc channel.
            switch (channel)
            {
                case "tc":
                    notice = (kitChannel == "tc" && label != null ? label : "A newer Testing Checkpoint") + " is available. Download it from " + page + ".";
                    break;
                case "experimental":
                    notice = "A newer Experimental build is available. Download it from " + page + ".";
                    break;
                default:
                    // Also covers a null channel.
                    notice = (kitChannel == "tc" && label != null ? label : "Staging version " + staging) + " is available. Download it from " + page + ".";
                    break;
            }
            return new Decision
            {
                Notice = notice,
                Reason = string.Format("this build is Staging version {0}; the page offers Staging version {1} ({2}{3})",
                    own, staging, tag, label != null ? ", " + label : ""),
            };
        }

        // Two commits are the same when one is a prefix of the other, at seven
        // characters or more.
        static bool SameCommit(string a, string b)
        {
            // Commits that are missing or shorter than seven characters never match. "abc1234" and
            // "ABC1234def" match, because the comparison ignores case.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a.Length < 7 || b.Length < 7)
                return false;
            return a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Includes the commit, so a rebuild under the same label counts as a new build.
        /// </summary>
        public static string LaunchedBuild => BuildInfo.Label + " · " + BuildInfo.Kit.Commit;

        static bool? firstLaunch;

        // Whether this is the first launch of this build on this device; in
        // that launch no optional update notice is shown.
        public static bool FirstLaunch
        {
            // The first read records the launch. Later reads in this process return the cached
            // answer without touching the preferences again.
            get
            {
                if (!firstLaunch.HasValue)
                {
                    bool first = RecordLaunch();
                    firstLaunch = first;
                    return first;
                }
                return firstLaunch.Value;
            }
        }

        static bool RecordLaunch()
        {
            string build = LaunchedBuild;
            string last = DevicePrefs.GetString(LaunchedBuildKey, "");
            // An empty stored value means no build was launched on this device before, and it only
            // changes which log line is written.
            if (last == build)
                return false;
            // Saved at once, so a crash later in this launch still counts this build as launched.
            DevicePrefs.SetString(LaunchedBuildKey, build);
            DevicePrefs.Save();
            Debug.Log(last == ""
                ? "Update check: the first launch on this device (" + build + "). No optional update notice in this launch."
                : "Update check: the first launch of " + build + " on this device (the last launch was " + last + "). No optional update notice in this launch.");
            return true;
        }

        public static void ForgetLaunchForTest()
        {
            // Only the cached answer is cleared. The stored build stays, so the next read returns
            // false unless the preference changed.
            firstLaunch = null;
        }

        /// <summary>
        /// started lets Begin run only once, and shown hides Pending after MarkShown.
        /// </summary>
        static bool started, shown;
        static string pending;
        // Answers to an earlier check are dropped after ResetForTest.
        static int generation;

        public static string Pending => shown ? null : pending;
        public static bool Shown => shown;
        public static void MarkShown() => shown = true;

        public static void Begin()
        {
            if (started) return;
            started = true;
            // Read before the staging and self-test checks, so the launch is recorded in every
            // build.
            _ = FirstLaunch;
            if (!BuildInfo.Staging.HasValue)
            {
                Debug.Log("Update check: off (" + BuildInfo.Label + ", not a staging version).");
                return;
            }
            if (LaunchArguments.Has("-selfTest"))
            {
                Debug.Log("Update check: off in a self-test.");
                return;
            }
            // Not awaited: the fetch carries the current generation, and its exceptions are caught
            // inside FetchAsync.
            _ = FetchAsync(generation);
        }

        static async Task FetchAsync(int asked)
        {
            string url = KitUrl;
            try
            {
                using UnityWebRequest request = UnityWebRequest.Get(url);
                request.timeout = TimeoutSeconds;
                await request.SendWebRequest();
                // If ResetForTest ran while waiting, generation has moved on and this answer is
                // dropped.
                if (asked != generation)
                    return;
                AcceptResponse(request.result, request.responseCode, request.error, request.downloadHandler?.data, url);
            }
            catch (Exception e)
            {
                if (asked != generation) return;
                ReportFetchException("Update check", url, e);
            }
        }

        /// <summary>
        /// Public so that a response can be handed in without a real request. A null url is
        /// reported as KitUrl.
        /// </summary>
        public static void AcceptResponse(UnityWebRequest.Result result, long responseCode, string requestError, byte[] body, string url = null)
        {
            if (TryReadKitResponse("Update check", url ?? KitUrl, result, responseCode, requestError, body, out JObject kit))
                Accept(kit);
        }

        // Reads the kit description from an answer of the release page, or
        // reports why there is none.
        public static bool TryReadKitResponse(string source, string url,
            UnityWebRequest.Result result, long responseCode, string requestError, byte[] body, out JObject kit)
        {
            kit = null;
            string kind = string.IsNullOrWhiteSpace(source) ? "Update check" : source;
            string check = string.IsNullOrWhiteSpace(url) ? KitUrl : url;
            // A connection error is only logged and raises no failure notice.
            if (result == UnityWebRequest.Result.ConnectionError)
            {
                string reason = string.IsNullOrWhiteSpace(requestError) ? result.ToString() : requestError;
                Debug.Log(kind + ": " + check + " did not answer (" + reason + "). No notice.");
                return false;
            }
            // A responseCode of 0 means there is no status. Any other status outside 200–299
            // counts as a failure, even when the result says Success.
            bool failed = responseCode != 0 && (responseCode < 200 || responseCode >= 300);
            if (result != UnityWebRequest.Result.Success || failed)
            {
                string description = failed
                    ? string.Format("Update check returned HTTP {0}. No update notice shown.", responseCode)
                    : "Update check failed. No update notice shown.";
                string detail = kind + ": " + check + " failed (" + DescribeRequestError(result, responseCode, requestError) + ")";
                // The description names the HTTP status when there is one. The detail holds the
                // source, the url and the request error.
                FailureNotice.Report(FailureNoticeKey, description, detail);
                return false;
            }
            if (body == null || body.Length == 0)
            {
                FailureNotice.Report(FailureNoticeKey, "Update check reply could not be parsed. No update notice shown.", kind + ": " + check + " returned an empty reply");
                return false;
            }
            try
            {
                JObject o = AuthorityClient.ParseJson(body);
                if (o == null)
                {
                    FailureNotice.Report(FailureNoticeKey,
                        "Update check reply could not be parsed. No update notice shown.", kind + ": " + check + " returned null JSON");
                    return false;
                }
                // Any JSON object clears an earlier failure notice, even if it later turns out not
                // to describe a kit.
                FailureNotice.Clear(FailureNoticeKey);
                kit = o;
                return true;
            }
            catch (Exception e)
            {
                FailureNotice.Report(FailureNoticeKey, "Update check reply could not be parsed. No update notice shown.",
                    kind + ": " + check + " could not be parsed (" + e.GetType().Name + ": " + e.Message + ")");
                return false;
            }
        }

        internal static void ReportFetchException(string source, string url, Exception error)
        {
            string kind = string.IsNullOrWhiteSpace(source) ? "Update check" : source;
            string check = string.IsNullOrWhiteSpace(url) ? KitUrl : url;
            string failure = error == null ? "unknown error" : error.GetType().Name + ": " + error.Message;
            FailureNotice.Report(FailureNoticeKey, "Update check failed. No update notice shown.", kind + ": " + check + " could not be read (" + failure + ")");
        }

        static string DescribeRequestError(UnityWebRequest.Result result, long responseCode, string requestError)
        {
            // For example, ProtocolError with 404 and "Not Found" gives "ProtocolError, HTTP 404:
            // Not Found".
            bool hasStatus = responseCode > 0;
            bool hasError = !string.IsNullOrWhiteSpace(requestError);
            if (hasStatus && hasError)
                return string.Format("{0}, HTTP {1}: {2}", result, responseCode, requestError);
            if (hasStatus)
                return string.Format("{0}, HTTP {1}", result, responseCode);
            if (hasError)
                return string.Format("{0}: {1}", result, requestError);
            return result.ToString();
        }

        // Takes a kit description: a desktop build hands it to its updater,
        // other builds decide whether to show a notice.
        public static void Accept(JObject kit)
        {
            // Callers that pass a kit directly also clear an earlier failure notice.
            if (kit != null)
                FailureNotice.Clear(FailureNoticeKey);
            if (DesktopUpdate.Active)
            {
                DesktopUpdate.Accept(kit);
                // With the desktop updater active, this class keeps no notice of its own.
                pending = null;
                return;
            }
            // A null kit reaches Decide and yields no notice, with a reason.
            Decision d = Decide(BuildInfo.Staging, BuildInfo.Kit.Commit, kit, BuildInfo.Channel);
            Debug.Log("Update check: " + (d.Notice ?? "no notice") + " (" + d.Reason + ").");
            pending = d.Notice;
        }

        public static void ResetForTest()
        {
            started = shown = false;
            pending = null;
            // Raising generation makes any fetch still running drop its answer. The first-launch
            // cache is kept, because ForgetLaunchForTest handles that.
            generation++;
        }
    }
}
