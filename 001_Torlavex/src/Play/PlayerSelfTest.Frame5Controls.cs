/*
 * Walks the new frame's controls as a player would and records one verdict per rule through Check.
 * The rules cover the Menu pill's place beside the notch, each bar's arrow inside the rounded
 * corners, and the mission tracker's goal, progress and fit. They also cover the switches hidden
 * on touch, the Person badge, the compost and wood switches, and the widest stock amounts. The
 * geometry checks rebuild the layout plan from the same width, height, insets, corner radius and
 * tablet flag the frame used, then compare it with the resolved world bounds. The coroutines tap,
 * wait and then undo what they opened or flipped, so each later check starts from the frame at
 * rest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Passes only when the chip exists and its Restart element is either absent or not
        /// visible; a missing chip fails rather than being skipped.
        /// </summary>
        void CheckNoRestartInChip5(string state)
        {
            var hud = bootstrap.Interface;
            var chip = hud.Frame5CoachForTest;
            var restart = chip?.Q("frame-coach-restart");
            Check(chip != null && (restart == null || !Visible(restart)),
                state + ": Aunty's chip shows no Restart: it is a row of the Menu");
        }

        // Visible as the player sees it.
        private static bool Shows5(VisualElement e) => Visible(e) && e.resolvedStyle.visibility == Visibility.Visible;

        // tf-r653: Menu stands outside the display's notch or island, and each
        // bar's arrow stays inside the display's rounded corners.
        void CheckFrame5Corners()
        {
            var hud = bootstrap.Interface;
            var root = hud.InterfaceRoot;
            // With no panel the root has no resolved bounds to measure, so the check returns
            // without recording a verdict.
            if (root?.panel == null) return;
            var safe = InterfaceLayout.SafeInsets(hud.Panel.scale);
            var w = root.worldBound;
            // A simulated screen size overrides the measured root size here, while the screen
            // rectangle below still takes its position from the real world bound.
            float width = InterfaceLayout.Simulated is { } wide ? wide.Width : w.width;
            float height = InterfaceLayout.Simulated is { } high ? high.Height : w.height;
            bool tablet = InterfaceLayout.Tablet;
            float corner = InterfaceLayout.CornerRadius(hud.Panel.scale);
            // The plan is rebuilt with the frame's own inputs, including whether the dogs and map
            // are shown, so the Menu rectangle read below is the one the frame laid out.
            var rest = Torlavex.UI.Frame5Layout.Rest(width, height, safe, corner, tablet,
                dogs: hud.Frame5DogsShownForTest, map: hud.Frame5MapShownForTest);
            // The margin the Menu stands this far of the notch - the tablet's or
            // the phone's.
            float gap = (tablet ? Torlavex.UI.Frame5Layout.Tablet : Torlavex.UI.Frame5Layout.Phone).Margin;

            // Only a landscape screen with a side inset has a housing to clear;
            // its shape is the display the screen's size names.
            var pad = width > height && safe.Left > 0f
                ? Torlavex.UI.DisplayShapes.ForScreen(width, height) : null;
            if (pad is { HasHousing: true })
            {
                var menu = rest["Menu"];
                float clear = Torlavex.UI.Frame5Layout.HousingClearance(
                    pad, menu.center.x, menu.center.y, menu.width / 2f, height);
                // Both halves must hold: the Menu starts left of the side inset, and its clearance
                // from the housing reaches the margin less a 0.01 pt rounding allowance, so with a
                // margin of 8 a clearance of 7.995 still passes.
                Check(menu.xMin < safe.Left && clear >= gap - 0.01f, string.Format(
                    "Menu stands at the left edge past the side inset ({0:0.#} < {1:0.#} pt), " +
                    "{2:0.#} pt clear of the notch or island (at least {3}; r653)",
                    menu.xMin, safe.Left, clear, gap));
            }

            // Every bar the player can see has its arrow, so an arrow on a bar
            // must stay inside the display's corner and end the bar (tf-r653).
            var screen = new Rect(w.position, Frame5Screen(w));
            // The mission bar and the Hex Info bar are checked the same way; a bar that is absent
            // or not shown is skipped with no verdict.
            foreach (var at in new[] { hud.Frame5MissionBarForTest, hud.Frame5HexBarForTest })
            {
                if (at == null || !Frame5Shows(at)) continue;
                var arrow = Torlavex.UI.Hud.Frame5ArrowOfForTest(at);
                Check(arrow != null && Frame5Shows(arrow), at.name + ": the bar has its arrow (r653)");
                // A missing arrow has already failed the check above, so this only avoids reading
                // geometry that is not there; the arrow's first child supplies the drawn shape.
                if (arrow == null || arrow.childCount == 0) continue;
                var shape = arrow[0].worldBound;
                // Takes the worst of the shape's four corners, measured against the rounded screen
                // rectangle, so one corner poking into the curve is enough to count.
                float past = Mathf.Max(
                    Mathf.Max(ScreenCorners.Outside(new Vector2(shape.xMin, shape.yMin), screen, corner),
                              ScreenCorners.Outside(new Vector2(shape.xMax, shape.yMin), screen, corner)),
                    Mathf.Max(ScreenCorners.Outside(new Vector2(shape.xMin, shape.yMax), screen, corner),
                              ScreenCorners.Outside(new Vector2(shape.xMax, shape.yMax), screen, corner)));
                // Half a point past the curve or past the screen's right edge is tolerated, to
                // allow for rounding.
                Check(past <= 0.5f && shape.xMax <= screen.xMax + 0.5f,
                    string.Format("{0}: its arrow stands inside the display's curve ({1}, {2:0.#} pt past it)",
                        at.name, shape, past));
                // The arrow's right edge must lie within 1.5 pt of the bar's right edge, so that
                // the arrow closes the bar.
                Check(Mathf.Abs(arrow.worldBound.xMax - at.worldBound.xMax) <= 1.5f,
                    string.Format("{0}: its arrow ends the bar ({1:0.#}, the bar's {2:0.#})",
                        at.name, arrow.worldBound.xMax, at.worldBound.xMax));
            }
        }

        System.Collections.IEnumerator CheckFrame5Tracker()
        {
            var hud = bootstrap.Interface;
            var tracker = hud.InterfaceRoot.Q<Button>("frame-tracker");
            // At rest the new frame must show the tracker and must not show the older mission chip
            // at the same time.
            Check(hud.Frame5TrackerShown && !hud.MissionChipShown,
                "the new frame shows the mission box open at rest, and no chip");

            // tf-1029: it opens to the current mission's goal and states no other
            // words; the details live in Missions.
            int step = bootstrap.Controller.MissionStep();
            string goal = GameText.MissionGoal(step);
            // The title label is found by class name; if it is missing the comparison is against
            // null, so the check fails.
            Check(tracker.Q<Label>(null, "fr5-tracker-title")?.text == goal,
                "the open tracker holds the current mission's goal (" + goal + "; r1029)");
            // No label in the tracker may carry the mission's detail text, which is the second
            // item of the mission's text pair.
            Check(tracker.Query<Label>().ToList().All(label => label.text != GameText.Mission(step, World, true).Item2),
                "the open tracker leaves the details to Missions (r1029)");

            // Its bar shows the missions done, of all of them, and the current one.
            var (shown, current, missions) = hud.Frame5TrackerStepsForTest;
            // The done count is clamped to the mission total while the current index is not: with
            // 8 missions, step 3 expects 3 done and current 3, and step 10 expects 8 done and
            // current 10.
            Check(missions == GameText.Missions.Length && shown == Mathf.Clamp(step, 0, missions) &&
                      current == step,
                $"its bar shows the missions done and the current one ({shown} done, {current} now, of {missions}; step {step})");
            // ...and open, the bar shows it once: the count is the closed bar's (r858).
            Check(!Frame5Shows(tracker.Q<Label>(null, "fr5-tracker-step")),
                "open, the bar shows the progress once: the count waits for the closed bar");

            // The goal and its bar fit the card, and every mission's goal fits its
            // box at its full size, logged so a goal whose words outgrow the box
            // shows on the next run (r526).
            var (glyphs, columns) = hud.Frame5TrackerFitForTest();
            // The measured width of the goal and bar may exceed the card's columns by at most half
            // a point.
            Check(glyphs <= columns + 0.5f,
                $"the goal and its bar fit the card ({glyphs:0.#} of {columns:0.#} pt)");
            var (realGoal, realAvail) = hud.Frame5TrackerGoalHeightForTest();
            // A goal that only fits after shrinking still fails, because the shrunk flag must be
            // false as well as the height fitting.
            Check(!hud.Frame5TrackerGoalShrunkForTest && realGoal <= realAvail + 0.5f,
                $"every goal fits its box at its full size ({realGoal:0.#} of {realAvail:0.#} pt, shrunk {hud.Frame5TrackerGoalShrunkForTest})");
            Debug.Log($"Frame5Tracker needs {glyphs:0.#} of {columns:0.#} pt, its tallest goal {realGoal:0.#} of {realAvail:0.#} pt");

            // The goals also fit at their full size in the narrowest body, 196 pt.
            float narrowGoal = hud.Frame5TrackerGoalHeightForTest(196f).Item1;
            Check(narrowGoal <= realAvail + 0.5f,
                $"every goal fits its box at its full size in the narrowest body, {196f:0} pt ({narrowGoal:0.#} of {realAvail:0.#} pt)");
            Debug.Log($"Frame5Tracker in a {196f:0} pt body: its tallest goal {narrowGoal:0.#} of {realAvail:0.#} pt");

            // The open card's body ends short of the right edge slider's lane
            // (tf-a0tebw).
            var tracked = hud.Frame5TrackerBodyForTest.worldBound;
            // The lane's left edge is worked out from the screen width (simulated if set), the
            // right safe inset and the tablet flag.
            float sliderEdge = Torlavex.UI.Frame5Layout.RightSliderLeft(
                InterfaceLayout.Simulated is { } card ? card.Width : hud.InterfaceRoot.worldBound.width,
                InterfaceLayout.SafeInsets(hud.Panel.scale).Right, InterfaceLayout.Tablet);
            // One pixel at the panel's scale, and half a point, are allowed.
            float screen = 1f / Mathf.Max(0.01f, hud.InterfaceRoot.panel?.scaledPixelsPerPoint ?? 1f) + 0.5f;
            // The body must end at least 4 pt left of the lane, less the tolerance; with the lane
            // at 800 and 2 pixels per point, the limit is 797.
            Check(tracked.xMax <= sliderEdge - 4f + screen,
                $"the open card's body ends short of the right edge slider's lane ({tracked.xMax:0.#}, the lane from {sliderEdge:0.#}; tf-a0tebw)");

            // Tapped, it fulfils its label: Missions opens.
            yield return TapInterface(tracker, "the tracker");
            yield return WaitFor(() => hud.PageName == "missions");
            // This verdict reads the page actually open after the wait, so a tap that opened
            // another page is named in the message.
            Check(hud.PageName == "missions", "a tap on the tracker opens Missions (" + hud.PageName + ")");
            // Closing the pages and waiting ten frames returns the frame to rest for the checks
            // that follow.
            hud.ClosePagesForTest();
            yield return Frames(10);
        }

        // tf-a0tebw: open Hex Info on the new frame by its own bar - the tap the
        // player makes - and leave it open and settled for the next check to read.
        System.Collections.IEnumerator Frame5OpenHexInfo(string what)
        {
            var hud = bootstrap.Interface;
            var words = hud.PlantListWordsForTest;
            // The routine quietly does nothing and records no verdict when the new frame is off,
            // the plant display is hidden, the bar is already unfolded, or its words element is
            // missing.
            if (!Hud.Frame5 || !hud.PlantDisplayShown || !hud.Frame5HexFoldedForTest || words == null) yield break;

            // The condition passed along becomes true once the bar has unfolded, which is the sign
            // that the tap took effect.
            yield return TapInterface(words, "the Hex Info bar (" + what + ")",
                took: () => !hud.Frame5HexFoldedForTest);
            yield return WaitFor(() => !hud.Frame5HexFoldedForTest);
            // A forced refresh followed by six frames lets the unfolded panel finish its layout
            // before the next check reads it.
            hud.ForceRefresh();
            yield return Frames(6);
        }

        // The pouch list, closed through its own Close tab the way the player
        // leaves it (tf-ni40m, tf-dgfgrm), or by the probe where the tab is
        // missing; then the list settles.
        System.Collections.IEnumerator Frame5ClosePouchList(string what)
        {
            var hud = bootstrap.Interface;
            var close = hud.Frame5PouchCloseForTest;
            // A missing Close tab is recorded as a failure, but the list is still closed through
            // the test hook so the run can go on.
            Check(close != null, "the pouch list shows its Close tab (" + what + ")");
            if (close != null)
                yield return TapInterface(close, "the Close tab (" + what + ")",
                    took: () => !hud.PouchListShown);
            else hud.ClosePouchListForTest();
            yield return WaitFor(() => !hud.PouchListShown);
            // Being hidden is not enough: the list must also report that it has settled, with a
            // limit of 2, before the last few frames pass.
            yield return WaitFor(() => hud.PouchListSettled, 2f);
            yield return Frames(4);
        }

        // tf-p4fl5n3: the switches that have stopped switching on touch hide,
        // and the plan the frame drew with has no place for them.
        void CheckFrame5Hidden(string state)
        {
            var hud = bootstrap.Interface;
            // An element passes if it is absent, not shown, or narrower than half a point, since a
            // collapsed element still counts as hidden.
            foreach (var (what, el) in hud.Frame5HiddenForTest())
                Check(el == null || !Frame5Shows(el) || el.worldBound.width < 0.5f,
                    state + ": " + what + " is hidden on touch");

            var screenR = hud.InterfaceRoot.worldBound;
            float width = InterfaceLayout.Simulated is { } wide ? wide.Width : screenR.width;
            float height = InterfaceLayout.Simulated is { } high ? high.Height : screenR.height;
            var safe = InterfaceLayout.SafeInsets(hud.Panel.scale);
            float corner = InterfaceLayout.CornerRadius(hud.Panel.scale);
            bool tablet = InterfaceLayout.Tablet;
            // The plan this run reads is the one the frame drew with.
            var plan = Torlavex.UI.Frame5Layout.Rest(width, height, safe, corner, tablet,
                dogs: hud.Frame5DogsShownForTest, map: hud.Frame5MapShownForTest);
            // These names must not appear as keys of the plan, so no space is reserved for the
            // controls hidden on touch.
            foreach (var gone in new[] { "strip", "strip words", "compost arrow", "fertilizer", "compass" })
                Check(!plan.ContainsKey(gone), state + ": the plan has no place for the hidden " + gone);
        }

        // The row's four old places are gone, the Menu pill's icon is drawn
        // lines and opens the Menu, Person shows the level, and the compost and
        // wood switches flip when tapped (tf-6y8pr, r833).
        IEnumerator CheckFrame5Row()
        {
            var hud = bootstrap.Interface;
            var ui = hud.InterfaceRoot;
            // Each old corner element passes when it is absent or not shown.
            foreach (var id in new[] { "frame-globe", "frame-bank", "frame-missions", "frame-row-fold" })
            {
                var el = ui.Q(id);
                Check(el == null || !Frame5Shows(el), id + " left the upper left corner (r682)");
            }
            CheckFrame5PillFelt("on a site", false);
            // Only a set of drawings has a painting; the cartoon set draws the
            // Menu icon as lines anyway.
            if (IconSet.Painted)
            {
                // The cast gives null for any element that is not a VectorIcon, which fails the
                // check.
                var mi = ui.Q("frame-menu-icon") as VectorIcon;
                // A null background texture shows the icon is drawn as vector lines and not
                // painted from a bitmap.
                Check(mi != null && Frame5Shows(mi) &&
                          mi.resolvedStyle.backgroundImage.texture == null,
                    "the Menu icon is three drawn lines, not a painting (tf-6y8pr)");
            }
            else Debug.Log("SelfTest: the cartoon set shows, which draws the Menu icon as lines anyway; the painting check needs the painted set");
            yield return TapInterface(ui.Q<Button>("frame-menu"), "Menu on the pill");
            yield return WaitFor(() => hud.PageName == "menu");
            Check(hud.PageName == "menu", "Menu on the pill opens the Menu (" + hud.PageName + ")");
            hud.ClosePagesForTest();
            yield return Frames(10);

            // Person shows the level bare, or with its leaf and count while a
            // point waits; where the world plays without skills it looks off and
            // says nothing.
            var badge = hud.SkillsBadgeNow;
            var person = hud.Frame5PersonWordsForTest;
            string level = $"Level {badge.Level}";
            // With points waiting, the words must be the level, a space and an integer, plus the
            // leaf; for example "Level 4 3". The trailing space keeps "Level 45 2" from matching
            // level 4, and with no points the words must be exactly the level, with no leaf.
            if (badge.Shown)
                Check(person != null && (badge.PointsToSpend
                        ? person.StartsWith(level + " ", StringComparison.Ordinal) &&
                              int.TryParse(person.Substring(level.Length + 1), out _) &&
                              hud.Frame5PersonLeafForTest
                        : person == level && !hud.Frame5PersonLeafForTest),
                    $"Person reads the level, and the leaf with the count while points wait ('{person ?? "no words"}', leaf {hud.Frame5PersonLeafForTest}; the hud says {badge})");
            else Check(person == "" && ui.Q("frame-skills")?.ClassListContains("fr5-disc-off") == true,
                $"Person looks off with no words where the world plays without skills ('{person ?? "no words"}')");
            // In a tutorial world a tap on Person opens the Skills page from
            // level 2; below it, it opens nothing and says nothing.
            if (bootstrap.Controller.Tutorial != null)
            {
                var techState = hud.SkillSource.Progress;
                // The page is expected to open only when skills are enabled and the level is at
                // least 2; the test then taps and checks whichever outcome it predicted.
                bool opens = hud.SkillSource.Enabled && techState.Level >= 2;
                // The badge rule is checked only while a progression state exists: points to spend
                // must show exactly when the page opens and a point is free.
                if (ProgressionState.Current != null)
                    Check(badge.Shown && badge.PointsToSpend == (opens && techState.PointsFree > 0) &&
                              !ui.Q("frame-skills").ClassListContains("fr5-disc-off"),
                        $"in a tutorial world Person shows the level, with points to spend only where the page opens ({badge})");
                // The toast text is saved before the tap, so any new message the tap shows is
                // caught by the comparison.
                string toast = hud.Toast.Text;
                yield return TapInterface(ui.Q<Button>("frame-skills"), "Person in a tutorial world");
                yield return Frames(10);
                if (opens)
                {
                    Check(hud.SkillsOpen, "a tap on Person in a tutorial world from level 2 opens the Skills page");
                    // The Skills page is closed again so it does not cover the controls tapped
                    // next.
                    if (hud.SkillsOpen) hud.ToggleSkills(false);
                    yield return Frames(5);
                }
                else Check(!hud.SkillsOpen && hud.Toast.Text == toast, $"a tap on Person in a tutorial world below level 2 opens nothing and says nothing (page open {hud.SkillsOpen}, toast \"{hud.Toast.Text}\")");
            }
            CheckFrame5SwitchPills();
            var compost = hud.Frame5CompostSwitchForTest;
            string glyph = hud.Frame5CompostGlyphForTest;
            // A null glyph fails, and it also keeps the tap sequence below from running.
            Check(compost != null && Frame5Shows(compost) && glyph != null,
                "the compost switch shows ▷ or ▶ (" + (glyph ?? "no glyph") + ")");
            // God Mode plays without the economy, so the compost switch is left
            // as it is.
            if (GameplayConfig.God(World))
                Debug.Log("SelfTest: God Mode plays without the economy, so the run does not tap the compost switch");
            else if (compost != null && glyph != null)
            {
                // The off class would mark the switch as dead, so a live world must not carry it.
                Check(!compost.ClassListContains("fr5-disc-off"),
                    "the compost switch is live while the world plays the economy");
                // tf-9sro01: a tap flips the switch's glyph and the next one
                // restores it.
                yield return TapInterface(compost, "the compost switch");
                // The wait ends once the glyph differs from the saved one, with a limit of 5; the
                // check after it records the outcome either way.
                yield return WaitFor(() => hud.Frame5CompostGlyphForTest != glyph, 5);
                Check(hud.Frame5CompostGlyphForTest != glyph,
                    "a tap on the compost switch flips its glyph (" + glyph + " to " + hud.Frame5CompostGlyphForTest + ")");
                // ...and the way it paints flipped.
                yield return Frame5Snapshot("frame5-compost-flipped");
                // The second tap returns the switch to its first state, so the world is left as it
                // was found.
                yield return TapInterface(compost, "the compost switch again");
                yield return WaitFor(() => hud.Frame5CompostGlyphForTest == glyph, 5);
                Check(hud.Frame5CompostGlyphForTest == glyph,
                    "a second tap on the compost switch restores its glyph (" + hud.Frame5CompostGlyphForTest + ", was " + glyph + ")");
            }
            var wood = hud.Frame5WoodSwitchForTest;
            string woodGlyph = hud.Frame5WoodGlyphForTest;
            Check(wood != null && Frame5Shows(wood) && woodGlyph != null,
                "the wood switch shows ▷ or ▶ (" + (woodGlyph ?? "no glyph") + ")");
            // In God Mode the chipper stays off, so the switch reads the off
            // shape (tf-hb8v6o).
            var tut = bootstrap.Controller.Tutorial;
            // God Mode is tested first, so its expected off look wins over the tutorial and live
            // branches.
            if (GameplayConfig.God(World))
                Check(wood != null && wood.ClassListContains("fr5-disc-off") &&
                      woodGlyph == Hud.SwitchLookForTest(false),
                    "in God Mode the wood switch looks off, with ▷, as the compost switch (" + (woodGlyph ?? "no glyph") + ")");
            // The tutorial's chipper step: the switch stays locked off until its
            // step's win (tf-hb8v6o).
            else if (tut != null && !tut.ChipperUnlocked)
                Check(wood != null && wood.ClassListContains("tutorial-locked") &&
                      !wood.enabledInHierarchy && woodGlyph == Hud.SwitchLookForTest(false),
                    $"before the tutorial's win the wood switch is locked with the chipper off (step {tut.Step} of {tut.StepCount}; glyph {woodGlyph ?? "none"})");
            else if (wood != null && woodGlyph != null)
            {
                Check(!wood.ClassListContains("fr5-disc-off") && wood.enabledInHierarchy,
                    "the wood switch is live while the world plays the economy");
                yield return TapInterface(wood, "the wood switch");
                // The chipper must end up on exactly when it started with the off glyph: starting
                // from the off look, the tap must turn the chipper on and change the glyph.
                yield return WaitFor(() => hud.Frame5WoodGlyphForTest != woodGlyph &&
                    bootstrap.Controller.ChipperOn == (woodGlyph == Hud.SwitchLookForTest(false)), 5);
                Check(hud.Frame5WoodGlyphForTest != woodGlyph &&
                    bootstrap.Controller.ChipperOn == (woodGlyph == Hud.SwitchLookForTest(false)),
                    $"a tap on the wood switch turns the chipper and flips its glyph ({woodGlyph} to {hud.Frame5WoodGlyphForTest}; chipper on {bootstrap.Controller.ChipperOn})");
                // tf-57jxgq: with the chipper on, wait one run of it and take a
                // picture of the frame.
                if (bootstrap.Controller.ChipperOn)
                {
                    var book = GameplayConfig.WorldValues(World);
                    // Without world values the rate counts as zero, so the wait is a single
                    // second.
                    long rate = book != null ? Materials.ChipperRate(World, book) : 0L;
                    // The rate is read as thousandths of a second, with one second added: a rate
                    // of 3000 waits 4 seconds.
                    yield return new WaitForSecondsRealtime(rate / 1000f + 1f);
                    yield return Frame5Snapshot("frame5-chipper-on");
                }
                yield return TapInterface(wood, "the wood switch again");
                yield return WaitFor(() => hud.Frame5WoodGlyphForTest == woodGlyph, 5);
                // After the second tap the chipper must be on exactly when the starting glyph was
                // the on look, so both the glyph and the chipper are back where they began.
                Check(hud.Frame5WoodGlyphForTest == woodGlyph &&
                    bootstrap.Controller.ChipperOn == (woodGlyph == Hud.SwitchLookForTest(true)),
                    $"a second tap on the wood switch restores it ({hud.Frame5WoodGlyphForTest}, was {woodGlyph}; chipper on {bootstrap.Controller.ChipperOn})");
            }
            yield return CheckFrame5StockFold();
            // The stock fit is checked after the fold check and before the final picture of the
            // pill.
            CheckFrame5StockFits("at rest");
            yield return Frame5Snapshot("frame5-pill");
        }

        // Widest possible caps (tf-6ixs5s): each stock's amount at its cap, with
        // every node of the default tree taken, must fit its item in the strip;
        // a hidden item counts as not fitting.
        void CheckFrame5StockFits(string state)
        {
            var stock = bootstrap.Interface.Frame5StockItemsForTest;
            var config = GameplayConfig.DefaultConfig;
            // Passing every node id of the default configuration gives the values with the whole
            // tree taken, which is when the caps are highest.
            var values = GameplayConfig.EffectiveValues(GameplayConfig.TheCatalog, config, config,
                false, config.Nodes.Select(node => node.Id));
            var narrow = new List<string>();
            var fit = new List<string>();
            for (int i = 0; i < stock.Count; i++)
            {
                // Item i is paired with stock kind i, so the strip's items and the kinds must be
                // in the same order.
                var (item, label) = stock[i];
                // The cap is looked up under the kind's name plus ".capTenths"; a missing key
                // passes null to the formatter, and a null result is measured as "no cap".
                string cap = Torlavex.UI.Hud.StockText(
                    values.TryGetValue(Torlavex.UI.Frame5Layout.StockKinds[i] + ".capTenths", out long caps)
                        ? caps : (long?)null);
                cap = cap ?? "no cap";
                // With both measure modes undefined, the label reports the text's natural width,
                // unconstrained by the item.
                float needed = label.MeasureTextSize(cap,
                    0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                fit.Add($"{cap} {needed:0.0} of {item.layout.width:0.0} pt");
                // A hidden item is listed as too narrow even if its text would fit, and half a
                // point of overflow is tolerated.
                if (!Frame5Shows(item) || needed > item.layout.width + 0.5f)
                    narrow.Add($"{item.name} \"{cap}\" {needed:0.0} pt in {item.layout.width:0.0}{(Frame5Shows(item) ? "" : ", hidden")}");
            }
            // The count must also equal the number of stock kinds; on a pass the message lists
            // every fit, and on a fail it lists only the items that are too narrow.
            Check(stock.Count == Torlavex.UI.Frame5Layout.StockKinds.Length && narrow.Count == 0,
                state + ": each stock's amount at its highest cap fits its item in the strip (" +
                (narrow.Count == 0 ? string.Join(", ", fit) : string.Join("; ", narrow)) + ")");
        }
    }
}
