/*
 * Decides whether a desktop copy should show a one-line notice that a newer release exists.
 * Consider starts at most one fetch per launch; FetchAsync reads the kit description with a
 * 10-second timeout and passes the answer to AcceptResponse, which hands a readable kit to Accept
 * and Decide. The resulting line waits in pending until MarkShown sets shown and stores today's
 * UTC date, which Decide compares against to show the notice at most once a day. A generation
 * counter ties each fetch to the reset cycle it began in, so ResetForTest causes any answer still
 * in flight to be dropped.
 */
using System;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>
    /// One line, at most once a day, telling a desktop player that a newer release is ready.
    /// Comparison-only: never downloads, never relaunches.
    /// </summary>
    public static class ServerVersionNotice
    {
        /// <summary>The day the notice last showed (yyyy-MM-dd UTC).</summary>
        const string ShownDateKey = "torlavex-update-notice-date-v1";
        const int TimeoutSeconds = 10;
        /// <summary>
        /// started blocks a second check in the same launch; shown hides Pending after MarkShown
        /// without discarding the line.
        /// </summary>
        static bool started, shown;
        static string pending;
        /// <summary>Invalidates a pending request after ResetForTest.</summary>
        static int generation;

        /// <summary>The release page to download from.</summary>
        public static string DownloadUrl => ReleaseChannel.PageName;

        /// <summary>The line to show, until it has been shown.</summary>
        public static string Pending => shown ? null : pending;

        /// <summary>
        /// At most one release check per launch, and only on a Mac or Windows copy outside a
        /// self-test; the reason for not asking goes to the log.
        /// </summary>
        public static void Consider()
        {
            if (started) return;
            started = true;
            if (!DesktopUpdate.OnDesktop)
            {
                Debug.Log($"Update check (connected): off on {DesktopUpdate.Platform}: only a Mac or Windows copy asks again.");
                return;
            }
            if (LaunchArguments.Has("-selfTest"))
            {
                Debug.Log("Update check (connected): off in a self-test.");
                return;
            }
            // The task is not awaited; its result and its errors are handled inside FetchAsync.
            FetchAsync(generation);
        }

        /// <summary>A release ask's answer, tested without Unity.</summary>
        public static void AcceptResponse(UnityEngine.Networking.UnityWebRequest.Result result,
            long responseCode, string requestError, byte[] body, Func<string> today = null, string url = null)
        {
            if (UpdateCheck.TryReadKitResponse("Update check (connected)", url ?? UpdateCheck.KitUrl,
                result, responseCode, requestError, body, out JObject kit))
                Accept(kit, today);
        }

        /// <summary>A released kit's claim (or its absence), tested without Unity.</summary>
        public static void Accept(JObject kit, Func<string> today = null)
        {
            // Any readable kit clears an earlier update-check failure notice, even when no newer
            // release follows.
            if (kit != null) FailureNotice.Clear("update-check");
            if (DesktopUpdate.Active)
            {
                // When DesktopUpdate is active it takes the kit, and no text line is kept.
                DesktopUpdate.Accept(kit);
                pending = null;
                return;
            }
            pending = Decide(BuildInfo.Kit.Commit, BuildInfo.Staging, DesktopUpdate.Platform, kit, today, BuildInfo.Channel);
            Debug.Log($"Update check (connected): {pending ?? "no notice"}.");
        }

        /// <summary>
        /// The line to show, or null for silence. A download platform's own staging must be
        /// known; the channel must match when stated; a Windows copy needs a Windows kit; the
        /// released staging must be strictly newer; the release's commit must differ from ours,
        /// if the kit says it; and the notice must not have shown today.
        /// </summary>
        public static string Decide(string ownCommit, int? ownStaging, RuntimePlatform platform, JObject kit,
            Func<string> today = null, string channel = null)
        {
            if (!IsDownloadPlatform(platform, out bool isWindows)) return null;
            if (!ownStaging.HasValue) return null;
            if (kit == null) return null;
            // The channel filter applies only when both our channel and a string channel in the
            // kit are known; a kit without one passes.
            if (channel != null && kit["channel"] is JValue channelValue
                && channelValue.Type == JTokenType.String && (string)channelValue != channel) return null;
            if (isWindows && !(kit["windows"] is JObject)) return null;
            int? released = UpdateCheck.StagingOf(kit);
            // The lifted comparison is false when the released staging is null, so an unknown
            // release gives silence. Example: ours 41 and the kit's 42 continue; the kit's 41 or
            // 40 stop here.
            if (!(released > ownStaging)) return null;
            string commit = kit["commit"] is JValue v && v.Type == JTokenType.String ? (string)v : null;
            // A kit naming our own commit gives silence even when its staging number is higher.
            if (SameCommit(ownCommit, commit)) return null;
            string date = today != null ? today() : DateTime.UtcNow.ToString("yyyy-MM-dd");
            // The date is compared as yyyy-MM-dd UTC text, so the notice can show again once the
            // UTC day changes.
            if (DevicePrefs.GetString(ShownDateKey, "") == date) return null;
            return $"A newer version is ready: get it at {ReleaseChannel.PageNameOf(channel)}.";
        }

        static bool IsDownloadPlatform(RuntimePlatform platform, out bool isWindows)
        {
            isWindows = platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor;
            return isWindows || platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor;
        }

        /// <summary>Two commits name the same release when one is a prefix of the other.</summary>
        static bool SameCommit(string a, string b)
        {
            // Both commits need at least 7 characters, so "abc1234" and "abc1234ef" match,
            // ignoring case, while a shorter or missing commit never counts as the same.
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && a.Length >= 7 && b.Length >= 7
                && (a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Marks the notice shown and remembers the day.</summary>
        public static void MarkShown() => MarkShown(null);

        public static void MarkShown(Func<string> today)
        {
            shown = true;
            // The stored date uses the same format as Decide's comparison; today lets tests fix
            // the day.
            DevicePrefs.SetString(ShownDateKey, today != null ? today() : DateTime.UtcNow.ToString("yyyy-MM-dd"));
        }

        public static void ResetForTest()
        {
            started = shown = false;
            pending = null;
            // Bumping generation makes a fetch started before the reset see a mismatch and drop
            // its answer.
            generation++;
        }

        static async System.Threading.Tasks.Task FetchAsync(int asked)
        {
            string url = UpdateCheck.KitUrl;
            try
            {
                using var request = UnityEngine.Networking.UnityWebRequest.Get(url);
                request.timeout = TimeoutSeconds;
                await request.SendWebRequest();
                // Checked after the await so that a reset during the request discards the late
                // answer.
                if (asked != generation)
                    return;
                AcceptResponse(request.result, request.responseCode, request.error, request.downloadHandler?.data, url: url);
            }
            catch (Exception e)
            {
                // A failure from a request started before a reset is not reported either.
                if (asked != generation)
                    return;
                UpdateCheck.ReportFetchException("Update check (connected)", url, e);
            }
        }
    }
}
