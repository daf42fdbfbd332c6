/*
 * Three coroutines drive the game's interface the way a player would, with taps, clicks, key
 * presses and frame waits, and record each result through Check. They share the Hud and controller
 * taken from bootstrap, and they re-read live values through lambdas, so every wait and check sees
 * the current state. The tutorial check waits for the badge and XP before it opens the Skills
 * page, then closes it again. The window-quit check puts test hooks in place and removes them in a
 * finally block. The chipper check turns the chipper on and then off, so it leaves the chipper as
 * it found it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.UI.TechTree;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

#pragma warning disable UNT0006, UNT0008
namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Checks the person badge in a tutorial world and, from level 2 with skills on,
        /// the Skills page it opens: lit and dark trees, Aunty's suggestion and a dark tile.
        /// </summary>
        private IEnumerator CheckTutorialPerson(string when, int least)
        {
            Hud hud = bootstrap.Interface;
            var progress = hud.SkillSource.Progress;
            // The condition is polled against a limit of 15f. The checks below test the same
            // conditions again, so a timeout ends as a failed check rather than a stall; least is
            // the smallest XP the caller expects the record to have reached.
            yield return WaitFor(() => hud.SkillsBadgeNow.Shown && progress.Xp >= least, 15f);

            Hud.SkillsBadge badge = hud.SkillsBadgeNow;
            // The page opens only with skills enabled and level 2 or higher. For example, at level
            // 1 with 3 free points, opens is false, so the badge must show no points to spend.
            bool opens = hud.SkillSource.Enabled && progress.Level >= 2;
            // PointsToSpend must match exactly: it is true only when the page opens and PointsFree
            // is above 0.
            Check(badge.Shown && badge.Level == progress.Level && progress.Xp >= least && badge.PointsToSpend == (opens && progress.PointsFree > 0),
                string.Format("{0}: the person shows the record's level, with points to spend only where the page opens ({1}; the record: level {2}, {3} XP, {4} XP or more expected; page {5})",
                    when, badge, progress.Level, progress.Xp, least, opens ? "opens" : "closed"));

            // Without touch play, the Land Stewardship button is checked; touch play reaches the
            // page through frame-skills instead.
            if (!playTouch)
            {
                VisualElement landSkills = hud.InterfaceRoot.Q("land-skills");
                // A missing panel fails the check. The panel counts as hidden through either the
                // "hidden" class or a hidden resolved visibility, and hidden must be the opposite
                // of opens.
                Check(landSkills != null && (landSkills.ClassListContains("hidden") || landSkills.resolvedStyle.visibility == Visibility.Hidden) != opens,
                    when + ": the Land Stewardship panel's Skills button shows in a tutorial from level 2 only (" + (opens ? "shown" : "hidden") + " expected)");
            }

            // The side-tutorial state is read before the page opens, because opening and closing
            // the page change it; the branches below use this earlier value.
            string aside = hud.SkillsAsideStateForTest;
            // Touch play taps frame-skills. Without touch play, or if that button is not found,
            // ToggleSkills opens the page directly.
            Button frameSkills = playTouch ? hud.InterfaceRoot.Q<Button>("frame-skills") : null;
            if (frameSkills != null)
                yield return TapInterface(frameSkills, "Person in a tutorial world", false, true, null, null);
            else
                hud.ToggleSkills(false);
            yield return Frames(10);

            // Below level 2 or with skills off, the page must stay closed. The capture is saved
            // under the same name as at the end, and the coroutine stops here.
            if (!opens)
            {
                Check(!hud.SkillsOpen, when + ": the Skills page does not open in a tutorial world below level 2 or with the skills off");
                yield return SaveTutorialCapture("tutorial-person-" + when.Replace(' ', '-'));
                yield break;
            }

            yield return WaitFor(() => hud.SkillsOpen, 5f);
            Check(hud.SkillsOpen, when + ": the person entry opens the Skills page in a tutorial world from level 2");

            SkillTreeDefinition tree = hud.SkillSource.Tree;
            // If the page did not open or there is no tree, the page checks are skipped and only
            // the closing checks below run.
            if (hud.SkillsOpen && tree != null)
            {
                var page = hud.SkillsPageForTest;
                Check(hud.SkillsBranchForTest == tree.ById["planting-quick-1"].Branch,
                    when + ": the page opens on a lit tree (" + hud.SkillsBranchForTest + ")");

                // A node counts as lit when its tile exists and lacks the "dark" class; a missing
                // tile gives null, which is not false, so that node is left out. The ids are
                // sorted, so the expected list is in alphabetical order.
                List<string> lit = tree.InBranch(hud.SkillsBranchForTest)
                    .Where(n => hud.SkillTileForTest(n.Id)?.ClassListContains("dark") == false)
                    .Select(n => n.Id)
                    .OrderBy(id => id)
                    .ToList();
                Check(lit.SequenceEqual(new[] { "planting-quick-1", "planting-spreading", "planting-start" }),
                    when + ": Planting shows Quick Planting and Even Spreading lit, the rest dark (" + string.Join(", ", lit) + ")");

                // A tab counts only if it exists and has "dark". The order follows tree.Branches,
                // so the expected list must follow the tree's branch order.
                List<string> dark = tree.Branches
                    .Where(b => page.Q("tt-tab-" + b.Name)?.ClassListContains("dark") == true)
                    .Select(b => b.Name)
                    .ToList();
                Check(dark.SequenceEqual(new[] { "Fencing", "Lumberjack", "Efficiency", "Animals" }),
                    when + ": the trees without a tutorial skill are dark, Fencing and Animals (r1445) too (" + string.Join(", ", dark) + ")");

                // When the side tutorial had reached "Told", opening the page must move it to
                // "Page", select Quick Planting, add the suggestion marker and show the exact
                // banner text.
                if (aside == "Told")
                {
                    Check(hud.SkillsAsideStateForTest == "Page" && hud.SkillsSelectedForTest == "planting-quick-1" && page.Q("skill-suggested") != null,
                        when + ": during Aunty's side tutorial the page marks Quick Planting (" + hud.SkillsAsideStateForTest + ", selected " + hud.SkillsSelectedForTest + ")");
                    Check(page.Q<Label>(className: "tt-banner-text")?.text == "Quick Planting helps with the natives you're planting now. You can pick another one too.",
                        when + ": the page says Aunty's suggestion (\"" + page.Q<Label>(className: "tt-banner-text")?.text + "\")");
                }
                else
                {
                    VisualElement banner = page.Q(className: "tt-banner");
                    // With no suggestion, the check passes if the banner is missing or carries
                    // "hidden".
                    Check(banner == null || banner.ClassListContains("hidden"),
                        when + ": with nothing to suggest the page shows no tutorial line; the dark rows say when they open (\"" + page.Q<Label>(className: "tt-banner-text")?.text + "\")");
                }
                yield return SaveTutorialCapture("tutorial-skills-page");

                // If the dark tile is missing, nothing is tapped and the selection check below
                // fails.
                VisualElement darkTile = hud.SkillTileForTest("planting-soil-1");
                if (darkTile != null)
                    yield return Act(darkTile, "a dark skill (Good Soil)", false);
                yield return Frames(5);

                // The expected refusal comes from SkillRules with the same tree, progress and
                // node, so the check follows whatever text the rules produce.
                string refusal = SkillRules.RefusalText(tree, progress, tree.ById["planting-soil-1"], "node-tutorial");
                // The tap must select the dark node, show the refusal line word for word, and add
                // no unlock button.
                Check(hud.SkillsSelectedForTest == "planting-soil-1" && page.Q<Label>("skills-dark-line")?.text == refusal && page.Q("skills-unlock") == null,
                    when + ": a tap on a dark skill says \"" + refusal + "\" and shows no button (\"" + page.Q<Label>("skills-dark-line")?.text + "\")");

                // The page is closed through ToggleSkills in both input modes.
                hud.ToggleSkills(false);
                yield return Frames(5);
            }

            Check(!hud.SkillsOpen, when + ": the page closes");
            if (aside == "Told")
            {
                Check(hud.SkillsAsideStateForTest == "Ended" && !hud.SkillsAsideShownForTest,
                    when + ": closing the page ends Aunty's side tutorial (" + hud.SkillsAsideStateForTest + ")");
            }
            // Spaces in when become hyphens, so "after level up" saves as
            // "tutorial-person-after-level-up".
            yield return SaveTutorialCapture("tutorial-person-" + when.Replace(' ', '-'));
        }

        /// <summary>
        /// Checks that closing the window asks first: Esc and Cancel keep the game,
        /// a second close while asking is allowed, and Quit Game quits once.
        /// </summary>
        private IEnumerator CheckWindowQuit(Hud hud)
        {
            // Counts calls to the quit hook instead of really quitting; every check expects
            // exactly 0, or exactly 1 at the end.
            int quitCalled = 0;
            Func<string> top = () => hud.TopDialogForTest?.name ?? "none";
            Hud.QuitAppForTest = () => quitCalled++;
            // Forces the quit question on. Both hooks are reset to null in the finally block.
            Hud.ConfirmWindowQuitForTest = true;
            try
            {
                // Application.Quit is called as a window close would be; with the question forced
                // on, the check below expects the dialog and no quit.
                Application.Quit();
                yield return Frames(4);

                VisualElement dialog = hud.TopDialogForTest;
                // Query returns the buttons in tree order, so index 0 must be Cancel and index 1
                // Quit Game.
                List<Button> buttons = dialog?.Query<Button>().ToList();
                Check(dialog?.name == "quit-dialog"
                      && dialog.Q<Label>(className: "dialog-title")?.text == "Quit Torlavexation?"
                      && buttons != null && buttons.Count == 2
                      && buttons[0].text == "Cancel" && buttons[1].text == "Quit Game"
                      && quitCalled == 0,
                    string.Format("window-quit asks \"{0}\" with Cancel first before quitting (top: {1}, quits {2})", "Quit Torlavexation?", top(), quitCalled));

                // Esc is pressed only if the dialog actually opened; otherwise the following
                // checks fail on their own.
                if (dialog?.name == "quit-dialog")
                {
                    yield return Press(Key.Escape);
                    yield return Frames(4);
                    Check(!hud.DialogOpen && quitCalled == 0,
                        string.Format("Esc closes the window-quit question and keeps the game (top: {0}, quits {1})", top(), quitCalled));
                }

                // HandleWindowQuit returns whether closing may go ahead. With no dialog open it
                // must refuse and open the question again.
                bool allowedAfterEsc = Hud.HandleWindowQuit();
                yield return Frames(4);
                Check(!allowedAfterEsc && hud.TopDialogForTest?.name == "quit-dialog" && quitCalled == 0,
                    string.Format("window-quit after Esc asks again (allowed {0}, top: {1}, quits {2})", allowedAfterEsc, top(), quitCalled));

                VisualElement asked = hud.TopDialogForTest;
                if (asked != null && asked.name == "quit-dialog")
                {
                    yield return ClickInterface(asked.Q<Button>("quit-cancel"), null, 1);
                    yield return Frames(4);
                    Check(!hud.DialogOpen && quitCalled == 0,
                        string.Format("Cancel closes the window-quit question and keeps the game (top: {0}, quits {1})", top(), quitCalled));
                }

                bool allowedAfterCancel = Hud.HandleWindowQuit();
                yield return Frames(4);
                Check(!allowedAfterCancel && hud.TopDialogForTest?.name == "quit-dialog",
                    string.Format("window-quit after Cancel asks again (allowed {0}, top: {1})", allowedAfterCancel, top()));

                // No frames pass between the two calls, so the question is still open; a repeat
                // close then returns true and still leaves the quit hook uncalled.
                bool second = Hud.HandleWindowQuit();
                Check(second && quitCalled == 0,
                    string.Format("a second window-quit while the question is open allows closing (allowed {0}, quits {1})", second, quitCalled));

                VisualElement again = hud.TopDialogForTest;
                if (again != null && again.name == "quit-dialog")
                {
                    // Quit Game must close the dialog and call the hook exactly once.
                    yield return ClickInterface(again.Q<Button>("quit-confirm"), null, 1);
                    yield return Frames(4);
                    Check(!hud.DialogOpen && quitCalled == 1,
                        string.Format("{0} in the window-quit question closes it and quits once (top: {1}, quits {2})", "Quit Game", top(), quitCalled));
                }
            }
            finally
            {
                // Restores normal quitting and closes any leftover dialog. In a C# iterator this
                // also runs if the enumerator is disposed partway through.
                Hud.ConfirmWindowQuitForTest = null;
                Hud.QuitAppForTest = null;
                hud.CloseDialogsForTest();
            }
        }

        /// <summary>
        /// Turns the chipper on from the wood switch with the wood store full, checks that it
        /// takes wood or waits for green-waste room, and turns it off again.
        /// </summary>
        private IEnumerator ChipperFromFullWood(long cap)
        {
            var controller = bootstrap.Controller;
            Hud hud = bootstrap.Interface;
            // values may be null; the rate below falls back to 0 in that case.
            var values = GameplayConfig.WorldValues(World);
            var wood = hud.Frame5WoodSwitchForTest;

            Func<long> woodLeft = () => Materials.Amount(World, "wood");
            Func<string> strip = () => hud.Frame5WoodStripForTest;
            Func<long> room = () => values != null && values.TryGetValue("clippings.capTenths", out var most) ? most - Materials.Amount(World, "clippings") : 0L;
            // Waiting counts only when green-waste room is 0 or less and the switch's tooltip
            // mentions "full".
            Func<bool> waitsFull = () => room() <= 0 && wood.tooltip != null && wood.tooltip.Contains("full");

            // This needs the chipper to start off, with the glyph for the off look.
            Check(!controller.ChipperOn && hud.Frame5WoodGlyphForTest == Hud.SwitchLookForTest(false),
                string.Format("the chipper starts off, and its switch shows ▷ (on {0}, glyph {1})", controller.ChipperOn, hud.Frame5WoodGlyphForTest ?? "none"));

            yield return TapInterface(wood, "the wood switch", false, true, null, null);
            yield return WaitFor(() => controller.ChipperOn, 5f);
            Check(controller.ChipperOn && hud.Frame5WoodGlyphForTest == Hud.SwitchLookForTest(true),
                string.Format("a tap on the wood switch turns the chipper on and shows ▶ (on {0}, glyph {1})", controller.ChipperOn, hud.Frame5WoodGlyphForTest ?? "none"));

            // cap is the full wood stock at the start. The strip showing anything other than the
            // full stock text means wood has left the store.
            string full = Hud.StockText(cap);
            long rate = values == null ? 0L : Materials.ChipperRate(World, values);
            // The wait limit grows with the rate: a rate of 2000 gives 2000 / 1000 × 3 + 5 = 11;
            // with null values it is 5.
            yield return WaitFor(() => (woodLeft() < cap && strip() != full) || waitsFull(), rate / 1000f * 3f + 5f);

            // Checked again after the wait. The message is chosen to match whichever case held,
            // and the last one reports every value when neither did.
            bool takes = woodLeft() < cap && strip() != full;
            Check(takes || waitsFull(),
                takes
                    ? "the chipper takes wood while it runs (" + Materials.Tenths(woodLeft()) + " of " + Materials.Tenths(cap) + "; the strip reads " + strip() + ")"
                    : waitsFull()
                        ? "the chipper waits with the green waste full, and its tooltip says so (room " + Materials.Tenths(room()) + "; \"" + wood.tooltip.Replace("\n", " / ") + "\")"
                        : "the chipper takes wood while it runs (" + Materials.Tenths(woodLeft()) + " of " + Materials.Tenths(cap) + "; the strip reads " + (strip() ?? "nothing") + "; clippings room " + Materials.Tenths(room()) + "; tooltip \"" + wood.tooltip?.Replace("\n", " / ") + "\")");
            yield return Snapshot("fcost-7-chipper");

            // The second tap turns the chipper off, so it does not keep running after this check.
            yield return TapInterface(wood, "the wood switch again", false, true, null, null);
            yield return WaitFor(() => !controller.ChipperOn, 5f);
            Check(!controller.ChipperOn && hud.Frame5WoodGlyphForTest == Hud.SwitchLookForTest(false),
                string.Format("a second tap turns the chipper off and shows ▷ (on {0}, glyph {1})", controller.ChipperOn, hud.Frame5WoodGlyphForTest ?? "none"));
        }
    }
}
