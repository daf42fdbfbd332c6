/*
 * Plays the backyard tutorial from step 1 to the win as one coroutine, acting only through the
 * interface (tool buttons, pouch cards, hex clicks or taps) and checking after each action what
 * the controller, the HUD and the selection marks report. Each step block ends with an action
 * followed by WaitStep for the next step number, so the blocks must run in order, and each block
 * relies on the world the one before it left. Side coroutines started along the way write shared
 * fields such as pileWatched, goalTicksEarly and winFilm, and later checks read them. The
 * account's raze and collect filters are set to their defaults at the start and put back in a
 * finally block near the end. A replayed first run skips the start-over and the reset test, and a
 * resume request adds a trip to the planetary view and mid-way reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest : MonoBehaviour {
        string stepFiveHex;

        /// <summary>The tutorial playthrough: every step acted through the
        /// interface, clicks or phone taps, up to the win and a restart from
        /// the menu, with the account's filters restored at the end.</summary>
        private IEnumerator TutorialPlayTest() {
            // Cached locals. Both are read again from bootstrap after TutorialPlanetTrip and
            // TutorialResumeMidway, so the steps after those use whatever objects bootstrap holds
            // by then.
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            // The touch layout is switched on only for a fresh run started with -touchLayout. A
            // replayed first run keeps the playTouch value it already has.
            if (!replayingFirstRun && LaunchArguments.Value("-touchLayout") != null) {
                playTouch = true;
                yield return TouchLayoutForTutorials();
            }

            Debug.Log($"SelfTest: tutorial playthrough, window {Screen.width}×{Screen.height}, " +
                $"{(playTouch ? "taps on the phone layout" : "clicks")}.");
            // Both setup checks run before the early return on the next lines, so a wrong site and
            // missing developer tools are each reported by their own message.
            Check(bootstrap.siteId == "backyard", $"the test runs on the backyard (-site backyard;" +
                $" this is {bootstrap.siteId})");
            Check(controller.DeveloperToolsEnabled, "the authority allows developer actions " +
                "(the test grows plants and jumps steps)");
            if (bootstrap.siteId != "backyard" || !controller.DeveloperToolsEnabled) yield break;
            // Only a fresh run asks the HUD to start the tutorial over. A replayed first run goes
            // on with the tutorial as it stands.
            if (!replayingFirstRun) hud.StartTutorialOver();
            glintsLeft.Clear();
            // Waits up to 20 s for the controller to declare a step before Tutorial is read.
            // Without this wait, Tutorial could still be absent or hold the old step.
            yield return WaitFor(() => controller.Tutorial != null && controller.RestartPendingId == null, 20f);

            // Step 1.
            var tutorial = controller.Tutorial;
            Check(tutorial != null && tutorial.Step == 1,
                $"{(replayingFirstRun ? "The first run" : "Restart")} gives step 1 ({tutorial?.Step})");
            // With no tutorial object none of the step checks can be evaluated, so the playthrough
            // stops after recording the failed check above.
            if (tutorial == null) yield break;
            // The filters are read only after the settings have loaded (up to 10 s). Otherwise the
            // comparison below could see values that are not the account's.
            yield return WaitFor(() => controller.SettingsLoaded, 10f);
            // Any account that differs from raze "invasive" and collect "non-invasive" is switched
            // to those defaults and logged, so the step checks that expect Raze to take only
            // invasive plants start from known settings.
            if (controller.AccountRazeFilter != "invasive" || controller.AccountCollectFilter != "non-invasive") {
                Debug.Log("SelfTest: the account's raze filter is " + controller.AccountRazeFilter +
                    " and its collect filter " + controller.AccountCollectFilter +
                    "; the playthrough sets the defaults (invasive, non-invasive).");
                controller.SetRazeFilter("invasive");
                controller.SetCollectFilter("non-invasive");
            }
            // The account's option to skip the raze confirmation is turned off. Raze not asking at
            // steps 2, 6 and 8 then has to come from the tutorial and cannot come from that
            // account option.
            if (controller.AccountRazeSkipsConfirmation) controller.SetRazeSkipsConfirmation(false);
            Check(controller.AccountRazeFilter == "invasive" && controller.AccountCollectFilter == "non-invasive",
                $"the playthrough starts with the default filters (raze {controller.AccountRazeFilter}," +
                $" collect {controller.AccountCollectFilter}; settings loaded {controller.SettingsLoaded})");
            var site = tutorial.Site;
            yield return Frames(20);
            // asideWatching stays set once the watcher starts, so WatchAsidesAtStart is started
            // and asideShown is cleared only on the first pass through here, even when this
            // coroutine runs again.
            if (!asideWatching) {
                asideWatching = true;
                asideShown.Clear();
                StartCoroutine(WatchAsidesAtStart());
            }
            yield return TeachChecks(1);
            yield return DecorateAbsent("step 1");

            // The phone layout shows the coach as an element named coach-chip, while the desktop
            // layout exposes a coach card on the HUD. The check picks the element that matches
            // playTouch.
            Check(playTouch ? InterfaceElement(e => e.name == "coach-chip") != null : hud.CoachCardForTest != null,
                "Aunty's " + (playTouch ? "chip" : "card") + " shows in the tutorial world");
            Check(hud.CoachLine == GameText.TutorialLine("select", false), "Aunty's first line (" + hud.CoachLine + ")");
            // Builds (label, element) pairs and keeps the labels of those that are not locked. An
            // empty list passes. For example, if only Raze had opened early, the message would
            // read "open: Raze".
            var open = new (string, VisualElement)[] {
                ("Raze", ToolButton(Verb.Raze)),
                ("Fertilize", ToolButton(Verb.Fertilize)),
                ("the pouch", Pouch(0)),
                ("All seeds", AllSeeds()),
            }.Where(b => !Locked(b.Item2)).Select(b => b.Item1).ToList();
            Check(open.Count == 0, "at step 1 Raze, Fertilize, the pouch and All seeds are closed (open: " +
                string.Join(", ", open) + ")");
            if (playTouch && Hud.Frame5) {
                var closedStrip = hud.Frame5PouchStripForTest;
                // The strip check runs only when the phone layout has a pouch strip at all. A
                // missing strip records no result here.
                if (closedStrip != null)
                    Check(!Frame5Shows(closedStrip), "at step 1 the pouch's strip hides with the closed pouch");
            }
            Check(Locked(ToolButton(Verb.Collect)), "Collect waits for step 7");
            // QueueLimit can be null, which the message prints as "no limit". A null limit fails
            // the check, because it does not equal 1.
            Check(controller.QueueLimit == 1 && !controller.AddHexesOpen,
                $"the tutorial queues one hex at a time and Add hexes is hidden" +
                $" (queue {controller.QueueLimit?.ToString() ?? "no limit"}, open {controller.AddHexesOpen})");
            // Passes both when the layout has no Fence button and when the button is there but
            // locked.
            Check(ToolButton(Verb.Fence) == null || Locked(ToolButton(Verb.Fence)), "Fence never opens in the backyard");
            // All yard hexes except the start hex should look locked, and only the start hex
            // should pulse. For a yard of 12 hexes that means 11 locked and 1 pulsing.
            Check(bootstrap.SelectionMarks.TutorialLockedHexes == site.yard.Count - 1
                    && bootstrap.SelectionMarks.TutorialPulsingHexes == 1,
                $"{site.yard.Count - 1} yard hexes look locked and the start hex pulses" +
                $" ({bootstrap.SelectionMarks.TutorialLockedHexes}, {bootstrap.SelectionMarks.TutorialPulsingHexes})");
            yield return GuideChecks("step-1");
            yield return SaveTutorialWindow("tutorial-step-1");
            // GuideFlameStep1 runs before the -guideFlameOnly exit, so a run started with that
            // flag still records the first hex's film and then stops here.
            yield return GuideFlameStep1(tutorial);
            if (GuideFlameOnly) {
                Debug.Log("SelfTest: -guideFlameOnly: the playthrough ends after the first hex's film.");
                yield break;
            }
            // The pile watcher runs only on fresh phone-layout runs and stops at step 5 or when
            // the tutorial ends. Its results (pileWatched, pileMovingFrames, pileClosest) are
            // checked at step 5.
            if (playTouch && Hud.Frame5 && !replayingFirstRun)
                StartCoroutine(WatchTutorialPile(() => controller.Tutorial == null || controller.Tutorial.Step >= 5));
            if (playTouch && Hud.Frame5) {
                CheckAccordion5("tutorial step 1", new[] { "frame-coach" });
                CheckNoRestartInChip5("tutorial step 1");
            }
            yield return CoachFaces();
            yield return CoachCardResize();
            // The start hex's cell is looked up once by its index and reused for every return to
            // the start hex in later steps.
            var start = bootstrap.Site.CellsByIndex[site.startHex];
            yield return ClickHex(start, "the start hex");
            yield return WaitStep(2, "selecting the start hex ends step 1", 15f, false, true);

            // Step 2.
            tutorialStartLevel = ProgressionState.Current == null ? -1 : hud.SkillSource.Progress.Level;
            // On desktop the Raze button must also have its verb-gear child carrying the "hidden"
            // class. The `?? false` makes a missing gear fail. On touch only the unlock is
            // checked.
            Check(!Locked(ToolButton(Verb.Raze))
                    && (playTouch || (hud.VerbButton(Verb.Raze).Q(className: "verb-gear")?.ClassListContains("hidden") ?? false)),
                "step 2 opens Raze, without its filter gear");
            Check(Locked(ToolButton(Verb.Collect)), "step 2 keeps Collect closed");
            // If step 1 left the start hex selected, a nearby closed hex is clicked first. The
            // "away" guide checks and capture then see the start hex unselected before it is
            // clicked again.
            if (controller.Selection.Contains(site.startHex))
                yield return ClickHex(NearLockedHex(start, 0), "a closed yard hex (away from the start hex)");
            yield return Frames(10);
            yield return GuideChecks("step-2-away");
            yield return SaveTutorialWindow("tutorial-step-2-away");
            yield return ClickHex(start, "the start hex");
            yield return Frames(10);
            yield return GuideChecks("step-2");
            yield return SaveTutorialWindow("tutorial-step-2");
            if (playTouch && Hud.Frame5) {
                CheckAccordion5("tutorial step 2, the start hex selected", new[] { "frame-coach" });
                Check(!bootstrap.Interface.PlantDisplayShown, "step 2: Hex Info waits for step 4, with the start hex selected");
            }
            // Checks the contents of the hex before Raze is pressed, since razing removes the
            // plants being inspected.
            RazeHexesHoldOnlyInvasive("step 2");
            yield return Act(ToolButton(Verb.Raze), "Raze", false);
            yield return GuideChecks("step-2-razing");
            yield return Frames(10);
            // RazeAsksNothing runs a few frames after the press, after the interface has had time
            // to show any confirmation question.
            RazeAsksNothing("step 2");
            yield return Frames(5);
            yield return SaveTutorialCapture("tutorial-step-2-razing");
            yield return WaitStep(3, "razing the start hex ends step 2", LevelColourPlantElevation, false, true);
            yield return GuideChecks("step-2-razed");

            // Step 3.
            bool phonePouch = playTouch && Hud.Frame5;
            Check(!Locked(Pouch(0)) && (phonePouch ? Locked(AllSeeds()) : !Locked(AllSeeds())),
                phonePouch ? "step 3 opens the pouch, and Assign waits for the win" : "step 3 opens the pouch and All seeds");
            VisualElement openStrip = null;
            if (phonePouch) {
                openStrip = hud.Frame5PouchStripForTest;
                if (openStrip != null) {
                    // Gives the strip up to 3 s to appear before checking it. The check then
                    // records the outcome either way.
                    yield return WaitFor(() => Frame5Shows(openStrip), 3f);
                    Check(Frame5Shows(openStrip), "step 3 shows the pouch's strip with the pouch");
                    // Counts the visible pouch slots and looks up the slot whose name ends in that
                    // count, so with 3 visible slots it uses pouch-slot-3. The check passes when
                    // the strip's right edge lies left of that slot's right edge plus one slot
                    // width.
                    int shown = InterfaceElements(e => e.ClassListContains("pouch-slot") && Visible(e)).Count;
                    var slot = InterfaceElementAny(e => e.name == "pouch-slot-" + shown);
                    Check(slot != null && openStrip.worldBound.xMax < slot.worldBound.xMax + slot.worldBound.width,
                        $"step 3: the pouch's strip fits its {shown} slot(s) (strip ends at {openStrip.worldBound.xMax:0}," +
                        $" slot {shown} at {slot?.worldBound.xMax:0})");
                }
            }
            // The gift checks need both the site data's seedGifts and the tutorial's Gifts. When
            // either is missing, the starting kinds come from the first five pouch entries of a
            // freshly built SiteViewModel.
            bool gifts = site.seedGifts != null && controller.Tutorial?.Gifts != null;
            Check(gifts, $"the backyard's site data and new world carry Aunty's seed gifts" +
                $" (seedGifts {site.seedGifts != null}, gifts {controller.Tutorial?.Gifts})");
            var startKinds = gifts ? site.seedGifts.start
                : SiteViewModel.Build(controller).Pouch.Take(5).Select(s => s.Species).ToList();
            yield return PouchKindsChecks(startKinds, "step 3");
            // The label check uses the third card when there are more than two starting kinds, and
            // the first card otherwise. With 5 kinds it checks startKinds[2], and with 2 kinds it
            // checks startKinds[0].
            int named = startKinds.Count > 2 ? 2 : 0;
            Check(PouchName(named) == GameText.SeedLabel(startKinds[named]),
                "the pouch names the " + startKinds[named] + " seed by its description (" + PouchName(named) + ")");
            // Every starting card must report a non-empty picture. The message lists all of them,
            // including the empty ones.
            Check(Enumerable.Range(0, startKinds.Count).All(i => !string.IsNullOrEmpty(PouchPicture(i))),
                "each starting seed's card shows a picture of the seed (" +
                string.Join(", ", Enumerable.Range(0, startKinds.Count).Select(PouchPicture)) + ")");
            // Touch runs pass without reading the tooltip. Desktop runs need the card's tooltip to
            // contain the tutorial's name hint.
            Check(playTouch || Pouch(named)?.tooltip?.Contains(GameText.TutorialNameHint) == true,
                "the card's tip says when the name shows (" + Pouch(named)?.tooltip + ")");
            yield return SaveTutorialWindow("tutorial-seed-pictures");
            // The All seeds list is opened only where it is unlocked (not on the phone layout).
            // The list's picture paths, stored as userData strings on seed-row-picture elements,
            // must include each starting card's picture.
            if (!phonePouch) {
                yield return Act(AllSeeds(), "All seeds", false);
                yield return Frames(20);
                var rowPictures = InterfaceElements(e => e.ClassListContains("seed-row-picture"))
                    .Select(e => e.userData as string).ToList();
                var pictures = Enumerable.Range(0, startKinds.Count).Select(PouchPicture).ToList();
                Check(pictures.All(p => rowPictures.Contains(p)),
                    "All seeds shows each starting seed's picture (" + string.Join(", ", rowPictures) + ")");
                yield return SaveTutorialWindow("tutorial-seed-pictures-all");
                if (Hud.Frame5)
                    Check(InterfaceElements(e => e is Label l && l.text == GameText.TutorialNameHint).Count == 1,
                        "the list says when the names show (" + GameText.TutorialNameHint + ")");
                // The list is closed the way the layout offers: through the pouch-list close on
                // the Frame5 layout, and through the Done button otherwise.
                if (Hud.Frame5)
                    yield return Frame5ClosePouchList("the tutorial's seed pictures");
                else
                    yield return Act(InterfaceElementAny(e => e is Button b && b.text == "Done"), "Done", false);
            }
            yield return Frames(30);
            // After 30 frames no element may still carry the "flash" class. The message names any
            // that do.
            var flashing = InterfaceElements(e => e.ClassListContains("flash"));
            Check(flashing.Count == 0, "nothing flashes at step 3 (" + string.Join(", ", flashing.Select(e => e.name)) + ")");
            yield return GuideChecks("step-3");
            yield return SaveTutorialWindow("tutorial-step-3");
            yield return ClickHex(NearLockedHex(start, 0), "a closed yard hex (away from the start hex)");
            yield return Frames(10);
            yield return GuideChecks("step-3-away");
            yield return SaveTutorialWindow("tutorial-step-3-away");
            yield return ClickHex(start, "the start hex");

            // CountPouch samples the first card's count every frame and appends a value only when
            // it changes. counts then holds the distinct values in order, such as "5", "4", "3".
            // It keeps running until counting is cleared after step 4 begins.
            var counts = new List<string> { PouchCount(0) };
            bool counting = true;
            IEnumerator CountPouch() {
                while (counting) {
                    var now = PouchCount(0);
                    if (now != counts[counts.Count - 1]) counts.Add(now);
                    yield return null;
                }
            }
            StartCoroutine(CountPouch());
            float? step4At = null;
            float? bloomFrom = null;
            float? bloomTo = null;
            // Notes the time at which step 4 begins. For the next 2 s it records the first and
            // last frames in which the Fertilize button's scale is below 0.999, which is how its
            // grow-in animation shows. The loop also ends when the step passes 4 or the tutorial
            // ends.
            IEnumerator WatchFertilizeBloom() {
                while (controller.Tutorial != null && controller.Tutorial.Step <= 4
                        && (step4At == null || Time.unscaledTime - step4At.Value < 2f)) {
                    if (step4At == null && controller.Tutorial.Step == 4) step4At = Time.unscaledTime;
                    var button = ToolButton(Verb.Fertilize);
                    if (step4At != null && button != null && button.resolvedStyle.scale.value.x < 0.999f) {
                        if (bloomFrom == null) bloomFrom = Time.unscaledTime;
                        bloomTo = Time.unscaledTime;
                    }
                    yield return null;
                }
            }
            StartCoroutine(WatchFertilizeBloom());
            // Both watchers are started before the pouch card is pressed, so they are already
            // running when the planting changes the count and the step.
            yield return Act(Pouch(0), "the first pouch card", false);
            yield return WaitStep(4, "planting in the start hex ends step 3", LevelColourPlantElevation, false, true);

            // Step 4.
            yield return WaitFor(() => bloomFrom != null, 1f);
            float began = step4At ?? Time.unscaledTime;
            Check(bloomFrom.HasValue, string.Format(
                "step 4's Fertilize grows in as it opens ({0} of the step, which began at {1:0.000} s; checked at {2:0.00} s)",
                bloomFrom.HasValue
                    ? string.Format("from {0:0.00} s to {1:0.00} s", bloomFrom.Value - began, bloomTo.GetValueOrDefault() - began)
                    : "no bloom",
                began, Time.unscaledTime - began));
            // Gives the counter ClickRiseRatio more real seconds before it is stopped, so a count
            // change arriving just after the step changes is still recorded.
            yield return new WaitForSecondsRealtime(ClickRiseRatio);
            counting = false;
            // Unparsable counts become -1. drops holds the differences between successive values,
            // and used is the first value minus the last. For example, 5,4,3 gives drops 1,1 and
            // used 2, which passes only if the start hex holds 2 player plants. A -1 anywhere
            // produces a drop other than 1.
            var numbers = counts.Select(s => int.TryParse(s, out var n) ? n : -1).ToList();
            var drops = numbers.Zip(numbers.Skip(1), (a, b) => a - b).ToList();
            int used = numbers.Count < 2 ? 0 : numbers[0] - numbers[numbers.Count - 1];
            Check(drops.Count >= 1 && drops.All(d => d == 1) && PlayerPlantsIn(site.startHex) == used,
                string.Format("the pouch card counts down one seed at a time, one for each plant in the start hex ({0}; {1} planted)",
                    string.Join(" → ", counts), PlayerPlantsIn(site.startHex)));
            Check(!Locked(ToolButton(Verb.Fertilize)), "step 4 opens Fertilize");
            // Moves the selection to a second nearby closed hex (offset 1), so the "away" guide
            // state at step 4 differs from the one checked at step 3.
            yield return ClickHex(NearLockedHex(start, 1), "another closed yard hex (away from the start hex)");
            yield return Frames(10);
            yield return GuideChecks("step-4-away");
            yield return ClickHex(start, "the start hex");
            yield return Frames(10);
            yield return GuideChecks("step-4");
            yield return SaveTutorialWindow("tutorial-step-4");
            // Reads the "rate" of each resident in the start hex as a nullable double. A resident
            // without a rate gives null, which fails the zero test below.
            List<double?> AnchorRates() => SiteRules.Residents(WorldCells.Hex(controller.World, site.startHex))
                .Select(p => (double?)p["rate"]).ToList();
            // Waits up to 10 s for the planted resident to appear in the controller's world, so
            // the rate check does not pass on an empty list.
            yield return WaitFor(() => AnchorRates().Count > 0, 10f);
            Check(controller.Tutorial?.Step == 4, $"step 4 waits for the fertilizer (step {controller.Tutorial?.Step})");
            var rates = AnchorRates();
            // Before fertilizing, every anchor rate must be exactly zero, showing that the plant
            // holds until it is fertilized. A hex with no resident fails through the count test.
            Check(rates.Count >= 1 && rates.All(r => r == 0),
                "step 4: the start hex's plant holds until it is fertilized (anchor growth rates: " +
                (rates.Count != 0
                    ? string.Join(", ", rates.Select(r => r?.ToString("0.###", CultureInfo.InvariantCulture) ?? "none"))
                    : "no plant") + ")");
            yield return Act(ToolButton(Verb.Fertilize), "Fertilize", false);
            yield return WaitStep(5, "fertilizing ends step 4", LevelColourPlantElevation, false, true);

            // Step 5.
            yield return Frames(10);
            // Ten frames after step 5 begins, the HUD's tutorial marker should be "ring". The
            // message also prints the ring's fraction.
            Check(hud.TutorialMarkerForTest == "ring", string.Format("at step 5 a growth ring shows over the plant ({0}, {1:0.00})",
                hud.TutorialMarkerForTest ?? "none", hud.GrowthRingFraction));
            Check(bootstrap.SelectionMarks.TutorialLockedHexes == 0,
                $"from step 5 no yard hex looks locked ({bootstrap.SelectionMarks.TutorialLockedHexes} do)");
            Check(bootstrap.SelectionMarks.SeedlingRingHexes.Contains(site.startHex),
                $"at step 5 the start hex's young seedling wears the soft green ring" +
                $" (rings on {bootstrap.SelectionMarks.SeedlingRingHexes.Count} hexes)");
            // SeedlingRingGoes runs alongside the remaining checks until step 6 begins or the
            // tutorial ends, allowing up to OfflineStartSeconds.
            StartCoroutine(SeedlingRingGoes(site.startHex,
                () => controller.Tutorial == null || controller.Tutorial.Step >= 6, OfflineStartSeconds,
                "at size 2 the start hex's seedling ring fades out"));
            yield return GuideChecks("step-5");
            // Reports the pile watcher started at step 1. It passes when the discs moved in at
            // least one frame and their closest spacing stayed above -4 pt.
            if (pileWatched)
                Check(pileMovingFrames > 0 && pileClosest > -4f,
                    $"steps 1 to 4: the phone pile's discs glide and never overlap ({pileMovingFrames} frames moved;" +
                    $" the closest {pileClosest:0.#} pt apart, {pileClosestWhere})");
            yield return SaveTutorialWindow("tutorial-step-5");
            // Picks the first yard hex that is neither the start hex nor in area 2, so the hex
            // lies outside the open area.
            var outside = bootstrap.Site.CellsByIndex[site.yard.First(h => h != site.startHex && !site.area2.Contains(h))];
            Check(!controller.Tutorial.LooksLocked(outside.index),
                "at step 5 a yard hex outside the open area does not look locked (" + outside.index + ")");
            yield return ClickHex(outside, "a yard hex outside the open area");
            // stepFiveHex records the outside hex only if the click happened while step 5 was
            // still current, and null otherwise. The log at the step 6 fallback reads it.
            stepFiveHex = controller.Tutorial.Step != 5 ? null : outside.index;
            // A step change during the click can drop the hex from the selection. In that case the
            // refusal and Fertilize checks are skipped and the state is logged instead.
            if (controller.Selection.Contains(outside.index)) {
                // Asks the controller to plan planting the first card. The hex must appear in
                // Blocked with the reason "area-locked", which shows the pouch still refuses it
                // while the hex does not look locked.
                var plan = controller.PlanVerb(Verb.Plant, 0, true);
                Check(plan.Blocked.TryGetValue(outside.index, out var why) && why == "area-locked",
                    "at step 5 the pouch still refuses the hex outside the open area (" + (plan.Problem ?? plan.Text) + ")");
                // Snapshots the problem counter. An unchanged value after Fertilize means the
                // controller raised no new problem for it.
                int problems = controller.ProblemSequence;
                yield return Act(ToolButton(Verb.Fertilize), "Fertilize", false);
                // Waits up to 8 s for the authority's confirmed world, not the local one, to mark
                // the hex fertilized.
                yield return WaitFor(() =>
                    (bool?)(WorldCells.Hex(controller.ConfirmedWorld, outside.index) as JObject)?["fertilized"] == true, 8f);
                Check(controller.ProblemSequence == problems,
                    "Fertilize on the hex outside the open area shows no problem (" +
                    (controller.ProblemSequence != problems ? controller.LastProblem : "none") + ")");
                var confirmed = WorldCells.Hex(controller.ConfirmedWorld, outside.index) as JObject;
                Check((bool?)confirmed?["fertilized"] == true,
                    $"Fertilize acts on the hex outside the open area: the authority's world has it fertilized" +
                    $" (step {controller.Tutorial?.Step})");
                yield return SaveTutorialWindow("tutorial-step-5-fertilized-outside");
            } else
                Debug.Log("SelfTest: step 6 began after the click on the hex outside the open area and took it out" +
                    " of the selection; Fertilize on it is not tried (selection " + string.Join(",", controller.Selection) + ").");
            yield return TutorialSit("step-5-after-lock");
            bool viewTurned = false;
            // The view is turned only outside batch mode. viewTurned records whether step 5 was
            // still current afterwards, which decides whether the 2 s stillness wait is checked at
            // step 6.
            if (controller.Tutorial.Step == 5 && !Application.isBatchMode) {
                yield return PlayerView(null);
                viewTurned = controller.Tutorial.Step == 5;
            }
            if (controller.Tutorial.Step == 5) {
                yield return ClickHex(start, "the start hex");
                stepFiveHex = controller.Tutorial.Step != 5 ? null : start.index;
                // If the plant has not reached size 2 by itself, a developer grow on the start hex
                // pushes it on so that step 6 can begin.
                if (controller.Tutorial.Step == 5)
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = site.startHex });
            } else
                Debug.Log("SelfTest: the plant reached size 2 on its own during step 5's checks; step 6 began " +
                    (stepFiveHex == null ? "before the click on that hex ended"
                        : "with the hex outside the open area " + stepFiveHex + " selected") + ".");
            // Stays NaN unless TurnTheView runs and reports, through its callback, the time of the
            // player's last turn. The step 6 timing check is skipped while it is NaN.
            float turnedUntil = float.NaN;
            if (viewTurned && controller.Tutorial.Step == 5)
                yield return TurnTheView(3f, () => controller.Tutorial.Step != 5, LevelColourPlantElevation,
                    t => turnedUntil = t);
            else if (viewTurned)
                Debug.Log("SelfTest: step 6 began before the player's turn of the view; this run does not check the 2 s wait.");
            yield return WaitStep(6, "the plant at stage 2 ends step 5 and opens area 2", LevelColourPlantElevation, false, true);

            // Step 6.
            yield return Frames(10);
            // Area 2 plus the start hex make up the hexes that step 6 widens the view over.
            yield return WidenChecks(site.area2.Append(site.startHex).ToList(), "area2", "step 6", viewTurned);
            // The widening must come at least 1.98 s after the last turn, a 0.02 s allowance under
            // the 2 s stillness, and the HUD's still time must have reached 2 s.
            if (!float.IsNaN(turnedUntil) && hud.BloomWidenedForTest == "area2")
                Check(hud.BloomWidenedAtForTest - turnedUntil >= 1.98f && hud.BloomStillForTest >= 2f,
                    string.Format("step 6: the view eases back over area 2 only once the player's view has been still {0:0} s" +
                        " ({1:0.00} s after the last turn)", 2f, hud.BloomWidenedAtForTest - turnedUntil));
            if (gifts) yield return GiftChecks(site, 2, "step 6");
            // From step 6 no hex looks locked, and the pulsing count must equal area 2's size,
            // because all of area 2 pulses at once.
            Check(bootstrap.SelectionMarks.TutorialLockedHexes == 0
                    && bootstrap.SelectionMarks.TutorialPulsingHexes == site.area2.Count,
                $"area 2 opens and pulses, and no yard hex looks locked ({bootstrap.SelectionMarks.TutorialLockedHexes} locked," +
                $" {bootstrap.SelectionMarks.TutorialPulsingHexes} pulsing)");
            Check(!controller.AddHexesOpen, "Add hexes is still hidden at step 6 (a queue of one hex)");
            Check(hud.TutorialMarkerForTest == null, "the growth ring is gone after step 5");
            yield return GuideChecks("step-6");
            yield return SaveTutorialWindow("tutorial-step-6");
            var area2 = site.area2.Select(h => bootstrap.Site.CellsByIndex[h]).ToList();
            // Two closed hexes are taken next to the first two gold hexes, using offsets 0 and 1,
            // so the presses land on different hexes.
            var closed = new[] { NearLockedHex(area2[0], 0), NearLockedHex(area2[1], 1) };
            // The problem counter and the first closed hex are stored in shared fields before the
            // presses, for the checks that follow them.
            lookProblems = controller.ProblemSequence;
            lookHex = closed[0].index;
            yield return PressHex(closed[0], "a closed yard hex at step 6", false);
            yield return GuideChecks("step-6-look-closed");
            yield return PressHex(area2[0], "a gold hex", true);
            yield return PressHex(closed[1], "another closed yard hex at step 6", true);
            yield return Frames(10);
            Debug.Log("SelfTest: step 6 after the extra clicks: selection " + string.Join(",", controller.Selection) +
                " (gold: " + string.Join(",", site.area2) + "); problem \"" + controller.LastProblem + "\".");
            yield return GuideChecks("step-6-extra");
            yield return SaveTutorialWindow("tutorial-step-6-extra");
            // Because the queue holds one hex, the mix of presses on closed and gold hexes must
            // leave exactly one hex selected.
            Check(controller.Selection.Count == 1,
                $"step 6: the extra clicks leave one hex selected, a queue of one ({controller.Selection.Count} selected)");
            var one = area2[0];
            yield return ClickHex(one, "the first gold hex alone");
            // Same order as at step 2: the contents are checked before Raze, and RazeAsksNothing
            // runs a few frames after it.
            RazeHexesHoldOnlyInvasive("step 6, the first gold hex");
            yield return Act(ToolButton(Verb.Raze), "Raze", false);
            yield return Frames(5);
            RazeAsksNothing("step 6, the first gold hex");
            // Gives the raze 4 real seconds before the third pouch card is used on the same hex.
            yield return new WaitForSecondsRealtime(4f);
            yield return Act(Pouch(2), "pouch card 3 (koaiʻa)", false);
            yield return WaitFor(() => PlayerPlantsIn(one.index) > 0, 8f);
            Check(PlayerPlantsIn(one.index) > 0, "the first gold hex holds a plant");
            yield return Frames(10);
            // Waits up to 2 s for the session's pending actions to clear, so the guide checks and
            // capture see the settled planting.
            yield return WaitFor(() => controller.Session == null || controller.Session.Pending.Count == 0, 2f);
            yield return GuideChecks("step-6-one");
            yield return SaveTutorialWindow("tutorial-step-6-one");
            float areaFrom = Time.realtimeSinceStartup;
            // AreaOneAtATime plants the rest of area 2, and TutorialPart logs how long that took
            // from areaFrom.
            yield return AreaOneAtATime(area2);
            TutorialPart("area 2's plantings", areaFrom);
            Check(bootstrap.Controller.Tutorial?.HexInfoUnlocked == true, "step 6: Hex Info is open, as from step 4");
            var planted = area2.Select(cell => PlayerPlantsIn(cell.index)).ToList();
            // Each area 2 hex must hold at least one player plant. The message lists the counts in
            // area order.
            Check(planted.All(n => n > 0), "every hex of area 2 holds a plant (" + string.Join(", ", planted) + ")");
            Check(controller.HexNotes.Count == 0, "the plantings show no reasons at the hexes (" +
                string.Join(" | ", controller.HexNotes.Select(note => note.Text)) + ")");
            HeldSeedsChecks("step 6, area 2's plantings");
            yield return CheckSkillsAside();
            yield return SaveTutorialWindow("tutorial-step-6-planted");
            yield return WaitStep(7, "a native plant in each hex of area 2 ends step 6", LevelColourPlantElevation, false, true);

            // Step 7.
            Check(!controller.BrushSelect, "Add hexes is off at step 7");
            float step7At = Time.realtimeSinceStartup;
            Check(!Locked(ToolButton(Verb.Collect)), "Collect is open at step 7");
            yield return CheckTutorialPerson("step 7", 10);
            TimeOfDayChecks("step 7");
            // Uses the first area 2 hex holding the player's koaiʻa, and falls back to the first
            // area 2 hex when none is found.
            var koaiaHex = area2.FirstOrDefault(cell => PlayerPlantIn(cell.index, "koaia") != null) ?? area2[0];
            // Collects the start hex's entries whose "form" is "tree". The hex must hold the
            // player's ʻilima and none of these.
            var trees = SiteRules.Entries(WorldCells.Hex(controller.World, site.startHex))
                .Where(e => e.Item2["form"]?.Value<string>() == "tree").Select(e => e.Item1).ToList();
            int ilimaSize = StageIn(site.startHex, "ilima");
            Check(PlayerPlantIn(site.startHex, "ilima") != null && trees.Count == 0, string.Format(
                "step 7: the start hex holds the player's ʻilima, a ground cover, and no tree (ʻilima at size {0}; trees: {1})",
                ilimaSize, trees.Count != 0 ? string.Join(", ", trees) : "none"));
            var seedsLine = GameText.TutorialLine("collect", true);
            // Watches the seed countdown for up to 180 s, until the coach says the "collect" line.
            StartCoroutine(WatchSeedCountdown(() => hud.CoachLine == seedsLine, 180f));
            // The ʻilima gets a developer grow only while it is below size 3. The koaiʻa always
            // gets one grow, and the time is kept as grownAt.
            if (ilimaSize < 3)
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = site.startHex });
            controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = koaiaHex.index });
            float grownAt = Time.realtimeSinceStartup;
            Debug.Log(string.Format("SelfTest: step 7: the start hex's ʻilima is at size {0}{1}; Dev › Grow brings the koaiʻa in {2} to 2.",
                ilimaSize, ilimaSize >= 3 ? "" : ", and Dev › Grow brings it to 3", koaiaHex.index));
            yield return new WaitForSecondsRealtime(5f);
            yield return GuideChecks("step-7-waiting");
            yield return SaveTutorialWindow("tutorial-step-7-waiting");
            var koaia = PlayerPlantIn(koaiaHex.index, "koaia");
            // The reveal size comes from Hud.RevealStage for the koaiʻa found, and is 3 when no
            // koaiʻa is found.
            int revealAt = koaia == null ? 3 : Hud.RevealStage(koaia);
            // Passes while the koaiʻa is below its reveal size only if the third card still shows
            // the seed's label. Once the plant is at or past that size, the check passes without
            // reading the label.
            Check(StageIn(koaiaHex.index, "koaia") >= revealAt || PouchName(2) == GameText.SeedLabel("koaia"),
                string.Format("below size {0} the koaiʻa keeps its seed's label (size {1}; {2})",
                    revealAt, StageIn(koaiaHex.index, "koaia"), PouchName(2)));
            // Waits up to 180 s for any player plant to hold seeds. TutorialPart and the log
            // report the time taken from grownAt.
            yield return WaitFor(() => TutorialGuide.PlayerPlantWithSeeds(controller.World, controller.Tutorial) != null, 180f);
            TutorialPart("the first seeds", grownAt);
            Debug.Log(string.Format("SelfTest: a player's plant held seeds {0:0} s after Dev › Grow at step 7 (in {1}).",
                Time.realtimeSinceStartup - grownAt,
                TutorialGuide.PlayerPlantWithSeeds(controller.World, controller.Tutorial) ?? "no hex"));
            Check(hud.CoachLine == seedsLine, "Aunty says the plant has seeds (" + hud.CoachLine + ")");
            yield return SeedsCardChecks(start);
            yield return Frames(5);
            yield return GuideChecks("step-7-countdown");
            float sizeFrom = Time.realtimeSinceStartup;
            // A second grow is sent only if the koaiʻa is still below its reveal size and less
            // than 50 s have passed since the first grow.
            if (StageIn(koaiaHex.index, "koaia") < revealAt && Time.realtimeSinceStartup - grownAt < 50f)
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = koaiaHex.index });
            yield return WaitFor(() => PouchName(2) == "Koaiʻa", WatchSeconds);
            TutorialPart("the koaiʻa's size 3", sizeFrom);
            int size = StageIn(koaiaHex.index, "koaia");
            // The size must equal the reveal size exactly, so the name appears at that size and
            // not after it.
            Check(PouchName(2) == "Koaiʻa" && size == revealAt, string.Format(
                "the first koaiʻa reveals its name at size {0} (size {1}; pouch {2}; floating {3})",
                revealAt, size, PouchName(2), hud.RevealedNameForTest ?? "none"));
            yield return Frames(10);
            Check(PouchPicture(2) == "portraits/koaia.png", "with its name the card shows the grown plant (" + PouchPicture(2) + ")");
            if (hud.RevealedNameForTest != null) yield return SaveTutorialWindow("tutorial-name-reveal");
            // Waits up to 8 s for the floating revealed name to clear before clicking away from
            // the seed hex.
            yield return WaitFor(() => hud.RevealedNameForTest == null, 8f);
            lookHex = koaiaHex.index;
            yield return ClickHex(koaiaHex, "the koaiʻa's hex (away from the ʻilima with seeds)");
            yield return Frames(10);
            yield return GuideChecks("step-7-seeds");
            // The guide must mark the start hex as the hex with seeds, which shows its ʻilima
            // seeded first.
            var seedHex = TutorialGuide.PlayerPlantWithSeeds(controller.World, controller.Tutorial);
            Check(seedHex == site.startHex, "step 7: the hex with seeds that the guide marks is the start hex, its ʻilima's (" +
                (seedHex ?? "none") + ")");
            yield return SaveTutorialWindow("tutorial-step-7");
            // An optional -tutorialSproutWait value, parsed with the invariant culture, sets how
            // long to wait for a naturally sprouted native. If one is found, the camera is framed
            // on its cell before the sprout guide checks.
            var sproutWait = LaunchArguments.Value("-tutorialSproutWait");
            if (sproutWait != null && float.TryParse(sproutWait, NumberStyles.Float, CultureInfo.InvariantCulture, out var sproutSeconds)) {
                yield return WaitFor(() => NaturalNativeInYard(site) != null, sproutSeconds);
                var seedlings = NaturalSeedlings();
                Debug.Log(string.Format("SelfTest: step 7 natural seedlings after {0:0} s: {1}.",
                    Time.realtimeSinceStartup - step7At, seedlings.Count != 0 ? string.Join("; ", seedlings) : "none"));
                var natural = NaturalNativeInYard(site);
                if (natural.HasValue) {
                    if (bootstrap.Site.CellsByIndex.TryGetValue(natural.Value.Item2, out var sprout))
                        bootstrap.CameraController.Frame(SiteFrame.ToUnity(sprout.x, bootstrap.GroundY(sprout.x, sprout.z), sprout.z),
                            20f, GrassStreakRows, bootstrap.CameraController.Yaw);
                    yield return GuideChecks("step-7-sprout");
                }
            }
            Debug.Log(string.Format("SelfTest: step 7 began {0:0} s ago.", Time.realtimeSinceStartup - step7At));
            // On resume runs the time of day is checked on both sides of the planetary trip, and
            // hud and controller are read again from bootstrap.
            if (ResumeTestRequested) {
                TimeOfDayChecks("step 7, before a trip to the planetary view");
                yield return TutorialPlanetTrip();
                hud = bootstrap.Interface;
                controller = bootstrap.Controller;
                TimeOfDayChecks("step 7, after a trip to the planetary view");
            }
            // Waits up to OfflineStartSeconds for seeds again, because the world may have changed
            // while the test was away from it.
            yield return WaitFor(() => TutorialGuide.PlayerPlantWithSeeds(controller.World, controller.Tutorial) != null,
                OfflineStartSeconds);
            yield return ClickHex(start, "the start hex (its ʻilima holds seeds)");
            yield return Frames(10);
            yield return GuideChecks("step-7-selected");
            // On touch, selecting the hex with seeds should open Hex Info within 3 s, and its
            // labels must include the ʻilima's name.
            if (playTouch) yield return WaitFor(() => hud.PlantDisplayShown, 3f);
            Check(!playTouch || hud.PlantDisplayShown, "step 7: the hex with seeds shows Hex Info");
            if (playTouch) {
                var info = InterfaceElementAny(e => e.name == "plant-display");
                var names = info?.Query<Label>().Where(l => !string.IsNullOrEmpty(l.text)).ToList()
                    .Select(l => l.text).ToList();
                Check(names != null && names.Any(n => n.Contains("ʻIlima")), "step 7: Hex Info names the hex's ʻilima (" +
                    (names != null ? string.Join(" | ", names) : "no list") + ")");
            }
            yield return SaveTutorialWindow("tutorial-step-7-seed-hex");
            bool areaViewed = false;
            // Outside batch mode the player's view is moved over area 2. areaViewed records
            // whether step 7 was still current afterwards, for the yard widening checks at step 8.
            if (!Application.isBatchMode) {
                yield return PlayerView(area2View);
                areaViewed = controller.Tutorial?.Step == 7;
            }
            yield return Act(ToolButton(Verb.Collect), "Collect", false);
            yield return WaitFor(() => controller.Tutorial == null || controller.Tutorial.Step >= 8, 8f);
            // With no tutorial, the lifted comparison is false, so a retry happens only when a
            // tutorial exists below step 8. In that case the state is logged, the pending queue is
            // allowed to clear, and Collect is pressed a second time.
            if (controller.Tutorial?.Step < 8) {
                var plants = SiteRules.Residents(WorldCells.Hex(controller.World, site.startHex))
                    .Select(p => p.ToString(Formatting.None));
                Debug.Log(string.Format("SelfTest: the collect did not end step 7: problem ({0}), selection {1}, plants {2}," +
                    " pending {3}, collected {4}.", controller.LastProblem, string.Join(",", controller.Selection),
                    string.Join("; ", plants), controller.Session?.Pending.Count, controller.Tutorial?.Collected));
                yield return WaitFor(() => controller.Session == null || controller.Session.Pending.Count == 0,
                    LevelColourPlantElevation);
                yield return Act(ToolButton(Verb.Collect), "Collect (again)", false);
            }
            yield return WaitStep(8, "collecting the ʻilima's seeds, a ground cover's, ends step 7 and opens the yard",
                LevelColourPlantElevation, false, true);

            // Step 8.
            yield return Frames(10);
            yield return WidenChecks(site.yard, "yard", "step 8", areaViewed);
            if (gifts) yield return GiftChecks(site, 3, "step 8");
            TimeOfDayChecks("step 8");
            DecorateChainUnlit("step 8");
            yield return DecoratePresent("step 8", false);
            // The start hex and area 2 are the step hexes. Every player entry in the other yard
            // hexes must lack a "planted" field, showing it came up from a dropped seed.
            var stepHexes = site.area2.Append(site.startHex).ToHashSet();
            var strays = site.yard.Where(h => !stepHexes.Contains(h))
                .SelectMany(h => SiteRules.Entries(WorldCells.Hex(controller.World, h))).ToList();
            Debug.Log("SelfTest: at step 8, player-side plants outside the step hexes: " +
                (strays.Count != 0 ? string.Join("; ", strays.Select(e => e.Item1)) : "none") + ".");
            Check(strays.All(e => e.Item2["planted"] == null),
                "every plant outside the step hexes came up from a dropped seed, none from a planting");
            Check(bootstrap.SelectionMarks.TutorialLockedHexes == 0, "nothing in the yard looks locked at step 8");
            if (ResumeTestRequested) {
                yield return TutorialResumeMidway();
                hud = bootstrap.Interface;
                controller = bootstrap.Controller;
            }
            // The finally block restores the default filters and the raze confirmation whether the
            // block completes or an exception leaves it.
            try {
                // Sets the account to "all" and waits up to 5 s for that to take effect. During
                // the tutorial, the Raze filter in force must still be "invasive".
                controller.SetRazeFilter("all");
                controller.SetCollectFilter("all");
                yield return WaitFor(() => controller.AccountRazeFilter == "all" && controller.AccountCollectFilter == "all", 5f);
                Check(controller.AccountRazeFilter == "all" && controller.RazeFilter == "invasive",
                    "at step 8, with the account on all, Raze takes only invasive plants (" + controller.RazeFilter +
                    "; the account's " + controller.AccountRazeFilter + ")");
                if (Hud.Frame5) {
                    yield return ClickHex(bootstrap.Site.CellsByIndex[site.yard.First()], "a yard hex, with the goal rows showing");
                    yield return new WaitForSecondsRealtime(0.5f);
                    var chip = InterfaceElementAny(e => e.name == "coach-chip");
                    var block = InterfaceElementAny(e => e.name == "selection-block");
                    Check(controller.Selection.Count > 0 && Visible(chip), "with a hex selected, Aunty's chip stays");
                    // The chip passes when it is absent or the block is hidden. Otherwise the two
                    // bounds must not meet by OverlayStack.Meet, using ClickRiseRatio as the
                    // distance.
                    Check(chip == null || !Visible(block) || !OverlayStack.Meet(chip.worldBound, block.worldBound, ClickRiseRatio),
                        string.Format("Aunty's chip stands clear of the selection block (chip {0}, block {1})",
                            chip?.worldBound, block?.worldBound));
                    Debug.Log(string.Format("Tutorial play: at step 8 with a hex selected, Aunty's chip {0} (panel height {1})",
                        chip != null && chip.ClassListContains("stack-collapsed") ? "dropped its goal rows" : "kept its goal rows",
                        chip?.panel?.visualTree.layout.height));
                    // Shows a test toast for 5 s. It must become visible and must not overlap a
                    // visible selection block, and it is hidden right after the check.
                    hud.Toast.ShowInfo("A note beside the block.", 5f, null);
                    yield return Frames(4);
                    yield return WaitFor(() => Visible(hud.Toast.Element), 2f);
                    var toast = hud.Toast.Element;
                    Check(Visible(toast) && toast.resolvedStyle.visibility == Visibility.Visible
                            && (block == null || !Visible(block) || !toast.worldBound.Overlaps(block.worldBound)),
                        string.Format("with a hex selected, a toast shows clear of the selection block (toast {0}, block {1})",
                            toast.worldBound, block?.worldBound));
                    hud.Toast.Hide();
                    Check(!playTouch || hud.PlantDisplayShown, "step 8: Hex Info shows with a yard hex selected");
                    yield return CheckPlantListOpens("tutorial-step-8-hex-info", false);
                    Check(Locked(AllSeeds()), "step 8: Assign waits for the win");
                    yield return TapSelectionClose();
                }
                var razeGear = RazeGear();
                Check(razeGear != null && !Visible(razeGear), "step 8 keeps Raze's filter gear hidden");
                var collectGear = CollectGear();
                Check(collectGear != null && !Visible(collectGear), "step 8 keeps Collect's filter gear hidden");
                // The collect filter in force stays "non-invasive" while the account holds "all",
                // so the tutorial's defaults win over the account.
                Check(controller.CollectFilter == "non-invasive" && controller.AccountCollectFilter == "all",
                    "at step 8 Collect takes its default filter, whatever the account holds (" + controller.CollectFilter +
                    "; the account's " + controller.AccountCollectFilter + ")");
                // A held Raze must open neither the filter menu nor a raze question. Any menu that
                // did open is closed, so later steps start without it.
                yield return RazeFilterShortcut("Raze (held)");
                yield return Frames(3);
                Check(!hud.FilterMenuOpen && controller.PendingRaze == null,
                    $"at step 8 Raze's filter menu does not open (open {hud.FilterMenuOpen}, raze question {controller.PendingRaze != null})");
                if (hud.FilterMenuOpen) hud.CloseFilterMenu();
                // The first goal row must end with "/" and the yard's hex count, for example "/12"
                // for 12 hexes, and must start with the expected wording.
                var firstGoal = hud.GoalRowTextForTest(TutorialGuide.YardGoal.Hexes);
                Check(firstGoal != null && firstGoal.EndsWith($"/{site.yard.Count}"),
                    $"the goal card counts the yard's {site.yard.Count} hexes ({firstGoal})");
                Check(firstGoal != null && firstGoal.StartsWith("A native plant (reaches size 3) in every yard hex "),
                    "the first goal row's words (" + firstGoal + ")");
                // WatchGoalTicks fills goalTicksEarly and goalTicksWatched, which are checked
                // after the win.
                StartCoroutine(WatchGoalTicks());
                yield return SaveTutorialWindow("tutorial-step-8");
                yield return GuideChecks("step-8");
                yield return DevPanelChecks("step-8");
                float otherFrom = Time.realtimeSinceStartup;
                yield return CollectIntoOtherSeeds();
                TutorialPart("the kī's or mango's seeds", otherFrom);
                // Picks the first yard hex outside the step hexes that holds an invasive entry, so
                // the planting sees weeds and the coach's weed line can be checked.
                var weedy = bootstrap.Site.CellsByIndex[site.yard.First(h => !stepHexes.Contains(h)
                    && SiteRules.Entries(WorldCells.Hex(controller.World, h)).Any(e => (bool?)e.Item2["invasive"] == true))];
                yield return ClickHex(weedy, "a weedy yard hex");
                yield return WaitQueueIdle("step 8, before planting the weedy yard hex");
                // The fifth pouch card is planted into the weedy hex before razing. The Raze that
                // follows must clear the invasive entries and keep the player's native plant.
                yield return Act(Pouch(4), "pouch card 5 (wiliwili)", false);
                yield return WaitFor(() => PlayerPlantsIn(weedy.index) > 0, 20f);
                Check(hud.CoachLine == "Weeds slow plants down. Raze them first.",
                    "planting in a weedy hex: Aunty says weeds slow plants down (" + hud.CoachLine + ")");
                yield return Act(ToolButton(Verb.Raze), "Raze", false);
                yield return Frames(5);
                RazeAsksNothing("step 8");
                yield return SaveTutorialWindow("tutorial-step-8-razing");
                yield return WaitFor(() => SiteRules.Entries(WorldCells.Hex(controller.World, weedy.index))
                    .All(e => (bool?)e.Item2["invasive"] != true), 20f);
                Check(PlayerPlantsIn(weedy.index) > 0,
                    $"step 8: Raze in the weedy hex keeps the native plant ({PlayerPlantsIn(weedy.index)} player plants)");
                yield return FinishYard(site, stepHexes);
                yield return WaitStep(9, "a native plant (size 3) in every yard hex, 4 species and no weeds win the tutorial",
                    LevelColourPlantElevation, false, false);

                // The win.
                yield return WaitFor(() => TutorialGuide.YardGoals.All(hud.GoalTickedForTest), 3f);
                Check(TutorialGuide.YardGoals.All(hud.GoalTickedForTest), "after the win the goal card ticks all three rows");
                Check(goalTicksEarly == 0 && goalTicksWatched > 0,
                    $"the goal card never ticked all three rows before the authority declared the win" +
                    $" ({goalTicksEarly} of {goalTicksWatched} frames)");
                yield return WaitFor(() => hud.WinSweepRanForTest, 5f);
                bool swept = hud.WinSweepRanForTest;
                Check(swept, "the win sweeps over the yard before the score");
                // The running state is tested again after the fade wait, because the sweep can end
                // during that wait. Fade and camera checks and the capture happen only while it
                // still runs.
                if (hud.WinSweepRunningForTest) {
                    yield return WaitFor(() => hud.SweepFadeForTest >= 1f, 3f);
                    if (hud.WinSweepRunningForTest) {
                        Check(hud.SweepFadeForTest >= 1f, $"the interface fades for the sweep ({hud.SweepFadeForTest:F2})");
                        Check(bootstrap.CameraController.Guiding, "the camera moves through the sweep");
                        yield return SaveTutorialWindow("tutorial-win-sweep");
                    }
                }
                yield return WaitFor(() => InterfaceElement(e => e.name == "win-dialog") != null, 19f);
                Check(InterfaceElement(e => e.name == "win-dialog") != null, "the win dialog shows");
                Check(hud.WinClearedHexesForTest > 0 && controller.Selection.Count == 0 && controller.SelectedAnimal == null,
                    $"the win clears the selection ({hud.WinClearedHexesForTest} hexes were selected at the win," +
                    $" {controller.Selection.Count} now)");
                yield return SaveTutorialCapture("tutorial-win");
                var winWindow = InterfaceElement(e => e.ClassListContains("win-window"));
                if (winWindow != null) {
                    var layer = hud.DialogLayerForTest;
                    if (layer != null) {
                        // gapAbove is the window's top minus the bottom of what is above it, and
                        // gapBelow is the layer's bottom minus the window's bottom. For example,
                        // above ending at 100, a window from 200 to 600 and a layer ending at 700
                        // give gaps of 100 and 100, which counts as centred. A window reaching the
                        // layer's padded bottom (within 1 pt) also passes.
                        var (above, aboveBottom, placedTop) = hud.WinPlaceForTest;
                        var rect = winWindow.worldBound;
                        float bottom = layer.worldBound.yMax;
                        float room = bottom - layer.resolvedStyle.paddingBottom;
                        float gapAbove = rect.yMin - aboveBottom;
                        float gapBelow = bottom - rect.yMax;
                        Check(Mathf.Abs(rect.yMin - placedTop) < 1f,
                            $"the win window stands where it was placed (its top at {rect.yMin:F1} pt, placed at {placedTop:F1})");
                        Check(Mathf.Abs(gapAbove - gapBelow) < ClickRiseRatio || Mathf.Abs(rect.yMax - room) < 1f, string.Format(
                            "the win window stands centred under what is above it, r1428 (under {0}: {1:F1} pt above it," +
                            " {2:F1} pt below it to the screen's edge, its bottom at {3:F1} pt, the room's at {4:F1})",
                            above, gapAbove, gapBelow, rect.yMax, room));
                    }
                }
                Check(InterfaceElement(e => e.name == "score-panel")?.ClassListContains("win-glass") ?? false,
                    "the score's panel is see-through");
                Check(!hud.WinSweepRunningForTest && hud.SweepFadeForTest < 1f, "the interface comes back with the score");
                if (swept) CrownChecks("the win's sweep");
                Check(TutorialProgress.State("backyard") == TutorialState.Done, "this device records the tutorial as done");
                // When a win film coroutine is stored, it is awaited and cleared, and ScoreChecks
                // is told whether it had to capture without one.
                bool filmed = winFilm != null;
                if (filmed) {
                    yield return winFilm;
                    winFilm = null;
                }
                yield return ScoreChecks("tutorial-won-counting", !filmed);
                var winDialog = InterfaceElement(e => e.name == "win-dialog");
                if (winDialog != null) {
                    // The coach is told a shade line while the win window is up. The aside must
                    // wait (its until-time stays 0) with the win's line still shown, both before
                    // and after DialogAtSizes, and it is ended afterwards.
                    var winLine = GameText.TutorialLine(controller.Tutorial.Id, controller.Tutorial.StepId, false);
                    hud.SayForTest(GameText.TutorialShade(null));
                    yield return WaitFor(() => hud.CoachAsideUntilForTest == 0f, 6f);
                    Check(hud.CoachAsideUntilForTest == 0f && hud.CoachLine == winLine,
                        "over the win window Aunty's chip says the win's line, and an aside waits (" + hud.CoachLine + ")");
                    yield return DialogAtSizes(winDialog);
                    Check(hud.CoachAsideUntilForTest == 0f && hud.CoachLine == winLine,
                        "at every size the aside still waits under the win's line (" + hud.CoachLine + ")");
                    hud.EndAsideForTest();
                }
                yield return SaveTutorialWindow("tutorial-won");
                yield return Act(InterfaceElement(e => e is Button b && b.text == "Stay here"), "Stay here", false);
                yield return FieldOpeningChecks("Stay here");
                yield return Frames(10);
                Check(!hud.DialogOpen && bootstrap.siteId == "backyard", "Stay here keeps the player in the yard");
                var won = controller.Tutorial;
                // The hex that was refused at step 5 must not be locked once the tutorial is won.
                Check(won != null && won.Won && !won.Locked(outside.index, null), "nothing locks after the win");
                yield return SelectForVerbsAfterWin(site);
                yield return WaitFor(() => controller.Selection.Count > 0, 3f);
                yield return new WaitForSecondsRealtime(SwayCalmLevel);
                TutorialToolChecks(WonPoint, playTouch);
                yield return DecoratePresent("the win", true);
                // After the win the filter in force follows the account's "all" again, unlike at
                // step 8.
                Check(controller.RazeFilter == "all",
                    "after the win the raze filter is the account's again, all (" + controller.RazeFilter + ")");
                yield return SelectForVerbsAfterWin(site);
                var razeGearAfter = RazeGear();
                Check(razeGearAfter != null && Visible(razeGearAfter), "after the win Raze's filter gear shows");
                var collectGearAfter = CollectGear();
                Check(collectGearAfter != null && Visible(collectGearAfter), "after the win Collect's filter gear shows");
                Check(controller.CollectFilter == "all",
                    "after the win the collect filter is the account's again, all (" + controller.CollectFilter + ")");
                if (Hud.Frame5 && playTouch) Check(!Locked(AllSeeds()), "after the win Assign shows");
                yield return RazeFilterShortcut("Raze (held, after the win)");
                yield return Frames(3);
                Check(hud.FilterMenuVerb == Verb.Raze && controller.PendingRaze == null, string.Format(
                    "after the win a {0} opens Raze's filter menu ({1}; raze question {2})",
                    playTouch ? "held Raze cell" : "right-click on Raze",
                    hud.FilterMenuVerb?.ToString() ?? "none", controller.PendingRaze != null));
                if (hud.FilterMenuOpen) hud.CloseFilterMenu();
                yield return TutorialCompletionChecks(site);
                // The account defaults are restored before the collects outside the open area,
                // which rely on them. The third argument is false when the world runs in God mode.
                controller.SetRazeFilter("invasive");
                controller.SetCollectFilter("non-invasive");
                yield return WaitFor(() => controller.AccountRazeFilter == "invasive"
                    && controller.AccountCollectFilter == "non-invasive", 5f);
                yield return CollectOutsideTheOpenArea(WonPoint, true, !GameplayConfig.God(controller.World));
                yield return CollectOutsideTheOpenArea("outside", false, !GameplayConfig.God(controller.World));
            } finally {
                if (controller.AccountRazeFilter != "invasive") controller.SetRazeFilter("invasive");
                if (controller.AccountCollectFilter != "non-invasive") controller.SetCollectFilter("non-invasive");
                if (controller.AccountRazeSkipsConfirmation) controller.SetRazeSkipsConfirmation(false);
            }
            // On touch runs, every step listed in GoldTapStepIds must appear among the steps where
            // one tap selected a gold hex.
            if (playTouch)
                foreach (var goldStep in GoldTapStepIds)
                    Check(goldTapSteps.Contains(goldStep), "at step " + goldStep +
                        " one tap on a gold hex selected it, with another hex selected before (such taps at: " +
                        string.Join(", ", goldTapSteps) + ")");
            if (ResumeTestRequested) yield return TutorialResumeAfterWin();
            // A fresh run started with -tutorialResetTest runs the reset test and ends there,
            // without the restart below.
            if (!replayingFirstRun) {
                var resetTest = LaunchArguments.Value("-tutorialResetTest");
                if (resetTest != null) {
                    yield return TutorialResetTest(resetTest);
                    yield break;
                }
            }

            // The restart.
            yield return RestartInMenu("the won yard", true);
            yield return WaitFor(() => InterfaceElement(e => e.name == "restart-dialog") != null, 3f);
            var question = InterfaceElement(e => e.name == "restart-dialog");
            if (question != null) yield return DialogAtSizes(question);
            yield return Act(InterfaceElement(e => e is Button b && b.text == "Restart"), "Restart (the question)", true);
            yield return WaitStep(1, "Restart goes back to step 1", 20f, true, false);
            yield return Frames(3);
            TimeOfDayChecks("after Restart");
            yield return WaitFor(() => TutorialProgress.State("backyard") == TutorialState.InProgress, 5f);
            Check(TutorialProgress.State("backyard") == TutorialState.InProgress,
                $"after Restart this device records the tutorial in progress again ({TutorialProgress.State("backyard")})");
            // Closes the playthrough with the overlap summary gathered during the run.
            OverlapSummary();
        }

        /// <summary>Finishes the yard as a player would: the yard hexes outside the step hexes that hold
        /// no player plant are planted from the pouch cards in turn, then the yard is grown with Dev's
        /// grow until its goals are met, for at most a minute.</summary>
        IEnumerator FinishYard(SiteData.TutorialData site, HashSet<string> stepHexes)
        {
            var controller = bootstrap.Controller;
            int cards = Mathf.Max(1, SiteViewModel.Build(controller).Pouch.Count(p => p.Species != null));
            var open = site.yard.Where(h => !stepHexes.Contains(h) && PlayerPlantsIn(h) == 0)
                .Select(h => bootstrap.Site.CellsByIndex[h]).ToList();
            for (int i = 0; i < open.Count; i++)
                yield return PlantHex(open[i], i % cards);
            bool Met() => TutorialGuide.CountYard(controller.World, bootstrap.Site, controller.Tutorial, controller.Catalog) is var yard
                && TutorialGuide.YardGoals.All(yard.Met);
            float until = Time.realtimeSinceStartup + 60f;
            while (!Met() && Time.realtimeSinceStartup < until)
            {
                foreach (var hex in site.yard)
                    controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = hex });
                yield return new WaitForSecondsRealtime(2f);
            }
            Check(Met(), "step 8: the yard meets its goals, a native of the goal's size in every hex, the species and no weeds");
        }
    }
}
