/*
 * Runs three scripted checks as coroutines inside the running app: backing out of a project entry
 * before it lands, the capture menu's Hide UI and Esc round trip, and sending a capture panel
 * screenshot and clip to the server as reports. Each step presses real interface elements and then
 * waits with WaitFor or Frames for the app to react. It records each result with Check and saves
 * window images along the way. All three read shared state from bootstrap, its GameDirector and
 * the current Hud, so each one depends on the view the previous step left behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // A number in a report's JSON, NaN when it is missing; and whether a yaw in degrees lies within tolerance of another.
        static float NumAt(JToken token) => token != null && (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) ? (float)token : float.NaN;
        static bool YawWithin(float yaw, float target, float tolerance) => Mathf.Abs(Mathf.DeltaAngle(yaw, target)) <= tolerance;

        /// <summary>
        /// siteId is the site built behind the planet when the test starts; the final checks
        /// require that same site to be rebuilt after the cancelled entry.
        /// </summary>
        IEnumerator CancelledEntry(string siteId)
        {
            SiteBootstrap bootstrap = this.bootstrap;
            GameDirector director = bootstrap.Director;
            GlobeHud globe = director.Interface;
            Hud hud = bootstrap.Interface;
            // Takes any project other than siteId, putting the one with the preferred name first
            // when it exists; FirstOrDefault yields null when siteId is the only project, and the
            // guard below reports that.
            GlobeData.Project other = director.Globe.Data.projects
                .Where(p => p.id != siteId)
                .OrderBy(p => p.name == "Kaiwiki Baseyard" ? 0 : 1)
                .FirstOrDefault();
            // The test needs a second project, a HUD, the planet view and no travel under way;
            // otherwise it records one failed check and stops, so no later step runs from the
            // wrong starting state.
            if (other == null || hud == null || director.Current != GameDirector.Mode.Globe || director.Traveling)
            {
                Check(false, $"another project to enter from the planet ({other?.name ?? "none"}, view {director.Current}, travel {director.TravelPhase})");
                yield break;
            }

            // The Hide UI lead runs only with mouse input outside batch mode. There the interface
            // is hidden, so the entry starts through director.Enter; otherwise it goes through the
            // Explore projects picker row.
            bool hideUiLead = !playTouch && !Application.isBatchMode;
            if (hideUiLead)
            {
                yield return SurfacePress(VisibleClass("capture-menu-toggle"), "Screenshot / Recording");
                yield return WaitFor(() => hud.CaptureMenuOpen, 2f);
                yield return SurfacePress(VisibleClass("capture-hide-ui"), "Hide UI");
                yield return WaitFor(() => hud.InterfaceHiddenForCapture, 2f);
                yield return Frames(6);
                Check(hud.InterfaceHiddenForCapture && PlanetHiddenByCapture(),
                    "Hide UI hides the planet's interface too");
                yield return SaveWindow("surfaces-hide-ui-planet");
                director.Enter(other.id);
            }
            else
            {
                yield return SurfacePress(globe.ExploreButton, "Explore projects");
                yield return WaitFor(() => globe.PickerShown, 2f);
                VisualElement projectRow = globe.PickerShown ? globe.PickerEntry(other.name) : null;
                Check(projectRow != null, "the project list shows " + other.name);
                if (projectRow != null) yield return SurfacePress(projectRow, other.name);
            }
            // Both paths must have started travel by now, so this check comes straight after the
            // press or Enter call.
            Check(director.Traveling, $"the entry to {other.name} starts (travel {director.TravelPhase})");
            // The wait ends once bootstrap.siteId names the target and the travel phase reads
            // Landed, or after 90 s; the check that follows needs only the site id.
            yield return WaitFor(() => bootstrap.siteId == other.id && director.Current == GameDirector.Mode.Site && !director.Traveling, 90f);
            yield return Frames(4);
            Check(bootstrap.siteId == other.id,
                $"the build of {other.name} starts under the cover (site {bootstrap.siteId}, travel {director.TravelPhase})");
            // If Hide UI outlived the interface switch, records the violation and then clears the
            // inline visibility on the planet's roots and the hover flag, so the remaining steps
            // see a visible interface; StyleKeyword.Null lets the stylesheet value apply again.
            if (hideUiLead && PlanetHiddenByCapture())
            {
                SurfaceViolation("hide-ui|planet|a site switch", "Hide UI was on when the site switch replaced the interface that turned it on, and the planet's panels or the field's hover marks stayed hidden");
                foreach (VisualElement root in globe.RootsForTest.Where(r => r != null))
                    root.style.visibility = StyleKeyword.Null;
                SiteController.HideHover = false;
                yield return Frames(3);
            }

            // Return to orbit before the new scene has landed
            VisualElement cancel = null;
            // The assignment inside the lambda keeps the button found; it stays null when none
            // appears within 15 s, which selects the fallback below.
            yield return WaitFor(() => (cancel = globe.CancelEntryButton) != null, 15f);
            yield return SaveWindow("surfaces-cancel-cover");
            if (cancel != null) yield return SurfacePress(cancel, "Return to orbit");
            else
            {
                Check(false, $"Return to orbit shows on the cover while {other.name} loads (travel {director.TravelPhase})");
                // The fallback cancels directly only while the entry is still traveling on the
                // planet view, so the rebuild can still be watched after the failed check.
                if (director.Traveling && director.Current == GameDirector.Mode.Globe) director.CancelEntry();
            }
            yield return Frames(4);
            // If the entry landed anyway, the cancel failed: the test goes back to the globe,
            // waits up to SwayPopLimit for a stable director and ends.
            if (director.Current == GameDirector.Mode.Site)
            {
                Check(false, $"Return to orbit cancels the entry to {other.name} before it lands");
                director.ReturnToGlobe();
                yield return WaitFor(() => !director.Traveling && !director.Cover.Active, SwayPopLimit);
                yield break;
            }
            Check(!director.Traveling && director.Current == GameDirector.Mode.Globe,
                $"Return to orbit ends the entry on the planet (travel {director.TravelPhase})");
            // Watches in real time for WatchSeconds, sampling every 5 frames. oldBuildSeen latches
            // once SwitchingSite has been true. oldBuildGone also needs a HUD, the original site
            // id and the switch to be finished.
            float watch = Time.realtimeSinceStartup + WatchSeconds;
            Hud cancelled = null;
            int cancelledSamples = 0;
            bool oldBuildSeen = director.SwitchingSite;
            while (Time.realtimeSinceStartup < watch)
            {
                Hud current = bootstrap.Interface;
                oldBuildSeen |= director.SwitchingSite;
                bool oldBuildGone = oldBuildSeen && current != null && bootstrap.siteId == siteId && !director.SwitchingSite;
                // Each sample taken on the planet with no travel runs CheckSurfaceScopes. Its flag
                // is true the first time a Hud instance is seen or once the rebuild is done. For
                // example, new Hud A gives true, a save and a continue that skips the frame wait;
                // A again gives false until the rebuild ends.
                if (current != null && director.Current == GameDirector.Mode.Globe && !director.Traveling)
                {
                    cancelledSamples++;
                    CheckSurfaceScopes("a cancelled entry", cancelled != current || oldBuildGone);
                    if (cancelled != current)
                    {
                        cancelled = current;
                        yield return SaveWindow("surfaces-cancelled-entry");
                        continue;
                    }
                }
                if (oldBuildGone) break;
                yield return Frames(5);
            }
            // Passes only if a rebuild was seen, the original site is back, its Hud is a new
            // instance rather than the one captured at the start, and no switch is still running.
            Check(oldBuildSeen && bootstrap.siteId == siteId && bootstrap.Interface != null
                && bootstrap.Interface != hud && !director.SwitchingSite,
                $"after Return to orbit, {siteId} is built again behind the planet (site {bootstrap.siteId}, {cancelledSamples} looks at the screen meanwhile)");
            yield return Frames(SwayMaskLayer);
            CheckSurfaceScopes("a cancelled entry, built again", true);
            yield return SaveWindow("surfaces-cancelled-entry-built");
        }

        /// The Capture menu opens above the feedback group; with Hide UI it
        /// stands on the window's bottom margin, and Esc brings the interface back.
        IEnumerator CaptureMenuHideUi(string at, string state, string size)
        {
            // Assumes a HUD is already built; the toggle and feedback group are read once and
            // reused after Hide UI and Esc.
            Hud hud = bootstrap.Interface;
            VisualElement root = hud.InterfaceRoot;
            Button toggle = root.Q<Button>(null, "capture-menu-toggle");
            VisualElement feedback = hud.DevBarFeedbackGroupForTest;
            yield return PlayerClick(toggle, $"{at}: Screenshot / Recording");
            yield return Frames(8);
            Check(hud.CaptureMenuOpen, $"{at}: Screenshot / Recording opens the capture menu");
            if (!hud.CaptureMenuOpen) yield break;
            VisualElement menu = hud.CaptureMenuElement;
            // Allows 1 px of overlap between the menu's bottom and the feedback group's top.
            Check(menu.worldBound.yMax <= feedback.worldBound.yMin + 1f,
                $"{at}: the capture menu stands above the feedback group ({menu.worldBound.yMax:0} ≤ {feedback.worldBound.yMin:0})");
            CheckDevSurfaceInside(menu, "the capture menu", at, $"{state}-capture", size);
            yield return PlayerClick(menu.Q<Button>(null, "capture-hide-ui"), $"{at}: Hide UI");
            yield return Frames(8);
            Check(hud.InterfaceHiddenForCapture, $"{at}: Hide UI hides the interface");
            Rect hiddenWindow = root.worldBound;
            // With the interface hidden, the menu bottom is expected 8 px above the window bottom;
            // for a window ending at 1080 the expected value is 1072.
            Check(Mathf.Abs(menu.worldBound.yMax - (hiddenWindow.yMax - 8f)) < ClickRiseRatio,
                $"{at}: with Hide UI the capture menu stands on the window's bottom edge ({menu.worldBound.yMax:0}; window {hiddenWindow.yMax:0}, margin {8f:0})");
            CheckDevSurfaceInside(menu, "the capture menu with Hide UI", at, $"{state}-hidden-ui", size);
            SaveSized($"{state}-hidden-ui-{size}");
            yield return Press(Key.Escape);
            yield return Frames(8);
            // Besides the flag, the developer bar's resolved visibility must be Visible again,
            // which shows the hidden styles were actually undone.
            Check(hud.InterfaceHiddenForCapture == false && root.Q(null, "developer-bar")?.resolvedStyle.visibility == Visibility.Visible,
                $"{at}: Esc shows the interface again");
            // Esc undoes only the hiding, so the menu must still be open and back in its normal
            // place.
            Check(hud.CaptureMenuOpen && menu.worldBound.yMax <= feedback.worldBound.yMin + 1f,
                $"{at}: the capture menu stays open, above the feedback group again ({menu.worldBound.yMax:0} ≤ {feedback.worldBound.yMin:0})");
            // The same Screenshot / Recording button closes it again
            yield return PlayerClick(toggle, $"{at}: Screenshot / Recording again");
            yield return Frames(4);
            Check(!hud.CaptureMenuOpen, $"{at}: a second click on Screenshot / Recording closes the capture menu");
        }

        /// <summary>
        /// layout only labels the saved images and the report note, which the server check later
        /// compares.
        /// </summary>
        IEnumerator CapturePanelSteps(Hud hud, AuthorityClient client, string layout)
        {
            yield return FromMenu("menu-dev", "Dev");
            yield return WaitFor(() => hud.PageName == "dev", 3f);
            Check(hud.PageName == "dev", "Menu › Dev opens the Dev page (" + hud.PageName + ")");
            if (hud.PageName != "dev") yield break;
            // Scrolls the row into view first, when it sits in a ScrollView, so the press lands on
            // a visible element.
            VisualElement row = Find(e => e.name == "dev-capture-panel");
            var panelScroll = row?.GetFirstAncestorOfType<ScrollView>();
            if (panelScroll != null)
            {
                panelScroll.ScrollTo(row);
                yield return Frames(3);
            }
            yield return Press(row, "“Screenshot and recording panel”");
            // Presses the Back button of whichever page is showing, at most four times, and stops
            // as soon as no page is open.
            for (int back = 0; back < 4 && hud.PageOpen; back++)
            {
                string page = hud.PageName;
                yield return Press(Find(e => e.name == "page-" + page)?.Q("page-back"), $"Back on the {page} page");
                yield return Frames(5);
            }
            Check(!hud.PageOpen, "Back returns to the field (" + (hud.PageName ?? "no page") + ")");
            hud.ForceRefresh();
            yield return Frames(5);
            Check(hud.CapturePanelShown, "the capture panel shows on the field");
            if (!hud.CapturePanelShown) yield break;
            // The previous report id lets the wait below tell a newly stored report from an old
            // one.
            string before = hud.LastReportId;
            yield return Press(FrameCell("frame-screenshot"), "the capture panel's Screenshot");
            yield return WaitFor(() => hud.ReportDialogOpen, 10f);
            yield return Frames(10);
            yield return SaveReportWindow($"report-{layout}-panel-screenshot");
            Check(hud.ReportDialogOpen, "the capture panel's Screenshot opens the send dialog");
            if (!hud.ReportDialogOpen) yield break;
            Check(Find(e => e.name == "report-picture")?.resolvedStyle.backgroundImage.texture != null,
                "the capture panel's dialog shows the picture");
            CheckReportDialogOnScreen("the capture panel's dialog");
            Check(Element(e => e.name == "frame-capture")?.resolvedStyle.visibility == Visibility.Visible,
                "the capture panel shows again after its pictures (it hides for them)");
            // In the mobile layout, Next must move the selection off the first strip thumbnail:
            // the wait lasts until the parent of report-thumb-back loses report-strip-selected, up
            // to 3 s.
            if (hud.ReportMobileOpen)
            {
                yield return Press(Find(e => e.name == "report-next"), "Next");
                yield return WaitFor(() => Find(e => e.name == "report-thumb-back")
                    ?.GetFirstAncestorOfType<VisualElement>()?.ClassListContains("report-strip-selected") == false, 3f);
                yield return Frames(4);
            }
            hud.ReportNoteField.value = $"Self-test panel screenshot ({layout})";
            yield return Press(Find(e => e is Button && e.ClassListContains("report-send")), "Send");
            // The dialog must close at once, before the server answers; the stored report shows up
            // later as a change in LastReportId.
            Check(!hud.ReportDialogOpen, "the capture panel's Send closes the dialog at once");
            yield return WaitFor(() => hud.LastReportId != before, OfflineStartSeconds);
            string screenshotId = hud.LastReportId != before ? hud.LastReportId : null;
            Check(screenshotId != null, "the server keeps the panel's screenshot (" + (screenshotId ?? hud.LastReportProblem ?? "no answer in 60 s") + ")");
            if (screenshotId == null) yield break;
            yield return CheckServerReport(client, screenshotId, "screenshot", $"Self-test panel screenshot ({layout})", layout,
                (picture, body) =>
                {
                    // The yaw must lie within 0.1° of -17.6°. The report carries the platform and
                    // the device model as FeedbackMetadata writes them.
                    Check(PlayerSelfTest.YawWithin(PlayerSelfTest.NumAt(body["playerYaw"]), -17.6f, 0.1f),
                        $"the report's camera notebook carries the scene's own north (-17.6°, {body["playerYaw"]}°)");
                    Check((string)body["platform"] == Application.platform.ToString()
                        && (string)body["device"] == SystemInfo.deviceModel,
                        $"the report's device notebook carries the platform and device ({body["platform"]}, {body["device"]})");
                });
            yield return Press(FrameCell("frame-record"), "the capture panel's Record");
            yield return WaitFor(() => ClipRecorder.Recording, 3f);
            Check(ClipRecorder.Recording, "the capture panel's Record starts a clip");
            if (ClipRecorder.Recording)
            {
                yield return WaitFor(() => hud.ClipChipShown, 3f);
                Check(hud.ClipChipShown, "the red chip shows while the panel's clip records");
                yield return new WaitForSecondsRealtime(ClickRiseRatio);
                // StartsWith "0:0" accepts labels from "0:00" to "0:09", so the label must show a
                // running time under ten seconds.
                string seconds = FrameCell("frame-record")?.Q<Label>(null, "fr-capture-label")?.text ?? "";
                Check(seconds.StartsWith("0:0"), $"Record shows the clip's time ({seconds})");
                yield return Press(FrameCell("frame-record"), "Record again");
                yield return WaitFor(() => hud.ReportDialogOpen, 15f);
                Check(hud.ReportDialogOpen, "a second tap on Record stops the clip and opens the send dialog");
                if (hud.ReportDialogOpen)
                {
                    Check(Find(e => e.name == "report-picture")?.resolvedStyle.backgroundImage.texture != null,
                        "the capture panel's clip dialog shows the clip's first frame");
                    CheckReportDialogOnScreen("the panel clip's dialog");
                    yield return SaveReportWindow($"report-{layout}-panel-clip-dialog");
                    // Closing without Send sends nothing
                    yield return Press(Find(e => e is Button && e.ClassListContains("report-cancel")) ?? Find(e => e.name == "dialog-close"), "close");
                    // LastReportId still equal to the screenshot's id proves that closing the
                    // dialog created no new report.
                    Check(!hud.ReportDialogOpen && hud.LastReportId == screenshotId && !hud.ReportSending, "closing the clip's dialog sends nothing");
                }
            }
            // × on the capture panel hides it
            yield return Press(FrameCell("frame-capture-close"), "× on the capture panel");
            // Refreshes the HUD before the check so the panel's shown state reflects the × press.
            hud.ForceRefresh();
            yield return Frames(3);
            Check(!hud.CapturePanelShown, "× hides the capture panel");
        }
    }
}
