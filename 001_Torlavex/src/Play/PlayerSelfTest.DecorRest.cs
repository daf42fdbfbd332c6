/*
 * Drives decoration placement the way a player would: it queues keyboard state, moves the pointer
 * and clicks, then reads back what the world records and how the scene draws it. SessionSteps.Wait
 * holds a coroutine until the session has no pending actions. The small filter classes pick item
 * records out of a hex's JSON. DecorSteps shares one controller, camera, decor view and list of
 * used points across its steps. Place clicks an item down, waits for the answer, fills placed and
 * appends to used; FirstClear and IsClearOfOthers then keep later spots away from the points in
 * used. Every result is reported through owner.Check, and ExpectRest only reports when on is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;
using Torlavex.UI;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Play
{
    /// <summary>
    /// Player iteration aid.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        sealed partial class DecorSteps
        {

            /// <summary>
            /// Polls once per frame until the pending queue is empty or 15 seconds of real time
            /// pass. Real time is used, so a changed time scale does not stretch the limit. A
            /// timeout fails one check but does not stop the caller, and four more frames pass
            /// either way.
            /// </summary>
            internal IEnumerator Wait()
            {
                var timeout = Time.realtimeSinceStartup + 15f;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < timeout)
                    yield return null;
                if (controller.Session.Pending.Count > 0)
                    owner.Check(false, $"the authority answers within 15 s ({controller.Session.Pending.Count} actions waiting)");
                yield return Frames(4);
            }
        }

        // The framings of a placed decoration's pictures: from the operator's view, from the slope's low side, and from above.
        sealed class RestFraming
        {
            public DecorSteps steps;
            public (Vector3, float, float, float, Vector3)? operatorView;
            public (Vector3, float, float, float, Vector3) pose;
            public Vector3 focus;
            public float heading;

            internal void FromOperator() => steps.owner.AimAt(pose.Item1, pose.Item2, pose.Item3, pose.Item4);
            internal void FromLowSide() => steps.owner.AimAt(focus, 6f, .42f, heading);
            internal void FromAbove() => steps.owner.AimAt(focus, 6f, 1.3f, heading);
        }

        sealed class PotFilter
        {
            public string pot;
            public string plant;

            /// <summary>
            /// Matches a record whose "item" string equals pot exactly; a record without "item"
            /// never matches a non-null pot.
            /// </summary>
            internal bool IsPot(JObject i) => (string)i["item"] == pot;
        }

        sealed class PlantFilter
        {
            public bool tree;
            public PotFilter pots;

            /// <summary>
            /// In the tree case, a plant sits in a pot as a "potted-plant" record whose species is
            /// pots.plant; otherwise the plant is its own item. Both cases read pots, so it must be
            /// set.
            /// </summary>
            internal bool IsPlant(JObject i)
                => tree ? (string)i["item"] == "potted-plant" && (string)i["species"] == pots.plant
                    : (string)i["item"] == pots.plant;
        }

        sealed class NumberFilter
        {
            public long plantN;

            /// <summary>
            /// Matches only when "n" reads as an integer through Decor.IsInt and equals plantN; a
            /// missing or non-integer n never matches.
            /// </summary>
            internal bool IsPlant(JObject i) => Decor.IsInt(i["n"], out var n) && n == plantN;
        }

        sealed class Flag
        {
            public bool zero;

            /// <summary>
            /// Stores the given result in zero unchanged.
            /// </summary>
            internal void Set(bool ok) => zero = ok;
        }

        sealed partial class DecorSteps
        {
            public SiteController controller;
            public PlayerSelfTest owner;
            public Hud hud;
            public DecorView decor;
            public Camera camera;
            /// <summary>
            /// Horizontal site points of every item placed so far. Place appends to it, and
            /// FirstClear and IsClearOfOthers read it to keep new spots apart.
            /// </summary>
            public List<Vector2> used;
            /// <summary>
            /// Hex, record number and landed x and z of the last placement. Place clears it first
            /// and sets it only on success, so it is null after any failed step.
            /// </summary>
            public (Cell, long, float, float)? placed;
            /// <summary>
            /// When false, ExpectRest still logs its measurements but makes no checks.
            /// </summary>
            public bool on;
            /// <summary>
            /// Reference point from which the hex distance helpers measure.
            /// </summary>
            public Vector2 home;
            public Func<Vector2, bool> fits;

            internal IEnumerator Press(Key key)
            {
                // The key is held for one frame, then an all-released state is queued, so the
                // input system sees one full press and release.
                InputSystem.QueueStateEvent(owner.keyboard, new KeyboardState(key));
                yield return null;
                InputSystem.QueueStateEvent(owner.keyboard, default(KeyboardState));
                // The HUD is refreshed right away so later checks read its state after the key.
                hud.ForceRefresh();
                yield return Frames(3);
            }

            internal IEnumerator ToLook(bool decorate)
            {
                // O toggles the mode, so it is pressed only when the mode differs; pressing it
                // otherwise would leave the wrong mode.
                if (controller.DecorMode == decorate) yield break;
                yield return Press(Key.O);
                yield return Frames(6);
                owner.Check(controller.DecorMode == decorate, $"O turns decoration mode {(decorate ? "on" : "off")}");
            }

            /// <summary>Waits for the session to settle, then sets the decoration tool: Edit when editing, else Place.</summary>
            internal IEnumerator Ready(bool editing)
            {
                yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
                if (controller.DecorEditing != editing)
                {
                    controller.SetDecorTool(editing ? DecorTool.Edit : DecorTool.Place);
                    yield return Frames(2);
                }
            }

            internal void LightAt(float hour)
            {
                // Without a lighting component this does nothing.
                var lighting = owner.bootstrap.Lighting;
                if (lighting == null) return;
                lighting.advanceTime = false;                   // hold the hour still while it is read
                lighting.hour = hour;
                lighting.Apply();
            }

            /// <summary>Height of the ground or rock surface under a horizontal point, by the scene itself.</summary>
            internal float GroundUnder(float x, float z) => decor.StandY(x, z);

            /// <summary>Where a world point falls on screen.</summary>
            internal Vector2 OnScreen(Vector3 world)
            {
                // The depth component is dropped, so a point behind the camera still yields a
                // screen position.
                var at = camera.WorldToScreenPoint(world);
                return new Vector2(at.x, at.y);
            }

            /// <summary>Where the aim reaches for a point on the ground, on screen.</summary>
            internal Vector2 PointOnScreen(float x, float z) => OnScreen(SiteFrame.ToUnity(x, GroundUnder(x, z), z));

            /// <summary>Whether a screen point is somewhere a click is allowed, clear of the interface.</summary>
            internal bool IsClean(Vector2 at)
                => at.x >= 0 && at.x < Screen.width && at.y >= 0 && at.y < Screen.height && !hud.InterfaceAt(at);

            /// <summary>Where the aim ends up when it is asked for the middle of the window.</summary>
            internal Vector2 AimReaches(float across = .5f, float down = .5f)
            {
                // across and down are fractions of a 1920×1080 layout, with down measured from the
                // top. The horizontal offset is scaled by 1920/1080 over the camera's aspect, so
                // at 16:9 across .75 stays at viewport x .75, while at 4:3 it becomes .5 + .25 ×
                // 1.333 ≈ .833.
                var ray = camera.ViewportPointToRay(new Vector3(.5f + (across - .5f) * 1920f / 1080f / camera.aspect,
                    1f - down, 0f));
                var point = ray.origin;
                // Marches along the ray in 0.02 steps, up to 60 units, and stops at the first
                // point at or below the ground height there.
                for (int n = 0; n < 3000; n++)
                {
                    point += ray.direction * .02f;
                    var (x, z) = SiteFrame.FromUnity(point);
                    if (point.y <= GroundUnder(x, z)) return new Vector2(x, z);
                }
                // When no ground is met within the march, the ray's own starting point is returned
                // instead.
                var (emitterX, emitterZ) = SiteFrame.FromUnity(ray.origin);
                return new Vector2(emitterX, emitterZ);
            }

            /// <summary>
            /// Points the aim at a ground point from where the camera stands, looking down.
            /// </summary>
            internal void AimAt(float x, float z) => owner.AimAt(SiteFrame.ToUnity(x, GroundUnder(x, z), z), 6f, .95f, CloseLookDown);

            /// <summary>The decoration items recorded for a hex, or an empty list.</summary>
            internal JArray ItemArray(Cell cell)
                => WorldCells.Hex(controller.World, cell.index)?["decor"]?["items"] as JArray ?? new JArray();

            /// <summary>
            /// Items whose n is missing give null on the cast and never match; returns null when no
            /// item has that n.
            /// </summary>
            internal JObject ItemOf(Cell cell, long n)
                => ItemsOf(cell).Select(t => t.Item2).FirstOrDefault(i => (long?)i["n"] == n);

            /// <summary>How steep the ground is at a point, in degrees.</summary>
            internal float SlopeAt(float x, float z)
                => Mathf.Atan(new Vector2(GroundUnder(x + .5f, z) - GroundUnder(x - .5f, z),
                    GroundUnder(x, z + .5f) - GroundUnder(x, z - .5f)).magnitude) * Mathf.Rad2Deg;

            /// <summary>The direction the ground rises at a point, or right where it is flat.</summary>
            internal Vector2 Uphill(float x, float z)
            {
                var rise = new Vector2(GroundUnder(x + .5f, z) - GroundUnder(x - .5f, z),
                    GroundUnder(x, z + .5f) - GroundUnder(x, z - .5f));
                // A rise under 1e-4 counts as flat, which avoids normalizing a near-zero vector.
                return rise.sqrMagnitude < 1e-8f ? Vector2.right : rise.normalized;
            }

            /// <summary>The first point, clear of every decoration placed so far, where the ghost of an item shows no objection.</summary>
            internal Vector2? FirstClear(string id, IEnumerable<Vector2> points, float apart, int tries = 300)
            {
                // The item is chosen at yaw 0 and the aim is held, so each candidate is judged by
                // the same ghost.
                controller.ChooseDecor(id, 0);
                controller.SetDecorYawForTest(0);
                controller.DecorAimHeldForTest = true;
                Vector2? found = null;
                // Points closer than apart to any used point are skipped, and at most tries of the
                // rest are aimed at.
                foreach (var p in points.Where(p => used.All(u => (u - p).magnitude >= apart)).Take(tries))
                {
                    controller.AimDecorForTest(p);
                    // A point is accepted only when a ghost exists and Item6, Item10, Item4 and
                    // Item9 are all null.
                    if (controller.DecorGhost is { } ghost && ghost.Item6 == null && ghost.Item10 == null
                        && ghost.Item4 == null && ghost.Item9 == null)
                    {
                        found = p;
                        break;
                    }
                }
                // The held aim is released on both outcomes; null is returned when no point
                // passes.
                controller.DecorAimHeldForTest = false;
                return found;
            }

            /// <summary>Checks that a decoration rests as the model asks: it touches the ground or rock under it, up to its lean limit.</summary>
            internal void ExpectRest(string what, string id, (Cell, long n, float x, float z) item, bool onGround = true)
            {
                var look = DecorLooks.LookOf(id);
                var root = decor.RootOf(item.Item1.index, item.Item2);
                if (root == null) { owner.Check(false, $"{what}: it is drawn"); return; }
                var tilt = Vector3.Angle(root.up, Vector3.up);
                // Missing readings become NaN. Every comparison with NaN is false, so a missing
                // surface fails the checks that follow.
                var surface = decor.GroundOver(item.Item1.index, item.Item2) ?? float.NaN;
                var uprightLow = decor.OverUpright(id, item.Item3, item.Item4) ?? float.NaN;
                var asked = look != null ? DecorRest.Rest(look, item.Item3, item.Item4, 0, decor.StandY).Asked : float.NaN;
                var limit = DecorRest.ToppleDegrees(look);
                // Distances are scaled by ShotPanSpeed for the log, which is written even when on
                // is false.
                Debug.Log($"SelfTest: rest: {what} ({id} at {item.Item3:0.00}, {item.Item4:0.00}, hex {item.Item1.index}): tilt {tilt:0.0}°, " +
                    $"its ground asks {asked:0.0}° (it topples past {limit:0.0}°), " +
                    $"ground and rock come {surface * ShotPanSpeed:0.0} cm above its underside; upright at the lowest ground they came {uprightLow * ShotPanSpeed:0.0} cm above it.");
                if (!on) return;
                owner.Check(float.IsFinite(surface), $"{what}: the surface under it was read ({surface})");
                // The surface may stand at most 0.009 above the underside.
                owner.Check(surface <= 0.009f, $"{what}: no ground or rock stands above its underside ({surface * ShotPanSpeed:0.0} cm, {0.5f:0.0} cm is its press)");
                if (!onGround) return;
                // Only items meant to stand on the ground must also reach the surface.
                owner.Check(surface >= 0.0009999997f, $"{what}: it touches the surface ({surface * ShotPanSpeed:0.0} cm)");
                // The expected tilt is the smaller of what the ground asks and the topple limit.
                // If the ground asks 20° and the limit is 15°, a tilt between 14.4° and 15.6°
                // passes.
                owner.Check(Mathf.Abs(tilt - Mathf.Min(asked, limit)) < 0.6f, $"{what}: it tilts as its ground asks, up to the limit ({tilt:0.0}°, asked {asked:0.0}°, limit {limit:0.0}°)");
            }

            /// <summary>The walked man's viewpoint at a point over the ground.</summary>
            internal (Vector3 target, float distance, float pitch, float yaw, Vector3 operatorPosition) WalkedView(float targetX, float targetZ, float distance, float yawDegrees,
                float pitchDegrees, Vector3 stand)
                => (new Vector3(targetX, GroundUnder(targetX, -targetZ), targetZ), distance, pitchDegrees * Mathf.Deg2Rad,
                    yawDegrees * Mathf.Deg2Rad, stand);

            /// <summary>
            /// Angles in the view are already in radians, as WalkedView produces them.
            /// </summary>
            internal void FrameWalked((Vector3 target, float distance, float pitch, float yaw, Vector3 operatorPosition) view)
            {
                owner.bootstrap.CameraController.Frame(view.target, view.distance, view.pitch, view.yaw);
                // The position is written after Frame, so the stand point is the last value set on
                // the camera in this call.
                owner.bootstrap.CameraController.transform.position = view.operatorPosition;
            }

            /// <summary>True when another decoration is not close to this point, so the aim does not read the wrong one.</summary>
            internal bool IsClearOfOthers(Vector2 p) => used.All(u => (u - p).magnitude >= 0.75f);

            /// <summary>
            /// Straight-line distance in hex coordinates from home.
            /// </summary>
            internal float HexDistance(Cell c) => (new Vector2(c.x, c.z) - home).magnitude;

            internal bool OnGentleSlope(Vector2 p)
            {
                // Accepts slopes strictly between 9° and 14°.
                var slope = SlopeAt(p.x, p.y);
                return slope > 9f && slope < 14f;
            }

            internal float SteepHexDistance(Cell c) => (new Vector2(c.x, c.z) - home).magnitude;

            internal bool OnSteepSlope(Vector2 p)
            {
                // Accepts slopes strictly between 13° and 18°, so 13° to 14° counts as both gentle
                // and steep.
                var slope = SlopeAt(p.x, p.y);
                return slope > 13f && slope < 18f;
            }

            /// <summary>Every decoration item of a hex, with the hex it is in.</summary>
            internal IEnumerable<(Cell, JObject)> ItemsOf(Cell c)
                => ItemArray(c).OfType<JObject>().Select(i => (c, i));

            internal float RockHexDistance(Cell c) => (new Vector2(c.x, c.z) - home).magnitude;

            /// <summary>
            /// Uses the same 13° to 18° band as OnSteepSlope.
            /// </summary>
            internal bool OnRockSlope(Vector2 p)
            {
                var slope = SlopeAt(p.x, p.y);
                return slope > 13f && slope < 18f;
            }

            /// <summary>Pictures of a placed decoration, from the side and from above, when pictures are being taken.</summary>
            internal IEnumerator RestPictures(string name, (Cell, long, float, float) item,
                (Vector3, float, float, float, Vector3)? operatorView = default)
            {
                var shot = new RestFraming { steps = this, operatorView = operatorView };
                // Nothing is shot in batch mode or when no capture directory is set.
                if (Application.isBatchMode || CaptureDirectory == null) yield break;
                // The choice is cleared and decoration mode is left, and the pointer is moved near
                // the window's top-right corner before the shots.
                controller.ChooseDecor(null, 0);
                yield return ToLook(false);
                yield return owner.MoveMouse(new Vector2(Screen.width - 6f, Screen.height - 6f));
                // The focus sits 0.15 above the ground at the item's landed point.
                shot.focus = SiteFrame.ToUnity(item.Item3, GroundUnder(item.Item3, item.Item4) + .15f, item.Item4);
                shot.heading = LowSideHeading(item.Item3, item.Item4, decor.StandY);
                // With an operator view, the side picture is taken from that pose at its stand
                // point; otherwise it is taken from the low side of the slope.
                if (shot.operatorView.HasValue)
                {
                    shot.pose = shot.operatorView.GetValueOrDefault();
                    yield return owner.HeldPicture("rest-" + name, shot.FromOperator, shot.focus, shot.pose.Item5);
                }
                else
                    yield return owner.HeldPicture("rest-" + name, shot.FromLowSide, shot.focus, null);
                // The lighting is set only for the operator view, so only the top picture is
                // affected.
                if (shot.operatorView.HasValue)
                    LightAt(FootstepsWalkSeconds);
                yield return owner.HeldPicture("rest-" + name + "-top", shot.FromAbove, shot.focus, null);
                // Decoration mode is turned back on for the steps that follow.
                yield return ToLook(true);
            }

            /// <summary>Places a decoration with one click at a ground point or on another item, and records where it landed.</summary>
            internal IEnumerator Place(string id, Vector2 at, string what, Vector3? onItem = default, int palette = 0)
            {
                var match = new ItemMatch { id = id };
                placed = null;
                yield return Ready(false);
                controller.ChooseDecor(match.id, palette);
                controller.SetDecorYawForTest(0);
                yield return Frames(2);
                // A point on another item is projected directly; a ground point is lifted to the
                // ground height first.
                var point = onItem is { } spot ? OnScreen(spot) : PointOnScreen(at.x, at.y);
                // A failed check here does not stop the step; the click still goes ahead.
                owner.Check(IsClean(point), $"{what}: its point is in the window and clear of the interface ({point})");
                yield return owner.MoveMouse(point);
                yield return Frames(4);
                // Placement stops when there is no ghost or when Item6 is set.
                if (!(controller.DecorGhost is { } ghost) || ghost.Item6 != null)
                {
                    owner.Check(false, $"{what}: the ghost is green there ({controller.DecorGhost?.Item6})");
                    yield break;
                }
                // Only a ground placement, with no item target and no Item8, compares the drawn
                // ghost with the pose computed for its own point: within 0.5° and 0.01 in height.
                if (!onItem.HasValue && !ghost.Item8.HasValue)
                {
                    var look = DecorLooks.LookOf(match.id);
                    if (look != null && look.Rest != null && decor.GhostForTest is { } shown)
                    {
                        var (ghostX, ghostZ) = SiteFrame.FromUnity(shown.position);
                        var pose = decor.GroundPose(match.id, ghostX, ghostZ, controller.DecorYaw);
                        var off = Quaternion.Angle(shown.rotation, pose.Item2);
                        Debug.Log($"SelfTest: rest: {what}: the ghost tilts {Vector3.Angle(shown.up, Vector3.up):0.0}°, {off:0.00}° and {(shown.position.y - pose.Item1.y) * ShotPanSpeed:0.0} cm from the pose of its point.");
                        owner.Check(off < .5f && Mathf.Abs(shown.position.y - pose.Item1.y) < .01f,
                            $"{what}: the ghost shows the pose the item takes ({off:0.00}°, {(shown.position.y - pose.Item1.y) * ShotPanSpeed:0.0} cm off)");
                    }
                }
                // The placed count is read before the click, so exactly one new placement must
                // follow it.
                var before = controller.DecorPlacedForTest;
                yield return owner.Click(point);
                yield return Wait();
                owner.Check(controller.DecorPlacedForTest == before + 1, $"{what}: one click places it");
                // The last record in the ghost's hex that matches the chosen id is taken.
                var record = ItemArray(ghost.Item1).OfType<JObject>().LastOrDefault(match.HasItem);
                if (record == null)
                {
                    owner.Check(false, $"{what}: it has its record");
                    yield break;
                }
                var host = record["host"] != null ? decor.RootOf(ghost.Item1.index, (long)record["host"]) : null;
                // Recorded offsets are divided by ShotPanSpeed and added to the hex's position.
                // Without them, the host item's drawn position is used, and failing that the asked
                // point.
                var landX = record["x"] != null ? ghost.Item1.x + (long)record["x"] / ShotPanSpeed
                    : host != null ? SiteFrame.FromUnity(host.position).Item1 : at.x;
                var landZ = record["z"] != null ? ghost.Item1.z + (long)record["z"] / ShotPanSpeed
                    : host != null ? SiteFrame.FromUnity(host.position).Item2 : at.y;
                placed = (ghost.Item1, (long)record["n"], landX, landZ);
                if (!onItem.HasValue)
                    Debug.Log($"SelfTest: rest: {what}: the click landed {(new Vector2(landX, landZ) - at).magnitude * ShotPanSpeed:0} cm from its point ({at.x:0.00}, {at.y:0.00}).");
                // The landed point, not the asked one, is added to used, so later spacing follows
                // where the item really went.
                used.Add(new Vector2(landX, landZ));
                yield return Frames(6);
            }
        }
        /// <summary>Places an item (-decorRestItem, the bench by default) by click on a gentle, a steep and a rocky
        /// slope near the open area, and checks that each rests as its ground asks.</summary>
        IEnumerator DecorRestTest()
        {
            mouse ??= InputSystem.AddDevice<Mouse>();
            keyboard ??= InputSystem.AddDevice<Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            yield return WaitFor(() => bootstrap.View?.World != null && bootstrap.Interface != null && bootstrap.Controller != null, OfflineStartSeconds);
            Check(bootstrap.Controller != null && bootstrap.View?.World != null, "the site and its interface loaded");
            if (bootstrap.Controller == null || bootstrap.View?.World == null) yield break;
            var open = OpenArea();
            Check(open != null, "rest: found an open area");
            if (open == null) yield break;
            var steps = new DecorSteps
            {
                controller = bootstrap.Controller, owner = this, hud = bootstrap.Interface, decor = bootstrap.View.Decor,
                camera = bootstrap.CameraController.GetComponent<Camera>(), used = new List<Vector2>(), on = true,
                home = new Vector2(open.x, open.z),
            };
            string id = LaunchArguments.Value("-decorRestItem") ?? WalkInBenchId;
            yield return SetAnimalsFrozen(true, "decor rest");
            yield return steps.ToLook(true);
            var slopes = new (string name, System.Func<Cell, float> near, System.Func<Vector2, bool> fits)[]
            {
                ("gentle", steps.HexDistance, steps.OnGentleSlope), ("steep", steps.SteepHexDistance, steps.OnSteepSlope),
                ("rock", steps.RockHexDistance, steps.OnRockSlope),
            };
            foreach (var (name, near, fits) in slopes)
            {
                // Five points across each of the nearest hexes.
                var points = bootstrap.Site.CellsByIndex.Values.OrderBy(near).Take(80)
                    .SelectMany(c => new[] { (0f, 0f), (-.5f, 0f), (.5f, 0f), (0f, -.5f), (0f, .5f) }
                        .Select(d => new Vector2(c.x + d.Item1, c.z + d.Item2)))
                    .Where(fits);
                var spot = steps.FirstClear(id, points, 1.5f);
                Check(spot.HasValue, $"rest: a clear {name} slope for the {id} near the open area");
                if (!spot.HasValue) continue;
                steps.AimAt(spot.Value.x, spot.Value.y);
                yield return Frames(4);
                yield return steps.Place(id, spot.Value, $"the {id} on the {name} slope");
                if (steps.placed is not { } item) continue;
                steps.ExpectRest($"the {id} on the {name} slope", id, item);
                yield return steps.RestPictures(name, item);
            }
            yield return steps.ToLook(false);
            yield return SetAnimalsFrozen(false, "decor rest");
        }
    }
}
