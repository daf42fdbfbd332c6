/*
 * Drives the backyard tutorial from a restart through its steps, using developer step jumps, and
 * checks which controls glow, stay unlit, or close dialogs. It logs each highlight's on-screen box
 * and, in a windowed run launched with -selfTestCaptures, saves frames timed to the highlight's
 * 1.2-second breath. Beside it sit orchard helpers that read the world JSON (fence segments,
 * ground cover, residents, wood) and play through the same clicks a player makes: fencing corner
 * to corner within the wood budget, shooing goats off a leg that will not build, razing a hex
 * through the raze question, and planting a zone by submitting actions directly. Every coroutine
 * shares the bootstrap's controller and interface. The playTouch flag, set at the start of the
 * tutorial test, decides which controls the later lookups find.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UnityEngine.Windows;

namespace Torlavex.Play
{
    /// <summary>The player self-test: the tutorial's highlight checks, and the orchard helpers the scenarios play with.</summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The orchard's tutorial played through its helpers, in play order: wood from the
        /// board's trees, the area fenced, the start hex razed, flags on the plan map, the first
        /// block's zones planted and mowed, then the win.</summary>
        private IEnumerator TutorialOrchardTest()
        {
            var controller = this.bootstrap.Controller;
            var site = this.bootstrap.Site;
            var board = site.tutorial;
            var cells = site.CellsByIndex;
            if (this.mouse == null) this.mouse = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>();
            if (this.keyboard == null) this.keyboard = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
            yield return WaitFor(() => controller.Tutorial != null, 20f);
            this.Check(controller.Tutorial != null && controller.DeveloperToolsEnabled,
                "the orchard's tutorial runs, with developer actions (step " + controller.Tutorial?.Step + ")");
            if (controller.Tutorial == null || !controller.DeveloperToolsEnabled) yield break;
            foreach (var id in board.woodTrees.Where(cells.ContainsKey))
                yield return this.OrchardRazeForWood(cells[id], "the fence's wood");
            yield return this.OrchardFence(board.area.Concat(board.area.Take(1)).ToList(), "the orchard's fence");
            if (board.startHex != null && cells.TryGetValue(board.startHex, out var start))
                yield return this.OrchardRazeAll(start, "the start hex");
            var zones = site.planZones?.First ?? new List<PlanZone>();
            this.Check(zones.Count > 0, "the orchard has first-block planting zones (" + zones.Count + ")");
            if (zones.Count > 0) yield return this.OrchardPlaceFlags(zones[0]);
            int ShortOf(PlanZone zone) => (zone.need ?? 0) - zone.hexes.Count(h => TutorialGuide.HoldsPlayerPlant(controller.World, h));
            foreach (var zone in zones)
                yield return this.OrchardPlantZone(zone, ShortOf);
            yield return this.OrchardMow(zones);
            yield return this.OrchardEndWalk("the orchard's end");
            yield return WaitFor(() => controller.Tutorial == null || controller.Tutorial.Won, 30f);
            this.Check(controller.Tutorial == null || controller.Tutorial.Won,
                "the orchard's tutorial is won (step " + controller.Tutorial?.Step + ", zones short " + string.Join(", ", zones.Select(ShortOf)) + ")");
        }

        bool razeQuestionCaptured;

        /// <summary>The tutorial's highlights, played out on the backyard: the verb, the pouch and the bank carry what
        /// their steps ask for, Add hexes stays unlit, and Stay here closes the win dialog. When the self-test is
        /// capturing, the highlights are kept as images.</summary>
        /// <returns>The coroutine.</returns>
        private IEnumerator TutorialHighlightTest()
        {
            Hud hud = this.bootstrap.Interface;
            var controller = this.bootstrap.Controller;

            // The -touchLayout argument switches the run to the touch frame before anything is
            // read, and every later lookup that branches on playTouch follows from it.
            if (LaunchArguments.Value("-touchLayout") != null)
            {
                this.playTouch = true;
                yield return this.TouchLayoutForTutorials();
            }

            UnityEngine.Debug.Log("SelfTest: tutorial highlight, window " + Screen.width + "×" + Screen.height + ", "
                + (this.playTouch ? "the touch frame" : "the desktop") + ".");
            // Both conditions are checked before bailing out, so a run that fails both reports
            // both; the step numbers and start hex below belong to the backyard tutorial, and the
            // step jumps need developer actions.
            this.Check(this.bootstrap.siteId == "backyard", "the test runs on the backyard (-site backyard; this is " + this.bootstrap.siteId + ")");
            this.Check(controller.DeveloperToolsEnabled, "the authority allows developer actions (the test jumps steps)");
            if (this.bootstrap.siteId != "backyard" || !controller.DeveloperToolsEnabled)
            {
                yield break;
            }

            hud.StartTutorialOver();
            // The wait holds, for 20 seconds at most, until the restart has settled: step 1, not
            // won, a fresh yard, no restart pending, and the coach line no longer showing the
            // restart message.
            yield return WaitFor(
                () => controller.Tutorial is Tutorial g && g.Step == 1 && !g.Won && this.FreshYard() && controller.RestartPendingId == null
                    && hud.CoachLine != "Starting the yard over…", 20f);
            // Read again once the wait ends; if the wait timed out, the tutorial may be null or at
            // another step, which the check below reports.
            var tutorial = controller.Tutorial;
            this.Check(tutorial != null && tutorial.Step == 1, "Restart gives step 1 (" + tutorial?.Step + ")");
            if (tutorial == null)
            {
                yield break;
            }

            // Twenty frames pass before the step-1 teaching card is closed, so the card is
            // dismissed on a laid-out interface.
            yield return Frames(20);
            yield return this.CloseTeachCard("step 1", 3f);

            // Selecting the tutorial's start hex is what moves play to step 2, where the Raze verb
            // is expected to pulse; its clip gets 12 frames.
            yield return this.ClickHex(this.bootstrap.Site.CellsByIndex[tutorial.Site.startHex], "the start hex");
            yield return this.WaitStep(2, "the start hex selected gives step 2", 15f);
            yield return this.HighlightOn("verb", () => this.ToolButton(Verb.Raze), 12);

            // Later steps are reached by developer jumps rather than by play, and each jump is
            // confirmed by WaitStep before the step's controls are read.
            controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = 3 });
            yield return this.WaitStep(3, "the jump to step 3", 15f);
            // The pouch is checked with pulses false, so only its presence, visibility and a width
            // above one point are required.
            yield return this.HighlightOn("pouch", () => hud.PouchOutlineForTest, 0, false);
            if (this.playTouch)
            {
                yield return this.TurnHalosStay(5, "grow");
            }

            controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = 6 });
            yield return this.WaitStep(6, "the jump to step 6", 15f);
            // The selection is cleared and 0.6 s of real time passes before Add is read, so the
            // read of neither pulse nor edge happens on a settled interface.
            controller.ClearSelection();
            yield return new WaitForSecondsRealtime(0.6f);
            var addButton = this.ToolButton(Verb.Brush);
            this.Check(addButton != null && !Pulsing(addButton) && !DirectiveEdge(addButton),
                "step 6: Add hexes carries no highlight (" + (addButton == null ? "no button" : EdgeText(addButton)) + ")");
            if (this.playTouch)
            {
                yield return this.TurnHalosStay(7, "collect");
            }

            yield return this.DecorateUnlitAtStep8();

            // The last step: the win dialog, closed with Stay here.
            controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = tutorial.StepCount });
            // The final step opens the win dialog; the test waits for an element carrying the
            // tutorial-stay class before doing anything with it.
            yield return WaitFor(() => this.InterfaceElement(e => e.ClassListContains("tutorial-stay")) != null, LevelColourPlantElevation);
            // The film is started before Stay here is pressed and, when it is not null, awaited
            // only after the field-opening checks, so whatever it records spans the click and
            // those checks.
            var film = this.StartStayFilm();
            var stay = this.InterfaceElement(e => e.ClassListContains("tutorial-stay"));
            if (stay != null)
            {
                yield return this.Act(stay, "Stay here", false);
            }
            yield return this.FieldOpeningChecks("highlight");
            if (film != null)
            {
                yield return film;
            }
            // The dialog is judged closed only after HudJobsStopAsksAbove frames, giving the close
            // time to take effect.
            yield return Frames(HudJobsStopAsksAbove);
            this.Check(!hud.DialogOpen, "Stay here closes the win dialog");

            // On the touch frame the bank is reached through the frame menu, so the menu control
            // is the highlight target there; on desktop it is the seed-bank button.
            var bank = this.playTouch
                ? this.InterfaceElementAny(e => e.name == "frame-menu")
                : this.InterfaceElementAny(e => e.ClassListContains("seed-bank-button"));
            // The lambda searches again on every call and keeps the latest element in bank.
            yield return this.HighlightOn("bank", () => bank = this.playTouch
                ? this.InterfaceElementAny(e => e.name == "frame-menu")
                : this.InterfaceElementAny(e => e.ClassListContains("seed-bank-button")), 0, true);
            // On the fifth touch layout the menu is opened and, once its seed-bank row is visible
            // and wider than one point, that row is checked for the pulse as well.
            if (this.playTouch && Hud.Frame5 && bank != null)
            {
                yield return this.Act(bank, "Menu", false);
                yield return WaitFor(() =>
                {
                    var row = this.InterfaceElementAny(e => e.name == "menu-seed-bank");
                    return row != null && Visible(row) && row.worldBound.width > 1f;
                }, 5f);
                yield return Frames(20);
                yield return this.HighlightOn("menu-row", () => this.InterfaceElementAny(e => e.name == "menu-seed-bank"), 0, true);
            }
        }

        /// <summary>The turn halos' edges, one control after another, for a check's message.</summary>
        /// <param name="turns">The controls.</param>
        /// <returns>The text.</returns>
        private string TurnHaloText(VisualElement[] turns)
            => string.Join("; ", turns.Select(e => e == null ? "missing" : e.name + ": " + EdgeText(e)));

        /// <summary>Jumps to step 8, lets its teaching card go, and checks that Decorate stands open with nothing of its
        /// chain glowing; kept as an image.</summary>
        /// <returns>The coroutine.</returns>
        private IEnumerator DecorateUnlitAtStep8()
        {
            Hud hud = this.bootstrap.Interface;
            var controller = this.bootstrap.Controller;
            // Step 8 is reached by a jump, and the selection is cleared so no selected hex lights
            // controls of its own before the read.
            controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = 8 });
            yield return this.WaitStep(8, "the jump to step 8", 15f);
            controller.ClearSelection();
            // The step-8 card is awaited for up to 5 s and advanced if it opened; the next wait
            // runs until it is both closed and done shrinking, so the read and the capture happen
            // once the card is fully gone.
            yield return WaitFor(() => hud.TeachCardOpenForTest, 5f);
            if (hud.TeachCardOpenForTest)
            {
                hud.TeachNextForTest();
            }
            yield return WaitFor(() => !hud.TeachCardOpenForTest && !hud.TeachShrinkingForTest, 5f);
            yield return new WaitForSecondsRealtime(0.6f);
            this.DecorateChainUnlit("step 8");
            yield return this.SaveTutorialCapture("highlight-8-decorate-unlit");
        }

        /// <summary>Checks that Decorate is open and that none of its chain — the button, the panel, the menu entry, the
        /// catalogue and the family tabs — glows.</summary>
        /// <param name="when">Which step the read is at.</param>
        private void DecorateChainUnlit(string when)
        {
            var controller = this.bootstrap.Controller;
            // The chain is matched by element name; beyond these names, any element whose name
            // starts with decor-tab- also counts as part of it.
            var chain = new[] { "decor-button", "frame-decorations", "menu-decorate", "decor-catalogue", "frame-decor-catalogue" };
            var pulsing = this.bootstrap.Interface.PulsingForTest;
            // The check passes only when Decorate is open and no pulsing name falls in the chain;
            // the message lists everything pulsing so a failure shows what lit up.
            this.Check(controller.DecorateOpen && !pulsing.Any(n => chain.Contains(n) || n.StartsWith("decor-tab-")),
                when + ": Decorate is open, and nothing of its chain glows (operator r1739; open " + controller.DecorateOpen
                + "; glowing: " + string.Join(", ", pulsing) + ")");
        }

        /// <summary>Checks that a lit decorations tab shows its whole word inside its content box.</summary>
        /// <param name="when">Which lit tab the checks read.</param>
        /// <param name="glowing">The glowing control.</param>
        private void TabWordChecks(string when, VisualElement glowing)
        {
            // Returns without a check unless the control is a decorations tab that is also a
            // TextElement with text to measure.
            if (!(glowing?.name?.StartsWith("decor-tab-") == true) || !(glowing is TextElement tab))
            {
                return;
            }
            // The word's natural width is measured with both measure modes undefined, that is,
            // with no width or height limit imposed.
            var word = tab.MeasureTextSize(tab.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
            // Half a point of slack absorbs rounding: a word measuring 64.3 pt passes in a 63.8 pt
            // content box but fails in 63.7 pt.
            this.Check(tab.contentRect.width >= word - 0.5f,
                when + ": the lit decorations tab shows its whole word in its halo ("
                + tab.text + ": inside " + tab.contentRect.width.ToString("0.0")
                + " pt, word " + word.ToString("0.0") + " pt)");
        }

        /// <summary>Whether the guided target carries its edge, and its halo stands in the halo layer.</summary>
        /// <param name="element">The guided control.</param>
        /// <returns>Whether that is what it is.</returns>
        private bool HaloOnTop(VisualElement element)
            => element != null && DirectiveEdge(element)
                && TutorialHalo.Of(element)?.parent == this.bootstrap.Interface.HaloLayerForTest;

        /// <summary>A lesson's target appears and, where asked, carries the pulse; its box is logged, and when the
        /// self-test is capturing, frames are kept at the pulse's peak and low and across
        /// <paramref name="clipFrames"/> phases of the clip.</summary>
        /// <param name="what">What is lit, for the names and the log.</param>
        /// <param name="target">The target's current element.</param>
        /// <param name="pulses">Whether the pulse should be on.</param>
        /// <param name="clipFrames">How many consecutive frames the clip plays.</param>
        /// <returns>The coroutine.</returns>
        private IEnumerator HighlightOn(string what, Func<VisualElement> target, int clipFrames, bool pulses = true)
        {
            // The target is called on each poll rather than once, so the element checked is
            // whatever the target returns at that moment; it must exist, be visible, be wider than
            // one point and, when pulses is set, be pulsing.
            yield return WaitFor(() =>
            {
                var shown = target();
                return shown != null && (!pulses || Pulsing(shown)) && Visible(shown) && shown.worldBound.width > 1f;
            }, 5f);
            // Read once more after the wait, since the wait may have timed out; a missing element
            // ends the coroutine after the check reports it.
            var element = target();
            this.Check(element != null && (!pulses || Pulsing(element)), what + ": the control carries the tutorial's highlight (" + (element?.name ?? "none") + ")");
            if (element == null)
            {
                yield break;
            }

            yield return Frames(HudJobsStopAsksAbove);
            // The scale turns panel points into screen pixels: a 1920-pixel window over a panel
            // 960 points wide gives 2, so a box at x 100 is logged as 200.
            var scale = element.panel != null ? Screen.width / element.panel.visualTree.worldBound.width : 1;
            var box = element.worldBound;
            UnityEngine.Debug.Log(string.Format(
                CultureInfo.InvariantCulture, "SelfTest: highlight box {0} {1:0} {2:0} {3:0} {4:0} (window {5}×{6})",
                what, box.x * scale, box.y * scale, box.width * scale, box.height * scale, Screen.width, Screen.height));
            // Captures are taken only in a windowed run launched with -selfTestCaptures; batch
            // runs stop after the box is logged.
            if (Application.isBatchMode || !LaunchArguments.Has("-selfTestCaptures"))
            {
                yield break;
            }

            var suffix = this.playTouch ? "-touch" : "";
            // Two stills are kept, one at the phase DecorFarMostInOneBin and one at 0.75 of the
            // breath, with -touch added to the names on the touch frame.
            yield return this.ShotAtPhase("highlight-" + what + suffix + "-peak", DecorFarMostInOneBin);
            yield return this.ShotAtPhase("highlight-" + what + suffix + "-low", 0.75f);

            // The clip spreads clipFrames shots evenly over one breath: with 12 frames the phases
            // are 0, 1/12 up to 11/12, named f00 to f11; with 0 no clip is taken.
            for (int k = 0; k < clipFrames; k++)
            {
                yield return this.ShotAtPhase(
                    string.Format(CultureInfo.InvariantCulture, "highlight-{0}{1}-f{2:00}", what, suffix, k), k / (float)clipFrames);
            }
        }

        /// <summary>Waits, at most five seconds, for a phase of the highlight's 1.2 s breath and saves a frame there.</summary>
        /// <param name="name">The file's name, without the build platform and the window size.</param>
        /// <param name="phase">The phase of the breath, with 0 at the cycle's zero.</param>
        /// <returns>The coroutine.</returns>
        private IEnumerator ShotAtPhase(string name, float phase)
        {
            const float Period = 1.2f;
            // The deadline uses realtimeSinceStartup and the phase uses unscaledTime, so neither
            // depends on the game's time scale.
            var until = Time.realtimeSinceStartup + 5f;
            // Repeat(t − phase × Period, Period) is the time since the breath last passed the
            // wanted phase, and frames pass until that is within 0.04 s. With phase 0.75 the
            // target is 0.9 s into each cycle: at t 10.1 the value is 0.8, so the loop waits; at t
            // 10.5 it is 0, so the shot is taken. A frame longer than 0.04 s can step over the
            // window, and after 5 s the shot is taken wherever the breath stands.
            while (Time.realtimeSinceStartup < until && Mathf.Repeat(Time.unscaledTime - phase * Period, Period) > 0.04f)
            {
                yield return null;
            }

            // The log gives the point in the breath actually reached, so a shot taken after the
            // deadline shows how far off it was.
            UnityEngine.Debug.Log(string.Format(
                CultureInfo.InvariantCulture, "SelfTest: {0} at the pulse's {1:0.00} ({2:0.000} s into it).",
                name, phase, Mathf.Repeat(Time.unscaledTime, Period)));
            yield return this.SaveWindow(name);
        }

        /// <summary>Logs an orchard finding.</summary>
        /// <param name="line">The finding.</param>
        private void Log(string line) => UnityEngine.Debug.Log("SelfTest: orchard " + line + ".");

        /// <summary>The site's standing fence segments, read out of the world.</summary>
        /// <returns>The segments, as edge ids.</returns>
        private HashSet<string> StandingLines()
            => new HashSet<string>((this.bootstrap.Controller.World?["fenceSegments"] as JArray)
                ?.Select(s => (string)s) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

        /// <summary>Whether a hex carries wild ground cover.</summary>
        /// <param name="c">The hex.</param>
        /// <returns>The answer.</returns>
        private bool Weedy(Torlavex.World.SiteData.Cell c)
            => GroundCoverSlots.WildCover(c, WorldCells.Hex(this.bootstrap.Controller.World, c.index)).Count > 0;

        /// <summary>Whether a hex carries an established tree.</summary>
        /// <param name="c">The hex.</param>
        /// <returns>The answer.</returns>
        private bool OldTree(Torlavex.World.SiteData.Cell c) => OldTreeIn(this.bootstrap.Controller.World, c);

        /// <summary>Whether a world's hex carries an established tree.</summary>
        /// <param name="world">A world.</param>
        /// <param name="c">The hex's board slot.</param>
        /// <returns>The answer.</returns>
        private static bool OldTreeIn(JObject world, Torlavex.World.SiteData.Cell c) => SiteRules.Residents(WorldCells.Hex(world, c.index))
            .Any(plant => plant["establishment"]?["startMap"]?.Type == JTokenType.String || (plant["preExisting"]?.Value<bool>() ?? false));

        /// <summary>Whether a hex carries a macadamia.</summary>
        /// <param name="c">The hex.</param>
        /// <returns>The answer.</returns>
        private bool Macadamia(Torlavex.World.SiteData.Cell c)
            => SiteRules.Residents(WorldCells.Hex(this.bootstrap.Controller.World, c.index))
                .Any(plant => (string)plant["species"] is string species && species.StartsWith("macadamia"));

        /// <summary>The goats standing on a set of hexes. Deduplicated and order-preserving.</summary>
        /// <param name="hexes">The hexes the goats might answer to.</param>
        /// <returns>The goats: animal identifiers, as the authority holds them.</returns>
        private List<string> Goats(IEnumerable<string> hexes)
            => hexes.Distinct().SelectMany(hex => this.bootstrap.View.GoatsInCell(hex, this.bootstrap.ServerNow)).Distinct().ToList();

        /// <summary>Fences along a list of corners, as far as the wood lasts: each leg is pressed, pressed again on
        /// the touch frame when it stays pending, and, if it is not built, the goats in its way are shooed once.</summary>
        /// <param name="corners">The corners, as hex ids, in order.</param>
        /// <param name="what">What the fence is for, for the log.</param>
        /// <returns>The coroutine.</returns>
        private IEnumerator OrchardFence(List<string> corners, string what)
        {
            var controller = this.bootstrap.Controller;
            var cells = this.bootstrap.Site.CellsByIndex;
            // Fewer than two corners make no leg to build.
            if (corners.Count < 2)
            {
                yield break;
            }

            // The budget is how many legs the wood pays for: 37 wood at 10 per leg gives 3. With
            // no cost set, it falls back to corners.Count, which is more than the corners.Count −
            // 1 legs.
            long woodPerLeg = GameplayConfig.WorldValues(controller.World)?["fence.buildWood"] ?? 0L;
            int budget = woodPerLeg > 0L ? (int)(Materials.Amount(controller.World, "wood") / woodPerLeg) : corners.Count;
            yield return this.OrchardEndWalk(what + ", before fencing");
            yield return this.FramePatch(corners.Select(id => cells[id]).ToList());
            controller.ClearSelection();
            yield return Frames(2);
            // The start hex is clicked and Fence pressed to open the path; if no path is active
            // within 3 s, the check reports the controller's last problem and the fence is
            // abandoned.
            yield return this.ClickHex(cells[corners[0]], "the fence's start " + corners[0] + " (" + what + ")");
            yield return this.Act(this.ToolButton(Verb.Fence), "Fence (" + what + ")", false);
            yield return WaitFor(() => controller.PathActive, 3f);
            this.Check(controller.PathActive, "Fence starts fencing at " + corners[0] + " (" + what + "; problem " + (controller.LastProblem ?? "none") + ")");
            if (!controller.PathActive)
            {
                yield break;
            }

            int built = 0;
            // Legs stop when the corners run out, the path closes, or the wood budget is spent.
            for (int i = 1; i < corners.Count && controller.PathActive && built < budget; i++)
            {
                var cell = cells[corners[i]];
                // Each corner gets at most two attempts; after a failed first one, the goats on
                // this corner and the previous one, the two ends of the leg, are shooed.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // The built-leg count before the press is the baseline the wait compares
                    // against.
                    int legs = controller.PathLegsBuilt;
                    yield return this.FenceLegPress(cell, "corner " + cell.index + " (" + what + ")");
                    // On the touch frame, a press that leaves this corner pending is pressed a
                    // second time.
                    if (this.playTouch && controller.PathPending?.index == cell.index)
                    {
                        yield return this.FenceLegPress(cell, "corner " + cell.index + " again (" + what + ")");
                    }
                    yield return WaitFor(() => controller.PathLegsBuilt > legs || !controller.PathActive, 3f);
                    // A path that closed also counts as a built leg and ends the attempts; the
                    // outer loop then stops, since PathActive is false.
                    if (controller.PathLegsBuilt > legs || !controller.PathActive)
                    {
                        built++;
                        break;
                    }

                    this.Log(string.Format("{0}: the leg to {1} was not built ({2}); goats there: {3}",
                        what, cell.index, controller.LastProblem ?? "no problem shown", this.Goats(new[] { cell.index }).Count));
                    if (attempt == 0)
                    {
                        yield return this.OrchardShoo(new[] { cell.index, corners[i - 1] }, "the goats at " + cell.index);
                    }
                }
            }

            // A path still open after the loop is finished with Fence again, labelled Done here.
            if (controller.PathActive)
            {
                yield return this.Act(this.ToolButton(Verb.Fence), "Done (" + what + ")", false);
                yield return WaitFor(() => !controller.PathActive, 3f);
            }
            // Waits for every job handle to finish, allowing two extra seconds per corner beyond
            // LevelColourPlantElevation.
            yield return WaitFor(() => !controller.Jobs.Handles.Any(), LevelColourPlantElevation + corners.Count * 2f);
            this.Log(string.Format("{0}: {1} legs of {2} built; {3} wood left",
                what, built, corners.Count - 1, Materials.Tenths(Materials.Amount(controller.World, "wood"))));
        }

        /// <summary>Shoos up to six goats off a set of hexes, one click each.</summary>
        /// <param name="hexes">The hexes to clear.</param>
        /// <param name="what">What the shooing is for, for the log.</param>
        /// <returns>The coroutine.</returns>
        private IEnumerator OrchardShoo(IEnumerable<string> hexes, string what)
        {
            var controller = this.bootstrap.Controller;
            // The goats are gathered once, deduplicated and capped at six, before any click; a
            // goat that has moved by its turn is still tried.
            var goats = this.Goats(hexes).Take(6).ToList();
            if (goats.Count == 0)
            {
                yield break;
            }

            // An open teaching card is closed first, so the goat clicks can reach the board.
            if (this.bootstrap.Interface.TeachCardOpenForTest)
            {
                yield return this.CloseTeachCard(what, 3f);
            }
            foreach (var goat in goats)
            {
                // Each goat is selected from a cleared selection; if the selection does not end on
                // that goat, it is logged and skipped.
                controller.ClearSelection();
                yield return Frames(2);
                yield return this.SelectGoat(goat);
                if (controller.SelectedAnimal != goat)
                {
                    this.Log(goat + " walked off before its click (" + what + ")");
                    continue;
                }
                yield return this.Act(this.ToolButton(Verb.Shoo), "Shoo (" + what + ": " + goat + ")", false);
                yield return Frames(HudJobsStopAsksAbove);
            }
            controller.ClearSelection();
            this.Log(string.Format("shooed {0} goats ({1})", goats.Count, what));
        }

        /// <summary>Razes a tree whole and waits for its wood to come in.</summary>
        /// <param name="tree">The tree's hex.</param>
        /// <param name="what">What the wood is for, for the log.</param>
        /// <returns>The coroutine.</returns>
        private IEnumerator OrchardRazeForWood(Torlavex.World.SiteData.Cell tree, string what)
        {
            var controller = this.bootstrap.Controller;
            // Wood is read before the raze so the gain can be logged; the wait allows 15 s for it
            // to rise, and the difference is logged after the wait whatever it is.
            long before = Materials.Amount(controller.World, "wood");
            yield return this.OrchardRazeAll(tree, what);
            yield return WaitFor(() => Materials.Amount(controller.World, "wood") > before, 15f);
            this.Log(what + " at " + tree.index + " gave " + Materials.Tenths(Materials.Amount(controller.World, "wood") - before) + " wood");
        }

        /// <summary>Razes everything on a hex through the raze question, checking that the question and the coach card
        /// offer Everything first; the question is kept as an image once, at step 4.</summary>
        /// <param name="tree">The hex.</param>
        /// <param name="what">What the raze is for, for the log.</param>
        /// <returns>The coroutine.</returns>
        private IEnumerator OrchardRazeAll(Torlavex.World.SiteData.Cell tree, string what)
        {
            var controller = this.bootstrap.Controller;
            yield return this.OrchardEndWalk(what + ", before the raze of " + tree.index);
            yield return this.FramePatch(new List<Torlavex.World.SiteData.Cell> { tree });
            yield return this.ClickHex(tree, "hex " + tree.index + " (" + what + ")");
            yield return this.Act(this.ToolButton(Verb.Raze), "Raze (" + tree.index + ", " + what + ")", false);
            // If no raze question appears within 3 s, the raze ends without an answer.
            yield return WaitFor(() => controller.PendingRaze != null, 3f);
            if (controller.PendingRaze == null)
            {
                yield break;
            }

            // TreeFirst must be set on the pending raze for the question to count as offering
            // Everything first.
            this.Check(controller.PendingRaze.TreeFirst,
                "the raze question on " + tree.index + " (" + what + ", step " + controller.Tutorial?.Step + ") offers Everything first");
            // Three frames let the question lay out before its words and the coach card are read.
            yield return Frames(3);
            this.Check(this.RazeDefaultWords() == "Everything",
                "the raze question's first answer reads Everything (" + tree.index + ": \"" + this.RazeDefaultWords() + "\")");
            this.Check(this.bootstrap.Interface.CoachDoForTest?.Contains("Everything") ?? false,
                "the coach card names Everything while the question waits on " + tree.index + " (\"" + this.bootstrap.Interface.CoachDoForTest + "\")");
            // The razeQuestionCaptured flag persists across calls, so only the first raze seen at
            // step 4 is kept as an image.
            if (!this.razeQuestionCaptured && controller.Tutorial?.Step == 4)
            {
                this.razeQuestionCaptured = true;
                yield return this.SaveTutorialCapture("orchard-step-4-raze-everything");
            }
            yield return this.Act(this.RazeDefaultAnswer(), "the raze question's default answer (" + tree.index + ", " + what + ")", false);
        }

        /// <summary>The raze question's default answer: the first shown button that is not Cancel, or the Raze button
        /// itself on the touch frame's fifth layout.</summary>
        /// <returns>The control, or null.</returns>
        private VisualElement RazeDefaultAnswer()
        {
            // On the fifth touch layout the Raze button itself answers the question.
            if (this.playTouch && Hud.Frame5)
            {
                return this.ToolButton(Verb.Raze);
            }

            // Desktop looks in the raze-confirm-actions box, touch in the fr-raze-choices box.
            var choices = !this.playTouch
                ? this.InterfaceElement(e => e.ClassListContains("raze-confirm-actions"))
                : this.InterfaceElementAny(e => e.ClassListContains("fr-raze-choices"));
            // The children's order sets the default: the first Button not named raze-cancel and
            // not hidden by display none; with no box or no such button, the result is null.
            return choices?.Children().FirstOrDefault(
                e => e is Button && e.name != "raze-cancel" && e.resolvedStyle.display != DisplayStyle.None);
        }

        /// <summary>The words the raze question's default answer shows.</summary>
        /// <returns>The words, or null.</returns>
        private string RazeDefaultWords()
        {
            // On the fifth touch layout the words come from the frame-raze-yes label, matching the
            // Raze button used as the answer there.
            if (this.playTouch && Hud.Frame5)
            {
                return (this.InterfaceElementAny(e => e.name == "frame-raze-yes") as Label)?.text;
            }

            var answer = this.RazeDefaultAnswer();
            // An inline verb label inside the answer is preferred, with the button's own text as
            // the fallback.
            return answer?.Q<Label>(null, "verb-inline-label")?.text ?? (answer as Button)?.text;
        }

        /// <summary>Plants a zone's first species on its free hexes until the zone is no longer short, clearing what
        /// stands on a hex first, and waits for the session's queue to drain.</summary>
        /// <param name="zone">The zone.</param>
        /// <param name="shortOf">How many plantings the zone still lacks.</param>
        /// <returns>The coroutine.</returns>
        private IEnumerator OrchardPlantZone(Torlavex.World.SiteData.PlanZone zone, Func<Torlavex.World.SiteData.PlanZone, int> shortOf)
        {
            var controller = this.bootstrap.Controller;
            var cells = this.bootstrap.Site.CellsByIndex;
            // The species planted is what OrchardPlays gives for the zone's first species; when it
            // is null or the zone is not short, nothing is sent.
            var species = controller.Tutorial.OrchardPlays(zone.species.FirstOrDefault());
            var board = controller.Tutorial.Site;
            int want = shortOf(zone);
            if (want <= 0 || species == null)
            {
                yield break;
            }

            int sent = 0;
            foreach (var hex in zone.hexes)
            {
                if (sent >= want)
                {
                    break;
                }
                // Hexes unknown to the site, those in the start patch, and those for which
                // TutorialGuide.HoldsPlayerPlant is true are passed over.
                if (!cells.TryGetValue(hex, out var cell) || board.startPatch.Contains(hex)
                    || TutorialGuide.HoldsPlayerPlant(controller.World, hex))
                {
                    continue;
                }

                // A hex with an established tree, wild cover or any resident gets a raze of
                // everything submitted first, queued ahead of the plant.
                if (this.OldTree(cell) || this.Weedy(cell) || SiteRules.Residents(WorldCells.Hex(controller.World, hex)).Count > 0)
                {
                    controller.Submit(new JObject { ["type"] = "raze", ["cell"] = hex, ["target"] = "all" }, null, true);
                }
                // Sent counts accepted submissions, not grown plants, so a zone short 5 stops
                // after the fifth accepted plant; refused ones are logged with the controller's
                // problem.
                var (accepted, _, problem) = controller.Submit(
                    new JObject { ["type"] = "plant", ["cell"] = hex, ["species"] = species, ["placement"] = "centered" }, null, true);
                if (accepted)
                {
                    sent++;
                }
                else
                {
                    this.Log(zone.id + ": the plant at " + hex + " was refused (" + problem + ")");
                }
                // Above 40 pending actions the loop pauses until the queue drops below
                // HudJobsStopAsksAbove.
                if (controller.Session.Pending.Count > 40)
                {
                    yield return WaitFor(() => controller.Session.Pending.Count < HudJobsStopAsksAbove, LevelColourPlantElevation);
                }
            }

            // The queue must drain completely, and a further second pass, before the log reads the
            // zone's shortfall again.
            yield return WaitFor(() => controller.Session.Pending.Count == 0, LevelColourPlantElevation);
            yield return new WaitForSecondsRealtime(1f);
            // The growing count is the zone's need minus what shortOf still reports, read after
            // planting.
            this.Log(string.Format("{0}: sent {1} plantings of {2} for {3}; growing now {4}/{5}",
                zone.id, sent, species, want, zone.need - shortOf(zone), zone.need));
        }
    }
}
