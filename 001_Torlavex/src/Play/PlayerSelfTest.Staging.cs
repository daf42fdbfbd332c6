/*
 * Runs the staging-only self-test steps. StagingOnlyTest adds test input devices, waits for the
 * site and its interface, and then runs either the tutorial update-notice steps or StagingTest;
 * every path ends in Finish. The tutorial steps accept an update page one staging version ahead.
 * They check that the notice is held while the tutorial is on, shown on the planetary view, and
 * closed by Not now. The Stall methods share stallSteps, stalling and stallBegun, which lets named
 * steps add sleeps to each frame; StallChecks then confirms that every named step began. Other
 * steps check the stuck-load dialog and its Reset… flow against server snapshots, plant one tree,
 * look for Seed Bank overlaps and watch the log for stripped engine classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Torlavex.Globe;
using Torlavex.Presentation;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        bool stallRunning;

        /// <summary>The -selfTestStall steps and their sleeps, read once.</summary>
        Dictionary<string, int> stallSteps;

        /// <summary>The kit record of a staging build, for builds that are not one.</summary>
        const string TestKitRecord = "{\"id\":\"selftest-kit\",\"staging\":4,\"date\":\"2026-10-07\",\"commit\":\"daef0b8dbdf75e6410a703bb96dfd95ee9e0738a\"}";

        private IEnumerator StagingOnlyTest()
        {
            // The test's own Mouse and Keyboard are added before anything waits, so later steps
            // have devices to drive.
            mouse = InputSystem.AddDevice<Mouse>(); keyboard = InputSystem.AddDevice<Keyboard>();

            // Realtime is used so a changed time scale does not stretch or shrink the
            // OfflineStartSeconds limit; the loop polls once per frame until both the world and
            // the interface exist.
            var deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null) && Time.realtimeSinceStartup < deadline) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
            // Every later step needs the interface, so its absence ends the run with the failed
            // check recorded.
            if (bootstrap.Interface == null) { Finish(); yield break; }
            // With -stagingTutorialTest the tutorial steps run instead of StagingTest, never both.
            if (LaunchArguments.Has("-stagingTutorialTest")) { yield return StagingTutorialTest(); Finish(); yield break; }

            // Scales the panel so the interface lays out as though the screen were
            // BatchDesktopPoints wide.
            bootstrap.Interface.Panel.scale = Screen.width / BatchDesktopPoints;
            yield return Frames(HudJobsStopAsksAbove);
            yield return StagingTest();
            Finish();
        }

        private static bool UseStagingRecord()
        {
            // A build counts as staging only when it has a staging number and no channel. Any
            // other build gets TestKitRecord in place of its kit record, so the steps still have a
            // staging record.
            var staging = BuildInfo.Staging.HasValue && BuildInfo.Channel == null;
            if (!staging) BuildInfo.OverrideKitForTest(TestKitRecord, null, null, null);
            return staging;
        }

        /// <summary>
        /// Writes the stored launched-build record and makes UpdateCheck forget its cached answer.
        /// first writes a fixed record of another build; otherwise it writes LaunchedBuild itself.
        /// In both cases the check requires FirstLaunch to match and the stored record to equal
        /// LaunchedBuild after the read.
        /// </summary>
        private void SetLaunch(bool first) { DevicePrefs.SetString("torlavex-launched-build-v1", first ? "Staging version 3 · 0123456789abcdef0123456789abcdef01234567" : UpdateCheck.LaunchedBuild); UpdateCheck.ForgetLaunchForTest(); Check(UpdateCheck.FirstLaunch == first && DevicePrefs.GetString("torlavex-launched-build-v1", "") == UpdateCheck.LaunchedBuild, (first ? "the launch record makes this the first launch of this build" : "the launch record makes this a later launch") + " (this build " + UpdateCheck.LaunchedBuild + "; first launch " + UpdateCheck.FirstLaunch + "; record " + DevicePrefs.GetString("torlavex-launched-build-v1", "") + ")"); }
        /// <summary>
        /// Tag and title take the first eight characters of commit, so a shorter commit throws. The
        /// staging number appears only in the title, and the size and hash fields are fixed.
        /// </summary>
        private static JObject PageKit(int staging, string commit) => new JObject { ["schemaVersion"] = 1, ["tag"] = "dev-20261009-" + commit[..8], ["title"] = "Staging " + staging + " · October 9, 2026 (" + commit[..8] + ")", ["commit"] = commit, ["publishedAt"] = "2026-10-09T19:00:00Z", ["size"] = 1600000000L, ["sha256"] = new string('0', 64) };

        private IEnumerator StagingTutorialTest()
        {
            var hud = bootstrap.Interface;
            // Waits for the controller to expose a tutorial, with LevelColourPlantElevation as the
            // limit.
            yield return WaitFor(() => bootstrap.Controller?.Tutorial != null, LevelColourPlantElevation);
            var tutorial = bootstrap.Controller?.Tutorial;
            Check(tutorial != null && !tutorial.Won, "-stagingTutorialTest plays in a tutorial before its win: -site backyard on an authority with the tutorial on " + $"(site {bootstrap.siteId}; tutorial {tutorial?.Id ?? "none"}; won {tutorial?.Won})");
            // A missing or already won tutorial cannot hold the notice, so the remaining checks
            // would mean nothing.
            if (tutorial == null || tutorial.Won) yield break;

            yield return BatchDesktopScale();
            // Clears dialogs and any notice left from earlier, so the checks below start with
            // nothing shown.
            hud.CloseDialogsForTest(); hud.HideUpdateNotice(); yield return Frames(3);

            var hasRecord = UseStagingRecord(); Debug.Log("SelfTest: this build is " + BuildInfo.About + " (" + (hasRecord ? "the kit record is in the build" : "the steps use a Staging version 4 record") + ").");
            // The page is always one version ahead of the build: staging 3 gives a page for
            // version 4, whose text names version 4. A build with no staging number counts as 0.
            // The launch is marked as a later one before the page is accepted.
            DesktopUpdate.PlatformForTest = RuntimePlatform.Android; int staging = BuildInfo.Staging ?? 0; SetLaunch(first: false); var page = PageKit(staging + 1, "1111111122222222333333334444444455555555"); string expected = "Staging version " + (staging + 1) + " is available. Download it from " + UpdateCheck.PageName + ".";
            // Both notice sources are reset and given the same page. The check after Not now
            // expects neither of them to leave a notice due.
            UpdateCheck.ResetForTest(); UpdateCheck.Accept(page); ServerVersionNotice.ResetForTest(); ServerVersionNotice.Accept(page, null);
            Check(UpdateCheck.Pending == expected, "the page's notice is due (" + (UpdateCheck.Pending ?? "none") + ")");
            hud.CloseDialogsForTest(); yield return Frames(SwayMaskLayer);
            // The hold reason must match "the tutorial <id> is on" exactly, so another hold reason
            // fails even while the notice stays hidden.
            Check(!hud.UpdateNoticeVisible && hud.UpdateNoticeHold == "the tutorial " + tutorial.Id + " is on", $"no notice while the tutorial is on ({hud.UpdateNoticeText}; hold: {hud.UpdateNoticeHold ?? "none"}; dialog open {hud.DialogOpen})");
            yield return Snapshot("staging-04-tutorial");

            // Leaving the tutorial may replace the interface, so hud is read again and keeps the
            // old one only when none is there.
            yield return LeaveTutorial(); hud = bootstrap.Interface ?? hud;
            yield return WaitFor(() => hud.UpdateNoticeVisible, 10f);
            Check(hud.UpdateNoticeText == expected, "after Leave tutorial, the planetary view shows the page's notice (expected " + expected + "; shown " + hud.UpdateNoticeText + "; hold " + (hud.UpdateNoticeHold ?? "none") + ")");
            yield return Snapshot("staging-05-planet");
            var dismiss = InterfaceElement(e => e is Button && e.name == "update-notice-dismiss"); Check(dismiss != null, "the notice has Not now");
            if (dismiss != null) yield return ClickInterface(dismiss);
            yield return Frames(HudJobsStopAsksAbove);
            // Not now must clear the notice from both UpdateCheck and ServerVersionNotice, not
            // just hide it.
            Check(!hud.UpdateNoticeVisible && UpdateCheck.Pending == null && ServerVersionNotice.Pending == null, "Not now closes it, and the connected check's notice does not follow (" + hud.UpdateNoticeText + ")");
            // Restores the kit record and marks the notice shown, so no notice stays due for
            // anything that runs after these steps.
            BuildInfo.OverrideKitForTest(null, null, null, null); UpdateCheck.ResetForTest(); UpdateCheck.MarkShown(); ServerVersionNotice.ResetForTest(); DesktopUpdate.ResetForTest();
        }

        private void StallBegin(string step)
        {
            stallSteps ??= StallSteps();
            // Steps missing from -selfTestStall are ignored, so calls can stay in place when no
            // stall is asked for.
            if (!stallSteps.TryGetValue(step, out var ms)) return;
            // A step counts as begun even if it is already stalling, and StallChecks reads only
            // this set.
            stallBegun.Add(step);
            // stalling is a set, so a second begin of a running step neither logs nor starts
            // another coroutine.
            if (!stalling.Add(step)) return;
            Debug.Log($"SelfTest: each frame of the step {step} sleeps {ms} ms more (-selfTestStall).");
            // One Stall coroutine serves all stalling steps together.
            if (!stallRunning) StartCoroutine(Stall());
        }

        private void StallEnd(string step)
        {
            // The Stall loop ends on its own once the last step leaves stalling.
            stalling.Remove(step);
        }

        private void StallOnce(string step)
        {
            stallSteps ??= StallSteps();
            if (!stallSteps.TryGetValue(step, out var ms)) return;
            // Sleeps once, here on the calling thread; the message is logged only the first time
            // the step is met.
            if (stallBegun.Add(step)) Debug.Log($"SelfTest: the step {step} sleeps {ms} ms where it is marked (-selfTestStall).");
            Thread.Sleep(ms);
        }

        private IEnumerator Stall()
        {
            stallRunning = true;
            while (stalling.Count > 0 && !finished)
            {
                var ms = 0;
                // Steps running together do not add up: steps of 50 ms and 200 ms make each frame
                // sleep 200 ms, not 250.
                foreach (var step in stalling) ms = Mathf.Max(ms, stallSteps[step]);
                Thread.Sleep(ms);
                yield return null;
            }
            // Cleared on exit so the next StallBegin starts a fresh coroutine.
            stallRunning = false;
        }

        private void StallRead()
        {
            // Parsing early makes a malformed -selfTestStall fail its check at this point instead
            // of at the first step.
            stallSteps ??= StallSteps();
        }

        private void StallChecks()
        {
            // A named step that never calls StallBegin or StallOnce fails here, which catches a
            // misspelled step.
            foreach (var step in (stallSteps ??= StallSteps()).Keys)
                Check(stallBegun.Contains(step), "-selfTestStall's step " + step + " began (a step that never begins stalls nothing)");
        }

        /// <summary>Each -selfTestStall step with its sleep time. While one runs, every frame sleeps
        /// that long on top of its own work. -selfTestStall takes STEP:MS[,STEP:MS] with whole
        /// milliseconds above 0.</summary>
        private Dictionary<string, int> StallSteps()
        {
            var steps = new Dictionary<string, int>();
            // Without the argument no step stalls, and no check fails.
            if (!LaunchArguments.Has("-selfTestStall")) return steps;
            var spec = LaunchArguments.Value("-selfTestStall") ?? "";
            foreach (var entry in spec.Split(','))
            {
                var parts = entry.Split(':');
                // "plant:200,save:50" gives two entries, and a name seen twice keeps its later
                // time. "plant", ":20", "plant:0", "plant:-5" and "plant:2.5" each fail the check,
                // because NumberStyles.None allows digits only. An empty value also fails, since
                // splitting it gives one empty entry.
                if (parts.Length == 2 && parts[0].Length > 0 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var ms) && ms > 0) steps[parts[0]] = ms;
                else Check(false, "-selfTestStall takes STEP:MS[,STEP:MS] with whole milliseconds above 0, not \"" + spec + "\"");
            }
            return steps;
        }

        /// <summary>The world of a site as the authority answers it, or a warning when no answer
        /// comes within 30 s.</summary>
        private IEnumerator StartOverSnapshot(string site, Action<JObject> got)
        {
            // Asks the authority for the site's world through a client built for this snapshot
            // alone.
            var client = new AuthorityClient(bootstrap.AuthorityConfigFor(site), null);
            // A fresh client has no session until it asks for one.
            var request = System.Threading.Tasks.TaskExtensions.Unwrap(client.EnsureSessionAsync(System.Threading.CancellationToken.None)
                .ContinueWith(_ => client.GetSnapshotAsync(System.Threading.CancellationToken.None)));
            var asked = Time.realtimeSinceStartup;
            // Polls the task once per frame until it completes or LevelColourPlantElevation
            // seconds pass.
            while (!request.IsCompleted && Time.realtimeSinceStartup - asked < LevelColourPlantElevation)
                yield return null;
            // got runs only on success, so a fault or a timeout leaves the caller's variable null,
            // and callers check for that.
            if (request.IsCompletedSuccessfully) got(request.Result);
            else Debug.LogWarning("SelfTest: no snapshot of " + site + ": " + (request.Exception?.GetBaseException().Message ?? "no answer in 30 s"));
        }

        /// <summary>What a snapshot says about a world, in one log line: its generation, its edit
        /// revision, and whether the start map is open on it. An absent reply says so.</summary>
        private static string StartOverWorldLine(JObject reply) => reply != null
            ? "generation " + reply["generation"] + ", edit revision " + reply["editRevision"] + ", startMapOpen " + (reply["startMapOpen"]?.ToString() ?? "absent")
            : "no reply";

        /// <summary>A world that stalled while loading. The stuck dialog shows Reset…, apart from its
        /// other buttons, and its words whole above them. Reset… starts the world over on the server
        /// under a new generation with its start map open, and nothing enters the site.</summary>
        private IEnumerator FailedLoadStartOverSteps()
        {
            var director = bootstrap.Director;
            var site = LaunchArguments.Value("-testStallSite");
            Check(site == StartOverStuckSite, "the run has -testStallSite " + StartOverStuckSite + " (" + (site ?? "none") + ")");
            Check(director.Current == GameDirector.Mode.Globe && !director.Traveling, $"the failed load begins on the planetary view ({director.Current})");
            // Any failed precondition ends the steps once its check has been recorded.
            if (site != StartOverStuckSite || director.Current != GameDirector.Mode.Globe || director.Traveling) yield break;
            // The site id stands in for the name when the globe data has no project for it.
            var name = director.Globe.Data.ProjectById(StartOverStuckSite)?.name ?? StartOverStuckSite;
            JObject before = null;
            // This snapshot gives the generation that the reset must exceed.
            yield return StartOverSnapshot(StartOverStuckSite, snapshot => before = snapshot);
            Check(before != null, "the server has " + name + "'s world (" + StartOverWorldLine(before) + ")");
            if (before == null) yield break;
            yield return ChooseProject(name);
            yield return WaitFor(() => director.ProblemShown != null && director.Current == GameDirector.Mode.Globe && bootstrap.Interface?.ProblemTitle != null, 110f);
            Check(director.ProblemKind == SiteProblem.NeverLoaded && bootstrap.Interface?.ProblemTitle != null, $"the stalled load of {name} shows the stuck dialog ({director.ProblemShown ?? "no dialog"}, {director.ProblemKind}, {director.Current})");
            // Waits 20 frames so the positions read below come from a laid-out dialog.
            yield return Frames(20);
            var box = bootstrap.Interface?.InterfaceRoot.panel.visualTree;
            Button start = null;
            { start = box?.Query<Button>(null, "problem-start-over").First(); }
            Check(start != null && start.text == "Reset…" && start.worldBound.width > 0f && InterfaceClick.PointOn(start) != null, "the dialog has Reset…, shown and clickable (" + (start != null ? $"\"{start.text}\", {start.worldBound}{(InterfaceClick.PointOn(start) == null ? ", " + InterfaceClick.WhyNot(start) : "")}" : "none") + ")");
            List<Button> rest = null;
            // Position checks run only when the other buttons sit in a row beside a found Reset….
            if ((rest = box?.Query(null, "problem-actions-rest").First()?.Query<Button>(null, "dialog-button").ToList()) is { Count: > 0 } && start != null && rest[0].parent.resolvedStyle.flexDirection == FlexDirection.Row)
            {
                var top = rest[0].worldBound.yMin;
                var level = rest.All(b => Mathf.Abs(b.worldBound.yMin - top) < 1f);
                var abreast = Mathf.Abs(start.worldBound.yMin - top) < 1f;
                var gap = rest.Min(b => b.worldBound.xMin) - start.worldBound.xMax;
                var left = start.worldBound.xMin - start.parent.worldBound.xMin;
                var apart = abreast ? gap >= 24f : start.worldBound.yMax <= top;
                // The other buttons must share a top edge within 1 px, and Reset… must sit within
                // 1 px of its parent's left. If Reset… shares their line, at least 24 px must
                // separate it from the leftmost of them: a right edge at 180 px against 210 px
                // gives 30 and passes, against 200 px gives 20 and fails. Otherwise Reset… must
                // end above their top.
                Check(level && left < 1f && apart, "Reset… stands apart at the left of the buttons, and the others share one line (" + $"{(abreast ? "gap " + $"{gap:0}" + " px" : "on the line above them")}, {left:0} px from the left, {Screen.width} x {Screen.height}; " + string.Join(", ", rest.Prepend(start).Select(b => $"{b.text} {b.worldBound}")) + ")");
            }
            else Check(start == null || (rest != null && rest.Count > 0), "the problem dialog's other buttons are in their own group");
            var scroll = box?.Query<ScrollView>(null, "problem-scroll").First();
            if (scroll != null)
            {
                var view = scroll.contentViewport.worldBound;
                List<string> cut = null;
                // A title or text label is cut when it reaches more than 1 px past the viewport's
                // top or bottom.
                cut = scroll.Query<Label>()
                    .Where(l => l.ClassListContains("dialog-title") || l.ClassListContains("dialog-text")).ToList()
                    .Where(l => l.worldBound.yMin < view.yMin - 1f || l.worldBound.yMax > view.yMax + 1f)
                    .Select(l => $"\"{l.text}\" {l.worldBound}").ToList();
                Check(cut.Count == 0, $"the dialog's title and words show whole above its buttons (view {view}{(cut.Count > 0 ? "; cut: " + string.Join("; ", cut) : "")})");
                Debug.Log($"SelfTest: the problem dialog's words are {scroll.contentContainer.layout.height:0} px in a {view.height:0} px view ({Screen.width} x {Screen.height}).");
                var title = scroll.Query<Label>(null, "dialog-title").First();
                var bar = scroll.verticalScroller;
                // The title is checked against the scroll bar only while the bar is shown with
                // some width, and it must end 8 px before the bar.
                if (title != null && bar.resolvedStyle.display != DisplayStyle.None && bar.worldBound.width > 0f)
                    Check(title.worldBound.xMax <= bar.worldBound.xMin - 8f, $"the dialog's title keeps clear of its scroll bar (title to {title.worldBound.xMax:0} px, bar from {bar.worldBound.xMin:0} px)");
                // Takes the highest button top, since y grows downward; with no buttons it is
                // float.MaxValue and the next check passes.
                var lowest = new[] { start }.Concat(rest ?? Enumerable.Empty<Button>())
                    .Where(b => b != null).Select(b => b.worldBound.yMin).DefaultIfEmpty(float.MaxValue).Min();
                // The viewport must end at least 8 px above the highest button.
                Check(view.yMax <= lowest - 8f, $"the dialog's words end above its buttons (words to {view.yMax:0} px, buttons from {lowest:0} px)");
            }
            else Check(false, "the dialog's words are in its scroll view");
            // The window image is saved only outside batch mode.
            if (!Application.isBatchMode) yield return SaveWindow("start-over-failed-load");
            if (start == null) yield break;
            yield return ClickInterface(start); yield return Frames(HudJobsStopAsksAbove);
            Check(bootstrap.Interface?.ProblemTitle == null, "Reset… closes the stuck dialog");
            var done = false;
            // ConfirmStartOver reports whether the reset finished, and without that there is no
            // result to compare.
            yield return ConfirmStartOver(name, finished => done = finished);
            if (!done) yield break;
            var result = director.LastStartOver;
            // A missing generation counts as 0, so any positive new generation passes.
            var generation = (long?)before["generation"] ?? 0;
            Check(result.Site == StartOverStuckSite && result.Generation > generation, $"{name}'s world started over ({result.Site}, generation {generation} to {result.Generation})");
            JObject after = null;
            yield return StartOverSnapshot(StartOverStuckSite, snapshot => after = snapshot);
            // A matching generation and edit revision, with startMapOpen true, show that no edit
            // has reached the new world since the reset.
            Check(
                after != null && (long?)after["generation"] == result.Generation && (long?)after["editRevision"] == result.EditRevision && (bool?)after["startMapOpen"] == true,
                $"the server's world of {name} is the new one, with no edit since ({StartOverWorldLine(after)}; start over: generation {result.Generation}, edit revision {result.EditRevision})"
            );
            Check(director.Current == GameDirector.Mode.Globe && !director.Traveling, $"nothing entered {name} ({director.Current}, travel {director.Traveling})");
        }

        private string PlantOneTreeForStartOver(out string species)
        {
            var controller = bootstrap.Controller;
            var plantable = EmptyPlantableCells(1, LevelColourPlantElevation);
            var cell = plantable.FirstOrDefault();
            // A species missing from the catalog counts as ground cover through "?? true" and is
            // skipped, so only known trees are chosen.
            var tree = ViewModelNow().Pouch.FirstOrDefault(pouchSlot => pouchSlot.Species != null && !(controller.Catalog.Get(pouchSlot.Species)?.isGroundCover ?? true));
            species = tree?.Species;
            // Returns null when there is no cell or no tree; species may still hold the tree's
            // name.
            if (cell == null || tree == null) return null;
            // One seed of the species is granted first, so the plant action has a seed to use.
            controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = tree.Species, ["amount"] = 1 });
            controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = tree.Species, ["placement"] = "centered" }, null, false);
            Debug.Log("SelfTest: planted one " + tree.Species + " in " + cell.index + ".");
            return cell.index;
        }

        private void SeedBankNoOverlap(string when)
        {
            var root = bootstrap.Interface.InterfaceRoot;
            /*The first open of the question box, the Seed Bank's page and the inventory dialog is checked, else the whole interface. */
            var anchor = new[] { root.Q("seed-bank-discard-question"), root.Q("seed-bank-manage"), root.Q(null, "inventory-dialog") }
                .FirstOrDefault(box => box != null && InterfaceOverflow.IsVisible(box)) ?? root;
            // Keeps the overlaps InterfaceOverlap.Find reports under the anchor, minus any where
            // InSeedBank holds for either element; the message names the first four.
            var overlaps = InterfaceOverlap.Find(anchor).Where(overlap => !UiFonts.InSeedBank(overlap.A.Element) && !UiFonts.InSeedBank(overlap.B.Element)).ToList();
            Check(overlaps.Count == 0, $"{when}: nothing in the Seed Bank overlaps ({string.Join(" | ", overlaps.Take(4))})");
        }

        /// <summary>
        /// A null message is never counted; otherwise any listed fragment found in the message
        /// counts.
        /// </summary>
        public static bool IsStrippedClassError(string message) => message != null && Array.Exists(StrippedClassErrors, message.Contains);

        /// <summary>
        /// Runs before the first scene loads, so errors logged during startup are caught as well.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void WatchStrippedClasses()
        {
            if (!Requested) return;
            // The threaded callback can arrive from any thread. Matching lines wait in
            // strippedClassLines for CheckStrippedClasses.
            Application.logMessageReceivedThreaded += (message, _, _) => { if (IsStrippedClassError(message)) strippedClassLines.Enqueue(message); };
            Debug.Log("SelfTest: the log is watched for engine classes that the build stripped.");
        }

        /// <summary>
        /// Reports the number of matching lines and up to four distinct ones.
        /// </summary>
        private void CheckStrippedClasses() => Check(strippedClassLines.IsEmpty, $"the build has every engine class the game used ({strippedClassLines.Count} errors for a missing class: " + string.Join(" | ", strippedClassLines.Distinct().Take(4)) + ")");

        private IEnumerator StumpPlantTest()
        {
            yield return StumpPlantSteps();
            // Animals are unfrozen once the steps end.
            yield return SetAnimalsFrozen(false, "stump plant");
        }

        /// <summary>
        /// Razes a grown kiawe to a stump, hangs orchids on the stump's rim, plants a koaia on the stump and
        /// grows it stage by stage, checking that the rim orchids stay drawn and are pushed out, never in.
        /// </summary>
        private IEnumerator StumpPlantSteps()
        {
            var until = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null) && Time.realtimeSinceStartup < until) yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null, "stump plant: the site loaded");
            if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
            var s = new StumpScope
            {
                test = this, controller = bootstrap.Controller, camera = Camera.main, cam = bootstrap.CameraController,
                site = bootstrap.Site, view = bootstrap.View, foreseen = new Dictionary<long, float?>(), rim = new List<long>(),
                before = new Dictionary<long, Vector3>(), last = new Dictionary<long, Vector3>()
            };
            var controller = s.controller;
            mouse = InputSystem.AddDevice<Mouse>();
            keyboard = InputSystem.AddDevice<Keyboard>();
            mouse.MakeCurrent();
            keyboard.MakeCurrent();
            yield return SetAnimalsFrozen(true, "stump plant");
            s.cell = OpenArea();
            Check(s.cell != null, "stump plant: found an open area");
            if (s.cell == null) yield break;
            foreach (var name in new[] { "kiawe", "koaia" })
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = name, ["amount"] = 4 });
            yield return s.Settle();
            // The kiawe: planted, grown to stage 4, then razed to leave its stump.
            s.kiaweBefore = SiteRules.Residents(s.HexOf(s.cell)).Where(p => (string)p["species"] == "kiawe").Select(p => (string)p["id"]).ToHashSet();
            controller.Submit(new JObject { ["type"] = "plant", ["cell"] = s.cell.index, ["species"] = "kiawe", ["placement"] = "random" });
            yield return s.Settle();
            for (var pass = 2; pass <= 4; pass++)
            {
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = s.cell.index });
                yield return s.Settle();
                yield return WaitFor(() => (int?)s.NewResident("kiawe")?["growth"] >= pass, 10f);
            }
            var kiawe = s.NewResident("kiawe");
            Check(kiawe != null, "stump plant: the kiawe stands");
            if (kiawe == null) yield break;
            controller.Submit(new JObject { ["type"] = "raze", ["cell"] = s.cell.index, ["plantId"] = (string)kiawe["id"] });
            yield return WaitFor(s.HasFreeTrunk, 15f);
            var stump = s.FreeTrunks().FirstOrDefault();
            s.trunk = (string)stump?["id"];
            Check(s.trunk != null, "stump plant: the raze left a free trunk");
            if (s.trunk == null) yield break;
            yield return WaitFor(s.SeatFound, LevelColourPlantElevation);
            Check(Torlavex.Live.StumpSeats.Find(s.trunk, out s.seat), "stump plant: the stump is drawn, with a seat");
            if (s.seat == null) yield break;
            s.cutCm = (int)Torlavex.Live.Stumps.CutCm(stump, s.site);
            // Three orchids on the rim, a tenth below the cut.
            s.firstUp = s.cutCm * 90 / 100;
            foreach (var yaw in new[] { 0, 120, 240 })
                controller.Submit(new JObject { ["type"] = "decor.place", ["cell"] = s.cell.index, ["item"] = "cattleya", ["palette"] = 0, ["stump"] = s.trunk, ["yaw"] = yaw, ["up"] = s.firstUp });
            yield return s.Settle();
            yield return s.FrameFrom(s.seat.Top, 3f, 0f);
            s.rim = s.RimItems().Select(i => (long)i["n"]).ToList();
            Check(s.rim.Count == 3, $"stump plant: three orchids ride the stump's rim ({s.rim.Count})");
            if (s.rim.Count == 0) yield break;
            foreach (var n in s.rim) s.before[n] = s.last[n] = s.RimRootPosition(n);
            yield return s.LitShot("stump-plant-1-rim");
            // The koaia on the stump; the rim orchids must stay where they were.
            yield return PlantOnStump(s.cell, s.trunk, "koaia");
            yield return WaitFor(s.KoaiaPlaced, 15f);
            s.koaId = (string)s.Koaia()?["id"];
            Check(s.koaId != null, "stump plant: a koaia stands on the stump");
            if (s.koaId == null) yield break;
            yield return s.CheckRimStayed("planted", 0.02f);
            // Each stage: grow, let the pose catch up, then the orchids may only move out.
            for (var pass = 2; pass <= 4; pass++)
            {
                var grown = new SettledGrowthScope { next = pass, stumpScope = s };
                controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = s.cell.index });
                yield return WaitFor(grown.KoaGrownAndSettled, 10f);
                Check(grown.KoaGrownAndSettled(), $"stump plant: the koaia grew to stage {pass} ({(int?)s.Koa()?["growth"]})");
                yield return s.WaitForPose();
                yield return s.CheckRimStayed($"stage {pass}", 0f);
            }
            foreach (var n in s.rim) Debug.Log("SelfTest: stump plant: " + s.FromSpotLine(n));
            yield return s.LitShot("stump-plant-2-grown");
        }

        private IEnumerator StumpTreeOrchidTest()
        {
            yield return StumpTreeOrchidSteps();
            yield return SetAnimalsFrozen(false, "stump tree orchid");
        }

        /// <summary>Where the plant's draw puts a stage's feet: below 0.35 of the stage's height,
        /// at most 0.7, the feet drop by up to the reach, the more the lower they are.</summary>
        private static float DrawnFootY(float y, float stageHeight, float reach)
        {
            // The bend zone is 0.35 of the stage height, at most 0.7: a stage 1 high bends below
            // 0.35, and one 3 high below 0.7.
            var horizontal = Mathf.Min(0.7f, 0.35f * stageHeight);
            // With stage height 1, reach 0.2 and y 0.1, layAmount is 1 − 0.1/0.35 ≈ 0.714, so the
            // foot drops about 0.143 to about −0.043. A y at or above the zone does not drop, and
            // a negative y drops by the full reach.
            var layAmount = Mathf.Clamp01(1f - Mathf.Max(y, 0f) / horizontal);
            return y - reach * layAmount;
        }
    }
}
