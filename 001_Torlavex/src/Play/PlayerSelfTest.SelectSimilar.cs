/*
 * Simulated-input checks for the self-test, each an IEnumerator coroutine that queues pointer, key
 * or touch input and waits a set number of frames or real seconds for the game to react. It then
 * reads the controller, the interface panels or the world JSON and logs each outcome through
 * Check. Menu placement is measured in window pixels with DistanceToBox, so the checks hold at any
 * panel scale. The pouch and sit-tray checks change shared state (pouch width, window size, forced
 * or simulated touch layout, panel scale) and set it back before they return, so later checks
 * start from the same setup. The shot pan test gathers rows from every shot and input way into two
 * builders and writes both CSV files once, after the last pan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Cell = Torlavex.World.SiteData.Cell;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;
using IO = System.IO;


namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Selecting similar hexes from a cell: on desktop through the double click and the right-click menu,
        /// on touch through the hold menu, which opens beside the finger.
        /// </summary>
        IEnumerator SelectSimilarAt(Cell cell, string what)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            yield return IntoField(cell, what);

            // Both branches try to leave the cell's kind selected when they finish: the desktop
            // branch by a final double click, the touch branch through the hold menu's Select
            // similar hexes.
            if (!playTouch)
            {
                // Desktop: a double click on the cell selects its kind; a right click opens the hex's menu, which
                // offers the same selection and, with hexes selected, Deselect.
                yield return DoubleClick(ScreenOf(cell));
                yield return Frames(5);
                // Copied into its own set because Deselect below empties the controller's
                // selection; this copy is the baseline the menu's selection must equal.
                var byDoubleClick = new HashSet<string>(controller.Selection);

                // Starting from an empty selection means the later equality check can only pass if
                // the menu itself made the selection.
                controller.Deselect();
                yield return Frames(3);
                // The same pixel is used for both right clicks and for the distance check.
                var point = ScreenOf(cell);
                yield return RightClick(point);
                yield return Frames(5);
                var menu = InterfaceElement(element => element.ClassListContains("field-menu"));
                Check(menu != null, $"a right click on the land opens the hex's menu ({what})");
                // Without a menu, the remaining menu checks are skipped, but the double click
                // still reselects the kind before leaving.
                if (menu == null)
                {
                    yield return DoubleClick(ScreenOf(cell));
                    yield return Frames(5);
                    yield break;
                }

                // The menu sits where the right click put it.
                var gap = DistanceToBox(menu, point);
                // The gap is zero when the pointer lies inside the menu's box, so a menu drawn
                // over the pointer also passes.
                Check(gap < SwayPopLimit, $"the right click's menu opens at the pointer ({gap:0} px from it)");
                yield return SaveTutorialCapture("select-bounds-menu-desktop");
                var choice = InterfaceElement(element => element is Button && element.name == "select-similar-hexes");
                Check(choice != null, "the menu offers Select similar hexes");
                if (choice != null) yield return PlayerClick(choice, "Select similar hexes in the menu");
                yield return Frames(5);
                // SetEquals compares membership only, so the order in which either route lists the
                // hexes does not matter.
                Check(new HashSet<string>(controller.Selection).SetEquals(byDoubleClick),
                    $"Select similar hexes in the menu selects what the double-click selects ({controller.Selection.Count} and {byDoubleClick.Count})");
                // Reopening the menu now, with hexes selected, is what makes it offer Deselect.
                yield return RightClick(point);
                yield return Frames(5);
                var deselect = InterfaceElement(element => element is Button && element.name == "field-deselect");
                Check(deselect != null, "with hexes selected the menu offers Deselect");
                if (deselect != null) yield return PlayerClick(deselect, "Deselect in the menu");
                yield return Frames(3);
                Check(controller.Selection.Count == 0, $"Deselect in the menu deselects ({controller.Selection.Count})");
                yield return DoubleClick(ScreenOf(cell));
                yield return Frames(5);
                yield break;
            }

            // Touch: a hold on open ground opens the hold menu beside the finger, not under it.
            // Waiting past the double-tap window keeps the hold from being read together with an earlier tap.
            var open = OpenGroundIn(cell);
            Check(open != null, $"open ground to hold ({what})");
            if (open == null) yield break;
            yield return new WaitForSecondsRealtime(bootstrap.CameraController.Touches.DoubleTapSeconds + 0.1f);
            yield return Press(1, open.Value, WallStartMeters);
            yield return Frames(5);
            var holdMenu = Element(element => element.name == "frame-hold-menu");
            Check(hud.HoldMenuShown && holdMenu != null, $"a hold on open ground opens the hold menu ({what})");
            if (holdMenu != null)
            {
                // Unlike the desktop menu, this one must not cover the finger. A distance of zero
                // means the finger is inside the box and fails. The limit is 15% of the window
                // height: on a 1080 px tall window the menu's nearest edge must lie within 162 px.
                var distance = DistanceToBox(holdMenu, open.Value);
                var beside = Screen.height * 0.15f;
                Check(distance > 0f && distance < beside,
                    $"the hold menu opens beside the finger, not under it ({distance:0} px away, within {beside:0})");
                yield return SaveTutorialCapture("select-bounds-menu-touch");
            }
            // A missing button fails no check here; the tap is skipped and the frames still pass.
            var chooseMatching = Element(element => element is Button && element.name == "select-similar-hexes");
            if (chooseMatching != null) yield return TapInterface(chooseMatching, "Select similar hexes");
            yield return Frames(5);
        }

        /// <summary>
        /// How far a panel's box lies from a point, in window pixels. Zero when the point is inside the box or on its edge.
        /// </summary>
        static float DistanceToBox(VisualElement element, Vector2 point)
        {
            // worldBound is in panel coordinates, so both corners are converted to window pixels
            // before measuring.
            var bound = element.worldBound;
            var corner0 = PanelToWindow(element.panel, new Vector2(bound.xMin, bound.yMin));
            var corner1 = PanelToWindow(element.panel, new Vector2(bound.xMax, bound.yMax));
            // Min and Max put the corners back in order, so the rectangle stays valid even if the
            // conversion flips an axis.
            var box = Rect.MinMaxRect(Mathf.Min(corner0.x, corner1.x), Mathf.Min(corner0.y, corner1.y),
                Mathf.Max(corner0.x, corner1.x), Mathf.Max(corner0.y, corner1.y));
            // Clamping the point into the box gives the box's nearest point. Example: box x
            // 100..200, y 50..80 and point (250, 60) clamp to (200, 60), a distance of 50; a point
            // at (150, 60) is inside and gives 0.
            return Vector2.Distance(point, new Vector2(Mathf.Clamp(point.x, box.xMin, box.xMax),
                Mathf.Clamp(point.y, box.yMin, box.yMax)));
        }

        IEnumerator RightClick(Vector2 position)
        {
            // Waits CloseLookDown real seconds, then moves the mouse so the press lands where the
            // pointer already is.
            yield return new WaitForSecondsRealtime(CloseLookDown);
            yield return MoveMouse(position);
            // Press and release are separate state events two frames apart, so they reach the game
            // in different frames; both carry the position so the pointer does not jump.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = position }
                .WithButton(MouseButton.Right));
            yield return Frames(2);
            InputSystem.QueueStateEvent(mouse, new MouseState { position = position });
            yield return Frames(3);
        }

        /// <summary>Frames a cell from the given distance at the camera's current yaw.</summary>
        IEnumerator FrameAround(Cell cell, float distance)
        {
            var camera = bootstrap.CameraController;
            // Aims 2 units above the ground height at the cell, in the site's frame converted to
            // Unity space.
            var target = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 2f, cell.z);
            camera.Frame(target, distance, 1f, camera.Yaw);
            // Real time lets the camera move play out even when the game's time scale is changed.
            yield return new WaitForSecondsRealtime(ClickRiseRatio);
        }

        static int WildIn(JObject world, Cell cell)
        {
            // The count of entries GroundCoverSlots.WildCover returns for the cell and its hex in
            // the given world.
            return GroundCoverSlots.WildCover(cell, WorldCells.Hex(world, cell.index)).Count;
        }

        static int PlantsIn(JObject world, Cell cell)
        {
            // The count of entries SiteRules.Entries returns for the cell's hex.
            return SiteRules.Entries(WorldCells.Hex(world, cell.index)).Count;
        }

        static int RemovedCanopies(JObject world)
        {
            // Zero when the world is null, the key is missing or its value is not an array.
            return (world?["removedCanopyIds"] as JArray)?.Count ?? 0;
        }

        /// <summary>The server-away leg, asked for with -serverAwayTest.</summary>
        public static bool ServerAwayTestRequested => Requested && LaunchArguments.Has("-serverAwayTest");

        /// <summary>
        /// True only when the interface and its dev toggle exist and the toggle lacks the "hidden"
        /// class.
        /// </summary>
        bool DevButtonOn()
            => bootstrap.Interface?.DevToggleForTest is { } button && !button.ClassListContains("hidden");

        /// <summary>
        /// Stricter than DevButtonOn: the toggle must also pass SurfaceShown.
        /// </summary>
        bool DevButtonShown()
            => DevButtonOn() && SurfaceShown(bootstrap.Interface.DevToggleForTest);

        /// <summary>
        /// Searches the panel's whole visual tree rather than only InterfaceRoot, so a dialog
        /// anywhere in the panel is found; with no interface the list is empty.
        /// </summary>
        List<Button> DialogButtons() => bootstrap.Interface?.InterfaceRoot.panel.visualTree.Query<Button>(className: "dialog-button").ToList() ?? new();

        IEnumerator ClickDialogButton(string text)
        {
            // Matches the button's text exactly and takes the first match; with no match the check
            // fails and only the frames pass.
            var button = DialogButtons().FirstOrDefault(b => b.text == text);
            Check(button != null, $"the dialog has {text}");
            if (button != null) yield return ClickInterface(button);
            yield return Frames(5);
        }

        /// <summary>
        /// An OS-assigned loopback port that was free a moment ago, with nothing accepting on it.
        /// </summary>
        static string ClosedPortAddress()
        {
            // Port 0 lets the operating system pick a free loopback port.
            var holder = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            holder.Start();
            var port = ((System.Net.IPEndPoint)holder.LocalEndpoint).Port;
            // Stopping the listener releases the port, so requests to the returned address find
            // nothing listening.
            holder.Stop();
            return $"http://127.0.0.1:{port}/api";
        }

        /// <summary>Selects one ordinary field cell: no pasture, not drawn as surroundings, and open to a post.</summary>
        void SelectFenceStartHex()
        {
            var controller = bootstrap.Controller;
            // Takes the first qualifying cell in site order; if none qualifies, the selection is
            // left untouched.
            var cell = bootstrap.Site.cells.FirstOrDefault(c => c.pasture == null && !bootstrap.Site.DrawnAsSurroundings(c)
                && SiteRules.PostPlacementProblem(c, WorldCells.Hex(World, c.index), null) == null);
            if (cell != null) controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace);
        }

        /// <summary>
        /// The zero and minus key checks with a ten-slot pouch and a tree species outside it; a smaller pouch is
        /// upgraded for the run and downgraded again after it.
        /// </summary>
        IEnumerator ZeroAndMinusKeys(List<Cell> hexes, List<Cell> free)
        {
            var controller = bootstrap.Controller;
            // The starting width is kept so the pouch can be set back to it afterwards.
            var slotsBefore = ViewModelNow().Pouch.Count;
            // The dev upgrade is requested only when the pouch is narrower than
            // HudJobsStopAsksAbove; a pouch already that wide is used as is.
            if (slotsBefore < HudJobsStopAsksAbove)
            {
                controller.DevAction(new JObject { ["type"] = "debug.pouch.upgrade" });
                // Waits both for the server queue to drain and for the view model to show the new
                // width, since either can lag the other.
                yield return WaitFor(() => controller.Session.Pending.Count == 0
                    && ViewModelNow().Pouch.Count == HudJobsStopAsksAbove);
            }
            Check(ViewModelNow().Pouch.Count == HudJobsStopAsksAbove, $"the upgraded pouch has ten slots ({ViewModelNow().Pouch.Count})");
            // Any other width ends the check here without the key checks.
            if (ViewModelNow().Pouch.Count != HudJobsStopAsksAbove) yield break;
            // The first non-ground-cover species in catalog order that no pouch slot holds, so the
            // checks can use a tree that is not already in the pouch.
            var species = controller.Catalog.Species
                .Where(s => !s.isGroundCover && ViewModelNow().Pouch.All(p => p.Species != s.id))
                .Select(s => s.id).FirstOrDefault();
            Check(species != null, "a tree species outside the pouch");
            if (species != null) yield return ZeroAndMinusChecks(hexes, free, species);
            if (slotsBefore < HudJobsStopAsksAbove)
            {
                // Empty the added slot, then downgrade back to the width the run began with.
                controller.Submit(new JObject { ["type"] = "seed.pouch.clear", ["slotId"] = "slot-10" });
                yield return WaitFor(() => controller.Session.Pending.Count == 0);
                controller.DevAction(new JObject { ["type"] = "debug.pouch.downgrade" });
                yield return WaitFor(() => controller.Session.Pending.Count == 0 && ViewModelNow().Pouch.Count == slotsBefore);
                Check(ViewModelNow().Pouch.Count == slotsBefore, $"the pouch goes back to {slotsBefore} slots ({ViewModelNow().Pouch.Count})");
            }
        }

        /// <summary>The shot pan test on the loaded site: the shots named by the comma-separated -shotPanShots (the defaults
        /// otherwise, every shot with -shotPanAll, the first three when none match), each panned by key, mouse drag and
        /// trackpad, with a table per pan and one per frame written as CSV to the capture directory.</summary>
        IEnumerator ShotPanTest()
        {
            var hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;
            // Null when the site has no shot file; the check logs this and the test ends.
            var shots = SiteShots.Load(bootstrap.Site?.siteId);
            Check(shots != null, $"the site {bootstrap.Site?.siteId} has camera shots (StreamingAssets/Torlavex/SiteShots)");
            // A missing interface or camera also ends the test, with no check of its own.
            if (shots == null || hud == null || camera == null) yield break;

            yield return CloseTeachCard("the shot pans");
            Check(!hud.DialogOpen, "the shot pans: no dialog holds the keys and the pointer (Hud.DialogOpen)");
            yield return ResetControls();
            // Null when the argument is absent, in which case ShotPanDefaults applies. Ids are
            // compared exactly and not trimmed, so "-shotPanShots a, b" looks for " b" with a
            // leading space.
            var named = LaunchArguments.Value("-shotPanShots")?.Split(',');
            var run = LaunchArguments.Has("-shotPanAll")
                ? shots.shots
                : shots.shots.Where(shot => (named ?? ShotPanDefaults).Contains(shot.id)).ToList();
            // Example: with -shotPanShots x and no shot named x, the first three shots in file
            // order run instead.
            if (run.Count == 0) run = shots.shots.Take(3).ToList();
            // Header rows only; both builders are passed to every pan and written after the last
            // one.
            var table = new StringBuilder("shot,way,height,pitch,ended,leave_m,next_m,later_m,later_from_before_m,max_step_m,distance,orbit_pitch\n");
            var frames = new StringBuilder("shot,way,frame,seconds,in_shot,x,y,z,distance,pitch,yaw,target_x,target_z,gliding,guiding,following\n");
            foreach (var shot in run)
                foreach (var way in new[] { "key", "drag", "trackpad" })
                    yield return ShotPanOnce(shot, way, table, frames);
            // Without a capture directory the measurements are gathered but never written; an
            // existing directory is reused and earlier files are overwritten.
            if (CaptureDirectory is { } directory)
            {
                IO.Directory.CreateDirectory(directory);
                IO.File.WriteAllText(IO.Path.Combine(directory, "shot-pan.csv"), table.ToString());
                IO.File.WriteAllText(IO.Path.Combine(directory, "shot-pan-frames.csv"), frames.ToString());
                Debug.Log($"SelfTest: shot pans written to {IO.Path.Combine(directory, "shot-pan.csv")}.");
            }
        }

        /// <summary>
        /// Invariant culture keeps the dot as decimal separator on any machine locale, so commas
        /// separate only CSV fields. At most three decimals, with trailing zeros dropped: 1.5 gives
        /// "1.5", 2 gives "2", 0.0004 gives "0".
        /// </summary>
        static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        IEnumerator SitTrayTest()
        {
            yield return RestStart();
            var hud = bootstrap.Interface;
            // Runs only with a loaded world and a rest mode of type RestSit.
            if (bootstrap.View?.World == null || hud.Rest is not RestSit) yield break;

            var taken = new HashSet<string>();
            Seat bench = null;
            // The seat comes back through the callback, since a coroutine cannot return a value;
            // it stays null if PlaceSeat finds none.
            yield return PlaceSeat(WalkInBenchId, 120, taken, found => bench = found);
            if (bench == null) yield break;

            if (restTouch)
            {
                // The touch layout's sit tray, once per simulated landscape profile of the chosen layout (-touchLayout).
                var tablet = LaunchArguments.Value("-touchLayout") == "tablet";
                foreach (var profile in tablet ? new[] { "ipad-air-landscape", "ipad-mini-landscape" }
                    : new[] { "iphone15-landscape", "android-small-landscape" })
                    yield return SitTrayTouchAt(bench, InterfaceLayout.Find(profile).Value);
                // Clears the simulated profile so later checks see the real screen.
                InterfaceLayout.Simulate(null);
            }
            else
            {
                // The desktop sit tray at each window size, then at the narrow window.
                foreach (var (width, height) in SitTrayWindows)
                    yield return SitTrayWindow(width, height, () => SitTrayDesktopAt(bench, $"{width}x{height}"));
                yield return SitTrayNarrow(bench);
            }
            // Both resets run on either branch, so later tests start from the desktop layout
            // unless one was forced from the command line.
            restTouch = false;
            if (LaunchArguments.Value("-touchLayout") != null) InterfaceLayout.Force(null);
        }

        /// <summary>One window size for the sit-tray runs. Batch mode has no window, so it runs the body at the size through AtSize; otherwise the window is resized first.</summary>
        IEnumerator SitTrayWindow(int width, int height, Func<IEnumerator> body)
        {
            if (Application.isBatchMode) yield return AtSize(width, height, 1f, body);
            else
            {
                yield return SetSitTrayWindow(width, height);
                yield return body();
            }
        }

        IEnumerator SetSitTrayWindow(int width, int height)
        {
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
            // Waits at most 5 seconds; a window that never reaches the size fails nothing here,
            // and the log records the size it actually got.
            yield return WaitFor(() => Screen.width == width && Screen.height == height, 5f);
            // Extra frames give the interface time to lay out again at the new size before
            // anything is measured.
            yield return Frames(20);
            Debug.Log($"SelfTest: sit tray: asked for a {width}×{height} window, it is {Screen.width}×{Screen.height}; panel scale {bootstrap.Interface.Panel.scale:0.00}, root {bootstrap.Interface.InterfaceRoot.worldBound}.");
        }

        IEnumerator SitTrayDesktopAt(Seat seat, string size)
        {
            var hud = bootstrap.Interface;
            yield return SitTrayOnce(seat, size + "-tray-normal");
            // The tray resized on its grip to its largest, then back with a double click on the grip.
            var resize = hud.ResizeHandleForTest("tray", 1);
            if (Application.isBatchMode) hud.SetPanelScale("tray", WeatherHoldSeconds);    // no hardware pointer
            else
            {
                yield return new WaitForSecondsRealtime(WallStartMeters);
                yield return DragHandle("tray", resize, hud.ResizeTargetForTest("tray"), true);
            }
            yield return Frames(6);
            yield return SitTrayOnce(seat, size + "-tray-largest");
            // The seated window-change check runs only with a real window and only at 1900x1000.
            if (!Application.isBatchMode && size == "1900x1000")
            {
                // Seated, the window made narrow and large again keeps the seated controls; T stands up.
                var rest = (RestSit)hud.Rest;
                // Sits down first, so the narrow-and-back resize is checked with the seated
                // controls showing.
                yield return SitTraySit(seat);
                yield return SetSitTrayWindow(SitTrayNarrowWidth, SitTrayNarrowHeight);
                CheckSeatedControl(hud, $"{size} seated, the window made {SitTrayNarrowWidth}x{SitTrayNarrowHeight}");
                yield return RestShot("sit-tray-window-changed-seated");
                yield return SetSitTrayWindow(1900, 1000);
                CheckSeatedControl(hud, $"{size} seated, the window made large again");
                yield return Press(Key.T);
                yield return WaitFor(() => rest.State == RestPhase.Walking, 4f);
                yield return Frames(5);
            }
            // Undoes the scale by the same route that set it: a direct reset in batch mode, a
            // double click on the grip otherwise.
            if (Application.isBatchMode) hud.ResetPanelScale("tray");
            else
            {
                yield return new WaitForSecondsRealtime(WallStartMeters);
                yield return DoubleClickHandle(resize);
            }
            yield return Frames(6);
        }

        /// <summary>A window too narrow for the desktop layout (under 480 points on its short side).</summary>
        const int SitTrayNarrowWidth = 460, SitTrayNarrowHeight = 900;

        IEnumerator SitTrayNarrow(Seat seat)
        {
            var hud = bootstrap.Interface;
            var rest = (RestSit)hud.Rest;
            // Batch mode has no window to resize, so the narrow window's touch layout is forced instead.
            if (Application.isBatchMode)
            {
                InterfaceLayout.Force(InterfaceLayout.Kind.Tablet);
                hud.ForceRefresh();
                yield return Frames(10);
            }
            else yield return SetSitTrayWindow(SitTrayNarrowWidth, SitTrayNarrowHeight);
            var size = $"{SitTrayNarrowWidth}x{SitTrayNarrowHeight}";
            Check(InterfaceLayout.Touch, $"{size}: this window has the touch layout");
            // Approaches from the side opposite the seat's yaw; a seat with no yaw gives 0, so the
            // approach is at 180 degrees.
            yield return WalkTo(seat, seat.Yaw.GetValueOrDefault() + 180f, HighlightPeriod, 3);
            // The checks below need the rest mode to report this seat as near before the Sit Down
            // button can show.
            yield return WaitFor(() => rest.Near == seat, 2f);
            yield return Frames(6);
            // Both the chip being shown and its exact label are required, and the actual label is
            // logged when they differ.
            Check(hud.RestChipShownForTest && hud.RestButtonForTest.text == "Sit Down (T)", $"{size}: the button says Sit Down (T) (\"{hud.RestButtonForTest.text}\")");
            CheckDrawnAt(hud.RestChipForTest, 1f, "Sit Down (T)", size);
            CheckInsideRoot(hud.RestChipForTest, "Sit Down (T)", size);
            yield return RestShot("sit-tray-" + size + "-beside");
            yield return SitTraySit(seat);
            CheckSeatedControl(hud, size);
            yield return RestShot("sit-tray-" + size + "-seated");
            yield return Press(Key.T);
            yield return WaitFor(() => rest.State == RestPhase.Walking, 4f);
            // A seat that stays sat after T fails here, and the rest of the narrow check still
            // runs.
            Check(rest.State == RestPhase.Walking, $"{size}: T stands up (state {rest.State})");
            // Only batch mode forced the layout, so only batch mode lifts it; a real window keeps
            // its narrow size.
            if (Application.isBatchMode)
            {
                InterfaceLayout.Force(null);
                hud.ForceRefresh();
            }
            yield return Frames(5);
        }
    }
}
