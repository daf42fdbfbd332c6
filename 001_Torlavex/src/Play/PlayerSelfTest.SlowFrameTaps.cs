/*
 * Drives the game's interface with simulated touches, then judges each result with Check and
 * reports details through Debug.Log. Screen points for hexes and plants come from projecting site
 * coordinates through the camera. They are kept only where the controller and the interface agree
 * on what lies under them. Interface steps share a rhythm: refresh, tap or hold an element found
 * by name or class, then wait a few frames or until a condition holds within a time limit, and
 * only then check. Several steps put back what they changed, such as a pouch slot, an intro flag
 * or an open hold menu, so later steps start from a known screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torlavex.Globe;
using Torlavex.Touch;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        bool lastHoldReached;

        // A point of a hex where its plant is under the finger, so a hold reads the plant.
        private Vector2 OnPlant(float x, float z, float height)
        {
            // Aims at half the plant's height above the ground at that spot, so the point falls on
            // the plant's body rather than its base; ground at 2 and a height of 3 gives 3.5.
            var center = bootstrap.GroundY(x, z) + height * 0.5f;
            // The projected depth p.z is dropped here, so unlike GroundPointsIn nothing rejects a
            // point behind the camera.
            var p = bootstrap.CameraController.GetComponent<Camera>()
                .WorldToScreenPoint(SiteFrame.ToUnity(x, center, z));
            return new Vector2(p.x, p.y);
        }

        // The first point of a hex that neither a held plant nor the interface takes.
        private Vector2? OpenGroundIn(SiteData.Cell cell)
        {
            var controller = bootstrap.Controller;
            // Candidates arrive in GroundPointsIn's order, so the passing point nearest the middle
            // wins. The result is null when every candidate is taken or none is on screen, and
            // callers must handle that.
            foreach (var p in GroundPointsIn(cell))
            {
                if (controller.TouchPlantHeld(p, cell) == null && !bootstrap.Interface.InterfaceAt(p))
                    return p;
            }
            return null;
        }

        // The screen points of a hex, in the order the tests tap them: rings out from the middle,
        // twelve points on each, keeping only those in front of the camera that the site reads as
        // this hex.
        private IEnumerable<Vector2> GroundPointsIn(SiteData.Cell cell)
        {
            var controller = bootstrap.Controller;
            var view = bootstrap.CameraController.GetComponent<Camera>();
            // Each ring value multiplies the result of Apothem(cell), giving a distance in site
            // units from the hex's middle.
            var inner = Apothem(cell);
            foreach (var radius in GroundPointRings)
            {
                for (var dodge = 0; dodge < 12; dodge++)
                {
                    // dodge 0 to 11 gives 0, 30, 60 … 330 degrees. With a ring of 0.5 and an
                    // apothem of 4, dodge 3 lands 2 units along +z from the middle.
                    var angle = dodge * Mathf.PI / 6f;
                    var px = cell.x + Mathf.Cos(angle) * inner * radius;
                    var pz = cell.z + Mathf.Sin(angle) * inner * radius;
                    // Each point is lifted to the ground height at that spot before projection, so
                    // on sloped ground it sits on the terrain surface.
                    var p = view.WorldToScreenPoint(
                        SiteFrame.ToUnity(px, bootstrap.GroundY(px, pz), pz));
                    var screen = new Vector2(p.x, p.y);
                    // A p.z of zero or less means the point is at or behind the camera, where its
                    // screen position is not usable. A point the controller resolves to another
                    // hex, or to none, is skipped as well.
                    if (p.z <= 0f || controller.CellAt(screen)?.index != cell.index) continue;
                    // As an iterator, points are projected only as the caller asks, so
                    // OpenGroundIn stops projecting at its first match.
                    yield return screen;
                }
            }
        }

        // Reset new-player state, the way a touch player reaches it: Menu, Dev, its row and its
        // confirm button. It forgets the first-time hints and this place's intro, and goes to the
        // planetary view, where a new install starts.
        private IEnumerator TouchResetNewPlayerTest()
        {
            var hud = bootstrap.Interface;
            var director = bootstrap.Director;
            // Runs only from a site. In any other mode, or without an interface or director, it
            // ends without a single check.
            if (hud == null || director == null || director.Current != GameDirector.Mode.Site)
                yield break;

            yield return SetAnimalsFrozen(false, "touch, before Reset new-player state");

            // Start from a screen with no page or dialog open.
            hud.ClosePagesForTest();
            hud.CloseDialogsForTest();
            // Closing pages and dialogs, refreshing and waiting five frames lets the layout
            // settle, so Menu is tapped where it is drawn.
            hud.ForceRefresh();
            yield return Frames(5);
            yield return TapInterface(FrameCell("frame-menu"), "Menu (for Reset new-player state)");
            yield return Frames(5);
            var devRow = FrameCell("menu-dev");
            if (devRow == null)
            {
                // No Dev row in this build, so nowhere to reset from.
                Debug.Log("SelfTest: this build has no Dev row; Reset new-player state is not tested.");
                // Closing the Menu page leaves the next step a clean screen. The hint key and the
                // intro flag have not been touched yet at this point.
                hud.ClosePagesForTest();
                yield break;
            }
            yield return TapMenuRow(devRow, "Dev");
            yield return Frames(5);
            // introWanted is read before the flag is changed below and written back at the end, so
            // a run leaves this place's intro as it found it.
            var introId = ArrivalCamera.IntroId(bootstrap, bootstrap.siteId);
            var introWanted = !ArrivalCamera.IntroSeen(introId);
            // Both set, so the reset has something to forget.
            DevicePrefs.SetInt("Torlavex.Hint.camera", 1);
            ArrivalCamera.SetIntroWanted(introId, false);
            // The row only asks the question; the reset itself runs from the confirm button that
            // appears, which is found by its class.
            yield return TapMenuRow("dev-reset-new-player", "Reset new-player state");
            yield return TapInterface(Element(e =>
                e is Button && e.ClassListContains("reset-new-player-confirm")), "Reset (the question)");
            yield return Frames(3);
            // The hint key must be gone and the intro must read as unseen, so one check covers
            // both things the reset forgets.
            Check(!DevicePrefs.HasKey("Torlavex.Hint.camera")
                    && !ArrivalCamera.IntroSeen(introId),
                "Reset new-player state forgets the first-time hints and this player's intro");
            // An interface that is gone after the reset also counts as the Dev page being closed.
            Check(bootstrap.Interface == null || !bootstrap.Interface.PageOpen,
                "Reset new-player state closes the Dev page");

            // And goes to the globe, the place a new install arrives at.
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Traveling
                && !director.Cover.Active, 30f);
            // The wait allows 30 s for travel and the cover to finish, but this check reads only
            // the mode.
            Check(director.Current == GameDirector.Mode.Globe,
                "Reset new-player state goes to the planetary view, as a new install starts");
            // Puts back the intro flag saved before the reset.
            ArrivalCamera.SetIntroWanted(introId, introWanted);
        }

        /// <summary>
        /// Read afresh on every use rather than cached.
        /// </summary>
        private bool TabletLayoutNow => bootstrap.Interface.TabletLayout;

        // The Graphics panel, the way a touch player reaches it: from Menu into Dev, into Dev's
        // Graphics card, and its "Time of day and weather" switch, which mirrors the panel.
        private IEnumerator OpenGraphicsPanelFromDev()
        {
            var hud = bootstrap.Interface;
            hud.ForceRefresh();
            yield return Frames(2);
            // The panel's state is captured before any navigation, because the switch found later
            // must mirror it and is tapped only if the panel was off.
            var wasOn = hud.GraphicsPanelShown;
            // Any other page is closed first. An open Menu page is kept, so the next step skips
            // tapping Menu.
            if (hud.PageOpen && hud.PageName != "menu")
            {
                hud.ClosePagesForTest();
                yield return Frames(3);
            }

            if (!hud.PageOpen)
            {
                yield return TapInterface(FrameCell("frame-menu"), "Menu");
                // Waits up to 3 s for the page, then four more frames for its rows to lay out.
                yield return WaitFor(() => hud.PageOpen, 3f);
                yield return Frames(4);
            }

            // A touch player opens Dev from Menu.
            var devRow = FrameCell("menu-dev");
            if (devRow == null)
            {
                // With no Dev row, this passes only if the interface also reports no dev tools.
                // The panel is then switched on directly, so callers find it shown either way.
                Check(!hud.DevToolsAvailableForTest,
                    "Menu has a Dev row, the Graphics panel's only way in on touch");
                Debug.Log("SelfTest: this build has no Dev row; the test turns the Graphics panel on.");
                hud.ClosePagesForTest();
                hud.SetGraphicsPanel(true);
                hud.ForceRefresh();
                yield return Frames(5);
                yield break;
            }
            yield return TapMenuRow(devRow, "Dev");
            yield return Frames(4);
            if (!hud.GraphicsPanelOpen)
            {
                // The Graphics card can sit below the page's view; page it into view first.
                yield return ShowPageRow(hud.GraphicsToggleForTest);
                yield return TapInterface(hud.GraphicsToggleForTest, "Dev › Graphics");
                yield return Frames(4);
            }

            // The row is the switch's parent, and its Label with class dev-label supplies the
            // words checked below. If the switch is missing, the row is null and the check fails
            // without reaching toggle.value.
            var toggle = hud.GraphicsPanelSwitchForTest;
            var row = toggle?.parent;
            var label = row?.Q<Label>(null, "dev-label")?.text;
            Check(row != null && !row.ClassListContains("hidden")
                    && label == "Time of day and weather" && toggle.value == wasOn,
                "Dev › Graphics shows the switch \"Time of day and weather\", " + (wasOn ? "on" : "off")
                + " as the panel is (" + (label ?? "missing") + ", "
                + (toggle?.value ?? false ? "on" : "off") + ")");
            // UQueryBuilder.First returns null when no label matches, so null here means no label
            // starts with the old note's words.
            Check(hud.GraphicsPanelElement.Query<Label>()
                    .Where(l => l.text.StartsWith("Time of day and weather:")).First() == null,
                "Dev › Graphics no longer shows the note that sent players to Menu");

            // Only an off switch is tapped, so on every path that finds a switch the panel ends up
            // on.
            if (!wasOn && toggle != null)
            {
                // Page the switch into view before the tap.
                yield return ShowPageRow(toggle);
                yield return TapInterface(toggle, "Dev › Graphics › Time of day and weather");
                yield return Frames(3);
                Check(toggle.value, "a tap turns the switch on");
            }

            // Back to no page open.
            hud.ClosePagesForTest();
            hud.ForceRefresh();
            yield return Frames(5);
        }

        // Every scroller around the element is scrolled until the element is in view, so the tap
        // that follows lands on it. A row still reaching into the last SwayPopLimit points of the
        // interface is scrolled further up.
        private IEnumerator ShowPageRow(VisualElement row)
        {
            // Walks outward: the nearest ScrollView first, then each enclosing one, and each is
            // scrolled so the row shows inside it.
            for (var scroll = row?.GetFirstAncestorOfType<ScrollView>(); scroll != null;
                 scroll = scroll.GetFirstAncestorOfType<ScrollView>())
            {
                ScrollFullyTo(scroll, row);
                yield return Frames(3);
                // What still reaches past the limit is scrolled up, in the viewport's own scale.
                var content = scroll.contentViewport;
                // scale converts world points into the viewport's layout units and falls back to 1
                // for a zero layout height. A viewport laid out 400 high and drawn 800 high gives
                // 2, so a row 30 points past the limit scrolls 15 more.
                var scale = content.layout.height > 0f
                    ? content.worldBound.height / content.layout.height : 1f;
                // The limit sits SwayPopLimit points above the bottom edge of the interface root.
                var limit = bootstrap.Interface.InterfaceRoot.worldBound.yMax - SwayPopLimit;
                var under = row.worldBound.yMax - limit;
                // A row already above the limit, or a scale of zero, leaves the offset as it is.
                if (under > 0f && scale > 0f)
                {
                    scroll.scrollOffset += new Vector2(0f, under / scale);
                    yield return Frames(3);
                }
            }
        }

        // A menu row scrolled into view, then tapped.
        private IEnumerator TapMenuRow(string name, string what)
            => TapMenuRow(FrameCell(name), what);

        private IEnumerator TapMenuRow(VisualElement row, string what)
        {
            // Unlike ShowPageRow, only the nearest ScrollView is scrolled and the limit at the
            // interface's foot is not kept. A null row skips scrolling and goes to TapInterface as
            // it is.
            if (row?.GetFirstAncestorOfType<ScrollView>() is { } scroll)
            {
                scroll.ScrollTo(row);
                yield return Frames(3);
            }
            yield return TapInterface(row, what);
            yield return Frames(3);
        }

        // A press held on an element. If the hold did not open what it should, the test holds the
        // element itself.
        private IEnumerator HoldInterface(VisualElement element, string what, Func<bool> opened)
        {
            // A missing element fails the check and ends the step with nothing pressed.
            Check(element != null, what + " is present");
            if (element == null)
                yield break;
            var t = NextInterfaceTouch();
            // Presses at PanelCenter(element) with WallStartMeters. After the press returns, three
            // frames pass before opened() is read.
            yield return Press(t, PanelCenter(element), WallStartMeters);
            yield return Frames(3);
            var reached = opened();
            // lastHoldReached is overwritten on every hold, so it reports only the latest one.
            lastHoldReached = reached;
            Debug.Log("SelfTest: the hold on " + what
                      + (reached ? " reached it" : " did not reach it; the test holds it") + ".");
            if (!reached)
                bootstrap.Interface.HoldForTest(element);
            yield return Frames(3);
        }

        // The pouch list by touch: Assign opens it, a tap on a tile puts a carried species that no
        // slot holds into the target slot, and Done closes it. The slot is put back afterwards.
        private IEnumerator PouchListSteps()
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            var view = ViewModelNow();
            // Picks the first carried species that no slot holds. If every carried species is
            // already in a slot, this is null, and the step fails and ends.
            var species = view.Carried.FirstOrDefault(c =>
                view.Pouch.All(p => p.Species != c.Species))?.Species;
            Check(species != null, "the player carries a species that no slot holds");
            if (species == null)
                yield break;
            // The pouch strip as it rests, before anything below moves it.
            if (Hud.Frame5)
            {
                CheckFrame5PouchStrip("the touch pouch", 5);
                CheckPouchStripTakesTaps("the touch pouch");
            }

            // The list sliding up is sampled every frame from before Assign's tap, so its first
            // frames are caught too.
            var slide = new PouchSlideSamples();
            // The sampler starts before Assign is tapped so the slide's first frames are caught.
            // It runs alongside this coroutine and writes into slide.
            var sampler = Hud.Frame5 ? StartCoroutine(SamplePouchListSlide(hud, slide)) : null;
            try
            {
                yield return TapInterface(FrameCell("frame-assign"), "Assign");
                yield return WaitFor(() => hud.PouchListShown, 3f);
                Check(hud.PouchListShown, "Assign opens the pouch list");
                hud.ForceRefresh();
                // With Frame5 on, this waits up to 3 s for the sampler to finish. If it has not,
                // the finally block stops it, Done stays false, and CheckPouchListSlide reports
                // that.
                if (Hud.Frame5)
                    yield return WaitFor(() => slide.Done, 3f);
                else
                    yield return Frames(6);
            }
            finally
            {
                // Stops the sampler once the wait ends, whether or not it has set Done.
                if (sampler != null)
                    StopCoroutine(sampler);
            }
            if (Hud.Frame5)
                CheckPouchListSlide(slide);

            if (Hud.Frame5)
            {
                // The list at rest: its window, the target slot's ring and the Sort button's words.
                yield return WaitFor(() => hud.PouchListShown && hud.PouchListSettled, 2f);
                Check(hud.PouchListShown && hud.PouchListSettled,
                    $"the touch pouch: the list's slide ends with the list open ({hud.PouchListSlideSeconds:0.##} s)");
                yield return CheckFrame5PouchWindow("the touch pouch");
                // Exactly one element may carry fr5-slot-target. With zero or several, ring stays
                // null and the check fails, logging the count.
                var targets = hud.InterfaceRoot.Query(null, "fr5-slot-target").ToList();
                var ring = targets.Count == 1 ? targets[0].Q(null, "fr-slot-ring") : null;
                Check(ring != null && Frame5Shows(ring),
                    $"the touch pouch: the list's target slot shows its ring ({targets.Count} target slots)");
                var sort = hud.InterfaceRoot.Q<Button>("pouch-sort");
                var sortWords = sort?.Q<Label>(null, "fr5-list-button-word");
                Check(sortWords != null
                        && sortWords.text.StartsWith("Sort: "),
                    $"the touch pouch: Sort's words start with \"Sort: \" ({sortWords?.text})");
            }

            // The slot's species before the tap, null for an empty slot, decides how the slot is
            // put back at the end.
            var target = hud.PouchListTarget;
            var before = view.Pouch.FirstOrDefault(p => p.SlotId == target)?.Species;
            // The tile of the carried species.
            var tile = FrameCell($"pouch-tile-{species}");
            // A tile below the scroller's view is paged into view before the tap.
            if (tile?.GetFirstAncestorOfType<ScrollView>() is { } tiles)
            {
                tiles.ScrollTo(tile);
                yield return Frames(3);
            }
            yield return TapInterface(tile, "the tile of " + species, true);
            // The view model is fetched afresh on each poll rather than reusing view, for up to 10
            // s.
            yield return WaitFor(() => ViewModelNow().Pouch
                .FirstOrDefault(p => p.SlotId == target)?.Species == species, 10f);
            Check(ViewModelNow().Pouch.FirstOrDefault(p => p.SlotId == target)?.Species == species,
                "a tile puts " + species + " in the target slot, " + target);

            if (Hud.Frame5)
                yield return Frame5ClosePouchList("the touch pouch");
            else
                yield return TapInterface(FrameCell("frame-assign"), "Done");
            // Waits up to 3 s for the list to close before checking.
            yield return WaitFor(() => !hud.PouchListShown, 3f);
            Check(!hud.PouchListShown, "Done closes the pouch list");
            // Back as it was, or a verify run's pouch would grow a species every pass.
            if (before != null)
                controller.AssignPouch(target, before);
            else
                controller.ClearPouch(target);
            // Waits up to 10 s for the controller's pending session work to drain, so the restored
            // slot is settled before anything reads the pouch again.
            yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
        }

        // The list sliding up, sampled every frame until it settles or five seconds pass. The rows'
        // own world bound is read, so rows drawn past the window's foot show.
        private IEnumerator SamplePouchListSlide(Hud hud, PouchSlideSamples slide)
        {
            // If the list, its rows or the strip is missing, the loop never runs and Done is set
            // with no samples, which the slide check then fails.
            var list = hud.InterfaceRoot.Q("frame5-pouch-list");
            var rows = list?.Q(null, "fr5-list-rows");
            var pouch = hud.Frame5PouchStripForTest;
            // Unscaled time keeps the 5 s limit in real seconds whatever the game's time scale is.
            var start = Time.unscaledTime;
            while (list != null && rows != null && pouch != null
                   && Time.unscaledTime - start < 5f)
            {
                // The settled frame ends sampling without being sampled itself. Frames before the
                // list shows are skipped and not counted.
                if (hud.PouchListShown && hud.PouchListSettled)
                    break;
                if (hud.PouchListShown)
                    SamplePouchListFrame(list, rows, pouch, slide);
                yield return null;
            }
            // Done is set only when the loop ends on its own; a StopCoroutine before that leaves
            // it false.
            slide.Done = true;
        }

        private static void SamplePouchListFrame(VisualElement list, VisualElement rows,
            VisualElement pouch, PouchSlideSamples slide)
        {
            var worldBound = list.worldBound;
            // A list with no height yet, or a NaN height, is skipped and not counted.
            if (worldBound.height <= 0f || float.IsNaN(worldBound.height))
                return;
            // The strip's top edge is the foot the window must not pass. UI y grows downward, so a
            // positive difference means the window reaches below it.
            var footYMax = pouch.worldBound.yMin;
            var clipsDraw = list.style.overflow.value == Overflow.Hidden;
            slide.Sliding++;
            // Clips stays true only while every sampled frame clipped.
            slide.Clips &= clipsDraw;
            // WorstFoot keeps the largest overshoot across frames. A window bottom at 610 with the
            // strip's top at 600 gives 10, well past the 0.5 allowed.
            slide.WorstFoot = Mathf.Max(slide.WorstFoot, worldBound.yMax - footYMax);
            // When the window clips, rows beyond its bottom are hidden, so their drawn foot is
            // capped at the window's bottom. Otherwise the rows' own bottom counts.
            var drawn = clipsDraw ? Mathf.Min(rows.worldBound.yMax, worldBound.yMax) : rows.worldBound.yMax;
            slide.WorstRows = Mathf.Max(slide.WorstRows, drawn - footYMax);
            // Risen keeps the largest translate.y of the rows, meaning how far below their resting
            // place they were drawn. It is logged, not checked.
            slide.Risen = Mathf.Max(slide.Risen, rows.resolvedStyle.translate.y);
        }

        private void CheckPouchListSlide(PouchSlideSamples slide)
        {
            Debug.Log($"SelfTest: the touch pouch's slide: {slide.Sliding} frames sampled while it " +
                      $"slid, the rows at most {slide.Risen:0.##} pt below their place, the " +
                      $"window's foot at most {slide.WorstFoot:0.##} pt and the rows' drawn foot " +
                      $"at most {slide.WorstRows:0.##} pt below the strip's top, the window clips: " +
                      $"{slide.Clips}.");
            // Fails when the sampler was stopped early or never saw a mid-slide frame, for example
            // when the list is already settled on its first shown frame.
            Check(slide.Done && slide.Sliding > 0,
                $"the touch pouch: the sampler saw the list mid-slide ({slide.Sliding} frames, " +
                $"done {slide.Done})");
            // Half a point of overshoot is allowed. Sliding > 0 is repeated so that an empty
            // sample set, whose maxima prove nothing, fails here too.
            Check(slide.Sliding > 0 && slide.WorstFoot <= 0.5f && slide.WorstRows <= 0.5f,
                $"the touch pouch: through the slide, the window's foot and what its rows draw " +
                $"stay at the strip's top, so no row draws over the pouches ({slide.Sliding} " +
                $"frames; the foot at most {slide.WorstFoot:0.##} pt below the strip's top, the " +
                $"rows {slide.WorstRows:0.##} pt, the window clips {slide.Clips})");
        }

        // A finger anywhere on the pouch strip must touch the strip or what it holds, never nothing
        // and never what lies beneath it: a grid of points across the strip, each picked.
        private void CheckPouchStripTakesTaps(string state)
        {
            var strip = bootstrap.Interface.Frame5PouchStripForTest;
            // A hidden strip is one failed check, and no points are probed.
            if (!Frame5Shows(strip))
            {
                Check(false, state + ": the pouch strip shows");
                return;
            }
            var rect = strip.worldBound;
            var touched = 0;
            string failure = null;
            // Columns run every 2 points, starting 1 point inside each side, and each column
            // probes the top, middle and bottom. A strip 100 wide gives 49 columns, 147 probes.
            // Probing stops at the first failure.
            for (var x = rect.xMin + 1f; x < rect.xMax - 1f && failure == null; x += 2f)
            {
                foreach (var y in new[] { rect.yMin + 1f, rect.center.y, rect.yMax - 1f })
                {
                    var probe = new Vector2(x, y);
                    // panel.Pick returns the topmost pickable element under the point, or null.
                    var picked = strip.panel.Pick(probe);
                    // A pick of the strip itself counts. Nothing, or an element that encloses the
                    // strip, fails because the tap would reach what lies beneath. Any other
                    // element passes without being counted.
                    if (picked == strip)
                    {
                        touched++;
                    }
                    else if (picked == null || picked.Contains(strip))
                    {
                        failure = $"({x:0.#}, {y:0.#}) picks {(picked?.name ?? "nothing")}";
                        // break leaves the y loop, and the set failure ends the column loop, so
                        // only the first failing point is reported.
                        break;
                    }
                }
            }
            Check(touched > 0 && failure == null,
                $"{state}: a finger on the pouch strip around the slots touches the strip, never " +
                $"the field ({touched} points on the strip; {failure ?? "none through"}; the strip {rect})");
        }

        private IEnumerator SlowFrameTapChecks(
            IReadOnlyList<SiteData.Cell> cells, Action<SiteData.Cell> frameOn)
        {
            // Runs the slow-frame taps and then the slow-update taps on the same hexes, with
            // frameOn called on each hex before it is tapped.
            yield return SlowFrameTaps(cells, frameOn);
            yield return SlowUpdateTaps(cells, frameOn);
        }

        // Taps that land and lift inside one slow frame, the way a finger does on a slow phone: an
        // 80 ms tap is injected and the frame is then held up for 250 ms. Each must select the
        // tapped hex.
        private IEnumerator SlowFrameTaps(
            IReadOnlyList<SiteData.Cell> cells, Action<SiteData.Cell> frameOn)
        {
            var controller = bootstrap.Controller;
            var camera = bootstrap.CameraController;
            var gestures = camera.Touches;
            var finger = new SlowTapInjector(touchscreen);
            var frames = new List<int>();
            string failure = null;
            try
            {
                // cells must not be empty, since i % 0 throws. With two hexes, the five taps go to
                // hexes 0, 1, 0, 1, 0.
                for (var i = 0; i < 5 && failure == null; i++)
                {
                    var cell = cells[i % cells.Count];
                    // Each tap starts from no selection, so any selection that follows comes from
                    // this tap.
                    controller.Deselect();
                    frameOn(cell);
                    yield return Frames(2);
                    // Waiting out the double-tap window plus 0.1 s of real time keeps this tap
                    // from pairing with the previous one.
                    var quietUntil = Time.realtimeSinceStartup + gestures.DoubleTapSeconds + 0.1f;
                    while (Time.realtimeSinceStartup < quietUntil)
                        yield return null;

                    var pixel = ScreenOf(cell);
                    // A point under the interface would be taken by it, so the run stops with a
                    // failure that names the cover rather than the tap.
                    if (camera.ScreenPointBlocked(pixel))
                    {
                        failure = $"slow-frame taps: the interface covers hex {cell.index} at {pixel}";
                        break;
                    }
                    var before = controller.SelectionVersion;
                    // 0.08 is the tap's length in seconds. Passing null gives no stall callback,
                    // unlike SlowUpdateTaps.
                    finger.Tap(NextInterfaceTouch(), pixel, 0.08, null);
                    // The slow frame: the tap was down and up inside it.
                    Thread.Sleep(250);
                    var firstFrame = Time.frameCount;
                    // Selection is awaited for up to 3 s of real time, one frame at a time.
                    var selectBy = Time.realtimeSinceStartup + 3f;
                    while (controller.SelectionVersion == before && Time.realtimeSinceStartup < selectBy)
                        yield return null;

                    // Failures are tested in order: the injector must report a land and lift
                    // within the first input update, then a selection must have happened, then it
                    // must be exactly the tapped hex.
                    if (!finger.LiftedOnFirstUpdate)
                        failure = $"slow-frame taps: tap {i + 1} of {5} on {cell.index} did not " +
                            "land and lift in one input update";
                    else if (controller.SelectionVersion == before)
                        failure = $"slow-frame taps: tap {i + 1} of {5} on {cell.index} at {pixel}, " +
                            $"with a {250} ms frame, selected nothing in {3f} s (a missed tap)";
                    else if (!(controller.Selection.Count == 1
                        && controller.Selection.Contains(cell.index)))
                        failure = $"slow-frame taps: tap {i + 1} of {5} on {cell.index} at {pixel} " +
                            $"selected [{string.Join(",", controller.Selection)}], not {cell.index}";
                    // The frame count to selection is recorded for the log, even for a failed tap.
                    frames.Add(Time.frameCount - firstFrame);
                }
            }
            finally
            {
                // The injector is disposed whether the loop finishes or breaks early.
                finger.Dispose();
            }
            controller.Deselect();
            yield return Frames(2);
            Check(failure == null,
                $"slow-frame taps: {5} taps of {80d:0} ms inside {250} ms frames each selected " +
                $"the tapped hex ({failure ?? "in " + string.Join(", ", frames) + " frames"})");
        }

        // Taps followed by a 700 ms stall before the gestures run: each must still select the
        // tapped hex and never become a long press.
        private IEnumerator SlowUpdateTaps(
            IReadOnlyList<SiteData.Cell> cells, Action<SiteData.Cell> frameOn)
        {
            var controller = bootstrap.Controller;
            var camera = bootstrap.CameraController;
            var hud = bootstrap.Interface;
            var gestures = camera.Touches;
            var finger = new SlowTapInjector(touchscreen);
            // hostRetries is shared across all three taps, so the whole run allows at most four
            // retries, not four per tap.
            var hostRetries = 0;
            string failure = null;
            try
            {
                for (var i = 0; i < 3 && failure == null; i++)
                {
                    var cell = cells[i % cells.Count];
                    controller.Deselect();
                    frameOn(cell);
                    yield return Frames(2);
                    var quietUntil = Time.realtimeSinceStartup + gestures.DoubleTapSeconds + 0.1f;
                    while (Time.realtimeSinceStartup < quietUntil)
                        yield return null;

                    var pixel = ScreenOf(cell);
                    if (camera.ScreenPointBlocked(pixel))
                    {
                        failure = $"the interface covers hex {cell.index} at {pixel}";
                        break;
                    }
                    var before = controller.SelectionVersion;
                    var stalled = false;
                    // Tap returns the down's event time. The closure reads the local stalled
                    // whenever it is called, so it sees the changes made below.
                    var down = finger.Tap(NextInterfaceTouch(), pixel, 0.08, () => stalled);
                    // One update after the down, to see how long the host took to get here.
                    yield return null;
                    // How long after the down this first update came. With a long press at 0.5 s,
                    // an update 0.6 s late means the host itself held the finger past a long
                    // press.
                    var downHeld = TouchReader.EventTime - down;
                    if (downHeld >= gestures.LongPressSeconds && hostRetries < 4)
                    {
                        // The host stalled before this update, so the tap really was held past a
                        // long press: try this tap again, at most four times in all.
                        hostRetries++;
                        stalled = true;
                        Debug.Log(
                            $"SelfTest: slow-update taps: the pre-stall frame took {downHeld:0.00} s (>= {gestures.LongPressSeconds:0.00} s); retrying tap {i + 1}.");
                        yield return Frames(2);
                        if (hud != null && hud.HoldMenuShown)
                        {
                            hud.CloseHoldMenuForTest();
                            yield return Frames(2);
                        }
                        // i-- against the loop's i++ repeats the same tap on the same hex. Once
                        // the four retries are spent, a slow host frame goes on to the stall and
                        // is judged like any other tap.
                        i--;
                        continue;
                    }
                    // Coroutines resume after Update and before LateUpdate, so sleeping here
                    // stalls the frame between the two, long after the 80 ms tap has lifted.
                    Thread.Sleep(700);
                    stalled = true;
                    var holdMenu = false;
                    var selectBy = Time.realtimeSinceStartup + 3f;
                    while (controller.SelectionVersion == before
                        && !holdMenu && Time.realtimeSinceStartup < selectBy)
                    {
                        yield return null;
                        // The wait ends at once when the camera reports a long press, and that
                        // outcome is judged before the selection.
                        holdMenu = camera.TouchLongPress != null;
                    }
                    if (holdMenu)
                        failure = $"tap {i + 1} of {3} on {cell.index} at {pixel}, " +
                            $"down {80d:0} ms with a {700} ms stall before LateUpdate, " +
                            "became a long press";
                    else if (controller.SelectionVersion == before)
                        failure = $"tap {i + 1} of {3} on {cell.index} at {pixel}, " +
                            $"with a {700} ms stall before LateUpdate, selected nothing in {3f} s";
                    else if (!(controller.Selection.Count == 1
                        && controller.Selection.Contains(cell.index)))
                        failure = $"tap {i + 1} of {3} on {cell.index} at {pixel} " +
                            $"selected [{string.Join(",", controller.Selection)}], not {cell.index}";
                }
            }
            finally
            {
                finger.Dispose();
            }
            // A hold menu left open by a failed tap is closed before the last check.
            if (hud != null && hud.HoldMenuShown)
            {
                hud.CloseHoldMenuForTest();
                yield return Frames(2);
            }
            controller.Deselect();
            yield return Frames(2);
            Check(failure == null,
                $"slow-update taps: {3} taps of {80d:0} ms behind a {700} ms stall " +
                $"before LateUpdate each selected the tapped hex, with no long press" +
                $"{(failure != null ? " (" + failure + ")" : "")}");
        }

        // Whether the stick, which draws out to 122% of its ring, is clear of the interface: every
        // 3 degrees, points every 3 px out to 130% of its ring are tried, and the nearest one on a
        // control is reported. A control beyond the drawn radius does not count.
        private static bool StickClearOfInterface(Hud hud, TouchStick stick, Vector2 middle,
            out Vector2? control)
        {
            // With RingPixels of 100, the stick draws to 122 px and the scan reaches just past
            // 130. Distances 0, 3 … 129 are tried on each of 120 rays.
            var drawnRadius = 1.22f * stick.RingPixels;
            var reach = 1.3000001f * stick.RingPixels;
            var nearest = float.PositiveInfinity;
            control = null;
            for (var angle = 0; angle < 360; angle += 3)
            {
                // distance < nearest stops each later ray short of the closest hit so far, so
                // nearest ends as the smallest hit over all rays and control holds its point.
                for (var distance = 0f; distance <= reach && distance < nearest; distance += 3f)
                {
                    var point = middle + new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad),
                        Mathf.Sin(angle * Mathf.Deg2Rad)) * distance;
                    if (!hud.InterfaceAt(point))
                        continue;
                    nearest = distance;
                    control = point;
                    break;
                }
            }
            if (control != null)
                Debug.Log($"SelfTest: the nearest control to the stick at {middle} is at {control}, " +
                          $"{nearest:0} px from its middle (it draws to {drawnRadius:0} px and keeps " +
                          $"{reach:0} px clear at its samples)");
            // A hit beyond the drawn radius is logged but then dropped. With a ring of 100, a
            // control at 126 px still leaves the stick clear, while one at 120 px does not.
            if (nearest > drawnRadius)
                control = null;
            return control == null;
        }
    }
}
