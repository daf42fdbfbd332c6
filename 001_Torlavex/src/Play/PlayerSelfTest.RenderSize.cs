/*
 * Runs player-facing self-test scenarios as coroutines: each waits for the site and interface from
 * bootstrap, drives them through interface clicks, presses and synthetic mouse and keyboard
 * devices, and records each outcome with Check. The mouse and keyboard fields are shared between
 * tests, which create the devices when they are missing. Tests that change a player's setting
 * (raze filter, raze confirmation, render size) read it first and set it back at the end; the raze
 * test does this through GuardedFinally so the restore also runs when the body stops early. The
 * reopen test spans two launches linked by a JSON plan file in the device data folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using UE = UnityEngine;

namespace Torlavex.Play
{
    // Local player test: bootstrap the site, drive it with synthetic mouse/keyboard
    // through the same SiteController path the GUI uses, and assert the effects:
    // selection by click and marquee, keyboard zoom/pan/stop, Tend Y, Sow E, the
    // target menu, and that gesture overwrites never reach the server.
    // It is the only part of the game that drives input synthetically; everything
    // it checks otherwise goes through the interface as a player would.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // The fence posts a world lists, as a set.
        static HashSet<string> Posts(JObject world)
        {
            // A null world or a missing or non-array "fencePosts" gives an empty set; each entry
            // is cast to string, and repeated posts collapse into one.
            var posts = (world?["fencePosts"] as JArray)?.Select(p => (string)p) ?? Enumerable.Empty<string>();
            return new HashSet<string>(posts);
        }

        string PouchLabel(int index)
        {
            // Returns null when there is no card at the index or the card has no "seed-quantity"
            // label, so callers must allow for a null label.
            var card = bootstrap.Interface.PouchCardForTest(index);
            return card?.Q<Label>(null, "seed-quantity")?.text;
        }

        // The label of the carried-in-total stat, the all-seeds-count element the
        // seed bank and the pouch deposit answer to; in the touch layout the test
        // reads the total from the view model instead.
        string AllSeedsLabel()
        {
            // The desktop layout reads the label's text from the interface tree; the touch layout
            // formats TotalCarried with SiteRules.CompactCount, so both paths return a display
            // string.
            if (!bootstrap.Controller.TouchLayout)
                return bootstrap.Interface.InterfaceRoot.Q<Label>(null, "all-seeds-count")?.text;
            return SiteRules.CompactCount(ViewModelNow().TotalCarried);
        }

        IEnumerator OpenSeedBankStorage(string why)
        {
            // The ten frames let the Seed Bank build before its station buttons are searched.
            bootstrap.Interface.OpenSeedBankForTest();
            yield return Frames(10);
            // The tab is the station button whose label text starts with "Storage"; why goes into
            // the check message so callers' failures can be told apart, and a missing tab is only
            // recorded, not clicked.
            var tab = InterfaceElement(e => e is Button && e.ClassListContains("sb-station")
                && e.Q<Label>(null, "sb-station-label")?.text?.StartsWith("Storage") == true);
            Check(tab != null, "the Seed Bank has its Storage tab (" + why + ")");
            if (tab != null) yield return ClickInterface(tab);
            yield return Frames(6);
        }

        /// <summary>The Seed Bank's Processing station: Process all sends the filled rows to the
        /// bench, and the bank's processing list takes them.</summary>
        IEnumerator ProcessAllTest()
        {
            var hud = bootstrap.Interface;
            hud.OpenSeedBankForTest();
            yield return Frames(10);
            var tab = InterfaceElement(e => e is Button && e.ClassListContains("sb-station")
                && e.Q<Label>(null, "sb-station-label")?.text?.StartsWith("Processing") == true);
            Check(tab != null, "the Seed Bank has its Processing tab");
            if (tab != null) yield return ClickInterface(tab);
            yield return Frames(6);
            var button = InterfaceElement(e => e.name == "seed-bank-process-all");
            Check(button != null && button.enabledInHierarchy, "Process all is shown and enabled (fresh seeds on the bench)");
            if (button == null || !button.enabledInHierarchy) yield break;
            int before = (bootstrap.Controller.SeedBank?["processing"] as JArray)?.Count ?? 0;
            yield return ClickInterface(button);
            yield return WaitFor(() => ((bootstrap.Controller.SeedBank?["processing"] as JArray)?.Count ?? 0) > before, 10f);
            int after = (bootstrap.Controller.SeedBank?["processing"] as JArray)?.Count ?? 0;
            Check(after > before, $"Process all starts processing jobs ({before} → {after})");
            yield return Frames(4);
            Check(button.Q<Label>(null, "sb-process-label")?.text == "Processing…",
                $"the button reads Processing… ({button.Q<Label>(null, "sb-process-label")?.text})");
        }

        // The latest shown drawing of the mobile gazebo on this site: where its
        // walk is and the direction it faces, and its floor and roof.
        (Vector2 at, Vector2 facing, DecorWalk.Parts walk)? PlacedGazebo()
        {
            var decor = bootstrap.View.Decor;
            // Takes the first gazebo item that is currently drawn and has both a floor and a roof;
            // items without a drawing or with an incomplete walk are skipped, and null means none
            // qualified.
            foreach (var (id, version) in decor.ItemsOf(WalkInGazeboId))
            {
                var shown = decor.DrawnAt(id, version);
                if (shown == null) continue;
                var walk = decor.WalkOf(id, version);
                if (walk == null || walk.Floor == null || walk.Roof == null) continue;
                // The drawn Unity position is converted to site coordinates so the result can be
                // compared with site data.
                var (x, y) = SiteFrame.FromUnity(shown.Value.Item1);
                // The heading in degrees (0 when none is drawn) becomes radians, and the facing is
                // (sin h, -cos h): heading 0 gives (0, -1), heading 90 gives (1, 0).
                var heading = (decor.DrawnHeading(id, version) ?? 0) * Mathf.Deg2Rad;
                return (new Vector2(x, y), new Vector2(Mathf.Sin(heading), -Mathf.Cos(heading)), walk);
            }
            return null;
        }

        IEnumerator AwaitPlacedGazebo()
        {
            // Polls every frame for up to 10 s of unscaled time; it reports nothing itself, so
            // callers must check PlacedGazebo again afterwards.
            var waited = 0f;
            while (PlacedGazebo() == null && waited < 10f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }
        }

        // The player's "remove selection" dropdown in the views: every kind the
        // selection has, each raze only those, confirmation raised and not.
        IEnumerator RazeKindsTest()
        {
            var controller = bootstrap.Controller;
            var view = bootstrap.View;
            var site = bootstrap.Site;
            // Devices are created only when no earlier test made them, and are made current so
            // queued input reaches them.
            if (mouse == null)
            {
                mouse = InputSystem.AddDevice<Mouse>();
                mouse.MakeCurrent();
            }
            if (keyboard == null)
            {
                keyboard = InputSystem.AddDevice<Keyboard>();
                keyboard.MakeCurrent();
            }
            // Waits up to 30 s for a world snapshot and a connected session; without a world the
            // test stops after recording the failure.
            yield return WaitFor(() => view?.World != null && controller.Session?.Connected == true, 30f);
            Check(view?.World != null, "world snapshot received");
            if (view?.World == null) yield break;

            // The player's own setting goes back at the end, and their confirmation
            // too: this test razes plants wherever they are and must not do it for
            // the player, nor move their account's raze filter.
            var filterBefore = controller.AccountRazeFilter;
            // Both account settings are captured before anything changes, so the cleanup below can
            // put them back.
            var skipBefore = controller.AccountRazeSkipsConfirmation;
            // Confirmation is turned on for the cases, and the next wait confirms the controller
            // reflects it before any case runs.
            if (skipBefore)
                controller.SetRazeSkipsConfirmation(false);

            yield return WaitFor(() => !controller.RazeSkipsConfirmation, 5f);
            Check(!controller.RazeSkipsConfirmation, "raze kinds: Skip confirmation is off for the cases");

            // Creating the enumerator runs nothing yet; the cases run only as GuardedFinally steps
            // through them.
            var body = RazeKindsCases();
            yield return GuardedFinally(body, () =>
            {
                controller.SetRazeFilter(filterBefore);
                if (skipBefore) controller.SetRazeSkipsConfirmation(true);
            });
            // After the restore, waits up to 10 s for the session's pending queue to empty before
            // the test returns.
            yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
        }

        // The raze kinds cases: the closure RazeKindsRun holds their state, listens to the
        // raze items and outline flashes while they run, and lets go after.
        IEnumerator RazeKindsCases()
        {
            var run = new RazeKindsRun
            {
                checks = this, controller = bootstrap.Controller, site = bootstrap.Site, view = bootstrap.View,
                sounds = new List<(string, int, string, List<string>)>(), silent = new List<string>(),
                taken = new HashSet<string>(), plan = new List<(SiteData.Cell, string, int)>(),
            };
            run.controller.OutlineFlash += run.CountFlash;
            run.controller.Jobs.ItemCompleted += run.RecordRazeItem;
            try
            {
                yield return run.Cases();
            }
            finally
            {
                run.StopListening();
            }
        }

        // A body that yields and so cannot sit in a catch around the yields, with
        // its cleanup run whether the run stops at a check or ends.
        static IEnumerator GuardedFinally(IEnumerator body, Action after)
        {
            // The body is stepped by hand and each Current is passed on, so nested coroutines it
            // yields still run under the caller's runner.
            try
            {
                while (body.MoveNext()) yield return body.Current;
            }
            finally
            {
                // Runs when the body runs out, when its MoveNext throws, or when this iterator is
                // disposed before the end.
                after();
            }
        }

        static IEnumerator Seq(params IEnumerator[] steps)
        {
            // Yields each step in turn; under a coroutine runner each yielded enumerator completes
            // before the next begins.
            foreach (var step in steps) yield return step;
        }

        // The player's render size choice: the setting's buttons in the settings
        // dialog and its checks. One account's choice is worthless evidence for
        // another's device, so this runs on its own and points at the device.
        IEnumerator RenderSizeTest()
        {
            // Fresh devices are added here regardless of existing ones, since this test runs on
            // its own.
            mouse = InputSystem.AddDevice<Mouse>();
            mouse.MakeCurrent();
            keyboard = InputSystem.AddDevice<Keyboard>();
            // Batch mode has no real window to measure, so the test fails and finishes at once.
            if (Application.isBatchMode)
            {
                Check(false, "the render size test needs a real window (gb.sh self-test with WINDOWED=1)");
                Finish();
                yield break;
            }
            // Waits for both the world and the interface until OfflineStartSeconds have passed.
            var deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
            while ((bootstrap.View?.World == null || bootstrap.Interface == null)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            Check(bootstrap.Interface != null && bootstrap.View?.World != null,
                "the site and its interface loaded");
            // Only a missing interface ends the test; a missing world is recorded but the
            // measurements still run.
            if (bootstrap.Interface == null)
            {
                Finish();
                yield break;
            }
            Check(FixedCanvas.Active, "the fixed canvas is on (-canvas fixed)");

            // The player's fraction is kept so it can be set back after the three sizes.
            var playerChoice = RenderSizeSetting.Fraction;
            var hud = bootstrap.Interface;
            // The build's upkeep jobs at a site, the scene settling, before the
            // readings below.
            yield return Frames(60);
            // The usual render size and interface size are read once, before any change, so every
            // size is compared with the same baseline.
            var usual = FixedCanvas.UsualRenderSize;
            var interfaceSize = FixedCanvas.InterfaceSize;
            var results = new List<string>();
            // Sizes run in the order 75, 50, 100; a missing button breaks the loop, which leaves
            // fewer than three results and fails the check after the loop.
            foreach (var percent in new[] { 75, 50, 100 })
            {
                // Closing dialogs first makes each round open Settings from the top bar afresh.
                hud.CloseDialogsForTest();
                yield return Frames(3);
                var settings = InterfaceElement(e => e is Button && e.ClassListContains("settings-button"));
                Check(settings != null, "the Settings button is in the top bar");
                if (settings == null) break;
                yield return ClickInterface(settings);
                yield return Frames(4);
                var button = InterfaceElement(e => e is Button && e.name == "render-size-" + percent);
                Check(button != null, "Settings has the " + percent + " % render size button");
                if (button == null) break;
                // The tooltip reads as a short label, not a sentence: no full stop
                // at the end.
                Check(!string.IsNullOrEmpty(button.tooltip) && !button.tooltip.EndsWith("."),
                    "its tooltip is short (" + button.tooltip + ")");
                // The settings screenshot and overflow check happen only once, in the first round.
                if (percent == 75)
                {
                    // the saved screenshot of the settings with the buttons, and
                    // the check that nothing overflows
                    yield return SaveWindow("render-size-settings");
                    CheckOverflow("Settings with Render size");
                }
                yield return ClickInterface(button);
                yield return Frames(2);
                // Expected size is the usual size scaled and rounded: a usual 1920×1080 gives
                // 1440×810 at 75 % and 960×540 at 50 %.
                var fraction = percent / 100f;
                Check(button.ClassListContains("active"),
                    "the " + percent + " % button shows as chosen");
                Check(Mathf.Approximately(RenderSizeSetting.Fraction, fraction)
                    && Mathf.Approximately(DevicePrefs.GetFloat("renderSize.fraction", -1f), fraction),
                    "the choice is " + percent + " % and saved on this device");
                var renderSize = new Vector2Int(
                    Mathf.RoundToInt(usual.x * fraction), Mathf.RoundToInt(usual.y * fraction));
                Check(FixedCanvas.RenderSize == renderSize,
                    "the world renders at " + renderSize.x + "×" + renderSize.y + " ("
                    + FixedCanvas.RenderSize.x + "×" + FixedCanvas.RenderSize.y + ")");
                var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                var renderScale = pipeline != null ? pipeline.renderScale : -1f;
                // The pipeline's renderScale must match RenderScaleFor at the current width within
                // 0.002, and -1 when the pipeline is not URP fails it.
                Check(Mathf.Abs(renderScale - FixedCanvas.RenderScaleFor(FixedCanvas.Width)) < 0.002f,
                    "the pipeline's render scale follows (" + renderScale.ToString("0.000") + ")");
                Check(FixedCanvas.InterfaceSize == interfaceSize,
                    "the interface keeps its size (" + FixedCanvas.InterfaceSize.x + "×" + FixedCanvas.InterfaceSize.y + ")");
                // the live renders after letting this size run for a moment, so the
                // scene settles before the timings.
                hud.CloseDialogsForTest();
                yield return Frames(30);
                // Over 120 frames, frame time comes from unscaled delta time in milliseconds,
                // while GPU time is kept only when a timing is available and positive, so gpu may
                // hold fewer samples.
                var gpu = new List<double>();
                var frame = new List<double>();
                var timings = new FrameTiming[1];
                for (var i = 0; i < 120; i++)
                {
                    yield return null;
                    frame.Add(Time.unscaledDeltaTime * 1000d);
                    // Timings are captured each frame before the latest one is read.
                    FrameTimingManager.CaptureFrameTimings();
                    if (FrameTimingManager.GetLatestTimings(1, timings) > 0
                        && timings[0].gpuFrameTime > 0)
                        gpu.Add(timings[0].gpuFrameTime);
                }
                var result = percent + " %: GPU median " + Median(gpu).ToString("0.0")
                    + " ms, frame median " + Median(frame).ToString("0.0") + " ms";
                results.Add(result);
                Debug.Log("SelfTest: render size " + result + ".");
                yield return SaveWindow("render-size-" + percent);
            }
            Check(results.Count == 3, "each size measured (" + string.Join("; ", results) + ")");
            // The saved choice is set back after the loop, whether or not every size was measured.
            RenderSizeSetting.Set(playerChoice);
            yield return Frames(2);
            Check(Mathf.Approximately(RenderSizeSetting.Fraction, playerChoice),
                "the player's size is back (" + (playerChoice * 100).ToString("0") + " %)");
            Check(!hud.SlowNoticeVisible, "no slow notice in a self-test");
            Finish();
        }

        // The reopen test is two launches of this. plant leaves a plant and a
        // plan beside the save, so that the find's launch, at the same site, can
        // open the game the way a reopen does and check that the plant is still
        // on its hex and listed there.
        /// <summary>The plan the plant launch leaves for the find launch, and the name it is kept under once found.</summary>
        const string ReopenPlanFile = "reopen-test-plan.json", ReopenFoundFile = "reopen-test-found.json";

        IEnumerator ReopenTest()
        {
            // The phase comes from -reopenTest; the plan path is the same in both launches, so the
            // find launch reads what the plant launch wrote.
            var phase = LaunchArguments.Value("-reopenTest");
            var plan = Path.Combine(DevicePrefs.DataFolder, ReopenPlanFile);
            Debug.Log("SelfTest: reopen test, phase " + (phase ?? "none") + "; the plan between the launches is " + plan + ".");

            // Phase names are matched exactly; find runs inside WithAnimalsFrozen, and any other
            // value only records a failed check.
            if (string.Equals(phase, "plant", StringComparison.Ordinal))
                yield return ReopenPlant(plan);
            else if (string.Equals(phase, "find", StringComparison.Ordinal))
                yield return WithAnimalsFrozen("reopen find", ReopenFind(plan));
            else
                Check(false, "-reopenTest names its phase, plant or find (not " + (phase ?? "nothing") + ")");
        }

        IEnumerator ReopenFind(string plan)
        {
            var controller = bootstrap.Controller;
            Check(File.Exists(plan), "the launch before left its plan (" + plan + ")");
            if (!File.Exists(plan)) yield break;
            // The plan holds the site, hex, species and plant id written by the plant phase.
            var planted = JObject.Parse(File.ReadAllText(plan));
            var site = (string)planted["site"];
            var hex = (string)planted["hex"];
            var species = (string)planted["species"];
            var id = (string)planted["plant"];
            var name = controller.Catalog.Name(species);
            Check(bootstrap.Site.siteId == site,
                "the game opens the site of the plant again (" + bootstrap.Site.siteId + "; the plant is at " + site + ")");
            if (bootstrap.Site.siteId != site) yield break;
            SiteData.Cell cell;
            // A null hex becomes an empty key, so the lookup finds no cell rather than receiving a
            // null key.
            bootstrap.Site.CellsByIndex.TryGetValue(hex ?? "", out cell);
            Check(cell != null, "the site has the plant's hex " + hex);
            if (cell == null) yield break;
            // Waits for pending changes to drain before reading the confirmed world, which is
            // where the plant is looked for.
            yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
            var residents = SiteRules.Residents(WorldCells.Hex(controller.ConfirmedWorld, hex));
            var plant = residents.FirstOrDefault(p => (string)p["id"] == id);
            Check(plant != null && (string)plant["species"] == species,
                "the " + name + " planted before the quit (id " + id + ") is in hex " + hex
                + " after the reopen (the hex holds "
                + (residents.Count == 0 ? "no plant" : string.Join(", ", residents.Select(p => p["species"] + " " + p["id"]))) + ")");
            if (plant == null) yield break;
            yield return ClickHex(cell, "the plant's hex " + hex);
            yield return Frames(5);
            // Item2 of each shown row is its text; the plant's catalog name must appear in one of
            // them.
            var rows = bootstrap.Interface.PlantRowsShown.Select(r => r.Item2).ToList();
            yield return Snapshot("reopen-2-found");
            Check(rows.Any(r => r.Contains(name)), "a click on hex " + hex + " lists the "
                + name + " in the action box (rows: " + string.Join(" | ", rows) + ")");
            // The plan is copied to the found file (overwriting) and then deleted; any earlier
            // failure returns before this, so the plan is still there.
            File.Copy(plan, Path.Combine(DevicePrefs.DataFolder, ReopenFoundFile), true);
            File.Delete(plan);
        }

        // The report dialog in the view it is open in, inside the safe area: the
        // mobile page's steps, the picture's buttons, and the dialog's picture,
        // note and Send.
        void CheckReportDialogOnScreen(string what)
        {
            var hud = bootstrap.Interface;
            var bounds = hud.InterfaceRoot.worldBound;
            // The safe rectangle is the root's bounds shrunk by the insets: a 1000-wide root with
            // 40 left and right gives x from 40 to 960.
            var insets = InterfaceLayout.SafeInsets(hud.Panel.scale);
            var safe = Rect.MinMaxRect(bounds.xMin + insets.Left, bounds.yMin + insets.Top,
                bounds.xMax - insets.Right, bounds.yMax - insets.Bottom);
            List<VisualElement> shown;
            // Three layouts are checked: the mobile page's first step, its later step, and the
            // desktop dialog.
            if (hud.ReportMobileOpen && hud.ReportStepForTest == 0)
            {
                shown = new[] { "report-picture", "report-zoom-out", "report-zoom-reset",
                    "report-zoom-in", "report-next", "dialog-close" }
                    .Select(name => Find(e => e.name == name)).ToList();
                var gameOnly = Find(e => e.name == "report-game-only");
                // These two buttons are added only when present, while a missing required element
                // stays null and fails the check.
                if (gameOnly != null) shown.Add(gameOnly);
                var withInterface = Find(e => e.name == "report-with-interface");
                if (withInterface != null) shown.Add(withInterface);
            }
            else if (hud.ReportMobileOpen)
                shown = new[] { "report-thumb", "report-note", "report-back", "dialog-close" }
                    .Select(name => Find(e => e.name == name))
                    .Append(Find(e => e is Button && e.ClassListContains("report-send")))
                    .ToList();
            else
                shown = new[] { "report-picture", "report-note" }
                    .Select(name => Find(e => e.name == name))
                    .Append(Find(e => e is Button && e.ClassListContains("report-send")))
                    .ToList();
            // an element inside a ScrollView must also be in its visible part
            Check(shown.All(e => e != null && Inside(e.worldBound, safe)
                && (e.GetFirstAncestorOfType<ScrollView>() is not ScrollView view
                    || Inside(e.worldBound, view.contentViewport.worldBound))),
                what + ": the picture, the note and Send show inside the safe area and their scroll view ("
                + safe + "; " + string.Join(", ", shown.Select(e => e?.worldBound.ToString() ?? "missing")) + ")");
        }

        /// <summary>
        /// The 95th percentile index is floor(count × 0.95) clamped to the last index: 100 frames
        /// use index 95, and 20 frames use 19, the longest.
        /// </summary>
        static string FrameTimes(List<float> ms)
        {
            if (ms.Count == 0) return "no frames";
            var sorted = ms.OrderBy(v => v).ToList();
            return "mean " + ms.Average().ToString("0.0") + " ms, 95th percentile "
                + sorted[(int)Math.Min(sorted.Count - 1, Math.Floor(sorted.Count * 0.95))].ToString("0.0")
                + " ms, longest " + sorted[sorted.Count - 1].ToString("0.0") + " ms, " + ms.Count + " frames";
        }

        // A page reached by its row on the Menu page, as a player reaches it:
        // Menu, the row scrolled into view, and the row pressed.
        IEnumerator FromMenu(string row, string what)
        {
            var hud = bootstrap.Interface;
            // Press receives a null element when the row is not found, because scrolling is
            // skipped only when there is no ScrollView.
            yield return Press(Find(e => e.name == "frame-menu"), "Menu");
            yield return WaitFor(() => hud.PageOpen, 3f);
            Check(hud.PageOpen, "Menu opens the Menu page");
            yield return Frames(4);
            var element = Find(e => e.name == row);
            var view = element?.GetFirstAncestorOfType<ScrollView>();
            if (view != null)
            {
                view.ScrollTo(element);
                yield return Frames(3);
            }
            yield return Press(element, what);
        }

        IEnumerator CommandShift(Key key)
        {
            // Holds Left Meta, Left Shift and key together for two frames, then queues an
            // all-released state; keyboard must already exist.
            InputSystem.QueueStateEvent(keyboard,
                new KeyboardState(Key.LeftMeta, Key.LeftShift, key));
            yield return Frames(2);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return Frames(2);
        }

        // A report window saved beside the other captures, only when the suite
        // asked for captures (-selfTestCaptures).
        IEnumerator SaveReportWindow(string name)
        {
            // Without -selfTestCaptures nothing is saved and the step ends at once.
            if (LaunchArguments.Has("-selfTestCaptures"))
                yield return SaveWindow(name);
        }

        // The request read test: a burst of GETs to the authority's /health on
        // this computer, each read while it is in flight (its progress, and with
        // -requestReadStatus its response code too) for up to 2 ms after it is
        // sent, twenty at a time, each batch given up to 10 s to finish. Nine in
        // ten must have been read while running and answered.
        /// <summary>Requests sent when -requestReadCount names none.</summary>
        const int RequestReadDefaultCount = 200;

        IEnumerator RequestReadTest()
        {
            // A missing, unparsable or non-positive -requestReadCount falls back to
            // RequestReadDefaultCount.
            var count = int.TryParse(LaunchArguments.Value("-requestReadCount"), out var parsed) && parsed > 0
                ? parsed : RequestReadDefaultCount;
            var status = LaunchArguments.Has("-requestReadStatus");
            var baseUrl = bootstrap.AuthorityConfigForChecks().BaseUrl;
            // Only an absolute loopback base URL is accepted; anything else fails the check and
            // stops the test.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var host) || !host.IsLoopback)
            {
                Check(false, "the request reads go to an authority on this computer (" + baseUrl + ")");
                yield break;
            }
            var url = baseUrl.TrimEnd('/') + "/health";
            Debug.Log("SelfTest: request reads, " + count + " GETs of " + url
                + ", reads in flight " + (status ? "with" : "without") + " the status.");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var pending = new List<(UnityWebRequest request, UnityWebRequestAsyncOperation operation)>();
            long reads = 0;
            ulong sink = 0;
            var readWhileRunning = 0;
            var replies = 0;
            var unfinished = 0;
            for (var i = 0; i < count; i++)
            {
                var request = UnityWebRequest.Get(url);
                var operation = request.SendWebRequest();
                var cost = System.Diagnostics.Stopwatch.StartNew();
                var before = reads;
                // Each request is read repeatedly until it finishes or 2 ms have passed; sink
                // takes the values read, and with -requestReadStatus the response code too.
                while (!operation.isDone && cost.Elapsed.TotalMilliseconds < 2)
                {
                    var progress = RequestInFlight.Read(request);
                    sink += progress.Downloaded + progress.Uploaded;
                    if (status) sink += (ulong)request.responseCode;
                    reads++;
                }
                // A request counts as read while running when at least one read happened before it
                // finished.
                if (reads > before) readWhileRunning++;
                pending.Add((request, operation));
                // Requests are awaited in batches of 20, with a final smaller batch at the last
                // index: 45 requests give batches of 20, 20 and 5.
                if (pending.Count >= 20 || i == count - 1)
                {
                    var waited = System.Diagnostics.Stopwatch.StartNew();
                    while (pending.Exists(p => !p.operation.isDone) && waited.Elapsed.TotalSeconds < 10)
                        yield return null;
                    foreach (var (sent, done) in pending)
                    {
                        if (!done.isDone)
                        {
                            // Requests still running after the batch's 10 s are aborted and
                            // counted as unfinished, not as replies.
                            sent.Abort();
                            unfinished++;
                        }
                        else if (sent.result == UnityWebRequest.Result.Success)
                            // Success means the authority answered /health
                            replies++;
                        // Every request is disposed once its batch is settled, whatever its
                        // outcome.
                        sent.Dispose();
                    }
                    pending.Clear();
                }
            }
            Debug.Log("SelfTest: request reads, " + count + " requests in "
                + clock.Elapsed.TotalSeconds.ToString("0.0") + " s, " + reads + " reads in flight ("
                + readWhileRunning + " requests read while running), " + replies + " replies, " + unfinished
                + " unfinished after 10 s (sum " + (sink % 10) + ").");
            // The threshold uses integer division: 25 requests need 25 × 9 / 10 = 22.
            Check(readWhileRunning >= count * 9 / 10,
                "the requests are read while they run (" + readWhileRunning + " of " + count + ")");
            Check(replies >= count * 9 / 10, "the authority answers the requests ("
                + replies + " of " + count + ")");
        }

        /// <summary>The middle reading, or -1 when there is none; sorts the list in place.</summary>
        static double Median(List<double> list)
        {
            list.Sort();
            return list.Count > 0 ? list[list.Count / 2] : -1;
        }

        /// <summary>Whether a box lies wholly inside another.</summary>
        static bool Inside(Rect box, Rect within) =>
            box.xMin >= within.xMin && box.yMin >= within.yMin && box.xMax <= within.xMax && box.yMax <= within.yMax;
    }
}
