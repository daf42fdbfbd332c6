/*
 * Runs the tutorial overlay's restart wait and Aunty's big teaching card. RestartWaiting is called
 * with the shown tutorial. It weighs TutorialProgress's pending flag, the session's connection,
 * and the controller's last restart outcome and revision, then decides whether the coach bar shows
 * only a "Starting over" line. When the wait ends it may hand off to FrameRestartStart for a
 * one-time camera move. The card side is a queue: step and lesson changes reach TeachCardChanged,
 * which refills an open card or parks the id in teachPending, and TeachOpenPending later opens it
 * through OpenTeach once nothing holds it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.World;

namespace Torlavex.UI
{
    // The backyard's tutorial: the wait for a restart and the framing of
    // the fresh yard, and Aunty's big teaching card -- its steps, its
    // pending open and its build. The player state it lays over -- each
    // run's save, what counts as progress -- is TutorialProgress's.
    public sealed partial class Hud
    {
        // ---- restart wait ------------------------------------------

        // Held while a pending restart is pending -- queued against the
        // host's connection outage, or sent and awaiting the anchoring
        // tick. Just after Backyard 1 starts (detect-then-origin:
        // fertilize the tree, back to step 0), before its first tick, the
        // yard would read as the walked-fertilize step. Aunty says an
        // untimed "Starting over" and fades; the normal lines return when
        // the tick lands. False when there is nothing to wait on.
        //
        // The tick's fixed point: the close of a successful restart
        // always advances the session revision (its origin tick, whatever
        // cadence says); a refusal sets nextFire -- both over the reply.
        // The outage offset is the slack on a release in the same
        // instant as the disconnect. The timeout covers the rare cases
        // without the anchoring signal: a transport that cannot report
        // errors, or a reply with no preceding tick.
        internal bool RestartWaiting(Tutorial shown)
        {
            string siteId = shown.Site.id;
            // A missing world or revision reads as -1, which is below any real restart revision,
            // so the clearing checks below stay false until a revision arrives.
            long revision = (long?)controller.World?["revision"] ?? -1L;
            // The timed-out id clears once its late success has crossed
            // (the revision passed the restart's own, else the notice's)
            // or the tutorial has shown the yard's first step again.
            if (restartTimedOutId != null && restartSent == null
                && controller.LastRestartOutcome is var cleared
                && cleared?.Item1 == restartTimedOutId && cleared.Value.Item2
                && (controller.RestartRevision >= 0
                    ? revision >= controller.RestartRevision
                    : restartTimedOutRevision >= 0
                        ? revision > restartTimedOutRevision
                        : shown.Step == 1 && !shown.Won))
            {
                ClearRestartTimeoutNotice();
            }

            // The pending flag is kept in TutorialProgress under the site id; while it is set and
            // nothing is in flight, this call either sends at once or times the offline wait.
            bool pending = TutorialProgress.RestartPending(siteId);
            if (pending && restartSent == null)
            {
                // A missing session counts as offline, the same as a disconnected one.
                if (controller.Session?.Connected ?? false)
                {
                    // Sending resets the offline timer, so a later outage starts its own full
                    // count.
                    restartPendingWaitId = null;
                    restartPendingWaitSince = -1f;
                    RestartNow(siteId, false);
                }
                else
                {
                    float offlineNow = RestartNowSeconds;
                    // The count restarts when the site changes or no wait is running; a wait begun
                    // at 100 s for the same site gives up on the first call after 120 s.
                    if (restartPendingWaitId != siteId || restartPendingWaitSince < 0)
                    {
                        restartPendingWaitId = siteId;
                        restartPendingWaitSince = offlineNow;
                    }
                    else if (offlineNow - restartPendingWaitSince > RestartWaitTimeoutSeconds)
                    {
                        float waited = offlineNow - restartPendingWaitSince;
                        // Giving up clears the pending restart rather than keeping it for later,
                        // and pending turns false so this same call releases the wait and the
                        // normal lines return.
                        TutorialProgress.ClearRestart(siteId);
                        restartPendingWaitId = null;
                        restartPendingWaitSince = -1f;
                        pending = false;
                        FailureNotice.ReportPlayerAffecting(
                            RestartTimeoutNoticeKey,
                            RestartTimeoutMessage(shown),
                            $"Tutorials: the pending restart of {siteId} could not be sent after 20 s while disconnected " +
                            $"(step {shown.Step}, elapsed={waited:F1}s)");
                    }
                }
            }
            else if (!pending)
            {
                // A site with nothing pending drops any running offline count.
                restartPendingWaitId = null;
                restartPendingWaitSince = -1f;
            }

            // A queued restart holds the wait even before it is sent; once sent,
            // ResolveRestartWait decides from the elapsed time, the last outcome and the
            // revisions.
            bool waitHeld = pending;
            if (restartSent != null)
            {
                string sentId = restartSent;
                RestartWaitOutcome outcome = ResolveRestartWait(siteId, sentId,
                    RestartNowSeconds - restartSentAt, controller.LastRestartOutcome,
                    controller.RestartRevision, revision,
                    shown.Step, shown.Won, RestartTimeoutMessage(shown));
                // Only Waiting keeps the hold; every other outcome ends this send, so restartSent
                // goes back to null.
                waitHeld = outcome == RestartWaitOutcome.Waiting;
                if (!waitHeld)
                {
                    restartSent = null;
                    if (outcome == RestartWaitOutcome.TimedOut)
                    {
                        // A timeout keeps the id and the revision of that moment, which the
                        // clearing check at the top uses to drop the notice once a late success
                        // passes that revision.
                        restartTimedOutId = sentId;
                        restartTimedOutRevision = revision;
                    }
                    else if (outcome == RestartWaitOutcome.Fresh)
                    {
                        restartTimedOutId = null;
                        restartTimedOutRevision = -1L;
                    }
                    // The restart's origin fairing needs the fresh yard.
                    if (outcome != RestartWaitOutcome.Fresh) restartFrames = false;
                }
            }

            // The restart row is disabled for as long as the wait holds, so no second restart can
            // be asked for meanwhile.
            restartWaits = waitHeld;
            restartRow?.SetEnabled(!waitHeld);
            if (!waitHeld)
            {
                // Framing waits until nothing is in flight; FrameRestartStart clears restartFrames
                // itself, so it runs at most once per restart.
                if (restartFrames && restartSent == null) FrameRestartStart(shown);
                return false;
            }
            // Every other coach part is hidden so that only the "Starting over" line shows.
            Show(goalCard, false);
            Show(coachTip, false);
            Show(coachSelected, false);
            Show(coachSeeds, false);
            coachStep.text = "Starting over";
            coachLine.text = shown.IsSoldera ? "Starting Soldera over…" : shown.IsOrchard ? GameText.OrchardRestarting : "Starting the yard over…";
            coachLine.EnableInClassList("hidden", false);
            // The touch sheet's coach, when present, mirrors the same text and hides its own tip,
            // seeds and goal.
            if (frCoach != null)
            {
                frCoachStep.text = "AUNTY · STARTING OVER";
                frCoachLine.text = coachLine.text;
                Show(frCoachLine, true);
                Show(frCoachTip, false);
                Show(frCoachSeeds, false);
                Show(frGoal, false);
            }
            return true;
        }

        // The restart origin's fairing: once the fresh yard is built,
        // bring the view to the yard's gold hexes by the step-1 pose. A
        // yard with no gold hex at step 1 keeps the arrival framing.
        void FrameRestartStart(Tutorial shown)
        {
            // The flag is cleared before any early return, so a skipped framing is never retried
            // later.
            restartFrames = false;
            if (shown.Step != 1) return;
            ISiteCamera camView = bootstrap.CameraController;
            ITravel director = bootstrap.Director;
            // There is no move without a camera, while the director is travelling, or with the
            // -noCoachCamera launch argument.
            if (camView == null || (director != null && director.Traveling)
                || LaunchArguments.Has("-noCoachCamera"))
                return;
            SiteData frSite = bootstrap.Site;
            // The confirmed world is preferred, with the live world as the fall-back.
            var target = controller.ConfirmedWorld ?? controller.World;
            var died = controller.Catalog;
            var hexes = TutorialGuide.Hexes(shown, target, frSite, died);
            // Only hexes the site knows by index are kept; null ids and unknown ids are dropped.
            var frNow = hexes
                .Where(hex => hex != null && frSite.CellsByIndex.ContainsKey(hex))
                .Select(hex => frSite.CellsByIndex[hex])
                .ToList();
            if (frNow.Count == 0)
            {
                Debug.LogWarning($"Camera: the restart of {shown.Site.id} has no gold hex at step 1, so the view stays.");
                return;
            }
            // When the step has its own pose, PoseView builds the view over the gold hexes and
            // GuideToPose moves there, with the same 2.2 as the fall-back.
            TutorialCamera.Pose pose = PoseOf(shown);
            if (pose != null)
            {
                // The step's own view drops straight in.
                CameraView poseView = PoseView(camView, pose, hexes);
                RestartFramedForTest = poseView.Target;
                GuideToPose(camView, pose, poseView, 2.2f,
                    $"the restart of {shown.Site.id} brings the view to its first gold hex", true);
                return;
            }
            // A site with no steps file (or no stop 1) keeps the centroid fall-back.
            float cx = frNow.Average(c => c.x), cz = frNow.Average(c => c.z);
            var entryView = bootstrap.ArrivalView;
            var (entryX, entryZ) = SiteFrame.FromUnity(entryView.Target);
            // The arrival view's height above the ground is kept; a target at y 12 over ground at
            // 10 gives 2, so the new target sits 2 above the ground at the centroid.
            float entryHeight = entryView.Target.y - bootstrap.GroundY(entryX, entryZ);
            var framed = SiteFrame.ToUnity(cx, bootstrap.GroundY(cx, cz) + entryHeight, cz);
            RestartFramedForTest = framed;
            Debug.Log($"Camera: the restart of {shown.Site.id} brings the view to its first gold hex ({string.Join(", ", frNow.Select(c => c.index))}).");
            // Distance, pitch and yaw are those of the arrival view, so only the target point
            // moves.
            CoachGuideTo(camView, framed, entryView.Distance, entryView.Pitch, entryView.Yaw, RestartMoveSeconds);
        }

        // ---- teaching ----------------------------------------------

        // --- Aunty's big cards

        bool TeachCardOpen => teachDialog != null;

        // An open big card holds the yard's time; a shrinking one, the
        // bonus card and a tool card do not.
        bool TeachHoldsTime => teachDialog != null && !teachShrinking
            && teachStep != BonusCardId && !IsToolCard(teachStep);
        /// <summary>
        /// Exposes TeachHoldsTime to tests: true only for an open big card that is not shrinking,
        /// not the bonus card and not a tool card.
        /// </summary>
        public bool TeachHoldsTimeForTest => TeachHoldsTime;

        // The card the current step teaches: Soldera's and the orchard's own,
        // else the backyard step's lesson when the step has a card.
        string TeachStepId =>
            tutorial != null && !tutorial.Won && tutorial.Step >= 1 && tutorial.Step < tutorial.StepCount
                ? tutorial.IsSoldera ? SolderaTeachId
                    : tutorial.IsOrchard ? OrchardTeachId
                    : GameText.TeachCard(tutorial.Id, tutorial.StepId, false) != null
                        ? BackyardLesson(tutorial.StepId)
                        : null
                : null;

        // A backyard step may hold a lesson before its verb: the first
        // fertilize meets what the numbers mean, and the first collect
        // whose seeds are still waiting meets what to do with them.
        string BackyardLesson(string stepId)
        {
            // "sizes" comes first until its card has been said. "seeds" comes only once the
            // collect card has been said, seeds are ready and the seeds card has not been said.
            // For example, a collect step with seeds ready and the collect card said gives
            // "seeds"; after seeds is said it gives "collect" again.
            switch (stepId)
            {
                case "fertilize" when !TutorialProgress.Said(tutorial.Id, TeachKey("sizes")):
                    return "sizes";
                case "collect" when coachSituation.SeedsReady && TutorialProgress.Said(tutorial.Id, TeachKey("collect"))
                    && !TutorialProgress.Said(tutorial.Id, TeachKey("seeds")):
                    return "seeds";
                default: return stepId;
            }
        }

        /// <summary>
        /// True only for the two lesson cards, whose ids are not step ids.
        /// </summary>
        bool TeachLesson => teachStep == "sizes" || teachStep == "seeds";

        // The record of having said a card: the tutorial's own card-keyed
        // record under TutorialProgress's store.
        public string TeachCardIdForTest => TeachStepId;
        /// <summary>
        /// The key is the card id after "card:", so the sizes lesson is recorded as "card:sizes".
        /// </summary>
        static string TeachKey(string stepId) => "card:" + stepId;

        /// <summary>
        /// A shrinking card still holds teachDialog, but it does not count as open here.
        /// </summary>
        public bool TeachCardOpenForTest => teachDialog != null && !teachShrinking;
        /// <summary>
        /// A one-line summary for tests: the waiting card, what holds it, the card's phase, whether
        /// it is still in the dialog list, the dialog count and the step's card.
        /// </summary>
        public string TeachStateForTest => "waiting: " + (teachPending ?? "none")
            + ", held by " + (teachHeldBy ?? "nothing")
            + "; card " + (teachDialog == null ? "none"
                : teachShrinking ? "shrinking" : teachGrowing ? "growing" : "open")
            + (teachDialog != null && !dialogs.Contains(teachDialog) ? " (not in the dialog list)" : "")
            + $"; {dialogs.Count} dialog(s) open; step {TeachStepId ?? "none"}";
        public VisualElement TeachCardForTest => teachDialog == null ? null : teachCard;
        public bool TeachStackedForTest => teachDialog != null && teachStacked;
        public void TeachNextForTest() => TeachNext();
        public bool TeachShrinkingForTest => teachShrinking;
        public bool TeachGrowingForTest => teachGrowing;
        public string TeachGrewStepForTest => teachGrewStep;
        public int TeachLinesForTest => teachDialog == null || teachLeader == null ? 0 : teachLeader.Lines;
        public IReadOnlyList<Rect> TeachGapsForTest => teachDialog == null || teachLeader == null ? Array.Empty<Rect>() : teachLeader.Gaps;

        public List<string> PulsingForTest => pulsing.Select(e => e.name ?? "?").ToList();
        public bool TeachPendingForTest => teachPending != null;

        // The pass set, by name: element names, else the first class,
        // else the type.
        public List<string> TeachPassForTest => teachPass.Select(TeachName).ToList();
        public bool TeachPassesForTest(VisualElement control)
        {
            // The walk goes up the parents, so any descendant of a pass element also passes.
            for (var v = control; v != null; v = v.parent)
                if (teachPass.Contains(v)) return true;
            return false;
        }

        static string TeachName(VisualElement element)
        {
            // A nameless element with no classes is named by its type.
            if (!string.IsNullOrEmpty(element.name)) return element.name;
            var first = System.Linq.Enumerable.FirstOrDefault(element.GetClasses());
            return first ?? element.GetType().Name;
        }

        // Opacities between 0 and 1 midway through a shrink, the settled
        // ends exactly 1 and 0 -- the test fixtures' assertions pins.
        public float TeachSmallOpacityForTest => TeachSmallOpacity(false);
        public float? TeachSmallBeforeForTest => teachSmallBefore;
        public float TeachSmallSettledForTest => TeachSmallOpacity(true);
        public void TeachShrinkPoseForTest(float t)
        {
            // Releasing a pose in mid-shrink backdates the shrink start by teachPose times 0.6 (a
            // pose of 0.5 moves it 0.3 earlier); after that t is clamped to 0..1, and -1 marks no
            // pose.
            if (t < 0 && teachPose >= 0 && teachShrinking)
                teachShrinkAt = Time.unscaledTime - teachPose * TeachShrinkSeconds;
            teachPose = t < 0 ? -1 : Mathf.Clamp01(t);
            if (teachShrinking) TeachShrinkStep();
        }

        // The i badge's button: desktop the inline bar's, touch the
        // sheet's; null while it is not shown.
        public Button TeachInfoForTest
        {
            get
            {
                // Touch uses the sheet's badge and desktop the inline bar's; a badge not attached
                // to a panel or not displayed reads as null.
                var b = touchActive ? frCoachInfo : coachInfoButton;
                return b != null && b.panel != null && Displayed(b) ? b : null;
            }
        }

        // A step just began: its lesson is recorded as seen and its card
        // changes. Soldera and the orchard keep their own cards.
        void TeachStepChanged(int stepBefore)
        {
            // These per-step picks reset on every step change, Soldera's and the orchard's included.
            teachLanternPicked = false;
            teachDecorAtStart = null;
            teachChainShown = null;
            if (tutorial.IsSoldera || tutorial.IsOrchard) return;
            var stepId = TeachStepId;
            teachLessonSeen = stepId;
            teachLessonStep = tutorial.Step;
            // The change counts as forward only when the step number rose.
            TeachCardChanged(stepId, tutorial.Step > stepBefore);
        }

        // A second coincident lesson on a step already seen: the card
        // changes to it at the moment it becomes due.
        void TeachLessonChanged()
        {
            var stepId = TeachStepId;
            // An unchanged card id does nothing, so this can run repeatedly without reopening
            // anything.
            if (stepId == teachLessonSeen) return;
            // Unlike TeachStepChanged, an equal step counts as forward, because the lesson changed
            // on the same step.
            bool forward = tutorial.Step >= teachLessonStep;
            teachLessonSeen = stepId;
            teachLessonStep = tutorial.Step;
            TeachCardChanged(stepId, forward);
        }

        // React to a step change. An open tool card just goes; an open
        // big card records its own step as said (going forward) and
        // either says the new step or closes. Otherwise the new step's
        // card waits to open, unless it was said before.
        void TeachCardChanged(string stepId, bool forward)
        {
            if (teachDialog != null && !teachShrinking)
            {
                // A tool card closes whatever the new step is, and the code then falls through to
                // queue the new step's card.
                if (IsToolCard(teachStep)) CloseDialog(teachDialog);
                else
                {
                    // Preview tours record nothing.
                    if (teachStep != null && forward && tutorial != orchardPreviewTutorial)
                        TutorialProgress.MarkSaid(tutorial.Id, TeachKey(teachStep));
                    // An unsaid new card is filled into the open one in place; a card already
                    // said, or no card, closes it.
                    if (stepId != null && !TutorialProgress.Said(tutorial.Id, TeachKey(stepId)))
                        FillTeach(stepId);
                    else CloseDialog(teachDialog);
                    // Nothing is queued, because the open card already carries the step.
                    teachPending = null;
                    Debug.Log($"Tutorial: step {stepId ?? "none"} began while Aunty's big card was open; the card says it.");
                    return;
                }
            }
            // A card that was said before is never queued again.
            bool already = stepId != null && TutorialProgress.Said(tutorial.Id, TeachKey(stepId));
            teachPending = stepId != null && !already ? stepId : null;
            // The hold reason resets so the next hold is logged afresh.
            teachHeldBy = null;
            Debug.Log($"Tutorial: step {stepId ?? "none"} began; its big card "
                + $"{(teachPending != null ? "waits to open" : already ? "was closed before" : "does not exist")}"
                + $" (card {(teachDialog == null ? "closed" : "shrinking")}).");
        }

        // Each tick: open the pending card once nothing holds it back, or
        // log the one condition holding it back, once.
        void TeachOpenPending()
        {
            if (teachPending == null) return;
            // A card queued for a step that has since moved on is dropped, not opened late.
            if (TeachStepId != teachPending)
            {
                Debug.Log($"Tutorial: the big card of {teachPending} no longer waits: the step is {TeachStepId ?? "none"}.");
                teachPending = null;
                return;
            }
            // The first matching hold wins, in this order. The fertilize card also waits 5 s after
            // the sizes card closed: a close at 30 s lets it open from 35 s on.
            var held = DialogOpen       ? "a dialog"
                : winPending            ? "the win"
                : leavingForFirstRun    ? "the way to the first run"
                : !Surfaces.Active(SurfaceScope.Tutorial) ? "the surfaces"
                : !CoachCardCanArrive    ? "the director's cover"
                : tutorial.IsSoldera ? SolderaTeachHeldBy(teachPending)
                : teachPending == "fertilize" && sizesClosedAt >= 0
                    && Time.unscaledTime - sizesClosedAt < 5f
                    ? "the look at Hex Info" : null;
            if (held != null)
            {
                // Each hold reason is logged once, when it first appears.
                if (held != teachHeldBy)
                    Debug.Log($"Tutorial: the big card of {teachPending} waits for {held}"
                        + (DialogOpen ? $" ({dialogs[^1].Box?.name ?? "unnamed"}, {dialogs.Count} open)" : "") + ".");
                teachHeldBy = held;
                return;
            }
            var pending = teachPending;
            // The queue is cleared before opening and restored on refusal; TeachRefused marks that
            // case so it too is logged once.
            teachPending = null;
            // The card grows out of the small one only when a target exists and the small card is
            // more than half visible.
            if (!OpenTeach(pending, grow: TeachTarget().HasValue && TeachSmallOpacity(false) > 0.5f))
            {
                teachPending = pending;
                if (teachHeldBy != TeachRefused) Debug.Log($"Tutorial: the dialog guard refused the big card of {pending}; it waits on.");
                teachHeldBy = TeachRefused;
                return;
            }
            teachHeldBy = null;
        }

        // The tutorial's view is gone (won, restart, space left): nothing
        // may open its waiting card -- it is that scene's, not the next one's.
        void TeachLeft()
        {
            if (teachPending != null)
                Debug.Log($"Tutorial: the big card of {teachPending} no longer waits: the tutorial's view went away.");
            // Nothing here closes an open card; only the queue and the lesson chain are dropped.
            teachPending = null;
            teachHeldBy = null;
            // Back to a tutorial (a restart, the win) is a fresh view: the
            // lesson chain starts over at its first lesson.
            teachLessonSeen = null;
            teachLessonStep = 0;
            // The bonus card's state and the guide hold are released with the rest.
            BonusLeft();
            teachChainShown = null;
            HoldTeachGuide(false);
        }

        // The small bar's i badge: reads the bonus card again while it
        // leads, else the step's card.
        void OpenTeachAgain()
        {
            // The bonus card takes the badge while it leads, but not over another dialog.
            if (BonusLeading && !DialogOpen)
            {
                Feedback.Raise(Feedback.Kind.Selection);
                BonusOpenAgain();
                return;
            }
            var stepId = TeachStepId;
            // A step without a card, or any open dialog, leaves the badge press unanswered.
            if (stepId == null || DialogOpen) return;
            Feedback.Raise(Feedback.Kind.Selection);
            OpenTeach(stepId, again: true);
        }

        // Open Aunty's big card for this step. Returns false if the guard
        // refused.
        // again: one shown again by the small card's i rather than landing
        // on its own.
        bool OpenTeach(string stepId, bool grow = false, bool again = false)
        {
            // Never doubled.
            if (teachDialog != null)
            {
                // An existing card counts as opened, so a queued card stops waiting; the log notes
                // a card that left the dialog list without closing.
                if (!dialogs.Contains(teachDialog))
                    Debug.Log($"Tutorial: the big card of {stepId} does not open: the card of {teachStep ?? "none"} left the dialog list without closing.");
                return true;
            }
            teachAgain = again;

            // The box is the pass-through root: inside it the card is the
            // one rect that takes clicks.
            VisualElement box = teachBox = new PressSieve(TeachPassesAt);
            box.AddToClassList("teach-dialog");
            box.name = "teach-dialog";
            // Presses are watched from the scene's root, in the trickle-down
            // phase.
            if (teachPressRoot != root)
            {
                // The press handler moves only when the root has changed, and it is unregistered
                // from the old root first, so one press is never handled twice.
                teachPressRoot?.UnregisterCallback<PointerDownEvent>(TeachPressed, TrickleDown.TrickleDown);
                root.RegisterCallback<PointerDownEvent>(TeachPressed, TrickleDown.TrickleDown);
                teachPressRoot = root;
            }
            // The lead arrow rides in the box, under the card.
            teachLeader = new TeachLeader();
            box.Add(teachLeader);
            VisualElement card = teachCard = Box(box, "teach-card");
            card.name = "teach-card";
            CoachPaper.Apply(card);
            // Touch stacks the card: the face and the heading sit in a top
            // row inside the words.
            teachStacked = touchActive;
            card.EnableInClassList("teach-stacked", teachStacked);
            VisualElement words, titlePanel;
            // Touch nests a top row, holding the face and the heading, inside the words.
            if (teachStacked)
            {
                words = Box(card, "teach-words");
                var tabTop = Box(words, "teach-top");
                teachPrint = Box(tabTop, "coach-badge", "teach-face", "hidden");
                titlePanel = Box(tabTop, "teach-heading");
            }
            else
            {
                teachPrint = Box(card, "coach-badge", "teach-face", "hidden");
                // On desktop the words panel also holds the title.
                words = titlePanel = Box(card, "teach-words");
            }
            teachWords = words;
            teachPrint.name = "teach-face";
            teachFace = new CoachFace(teachPrint);
            // The pin ignores picking, so it never takes a press meant for the card.
            Box(teachPrint, "coach-pin").pickingMode = PickingMode.Ignore;
            teachFace.ShowSecond(coachFaceSecond);
            VisualElement head = Box(titlePanel, "teach-head");
            Text(head, "Aunty", "coach-name", "w7");
            teachLeaves = new StepLeaves("teach-leaves");
            head.Add(teachLeaves);
            teachTitle = Text(titlePanel, "", "dialog-title", "teach-title", "w7");
            teachTitle.name = "teach-title";
            // A tool card has no scroll body and no height cap, so teachBody stays null for it.
            if (IsToolCard(stepId))
            {
                // A tool card agrees with the inline bar above it: the
                // words alone, whatever height they take.
                teachBody = null;
                teachText = Text(words, "", "dialog-text", "teach-text");
                teachText.style.flexShrink = 0;
                card.style.position = Position.Absolute;
                card.style.maxHeight = StyleKeyword.None;
                card.style.flexShrink = 0;
            }
            else
            {
                // The words scroll in the shared dialog body.
                ScrollView body = teachBody = DialogBody(words);
                body.AddToClassList("teach-body");
                // Touch hides the scroller: the track has no room beside
                // the measure.
                if (touchActive) body.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                teachText = Text(body, "", "dialog-text", "teach-text");
            }
            teachText.name = "teach-text";
            // The size and shot rows are built for every card, hidden; FillTeach's pages decide
            // when they show.
            teachSizes = BuildTeachSizes(words);
            teachShots = BuildTeachShots(words);

            VisualElement actions = Box(words, "teach-actions");
            teachSkip = Btn(actions, "No thanks", TeachSkip, "clear-dialog-button", "teach-skip");
            teachSkip.name = "teach-skip";
            teachNext = Btn(actions, "Next", TeachNext, "clear-dialog-button", "tutorial-start", "teach-next");
            teachNext.name = "teach-next";

            // The card joins the dialog layer like any dialog: Next takes
            // focus and Escape does not close it. Returns false when the
            // guard refuses.
            teachDialog = new Dialog
            {
                Box = box,
                Backdrop = "backdrop-teach",
                Focus = teachNext,
                BlockEscape = true,
                Tick = TeachTick,
                OnClose = TeachClosed
            };
            // The placement state resets here; a placed frame of -1 marks a card that has not been
            // placed yet.
            teachShrinking = false;
            teachOrigin = null;
            teachPlaced = Vector2.zero;
            teachPlacedFrame = -1;
            teachPage = 0;
            // A fresh card reads its first page at full size.
            lessonViewFor = lessonHeldFor = null;
            lessonCoveredSince = -1;
            // The card is filled before OpenDialog, so its content is in place when the layer
            // takes it.
            FillTeach(stepId);
            ApplyCoachFaces();
            // teachOpened stays false unless the dialog layer accepts the card.
            teachOpened = false;
            // Tool cards open in the play scope, the rest in the tutorial's.
            if (!OpenDialog(teachDialog, IsToolCard(stepId)
                ? SurfaceScope.Field : SurfaceScope.Tutorial))
                return false;
            teachOpened = true;
            // The small card's settled opacity is kept from before the grow, so tests can compare
            // it.
            teachSmallBefore = TeachSmallOpacity(true);
            teachGrowing = grow;
            // The lead arrow starts hidden while the card grows, and shown otherwise.
            teachLeadShown = grow ? 0 : 1;
            if (grow)
            {
                // It grows out of the small card: invisible at first, the
                // small card fully shown, the grow step ticking each frame.
                teachGrowAt = -1;
                teachGrowAsked = Time.unscaledTime;
                teachGrewStep = stepId;
                card.style.opacity = 0;
                TeachSmallShown(1);
                // Any earlier tween is paused before a per-frame grow step is scheduled on the
                // card.
                teachTween?.Pause();
                teachTween = card.schedule.Execute(TeachGrowStep).Every(0);
            }
            else
            {
                TeachSmallShown(0);
                Debug.Log($"Tutorial: Aunty's big card at {stepId} is open and takes Next.");
            }
            // As the first dialog, the card clears the layer's scrim.
            if (dialogs.Count > 0 && dialogs[0] == teachDialog)
                dialogLayer.style.backgroundColor = Color.clear;
            PlaceTeach();
            var ups = new List<VisualElement>();
            // The step's targets pulse unless the coach is hidden.
            bool up = !coachHidden && TeachUpTargets(ups);
            SetPulses(coachHidden ? new List<VisualElement>() : ups);
            PlacePouchOutline(up);
            HoldTeachGuide(true);
            PlaceTeachLeader();
            return true;
        }

        // The five size pictures of the size step's card, numbered 1 to 5,
        // hidden until the page shows them.
        VisualElement BuildTeachSizes(VisualElement words)
        {
            // The whole row ignores picking, so the pictures never take presses.
            VisualElement row = Box(words, "teach-sizes", "hidden");
            row.name = "teach-sizes";
            row.pickingMode = PickingMode.Ignore;
            for (int k = 1; k <= 5; k++)
            {
                VisualElement cell = Box(row, "teach-size");
                cell.pickingMode = PickingMode.Ignore;
                VisualElement art = Box(cell, "teach-size-picture");
                art.pickingMode = PickingMode.Ignore;
                // The pictures load from Resources/UI/TeachArt.
                string resource = "UI/TeachArt/ilima-size-" + k.ToString(CultureInfo.InvariantCulture);
                var tex = Resources.Load<Texture2D>(resource);
                // A missing picture is logged, but its cell and number are still built.
                if (tex != null) art.style.backgroundImage = new StyleBackground(tex);
                else Debug.LogError($"Tutorial: Resources/{resource}.png is missing.");
                Text(cell, k.ToString(CultureInfo.InvariantCulture), "teach-size-number", "w7").pickingMode = PickingMode.Ignore;
            }
            return row;
        }
    }
}
