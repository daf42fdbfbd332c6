/*
 * Drives the tutorial coach panel in the site HUD. RefreshCoach picks the active tutorial, clears
 * per-lesson state when coaching stops or a lesson restarts, and does step-change and win
 * bookkeeping. It then fills both the main coach card and the optional frCoach layout with step
 * text, guidance, counts, countdowns and goal rows. Situation, SolderaSituationNow and the orchard
 * helpers compute the per-lesson situation first, and the line and task texts are chosen from it,
 * so they must run before the texts are built. GrowEstimate, FirstSeedEstimate and
 * PlacePouchOutline supply countdowns and the pouch halo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.Tutorials;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        /// <summary>
        /// Rebuilds the whole coach panel from the current tutorial. The order matters: restart and
        /// step-change handling come before the watchers and RecordTutorialProgress, and the win
        /// check comes before any text is built from the step.
        /// </summary>
        private void RefreshCoach(SiteViewModel view)
        {
            // leavingForFirstRun stays set, keeping the coach hidden, until site mode ends or the
            // director has stopped traveling for more than 2 seconds of unscaled time after
            // leavingForFirstRunAt.
            if (!SiteMode || (leavingForFirstRun && bootstrap.Director is { Traveling: false } && Time.unscaledTime - leavingForFirstRunAt > 2f))
            {
                leavingForFirstRun = false;
            }
            bool hadTutorial = tutorial != null;
            // An orchard preview tutorial takes precedence over the controller's tutorial, and no
            // tutorial is used outside site mode or while leaving for the first run.
            tutorial = SiteMode && !leavingForFirstRun ? (orchardPreviewTutorial ?? controller.Tutorial) : null;
            // The skills entries are rebuilt only when coaching starts or stops, not on every
            // refresh.
            if ((tutorial != null) != hadTutorial)
            {
                RefreshSkillsEntries();
            }
            Surfaces.SetTutorial(tutorial != null);
            TutorialTimeOfDay();
            bool coaching = tutorial != null;
            Show(tutorialNext, coaching && !tutorial.Won);
            Show(tutorialFinish, coaching && !tutorial.Won);
            coachSoft.Set(coaching, CoachCardCanArrive);
            string takeMeThere = coaching && !tutorial.Won ? "Back to this step's hexes" : null;
            // The tooltip is written only when it differs, so an unchanged value causes no element
            // update.
            if (coachCard.tooltip != takeMeThere) coachCard.tooltip = takeMeThere;
            Show(missionCard, SiteMode && !coaching);
            // While coaching, the goal card appears from GoalStep on. Otherwise it stays up only
            // while coachSoft is leaving and it was not already hidden, so it goes away with the
            // coach.
            Show(goalCard, coaching ? tutorial.Step >= tutorial.GoalStep : coachSoft.Leaving && !goalCard.ClassListContains("hidden"));
            if (touchActive) BuildPhoneCoach();
            ShowChipMenu();
            if (coaching) frMissionSeen = int.MaxValue;
            // Leaving coaching resets every per-lesson tracker so the next lesson starts clean.
            // The refill counters go back to -1, so the first reading after re-entry only records
            // a baseline and says nothing.
            if (!coaching)
            {
                if (!ToolCardOpen)
                {
                    ClearPulses();
                    PlacePouchOutline(false);
                }
                goalTapped = null;
                if (markedGoal != null) SetMarkedGoal(null);
                frCoachSoft?.Set(false, true);
                coachFaceLine = null;
                coachStepSeen = 0;
                coachStepRecorded = 0;
                coachIdRecorded = null;
                coachWonRecorded = false;
                EndAside();
                orchardTopUpsSeen = coachWoodRefillsSeen = coachRefillsSeen = -1;
                orchardAckSentStep = -1;
                markedOrchardZone = null;
                koloheHexSeen = null;
                playerPlantsKnown = otherSeedsKnown = false;
                watchStep = 0; ackSent = winShown = winPending = false;
                ResetWinSweep();
                ResetFieldOpening();
                ClearNames();
                TeachLeft();
                ClearRestartNoticeOnLeave();
                return;
            }
            // While a restart is pending, the panel is left exactly as it was.
            if (RestartWaiting(tutorial))
            {
                return;
            }
            // Seeing step 1 after a later step means the lesson restarted, so the saved run and
            // run-scoped markers are dropped. coachStepSeen is not reset here, so the step-change
            // block below still fires for step 1.
            if (tutorial.Step == 1 && coachStepSeen > 1)
            {
                EndAside();
                GestureIntroLeft();
                coachStepRecorded = 0;
                coachIdRecorded = null;
                coachWonRecorded = false;
                TutorialProgress.ForgetRun(tutorial.Id);
                orchardAckSentStep = orchardTopUpsSeen = -1;
                markedOrchardZone = null;
                playerPlants.Clear();
                ClearNames();
                ClearRestartTimeoutNotice();
            }
            if (tutorial.Step != coachStepSeen)
            {
                string settingId = tutorial.Id;
                // The win screen is queued when the win was reached from a mid-lesson step
                // (coachStepSeen from 1 to StepCount-1) or the saved state is not Done yet. For
                // example, with StepCount 8, moving from step 5 to won queues it. Entering an
                // already Done, already won lesson fresh (coachStepSeen 0) does not.
                if (tutorial.Won && (coachStepSeen > 0 && coachStepSeen < tutorial.StepCount || TutorialProgress.State(settingId) != TutorialState.Done))
                    { winPending = true; ResetWinSweep(); }
                // fieldOpenOnEntry is decided only on the first sight of a lesson.
                if (coachStepSeen == 0) fieldOpenOnEntry = tutorial.Won && !winPending;
                int prevStep = coachStepSeen;
                coachStepSeen = tutorial.Step;
                // Each new step clears the per-step state: the orchard acknowledgement, fold
                // choice, tapped goal and any open aside. It also stamps coachStepAt for timing.
                orchardAckSentStep = -1;
                coachStepAt = Time.unscaledTime;
                coachRepeated = coachHidden = false;
                coachFoldChoice = null;
                goalTapped = null;
                if (Frame5 && !CoachFoldChosen) fr5HexOpen = false;
                stepLineSince = null;
                if (coachExtraShown) EndAside();
                TeachStepChanged(prevStep);
                if (tutorial.StepId == "area")
                {
                    controller.KeepTutorialSelection();
                }
            }
            // Refill lines are spoken only when the count rises above a known baseline; a baseline
            // of -1 suppresses speech on the first reading.
            if (coachRefillsSeen >= 0 && tutorial.Refills > coachRefillsSeen)
                Say("Here, I found more of those seeds in my shed!");
            coachRefillsSeen = tutorial.Refills;
            if (coachWoodRefillsSeen >= 0 && tutorial.WoodRefills > coachWoodRefillsSeen)
                Say("Here's some wood from my car.");
            coachWoodRefillsSeen = tutorial.WoodRefills;
            WatchPlayerPlants();
            WatchOtherSeeds();
            WatchShade();
            WatchKolohe();
            RecordTutorialProgress(tutorial);
            // A win waits until no dialog is open in front of it.
            if (winPending && !DialogOpen && Surfaces.Active(SurfaceScope.Tutorial) && WinMusicDone() && WinSweepDone())
            {
                // winShown is set before the screen opens, so the win is not opened a second time
                // on later refreshes.
                winPending = false;
                winShown = true;
                OpenThenNowAtWin(OpenTutorialWin);
            }
            // A win that needs no win screen still counts as shown.
            if (tutorial.Won && !winPending) winShown = true;
            TeachOpenPending();
            BonusRefresh();
            // The seed hex is looked up only on the "collect" step and is also kept in
            // teachSeedHex.
            string seedHex = teachSeedHex = tutorial.StepId == "collect"
                ? TutorialGuide.PlayerPlantWithSeeds(controller.World, tutorial)
                : null;
            coachStep.text = tutorial.Won
                ? "Done ✓"
                : "Step " + tutorial.Step.ToString(CultureInfo.InvariantCulture)
                    + " of " + tutorial.StepCount.ToString(CultureInfo.InvariantCulture);
            coachLeaves.Set(tutorial.StepCount, tutorial.Step, tutorial.Won);
            // Only backyard lessons get a computed situation; Soldera and orchard lessons use their
            // own situation fields, refreshed on the next lines.
            coachSituation = tutorial.IsBackyard ? Situation(seedHex)
                : default(GameText.TutorialSituation);
            GameText.TutorialSituation situation = coachSituation;
            if (tutorial.IsSoldera) { SolderaSituationNow(); TeachLessonChanged(); }
            else if (tutorial.IsOrchard) { OrchardSituationNow(); TeachLessonChanged(); }
            else TeachLessonChanged();
            DefaultGoalMark(situation);
            // In the Frame5 layout, selecting the seed target on the backyard "collect" step opens
            // the hex info once per selection. The flag is set even when busy or on the "seeds"
            // teach step, so those selections are not retried until the target is deselected.
            bool fr5Select = Frame5 && tutorial.IsBackyard
                && tutorial.StepId == "collect" && situation.TargetSelected;
            if (fr5Select && !seedHexInfoOpened)
            {
                seedHexInfoOpened = true;
                if (!Frame5BlockBusy && TeachStepId != "seeds")
                {
                    coachFoldChoice = true;
                    fr5HexOpen = true;
                    frArrangement = null;
                    AccordionChanged5();
                }
            }
            else if (!fr5Select)
            {
                seedHexInfoOpened = false;
            }
            AsideTurn();
            // An aside, while shown, replaces the lesson's own line.
            string lineText = coachExtraShown ? coachExtra : null;
            if (lineText == null) lineText = tutorial.IsSoldera
                ? GameText.SolderaLine(tutorial.StepId, solderaSituation)
                : tutorial.IsOrchard
                ? GameText.OrchardLine(tutorial.StepId, orchardSituation)
                : GameText.TutorialLine(tutorial.Id, tutorial.StepId, seedHex != null);
            coachLine.text = lineText;
            RefreshCoachFace(coachLine.text);
            RefreshTeachInfo();
            // The task text comes from the lesson type; null means the current step has no task,
            // and the tip is then hidden.
            coachDo = tutorial.IsSoldera
                ? GameText.SolderaDo(tutorial.StepId, solderaSituation)
                : tutorial.IsOrchard
                ? GameText.OrchardDo(tutorial.StepId, orchardSituation)
                : GameText.TutorialDo(tutorial.StepId, situation, touchActive);
            coachTip.text = coachDo ?? "";
            Show(coachTip, coachDo != null && !coachHidden);
            string okSelected = null;
            string barCount = null;
            // The "area" step reports progress as two strings, a chat line and a bar count, built
            // from the same pair of progress numbers.
            if (tutorial.StepId == "area")
            {
                var areaProgress = TutorialGuide.AreaProgress(tutorial, controller.World, bootstrap.Site, controller.Catalog);
                okSelected = GameText.TutorialAreaProgress(areaProgress.Item1, areaProgress.Item2);
                barCount = GameText.TutorialAreaBarCount(areaProgress.Item1, areaProgress.Item2);
            }
            else if (tutorial.IsOrchard)
            {
                (string chat, string bar)? orchardCount = OrchardCounter();
                // A null orchard counter leaves both the chat line and the bar count null, so
                // nothing is shown.
                if (orchardCount.HasValue)
                    (okSelected, barCount) = orchardCount.Value;
            }
            coachSelected.text = okSelected ?? "";
            Show(coachSelected, okSelected != null && !coachHidden);
            // firstSeedWait is passed by ref to the first-seed countdown; clearing it off the
            // "collect" step makes the countdown start afresh next time.
            if (tutorial.StepId != "collect") firstSeedWait = null;
            (float fraction, double secs)? soonIn = !coachHidden && tutorial.IsBackyard
                ? tutorial.StepId == "grow" ? GrowEstimate()
                : tutorial.StepId == "collect" ? FirstSeedEstimate(seedHex != null)
                : null
                : null;
            string soon = soonIn == null ? null
                : tutorial.StepId == "grow" ? GameText.TutorialGrowIn(soonIn.Value.secs)
                : GameText.TutorialSeedsIn(soonIn.Value.secs);
            Show(coachSeeds, soonIn != null);
            if (soonIn != null) coachSeeds.Set(soonIn.Value.fraction, soon);
            coachLine.EnableInClassList("hidden", coachHidden);
            coachCard.EnableInClassList("coach-collapsed", coachHidden);
            foreach (GoalRow row in goalRows) Show(row.Element, tutorial.IsBackyard);
            Show(solderaRow.Element, tutorial.IsSoldera);
            // Goal rows are filled only from GoalStep on; before that the orchard rows are hidden
            // and the other rows keep their last content.
            if (tutorial.Step >= tutorial.GoalStep)
            {
                if (tutorial.IsSoldera)
                {
                    HideOrchardGoalRows(orchardRows);
                    solderaRow.SetSoldera(solderaGoalCount, tutorial.Site.goal.hexes, tutorial.Site.goal.stage);
                }
                else if (tutorial.IsOrchard)
                {
                    SyncOrchardGoalRows(goalCard, orchardRows, false);
                }
                else
                {
                    HideOrchardGoalRows(orchardRows);
                    foreach (GoalRow row in goalRows)
                        row.Set(situation.Yard, markedGoal == row.Goal);
                }
            }
            else HideOrchardGoalRows(orchardRows);
            goalCard.EnableInClassList("goal-done", tutorial.Won);
            // Without the frCoach layout, only the main card is updated.
            if (frCoach == null) return;
            bool folded = CoachFolded;
            // The folded count appears only at exactly GoalStep. For orchard lessons it also needs
            // at least one zone, and Soldera lessons get none.
            string countLine = folded && tutorial.Step == tutorial.GoalStep
                ? (tutorial.IsBackyard
                    ? GameText.TutorialFoldedCount(situation.Yard)
                    : tutorial.IsOrchard && orchardSituation.TotalZones > 0
                    ? GameText.OrchardFoldedCount(orchardSituation.DoneZones, orchardSituation.TotalZones)
                    : null)
                : null;
            // The "AUNTY · " prefix is dropped when folded in Frame5, for example "STEP 3 OF 8 · "
            // followed by the count line.
            frCoachStep.text = (folded && Frame5 ? "" : "AUNTY · ") + coachStep.text.ToUpperInvariant()
                + (countLine != null ? " · " + countLine : "");
            frCoachLeaves.Set(tutorial.StepCount, tutorial.Step, tutorial.Won);
            string barText = countLine != null
                ? (tutorial.IsBackyard ? GameText.TutorialBarCount(situation.Yard) : countLine)
                : null;
            if (frCoachCount.text != (barText ?? "")) frCoachCount.text = barText ?? "";
            Show(frCoachCount, barText != null);
            // The task and selection lines are joined with a newline when both exist; otherwise
            // whichever exists is used, or null when neither does.
            string fr5Tip = coachDo == null ? okSelected : okSelected == null ? coachDo : coachDo + "\n" + okSelected;
            frCoach.EnableInClassList("fr-coach-folded", folded);
            if (fr5CoachTitle != null)
            {
                // Unfolded shows "Tutorial". Folded shows the task text unless the coach is
                // collapsed; otherwise, or when there is no task, it falls back to "Tutorial ·
                // Step 3 of 8" style text.
                string title = !folded ? "Tutorial" : (coachHidden ? null : coachDo) ?? ("Tutorial · " + coachStep.text);
                if (fr5CoachTitle.text != title) fr5CoachTitle.text = title;
                // Folded backyard lessons show the yard bar count at GoalStep and the area bar
                // count on other steps. Orchard lessons use barCount, and Soldera lessons show none.
                string bar = folded
                    ? (tutorial.IsBackyard
                        ? tutorial.Step == tutorial.GoalStep ? GameText.TutorialBarCount(situation.Yard) : barCount
                        : tutorial.IsOrchard ? barCount : null)
                    : null;
                if (fr5CoachCount.text != (bar ?? "")) fr5CoachCount.text = bar ?? "";
                Show(fr5CoachCount, bar != null);
                PlaceBarArrow5(fr5CoachArrow, !folded);
            }
            float pastSafeGap = CoachPastSafe();
            // Padding is written only when it differs, so an unchanged value causes no style
            // update.
            if (Differs(frCoach.style.paddingRight, pastSafeGap)) frCoach.style.paddingRight = pastSafeGap;
            float innerWidth = CoachInnerWidth;
            frCoach.EnableInClassList("fr-coach-narrow", innerWidth < 300f);
            frCoach.EnableInClassList("fr-coach-slim", CoachSlim(innerWidth));
            // Small print applies when collapsed, or when no aside is shown and the coach is held
            // open narrower than CoachLineHeldWidth.
            frCoach.EnableInClassList("fr-coach-print-small", coachHidden || (!coachExtraShown && CoachHeldOpen && innerWidth < CoachLineHeldWidth));
            Show(frCoachFoldUp, !folded);
            Show(frCoachFoldDown, folded);
            frCoachLine.text = coachHidden ? "" : coachLine.text;
            // The line stays visible when an aside is shown, when unfolded, or when folded with no
            // tip to show instead.
            Show(frCoachLine, !coachHidden && (coachExtraShown || !folded || fr5Tip == null));
            coachTipText = fr5Tip ?? "";
            ApplyCoachTip();
            Show(frCoachTip, fr5Tip != null && !coachHidden);
            Show(frCoachSeeds, soonIn != null);
            if (soonIn != null) frCoachSeeds.Set(soonIn.Value.fraction, soon);
            Show(frGoal, tutorial.Step >= tutorial.GoalStep && !folded);
            frCoach.EnableInClassList("fr-coach-goals", tutorial.Step >= tutorial.GoalStep && !folded);
            foreach (GoalRow row in frGoalRows) Show(row.Element, tutorial.IsBackyard);
            Show(frSolderaRow.Element, tutorial.IsSoldera);
            // The frCoach goal rows mirror the main card's goal rows, with orchard rows synced in
            // the frame variant.
            if (tutorial.Step >= tutorial.GoalStep)
            {
                if (tutorial.IsSoldera)
                {
                    HideOrchardGoalRows(frOrchardRows);
                    frSolderaRow.SetSoldera(solderaGoalCount, tutorial.Site.goal.hexes, tutorial.Site.goal.stage);
                }
                else if (tutorial.IsOrchard)
                {
                    SyncOrchardGoalRows(frGoal, frOrchardRows, true);
                }
                else
                {
                    HideOrchardGoalRows(frOrchardRows);
                    foreach (GoalRow row in frGoalRows)
                        row.Set(situation.Yard, markedGoal == row.Goal);
                }
            }
            else HideOrchardGoalRows(frOrchardRows);
        }

        /// <summary>
        /// Builds the backyard situation from the current selection and world. As side effects it
        /// sets seedsLead and clears the marked goal once the lesson is won.
        /// </summary>
        private GameText.TutorialSituation Situation(string seedHex)
        {
            var selected = controller.Selection;
            string startHex = tutorial.Site.startHex;
            long now = (long)bootstrap.ServerNow;
            long predicted = controller.JobsPredictedThroughMs;
            long shownAt = predicted == long.MinValue ? now : Math.Min(now, predicted);
            // A yard hex is one of the backyard's yard; a bare one holds no plant.
            bool HexIsYard(string hex) => tutorial.Site.yard.Contains(hex);
            bool HexIsBare(string hex) => SiteRules.Residents(Net.WorldCells.Hex(controller.World, hex)).Count == 0;
            // A hex's plant rains down once a raze job has reached its item by the time shown.
            bool PlantIsRainingDown(string hex) => controller.Jobs.Handles.Any(job => job.Verb == JobVerb.Raze
                && !job.Refused && job.Items.Take(job.DoneAt(shownAt)).Any(item => item == hex || item.StartsWith(hex + "|", StringComparison.Ordinal)));
            GameText.TutorialSituation s = new()
            {
                RazeAsking = controller.PendingRaze != null,
                SeedsReady = seedHex != null,
                TargetSelected = tutorial.StepId == "collect"
                    ? seedHex != null && selected.Contains(seedHex)
                    : selected.Contains(startHex)
            };
            if (tutorial.StepId == "raze")
            {
                // Razing counts as under way when the start hex's plant is raining down or no
                // weeds remain there.
                s.Razing = PlantIsRainingDown(startHex)
                    || !TutorialGuide.AnyWeeds(controller.World, bootstrap.Site, new[] { startHex }, controller.Catalog);
            }
            if (tutorial.StepId == "area")
            {
                HashSet<string> lot = TutorialGuide.Selectable(tutorial, controller.World, bootstrap.Site, controller.Catalog);
                // When no selectable lot is returned, the area fields keep their defaults.
                if (lot != null)
                {
                    var chosen = selected.Where(lot.Contains).ToList();
                    s.AreaSelected = chosen.Count;
                    // Hexes whose plant is already raining down are left out of the weed check, so
                    // only untouched weeds count.
                    s.AreaWeeds = TutorialGuide.AnyWeeds(controller.World, bootstrap.Site, chosen.Where(hex => !PlantIsRainingDown(hex)), controller.Catalog);
                    s.Razing = lot.Any(PlantIsRainingDown);
                }
            }
            if (tutorial.StepId == "yard" && tutorial.IsBackyard)
            {
                var chosen = selected.Where(HexIsYard).ToList();
                s.YardWeeds = TutorialGuide.AnyWeeds(controller.World, bootstrap.Site, chosen, controller.Catalog);
                s.YardBare = !s.YardWeeds && chosen.Any(HexIsBare);
            }
            // The yard is counted only from step 8 on, preferring the confirmed world over the
            // predicted one.
            if (tutorial.Step >= 8)
                s.Yard = TutorialGuide.CountYard(controller.ConfirmedWorld ?? controller.World, bootstrap.Site, tutorial, controller.Catalog);
            seedsLead = null;
            // On the yard step, when seeds are needed and the invasive goal is not marked, an
            // empty pouch redirects the target to a native plant that has seeds. When there is no
            // such plant, SeedsReady and TargetSelected are false.
            if (tutorial.StepId == "yard" && tutorial.IsBackyard
                && (markedGoal == null || markedGoal != TutorialGuide.YardGoal.Invasive) && s.Yard.NeedsSeeds)
            {
                var confirmed = controller.ConfirmedWorld ?? controller.World;
                if (TutorialGuide.PouchEmpty(confirmed, controller.Catalog, bootstrap.Site.Region))
                {
                    string leadHex = TutorialGuide.NativePlantWithSeeds(confirmed, tutorial,
                        controller.Catalog, bootstrap.Site.Region);
                    seedsLead = leadHex;
                    s.PouchEmpty = true;
                    s.SeedsReady = leadHex != null;
                    s.TargetSelected = leadHex != null && selected.Contains(leadHex);
                }
            }
            // A won lesson always shows its yard as fully achieved.
            if (tutorial.Won)
            {
                s.Yard = Achieved(s.Yard);
                if (markedGoal != null) SetMarkedGoal(null);
            }
            return s;
        }

        /// <summary>
        /// Produces a count with the hex total copied into the first two positions and zeros in the
        /// third, fourth and seventh. Species is raised to at least SpeciesNeeded, so Species 2
        /// with 4 needed becomes 4 of 4.
        /// </summary>
        private static TutorialGuide.YardCount Achieved(TutorialGuide.YardCount yard)
            => new(yard.Hexes, yard.Hexes, 0, 0,
                Math.Max(yard.Species, yard.SpeciesNeeded), yard.SpeciesNeeded, 0, yard.Stage);

        private void SolderaSituationNow()
        {
            // Recomputed at most every 0.25 seconds of unscaled time, except immediately when the
            // step changes.
            if (Time.unscaledTime < solderaCheckAt && solderaCheckStep == tutorial.Step) return;
            solderaCheckAt = Time.unscaledTime + 0.25f;
            solderaCheckStep = tutorial.Step;
            JObject confirmed = controller.ConfirmedWorld ?? controller.World;
            IReadOnlyDictionary<string, long> wood = GameplayConfig.WorldValues(confirmed);
            // Economy is on only when world wood values exist and GameplayConfig.God reports
            // false; NeedWood is checked only then.
            bool economy = wood != null && !GameplayConfig.God(confirmed);
            // Safe fence posts are computed only on the "restore" step; other steps get an empty
            // ordinal set, so PlantsSafe is false.
            solderaSafePosts = tutorial.StepId == "restore"
                ? TutorialGuide.SolderaSafeFencePosts(confirmed, bootstrap.Site, tutorial)
                : new HashSet<string>(StringComparer.Ordinal);
            solderaSituation = new GameText.SolderaSituation
            {
                SafeStage = 3,
                PlantsSafe = solderaSafePosts.Count > 0,
                SecondPatchOpen = tutorial.StepId == "restore"
                    && TutorialGuide.SolderaSecondPatchOpen(confirmed, bootstrap.Site, tutorial, controller.Catalog),
                Economy = economy,
                NeedWood = economy && tutorial.StepId == "restore" && TutorialGuide.SolderaOutOfWood(confirmed, wood),
                OldRails = SiteRules.OldLines(confirmed).Count > 0
            };
            SolderaLessons(confirmed, wood, economy);
            // A won lesson shows the full goal; from GoalStep on the goal hexes are counted from
            // the confirmed world; before GoalStep the count is 0.
            solderaGoalCount = tutorial.Won ? tutorial.Site.goal.hexes
                : tutorial.Step >= tutorial.GoalStep
                    ? TutorialGuide.SolderaGoalCount(confirmed, bootstrap.Site, tutorial, controller.Catalog, tutorial.Site.goal.hexes) : 0;
        }

        // The rest of Soldera's situation: the goats and their meal, the wood, the compost, and
        // the fence and unfence lessons with the hexes the coach marks.
        private void SolderaLessons(JObject confirmed, IReadOnlyDictionary<string, long> values, bool economy)
        {
            var site = bootstrap.Site;
            var board = tutorial.Site;
            string step = tutorial.StepId;
            int paid = FencePaidLines(values, economy);
            solderaSituation.Touch = touchActive;
            solderaSituation.Eaten = tutorial.Eaten;
            solderaSituation.GoatInside = TutorialGuide.GoatsFenced(confirmed, site, board).Any();
            solderaSituation.GoatSelected = controller.SelectedAnimal != null;
            solderaSituation.WoodEnough = paid >= TutorialGuide.SolderaFenceRing(board, 0, site).Count;
            // The open patch grazed while the fenced one grew.
            solderaSituation.PatchesCompared = tutorial.OpenPatchPlanted && tutorial.OpenPatchEaten;
            if (step == "compost" && economy) SolderaCompostNow(confirmed, values);
            // The guide waits while the goats eat: six seconds from the meal's framing, while the
            // selection stays as it was.
            bool hold = !float.IsNaN(solderaMealAt) && Time.unscaledTime - solderaMealAt < SolderaMealGuideSeconds
                && controller.SelectionVersion == solderaSelectionSeen;
            if (hold != !float.IsNaN(solderaGuideHeldAt))
            {
                solderaGuideHeldAt = hold ? Time.unscaledTime : float.NaN;
                bootstrap.HoldGuide(hold);
            }
            List<string> marks = null;
            if (step == "fence" || step == "wood") SolderaFenceLesson(confirmed, site, board, 0, paid, ref marks);
            else if (step == "restore" && solderaSituation.AsksSecondFence) SolderaFenceLesson(confirmed, site, board, 1, paid, ref marks);
            solderaSituation.Unfence = step == "restore" && economy && solderaSituation.PlantsSafe
                ? UnfenceLesson(solderaSafePosts) : GameText.SolderaUnfence.Select;
            controller.CoachMarks = marks;
        }

        // The compost step: fertilizer ready, the open patch to plant, the bin off, the bin
        // making, or green waste still to gather.
        private void SolderaCompostNow(JObject world, IReadOnlyDictionary<string, long> values)
        {
            var (clippings, fertilizer, makes) = Materials.CompostNow(world, controller.ServerNowMs, values);
            long need = values.TryGetValue("fertilizer.perHexTenths", out long perHex) ? perHex : 0;
            long clippingsNeed = values.TryGetValue("compost.fertilizerPerClippingTenths", out long per) && per > 0
                ? (need * 10 + per - 1) / per : 0;
            solderaSituation.ClippingsHave = clippings;
            solderaSituation.ClippingsNeed = clippingsNeed;
            solderaSituation.FertilizerHave = fertilizer;
            solderaSituation.FertilizerNeed = need;
            solderaSituation.Compost = fertilizer >= need ? GameText.SolderaCompost.Fertilize
                : !tutorial.OpenPatchPlanted ? GameText.SolderaCompost.OpenPatch
                : clippings < clippingsNeed && makes <= 0 ? GameText.SolderaCompost.Clippings
                : !Materials.CompostOn(world) ? GameText.SolderaCompost.BinOff
                : GameText.SolderaCompost.Composting;
        }

        // Taking a fence down: the job running, or how much of the fence is selected.
        private GameText.SolderaUnfence UnfenceLesson(ICollection<string> posts)
        {
            if (controller.Jobs.Handles.Any(job => job.Verb == JobVerb.Unfence)) return GameText.SolderaUnfence.Running;
            int picked = controller.Selection.Count(posts.Contains);
            return picked == 0 ? GameText.SolderaUnfence.Select
                : touchActive && picked < posts.Count ? GameText.SolderaUnfence.Hold : GameText.SolderaUnfence.Delete;
        }

        // The orchard's situation, at most every quarter second or at once on a new step.
        private void OrchardSituationNow()
        {
            if (Time.unscaledTime < solderaCheckAt && solderaCheckStep == tutorial.Step) return;
            solderaCheckAt = Time.unscaledTime + 0.25f;
            solderaCheckStep = tutorial.Step;
            var site = bootstrap.Site;
            var board = tutorial.Site;
            string step = tutorial.StepId;
            JObject world = controller.ConfirmedWorld ?? controller.World;
            IReadOnlyDictionary<string, long> values = GameplayConfig.WorldValues(world);
            bool economy = values != null && !GameplayConfig.God(world);
            OrchardWatchGrass(world, site, board, step);
            var ring = TutorialGuide.SolderaFenceRing(board, 0, site);
            var zones = OrchardZoneEntries(tutorial, site);
            var posts = new HashSet<string>((world?["fencePosts"] as JArray ?? new JArray()).Select(p => (string)p).Where(ring.Contains), StringComparer.Ordinal);
            List<string> marks = null;
            bool fenceLesson = step == "fence" || step == "wood" || step == "gap";
            orchardSituation = new GameText.OrchardSituation
            {
                Touch = touchActive,
                Eaten = tutorial.Eaten,
                GoldLeft = step == "arrive" || step == "compare" ? TutorialGuide.Hexes(tutorial, world, site, controller.Catalog).Count : 0,
                FenceLesson = fenceLesson,
                Fence = fenceLesson ? FenceLesson(world, ring, TutorialGuide.SolderaGoalPatch(board, 0), FencePaidLines(values, economy), false, ref marks)
                    : GameText.FencePart.Select,
                GoatSelected = controller.SelectedAnimal != null,
                Unfence = step == "unfence" ? UnfenceLesson(posts) : GameText.SolderaUnfence.Select,
                NeedsWood = economy && TutorialGuide.SolderaOutOfWood(world, values),
                Fencing = controller.PathActive || controller.Jobs.Handles.Any(job => job.Verb == JobVerb.Fence),
                RazeTree = controller.PendingRaze?.TreeFirst == true,
                GrassWaiting = step == "grass" && !orchardGrassBack,
                FertilizeLongan = step == "compost" && OrchardFertilizeLongan(world, site, board, values),
                DoneZones = zones.Count(zone => zone.Done >= zone.Need),
                TotalZones = zones.Count,
                NextZoneName = zones.FirstOrDefault(zone => zone.Done < zone.Need).Name,
            };
            controller.CoachMarks = marks;
        }

        private void WatchKolohe()
        {
            // Only for unwon Soldera lessons that name both a Kolohe goat and a truck hex.
            if (!tutorial.IsSoldera || tutorial.Won || tutorial.Kolohe == null || tutorial.Site.truck == null) return;
            var goats = controller.World?["goats"] as JArray;
            string seen = (goats?.OfType<JObject>()
                    .FirstOrDefault(g => (string)g["id"] == tutorial.Kolohe))?["currentIndex"] is JToken jt
                ? (string)jt
                : null;
            // Speaks once, only when the goat moves onto the truck hex from another known hex and
            // the view reports a shoo request. The first reading, while koloheHexSeen is null,
            // only records a baseline.
            if (koloheHexSeen != null && seen == tutorial.Site.truck && koloheHexSeen != tutorial.Site.truck
                && bootstrap.View?.ShooAsked(tutorial.Kolohe, 30f) == true)
                SayOnce("kolohe-truck", "Kolohe, back in the car!");
            koloheHexSeen = seen;
        }

        /// <summary>Fraction grown and seconds left to maturity of the player's plant at the start hex (null if it can't be read).</summary>
        private (float fraction, double secs)? GrowEstimate()
        {
            // Maturity is growth age 65. For example, age 26 at rate 0.5 gives fraction 0.4 and 78
            // seconds left. The fraction is capped at 0.99 until mature, and a non-positive rate
            // yields null.
            JObject plant = FirstPlayerPlant(tutorial.Site.startHex);
            if (plant == null || !Net.WorldAnchors.PlantAnchor.TryRead(plant, out var anchor)) return null;
            var state = Net.WorldAnchors.Evaluate(anchor, (long)bootstrap.ServerNow);
            double age = state.GrowthAge ?? 0d;
            if (age >= 65d)
                return (1f, 0.0);
            if (anchor.Rate <= 0d) return null;
            return (Mathf.Clamp((float)(age / 65d), 0f, 0.99f), (65d - age) / anchor.Rate);
        }

        /// <summary>
        /// firstSeedWait is passed by ref and persists across refreshes, so the countdown keeps its
        /// own start; RefreshCoach clears it off the "collect" step.
        /// </summary>
        private (float fraction, double secs)? FirstSeedEstimate(bool ready)
        {
            return TutorialGuide.FirstSeedCountdown(controller.World, tutorial,
                (long)bootstrap.ServerNow, ready, ref firstSeedWait);
        }

        /// <summary>
        /// The halo is created once and reused; hiding only detaches it from the hierarchy.
        /// </summary>
        private void PlacePouchOutline(bool show)
        {
            if (pouchOutline == null)
            {
                pouchOutline = new TutorialHalo { name = "tutorial-pouch-outline" };
                pouchOutline.AddToClassList("tutorial-group-outline");
            }
            // On touch the outline anchors to the slot strip; otherwise it anchors to the species
            // group and spans the pouch cards.
            VisualElement g = touchActive ? frSlots : speciesGroup;
            if (!show || g == null || haloLayer == null)
            {
                pouchOutline.RemoveFromHierarchy();
                return;
            }
            if (pouchOutline.parent != haloLayer) haloLayer.Add(pouchOutline);
            Rect? bounds = null;
            // Elements that are missing, have NaN width or are narrower than 1 are skipped. The
            // rest are merged into one bounding rect, so cards at x 10–50 and 60–100 give 10–100.
            foreach (VisualElement e in touchActive
                         ? (new[] { frSlots })
                         : pouchCards.Select(c => (VisualElement)c.Item1))
            {
                if (e != null && !float.IsNaN(e.worldBound.width) && e.worldBound.width >= 1f)
                {
                    Rect b = e.worldBound;
                    Rect u = bounds ?? b;
                    bounds = Rect.MinMaxRect(Mathf.Min(u.xMin, b.xMin), Mathf.Min(u.yMin, b.yMin),
                        Mathf.Max(u.xMax, b.xMax), Mathf.Max(u.yMax, b.yMax));
                }
            }
            // On desktop the rect grows by 4 on each side, so 10–100 becomes 6–104. When nothing
            // was measurable, Rect.zero is framed.
            float expand = touchActive ? 0f : 4f;
            Rect inset = bounds is Rect r
                ? new Rect(r.xMin - expand, r.yMin - expand, r.width + 2f * expand, r.height + 2f * expand)
                : Rect.zero;
            pouchOutline.Frame(inset, touchActive ? 12f : 16f, g);
        }
    }
}
