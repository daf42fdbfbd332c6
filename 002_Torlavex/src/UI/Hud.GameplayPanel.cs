/*
 * Runs the Dev panel's gameplay controls: each control sends a request through ProgressionState or
 * the controller, records it, and shows a "sending" line in both panels' status labels until the
 * server's answer arrives. Requests sent through ProgressionState go into gameplayPending, keyed
 * by id and session, and OnProgressionAccepted or OnProgressionRefused settle them. Drought
 * requests are tracked apart, by droughtWanted, droughtWantedId and droughtWantedAt, and
 * DroughtDevResolved settles them. RefreshGameplayPanel redraws the toggles, buttons, notes and
 * config list from this state and the current record. It also drops requests left over from an
 * older session and drops a drought request that has had no answer for 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Sends a God Mode change only while the toggle is enabled and the send succeeds;
        /// otherwise it puts the toggle back to the value the panel should show and, after a failed
        /// send, reports the problem.
        /// </summary>
        private void SendGodMode(bool on)
        {
            var record = ProgressionState.Current;
            // A pending request wins over the server record, and with neither the toggle shows
            // off: after sending "on", the toggle stays on even while record.God is still false.
            bool shown = godWanted ?? record?.God ?? false;
            if (!godModeToggle.enabledInHierarchy)
            {
                // SetValueWithoutNotify restores the toggle without raising a change event, so
                // putting it back does not call this method again.
                godModeToggle.SetValueWithoutNotify(shown);
                return;
            }

            var (sent, id, reason) = ProgressionState.SetGod(on);
            if (!sent)
            {
                godModeToggle.SetValueWithoutNotify(shown);
                GameplayProblem("God Mode " + (on ? "on" : "off"), reason);
                return;
            }

            // What was sent is shown until its answer reaches the panel.
            godWanted = on;
            // The id lets the answer for this request, or a session change, clear godWanted so the
            // toggle falls back to the record.
            godWantedId = id;
            GameplaySent(id, "God Mode " + (on ? "on" : "off"),
                on ? "Turning God Mode on…" : "Turning God Mode off…",
                on ? "God Mode is on." : "God Mode is off.");
        }

        /// <summary>
        /// Drought goes through controller.DevAction rather than ProgressionState, so it is not
        /// kept in gameplayPending; DroughtDevResolved settles it, and RefreshGameplayPanel gives
        /// up after 20 seconds.
        /// </summary>
        private void SendDrought(bool on)
        {
            var shown = droughtWanted ?? WorldDrought;
            // Only one drought request is in flight at a time: while one waits, any further click
            // is snapped back to the value the panel shows.
            if (!droughtToggle.enabledInHierarchy || droughtWanted.HasValue) { droughtToggle.SetValueWithoutNotify(shown); return; }
            if (on == WorldDrought) return;   // already there: the report is the answer, not this click
            controller.DevAction(new JObject { ["type"] = "debug.drought", ["on"] = on });
            // A null DevPendingId after DevAction means nothing went out, and DevResultText is
            // shown as the cause.
            if (controller.DevPendingId == null)
            {
                droughtToggle.SetValueWithoutNotify(shown);
                ShowGameplayStatus("Drought: not sent. " + DevResultText, true);
                return;
            }
            // The start time feeds the 20-second timeout in RefreshGameplayPanel.
            droughtWanted = on; droughtWantedId = controller.DevPendingId; droughtWantedAt = Time.realtimeSinceStartup;
            ShowGameplayStatus("Drought " + (on ? "on" : "off") + ": sent. Waiting for the server…", false);
        }

        /// <summary>
        /// Ignores answers for any id but the pending drought request; clearing the request lets
        /// the toggle show WorldDrought again on the next refresh.
        /// </summary>
        private void DroughtDevResolved(string id, bool accepted, string reason)
        {
            if (droughtWantedId == null || id != droughtWantedId) return;
            // The wanted value is read before it is cleared, because the message needs it.
            bool wanted = droughtWanted == true;
            droughtWanted = null; droughtWantedId = null;
            ShowGameplayStatus(accepted ? "Drought is " + (wanted ? "on" : "off") + " in this world."
                                        : "Drought " + (wanted ? "on" : "off") + ": not done. " + GameText.DevProblem(reason), !accepted);
        }

        /// <summary>
        /// The amount is formatted with N0 in SiteRules.Numbers, so 1000 gives "Add 1,000 XP" where
        /// that format groups thousands with commas.
        /// </summary>
        private void AddGameplayXp(long xp)
        {
            var verb = "Add " + xp.ToString("N0", SiteRules.Numbers) + " XP";
            var (sent, id, reason) = ProgressionState.AddXp(xp);
            // XP failures also pass true for the toast flag, so they appear as a toast as well as
            // in the status lines.
            if (!sent) { GameplayProblem(verb, reason, true); return; }

            GameplaySent(id, verb, "Adding " + xp.ToString("N0", SiteRules.Numbers) + " XP…",
                "Added " + xp.ToString("N0", SiteRules.Numbers) + " XP.");
        }

        /// <summary>
        /// For the Default row the sha256 comes in as null (see AddGameplayConfigButton), and the
        /// name is used only in messages.
        /// </summary>
        private void ChooseGameplayConfig(string sha256, string name)
        {
            var (sent, id, reason) = ProgressionState.ChooseConfig(sha256);
            if (!sent) { GameplayProblem("Choose " + name, reason); return; }

            GameplaySent(id, "Choose " + name, "Choosing " + name + "…", "Config in force: " + name + ".");
        }

        /// <summary>
        /// Asks for confirmation first; focus starts on Cancel, and only the confirm button sends
        /// the reset.
        /// </summary>
        private void AskProgressionReset(Button opener)
        {
            var dialog = ClearDialog("Reset your progression?",
                "Your XP goes back to 0, your bought skills go, and the Dev tree turns off. "
                + "The config in force and God Mode stay. Other players do not change.", opener, out _);
            dialog.Box.AddToClassList("progression-reset-dialog");
            var actions = Box(dialog.Box, "clear-dialog-actions");

            dialog.Focus = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog), "clear-dialog-button");
            Btn(actions, "Reset progression", () =>
            {
                // The dialog closes before the send, so a refusal or a "sending" line shows in the
                // panels' status lines rather than under a dialog.
                CloseDialog(dialog);
                var (sent, id, reason) = ProgressionState.Reset();
                if (!sent) { GameplayProblem("Reset progression", reason); return; }

                GameplaySent(id, "Reset progression", "Resetting your progression…",
                    "Progression reset: 0 XP, no bought skills, the Dev tree off.");
            }, "clear-dialog-button", "clear-dialog-confirm", "progression-reset-confirm");

            OpenDialog(dialog, Here);
        }

        /// <summary>
        /// Keeping the session with each row lets RefreshGameplayPanel drop rows sent over a
        /// connection that has since changed; done is the text shown if the server accepts.
        /// </summary>
        private void GameplaySent(string id, string what, string sending, string done)
        {
            gameplayPending.Add((id, controller.Session, what, done));
            ShowGameplayStatus(sending, false);
        }

        /// <summary>An accepted answer settles its row: only ids this panel sent.</summary>
        private void OnProgressionAccepted(JObject action)
        {
            // Unity's overloaded equality makes a destroyed Hud compare equal to null, so answers
            // that arrive after it is gone are ignored.
            if (this == null) return;
            string id = (string)action?["id"];
            int index = gameplayPending.FindIndex(p => p.id == id);
            if (id == null || index < 0) return;   // not an action this panel sent
            string done = gameplayPending[index].done;
            gameplayPending.RemoveAt(index);
            // Accepting the God Mode request clears the wish, so the toggle shows the server
            // record from then on.
            if (id == godWantedId) { godWanted = null; godWantedId = null; }
            ShowGameplayStatus(done, false);
        }

        /// <summary>What the server said when it did not accept: the refused action in words, with the
        /// server's reason.</summary>
        private void OnProgressionRefused(JObject action, string reason)
        {
            // Also handles refusals of actions this panel did not send: with no matching row, the
            // wording is built from the action itself.
            if (this == null) return;
            string id = (string)action?["id"];
            string type = (string)action?["type"];
            int index = gameplayPending.FindIndex(p => p.id == id);
            var what = index >= 0 ? gameplayPending[index].what : null;
            gameplayPending.RemoveAll(p => p.id == id);

            if (id != null && id == godWantedId) { godWanted = null; godWantedId = null; }
            // With no row of its own, the refused action is named by its type, for example
            // "debug.xp.add" with xp 500 gives "Add 500 XP", and a missing or non-integer xp gives
            // "Add 0 XP"; an unknown type is shown as the type string itself.
            string what2 = what ?? type switch
            {
                "progression.god" => "God Mode " + (action["on"] is JToken t && t.Type == JTokenType.Boolean && (bool)t ? "on" : "off"),
                "debug.xp.add" => "Add " + (action["xp"] is JToken x && x.Type == JTokenType.Integer ? (long)x : 0).ToString("N0", SiteRules.Numbers) + " XP",
                "progression.config" => "Choose config",
                "progression.reset" => "Reset progression",
                "progression.unlock" => "Unlock " + action["node"],
                "progression.dev" => "Dev tree",
                _ => type,
            };
            // As with sending, only XP refusals also raise a toast.
            var problem = GameplayProblem(what2, reason, toast: type == "debug.xp.add");
            Debug.LogWarning("Dev › Gameplay: the server refused " + type + ": " + reason + " (" + problem + ")");
            dirty = true;
        }

        /// <summary>What failed, in words, with the server's code after it: shown in the panels' status lines.</summary>
        private string GameplayProblem(string what, string reason, bool toast = false)
        {
            // For example, a refused choice of "Foo" reads "Choose Foo: not done. This server has
            // no gameplay config with this id. (gameplay-config-missing)".
            var text = what + ": not done. " + GameplayReason(reason) + " (" + reason + ")";
            ShowGameplayStatus(text, true);
            if (toast) Toast?.Show(text, 6);
            return text;
        }

        /// <summary>The Dev controls' own reasons, in words.</summary>
        private static string GameplayReason(string reason) => reason switch
        {
            "gameplay-config-missing" => "This server has no gameplay config with this id.",
            "no-world" => "No world is open.",
            "debug-disabled" => GameText.DevProblem(reason),
            _ => GameText.Problem(reason),
        };

        /// <summary>
        /// Writes the same text to the player and gameplay status labels and skips whichever label
        /// is null; empty text hides them, and problem text gets the gameplay-problem class.
        /// </summary>
        private void ShowGameplayStatus(string text, bool problem = false)
        {
            foreach (var label in new[] { playerStatus, gameplayStatus })
            {
                if (label == null) continue;
                label.text = text;
                label.EnableInClassList("gameplay-problem", problem);
                Show(label, !string.IsNullOrEmpty(text));
            }
            dirty = true;
        }

        /// <summary>
        /// Refresh steps run in order: drop stale requests, work out whether controls are usable,
        /// sync both toggles, then the buttons, notes and config list.
        /// </summary>
        private void RefreshGameplayPanel()
        {
            if (gameplayPanel == null || playerPanel == null) return;

            // Nothing sent over a closed world's connection survives into the new one.
            var session = controller.Session;
            // Rows are compared with the current session, so every row from an older connection
            // goes at once; three such rows produce one message that ends "(3 changes)".
            var dropped = gameplayPending.Where(p => p.session != session).ToList();
            if (dropped.Count > 0)
            {
                gameplayPending.RemoveAll(p => p.session != session);
                if (dropped.Any(p => p.id == godWantedId)) { godWanted = null; godWantedId = null; }
                ShowGameplayStatus("No answer from the server: the connection to the world changed. "
                    + "Check the result above" + (dropped.Count > 1 ? $" ({dropped.Count} changes)" : "") + ".", true);
            }

            var record = ProgressionState.Current;
            // Controls are usable only when developer tools are allowed, the session is connected,
            // no datafile work is busy and the director is not traveling; most controls also need
            // a progression record.
            bool enabled = controller.DeveloperToolsEnabled && session?.Connected == true && !datafileBusy
                && (bootstrap.Director?.Traveling ?? false) == false;

            godModeToggle.SetEnabled(enabled && record != null);
            bool shown = godWanted ?? record?.God ?? false;
            // The toggle is written only when its value differs, and never with a notification.
            if (godModeToggle.value != shown) godModeToggle.SetValueWithoutNotify(shown);

            // After 20 real-time seconds with no answer, the drought request is dropped and the
            // switch goes back to the world's state.
            if (droughtWanted.HasValue && Time.realtimeSinceStartup - droughtWantedAt > 20f)
            {
                droughtWanted = null; droughtWantedId = null;
                ShowGameplayStatus("Drought: no answer from the server. The switch shows the world's state.", true);
            }
            bool shownDrought = droughtWanted ?? WorldDrought;
            if (droughtToggle.value != shownDrought) droughtToggle.SetValueWithoutNotify(shownDrought);
            droughtToggle.SetEnabled(enabled && controller.World != null);
            SetIfText(droughtNote, DroughtLine(WorldDrought));

            foreach (var button in gameplayXpButtons)
                button.SetEnabled(enabled && record != null);

            gameplayResetButton.SetEnabled(enabled && record != null);
            gameplayLoadButton.SetEnabled(enabled && record != null);

            SetIfText(gameplayLevel, GameplayLevelLine(record));
            var note = GameplayNote(record, controller.DeveloperToolsEnabled);
            foreach (var label in new[] { playerNote, gameplayNote })
            {
                SetIfText(label, note ?? "");
                Show(label, note != null);
                // The note is styled as a problem only when ProgressionState reports an error.
                label.EnableInClassList("gameplay-problem", ProgressionState.Error != null);
            }

            // With no record, the line names the fixed hash this code treats as Default.
            SetIfText(gameplayConfigLine, "In force: " + GameplayConfigName(record?.ConfigSha256 ?? "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d"));

            FillGameplayConfigs(enabled);

            if (PlayerPanelOpen) RefreshListPullOut(playerPanel, null);
            if (GameplayPanelOpen) RefreshListPullOut(gameplayPanel, null);
        }

        /// <summary>
        /// Assigns only on change, so an unchanged text leaves the label as it is.
        /// </summary>
        private static void SetIfText(Label label, string text)
        {
            if (label.text != text) label.text = text;
        }

        /// <summary>
        /// Gives the first reason that applies: a progression error, dev tools not allowed, no
        /// record, then the tree being off; null means all is well and hides the note.
        /// </summary>
        /// <summary>The Player panel's level line: level, XP, the next level's XP and the free points.</summary>
        private static string GameplayLevelLine(ProgressionRecord record)
        {
            if (record == null) return "Level —";
            var values = ProgressionState.Values;
            return $"Level {values.Level} · {values.Xp} XP" + (values.NextLevelXp is long next ? $" · next level at {next}" : " · top level")
                + $" · {values.Free} points free";
        }

        private static string GameplayNote(ProgressionRecord record, bool devTools)
        {
            if (ProgressionState.Error is string error) return error;
            if (!devTools) return "This server does not allow developer actions.";
            if (record == null) return "This server sends no progression record: it runs a ruleset before pac-flight-69, or the world has not answered yet.";
            if (!record.On) return "The skill tree is off for you in this world (a tutorial, or features.json without \"progression\"), so it plays in God Mode. XP still counts.";
            return null;
        }

        /// <summary>A config's name and its shortened id: the name from the server's list, else from
        /// <see cref="GameplayConfig.ConfigOf"/>; an unknown config gets the shortened id alone.</summary>
        private string GameplayConfigName(string sha256)
        {
            // The short id is the first 8 characters; a shorter value is kept whole, and null
            // becomes empty.
            var shown = sha256?.Length >= 8 ? sha256[..8] : sha256 ?? "";
            if (sha256 == "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d") return "Default · " + shown;

            // The server's list is searched first, by sha256; its name falls back to the short id.
            if ((gameplayConfigs?["configs"] as JArray)?.OfType<JObject>().FirstOrDefault(c => (string)c["sha256"] == sha256) is JObject config)
                return ((string)config["name"] ?? sha256[..8]) + " · " + shown;

            return GameplayConfig.ConfigOf(sha256)?.Name is string known ? known + " · " + shown : shown;
        }

        /// <summary>
        /// Each call bumps gameplayConfigsVersion whenever the shown state changes, so the next
        /// FillGameplayConfigs rebuilds the list.
        /// </summary>
        private async Task LoadGameplayConfigList()
        {
            var client = controller.Session?.Client;
            if (client == null)
            {
                gameplayConfigsProblem = "Not connected to a world server.";
                gameplayConfigsVersion++;
                dirty = true;
                return;
            }
            // The request number marks this call as the latest; if another call starts while this
            // one waits, this answer is dropped once it arrives.
            int request = ++gameplayConfigsRequest;
            gameplayConfigsLoading = true;
            gameplayConfigsVersion++;
            dirty = true;

            JObject reply = null;
            string problem = null;
            try
            {
                // The session's Stopping token cancels the request when the world closes, which
                // the cancellation catch reports.
                reply = await client.GetAccountRouteAsync("gameplay-configs", controller.Session.Stopping);
                if (!(reply?["configs"] is JArray)) problem = "The server's answer has no config list.";
            }
            catch (OperationCanceledException)
            {
                problem = "The world closed before the server listed its configs.";
            }
            catch (Exception e)
            {
                problem = "The server's configs can't be listed: " + e.Message;
                Debug.LogWarning($"Dev › Gameplay: GET /gameplay-configs failed: {e}");
            }

            if (this == null || request != gameplayConfigsRequest) return;   // not on this machine any more, or not the answer asked for any more

            // On failure the last good list is kept and shown beneath the problem line.
            if (problem == null) gameplayConfigs = reply;
            gameplayConfigsProblem = problem;
            gameplayConfigsLoading = false;
            gameplayConfigsVersion++;
            dirty = true;
        }

        /// <summary>
        /// Rebuilds the rows only when the version or the config in force has changed since the
        /// last build; the buttons' enabled state is updated on every call.
        /// </summary>
        private void FillGameplayConfigs(bool enabled)
        {
            var shown = ProgressionState.Current?.ConfigSha256 ?? "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d";
            if (gameplayConfigsShown != gameplayConfigsVersion || gameplayConfigsShownFor != shown)
            {
                gameplayConfigsShown = gameplayConfigsVersion;
                gameplayConfigsShownFor = shown;
                gameplayConfigList.Clear();

                // The loading line shows only before any list has arrived; on a reload the old
                // rows stay visible.
                if (gameplayConfigsLoading && gameplayConfigs == null)
                    Text(gameplayConfigList, "Asking the server for its configs…", "gameplay-line");
                if (gameplayConfigsProblem is string problem)
                    Text(gameplayConfigList, problem, "gameplay-line", "gameplay-problem");

                if (gameplayConfigs?["configs"] is JArray configs)
                {
                    var defaultSha = (string)gameplayConfigs["defaultSha256"] ?? "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d";

                    // The Default row first, then a row per entry the server offers, in the order it gave them.
                    AddGameplayConfigButton(defaultSha, "Default", null, shown);
                    int hidden = 0, incompatible = 0;
                    foreach (var config in configs.OfType<JObject>())
                    {
                        var sha = (string)config["sha256"];
                        // Entries with no sha256 or the default's sha256 are skipped, because
                        // Default already has its own row.
                        if (sha == null || sha == defaultSha) continue;
                        if ((bool?)config["hidden"] == true) { hidden++; continue; }
                        // Hidden entries and those not marked readable are counted, not shown.
                        if ((bool?)config["readable"] != true) { incompatible++; continue; }

                        AddGameplayConfigButton(sha, (string)config["name"] ?? sha[..8], (string)config["savedAt"], shown);
                    }

                    // For example, two hidden and one unreadable give "Not shown: 2 hidden, 1 this
                    // version can't read."
                    if (hidden + incompatible > 0)
                        Text(gameplayConfigList, "Not shown: " + (hidden > 0 ? $"{hidden} hidden" : "")
                            + (hidden > 0 && incompatible > 0 ? ", " : "")
                            + (incompatible > 0 ? $"{incompatible} this version can't read" : "") + ".", "gameplay-line");
                }

                SetPicking(gameplayConfigList);
                UiFonts.Apply(gameplayConfigList);
            }

            gameplayConfigList.Query<Button>(null, "gameplay-config").ForEach(button =>
                button.SetEnabled(enabled && ProgressionState.Current != null));
        }

        /// <summary>
        /// The label has the name, then a new line with the short id and save time, and a tick when
        /// the row is the config in force.
        /// </summary>
        private void AddGameplayConfigButton(string sha256, string name, string savedAt, string inForce)
        {
            var marked = sha256 == inForce;
            // The save time is parsed with the invariant culture, taken as UTC when it has no
            // offset, and shown in local time; a null or unparseable value adds nothing.
            var at = DateTimeOffset.TryParse(savedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)
                ? " · " + when.ToLocalTime().ToString("MMM d, h:mm tt", SiteRules.Numbers) : "";
            var label = (marked ? "✓ " : "") + name + "\n" + sha256[..8] + at;

            var isDefault = sha256 == ((string)gameplayConfigs?["defaultSha256"] ?? "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d");
            // Choosing the Default row sends null rather than its sha256.
            var button = Btn(gameplayConfigList, label, () => ChooseGameplayConfig(isDefault ? null : sha256, name),
                "dev-button", "gameplay-config");
            // The sha256 is kept on the button as userData.
            button.userData = sha256;
            button.EnableInClassList("selected", marked);
            button.tooltip = marked ? "The config in force" : "Play under this config";
        }

        /// <summary>The folders a gameplay config file is looked for in. <c>-gameplayConfigFolder</c> replaces
        /// them all with one folder.</summary>
        public static IReadOnlyList<string> GameplayConfigFolders()
        {
            // The -gameplayConfigFolder launch argument wins, then -selfTest, then the normal
            // folders.
            var forced = LaunchArguments.Value("-gameplayConfigFolder");
            if (!string.IsNullOrEmpty(forced)) return new[] { forced };
            if (LaunchArguments.Has("-selfTest"))
                return new[] { selfTestConfigFolder ??= DevicePrefs.UserDataFolder != null
                    ? Path.Combine(DevicePrefs.DataFolder, "Gameplay configs")
                    : Path.Combine(UnityEngine.Application.temporaryCachePath, $"gameplay-configs-{Guid.NewGuid():N}") };


            var folders = new List<string>();
            var downloads = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The Downloads folder in the user profile comes first, except on mobile or when there
            // is no profile path; the data folder's "Gameplay configs" is always last.
            if (!UnityEngine.Application.isMobilePlatform && !string.IsNullOrEmpty(downloads))
                folders.Add(Path.Combine(downloads, "Downloads"));
            folders.Add(Path.Combine(DevicePrefs.DataFolder, "Gameplay configs"));
            return folders;
        }

        /// <summary>
        /// Builds the load dialog with the folder list, a file list, a status line and Cancel and
        /// Load buttons; the folders are searched after the dialog has opened.
        /// </summary>
        private void OpenGameplayLoad()
        {
            var actionsRow = Box(null, "help-dialog", "glass", "gameplay-load-dialog");

            // OnClose clears gameplayLoadDialog, which FindGameplayFiles checks before it shows
            // its result.
            var dialog = gameplayLoadDialog = new Dialog
            {
                Box = actionsRow,
                Backdrop = "backdrop-help",
                Parent = "dev",
                OnClose = () => gameplayLoadDialog = null,
            };
            DialogHeader(actionsRow, dialog, "DEVELOPER TOOL", "Load a gameplay config");

            var dialogBox = DialogBody(actionsRow);
            Text(dialogBox,
                "Export a config from the admin page (it saves to Downloads), then choose it here. The game uploads it to this server and plays your progression under it. "
                + "Other players do not change.", "dialog-text");
            foreach (var folder in GameplayConfigFolders())
                Text(dialogBox, folder, "datafiles-path", "gameplay-folder", "mono");

            gameplayFileList = Box(dialogBox, "gameplay-file-list");
            Text(gameplayFileList, "Looking for config files…", "dialog-text");

            gameplayLoadStatus = Text(actionsRow, "", "dialog-text", "datafile-status", "gameplay-load-status");

            var actions = Box(actionsRow, "clear-dialog-actions");
            dialog.Focus = Btn(actions, RazeCancelLabel, () => CloseDialog(dialog), "clear-dialog-button");
            gameplayLoadConfirm = Btn(actions, "Load", () =>
            {
                // The file is taken from the file-list button marked "selected", read as a string
                // from its userData; with no such string, Load does nothing and the dialog stays
                // open.
                var picked = gameplayFileList.Query<Button>(null, "selected").First()?.userData as string;
                if (picked == null) return;
                // The upload closes the dialog once the server has the config.
                if (gameplayFiles.FirstOrDefault(f => f.Path == picked) is { Problem: null } file && !gameplayUploading)
                    _ = UploadGameplayConfig(file);
            }, "clear-dialog-button", "gameplay-load-confirm");

            dialog.Refresh = () => gameplayLoadConfirm.SetEnabled(SelectedGameplayFile() is { Problem: null } && !gameplayUploading);
            dialog.Refresh();

            // The search starts only when the dialog actually opens, and its task is not awaited.
            if (OpenDialog(dialog, Here))
                _ = FindGameplayFiles(dialog);   // the folders are read off the opening frame
        }

        /// <summary>
        /// Reads the folders on a worker thread, then shows the result only if the same dialog is
        /// still open.
        /// </summary>
        private async Task FindGameplayFiles(Dialog dialog)
        {
            var folders = GameplayConfigFolders();

            List<(string source, DateTime listed, byte[] named, string problem)> files;
            try
            {
                // Reading the folders is file access: not on the main thread.
                files = await Task.Run(() => ReadGameplayFiles(folders));
            }
            catch (Exception e)
            {
                // A failure while reading becomes a single row that carries only the problem text.
                files = new List<(string source, DateTime listed, byte[] named, string problem)>
                {
                    (null, DateTime.MinValue, null, "The folders can't be read: " + e.Message),
                };
            }

            if (this == null || gameplayLoadDialog != dialog || gameplayFileList == null) return;   // not on this machine any more, or the dialog was closed or reopened since

            try
            {
                // An error while building the rows is logged and replaces the list with a problem
                // line, so the dialog does not stay on "Looking for config files…".
                ShowGameplayFiles(files);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                gameplayFileList.Clear();
                Text(gameplayFileList, "The config files can't be shown: " + e.Message + ". Send an error report.",
                    "dialog-text", "gameplay-problem");
            }
        }
    }
}
