/*
 * Runs the decoration steps of the self-test as coroutines. Each step sends mouse or touch input,
 * waits some frames, then reads the controller, view and hud state and records results through
 * owner.Check and Debug.Log. The touch flag picks the path: touch taps and presses buttons, while
 * the mouse hovers first and then presses. PlaceOrchidAt aims at a point on the kiawe and checks
 * the ghost, the count of placed decorations, and the stored height and mount against the bark hit
 * by the same screen ray. PlaceAt presses at a site point and can drag east, turning the drag into
 * dragYaw.
 */
using System.Collections;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.Vegetation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using UScreen = UnityEngine.Screen;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // The ghost as an orchid's aim finds it: the tree it takes, why it is refused, and whether it shows.
        private sealed class OrchidAim
        {
            public DecorSteps owner;
            public string ghostTree;
            public string ghostReason;
            public bool ghostShown;

            internal void ReadGhost() => (ghostTree, ghostReason, ghostShown) = (owner.controller.DecorGhost?.Item4, owner.controller.DecorGhost?.Item6, owner.view.Decor.GhostShown);
            // Read once the gesture has made its first step, when the ghost stands under the finger.
            internal void NoteGesture(int step)
            {
                if (step == 1) ReadGhost();
            }
        }

        private sealed partial class DecorSteps
        {
            public bool touch;
            public string kiaweId;
            public Torlavex.World.SiteData.Cell kiawe;
            public Torlavex.Live.WorldView view;
            public Vector3 kiaweFoot;
            public float kiaweHeight;
            public int dragYaw;

            // What stands under a screen point, for a check's message.
            string UnderPoint(Vector2 at) => owner.WorldTapDiagnostics(at);
            // The colour strip serves every layout but touch without option D.
            bool UsesColourStrip() => !touch || hud.DecorOptionDForTest;
            static float LookFromYaw(int itemYaw) => ItemYawRadians(itemYaw);
            // A named control, by tap on touch and by click otherwise.
            IEnumerator ClickButton(string name, string what)
            {
                var element = owner.InterfaceElement(e => e.name == name);
                if (touch) yield return owner.TapInterface(element, what);
                else yield return owner.ClickInterface(element);
                yield return Frames(3);
            }
            // Checks that the finger's spot is on the field, then taps it: quick, or a plain tap on a fresh touch.
            IEnumerator Tap(Vector2 at, string what, bool quick)
            {
                owner.Check(PlayerSelfTest.OnScreen(at) && !hud.InterfaceAt(at), $"the finger's spot for {what} is on the field ({at}, under {UnderPoint(at)})");
                if (quick) yield return owner.QuickTap(at);
                else yield return owner.Tap(owner.NextInterfaceTouch(), at);
            }

            /// <summary>
            /// On touch, null is passed to InterfaceLayout.Force before the animals are unfrozen
            /// under the "decor" tag.
            /// </summary>
            internal IEnumerator EndDecor()
            {
                if (touch)
                {
                    InterfaceLayout.Force(null);
                }

                yield return owner.SetAnimalsFrozen(false, "decor");
            }

            internal IEnumerator PlaceOrchidAt(Vector3 world, string what)
            {
                var aim = new OrchidAim { owner = this };
                // The count is taken before any input so the final check can require exactly one
                // new decoration on the kiawe.
                var placedBefore = owner.DecorOn(kiawe).Length;
                var screen = camera.WorldToScreenPoint(world);
                var at = new Vector2(screen.x, screen.y);
                // On touch, a point under the HUD is framed clear of it first, and then projected
                // again because the camera has moved and the old screen position is stale.
                if (touch && hud.InterfaceAt(at))
                {
                    yield return owner.FrameClearOfInterface(world);
                    screen = camera.WorldToScreenPoint(world);
                    at = new Vector2(screen.x, screen.y);
                }

                // A screen.z at or below zero means the point is behind the camera, where the x
                // and y values are meaningless.
                owner.Check(screen.z > 0f && at.x > 0f && at.x < UScreen.width && at.y > 0f && at.y < UScreen.height, string.Format("the {0} is in the window ({1})", what, at));
                // The ghost fields are reset so values left over from an earlier aim cannot
                // satisfy the checks below.
                aim.ghostTree = null;
                aim.ghostReason = null;
                aim.ghostShown = false;
                // Touch has no hover, so there the ghost is read only through NoteGesture during
                // the gesture, and the picture is taken after it.
                if (touch)
                {
                    owner.Check(!hud.InterfaceAt(at), string.Format("the finger's spot for the kiawe's {0} is on the field ({1}, under {2})", what, at, UnderPoint(at)));
                }
                else
                {
                    yield return owner.MoveMouse(at);
                    yield return Frames(4);
                    aim.ReadGhost();
                    yield return SaveShot("decor-6-orchid-aim-" + what);
                }

                yield return owner.OrchidGesture(touch, at, at, 2, aim.NoteGesture, null, null);
                Debug.Log(string.Format("SelfTest: decor aim at the kiawe's {0}, window {1}, hover {2}, ghost {3} {4}, foot {5}, height {6:0.0}", what, at, controller.HoverPoint, aim.ghostTree, aim.ghostReason, kiaweFoot, kiaweHeight));
                // A null ghostReason means the ghost reported no reason for refusing the
                // placement.
                owner.Check(aim.ghostTree == kiaweId && aim.ghostReason == null, "the ghost goes on the kiawe when the " + (touch ? "finger presses" : "pointer is on") + " its " + what + " (" + aim.ghostTree + ", " + aim.ghostReason + ")");
                owner.Check(aim.ghostShown, "the ghost shows over the " + what);
                if (touch)
                {
                    yield return SaveShot("decor-6-orchid-aim-" + what);
                }

                yield return owner.Settle(15f);
                var placed = System.Linq.Enumerable.LastOrDefault(owner.DecorOn(kiawe));
                BarkSurface bark;
                // The bark is hit with the same screen ray, which gives the height in metres that
                // the test expects the click to produce.
                if (view.BarkSurfaceOf(kiaweId, out bark))
                {
                    bark.Hit(owner.bootstrap.CameraController.GetComponent<Camera>().ScreenPointToRay(FixedCanvas.Pointer(at)), 400f, out _, out var height);
                    owner.Check(placed?["up"] != null, "the orchid on the kiawe's " + what + " holds a height");
                    var up = placed?["up"];
                    if (up != null)
                    {
                        var outward = ((int?)placed["out"]).GetValueOrDefault();
                        var yawFine = ((int?)placed["yawFine"]).GetValueOrDefault();
                        SiteController.OrchidBand band;
                        // If PlantExtent fails, band stays default, so Low and High are both 0 and
                        // the clamp gives 0; the check then passes only if up is under 10.
                        if (!owner.bootstrap.View.PlantExtent(kiaweId, null, out _, out _, out _))
                        {
                            band = default;
                        }
                        else
                        {
                            band = controller.OrchidBandForTest(kiaweId, (int)placed["yaw"], (string)placed["item"], ((int?)placed["variant"]).GetValueOrDefault(), (int)up, outward, yawFine);
                        }

                        // The stored "up" is in centimetres. For example, a hit at 1.234 m gives
                        // 123.4; with a band of 40 to 110 it clamps to 110, so an up of 105 passes
                        // (5 off) and an up of 123 fails.
                        owner.Check(Mathf.Abs((int)up - Mathf.Clamp(height * 100f, band.Low, band.High)) < 10f, string.Format("the orchid goes at the height clicked on the kiawe's {0}, within the tree's band ({1} cm, the ray names {2:0} cm, the band {3} to {4} cm, {5}; {6} mm out)", what, up, height * 100f, band.Low, band.High, band.HighWhy, outward));
                        // CheckMount takes the height in metres, so up is scaled back by 0.01.
                        owner.CheckMount(view, bark, (string)placed["item"], "kiawe's " + what, kiawe.index, (long)placed["n"], (int)placed["yaw"], (int)up * 0.01f, outward, yawFine);
                        if (what == "crown")
                        {
                            yield return owner.CheckBandTops(view, bark, kiaweId, (string)placed["item"], (int)placed["yaw"], "kiawe");
                        }

                        // Crown pictures are taken only when CaptureDirectory is set and the
                        // decoration is drawn, framed along its drawn yaw with decor mode off.
                        if (what == "crown" && CaptureDirectory != null)
                        {
                            var drawn = view.Decor.DrawnAt(kiawe.index, (long)placed["n"]);
                            if (drawn.HasValue)
                            {
                                var (centre, yaw) = drawn.Value;
                                controller.SetDecorMode(false);
                                // Each distance label becomes part of the picture's file name.
                                foreach (var (distance, label) in new[] { (3f, "3m"), (6f, "6m") })
                                {
                                    owner.bootstrap.CameraController.Frame(centre, distance, 0.12f, LookFromYaw(yaw));
                                    yield return Frames(20);
                                    yield return SaveShot("decor-6-orchid-crown-top-" + label);
                                }

                                // The orchid mode, item and camera framing are restored and then
                                // checked, because later steps expect the orchid still in hand.
                                controller.SetDecorMode(true);
                                controller.ChooseDecor("phalaenopsis", 0);
                                owner.bootstrap.CameraController.Frame(kiaweFoot + Vector3.up * kiaweHeight * 0.45f, LevelColourPlantElevation, 0.1f, CloseLookDown);
                                yield return Frames(SwayMaskLayer);
                                owner.Check(controller.DecorMode && controller.DecorItem == "phalaenopsis", string.Format("back in decoration mode with the orchid in hand after the crown's pictures ({0}, {1})", controller.DecorMode, controller.DecorItem));
                            }
                        }
                    }
                }

                // The null-conditional on placed lets this check fail with a message, not an
                // exception, when no record exists.
                owner.Check(owner.DecorOn(kiawe).Length == placedBefore + 1 && (string)placed?["tree"] == kiaweId, string.Format("a {0} on the kiawe's {1} places the orchid ({2} placed, {3})", touch ? "tap" : "click", what, owner.DecorOn(kiawe).Length - placedBefore, placed));
            }

            /// <summary>
            /// Clicks a decoration item by name. When the colour strip is in use but missing or
            /// hidden, it is reopened first so the item can be reached.
            /// </summary>
            internal IEnumerator ClickDecorItem(string name, string what)
            {
                var match = new NamedElement { name = name };
                if (UsesColourStrip())
                {
                    var strip = owner.InterfaceElement(e => e.name == "decor-colour-strip");
                    if (strip == null || !Displayed(strip))
                    {
                        yield return ClickButton("decor-swatch-open", "Colors…, to open the strip again");
                    }
                }

                var element = owner.InterfaceElement(match.Matches);
                var scroll = element?.GetFirstAncestorOfType<ScrollView>();
                // The enclosing ScrollView is scrolled to the element, with three frames for
                // layout, so the click lands on it.
                if (scroll != null)
                {
                    scroll.ScrollTo(element);
                    yield return Frames(3);
                }

                yield return ClickButton(match.name, what);
            }

            /// <summary>
            /// On touch, the spot is tapped and then the Place button is pressed; dragEast and
            /// frames are ignored there.
            /// </summary>
            internal IEnumerator PlaceAt(float x, float z, float dragEast = 0f, bool frames = false)
            {
                var at = PointOnScreen(x, z);
                owner.Check(at.x > 0f && at.x < UScreen.width && at.y > 0f && at.y < UScreen.height, string.Format("the placement spot is in the window ({0:0.00}, {1:0.00} at {2})", x, z, at));
                if (touch)
                {
                    yield return Tap(at, "a placement", true);
                    yield return Frames(4);
                    yield return ClickButton("frame-decor-place", "Place");
                    yield break;
                }

                yield return owner.MoveMouse(at);
                yield return Frames(3);
                // The hover point before the press is the start of the drag, used for the yaw
                // below.
                var hover = controller.HoverPoint;
                Debug.Log(string.Format("SelfTest: decor press at site ({0:0.00}, {1:0.00}), hover {2}, ghost {3} {4},{5} {6}; over the interface {7} ({8}), ground {9}, dialog {10}, screen {11}",
                    x,
                    z,
                    hover,
                    controller.DecorGhost?.Item1?.index,
                    controller.DecorGhost?.Item2,
                    controller.DecorGhost?.Item3,
                    controller.DecorGhost?.Item6 ?? "ok",
                    controller.PointerOverInterface(),
                    hud.PointerTargetDescription(),
                    controller.GroundPoint(),
                    hud.DialogOpen,
                    at));
                // The left button is held from here until the release state after the drag or
                // after the plain press.
                InputSystem.QueueStateEvent(owner.mouse, new MouseState { position = at }.WithButton(MouseButton.Left, true));
                yield return Frames(3);
                if (dragEast > 0f)
                {
                    var to = PointOnScreen(x + dragEast, z);
                    // The pointer moves in 12 even steps along the screen line to the point
                    // dragEast further east; it can capture a frame after each step.
                    for (var step = 1; step <= 12; step++)
                    {
                        InputSystem.QueueStateEvent(owner.mouse, new MouseState { position = Vector2.Lerp(at, to, step / 12f) }.WithButton(MouseButton.Left, true));
                        yield return Frames(2);
                        if (frames)
                        {
                            yield return CaptureFrame();
                        }
                    }

                    if (hover.HasValue)
                    {
                        var from = hover.Value;
                        var end = controller.HoverPoint;
                        if (end.HasValue)
                        {
                            // The angle runs from the hover point's negative y direction toward
                            // positive x and is wrapped into 0 to 359. A drag of (+1, 0) gives 90;
                            // a drag of (-1, 0) gives -90, then -90 % 360 = -90, plus 360, giving
                            // 270. If either hover point is missing, dragYaw keeps its earlier
                            // value.
                            dragYaw = (Mathf.RoundToInt(Mathf.Atan2(end.Value.x - from.x, from.y - end.Value.y) * Mathf.Rad2Deg) % 360 + 360) % 360;
                        }
                    }

                    Debug.Log(string.Format("SelfTest: decor drag from {0} to {1}: {2}°, ghost {3}°", hover, controller.HoverPoint, dragYaw, controller.DecorYaw));
                    // A MouseState without the button set releases the left button at the end of
                    // the drag.
                    InputSystem.QueueStateEvent(owner.mouse, new MouseState { position = to });
                }
                else
                {
                    InputSystem.QueueStateEvent(owner.mouse, new MouseState { position = at });
                }

                yield return Frames(3);
                yield return owner.Settle(15f);
                Debug.Log(string.Format("SelfTest: decor placed {0} so far; last problem \"{1}\"", controller.DecorPlacedForTest, controller.LastProblem));
            }

            internal IEnumerator TapField(Vector2 at)
            {
                // Real time is used so the wait still ends when the game's time scale is zero.
                yield return new WaitForSecondsRealtime(0.5f);
                if (touch)
                {
                    yield return Tap(at, "a point on the field", true);
                }
                else
                {
                    yield return owner.Click(at);
                }

                yield return Frames(4);
            }

            /// <summary>Drag frames saved so far; the next one takes this number.</summary>
            int dragFrame;

            /// <summary>Saves the window as the next numbered frame of a drag.</summary>
            internal IEnumerator CaptureFrame() => owner.SaveWindow($"decor-drag-{dragFrame++:000}");

            /// <summary>
            /// The HUD is refreshed and given three frames before the window is saved, so the
            /// picture shows the current interface.
            /// </summary>
            internal IEnumerator SaveShot(string name)
            {
                hud.ForceRefresh();
                yield return Frames(3);
                yield return owner.SaveWindow(name);
            }
        }
        /// <summary>-orchidPlaceTest: an orchid aimed at each of the kiawe's bark spots (OrchidSpots) by pointer, or by
        /// finger with -touchLayout phone or tablet, is placed on the kiawe there.</summary>
        IEnumerator OrchidPlaceTest()
        {
            string layout = LaunchArguments.Value("-touchLayout");
            bool touch = layout == "tablet" || layout == "phone";
            mouse = InputSystem.AddDevice<Mouse>();
            mouse.MakeCurrent();
            if (touch)
            {
                touchscreen = InputSystem.AddDevice<Touchscreen>();
                touchscreen.MakeCurrent();
                InterfaceLayout.Force(layout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            }
            yield return WaitFor(() => bootstrap.View?.World != null && bootstrap.Interface != null && bootstrap.Controller != null, OfflineStartSeconds);
            Check(bootstrap.Controller != null && bootstrap.View?.World != null, "the site and its interface loaded");
            if (bootstrap.Controller == null || bootstrap.View?.World == null) { if (touch) InterfaceLayout.Force(null); yield break; }
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            yield return SetAnimalsFrozen(true, "decor");
            var steps = new DecorSteps
            {
                controller = controller, owner = this, hud = bootstrap.Interface, decor = view.Decor, view = view,
                camera = bootstrap.CameraController.GetComponent<Camera>(), used = new System.Collections.Generic.List<Vector2>(), touch = touch,
            };
            var tree = MapTreeFor("kiawe", controller, bootstrap.Site, view);
            BarkSurface bark = default;
            bool found = tree.HasValue && view.BarkSurfaceOf(tree.Value.treeId, out bark)
                && view.PlantExtent(tree.Value.treeId, null, out steps.kiaweFoot, out steps.kiaweHeight, out _);
            Check(found, "orchid place: the map holds a kiawe with bark");
            if (found)
            {
                (steps.kiawe, steps.kiaweId) = tree.Value;
                yield return StockFlowers(controller);
                controller.SetDecorMode(true);
                controller.ChooseDecor(LaunchArguments.Value("-orchidSpecies")?.Split(',')[0] ?? OrchidIds[0]);
                bootstrap.CameraController.Frame(steps.kiaweFoot + Vector3.up * steps.kiaweHeight * 0.45f, LevelColourPlantElevation, 0.1f, CloseLookDown);
                yield return Frames(20);
                foreach (var (angle, d) in OrchidSpots)
                    if (bark.Spot(angle, d, out Vector3 point, out _))
                        yield return steps.PlaceOrchidAt(point, $"bark at {angle} degrees, {d:0.0} m up");
                    else Check(false, $"orchid place: the kiawe's bark has a spot at {angle} degrees, {d:0.0} m up");
                controller.SetDecorMode(false);
            }
            yield return steps.EndDecor();
        }
    }
}
