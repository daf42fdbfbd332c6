/*
 * Builds the tutorial guide card twice: once for the rail (desktop) layout and once as the phone
 * bar. It also wires their pointer handling, keeps track of which yard goal is marked on the map,
 * and exposes read-only probes for play-mode tests. A goal tap goes through MarkGoal to
 * SetMarkedGoal, which stores markedGoal, passes it to bootstrap.MarkGoal and raises dirty.
 * DefaultGoalMark picks a goal when the player has not tapped one. Each test probe reads the phone
 * element when touchActive is set and the rail element otherwise. Every custom tap follows the
 * same pattern: a press sets a flag, a release inside the element's worldBound acts, and a cancel
 * or leave clears the flag.
 */
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// Step leaves' count, step and won, for play mode tests.
        /// The bar read is the phone one on a phone frame.
        public (int Count, int Step, bool Won)? CoachLeavesForTest
        {
            get
            {
                // Whichever StepLeaves is picked may be null, and then the probe returns null
                // rather than a tuple of zeros.
                var leaves = touchActive ? frCoachLeaves : coachLeaves;
                return leaves == null ? null : (leaves.Count, leaves.Step, leaves.Won);
            }
        }

        public Button AllSeedsForTest => allSeeds;
        /// <summary>
        /// An index at or past the end of pouchCards yields null; otherwise it returns the first
        /// item of the stored pair, the card's button.
        /// </summary>
        public Button PouchCardForTest(int index) =>
            index < pouchCards.Count ? pouchCards[index].Item1 : null;

        public Tutorial TutorialNow => tutorial;

        /// The win music is ready for this tutorial, or there is no player.
        bool WinMusicDone()
        {
            var jukebox = MusicPlayer.Current;
            // With no MusicPlayer.Current the music counts as done, so nothing waits on it. With a
            // player, the answer comes from the current tutorial's Id, so tutorial must be set at
            // that point.
            return jukebox == null || jukebox.WinMusicReady(tutorial.Id);
        }

        /// The selected caption, or null while it is hidden.
        public string CoachSelectedForTest
        {
            get
            {
                var box = coachSelected;
                // "Hidden" here means the "hidden" class is on the label, not its resolved style;
                // a visible caption may still return an empty string.
                return box == null || box.ClassListContains("hidden") ? null : box.text;
            }
        }

        /// The card's prompt words.
        public string CoachDoForTest => coachDo;

        /// The seed bar's fill and its caption. -1 when the bar is missing or hidden.
        public float SeedBarForTest
        {
            get
            {
                // The -1 keeps a missing or hidden bar apart from a shown bar whose fill is 0.
                var bar = touchActive ? frCoachSeeds : coachSeeds;
                return bar == null || bar.ClassListContains("hidden") ? -1 : bar.Fraction;
            }
        }
        public string SeedBarCaptionForTest
        {
            get
            {
                var bar = touchActive ? frCoachSeeds : coachSeeds;
                // Unlike the fill probe, the caption is read even while the bar is hidden; it is
                // null only when the bar itself is null.
                return bar?.Caption;
            }
        }

        /// The outline around the pouch — null when it is detached or not displayed.
        public VisualElement PouchOutlineForTest =>
            pouchOutline?.parent == null || pouchOutline.resolvedStyle.display != DisplayStyle.Flex
                ? null
                : pouchOutline;

        /// The goal rows on this frame: the rail card's, or the phone card's strip.
        public VisualElement GoalRowForTest(TutorialGuide.YardGoal goal) =>
            RowsNow().FirstOrDefault(row => row.Goal == goal)?.Element;
        public string GoalRowTextForTest(TutorialGuide.YardGoal goal)
        {
            var row = RowsNow().FirstOrDefault(row => row.Goal == goal);
            // Words and count are joined by one space, e.g. words "Clear weeds" and count "2/5"
            // give "Clear weeds 2/5".
            return row == null ? null : row.Words.text + " " + row.Count.text;
        }
        /// <summary>
        /// The comparison with true makes a missing row read as not ticked instead of throwing.
        /// </summary>
        public bool GoalTickedForTest(TutorialGuide.YardGoal goal) =>
            RowsNow().FirstOrDefault(r => r.Goal == goal)?.Element.ClassListContains("goal-row-met") == true;
        /// The goal marked on the map, or null.
        public TutorialGuide.YardGoal? MarkedGoalForTest => markedGoal;

        /// <summary>
        /// Neither list holds a Soldera row, since the Soldera rows are kept in their own fields; these
        /// goal probes therefore never find them.
        /// </summary>
        List<GoalRow> RowsNow() => touchActive ? frGoalRows : goalRows;

        /// The 'Soldera' row's words — null while the row or its strip is hidden, or the
        /// Frame 5 phone card is collapsed.
        public string SolderaGoalTextForTest
        {
            get
            {
                // A row with no parent also reads as hidden, because `?.` gives null and `!=
                // false` is then true. On Frame 5 phone layouts, a bar carrying "stack-collapsed"
                // also yields null.
                var soldera = touchActive ? frSolderaRow : solderaRow;
                return soldera == null || soldera.Element.ClassListContains("hidden")
                    || soldera.Element.parent?.ClassListContains("hidden") != false
                    || (Frame5 && touchActive && frCoach?.ClassListContains("stack-collapsed") == true)
                    ? null
                    : soldera.Words.text + " " + soldera.Count.text;
            }
        }

        void BuildCoachCard(VisualElement parent)
        {
            // The card starts hidden. Children are added in the order they are built, so the order
            // of the calls below is the card's top-to-bottom layout.
            coachCard = Box(parent, "coach-card", "glass", "hidden");
            coachCard.name = "coach-card";
            CoachPaper.Apply(coachCard);
            var coachTop = Box(coachCard, "coach-top"); // badge on the left, heading on the right
            coachBadge = Box(coachTop, "coach-badge");
            coachBadge.name = "coach-badge";
            var bubble = VectorIcon.Bubble(22);
            bubble.Stroke = CoachPaper.Ink;   // pinned ink on her paper
            coachBubble = bubble;
            coachBadge.Add(coachBubble);
            // The face is added to the badge after the bubble, so it draws over it. The pin
            // ignores picking, so presses on it fall through to the badge and card.
            coachFace = new CoachFace(coachBadge);
            Box(coachBadge, "coach-pin").pickingMode = PickingMode.Ignore;
            coachSoft = new SoftShow(coachCard);  // fades, then folds
            // The click hook must come after coachCard is assigned, because its handlers read the
            // field.
            HookCoachCardClick();
            var coachHeading = Box(coachTop, "coach-heading");
            var coachNameRow = Box(coachHeading, "coach-name-row");   // name, leaves, step, info, menu
            Text(coachNameRow, "Aunty", "coach-name", "w7");
            // The step journey: a leaf per step.
            coachLeaves = new StepLeaves("coach-leaves");
            coachNameRow.Add(coachLeaves);
            coachStep = Text(coachNameRow, "", "coach-step", "coach-step-words", "w7");
            coachInfoButton = BuildCoachInfo(coachNameRow);
            // The button's action is OpenCoachMenu, which does nothing while there is no tutorial.
            coachMenuButton = Btn(coachNameRow, "", OpenCoachMenu, "coach-menu-button");
            coachMenuButton.name = "coach-menu";
            var coachMenuIcon = VectorIcon.Menu(16);
            // The token is cleared before the fixed ink is set, which the phone chips and restart
            // glyph do the same way.
            coachMenuIcon.StrokeToken = null; coachMenuIcon.Stroke = CoachPaper.Ink;
            coachMenuButton.Add(coachMenuIcon);
            coachMenuButton.tooltip = "Tutorial: hide tips, restart, leave";
            coachLine = Text(coachHeading, "", "coach-line", "w7");
            // The tip and the selected caption both start hidden; CoachSelectedForTest treats the
            // "hidden" class as "no caption".
            coachTip = Text(coachCard, "", "coach-do", "w8", "hidden");
            coachTip.name = "tutorial-do";
            coachSelected = Text(coachCard, "", "coach-selected", "w7", "hidden");
            coachSelected.name = "tutorial-selected";
            // The seed bar.
            coachSeeds = new SeedBar("coach-seeds");
            coachCard.Add(coachSeeds);
            // The goal card: a row per yard goal, each marks its hexes on the map.
            goalCard = Box(coachCard, "goal-card", "hidden");
            goalCard.name = "goal-card";
            // Each lambda captures the foreach variable. C# gives each iteration its own copy, so
            // every row marks its own goal.
            foreach (var goal in TutorialGuide.YardGoals)
            {
                var row = new GoalRow(goal, Btn(goalCard, "", () => MarkGoal(goal), "goal-row"), "goal");
                row.Element.tooltip = "Mark the yard hexes that still need this · click again: clear";
                goalRows.Add(row);
            }
            // The Soldera row reuses YardGoal.Hexes as its key. It is a plain Box, so it cannot be
            // clicked. It starts hidden and is kept out of goalRows.
            solderaRow = new GoalRow(TutorialGuide.YardGoal.Hexes,
                Box(goalCard, "goal-row", "hidden"), "goal-soldera");
        }

        void MarkGoal(TutorialGuide.YardGoal goal)
        {
            // Once the tutorial is won, any tap just clears the mark, without feedback and without
            // recording a tapped goal.
            if (tutorial?.Won == true) { SetMarkedGoal(null); return; }   // won: nothing to mark
            Feedback.Raise(Feedback.Kind.ToolChanged);
            // Recording the tap makes DefaultGoalMark leave the map alone until this goal is met.
            goalTapped = goal;
            // Tapping the marked goal again clears the mark. goalTapped still holds that goal, so
            // the card's default pick stays off until the goal is met. Example: Invasive is
            // marked, the player taps Invasive, the mark goes to null, and DefaultGoalMark returns
            // early on every call until Invasive is met.
            SetMarkedGoal(markedGoal == goal ? null : goal);
        }

        /// The card's own pick: with no tap of hers this step, the first yard goal not met is
        /// marked (her tap wins until its goal is met).
        void DefaultGoalMark(GameText.TutorialSituation now)
        {
            // Only the backyard tutorial on its "yard" step picks a default; on any other step
            // markedGoal is left as it is.
            if (!tutorial.IsBackyard || tutorial.StepId != "yard") return;
            // `is { } tapped` unwraps the nullable. A tapped goal that is now met is forgotten,
            // which hands the choice back to the card.
            if (goalTapped is { } tapped && now.Yard.Met(tapped)) goalTapped = null;
            if (goalTapped != null) return;
            // With the pouch empty, the invasive goal is skipped.
            bool pouchEmpty = TutorialGuide.EmptyPouchSeeds(tutorial,
                controller.ConfirmedWorld ?? controller.World, bootstrap.Site, controller.Catalog) != null;
            TutorialGuide.YardGoal? next = null;
            // The first unmet goal in DefaultGoalOrder wins. If every goal is met, next stays null
            // and the mark is cleared. Example: if the first goal is met and the second is
            // Invasive while the pouch is empty, the third goal is marked.
            foreach (var goal in DefaultGoalOrder)
            {
                if (now.Yard.Met(goal)) continue;
                if (pouchEmpty && goal == TutorialGuide.YardGoal.Invasive) continue;
                next = goal;
                break;
            }
            // SetMarkedGoal is called only on a change, so repeated calls with the same situation
            // do not re-send the mark or raise dirty again.
            if (next != markedGoal) SetMarkedGoal(next);
        }

        void SetMarkedGoal(TutorialGuide.YardGoal? goal)
        {
            // The field is stored before the map is told, so the dirty refresh that follows sees
            // the new value.
            markedGoal = goal;
            bootstrap.MarkGoal(goal);   // null clears
            dirty = true;
        }

        /// Her menu: hide or show the tips, restart (rail frames), or leave the tutorial.
        /// Each choice closes the dialog first.
        void OpenCoachMenu()
        {
            // Without a tutorial there is nothing to name in the header, so no dialog opens.
            if (tutorial == null) return;
            // The box is created without a parent and is handed to OpenDialog at the end.
            var box = Box(null, "help-dialog", "glass", "coach-menu-dialog");
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help", Parent = "coach" };
            // The title is chosen Soldera first, then Orchard, then backyard. The Orchard title
            // upper-cases its word with the invariant culture.
            DialogHeader(box, dialog, tutorial.IsSoldera ? "SOLDERA TUTORIAL"
                : tutorial.IsOrchard ? $"{"Hoʻohui".ToUpperInvariant()} TUTORIAL"
                : "BACKYARD TUTORIAL", $"Step {tutorial.Step} of {tutorial.StepCount}").AddToClassList("coach-close");
            var actions = Box(box, "coach-menu-actions");
            // The label reflects coachHidden at the moment the menu opens. The action closes the
            // dialog first, then flips the flag and raises dirty.
            dialog.Focus = Btn(actions, coachHidden ? "Show tips" : "Hide tips",
                () => { CloseDialog(dialog); coachHidden = !coachHidden; dirty = true; },
                "clear-dialog-button", "coach-hide");
            if (!touchActive)   // phone frames restart from their own button
                RestartRow(Btn(actions, "Restart tutorial",
                    () => { CloseDialog(dialog); AskRestartTutorial(); },
                    "clear-dialog-button", "coach-menu-restart"));
            // If BrandClicked has no subscriber, the dialog still closes but nothing else happens.
            Btn(actions, "Leave tutorial", () => { CloseDialog(dialog); BrandClicked?.Invoke(); },
                "clear-dialog-button", "coach-leave", "tutorial-travel");
            OpenDialog(dialog, SurfaceScope.Tutorial);
        }

        // A ceremony stands over her card: a dialog, a win waiting to open, or the win's sweep.
        bool CeremonyOpen(IPointerEvent e) => DialogOpen || winPending || winSweep == WinSweep.Running;

        /// A primary press and release inside her card, with no ceremony open: the click
        /// sounds when the tap was her 'i''s (`CoachCardPressed`).
        void HookCoachCardClick()
        {
            // A press is recorded only for the left button while no ceremony is open. Any other
            // press clears the flag.
            coachCard.RegisterCallback<PointerDownEvent>(e =>
                coachCardPressed = e.button == (int)MouseButton.LeftMouse && !CeremonyOpen(e));
            coachCard.RegisterCallback<PointerUpEvent>(e =>
            {
                // Only a release that follows a recorded press counts. The flag is cleared before
                // the remaining checks, so one press gives at most one action.
                if (!coachCardPressed) return;
                coachCardPressed = false;
                if (e.button != (int)MouseButton.LeftMouse || CeremonyOpen(e)) return;
                // A release outside the card's bounds cancels the tap. The click sounds only when
                // CoachCardPressed reports that it took the tap.
                if (coachCard.worldBound.Contains(e.position))
                    if (CoachCardPressed())
                        UiClicks.Pressed(coachCard);   // the tap registered
            });
            coachCard.RegisterCallback<PointerCancelEvent>(_ => coachCardPressed = false);
            // Only a leave whose target is the card itself drops the press; leave events targeted
            // at children are ignored.
            coachCard.RegisterCallback<PointerLeaveEvent>(e =>
            { if (e.target == coachCard) coachCardPressed = false; });
        }

        /// The phone bar's menu chip: opens her menu on a release inside it.
        /// Trickle down + stop: the chip's events never reach the bar behind it.
        Button BuildChipMenu(VisualElement steps)
        {
            // The Btn action is empty; the menu is opened from the pointer-up handler below
            // instead.
            var menu = Btn(steps, "", () => { }, "fr-coach-menu", "on-parent");
            menu.name = "frame-coach-menu";
            var icon = VectorIcon.Menu(SolderaApproachMeters);
            icon.StrokeToken = null; icon.Stroke = CoachPaper.Ink;
            // The icon ignores picking, so presses land on the chip and the bounds check uses the
            // chip's rectangle.
            icon.pickingMode = PickingMode.Ignore;
            menu.Add(icon);
            menu.tooltip = "Tutorial: hide tips, restart, leave";
            // The menu on RELEASE, inside the chip: see HookCoachCardClick.
            var pressed = false;
            menu.RegisterCallback<PointerDownEvent>(e => { pressed = true; e.StopPropagation(); }, TrickleDown.TrickleDown);
            menu.RegisterCallback<PointerUpEvent>(e =>
            {
                e.StopPropagation();
                if (!pressed) return;
                pressed = false;
                // A release that drifted off the chip cancels, as on the rail card.
                if (!menu.worldBound.Contains(e.position)) return;
                Feedback.Raise(Feedback.Kind.ToolChanged);
                OpenCoachMenu();
                UiClicks.Pressed(menu);   // the tap registered
            }, TrickleDown.TrickleDown);
            // Stopping the click as well keeps the bar's own Btn action, and its CoachCardPressed
            // call, from running on a chip tap.
            menu.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.TrickleDown);
            return menu;
        }

        /// <summary>
        /// The chip shows only while a tutorial runs and no open dialog carries
        /// "tutorial-win-dialog". Before the phone bar is built, frCoachMenu is null and the call
        /// does nothing.
        /// </summary>
        void ShowChipMenu() { if (frCoachMenu != null) Show(frCoachMenu, tutorial != null && !dialogs.Exists(d => d.Box.ClassListContains("tutorial-win-dialog"))); }   // not over a win card

        /// Her bar on a phone frame: portrait, name, step leaves and count, her 'i' and menu
        /// chips, her step's words, tip and seed bar, the goal strip and the fold chevron.
        /// Frame 5 adds the shared title bar.
        void BuildPhoneCoach()
        {
            // The bar is built at most once, and only after phoneRoot exists; later calls return
            // at once.
            if (frCoach != null || phoneRoot == null) return;
            // A tap on the bar sounds only when it was really the 'i''s (`CoachCardPressed`).
            frCoach = Btn(phoneRoot, "", () =>
            {
                // The bar's click raises feedback only when CoachCardPressed says the tap was
                // taken.
                if (CoachCardPressed()) Feedback.Raise(Feedback.Kind.ToolChanged);
            }, "fr-popup", "fr-coach", "hidden");
            frCoach.name = "frame-coach";
            // When frInfo is a sibling under phoneRoot, the bar is placed behind it, so frInfo
            // draws on top.
            if (frInfo?.parent == phoneRoot) frCoach.PlaceBehind(frInfo);
            frCoachSoft = new SoftShow(frCoach);   // fades, then folds
            CoachPaper.Apply(frCoach);
            // Frame 5 wraps the bar's rows in a head box of their own.
            var frCoachBody = Frame5 ? Box(frCoach, "fr5-coach-head") : frCoach;
            var frCoachSide = Box(frCoachBody, "fr-coach-side");
            // The portrait cell, hidden until it is shown.
            frCoachFaceCell = Box(frCoachSide, "fr-coach-portrait", "hidden");
            var frCoachCharacter = Box(frCoachFaceCell, "fr-coach-face");
            frCoachFace = new CoachFace(frCoachCharacter);
            Box(frCoachCharacter, "coach-pin").pickingMode = PickingMode.Ignore;
            // The new face takes the current second-face state before ApplyCoachFaces runs, so
            // both faces start in step.
            frCoachFace.ShowSecond(coachFaceSecond);
            ApplyCoachFaces();
            var frCoachWordsCol = frCoachWords = Box(frCoachBody, "fr-coach-words");
            frCoachWordsWidth = new CoachWordsWidth();
            frCoachWordsCol.Add(frCoachWordsWidth);
            // Her name, step leaves, step count and her two chips ('i', menu).
            var frCoachWordsSteps = Box(frCoachWordsCol, "fr-coach-steps");
            Text(frCoachWordsSteps, "Aunty", "fr-coach-name", "w7");
            frCoachLeaves = new StepLeaves("frame-coach-leaves");
            frCoachWordsSteps.Add(frCoachLeaves);
            frCoachCount = Text(frCoachWordsSteps, "", "fr-coach-count", "w5", "tabular", "hidden");
            frCoachCount.name = "frame-coach-steps-count";
            frCoachInfo = BuildChipInfo(frCoachWordsSteps);
            frCoachMenu = BuildChipMenu(frCoachWordsSteps);
            frCoachStep = Text(frCoachWordsCol, "", "coach-step-words", "w8");
            frCoachStep.name = "frame-coach-step";
            frCoachLine = Text(frCoachWordsCol, "", "fr-coach-line", "w7");
            frCoachTip = Text(frCoachWordsCol, "", "fr-coach-tip", "w8", "hidden");
            frCoachTip.name = "frame-coach-tip";
            frCoachSeeds = new SeedBar("frame-coach-seeds");
            frCoachWordsCol.Add(frCoachSeeds);
            // On Frame 5 the strip is a ScrollView directly under the bar, not in the words
            // column. On other frames `frGoal as ScrollView` is null, so the drag test below is
            // skipped.
            frGoal = Frame5                             // the goal strip
                ? Scroll(frCoach, "fr-goal", "fr5-scroll-body", "hidden")   // Frame 5: the shared scroll body
                : Box(frCoachWordsCol, "fr-goal", "hidden");
            frGoal.name = "frame-goal";
            // Scroll-aware tap: a press that finishes after the strip moved is a drag, not a
            // tap. The strip stops its own pointer events from reaching what lies behind it.
            VisualElement goalPressed = null;
            var goalPressedAt = Vector2.zero;
            // Trickle-down runs on the strip before it reaches a row, so a stale press is cleared
            // before the row records the new one.
            frGoal.RegisterCallback<PointerDownEvent>(_ => goalPressed = null, TrickleDown.TrickleDown);   // before the rows set it
            frGoal.RegisterCallback<PointerDownEvent>(e =>
            {
                e.StopPropagation();
            }, TrickleDown.NoTrickleDown);
            // This bubble-phase handler runs after the row's trickle-down handler, so it clears
            // the press only once the row has had its turn.
            frGoal.RegisterCallback<PointerUpEvent>(e => { goalPressed = null; e.StopPropagation(); });
            frGoal.RegisterCallback<PointerCancelEvent>(_ => goalPressed = null);
            frGoal.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            foreach (var goal in TutorialGuide.YardGoals)
            {
                var element = Box(frGoal, "goal-row", "fr-goal-row", "pickable");
                element.RegisterCallback<PointerDownEvent>(e =>
                {
                    goalPressed = element;
                    var strip = frGoal as ScrollView;
                    // The scroll offset is remembered at press time; it is zero when the strip is
                    // not a ScrollView.
                    goalPressedAt = strip != null ? strip.scrollOffset : Vector2.zero;
                    e.StopPropagation();   // also remembers where the strip already was
                }, TrickleDown.TrickleDown);
                element.RegisterCallback<PointerUpEvent>(e =>
                {
                    e.StopPropagation();
                    // A release over a different row than the one pressed does nothing.
                    if (!ReferenceEquals(goalPressed, element)) return;
                    goalPressed = null;
                    var strip = frGoal as ScrollView;
                    // A move of more than 1 pixel counts as a drag. Example: pressed at offset
                    // (0,0) and released at (0,3), the distance is 3, so no goal is marked.
                    if (strip != null && Vector2.Distance(strip.scrollOffset, goalPressedAt) > 1f) return;
                    if (!element.worldBound.Contains(e.position)) return;
                    MarkGoal(goal);
                    UiClicks.Pressed(element);
                }, TrickleDown.TrickleDown);
                element.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.TrickleDown);
                frGoalRows.Add(new GoalRow(goal, element, "frame-goal"));
            }
            frSolderaRow = new GoalRow(TutorialGuide.YardGoal.Hexes,
                Box(frGoal, "goal-row", "fr-goal-row", "hidden"), "frame-goal-soldera");
            // One line only: on Frame 5 a row's words shrink to fit rather than wrap.
            if (Frame5) foreach (var row in frGoalRows.Append(frSolderaRow)) TextFit.Shrink(row.Words, FrameRadius);
            // The fold Btn has an empty action; folding happens in the pointer-up handler below.
            frCoachFold = Btn(frCoachSide, "", () => { }, "fr-coach-fold");
            frCoachFold.name = "frame-coach-fold";
            // Up when unfolded (tap collapses), down when folded (tap opens).
            frCoachFoldUp = VectorIcon.Chevron(SolderaApproachMeters, up: true);
            frCoachFoldDown = VectorIcon.Chevron(SolderaApproachMeters, up: false);
            foreach (var chevron in new VisualElement[] { frCoachFoldUp, frCoachFoldDown })
            {
                chevron.pickingMode = PickingMode.Ignore;
                if (chevron is VectorIcon v) v.Stroke = CoachPaper.Ink;   // pinned ink on her paper
                frCoachFold.Add(chevron);
            }
            // Fold on the chevron's own release, inside it.
            frCoachFold.RegisterCallback<PointerDownEvent>(e =>
            { coachFoldPressed = true; e.StopPropagation(); }, TrickleDown.TrickleDown);
            frCoachFold.RegisterCallback<PointerUpEvent>(e =>
            {
                e.StopPropagation();
                if (!coachFoldPressed) return;
                coachFoldPressed = false;
                // Only a release inside the chevron's bounds toggles the fold.
                if (frCoachFold.worldBound.Contains(e.position)) ToggleCoachFold();
            }, TrickleDown.TrickleDown);
            frCoachFold.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.TrickleDown);
            if (Frame5)   // the shared panel skin: Tutorial head, fold arrow in its corner
            {
                // The Frame 5 title bar gets ToggleCoachFold as its own callback, so it folds the
                // bar as well.
                fr5CoachBar = TitleBar5(frCoach, "frame-coach-bar", "Tutorial", ToggleCoachFold);
                fr5CoachBar.AddToClassList("hidden");
                fr5CoachBar.AddToClassList("fr5-coach-bar");
                fr5CoachBar.AddToClassList("on-parent");
                fr5CoachTitle = fr5CoachBar.Q<Label>(null, "fr5-box-title");
                fr5CoachArrow = Frame5ArrowOfForTest(fr5CoachBar);
                // Her step count in the title bar, behind the arrow.
                fr5CoachCount = Text(fr5CoachBar, "", "fr5-coach-count", "w5", "tabular", "hidden");
                fr5CoachCount.name = "frame-coach-count";
                fr5CoachCount.pickingMode = PickingMode.Ignore;
                // The count is put behind the arrow in the child order; it ignores picking, so
                // taps reach the bar.
                fr5CoachCount.PlaceBehind(fr5CoachArrow);
                frCoach.AddToClassList(CornerClass);
            }
            // The restart button is built after the title bar. Its glyph is re-inked only on Frame
            // 5, and only if a VectorIcon is found inside it.
            BuildPhoneRestart();
            // The restart button's glyph in her pinned ink.
            if (Frame5 && frCoachRestart != null)
            {
                var glyph = frCoachRestart.Q<VectorIcon>();
                if (glyph != null) { glyph.StrokeToken = null; glyph.Stroke = CoachPaper.Ink; }
            }
            // Fonts are applied last, so every child built above receives them.
            UiFonts.Apply(frCoach);
        }

        /// <summary>
        /// Any one of the four conditions folds the card, so the player's own choice cannot unfold
        /// it while a Frame 5 block is busy, the menu has a box, or the gesture intro folds panels.
        /// </summary>
        public bool CoachFolded => Frame5BlockBusy || MenuHasBox || GestureIntroFoldsPanels || CoachFoldChosen;

        /// Her own fold choice; without one the card folds from the goal step on (not for Soldera).
        bool CoachFoldChosen =>
            coachFoldChoice ?? (tutorial != null && !tutorial.IsSoldera && tutorial.Step >= tutorial.GoalStep);
    }
}
