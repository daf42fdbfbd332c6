/*
 * Keeps one action stream id per server, world and site in a JSON object stored in device prefs.
 * For loads the object, reuses a valid id or mints one, and saves only when something changed.
 * Replace overwrites one entry. An unreadable store is reported once and treated as empty, so new
 * streams start. Helpers give the rate-limit backoff and recognise 409 stream conflicts.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net
{
    /// <summary>One action stream id per server, world and site, kept in device prefs so a restarted client resumes its own stream.</summary>
    public static class ClientStreamIds
    {
        public const string Key = "torlavex-client-streams-v1";
        public const string ReadFailureNoticeKey = "client-stream-ids-read";
        public const int RateLimitedReportAfter = 3;
        /// <summary>
        /// Example: server S, world "unity/dev" and site "pacific-flight" give "&lt;normalized
        /// S&gt;|unity/dev|pacific-flight". The raw server is used when normalizing returns null.
        /// </summary>
        public static string KeyFor(string server, string world, string site) => $"{ServerSetting.Normalize(server) ?? server}|{world}|{site}";
        /// <summary>
        /// Ids are 1 to 80 ASCII letters, digits or hyphens.
        /// </summary>
        static readonly Regex Valid = new(@"^[a-zA-Z0-9-]{1,80}$");
        public static bool IsClientId(string value) => value != null && Valid.IsMatch(value);

        /// <summary>The stream id stored under <paramref name="key"/>; a missing or invalid one is replaced by a freshly minted id, written back to <paramref name="ids"/>.</summary>
        public static string Lookup(JObject ids, string key, Func<string> make, out bool changed)
        {
            changed = false;
            // A missing entry, a non-string token or a string failing the pattern all lead to a
            // fresh id.
            if (ids[key] is JValue { Type: JTokenType.String } id && IsClientId((string)id)) return (string)id;
            string minted = make();
            ids[key] = minted;
            changed = true;
            return minted;
        }

        public static string For(string key, Func<string> make)
        {
            var ids = Load();
            string id = Lookup(ids, key, make, out bool changed);
            // Writing only on change avoids a prefs save on every lookup of an existing id.
            if (changed) Save(ids);
            return id;
        }
        public static void Replace(string key, string id)
        {
            var ids = Load();
            // The id is stored without the pattern check, so an invalid one is replaced on the
            // next For.
            ids[key] = id;
            Save(ids);
        }
        static JObject Load()
        {
            try
            {
                // A missing pref reads as an empty object. A successful parse clears any earlier
                // read-failure notice.
                var parsed = JObject.Parse(DevicePrefs.GetString(Key, "{}"));
                FailureNotice.Clear(ReadFailureNoticeKey);
                return parsed;
            }
            catch (Exception e)
            {
                FailureNotice.Report(ReadFailureNoticeKey, "Stored action stream IDs could not be read; starting new streams.", $"{Key}: {e.GetType().Name}: {e.Message}");
                // The next For then mints a new id, and its save overwrites the unreadable stored
                // text.
                return new JObject();
            }
        }
        static void Save(JObject ids) { DevicePrefs.SetString(Key, ids.ToString(Newtonsoft.Json.Formatting.None)); DevicePrefs.Save(); }

        /// <summary>Backoff after a rate limit: 300 ms, doubling, capped at 10 s.</summary>
        public static TimeSpan RateLimitedWait(int inARow) => TimeSpan.FromMilliseconds(Math.Min(10000, 300 * Math.Pow(2, Math.Max(0, Math.Min(inARow, 16) - 1))));

        /// <summary>A 409 with one of these codes is a stream conflict, not a refused action.</summary>
        public static bool IsStreamConflict(int status, string error) => status == 409
            && (error == "sequence-gap" || error == "receipt-expired-reload-required" || error == "action-id-reused");
    }
}
