/*
 * Runs self-checks of the touch interface from inside the game and records each result through
 * Check with a message that carries the measured numbers. The checks read elements' world bounds
 * and resolved styles after layout and compare them against the Frame5Layout tiers, within a slack
 * of about one screen pixel taken from the panel's scale. Panel.Pick is called at chosen points to
 * confirm that a finger there reaches the intended element. BandPictures switches the simulated
 * device in turn, refreshes the interface and captures a picture, then restores the layout it
 * found. The remaining helpers find planes under screen points, groups of site cells and cell
 * spacing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// Checks the game runs on itself.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Where a screen point's ray meets a plane through a point, or null where it runs parallel.</summary>
        private static Vector3? PlaneHit(Camera camera, Vector3 target, Vector2 screen)
        {
            // The ray starts at the camera and passes through the given screen point, in pixels.
            var ray = camera.ScreenPointToRay(screen);
            // The plane is horizontal (its normal is up) at the target's height, so the hit lands
            // on the target's level.
            var plane = new Plane(Vector3.up, target);
            // Unity's Plane.Raycast returns false for a parallel ray and also for a plane behind
            // the ray's origin, so both cases give null.
            return plane.Raycast(ray, out float distance) ? ray.GetPoint(distance) : null;
        }

        /// <summary>The Cancel band the button's verb declared, or null where it declared none.</summary>
        private CancelBand BandOf(string button) => Element(e => e is CancelBand && e.name == button + "-cancel") as CancelBand;

        /// <summary>How far over an exactly sized measurement a width or height can be once rounded to the device's pixels.</summary>
        private float TouchSizeSlack() => Mathf.Max(.5f, 1f / Mathf.Max(.1f, bootstrap.Interface.Panel?.scale ?? InterfaceLayout.Scale()) + .1f);

        /// <summary>Taps on the framed button above the band's red part, and says where that is.</summary>
        private IEnumerator TapAboveBand(string button, string what)
        {
            var cell = FrameCell(button);
            var band = BandOf(button);
            // Horizontally the point is the cell's centre, and vertically it is half of band.Above
            // below the cell's top. For example, a cell top at 100 with Above 20 gives y 110. If
            // the cell or the band is missing, no point is passed.
            var point = cell != null && band != null ? (Vector2?)new Vector2(cell.worldBound.center.x, cell.worldBound.yMin + band.Above / 2f) : null;
            // The check is recorded before the tap, so a missing band fails but the tap is still
            // attempted.
            Check(band != null, $"{what}: the button shows its Cancel band, so the tap goes above it");
            yield return TapInterface(cell, what, false, false, point);
        }

        /// <summary>Proves a Cancel band is red, carries the word and reaches its host's lower part along the host's left: the touch area
        /// as drawn from the shared split (the part above it first, so the button's whole touch reaches it), a pixel over in measure,
        /// the red the host's lower 30 % (the pixel tolerance allowed on top), flush to the host's left edge, the word inside the red,
        /// the picks reaching the band over the red as much as over the area above, and the host keeping its pointer.</summary>
        private void CheckBand(string button, string what)
        {
            var cell = FrameCell(button);
            var band = BandOf(button);
            Check(cell != null && band != null, $"{what} shows its Cancel band while its job runs");
            // Every step after this reads the cell and the band, so it stops once the failure is
            // recorded.
            if (cell == null || band == null) return;
            // The tiers always come from the tablet layout, whatever layout is currently
            // simulated.
            var tiers = Frame5Layout.TiersOf(InterfaceLayout.Tablet);
            var area = band.worldBound;
            var host = band.parent.worldBound;                          // the touch's channel, so what is above it too
            var above = area.yMin - host.yMin;                          // what reaches the host above the band
            // Reach runs from the host's top to the band's foot. This is the space shared by the
            // part above the band and the band itself.
            var reach = above + area.height;
            // When reach holds two full touch sizes, the part above gets a full Touch. Otherwise
            // it gets half the reach, capped at Touch. With Touch 44, a reach of 100 asks for 44
            // above, and a reach of 60 asks for 30.
            var touch = reach >= 2f * tiers.Touch ? tiers.Touch : Mathf.Min(tiers.Touch, reach / 2f);
            // The band needs a full Touch when there is room for two, and only tiers.Badge
            // otherwise.
            var redone = reach >= 2f * tiers.Touch ? tiers.Touch : tiers.Badge;
            var pixel = TouchSizeSlack();                               // rounding to pixels moves a width or height by less than one
            // Heights may fall short by up to a pixel of rounding, but the width must match the
            // host's within 1 pt.
            Check(above >= touch - pixel && area.height >= redone - pixel && Mathf.Abs(area.width - host.width) < 1f,
                $"{what}: the part above the band and the band's touch area take what CancelBand.Split promises (above {above:0.#} pt of {touch:0.#}, the band {area.height:0.#} pt of {redone:0.#}, {area.width:0} of {host.width:0} pt wide; red {band.Drawn:0.#} of {host.height:0} pt)");
            // The red is the band's child with the fill class. Its absence fails the next check.
            var drawn = band.Q(className:"cancel-band-fill");
            // A missing fill becomes Rect.zero, so the later checks fail instead of throwing.
            var red = drawn?.worldBound ?? Rect.zero;
            // Both left edges must be within 1 pt of the host's left, and the red's foot must be
            // within ClickRiseRatio of the host's foot.
            Check(drawn != null && Mathf.Abs(area.xMin - host.xMin) < 1f && Mathf.Abs(red.xMin - host.xMin) < 1f
                && Mathf.Abs(red.yMax - host.yMax) < ClickRiseRatio,
                $"{what}: the red lies on the host's lower edge, flush left and right (the band {area.xMin - host.xMin:0.#} pt and the red {red.xMin - host.xMin:0.#} pt from the host's left, the red's foot {red.yMax - host.yMax:0.#} pt below the host's)");
            // Sway is the cap on the red's height, taken as SwayCalmLevel of the host's height.
            var sway = SwayCalmLevel * host.height;
            // Due is the least red height: the cap, or less when the band's top lies nearer the
            // host's foot. With sway 30, a band top 40 pt above the foot gives due 30, and a top
            // 20 pt above gives 20.
            var due = Mathf.Min(sway, host.yMax - area.yMin);
            // This is the same pixel slack as TouchSizeSlack but without its half-point floor. At
            // a panel scale of 2 it is 0.6 pt.
            var slack = 1f / Mathf.Max(.1f, bootstrap.Interface.Panel?.scale ?? InterfaceLayout.Scale()) + .1f;
            // The red may start at most half a slack above the band's touch area.
            Check(red.height <= sway + slack && red.height >= due - slack && red.yMin >= area.yMin - slack / 2f,
                $"{what}: the red is the host's lower 30 % ({red.height:0.#} pt of {host.height:0.#}, {red.height / Mathf.Max(1f, host.height):P0}; at most {sway:0.#} pt and a {slack - .1f:0.##} pt pixel), inside the band's touch area (its top {red.yMin - area.yMin:0.#} pt under the touch area's)");
            var background = drawn?.resolvedStyle.backgroundColor ?? Color.clear;
            // Red means nearly opaque, with the red channel above both green and blue by more than
            // DecorFarMostInOneBin.
            Check(background.a > .9f && background.r > background.g + DecorFarMostInOneBin && background.r > background.b + DecorFarMostInOneBin,
                $"{what}: the band is red ({background})");
            Check(band.DrawnOpacity > .99f,
                $"{what}: the band is drawn at full strength (opacity {band.DrawnOpacity:0.##}; the verb faded {band.parent.ClassListContains("fr-dim")})");
            var name = cell.Q<Label>(className:"fr-slot-name");
            // The slot name is optional. It is only checked when the cell has one.
            if (name != null) Check(name.resolvedStyle.visibility == Visibility.Hidden,
                $"{what}: the slot's name is hidden under the band (\"{name.text}\")");
            var word = band.WordLabel;
            // Undefined measure modes give the text's natural width, with no wrapping or clipping.
            var wordWidth = word.MeasureTextSize(word.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
            var wordCentre = word.worldBound.center.y;
            // The font may sit a hundredth under tiers.Least to allow for float rounding. The word
            // must also leave 2 pt on each side of the cell's width on average, and its line's
            // middle must lie inside the red.
            Check(word.text == "Cancel" && band.WordFits && word.resolvedStyle.fontSize >= tiers.Least - .01f
                && wordWidth <= cell.worldBound.width - 4 && wordCentre > red.yMin && wordCentre < red.yMax,
                $"{what}: the band reads Cancel inside the red (\"{word.text}\" at {word.resolvedStyle.fontSize:0} pt, {wordWidth:0} pt wide, fits {band.WordFits}; its line's middle {wordCentre - red.yMin:0.#} pt into the {red.height:0.#} pt red)");
            // The picks: on the red itself, over the area above it, and the button under that.
            var panel = band.panel;
            // This is the centre of the whole touch area, which can sit above the red.
            var overRed = panel.Pick(area.center);
            // The same column, at the red's own middle.
            var onRed = panel.Pick(new Vector2(area.center.x, red.center.y));
            // A pick can land on a child such as the label or the fill, so any element under this
            // band counts.
            Check(onRed == band || onRed?.GetFirstAncestorOfType<CancelBand>() == band,
                $"{what}: a finger on the red part reaches the band (picked '{onRed?.name}')");
            if (red.yMin - area.yMin > 2) // the red is not the whole band; a finger just over its top is as much the band's
            {
                // This point lies midway between the band's top and the red's top, in the band's
                // uncoloured part.
                var onBand = panel.Pick(new Vector2(area.center.x, (area.yMin + red.yMin) / 2));
                Check(onBand == band || onBand?.GetFirstAncestorOfType<CancelBand>() == band,
                    $"{what}: a finger just over the red reaches the band ({red.yMin - area.yMin:0.#} pt of the band over the red; picked '{onBand?.name}')");
            }
            // This point lies in the cell halfway down the part above the band, where a finger
            // must still reach the button.
            var fingerOut = panel.Pick(new Vector2(cell.worldBound.center.x, cell.worldBound.yMin + above / 2));
            Check(overRed == band || overRed?.GetFirstAncestorOfType<CancelBand>() == band,
                $"{what}: a finger on the band reaches the band (picked '{overRed?.name}')");
            // The cell itself or any element under that button counts.
            Check(fingerOut == cell || fingerOut?.GetFirstAncestorOfType<Button>() == cell,
                $"{what}: a finger above the band reaches the button (picked '{fingerOut?.name}')");
        }

        /// <summary>Two cells' centres, in metres along the ground.</summary>
        private static float MetresApart(SiteData.Cell a, SiteData.Cell b) =>
            Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));

        /// <summary>The first start whose group holds at least <paramref name="least"/> cells, with the groups seen on the way, as
        /// "index (size)".</summary>
        private static (SiteData.Cell Start, List<SiteData.Cell> Group, List<string> Size) FirstWithGroup(
            IEnumerable<SiteData.Cell> starts, Func<SiteData.Cell, List<SiteData.Cell>> groupOf, int least)
        {
            // Seen holds only the groups that fell short. The qualifying group is returned
            // separately.
            var seen = new List<string>();
            foreach (var start in starts)
            {
                var group = groupOf(start);
                // The first start that qualifies ends the search, so later starts are never passed
                // to groupOf.
                if (group.Count >= least) return (start, group, seen);
                seen.Add($"{start.index} ({group.Count})");
            }
            // When no start qualifies, the result has a null start and an empty group, and seen
            // lists every start tried.
            return (null, new List<SiteData.Cell>(), seen);
        }

        /// <summary>Captures one picture on every device of the current layout's kind, then puts the simulated layout back as it was.
        /// Stops where the jobs have too little time left for a picture and the steps after it. A device that is not known is a failed
        /// check and is left out.</summary>
        private IEnumerator BandPictures(string prefix, Func<long> jobsLeftMs, bool stepAfter = true)
        {
            // When CaptureDirectory is null the routine yields nothing, and the simulated layout
            // is left untouched.
            if (CaptureDirectory == null) yield break; // no captures, nothing to wait for
            var hud = bootstrap.Interface;
            // The layout being simulated now is kept so it can be restored after the last device.
            var taken = InterfaceLayout.Simulated;
            // The device list follows whether the current layout is a tablet or a phone one.
            var names = TabletLayoutNow ? new[] { SkillsSharesDevice, "ipad-air-landscape" }
                : new[] { "iphone-xs-landscape", "iphone17-landscape", "android-small-landscape" };
            // A picture needs its own time, and the steps after it as much again; the budget grows to the longest picture taken.
            long reserveMs = 1500;
            foreach (var name in names)
            {
                // With the starting reserve of 1500 ms and stepAfter, 3000 ms must be left. After
                // a picture that took 2.2 s the reserve is 2200, so 4400 ms are needed.
                var needMs = reserveMs + (stepAfter ? reserveMs : 0);
                // The remaining time is asked for anew before each device, so the time spent on
                // earlier pictures is counted.
                var left = jobsLeftMs();
                // A break rather than a continue: once time is short, no later device is tried.
                // The restore after the loop still runs.
                if (left < needMs) { Debug.Log($"SelfTest: no {prefix} picture on {name}: the jobs end in {left} ms, under the {needMs} ms it and the steps after it need."); break; }
                // An unknown device records a failed check and moves on to the next name without
                // simulating anything.
                if (InterfaceLayout.Find(name) is not { } profile) { Check(false, $"the band pictures name a known device ({name})"); continue; }
                InterfaceLayout.Simulate(profile);
                // The refresh comes after the simulation so the picture shows the new device's
                // layout.
                hud.ForceRefresh();
                // Real time since start-up is not affected by Time.timeScale, so slowed or paused
                // play does not shrink the measure.
                var started = Time.realtimeSinceStartup;
                yield return Snapshot($"{prefix}-{name}", profile);
                var took = Time.realtimeSinceStartup - started;                      // one picture's frame and encode: the budget below keeps paying it
                // The reserve only grows, so one slow picture raises the need for every later
                // device.
                reserveMs = Math.Max(reserveMs, (long)(took * 1000));
                Debug.Log($"SelfTest: the band picture on {name} took {took:0.00} s; the jobs had {left} ms left.");
            }
            // The layout found on entry is simulated again and refreshed, and then three frames
            // are yielded before returning.
            InterfaceLayout.Simulate(taken);
            hud.ForceRefresh();
            yield return Frames(3);
        }

        /// <summary>Proves the filter's choices promise what they are read as: some are there, exactly one is the chosen one, every
        /// choice is one plate at one height with no edge of its own, the chosen one alone is filled with the selection's green at a
        /// 3:1 contrast to the others, carries the check mark and has bold words.</summary>
        private void CheckFilterChoices(VisualElement filter, string what)
        {
            // A null filter gives an empty list, which fails the first check.
            var optionChildren = filter?.Query<Button>(className:"filter-option").ToList() ?? new List<Button> { };
            var options = optionChildren;
            // The chosen choice is whichever button carries the active class.
            var chosen = options.Where(c => c.ClassListContains("active")).ToList();
            Check(options.Count >= 2 && chosen.Count == 1, $"{what}: one choice is the chosen one ({chosen.Count} of {options.Count})");
            // The steps below take the one chosen choice and the first of the others, so they need
            // at least two choices and exactly one chosen.
            if (options.Count < 2 || chosen.Count != 1) return;

            var pick = chosen[0];
            var other = options.Where(c => c != pick).ToList();
            var heights = options.Select(c => c.layout.height).ToList();
            var slack = TouchSizeSlack();
            // The heights may spread by at most the slack, and the shortest may fall under
            // Frame5Layout.Touch by that slack. With Touch 44 and slack 0.6, a height of 43.4
            // passes.
            Check(heights.Max() - heights.Min() <= slack && heights.Min() >= Frame5Layout.Touch - slack,
                $"{what}: every choice is one height, at least {Frame5Layout.Touch} pt ({string.Join(", ", heights.Select(h => h.ToString("0.#")))}; {slack:0.#} pt of slack for the pixel grid)");
            var plate = pick.resolvedStyle.backgroundImage;
            // Every plate is compared with the chosen one's image, and the edge test reads only
            // the top border's width.
            Check(options.All(c => c.resolvedStyle.backgroundImage == plate) && options.All(c => c.resolvedStyle.borderTopWidth == 0),
                $"{what}: every choice is the same plate, with no edge of its own");
            // Near ignores alpha and allows a small difference on each colour channel.
            bool Near(Color a, Color b) =>
                Mathf.Abs(a.r - b.r) < .006f && Mathf.Abs(a.g - b.g) < .006f && Mathf.Abs(a.b - b.b) < .006f;
            var green = UiPalette.Color("selection");
            var filled = pick.resolvedStyle.unityBackgroundImageTintColor;
            // The first unchosen choice sets the reference tint. Every other unchosen choice must
            // equal it exactly.
            var otherFill = other[0].resolvedStyle.unityBackgroundImageTintColor;
            var contrast = ColorVision.Contrast(filled, otherFill);
            Check(Near(filled, green) && other.All(c => c.resolvedStyle.unityBackgroundImageTintColor == otherFill) && contrast >= 3,
                $"{what}: the chosen choice alone is filled with the selection's green ({filled} against {green}; the others {otherFill}, {contrast:0.#} to 1)");
            // Only shown marks count, so hidden marks on the unchosen choices do not raise the
            // count.
            var marks = filter.Query(className:"filter-option-check").ToList().Where(Frame5Shows).ToList();
            // The single mark must be a direct child of the chosen choice, have width, and have
            // its centre inside that choice.
            Check(marks.Count == 1 && marks[0].parent == pick && marks[0].worldBound.width > 0 && pick.worldBound.Contains(marks[0].worldBound.center),
                $"{what}: the chosen choice alone has the check mark ({marks.Count} marks)");
            // Bold is read from the w7 class alone.
            Check(pick.ClassListContains("w7") && other.All(c => !c.ClassListContains("w7")),
                $"{what}: the chosen choice's words alone are bold");
        }

        /// <summary>
        /// This is true only on Frame5 with an interface that is in its phone or tablet layout. The
        /// pattern also guards against a null interface.
        /// </summary>
        private bool OnTouchFrame => Hud.Frame5 && bootstrap.Interface is { } intf && (intf.PhoneLayout || intf.TabletLayout);
    
        /// <summary>Proves the question's words stand 14 pt off the box's sides, measured from every visible text element on the box:
        /// left and right for every word, the top for the highest one and the foot for the lowest one outside a scroll. Every side
        /// allows a screen pixel plus half a point of rounding.</summary>
        private void CheckQuestionInset(VisualElement box, string what)
        {
            // A missing or hidden box is a failed check, not a skip.
            if (box == null || !Frame5Shows(box))
            {
                Check(false, $"{what}: the question shows, for its inset");
                return;
            }
            var bounds = box.worldBound;
            // This is one screen pixel in points. At 3 pixels per point it is 0.33, which makes
            // epsilon 0.83 and the least allowed inset 13.17 pt.
            var pixel = 1f / Mathf.Max(.01f, box.panel?.scaledPixelsPerPoint ?? 1);
            var epsilon = pixel + .5f;
            // The shown text on the box.
            var parts = box.Query<TextElement>().ToList()
                .Where(e => e != box && Frame5Shows(e) && !string.IsNullOrEmpty(e.text) && e.worldBound.width > 0).ToList();
            // A box with no visible text fails, because nothing could be measured.
            if (parts.Count == 0) { Check(false, $"{what}: the question has words, for its inset"); return; }
            // Words inside a scroll are clipped by it, so only the words outside every scroll are measured against the box's foot.
            var parents = parts.Where(p => p.GetFirstAncestorOfType<ScrollView>() == null).ToList();
            // Each entry holds the side, the word measured and its clearance in points. A negative
            // clearance means the word runs past the box.
            var clearance = new List<(string Edge, string Word, float Got)>();
            foreach (var part in parts)
            {
                // Every part is measured against both sides.
                clearance.Add(("left", part.text, part.worldBound.xMin - bounds.xMin));
                clearance.Add(("right", part.text, bounds.xMax - part.worldBound.xMax));
            }
            // The top is measured from the highest part, including any part inside a scroll.
            var top = parts.OrderBy(p => p.worldBound.yMin).First();
            clearance.Add(("top", top.text, top.worldBound.yMin - bounds.yMin));
            // The foot is measured only when some word lies outside every scroll.
            if (parents.Count > 0)
            {
                var foot = parents.OrderByDescending(p => p.worldBound.yMax).First();
                clearance.Add(("foot", foot.text, bounds.yMax - foot.worldBound.yMax));
            }
            // Only the smallest clearance decides the check. The others appear only through this
            // pick.
            var weakest = clearance.OrderBy(c => c.Got).First();
            // This log is written whether the check passes or fails.
            Debug.Log($"QuestionInset {what}: the least {weakest.Got:0.##} pt at the {weakest.Edge} (\"{weakest.Word}\"), {parts.Count} parts, the box {bounds}");
            Check(weakest.Got >= 14f - epsilon,
                $"{what}: its words and answers stand 14 pt in from its edges (the least, {weakest.Got:0.#} pt at the {weakest.Edge}, \"{weakest.Word}\")");
        }

        /// <summary>The pill and its felt (or, with glass, its clear edge) on one layout: the picture covers the pill's box plus its
        /// shadow on every side, and the pill touches the screen's top and left edges, or, off site, stands where it clears the
        /// frame's band and within 7 pt of none of it.</summary>
        private void CheckFrame5PillFelt(string state, bool offSite = false)
        {
            var root = bootstrap.Interface.InterfaceRoot;
            var screen = root.worldBound;
            var glass = bootstrap.Interface.GlassShown;
            var kind = glass ? "clear edge" : "felt";
            var pill = root.Q("frame-pill");
            // The pattern binds the edge or the felt as border. Any missing or hidden piece fails
            // the check.
            if (pill == null || !Frame5Shows(pill) || pill.Q(glass ? "frame-pill-edge" : "frame-pill-felt") is not { } border || !Frame5Shows(border))
            {
                Check(false, $"the pill and its {kind} show ({state})");
                return;
            }
            var box = pill.worldBound;
            var picture = border.worldBound;
            // The picture's own size is the box's plus the shadow's spread on every side; the clear edge draws none.
            var shadow = glass ? 0 : box.height * 0.113636374f;
            // The expected picture is the box grown by the shadow on each of its four sides.
            var felt = new Rect(box.xMin - shadow, box.yMin - shadow, box.width + 2 * shadow, box.height + 2 * shadow);
            var pixel = 1 / Mathf.Max(.01f, root.panel?.scaledPixelsPerPoint ?? 1);
            var slack = Frame5EdgeSlack();
            // Sizes get at least 1 pt, or two pixels where a pixel is wider, since rounding can
            // move both edges.
            var sizeSlack = Mathf.Max(1, 2 * pixel);
            var sized = Mathf.Abs(picture.xMin - felt.xMin) <= slack && Mathf.Abs(picture.yMin - felt.yMin) <= slack
                && Mathf.Abs(picture.width - felt.width) <= sizeSlack && Mathf.Abs(picture.height - felt.height) <= sizeSlack;
            var where = $"the box {box.xMin - screen.xMin:0.#}, {box.yMin - screen.yMin:0.#}, {box.width:0.#} by {box.height:0.#}; the {(glass ? "edge" : "picture")} {picture.xMin - screen.xMin:0.#}, {picture.yMin - screen.yMin:0.#}, {picture.width:0.#} by {picture.height:0.#}; the shadow {shadow:0.#}; edges within {slack:0.#} pt, sizes {sizeSlack:0.#}, a pixel {pixel:0.#} pt";
            // On site, the box's top-left must sit within 1 pt of the screen's top-left.
            if (!offSite)
            {
                Check((box.width > 1 && Mathf.Abs(box.xMin - screen.xMin) <= 1 && Mathf.Abs(box.yMin - screen.yMin) <= 1) && sized,
                    glass ? $"the pill's clear edge touches the screen's top and left edges and covers the pill ({state}: {where})"
                          : $"the pill's felt touches the screen's top and left edges and its picture covers the pill ({state}: {where})");
                return;
            }
            var sections = bootstrap.Interface.FrameSections;         // what the pill must stand clear of, whichever page the layout is turned to
            // The expected place is the position FrameClear.Clear returns for a pill-sized rect
            // starting at the screen's top-left.
            var place = FrameClear.Clear(sections, new Rect(screen.xMin, screen.yMin, box.width, box.height), Vector2.one, 8).position;
            // The placement may miss by a pixel, but by no less than 1 pt.
            var placed = Mathf.Max(1, pixel);
            // Null means no band lies within 7 pt. Otherwise the tuple holds the band and the
            // distance that go into the message.
            var overlap = FrameClear.Overlap(sections, box, 7f);
            var touching = overlap is { } crowd
                ? $", within {7:0} pt of the {crowd.Item1.ToString().ToLowerInvariant()} band ({crowd.Item2:0.#} pt)" : "";
            // The width, the placement, the clearance and the picture's size must all hold at
            // once.
            Check((box.width > 1 && Mathf.Abs(box.xMin - place.x) <= placed && Mathf.Abs(box.yMin - place.y) <= placed && overlap == null) && sized,
                $"Menu alone stands clear of the frame's band and its {(glass ? "clear edge" : "felt picture")} covers it ({state}: the place {place.x - screen.xMin:0.#}, {place.y - screen.yMin:0.#}{touching}; {where})");
        }

        /// <summary>A leaf element's chain to the tree's root: each element's name and first classes, its picking mode, its bounds,
        /// whether the bounds and the element hold the point, whether a passing box lets it through, and its display.</summary>
        private static string PickChain(VisualElement leaf, Vector2 point)
        {
            var chain = new List<string>();
            // The walk follows hierarchy.parent, so it also climbs through elements that hold the
            // content container, and it ends at the root.
            for (var element = leaf; element != null; element = element.hierarchy.parent)
            {
                // A PassingBox whose Passes delegate is null counts as not passing.
                var pass = element is PassingBox pass1 && (pass1.Passes?.Invoke(point) ?? false) ? " passes" : "";
                // Bounds holding the point is reported beside ContainsPoint in local coordinates,
                // because the two can disagree. An element with no name shows its type.
                chain.Add($"{(string.IsNullOrEmpty(element.name) ? element.GetType().Name : element.name)}[{string.Join(" ", element.GetClasses().Take(3))}] {element.pickingMode} bound {element.worldBound} has {element.worldBound.Contains(point)} contains {element.ContainsPoint(element.WorldToLocal(point))}{pass} display {element.resolvedStyle.display}");
            }
            // The chain reads from the leaf outwards to the root.
            return string.Join(" < ", chain);
        }

        /// <summary>Half the least distance from a cell to the cells of its 1-ring brush, or 3 where it has none.</summary>
        private float Apothem(SiteData.Cell cell) =>
            HexSelection.Brush(cell, 1, bootstrap.Site).Where(c => c != cell)
                .Select(c => Vector2.Distance(new Vector2(c.x, c.z), new Vector2(cell.x, cell.z)))
                .DefaultIfEmpty(6).Min() / 2;
    }
}
