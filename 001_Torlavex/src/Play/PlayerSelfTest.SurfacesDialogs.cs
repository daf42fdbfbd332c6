/*
 * Adds two coroutine checks to PlayerSelfTest. Both drive the game with mouse and keyboard states
 * queued to the Input System, wait whole frames, and report through Check or Inconclusive.
 * EyeLevelDesktopTest runs as one chain in which each stage inherits the camera pose left by the
 * stage before it: it wheels down to eye level, drags to turn, hovers and clicks a hex, walks and
 * sprints, walks into the tallest structure, and then wheels back out. FailureOverDialog opens a
 * dialog on the site, returns to the globe with a failure problem, checks the surfaces twice, and
 * saves a window each time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;

namespace Torlavex.Play
{
    /// <summary>
    /// Eye-level camera checks and the failure presentation over an open site dialog.
    /// </summary>
    public sealed partial class PlayerSelfTest
    {
        /// <summary>
        /// Starting above a cell, the wheel zooms the camera down to eye level.
        /// There a middle drag turns the view in place, the pointer hovers and
        /// selects a hex, the keys walk and sprint at the expected speeds, and
        /// the tallest structure's wall stops the walk. The wheel then zooms
        /// back out.
        /// </summary>
        private IEnumerator EyeLevelDesktopTest(Cell cell)
        {
            var camera = bootstrap.CameraController;
            var site = bootstrap.Controller;
            camera.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 4f, cell.z), 1080f, 0.36f, CloseLookDown);
            yield return Frames(5);
            var open = new List<Vector2>();
            // The check demands exactly one open point, but the test goes on with the first point
            // whenever at least one was found.
            yield return FindOpenWorld(open,
                (0.5f, 0.5f), (0.5f, 0.45f), (0.45f, 0.5f),
                (GrassStreakRows, 0.5f), (0.5f, GrassStreakRows), (CloseLookDown, 0.5f), (0.6f, 0.5f));
            Check(open.Count == 1, "found open world for the eye-level wheel test");
            if (open.Count == 0) yield break;
            var hover = open[0];
            // The track samples the camera through the wheel and for 2 more seconds, so the Smooth
            // and LowestClearance checks cover the whole descent.
            var zoomIn = new CameraTrack(camera);
            yield return Wheel(hover, 1f, 70, zoomIn);
            yield return TrackFor(zoomIn, 2f);
            Debug.Log($"SelfTest: eye level reached: {Pose(camera)}; {zoomIn}");
            Check(camera.Distance < 3.15f,
                $"the wheel zooms down to eye level ({Pose(camera)})");
            // The lower bound of 1.39 rather than 1.4 leaves a little slack below the stated 1.4
            // m.
            Check(camera.HeightAboveGround >= 1.39f && camera.HeightAboveGround <= 1.8f,
                $"at eye level the camera is 1.4–1.8 m above the ground ({camera.HeightAboveGround:0.00} m)");
            // Passes only for a pitch between 0.02 and 0.06 rad.
            Check(Mathf.Abs(camera.Pitch - 0.04f) < 0.02f,
                $"zooming in levels the view ({camera.Pitch:0.000} rad)");
            Check(zoomIn.Smooth && zoomIn.LowestClearance >= 1.39f, $"the zoom to eye level has no jumps and stays above the ground ({zoomIn})");
            Check(camera.GetComponent<Camera>().nearClipPlane < 0.1f,
                $"the near plane moves in at eye level ({camera.GetComponent<Camera>().nearClipPlane:0.000} m)");
            // The position and yaw taken here let the drag check show that yaw changed by more
            // than 0.2 rad while the camera moved less than 0.05 m.
            var atEye = camera.transform.position;
            var yawAtEye = camera.Yaw;
            InputSystem.QueueStateEvent(mouse, new MouseState { position = hover }.WithButton(MouseButton.Middle, true));
            yield return Frames(2);
            // Ten frames of 8 px steps move the held middle button 80 px to the right. The release
            // is then queued at that same 80 px offset, so it adds no extra motion.
            for (var i = 1; i <= 10; i++)
            {
                InputSystem.QueueStateEvent(mouse,
                    new MouseState { position = hover + new Vector2(8 * i, 0f) }.WithButton(MouseButton.Middle, true));
                yield return null;
            }
            InputSystem.QueueStateEvent(mouse, new MouseState { position = hover + new Vector2(80f, 0f) });
            yield return Frames(3);
            yield return MoveMouse(hover);
            Check(Mathf.Abs(camera.Yaw - yawAtEye) > 0.2f
               && Vector3.Distance(atEye, camera.transform.position) < 0.05f,
                $"at eye level a middle drag turns the view in place " +
                $"(yaw {yawAtEye:0.00} → {camera.Yaw:0.00}, moved {Vector3.Distance(atEye, camera.transform.position):0.000} m)");
            // Raising the pitch to 0.6 tilts the view down so the candidate points can fall on
            // ground below the horizon.
            camera.Pitch = 0.6f;
            var hoverOpen = new List<Vector2>();
            yield return FindOpenWorld(hoverOpen,
                (0.5f, 0.45f), (0.5f, 0.5f), (CloseLookDown, 0.45f), (0.6f, 0.45f), (0.5f, GrassStreakRows));
            if (hoverOpen.Count != 1)
            {
                Check(false, "found open world below the horizon for the eye-level hover");
            }
            else
            {
                yield return Frames(3);
                // The hovered hex is read before the click, so the selection check compares
                // against what was hovered beforehand.
                var hovered = site.HoveredCell;
                Check(hovered != null,
                    $"at eye level the pointer hovers a hex ({hovered?.index}; pointer at {hoverOpen[0]}, over interface {site.PointerOverInterface()}, " +
                    $"dragging {camera.Dragging}, hide hover {SiteController.HideHover}, ground {site.GroundPoint()}, mouse {mouse.position.ReadValue()}, focused {Application.isFocused}, pitch {camera.Pitch:0.00})");
                yield return Click(hoverOpen[0]);
                yield return Frames(3);
                Check(hovered != null && site.SelectedCell == hovered, $"at eye level a click selects the hovered hex ({site.SelectedCell?.index})");
            }
            // Restores the level eye-level pitch before the walking runs, which also check
            // clearance of at least 1.39 m.
            camera.Pitch = 0.04f;
            yield return MoveMouse(hover);
            // Each entry holds the keys to hold, the accepted speed range in m/s and a label. W
            // must land in 3.6–4.4 and Shift+W in 11–13.
            var speeds = new[] { (new[] { Key.W }, 3.6f, 4.4f, "W runs"),
                                 (new[] { Key.W, Key.LeftShift }, 11f, 13f, "Shift+W sprints") };
            for (var i = 0; i < speeds.Length; i++)
            {
                var (keys, lower, upper, label) = speeds[i];
                var speedTrack = new TargetTrack(camera);
                var walk = new CameraTrack(camera);
                var window = new CameraWindow(HighlightPeriod);
                // The keys stay down for the whole window. Queuing default(KeyboardState)
                // afterwards releases every key.
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
                yield return During(window, () =>
                {
                    speedTrack.Sample();
                    walk.Sample();
                });
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(2);
                // SteadySpeed returns the speed, the number of frames sampled and a travelled
                // value that the message reports in seconds.
                var (speed, samples, travelled) = speedTrack.SteadySpeed();
                var detail = $"at eye level {label} at {speed:0.0} m/s of camera time (expected {lower}–{upper}; {samples} frames, {travelled:0.00} s)";
                // A window flagged TooSlow turns the speed result into Inconclusive. The
                // smoothness check below runs either way.
                if (window.TooSlow) Inconclusive(detail, window.Why);
                else Check(speed >= lower && speed <= upper, detail);
                Check(walk.Smooth && walk.LowestClearance >= 1.39f, $"walking over the ground is smooth ({walk})");
            }
            var infrastructure = bootstrap.Site.infrastructure;
            // Picks the tallest structure with a footprint of at least 3 points. A null
            // infrastructure list, or no such structure, skips the wall walk.
            var building = infrastructure?.OrderByDescending(s => s.heightMeters)
                .FirstOrDefault(s => s.footprint?.Count >= 3);
            if (building != null)
            {
                var ring = building.footprint.Select(p => new Vector2(p.x, p.z)).ToArray();
                var center = new Vector2(building.center.x, building.center.z);
                // Despite its name, near is the distance from the center to the farthest footprint
                // vertex, so a start 6 m beyond it lies outside the footprint.
                var near = ring.Max(p => (p - center).magnitude);
                // The approach comes from the origin's side of the building, or from +x when the
                // center is within 1 m of the origin. Example: center (10, 0) with farthest vertex
                // 5 m away gives side (-1, 0), start (-1, 0), inward (1, 0) and yaw Atan2(-1, -0)
                // = -π/2.
                var side = center.sqrMagnitude > 1f ? -center.normalized : Vector2.right;
                var start = center + side * (near + 6f);
                var inward = (center - start).normalized;
                camera.Frame(SiteFrame.ToUnity(start.x, bootstrap.GroundY(start.x, start.y) + 4f, start.y),
                    3f, 0.04f, Mathf.Atan2(-inward.x, -inward.y));
                yield return Frames(3);
                var inside = false;
                var walk = new CameraTrack(camera);
                var window = new CameraWindow(4f);
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.W, Key.LeftShift));
                yield return During(window, () =>
                {
                    walk.Sample();
                    // Inside latches on the first sample that places the camera within the
                    // footprint ring and never resets.
                    if (!inside && SiteFrame.FromUnity(camera.transform.position) is var (sx, sz)
                        && Torlavex.CameraControl.EyeLevel.Inside(ring, new Vector2(sx, sz))) inside = true;
                });
                InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(2);
                var (x, z) = SiteFrame.FromUnity(camera.transform.position);
                var detail = $"walking into {building.id} ({building.kind}) stops at its wall (camera at {x:0.0}, {z:0.0}; {walk})";
                // Only a slow window in which the camera never got inside is inconclusive. Any
                // entry counts as a failure, even in a slow window.
                if (window.TooSlow && !inside) Inconclusive(detail, window.Why);
                else Check(!inside, detail);
            }
            var zoomOut = new CameraTrack(camera);
            yield return Wheel(hover, -1f, 70, zoomOut);
            yield return TrackFor(zoomOut, 2f);
            // Zooming out must end beyond LabelCalmLimit with a pitch of at least 0.279 rad, and
            // the travel must be smooth.
            Check(camera.Distance > LabelCalmLimit
                  && camera.Pitch >= 0.279f && zoomOut.Smooth,
                $"the wheel zooms back out from eye level ({Pose(camera)}; {zoomOut})");
            Check(Mathf.Approximately(camera.GetComponent<Camera>().nearClipPlane, 2f), "the near plane returns to 2 m");
        }

        /// <summary>
        /// Opens a dialog on the site, then returns to the globe with a failure
        /// problem. During the rise and on the planet the problem dialog must
        /// show and the site's dialog must be gone.
        /// </summary>
        private IEnumerator FailureOverDialog(string siteId, string siteName)
        {
            var director = bootstrap.Director;
            var hud = bootstrap.Interface;
            // Closing the filter menu first means the top dialog read after the press should come
            // from the press itself.
            if (hud.FilterMenuOpen) hud.CloseFilterMenu();
            yield return Frames(3);
            // Touch play presses the seed bank control, and desktop play presses the help control.
            var control = playTouch ? SeedBankControl() : HelpControl();
            var name = playTouch ? "Seed bank" : "Help";
            yield return SurfacePress(control, name);
            // If no dialog opens within 3 s, siteDialog stays null. The check below then fails,
            // but the test carries on.
            yield return WaitFor(() => hud.TopDialogForTest != null, 3f);
            var siteDialog = hud.TopDialogForTest;
            Check(siteDialog != null, $"{name} opens a dialog on the site");
            // The problem is shown straight after ReturnToGlobe, before planet mode begins, so it
            // is present for the whole rise.
            director.ReturnToGlobe();
            hud.ShowProblem("Surfaces check: the site closed",
                SiteProblemText.For(SiteProblem.Failure, siteName, siteId),
                "a failure made by the surfaces check (PlayerSelfTestSurfacesDialogs.cs)", null, null);
            // Waits up to 3 s for planet mode, then 20 frames more, before the first surface
            // check.
            yield return WaitFor(() => director.Current == Torlavex.Globe.GameDirector.Mode.Globe, 3f);
            yield return Frames(20);
            CheckSurfaceScopes("the rise after a failure", true);
            Check(hud.ProblemTitle != null && !Showing(siteDialog),
                $"during the rise after a failure the problem dialog shows ({hud.ProblemTitle ?? "none"}) and the site's {SurfaceName(siteDialog)} does not ({(Showing(siteDialog) ? "shows" : "gone")})");
            yield return SaveWindow("surfaces-rise-after-failure");
            yield return WaitFor(() => hud.ProblemTitle == null, SwayPopLimit);
            // A second check and saved window capture the state once the rise has settled on the
            // planet.
            yield return Frames(SwayMaskLayer);
            CheckSurfaceScopes("site → planet after a failure", true);
            Check(hud.ProblemTitle != null && !Showing(siteDialog),
                $"on the planet after a failure the problem dialog shows ({hud.ProblemTitle ?? "none"}) and the site's {SurfaceName(siteDialog)} does not ({(Showing(siteDialog) ? "shows" : "gone")})");
            yield return SaveWindow("surfaces-planet-after-failure");
            // Closes every dialog and page, then waits 6 frames, so later tests begin with none
            // open.
            hud.CloseDialogsForTest();
            hud.ClosePagesForTest();
            yield return Frames(6);
        }

        /// <summary>An element on a panel and displayed; a missing one is not showing.</summary>
        static bool Showing(UnityEngine.UIElements.VisualElement element) => element != null && element.panel != null && Displayed(element);
    }
}
