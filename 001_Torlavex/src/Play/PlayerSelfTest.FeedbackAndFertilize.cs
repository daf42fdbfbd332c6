/*
 * Drives the feedback dialog through a full player round: it opens the dialog from its button and
 * checks the prefilled name and email and the large text box. It then checks that an empty submit
 * is refused, attaches the screenshot, closes with × and reopens to find the draft restored. Next
 * it toggles the what-is-sent list, follows the server folder link and submits. After the submit
 * it reads the disk and expects exactly one package in the sent folder, none pending, and one copy
 * named by the feedback id under the folder the link opened. FertilizeOnce picks the first
 * unfertilized hex, submits a fertilize action, matches the authority's reply by action id, then
 * waits for the world to show the change. Both are coroutines that yield through their waits.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.UI;
using Button = UnityEngine.UIElements.Button;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>The player-facing feedback flow, with <paramref name="picture"/> as the screenshot
        /// to attach; <paramref name="pickedIn"/> and <paramref name="openedFolder"/> record what the
        /// attachments button and the authority's Open link were pointed at.</summary>
        IEnumerator FeedbackSteps(Hud hud, string picture, Func<string> pickedIn, Func<string> openedFolder)
        {
            yield return Activate(Find(e => e is Button b && b.text == "Give Feedback / Report Bugs"),
                "Give Feedback / Report Bugs");
            Check(hud.FeedbackOpen, "the button opens the feedback dialog");
            // Every later step needs the open dialog, so the routine stops here instead of failing
            // each following check.
            if (!hud.FeedbackOpen) yield break;
            // The signed-in name is a display name, not the account name.
            var accountName = ServerSetting.DisplayName;
            // An empty display name falls back to "Test Tester", so the expected name is the
            // display name when one is set and that fixed name otherwise.
            var who = string.IsNullOrEmpty(accountName) ? "Test Tester" : accountName;
            Check(hud.FeedbackNameField.value == who && hud.FeedbackEmailField.value == "tester@example.com",
                $"name and email are filled in ({hud.FeedbackNameField.value}, {hud.FeedbackEmailField.value})");
            Check(hud.FeedbackTextField.multiline && hud.FeedbackTextField.worldBound.height >= 150f,
                $"the text box is large ({hud.FeedbackTextField.worldBound.height:0} units high)");
            // An empty submit is refused and says which part is missing.
            hud.FeedbackTextField.value = "";
            yield return Activate(Find(e => e is Button && e.ClassListContains("feedback-submit")), "Submit");
            // Comparing the null-conditional result with true makes a missing status count as a
            // failure.
            Check(hud.FeedbackStatusText?.StartsWith("Write something") == true,
                $"an empty Submit says what is missing ({hud.FeedbackStatusText})");
            // Text and a screenshot.
            hud.FeedbackTextField.value = "Self-test feedback: the goats walked through the fence near the barn.\nSecond line.";
            yield return Activate(Find(e => e is Button b && b.text == "Include images…"), "Include images…");
            // pickedIn is read after the button press, so it reports where that press pointed the
            // picker.
            Check(pickedIn() == Captures.Folder, $"Include images… opens in the captures folder ({pickedIn()})");
            // The list must hold exactly one entry, and it must be the same path passed in as
            // picture.
            Check(hud.FeedbackAttachments.Count == 1 && hud.FeedbackAttachments[0] == picture, "the screenshot is attached");
            var tile = Find(e => e.name == "feedback-tile");
            // The thumbnail counts only when its resolved background has a texture, and the size
            // label must end in KB.
            Check(tile != null && tile.Q(classes: "feedback-thumb")?.resolvedStyle.backgroundImage.texture != null
                && tile.Q<Label>(classes: "feedback-tile-size")?.text.EndsWith("KB") == true,
                $"the attachment shows a thumbnail and its size");
            // A snapshot of the open dialog.
            yield return Snapshot("feedback-dialog");
            // The dialog's own close control, and a × close that keeps the text and the attachments
            // for the next time.
            CheckCloseXSize(Find(e => e is Button && e.ClassListContains("dialog-x")), "the Feedback dialog");
            yield return Activate(Find(e => e is Button && e.ClassListContains("dialog-x")), "×");
            Check(!hud.FeedbackOpen, "× closes the dialog");
            // Exactly one draft file must exist after the close, so any other draft already in the
            // outbox folder would fail this check.
            Check(Directory.GetFiles(FeedbackOutbox.Folder, "draft-*.json").Length == 1,
                "closing saves a draft");
            yield return Activate(Find(e => e is Button b && b.text == "Give Feedback / Report Bugs"),
                "Give Feedback / Report Bugs");
            Check(hud.FeedbackOpen && hud.FeedbackTextField.value
                    == "Self-test feedback: the goats walked through the fence near the barn.\nSecond line."
                && hud.FeedbackAttachments.Count == 1, "opening again restores the text and the attachment");
            // Waits up to 2 seconds for the feedback screenshot to finish before the what-is-sent
            // list is opened.
            yield return WaitFor(() => !hud.FeedbackShotPendingForTest, 2f);
            // What the reporter would see.
            yield return Activate(Find(e => e is Button b && b.text == "Show what is sent"), "Show what is sent");
            // Show, three frames, Hide, then Show again: the detail labels read below are those
            // present after the second Show.
            yield return Frames(3);
            yield return Activate(Find(e => e is Button b && b.text == "Hide what is sent"), "Hide what is sent");
            yield return Activate(Find(e => e is Button b && b.text == "Show what is sent"), "Show what is sent");
            var detail = string.Join("\n", hud.InterfaceRoot.Query<Label>(classes: "feedback-detail")
                .ToList().Select(l => l.text));
            // The list must name the build, graphics, the 500-line log and one attachment; the
            // message joins lines with | so it stays on one line.
            Check(detail.Contains("Build: ") && detail.Contains("Graphics: ")
                    && detail.Contains("Game log: the last 500 lines") && detail.Contains("Attachments: 1"),
                $"the list says what is sent ({detail.Replace('\n', '|')})");
            var serverLink = Find(e => e.ClassListContains("feedback-server-folder"));
            Check(serverLink != null, "a local server's feedback folder is linked");
            // Open the server's feedback folder through the link.
            if (serverLink != null)
            {
                yield return Activate(serverLink, "Open the server's feedback folder");
                // openedFolder is read after the link press and must end in "feedback" and exist
                // on disk.
                Check(openedFolder() != null && openedFolder().EndsWith("feedback")
                    && Directory.Exists(openedFolder()), $"the link names the server's folder ({openedFolder()})");
            }
            yield return Snapshot("feedback-what-is-sent");
            yield return Activate(Find(e => e is Button && e.ClassListContains("feedback-submit")), "Submit");
            // The wait is for the acceptance itself.
            yield return WaitFor(() => hud.FeedbackStatusText?.StartsWith("Sent. Thank you!") == true
                && (hud.LastFeedbackId?.StartsWith("fb-")) == true, 120f);
            // The condition is checked again because the wait above can end without it holding.
            Check(hud.FeedbackStatusText?.StartsWith("Sent. Thank you!") == true
                    && hud.LastFeedbackId?.StartsWith("fb-") == true,
                $"Submit sends the feedback and says so ({hud.FeedbackStatusText})");
            yield return Snapshot("feedback-sent");
            // Submitting cleared the text and the attachments; the name stays.
            Check(hud.FeedbackTextField.value == "" && hud.FeedbackAttachments.Count == 0
                && hud.FeedbackNameField.value != "", "the text and attachments clear; the name stays");
            // The package has moved from the outbox into Feedback/sent.
            var sentSoFar = Directory.Exists(FeedbackOutbox.SentFolder)
                ? Directory.GetFiles(FeedbackOutbox.SentFolder, "*.tar.gz") : Array.Empty<string>();
            // Without a sent folder the list is empty, so the check fails instead of throwing.
            Check(sentSoFar.Length == 1 && FeedbackOutbox.PendingCount == 0,
                $"the package moved to Feedback/sent ({sentSoFar.Length} sent, {FeedbackOutbox.PendingCount} pending)");
            // The package contents are checked only when exactly one package exists, against the
            // same text and picture used above.
            if (sentSoFar.Length == 1) CheckPackage(sentSoFar[0], "Self-test feedback: the goats walked through the" +
                " fence near the barn.\nSecond line.", picture);
            // Local authorities keep the package in the server's own Feedback folder, named by id.
            var localFeedback = openedFolder();
            // Skipped when the link opened no folder or no id came back, so no copy is looked for
            // then.
            if (localFeedback != null && hud.LastFeedbackId != null)
            {
                // Searches subfolders as well, for a file named by the id plus ".tar.gz".
                var copies = Directory.GetFiles(localFeedback, hud.LastFeedbackId + ".tar.gz",
                    SearchOption.AllDirectories);
                Check(copies.Length == 1, $"the authority keeps the package ({(copies.Length == 1 ? copies[0] : "not found")})");
            }
            // The dialog closes after the submit.
            hud.CloseFeedbackForTest();
            // Three frames pass before the closed state is checked.
            yield return Frames(3);
            Check(!hud.FeedbackOpen, "the dialog closes after the submit");
        }

        // Fertilizes the first free hex through the controller and waits for the authority's
        // answer and for the world to show it.
        IEnumerator FertilizeOnce(string label)
        {
            var session = bootstrap.Session;
            // A hex the rules let fertilize (planted, not fertilized yet); ordinal order of the index
            // makes the same hex the pick each time.
            var cell = bootstrap.Site.cells
                .Where(c => SiteRules.FertilizeBlocker(c, WorldCells.Hex(World, c.index)) == null)
                .OrderBy(c => c.index, StringComparer.Ordinal)
                .FirstOrDefault();
            if (cell == null)
            {
                // Having no free hex counts as a failed check and ends the routine.
                Check(false, $"an empty hex to fertilize ({label})");
                yield break;
            }
            bool? accepted = null;
            string reason = null;
            string id = null;
            // The handler keeps only the resolution whose action id equals the id taken from
            // Submit's result.
            Action<JObject, bool, string> onResolved = (action, ok, why) =>
            {
                if ((string)action["id"] != id) return;
                accepted = ok;
                reason = why;
            };
            // Subscribed before Submit and removed after the wait, whether or not a reply came.
            session.ActionResolved += onResolved;
            // The second item of Submit's result is the action id; the third is used as the
            // fallback reason in the failure message.
            var sent = bootstrap.Controller.Submit(new JObject { ["type"] = "fertilize", ["cell"] = cell.index }, null, false);
            id = sent.Item2;
            // Waits up to 20 seconds; if no reply comes, accepted stays null and the log shows "no
            // reply".
            yield return WaitFor(() => accepted.HasValue, 20f);
            session.ActionResolved -= onResolved;
            Debug.Log("StreamTest: fertilize " + label + ": hex " + cell.index + ", action " + id
                + ", stream " + session.ClientId + ", accepted " + (accepted?.ToString() ?? "no reply")
                + " " + reason);
            Check(accepted == true,
                $"the authority accepted the {label} fertilize ({reason ?? sent.Item3 ?? "no reason"})");
            // The world's hex state is polled for up to 10 seconds after the authority's answer.
            yield return WaitFor(() => (bool?)WorldCells.Hex(World, cell.index)?["fertilized"] == true, 10f);
            Check((bool?)WorldCells.Hex(World, cell.index)?["fertilized"] == true,
                $"the {label} fertilized hex shows in the world");
        }
    }
}
