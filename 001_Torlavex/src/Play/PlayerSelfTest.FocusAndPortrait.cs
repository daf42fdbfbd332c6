/*
 * Runs self-test steps as coroutines that send synthetic mouse and touch input through the Input
 * System, read back game, camera and UI Toolkit state, and pass each outcome with a message to
 * Check, ending a run with Finish. The background-load path moves focus away by opening another
 * bundle by file URL, waits on load predicates with real-time deadlines, and measures frame rate
 * as frames counted over a real-time interval. BeforeStartupLoad runs before the first site loads
 * and sets static fields (the loading screen and when focus first left) that BackgroundLoadTest
 * reads later. OnApplicationFocus keeps a running count of focus gains, and SwitchAwayAndBack
 * compares against it. The portrait checks copy the portrait's render texture back to the CPU,
 * compare pixels, and rescale HUD panels to confirm the portrait stays inside the action box, then
 * restore the previous scales.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    // Drives the player through its features against real input.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The player kept behind another app from the start: the site loads hidden, runs
        /// throttled, and lets go of the cap once it is in front again. Ends the run itself.</summary>
        private IEnumerator HiddenTest()
        {
            Check(!Application.isBatchMode, "the hidden test needs a real window (gb.sh self-test with WINDOWED=1)");
            if (Application.isBatchMode) { Finish(); yield break; }
            Check(Application.runInBackground, "the player runs in the background");
            yield return LoadWhileAway("the hidden site's load", () => bootstrap.View?.World != null && LoadingStatus.Step == null);
            int frames = Time.frameCount;
            float started = Time.realtimeSinceStartup;
            yield return new WaitForSecondsRealtime(3f);
            float rate = (Time.frameCount - frames) / (Time.realtimeSinceStartup - started);
            Check(!Application.isFocused && FramePacing.Throttled && rate > 5f && rate < 26f,
                $"hidden, the game keeps running at a low rate ({rate:0.0} fps, throttled {FramePacing.Throttled}, focused {Application.isFocused})");
            MakeActive(AppPath);
            yield return WaitFor(() => Application.isFocused, 15f);
            yield return Frames(HudJobsStopAsksAbove);
            Check(Application.isFocused && !FramePacing.Throttled, $"shown again, the frame cap ends (throttled {FramePacing.Throttled})");
            Finish();
        }

        UnityEngine.Vector3 targetAtFocusGain;
        UnityEngine.Vector3 targetAtFocusLoss;
        static Torlavex.Play.LoadingScreen startupScreen;

        /// <summary>How many times the window has gained focus during the focus test.</summary>
        int focusGains;

        /// <summary>
        /// True when the player was launched with -focusTest; OnApplicationFocus does nothing
        /// without it.
        /// </summary>
        public static bool FocusTestRequested => LaunchArguments.Has("-focusTest");

        // "-touchLayout tablet" or "-touchLayout phone" drives the flower supply test through a synthetic
        // touchscreen made the current device, with the interface forced to the matching layout.
        private IEnumerator FlowerSupplyTest()
        {
            string touchLayout = LaunchArguments.Value("-touchLayout");
            // Any value other than "tablet" or "phone" leaves touch off, so the steps run with the
            // mouse.
            bool touch = touchLayout == "tablet" || touchLayout == "phone";
            if (touch)
            {
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
                // The forced layout follows the argument: "tablet" gives Tablet and "phone" gives
                // Phone.
                InterfaceLayout.Force(touchLayout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            }
            try
            {
                // The layout name is passed only when touch is on; otherwise the steps get null.
                yield return FlowerSupplySteps(touch ? touchLayout : null);
            }
            finally
            {
                // The finally clears the forced layout whether the steps end normally or throw.
                if (touch)
                {
                    InterfaceLayout.Force(null);
                }
            }
        }

        void OnApplicationFocus(bool focused)
        {
            // Focus events are ignored without the flag and until the camera controller exists, so
            // early focus changes during startup are not recorded.
            if (!FocusTestRequested || bootstrap?.CameraController == null)
            {
                return;
            }
            if (focused)
            {
                // focusGains only ever grows; SwitchAwayAndBack takes a snapshot of it and waits
                // for it to rise.
                focusGains++;
                // The camera target is stored separately for a gain and for a loss of focus.
                targetAtFocusGain = bootstrap.CameraController.Target;
            }
            else
            {
                targetAtFocusLoss = bootstrap.CameraController.Target;
            }
            Debug.Log($"SelfTest: focus {(focused ? "gained" : "lost")} at frame {Time.frameCount}, " +
                      $"{Time.realtimeSinceStartup:0.00} s, camera target {Round(bootstrap.CameraController.Target)}");
        }

        /// <summary>
        /// Formats each component to two decimals, e.g. (1.234, 0, -5.6) becomes "(1.23, 0.00,
        /// -5.60)".
        /// </summary>
        private static string Round(Vector3 v) => $"({v.x:0.00}, {v.y:0.00}, {v.z:0.00})";

        // ---------------------------------------------------------------------------- supply

        private (Cell cell, Vector2 window)? OpenEmptyHex()
        {
            // Walks the cells from EmptyPlantableCells(40, LevelColourPlantElevation) and returns
            // the first one whose ground point is in front of the camera, lies within
            // FixedCanvas.Height * SwayCalmLevel of the canvas centre, is really picked by CellAt
            // at that point, and is not covered by interface; returns null when no cell passes.
            Camera camera = bootstrap.CameraController.GetComponent<Camera>();
            var centre = new Vector2(FixedCanvas.Width * 0.5f, FixedCanvas.Height * 0.5f);
            foreach (Cell cell in EmptyPlantableCells(40, LevelColourPlantElevation))
            {
                Vector3 screen = camera.WorldToScreenPoint(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z));
                // Screen x and y are used directly as the canvas point; the depth is kept only for
                // the behind-camera test.
                var canvasPoint = new Vector2(screen.x, screen.y);
                // A screen z of zero or less means the point is behind the camera, where x and y
                // do not give a usable position.
                if (screen.z <= 0 || Vector2.Distance(canvasPoint, centre) > FixedCanvas.Height * SwayCalmLevel)
                {
                    continue;
                }

                // Only a point that actually selects this hex can plant it.
                if (bootstrap.Controller.CellAt(canvasPoint) != cell)
                {
                    continue;
                }

                // Interface hit testing works in window coordinates, so the canvas point is
                // converted first; the returned window point is what a click should use.
                Vector2 window = FixedCanvas.ToWindow(canvasPoint);
                if (bootstrap.Interface.InterfaceAt(window))
                {
                    continue;
                }
                return (cell, window);
            }
            return null;
        }

        private IEnumerator BackgroundLoadTest()
        {
            // Batch mode has no window that can lose focus, so this records a failure with a hint
            // and ends the run at once.
            Check(!Application.isBatchMode, "the background load test needs a real window (gb.sh self-test with WINDOWED=1)");
            if (Application.isBatchMode)
            {
                Finish();
                yield break;
            }
            // Without runInBackground the player would pause while unfocused, and nothing below
            // could make progress.
            Check(Application.runInBackground, "the player runs in the background");

            // Loading continues with another app in front, and the loader recorded focus leaving
            // while the first site was being loaded.
            yield return WaitFor(() => bootstrap.View?.World != null && LoadingStatus.Step == null, WatchSeconds);
            // startupFocusLostAt is set only while it is still negative, by the handler from
            // BeforeStartupLoad, so a value of zero or more that is earlier than now shows focus
            // left before loading finished; the player must also still be unfocused.
            Check(startupFocusLostAt >= 0 && startupFocusLostAt < Time.realtimeSinceStartup && !Application.isFocused
                  && bootstrap.View?.World != null,
                $"the startup load finishes in the background (focus left at {startupFocusLostAt:0.0} s, " +
                $"loaded at {Time.realtimeSinceStartup:0.0} s, focused {Application.isFocused})");

            // Unfocused, the player throttles to about 20 fps, and releases the throttle on focus.
            int frames = Time.frameCount;
            float started = Time.realtimeSinceStartup;
            yield return new WaitForSecondsRealtime(3f);
            // Frames counted over real time, e.g. 60 frames in 3.0 s gives 20 fps, which falls
            // inside the 5 to 26 fps range the check accepts.
            float rate = (Time.frameCount - frames) / (Time.realtimeSinceStartup - started);
            Check(!Application.isFocused && FramePacing.Throttled && rate > 5f && rate < 26f,
                $"unfocused after loading, the game keeps running at a low rate ({rate:0.0} fps, cap {20}, throttled {FramePacing.Throttled}, focused {Application.isFocused})");

            // Travel runs while the player is away: leave for the planet screen and enter
            // Pacific Flight in the background.
            GameDirector director = bootstrap.Director;
            // Without a director the travel part is skipped and the test goes straight to
            // refocusing.
            if (director != null)
            {
                director.ReturnToGlobe();
                float until = Time.realtimeSinceStartup + OfflineStartSeconds;
                // Waits until travel has stopped and the mode is Globe, or until
                // OfflineStartSeconds have passed; the check after the loop reports which of these
                // happened.
                while ((director.Traveling || director.Current != GameDirector.Mode.Globe)
                       && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }
                Check(director.Current == GameDirector.Mode.Globe,
                    $"returned to the planetary view in the background (mode {director.Current})");

                // LoadWhileAway moves focus away again before it waits for the site to be ready.
                director.Enter(bootstrap.siteId);
                yield return LoadWhileAway("the trip to Pacific Flight", () =>
                    director.Current == GameDirector.Mode.Site && !director.Traveling && !director.Cover.Active
                    && LoadingStatus.Step == null && bootstrap.View?.World != null);
            }

            // Coming back to the front also releases the throttle (uncapped again).
            MakeActive(AppPath);
            yield return WaitFor(() => Application.isFocused, 15f);
            // Waits HudJobsStopAsksAbove frames so frame pacing has seen the focus change before
            // the throttle is read.
            yield return Frames(HudJobsStopAsksAbove);
            Check(Application.isFocused && !FramePacing.Throttled,
                $"with focus back, the frame cap ends (throttled {FramePacing.Throttled})");
            Finish();
        }

        // Called before the first site loads: remembers the loading screen and, for the background load
        // test, records when focus first leaves and puts another app in front.
        public static void BeforeStartupLoad(LoadingScreen screen)
        {
            // The loading screen is stored on every run, with or without the background flag.
            startupScreen = screen;
            if (!LaunchArguments.Has("-backgroundLoadTest") || Application.isBatchMode)
            {
                return;
            }
            // Only the first loss is recorded, because the field is written only while it is still
            // negative.
            Application.focusChanged += focused =>
            {
                if (!focused && startupFocusLostAt < 0f)
                {
                    startupFocusLostAt = Time.realtimeSinceStartup;
                }
            };
            // Another app is put in front right away, so the first site loads behind it.
            MakeActive(FinderPath);
        }

        private IEnumerator LoadWhileAway(string what, Func<bool> loaded)
        {
            // Focus is sent away first, and up to 10 s are allowed for the player to notice.
            MakeActive(FinderPath);
            yield return WaitFor(() => !Application.isFocused, 10f);
            // The step is read now so the message shows how far loading had got when focus left.
            string step = LoadingStatus.Step;
            Check(!Application.isFocused, $"another app is active during {what} (loading step: {step ?? "none"})");

            float started = Time.realtimeSinceStartup;
            yield return WaitForLoad(loaded);
            // The predicate is evaluated again so the check reflects the current state, not only
            // that waiting ended.
            Check(loaded.Invoke() && !Application.isFocused,
                $"{what} finishes while the player is in the background " +
                $"({Time.realtimeSinceStartup - started:0.0} s, focused {Application.isFocused}, step {LoadingStatus.Step ?? "done"})");
        }

        private IEnumerator SwitchAwayAndBack(string when)
        {
            // Takes a snapshot of the count so that only gains after this point count.
            int gains = focusGains;
            MakeActive(FinderPath);
            // Stays away for ClickRiseRatio seconds of real time before coming back.
            yield return new WaitForSecondsRealtime(ClickRiseRatio);
            MakeActive(AppPath);
            yield return WaitFor(() => focusGains > gains, 15f);
            Check(focusGains > gains, $"focus left the window and came back {when}");
        }

        /// <summary>
        /// On a macOS player Application.dataPath is the bundle's Contents folder, so its parent is
        /// the app bundle itself.
        /// </summary>
        private static string AppPath => Path.GetDirectoryName(Application.dataPath);

        // Clicks a window-space point through the same path a player's pointer takes: the mouse moves
        // there and the left button goes down and up, so the interface sees real input.
        private IEnumerator FocusClick(Vector2 window, bool afterFocus = false)
        {
            // With afterFocus the hover is skipped and the press happens at the given point
            // directly.
            if (!afterFocus)
            {
                yield return Hover(window);
            }
            // The press carries the position as well, so the button and the position change
            // together; the frames between press and release keep them as separate states.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = window }.WithButton(MouseButton.Left, true));
            yield return Frames(2);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = window });
            yield return Frames(2);
        }

        // Moves the mouse without pressing (for checks that read where the cursor is or that a drag
        // continues over the same window point).
        private IEnumerator Hover(Vector2 window)
        {
            InputSystem.QueueStateEvent(mouse, new MouseState { position = window });
            yield return Frames(3);
        }

        // Drags with the right button `pixels` to the right from `from`: the button goes down, the
        // mouse moves while it is held and the button comes up, each a few frames apart so the steps
        // are not coalesced into one held position with no motion. `report` gets how far the camera
        // turned, wrapped the short way round.
        private IEnumerator Drag(Vector2 from, float pixels, Action<float> report)
        {
            SiteCameraController camera = bootstrap.CameraController;
            yield return Hover(from);
            // The yaw is read after the hover, so only the turn caused by the drag is measured.
            float start = camera.Yaw;
            InputSystem.QueueStateEvent(mouse, new MouseState { position = from }.WithButton(MouseButton.Right, true));
            yield return Frames(2);
            // The move is queued with the right button still held, so the camera sees a drag
            // rather than a jump.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = from + new Vector2(pixels, 0) }.WithButton(MouseButton.Right, true));
            yield return Frames(2);
            // Releasing at the end point leaves the mouse there; the extra frame lets the camera
            // settle before the yaw is read.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = from + new Vector2(pixels, 0) });
            yield return Frames(3);
            report(FocusTurn(start, camera.Yaw));
        }

        /// <summary>
        /// Converts to degrees, takes the shortest signed difference, then returns its size in
        /// radians; e.g. from 350° to 10° (6.11 to 0.17 rad) gives 20°, about 0.35 rad, not 340°.
        /// </summary>
        private static float FocusTurn(float from, float to) =>
            Mathf.Abs(Mathf.DeltaAngle(from * Mathf.Rad2Deg, to * Mathf.Rad2Deg)) * Mathf.Deg2Rad;

        // Opens the app bundle by file URL, which brings it in front of other apps. Stands in for the
        // user clicking the Dock icon.
        private static void MakeActive(string bundlePath)
        {
            // Uri turns an absolute path into a file URL, and AbsoluteUri escapes characters such
            // as spaces.
            string url = new Uri(bundlePath).AbsoluteUri;
            Debug.Log($"SelfTest: opening {url}");
            Application.OpenURL(url);
        }

        // The follower's portrait in the action box: shown while following, drawn from her own renderers.
        private IEnumerator FollowPortraitShows(GameObject animal)
        {
            Hud hud = bootstrap.Interface;
            // Polls each frame for up to 5 s of real time for the HUD to report the portrait as
            // shown.
            float deadline = Time.realtimeSinceStartup + 5f;
            while (!hud.FollowPortraitShown && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            RenderTexture portraitTexture = FollowPortrait.Texture;
            Check(hud.FollowPortraitShown && FollowPortrait.Rendering && portraitTexture != null && FollowPortrait.Subject == animal,
                $"following shows her portrait in the action box ({(portraitTexture != null ? $"{portraitTexture.width}×{portraitTexture.height} px" : "no texture")}" +
                $"{(hud.FollowPortraitWhyHidden != null ? "; hidden: " + hud.FollowPortraitWhyHidden : "")})");
            // The size limit is checked only when a texture exists; a missing texture already
            // fails the check above.
            Check(portraitTexture == null || (portraitTexture.width <= 384 && portraitTexture.height <= 384),
                $"the portrait texture is at most {384} px on a side");

            Renderer[] ownRenderers = animal.GetComponentsInChildren<Renderer>(true);
            // Outline copies are counted apart from her own renderers: the portrait's layer must
            // hold at least one own renderer and no copies.
            int onMask = ownRenderers.Count(r => !FollowOutline.IsCopy(r) && r.gameObject.layer == SwayMaskLayer);
            int outlineOnMask = ownRenderers.Count(r => FollowOutline.IsCopy(r) && r.gameObject.layer == SwayMaskLayer);
            Camera worldCamera = bootstrap.CameraController.GetComponent<Camera>();
            // 1 << SwayMaskLayer binds tighter than &, so this tests that the world camera's
            // culling mask includes the portrait's layer.
            Check(onMask > 0 && outlineOnMask == 0 && (worldCamera.cullingMask & 1 << SwayMaskLayer) != 0,
                $"the portrait draws her own renderers ({onMask} on its layer, {outlineOnMask} outline copies), " +
                "and the world camera still draws them");

            // She moves while she trots: two readings half a second apart differ across the shot.
            Color32[] before = ReadPortrait();
            yield return new WaitForSecondsRealtime(0.5f);
            Color32[] after = ReadPortrait();
            int changed = 0;
            // Readings of different sizes, or a missing reading, leave changed at 0.
            if (before != null && after != null && before.Length == after.Length)
            {
                for (int i = 0; i < before.Length; i++)
                {
                    // A pixel counts as changed when its channel differences sum to more than 24,
                    // e.g. (100,100,100) to (110,110,110) sums to 30.
                    if (Mathf.Abs(before[i].r - after[i].r) + Mathf.Abs(before[i].g - after[i].g) + Mathf.Abs(before[i].b - after[i].b) > 24)
                    {
                        changed++;
                    }
                }
            }
            // Her body fills part of the shot: between a fifth and nineteen twentieths of the pixels
            // are the background colour.
            int background = before == null ? 0 : before.Count(c =>
                Mathf.Abs(c.r - FollowPortrait.Background.r * 255f) + Mathf.Abs(c.g - FollowPortrait.Background.g * 255f)
                + Mathf.Abs(c.b - FollowPortrait.Background.b * 255f) < FootstepsWalkSeconds);
            // With no reading, pixels is 1, which keeps the percentages finite; background is then
            // 0, so the check fails.
            int pixels = before?.Length ?? 1;
            Check(background < pixels * 0.95f && background > pixels * 0.2f,
                $"the portrait shows her (she covers {100f - background * 100f / pixels:0} % of it)");
            string motionLine = $"the portrait moves as she trots ({changed * 100f / pixels:0.0} % of the pixels changed in 0.5 s)";
            // In batch players the motion figure is only logged, not checked.
            if (Application.isBatchMode)
            {
                Debug.Log($"SelfTest: {motionLine} (batch player: not checked)");
            }
            else
            {
                // More than half a percent of the pixels must change; the division is integer,
                // e.g. 256×256 gives 65536 / 200 = 327, so at least 328 pixels.
                Check(changed > pixels / 200, motionLine);
            }

            // The portrait draws into the same texture every frame (no texture churn).
            int made = FollowPortrait.TexturesMade;
            int frames = FollowPortrait.RenderedFrames;
            yield return Frames(30);
            // Over 30 frames at least 25 renders are required, and no new texture may be made.
            Check(FollowPortrait.TexturesMade == made && FollowPortrait.RenderedFrames >= frames + 25,
                $"the portrait renders each frame into the same texture ({FollowPortrait.RenderedFrames - frames} frames, {FollowPortrait.TexturesMade - made} new textures)");

            // What the render costs, printed for the perf budget (not a pass/fail number).
            RenderTexture portraitRenderTexture = FollowPortrait.Texture;
            Debug.Log($"SelfTest: follow portrait cost: CPU {FollowPortrait.CpuMs:0.000} ms per frame at " +
                      $"{(portraitRenderTexture != null ? $"{portraitRenderTexture.width}×{portraitRenderTexture.height}" : "no")} px.");

            // The portrait keeps fitting however the box is sized: the tray panel rescaled, and the
            // layout in a narrow window.
            float trayScale = hud.PanelScaleOf("tray");
            // Each tray scale is refreshed, given real time and then frames, and refreshed again,
            // before the fit is measured.
            foreach (float scale in new[] { 0.6f, 1f, 1.6f, 2.5f })
            {
                hud.SetPanelScale("tray", scale);
                hud.ForceRefresh();
                yield return new WaitForSecondsRealtime(0.4f);
                hud.ForceRefresh();
                yield return Frames(4);
                Check(PortraitFits(out string why),
                    $"the portrait fits the action box with the tray at {scale:0.0}× (shown {hud.ShownPanelScale("tray"):0.00}×; " +
                    $"{FollowPortrait.Texture?.width}×{FollowPortrait.Texture?.height} px){(why != null ? ": " + why : "")}");
            }
            // Restores the tray scale read before the loop.
            hud.SetPanelScale("tray", trayScale);

            float panelScale = hud.Panel.scale;
            // Scaling by Screen.width / 900 makes the panel as wide as 900 units, e.g. 2.0 on an
            // 1800 px screen; the check expects the compact dock class to appear.
            hud.Panel.scale = Screen.width / 900f;  // the narrow-window case
            hud.ForceRefresh();
            yield return new WaitForSecondsRealtime(0.4f);
            hud.ForceRefresh();
            yield return Frames(6);
            bool narrowFits = PortraitFits(out string whyNarrow, out string narrowSize);
            Check(hud.InterfaceRoot.Q(null, "dock-compact") != null && narrowFits,
                $"the portrait fits the narrow window's action box ({narrowSize})" + (whyNarrow != null ? ": " + whyNarrow : ""));
            yield return Snapshot("follow-02b-portrait-narrow");
            // The earlier panel scale is restored before the on-off part.
            hud.Panel.scale = panelScale;
            hud.ForceRefresh();
            yield return Frames(6);

            // Off: the portrait goes and its texture is released; on again shows it.
            int released = FollowPortrait.TexturesReleased;
            FollowPortrait.Enabled = false;
            yield return Frames(3);
            hud.ForceRefresh();
            yield return Frames(3);
            Check(!hud.FollowPortraitShown && FollowPortrait.Texture == null && FollowPortrait.TexturesReleased > released && !FollowPortrait.Rendering,
                "the portrait off (-followPortrait off) hides the portrait and releases its texture");
            FollowPortrait.Enabled = true;
            deadline = Time.realtimeSinceStartup + 5f;
            // Refreshes the HUD on every frame while waiting, for up to 5 s, for the portrait to
            // be shown again.
            while (!hud.FollowPortraitShown && Time.realtimeSinceStartup < deadline)
            {
                hud.ForceRefresh();
                yield return null;
            }
            Check(hud.FollowPortraitShown && FollowPortrait.Rendering,
                "the switch on shows it again");
        }

        // The open action panel's visible title-row elements with their bounds, by label.
        private List<(string name, Rect rect)> TitleRowPlaces()
        {
            // An empty list is returned when the title row is missing.
            var places = new List<(string, Rect)>();
            VisualElement row = bootstrap.Interface.InterfaceRoot.Q("action-title-row");
            if (row == null)
            {
                return places;
            }
            // The pager's first and last children are taken as the arrows; a missing pager gives
            // null entries, which are skipped.
            foreach ((string label, VisualElement element) in new (string, VisualElement)[]
            {
                ("the name", row.Q("action-title")),
                ("Species", row.Q("species-menu-button")),
                ("the (i)", row.Q("debug-info-button")),
                ("◀", row.Q("plant-pager")?.Children().FirstOrDefault()),
                ("▶", row.Q("plant-pager")?.Children().LastOrDefault()),
            })
            {
                // Elements with the hidden class or zero width are left out.
                if (element != null && !element.ClassListContains("hidden") && element.worldBound.width > 0)
                {
                    places.Add((label, element.worldBound));
                }
            }
            return places;
        }

        // Stopping hides the portrait, releases its texture and puts her renderers back on their own layers.
        private IEnumerator FollowPortraitStopped(GameObject animal, int releasedBefore)
        {
            // releasedBefore must be read by the caller before stopping, or the release check
            // below cannot see the increase.
            Hud hud = bootstrap.Interface;
            yield return Frames(2);
            hud.ForceRefresh();
            yield return Frames(2);
            Check(!hud.FollowPortraitShown && FollowPortrait.Texture == null && !FollowPortrait.Rendering && FollowPortrait.TexturesReleased > releasedBefore,
                $"stopping hides the portrait and releases its texture ({FollowPortrait.TexturesMade} made, {FollowPortrait.TexturesReleased} released)");
            // Counts every renderer under her, outline copies included, so none may stay on the
            // portrait's layer.
            int leftOnLayer = animal.GetComponentsInChildren<Renderer>(true).Count(r => r.gameObject.layer == SwayMaskLayer);
            Check(leftOnLayer == 0 && FollowPortrait.Subject == null,
                $"her renderers are back on their own layers ({leftOnLayer} left on the portrait's)");
        }

        private bool PortraitFits(out string why)
        {
            // Same check, with the size note discarded.
            return PortraitFits(out why, out _);
        }

        // Whether the portrait is shown inside the action box without covering its title or context row
        // or lying over its lines; `note` gets the sizes of both.
        private bool PortraitFits(out string why, out string note)
        {
            // An element counts as visible only if it and every ancestor are displayed, lack the
            // hidden class and are more than half a unit tall.
            bool Visible(VisualElement element) =>
                element != null && element.resolvedStyle.display != DisplayStyle.None && !element.ClassListContains("hidden")
                && element.worldBound.height > 0.5f && (element.parent == null || Visible(element.parent));

            why = null;
            Hud hud = bootstrap.Interface;
            VisualElement portrait = hud.FollowPortraitElement;
            VisualElement box = hud.InterfaceRoot.Q(null, "action-options");
            note = box == null ? "no box" : $"box {box.layout.width:0}×{box.layout.height:0} units";
            if (portrait == null || box == null)
            {
                why = "no portrait or box";
                return false;
            }
            if (!hud.FollowPortraitShown)
            {
                why = "the portrait is hidden (" + (hud.FollowPortraitWhyHidden ?? "not drawn yet") + ")";
                return false;
            }
            Rect shown = portrait.worldBound;
            note += $", portrait {portrait.layout.width:0}×{portrait.layout.height:0} units";
            Rect boxBounds = box.worldBound;
            // Half a unit of slack on each edge allows for rounding in the layout.
            if (shown.xMin < boxBounds.xMin - 0.5f || shown.xMax > boxBounds.xMax + 0.5f
                || shown.yMin < boxBounds.yMin - 0.5f || shown.yMax > boxBounds.yMax + 0.5f)
            {
                why = "it leaves the box";
                return false;
            }
            foreach (string rowClass in new[] { "action-title-row", "context-row" })
            {
                VisualElement row = box.Q(null, rowClass);
                // A row that is not visible does not count, even where its bounds overlap the
                // portrait.
                if (Visible(row) && row.worldBound.Overlaps(shown))
                {
                    why = "it covers the " + rowClass;
                    return false;
                }
            }
            foreach (string lineClass in new[] { "action-line", "action-debug-line", "plant-list" })
            {
                foreach (VisualElement line in box.Query(null, lineClass).ToList())
                {
                    // A line counts when it overlaps the portrait vertically and its right edge
                    // reaches more than half a unit past the portrait's left edge; lines that end
                    // to the left of it are allowed.
                    if (Visible(line) && line.worldBound.yMax > shown.yMin && line.worldBound.yMin < shown.yMax
                        && line.worldBound.xMax > shown.xMin + 0.5f)
                    {
                        why = "the " + lineClass + " runs under it";
                        return false;
                    }
                }
            }
            return true;
        }

        // The portrait's pixels, copied through a temporary sRGB target; null while there is no portrait.
        private static Color32[] ReadPortrait()
        {
            RenderTexture texture = FollowPortrait.Texture;
            if (texture == null)
            {
                return null;
            }
            // The blit goes into an 8-bit sRGB target, so the colours read back use the same 0 to
            // 255 encoding as Color32.
            RenderTexture copy = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(texture, copy);
            // The active target is switched only for ReadPixels and restored afterwards, so later
            // rendering sees the previous target.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = copy;
            var readable = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0f, 0f, texture.width, texture.height), 0, 0);
            readable.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(copy);
            Color32[] pixels = readable.GetPixels32();
            // Only the pixel array is returned, so the readback texture is destroyed here.
            Destroy(readable);
            return pixels;
        }
    }
}
