/*
 * Runs a packaged-player test coroutine that follows a site's pack download, under a retry case,
 * until the site opens, a problem dialog shows or time runs out, then checks the dialog, its
 * details and the loading line for that case. A second coroutine opens the Menu page over the
 * field, piles a toast, status band, update notice and new-mission pop-up on top, then closes
 * things one by one and rises to the planet, checking at each step which surfaces show. Both
 * coroutines record results through Check and save screenshots at fixed moments. Each uses a scope
 * object whose predicates feed WaitFor.
 */
using System;
using System.Collections;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// Runs inside the packaged player: walks flows of the game, checks what shows,
    /// and shoots a window of the screen at known moments.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // case: "once" - resets, retried, and the field still opens; "always" - the pack
        // server resets every time, and the dialog names it after WatchSeconds;
        // "missing" - the file does not exist (404), and the dialog shows without waiting.
        private IEnumerator PackRetryTest()
        {
            var scope = new PackRetryScope();
            var retryCase = PackRetryCase;
            // An unknown case still runs: it gets the 300 s limit below, and the switch after the
            // loop makes no case-specific checks for it.
            Check(retryCase == "once" || retryCase == "always" || retryCase == "missing",
                $"the pack retry case \"{retryCase}\" is known");
            scope.director = bootstrap.Director;
            Check(scope.director != null && PackAssets.Downloads,
                "this player downloads its packs (build it with gb.sh build-mac -packsDownload)");
            // Without a director or downloaded packs there is nothing to follow, so the test ends
            // here instead of timing out.
            if (scope.director == null || !PackAssets.Downloads) { Finish(); yield break; }
            // Travel starts only once the core is up, so the timer below measures the pack
            // download and not the player's startup.
            yield return WaitFor(scope.UpCore, OfflineStartSeconds);
            // Real time is used, so the limits hold even if the game's time scale changes.
            var travelStart = Time.realtimeSinceStartup;
            scope.director.Enter("pacific-flight");
            // "always" and "once" get 300 s and "missing" gets 90 + 90 = 180 s. Twice the 90 s
            // bound checked later leaves room to see a late dialog.
            var limit = retryCase switch
            {
                "always" => 300f,
                "missing" => 90f + 90f,
                _ => 300f,
            };
            var sawWaitingLine = false;
            var dialogAt = -1f;
            while (Time.realtimeSinceStartup - travelStart < limit)
            {
                // Keeps the time of the first frame with a dialog title, in seconds since travel
                // began. A value of -1 means no dialog showed before the loop ended.
                if (dialogAt < 0f && bootstrap.Interface?.ProblemTitle != null)
                    dialogAt = Time.realtimeSinceStartup - travelStart;
                // The loop stops only with the site up and either a dialog shown or no pack detail
                // still pending. In "once" that means every pack arrived.
                if (scope.UpSite() && (dialogAt >= 0f || !PackTravel.DetailPending("pacific-flight")))
                    break;
                // Only the first waiting line is logged and captured, so a long retry produces one
                // screenshot, not one per frame.
                if (!sawWaitingLine && (PackTravel.DetailLine("pacific-flight")?.StartsWith("Waiting for the network") ?? false))
                {
                    sawWaitingLine = true;
                    Debug.Log("SelfTest: the loading line during a retry: " + PackTravel.DetailLine("pacific-flight"));
                    yield return SaveWindow($"pack-retry-{retryCase}-waiting");
                }
                yield return null;
            }
            var elapsed = Time.realtimeSinceStartup - travelStart;
            var title = bootstrap.Interface?.ProblemTitle;
            // An empty string stands in for missing details, so the Contains checks below fail
            // instead of throwing.
            var details = bootstrap.Interface?.ProblemDetails ?? "";
            Debug.Log($"SelfTest: {elapsed:0.0} s after the travel began: dialog \"{title ?? "none"}\" at {dialogAt:0.0} s, details pending {PackTravel.DetailPending("pacific-flight")}. Details: {details.Replace('\n', '|')}");
            // Checked in every case: even when the dialog reports a failed pack, the site itself
            // must have opened.
            Check(scope.UpSite(), "the site opens: its ground came down whole");
            switch (retryCase)
            {
                case "once":
                    Check(title == null, $"no problem dialog during the resets ({title ?? "none"})");
                    Check(!PackTravel.DetailPending("pacific-flight"), $"every pack of the site arrived, {elapsed:0} s after the travel began");
                    yield return SaveWindow("pack-retry-once-arrived");
                    break;
                case "always":
                    Check(title == PackProblemTitle, $"the problem dialog shows when the tries run out ({title ?? "none"}, {dialogAt:0} s)");
                    // A dialogAt of -1 (no dialog) also fails here, since WatchSeconds is compared
                    // directly.
                    Check(dialogAt >= WatchSeconds, $"it shows only after the app kept trying for {WatchSeconds:0} s ({dialogAt:0} s)");
                    Check(sawWaitingLine, "the loading line said that the app waits for the network until then");
                    Check(details.Contains("Cannot download") && details.Contains("No data arrived"), "the details name the file and why the app stopped");
                    Check(details.Contains("Unable to read data from the transport connection"), "the details name the reset");
                    yield return SaveWindow("pack-retry-always-dialog");
                    break;
                case "missing":
                    Check(title == PackProblemTitle, $"the problem dialog shows ({title ?? "none"}, {dialogAt:0} s)");
                    // A 404 must show the dialog within 90 s, half the 180 s loop limit, because
                    // it is not retried.
                    Check(dialogAt >= 0f && dialogAt < 90f, $"it shows without waiting for retries ({dialogAt:0} s)");
                    Check(details.Contains("Cannot download") && details.Contains("HTTP 404"), "the details name the file and the 404");
                    yield return SaveWindow("pack-retry-missing-dialog");
                    break;
            }
            Finish();
        }

        // the HUD's surfaces across the field -> planet flow: an open page, a toast,
        // the update notice, the new-mission pop-up
        private IEnumerator PageSurfaces(GameDirector director, Hud hud, Func<bool> onPlanet)
        {
            // The scope carries the test, the HUD and the director, so its predicates can read
            // them while WaitFor polls.
            var scope = new SurfacesScope();
            scope.owner = this;
            scope.hud = hud;
            scope.director = director;
            yield return SurfacePress(VisibleNamed("frame-menu"), "Menu");
            yield return WaitFor(scope.FieldMenuOpened, 2f);
            Check(hud.PageOpen, "Menu opens the Menu page");

            // show a toast, a status band, the (site) update notice, the new-mission pop-up
            hud.Toast.Show(GameText.Problem("pending actions"), 3f, null);
            // These test hooks fill the status band and the update notice with fixed text instead
            // of live values.
            Hud.PackDetailForTest = OverlapLoadingLine;
            hud.ShowUpdateNoticeForTest(SurfacesUpdateNotice);
            hud.ShowNewMissionForTest();
            // The refresh plus eight frames let the layout settle before the scopes are checked
            // and the window is saved.
            hud.ForceRefresh();
            yield return Frames(8);
            CheckSurfaceScopes("a page over the field", true);
            CheckOverPage("a page over the field");
            yield return SaveWindow("surfaces-page");

            // Back closes the page; the toast, the status band, the notice and the pop-up stay
            yield return SurfacePress(VisibleNamed("page-back"), "Back on the Menu page");
            yield return WaitFor(scope.FieldMenuClosed, 2f);
            hud.ForceRefresh();
            yield return Frames(8);
            // Closing the page must not hide any of the four surfaces. The message lists each
            // one's state, so a failure shows which one vanished.
            Check(!hud.PageOpen && scope.Shown("action-toast") && scope.Shown("pack-detail") && scope.Shown("update-notice") && scope.Shown("frame-mission-new"),
                $"Back closes the page, and the toast, status band, update notice and new-mission pop-up show (page {hud.PageName ?? "closed"}, " +
                $"toast {scope.Shown("action-toast")}, status band {scope.Shown("pack-detail")}, notice {scope.Shown("update-notice")}, pop-up {scope.Shown("frame-mission-new")})");
            yield return SaveWindow("surfaces-page-closed");

            // × closes the new-mission pop-up
            var close = InterfaceElementAny(e =>
                e.ClassListContains("fr-popup-close")
                && InsideNamed(e, "frame-mission-new")
                && SurfaceShown(e)
                && InterfaceClick.PointOn(e).HasValue);
            if (close != null)
            {
                yield return SurfacePress(close, "× on the new-mission pop-up");
            }
            Check(!hud.NewMissionShown, "× closes the new-mission pop-up");

            // Clears every override, so the rise to the planet starts with only the reopened Menu
            // page.
            Hud.PackDetailForTest = null;
            hud.ShowUpdateNoticeForTest(null);
            hud.Toast.Hide();
            hud.ForceRefresh();
            yield return Frames(4);
            yield return SurfacePress(VisibleNamed("frame-menu"), "Menu");
            yield return WaitFor(scope.FieldMenuReopened, 2f);
            // The rise starts while the Menu page is open. The check after it expects the page to
            // close by itself.
            director.ReturnToGlobe();
            yield return WaitFor(scope.RiseStarted, 3f);
            yield return Frames(10);
            Check(!hud.PageOpen, $"the Menu page closes when the rise to the planet starts (page {hud.PageName ?? "closed"})");
            CheckSurfaceScopes("the rise with a page open", true);
            yield return SaveWindow("surfaces-rise-after-page");
            // Waits with the caller's planet predicate, bounded by SwayPopLimit, before checking
            // the surfaces again on the planet.
            yield return WaitFor(onPlanet, SwayPopLimit);
            yield return Frames(6);
            CheckSurfaceScopes("site → planet with a page open", true);
            yield return SaveWindow("surfaces-planet-after-page");

            // the same on the planet's Menu page
            hud.ClosePagesForTest();
            yield return Frames(4);
            yield return SurfacePress(VisibleNamed("frame-menu"), "Menu on the planet");
            yield return WaitFor(scope.PlanetMenuOpened, 2f);
            Check(hud.PageName == "menu", $"Menu on the planet opens the Menu page (page {hud.PageName ?? "none"})");
            CheckSurfaceScopes("a page over the planet", true);
            yield return SaveWindow("surfaces-planet-page");
            // Back is pressed only if a page is open, but the wait and check after it run either
            // way.
            if (hud.PageOpen)
            {
                yield return SurfacePress(VisibleNamed("page-back"), "Back on the planet's Menu page");
            }
            yield return WaitFor(scope.PlanetMenuClosed, 2f);
            Check(!hud.PageOpen, "Back closes the planet's Menu page");
        }

        const string PackProblemTitle = "Trees and plants are still loading";
        const string SurfacesUpdateNotice = "A new version is ready: it takes over at the next start.";

        /// The states PackRetryTest waits on.
        sealed class PackRetryScope
        {
            internal GameDirector director;
            internal bool UpCore() => director.Current == GameDirector.Mode.Globe && !director.Traveling && director.Globe != null;
            internal bool UpSite() => director.Current == GameDirector.Mode.Site && !director.Traveling && !director.Cover.Active && director.SiteData != null;
        }

        /// The states PageSurfaces waits on.
        sealed class SurfacesScope
        {
            internal PlayerSelfTest owner;
            internal Hud hud;
            internal GameDirector director;
            internal bool FieldMenuOpened() => hud.PageOpen;
            internal bool FieldMenuClosed() => !hud.PageOpen;
            internal bool FieldMenuReopened() => hud.PageOpen;
            internal bool RiseStarted() => director.Traveling || director.Current == GameDirector.Mode.Globe;
            internal bool PlanetMenuOpened() => hud.PageOpen;
            internal bool PlanetMenuClosed() => !hud.PageOpen;
            internal bool Shown(string name) => owner.InterfaceElementAny(e => e.name == name && SurfaceShown(e)) != null;
        }
    }
}
