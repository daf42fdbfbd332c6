/*
 * Drives the hold-to-zoom view through virtual input devices and checks the results as a
 * coroutine. It waits for the site to load, freezes animals, hides the interface, places an orchid
 * on a tree, and then measures where that plant sits on screen. At each distance in
 * ViewZoomDistances it holds a zoom (the V key, or two fingers on touch layouts) and checks that
 * the field of view narrows while the camera, the orbit and the plant's screen position stay put.
 * Desktop runs then also check the wheel, turning, the shortcut dialog, camera shots, following,
 * an optional clip and the raze question. Camera, lens, rest field of view, plant centre and
 * facing are stored in class fields before the distance loop. Every exit after the freeze
 * unfreezes animals again.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Path = System.IO.Path;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Torlavex.Play
{
public sealed partial class PlayerSelfTest : MonoBehaviour
{
    Camera lens;
    float restFov;
    float plantHeight;
    /// The zoomed plant's middle, in Unity space (TouchCamera's middle is a screen point).
    Vector3 plantMiddle;
    Vector3 facing;
    float yaw;
    int frames;
    int clipFrame;

    private IEnumerator ViewZoomTest()
    {
        // Only "tablet" and "phone" choose the touch path; any other value, or a missing argument,
        // runs the desktop path, and a null layout is written as "desktop" in screenshot names.
        var layout = LaunchArguments.Value("-touchLayout");
        var touchLayout = layout == "tablet" || layout == "phone";
        // The test adds its own devices so it can queue input without hardware; MakeCurrent makes
        // them the ones that Mouse.current and Keyboard.current return.
        mouse = InputSystem.AddDevice<Mouse>();
        keyboard = InputSystem.AddDevice<Keyboard>();
        mouse.MakeCurrent();
        keyboard.MakeCurrent();
        if (touchLayout)
        {
            touchscreen = InputSystem.AddDevice<Touchscreen>();
            touchscreen.MakeCurrent();
            InterfaceLayout.Force(layout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
        }
        // Waits in real time, which time scale does not affect, and stops after
        // OfflineStartSeconds even if loading never finished.
        var loadStopsAt = Time.realtimeSinceStartup + OfflineStartSeconds;
        while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
            && Time.realtimeSinceStartup < loadStopsAt)
            yield return null;
        Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
        // Animals are not frozen yet at this point, so this exit has nothing to undo.
        if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
        var hud = bootstrap.Interface;
        controller = bootstrap.Controller;
        var view = bootstrap.View;
        orbit = bootstrap.CameraController;
        lens = orbit.GetComponent<Camera>();
        restFov = lens.fieldOfView;
        yield return SetAnimalsFrozen(true, "view zoom");
        // The interface stays hidden while the plant is measured on screen; it is shown again for
        // the shortcut sheet and the raze question.
        hud.SetInterfaceHiddenForTest(true);
        yield return Frames(30);
        var host = LaunchArguments.Value("-viewZoomHost") ?? "kiawe";
        var orchid = LaunchArguments.Value("-viewZoomOrchid") ?? "phalaenopsis";
        var plant = MapTreeFor(host, controller, bootstrap.Site, view);
        Check(plant.HasValue, "the map holds a " + host + " with bark");
        if (!plant.HasValue)
        {
            yield return SetAnimalsFrozen(false, "view zoom");
            yield break;
        }
        var (mapCell, id) = plant.Value;
        // Placement uses OrchidSpots[1], the same spot later read from the bark, so the measured
        // point matches the placed plant; "up" is sent as a rounded hundredth, e.g. 0.35 becomes
        // 35.
        var accepted = controller.Submit(new JObject
        {
            ["type"] = "decor.place",
            ["cell"] = mapCell.index,
            ["item"] = orchid,
            ["palette"] = 0,
            ["tree"] = id,
            ["yaw"] = OrchidSpots[1].angle,
            ["up"] = Mathf.RoundToInt(OrchidSpots[1].d * 100f)
        }, null, true).Item1;
        Check(accepted, "the " + orchid + " goes on the " + host + " (" + controller.LastProblem + ")");
        yield return WaitAfterPlacing();
        // Polls the cell's decor list for up to 15 seconds and takes its last entry as the new
        // orchid.
        var buildStopsAt = Time.realtimeSinceStartup + 15f;
        JObject made = null;
        while (Time.realtimeSinceStartup < buildStopsAt)
        {
            var items = WorldCells.Hex(controller.World, mapCell.index)?["decor"]?["items"] as JArray;
            made = items?.OfType<JObject>().LastOrDefault();
            if (made != null) break;
            yield return null;
        }
        Check(made != null, "the world holds the " + orchid + ": " + WorldCells.Hex(controller.World, mapCell.index)?["decor"]);
        if (made == null)
        {
            yield return SetAnimalsFrozen(false, "view zoom");
            yield break;
        }
        // The mount number "n" is how the drawn decor for this orchid is found below.
        var mount = (long)made["n"];
        yield return Frames(60);
        var spotPoint = Vector3.zero;
        var spotNormal = Vector3.zero;
        if (!view.BarkSurfaceOf(id, out var bark)
            || !bark.Spot(OrchidSpots[1].angle, OrchidSpots[1].d, out spotPoint, out spotNormal))
        {
            Check(false, "the " + host + " has a bark surface");
            yield return SetAnimalsFrozen(false, "view zoom");
            yield break;
        }
        // The plant centre falls back from the mount's bounds to the drawn point, and then to the
        // origin.
        plantMiddle = view.Decor.MountForTest(mapCell.index, mount)?.Leaves.center
            ?? view.Decor.DrawnAt(mapCell.index, mount)?.foot ?? Vector3.zero;
        plantHeight = view.Decor.DrawnBounds(mapCell.index, mount)?.size.y ?? .45f;
        // Only the horizontal part of the bark normal is kept. For a normal along +z, atan2(0, 1)
        // is 0 and yaw is π; for +x, atan2(1, 0) is π/2 and yaw is π/2.
        facing = new Vector3(spotNormal.x, 0f, spotNormal.z).normalized;
        yaw = Mathf.PI - Mathf.Atan2(facing.x, facing.z);
        // 180 frames are used when the argument is missing or not a whole number.
        frames = int.TryParse(LaunchArguments.Value("-viewZoomFrames"), out var requestedFrames) ? requestedFrames : 180;
        foreach (var distance in ViewZoomDistances)
        {
            yield return Dolly(distance);
            // This pose before the hold is the reference for every "stays" check and for the
            // return after release.
            var restPosition = lens.transform.position;
            var restRotation = lens.transform.rotation;
            var restPitch = orbit.Pitch;
            var restYaw = orbit.Yaw;
            var restTarget = orbit.Target;
            var plantAt = PlantOnScreen();
            var label = $"{distance:0}m";
            Debug.Log($"SelfTest: view zoom at {label}: at rest the {orchid} shows {PlantPixelHeight():0} px tall in tier "
                + view.Decor.DrawnTierOf(mapCell.index, mount) + " of a " + lens.pixelHeight + " px view");
            if (!Application.isBatchMode)
                yield return SaveWindow("view-zoom-" + label + "-" + (layout ?? "desktop") + "-rest");
            yield return Record(label + " at rest");

            if (touchLayout)
            {
                // The two fingers start 90 px either side of the plant, so their midpoint lies on
                // it.
                var zoomStart = ToTouch(plantAt);
                QueueTouch(new TouchState
                {
                    touchId = 1, phase = TouchPhase.Began, position = zoomStart + new Vector2(-90f, 0f), pressure = 1f
                });
                QueueTouch(new TouchState
                {
                    touchId = 2, phase = TouchPhase.Began, position = zoomStart + new Vector2(90f, 0f), pressure = 1f
                });
            }
            else
            {
                // The pointer is placed, and two frames pass, before V goes down, so the zoom
                // anchors on the plant.
                PointAt(plantAt, 0f);
                yield return Frames(2);
                HoldZoomKey(true);
            }
            // Waits up to 6 seconds for the zoom, then 4 more frames so the values can settle.
            yield return WaitFor(ZoomNarrowed, 6f);
            yield return Frames(4);

            Check(orbit.ViewZoomPower > 7f,
                $"{label}: the hold narrows the view (power {orbit.ViewZoomPower:0.0}, field of view {lens.fieldOfView:0.00}°)");
            // A squared distance under 1e-6 means the camera moved less than 1 mm.
            Check((lens.transform.position - restPosition).sqrMagnitude < 1e-06f,
                $"{label}: the camera stays where it is ({(lens.transform.position - restPosition).magnitude * 1000f:0.0} mm)");
            // Pitch, yaw and target must be exactly equal; only the distance is compared
            // approximately.
            Check(orbit.Pitch == restPitch && orbit.Yaw == restYaw && orbit.Target == restTarget
                && Mathf.Approximately(orbit.Distance, distance), label + ": the orbit is as it was");
            var drift = (PlantOnScreen() - plantAt).magnitude;
            // The allowed drift is 2% of the view height, e.g. 21.6 px in a 1080 px view.
            Check(drift < lens.pixelHeight * 0.02f,
                $"{label}: the {orchid} stays under the {(touchLayout ? "fingers" : "pointer")} ({drift:0} px away)");
            var pixels = view.Decor.DrawnTierOf(mapCell.index, mount);
            Debug.Log($"SelfTest: view zoom at {label}: zoomed the {orchid} shows {PlantPixelHeight():0} px tall in tier {pixels}");
            if (!Application.isBatchMode)
            {
                // Only at 11 m or closer must the zoomed plant draw in tier 0.
                if (distance <= 11f)
                    Check(pixels == 0, $"{label}: the close model draws ({pixels}, {PlantPixelHeight():0} px)");
                yield return SaveWindow("view-zoom-" + label + "-" + (layout ?? "desktop") + "-zoomed");
            }
            yield return Record(label + " zoomed");

            if (touchLayout)
            {
                // The fingers lift at the same offsets, with zero pressure.
                var zoomEnd = ToTouch(plantAt);
                QueueTouch(new TouchState
                {
                    touchId = 1, phase = TouchPhase.Ended, position = zoomEnd + new Vector2(-90f, 0f), pressure = 0f
                });
                QueueTouch(new TouchState
                {
                    touchId = 2, phase = TouchPhase.Ended, position = zoomEnd + new Vector2(90f, 0f), pressure = 0f
                });
            }
            else HoldZoomKey(false);
            yield return ReleaseReturns(label, restPosition, restRotation, distance);
        }

        // Touch layouts finish with the finger test; everything below runs only on desktop.
        if (touchLayout)
        {
            yield return ViewZoomFingersTest(orbit, lens, Dolly, PlantOnScreen, ToTouch, restFov);
            yield return SetAnimalsFrozen(false, "view zoom");
            yield break;
        }

        yield return Dolly(25f);
        var heldPosition = lens.transform.position;
        var heldRotation = lens.transform.rotation;
        var heldAt = PlantOnScreen();
        PointAt(heldAt, 0f);
        yield return Frames(2);
        HoldZoomKey(true);
        // The power is sampled after 0.6 seconds of holding, and each notch is a wheel tick of 1
        // followed by 0. If the power is 8, it must end above 10.4.
        yield return new WaitForSecondsRealtime(0.6f);
        var power = orbit.ViewZoomPower;
        for (var notch = 0; notch < 3; notch++)
        {
            PointAt(heldAt, 1f);
            yield return Frames(2);
            PointAt(heldAt, 0f);
            yield return Frames(2);
        }
        yield return new WaitForSecondsRealtime(0.5f);
        Check(orbit.ViewZoomPower > power * 1.3f,
            $"the wheel raises the power during a hold ({power:0.0} to {orbit.ViewZoomPower:0.0})");
        // The wheel must change the power only, not dolly the camera away from 25 m.
        Check((lens.transform.position - heldPosition).sqrMagnitude < 1e-06f && Mathf.Approximately(orbit.Distance, 25f),
            "the wheel leaves the camera during a hold");
        if (!Application.isBatchMode)
            yield return SaveWindow("view-zoom-25m-desktop-wheel");

        var turnedFrom = PlantOnScreen();
        // The pointer moves right by 5% of the view height, and the plant must then move more than
        // 1 px left on screen.
        PointAt(heldAt + new Vector2(lens.pixelHeight * 0.05f, 0f), 0f);
        yield return new WaitForSecondsRealtime(CloseLookDown);
        Check(PlantOnScreen().x < turnedFrom.x - 1f,
            $"a pointer moved right turns the view right ({turnedFrom.x:0} to {PlantOnScreen().x:0} px)");
        PointAt(heldAt, 0f);
        yield return Frames(2);
        // Three notches down are turned before the release.
        for (var notch = 0; notch < 3; notch++)
        {
            PointAt(heldAt, -1f);
            yield return Frames(2);
            PointAt(heldAt, 0f);
            yield return Frames(2);
        }
        HoldZoomKey(false);
        yield return ReleaseReturns("after the wheel", heldPosition, heldRotation, 25f);
        // After those notches and the release, the orbit distance must still be 25 m.
        Check(Mathf.Approximately(orbit.Distance, 25f), "a wheel notch after a release has moved nothing");

        hud.SetInterfaceHiddenForTest(false);
        yield return Frames(4);
        // Shift with slash opens the shortcut sheet; while it is open, holding V must not zoom,
        // and Escape closes it.
        yield return WithKey(Key.LeftShift, Press(Key.Slash));
        if (hud.ShortcutSheetOpen)
        {
            HoldZoomKey(true);
            yield return Frames(20);
            Check(!orbit.ViewZoomActive, "a dialog keeps V from the view");
            HoldZoomKey(false);
            yield return Press(Key.Escape);
            yield return Frames(4);
        }
        else Check(false, "? opens the shortcut sheet");

        // A shot is shown while V is held, and the shot must cancel the zoom and widen the lens
        // above 20°.
        hud.SetInterfaceHiddenForTest(true);
        HoldZoomKey(true);
        yield return new WaitForSecondsRealtime(0.5f);
        var shots = ShotView.For(orbit);
        var (siteX, siteZ) = SiteFrame.FromUnity(plantMiddle);
        // The shot stands 10 m off the plant on both site axes, 5 m above the ground.
        shots.Show(new SiteShots.Shot
        {
            id = "view-zoom",
            x = siteX + 10f,
            z = siteZ + 10f,
            heightAboveGroundMeters = 5f,
            headingDegrees = 0f,
            pitchDegrees = -5f,
            horizontalFovDegrees = 76f
        }, bootstrap.GroundY);
        yield return Frames(4);
        Check(!orbit.ViewZoomActive && lens.fieldOfView > 20f, $"a shot ends the view zoom ({lens.fieldOfView:0.0}°)");
        HoldZoomKey(false);
        yield return Frames(2);
        shots.Leave();
        yield return Frames(4);
        // After the shot is left, the field of view must exactly equal the one read before any
        // hold.
        Check(lens.fieldOfView == restFov,
            $"the field of view after the shot is the one before the hold ({lens.fieldOfView:0.00}°)");

        yield return Dolly(25f);
        // The follow target is a local copy of the plant centre, so the followed point is fixed.
        var stands = plantMiddle;
        orbit.StartFollow("view zoom test", () => stands);
        yield return new WaitForSecondsRealtime(2f);
        var followPosition = lens.transform.position;
        var followRotation = lens.transform.rotation;
        PointAt(PlantOnScreen(), 0f);
        yield return Frames(2);
        HoldZoomKey(true);
        yield return new WaitForSecondsRealtime(0.6f);
        // While following, the allowed movement is 5 cm, looser than the 1 mm used without
        // following.
        Check((lens.transform.position - followPosition).magnitude < 0.05f,
            $"following: the camera stays ({(lens.transform.position - followPosition).magnitude * 100f:0.0} cm)");
        HoldZoomKey(false);
        // After release, the view must come back to within 5 cm and 0.2° of where following held
        // it.
        yield return WaitFor(ViewCameBack, 6f);
        Check((lens.transform.position - followPosition).magnitude < 0.05f
            && Quaternion.Angle(lens.transform.rotation, followRotation) < 0.2f,
            $"following: the view comes back ({Quaternion.Angle(lens.transform.rotation, followRotation):0.00}°)");
        orbit.StopFollow("test");

        // Only when -viewZoomClip is given: 20 frames before the hold, 50 during it and 30 after,
        // written to a clip folder under CaptureDirectory.
        var clipDirectory = LaunchArguments.Has("-viewZoomClip") ? CaptureDirectory : null;
        if (clipDirectory != null)
        {
            Directory.CreateDirectory(Path.Combine(clipDirectory, "clip"));
            yield return Dolly(25f);
            PointAt(PlantOnScreen(), 0f);
            clipFrame = 0;
            yield return RecordClip(20);
            HoldZoomKey(true);
            yield return RecordClip(50);
            HoldZoomKey(false);
            yield return RecordClip(30);
            Debug.Log($"SelfTest: view zoom clip: {clipFrame} frames");
        }

        hud.SetInterfaceHiddenForTest(false);
        // Selecting the orchid's cell lets R ask the raze question.
        controller.ApplySelection(new[] { mapCell.index }, SiteController.SelectOp.Replace, true);
        yield return Frames(3);
        yield return Press(Key.R);
        Check(controller.PendingRaze != null, "R asks the raze question");
        // The V press that answers the question must not also start a zoom, which is checked after
        // a further wait.
        HoldZoomKey(true);
        yield return WaitFor(RazeAnswered, 3f);
        Check(controller.PendingRaze == null, "V answers the raze question");
        yield return new WaitForSecondsRealtime(SwayCalmLevel);
        Check(!orbit.ViewZoomActive, $"the V that answered it starts no view zoom (power {orbit.ViewZoomPower:0.00})");
        HoldZoomKey(false);
        yield return Frames(3);
        // A fresh press after the release must start the zoom. The test waits for it to end before
        // unfreezing animals.
        HoldZoomKey(true);
        yield return WaitFor(ZoomActive, 6f);
        Check(orbit.ViewZoomActive, "the next press of V starts it");
        HoldZoomKey(false);
        yield return WaitFor(ZoomEnded, 6f);
        yield return SetAnimalsFrozen(false, "view zoom");

        // The test's own helpers.
        IEnumerator WaitAfterPlacing() => WaitFor(() => controller.Session.Pending.Count == 0, 10f);
        // Stands the orbit off the plant at that distance, facing it, and lets the view settle.
        IEnumerator Dolly(float distance)
        {
            orbit.Frame(plantMiddle, distance, 0.05f, yaw);
            yield return Frames(frames);
        }
        // The lens's pixels to the window's, where the pointer and touches land.
        Vector2 ToTouch(Vector2 at) => new Vector2(at.x * Screen.width / lens.pixelWidth, at.y * Screen.height / lens.pixelHeight);
        void PointAt(Vector2 at, float scroll) =>
            InputSystem.QueueStateEvent(mouse, new MouseState { position = ToTouch(at), scroll = new Vector2(0f, scroll) });
        float PlantPixelHeight() =>
            ((Vector2)lens.WorldToScreenPoint(plantMiddle + Vector3.up * plantHeight * 0.5f) - (Vector2)lens.WorldToScreenPoint(plantMiddle - Vector3.up * plantHeight * 0.5f)).magnitude;
        IEnumerator Record(string what)
        {
            Debug.Log($"SelfTest: view zoom {what}: field of view {lens.fieldOfView:0.00}°, power {orbit.ViewZoomPower:0.0}, the plant at {PlantOnScreen()}, {PlantPixelHeight():0} px tall");
            yield return null;
        }
        IEnumerator RecordClip(int count)
        {
            for (var i = 0; i < count; i++) yield return SaveWindow($"clip/f{clipFrame++:0000}");
        }
        bool ZoomNarrowed() => orbit.ViewZoomPower > 7f;
        bool ViewCameBack() => !orbit.ViewZoomActive && lens.fieldOfView == restFov;
        bool RazeAnswered() => controller.PendingRaze == null;
        bool ZoomActive() => orbit.ViewZoomActive;
        bool ZoomEnded() => !orbit.ViewZoomActive;
        // After the release the view eases back to the pose it had before the hold.
        IEnumerator ReleaseReturns(string what, Vector3 position, Quaternion rotation, float distance)
        {
            yield return WaitFor(ViewCameBack, 6f);
            Check(ViewCameBack() && (lens.transform.position - position).sqrMagnitude < 1e-06f
                  && Quaternion.Angle(lens.transform.rotation, rotation) < 0.2f && Mathf.Approximately(orbit.Distance, distance),
                  $"{what}: the release eases the view back ({lens.fieldOfView:0.00}° of {restFov:0.00}°, {Quaternion.Angle(lens.transform.rotation, rotation):0.00}° turned)");
        }
    }

    /// Where the zoomed plant's middle shows in the window, in pixels.
    Vector2 PlantOnScreen() => lens.WorldToScreenPoint(plantMiddle);

    /// Puts the view-zoom key, V, down or lets it up, as a keyboard state event.
    void HoldZoomKey(bool down) => InputSystem.QueueStateEvent(keyboard, down ? new KeyboardState(Key.V) : new KeyboardState());
}
}
