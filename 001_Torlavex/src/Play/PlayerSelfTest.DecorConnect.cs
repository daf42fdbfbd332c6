/*
 * Drives the decoration mode of the client as a user would: it presses interface elements,
 * measures a two-finger pan, places wall pieces and reads back what the authority kept, and aims
 * the camera at ground points. The small nested classes hold the state that lambdas and step
 * callbacks need, each with a reference back to the object (scope) that owns the shared
 * controller, view or test. In the wall flow, Aim sets the ghost's yaw and position, Place commits
 * it, waits in Answered and then adds the kept wall to walls, which WallOf and EndOf later search.
 * Positions are kept in centimetres and divided by 100 to get ground metres, so a cell coordinate
 * times 100 plus an item offset gives an absolute centimetre position. FieldPan calls Settle
 * before measuring, so camera drift left over from earlier steps is not counted as pan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        sealed partial class DecorTour
        {
            public PlayerSelfTest test;

            public SiteController controller;
            public Torlavex.UI.Hud hud;
            public bool touch;
            public Torlavex.Live.WorldView view;
            public Torlavex.Touch.TouchStick stick;
            public Vector2 stickScreen;

            // The phone's narrow layout, where the tab row may run past the window's sides.
            internal bool Narrow() => touch && !Torlavex.UI.InterfaceLayout.Tablet;
            // The move stick's place: where it rests, or its preferred notch.
            internal Vector2 StickCentre() => stick.Rest ?? stick.Preferred(stickScreen);
            // A screen point on open field: on screen, under no interface, over a hex.
            internal bool FreeAt(Vector2 at) => OnScreen(at) && !hud.InterfaceAt(at) && controller.CellAt(at) != null;
            // Where the ghost stands on the site, if one is drawn.
            internal Vector2? GhostAt()
            {
                if (view.Decor.GhostForTest is not { } ghost) return null;
                var (x, z) = SiteFrame.FromUnity(ghost.position);
                return new Vector2(x, z);
            }
            // A picture, only with -selfTestCaptures and a visible window.
            internal IEnumerator Capture(string name)
            {
                if (Application.isBatchMode || !LaunchArguments.Has("-selfTestCaptures")) yield break;
                yield return test.SaveWindow(name);
            }

            /// <summary>Presses the named interface element, by tap on touch and by click otherwise, with settled
            /// frames on both sides.</summary>
            internal IEnumerator PressNamed(string name, string what)
            {
                // Refreshing and waiting three frames first lets the element tree and its layout
                // catch up with the current state, so the lookup finds the element and the press
                // hits its current bounds.
                hud.ForceRefresh();
                yield return Frames(3);
                var element = test.InterfaceElement(e => e.name == name);
                if (touch)
                    yield return test.TapInterface(element, what, true, false, null, null);
                else
                    yield return test.ClickInterface(element, null, 1);
                // The frames after the press let its effect land before the caller checks
                // anything.
                yield return Frames(3);
            }
        }

        /// <summary>
        /// Measures decoration-mode gestures on the open field. Points with x below zone belong to
        /// one side of the screen, and reach is the stroke length that ShortStroke and FullStroke
        /// scale.
        /// </summary>
        sealed class FieldPan
        {
            public SiteCameraController orbit;
            public float zone;
            public float reach;
            public DecorTour scope;

            /// <summary>
            /// Converts the camera's orbit target from Unity space to ground (x, z), so pan
            /// distances are measured on the ground plane in metres.
            /// </summary>
            internal Vector2 Ground()
            {
                var (x, z) = SiteFrame.FromUnity(orbit.Target);
                return new Vector2(x, z);
            }

            /// <summary>Waits until the camera stands still: five frames without movement, or ten seconds.</summary>
            internal IEnumerator Settle()
            {
                // With no eye weight the camera's own Settled flag is trusted. Otherwise target
                // and distance are polled each frame.
                if (orbit.EyeWeight <= 0f)
                {
                    yield return WaitFor(() => ((ISiteCamera)orbit).Settled, 10f);
                    yield break;
                }
                int still = 0;
                var last = (target: orbit.Target, distance: orbit.Distance);
                float until = Time.realtimeSinceStartup + 10f;
                while (still < 5 && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                    var now = (target: orbit.Target, distance: orbit.Distance);
                    // Any movement resets the count, so five consecutive still frames are needed.
                    // A squared threshold of 1e-8 means 0.0001 m of target movement. When the ten
                    // seconds run out the loop just ends without failing.
                    still = (now.target - last.target).sqrMagnitude < 1e-08f && Mathf.Abs(now.distance - last.distance) < 0.0001f ? still + 1 : 0;
                    last = now;
                }
            }

            /// <summary>The free point on the field nearest its middle, away from the move stick.</summary>
            internal Vector2? FreeSpot()
            {
                // The scan runs over a grid of screen points, one step apart, inside the zone
                // width and the stick screen height. It skips points within 2.6 ring radii of the
                // stick centre and points that FreeAt rejects.
                Vector2 stickAt = scope.StickCentre();
                float clear = 2.6f * scope.stick.RingPixels;
                float step = DecorFarMostInOneBin * scope.stick.RingPixels;
                // The winner is the free point nearest 60% of the zone width and 60% of the
                // height. For example, zone 1000 and height 800 give an aim of (600, 480).
                var aim = new Vector2(zone * 0.6f, scope.stickScreen.y * 0.6f);
                Vector2? best = null;
                for (float x = step; x < zone - step; x += step)
                {
                    for (float y = step; y < scope.stickScreen.y - step; y += step)
                    {
                        var at = new Vector2(x, y);
                        if (Vector2.Distance(at, stickAt) < clear || !scope.FreeAt(at)) continue;
                        // Because the comparison is strict, a tie keeps the earlier point, that
                        // is, the lower x and then the lower y.
                        if (best.HasValue && !(Vector2.Distance(at, aim) < Vector2.Distance(best.Value, aim))) continue;
                        best = at;
                    }
                }
                // The result is null when no grid point qualifies, for example when the zone is
                // narrower than two steps.
                return best;
            }

            /// <summary>
            /// Returns 0 for points left of zone and 1 for all others.
            /// </summary>
            internal int Side(Vector2 at) => at.x < zone ? 0 : 1;

            internal IEnumerator PanCheck(string what)
            {
                yield return Frames();
                yield return Settle();
                // The stick state is read before the capture and the gesture, so the check
                // reflects decoration mode at rest.
                bool stickShown = scope.stick.Shown;
                yield return scope.Capture("decor-pan-" + what);
                var middle = new Vector2(scope.stickScreen.x * 0.5f, scope.stickScreen.y * GrassStreakRows);
                // The two fingers start at most 70 pixels apart, or 6% of the width when that is
                // smaller. A width of 1000 gives 60.
                var apart = new Vector2(Mathf.Min(70f, scope.stickScreen.x * 0.06f), 0f);
                // The pan counts as on the field only if neither finger touches the interface at
                // its start or at its end, 90 pixels along the drag.
                bool onField = !scope.hud.InterfaceAt(middle - apart) && !scope.hud.InterfaceAt(middle + apart)
                    && !scope.hud.InterfaceAt(middle - apart + new Vector2(0f, -90f)) && !scope.hud.InterfaceAt(middle + apart + new Vector2(0f, -90f));
                // The ground position, ghost position and pitch are recorded before the gesture so
                // the changes can be measured afterwards.
                Vector2 before = Ground();
                Vector2? ghostBefore = scope.GhostAt();
                float pitchBefore = orbit.Pitch;
                yield return scope.test.TwoFingerPan(middle, apart, new Vector2(0f, -90f), HudJobsStopAsksAbove);
                yield return Frames(HudJobsStopAsksAbove);
                Vector2 moved = Ground() - before;
                // Projecting the ground movement onto the forward direction of the yaw means
                // sideways drift does not count as moving ahead.
                float ahead = Vector2.Dot(moved, GroundWalk.ForwardOf(orbit.Yaw));
                float ghost = 0f;
                // The ghost movement is only measured when a ghost stands both before and after.
                // Otherwise it stays zero.
                if (ghostBefore.HasValue && scope.GhostAt() is Vector2 ghostAfter)
                    ghost = Vector2.Distance(ghostBefore.Value, ghostAfter);
                Debug.Log(string.Format("SelfTest: decor two-finger pan, {0}: {1:0.0} m of zoom, eye weight {2:0.00}; stick shown {3}; fingers on the field {4}; the camera moved {5} ({6:0.00} m ahead), pitch {7:0.00} to {8:0.00}, the ghost {9:0.00} m",
                    what, orbit.Distance, orbit.EyeWeight, stickShown, onField, moved, ahead, pitchBefore, orbit.Pitch, ghost));
                scope.test.Check(!stickShown, string.Format("{0}: decoration mode shows no move stick (shown {1})", what, stickShown));
                // When the fingers would land on the interface, this check passes regardless of
                // the result, and only the log line below records why.
                scope.test.Check(!onField || (ahead > 0.1f && Mathf.Abs(orbit.Pitch - pitchBefore) < DecorFarMostChanged && ghost < 0.02f && !scope.stick.Held),
                    string.Format("{0}: two fingers drawn down pan forward, do not tilt, and leave the ghost ({1:0.00} m ahead, pitch {2:0.00} to {3:0.00}, the ghost {4:0.00} m)", what, ahead, pitchBefore, orbit.Pitch, ghost));
                if (!onField)
                    Debug.Log("SelfTest: decor two-finger pan, " + what + ": the interface covers the middle of the screen; the pan is not measured");
            }
        }

        sealed class ShortStroke
        {
            public Vector2 from;
            public FieldPan pan;

            /// <summary>
            /// Returns the point from `from` along way, scaled by HighlightPeriod times reach.
            /// </summary>
            internal Vector2 Along(Vector2 way) => from + way * (HighlightPeriod * pan.reach);
        }

        sealed class FullStroke
        {
            public Vector2 from;
            public FieldPan pan;

            /// <summary>
            /// Returns the point from `from` along way, scaled by the full reach.
            /// </summary>
            internal Vector2 Along(Vector2 way) => from + way * pan.reach;
        }

        sealed class ElementName
        {
            public string name;

            internal bool Is(VisualElement e) => e.name == name;
        }

        sealed class TabTiles
        {
            public List<Button> tabTiles;
            public Rect window;
            public DecorTour scope;

            /// <summary>
            /// Rows are told apart by the top edge of each tile's parent, with a 1-pixel tolerance.
            /// This needs at least one tile in tabTiles.
            /// </summary>
            internal bool OnOtherRow(Button tile) => Mathf.Abs(tile.parent.worldBound.yMin - tabTiles[0].parent.worldBound.yMin) > 1f;

            internal bool OutOfWindow(Button tile)
            {
                // The horizontal bounds are only enforced when the layout is not Narrow, while
                // overflow past the bottom is always caught. Both tests allow half a pixel.
                if (!scope.Narrow() && (tile.parent.worldBound.xMin < window.xMin - 0.5f || tile.parent.worldBound.xMax > window.xMax + 0.5f))
                    return true;
                return tile.parent.worldBound.yMax > window.yMax + 0.5f;
            }
        }

        sealed class FullReason
        {
            public string fullReason;
            public DecorTour scope;

            internal void OnStep(int step)
            {
                // The sixth ghost item is taken at step 1 only, and it is null when there is no
                // ghost.
                if (step == 1)
                    fullReason = scope.controller.DecorGhost?.Item6;
            }
        }

        sealed class GhostRead
        {
            public string ghostTree;
            public string ghostReason;
            public bool ghostShown;
            public DecorTour scope;

            internal void ReadGhost()
            {
                (ghostTree, ghostReason, ghostShown) = (scope.controller.DecorGhost?.Item4, scope.controller.DecorGhost?.Item6, scope.view.Decor.GhostShown);
            }

            internal void OnStep(int step)
            {
                // The ghost is read only on touch, and only at step 1.
                if (scope.touch && step == 1)
                    ReadGhost();
            }
        }

        /// <summary>-decorConnectTest: a wall set at a wall's free end joins it, leaving the pair two free ends and
        /// showing the join's marks. With the value "off" snap counts as off and the steps are only logged.</summary>
        IEnumerator DecorConnectTest()
        {
            yield return WaitFor(() => bootstrap.View?.World != null && bootstrap.Interface != null && bootstrap.Controller != null, OfflineStartSeconds);
            Check(bootstrap.Controller != null && bootstrap.View?.World != null, "the site and its interface loaded");
            if (bootstrap.Controller == null || bootstrap.View?.World == null) yield break;
            var controller = bootstrap.Controller;
            var open = OpenArea();
            Check(open != null && Decor.Catalog.TryGetValue(ConnectWallId, out _) && DecorLooks.LookOf(ConnectWallId) != null,
                $"decor connect: an open area, and the {ConnectWallId} has a catalog row and a look");
            if (open == null || !Decor.Catalog.TryGetValue(ConnectWallId, out var entry) || DecorLooks.LookOf(ConnectWallId) == null) yield break;
            var scope = new DecorConnect
            {
                snapOn = LaunchArguments.Value("-decorConnectTest") != "off", test = this, controller = controller,
                walls = new List<DecorSnap.Piece>(), entry = entry, look = DecorLooks.LookOf(ConnectWallId),
                marks = FindAnyObjectByType<DecorJoinMarks>(), decor = bootstrap.View.Decor,
            };
            yield return SetAnimalsFrozen(true, "decor connect");
            controller.SetDecorMode(true);
            // Single wall pieces, not the drawn wall the low stone wall otherwise takes up.
            controller.DecorWallPiecesForTest = true;
            controller.ChooseDecor(ConnectWallId, 0);
            yield return Frames(10);
            double x = open.x * 100d, z = open.z * 100d;
            scope.Look(x, z, 15f, 0.9f);
            yield return Frames(10);
            yield return scope.Aim(x, z, 0);
            yield return scope.Place("the first wall");
            if (scope.walls.Count == 1)
            {
                var end = scope.EndOf(scope.walls[0], scope.walls[0].Yaw);
                scope.Expect(end.HasValue, "the first wall has a free end along its turn");
                if (end is { } free)
                {
                    yield return scope.Aim(free.X, free.Z, free.Angle);
                    yield return scope.Place("the second wall, at the first's end");
                    var ends = DecorSnap.FreeEnds(scope.walls).Count;
                    scope.Expect(scope.walls.Count == 2 && ends == 2, $"the two walls join: {ends} free ends are left");
                    scope.Expect(scope.JoinTicks() > 0, $"the join shows its marks ({scope.JoinTicks()} ticks)");
                    yield return SaveWindow("decor-connect");
                }
            }
            controller.DecorWallPiecesForTest = false;
            controller.SetDecorMode(false);
            yield return SetAnimalsFrozen(false, "decor connect");
        }

        sealed class DecorConnect
        {
            public bool snapOn;
            public PlayerSelfTest test;
            public SiteController controller;
            public List<DecorSnap.Piece> walls;
            public Decor.Entry entry;
            public DecorLooks.Look look;
            public DecorJoinMarks marks;
            public DecorView decor;
            public DecorSnap.Piece loose;

            /// <summary>With snap on a step must pass; with snap off it is only logged.</summary>
            internal void Expect(bool passed, string step)
            {
                // With snap on a failed step fails the test.
                if (snapOn)
                {
                    test.Check(passed, step);
                    return;
                }
                Debug.Log("SelfTest: decor connect, snap off: " + step + ": " + (passed ? "yes" : "no"));
            }

            internal JArray ItemsOf(SiteData.Cell cell)
            {
                // An empty array comes back when the cell, its decor or its items are missing or
                // items is not an array, so callers can iterate without null checks.
                return WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray ?? new JArray();
            }

            /// <summary>
            /// Gives the default when no recorded wall has the key.
            /// </summary>
            internal DecorSnap.Piece WallOf((string, long) key) => walls.FirstOrDefault(w => w.Key == key);

            internal IEnumerator Aim(double x, double z, int yaw)
            {
                // The yaw is set before the aim so the ghost is evaluated with its final turn. The
                // three frames let the ghost update.
                controller.SetDecorYawForTest(yaw);
                controller.AimDecorForTest(new Vector2((float)(x / 100d), (float)(z / 100d)));
                yield return Frames(3);
            }

            /// <summary>Places the ghost where it stands and records the wall the authority keeps.</summary>
            internal IEnumerator Place(string what)
            {
                var current = controller.DecorGhost;
                // Placement is refused when there is no ghost or when any of its sixth, seventh or
                // eighth items is set. The sixth item serves as the reason in the
                // message.
                if (current == null || current.Value.Item6 != null || current.Value.Item8 != null || current.Value.Item7 != null)
                {
                    Expect(false, what + ": the ghost may stand there (" + (controller.DecorGhost?.Item6 ?? "no ghost") + ")");
                    yield break;
                }
                var ghost = current.Value;
                // Comparing the placed count before and after PlaceDecor proves that exactly one
                // placement happened.
                int placed = controller.DecorPlacedForTest;
                controller.PlaceDecor();
                Expect(controller.DecorPlacedForTest == placed + 1, what + ": placed");
                yield return Answered();
                // The item is read back only after the authority has answered. LastOrDefault takes
                // the newest wall at the same offset if there are several.
                JObject kept = ItemsOf(ghost.Item1).OfType<JObject>().LastOrDefault(i =>
                    (string)i["item"] == ConnectWallId && (long?)i["x"] == ghost.Item2 && (long?)i["z"] == ghost.Item3);
                Expect(kept != null, string.Format("{0}: the authority keeps it at ({1}, {2}) of {3}", what, ghost.Item2, ghost.Item3, ghost.Item1.index));
                if (kept == null) yield break;
                // The position is made absolute in centimetres. Cell x 3 with offset 40 gives 340.
                // A missing yaw becomes 0.
                walls.Add(new DecorSnap.Piece
                {
                    Key = (ghost.Item1.index, (long)kept["n"]),
                    X = ghost.Item1.x * 100d + ghost.Item2,
                    Z = ghost.Item1.z * 100d + ghost.Item3,
                    Yaw = (int)((long?)kept["yaw"] ?? 0L),
                    Outline = entry.OutlineCm,
                    Cut = entry.Connects.OutlineCm,
                    Joins = look.Joins,
                    Corners = look.Corners,
                });
            }

            internal DecorSnap.End? EndOf(DecorSnap.Piece wall, int angle)
            {
                // With snap on, the end comes from the controller's free ends, matching the wall
                // key and the normalised angle exactly.
                if (snapOn)
                    return controller.DecorFreeEnds
                        .Where(e => e.Piece.Key == wall.Key && e.Angle == DecorSnap.Degrees(angle))
                        .Select(e => (DecorSnap.End?)e)
                        .FirstOrDefault();
                // With snap off, the free ends of this wall alone are computed, and the one whose
                // angle is nearest the asked angle is chosen. The difference is passed through
                // Degrees around a half-turn offset so that it wraps.
                return DecorSnap.FreeEnds(new[] { wall })
                    .OrderBy(e => Math.Abs(DecorSnap.Degrees(e.Angle - angle + 180) - 180))
                    .Select(e => (DecorSnap.End?)e)
                    .FirstOrDefault();
            }

            /// <summary>
            /// -1 marks missing join marks, which keeps them apart from zero ticks.
            /// </summary>
            internal int JoinTicks() => marks != null ? marks.TicksForTest : -1;

            internal IEnumerator AimBeside(DecorSnap.Piece wall)
            {
                // Aims 120 cm to the side of the wall, along its yaw turned by 90 degrees.
                var (x, z) = DecorSnap.At(wall.X, wall.Z, wall.Yaw + 90, 120d, 0d);
                return Aim(x, z, 47);
            }

            internal void Look(double x, double z, float distance, float pitch = 0.5f)
            {
                float groundX = (float)(x / 100d);
                float groundZ = (float)(z / 100d);
                // The height comes from StandY, so the camera targets the decor surface at that
                // ground point.
                test.AimAt(SiteFrame.ToUnity(groundX, decor.StandY(groundX, groundZ), groundZ), distance, pitch, 0.35f);
            }

            /// <summary>Aims so that the point lands at the given share of the screen, correcting the aim up to
            /// four times along the ground plane.</summary>
            internal void LookPlaced(double x, double z, float distance, float pitch, Vector2 share)
            {
                Look(x, z, distance, pitch);
                var camera = test.bootstrap.CameraController.GetComponent<Camera>();
                float groundX = (float)(x / 100d);
                float groundZ = (float)(z / 100d);
                // The correction plane is horizontal at the stand height of the requested point.
                var ground = new Plane(Vector3.up, SiteFrame.ToUnity(groundX, decor.StandY(groundX, groundZ), groundZ));
                double aimX = x;
                double aimZ = z;
                for (int i = 0; i < 4 && camera != null; i++)
                {
                    Ray ray = camera.ScreenPointToRay(new Vector3(Screen.width * share.x, Screen.height * share.y, 0f));
                    // The correction stops early if the ray misses the plane.
                    if (!ground.Raycast(ray, out float hit)) return;
                    var (hitX, hitZ) = SiteFrame.FromUnity(ray.GetPoint(hit));
                    // The aim shifts by the screen error measured on the ground. If the point is
                    // at x 5 m but the ray hits 5.4 m, the aim moves back 40 cm.
                    aimX += (groundX - hitX) * 100d;
                    aimZ += (groundZ - hitZ) * 100d;
                    Look(aimX, aimZ, distance, pitch);
                }
            }

            internal string LabelState(string name)
            {
                // Returns "none" when no element has the name or it is not a Label. Otherwise it
                // reports the text and the resolved display.
                var label = test.InterfaceElement(e => e.name == name) as Label;
                if (label == null)
                    return name + ": none";
                return string.Format("{0}: {1} ({2})", name, label.text, label.resolvedStyle.display);
            }

            /// <summary>
            /// Matches by the second part of loose's key, so loose must be set before use.
            /// </summary>
            internal bool IsLoose(JObject i) => (long?)i["n"] == loose.Key.Item2;

            /// <summary>Waits up to 15 s for the authority to answer every pending request.</summary>
            internal IEnumerator Answered()
            {
                float until = Time.realtimeSinceStartup + 15f;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                    yield return null;
                // A timeout fails the check but does not stop the tour. The six frames after let
                // the view redraw the answered state.
                test.Check(controller.Session.Pending.Count == 0, string.Format("the authority answers within 15 s ({0} waiting)", controller.Session.Pending.Count));
                yield return Frames(6);
            }
        }

        sealed class LabelName
        {
            public string name;

            internal bool Is(VisualElement e) => e.name == name;
        }

        sealed class FocusLook
        {
            public (double, double) focus;
            public DecorConnect scope;

            internal void LookAtFocus()
            {
                // Uses a fixed distance of 15 and a pitch of 0.9.
                scope.Look(focus.Item1, focus.Item2, 15f, 0.9f);
            }
        }

        sealed partial class DecorReport
        {
            public SiteController controller;
            public PlayerSelfTest test;
            public Vector2 centre;
            public List<(string, long, string)> placed;
            public WorldView view;
            public Camera camera;
            public List<Renderer> dots;
            public bool saving;
            public bool dotsDrew;

            /// <summary>
            /// Unlike DecorConnect.Answered, a timeout here is not checked. The loop just ends and
            /// four frames follow.
            /// </summary>
            internal IEnumerator Answered(float seconds = 15f)
            {
                float until = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                    yield return null;
                yield return Frames(4);
            }

            /// <summary>The report's pictures are lit at noon.</summary>
            const float ReportHour = 12f;

            internal void SetReportHour()
            {
                // Without a lighting component the hour is left alone. Apply is needed for the new
                // hour to take effect.
                if (test.bootstrap.Lighting == null) return;
                test.bootstrap.Lighting.hour = ReportHour;
                test.bootstrap.Lighting.Apply();
            }

            /// <summary>
            /// Pairs a cell with its planar distance from centre. A cell at (3, 4) with centre (0,
            /// 0) gives 5.
            /// </summary>
            internal (SiteData.Cell, float) WithDistance(SiteData.Cell c) => (c, (new Vector2(c.x, c.z) - centre).magnitude);

            /// <summary>
            /// Returns true for an empty placed list.
            /// </summary>
            internal bool AllDrawn() => placed.All(Drawn);

            internal bool Drawn((string, long, string) p) => view.Decor.DrawsModel(p.Item1, p.Item2);

            internal bool DrawnAgain((string, long, string) p) => view.Decor.DrawsModel(p.Item1, p.Item2);

            internal IEnumerable<Renderer> DotsOf((string, long, string) p) => view.Decor.DotsOf(p.Item1, p.Item2);

            /// <summary>
            /// True when at least one goat is drawn.
            /// </summary>
            internal bool GoatsDrawn() => view.GoatsDrawn().Any();
        }
    }
}
