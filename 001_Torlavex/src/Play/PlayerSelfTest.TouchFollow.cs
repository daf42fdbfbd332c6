/*
 * Runs a scripted touch-camera check on an animal that the camera follows, and holds the shared
 * state and cell tests used by the plant checks. Follow picks an animal and frames the camera on
 * it. It starts the follow, then plays synthetic touches through Stroke, Spread and a pinch loop,
 * each followed by Settle. It checks yaw, pitch, distance and eye height while the animal stays
 * near its resting viewport spot. Every gesture step yields Idle, which saves a numbered film
 * frame when clip is set. Each gesture takes fresh finger ids from the shared touchId counter.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Cell = Torlavex.World.SiteData.Cell;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        sealed partial class TouchSession
        {
            public PlayerSelfTest test;
            public CameraControl.SiteCameraController orbit;
            public Torlavex.UI.Hud hud;
            public SiteController controller;
            public string device;
            public Vector2 screen;
            public Vector2 middle;
            public int touchId;
            public int frame;
            public Rect deviceRect;
            public string layout;
            public bool clip;
            public string film;
            public float spreadPx;

            // Starts the film of this part: Idle saves its frames while a clip is taken.
            internal IEnumerator Footage(string name)
            {
                film = name;
                frame = 0;
                yield return Idle();
            }

            // Open field under a screen point: on a hex and under no interface.
            internal bool Field(Vector2 at) => !hud.InterfaceAt(at) && controller.CellAt(at) != null;

            // Frames a finger takes over a distance in pixels, 8 px a frame.
            internal static int Ceil(float px) => Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(px) / 8f));

            internal IEnumerator Follow()
            {
                // Takes the first goat whose object is active and has no deathAt entry, which also
                // passes when Item3 is null; with no match this is the default tuple, whose Item1
                // is null.
                var first = test.bootstrap.View.Goats.FirstOrDefault(g => g.Item2 != null && g.Item2.activeInHierarchy
                    && g.Item3?["deathAt"] == null);
                var dogs = test.bootstrap.View?.AdoptedDogs;
                // Dogs are searched only when no goat was found, and only dogs whose RootOf is not
                // null are taken.
                var dog = first.Item1 != null ? null
                    : dogs?.Dogs.Select(d => d.Item1).FirstOrDefault(id => dogs.RootOf(id) != null);
                var animal = first.Item1 != null ? first.Item2.transform
                    : dog != null ? dogs.RootOf(dog).transform
                    : null;
                test.Check(animal != null, $"{device}: an animal to follow is on the site ({test.bootstrap.Site?.name})");
                // The failed check above is already logged, so the follow test ends here without
                // an animal.
                if (animal == null) yield break;
                var (animalX, animalZ) = SiteFrame.FromUnity(animal.position);
                // Frames the camera on a point 4 m above the ground under the animal, not on the
                // animal's own height.
                orbit.Frame(SiteFrame.ToUnity(animalX,
                    test.bootstrap.GroundY(animalX, animalZ) + 4f, animalZ),
                    LevelColourPlantElevation, 0.7f, CloseLookDown);
                controller.FollowAnimal(first.Item1 ?? dog);
                hud.ForceRefresh();
                // The three frames let the follow and the HUD refresh take effect before Following
                // is read.
                yield return Frames(3);
                test.Check(orbit.Following, $"{device}: the follow starts ({controller.FollowingName})");

                yield return new WaitForSecondsRealtime(ClickRiseRatio);
                yield return Footage("follow-orbit");
                var lens = orbit.GetComponent<Camera>();
                // Projects a point CloseLookDown metres above the animal to viewport space and
                // keeps only x and y.
                Vector2 Shot() { var v = lens.WorldToViewportPoint(animal.position + Vector3.up * CloseLookDown); return new(v.x, v.y); }
                // This baseline is taken after the follow settles; Centred accepts a drift under
                // 0.03 viewport units from it.
                var rest = Shot();
                string Where() => $"{Shot().x * ShotPanSpeed:0.0} % across, {Shot().y * ShotPanSpeed:0.0} % up; " +
                    $"at rest {rest.x * ShotPanSpeed:0.0} %, {rest.y * ShotPanSpeed:0.0} %";
                Debug.Log($"SelfTest: touch camera, follow: {controller.FollowingName} at " +
                    $"{orbit.Distance:0.0} m; {Where()}");
                bool Centred() => orbit.Following && (Shot() - rest).magnitude < 0.03f;

                var startYaw = orbit.Yaw;
                // Tries rows at +0.08, 0, +0.16 and −0.08 screen heights from the middle and keeps
                // the first where both swipe ends are open field, else the middle row; with
                // screen.y 1000 and middle.y 500 the rows are 580, 500, 660 and 420.
                var clear = new[] { 0.08f, 0f, 0.16f, -0.08f }.Select(f => middle.y + f * screen.y).Where(y
                    => Field(new(middle.x - 0.15f * screen.x, y))
                    && Field(new(middle.x + 0.15f * screen.x, y))).DefaultIfEmpty(middle.y).First();
                var swipe = new Vector2(middle.x - 0.15f * screen.x, clear);
                var past = new Vector2(middle.x + 0.15f * screen.x, clear);
                test.Check(Field(swipe) && Field(past),
                    $"{device}: the field is open where the finger goes ({swipe}, {past})");
                yield return Stroke(swipe, past, Ceil(past.x - swipe.x));
                yield return Settle();
                // A left-to-right drag must lower yaw by more than 0.2 while the animal stays
                // centred.
                test.Check(Centred() && orbit.Yaw < startYaw - 0.2f,
                    $"{device}: one finger orbits her and keeps following (yaw {startYaw:0.00} → {orbit.Yaw:0.00}; {Where()})");

                // Two fingers drawn down are the camera's pitch, the
                // distance held.
                var pitch = orbit.Pitch;
                var distance = orbit.Distance;
                var down = new Vector2(0, -0.25f * screen.y);
                // The finger pair starts 0.12 screen heights above the middle and is dragged down
                // 0.25 screen heights.
                yield return Spread(middle + new Vector2(0, 0.12f * screen.y), spreadPx, down, RibbonPerfCount);
                yield return Settle();
                test.Check(Centred() && orbit.Pitch > pitch + 0.05f && Mathf.Abs(orbit.Distance - distance) < 0.05f,
                    $"{device}: two fingers drawn down go up over her at the same distance (pitch {pitch:0.00} → {orbit.Pitch:0.00}, {distance:0.0} → {orbit.Distance:0.0} m; {Where()})");
                // The distance is read again so the pinch is judged against the value after the
                // pitch gesture.
                distance = orbit.Distance;

                // A pinch in takes the camera farther from her.
                var a = ++touchId; var b = ++touchId;
                // The half-gap is capped at 360 px; a 1000 px wide screen gives 200 px.
                var gap = Mathf.Min(0.2f * screen.x, 360);
                var steps = Ceil(gap);
                for (var i = 0; i <= steps + 1; i++)
                {
                    // Step 0 is Began, steps 1 to steps are Moved, and step steps+1 is Ended, so
                    // the lift happens at the final spacing.
                    var phase = i == 0 ? TouchPhase.Began : i > steps ? TouchPhase.Ended : TouchPhase.Moved;
                    // Min(i, steps) holds the Ended step at the last spacing instead of lerping
                    // past it.
                    var apart = new Vector2(Mathf.Lerp(gap, gap * CloseLookDown, (float)Mathf.Min(i, steps) / steps), 0);
                    test.QueueTouch(new() { touchId = a, phase = phase,
                        position = middle - apart, pressure = phase == TouchPhase.Ended ? 0 : 1 });
                    test.QueueTouch(new() { touchId = b, phase = phase,
                        position = middle + apart, pressure = phase == TouchPhase.Ended ? 0 : 1 });
                    yield return Idle();
                }
                yield return Settle();
                // The pinch must take the distance past 1.3 times its value before the gesture.
                test.Check(Centred() && orbit.Distance > distance * 1.3f,
                    $"{device}: a pinch in goes farther from her and keeps following ({distance:0.0} → {orbit.Distance:0.0} m; {Where()})");

                // A finger along the left edge, from bottom to top, raises
                // the eye straight up.
                var band = orbit.Touches.LeftEdgeBand;
                // The edge test is skipped when a batch device screen is shorter than the screen,
                // or when the band is empty.
                if (!(Torlavex.UI.BatchDeviceScreen.Active && deviceRect.height < Screen.height)
                    && band.height > 0)
                {
                    var eye = orbit.transform.position;
                    var x = band.center.x;
                    // The ends start 6 px inside the band, then step 8 px off any HUD element
                    // while keeping at least 20 px between them.
                    var low = band.yMin + 6;
                    var high = band.yMax - 6;
                    while (high > low + 20 && hud.InterfaceAt(new(x, high))) high -= 8;
                    while (low < high - 20 && hud.InterfaceAt(new(x, low))) low += 8;
                    yield return Stroke(new(x, low), new(x, high), Ceil(high - low));
                    yield return Settle();
                    var rise = orbit.transform.position - eye;
                    // The eye must rise over 2 m, and its sideways drift must stay under 35 % of
                    // that rise.
                    test.Check(Centred() && rise.y > 2f && new Vector2(rise.x, rise.z).magnitude < 0.35f * rise.y,
                        $"{device}: the left edge raises the eye straight up over the ground and keeps following ({rise.y:0.0} m up, {new Vector2(rise.x, rise.z).magnitude:0.0} m across; {Where()})");
                }

                // Stop Follow on the Following chip ends the follow.
                var scaled = new List<(PanelSettings, float)>();
                // Under a batch device screen, the HUD and director panels are rescaled, and each
                // original scale is kept in scaled for the restore below.
                if (Torlavex.UI.BatchDeviceScreen.Active)
                {
                    scaled.Add((hud.Panel, hud.Panel.scale));
                    hud.Panel.scale = Torlavex.UI.BatchDeviceScreen.PanelPixelsWide
                        / TouchPoints(layout == "tablet");
                    var directed = test.bootstrap.Director;
                    if (directed is not null) foreach (var panel in directed.Interface.OverlayPanels.Append(directed.Interface.Panel))
                    {
                        scaled.Add((panel, panel.scale));
                        panel.scale = hud.Panel.scale;
                    }
                }
                hud.ForceRefresh();
                yield return Frames(3);

                // Only an element with the follow-stop class that SurfaceShown accepts counts as
                // the stop button.
                var stop = test.InterfaceElementAny(e => e.ClassListContains("follow-stop") && SurfaceShown(e));
                test.Check(stop != null && hud.FollowChipShown,
                    $"{device}: the Following chip shows Stop Follow");
                if (stop != null) yield return test.TapInterface(stop, "Stop Follow", true, false, null, null);

                for (var step = 0; step < HudJobsStopAsksAbove; step++) yield return Idle();
                hud.ForceRefresh();
                yield return Frames(3);
                test.Check(!orbit.Following && !hud.FollowChipShown,
                    $"{device}: Stop Follow ends the follow and the chip goes");

                // Panels destroyed in the meantime compare equal to null in Unity and are skipped.
                foreach (var (panel, scale) in scaled) if (panel != null) panel.scale = scale;
                Debug.Log($"SelfTest: touch camera, follow film: {frame} frames");
                // Deselecting leaves no selection behind for the checks that follow.
                controller.Deselect();
                yield return Frames(3);
            }

            /// <summary>
            /// One new finger goes Began at from, then steps evenly spaced Moved events ending at
            /// to, then Ended at to, one Idle after each, so the stroke spans steps+2 frames.
            /// </summary>
            internal IEnumerator Stroke(Vector2 from, Vector2 to, int steps)
            {
                var finger = ++touchId;
                yield return test.TouchEvent(finger, from, TouchPhase.Began);
                yield return Idle();
                for (var step = 1; step <= steps; step++)
                {
                    yield return test.TouchEvent(finger, Vector2.Lerp(from, to, (float)step / steps), TouchPhase.Moved);
                    yield return Idle();
                }
                yield return test.TouchEvent(finger, to, TouchPhase.Ended);
                yield return Idle();
            }

            /// <summary>
            /// One frame, saved into the film when a clip is being taken.
            /// </summary>
            internal IEnumerator Idle()
            {
                // The frame counter advances only while a clip is taken, so file names run f0000,
                // f0001 and on without gaps.
                if (clip)
                    yield return test.SaveWindow($"{film}/f{frame++:0000}");
                else
                    yield return null;
            }

            /// <summary>
            /// Two side-by-side fingers dragged through the same distance.
            /// </summary>
            internal IEnumerator Spread(
                Vector2 center, float halfSpread, Vector2 move, int steps)
            {
                var a = ++touchId; var b = ++touchId;
                var spread = new Vector2(halfSpread, 0);
                // Uses about one step per 14 points of travel, at least 4 and at most the given
                // steps; 250 px at 2 pixels per point gives 9.
                steps = Mathf.Clamp(Mathf.CeilToInt(move.magnitude / (14f * orbit.Touches.PixelsPerPoint)), 4, steps);
                // Both fingers are queued before one Idle, so the pair moves in the same frame.
                IEnumerator Moments(Vector2 at, TouchPhase phase)
                {
                    test.QueueTouch(new() { touchId = a, phase = phase,
                        position = at - spread, pressure = phase == TouchPhase.Ended ? 0 : 1 });
                    test.QueueTouch(new() { touchId = b, phase = phase,
                        position = at + spread, pressure = phase == TouchPhase.Ended ? 0 : 1 });
                    yield return Idle();
                }
                yield return Moments(center, TouchPhase.Began);
                for (var step = 1; step <= steps; step++)
                    yield return Moments(center + move * step / steps, TouchPhase.Moved);
                // The lift is queued at the full move, matching the last Moved position.
                yield return Moments(center + move, TouchPhase.Ended);
            }
        }

        sealed partial class LevelColourPlant
        {
            public PlayerSelfTest test; public SiteController controller;
            /// <summary>
            /// Each entry's Vector2 is an x,z position; Plantable needs every one to be at least
            /// clear away.
            /// </summary>
            public List<(string, Vector2)> ambient;
            public float clear;
            public IReadOnlyCollection<Cell> used;
            public string first;
            public HashSet<JobHandle> before;
            public JobHandle jobA; public Cell hexA; public SiteCameraController camera;
            public JobHandle jobB; public Cell hexB;
            public string species;

            internal bool Plantable(Cell c)
            {
                // A cell is refused if it has pasture, infrastructure, canopies, exclusions,
                // contents, ground cover or goats, or if it is not bare plantable soil.
                if (!SoilValue.BarePlantable(c) || c.pasture != null || c.infrastructure.Count > 0
                    || c.canopies.Count > 0 || c.exclusions is { Count: > 0 }
                    || !test.Empty(c) || !test.GroundCoverFree(c)
                    || controller.GoatsInCell(c.index) != 0) return false;
                // With an empty ambient list, All returns true and no distance is enforced.
                return ambient.All(a => Vector2.Distance(a.Item2, new(c.x, c.z)) >= clear);
            }

            internal List<Cell> Ring(Cell a)
            {
                var next = new HashSet<Cell>(HexSelection.Brush(a, 1, test.bootstrap.Site));
                // next.Add is false for cells already in the radius-1 brush or already taken, so
                // only the outer ring comes back, each cell once.
                return HexSelection.Brush(a, 2, test.bootstrap.Site).Where(next.Add).ToList();
            }

            /// <summary>
            /// An empty used collection passes every cell.
            /// </summary>
            internal bool ApartFromUsed(Cell c) => used.All(u => MetresApart(c, u) >= LevelColourPlantElevation);
            internal bool IsFirst(Cell c) => c.index == first;
            /// <summary>
            /// Sort key that puts the first cell ahead of all others.
            /// </summary>
            internal int FirstOrder(Cell c) => c.index == first ? 0 : 1;
            internal float ScreenX(Cell c) => test.ScreenOf(c).x;
        }
    }
}
