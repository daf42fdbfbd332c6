/*
 * Keeps one account's ordered queue of player intents and runs one background loop (RunAsync) that
 * settles the connection. On each pass the loop replays saved offline commands in one request,
 * sends a batch of pending actions, or polls for a snapshot; it then runs bucket resume or repair
 * if the sync store asks, and waits. Every reply goes through Accept, which treats a wrong
 * project, map data or ruleset as fatal, follows generation changes and shows only worlds no older
 * than the confirmed revision. While disconnected, Submit still queues taps when a command log key
 * is set and stamps them with offline play time. A background write chain saves the queue so that
 * UseCommandLog can restore it after a restart. StartAsync must run first, and Dispose cancels the
 * loop and settles outstanding log write outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Net
{
    /// <summary>
    /// One account's connection to the world authority: queues intents, sends them in
    /// order and shows the worlds the authority answers with.
    /// </summary>
    public sealed partial class WorldSession : IDisposable
    {
        /// <summary>
        /// Queue limit when no command log is set; with a log, Submit allows up to 5000 pending
        /// actions instead.
        /// </summary>
        public const int MaxPending = 200;
        /// <summary>
        /// Starting value for batchLimit.
        /// </summary>
        const int BatchSize = 20;
        /// <summary>
        /// Wait between loop passes while actions remain queued, so a queue longer than one request
        /// goes out in quick steps instead of waiting out the idle pace.
        /// </summary>
        static readonly TimeSpan SendDelay = TimeSpan.FromMilliseconds(40);
        /// <summary>
        /// Taken from the -pollMs launch argument only when it parses as an integer of at least
        /// 100; otherwise, including when absent, 500 ms. Example: -pollMs 50 gives 500 ms, -pollMs
        /// 250 gives 250 ms.
        /// </summary>
        static readonly TimeSpan IdlePoll =
            TimeSpan.FromMilliseconds(int.TryParse(LaunchArguments.Value("-pollMs"),
                                                   out int ms) && ms >= 100 ? ms : 500);
        /// <summary>
        /// True whenever -pollMs is passed at all, even with a value IdlePoll rejected; it keeps
        /// LongPolling off, so an explicit poll pace always means short polls.
        /// </summary>
        static readonly bool PollMsGiven = LaunchArguments.Value("-pollMs") != null;
        /// <summary>
        /// Server-side wait asked for in a long poll, in milliseconds, passed to GetSnapshotAsync.
        /// </summary>
        public const int LongPollWaitMs = 25000;
        static readonly TimeSpan LongPollPace = TimeSpan.FromSeconds(1);
        /// <summary>
        /// On only when no -pollMs was given and the last capabilities carry longPoll as an integer
        /// of at least 1. Before any capabilities arrive, or with a boolean or string there, it is
        /// off.
        /// </summary>
        bool LongPolling =>
            !PollMsGiven && Capabilities?["longPoll"]?.Type == JTokenType.Integer &&
            (int)Capabilities["longPoll"] >= 1;
        /// <summary>
        /// Consecutive failed passes; reset by any successful pass and by Resume. Two in a row mark
        /// the session disconnected, and the count drives the failure backoff.
        /// </summary>
        int failuresInARow;
        /// <summary>
        /// Consecutive 429 answers, counted apart from other failures so that throttling has its
        /// own backoff; the third in a row reaches the status line.
        /// </summary>
        int rateLimitedInARow;
        /// <summary>
        /// One generator shared by every session for backoff jitter. System.Random is not
        /// thread-safe, so NextRandom reads it under a lock.
        /// </summary>
        static readonly System.Random Jitter = new System.Random();

        /// <summary>Run once the session is established, before the loop's first request.</summary>
        public Func<WorldSession, Task> BeforeFirstRequest;

        /// <summary>Whether changes made while a stored world is shown are taken at all.</summary>
        public static bool AcceptWhileReconnecting = !LaunchArguments.Has("-noReconnectingActions");

        /// <summary>
        /// Status shown while ShowStoredWorld's saved world stands in for the server's answer.
        /// </summary>
        public const string ReconnectingMessage = "Reconnecting to the world server. You see the world as you left it. Your changes go out when the server answers.";
        public const int MaxActionBytes = 30000;
        public const string OfflineMessage = "Offline: your changes are saved on this device and are sent when the server answers again.";
        /// <summary>
        /// Keys under which FailureNotice tracks each problem, so that a later success clears
        /// exactly that notice and no other.
        /// </summary>
        public const string CommandLogReadNoticeKey = "command-log-read";
        public const string CommandLogWriteNoticeKey = "command-log-write";
        public const string SyncLoopFailureNoticeKey = "world-session-sync";
        public const string SyncLoopFailureMessage = "Connection to the world stopped unexpectedly. Reconnect or restart so your changes are saved.";
        /// <summary>
        /// Status set by ReportSyncLoopFailure when the loop dies of an unexpected exception.
        /// </summary>
        public const string DisconnectedStatus = "disconnected";

        /// <summary>
        /// Prefixes of player-facing lines; OfflineReplayedMessage, the 429 handler and the
        /// stream-conflict handler append the details.
        /// </summary>
        public const string OfflineReplayed = "Your offline play reached the world server";
        public const string RateLimited = "The world server refused this game's requests";
        public const string StreamRestarted = "The world server lost the order of your changes, so the unsent ones were canceled";

        /// <summary>
        /// Seconds between /health probes after successful passes; ServerSetting.IsLocal on the
        /// base URL picks the shorter one.
        /// </summary>
        public const double LocalHealthCheckSeconds = 15;
        public const double RemoteHealthCheckSeconds = 30;
        /// <summary>
        /// Realtime second at which the next probe may start; MaybeCheckHealthForRestart sets it to
        /// 0 after a recovery so a probe runs on that pass.
        /// </summary>
        double nextHealthCheckAt;
        Task healthCheckTask;
        /// <summary>
        /// Last problem text logged, so a problem that repeats is logged once until it changes or a
        /// healthy answer clears it.
        /// </summary>
        string lastHealthProbeProblem;

        /// <summary>
        /// When set, the loop calls these instead of its own step and wait, so the backoff and
        /// status logic can run without network or real time.
        /// </summary>
        internal Func<CancellationToken, Task> RunStepForTest;
        internal Func<TimeSpan, CancellationToken, Task> WaitForTest;
        /// <summary>
        /// Caps full exception logging at three per session, and only in debug builds.
        /// </summary>
        int loggedErrors;

        /// <summary>
        /// How long the loop is waiting before its next try, for the status line. The
        /// player needs to know the game is patient with them; an unexplained stall is
        /// what gets a playtest abandoned.
        /// </summary>
        public TimeSpan LastRetryWait { get; private set; }

        /// <summary>
        /// The network came back (or the player asked again): let the loop try now
        /// rather than sleep out a backoff timer, and say so on the next try too.
        /// A rejected request means the server did not receive the action, so a fresh
        /// try is safe: the stream identity and sequence number are unchanged.
        /// </summary>
        public void Resume(string why)
        {
            // A stopped or fatally failed session has no loop left to wake.
            if (stop.IsCancellationRequested || FatalError != null) return;
            // The streak is logged only when there was one, before it is cleared below.
            if (failuresInARow > 0 || rateLimitedInARow > 0)
                Debug.Log($"World authority: {why}; trying again now ({failuresInARow + rateLimitedInARow} failed requests in a row before).");
            // Clearing both counters makes the next failure start backoff from its first step
            // again.
            failuresInARow = 0;
            rateLimitedInARow = 0;
            Wake();
        }

        /// <summary>
        /// Cut short whichever wait the loop is in: the game waiting to retry, or holding
        /// an open long poll for the next change. Something new to say is not a thing to
        /// make the player wait out their own timer for.
        /// </summary>
        void Wake()
        {
            // PollAsync checks the flag before opening a long poll, and cancelling pollGiveWay
            // ends a poll already open; outside a long poll pollGiveWay is null and only the flag
            // acts.
            wake = true;
            pollGiveWay?.Cancel();
        }

        readonly AuthorityClient client;
        readonly string siteId;
        /// <summary>
        /// Actions in submission order, each stamped with id, sequence and observedRevision. They
        /// leave the queue only as answers name them, or all at once on cancel or stream restart.
        /// </summary>
        readonly List<JObject> pending = new List<JObject>();
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Highest world revision shown; Accept ignores any world older than this. It is -1 before
        /// the first world and again after a stream restart.
        /// </summary>
        long confirmedRevision = -1;
        /// <summary>
        /// Realtime stamps of the last poll start and the last world received or shown.
        /// </summary>
        double pollStartedAt = double.NegativeInfinity;
        double worldShownAt = double.NegativeInfinity;
        /// <summary>
        /// Per-request batch size, starting at BatchSize.
        /// </summary>
        int batchLimit = BatchSize;

        /// <summary>
        /// The stream's own numbering the first time it is reported: the last sequence
        /// any replica had accepted at that moment. -1 until the first answer arrives.
        /// </summary>
        public int StreamSequenceAtStart { get; private set; } = -1;
        /// <summary>
        /// Map data hash and ruleset this build expects; Accept checks every reply against both.
        /// </summary>
        readonly string siteDataSha256;
        readonly string rulesetVersion;
        public string SiteDataSha256 => siteDataSha256;
        public string RulesetVersion => rulesetVersion;
        /// <summary>The world namespace this session's client talks to.</summary>
        public string WorldNamespace => client.WorldNamespace;

        /// <summary>
        /// Last world shown, or null before any; Accept treats a higher generation as a replacement
        /// only once a world exists here.
        /// </summary>
        public JObject World { get; private set; }
        /// <summary>
        /// Capabilities from the most recent reply that carried them; they drive LongPolling and
        /// ReplaySupported.
        /// </summary>
        public JObject Capabilities { get; private set; }

        // The authority's generation: a new world behind the same address. A higher
        // one discards the changes not yet sent.
        public long Generation { get; private set; }
        /// <summary>
        /// Updated only from replies whose editRevision is an integer. StartMapOpen changes only
        /// alongside it, and becomes null when that reply has no boolean startMapOpen.
        /// </summary>
        public long EditRevision { get; private set; }
        public bool? StartMapOpen { get; private set; }
        /// <summary>
        /// Server clock minus local clock at the last reply with serverTime, in milliseconds.
        /// Example: server 1,000,500 and local 1,000,000 give +500, which ServerNowMs adds to local
        /// time.
        /// </summary>
        public long ServerTimeOffsetMs { get; private set; }
        public long ServerNowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ServerTimeOffsetMs;
        public bool Connected { get; private set; }
        /// <summary>
        /// Set by a fatal authority answer or a loop crash; once set, Submit refuses every action
        /// and Resume does nothing.
        /// </summary>
        public string FatalError { get; private set; }
        public Exception LastError { get; private set; }

        /// <summary>
        /// Set while the server is replaying the time nobody played, so the page's
        /// asking is shown as an arrival instead of as a fault. Cleared when an answer
        /// finally comes.
        /// </summary>
        public CatchUpProgress CatchUp { get; private set; }
        /// <summary>
        /// Read-only view of the live queue, in send order.
        /// </summary>
        public IReadOnlyList<JObject> Pending => pending;
        /// <summary>
        /// SnapshotChanged receives each world shown; ActionResolved receives the action, whether
        /// it was accepted and the reason text.
        /// </summary>
        public event Action<JObject> SnapshotChanged;
        public event Action<JObject, bool, string> ActionResolved;
        public string ClientId => clientId;

        public event Action<string> StatusChanged;
        public event Action<AuthorityException> Stopped;
        public AuthorityClient Client => client;

        /// <summary>
        /// Set by the datafile dialog while its publish runs; Submit refuses new actions meanwhile.
        /// </summary>
        public bool DatafileBusy { get; set; }

        public WorldSession(AuthorityClient client, string siteId = "pacific-flight", string siteDataSha256 = null,
                            string rulesetVersion = "pac-flight-272")
        {
            LeakCensus.Track(this);
            this.client = client;
            this.siteId = siteId;
            this.siteDataSha256 = siteDataSha256;
            this.rulesetVersion = rulesetVersion;
            // The stream id is looked up under a key made of base URL, world namespace and site,
            // with NewId handed to ClientStreamIds.For as the generator.
            streamKey = ClientStreamIds.KeyFor(client.BaseUrl, client.WorldNamespace, siteId);
            clientId = ClientStreamIds.For(streamKey, NewId);
        }

        /// <summary>
        /// A session on the chosen server: the configuration's world and site, at the address the
        /// setting names (the configuration's own address without one).
        /// </summary>
        public WorldSession(AuthorityConfig config, ServerSetting server)
            : this(new AuthorityClient(server?.Server == null || server.Server == config.BaseUrl ? config : WithServer(config, server.Server)),
                   config.SiteId)
        {
        }

        static AuthorityConfig WithServer(AuthorityConfig config, string server)
        {
            var copy = config.WithWorld(config.WorldNamespace);
            copy.BaseUrl = server;
            return copy;
        }

        /// <summary>
        /// The one message for a snapshot answering against the wrong map data. The banner
        /// and the unavailable screen phrase it differently, so what counts as a mismatch
        /// and where it is caught cannot.
        /// </summary>
        public static string SiteDataMismatch(string exported, string authority)
        {
            // Null means no mismatch: a missing hash on either side counts as agreement, so only
            // two known and different hashes produce the message.
            if (string.IsNullOrEmpty(exported) || string.IsNullOrEmpty(authority) || exported == authority)
                return null;
            return $"This build's map data is out of date (site data {Short(exported)}; the authority uses {Short(authority)}). Rebuild after `node prototype/tools/export-unity-site.mjs`.";
        }

        /// <summary>
        /// The only answer when the two games disagree about the rules: a player can send
        /// taps an old game decides some other way. Null when they agree.
        /// </summary>
        public static string RulesetMismatch(string build, string authority)
        {
            // Same rule as SiteDataMismatch: only two known and different ruleset names disagree.
            if (string.IsNullOrEmpty(build) || string.IsNullOrEmpty(authority) || build == authority)
                return null;
            return $"This build plays ruleset {build}, but the world server plays {authority}. Use an app and a server from the same version.";
        }

        /// <summary>
        /// Cuts a hash to its first 12 characters for the message; a shorter string is shown whole.
        /// </summary>
        static string Short(string sha) => sha.Length <= 12 ? sha : sha.Substring(0, 12);

        public string Status { get; private set; }

        /// <summary>
        /// Identifies the action stream to the server; together with sequence it orders every
        /// action sent.
        /// </summary>
        string clientId;
        string streamKey;
        /// <summary>
        /// False until a poll has learned where the server stands on this stream; while false,
        /// polls send clientId so the server can report clientSequence.
        /// </summary>
        bool streamKnown;
        int sequence;
        bool wake;
        /// <summary>
        /// Source of the long poll in flight, or null otherwise; Wake cancels it.
        /// </summary>
        CancellationTokenSource pollGiveWay;

        /// <summary>
        /// The progression read model the replies carry, for the screens that show it.
        /// </summary>
        Action<JObject> progressionListener;
        /// <summary>
        /// Progression reads that arrived before any listener subscribed.
        /// </summary>
        readonly List<JObject> heldProgression = new List<JObject>();

        public void ListenForProgression(Action<JObject> apply)
        {
            progressionListener += apply;
            // Whatever arrived before anyone was listening (the login reply, a setup
            // screen) is held here rather than skipped: discarding it would leave the
            // screen showing nothing until the next change at the station.
            var held = heldProgression.ToArray();
            // Cleared before delivery, so each held read goes to this first listener only and is
            // not delivered again.
            heldProgression.Clear();
            foreach (var progression in held)
                apply(progression);
        }

        /// <summary>
        /// The user whose account this authority session's facts are about. A session is
        /// rebuilt on an identity change, so the questlog and chapter checkpoint switch
        /// with the account. Null between sessions or while anonymous: there is nothing
        /// to attribute a progression read to.
        /// </summary>
        public string ProgressionOwner
        {
            get
            {
                // A null IdentityKey means anonymous. Otherwise the owner joins server key,
                // namespace and identity, so the same user on another server or namespace is a
                // different owner.
                string identity = client.IdentityKey;
                return identity == null ? null : client.ServerKey + "|" + client.WorldNamespace + "|" + identity;
            }
        }

        void TakeProgression(JObject progression)
        {
            // Once anyone listens, reads are delivered immediately; until then they are held for
            // ListenForProgression.
            if (progressionListener != null) progressionListener(progression);
            else
            {
                // The answer that confirms our own action replaces the one the action
                // report carried, not a later version of it: only the newest pair means
                // the same step of the stream.
                if (progression["revision"] != null) heldProgression.Clear();
                heldProgression.Add(progression);
            }
        }

        public async Task StartAsync()
        {
            // The one exchange the game must pass before it announces play on this
            // server is the session.
            await client.EnsureSessionAsync(stop.Token);
            // The hook runs after the session exists but before RunAsync starts, so anything it
            // does happens before the loop's first request.
            if (BeforeFirstRequest != null) await BeforeFirstRequest(this);
            // A fresh start clears any loop-failure notice left by an earlier session.
            FailureNotice.Clear(SyncLoopFailureNoticeKey);
            // Not awaited: the loop lives for the whole session and handles its own exceptions
            // through ReportSyncLoopFailure.
            RunAsync();
        }

        /// <summary>
        /// A saved world shown while the first connection is still being made. Changes
        /// made meanwhile are kept in the command log and sent once the server answers.
        /// </summary>
        public bool Reconnecting { get; private set; }
        public void ShowStoredWorld(JObject world, long generation)
        {
            if (world == null) return;
            // Reconnecting is set before Accept, so Submit already treats taps made against this
            // world as loggable.
            Reconnecting = true;
            EmitStatus(ReconnectingMessage);
            // The stored world is wrapped as a reply carrying this session's own site, hash and
            // ruleset, so Accept's checks pass and it applies generation and revision as for a
            // server answer.
            Accept(new JObject
            {
                ["siteId"] = siteId,
                ["siteDataSha256"] = siteDataSha256,
                ["rulesetVersion"] = rulesetVersion,
                ["generation"] = generation,
                ["world"] = world,
            });
        }

        // ---- Command log (Unity/command-log.md) ------------------------------

        /// <summary>Where the changes made without a connection are kept across
        /// restarts. Null when there is no log for this world.</summary>
        public WorldCache.Key CommandLogKey { get; private set; }

        /// <summary>Clean-world milliseconds played while nothing was listening: the
        /// `dt` values the world clock is owed when the play comes back. It freezes at
        /// eight hours (an instrument's, not a verdict's); the screen says the rest waits
        /// until the server is seen, and the log says how long was played clean.</summary>
        public long OfflinePlayedMs => offlineClock ? (long)offlinePlayedMs : 0;
        /// <summary>The time each offline command stood for (the tap's stamp): the
        /// replay ages the day by exactly these, so a journey's due day does not move
        /// with how the frames fell. Keyed by the command's id, fixed when its tap was
        /// made and saved with it.</summary>
        readonly Dictionary<string, long> offlineOffsets = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Offline taps still stamped; the map is cleared when a replay finishes, when replay is
        /// refused and on a new stream.
        /// </summary>
        public int OfflineCommands => offlineOffsets.Count;
        /// <summary>
        /// Number of offline replays the server has answered in this session.
        /// </summary>
        public int OfflineReplays { get; private set; }

        /// <summary>
        /// The clock runs only with a log to save into, a world to age and a sync store to publish
        /// from, and only with no fatal error, no connection, no server catch-up in progress and no
        /// replay body already taken.
        /// </summary>
        bool OfflineClockAllowed => CommandLogKey != null && World != null &&
                                    client.Sync != null && FatalError == null &&
                                    !Connected && CatchUp == null && !replayStarted;

        /// <summary>Servers that answered that they have no offline replay.</summary>
        static readonly HashSet<string> ServersWithoutReplay = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// A server recorded as lacking replay is skipped for the rest of the process, across
        /// sessions. With capabilities known, replay needs offlineReplay as an integer; with none
        /// yet it is tried, and a 404 or 405 answer records the server.
        /// </summary>
        bool ReplaySupported
        {
            get
            {
                // Locked because the set is static and shared by every session.
                lock (ServersWithoutReplay)
                {
                    if (ServersWithoutReplay.Contains(client.BaseUrl)) return false;
                }
                if (Capabilities != null)
                    return Capabilities["offlineReplay"] is JValue flag && flag.Type == JTokenType.Integer;
                return true;
            }
        }

        /// <summary>
        /// The &amp;&amp; terms group together, so replayStarted alone keeps a replay due and its
        /// body is sent again. Otherwise the session needs stamped taps, replay support, and at
        /// least one queued action whose id is stamped.
        /// </summary>
        bool OfflineReplayDue =>
            replayStarted || offlineOffsets.Count > 0 && ReplaySupported &&
            pending.Any(action => offlineOffsets.ContainsKey((string)action["id"]));

        /// <summary>
        /// Refused ids from the last replay, mapped to the server's tookBy detail; cleared at each
        /// replay answer.
        /// </summary>
        readonly Dictionary<string, string> refusedOffline = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>The id an offline tap was refused as already taken by (the message
        /// asks which of your characters has it; the world does not keep account names).</summary>
        public bool RefusedOffline(string id, out string tookBy) => refusedOffline.TryGetValue(id ?? "", out tookBy);

        /// <summary>
        /// Eight hours in milliseconds: 8 × 60 × 60 × 1000 = 28,800,000.
        /// </summary>
        public const long OfflineCapMs = 8L * 60 * 60 * 1000;
        /// <summary>How much offline play passes between publishes of the offline world.</summary>
        const double OfflinePublishMs = 2000;
        /// <summary>
        /// Longest single frame counted: a 3 s stall adds only 250 ms of offline time.
        /// </summary>
        const float MaxFrameSeconds = 0.25f;
        bool offlineClock;
        /// <summary>
        /// Sync store step time when the clock started; offline time is counted on from here, and
        /// null means it was unknown.
        /// </summary>
        long? offlineBaseStepAt;
        long offlineBaseEdit;
        double offlinePlayedMs;
        double offlinePublishedMs;
        /// <summary>
        /// Guards against overlapping publishes, since AdvanceOfflineClock starts them without
        /// awaiting.
        /// </summary>
        bool offlinePublishing;
        /// <summary>
        /// Replay request built once and sent again unchanged while the server answers with
        /// catch-up.
        /// </summary>
        JObject replayBody;
        /// <summary>
        /// Set once the server has taken the replay body; from then on later taps are not stamped.
        /// </summary>
        bool replayStarted;

        /// <summary>One frame of play without a connection. A long frame counts as
        /// at most a quarter second, and the clock stops at the cap.</summary>
        public void AdvanceOfflineClock(float deltaSeconds)
        {
            // Each frame: checks the conditions, starts the clock lazily, and adds nothing more
            // once the cap is reached.
            if (!OfflineClockAllowed) return;
            StartOfflineClock();
            if (offlinePlayedMs >= OfflineCapMs) return;
            // Negative deltas count as zero and each frame adds at most 250 ms. Example: 0.1 s
            // adds 100 ms and 1.5 s adds 250 ms; from 28,799,900 ms, a 0.25 s frame lands exactly
            // on the cap.
            offlinePlayedMs = Math.Min(OfflineCapMs,
                offlinePlayedMs + Math.Min(Math.Max(0f, deltaSeconds), MaxFrameSeconds) * 1000d);
            // Logged only on the frame that reaches the cap, because later frames return at the
            // check above.
            if (offlinePlayedMs >= OfflineCapMs)
                Debug.Log($"World authority: {OfflineCapMs / (60 * 60 * 1000)} hours of offline play; the world pauses until the server answers, and changes are still saved.");
            // Publishes after every 2 s of counted play and once at the cap; the task is not
            // awaited, and PublishOfflineAsync's own guard prevents overlap.
            if (offlinePlayedMs - offlinePublishedMs >= OfflinePublishMs || offlinePlayedMs >= OfflineCapMs)
                PublishOfflineAsync();
        }

        void StartOfflineClock()
        {
            // Runs once per offline stretch, so every tap's stamp counts from the same base step
            // and edit revision.
            if (offlineClock) return;
            offlineClock = true;
            offlineBaseStepAt = client.Sync?.StepAt;
            offlineBaseEdit = EditRevision;
            offlinePlayedMs = offlinePublishedMs = 0;
            Debug.Log($"World authority: no connection; the world's time runs on from step {offlineBaseStepAt?.ToString() ?? "unknown"} (edit {offlineBaseEdit}).");
        }

        /// <summary>
        /// Resets all offline state, including the stamps and any replay body, so the next offline
        /// stretch starts from zero; logged is deliberately left as it is.
        /// </summary>
        void StopOfflineClock()
        {
            offlineClock = false;
            offlineBaseStepAt = null;
            offlinePlayedMs = offlinePublishedMs = 0;
            offlineOffsets.Clear();
            replayBody = null;
            replayStarted = false;
            // logged stays: the queue follows the folder only when work was saved there.
        }

        async Task PublishOfflineAsync()
        {
            // Skips when a publish is already running, when the clock has no base step, or when
            // there is no sync store.
            if (offlinePublishing || offlineBaseStepAt is not { } baseTime ||
                client.Sync is not { } store) return;
            offlinePublishing = true;
            // Marked published before the await, so AdvanceOfflineClock measures the next 2 s from
            // this point even while this publish runs.
            offlinePublishedMs = offlinePlayedMs;
            // Target world time is the base step time plus the milliseconds played. Example: base
            // 10,000 with 4,000 ms played gives 14,000.
            long time = baseTime + (long)offlinePlayedMs;
            try
            {
                // Runs on the thread pool so that building the offline world stays off the frame.
                var reply = await Task.Run(() => store.PublishOffline(time));
                // Nothing to say: the day had not crossed a replay boundary, so the
                // store stayed exactly as it was and the screen keeps what it shows.
                if (reply != null && offlineClock && !stop.IsCancellationRequested)
                    Show(reply);
            }
            catch (Exception error)
            {
                // A fault in making the offline world must not kill the game, nor the
                // day's accounting around it; the next pole tries again.
                Debug.LogWarning($"World authority: the offline world could not be made ({error.GetType().Name}: {error.Message}).");
            }
            finally
            {
                // Cleared in finally, so a failed publish does not block the next one.
                offlinePublishing = false;
            }
        }

        /// <summary>
        /// Opens the command log for this world and takes back the commands it holds,
        /// with the offline time they stood for. Returns how many were restored.
        /// </summary>
        public int UseCommandLog(WorldCache.Key key)
        {
            // The key is stored even when null, which turns logging off for later Submit calls;
            // notices from any earlier log are cleared first.
            CommandLogKey = key;
            ClearCommandLogNotices();
            if (key == null) return 0;
            _ = CommandLog.Folder;
            // Open says why no entry came back: only an unreadable file raises a player notice, a
            // mismatch is just logged, and a missing file is the normal case.
            var entry = CommandLog.Open(key, out var outcome, out string why, out string preservedPath);
            if (entry == null)
            {
                switch (outcome)
                {
                    case CommandLog.OpenOutcome.Mismatch:
                        Debug.Log($"Command log: not used ({why}).");
                        break;
                    case CommandLog.OpenOutcome.Unreadable:
                        ReportCommandLogReadFailure(why, preservedPath);
                        break;
                    case CommandLog.OpenOutcome.Missing:
                        break;
                }
                return 0;
            }
            // An empty log, or a queue that already holds actions, restores nothing, so restored
            // commands never interleave with actions this session made itself.
            if (entry.Commands.Count == 0 || pending.Count > 0) return 0;

            // Takes the saved stream id and continues numbering after the highest saved sequence,
            // so restored and new actions form one ordered stream. Example: saved sequences 4, 5
            // and 7 make the next Submit use 8.
            clientId = entry.ClientId;
            sequence = entry.Commands.Max(command => ((int?)command["sequence"]).GetValueOrDefault());
            pending.AddRange(entry.Commands);
            // Accept checks this generation against the first reply that carries serverTime; a
            // different one discards the restored commands.
            restoredGeneration = entry.Generation;
            // With something saved, later Submit calls keep writing the log even while connected,
            // so the file stays in step with the queue.
            logged = true;
            // Only a log with stamps resumes the offline clock, at the saved played time capped at
            // eight hours.
            if (entry.Offsets.Count > 0)
            {
                offlineClock = true;
                offlineBaseStepAt = entry.BaseStepAt;
                offlineBaseEdit = entry.BaseEditRevision;
                offlinePlayedMs = offlinePublishedMs = Math.Min(OfflineCapMs, entry.PlayedMs);
                foreach (var (id, offset) in entry.Offsets)
                    offlineOffsets[id] = offset;
            }
            // Wakes the loop so the restored commands go out without waiting out its current
            // sleep.
            Wake();
            Debug.Log($"Command log: {entry.Commands.Count} command(s) made without a connection wait for the server (saved {DateTimeOffset.FromUnixTimeMilliseconds(entry.SavedAt):u}).");
            return entry.Commands.Count;
        }

        /// <summary>
        /// An answer whose id is found here is removed from the set, and neither updates
        /// LastResultRevision nor reaches ActionResolved.
        /// </summary>
        readonly HashSet<string> standIns = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>The result revision of the action whose answer was just processed
        /// — the forecast's watermark for the chain gate.</summary>
        public long LastResultRevision { get; private set; } = -1;

        /// <summary>
        /// Realtime of the last reply taken through Accept; -1 before any reply.
        /// </summary>
        public float LastReplyAt { get; private set; } = -1;

        /// <summary>Whether the last reply the session took carried a world.</summary>
        public bool LastReplyHadWorld { get; private set; }

        /// <summary>The first-run screen's live read, its Stopping unwrapped so the
        /// screen need not handle the cancellation source's own lifetime.</summary>
        public CancellationToken Stopping => stop.Token;

        /// <summary>The read that shapes the world, asked for now instead of after the
        /// player's next action: a change that finished its work with nothing arriving
        /// (the datafile publish calls this).</summary>
        public async Task<JObject> RefreshAsync()
        {
            // A short poll outside the loop; the reply passes the same Accept checks, so a
            // mismatch throws to the caller here.
            var reply = await client.GetSnapshotAsync(stop.Token);
            Accept(reply);
            return reply;
        }

        /// <summary>
        /// The sync has noticed it lost its place in the leaf stream (a keyframe
        /// missing, a diff arriving without its base, or a refusal naming a stream
        /// that has gone by) without being told which; the loop's next read is a
        /// <c>full</c> one.
        /// </summary>
        public void AskForWorldAgain()
        {
            // With no sync store there is nothing to ask for, but Wake still ends the loop's wait.
            client.Sync?.RequestFull();
            Wake();
        }

        /// <summary>A reply that reached the game some other way, taken as the loop
        /// takes its own.</summary>
        public void Receive(JObject reply) => Accept(reply);

        /// <summary>
        /// Checks once per frame until the queue is empty; returns false on timeout or stop. Wake
        /// comes first so the loop does not sleep through the drain.
        /// </summary>
        public async Task<bool> DrainAsync(TimeSpan limit)
        {
            // Deadline in realtime seconds since startup.
            double until = Time.realtimeSinceStartupAsDouble + limit.TotalSeconds;
            Wake();
            while (pending.Count > 0)
            {
                if (Time.realtimeSinceStartupAsDouble > until || stop.IsCancellationRequested) return false;
                await Awaitable.NextFrameAsync(stop.Token);
            }
            return true;
        }

        /// <summary>
        /// Returns (id, null) when the action is queued, or (null, reason) when refused; the id is
        /// what ActionResolved later reports against.
        /// </summary>
        public (string, string) Submit(JObject intent)
        {
            // The size check counts characters of the compact JSON, and these equal bytes only for
            // ASCII text.
            if (intent.ToString(Formatting.None).Length > MaxActionBytes) return (null, "action-too-large");
            // The datafile dialog owns the radio until its publish just below lands:
            // a card tapped meanwhile was a marker against the pre-edit document (its
            // forecast already waited out the write, so nothing flags it), and the
            // publish that follows replaced the world those markers named.
            if (DatafileBusy) return (null, "Wait for the datafile operation to finish.");
            // A saved world shown while the handshake is still running is playable exactly
            // the way an offline one is: the command log. With no log (a token that changes
            // every launch account, say) nothing is written anywhere and the answer is the
            // honest line saying why.
            bool offline = !Connected && (!Reconnecting || !AcceptWhileReconnecting);
            // Offline taps need both a log and a world to play against; a fatal error refuses
            // every action.
            if (FatalError != null || offline && (CommandLogKey == null || World == null))
                return (null, "Server unavailable. Pending actions remain queued; reconnect before making more changes.");
            // The backstop against a runaway cap rather than a limit to bump: far more
            // than a non-reporter will ever queue, this catches the one connection that
            // never sends.
            if (pending.Count >= (CommandLogKey != null ? 5000 : MaxPending))
                return (null, CommandLogKey != null
                    ? "You have made many changes offline. Connect to keep playing."
                    : "Too many pending actions. Wait for the server.");

            // The stream and the ruleset ride with every POST, and both must still be
            // the values this session started with. After a restart the action sits in
            // the persisted log and is sent with its original clientId; the StartAsync
            // login check is what guarantees the identity this session uses. The figures
            // below then proceed exactly as in a never-restarted session.
            var action = (JObject)intent.DeepClone();
            // Each action gets a fresh id, the next sequence in this stream, and the revision it
            // was made against. Example: after three actions the next has sequence 4.
            action["id"] = NewId();
            action["sequence"] = ++sequence;
            action["observedRevision"] = confirmedRevision;
            pending.Add(action);
            // The clock starts on the tap, so the first change's log already says the
            // right thing, and the time it stands for is the one the tap was stamped with:
            // the replay ages the day by exactly these (an edit's grown worksite, a
            // journey's due day), whatever the frames between did.
            if (!Connected && OfflineClockAllowed) StartOfflineClock();
            // Taps made after the server took a replay body are not stamped, so they are left out
            // of the body already built.
            if (!Connected && offlineClock && !replayStarted)
                offlineOffsets[(string)action["id"]] = (long)offlinePlayedMs;
            if (CommandLogKey != null)
            {
                if (offline || Reconnecting || logged)
                {
                    // Reconnecting counts: its taps are playable the same way offline taps are
                    // (reconsider, pause, set a goal), and they rode through here without ever
                    // being written down, so a quit in the chronicle's own window lost exactly
                    // what it had just promised to keep. The log then follows the folder:
                    // scratch work appears only while the connection is gone or something is
                    // already saved there.
                    MarkLogChanged();
                    // The offline banner is emitted once per session, on the first offline tap.
                    if (offline && !offlineNoticeShown)
                    {
                        offlineNoticeShown = true;
                        EmitStatus(OfflineMessage);
                    }
                }
            }
            // Wakes the loop so the action goes out without waiting out the idle pace.
            Wake();
            return (action["id"].ToString(), null);
        }

        /// <summary>
        /// Something is saved in the log, so later changes keep being written even while connected.
        /// </summary>
        bool logged;
        bool logChanged;
        bool offlineNoticeShown;
        bool logWriteFailed;
        bool reportedReadNotice;
        bool disposed;
        bool loggedDisposedWriteFailure;
        double logWriteAt;
        /// <summary>
        /// Generation the restored log was saved under, until Accept has checked it.
        /// </summary>
        long? restoredGeneration;
        /// <summary>
        /// Changes made within half a second are coalesced into one write.
        /// </summary>
        const double LogWriteSeconds = 0.5;
        /// <summary>
        /// Tail of the background write chain; each write continues the previous one.
        /// </summary>
        Task logWriting = Task.CompletedTask;
        /// <summary>
        /// Captured at construction; CommandLogIdle flushes outcomes only on this thread.
        /// </summary>
        readonly int mainThreadId = Environment.CurrentManagedThreadId;
        /// <summary>
        /// Guards disposed, reportedReadNotice and the outcome queue, because write outcomes arrive
        /// from the thread pool.
        /// </summary>
        readonly object logOutcomeGate = new object();
        readonly Queue<LogWriteOutcome> logWriteOutcomes = new Queue<LogWriteOutcome>();

        /// <summary>
        /// The write of the last frame's changes, off the frame: the serialize
        /// and the disk write are the player's animation wait, and every
        /// chained task serialises after the last one — so the latest file is
        /// the full log, in order, however the writes bunch up. Readers
        /// (save points, the replay) take turns through the same chain.
        /// </summary>
        void MarkLogChanged()
        {
            // The deadline is set by the first change only, so a burst of taps is written 0.5 s
            // after its first tap rather than pushed back by each new one.
            if (!logChanged)
                logWriteAt = Time.realtimeSinceStartupAsDouble + LogWriteSeconds;
            logChanged = true;
        }

        void ClearCommandLogNotices()
        {
            lock (logOutcomeGate)
            {
                logWriteOutcomes.Clear();
                reportedReadNotice = false;
            }
            logWriteFailed = false;
            FailureNotice.Clear(CommandLogReadNoticeKey);
            FailureNotice.Clear(CommandLogWriteNoticeKey);
        }

        /// A damaged folder must not be mistaken for one with no work waiting:
        /// the answer says so, with where the evidence went.
        void ReportCommandLogReadFailure(string why, string preservedPath)
        {
            // Recorded under the lock so that Dispose can clear this notice.
            lock (logOutcomeGate)
            {
                reportedReadNotice = true;
            }
            // preservedPath is null when the damaged file could not be moved aside, and the detail
            // says so.
            string detail = preservedPath != null
                ? $"{why}; preserved as {preservedPath}"
                : $"{why}; original file could not be moved to .bad";
            FailureNotice.ReportPlayerAffecting(CommandLogReadNoticeKey,
                "Saved offline changes could not be read. Reconnect or send a report if work is missing.",
                detail);
        }

        /// <summary>
        /// Runs on the thread pool at the end of each write. After Dispose the outcome is dropped,
        /// except that the first failure is logged once if no notice already logged it.
        /// </summary>
        void RecordLogWriteOutcome(LogWriteOutcome outcome, SynchronizationContext mainContext)
        {
            bool disposedNow = false;
            bool logDisposedFailure = false;
            lock (logOutcomeGate)
            {
                if (disposed)
                {
                    disposedNow = true;
                    if (!outcome.Ok &&
                        !loggedDisposedWriteFailure &&
                        !FailureNotice.WasLogged(CommandLogWriteNoticeKey))
                    {
                        loggedDisposedWriteFailure = true;
                        logDisposedFailure = true;
                    }
                }
                else
                {
                    logWriteOutcomes.Enqueue(outcome);
                }
            }

            if (logDisposedFailure)
            {
                string text = FormatWriteFailureText(outcome.PendingCount);
                Debug.LogError($"FailureNotice [{CommandLogWriteNoticeKey}]: {text} ({outcome.ErrorType}: {outcome.ErrorMessage} ({outcome.PendingCount} pending; session disposed))");
            }
            if (disposedNow)
                return;

            // Outcomes reach the main thread through the context captured when the write was
            // queued. With no context they wait in the queue for the next flush from
            // WriteLogIfDue, CommandLogIdle or SaveCommandLogNow.
            if (mainContext != null)
            {
                try
                {
                    // A Post that throws is ignored; the queued outcome is still picked up by the
                    // next flush.
                    mainContext.Post(_ => FlushLogWriteOutcome(), null);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Drains the queue under the lock and reports outside it, so FailureNotice never runs
        /// while the gate is held. Outcomes are applied in order, so a success after a failure
        /// clears the notice.
        /// </summary>
        void FlushLogWriteOutcome()
        {
            List<LogWriteOutcome> outcomes = null;
            lock (logOutcomeGate)
            {
                if (disposed)
                {
                    logWriteOutcomes.Clear();
                    return;
                }
                if (logWriteOutcomes.Count == 0)
                    return;
                outcomes = new List<LogWriteOutcome>(logWriteOutcomes.Count);
                while (logWriteOutcomes.Count > 0)
                    outcomes.Add(logWriteOutcomes.Dequeue());
            }

            foreach (LogWriteOutcome outcome in outcomes)
            {
                if (outcome.Ok)
                {
                    logWriteFailed = false;
                    FailureNotice.Clear(CommandLogWriteNoticeKey);
                }
                else
                {
                    logWriteFailed = true;
                    string detail = $"{outcome.ErrorType}: {outcome.ErrorMessage} ({outcome.PendingCount} pending; kept in memory)";
                    FailureNotice.ReportPlayerAffecting(CommandLogWriteNoticeKey,
                        FormatWriteFailureText(outcome.PendingCount), detail);
                }
            }
        }

        /// <summary>
        /// A count of 0 or less uses the wording without a number.
        /// </summary>
        static string FormatWriteFailureText(int pendingCount)
            => pendingCount switch
            {
                1 => "1 offline change could not be saved. Keep the game open until you reconnect.",
                > 1 => $"{pendingCount} offline changes could not be saved. Keep the game open until you reconnect.",
                _ => "Offline changes could not be saved. Keep the game open until you reconnect."
            };
        void WriteLogIfDue(bool now = false)
        {
            // Outcomes are flushed first, so logWriteFailed reflects the earlier writes.
            FlushLogWriteOutcome();
            // After a replay (which empties the queue but writes nothing) the saved
            // file still lists those commands: a write even when the queue is empty
            // is what erases them, or a restart would send their taps again.
            if (!logChanged || CommandLogKey == null || (!now &&
                                                          Time.realtimeSinceStartupAsDouble < logWriteAt))
                return;
            // Cleared before the write is queued, so changes made while it runs mark the log dirty
            // again.
            logChanged = false;
            var key = CommandLogKey;
            // A snapshot taken on the main thread, with commands deep-cloned and stamps copied;
            // the background write sees only this copy. BaseRevision is null while no revision has
            // been confirmed.
            var entry = new CommandLog.Entry
            {
                ClientId = clientId, Generation = Generation,
                BaseRevision = confirmedRevision < 0 ? null : confirmedRevision,
                SavedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Commands = pending.Select(command => (JObject)command.DeepClone()).ToList(),
                BaseStepAt = offlineBaseStepAt, BaseEditRevision = offlineBaseEdit,
                PlayedMs = OfflinePlayedMs,
                Offsets = new Dictionary<string, long>(offlineOffsets, StringComparer.Ordinal), // the snapshot, not the live queue
            };
            // Whether anything is saved there now decides whether later changes are
            // written even while connected.
            logged = entry.Commands.Count > 0;
            // Captured on the calling thread; null when the caller has no synchronization context.
            var mainContext = SynchronizationContext.Current;
            int pendingCount = entry.Commands.Count;
            // Each write continues the previous one whatever its outcome, so files are written in
            // queue order and the last one holds the latest entry.
            logWriting = logWriting.ContinueWith(_ =>
            {
                LogWriteOutcome outcome;
                try
                {
                    CommandLog.Save(key, entry);
                    outcome = LogWriteOutcome.Succeeded;
                }
                catch (Exception error)
                {
                    outcome = LogWriteOutcome.Failed(pendingCount, error);
                }
                RecordLogWriteOutcome(outcome, mainContext);
            }, TaskScheduler.Default);
        }

        /// <summary>True once every save queued off the main thread has drained, so the
        /// offline bookkeeping says what the disk actually holds.</summary>
        public bool CommandLogIdle
        {
            get
            {
                if (!logWriting.IsCompleted)
                    return false;
                // Only the main thread flushes, since flushing raises and clears player notices.
                if (Environment.CurrentManagedThreadId == mainThreadId)
                    FlushLogWriteOutcome();
                return true;
            }
        }

        /// <summary>Safe to call from OnDisable: the chain is the whole write route,
        /// and the drain is a 2 s wait on a thread that is already working.</summary>
        public void SaveCommandLogNow()
        {
            FlushLogWriteOutcome();
            // A log kept while offline, or one whose last write failed, is written out
            // one last time whatever the queue now holds: it is what the next start
            // would send.
            if (logged && offlineClock || logWriteFailed) logChanged = true;
            WriteLogIfDue(now: true);
            // Waits at most 2 s for the chain; a write still running after that finishes on its
            // own.
            logWriting.Wait(TimeSpan.FromSeconds(2));
            FlushLogWriteOutcome();
        }

        /// <summary>
        /// Empties the queue, starts a new stream and reports each removed action as refused with
        /// the given reason; returns how many there were. The log is rewritten only if something
        /// was saved there.
        /// </summary>
        public int CancelPending(string reason)
        {
            var removed = pending.ToList();
            pending.Clear();
            if (logged) MarkLogChanged();
            // Numbering restarts under a new id, so later actions do not continue the canceled
            // sequence.
            NewStream();
            foreach (var action in removed) ActionResolved?.Invoke(action, false, reason);
            return removed.Count;
        }

        double HealthCheckIntervalSeconds =>
            ServerSetting.IsLocal(client.BaseUrl) ? LocalHealthCheckSeconds : RemoteHealthCheckSeconds;

        internal Task RunLoopForTest() => RunAsync();

        bool IsDisposed
        {
            get
            {
                lock (logOutcomeGate)
                {
                    return disposed;
                }
            }
        }

        /// <summary>
        /// The session's loop: replays offline play, sends pending actions or polls,
        /// then waits; failures back off and a fatal answer stops it.
        /// </summary>
        async Task RunAsync()
        {
            // Reading stop.Token after Dispose throws ObjectDisposedException, which is caught
            // only when disposal explains it.
            if (IsDisposed) return;
            CancellationToken stopToken;
            try
            {
                stopToken = stop.Token;
            }
            catch (ObjectDisposedException) when (IsDisposed)
            {
                return;
            }

            try
            {
                // The first health probe comes one interval after the loop starts.
                nextHealthCheckAt = Time.realtimeSinceStartupAsDouble + HealthCheckIntervalSeconds;
                while (!stopToken.IsCancellationRequested)
                {
                    TimeSpan wait;
                    try
                    {
                        if (RunStepForTest != null)
                        {
                            await RunStepForTest(stopToken);
                        }
                        else
                        {
                            // One request per pass: a due replay comes first, then a batch of
                            // pending actions, then a poll. Actions wait while a stored world is
                            // shown, so the first poll confirms the world before they go.
                            if (OfflineReplayDue) await SendOfflineAsync();
                            else if (pending.Count > 0 && !Reconnecting) await SendBatchAsync();
                            else await PollAsync();
                            // Bucket resume and repair run after the main request, whenever the
                            // sync store asks for them.
                            if (client.Sync is { NeedsBucketResume: true }) await BucketResumeAsync();
                            if (client.Sync is { NeedsRepair: true }) await RepairAsync();
                        }
                        // The first pass that gets through ends the reconnecting state.
                        if (Reconnecting)
                        {
                            Reconnecting = false;
                            Debug.Log($"World authority: the stored world is up to date (revision {client.Sync?.Revision}); {pending.Count} command(s) made meanwhile go now.");
                        }
                        // A success after failures forces a health probe on this pass.
                        bool recovered = failuresInARow > 0;
                        failuresInARow = 0;
                        rateLimitedInARow = 0;
                        LastError = null;
                        LastRetryWait = TimeSpan.Zero;
                        if (CatchUp != null)
                            Debug.Log("World authority: the server caught up on the time nobody played; the world arrived.");
                        CatchUp = null;
                        SetConnected(true);
                        MaybeCheckHealthForRestart(recovered);
                        // The clock stops after a successful pass unless a replay is still due, as
                        // after a plain reconnect with no stamped taps.
                        if (offlineClock && !OfflineReplayDue) StopOfflineClock();
                        // Keeps sending at SendDelay while actions remain, otherwise falls back to
                        // the idle wait.
                        wait = pending.Count > 0 ? SendDelay : IdleWait();
                    }
                    catch (OperationCanceledException) when (stopToken.IsCancellationRequested || IsDisposed)
                    {
                        return;
                    }
                    catch (ObjectDisposedException) when (IsDisposed)
                    {
                        return;
                    }
                    catch (AuthorityException error) when (error.Fatal)
                    {
                        // A fatal answer (wrong project, map data or ruleset, or another fatal
                        // refusal) stops the loop for good; FatalError then keeps Submit and
                        // Resume off.
                        FatalError = error.Message;
                        SetConnected(false, error.Message);
                        Stopped?.Invoke(error);
                        return;
                    }
                    catch (AuthorityException error) when (error.CatchUp != null)
                    {
                        // The server is still catching up: not a failure, so no counters move, and
                        // the loop asks again after the wait the server gave.
                        var catchUp = error.CatchUp;
                        if (CatchUp == null)
                            Debug.Log(catchUp.Offline
                                ? $"World authority: the server replays {catchUp.AwaySeconds} s of offline play ({catchUp.Due} ecology steps); the game asks again."
                                : $"World authority: the server is catching up on {catchUp.AwaySeconds} s that nobody played ({catchUp.Due} ecology steps); the game asks again.");
                        if (catchUp.Offline)
                        {
                            var shown = CatchUp;
                            // Offline catch-up lines are shown when first seen or when the percent
                            // moves into another 25-point band. Example: 10% then 20% shows once;
                            // 20% then 30% shows again.
                            if (shown == null || !shown.Offline || shown.Percent / 25 != catchUp.Percent / 25)
                                EmitStatus(catchUp.Line);
                        }
                        // A catch-up answer to a replay means the server took the body, so
                        // replayStarted keeps the replay due and the same body, with its replayId,
                        // is sent again instead of rebuilt.
                        if (catchUp.Offline && replayBody != null) replayStarted = true;
                        CatchUp = catchUp;
                        wait = catchUp.RetryWait;
                    }
                    catch (AuthorityException error) when (error.Status == 429)
                    {
                        LastError = error;
                        // Backoff from the rate-limit count, the server's retry hint if given, and
                        // jitter.
                        wait = ReconnectPolicy.AfterRateLimit(++rateLimitedInARow, error.RetryAfter, NextRandom());
                        // Only the third 429 in a row reaches the player; earlier ones wait
                        // quietly.
                        if (rateLimitedInARow >= 3)
                            SetConnected(false, $"{RateLimited} {rateLimitedInARow} times in a row ({error.Message}). " +
                                                $"The game tries again in {wait.TotalSeconds:0.#} s.");
                    }
                    catch (Exception error)
                    {
                        LastError = error;
                        // Cleared because this failure is not a catch-up answer.
                        CatchUp = null;
                        if (Debug.isDebugBuild && loggedErrors < 3)
                        {
                            loggedErrors++;
                            Debug.LogException(error);
                        }
                        // The first failure stays quiet; the second in a row marks the session
                        // disconnected with the error text.
                        if (++failuresInARow >= 2) SetConnected(false, error.Message);
                        wait = ReconnectPolicy.AfterFailure(failuresInARow, (error as AuthorityException)?.RetryAfter, NextRandom());
                        if (failuresInARow >= 2)
                            Debug.Log($"World authority: {failuresInARow} failed requests in a row ({error.Message}); next try in {wait.TotalSeconds:0.0} s.");
                    }
                    // Published for the status line before waiting; a successful pass has already
                    // set it to zero.
                    LastRetryWait = wait;
                    if (WaitForTest != null) await WaitForTest(wait, stopToken);
                    else await WaitAsync(wait, stopToken);
                }
            }
            catch (OperationCanceledException) when (stopToken.IsCancellationRequested || IsDisposed)
            {
            }
            catch (ObjectDisposedException) when (IsDisposed)
            {
            }
            catch (Exception error)
            {
                // Anything escaping the loop other than cancellation or disposal ends the session
                // as a loop failure.
                ReportSyncLoopFailure(error);
            }
        }

        /// <summary>
        /// Sets state directly instead of through SetConnected, so Status is the fixed disconnected
        /// word. Each listener call is wrapped, so one that throws does not stop the other from
        /// hearing.
        /// </summary>
        void ReportSyncLoopFailure(Exception error)
        {
            LastError = error;
            FatalError = SyncLoopFailureMessage;
            CatchUp = null;
            Reconnecting = false;
            Connected = false;
            Status = DisconnectedStatus;
            Debug.LogException(error);
            FailureNotice.ReportPlayerAffecting(SyncLoopFailureNoticeKey, SyncLoopFailureMessage,
                FormatSyncLoopErrorDetail(error));
            try
            {
                StatusChanged?.Invoke(DisconnectedStatus);
            }
            catch (Exception listenerError)
            {
                Debug.LogException(listenerError);
            }
            try
            {
                // Stopped listeners get a fatal AuthorityException carrying the loop failure
                // message.
                Stopped?.Invoke(new AuthorityException(SyncLoopFailureMessage, true, 0, null, SiteProblem.Other, null));
            }
            catch (Exception listenerError)
            {
                Debug.LogException(listenerError);
            }
        }

        /// <summary>The error's type and the first line of its message, at most 200 characters.</summary>
        static string FormatSyncLoopErrorDetail(Exception error)
        {
            // Example: an IOException with message "timeout\nat X" gives "IOException: timeout";
            // an empty message gives just the type name.
            if (error == null) return "unexpected error";
            string type = error.GetType().Name;
            string message = error.Message;
            if (string.IsNullOrWhiteSpace(message)) return type;
            string firstLine = message.Trim();
            int lineEnd = firstLine.IndexOfAny(new[] { '\r', '\n' });
            if (lineEnd >= 0) firstLine = firstLine.Substring(0, lineEnd).TrimEnd();
            string detail = type + ": " + firstLine;
            // Longer details are cut at 200 characters with no ellipsis.
            return detail.Length <= 200 ? detail : detail.Substring(0, 200);
        }

        /// <summary>
        /// At most one probe at a time, and at most one per interval, unless a recovery skips the
        /// interval. The probe is not awaited, so the loop carries on.
        /// </summary>
        void MaybeCheckHealthForRestart(bool recovered)
        {
            if (recovered) nextHealthCheckAt = 0;
            if (healthCheckTask != null && !healthCheckTask.IsCompleted) return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < nextHealthCheckAt) return;
            nextHealthCheckAt = now + HealthCheckIntervalSeconds;
            healthCheckTask = CheckHealthForRestartAsync();
        }

        async Task CheckHealthForRestartAsync()
        {
            string problem;
            try
            {
                problem = await client.CheckHealthAsync(stop.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation on stop ends the probe quietly.
                return;
            }
            // A null problem means healthy, and clearing the memory lets the same problem be
            // logged again if it returns.
            if (problem == null)
            {
                lastHealthProbeProblem = null;
                return;
            }
            if (!string.Equals(problem, lastHealthProbeProblem, StringComparison.Ordinal))
            {
                lastHealthProbeProblem = problem;
                Debug.LogWarning($"World authority: /health check failed ({problem}).");
            }
        }

        static double NextRandom()
        {
            // Locked because every session shares one generator.
            lock (Jitter)
            {
                return Jitter.NextDouble();
            }
        }

        async Task PollAsync()
        {
            pollStartedAt = Time.realtimeSinceStartupAsDouble;
            JObject reply;
            // Long poll only when the server offers it, no stored world is being confirmed and the
            // sync store has no unshown changes; otherwise an immediate poll with no server wait.
            if (LongPolling && !Reconnecting && client.Sync?.HasUnshownChanges != true)
            {
                using (var giveWay = new CancellationTokenSource())
                {
                    // Published so that Wake can cut this poll short.
                    pollGiveWay = giveWay;
                    try
                    {
                        // A Wake that came before the poll started returns here; finally still
                        // clears pollGiveWay.
                        if (wake) return;
                        // clientId is sent only until the stream is known, so the server can
                        // report its last sequence for it.
                        reply = await client.GetSnapshotAsync(stop.Token, streamKnown ? null : clientId,
                                                              LongPollWaitMs, giveWay.Token);
                    }
                    catch (OperationCanceledException) when (giveWay.IsCancellationRequested && !stop.IsCancellationRequested)
                    {
                        // A give-way cancel is not an error: the poll ends without a reply and the
                        // loop counts the pass as a success.
                        return;
                    }
                    finally
                    {
                        pollGiveWay = null;
                    }
                }
            }
            else
            {
                reply = await client.GetSnapshotAsync(stop.Token, streamKnown ? null : clientId, 0, default);
            }

            if (!streamKnown)
            {
                if (reply["clientSequence"]?.Type == JTokenType.Integer)
                {
                    // Numbering resumes at the larger of the local and server sequences. Example:
                    // local 3 and server 7 make the next action 8.
                    StreamSequenceAtStart = sequence = Math.Max(sequence, (int)reply["clientSequence"]);
                }
                else
                {
                    // Without an integer clientSequence the session moves to a fresh id numbered
                    // from 0.
                    clientId = NewId();
                    sequence = 0;
                }
                streamKnown = true;
            }
            Accept(reply);
        }

        /// <summary>
        /// When the server cut the replay short, adds how much offline time was covered. Example:
        /// reachedSteps 3600 and steps 7200 add "Caught up 1 h of your 2 h offline".
        /// </summary>
        public static string OfflineReplayedMessage(int sent, int refused, JObject replay)
        {
            string message = refused == 0
                ? $"{OfflineReplayed}: {sent} change(s)."
                : $"{OfflineReplayed}: {sent} change(s), {refused} undone.";
            if ((bool?)replay?["cut"] == true &&
                (long?)replay["reachedSteps"] is long reached &&
                (long?)replay["steps"] is long steps)
                message += " Caught up " + Duration(reached) + " of your " + Duration(steps) + " offline; the world paused for the rest.";
            return message;
        }

        /// <summary>
        /// Rounds down to whole minutes and shows at least 1 min; negatives count as zero. Example:
        /// 30 s gives "1 min", 5400 s gives "1 h 30 min", 7200 s gives "2 h".
        /// </summary>
        public static string Duration(long seconds)
        {
            long minutes = Math.Max(0L, seconds) / 60;
            if (minutes < 60) return $"{Math.Max(1L, minutes)} min";
            if (minutes % 60 != 0) return $"{minutes / 60} h {minutes % 60} min";
            return $"{minutes / 60} h";
        }

        /// <summary>
        /// Sends the commands made without a connection, with the time each stood for,
        /// for the server to replay in one go. A server without replay gets them as
        /// ordinary batches instead.
        /// </summary>
        async Task SendOfflineAsync()
        {
            // The body is built once per replay; retries after a catch-up answer send the same
            // one.
            if (!replayStarted)
            {
                var commands = new JArray();
                long offset = 0;
                // At most 5000 commands, the same cap Submit keeps when a log is set.
                foreach (var action in pending.Take(5000))
                {
                    // Offsets never decrease, and an unstamped action takes the largest stamp
                    // before it. Example: stamps 100, none and 80 give offsets 100, 100 and 100.
                    offset = Math.Max(offset, offlineOffsets.TryGetValue((string)action["id"], out long at) ? at : 0);
                    commands.Add(new JObject { ["action"] = action.DeepClone(), ["offsetMs"] = offset });
                }
                // The generation is the one saved with restored commands when there is one,
                // otherwise the session's current generation.
                replayBody = new JObject
                {
                    ["protocolVersion"] = 1,
                    ["rulesetVersion"] = rulesetVersion,
                    ["clientId"] = clientId,
                    ["replayId"] = NewId(),
                    ["generation"] = restoredGeneration ?? Generation,
                    ["baseStepAt"] = offlineBaseStepAt,
                    ["baseEditRevision"] = offlineBaseEdit,
                    ["playedMs"] = OfflinePlayedMs,
                    ["commands"] = commands,
                };
                // Logged only on a first try, not on retries after failures.
                if (failuresInARow == 0)
                    Debug.Log($"World authority: sending {commands.Count} command(s) and {OfflinePlayedMs / 1000} s of offline play for replay.");
            }

            JObject reply;
            try
            {
                reply = await client.PostOfflineAsync(replayBody, stop.Token);
            }
            catch (AuthorityException error) when (error.Status == 404 || error.Status == 405)
            {
                // No replay endpoint: the server is recorded for the process, and StopOfflineClock
                // clears the stamps, so OfflineReplayDue turns false and the queue goes out as
                // ordinary batches.
                lock (ServersWithoutReplay)
                {
                    ServersWithoutReplay.Add(client.BaseUrl);
                }
                Debug.Log($"World authority: this server has no offline replay ({error.Message}); the offline commands go as batches.");
                StopOfflineClock();
                return;
            }
            catch (AuthorityException error) when (error.Status == 400 || error.Status == 413)
            {
                // A refused body gets the same fallback, but the server is not recorded, so a
                // later offline stretch tries replay again.
                Debug.LogWarning($"World authority: the server refused the offline replay ({error.Message}); the offline commands go as batches.");
                StopOfflineClock();
                return;
            }
            catch (AuthorityException error) when (ClientStreamIds.IsStreamConflict(error.Status, error.Message))
            {
                // The server lost this stream's order: the whole queue is canceled under a new
                // stream id.
                int canceled = CancelPending("stream-restarted");
                EmitStatus($"{StreamRestarted} ({error.Message}; {canceled} commands).");
                return;
            }
            catch (AuthorityException error) when (error.Status == 409 && (string)error.Reply?["code"] == "world-replaced")
            {
                // World replaced: the queue is discarded and a poll fetches the new world at once.
                RestartStream("The world was replaced while you were offline. Your offline changes were discarded.");
                await PollAsync();
                return;
            }

            refusedOffline.Clear();
            int sent = 0, refused = 0;
            using (PerfMarkers.ActionResults.Auto())
            {
                foreach (var result in reply["results"] as JArray ?? new JArray())
                {
                    string id = (string)result["id"];
                    // Results are matched by id; ids no longer in the queue are skipped and not
                    // counted.
                    var action = pending.FirstOrDefault(candidate => (string)candidate["id"] == id);
                    if (action == null) continue;
                    pending.Remove(action);
                    sent++;
                    bool accepted = (bool)result["accepted"];
                    if (!accepted)
                    {
                        refused++;
                        // tookBy is kept for RefusedOffline; null when the server gave no detail.
                        refusedOffline[id] = (string)result["detail"]?["tookBy"];
                    }
                    if (!standIns.Remove(id))
                    {
                        // LastResultRevision is -1 when the result carries no revision.
                        LastResultRevision = (long?)result["revision"] ?? -1;
                        ActionResolved?.Invoke(action, accepted, (string)result["reason"]);
                    }
                }
            }

            // Exact means the server replayed the ecology steps at their own times; otherwise the
            // commands were applied to the current world.
            bool exact = (bool?)reply["replay"]?["exact"] == true;
            string how = exact
                ? $"{(long?)reply["replay"]?["steps"]} ecology steps at their times"
                : "applied now: the world changed meanwhile";
            Debug.Log($"World authority: the offline replay is done ({sent} command(s), {refused} refused, {how}).");
            // Clearing the offline state ends OfflineReplayDue, so the next pass sends or polls
            // normally.
            StopOfflineClock();
            OfflineReplays++;
            // The log is rewritten so the replayed commands are not sent again after a restart.
            if (logged) MarkLogChanged();
            Accept(reply);
            EmitStatus(OfflineReplayedMessage(sent, refused, reply["replay"] as JObject));
        }

        /// <summary>
        /// Takes one answer from the authority: checks it is about this project, map
        /// data and ruleset, follows a new generation, and shows a world not older
        /// than the one already confirmed.
        /// </summary>
        void Accept(JObject reply)
        {
            using (PerfMarkers.AcceptSnapshot.Auto())
            {
                // A reply without siteId counts as the default project.
                string project = (string)reply["siteId"] ?? "pacific-flight";
                if (project != siteId)
                    throw new AuthorityException($"Authority returned project '{project}'.", true, 0, null,
                                                 SiteProblem.WrongProject, null);
                string mapProblem = SiteDataMismatch(siteDataSha256, (string)reply["siteDataSha256"]);
                if (mapProblem != null)
                    throw new AuthorityException(mapProblem, true, 0, null, SiteProblem.MapData, null);
                string rulesProblem = RulesetMismatch(rulesetVersion, (string)reply["rulesetVersion"]);
                if (rulesProblem != null)
                {
                    VersionGap.LastServerRuleset = (string)reply["rulesetVersion"];
                    VersionGap.LastAppRuleset = rulesetVersion;
                    throw new AuthorityException(rulesProblem, true, 0, null, SiteProblem.GameVersion, null);
                }

                // A missing generation reads as 0.
                long generation = ((long?)reply["generation"]).GetValueOrDefault();
                // The restored generation is checked once, on the first reply that carries
                // serverTime; a different generation discards the restored commands, and then the
                // check is dropped.
                if (restoredGeneration is long restored && reply["serverTime"] != null)
                {
                    if (generation != restored)
                        RestartStream("The world was replaced while you were offline. Your offline changes were discarded.");
                    restoredGeneration = null;
                }
                // A higher generation after a world has been shown discards the queue; the first
                // world, or a lower generation, is taken without that.
                if (generation > Generation && World != null)
                    RestartStream("The world was replaced. Your unsent changes were discarded.");
                Generation = generation;

                if (reply["editRevision"] is JValue edit && edit.Type == JTokenType.Integer)
                {
                    EditRevision = (long)edit;
                    StartMapOpen = reply["startMapOpen"] is JValue open && open.Type == JTokenType.Boolean
                        ? (bool?)open
                        : null;
                }
                // Recomputed on every reply with serverTime, so the offset follows the latest
                // answer.
                if (reply["serverTime"] != null)
                    ServerTimeOffsetMs = (long)reply["serverTime"] - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (reply["capabilities"] is JObject capabilities)
                {
                    Capabilities = capabilities;
                    // The capabilities are also recorded in LastCapabilities under this server's
                    // base URL.
                    LastCapabilities.Take(client.BaseUrl, capabilities);
                }
                if (reply["progression"] is JObject progression)
                    TakeProgression(progression);

                var world = reply["world"] as JObject;
                // Walk progress is put into the world only when the world has none and the reply
                // carries at least one walk.
                if (world != null && reply["walks"] is JObject walks && world["walkProgress"] == null && walks.Count > 0)
                    world["walkProgress"] = walks;
                LastReplyAt = Time.realtimeSinceStartup;
                LastReplyHadWorld = world != null;
                if (world != null) worldShownAt = Time.realtimeSinceStartupAsDouble;
                long revision = (long?)world?["revision"] ?? -1;
                // Replies without a world, or with an older revision, stop here after their
                // metadata is taken; an equal revision is shown again.
                if (world == null || revision < confirmedRevision) return;
                confirmedRevision = revision;
                Show(world);
            }
        }

        /// <summary>
        /// Released and the size record run even if a listener throws; the size record is the heap
        /// growth during the listeners.
        /// </summary>
        void Show(JObject world)
        {
            worldShownAt = Time.realtimeSinceStartupAsDouble;
            World = world;
            long heapBefore = SnapshotPreparation.HeapBytes();
            try
            {
                SnapshotChanged?.Invoke(world);
            }
            finally
            {
                client.Sync?.Released(world);
                SnapshotPreparation.RecordSize("allocated: main thread, apply world",
                                               SnapshotPreparation.HeapBytes() - heapBefore);
            }
        }

        async Task BucketResumeAsync()
        {
            // The resume reply passes the same Accept checks as any other reply before the
            // counters are logged.
            var reply = await client.PostBucketResumeAsync(stop.Token);
            Accept(reply);
            var counters = client.Sync.Counters;
            Debug.Log($"World sync: bucket resume to revision {client.Sync.Revision}. {counters.ToJson().ToString(Formatting.None)}");
        }

        async Task RepairAsync()
        {
            // Repair queries go through the client's GET to world-sync.
            int repaired = await client.Sync.RepairAsync(
                query => client.RequestAsync("GET", "world-sync", null, stop.Token, query), client);
            Debug.Log($"World sync: repaired {repaired} leaves. {client.Sync.Counters.ToJson().ToString(Formatting.None)}");
        }

        /// <summary>
        /// A changed world behind the same address: every unsent action is refused as
        /// stale and the stream starts again.
        /// </summary>
        void RestartStream(string message)
        {
            // Every queued action is reported refused as world-replaced before the queue is
            // cleared. confirmedRevision resets to -1 so the new world's revisions, which may be
            // lower, are shown.
            foreach (var action in pending) ActionResolved?.Invoke(action, false, "world-replaced");
            pending.Clear();
            if (logged) MarkLogChanged();
            NewStream();
            confirmedRevision = -1;
            EmitStatus(message);
        }

        /// <summary>
        /// Status keeps the last message for anyone who subscribes later.
        /// </summary>
        void EmitStatus(string message) { Status = message; StatusChanged?.Invoke(message); }

        void SetConnected(bool connected, string message = null)
        {
            if (connected)
                FailureNotice.Clear(SyncLoopFailureNoticeKey);
            // A repeat with the same state and no message does nothing; a message always re-emits,
            // so each disconnect reason reaches the status line.
            if (Connected == connected && message == null) return;
            Connected = connected;
            EmitStatus(connected ? "Connected." : message);
        }

        static string NewId() => Guid.NewGuid().ToString("D");

        /// <summary>
        /// Offline stamps and the replay body belong to the old stream and are dropped. The new id
        /// starts at 0 and counts as known, so polls stop sending it, and it is stored under
        /// streamKey for the next start.
        /// </summary>
        void NewStream()
        {
            offlineOffsets.Clear();
            replayBody = null;
            replayStarted = false;
            clientId = NewId();
            sequence = 0; streamKnown = true;
            ClientStreamIds.Replace(streamKey, clientId);
        }

        /// <summary>
        /// Returns at once on a second call. Queued outcomes are drained, and the first failure not
        /// logged elsewhere is logged as an error, since no flush will report it after this. A read
        /// notice this session raised is cleared, then cancelling stop ends the loop and any
        /// request using its token.
        /// </summary>
        public void Dispose()
        {
            bool reportWriteFailure;
            bool clearReadNotice;
            LogWriteOutcome? failure = null;
            lock (logOutcomeGate)
            {
                if (disposed) return;
                disposed = true;
                while (logWriteOutcomes.Count > 0)
                {
                    var queued = logWriteOutcomes.Dequeue();
                    if (!queued.Ok && failure == null &&
                        !loggedDisposedWriteFailure &&
                        !FailureNotice.WasLogged(CommandLogWriteNoticeKey))
                    {
                        loggedDisposedWriteFailure = true;
                        failure = queued;
                    }
                }
                reportWriteFailure = failure.HasValue;
                clearReadNotice = reportedReadNotice;
                reportedReadNotice = false;
            }
            if (reportWriteFailure)
            {
                var outcome = failure.Value;
                string text = FormatWriteFailureText(outcome.PendingCount);
                Debug.LogError($"FailureNotice [{CommandLogWriteNoticeKey}]: {text} ({outcome.ErrorType}: {outcome.ErrorMessage} ({outcome.PendingCount} pending; session disposed))");
            }
            if (clearReadNotice)
                FailureNotice.Clear(CommandLogReadNoticeKey);
            stop.Cancel();
            stop.Dispose();
        }

        /// <summary>How one background write of the command log went.</summary>
        readonly struct LogWriteOutcome
        {
            /// <summary>
            /// Ok false means the write failed; the other fields then describe it.
            /// </summary>
            public readonly bool Ok;
            public readonly int PendingCount;
            public readonly string ErrorType;
            public readonly string ErrorMessage;

            LogWriteOutcome(bool ok, int pendingCount, string errorType, string errorMessage)
            {
                Ok = ok;
                PendingCount = pendingCount;
                ErrorType = errorType;
                ErrorMessage = errorMessage;
            }

            /// <summary>
            /// A success carries no count and no error.
            /// </summary>
            public static LogWriteOutcome Succeeded => new LogWriteOutcome(true, 0, null, null);

            /// <summary>
            /// Keeps only the type name and message, so the outcome does not hold a reference to
            /// the exception.
            /// </summary>
            public static LogWriteOutcome Failed(int pendingCount, Exception error) =>
                new LogWriteOutcome(false, pendingCount, error.GetType().Name, error.Message);
        }
    }
}
