/*
 * Chooses, validates and stores the world server address and the per-world player identity. Every
 * address goes through Normalize before it is compared, used as a key or saved, so one world maps
 * to one string. ForLaunch picks this launch's server from the -connect link (read by Parse), then
 * the -authority argument or environment variable, then the saved setting, then the default;
 * LoadSaved and Save keep the choice in DevicePrefs as a small JSON object and raise or clear the
 * unreadable-setting notice. PlayerIdFor keeps a JSON map from IdentityKey to a random 32-hex id
 * in DevicePrefs, and DisplayName stores the trimmed player name next to it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>
    /// Which world the game plays on: an address via the <c>-connect</c> launch argument,
    /// else the <c>-authority</c> argument or the <c>TORLAVEX_AUTHORITY</c> environment variable,
    /// else whatever the player chose before, else the default world.
    /// </summary>
    public sealed class ServerSetting
    {
        public string Server;
        public string Label = "";

        /// <summary>The prefs keys for the chosen server, the player ids and the player name, and the unreadable-setting notice key.</summary>
        public const string ServerKey = "torlavex-server-v1";
        public const string ReadFailureNoticeKey = "server-setting-read";
        public const string PlayerIdsKey = "torlavex-player-ids-v1";
        public const string PlayerNameKey = "torlavex-player-name-v1";

        /// <summary>The link a QR code holds: the game connects to that world.</summary>
        public const string UriPrefix = "torlavexation://connect?";

        /// <summary>
        /// LoadSaved swaps a saved choice on any of these hosts for the hosted default.
        /// </summary>
        static readonly string[] RetiredHosts = { "legacy-host.example" };
        const int MaxLabel = 60;

        /// <summary>Reads a <see cref="UriPrefix"/> link; null means no valid server address.</summary>
        public static ServerSetting Parse(string uri, out string problem)
        {
            problem = null;
            string value = uri?.Trim() ?? "";
            if (!value.StartsWith(UriPrefix, StringComparison.OrdinalIgnoreCase))
            {
                problem = "This is not a Torlavexation server code. It must start with torlavexation://connect.";
                return null;
            }
            var fields = new System.Collections.Generic.Dictionary<string, string>();
            // Fields are split on '&' and '=' by hand: a repeated name keeps its last value, a
            // name without '=' gets "", and '+' is read as a space before percent-decoding.
            foreach (string part in value.Substring(UriPrefix.Length).Split('&'))
            {
                if (part.Length == 0) continue;
                int at = part.IndexOf('=');
                string name = at < 0 ? part : part.Substring(0, at);
                fields[name] = at < 0 ? "" : Uri.UnescapeDataString(part.Substring(at + 1).Replace('+', ' '));
            }
            // Only exactly "1" is accepted, so a missing v and any other version both give the
            // update-the-app problem.
            if (!fields.TryGetValue("v", out string version) || version != "1")
            {
                problem = "This server code is for a newer version of the app. Update the app, then scan it again.";
                return null;
            }
            string server = fields.TryGetValue("server", out string s) ? Normalize(s) : null;
            if (server == null)
            {
                problem = "This server code has no valid server address (http:// or https://).";
                return null;
            }
            string label = fields.TryGetValue("label", out string l) ? l.Trim() : "";
            // The label is trimmed and cut to its first 60 characters; the server address is
            // already normalized here.
            return new ServerSetting { Server = server, Label = label.Length > MaxLabel ? label.Substring(0, MaxLabel) : label };
        }

        /// <summary>The link that carries this world (a QR code or a tap re-reads it).</summary>
        public string ToUri()
        {
            // ToUri output can be read back by Parse: Encode never emits '+', so Parse's
            // '+'-to-space step leaves the values intact.
            var uri = new StringBuilder(UriPrefix).Append("v=1&server=").Append(Encode(Server));
            if (!string.IsNullOrEmpty(Label)) uri.Append("&label=").Append(Encode(Label));
            return uri.ToString();
        }

        static string Encode(string value)
        {
            var b = new StringBuilder();
            foreach (byte raw in Encoding.UTF8.GetBytes(value ?? ""))
            {
                char c = (char)raw;
                bool safe = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '_' || c == '.' || c == '*';
                if (safe) b.Append(c); else b.Append('%').Append(raw.ToString("X2"));
            }
            return b.ToString();
        }

        /// <summary>
        /// Canonical form of a server address, or null when it is no server address at all
        /// (not http/https, no host, or carrying a query, fragment or user info): host
        /// lowercased, default ports and trailing slashes dropped.
        /// </summary>
        public static string Normalize(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri))
                return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || !string.IsNullOrEmpty(uri.UserInfo)) return null;
            string port = uri.IsDefaultPort ? "" : $":{uri.Port}";
            // IPv6 hosts are rebracketed from DnsSafeHost so the result still parses as a URL; all
            // other hosts are lowercased.
            string host = uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.DnsSafeHost + "]" : uri.Host.ToLowerInvariant();
            return uri.Scheme + "://" + host + port + uri.AbsolutePath.TrimEnd('/');
        }

        /// <summary>
        /// Whether a server address <i>looks</i> like one that cannot be listened to from outside:
        /// https, localhost, a private-range (RFC 1918) or link-local IPv4 address, a unique-local
        /// or link-local IPv6 address, or a <c>.local</c> name.
        /// </summary>
        public static bool SecureEnough(string url)
        {
            // Only the text is inspected and no name is looked up, so over http any host name
            // other than a loopback or .local name is refused.
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri uri)) return false;
            if (uri.Scheme == Uri.UriSchemeHttps) return true;
            if (uri.Scheme != Uri.UriSchemeHttp) return false;
            if (uri.IsLoopback) return true;
            string host = uri.DnsSafeHost; // literal IPv6, brackets-free
            if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
            if (!IPAddress.TryParse(host, out IPAddress ip)) return false;
            byte[] b = ip.GetAddressBytes();
            // IPv4 addresses give 4 bytes and only the first two are checked; anything else parsed
            // here is IPv6 with 16 bytes.
            if (ip.AddressFamily == AddressFamily.InterNetwork)
                return b[0] == 10 // 10.0.0.0/8
                    || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) // 172.16.0.0/12
                    || (b[0] == 192 && b[1] == 168) // 192.168.0.0/16
                    || (b[0] == 169 && b[1] == 254); // 169.254.0.0/16 link-local
            // IPv6: unique-local fc00::/7 first byte (fc or fd) and link-local fe80::/10
            return (b[0] & 0xfe) == 0xfc || (b[0] == 0xfe && (b[1] & 0xc0) == 0x80);
        }

        /// <summary>Whether <see cref="SecureEnough"/> because the address looks like a home network.</summary>
        public static bool IsHomeNetwork(string url)
        {
            // True only for plain http that passes SecureEnough without being loopback, so https
            // addresses and addresses on this device are excluded.
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri parsed)
                && parsed.Scheme == Uri.UriSchemeHttp
                && !parsed.IsLoopback
                && SecureEnough(url);
        }

        /// <summary>
        /// The platform's settings note for an unreachable home-network world, or "" when the
        /// platform has no known setting for it.
        /// </summary>
        public static string LocalNetworkHint(RuntimePlatform platform) => platform switch
        {
            RuntimePlatform.IPhonePlayer =>
                " If iOS asked to find devices on your local network, check that Torlavexation is allowed: Settings › Privacy & Security › Local Network.",
            RuntimePlatform.Android =>
                " If Torlavexation's permissions list Nearby devices or Local network, allow it: Settings › Apps › Torlavexation › Permissions.",
            _ => ""
        };

        /// <summary>Whether the address is on this device.</summary>
        public static bool IsLocal(string url)
        {
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out Uri uri) && uri.IsLoopback;
        }

        /// <summary>Whether the address is on a retired hosted-world host.</summary>
        public static bool IsRetired(string server)
        {
            // Matches the parsed host exactly against the retired list, ignoring case; the address
            // is not normalized first.
            return Uri.TryCreate(server?.Trim() ?? "", UriKind.Absolute, out Uri parsed)
                && Array.Exists(RetiredHosts, host => string.Equals(parsed.Host, host, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Reads the saved choice; null when nothing was saved (or the saving is unreadable).</summary>
        public static ServerSetting LoadSaved()
        {
            return LoadSaved(null);
        }

        /// <summary>Reads the saved choice; when unreadable, reports which server is used instead.</summary>
        static ServerSetting LoadSaved(string fallbackServer)
        {
            // Empty means nothing was saved: any old unreadable notice is cleared, and null tells
            // the caller to fall back.
            string saved = DevicePrefs.GetString(ServerKey, "");
            if (string.IsNullOrEmpty(saved))
            {
                FailureNotice.Clear(ReadFailureNoticeKey);
                return null;
            }
            try
            {
                var json = JObject.Parse(saved);
                string server = Normalize((string)json["server"]);
                if (server == null)
                {
                    ReportUnreadable(fallbackServer, $"{ServerKey}: missing or invalid server address");
                    return null;
                }
                // A retired saved host is replaced and the replacement is saved at once, so the
                // next launch reads the new host directly.
                if (IsRetired(server))
                {
                    var replacement = new ServerSetting { Server = "https://hosted.example" };
                    replacement.Save();
                    Debug.Log($"The saved world server {server} is retired. The app now uses {replacement.Server} and saved it.");
                    return replacement;
                }
                string label = (string)json["label"] ?? "";
                // A good read clears any earlier unreadable-setting notice.
                FailureNotice.Clear(ReadFailureNoticeKey);
                return new ServerSetting { Server = server, Label = label };
            }
            catch (Exception e)
            {
                // Unparseable JSON lands here; the stored text is left as it is and null is
                // returned.
                ReportUnreadable(fallbackServer, $"{ServerKey}: {e.GetType().Name}: {e.Message}");
                return null;
            }
        }

        /// <summary>The conspicuous fallback pair: a plain in-game report plus an operator log line.</summary>
        static void ReportUnreadable(string fallbackServer, string logDetail)
        {
            // Already active: keep the stored notice.
            if (string.IsNullOrWhiteSpace(fallbackServer))
            {
                foreach (var entry in FailureNotice.Snapshot())
                {
                    if (string.Equals(entry.Thing, ReadFailureNoticeKey, StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }
            // The message names the fallback ForLaunch passes in, normalized when possible;
            // without one it names the hosted default.
            string server = !string.IsNullOrWhiteSpace(fallbackServer)
                ? (Normalize(fallbackServer) ?? fallbackServer.Trim())
                : "https://hosted.example";
            FailureNotice.ReportPlayerAffecting(
                ReadFailureNoticeKey,
                $"Your saved server setting could not be read; using {server}. Choose another server in Settings if needed.",
                logDetail);
        }

        /// <summary>Remembers the choice for next launch. Does not switch the running game.</summary>
        public void Save()
        {
            // Save refuses an address that does not normalize and stores the normalized form, so a
            // later LoadSaved produces the same value.
            string server = Normalize(Server) ?? throw new ArgumentException("Not a server address: " + Server);
            var json = new JObject
            {
                ["server"] = server,
                ["label"] = Label ?? "",
            };
            DevicePrefs.SetString(ServerKey, json.ToString(Newtonsoft.Json.Formatting.None));
            DevicePrefs.Save();
            FailureNotice.Clear(ReadFailureNoticeKey);
        }

        /// <summary>Forgets a choice saved on this device ("Back to default").</summary>
        public static void ClearSaved()
        {
            DevicePrefs.DeleteKey(ServerKey);
            DevicePrefs.Save();
            FailureNotice.Clear(ReadFailureNoticeKey);
        }

        /// <summary>
        /// A reading's claim of which world answered: null when absent, not a string,
        /// or not 32 lowercase hex.
        /// </summary>
        public static string ServerIdFrom(JObject health)
        {
            // Accepts only a JSON string value; a number or an object under serverId gives null
            // rather than its text.
            if (!(health?["serverId"] is JValue value) || value.Type != JTokenType.String || !IsPlayerId((string)value))
                return null;
            return (string)value;
        }

        /// <summary>
        /// The key a world's player id is stored under: <c>local-server:&lt;serverId&gt;</c> for a
        /// plain-http server on this device, <c>home-server:&lt;serverId&gt;</c> for a plain-http
        /// home-network server, otherwise the normalized address.
        /// </summary>
        public static string IdentityKey(string server, string serverId)
        {
            string normalized = Normalize(server)
                ?? throw new ArgumentException("Not a server address: " + server);
            // Only plain-http addresses with a valid server id get a world-based key; https
            // addresses and missing or malformed ids keep the normalized address. Example: a
            // loopback http address with a valid id gives "local-server:" plus that id, so the
            // player id follows the server's id, not its port.
            if (serverId == null || !IsPlayerId(serverId) || !normalized.StartsWith("http://", StringComparison.Ordinal))
                return normalized;
            if (IsLocal(normalized)) return "local-server:" + serverId;
            // A plain-http address that is neither on this device nor on a home network keeps the
            // address key.
            if (!IsHomeNetwork(normalized)) return normalized;
            return "home-server:" + serverId;
        }

        /// <summary>
        /// The random per-world identity the app keeps for itself (never shown to the player) —
        /// a lowercase 32-hex id. It prefers the id stored under the world's identity key, then
        /// the one stored under the bare address, then a new random id.
        /// </summary>
        public static string PlayerIdFor(string server, string serverId = null)
        {
            string key = Normalize(server)
                ?? throw new ArgumentException("Not a server address: " + server);
            string current = IdentityKey(server, serverId);
            JObject ids;
            // An unreadable store throws instead of being replaced, so the ids already saved for
            // every world are never overwritten here.
            try { ids = JObject.Parse(DevicePrefs.GetString(PlayerIdsKey, "{}")); }
            catch (Exception e)
            {
                throw new InvalidOperationException(
                    $"The stored player ids ({PlayerIdsKey}) are unreadable: {e.Message}. Report this to the team.");
            }
            // An entry that is not a 32-hex string is ignored and replaced below.
            if (ids[current] is JValue known && known.Type == JTokenType.String && IsPlayerId((string)known))
                return (string)known;
            string id;
            // A world first stored under its bare address keeps that id when it gains a
            // local-server or home-server key; the old entry is left in place.
            if (current != key && ids[key] is JValue migratable && migratable.Type == JTokenType.String
                && IsPlayerId((string)migratable))
                id = (string)migratable;
            else
                id = NewPlayerId();
            // The store is rewritten only when a new key is filled in.
            ids[current] = id;
            DevicePrefs.SetString(PlayerIdsKey, ids.ToString(Newtonsoft.Json.Formatting.None));
            DevicePrefs.Save();
            return id;
        }

        /// <summary>True when the value has the game's own 32-hex id form.</summary>
        public static bool IsPlayerId(string value)
            => value != null && value.Length == 32 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        /// <summary>16 random bytes as 32 lowercase hex characters.</summary>
        public static string NewPlayerId()
        {
            var random = new byte[16];
            // RandomNumberGenerator gives cryptographically random bytes, so ids made on different
            // devices match only by chance.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            var hex = new StringBuilder(32);
            // "x2" writes two lowercase hex digits per byte, exactly the form IsPlayerId accepts.
            foreach (byte b in random) hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        /// <summary>The player's own display name, kept on this device; null when none is set.</summary>
        public static string DisplayName
        {
            get
            {
                // Names are trimmed on write and again on read; an empty or whitespace-only name
                // reads as null.
                string name = DevicePrefs.GetString(PlayerNameKey, "").Trim();
                return name.Length > 0 ? name : null;
            }
            set
            {
                // Setting null or whitespace deletes the key, so the getter then returns null.
                if (string.IsNullOrWhiteSpace(value)) DevicePrefs.DeleteKey(PlayerNameKey);
                else DevicePrefs.SetString(PlayerNameKey, value.Trim());
                DevicePrefs.Save();
            }
        }

        /// <summary>
        /// The server to talk to this launch. A valid <c>-connect</c> link wins, then the
        /// <c>-authority</c> / <c>TORLAVEX_AUTHORITY</c> override, then the setting
        /// saved before, then <c>defaultServer</c>. <c>-saveServer</c> remembers an explicit
        /// server choice for next launch.
        /// </summary>
        public static ServerSetting ForLaunch(string defaultServer)
        {
            ServerSetting setting = null;
            string connect = LaunchArguments.Value("-connect");
            if (connect != null)
            {
                // An invalid -connect link logs its problem and falls through to the next source
                // instead of stopping the launch.
                setting = Parse(connect, out string problem);
                if (setting == null) Debug.LogError("-connect: " + problem);
            }
            bool explicitServer = setting != null;
            if (setting == null)
            {
                // The -authority argument wins over TORLAVEX_AUTHORITY; the value only loses
                // trailing slashes here and is not normalized.
                string auth = LaunchArguments.Value("-authority")
                    ?? Environment.GetEnvironmentVariable("TORLAVEX_AUTHORITY");
                if (!string.IsNullOrEmpty(auth))
                {
                    setting = new ServerSetting { Server = auth.TrimEnd('/') };
                    // Only the argument counts as an explicit choice, so -saveServer never saves a
                    // server that came from the environment variable.
                    explicitServer = LaunchArguments.Value("-authority") != null;
                }
            }
            string defaultSelection = setting != null ? setting.Server : defaultServer;
            // LoadSaved always runs, even when a launch source won, so a retired saved host is
            // still replaced and an unreadable setting is reported with the server actually used.
            var saved = LoadSaved(defaultSelection);
            if (setting == null)
                setting = saved ?? new ServerSetting { Server = defaultServer };
            if (LaunchArguments.Has("-accessCode"))
                Debug.LogWarning("-accessCode is ignored: access codes were removed (docs/decisions/2026-10-12-open-access.md).");
            if (explicitServer && LaunchArguments.Has("-saveServer"))
            {
                // An -authority value that does not normalize is logged instead of saved, because
                // Save would throw on it.
                if (Normalize(setting.Server) != null)
                {
                    setting.Save();
                    Debug.Log("Saved the server " + setting.Server + " for later launches.");
                }
                else Debug.LogError("-saveServer: " + setting.Server + " is not a server address.");
            }
            return setting;
        }
    }
}
