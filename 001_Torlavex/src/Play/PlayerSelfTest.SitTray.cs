/*
 * Runs coroutine checks of the rest control against the tray on desktop window sizes and on
 * simulated handheld profiles, plus a batch run of the Skills page that measures its parts.
 * SitTrayOnce walks the player to a seat and checks the Sit Down chip, a toast, the
 * project-history notice and a tray tooltip. It then calls SitTraySit and CheckSeatedControl,
 * checks the pointer fade, and stands with T. SitTrayTouchAt does the same on a simulated device
 * with a tapped Stand button. Every scale check compares an element's drawn height with its
 * laid-out height. All of them read the same bootstrap interface, and MeasureSkillsShares stores
 * its results in the skillsShares and skillsSharesScreen tables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest : MonoBehaviour {
        /// <summary>Walks up to the seat at one tray size and checks the Sit Down (T) button against the tray, the notices and a tray tooltip. It then sits, checks the seated label, and stands again with T.</summary>
        IEnumerator SitTrayOnce(Seat seat, string size) {
            Hud hud = bootstrap.Interface;
            // A direct cast, so a rest controller of any other type throws InvalidCastException
            // here.
            RestSit rest = (RestSit)hud.Rest;
            // The approach faces the seat's yaw turned half a turn; a seat with no yaw counts as
            // 0, so the heading is 180°.
            yield return WalkTo(seat, seat.Yaw.GetValueOrDefault() + 180f, 1.2f, 3);
            // WaitFor gives up after 2 s without failing; the Check below records the outcome and
            // names the near seat's Id, or "none".
            yield return WaitFor(() => rest.Near == seat, 2f);
            Check(rest.Near == seat, size + ": the seat is in reach (near " + (rest.Near?.Id ?? "none") + ")");
            yield return Frames(6);
            VisualElement chip = hud.RestChipForTest;
            VisualElement tray = hud.ResizeTargetForTest("tray");
            // Read once here and reused later as the tooltip's expected scale.
            float trayScale = hud.ShownPanelScale("tray");
            Debug.Log($"SelfTest: sit tray: {size}: tray {tray.worldBound} at {trayScale:0.00}×, cap {hud.PanelScaleCap("tray"):0.00}×; chip {chip.worldBound}, layout {chip.layout}.");
            Check(hud.RestChipShownForTest && hud.RestButtonForTest.text == "Sit Down (T)",
                $"{size}: the button says Sit Down (T) (\"{hud.RestButtonForTest.text}\", shows: {hud.RestChipShownForTest})");
            CheckTakesTray(chip, "Sit Down (T)", size);
            CheckTrayText(hud.RestButtonForTest, "Sit Down (T)", size);
            // The chip's bottom must sit at or above the tray's top, with half a point allowed for
            // rounding.
            Check(chip.worldBound.yMax <= tray.worldBound.yMin + 0.5f,
                $"{size}: Sit Down (T) stands above the tray ({chip.worldBound}, tray {tray.worldBound})");
            CheckInsideRoot(chip, "Sit Down (T)", size);
            yield return RestShot("sit-tray-" + size + "-beside");
            // A toast and the project-history notice at this size, checked against the tray like every other notice.
            if (hud.ProjectHistoryStarting) {
                // Start of the wait, so the log can report how long project history took to start,
                // e.g. 1.5 s is logged as 1500 ms.
                float wait = Time.realtimeSinceStartup;
                yield return WaitFor(() => !hud.ProjectHistoryStarting, 20f);
                Debug.Log($"SelfTest: sit tray: {size}: waited {(Time.realtimeSinceStartup - wait) * 1000f:0} ms for project history to start" + (hud.ProjectHistoryStarting ? "; it is still starting, so its success may hide the notice." : "."));
            }
            hud.Toast.ShowInfo("A toast over the tray");
            hud.ShowProjectNoticeForTest("A project-history notice over the tray");
            // A few frames past the show, so the checks below read where they settle.
            yield return Frames(6);
            CheckTakesTray(hud.Toast.Element, "the toast", size);
            // The first element with the sb-notice class under the interface root.
            VisualElement notice = hud.InterfaceRoot.Q(null, "sb-notice");
            // A laid-out height of zero means the notice takes no space, so a scale or bounds
            // check on it would read nothing useful.
            if (notice.layout.height <= 0f) {
                // The notice is hidden: log why, show it again where needed, and wait for it to lay out.
                Debug.Log("SelfTest: sit tray: " + size + ": the project-history notice is hidden 6 frames after it was set (" + NoticeState(hud) + "); the check waits 2 s and 10 frames.");
                // Re-shown only when the hud reports it hidden, so a notice already showing is not
                // set a second time.
                if (!hud.ProjectNoticeShown) hud.ShowProjectNoticeForTest("A project-history notice over the tray");
                hud.ForceRefresh();
                // Polls until the notice has height, for at least 2 s and 10 frames.
                yield return SitTrayLookWait(() => notice.layout.height > 0f);
                if (notice.layout.height <= 0f) {
                    Debug.Log("SelfTest: sit tray: " + size + ": the project-history notice is still hidden (" + NoticeState(hud) + ").");
                }
                // The toast is shown again after the long wait, so the window-bounds check below
                // reads a freshly shown toast.
                hud.Toast.ShowInfo("A toast over the tray");
                yield return Frames(6);
            }
            CheckTakesTray(notice, "the project-history notice", size);
            CheckInsideRoot(hud.Toast.Element, "the toast", size);
            CheckInsideRoot(notice, "the project-history notice", size);
            CheckInsideRoot(chip, "Sit Down (T) over the toast", size);
            yield return RestShot("sit-tray-" + size + "-notices");
            // Passing null clears the notice, and the toast is hidden, so the tooltip pass starts
            // with no notice over the tray.
            hud.ShowProjectNoticeForTest(null);
            hud.Toast.Hide();
            yield return Frames(3);

            // A tray control's tooltip at this size: pinned in batch mode, hovered otherwise, and read at the tray's scale (never below one).
            Func<VisualElement, bool> canHoverInTray = e => !string.IsNullOrEmpty(e.tooltip) && e.resolvedStyle.display != DisplayStyle.None && InterfaceClick.PointOn(e) != null;
            VisualElement control = tray.Query<VisualElement>().Where(canHoverInTray).First();
            Check(control != null, size + ": a tray control has a tooltip");
            if (control != null) {
                // In batch mode the tooltip is pinned directly; otherwise the mouse moves to the
                // control's reachable point, converted from panel to window coordinates.
                if (Application.isBatchMode) hud.PinTooltip(control);
                else yield return MoveMouse(PanelToWindow(control.panel, InterfaceClick.PointOn(control).Value));
                VisualElement tip = null;
                // Each poll stores the found label in tip, so after the wait tip holds the last
                // label seen, or null.
                yield return WaitFor(() => { VisualElement t = hud.InterfaceRoot.Q<Label>(null, "tooltip"); return (tip = t) is not null && !tip.ClassListContains("hidden"); }, 2.5f);
                yield return Frames(3);
                if (tip == null || tip.ClassListContains("hidden")) {
                    Check(false, size + ": the tooltip of " + control.name + " shows");
                } else {
                    // The expected scale never drops below one: a tray at 0.80× expects 1.00×, and
                    // a tray at 1.25× expects 1.25×.
                    float demanded = Mathf.Max(1f, trayScale);
                    // For example, a label laid out 24 pt tall and drawn 30 pt tall gives 1.25×.
                    float drawn = tip.worldBound.height / tip.layout.height;
                    Check(Mathf.Abs(drawn - demanded) < 0.02f,
                        $"{size}: a tray control's tooltip is drawn at {demanded:0.00}× ({drawn:0.00}×, tray {trayScale:0.00}×)");
                    CheckInsideRoot(tip, "the tooltip", size);
                    yield return RestShot("sit-tray-" + size + "-tooltip");
                }
                // Unpins so no tooltip stays pinned for later passes.
                if (Application.isBatchMode) hud.PinTooltip(null);
            }

            // SitTraySit walks back to the seat and presses the button, so the seated checks start
            // from a confirmed Seated state.
            yield return SitTraySit(seat);
            CheckSeatedControl(hud, size);

            // With the pointer well away from it, Press T to stand fades.
            Rect chipBounds = chip.worldBound;
            // A window point 120 pt above the chip's top edge, horizontally at its centre.
            Vector2 pointerAway = PanelToWindow(chip.panel, new Vector2(chipBounds.center.x, chipBounds.yMin - 120f));
            yield return MoveMouse(pointerAway);
            // Below 0.5 opacity counts as faded.
            yield return SitTrayLookWait(() => chip.resolvedStyle.opacity < 0.5f);
            Check(chip.resolvedStyle.opacity < 0.5f, $"{size}: within 2 s and 10 frames of the pointer leaving, Press T to stand is faded (opacity {chip.resolvedStyle.opacity:0.00})");
            yield return RestShot("sit-tray-" + size + "-seated");
            // With the pointer over it, it shows at full strength.
            yield return MoveMouse(PanelToWindow(chip.panel, hud.RestHintForTest.worldBound.center));
            // Above 0.98 opacity counts as full strength.
            yield return SitTrayLookWait(() => chip.resolvedStyle.opacity > 0.98f);
            Check(chip.resolvedStyle.opacity > 0.98f, $"{size}: within 2 s and 10 frames of the pointer coming over it, Press T to stand shows at full strength (opacity {chip.resolvedStyle.opacity:0.00})");
            yield return RestShot("sit-tray-" + size + "-seated-hover");
            // The pointer is moved away again before T is pressed.
            yield return MoveMouse(pointerAway);

            // T stands up.
            yield return Press(Key.T);
            // Up to 4 s for the stand; the Check below logs the state reached.
            yield return WaitFor(() => rest.State == RestPhase.Standing, 4f);
            Check(rest.State == RestPhase.Standing, $"{size}: T stands up (state {rest.State})");
            yield return Frames(5);
        }

        /// <summary>Waits for a state to show, giving up only once both 2 s and 10 frames have passed.</summary>
        static IEnumerator SitTrayLookWait(Func<bool> shown) {
            float until = Time.realtimeSinceStartup + 2f;
            // The loop ends when shown() holds, or once both 10 frames and 2 s have passed. At 60
            // fps the 2 s bound decides (about 120 frames); at 2 fps the 10 frames decide (about 5
            // s).
            for (int frames = 0; !shown() && (frames < 10 || Time.realtimeSinceStartup < until); frames++) yield return null;
        }

        /// <summary>Walks to the chair and presses the button to sit down, then confirms the chair holds the player.</summary>
        IEnumerator SitTraySit(Seat seat) {
            Hud hud = bootstrap.Interface;
            RestSit rest = (RestSit)hud.Rest;
            yield return WalkTo(seat, seat.Yaw.GetValueOrDefault() + 180f, 1.2f, 3);
            yield return WaitFor(() => rest.Near == seat, 2f);
            yield return Frames(6);

            // PressSit starts the seat; the wait below gives the state up to 4 s to become Seated.
            yield return PressSit(hud);
            yield return WaitFor(() => rest.State == RestPhase.Seated, 4f);
            Check(rest.State == RestPhase.Seated, $"the button starts a seat (state {rest.State})");
            yield return Frames(6);
        }

        /// <summary>Checks the seated desktop's Press T to stand: its scale, its text size, its place at the window's bottom centre, and that it takes no pointer.</summary>
        void CheckSeatedControl(Hud hud, string size) {
            VisualElement chip = hud.RestChipForTest;
            Rect root = hud.InterfaceRoot.worldBound;
            // On touch layouts the chip is expected at 1×; on desktop it is expected at the tray's
            // shown scale.
            float want = InterfaceLayout.Touch ? 1f : hud.ShownPanelScale("tray");
            Rect chipBounds = chip.worldBound;
            Debug.Log($"SelfTest: sit tray: {size}: seated, chip {chipBounds}, root {root}, tray {want:0.00}×.");
            Check(hud.RestHintShownForTest && hud.RestHintForTest.text == "Press T to stand",
                size + ": seated, the desktop shows Press T to stand");
            CheckDrawnAt(chip, want, "Press T to stand", size);
            CheckTrayText(hud.RestHintForTest, "Press T to stand", size);
            float bottomGap = root.yMax - chipBounds.yMax;
            // The allowed gap grows with the scale: at 1.5× it may be up to 24 pt above the
            // window's bottom, and it may hang half a point below.
            Check(bottomGap >= -0.5f && bottomGap <= 16f * Mathf.Max(1f, want),
                $"{size}: Press T to stand stands at the window's bottom ({bottomGap:0.0} pt from it; {chipBounds} in {root})");
            // ClickRiseRatio is the allowed horizontal offset from the window's centre.
            Check(Mathf.Abs(chipBounds.center.x - root.center.x) <= ClickRiseRatio,
                $"{size}: Press T to stand is centred ({chipBounds.center.x:0.0}, window {root.center.x:0.0})");
            // It takes no pointer, so a drag that begins over it looks around; what the panel picks there goes into the message.
            VisualElement under = chip.panel.Pick(hud.RestHintForTest.worldBound.center);
            // InterfaceAt must report no interface under the hint's centre in window coordinates.
            Check(!hud.InterfaceAt(PanelToWindow(chip.panel, hud.RestHintForTest.worldBound.center)),
                size + ": Press T to stand takes no pointer, so a drag from it looks around (the interface's panel picks " + (under == null ? "nothing" : under.name + " [" + string.Join(" ", under.GetClasses()) + "]") + ")");
        }

        /// <summary>Runs the rest button at one handheld profile. Beside the seat it reads Sit Down, with no key. Seated, a Stand button stands at the bottom centre of the safe area, and a tap on it stands up.</summary>
        IEnumerator SitTrayTouchAt(Seat seat, InterfaceLayout.Profile device) {
            Hud hud = bootstrap.Interface;
            RestSit rest = (RestSit)hud.Rest;
            // The device profile and its layout are applied before the window is resized to the
            // device.
            InterfaceLayout.Simulate(device);
            InterfaceLayout.Force(device.Layout);
            yield return WindowOfDevice(device);
            // The panel's scale at this device's width, the overlays' too.
            hud.Panel.scale = Screen.width / device.Width;
            Globe.GameDirector director = bootstrap.Director;
            // When a director exists, its overlay panels and its main panel take the same scale as
            // the hud panel.
            if (director != null) foreach (PanelSettings overlay in director.Interface.OverlayPanels.Append(director.Interface.Panel)) overlay.scale = hud.Panel.scale;
            hud.ForceRefresh();
            yield return Frames(10);
            // In batch mode, where the device is taller than the window and the mission card shows, the card is folded first.
            bool folded = Application.isBatchMode && device.Height > hud.InterfaceRoot.worldBound.height + 0.5f && hud.Frame5TrackerShown && !hud.Frame5MissionFoldedForTest;
            if (folded) {
                yield return TapInterface(hud.Frame5TrackerFoldForTest, "the mission card's title bar", false, true, null, () => hud.Frame5MissionFoldedForTest);
                yield return Frames(6);
                Check(hud.Frame5MissionFoldedForTest, "the fold folds the mission card (" + device.Name + ")");
            }
            // Beside the chair, as on the desktop.
            yield return WalkTo(seat, seat.Yaw.GetValueOrDefault() + 180f, 1.2f, 3);
            yield return WaitFor(() => rest.Near == seat, 2f);
            yield return Frames(6);

            // The chip is read once here and then re-checked after sitting.
            VisualElement chip = hud.RestChipForTest;
            Check(hud.RestChipShownForTest && hud.RestButtonForTest.text == "Sit Down",
                device.Name + ": the button says Sit Down, with no key (\"" + hud.RestButtonForTest.text + "\")");
            // Touch layouts expect 1× regardless of the tray.
            CheckDrawnAt(chip, 1f, "Sit Down", device.Name);
            CheckInsideRoot(chip, "Sit Down", device.Name);
            yield return RestShot("sit-tray-" + device.Name + "-beside");
            yield return SitTraySit(seat);
            Rect chipBounds = chip.worldBound;
            Rect root = hud.InterfaceRoot.worldBound;
            // The safe area's bottom edge: the root's bottom raised by the device's bottom inset.
            float floor = root.yMax - device.Safe.Bottom;
            Check(hud.RestButtonForTest.text == "Stand" && !hud.RestHintShownForTest, device.Name + ": seated, a Stand button shows (\"" + hud.RestButtonForTest.text + "\")");
            CheckDrawnAt(chip, 1f, "Stand", device.Name);
            // Stand must end at or above the safe bottom, with half a point of slack, and no more
            // than 16 pt above it.
            Check(chipBounds.yMax <= floor + 0.5f && floor - chipBounds.yMax <= 16f,
                $"{device.Name}: Stand stands at the bottom of the safe area ({floor - chipBounds.yMax:0.0} pt above its edge; {chipBounds}, safe bottom {floor:0.0})");
            // The safe area's horizontal centre. For a root spanning 0–844 with 44 pt insets on
            // both sides, this is (44 + 800) / 2 = 422.
            float centre = (root.xMin + device.Safe.Left + root.xMax - device.Safe.Right) / 2f;
            Check(Mathf.Abs(chipBounds.center.x - centre) <= ClickRiseRatio,
                $"{device.Name}: Stand is centred on the safe area ({chipBounds.center.x:0.0}, its centre {centre:0.0})");
            yield return RestShot("sit-tray-" + device.Name + "-seated");

            // A tap on Stand stands up.
            yield return TapInterface(hud.RestButtonForTest, "Stand", true, true, null, null);
            yield return WaitFor(() => rest.State == RestPhase.Standing, 4f);
            Check(rest.State == RestPhase.Standing, $"{device.Name}: a tap on Stand stands up (state {rest.State})");
            yield return Frames(5);
            // Unfolds the mission card again where this pass folded it.
            if (folded && hud.Frame5MissionFoldedForTest) {
                yield return TapInterface(hud.Frame5TrackerFoldForTest, "the folded mission card's title bar", false, true, null, () => !hud.Frame5MissionFoldedForTest);
                yield return Frames(6);
            }
        }

        /// <summary>Fails unless an element draws at the wanted scale: its drawn height over its laid-out height.</summary>
        void CheckDrawnAt(VisualElement element, float want, string what, string size) {
            // When the layout has no height the ratio is −1, which always lies more than 0.02 from
            // a positive scale, so the check fails.
            float drawn = element.layout.height > 0f ? element.worldBound.height / element.layout.height : -1f;
            Check(Mathf.Abs(drawn - want) < 0.02f, $"{size}: {what} is drawn at {want:0.00}× ({drawn:0.00}×; {element.worldBound})");
        }

        /// <summary>Says whether the project-history notice is shown, whether the history is still starting, and what the surfaces report, for the log when the notice does not show.</summary>
        static string NoticeState(Hud hud) {
            // Surfaces.Describe adds what the surfaces report, so the log line carries all three.
            return $"shown {hud.ProjectNoticeShown}, history starting {hud.ProjectHistoryStarting}; {Surfaces.Describe()}";
        }

        /// <summary>Fails unless an element draws at the tray's own scale.</summary>
        void CheckTakesTray(VisualElement element, string what, string size) {
            // The tray's scale is read at the time of each call.
            CheckDrawnAt(element, bootstrap.Interface.ShownPanelScale("tray"), what, size);
        }

        /// <summary>Fails unless words have the text size of the tray's action labels, within a tenth of a point.</summary>
        void CheckTrayText(VisualElement words, string what, string size) {
            // The first verb-label element in the tray is the reference for text size.
            VisualElement sample = bootstrap.Interface.ResizeTargetForTest("tray").Q(null, "verb-label");
            if (sample == null) {
                Check(false, size + ": the tray has an action label");
                return;
            }
            // Compares resolved font sizes, before any panel scaling.
            Check(Mathf.Abs(words.resolvedStyle.fontSize - sample.resolvedStyle.fontSize) < 0.1f,
                $"{size}: {what} has the tray's text size ({words.resolvedStyle.fontSize:0.0}, tray {sample.resolvedStyle.fontSize:0.0})");
        }

        /// <summary>Fails unless an element stays inside the interface's window.</summary>
        void CheckInsideRoot(VisualElement element, string what, string size) {
            Rect root = bootstrap.Interface.InterfaceRoot.worldBound;
            Rect bounds = element.worldBound;
            // Each edge may pass the root's edge by half a point.
            Check(bounds.xMin >= root.xMin - 0.5f && bounds.xMax <= root.xMax + 0.5f && bounds.yMin >= root.yMin - 0.5f && bounds.yMax <= root.yMax + 0.5f,
                $"{size}: {what} stays in the window ({bounds}, window {root})");
        }

        /// <summary>The batch run of the Skills page alone. It waits for the site and its interface and checks the page at start. It then sets the panel to the desktop's width in points and runs the Skills checks.</summary>
        IEnumerator SkillsOnlyTest() {
            // Adds a mouse and a keyboard through the Input System and keeps them in the shared
            // fields.
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            // The wait lasts at most OfflineStartSeconds; the null-conditional lets a missing View
            // count as not loaded.
            float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null) && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            // Only a missing interface ends the run early; a missing world fails the check above
            // but the run goes on.
            if (bootstrap.Interface == null) {
                Finish();
                yield break;
            }
            yield return Frames(20);
            yield return SkillsAtStart();
            // Sizes the panel so the window spans BatchDesktopPoints points.
            bootstrap.Interface.Panel.scale = Screen.width / BatchDesktopPoints;
            yield return Frames(20);
            yield return SkillsTest();
            yield return SkillsServerTest();
            Finish();
        }

        /// <summary>The smallest text that shows on the open Skills page, in points at the page's drawing scale, and which part it is.</summary>
        static float SmallestSkillsWords(Hud hud, out string part) {
            // With no open page the result is 0 and the part stays "none".
            part = "none";
            float smallest = float.MaxValue;
            VisualElement page = hud.SkillsPageForTest;
            if (page == null) return 0f;
            foreach (TextElement run in page.Query<TextElement>().ToList()) {
                // Runs with no visible text or no drawn width are skipped.
                if (string.IsNullOrWhiteSpace(run.text) || run.worldBound.width <= 0f) continue;
                bool shown = true;
                // Walks from the run up through its ancestors, stopping after the page itself; any
                // ancestor with display None or visibility Hidden hides the run.
                for (VisualElement w = run; w != null && shown; w = w == page ? null : w.parent)
                    shown = w.resolvedStyle.display != DisplayStyle.None && w.resolvedStyle.visibility != Visibility.Hidden;
                // Converts the font size to points at the page's drawing scale, e.g. 12 at 1.5
                // gives 18.
                float points = run.resolvedStyle.fontSize * hud.SkillsScaleForTest;
                if (shown && points < smallest) {
                    smallest = points;
                    part = string.Join(".", run.GetClasses()) + " \"" + run.text + "\"";
                }
            }
            // Returns 0 when no shown text was found.
            return smallest == float.MaxValue ? 0f : smallest;
        }

        /// <summary>Measures the Skills page's laid-out parts as shares of the page's width and height. It keeps them under the given name with the screen's size and drawing scale, and logs them.</summary>
        void MeasureSkillsShares(string where) {
            // An element that is missing or not displayed counts as zero height, which the Wide
            // and Tall helpers then skip.
            float Height(VisualElement w) => (w != null && Displayed(w)) ? w.worldBound.height : 0f;
            Hud hud = bootstrap.Interface;
            VisualElement page = hud.SkillsPageForTest;
            // The panel's visual tree layout is the screen's size in points; a missing page or
            // panel leaves a zero-sized rect that the guard below rejects.
            Rect? screenRect = page?.panel?.visualTree.layout;
            Rect screen = screenRect ?? default;
            if (page == null || screen.width <= 0f || screen.height <= 0f) {
                Check(false, "the Skills page is open to measure its parts (" + where + ")");
                return;
            }
            float scale = hud.SkillsScaleForTest;
            var shares = new Dictionary<string, float>();
            // Shares are fractions of the screen's width or height, and parts measuring zero or
            // less are left out.
            void Wide(string part, float points) { if (points > 0f) shares[part] = points / screen.width; }
            void Tall(string part, float points) { if (points > 0f) shares[part] = points / screen.height; }

            VisualElement side = page.Q("skills-side");
            // The left column's drawn width less its left padding, which is scaled by the page's
            // scale to match.
            if (side != null) Wide("left column", side.worldBound.width - side.resolvedStyle.paddingLeft * scale);
            // The page's texts, by their drawn font size
            void Font(string part, VisualElement v) { if (v != null && Displayed(v)) Tall(part, v.resolvedStyle.fontSize * scale); }
            Font("branch name", page.Q(null, "tt-branch-name"));
            Font("branch count", page.Q(null, "tt-branch-count"));
            Tall("branch picture", Height(page.Q(null, "tt-icon-slot")));
            Tall("portrait", Height(page.Q("skills-portrait")));
            // Only displayed tiles count toward cards, gaps and tile texts.
            var tiles = page.Query(null, "tt-tile").ToList().Where(Displayed).ToList();
            var cards = tiles.Select(t => t.worldBound).ToList();
            // Card size is taken from the first displayed tile.
            if (cards.Count > 0) { Wide("card width", cards[0].width); Tall("card height", cards[0].height); }
            Tall("card picture", Height(tiles.Select(t => t.Q(null, "tt-art")).FirstOrDefault(a => a != null)));
            // The largest card-name font among the tiles, scaled to points; no tiles gives 0,
            // which leaves the part out.
            Tall("card name", tiles.Select(t => t.Q<Label>(null, "tt-name")?.resolvedStyle.fontSize ?? 0f).DefaultIfEmpty(0f).Max() * scale);
            Font("card text", tiles.Select(t => t.Q(null, "tt-text")).FirstOrDefault(t => t != null));
            float gap = float.MaxValue, rowGap = float.MaxValue;
            // Compares every pair of cards. A pair whose tops lie within 1 pt of each other is in
            // one row, so cards at x 0–100 and 120–220 give a 20 pt column gap; the row gap works
            // the same way with matching left edges.
            foreach (Rect a in cards) foreach (Rect b in cards) {
                if (Mathf.Abs(a.yMin - b.yMin) < 1f && b.xMin > a.xMax) gap = Mathf.Min(gap, b.xMin - a.xMax);
                if (Mathf.Abs(a.xMin - b.xMin) < 1f && b.yMin > a.yMax) rowGap = Mathf.Min(rowGap, b.yMin - a.yMax);
            }
            if (gap < float.MaxValue) Wide("column gap", gap);
            if (rowGap < float.MaxValue) Tall("row gap", rowGap);
            VisualElement info = page.Q(null, "tt-info");
            if (info != null && Displayed(info)) { Wide("details box width", info.worldBound.width); Tall("details box height", info.worldBound.height); }
            Tall("details picture", Height(page.Q(null, "tt-detail-art")));
            Font("details name", page.Q(null, "tt-detail-name"));
            Font("details text", page.Q(null, "tt-detail-text"));
            Font("effect", page.Q(null, "tt-row-label"));
            var unlock = page.Q(null, "tt-unlock");
            Font("Hold to learn", unlock);
            Tall("Hold to learn height", Height(unlock));
            Tall("Back", Height(page.Q("skills-back")));
            // Results are stored under the given name, so measuring the same name again replaces
            // the earlier entry.
            skillsShares[where] = shares;
            skillsSharesScreen[where] = (screen.width, screen.height, scale);
            var key = page.Q(null, "tt-branch-key");
            // The branch key's size goes only into the log line, as a percentage of the screen's
            // height, and not into the shares.
            string row = key != null && Displayed(key) ? $"; key {key.resolvedStyle.fontSize * scale / screen.height * 100f:0.##} %" : "";
            // Each share is logged as a percentage, e.g. 0.125 becomes 12.5 %.
            Debug.Log($"SelfTest: shares {where} ({screen.width:0} x {screen.height:0} pt, drawn at {scale:0.###}): " + string.Join(", ", shares.Select(kv => $"{kv.Key} {kv.Value * 100f:0.##} %")) + row);
        }
    }
}
