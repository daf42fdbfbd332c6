/*
 * Drives the HUD's datafile workflow, a diagnostics readout and two developer pull-out panels.
 * Card clicks select a snapshot file, and a quick second click leads through confirm, size and
 * repair dialogs into a load. Saving waits in DatafileOperation for the session to drain before
 * fetching the world, and holds a busy flag shared with the session while it does. The diagnostics
 * text is built on demand from the world JSON, the site cells and two profiler recorders that it
 * starts lazily and that OnDestroy disposes. The Player and Gameplay panels subscribe to static
 * progression events when built, and OnDestroy removes those subscriptions along with the HUD's
 * other bindings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;
using Application = UnityEngine.Application;
using Toggle = UnityEngine.UIElements.Toggle;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // ---- DATAFILES -----------------------------------------------------

        /// <summary>Click selects a card; a second click within 0.4 s asks to load it,
        /// unless the file has a problem.</summary>
        private void PressDatafileCard(DatafileEntry entry)
        {
            // A double click needs the same path pressed twice within 0.4 s of unscaled time, so a
            // paused or slowed game still counts it in real time; a press at 1.00 s and another at
            // 1.30 s qualify, but 1.00 s and 1.45 s do not.
            bool twoClicks = lastCardPress.Path == entry.Path && Time.unscaledTime - lastCardPress.At < 0.4f;
            // After a double click the record is cleared to default, so a third quick press starts
            // a new pair instead of firing a second load.
            lastCardPress = twoClicks ? default : (entry.Path, Time.unscaledTime);
            selectedDatafile = entry.Path;
            // Every card's "selected" class is recomputed from the path kept in userData, so
            // exactly the pressed card shows as selected; ToList takes a snapshot of the query
            // before the class lists change.
            foreach (Button sibling in datafilesList.Query<Button>(className: "datafile-card").ToList())
            {
                sibling.EnableInClassList("selected", sibling.userData as string == entry.Path);
            }
            // Lets an open datafiles dialog redraw for the new selection; with no dialog or no
            // Refresh callback nothing happens.
            datafilesDialog?.Refresh?.Invoke();
            // Double-click loads, behind the confirm step.
            if (twoClicks && entry.Problem == null && DatafileGates.CanLoad(controller.Capabilities))
            {
                // ConfirmLoad reads the file again from disk, so a file changed since the list was
                // built is judged in its current form.
                ConfirmLoad(entry);
            }
            // Marks the HUD for a redraw on every press, selection-only presses included.
            dirty = true;
        }

        private void ShowDatafilesFolder()
        {
            // The folder is created first, so the OS file browser opens on an existing folder even
            // before any save.
            Directory.CreateDirectory(DatafileLibrary.Folder);
            // The trailing separator makes the Uri treat the path as a directory before it is
            // handed to Application.OpenURL as a file URI.
            Application.OpenURL(new Uri(DatafileLibrary.Folder + Path.DirectorySeparatorChar).AbsoluteUri);
        }

        private async System.Threading.Tasks.Task SaveDatafile(string name)
        {
            WorldSession session = controller.Session;
            // Does nothing with no session, or while a datafile operation is already running, so
            // two saves or a save and a load never overlap.
            if (session == null || datafileBusy) return;
            // A blank or whitespace name is replaced by a default built from the site name and the
            // current time; any other name is trimmed.
            name = string.IsNullOrWhiteSpace(name) ? DatafileLibrary.DefaultName(bootstrap.Site.name, DateTimeOffset.Now) : name.Trim();
            try
            {
                // The world is fetched from the server with a GET on "datafile", and only after
                // the session drains; a drain timeout throws and lands in DatafileFailed.
                JObject datafile = await DatafileOperation(session, () => session.Client.RequestAsync("GET", "datafile", null, session.Stopping, null));
                // The returned path can differ from the typed name, which is why the status line
                // shows both the name and the file name written.
                string path = DatafileLibrary.Write(DatafileLibrary.Folder, datafile, name, bootstrap.Site.ProjectId, bootstrap.Site.name);
                datafileStatus.text = $"Saved “{name}” as {Path.GetFileName(path)}.";
                // Bumps datafilesVersion after the write, as the delete path also does.
                datafilesVersion++;
                // Refills the save field with a fresh default name, so the next save does not
                // reuse the name just written.
                if (datafileName != null) datafileName.value = DatafileLibrary.DefaultName(bootstrap.Site.name, DateTimeOffset.Now);
                dirty = true;
            }
            catch (Exception error)
            {
                DatafileFailed(error);
            }
        }

        private void ConfirmLoad(DatafileEntry entry)
        {
            JObject datafile;
            // A file that cannot be read or parsed ends here with its error on the status line,
            // and no dialog opens.
            try { datafile = DatafileLibrary.Load(entry.Path); }
            catch (Exception error) { DatafileFailed(error); return; }
            // Files over the upload limit the server allows are refused here.
            string refused = DatafileGates.TooLarge(DatafileGates.UploadBytes(datafile), controller.Capabilities);
            // A non-null result is the refusal text: it replaces the status line and the load
            // stops before any dialog appears.
            if (refused != null) { datafileStatus.text = refused; return; }
            VisualElement box = Box(null, "confirm-dialog", "glass", "datafile-load-dialog");
            Dialog dialog = new Dialog { Box = box, Backdrop = "backdrop-help", Parent = "dev" };
            Text(box, $"Load “{entry.Name}”?", "dialog-title", "w7");
            // The summary names the game version recorded under producer.version, or "unknown"
            // when the file has no such field.
            Text(
                box,
                entry.Summary() + $". Saved by game {((string)datafile["producer"]?["version"] ?? "unknown")}." +
                "\nThis restores the current project and its carried seeds. For each species, stored seeds become the larger of the current and saved counts. The counts are never added together. Existing regional processing continues. Imported pending jobs do not restart; the server retains the complete imported file as evidence. The server keeps a backup. Other world scopes remain unchanged.",
                "dialog-text");
            VisualElement actions = Box(box, "dialog-actions");
            // Cancel is set as the dialog's Focus element and simply closes the dialog, leaving
            // the world and the file untouched.
            dialog.Focus = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog), "dialog-button");
            // The dialog closes before the load starts, and the load task is discarded because its
            // own handlers deal with its outcome.
            Btn(actions, "Load", () => { CloseDialog(dialog); _ = LoadDatafile(datafile, entry.Name); }, "dialog-button", "danger", "datafile-confirm-load");
            OpenDialog(dialog, SurfaceScope.App);
        }

        private void ConfirmDelete(DatafileEntry entry)
        {
            VisualElement box = Box(null, "confirm-dialog", "glass", "datafile-delete-dialog");
            Dialog dialog = new Dialog { Box = box, Backdrop = "backdrop-help", Parent = "dev" };
            Text(box, $"Delete “{entry.Name}”?", "dialog-title", "w7");
            Text(box, "This removes the file from the datafiles folder. No world changes. There is no Undo.", "dialog-text");
            VisualElement actions = Box(box, "dialog-actions");
            dialog.Focus = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog), "dialog-button");
            // Closes first, then deletes; on failure the error replaces the status line, and the
            // version bump and redraw run either way.
            Btn(actions, "Delete", () => {
                CloseDialog(dialog);
                // Only the local file is removed; nothing is sent to the server.
                try { File.Delete(entry.Path); datafileStatus.text = $"Deleted “{entry.Name}”."; }
                catch (Exception error) { DatafileFailed(error); }
                datafilesVersion++;
                dirty = true;
            }, "dialog-button", "danger", "datafile-confirm-delete");
            OpenDialog(dialog, SurfaceScope.App);
        }

        /// <summary>Whether the datafiles panel sits in the dialog stack.</summary>
        public bool DatafilesOpen => datafilesDialog != null && dialogs.Contains(datafilesDialog);

        /// <summary>
        /// Null until the status label exists, because of the null-conditional access.
        /// </summary>
        public string DatafileStatus => datafileStatus?.text;
        /// <summary>The save field, for tests to type into.</summary>
        public TextField DatafileNameField => datafileName;
        /// <summary>The name of the card the player selected.</summary>
        public string SelectedDatafileName => SelectedEntry()?.Name;

        /// <summary>Asks before loading a file that needs repairs, listing each repair.</summary>
        private void ConfirmRepair(JObject datafile, string name, DatafileRepairReport report)
        {
            // The "datafile-repair-dialog" class is the marker RepairQuestionOpen looks for on the
            // top dialog, so it must stay on this box.
            VisualElement box = Box(null, "confirm-dialog", "glass", "datafile-repair-dialog");
            Dialog dialog = new Dialog { Box = box, Backdrop = "backdrop-help", Parent = "dev" };
            // A null name gives a generic title.
            Text(box, name != null ? $"“{name}” needs repairs" : "This datafile needs repairs", "dialog-title", "w7");
            Text(box, "Some things in this file do not fit the current game. " + report.Summary + " Load it with repairs?", "dialog-text");
            ScrollView list = new ScrollView(ScrollViewMode.Vertical);
            list.AddToClassList("datafile-repair-list");
            box.Add(list);
            // Each repair line from the report gets its own text row inside a vertical scroll
            // view, so a long report stays within the dialog.
            foreach (string line in report.Lines())
            {
                Text(list.contentContainer, line, "dialog-text", "datafile-repair-line");
            }
            Text(box, "Load with repairs fixes these problems in the loaded world only. The file stays unchanged. Save the world afterwards to keep a repaired copy. The server keeps a backup of the current world.", "dialog-text", "datafile-repair-promise");
            VisualElement actions = Box(box, "dialog-actions");
            // Canceling the repair question still writes a status line, so the player can see the
            // load was dropped on purpose.
            dialog.Focus = Btn(actions, RazeCancelLabel, () => {
                CloseDialog(dialog);
                datafileStatus.text = "Load canceled. The world and the file are unchanged.";
            }, "dialog-button", "datafile-cancel-repair");
            // The third argument true starts the load in repair mode with the same already parsed
            // datafile, so the file is not read again.
            Btn(actions, "Load with repairs", () => { CloseDialog(dialog); _ = LoadDatafile(datafile, name, true); }, "dialog-button", "danger", "datafile-confirm-repair");
            OpenDialog(dialog, SurfaceScope.App);
        }

        /// <summary>Whether the topmost dialog is the repair question.</summary>
        public bool RepairQuestionOpen => dialogs.Count > 0 && dialogs[dialogs.Count - 1].Box.ClassListContains("datafile-repair-dialog");

        /// <summary>Sends a datafile to the server as the world's import. A lossy import that the
        /// server refuses with a repair report asks first; repair sends it again to be repaired.</summary>
        private async System.Threading.Tasks.Task LoadDatafile(JObject datafile, string name, bool repair = false)
        {
            WorldSession session = controller.Session;
            if (session == null || datafileBusy) return;
            try
            {
                JObject reply = await DatafileOperation(session, async () =>
                {
                    JObject snapshot = await session.RefreshAsync();
                    return await session.Client.RequestAsync("POST", "datafile",
                        DatafileRepairReport.ImportPayload(datafile, snapshot, Guid.NewGuid().ToString(), repair), session.Stopping);
                });
                session.Receive(reply);
                string backup = (string)reply?["backupId"] ?? "none";
                datafileStatus.text = !repair ? $"Datafile loaded: “{name}”. Backup: {backup}"
                    : DatafileRepairReport.Parse(reply?["repair"])?.LoadedStatus(backup)
                      ?? $"Datafile loaded with repairs. The file is unchanged; save the world to keep the repaired version. Backup: {backup}";
            }
            catch (AuthorityException refusal) when (!repair && DatafileRepairReport.FromRefusal(refusal.Status, refusal.Reply) is { } report)
            {
                datafileStatus.text = "The datafile needs repairs before it loads.";
                ConfirmRepair(datafile, name, report);
            }
            catch (Exception error)
            {
                DatafileFailed(error);
            }
        }

        private void DatafileFailed(Exception error)
        {
            // The player sees only the exception message; the full exception, stack included, goes
            // to the Unity log as a warning.
            datafileStatus.text = "Datafile operation failed: " + error.Message;
            Debug.LogWarning($"Datafile operation failed: {error}");
        }

        /// <summary>Runs a datafile request once the session has finished synchronizing,
        /// holding the busy flag for its duration.</summary>
        private async System.Threading.Tasks.Task<JObject> DatafileOperation(WorldSession session, Func<System.Threading.Tasks.Task<JObject>> operation)
        {
            // Both the HUD flag and the session flag are set before any await, so SaveDatafile's
            // guard turns away a second request that arrives during the drain.
            datafileBusy = session.DatafileBusy = true;
            try
            {
                // Status messages are written before each await, so the player can see which stage
                // is running.
                datafileStatus.text = "Finishing synchronization before the datafile operation…";
                // The session gets 30 seconds to drain; a false result becomes an exception, which
                // callers route to DatafileFailed.
                if (!await session.DrainAsync(TimeSpan.FromSeconds(30)))
                {
                    throw new InvalidOperationException("Could not synchronize within 30 seconds. The datafile was not loaded.");
                }
                datafileStatus.text = "Connected. Processing datafile…";
                // The operation delegate runs only after the drain succeeds, and its result passes
                // straight back to the caller.
                return await operation();
            }
            finally
            {
                // The finally block clears both flags and asks for a redraw on success, timeout or
                // failure alike, so a failed request never leaves the HUD stuck as busy.
                datafileBusy = session.DatafileBusy = false;
                dirty = true;
            }
        }

        private void OnDestroy()
        {
            // Clears the shared activeHud slot only when it still points to this HUD, so a newer
            // HUD that took the slot keeps it.
            if (activeHud == this) activeHud = null;
            ClearRestartNoticeOnLeave();
            // The glass effect ends with the HUD.
            if (glassOn) GlassProbe.Wanted = false;
            // Removes the static progression subscriptions added in BuildGameplayPanel; without
            // this, those events would keep calling into a destroyed HUD.
            UnbindGameplayPanel();
            ClearLookOverride();
            UnbindSkillSource();
            if (bootstrap != null) bootstrap.VolunteerGreeted -= OnVolunteerGreeted;
            UnregisterSurfaces();
            // Resumes field life and clears WorldCovered, so a HUD destroyed while a dialog
            // covered the world does not leave it paused or covered.
            FieldHooks.PauseLife(false);
            WorldCovered = false;
            UnbindFollowPortrait();
            UnbindRest();
            UnbindDogAdoption();
            // The profiler recorders started lazily in DiagnosticsText are disposed here only if
            // they are still valid.
            if (drawCalls.Valid) drawCalls.Dispose();
            if (triangles.Valid) triangles.Dispose();
            // The HUD owns these switches for the scene's lifetime; leaving it releases them.
            if (uiHidden) SetInterfaceHidden(false);
            if (hiddenForShot.Count > 0) ShowInterfaceAfterShot();
            EndThenNowWithInterface();
            TimelapseListLeft();
        }

        /// <summary>The cursor's line for the diagnostics panel: where on the ground and
        /// what the soil holds there. "none" when there is no cell.</summary>
        public static string CursorHexLine(SiteData.Cell cell, JToken state)
        {
            // With no hovered cell, for example outside site mode, the line reads "none".
            if (cell == null)
            {
                return "cursor hex           none";
            }
            string place = string.Format(
                CultureInfo.InvariantCulture, "x {0:0.0} m, z {1:0.0} m", cell.x, cell.z);
            List<string> parts = new() { place };
            // The richer of stored and site soil wins: site soil 1 with stored 3 gives 3, stored 0
            // gives 1, and no stored value gives the site's 1.
            int soil = SoilValue.Stored(state) is int stored && stored > cell.soil ? stored : cell.soil;
            parts.Add(SoilValue.Name(soil));
            // notes is the same list as parts, so flags are added after the place and soil name.
            List<string> notes = parts;
            if (!cell.plantable)
            {
                notes.Add("not for planting");
            }
            if (cell.excluded)
            {
                notes.Add("road or lot");
            }
            if (cell.pasture != null)
            {
                notes.Add("neighbor pasture");
            }
            // The result joins the cell index and the notes with " · ", e.g. the index, then "x
            // 1.5 m, z 2.0 m", the soil name and "road or lot".
            return "cursor hex           " + cell.index + " · " + string.Join(" · ", notes);
        }

        private string DiagnosticsText()
        {
            // The recorders start on the first diagnostics request and restart only after they
            // have been disposed or have become invalid.
            if (!drawCalls.Valid)
            {
                drawCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
            }
            if (!triangles.Valid)
            {
                triangles = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
            }

            JObject world = controller.World;
            var cellState = WorldCells.Of(world);
            int poor = 0;
            int hexes = 0;
            // Pasture cells are left out, so the hex and poor-soil counts cover only the site's
            // own ground.
            foreach (SiteData.Cell cell in bootstrap.Site.cells)
                if (cell.pasture == null)
                {
                    hexes++;
                    // A cell counts as poor when its site soil is negative and no stored value of
                    // 0 or more exists; a missing stored value compares as false, so such a cell
                    // counts as poor.
                    if (cell.soil < 0 && !(SoilValue.Stored(cellState?[cell.index]) >= 0))
                        poor++;
                }
            // Counts distinct canopy names over all cells, treating a null canopy list as empty.
            int canopies = bootstrap.Site.cells.SelectMany(c => c.canopies ?? new List<string>()).Distinct().Count();
            // The cursor line is filled only in site mode; in globe mode CursorHexLine gets a null
            // cell and prints "none".
            string[] lines = {
                "mode                 " + (SiteMode ? "site" : "globe"),
                CursorHexLine(SiteMode ? controller.HoveredCell : null, controller.HoveredCell == null ? null : cellState?[controller.HoveredCell.index]),
                "growth               65 s/stage; fertilizer 2×",
                $"time of day          {(bootstrap.Lighting != null ? bootstrap.Lighting.hour : 12f):0.0} h",
                "renderer             Unity " + Application.unityVersion + " · " + SystemInfo.graphicsDeviceType,
                "draw calls           " + (drawCalls.Valid && drawCalls.LastValue > 0 ? drawCalls.LastValue.ToString() : "—"),
                "triangles            " + (triangles.Valid && triangles.LastValue > 0 ? SiteRules.Count(triangles.LastValue) : "—"),
                "H3 cells             " + SiteRules.Count(hexes),
                "poor soil            " + SiteRules.Count(poor),
                $"mapped canopies      {canopies} remaining active canopies",
                $"roadside hexes       {bootstrap.Site.cells.Count(c => c.roadside)}",
                $"fence loops          {controller.ClosedFenceLoops()}",
                // The goat counter, then the herd.
                $"goat meals           {(int?)world?["goatMeals"] ?? 0}",
                HerdLine(world),
                $"cows                 {(world?["cows"] as JArray)?.Count ?? 0} (meals {(int?)world?["cowMeals"] ?? 0}, tramples {(int?)world?["cowTramples"] ?? 0}, shooed {(int?)world?["cowsShooed"] ?? 0}, fence breaks {(int?)world?["cowBreaks"] ?? 0})"
            };
            // The labels are padded with spaces, so in a monospaced font the values line up in one
            // column.
            return string.Join("\n", lines);
        }

        /// <summary>Goats alive now and a per-minute history since this HUD
        /// opened, sampled at most every 30 s.</summary>
        private string HerdLine(JObject world)
        {
            // A goat counts as alive when it has no deathAt field; a world with no goats array
            // gives 0.
            int now = ((world?["goats"] as JArray)?.Count(g => g["deathAt"] == null)) ?? 0;
            double serverNow = bootstrap.ServerNow;
            // A sample is added on the first call, then only when at least 30000 server-time units
            // (the 30 s of the summary) have passed since the last one, so the history grows only
            // while this line is being built.
            if (herdSamples.Count == 0 || serverNow - herdSamples[herdSamples.Count - 1].At >= 30000)
                herdSamples.Add((serverNow, now));
            // Keeps at most 30 samples; the oldest is dropped first.
            if (herdSamples.Count > 30) herdSamples.RemoveAt(0);
            // Keeps every other sample counting back from the newest, so samples 30 s apart print
            // one per minute; with 5 samples, indices 4, 2 and 0 are shown, and the newest is
            // always shown.
            var samples = herdSamples.Where((_, i) => (herdSamples.Count - 1 - i) % 2 == 0)
                .Select(s => s.Alive.ToString());
            return $"herd                 {now} goats; per minute: {string.Join(" ", samples)}";
        }

        /// <summary>The world's own drought switch, which the Drought checkbox starts from.</summary>
        public bool WorldDrought => controller?.World?["drought"] is JValue switchValue && switchValue.Type == JTokenType.Boolean && (bool)switchValue;
        /// <summary>The panel's Drought checkbox, for tests to read and set the way
        /// the player does.</summary>
        public Toggle DroughtToggleForTest => droughtToggle;

        public static string DroughtLine(bool on) => on
            ? "On in this world. At Pacific Flight, plants need soil water from rain to grow, die in long dry spells, and climb a size ladder. Salt and technology will follow this switch."
            : "Off in this world: no soil water, drought deaths or size ladder, and later no salt or technology. Turn it on to run them at Pacific Flight.";

        private void BuildPlayerPanel()
        {
            // ListPullOut returns the rows container and hands back the panel and its scroll view
            // through out parameters; closing the panel sets PlayerPanelOpen to false.
            playerRows = ListPullOut("Player", "player-panel", () => PlayerPanelOpen = false, out playerPanel, out playerScroll);
            // Skill tree first: the dev entry into the progression tree.
            PullOutHeading(playerRows, "Skill tree");
            // The button is named "dev-tree" so it can be found by name.
            Btn(playerRows, "Dev tree…", () => OpenSkills(true), "dev-button", "gameplay-dev-tree").name = "dev-tree";
            // Progression: level, test XP and the full reset; then the config upload.
            PullOutHeading(playerRows, "Progression");
            // The level and note lines start empty and filled in later; the note also starts with
            // the "hidden" class.
            gameplayLevel = Text(playerRows, "", "gameplay-line", "gameplay-level", "mono");
            playerNote = Text(playerRows, "", "gameplay-line", "gameplay-note", "hidden");
            VisualElement xp = Box(playerRows, "gameplay-xp-row");
            // Both XP buttons are kept in gameplayXpButtons so they can be reached as a group;
            // only the first carries the gap class.
            gameplayXpButtons.Add(Btn(xp, "Add 100 XP", () => AddGameplayXp(100), "dev-button", "gameplay-add-xp", "gameplay-xp-gap"));
            gameplayXpButtons.Add(Btn(xp, "Add 1,000 XP", () => AddGameplayXp(1000), "dev-button", "gameplay-add-xp"));
            foreach (Button xpButton in gameplayXpButtons)
                xpButton.tooltip = "Add XP to earn skill points · test unlocks";
            // The lambda reads the gameplayResetButton field at click time, after it has been
            // assigned, and passes the button to the reset question.
            gameplayResetButton = Btn(playerRows, "Reset progression…", () => AskProgressionReset(gameplayResetButton), "dev-button", "gameplay-reset");
            gameplayResetButton.tooltip = "XP to 0, no bought skills, Dev tree off · asks first";
            PullOutHeading(playerRows, "Config");
            gameplayLoadButton = Btn(playerRows, "Load file…", OpenGameplayLoad, "dev-button", "gameplay-load-file");
            gameplayLoadButton.tooltip = "Upload a config exported from the admin page, then play under it";
            // The status line goes on the panel itself, not inside the scrolling rows.
            playerStatus = Text(playerPanel, "", "pull-out-result", "gameplay-status", "hidden");
        }

        private void BuildGameplayPanel()
        {
            gameplayRows = ListPullOut("Gameplay", "gameplay-panel", () => GameplayPanelOpen = false, out gameplayPanel, out gameplayScroll);
            PullOutHeading(gameplayRows, "Skill tree");
            // God Mode starts from the current progression state, or off when there is none.
            godModeToggle = Check(gameplayRows, "God Mode", ProgressionState.Current?.God ?? false, SendGodMode, "dev-toggle-row", "dev-label");
            godModeToggle.name = "god-mode";
            godModeToggle.parent.tooltip = "God Mode: today's game, the skill tree ignored · XP still counts";
            gameplayNote = Text(gameplayRows, "", "gameplay-line", "gameplay-note", "hidden");
            actionsHeading = PullOutHeading(gameplayRows, "Actions");
            // A local preference, saved here.
            Toggle speed = actionSpeedToggle = Check(gameplayRows, "Action speed ×10", ActionSpeed.Preference, value =>
            {
                ActionSpeed.Preference = value;
                // Jobs already queued take the new pace too.
                controller?.PaceJobs();
                dirty = true;
            }, "dev-toggle-row", "dev-label");
            speed.name = "action-speed-x10";
            speed.parent.tooltip = "Action speed ×10: new mass actions, 10 items/s · off by default · saved here";
            PullOutHeading(gameplayRows, "Dry land");
            // Drought starts from the world's own switch, so the checkbox shows the shared world
            // setting rather than a local one.
            droughtToggle = Check(gameplayRows, "Drought", WorldDrought, SendDrought, "dev-toggle-row", "dev-label");
            droughtToggle.name = "drought";
            droughtToggle.parent.tooltip = "Drought: dry land for this world and every player in it · off by default";
            // The note text is chosen once from the drought state when the panel is built.
            droughtNote = Text(gameplayRows, DroughtLine(WorldDrought), "gameplay-line", "drought-note");
            // Wildlife at this site: a tester can arm the bird and butterfly payoffs again
            // (each must fly in once, then never again), and fire a scripted event now at
            // the view for a demo.
            PullOutHeading(gameplayRows, "Wildlife");
            VisualElement arrivals = Btn(gameplayRows, "First arrivals again", RearmFirstArrivals, "dev-button", "gameplay-arrivals");
            arrivals.name = "gameplay-arrivals";
            arrivals.tooltip = "Forget which payoff birds and butterflies arrived on this site, so each flies in again";
            // The local is declared first and assigned next, so the click lambda can capture the
            // button and pass it to AskTriggerEvent as the dialog's opener.
            Button trigger = null;
            trigger = Btn(gameplayRows, "Trigger event…", () => AskTriggerEvent(trigger), "dev-button", "gameplay-trigger-event");
            trigger.name = "gameplay-trigger-event";
            trigger.tooltip = "Play a wildlife event now at the view: Blackburn blues or the pueo sky dance";
            PullOutHeading(gameplayRows, "Volunteer sprouts");
            Btn(gameplayRows, "Glint here", () => {
                // A null outcome means no glint played; the fallback message is then shown with
                // the second flag set to true, as the other failure paths do.
                string outcome = bootstrap.GlintHere();
                ShowGameplayStatus(outcome ?? "No glint: the site is not ready", outcome == null);
            }, "dev-button", "gameplay-glint-here").tooltip = "Plays the volunteer glint and chime on the selected plant, hex or the view's middle";
            PullOutHeading(gameplayRows, "Config");
            gameplayConfigLine = Text(gameplayRows, "", "gameplay-line", "gameplay-config-line", "mono");
            gameplayConfigList = Box(gameplayRows, "gameplay-config-list");
            gameplayStatus = Text(gameplayPanel, "", "pull-out-result", "gameplay-status", "hidden");
            // These are static events; UnbindGameplayPanel, called from OnDestroy, removes the
            // same three handlers.
            ProgressionState.Changed += OnProgressionChanged;
            ProgressionState.Refused += OnProgressionRefused;
            ProgressionState.Accepted += OnProgressionAccepted;
        }

        private void UnbindGameplayPanel()
        {
            ProgressionState.Changed -= OnProgressionChanged;
            ProgressionState.Refused -= OnProgressionRefused;
            ProgressionState.Accepted -= OnProgressionAccepted;
        }

        // Any progression change redraws the panels.
        private void OnProgressionChanged() => dirty = true;

        public bool PlayerPanelOpen
        {
            get => PullOutOpen(playerPanel);
            // Opening or closing goes through ShowListPullOut with the player toggle, and
            // RefreshGameplayPanel is passed in as the callback.
            set => ShowListPullOut(playerPanel, playerToggle, "Player", value, RefreshGameplayPanel);
        }

        public bool GameplayPanelOpen
        {
            get => PullOutOpen(gameplayPanel);
            set => ShowListPullOut(gameplayPanel, gameplayToggle, "Gameplay", value, () =>
            {
                // SetValueWithoutNotify syncs the checkbox to the stored preference without
                // running its change handler, so opening the panel never repaces jobs.
                actionSpeedToggle?.SetValueWithoutNotify(ActionSpeed.Preference);
                // The action speed row and the Actions heading are shown only when developer tools
                // are enabled.
                if (actionSpeedToggle?.parent != null) Show(actionSpeedToggle.parent, controller.DeveloperToolsEnabled);
                if (actionsHeading != null) Show(actionsHeading, controller.DeveloperToolsEnabled);
                // The config list is requested again on each open unless a request is still
                // running.
                if (!gameplayConfigsLoading) LoadGameplayConfigList();
                RefreshGameplayPanel();
            });
        }

        /// <summary>Forget the one-time payoffs on this site so each bird and butterfly
        /// flies in again.</summary>
        private void RearmFirstArrivals()
        {
            // Null means the site has no wildlife criteria (or no bootstrap), and the status
            // points to the site export script.
            string outcome = bootstrap?.Dev.RearmFirstArrivals();
            if (outcome == null)
            {
                ShowGameplayStatus("This site has no wildlife criteria. Run unity/tools/site-exports.sh.", true);
                return;
            }
            ShowGameplayStatus(outcome);
        }

        /// <summary>The trigger picker: the site's own events (Blackburn blues, pueo sky
        /// dance). Picking one closes the dialog and plays it.</summary>
        private void AskTriggerEvent(Button opener)
        {
            // The list pairs each event id with a button label; a null or empty list means no
            // events at this site.
            IReadOnlyList<(string Id, string Label)> events = bootstrap?.Dev.WildlifeEvents();
            if (events == null || events.Count == 0)
            {
                ShowGameplayStatus("This site has no wildlife events. Run unity/tools/site-exports.sh.", true);
                return;
            }
            VisualElement actions;
            // The dialog's text element, the out value, is not needed here and is discarded.
            Dialog dialog = ClearDialog(
                "Trigger a wildlife event",
                "It plays now at the view, whatever the land, the hour and the weather. Nothing is recorded.",
                opener, out _);
            dialog.Box.AddToClassList("trigger-event-dialog");
            actions = Box(dialog.Box, "clear-dialog-actions");
            dialog.Focus = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog), "clear-dialog-button");
            // Each foreach iteration has its own id variable, so every button triggers its own
            // event and is named "trigger-" plus that id.
            foreach ((string id, string label) in events)
            {
                Btn(actions, label, () => { CloseDialog(dialog); TriggerEvent(id); },
                    "clear-dialog-button", "trigger-event-choice").name = "trigger-" + id;
            }
            // This picker opens in the Here scope, while the datafile dialogs use
            // SurfaceScope.App.
            OpenDialog(dialog, Here);
        }

        /// <summary>Play a scripted wildlife event by id at the view, outside the record.
        /// The outcome goes to the panel's status line.</summary>
        public void TriggerEvent(string id)
        {
            // A null outcome covers both a missing bootstrap and a site with no wildlife events;
            // either way it is shown as a failure.
            string outcome = bootstrap?.Dev.TriggerWildlifeEvent(id);
            if (outcome == null)
            {
                ShowGameplayStatus("This site has no wildlife events.", true);
                return;
            }
            ShowGameplayStatus(outcome);
        }
    }
}
