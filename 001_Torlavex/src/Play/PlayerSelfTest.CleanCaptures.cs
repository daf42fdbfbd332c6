/*
 * Capture and camera routines of the self-test, all run as coroutines against the bootstrap's
 * Interface, Controller, View and CameraController. CleanCaptures resets the interface and the
 * pointer, then saves full-window frames of the site view, the Dev panel and the diagnostics card.
 * ClickInterface and CloseTeachCard move the interface on with a simulated pointer click or the
 * card's Next. ClearSight razes hexes along a line so a subject can be seen, and CloseViews pins
 * the game camera beside a foundation while its frames are saved. Each routine waits out frames or
 * polls a condition with a timeout, and reports what it finds through Check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.Grass;
using Torlavex.Live;
using Torlavex.Tutorials;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        Torlavex.Play.ScalePost foundationPost;

        // Closes every dialog, drops the tool and the held cell, parks the pointer at the bottom of the
        // window, and saves the full window in site view, with the Dev panel, and with the diagnostics card.
        private IEnumerator CleanCaptures()
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            hud.CloseDialogsForTest();
            hud.DevPanelOpen = false;
            controller.SetTool(Tool.Inspect);
            controller.SelectCell(null);
            var window = FixedCanvas.WindowRect;
            // The state event is only queued here; the input system applies it on a later update,
            // so the frame wait below is also what lets the pointer move land.
            InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(window.center.x, window.yMax - 2 ) });
            hud.ForceRefresh();
            // Twenty frames give the queued pointer move and the forced refresh time to settle
            // before the overflow check reads the layout.
            yield return Frames(20 );

            // The label carries the current screen size and view, so an overflow report names
            // which canvas failed.
            CheckOverflow($"canvas {Screen.width}×{Screen.height}, site");
            yield return SaveWindow("window-fullscreen-site");
            hud.DevPanelOpen = true;
            hud.ForceRefresh();
            yield return Frames(20 );
            CheckOverflow($"canvas {Screen.width}×{Screen.height}, Dev panel");
            yield return SaveWindow("window-fullscreen-dev");

            // The per-cell diagnostics card: the cursor goes over a hex first, since the card's cursor
            // readout names the hex under it.
            hud.DevPanelOpen = false;
            hud.DiagnosticsOpen = true;
            yield return Frames(5 );
            // CanvasHex either gives a reading and a canvas position or fails the pattern below;
            // the position is turned into window coordinates for the pointer, and reading.index is
            // the name the card should show.
            var over = CanvasHex();
            if (over is (var reading, var where))
            {
                InputSystem.QueueStateEvent(mouse, new MouseState { position = FixedCanvas.ToWindow(where) });
                yield return Frames(20 );
                var text = hud.DiagnosticsShownText;
                // Only the first line starting with "cursor hex" counts; null text or no such line
                // leaves cursorLine null, so the check fails and its message says no row was
                // found.
                var cursorLine = (text == null
                    ? null
                    : text.Split('\n').FirstOrDefault(line => line.StartsWith("cursor hex")));
                Check(cursorLine != null && cursorLine.Contains(reading.index),
                    $"diagnostics name the hex under the cursor ({cursorLine ?? "no cursor hex row"}; "
                    + $"expected {reading.index})");
                yield return SaveWindow("window-fullscreen-diagnostics");
            }
            else Check(false, "a hex in open view for the diagnostics capture");
            // The card is closed on both branches, so later captures start without it.
            hud.DiagnosticsOpen = false;
            yield return Frames(5 );
        }

        // A four-metre band along `along`, from `subject` out to `reach`: every open hex in it that has
        // nothing standing on it is razed, then the caller's settle and the rebuild are awaited.
        private IEnumerator ClearSight(Cell subject, Vector3 along, float reach, Func<IEnumerator> settled)
        {
            var controller = bootstrap.Controller;
            var from = new Vector2(subject.x, subject.z);
            // If along has no x or z part, normalized gives a zero axis, every dot product is
            // zero, and the band shrinks to a 4-unit circle around the subject.
            var axis = new Vector2(along.x, -along.z).normalized;
            var cleared = new List<Cell>();
            foreach (var cell in bootstrap.Site.CellsByIndex.Values)
            {
                // The subject, excluded cells and any cell holding pasture, infrastructure or
                // canopies are never razed.
                if (cell.index == subject.index || cell.excluded || cell.pasture != null
                    || cell.infrastructure.Count != 0 || cell.canopies.Count != 0) continue;
                var offset = new Vector2(cell.x, cell.z) - from;
                // This is the distance from the cell to the segment from the subject out to reach
                // along the axis. With axis (1,0), reach 10 and offset (12,3), the dot product 12
                // clamps to 10 and the remainder (2,3) has length 3.6, so that cell is razed. An
                // offset of (-1,0) clamps to 0 and lies 1 away, so cells just behind the subject
                // are razed too.
                if ((offset - axis * Mathf.Clamp(Vector2.Dot(offset, axis), 0f, reach)).magnitude >= 4f) continue;
                var order = new JObject { ["type"] = "raze", ["cell"] = cell.index, ["target"] = "all" };
                // Only orders that Submit accepts are listed; after the rebuild the log compares
                // them with those left without residents.
                if (controller.Submit(order, null, true).Item1) cleared.Add(cell);
            }
            yield return settled();
            // The razed hexes are only counted once the session has nothing pending, or
            // after OfflineStartSeconds.
            yield return WaitFor(() => controller.Session.Pending.Count == 0, OfflineStartSeconds);
            Debug.Log($"SelfTest: razed {cleared.Count(cell => SiteRules.Residents(Torlavex.Net.WorldCells.Hex(controller.World, cell.index)).Count == 0)} of {cleared.Count} "
                + $"hexes between hex {subject.index} and the camera");
        }

        // Scrolls the control into view, moves the pointer over its middle and clicks it there.
        private IEnumerator ClickInterface(VisualElement element, EventModifiers? modifiers = null, int clickCount = 1)
        {
            // A missing control is reported as a failed check, and nothing is clicked.
            if (element == null)
            {
                Check(false, "the control to click exists");
                yield break;
            }
            yield return ScrollIntoView(element);
            yield return MoveMouse(PanelCenter(element));
            // The reason is read before the click, so a failure message gives the state the
            // pointer met.
            var whyNot = InterfaceClick.WhyNot(element);
            // With no modifiers passed, the ones HeldModifiers reports are used.
            var picked = InterfaceClick.Click(element, modifiers ?? HeldModifiers(), clickCount);
            // Only a Button's text or a Toggle's label is read; any other element leaves an empty
            // name in the message.
            var label = (element as Button)?.text ?? (element as Toggle)?.label;
            Check(picked != null,
                $"the pointer over \"{label}\" [{string.Join(" ", element.GetClasses())}] picks it"
                + (picked == null ? $" ({whyNot})" : ""));
            yield return Frames(3);
        }

        /// <summary>
        /// Presses Next on the tutorial card that is on screen or due now, waits for it to go, and
        /// then waits out any zoom its close starts.
        /// </summary>
        private IEnumerator CloseTeachCard(string when, float seconds = 3f)
        {
            var hud = bootstrap.Interface;
            if (hud == null) yield break;
            if (!hud.TeachCardOpenForTest && !hud.TeachShrinkingForTest)
            {
                // No card on screen: only a step that is due one it has not shown yet waits for it.
                if (!TeachStepNow()) yield break;
                // A card already said for this tutorial will not show again, so nothing is
                // awaited.
                if (TutorialProgress.Said(bootstrap.Controller.Tutorial.Id, "card:" + hud.TeachCardIdForTest))
                    yield break;
                yield return WaitFor(() => hud.TeachCardOpenForTest || hud.TeachPendingForTest, seconds);
                if (hud.TeachPendingForTest)
                {
                    // A card that is pending but not yet open gets a longer, 10-second wait.
                    yield return WaitFor(() => hud.TeachCardOpenForTest, 10f);
                }
                if (!hud.TeachCardOpenForTest && !hud.TeachShrinkingForTest) yield break;
            }

            // A card still growing is waited out before it is read.
            if (hud.TeachGrowingForTest)
            {
                yield return WaitFor(() => hud.TeachCardOpenForTest && !hud.TeachGrowingForTest, 3f);
            }
            var closedCard = hud.TeachCardForTest;
            // A different card object replacing the read one also counts as closed.
            bool Closed() => !hud.TeachCardOpenForTest || !Equals(hud.TeachCardForTest, closedCard);

            // The "sizes" card is followed by the step's own card, so it is pressed on twice.
            var withNext = hud.TeachCardOpenForTest && hud.TeachCardIdForTest == "sizes";
            // Next is pressed only on an open card; a card that is only shrinking is just waited
            // on.
            if (hud.TeachCardOpenForTest) hud.TeachNextForTest();
            if (withNext)
            {
                yield return Frames(2 );
                // The second press waits two frames and is skipped if the following card is not
                // open or has already begun shrinking.
                if (hud.TeachCardOpenForTest && !hud.TeachShrinkingForTest) hud.TeachNextForTest();
            }

            yield return WaitFor(Closed, 3f);
            Check(Closed(), $"{when}: Aunty's big card closes with Next");
            if (withNext)
            {
                // The nested call closes the step's own card with an 8-second allowance and waits
                // out any zoom itself.
                yield return CloseTeachCard(
                    $"{when}, the step's own card after the sizes card", 8f);
                yield break;
            }
            // The card's close may start a zoom; it is waited out before the next step.
            var steer = bootstrap.CameraController;
            if (hud.StartZoomPendingForTest || (steer != null && steer.Guiding))
            {
                // CameraController is read again on each poll rather than kept from before the
                // wait.
                yield return WaitFor(() => !hud.StartZoomPendingForTest
                    && (bootstrap.CameraController == null || !bootstrap.CameraController.Guiding), 5f);
            }
            yield return Frames(3 );
        }

        // Two close views of a placed foundation, "close" and "across" the slope, each saved as a frame.
        private IEnumerator CloseViews(string id, string where, DecorLooks.Look look, Transform root, float heading)
        {
            var decor = bootstrap.View.Decor;
            var eye = bootstrap.CameraController.transform;
            // The look point is raised by Size.z times CloseLookDown, capped at 0.5.
            var subject = root.position + Vector3.up * Mathf.Min(0.5f, look.Size.z * CloseLookDown);
            var renderers = root.GetComponentsInChildren<Renderer>().Where(part => part.enabled).ToList();
            // The bounds start from the first enabled renderer and take in the rest. With no
            // enabled renderer, a cube of side SwayCalmLevel around the look point stands in.
            var bounds = renderers.Count > 0
                ? renderers[0].bounds
                : new Bounds(subject, Vector3.one * SwayCalmLevel);
            foreach (var part in renderers) bounds.Encapsulate(part.bounds);

            var grass = Object.FindFirstObjectByType<GrassRenderer>();
            var grassHidden = grass != null && grass.Hidden;
            if (foundationPost == null && ScalePost.Wanted) foundationPost = ScalePost.Create(null);

            var (x, z) = SiteFrame.FromUnity(root.position);
            // The slope comes from height differences 4 units apart in x and z, added to the site
            // position and turned into a Unity direction. Flat ground leaves it near zero, so
            // across is null and the across view falls back to the camera's own heading.
            var slope = SiteFrame.ToUnity(x + decor.StandY(x + 2f, z) - decor.StandY(x - 2f, z), 0f,
                z + decor.StandY(x, z + 2f) - decor.StandY(x, z - 2f)) - SiteFrame.ToUnity(x, 0f, z);
            slope.y = 0f;
            Vector3? across = slope.sqrMagnitude > 1e-6f
                ? Vector3.Cross(Vector3.up, slope).normalized
                : (Vector3?)null;

            float pitch = 0f, yaw = 0f;
            void Aim()
            {
                // Pitch and yaw are kept in radians, and Aim puts the eye 2 units behind the look
                // point along the rotation's forward.
                var rotation = Quaternion.Euler(pitch * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg, 0f);
                eye.SetPositionAndRotation(subject - rotation * Vector3.forward * 2f, rotation);
            }
            float GroundAt(Vector3 at)
            {
                var (atX, atZ) = SiteFrame.FromUnity(at);
                return decor.StandY(atX, atZ);
            }

            // Each view gives a name, a pitch in radians (0.5 is about 28.6° down), a yaw and
            // whether grass is hidden. Grass stays hidden if it already was.
            var views = new[]
            {
                ("close", 0.5f, heading + 0.6f, false),
                ("across", 0.15f, heading + Mathf.PI / 2f, true),
            };
            foreach (var (view, viewPitch, viewYaw, hideGrass) in views)
            {
                pitch = viewPitch;
                yaw = viewYaw;
                if (grass != null) grass.Hidden = hideGrass | grassHidden;
                Aim();
                yield return Frames(3);
                Aim();

                var facing = view == "across" && across.HasValue
                    ? across.Value
                    : new Vector3(eye.forward.x, 0f, eye.forward.z).normalized;
                // The gaze is the horizontal facing tilted down by the pitch, and the stand point
                // is 2 units back along it.
                var gaze = facing * Mathf.Cos(pitch) + Vector3.down * Mathf.Sin(pitch);
                var stand = subject - gaze * 2f;
                var (standX, standZ) = SiteFrame.FromUnity(stand);
                var floor = decor.StandY(standX, standZ) + 0.35f;
                // A stand point less than 0.35 above the ground there is lifted to that height and
                // re-aimed at the look point, which steepens the view.
                if (stand.y < floor)
                {
                    stand.y = floor;
                    gaze = (subject - stand).normalized;
                }
                var turn = Quaternion.LookRotation(gaze);

                void Hold(ScriptableRenderContext context, Camera camera)
                {
                    // Only Game cameras are moved, so every rendered frame uses the stand and
                    // turn, whatever Aim last set.
                    if (camera.cameraType == CameraType.Game) camera.transform.SetPositionAndRotation(stand, turn);
                }

                // The handler is removed in finally, so it does not outlast this view even when
                // the body throws.
                RenderPipelineManager.beginCameraRendering += Hold;
                try
                {
                    foundationPost?.Beside(bounds, stand - subject, GroundAt);
                    // The loop runs SwayMaskLayer frames, re-aiming each frame before the save.
                    for (var frame = 0; frame < SwayMaskLayer; frame++)
                    {
                        Aim();
                        yield return null;
                    }
                    Debug.Log(string.Format(
                        "SelfTest: foundation {0} on {1}, {2}: the camera stands {3:0.00} m from the item's middle, "
                        + "{4:0.0}° down, over ground {5:+0.00;-0.00} m from the item's.",
                        id, where, view, (stand - subject).magnitude, Mathf.Asin(-gaze.y) * Mathf.Rad2Deg,
                        decor.StandY(standX, standZ) - decor.StandY(x, z)));
                    yield return SaveFoundationFrame(id, where, view, root);
                }
                finally
                {
                    RenderPipelineManager.beginCameraRendering -= Hold;
                }
            }

            // The grass is set back to its state on entry, and the scale post is hidden.
            if (grass != null) grass.Hidden = grassHidden;
            foundationPost?.Hide();
        }
    }
}
