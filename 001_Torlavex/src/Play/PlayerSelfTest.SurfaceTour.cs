/*
 * Drives a scripted tour of the game's surfaces as a coroutine. It starts on a site, rises to the
 * globe and the planet, enters the site again and rises once more, waiting frame counts or
 * conditions between steps so the interface settles before each check. Findings come from Check
 * and the scope, tooltip and overlap helpers, and screenshots are saved under a fixed name at each
 * stage. After the first rise, each stage runs only if the director's Current mode is still Site,
 * so a failed entry skips the stages that need the site. The hud reference is read again from
 * bootstrap after every site entry, so later steps use the interface current at that point.
 */
using System.Collections;
using Torlavex.Presentation;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Walks the surfaces from a site to the globe and the planet and back,
        /// checking scopes, tooltips, dialogs and the seed bank on the way.
        /// </summary>
        private IEnumerator SurfacesTest()
        {
            var director = bootstrap.Director;
            var hud = bootstrap.Interface;
            // A -touchLayout launch argument switches the whole check to taps, and the touch
            // layout is prepared before anything else runs.
            if (LaunchArguments.Value("-touchLayout") != null)
            {
                playTouch = true;
                yield return TouchLayoutForTutorials();
            }
            // This check records a finding even when the director is null, but only a missing
            // director ends the walk; a wrong starting mode does not.
            Check(director != null && director.Current == Torlavex.Globe.GameDirector.Mode.Site, "the surfaces check starts on a site");
            if (director == null)
                yield break;
            var siteId = bootstrap.siteId;
            var siteName = director.Globe.Data.ProjectById(siteId)?.name;
            DebugInfo.Preference = true;
            // Clearing the selection and waiting ten frames lets the first scope checks see the
            // site with nothing selected.
            bootstrap.Controller.ClearSelection();
            yield return Frames(10);

            Debug.Log($"SelfTest: surfaces check on {siteId}, window {Screen.width}×{Screen.height}, {(playTouch ? "taps" : "clicks")}.");
            SurfacesBannerUp(true);
            yield return ShowBandNotices();
            yield return OpenFieldSurfaces();
            CheckSurfaceScopes("the site", true);
            yield return CheckHoverTooltip("the site");
            yield return SaveWindow("surfaces-site");
            yield return OverlapAtSizes("surfaces-site", "");
            yield return ResizeDrags();
            yield return DevSurfaces();
            yield return StopFollowOnChip();
            yield return ShowBandNotices();

            // Field surfaces are opened again before leaving, so the rise starts from the same
            // open state that the site checks used.
            yield return OpenFieldSurfaces();
            director.ReturnToGlobe();
            yield return WaitFor(() => director.Current == Torlavex.Globe.GameDirector.Mode.Globe, 3f);
            yield return Frames(20);
            CheckSurfaceScopes("the rise", true);
            yield return SaveWindow("surfaces-rise");
            // A non-null CurrentRect is taken as arrival on the planet. The wait is capped at
            // SwayPopLimit, and the checks after it run either way.
            yield return WaitFor(() => director.Current == Torlavex.Globe.GameDirector.Mode.Globe && !director.Traveling, SwayPopLimit);
            yield return Frames(30);
            CheckSurfaceScopes("site → planet", true);
            yield return SaveWindow("surfaces-planet-after-rise");
            CheckNoCreditText("the planet after the rise");
            yield return CheckPlanetTooltip("site → planet");
            // Dialogs and pages are closed so the overlap checks at each window size measure the
            // bare planet interface.
            hud.CloseDialogsForTest();
            hud.ClosePagesForTest();
            yield return Frames(6);
            yield return OverlapAtSizes("surfaces-planet", "");
            yield return DialogsFit(PlanetDialogs());
            yield return PlanetCreditsWithBanner("site → planet");
            yield return CancelledEntry(siteId);

            yield return EnterSurfacesSite(siteId, siteName, "planet → site");
            hud = bootstrap.Interface;
            yield return CheckCornerTooltip("planet → site");
            // Only if this entry reached the site does the walk show a failure over a dialog and
            // then enter the site once more.
            if (director.Current == Torlavex.Globe.GameDirector.Mode.Site)
            {
                yield return FailureOverDialog(siteId, siteName);
                yield return EnterSurfacesSite(siteId, siteName, "planet → site after a failure");
                hud = bootstrap.Interface;
            }

            if (director.Current == Torlavex.Globe.GameDirector.Mode.Site)
            {
                if (hud.FilterMenuOpen)
                    hud.CloseFilterMenu();
                yield return Frames(3);
                director.ReturnToGlobe();
                yield return WaitFor(() => director.Current == Torlavex.Globe.GameDirector.Mode.Globe, 3f);
                yield return Frames(10);
                var bankPress = SeedBankControl();
                // The rise is checked in one of three ways. With Frame5, the frame slots must be
                // hidden. Otherwise the Seed bank is pressed, but only while TravelPhase is
                // LocalOut and a control was found. Any other case records a failed check that
                // names the phase.
                if (Hud.Frame5)
                {
                    Check(!Frame5Shows(InterfaceElementAny(e => e.name == "frame-slot-0")),
                        $"the new frame's slots are gone during the rise (travel {director.TravelPhase})");
                }
                else if (director.TravelPhase == "LocalOut" && bankPress != null)
                {
                    yield return SurfacePress(bankPress, "Seed bank during the rise to the planet");
                    Debug.Log($"SelfTest: surfaces: Seed bank pressed during the rise (travel now {director.TravelPhase}); a dialog "
                        + $"{(hud.DialogOpen ? "opened" : "did not open")}.");
                    yield return PressDuringRise();
                }
                else Check(false, $"a Seed bank to press during the rise (travel {director.TravelPhase})");
                yield return WaitFor(() => director.Current == Torlavex.Globe.GameDirector.Mode.Globe && !director.Traveling, SwayPopLimit);
                yield return Frames(30);
                CheckSurfaceScopes("site → planet after presses in the rise", true);
                yield return SaveWindow("surfaces-planet-after-press");
                hud.CloseDialogsForTest();
                hud.ClosePagesForTest();
                yield return Frames(6);
                yield return EnterSurfacesSite(siteId, siteName, "planet → site again");
                hud = bootstrap.Interface;
            }

            if (director.Current == Torlavex.Globe.GameDirector.Mode.Site)
            {
                yield return OpenFieldSurfaces();
                hud.CloseFilterMenu();
                yield return Frames(3);
                // A problem toast goes up first, so the Seed Bank opens while the toast is
                // showing.
                hud.Toast.Show(GameText.Problem("pending actions"), 3f);
                if (playTouch && Hud.Frame5)
                    yield return PressOnMenuCard("menu-seed-bank", "Seed bank on the Menu card", SurfacePress);
                else yield return SurfacePress(SeedBankControl(), "Seed bank");
                yield return WaitFor(() => hud.DialogOpen, 3f);
                Check(hud.DialogOpen, "Seed bank opens the Seed Bank");
                CheckSurfaceScopes("field → Seed Bank", true);
                yield return SaveWindow("surfaces-seed-bank");
                yield return OverlapAtSizes("surfaces-seed-bank", "");

                // The back button counts only if it is a Button named seed-bank-back and is shown.
                // Without it nothing is pressed, and the wait below gives up after three seconds.
                var back = InterfaceElementAny(e => e is Button && e.name == "seed-bank-back"
                                                 && SurfaceShown(e));
                if (back != null)
                    yield return SurfacePress(back, "Back to the field");
                yield return WaitFor(() => !hud.DialogOpen, 3f);
                yield return Frames(10);
                CheckSurfaceScopes("Seed Bank → field", true);
                // The (i) bar is checked only with clicks, not taps.
                if (!playTouch)
                    Check(hud.DebugStripShown, "the (i) bar shows again, as it was, after the Seed Bank closes");
            }

            if (director.Current == Torlavex.Globe.GameDirector.Mode.Site)
                yield return DialogsFit(SiteDialogs());

            if (playTouch && director.Current == Torlavex.Globe.GameDirector.Mode.Site)
                yield return PageSurfaces(director, hud, () => director.Current == Torlavex.Globe.GameDirector.Mode.Globe && !director.Traveling);

            // Band notices and the banner are taken down before the summary, which logs the
            // finding counts and then every line of Surfaces.Log.
            yield return EndBandNotices();
            SurfacesBannerUp(false);
            Debug.Log($"SelfTest: surfaces check: {surfaceFindings.Count} findings, {surfaceKnown} known, {surfaceNew} new.");
            foreach (string line in Surfaces.Log)
                Debug.Log($"SelfTest: surfaces log: {line}");
        }
    }
}
