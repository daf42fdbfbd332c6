/*
 * Drives the running game by queuing fake touch states on the test's own touch screen through the
 * Input System, then reads the UI Toolkit tree and the site controller to check what happened.
 * Every touch goes through QueueTouch, which stamps lastTouchQueuedAt. TouchEvent also records
 * lifts in lastTapLifted, and NoDoubleTap, QuickTap and TwoFingerTap read those stamps to retry
 * taps that slow frames stretched past the tap limits. Checks such as TopBarTest,
 * TapsOnSeveralHexes and CheckHexPlusMenu look up shown, enabled elements, press them, wait some
 * frames and hand a message to Check. Taps on the ground add WorldTapDiagnostics, taken before the
 * tap, to that message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Touch;
using Torlavex.UI;
using Torlavex.World;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        bool touchscreenReplaced;

        /// <summary>Checks that the top bar holds no Seed bank button, and that a click on the
        /// toolbar's Seed bank button opens the Seed Bank.</summary>
        IEnumerator TopBarTest()
        {
            Hud hud = bootstrap.Interface;

            // Dialogs are closed and the interface refreshed, with five frames to settle, so the
            // queries below see the bar without a dialog left over from an earlier test.
            hud.CloseDialogsForTest();
            hud.ForceRefresh();
            yield return Frames(5);

            var bar = InterfaceElement(e => e.ClassListContains("topbar"));
            // A button counts if its own text or any Label inside it reads Seed bank. found stays
            // null when there is no bar, and the check below short-circuits on bar != null before
            // reading found.Count.
            var found = bar?.Query<Button>().ToList().Where(
                b => b.text == "Seed bank" || b.Query<Label>().ToList().Any(l => l.text == "Seed bank"))
                .ToList();
            Check(bar != null && found.Count == 0, $"the top bar has no Seed bank button ({found?.Count})");

            var button = InterfaceElement(e => e is Button && e.ClassListContains("seed-bank-button"));
            Check(button != null, "the toolbar has its Seed bank button");
            yield return ClickInterface(button);
            yield return Frames(HudJobsStopAsksAbove);
            Check(hud.DialogOpen, "a click on the toolbar's Seed bank button opens the Seed Bank");
            yield return Snapshot("top-bar-seed-bank-open");
            // The Seed Bank is closed again so the next test does not start with a dialog open.
            hud.CloseDialogsForTest();
            yield return Frames(3);
        }

        /// <summary>What a tap on the ground came down to, for a check that found it ignored: what the
        /// interface had at the spot, what was on the ground there, and what stood in the way of the
        /// tap reaching the map.</summary>
        string WorldTapDiagnostics(Vector2 screen)
        {
            Hud hud = bootstrap.Interface;
            IPanel panel = hud.InterfaceRoot.panel;
            // Screen y grows upward and panel y grows downward, so y is flipped before
            // ScreenToPanel. With no panel, picked is null and the message prints empty fields
            // instead of throwing.
            VisualElement picked = panel?.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y)));
            SiteCameraController camera = bootstrap.CameraController;
            // Builds a description only and changes no state, so it can be called just before a
            // tap without affecting it.
            return $"screen {screen}, interface there {hud.InterfaceAt(screen)} " +
                   $"(picked {picked?.GetType().Name} '{picked?.name}' [{string.Join(" ", picked?.GetClasses() ?? Array.Empty<string>())}]), " +
                   $"dialog {hud.DialogOpen}, following {camera.Following}, camera target {camera.Target}, cell there {bootstrap.Controller.CellAt(screen)?.index}, " +
                   $"animal there {bootstrap.Controller.AnimalAt(screen) ?? "none"}, animal selected {bootstrap.Controller.SelectedAnimal ?? "none"}, " +
                   $"brush {bootstrap.Controller.ActiveBrush} / {bootstrap.Controller.BrushSelect}, line {bootstrap.Controller.PathActive}";
        }

        /// <summary>The shown, enabled button of that name.</summary>
        VisualElement FrameCell(string name)
        {
            // Lookup goes through Element, so a hidden or disabled button gives null just like a
            // missing one.
            return Element(e => e is Button && e.name == name);
        }

        /// <summary>Whether the Brush disc's hex icon reads filled, or null when there is no Brush
        /// disc.</summary>
        bool? BrushHexFilled()
        {
            var frame = FrameCell("frame-brush");
            // Null comes back both when the disc is missing and when the disc holds no
            // BrushHexIcon.
            if (frame == null) { return null; }
            return frame.Q<BrushHexIcon>()?.Filled;
        }

        /// <summary>The brush size the Brush disc shows: the Frame-5's line for it, or else how many
        /// of the disc's segments are lit.</summary>
        string BrushSizeShown()
        {
            if (Hud.Frame5) { return bootstrap.Interface.Frame5BrushSizeForTest; }
            // On the old frame the reading counts the disc's descendants with class fr-segment-on,
            // and gives "0 lit" when there is no disc.
            return $"{FrameCell("frame-brush")?.Query(null, "fr-segment-on").ToList().Count ?? 0} lit";
        }

        /// <summary>What BrushSizeShown should read for a given brush size, whichever frame.</summary>
        static string BrushSizeExpected(int size)
        {
            // On the old frame size 0 lights one segment, so size 2 expects "3 lit". On the
            // Frame-5, size 0 expects an empty line, and any other size expects the entry of
            // HexSelection.BrushHexes at that index as text.
            return Hud.Frame5 ? (size == 0 ? "" : HexSelection.BrushHexes[size].ToString()) : $"{size + 1} lit";
        }

        /// <summary>Opens the Menu card through its disc, finds the given row on it and presses
        /// that row.</summary>
        IEnumerator PressOnMenuCard(string row, string what, Func<VisualElement, string, IEnumerator> press)
        {
            Hud hud = bootstrap.Interface;

            // press is the caller's gesture, so the same path can be run with different kinds of
            // touch. The page is then waited on for up to three seconds.
            yield return press(FrameCell("frame-menu"), $"Menu, for {what}");
            yield return WaitFor(() => hud.PageName == "menu", 3f);
            Check(hud.PageName == "menu", $"Menu opens its card, for {what} (page {hud.PageName ?? "none"})");
            // Stops early when the card did not open, since the row lookup below would only fail
            // again and add a second, misleading failure.
            if (hud.PageName != "menu") { yield break; }

            var target = FrameCell(row);
            Check(target != null, $"the Menu card shows {row}, for {what}");
            if (target == null) { yield break; }

            yield return press(target, what);
        }

        /// <summary>A point on the cell's ground with no plant, no animal and no interface over it,
        /// or null when there is none.</summary>
        Vector2? DeselectGroundIn(SiteData.Cell cell)
        {
            SiteController controller = bootstrap.Controller;
            // The first candidate from GroundPointsIn that passes all three tests wins: no plant
            // under the touch, no animal and no interface at the point.
            foreach (Vector2 point in GroundPointsIn(cell))
            {
                if (controller.TouchPlantAt(FixedCanvas.Pointer(point), cell) == null &&
                    controller.AnimalAt(point) == null && !bootstrap.Interface.InterfaceAt(point))
                {
                    return point;
                }
            }

            return null;
        }

        /// <summary>With several hexes selected: a tap on one of them selects it alone, a tap on a hex
        /// outside them deselects them all and selects nothing, and the next tap there selects that
        /// hex.</summary>
        IEnumerator TapsOnSeveralHexes(SiteData.Cell start, Action<SiteData.Cell> frameOn)
        {
            SiteController controller = bootstrap.Controller;
            SiteData site = bootstrap.Site;
            TouchGestures touches = bootstrap.CameraController.Touches;

            // The caller's frameOn gets the start cell, and five frames pass before the selection
            // is set.
            frameOn(start);
            yield return Frames(5);

            // The stamp is the radius-1 brush around start minus pasture cells. Set replaces
            // whatever was selected before.
            var stamp = HexSelection.Brush(start, 1, site).Where(c => c.pasture == null).ToList();
            controller.ApplySelection(stamp.Select(c => c.index), SiteController.SelectOp.Replace);
            bootstrap.Interface.ForceRefresh();
            // Waiting past DoubleTapSeconds keeps the coming tap from joining any earlier tap into
            // a double tap.
            yield return new WaitForSecondsRealtime(touches.DoubleTapSeconds + 0.2f);

            int count = controller.Selection.Count;
            // Picks the first stamp cell other than start that is selected and shows open ground.
            // FirstOrDefault yields a tuple whose inside is null when none qualifies, hence the
            // HasValue checks.
            var member = stamp.Where(c => c.index != start.index && controller.Selection.Contains(c.index))
                .Select(c => (cell: c, inside: OpenGroundIn(c)))
                .FirstOrDefault(x => x.inside.HasValue);
            Check(count > 1 && member.inside.HasValue, $"several hexes are selected, and one beside the middle shows open ground ({count} hexes)");
            // On failure the selection is cleared so later tests do not inherit it.
            if (!member.inside.HasValue) { controller.Deselect(); yield break; }

            // Diagnostics are taken before the tap, because the tap changes the state they
            // describe.
            string before = WorldTapDiagnostics(member.inside.Value);
            yield return QuickTap(member.inside.Value);
            yield return Frames(HudJobsStopAsksAbove);
            Check(controller.Selection.Count == 1 && controller.Selection.Contains(member.cell.index) && controller.SelectedAnimal == null,
                $"a tap on one of several selected hexes selects it alone ({count} selected; now {string.Join(",", controller.Selection)}; before the tap: {before})");

            // The stamp is selected again because the previous tap narrowed the selection to one
            // hex.
            controller.ApplySelection(stamp.Select(c => c.index), SiteController.SelectOp.Replace);
            bootstrap.Interface.ForceRefresh();
            yield return new WaitForSecondsRealtime(touches.DoubleTapSeconds + 0.2f);

            // Candidates come from the radius-2 brush minus the stamp and pastures, that is the
            // ring just outside the selected hexes.
            var outside = HexSelection.Brush(start, 2, site)
                .Where(c => c.pasture == null && !stamp.Any(s => s.index == c.index))
                .Select(c => (cell: c, inside: OpenGroundIn(c)))
                .FirstOrDefault(x => x.inside.HasValue);
            Check(outside.inside.HasValue, "a hex outside the selection shows open ground");
            if (!outside.inside.HasValue) { controller.Deselect(); yield break; }

            int left = controller.Selection.Count;
            before = WorldTapDiagnostics(outside.inside.Value);
            yield return QuickTap(outside.inside.Value);
            yield return Frames(HudJobsStopAsksAbove);
            Check(controller.Selection.Count == 0 && controller.SelectedAnimal == null,
                $"a tap on a hex outside the selected hexes deselects them all and selects nothing ({left} were selected, {controller.Selection.Count} now; before the tap: {before})");

            // A second wait past the double-tap window so the repeat tap on the same spot is read
            // as a new tap, not as a double tap with the first.
            yield return new WaitForSecondsRealtime(touches.DoubleTapSeconds + 0.2f);
            yield return QuickTap(outside.inside.Value);
            yield return Frames(HudJobsStopAsksAbove);
            Check(controller.Selection.Count == 1 && controller.Selection.Contains(outside.cell.index),
                $"the next tap selects that hex ({string.Join(",", controller.Selection)})");

            // Leaves nothing selected for whatever runs next.
            controller.Deselect();
            yield return Frames(3);
        }

        /// <summary>Whether the Frame-5 runs over the 3D map rather than the flat one.</summary>
        static bool Frame5In3D => Hud.Frame5 && !FieldHooks.FlatMap();

        /// <summary>The class of the label that holds a frame button's word.</summary>
        static string VerbWordClass => Hud.Frame5 ? "round-word" : "fr-label";

        /// <summary>The word a frame button shows, or null when the button is not there.</summary>
        string VerbWordText(string cell)
        {
            // On the Frame-5 with TouchHidden.VerbInfo, the word comes from the Hud under the name
            // without its prefix, so frame-brush is asked for as brush.
            if (Hud.Frame5 && TouchHidden.VerbInfo)
            {
                return bootstrap.Interface.Frame5VerbWordForTest(cell.Replace("frame-", ""));
            }

            // Otherwise the word is the text of the Label with VerbWordClass inside the button. It
            // is null when either the button or the label is missing.
            return FrameCell(cell)?.Q<Label>(null, VerbWordClass)?.text;
        }

        /// <summary>Checks that Add hexes' hold menu holds exactly Off and the open sizes, and on the
        /// Frame-5 that it stands next to its disc, across its column and on its side of the screen.</summary>
        void CheckHexPlusMenu(string when)
        {
            Hud hud = bootstrap.Interface;
            // The menu is only looked for while HoldMenuShown is true. Its choices are listed by
            // name, in tree order.
            VisualElement menu = hud.HoldMenuShown ? Element(e => e.name == "frame-hold-menu") : null;
            List<string> shown = menu?.Query<Button>(null, "fr-hold-choice").ToList().Select(b => b.name).ToList() ?? new List<string>();
            var wanted = new List<string> { "brush-off" };
            // wanted is brush-off followed by brush-N for the first BrushSizesOpen entries of
            // BrushHexes. SequenceEqual makes an extra, missing or reordered choice fail.
            wanted.AddRange(HexSelection.BrushHexes.Take(bootstrap.Controller.BrushSizesOpen).Select(hexes => $"brush-{hexes}"));
            Check(menu != null && shown.SequenceEqual(wanted),
                $"Add hexes' menu holds exactly Off and the sizes ({when}; wanted {string.Join(", ", wanted)}; shows {(menu == null ? "no menu" : string.Join(", ", shown))})");
            if (!Hud.Frame5 || menu == null) { return; }

            // Layout is judged on worldBound rectangles in panel points.
            Rect menuBounds = menu.worldBound;
            Rect disc = FrameCell("frame-brush").worldBound;
            Rect root = hud.InterfaceRoot.worldBound;
            // gap is the disc's top minus the menu's bottom. It is positive when the menu ends
            // above the disc, for example disc top 600 and menu bottom 560 give 40.
            float gap = disc.yMin - menuBounds.yMax;
            VisualElement assign = Element(e => e.name == "frame-assign");
            // frame-assign counts as a tab only when it is shown, rises more than 0.5 pt above the
            // disc's top, and has its top within 0.5 pt of the menu's bottom.
            VisualElement tab = assign != null && Frame5Shows(assign) &&
                                assign.worldBound.yMin < disc.yMin - 0.5f &&
                                Mathf.Abs(assign.worldBound.yMin - menuBounds.yMax) <= 0.5f
                ? assign
                : null;
            // A menu bottom of 600.3 over a disc top of 600 gives a gap of -0.3, which counts as
            // flush.
            bool flush = Mathf.Abs(gap) <= 0.5f || tab != null;
            // Across needs more than 1 pt of horizontal overlap on each side. A menu merely
            // touching the disc's column edge fails.
            bool across = menuBounds.xMin < disc.xMax - 1f && menuBounds.xMax > disc.xMin + 1f;
            // Both centers must fall on the same side of the interface root's center.
            bool sameSide = (menuBounds.center.x < root.center.x) == (disc.center.x < root.center.x);
            // Invariant formatting keeps the numbers in the message written with a point as
            // decimal separator whatever the culture.
            Check(flush && gap <= 48f && across && sameSide, FormattableString.Invariant(
                $"Add hexes' menu stands next to its disc, flush on it or on a raised pouch tab, across its column and on its side of the screen ({when}; menu {menuBounds}, disc {disc}, on {(tab != null ? tab.name : "the disc")}, {gap:0.#} pt over the disc, flush {flush}, across {across}, same side {sameSide})"));
            CheckEdges("Add hexes' menu, " + when);
        }

        /// <summary>Starts a verb with nothing selected: a tap on its frame button on the old frame, and
        /// SiteController.RunVerb on the Frame-5, which has no touch way into it.</summary>
        IEnumerator VerbFirst(string verb, string what)
        {
            if (!Hud.Frame5)
            {
                yield return TapInterface(FrameCell("frame-" + verb), what, true, false, null, null);
                yield break;
            }

            Debug.Log($"SelfTest: {what}: the new frame has no touch way into {verb} with nothing selected (r1106); it starts by SiteController.RunVerb.");
            // Enum.Parse ignores case, so the lowercase verb string matches its Verb member. A
            // name with no member throws.
            bootstrap.Controller.RunVerb(Enum.Parse<Verb>(verb, true), -1, false, true);
            yield return Frames(3);
        }

        /// <summary>Queues a touch state on the test's touch screen, making it current again first if
        /// another one took over, and returns the event's timestamp.</summary>
        double QueueTouch(TouchState state)
        {
            // Another touch screen can become current while the test runs. The test's own is made
            // current again every time, but the log line appears only once because
            // touchscreenReplaced stays set.
            if (Touchscreen.current != touchscreen)
            {
                if (!touchscreenReplaced)
                {
                    Debug.Log($"SelfTest: {Touchscreen.current?.name ?? "no touch screen"} was the current touch screen; the test's is current again.");
                }

                touchscreenReplaced = true;
                touchscreen.MakeCurrent();
            }

            // The stamp is the Input System's current time. Callers read lastTouchQueuedAt right
            // after each event to time presses and lifts.
            lastTouchQueuedAt = InputState.currentTime;
            InputSystem.QueueStateEvent(touchscreen, state, lastTouchQueuedAt);
            return lastTouchQueuedAt;
        }

        IEnumerator TouchEvent(int id, Vector2 position, TouchPhase phase)
        {
            // Pressure is 0 on a lift and 1 otherwise.
            double queued = QueueTouch(new TouchState
            {
                touchId = id,
                phase = phase,
                position = position,
                pressure = phase == TouchPhase.Ended ? 0f : 1f
            });
            // Lifts are recorded for NoDoubleTap.
            if (phase == TouchPhase.Ended) { lastTapLifted = queued; }
            // One frame passes so the Input System handles this event before the next one is
            // queued.
            yield return null;
        }

        /// <summary>The next finger id for a tap on the interface, wrapping back to 11 past 200.</summary>
        int NextInterfaceTouch()
        {
            // Assigns and returns in one step. 199 gives 200, then 200 gives 11.
            return interfaceTouchId = interfaceTouchId >= 200 ? 11 : interfaceTouchId + 1;
        }

        IEnumerator Tap(int id, Vector2 position)
        {
            yield return TouchEvent(id, position, TouchPhase.Began);
            double pressed = lastTouchQueuedAt;
            // pressHeld is the gap between TouchReader.EventTime and the press's queue time.
            float pressHeld = TouchReader.EventTime - (float)pressed;
            yield return Frames(2);
            yield return TouchEvent(id, position, TouchPhase.Ended);
            // lastTapHeld keeps the larger of that gap and the time between queuing the press and
            // the lift.
            lastTapHeld = Mathf.Max(pressHeld, (float)(lastTouchQueuedAt - pressed));
            yield return Frames(2);
        }

        /// <summary>Waits until a tap can no longer join the last one into a double tap.</summary>
        IEnumerator NoDoubleTap()
        {
            // With DoubleTapSeconds 0.3 and the last lift 0.15 s ago, wait is 0.25 s. A lift long
            // past gives a negative wait and no delay.
            double wait = bootstrap.CameraController.Touches.DoubleTapSeconds + 0.1 - (InputState.currentTime - lastTapLifted);
            if (wait > 0d)
            {
                yield return new WaitForSecondsRealtime((float)wait);
            }
        }

        /// <summary>A tap that stays a tap: when slow frames made it too long or a long press, it taps
        /// again, up to eight times.</summary>
        IEnumerator QuickTap(Vector2 at)
        {
            float limit = bootstrap.CameraController.Touches.TapSeconds;
            Hud hud = bootstrap.Interface;
            for (int tries = 0; tries < 8; tries++)
            {
                float held = 0f;
                bool longPressed = false;
                yield return QuickTapOnce(at, (seconds, wasLongPress) =>
                {
                    held = seconds;
                    longPressed = wasLongPress;
                });
                // A tap within TapSeconds that was not read as a long press ends the loop.
                // Anything else counts as spoiled by slow frames.
                if (held <= limit && !longPressed) { yield break; }

                Debug.Log($"SelfTest: the frames were long: the tap at {at} took {held:0.00} s (a tap: {limit:0.00} s; long press {longPressed}), so it taps again.");
                // A spoiled tap may have opened the hold menu, which would cover the next try, so
                // the menu is closed first.
                if (hud != null && hud.HoldMenuShown)
                {
                    hud.CloseHoldMenuForTest();
                    yield return Frames(2);
                }

                // Retries wait out the double-tap window so they are not joined to the spoiled
                // tap.
                yield return NoDoubleTap();
            }

            // After eight spoiled tries it only logs. The caller's check then judges the state the
            // last tap left.
            Debug.Log($"SelfTest: eight taps at {at} in a row took too long; the next check reads the last one.");
        }

        IEnumerator QuickTapOnce(Vector2 at, Action<float> held)
        {
            // Adapter that drops the long-press flag and returns the two-argument version's
            // enumerator directly.
            return QuickTapOnce(at, (seconds, longPress) => held(seconds));
        }

        /// <summary>One tap with a fresh finger, its press and lift a frame apart; hands on how long
        /// it was held and whether it read as a long press.</summary>
        IEnumerator QuickTapOnce(Vector2 at, Action<float, bool> result)
        {
            // A fresh id keeps this tap from continuing a finger that an earlier tap left down.
            int id = NextInterfaceTouch();
            yield return TouchEvent(id, at, TouchPhase.Began);
            double pressed = lastTouchQueuedAt;
            float pressHeld = TouchReader.EventTime - (float)pressed;
            // TouchEvent yields one frame after the press, so press and lift land a frame apart.
            yield return TouchEvent(id, at, TouchPhase.Ended);
            float between = (float)(lastTouchQueuedAt - pressed);
            // A long press is reported when pressHeld reaches LongPressSeconds or the camera
            // controller already holds a TouchLongPress value.
            bool longPress = pressHeld >= bootstrap.CameraController.Touches.LongPressSeconds ||
                             bootstrap.CameraController.TouchLongPress.HasValue;
            result(Mathf.Max(pressHeld, between), longPress);
        }

        IEnumerator InterfaceTap(Vector2 at)
        {
            // Discards the timing, then gives the interface two frames to react.
            yield return QuickTapOnce(at, (seconds, longPress) => { });
            yield return Frames(2);
        }

        /// <summary>A two-finger tap that stays a tap: when it took too long or opened the hold menu,
        /// it taps again, up to eight times, the later tries queueing both fingers together.</summary>
        IEnumerator TwoFingerTap(Vector2 first, Vector2 second)
        {
            float limit = bootstrap.CameraController.Touches.TwoFingerTapSeconds;
            for (int tries = 0; tries < 8; tries++)
            {
                double began;
                double ended;
                // The first try queues its four events a frame apart. Later tries queue both
                // presses in one frame and both lifts in the next, so the fingers are counted
                // together.
                if (tries == 0)
                {
                    yield return TouchEvent(1, first, TouchPhase.Began);
                    began = lastTouchQueuedAt;
                    yield return TouchEvent(2, second, TouchPhase.Began);
                    yield return TouchEvent(1, first, TouchPhase.Ended);
                    yield return TouchEvent(2, second, TouchPhase.Ended);
                    ended = lastTouchQueuedAt;
                }
                else
                {
                    began = QueueTouch(new TouchState { touchId = 1, phase = TouchPhase.Began, position = first, pressure = 1f });
                    QueueTouch(new TouchState { touchId = 2, phase = TouchPhase.Began, position = second, pressure = 1f });
                    yield return null;
                    QueueTouch(new TouchState { touchId = 1, phase = TouchPhase.Ended, position = first, pressure = 0f });
                    ended = QueueTouch(new TouchState { touchId = 2, phase = TouchPhase.Ended, position = second, pressure = 0f });
                    // Set by hand because QueueTouch, unlike TouchEvent, does not record lifts.
                    lastTapLifted = ended;
                    yield return null;
                }

                // took runs from the first press to the last lift as queued.
                float took = (float)(ended - began);
                Hud hud = bootstrap.Interface;
                if (took <= limit && (hud == null || !hud.HoldMenuShown)) { yield break; }

                Debug.Log($"SelfTest: the frames were long: the two-finger tap took {took:0.00} s (a tap: {limit:0.00} s; hold menu {(hud != null && hud.HoldMenuShown ? "open" : "closed")}), so it taps again.");
                yield return Frames(2);
                if (hud != null && hud.HoldMenuShown)
                {
                    hud.CloseHoldMenuForTest();
                    yield return Frames(2);
                }
            }

            Debug.Log("SelfTest: eight two-finger taps in a row took too long; the next check reads the last one.");
        }

        /// <summary>A finger held down for the given seconds, real time.</summary>
        IEnumerator Press(int id, Vector2 position, float seconds)
        {
            yield return TouchEvent(id, position, TouchPhase.Began);
            // Real time keeps Time.timeScale from stretching or shrinking the hold.
            float until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until)
            {
                yield return null;
            }

            yield return TouchEvent(id, position, TouchPhase.Ended);
            yield return Frames(2);
        }

        /// <summary>The seeded cell nearest the middle of the site, away from the ambient animals and
        /// not among those to skip.</summary>
        SiteData.Cell SeededCell(ICollection<string> skip = null)
        {
            // Nearness is the squared distance x*x + z*z from the site's origin. FirstOrDefault
            // gives the default when no cell qualifies.
            return bootstrap.Site.cells
                .Where(c => Seeded(c) && !NearAmbientAnimal(c) && (skip == null || !skip.Contains(c.index)))
                .OrderBy(c => c.x * c.x + c.z * c.z)
                .FirstOrDefault();
        }

        bool Seeded(SiteData.Cell c)
        {
            // The cell needs seeds, no goats, and seeds left after collecting with the
            // controller's current CollectFilter. The cheaper tests run first and short-circuit.
            return SeedsIn(c) > 0 && bootstrap.Controller.GoatsInCell(c.index) == 0 &&
                   SiteRules.CollectByFilter(World, c, bootstrap.Controller.CollectFilter, bootstrap.Controller.Catalog).Seeds > 0;
        }

        int SeedsIn(SiteData.Cell cell)
        {
            // Sums each resident's seeds field. A missing or null field counts as 0 through the
            // nullable int conversion.
            return SiteRules.Residents(WorldCells.Hex(World, cell.index))
                .Sum(p => ((int?)p["seeds"]).GetValueOrDefault());
        }

        /// <summary>The shown element that took the place of one that was rebuilt: the same name and
        /// type, still on a panel.</summary>
        VisualElement Replacement(VisualElement gone)
        {
            // The name is the only key to match on, so an unnamed element has no replacement and
            // gives null.
            if (string.IsNullOrEmpty(gone.name)) { return null; }
            return bootstrap.Interface.InterfaceRoot.Query<VisualElement>()
                .Where(e => e.name == gone.name && e.GetType() == gone.GetType() && e.panel != null && Visible(e))
                .First();
        }

        /// <summary>The first shown, enabled interface element that matches.</summary>
        VisualElement Element(Func<VisualElement, bool> match)
        {
            // First returns null when nothing matches. Elements that are hidden, or disabled
            // through any parent, are skipped.
            return bootstrap.Interface.InterfaceRoot.Query<VisualElement>()
                .Where(e => match(e) && Visible(e) && e.enabledInHierarchy)
                .First();
        }

        /// <summary>Whether neither the element nor any of its parents is hidden by display: none.</summary>
        static bool Visible(VisualElement element)
        {
            // Walks up the parents. Display none anywhere on the chain hides the element, and
            // other kinds of hiding are not looked at.
            for (; element != null; element = element.parent)
            {
                if (element.resolvedStyle.display == DisplayStyle.None) { return false; }
            }

            return true;
        }
    }
}
