/*
 * Runs the start-over self test as a coroutine. StartOverTest collects every exception logged to
 * Unity while three step coroutines run in order, then checks that none were raised.
 * StartOverSteps starts from the unfinished-load state at the planet, retries into the site,
 * plants a tree and returns to the globe. It then opens the project row's ⋯ menu, confirms Reset…
 * and follows the reconnect to the new world. Later stages read values captured in earlier ones
 * (the old session, its generation, the cache file path and the planted cell), so the steps only
 * make sense in this order.
 */
namespace Torlavex.Play {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.Universal;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.UI;
    using UnityEngine.UIElements;
    using Torlavex.Globe;
    using Torlavex.Net;
    using Debug = UnityEngine.Debug;

    /// <summary>
    /// Start over: the load marker and the failed load's offers at the planet - an unfinished load leaves the marker and the landing card keeps the project's name with the retry
    /// on it (the click retries, the marker clears once the world shows, and the offers clear when Explore projects opens) - then the ⋯ row menu's Reset… - the
    /// question, the route while the request runs, the closed dialog and the new world on a reconnect.
    /// </summary>
    public sealed partial class PlayerSelfTest {
        /// <summary>The failed start during the run: an unfinished load leaves the marker and the landing card at the planet, the marker clears once the world
        /// shows, and the offers clear when Explore projects opens; then the ⋯ row menu: Reset… opens the question naming the world, Reset spins while the request runs,
        /// closes the question, enters nothing, clears the offers, and the reconnect carries the world the start over made (the tree gone, the new edit revision,
        /// startMapOpen true) - with the row's lit state and the menu's close states in the window captures.</summary>
        IEnumerator StartOverTest() {
            // Holds the message text of Exception-type log entries raised during any step; errors,
            // warnings and plain logs are not collected.
            var exceptions = new List<string>();
            // Matches the signature of Application.logMessageReceived, so it can be added and
            // removed as the same delegate.
            void OnLog(string text, string trace, LogType type) {
                if (type == LogType.Exception) exceptions.Add(text);
            }
            // Subscribed before the first step, so exceptions thrown inside any nested step are
            // counted.
            Application.logMessageReceived += OnLog;
            try {
                // Each nested coroutine runs to its end before the next begins; a yield break
                // inside one ends only that step, so the following steps still run.
                yield return StartOverSteps();
                yield return FailedLoadStartOverSteps();
                yield return StartMapAfterStartOverSteps();
                // Unhooking before the final check keeps anything logged by the check itself out
                // of the list. The finally block unhooks again if the coroutine stops early or
                // throws, and removing a handler that is already gone does nothing.
                Unhook();
                // Distinct and Take(3) keep the message short: for example, five logs of two
                // different exceptions print the count 5 followed by those two messages joined by
                // " | ".
                Check(exceptions.Count == 0, string.Format("no exception during the test ({0}{1})", exceptions.Count,
                    exceptions.Count > 0 ? ": " + string.Join(" | ", exceptions.Distinct().Take(3)) : ""));
            }
            finally { Unhook(); }

            void Unhook() => Application.logMessageReceived -= OnLog;
        }

        /// <summary>The failed load's offers at the planet, then the row menu's start over and the world it makes.</summary>
        IEnumerator StartOverSteps() {
            // Reuses the current mouse or adds a virtual one when none exists, so the clicks below
            // have a pointer device.
            mouse = Mouse.current ?? InputSystem.AddDevice<Mouse>();
            var director = bootstrap.Director;
            var globe = director.Interface;
            // Falls back to the id when the project has no entry or no name, so every expected
            // text below still has a name to compare.
            string name = director.Globe.Data.ProjectById("pacific-flight")?.name ?? "pacific-flight";
            // The marker path uses the same choice of folder as the build: the override when it is
            // set, otherwise the device data folder.
            string marker = Path.Combine(LoadMarker.FolderOverride ?? DevicePrefs.DataFolder, "world-load-in-progress.json");
            // The override is set only when the launch names no cache folder. The process id keeps
            // two runs on one machine from sharing cache files.
            if (LaunchArguments.Value("-worldCacheFolder") == null)
                WorldCache.FolderOverride = Path.Combine(Application.temporaryCachePath,
                    "selftest-start-over-" + Process.GetCurrentProcess().Id);      // this run's own folder when the launch brings none
            Debug.Log("SelfTest: the load marker is " + marker + "; the world cache folder is " + WorldCache.Folder + ".");

            // the failed load's fixture: the load marker at the folder the build reads. An unfinished load leaves the marker and the landing card keeps
            // "{name} did not finish loading last time.", with Try again, Lighter load and Reset… - Try again enters the site, the marker clears once its world shows,
            // and the offers clear when Explore projects opens
            bool fixture = LoadMarker.Enabled && SiteBootstrap.WorldCacheEnabled
                && LaunchArguments.Value("-testLoadMarker") == "pacific-flight";
            // The test needs the marker and the cache both on, plus the marker planted for this
            // project. Without them the later checks cannot hold, so the steps stop after this
            // check and the next one.
            Check(fixture, "the run has -loadMarker on, -worldCache on and -testLoadMarker pacific-flight"
                + " (marker " + LoadMarker.Enabled + ", cache " + SiteBootstrap.WorldCacheEnabled + ", planted "
                + (LaunchArguments.Value("-testLoadMarker") ?? "none") + ")");
            Check(director.Current == GameDirector.Mode.Globe, "the app starts on the planetary view (" + director.Current + ")");
            if (!fixture || director.Current != GameDirector.Mode.Globe) yield break;
            // Waits for the state an unfinished load leaves: the build has finished, no session
            // exists, and the card shows its landing face.
            yield return WaitFor(() => !bootstrap.Building && bootstrap.Session == null && globe.CardFaceForTest == "landing",
                LevelColourPlantElevation);
            Check(bootstrap.siteId == "pacific-flight" && !bootstrap.Building && bootstrap.Session == null, "the start built pacific-flight"
                + " without its world (site " + bootstrap.siteId + ", building " + bootstrap.Building + ", session " + (bootstrap.Session == null ? "none" : "started") + ")");
            // The marker must still exist here because the world never showed; the same file must
            // be gone after the retry.
            Check(File.Exists(marker), "the marker file stays while the world has not shown (" + marker + ")");
            string note = globe.LoadNoteForTest;
            Check(note == name + " did not finish loading last time.", "the landing card says \"" + name + " did not finish loading last time.\" (" + (note ?? "no line") + ")");
            // Whether a reset is offered depends on the server's health reply, which can arrive
            // after the card, so it gets its own wait before the check.
            yield return WaitFor(() => director.StartOverOffered("pacific-flight"), 15f);
            Check(director.StartOverOffered("pacific-flight"), "the server can start worlds over (worldStartOver in /health)");
            // The frames let UI Toolkit run a layout pass, so resolvedStyle and worldBound below
            // reflect the shown card.
            yield return Frames(10);
            // Each button must exist, carry its label, be displayed, have a non-zero width and
            // have a point that can be clicked. When no point is found, WhyNot adds the reason to
            // the message.
            foreach ((string id, string label) in new[] { ("load-note-retry", "Try again"), ("load-note-lighter", "Lighter load"), ("load-note-start-over", "Reset…") }) {
                var each = globe.LoadNoteButtonForTest(id);
                Check(each != null && each.text == label && each.resolvedStyle.display == DisplayStyle.Flex
                    && each.worldBound.width > 0f && InterfaceClick.PointOn(each).HasValue,
                    "the line has " + label + ", shown and clickable (" + (each == null ? "none" : "\"" + each.text + "\", " + each.worldBound
                        + (InterfaceClick.PointOn(each).HasValue ? "" : ", " + InterfaceClick.WhyNot(each))) + ")");
            }
            // Window captures are skipped in batch mode; the captures here and below are taken
            // only in windowed runs.
            if (!Application.isBatchMode) yield return SaveWindow("start-over-load-note");

            yield return ClickInterface(globe.LoadNoteButtonForTest("load-note-retry"));
            // Loaded means project mode on the same site, the build finished, a session present
            // and no problem shown.
            yield return WaitForLoad(() => bootstrap.Director.Current == GameDirector.Mode.Site && bootstrap.siteId == "pacific-flight"
                && !bootstrap.Building && bootstrap.Session != null && director.ProblemShown == null);
            Check(Landed(director, "pacific-flight"), "Try again enters " + name + ", and its world shows (" + director.Current
                + ", " + (director.ProblemShown ?? "no problem") + ")" + LoadEnd);
            // Every step after this needs the entered world, so a failed retry ends the steps.
            if (!Landed(director, "pacific-flight")) yield break;
            // The offer line must clear as soon as the retry succeeds, not only when the list
            // opens later.
            Check(globe.LoadNoteForTest == null, "the line is gone after Try again (" + globe.LoadNoteForTest + ")");

            // the session's world first, then one tree of the player's and the start over
            var session = bootstrap.Session;
            // The session is captured now because the reconnect after the reset replaces
            // bootstrap.Session, and the checks compare against this one.
            var store = session?.Client.Sync;
            // A null Revision means the sync store has not received the world yet, and the tree
            // cannot be planted before then.
            yield return WaitFor(() => session?.World != null && store?.Revision != null, LevelColourPlantElevation);
            Check(session?.World != null && store?.Revision != null, "the session has its world");
            if (session?.World == null || store?.Revision == null) yield break;
            // The generation before the reset; the reset's result must report a larger one.
            long gen = session.Generation;
            var key = bootstrap.KeyFor(session);
            Check(key != null, "the session has a world cache key");
            if (key == null) yield break;
            // The cache file path is worked out from the old session's key now, because after the
            // reset the session and its key are different.
            string cacheFile = Path.Combine(WorldCache.Folder, key.FileName);
            // Returns the hex where the tree went, or null when no empty hex or species was found;
            // the species is only used in the message.
            string cell = PlantOneTreeForStartOver(out string species);
            Check(cell != null, "one tree planted (" + (species ?? "no tree species") + " in " + (cell ?? "no empty hex") + ")");
            if (cell == null) yield break;
            // Both revisions above zero show that an edit has gone through sync. The tree is then
            // checked in the session's world data.
            yield return WaitFor(() => store.Revision > 0 && session.EditRevision > 0, LevelColourPlantElevation);
            Check(HasOwnTreeAt(session.World, cell), "the server accepted the tree in " + cell + " (revision " + store.Revision
                + ", edit revision " + session.EditRevision + ")");
            Debug.Log("SelfTest: the world before the start over: generation " + gen + ", edit revision " + session.EditRevision + ", revision " + store.Revision + ".");
            // The cache file and marker checks that follow run only after leaving the site.
            director.ReturnToGlobe();
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Traveling, OfflineStartSeconds);
            Check(director.Current == GameDirector.Mode.Globe && !director.Traveling, "back on the planetary view (" + director.Current + ", travel " + director.Traveling + ")");

            // the site's world cache file must be there after the work
            float fileWaitStart = Time.realtimeSinceStartup;
            // fileWaitStart is kept only so the message can report how long the file took to
            // appear.
            yield return WaitFor(() => File.Exists(cacheFile), WatchSeconds);
            Check(File.Exists(cacheFile), "the site's world cache file exists (" + cacheFile + ", waited "
                + (Time.realtimeSinceStartup - fileWaitStart).ToString("0") + " s)");
            // LoadMarker.Found being null as well as the file being absent shows the marker is
            // cleared in memory and on disk; the message prints the file's content if it is still
            // there.
            Check(!File.Exists(marker) && LoadMarker.Found == null, "the marker file is gone once the world showed (" + (File.Exists(marker) ? File.ReadAllText(marker) : "no file") + ")");
            Check(globe.LoadNoteForTest == null, "the landing card has no line (" + globe.LoadNoteForTest + ")");
            // A list that is already open is closed first, so the PickerShown check after the
            // Explore click shows that this click opened it.
            if (globe.PickerShown) { globe.ClosePickerForCapture(); yield return Frames(3); }

            yield return ClickInterface(globe.ExploreButton);
            yield return Frames(10);
            Check(globe.PickerShown, "Explore projects opens the project list");
            // Returns null when the list has no such row; the test then stops, since every later
            // step goes through this row.
            var cardMore = globe.RowMoreForTest("pacific-flight");
            Check(cardMore != null && cardMore.text == "⋯", "" + name + "'s row ends in \"⋯\" (" + (cardMore?.text ?? "none") + ")");
            if (cardMore == null) yield break;
            // DarkChainOn and LitChainOn are the unlit and lit checks on the row and its ⋯. They
            // are taken before, during and after each open and close below.
            Check(DarkChainOn(cardMore), "" + name + "'s row is not lit before its menu opens");
            // the menu ⋯: the primary click opens it, and the row and the ⋯ stand lit while their menu is open
            yield return ClickInterface(cardMore);
            yield return Frames(10);
            var startOver = globe.RowMenuStartOverForTest;
            Check(startOver != null && startOver.text == "Reset…", "\"⋯\" opens a menu with Reset… (" + (startOver?.text ?? "none") + ")");
            Check(LitChainOn(cardMore), "" + name + "'s row and \"⋯\" button light while its menu is open");
            if (startOver == null) yield break;
            // The close-and-reopen check runs only when the lit ⋯ still has a clickable point;
            // otherwise it is skipped.
            if (InterfaceClick.PointOn(cardMore).HasValue) {
                // tapping the lit ⋯ closes its menu, and tapping it once more opens it again
                yield return ClickInterface(cardMore);
                yield return Frames(5);
                // A border alpha below 0.01 counts as the hover border being cleared.
                Check(globe.RowMenuStartOverForTest == null && DarkChainOn(cardMore) && cardMore.resolvedStyle.borderTopColor.a < 0.01f,
                    "tapping the lit \"⋯\" closes its menu and clears the lit state and hover border (border alpha "
                    + cardMore.resolvedStyle.borderTopColor.a.ToString("0.00") + ")");
                yield return ClickInterface(cardMore);
                yield return Frames(10);
                // startOver is read again after each reopen, so the later click goes to the open
                // menu's Reset… rather than the one from the closed menu.
                startOver = globe.RowMenuStartOverForTest;
                Check(startOver != null && LitChainOn(cardMore), "\"⋯\" opens the menu and lights the row again");
                if (startOver == null) yield break;
            }
            // The second row only serves as another row to switch to. The block is skipped when
            // that row is missing, is the same element, or cannot be clicked.
            var otherMore = globe.RowMoreForTest("ohia-lani");
            if (otherMore != null && otherMore != cardMore && InterfaceClick.PointOn(otherMore).HasValue) {
                // another row's ⋯: at most one row lit, so the first goes dark and the second lights
                Check(DarkChainOn(otherMore), "another row is not lit while the first menu is open");
                yield return ClickInterface(otherMore);
                yield return Frames(10);
                Check(DarkChainOn(cardMore) && LitChainOn(otherMore), "switching to another row's \"⋯\" moves the lit state to that row");
                yield return ClickInterface(cardMore);
                yield return Frames(10);
                startOver = globe.RowMenuStartOverForTest;
                Check(startOver != null && DarkChainOn(otherMore) && LitChainOn(cardMore), "switching back to the first row's \"⋯\" clears the other row and lights the first");
                if (startOver == null) yield break;
            }
            // Escape closes the row menu everywhere but on the touch layout
            if (LaunchArguments.Value("-touchLayout") == null) {
                // ??= adds a keyboard only when the field is still null, so repeated runs don't
                // stack devices.
                keyboard ??= InputSystem.AddDevice<Keyboard>();
                yield return Press(Key.Escape);
                yield return Frames(5);
                // Esc must close only the menu: the list stays open, and the row goes back to
                // unlit with no hover border.
                Check(globe.RowMenuStartOverForTest == null && globe.PickerShown && DarkChainOn(cardMore) && cardMore.resolvedStyle.borderTopColor.a < 0.01f,
                    "Esc closes the row menu, clears its lit state and leaves the list open (menu " + (globe.RowMenuStartOverForTest != null ? "open" : "closed")
                    + ", list " + (globe.PickerShown ? "open" : "closed") + ", lit " + LitChainOn(cardMore) + ", border alpha " + cardMore.resolvedStyle.borderTopColor.a.ToString("0.00") + ")");
                yield return ClickInterface(cardMore);
                yield return Frames(10);
                startOver = globe.RowMenuStartOverForTest;
                Check(startOver != null && LitChainOn(cardMore), "\"⋯\" opens the menu again and lights the row");
                if (startOver == null) yield break;
            }
            if (!Application.isBatchMode) yield return SaveWindow("start-over-row-menu");
            // The click goes to the menu's Reset… item read after the last reopen.
            yield return ClickInterface(startOver);
            yield return Frames(10);
            Check(DarkChainOn(cardMore), "choosing Reset… closes the row menu and clears the row's lit state");
            var question = bootstrap.Interface?.StartOverDialogForTest;
            Check(question != null, "Reset… opens the question");
            if (question == null) yield break;
            // The dialog's title and buttons are found by class name; First gives null when
            // nothing matches, which the checks report.
            string title = question.Query<Label>(null, "dialog-title").First()?.text;
            Check(title == "Reset " + name + "?", "the question names the world (\"" + title + "\")");
            // On a touch frame the question is also checked for its inset.
            if (OnTouchFrame) CheckQuestionInset(question, "the start over question");
            var cancel = question.Query<Button>(null, "start-over-cancel").First();
            var confirmButton = question.Query<Button>(null, "start-over-confirm").First();
            Check(cancel != null && confirmButton != null && cancel.text == "Cancel" && confirmButton.text == "Reset",
                "the question has Cancel and Reset (" + (cancel?.text ?? "none") + ", " + (confirmButton?.text ?? "none") + ")");
            // The card is expected back on its landing face behind the dialog.
            Check(globe.CardFaceForTest == "landing", "the card slid back to its landing face behind the question (" + globe.CardFaceForTest + ")");
            yield return Frames(10);
            if (!Application.isBatchMode) yield return SaveWindow("start-over-question");

            // Reset: Cancel waits while the request runs; a request that answered before the test could look leaves a log line instead of a failure
            if (confirmButton == null) yield break;
            // The reset counts as finished only when the director's counter rises by exactly one
            // from this baseline.
            int startOversBefore = director.StartOvers;
            // Baseline for the cache-file deletion count; the check after the reset needs it to
            // have grown.
            var cacheFilesDeletedBeforeReset = SiteBootstrap.WorldCacheFilesForgotten;
            // Start time for the elapsed seconds printed in the finish check.
            float startMapStart = Time.realtimeSinceStartup;
            yield return ClickInterface(confirmButton);
            // A still-null answer right after the click means the request is running. That is the
            // only moment the disabled Cancel and the Resetting… label can be seen.
            if (bootstrap.Interface?.StartOverAnswer == null) {
                Check(cancel != null && !cancel.enabledSelf && confirmButton.text == "Resetting…",
                    "Cancel waits while the request runs (Cancel " + (cancel?.enabledSelf ?? false ? "enabled" : "disabled") + ", \"" + confirmButton.text + "\")");
            } else Debug.Log("SelfTest: the start over answered before the test could see Resetting…; Cancel's wait is not checked.");
            yield return WaitFor(() => bootstrap.Interface?.StartOverAnswer != null, OfflineStartSeconds);
            var answer = bootstrap.Interface?.StartOverAnswer;
            // The message gives the elapsed time, how many resets finished and the outcome, and
            // adds the player-facing text when the outcome is not Reset.
            Check(director.StartOvers == startOversBefore + 1, "the start over finishes within 60 s ("
                + (Time.realtimeSinceStartup - startMapStart).ToString("0.0") + " s; " + (director.StartOvers - startOversBefore)
                + " finished; answer " + (answer != null ? answer.Outcome.ToString() : "none")
                + (answer != null && answer.Outcome != StartOverResult.Kind.Done ? ": " + answer.PlayerText() : "") + ")");
            // Without exactly one finished reset, LastStartOver can't be matched to this request,
            // so the steps stop.
            if (director.StartOvers != startOversBefore + 1) yield break;
            var result = director.LastStartOver;
            // The new generation comes from the reset's own result; the reconnect below waits for
            // a session with this same value.
            long generation = result.Generation;
            Check(generation > gen, "the world's generation rose (" + gen + " to " + generation + ")");
            Check(bootstrap.Interface?.StartOverDialogForTest == null, "the question closed");
            // Both must hold: the file captured before the reset is gone, and the deletion counter
            // grew.
            Check(!File.Exists(cacheFile) && SiteBootstrap.WorldCacheFilesForgotten > cacheFilesDeletedBeforeReset,
                "the site's world cache file is gone (" + (File.Exists(cacheFile) ? "still there" : "gone")
                + "; " + (SiteBootstrap.WorldCacheFilesForgotten - cacheFilesDeletedBeforeReset) + " deleted)");
            // A reset must leave the player on the planetary view without travelling into the
            // site.
            Check(director.Current == GameDirector.Mode.Globe && !director.Traveling, "nothing entered the site (" + director.Current + ", travel " + director.Traveling + ")");
            Check(globe.LoadNoteForTest == null && !File.Exists(marker), "no line and no marker after the start over (" + (globe.LoadNoteForTest ?? "no line") + ", marker " + (File.Exists(marker) ? "there" : "none") + ")");

            // the reconnect that follows every start over carries the world the start over made: no tree of the player's, the start over's edit revision
            // and startMapOpen true on that world
            yield return WaitFor(() => bootstrap.Session is { World: JObject } && bootstrap.Session != session && bootstrap.Session.Generation == generation,
                OfflineStartSeconds);
            // The wait ends only on a different session object whose world is a JObject with the
            // reset's generation, so the old session or a stale world does not pass.
            var fresh = bootstrap.Session;
            Check(fresh != null && fresh != session && fresh.World != null && fresh.Generation == generation,
                "after the reconnect, the session's world has generation " + generation + " ("
                + (fresh == null ? "no session" : fresh == session ? "the old session" : "generation " + fresh.Generation + ", world " + (fresh.World != null ? "received" : "none")) + ")");
            if (fresh?.World == null) yield break;
            // The message prints the hex's tree list as compact JSON, or "no trees" when the hex
            // or the list is absent.
            Check(!HasOwnTreeAt(fresh.World, cell), "the new world has no tree of the player's in " + cell + " (" + (WorldCells.Hex(fresh.World, cell)?["plants"]?["trees"]?.ToString(Formatting.None) ?? "no trees") + ")");
            // The new session's edit revision must equal the one in the reset's reply.
            Check(fresh.EditRevision == result.EditRevision, "the new world's edit revision is the start over's (" + fresh.EditRevision + ", reply " + result.EditRevision + ")");
            // StartMapOpen is a nullable bool; an absent value fails this check, the same as
            // false.
            Check(fresh.StartMapOpen == true, "the authority says the new world may choose its start map (startMapOpen " + (fresh.StartMapOpen?.ToString() ?? "absent") + ")");
        }

        /// <summary>Whether a hex of the world holds a tree of the player's own.</summary>
        static bool HasOwnTreeAt(JObject world, string hex) =>
            (WorldCells.Hex(world, hex)?["plants"]?["trees"] as JArray)?.OfType<JObject>().Any(TutorialGuide.PlayerPlant) == true;

        /// <summary>A row's "⋯" and the row both lit as while their menu is open (GlobeHud.SetRowMenuLit), or both unlit.</summary>
        static bool LitChainOn(VisualElement anchor) =>
            anchor.ClassListContains(GlobeHud.RowMenuOpenClass) && anchor.parent?.ClassListContains(GlobeHud.RowMenuOpenClass) == true;
        static bool DarkChainOn(VisualElement anchor) =>
            !anchor.ClassListContains(GlobeHud.RowMenuOpenClass) && anchor.parent?.ClassListContains(GlobeHud.RowMenuOpenClass) != true;
    }
}
