/*
 * Drives the viewer under test from inside the player. DriveCommand turns one scripted text line
 * into queued Input System mouse and keyboard states spread over frames, adding malformed lines to
 * a shared problem list, and DriveShot saves the rendered frame as a JPEG. EdgeProblems and
 * CheckEdges measure the UI Toolkit tree for elements cut by rounded screen corners, boxes pushed
 * past the screen edges and sheets not flush with the element they belong to. EyeLevelTouchTest
 * chains pinches and drags through the camera controller and compares its pose with fixed
 * thresholds, and the remaining coroutines check the offline banner, the landing card and the
 * project list through Check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Runs one script line as a coroutine; a bad line adds a message to problems and yields no
        /// input, so the caller can keep going and report every fault at the end.
        /// </summary>
        private IEnumerator DriveCommand(string line, List<string> problems)
        {
            // Fields are split on spaces with empty entries dropped, so "click  100 200" and
            // "click 100 200" read the same; parts[0] is the command word, matched
            // case-insensitively.
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0].ToLowerInvariant())
            {
                case "click":
                case "rightclick":
                case "doubleclick":
                {
                    // A command is rejected whenever Explicit gives NaN for any coordinate it
                    // needs, before any input is queued.
                    if (float.IsNaN(Explicit(1)) || float.IsNaN(Explicit(2)))
                    {
                        problems.Add(line + ": needs X Y");
                        yield break;
                    }
                    var at = ScreenPoint(Explicit(1), Explicit(2));
                    var button = parts[0].ToLowerInvariant() == "rightclick" ? MouseButton.Right : MouseButton.Left;
                    // The pointer is moved first and left for three frames, so the press lands
                    // where the pointer already rests rather than arriving together with a jump.
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = at });
                    yield return Frames(3);
                    var times = parts[0].ToLowerInvariant() == "doubleclick" ? 2 : 1;
                    for (var i = 0; i < times; i++)
                    {
                        // clickCount counts up with the loop, so a doubleclick reports 1 on the
                        // first press and 2 on the second, as a real second click would.
                        InputSystem.QueueStateEvent(mouse, new MouseState { position = at, clickCount = (ushort)(i + 1) }.WithButton(button));
                        yield return Frames(2);
                        // The release keeps the same clickCount and position and drops the button,
                        // which ends this click before the next one starts.
                        InputSystem.QueueStateEvent(mouse, new MouseState { position = at, clickCount = (ushort)(i + 1) });
                        yield return Frames(2);
                    }
                    yield return Frames(3);
                    yield break;
                }
                case "move":
                {
                    if (float.IsNaN(Explicit(1)) || float.IsNaN(Explicit(2)))
                    {
                        problems.Add(line + ": needs X Y");
                        yield break;
                    }
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = ScreenPoint(Explicit(1), Explicit(2)) });
                    yield return Frames(3);
                    yield break;
                }
                case "drag":
                case "rightdrag":
                case "middledrag":
                {
                    if (float.IsNaN(Explicit(1)) || float.IsNaN(Explicit(2)) || float.IsNaN(Explicit(3)) || float.IsNaN(Explicit(4)))
                    {
                        problems.Add(line + ": needs X1 Y1 X2 Y2");
                        yield break;
                    }
                    var from = ScreenPoint(Explicit(1), Explicit(2));
                    var to = ScreenPoint(Explicit(3), Explicit(4));
                    // The drag lasts the fifth field in seconds (0.5 as passed to Explicit),
                    // clamped to 0.1–10 s, so a stray 0 or 100 still gives a movement of usable
                    // length.
                    var seconds = Mathf.Clamp(Explicit(5, 0.5f), 0.1f, 10f);
                    var button = parts[0].ToLowerInvariant() == "rightdrag" ? MouseButton.Right
                        : parts[0].ToLowerInvariant() == "middledrag" ? MouseButton.Middle : MouseButton.Left;
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = from });
                    yield return Frames(3);
                    // The button goes down at the start point for two frames before any motion, so
                    // the drag begins from a still press.
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = from }.WithButton(button));
                    yield return Frames(2);
                    var start = Time.realtimeSinceStartup;
                    var last = from;
                    // progress is wall-clock time over the chosen length, so the number of events
                    // depends on frame rate: at 60 fps a 0.5 s drag queues about 30 points. The
                    // first pass has progress 0, which sends the start point with zero delta.
                    for (var progress = 0f; progress < 1f; progress = (Time.realtimeSinceStartup - start) / seconds)
                    {
                        var point = Vector2.Lerp(from, to, progress);
                        // delta is the step since the last queued point, so the deltas sum to the
                        // distance covered and code reading delta sees the same path as code
                        // reading position.
                        InputSystem.QueueStateEvent(mouse, new MouseState { position = point, delta = point - last }.WithButton(button));
                        last = point;
                        yield return null;
                    }
                    // The loop stops once progress reaches 1 without sending the end point, so
                    // this last event carries the remaining delta onto exactly to.
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = to, delta = to - last }.WithButton(button));
                    yield return Frames(2);
                    // The button is released only at the end point, after the final move has had
                    // two frames.
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = to });
                    yield return Frames(3);
                    yield break;
                }
                case "key":
                {
                    if (parts.Length < 2 || !DriveKey(parts[1], out var key))
                    {
                        problems.Add(line + ": no such key (W, A, S, D, Q, E, T, Space, Escape, Enter, LeftShift, UpArrow, …)");
                        yield break;
                    }
                    // A missing or zero hold time means a tap: two frames down, then release.
                    var seconds = Explicit(2, 0f);
                    // KeyboardState(key) holds only that key down, and default(KeyboardState)
                    // afterwards releases every key, so one command never leaves a key stuck.
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
                    if (seconds > 0f)
                    {
                        // Held for real wall-clock, so the per-second rates (WASD,
                        // QE, the zoom crawl) move quantities a think-time test can
                        // check; capped low enough that one stray command cannot
                        // freeze the watching shell.
                        yield return new WaitForSecondsRealtime(Mathf.Min(seconds, 20f));
                    }
                    else
                    {
                        yield return Frames(2);
                    }
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    yield return Frames(2);
                    yield break;
                }
                case "scroll":
                {
                    if (float.IsNaN(Explicit(1)) || float.IsNaN(Explicit(2)) || float.IsNaN(Explicit(3)))
                    {
                        problems.Add(line + ": needs X Y TICKS");
                        yield break;
                    }
                    var at = ScreenPoint(Explicit(1), Explicit(2));
                    // The tick count is rounded to a whole number; its sign gives the direction
                    // and its size the number of one-notch events, so -3 sends three events with
                    // scroll y of -1, and 0 sends none.
                    var times = Mathf.RoundToInt(Explicit(3));
                    InputSystem.QueueStateEvent(mouse, new MouseState { position = at });
                    yield return Frames(2);
                    for (var i = 0; i < Mathf.Abs(times); i++)
                    {
                        InputSystem.QueueStateEvent(mouse, new MouseState
                        {
                            position = at,
                            scroll = new Vector2(0f, Mathf.Sign(times)),
                        });
                        yield return Frames(2);
                    }
                    yield return Frames(3);
                    yield break;
                }
                case "wait":
                    // Pauses for the first field in real seconds, 1 as passed to Explicit, clamped
                    // to 0–30 s.
                    yield return new WaitForSecondsRealtime(Mathf.Clamp(Explicit(1, 1f), 0f, 30f));
                    yield break;
                case "shot":
                    // Written by the caller afterwards; here only so a typoed word fails.
                    yield break;
                // Any other word is reported and sends no input.
                default:
                    problems.Add(line + ": unknown command");
                    yield break;
            }

            // The field at that index read as a number (invariant culture); the fallback (NaN
            // unless given) when it is missing, NaN when it is not a number.
            float Explicit(int index, float fallback = float.NaN) =>
                index >= parts.Length ? fallback
                : float.TryParse(parts[index], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : float.NaN;
        }
        /// <summary>
        /// Maps a script key name to an Input System Key, succeeding only for a key other than
        /// Key.None.
        /// </summary>
        private static bool DriveKey(string name, out Key key)
        {
            // Short aliases are checked first, case-insensitively, so "esc", "ESC" and "Esc" all
            // give Escape, and "delete" and "backspace" both give Backspace.
            key = name.ToLowerInvariant() switch
            {
                "esc" => Key.Escape,
                "space" => Key.Space,
                "enter" or "return" => Key.Enter,
                "shift" => Key.LeftShift,
                "tab" => Key.Tab,
                "up" => Key.UpArrow,
                "down" => Key.DownArrow,
                "left" => Key.LeftArrow,
                "right" => Key.RightArrow,
                "delete" or "backspace" => Key.Backspace,
                "option" or "alt" => Key.LeftAlt,
                "command" or "cmd" => Key.LeftCommand,
                _ => Key.None,
            };
            if (key != Key.None) return true;
            // Other keys go by their Input System names; a single digit by
            // its Digit name.
            if (name.Length == 1 && char.IsDigit(name[0]))
            {
                // "5" becomes "Digit5", which parses to Key.Digit5.
                return Enum.TryParse("Digit" + name, true, out key);
            }
            // Key.None is refused here as well, so a script that names "none" fails instead of
            // pressing nothing.
            return Enum.TryParse(name, true, out key) && key != Key.None;
        }
        private IEnumerator DriveShot(string path)
        {
            // Read back once the frame has finished rendering.
            yield return new WaitForEndOfFrame();
            // The captured texture is encoded as JPEG at quality 85 and destroyed at once, since
            // only its bytes are kept.
            var image = ScreenCapture.CaptureScreenshotAsTexture();
            var bytes = image.EncodeToJPG(85);
            Object.Destroy(image);
            // Written beside the target, then renamed into place, so the
            // watching side never reads a torn file.
            var scratch = path + ".part";
            File.WriteAllBytes(scratch, bytes);
            // File.Move throws when the target already exists, so the earlier shot of the same
            // name is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(scratch, path);
        }
        /// <summary>
        /// Collects every layout fault as (kind, name, message), where kind is "corner", "rem" or
        /// "sheet"; returns an empty list when the interface root has no panel or the touch layout
        /// is off.
        /// </summary>
        private List<(string kind, string name, string problem)> EdgeProblems()
        {
            var problems = new List<(string, string, string)>();
            var hud = bootstrap.Interface;
            var root = hud?.InterfaceRoot;
            if (root?.panel == null || !UI.InterfaceLayout.Touch) return problems;
            // The root's world box stands in for the screen, and all later comparisons are in its
            // panel points.
            var screen = root.worldBound;
            var radius = UI.InterfaceLayout.CornerRadius(hud.Panel.scale);
            // Corner cuts use the corner radius scaled to the panel; the predicate passed in is
            // true for elements that stand in a corner or sit on the land, and each result's first
            // word becomes its name.
            foreach (var problem in UI.InterfaceOverflow.CutByCorners(root, radius, hud.Panel.scale, e => UI.Hud.StandsInCorner(e) || OnTheLand(e)))
                problems.Add(("corner", problem.Split(' ')[0], problem));
            root.Query<VisualElement>().ForEach(element =>
            {
                // Toolbars and their bands are skipped here, as are hidden or empty-sized
                // elements.
                if (!EdgeVisible(element) || element.ClassListContains("toolbar") || element.ClassListContains("toolbar-band")) return;
                if (element == hud.InterfaceRoot) return;
                // The root and its direct children are skipped, so only elements nested at least
                // two levels below the root are measured against the screen.
                if (element.parent == null || element.parent == hud.InterfaceRoot) return;
                if (!IsEdged(element) || OnTheLand(element)) return;
                var box = element.worldBound;
                // Boxes under one point on either side are ignored as collapsed layout.
                if (box.width < 1f || box.height < 1f) return;
                var parts = new List<string>();
                // An edge counts as past only when it exceeds the screen bound by more than
                // EdgeSlack; each overhang is measured through ViewEdgeAt and printed without
                // decimals.
                var slack = EdgeSlack;
                if (box.x < screen.x - slack) parts.Add($"{ViewEdgeAt(box.x, box.center.x, box, screen):F0} pt past the left");
                if (box.yMax > screen.yMax + slack) parts.Add($"{ViewEdgeAt(box.yMax, box.center.y, box, screen):F0} pt past the bottom");
                if (box.yMin < screen.y - slack) parts.Add($"{ViewEdgeAt(box.yMin, box.center.y, box, screen):F0} pt past the top");
                if (box.xMax > screen.xMax + slack) parts.Add($"{ViewEdgeAt(box.xMax, box.center.x, box, screen):F0} pt past the right");
                if (parts.Count != 0)
                {
                    problems.Add(("rem", EdgeName(element), $"{EdgeName(element)} is on the edge{String.Join(", and ", parts)} — a sheet is screen.height - chrome tall and chrome + 10 away from that edge (Hud)."));
                }
            });
            // Each open sheet is paired with the element it hangs from and the side it should
            // meet; its name is added to sheetsChecked even when the pair passes.
            foreach (var (submenu, wrap, side) in hud.OpenSheetsForTest())
            {
                if (!EdgeVisible(submenu) || !EdgeVisible(wrap)) continue;
                var a = submenu.worldBound;
                var b = wrap.worldBound;
                sheetsChecked.Add(EdgeName(submenu));
                // Edges may differ by up to half a point, and an overlap must exceed one point, so
                // two boxes that only touch at a corner are not counted as beside each other.
                const float tolerance = 0.5f;
                var sideBySide = a.xMin < b.xMax - 1f && a.xMax > b.xMin + 1f; // they overlap horizontally
                var flush = side switch
                {
                    // This sheet's right edge meets the other's left edge, and the two overlap vertically.
                    UI.Hud.SheetSide.LeftOf => Mathf.Abs(a.xMax - b.xMin) <= tolerance
                        && a.yMin < b.yMax - 1f && a.yMax > b.yMin + 1f,
                    UI.Hud.SheetSide.RightOf => Mathf.Abs(a.xMin - b.xMax) <= tolerance
                        && a.yMin < b.yMax - 1f && a.yMax > b.yMin + 1f,
                    UI.Hud.SheetSide.Above => (Mathf.Abs(a.yMin - b.yMax) <= tolerance || Mathf.Abs(a.yMax - b.yMin) <= tolerance) && sideBySide,
                    // A filter sheet may also reach past the bottom of the other,
                    // down to the foot of its verb.
                    UI.Hud.SheetSide.InBox => a.xMin >= b.xMin - tolerance && a.xMax <= b.xMax + tolerance
                        && (a.yMax <= b.yMax + tolerance
                            && (a.yMin >= b.yMin - tolerance || Mathf.Abs(a.yMax - b.yMax) <= tolerance)
                            || submenu.ClassListContains("fr5-filter") && a.yMin < b.yMax && a.yMax > b.yMax
                               && a.yMax <= hud.Frame5VerbFootForTest + tolerance),
                    _ => Mathf.Abs(a.yMax - b.yMin) <= tolerance && sideBySide,
                };
                if (!flush)
                {
                    var side2 = side switch { UI.Hud.SheetSide.LeftOf => "left of", UI.Hud.SheetSide.RightOf => "right of", UI.Hud.SheetSide.Above => "under or over", UI.Hud.SheetSide.InBox => "inside", _ => "on" };
                    // The message prints both world boxes so the gap can be read straight from the
                    // log.
                    problems.Add(("sheet", EdgeName(submenu), $"{EdgeName(submenu)} {a} does not stand flush {side2} {EdgeName(wrap)} {b}"));
                }
            }
            return problems;
        }
        // An element counts only while it and all its parents are shown and it
        // has a size.
        private static bool EdgeVisible(VisualElement element)
        {
            // Null or detached elements are never visible.
            if (element?.panel == null) return false;
            for (var e = element; e != null; e = e.parent)
            {
                // The walk up includes the element itself, so a "hidden" class, display none or a
                // visibility other than Visible on any ancestor hides it.
                if (e.ClassListContains("hidden") || e.resolvedStyle.display == DisplayStyle.None
                    || e.resolvedStyle.visibility != Visibility.Visible) return false;
            }
            return element.worldBound.width > 0.5f && element.worldBound.height > 0.5f;
        }
        /// <summary>How far a box's edge stands past the screen's side on that edge's side: the
        /// box's centre tells which side, and the edge's own axis which pair of sides.</summary>
        private static float ViewEdgeAt(float edge, float centre, Rect box, Rect screen)
        {
            bool across = edge == box.xMin || edge == box.xMax;
            return edge < centre ? (across ? screen.xMin : screen.yMin) - edge : edge - (across ? screen.xMax : screen.yMax);
        }

        /// <summary>Whether the element draws an edge of its own: a border or a background.</summary>
        private static bool IsEdged(VisualElement element)
        {
            var style = element.resolvedStyle;
            return style.borderTopWidth > 0f || style.borderBottomWidth > 0f || style.borderLeftWidth > 0f || style.borderRightWidth > 0f
                || style.backgroundColor.a > 0f || style.backgroundImage.texture != null;
        }

        private static string EdgeName(VisualElement element)
        {
            if (!string.IsNullOrEmpty(element.name)) return element.name;
            // Unnamed elements fall back to their first class starting "fr-" or ending "-menu",
            // then to their C# type name, so every message names something.
            return element.GetClasses().FirstOrDefault(c => c.StartsWith("fr-") || c.EndsWith("-menu")) ?? element.GetType().Name;
        }
        /// <summary>Edge checks run so far.</summary>
        int edgeChecks;

        /// <summary>How far, in points, a box may pass the screen's edge before it counts.</summary>
        const float EdgeSlack = 0.5f;

        private void CheckEdges(string where)
        {
            // Skipped entirely without the touch layout, and then edgeChecks is not counted.
            if (!UI.InterfaceLayout.Touch) return;
            var problems = EdgeProblems();
            edgeChecks++;
            // One Check per call, passing only with no problems; the message shows the problem
            // count and at most the first eight messages, joined by " | ".
            Check(problems.Count == 0, $"edges and corners at {where}: {(problems.Count == 0 ? "flush, nothing in a corner" : $"{problems.Count} — " + string.Join(" | ", problems.Take(8).Select(p => p.problem)))}");
        }
        private IEnumerator TrackFor(CameraTrack track, float seconds)
        {
            // Returns During's coroutine with a CameraWindow for the given seconds and
            // track.Sample as the callback.
            return During(new CameraWindow(seconds), track.Sample);
        }
        // Each wheel event is held for at least two frames and a thirtieth of a
        // second, sampling the camera when a track is given.
        private IEnumerator Wheel(Vector2 point, float notches, int count, CameraTrack track = null)
        {
            for (var i = 0; i < count; i++)
            {
                InputSystem.QueueStateEvent(mouse, new MouseState { position = point, scroll = new Vector2(0f, notches) });
                var until = Time.realtimeSinceStartup + 1f / 30f;
                // The condition is tested after each yielded frame, so a frame that outlasts the
                // thirtieth of a second still waits for the second frame.
                for (var frames = 0; frames < 2 || Time.realtimeSinceStartup < until; frames++)
                {
                    yield return null;
                    track?.Sample();
                }
            }
        }
        // The first candidate point, given as screen fractions, that is not over
        // the interface.
        private IEnumerator FindOpenWorld(List<Vector2> result, params (float x, float y)[] candidates)
        {
            // Candidates are tried in order and the first clear one is added to result, which
            // serves as the output because an iterator cannot take an out parameter; result stays
            // empty when every candidate is over the interface.
            foreach (var (x, y) in candidates)
            {
                var point = new Vector2(Screen.width * x, Screen.height * y);
                // The pointer is moved before asking PointerOverInterface, so the answer is for
                // this candidate and not the last position.
                yield return MoveMouse(point);
                if (!bootstrap.Controller.PointerOverInterface()) { result.Add(point); yield break; }
            }
        }
        private string Pose(CameraControl.SiteCameraController camera)
        {
            return
                $"distance {camera.Distance:0.00} m, " +
                $"height {camera.HeightAboveGround:0.00} m, " +
                $"pitch {camera.Pitch:0.000}, " +
                $"near {camera.GetComponent<Camera>().nearClipPlane:0.000} m";
        }
        // Pinching all the way in turns the orbit into the ground walk: the pinch
        // keeps working, a one-finger drag turns in place, and a two-finger drag
        // walks instead of orbiting.
        private IEnumerator EyeLevelTouchTest(Torlavex.World.SiteData.Cell cell, Vector2 middle)
        {
            var camera = bootstrap.CameraController;
            // Framed four metres above the cell's ground.
            camera.Frame(Torlavex.World.SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + 4f,
                cell.z), 120f, 0.9f, 0f);
            yield return Frames(5);
            var track = new CameraTrack(camera);
            // Three pinches opening from 20 pt to 200 pt apart.
            for (var pinch = 0; pinch < 3; pinch++)
            {
                yield return TwoFingers(middle, new Vector2(20f, 0f), new Vector2(200f, 0f), 0f, HudJobsStopAsksAbove);
                track.Sample();
            }
            yield return TrackFor(track, 0.5f);
            // Three pinches must bring the distance under 3.15 m, with the height between 1.39 and
            // 1.8 m above the ground.
            Check(
                camera.Distance < 3.1f + 0.05f &&
                    camera.HeightAboveGround >= 1.39f &&
                    camera.HeightAboveGround <= 1.8f,
                $"a pinch zooms down to eye level ({Pose(camera)})");
            Check(Mathf.Abs(camera.Pitch - 0.04f) < 0.02f,
                $"pinching in levels the view ({camera.Pitch:0.000} rad)");
            var before = camera.transform.position;
            var yaw = camera.Yaw;
            var pitch = camera.Pitch;
            // One finger anywhere off the HUD keeps its orbit meaning at eye level,
            // even where a two-finger drag there would walk.
            var swing = Mathf.Min(DecorFarMostInOneBin * Screen.height, 0.35f * Screen.width);
            var clear = new Vector2(Screen.width * 0.6f, middle.y);
            // The first x fraction whose point is off the interface wins; when all are covered the
            // last, 0.45, is used anyway.
            foreach (var fraction in new[] { 0.6f, GrassStreakRows, 0.5f, 0.45f })
            {
                clear.x = Screen.width * fraction;
                if (!bootstrap.Interface.InterfaceAt(clear)) break;
            }
            yield return Drag(1, clear, clear + new Vector2(swing, -swing / 2f), 10);
            // A look-around must turn yaw by more than 0.1, lower pitch by more than 0.05 and move
            // the camera less than 5 cm.
            Check(camera.Yaw > yaw + 0.1f && camera.Pitch < pitch - 0.05f &&
                    Vector3.Distance(before, camera.transform.position) < 0.05f,
                $"at eye level a one-finger drag looks around (yaw {yaw:0.00} → {camera.Yaw:0.00}, pitch {pitch:0.00} → {camera.Pitch:0.00}, moved {Vector3.Distance(before, camera.transform.position):0.000} m)");
            // Level the view again before walking.
            camera.Pitch = 0.04f;
            yield return Frames(2);
            var target = camera.Target;
            var (tx, tz) = Torlavex.World.SiteFrame.FromUnity(target);
            var from = new Vector2(tx, tz);
            // 180 is divided by PixelsPerPoint, floored at 0.01 against division by zero, then
            // scaled by PanPerPixel at the current distance and EyeWeight.
            var leg = 180f / Mathf.Max(0.01f, camera.Touches.PixelsPerPoint) * CameraControl.EyeLevel.PanPerPixel(camera.Distance, camera.EyeWeight); // metres a 180 pt drag walks
            // The drag heads the way the camera looks, so "open ground" is
            // wherever the view is pointed.
            var open = from + new Vector2(-leg * Mathf.Cos(camera.Yaw), leg * Mathf.Sin(camera.Yaw));
            // Walk runs the same ground walk on the same obstacles, so freeWalk is how far the
            // drag can go before something stops it.
            var walk = CameraControl.EyeLevel.Walk(from, open, p => camera.EyeY(p.x, p.y), camera.Obstacles, 0.35f);
            var freeWalk = Vector2.Distance(from, walk); // what the open ground actually did
            yield return TwoFingerPan(middle, new Vector2(60f, 0f), new Vector2(180f, 0f), 10);
            var walked = Vector3.Distance(target, camera.Target);
            // The walk must exceed 0.5 m or WallStartMeters times the free distance, whichever is
            // less, stay under 20 m, and keep the height at least 1.39 m.
            Check(walked > Mathf.Min(0.5f, WallStartMeters * freeWalk) && walked < 20f &&
                    camera.HeightAboveGround >= 1.39f,
                $"at eye level a two-finger drag walks ({walked:0.0} m; {Vector2.Distance(from, open):0.0} m on open ground, {freeWalk:0.0} m before an obstacle)");
            // When the predicted walk is 0.1 m or less, a real walk of 0.2 m or more fails this
            // check.
            Check(freeWalk > 0.1f || walked < 0.2f,
                $"a walk into an obstacle stops at it ({walked:0.0} m; free {freeWalk:0.0} m)");
            // Two fingers drawn up walk back without tilting the view.
            pitch = camera.Pitch;
            var beforeUp = camera.Target;
            yield return TwoFingerPan(middle, new Vector2(70f, 0f), new Vector2(0f, 120f), 10);
            var (ux, uz) = Torlavex.World.SiteFrame.FromUnity(camera.Target);
            var (bx, bz) = Torlavex.World.SiteFrame.FromUnity(beforeUp);
            // Dotting the move with the forward vector and negating it makes walking back
            // positive, so any sideways drift does not count.
            var walkedBack = -Vector2.Dot(new Vector2(ux - bx, uz - bz), CameraControl.GroundWalk.ForwardOf(camera.Yaw));
            Check(Mathf.Abs(camera.Pitch - pitch) < 0.001f && walkedBack > 0.1f,
                $"at eye level two fingers drawn up walk back and do not tilt ({walkedBack:0.00} m back; pitch {pitch:0.00} → {camera.Pitch:0.00})");
            // Zoom back out from an upward look, with the widest spread that
            // keeps both fingers off the interface.
            var spread = 200f;
            // The spread shrinks by 20 pt from 200 while either finger would land on the
            // interface, stopping at 80 pt even if one still does.
            while (spread > 80f &&
                (bootstrap.Interface.InterfaceAt(middle - new Vector2(spread, 0f)) ||
                    bootstrap.Interface.InterfaceAt(middle + new Vector2(spread, 0f))))
            {
                spread -= 20f;
            }
            camera.Pitch = -0.3f;
            yield return Frames(2);
            for (var zoom = 0; zoom < 3; zoom++)
            {
                yield return TwoFingers(middle, new Vector2(spread, 0f), new Vector2(20f, 0f), 0f, HudJobsStopAsksAbove);
            }
            // Three closing pinches must take the distance past 100 m and leave the pitch at least
            // 0.279.
            Check(camera.Distance > 100f &&
                    camera.Pitch >= 0.279f,
                $"a pinch closed zooms back out from an upward look at eye level ({Pose(camera)})");
        }
        /// <summary>
        /// The value after -failureTest on the command line; StartsOnGlobe treats null as no
        /// failure case requested.
        /// </summary>
        public static string FailureCase => Torlavex.LaunchArguments.Value("-failureTest");
        public static bool OfflineStartTestRequested => Requested && Torlavex.LaunchArguments.Has("-offlineStartTest");
        private IEnumerator OfflineStartTest()
        {
            // Waits for the server banner, up to the offline start deadline
            // counted from launch.
            var globe = bootstrap.Director.Interface;
            var server = bootstrap.AuthorityConfigForChecks().BaseUrl;
            // The timeout is what remains of OfflineStartSeconds since launch, but never under 5
            // s; say with 20 s allowed and 12 s gone it waits 8 s, and with 18 s gone, 5 s.
            yield return WaitFor(() => globe.ServerBanner != null,
                Mathf.Max(5f, OfflineStartSeconds - Time.realtimeSinceStartup));
            // The banner must name this build's server BaseUrl, so a banner about another address
            // fails.
            Check(globe.ServerBanner?.Contains("Can't reach the world server at " + server) == true,
                $"the first start without a server shows the server banner within {OfflineStartSeconds:0} s of launch " +
                $"({Time.realtimeSinceStartup:0.0} s): {globe.ServerBanner ?? "none"}");
            yield return Frames(10);
            // The window is saved only outside batch mode; the result stands on Check alone there.
            if (!Application.isBatchMode)
            {
                yield return SaveWindow("offline-start-globe");
            }
            Finish();
        }
        /// <summary>
        /// True only under Requested and with one of the listed test flags, a failure case, a pack
        /// retry case, the server-away test or the offline start test (it reads the globe's banner).
        /// </summary>
        public static bool StartsOnGlobe =>
            Requested && (FailureCase != null || PackRetryCase != null || ServerAwayTestRequested || OfflineStartTestRequested
                || Torlavex.LaunchArguments.Has("-introCheckTest")
                || Torlavex.LaunchArguments.Has("-tutorialsTest")
                || Torlavex.LaunchArguments.Has("-tutorialReopenTest")
                || Torlavex.LaunchArguments.Has("-solderaGateTest")
                || Torlavex.LaunchArguments.Has("-tutorialConnectTest")
                || Torlavex.LaunchArguments.Has("-tutorialGateTest")
                || Torlavex.LaunchArguments.Has("-catchUpTest")
                || Torlavex.LaunchArguments.Has("-arrivalFramingTest")
                || Torlavex.LaunchArguments.Has("-startOverTest")
                || Torlavex.LaunchArguments.Has("-musicGlobeTest")
                || Torlavex.LaunchArguments.Has("-launchMusicTest")
                || Torlavex.LaunchArguments.Has("-launchLookTest"));
        private IEnumerator LandingCardBack(string when)
        {
            var director = bootstrap.Director;
            var globe = director.Interface;
            var explore = globe.ExploreButton;
            // The card is taken as the Explore button's parent, so its hidden class and opacity
            // are read from that element.
            var card = explore.parent;
            // Waits up to 15 s for the director to be idle with no project, no travel and no
            // cover, and the card fully shown.
            yield return WaitFor(() => director.Current == default && !director.Traveling && !director.Cover.Active
                && !card.ClassListContains("intro-hidden") && card.resolvedStyle.opacity >= 0.99f, 15f);
            // The conditions are tested again after the wait, so a wait that ended without them is
            // reported as a failure.
            Check(director.Current == default && !card.ClassListContains("intro-hidden") && card.resolvedStyle.opacity >= 0.99f,
                $"the landing card shows {when} ({(card.ClassListContains("intro-hidden") ? "hidden" : "shown")}, opacity {card.resolvedStyle.opacity:0.00}, travel {director.Traveling}, cover {director.Cover.Amount:0.00})");
            Check(!globe.PinsHidden && director.MarkerOpacity >= 0.99f,
                $"the project pins show {when} (hidden {globe.PinsHidden}, opacity {director.MarkerOpacity:0.00})");
            if (globe.PickerShown)
            {
                // An open picker is closed first, so the click below has to open it for the last
                // check to pass.
                globe.ClosePickerForCapture();
                yield return Frames(3);
            }
            yield return ClickInterface(explore, default, 1);
            yield return Frames(5);
            Check(globe.PickerShown, "Explore projects on the landing card opens the project list " + when);
        }
        private IEnumerator ChooseProject(string name)
        {
            var globe = bootstrap.Director.Interface;
            if (!globe.PickerShown)
            {
                yield return ClickInterface(globe.ExploreButton, default, 1);
            }
            // Ten frames pass before the wait, so the list has time to lay out after opening.
            yield return Frames(10);
            // Waits up to 10 s for feature requests to finish and for the server either to have
            // answered or to have reported a problem.
            yield return WaitFor(() => bootstrap.Director.FeatureAsksRunning == 0
                && (Torlavex.Net.ServerFeatures.Answered || bootstrap.Director.ServerProblem != null), 10f);
            // The entry is looked up only while the picker shows; a closed picker fails the check
            // the same as a missing name.
            var entry = globe.PickerShown ? globe.PickerEntry(name) : null;
            Check(entry != null, "the project list has " + name);
            if (entry != null)
            {
                yield return ClickInterface(entry, default, 1);
            }
        }
    }
}
