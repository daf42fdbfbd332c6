/*
 * Keeps the player's account preferences and tool-card progress in step with the game server, and
 * routes escape and shortcut handling for the site. UpdateSettings drives the sync. It issues one
 * GET per owner, then flushes queued tool cards once that read has landed. The preference setters
 * change the value locally first, then send a PUT. Every reply passes through ApplySettingsReply,
 * which uses settingsEpoch to drop replies from an earlier owner. It uses settingsWrites so that a
 * reply from an older request cannot undo a newer choice. The back and shortcut members check
 * their handlers and modes in a fixed order, and the first match wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        /// <summary>Clears account settings and tool-card state when the signed-in owner changes.</summary>
        internal void ResetSettingsForOwner(string owner)
        {
            // A repeat call for the same non-null owner keeps everything. A null owner always
            // resets. Bumping settingsEpoch and settingsWrites makes every reply still in flight
            // fail the checks in ApplySettingsReply and FlushToolCardsAsync, so it is dropped.
            if (owner != null && owner == settingsOwner) return;
            settingsOwner = owner;
            settingsEpoch++;
            settingsRequested = false;
            SettingsLoaded = false;
            SettingsFailed = false;
            ClearAccountSettingsNotice();
            accountToolCards.Clear();
            pendingToolCards.Clear();
            toolCardsResetPending = false;
            toolCardsResetGen++;
            toolCardsFlushing = false;
            toolCardsFlushPaused = false;
            settingsWrites++;
        }

        /// <summary>Applies the club copy while preserving work queued on this machine.</summary>
        bool MergeServerToolCards(JObject settings)
        {
            // A pending reset skips the merge, because the server copy would bring back cards the
            // player just cleared. Non-string and empty entries are ignored. The result is true
            // only when the local set grew, so callers raise SettingsChanged only for real
            // changes.
            if (toolCardsResetPending || settings?["toolCards"] is not JArray saved) return false;
            var changed = false;
            foreach (var card in saved)
            {
                if (card is JValue { Type: JTokenType.String } id && (string)id is { Length: > 0 } ids)
                {
                    if (accountToolCards.Add(ids)) changed = true;
                    // The server already holds this card, so it no longer needs to be sent.
                    pendingToolCards.Remove(ids);
                }
            }
            return changed;
        }

        /// <summary>
        /// Removes the load-failure notice, for example once a later read succeeds or the owner
        /// changes.
        /// </summary>
        internal void ClearAccountSettingsNotice() => FailureNotice.Clear(AccountSettingsFailureKey);

        internal void ApplySettingsReply(WorldSession session, int epoch, JObject reply, int write)
        {
            // A reply for another session or an older owner is ignored entirely.
            if (Session != session || epoch != settingsEpoch) return;
            var settings = reply?["settings"] as JObject;
            // Work recorded while GET /settings was outstanding is club-only;
            // a stale read must neither replace preferences nor clear it.
            var changedCards = MergeServerToolCards(settings);
            // write is the settingsWrites value captured when the request began. Say collectAll is
            // set on (write 1) and then off (write 2). The reply for write 1 sees 1 != 2, so the
            // newer "off" stays.
            if (write == settingsWrites) ApplySettings(settings);
            else if (changedCards) SettingsChanged?.Invoke();
            // A reply without a settings object leaves the loaded and failed flags as they were.
            if (settings != null)
            {
                SettingsLoaded = true;
                SettingsFailed = false;
                ClearAccountSettingsNotice();
            }
        }

        /// <summary>Hint shown when a pest target is reported but the preference excludes it.</summary>
        public static string ClickShooHint =>
            "“Click on hex to shoo pests” is off: turn it on in Settings (the gear button at the top).";

        void UpdateSettings()
        {
            // Takes one read of Session, so every step below works on the same object.
            var session = Session;
            if (session == null || !session.Connected)
            {
                // Retry when the server recovers mid-session; nothing else would reissue the read.
                if (SettingsFailed) { settingsRequested = false; SettingsFailed = false; }
                toolCardsFlushPaused = false;
                return;
            }
            var owner = session.ProgressionOwner;
            // When an owner appears for the first time, it is adopted without a reset. A switch
            // between two known owners discards the earlier owner's state.
            if (owner != null && settingsOwner != null && owner != settingsOwner)
                ResetSettingsForOwner(owner);
            else if (owner != null && settingsOwner == null)
                settingsOwner = owner;
            if (!settingsRequested)
            {
                settingsRequested = true;
                _ = LoadSettingsAsync(session);
            }
            else if (SettingsLoaded && !toolCardsFlushing && !toolCardsFlushPaused &&
                     (toolCardsResetPending || pendingToolCards.Count > 0))
                _ = FlushToolCardsAsync(session);
        }
        /// <summary>
        /// Reading Stopping on a disposed session throws ObjectDisposedException. A false return is
        /// therefore treated as "disposed", with a default token.
        /// </summary>
        static bool TryGetSessionStopping(WorldSession session, out CancellationToken stopping)
        {
            stopping = default;
            if (session == null) return false;
            try
            {
                stopping = session.Stopping;
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        static bool IsQuietSettingsLoadFailure(Exception error, bool sessionStopping, bool sessionDisposed)
        {
            // A 404 means there is nothing stored for this account, so no notice is shown.
            // Cancellations and disposals are quiet only when the session was already shutting
            // down.
            if (error is AuthorityException { Status: 404 }) return true;
            return error is OperationCanceledException && (sessionStopping || sessionDisposed) ||
                   error is ObjectDisposedException && sessionDisposed;
        }

        static string FormatSettingsLoadLogDetail(Exception error)
        {
            if (error is AuthorityException authority)
            {
                // Positive codes read "HTTP 503". Zero or negative codes read "status 0", so a
                // failure that never got a response looks different from a server error.
                var status = authority.Status > 0 ? $"HTTP {authority.Status}" : $"status {authority.Status}";
                return $"GET /settings failed ({status}, problem={authority.Problem}): {authority.Message}";
            }
            return $"GET /settings failed ({error.GetType().Name}): {error.Message}";
        }

        internal async Task LoadSettingsAsync(WorldSession session)
        {
            // The token and disposed state are captured before the await. A later failure can then
            // be judged against the session as it was when the read began.
            var sessionStopping = CancellationToken.None;
            var epoch = settingsEpoch;
            var sessionDisposed = session != null && !TryGetSessionStopping(session, out sessionStopping);
            try
            {
                // Captured before the request, so any PUT started while the GET is outstanding
                // makes this read too old to overwrite preferences.
                var write = settingsWrites;
                var reply = await SettingsRequest(session, "GET");
                if (Session != session || epoch != settingsEpoch) return; // left or reconnected meanwhile
                // A reply with no settings object counts as a failure. It goes through the same
                // notice path as a network error.
                if (reply?["settings"] is not JObject) throw new System.FormatException("Account settings reply did not include a settings object.");
                ApplySettingsReply(session, epoch, reply, write);
                // Cards recorded or reset before the load finished were held back by the
                // SettingsLoaded check, and are sent now.
                if (toolCardsResetPending || pendingToolCards.Count > 0)
                    await FlushToolCardsAsync(session); // saved lesson evidence after authority becomes current
            }
            catch (Exception error)
            {
                // A failure from an earlier owner must not mark the current account failed.
                if (Session != session || epoch != settingsEpoch) return; // stale failure from a previous account
                SettingsFailed = true;
                DebugMessage("Settings unavailable: " + error.Message);
                // The disposed state is checked again here, because the session may have been
                // disposed while the request was outstanding.
                if (!sessionDisposed && session != null) sessionDisposed = !TryGetSessionStopping(session, out _);
                if (IsQuietSettingsLoadFailure(error, sessionStopping.IsCancellationRequested, sessionDisposed))
                    return;
                FailureNotice.ReportPlayerAffecting(
                    AccountSettingsFailureKey,
                    AccountSettingsLoadFailureMessage,
                    FormatSettingsLoadLogDetail(error));
            }
        }

        void ApplySettings(JObject settings)
        {
            // Each key is applied only when it has the expected JSON type. A missing or mistyped
            // key keeps the current value.
            if (settings?["clickShoo"] is JValue { Type: JTokenType.Boolean } clickShoo)
                AccountClickShoo = (bool)clickShoo;
            // Filter strings must be one of the allowed values, so an unknown value from the
            // server is ignored rather than applied.
            if (settings?["razeFilter"] is JValue { Type: JTokenType.String } raze && JobSchedule.RazeFilters.Contains((string)raze))
                RazeFilter = (string)raze;
            if (settings?["collectFilter"] is JValue { Type: JTokenType.String } collect && SiteRules.CollectFilters.Contains((string)collect))
                CollectFilter = (string)collect;
            if (settings?["razeSkipConfirmation"] is JValue { Type: JTokenType.Boolean } skip)
                AccountRazeSkipsConfirmation = (bool)skip;
            if (settings?["collectAll"] is JValue { Type: JTokenType.Boolean } collectAll)
                CollectAll = (bool)collectAll;
            MergeServerToolCards(settings);
            SettingsChanged?.Invoke();
        }

        /// <summary>Account preference to raze without extra confirmation clicks.</summary>
        public bool AccountRazeSkipsConfirmation { get; private set; }

        /// <summary>
        /// Skips the prompt when the player chose to, or while the tutorial's first invasive raze
        /// is in progress.
        /// </summary>
        public bool RazeSkipsConfirmation => AccountRazeSkipsConfirmation || RazeInvasiveAtOnce;

        /// <summary>The first invasive raze is its own lesson, before anyone chooses to skip a prompt.</summary>
        public bool RazeInvasiveAtOnce => Tutorial is { FiltersUnlocked: false };

        /// <summary>
        /// Account preference, set locally first by SetCollectAll and then by the server reply.
        /// </summary>
        public bool CollectAll { get; private set; }

        public async void SetCollectAll(bool on)
        {
            // Setting the current value again does nothing, so no request is sent.
            if (on == CollectAll) return;
            CollectAll = on;
            SettingsChanged?.Invoke();
            Changed?.Invoke();
            var session = Session;
            // While offline, the change stays local only. It is not queued, and the next settings
            // load may replace it.
            if (session is not { Connected: true }) return;
            try
            {
                var epoch = settingsEpoch;
                // Incrementing before the request marks all earlier replies as stale. Only this
                // reply, if no later write starts, may apply the full settings.
                var write = ++settingsWrites;
                var reply = await SettingsRequest(session, "PUT", new JObject { ["collectAll"] = on });
                ApplySettingsReply(session, epoch, reply, write);
            }
            catch (Exception error) { ReportProblem("“Collect all seeds” was not saved: " + error.Message); }
        }

        public async void SetRazeSkipsConfirmation(bool on)
        {
            if (on == AccountRazeSkipsConfirmation) return;
            AccountRazeSkipsConfirmation = on;
            SettingsChanged?.Invoke();
            Changed?.Invoke();
            var session = Session;
            if (session is not { Connected: true }) return;
            try
            {
                var epoch = settingsEpoch;
                var write = ++settingsWrites;
                var reply = await SettingsRequest(session, "PUT", new JObject { ["razeSkipConfirmation"] = on });
                ApplySettingsReply(session, epoch, reply, write);
            }
            catch (Exception error) { ReportProblem("“Skip confirmation” was not saved: " + error.Message); }
        }

        /// <summary>Sets and saves whether clicking a pest target should shoo pests on this hex.</summary>
        public async void SetClickShoo(bool on)
        {
            // There is no same-value check here, so every call sends a PUT when connected. Changed
            // is not raised.
            AccountClickShoo = on;
            SettingsChanged?.Invoke();
            var session = Session;
            if (session is not { Connected: true })
            {
                // Unlike the other setters, an offline change is reported to the player. It stays
                // local.
                ReportProblem("Settings are saved when the server is reachable. Try again in a moment.");
                return;
            }
            try
            {
                var epoch = settingsEpoch; var write = ++settingsWrites;
                var reply = await SettingsRequest(session, "PUT", new JObject { ["clickShoo"] = on });
                ApplySettingsReply(session, epoch, reply, write);
            }
            catch (Exception error) { ReportProblem("The setting was not saved: " + error.Message); }
        }

        /// <summary>Applies and saves the chosen account-wide raze filter.</summary>
        public async void SetRazeFilter(string filter)
        {
            // Unknown filters are rejected. The setter then compares against AccountRazeFilter
            // while writing RazeFilter, and returns early when they are equal.
            if (!JobSchedule.RazeFilters.Contains(filter) || filter == AccountRazeFilter) return;
            RazeFilter = filter;
            SettingsChanged?.Invoke();
            Changed?.Invoke();
            var session = Session;
            if (session is not { Connected: true }) return;
            try
            {
                var epoch = settingsEpoch; var write = ++settingsWrites;
                var reply = await SettingsRequest(session, "PUT", new JObject { ["razeFilter"] = filter });
                ApplySettingsReply(session, epoch, reply, write);
            }
            catch (Exception error) { ReportProblem("The raze filter was not saved: " + error.Message); }
        }

        /// <summary>Whether this rest's filled compost bin is in use.</summary>
        public bool CompostOn => Materials.CompostOn(World);

        public void SetCompost(bool on)
        {
            // This is a world command sent through Submit, not an account setting. It does not
            // touch settingsWrites.
            if (on == CompostOn) return;
            Submit(new JObject { ["type"] = "compost.set", ["on"] = on }, on ? "Compost bin on." : "Compost bin off.", false);
        }

        // Whether this rest's wood chipper is running.
        public bool ChipperOn => Materials.ChipperOn(World);

        /// <summary>Records that a tool-use card has been seen and queues it for saving.</summary>
        public void RecordToolCard(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Both sets are updated. A card already known locally may still be queued if it was
            // never confirmed as saved.
            var localNew = accountToolCards.Add(id);
            var queued = pendingToolCards.Add(id);
            // Returns when the card is already known and already queued, so repeat sightings cost
            // nothing.
            if (!localNew && !queued) return;
            // New work lifts a pause left by a failed flush.
            toolCardsFlushPaused = false;
            if (localNew) SettingsChanged?.Invoke();
            // Before the first load, the card only waits in the queue. LoadSettingsAsync flushes
            // it once the server list has been merged.
            if (SettingsLoaded && !toolCardsFlushing && Session is { Connected: true } session)
                _ = FlushToolCardsAsync(session);
        }

        /// <summary>Local lesson evidence reset, pending until authority saves it.</summary>
        public void ResetToolCards()
        {
            accountToolCards.Clear();
            pendingToolCards.Clear();
            // The pending flag keeps MergeServerToolCards from restoring the server copy until the
            // empty list has been saved.
            toolCardsResetPending = true;
            // Bumping the generation lets a flush that is already in flight tell that a newer
            // reset happened after its snapshot.
            toolCardsResetGen++;
            toolCardsFlushPaused = false;
            SettingsChanged?.Invoke();
            if (SettingsLoaded && !toolCardsFlushing && Session is { Connected: true } session)
                _ = FlushToolCardsAsync(session);
        }

        /// <summary>At most one write in flight; work recorded meanwhile waits for it.</summary>
        async Task FlushToolCardsAsync(WorldSession session)
        {
            // Only one flush runs at a time. Work recorded while one is running waits for the next
            // call from UpdateSettings, RecordToolCard or ResetToolCards.
            if (toolCardsFlushing || !SettingsLoaded || Session != session || !session.Connected) return;
            var epoch = settingsEpoch;
            toolCardsFlushing = true;
            try
            {
                var sent = new List<string>();
                var sentReset = false;
                var resetGen = 0;
                var reply = await settingsRequests.Run(() =>
                {
                    // The snapshot is taken inside the callback. What is sent therefore reflects
                    // the state when the request actually starts, not when the flush was queued.
                    if (Session != session || epoch != settingsEpoch || !session.Connected)
                        return Task.FromResult<JObject>(null);
                    sentReset = toolCardsResetPending;
                    resetGen = toolCardsResetGen;
                    sent.Clear();
                    sent.AddRange(pendingToolCards);
                    // Nothing to send: a null reply ends the flush without changing any state.
                    if (!sentReset && sent.Count == 0) return Task.FromResult<JObject>(null);
                    // The whole local set is sent, sorted by ordinal order, so the same cards
                    // always produce the same request body.
                    var cards = new JArray(accountToolCards.OrderBy(x => x, StringComparer.Ordinal));
                    return session.Client.RequestAsync(
                        "PUT", "settings", new JObject { ["toolCards"] = cards }, session.Stopping);
                });
                if (reply == null || Session != session || epoch != settingsEpoch) return;
                // Only ids in the snapshot are dropped from the queue. Cards recorded during the
                // request stay queued for the next flush.
                foreach (var id in sent) pendingToolCards.Remove(id);
                // A reset made during the request has a newer generation, so it stays pending and
                // is sent again.
                if (sentReset && resetGen == toolCardsResetGen) toolCardsResetPending = false;
                // The reply may carry cards saved from elsewhere. SettingsChanged is raised only
                // when merging them grows the local set.
                if (toolCardsResetPending || !MergeServerToolCards(reply["settings"] as JObject)) return;
                SettingsChanged?.Invoke();
            }
            catch (Exception error)
            {
                if (Session != session || epoch != settingsEpoch) return;
                // The pause stops UpdateSettings from retrying on every call. New card work or a
                // disconnect lifts it.
                toolCardsFlushPaused = true;
                DebugMessage("Tool card record not saved on authority: " + error.Message);
            }
            finally
            {
                // After an owner change, ResetSettingsForOwner has already cleared this flag, and
                // a flush for the new owner may be running. Clearing it here could let two flushes
                // overlap.
                if (Session == session && epoch == settingsEpoch) toolCardsFlushing = false;
            }
        }

        /// <summary>Toggles this site's wood chipper, reporting current on/off copy when asked.</summary>
        public void SetChipper(bool on)
        {
            // Same-value calls return before ToolUsed is raised or a command is sent.
            if (on == ChipperOn) return;
            // Raised before the command is sent, so tool-use tracking sees the toggle even if the
            // command later fails.
            ToolUsed?.Invoke("chipper");
            Submit(new JObject { ["type"] = "chipper.set", ["on"] = on },
                on ? "Wood chipper on." : "Wood chipper off.", false);
        }

        /// <summary>Appends the click-to-shoo setting reminder to actionable feedback copy.</summary>
        public string WithClickShooHint(string message) =>
            !ClickShoo ? message + " " + ClickShooHint : message;

        /// <summary>Input contexts and escape owners assembled by HUD and modal helpers.</summary>
        public ShortcutMap Shortcuts => shortcuts ??= BuildShortcuts(this);

        /// <summary>Lets the open way out close first; otherwise clears this surface.</summary>
        void EscBack(Action field) { if (InterfaceWayOut?.Invoke() ?? false) return; field(); }

        /// <summary>Asks interface owners to close their own modal before page navigation.</summary>
        public bool CloseInterfaceBack(out string surface)
        {
            // Priority order is InterfaceBackSurface, then InterfaceBack, then InterfaceWayOut.
            // Once a higher handler is set, the lower ones are never consulted, even when it
            // closes nothing.
            if (InterfaceBackSurface != null)
            {
                surface = InterfaceBackSurface();
                return surface != null;
            }
            if (InterfaceBack != null)
            {
                var closed = InterfaceBack();
                // A boolean-only handler cannot name its surface, so a generic label is returned.
                surface = closed ? "interface" : null;
                return closed;
            }
            var wayOut = InterfaceWayOut?.Invoke() ?? false;
            surface = wayOut ? "way-out" : null;
            return wayOut;
        }

        /// <summary>Asks interface owners to close their own modal with older two-state callers.</summary>
        public bool CloseInterfaceBack() => CloseInterfaceBack(out _);

        /// <summary>A field-action back step: decor stop, raze cancel, or general progress back.</summary>
        public void FieldStepBack()
        {
            // Decor mode is checked before a pending raze. Each step still lets an open interface
            // close first, through EscBack.
            if (DecorMode) { EscBack(() => DecorStepBack(true)); return; }
            if (PendingRaze != null) { EscBack(CancelRazeConfirmation); return; }
            EscBack(StepBack);
        }

        /// <summary>Current shortcut context, preferring supplier-provided presentation state.</summary>
        public ShortcutContext ShortcutContextNow
        {
            get
            {
                // A supplied context overrides every local mode. Otherwise the first true check
                // wins: a seated player in photo mode gets Seated.
                if (InterfaceShortcutContext?.Invoke() is { } supplied) return supplied;
                if (Seats.Current is { Active: true }) return ShortcutContext.Seated;
                if (PhotoMode.Active) return ShortcutContext.Photo;
                if (DecorMode) return ShortcutContext.Decor;
                if (MoveHeld) return ShortcutContext.Move;
                if (PathActive) return ShortcutContext.FenceLine;
                if (PendingRaze != null) return ShortcutContext.RazeConfirm;
                if (BrushSelect || ActiveBrush != null) return ShortcutContext.Brush;
                return ShortcutContext.Site;
            }
        }

        /// <summary>The all-context hint for an action: what the talker names.</summary>
        public string ShortcutHint(string id) => Shortcuts.Hint(id, ShortcutContextNow);

        /// <summary>
        /// This map is built with no controller, so it serves static key queries. It is cached
        /// after the first use.
        /// </summary>
        static ShortcutMap Declared => declared ??= BuildShortcuts(null);

        /// <summary>Keys that engage the free camera: move, rotate, tilt, zoom.</summary>
        public static Key[] CameraMoveKeys =>
            CameraKeyIds.Take(6).Append("north-up").Append("camera-glide")
                .SelectMany(id => Declared.KeysOf(id)).Distinct().ToArray();

        /// <summary>The same, including the keyboard move and deselect keys.</summary>
        public static Key[] CameraAnyKeys =>
            CameraKeyIds.Concat(new [] { "move-left", "move-right", "move-up", "move-down", "deselect" })
                .SelectMany(id => Declared.KeysOf(id)).Distinct().ToArray();
    }
}
