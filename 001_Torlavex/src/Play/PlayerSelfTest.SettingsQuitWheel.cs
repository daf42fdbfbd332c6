/*
 * Runs the self-test steps that check desktop Settings and a failed startup through the game's own
 * interface. CheckSettingsQuitAndWheel is a coroutine driven from a Hud. It opens the quit
 * question three times and answers it each way, with the app's quit hook swapped for a counter. It
 * then sends wheel input over the Settings body and finishes with a building list check at a fixed
 * window size. CheckStartupFailure reads the loading screen's failure text, optionally adds a
 * music result, saves a screenshot and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Every wait is a yielded coroutine, so this must run inside a started coroutine for its
        /// clicks and frames to take effect.
        /// </summary>
        private IEnumerator CheckSettingsQuitAndWheel(Hud hud)
        {
            // One Settings open, checked from the game's point of view: the desktop
            // Quit Game button, the question it asks before quitting, and the mouse
            // wheel doing what a real wheel turn does.
            var quit = InterfaceElement(element => element.name == "settings-quit") as Button;
            Check(quit != null && quit.text == "Quit Game", "desktop Settings has a Quit Game button (" + (quit?.text ?? "none") + ")");
            if (quit != null)
            {
                var quitCalled = 0;
                // Clicking confirm now increments quitCalled instead of quitting, so the run keeps
                // going and the count can be checked.
                Hud.QuitAppForTest = () => quitCalled++;
                try
                {
                    // Each pass reopens the question from Settings. Esc and Cancel come first so
                    // the count stays 0 until the last pass; if confirm came first, the later
                    // passes would expect 0 but see 1.
                    foreach (var choice in new[] { "Esc", "Cancel", "Quit Game" })
                    {
                        yield return ClickInterface(quit);
                        yield return Frames(4);
                        var asked = hud.TopDialogForTest;
                        Check(asked?.name == "quit-dialog" && asked.Q<Label>(className: "dialog-title")?.text == "Quit Torlavexation?" && quitCalled == 0,
                            $"Quit Game asks \"Quit Torlavexation?\" before it quits (top: {hud.TopDialogForTest?.name}, quits {quitCalled})");
                        // Without the question there is nothing to answer, so the remaining
                        // choices are skipped; the Check above has already recorded the failure.
                        if (asked?.name != "quit-dialog") break;
                        // Esc and Cancel take the question back and keep the game;
                        // confirming quits.
                        if (choice == "Esc") yield return Press(Key.Escape);
                        else yield return ClickInterface(asked.Q<Button>(choice == "Cancel" ? "quit-cancel" : "quit-confirm"));
                        yield return Frames(4);
                        // This is the expected running total: 0 after Esc and after Cancel, then 1
                        // after Quit Game, since only confirm calls the hook.
                        var answer = choice == "Quit Game" ? 1 : 0;
                        var topAfter = hud.TopDialogForTest;
                        // Closing the question is not enough: the top dialog must be Settings
                        // again, identified by its class.
                        Check(topAfter?.name != "quit-dialog" && (topAfter?.ClassListContains(MenusClearKnownDialog) ?? false) && quitCalled == answer,
                            $"{choice} closes the quit question to Settings and {(answer == 1 ? "quits" : "keeps the game")} (top: {hud.TopDialogForTest?.name}, quits {quitCalled})");
                    }
                }
                finally
                {
                    // This runs even if the coroutine is stopped early, so the counting hook never
                    // stays installed after this check.
                    Hud.QuitAppForTest = null;
                }
            }
            // The body scrolls on a real wheel turn. Only a Settings taller than its
            // window has anything to scroll, so the check runs only then.
            var settingsDialog = hud.DialogLayerForTest?.Q(className: MenusClearKnownDialog)?.Q<ScrollView>(className: "dialog-body");
            // The 1-point margin keeps rounding from counting as overflow: content 600 over a
            // 599.5 view is not scrolled. Batch mode always skips the check.
            var settingsScrolls = !Application.isBatchMode && settingsDialog != null
                && settingsDialog.contentContainer.layout.height > settingsDialog.contentViewport.layout.height + 1f;
            if (settingsScrolls)
            {
                // Settings is checked from the top.
                settingsDialog.scrollOffset = Vector2.zero;
                yield return Frames(2);
                // Real wheel events over the listed choices, queued the way a real
                // wheel turn is, with the pointer moved there first.
                var wheelPoint = PanelCenter(settingsDialog.contentViewport);
                yield return MoveMouse(wheelPoint);
                for (var step = 0; step < 6; step++)
                {
                    // Six notches at two frames each. The pointer position is repeated in every
                    // state so the wheel stays over the viewport.
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = wheelPoint, scroll = new Vector2(0f, -1f) });
                    yield return Frames(2);
                }
                // A state with zero scroll ends the turn, so the last notch is not read again.
                InputSystem.QueueStateEvent(mouse, new MouseState { position = wheelPoint });
                yield return Frames(4);
                var firstScroll = settingsDialog.scrollOffset.y;
                // A wheel that maps the other way leaves the offset at 0. Turning it back the
                // opposite way means either direction mapping passes.
                if (firstScroll <= 0f)
                {
                    // Nothing moved that way, so the wheel is turned the other way.
                    for (var step = 0; step < 6; step++)
                    {
                        InputSystem.QueueStateEvent(mouse, new MouseState { position = wheelPoint, scroll = new Vector2(0f, 1f) });
                        yield return Frames(2);
                    }
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = wheelPoint });
                    yield return Frames(4);
                }
                var scroll = settingsDialog.scrollOffset.y;
                Debug.Log($"SelfTest: Settings live mouse wheel ({Screen.width}×{Screen.height}): scroll(-1)={firstScroll:0.0}, final={scroll:0.0} (content {settingsDialog.contentContainer.layout.height:0}, view {settingsDialog.contentViewport.layout.height:0})");
                // Only the final offset decides. firstScroll is logged so a pass shows which
                // direction moved it.
                Check(scroll > 0f, $"Settings scrolls on a real mouse wheel turn ({scroll:0.0} pt; neg={firstScroll:0.0})");
                // Resetting to the top leaves Settings as the next check expects it.
                settingsDialog.scrollOffset = Vector2.zero;
                yield return Frames(2);
            }
            yield return AtSize(900, 560, 1f, () => CheckBuildingListScroll(hud));
        }

        /// <summary>In a short window the open list, as built for that size, still scrolls to its last entry.</summary>
        private IEnumerator CheckBuildingListScroll(Hud hud)
        {
            hud.ForceRefresh();
            yield return Frames(4);
            var body = hud.DialogLayerForTest?.Q(className: MenusClearKnownDialog)?.Q<ScrollView>(className: "dialog-body");
            Check(body != null, $"the list stays open at {Screen.width}×{Screen.height}");
            if (body == null || body.contentContainer.childCount == 0) yield break;
            var last = body.contentContainer[body.contentContainer.childCount - 1];
            yield return ScrollIntoView(last);
            yield return Frames(2);
            Check(body.contentViewport.worldBound.Overlaps(last.worldBound),
                $"at {Screen.width}×{Screen.height} the list scrolls to its last entry ({last.worldBound} in {body.contentViewport.worldBound})");
            body.scrollOffset = Vector2.zero;
        }

        /// <summary>
        /// One start that fails produces the loading screen that says why, with
        /// Retry when no server answers. Also records the screen picture in that
        /// state and quits this run with pass/fail as its exit code.
        /// </summary>
        public static IEnumerator CheckStartupFailure(LoadingScreen screen)
        {
            // A fixed number of frames pass before the failure text is read.
            for (int i = 0; i < SwayMaskLayer; i++) yield return null;
            var failure = screen != null ? screen.Failure : null;
            bool ok;
            if (OfflineStartTestRequested)
            {
                // No server: the loading screen says the server is not running,
                // offers Retry, and does so in time.
                ok = failure != null
                    && (failure.Contains("isn't running") || failure.Contains("isn't answering") || failure.Contains("can't reach") || failure.Contains("could not download"))
                    && screen.CanRetry
                    && failure.Contains("Log: " + Hud.LogPath)
                    && Time.realtimeSinceStartup <= OfflineStartSeconds;
                Debug.Log("SelfTest " + (ok ? "PASS" : "FAIL") + ": the first start without a server says so on the loading screen, with Retry, "
                    + $"within {OfflineStartSeconds:0} s ({Time.realtimeSinceStartup:0.0} s, Retry {screen?.CanRetry}): " + (failure?.Replace('\n', '|') ?? "none"));
            }
            else
            {
                // The text must name the launch flag, so only the induced failure passes, not some
                // other startup error.
                ok = failure != null && failure.Contains("-failStartupForTest") && failure.Contains("Log: " + Hud.LogPath);
                Debug.Log("SelfTest " + (ok ? "PASS" : "FAIL") + ": the loading screen shows the startup failure (" + (failure?.Replace('\n', '|') ?? "none") + ")");
            }
            // When asked for, the startup music reaching the loading screen is a
            // result here too.
            if (LaunchArguments.Has("-launchMusicTest"))
            {
                string heard = null;
                yield return StartupFailureMusic(name => heard = name);
                Debug.Log("SelfTest " + heard);
                // A music failure can fail the run, but a music pass never clears an earlier
                // failure. A null result counts as a failure.
                ok &= heard?.StartsWith("PASS") == true;
            }
            // Waiting for the end of the frame lets the capture include the finished loading
            // screen.
            yield return new WaitForEndOfFrame();
            var folder = CaptureDirectory;
            if (folder != null && !Application.isBatchMode)
            {
                var texture = ScreenCapture.CaptureScreenshotAsTexture();
                Directory.CreateDirectory(folder);
                var name = OfflineStartTestRequested ? "offline-start-loading.png" : "failure-startup.png";
                File.WriteAllBytes(Path.Combine(folder, name), texture.EncodeToPNG());
                Debug.Log($"SelfTest: saved {name} ({texture.width}×{texture.height})");
                // The capture returns a new texture each time, so it is destroyed once encoded.
                Destroy(texture);
            }
            // ok is one combined result, so a failure is always reported as one step.
            Debug.Log(ok ? "SelfTest: all steps passed." : "SelfTest: 1 step(s) failed.");
            // Exit code 0 means pass and 1 means fail, for whatever launched this run.
            Application.Quit(ok ? 0 : 1);
        }
    }
}
