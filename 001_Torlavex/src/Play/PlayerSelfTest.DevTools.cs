/*
 * Runs a developer-tools self-test as one coroutine that drives the in-game interface step by step
 * and records each outcome with Check. It waits for the first world snapshot, then measures the
 * Dev panel at several reference heights, with and without extra tools, and then exercises the
 * day/night clock, Add seeds and the datafile dialog through save, list, load and delete. Each
 * step changes the interface, then yields frames or real-time waits before reading the result, so
 * the order of steps matters. Other checks are handed off to sibling coroutines, and Finish always
 * ends the run, including the early exit when no world arrives.
 */
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // The widest label a kit can give: the largest staging number it takes.
        static readonly string LongestKitLabel = KitLabel.Parse(new JObject { ["staging"] = 999999 }, "dev").Label;

        /// <summary>
        /// Nearly every step acts and then yields before it reads the interface back, so a new step
        /// needs its own wait before its Check.
        /// </summary>
        IEnumerator DevTest()
        {
            var hud = bootstrap.Interface;
            hud.Panel.scale = Screen.width / BatchDesktopPoints;
            Debug.Log($"SelfTest: developer tools test, screen {Screen.width}×{Screen.height}, " +
                      $"datafiles in {DatafileLibrary.Folder}.");
            // The scene's session arrives a few seconds after the build-mode
            // scene loads, so wait for the first world snapshot.
            var listenUntil = Time.realtimeSinceStartup + LevelColourPlantElevation;
            // Polls once per frame and stops when the world appears or the real-time deadline
            // passes, whichever comes first.
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < listenUntil)
                yield return null;
            Check(bootstrap.View?.World != null, "world snapshot received");
            // Without a world the later steps have nothing to act on, so the run ends here after
            // reporting the failure.
            if (bootstrap.View?.World == null) { Finish(); yield break; }
            yield return Frames(SwayMaskLayer);

            var controller = bootstrap.Controller;
            // This only reports the result; the run continues even if developer tools are
            // disabled.
            Check(controller.DeveloperToolsEnabled, "the authority allows developer tools");

            hud.DevPanelOpen = true;
            yield return Frames(HudJobsStopAsksAbove);
            Check(hud.DevPanelOpen, "the Dev panel opens");
            // Worst case for width: the longest kit label, checked below at
            // every reference size.
            hud.SetDevBarLabelForTest(LongestKitLabel);
            // Refreshes so the long label is laid out before any measurement.
            hud.ForceRefresh();
            yield return Frames(4);
            // Wider than reference (1200), reference (900), narrower (700),
            // and the supported floor (560). A band count of 0 is the plain
            // Dev panel; 12 adds that many extra tools.
            var bandCounts = new[] { 0, 12 };
            for (var band = 0; band < bandCounts.Length; band++)
            {
                var devBands = bandCounts[band];
                // The extra tools are added once per band and stay for all four sizes of that
                // band.
                if (devBands > 0) hud.AddDevButtonsForTest(devBands);
                var referenceHeights = new[] { 1200f, 900f, 700f, 560f };
                for (var size = 0; size < referenceHeights.Length; size++)
                {
                    var referenceHeight = referenceHeights[size];
                    // Scaling by screen height over the reference height makes the panel act like
                    // a screen of that many points tall; for example, a 1080-pixel-high screen at
                    // reference 900 gives scale 1.2.
                    hud.Panel.scale = Screen.height / referenceHeight;
                    yield return Frames(12);
                    // The width in points follows from the same scale: with a 1920-pixel-wide
                    // screen at scale 1.2 this is 1600, so the label reads "1600×900 pt".
                    var scaleFactor = Screen.width / hud.Panel.scale;
                    var bands = devBands > 0 ? $", {devBands} more tools" : "";
                    yield return CheckDevPanelFits($"{scaleFactor:0}×{referenceHeight:0} pt{bands}");
                    yield return CheckDevPanelUnderColumn($"{scaleFactor:0}×{referenceHeight:0} pt{bands}");
                    CheckDevScrollbarGap($"{scaleFactor:0}×{referenceHeight:0} pt{bands}");
                    // The screenshot is taken only for the plain panel at the 560 floor.
                    if (devBands == 0 && Mathf.Approximately(referenceHeight, 560))
                        yield return Snapshot("dev-panel-560pt");
                    if (devBands == 0 && Mathf.Approximately(referenceHeight, 1200))
                        yield return CheckBuildReady($"{scaleFactor:0}×{referenceHeight:0} pt");
                    if (devBands == 0)
                        yield return CheckDevBar(
                            $"{scaleFactor:0}×{referenceHeight:0} pt",
                            referenceHeight >= 900 ? false
                            : Mathf.Approximately(referenceHeight, 560) ? true : null);
                    // The Dev bar stays one line down to the 560 point minimum
                    // with a four-figure debug count.
                    if (devBands == 0 && Mathf.Approximately(referenceHeight, 560))
                    {
                        // The bar's height with the normal count is the baseline; a change of less
                        // than one point still counts as one line.
                        var baseline = hud.InterfaceRoot.Q(null, "developer-bar").layout.height;
                        hud.DebugCountForTest = 8888;
                        hud.ForceRefresh();
                        yield return Frames(12);
                        var tall = hud.InterfaceRoot.Q(null, "developer-bar").layout.height;
                        Check(Mathf.Abs(tall - baseline) < 1,
                            $"{scaleFactor:0}×{referenceHeight:0} pt, 8888 debug messages: " +
                            $"the Dev bar keeps one line ({baseline:0} → {tall:0} pt)");
                        yield return CheckDevPanelFits($"{scaleFactor:0}×{referenceHeight:0} pt, 8888 debug messages");
                        // Clearing the forced count and refreshing puts the bar back to normal
                        // before the next band measures it.
                        hud.DebugCountForTest = null;
                        hud.ForceRefresh();
                        yield return Frames(4);
                    }
                    if (devBands > 0 && Mathf.Approximately(referenceHeight, 560))
                        yield return Snapshot("dev-panel-560pt-more-tools");
                }
            }
            hud.SetDevBarLabelForTest(null);
            hud.Panel.scale = Screen.width / BatchDesktopPoints;
            yield return Frames(HudJobsStopAsksAbove);

            // An hour value of 18.5 should read as 6:30 PM in the freeze label.
            hud.SetTimeOfDayForTest(18.5f);
            yield return Frames(2);
            Check(hud.FreezeLabelText == "Freeze day/night cycle (6:30 PM)",
                $"the freeze label shows the slider's time ({hud.FreezeLabelText})");
            var bootstrapTimeOfDay = bootstrap.Lighting;
            if (bootstrapTimeOfDay != null)
            {
                // The clock is started first so the check can tell that setting the hour does not
                // freeze a running cycle.
                bootstrapTimeOfDay.advanceTime = true;
                hud.SetTimeOfDayForTest(7.5f);
                yield return Frames(2);
                // Both parts must hold: the cycle still advances, and the hour lies within 0.1 of
                // 7.5.
                Check(bootstrapTimeOfDay.advanceTime &&
                          Mathf.Abs(bootstrapTimeOfDay.hour - 7.5f) < 0.1f,
                    $"the time of day leaves the running clock running from the set hour " +
                    $"(cycle {(bootstrapTimeOfDay.advanceTime ? "runs" : "frozen")}, " +
                    $"{bootstrapTimeOfDay.hour:0.00} h)");
                hud.ForceRefresh();
                yield return new WaitForSecondsRealtime(CloseLookDown);
                bootstrapTimeOfDay.advanceTime = false;
                // The "7:3" prefix accepts any minute from 7:30 to 7:39, so the clock may drift a
                // little during the wait and still pass; the ?? false makes a null label fail.
                Check(hud.FreezeLabelText?.StartsWith("Freeze day/night cycle (7:3") ?? false,
                    $"the freeze label follows the running clock ({hud.FreezeLabelText})");
            }
            yield return HighlightAnimalsTest();

            // The compact quality/resolution control under Graphics.
            yield return GraphicsPanelTest();
            // All the Graphics options one by one.
            yield return GraphicsOptionsTest();

            yield return DevGroupsTest();

            // A press on a pouch adds seeds through the authority.
            yield return Activate(Find(e => e is Button b && b.text == "Add seeds"), "Add seeds");
            yield return Frames(3);
            var choice = Find(e => e is Button && e.ClassListContains("seed-choice") &&
                                   e.enabledSelf) as Button;
            Check(choice != null, "the Add seeds menu offers a pouch");
            if (choice != null)
            {
                // Takes the pouch count, click count, queued debug.seeds.add actions and frame
                // number before the click, so each result is measured against this starting state.
                var slotSeeds = PouchSeeds(0);
                var clicks = hud.AddSeedsClicks;
                var pending = controller.Session.Pending.Count(a => (string)a["type"] == "debug.seeds.add");
                var clickFrame = Time.frameCount;
                Submit(choice);
                // The answer is same-frame (or one frame later at the latest).
                int answeredAfter = -1;
                // Tries up to three times and stops at the first rise in the click count;
                // answeredAfter is the number of frames since the click and stays -1 if no answer
                // comes.
                for (var check = 0; check < 3 && answeredAfter < 0; check++)
                {
                    if (hud.AddSeedsClicks > clicks) { answeredAfter = Time.frameCount - clickFrame; break; }
                    yield return null;
                }
                Check(answeredAfter >= 0 && answeredAfter <= 1,
                    $"Add seeds answers within one frame ({answeredAfter} frames): \"{hud.AddSeedsStatus}\"");
                // Either a new queued action or an already higher pouch count proves the request
                // went out, since the authority may apply it before this line runs.
                Check(controller.Session.Pending.Count(a => (string)a["type"] == "debug.seeds.add") > pending ||
                      PouchSeeds(0) > slotSeeds,
                    "the click sends debug.seeds.add at once");
                // One frame separates the two clicks, so the second click comes right after the
                // first.
                yield return null;

                Submit(choice);
                yield return Frames(2);
                // The count must have risen by exactly two since the recorded value.
                Check(hud.AddSeedsClicks == clicks + 2,
                    $"a second quick click counts too ({hud.AddSeedsClicks - clicks} clicks)");
                for (var pass = 0; pass < 3; pass++)
                {
                    hud.ForceRefresh();
                    yield return new WaitForSecondsRealtime(SwayCalmLevel);
                }
                // The button must still be attached to a panel and be the same instance found in
                // the tree after three refreshes.
                Check(choice.panel != null && Find(e => e == choice) != null,
                    "the Add seeds buttons are not rebuilt by refreshes");

                // Waits up to 10 seconds for the status to start with "Added".
                yield return WaitFor(() => hud.AddSeedsStatus?.StartsWith("Added") ?? false, 10f);
                // The pouch must have grown by at least HudJobsStopAsksAbove since the first click
                // was recorded.
                Check(PouchSeeds(0) >= slotSeeds + HudJobsStopAsksAbove,
                    $"the authority adds 5 seeds per click ({slotSeeds} → {PouchSeeds(0)})");
            }
            yield return Activate(Find(e => e is Button && e.name == "dev-add-seeds-close"),
                "× on Add seeds");
            Check(Find(e => e is Button && e.name == "dev-add-seeds-close") == null,
                "× closes the Add seeds menu");
            // Closes any Dev menus still open so the next tests start with none.
            hud.CloseDevMenusForTest();

            // The goats test runs only when the site's pest kinds include goats.
            if (PestKind.ForSite(controller.Site).Contains(PestKind.Goats))
                yield return GoatsPanelTest();

            // Saving and loading datafiles.
            var datafileName = $"Self-test {DateTime.Now:HHmmss}";
            // The name carries the current time down to the second, so it can be told apart from
            // earlier saves.
            yield return Activate(
                Find(e => e is Button b && b.text == "Save / Load datafiles…"),
                "Save / Load datafiles…");
            yield return Frames(5);
            Check(hud.DatafilesOpen, "the datafiles dialog opens");
            var nameField = hud.DatafileNameField;
            // The check needs the default name to start with the site name and " – "; the name is
            // then replaced with the test name.
            Check(nameField != null && nameField.value.StartsWith(
                      bootstrap.Site.name + " – "),
                $"the save name defaults to the project and time ({nameField?.value})");
            if (nameField != null)
                nameField.value = datafileName;
            yield return Snapshot("datafiles-save");
            yield return Activate(
                Find(e => e is Button && e.ClassListContains("datafiles-save-button")), "Save");
            yield return WaitFor(
                () => hud.DatafileStatus?.StartsWith($"Saved “{datafileName}”") ?? false,
                SwayPopLimit);
            Check(hud.DatafileStatus?.StartsWith($"Saved “{datafileName}”") ?? false,
                $"Save writes the datafile ({hud.DatafileStatus})");
            // The path is built with the library's own naming rule, so the file check does not
            // depend on the dialog.
            var path = System.IO.Path.Combine(
                DatafileLibrary.Folder, DatafileLibrary.FileNameFor(datafileName));
            Check(System.IO.File.Exists(path), $"the file is in the datafiles folder ({path})");
            if (System.IO.File.Exists(path))
            {
                var header = DatafileLibrary.ReadHeader(path);
                var file = DatafileLibrary.Load(path);
                // The header name, the format string, and a savedAt string that parses as a date
                // must all match for this check to pass.
                Check((string)header?["name"] == datafileName &&
                          (string)file["format"] == "torlavex-world-datafile" &&
                          file["savedAt"]?.Type == JTokenType.String &&
                          DateTimeOffset.TryParse(
                              (string)file["savedAt"], out _),
                    "the file is a portable format 1 datafile with a header and an ISO timestamp");
            }

            // The card shows the time, project and counts, and there are Load
            // and Delete buttons side by side above the list; selecting a card
            // highlights it and enables both.
            yield return Frames(HudJobsStopAsksAbove);
            var card = LoadCardFor(datafileName);
            Check(card != null, "the Load list shows the new datafile as a card");
            if (card != null)
            {
                var detail = card
                    .Q<UnityEngine.UIElements.Label>(null, "datafile-detail")?.text ?? "";
                Check(detail.Contains(bootstrap.Site.name) &&
                          detail.Contains("plants") && detail.Contains("goat"),
                    $"the card shows the time, project, and counts ({detail})");
                var loadButton = Find(e => e is Button && e.ClassListContains("datafiles-load-button"));
                var deleteButton = Find(e => e is Button && e.ClassListContains("datafiles-delete-button"));
                // Having the same top edge, within one point, is taken to mean the buttons sit
                // side by side.
                Check(loadButton != null && deleteButton != null &&
                          Mathf.Abs(loadButton.worldBound.yMin - deleteButton.worldBound.yMin) < 1,
                    "one Load and one Delete button sit side by side above the list");
                // Pressing the card should select it and enable both buttons; the check reads all
                // three conditions together.
                Submit(card);
                yield return Frames(3);
                Check(card.ClassListContains("selected") &&
                          hud.SelectedDatafileName == datafileName &&
                          (loadButton?.enabledSelf ?? false) && (deleteButton?.enabledSelf ?? false),
                    "pressing a card selects it, and Load and Delete act on it " +
                    $"(selected: {hud.SelectedDatafileName})");
                var cards = hud.InterfaceRoot
                    .Query<Button>(null, "datafile-card").ToList();
                // Every card is compared with the first, so a list where all cards share one x
                // position and one width passes.
                Check(cards.All(b => Mathf.Abs(b.worldBound.x - cards[0].worldBound.x) < 1 &&
                                     Mathf.Abs(b.worldBound.width - cards[0].worldBound.width) < 1),
                    $"the {cards.Count} cards line up and have one width");
                yield return Snapshot("datafiles-list");

                // Load asks for confirmation; Cancel closes it, and a double
                // press on the card brings it back.
                yield return Activate(loadButton, "Load");
                yield return Frames(5);
                // Only a Cancel button whose parent holds the confirm-load button counts, which
                // ties it to the Load confirmation and not to any other Cancel.
                var cancel = Find(e => e is Button b && b.text == "Cancel" &&
                                       b.parent?.Q<Button>(null, "datafile-confirm-load") != null);
                Check(Find(e => e is Button && e.ClassListContains("datafile-confirm-load")) != null,
                    "Load asks for confirmation");
                if (cancel != null)
                    yield return Activate(cancel, "Cancel");
                yield return Frames(5);
                // The card is looked up again, so the next presses go to the card now in the list.
                card = LoadCardFor(datafileName);
                Check(Find(e => e is Button && e.ClassListContains("datafile-confirm-load")) == null,
                    "Cancel closed the Load confirmation");
                // The half-second real-time pause keeps the coming double press apart from the
                // earlier single press.
                yield return new WaitForSecondsRealtime(0.5f);
                if (card != null)
                {
                    Submit(card);
                    yield return Frames(1);
                    // The second press also uses a fresh lookup, one frame after the first.
                    Submit(LoadCardFor(datafileName));
                }
                yield return Frames(5);
                yield return Snapshot("datafiles-confirm-load");
                yield return Activate(Find(e => e is Button && e.ClassListContains("datafile-confirm-load")),
                    "the Load confirmation after a double press");
                // Waits up to OfflineStartSeconds for the load status before it is checked.
                yield return WaitFor(() => hud.DatafileStatus?.StartsWith("Datafile loaded") ?? false, OfflineStartSeconds);
                Check(hud.DatafileStatus?.StartsWith("Datafile loaded") ?? false,
                    $"the authority loads the datafile ({hud.DatafileStatus})");
                yield return Frames(HudJobsStopAsksAbove);

                // Deleting the datafile from the dialog.
                if (!hud.DatafilesOpen)
                {
                    hud.OpenDatafilesForTest();
                    yield return Frames(HudJobsStopAsksAbove);
                }
                card = LoadCardFor(datafileName);
                if (card != null)
                {
                    Submit(card);
                    yield return Frames(3);
                    yield return Activate(Find(e => e is Button && e.ClassListContains("datafiles-delete-button")),
                        "Delete…");
                    yield return Frames(5);
                    yield return Activate(
                        Find(e => e is Button && e.ClassListContains("datafile-confirm-delete")), "the Delete confirmation");
                    yield return Frames(HudJobsStopAsksAbove);
                    // Both the file on disk and its card must be gone.
                    Check(!System.IO.File.Exists(path) && LoadCardFor(datafileName) == null,
                        "Delete removes the file and its card");
                }
                else
                    Check(false, "the card is in the list after loading");
            }

            // The repair test runs only when a -repairDatafile launch argument is present, and it
            // receives that argument's value.
            var repair = LaunchArguments.Value("-repairDatafile");
            if (repair != null)
                yield return RepairTest(repair);

            // The reset tests run last, after the datafile work, and Finish closes the run.
            yield return ForcedResetTest();
            yield return NewPlayerResetTest();
            Finish();
        }

    
        /// <summary>The Load list's card for the datafile of that name, or null.</summary>
        VisualElement LoadCardFor(string name) => InterfaceElementAny(e => e is Button && e.ClassListContains("datafile-card")
            && (e.Q<Label>(null, "datafile-name")?.text == name || (e.userData as string)?.EndsWith(name) == true));
    }
}
