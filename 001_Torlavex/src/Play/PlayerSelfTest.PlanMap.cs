/*
 * Drives the plan map through the real HUD at the hoohui site: it opens the map with a click or
 * tap, plants three flags by pressing hexes, drags flag 2 to a new hex, then checks the flags in
 * the 3-D world and takes each down again. The `expected` map of flag number to hex is shared by
 * every stage and updated right after each action is asked for, so later checks always look for a
 * flag where it should stand now. A failed `Check` is recorded but the run goes on; `yield break`
 * only stops the test where the next step cannot be reached.
 */
using System.Collections;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    // SelfTest's plan-map checks: Hoʻohui's plan map opens from the HUD's button, a
    // flag is planted on a hex by a press and moved by a drag, every flag the test
    // has named stands in the 3-D world, and each is taken down again.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// A coroutine: each `yield return` hands control back to Unity until the wait, press or
        /// capture it yields has finished, so the steps below run strictly in order across frames.
        /// </summary>
        IEnumerator PlanMapTest()
        {
            var ui = bootstrap.Interface;
            var controller = bootstrap.Controller;
            var cameraController = bootstrap.CameraController;

            // On the wide layout the Map button stands on the top bar; on the touch
            // one it stands on the strip's left end, right of the fertilizer slot.
            if (LaunchArguments.Value("-touchLayout") != null)
            {
                // Touch mode is on only when `-touchLayout` is given, and its value then names the
                // layout used in messages; without it the layout is called "desktop".
                playTouch = true;
                yield return TouchLayoutForTutorials();
            }
            layout = playTouch ? LaunchArguments.Value("-touchLayout") : "desktop";
            UnityEngine.Debug.Log($"SelfTest: plan map, window {Screen.width}×{Screen.height}, {(playTouch ? $"taps on the {layout} layout" : "clicks")}.");
            // Screenshots are taken only in a windowed run that also passes `-selfTestCaptures`.
            captures = !Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures");
            var site = controller.Site;
            Check(site?.siteId == "hoohui", $"the test plays at Hoʻohui (-site hoohui); here {site?.siteId ?? "no site"}");
            // The check above logs the wrong site, and the test stops here rather than pressing
            // hexes on another map.
            if (site?.siteId != "hoohui") yield break;
            // The refresh is forced before waiting on `HudRefreshed`, so the wait ends on a HUD
            // state built after this point.
            var refreshAsked = Time.frameCount;
            ui.ForceRefresh();
            yield return WaitFor(HudRefreshed, 5f);
            Check(ui.PlanMapAvailable, "outside the orchard tutorial, Hoʻohui's plan map is there");
            yield return WaitFor(PlanMapButtonShowing, 5f);
            Check(PlanMapButtonShowing(), $"the {layout} layout shows the Map button");
            if (!PlanMapButtonShowing()) yield break;
            if (playTouch)
            {
                Check(ui.Frame5MapShownForTest, "the touch strip holds the Map button");
                Check(!PlanMapButton().worldBound.Overlaps(ui.Frame5StockHandleForTest.worldBound),
                    "the Map button's touch area is clear of the strip's handle");
                // The last entry of the strip's stock items is the fertilizer slot; a half-pixel
                // slack lets an edge of 199.6 still count as right of a slot ending at 200.
                var fertSlot = ui.Frame5StockItemsForTest[^1].Item1.worldBound;
                Check(PlanMapButton().worldBound.xMin >= fertSlot.xMax - 0.5f,
                    $"the Map button stands right of the fertilizer ({PlanMapButton().worldBound.xMin:0.#} from {fertSlot.xMax:0.#})");
            }
            yield return Capture("0-button");

            // Open it — a tap on the touch layouts, the click otherwise.
            yield return playTouch ? TapInterface(PlanMapButton(), "the Map button") : ClickInterface(PlanMapButton());
            yield return WaitFor(() => ui.PlanMapOpen, 3f);
            Check(ui.PlanMapOpen, "the Map button opens the plan map");
            if (!ui.PlanMapOpen) yield break;
            // Ten frames pass before the picture's bound is read below, so it is read from the
            // open map after those frames.
            yield return Frames(10);

            // Press on a hex → a plant_flag for that hex; press on a flag and drag →
            // a move_flag.
            var expected = new System.Collections.Generic.SortedDictionary<int, string>();
            view = controller.View as WorldView;
            var picture = ui.PlanMapPictureForTest.worldBound;
            // Each entry pairs a flag number with the two fractions given to `HexAt`; each press
            // is expected to ask for the next number, 1, then 2, then 3.
            foreach (var (n, px, pz) in new[]
            {
                (1, 0.35f, GrassStreakRows), (2, 0.5f, 0.45f), (3, 0.65f, GrassStreakRows)
            })
            {
                var hex = HexAt(px, pz);
                Check(hex != null, $"the map has a hex to press for flag {n}");
                if (hex == null) yield break;
                yield return PressAt(ui.PlanMapPointForTest(hex).Value);
                Check(PendingIs("flag.place", n, hex),
                    $"a press on hex {hex} asks for flag {n} there ({ui.PlanMapLastActionForTest?.ToString(Newtonsoft.Json.Formatting.None) ?? "nothing"})");
                // The hex is recorded even when the check above fails, so later checks still look
                // for flag n where it was pressed.
                expected[n] = hex;
                // The next press waits for the line confirming this placement.
                yield return WaitForLine($"flag {n} placed");
            }
            var target = HexAt(0.5f, SwayCalmLevel);
            Check(target != null, "the map has a hex to drag flag 2 to");
            if (target == null) yield break;
            // The drag starts on flag 2's current hex, which is where its box sits on the map.
            yield return DragInterface(ui.PlanMapPointForTest(expected[2]).Value,
                ui.PlanMapPointForTest(target).Value);
            Check(PendingIs("flag.place", 2, target),
                $"a drag of flag 2 to hex {target} asks to move it there ({ui.PlanMapLastActionForTest?.ToString(Newtonsoft.Json.Formatting.None) ?? "nothing"})");
            // From here flag 2 is sought on the target hex, not its first one.
            expected[2] = target;
            yield return WaitForLine("flag 2 moved");
            // A picked value of 0 stands for no flag picked, as the message says.
            Check(ui.PlanMapPickedForTest == 0, "after the drag no flag is picked");
            yield return Capture("1-map");
            ui.CloseDialogsForTest();
            yield return Frames(3);

            // Dialogs shut, every flag the test has named stands in the 3-D world
            // on its hex — flag 1 seen from near, then from far.
            yield return WaitFor(() => controller.View is WorldView, 5f);
            Check(System.Linq.Enumerable.All(expected.Keys, n => PendingIs("flag.place", n, expected[n])),
                $"each flag stands in the world ({string.Join(" ", System.Linq.Enumerable.Where(expected.Keys, n => !PendingIs("flag.place", n, expected[n])))} missing)");
            GameObject flagOne = FlagObject(1);
            // With no object for flag 1 the near and far views are skipped; the check above has
            // already reported it.
            if (flagOne != null)
            {
                // The foot on the hex's centre.
                Vector3 foot = flagOne.transform.position;
                // The foot is turned into site x and z so it can be compared with the cell's own
                // coordinates, within 0.01 on each axis.
                var (footX, footZ) = SiteFrame.FromUnity(foot);
                var hex = site.CellsByIndex[expected[1]];
                Check(Mathf.Abs(footX - hex.x) < 0.01f && Mathf.Abs(footZ - hex.z) < 0.01f,
                    $"flag 1 stands on its hex's centre ({footX:0.00}, {footZ:0.00}; the hex at {hex.x:0.00}, {hex.z:0.00})");
                // 3 takes the near branch below, since it is under 5, and 20 takes the far one.
                foreach (float range in new[] { 3f, 20f })
                {
                    if (range < 5f)
                    {
                        // The eye placed from the flag down the orbit bearing, at
                        // `range` of it, just above the ground there.
                        float bearing = cameraController.Yaw;
                        // `Mathf.Sin` and `Mathf.Cos` take radians, so with a yaw of 0 and range 3
                        // the eye lands 3 along +z from the foot, at the same x.
                        float eyeX = footX + Mathf.Sin(bearing) * range, eyeZ = footZ + Mathf.Cos(bearing) * range;
                        float eyeY = bootstrap.GroundY(eyeX, eyeZ) + ClickRiseRatio;
                        cameraController.FrameEye(SiteFrame.ToUnity(eyeX, eyeY, eyeZ),
                            Mathf.Atan2(eyeY - (foot.y + ClickRiseRatio), range), bearing);
                        UnityEngine.Debug.Log($"SelfTest: near view: ground at the eye {bootstrap.GroundY(eyeX, eyeZ):0.00}, at the flag {bootstrap.GroundY(footX, footZ):0.00}; " +
                                              $"asked eye {eyeY:0.00}, pitch {Mathf.Atan2(eyeY - (foot.y + ClickRiseRatio), range):0.00}; camera pitch {cameraController.Pitch:0.00}.");
                    }
                    else cameraController.Frame(foot + Vector3.up * 4f, range,
                        0.35f, cameraController.Yaw);
                    // Twenty frames pass before the camera is read, after the new framing.
                    yield return Frames(20);
                    var eye = Camera.main;
                    // With no main camera the point stays at zero, and its z of 0 fails the
                    // on-screen check rather than throwing.
                    var viewport = eye != null
                        ? eye.WorldToViewportPoint(foot + Vector3.up * 1f)
                        : Vector3.zero;
                    float dist = eye != null
                        ? Vector3.Distance(eye.transform.position, foot)
                        : 0f;
                    // z > 0 puts the point in front of the camera; x and y strictly between 0 and
                    // 1 put it inside the screen.
                    Check(viewport.z > 0f && viewport.x > 0f && viewport.x < 1f && viewport.y > 0f && viewport.y < 1f,
                        $"flag 1 shows on screen from {dist:0.#} m (viewport {viewport.x:0.00}, {viewport.y:0.00}; the eye at {eye?.transform.position}, looking {eye?.transform.forward}; the foot at {foot})");
                    // The flag is looked up again after the camera has moved, and its current
                    // scale is logged next to `GrowthAt` for the measured distance.
                    var flagNow = FlagObject(1);
                    UnityEngine.Debug.Log($"SelfTest: flag 1 from {dist:0.#} m (framed at {range:0} m): its scale {(flagNow != null ? flagNow.transform.localScale.y : 0f):0.00} " +
                                          $"(PlanFlagsView.GrowthAt {PlanFlagsView.GrowthAt(dist):0.00}).");
                    // The files are named "2-world-3m" for the near view and "3-world-20m" for the
                    // far one.
                    yield return Capture($"{(range < 5f ? 2 : 3)}-world-{range:0}m");
                }
            }

            // A press on a flag's box picks it; the Take down button shows inside
            // the picture, and Take down asks for the flag's removal.
            ui.OpenPlanMap();
            yield return WaitFor(PlanMapShownAgain, 3f);
            yield return Frames(10);
            // The flags come down from highest number to lowest.
            foreach (var n in new[] { 3, 2, 1 })
            {
                yield return PressAt(ui.PlanMapPointForTest(expected[n]).Value);
                yield return WaitFor(() => ui.PlanMapPickedForTest == n, 1f);
                Check(ui.PlanMapPickedForTest == n, $"a press on flag {n} picks it (picked: {ui.PlanMapPickedForTest})");
                // The button is read once for each flag, and the wait and checks below all use
                // that same element.
                var takeDown = ui.PlanMapTakeDownForTest;
                yield return WaitFor(() => TakeDownShowing(takeDown), 1f);
                yield return Frames(3);
                // The button counts as shown only without the "hidden" class and with a width
                // above zero.
                Check(takeDown != null && !takeDown.ClassListContains("hidden") && takeDown.worldBound.width > 0f,
                    $"“Take down” shows beside flag {n}");
                if (takeDown != null)
                {
                    Rect pictureBound = ui.PlanMapPictureForTest.worldBound;
                    Rect box = takeDown.worldBound;
                    Check(takeDown.resolvedStyle.whiteSpace == WhiteSpace.NoWrap,
                        $"“Take down” stays on one line (white-space {takeDown.resolvedStyle.whiteSpace})");
                    // Each edge of the button may stand half a pixel past the picture's edge.
                    Check(box.xMin >= pictureBound.xMin - 0.5f && box.xMax <= pictureBound.xMax + 0.5f
                        && box.yMin >= pictureBound.yMin - 0.5f && box.yMax <= pictureBound.yMax + 0.5f,
                        $"“Take down” is whole inside the picture (button {box}, picture {pictureBound})");
                }
                if (n == 3)
                    yield return Capture("4-picked");
                // On the touch layout the press is a tap; the mouse's click otherwise.
                if (playTouch)
                    yield return TapInterface(takeDown, $"Take down, flag {n}");
                else
                    yield return ClickInterface(takeDown);
                yield return Frames(3);
                // A removal is matched with no hex, only by flag number.
                Check(PendingIs("flag.remove", n, null), $"Take down asks to take flag {n} down ({ui.PlanMapLastActionForTest?.ToString(Newtonsoft.Json.Formatting.None) ?? "nothing"})");
                // The flag leaves `expected` right after its removal is asked for, before the
                // confirming line below.
                expected.Remove(n);
                yield return WaitForLine($"flag {n} taken down");
                // Only flag 3 is followed into the world, where its object must be gone within
                // three seconds.
                if (n == 3)
                {
                    yield return WaitFor(() => FlagsRow(n: 3, present: false), 3f);
                    Check(FlagObject(3) == null, "flag 3 leaves the world");
                }
            }
            ui.CloseDialogsForTest();
            yield return Frames(3);

            // The HUD repaints a forced refresh on its next update, so two frames on it stands
            // on a state built after the request.
            bool HudRefreshed() => Time.frameCount > refreshAsked + 1;
            // The Map button of the layout in play: the strip's on touch, the top bar's otherwise.
            Button PlanMapButton() => playTouch ? ui.Frame5MapButtonForTest : ui.PlanMapButtonForTest;
            bool PlanMapButtonShowing()
            {
                var button = PlanMapButton();
                return button != null && button.panel != null && !button.ClassListContains("hidden")
                    && button.resolvedStyle.display != DisplayStyle.None && button.worldBound.width > 0f;
            }
            // Screenshots only in a capturing run, named for the layout so layouts do not overwrite each other.
            IEnumerator Capture(string name)
            {
                if (captures) yield return SaveWindow("planmap-" + layout + "-" + name);
            }
            // The hex under a point of the map picture, given as fractions of its width and height.
            string HexAt(float px, float pz) =>
                ui.PlanMapHexAtForTest(new Vector2(picture.xMin + px * picture.width, picture.yMin + pz * picture.height));
            // A press on the map picture at a panel point: a tap on touch, a click otherwise.
            IEnumerator PressAt(Vector2 panel)
            {
                var window = PanelToWindow(ui.PlanMapPictureForTest.panel, panel);
                if (playTouch) yield return InterfaceTap(window);
                else yield return MouseClick(window);
                yield return Frames(3);
            }
            // A drag across the map picture between two panel points, by finger or with the left
            // button held, in ten moves.
            IEnumerator DragInterface(Vector2 from, Vector2 to)
            {
                var start = PanelToWindow(ui.PlanMapPictureForTest.panel, from);
                var end = PanelToWindow(ui.PlanMapPictureForTest.panel, to);
                if (playTouch) yield return FingerDrag(start, end, 10);
                else
                {
                    UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse, new UnityEngine.InputSystem.LowLevel.MouseState { position = start });
                    yield return Frames(3);
                    UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse, new UnityEngine.InputSystem.LowLevel.MouseState { position = start }
                        .WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left, true));
                    yield return Frames(2);
                    for (int step = 1; step <= 10; step++)
                    {
                        UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse, new UnityEngine.InputSystem.LowLevel.MouseState { position = Vector2.Lerp(start, end, step / 10f) }
                            .WithButton(UnityEngine.InputSystem.LowLevel.MouseButton.Left, true));
                        yield return null;
                    }
                    UnityEngine.InputSystem.InputSystem.QueueStateEvent(mouse, new UnityEngine.InputSystem.LowLevel.MouseState { position = end });
                }
                yield return Frames(3);
            }
            // Whether flag n is asked for as `type`: the HUD's last request says so, or the world
            // the player sees already shows it (a placed or moved flag on its hex, a removed one gone).
            bool PendingIs(string type, int n, string hex)
            {
                var last = ui.PlanMapLastActionForTest;
                if (last != null && (string)last["type"] == type && (int?)last["n"] == n && (hex == null || (string)last["cell"] == hex))
                    return true;
                var flags = PlanFlags.Of(controller.World);
                return type == "flag.remove" ? flags.All(f => f.n != n) : flags.Any(f => f.n == n && f.cell == hex);
            }
            // Waits for the authority to answer what was asked, then says whether it did.
            IEnumerator WaitForLine(string what)
            {
                yield return WaitFor(() => controller.Session != null && controller.Session.Pending.Count == 0, 15f);
                Check(controller.Session != null && controller.Session.Pending.Count == 0, "the authority confirms " + what);
            }
            GameObject FlagObject(int n) => view?.PlanFlags?.FlagObject(n);
            bool FlagsRow(int n, bool present) => (FlagObject(n) != null) == present;
            bool PlanMapShownAgain() => ui.PlanMapOpen && ui.PlanMapShownForTest.Shown != null;
            bool TakeDownShowing(Button takeDown) =>
                takeDown != null && !takeDown.ClassListContains("hidden") && takeDown.worldBound.width > 0f;
        }
    }
}
