/*
 * Runs two coroutine self-test steps for the PlayerSelfTest class, both working through the shared
 * bootstrap. The first queues keyboard states and presses interface buttons, then reads how far
 * Space lifts the walker. The second feeds built page records into the update checks and watches
 * the interface's update notice. Each step yields frames between actions so the input system and
 * UI Toolkit can handle queued events before a Check records the result. Both use shared test
 * state such as keyboard, spaceTouch, spaceRise and spaceFilm, and StagingTest changes platform,
 * kit and check state through test hooks that it resets before it ends.
 */
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using UIButton = UnityEngine.UIElements.Button;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // Space must still jump after the interface has taken clicks, closed pages and held the
        // keyboard's focus; a button with the focus keeps Space for itself.
        private IEnumerator SpaceJumpInPlay((Vector2 screen, float terrain) open)
        {
            var cam = bootstrap.CameraController;
            var controller = bootstrap.Controller;
            var playerHud = bootstrap.Interface;
            // Each block starts with ReturnToWalk, so every Space reading follows the same reset
            // step and not whatever the previous block left selected or open.
            yield return ReturnToWalk();
            yield return PressSpaceAndRead();
            CheckSpaceJumped("on a clean interface");

            yield return ReturnToWalk();
            // QueueStateEvent sets the whole keyboard state, so W and Shift are held for 15 frames
            // to get the run going. PressSpaceAndRead gets the same keys so they stay down while
            // Space is pressed, instead of Space replacing them.
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.LeftShift));
            yield return Frames(15);
            yield return PressSpaceAndRead(Key.W, Key.LeftShift);
            CheckSpaceJumped("while running with W and Shift");

            // Touch layouts skip this block, because the click while running needs a pointer
            // button from NeutralButton.
            if (!spaceTouch)
            {
                // A click on a button while the walk keeps running under it.
                yield return ReturnToWalk();
                var stale = NeutralButton();
                Check(stale != null, "the Deselect button shows under a pointer, for a click while running");
                if (stale != null)
                {
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.LeftShift));
                    yield return Frames(HudJobsStopAsksAbove);
                    yield return PressButton(stale, "the Deselect button while running");
                    // A default KeyboardState releases every key at once, so the run has stopped
                    // before Space is read.
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    yield return Frames(HudJobsStopAsksAbove);
                    yield return PressSpaceAndRead();
                    CheckSpaceJumped("after a click on a tray button while running");
                }
            }

            // Select a hex, then clear it with the Deselect button.
            var target = bootstrap.Site.cells.Where(c => c.pasture == null)
                                   .OrderBy(c => new Vector2(c.x, c.z).sqrMagnitude)
                                   .FirstOrDefault(c => c.plantable);
            // target is the plantable hex nearest the site's origin, by squared distance, that has
            // no pasture. When no hex qualifies it is null,
            // and the desktop branch fails the check without clicking.
            if (spaceTouch)
            {
                Skip("Space after the Deselect button", "a tablet has no Deselect button");
            }
            else if (target == null)
            {
                Check(false, "a second hex to select before the Deselect click");
            }
            else
            {
                yield return ReturnToWalk();
                // The selection is set directly through the controller, then the HUD is forced to
                // refresh so the Deselect button acts on a selection of one.
                controller.ApplySelection(new[] { target.index }, SiteController.SelectOp.Replace,
                                          true);
                yield return Frames(5);
                playerHud.ForceRefresh();
                yield return Frames(3);
                Check(controller.Selection.Count == 1,
                      $"a hex is selected before the Deselect click ({controller.Selection.Count})");
                yield return PressButton(playerHud.DeselectButton, "the Deselect button");
                Check(controller.Selection.Count == 0,
                      $"the Deselect button clears the selection ({controller.Selection.Count})");
                Debug.Log($"SelfTest: after the Deselect click: {SpaceState()}.");
                // spaceFilm names the capture for this reading. When a capture directory is set,
                // the camera pitch is set to 0.5 and given four frames before Space is pressed.
                spaceFilm = "space-after-deselect";
                if (CaptureDirectory != null)
                {
                    cam.Pitch = 0.5f;
                    yield return Frames(4);
                }
                yield return PressSpaceAndRead();
                CheckSpaceJumped("after a click on the Deselect button");
            }

            // A press on the button under the pointer, with nothing selected.
            yield return ReturnToWalk();
            UIButton neutral = NeutralButton();
            Check(neutral != null,
                  $"the {(spaceTouch ? "brush" : "Deselect")} button shows under a pointer");
            if (neutral != null)
            {
                yield return PressButton(neutral,
                                         spaceTouch ? "the brush button" : "the Deselect button");
                // If the first tablet press left BrushSelect on, the same button is pressed again
                // before Space is read.
                if (spaceTouch && bootstrap.Controller.BrushSelect)
                {
                    yield return PressButton(neutral, "the Add hexes button again");
                }
                Check(cam.Walking,
                      $"the eye still walks after the button press ({cam.Distance:0.00} m)");
                Debug.Log($"SelfTest: after the {neutral.name} press: {SpaceState()}.");
                yield return PressSpaceAndRead();
                CheckSpaceJumped(spaceTouch ? "after a tap on the brush button"
                                            : "after a click on the Deselect button with nothing selected");
            }

            yield return ReturnToWalk();
            // Picks the way into the Seed Bank. On touch with Hud.Frame5 it is the Menu button,
            // and the page is then opened from an item on its card. On other touch layouts it is
            // the frame-bank button. Otherwise it is the button with the seed-bank-button class.
            var lanternButton = spaceTouch && Hud.Frame5
                ? playerHud.InterfaceRoot.Q<UIButton>("frame-menu")
                : spaceTouch ? playerHud.InterfaceRoot.Q<UIButton>("frame-bank")
                                   : playerHud.InterfaceRoot.Q<UIButton>(null, "seed-bank-button");
            // A button that is found but gets no point from InterfaceClick.PointOn still counts as
            // not shown, so the page steps are skipped.
            var shedAtLantern = lanternButton != null
                                && InterfaceClick.PointOn(lanternButton) != null;
            Check(shedAtLantern,
                  spaceTouch && Hud.Frame5 ? "Menu shows under a pointer"
                  : "the Seed Bank button shows under a pointer");
            if (shedAtLantern)
            {
                if (spaceTouch && Hud.Frame5)
                {
                    yield return PressOnMenuCard("menu-seed-bank", "the Seed Bank on the Menu card",
                                                 PressMenuItem);
                }
                else
                {
                    yield return PressButton(lanternButton, "the Seed Bank button");
                }
                yield return WaitFor(() => playerHud.SeedBankShown, 3f);
                Check(playerHud.SeedBankShown, "a press on the Seed Bank button opens its page");
                yield return Press(Key.Escape);
                yield return WaitFor(() => !playerHud.SeedBankShown, 3f);
                // After WaitFor sees the page closed, half a real-time second more passes before
                // the check and the Space reading. WaitForSecondsRealtime is not scaled by
                // Time.timeScale.
                yield return new WaitForSecondsRealtime(0.5f);
                Check(!playerHud.SeedBankShown, "Esc closes the Seed Bank page");
                Debug.Log($"SelfTest: after the Seed Bank page closed: {SpaceState()}.");
                yield return PressSpaceAndRead();
                CheckSpaceJumped("after the Seed Bank page closed with Esc");
            }

            yield return ReturnToWalk();
            // A button that Tab focused keeps the focus, and Space is the button's, not a jump.
            {
                // On touch, when NeutralButton finds nothing, the Menu or frame-bank button is
                // used instead. On desktop a null here fails the check.
                var button = NeutralButton() ?? (spaceTouch
                    ? playerHud.InterfaceRoot.Q<UIButton>(Hud.Frame5 ? "frame-menu" : "frame-bank")
                    : null);
                Check(button != null, "a button shows to focus with Tab");
                if (button != null)
                {
                    // Tab is held for one frame, then the button is focused directly. All keys are
                    // released before the eight-frame wait, so focus is the only state carried
                    // into the Space press.
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Tab));
                    yield return null;
                    button.Focus();
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    yield return Frames(8);
                    Check(playerHud.FocusedElement == button,
                          $"a button that Tab focused keeps the focus ({SpaceState()})");
                    yield return PressSpaceAndRead();
                    // The check is inverted here: the feet must rise less than 0.05 m for the
                    // press to count as the button's.
                    Check(spaceRise < 0.05f,
                          $"Space with a button focused by Tab is the button's, not a jump (the feet rise {Num(spaceRise, "0.00")} m)");
                    // Clearing the focus afterwards keeps the button from taking Space in the
                    // closing ReturnToWalk and in later steps.
                    playerHud.FocusedElement?.Blur();
                }
            }
            yield return ReturnToWalk();

            // The block's reset: keys up, pages and dialogs shut, nothing selected or focused,
            // the eye standing at the open spot again.
            IEnumerator ReturnToWalk()
            {
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                playerHud.CloseDialogsForTest();
                playerHud.FocusedElement?.Blur();
                controller.ClearSelection();
                StandAt(open, 3f);
                yield return Frames(HudJobsStopAsksAbove);
            }
            IEnumerator PressMenuItem(VisualElement item, string what) => PressButton(item as UIButton, what);
        }


        // The update notice for a newer staging version: none against this build's own version,
        // held back on the first launch of a build and while a job runs, closed by Not now for
        // the rest of the launch, and never shown on a Dev build.
        private IEnumerator StagingTest()
        {
            var playerHud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            // Dialogs and any notice are cleared first, so the visibility checks below see only
            // what this test causes.
            playerHud.CloseDialogsForTest();
            playerHud.HideUpdateNotice();
            yield return Frames(3);

            Debug.Log($"SelfTest: this build is {BuildInfo.About}.");

            // When the build carries no kit record, the checks below expect the Staging version 4
            // record, including its exact About text.
            bool kitBuild = UseStagingRecord();
            Debug.Log($"SelfTest: {(kitBuild ? "the kit record is in the build" : "no kit record of a staging version; the steps use a Staging version 4 record")}.");
            if (kitBuild)
            {
                VisualElement identity = InterfaceElement(e => e is Label
                    && e.ClassListContains("build-identity"));
                Check(identity is Label idLabel
                      && idLabel.text.StartsWith($"{BuildInfo.Label} · "),
                      $"the Dev bar starts with the label ({(identity as Label)?.text})");
            }
            // A null Staging falls back to 0, so the label check then expects "Staging version 0".
            int staging = BuildInfo.Staging ?? 0;
            Check(BuildInfo.Label == $"Staging version {staging}"
                  && BuildInfo.Identity.StartsWith($"Staging version {staging} · "),
                  $"the label is Staging version {staging} ({BuildInfo.Identity})");
            Check(kitBuild || BuildInfo.About == "Staging version 4 · October 7, 2026 · daef0b8d",
                  $"About this build reads \"{BuildInfo.About}\"");

            // A press on the gear opens Settings.
            VisualElement gear = InterfaceElement(e => e is Button
                && e.ClassListContains("settings-button"));
            Check(gear != null, "the Settings button is in the top bar");
            if (gear != null)
            {
                yield return ClickInterface(gear);
            }
            yield return Frames(6);

            // The About line shows the build.
            Label about = InterfaceElement(e => e is Label && e.name == "settings-about")
                          as Label;
            Check(about?.text == BuildInfo.About,
                  $"Settings shows the build, \"{BuildInfo.About}\" ({about?.text})");
            yield return Snapshot("staging-01-settings");

            playerHud.CloseDialogsForTest();
            yield return Frames(3);

            // The platform is forced to Android and UpdateCheck is reset, so the page records
            // below meet a known state. Both hooks are reset again at the end.
            DesktopUpdate.PlatformForTest = RuntimePlatform.Android;
            UpdateCheck.ResetForTest();

            // Against a page at this build's own version no notice is due.
            string kitVersion = BuildInfo.Kit.Commit ?? "";
            // A kit commit of at least eight characters becomes the page's commit. Otherwise a
            // fixed commit is used, so the page always offers this build's own staging number.
            UpdateCheck.Accept(PageKit(staging, kitVersion.Length >= 8
                ? kitVersion
                : "daef0b8dbdf75e6410a703bb96dfd95ee9e0738a"));
            yield return Frames(6);
            Check(!playerHud.UpdateNoticeVisible && UpdateCheck.Pending == null,
                  "no notice when the page offers this build's staging version");
            yield return Snapshot("staging-00-no-notice");

            // A page naming the next staging version makes the notice due, but the first launch
            // of a build holds it back.
            Check(UpdateCheck.FirstLaunch,
                  $"the self-test's player starts at its first launch, with prefs of its own ({UpdateCheck.LaunchedBuild})");
            // SetLaunch(true) marks the first launch. For example, with staging 4 the page offers
            // 5, and UpdateCheck.Pending must read "Staging version 5 is available…".
            // ServerVersionNotice, given the same page with null, must have nothing pending, and
            // the HUD must record a first-launch hold instead of showing the notice.
            SetLaunch(true);
            JObject launched = PageKit(staging + 1, "1111111122222222333333334444444455555555");
            string launchedNotice = $"Staging version {staging + 1} is available. Download it from {UpdateCheck.PageName}.";
            UpdateCheck.Accept(launched);
            ServerVersionNotice.ResetForTest();
            ServerVersionNotice.Accept(launched, null);
            string launchedConnected = ServerVersionNotice.Pending;
            Check(UpdateCheck.Pending == launchedNotice && launchedConnected == null,
                  $"on the first launch the page's notice is due, and the connected one is not (page: {UpdateCheck.Pending ?? "none"}; connected: {launchedConnected ?? "none"})");
            yield return Frames(30);

            Check(!playerHud.UpdateNoticeVisible
                  && (playerHud.UpdateNoticeHold?.StartsWith("the first launch of ") ?? false),
                  $"no notice on the first launch of this build ({playerHud.UpdateNoticeText}; hold: {playerHud.UpdateNoticeHold ?? "none"})");
            yield return Snapshot("staging-03-first-launch");

            // Both checks are reset and the launch is marked as a later one, so the next part
            // tests the job hold alone.
            UpdateCheck.ResetForTest();
            ServerVersionNotice.ResetForTest();
            SetLaunch(false);
            Check(playerHud.UpdateNoticeHold == null,
                  $"nothing holds the notice on a later launch outside a tutorial ({playerHud.UpdateNoticeHold})");

            // While a job runs over the terrain the notice steps back until it's done.
            SiteData.Cell open = OpenArea();
            Check(open != null, "found an open area for a planting job");
            // The species comes from the first pouch slot. Four debug.seeds.add submits follow,
            // then a wait of up to ten seconds for totalSeeds to reach at least 8, so the job has
            // seeds.
            JObject slot = (controller.SeedBank?["pouch"] as JArray)
                               ?.FirstOrDefault() as JObject;
            string species = (string)slot?["species"];
            if (slot != null && species != null && open != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    controller.Submit(new JObject
                    {
                        ["type"] = "debug.seeds.add",
                        ["slotId"] = slot["id"],
                        ["species"] = species,
                    });
                }
                yield return WaitFor(() => controller.SeedBank?["totalSeeds"]?.Value<int>() >= 8,
                                     10f);
                // The job covers HexSelection.Brush with 2 around the open cell, and is judged
                // running once Jobs.Running is non-empty.
                var cells = HexSelection.Brush(open, 2, bootstrap.Site)
                                        .Select(c => c.index).ToList();
                var job = controller.StartJob(JobVerb.Plant, cells,
                                              new JobOptions { Species = species });
                yield return Frames(3);
                Check(job != null && controller.Jobs.Running.Count > 0,
                      $"a planting job of {job?.Total ?? 0} hexes runs");
                job = null;
            }
            else
            {
                Check(false, "the pouch has a species for the planting job");
            }

            // The same page is accepted again after the resets, so the notice is due while the job
            // runs.
            UpdateCheck.Accept(launched);
            ServerVersionNotice.Accept(launched, null);
            Check(UpdateCheck.Pending == launchedNotice,
                  $"a newer staging version on the page makes the notice due ({UpdateCheck.Pending})");
            yield return Frames(20);
            Check(!playerHud.UpdateNoticeVisible, "the notice does not appear while the planting job runs");
            // Cancelling the job and waiting up to five seconds for Running to empty lifts the
            // hold. The notice text must then match the pending message exactly.
            controller.CancelJobs(JobVerb.Plant);
            yield return WaitFor(() => !controller.Jobs.Running.Any(), 5f);
            yield return Frames(4);
            Check(playerHud.UpdateNoticeText == launchedNotice,
                  $"after the job, the notice says \"{launchedNotice}\" ({playerHud.UpdateNoticeText})");

            // It sits below the top bar, in the upper third of the screen.
            VisualElement notice = InterfaceElement(e => e.name == "update-notice");
            VisualElement topbar = InterfaceElement(e => e.ClassListContains("topbar"));
            // The check uses world bounds. The notice's top must not be above the bar's bottom,
            // and its bottom must lie inside the top third of the root, for example under 360 on a
            // root 1080 high.
            Check(notice != null && topbar != null
                  && notice.worldBound.yMin >= topbar.worldBound.yMax
                  && notice.worldBound.yMax < playerHud.InterfaceRoot.worldBound.height / 3f,
                  $"the notice sits under the top bar (notice {notice?.worldBound}, bar {topbar?.worldBound})");
            yield return Snapshot("staging-02-notice");

            VisualElement dismiss = InterfaceElement(e => e is Button && e.name == "update-notice-dismiss");
            Check(dismiss != null
                  && InterfaceElement(e => e is Button && e.name == "update-notice-open") != null,
                  "the notice has Open download page and Not now");
            if (dismiss != null)
            {
                yield return ClickInterface(dismiss);
            }
            yield return Frames(3);
            Check(!playerHud.UpdateNoticeVisible, "Not now closes the notice");
            // The same page is accepted again after Not now and must leave nothing pending. This
            // shows the dismissal lasts for the launch, not just until the element is hidden.
            UpdateCheck.Accept(launched);
            yield return Frames(10);
            Check(!playerHud.UpdateNoticeVisible && UpdateCheck.Pending == null,
                  "the notice does not come back in the same launch");
            // When the connected check had nothing pending on the first launch this passes at
            // once. Otherwise its notice must stay hidden and cleared too.
            Check(launchedConnected == null
                  || (!playerHud.UpdateNoticeVisible && ServerVersionNotice.Pending == null),
                  $"the connected check's notice does not follow the page's (" +
                  $"{playerHud.UpdateNoticeText}; due {ServerVersionNotice.Pending ?? "none"})");

            // A Dev build shows no notice whatever the page offers.
            string savedKit = "{}";
            // An empty JSON object replaces the kit, and the check expects the label to read "Dev
            // build". UpdateCheck is reset so the same page is judged afresh against it.
            BuildInfo.OverrideKitForTest(savedKit);
            UpdateCheck.ResetForTest();
            UpdateCheck.Accept(launched);
            yield return Frames(6);
            Check(BuildInfo.Label == "Dev build" && !playerHud.UpdateNoticeVisible
                  && UpdateCheck.Pending == null,
                  "a Dev build shows no notice");

            // Null ends the kit override. UpdateCheck is reset and marked shown, then the
            // connected check and the platform hook are reset, so later steps do not start from
            // this test's state.
            BuildInfo.OverrideKitForTest(null);
            UpdateCheck.ResetForTest();
            UpdateCheck.MarkShown();

            ServerVersionNotice.ResetForTest();
            DesktopUpdate.ResetForTest();
        }
    }
}
