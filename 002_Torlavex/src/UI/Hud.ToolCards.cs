/*
 * Decides when a one-time tool card may open, keeps pointing at the tool while it shows, records
 * it as seen, and walks the player step by step toward picking a decor tile. Input and game events
 * feed the shared toolCards scheduler with busy stamps, fence-around counts and learned skills. A
 * throttled tick and every render pass run the same check: gather what blocks a card, compute
 * which tools qualify, let the scheduler pick one, then open and record it. While a card is open,
 * a per-frame tick rings its targets and draws the leader line. Seen cards live in device prefs
 * and account settings and are always read as their union.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.Tutorials;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        /// <summary>The next element to point at on the way to picking a decor item: the item's own tile,
        /// its group's tab, or the button that opens decorating. Null once the item has been picked;
        /// re-read at most every quarter second while the shown element stays on screen.</summary>
        private VisualElement TeachChain(string item)
        {
            // Once the item counts as picked, the chain is over and nothing more is pointed at.
            if (teachLanternPicked) return null;
            // The first call takes a snapshot of the selected decor item, using an empty string
            // for none so the snapshot is taken only once.
            if (teachDecorAtStart == null) teachDecorAtStart = controller.DecorItem ?? "";
            // A pick counts only if the item became selected during the chain; if it was already
            // selected when the chain began, the snapshot equals the item and this does not fire.
            if (controller.DecorItem == item && teachDecorAtStart != item)
            {
                teachLanternPicked = true;
                return null;
            }
            // Reuses the last answer for up to a quarter second, but only while the cached element
            // is still on screen. A cached null is also reused; an element that has left the
            // screen forces an immediate re-read.
            if (Time.unscaledTime < teachChainAt
                && (teachChainShown == null || TeachShown(teachChainShown) != null))
                return teachChainShown;
            teachChainAt = Time.unscaledTime + 0.25f;
            // Items without a look fall back to BonusGroup, so a tab can still be found for them.
            var group = Torlavex.Live.DecorLooks.LookOf(item)?.Group ?? BonusGroup;
            // When the frame-5 decor sheet is up with a different tab lit, the tile is skipped and
            // the chain falls through to the group's tab.
            if (!Frame5DecorOn || !fr5DecorSheetShown || fr5DecorLitTab == group)
            {
                var tile = TeachShown(root.Q<VisualElement>("decor-tile-" + item));
                if (tile != null)
                {
                    // Pressing the tile marks the item picked even before DecorItem changes;
                    // TeachHook registers this once per tile.
                    TeachHook(tile, () => teachLanternPicked = true);
                    return teachChainShown = tile;
                }
            }
            VisualElement next;
            // Fallback order: the group's tab; then in decor mode the touch or desktop item
            // button; on desktop the decor button; on touch the menu entry, then fr5Decorations,
            // then frMenu.
            var tab = TeachShown(root.Q<VisualElement>("decor-tab-" + group));
            if (tab != null)
                next = tab;
            else if (controller.DecorMode)
                next = TeachShown(touchActive ? frDecorItem : decorItemButton);
            else if (!touchActive)
                next = TeachShown(decorButton);
            else
                next = TeachShown(root.Q<VisualElement>("menu-decorate"))
                       ?? TeachShown(fr5Decorations) ?? TeachShown(frMenu);
            // The result is cached even when null, so an absent target is not searched again for a
            // quarter second.
            return teachChainShown = next;
        }

        /// <summary>The element when it is attached to a panel and displayed, otherwise null.</summary>
        private static VisualElement TeachShown(VisualElement element)
        {
            // A detached element (no panel) and one Displayed rejects both give null, so callers
            // can chain candidates with ??.
            if (element == null || element.panel == null || !Displayed(element)) return null;
            return element;
        }

        /// <summary>Runs the action when the element is pressed; each element is hooked once.</summary>
        private void TeachHook(VisualElement element, Action pressed)
        {
            // The set's Add returns false for an element that is already hooked, so repeated chain
            // passes never stack callbacks. The trickle-down phase runs the action on the way down
            // to the target.
            if (teachHooked.Add(element))
                element.RegisterCallback<PointerDownEvent>(_ => pressed(), TrickleDown.TrickleDown);
        }

        // ---------------------------------------------------------------
        // The tool cards: a tool's own card (tool:tend, tool:fence-line, tool:mend, tool:photo) opens at a
        // quiet moment once its tool is on screen and the player hasn't had its card yet. While a card
        // shows, the tools it names are pointed at and ringed.
        // ---------------------------------------------------------------

        // Shared scheduling state and the pure decision rules live in ToolCardScheduler.

        private static bool IsToolCard(string stepId) =>
            stepId != null && stepId.StartsWith(ToolCardPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Only teach steps carrying the tool-card prefix count; any other teach dialog leaves this
        /// false.
        /// </summary>
        private bool ToolCardOpen => teachDialog != null && IsToolCard(teachStep);
        /// <summary>The tool card being SHOWN right now, by tool name ("photo", "fence-line"), null when none
        /// is.</summary>
        private string ToolCardShown => ToolCardOpen ? teachStep.Substring(ToolCardPrefix.Length) : null;

        /// <summary>Test seam: the tool card on show right now, by name ("fence-line"), null when none.</summary>
        public string ToolCardForTest => ToolCardShown;

        /// <summary>Test seam: turns the tool-card layer live even in an unattended run.</summary>
        public bool ToolCardsLiveForTest { get; set; }

        /// <summary>Test seams: the shared scheduler's spacing knobs.</summary>
        public float ToolCardCooldownSecondsForTest
        {
            // The knobs write straight through to the shared scheduler, so a change takes effect
            // at the next check.
            get => toolCards.CooldownSeconds;
            set => toolCards.CooldownSeconds = value;
        }
        public float ToolCardGapSecondsForTest
        {
            get => toolCards.GapSeconds;
            set => toolCards.GapSeconds = value;
        }
        /// <summary>Idle moment before a scheduled tool card may appear.</summary>
        public float ToolCardPauseSecondsForTest
        {
            get => toolCards.PauseSeconds;
            set => toolCards.PauseSeconds = value;
        }
        /// <summary>Test seam: forget the scheduler's state and the device's count of fences around.</summary>
        public void ResetToolCardsForTest() => ForgetToolCardState();

        /// <summary>
        /// Besides the scheduler, this deletes the saved fence-around count and clears
        /// fenceAroundsRead. The next fence-around then re-reads prefs, which now give the default
        /// 0.
        /// </summary>
        private void ForgetToolCardState()
        {
            toolCards.Reset();
            DevicePrefs.DeleteKey(FenceAroundsKey);
            fenceAroundsRead = false;
            toolGlow = toolGlowNext = null;
        }

        /// <summary>Whether tool cards may open: always in a real run; in automation or an unattended run
        /// only when the test seam is set or -toolCards / -toolCardsTest is on the command line.</summary>
        private bool ToolCardsLive
        {
            get
            {
                // Only automation and unattended runs consult the opt-ins; for example, an
                // automation run launched with -toolCardsTest stays live.
                if (FieldHooks.AutomationRequested() || ToolCardsUnattended())
                    if (!ToolCardsLiveForTest && !LaunchArguments.Has("-toolCards")
                        && !LaunchArguments.Has("-toolCardsTest"))
                        return false;
                return true;
            }
        }

        /// <summary>Every tool-card recording reads the same union: this device AND the account settings.</summary>
        private bool ToolCardDone(string id) =>
            TutorialProgress.ToolCardDone(id) || (controller?.ToolCardRecorded(id) ?? false);

        /// <summary>Every tool card recorded on this device or on the account.</summary>
        private bool AllToolCardsDone()
        {
            // An empty id list makes this true, so no card is ever due.
            foreach (string card in GameText.ToolCardIds)
                if (!ToolCardDone(card))
                    return false;
            return true;
        }

        /// <summary>Single recording path for a tool card: device prefs and the account settings, and the log
        /// says when either write ran.</summary>
        private void RecordToolCard(string id)
        {
            // A null or empty id records nothing and does not reach the scheduler.
            if (string.IsNullOrEmpty(id)) return;
            bool deviceWrote = TutorialProgress.MarkToolCardDone(id);
            // This is read before the account write below, so it reflects whether the account
            // lacked the card beforehand.
            bool accountWrote = controller != null && !controller.ToolCardRecorded(id);
            controller?.RecordToolCard(id);
            // Every recording reaches the scheduler, including ones made because the player used a
            // tool.
            toolCards.Opened(id);
            // The log runs only when something new was written. The fence-around branch below
            // recurses at most once, because fence-line does not match it and the done check stops
            // a repeat.
            if (deviceWrote || accountWrote)
                Debug.Log($"Tool card: recorded {id} (device + account settings).");
            // Reading the fence-around card counts as the fence-line card too.
            if (id == "fence-around" && !ToolCardDone("fence-line"))
                RecordToolCard("fence-line");
        }

        /// <summary>A tool the player used on their own needs no card: record it as done.</summary>
        private void NoteToolUsed(string id)
        {
            // When cards are not live nothing is recorded, and ids outside the card list are
            // ignored.
            if (!ToolCardsLive || string.IsNullOrEmpty(id) || !GameText.ToolCardIds.Contains(id)) return;
            // An already-done card is not recorded again, so the scheduler is not told twice.
            if (ToolCardDone(id)) return;
            RecordToolCard(id);
        }

        /// <summary>A job just started: the player is busy, so no card opens right away.</summary>
        private void NoteJobStarted(JobVerb verb, int targetCount)
        {
            // A started job stamps the player busy, which pushes the quiet moment back.
            if (!ToolCardsLive || !SiteMode || controller == null) return;
            toolCards.NoteBusy(Time.unscaledTime);
        }

        /// <summary>
        /// Counts fence-arounds and saves the count on the device. The scheduler decides from it
        /// whether the fence-line card is due.
        /// </summary>
        private void NoteFencedAround(int hexes)
        {
            if (!ToolCardsLive || !SiteMode || controller == null) return;
            // With no tutorial at all, the tutorial counts as done.
            var tutorialDone = tutorial == null || tutorial.Won;
            // The saved count is read lazily, once, until ForgetToolCardState clears the flag.
            if (!fenceAroundsRead)
            {
                toolCards.FenceArounds = DevicePrefs.GetInt(FenceAroundsKey, 0);
                fenceAroundsRead = true;
            }
            var before = toolCards.FenceArounds;
            var due = toolCards.NoteFencedAround(tutorialDone, ToolCardDone("fence-line"), Time.unscaledTime);
            // The device count is only written while it is still below the card's threshold.
            if (toolCards.FenceArounds != before && before < 2)
            {
                // Example: a count going 0→1 or 1→2 is saved, but 2→3 is not, because before is
                // already 2, so the stored value stops at 2.
                DevicePrefs.SetInt(FenceAroundsKey, toolCards.FenceArounds);
                DevicePrefs.Save();
            }
            if (due)
            {
                Debug.Log($"Tool card: fence-line's moment (Fence around number {toolCards.FenceArounds}, {hexes} hexes).");
                // A due card only marks the HUD dirty; the card itself opens through the regular
                // check once the player is quiet.
                dirty = true;
            }
        }

        /// <summary>
        /// Only nodes that have a skill card go on to the scheduler; the others return early.
        /// </summary>
        private void NoteSkillLearned(string node)
        {
            if (!ToolCardsLive || !SiteMode || controller == null) return;
            var tutorialDone = tutorial == null || tutorial.Won;
            var card = ToolCardScheduler.SkillCard(node);
            if (card == null) return;
            var due = toolCards.NoteSkillLearned(node, tutorialDone, ToolCardDone(card));
            if (due != null)
            {
                Debug.Log($"Tool card: {due} is due on the Skills page ({node} learned).");
                dirty = true;
            }
        }

        /// <summary>Any press this frame, held or new: touch, mouse or keyboard.</summary>
        private static bool ToolCardPressed()
        {
            var touch = Touchscreen.current;
            // Held and newly pressed both count, so a tap that starts and ends within one frame is
            // still seen.
            if (touch != null && (touch.press.isPressed || touch.press.wasPressedThisFrame)) return true;
            var mouse = MouseInput.Current;
            if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed
                || mouse.middleButton.isPressed || mouse.leftButton.wasPressedThisFrame
                || mouse.rightButton.wasPressedThisFrame)) return true;
            // A held key is the player at work as much as a finger is.
            if (Torlavex.Play.KeyInput.AnyHeld()) return true;
            return Torlavex.Play.KeyInput.AnyPressed();
        }

        /// <summary>Refresh the scheduler's last-activity stamp from this frame's input.</summary>
        private void NoteToolCardPress()
        {
            // Each press refreshes the busy stamp, so a card waits for a full quiet pause after
            // the last touch.
            if (ToolCardsLive && ToolCardPressed())
                toolCards.NoteBusy(Time.unscaledTime);
        }

        /// <summary>The Skills page open over the field, nothing beneath it.</summary>
        private bool SkillsPageOnly => SkillsOpen && dialogs.Count == 1 && !PageOpen && !SeedBankOpen
                                       && !FilterMenuOpen && !DevMenuOpen && !CaptureMenuOpen;

        /// <summary>
        /// Requires a controller; the only caller shown returns before reaching here when
        /// controller is null.
        /// </summary>
        private bool ToolCardBusyNow(ISiteCamera camera)
        {
            // Quiet is no press, no camera gesture and nothing else the player is doing.
            if (ToolCardPressed()) return true;
            // Camera gestures and drags count as activity even when no button reads as pressed.
            if (camera != null && (camera.CameraGestureActive || camera.Dragging)) return true;
            // Open overlays count as busy too.
            if (DialogOpen && !SkillsPageOnly) return true;
            if (PageOpen || SeedBankOpen || FilterMenuOpen || DevMenuOpen || CaptureMenuOpen) return true;
            if (TendOpen || (FieldHooks.HexDetailOpen?.Invoke() ?? false)) return true;
            if (controller.PathActive || controller.MoveHeld || RestSeated || leavingForFirstRun)
                return true;
            if (bootstrap?.Director != null && bootstrap.Director.Traveling) return true;
            // Comparing with true turns a missing bootstrap or director into false.
            return bootstrap?.Director?.Cover.Active == true;
        }

        /// <summary>The live trigger, checked at most four times a second.</summary>
        private bool TickToolCardTriggers()
        {
            var now = Time.unscaledTime;
            // Example: checks at 1.00 and 1.10 s give one run, because 1.10 is skipped; a check at
            // 1.26 runs again.
            if (now - toolCardTickAt < ToolCardTickInterval) return false;
            toolCardTickAt = now;
            return TryOpenDueToolCard(current);
        }

        private bool TryOpenDueToolCard(Torlavex.Presentation.SiteViewModel view)
        {
            // RefreshToolCards also calls this directly, so it repeats its own guards rather than
            // trusting the tick.
            if (view == null || controller == null || !SiteMode) return false;
            if (!ToolCardsLive) return false;
            var now = Time.unscaledTime;

            var skillsOnly = SkillsPageOnly;

            // Busy pushes the quiet moment back; a card only opens once the player has been quiet.
            var camera = bootstrap?.CameraController;
            // The camera's last move time is fed in on every check, so a move between checks still
            // counts as busy.
            if (camera != null) toolCards.NoteBusy(camera.LastPlayerMoveAt);
            if (ToolCardBusyNow(camera)) toolCards.NoteBusy(now);

            // The busy stamps above are taken before any early return, so activity is counted even
            // when no card can open.
            if (DialogOpen && !skillsOnly) return false;
            if (AllToolCardsDone()) return false;
            if (toolCards.InCooldown(now)) return false;
            // Paused must hold: the player has stayed quiet for the pause time.
            if (!toolCards.Paused(now)) return false;
            // No tool card over the tutorial's own steps.
            bool tutorialSteps = tutorial != null && !tutorial.Won;
            // The backyard tutorial's field opening still to come.
            bool fieldOpeningDue = tutorial != null && tutorial.IsBackyard && bootstrap?.FieldOpening != null
                && (bootstrap.Site?.tutorial?.field?.Count ?? 0) > 0
                && (fieldOpenOnEntry || fieldOpening != FieldOpeningPart.Idle);
            // After a win, cards wait until the win panel is shown and any backyard field opening
            // has played.
            bool waitingForIntro = tutorial != null && tutorial.Won
                && (winPending || !winShown || fieldOpeningDue);
            // When the Skills page is all that is open, it does not count as a blocking dialog or
            // as a missing site surface.
            var blocked = coachHidden || uiHidden || leavingForFirstRun
                          || (DialogOpen && !skillsOnly)
                          || SeedBankOpen || FilterMenuOpen || DevMenuOpen || CaptureMenuOpen
                          || (!skillsOnly && !Surfaces.Active(SurfaceScope.Site))
                          || RestSeated || controller.MoveHeld || controller.PathActive
                          || (bootstrap?.Director != null && bootstrap.Director.Traveling)
                          || bootstrap?.Director?.Cover.Active == true;
            // On a connected session, cards wait until account settings have loaded or failed, so
            // the account half of ToolCardDone is known.
            var settingsWait = controller.Session?.Connected == true && !controller.SettingsLoaded
                               && !controller.SettingsFailed;
            if (tutorialSteps || waitingForIntro || blocked || PageOpen || settingsWait) return false;

            // On the Skills page every tool flag stays false, and the scheduler gets only the
            // context.
            var tend = false;
            var fence = false;
            var building = false;
            var mend = false;
            var photo = false;
            if (!skillsOnly)
            {
                // Only a single selection qualifies; zero or several selected items leave sel null
                // and no tend card.
                var sel = controller.Selection.Count == 1 ? controller.Selection.First() : null;
                // Tend: weeds on the single selection and its tend target on screen, while no detail is open.
                var detailOpen = TendOpen || (FieldHooks.HexDetailOpen?.Invoke() ?? false);
                if (FieldHooks.TendView && !ToolCardDone("tend") && !detailOpen && sel != null
                    && TendTargetsOf(sel).Any(t => t.Verb == JobVerb.Weed) && ShownNamed(touchActive ? "frame-hex-detail" : "tend-button") != null) tend = true;
                // The fence checks are skipped once both fence cards are done.
                if (!ToolCardDone("mend") || !ToolCardDone("fence-line"))
                {
                    var fenceTool = tutorial == null || tutorial.Unlocked(Verb.Fence);
                    // Mend when any of the player's fences needs it; otherwise the fence line.
                    var broken = controller.FenceMendCount > 0;
                    // Both fence cards need the fence tool's element on screen.
                    bool fenceShown = TeachShown(VerbTarget(Verb.Fence)) != null;
                    mend = !ToolCardDone("mend") && broken && fenceShown;
                    fence = !ToolCardDone("fence-line") && fenceTool
                            && !controller.PathActive && !broken && fenceShown;
                    // Building is only ever true alongside fence, and only while a fence job is
                    // running.
                    building = fence && controller.RunningJobsOf(Verb.Fence).Any(job => job.Verb == JobVerb.Fence);
                }
                // Photo needs photo mode owned, the photo entry open and its platform target
                // shown.
                if (!ToolCardDone("photo") && PhotoMode.Owns(ProgressionState.Current?.Owned)
                    && PhotoEntryOpen && ShownNamed(PhotoCardTarget) != null) photo = true;
            }
            var ctx = new ToolCardScheduler.Inputs
            {
                Live = ToolCardsLive,
                OnSite = SiteMode && controller != null,
                InTutorialSteps = tutorialSteps,
                WaitingOnTutorialIntro = waitingForIntro,
                BlockedByOverlay = blocked,
                PageOpen = PageOpen,
                SkillsPageOnlyOpen = skillsOnly,
                WaitingForSettings = settingsWait,
                Now = now,
                Tend = tend,
                FenceLine = fence,
                FenceBuilding = building,
                Mend = mend,
                Photo = photo,
            };

            // ToolCardDone is passed on so the scheduler checks the same device-plus-account
            // union.
            var next = toolCards.PickNext(ctx, ToolCardDone);
            if (next == null) return false;

            // If another card is showing, nothing is recorded and a later check tries again.
            if (!OpenToolCard(next)) return false;
            Debug.Log($"Tool card: live trigger opened {next} "
                      + $"({(touchActive ? "touch" : "desktop")}{(skillsOnly ? ", on the Skills page" : "")}).");
            // The card is recorded when it opens, not when it closes, so a dismissed card never
            // returns.
            RecordToolCard(next);
            if (skillsOnly) toolGlowNext = next;
            return true;
        }

        /// <summary>Same check every render pass.</summary>
        private void RefreshToolCards(Torlavex.Presentation.SiteViewModel view)
        {
            // This runs without the quarter-second throttle and without updating toolCardTickAt.
            TryOpenDueToolCard(view);
        }

        /// <summary>Open one tool's card by name ("photo", "fence-line", "mend"), on demand. A card does not
        /// open over another card.</summary>
        public bool OpenToolCard(string id)
        {
            // An id with no card text for this platform is refused with a warning.
            if (GameText.ToolCard(id, touchActive) == null)
            {
                Debug.LogWarning($"Tool card: no card named {id}.");
                return false;
            }
            // Any teach dialog blocks, not just tool cards, so only one card shows at a time.
            if (teachDialog != null)
            {
                Debug.Log($"Tool card: {id} does not open: the card of {teachStep} shows.");
                return false;
            }
            var heard = OpenTeach(ToolCardPrefix + id);
            // The log and the return both carry OpenTeach's result.
            Debug.Log($"Tool card: {id} {(heard ? "shows" : "did not open")} ({(touchActive ? "touch" : "desktop")}).");
            return heard;
        }

        /// <summary>The targets the shown tool card points at, for this platform's face of the tool. Skill
        /// cards point at nothing here. The result says whether the pouch is pointed at.</summary>
        private bool ToolCardTargets(List<VisualElement> targets)
        {
            var shown = ToolCardShown;
            // An element joins only while it is shown; a name finds the shown element with it.
            void AddTarget(List<VisualElement> into, VisualElement element) { if (TeachShown(element) is { } seen) into.Add(seen); }
            void AddNamedTarget(List<VisualElement> into, string name) => AddTarget(into, ShownNamed(name));
            // Skill cards add no targets here.
            switch (shown)
            {
                case "tend":
                    AddNamedTarget(targets, !touchActive ? "tend-button" : "frame-hex-detail");
                    break;
                case "fence-line":
                    AddTarget(targets, VerbTarget(Verb.Fence));
                    // The fence line's mark is ringed only while FenceLineMark.On is set, using
                    // the desktop or touch element name.
                    if (FenceLineMark.On) AddNamedTarget(targets, !touchActive ? "fence-line-mark-desk" : "fence-line-mark");
                    break;
                case "mend":
                    AddTarget(targets, VerbTarget(Verb.Fence));
                    break;
                case "photo":
                    AddNamedTarget(targets, PhotoCardTarget);
                    break;
            }
            return false;
        }

        /// <summary>
        /// Desktop points at the photo button and touch at the frame's photo tab.
        /// </summary>
        private string PhotoCardTarget => !touchActive ? "photo-button" : "frame-photo-tab";

        /// <summary>The first element by this name that is actually on screen right now, or null.</summary>
        private VisualElement ShownNamed(string name)
        {
            var ul = root;
            // Before the root exists there is nothing to search.
            if (ul == null) return null;
            var q = ul.Query(name);
            q = q.Where(e => TeachShown(e) != null);
            // Elements are matched by name and filtered to those on screen; First gives null when
            // none is left.
            return q.First();
        }

        /// <summary>While a tool card shows: ring each tool it names, outline the pouch when asked and point a
        /// line at them from the card, re-read every frame. Logs the targets once per card.</summary>
        private bool TickToolCard()
        {
            // When no card is open, the logged card is forgotten, so a later card logs its targets
            // again.
            if (!ToolCardOpen)
            {
                toolCardSaid = null;
                return false;
            }
            var targets = new List<VisualElement>();
            // Cleared before targets are gathered, so the log lists only this frame's misses.
            toolCardMissing.Clear();
            var wantsPouch = ToolCardTargets(targets);
            // The log waits until the card box has a laid-out width, so it describes a card that
            // is really on screen.
            if (toolCardSaid != teachStep && teachDialog.Box.worldBound.width > 0f)
            {
                toolCardSaid = teachStep;
                Debug.Log($"Tool card: {ToolCardShown} points at "
                          + $"{(targets.Count == 0 ? "nothing" : string.Join(", ", targets.Select(TeachName)))}"
                          + $"{(wantsPouch ? ", the pouch" : "")}"
                          + $"{(toolCardMissing.Count > 0 ? "; not found: " + string.Join(", ", toolCardMissing) : "")} "
                          + $"(selection {controller?.Selection.Count ?? 0}).");
            }
            // The rings are set before they are ticked below, and every ring ticks on the same
            // now, so they pulse in step.
            SetPulses(targets);
            PlacePouchOutline(wantsPouch);
            PlaceTeachLeader();
            var now = Time.unscaledTime;
            // Rings on the same clock for the tools the card points at, and for the pouch while its outline
            // is up; they stop the instant the card closes.
            foreach (var e in pulsing)
                MarkHalo(e)?.Tick(now);
            // The pouch ring ticks only while its outline is attached.
            if (pouchOutline?.parent != null) pouchOutline.Tick(now);
            return true;
        }

        /// <summary>The targets the shown card rings and the boxes they were measured at.</summary>
        private List<(string, Rect)> ToolCardTools()
        {
            // Elements narrower or shorter than one pixel are left out as not measured yet.
            var found = new List<(string, Rect)>();
            foreach (var element in pulsing)
            {
                var shown = TeachShown(element);
                if (shown != null && shown.worldBound.width >= 1f && shown.worldBound.height >= 1f)
                    found.Add((TeachName(shown), shown.worldBound));
            }
            // The pouch's outline, inset by its margin.
            if (pouchOutline?.parent != null && pouchOutline.resolvedStyle.display == DisplayStyle.Flex
                && pouchOutline.worldBound.width > CloseXTouchDesktop * 2f)
            {
                // Example: with a 100-wide outline and an 8 margin, the reported box is 84 wide.
                // The width check above keeps the result positive.
                var r = pouchOutline.worldBound;
                found.Add(("the pouch", new Rect(
                    r.x + CloseXTouchDesktop, r.y + CloseXTouchDesktop,
                    r.width - CloseXTouchDesktop * 2f, r.height - CloseXTouchDesktop * 2f)));
            }

            return found;
        }

        /// <summary>
        /// Multiplies the clamped x and y overlaps. For example, 10×10 boxes at (0,0) and (5,5)
        /// give 5×5 = 25, and boxes that do not touch give 0.
        /// </summary>
        private static float Overlap(Rect a, Rect b) =>
            Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin))
            * Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin));

        /// <summary>
        /// Moves each edge inward by the amount given; a negative amount grows the box.
        /// </summary>
        private static Rect Inset(Rect r, float by) => Rect.MinMaxRect(r.xMin + by, r.yMin + by, r.xMax - by, r.yMax - by);

        /// <summary>
        /// Formats corners rounded to whole units, such as "(12,30)-(96,54)".
        /// </summary>
        private static string Points(Rect r) => $"({r.xMin:0},{r.yMin:0})-({r.xMax:0},{r.yMax:0})";
    }
}
