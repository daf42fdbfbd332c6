/*
 * Keeps an in-memory record, for this run only, of which pack hosts on the local network answered
 * and which went silent. Entries are keyed by scheme and authority. Downloads report through
 * Answered and Silent, and both ignore any URL that IsLan does not class as local, so public hosts
 * never enter the record. Callers use IsSilent to skip a host and HasAnswered as evidence that it
 * worked. Forget wipes everything.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Torlavex.Packs
{
    /// <summary>
    /// What the app has learned during this run about each pack host on the local
    /// network: whether it answered, or went silent. Held for the length of the run
    /// only, and on the device.
    /// </summary>
    public static class LanHosts
    {
        /// <summary>
        /// True means the host answered and false means it went silent; no entry means nothing has
        /// been learned yet. The dictionary is concurrent because downloads report from worker
        /// threads.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> state = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// How long a download waits for an ANSWER before giving up on the host.
        /// </summary>
        public static TimeSpan AnswerTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// A string that does not parse as an absolute URI is used whole as its own key.
        /// </summary>
        static string Key(string url)
        {
            // SCHEME and authority: two hosts on one machine are silent independently,
            // so keying on the machine alone would cross them.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri u) ? u.GetLeftPart(UriPartial.Authority) : url;
        }

        /// <summary>
        /// Whether a pack URL names a machine on the LOCAL network. Decided by the
        /// address itself: a ".local" name, or a private or link-local IP address.
        /// </summary>
        public static bool IsLan(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u)) return false;
            string host = u.DnsSafeHost;
            if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
            if (!IPAddress.TryParse(host, out IPAddress ip)) return false;
            // Checked as byte ranges. IPv4 counts 10.x, 172.16 to 172.31 (the top four bits of the
            // second byte equal 16), 192.168.x and 169.254.x. IPv6 counts fc00::/7 unique-local
            // and fe80::/10 link-local.
            byte[] b = ip.GetAddressBytes();
            if (ip.AddressFamily == AddressFamily.InterNetwork)
                return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168)
                       || (b[0] == 169 && b[1] == 254);
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                return (b[0] & 0xFE) == 0xFC || (b[0] == 0xFE && (b[1] & 0xC0) == 0x80);
            return false;
        }

        /// <summary>
        /// Whether the host has become silent during this run. Once it has, it is not
        /// worth asking again; a good host answers at once and is never in here.
        /// </summary>
        public static bool IsSilent(string url) => state.TryGetValue(Key(url), out bool answered) && !answered;

        /// <summary>
        /// Whether the host answered at least once. A host CAN stop answering partway
        /// through a run, so an answering past is evidence and not a promise.
        /// </summary>
        public static bool HasAnswered(string url) => state.TryGetValue(Key(url), out bool answered) && answered;

        internal static void Answered(string url)
        {
            // TryAdd never overwrites, so a host already marked silent stays silent after a later
            // answer; only Forget clears it.
            if (IsLan(url)) state.TryAdd(Key(url), true);
        }

        /// <summary>
        /// Call when a local host fails to answer. Only the FIRST failure is logged.
        /// </summary>
        internal static void Silent(string url)
        {
            if (!IsLan(url)) return;
            string key = Key(url);
            // Returning before the log means repeated failures log once. A host that had answered
            // is overwritten to false.
            if (state.TryGetValue(key, out bool answered) && !answered) return;
            state[key] = false;
            UnityEngine.Debug.Log("Packs: " + key + ", a pack host on the local network, gave no answer; the app skips it until it starts again.");
        }

        /// <summary>
        /// Forget what was learned, for a host that may be WORKING NOW.
        /// </summary>
        public static void Forget() => state.Clear();
    }
}
