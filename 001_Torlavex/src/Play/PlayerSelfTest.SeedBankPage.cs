/*
 * Two coroutines of the self-test drive the game's own Hud, camera and site data, then measure
 * what was drawn and report each finding through Check. SeedBankPage opens the Seed Bank through
 * Hud test hooks and waits frames for layout. It then compares world bounds with the shell's
 * bounds, saves screenshots, and scrolls by a wheel event and by setting the offset. On desktop it
 * also opens two floating panels and compares their scale with the page's. SeedsLeadView waits out
 * an earlier guided move, counts the frames of the next one that show guide hexes, then projects
 * the seed cell to the viewport to check its framing and the pose the camera lands on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// Exercises the real player path without moving the mouse: the same Hud calls,
    /// the same SiteView, the same site data, the same shaders as a hand use.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// The Seed Bank opens with its Back disc on screen, ends inside the window, scrolls
        /// to its end, and the panels opened from it take the page's scale.
        private IEnumerator SeedBankPage(Hud hud, string where, bool wheel)
        {
            hud.CloseDialogsForTest();                             // so a latch left by an earlier flow can't send this through a back that takes a frame
            // The page is opened and refreshed before the wait, so the twelve frames give UI
            // Toolkit time to resolve layout and worldBound; measuring earlier would read stale or
            // zero sizes.
            hud.OpenSeedBankForTest();
            hud.ForceRefresh();
            yield return Frames(12);
            var scroll = hud.SeedBankScroll;
            var shell = hud.InterfaceRoot;
            // Check only records a failure and carries on; the early exit below is needed because
            // everything after it reads scroll.
            Check(scroll != null && hud.SeedBankShown, $"{where}: the Seed Bank opens");
            if (scroll == null) yield break;
            var back = shell.Q<Button>("seed-bank-back");
            var screen = shell.worldBound;                         // the shell fills the window, so this is the window
            Check(OnScreen(back), $"{where}: Back to land is on screen");
            // the Back room shared by all five pages: the shared way-back disc, 44 pt
            Check(back != null && back.ClassListContains("way-back") && back.layout.width >= 44f && back.layout.height >= 44f,
                $"{where}: Seed Bank uses the shared Back disc at 44 pt or more ({back?.layout.width:0.#}x{back?.layout.height:0.#})");
            // CONTENT.md § "The one room rule": the page ends inside the window
            Check(scroll.worldBound.yMax <= screen.yMax + 1f,
                $"{where}: the page ends at the window's bottom edge (page {scroll.worldBound.yMax:0}, window {screen.yMax:0})");
            // Desktop only: neither the phone layout nor the tablet layout is active.
            if (!hud.PhoneLayout && !hud.TabletLayout)
            {
                // DESKTOP.md § "Three things every page gets": the page's mark in the
                // same place, and nothing past the window's edge (big-board contract 5)
                var page = hud.SeedBankBoxForTest;
                if (page != null)
                {
                    // scale is the scale the Seed Bank actually applies, and want is the shared
                    // desktop constant; they must agree within DecorFarMostChanged.
                    float scale = hud.SeedBankScaleForTest, want = Hud.DesktopPageScale;
                    // the two things the test needs: the scale is the shared one, and everything
                    // on the page ends inside the window — the mark at its top, the tabs under it
                    var tabs = page.Q(null, "sb-stations");
                    // worldBound moves up as the content scrolls, so the offset (in unscaled
                    // points) times the scale is added back to get where the tabs end on the
                    // unscrolled page; e.g. yMax 700 at offset 100 and scale 1.25 gives 825.
                    // Missing tabs give MaxValue, so the check below fails.
                    float tabsEnd = tabs != null ? tabs.worldBound.yMax + scroll.scrollOffset.y * scale : float.MaxValue;
                    // The second half checks that the scale is really drawn: a layout width of
                    // 1000 pt drawn 1250 wide gives 1.25. Max(1, …) keeps a zero-width layout from
                    // dividing by zero.
                    Check(Mathf.Abs(scale - want) <= DecorFarMostChanged &&
                              Mathf.Abs(page.worldBound.width / Mathf.Max(1f, page.layout.width) - scale) < 0.01f,
                        $"{where}: the desktop Seed Bank uses the shared desktop page scale (scale {scale:0.###}, want {want:0.###}, drawn {page.worldBound.width:0} of {page.layout.width:0} pt)");
                    Check(tabs != null && tabsEnd <= screen.yMax + 1f,
                        $"{where}: the desktop Seed Bank's tabs are on the first screen (they end at {tabsEnd:0} of {screen.yMax:0} pt, at scale {scale:0.###})");
                    Check(page.ClassListContains("sb-desktop"), $"{where}: the desktop Seed Bank carries sb-desktop");
                    var title = page.Q<Label>(null, "sb-title");
                    // A missing or hidden title is not checked at all, so it passes silently.
                    if (title != null && Visible(title))
                        Check(Mathf.Abs(title.resolvedStyle.fontSize - 26f) <= 0.6f,
                            $"{where}: the desktop Seed Bank title is 26 pt ({title.resolvedStyle.fontSize:0.#} pt)");
                    // Each of the four edges must sit within 1 pt of the window's matching edge.
                    Check(Mathf.Abs(page.worldBound.xMin - screen.xMin) <= 1f && Mathf.Abs(page.worldBound.yMin - screen.yMin) <= 1f &&
                            Mathf.Abs(page.worldBound.xMax - screen.xMax) <= 1f && Mathf.Abs(page.worldBound.yMax - screen.yMax) <= 1f,
                        $"{where}: the desktop Seed Bank fills the window ({page.worldBound} in {screen})");
                    // every part of it ends inside the window
                    float widest = float.MinValue;
                    string widestName = "";
                    // Walks every element under the page, keeping the largest right edge and the
                    // name of the element that has it; an element without a name is reported by
                    // its type name.
                    page.Query().ForEach(el =>
                    {
                        if (el.worldBound.xMax > widest) { widest = el.worldBound.xMax; widestName = el.name ?? el.GetType().Name; }
                    });
                    Check(widest <= screen.xMax + 1f, $"{where}: every part of the desktop Seed Bank ends inside the window (the furthest, {widestName}, at {widest:0} of {screen.xMax:0})");
                }
            }
            // A null fault means the photo drew at its crop; otherwise the fault's text is added
            // to the message.
            var photoFault = hud.SeedBankPhotoFault();
            Check(photoFault == null, $"{where}: the photo draws at its crop" + (photoFault == null ? "" : $" ({photoFault})"));
            // These sizes are read at the top of the page. Content taller than the viewport by
            // more than 1 pt is what decides whether there is anything to scroll.
            float contentH = scroll.contentContainer.layout.height, viewH = scroll.contentViewport.layout.height;
            // Screenshot names come from where: spaces become hyphens, × becomes x, and the result
            // is lowercased, so "1280 × 800" gives "seedbank-1280-x-800".
            string shot = "seedbank-" + where.Replace(" ", "-").Replace("×", "x").ToLowerInvariant();
            SaveSized(shot + "-top");
            CheckOverflow($"{where}, Seed Bank at the top");
            if (contentH > viewH + 1f)
            {
                if (wheel)
                {
                    // the same event a wheel turn sends, down at the middle of the list
                    var mid = scroll.contentContainer.Children().FirstOrDefault() ?? scroll.contentContainer;
                    // An IMGUI ScrollWheel event with a downward delta of 3 is turned into a
                    // pooled WheelEvent; the using block returns it to the pool after dispatch.
                    var wheelEvent = new Event { type = EventType.ScrollWheel, delta = new Vector2(0, 3), mousePosition = mid.worldBound.center };
                    using (var ev = WheelEvent.GetPooled(wheelEvent))
                    {
                        ev.target = mid;
                        mid.SendEvent(ev);
                    }
                    yield return Frames(3);
                    // Any positive offset passes; this only proves that the wheel moves the page,
                    // not how far.
                    Check(scroll.scrollOffset.y > 0, $"{where}: a wheel turn scrolls the page ({scroll.scrollOffset.y:0} pt)");
                }
                // a drag scrolls a ScrollView straight to whatever it's asked for; that's how the player gets there (IPAD.md § What still waits)
                scroll.scrollOffset = new Vector2(0, contentH);
                yield return Frames(4);       // the tablet's contain-screens sentence and page marks are long; the page must still reach its end
                // "the page's end" is the last thing drawn — a panel nested deep in tabs
                // closes after its last child, so measure to the deepest element's floor
                float lastBottom = LastVisibleBottom(scroll.contentContainer);
                // The page counts as ended when its deepest visible bottom is within 1 pt of the
                // viewport's bottom edge and the offset has moved off zero.
                Check(scroll.scrollOffset.y > 0 && lastBottom <= scroll.contentViewport.worldBound.yMax + 1f,
                    $"{where}: the page scrolls to its end (offset {scroll.scrollOffset.y:0} of {contentH - viewH:0}; content ends at {lastBottom:0}, view at {scroll.contentViewport.worldBound.yMax:0})");
                // and the Back disc stays in view with the page scrolled
                Check(OnScreen(back), $"{where}: Back to land stays in view while scrolled");
                SaveSized(shot + "-scrolled");
                CheckOverflow($"{where}, Seed Bank scrolled to the end");
                // The offset goes back to the top so the panel checks and later flows start from
                // an unscrolled page.
                scroll.scrollOffset = Vector2.zero;
            }
            else
                Check(true, $"{where}: the whole Seed Bank fits ({contentH:0} of {viewH:0} pt)");
            // a floating panel opened from the Seed Bank rides the page's scale — so far that
            // means the two panels the scale wasn't made for: an ID card and the seed bag
            if (!hud.PhoneLayout && !hud.TabletLayout)
            {
                // A fresh view model is built from the controller, and the first pouch entry that
                // has a species is taken; with none, species is null and the card case fails
                // below.
                var species = SiteViewModel.Build(bootstrap.Controller).Pouch.FirstOrDefault(p => p.Species != null)?.Species;
                // The species card is the plant sheet; the carried seeds open as the top dialog.
                VisualElement SpeciesCardRoot() => hud.PlantInfoForTest;
                VisualElement CarriedBoxForTest() => hud.TopDialogForTest;
                // Each entry pairs a label with an opener and a getter for the panel's root, so
                // both panels go through the same checks.
                foreach (var (what, open, box) in new (string, System.Action, System.Func<VisualElement>)[]
                    { ("the species card", () => hud.OpenPlantInfoForTest(species), SpeciesCardRoot),
                      ("Seeds you carry", hud.OpenSeedInventoryForTest, CarriedBoxForTest) })
                {
                    if (what == "the species card" && species == null) { Check(false, $"{where}: the pouch has a species for the card"); continue; }
                    open();
                    yield return Frames(8);
                    var panel = box();
                    // A missing panel gives a limit of 0, which fails the range check below.
                    float limit = panel != null ? hud.DialogScaleForTest(panel) : 0f;
                    // the page's scale over the panel's room towards it; a panel the page can't take
                    // at that size shows at the most it fits (fits entirely, inside the window)
                    float room = panel != null ? Mathf.Min(screen.width / Mathf.Max(1f, panel.layout.width),
                        screen.height / Mathf.Max(1f, panel.layout.height)) : 0f;
                    // Fails when there is no panel, or when the panel stays at scale 1 or below
                    // despite at least 5% spare room while the page is scaled above 1. Otherwise
                    // the limit must lie between 1 and the page's scale plus tolerance, with all
                    // four edges inside the window within 1 pt.
                    Check(panel != null && !(limit <= 1.001f && room >= 1.05f && hud.SeedBankScaleForTest > 1.001f) &&
                            (limit >= 0.999f && limit <= hud.SeedBankScaleForTest + DecorFarMostChanged && panel.worldBound.xMin >= screen.xMin - 1f && panel.worldBound.xMax <= screen.xMax + 1f &&
                             panel.worldBound.yMin >= screen.yMin - 1f && panel.worldBound.yMax <= screen.yMax + 1f),
                        $"{where}: {what} from the Seed Bank takes the page's scale inside the window (scale {limit:0.###} of the page's {hud.SeedBankScaleForTest:0.###}, room {room:0.##}, box {panel?.worldBound} in {screen})");
                    // The panel is closed only if it opened, so the next entry opens again on top
                    // of the Seed Bank.
                    if (panel != null) hud.CloseTopDialogForTest();
                    yield return Frames(3);
                }
            }
            // All dialogs are closed so later flows start with nothing open.
            hud.CloseDialogsForTest();
            yield return Frames(3);
        }

        /// Step 8: once the pouch runs out, the view goes to the plant with seeds at the
        /// tutorial pose, shows no gold hex on the way, and frames that hex clear of the panels.
        private IEnumerator SeedsLeadView(string seeds)
        {
            var camera = bootstrap.CameraController;
            var hud = bootstrap.Interface;
            // The null-conditional operators pass a null tutorial site id on when there is no
            // tutorial; a missing pose then fails the check and ends the step.
            var pose = TutorialCamera.Load(bootstrap.Site.siteId, bootstrap.Controller.Tutorial?.Site?.id)?.PlantWithSeeds;
            Check(pose != null, "step 8: the backyard's tutorial camera has a pose over the plant with seeds (plantWithSeeds)");
            if (pose == null) yield break;
            // t0 is taken before the first wait, so the loop's 16-second limit also counts the
            // time spent waiting.
            float t0 = Time.realtimeSinceStartup;
            // Waits up to 10 s for an earlier guided move to end, so only the next move is
            // sampled.
            yield return WaitFor(() => !camera.Guiding, 10f);        // any guided view of the hatching action, over before ours
            int frames = 0, showing = 0;
            // If no guided move starts, the loop never runs and frames stays 0, which the checks
            // below treat as the view being there already.
            while (camera.Guiding && Time.realtimeSinceStartup < t0 + 2f + 14f)
            {
                frames++;
                // The first two frames of the move are not counted; from then on, any frame with
                // at least one tutorial guide hex counts as showing.
                if (frames > 2 && bootstrap.SelectionMarks.TutorialGuideHexes.Count > 0) showing++;
                yield return null;
            }
            yield return Frames(3);                                  // the end frame: what the move left behind
            var cam = camera.GetComponent<Camera>();
            var cell = bootstrap.Site.CellsByIndex[seeds];
            // The cell's boundary points and its centre are each raised by ClickRiseRatio above
            // the ground and projected into viewport space; a null boundary leaves only the
            // centre.
            var outline = (cell.boundary ?? new List<Point>()).Select(p =>
                SiteFrame.ToUnity(p.x, bootstrap.GroundY(p.x, p.z) + ClickRiseRatio, p.z))
                .Append(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z) + ClickRiseRatio, cell.z))
                .Select(cam.WorldToViewportPoint).ToList();
            var free = Hud.BloomFree;
            // z > 0 means a point lies in front of the camera; x and y must also fall inside the
            // 0–1 viewport.
            bool everyCorner = outline.All(v => v.z > 0 && v.x >= 0 && v.x <= 1 && v.y >= 0 && v.y <= 1);
            // The hex's viewport extent is taken as a fraction of Hud.BloomFree's size: a span of
            // 0.2 over a free width of 0.5 gives 40%.
            float width = (outline.Max(v => v.x) - outline.Min(v => v.x)) / free.width;
            float height = (outline.Max(v => v.y) - outline.Min(v => v.y)) / free.height;
            string span = $"{width:P0} of the free part's width and {height:P0} of its height at {camera.Distance:F1} m";
            UnityEngine.Debug.Log($"SelfTest: step 8: the pouch ran out; the plant with seeds in hex {seeds} spans {span} ({frames} frames of a move, {Time.realtimeSinceStartup - t0:0.0} s).");
            // Passes when the Hud recorded a move to this hex, or when no guided frames happened
            // at all.
            Check(hud.SeedsLeadMovedForTest == seeds || frames == 0,
                $"step 8: the pouch ran out, and the view went to the plant with seeds in hex {seeds}, or showed it already (it went to {hud.SeedsLeadMovedForTest ?? "none"}; {span})");
            Check(showing == 0, $"step 8: no gold hex shows while the view goes to the plant with seeds ({showing} of {frames} frames of the move showed some)");
            // The pose is compared only when the move went to this hex and a pose view exists; the
            // pattern binds it to to.
            if (hud.SeedsLeadMovedForTest == seeds && hud.PoseViewForTest is CameraView to)
            {
                // the view arrives at the pose: on the target the pose view rides, at the
                // pose's heading and pitch, and at the pose view's distance
                float headingOff = Mathf.Abs(Mathf.DeltaAngle(camera.Yaw * Mathf.Rad2Deg, pose.Yaw * Mathf.Rad2Deg));
                // The tolerances are 5 cm on the target, 0.1 degree on heading, 0.002 on pitch in
                // its own units, and 0.5% of the pose view's distance.
                bool arrives = (camera.Target - to.Target).magnitude <= 0.05f && headingOff <= 0.1f &&
                               Mathf.Abs(camera.Pitch - pose.Pitch) <= 0.002f && Mathf.Abs(camera.Distance - to.Distance) <= to.Distance * 0.005f;
                Check(arrives, $"step 8: the view lands on the pose over the plant with seeds, facing {pose.HeadingDegrees:0.#} degrees at {pose.PitchDegrees:0.#} " +
                               $"({(camera.Target - to.Target).magnitude:0.00} m off its target, {headingOff:0.00} degrees off its heading, {camera.Distance:F1} m for {to.Distance:F1})");
            }
            // Every projected point must be on screen, and the larger of the two fractions must
            // reach 0.15 of the free part.
            Check(everyCorner && Mathf.Max(width, height) >= 0.15f, $"step 8: the gold hex of the plant with seeds shows clear of the panels, at least {0.15f:P0} of the free part across ({span})");
        }
    }
}
