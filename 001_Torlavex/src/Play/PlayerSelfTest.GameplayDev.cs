/*
 * Runs one scripted pass over the developer Player and Gameplay pull-outs against a live server,
 * driving the HUD through simulated clicks and asserting on both the UI and the ProgressionState
 * record. It first waits for a world snapshot and a progression record, freezes animals, and
 * forces the default config with God Mode off so every later assertion starts from the same state.
 * It then writes two config files into the first gameplay config folder, one readable and one with
 * schema 99, and drives the Load file… upload and revert by comparing SHA-256 hashes. Along the
 * way it checks XP steps, God Mode, refused requests, the Skills dev page and the progression
 * reset, taking snapshots, and ends by closing dialogs, closing the Dev panel and unfreezing
 * animals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// Asserts the Gameplay dev test. First it checks the Dev panel's top-level order. Then it checks the Player pull-out:
    /// the rows and buttons Dev tree…, Add 100 XP, Add 1,000 XP, Reset progression… and Load file…, with the status lines.
    /// Dev tree… must ask for the Skills page, and the reset must go through its confirm. Last it checks the Gameplay
    /// pull-out: the server's configs, God Mode and Action speed ×10.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// A coroutine: each yield hands control back for frames, waits, clicks or snapshots. Check
        /// only records an outcome and does not stop the run; the run stops early only when no
        /// world snapshot or no progression record has arrived, because every later step reads
        /// them.
        /// </summary>
        private IEnumerator GameplayDevTest()
        {
            {
                var hud = bootstrap.Interface;
                var hudRoot = hud.InterfaceRoot;
                // Waits with LevelColourPlantElevation as its limit, then asserts again, because
                // WaitFor returning does not prove the condition became true.
                yield return WaitFor(() => bootstrap.View?.World != null, LevelColourPlantElevation);
                Check(bootstrap.View?.World != null, "world snapshot received");
                if (bootstrap.View?.World == null) yield break;
                yield return WaitFor(() => ProgressionState.Current != null, 15f);
                var record = ProgressionState.Current;
                Check(record != null, "the server sent a progression record");
                // Only records a failure when the feature is off; the run goes on as long as a
                // record exists.
                Check(record?.On == true, $"the progression feature is on for this player (on {record?.On}; the authority's features.json needs \"progression\": [\"*\"])");
                if (record == null) yield break;

                // Paired with the unfreeze at the end under the same "gameplay" key, so every
                // snapshot in between sees the animals frozen.
                yield return SetAnimalsFrozen(true, "gameplay");                                                                // screenshots are checked on a freeze
                yield return Frames(30);                                                                            // let the HUD settle
                Debug.Log($"SelfTest: gameplay dev test, window {Screen.width}×{Screen.height}, batch {Application.isBatchMode}, xp {record.Xp}, god {record.God}, config {record.ConfigSha256[..8]}.");

                // A config to upload, and a broken one beside it. Load file… uploads the first, and Default later reverts
                // to the ruleset's config.
                var gameplayFolder = Hud.GameplayConfigFolders()[0];
                // CreateDirectory does nothing when the folder already exists, so reruns can write
                // into it again.
                Directory.CreateDirectory(gameplayFolder);
                var uploaded = JObject.Parse(System.Text.Encoding.UTF8.GetString(GameplayConfig.DefaultConfigBytes));
                // The name carries the UTC time to the second, so the uploaded bytes, and so their
                // SHA-256, change from one run to the next at another second.
                string testName = $"Self-test tree {DateTime.UtcNow:HHmmss}";
                uploaded["name"] = testName;
                // goodBytes is fixed here, before the JObject is changed again below, so the test
                // file keeps schema from the default config and the test name. The trailing
                // newline is part of the bytes hashed into goodSha, and the later check expects
                // the record's hash to match exactly.
                var goodBytes = System.Text.Encoding.UTF8.GetBytes(uploaded.ToString(Newtonsoft.Json.Formatting.Indented) + "\n");
                File.WriteAllBytes(Path.Combine(gameplayFolder, "self-test-tree.json"), goodBytes);
                // Mutating the same JObject after goodBytes was taken leaves the test file
                // untouched; schema 99 is what the Load file… dialog is expected to show as
                // unusable.
                uploaded["schema"] = 99;
                uploaded["name"] = "Broken tree";
                File.WriteAllBytes(Path.Combine(gameplayFolder, "broken-tree.json"), System.Text.Encoding.UTF8.GetBytes(uploaded.ToString()));
                string brokenPath = Path.Combine(gameplayFolder, "broken-tree.json");
                File.SetLastWriteTimeUtc(brokenPath, DateTime.UtcNow.AddMinutes(-5));   // older than the test tree
                // Checks the client itself accepts the test config before the upload, and reports
                // Read's detail text when it does not.
                Check(GameplayConfig.Read(goodBytes).Config != null, $"the test config reads ({GameplayConfig.Read(goodBytes).Problem})");
                string goodSha;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    goodSha = string.Concat(sha.ComputeHash(goodBytes).Select(b => b.ToString("x2")));

                // The run starts on the default config, God Mode off, so the first assertions don't depend on an earlier
                // run's choice.
                if (ProgressionState.Current.ConfigSha256 != "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d")
                    ProgressionState.ChooseConfig(null);
                // ChooseConfig(null) is the path back to the default; both resets are only sent
                // when needed, and the wait below covers both requests together.
                if (ProgressionState.Current.God)
                    ProgressionState.SetGod(false);
                yield return WaitFor(() => ProgressionState.Current.ConfigSha256 == "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d" && !ProgressionState.Current.God, 10f);
                Check(ProgressionState.Current.ConfigSha256 == "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d" && !ProgressionState.Current.God, "the run starts on the default config, God Mode off");

                // ── The Dev panel: its single actions, Highlight animals, then the groups ──
                if (!hud.DevPanelOpen)
                    yield return PlayerClick(hudRoot.Q<Button>(null, "dev-toggle"), "Dev");
                // The toggle is found by its class "dev-toggle" and clicked only when the panel is
                // closed, since a click on an open panel would close it.
                Check(hud.DevPanelOpen, "the Dev panel opens");
                // Group headers are buttons whose text starts with "▶ " when closed or "▼ " when
                // open; dropping those two characters lets both states match the same name.
                var groups = hud.DevPanelScroll.Query<Button>().Where(b => b.text.StartsWith("▶ ") || b.text.StartsWith("▼ ")).ToList().Select(b => b.text.Substring(2)).ToList();
                // Worked case: groups [Graphics, Interface, Gameplay, …] gives Interface at 1 and
                // Gameplay at 2, so 1 + 1 == 2 holds; Gameplay anywhere else fails.
                Check(groups.IndexOf("Interface") >= 0 && groups.IndexOf("Interface") + 1 == groups.IndexOf("Gameplay") && groups.Contains("Player"),
                    "▶ Gameplay sits just under ▶ Interface, and ▶ Player is there (" + string.Join(" | ", groups) + ")");
                // The expected list adds an entry only when the panel shows it (the labs, tutorial
                // buttons, Animals when the site has pest kinds, Music when available), so the
                // order check follows the build and site.
                var expectedOrder = new List<string> { "Save / Load datafiles…" };
                var characterCreator = hud.DevPanelScroll.Q<Button>("dev-character-creator");
                if (characterCreator != null && Displayed(characterCreator)) expectedOrder.Add("Character creator");
                var characterLab = hud.DevPanelScroll.Q<Button>("dev-character-lab");
                if (characterLab != null && Displayed(characterLab)) expectedOrder.Add("Character Lab");
                var dogLab = hud.DevPanelScroll.Q<Button>("dev-dog-lab");
                if (dogLab != null && Displayed(dogLab)) expectedOrder.Add("Dog Lab");
                expectedOrder.AddRange(new[] { "Grow selected · next stage", "Grow all · next stage", "Add seeds" });
                if (hud.DevPanelScroll.Query<Button>(null, "tutorial-dev").ToList().Any(b => Displayed(b)))
                    expectedOrder.AddRange(new[] { "Tutorial · next step", "Finish this tutorial" });
                expectedOrder.AddRange(new[] { "Highlight animals", "▶ Graphics", "▶ Interface", "▶ Gameplay" });
                if (PestKind.ForSite(bootstrap.Controller.Site).Count > 0) expectedOrder.Add("▶ Animals");
                expectedOrder.AddRange(new[] { "▶ Plants", "▶ Sounds" });
                if (MusicPlayer.Available) expectedOrder.Add("▶ Music");
                expectedOrder.AddRange(new[] { "▶ Player", "▶ Reset" });
                CheckDevPanelTopLevelOrder(hud, expectedOrder, "gameplaydev: the Dev panel lists the single actions, Highlight animals, then the groups");

                // ── Player, with its Dev rows — Dev tree…, Add 100 XP, Add 1,000 XP, Reset progression… ──
                var playerPanel = hud.PullOutForTest("player").Item1;
                var panel = hud.PullOutForTest("gameplay").Item1;
                yield return OpenProgressionPullOut(hud, "player", "▶ Player");
                Check(hud.PlayerPanelOpen, "the Player pull-out opens");
                // Player must hold exactly two add-XP buttons together with Dev tree…, Reset and
                // Load file…, and must hold neither the God Mode toggle nor the config list, which
                // belong to Gameplay.
                Check(playerPanel.Q<Button>("dev-tree") != null && playerPanel.Query<Button>(null, "gameplay-add-xp").ToList().Count == 2 &&
                    playerPanel.Q<Button>(null, "gameplay-reset") != null && playerPanel.Q<Button>(null, "gameplay-load-file") != null &&
                    playerPanel.Q<Toggle>("god-mode") == null && playerPanel.Q(null, "gameplay-config-list") == null,
                    "Player holds Dev tree…, Add 100 XP, Add 1,000 XP, Reset progression… and Load file…, and not God Mode or the configs");
                Check(hud.GameplayLinesForTest.Level.StartsWith("Level "), "the level line reads the record (" + hud.GameplayLinesForTest.Level + ")");
                yield return Snapshot("player-pull-out");

                // ── Gameplay — the server's configs, God Mode, Action speed ×10 — and none of Player's controls ──
                yield return OpenProgressionPullOut(hud, "gameplay", "▶ Gameplay");
                Check(hud.GameplayPanelOpen, "the Gameplay pull-out opens");
                // The last term compares presence with the flag: the Action speed ×10 toggle must
                // exist when developer tools are enabled and be absent when they are not.
                Check(panel.Q<Toggle>("god-mode") != null && panel.Q(null, "gameplay-config-list") != null &&
                    panel.Q<Button>("dev-tree") == null && panel.Q<Button>(null, "gameplay-add-xp") == null &&
                    panel.Q<Button>(null, "gameplay-reset") == null && panel.Q<Button>(null, "gameplay-load-file") == null &&
                    panel.Q<Toggle>("decay-rate-x10") == null && panel.Q<Toggle>("action-speed-x10") != null == bootstrap.Controller.DeveloperToolsEnabled,
                    "Gameplay holds God Mode, Action speed ×10 (with developer actions) and the server's configs, and none of Player's controls or the Trees tools (Dev › Plants since November 1, 2026)");
                var gameplayHeadings = panel.Query<Label>(null, "pull-out-heading").ToList().Select(l => l.text).ToList();
                // SequenceEqual needs the same headings in the same order and count; any extra or
                // missing heading fails.
                Check(gameplayHeadings.SequenceEqual(new[] { "Skill tree", "Actions", "Dry land", "Wildlife", "Volunteer sprouts", "Config" }),
                    "its headings: Skill tree, Actions, Dry land, Wildlife, Volunteer sprouts, Config (" + string.Join(", ", gameplayHeadings) + ")");
                // The server's config list has arrived once the fourth status line starts with
                // "Authority"; the "✓ " prefix then marks the config in force.
                yield return WaitFor(() => hud.GameplayLinesForTest.ConfigLine.StartsWith("Authority"), 10f);                       // the server's list
                Check(panel.Query<Button>(null, "gameplay-config").ToList().Any(b => b.text.StartsWith("✓ Default")),
                    "the server's list shows Default, marked as in force (" + string.Join(" | ", panel.Query<Button>(null, "gameplay-config").ToList().Select(b => b.text)) + ")");
                yield return Snapshot("gameplay-pull-out");

                // ── Player's Dev rows: each +XP round trips ──
                var stepCases = new[] { (label: "Add 100 XP", step: 100L), (label: "Add 1,000 XP", step: 1000L) };
                for (int i = 0; i < stepCases.Length; i++)
                {
                    var (label, step) = stepCases[i];
                    // Declared inside the loop, so each wait lambda captures its own iteration's
                    // starting XP.
                    long before = ProgressionState.Current.Xp;
                    yield return OpenProgressionPullOut(hud, "player", "▶ Player");                                            // the buttons are rebuilt with each record
                    yield return PlayerClick(playerPanel.Query<Button>(null, "gameplay-add-xp").ToList().FirstOrDefault(b => b.text == label), label);
                    yield return WaitFor(() => ProgressionState.Current.Xp == before + step, 10f);
                    Check(ProgressionState.Current.Xp == before + step, $"{label}: the XP goes from {before} to {before + step} ({ProgressionState.Current.Xp})");
                    yield return WaitFor(() => hud.GameplayLinesForTest.Status.Contains("XP."), 5f);
                    // Expects "Added " plus the step formatted N0 with SiteRules.Numbers, so 1000
                    // comes out with no decimals and that culture's grouping, and the error flag
                    // must be clear.
                    Check(hud.GameplayLinesForTest.Status == $"Added {step.ToString("N0", SiteRules.Numbers)} XP." && !hud.GameplayLinesForTest.StatusProblem,
                        label + ": the status line confirms (" + hud.GameplayLinesForTest.Status + ")");
                    // The Player pull-out's own status text must equal the shared status line.
                    Check(hud.PlayerStatusForTest == hud.GameplayLinesForTest.Status, label + ": Player's status line says the same (" + hud.PlayerStatusForTest + ")");
                }
                // After both steps the level line must show the total XP formatted the same N0
                // way.
                Check(hud.GameplayLinesForTest.Level.Contains(ProgressionState.Current.Xp.ToString("N0", SiteRules.Numbers) + " XP"), $"the level line shows the new XP ({hud.GameplayLinesForTest.Level})");

                // ── God Mode — a round trip, then back ──
                yield return OpenProgressionPullOut(hud, "gameplay", "▶ Gameplay");
                var godToggle = panel.Q<Toggle>("god-mode");
                // The array is built once from the state before the first click: with God off it
                // is [true, false], so the first pass turns God on and the second restores the
                // starting state.
                foreach (bool on in new[] { !ProgressionState.Current.God, ProgressionState.Current.God })
                {
                    yield return PlayerClick(godToggle, "God Mode " + (on ? "on" : "off"));
                    yield return WaitFor(() => ProgressionState.Current.God == on, 10f);
                    // Both the record and the toggle's value must follow, so a toggle that flips
                    // without the server agreeing fails.
                    Check(ProgressionState.Current.God == on && godToggle.value == on, $"God Mode {(on ? "on" : "off")}: the record and the switch follow ({ProgressionState.Current.God}, {godToggle.value})");
                    if (on) yield return Snapshot("gameplay-god-on");
                }
                // Load file… sits in Player, so Player is reopened after the God Mode toggling in
                // Gameplay.
                yield return OpenProgressionPullOut(hud, "player", "▶ Player");
                // ── Player's Load file…: the folder's two datafiles, cards by name, the broken one grey with why. ──
                yield return PlayerClick(playerPanel.Q<Button>(null, "gameplay-load-file"), "Load file…");
                {
                    VisualElement physicalDialog = null;       // the datafiles dialog
                    // The lambda stores the dialog layer as a side effect; if the wait times out
                    // it stays null, and the ?. with an empty list makes the checks fail instead
                    // of throwing.
                    yield return WaitFor(() =>
                    {
                        physicalDialog = hud.DialogLayerForTest;
                        return physicalDialog != null;
                    }, 10f);
                    var cards = physicalDialog?.Query<Button>(null, "gameplay-file").ToList() ?? new List<Button>();
                    Check(cards.Count >= 2, $"Load file… lists the folder's two configs ({cards.Count})");
                    // Readable files are labelled with the config's "name" field, unreadable ones
                    // with their file name, so each card is found by the label the test expects it
                    // to carry.
                    var testCard = cards.FirstOrDefault(c => c.Q<Label>(null, "datafile-name")?.text == testName);                 // its name, not its file
                    var brokenCard = cards.FirstOrDefault(c => c.Q<Label>(null, "datafile-name")?.text == "broken-tree.json");    // unreadable, named by its file
                    Check(testCard != null, $"the test config shows by its name, \"{testName}\"");
                    // The broken card must carry the datafile-unreadable class and a detail saying
                    // it can't be used.
                    Check(brokenCard != null && brokenCard.ClassListContains("datafile-unreadable") && brokenCard.Q<Label>(null, "datafile-detail").text.Contains("can't be used"),
                        "the broken file shows why it can't be used (" + brokenCard?.Q<Label>(null, "datafile-detail")?.text + ")");
                    yield return Snapshot("gameplay-load-dialog");

                    // ── The upload → the revert: choosing the test tree uploads it and the record names it; then Default reverts. ──
                    yield return PlayerClick(testCard, testName);
                    yield return PlayerClick(physicalDialog?.Q<Button>(null, "gameplay-load-confirm"), "Load");
                    // Success is proven by hash: the record's config must equal the SHA-256 of
                    // exactly the bytes written to the test file.
                    yield return WaitFor(() => ProgressionState.Current.ConfigSha256 == goodSha, 15f);
                    Check(ProgressionState.Current.ConfigSha256 == goodSha, $"the uploaded config is in force ({ProgressionState.Current.ConfigSha256[..8]}, want {goodSha[..8]})");
                    Check(hud.GameplayLoadDialogForTest == null, "the dialog closes after the upload");
                    yield return WaitFor(() => hud.GameplayLinesForTest.ConfigLine.Contains(testName), 10f);
                    Check(hud.GameplayLinesForTest.ConfigLine.Contains(testName), "the config line names it (" + hud.GameplayLinesForTest.ConfigLine + ")");
                    Check(hud.GameplayLinesForTest.Status?.StartsWith("Config in force") == true, "the status line confirms (" + hud.GameplayLinesForTest.Status + ")");
                    Check(ProgressionState.Error == null, "the client reads the chosen config (" + ProgressionState.Error + ")");

                    // Back to Default from the Gameplay pull-out's list.
                    yield return OpenProgressionPullOut(hud, "gameplay", "▶ Gameplay");
                    // The Gameplay list is rebuilt from the server, so the test waits until a
                    // button naming the test config appears before clicking Default.
                    yield return WaitFor(() => panel.Query<Button>(null, "gameplay-config").ToList().Any(b => b.text.Contains(testName)), 10f);
                    Check(panel.Query<Button>(null, "gameplay-config").ToList().Any(b => b.text.Contains(testName)),
                        "the server's list holds it, marked (" + string.Join(" | ", panel.Query<Button>(null, "gameplay-config").ToList().Select(b => b.text)) + ")");
                    yield return Snapshot("gameplay-config-loaded");
                    yield return PlayerClick(panel.Query<Button>(null, "gameplay-config").ToList().FirstOrDefault(b => b.text.Contains("Default")), "Default");
                    // Returning to the default hash confirms Default reverted the upload, leaving
                    // the next run on the same starting config.
                    yield return WaitFor(() => ProgressionState.Current.ConfigSha256 == "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d", 10f);
                    Check(ProgressionState.Current.ConfigSha256 == "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d", "Default chooses the ruleset's config again");
                }

                // ── Refusals: an unknown skill, then a config the server lacks; the status line shows each in red. ──
                ProgressionState.Unlock("self-test-no-such-node");
                yield return WaitFor(() => hud.GameplayLinesForTest.Status.Contains("refused"), 10f);
                var refusal = hud.GameplayLinesForTest;
                Check(refusal.StatusProblem && refusal.Status.Contains("isn't in the current tree") && refusal.Status.Contains("(node-unknown)"), "a refusal shows in red with its reason (" + refusal.Status + ")");
                yield return Snapshot("gameplay-refused");
                // Goes through the HUD's choose path with a hash and label that the server is
                // expected to refuse as gameplay-config-missing.
                hud.ChooseGameplayConfigForTest(new string('0', 64), "Missing tree");
                yield return WaitFor(() => hud.GameplayLinesForTest.StatusProblem, 10f);
                yield return Frames(30);
                var missing = hud.GameplayLinesForTest;
                Check(missing.StatusProblem && missing.Status.StartsWith("Choose Missing tree: not done.") && missing.Status.Contains("(gameplay-config-missing)"),
                    "a config the server lacks is refused in red (" + missing.Status + ")");
                // A refused choice must leave the record on the default hash.
                Check(ProgressionState.Current.ConfigSha256 == "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d", "the config in force stays the default");

                // ── Dev tree…: the Skills page opens in Dev mode ──
                yield return OpenProgressionPullOut(hud, "player", "▶ Player");
                yield return PlayerClick(playerPanel.Q<Button>("dev-tree"), "Dev tree…");
                yield return WaitFor(() => hud.SkillsOpen && hud.SkillsDevMode, 5f);
                Check(hud.SkillsOpen && hud.SkillsDevMode, $"Dev tree… opens the Skills page in Dev mode (open {hud.SkillsOpen}, dev {hud.SkillsDevMode})");
                yield return Snapshot("gameplay-dev-tree");
                // Closing dialogs can also close the Dev panel, so it is reopened because
                // OpenProgressionPullOut reaches Player through the Dev panel's "▶ Player" group.
                hud.CloseDialogsForTest();
                yield return Frames(5);
                if (!hud.DevPanelOpen) hud.DevPanelOpen = true;
                yield return Frames(5);

                // ── Reset progression: asks first, then 0 XP, no bought skills ──
                yield return OpenProgressionPullOut(hud, "player", "▶ Player");
                yield return PlayerClick(playerPanel.Q<Button>(null, "gameplay-reset"), "Reset progression…");
                // OnScreen filters the confirm buttons so only a visible one counts; a missing
                // confirm means the reset did not ask first.
                var resetConfirm = hud.DialogLayerForTest.Query<Button>(null, "progression-reset-confirm").ToList().FirstOrDefault(OnScreen);
                Check(resetConfirm != null, "Reset progression asks first");
                yield return PlayerClick(resetConfirm, "Reset progression");
                yield return WaitFor(() => ProgressionState.Current.Xp == 0, 10f);
                // Both XP back to 0 and an empty Owned set are required; the wait above only
                // covers XP.
                Check(ProgressionState.Current.Xp == 0 && ProgressionState.Current.Owned.Count == 0, $"Reset progression: 0 XP, no bought skills ({ProgressionState.Current.Xp} XP)");
                yield return WaitFor(() => hud.GameplayLinesForTest.Status.StartsWith("Progression reset"), 5f);
                Check(hud.GameplayLinesForTest.Status?.StartsWith("Progression reset") == true, "the status line confirms (" + hud.GameplayLinesForTest.Status + ")");

                // Leaves no dialog open, closes the Dev panel and unfreezes animals under the same
                // key used at the start, so later tests start from a plain HUD.
                hud.CloseDialogsForTest();
                hud.DevPanelOpen = false;
                yield return SetAnimalsFrozen(false, "gameplay");
            }
        }
    }
}
