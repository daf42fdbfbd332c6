/*
 * Runs the decor parts of the self-test from small scope objects that hold the state each check
 * needs, so lambdas and coroutines can share it. DecorStackScope finds placed items in the world
 * JSON and drives the pointer, interface buttons, the edit tool and captures, choosing touch taps
 * or mouse and keyboard from its touch flag. The other scopes hold single predicates or callbacks
 * for lamps, chairs, stock replies, tool names and tray items. The tray scopes force a layout
 * kind, simulate a screen profile or name a size, then hand off to DecorTrayAtSize with the shared
 * placed-item map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.UI;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>-decorStackTest: a picnic table placed in the open area, and a pot placed on its top, which the
        /// world records as standing on the table. By finger with -touchLayout phone or tablet.</summary>
        private IEnumerator DecorStackTest()
        {
            string layout = LaunchArguments.Value("-touchLayout");
            bool touch = layout == "tablet" || layout == "phone";
            mouse ??= InputSystem.AddDevice<Mouse>();
            keyboard ??= InputSystem.AddDevice<Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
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
            var decor = bootstrap.View.Decor;
            var scope = new DecorStackScope
            {
                test = this, touch = touch, hud = bootstrap.Interface, controller = controller,
                camera = bootstrap.CameraController.GetComponent<Camera>(),
            };
            yield return SetAnimalsFrozen(true, "decor stack");
            var open = OpenArea();
            Check(open != null, "decor stack: found an open area");
            if (open != null)
            {
                var at = Torlavex.World.SiteFrame.ToUnity(open.x, bootstrap.GroundY(open.x, open.z), open.z);
                AimAt(at, 6f, 0.9f, 0f);
                controller.SetDecorMode(true);
                yield return Frames(10);
                yield return scope.SetEditing(false);
                controller.ChooseDecor("picnic-table", 0);
                controller.SetDecorYawForTest(0);
                yield return scope.PointAt(at);
                var cell = controller.DecorGhost?.Item1 ?? open;
                yield return scope.PlaceAt(at);
                var table = DecorOn(cell).LastOrDefault(i => (string)i["item"] == "picnic-table");
                Check(table != null, $"decor stack: the picnic table is placed in hex {cell.index}");
                var bounds = table != null ? decor.DrawnBounds(cell.index, (long)table["n"]) : null;
                Check(table == null || bounds.HasValue, "decor stack: the picnic table is drawn");
                if (bounds is { } box)
                {
                    scope.tableN = (long)table["n"];
                    var top = new Vector3(box.center.x, box.max.y, box.center.z);
                    controller.ChooseDecor("terracotta-pot", 0);
                    yield return scope.PointAt(top);
                    Check(controller.DecorGhost is { } ghost && ghost.Item6 == null && ghost.Item8 == scope.tableN,
                        $"decor stack: the pot's ghost stands on the table ({controller.DecorGhost?.Item6}, on {controller.DecorGhost?.Item8})");
                    yield return scope.PlaceAt(top);
                    var pot = DecorOn(cell).LastOrDefault(i => (string)i["item"] == "terracotta-pot");
                    Check(pot != null && scope.IsOnTable(pot), $"decor stack: the pot stands on the table ({pot?.ToString(Newtonsoft.Json.Formatting.None)})");
                    yield return scope.Capture("decor-stack", top, 0.5f);
                }
                controller.SetDecorMode(false);
            }
            yield return scope.Restore();
        }

        /// <summary>
        /// The decor stack run's shared state: finding placed items, pointing at
        /// and tapping spots and interface buttons, switching the edit tool and
        /// taking captures.
        /// </summary>
        private sealed partial class DecorStackScope
        {
            public PlayerSelfTest test;
            public bool touch;
            public Torlavex.UI.Hud hud;
            public SiteController controller;
            public Camera camera;
            public long tableN;
            public Torlavex.World.SiteData.Cell chairCell;

            // A world point on the screen, depth dropped.
            internal Vector2 ScreenPoint(Vector3 world) => camera.WorldToScreenPoint(world);

            /// <summary>
            /// Looks up the hex for the item's cell and walks its decor items array; returns null
            /// when the hex, its decor or its items are missing. Entries that are not JSON objects,
            /// or that have no "n", never match.
            /// </summary>
            internal JObject FindPlacedItem((string cell, long n) item)
            {
                JToken items = WorldCells.Hex(controller.World, item.cell)?["decor"]?["items"];
                if (items == null)
                {
                    return null;
                }

                return items.OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == item.n);
            }

            /// <summary>
            /// Resolves an item the same way as FindPlacedItem: by the cell's hex, then the first
            /// object in decor.items whose "n" equals the item's number.
            /// </summary>
            internal JObject FindItem((string cell, long n) item)
            {
                JToken items = WorldCells.Hex(controller.World, item.cell)?["decor"]?["items"];
                if (items == null)
                {
                    return null;
                }

                return items.OfType<JObject>().FirstOrDefault(i => (long?)i["n"] == item.n);
            }

            /// <summary>
            /// An item with no "on" field reads as null and never equals tableN, so it counts as
            /// not on the table.
            /// </summary>
            internal bool IsOnTable(JObject i)
            {
                return (long?)i["on"] == tableN;
            }

            /// <summary>
            /// On touch, a spot hidden under the interface is framed clear first, and the screen
            /// point is computed again afterwards so it reflects the new camera. Mouse only hovers
            /// here and never clicks.
            /// </summary>
            internal IEnumerator PointAt(Vector3 world)
            {
                if (touch && hud.InterfaceAt(ScreenPoint(world)))
                {
                    yield return test.FrameClearOfInterface(world);
                }

                Vector2 screen = ScreenPoint(world);
                // Edges count as outside: a point at x = 0 or x = Screen.width fails the check.
                test.Check(screen.x > 0f && screen.x < Screen.width && screen.y > 0f && screen.y < Screen.height,
                    $"the spot is in the window ({world} at {screen})");
                if (touch)
                {
                    yield return test.Tap(test.NextInterfaceTouch(), screen);
                }
                else
                {
                    yield return test.MoveMouse(screen);
                }

                yield return Frames(4);
            }

            /// <summary>
            /// Refreshes the HUD and waits before looking the element up, so the lookup sees a
            /// layout with current state.
            /// </summary>
            internal IEnumerator TapInterfaceNamed(string name, string what)
            {
                hud.ForceRefresh();
                yield return Frames(3);
                VisualElement element = test.InterfaceElement(e => e.name == name);
                if (touch)
                {
                    yield return test.TapInterface(element, what, true, false, null, null);
                }
                else
                {
                    yield return test.ClickInterface(element, null, 1);
                }

                yield return Frames(3);
            }

            /// <summary>
            /// Does nothing unless the -selfTestCaptures argument is given and the game is not in
            /// batch mode.
            /// </summary>
            internal IEnumerator Capture(string name, Vector3 subject, float pitch)
            {
                if (!LaunchArguments.Has("-selfTestCaptures") || Application.isBatchMode)
                {
                    yield break;
                }

                // Camera forward flattened onto the ground and normalised, so the framing offset
                // below stays level whatever the pitch.
                Vector3 flatForward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
                if (!touch)
                {
                    // Moves the mouse to 20 pixels in from the top-left corner before framing;
                    // touch has no cursor to move.
                    yield return test.MoveMouse(new Vector2(20f, Screen.height - 20f));
                }

                // Frames a point half a unit behind the subject along the flattened forward, then
                // waits 20 frames for the camera to settle before saving.
                test.bootstrap.CameraController.Frame(subject - flatForward * 0.5f, 6f, pitch, CloseLookDown);
                yield return Frames(20);
                yield return SaveCapture(name);
                test.bootstrap.CameraController.Frame(subject, FootstepsWalkSeconds, GrassStreakRows, CloseLookDown);
                yield return Frames(20);
            }

            /// <summary>
            /// Undoes run state: on touch the forced layout is cleared, and on both inputs the
            /// animals are unfrozen.
            /// </summary>
            internal IEnumerator Restore()
            {
                if (touch)
                {
                    InterfaceLayout.Force(null);
                }

                yield return test.SetAnimalsFrozen(false, "decor stack");
            }

            /// <summary>
            /// On touch the world point is not used: the Place button is tapped instead, while
            /// mouse clicks at the spot itself.
            /// </summary>
            internal IEnumerator PlaceAt(Vector3 world)
            {
                if (touch)
                {
                    yield return TapInterfaceNamed("frame-decor-place", "Place");
                }
                else
                {
                    yield return test.Click(ScreenPoint(world));
                }

                yield return Settle();
            }

            internal IEnumerator ClickWorldAfterPause(Vector3 world)
            {
                // Realtime wait, so it still lasts half a second if the time scale is changed.
                yield return new WaitForSecondsRealtime(0.5f);
                if (touch)
                {
                    yield return TapWorld(world);
                }
                else
                {
                    yield return test.Click(ScreenPoint(world));
                }

                yield return Frames(4);
            }

            /// <summary>
            /// Refreshes the HUD and waits three frames so the saved window shows current interface
            /// state.
            /// </summary>
            internal IEnumerator SaveCapture(string name)
            {
                hud.ForceRefresh();
                yield return Frames(3);
                yield return test.SaveWindow(name);
            }

            /// <summary>
            /// Unlike PointAt, checks for covering interface without testing the touch flag, then
            /// always taps.
            /// </summary>
            internal IEnumerator TapWorld(Vector3 world)
            {
                if (hud.InterfaceAt(ScreenPoint(world)))
                {
                    yield return test.FrameClearOfInterface(world);
                }

                yield return test.Tap(test.NextInterfaceTouch(), ScreenPoint(world));
            }

            /// <summary>
            /// Returns at once when already in the requested mode, so a single toggle below always
            /// changes it.
            /// </summary>
            internal IEnumerator SetEditing(bool edit)
            {
                if (controller.DecorEditing == edit)
                {
                    yield break;
                }

                string tool = edit ? "frame-decor-tool-edit" : "frame-decor-tool-place";
                string verb = edit ? "Edit" : "Place";
                if (touch && test.DecorOptionD)
                {
                    // Touch with DecorOptionD hands the tap off to DecorOptionDTap, passing
                    // TapInterfaceNamed as the tap callback.
                    yield return test.DecorOptionDTap(tool, verb, (n, w) => TapInterfaceNamed(n, w));
                }
                else if (touch)
                {
                    yield return TapInterfaceNamed(tool, verb);
                }
                else
                {
                    // Mouse and keyboard switch with one Tab press; the early return ensures the
                    // mode differs first.
                    yield return test.Press(Key.Tab);
                }

                yield return Frames(4);
                // A second refresh after the switch lets later lookups see the new tool state.
                hud.ForceRefresh();
                yield return Frames(3);
            }
        }

        private sealed class LampScope
        {
            public HashSet<Cell> near;
            public Vector2 lampAt;

            /// <summary>
            /// Cells in near or with a pasture are never far. Otherwise distance is measured in the
            /// x–z plane: with the lamp at (0, 0), a cell at (5, 0) gives 5 and is far, while (4,
            /// 0) gives exactly 4 and is not.
            /// </summary>
            internal bool IsFarFromLamp(Cell c)
            {
                if (!near.Contains(c) && c.pasture == null)
                {
                    return (new Vector2(c.x, c.z) - lampAt).magnitude > 4f;
                }

                return false;
            }
        }

        private sealed class ChairScope
        {
            public JObject chair;
            public DecorStackScope stack;

            /// <summary>
            /// A seat belongs to the chair when its Id starts with the chair cell index, a slash,
            /// the chair's "n" and a dash; for index 7 and n 2 the prefix is "7/2-".
            /// </summary>
            internal bool IsChairSeat(Seat s)
            {
                return s.Id.StartsWith($"{stack.chairCell.index}/{(long?)chair?["n"]}-");
            }
        }

        private sealed class DecorTrayScope
        {
            public SiteController controller;
            public Cell area;
            public PlayerSelfTest test;
            public bool touch;
            public Dictionary<string, (string, long)> placed;

            /// <summary>
            /// Waits until the session has no pending entries or 15 real seconds pass, then two
            /// frames more; a timeout ends the wait without failing.
            /// </summary>
            internal IEnumerator WaitForPending()
            {
                float until = Time.realtimeSinceStartup + 15f;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                {
                    yield return null;
                }

                yield return Frames(2);
            }

            /// <summary>
            /// Squared distance in cells from area, with no square root: a cell 3 along x and 1
            /// along z gives 9 + 1 = 10.
            /// </summary>
            internal float DistanceSquared(Cell c)
            {
                return (c.x - area.x) * (c.x - area.x) + (c.z - area.z) * (c.z - area.z);
            }

            /// <summary>
            /// True only when the tool element has a verb-key label reading "F" that is not hidden
            /// with display none; a missing element or label gives false.
            /// </summary>
            internal bool ToolShowsKeyF(string tool)
            {
                Label key = test.InterfaceElement(e => e.name == tool)?.Q<Label>(null, "verb-key");
                return key != null && key.text == "F" && key.resolvedStyle.display != DisplayStyle.None;
            }
        }

        private sealed class ItemIdScope
        {
            public string id;

            internal bool IsItem(JObject i)
            {
                return (string)i["item"] == id;
            }
        }

        private sealed class ToolScope
        {
            public string tool;

            internal bool IsTool(VisualElement e)
            {
                return e.name == tool;
            }
        }

        private sealed class TrayKindScope
        {
            public InterfaceLayout.Kind trayKind;
            public DecorTrayScope trays;

            /// <summary>
            /// Clears any simulated profile before forcing the kind, so the tray is laid out for
            /// the real screen with only the kind overridden.
            /// </summary>
            internal void ForceKind()
            {
                InterfaceLayout.Simulate(null);
                InterfaceLayout.Force(trayKind);
            }
        }

        private sealed class TrayNameScope
        {
            public string trayName;
            public TrayKindScope kind;

            /// <summary>
            /// Runs the tray check named by trayName, reusing the touch flag and placed-item map of
            /// the shared DecorTrayScope.
            /// </summary>
            internal IEnumerator RunTray()
            {
                return kind.trays.test.DecorTrayAtSize(trayName, kind.trays.touch, kind.trays.placed);
            }
        }

        private sealed class TrayProfileScope
        {
            public InterfaceLayout.Profile trayProfile;

            /// <summary>
            /// Simulates the profile first and then forces the layout that the profile carries, so
            /// size and layout match.
            /// </summary>
            internal void ApplyProfile()
            {
                InterfaceLayout.Simulate(trayProfile);
                InterfaceLayout.Force(trayProfile.Layout);
            }
        }

        private sealed class TraySizeScope
        {
            public int width;
            public int height;
            public DecorTrayScope trays;

            internal IEnumerator RunTray()
            {
                // The check is named from the size, for example "1280x720".
                return trays.test.DecorTrayAtSize($"{width}x{height}", trays.touch, trays.placed);
            }
        }

        private sealed partial class TrayCheckScope
        {
            public PlayerSelfTest test;
            public string size;
            public Hud hud;
            public int measured;
            public bool optionD;
            public VisualElement tray;
            public List<(string, VisualElement)> parts;
            public HashSet<string> seen;
            public List<string> moved;
            public bool touch;
            public Rect? catalogueBox;
            public List<string> crowded;
            public HashSet<string> lineSeen;
            public List<string> lineFaults;
            public List<string> lineMeasures;
            public Dictionary<string, Rect> first;
            public string firstName;
            public Rect trayBox;
            public string doneName;
            public string[] names;
            public Rect doneBox;
            public int limit;
            public string prefix;

            /// <summary>
            /// Pairs the name with the element from InterfaceElementAny so both can be stored
            /// together in parts.
            /// </summary>
            internal (string, VisualElement) FindPart(string name)
            {
                return (name, test.InterfaceElementAny(e => e.name == name));
            }
        }
    }
}
