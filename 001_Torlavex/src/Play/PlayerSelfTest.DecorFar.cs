/*
 * Runs the in-game checks for far decoration, server answers, spotlight tilt and the decoration
 * tray. The far pass renders the same view with the distant dots shown and then hidden, and
 * compares the frames pixel by pixel and by their most common colour. Small helper classes hold
 * one captured value each, such as an item id, a record number, a cell or a pose, and expose it as
 * a LINQ predicate, a lookup or a render callback. AuthorityWait polls the session's
 * pending-action queue. DecorBarRun carries the tray run's state, such as placed records and
 * remembered tray and Height boxes, between its checks.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
  public sealed partial class PlayerSelfTest : MonoBehaviour
  {
    private sealed partial class DecorFarPass
    {
        public PlayerSelfTest owner;
        public Camera camera;
        public List<Renderer> dots;
        public bool saving;
        public bool dotsDrew;

// Drops dots whose renderer has gone since the list was made, so the pass reads live ones.
void Prepare() => dots.RemoveAll(d => d == null);

/// <summary>
/// Renders a baseline with every dot enabled, then two frames with every dot forced off. Dot-caused
/// change is the baseline-to-hidden difference minus the difference between the two hidden frames,
/// which measures frame noise. The pass also fails if one colour bin holds more than
/// DecorFarMostInOneBin of the baseline.
/// </summary>
internal IEnumerator DecorFar(string label)
{
    Prepare();
    yield return Frames(15);
    yield return ExposureSettle.Until(camera, owner.bootstrap.Lighting);
    foreach (var d in dots) {
        d.forceRenderingOff = false;
    }
    // The first frame after re-enabling the dots is discarded, so the baseline comes from the
    // render that follows.
    owner.DecorFarFrame(camera, null);
    var baseline = owner.DecorFarFrame(camera, saving ? "decorfar-" + label + "-offscreen" : null);
    var seen = dots.Where(d => d.isVisible).ToList();
    var spots = owner.DecorFarSpots(camera, seen);
    // Records each dot's flag so the finally block restores it even if a render throws.
    var worn = dots.Select(d => d.forceRenderingOff).ToList();
    Color32[] offA, offB;
    try {
        foreach (var d in dots) {
            d.forceRenderingOff = true;
        }
        offA = owner.DecorFarFrame(camera, null);
        offB = owner.DecorFarFrame(camera, null);
    } finally {
        for (var i = 0; i < dots.Count; i++) {
            dots[i].forceRenderingOff = worn[i];
        }
    }
    var changed = DecorFarChanged(baseline, offA);
    var still = DecorFarChanged(offA, offB);
    // Clamped at zero because noise can exceed the baseline difference; e.g. changed 1200 and
    // still 200 give moved 1000.
    var moved = Mathf.Max(0, changed - still);
    var changedNearSpots = owner.DecorFarChangedNear(baseline, offA, spots);
    var stillNearSpots = owner.DecorFarChangedNear(offA, offB, spots);
    var (binFraction, binColour) = DecorFarLargestBin(baseline);
    // Only logged, to show whether the dominant colour comes from the dots or from the scene
    // behind them.
    var binAlone = DecorFarLargestBin(offA).Item1;
    Debug.Log($"SelfTest: far dots {label}: camera ({camera.transform.position.x:0.0}, {camera.transform.position.y:0.0}, {camera.transform.position.z:0.0}); dots in view and in their tier {seen.Count} of {dots.Count}; with the dots {changed} pixels differ ({100f * changed / baseline.Length:0.00} %), two frames without them {still}; at the dots' places {changedNearSpots}, and {stillNearSpots} without them; largest bin {100f * binFraction:0.0} % at ({binColour.r}, {binColour.g}, {binColour.b}), without the dots {100f * binAlone:0.0} %.");
    owner.Check(moved / (float)baseline.Length <= DecorFarMostChanged, $"{label}: the far dots change only a few pixels ({moved} of {baseline.Length} beyond the frames' own {still}; a wall changes a third or more)");
    owner.Check(binFraction <= DecorFarMostInOneBin, $"{label}: no one colour fills the frame ({100f * binFraction:0.0} % at ({binColour.r}, {binColour.g}, {binColour.b}), limit {50f:0} %)");
    // Accumulates across passes: once any pass sees dots and more change near their spots than
    // noise there, it stays true.
    dotsDrew = dotsDrew || (seen.Count > 0 && changedNearSpots > stillNearSpots);
    if (saving) {
        // Waits three frames before saving the window capture.
        yield return Frames(3);
        yield return owner.SaveWindow("decorfar-" + label);
    }
}
    }

    /// <summary>
    /// Matches decor records whose "item" string equals the captured id; a missing field reads as
    /// null and does not match a non-null id.
    /// </summary>
    private sealed class ItemMatch
    {
        public string id;

        internal bool HasItem(JObject i)
        {
            return (string)i["item"] == id;
        }
    }

    private sealed class CellMatch
    {
        public SiteData.Cell cell;

        /// <summary>
        /// Compares only the tuple's first element with the cell index; the other two elements are
        /// ignored.
        /// </summary>
        internal bool InCell((string, long, string) p)
        {
            return p.Item1 == cell.index;
        }
    }

    private sealed class AuthorityWait
    {
        public SiteController controller;
        public PlayerSelfTest owner;

        internal JObject[] DecorIn(SiteData.Cell cell)
        {
            // Yields an empty array when the hex, its decor or its items are missing or not an
            // array; non-object entries are dropped.
            return (WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray ?? new JArray()).OfType<JObject>().ToArray();
        }

        internal IEnumerator AwaitAuthority()
        {
            // Uses real time, so a changed time scale does not stretch the 15 s limit.
            var until = Time.realtimeSinceStartup + 15f;
            while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until) {
                yield return null;
            }
            // A timeout fails the check but does not stop the run; the four-frame wait below
            // follows either way.
            if (controller.Session.Pending.Count > 0) {
                owner.Check(false, $"the authority answers within 15 s ({controller.Session.Pending.Count} actions waiting)");
            }
            yield return Frames(4);
        }
    }

    private sealed class PotMatch
    {
        public string pot;

        internal bool IsPot(JObject i)
        {
            return (string)i["item"] == pot;
        }
    }

    private sealed class FlowerMatch
    {
        public string flower;

        internal bool IsFlower(JObject i)
        {
            return (string)i["item"] == flower;
        }

        internal bool IsFlowerEntry(Decor.Entry entry)
        {
            return entry.Id == flower;
        }
    }

    private sealed class SeatLookup
    {
        public DecorView decor;
        public string key;
        public long n;

        internal Vector3? SeatEye()
        {
            // Flattens the seat groups and takes the first seat with the key; null when none
            // matches.
            return decor.Seats.SelectMany(seats => seats).FirstOrDefault(seat => seat.Id == key)?.Eye;
        }

        internal bool HasNumber(JObject i)
        {
            // A record without "n" converts to null and so never matches.
            return (long?)i["n"] == n;
        }
    }

    private sealed class AimShot
    {
        public PlayerSelfTest owner;
        public Vector3 subject;
        public Transform eye;
        public DecorView decor;

        internal void Aim(float pitch, float yaw)
        {
            // Always aims from a distance of 2 around the captured subject.
            owner.AimAt(subject, 2f, pitch, yaw);
        }

        internal float StandHeight(Vector3 point)
        {
            // Converts the Unity point to site x and z before asking the decor for the standing
            // height there.
            var (x, z) = SiteFrame.FromUnity(point);
            return decor.StandY(x, z);
        }
    }

    private sealed class EyeHold
    {
        public Vector3 stand;
        public Quaternion turn;
        public AimShot shot;

        /// <summary>
        /// Its parameters fit a per-camera render callback; only the render of the shot's eye is
        /// touched, and that eye is pinned to the held pose.
        /// </summary>
        internal void HoldEye(ScriptableRenderContext context, Camera rendered)
        {
            if (rendered.transform == shot.eye) {
                shot.eye.SetPositionAndRotation(stand, turn);
            }
        }
    }

    private sealed class ViewTour
    {
        public DecorView decor;
        public PlayerSelfTest owner;
        public Transform eye;
        public (string, float, Action, Vector3)[] views;
        public float spotX;
        public float spotZ;

        internal float StandY(float x, float z)
        {
            return decor.StandY(x, z);
        }

        internal void Place(float targetX, float targetZ, float distance, float yaw, float pitch, Vector3 stand)
        {
            owner.bootstrap.CameraController.Frame(SiteFrame.ToUnity(targetX, StandY(targetX, targetZ), targetZ), distance, pitch * Mathf.Deg2Rad, yaw * Mathf.Deg2Rad);
            // Set after framing, so the given stand is the last position written to the eye here.
            eye.position = stand;
        }

        internal void ShowFirst()
        {
            // Pairs a fixed framing with the first view's stand; ShowSecond does the same for the
            // second view.
            Place(-164.95f, 2.75f, 3f, 161.92f, 14.32f, views[0].Item4);
        }

        internal void ShowSecond()
        {
            Place(-166.77f, 7.42f, 3f, 278.63f, 75.63f, views[1].Item4);
        }

        internal bool NearSpot(SiteData.Cell c)
        {
            // Squared distance avoids a square root; 144 means within 12 units, so dx 9 and dz 8
            // give 145 and fall outside.
            return (c.x - spotX) * (c.x - spotX) + (c.z - spotZ) * (c.z - spotZ) < 144f;
        }
    }

    private sealed class NumberMatch
    {
        public long n;

        internal bool HasNumber(JObject i)
        {
            return (long?)i["n"] == n;
        }
    }

    private sealed class LiftLookup
    {
        public SiteController controller;
        public string at;
        public long n;

        internal JToken Lift()
        {
            var items = WorldCells.Hex(controller.World, at)?["decor"]?["items"] as JArray;
            if (items == null) {
                return null;
            }
            // Null when no record has the number or when that record has no "lift".
            return items.OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == n)?["lift"];
        }
    }

    // The decoration Height steps' own helpers (DecorHeightSteps): the state they share is the
    // partial class's fields; these were lifted into a closure class, DecorBarRun, that nothing built.
    internal IEnumerator PressKeyTimes(Key key, int times)
    {
        // Each press finishes before the next starts.
        for (var i = 0; i < times; i++) {
            yield return Press(key);
        }
    }

    internal JArray DecorIn(SiteData.Cell cell)
    {
        return WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray ?? new JArray();
    }

    internal JObject DecorRecord((SiteData.Cell, long) at)
    {
        // Null when the cell holds no record with that number.
        return DecorIn(at.Item1).OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == at.Item2);
    }

    internal void StandNear(float x, float y, float z, float distance)
    {
        bootstrap.CameraController.Frame(SiteFrame.ToUnity(x, y, z), distance, GrassStreakRows, CloseLookDown);
    }

    internal Vector2 ScreenPoint(Vector3 world)
    {
        var screen = fieldCamera.WorldToScreenPoint(world);
        return new Vector2(screen.x, screen.y);
    }

    internal string WhatIsAt(Vector2 at)
    {
        return hud.InterfaceAt(at) ? "; " + WorldTapDiagnostics(at) : "";
    }

    internal bool Tappable(Vector2 at)
    {
        return OnScreen(at) && !hud.InterfaceAt(at);
    }

    internal IEnumerator ChooseStep(string n, string w)
    {
        return PressDecorButton(n, w);
    }

    internal Vector3 DrawnPosition((SiteData.Cell, long) at)
    {
        var drawn = view.Decor.DrawnAt(at.Item1.index, at.Item2);
        // A record that is not drawn reads as the origin, so callers cannot tell it from a
        // real position at zero.
        return drawn.HasValue ? drawn.Value.Item1 : Vector3.zero;
    }

    internal VisualElement HeightButton()
    {
        return InterfaceElementAny(e => e.name == prefix + "-height");
    }

    internal bool IsHeight(VisualElement e)
    {
        return e.name == prefix + "-height";
    }

    internal bool HeightShown()
    {
        var height = HeightButton();
        if (height == null || height.resolvedStyle.visibility != Visibility.Visible) {
            return false;
        }
        // Walks the ancestors, because a hidden parent leaves the button's own visibility
        // reading Visible.
        for (var e = height; e != null; e = e.parent) {
            if (e.resolvedStyle.display == DisplayStyle.None) {
                return false;
            }
        }
        return true;
    }

    internal bool HeightEnabled()
    {
        var height = HeightButton();
        return height != null && height.enabledInHierarchy;
    }

    internal string StatusLine()
    {
        return (InterfaceElementAny(e => e.name == prefix + "-status") as Label)?.text;
    }

    internal bool IsStatus(VisualElement e)
    {
        return e.name == prefix + "-status";
    }

    internal int? HeightValue()
    {
        return controller.DecorHeightShown?.Item2;
    }

    internal float LiftOverGround((SiteData.Cell, long) at, JObject record)
    {
        // Record x and z are stored in hundredths, so x 250 is 2.5 units from the cell; the
        // result is the drawn height above the item's ground pose.
        return DrawnPosition(at).y - view.Decor.GroundPose((string)record["item"], at.Item1.x + (long)record["x"] / 100f, at.Item1.z + (long)record["z"] / 100f, (int)(long)record["yaw"]).Item1.y;
    }

    internal Vector3? BeamOf((SiteData.Cell, long) at)
    {
        var lights = view.Decor.Lights;
        if (lights == null) {
            return null;
        }
        // Takes the direction of the first spot lying within 0.6 of the record's drawn
        // position; null when there are no lights or no spot that close.
        return lights.SpotsForTest().Where(s => Vector3.Distance(s.Item1, DrawnPosition(at)) < 0.6f).Select(s => (Vector3?)s.Item2).FirstOrDefault();
    }

    internal string TiltText((SiteData.Cell, long) at)
    {
        return string.Join(",", view.Decor.HeadsForTest(at.Item1.index, at.Item2).Select(h => {
            var x = h.localEulerAngles.x;
            // Local angles come back in 0 to 360, so 330 is first mapped to -30; the heads
            // pitch by the negative tilt, so this prints 30.
            return Mathf.RoundToInt(-(x > 180f ? x - 360f : x)).ToString();
        }));
    }

    internal bool TiltDrawn((SiteData.Cell, long) at, int tilt)
    {
        var heads = view.Decor.HeadsForTest(at.Item1.index, at.Item2);
        // DeltaAngle handles the wrap at 360; false when there are no heads.
        return heads != null && heads.Count > 0 && heads.All(h => Mathf.Abs(Mathf.DeltaAngle(h.localEulerAngles.x, -tilt)) < 0.5f);
    }

    // A direction's angle over level, in degrees.
    static float Elevation(Vector3 direction) => Mathf.Asin(Mathf.Clamp(direction.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;

    internal void CheckTilt((SiteData.Cell, long) at, int tilt, string state)
    {
        Check(TiltDrawn(at, tilt), $"{state}: the spotlight's head joints stand at the tilt ({tilt} degrees; {TiltText(at)})");
        var beam = BeamOf(at);
        // The beam's elevation must lie within ClickRiseRatio degrees of the wanted tilt.
        Check(beam.HasValue && Mathf.Abs(Elevation(beam.Value) - tilt) < ClickRiseRatio, $"{state}: its beam follows the tilt over level ({(beam.HasValue ? Elevation(beam.Value) : float.NaN):0.0} degrees; {tilt} wanted)");
    }

    internal float PixelsPerMetre((SiteData.Cell, long) at)
    {
        var foot = view.Decor.FootOf(at.Item1.index, at.Item2) ?? DrawnPosition(at);
        var onScreen = fieldCamera.WorldToScreenPoint(foot);
        var across = ((Vector2)fieldCamera.WorldToScreenPoint(foot + fieldCamera.transform.right) - (Vector2)onScreen).magnitude;
        // Pixels per world unit at the foot: the larger of one unit's height on screen and a
        // third of one unit's width, never below 1. For example, 40 up and 90 across give 40.
        return Mathf.Max(1f, fieldCamera.WorldToScreenPoint(foot + Vector3.up).y - onScreen.y, across / 3f);
    }

    internal Vector2 Pointer()
    {
        return mouse.position.ReadValue();
    }

    internal void FrameArea()
    {
        // Targets ground height 3 units from the area along toEye, at distance 8.
        StandNear(area.x + toEye.x * 3f, bootstrap.GroundY(area.x, area.z), area.z + toEye.y * 3f, 8f);
    }

    internal void KeepBench((SiteData.Cell, long) at)
    {
        benchAt = at;
    }

    internal void KeepSpot((SiteData.Cell, long) at)
    {
        spotAt = at;
    }

    internal void KeepLantern((SiteData.Cell, long) at)
    {
        lanternAt = at;
    }

    internal void KeepPatio((SiteData.Cell, long) at)
    {
        patioAt = at;
    }

    internal bool IsDecorTray(VisualElement e)
    {
        // The touch layout's tray has a different element name than the desktop bar.
        return e.name == (touch ? "frame-decor" : "decor-bar");
    }

    internal void Stage(string state)
    {
        var box = tray.worldBound;
        // Sums the width, height and y differences; the tray's x is not compared.
        Check(Mathf.Abs(box.width - trayBox.width) + Mathf.Abs(box.height - trayBox.height) + Mathf.Abs(box.y - trayBox.y) < 0.1f, $"the tray keeps its box in {state} ({tray.worldBound}, was {trayBox})");
        // In option D a hidden Height is skipped. Its first visible box becomes the reference
        // for later states, while other options compare with heightBox.
        if (optionD && !HeightShown()) {
            return;
        }
        if (optionD) {
            heightBoxD ??= HeightButton().worldBound;
        }
        var was = heightBoxD ?? heightBox;
        Check((HeightButton().worldBound.position - was.position).magnitude < 0.1f, $"Height keeps its place in {state} ({HeightButton().worldBound}, was {was})");
    }

    internal string StatusFor(string height)
    {
        return touch ? height + ". Drag up or down." : height + " - Click to set or Esc to cancel";
    }

    internal float BenchTop()
    {
        var bounds = view.Decor.DrawnBounds(benchAt.Item1.index, benchAt.Item2, null);
        // NaN when the bench has no drawn bounds, so any comparison with it fails.
        return bounds.HasValue ? bounds.Value.max.y : float.NaN;
    }

    /// <summary>Rests the pointer on a screen point.</summary>
    internal IEnumerator PointAt(Vector2 screen) => MoveMouse(screen);

    /// <summary>Where Height's button stands on the screen.</summary>
    internal Vector2 HeightButtonPoint() => PanelCenter(HeightButton());

    /// <summary>Presses a decoration button by name, a tap under touch and a click otherwise.</summary>
    internal IEnumerator PressDecorButton(string name, string what) => Act(InterfaceElementAny(e => e.name == name), what);

    /// <summary>Waits until the session has nothing pending.</summary>
    internal IEnumerator AwaitIdle() => WaitFor(() => controller.Session.Pending.Count == 0, 10f);

    /// <summary>Nothing selected.</summary>
    internal void ClearSelection() => controller.ClearSelection();

    /// <summary>A picture of the step, beside the run's other captures.</summary>
    internal IEnumerator DecorShot(string name) => Snapshot(name);

    /// <summary>A drawn height agrees with the wanted one within 6 mm.</summary>
    internal static bool Near(float drawn, float wanted) => Mathf.Abs(drawn - wanted) < 0.006f;

    // The touch layout's decoration cells (Hud's frame-decor cells) and the desktop bar's controls.
    internal static bool IsMoveButton(VisualElement e) => e.name == "frame-decor-move";
    internal static bool IsMoveButtonShown(VisualElement e) => IsMoveButton(e) && Visible(e);
    internal static bool IsSetButton(VisualElement e) => e.name == "frame-decor-set";
    internal static bool IsCancelButton(VisualElement e) => e.name == "frame-decor-cancel";
    internal static bool IsRemoveButton(VisualElement e) => e.name == "frame-decor-remove";
    internal static bool IsTurnButton(VisualElement e) => e.name == "frame-decor-turn-left" || e.name == "frame-decor-turn-right";
    internal static bool IsTurnControl(VisualElement e) => e.name == "decor-turn-left" || e.name == "decor-turn-right";
    internal static bool IsMoveControl(VisualElement e) => e.name == "decor-move";
  }
}
