/*
 * Stores development authority tokens per server as one JSON object under Key in DevicePrefs. Each
 * server's entry holds the current token, up to KeptPrevious older ones and a save time. Remember
 * writes a new token and shifts the old current one into the previous list. For gathers every
 * stored token that may apply to a server, in priority order and without duplicates, and adds the
 * single token under LegacyKey last. Both parse the whole store through Read on every call.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>
    /// The development authority token, per server: the current token for each server,
    /// with up to 8 previous tokens kept beside it.
    /// Local development only; <see cref="ReleaseToken"/> never reads this.
    /// </summary>
    public static class DevelopmentTokens
    {
        public const string Key = "torlavex-local-authority-tokens-v2";
        public const string LegacyKey = "torlavex-local-authority-token-v1";
        /// <summary>Up to 8 previous tokens are kept per server.</summary>
        public const int KeptPrevious = 8;

        // The identity key for an address.
        static string ServerKey(string server, string serverId = null) =>
            ServerSetting.IdentityKey(server, serverId);

        static JObject Read()
        {
            // With nothing stored, the default "{}" parses to an empty store. A parse failure
            // becomes InvalidOperationException, and since Remember reads before it writes, it
            // never writes over unreadable data.
            try { return JObject.Parse(DevicePrefs.GetString(Key, "{}")); }
            catch (Exception ex) { throw new InvalidOperationException(
                $"The stored development tokens ({Key}) are unreadable: {ex.Message}. They are kept as they are; report this to the team."); }
        }

        /// <summary>
        /// Requires exactly 64 lowercase hex characters, so uppercase or shorter values are
        /// rejected. The null and length tests run before the regex.
        /// </summary>
        static bool IsToken(string token) =>
            token != null && token.Length == 64 && Regex.IsMatch(token, @"^[a-f0-9]{64}$");

        /// <summary>Every authority this build holds for the server: the exact
        /// pin first, then the normalized address's entries, other local addresses' entries
        /// for a local server, and any legacy single token; distinct.</summary>
        public static List<string> For(string server, string serverId = null)
        {
            var list = new List<string>();
            JObject store = Read();
            // THIS server's own entries first: a session generation belongs to one authority.
            string key = ServerKey(server, serverId);
            string currentIdentity = ServerSetting.Normalize(server);
            // Adds an entry's current token, then its previous tokens in stored order, skipping
            // non-tokens and any token already listed.
            void add(JToken value)
            {
                if (value is not JObject from) return;
                string token = (string)from["token"];
                if (token != null && IsToken(token) && !list.Contains(token)) list.Add(token);
                if (from["previous"] is JArray previous)
                    foreach (JToken older in previous)
                    {
                        string old = (string)older;
                        if (old != null && IsToken(old) && !list.Contains(old)) list.Add(old);
                    }
            }
            add(store[key]);
            // When the identity key equals the normalized address, the second lookup would only
            // repeat the first, so it is skipped.
            if (key != currentIdentity)
            {
                add(store[currentIdentity]);
                if (key.StartsWith("local-server:", StringComparison.Ordinal))
                {
                    foreach (var property in store.Properties())
                        if (property.Name != currentIdentity &&
                            property.Name.StartsWith("http://", StringComparison.Ordinal) &&
                            ServerSetting.IsLocal(property.Name))
                            add(property.Value);
                }
            }
            string legacy = DevicePrefs.GetString(LegacyKey, null); // real localStorage/file on every platform
            // a non-token legacy entry is inert — a stray empty value must not make a
            // request ride a blank token
            if (IsToken(legacy) && !list.Contains(legacy)) list.Add(legacy);
            // Example: the key's entry holds current A with previous [B], the normalized entry
            // holds current B, and the legacy token is C; the result is [A, B, C].
            return list;
        }

        /// <summary>Remember a client-token answer for this server — the token replaces this
        /// server's current one, which moves to the front of its previous list. Rejects a
        /// non-token.</summary>
        public static void Remember(string server, string token, string serverId = null)
        {
            if (!IsToken(token))
                throw new ArgumentException("Not a development token.");
            JObject store = Read();
            string key = ServerKey(server, serverId);
            JObject from = store[key] as JObject ?? new JObject();
            JArray previous = from["previous"] as JArray ?? new JArray();
            string current = (string)from["token"];
            if (current == token) return; // already current: nothing to move
            // Example: current A, previous [B, C], new token D. Any copies of A or D are removed,
            // A goes to the front giving [A, B, C], and D becomes current. A ninth previous entry
            // would be dropped from the end.
            if (IsToken(current))
            {
                // the current token joins the previous list, without a duplicate
                for (int i = previous.Count - 1; i >= 0; i--)
                    if ((string)previous[i] == current || (string)previous[i] == token)
                        previous.RemoveAt(i);
                previous.Insert(0, current);
                while (previous.Count > KeptPrevious) previous.RemoveAt(previous.Count - 1);
            }
            from["token"] = token;
            from["previous"] = previous;
            from["savedAt"] = DateTime.UtcNow.ToString("o");
            store[key] = from;
            // The whole store is rewritten in compact form on every change, not just this server's
            // entry.
            DevicePrefs.SetString(Key, store.ToString(Newtonsoft.Json.Formatting.None));
            DevicePrefs.Save(); // a gesture-path write on web reaches disk the same gesture
        }
    }
}
