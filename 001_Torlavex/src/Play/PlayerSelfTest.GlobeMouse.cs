/*
 * Runs the globe's mouse checks as one coroutine, in a fixed order. It first puts the planetary
 * view at a set distance and finds a screen point that the interface does not cover. Then it
 * drives drags and clicks through Click, which reports the turn it measured in the one-slot turn
 * array. The clicks field counts what OnClick receives while it is subscribed to input.Clicked, so
 * every exit after the subscription unsubscribes first. The last part zooms and turns the globe
 * until the Pacific Flight outline has a free point inside it. It then checks that a drag ending
 * on the project does not pick it and that a click does.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest : MonoBehaviour {
        int clicks;
        Torlavex.Globe.GlobeData.Project project;
        System.Collections.Generic.List<UnityEngine.Vector2> outline;

        /// <summary>
        /// The mouse on the globe: the globe holding still while idle, a right drag
        /// turning it, a middle drag and an Option + right drag rolling it, a left drag
        /// turning it without a click, a right click not moving it, a left drag that
        /// ends on a project not picking it, and a left click on a project picking it.
        /// </summary>
        IEnumerator GlobeMouseTest() {
            var director = bootstrap.Director;
            Check(director != null, "the travel director exists");
            if (director == null) yield break;

            director.ReturnToGlobe();
            // WaitFor gives up after 30 seconds, so the Check below is what records a failure to
            // reach the globe.
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Traveling && !director.Cover.Active, 30f);
            Check(director.Current == GameDirector.Mode.Globe, "the globe button returns to the planetary view");

            var input = director.GlobeInput;
            // The expected turn below divides by nothing smaller than this height, so the test
            // waits for a real viewport before measuring.
            yield return WaitFor(() => input.ViewportHeight > 1f, 10f);

            input.SetMeters(GlobeMath.RadiusToMeters(3.15f));
            yield return Frames(10);
            yield return Snapshot("globe-mouse-before");

            var middle = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // The candidates are tried in order and the first uncovered one is kept; if all are
            // covered, middle stays at the last candidate and sampled stays false.
            bool sampled = false;
            // A point the interface covers is not usable.
            foreach (var p in new[] { (0.5f, 0.5f), (0.5f, 0.6f), (CloseLookDown, 0.5f), (0.6f, 0.5f),
                                      (0.5f, CloseLookDown), (CloseLookDown, 0.6f), (0.6f, 0.6f), (0.45f, 0.7f),
                                      (SwayCalmLevel, 0.5f), (0.7f, 0.5f) }) {
                middle = new Vector2(Screen.width * p.Item1, Screen.height * p.Item2);
                InputSystem.QueueStateEvent(mouse,
                    new MouseState { position = middle }, -1.0);
                // Two frames let the queued pointer position reach the input before PointerBlocked
                // is asked.
                yield return Frames(2);
                if (!input.PointerBlocked()) { sampled = true; break; }
            }
            Debug.Log($"SelfTest: globe point {middle} (screen {Screen.width}×{Screen.height}); " +
                      $"over the interface {director.Interface.PointerOverInterface(false)}, " +
                      $"dialog {director.Interface.DialogOpen}, cover {director.Cover.Amount:0.00}, " +
                      $"mouse inside {Torlavex.UI.FixedCanvas.MouseInside}, globe input on " +
                      $"{input.enabled}.");
            Check(sampled, "found a point over the Earth that the interface does not cover");

            // Only clicks counted from here on matter; later checks compare against a snapshot of
            // this counter.
            clicks = 0;
            input.Clicked += OnClick;
            // An iterator cannot take out parameters, so Click hands back its measured turn
            // through this one-element array.
            var turn = new (float, float)[1];

            // Left alone, the globe must not drift.
            var idle = director.Globe.Orientation;
            yield return Frames(20);
            // The difference from the idle orientation is taken so any rotation shows up as one
            // angle; ToAngleAxis gives 0 to 360 degrees, and folding with 360 minus the angle
            // makes 359.98° count as 0.02°.
            var drift = director.Globe.Orientation * Quaternion.Inverse(idle);
            drift.ToAngleAxis(out float angle, out _);
            Check(Mathf.Min(angle, 360f - angle) < 0.05f,
                  $"the globe holds still while idle ({angle:0.000}°)");

            // This is the turn a drag of WatchSeconds units should give: the distance divided by
            // the interface scale (floored at 0.01 so it never divides by zero), times radians per
            // pixel at the current distance. The drag passes if its first value lies between half
            // of per and ClickRiseRatio times per.
            float per = WatchSeconds / Mathf.Max(0.01f, input.InterfaceScale())
                      * GlobeMath.DragRadiansPerPixel(director.Globe.Distance, input.ViewportHeight);
            yield return Click(MouseButton.Right, false, new Vector2(WatchSeconds, 0f), turn);
            Check(turn[0].Item1 > 0.5f * per && turn[0].Item1 < ClickRiseRatio * per && turn[0].Item2 < SwayCalmLevel,
                  $"a right drag turns the Earth under the pointer, the site's pan " +
                  $"({Describe(turn[0])}; expected {per:0.000} rad)");
            yield return Snapshot("globe-mouse-right-drag");
            // A vertical middle drag counts as a roll when its second value exceeds 0.9, unlike a
            // turn, which must keep it under SwayCalmLevel.
            yield return Click(MouseButton.Middle, false, new Vector2(0f, ShotPanSpeed), turn);
            Check(turn[0].Item1 > 0.05f && turn[0].Item2 > 0.9f,
                  $"a middle drag rolls the Earth about the view's center, the site's turn " +
                  $"({Describe(turn[0])})");
            yield return Click(MouseButton.Right, true, new Vector2(0f, ShotPanSpeed), turn);
            Check(turn[0].Item1 > 0.05f && turn[0].Item2 > 0.9f,
                  $"an Option + right drag rolls the Earth too ({Describe(turn[0])})");

            // A left drag turns the Earth too; its release is a drag and not a click.
            int noted = clicks;
            yield return Click(MouseButton.Left, false, new Vector2(WatchSeconds, 0f), turn);
            Check(turn[0].Item1 > 0.5f * per && turn[0].Item1 < ClickRiseRatio * per && turn[0].Item2 < SwayCalmLevel
                  && clicks == noted,
                  $"a left drag turns the Earth as the right drag does, and is not a click " +
                  $"({Describe(turn[0])}; expected {per:0.000} rad)");
            // A zero-length right press must neither move the globe by more than 0.002 nor raise
            // Clicked.
            yield return Click(MouseButton.Right, false, Vector2.zero, turn);
            Check(turn[0].Item1 < 0.002f && clicks == noted,
                  $"a right click without a drag does not move the globe ({Describe(turn[0])})");
            yield return Snapshot("globe-mouse-after");

            project = director.Globe.Data.ProjectById("pacific-flight");
            Check(project != null && project.boundary.Count > 2, "the globe has the Pacific Flight outline");
            // This is the same test as the Check above (a count of 3 or more); OnClick is removed
            // before leaving so it does not outlive the test.
            if (project == null || project.boundary.Count < 3) {
                input.Clicked -= OnClick;
                yield break;
            }

            // Face the project and zoom in until its outline is wide enough to drag on.
            outline = new List<Vector2>();
            float apparent = 0;
            // Distances run from far to near, and the loop stops at the first one where the
            // outline's narrower side reaches WatchSeconds; if none does, it ends at 2500 m.
            foreach (double meters in new double[] { 20000, 10000, 6000, 4000, 2500 }) {
                input.Interrupt();
                // Each step turns the project's center onto Vector3.forward again before zooming
                // in.
                director.Globe.Orientation = GlobeMath.FromUnitVectors(
                    GlobeMath.LatLonToSphere(project.center.lat, project.center.lon, 1d).normalized,
                    Vector3.forward);
                input.SetMeters(meters);
                yield return Frames(4);
                RefreshOutline();
                // The size is only measured when the projected outline has one point per boundary
                // vertex.
                if (outline.Count == project.boundary.Count) {
                    var bbox = outline.Max(p => p.x) - outline.Min(p => p.x);
                    var bboy = outline.Max(p => p.y) - outline.Min(p => p.y);
                    apparent = Mathf.Min(bbox, bboy);
                    if (apparent >= WatchSeconds) break;
                }
            }

            // Turn the globe about until a free point inside the outline turns up.
            var spot = new Vector2?[1];
            // Each offset is applied to this saved orientation, not added to the last one, so the
            // six tries are independent.
            var start = director.Globe.Orientation;
            Vector2? free = null;
            foreach (var (dx, dy) in new[] { (0f, 0f), (160f, -120f), (160f, 0f), (0f, -120f),
                                             (-160f, -120f), (160f, WatchSeconds) }) {
                director.Globe.Orientation = GlobeMath.DragGlobe(start, dx, dy,
                    GlobeMath.DragRadiansPerPixel(director.Globe.Distance, input.ViewportHeight));
                yield return Frames(4);
                // FindFreePoint writes its result into spot[0], the same one-slot pattern as turn.
                yield return FindFreePoint();
                free = spot[0];
                if (free.HasValue) break;
            }
            Debug.Log($"SelfTest: the Pacific Flight outline is {apparent:0} px across at " +
                      $"{input.Meters:0} m; a free point inside it: {free?.ToString() ?? "none"}.");
            Check(free.HasValue, "found a point inside the Pacific Flight outline that the interface does not cover");
            if (!free.HasValue) {
                input.Clicked -= OnClick;
                yield break;
            }

            // A left drag that ends on the project turns the Earth and picks nothing.
            var point = free.Value;
            noted = clicks;
            RefreshOutline();
            // The vertex mean before the drag is the reference for how far the outline moves.
            var centroid = outline.Aggregate(Vector2.zero, (a, b) => a + b) / outline.Count;
            yield return Click(MouseButton.Left, false, new Vector2(30f, 20f), turn, point);
            yield return Frames(20);
            RefreshOutline();
            // The drag is 30, 20 px, about 36 px long, so a shift above 18 px means the Earth
            // followed at least half of it.
            var moved = outline.Aggregate(Vector2.zero, (a, b) => a + b) / outline.Count - centroid;
            // The release point is tested against the outline after the drag, so it proves the
            // drag really ended on the project.
            bool endsOn = EyeLevel.Inside(outline, point + new Vector2(30f, 20f));
            Check(moved.magnitude > 18f && endsOn && clicks == noted
                  && !director.Traveling && director.Current == GameDirector.Mode.Globe,
                  $"a left drag that ends on a project turns the Earth and does not pick it " +
                  $"(the outline moved {moved.x:0}, {moved.y:0} px for a 30, 20 px drag; " +
                  $"ends on it: {endsOn}; {clicks - noted} click; travel {director.Traveling})");

            // A left click on the project picks it.
            yield return FindFreePoint();
            if (!spot[0].HasValue) {
                Check(false, "found a point inside the outline for the click");
            } else {
                var target = spot[0].Value;
                noted = clicks;
                yield return Click(MouseButton.Left, false, Vector2.zero, turn, target);
                yield return WaitFor(PickTaken, 5f);
                // Exactly one Clicked event must have arrived, and the pick must have started
                // travel or already reached Site mode.
                Check(clicks == noted + 1 && (director.Traveling || director.Current == GameDirector.Mode.Site),
                      $"a left click on a project picks it ({clicks - noted} click; travel " +
                      $"{director.Traveling}, {director.Current})");
            }
            // OnClick is unsubscribed here on the normal path, as at the two early exits.
            input.Clicked -= OnClick;

            void OnClick(Vector2 at) => clicks++;
            // A turn: its angle, and how near its axis lies to the view's (1 is a roll about the middle).
            static string Describe((float, float) turn) => $"{turn.Item1:0.000} rad, axis {turn.Item2:0.00} along the view";
            bool PickTaken() => director.Traveling || director.Current == GameDirector.Mode.Site;
            // Presses the button at from (or the middle), Alt held for an Option drag, slides a tenth
            // of move a frame and lets go at its end; result[0] gets the globe's turn in radians and
            // how near its axis lies to the view's.
            IEnumerator Click(MouseButton button, bool option, Vector2 move, (float, float)[] result, Vector2? from = null)
            {
                Vector2 pressAt = from ?? middle;
                InputSystem.QueueStateEvent(mouse, new MouseState { position = pressAt });
                yield return Frames(2);
                Quaternion turnedFrom = director.Globe.Orientation;
                if (option) InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.LeftAlt));
                yield return Frames(2);
                InputSystem.QueueStateEvent(mouse, new MouseState { position = pressAt }.WithButton(button, true));
                yield return Frames(2);
                for (int i = 1; i <= 10; i++)
                {
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = pressAt + move * i / 10f }.WithButton(button, true));
                    yield return null;
                }
                InputSystem.QueueStateEvent(mouse, new MouseState { position = pressAt + move });
                yield return Frames(2);
                if (option) InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                yield return Frames(3);
                (director.Globe.Orientation * Quaternion.Inverse(turnedFrom)).ToAngleAxis(out float turned, out Vector3 axis);
                if (turned > 180f) turned = 360f - turned;
                result[0] = (turned * Mathf.Deg2Rad, Mathf.Abs(Vector3.Dot(axis.normalized, Vector3.forward)));
            }
            // The project's outline in window pixels, its visible points only.
            void RefreshOutline()
            {
                outline.Clear();
                foreach (double[] vertex in project.boundary)
                {
                    (float x, float y, bool visible) = input.Project(vertex[0], vertex[1], false);
                    if (visible) outline.Add(new Vector2((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height));
                }
            }
            // The first point of a 7 × 7 grid inside the outline where the globe takes the pointer, into spot[0].
            IEnumerator FindFreePoint()
            {
                spot[0] = null;
                RefreshOutline();
                if (outline.Count < 3) yield break;
                float x0 = outline.Min(p => p.x), x1 = outline.Max(p => p.x), y0 = outline.Min(p => p.y), y1 = outline.Max(p => p.y);
                for (int j = 1; j < 8 && !spot[0].HasValue; j++)
                    for (int i = 1; i < 8 && !spot[0].HasValue; i++)
                    {
                        var p = new Vector2(Mathf.Lerp(x0, x1, i / 8f), Mathf.Lerp(y0, y1, j / 8f));
                        if (!EyeLevel.Inside(outline, p) || director.Interface.PointerOverInterfaceAt(p, false)) continue;
                        InputSystem.QueueStateEvent(mouse, new MouseState { position = p });
                        yield return Frames(2);
                        if (!input.PointerBlocked() && !input.TravelActive()) spot[0] = p;
                    }
            }
        }
    }
}
