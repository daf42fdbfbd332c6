/*
 * Drives the running game through the night-time bonus lesson about lights as a coroutine,
 * checking each stage as it goes. It first waits for the world and interface, and resizes the
 * window when a device profile is simulated. Then it brings night, reads the hint card's wording
 * and buttons, and presses each glowing control of the chain until a Light item is picked. Three
 * more passes follow, one per yard: a travel back at night where no card may open, a yard where
 * "No thanks" ends the lesson, and a yard where the Light tab is opened by hand by day. The steps
 * must run in this order, since each yard's check relies on the lesson state the earlier steps
 * left in the world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Every wait is bounded by a real-time deadline, which ignores Time.timeScale, so a world
        /// that never arrives ends the wait instead of hanging the run.
        /// </summary>
        private IEnumerator BonusLightsTest()
        {
            SiteController controller = bootstrap.Controller;
            float until = Time.realtimeSinceStartup + WatchSeconds;

            // the world arrives late in a batch run
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Building)
                && Time.realtimeSinceStartup < until)
                yield return null;
            Hud hud = bootstrap.Interface;
            Torlavex.World.SiteData site = bootstrap.Site;
            // The guard below repeats this condition, so the test stops here when the site,
            // interface or lighting is missing.
            Check(site?.tutorial != null && hud != null && bootstrap.Lighting != null,
                $"{bootstrap.siteId} has tutorial 1 and its interface (run with -site backyard)");
            if (site?.tutorial == null || hud == null || bootstrap.Lighting == null)
                yield break;
            // which profile the run simulates
            InterfaceLayout.Profile? device = InterfaceLayout.Simulated;
            // The window is resized only when a profile is simulated; a null profile keeps the
            // current window.
            if (device != null)
                yield return WindowOfDevice(device.Value);

            // the first yard
            yield return BonusWonYard("the first yard", true);

            // at night the card waits for the field's opening to end
            hud.BonusNightForTest = true;
            // The flag is OR-ed every frame, so a card seen in any single frame of the opening
            // counts, even one that closes again before the loop ends.
            bool bonusOpened = false;
            // The opening's part is read before night is set, and the check below requires it not
            // to be "Idle", so night really falls while an opening is running.
            string fieldPart = hud.FieldOpeningForTest;
            bootstrap.Lighting.SetHour(21f);
            float until3 = Time.realtimeSinceStartup + SwayPopLimit;
            while (hud.FieldOpeningRunningForTest && Time.realtimeSinceStartup < until3)
            {
                bonusOpened |= hud.BonusCardOpenForTest;
                yield return null;
            }
            // All three must hold: night fell during the opening, the card never showed during it,
            // and the opening finished before its time limit.
            Check(fieldPart != "Idle" && !bonusOpened && !hud.FieldOpeningRunningForTest,
                $"at night the bonus card waits for the field's opening to end (the opening's part at nightfall {fieldPart}, card during it {bonusOpened}, still running {hud.FieldOpeningRunningForTest})");

            yield return WaitFor(() => !bootstrap.PreparingWorld && !bootstrap.View.ShowingWorld, 10f);

            // the night opens the card
            Check(hud.BonusCardOpenForTest, "at night the bonus card opens");
            if (!hud.BonusCardOpenForTest)
            {
                hud.BonusNightForTest = false;
                yield break;
            }
            // Twenty frames pass so that the labels and buttons read below come from a laid-out
            // card.
            yield return Frames(20); // a settled frame: the card is real

            var lines = GameText.BonusLightsCard;
            string title = hud.TeachCardForTest?.Q<Label>("teach-title")?.text;
            string text = hud.TeachCardForTest?.Q<Label>("teach-text")?.text;
            Check(title == lines.Item1 && text == lines.Item2,
                $"the card says the operator's words ({title} / {text})");

            Button skip = hud.TeachCardForTest?.Q<Button>("teach-skip");
            Button next = hud.TeachCardForTest?.Q<Button>("teach-next");
            Check(skip != null && Displayed(skip) && next?.text == "Show me",
                $"the card offers \"No thanks\" and \"Show me\" ({skip?.text}, {next?.text})");

            // the Decorate control glows while the card shows, with a line to it
            string cardControl = !controller.TouchLayout ? "decor-button"
                : FindVisible("frame-decorations") != null ? "frame-decorations" : "frame-menu";
            // The expected control follows the layout: without touch it is "decor-button"; with
            // touch it is "frame-decorations" when that is visible, otherwise "frame-menu".
            Check(hud.PulsingForTest.Contains(cardControl) && hud.TeachLinesForTest >= 1,
                $"the Decorate control glows while the card shows, with a line to it (control {cardControl}; glowing: {GlowingNow()}; lines {hud.TeachLinesForTest})");

            // the world records the lesson as soon as the card shows
            yield return WaitFor(() => Tutorial.Of(site, controller.ConfirmedWorld)?.BonusDone("lights") == true, 10f);
            // The lesson is read from the confirmed world, and the comparison with true turns a
            // missing tutorial into a failed check.
            Check(Tutorial.Of(site, controller.ConfirmedWorld)?.BonusDone("lights") == true,
                "the world records the lesson as the card shows (training.bonus)");
            yield return Snapshot("bonus-1-card");
            yield return CardSettled(hud);
            yield return ClickInterface(next); // Show me

            // "Show me" sends the player into the catalogue
            yield return WaitFor(() => controller.DecorMode && hud.DecorCatalogueOpen, 5f);
            Check(hud.BonusLeadingForTest, "\"Show me\" leads the glow");
            // The first listed look of the Light group in catalogue order is the item the chain is
            // expected to end on.
            string looked = DecorLooks.Ordered.First(look => look.Group == "Light" && DecorLooks.Listed(look)).Id;

            // the chain runs in order: each glowing control is pressed in turn
            for (int press = 2; press <= 7 && hud.BonusLeadingForTest; press++)
            {
                // Presses are numbered from 2 because the card's evidence shot is number 1; the
                // loop makes at most six presses and stops early once the chain stops leading.
                yield return WaitFor(() => hud.BonusNextForTest != null, 5f);
                yield return new WaitForSecondsRealtime(CloseLookDown); // close up on the pulse
                yield return Frames(5);
                var glowing = hud.BonusNextForTest;
                // The target is read again after the waits, and a timeout that leaves no target
                // ends the chain.
                if (glowing == null) break;
                // Every pulsing name must equal the target's name, so exactly one control glows at
                // a time.
                Check((Pulsing(glowing) || DirectiveEdge(glowing)) && hud.PulsingForTest.All(name => name == glowing.name),
                    $"each control of the chain glows in turn, and nothing else does (press {press}, {glowing.name}; glowing: {GlowingNow()})");
                Check(HaloOnTop(glowing),
                    $"each glowing control's halo stands in the halo layer (press {press}, {glowing.name}: {EdgeText(glowing)})");
                TabWordChecks("the bonus chain", glowing);
                // Only the first press checks where the glow starts.
                if (press == 2)
                    Check(glowing.name == cardControl,
                        $"the glow after Show me starts at the card's control (card {cardControl}, glow on {glowing.name})");
                yield return Snapshot($"bonus-{press}-{glowing.name ?? "control"}");
                yield return ClickInterface(glowing);
                // Waiting for the target to change keeps the next round from pressing the same
                // control twice.
                yield return WaitFor(() => hud.BonusNextForTest != glowing, 3f);
                yield return Frames(10);
            }
            yield return WaitFor(() => !hud.BonusLeadingForTest, 5f);

            // a look of Light is listed: the picking of one ends the lesson
            Check(hud.BonusDoneForTest && controller.DecorItem == looked,
                $"the pick of the Light tab's first item ({looked}) ends the lesson (picked {controller.DecorItem})");
            // Twenty frames let the pick finish before the evidence shot.
            yield return Frames(20);
            yield return Snapshot("bonus-9-picked");

            // a travel back restores the world whole, and the night's card
            // does not open again
            controller.SetDecorMode(false);
            hud.CloseDialogsForTest();
            // The panel scale is saved before travel and put back below, only in batch mode.
            float panelScale = hud.Panel.scale; // the player's size, across the travels below
            yield return bootstrap.SwitchSiteSteps(site.siteId);
            until = Time.realtimeSinceStartup + WatchSeconds;
            while ((bootstrap.Building || bootstrap.View?.World == null || bootstrap.PreparingWorld || bootstrap.View.ShowingWorld)
                && Time.realtimeSinceStartup < until)
                yield return null;
            // The bootstrap's references are read again, so later checks use whatever it holds
            // after travel rather than those taken before it.
            hud = bootstrap.Interface;
            site = bootstrap.Site;
            if (Application.isBatchMode) hud.Panel.scale = panelScale;
            controller = bootstrap.Controller;
            hud.BonusNightForTest = true;
            bootstrap.Lighting.SetHour(21f);
            // Once night has begun to fall, the card must stay shut because the lesson was already
            // won.
            yield return WaitFor(() => Torlavex.World.SiteLighting.NightWeight(bootstrap.Lighting.hour) > 0f, 8f);
            Check(!hud.BonusCardOpenForTest, "after a travel back at night the card does not open again");

            // the second yard: the card opens at night too, until its lesson is won
            yield return BonusWonYard("the second yard", false);
            bootstrap.Lighting.SetHour(21f);
            yield return WaitFor(() => !bootstrap.PreparingWorld && !bootstrap.View.ShowingWorld, 10f);
            Check(hud.BonusCardOpenForTest, "the second yard: the card opens at night");
            // the card is open: let it finish its own show-in before anything
            // presses it, then wait for its close
            if (hud.BonusCardOpenForTest)
            {
                yield return CardSettled(hud);
                // The skip button is read from the card open now, not from the one read earlier.
                skip = hud.TeachCardForTest?.Q<Button>("teach-skip");
                int skipPressed = 0;
                // The counter records how many clicks reached the button; it appears only in the
                // check's message.
                if (skip != null) skip.clicked += () => skipPressed++;
                yield return ClickInterface(skip); // No thanks
                // The card counts as closed when it is gone or has lost the "teach-open" class.
                yield return WaitFor(() => hud.TeachCardForTest == null || !hud.TeachCardForTest.ClassListContains("teach-open"), 5f);

                yield return Frames(10);
                // Any decoration control, tab or tile still pulsing after the dismissal fails the
                // check below.
                var stillGlowing = hud.PulsingForTest.Where(name => name == "decor-button" || name == "frame-decorations"
                    || name == "decor-catalogue" || name == "frame-decor-catalogue" || name == "menu-decorate"
                    || name.StartsWith("decor-tab-") || name.StartsWith("decor-tile-")).ToList();
                Check(hud.BonusDoneForTest && !hud.BonusLeadingForTest && hud.BonusNextForTest == null && stillGlowing.Count == 0,
                    $"\"No thanks\" ends the lesson and its glow (done {hud.BonusDoneForTest}, leading {hud.BonusLeadingForTest}, pressed {skipPressed}, card open {hud.TeachCardOpenForTest}; glowing: {GlowingNow()})");
                // The wait lasts until the night factor drops below 0.01, and the lesson record is
                // checked after it.
                yield return WaitFor(() => Torlavex.World.SiteLighting.NightWeight(bootstrap.Lighting.hour) < 0.01f, 10f);
                Check(Tutorial.Of(site, controller.ConfirmedWorld)?.BonusDone("lights") == true,
                    "the second yard: the world records the lesson");
            }

            // the third yard: by day the card stays shut, and the Light tab
            // opened by hand records the lesson
            yield return BonusWonYard("the third yard", false);
            // Hour 14 is day; the same 0.01 threshold confirms night has gone before the card is
            // checked.
            bootstrap.Lighting.SetHour(14f);
            yield return WaitFor(() => Torlavex.World.SiteLighting.NightWeight(bootstrap.Lighting.hour) < 0.01f, 3f);
            Check(!hud.BonusCardOpenForTest, "by day the bonus card does not open");
            // The touch layout reaches the catalogue through the menu, while the mouse layout has
            // a direct button.
            string[] opensWith = controller.TouchLayout
                ? new[] { "frame-menu", "menu-decorate", "frame-decor-catalogue" }
                : new[] { "decor-button", "decor-catalogue" };
            foreach (string control in opensWith)
            {
                yield return WaitFor(() => FindVisible(control) != null, 5f);
                // The loop stops as soon as the Light tab is visible, so a catalogue that is
                // already open is not clicked again.
                if (FindVisible("decor-tab-Light") != null) break;
                yield return ClickInterface(FindVisible(control));
                yield return Frames(20);
            }
            yield return WaitFor(() => FindVisible("decor-tab-Light") != null, 5f);
            yield return ClickInterface(FindVisible("decor-tab-Light"));
            // The record is checked only after the catalogue reports Light as its current group.
            yield return WaitFor(() => bootstrap.Interface.DecorGroupForTest == "Light", 10f);
            Check(Tutorial.Of(site, controller.ConfirmedWorld)?.BonusDone("lights") == true,
                "the Light tab opened by day after the win records the lesson");

            // the last yard opens at night, and the bonus has nothing more to say
            hud.CloseDialogsForTest();
            controller.SetDecorMode(false);
            bootstrap.Lighting.SetHour(21f);
            yield return WaitFor(() => Torlavex.World.SiteLighting.NightWeight(bootstrap.Lighting.hour) > 0f, 6f);
            Check(!hud.BonusCardOpenForTest, "the third yard: the night brings no card");
            // The night flag raised by this test is cleared so it does not carry past the test.
            hud.BonusNightForTest = false;
        }
    }
}
