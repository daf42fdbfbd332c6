/*
 * Drives two captures from live play. ArrivalCapture waits for a connected site with wildlife
 * arrivals and holds the light. It frames the camera on a focus point, clears and rearms any
 * arrival moment, then steps the game one fixed slice per frame, writing a JPEG each step and
 * logging when a moment starts, lands and ends, with counters compared against their values before
 * the loop. CalendarCapture waits for the interface, holds the clock and waits for live seasons.
 * It logs the month and weather words, then pictures the touch or desktop layout before and after
 * a simulated hover or tap. Each run ends by quitting with a status code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    /// <summary>Captures the site's real windows from ordinary play</summary>
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>
        /// Writes frames into folder/arrival; the status passed to Finish is 2 when there are no
        /// arrivals, 3 when no moment started or the creature never landed, and 0 once a landing
        /// was seen.
        /// </summary>
        IEnumerator ArrivalCapture(string folder)
        {
            string output = Path.Combine(folder, "arrival");
            Directory.CreateDirectory(output);
            SiteBootstrap bootstrap = GetComponent<SiteBootstrap>();
            List<string> log = new List<string>();
            // Ends the arrival capture: the reason into its log and the log file, frame
            // advancement stopped, and the process quit with the given code.
            void Finish(int code, string why, List<string> lines)
            {
                // The reason is added to the run's log before the log is written, so the file
                // always ends with it.
                lines.Add(why);
                Debug.Log("Arrival capture: " + why);
                // The whole log is written again each time, overwriting log.txt.
                File.WriteAllLines(Path.Combine(output, "log.txt"), lines);
                // Setting captureFramerate to 0 returns time stepping to real time before quitting.
                Time.captureFramerate = 0;
                Application.Quit(code);
            }

            // Polls once a frame for up to 120 real seconds until arrivals, a camera controller
            // and a connected session all exist; after the deadline it falls through, and only
            // missing arrivals stop the run below.
            float ready = Time.realtimeSinceStartup + 120f;
            while (Time.realtimeSinceStartup < ready
                && (bootstrap?.Living?.Arrivals == null || bootstrap.CameraController == null
                    || GetComponent<SiteController>()?.Session is not { Connected: true }))
                yield return null;
            FirstArrivals arrivals = bootstrap?.Living?.Arrivals;
            if (arrivals == null)
            {
                Finish(2, "no connected site with wildlife criteria", log);
                yield break;
            }

            // Settled light: the clock held at 10:30
            SiteLighting light = bootstrap.Lighting;
            // Apply runs after both fields are set, so the held hour shows from the next frame and
            // the light stays the same in every picture.
            if (light is not null) { light.advanceTime = false; light.hour = 10.5f; light.Apply(); }

            // -captureFocus takes "x,y" parsed with the invariant culture, so a decimal point
            // works in any locale; "5,2.5" gives (5, 2.5), while "5" or any unparseable part falls
            // back to (-13.28, 3.39).
            Vector2 focus = Argument("-captureFocus")?.Split(',') is
                { Length: 2 } f && float.TryParse(f[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float fx)
                && float.TryParse(f[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float fy)
                ? new Vector2(fx, fy) : new Vector2(-13.28f, 3.39f);
            // Capture length in game seconds, 45 unless -windowArrivalSeconds parses.
            float span = float.TryParse(Argument("-windowArrivalSeconds"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float s) ? s : 45f;

            // The focus is a site x,y pair; GroundY supplies the height, and the second site
            // coordinate is passed as the third argument.
            Vector3 point = SiteFrame.ToUnity(focus.x,
                bootstrap.GroundY(focus.x, focus.y), focus.y);
            float nearness = float.TryParse(Argument("-windowArrivalDistance"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float distance) ? distance : 24f;
            // Frames the point from nearness metres (24 by default), then waits six real seconds
            // for the view to settle before anything is logged.
            bootstrap.CameraController.Frame(point, nearness, 0.42f, 0.6f);
            yield return new WaitForSecondsRealtime(6f);

            log.Add($"site {bootstrap.Site.siteId}, focus {focus.x:0.00},{focus.y:0.00},"
                + $" distance {nearness:0} m, window {Screen.width}x{Screen.height},"
                + $" tier {QualityTier.Current}, quality {QualitySettings.names[QualitySettings.GetQualityLevel()]}");
            log.Add("payoff creatures: " + string.Join(", ", ListOf(arrivals)));
            // A moment that began while the view settled is stopped and the checks rearmed, so the
            // loop starts clean and the first moment it sees is a fresh one.
            if (arrivals.Playing is { } settling)
                log.Add("stopped a moment that started while the view settled: " + settling.Creature.Id);
            arrivals.Stop(bootstrap.Living.Creatures);
            log.Add("rearm: " + arrivals.Rearm());

            Camera camera = Camera.main;
            // A fixed capture frame rate makes game time advance by the same step every frame,
            // however long encoding and file writes take, so the frames are evenly spaced in game
            // time.
            Time.captureFramerate = StepsBefore;
            int frame = 0;
            float? first = null, landed = null;
            bool dim = false;
            string lastMiss = null;
            // Counters are read before the loop so the summary reports only the runs made during
            // the capture.
            int runsBefore = arrivals.ChangedRuns;
            int stagesBefore = arrivals.StageRuns;
            int byWholeWorld = arrivals.WholeWorldChanges;
            double worst = 0;
            int evaluationsBefore = arrivals.Evaluations;
            // Two limits bound the loop: t advances by LoudnessWindow per frame toward span, and
            // real time may reach six times span; whichever comes first ends it.
            float end = Time.realtimeSinceStartup + span * 6f;
            for (float t = 0; t < span && Time.realtimeSinceStartup < end; t += LoudnessWindow)
            {
                // Waiting for the end of the frame lets the shot read the fully rendered picture.
                yield return new WaitForEndOfFrame();
                Texture2D shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, $"frame-{frame:0000}.jpg"),
                    shot.EncodeToJPG(88));
                // Each shot's texture is destroyed once written, so textures do not pile up over
                // hundreds of frames.
                Destroy(shot);
                worst = Math.Max(worst, arrivals.CheckMs);
                // Logs a miss only when its reason changes; the assignment inside the message also
                // stores the new reason for the next comparison.
                if (arrivals.LastMiss != null && arrivals.LastMiss != lastMiss)
                    log.Add($"frame {frame} ({t:0.00} s): no moment: {lastMiss = arrivals.LastMiss}");
                if (arrivals.Playing is { } moment)
                {
                    WildlifeFlight.ArrivalPlan plan = moment.Plan;
                    // The start time and the perch position are recorded only once, for the first
                    // moment seen.
                    if (first == null)
                    {
                        first = t;
                        Vector3 onScreen = camera.WorldToViewportPoint(plan.perch);
                        // The viewport y is flipped so the logged position reads from the top left
                        // corner.
                        log.Add($"perch at view {onScreen.x:0.000},{1f - onScreen.y:0.000}"
                            + $" from the top left (camera {camera.pixelWidth}x{camera.pixelHeight},"
                            + $" screen {Screen.width}x{Screen.height})");
                        log.Add($"frame {frame} ({t:0.00} s): {moment.Creature.Id} starts toward"
                            + $" plant {moment.Plant} in area {moment.Area}: from {plan.from}"
                            + $" ({Vector3.Distance(plan.from, plan.perch):0.0} m out, on screen"
                            + $" {FirstArrivals.InView(camera, plan.from, 0f)}), perch {plan.perch}"
                            + $" (in the middle box {FirstArrivals.InBox(camera, plan.perch)}),"
                            + $" flights {plan.flightIn:0.0} s in and {plan.flightOut:0.0} s out,"
                            + $" stay {plan.linger:0} s");
                    }
                    // The landing time is kept from the first frame that reports Landed.
                    if (moment.Landed && landed == null)
                    {
                        landed = t;
                        Ambience listening = Ambience.Current;
                        log.Add($"frame {frame} ({t:0.00} s): landed; call {arrivals.LastCall};"
                            + $" last sound {(listening != null ? $"{listening.Last.clip} {listening.Last.from}" : "no ambience")};"
                            + $" beds' dip now {(listening != null ? listening.DipNow : 1f):0.00}");
                    }
                }
                // All songs together must be near silent after every landing
                if (landed != null && !dim && t >= landed + 1f)
                {
                    // The dip is logged once, on the first frame at least one second after landing
                    // that has an ambience; with none, the check repeats every frame.
                    Ambience listening = Ambience.Current;
                    if (listening is not null)
                    {
                        dim = true;
                        log.Add($"frame {frame} ({t:0.00} s): beds' dip 1 s after the landing"
                            + $" {listening.DipNow:0.00}; drawn"
                            + $" {bootstrap.Living.Creatures?.ArrivalDraw}");
                    }
                }
                // A moment counts as ended only once a second has passed since it started; for
                // example, with first at 2.0 and no moment playing at 3.1 s, the message is
                // logged.
                if (first != null && arrivals.Playing == null && t > first + 1f)
                {
                    log.Add($"frame {frame} ({t:0.00} s): the moment ended");
                    // With no landing, landed reads as 0, so the loop breaks at once; after a
                    // landing at 10 s, an end at 10.5 s only logs, repeating each frame until 11 s
                    // is passed. frame is raised before breaking so the count includes the picture
                    // just written.
                    if (t > landed.GetValueOrDefault() + 1f) { frame++; break; }
                }
                frame++;
            }
            log.Add($"frames: {frame}; area runs during the capture: {arrivals.Evaluations - evaluationsBefore}"
                + $" (asked by changed hexes {arrivals.ChangedRuns - runsBefore},"
                + $" stage times {arrivals.StageRuns - stagesBefore},"
                + $" replies without a change record {arrivals.WholeWorldChanges - byWholeWorld});"
                + $" slowest check {worst:0.000} ms; moments {arrivals.Moments}");
            // Fewer than the expected frames do not fail the run; only whether a moment started
            // and landed decides the status.
            if (landed == null)
                Finish(3, first == null ? "no moment started (is the patch restored and in view?)"
                    : "the creature did not land", log);
            else
                Finish(0, "done", log);
        }

        /// <summary>The month, the weather report and the calendar, as pictures</summary>
        /// <remarks>
        /// The clock is held at the first of the -windowHours, and the words
        /// are logged once the seasons are live. The touch layout is captured
        /// as it opens and after its calendar chip is hovered and tapped; the
        /// desktop layout as it opens and with the top bar's month hovered.
        /// </remarks>
        IEnumerator CalendarCapture(string folder)
        {
            string output = Path.Combine(folder, "calendar");
            Directory.CreateDirectory(output);
            SiteBootstrap bootstrap = GetComponent<SiteBootstrap>();
            // Waits up to 60 real seconds for both the interface and the world, but only a missing
            // interface quits with status 2.
            float ready = Time.realtimeSinceStartup + 60f;
            while ((bootstrap?.Interface == null || bootstrap.View?.World == null)
                && Time.realtimeSinceStartup < ready)
                yield return null;
            if (bootstrap?.Interface == null)
            {
                Debug.LogError("Window capture: no site interface for the calendar.");
                Application.Quit(2);
                yield break;
            }
            Hud hud = bootstrap.Interface;
            var shots = new CalendarShots { output = output, hud = hud };
            if (bootstrap.Lighting != null)
            {
                // Only the first of the comma-separated -windowHours is used; with the argument
                // absent or its first value unparseable, the hour is 10.
                string[] hours = (Argument("-windowHours")
                    ?? "10").Split(',');
                if (!float.TryParse(hours[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float value)) value = 10f;
                bootstrap.Lighting.hour = value;
                bootstrap.Lighting.advanceTime = false;
                bootstrap.Lighting.Apply();
            }
            // Waits up to 20 more seconds for live seasons, then carries on either way, so the
            // words may read "(none)".
            float localError = Time.realtimeSinceStartup + 20f;
            while (bootstrap.Seasons is not { Live: true }
                && Time.realtimeSinceStartup < localError)
                yield return null;
            // The refresh followed by ten frames gives the interface time to redraw before its
            // words are read.
            hud.ForceRefresh();
            for (int frame = 0; frame < 10; frame++) yield return null;
            string words = $"month {hud.MonthWordForTest ?? "(none)"}; weather {hud.WeatherLineForTest ?? "(none)"}; hover {bootstrap.Seasons?.MonthHover ?? "(none)"}; layout {(InterfaceLayout.Touch ? "touch" : "desktop")}";
            Debug.Log($"Window capture: calendar: {words}.");
            File.WriteAllText(Path.Combine(output, "log.txt"), words + "\n");
            if (InterfaceLayout.Touch)
            {
                yield return shots.Shot("phone");
                VisualElement trigger = hud.TouchCalendarForTest;
                if (trigger == null || Mouse.current == null)
                {
                    Debug.LogError("Window capture: the touch layout shows no calendar chip.");
                    Application.Quit(2);
                    yield break;
                }
                // The chip's screen position is taken before the hover so the tap lands in the
                // same place.
                Vector2 press = shots.ScreenPoint(trigger);
                yield return shots.Hover(trigger, 3);
                // Press and release are queued as mouse state events one frame apart at the same
                // position, then fifteen frames pass so the tap's result is drawn before the
                // picture.
                MouseState at = new MouseState { position = press };
                InputSystem.QueueStateEvent(Mouse.current, at.WithButton(
                    MouseButton.Left, true));
                yield return null;
                InputSystem.QueueStateEvent(Mouse.current, at.WithButton(
                    MouseButton.Left, false));
                for (int frame = 0; frame < 15; frame++) yield return null;
                yield return shots.Shot("phone-pressed");
            }
            else
            {
                yield return shots.Shot("desktop");
                // The top bar's month is looked up by the element name "calendar-month".
                Label word = hud.InterfaceRoot.Q<Label>(
                    "calendar-month");
                if (word == null)
                {
                    Debug.LogError("Window capture: the top bar shows no month.");
                    Application.Quit(2);
                    yield break;
                }
                yield return shots.Hover(word, 90);
                yield return shots.Shot("desktop-hover");
            }
            Debug.Log("Window capture: calendar done.");
            // Reaching this point means both pictures of the chosen layout were taken, so the run
            // quits with 0.
            Application.Quit(0);
        }
    }
}
