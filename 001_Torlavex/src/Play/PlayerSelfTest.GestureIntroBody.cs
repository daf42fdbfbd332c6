/*
 * Runs the gesture lesson end to end as a coroutine. It restarts the tutorial, jumps to step 5 so
 * the lesson opens, then sends simulated drag, two-finger and edge-slide touches. After each
 * gesture it checks that the lesson's step and prompt move to the next entry of
 * GameText.GestureIntroLines. It then reopens the lesson from Help and walks it with Skip,
 * including a slider card forced to have no open band. Each stage waits a settle time before
 * saving a screenshot. GiftChecks waits for a gift count, checks the pouch against the seed gifts
 * given so far, and waits for the coach's small card to show the step's line.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Frames to wait after a gesture so the lesson can react before its step and prompt are
        /// read.
        /// </summary>
        private const int GestureEdgeSettleFrames = 8;
        /// <summary>
        /// Pause in real time before each screenshot, so a scaled game clock does not change its
        /// length.
        /// </summary>
        private const float GestureCaptureSettleSeconds = 0.45f;
        /// <summary>
        /// Inset in points from the safe-area edge where both edge slides start; the right slide
        /// mirrors it from the right edge.
        /// </summary>
        private const float GestureLeftEdgeX = 24f;
        private const int GestureSkipSettleFrames = 8;

        /// <summary>
        /// Both guards record their check first and then stop, so a wrong site or missing developer
        /// tools shows up as failed checks rather than silence.
        /// </summary>
        private IEnumerator GestureIntroBody(Hud hud, SiteController controller, SiteCameraController orbit, string layout)
        {
            Check(bootstrap.siteId == "backyard", $"runs on backyard (-site backyard; this is {bootstrap.siteId})");
            Check(controller.DeveloperToolsEnabled, "authority allows developer actions");
            if (bootstrap.siteId != "backyard" || !controller.DeveloperToolsEnabled) yield break;

            // After the restart, the method waits up to 20 s for the HUD to report the intro
            // active. It then gives 15 frames and closes the step 1 teach card, and only after
            // that sends the jump.
            hud.StartTutorialOver();
            yield return WaitFor(() => hud.GestureIntroActiveForTest, 20f);
            yield return Frames(15);
            yield return CloseTeachCard("step 1", 3f);
            // The jump to step 5 goes through a developer action, which the guards above required.
            // The lesson must then open by itself, and the wait and checks below confirm this.
            controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = 5 });
            yield return WaitStep(5, "jump to step 5 (grow)", 15f, false, false);
            yield return WaitFor(() => hud.GestureIntroActiveForTest, 8f);
            Check(hud.GestureIntroActiveForTest, "gesture intro opens automatically at Morning Bloom step 5 after Aunty's grow card closes");
            Check(hud.GestureIntroStepForTest == GestureLessonStep.Drag, $"starts on Drag ({hud.GestureIntroStepForTest})");
            Check(hud.GestureIntroPromptForTest == GameText.GestureIntroLines[0], $"Drag prompt matches ({hud.GestureIntroPromptForTest})");
            // Without an open lesson none of the gesture steps can be checked, so the method stops
            // here.
            if (!hud.GestureIntroActiveForTest) yield break;

            // Screenshot names carry the simulated layout's name when one is set, and otherwise
            // the layout passed in.
            string layoutTag = InterfaceLayout.Simulated?.Name ?? layout;
            var ppp = orbit.Touches.PixelsPerPoint;
            var safe = InterfaceLayout.SafeInsets(ppp);
            // When BatchDeviceScreen is active, the device fills a sub-rectangle of the window.
            // Every touch point is therefore offset by its origin and sized by its rect instead of
            // the whole Screen.
            var devOrigin = BatchDeviceScreen.Active
                ? new Vector2(BatchDeviceScreen.PixelRect.x, BatchDeviceScreen.PixelRect.y)
                : Vector2.zero;
            int screenW = BatchDeviceScreen.Active ? BatchDeviceScreen.PixelRect.width : Screen.width;
            int screenH = BatchDeviceScreen.Active ? BatchDeviceScreen.PixelRect.height : Screen.height;
            var screenMid = devOrigin + new Vector2(screenW * 0.5f, screenH * GrassStreakRows);
            bool film = LaunchArguments.Has("-gestureIntroFilm") && CaptureDirectory != null;
            // A band in device pixels (y up) as the lesson's canvas draws it, in points from the top.
            Rect devDevice(Rect pixels) => pixels.width <= 0f ? Rect.zero : Rect.MinMaxRect(
                (pixels.xMin - devOrigin.x) / ppp, (screenH - (pixels.yMax - devOrigin.y)) / ppp,
                (pixels.xMax - devOrigin.x) / ppp, (screenH - (pixels.yMin - devOrigin.y)) / ppp);
            // The longest stretch of the band at x that no interface covers, as (low, high) pixels.
            (float, float) freeSpotInBand(Rect band, float x)
            {
                float bestLo = band.yMin, bestHi = band.yMin, runLo = float.NaN;
                for (float y = band.yMin + 2f; y <= band.yMax - 2f; y += 2f)
                {
                    bool free = !hud.InterfaceAt(new Vector2(x, y));
                    if (free && float.IsNaN(runLo)) runLo = y;
                    if (!float.IsNaN(runLo) && (!free || y + 2f > band.yMax - 2f))
                    {
                        float hi = free ? y : y - 2f;
                        if (hi - runLo > bestHi - bestLo) { bestLo = runLo; bestHi = hi; }
                        runLo = float.NaN;
                    }
                }
                return (bestLo, bestHi);
            }
            // An edge slide: one finger dragged along the band.
            IEnumerator slideVertical(int finger, Vector2 from, Vector2 to) => Drag(finger, from, to, 14);
            // Films the edge step's card coming in when -gestureIntroFilm is given (film/), one
            // frame per shot; otherwise just lets those frames pass.
            IEnumerator OpenMapBesideBrowser()
            {
                for (int f = 0; f < GestureEdgeSettleFrames; f++)
                    yield return film ? SaveWindow($"film/{layoutTag}-{hud.GestureIntroStepForTest}-{f:000}") : null;
            }
            // One empty touch frame, so the camera works out its edge bands for the screen now.
            void refreshBands() => orbit.TouchFrameForTest(System.Array.Empty<Touch.TouchPoint>(), Time.unscaledTime, 0f,
                new Rect(devOrigin.x, devOrigin.y, screenW, screenH));
            if (film) Directory.CreateDirectory(Path.Combine(CaptureDirectory, "film"));

            yield return new WaitForSecondsRealtime(GestureCaptureSettleSeconds);
            yield return SaveWindow($"gesture-intro-{layoutTag}-01-drag");
            // Finger ids count up from PileTraceLines and are pre-incremented, so each one-finger
            // drag or slide gets a fresh id.
            int gestureFinger = PileTraceLines;
            // Offsets are in points times ppp. The finger goes from 45 pt left of the middle to 65
            // pt right and +18 pt in y, a 110 pt sweep in 14 steps.
            yield return Drag(++gestureFinger, screenMid - new Vector2(45f * ppp, 0f), screenMid + new Vector2(65f * ppp, 18f * ppp), 14);
            yield return Frames(GestureEdgeSettleFrames);
            Check(hud.GestureIntroActiveForTest && hud.GestureIntroStepForTest == GestureLessonStep.Pinch, $"one-finger drag advances to Pinch ({hud.GestureIntroStepForTest}, active={hud.GestureIntroActiveForTest})");
            Check(hud.GestureIntroPromptForTest == GameText.GestureIntroLines[1], $"Pinch prompt matches ({hud.GestureIntroPromptForTest})");
            yield return new WaitForSecondsRealtime(GestureCaptureSettleSeconds);
            yield return SaveWindow($"gesture-intro-{layoutTag}-02-pinch");
            // The offset passed to TwoFingers grows from (55, -20) pt to (105, -38) pt, about 58.5
            // pt to 111.7 pt long, at nearly the same angle and with no rotation. This makes the
            // gesture a widen and not a twist.
            yield return TwoFingers(screenMid, new Vector2(55f * ppp, -20f * ppp), new Vector2(105f * ppp, -38f * ppp), 0f, 14);
            yield return Frames(GestureEdgeSettleFrames);
            Check(hud.GestureIntroActiveForTest && hud.GestureIntroStepForTest == GestureLessonStep.Twist, $"two-finger widen advances to Twist ({hud.GestureIntroStepForTest}, active={hud.GestureIntroActiveForTest})");
            Check(hud.GestureIntroPromptForTest == GameText.GestureIntroLines[2], $"Twist prompt matches ({hud.GestureIntroPromptForTest})");
            yield return new WaitForSecondsRealtime(GestureCaptureSettleSeconds);
            yield return SaveWindow($"gesture-intro-{layoutTag}-03-twist");
            // Start and end offsets are the same 75 pt, so only the rotation argument changes and
            // the spread stays fixed.
            yield return TwoFingers(screenMid, new Vector2(75f * ppp, 0f), new Vector2(75f * ppp, 0f), 0.55850536f, 14);
            yield return Frames(GestureEdgeSettleFrames);
            Check(hud.GestureIntroActiveForTest && hud.GestureIntroStepForTest == GestureLessonStep.LeftEdge, $"two-finger twist advances to LeftEdge ({hud.GestureIntroStepForTest}, active={hud.GestureIntroActiveForTest})");
            Check(hud.GestureIntroPromptForTest == GameText.GestureIntroLines[3], $"LeftEdge prompt matches ({hud.GestureIntroPromptForTest})");

            yield return OpenMapBesideBrowser();
            yield return new WaitForSecondsRealtime(GestureCaptureSettleSeconds);
            yield return SaveWindow($"gesture-intro-{layoutTag}-04-left-edge");
            // leftBand is read before refreshBands and is kept for the slide below. The bands are
            // outlined only long enough for one capture, then cleared with zero rects.
            var leftBand = orbit.Touches.LeftEdgeBand;
            refreshBands();
            hud.GestureIntroOutlineForTest(devDevice(leftBand), devDevice(orbit.Touches.RightEdgeBand));
            yield return Frames(3);
            yield return SaveWindow($"gesture-intro-{layoutTag}-04-left-edge-band");
            hud.GestureIntroOutlineForTest(Rect.zero, Rect.zero);
            // Height and pitch are recorded first. The left slide must raise the camera by more
            // than 0.01 m while pitch moves by less than 0.02.
            float y0 = orbit.transform.position.y;
            float p0 = orbit.Pitch;
            // x is the left safe inset plus 24 pt in pixels, offset by the device origin, then
            // clamped 4 px inside the band. For example, with ppp 2, inset 0 and origin 0, x is 48
            // px, and it stays there if the band spans 44 to 52 px or more.
            float xL = Mathf.Clamp(devOrigin.x + (safe.Left + GestureLeftEdgeX) * ppp, leftBand.xMin + 4f, leftBand.xMax - 4f);
            // freeSpotInBand gives an open vertical stretch at that x, and at least 44 pt of it
            // must be free for the slide.
            var (yLo, yHi) = freeSpotInBand(leftBand, xL);
            Check(yHi - yLo >= 44f * ppp, $"open stretch in left band ({(yHi - yLo) / ppp:0.#} pt)");
            float yM = (yLo + yHi) * 0.5f;
            // The slide length is the open stretch minus FootstepsWalkSeconds, capped at 90 pt. It
            // is centred on the stretch's midpoint, so both ends stay inside the stretch.
            float dL = Mathf.Min(yHi - yLo - FootstepsWalkSeconds, 90f * ppp);
            yield return slideVertical(++gestureFinger, new Vector2(xL, yM - dL * 0.5f), new Vector2(xL, yM + dL * 0.5f));
            yield return Frames(GestureEdgeSettleFrames);
            Check(orbit.transform.position.y > y0 + 0.01f && Mathf.Abs(orbit.Pitch - p0) < 0.02f, $"the left slide raised the view ({y0:0.00} m to {orbit.transform.position.y:0.00} m, pitch {p0:0.000} to {orbit.Pitch:0.000})");
            Check(hud.GestureIntroActiveForTest && hud.GestureIntroStepForTest == GestureLessonStep.RightEdge, $"left edge slide advances to RightEdge ({hud.GestureIntroStepForTest}, active={hud.GestureIntroActiveForTest})");
            Check(hud.GestureIntroPromptForTest == GameText.GestureIntroLines[4], $"RightEdge prompt matches ({hud.GestureIntroPromptForTest})");
            yield return OpenMapBesideBrowser();
            yield return new WaitForSecondsRealtime(GestureCaptureSettleSeconds);
            yield return SaveWindow($"gesture-intro-{layoutTag}-05-right-edge");
            var rightBand = orbit.Touches.RightEdgeBand;
            refreshBands();
            hud.GestureIntroOutlineForTest(devDevice(leftBand), devDevice(rightBand));
            yield return Frames(3);
            yield return SaveWindow($"gesture-intro-{layoutTag}-05-right-edge-band");
            hud.GestureIntroOutlineForTest(Rect.zero, Rect.zero);
            // Pitch is read again because the left slide may have moved it within its tolerance.
            // The right slide must change it by more than 0.02.
            p0 = orbit.Pitch;
            // This mirrors the left x, measured inward from the device's right edge past the right
            // safe inset, then clamped 4 px inside the right band.
            float xR = Mathf.Clamp(devOrigin.x + screenW - (safe.Right + GestureLeftEdgeX) * ppp, rightBand.xMin + 4f, rightBand.xMax - 4f);
            var (rlo, rhi) = freeSpotInBand(rightBand, xR);
            Check(rhi - rlo >= 44f * ppp, $"open stretch in right band ({(rhi - rlo) / ppp:0.#} pt)");
            float rym = (rlo + rhi) * 0.5f;
            float dR = Mathf.Min(rhi - rlo - FootstepsWalkSeconds, 90f * ppp);
            yield return slideVertical(++gestureFinger, new Vector2(xR, rym - dR * 0.5f), new Vector2(xR, rym + dR * 0.5f));
            yield return Frames(HudJobsStopAsksAbove);
            Check(Mathf.Abs(orbit.Pitch - p0) > 0.02f, $"the right slide tilted the view (pitch {p0:0.000} to {orbit.Pitch:0.000})");
            // RightEdge is the last step, so a finished slide must close the lesson rather than
            // advance it.
            Check(!hud.GestureIntroActiveForTest, "right edge slide completes and closes the gesture intro");

            // Help lists the card.
            hud.OpenHelpFromOutside();
            yield return Frames(HudJobsStopAsksAbove);
            // The replay row is found by element name under the HUD's root; the later checks
            // depend on it being present.
            var helpReplay = hud.InterfaceRoot.Q<Button>("help-replay-gestures", null);
            Check(helpReplay != null, "Help page includes 'Replay view gestures' row");
            if (helpReplay != null)
            {
                InterfaceClick.Click(helpReplay);
                yield return Frames(HudJobsStopAsksAbove);
                Check(hud.GestureIntroActiveForTest && hud.GestureIntroStepForTest == GestureLessonStep.Drag,
                    $"Help replay opens gesture intro at Drag (active={hud.GestureIntroActiveForTest}, step={hud.GestureIntroStepForTest})");

                var skip = hud.GestureIntroSkipForTest;
                Check(skip != null, "Skip button is present");
                if (skip != null)
                {
                    InterfaceClick.Click(skip);
                    yield return Frames(GestureSkipSettleFrames);
                    Check(hud.GestureIntroActiveForTest && hud.GestureIntroStepForTest == GestureLessonStep.Pinch
                        && hud.GestureIntroPromptForTest == GameText.GestureIntroLines[1],
                        $"Skip on Drag shows Pinch (active={hud.GestureIntroActiveForTest}, step={hud.GestureIntroStepForTest}, prompt={hud.GestureIntroPromptForTest})");
                    yield return new WaitForSecondsRealtime(GestureCaptureSettleSeconds);
                    yield return SaveWindow($"gesture-intro-{layoutTag}-06-skip-to-pinch");
                    // From Pinch, three Skips pass Twist and LeftEdge and land on RightEdge. After
                    // each one, the card must still show its Skip button.
                    for (int k = 0; k < 3; k++)
                    {
                        InterfaceClick.Click(skip);
                        yield return Frames(GestureSkipSettleFrames);
                        Check(skip.resolvedStyle.visibility == Visibility.Visible,
                            $"the card after a Skip is visible, with its Skip button (step={hud.GestureIntroStepForTest})");
                        // A slider card with no open band still keeps its caption and Skip.
                        if (hud.GestureIntroStepForTest == GestureLessonStep.LeftEdge)
                        {
                            // The slider card is forced to act as if no band were open. The check
                            // expects a slider rect with no width, while the lesson stays active
                            // and Skip stays visible and wider than 10 px. The flag is then
                            // restored and given frames before the next Skip.
                            hud.GestureIntroNoSliderBandForTest = true;
                            yield return Frames(GestureSkipSettleFrames);
                            Check(hud.GestureIntroSliderForTest(false).width <= 0f && hud.GestureIntroActiveForTest
                                && skip.resolvedStyle.visibility == Visibility.Visible && skip.worldBound.width > 10f,
                                $"a slider card with no open band keeps its caption and Skip (skip {skip.resolvedStyle.visibility} at {skip.worldBound})");
                            yield return SaveWindow($"gesture-intro-{layoutTag}-07-slider-no-band");
                            hud.GestureIntroNoSliderBandForTest = false;
                            yield return Frames(GestureSkipSettleFrames);
                        }
                    }
                    Check(hud.GestureIntroActiveForTest && hud.GestureIntroStepForTest == GestureLessonStep.RightEdge,
                        $"three more Skips reach RightEdge (active={hud.GestureIntroActiveForTest}, step={hud.GestureIntroStepForTest})");
                    // One more Skip on the last step must end the lesson rather than wrap around.
                    InterfaceClick.Click(skip);
                    yield return Frames(GestureSkipSettleFrames);
                    Check(!hud.GestureIntroActiveForTest, "Skip on RightEdge ends the gesture intro");
                }
            }
        }

        /// <summary>
        /// Waits up to 10 s for the gift count to reach gift. It then expects the pouch to hold the
        /// seed kinds of the first gift entries, flattened in order; for example, gift 2 expects
        /// the kinds of the first two entries together.
        /// </summary>
        private IEnumerator GiftChecks(SiteData.TutorialData site, int gift, string when)
        {
            yield return WaitFor(() => bootstrap.Controller.Tutorial?.Gifts == gift, 10f);
            Check(bootstrap.Controller.Tutorial?.Gifts == gift, $"{when}: Aunty's gift {gift} comes with the step (gifts {bootstrap.Controller.Tutorial?.Gifts})");
            yield return Frames(HudJobsStopAsksAbove);
            yield return PouchKindsChecks(site.seedGifts.InOrder.Take(gift).SelectMany(kinds => kinds).ToList(), when);

            // The small card says the step's line once her aside is over, within the ceiling.
            string reading = GameText.TutorialLine(bootstrap.Controller.Tutorial.StepId, false);
            // Polls every frame until the coach line equals the step's line, giving up at the
            // ceiling. Before that it waits at least 2 s, and longer while the aside lasts, up to
            // 2 s after it ends. For example, an aside ending 5 s in allows waiting until 7 s.
            float begun = Time.unscaledTime;
            float floor = begun + 2f;
            float ceiling = begun + LevelColourPlantElevation;
            while (bootstrap.Interface.CoachLine != reading && Time.unscaledTime < ceiling
                && Time.unscaledTime < Mathf.Max(floor, bootstrap.Interface.CoachAsideUntilForTest + 2f)) yield return null;
            // The tail records how long the wait took and whether it stopped at the ceiling, so a
            // timeout is visible in the check message.
            string tail = $"waited {Time.unscaledTime - begun:0.0} s{(Time.unscaledTime >= ceiling ? ", the 30 s ceiling" : "")}";
            Check(bootstrap.Interface.CoachLine == reading, $"{when}: Aunty's small card says only the step's line, her gift's words are in the big card ({bootstrap.Interface.CoachLine}; {tail})");
            // The capture is named by gift number, so each gift step has its own screenshot.
            yield return SaveTutorialCapture($"tutorial-gift-{gift}");
        }
    }
}
