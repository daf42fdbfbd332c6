/*
 * Checks, inside the running game, that the touch-frame HUD lands where it should at each screen
 * shape. FrameClearTest brings the game to the planet view and closes the welcome window. It then
 * requires the v5 frame, passes every entry of FrameClearShapes to FrameClearAtShape, and finally
 * restores the layout that was forced before it began. FrameArrangement is one measurement pass:
 * it refreshes the interface, waits for layout, reads back the world bounds of the named frame
 * cells and reports each rule through Check. Both are coroutines, so their frame and time waits
 * only work when a caller drives them with yield return.
 */
using System.Collections;
using System.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    // In-game checks of the touch frame layout: the HUD is rebuilt and every control's size and
    // the frame positions are read back.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // One pass of the frame checks, at the interface's current size and insets.
        IEnumerator FrameArrangement(string size, bool landscape, bool tablet)
        {
            // With the v5 frame built, the four Frame5 checks run and the pass ends here, so
            // everything below applies only when Hud.Frame5 is off.
            if (Hud.Frame5) { CheckFrame5EverySize(); CheckFrame5Boxes(size); CheckFrame5OnScreen(size, null, false); CheckNoOverlaysControl(size); yield break; }
            var hud = bootstrap.Interface;
            // Bounds are read from worldBound, which only reflects the new size after the layout
            // has rebuilt; checking before the four-frame wait would measure the previous
            // arrangement.
            hud.ForceRefresh();
            yield return Frames(4); // the layout rebuilds
            // The column arrangement is expected exactly when the shape is landscape, and the row
            // arrangement otherwise.
            Check(hud.FrameColumn == landscape,
                size + ": the " + (landscape ? "column" : "row") + " arrangement");

            // Every cell shows.
            var root = hud.InterfaceRoot.worldBound;
            var globeCell = Q("frame-globe");
            var menu = Q("frame-menu");
            var brush = Q("frame-brush");
            var collect = Q("frame-collect");
            var del = Q("frame-delete");
            var slot0 = Q("frame-slot-0");
            var bank = Q("frame-bank");
            // A missing cell fails once and ends the pass, because every check below reads bounds
            // from all seven cells.
            if (globeCell == null || menu == null || brush == null || collect == null || del == null || slot0 == null || bank == null)
            {
                Check(false, size + ": every frame cell shows");
                yield break;
            }

            var m = InterfaceLayout.SafeInsets(hud.Panel.scale);
            // The slack grows as the panel scale shrinks, and the scale is floored at 0.1 so that
            // a zero scale cannot divide by zero. For example, scale 2 gives ClickRiseRatio + 0.5
            // pt, while scale 0 gives ClickRiseRatio + 10 pt.
            var tolerance = ClickRiseRatio + 1f / Mathf.Max(0.1f, hud.Panel.scale);
            var corner = InterfaceLayout.CornerRadius(hud.Panel.scale);
            // A side's inset widened where the screen's rounded corner still reaches at `along` from
            // the other side, plus pad.
            float Wht(float side, float along, float pad) =>
                Mathf.Max(side, along < corner ? corner - Mathf.Sqrt(corner * corner - (corner - along) * (corner - along)) : 0f) + pad;

            // Globe sits at the top-left (below the status bar on the ends with one), Menu at the
            // top-right.
            Check(globeCell.worldBound.xMin >= root.xMin + Wht(m.Left, m.Top, 0f)
                      && globeCell.worldBound.yMin >= root.yMin + m.Top
                      && globeCell.worldBound.height <= 44f + tolerance,
                size + ": Globe sits in the top-left corner below the status bar, no taller than its cell (" + globeCell.worldBound + ")");
            // Landscape and portrait swap which inset governs Menu: in landscape its right edge
            // clears the plain right inset and its top is offset through Wht, and in portrait the
            // reverse holds.
            var rightInset = landscape ? m.Right : Wht(m.Right, m.Top, 0f);
            var menuTop = landscape ? Wht(m.Top, m.Right, ClickRiseRatio) : m.Top;
            Check(menu.worldBound.xMax + rightInset <= root.xMax
                      && menu.worldBound.yMin >= root.yMin + menuTop
                      && menu.worldBound.height <= 44f + tolerance,
                size + ": Menu sits in the top-right corner below the status bar (" + menu.worldBound + ")");

            // The bottom is where the thumb rests — the pouch rows stand against it.
            var page = root.width > root.height ? 0f : m.Bottom;
            Check(slot0.worldBound.yMax + page >= root.yMax - 0.5f && slot0.worldBound.yMax + page <= root.yMax + 0.5f,
                size + ": the pouch rows sit at the bottom edge (" + slot0.worldBound + ", bottom inset " + page + ")");
            if (landscape)
            {
                // Collect must start below Menu's bottom edge and no further left than Menu, which
                // is how the action column is recognised.
                Check(collect.worldBound.yMin >= menu.worldBound.yMax && collect.worldBound.xMin >= menu.worldBound.xMin,
                    size + ": the actions stand in a column under Menu (" + collect.worldBound + ")");
                // Brush over Bank stands at the bottom left, left of the slot rows.
                Check(brush.worldBound.xMin >= root.xMin + m.Left && brush.worldBound.xMax <= slot0.worldBound.xMin + tolerance
                          && bank.worldBound.yMin >= brush.worldBound.yMax - tolerance,
                    size + ": the tools column (Brush over Bank) stands in the bottom-left corner, left of the slots ("
                    + brush.worldBound + ", " + bank.worldBound + ")");
                // Delete must end more than 1 pt above the bottom safe edge. For example, with a
                // screen bottom of 800 and a bottom inset of 20, Delete must end before 779.
                Check(del.worldBound.yMax < root.yMax - m.Bottom - 1f,
                    string.Format("{0}: the action column ends under Delete and leaves the field below it ({1:0} of {2:0} pt)",
                        size, del.worldBound.yMax, root.yMax));
                // These checks run only when the root is wider than tall, which is also the case
                // where page is zero.
                if (root.width > root.height)
                {
                    // All seeds may be absent; the && chain then fails the check instead of
                    // throwing, and the message prints its edge as an empty nullable.
                    var seeds = Q("frame-all-seeds");
                    var rise = Wht(0f, m.Left, ClickRiseRatio);
                    Check(slot0.worldBound.yMax <= root.yMax && seeds != null && seeds.worldBound.yMax + rise <= root.yMax
                              && brush.worldBound.xMin >= root.xMin + m.Left - tolerance,
                        string.Format("{0}: the pouch row and the tools column sit flush with the bottom edge, inside the side insets (slot ends {1:0}, ",
                            size, slot0.worldBound.yMax)
                        + string.Format("All seeds {0:0}; screen {1:0}; Brush starts {2:0}, safe left {3:0})",
                            seeds == null ? (float?)null : seeds.worldBound.yMax, root.yMax, brush.worldBound.xMin, m.Left));
                }
            }
            else
            {
                // In the row arrangement Collect and Delete must clear both side insets, each
                // widened through Wht with the bottom inset, so the action row spans the width.
                Check(del.worldBound.xMax <= root.xMax - Wht(m.Right, page, ClickRiseRatio) && collect.worldBound.xMin >= root.xMin + Wht(m.Left, page, ClickRiseRatio),
                    size + ": the actions share a row across the width (" + collect.worldBound + ", " + del.worldBound + ")");
                Check(slot0.worldBound.yMin >= collect.worldBound.yMax,
                    size + ": the pouch rows sit under the action row (" + slot0.worldBound + ")");
                // Brush must end inside the right inset and no lower than the top of the action
                // row, within the tolerance.
                Check(brush.worldBound.xMax <= root.xMax - m.Right && brush.worldBound.yMax <= collect.worldBound.yMin + tolerance,
                    size + ": the tools column (Brush, Bank, All seeds) stands at the right edge on the bottom rows (" + brush.worldBound + ")");
            }

            // No bottom row holds more than five buttons.
            var cells = hud.InterfaceRoot.Query<Button>().Where(Visible).ToList();
            // Cells yields one count per row and is read here as buttons per row; any row above
            // five is collected for the message.
            var overWide = PlayerSelfTest.Cells(cells).Where((int count) => count > 5).ToList();
            // At least five visible buttons are also required, so an empty or hidden HUD cannot
            // pass just because it has no wide rows.
            Check(cells.Count >= 5 && overWide.Count == 0,
                string.Format("{0}: no bottom row holds more than {1} buttons ({2} cells{3})",
                    size, 5, cells.Count, overWide.Count > 0 ? "; rows of " + string.Join(", ", overWide) : ""));

            // The pouch slots stand five to a row.
            var slots = cells.Where(b => b.name.StartsWith("frame-slot-")).ToList();
            var perRow = PlayerSelfTest.Cells(slots);
            var rows = perRow.Sum();
            // The number of rows must equal the slot total divided by five and rounded up. For
            // example, 12 slots give (12 + 4) / 5 = 3 rows, 10 slots give 2, and 0 slots expect no
            // rows.
            var evenPeriod = perRow.Count == (rows + 5 - 1) / 5;
            // On failure, the message lists each slot's vertical span so that the misplaced row
            // can be located.
            Check(evenPeriod, string.Format("{0}: the pouch slots stand five to a row ({1} slots in rows of {2}", size, rows, string.Join(", ", perRow))
                + (evenPeriod ? "" : "; " + string.Join(", ", slots.Select(b => string.Format("{0} {1:0.##}–{2:0.##}", b.name, b.worldBound.yMin, b.worldBound.yMax)))) + ")");

            // Every filled pouch slot shows its plant's name.
            var unnamed = hud.InterfaceRoot.Query<Button>()
                .Where(b => Visible(b) && b.name != null && b.name.StartsWith("frame-slot-") && !b.name.EndsWith("-stop"))
                .ToList().Where(b =>
                {
                    // A slot counts as filled only while its count label shows; slots without one
                    // are skipped.
                    var count = b.Q<Label>(null, "fr-slot-count");
                    if (count == null || count.resolvedStyle.display == DisplayStyle.None) { return false; }
                    // A cell whose cancel band shows needs no name.
                    var cell = b.parent;
                    // A cell whose cancel band lacks the "hidden" class is exempt from needing a
                    // name.
                    var cancel = cell == null ? null : cell.Q<CancelBand>();
                    if (cancel != null && !cancel.ClassListContains("hidden")) { return false; }
                    var name = b.Q<Label>(null, "fr-slot-name");
                    // A filled slot counts as unnamed when the name label is missing, blank, not
                    // displayed or hidden.
                    return name == null || string.IsNullOrWhiteSpace(name.text) || name.resolvedStyle.display == DisplayStyle.None || name.resolvedStyle.visibility == Visibility.Hidden;
                })
                .Select(b => b.name).ToList();
            Check(unnamed.Count == 0, size + ": every filled pouch slot shows its plant's name" + (unnamed.Count > 0 ? " (no name: " + string.Join(", ", unnamed) + ")" : ""));

            // No pouch slot shows a key number.
            var numbered = hud.InterfaceRoot.Query<Button>()
                .Where(b => Visible(b) && b.name != null && b.name.StartsWith("frame-slot-") && !b.name.EndsWith("-stop"))
                .ToList().SelectMany(b => b.Query<Label>().ToList()
                    .Where(l => !l.ClassListContains("fr-slot-name") && !l.ClassListContains("fr-slot-count") && !l.ClassListContains("fr-slot-empty")
                        && !string.IsNullOrEmpty(l.text) && l.resolvedStyle.display != DisplayStyle.None && !(l.resolvedStyle.visibility == Visibility.Hidden))
                    .Select(l => b.name + " \"" + l.text + "\""))
                .ToList();
            // Any other visible, non-empty label inside a slot, meaning anything besides the name,
            // count and empty-state labels, is reported as a shown key number.
            Check(numbered.Count == 0, size + ": no pouch slot shows a key number" + (numbered.Count > 0 ? " (shown: " + string.Join(", ", numbered) + ")" : ""));

            // Nothing smaller than the least button — not even the Globe and Menu shortcuts.
            var least = Hud.Frame5 ? Frame5Layout.LeastButton(tablet) : 44f;
            // Both width and height are checked for all seven cells, with 0.5 pt of slack for
            // fractional layout rounding.
            foreach (var control in new[] { globeCell, menu, brush, collect, del, slot0, bank })
            {
                Check(control.worldBound.height >= least - 0.5f && control.worldBound.width >= least - 0.5f,
                    string.Format("{0}: {1} is at least {2:0} pt ({3:0} × {4:0})", size, control.name, least, control.worldBound.width, control.worldBound.height));
            }

            // Nothing taller or wider than a finger can span (Hud.FingerCapWidth / FingerCapHeight).
            var capWidth = Hud.FingerCapWidth(tablet, landscape);
            var capHeight = Hud.FingerCapHeight(tablet);
            // The width cap depends on both tablet and orientation, while the height cap depends
            // only on tablet.
            var checkedCells = hud.InterfaceRoot.Query<Button>().Where(Visible).ToList();
            var tooBig = checkedCells.Where(b =>
            {
                // The size is taken from Control(b), but the failure text prints the button's own
                // bounds.
                var control = Control(b);
                return control.worldBound.width > capWidth + 0.5f || control.worldBound.height > capHeight + 0.5f;
            }).Select(b => string.Format("{0} {1:0} × {2:0}", b.name, b.worldBound.width, b.worldBound.height)).ToList();
            // At least nine visible buttons must be checked, so an almost empty HUD cannot pass
            // the size rule by default.
            Check(checkedCells.Count >= 9 && tooBig.Count == 0,
                string.Format("{0}: every pouch and toolbar control keeps its finger size (at most {1:0} × {2:0} pt; {3} checked{4})",
                    size, capWidth, capHeight, checkedCells.Count, tooBig.Count > 0 ? "; too big: " + string.Join(", ", tooBig) : ""));
            if (tablet)
            {
                // On tablets the pouch must end before 40% of the width and Delete before 75% of
                // the height. For example, on a 1000 × 800 root these limits are 400 pt and 600
                // pt.
                var seeds = Q("frame-all-seeds");
                Check(collect.worldBound.height <= Hud.FingerCapHeight(true) && slot0.worldBound.width <= Hud.FingerCapWidth(true, false),
                    string.Format("{0}: the cells keep their finger size ({1:0} pt actions, {2:0} pt slots)", size, collect.worldBound.height, slot0.worldBound.width));
                // The play field keeps the middle of the screen; the pouch and the column keep their side.
                Check(seeds != null && seeds.worldBound.xMax < root.width * 0.4f && del.worldBound.yMax < root.height * 0.75f,
                    string.Format("{0}: the pouch row and the column leave the middle to the field (pouch row ends at {1:0} pt, column at {2:0} pt)",
                        size, seeds == null ? (float?)null : seeds.worldBound.xMax, del.worldBound.yMax));
            }
        }

        // Opens the planet view, closes the welcome window if it shows, then checks the touch
        // frame at every shape and restores the forced layout.
        IEnumerator FrameClearTest()
        {
            var director = bootstrap.Director;
            Check(director != null, "the travel director exists");
            if (director == null) { yield break; }
            // Return to the planet view is requested only when another mode is current, and the
            // test waits up to five seconds before checking the result.
            if (director.Current != GameDirector.Mode.Globe) { director.ReturnToGlobe(); }
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe, 5f);
            Check(director.Current == GameDirector.Mode.Globe, "the planet view shows");
            var globe = director.Interface;
            // The wait lasts up to ten seconds for biomes to load; no check follows, so the test
            // goes on even if none arrive.
            yield return WaitFor(() => director.Globe.Data != null && !director.Globe.Loading, 10f);
            var welcome = bootstrap.Interface == null ? null : bootstrap.Interface.WelcomeForTest;
            var welcomeLater = welcome == null ? null : welcome.Q<Button>(null, "welcome-later");
            // The welcome window would cover the frame, so Not now is clicked and five frames pass
            // before any measuring starts.
            if (welcomeLater != null)
            {
                Debug.Log("SelfTest: the welcome window shows; Not now closes it before the frame check.");
                InterfaceClick.Click(welcomeLater);
                yield return Frames(5);
            }
            // The shape checks require the v5 frame; without it they are skipped entirely.
            Check(Hud.Frame5, "the new touch frame is built (-touchFrame v5)");
            if (!Hud.Frame5) { yield break; }

            // Each layout at each shape.
            var previous = InterfaceLayout.Forced;
            // Each shape carries its aspect, an optional layout profile, its orientation and a
            // phone flag; a null profile passes no forced layout.
            foreach (var (aspect, profile, landscape, phone) in FrameClearShapes)
            {
                var forced = profile == null ? null : InterfaceLayout.Find(profile);
                yield return FrameClearAtShape(director, aspect, forced, landscape, phone);
            }
            // Teardown clears the simulated shape before restoring the previously forced layout.
            // It then refreshes and waits six frames, so later tests see the HUD rebuilt at the
            // real screen.
            InterfaceLayout.Simulate(null);
            InterfaceLayout.Force(previous);
            bootstrap.Interface.ForceRefresh();
            yield return Frames(6);
        }

        // Buttons per row, top to bottom: the buttons grouped by the middle of their height.
        static System.Collections.Generic.List<int> Cells(System.Collections.Generic.IEnumerable<VisualElement> buttons) => buttons
            .GroupBy(b => Mathf.RoundToInt(b.worldBound.center.y)).OrderBy(row => row.Key).Select(row => row.Count()).ToList();

        // What a button's finger size is measured on: its frame cell when it stands in one.
        static VisualElement Control(VisualElement button) =>
            button.parent is { } cell && cell.name != null && cell.name.EndsWith("-cell") ? cell : button;
    }
}
