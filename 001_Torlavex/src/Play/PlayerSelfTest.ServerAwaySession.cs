/*
 * Drives the player through scripted checks as coroutines that step the real game and record each
 * result with Check, ending every path with Finish. ServerAwayTest lands on a site, then points
 * every request at a closed-port address through the static AuthorityClient.ServerAwayForTest. It
 * then checks queued changes, the dialogs, the session rebuilt by travel and the Dev tools,
 * switching that override on and off. Every exit path clears the override before Finish, so later
 * requests reach the configured server again. SessionTest checks the saved-worlds choice after a
 * refused token, and SetPouchSeeds brings a species' seed count to an exact value.
 */
using System;
using System.Collections;
using System.IO;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Net;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// The interface that raises the problem dialog and counts the problems it has shown.
        Hud problemDialog => bootstrap.Interface;

        /// <summary>
        /// Runs in a fixed order: land with the server, queue a change, lose the server, see the
        /// dialog, restore it so the queue drains, lose it again, travel, then revisit the first
        /// site offline; each step relies on the state the previous one left.
        /// </summary>
        IEnumerator ServerAwayTest()
        {
            // Reuses the active mouse if there is one, adding a virtual device only when none
            // exists, so PlayerClick has a pointer to drive.
            mouse = Mouse.current ?? InputSystem.AddDevice<Mouse>();
            var director = bootstrap.Director;
            // Read before the override is set: the dialogs are expected to name this configured
            // address, not the silent one.
            var configured = bootstrap.AuthorityConfigForChecks().BaseUrl;

            Check(director.Current == GameDirector.Mode.Globe, $"the app starts on the planetary view ({director.Current})");

            // A change must be waiting when the server goes, or there is nothing to wait for.
            yield return ChooseProject("Pacific Flight");
            yield return WaitForLoad(() => bootstrap.WorldRoot != null &&
                bootstrap.Vegetation != null && bootstrap.View?.World != null);
            Check(Landed(director, "pacific-flight"),
                $"Pacific Flight opens with the server ({director.ProblemShown ?? "no problem"})");
            // Without a landed site there is no session to drop and no change to queue, so the run
            // ends here.
            if (!Landed(director, "pacific-flight")) { Finish(); yield break; }

            Check(bootstrap.Controller.DeveloperToolsEnabled,
                "the server offers developer tools (its capabilities say debug)");
            // The Dev button can appear a few frames after landing, so it is polled for up to 10
            // seconds before the check.
            yield return WaitFor(() => DevButtonShown(), 10f);
            Check(DevButtonShown(), "with the server, the Dev bar's Dev button shows");

            yield return Frames(20);
            yield return SaveWindow("server-away-1-with-server");

            // Now the address is one no server listens on. Every request from here is
            // refused, the same as when the network is down: presence, the dev actions,
            // the jobs, switching the site.
            var silent = ClosedPortAddress();
            // From here every request goes to the silent address while the configured one is left
            // unchanged; this is what separates being away from having a different server.
            AuthorityClient.ServerAwayForTest = silent;
            Debug.Log($"SelfTest: every request goes to {silent} now, where no server listens. " +
                $"The server's address stays {configured}.");

            // One planned change waits for the server, so that coming back has something
            // to go.
            bootstrap.Controller.DevAction(new JObject
            {
                ["type"] = "debug.seed", ["species"] = "koaia", ["amount"] = 1
            });
            // With no session, the lifted comparison of a null count against 0 is false, so the
            // check fails instead of throwing.
            Check(bootstrap.Session?.Pending.Count > 0,
                $"a change waits for the server ({bootstrap.Session?.Pending.Count ?? 0} waiting)");

            // Away and back to the globe, so that going to a site again really asks the
            // server instead of reusing the world already on screen.
            director.ReturnToGlobe();
            // Three or more unanswered attempts is taken as the session having noticed the server
            // is gone before the next site is picked.
            yield return WaitFor(() =>
                bootstrap.Session != null && !bootstrap.Session.Connected,
                OfflineStartSeconds);

            // Another site is picked: refused, with a dialog saying what is in the way and
            // which address was tried. It is how a player finds out the server is
            // unreachable at all.
            var shown = problemDialog?.ProblemsShown ?? 0;
            // Real time is used so the reported delay is independent of Time.timeScale; the
            // counter read just before means only a dialog raised after this pick satisfies the
            // wait.
            float pickedAt = Time.realtimeSinceStartup;
            yield return ChooseProject("Kaiwiki Baseyard");
            yield return WaitFor(() =>
                problemDialog != null && problemDialog.ProblemsShown > shown,
                OfflineStartSeconds);
            Check(problemDialog?.ProblemTitle != null,
                $"a dialog shows when the change cannot go ({Time.realtimeSinceStartup - pickedAt:0.0} s): " +
                $"{problemDialog?.ProblemTitle ?? "none"}");
            if (problemDialog?.ProblemTitle == null)
            {
                // Cleared before finishing so an early exit does not leave requests pointing at
                // the silent address.
                AuthorityClient.ServerAwayForTest = null;
                Finish();
                yield break;
            }

            // The dialog names the configured address, and the change that is waiting.
            yield return DialogNamesServer("with a change waiting", "Kaiwiki Baseyard", configured);
            yield return Frames(20);
            yield return SaveWindow("server-away-2-change-waiting");
            yield return ClickDialogButton("Back to globe");
            Check(problemDialog?.ProblemTitle == null, "Back to globe closes the dialog");

            // The change is still waiting. Coming back makes it go.
            AuthorityClient.ServerAwayForTest = null;
            yield return WaitFor(() =>
                bootstrap.Session is { Connected: true, Pending: { Count: 0 } },
                OfflineStartSeconds);
            Check(bootstrap.Session is { Connected: true, Pending: { Count: 0 } },
                $"when the server is back, the waiting change goes " +
                $"({bootstrap.Session?.Pending.Count ?? -1} waiting, connected {bootstrap.Session?.Connected})");

            // Off again, and the site is picked once more.
            yield return WaitFor(() =>
                bootstrap.Session != null && !bootstrap.Session.Connected,
                OfflineStartSeconds);
            // The same silent address as before, so the later checks compare against one
            // unreachable endpoint throughout.
            AuthorityClient.ServerAwayForTest = silent;
            Debug.Log($"SelfTest: every request goes to {silent} again.");

            // Re-read so the dialog shown earlier, still counted, cannot satisfy the new wait.
            shown = problemDialog?.ProblemsShown ?? 0;
            pickedAt = Time.realtimeSinceStartup;
            yield return ChooseProject("Kaiwiki Baseyard");
            // This wait allows 150 seconds, far longer than the other waits, before the check
            // below fails.
            yield return WaitFor(() =>
                problemDialog != null && problemDialog.ProblemsShown > shown,
                150f);
            Check(problemDialog?.ProblemTitle != null,
                $"a dialog shows when the new site's server does not answer " +
                $"({Time.realtimeSinceStartup - pickedAt:0.0} s): " +
                $"{problemDialog?.ProblemTitle ?? "none"}");
            if (problemDialog?.ProblemTitle == null)
            {
                // Same cleanup as the earlier early exit.
                AuthorityClient.ServerAwayForTest = null;
                Finish();
                yield break;
            }

            // The jump made a new session, which has no answer. It is not allowed to pass
            // off the last one: the Dev bar would stay hidden until the server was reached.
            // The address is the same one, so what its answer brought in still stands.
            Check(bootstrap.siteId == StartOverStuckSite &&
                bootstrap.Session != null && bootstrap.Session.Capabilities == null,
                $"the travel made a new session, which has no answer from the server " +
                $"(site {bootstrap.siteId}, capabilities " +
                $"{(bootstrap.Session?.Capabilities == null ? "none" : "received")})");
            Check(DevButtonOn(),
                "the new site's Dev button is on while the server is away (the last answer of the same address)");

            yield return DialogNamesServer("after the travel", "Kaiwiki Baseyard", configured);
            yield return Frames(20);
            yield return SaveWindow("server-away-3-new-session-dialog");
            // Clicks through the dialog's buttons with the configured address passed in for their
            // checks.
            yield return DialogButtonsWork(configured);

            yield return WaitFor(() =>
                bootstrap.Session != null && !bootstrap.Session.Connected,
                OfflineStartSeconds);
            shown = problemDialog?.ProblemsShown ?? 0;
            yield return ChooseProject("Pacific Flight");
            // Either outcome ends the wait: landing on the stored world, or a new dialog whose
            // Action is "continue-offline"; the branch below handles each.
            yield return WaitForLoad(() =>
                Landed(director, "pacific-flight") ||
                (problemDialog != null && problemDialog.ProblemsShown > shown &&
                 director.ProblemKind == SiteProblem.Unreachable));
            Debug.Log($"SelfTest: Pacific Flight with the server away: " +
                $"{(Landed(director, "pacific-flight") ? "landed on its stored world" : $"dialog {problemDialog?.ProblemTitle ?? "none"}")}.");
            if (Landed(director, "pacific-flight"))
            {
                yield return Frames(30);
                Check(DevButtonShown(), "at Pacific Flight with the server away, the Dev button shows");
                yield return SaveWindow("server-away-4-site-dev");
                // The Dev panel itself: opening it, and finding it still open after a second,
                // with the server away - tasks, backups and the jobs must not wipe it.
                if (DevButtonShown())
                {
                    // Only reached when DevButtonShown is true, which is the condition for using
                    // the dialog's Dev toggle here.
                    yield return PlayerClick(problemDialog.DevToggleForTest, "Dev with the server away");
                    yield return Frames(8);
                    Check(problemDialog.DevPanelOpen, "Dev opens the Dev panel with the server away");
                    // One real second, unaffected by time scale, in which periodic refreshes would
                    // have closed the panel if they rebuilt it.
                    yield return new WaitForSecondsRealtime(1f);
                    Check(problemDialog.DevPanelOpen,
                        "the Dev panel stays open with the server away (1 s of refreshes)");
                    yield return SaveWindow("server-away-5-dev-panel");
                }
            }
            else
            {
                // When a dialog covers the site, the Dev button must still be on behind it.
                Check(DevButtonOn(), "behind the dialog for Pacific Flight, the Dev button is on");
                yield return SaveWindow("server-away-4-site-dialog");
            }

            AuthorityClient.ServerAwayForTest = null;
            Finish();
        }

        /// <summary>
        /// Branches on the launch argument: one player means the saved world opens with no question
        /// asked; several mean a dialog must list each player and a click must reopen the chosen
        /// one.
        /// </summary>
        IEnumerator SessionTest()
        {
            // Only adds devices when this object holds none yet, so repeated runs do not keep
            // adding mice and keyboards.
            mouse ??= InputSystem.AddDevice<Mouse>();
            keyboard ??= InputSystem.AddDevice<Keyboard>();

            // The worlds dialog is found by class, whichever screen it draws in: the first
            // boot run asks for a place before anything else exists, the others after the
            // server has refused a token, and both are checked here by the same flow.
            var hud = bootstrap.Interface!;
            float deadline = Time.realtimeSinceStartup + SwayPopLimit;
            // A negative SavedWorldsListed is treated as no list yet, so this waits for a list, a
            // world or the SwayPopLimit deadline, whichever comes first.
            while ((hud == null || hud.SavedWorldsListed < 0) &&
                bootstrap.View?.World == null && Time.realtimeSinceStartup < deadline)
            {
                hud = bootstrap.Interface!;
                yield return null;
            }
            // A missing or unparsable value counts as 1: no argument or "abc" gives 1, "3" gives
            // 3.
            var launchPlayers =
                int.TryParse(LaunchArguments.Value("-sessionTestPlayers") ?? "1", out var p) ? p : 1;
            // Zero or negative counts also take the single-player path.
            if (launchPlayers <= 1)
            {
                // A single-player token the server does not know opens that player's saved
                // world by itself; nothing is asked. The boot run builds the HUD before the
                // server answers, so the decision is given a moment to be made.
                deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
                // A second wait, bounded by OfflineStartSeconds, because the HUD may exist before
                // the server has answered and the world opened.
                while (bootstrap.View?.World == null && (hud == null || hud.SavedWorldsListed < 0) &&
                    Time.realtimeSinceStartup < deadline)
                {
                    hud = bootstrap.Interface!;
                    yield return null;
                }
                Check(bootstrap.View?.World != null,
                    $"a token the server does not know opens the one player's saved world by itself " +
                    $"(status: {bootstrap.Session?.FatalError ?? "no fatal error"})");
                // Passes only if the problem is not the saved-worlds one and the HUD never listed
                // worlds.
                Check(bootstrap.Director?.ProblemKind != SiteProblem.SavedWorlds
                    && (hud == null || hud.SavedWorldsListed < 0),
                    $"no dialog asks for a choice ({bootstrap.Director?.ProblemKind}, {hud?.SavedWorldsListed} listed)");
                yield return Frames(30);
                yield return SaveDock("saved-world-opened");
                Finish();
                yield break;
            }

            deadline = Time.realtimeSinceStartup + SwayPopLimit;
            // Waits until the dialog has at least one player button per launched player, or a
            // world appears, or the deadline passes.
            while ((hud == null || hud.SavedWorldPlayers < launchPlayers) &&
                bootstrap.View?.World == null && Time.realtimeSinceStartup < deadline)
            {
                hud = bootstrap.Interface!;
                yield return null;
            }
            Check(bootstrap.View?.World == null,
                "a token the server does not know never opens a world by itself while several " +
                "players' saved worlds exist");
            Check(bootstrap.Director?.ProblemKind == SiteProblem.SavedWorlds,
                $"the problem is the saved worlds one ({bootstrap.Director?.ProblemKind})");
            Check(hud != null && hud.SavedWorldsListed > 0,
                $"the dialog lists the saved worlds ({hud?.SavedWorldsListed})");
            Check(hud != null && hud.SavedWorldPlayers == launchPlayers,
                $"the dialog lists them by player, one button each ({hud?.SavedWorldPlayers} of {launchPlayers})");
            Check(hud != null && hud.ProblemDetails?.Contains("can't tell which ones are yours") == true,
                "the dialog says plainly why it asks");
            // Without a listed world there is no Reopen button to click, so the run ends here.
            if (hud == null || hud.SavedWorldsListed <= 0)
            {
                Finish();
                yield break;
            }

            yield return Frames(20);
            // The screenshot is taken after the frame has finished rendering, so the dialog
            // appears in the picture.
            yield return new WaitForEndOfFrame();

            // The picture the dialog is accepted from, with one button per player.
            if (CaptureDirectory != null && Application.isBatchMode)
            {
                // In batch mode no screenshot is written; only this log line marks the skip.
                Debug.Log("SelfTest: no saved-worlds-dialog.png in a batch player (WINDOWED=1 saves it).");
            }
            else if (CaptureDirectory != null)
            {
                var captureDirectory = CaptureDirectory;
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                // Creates the folder if needed; the texture is destroyed after encoding because it
                // is not garbage-collected.
                Directory.CreateDirectory(captureDirectory);
                File.WriteAllBytes(Path.Combine(captureDirectory, "saved-worlds-dialog.png"),
                    shot.EncodeToPNG());
                Destroy(shot);
            }

            // Matches only Buttons whose name starts with "reopen-world-", one per player.
            var firstButton = InterfaceElement((VisualElement e) =>
                e is Button && e.name != null && e.name.StartsWith("reopen-world-"));
            Check(firstButton != null, "each player's saved worlds have a Reopen button");
            if (firstButton == null)
            {
                Finish();
                yield break;
            }
            // The suffix identifies the owner: a button named "reopen-world-p2" gives "p2", which
            // must come back as SavedWorldReopened after the click.
            var wanted = firstButton.name.Substring("reopen-world-".Length);

            yield return ClickInterface(firstButton);
            deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            // Waits up to OfflineStartSeconds for the chosen world to load; the checks below
            // report what happened by then.
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            // hud is known non-null here, since a null hud already ended the run above.
            Check(hud.SavedWorldReopened == wanted,
                $"a click reopened the chosen owner's worlds ({hud.SavedWorldReopened})");
            Check(bootstrap.View?.World != null,
                $"the world loads after Reopen (status: {bootstrap.Session?.FatalError ?? "no fatal error"})");
            Check(bootstrap.Session?.Connected == true && bootstrap.Session?.FatalError == null,
                "the session is connected without a fatal error");
            Finish();
        }

        /// <summary>Sets the pouch's seeds of a species to <paramref name="count"/> and
        /// waits until the server's copy has them; <paramref name="done"/> tells whether
        /// the pouch holds exactly that many.</summary>
        IEnumerator SetPouchSeeds(string species, int count, Action<bool> done)
        {
            var controller = bootstrap.Controller;
            // Tops up only when short, asking for 2 more than missing: with 3 seeds and count 5 it
            // asks for 4, reaching 7, and the discard below brings it back to 5.
            if (seeds(species) < count)
            {
                controller.DevAction(new JObject
                {
                    ["type"] = "debug.seed",
                    ["species"] = species,
                    ["amount"] = count - seeds(species) + 2
                });
                // Waits up to 10 seconds for the server's copy to reach the count; on timeout the
                // steps below still run and done reports the real count.
                yield return WaitFor(() => seeds(species) >= count, 10);
            }
            // Then without the top-up, so that the check of what a seed pouch holds is a
            // check of the table and not of the test.
            if (seeds(species) > count)
            {
                // The surplus is cast to int for DiscardSeeds; with 7 seeds and count 5 it
                // discards 2.
                yield return DiscardSeeds(species, (int)(seeds(species) - count));
                yield return WaitFor(() => seeds(species) <= count, 10);
            }
            // Reports true only on an exact match, so a timeout in either wait shows as false
            // instead of throwing.
            done(seeds(species) == count);

            // The seeds of the species the server's bank copy holds, fresh and dry.
            long seeds(string of) => SiteRules.SeedCount(controller.SeedBank, of, 0, 0);
        }
    }
}
