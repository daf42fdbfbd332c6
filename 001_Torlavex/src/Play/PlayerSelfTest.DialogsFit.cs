/*
 * Opens each dialog in turn and checks, at each screen size, that the dialog box and its visible
 * controls and text stay inside both the dialog frame and the window. It also checks that tall
 * content scrolls with a visible bar, that the close × sits in the header clear of the body, and
 * that planet overlays do not draw over windows when Credits opens under the server banner. Dialog
 * openers are coroutines listed by PlanetDialogs and run one by one by DialogsFit, which shares
 * the dialogSkipped flag with them. Failures go through Check or SurfaceViolation, whose keys join
 * a kind, element names, state and size with "|". Resize drags save panel scales and layout
 * overrides first and put them back afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using Torlavex.Globe;
using Torlavex.Tutorials;
using Torlavex.UI;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Builds the ordered list of labels and opener coroutines that DialogsFit walks. On touch
        /// the Tutorials list opener is left out and a log line says so, so the list has three
        /// entries on touch and four otherwise.
        /// </summary>
        System.Collections.Generic.List<(string label, Func<IEnumerator> open)> PlanetDialogs()
        {
            var w = this;
            var list = new System.Collections.Generic.List<(string label, Func<IEnumerator> open)>();
            if (playTouch)
            {
                Debug.Log("SelfTest: surfaces: the Tutorials list is a page on touch; its dialog is not checked here.");
            }
            else
            {
                list.Add(("the Tutorials list", () => RunNow(w.bootstrap.Interface.OpenTutorialsForTest)));
            }
            list.Add(("the welcome window", () => RunNow(w.bootstrap.Interface.OpenWelcomeForTest)));
            string longest = w.bootstrap.Director?.Globe?.Data?.projects?
                .Where(p => p.playable).OrderByDescending(p => p.name.Length).FirstOrDefault()?.name
                ?? "Pacific Flight";
            // The questions are opened with the longest names they can carry.
            list.Add(("the start-over question", () => RunNow(() => w.bootstrap.Interface.OpenStartOverForTest(longest))));
            string longestTutorial = Torlavex.Tutorials.TutorialCatalog.All
                .OrderByDescending(t => t.Title.Length).First().Title;
            list.Add(("the tutorial reset question", () => RunNow(() => w.bootstrap.Interface.AskTutorialReset(longestTutorial, () => { }, SurfaceScope.Planet))));
            return list;
        }

        /// <summary>
        /// Presses Settings, waits up to 3 seconds for a dialog, and lets layout settle for four
        /// frames. It then presses the shown element with the given name, which opens the dialog
        /// under test on top of Settings.
        /// </summary>
        IEnumerator FromSettings(string name, string what)
        {
            yield return SurfacePress(SettingsControl(), "Settings");
            yield return WaitFor(() => bootstrap.Interface.DialogOpen, 3f);
            yield return Frames(4);
            yield return SurfacePress(InterfaceElementAny(e => e.name == name && SurfaceShown(e)), what);
        }

        /// <summary>
        /// Switches on the Dev and Reset panels through Hud flags rather than by clicks, and waits
        /// five frames for them to lay out. It then looks for a shown Button that carries the given
        /// class.
        /// </summary>
        IEnumerator FromDevReset(string name, string what)
        {
            Hud hud = bootstrap.Interface;
            hud.DevPanelOpen = true;
            hud.ResetPanelOpen = true;
            yield return Frames(5);
            VisualElement button = InterfaceElementAny(e => e is Button && e.ClassListContains(name) && SurfaceShown(e));
            // With no button, setting the shared dialogSkipped flag tells DialogsFit not to wait
            // for a dialog that will never open.
            if (button == null)
            {
                Debug.Log("SelfTest: surfaces: Dev › Reset has no " + what + " here; its dialog is not checked.");
                dialogSkipped = true;
                yield break;
            }
            yield return SurfacePress(button, what);
        }

        /// <summary>
        /// Presses the visible frame-menu element, waits up to 2 seconds for the page to open, then
        /// four frames, and then presses the given row on that page.
        /// </summary>
        IEnumerator FromMenuPage(string row, string what)
        {
            Hud hud = bootstrap.Interface;
            yield return SurfacePress(VisibleNamed("frame-menu"), "Menu");
            yield return WaitFor(() => hud.PageOpen, 2f);
            yield return Frames(4);
            yield return PressRow(row, what);
        }

        /// <summary>
        /// Reaches a Dev row in two steps: it first presses the menu's Dev row, then presses the
        /// given row on the page that opens.
        /// </summary>
        IEnumerator FromDevPage(string row, string what)
        {
            yield return FromMenuPage("menu-dev", "Dev");
            // Stops when an opener has marked the dialog as skipped, so nothing is pressed on a
            // page that may not be there.
            if (dialogSkipped)
                yield break;
            yield return Frames(4);
            yield return PressRow(row, what);
        }

        /// <summary>
        /// For each entry it closes every dialog, clears dialogSkipped, runs the opener, and waits
        /// up to 5 seconds for a top dialog. It then checks scopes and runs DialogAtSizes on that
        /// dialog. A skipped entry produces no check at all, and a dialog that never opens fails
        /// once.
        /// </summary>
        IEnumerator DialogsFit(System.Collections.Generic.List<(string label, Func<IEnumerator> open)> list)
        {
            // A virtual keyboard device is added once and kept in the keyboard field for later
            // runs.
            if (keyboard == null)
                keyboard = InputSystem.AddDevice<Keyboard>();
            foreach (var (what, open) in list)
            {
                Hud hud = bootstrap.Interface;
                // Closing first means each opener starts from a bare interface, so
                // TopDialogForTest can only report the dialog this opener made.
                hud.CloseDialogsForTest();
                yield return Frames(4);
                dialogSkipped = false;
                yield return open();
                if (!dialogSkipped)
                {
                    yield return WaitFor(() => hud.TopDialogForTest != null, 5f);
                    yield return Frames(4);
                    VisualElement box = hud.TopDialogForTest;
                    Check(box != null, what + " opens a dialog");
                    if (box != null)
                    {
                        Debug.Log("SelfTest: surfaces: " + what + " opened " + SurfaceName(box) + ".");
                        CheckSurfaceScopes(what + " open", true);
                        yield return DialogAtSizes(box);
                    }
                }
            }
            // After the last entry, also closes the Dev and Reset panels that FromDevReset may
            // have left open, then forces a refresh so later steps start from a plain layout.
            bootstrap.Interface.CloseDialogsForTest();
            bootstrap.Interface.ResetPanelOpen = false;
            bootstrap.Interface.DevPanelOpen = false;
            bootstrap.Interface.ForceRefresh();
            yield return Frames(6);
        }

        /// <summary>
        /// Checks one dialog at one state and size: its frame against the window, each counted
        /// descendant against the frame and the window, the overflow problems InterfaceOverflow
        /// reports, and, for dialog-whole boxes, any scrolling.
        /// </summary>
        void CheckDialogFits(VisualElement box, string state, string size)
        {
            Rect screen = bootstrap.Interface.InterfaceRoot.worldBound;
            string name = "dialog/" + SurfaceName(box);
            // A hidden dialog is one failure, and the rest of the checks are skipped for it.
            if (!SurfaceShown(box))
            {
                Check(false, name + " shows at " + size);
                return;
            }
            Rect frame = box.worldBound;
            if (!Within(frame, screen))
            {
                SurfaceViolation("offscreen|" + name + "|" + state + "|" + size,
                    string.Format("{0} {1} passes the window {2}", name, frame, screen));
            }
            // Elements inside a scroll view are left out, since their bounds can lie past the view
            // while still being reachable by scrolling.
            box.Query<VisualElement>().ForEach(element =>
            {
                if (element == box || InScrolledPart(element, box) || !SurfaceShown(element))
                    return;
                // Only elements a player reads or touches count. These are text elements with
                // non-blank text, any Button even when its text is blank, and toggles, text
                // fields, dropdowns and scroll views.
                bool counts = element is TextElement label
                    ? !string.IsNullOrWhiteSpace(label.text) || element is Button
                    : element is Toggle || element is TextField || element is DropdownField || element is ScrollView;
                if (!counts)
                    return;
                Rect bounds = element.worldBound;
                if (Within(bounds, frame) && Within(bounds, screen))
                    return;
                // Quotes at most 24 characters of the text, so a 30-character label shows its
                // first 24 characters followed by an ellipsis.
                string quoted = element is TextElement shown && !string.IsNullOrEmpty(shown.text)
                    ? " \"" + (shown.text.Length > 24 ? shown.text.Substring(0, 24) + "…" : shown.text) + "\""
                    : "";
                SurfaceViolation("offscreen|" + name + "/" + SurfaceName(element) + "|" + state + "|" + size,
                    string.Format("{0}{1} {2} lies outside {3} {4} or the window {5}",
                        SurfaceName(element), quoted, bounds, name, frame, screen));
            });
            foreach (InterfaceOverflow.Problem problem in InterfaceOverflow.Find(box))
            {
                SurfaceViolation("fit|" + name + "/" + problem.Element + "|" + state + "|" + size, problem.ToString());
            }
            // A dialog-whole box must show all its content without scrolling. Content more than
            // ClickRiseRatio taller than its view breaks that rule.
            if (box.ClassListContains("dialog-whole"))
            {
                // The rule is enforced on desktop, on the tablet touch layout, and with the inter
                // typeface. Any other face only logs the scroll.
                bool phoneFace = !playTouch || LaunchArguments.Value("-touchLayout") == "tablet" || UiFonts.Typeface == "inter";
                box.Query<ScrollView>().ForEach(view =>
                {
                    // For example, content 520 pt tall in a 500 pt viewport gives over = 20.
                    float over = view.contentContainer.layout.height - view.contentViewport.layout.height;
                    if (over <= ClickRiseRatio)
                        return;
                    if (phoneFace)
                    {
                        SurfaceViolation("scroll|" + name + "/" + SurfaceName(view) + "|" + state + "|" + size,
                            string.Format("{0} scrolls at {1}: its content is {2:F0} pt taller than its view", name, size, over));
                        return;
                    }
                    Debug.Log(string.Format("Self-test: the whole-dialog check is not made in this face, which phones do not draw ({0} scrolls {1:F0} pt at {2}, face {3}; run with -uiFont inter)",
                        name, over, size, UiFonts.Typeface));
                });
            }
        }

        /// <summary>
        /// Lets the inner rect overhang the outer one by up to ClickRiseRatio on each side, so a
        /// rect that sits exactly on an edge still passes.
        /// </summary>
        static bool Within(Rect inner, Rect outer)
        {
            return inner.xMin >= outer.xMin - ClickRiseRatio && inner.yMin >= outer.yMin - ClickRiseRatio
                && inner.xMax <= outer.xMax + ClickRiseRatio && inner.yMax <= outer.yMax + ClickRiseRatio;
        }

        /// <summary>
        /// Walks up the ancestors, stopping before box. The element itself is not tested, so a
        /// ScrollView that sits directly in the dialog counts as not scrolled, which is why scroll
        /// views are checked at all in CheckDialogFits.
        /// </summary>
        static bool InScrolledPart(VisualElement element, VisualElement box)
        {
            for (VisualElement parent = element.parent; parent != null && parent != box; parent = parent.parent)
            {
                if (parent is ScrollView)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Fills each vertical scroll view that is shown and not nested in another with tall
        /// content. It then checks that each bar shows, that nothing outside a scroll part covers
        /// the scrolling area, and that the × sits in the header and covers nothing. Finally it
        /// saves a screenshot and removes the fillers.
        /// </summary>
        IEnumerator CloseClearOfBody(VisualElement box, string state, string size)
        {
            string name = "dialog/" + SurfaceName(box);
            Rect screen = bootstrap.Interface.InterfaceRoot.worldBound;
            List<ScrollView> scrolls = box.Query<ScrollView>()
                .Where(s => s.mode != ScrollViewMode.Horizontal && SurfaceShown(s) && !InScrolledPart(s, box))
                .ToList();
            var fillers = new List<VisualElement>();
            foreach (ScrollView scroll in scrolls)
            {
                var filler = new VisualElement { name = "surfaces-long-content", pickingMode = PickingMode.Ignore };
                // The filler is twice the window height with a floor of 400 pt, so a 700 pt window
                // gets 1400 pt. The floor guarantees overflow even in a very short window.
                filler.style.height = 2f * Mathf.Max(screen.height, 400f);
                // Without this the flex layout could squeeze the filler down and no overflow would
                // appear.
                filler.style.flexShrink = 0f;
                scroll.contentContainer.Add(filler);
                fillers.Add(filler);
            }
            bootstrap.Interface.ForceRefresh();
            yield return Frames(4);
            foreach (ScrollView scroll in scrolls)
            {
                // Scroll views whose scroller visibility is Hidden are excused from showing a bar.
                if (scroll.verticalScrollerVisibility != ScrollerVisibility.Hidden && !VerticalBarShown(scroll))
                {
                    SurfaceViolation("scrollbar|" + name + "/" + SurfaceName(scroll) + "|" + state + "|" + size,
                        SurfaceName(scroll) + " " + Pt(scroll.worldBound) + " shows no scroll bar with content taller than the window");
                }
            }
            List<InterfaceOverlap.Item> items = InterfaceOverlap.Items(box)
                .Where(item => !InScrolledPart(item.Element, box))
                .ToList();
            foreach (InterfaceOverlap.Item item in items)
            {
                VisualElement element = item.Element;
                // The close button is recognized by its × text or by the dialog-x class, so a ×
                // made by hand is caught as well.
                bool isClose = element is Button button && (button.text == "×" || button.ClassListContains("dialog-x"));
                Rect rect = isClose ? element.worldBound : item.Rect;
                string label = isClose ? "×" : SurfaceName(element);
                if (isClose)
                {
                    // A × passes only when it has the dialog-x class and its direct parent has the
                    // dialog-header class.
                    if (!element.ClassListContains("dialog-x") || !(element.parent?.ClassListContains("dialog-header") ?? false))
                    {
                        SurfaceViolation("close-placed|" + name + "|" + state + "|" + size,
                            name + " places its own × " + Pt(rect) + "; a dialog's × goes in its header row, made by Hud.DialogHeader");
                    }
                }
                // Any item whose rect crosses a scroll view's bounds is reported. The × gets its
                // own key when it lands on the bar.
                foreach (ScrollView scroll in scrolls)
                {
                    if (Crosses(rect, scroll.worldBound))
                    {
                        // When no bar shows, Rect.zero has no area, so Crosses fails and any
                        // overlap is reported as over-body instead.
                        Rect bar = VerticalBarShown(scroll) ? scroll.verticalScroller.worldBound : Rect.zero;
                        if (isClose && Crosses(rect, bar))
                        {
                            SurfaceViolation("close-scrollbar|" + name + "/" + SurfaceName(scroll) + "|" + state + "|" + size,
                                "the × " + Pt(rect) + " covers the scroll bar " + Pt(bar) + " of " + SurfaceName(scroll));
                        }
                        else
                        {
                            SurfaceViolation("over-body|" + name + "/" + label + "/" + SurfaceName(scroll) + "|" + state + "|" + size,
                                label + " " + Pt(rect) + " covers the scrolling part " + Pt(scroll.worldBound) + " of " + SurfaceName(scroll));
                        }
                    }
                }
                if (isClose)
                {
                    // The × is compared with every other item that is neither its ancestor nor its
                    // descendant. Holds returns true for the element itself, so it never flags
                    // itself.
                    foreach (InterfaceOverlap.Item other in items)
                    {
                        if (!Holds(element, other.Element) && !Holds(other.Element, element) && Crosses(rect, other.Rect))
                        {
                            SurfaceViolation("close-cover|" + name + "/" + SurfaceName(other.Element) + "|" + state + "|" + size,
                                "the × " + Pt(rect) + " covers " + InterfaceOverlap.Describe(other.Element) + " " + Pt(other.Rect));
                        }
                    }
                }
            }
            // The screenshot is taken while the fillers are still in place, so it shows the
            // long-content layout.
            SaveSized("surfaces-" + state + "-" + size + "-long");
            foreach (VisualElement filler in fillers)
                filler.RemoveFromHierarchy();
            bootstrap.Interface.ForceRefresh();
            yield return Frames(3);
        }

        /// <summary>
        /// Both the width and the height of the shared area must exceed ClickRiseRatio. Rects along
        /// x of [0,10] and [10,20] share 0 and do not cross.
        /// </summary>
        static bool Crosses(Rect a, Rect b)
        {
            return Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin) > ClickRiseRatio
                && Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin) > ClickRiseRatio;
        }

        /// <summary>
        /// Also returns true when element is ancestor itself.
        /// </summary>
        static bool Holds(VisualElement ancestor, VisualElement element)
        {
            for (VisualElement current = element; current != null; current = current.parent)
            {
                if (current == ancestor)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rounds to whole points, giving strings such as "[12,40 300×200]".
        /// </summary>
        static string Pt(Rect r)
        {
            return string.Format("[{0:0},{1:0} {2:0}×{3:0}]", r.xMin, r.yMin, r.width, r.height);
        }

        /// <summary>
        /// Passing null clears the banner. Nothing happens when the director or its interface is
        /// missing.
        /// </summary>
        /// <summary>The banner text the surfaces check raises.</summary>
        const string SurfacesBanner = "Surfaces check: a server banner";

        /// <summary>Whether a scroll view's vertical bar shows (displayed and laid out).</summary>
        static bool VerticalBarShown(ScrollView scroll) =>
            scroll.verticalScroller != null && Displayed(scroll.verticalScroller) && scroll.verticalScroller.worldBound.width > 0f;

        void SurfacesBannerUp(bool up)
        {
            bootstrap.Director?.Interface?.SetServerBanner(up ? SurfacesBanner : null);
        }

        /// <summary>
        /// Windows are census entries on the dialog layer or with "/page-" in their key. Each
        /// planet-upper surface must not share more than ClickRiseRatio with any of them in both
        /// directions.
        /// </summary>
        void CheckPlanetOverWindows(string state, string size)
        {
            List<SeenSurface> census = SurfaceCensus();
            List<SeenSurface> windows = census.Where(s => s.Layer == "dialog" || s.Key.Contains("/page-")).ToList();
            if (windows.Count == 0)
                return;
            foreach (SeenSurface upper in census.Where(s => s.Layer == "planet-upper"))
            {
                foreach (SeenSurface window in windows)
                {
                    // When the boxes do not meet, the min and max cross over and the width or
                    // height comes out zero or negative, so the test below fails.
                    Rect overlap = Rect.MinMaxRect(
                        Mathf.Max(upper.Box.xMin, window.Box.xMin), Mathf.Max(upper.Box.yMin, window.Box.yMin),
                        Mathf.Min(upper.Box.xMax, window.Box.xMax), Mathf.Min(upper.Box.yMax, window.Box.yMax));
                    if (overlap.width > ClickRiseRatio && overlap.height > ClickRiseRatio)
                    {
                        SurfaceViolation("cover|" + upper.Key + "|" + window.Key + "|" + state + "|" + size,
                            string.Format("{0} {1} draws over {2} {3}", upper.Key, upper.Box, window.Key, window.Box));
                    }
                }
            }
        }

        /// <summary>
        /// Needs the planet view (director.Current equal to default) with no travel in progress;
        /// otherwise it records one failure and stops. It then expects the banner, opens Credits
        /// from the menu, checks that no planet overlay covers it, saves a screenshot, and expects
        /// the banner back once everything closes.
        /// </summary>
        IEnumerator PlanetCreditsWithBanner(string change)
        {
            GameDirector director = bootstrap.Director;
            GlobeHud globe = director?.Interface;
            Hud hud = bootstrap.Interface;
            if (globe == null || hud == null || director.Current != default || director.Traveling)
            {
                Check(false, string.Format("the planet shows for its Credits step after {0} (view {1}, travel {2})",
                    change, director?.Current, director?.TravelPhase));
                yield break;
            }
            Check(globe.ServerBanner != null, "the server banner shows on the planet after " + change);
            CheckNoCreditText("the planet with the server banner after " + change, null);
            yield return PressCreditsInMenu("the planet");
            yield return WaitFor(() => hud.DialogOpen || hud.PageOpen, 3f);
            Check(hud.DialogOpen || hud.PageOpen, "the menu opens Credits over the planet");
            yield return Frames(6);
            CheckPlanetOverWindows("Credits over the planet with the server banner",
                string.Format("{0}x{1}", Screen.width, Screen.height));
            // The banner may step back while Credits shows, so its state here is only logged.
            Debug.Log("SelfTest: surfaces: Credits over the planet; the server banner "
                + (globe.ServerBanner != null ? "shows" : "steps back") + ".");
            yield return SaveWindow("surfaces-planet-credits");
            hud.CloseDialogsForTest();
            hud.ClosePagesForTest();
            yield return Frames(6);
            Check(globe.ServerBanner != null, "the server banner shows again on the planet when Credits closes");
        }

        /// <summary>
        /// Beyond being shown, the element must also have a point where InterfaceClick can press
        /// it.
        /// </summary>
        VisualElement VisibleClass(string name)
        {
            return InterfaceElementAny(e => e.ClassListContains(name) && SurfaceShown(e) && InterfaceClick.PointOn(e).HasValue);
        }

        /// <summary>
        /// Returns true whenever SiteController.HideHover is set. Otherwise it is true only if some
        /// non-null globe root resolves to hidden.
        /// </summary>
        bool PlanetHiddenByCapture()
        {
            if (!SiteController.HideHover)
            {
                return bootstrap.Director.Interface.RootsForTest
                    .Any(r => r != null && r.resolvedStyle.visibility == Visibility.Hidden);
            }
            return true;
        }

        /// <summary>
        /// Skipped on touch, with no Hud, and in batch mode. It saves each panel's scale, the Dev
        /// bar's own-size flag, and the simulated and forced layouts, then runs the drags at each
        /// size on the desktop layout and puts all of it back.
        /// </summary>
        IEnumerator ResizeDrags()
        {
            Hud hud = bootstrap.Interface;
            if (playTouch || hud == null)
                yield break;
            if (Application.isBatchMode)
            {
                Debug.Log("SelfTest: surfaces: the resize drags need a windowed player (WINDOWED=1); batch mode skips them.");
                yield break;
            }
            if (hud.FilterMenuOpen)
                hud.CloseFilterMenu();
            if (mouse == null)
                mouse = InputSystem.AddDevice<Mouse>();
            // Reading before["devbar"] later requires "devbar" to be among Hud.PlayerSizedPanels.
            Dictionary<string, float> before = Hud.PlayerSizedPanels.ToDictionary(p => p, p => hud.PanelScaleOf(p));
            bool ownDevBar = hud.DevBarOwnSize;
            InterfaceLayout.Profile? simulated = InterfaceLayout.Simulated;
            InterfaceLayout.Kind? forced = InterfaceLayout.Forced;
            foreach (var (width, height) in ResizeSizes)
            {
                // Clears any simulated profile so the forced desktop layout governs each size.
                InterfaceLayout.Simulate(null);
                InterfaceLayout.Force(InterfaceLayout.Kind.Desktop);
                yield return Frames(6);
                // On a 1920x1080 screen, a 2560x1440 target gives min(0.75, 0.75) = 0.75. Any
                // target no larger than the screen gives 1.
                float scale = Mathf.Min(1f, Mathf.Min((float)Screen.width / width, (float)Screen.height / height));
                yield return AtSize(width, height, scale,
                    () => ResizeDragsAtSize(string.Format("desktop-{0}x{1}", width, height)));
            }
            InterfaceLayout.Simulate(simulated);
            InterfaceLayout.Force(forced);
            // The Dev bar is restored on its own: it gets back its saved scale if it had an own
            // size, and otherwise it is reset so it follows the toolbar again.
            foreach (KeyValuePair<string, float> panel in before.Where(p => p.Key != "devbar"))
            {
                hud.SetPanelScale(panel.Key, panel.Value, true);
            }
            if (ownDevBar)
                hud.SetPanelScale("devbar", before["devbar"], true);
            else
                hud.ResetPanelScale("devbar", true);
            hud.CloseDialogsForTest();
            hud.ForceRefresh();
            yield return Frames(6);
        }

        /// <summary>
        /// For the tray, the column panel, the inspector and the Dev bar, drags the grip to the
        /// largest and then the smallest size. After each drag it checks the shown, kept and saved
        /// scale and the layout. It ends by double-clicking the grip and checking the reset.
        /// </summary>
        IEnumerator ResizeDragsAtSize(string size)
        {
            Hud hud = bootstrap.Interface;
            hud.ForceRefresh();
            yield return Frames(6);
            foreach (string name in new[] { "tray", hud.ColumnPanelForTest, "inspector", "devbar" })
            {
                // The tray uses its handle at index 1, the other panels index 0.
                VisualElement handle = hud.ResizeHandleForTest(name, name == "tray" ? 1 : 0);
                VisualElement target = hud.ResizeTargetForTest(name);
                string what = name == "devbar" ? "the Dev bar's edge" : "the " + name + " grip";
                // A missing or hidden grip is one failure, and that panel's drags are skipped.
                if (handle == null || target == null || !SurfaceShown(handle))
                {
                    Check(false, size + ": " + what + " shows");
                    continue;
                }
                foreach (bool largest in new[] { true, false })
                {
                    string end = largest ? "largest" : "smallest";
                    float start = hud.ShownPanelScale(name);
                    // The Dev bar's text height is taken before the drag so CheckDevBarText can
                    // compare before and after.
                    float text = DevBarTextHeight();
                    yield return new WaitForSecondsRealtime(WallStartMeters);
                    yield return DragHandle(name, handle, target, largest);
                    float shown = hud.ShownPanelScale(name);
                    float cap = hud.PanelScaleCap(name);
                    // The expected scale is the cap or the drag end, whichever is lower, so a cap
                    // of 0.5 makes both ends 0.5. The scale also must not move against the drag by
                    // more than DecorFarMostChanged.
                    float expected = largest ? Mathf.Min(cap, WeatherHoldSeconds) : Mathf.Min(cap, 0.6f);
                    Check(Mathf.Abs(shown - expected) < 0.02f
                            && (largest ? shown >= start - DecorFarMostChanged : shown <= start + DecorFarMostChanged),
                        string.Format("{0}: a drag on {1} makes it as {2} as it goes ({3:0.00} → {4:0.00}×; cap {5:0.00}×)",
                            size, what, largest ? "large" : "small", start, shown, cap));
                    // The stored scale never falls below 0.6, even when the cap holds the shown
                    // scale lower. For example, shown 0.5 gives kept 0.6.
                    float kept = Mathf.Max(shown, 0.6f);
                    Check(Mathf.Abs(hud.PanelScaleOf(name) - kept) < 0.01f,
                        string.Format("{0}: {1} keeps the size that shows ({2:0.00}×, shown {3:0.00}×)",
                            size, name, hud.PanelScaleOf(name), shown));
                    // The Dev bar saves under its own key, and every other panel saves under
                    // Torlavex.PanelScale plus its name.
                    string key = name == "devbar" ? "Torlavex.DevBarScale" : "Torlavex.PanelScale." + name;
                    Check(Mathf.Abs(DevicePrefs.GetFloat(key, -1f) - kept) < 0.01f,
                        string.Format("{0}: {1}'s size is saved on this computer ({2} = {3:0.00})",
                            size, name, key, DevicePrefs.GetFloat(key, -1f)));
                    string state = "surfaces-drag-" + name + "-" + end;
                    CheckSurfaceLayout(state, size, "");
                    CheckResizedInside(name, target, state, size);
                    foreach (InterfaceOverflow.Problem problem in InterfaceOverflow.Find(hud.InterfaceRoot))
                    {
                        SurfaceViolation("fit|" + problem.Element + "|" + state + "|" + size, problem.ToString());
                    }
                    if (name == "devbar")
                        CheckDevBarText(start, shown, text, size, end);
                    SaveSized(state + "-" + size);
                    // InheritedDialog runs only after the largest drag.
                    if (largest)
                        yield return InheritedDialog(name, size, null);
                }
                yield return new WaitForSecondsRealtime(WallStartMeters);
                yield return DoubleClickHandle(handle);
                float restored = hud.ShownPanelScale(name);
                // After the double-click the Dev bar must drop its own size and its saved key, and
                // show the toolbar's shown scale clipped to the Dev bar's cap.
                if (name == "devbar")
                {
                    Check(!hud.DevBarOwnSize && !DevicePrefs.HasKey("Torlavex.DevBarScale")
                            && Mathf.Abs(restored - Mathf.Min(hud.ShownPanelScale("tray"), hud.PanelScaleCap("devbar"))) < 0.02f,
                        string.Format("{0}: a double-click on the Dev bar's edge gives it the toolbar's size again ({1:0.00}×, toolbar {2:0.00}×, own size {3})",
                            size, restored, hud.ShownPanelScale("tray"), hud.DevBarOwnSize ? "kept" : "forgotten"));
                }
                else
                {
                    // Every other panel must show min(1, cap) and have 1 saved.
                    Check(Mathf.Abs(restored - Mathf.Min(1f, hud.PanelScaleCap(name))) < 0.02f
                            && Mathf.Abs(DevicePrefs.GetFloat("Torlavex.PanelScale." + name, -1f) - 1f) < 0.01f,
                        string.Format("{0}: a double-click on {1} gives it its normal size ({2:0.00}×, saved {3:0.00})",
                            size, what, restored, DevicePrefs.GetFloat("Torlavex.PanelScale." + name, -1f)));
                }
            }
        }

        /// <summary>
        /// Picks a point on the panel's rect by panel name: bottom centre for the tray, top right
        /// for the inspector, and the bottom edge at from's x for the Dev bar. Any other name gets
        /// target.min, the top left, since y grows downward in UI Toolkit.
        /// </summary>
        static Vector2 ResizeAnchor(string name, Rect target, Vector2 from)
        {
            switch (name)
            {
                case "tray":
                    return new Vector2(target.center.x, target.yMax);
                case "inspector":
                    return new Vector2(target.xMax, target.yMin);
                case "devbar":
                    return new Vector2(from.x, target.yMax);
                default:
                    return target.min;
            }
        }
    }
}
