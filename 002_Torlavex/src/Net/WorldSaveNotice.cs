/*
 * Converts the worldSave section of a health response into notice text for players. Parse reads
 * the JSON leniently: it clamps counts, cuts strings to single lines, and returns null when no
 * known key is present. FormatStandingNotice picks its wording from keywords in a raw server
 * error. FormatDropNotice combines a local time with the wording from FormatLostDuration.
 * Per-server state sits in a case-insensitive dictionary alongside an active server name, and
 * ResetForTest clears both under one lock at load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net
{
    /// <summary>
    /// Turns the server's `worldSave` health into player-facing notice text: a
    /// standing notice that explains why the world isn't saving, and an
    /// acknowledgement toast when a save is actually lost.
    /// </summary>
    public static class WorldSaveNotice
    {
        private const string StandingNoticePrefix = "world-save:";
        private const string DropNoticePrefix = "world-save-drop:";
        /// <summary>
        /// Character cap applied to server message text in Parse; timestamps use a separate cap of
        /// 64.
        /// </summary>
        private const int MessageLimit = 160;
        /// <summary>
        /// Lock object taken by ResetForTest while it clears statesByServer and activeServer.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "Alpha" and "alpha" map to the same ServerState.
        /// </summary>
        private static readonly Dictionary<string, ServerState> statesByServer =
            new Dictionary<string, ServerState>(StringComparer.OrdinalIgnoreCase);
        private static string activeServer;

        /// <summary>
        /// Per-server bookkeeping record; SeenDrops compares case-insensitively, like the outer
        /// dictionary.
        /// </summary>
        private sealed class ServerState
        {
            public bool Initialized;
            public int LastSaveFailures;
            public int LastReportedFailureCount;
            public int Generation;
            public string ActiveStandingNoticeKey;
            public string ActiveDropNoticeKey;
            public readonly HashSet<string> SeenDrops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Diagnostic detail for the most recent failed save.</summary>
        public readonly struct FailureRecord
        {
            public readonly string At;
            public readonly string Message;

            public FailureRecord(string at, string message)
            {
                At = at;
                Message = message;
            }
        }

        /// <summary>The unsaved drop the server recorded for the failure.</summary>
        public readonly struct DropRecord
        {
            public readonly string At;
            public readonly string Message;
            public readonly int LostSeconds;

            public DropRecord(string at, string message, int lostSeconds)
            {
                At = at;
                Message = message;
                LostSeconds = lostSeconds;
            }
        }

        /// <summary>
        /// World-saving health as last reported by `/api/health`. Absent from an old
        /// server's payload (<see cref="Parse"/> returns null). <see cref="SaveFailing"/>
        /// is the live "latest save attempt failed" signal; the optional details are
        /// diagnostic.
        /// </summary>
        public readonly struct HealthState
        {
            public readonly int SaveFailures;
            /// <summary>
            /// Null when the key is missing or is not a JSON boolean, so a caller can tell
            /// "unknown" apart from false.
            /// </summary>
            public readonly bool? SaveFailing;
            public readonly FailureRecord? LastSaveFailure;
            public readonly DropRecord? LastSaveDrop;

            public HealthState(
                int saveFailures,
                bool? saveFailing,
                FailureRecord? lastSaveFailure,
                DropRecord? lastSaveDrop)
            {
                SaveFailures = saveFailures;
                SaveFailing = saveFailing;
                LastSaveFailure = lastSaveFailure;
                LastSaveDrop = lastSaveDrop;
            }
        }

        /// <summary>
        /// Runs at Unity's SubsystemRegistration stage on each startup and clears the static
        /// dictionary and active server, so no entries carry over between play sessions when domain
        /// reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnLoad()
        {
            ResetForTest();
        }

        /// <summary>
        /// Parses the `worldSave` object from a `/api/health` response. Returns null
        /// for an absent or unrecognized payload so a missing/older server degrades
        /// to "no notice", never to an error.
        /// </summary>
        public static HealthState? Parse(JObject health)
        {
            if (health == null) return null;
            bool hasFailures = health.TryGetValue("saveFailures", out JToken failuresToken);
            bool hasFailing = health.TryGetValue("saveFailing", out JToken failingToken);
            bool hasFailure = health.TryGetValue("lastSaveFailure", out JToken failureToken);
            bool hasDrop = health.TryGetValue("lastSaveDrop", out JToken dropToken);
            // Returns null only when none of the four keys exists. A key that is present with the
            // wrong type still yields a HealthState with defaults: {"saveFailures":"3"} gives
            // SaveFailures 0 and SaveFailing null.
            if (!hasFailures && !hasFailing && !hasFailure && !hasDrop)
            {
                return null;
            }

            int saveFailures = 0;
            // Only a JSON integer counts, and negative values clamp to 0.
            if (hasFailures && failuresToken != null && failuresToken.Type == JTokenType.Integer)
            {
                saveFailures = Math.Max(0, failuresToken.Value<int>());
            }
            bool? saveFailing = null;
            if (hasFailing && failingToken != null && failingToken.Type == JTokenType.Boolean)
            {
                saveFailing = failingToken.Value<bool>();
            }

            FailureRecord? failure = null;
            if (hasFailure && failureToken is JObject failureObj)
            {
                string at = NormalizeSingleLine((string)failureObj["at"], 64);
                string message = NormalizeSingleLine((string)failureObj["message"], MessageLimit);
                // The failure record is kept only if its timestamp or its message is non-empty
                // after normalizing; whitespace-only fields count as empty.
                if (!string.IsNullOrEmpty(at) || !string.IsNullOrEmpty(message))
                {
                    failure = new FailureRecord(at, message);
                }
            }

            DropRecord? drop = null;
            if (hasDrop && dropToken is JObject dropObj)
            {
                string at = NormalizeSingleLine((string)dropObj["at"], 64);
                string message = NormalizeSingleLine((string)dropObj["message"], MessageLimit);
                int lost = 0;
                // Both integers and floats are accepted. Math.Round uses its default
                // midpoint-to-even rule, so 2.5 becomes 2 and 3.5 becomes 4, and negatives then
                // clamp to 0.
                if (dropObj.TryGetValue("lostSeconds", out JToken lostToken) && lostToken != null &&
                    (lostToken.Type == JTokenType.Integer || lostToken.Type == JTokenType.Float))
                {
                    lost = Math.Max(0, (int)Math.Round(lostToken.Value<double>()));
                }
                // A drop that has only a positive lostSeconds is still kept, even without a time
                // or message.
                if (!string.IsNullOrEmpty(at) || !string.IsNullOrEmpty(message) || lost > 0)
                {
                    drop = new DropRecord(at, message, lost);
                }
            }

            return new HealthState(saveFailures, saveFailing, failure, drop);
        }

        /// <summary>
        /// Takes one health reading of a server. While its latest save fails, a standing notice
        /// (one per server) says why, reported again only when the failure count moves, and
        /// cleared once saves succeed. A lost save that has not been seen reports its drop notice
        /// once, in place of the server's earlier one; the drop already on record at a server's
        /// first reading happened before this game was there and is only marked seen. A failure
        /// count that falls means the server began counting afresh, a new generation, so drop
        /// identities built from the counts cannot repeat an old one. Returns whether a notice
        /// was reported.
        /// </summary>
        public static bool TakeHealth(string baseUrl, JObject health)
        {
            var parsed = Parse(health);
            if (!parsed.HasValue) return false;
            var reading = parsed.Value;
            string server = ServerSetting.Normalize(baseUrl) ?? (baseUrl ?? "").Trim();
            var clear = new List<string>(2);
            var report = new List<(string key, string body, string detail)>(2);
            lock (gate)
            {
                activeServer = server;
                if (!statesByServer.TryGetValue(server, out var state))
                    statesByServer[server] = state = new ServerState();
                if (state.Initialized && reading.SaveFailures < state.LastSaveFailures) state.Generation++;

                if (reading.SaveFailing == true)
                {
                    string key = StandingNoticePrefix + server;
                    if (state.ActiveStandingNoticeKey != key || state.LastReportedFailureCount != reading.SaveFailures)
                    {
                        var failure = reading.LastSaveFailure;
                        report.Add((key, FormatStandingNotice(failure?.Message),
                            BuildLogDetail(server, reading.SaveFailures, failure?.At, failure?.Message, null)));
                        state.ActiveStandingNoticeKey = key;
                        state.LastReportedFailureCount = reading.SaveFailures;
                    }
                }
                else if (reading.SaveFailing == false && state.ActiveStandingNoticeKey != null)
                {
                    clear.Add(state.ActiveStandingNoticeKey);
                    state.ActiveStandingNoticeKey = null;
                    state.LastReportedFailureCount = 0;
                }

                if (reading.LastSaveDrop is DropRecord drop)
                {
                    string id = DropIdFor(state.Generation, reading.SaveFailures, drop);
                    if (state.SeenDrops.Add(id) && state.Initialized)
                    {
                        string key = DropNoticePrefix + server + "|" + id;
                        if (state.ActiveDropNoticeKey != null && state.ActiveDropNoticeKey != key) clear.Add(state.ActiveDropNoticeKey);
                        state.ActiveDropNoticeKey = key;
                        report.Add((key, FormatDropNotice(drop.LostSeconds, drop.At),
                            BuildLogDetail(server, reading.SaveFailures, drop.At, drop.Message, drop.LostSeconds)));
                    }
                }

                state.LastSaveFailures = reading.SaveFailures;
                state.Initialized = true;
            }
            // The notices are told outside the lock, as ServerRestartNotice does.
            foreach (var key in clear) FailureNotice.Clear(key);
            foreach (var (key, body, detail) in report) FailureNotice.ReportPlayerAffecting(key, body, detail);
            return report.Count > 0;
        }

        /// <summary>
        /// Standing-notice copy that turns a raw server error into a plain, actionable
        /// statement. Only the well-known storage tokens get bespoke wording; everything
        /// else gets the generic "your world can't be saved" line.
        /// </summary>
        public static string FormatStandingNotice(string rawServerMessage)
        {
            if (!string.IsNullOrWhiteSpace(rawServerMessage))
            {
                // The storage-full check runs first, so a message that mentions both ENOSPC and
                // EACCES gets the storage-full wording. Matching is a case-insensitive substring
                // search, so a token inside a longer error still matches.
                if (ContainsAnyIgnoreCase(rawServerMessage,
                        "ENOSPC", "no space left", "disk full", "storage full"))
                {
                    return "Your world isn't saving because storage is full. "
                         + "Free up space, or send a report.";
                }
                if (ContainsAnyIgnoreCase(rawServerMessage,
                        "EACCES", "EPERM", "EROFS", "permission denied", "read-only"))
                {
                    return "Your world isn't saving because storage can't be written. "
                         + "Check permissions, or send a report.";
                }
            }
            // Null, blank and unmatched messages all fall through to this generic line.
            return "Your world isn't saving right now. Send a report if it continues.";
        }

        /// <summary>
        /// The owner-readable acknowledgement toast for a lost save, with the drop
        /// duration stated in plain words. It never exposes the server path or raw
        /// error token.
        /// </summary>
        public static string FormatDropNotice(int lostSeconds, string at = null,
            Func<DateTimeOffset, DateTimeOffset> toLocalTime = null)
        {
            string time = ServerRestartNotice.FormatLocalHourMinute(at, toLocalTime);
            string lost = FormatLostDuration(lostSeconds);
            // An empty time result drops the " at ..." clause entirely instead of leaving a
            // dangling word.
            string when = !string.IsNullOrEmpty(time) ? " at " + time : "";
            // FormatLostDuration returns empty for zero or negative seconds, which selects the
            // wording without a duration.
            if (string.IsNullOrEmpty(lost))
            {
                return "World save failed" + when + "; recent unsaved changes were lost. "
                     + "Check recent work, or send a report.";
            }
            return "World save failed" + when + "; changes from the last " + lost
                + " were lost. Check recent work, or send a report.";
        }

        /// <summary>
        /// Plain-language duration for a lost-change window: show at most two units
        /// ("1 minute 25 seconds", "2 minutes", "42 seconds"). Past five minutes the
        /// sub-minute detail stops carrying meaning, so it rounds to whole minutes.
        /// </summary>
        public static string FormatLostDuration(int lostSeconds)
        {
            if (lostSeconds <= 0) return "";
            if (lostSeconds == 1) return "1 second";
            if (lostSeconds < 60)
            {
                return lostSeconds.ToString(CultureInfo.InvariantCulture) + " seconds";
            }
            // 85 seconds gives minutes 1 and seconds 25, producing "1 minute 25 seconds"; 120
            // takes the seconds == 0 branch and gives "2 minutes".
            int minutes = lostSeconds / 60;
            int seconds = lostSeconds % 60;
            if (seconds == 0)
            {
                return minutes == 1 ? "1 minute" : minutes.ToString(CultureInfo.InvariantCulture) + " minutes";
            }
            if (minutes < 5)
            {
                string m = minutes == 1 ? "1 minute" : minutes.ToString(CultureInfo.InvariantCulture) + " minutes";
                string s = seconds == 1 ? "1 second" : seconds.ToString(CultureInfo.InvariantCulture) + " seconds";
                return m + " " + s;
            }
            // Adding 30 before the integer division rounds to the nearest minute with halves going
            // up: 329 seconds becomes 5 minutes and 330 becomes 6.
            int totalMinutes = (lostSeconds + 30) / 60;
            return totalMinutes.ToString(CultureInfo.InvariantCulture) + " minutes";
        }

        /// <summary>
        /// Clears all per-server state and the active server under the lock; ResetOnLoad also calls
        /// it.
        /// </summary>
        public static void ResetForTest()
        {
            lock (gate)
            {
                statesByServer.Clear();
                activeServer = null;
            }
        }

        private static string DropIdFor(int generation, int saveFailures, DropRecord drop)
        {
            // The drop's timestamp serves as its identity when present. Otherwise the identity is
            // built from generation, failure count and lost seconds, so generation 2 with 3
            // failures and 45 seconds gives "g2-c3-s45".
            if (!string.IsNullOrEmpty(drop.At)) return drop.At;
            return $"g{generation}-c{saveFailures}-s{drop.LostSeconds}";
        }

        private static bool ContainsAnyIgnoreCase(string text, params string[] needles)
        {
            foreach (string needle in needles)
            {
                // The comparison is ordinal and case-insensitive, so no culture rules affect
                // matching of the error tokens.
                if (text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Produces key=value pairs in a fixed order, leaving out lostSeconds when null and reason
        /// and at when empty. lostSeconds 45, 3 failures, message "disk full" and server "alpha"
        /// give "lostSeconds=45 failures=3 reason=disk full server=alpha". The reason value is not
        /// quoted, so it may itself contain spaces.
        /// </summary>
        private static string BuildLogDetail(string server, int saveFailures, string at,
            string message, int? lostSeconds)
        {
            var parts = new List<string>(6);
            if (lostSeconds.HasValue)
                parts.Add("lostSeconds=" + lostSeconds.Value.ToString(CultureInfo.InvariantCulture));
            parts.Add("failures=" + saveFailures.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(message)) parts.Add("reason=" + message);
            parts.Add("server=" + server);
            if (!string.IsNullOrEmpty(at)) parts.Add("at=" + at);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Collapses each run of whitespace, line breaks and tabs included, into one space and
        /// drops other control characters. It stops once limit characters are written, so "
        /// a\r\n\tb " becomes "a b".
        /// </summary>
        private static string NormalizeSingleLine(string value, int limit)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var chars = new System.Text.StringBuilder(Math.Min(value.Length, limit));
            bool pendingSpace = false;
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char ch = trimmed[i];
                // The cap is checked before appending, so the result never exceeds limit
                // characters.
                if (chars.Length >= limit) break;
                if (ch == '\r' || ch == '\n' || ch == '\t' || char.IsWhiteSpace(ch))
                {
                    // Skipping a space while chars is empty keeps the output from starting with
                    // one. pendingSpace survives dropped control characters, so a space, a control
                    // character and another space still give a single space.
                    if (!pendingSpace && chars.Length > 0)
                    {
                        chars.Append(' ');
                        pendingSpace = true;
                    }
                    continue;
                }
                if (char.IsControl(ch)) continue;
                chars.Append(ch);
                pendingSpace = false;
            }
            // Removes a space left at the end when the cap or the input stops right after
            // whitespace.
            return chars.ToString().TrimEnd();
        }
    }
}
