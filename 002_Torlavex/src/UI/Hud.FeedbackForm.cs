/*
 * Builds and runs the in-game feedback form. It fills the form from a saved draft or the last
 * sender, keeps the chosen attachment paths in feedbackFiles with cached preview textures, and
 * saves the draft a few seconds after edits and again on close. Submitting checks the form, packs
 * a bundle off the main thread into the outbox, records it as pending and then tries to send it. A
 * send that can be retried leaves the bundle for later, while a refusal or a packing failure keeps
 * the draft. The second part adds resize grips and edges to named panels and reads each panel's
 * scale from device preferences, clamped to a range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        void OpenFeedback()
        {
            // Opening twice is a no-op, so the shared fields below are only built once per
            // opening.
            if (FeedbackOpen) return;
            var box = Box(null, "help-dialog", "glass", "feedback-dialog");
            // The dialog is kept in feedbackDialog so CloseFeedbackForTest can close this same
            // instance later.
            var dialog = feedbackDialog = new Dialog { Box = box, Backdrop = "backdrop-help", Parent = "devbar" };
            // The draft is saved first, while the fields still hold their values. Releasing the
            // thumbnails then destroys the textures made for the tiles.
            dialog.OnClose = () => {
                SaveFeedbackDraft();
                ReleaseThumbnails();
                feedbackNoticeClearAt = 0;
                FailureNotice.Clear(FeedbackSubmitNoticeKey);
                FailureNotice.Clear(FeedbackScreenshotNoticeKey);
                FailureNotice.Clear("feedback-outbox:refused");
            };
            DialogHeader(box, dialog, "FEEDBACK", "Give feedback or report a bug").tooltip = "Close: draft kept";
            var body = DialogBody(box);

            // Drafts are stored per server and world, so each destination has its own unfinished
            // report.
            var draft = FeedbackOutbox.LoadDraft(FeedbackServer, FeedbackWorld);
            var (lastName, lastEmail) = FeedbackOutbox.LastSender();
            var configured = ServerSetting.DisplayName;

            var row = Box(body, "feedback-row");
            // The name comes from the draft first, then from the configured display name, then
            // from the last sender. For example, with no draft name and an empty display name,
            // lastName is used.
            this.feedbackName = FeedbackField(row, "Name", !string.IsNullOrEmpty(draft?.Name) ? draft.Name
                : !string.IsNullOrEmpty(configured) ? configured : lastName, false);
            // The email skips the display name: it is the draft's email, or else the last
            // sender's.
            this.feedbackEmail = FeedbackField(row, "Email", !string.IsNullOrEmpty(draft?.Email) ? draft.Email : lastEmail, false);
            var compose = Box(body, "feedback-compose");
            this.feedbackText = FeedbackField(compose, "What happened? What did you expect? What should change?",
                draft?.Text ?? "", true);
            feedbackText.maxLength = 20000;
            feedbackName.maxLength = FollowedMessages;
            feedbackEmail.maxLength = 254;

            var side = Box(compose, "feedback-side");
            var attachRow = Box(side, "feedback-attach-row");
            var includeButton = (VisualElement)Btn(attachRow, "Include images…", () => IncludeFeedbackImages(),
                "dialog-button", "feedback-include");
            includeButton.tooltip = "Include images and videos";
            // The picker button is hidden while touch is active; attachments can still come from a
            // screenshot or a draft.
            Show(includeButton, !touchActive);
            this.feedbackSize = Text(attachRow, "", "feedback-size");
            var attachments = new ScrollView(ScrollViewMode.Horizontal);
            attachments.AddToClassList("feedback-attachments");
            side.Add(attachments);
            // Tiles are added to the scroll view's content container, so they scroll as one
            // horizontal row.
            this.feedbackAttachments = attachments.contentContainer;
            feedbackAttachments.AddToClassList("feedback-attachments-row");
            // feedbackFiles outlives the dialog, so it is emptied and refilled from the draft.
            // Paths no longer on disk, and duplicates, are dropped here.
            feedbackFiles.Clear();
            foreach (string file in draft?.Attachments ?? new List<string>())
                if (File.Exists(file) && !feedbackFiles.Contains(file)) feedbackFiles.Add(file);

            var noteRow = Box(body, "feedback-note-row");
            Text(noteRow, "We'll include your build, device and recent log.", "feedback-note");
            // The toggle passes whether the details are hidden now, so a click on hidden details
            // opens them and a click on shown ones closes them.
            feedbackDetailsToggle = Btn(noteRow, "Show what is sent", () => ShowFeedbackDetails(
                feedbackDetails.ClassListContains("hidden")), "feedback-link");

            // Exactly what is attached, filled in when it is expanded so it is read at that moment
            // rather than kept alive while the form is closed.
            this.feedbackDetails = Box(body, "feedback-details", "hidden");

            this.feedbackStatus = Text(body, "", "feedback-status", "hidden");

            var actions = Box(box, "dialog-actions");
            // No second Cancel button: the title bar's X does the same thing, and the draft is
            // saved either way.
            (Btn(actions, "Close", () => CloseDialog(dialog), "dialog-button")).tooltip = "Close: draft kept";
            // The returned task is not awaited; SubmitFeedback's own busy check stops a second
            // click from sending twice.
            this.feedbackSubmit = Btn(actions, "Submit", () => SubmitFeedback(), "dialog-button", "primary-button", "feedback-submit");

            // Focus goes to the text field only when touch is not active.
            if (!touchActive) dialog.Focus = feedbackText;
            dialog.Refresh = RefreshFeedback;
            // Saved a few seconds after the last change rather than on every keystroke.
            dialog.Tick = () => { if (feedbackDraftChanged && Time.unscaledTime >= nextDraftSave) SaveFeedbackDraft(); };
            // Each edit pushes the save to three seconds after it, so steady typing keeps
            // deferring it. For example, an edit at t=10 with no further edits is saved by the
            // first Tick at or after t=13.
            foreach (var field in new[] { feedbackName, feedbackEmail, feedbackText })
                field.RegisterValueChangedCallback(_ => { feedbackDraftChanged = true; nextDraftSave = Time.unscaledTime + 3; });

            // Tiles are built before the dialog opens, so attachments restored from the draft show
            // at once.
            ShowFeedbackAttachments();
            OpenDialog(dialog, SurfaceScope.App);
            if (FeedbackOutbox.PendingCount > 0)
                ShowFeedbackStatus($"{FeedbackOutbox.PendingCount} earlier report(s) are waiting on this computer. " +
                    "The game tries to send them every few minutes.", false);
            // Not awaited. It sets feedbackServerFolder when the server answers, and
            // ShowFeedbackDetails reads it whenever the details are opened.
            _ = AskFeedbackServer();
        }

        /// <summary>Path of the screenshot captured with the current feedback, null when none was.</summary>
        public string LastFeedbackShot { get; private set; }
        public bool FeedbackShotPendingForTest => feedbackShooting;
        /// <summary>Whether any page was open the last time a feedback screenshot was started.</summary>
        public bool FeedbackShotHadPage { get; private set; }

        /// <summary>
        /// Feedback with a picture of the game attached.
        /// </summary>
        void OpenFeedbackWithScreenshot()
        {
            // feedbackShooting blocks a second capture while one is still in progress.
            if (FeedbackOpen || feedbackShooting) return;
            feedbackShooting = true;
            // The first callback opens the form and records whether a page was open. If the shot
            // is still pending, it puts a progress note in the size label; the next
            // ShowFeedbackAttachments replaces that note.
            Captures.Screenshot(Captures.WholeWindow(), null, () =>
            {
                FeedbackShotHadPage = pages.Count > 0;
                OpenFeedback();
                if (feedbackShooting && feedbackSize != null) feedbackSize.text = "Adding a screenshot of the game…";
            }, (path, error) =>
            {
                // The flag is cleared before either outcome, so a failed capture does not block
                // the next try.
                feedbackShooting = false;
                if (path == null)
                {
                    // The notice is meant to clear fifteen seconds from now.
                    feedbackNoticeClearAt = Time.unscaledTime + 15;
                    FailureNotice.ReportPlayerAffecting(FeedbackScreenshotNoticeKey,
                        "Couldn't attach a screenshot of the game. Try again.", error ?? "no picture was saved.");
                    if (FeedbackOpen)
                    {
                        ShowFeedbackStatus("Couldn't attach a screenshot of the game. Try again.", true);
                        // Rebuilding the tiles also replaces the progress note left in the size
                        // label.
                        ShowFeedbackAttachments();
                    }
                    else Toast?.Show("Couldn't attach a screenshot of the game. Try again.");
                    return;
                }
                FailureNotice.Clear(FeedbackScreenshotNoticeKey);
                LastFeedbackShot = path;
                // The path is remembered even when the form has closed, but it only becomes an
                // attachment while the form is open.
                if (!FeedbackOpen) return;
                if (!feedbackFiles.Contains(path)) feedbackFiles.Add(path);
                ShowFeedbackAttachments();
                feedbackDraftChanged = true;
                // Setting the save time to now makes the next Tick save the draft with the new
                // attachment.
                nextDraftSave = Time.unscaledTime;
                // The new file may push the set past the package's limits; the problem is shown
                // but the file stays listed.
                var problem = FeedbackPackage.AttachmentProblem(feedbackFiles);
                if (problem != null) ShowFeedbackStatus(problem, true);
            });
        }

        /// <summary>
        /// Builds a labelled text field in its own row; a null value becomes empty text, and only
        /// multi-line fields get a vertical scroller.
        /// </summary>
        TextField FeedbackField(VisualElement parent, string label, string value, bool multiline)
        {
            var row = Box(parent, "feedback-field", multiline ? "feedback-field-text" : "feedback-field-short");
            Text(row, label, "feedback-label");
            var field = new TextField { value = value ?? "", multiline = multiline };
            field.AddToClassList(multiline ? "feedback-text" : "feedback-input");
            if (multiline) field.verticalScrollerVisibility = ScrollerVisibility.Auto;
            row.Add(field);
            return field;
        }

        /// <summary>
        /// Takes a snapshot of the form. Name and email are trimmed but the text is not, and ToList
        /// copies the paths so later edits to feedbackFiles leave the snapshot unchanged.
        /// </summary>
        FeedbackDraft CurrentFeedbackDraft() => new FeedbackDraft
        {
            Name = feedbackName?.value?.Trim() ?? "", Email = feedbackEmail?.value?.Trim() ?? "",
            Text = feedbackText?.value ?? "", Attachments = feedbackFiles.ToList()
        };

        /// <summary>
        /// Returns early when the form was never built. The flag is cleared before saving, so a
        /// save that reports a problem shows one toast and is not repeated on every Tick.
        /// </summary>
        void SaveFeedbackDraft()
        {
            if (feedbackText == null) return;
            feedbackDraftChanged = false;
            var problem = FeedbackOutbox.SaveDraft(FeedbackServer, FeedbackWorld, CurrentFeedbackDraft());
            if (problem != null) Toast?.Show(problem);
        }

        /// <summary>
        /// Feedback takes images and videos only; anything else chosen is left out and named.
        /// </summary>
        void IncludeFeedbackImages()
        {
            // The capture folder is created first so the chooser can start in it.
            Directory.CreateDirectory(Captures.Folder);
            // A test override replaces the native panel when one is set; a null result means no
            // chooser exists on this platform.
            var paths = FeedbackPickerOverride != null ? FeedbackPickerOverride(Captures.Folder)
                : NativeCapture.OpenPanel(Captures.Folder, "Choose screenshots or videos to include with your feedback.");
            if (paths == null)
            {
                ShowFeedbackStatus($"This platform has no file chooser here. Your captures are in {Captures.Folder}.", true);
                return;
            }
            var notImages = new List<string>();
            foreach (string file in paths)
            {
                // TypeOf returns null for anything that is not an image or video, and those files
                // are only named in the message.
                if (FeedbackPackage.TypeOf(file) == null) { notImages.Add(Path.GetFileName(file)); continue; }
                if (!feedbackFiles.Contains(file)) feedbackFiles.Add(file);
            }
            ShowFeedbackAttachments();
            feedbackDraftChanged = true;
            nextDraftSave = Time.unscaledTime;
            // The left-out message takes precedence; the size or count check is only reported when
            // every chosen file was accepted.
            if (notImages.Count > 0)
                ShowFeedbackStatus($"Only images and videos can be attached. Left out: {string.Join(", ", notImages)}.", true);
            else if (FeedbackPackage.AttachmentProblem(feedbackFiles) is { } why)
                ShowFeedbackStatus(why, true);
        }

        /// <summary>
        /// The attachments as small tiles: a preview where there is one, the file name either way,
        /// in a single scrolling row rather than a pile-up of full-width lines. A clip has no
        /// preview and says so with its type instead.
        /// </summary>
        void ShowFeedbackAttachments()
        {
            // The row is rebuilt from scratch each time, over a copy of the list, so a remove
            // handler can change feedbackFiles safely.
            feedbackAttachments.Clear();
            foreach (string path in feedbackFiles.ToList())
            {
                var tile = Box(feedbackAttachments, "feedback-tile");
                tile.name = "feedback-tile";
                var thumb = Box(tile, "feedback-thumb");
                // Videos get a text label; images use the cached thumbnail, and an unreadable
                // image leaves the tile blank.
                if (FeedbackPackage.IsVideo(path)) Text(thumb, "▶ video", "feedback-thumb-video");
                else if (Thumbnail(path) is { } png) thumb.style.backgroundImage = png;
                bool present = File.Exists(path);
                Text(tile, Path.GetFileName(path), "feedback-tile-name");
                // A path whose file is gone shows "missing" instead of a size.
                Text(tile, present ? FeedbackPackage.Megabytes(new FileInfo(path).Length) : "missing", "feedback-tile-size");
                var remove = (VisualElement)Btn(tile, "×", () =>
                {
                    // nextDraftSave is left unchanged, so the save happens on the next Tick if
                    // that time has passed, or else at the time already set.
                    feedbackFiles.Remove(path); ReleaseThumbnail(path); ShowFeedbackAttachments(); feedbackDraftChanged = true;
                }, "feedback-remove");
                remove.tooltip = "Remove";
            }
            // Newly built elements need picking and fonts applied, just as the details pane does
            // below.
            SetPicking(feedbackAttachments);
            UiFonts.Apply(feedbackAttachments);
            // Only files still on disk count toward the total.
            long bytes = feedbackFiles.Where(File.Exists).Sum(p => new FileInfo(p).Length);
            // For example, two files read "2 file(s), <their total> of <limit>", with both sizes
            // written by Megabytes.
            feedbackSize.text = feedbackFiles.Count == 0 ? "No images or videos yet."
                : $"{feedbackFiles.Count} file(s), {FeedbackPackage.Megabytes(bytes)} " +
                  $"of {FeedbackPackage.Megabytes(59768832L)}";
            // Open details list the attachments too, so they are refilled to match the new set.
            if (feedbackDetails != null && !feedbackDetails.ClassListContains("hidden")) ShowFeedbackDetails(true);
        }

        /// <summary>A preview texture for an image file, null for anything else or anything unreadable.</summary>
        Texture2D Thumbnail(string path)
        {
            // Only successful loads are cached, so an unreadable file is tried again on every
            // rebuild.
            if (feedbackThumbnails.TryGetValue(path, out var existing)) return existing;
            try
            {
                // Files larger than 41943040 bytes get no preview; any exception while reading
                // also yields null.
                if (!File.Exists(path) || new FileInfo(path).Length > 41943040L) return null;
                var bytes = File.ReadAllBytes(path);
                // A 2×2 texture is only a starting size: LoadImage resizes it to the decoded
                // image, and a failed load destroys it at once.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Feedback thumbnail" };
                if (!ImageConversion.LoadImage(texture, bytes)) { Destroy(texture); return null; }
                return feedbackThumbnails[path] = texture;
            }
            catch { return null; }
        }

        void ReleaseThumbnail(string path)
        {
            // Removes the cache entry and destroys its texture together, so no texture is left
            // without an owner.
            if (feedbackThumbnails.Remove(path, out var texture) && texture != null) Destroy(texture);
        }

        void ReleaseThumbnails()
        {
            // Destroys every cached preview and empties the cache; the next rebuild loads them
            // again.
            foreach (var texture in feedbackThumbnails.Values) if (texture != null) Destroy(texture);
            feedbackThumbnails.Clear();
        }

        /// <summary>
        /// Hiding only changes visibility and the toggle's label; the contents are rebuilt each
        /// time the pane opens.
        /// </summary>
        void ShowFeedbackDetails(bool open)
        {
            Show(feedbackDetails, open);
            feedbackDetailsToggle.text = open ? "Hide what is sent" : "Show what is sent";
            if (!open) return;
            feedbackDetails.Clear();
            // Recomputed on open, so what is shown is what would be read if Submit were pressed
            // at that moment.
            var metadata = FeedbackMetadata.Collect(bootstrap, controller, SiteMode);
            // Describe turns the collected metadata and the current attachment paths into one line
            // each.
            foreach (string line in FeedbackMetadata.Describe(metadata, 500, feedbackFiles))
                Text(feedbackDetails, line, "feedback-detail");
            Text(feedbackDetails, "The team's issue shows your name, not your email.", "feedback-detail");
            var links = Box(feedbackDetails, "feedback-links");
            Btn(links, "Open this computer's copies", () => OpenFolder(FeedbackOutbox.Folder), "feedback-link");
            // The server link appears only once AskFeedbackServer has received a folder name.
            if (feedbackServerFolder != null)
                Btn(links, "Open the server's feedback folder", () => OpenFolder(feedbackServerFolder),
                    "feedback-link", "feedback-server-folder");
            SetPicking(feedbackDetails);
            UiFonts.Apply(feedbackDetails);
        }

        static void OpenFolder(string folder)
        {
            Directory.CreateDirectory(folder);
            if (FeedbackOpenFolderOverride != null) FeedbackOpenFolderOverride(folder);
            else Application.OpenURL(new Uri(folder + Path.DirectorySeparatorChar).AbsoluteUri);
        }

        /// <summary>
        /// The server's inbox folder, named by the server rather than guessed at. Asked only when
        /// feedback goes to the session's own server.
        /// </summary>
        async Task AskFeedbackServer()
        {
            // Reset first, so a folder from an earlier session is never offered.
            var session = controller.Session;
            feedbackServerFolder = null;
            // Asked only when feedback goes to the session's own server, that is when the outbox
            // destination equals the client's base URL.
            if (session?.Client == null || FeedbackOutbox.Destination(session.Client) != session.Client.BaseUrl) return;
            try
            {
                var response = await session.Client.GetAccountRouteAsync("feedback", session.Stopping);
                // The folder name is taken from the response's "folder" value; any failure is only
                // logged, and the link stays hidden.
                feedbackServerFolder = (string)response["folder"];
            }
            catch (Exception e) { Debug.Log($"Feedback: GET /feedback failed ({e.Message})."); }
        }

        /// <summary>
        /// Shows one status line. Problems get the "problem" class.
        /// </summary>
        void ShowFeedbackStatus(string text, bool problem)
        {
            feedbackStatus.text = text;
            feedbackStatus.EnableInClassList("problem", problem);
            // "success" needs all three conditions: not a problem, a known LastFeedbackId, and
            // text starting with "Sent".
            feedbackStatus.EnableInClassList("success", !problem && LastFeedbackId != null && text.StartsWith("Sent"));
            // Empty text hides the line.
            Show(feedbackStatus, !string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Also used as the dialog's Refresh. Without a built Submit button it does nothing.
        /// </summary>
        void RefreshFeedback()
        {
            if (feedbackSubmit == null) return;
            feedbackSubmit.SetEnabled(!feedbackBusy);
            feedbackSubmit.text = feedbackBusy ? "Sending…" : "Submit";
        }

        /// <summary>
        /// Order: check the form, pack the bundle and record it in the outbox, then send. Any
        /// failure after packing leaves the bundle on disk.
        /// </summary>
        async Task SubmitFeedback()
        {
            if (feedbackBusy) return;
            var draft = CurrentFeedbackDraft();
            if (draft.Empty) { ShowFeedbackStatus("Write something or attach a picture before you submit.", true); return; }
            // Email is optional. When given, it needs exactly one @ with no whitespace: "a@b"
            // passes, while "a@b@c" and "a b@c" fail.
            if (draft.Email.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(draft.Email, @"^[^\s@]+@[^\s@]+$"))
            { ShowFeedbackStatus("That email address doesn't look right. Fix it, or leave it empty.", true); return; }
            var refused = FeedbackPackage.AttachmentProblem(draft.Attachments);
            if (refused != null) { ShowFeedbackStatus(refused, true); return; }

            // Busy is set before the first await, so the button shows "Sending…" and further
            // clicks return early.
            feedbackBusy = true;
            RefreshFeedback();
            ShowFeedbackStatus("Packing…", false);
            // Destination and token are captured before any await, so the report goes where it was
            // started even if the session changes meanwhile.
            var server = FeedbackServer;
            var world = FeedbackWorld;
            var client = controller.Session?.Client;
            var destination = FeedbackOutbox.Destination(client);
            // The session's stop token is used when there is a session; otherwise the component's
            // destroy token.
            var cancel = controller.Session?.Stopping ?? destroyCancellationToken;
            try
            {
                // Metadata and log tail are collected on the main thread, the package is written
                // off it, and all is packed before any byte leaves the machine.
                var metadata = FeedbackMetadata.Collect(bootstrap, controller, SiteMode);
                // The log tail is limited to 500 lines and 256 KiB.
                string log = FeedbackMetadata.LogTail(500, 256 * 1024);
                var now = DateTime.Now;
                // Only the writing runs off the main thread; the values it uses were all collected
                // above.
                var (bundle, id) = await Task.Run(() => FeedbackPackage.Write(draft, metadata, log,
                    FeedbackOutbox.PendingFolder, now, "Feedback"));
                // From here the bundle is in the outbox and the draft is cleared, so the paths
                // below that fail save the draft again.
                FeedbackOutbox.RecordPending(bundle, destination, world, id);
                FeedbackOutbox.RememberSender(draft.Name, draft.Email);
                FeedbackOutbox.ClearDraft(server, world);

                ShowFeedbackStatus("Sending…", false);
                // The result is either Sent, Retry (the bundle stays for later) or refused.
                var result = await FeedbackOutbox.SendAsync(destination, client, bundle, cancel);
                if (result.Sent)
                {
                    // LastFeedbackId is set before the status so ShowFeedbackStatus gives it the
                    // success class.
                    LastFeedbackId = result.Id;
                    feedbackNoticeClearAt = 0;
                    FailureNotice.Clear(FeedbackSubmitNoticeKey);
                    FailureNotice.Clear(FeedbackScreenshotNoticeKey);
                    ShowFeedbackStatus($"Sent. Thank you! The team's reference is {result.Id}.", false);
                    Toast?.Show("Feedback sent. Thank you!");
                    ClearFeedbackForm();
                }
                else if (result.Retry)
                {
                    // The bundle stays in the outbox and goes by itself later.
                    ShowFeedbackStatus(result.Problem, true);
                    // The form is cleared because the bundle in the outbox already holds the
                    // report.
                    ClearFeedbackForm();
                }
                else
                {
                    // Refused: the draft is saved again so the text is not lost.
                    ShowFeedbackStatus("The server refused the feedback: " + result.Problem, true);
                    // The form keeps its contents as well, so the player can change the report and
                    // submit it again.
                    FeedbackOutbox.SaveDraft(server, world, draft);
                }
            }
            catch (OperationCanceledException)
            {
                // The form went with the world; the bundle stays on this computer.
                ShowFeedbackStatus("Sending stopped because the game left this world. Your feedback is kept on this computer.", true);
                // The pending notice is synced with the pending folder, which now holds this
                // bundle.
                FeedbackOutbox.SyncPendingNotice(FeedbackOutbox.PendingFolder);
            }
            catch (Exception e)
            {
                feedbackNoticeClearAt = Time.unscaledTime + 15;
                // Logs the failure and gets the sentence to show in the form.
                var reason = ReportFeedbackSubmitFailure(e);
                ShowFeedbackStatus(reason, true);
                // Covers a packing failure too: Submit's Task.Run has no other catch here.
                FeedbackOutbox.SaveDraft(server, world, draft);
            }
            finally
            {
                // Runs on every path, so the button always comes back.
                feedbackBusy = false;
                RefreshFeedback();
            }
        }

        void ClearFeedbackForm()
        {
            // SetValueWithoutNotify does not trigger the change callback, so no draft save is
            // scheduled. Name and email stay for the next report.
            feedbackText.SetValueWithoutNotify("");
            feedbackFiles.Clear();
            ReleaseThumbnails();
            ShowFeedbackAttachments();
            feedbackDraftChanged = false;
        }

        /// <summary>
        /// Logs a failed report once and returns the sentence shown in the form for it. Wording a
        /// player can repair (the size guard's own message) is shown as is; anything else is shown
        /// reworded and kept whole in the log.
        /// </summary>
        internal static string ReportFeedbackSubmitFailure(Exception error)
        {
            // Only an InvalidOperationException with a non-blank message is shown as it is;
            // anything else gets the generic sentence.
            string shown = error is InvalidOperationException && !string.IsNullOrWhiteSpace(error.Message)
                ? error.Message : "Your feedback couldn't be packed. Try again.";
            FailureNotice.ReportPlayerAffecting(FeedbackSubmitNoticeKey, shown, error?.ToString());
            return shown;
        }

        /// <summary>
        /// Test hooks that open and close the form without the UI.
        /// </summary>
        public void OpenFeedbackForTest() => OpenFeedback();
        public void CloseFeedbackForTest() { if (FeedbackOpen) CloseDialog(feedbackDialog); }

        // ── Resizable panels ────────────────────────────────────────────────────────────────────
        // Panels get grips to resize them; the chosen size is written to the device so it is
        // still there after a restart.

        Resizable Resized(string name) => resizables.Find(p => p.Name == name);

        /// <summary>
        /// Registers each panel by name. The coach panel reads the mission panel's saved scale, the
        /// dev bar follows the tray, and the dev panel follows the dev bar.
        /// </summary>
        void BuildResizing()
        {
            workspace = hud.Q(null, "workspace");
            var bar = dockRow.Q(null, "action-dock");
            var icons = bar.Q(null, "toolbar");
            // Tray: scaled about its bottom centre, with grips at the top-left and top-right
            // corners.
            Add("tray", bar, icons, new Vector2(0.5f, 1f), new[] { (0f, 0f), (1f, 0f) });
            // Mission and coach cards: scaled about the top-left, with one grip at the
            // bottom-right.
            Add("mission", ContextColumn, missionCard, Vector2.zero, new[] { (1f, 1f) });
            Add("coach", ContextColumn, coachCard, Vector2.zero, new[] { (1f, 1f) });
            // Until this panel has chosen one of its own, it opens at the mission card's size rather
            // than the default.
            if (!HasSavedScale("coach"))
            {
                var coach = Resized("coach");
                // The saved scale is clamped by ReadScale; a coach panel that was not added is
                // left alone.
                if (coach != null) coach.Scale = SavedScale("mission");
            }
            // Inspector: scaled about the top-right, with a grip at the bottom-left.
            Add("inspector", inspectorColumn, statusPanel, new Vector2(1f, 0f), new[] { (0f, 1f) });
            // Follows the tray rather than taking a size of its own unless its own has been saved.
            var devBar = Add("devbar", developerBar, developerBar, Vector2.up, System.Array.Empty<(float, float)>(), false);
            if (devBar != null)
            {
                devBar.Follows = "tray";
                devBar.FollowsShown = true;
                // Own is true only once DevBarScaleKey exists; without it the scale is 1.
                devBar.Own = HasKey(DevBarScaleKey);
                devBar.Scale = devBar.Own ? ReadScale(DevBarScaleKey, 1f) : 1f;
                AddEdge(devBar);
            }
            // Any value saved under the common prefix for "devbar" is removed, since its scale is
            // read from DevBarScaleKey.
            if (HasSavedScale("devbar")) ForgetScale("devbar");
            var dev = Add("dev", devPanel, devPanel, Vector2.zero, System.Array.Empty<(float, float)>(), false);
            // The dev panel has no handles and never keeps a size of its own.
            if (dev != null) { dev.Follows = "devbar"; dev.Own = false; }
        }

        /// <summary>
        /// A panel with one grip per corner given. <paramref name="saved"/> reads the size saved on
        /// the device; without it the panel starts at normal size.
        /// </summary>
        Resizable Add(string name, VisualElement target, VisualElement frame, Vector2 origin,
            (float ax, float ay)[] corners, bool saved = true)
        {
            // Returns null when either element is missing, so callers check the result before
            // using it.
            if (target == null || frame == null) return null;
            var panel = new Resizable { Name = name, Target = target, Frame = frame, Origin = origin,
                Scale = saved ? SavedScale(name) : 1f };
            // Each corner places a grip: ax above 0.5 pins it right, otherwise left; ay above 0.5
            // pins it bottom, otherwise top. For example, (1,0) is the top-right.
            foreach (var (ax, ay) in corners)
            {
                var grip = new VisualElement
                {
                    name = "resize-" + name, tooltip = "Drag: resize panel · double-click: normal size"
                };
                grip.AddToClassList("resize-grip");
                grip.AddToClassList("pickable");
                grip.AddToClassList("on-parent");
                grip.style.position = Position.Absolute;
                grip.pickingMode = PickingMode.Position;
                if (ax > 0.5f) grip.style.right = 0; else grip.style.left = 0;
                if (ay > 0.5f) grip.style.bottom = 0; else grip.style.top = 0;
                // The grip icon is mirrored to match the corner it sits in.
                grip.Add(VectorIcon.Grip(12f, ax > 0.5f, ay > 0.5f));
                Hook(panel, grip);
                // Added through hierarchy, so the grip sits on the frame itself rather than in its
                // content container.
                frame.hierarchy.Add(grip);
                panel.Grips.Add(grip);
            }
            resizables.Add(panel);
            return panel;
        }

        /// <summary>
        /// A vertical-only handle on the panel's edge.
        /// </summary>
        void AddEdge(Resizable panel)
        {
            // Builds a full-edge handle. Marking the panel Vertical gives it the vertical resize
            // cursor while it is being dragged.
            var edge = new VisualElement
            {
                name = "resize-" + panel.Name + "-edge",
                tooltip = "Drag: resize Dev bar · double-click: normal size"
            };
            edge.AddToClassList("resize-edge");
            edge.AddToClassList("pickable");
            edge.AddToClassList("on-parent");
            edge.pickingMode = PickingMode.Position;
            // Tracks which edge is under the pointer, for the resize cursor.
            edge.RegisterCallback<PointerEnterEvent>(_ => edgeHovered = edge);
            // Only clears the hover when this edge is still the recorded one, so moving onto
            // another edge is not undone.
            edge.RegisterCallback<PointerLeaveEvent>(_ => { if (edgeHovered == edge) edgeHovered = null; });
            panel.Vertical = true;
            Hook(panel, edge);
            panel.Frame.hierarchy.Add(edge);
            panel.Grips.Add(edge);
        }

        /// <summary>
        /// Down, move and up route to the shared resize methods, each given the handle that fired.
        /// </summary>
        void Hook(Resizable panel, VisualElement handle)
        {
            handle.RegisterCallback<PointerDownEvent>(e => StartResize(panel, handle, e));
            handle.RegisterCallback<PointerMoveEvent>(e => MoveResize(handle, e));
            handle.RegisterCallback<PointerUpEvent>(e => EndResize(handle, e));
            // Capture lost for any other reason
            handle.RegisterCallback<PointerCaptureOutEvent>(_ => { if (resetAtRelease == panel) resetAtRelease = null; });
        }

        /// <summary>
        /// No cursor on touch. Otherwise it is vertical while dragging a vertical panel, or while
        /// an attached edge is hovered and the developer bar is shown.
        /// </summary>
        string ResizeCursor =>
            touchActive ? null
            : dragging != null && dragging.Vertical || (edgeHovered?.panel != null && !developerBar.ClassListContains("hidden"))
                ? "resize-vertical" : null;

        // Saved panel scales live on the device under one prefix; reads that throw fall back to
        // the default.
        static float SavedScale(string name) => ReadScale("Torlavex.PanelScale." + name, 1f);
        /// <summary>
        /// Saved values are clamped to 0.6–2.5, so a stored 3 reads as 2.5. A read that throws
        /// returns the fallback unclamped.
        /// </summary>
        static float ReadScale(string key, float fallback)
        {
            try { return Mathf.Clamp(DevicePrefs.GetFloat(key, fallback), 0.6f, 2.5f); }
            catch (Exception) { return fallback; }
        }
        static bool HasSavedScale(string name) => HasKey("Torlavex.PanelScale." + name);
        /// <summary>
        /// A failing lookup counts as no saved key, so the default size is used.
        /// </summary>
        static bool HasKey(string key)
        {
            try { return DevicePrefs.HasKey(key); } catch (Exception) { return false; }
        }
        static void ForgetScale(string name) => ForgetKey("Torlavex.PanelScale." + name);
    }
}
