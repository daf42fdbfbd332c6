/*
 * Plays the tutorial's interface and camera the way a player would, with simulated mouse drags,
 * clicks and touch taps, and records each expectation through Check. The coach card steps drag its
 * grip outward, then to the window's corner, then double-click it. They repeat this at a forced
 * landscape window size and compare panel scales, saved device settings, layout rectangles and the
 * selection version before and after. The other helpers find interface elements for the touch or
 * desktop layout, open the raze and collect filters, and select hexes with retries. They also turn
 * the camera and project yard points to test whether tree crowns hide them. All of them read
 * shared state from bootstrap (Interface, Controller, CameraController, Site), and playTouch
 * chooses between tap and mouse paths throughout.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using MouseButton = UnityEngine.InputSystem.LowLevel.MouseButton;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The player resizes Aunty's card by the grip at its corner:
        /// a drag makes the card larger and the size is saved on this device,
        /// a drag to the window's corner makes it as large as fits beside Land
        /// Stewardship, and a double-click gives the card its normal size. The
        /// touch layout shows no grip.</summary>
        IEnumerator CoachCardResize()
        {
            Hud hud = bootstrap.Interface;
            VisualElement card = hud.CoachCardForTest;
            // The card may be missing, so the grip lookup stays null-safe and the checks below
            // decide what a null means.
            VisualElement grip = card?.Q("resize-coach");
            if (playTouch)
            {
                Check(grip == null || !Displayed(grip),
                    "the touch layout shows no resize grip on Aunty's card");
                yield break;
            }
            Check(grip != null && Displayed(grip),
                "Aunty's card has a resize grip on its corner");
            // With no grip or card there is nothing to drag, so the step ends once its check is
            // recorded.
            if (grip == null || card == null) yield break;
            // A real pointer drag needs a windowed player, so batch runs only log and skip the
            // rest.
            if (Application.isBatchMode)
            {
                Debug.Log("SelfTest: Aunty's card's grip: batch mode, so no drag (it needs a windowed player).");
                yield break;
            }
            // Scales are read before any drag so the later checks can compare against them; the
            // mission card's scale shows that only the coach card changed.
            float scaleBefore = hud.ShownPanelScale("coach");
            float missionBefore = hud.PanelScaleOf("mission");
            float widthBefore = card.worldBound.width;
            // The drag stretches the line from the column's min corner through the grip by 30%:
            // corner (100, 50) and grip (400, 250) give toward (490, 310), so the check below asks
            // for at least 15% growth.
            Vector2 fixedCorner = hud.ContextColumn.worldBound.min;
            Vector2 handle = grip.worldBound.center;
            Vector2 toward = fixedCorner + (handle - fixedCorner) * 1.3f;
            // Panel coordinates are converted to window coordinates because the simulated mouse
            // moves in window space.
            yield return Drag(PanelToWindow(card.panel, handle), PanelToWindow(card.panel, toward), MouseButton.Left);
            yield return Frames(5);
            float larger = hud.ShownPanelScale("coach");
            float widthLarger = card.worldBound.width;
            Check(larger > scaleBefore * 1.15f && widthLarger > widthBefore * 1.15f,
                $"a mouse drag on the grip makes Aunty's card larger (scale {scaleBefore:0.00} → {larger:0.00}, width {widthBefore:0} → {widthLarger:0})");
            // The saved value must match the shown scale within 0.01; a missing key reads as 0 and
            // fails.
            Check(Mathf.Abs(DevicePrefs.GetFloat("Torlavex.PanelScale.coach", 0f) - larger) < 0.01f,
                $"the card's size is saved on this device ({DevicePrefs.GetFloat("Torlavex.PanelScale.coach", 0f):0.00})");
            Check(Mathf.Abs(hud.PanelScaleOf("mission") - missionBefore) < DecorFarMostChanged,
                $"the mission card keeps its own size ({missionBefore:0.00} → {hud.PanelScaleOf("mission"):0.00})");
            yield return SaveTutorialCapture("tutorial-coach-resized");
            Rect screen = hud.InterfaceRoot.worldBound;
            // Dragging to 3 px inside the bottom-right corner of the interface root asks for more
            // than fits, so the card should stop at its cap.
            yield return Drag(PanelToWindow(card.panel, grip.worldBound.center),
                PanelToWindow(card.panel, new Vector2(screen.xMax - 3f, screen.yMax - 3f)), MouseButton.Left);
            yield return Frames(5);
            yield return CoachFaceFrames("aunty-fade-large");
            Rect column = hud.ContextColumn.worldBound;
            VisualElement land = hud.ResizeTargetForTest("inspector");
            // The column counts as beside Land Stewardship when that panel is absent or hidden, or
            // when the column's right edge goes no further than ClickRiseRatio past the panel's
            // left edge.
            bool beside = land == null || !SurfaceShown(land)
                                       || column.xMax <= land.worldBound.xMin + ClickRiseRatio;
            Check(Within(column, screen) && beside
                  && Mathf.Abs(hud.ShownPanelScale("coach") - hud.PanelScaleCap("coach")) < 0.02f,
                $"a drag to the window's corner makes Aunty's card as large as fits ({hud.ShownPanelScale("coach"):0.00}×, cap {hud.PanelScaleCap("coach"):0.00}×), " +
                $"in the window and clear of the Land Stewardship column (column {column}, Land Stewardship {land?.worldBound}, window {screen})");
            yield return SaveTutorialCapture("tutorial-coach-largest");
            yield return DevPanelChecks("coach-largest-window");
            yield return InheritedDialog("coach", "window", null);
            yield return InheritedDialog("coach", "window", "coach-menu-restart");
            /* A double-click must not reach the field under the card: what the
               player selected stays as it was. */
            yield return new WaitForSecondsRealtime(0.8f);
            // Any change in SelectionVersion across the double-click means a click reached the
            // field.
            int selectionBefore = bootstrap.Controller.SelectionVersion;
            yield return DoubleClickHandle(grip);
            // Normal size is 1 clamped by the cap, so in a window whose cap is below 1 the card is
            // expected at the cap.
            Check(Mathf.Abs(hud.ShownPanelScale("coach") - Mathf.Min(1f, hud.PanelScaleCap("coach"))) < 0.02f,
                $"a double-click on the grip gives Aunty's card its normal size ({hud.ShownPanelScale("coach"):0.00}×)");
            Check(bootstrap.Controller.SelectionVersion == selectionBefore,
                "the double-click on the grip selects nothing in the field under it (selection " + string.Join(", ", bootstrap.Controller.Selection) + ")");
            yield return CoachLargestAt(900, 560);
            // Putting back the scale recorded at the start lets later steps begin from the card
            // size they had before this test.
            hud.SetPanelScale("coach", scaleBefore, true);
            yield return Frames(5);
            Check(Mathf.Abs(hud.ShownPanelScale("coach") - scaleBefore) < 0.01f,
                $"the card goes back to its size ({hud.ShownPanelScale("coach"):0.00})");
        }

        /// <summary>At the given landscape window size the drag to the corner
        /// grows Aunty's card as large as the row holds beside Land
        /// Stewardship, inside the window, and a double-click on the grip gives
        /// it its normal size. The layout is forced to landscape for the run
        /// and brought back after.</summary>
        IEnumerator CoachLargestAt(int width, int height)
        {
            Hud hud = bootstrap.Interface;
            // The current simulated and forced layouts are saved here and restored only after
            // AtSize finishes, so the rest of the run keeps its own layout.
            var simulated = InterfaceLayout.Simulated;
            var forced = InterfaceLayout.Forced;
            InterfaceLayout.Simulate(null);
            InterfaceLayout.Force(InterfaceLayout.Kind.Desktop);
            yield return Frames(6);
            // The factor is 1 when the screen is at least the requested size, otherwise the
            // smaller ratio: a 1920×1080 screen for 900×560 gives 1, and an 800×600 screen gives
            // min(0.889, 1.071) = 0.889.
            float advertised = Mathf.Min(1f, Mathf.Min(Screen.width / (float)width,
                Screen.height / (float)height));
            string size = $"desktop-{width}x{height}";
            yield return AtSize(width, height, advertised, () => CoachLargestAtSize(size));
            InterfaceLayout.Simulate(simulated);
            InterfaceLayout.Force(forced);
            // The refresh rebuilds the interface for the restored layout before the frames settle.
            hud.ForceRefresh();
            yield return Frames(6);
        }

        IEnumerator CoachLargestAtSize(string size)
        {
            Hud hud = bootstrap.Interface;
            VisualElement grip = hud.ResizeHandleForTest("coach", 0);
            VisualElement target = hud.ResizeTargetForTest("coach");
            // A missing or hidden grip fails the size with one check and skips the drag.
            if (grip == null || target == null || !SurfaceShown(grip))
            {
                Check(false, size + ": Aunty's card shows its grip");
                yield break;
            }
            // The pause before dragging follows the same order as the full-window run above.
            yield return new WaitForSecondsRealtime(0.8f);
            yield return DragHandle("coach", grip, target, true);
            Rect screen = hud.InterfaceRoot.worldBound;
            Rect column = hud.ContextColumn.worldBound;
            VisualElement land = hud.ResizeTargetForTest("inspector");
            bool beside = land == null || !SurfaceShown(land)
                                       || column.xMax <= land.worldBound.xMin + ClickRiseRatio;
            float scale = hud.ShownPanelScale("coach");
            float cap = hud.PanelScaleCap("coach");
            // Besides matching the cap, the cap itself must stay under 2.49 and the column must
            // stay inside the window and beside Land Stewardship.
            Check(cap < 2.49f && Mathf.Abs(scale - cap) < 0.02f && Within(column, screen) && beside,
                $"{size}: a drag to the corner makes Aunty's card as large as the row holds beside Land Stewardship ({scale:0.00}×, cap {cap:0.00}×; " +
                $"column {column}, Land Stewardship {land?.worldBound}, window {screen})");
            // The capture name carries the size label so each window size keeps its own image.
            SaveSized("tutorial-coach-largest-" + size);
            yield return DevPanelChecks("coach-largest-" + size);
            yield return InheritedDialog("coach", size, null);
            yield return InheritedDialog("coach", size, "coach-menu-restart");
            yield return new WaitForSecondsRealtime(0.8f);
            int selectionBefore = bootstrap.Controller.SelectionVersion;
            yield return DoubleClickHandle(grip);
            Check(Mathf.Abs(hud.ShownPanelScale("coach") - Mathf.Min(1f, hud.PanelScaleCap("coach"))) < 0.02f,
                $"{size}: a double-click on the grip gives Aunty's card its normal size ({hud.ShownPanelScale("coach"):0.00}×)");
            Check(bootstrap.Controller.SelectionVersion == selectionBefore,
                size + ": the double-click on the grip selects nothing in the field under it (selection " + string.Join(", ", bootstrap.Controller.Selection) + ")");
        }

        string PouchName(int index)
        {
            // A fresh view model is built on each call; an index past the pouch's end gives null.
            return SiteViewModel.Build(bootstrap.Controller).Pouch.ElementAtOrDefault(index)?.Name;
        }

        VisualElement AllSeeds()
        {
            // On touch the element is looked up by name, and the name depends on Hud.Frame5; the
            // desktop layout exposes it directly.
            if (playTouch)
                return InterfaceElementAny(e => e.name == (Hud.Frame5 ? "frame-assign" : "frame-all-seeds"));
            return bootstrap.Interface.AllSeedsForTest;
        }

        IEnumerator SelectForVerbsAfterWin(TutorialData site)
        {
            // Runs only in the Frame5 layout and only when nothing is selected; it then selects
            // the first yard hex so the verbs have a target.
            if (!Hud.Frame5 || bootstrap.Controller.Selection.Count > 0) yield break;
            yield return ClickHex(bootstrap.Site.CellsByIndex[site.yard.First()], "a yard hex, for the verbs after the win");
            yield return new WaitForSecondsRealtime(SwayCalmLevel);
        }

        IEnumerator RazeFilterShortcut(string what)
        {
            Hud hud = bootstrap.Interface;
            // Touch holds the raze cell until the filter menu reports open.
            if (playTouch)
            {
                yield return HoldInterface(FrameCell("frame-raze"), what, () => hud.FilterMenuOpen);
                yield break;
            }
            if (Application.isBatchMode)
            {
                // Batch mode has no pointer, so the menu is opened directly.
                hud.OpenFilterMenu(Verb.Raze, null);
                yield break;
            }
            // On desktop a right-click on the Raze verb button opens its filter.
            yield return Click(PanelCenter(hud.VerbButton(Verb.Raze)), MouseButton.Right);
        }

        IEnumerator OpenCollectFilter()
        {
            yield return PressPart(ToolButton(Verb.Collect)?.Q("collect-filter-gear"), "Collect's filter gear");
        }

        VisualElement CollectGear()
        {
            // On touch only a gear whose parent is a frame cell or a RoundButton counts; on
            // desktop it is the verb-gear element inside the Collect button.
            if (playTouch)
                return InterfaceElementAny(e => e.name == "collect-filter-gear" && e.parent != null
                    && (e.parent.ClassListContains("fr-cell") || e.parent is RoundButton));
            Button button = bootstrap.Interface.VerbButton(Verb.Collect);
            return button?.Q(className: "verb-gear");
        }

        void RazeAsksNothing(string when)
        {
            SiteController controller = bootstrap.Controller;
            // All four conditions must hold together: no pending question, invasive plants razed
            // at once, confirmation skipped and the filter set to invasive.
            Check(controller.PendingRaze == null && controller.RazeInvasiveAtOnce && controller.RazeSkipsConfirmation
                  && controller.RazeFilter == "invasive",
                when + ": Raze razes the invasive plants at once (question " + (controller.PendingRaze != null ? "open" : "none")
                + ", filter " + controller.RazeFilter + ")");
        }

        void RazeHexesHoldOnlyInvasive(string when)
        {
            SiteController controller = bootstrap.Controller;
            List<string> hexes = controller.Selection.ToList();
            // Collects each distinct species living in the selected hexes whose status in this
            // region is not invasive; an empty list means the hexes hold only invasive plants.
            List<string> others = hexes
                .SelectMany(id => SiteRules.Residents(WorldCells.Hex(controller.World, id)))
                .Select(p => (string)p["species"])
                .Where(kind => SoilValue.StatusOf(controller.Catalog, kind, bootstrap.Site.Region) != "invasive")
                .Distinct()
                .ToList();
            Check(others.Count == 0,
                $"{when}: the {hexes.Count} hex(es) to raze hold only invasive plants ({(others.Count == 0 ? "no other kind" : string.Join(", ", others))})");
        }

        VisualElement RazeGear()
        {
            if (playTouch)
                return InterfaceElementAny(e => e.name == "raze-filter-gear" && e.parent != null
                    && (e.parent.ClassListContains("fr-cell") || e.parent is RoundButton));
            Button button = bootstrap.Interface.VerbButton(Verb.Raze);
            return button?.Q(className: "verb-gear");
        }

        VisualElement InterfaceElementAny(Func<VisualElement, bool> match)
        {
            // The whole UIDocument tree is searched, so a match can come from any panel.
            List<VisualElement> found = bootstrap.Interface.GetComponent<UIDocument>().rootVisualElement
                .Query<VisualElement>()
                .Where(e => match(e))
                .ToList();
            // Prefers the first match wider and taller than 1 px and visible, otherwise returns
            // the first match anyway, and null when nothing matches.
            return found.FirstOrDefault(e => e.worldBound.width > 1f && e.worldBound.height > 1f && Visible(e))
                   ?? found.FirstOrDefault();
        }

        IEnumerator Act(VisualElement element, string what, bool worldMayChange = false)
        {
            if (playTouch)
                yield return TapInterface(element, what, worldMayChange);
            else
                yield return PlayerClick(element, what);
        }

        bool FreshYard()
        {
            Tutorial tutorial = bootstrap.Controller.Tutorial;
            // An empty yard counts as fresh; no tutorial counts as not fresh.
            return tutorial != null && tutorial.Site.yard.All(id => PlayerPlantsIn(id) == 0);
        }

        int PlayerPlantsIn(string hex)
        {
            // Plants without a preExisting flag count as the player's, since only an explicit true
            // is excluded.
            return SiteRules.Residents(WorldCells.Hex(bootstrap.Controller.World, hex))
                .Count(plant => (bool?)plant["preExisting"] != true);
        }

        static bool Locked(VisualElement element)
        {
            // Only a disabled element can be locked; it is locked when it or any ancestor carries
            // the tutorial-locked class.
            if (element == null || element.enabledInHierarchy) return false;
            for (VisualElement e = element; e != null; e = e.parent)
            {
                if (e.ClassListContains("tutorial-locked")) return true;
            }
            return false;
        }

        IEnumerator TurnTheView(float seconds, Func<bool> opened, float openWait, Action<float> stopped)
        {
            SiteCameraController camera = bootstrap.CameraController;
            Hud hud = bootstrap.Interface;
            string widenedBefore = hud.BloomWidenedForTest;
            // The loop ends at giveUp unless opened() turns true first, after which it runs for
            // seconds more: with openWait 10 and seconds 3, an opening at 4 s stops the loop at 7
            // s.
            float giveUp = Time.unscaledTime + openWait;
            float? until = null;
            bool widened = false;
            while (Time.unscaledTime < (until ?? giveUp))
            {
                if (!until.HasValue && opened())
                    until = Time.unscaledTime + seconds;
                // Each frame nudges the yaw by 0.0015 at the current target, distance and pitch,
                // the way a player turning the view would.
                camera.Frame(camera.Target, camera.Distance, camera.Pitch, camera.Yaw + 0.0015f);
                yield return null;
                // Any change in the bloom widening during the turn is remembered until the end.
                widened |= hud.BloomWidenedForTest != widenedBefore;
            }
            // One more frame passes so the camera can record the last move before it is reported
            // to the caller.
            yield return null;
            stopped(camera.LastPlayerMoveAt);
            // Passes when nothing widened and the camera saw a player move less than 0.5 s ago.
            Check(!widened && Time.unscaledTime - camera.LastPlayerMoveAt < 0.5f,
                $"step 6: while the player turns the view, from before area 2 opens until after it, the camera waits ({seconds:0} s after; {(widened ? "it widened" : "no widening")}; last move {Time.unscaledTime - camera.LastPlayerMoveAt:0.00} s ago)");
        }

        void CrownChecks(string when)
        {
            List<string> yard = bootstrap.Controller.Tutorial?.Site?.yard;
            Camera view = bootstrap.CameraController != null ? bootstrap.CameraController.GetComponent<Camera>() : null;
            // Without a yard or a camera the check fails at once and names what was missing.
            if (yard == null || view == null)
            {
                Check(false, when + ": the crown check has no " + (yard == null ? "tutorial yard" : "camera") + " to test");
                return;
            }
            // With no canopies the list is empty, so no point can be hidden.
            // The drawn crowns: the site's charted canopies less those the map has taken out.
            var canopies = bootstrap.Canopies;
            List<CrownSight.Crown> crowns = canopies == null ? new List<CrownSight.Crown>()
                : CrownSight.Crowns(bootstrap.Site, bootstrap.Site.mappedCanopies?.Where(c => canopies.IsRemoved(c.id)).Select(c => c.id).ToList(), bootstrap.GroundY);
            Vector3 eye = view.transform.position;
            int shown = 0;
            var hidden = new List<string>();
            foreach (string id in yard)
            {
                if (!bootstrap.Site.CellsByIndex.TryGetValue(id, out Cell cell)) continue;
                // Each hex gives its centre, raised by ClickRiseRatio above the ground, plus its
                // boundary corners at ground height.
                var points = new List<Vector3>
                {
                    SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + ClickRiseRatio, cell.z)
                };
                if (cell.boundary != null)
                    points.AddRange(cell.boundary.Select(c => SiteFrame.ToUnity(c.x, bootstrap.GroundY(c.x, c.z), c.z)));
                foreach (Vector3 point in points)
                {
                    Vector3 onScreen = view.WorldToViewportPoint(point);
                    // Only points in front of the camera (z > 0) and inside the 0 to 1 viewport
                    // square count as shown and are tested.
                    if (onScreen.z > 0f && onScreen.x >= 0f && onScreen.x <= 1f && onScreen.y >= 0f && onScreen.y <= 1f)
                    {
                        shown++;
                        // The test uses a zero margin and names the first crown that blocks the
                        // line from the eye to the point.
                        CrownSight.Crown? by = CrownSight.HiddenBy(eye, point, crowns, 0f);
                        if (by.HasValue)
                            hidden.Add(id + " by " + by.Value.Id);
                    }
                }
            }
            // The distance to the first mango crown is added to the message only; it does not
            // affect the result.
            string mango = crowns.Where(c => c.Id.Contains("mango"))
                .Select(c => $"; {c.Id} {Vector3.Distance(eye, c.Middle):F0} m away")
                .FirstOrDefault() ?? "";
            // The check also fails when no yard point reaches the screen, so a camera aimed away
            // cannot pass.
            Check(shown > 0 && hidden.Count == 0,
                $"{when}: yard hex points show and no tree crown hides one ({hidden.Count} of {shown} points hidden among {crowns.Count} crowns{mango}"
                + (shown == 0 ? ": no yard point shows on the screen" : "")
                + (hidden.Count > 0 ? ": " + string.Join(", ", hidden.Distinct().Take(4)) : "")
                + ")");
        }

        IEnumerator PlayerView(CameraView? view)
        {
            SiteCameraController camera = bootstrap.CameraController;
            // A given view is framed directly; otherwise the site's travel intro is fitted to the
            // lens's field of view and aspect, and with no intro or no Camera the view stays as it
            // is.
            if (view.HasValue)
            {
                CameraView shot = view.Value;
                camera.Frame(shot.Target, shot.Distance, shot.Pitch, shot.Yaw);
            }
            else
            {
                SiteTravelIntro intro = SiteTravelIntro.Load(bootstrap.siteId);
                if (intro != null)
                {
                    Camera lens = camera.GetComponent<Camera>();
                    if (lens != null)
                    {
                        float distance = intro.Fit(bootstrap.GroundY, lens.fieldOfView, lens.aspect);
                        camera.Frame(intro.Target(bootstrap.GroundY), distance, intro.Pitch, intro.Yaw);
                        Debug.Log($"SelfTest: the camera on the first view, {distance:F1} m.");
                    }
                }
            }
            yield return Frames(3);
        }

        IEnumerator ClickHex(Cell cell, string what = "the hex")
        {
            // Up to three attempts, repeated only when the hex stayed unselected because an animal
            // in front of it was picked instead, with a 2 s wait between them.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                yield return ClickHexOnce(cell, what);
                SiteController controller = bootstrap.Controller;
                if (controller.Selection.Contains(cell.index) || controller.SelectedAnimal == null) break;
                Debug.Log("SelfTest: the " + (playTouch ? "tap" : "click") + " on " + what + " selected the animal "
                          + controller.SelectedAnimal + " in front of it; the player waits and tries again.");
                yield return new WaitForSecondsRealtime(2f);
            }
            // The final check reads the selection after all attempts, so a success on a retry
            // still passes.
            Check(bootstrap.Controller.Selection.Contains(cell.index), "a click selects " + what);
        }
    }
}
