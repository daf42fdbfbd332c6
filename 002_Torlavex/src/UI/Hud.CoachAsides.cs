/*
 * Drives the lesson side of the overlay: it locks and unlocks tools from the tutorial's unlock
 * flags, runs a single timed coach aside, watches the world for changes in the player's plants and
 * for shade-stopped trees, and sizes and places the lesson-complete window. Say only queues a line
 * in coachExtra, and AsideTurn decides each turn whether that line may show, restarting its ten
 * seconds whenever it is held back. WatchPlayerPlants and WatchOtherSeeds compare each call with a
 * snapshot from the previous one, so their first call only records a baseline and says nothing.
 * Most changes set dirty so the overlay redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.Tutorials;
using Torlavex.World;

namespace Torlavex.UI {
    public sealed partial class Hud : MonoBehaviour, IFieldProjector {
        // The phone's build of the lesson page: the coach chip, the tool locks a lesson applies, and the
        // kit parts a lesson has not unlocked yet.
        private void ApplyTutorialPhone() {
            // The coach chip is absent until the frame is built, so no lock is touched before
            // that.
            if (frCoach == null) return;
            BeginLockPass(LockPass.Touch);
            // Lesson locks apply only when a tutorial runs and SiteMode is on; everywhere else
            // phoneTutorial is false and every lock below is lifted.
            var phoneTutorial = tutorial != null && SiteMode;
            frCoachSoft.Set(phoneTutorial, CoachCardCanArrive);
            Show(frCoachRestart, false);
            if (Frame5) SetBarHeight5(fr5CoachBar, Frame5Layout.BoxLine(tabletActive));
            // These three kit parts stay locked until their own unlock flag is set, and open
            // outside a phone tutorial.
            LockSlot(fr5Assign, phoneTutorial && !tutorial.AssignUnlocked);
            LockSlot(fr5PouchStrip, phoneTutorial && !tutorial.PouchUnlocked);
            LockSlot(fr5WoodSwitch, phoneTutorial && !tutorial.ChipperUnlocked);
            // A verb's filters stay hidden until the lesson unlocks them.
            foreach (var verb in new[] { Verb.Raze, Verb.Collect }) {
                // Cells without a "verb-gear" child are skipped; outside any tutorial the filters
                // are always shown.
                if (frCells.TryGetValue(verb, out var cell) &&
                    cell.Button.Q(null, "verb-gear") is { } filters)
                    Show(filters, tutorial == null || tutorial.FiltersUnlocked);
            }
            PlaceFrame5TutorialPile(phoneTutorial ? tutorial : null);
            root.EnableInClassList(TutorialWorldClass, phoneTutorial);
            if (!phoneTutorial) {
                // Not a tutorial (or not a mode where the frame renders): whatever locks a lesson applied
                // clear again, so a field can never be stuck with a greyed-out tool.
                foreach (var slot in lockedByTutorial.Keys.ToList()) LockSlot(slot, false);
                return;
            }
            // The mission panels stay hidden for the whole lesson.
            Show(frMission, false);
            Show(frMissionNew, false);
            foreach (var (verb, cell) in frCells) {
                var locked = !tutorial.Unlocked(verb);
                // The cell's root is passed as well, so the lock covers the whole cell and not
                // only its button.
                LockSlot(cell.Button, locked, cell.Root);
                // A locked tool reads as a locked tool, not as a dim button.
                if (locked) cell.Root.RemoveFromClassList("fr-dim");
            }
            LockSlot(frBrush, !tutorial.Unlocked(Verb.Brush));
            LockSlot(frAnimalFollow, !tutorial.Unlocked(Verb.Follow));
            LockSlot(frAnimalShoo, !tutorial.Unlocked(Verb.Shoo));
            // Every pouch slot, and the all-seeds button after it, follows the single
            // PouchUnlocked flag.
            foreach (var slot in frSlotCells) LockSlot(slot.Root, !tutorial.PouchUnlocked);
            LockSlot(frAllSeeds, !tutorial.PouchUnlocked);
            LockSlot(frBank, !tutorial.SeedBankUnlocked);
            LockSlot(frMenuSeedBank, !tutorial.SeedBankUnlocked);
        }

        // The stage a plant grows up to: its birth cap, further limited by its anchor's age cap.
        public static int MatureStage(JObject plant) {
            // A missing birthStageCap counts as 5, and any value is clamped into 2 to 5.
            var cap = Math.Clamp((int?)plant["birthStageCap"] ?? 5, 2, 5);
            if (!WorldAnchors.PlantAnchor.TryRead(plant, out var anchor)) return cap;
            // The anchor's age cap adds one stage per whole 65, and the 1e-9 keeps an exact
            // multiple from flooring one low: AgeCap 130 gives 1 + 2 = 3, so a birth cap of 5
            // becomes 3, while AgeCap 0 gives 1, which is clamped up to 2.
            return Math.Clamp(Math.Min(cap, 1 + (int)Math.Floor(anchor.AgeCap / 65d + 1e-9)), 2, 5);
        }

        // A plant's name is shown once it reaches this stage.
        public static int RevealStage(JObject plant) => Math.Min(3, MatureStage(plant));

        /// <summary>
        /// Anchored plants have their growth evaluated at the given time, and others use their
        /// stored growth; a missing value counts as 1, and the cast truncates, so growth 2.7 is
        /// stage 2.
        /// </summary>
        private static int StageNow(JObject plant, long now) {
            var growth = WorldAnchors.PlantAnchor.TryRead(plant, out var anchor)
                ? WorldAnchors.Evaluate(in anchor, now).Growth
                : (double?)plant["growth"];
            return (int)(growth ?? 1d);
        }

        // --- aside turns -----------------------------------------------------------

        // An aside waits while a teaching card is open or pending, and for a few seconds after the step
        // line appears.
        private bool AsideWaits => TeachCardOpen || teachPending != null || stepLineSince is not float since ||
                                   Time.unscaledTime < since + 5f;
        // The win dialog holds the asides back.
        private bool WinHoldsAsides => tutorial is { Won: true } && (winPending || DialogOpen);
        /// <summary>
        /// Reports 0 until the aside has actually been put on screen.
        /// </summary>
        public float CoachAsideUntilForTest => coachExtra == null || !coachExtraShown ? 0f : coachExtraUntil;
        public string CoachAsideForTest => coachExtra;
        /// <summary>When the aside with these words showed: seconds after the step line came back, and the
        /// instruction under it. Null until it shows.</summary>
        public (float, string)? AsideWhenItShowedForTest(string line) => coachExtra == line && coachExtraShown && stepLineSince is float since
            ? (coachExtraUntil - AsideSeconds - since, coachTip?.text) : null;
        public void SayForTest(string line) => Say(line);
        public void ShowCoachForTest() {
            // Clearing the arrangement makes it rebuild with the chip unfolded and the hex panel
            // closed.
            coachFoldChoice = false; fr5HexOpen = false; frArrangement = null;
            if (Frame5) AccordionChanged5();
            dirty = true;
        }
        public bool? CoachFoldChoiceForTest {
            get => coachFoldChoice;
            set { coachFoldChoice = value; frArrangement = null; if (Frame5) AccordionChanged5(); dirty = true; }
        }
        public bool CoachBusyForGlint => tutorial != null &&
            (TeachCardOpen || teachShrinking || teachPending != null || AsideWaits);

        // A one-shot aside on the coach chip; replaces (and restarts) any aside still running.
        private void Say(string line) {
            // coachExtraShown starts false, so AsideTurn sets a fresh ten seconds when the line
            // first appears, and the deadline set here is replaced then.
            coachExtra = line; coachExtraShown = false; coachExtraUntil = Time.unscaledTime + AsideSeconds;
            dirty = true;
        }
        private void AsideTurn() {
            var now = Time.unscaledTime;
            // The step line's start time is cleared while a teaching card is open or pending or
            // the coach is not wanted, and otherwise keeps its first value, so AsideWaits can
            // count five seconds from it.
            stepLineSince = TeachCardOpen || teachPending != null || !coachSoft.Wanted
                ? null : stepLineSince ?? now;
            // While HoldCoachLineForTest is set, an aside never expires.
            if (coachExtra == null || HoldCoachLineForTest) return;
            // A held aside restarts its ten seconds once it is allowed on screen again.
            if (AsideWaits || WinHoldsAsides) {
                // Marking the aside as not shown makes it get a fresh ten seconds when it returns,
                // instead of expiring off screen.
                coachExtraShown = false;
                return;
            }
            if (!coachExtraShown) {
                // Example: an aside first shown at 100 s stays until 110 s, and the first turn
                // after that ends it.
                coachExtraShown = true; coachExtraUntil = now + AsideSeconds;
            } else if (now > coachExtraUntil) {
                EndAside();
            }
        }
        public void EndAsideForTest() { EndAside(); dirty = true; }
        private void EndAside() { coachExtra = null; coachExtraShown = false; coachExtraUntil = 0f; }

        // A native volunteer sprouted on the backyard: the coach says so once per tutorial.
        private void OnVolunteerGreeted(string id, string hex, string species, bool native) {
            // The controller's tutorial is preferred, and the cached field is the fallback.
            var tutorial = controller?.Tutorial ?? this.tutorial;
            if (!native || tutorial == null || !tutorial.IsBackyard || tutorial.Won) return;
            // A null hex is allowed through; only a known hex outside the yard stops the aside.
            if (hex != null && !tutorial.Site.yard.Contains(hex)) return;
            // MarkSaid fails for a key already recorded for this tutorial, which keeps this aside
            // to one per tutorial.
            if (!TutorialProgress.MarkSaid(tutorial.Id, SproutedAsideKey)) return;
            Debug.Log($"Coach: the self-sown native aside, with the glint of {id}.");
            Say("Look, a native seedling sprouted on its own! The land is starting to help.");
            // Unfold the chip so the aside can be read.
            if (Frame5 && touchActive && !Frame5BlockBusy && !MenuHasBox && !fr5HexOpen && CoachFolded) {
                // Clearing the arrangement before AccordionChanged5 lets the chip unfold on the
                // next layout.
                coachFoldChoice = false; frArrangement = null; AccordionChanged5();
            }
        }

        private void SayOnce(string key, string line) {
            // Relies on the tutorial field being set; the key is recorded per tutorial id.
            if (TutorialProgress.MarkSaid(tutorial.Id, key)) Say(line);
        }

        // Notes a newly collected seed kind in the carried seed bank, once per tutorial.
        private void WatchOtherSeeds() {
            // A world without a carried seed bank gives an empty list rather than null.
            var carried = (controller.World?["seedBank"]?["carried"] as JArray)?.OfType<JObject>()
                          ?? Enumerable.Empty<JObject>();
            // A kind counts only while its fresh plus dry stock is above zero, and entries with no
            // species are dropped.
            var kinds = carried
                .Where(stock => ((long?)stock["fresh"] ?? 0L) + ((long?)stock["dry"] ?? 0L) > 0L)
                .Select(stock => (string)stock["species"])
                .Where(kind => kind != null)
                .ToList();
            // Nothing is said on the first call, since otherSeedsKnown is still false; afterwards
            // only kinds absent at the previous call count as new.
            if (otherSeedsKnown && tutorial.CollectsToOtherSeeds && kinds.Any(kind => !otherSeedKinds.Contains(kind)))
                SayOnce("other-seeds", "Good find! We'll keep these with your other seeds.");
            otherSeedKinds.Clear();
            otherSeedKinds.UnionWith(kinds);
            otherSeedsKnown = true;
        }

        /// <summary>
        /// False until the first snapshot is taken, and set false again when the step goes
        /// backwards.
        /// </summary>
        private bool playerPlantsKnown;
        /// <summary>
        /// The tutorial step seen on the previous call, used to detect a rewind.
        /// </summary>
        private int watchStep;
        /// <summary>
        /// Keyed by plant id; the hex element holds the yard index the plant was found at.
        /// </summary>
        private readonly Dictionary<string, (string hex, string species, bool native)> playerPlants = new();
        // For every suppressed player plant, the time (epoch ms) it dies of shade.
        private readonly Dictionary<string, long> playerPlantShadeDeath = new();

        private void WatchPlayerPlants() {
            var world = controller.World;
            // Server time in epoch ms, the same clock as suppressedAt and the shade death times.
            long now = (long)bootstrap.ServerNow;
            // A step rewound: forget what was known so old residents are not spoken of again.
            if (tutorial.Step < watchStep) playerPlantsKnown = false;
            // The volunteer glint is reset on the same rewind, so the self-sown aside can fall
            // back to this path again.
            if (tutorial.Step < watchStep) bootstrap.ResetVolunteerGlint();
            watchStep = tutorial.Step;

            // The plants the site's yard holds, leaving out the pre-existing ones.
            var now_m = new Dictionary<string, (string hex, string species, bool native)>();
            // Rebuilt on every call and swapped into playerPlantShadeDeath at the end.
            var shadeDeath = new Dictionary<string, long>();
            bool sawNative = false;
            foreach (var index in tutorial.Site.yard) {
                var hex = WorldCells.Hex(world, index);
                foreach (var plant in SiteRules.Residents(hex)) {
                    // Pre-existing plants and plants with no id are never tracked.
                    if ((bool?)plant["preExisting"] == true) continue;
                    if ((string)plant["id"] is not { } id) continue;
                    var sp = (string)plant["species"];
                    // Native means the catalog lists the species as native in the site's region;
                    // an unknown species counts as not native.
                    bool nat = controller.Catalog.Get(sp)?.Status(bootstrap.Site.Region) == "native";
                    now_m[id] = (index, sp, nat);
                    // A suppressed plant's death time is its suppression time plus the suppressed
                    // lifetime of its species at this site's stage times.
                    if ((long?)plant["suppressedAt"] is { } dead) {
                        shadeDeath[id] = dead + ForestShade.SuppressedLifetimeMsOf(
                            controller.Catalog.Get(sp), bootstrap.Site.catalogStageTimes);
                    }
                    // An establishment origin of "natural" sets farmed; sawNative only counts
                    // native plants without it.
                    var farmed = (string)plant.SelectToken("establishment.origin") == "natural";
                    sawNative |= nat && !farmed;
                    // Weeds around a newly planted plant teach once.
                    if (playerPlantsKnown && !farmed && !playerPlants.ContainsKey(id) && tutorial.Step >= 8 &&
                        bootstrap.Site.CellsByIndex.TryGetValue(index, out var cell) &&
                        GroundCoverSlots.WildCover(cell, hex).Count > 0)
                        SayOnce("weeds", "Weeds slow plants down. Raze them first.");
                    // The self-sown aside is said here only when the host has no volunteer glint
                    // and the volunteer handler has not already said it.
                    if (playerPlantsKnown && nat && farmed && !bootstrap.HasVolunteerGlint && !playerPlants.ContainsKey(id) &&
                        !TutorialProgress.Said(tutorial.Id, SproutedAsideKey)) {
                        Debug.Log($"Coach: the self-sown native aside for {id}, on a host with no glint.");
                        SayOnce(SproutedAsideKey, "Look, a native seedling sprouted on its own! The land is starting to help.");
                    }
                    // A plant's name is shown once it has grown to its reveal stage.
                    if (StageNow(plant, now) >= RevealStage(plant) && TutorialProgress.Reveal(tutorial.Id, sp)) {
                        // Reveal records the species once per tutorial, so each name is shown one
                        // time, at the plant's yard index.
                        ShowName(index, controller.Catalog.Get(sp)?.name ?? sp);
                        dirty = true;
                    }
                }
            }
            // Losses are judged only against an earlier snapshot, never on the first call.
            if (playerPlantsKnown)
            {
                // A new id at the same index with the same species marks its slot as replaced.
                // Example: native A at index 7 disappears while new plant B of the same species
                // appears at 7, so A counts as replaced and not razed.
                var replacedHexes = new HashSet<(string hex, string species)>();
                foreach (var (id, row) in now_m)
                    if (!playerPlants.ContainsKey(id)) replacedHexes.Add((row.hex, row.species));
                // A native counts as razed when its id is gone, its slot was not replaced and it
                // was not due to die of shade; one match is enough, so the loop stops.
                foreach (var (id, row) in playerPlants)
                    if (row.native && !now_m.ContainsKey(id) && !replacedHexes.Contains((row.hex, row.species)) && !DiedOfShade(id, now))
                        { SayOnce("native-razed", "Oops, that one was a good plant."); break; }
            }

            // The snapshot is replaced in full, so plants gone now are not reported again.
            playerPlants.Clear();
            foreach (var kvp in now_m) playerPlants[kvp.Key] = kvp.Value;
            playerPlantShadeDeath.Clear();
            foreach (var kvp in shadeDeath) playerPlantShadeDeath[kvp.Key] = kvp.Value;
            playerPlantsKnown = true;

            // About once a second, name a pollinator visiting the natives.
            if (sawNative && !AsideWaits && !WinHoldsAsides && coachExtra == null &&
                Time.unscaledTime >= pollinatorCheckAt && bootstrap.Living?.Pollinators is (var butterflies, var birds)) {
                // Checks are spaced one second apart; a butterfly wins over a bird, and both share
                // one key, so only one of them is ever said.
                pollinatorCheckAt = Time.unscaledTime + 1f;
                if (butterflies > 0) SayOnce("pollinator", "Look, a butterfly!");
                else if (birds > 0) SayOnce("pollinator", "Look, a bird!");
            }
        }

        // A plant that disappeared at (or just before) its shade death was not razed by the player.
        private bool DiedOfShade(string id, long now)
            => playerPlantShadeDeath.TryGetValue(id, out var at) && now >= at - 2000L;

        // The shade line: said once when the player looks at a cell where a tree is stopped by shade.
        private void WatchShade() {
            // Nothing is said while the win dialog holds asides or while no world is loaded.
            if (WinHoldsAsides || controller.World is not { } world) return;
            // A small cache by cell and world revision, refreshed each second.
            bool Looked(SiteData.Cell cell) {
                // Results are cached by cell index and world revision, so a new revision always
                // misses the cache; an entry older than one second is recomputed, and the whole
                // cache is cleared once it holds more than 16 entries.
                if (cell == null) return false;
                var k = $"{cell.index}@{world["revision"]}";
                if (!shadeChecks.TryGetValue(k, out var cached) || Time.unscaledTime - cached.at > 1f) {
                    if (shadeChecks.Count > 16) shadeChecks.Clear();
                    cached = (StoppedTreeIn(world, cell.index), Time.unscaledTime);
                    shadeChecks[k] = cached;
                }
                return cached.any;
            }
            if (TutorialProgress.Said("backyard", ShadeLineKey)) return;
            // The selected cell first, the hovered one as a fallback.
            var selectedCell = controller.SelectedCell;
            // The selected cell is checked first; when it shows nothing, the hovered cell is
            // checked too, unless it is the same cell.
            if (!Looked(selectedCell) && (ReferenceEquals(controller.HoveredCell, selectedCell) || !Looked(controller.HoveredCell))) return;
            SayOnce(ShadeLineKey, GameText.TutorialShade(ShadeCoverToSuggest()));
        }

        public bool StoppedTreeInForTest(string index) => controller.World is { } world && StoppedTreeIn(world, index);
        // True when a player-grown tree in the cell is suppressed or has no shade allowance left.
        private bool StoppedTreeIn(JObject world, string index) {
            // Trees in the tutorial's own plots don't count.
            if (Tutorial.Of(bootstrap.Site, world)?.Holds(index) ?? false) return false;
            // Crowns are built only when a non-suppressed tree is found, and then once per cell
            // for all trees in it.
            var hex = WorldCells.Hex(world, index);
            List<ForestShade.Crown> crowns = null;
            long now = WorldAnchors.StepTime(world);
            foreach (var (type, row) in SiteRules.Entries(hex)) {
                if (type != "tree" || (bool?)row["preExisting"] == true) continue;
                // A suppression mark is enough, with no shade evaluation.
                if (row["suppressedAt"] != null) return true;
                crowns ??= ForestShade.CrownsAround(world, bootstrap.Site, controller.Catalog, index, now);
                // A tree with shade allowance left does not stop the search; the first tree with
                // none makes the cell count.
                if (ForestShade.Of(world, bootstrap.Site, controller.Catalog, index, row, now, crowns).speed > 0) continue;
                return true;
            }
            return false;
        }

        private string ShadeCoverToSuggest()
        {
            // The current view model is used when there is one, and otherwise a fresh one is
            // built.
            var vm = current ?? ViewModel();
            return ShadeCoverName(controller.Catalog, vm.Carried, vm.Pouch);
        }

        // The shade-proof cover the player carries seeds of: the least light-hungry first, then the one
        // earliest in the pouch. Unnamed kinds get an article.
        /// <summary>The shade cover to name first takes the most shade: shade, then sun or part
        /// shade, then full sun, then a kind with no light need given.</summary>
        static int LightNeedRank(string needs) => needs switch
        {
            "shade" => 0,
            "sun-or-part-shade" => 1,
            "full-sun" => 2,
            _ => 3,
        };

        public static string ShadeCoverName(SpeciesCatalog catalog, IEnumerable<CarriedView> carried, List<PouchSlotView> pouch) {
            // Only kinds with stock above zero that are shade-proof cover qualify. Ties in light
            // need go to the earliest pouch slot, and kinds missing from the pouch (or with no
            // pouch at all) sort last.
            var pick = carried
                .Where(c => c.Fresh + c.Dry > 0 && GameText.ShadeProofCover(catalog.Get(c.Species)))
                .OrderBy(c => LightNeedRank(catalog.Get(c.Species).lightNeeds))
                .ThenBy(c => pouch?.FindIndex(slot => slot.Species == c.Species) is int at && at >= 0 ? at : int.MaxValue)
                .FirstOrDefault();
            // No qualifying kind, or an empty name, gives null.
            if (pick == null || string.IsNullOrEmpty(pick.Name)) return null;
            if (!pick.Unnamed) return pick.Name;
            // An unnamed kind is lowercased at its first letter and given an article chosen by
            // that letter: "Aster" becomes "an aster", and "Clover" becomes "a clover".
            var name = $"{char.ToLowerInvariant(pick.Name[0])}{pick.Name.Substring(1)}";
            return ("aeiou".IndexOf(name[0]) >= 0 ? "an " : "a ") + name;
        }

        /// <summary>
        /// The last placement: the row it sits under, that row's foot and the window's top, all in
        /// world points.
        /// </summary>
        public (string under, float foot, float top) WinPlaceForTest { get; private set; }
        public float WinChipTallerForTest { get; set; }

        // Fits the lesson-complete window below whatever sits above it and above the screen's lower edge.
        private void PlaceWinWindow(VisualElement box) {
            // Formats a row for the log: "-" when it is missing, "off" when it is hidden, and
            // otherwise its height.
            string Row(VisualElement r) =>
                r == null ? "-" : r.resolvedStyle.display != DisplayStyle.None ? $"{r.layout.height:F0}" : "off";
            var parent = box.parent;
            // Skipped until the box is on a panel and has a laid-out height of at least one point.
            if (parent?.panel == null || float.IsNaN(box.layout.height) || box.layout.height < 1f) return;
            var rect = parent.LocalToWorld(box.layout);
            var area = parent.worldBound;
            // Top and bottom are the parent's edges inside its padding.
            float top = area.yMin + parent.resolvedStyle.paddingTop;
            float bottom = area.yMax - parent.resolvedStyle.paddingBottom;
            var above = WinFootAbove(rect);
            // With no row above, the window may rise to the padded top.
            float foot = above?.Item1 ?? top;
            float tallest = WinTallest(foot, area.yMax, bottom);
            // The max height is written only when it differs by half a point or more, or when a
            // keyword is set, so an unchanged value is not set again each call.
            if (Mathf.Abs(box.style.maxHeight.value.value - tallest) >= 0.5f || box.style.maxHeight.keyword != StyleKeyword.Undefined)
                box.style.maxHeight = tallest;
            // Places the window using the smaller of its laid-out height and the allowed height.
            float winTop = WinTop(foot, area.yMax, top, bottom, Mathf.Min(rect.height, tallest));
            // The shift is measured from where the style sheets put the box: a laid-out top of 200
            // and a wanted top of 260 give a translate of 60.
            float shift = winTop - rect.yMin;
            var under = above?.Item2 ?? "nothing";
            // Compares with the previous placement before it is overwritten.
            bool moved = under != WinPlaceForTest.under || Mathf.Abs(winTop - WinPlaceForTest.top) >= 0.5f;
            WinPlaceForTest = (under, foot, winTop);
            var translate = box.style.translate;
            bool shifted = translate.keyword != StyleKeyword.Undefined || !(Mathf.Abs(translate.value.y.value - shift) < 0.5f);
            // The translate is written only when it is keyword-based or off by half a point or
            // more.
            if (shifted) box.style.translate = new Translate(0f, shift);
            // Logs only when the placement or the translate changed, so a steady window is not
            // logged every frame.
            if (shifted || moved)
                Debug.Log(string.Format("Tutorial Done window: {0:F0} pt tall, under {1} (its foot at {2:F0} pt) and over the screen's lower edge ({3:F0} pt): its top at {4:F0} pt, {5:+0;-0;0} pt from the style sheets' place; ",
                              rect.height, under, foot, area.yMax, winTop, shift) +
                          $"chip rows: line {Row(frCoachLine)} \"{frCoachLine?.text}\", tip {Row(frCoachTip)} \"{frCoachTip?.text}\", step {Row(frCoachStep)}, seeds {Row(frCoachSeeds)}, goal {Row(frGoal)}.");
        }

        // The rows the lesson-complete window must stay below, with names for the log.
        private IEnumerable<(string, VisualElement)> WinTopRow() {
            // On touch, these rows are checked and the desktop top bar is ignored.
            if (touchActive) {
                yield return ("the strip", fr5Strip);
                yield return ("the pill", fr5Pill);
                yield return ("the stock strip", fr5Stock);
                yield return ("the stock strip's handle", fr5StockHandle);
                yield return ("the tracker", fr5Tracker);
                yield return ("Aunty's chip", frCoach);
                yield break;
            }
            // The desktop top bar is looked up again when it is missing or no longer on a panel.
            if (desktopTopBar == null || desktopTopBar.panel == null)
                desktopTopBar = hud?.Q(null, "topbar");
            yield return ("the top bar", desktopTopBar);
        }
    }
}
