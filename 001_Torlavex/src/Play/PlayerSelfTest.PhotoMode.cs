/*
 * Runs Photo Mode end to end as one coroutine of the partial PlayerSelfTest. It adds virtual input
 * devices, waits for the world and interface, and points photos and time-lapse storage at a
 * per-process scratch folder. It then drives the mode with key presses, clicks, taps and drags,
 * and each Check records a pass or fail message that starts with the device label. The sky hour,
 * sun elevation, sun longitude and one goat's position are sampled before entry, at entry and
 * after a wait, then compared against small tolerances. Shared fields such as step, scratch,
 * filming, skyLighting, the saved panel scales and the saved time-lapse settings are set before
 * the helper steps run, and End is called on every exit after they are set. The time-lapse part
 * polls the stored film, looked up by world key, site, cell and camera number, until frames and
 * the encoded film appear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Photo;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        SiteLighting skyLighting;
        string timelapseCell;
        string scratch;
        string step;
        float sunLonBefore;
        bool filming;
        bool calendarLiveBefore;
        List<(PanelSettings, float)> scalesBefore;
        StreamWriter filmTimes;
        float fovBefore;
        string prevTimelapseFolder;
        string prevTimelapseFilmFolder;
        int? prevTimelapseInterval;
        int filmFrame;
        float filmStart;
        float timeScaleBefore;

        /// <summary>
        /// Photo Mode end to end: the photo card, entry by the 'P' key (the camera tab on touch),
        /// the frozen clock, sky and goat, Take Photo and where it saved, zooming out, the
        /// time-lapse camera's stored frames and growing film, and the glide back out, twice.
        /// </summary>
        IEnumerator PhotoModeTest()
        {
            // Reads -touchLayout once. "tablet" or "phone" makes this a touch run; any other
            // value, or none, runs as the desktop with keyboard and mouse.
            bool touch = LaunchArguments.Value("-touchLayout") is "tablet" or "phone";
            // A fresh keyboard is added on touch runs as well, because the photo card's Got it is
            // pressed with Enter in both layouts.
            keyboard = InputSystem.AddDevice<Keyboard>();
            keyboard.MakeCurrent();
            if (!touch)
            {
                // The ??= reuses a mouse already held in the field instead of adding a second
                // device.
                mouse ??= InputSystem.AddDevice<Mouse>();
                mouse.MakeCurrent();
            }
            if (touch)
            {
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
                // Forces the interface layout to the tablet or phone kind named on the command
                // line, whatever the real screen is.
                InterfaceLayout.Force(LaunchArguments.Value("-touchLayout") == "tablet"
                    ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            }
            else if (mouse == null)
            {
                mouse = InputSystem.AddDevice<Mouse>();
                mouse.MakeCurrent();
            }

            // Polls once per frame until the view's world, the interface and the controller all
            // exist, or until OfflineStartSeconds of unscaled real time pass.
            var deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
                && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            // With no interface or world, nothing has been overridden yet, so the test returns
            // without calling End.
            if (bootstrap.Interface == null || bootstrap.View?.World == null)
            {
                yield break;
            }
            var hud = bootstrap.Interface;
            var orbit = bootstrap.CameraController;
            var lens = orbit.GetComponent<Camera>();
            var root = hud.GetComponent<UIDocument>().rootVisualElement;
            // A touch run scales the panels like the device does.
            scalesBefore = new List<(PanelSettings, float)>();
            if (touch)
            {
                scalesBefore.Add((hud.Panel, hud.Panel.scale));
                // The scale is the batch screen's panel width in pixels divided by the device
                // width from TouchPoints. For example, 1000 pixels over 400 points gives a scale
                // of 2.5, so a narrower device gets larger panels.
                hud.Panel.scale = UI.BatchDeviceScreen.PanelPixelsWide
                    / TouchPoints(LaunchArguments.Value("-touchLayout") == "tablet");
                if (bootstrap.Director is { } director)
                {
                    // The director's overlay panels and its main panel are given the HUD panel's
                    // scale, and each is recorded first.
                    foreach (var panel in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                    {
                        scalesBefore.Add((panel, panel.scale));
                        panel.scale = hud.Panel.scale;
                    }
                }
            }
            // device prefixes every log and Check message: the simulated layout's name, else the
            // raw launch value, or "desktop".
            string device = touch ? InterfaceLayout.Simulated?.Name ?? LaunchArguments.Value("-touchLayout")
                : "desktop";
            // Thirty frames let the forced layout and the new scales settle before any element
            // bounds are read.
            yield return Frames(30);

            // Photos and time-lapse frames go to the run's own folder.
            scratch = Path.Combine(CaptureDirectory ?? Application.temporaryCachePath,
                $"photo-save-{System.Diagnostics.Process.GetCurrentProcess().Id}");
            // The folder name carries the process id, so two runs at the same time get different
            // folders. CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(scratch);
            PhotoMode.RunPlace = scratch;
            var timelapseFolder = Path.Combine(scratch, "timelapse");
            var timelapseFilmFolder = Path.Combine(scratch, "timelapse-films");
            // The time-lapse folders and interval are static settings, so their previous values
            // are kept in fields before they are overridden.
            prevTimelapseFolder = TimelapseStore.FolderOverride;
            prevTimelapseFilmFolder = TimelapseFilm.FolderOverride;
            prevTimelapseInterval = TimelapseCamera.RunIntervalHours;
            TimelapseStore.FolderOverride = timelapseFolder;
            TimelapseFilm.FolderOverride = timelapseFilmFolder;
            // The interval starts at 24 hours. The daily-frame step later lowers it to 1 when the
            // film already records a slot.
            TimelapseCamera.RunIntervalHours = 24;
            // Filming is on only outside batch mode and only with a capture folder. It then gets a
            // photo-film folder and a tab-separated log whose lines are flushed as they are
            // written.
            filming = !Application.isBatchMode && CaptureDirectory != null;
            filmFrame = 0;
            filmStart = Time.realtimeSinceStartup;
            filmTimes = null;
            if (filming)
            {
                Directory.CreateDirectory(Path.Combine(CaptureDirectory, "photo-film"));
                filmTimes = new StreamWriter(Path.Combine(CaptureDirectory, "photo-film.tsv")) { AutoFlush = true };
                filmTimes.WriteLine("picture\tseconds\tstep");
            }
            // step names the phase under way. It is reassigned as the test moves on, including by
            // the callbacks passed to the helper steps.
            step = "before";

            // A world without the camera unlocked gets it through god mode.
            if (!TimelapseCamera.Unlocked(bootstrap.Controller.ConfirmedWorld))
            {
                yield return GodModeForPouch(true);
            }
            Check(PhotoMode.Learned, device + ": Photo Mode is learned (-photoMode)");
            Check(PhotoMode.Host != null, device + ": Photo Mode has its host");
            // Without a learned mode or a host, no later step can run, so the test ends right
            // after recording the failure.
            if (!PhotoMode.Learned || PhotoMode.Host == null)
            {
                End();
                yield break;
            }

            // When asked for, the showcase replaces the whole test, but only on a desktop run that
            // has a capture folder.
            if (LaunchArguments.Has("-photoShowcase") && !touch && CaptureDirectory != null)
            {
                yield return PhotoShowcase(orbit, hud, root);
                End();
                yield break;
            }

            // Goats are pairs whose second item is a game object, and the first active one is
            // watched. A default pair with a null object means no goat is checked later.
            var goat = bootstrap.View.Goats.FirstOrDefault(g => g.Item2 != null && g.Item2.activeInHierarchy);
            var goatPosition = goat.Item2 != null ? goat.Item2.transform.position : Vector3.zero;
            yield return Shot("1-before");
            yield return Wait(2f);
            // The distance walked in the two seconds before entry is only logged, as context for
            // the stillness check made in Photo Mode.
            var goatWalked = goat.Item2 != null ? Vector3.Distance(goatPosition, goat.Item2.transform.position) : 0f;

            // The photo card, closed with Got it.
            Check(hud.OpenToolCard("photo"), device + ": Aunty's photo card opens");
            // OpenToolCard's result is recorded above; the card itself then gets up to three
            // seconds to appear.
            yield return WaitFor(() => hud.ToolCardForTest != null, 3f);
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("0-card");
            yield return Press(Key.Enter);
            yield return WaitFor(() => hud.ToolCardForTest == null, 3f);
            Check(hud.ToolCardForTest == null, device + ": the photo card closes with Got it");

            // Frame a cell of the site, facing down its slope.
            var cells = bootstrap.Site?.cells;
            if (cells != null && cells.Count > 0)
            {
                // Prefers the photo-suitable cell nearest the origin, using squared distance,
                // which orders cells the same way as true distance. If no cell qualifies, the
                // first cell by PhotoCellOrder is used.
                // The photo checks' cell rules: flat and open, else the best slope-and-distance score.
                var rules = new PhotoChecks { orbit = orbit };
                var cell = cells.Where(rules.FlatOpenCell).OrderBy(c => c.x * c.x + c.z * c.z).FirstOrDefault()
                    ?? cells.OrderBy(rules.SiteScore).First();
                var ground = orbit.GroundY(cell.x, cell.z);
                // Each slope is a central difference of ground heights four units either side of
                // the cell. For example, heights of 1 at x+4 and 3 at x-4 give slopeX = -2.
                var slopeX = orbit.GroundY(cell.x + 4f, cell.z) - orbit.GroundY(cell.x - 4f, cell.z);
                var slopeZ = orbit.GroundY(cell.x, cell.z + 4f) - orbit.GroundY(cell.x, cell.z - 4f);
                // Atan2 turns the two height differences into a yaw. When the squared slope is
                // 0.0001 or less, the ground counts as flat and the current yaw is kept.
                var yaw = slopeX * slopeX + slopeZ * slopeZ > 0.0001f ? Mathf.Atan2(slopeX, slopeZ) : orbit.Yaw;
                orbit.Frame(SiteFrame.ToUnity(cell.x, ground, cell.z), 27f, 0.36f, yaw);
                // Six frames let the camera settle on the framed cell before the baseline readings
                // are taken.
                yield return Frames(6);
            }

            // The baseline is taken after framing and before entry. Later checks compare Photo
            // Mode against this live scene.
            timeScaleBefore = Time.timeScale;
            fovBefore = lens.fieldOfView;
            var orbitBefore = orbit.transform.position;
            // The play view's grid from before entry is passed to the first exit, which checks
            // against it.
            var gridBefore = PlayViewGrid(lens);

            // The photo lens zoomed to a field of view, then a moment to settle.
            IEnumerator ZoomTo(float fov)
            {
                orbit.PhotoLens = fov;
                yield return Wait(0.5f);
            }

            // The Photo Mode box's own checks (layout, grid, Save to, the strip), run by the
            // photo checks on this run's state; the film's frame count carries over.
            IEnumerator PhotoPanelStep()
            {
                var checks = new PhotoChecks { test = this, touch = touch, hud = hud, root = root, device = device, scratch = scratch,
                    orbit = orbit, lens = lens, filming = filming, filmTimes = filmTimes, filmFrame = filmFrame, filmStart = filmStart, step = step };
                yield return checks.CheckPhotoBox();
                filmFrame = checks.filmFrame;
            }

            // Leaves Photo Mode by a tap on Exit, a click on it or Esc, checks the interface is
            // back and, when asked, that the view shows the scene it showed before entry.
            IEnumerator ExitPhotoMode(string how, string shot, bool checkGrid, float[] before)
            {
                step = shot;
                var exit = root.Q("photo-exit");
                if (how == "Esc") yield return Press(Key.Escape);
                else if (touch) yield return TapInterface(exit, device + ": " + how, true);
                else yield return ClickInterface(exit);
                yield return WaitFor(() => !PhotoMode.Active && !orbit.PhotoExitGliding, 5f);
                Check(!PhotoMode.Active, $"{device}: {how} leaves Photo Mode");
                Check(Time.timeScale == timeScaleBefore, $"{device}: scaled time runs again after {how} ({Time.timeScale}, was {timeScaleBefore})");
                yield return Shot(shot);
                if (checkGrid && before != null)
                {
                    float alike = Correlation(before, PlayViewGrid(lens));
                    Check(alike > 0.9f, $"{device}: after {how} the view shows the scene from before Photo Mode (likeness {alike:0.00})");
                }
            }
            skyLighting = bootstrap.Lighting;
            // True only when the lighting has seasons and they are live. A null lighting or null
            // seasons gives false.
            calendarLiveBefore = skyLighting?.Seasons is { Live: true };
            var skyDayBefore = skyLighting?.Seasons?.SkyDay ?? 0;
            var hourBefore = skyLighting != null ? skyLighting.ShownHour : FootstepsWalkSeconds;
            var elevationBefore = skyLighting != null ? skyLighting.SunElevation : 0f;
            sunLonBefore = SiteLighting.SunLongitudeDegrees;
            // On touch screens the camera is a tab beside the Decorations tab; the desktop
            // presses 'P' and checks the button it stands for.
            VisualElement cameraTab = null;
            if (touch)
            {
                cameraTab = root.Q("frame-photo");
                var decorationsTab = root.Q("frame-decorations");
                // The tab must be displayed as flex and laid out with a nonzero width, not merely
                // present in the tree.
                Check(cameraTab != null && cameraTab.resolvedStyle.display == DisplayStyle.Flex
                    && cameraTab.worldBound.width > 0f,
                    $"{device}: the camera tab is shown ({cameraTab?.worldBound})");
                if (cameraTab != null && decorationsTab != null && decorationsTab.resolvedStyle.display == DisplayStyle.Flex)
                {
                    var camera = cameraTab.worldBound;
                    var decorations = decorationsTab.worldBound;
                    Debug.Log($"SelfTest: {device}: camera tab {camera}, Decorations tab {decorations}");
                    // The camera tab's left edge must lie between the Decorations tab's middle and
                    // four pixels past its right edge. The two centres may differ vertically by at
                    // most half the Decorations height. For example, a Decorations tab spanning x
                    // 100 to 180 allows a camera left edge from 140 to 184.
                    Check(camera.xMin >= decorations.xMin + decorations.width * 0.5f
                        && camera.xMin <= decorations.xMax + 4f
                        && Mathf.Abs(camera.center.y - decorations.center.y) <= decorations.height * 0.5f,
                        $"{device}: the camera tab sits right of the Decorations tab, on its row (camera {camera}, Decorations {decorations})");
                    Check(camera.xMax <= root.worldBound.xMax,
                        $"{device}: the camera tab is inside the screen ({camera.xMax:0.#} of {root.worldBound.xMax:0.#})");
                }
                yield return TapInterface(cameraTab, device + ": the camera tab", true);
            }
            else
            {
                var photoButton = root.Q("photo-button");
                Check(photoButton != null && photoButton.resolvedStyle.display == DisplayStyle.Flex,
                    $"{device}: the Photo button is in the tray");
                // The Photo button shares the compass dial's box and sits under the dial; when
                // the dial is hidden only the shared box is checked.
                var dial = root.Q(className: "compass-dial");
                if (photoButton != null && dial != null)
                {
                    var button = photoButton.worldBound;
                    var dialBox = dial.worldBound;
                    var dialShown = dial.resolvedStyle.display == DisplayStyle.Flex && dialBox.height > 0f;
                    Debug.Log($"SelfTest: {device}: Photo button {button}, compass dial {dialBox}{(dialShown ? "" : " (hidden: the narrow tray)")}");
                    // Both elements must share a parent. When the dial is shown, the button's top
                    // may sit at most one pixel above the dial's bottom, and its centre x must
                    // fall inside the dial's span. A hidden dial leaves only the shared parent and
                    // a nonzero height to check.
                    Check(photoButton.parent == dial.parent && button.height > 0f
                        && (!dialShown || (button.yMin >= dialBox.yMax - 1f
                            && button.center.x > dialBox.xMin && button.center.x < dialBox.xMax)),
                        $"{device}: the Photo button is the compass box's lower half, under the dial (button {button}, dial {dialBox})");
                }
                yield return Press(Key.P);
            }
            // Entry is awaited for up to three seconds. On failure the test ends, since every
            // later step needs the mode.
            yield return WaitFor(() => PhotoMode.Active, 3f);
            Check(PhotoMode.Active, $"{device}: Photo Mode is on after {(touch ? "a tap on the camera tab" : "P")}");
            if (!PhotoMode.Active)
            {
                End();
                yield break;
            }
            yield return Shot("2-entered");
            yield return Wait(0.45f);
            yield return Shot("2a-words");
            // timeScale is compared exactly with zero, so a mode that only slows time fails.
            Check(Time.timeScale == 0f, $"{device}: scaled time stops in Photo Mode (Time.timeScale {Time.timeScale})");
            // The hour and sun height Photo Mode entered under, and the goat's spot.
            var entryHour = skyLighting != null ? skyLighting.ShownHour : hourBefore;
            var entryElevation = skyLighting != null ? skyLighting.SunElevation : elevationBefore;
            var goatEntered = goat.Item2 != null ? goat.Item2.transform.position : Vector3.zero;
            // The wait lasts 2.6 s, so a running clock or a walking goat would show a measurable
            // change.
            yield return Wait(Mathf.Max(2f, 2.6f));
            if (skyLighting != null)
            {
                var shownHour = skyLighting.ShownHour;
                var shownElevation = skyLighting.SunElevation;
                var shownLon = SiteLighting.SunLongitudeDegrees;
                // Hours become degrees at 15 per hour, so DeltaAngle handles the wrap at midnight.
                // For example, 23.9 h and 0.1 h are 358.5 and 1.5 degrees, 3 degrees apart, which
                // gives 0.2 h rather than 23.8 h.
                var hourMove = Mathf.Abs(Mathf.DeltaAngle(entryHour * 15f, hourBefore * 15f)) / 15f;
                // heldMove compares the reading after the wait with the reading at entry. hourMove
                // compares entry with the live hour before it.
                var heldMove = Mathf.Abs(Mathf.DeltaAngle(shownHour * 15f, entryHour * 15f)) / 15f;
                var elevationMove = Mathf.Abs(shownElevation - entryElevation);
                var lonMove = Mathf.Abs(Mathf.DeltaAngle(shownLon, sunLonBefore));
                Debug.Log($"SelfTest: {device}: Photo Mode sky hold: before {hourBefore:0.000}h {elevationBefore:0.1}deg lon {sunLonBefore:0.2} -> entered {entryHour:0.000}h {entryElevation:0.1}deg -> frozen {shownHour:0.000}h {shownElevation:0.1}deg lon {shownLon:0.2} live {skyLighting.Seasons?.Live}");
                Check(!bootstrap.View.ShowingWorld, $"{device}: WorldView.ShowingWorld stays false while Photo Mode holds snapshots");
                // A valid climate requires the calendar to have been live before entry. The
                // calendar checks below run only when it was live.
                if (SiteData.Climate.Valid(bootstrap.Site?.climate))
                {
                    Check(calendarLiveBefore, $"{device}: calendar is live before entering Photo Mode (skyDay {skyDayBefore})");
                }
                if (calendarLiveBefore)
                {
                    Check(skyLighting.Seasons is { Live: true }, $"{device}: calendar stays live in Photo Mode (held world not emptied)");
                    Check(skyLighting.Seasons?.SkyDay == skyDayBefore, $"{device}: sky day stays steady in Photo Mode ({skyLighting.Seasons?.SkyDay}, was {skyDayBefore})");
                    // The sun longitude must move by less than DecorFarMostInOneBin degrees,
                    // wrapped through DeltaAngle.
                    Check(lonMove < DecorFarMostInOneBin, $"{device}: sky date does not reset in Photo Mode (sun lon {shownLon:0.2} deg vs {sunLonBefore:0.2} deg)");
                }
                // Entry may shift the hour by under 0.15 h. Once the mode is frozen, the hour may
                // move under 0.01 h and the sun under half a degree.
                Check(hourMove < 0.15f, $"{device}: entering Photo Mode keeps the live hour ({hourBefore:0.000} -> {entryHour:0.000})");
                Check(heldMove < 0.01f, $"{device}: frozen Photo Mode hour holds steady ({entryHour:0.000} -> {shownHour:0.000})");
                Check(elevationMove < 0.5f, $"{device}: frozen Photo Mode sun elevation holds steady ({entryElevation:0.1} -> {shownElevation:0.1} deg)");
            }
            if (goat.Item2 != null)
            {
                var moved = Vector3.Distance(goatEntered, goat.Item2.transform.position);
                Debug.Log($"SelfTest: {device}: goat {goat.Item1} walked {goatWalked:0.00} m in the 2 s before the press, and {moved:0.000} m in Photo Mode");
                // The goat may move less than 2 cm between entry and the end of the wait.
                Check(moved < 0.02f, $"{device}: the goat holds still in Photo Mode ({moved:0.000} m; it walked {goatWalked:0.00} m before)");
            }
            else
            {
                Debug.Log($"SelfTest: {device}: no goat shown, so the hold is not checked on one");
            }
            // Every displayed top-level child except photo-mode must have opacity below 0.05.
            // Hidden children are skipped, and an empty set passes.
            Check(root.Children().Where(child => child.name != "photo-mode"
                    && child.resolvedStyle.display == DisplayStyle.Flex)
                .All(child => child.resolvedStyle.opacity < 0.05f),
                $"{device}: the interface faded out in Photo Mode on real time");
            var takePhoto = root.Q("photo-take");
            Check(takePhoto != null && takePhoto.resolvedStyle.display == DisplayStyle.Flex
                && takePhoto.worldBound.width > 0f, $"{device}: Take Photo is shown");

            yield return PhotoPanelStep();
            yield return ZoomTo(fovBefore > 35f ? SkyDayTurnSeconds : 55f);

            // On touch, a slide up the left edge band raises the eye.
            if (touch)
            {
                // A band of zero size fails the Check, and the drag is then skipped.
                var band = orbit.Touches.LeftEdgeBand;
                Check(band.width > 0f && band.height > 0f, $"{device}: the left edge band is active in Photo Mode ({band})");
                if (band.width > 0f)
                {
                    step = "band";
                    var eyeBefore = orbit.transform.position.y;
                    var bandX = band.center.x;
                    // The one-finger drag starts FootstepsWalkSeconds above the band's yMin and
                    // travels CloseLookDown band heights along y, in 14 steps.
                    yield return Drag(41, new Vector2(bandX, band.yMin + FootstepsWalkSeconds),
                        new Vector2(bandX, band.yMin + FootstepsWalkSeconds + band.height * CloseLookDown), 14);
                    yield return Wait(1f);
                    var eyeAfter = orbit.transform.position.y;
                    // The eye must rise by more than 0.2 m, and Photo Mode must still be on after
                    // the gesture.
                    Check(eyeAfter > eyeBefore + 0.2f, $"{device}: a slide up the left edge band raises the eye in Photo Mode ({eyeBefore:0.00} -> {eyeAfter:0.00} m)");
                    Check(PhotoMode.Active, $"{device}: Photo Mode stays on through the band's slide");
                }
            }

            // Collapse the Options panel before the camera moves.
            if (!hud.PhotoBoxMinimizedForTest
                && root.Q("photo-options") is { } optionsTab)
            {
                // Options is collapsed by a tap or a click on its tab, then three frames pass
                // before the camera step.
                if (touch)
                {
                    yield return TapInterface(optionsTab, device + ": collapse Options before camera move");
                }
                else
                {
                    yield return ClickInterface(optionsTab);
                }
                yield return Frames(3);
            }
            // PhotoCameraDown gets step's setter as a callback so it can name its own phases, and
            // gets Wait so it waits the same way this test does.
            yield return PhotoCameraDown(orbit, hud, scratch, device, touch,
                note => step = note, Wait);
            yield return Shot("5-low");

            // The take photo button: tapped on touch, clicked on the desktop.
            if (touch)
            {
                yield return TapInterface(takePhoto, device + ": Take Photo");
            }
            else
            {
                yield return ClickInterface(takePhoto);
            }
            step = "shot";
            // The save is polled for up to 20 s of real time. A null LastPhotoSave at the end is
            // reported as "no answer in 20 s".
            var shotDeadline = Time.realtimeSinceStartup + 20f;
            while (hud.LastPhotoSave == null && Time.realtimeSinceStartup < shotDeadline)
            {
                yield return Wait(0f);
            }
            var save = hud.LastPhotoSave;
            Check(save != null && save.Outcome == PhotoSaveOutcome.Saved,
                $"{device}: the photo is saved ({save?.Outcome.ToString() ?? "no answer in 20 s"}{(save?.Reason != null ? ": " + save.Reason : "")})");
            if (skyLighting != null)
            {
                // Take Photo keeps the frozen hour, the date and the frozen sun.
                var tookHour = skyLighting.ShownHour;
                var tookElevation = skyLighting.SunElevation;
                var tookLon = SiteLighting.SunLongitudeDegrees;
                if (calendarLiveBefore)
                {
                    Check(skyLighting.Seasons is { Live: true }, $"{device}: calendar stays live across Take Photo");
                    Check(Mathf.Abs(Mathf.DeltaAngle(tookLon, sunLonBefore)) < DecorFarMostInOneBin,
                        $"{device}: sky date stays pinned across Take Photo (lon {tookLon:0.2} vs {sunLonBefore:0.2})");
                }
                // The hour after the shot is compared with the entry hour using the same
                // 15-degrees-per-hour wrap as before.
                Check(Mathf.Abs(Mathf.DeltaAngle(tookHour * 15f, entryHour * 15f)) / 15f < 0.01f,
                    $"{device}: Take Photo keeps frozen hour ({entryHour:0.000} -> {tookHour:0.000})");
                Check(Mathf.Abs(tookElevation - entryElevation) < 0.5f,
                    $"{device}: Take Photo keeps frozen sun elevation ({entryElevation:0.1} -> {tookElevation:0.1} deg)");
            }
            yield return Shot("3-saved");
            // The result of StartsWith is compared with true, so a null toast fails instead of
            // throwing.
            Check(hud.PhotoToastForTest?.StartsWith("Saved to") == true, $"{device}: the line says where it went (\"{hud.PhotoToastForTest}\")");
            if (!touch && save != null && save.Outcome == PhotoSaveOutcome.Saved)
            {
                // On the desktop, the toast must end with the scratch folder's own name and must
                // not mention .jpg, so it names a folder rather than a file.
                Check(hud.PhotoToastForTest.EndsWith(Path.GetFileName(scratch))
                    && !hud.PhotoToastForTest.Contains(".jpg"),
                    $"{device}: the line names the folder, down to the run's own, and no file (\"{hud.PhotoToastForTest}\")");
            }
            // The toast never lands on Photo Mode's box.
            if (root.Q("photo-toast") is { } toastPill && root.Q("photo-box") is { } box
                && ShownToPlayer(toastPill))
            {
                // This runs only while ShownToPlayer reports the toast as visible.
                Check(!toastPill.worldBound.Overlaps(box.worldBound),
                    $"{device}: the save toast does not overlap the Photo Mode box (toast {toastPill.worldBound}, box {box.worldBound})");
            }
            if (save != null && save.Outcome == PhotoSaveOutcome.Saved)
            {
                // The path must start with scratch and the file must exist, which shows the save
                // used the folder set through PhotoMode.RunPlace.
                Check(save.Where != null && save.Where.StartsWith(scratch) && File.Exists(save.Where),
                    $"{device}: the file is in the scratch place ({save.Where})");
                Check(!save.FellBack, $"{device}: the chosen folder was used, not Downloads");
                if (save.Where != null && File.Exists(save.Where))
                {
                    yield return CheckPhoto(save.Where, lens, device);
                }
            }
            yield return Wait(3f);

            Check(PhotoMode.Active, $"{device}: Photo Mode stays on after the shot");

            if (!touch)
            {
                // Space after a click on Take Photo takes no photo; Enter does.
                var before = Directory.GetFiles(scratch, "*", SearchOption.AllDirectories).Length;
                // Space is held for three frames by queuing a state with it down, then released by
                // queuing an empty state.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.Space));
                yield return Frames(3);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState());
                yield return Wait(HighlightPeriod);
                var after = Directory.GetFiles(scratch, "*", SearchOption.AllDirectories).Length;
                Check(after == before, $"{device}: Space after a click on Take Photo takes no photo ({before} file(s) before, {after} after)");
                step = "enter-shot";
                yield return Press(Key.Enter);
                var enterDeadline = Time.realtimeSinceStartup + 20f;
                // Polls until the file count rises above the count taken after Space, for up to 20
                // s. Exactly one new file must appear.
                while (Directory.GetFiles(scratch, "*", SearchOption.AllDirectories).Length <= after && Time.realtimeSinceStartup < enterDeadline)
                {
                    yield return Wait(0f);
                }
                var stored = Directory.GetFiles(scratch, "*", SearchOption.AllDirectories).Length;
                Check(stored == after + 1, $"{device}: Enter takes a photo ({after} -> {stored} file(s))");
            }

            // Zoom out: a drag on touch, a right drag and the wheel on the desktop.
            step = "zoom-out";
            var heightBefore = orbit.HeightAboveGround;
            var middle = PhotoMiddle(touch);
            // Up to four zoom drags run, stopping early once the third item of PhotoPoseForTest
            // reaches 0.9.
            for (var zoom = 0; zoom < 4 && orbit.PhotoPoseForTest.Item3 < 0.9f; zoom++)
            {
                if (touch)
                {
                    // Touch uses a 180-unit vertical one-finger drag. The desktop uses a 110-unit
                    // vertical right-button drag in the opposite direction.
                    yield return Drag(1, middle - new Vector2(0f, 90f), middle + new Vector2(0f, 90f), 12);
                }
                else
                {
                    yield return Drag(middle + new Vector2(0f, 55f), middle - new Vector2(0f, 55f), MouseButton.Right);
                }
            }
            if (touch)
            {
                for (var swap = 0; swap < 5; swap++)
                {
                    // Five two-finger gestures around the middle follow, with x offsets of 110 and
                    // 35, each over ten steps.
                    yield return TwoFingers(middle, new Vector2(110f, 0f), new Vector2(35f, 0f), 0f, 10);
                }
            }
            else
            {
                // The pointer is moved to the middle first so the wheel acts there.
                yield return MoveMouse(middle);
                yield return Wheel(middle, -1f, 40);
            }
            yield return Wait(0.6f);
            Debug.Log($"SelfTest: {device}: zoomed out from {heightBefore:0.00} m to {orbit.HeightAboveGround:0.00} m above the ground");
            // The camera must end more than 2 m higher above the ground than before the zoom.
            Check(orbit.HeightAboveGround > heightBefore + 2f,
                $"{device}: zooming out raises the camera ({heightBefore:0.00} -> {orbit.HeightAboveGround:0.00} m)");

            // The time-lapse step needs the Options panel open again.
            if (hud.PhotoBoxMinimizedForTest
                && root.Q("photo-options") is { } reopenTab)
            {
                if (touch)
                {
                    yield return TapInterface(reopenTab, device + ": reopen Options for time-lapse");
                }
                else
                {
                    yield return ClickInterface(reopenTab);
                }
                yield return Frames(3);
            }
            // timelapseCell is cleared, so it is non-null afterwards only if TimelapseStep set it.
            // The record checks below run only in that case.
            timelapseCell = null;
            yield return TimelapseStep(hud, root, touch, filming, device, note => step = note);

            yield return ExitPhotoMode(touch ? "a tap on Exit" : "Esc", "4-left", true, gridBefore);
            // The first exit is checked against the pre-entry grid. The camera must end within 0.2
            // m of where it stood before Photo Mode.
            var drift = Vector3.Distance(orbitBefore, orbit.transform.position);
            Check(!orbit.PhotoCamera && !orbit.PhotoExitGliding && drift < 0.2f,
                $"{device}: the view glided back where Photo Mode began ({drift:0.00} m from it)");

            // And Photo Mode again, left the other way.
            if (touch)
            {
                // cameraTab was found on the first entry and is reused for the second.
                yield return TapInterface(cameraTab, device + ": the camera tab again", true);
            }
            else
            {
                yield return Press(Key.P);
            }
            yield return WaitFor(() => PhotoMode.Active, 3f);
            Check(PhotoMode.Active, $"{device}: Photo Mode is on again");
            if (PhotoMode.Active)
            {
                yield return Wait(1f);
                yield return ZoomTo(fovBefore > 35f ? OfflineStartSeconds : 20f);
                // The second exit uses the other route, Esc on touch or a click on Esc on the
                // desktop, and checks no grid.
                yield return ExitPhotoMode(touch ? "Esc" : "a click on Esc", "5-left-again", false, null);
            }
            if (goat.Item2 != null)
            {
                // The goat's movement after leaving the mode is only logged, not checked.
                var goatAfter = goat.Item2.transform.position;
                yield return Wait(2f);
                Debug.Log($"SelfTest: {device}: goat {goat.Item1} moved {Vector3.Distance(goatAfter, goat.Item2.transform.position):0.00} m in the 2 s after Photo Mode");
            }
            if (timelapseCell != null)
            {
                step = "timelapse-record";
                // The world's record for the camera cell is polled for up to 10 s. Its pitch, fov
                // and hour must be JSON integers.
                yield return WaitFor(() => TimelapseRecord(timelapseCell) != null, 10f);
                var record = TimelapseRecord(timelapseCell);
                Check(record != null && record["pitch"]?.Type == JTokenType.Integer
                    && record["fov"]?.Type == JTokenType.Integer && record["hour"]?.Type == JTokenType.Integer,
                    $"{device}: the world has the time-lapse camera with its pitch, fov and hour ({record?.ToString(Newtonsoft.Json.Formatting.None) ?? "none in 10 s"})");
                // A missing or non-integer fov becomes -1, so the 25 to 80 range check fails.
                var storedFov = record?["fov"]?.Type == JTokenType.Integer ? (int)record["fov"] : -1;
                Check(storedFov >= 25 && storedFov <= 80, $"{device}: the camera keeps the view's lens when nobody zooms (fov {storedFov})");
                Check(record?["hour"]?.Type == JTokenType.Integer && (int)record["hour"] == 17, $"{device}: the camera keeps the hour chosen ({record?["hour"]})");
                if (record != null && record["n"]?.Type == JTokenType.Integer
                    && bootstrap.Timelapse != null)
                {
                    // n is read as a long and used as the camera number when looking up its film.
                    var cameraN = (long)record["n"];
                    var cameraHour = (int)record["hour"];
                    var siteId = bootstrap.Site?.siteId ?? "site";
                    var client = bootstrap.Session?.Client;
                    // With a client, storage is keyed by server key, world namespace and site
                    // through ClientStreamIds.KeyFor. Without one, the site id alone is the key,
                    // and a missing site id falls back to "site".
                    var worldKey = client != null
                        ? ClientStreamIds.KeyFor(client.ServerKey, client.WorldNamespace, siteId) : siteId;
                    step = "timelapse-first-frame";
                    // ReadActiveFilm is called on each poll and again afterwards, so each check
                    // sees the latest stored state.
                    yield return WaitFor(() => TimelapseStore.ReadActiveFilm(worldKey, siteId, timelapseCell, cameraN, null)?.frames.Count >= 1, 15f);
                    var film = TimelapseStore.ReadActiveFilm(worldKey, siteId, timelapseCell, cameraN, null);
                    Check(film != null && film.frames.Count >= 1,
                        $"{device}: Confirm took and stored the first time-lapse picture ({film?.frames.Count ?? 0} frames, err={bootstrap.Timelapse.LastError ?? "none"})");
                    if (film != null && film.frames.Count >= 1)
                    {
                        var first = film.frames[0];
                        // The first stored frame must be flagged isFirst and named 000001.jpg.
                        Check(first.isFirst && first.file == "000001.jpg",
                            $"{device}: first stored frame is marked isFirst as 000001.jpg ({first.file}, isFirst={first.isFirst})");
                        var firstPath = TimelapseStore.FramePath(worldKey, siteId, film.filmId, first.file, timelapseFolder);
                        // Desktop runs pass a capture file name and touch runs pass null.
                        CheckTimelapseFrame(firstPath, device, "first",
                            touch ? null : "timelapse-first.jpg");
                        step = "timelapse-film-1";
                        // encodedFrames is polled for up to 20 s, and LooksLikeMp4 then checks the
                        // file at filmPath.
                        yield return WaitFor(() => TimelapseStore.ReadActiveFilm(worldKey, siteId, timelapseCell, cameraN, null)?.encodedFrames >= 1, 20f);
                        var encoded = TimelapseStore.ReadActiveFilm(worldKey, siteId, timelapseCell, cameraN, null);
                        Check(encoded != null && encoded.encodedFrames >= 1 && TimelapseFilm.LooksLikeMp4(encoded.filmPath),
                            $"{device}: growing 1 fps MP4 created after frame 1 (encoded={encoded?.encodedFrames ?? 0}, path={encoded?.filmPath ?? "none"}, err={TimelapseFilmBuilder.LastError ?? "none"})");
                        // The first film path is kept so it can be compared with the path after
                        // the second frame.
                        var firstFilmPath = encoded?.filmPath;

                        // The next scheduled frame: the sky clock moves on to the camera's hour
                        // (the one after it when a slot was already taken).
                        step = "timelapse-daily-frame";
                        var lighting = bootstrap.Lighting;
                        if (lighting != null)
                        {
                            // advanceTime and the hour are saved so they can be restored after the
                            // forced advance.
                            var advanceBefore = lighting.advanceTime;
                            var hourWas = lighting.hour;
                            var shotHour = cameraHour;
                            // If the film already records a slot, the interval drops to 1 hour and
                            // the shot moves to the next hour. For example, camera hour 23 becomes
                            // (23 + 1) % 24 = 0.
                            if (film.lastSlot.HasValue)
                            {
                                TimelapseCamera.RunIntervalHours = 1;
                                shotHour = (cameraHour + 1) % 24;
                            }
                            // The clock is set 0.01 h past the target hour and allowed to run.
                            lighting.SetHour(shotHour + 0.01f);
                            lighting.advanceTime = true;
                            var beforeCount = film.frames.Count;
                            yield return WaitFor(() => TimelapseStore.ReadActiveFilm(worldKey, siteId, timelapseCell, cameraN, null)?.frames.Count > beforeCount, 15f);
                            var daily = TimelapseStore.ReadActiveFilm(worldKey, siteId, timelapseCell, cameraN, null);
                            // Exactly one more frame must be stored, not flagged isFirst, with
                            // lastSlot now recorded on the film.
                            Check(daily != null && daily.frames.Count == beforeCount + 1,
                                $"{device}: scheduled shot at camera hour {shotHour}:00 stored frame #{beforeCount + 1} ({(daily != null ? daily.frames.Count : 0)} frames, err={bootstrap.Timelapse.LastError ?? "none"})");
                            if (daily != null && daily.frames.Count > beforeCount)
                            {
                                var frame = daily.frames[beforeCount];
                                Check(!frame.isFirst && daily.lastSlot.HasValue,
                                    $"{device}: scheduled frame records lastSlot ({daily.lastSlot})");
                                var dailyPath = TimelapseStore.FramePath(worldKey, siteId, daily.filmId, frame.file, timelapseFolder);
                                CheckTimelapseFrame(dailyPath, device, "daily", touch ? null : "timelapse-daily.jpg");
                                step = "timelapse-film-2";
                                yield return WaitFor(() => TimelapseStore.ReadActiveFilm(worldKey, siteId, timelapseCell, cameraN, null)?.encodedFrames >= beforeCount + 1, 20f);
                                var grown = TimelapseStore.ReadActiveFilm(worldKey, siteId, timelapseCell, cameraN, null);
                                // encodedFrames must equal the new frame count, so the film has
                                // grown by exactly that frame.
                                Check(grown != null && grown.encodedFrames == beforeCount + 1 && TimelapseFilm.LooksLikeMp4(grown.filmPath),
                                    $"{device}: growing 1 fps MP4 updated after frame 2 (encoded={(grown != null ? grown.encodedFrames : 0)}, path={grown?.filmPath ?? "none"}, err={TimelapseFilmBuilder.LastError ?? "none"})");
                                if (!string.IsNullOrEmpty(firstFilmPath))
                                {
                                    // The comparison is ordinal, so the path must match exactly.
                                    Check(string.Equals(grown?.filmPath, firstFilmPath, StringComparison.Ordinal),
                                        $"{device}: growing MP4 keeps the same file path ({grown?.filmPath} vs {firstFilmPath})");
                                }
                                if (!touch && CaptureDirectory != null
                                    && !string.IsNullOrEmpty(grown?.filmPath) && File.Exists(grown.filmPath))
                                {
                                    // Desktop runs with a capture folder copy the film out,
                                    // overwriting any earlier copy.
                                    Directory.CreateDirectory(CaptureDirectory);
                                    File.Copy(grown.filmPath, Path.Combine(CaptureDirectory, "timelapse-film.mp4"), true);
                                }
                                // After HighlightPeriod in the same hour, a fresh reading must
                                // still show beforeCount + 1 frames.
                                yield return new WaitForSecondsRealtime(HighlightPeriod);
                                var again = TimelapseStore.ReadActiveFilm(worldKey, siteId, timelapseCell, cameraN, null);
                                Check(again != null && again.frames.Count == beforeCount + 1,
                                    $"{device}: staying in the same hour takes no duplicate frame ({(again != null ? again.frames.Count : 0)})");
                            }
                            // The saved advance setting and hour are restored before the list step
                            // runs.
                            lighting.advanceTime = advanceBefore;
                            lighting.SetHour(hourWas);
                            yield return TimelapseListStep(hud, root, touch, filming, device, cameraN);
                        }
                    }
                }
            }

            // End is reached on every path that gets this far, including when no time-lapse cell
            // was recorded.
            End();
        }

        /// <summary>Puts back what the photo test set: the panels' scales, the time-lapse folders and
        /// interval, the run's photo place, and the film's log.</summary>
        void End()
        {
            foreach (var (panel, scale) in scalesBefore) if (panel != null) panel.scale = scale;
            TimelapseStore.FolderOverride = prevTimelapseFolder;
            TimelapseFilm.FolderOverride = prevTimelapseFilmFolder;
            TimelapseCamera.RunIntervalHours = prevTimelapseInterval;
            PhotoMode.RunPlace = null;
            filmTimes?.Dispose();
            filmTimes = null;
        }

        /// <summary>Lets the real seconds pass (time scale does not stretch them); 0 waits one frame.</summary>
        private IEnumerator Wait(float seconds)
        {
            if (seconds <= 0f) yield return null;
            else yield return new WaitForSecondsRealtime(seconds);
        }
    }
}
