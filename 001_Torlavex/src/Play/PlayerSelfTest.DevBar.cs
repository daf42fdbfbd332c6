/*
 * Runs in-game checks of the player interface and records each result with Check and a screenshot
 * along the way. The build-ready check points the Hud at a throwaway sandbox of kits and rewrites
 * versions/CURRENT to show and then hide the notice. The Dev bar check narrows the bar with a side
 * cap, opens and closes the … disclosure, then changes panel scales, and puts the cap and scales
 * back at the end. The Dev panel check samples the toolbar over several frames until it holds
 * still, then measures the panel against the left column, the toolbar and the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using UnityEngine.TextCore.Text;

namespace Torlavex.Play
{
    /// <summary>
    /// Self-test checks of the running player's interface.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        string shotSuffix;

        /// <summary>Build info reads the running copy's version file.</summary>
        IEnumerator CheckBuildReady(string size)
        {
            Hud hud = bootstrap.Interface;
            // Our own sandbox, named by this process's id.
            string dir = System.IO.Path.Combine(Application.temporaryCachePath, $"build-ready-test-{System.Diagnostics.Process.GetCurrentProcess().Id}");
            string versions = System.IO.Path.Combine(dir, "versions");
            // A kit folder in versions, and the data path five levels inside it that the Hud reads as a running copy's.
            string MakeKit(string name)
            {
                string data = System.IO.Path.Combine(versions, name, "a", "b", "c", "d", "e");
                System.IO.Directory.CreateDirectory(data);
                return data;
            }
            // The Hud is pointed at this returned path, so the running copy is read as this kit.
            string running = MakeKit("dev-20261010-running");
                                  // Its return value is not kept; what matters is that a kit with
                                  // this name exists beside the running one.
                                  MakeKit("dev-20261010-newer");
            // CURRENT names the newer kit, so the check that follows should see a build newer than
            // the running copy.
            System.IO.File.WriteAllText(System.IO.Path.Combine(versions, "CURRENT"), "dev-20261010-newer\n");
            hud.BuildReadyDataPathForTest = running;
            hud.CheckBuildReadyNowForTest();
            Label notice = hud.BuildReadyForTest;
            // The Check below repeats this condition, so a wait that gives up shows as a failed
            // check rather than a stall.
            yield return WaitFor(() => Displayed(notice) && notice.text == "New build ready: restart", 5f);
            Rect bar = hud.InterfaceRoot.Q(null, "developer-bar").worldBound;
            Check(notice != null && Displayed(notice) && notice.text == "New build ready: restart" && notice.tooltip?.Contains("dev-20261010-newer") == true
                && bar.Contains(notice.worldBound.center), $"{size}: a newer kit in versions/CURRENT shows \"New build ready: restart\" on the Dev bar, its tooltip naming it (\"{notice?.tooltip}\")");
            // Color subtraction is per channel, and maxColorComponent only catches a difference
            // that is positive and large. Testing both directions bounds every channel within
            // 0.02. Example: a notice red of 0.50 against a spare-blue red of 0.53 gives −0.03 one
            // way and 0.03 the other, so the second test fails.
            Check(notice != null && (notice.resolvedStyle.color - ActionPalette.SpareBlue).maxColorComponent < 0.02f
                && (ActionPalette.SpareBlue - notice.resolvedStyle.color).maxColorComponent < 0.02f,
                  $"{size}: the notice is in the spare blue ({notice?.resolvedStyle.color})");
            yield return Snapshot("devbar-build-ready");

            // A kit at least as new as the copy running replaces the notice.
            System.IO.File.WriteAllText(System.IO.Path.Combine(versions, "CURRENT"), "dev-20261010-running\n");
            hud.CheckBuildReadyNowForTest();
            yield return WaitFor(() => notice != null && !Displayed(notice), 5f);
            Check(notice != null && !Displayed(notice), $"{size}: with CURRENT naming the running kit the notice hides");
            // Clearing the test data path and checking again returns the Hud to its normal build
            // info before the sandbox is removed.
            hud.BuildReadyDataPathForTest = null;
            hud.CheckBuildReadyNowForTest();
            // A few frames let the Hud finish reacting before its files disappear underneath it.
            yield return Frames(4);
            if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
        }

        /// <summary>The adaptive Dev bar: on a short side the build label moves behind "…", on a shorter side only Dev, the
        /// feedback buttons and … remain, and with room again every part comes back. At full width the toolbar's scale and
        /// the Dev bar's own scale are checked.</summary>
        IEnumerator CheckDevBar(string size, bool? compact)
        {
            Hud hud = bootstrap.Interface;
            VisualElement root = hud.InterfaceRoot;
            hud.ForceRefresh();
            yield return Frames(6);
            VisualElement bar = root.Q(null, "developer-bar");
            VisualElement toolbar = root.Q(null, "action-dock");
            VisualElement hudBox = root.Q(null, "hud");
            // A part shows when it stands displayed in the bar.
            bool Shown(string part) => (bar?.Q(part) ?? bar?.Q(null, part)) is { } e && Displayed(e);
            // Level 1: the build label behind …, the rest in the bar.
            bool CompactConsistent() => hud.DevBarLevel == 1 && Shown("dev-toggle") && Shown("feedback-group") && Shown("dev-bar-more")
                && !Shown("build-identity") && Shown("dev-bar-disclosure");
            // The screenshot suffix is the first whitespace-separated word of size, with × turned
            // into x, followed by the current scale to two decimals. Example: "1280×720 window" at
            // scale 1 gives "1280x720-1.00x" plus the suffix. The scale comes from the hud
            // element's resolved scale, or the toolbar's shown scale when that element is absent.
            void Mark(string suffix) { shotSuffix =
                $"{size.Split()[0].Replace("×", "x")}-{(hudBox != null ? hudBox.resolvedStyle.scale.value.x : hud.ShownPanelScale("tray")):0.00}x{suffix}"; }
            Mark("");
            string[] parts = { "dev-toggle", "build-identity", "feedback-group", "dev-bar-disclosure", "performance-chip", "altitude-chip", "features-chip" };
            // compact is three-way: false runs the full-width and scale checks, true runs the
            // narrowing checks, and null runs neither.
            if (compact == false)
                Check(hud.DevBarLevel == 0 && parts.All(Shown), $"{size}: the Dev bar shows every part ({string.Join(", ", parts.Where(p => !Shown(p)))} missing)");
            if (compact == true)
            {
                Check((hud.DevBarLevel == 0 && parts.All(Shown)) || CompactConsistent(), $"{size}: at the toolbar's scale ({hud.ShownPanelScale("devbar"):0.00}×) every part still fits, or level 1 with the build label behind … (level {hud.DevBarLevel}; {string.Join(", ", parts.Where(p => !Shown(p)))} not in the bar)");
                // The threshold is measured rather than predicted: what level 0 and level 1 each need.
                float needFull = hud.DevBarNeed(0), needShortSide = hud.DevBarNeed(1);
                // A side cap that fits level 1 but not level 0 exists only when level 1 needs
                // less. Example: needs of 420 and 360 give a cap of 361, which should leave the
                // bar at level 1.
                if (needShortSide < needFull)
                {
                    Debug.Log($"SelfTest: {size}, before a short side: needs {needFull:0.0}, {needShortSide:0.0}, " +
                              $"{hud.DevBarNeed(2):0.0} pt; {hud.DevBarWidthsForTest}");
                    // The cap is set one point above the level 1 need so that level 1 just fits.
                    hud.DevBarSideCapForTest = needShortSide + 1f;
                    hud.ForceRefresh();
                    yield return Frames(8);
                    Debug.Log($"SelfTest: {size}, a short side: level {hud.DevBarLevel}, needs {hud.DevBarNeed(0):0.0}, {hud.DevBarNeed(1):0.0}, " +
                              $"{hud.DevBarNeed(2):0.0} pt; {hud.DevBarWidthsForTest}");
                    Check(hud.DevBarLevel == 1 && Shown("dev-toggle") && Shown("feedback-group") && Shown("dev-bar-more") && !Shown("build-identity") && Shown("dev-bar-disclosure"),
                          $"{size}, a short side ({needShortSide + 1f:0} pt): the build label moves behind … first (level {hud.DevBarLevel})");
                    Mark(", a short side");
                    yield return Snapshot($"devbar-narrow");
                }
                else
                    Debug.Log($"SelfTest: {size}: the right side needs as much as the left with its label ({needShortSide:0} ≥ {needFull:0} pt), so the bar goes straight to compact.");
                // A cap this small is expected to push the bar to compact, which the next Check
                // requires through DevBarCompact.
                hud.DevBarSideCapForTest = RibbonPerfCount;
                hud.ForceRefresh();
                yield return Frames(8);
                Check(hud.DevBarCompact && Shown("dev-toggle") && Shown("feedback-group") && Shown("dev-bar-more") && !Shown("dev-bar-disclosure"),
                      $"{size}, a shorter side: only Dev, the feedback buttons and … (level {hud.DevBarLevel})");

                // The … disclosure opens the parts left out of the bar and closes again.
                InterfaceClick.Click(hud.DevBarMoreButton, EventModifiers.None);
                yield return Frames(4);
                VisualElement panel = root.Q(null, "dev-bar-more-panel");
                // First returns null when no button's text starts with "Diagnostics", and panel?.
                // gives null when the panel is missing; the Check treats either as a failure.
                Button web = panel?.Query<Button>().Where(x => x.text.StartsWith("Diagnostics")).First();
                Check(hud.DevBarMoreOpen && web != null && Displayed(web) && root.worldBound.Contains(web.worldBound.center) && panel?.Q(null, "build-identity") != null,
                      $"{size}: … opens the build label, Debug messages, FPS and Diagnostics ({panel?.worldBound})");
                yield return Snapshot("devbar-more-open");
                InterfaceClick.Click(hud.DevBarMoreButton, EventModifiers.None);
                yield return Frames(3);
                Check(!hud.DevBarMoreOpen, $"{size}: … again closes it");
                // A null cap removes the override, so the bar lays out against its real width
                // again.
                hud.DevBarSideCapForTest = null;
                hud.ForceRefresh();
                yield return Frames(8);
                // && binds tighter than ||, so this passes either with level 0 and every part
                // shown or with CompactConsistent, the same as the earlier check.
                Check(hud.DevBarLevel == 0 && parts.All(Shown) || CompactConsistent(),
                      $"{size}: with room again every part comes back, or level 1 with the build label behind … (level {hud.DevBarLevel})");
            }
            if (compact == false)
            {
                // The tray scale is saved here so that it can be restored once the scale checks
                // are done.
                float trayScale = hud.PanelScaleOf("tray");
                hud.SetPanelScale("tray", 1f); hud.ForceRefresh(); yield return Frames(8);
                Mark(", toolbar 1×");
                string shot = size.Split()[0].Replace("×", "x");
                yield return Snapshot($"devbar-normal-{shot}");
                // The Dev bar's own scale: at toolbar 2x the Dev bar keeps its size, and a Dev bar scale of its own changes
                // its size alone, within its cap.
                hud.SetPanelScale("tray", 2f); hud.ForceRefresh(); yield return Frames(8);
                Mark(", toolbar 2×");
                Debug.Log($"SelfTest: {size}, toolbar 2×: toolbar {hud.ShownPanelScale("tray"):0.00}×, Dev bar {hud.ShownPanelScale("devbar"):0.00}× ({(hud.DevBarLevel == 0 ? "full" : hud.DevBarLevel == 1 ? "build label behind …" : "compact")})");
                yield return Snapshot($"devbar-toolbar-2x-{shot}");
                // Whether the Dev bar had a scale of its own, and its value, are saved so that
                // both can be restored after the 1.6× step.
                bool ownSize = hud.DevBarOwnSize;
                float before = hud.PanelScaleOf("devbar");
                hud.SetPanelScale("tray", 1f); hud.SetPanelScale("devbar", 1.6f); hud.ForceRefresh(); yield return Frames(8);
                Mark(", Dev bar 1.6×");
                // The shown scale is the requested scale limited by its cap, with a tolerance of
                // 0.01. Example: a Dev bar cap of 1.4 means 1.4 is expected rather than 1.6.
                Check(Mathf.Abs(hud.ShownPanelScale("devbar") - Mathf.Min(1.6f, hud.PanelScaleCap("devbar"))) < 0.01f
                    && Mathf.Abs(hud.ShownPanelScale("tray") - Mathf.Min(1f, hud.PanelScaleCap("tray"))) < 0.01f,
                      $"{size}: the Dev bar takes its own size and the toolbar keeps its own (Dev bar {hud.ShownPanelScale("devbar"):0.00}×, toolbar {hud.ShownPanelScale("tray"):0.00}×, its cap {hud.PanelScaleCap("tray"):0.00}×)");
                yield return Snapshot($"devbar-own-1.6x-{shot}");
                // A Dev bar that had its own scale gets that value back; otherwise its own scale
                // is reset, so it follows the toolbar again.
                if (ownSize) hud.SetPanelScale("devbar", before); else hud.ResetPanelScale("devbar");
                hud.SetPanelScale("tray", trayScale); hud.ForceRefresh(); yield return Frames(6);
            }
        }

        /// <summary>The Dev panel stands under the left column, holds still while it is read, ends above the toolbar and stays
        /// inside the window; with its list scrolling it takes the room down to the toolbar, and it keeps its floor.</summary>
        IEnumerator CheckDevPanelUnderColumn(string size)
        {
            Hud hud = bootstrap.Interface;
            VisualElement panel = hud.DevPanelElement;
            VisualElement root = hud.InterfaceRoot;
            VisualElement dock = root.Q(null, "dock-row");
            float DockTop() => dock?.worldBound.yMin ?? float.NaN;
            string DockState() => dock == null ? "no dock" : $"dock {dock.worldBound}, {dock.resolvedStyle.display}";
            Rect early = default, shown = default;
            float dockTop = 0f;
            int moved = 0, reads = 0;
            // A read counts only if the dock held still through its frames; it is read again at most four times.
            while (reads < 4)
            {
                reads++;
                float dockBefore = DockTop();
                string stateBefore = DockState();
                float low = dockBefore, high = dockBefore;
                for (int frame = 0; frame < 6; frame++)
                {
                    // The panel bounds at frame 2 are compared with those after the last frame to
                    // test that the panel holds still.
                    if (frame == 2) early = panel.worldBound;
                    yield return null;
                    float now = DockTop();
                    low = Mathf.Min(low, now);
                    high = Mathf.Max(high, now);
                }
                shown = panel.worldBound;
                dockTop = DockTop();
                if (high - low < 1f) break;
                moved++;
                Debug.Log($"SelfTest: {size}: the dock moved during the reads ({dockBefore:0.00} → {dockTop:0.00}, {low:0.00} to {high:0.00} in its frames; " +
                          $"panel bottom {early.yMax:0.00} → {shown.yMax:0.00}; {stateBefore} → {DockState()}){(reads < 4 ? ", reading again" : "")}");
            }
            Check(hud.DevPanelOpen && shown.width > 0f, $"{size}: the Dev panel is open ({shown})");
            // Written as !(width > 0) so that a NaN width also stops the check before any of the
            // geometry below is tested.
            if (!(shown.width > 0f)) yield break;
            Check(Mathf.Abs(shown.yMin - early.yMin) < 1f && Mathf.Abs(shown.yMax - early.yMax) < 1f,
                  $"{size}: the Dev panel holds still ({early} → {shown}{(moved > 0 ? $"; the dock moved in {moved} of {reads} reads" : "")})");
            Check(moved <= 1, $"{size}: the dock moves at most once while the Dev panel is read (it moved in {moved} of {reads} reads)");
            ScrollView column = hud.ContextColumn;
            Rect columnBounds = column.worldBound;
            // The column counts only if both its content and its bounds are taller than 1 pt, so
            // an empty column skips the checks that depend on it.
            bool hasColumn = column.contentContainer.layout.height > 1f && columnBounds.height > 1f;
            string card = hud.CoachCardForTest != null ? "Aunty's card" : "the mission card";
            if (hasColumn)
                Check(shown.yMin >= columnBounds.yMax - 1f && Mathf.Abs(shown.xMin - columnBounds.xMin) < 2f,
                      $"{size}: the Dev panel stands under the left column ({card}), not over it (panel {shown.yMin:0}–{shown.yMax:0}, column {columnBounds.yMin:0}–{columnBounds.yMax:0}"
                      + (hud.ColumnMakesRoomForDevPanel ? ", the column makes room" : "") + ")");
            Check(shown.yMax <= dockTop + 1f, $"{size}: the Dev panel ends above the toolbar ({shown.yMax:0} ≤ {dockTop:0})");
            Rect window = root.worldBound;
            Check(shown.xMin >= window.xMin - 1f && shown.xMax <= window.xMax + 1f && shown.yMin >= window.yMin - 1f && shown.yMax <= window.yMax + 1f,
                  $"{size}: the Dev panel is inside the window ({shown}, window {window})");
            ScrollView list = hud.DevPanelScroll;
            // The list scrolls when its content is more than 1 pt taller than its viewport.
            bool scrolls = list.contentContainer.layout.height > list.contentViewport.layout.height + 1f;
            if (scrolls)
                Check(Mathf.Abs(shown.yMax - (dockTop - 8f)) < 2f,
                      $"{size}: with its list scrolling, the Dev panel takes the room down to the toolbar (bottom {shown.yMax:0}, toolbar {dockTop:0})");
            if (hasColumn)
            {
                // Example: a toolbar top of 700 and a column top of 100 give a room of 700 − 8 −
                // 10 − 100 = 582. Two thirds of that is 388, so a DevPanelFloorShown of 150 gives
                // a floor of 150. The panel then passes at a height of 148 or more.
                float room = dockTop - 8f - 10f - columnBounds.yMin;
                float floor = Mathf.Min(hud.DevPanelFloorShown, room * 2f / 3f);
                Check(shown.height >= floor - 2f,
                      $"{size}: the Dev panel keeps its floor, its heading and one entry ({shown.height:0} pt, floor {floor:0}; the column {(hud.ColumnMakesRoomForDevPanel ? "makes room" : "leaves room")})");
                // When the column makes room, the panel should be at the floor height within 2 pt,
                // not taller.
                if (hud.ColumnMakesRoomForDevPanel)
                    Check(Mathf.Abs(shown.height - floor) < 2f,
                          $"{size}: the column makes room for the panel's floor and no more (panel {shown.height:0} pt, floor {floor:0})");
            }
            Debug.Log($"SelfTest: {size}: Dev panel {shown}, column {columnBounds} ({card}{(hud.ColumnMakesRoomForDevPanel ? ", makes room" : "")}), toolbar top {dockTop:0}, list {(scrolls ? "scrolls" : "fits")}.");
        }
    }
}
