/*
 * Runs frame-5 self-tests from a partial MonoBehaviour that reads the live bootstrap: its
 * controller, camera controller, site and interface. Frame5SelectHex drives the camera and a real
 * tap to select a hex. The CheckFrame5 methods read resolved UI Toolkit styles and world bounds of
 * live elements, or work out each device profile's rectangles from Frame5Layout without drawing
 * anything. Every result goes through Check with a message that records the measured values.
 * Frame5DecorWidestLook switches into decor mode and runs the decorations bar check for two
 * decorations before calling PhoneCaptureReset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UI = Torlavex.UI;
using Torlavex;
using Torlavex.World;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Frame one of the hexes nearest the site's middle until it shows on screen clear of the
        /// interface, move the tap off any animal standing in front of it, tap it once and check the tap
        /// selects the hex without arranging the whole frame again.</summary>
        private IEnumerator Frame5SelectHex()
        {
            var controller = bootstrap.Controller;
            SiteData.Cell cell = null;
            UnityEngine.Vector2 screen = default;
            // Takes at most three project cells, nearest the site's origin by squared x,z
            // distance: a cell at (1,0) scores 1 and one at (3,4) scores 25. The loop stops at the
            // first cell whose tap point has no animal in front of it. Otherwise cell and screen
            // keep the last cell tried.
            foreach (var candidate in bootstrap.Site.ProjectCells
                .OrderBy(c => c.x * c.x + c.z * c.z).Take(3))
            {
                cell = candidate;
                // Each nudge shifts the framed point along z by up to 45 units either way, 4 units
                // above the ground. The first nudge that puts the cell on screen and off the
                // interface ends the search; if none does, screen keeps the last projection.
                foreach (float nudge in new[] { 0f, 15f, -15f, 30f, -30f, 45f, -45f })
                {
                    bootstrap.CameraController.Frame(
                        SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z + nudge) + 4f,
                        cell.z + nudge), 120f, 0.9f, bootstrap.CameraController.Yaw);
                    // Thirty frames let the camera settle before the cell is projected to the
                    // screen.
                    yield return Frames(30);
                    screen = ScreenOf(cell);
                    if (screen.x > 0 && screen.y > 0 && screen.x < UnityEngine.Screen.width
                        && screen.y < UnityEngine.Screen.height && !bootstrap.Interface.InterfaceAt(screen)) break;
                }
                // A realtime second, unaffected by timeScale, passes before the cell is projected
                // again, so the tap point matches where the view finally rests.
                yield return new WaitForSecondsRealtime(1f);
                screen = ScreenOf(cell);
                var animal = controller.AnimalAt(screen);
                // Nothing stands in front of the middle of the hex, so this cell and point are
                // used as they are.
                if (animal == null) break;
                // The animal shares its hex, so a tap in the middle of the hex would pick the animal
                // rather than the hex; move to the part of the hex the animal does not stand over.
                var clear = GroundPointsIn(cell).Where(p =>
                    !bootstrap.Interface.InterfaceAt(p) && controller.AnimalAt(p) == null).Cast<UnityEngine.Vector2?>().FirstOrDefault();
                UnityEngine.Debug.Log($"SelfTest: the animal {animal} stands in front of the middle of hex " +
                    $"{cell.index} at {screen}; " + (clear == null
                    ? "no point of the hex is clear of it."
                    : $"the player taps the hex at {(UnityEngine.Vector2)clear}, beside it."));
                // With no clear point the next candidate is tried. If all three fail, screen stays
                // on the last middle point and the animal check below records the failure.
                if (clear != null) { screen = (UnityEngine.Vector2)clear; break; }
            }
            // Diagnostics are taken before the tap so that a failed selection can log the state
            // both before and after it.
            var before = WorldTapDiagnostics(screen);
            var hitOnTap = controller.AnimalAt(screen);
            Check(hitOnTap == null,
                $"no animal stands in front of the tap that selects a hex ({hitOnTap ?? "none"} at {screen} on {cell.index})");
            yield return NoDoubleTap();
            // The arrangement count is read just before the tap. ForceRefresh and the wait of
            // HudJobsStopAsksAbove frames give any layout pass the selection triggers time to run,
            // so the comparison catches it.
            int arrangements = bootstrap.Interface.ArrangementsForTest;
            yield return QuickTap(screen);
            bootstrap.Interface.ForceRefresh();
            yield return Frames(HudJobsStopAsksAbove);
            Check(bootstrap.Interface.ArrangementsForTest == arrangements,
                "a tap that selects a hex does not arrange the whole frame again " +
                $"({bootstrap.Interface.ArrangementsForTest - arrangements} arrangements)");
            // Diagnostics are logged only when nothing was selected, just before the check records
            // that failure.
            if (bootstrap.Controller.Selection.Count == 0)
                UnityEngine.Debug.Log($"SelfTest: the tap on hex {cell.index} selected nothing. Before it: " +
                    $"{before}. After it: {WorldTapDiagnostics(screen)}");
            Check(bootstrap.Controller.Selection.Count > 0,
                "a tap selects a hex");
        }

        /// <summary>
        /// Frame 5's top row of pills: a folded stock leaves only its handle beside the pill.
        /// </summary>
        private static string[] Frame5TopRow(UI.Hud hud) => hud.Frame5StockFoldedForTest
            ? new[] { "frame-pill", "frame-stock-handle" }
            : new[] { "frame-pill", "frame-stock", "frame-stock-handle" };

        /// <summary>
        /// True when the element stands on a panel and neither it nor anything above it is hidden or
        /// taken out of the layout.
        /// </summary>
        private static bool Frame5Shows(VisualElement element)
        {
            // An element that is null or not attached to a panel never counts as shown.
            if (element?.panel == null) return false;
            // Ancestors are walked because display None on a parent takes the child out of layout
            // even though the child's own resolved display is not None.
            for (var e = element; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden)
                    return false;
            return true;
        }

        /// <summary>
        /// The element to draw from — the element itself while it shows, or else the shown glass glyph that
        /// stands in its place. Null while neither shows.
        /// </summary>
        private static VisualElement Frame5Draws(UI.Hud hud, VisualElement element)
        {
            // A shown element is always preferred over a glyph that replaces it.
            if (Frame5Shows(element)) return element;
            if (element == null || !hud.GlassShown || !element.ClassListContains("glass-swap")) return null;
            // Takes the first GlassGlyph whose Replaces is this element and which itself shows, or
            // null if none shows.
            return hud.InterfaceRoot.Query<UI.GlassGlyph>().Where(g => g.Replaces == element)
                .ToList().FirstOrDefault(Frame5Shows);
        }

        /// <summary>
        /// The strip at frame 5: the fertilizer's amount at its cap ends inside the box the layout gives it,
        /// and the strip takes a tap, so no hex under it is selected.
        /// </summary>
        private void CheckFrame5Strip()
        {
            var hud = bootstrap.Interface;
            var screen = hud.InterfaceRoot.worldBound;
            var strip = hud.Frame5StripForTest;
            // The simulated profile's size takes precedence over the root's bounds, so the
            // expected boxes come from the same size the interface was laid out for.
            var (width, height) = InterfaceLayout.Simulated is { } sized
                ? (sized.Width, sized.Height) : (screen.width, screen.height);
            var safe = InterfaceLayout.SafeInsets(hud.Panel.scale);
            var corner = InterfaceLayout.CornerRadius(hud.Panel.scale);
            // Rest returns the expected rectangles keyed by region name, and the fertilizer box is
            // read from it below.
            var rest = Frame5Layout.Rest(width, height, safe, corner, InterfaceLayout.Tablet,
                dogs: hud.Frame5DogsShownForTest, map: hud.Frame5MapShownForTest);
            var fertiliser = hud.InterfaceRoot.Q("frame-fertilizer")?.Q<Label>(null, "fr-resource-value");
            Check(fertiliser != null, "the strip holds the fertilizer's amount");
            if (fertiliser != null)
            {
                // The cap is held in tenths and falls back to RoomyQueue when the world values or
                // the key are missing. A cap of 1234 becomes the text 123.4.
                long cap = GameplayConfig.WorldValues(World)?["fertilizer.capTenths"] ?? RoomyQueue;
                string asked = $"{cap / 10}.{cap % 10}";
                // The label's left offset from the root plus the measured width of the cap text
                // gives the right edge the widest amount would reach, in root coordinates. It may
                // pass the box's right edge by at most 1 pt.
                float widest = fertiliser.worldBound.xMin - screen.xMin
                    + fertiliser.MeasureTextSize(asked, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
                Check(widest <= rest["fertilizer"].xMax + 1f,
                    $"the fertilizer at its cap, {asked}, ends in its box ({widest}, the box {rest["fertilizer"]})");
            }
            // The strip passes only when the interface claims the point at its centre, so that tap
            // never reaches the world.
            Check(hud.InterfaceAt(PanelCenter(strip)), "the strip takes a tap, so no hex under it is selected");
        }

        /// <summary>
        /// The decorations bar at frame 5: it closes the pouch list and hides Assign, its words read against
        /// their button or card, and its swatches, or the colour page's button, stand inside the swatches' box.
        /// </summary>
        private void CheckFrame5DecorBar(string where, int swatchesAtLeast, bool? page = false)
        {
            var hud = bootstrap.Interface;
            var bar = hud.InterfaceRoot.Q("frame-decor");
            var done = bar?.Q<Button>("frame-decor-done")?.Q<Label>();
            // Only with DecorOptionD: collects the bar's named buttons that are displayed and hold
            // at least one displayed label with text. The list stays null otherwise and is read
            // only in the DecorOptionD branch.
            var deletes = DecorOptionD
                ? new[] { "frame-decor-catalogue", "frame-decor-height", "frame-decor-move", "frame-decor-remove",
                    "frame-decor-collect", "frame-decor-cancel", "frame-decor-undo", "frame-decor-set", "frame-decor-place",
                    "frame-decor-let-go", "frame-decor-seeds" }.Select(name => bar?.Q<Button>(name))
                    .Where(b => b != null && Displayed(b) && b.Children().OfType<Label>()
                        .Any(l => Displayed(l) && l.text.Length > 0)).ToList()
                : null;
            Check(!hud.PouchListShown && !Visible(hud.Frame5AssignForTest),
                $"{where}: Decorate closes the pouch list and hides Assign (list {hud.PouchListShown})");
            if (DecorOptionD)
            {
                // A button is faint when one of its worded labels has a grayscale within
                // CloseLookDown of the button's background grayscale. A label at 0.50 on a
                // background at 0.45 differs by 0.05.
                var faint = deletes.Where(b => b.Children().OfType<Label>()
                    .Any(l => Displayed(l) && l.text.Length > 0
                        && Mathf.Abs(l.resolvedStyle.color.grayscale
                            - b.resolvedStyle.backgroundColor.grayscale) <= CloseLookDown))
                    .Select(b => b.name).ToList();
                Check(faint.Count == 0,
                    $"{where}: each word on the bar reads on its button ({deletes.Count} worded; faint: {string.Join(", ", faint)})");
            }
            else
                Check(done != null && Mathf.Abs(done.resolvedStyle.color.grayscale
                        - bar.resolvedStyle.unityBackgroundImageTintColor.grayscale) > CloseLookDown,
                    $"{where}: the bar's words read on its card " +
                    $"({done?.resolvedStyle.color}, {bar?.resolvedStyle.unityBackgroundImageTintColor})");
            var swatches = bar?.Query(null, "decor-swatch").ToList() ?? new List<VisualElement>();
            var box = bar?.Q(null, "fr-decor-swatches")?.worldBound ?? default;
            var selection = bar?.Q<Button>(null, "decor-colour-open");
            // The page argument has three states. False forbids the colour page's button. True
            // requires it, since the else branch then fails. Null accepts either, following
            // whether the button is present.
            if (selection != null && page != false)
            {
                // With the button present there must be no swatches, and the button must be at
                // least 17.5 pt wide and lie within the swatches' box, allowing 0.5 pt.
                Check(swatches.Count == 0 && selection.worldBound.width >= 17.5f
                    && selection.worldBound.xMin >= box.xMin - 0.5f && selection.worldBound.xMax <= box.xMax + 0.5f
                    && (!DecorOptionD || selection.name == "decor-swatch-open"),
                    $"{where}: the colour page's button stands alone inside the swatches' box ({selection.worldBound}, {swatches.Count} swatches, the box {box})");
            }
            else
                Check(page != true && selection == null && swatches.Count >= swatchesAtLeast
                    && swatches.TrueForAll(s => s.worldBound.width >= 17.5f
                        && s.worldBound.xMax <= box.xMax + 0.5f),
                    $"{where}: the bar's swatches are at least 18 pt and inside their box ({swatches.Count} of at "
                    + $"least {swatchesAtLeast}{(page == true ? ", the colour page's button wanted" : selection != null ? ", the colour page's button shown" : "")}, the box {box})");
            if (DecorOptionD) CheckDecorLines(where, 1);
        }

        /// <summary>
        /// Choose the sundial and then the oncidium in decor mode and check the bar for each: as many
        /// swatches as the decor offers, up to what the bar holds whole, and the colour page's button where
        /// it offers more.
        /// </summary>
        private IEnumerator Frame5DecorWidestLook(UI.Hud hud, string where)
        {
            bootstrap.Controller.SetDecorMode(true);
            bootstrap.Controller.ChooseDecor("sundial", -1);
            hud.ForceRefresh();
            // Six frames let the forced refresh lay out the bar before it is measured.
            yield return Frames(6);
            int holds = Torlavex.Live.DecorLooks.LookOf("sundial").OfferedCount;
            // The bar holds one swatch whole under DecorOptionD and four otherwise. Offering 3
            // with room for 4 expects at least 3 swatches and no button. Offering 6 expects the
            // colour page's button standing alone.
            int whole = DecorOptionD ? 1 : 4;
            CheckFrame5DecorBar($"{where}, the sundial", Mathf.Min(holds, whole), holds > whole);
            bootstrap.Controller.ChooseDecor("oncidium", -1);
            hud.ForceRefresh();
            yield return Frames(6);
            int held = Torlavex.Live.DecorLooks.LookOf("oncidium").OfferedCount;
            // The expected count is the full offer, not capped, because it only takes effect when
            // the offer fits in the bar; otherwise page is true and no swatches are allowed.
            CheckFrame5DecorBar($"{where}, the oncidium", held, held > whole);
            hud.PhoneCaptureReset();
            // Four frames pass after PhoneCaptureReset, so later steps see the layout that follows
            // the reset.
            yield return Frames(4);
        }

        /// <summary>
        /// On every windowed profile and two landscape phones: the verbs shown with a selection stand clear
        /// of the drawer's buttons, the pouch list holds the longest name, stands beside the selection's
        /// boxes and on the strip behind the five slots, and the Close tab hangs at its left. In landscape
        /// each tablet's pouch list is taller than each phone's.
        /// </summary>
        private void CheckFrame5EverySize()
        {
            // Checks every windowed profile plus two named landscape phones.
            var sizes = InterfaceLayout.Profiles.Where(p => p.Layout == InterfaceLayout.Kind.Tablet)
                .Select(p => p.Name).Concat(new[] { "iphone-xs-max-landscape", "iphone15-landscape" }).ToList();
            var landscapeLists = new List<(string, float)>();
            var portraitLists = new List<(string, float)>();
            foreach (var name in sizes)
            {
                // A name with no profile is recorded as a failure and skipped, so the other sizes
                // are still checked.
                if (InterfaceLayout.Find(name) is not { } profile)
                {
                    Check(false, $"the profile {name} exists");
                    continue;
                }
                // A windowed profile counts as a tablet for every layout call that follows.
                bool tablet = profile.Layout == InterfaceLayout.Kind.Tablet;
                bool shieldOnLeft = Frame5Layout.HousingLeftOf(profile);
                var shape = DisplayShapes.ForModel(profile.Model);
                // Rest and Verbs are worked out purely from the profile's numbers, so each size is
                // checked without switching the running interface.
                var rest = Frame5Layout.Rest(profile.Width, profile.Height, profile.Safe, profile.Corner, tablet,
                    display: shape, housingLeft: shieldOnLeft);
                var withSelection = Frame5Layout.Verbs(profile.Width, profile.Height, profile.Safe,
                    profile.Corner, tablet, display: shape, housingLeft: shieldOnLeft);
                var pouchList = Frame5Layout.PouchList(rest, tablet, false);
                foreach (var part in Frame5Layout.VerbNames)
                    foreach (var verbName in new[] { part, part + " word" })
                    foreach (var other in new[] { "Assign", "Assign touch", "Decorations", "Decorations touch",
                            "slot 5", "Brush", "Turn right" })
                    {
                        // Verb regions missing from withSelection are skipped, but rest must hold
                        // all seven other names. Two verbs 40 and 60 wide whose centres are 52
                        // apart count as clear of Turn right, since 52 ≥ 50.
                        if (!withSelection.TryGetValue(verbName, out var rect) || !rect.Overlaps(rest[other])) continue;
                        // Turn right counts as clear while the two centres stand at least their half-widths apart.
                        if (other == "Turn right" && Vector2.Distance(rect.center, rest[other].center)
                            >= (rect.width + rest[other].width) / 2)
                            continue;
                        Check(false, $"{name}: {verbName} stands clear of {other} ({rect}, {rest[other]})");
                    }
                Check(!withSelection["selection"].Overlaps(pouchList),
                    $"{name}: the block's box stands beside the list ({withSelection["selection"]}, {pouchList})");
                Check(!withSelection["plant list"].Overlaps(pouchList),
                    $"{name}: the plant list stands beside the pouch list ({withSelection["plant list"]}, {pouchList})");
                float rowWidth = Frame5Layout.ListRowWidth(pouchList.width);
                // The row width, minus the fixed parts for this layout kind, must reach the fixed
                // threshold for the longest name.
                Check(rowWidth - Frame5Layout.ListRowParts(tablet) >= 155.15668f,
                    $"{name}: one column of the pouch list holds the longest name at its full 14 pt " +
                        $"({pouchList.width} pt)");
                // The mission box is checked only on sizes whose rest layout includes it.
                if (rest.TryGetValue("mission box", out var panel))
                    Check(!panel.Overlaps(pouchList), $"{name}: the pouch list stands clear of the mission box ({panel}, {pouchList})");
                // The profile's safe area, which checkRow uses for containment.
                var screen = rest["safe area"];
                checkRow("at rest", rest);
                checkRow("with a selection", withSelection);
                var strip = rest["pouch strip"];
                // A slot counts as off the strip when it lies wholly left or right of it, or ends
                // above its top, allowing 0.01 pt.
                var stripless = Enumerable.Range(1, 5).Select(i => $"slot {i}").Where(r => rest[r] is var seat && (seat.xMax < strip.xMin - 0.01f || seat.xMin > strip.xMax + 0.01f || seat.yMax < strip.yMin - 0.01f)).ToList();
                Check(stripless.Count == 0,
                    $"{name}: the pouch strip lies behind all five slots ({strip}; outside it: {string.Join(", ", stripless)})");
                foreach (var verb in new[] { "Assign", "Decorations" })
                {
                    var body = rest[verb];
                    // Both verbs must rest their bottom edge on the strip's top edge, within 0.01
                    // pt, and lie between its ends.
                    Check(Mathf.Abs(body.yMax - strip.yMin) < 0.01f && body.xMin >= strip.xMin - 0.01f
                        && body.xMax <= strip.xMax + 0.01f,
                        $"{name}: {verb} stands on the strip's top edge, inside its ends ({body}, the strip {strip})");
                }
                Check(Mathf.Abs(pouchList.yMax - strip.yMin) < 0.01f && pouchList.xMin >= strip.xMin - 0.01f
                    && pouchList.xMax <= strip.xMax + 0.01f,
                    $"{name}: the pouch list stands on the strip's top edge, inside its ends ({pouchList}, the strip {strip})");
                // The Close tab's right edge must meet the list's left edge, and its left edge
                // must lie inside the safe area.
                var tab = Frame5Layout.CloseTab(rest, pouchList, tablet);
                Check(Mathf.Abs(tab.xMax - pouchList.xMin) < 0.01f && tab.xMin >= rest["safe area"].xMin - 0.01f,
                    $"{name}: the Close tab hangs at the list's left inside the safe area ({tab}, the list {pouchList}, the safe area {rest["safe area"]})");
                // Only landscape sizes are kept, split by the tablet flag; portraitLists holds the
                // landscape phones.
                if (profile.Width > profile.Height)
                    (tablet ? landscapeLists : portraitLists).Add((name, pouchList.height));

                // The local function captures this size's name, pouchList and screen, so it is
                // valid only inside the current iteration.
                void checkRow(string which, Dictionary<string, UnityEngine.Rect> regions)
                {
                    var pieces = regions["pouch row 1"];
                    // The first pouch row must be at least MinTouch tall and span from the supply
                    // arrow's left edge to the slot arrow's right edge, allowing 0.5 pt
                    // vertically.
                    Check(pieces.height >= Frame5Layout.Touch
                        && pieces.xMin <= regions["supply arrow"].xMin && pieces.xMax >= regions["slot arrow"].xMax
                        && pieces.yMin <= regions["supply arrow"].yMin + 0.5f && pieces.yMax >= regions["slot arrow"].yMax - 0.5f,
                        $"{name}: {which}: the pouch row holds the supply pill and the slot pill that stands on its left " +
                            $"({pieces}, {regions["supply arrow"]}, {regions["slot arrow"]})");
                    // A piece missing from the regions fails the check instead of throwing,
                    // because TryGetValue guards it.
                    foreach (var piece in new[] { "swatch cell", "name", "count", "supply arrow", "supply touch",
                            "slot arrow", "slot touch" })
                        Check(regions.TryGetValue(piece, out var rect) && rect.width >= Frame5Layout.Touch,
                            $"{name}: {which}: the pouch row's {piece} stands at least {Frame5Layout.Touch} pt ({regions.GetValueOrDefault(piece)})");
                    Check(regions["swatch cell"].xMax <= regions["name"].xMin && regions["name"].xMax <= regions["count"].xMin
                        && regions["slot arrow"].xMin >= regions["count"].xMax - 0.01f,
                        $"{name}: {which}: the swatch sits before the name, the name before the count, and both " +
                            $"arrows take the count's right end ({regions["swatch cell"]}, {regions["name"]}, {regions["count"]}, {regions["slot arrow"]})");
                    // The key of the first row's span comes from RowRegions for a two-row list, so
                    // regions must contain that name.
                    var rowSpan = regions[Frame5Layout.RowRegions(pouchList, 2, tablet)[0].name];
                    Check(Mathf.Abs(rowSpan.yMin - pouchList.yMin) < 0.01f,
                        $"{name}: {which}: the first row stands on the list's top edge ({rowSpan}, the list {pouchList})");
                    Check(rowSpan.xMin >= pouchList.xMin - 0.01f && rowSpan.xMax <= pouchList.xMax + 0.01f,
                        $"{name}: {which}: the row stands inside the list's width ({rowSpan}, the list {pouchList})");
                    // At least 20 pt must separate the pills' right end from the row's right end.
                    Check(rowSpan.xMax - pieces.xMax >= 20,
                        $"{name}: {which}: the two pills of a row stand apart ({pieces} of {rowSpan})");
                    Check(rowSpan.xMin >= screen.xMin - 0.01f && rowSpan.xMax <= screen.xMax + 0.01f
                        && rowSpan.yMin >= screen.yMin - 0.01f && rowSpan.yMax <= screen.yMax + 0.01f,
                        $"{name}: {which}: the pouch row stands inside the safe area ({rowSpan}, the safe area {screen})");
                }
            }
            // In landscape each tablet's pouch list is taller than each phone's.
            if (landscapeLists.Count > 0 && portraitLists.Count > 0)
                Check(landscapeLists.Min(t => t.Item2) > portraitLists.Max(p => p.Item2),
                    $"each tablet's pouch list in landscape is taller than each phone's ({string.Join(", ", landscapeLists.Concat(portraitLists).Select(l => $"{l.Item1} {l.Item2:0.#}"))})");
            // The log lists every size checked, including any whose profile was missing.
            UnityEngine.Debug.Log($"Frame5Sums {sizes.Count} sizes: {string.Join(" ", sizes)}");
        }

        /// <summary>
        /// The screen size frame 5 is laid out for: the simulated profile's size while a profile is simulated
        /// without a sized target and the app does not run as that profile itself; otherwise the root's size.
        /// </summary>
        private Vector2 Frame5Screen(UnityEngine.Rect root) =>
            sizedTarget != null || InterfaceLayout.Simulated is not { } simulated ? root.size
                : UnityEngine.Application.isBatchMode || LaunchArguments.Value("-phoneProfile") != simulated.Name
                ? new(simulated.Width, simulated.Height) : root.size;
    }
}
