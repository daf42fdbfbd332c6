using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Packs;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Networking;
using JValue = Newtonsoft.Json.Linq.JValue;
using Object = UnityEngine.Object;
using Task = System.Threading.Tasks.Task;

namespace Torlavex.Net
{
    /// <summary>
    /// Talks to the world authority over HTTP: sessions, health, features
    /// and the world's requests.
    /// </summary>
    public sealed class AuthorityClient
    {
        public const int ProtocolVersion = 1;
        public const string RulesetVersion = "pac-flight-272";
        public const string RulesetHeader = "X-Torlavex-Ruleset";
        public const string ProtocolHeader = "X-Torlavex-Protocol";
        public static string ProgressionKey;
        static readonly HashSet<string> headerWarnings = new HashSet<string>();

        /// <summary>
        /// Sends the ruleset, protocol and channel headers, and the
        /// progression key when one is set.
        /// </summary>
        public static void AddVersionHeaders(UnityWebRequest request)
        {
            request.SetRequestHeader(RulesetHeader, RulesetVersion);
            request.SetRequestHeader(ProtocolHeader, ProtocolVersion.ToString(CultureInfo.InvariantCulture));
            request.SetRequestHeader("X-Torlavex-Channel", ReleaseChannel.HeaderValue);
            if (ProgressionKey != null)
                request.SetRequestHeader("X-Torlavex-Progression", ProgressionKey);
        }

        public static void AddIdentityHeaders(UnityWebRequest request, AuthorityConfig config)
        {
            if (!string.IsNullOrEmpty(AppConfig.AppKey))
                SetHeaderSafely(request, "X-Torlavex-App-Key",
                    () => AppConfig.AppKey, fallback: null);
            SetHeaderSafely(request, "X-Torlavex-Device",
                () => ClientIdentity.HeaderValue(ClientIdentity.DeviceName, "unknown-device"),
                "unknown-device");
            SetHeaderSafely(request, "X-Torlavex-Player",
                () => ClientIdentity.HeaderValue(config.DisplayName
                    ?? ServerSetting.DisplayName ?? ClientIdentity.DefaultPlayerName, "player"),
                "player");
        }

        /// <summary>
        /// A header the platform refuses must not kill the call: name and cause
        /// land in the log once, and the fallback is sent instead (none when
        /// the fallback is null).
        /// </summary>
        static void SetHeaderSafely(UnityWebRequest request, string name,
            Func<string> value, string fallback)
        {
            try { request.SetRequestHeader(name, value()); }
            catch (Exception e)
            {
                lock (headerWarnings)
                    if (headerWarnings.Add(name))
                        Debug.LogWarning($"Request header {name}: the value was refused " +
                            $"({e.GetType().Name}: {e.Message}); " +
                            (fallback != null ? $"sending \"{fallback}\" instead." : "sending none."));
                if (fallback == null) return;
                try { request.SetRequestHeader(name, fallback); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Parses a JSON document without date conversion, without a depth
        /// limit and without line information.
        /// </summary>
        public static JObject ParseJson(string text)
        {
            return Load(new StringReader(text));
        }

        public static JObject ParseJson(byte[] utf8)
        {
            return Load(new StreamReader(new MemoryStream(utf8 ?? Array.Empty<byte>(), false), Encoding.UTF8));
        }

        static JObject Load(TextReader text)
        {
            var reader = new JsonTextReader(text)
            {
                DateParseHandling = DateParseHandling.None,
                PropertyNameTable = names ?? (names = new DefaultJsonNameTable()),
                // No depth limit, not the library's default of 64.
                MaxDepth = null
            };
            try
            {
                return JObject.Load(reader, LoadSettings);
            }
            finally
            {
                ((IDisposable)reader).Dispose();
            }
        }

        static readonly JsonLoadSettings LoadSettings = new JsonLoadSettings { LineInfoHandling = LineInfoHandling.Ignore };

        [ThreadStatic] static DefaultJsonNameTable names;

        /// <summary>What happens to a parsed reply after parsing; by default
        /// the snapshot preparation.</summary>
        public Action<JObject> Prepare { get; set; } = SnapshotPreparation.RunOnReply;

        public AuthorityClient(AuthorityConfig config, WorldSyncStore sync = null)
        {
            LeakCensus.Track(this);
            this.config = config;
            Sync = sync;
            sync?.Claim(this);
        }

        public WorldSyncStore Sync { get; private set; }

        /// <summary>The world this client's store holds, built whole at this instant, for the
        /// memory report's copy probe; null without a store or before its first world.</summary>
        public JObject DebugReport() => Sync?.MaterializeAt(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        /// <summary>Gives this client a store before its first world
        /// request; after that request it throws.</summary>
        public void AdoptStore(WorldSyncStore store)
        {
            if (store == null || store == Sync) return;
            if (worldRequested)
                throw new InvalidOperationException(
                    "A store can be given to a client only before its first world request.");
            Sync?.Release(this);
            Sync?.Dispose();
            store.Claim(this);
            Sync = store;
        }

        readonly AuthorityConfig config;
        string token;
        bool worldRequested;
        JObject lastHealth;

        /// <summary>Who this client is to the server: "dev:" and a hash of
        /// the development token, or "player:" and the player id. Null without
        /// a session.</summary>
        public string IdentityKey { get; private set; }
        bool developmentIdentity;
        bool playerIdentity;
        string serverId;
        static string HashOf(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))
                    .Take(12).Select(b => b.ToString("x2")));
        }
        public string UserId { get; private set; }

        public AuthorityClient Sibling(WorldSyncStore sync)
        {
            if (token == null)
                throw new InvalidOperationException(
                    "A sibling client needs a started session (EnsureSessionAsync).");
            return new AuthorityClient(config, sync)
            {
                token = token, serverId = serverId, developmentIdentity = developmentIdentity,
                playerIdentity = playerIdentity, IdentityKey = IdentityKey, UserId = UserId
            };
        }

        public string BaseUrl => config.BaseUrl;

        public string ServerKey
        {
            get
            {
                string normal = ServerSetting.Normalize(config.BaseUrl);
                if (normal == null) return config.BaseUrl;
                return ServerSetting.IdentityKey(normal, serverId);
            }
        }
        public string WorldNamespace => config.WorldNamespace;
        public JObject LastHealth
        {
            get { return lastHealth; }
            private set
            {
                lastHealth = value;
                HealthCapabilities = LastCapabilities.FromHealth(value);
                LastCapabilities.TakeHealth(config.BaseUrl, HealthCapabilities);
                if (config.ReportHealthNotices)
                {
                    ServerRestartNotice.TakeHealth(config.BaseUrl, value);
                    WorldSaveNotice.TakeHealth(config.BaseUrl, value);
                }
            }
        }

        /// The latest health's capabilities map (null without one).
        public JObject HealthCapabilities { get; private set; }

        internal void TakeHealthForTest(JObject health) { LastHealth = health; }

        /// <summary>Reads the server's health, for showing what the probe found.</summary>
        public async Task<string> CheckHealthAsync(System.Threading.CancellationToken cancel)
        {
            try
            {
                LastHealth = await SendOnceAsync("GET", "health", null, null, cancel,
                    authenticated: false);
                return null;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Connects and reads the server's identity: development (token issued
        /// here) or player (a session for this device's player).
        /// </summary>
        public async Task EnsureSessionAsync(System.Threading.CancellationToken cancel)
        {
            // The health names the server, which keys its stored tokens.
            try
            {
                LastHealth = await SendOnceAsync("GET", "health", null, null, cancel,
                    authenticated: false);
                serverId = ServerSetting.ServerIdFrom(LastHealth);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                serverId = null;
                Debug.LogWarning($"The server at {config.BaseUrl} did not report " +
                    $"its identity ({e.Message}); its address keys its tokens.");
            }
            var serverConfig = await SendAsync("GET", "auth-config", null, null, cancel,
                authenticated: false);
            Packs.PackHosts.FromServer = Packs.PackHosts.FromAuthConfig(serverConfig, config.BaseUrl);
            string mode = (string)serverConfig["mode"];
            if (mode == "player")
            {
                playerIdentity = true;
                await NewPlayerSessionAsync(cancel);
                IdentityKey = "player:" + (config.PlayerId
                    ?? ServerSetting.PlayerIdFor(config.BaseUrl, serverId));
                return;
            }
            if (mode != "development")
                throw new AuthorityException(
                    $"Authority uses '{mode}' sign-in. This client supports the development and player identities.", true, 0,
                    null, SiteProblem.SignInMode);
            developmentIdentity = true;
            try { await DevelopmentSessionAsync(cancel); }
            finally { if (token != null) IdentityKey = "dev:" + HashOf(token); }
        }

        async Task DevelopmentSessionAsync(System.Threading.CancellationToken cancel)
        {
            if (!string.IsNullOrEmpty(config.Token)) { token = config.Token; return; }
            if (!string.IsNullOrEmpty(config.ReattachOwner))
            {
                await NewSessionAsync(cancel, config.ReattachOwner);
                return;
            }
            if (config.PersistToken)
                foreach (var stored in DevelopmentTokens.For(config.BaseUrl, serverId))
                {
                    token = stored;
                    try { await SendOnceAsync("GET", "settings", null, null, cancel); }
                    catch (AuthorityException exception) when (exception.Status == 401)
                    {
                        Debug.LogWarning($"The server at {config.BaseUrl} does not know a stored development token ({exception.Message}); trying the next.");
                        token = null;
                        continue;
                    }
                    DevelopmentTokens.Remember(config.BaseUrl, stored, serverId);
                    return;
                }
            await NewSessionAsync(cancel);
        }

        async Task NewSessionAsync(System.Threading.CancellationToken cancel, string owner = null)
        {
            var response = await SendOnceAsync("POST", "session", null,
                owner == null ? new JObject() : new JObject { ["owner"] = owner }, cancel,
                authenticated: false);
            token = (string)response["token"] ?? throw new AuthorityException(
                "The authority did not return a development token.", true, 0, null, SiteProblem.SignIn);
            if ((bool?)response["savedOwner"] == true)
                Debug.Log($"The server at {config.BaseUrl} opened the saved worlds of owner {(string)response["userId"]}, the only player whose worlds are there; it knew no session of this game.");
            if (config.PersistToken) DevelopmentTokens.Remember(config.BaseUrl, token, serverId);
        }

        public async Task<JArray> ListSavedWorldsAsync(System.Threading.CancellationToken cancel)
        {
            try { return (await SendOnceAsync("GET", "dev/worlds", null, null, cancel, authenticated: false))["worlds"] as JArray; }
            catch (AuthorityException) { return null; }
        }

        public async Task<string> ReopenSavedWorldsAsync(string owner, System.Threading.CancellationToken cancel)
        {
            developmentIdentity = true;
            await NewSessionAsync(cancel, owner);
            IdentityKey = "dev:" + HashOf(token);
            return token;
        }

        /// <summary>
        /// The secret that local servers accept on a few routes, read from the
        /// environment; null unless it has at least 32 characters.
        /// </summary>
        public static readonly string LocalSecret =
            Environment.GetEnvironmentVariable("TORLAVEX_LOCAL_SECRET") is string secret && secret.Length >= 32 ? secret : null;

        /// <summary>
        /// Simulated server distance, set from -authorityLatency: every
        /// authority request waits that many milliseconds before it is sent.
        /// </summary>
        public static readonly int SimulatedLatencyMs =
            int.TryParse(LaunchArguments.Value("-authorityLatency"), out var ms) && ms > 0 ? ms : 0;

        /// When set, requests go to this address instead of the configured
        /// one, so tests can make the server look gone. BaseUrl does not move.
        public static string ServerAwayForTest;

        string checkedBaseUrl;

        /// <summary>
        /// Asks the server to start the given site over, trying transient
        /// failures again up to three times with growing pauses.
        /// </summary>
        public async Task<StartOverResult> StartOverAsync(string site,
            System.Threading.CancellationToken cancel,
            string requestId = null)
        {
            requestId ??= StartOverResult.NewRequestId();
            // The world the game is on, the namespace the server answers for.
            string query = "world=" + Uri.EscapeDataString(config.WorldNamespace) +
                "&build=" + Uri.EscapeDataString(config.BuildId ?? "") +
                "&site=" + Uri.EscapeDataString(site);
            var body = new JObject { ["requestId"] = requestId, ["site"] = site };
            int attempt = 0;
            while (true)
            {
                StartOverResult result;
                bool retryable;
                try
                {
                    // Settle the session, then ask the server to start over.
                    if (token == null) await EnsureSessionAsync(cancel);
                    var answer = requestId;
                    var reply = await SendAsync("POST", "world/start-over", query, body, cancel);
                    return StartOverResult.FromReply(answer, reply);
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    throw;
                }
                catch (AuthorityException exception)
                {
                    result = StartOverResult.FromError(requestId, exception.Status, exception.Reply, exception.Message);
                    retryable = StartOverResult.Retryable(exception.Status, exception.Reply);
                }
                catch (Exception exception)
                {
                    result = StartOverResult.FromError(requestId, 0, null, exception.Message);
                    retryable = true;
                }
                if (attempt >= 3 || !retryable)
                {
                    Debug.LogWarning($"Start over of {site}: {result.Status} {result.Error} ({result.Detail}); request {requestId}.");
                    return result;
                }
                Debug.Log($"Start over of {site}: {result.Status} {result.Error}; sending request {requestId} again.");
                await Task.Delay(TimeSpan.FromSeconds(1 << attempt), cancel);
                ++attempt;
            }
        }

        /// <summary>Reads the pack-host address from the server's
        /// auth-config (GET /auth-config) into PackHosts.FromServer.</summary>
        public async Task ReadPackHostAsync(System.Threading.CancellationToken cancel)
        {
            var serverConfig = await SendOnceAsync("GET", "auth-config", null, null, cancel,
                authenticated: false);
            Packs.PackHosts.FromServer = Packs.PackHosts.FromAuthConfig(serverConfig, config.BaseUrl);
        }

        /// <summary>Reads this server's features (POST /features) and, when
        /// health notices are reported, attaches the server's faults. A 404 or
        /// 405 reads as no features. The body is {playerId} under mode
        /// "player" and "{}" under the development identity.</summary>
        public async Task<JObject> ReadFeaturesAsync(System.Threading.CancellationToken cancel)
        {
            serverId ??= ServerSetting.ServerIdFrom(LastHealth);
            var probe = await SendOnceAsync("GET", "auth-config", null, null, cancel,
                authenticated: false);
            string mode = (string)probe["mode"];
            if (mode != "player" && mode != "development")
            {
                var nothing = new JObject();
                if (config.ReportHealthNotices) ServerFeatures.AttachFaults(nothing, null);
                return nothing;
            }
            var body = mode == "player"
                ? new JObject { ["playerId"] = config.PlayerId ?? ServerSetting.PlayerIdFor(config.BaseUrl, serverId) }
                : new JObject();
            try
            {
                var reply = await SendOnceAsync("POST", "features", null, body, cancel,
                    authenticated: false);
                var features = reply["features"] as JObject ?? new JObject();
                if (config.ReportHealthNotices)
                    ServerFeatures.AttachFaults(features, reply["faults"] as JArray);
                return features;
            }
            catch (AuthorityException exception) when (exception.Status == 404 || exception.Status == 405)
            {
                Debug.Log($"Features: the server at {config.BaseUrl} turns no feature on for this app (POST /features: {exception.Status} {exception.Message}).");
                var nothing = new JObject();
                if (config.ReportHealthNotices) ServerFeatures.AttachFaults(nothing, null);
                return nothing;
            }
        }

        async Task NewPlayerSessionAsync(System.Threading.CancellationToken cancel)
        {
            var body = new JObject { ["playerId"] = config.PlayerId
                ?? ServerSetting.PlayerIdFor(config.BaseUrl, serverId) };
            string name = config.DisplayName ?? ServerSetting.DisplayName;
            if (string.IsNullOrEmpty(name))
            {
                // The device's default name, without control characters and
                // at most 40 characters long, becomes the stored name.
                string fallbackName = ClientIdentity.DefaultPlayerName;
                if (!string.IsNullOrEmpty(fallbackName))
                {
                    fallbackName = new string(fallbackName.Where(c => !char.IsControl(c)).ToArray()).Trim();
                    if (fallbackName.Length > 40) fallbackName = fallbackName.Substring(0, 40);
                    if (fallbackName.Length > 0)
                    {
                        name = fallbackName;
                        ServerSetting.DisplayName = fallbackName;
                    }
                }
            }
            if (!string.IsNullOrEmpty(name)) body["displayName"] = name;
            var response = await SendOnceAsync("POST", "session", null, body, cancel,
                authenticated: false);
            token = (string)response["token"]
                ?? throw new AuthorityException("The server did not return a session token.", true, 0);
            UserId = (string)response["userId"];
        }

        /// <summary>Checks whether a player server still asks for an access
        /// code, which this app no longer has.</summary>
        public async Task<(string Problem, SiteProblem Kind)> CheckAccessAsync(System.Threading.CancellationToken cancel)
        {
            try
            {
                var siteConfig = await SendOnceAsync("GET", "auth-config", null, null, cancel,
                    authenticated: false);
                var accessCode = siteConfig["accessCode"];
                return ((string)siteConfig["mode"] == "player" && accessCode != null
                        && accessCode.Type == JTokenType.Boolean && (bool)accessCode)
                    ? ("The server still asks for an access code (GET /auth-config: accessCode true). Access codes were removed; this app has none.", SiteProblem.OldCodeServer)
                    : (null, SiteProblem.Other);
            }
            catch (OperationCanceledException) { throw; }
            catch (AuthorityException exception) { return (exception.Message, exception.Problem); }
            catch (Exception exception) { return (exception.Message, SiteProblem.Other); }
        }

        async Task<JObject> SendAsync(string method, string route, string query,
            JObject body, System.Threading.CancellationToken cancel,
            bool authenticated = true, WorldSyncStore sync = null, RawBody raw = null,
            double firstByteSeconds = 8,
            System.Threading.CancellationToken giveWay = default)
        {
            try
            {
                return await SendOnceAsync(method, route, query, body, cancel, authenticated,
                    sync, raw, firstByteSeconds, giveWay);
            }
            // The server restarted: it no longer knows this client's session.
            // One new session for the development or player identity, then the
            // same attempt; never twice in a run.
            catch (AuthorityException exception) when (exception.Status == 401
                && authenticated && (developmentIdentity || playerIdentity) && SessionsRenewed == 0)
            {
                Debug.LogWarning($"The authority does not know this client's session ({exception.Message}); starting a new session.");
                ++SessionsRenewed;
                if (playerIdentity)
                    await NewPlayerSessionAsync(cancel);
                else
                    await NewSessionAsync(cancel);
                return await SendOnceAsync(method, route, query, body, cancel, authenticated,
                    sync, raw, firstByteSeconds, giveWay);
            }
        }

        public int SessionsRenewed { get; private set; }

        /// <param name="clientStream">When given, the stream this client
        /// holds is sent along with the request.</param>
        public Task<JObject> GetSnapshotAsync(System.Threading.CancellationToken cancel, string clientStream = null,
            int waitMs = 0, System.Threading.CancellationToken giveWay = default)
        {
            worldRequested = true;
            string query = clientStream == null ? SyncQuery()
                : SyncQuery() + "&client=" + Uri.EscapeDataString(clientStream);
            if (waitMs > 0 && Sync != null)
                query += "&wait=" + waitMs.ToString(CultureInfo.InvariantCulture);
            // A waiting client also offers its walks stamp.
            if (waitMs > 0) { long? walks = Sync?.WalksStamp; if (walks.HasValue) query += "&walks=" + walks.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); }
            return SendAsync("GET", "snapshot", query, null, cancel, sync: Sync,
                firstByteSeconds: waitMs > 0 && Sync != null ? LongPollFirstByteSeconds(waitMs)
                                                             : 8,
                giveWay: giveWay);
        }

        /// First-byte budget for a held poll: the wait, the 8 s request
        /// budget, and 2 s of slack.
        public static double LongPollFirstByteSeconds(int waitMs)
        {
            return waitMs / 1000.0 + 8 + 2;
        }

        /// <summary>POST /world-sync/resume: offers the server the store's
        /// generation and bucket hashes.</summary>
        public Task<JObject> PostBucketResumeAsync(System.Threading.CancellationToken cancel)
        {
            if (Sync == null)
                throw new InvalidOperationException("A bucket resume needs a sync store.");
            worldRequested = true;
            var body = new JObject { ["version"] = 1, ["generation"] = Sync.Generation,
                ["buckets"] = Convert.ToBase64String(Sync.BucketHashes()) };
            return SendAsync("POST", "world-sync/resume", WorldQuery(), body, cancel, sync: Sync);
        }

        public Task<JObject> PostActionsAsync(JObject batch, System.Threading.CancellationToken cancel)
        {
            worldRequested = true;
            // A batch with anything but reports lets the store publish this
            // request's reply as its next state.
            if (Sync != null && (batch["actions"] as JArray)?.Any(action => (string)action["type"] != "goat.report") == true)
                Sync.PublishNextReply();
            return SendAsync("POST", "actions", SyncQuery(), batch, cancel, sync: Sync);
        }

        public Task<JObject> PostOfflineAsync(JObject replay, System.Threading.CancellationToken cancel)
        {
            return SendAsync("POST", "offline", WorldQuery(), replay, cancel);
        }

        string SyncQuery()
        {
            return Sync == null ? WorldQuery()
                : WorldQuery() + "&" + Sync.Query();
        }

        /// <summary>Uploads raw bytes with their content type and timeout.</summary>
        public Task<JObject> PostBytesAsync(string route, byte[] bytes, string contentType,
            int timeoutSeconds, System.Threading.CancellationToken cancel)
        {
            return SendAsync("POST", route, null, null, cancel,
                raw: new RawBody { Bytes = bytes, ContentType = contentType,
                    TimeoutSeconds = timeoutSeconds });
        }

        /// PUTs raw bytes with their content type and a 30 s timeout.
        public Task<JObject> PutBytesAsync(string route, byte[] bytes, string contentType,
            System.Threading.CancellationToken cancel)
        {
            return SendAsync("PUT", route, null, null, cancel,
                raw: new RawBody { Bytes = bytes, ContentType = contentType, TimeoutSeconds = 30 });
        }

        /// <summary>Reads an account route.</summary>
        public Task<JObject> GetAccountRouteAsync(string route, System.Threading.CancellationToken cancel)
        {
            return SendAsync("GET", route, null, null, cancel);
        }

        public Task<JObject> PostAccountJsonAsync(string route, JObject body,
            System.Threading.CancellationToken cancel)
        {
            return SendAsync("POST", route, null, body, cancel);
        }

        /// <summary>
        /// POSTs JSON to a route outside the world's query (a report route) and returns the
        /// answer. A failure the server did not make final (no answer, or a 5xx) is tried again up
        /// to <paramref name="attempts"/> requests in all. With <paramref name="allowRefusal"/>, a
        /// server that has the route switched off (403, or its error "disabled") throws
        /// AuthorityRefusedException, and one without the route (404) answers null.
        /// </summary>
        public async Task<JObject> PostJsonAsync(string route, JObject body,
            System.Threading.CancellationToken cancel, bool allowRefusal = false, int attempts = 1)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return await SendAsync("POST", route, null, body, cancel);
                }
                catch (AuthorityException refused) when (allowRefusal && (refused.Status == 403 || refused.Reason == "disabled"))
                {
                    throw new AuthorityRefusedException(refused.Reason ?? refused.Message, refused.Status);
                }
                catch (AuthorityException missing) when (allowRefusal && missing.Status == 404)
                {
                    return null;
                }
                catch (AuthorityException failed) when (attempt < attempts && !failed.Fatal && (failed.Status == 0 || failed.Status >= 500))
                {
                    await Task.Delay(TimeSpan.FromSeconds(attempt), cancel);
                }
            }
        }

        /// <summary>Sends one JSON request on the world's query and returns
        /// its JSON answer. The caller names the method and the body; a non-2xx
        /// answer throws AuthorityException with its error.</summary>
        public Task<JObject> RequestAsync(string method, string route, JObject body,
            System.Threading.CancellationToken cancel, string extraQuery = null)
        {
            return SendAsync(method, route, extraQuery == null ? WorldQuery() : WorldQuery() + "&" + extraQuery,
                body, cancel);
        }

        /// <summary>How long the graphics map request waits for its first byte.</summary>
        public const double GraphicsMapFirstByteSeconds = 60;

        /// <summary>POST /debug/graphics-map: asks the server to build one
        /// site's graphics map.</summary>
        public Task<JObject> PostGraphicsMapAsync(string worldNamespace, string siteId,
            System.Threading.CancellationToken cancel, string map = null)
        {
            string query = "world=" + Uri.EscapeDataString(worldNamespace) +
                "&build=" + Uri.EscapeDataString(config.BuildId ?? "") +
                "&site=" + Uri.EscapeDataString(siteId) +
                // Optional: which map the server builds.
                (string.IsNullOrEmpty(map) ? "" : "&map=" + Uri.EscapeDataString(map));
            return SendAsync("POST", "debug/graphics-map", query, new JObject(), cancel,
                firstByteSeconds: GraphicsMapFirstByteSeconds);
        }

        string WorldQuery()
        {
            string query = "world=" + Uri.EscapeDataString(config.WorldNamespace) +
                "&build=" + Uri.EscapeDataString(config.BuildId ?? "");
            return config.SiteId == "pacific-flight" ? query
                : query + "&site=" + Uri.EscapeDataString(config.SiteId);
        }

        async Task<JObject> SendOnceAsync(string method, string route, string query,
            JObject body, System.Threading.CancellationToken cancel,
            bool authenticated = true, WorldSyncStore sync = null, RawBody raw = null,
            double firstByteSeconds = 8,
            System.Threading.CancellationToken giveWay = default)
        {
            if (SimulatedLatencyMs > 0)
                await Awaitable.WaitForSecondsAsync(SimulatedLatencyMs / 1000f, cancel);
            var requestScope = PerfMarkers.RequestStart.Auto();
            string url = (ServerAwayForTest ?? config.BaseUrl).TrimEnd('/') + "/" + route
                + (query != null ? "?" + query : "");
            // A client never connects to non-local HTTP that is not https://.
            if (!ReferenceEquals(checkedBaseUrl, config.BaseUrl)
                && !ServerSetting.SecureEnough(config.BaseUrl))
            {
                requestScope.Dispose();
                throw new AuthorityException("The app refuses plain HTTP to " + config.BaseUrl
                    + ": use the server's https:// address, or a home-network address.", true, 0);
            }
            checkedBaseUrl = config.BaseUrl;
            double timeoutSeconds = Math.Max(120, raw?.TimeoutSeconds ?? 0);
            using var request = new UnityWebRequest(url, method)
            {
                downloadHandler = new DownloadHandlerBuffer(),
                // Timeout covers the server work and the reply.
                timeout = (int)timeoutSeconds + 5
            };
            AddVersionHeaders(request);
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(
                    Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            else if (raw != null)
            {
                request.uploadHandler = new UploadHandlerRaw(raw.Bytes);
                request.SetRequestHeader("Content-Type", raw.ContentType);
            }
            if (LocalSecret != null)
                // The local secret rides only these routes, and only to a local server.
                if (route == "session" || route == "dev/worlds" || route == "features")
                    if (ServerSetting.IsLocal(config.BaseUrl))
                        request.SetRequestHeader("X-Torlavex-Local-Secret", LocalSecret);
            if (authenticated)
            {
                if (string.IsNullOrEmpty(token))
                {
                    requestScope.Dispose();
                    throw new AuthorityException("No session. Call EnsureSessionAsync first.", true, 0);
                }
                request.SetRequestHeader("Authorization", "Bearer " + token);
            }
            AddIdentityHeaders(request, config);
            using var cancelRegistration = cancel.Register(() => request.Abort());
            var receiving = request.SendWebRequest();
            requestScope.Dispose();
            string transferProblem = await WatchAsync(request, receiving, timeoutSeconds, cancel,
                firstByteSeconds, giveWay);
            cancel.ThrowIfCancellationRequested();
            if (transferProblem != null)
                throw new AuthorityException($"Cannot reach the authority at {config.BaseUrl}: {transferProblem}. The game tries again.", false, 0,
                    null, SiteProblem.Unreachable);
            if (request.result == UnityWebRequest.Result.ConnectionError)
                throw new AuthorityException($"Cannot reach the authority at {config.BaseUrl}. Check that it is running. ({request.error})", false, 0,
                    null, SiteProblem.Unreachable);
            byte[] body2;
            using (PerfMarkers.ReplyReceived.Auto())
                body2 = request.downloadHandler.data;
            NoteEncoding(request.GetResponseHeader("Content-Encoding"),
                request.GetResponseHeader("Content-Length"), body2);
            JObject response;
            try
            {
                response = await ParseAsync(body2, Prepare, sync, this);
            }
            catch (AuthorityException) { throw; }
            catch (Exception) when (ReconnectPolicy.FrontStatus(request.responseCode))
            {
                // Pages from the infrastructure in front of the server carry
                // its status codes, not JSON.
                throw new AuthorityException(
                    $"The world server behind {config.BaseUrl} is not running (HTTP {request.responseCode}).",
                    false, (int)request.responseCode, null, SiteProblem.Unreachable);
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    $"Unreadable authority reply to {method} {route}: {body2?.Length ?? 0} bytes, {exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}");
                throw new AuthorityException(
                    $"The authority returned an unreadable response (HTTP {request.responseCode}).", false, 0);
            }
            cancel.ThrowIfCancellationRequested();
            using var replyScope = PerfMarkers.ReplyParsed.Auto();
            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                int status = (int)request.responseCode;
                bool sessionEnded = status is 400 or 401 or 403 or 409;
                string error = (string)response["error"];
                string structuredCode = (string)response["code"];
                var kind = ProblemFor(status, structuredCode ?? error);
                // Keep the server's ruleset version when it holds this client out.
                if (kind == SiteProblem.GameVersion
                    && response["rulesetVersion"] is JValue versionValue
                    && versionValue.Type == JTokenType.String)
                    VersionGap.LastServerRuleset = (string)versionValue;
                sessionEnded |= kind == SiteProblem.OldCodeServer || kind == SiteProblem.ServerFull;
                throw new AuthorityException(error ?? $"Authority returned HTTP {status}.", sessionEnded, status, response,
                    kind, RetryAfterOf(request));
            }
            // Keep the user id the server reports.
            if (response["userId"] != null) UserId = (string)response["userId"];
            return response;
        }

        /// The server's Retry-After, when it sent one.
        static TimeSpan? RetryAfterOf(UnityWebRequest request)
        {
            return ReconnectPolicy.ParseRetryAfter(
                request.GetResponseHeader("Retry-After"), DateTimeOffset.UtcNow);
        }

        /// <summary>Bytes the current reply has delivered so far; zero with
        /// no request in flight.</summary>
        public ulong ReceivingBytes { get; private set; }

        /// <summary>Waits frame by frame while the request is open and returns
        /// the stall reason when its limits are exceeded. giveWay cancels a
        /// request whose reply has not begun.</summary>
        async Task<string> WatchAsync(UnityWebRequest request,
            UnityWebRequestAsyncOperation sending, double totalSeconds,
            System.Threading.CancellationToken cancel,
            double firstByteSeconds = 8,
            System.Threading.CancellationToken giveWay = default)
        {
            var limits = new RequestLimits(Time.realtimeSinceStartupAsDouble, totalSeconds, firstByteSeconds, 15);
            try
            {
                while (!sending.isDone)
                {
                    var observation = RequestInFlight.Read(request);
                    // Only a reply that has not begun gives way; once bytes
                    // arrive the request runs on under the normal limits.
                    if (giveWay.IsCancellationRequested && observation.Downloaded == 0)
                    { request.Abort(); throw new OperationCanceledException(giveWay); }
                    var stalled = limits.Check(Time.realtimeSinceStartupAsDouble, observation.Uploaded,
                        observation.UploadDone, observation.Downloaded);
                    ReceivingBytes = limits.Downloaded;
                    if (stalled != null) { request.Abort(); return stalled; }
                    await Awaitable.NextFrameAsync(cancel);
                }
                return null;
            }
            finally { ReceivingBytes = 0; }
        }

        /// <summary>Maps an HTTP status and error code to the problem the
        /// app shows.</summary>
        public static SiteProblem ProblemFor(int status, string error) => (status, error) switch
        {
            (401, "access-code-required") or (401, "access-code-wrong") or (401, "access-code-changed")
                or (429, "too-many-attempts") => SiteProblem.OldCodeServer,
            (401, _) => SiteProblem.SignIn,
            (429, _) => SiteProblem.ServerBusy,
            (503, "server-full") => SiteProblem.ServerFull,
            (503, "server-busy") => SiteProblem.ServerBusy,
            (409, "client-version-incompatible") => SiteProblem.GameVersion,
            (409, "existing-worlds") => SiteProblem.SavedWorldsHere,
            (403, _) => SiteProblem.Refused,
            _ => SiteProblem.Other
        };

        sealed class RawBody { public byte[] Bytes; public string ContentType; public int TimeoutSeconds; }

        /// <summary>Decodes a gzip body; any other body passes through.</summary>
        public static byte[] DecodeBody(byte[] body)
        {
            if (!IsGzip(body)) return body;
            using (var input = new MemoryStream(body, false))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream(body.Length * 6))
            { gzip.CopyTo(output, 64 * 1024); return output.ToArray(); }
        }

        static bool IsGzip(byte[] body)
        {
            return body != null && body.Length >= 2 && body[0] == 0x1F && body[1] == 0x8B;
        }

        static bool encodingNoted;

        /// Logs once how the first large reply arrived: its Content-Encoding,
        /// its Content-Length and whether the bytes were still gzip.
        static void NoteEncoding(string contentEncoding, string contentLength, byte[] data)
        {
            if (encodingNoted || data == null || data.Length < 1024) return;
            encodingNoted = true;
            long length = long.TryParse(contentLength, out long declared) ? declared : -1;
            string handling = IsGzip(data) ? "still gzip, decoded by the app"
                : length >= 0 && length < data.Length ? "decoded by Unity"
                : string.IsNullOrEmpty(contentEncoding) ? "plain" : "decoded by Unity";
            Debug.Log("World authority replies: Content-Encoding " +
                (string.IsNullOrEmpty(contentEncoding) ? "none" : contentEncoding) +
                $", Content-Length {(length >= 0 ? length.ToString("N0") : "none")}, " +
                $"{data.Length:N0} bytes received ({handling}; {Application.platform}).");
        }

        static readonly ProfilerMarker ReplyDecode = new ProfilerMarker("Torlavex.ReplyDecode");
        static readonly ProfilerMarker ReplySync = new ProfilerMarker("Torlavex.ReplySync");
        static readonly ProfilerMarker ReplyPrepare = new ProfilerMarker("Torlavex.ReplyPrepare");

        static async Task<JObject> ParseAsync(byte[] body, Action<JObject> prepare,
            WorldSyncStore sync, AuthorityClient owner)
        {
            return await Workers.Run(() => Parse(body, prepare, sync, owner));
        }

        /// <summary>The worker's job: decode the body, parse the JSON, hand
        /// the object to the sync store and prepare it for presentation.</summary>
        static JObject Parse(byte[] body, Action<JObject> prepare, WorldSyncStore sync,
            AuthorityClient owner)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            using (ReplyDecode.Auto()) body = DecodeBody(body);
            long liveBefore = SnapshotPreparation.HeapBytes();
            JObject response;
            using (PerfMarkers.ParseReply.Auto())
                response = ParseJson(body);
            SnapshotPreparation.Record("parse", clock.Elapsed.TotalMilliseconds);
            SnapshotPreparation.RecordSize("allocated: parse", SnapshotPreparation.HeapBytes() - liveBefore);
            if (sync != null || response["world"] != null)
                SnapshotPreparation.RecordSize("world reply", body?.Length ?? 0);
            using (ReplySync.Auto())
                if (sync != null) sync.Receive(response, owner);
            try
            {
                using (ReplyPrepare.Auto())
                    prepare?.Invoke(response);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Preparing an authority reply failed: " + exception.Message);
            }
            return response;
        }

    }
}
