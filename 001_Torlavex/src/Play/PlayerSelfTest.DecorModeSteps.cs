/*
 * Drives the client through coroutines that yield frames while they queue key states, click or tap
 * interface elements or screen points, and then pass each outcome to test.Check. The methods share
 * state from the enclosing instance: the controller holds decoration mode, selection and pending
 * edits; the hud is force-refreshed and owns the new-mission pop-up; the camera is used for screen
 * projection; and the touch flag chooses between tap and mouse paths. PlaceDecorNear waits for
 * WaitForAuthority before reading back what it placed, and ClickToSelect calls DismissNewMission
 * first so the pop-up cannot cover its target.
 */
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private sealed partial class DecorModeSteps
        {
            public PlayerSelfTest test;
            public SiteController controller;
            public Torlavex.UI.Hud hud;
            public Camera camera;
            public bool touch;
            public Vector2 toEye;

            // Where a placed decoration is drawn, in Unity space.
            Vector3 DrawnAt((Torlavex.World.SiteData.Cell, long) at) => test.bootstrap.View.Decor.DrawnAt(at.Item1.index, at.Item2)?.Item1 ?? Vector3.zero;
            // A screen point in the window and under no interface, and what stands there when it is not.
            bool Reachable(Vector2 screen) => OnScreen(screen) && !hud.InterfaceAt(screen);
            string Under(Vector2 screen) => hud.InterfaceAt(screen) ? "; " + test.WorldTapDiagnostics(screen) : "";

            internal System.Collections.IEnumerator PressInterface(string name, string what)
            {
                // The refresh and the three-frame wait come before the lookup so the search sees
                // the interface as it is now; if the element is missing, the check fails and the
                // method stops without pressing anything.
                hud.ForceRefresh();
                yield return PlayerSelfTest.Frames(3);
                var element = test.InterfaceElement(e => e.name == name);
                test.Check(element != null, what + " is there and open (" + name + ")");
                if (element == null) { yield break; }
                if (touch) { yield return test.TapInterface(element, what); }
                else { yield return test.ClickInterface(element, null, 1); }
                hud.ForceRefresh();
                yield return PlayerSelfTest.Frames(3);
            }

            internal System.Collections.IEnumerator DismissNewMission()
            {
                // Does nothing when no pop-up shows, so it can be called before every selection.
                if (!hud.NewMissionShown) { yield break; }
                UnityEngine.Debug.Log("SelfTest: the NEW MISSION pop-up shows; its × closes it.");
                yield return test.Snapshot(touch ? "height-phone-new-mission" : "height-new-mission");
                if (touch)
                {
                    var close = test.InterfaceElement(delegate (UnityEngine.UIElements.VisualElement e) {
    return e.name == "frame-mission-close";
});
                    var present = close != null && PlayerSelfTest.Displayed(close);
                    test.Check(present, "the new mission's × shows beside the open Decorate bar");
                    if (present) { yield return test.TapInterface(close, "the new mission's ×"); }
                }
                // If the tap path did not close the pop-up, or if this is a desktop run, the
                // pop-up is closed directly, so the next step starts without it either way.
                if (hud.NewMissionShown) { hud.CloseNewMissionForTest(); }
                yield return PlayerSelfTest.Frames(3);
            }

            internal System.Collections.IEnumerator HeightSaysWhy(string state, string why)
            {
                var before = controller.ProblemSequence;
                yield return PressKey(Key.H);
                // This passes only if all three hold: height stays off, ProblemSequence has grown
                // since the key press, and the newest problem text equals why exactly.
                test.Check(!controller.DecorHeightOn && controller.ProblemSequence > before && controller.LastProblem == why,
                          state + ", H does nothing, and says why (" + controller.LastProblem + ")");
            }

            internal System.Collections.IEnumerator EnterDecorationMode()
            {
                // Returns at once when decoration mode is already on, so the method can be
                // repeated safely; touch runs open the Menu and then Decorate, and desktop runs
                // press O.
                if (controller.DecorMode) { yield break; }
                if (touch)
                {
                    yield return test.TapInterface(test.InterfaceElement(delegate (UnityEngine.UIElements.VisualElement e) {
    return e.name == "frame-menu";
}), "Menu");
                    yield return PlayerSelfTest.Frames(6);
                    yield return test.TapInterface(test.InterfaceElement(delegate (UnityEngine.UIElements.VisualElement e) {
    return e.name == "menu-decorate";
}), "Decorate on the Menu page", true);
                }
                else
                {
                    yield return PressKey(Key.O);
                }
                yield return PlayerSelfTest.Frames(6);
                test.Check(controller.DecorMode, "the player's way in turns decoration mode on");
            }

            internal System.Collections.IEnumerator PressKey(Key key)
            {
                // The press state keeps any held modifier down. After one frame, the modifier is
                // read again so that the release lets go of only the key and leaves the modifier
                // in its current state.
                var held = test.heldModifier;
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(test.keyboard,
                    held.HasValue ? new KeyboardState(key, held.Value) : new KeyboardState(key));
                yield return null;
                held = test.heldModifier;
                UnityEngine.InputSystem.InputSystem.QueueStateEvent(test.keyboard,
                    held.HasValue ? new KeyboardState(held.Value) : default(KeyboardState));
                hud.ForceRefresh();
                yield return PlayerSelfTest.Frames(3);
            }

            internal System.Collections.IEnumerator ThawAnimals()
            {
                yield return test.SetAnimalsFrozen(false, "decor height");
            }

            internal System.Collections.IEnumerator ClickToSelect((Torlavex.World.SiteData.Cell, long) at, string what)
            {
                yield return DismissNewMission();
                // Lifting the point 0.05 m puts it just above the spot. A positive z means the
                // point lies in front of the camera, and Reachable must also accept the screen position
                // before a click is tried.
                var height = camera.WorldToScreenPoint(DrawnAt(at) + UnityEngine.Vector3.up * 0.05f);
                var screen = new UnityEngine.Vector2(height.x, height.y);
                var on = height.z > 0 && Reachable(screen);
                // Only touch runs get a second try, after test.FrameClearOfInterface; on desktop an
                // unreachable target fails straight away.
                if (!on && touch)
                {
                    yield return test.FrameClearOfInterface(DrawnAt(at) + UnityEngine.Vector3.up * 0.05f);
                    height = camera.WorldToScreenPoint(DrawnAt(at) + UnityEngine.Vector3.up * 0.05f);
                    screen = new UnityEngine.Vector2(height.x, height.y);
                    on = height.z > 0 && Reachable(screen);
                }
                test.Check(on, string.Format("no panel covers the {0}, and it stands in the window ({1}, {2:0.0} m ahead{3})",
                                             what, screen, height.z, Under(screen)));
                if (!on) { yield break; }
                if (touch) { yield return test.QuickTap(screen); } else { yield return test.Click(screen); }
                yield return PlayerSelfTest.Frames(6);
                hud.ForceRefresh();
                yield return PlayerSelfTest.Frames(3);
                // Passes only when exactly one thing is selected and it matches both the cell
                // index and the number from at.
                test.Check(controller.DecorSelection.Count == 1 && controller.DecorSelection[0].Item1 == at.Item1.index
                          && controller.DecorSelection[0].Item2 == at.Item2,
                          "a " + (touch ? "tap" : "click") + " on the " + what + " selects it ("
                          + string.Join(",", controller.DecorSelection) + ")");
            }

            internal System.Collections.IEnumerator PlaceDecorNear(string id, UnityEngine.Vector2 spot, System.Action<(Torlavex.World.SiteData.Cell, long)> placed)
            {
                controller.ChooseDecor(id, 0);
                // Only these two ids turn to face toEye. Atan2 returns radians, and the product is
                // wrapped into [0, 360) and rounded: toEye (1, 0) gives 90, and toEye (0, 1) gives
                // Atan2(0, -1) = 180. The final % 360 turns a rounded 360 into 0.
                controller.SetDecorYawForTest(id == PlayerSelfTest.WalkInBenchId || id == "solar-spotlight"
                                                  ? UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Repeat(
                                                        UnityEngine.Mathf.Atan2(toEye.x, -toEye.y) * 57.29578f, 360)) % 360
                                                  : 0);
                // The offsets are tried in this order around spot, and the first one that places
                // successfully ends the search.
                foreach (var offset in new (float, float)[] {
                    (0, 0), (0.5f, 0), (-0.5f, 0), (0, 0.5f), (0, -0.5f),
                    (PlayerSelfTest.WallStartMeters, PlayerSelfTest.WallStartMeters), (-0.8f, -0.8f)
                })
                {
                    var x = offset.Item1;
                    var z = offset.Item2;
                    controller.AimDecorForTest(new UnityEngine.Vector2(spot.x + x, spot.y + z));
                    var ghost = controller.DecorGhost;
                    // The ghost is placed only if it exists and its Item6, Item7 and Item8 are all
                    // null.
                    if (ghost.HasValue && ghost.Value.Item6 == null && ghost.Value.Item8 == null && ghost.Value.Item7 == null)
                    {
                        var before = controller.DecorPlacedForTest;
                        controller.PlaceDecor();
                        // A placement counts only when the counter rises by exactly one; any other
                        // change moves on to the next offset.
                        if (controller.DecorPlacedForTest == before + 1)
                        {
                            yield return WaitForAuthority();
                            var cell = ghost.Value.Item1;
                            // Once the authority has answered, the cell's entries are searched for
                            // the last one whose "o" equals id, and its "n" is read as a long.
                            var found = test.DecorOn(cell).OfType<JObject>().LastOrDefault(f => f.Value<string>("o") == id);
                            if (found != null)
                            {
                                placed((cell, (long) found["n"]));
                                yield break;
                            }
                        }
                    }
                }
                // Reached only when every offset failed. It reports the controller's last problem
                // and the ghost's Item6 to help explain why.
                test.Check(false, string.Format(
                    "a {0} is placed near ({1:0.0}, {2:0.0}) ({3}; ghost {4})",
                    id, spot.x, spot.y, controller.LastProblem,
                    controller.DecorGhost?.Item6));
            }

            internal System.Collections.IEnumerator HoverAt(UnityEngine.Vector2 at)
            {
                yield return test.MoveMouse(at);
                hud.ForceRefresh();
                yield return PlayerSelfTest.Frames(3);
            }

            internal System.Collections.IEnumerator WaitForAuthority()
            {
                // The wait uses real time, so it does not depend on the game's time scale. It
                // polls once per frame for at most 15 s.
                var until = UnityEngine.Time.realtimeSinceStartup + 15f;
                while (controller.Session.Pending.Count > 0 && UnityEngine.Time.realtimeSinceStartup < until) { yield return null; }
                // A timeout records a failure but does not stop the test, and the four-frame wait
                // below always runs.
                if (controller.Session.Pending.Count > 0)
                {
                    test.Check(false, string.Format("the authority answers each edit within 15 s ({0} waiting)", controller.Session.Pending.Count));
                }
                yield return PlayerSelfTest.Frames(4);
            }
        }
    }
}
