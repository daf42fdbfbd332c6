/*
 * Routes world-server traffic and player input for the interactive site. Status messages,
 * snapshots and action verdicts arrive from the session. Submit sends intents through that
 * session, keeps a place for later notices and asks the overlay to predict the outcome locally.
 * OnActionResolved then clears the bookkeeping for that action id and either confirms it or
 * reports the refusal in plain words. The tool, species, fence, pouch and selection setters change
 * shared state and raise Changed. Update runs hover, keys, mass actions, moves, presence, settings
 * and jobs each frame, but only while the site world is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>The interactive site: tools, actions, selection, plants, themes.</summary>
    public sealed partial class SiteController : MonoBehaviour, Presentation.ISiteSource, IHexPicker, IJobHost, Presentation.IJobSource, Presentation.ISelectionSource
    {
        /// <summary>
        /// Turns session status lines into player notices. Connection state is compared with the
        /// value from the previous call, so each transition is reported once.
        /// </summary>
        void OnStatus(string message)
        {
            DebugMessage(message);
            bool connectedNow = Session?.Connected ?? false;
            // A disconnect is reported only on a drop from connected to disconnected, and only
            // after at least one connection has ever been made. A refusal message is passed on as
            // is. Otherwise the wording depends on whether the session keeps a command log: with a
            // log, offline changes are kept; without one, the player is asked to wait.
            if (connectedOnce && wasConnected && !connectedNow && ShouldReportTemporaryDisconnect(Session, message))
                ReportProblem(message != null && message.StartsWith("The world server refused this game's requests", StringComparison.Ordinal)
                    ? message
                    : Session?.CommandLogKey != null
                        ? "Connection lost. Offline: your changes are saved on this device and are sent when the server answers again."
                        : "Connection lost. Wait a moment before making more changes.");
            // Offline catch-up progress and completion are always reported, whatever the
            // connection state.
            if (message != null && message.StartsWith("Catching up your offline play", StringComparison.Ordinal)
                || message != null && message.StartsWith("Your offline play reached the world server", StringComparison.Ordinal))
                ReportProblem(message);
            // These two updates come after the disconnect check, because that check needs the
            // state from the previous call.
            if (connectedNow) connectedOnce = true;
            wasConnected = connectedNow;
            // These messages are reported directly, independent of the connection transition
            // above.
            if (message != null && message.StartsWith("The world server lost the order of your changes, so the unsent ones were canceled", StringComparison.Ordinal))
                ReportProblem(message);
            if (message == "Reconnecting to the world server. You see the world as you left it. Your changes go out when the server answers.") ReportProblem(message);
            // Raised for every status line so views can refresh connection indicators.
            Changed?.Invoke();
        }

        /// <summary>One authority truth; the game's only answer to it.</summary>
        public void CatchUp(Newtonsoft.Json.Linq.JObject world) => OnSnapshot(world);

        /// <summary>
        /// Handles each authoritative snapshot. Pest news is read first, then a held move is
        /// released if its plant is gone, then seed-bank events are acknowledged and compost speed
        /// is synced, and finally listeners are told.
        /// </summary>
        void OnSnapshot(Newtonsoft.Json.Linq.JObject world)
        {
            using var perf = PerfMarkers.OnSnapshot.Auto();
            var lines = pestNews.Read(world);
            foreach (var (kind, what, at) in lines)
                pestNews.Report(Messages, kind, what, at, Time.unscaledTime);
            // A move held over a plant that the new world no longer contains would act on nothing,
            // so it is dropped without an action.
            if (MoveHeld && !MovingPlantExists()) SetMoveHeld(false, false);
            PresentAccessions(world);
            SyncCompostSpeed(world, false);
            Changed?.Invoke();
        }

        /// <summary>
        /// Acknowledges seed-bank events that are newer than the server's acknowledged id. Example:
        /// events with ids 4, 5 and 7 and acknowledgedEventId 5 submit an ack through 7.
        /// Acknowledged 7 or more submits nothing.
        /// </summary>
        void PresentAccessions(Newtonsoft.Json.Linq.JObject world)
        {
            var bank = world["seedBank"] as Newtonsoft.Json.Linq.JObject;
            // Only a version 2 bank with a non-empty events array takes part. Anything else
            // returns silently.
            if ((int?)bank?["version"] != 2
                || bank["events"] is not Newtonsoft.Json.Linq.JArray events
                || events.Count == 0) return;
            // The last event's id is taken as the highest, so the events are expected in ascending
            // id order.
            var through = (long?)events.Last["id"] ?? 0;
            if (through <= ((long?)bank["acknowledgedEventId"] ?? 0)) return;
            // Snapshots arrive often, so no ack is sent while disconnected or busy. An ack already
            // pending through this id or later is not sent again.
            if (!(Session is { Connected: true, DatafileBusy: false } session)
                || session.Pending.Any(action => (string)action["type"] == "seed.events.ack"
                    && ((long?)action["throughEventId"] ?? 0) >= through)) return;
            session.Submit(new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "seed.events.ack",
                ["throughEventId"] = through,
            });
        }

        /// <summary>One authority verdict; resolve predictions, refuse mismatches.</summary>
        void OnActionResolved(Newtonsoft.Json.Linq.JObject action, bool accepted, string reason)
        {
            // The pending message and the stored place are removed before any early return, so ids
            // never collect in these maps, even for presence.
            string type = (string)action["type"];
            string id = (string)action["id"];
            pendingMessages.Remove(id);
            string actionPlace = null;
            // actionPlace is the place saved by KeepPlace at submit time. The refusal notice below
            // is shown there.
            if (id != null) actionPlaces.Remove(id, out actionPlace);
            if (type == "presence") return; // internal housekeeping, never narrated
            // Developer and reset actions notify DevResolved for every id. DevResult fires only
            // for the single tracked DevPendingId. Control then continues through the general
            // handling below.
            if (type.StartsWith("debug.", StringComparison.Ordinal) || type == "reset")
            {
                DevResolved?.Invoke(id, accepted, reason);
                if (id == DevPendingId)
                {
                    DevPendingId = null;
                    LastDevOutcome = (id, accepted);
                    DevResult?.Invoke(accepted
                        ? type == "reset" ? "Map reset to default." : "Server confirmed the change."
                        : "Server rejected the change: " + GameText.DevProblem(reason));
                }
            }
            if (type == "tutorial.restart"
                && id == RestartPendingId)
            {
                RestartPendingId = null;
                LastRestartOutcome = (id, accepted);
                // -1 marks that no confirmed revision exists, either because the restart was
                // refused or because there is no session.
                RestartRevision = accepted ? Session?.LastResultRevision ?? -1 : -1;
            }
            if (type == "tutorial.openField" && id != null
                && id == FieldOpenPendingId)
            {
                FieldOpenPendingId = null;
                LastFieldOpenOutcome = (id, accepted, reason);
            }
            // Job verdicts go to the job host. A refused job with a confirmed overlay rebuilds the
            // overlay, so a predicted job change is removed from view.
            if (type == "job.start" || type == "job.cancel" || type == "jobs.pace")
            {
                if (jobs != null)
                {
                    jobs.Resolved(action, accepted, reason);
                    if (!accepted && overlay.Confirmed != null) { RebuildOverlay(); ShowWorld(); }
                }
            }
            // The overlay resolves this prediction against the ids still pending. ShowWorld runs
            // only when the visible prediction changed.
            if (overlay.Resolved(id, accepted, PendingIds(), PredictionContext())) ShowWorld();
            // Accepted actions end here. Everything below handles refusals.
            if (accepted) { Changed?.Invoke(); return; }
            Debug.Log($"SiteController: the authority refused {type} {id}: {reason}.");
            // Cancellations caused by a world replacement or by RestartTutorial/ForceDevAction are
            // silent: no debug message, no notice and no Changed.
            if (reason == "world-replaced" || reason == CancelledByReset) return;
            DebugMessage($"Server rejected {type}: {reason}");
            // Reasons that GameText marks as unsaid, and field-open refusals (recorded above),
            // only refresh listeners.
            if (type == "tutorial.openField" || GameText.Unsaid(reason))
            {
                Changed?.Invoke();
                return;
            }
            if (type == "compost.speed")
            {
                // The refused speed is stored and no notice is shown. This branch returns without
                // raising Changed.
                compostSpeedRefused = (long?)action["speed"];
                return;
            }
            // Goat and cow occupancy refusals get the shoo hint appended. All other reasons use
            // the general problem text.
            string kind = reason == "goat-occupies-hex" || reason == "cow-occupies-hex"
                ? WithClickShooHint(GameText.Problem(reason))
                : ProblemText(reason);
            // RefusedOffline tells whether this action was made while offline and can name the
            // plant involved. For trunk-space conflicts the notice names that plant's catalog
            // label, or its id when no label is found.
            if (Session != null && Session.RefusedOffline(id, out string refusedPlantId))
            {
                if (refusedPlantId != null
                    && (reason == "no-trunk-space" || reason == "tree-center-occupied"))
                {
                    string plantLabel = Catalog?.Get(refusedPlantId)?.name ?? refusedPlantId;
                    kind = GameText.TakenOffline(plantLabel);
                }
                // Developer actions are never narrated as undone changes. Their outcome was
                // already reported through DevResult above.
                if (!type.StartsWith("debug.", StringComparison.Ordinal))
                    ReportProblem("Change undone (made offline). " + kind, actionPlace);
            }
            else if (!type.StartsWith("debug.", StringComparison.Ordinal))
                ReportProblem("Change undone. " + kind, actionPlace);
            Changed?.Invoke();
        }

        /// <summary>
        /// Listener exceptions are logged and swallowed, so a failing Queued handler cannot break
        /// Submit after the intent is already queued.
        /// </summary>
        static void NoteQueued(Newtonsoft.Json.Linq.JObject intent)
        {
            try { Queued?.Invoke(intent); }
            catch (Exception caught) { Debug.LogException(caught); }
        }

        /// <summary>Queue one intent. Returns the id and why nothing went out.</summary>
        public (bool sent, string id, string reason) Submit(
            Newtonsoft.Json.Linq.JObject intent, string message = null, bool quiet = false)
        {
            // The type is read before the session check. A missing type becomes null here, and the
            // StartsWith calls below need a non-null type.
            string intentType = (string)intent["type"];
            if (Session == null)
                return (false, null, "The project is still loading. Try again in a moment.");
            (string id, string reason) = Session.Submit(intent);
            // The place is recorded even when nothing was queued. A refusal at queue time is shown
            // there too.
            string queueingPlace = KeepPlace(id);
            if (id != null && intentType.StartsWith("decor.", StringComparison.Ordinal))
                DecorActionsSentForTest++;
            if (id != null && intentType == "plant.move")
                PlantMovesSentForTest++;
            DebugMessage(id != null
                ? $"Queued {intentType}: {id}. Awaiting server confirmation."
                : $"Rejected {intentType}: {reason}");
            Play.Prediction.Result prediction = null;
            // Prediction runs only for accepted ids, when predictions are enabled and the type is
            // predictable. It uses the session's pending copy, which carries the id.
            if (id != null && PredictionsEnabled && Play.Prediction.Types.Contains(intentType))
            {
                Newtonsoft.Json.Linq.JObject pending = Session.Pending.LastOrDefault(
                    action => (string)action["id"] == id);
                if (pending != null)
                {
                    // An applied prediction redraws the world at once. A prediction that is not
                    // applied leaves the world unchanged until the server answers.
                    prediction = overlay.Predict(pending, PredictionContext());
                    if (prediction.Applied)
                    {
                        ShowWorld();
                    }
                    else
                        DebugMessage(
                            $"No prediction for {intentType}: {prediction.Reason}. The authority decides.");
                    // A test filter may return a different object. Its properties are copied into
                    // the pending action in place, so what is sent can differ from what was
                    // predicted.
                    var filtered = SendFilterForTest?.Invoke(pending);
                    if (filtered != null && !ReferenceEquals(filtered, pending))
                    {
                        foreach (var property in filtered.Properties().ToList())
                            pending[property.Name] = property.Value.DeepClone();
                    }
                }
            }
            // A notice appears only when nothing went out and the call is not quiet, developer,
            // reset or an unsaid reason. Accepted intents are reported later, by OnActionResolved.
            if (!quiet && !intentType.StartsWith("debug.", StringComparison.Ordinal)
                && intentType != "reset" && id == null
                && !GameText.Unsaid(reason))
                ReportProblem(ProblemText(reason), queueingPlace);
            Changed?.Invoke();
            // Queued listeners get the caller's intent object, and only after Changed has run.
            if (id != null)
                NoteQueued(intent);
            return (id != null, id, reason);
        }

        /// <summary>A developer tool predicts nothing and says what followed;
        /// the authority's own answer arrives after a round trip and is
        /// reported then, by <see cref="OnActionResolved"/>.</summary>
        public void DevAction(Newtonsoft.Json.Linq.JObject intent)
        {
            // DevPendingId is replaced on every call, so only the latest developer action receives
            // a DevResult when its verdict arrives.
            var (sent, id, reason) = Submit(intent);
            DevPendingId = sent ? id : null;
            DevResult?.Invoke(sent ? "Change queued for server confirmation." : GameText.DevProblem(reason));
        }

        /// <summary>
        /// Discards all queued work, then asks the server to restart the tutorial. discarded counts
        /// the session's pending actions plus waiting mass actions.
        /// </summary>
        public (bool sent, int discarded) RestartTutorial()
        {
            int discarded = 0;
            if (Session != null)
            {
                discarded = Session.Pending.Count + MassActions.Waiting;
                MassActions.Cancel();
                // Cancelling with CancelledByReset makes the resulting refusals silent in
                // OnActionResolved.
                Session.CancelPending(CancelledByReset);
            }
            // Local brush, path and move state is cleared so no stale gesture keeps submitting
            // after the restart.
            ClearJobRefusalNotices();
            StopBrush();
            CancelPath();
            CancelMove();
            // quiet stops Submit's generic notice, because a failure gets the restart-specific
            // wording below.
            var submitted = Submit(
                new Newtonsoft.Json.Linq.JObject { ["type"] = "tutorial.restart" },
                quiet: true);
            bool sent = submitted.sent;
            string id = submitted.id;
            string reason = submitted.reason;
            RestartPendingId = sent ? id : null;
            if (!sent)
                ReportProblem("Could not restart the tutorial. " + GameText.Problem(reason));
            return (sent, discarded);
        }

        /// <summary>
        /// With always false, the queue is discarded only when 200 or more actions are pending.
        /// Example: 150 pending discards nothing; 250 pending discards 250 plus waiting mass
        /// actions.
        /// </summary>
        public (bool sent, int discarded) ForceDevAction(
            Newtonsoft.Json.Linq.JObject intent, bool always = true)
        {
            int discarded = 0;
            if (always)
                ClearJobRefusalNotices();
            if (Session != null)
            {
                if (always || Session.Pending.Count >= 200)
                {
                    discarded = Session.Pending.Count + MassActions.Waiting;
                    MassActions.Cancel();
                    Session.CancelPending(CancelledByReset);
                }
            }
            DevAction(intent);
            // DevAction has just set DevPendingId, so a non-null value means the action was
            // queued.
            return (DevPendingId != null, discarded);
        }

        /// <summary>Sets the plant tool, a species and a hovered cell for a capture.</summary>
        public void SetPlantToolForCapture(string speciesId, SiteData.Cell hovered)
        {
            SetTool(Play.Tool.Plant);
            Species = speciesId;
            HoveredCell = hovered;
            HoverBlock = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// Changing tools drops a held move. The fence anchor survives only for the fence tool, and
        /// a pending raze only for the raze tool.
        /// </summary>
        public void SetTool(Tool tool)
        {
            SetMoveHeld(false, false);
            Tool = tool;
            if (tool != Play.Tool.Fence) FenceAnchor = null;
            if (tool != Play.Tool.Raze) PendingRaze = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// Choosing a species always switches to the plant tool and clears any fence anchor.
        /// </summary>
        public void SetSpecies(string species)
        {
            SetMoveHeld(false, false);
            Species = species;
            Tool = Play.Tool.Plant;
            FenceAnchor = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// A new fence mode starts over from no anchor.
        /// </summary>
        public void SetFenceMode(FenceMode mode)
        {
            FenceMode = mode;
            FenceAnchor = null;
            Changed?.Invoke();
        }

        public void ClearFenceAnchor()
        {
            FenceAnchor = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// A null anchor falls back to Inspect. captureHover then overrides the pointer in
        /// UpdateHover until it is cleared.
        /// </summary>
        public void SetCaptureFence(SiteData.Cell anchor, SiteData.Cell hovered)
        {
            SetTool(anchor != null ? Play.Tool.Fence : Play.Tool.Inspect);
            FenceAnchor = anchor;
            captureHover = hovered;
            Changed?.Invoke();
        }

        /// <summary>
        /// A null species means Inspect. The hovered cell is pinned just as in SetCaptureFence.
        /// </summary>
        public void SetCapturePlant(string species, SiteData.Cell hovered)
        {
            if (species != null) SetSpecies(species);
            else SetTool(Play.Tool.Inspect);
            captureHover = hovered;
            Changed?.Invoke();
        }

        /// <summary>
        /// An index past the pouch end, or an empty slot, gives a null species. Without a tutorial
        /// the slot never waits.
        /// </summary>
        public bool PouchSlotWaits(int index)
        {
            string species = (string)((SeedBank?["pouch"] as Newtonsoft.Json.Linq.JArray)
                ?.ElementAtOrDefault(index) as Newtonsoft.Json.Linq.JObject)?["species"];
            return Tutorial?.SlotWaits(SeedBank, species, ServerNowMs, SiteRules.FreshHalfLife(World)) ?? false;
        }

        public event Action<string> SeedChooserRequested;

        /// <summary>
        /// A waiting or missing slot does nothing. A filled slot chooses its species. An empty slot
        /// opens the seed chooser with the slot id, but only when the bank is available.
        /// </summary>
        public void SelectPouchSlot(int index)
        {
            var slot = (SeedBank?["pouch"] as Newtonsoft.Json.Linq.JArray)
                ?.ElementAtOrDefault(index) as Newtonsoft.Json.Linq.JObject;
            if (slot == null || PouchSlotWaits(index)) return;
            string chosen = (string)slot["species"];
            if (chosen != null) SetSpecies(chosen);
            else if (BankAvailable) SeedChooserRequested?.Invoke((string)slot["id"]);
            else ReportProblem(GameText.Problem("Server unavailable"));
        }

        /// <summary>An occupied favorite is a direct shortcut: exactly the same tool
        /// and species state as tapping the pouch slot it copies (no deselection).
        /// An empty favorite changes nothing - there is no species to choose.</summary>
        public void SelectSeedFavorite(int index)
        {
            // Unlike SelectPouchSlot, this requires a version 2 bank, and an empty slot never
            // opens the chooser.
            string chosen = (string)((int?)SeedBank?["version"] == 2
                ? (SeedBank["pouch"] as Newtonsoft.Json.Linq.JArray)?.ElementAtOrDefault(index) as Newtonsoft.Json.Linq.JObject
                : null)?["species"];
            if (chosen != null && !PouchSlotWaits(index)) SetSpecies(chosen);
        }

        /// <summary>Seed actions need a version 2 seed bank, a connected and idle
        /// world session, and no travel under way.</summary>
        public bool BankAvailable => (int?)SeedBank?["version"] == 2
            && Session is { Connected: true, DatafileBusy: false } && bootstrap.Director?.Traveling != true;

        public void SetShift(bool held)
        {
            // Repeated key events with the same state raise no Changed.
            if (ShiftHeld == held) return;
            ShiftHeld = held;
            Changed?.Invoke();
        }

        /// <summary>
        /// A held move and the resident selection are dropped only when an existing selection
        /// changes to another cell. Selecting from nothing keeps them.
        /// </summary>
        public void SelectCell(SiteData.Cell cell)
        {
            if (SelectedCell != null && SelectedCell != cell)
            {
                SetMoveHeld(false, false); // only when the selection actually changes
                SelectedResidentId = null;
            }
            SelectedCell = cell;
            View?.Cells.SetSelected(cell?.index);
            Changed?.Invoke();
        }

        public void SelectResident(string plantId)
        {
            // The plant must be a resident of the selected hex. Any other id, or having no
            // selection, is ignored.
            if (SelectedCell == null
                || !SiteRules.Residents(Net.WorldCells.Hex(World, SelectedCell.index)).Any(
                    plant => (string)plant["id"] == plantId)) return;
            // Selecting the plant being moved keeps the move. Selecting any other plant releases
            // it.
            if (movingPlantId != plantId) SetMoveHeld(false, false);
            SelectedResidentId = plantId;
            Changed?.Invoke();
        }

        /// <summary>
        /// With no selected cell this returns a new empty list, never null.
        /// </summary>
        public List<(string kind, Newtonsoft.Json.Linq.JObject body)> SelectedEntries()
            => SelectedCell == null
                ? new List<(string kind, Newtonsoft.Json.Linq.JObject body)>()
                : SiteRules.Entries(Net.WorldCells.Hex(World, SelectedCell.index));

        /// <summary>A cover is showing or a seat is active.</summary>
        bool CoverShowing()
            => bootstrap.Director?.Cover.Amount > 0f
                || CameraControl.Seats.Current is { Active: true };

        /// <summary>
        /// The site counts as active only while its world root exists and is active in the
        /// hierarchy.
        /// </summary>
        public bool SiteActive => bootstrap?.WorldRoot != null && bootstrap.WorldRoot.gameObject.activeInHierarchy;

        /// <summary>
        /// Runs every frame. Messages tick even while the site is hidden, and globe keys still work
        /// then. The remaining steps run in this order and only for an active site.
        /// </summary>
        void Update()
        {
            using var perf = PerfMarkers.SiteController.Auto();
            Messages?.Tick();
            if (bootstrap?.Site != null && !SiteActive)
            {
                HandleGlobeKeys();   // the globe is the active world now - keys still work
            }
            if (bootstrap?.Site == null || !SiteActive) return;
            using (PerfMarkers.Load("ControllerSelect").Auto()) UpdateSelectState();
            using (PerfMarkers.Load("ControllerOutline").Auto()) UpdateFollowOutline();
            using (PerfMarkers.Load("ControllerKeys").Auto()) HandleShortcutKeys();
            using (PerfMarkers.Load("ControllerHover").Auto()) UpdateHover();
            using (PerfMarkers.Load("ControllerMassActions").Auto()) MassActions.Tick(this);
            if (MoveHeld) UpdateMove();
            using (PerfMarkers.Load("ControllerPresence").Auto()) UpdatePresence();
            using (PerfMarkers.Load("ControllerSettings").Auto()) UpdateSettings();
            using (PerfMarkers.Load("ControllerJobs").Auto()) UpdateJobs();
        }

        /// <summary>The cell the player's camera is standing over, on hex terms,
        /// or null when the view is lifted above the ground.</summary>
        public string PresenceCell
        {
            // Uses hysteresis: the camera enters a cell within 3 m of the ground, but once inside
            // it stays until it rises above PresenceLeaveHeightMeters.
            get
            {
                if (viewCamera == null) return null;
                Vector3 p = viewCamera.Position;
                var (x, z) = SiteFrame.FromUnity(p);
                float leaveAt = presenceCell != null ? PresenceLeaveHeightMeters : PresenceHeightMeters;
                if (p.y - bootstrap.GroundY(x, z) > leaveAt) return null;
                return locator.Find(x, z)?.index;
            }
        }

        void UpdatePresence()
        {
            // Presence is sent only while connected and not travelling.
            if (Session is not { Connected: true }) return;
            if (bootstrap.Director?.Traveling == true) return;
            string cell = PresenceCell;
            // The same cell is repeated at most every 5 seconds, and a null cell never repeats.
            // Any change still waits 0.5 seconds from the last send. Example: moving across three
            // cells in 0.3 seconds sends only the first.
            if (cell == presenceCell && (cell == null || Time.unscaledTime - presenceSentAt < PresenceRefreshSeconds))
                return;
            if (Time.unscaledTime - presenceSentAt < PresenceMinIntervalSeconds)
                return;                                // never burst while the camera moves
            // The send time is updated even when the session refuses, so a refusal also throttles
            // retries.
            presenceSentAt = Time.unscaledTime;
            if (Session.Submit(new Newtonsoft.Json.Linq.JObject
                {
                    ["type"] = "presence",
                    ["cell"] = cell,
                }).Item1 != null)
            {
                // presenceCell changes only when the session queued the update. A refused send is
                // tried again later.
                presenceCell = cell;
            }
        }

        void LateUpdate()
        {
            // Decor mode is turned off as soon as the site is gone, inactive or the decorate panel
            // is closed.
            if (DecorMode && (bootstrap?.Site == null || !SiteActive || !DecorateOpen)) SetDecorMode(false);
            if (bootstrap?.Site == null || !SiteActive) return;
            var decorView = View?.Decor;
            // The decor view gets its catalog once, the first time it is seen without one.
            if (decorView != null && decorView.Catalog == null)
                decorView.SetCatalog(Catalog, World);
            LateUpdateSelectThenAct();
            SyncWalkSelection();
        }

        void OnApplicationFocus(bool focused)
        {
            // On losing focus, held modifiers, moves and key repeats are released, so they do not
            // stay stuck when focus returns.
            if (focused || SharedScreen.IgnoreFocus) return;
            SetShift(false);
            SetMoveHeld(false, false);
            KeyInput.ClearRepeats();
        }

        /// <summary>Developer tools are off unless the world says otherwise.</summary>
        public bool DeveloperToolsEnabled
            => (bool?)Capabilities?["debug"] == true;

        /// <summary>Enhancement flags of every overlapping plant in a cell.</summary>
        public IReadOnlyDictionary<string, bool> EnhancedPlants(string cellIndex)
            => Ecology.Enhanced(cellIndex, Net.WorldCells.Of(World));

        /// <summary>The authored preview heights of a species.</summary>
        public float[] AuthoredHeights(string species) => View?.AuthoredHeights(species);
        public float? MappedHeight(Newtonsoft.Json.Linq.JObject plant) => View?.MappedHeight(plant);
        public float[] PlantHeights(Newtonsoft.Json.Linq.JObject plant) => View?.PlantHeights(plant);

        /// <summary>Current goat count in a cell.</summary>
        public int GoatsInCell(string cellIndex)
            => View?.GoatsInCell(cellIndex, bootstrap.ServerNow).Count ?? 0;
        /// <summary>
        /// Counts cows at the current server time, and gives 0 without a view.
        /// </summary>
        public int CowsInCell(string cellIndex)
            => View?.CowsInCell(cellIndex, bootstrap.ServerNow).Count ?? 0;

        /// <summary>Goats and cows across the given hexes.</summary>
        public (int goats, int cows) AnimalsIn(IReadOnlyCollection<string> hexes)
            => hexes.Count == 0 || View == null ? (0, 0)
                : View.AnimalsIn(hexes as HashSet<string> ?? new HashSet<string>(hexes, StringComparer.Ordinal),
                    bootstrap.ServerNow);

        /// <summary>The selected hex panel's own Shoo: every goat and cow here.</summary>
        public void ShooSelected()
        {
            // Goats and cows in the selected cell are shooed together, and only when at least one
            // is there.
            if (SelectedCell == null || View == null) return;
            var animals = View.GoatsInCell(SelectedCell.index, bootstrap.ServerNow)
                .Concat(View.CowsInCell(SelectedCell.index, bootstrap.ServerNow)).ToList();
            if (animals.Count > 0) Shoo(animals);
        }

        /// <summary>
        /// Goes through Submit, so refusals at queue time are reported like any other change.
        /// </summary>
        public void AssignPouch(string slotId, string species)
        {
            Submit(new Newtonsoft.Json.Linq.JObject
            {
                ["type"] = "seed.pouch.assign",
                ["slotId"] = slotId,
                ["species"] = species,
            });
        }

        public void ClearPouch(string slotId)
            => Submit(new Newtonsoft.Json.Linq.JObject { ["type"] = "seed.pouch.clear", ["slotId"] = slotId });

        /// <summary>Looking north.</summary>
        public void NorthUp() => cameraController.Yaw = 0f;

        // — Interaction —

        void UpdateHover()
        {
            // The pointer must be inside the focused window and inside the fixed canvas before
            // anything is hovered.
            bool inWindow = MouseInput.Current != null && SharedScreen.Focused
                && new Rect(0, 0, Screen.width, Screen.height)
                    .Contains(MouseInput.Current.position.ReadValue());
            bool inside = inWindow && Torlavex.UI.FixedCanvas.MouseInside;
            bool blocked = PointerOverInterface() || DialogOpen() || CoverShowing() || PhotoMode.Active
                || !inside || cameraController.Dragging;
            SiteData.Cell cell = null;
            // HoverPoint is cleared each frame and set again only for a ground hit.
            HoverPoint = null;
            HoverOpen = !blocked && !HideHover && captureHover == null;
            // A capture hover always wins, even while the pointer is blocked.
            if (captureHover != null)
            {
                cell = captureHover;
            }
            else if (!blocked && !HideHover)
            {
                Vector2? ground = GroundPoint();
                if (ground != null)
                {
                    Vector2 point = ground.Value;
                    HoverPoint = point;
                    cell = locator.Find(point.x, point.y);
                }
            }
            // Hover things are suppressed under the same conditions that block the cell.
            UpdateHoverThing(blocked || HideHover || captureHover != null);
            // Plants are hovered by their own canopy, not their lot.
            if (captureHover == null && Tool == Play.Tool.Inspect && HoverThing is { Kind: "plant" } thing
                && thing.Cell is { } plantCell) cell = plantCell;
            // Changed is raised only when the hovered cell changes. The view highlights below are
            // refreshed every frame.
            if (cell != HoveredCell)
            {
                HoveredCell = cell;
                Changed?.Invoke();
            }
            View?.Cells.SetHovered(cell?.index);
            View?.Cells.SetRazeTool(Tool == Play.Tool.Raze);
            RefreshHoverBlock();
        }

        /// <summary>The pointer ray the site's own clicks resolve over.</summary>
        public Ray PointerRay()
            => viewCamera.ScreenPointToRay(Torlavex.UI.FixedCanvas.Pointer(MouseInput.Current?.position.ReadValue() ?? Vector2.zero));

        /// <summary>True when nothing solid lies under a point on the ground: no
        /// canopy, no building, no rock and no tree trunk.</summary>
        public bool StandFree(Vector2 point)
        {
            // With no locator or no cell at the point, the stand is not free.
            if (locator == null) return false;
            SiteData.Cell site = locator.Find(point.x, point.y);
            if (site == null) return false;
            if (site.infrastructure?.Count > 0) return false;
            // Canopies listed in removedCanopyIds are gone and do not block. Any remaining canopy
            // does.
            var removed = World?["removedCanopyIds"] as Newtonsoft.Json.Linq.JArray;
            if (site.canopies?.Any(id => removed == null
                || !removed.Any(r => (string)r == id)) == true) return false;
            if (SiteRules.Entries(Net.WorldCells.Hex(World, site.index)).Any(
                    entry => entry.Item1 == "tree")) return false;
            // Rock piles block within their radius plus 0.5. Example: a pile of radius 2 at the
            // origin blocks a point 2.4 away but not one 2.6 away.
            return bootstrap.RockPiles.All(pile =>
                Vector2.Distance(pile.Item1, point) > pile.Item2 + 0.5f);
        }

        public SiteData.Cell CellAt(Vector2 screen)
        {
            // Null when the screen ray misses the ground.
            if (GroundHit(viewCamera.ScreenPointToRay(screen)) is not (var p, _)) return null;
            return locator.Find(p.x, p.y);
        }

        public Vector2? GroundPoint()
            => GroundHit(PointerRay()) is (var p, _) ? p : default(Vector2?);

        /// <summary>Pans a settled camera by the ground distance between two screen
        /// points. False when the camera is not settled.</summary>
        public bool GlideGround(Vector2 from, Vector2 to)
        {
            // The camera target shifts by the ground offset between the two points, so the ground
            // under from ends up under to. Example: from at (10, 0) and to at (12, 0) move the
            // target by (-2, 0).
            if (cameraController is not { Settled: true }) return false;
            var at = GroundPointAt(from);
            var there = GroundPointAt(to);
            if (at != null && there != null)
            {
                var (tx, ty) = SiteFrame.FromUnity(cameraController.Target);
                cameraController.GlideTo(new Vector2(tx, ty) + at.Value - there.Value);
            }
            // Returns true once the camera is settled, even when either point misses the ground
            // and nothing moved.
            return true;
        }
    }
}
