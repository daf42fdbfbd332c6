/*
 * Each coroutine here drives the game through the hud and the site controller that `bootstrap`
 * supplies, waits with `WaitFor` and `Frames` until the controller, tutorial or view reaches a
 * state, and records pass or fail through `Check`, usually stopping early once a precondition
 * fails. `RestartToolTest` sets the shared `playTouch` flag, and that flag decides which form of
 * the plant listing `PressRibbonRow`, `RibbonFirstRow` and `RibbonRowText` read. `RibbonPerf`
 * needs a world with no ribbons, ties them one a frame, and then hands over to `RibbonIdleCost`.
 * `ToolsOn` and `RedReasons` turn the live tool state into the readable strings the checks compare
 * and log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Rendering;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>A tree planted on an open hex: a click selects the hex, and the tree's line in
        /// the plant listing picks it.</summary>
        private IEnumerator PlantPickTest()
        {
            var controller = bootstrap.Controller;
            mouse ??= UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>();
            var cell = EmptyPlantableCells(1).FirstOrDefault();
            Check(cell != null, "found an empty plantable hex");
            if (cell == null) yield break;
            controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = "koaia", ["amount"] = 2 });
            yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
            controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = "koaia", ["placement"] = "centered" }, null, true);
            string Koa() => (string)SiteRules.Residents(Torlavex.Net.WorldCells.Hex(controller.World, cell.index))
                .FirstOrDefault(p => (string)p["species"] == "koaia" && (bool?)p["preExisting"] != true)?["id"];
            yield return WaitFor(() => Koa() != null, 10f);
            Check(Koa() != null, $"a koa planted in {cell.index}");
            if (Koa() == null) yield break;
            controller.Deselect();
            yield return Click(ScreenOf(cell));
            yield return Frames(5);
            Check(controller.Selection.Contains(cell.index), $"a click selects the planted hex ({string.Join(",", controller.Selection)})");
            yield return PickTreeLine(Koa());
        }

        /// <summary>
        /// Taps Sit Down and checks that the selection survives it, allowing only for hexes a
        /// tutorial step removed during the tap.
        /// </summary>
        private IEnumerator PressSit(Hud hud)
        {
            // Without `restTouch` the button is clicked with `PlayerClick`, and no selection check
            // follows.
            if (!restTouch)
            {
                yield return PlayerClick(hud.RestButtonForTest, "Sit Down");
                yield break;
            }
            // The selected cell, a copy of the selection and the tutorial's kept list are captured
            // before the tap, so that the check can compare against them afterward.
            SiteController controller = bootstrap.Controller;
            SiteData.Cell selected = controller.SelectedCell;
            List<string> before = controller.Selection.ToList();
            // `TutorialSelectionKeptForTest` is a nullable tuple, so `keptBefore` is null when
            // nothing was kept before the tap.
            List<string> keptBefore = controller.TutorialSelectionKeptForTest?.Item1;
            yield return TapInterface(hud.RestButtonForTest, "Sit Down", true, true);
            // A tutorial step that begins during the tap may take hexes out of the selection;
            // what it took is read from what the tutorial kept, and the rest of the selection
            // has to stay as it was.
            var kept = controller.TutorialSelectionKeptForTest;
            // The lists are compared by reference, not by contents. Only a new list object from
            // the tutorial counts as a removal during this tap. A list that was already there
            // before the tap is ignored.
            List<string> took = kept.HasValue && !ReferenceEquals(kept.Value.Item1, keptBefore)
                ? kept.Value.Item1
                : new List<string>();
            // `a` is the selection that should remain. For example, with before = [h1, h2] and
            // took = [h2], `a` is [h1].
            List<string> a = before.Where(id => !took.Contains(id)).ToList();
            // When nothing was taken, the selected cell must be the very same object. Otherwise
            // its index must equal the single remaining hex, or the selected cell must be null
            // when zero or several hexes remain. In the example, the selected cell must be h1.
            bool b = took.Count == 0
                ? ReferenceEquals(controller.SelectedCell, selected)
                : controller.SelectedCell?.index == (a.Count == 1 ? a[0] : null);
            if (took.Count > 0)
            {
                Debug.Log($"SelfTest: step {controller.Tutorial?.Step} began during the Sit Down tap and took {string.Join(", ", took)} out of the selection.");
            }
            // Matching the count and the containment of every id makes the selection after the tap
            // equal `a`. Every taken id must also have been in the selection before the tap.
            Check(b
                  && took.All(id => before.Contains(id))
                  && controller.Selection.Count == a.Count
                  && a.All(id => controller.Selection.Contains(id)),
                $"a touch on Sit Down selects no hex ({before.Count} → {controller.Selection.Count}"
                + (took.Count > 0
                   ? $"; step {controller.Tutorial?.Step} began during the tap and took out {string.Join(", ", took)}"
                   : "")
                + ")");
        }

        /// <summary>
        /// `RestClickWalk` always adds `WeatherHoldSeconds` to this reach, so changing the reach
        /// moves both.
        /// </summary>
        private static float RestClickReach => 4.5f;
        private float RestClickWalk => RestClickReach + WeatherHoldSeconds;

        // The vertices of points' convex hull, counter-clockwise in x-then-y space, collinear points dropped
        // (Andrew's monotone chain). Fewer than three points give an empty hull.
        private static List<Vector2> RestHull(List<Vector2> points)
        {
            List<Vector2> hull = new List<Vector2>();
            // An empty list, never null, is returned for fewer than three points, so callers can
            // always iterate the result.
            if (points.Count < 3) { return hull; }
            // The caller's list is sorted in place, so its order changes after the call.
            points.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            float Turn(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
            void Push(Vector2 p, int least)
            {
                // A turn of zero or less means a clockwise or straight bend, so the previous point
                // is dropped. For the square (0,0),(1,0),(1,1),(0,1) with (0.5,0.5) inside, the
                // inner point is popped in both passes. The result is the four corners,
                // counter-clockwise.
                while (hull.Count >= least && Turn(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0f)
                {
                    hull.RemoveAt(hull.Count - 1);
                }
                hull.Add(p);
            }
            foreach (Vector2 p in points) { Push(p, 2); }
            // `lower` keeps the upper pass from popping any point of the finished lower chain. The
            // upper pass starts at the second-to-last point, because the last point already ends
            // the lower chain.
            int lower = hull.Count + 1;
            for (int i = points.Count - 2; i >= 0; i--) { Push(points[i], lower); }
            // The upper pass ends by pushing the first point again, so the duplicate is removed
            // here.
            hull.RemoveAt(hull.Count - 1);
            return hull;
        }

        // Whether p lies on or inside a convex hull held counter-clockwise in x-then-y space.
        private static bool RestInHull(List<Vector2> hull, Vector2 p)
        {
            for (int i = 0; i < hull.Count; i++)
            {
                Vector2 a = hull[i];
                Vector2 b = hull[(i + 1) % hull.Count];
                // A negative cross product puts p right of an edge, which is outside a
                // counter-clockwise hull. Zero counts as inside, so points on an edge pass. For
                // example, with the unit square, p = (2, 0.5) gives -1 on the edge (1,0)→(1,1) and
                // is outside.
                if ((b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x) < 0f) { return false; }
            }
            return true;
        }

        // -restartToolTest: on a touch layout on the backyard, the script starts the tutorial
        // over, jumps to the fertilize step (a debug jump), taps Fertilize on as a tool over
        // the open teach card and reads which tools are on; then Restart tutorial is answered
        // from the menu, and the check is a fresh yard at step 1 with no tool left on.
        // Captures of the screen are saved before and after.
        private IEnumerator RestartToolTest()
        {
            Hud hud = bootstrap.Interface;
            SiteController controller = bootstrap.Controller;
            // This check and the early stop that follows read the same launch argument, so a
            // missing touch layout both fails the test and ends it.
            Check(LaunchArguments.Value("-touchLayout") != null,
                  "-restartToolTest runs on a touch layout (-touchLayout tablet -phoneProfile ipad-pro-129-landscape)");
            if (LaunchArguments.Value("-touchLayout") == null)
            {
                yield break;
            }
            // From here on, `PressRibbonRow`, `RibbonFirstRow` and `RibbonRowText` use the Plant
            // display rows instead of the plant list.
            playTouch = true;
            yield return TouchLayoutForTutorials();
            Check(bootstrap.siteId == "backyard", "the test runs on the backyard (-site backyard; this is " + bootstrap.siteId + ")");
            Check(controller.DeveloperToolsEnabled, "the authority allows developer actions (the test jumps to the fertilize step)");
            // A missing hud ends the test without a check of its own. The site and developer-tools
            // failures are already recorded above.
            if (bootstrap.siteId != "backyard" || !controller.DeveloperToolsEnabled || hud == null)
            {
                yield break;
            }
            hud.StartTutorialOver();
            // Besides step 1, the wait needs a fresh yard, no restart still pending, and the coach
            // line no longer showing the restarting message, all within 20 seconds.
            yield return WaitFor(() => controller.Tutorial is { Step: 1, Won: false } && FreshYard()
                                       && controller.RestartPendingId == null
                                       && hud.CoachLine != "Starting the yard over…", 20f);
            Check(controller.Tutorial is { Step: 1, Won: false }, $"a fresh yard at step 1 ({controller.Tutorial?.Step})");
            if (controller.Tutorial is not { Step: 1 })
            {
                yield break;
            }
            yield return Frames(20);
            yield return CloseTeachCard("step 1", 3f);
            // `Array.IndexOf` is zero-based and steps count from 1, so an id at index 3 becomes
            // step 4. If the id is absent, -1 becomes step 0.
            int fertilize = Array.IndexOf(Tutorial.Steps, "fertilize") + 1;
            controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = fertilize });
            yield return WaitFor(() => controller.Tutorial?.StepId == "fertilize", 20f);
            Check(controller.Tutorial?.StepId == "fertilize", $"the step jump reached step {fertilize}, fertilize ({controller.Tutorial?.StepId})");
            if (controller.Tutorial?.StepId != "fertilize")
            {
                yield break;
            }
            // A sizes card left open by the jump is closed with two Nexts, once it has
            // finished growing, so that the fertilize step's own card follows it.
            yield return WaitFor(() => hud.TeachCardOpenForTest, 10f);
            if (hud.TeachCardOpenForTest && hud.TeachCardIdForTest == "sizes")
            {
                if (hud.TeachGrowingForTest)
                {
                    yield return WaitFor(() => !hud.TeachGrowingForTest, 3f);
                }
                // Between the two Nexts, the second is sent only if the card is still open and not
                // already shrinking. This way a card closed by the first Next gets no stray second
                // one.
                hud.TeachNextForTest();
                yield return Frames(2);
                if (hud.TeachCardOpenForTest && !hud.TeachShrinkingForTest)
                {
                    hud.TeachNextForTest();
                }
                // The wait is capped by `FootstepsWalkSeconds` and ends once a different card is
                // fully open.
                yield return WaitFor(() => !hud.TeachShrinkingForTest && hud.TeachCardOpenForTest
                                           && hud.TeachCardIdForTest != "sizes", FootstepsWalkSeconds);
                Check(hud.TeachCardOpenForTest && hud.TeachCardIdForTest != "sizes",
                    $"at step 4 the sizes card closes with two Nexts, and step 4's own card follows it ({hud.TeachCardIdForTest ?? "no card"})");
            }
            // Fertilize is tapped in the touch frame over the fertilize step's open card.
            if (hud.TeachGrowingForTest)
            {
                yield return WaitFor(() => !hud.TeachGrowingForTest, 3f);
            }
            // The touch frame's own cell is tapped, not the toolbar button, so the tap lands over
            // the open teach card.
            VisualElement fertilize2 = FrameCell("frame-fertilize");
            Check(hud.TeachCardOpenForTest && fertilize2 != null,
                $"at step 4 Aunty's big card is open (open: {hud.TeachCardOpenForTest}) and the touch frame has Fertilize to tap over it ({fertilize2 != null})");
            if (!hud.TeachCardOpenForTest || fertilize2 == null)
            {
                yield break;
            }
            yield return TapInterface(fertilize2, "Fertilize, over Aunty's big card at fertilize", false, false);
            // The card closes once the tool is on; the wait is capped.
            yield return WaitFor(() => !hud.TeachCardOpenForTest && !hud.TeachShrinkingForTest, 3f);
            yield return Frames(SwayMaskLayer);
            // The tool state is read after the card has closed, so `before` shows what the restart
            // has to clear.
            string before = ToolsOn();
            Debug.Log($"SelfTest: restart tool: before Restart tutorial: {before}.");
            Check(controller.ActiveBrush == Verb.Fertilize,
                $"at step 4 Fertilize is on as a tool before the restart ({before})");
            yield return CheckNoClosedRed("at step 4 with Fertilize kept on");
            yield return SaveTutorialCapture("restart-tool-before");
            // The restart is requested from the menu first, and its question is answered a few
            // frames later. The fresh-start wait below depends on that answer.
            yield return RestartInMenu("at fertilize with Fertilize on", true);
            yield return Frames(5);
            yield return AnswerRestartQuestion("at fertilize with Fertilize on");
            // The wait times out after `LevelColourPlantElevation` seconds. The check that follows
            // re-reads `FreshStart` so that a timeout is reported.
            yield return WaitFor(FreshStart, LevelColourPlantElevation);
            Check(FreshStart(),
                $"the restart gives a fresh yard at step 1 with its card ({controller.Tutorial?.Step})");
            yield return Frames(HudJobsStopAsksAbove);
            string after = ToolsOn();
            // The comparison relies on `ToolsOn` returning exactly "none" when nothing is on.
            Check(after == "none", $"after Restart tutorial no tool stays on ({after})");
            yield return CloseTeachCard("step 1 after the restart", 3f);
            yield return Frames(SwayMaskLayer);
            yield return SaveTutorialCapture("restart-tool-after");
        }

        // The hud's tools at this moment, readable: the active brush, Add hexes, the fence line being built, Move
        // tree, any tool line shown, and the red fill of hexes the tool cannot act on. "none" when no tool is on.
        private string ToolsOn()
        {
            // Each tool that is on adds one phrase in a fixed order, so two readings can be
            // compared as strings.
            SiteController c = bootstrap.Controller;
            List<string> on = new List<string>();
            if (c.ActiveBrush is { } brush)
            {
                on.Add($"the {brush} brush");
            }
            if (c.BrushSelect)
            {
                on.Add("Add hexes");
            }
            if (c.PathActive)
            {
                on.Add("the fence line");
            }
            if (c.MoveHeld)
            {
                on.Add("Move tree");
            }
            if (bootstrap.Interface?.ToolLineShown is { } line)
            {
                on.Add($"the tool line \"{line}\"");
            }
            // The scene is searched for any `BlockedFeedback`, and its red fill counts only when
            // at least one hex is listed.
            if (FindAnyObjectByType<BlockedFeedback>() is { } feedback
                && feedback.NearbyBlocked is { Count: > 0 } red)
            {
                on.Add($"the red fill of {red.Count} hexes the tool cannot act on ({RedReasons(red)})");
            }
            // A reading might be, for example, "the Fertilize brush, the red fill of 3 hexes the
            // tool cannot act on (2 r1, 1 r2)", where r1 and r2 stand for whatever reasons
            // `RedReasons` gives.
            return on.Count == 0 ? "none" : string.Join(", ", on);
        }

        // The reasons behind a set of hexes the tool cannot act on, grouped by reason with a count each, most common first.
        private string RedReasons(IEnumerable<string> hexes)
        {
            // Each id is looked up in `bootstrap.Site.CellsByIndex` before its reason is asked
            // for, so the ids must be keys there.
            SiteController c = bootstrap.Controller;
            // Reasons are counted and joined, so r1, r1, r2 reads "2 r1, 1 r2".
            // `OrderByDescending` is stable, so reasons with equal counts keep the order in which
            // they were first met.
            return string.Join(", ", hexes
                .Select(id => c.BlockReason(bootstrap.Site.CellsByIndex[id]) ?? "no reason now")
                .GroupBy(r => r)
                .OrderByDescending(g => g.Count())
                .Select(g => $"{g.Count()} {g.Key}"));
        }

        // Whether each of the ribbon's words is there and reads on what is behind it, at a contrast of at least 4.5 : 1.
        private void CheckRibbonWords(string state, params TextElement[] words)
        {
            // When `Hud.Frame5` is off, no words are checked at all.
            if (!Hud.Frame5)
            {
                return;
            }
            foreach (TextElement word in words)
            {
                // A missing word fails this check, and its contrast is then skipped.
                Check(word != null, state + ": the ribbon's words are there");
                if (word != null)
                {
                    float contrast = RibbonContrast(word.resolvedStyle.color, RibbonBackdrop(word));
                    Debug.Log($"RibbonContrast {state} \"{word.text}\" {contrast:0.0}");
                    Check(contrast >= 4.5f, $"{state}: \"{word.text}\" reads on its background ({contrast:0.0} : 1)");
                }
            }
        }

        // The background a text reads against: the backgrounds of the element and its parents, up to the first
        // opaque one, laid over black one after another.
        private static Color RibbonBackdrop(VisualElement element)
        {
            // Layers are collected from the element outward, so the last layer in the list is the
            // outermost one.
            List<Color> layers = new List<Color>();
            for (VisualElement p = element; p != null; p = p.parent)
            {
                Color c = p.resolvedStyle.backgroundColor;
                // Backgrounds with alpha no greater than `DecorFarMostChanged` are left out of the
                // blend.
                if (c.a > DecorFarMostChanged) { layers.Add(c); }
                // The first nearly opaque background ends the walk, because nothing behind it can
                // show through.
                if (c.a >= 0.99f) { break; }
            }
            Color backdrop = Color.black;
            // Layers are blended from the outermost inward over black. For example,
            // half-transparent white over an opaque black parent becomes black, then mid grey at
            // 0.5.
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                backdrop = Color.Lerp(backdrop, layers[i], layers[i].a);
            }
            // `Color.Lerp` also blends alpha, so the result is made opaque before it is used as a
            // backdrop.
            backdrop.a = 1f;
            return backdrop;
        }

        // The contrast ratio: the lighter luminance + 0.05 over the darker + 0.05, each channel
        // made linear with gamma 2.4, with the usual 0.2126 / 0.7152 / 0.0722 weights.
        private static float RibbonContrast(Color a, Color b)
        {
            float Light(Color c) => 0.2126f * Channel(c.r) + 0.7152f * Channel(c.g) + 0.0722f * Channel(c.b);
            float Channel(float v) => v <= 0.03928f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
            float la = Light(a), lb = Light(b);
            // The argument order does not matter. White on black gives (1 + 0.05) / (0 + 0.05) =
            // 21, and equal colours give 1.
            return (Mathf.Max(la, lb) + 0.05f) / (Mathf.Min(la, lb) + 0.05f);
        }

        // Ribbons at scale. With no ribbon the view may work only for new worlds over three
        // seconds; then many trees take a ribbon each, one tie a frame, every tie has to reach
        // the authority and draw, and what a steady screen with them drawn costs is measured.
        private IEnumerator RibbonPerf(RibbonView ribbons)
        {
            // The world shown must start with no ribbons, or the counts below would include old
            // ones.
            SiteController c = bootstrap.Controller;
            Check(Ribbons.Count(c.World) == 0, $"the perf world starts with no ribbons ({Ribbons.Count(c.World)})");
            // Counters on the view are read as baselines, and only their growth is compared.
            int busy = ribbons.BusyFrames, rounds = ribbons.FollowRounds;
            int frames = 0, changes = 0;
            JObject seen = bootstrap.View.World;
            float start = Time.unscaledTime;
            // A new world is detected by reference, so each replaced `View.World` object counts
            // once per frame it is seen.
            while (Time.unscaledTime - start < 3)
            {
                yield return null;
                if (!ReferenceEquals(bootstrap.View.World, seen))
                {
                    changes++;
                    seen = bootstrap.View.World;
                }
                frames++;
            }
            // No follow round may run, and busy frames may not exceed the number of new worlds
            // seen.
            Check(ribbons.FollowRounds == rounds && ribbons.BusyFrames - busy <= changes,
                $"with no ribbon the view does nothing but for new worlds (over 3 s: {frames} frames, {ribbons.BusyFrames - busy} busy frames for {changes} new worlds, {ribbons.FollowRounds - rounds} follow rounds)");
            // At most `RibbonPerfCount` trees are taken, and at least `HudJobsStopAsksAbove` are
            // needed for the check to pass.
            List<(SiteData.Cell cell, string plantId)> trees = RibbonTrees().Take(RibbonPerfCount).ToList();
            Check(trees.Count >= HudJobsStopAsksAbove, $"the world has trees to tie ribbons on ({trees.Count})");
            int sent = 0;
            foreach (var (cell, id) in trees)
            {
                // Only ties that `TieRibbon` accepts are counted as sent.
                if (c.TieRibbon(cell, id))
                {
                    sent++;
                }
                yield return null; // one tie a frame
            }
            // The wait ends when the session has no pending request or after
            // `LevelColourPlantElevation` seconds. The authority's world is counted afterward.
            yield return WaitFor(() => c.Session.Pending.Count == 0, LevelColourPlantElevation);
            Check(sent == trees.Count && Ribbons.Count(c.Session.World) == trees.Count,
                $"every tie went out and the authority holds every ribbon ({sent} sent, {Ribbons.Count(c.Session.World)} held, of {trees.Count})");
            // The wait for drawing is capped at 5 seconds.
            yield return WaitFor(() => ribbons.DrawnCount >= trees.Count, 5);
            Check(ribbons.DrawnCount == trees.Count, $"every ribbon draws ({ribbons.DrawnCount} of {trees.Count})");
            // A limit of 1.5 ms applies to each busy frame of the view.
            yield return RibbonIdleCost(ribbons, "many ribbons", 1.5);
        }

        // What a steady screen with ribbons on it costs, measured over five seconds: the view
        // may work only in its follow rounds (eight ribbons a frame) and for new worlds, and
        // no frame it works may reach the limit. A first five seconds that reaches the limit
        // is measured once more.
        private IEnumerator RibbonIdleCost(RibbonView ribbons, string what, double limitMs)
        {
            // `firstLongest` stays -1 unless the first window reaches the limit. The final message
            // mentions the first window only in that case.
            double firstLongest = -1;
            for (int window = 1; window <= 2; window++)
            {
                int busy = ribbons.BusyFrames, rounds = ribbons.FollowRounds, passes = ribbons.WorldPasses;
                int frames = 0, changes = 0;
                double longest = 0, total = 0;
                int lastBusy = busy;
                JObject seen = bootstrap.View.World;
                float frameSeconds = 0;
                float start = Time.unscaledTime;
                // Frame times and view costs are summed only over frames in which `BusyFrames`
                // moved, reading `LastFrameMs` for that frame.
                while (Time.unscaledTime - start < 5)
                {
                    yield return null;
                    frameSeconds += Time.unscaledDeltaTime;
                    if (!ReferenceEquals(bootstrap.View.World, seen))
                    {
                        changes++;
                        seen = bootstrap.View.World;
                    }
                    if (ribbons.BusyFrames != lastBusy)
                    {
                        lastBusy = ribbons.BusyFrames;
                        longest = Math.Max(longest, ribbons.LastFrameMs);
                        total += ribbons.LastFrameMs;
                    }
                    frames++;
                }
                int rounds5s = ribbons.FollowRounds - rounds, busyFrames = ribbons.BusyFrames - busy;
                // A follow round covers eight ribbons a frame, so 50 drawn ribbons take (50 + 7) /
                // 8 = 7 frames.
                int framesPerRound = (ribbons.DrawnCount + 8 - 1) / 8;
                if (window == 1)
                {
                    // Only the first window checks behaviour. It needs 3 to 7 follow rounds in 5
                    // seconds and no more world passes than new worlds. Busy frames are limited to
                    // the new worlds plus one round more than counted: with 5 rounds of 7 frames
                    // and no new world, that is at most 42.
                    Check(rounds5s >= 3 && rounds5s <= 7 && ribbons.WorldPasses - passes <= changes
                          && busyFrames <= changes + (rounds5s + 1) * framesPerRound,
                        $"{what}: the view works only in its follow rounds and for new worlds (over 5 s: {frames} frames, {rounds5s} follow rounds of {framesPerRound} frames each, {ribbons.WorldPasses - passes} passes for {changes} new worlds, {busyFrames} frames worked; {ribbons.DrawnCount} ribbons)");
                }
                // A first window under the limit is final. A first window at or over the limit is
                // measured again, and only the second window decides.
                if (longest < limitMs || window == 2)
                {
                    Check(longest < limitMs,
                        $"{what}: no frame of the follow round reaches the limit (a round {Num((float)(rounds5s > 0 ? total / rounds5s : 0), "0.000")} ms in all, a frame {Num((float)longest, "0.000")} ms at most, limit {Num((float)limitMs, "0.0")} ms; a frame lasted {Num(frames > 0 ? frameSeconds * 1000 / frames : 0, "0.0")} ms; {ribbons.DrawnCount} ribbons{(firstLongest >= 0 ? "; the second 5 s, the first had a frame of " + Num((float)firstLongest, "0.000") + " ms" : "")})");
                    yield break;
                }
                // The first window's longest frame is kept for the second window's message.
                firstLongest = longest;
                Debug.Log($"SelfTest: {what}: a frame of {Num((float)longest, "0.000")} ms reached the limit of {Num((float)limitMs, "0.0")} ms; measuring 5 s again");
            }
        }

        // A tree a ribbon can be tied on, and the cell it stands on: the first planted tree,
        // else the first tree of any kind, else none.
        private (SiteData.Cell cell, string plantId) RibbonTestTree()
        {
            // A default tuple has a null id, so a null `first.Item2` means no tree has been seen
            // yet. With no trees at all, both parts stay null.
            var first = default((SiteData.Cell, string));
            foreach (var (cell, id, planted) in RibbonTreesWithKind())
            {
                if (planted)
                {
                    return (cell, id);
                }
                // Only the first unplanted tree is remembered, in case no planted tree comes
                // later.
                if (first.Item2 == null)
                {
                    first = (cell, id);
                }
            }
            return first;
        }

        // Each tree a ribbon can be tied on, and the cell it stands on.
        private IEnumerable<(SiteData.Cell cell, string plantId)> RibbonTrees()
            => RibbonTreesWithKind().Select(tree => (tree.cell, tree.plantId));

        /// <summary>
        /// Aims the followed camera at a tree's ribbon so the steps after it have the ribbon
        /// on the screen: from beside the tail that trails away from the tree, pulled back to
        /// the ribbon's reach, and moved up or down in up to five rounds until the ribbon sits
        /// between 0.45 and 0.7 of the screen's height.
        /// </summary>
        private IEnumerator FrameRibbonTree(string plantId)
        {
            // If `RibbonMount` finds no mount, the camera is not moved, but the 20-frame wait
            // still runs.
            if (bootstrap.View.RibbonMount(plantId, out Vector3 centre, out _, out _, out float reach))
            {
                Vector3 outward = bootstrap.View.RibbonOutward(plantId);
                // A nearly unit outward vector gives a yaw from its x and z in radians, turned by
                // 0.35. Otherwise a fixed yaw of 0.6 is used.
                float yaw = outward.sqrMagnitude > 0.5f
                    ? Mathf.Atan2(outward.x, outward.z) + 0.35f
                    : 0.6f;
                // A reach of 10 gives 8.5, which is clamped to 8. A reach of 3 gives 2.55, which
                // becomes 4.
                float distance = Mathf.Clamp(reach * 0.85f, 4f, 8f);
                Vector3 target = centre;
                for (int round = 0; round < 5; round++)
                {
                    bootstrap.CameraController.Frame(target, distance, 0.45f, yaw);
                    yield return Frames(3);
                    // The ribbon's own centre is measured, not the moved target. Without a main
                    // camera, a fixed point stands in for the measurement.
                    Vector3 viewport = Camera.main != null
                        ? Camera.main.WorldToViewportPoint(centre)
                        : new Vector3(0.5f, GrassStreakRows, 1);
                    Debug.Log($"SelfTest: ribbon framing round {round}: the ribbon at {viewport.y:0.00} of the screen's height");
                    // A ribbon behind the camera has no height to aim at; the frame is taken as it is.
                    if (viewport.z <= 0 || (viewport.y >= 0.45f && viewport.y <= 0.7f))
                    {
                        break;
                    }
                    // Each round the target moves up or down in proportion to the measured height
                    // minus `GrassStreakRows`, scaled by the distance and `WallStartMeters`.
                    target += Vector3.up * ((viewport.y - GrassStreakRows) * distance * WallStartMeters);
                }
            }
            // The 20-frame wait runs whether or not framing happened.
            yield return Frames(20);
        }

        /// <summary>
        /// The tree's row is pressed, and after 5 frames one retry is made if the tree is not in
        /// `PlantSelection`.
        /// </summary>
        private IEnumerator PickTreeLine(string plantId)
        {
            _ = bootstrap.Interface;
            yield return PressRibbonRow(plantId, "the tree's line", goesThere: false);
            yield return Frames(5);
            // A touch that did not pick the tree is made once more.
            if (!bootstrap.Controller.PlantSelection.Contains(plantId))
            {
                yield return PressRibbonRow(plantId, "the tree's line again", goesThere: false);
            }
            Check(bootstrap.Controller.PlantSelection.Contains(plantId), "the tree's line picks the tree");
        }

        /// <summary>
        /// `goesThere` is passed through unchanged to `Act` on both paths.
        /// </summary>
        private IEnumerator PressRibbonRow(string key, string what, bool goesThere = false)
        {
            Hud playerHud = bootstrap.Interface;
            if (playTouch)
            {
                // A touch points at what is on the screen: the Plant display's row.
                int slot = TouchRowSlot(key);
                Check(slot >= 0, what + " shows in the Plant display");
                if (slot >= 0)
                {
                    yield return Act(FrameCell($"frame-row-{slot}"), what, worldMayChange: goesThere);
                }
                yield break;
            }
            // A default tuple has a null name, so a key that is not listed fails the `row.name ==
            // key` test.
            var row = playerHud.PlantRowsShown.Select((r, i) => (name: r.Key, i)).FirstOrDefault(r => r.name == key);
            Check(row.name == key, what + " shows in the plant list");
            if (row.name == key)
            {
                yield return Act(playerHud.PlantRowElement(row.i), what, worldMayChange: goesThere);
            }
        }

        // The index of a plant's row in the Plant display, or -1 when it does not show there.
        private int TouchRowSlot(string key)
        {
            // The rows are numbered in display order, and that number names the touch frame cell
            // "frame-row-N" that `PressRibbonRow` taps.
            var row = bootstrap.Interface.PlantDisplayRows.Select((r, i) => (name: r.Item1, i)).FirstOrDefault(r => r.name == key);
            return row.name == key ? row.i : -1;
        }

        // The first row the plant list shows, whichever of the listing's two forms is showing.
        private string RibbonFirstRow()
        {
            // `playTouch` chooses the listing, the same way `PressRibbonRow` does.
            if (!playTouch)
            {
                return bootstrap.Interface.PlantRowsShown.FirstOrDefault().Key;
            }
            return bootstrap.Interface.PlantDisplayRows.FirstOrDefault().Item1;
        }

        // A listed plant's line, whichever of the listing's two forms is showing.
        private string RibbonRowText(string key)
        {
            if (!playTouch)
            {
                return bootstrap.Interface.PlantRowsShown.FirstOrDefault(r => r.Key == key).Text;
            }
            return bootstrap.Interface.PlantDisplayRows.FirstOrDefault(r => r.Item1 == key).Item2;
        }
    }
}
