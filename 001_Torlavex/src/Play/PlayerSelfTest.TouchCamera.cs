/*
 * Runs the touch camera self-test as a coroutine on a virtual touchscreen, once the site, its
 * interface and the controller have loaded and the animals are frozen. In decoration mode it drags
 * one finger, checks that the ghost moves while the camera's floor point stays put, then drags two
 * fingers and checks for a forward pan with unchanged pitch. Outside decoration mode it pans with
 * two fingers forward and then back, and also measures sideways drift. Last it opens a mission
 * pop-up, samples the right edge band for interface, and drags up the band to check that the pitch
 * reaches the desktop limit while the camera stays high. Fields such as device, origin, screen,
 * middle and spreadPx are written here on the partial class.
 */
using System.Collections;
using Torlavex.CameraControl;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest
    {
        CameraControl.SiteCameraController orbit;
        RectInt deviceRect;
        Vector2 origin;
        Vector2 screen;
        Vector2 middle;
        Vector2 spot;
        float spreadPx;
        bool clip;
        string film;
        int frame;
        int touchId;

        private System.Collections.IEnumerator TouchCameraTest()
        {
            // Without -touchLayout the layout is "phone", and any value other than "tablet" also
            // forces the phone layout.
            var layout = LaunchArguments.Value("-touchLayout") ?? "phone";
            // MakeCurrent makes the added device Touchscreen.current, so the synthetic touches
            // arrive on it.
            touchscreen = InputSystem.AddDevice<Touchscreen>();
            touchscreen.MakeCurrent();
            InterfaceLayout.Force(layout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            // The wait uses real time and polls each frame until world, interface and controller
            // exist or OfflineStartSeconds pass.
            var deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            // Only the interface and the world are required to go on; the test stops here before
            // freezing anything, so nothing needs undoing.
            if (bootstrap.Interface == null || bootstrap.View?.World == null)
            {
                yield break;
            }
            hud = bootstrap.Interface;
            controller = bootstrap.Controller;
            orbit = bootstrap.CameraController;
            fieldCamera = orbit.GetComponent<Camera>();
            // Every later exit, the batch-phone break and the normal end, unfreezes the animals
            // again with the same label.
            yield return SetAnimalsFrozen(true, "touch camera");
            yield return Frames(30);

            string device = InterfaceLayout.Simulated?.Name ?? layout;
            // In batch mode the device occupies a pixel rectangle inside the window, so origin
            // offsets every gesture position into it.
            deviceRect = BatchDeviceScreen.Active
                ? BatchDeviceScreen.PixelRect
                : new RectInt(0, 0, Screen.width, Screen.height);
            origin = new Vector2(deviceRect.x, deviceRect.y);
            screen = new Vector2(deviceRect.width, deviceRect.height);
            Debug.Log($"SelfTest: touch camera on {device} ({InterfaceLayout.Current}), window {Screen.width}x{Screen.height} px, {orbit.Touches.PixelsPerPoint:0.00} px/pt");

            spot = Grove(controller, bootstrap.Site)?.Item1 ?? Vector2.zero;
            clip = LaunchArguments.Has("-touchCameraClip") && CaptureDirectory != null;
            film = "";
            frame = 0;
            touchId = PileTraceLines;

            middle = origin + screen * 0.5f;
            // The finger spread is the smaller of WatchSeconds and 8% of the width; on a 1080 px
            // wide device the 8% cap is 86.4 px.
            spreadPx = Mathf.Min(WatchSeconds, screen.x * 0.08f);
            controller.SetDecorMode(true);
            controller.ChooseDecor(WalkInBenchId, 0);
            Place(28f, 0.75f, CloseLookDown);
            yield return Frames(30);

            yield return Step("decor");
            var fingerA = middle + new Vector2(-0.12f * screen.x, -0.05f * screen.y);
            var fingerB = middle + new Vector2(0.10f * screen.x, 0.02f * screen.y);
            // On a 1080 x 2400 px device fingerA sits 129.6 px left of and 120 px below the
            // middle, and fingerB 108 px right and 48 px above it; both must land on open field
            // rather than interface.
            Check(OnField(fingerA) && OnField(fingerB),
                $"{device}: the field is open where the fingers go ({fingerA}, {fingerB})");

            // One finger moves the ghost; the camera does not move.
            yield return Drag(touchId, fingerA, fingerA, 0);
            for (var count = 0; count < 8; count++)
            {
                yield return Frames();
            }
            var pivot = CameraFloor();
            var ghost = GhostPosition();
            yield return Drag(touchId, fingerA, fingerB, 40);
            for (var count = 0; count < 10; count++)
            {
                yield return Frames();
            }
            // The distance is 0 when the ghost is missing before or after; the check below also
            // requires ghost.HasValue, so a missing ghost fails instead of passing.
            var ghostDistance = ghost.HasValue && GhostPosition() is Vector2 ghostNow
                ? Vector2.Distance(ghost.Value, ghostNow) : 0f;
            var cameraMoved = Vector2.Distance(CameraFloor(), pivot);
            Debug.Log($"SelfTest: touch camera, decor: stick shown {orbit.Stick.Shown}; one finger moved the ghost {ghostDistance:0.00} m, the camera {cameraMoved:0.00} m");
            Check(!orbit.Stick.Shown, $"{device}: decoration mode shows no move stick");
            Check(ghost.HasValue && ghostDistance > 1f && cameraMoved < 0.05f,
                $"{device}: one finger moves the ghost, not the camera (ghost {ghostDistance:0.00} m, camera {cameraMoved:0.00} m)");

            // Two fingers drawn down move the camera forward without tilting it and leave the ghost
            // where it was.
            var pitch = orbit.Pitch;
            pivot = CameraFloor();
            ghost = GhostPosition();
            yield return TwoFingerPan(middle + new Vector2(0f, 0.12f * screen.y), new Vector2(spreadPx / 2f, 0f),
                new Vector2(0f, -0.28f * screen.y), GrassStreakSettle);
            for (var count = 0; count < 10; count++)
            {
                yield return Frames();
            }
            var pan = CameraFloor() - pivot;
            // Ahead is the pan projected on the yaw's forward direction; a pan of (3, 4) with
            // forward (0, 1) is 4 m ahead.
            var ahead = Vector2.Dot(pan, GroundWalk.ForwardOf(orbit.Yaw));
            var ghostMoved = ghost.HasValue && GhostPosition() is Vector2 ghostAfter
                ? Vector2.Distance(ghost.Value, ghostAfter) : 0f;
            Debug.Log($"SelfTest: touch camera, decor: two fingers drawn down moved the camera {pan} ({ahead:0.00} m ahead), pitch {pitch:0.00} to {orbit.Pitch:0.00}, the ghost {ghostMoved:0.00} m");
            Check(ahead > 2f && Mathf.Abs(orbit.Pitch - pitch) < DecorFarMostChanged,
                $"{device}: in decoration mode two fingers drawn down pan forward and do not tilt ({ahead:0.0} m ahead, pitch {pitch:0.00} to {orbit.Pitch:0.00})");
            Check(ghostMoved < 0.05f, $"{device}: two fingers leave the ghost where it stands ({ghostMoved:0.00} m)");
            // frame was reset to zero above, and its running count is logged after each stage.
            yield return Drag(touchId, fingerB, middle, 30);
            for (var count = 0; count < 20; count++)
            {
                yield return Frames();
            }
            Debug.Log($"SelfTest: touch camera, decor film: {frame} frames");

            // Leaving decoration mode and placing the camera with the same framing gives the next
            // stage the same starting view.
            controller.SetDecorMode(false);
            yield return Frames(10);
            Place(28f, 0.75f, CloseLookDown);
            yield return Frames(20);

            // Outside decoration mode two fingers drawn down pan straight forward.
            yield return Step("two-finger-forward");
            // This pitch stays the baseline for both the down and the up drag, so tilt is measured
            // against the start of the stage.
            pitch = orbit.Pitch;
            pivot = CameraFloor();
            yield return TwoFingerPan(middle + new Vector2(0f, 0.15f * screen.y), new Vector2(spreadPx / 2f, 0f),
                new Vector2(0f, -0.3f * screen.y), RibbonPerfCount);
            for (var count = 0; count < 10; count++)
            {
                yield return Frames();
            }
            pan = CameraFloor() - pivot;
            ahead = Vector2.Dot(pan, GroundWalk.ForwardOf(orbit.Yaw));
            // Across is the size of the 2D cross product of the pan and the forward direction; a
            // pan of (1, 5) with forward (0, 1) gives |1·1 − 5·0| = 1 m of sideways drift, which
            // must stay under DecorFarMostInOneBin times ahead.
            var across = Mathf.Abs(pan.x * GroundWalk.ForwardOf(orbit.Yaw).y - pan.y * GroundWalk.ForwardOf(orbit.Yaw).x);
            Check(ahead > 2f && across < DecorFarMostInOneBin * ahead && Mathf.Abs(orbit.Pitch - pitch) < DecorFarMostChanged,
                $"{device}: two fingers drawn down pan straight forward and do not tilt ({ahead:0.0} m ahead, {across:0.0} m across, pitch {pitch:0.00} to {orbit.Pitch:0.00})");

            // Two fingers drawn up move it the other way.
            pivot = CameraFloor();
            yield return TwoFingerPan(middle - new Vector2(0f, 0.15f * screen.y), new Vector2(spreadPx / 2f, 0f),
                new Vector2(0f, SwayCalmLevel * screen.y), RibbonPerfCount);
            for (var count = 0; count < 20; count++)
            {
                yield return Frames();
            }
            // Negating the projection makes backward motion positive, so a 3 m retreat reads 3.
            var retreat = -Vector2.Dot(CameraFloor() - pivot, GroundWalk.ForwardOf(orbit.Yaw));
            Check(retreat > 2f && Mathf.Abs(orbit.Pitch - pitch) < DecorFarMostChanged,
                $"{device}: two fingers drawn up pan back and do not tilt ({retreat:0.0} m back, pitch {orbit.Pitch:0.00})");
            Debug.Log($"SelfTest: touch camera, two-finger film: {frame} frames");
            yield return Release();

            Place(70f, 0.75f, CloseLookDown);
            yield return Frames(20);

            yield return Step("sky-tilt");

            // The pop-up is opened only if it is not already showing, so the test never opens a
            // second one.
            if (!hud.NewMissionShown)
            {
                hud.ShowNewMissionForTest();
            }
            yield return Frames(10);
            var band = orbit.Touches.RightEdgeBand;
            Check(band.width > 0f && band.height > 0f, $"{device}: the right edge band is active ({band})");
            Check(hud.NewMissionShown && hud.Frame5TrackerShown && !hud.Frame5MissionFoldedForTest,
                $"the open mission card and a NEW MISSION pop-up show beside the right edge band ({device})");
            Rect covered;
            // Covered must be in panel points: in batch mode it comes from the layout's own band
            // for the device's size, otherwise from the band's screen corners.
            if (BatchDeviceScreen.Active)
            {
                var ppp = orbit.Touches.PixelsPerPoint;
                var panelWidth = InterfaceLayout.Simulated?.Width ?? hud.InterfaceRoot.layout.width;
                var panelHeight = InterfaceLayout.Simulated?.Height ?? hud.InterfaceRoot.layout.height;
                covered = Frame5Layout.EdgeSliderBands(panelWidth, panelHeight, InterfaceLayout.SafeInsets(ppp),
                    InterfaceLayout.CornerRadius(ppp), InterfaceLayout.Tablet, null).Item2;
            }
            else
            {
                // Screen pixels count up from the bottom and panel points count down from the top,
                // so y is flipped: with Screen.height 1000 and the band at y 200 to 800 px, the
                // corners map from screen y 200 and 800.
                var low = RuntimePanelUtils.ScreenToPanel(hud.InterfaceRoot.panel,
                    new Vector2(band.xMin, Screen.height - band.yMax));
                var high = RuntimePanelUtils.ScreenToPanel(hud.InterfaceRoot.panel,
                    new Vector2(band.xMax, Screen.height - band.yMin));
                covered = Rect.MinMaxRect(low.x, low.y, high.x, high.y);
            }
            // Every two points along the band, three across it: none may fall on the interface.
            var points = 0;
            var first = 0;
            var firstElement = "";
            // Samples start 1 pt inside the band and step 2 pt; a band from y 100 to 110 gives
            // rows 101, 103, 105, 107 and 109, which is 15 samples with three x positions each.
            for (var point = covered.yMin + 1f; point < covered.yMax; point += 2f)
            {
                foreach (var width in new[] { covered.xMin + 1f, covered.center.x, covered.xMax - 1f })
                {
                    // first counts every sample, points counts the samples with interface on them,
                    // and firstElement keeps only the first hit for the messages.
                    first++;
                    var element = hud.InterfaceElementAtPanel(new Vector2(width, point));
                    if (element != null)
                    {
                        points++;
                        if (firstElement.Length == 0)
                        {
                            firstElement = $" (first at {width:0},{point:0} pt: {element.name})";
                        }
                    }
                }
            }
            Debug.Log($"SelfTest: touch camera, sky: the right edge band {band} px, {covered} pt in the interface{(BatchDeviceScreen.Active ? " (the device's, batch mode)" : "")}, {points} of {first} points under the interface{firstElement}");
            Check(points == 0, $"the mission card and the NEW MISSION pop-up leave the right edge band free ({device}: {points} of {first} points covered{firstElement})");
            if (CaptureDirectory != null)
            {
                yield return SaveWindow($"band-{device}");
            }
            hud.CloseNewMissionForTest();
            yield return Frames(3);
            // For a batch-mode device shorter than the window, the sky drag is skipped and the
            // animals are unfrozen before leaving.
            if (BatchDeviceScreen.Active && deviceRect.height < Screen.height)
            {
                Debug.Log($"SelfTest: touch camera, sky: not driven on a phone in batch mode (the device is {deviceRect.width} x {deviceRect.height} px, the right edge band {band.height:0} px tall); EdgeSlidersTests, the tablets and a windowed run check it");
                yield return SetAnimalsFrozen(false, "touch camera");
                yield break;
            }

            // The finger runs up the band's middle, between whatever interface sits at its ends.
            var column = band.center.x;
            var top = band.yMax - 6f;
            var bottom = band.yMin + 6f;
            while (top > bottom + 20f && hud.InterfaceAt(new Vector2(column, top)))
            {
                top -= 8f;
            }
            while (bottom < top - 20f && hud.InterfaceAt(new Vector2(column, bottom)))
            {
                bottom += 8f;
            }
            // The old floor only appears in the messages.
            var oldFloor = EyeLevel.LookUpFloor(orbit.Distance);
            var startHeight = orbit.HeightAboveGround;
            // The height read at pitch 0.28 becomes floorHeight, the reference for the last check,
            // and 0.75 is then set as the starting pitch.
            orbit.Pitch = 0.28f;
            yield return Frames(3);
            var floorHeight = orbit.HeightAboveGround;
            orbit.Pitch = 0.75f;
            yield return Frames(3);
            // At most six drags run from bottom to top; they stop early once the pitch reaches
            // −0.609, inside the 0.01 tolerance that the check allows around DesktopLimit.
            for (var count = 0; count < 6 && orbit.Pitch > -0.609f; count++)
            {
                yield return Drag(touchId, new Vector2(column, bottom + 4f), new Vector2(column, top - 4f), 30);
            }
            for (var count = 0; count < 25; count++)
            {
                yield return Frames();
            }
            const float DesktopLimit = -0.61f;
            Debug.Log($"SelfTest: touch camera, sky: pitch {orbit.Pitch:0.00} (the desktop's limit {DesktopLimit:0.00}, the old touch floor here {oldFloor:0.00}); height {startHeight:0.0} to {orbit.HeightAboveGround:0.0} m (at the orbit's floor {floorHeight:0.0} m); film {frame} frames");
            // It passes only for a pitch between −0.62 and −0.60 exclusive, which is always
            // negative.
            Check(orbit.Pitch < 0f && Mathf.Abs(orbit.Pitch - DesktopLimit) < 0.01f,
                $"{device}: the right edge tilts up to the sky in the air, to the desktop's limit ({orbit.Pitch:0.00}, limit {DesktopLimit:0.00}, old floor {oldFloor:0.00})");
            // The height must stay above floorHeight minus 1 m and also above 10 m.
            Check(orbit.HeightAboveGround > floorHeight - 1f && orbit.HeightAboveGround > 10f,
                $"{device}: looking up keeps the camera on the orbit's floor and never swings it down ({orbit.HeightAboveGround:0.0} m above the ground; {floorHeight:0.0} m at the floor)");
            yield return SetAnimalsFrozen(false, "touch camera");
        }

        /// <summary>Frames the camera on the grove's spot.</summary>
        void Place(float distance, float pitch, float yaw) =>
            orbit.Frame(SiteFrame.ToUnity(spot.x, bootstrap.GroundY(spot.x, spot.y), spot.y), distance, pitch, yaw);

        /// <summary>Starts a stage: names its film and counts its frames from zero.</summary>
        IEnumerator Step(string name)
        {
            film = name;
            frame = 0;
            Debug.Log($"SelfTest: touch camera, stage {name}");
            yield return Frames(2);
        }

        /// <summary>The end of the two-finger stages: the stage's film is closed and the fingers have settled.</summary>
        IEnumerator Release()
        {
            film = "";
            yield return Frames(3);
        }

        /// <summary>The ground point the camera looks at, in site metres.</summary>
        Vector2 CameraFloor() => FlatXZ(orbit.Target);

        /// <summary>Where the decoration's ghost stands, in site metres, or null while none shows.</summary>
        Vector2? GhostPosition()
        {
            var ghost = bootstrap.View.Decor.GhostShown ? controller.DecorGhost : null;
            return ghost is { } g ? new Vector2(g.cell.x + g.x / ShotPanSpeed, g.cell.z + g.z / ShotPanSpeed) : null;
        }
    }
}
