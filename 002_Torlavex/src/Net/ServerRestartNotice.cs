/*
 * Turns a world server's health reading into at most one player notice per restart. Parse pulls
 * the lastRestart id, time and reason out as short single-line text, FormatNotice builds the fixed
 * sentence, and TakeHealth decides whether to report it. TakeHealth shares two static collections
 * under one lock: the server|id pairs already reported, and the notice key currently active for
 * each server, so a newer restart replaces the older notice instead of adding to it. ResetOnLoad
 * empties both when Unity registers subsystems, so state left from an earlier play session cannot
 * suppress notices.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>
    /// A one-shot notice after the world server reports that it restarted. Every body is
    /// generated here from typed fields; raw crash output is never shown through this notice.
    /// </summary>
    public static class ServerRestartNotice
    {
        /// <summary>
        /// Notice keys are this prefix plus the server|id pair, so the same restart always yields the
        /// same key for both FailureNotice.ReportPlayerAffecting and FailureNotice.Clear.
        /// </summary>
        const string NoticePrefix = "server-restart:";
        const int ReasonLimit = 160;
        const string RecoveryHint = "Check recent changes, or send a report if it repeats.";
        static readonly object gate = new object();
        /// <summary>
        /// Grows by one "server|id" entry per distinct restart and shrinks only in ResetForTest;
        /// comparison ignores case, so ids that differ only in case count as one restart.
        /// </summary>
        static readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> activeNoticeByServer =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public readonly struct Record
        {
            public readonly string Id;
            public readonly string At;
            public readonly string Reason;

            public Record(string id, string at, string reason)
            {
                Id = id;
                At = at;
                Reason = reason;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnLoad()
        {
            ResetForTest();
        }

        /// <summary>The trusted typed fields under <c>lastRestart</c>, or null when absent/invalid.</summary>
        public static Record? Parse(JObject health)
        {
            var last = health?["lastRestart"] as JObject;
            if (last == null) return null;
            // A missing or blank id normalizes to "", and a record without an id is dropped; at
            // and reason may stay "".
            string id = NormalizeSingleLine((string)last["id"], 80);
            if (string.IsNullOrEmpty(id)) return null;
            string at = NormalizeSingleLine((string)last["at"], 64);
            string reason = NormalizeSingleLine((string)last["reason"], ReasonLimit);
            return new Record(id, at, reason);
        }

        /// <summary>The fixed-template player body, with the exact time when it can be shown safely.</summary>
        public static string FormatNotice(Record record,
            Func<DateTimeOffset, DateTimeOffset> toLocalTime = null)
        {
            string time = FormatLocalHourMinute(record.At, toLocalTime);
            return string.IsNullOrEmpty(time)
                ? "Your world restarted after an unexpected stop. " + RecoveryHint
                : "Your world restarted at " + time + " after an unexpected stop. " + RecoveryHint;
        }

        /// <summary>
        /// Reports every distinct restart at most once per server. A new restart on a server
        /// clears that server's previous restart notice first. True when a notice was reported.
        /// </summary>
        public static bool TakeHealth(string baseUrl, JObject health)
        {
            Record record;
            var parsed = Parse(health);
            if (parsed.HasValue) record = parsed.Value;
            else return false;

            // Falls back to the trimmed raw text when the address does not normalize, so a null or
            // malformed baseUrl still gives a stable key ("" for null).
            string server = ServerSetting.Normalize(baseUrl) ?? (baseUrl ?? "").Trim();
            string recordKey = server + "|" + record.Id;
            string key = NoticePrefix + recordKey;
            string clearKey = null;
            lock (gate)
            {
                // Add returns false for a pair already seen, so repeated health readings of the
                // same restart report nothing.
                if (!seen.Add(recordKey)) return false;
                if (activeNoticeByServer.TryGetValue(server, out string previousKey))
                    clearKey = previousKey;
                activeNoticeByServer[server] = key;
            }
            // FailureNotice.Clear runs after the lock is released; equal keys are skipped so the
            // notice about to be reported is not cleared first.
            if (!string.IsNullOrEmpty(clearKey)
                && !string.Equals(clearKey, key, StringComparison.OrdinalIgnoreCase))
            {
                FailureNotice.Clear(clearKey);
            }

            string body = FormatNotice(record);
            string safeReason = NormalizeSingleLine(record.Reason, ReasonLimit);
            // The detail becomes one space-separated log line in the order reason, server, id, at;
            // an empty reason or time is left out.
            var detail = new List<string>(4);
            if (!string.IsNullOrEmpty(safeReason)) detail.Add("reason=" + safeReason);
            detail.Add("server=" + server);
            detail.Add("id=" + record.Id);
            if (!string.IsNullOrEmpty(record.At)) detail.Add("at=" + record.At);
            FailureNotice.ReportPlayerAffecting(key, body, string.Join(" ", detail));
            lock (gate)
            {
                // A newer restart may have taken over while this one was reported.
                if (activeNoticeByServer.TryGetValue(server, out string currentKey)
                    && !string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
                    FailureNotice.Clear(key);
            }
            return true;
        }

        /// <summary>Forgets the seen restarts, for tests that share one static Unity process.</summary>
        public static void ResetForTest()
        {
            lock (gate)
            {
                seen.Clear();
                activeNoticeByServer.Clear();
            }
        }

        /// <summary>Exposed for tests: a plain HH:mm passes as is, a full time is shown in local time.</summary>
        internal static string FormatLocalHourMinute(string at,
            Func<DateTimeOffset, DateTimeOffset> toLocalTime = null)
        {
            if (string.IsNullOrWhiteSpace(at)) return null;
            string typed = at.Trim();
            // Example: "07:30" passes the digit checks, hour 7 and minute 30 are in range, and the
            // text is returned unchanged; "27:30" fails the range check and falls through to the
            // full-time parse.
            if (typed.Length == 5 && typed[2] == ':' && char.IsDigit(typed[0]) && char.IsDigit(typed[1])
                && char.IsDigit(typed[3]) && char.IsDigit(typed[4]))
            {
                int hour = (typed[0] - '0') * 10 + (typed[1] - '0');
                int minute = (typed[3] - '0') * 10 + (typed[4] - '0');
                if (hour <= 23 && minute <= 59) return typed;
            }
            // AssumeUniversal reads a timestamp without an offset as UTC; toLocalTime, when given,
            // replaces the device's time zone so tests get a fixed result.
            if (DateTimeOffset.TryParse(typed, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset instant))
            {
                DateTimeOffset local = toLocalTime != null ? toLocalTime(instant) : instant.ToLocalTime();
                return local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
            // Unparseable text gives null, and FormatNotice then leaves the time out of the
            // sentence.
            return null;
        }

        static string NormalizeSingleLine(string value, int limit)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var builder = new StringBuilder(Math.Min(value.Length, limit));
            bool lastWasSpace = false;
            foreach (char raw in value.Trim())
            {
                if (builder.Length >= limit) break;
                if (raw == '\r' || raw == '\n' || raw == '\t' || char.IsWhiteSpace(raw))
                {
                    if (!lastWasSpace && builder.Length > 0)
                    {
                        builder.Append(' ');
                        lastWasSpace = true;
                    }
                    continue;
                }
                if (char.IsControl(raw)) continue;
                builder.Append(raw);
                lastWasSpace = false;
            }
            return builder.ToString().TrimEnd();
        }
    }
}
