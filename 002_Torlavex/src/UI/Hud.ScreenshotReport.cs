/*
 * Builds, fills and sizes the effect lines under verb buttons, and runs the flow that sends a
 * screenshot or clip report. Each effect line is built once, filled by RenderEffectLine on every
 * update, and refitted by FitEffectLine when its geometry changes. On the frame layout,
 * GrowRazeLine handles split raze lines instead of the usual fitting. A screenshot starts from a
 * button or hotkey; once both stills exist, it opens the send dialog directly. A clip records
 * until stopped; the recorder then stores its result in finishedClip, and TickReports opens the
 * dialog once no other dialog is open. The test accessors read the same fields the flow writes:
 * reportCapture, reportGrabbing, finishedClip, clipMetadata and mobileReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Presentation;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Looks up the button stored under the key (verb, -1); returns null when there is none.
        /// </summary>
        public Button VerbButton(Verb verb) => verbButtons.TryGetValue((verb, -1), out var button) ? button : null;

        // The line under a verb button that tells what the verb would do. Razing splits it
        // into one part per resource it yields, each with its icon.
        private EffectLine BuildEffectLine(VisualElement parent, Verb verb, float iconSize)
        {
            // The root starts with the "hidden" class, so the line stays out of sight until
            // RenderEffectLine shows it.
            var line = new EffectLine { Root = Box(parent, "verb-effect", "verb-effect-" + verb.ToString().ToLowerInvariant(), "hidden") };
            line.Root.name = "verb-effect-" + verb.ToString().ToLowerInvariant();
            // Every piece of the line ignores picking, so pointer events reach the button
            // underneath.
            line.Root.pickingMode = PickingMode.Ignore;
            // Plain carries the effect words for every case except a raze that reports a gain.
            line.Plain = Text(line.Root, "", "verb-effect-text", "tabular");
            line.Plain.pickingMode = PickingMode.Ignore;
            UiFonts.Apply(line.Plain);
            if (verb == Verb.Raze)
            {
                // RenderEffectLine maps "wood" to the Wood fields of the gain and every other name
                // to the GreenWaste fields, so these two names must match that test.
                foreach (var resource in new[] { "wood", "clippings" })
                {
                    var part = Box(line.Root, "verb-effect-part");
                    part.pickingMode = PickingMode.Ignore;
                    var amount = Text(part, "", "verb-effect-text", "tabular");
                    amount.pickingMode = PickingMode.Ignore;
                    UiFonts.Apply(amount);
                    var icon = ResourceIcon(resource, iconSize);
                    icon.AddToClassList("verb-effect-icon");
                    icon.pickingMode = PickingMode.Ignore;
                    part.Add(icon);
                    // A part refits the whole line when its own size changes, for example when its
                    // amount text gets longer.
                    part.RegisterCallback<GeometryChangedEvent>(_ => FitEffectLine(line));
                    line.Parts.Add((resource, part, amount));
                }
            }
            line.Root.RegisterCallback<GeometryChangedEvent>(_ => FitEffectLine(line));
            return line;
        }

        // Shows the verb's effect words, or, for a raze with a gain, the amount of each
        // resource that would be added.
        private void RenderEffectLine(EffectLine line, VerbView view, bool shown)
        {
            // Verbs that have no line pass null here.
            if (line == null) return;
            var visible = shown && !string.IsNullOrEmpty(view?.Effect);
            // Words is cleared whenever the line is hidden; the test accessors read it.
            line.Words = visible ? view.Effect : null;
            Show(line.Root, visible);
            if (!visible) return;
            line.Root.EnableInClassList("verb-effect-short", view.EffectShort);
            var gain = view.Gain;
            // Plain and the parts exclude each other: Plain shows only when there is no gain. Text
            // is assigned only when it changes, to avoid needless relayout.
            Show(line.Plain, !gain.HasValue);
            if (!gain.HasValue && line.Plain.text != view.Effect) line.Plain.text = view.Effect;
            foreach (var (resource, part, amount) in line.Parts)
            {
                var total = resource == "wood" ? gain?.Wood ?? 0L : gain?.GreenWaste ?? 0L;
                var added = resource == "wood" ? gain?.WoodAdded ?? 0L : gain?.GreenWasteAdded ?? 0L;
                // A part shows only when both its total and its added amount are positive.
                // Example: Wood 12 and WoodAdded 8 give "+" plus RazeGain.Short(8) with
                // "verb-effect-full" set, because 8 < 12. GreenWaste 0 keeps the clippings part
                // hidden.
                var open = gain.HasValue && total > 0L && added > 0L;
                Show(part, open);
                if (!open) continue;
                var text = "+" + RazeGain.Short(added);
                if (amount.text != text) amount.text = text;
                part.EnableInClassList("verb-effect-full", added < total);
            }
            // Fits straight away as well, because geometry events fire only when the layout
            // actually changes.
            FitEffectLine(line);
        }

        // Keep the line centred under its button where it can be, shrink it when it does not
        // fit, and keep it clear of the gear beside it.
        private void FitEffectLine(EffectLine line)
        {
            var root = line.Root;
            var parent = root.parent;
            // Before the first layout pass the width is NaN. The geometry callbacks call this
            // again once sizes exist.
            if (parent == null || float.IsNaN(root.layout.width)) return;
            var box = root.layout;
            var left = parent.contentRect.xMin;
            var right = parent.contentRect.xMax;
            var centre = box.center.x;
            var gear = parent.Q(null, "verb-gear");
            // The gear narrows the right edge only when it is displayed, laid out, overlapping the
            // line vertically, and starting right of the line's centre. The 3-unit gap keeps the
            // line off it.
            if (gear != null && gear.resolvedStyle.display != DisplayStyle.None && !float.IsNaN(gear.layout.width)
                && gear.layout.yMin < box.yMax && gear.layout.yMax > box.yMin && gear.layout.xMin > centre)
                right = Mathf.Min(right, gear.layout.xMin - 3f);
            // need is the natural width of the visible, laid-out children, counting their
            // horizontal margins.
            var need = 0f;
            foreach (var child in root.Children())
                if (child.resolvedStyle.display != DisplayStyle.None && !float.IsNaN(child.layout.width))
                    need += child.layout.width + child.resolvedStyle.marginLeft + child.resolvedStyle.marginRight;
            // Split raze lines on the frame layout are sized by GrowRazeLine. When it returns
            // true, the centring below is skipped.
            if (Frame5 && line.Parts.Count > 0 && GrowRazeLine(line, parent.layout.width, need)) return;
            // room is the smaller distance from the centre to either edge, so the line can stay
            // centred within twice that width.
            var room = Mathf.Min(centre - left, right - centre);
            // Shrinks to fit twice the room, but no further than 0.75. Example: left 0, right 90,
            // centre 50 gives room 40. A need of 100 is over 80, so scale is max(0.75, 0.8) = 0.8.
            var scale = need > 0f && 2f * room < need ? Mathf.Max(0.75f, 2f * room / need) : 1f;
            // If the line is still wider than the whole span, it may shrink down to 0.6. Example:
            // span 90 and need 140 give 105 at 0.75, so scale becomes max(0.6, 0.643) = 0.643.
            if (need * scale > right - left && right > left) scale = Mathf.Max(0.6f, (right - left) / need);
            var width = need * scale;
            // Clamps the centre so the scaled line stays inside left and right, and rounds the
            // shift to quarter units. Example: width 80, left 0, right 70, centre 50 gives max(40,
            // min(50, 30)) = 40, so the shift is -10. When the line is wider than the span, the
            // left edge wins.
            var shift = Mathf.Round((Mathf.Max(left + width / 2f, Mathf.Min(centre, right - width / 2f)) - centre) * 4f) / 4f;
            // Style is written only past small thresholds, so repeated fits do not keep rewriting
            // the same values.
            if (Mathf.Abs(root.resolvedStyle.scale.value.x - scale) > 0.005f) root.style.scale = new Scale(new Vector3(scale, scale, 1f));
            if (Mathf.Abs(root.resolvedStyle.translate.x - shift) > 0.1f) root.style.translate = new Translate(shift, 0f);
        }

        // On the frame layout a split raze line may reach past its cell by up to one pitch.
        // Returns false when the line is plain and the usual fitting applies.
        private bool GrowRazeLine(EffectLine line, float disc, float need)
        {
            var root = line.Root;
            // The line is split when Plain is hidden, which RenderEffectLine does only when a gain
            // is shown.
            var split = line.Plain.resolvedStyle.display == DisplayStyle.None;
            var sizes = tabletActive ? Frame5Layout.Tablet : Frame5Layout.Phone;
            var pitch = sizes.Pitch;
            // Every line sits 2 units left. A split line also moves left by however far it
            // overflows the disc, capped at one pitch. Example: disc 60, need 75, pitch 40 gives
            // -2 - 15 = -17.
            var offset = -2f - (split ? Mathf.Clamp(need - disc, 0f, pitch) : 0f);
            if (Mathf.Abs(root.resolvedStyle.left - offset) > 0.25f) root.style.left = offset;
            // A plain line keeps the -2 offset just set, then goes through the usual fitting.
            if (!split) return false;
            // A split line may span the disc plus one pitch plus 4 before it shrinks, but no
            // further than 0.6. Example: disc 60 and pitch 40 give a limit of 104, so a need of
            // 130 gives scale 0.8.
            var scale = need > disc + pitch + 4f ? Mathf.Max(0.6f, (disc + pitch + 4f) / need) : 1f;
            if (Mathf.Abs(root.resolvedStyle.scale.value.x - scale) > 0.005f) root.style.scale = new Scale(new Vector3(scale, scale, 1f));
            // Clears any shift left by the usual fitting, since the offset above now places the
            // line.
            if (Mathf.Abs(root.resolvedStyle.translate.x) > 0.1f) root.style.translate = new Translate(0f, 0f);
            return true;
        }

        /// <summary>
        /// An effect is shown only for an existing button that is not tutorial-locked, in a cell
        /// that is either absent or not locked.
        /// </summary>
        private bool EffectOpen(VisualElement cell, VisualElement button) =>
            button != null && !button.ClassListContains(TutorialLockedClass) && (cell == null || !cell.ClassListContains(TutorialLockedClass));

        /// <summary>
        /// Touch layouts keep their lines in frCells; the desk layout keeps them in deskEffects.
        /// </summary>
        private EffectLine EffectLineOf(Verb verb)
        {
            if (!touchActive) return deskEffects.TryGetValue(verb, out var line) ? line : null;
            return frCells.TryGetValue(verb, out var cell) ? cell.Effect : null;
        }

        public VisualElement VerbEffectForTest(Verb verb)
        {
            var line = EffectLineOf(verb);
            if (line == null || line.Root.panel == null) return null;
            // Walks up through every ancestor. A hidden class, display none or hidden visibility
            // anywhere in the chain counts as not shown, as does a line detached from a panel.
            for (var element = line.Root; element != null; element = element.parent)
                if (element.ClassListContains("hidden") || element.resolvedStyle.display == DisplayStyle.None || element.resolvedStyle.visibility == Visibility.Hidden)
                    return null;
            return line.Root;
        }

        public string VerbEffectWordsForTest(Verb verb) => VerbEffectForTest(verb) == null ? null : EffectLineOf(verb).Words;

        public IReadOnlyList<string> VerbEffectPartsForTest(Verb verb)
        {
            if (VerbEffectForTest(verb) == null) return new List<string>();
            var line = EffectLineOf(verb);
            // Returns Plain's text when Plain is shown. Otherwise it returns each visible part as
            // amount and resource, such as "+8 wood".
            if (!line.Plain.ClassListContains("hidden")) return new List<string> { line.Plain.text };
            return line.Parts.Where(p => !p.Item2.ClassListContains("hidden")).Select(p => p.Item3.text + " " + p.Item1).ToList();
        }

        /// <summary>
        /// Each entry is the verb, then its words, with " (short)" added when the short class is
        /// set.
        /// </summary>
        public IReadOnlyList<string> VerbEffectTexts => EffectVerbs
            .Where(v => VerbEffectForTest(v) != null)
            .Select(v => $"{v} {EffectLineOf(v).Words}{(EffectLineOf(v).Root.ClassListContains("verb-effect-short") ? " (short)" : "")}")
            .ToList();

        public Button DeselectButton => deselectButton;
        public string ActionLineText => actionLine?.text;
        public string ActionTitleText => actionTitle?.Text;

        /// <summary>
        /// The dialog counts as open only while it is still in the dialogs list.
        /// </summary>
        public bool ReportDialogOpen => reportDialog != null && dialogs.Contains(reportDialog);
        public bool ReportGrabbing => reportGrabbing;
        public bool HasFinishedClipForTest => finishedClip != null;
        public string LastReportId { get; private set; }
        public string LastReportProblem { get; private set; }
        public string LastReportPackage { get; private set; }
        public bool ReportSending { get; private set; }
        public bool ClipChipShown => clipChip != null && !clipChip.ClassListContains("hidden");
        public Button ClipChipForTest => clipChip;
        public TextField ReportNoteField => reportNote;
        public bool ReportShowsInterface => reportCapture?.Interface ?? false;
        public bool ReportMobileOpen => mobileReport != null && ReportDialogOpen;
        public int ReportStepForTest => mobileReport?.Step ?? 0;
        /// <summary>
        /// Settled means no swipe is running and the slide has come within 0.005 of the current
        /// step.
        /// </summary>
        public bool ReportStepSettledForTest => mobileReport == null ||
            (!mobileReport.Swiping && !mobileReport.Step2Swiping &&
             Mathf.Abs(mobileReport.SlideProgress - mobileReport.Step) < 0.005f);
        public float ReportZoomForTest => mobileReport?.Zoom ?? 1f;
        public Vector2 ReportPanForTest => mobileReport?.Pan ?? Vector2.zero;

        // The two ways to send: a screenshot or a clip.
        void BuildSendButtons(VisualElement row)
        {
            // The buttons call the same methods the hotkeys call.
            sendShotButton = Btn(row, "Send screenshot", SendScreenshot, "capture-button", "capture-send-shot", "w6");
            sendShotButton.tooltip = "Send screenshot: the game, its build, place and log to the team (⌘⇧P)";
            recordClipButton = Btn(row, "", ToggleClip, "capture-button", "capture-send-clip", "w6");
            recordClipButton.tooltip = "Record clip: up to 30 s of the game, then send it to the team (⌘⇧R)";
            // The label is a separate child so that TickReports can rewrite it each frame.
            recordClipLabel = Text(recordClipButton, "Record clip");
        }

        // The toast that does not expire, for as long as the clip records or is finishing.
        void RegisterClipChip()
        {
            // The chip starts hidden. Surfaces shows it through SetShown whenever Wanted is true,
            // which covers both recording and finishing.
            clipChip = Btn(overlayLayer, "", ToggleClip, "clip-chip", "hidden");
            clipChip.name = "clip-chip";
            clipChip.tooltip = "Stop the clip and send it (⌘⇧R)";
            // Pass-through: the dot and the text are inside the button, and clicking them
            // must still stop the recording.
            Box(clipChip, "clip-chip-dot").pickingMode = PickingMode.Ignore;
            Text(clipChip, "", "clip-chip-text", "mono").pickingMode = PickingMode.Ignore;
            clipChipSurface = Surfaces.Register(new Surface
            {
                Id = "clip-chip",
                Kind = SurfaceKind.Notice, Scope = SurfaceScope.Field,
                Attach = SurfaceAttach.Float,
                Layer = SurfaceLayer.Overlay,
                Standing = true,
                Element = clipChip,
                Owner = this,
                Wanted = () => ClipRecorder.Recording || ClipRecorder.Finishing,
                SetShown = show => Show(clipChip, show),
            });
        }

        // The two capture hotkeys wire to the same calls as the buttons.
        void BindReportShortcuts()
        {
            // These are event subscriptions, so calling this twice would run each action twice per
            // hotkey.
            controller.SendScreenshotRequested += SendScreenshot;
            controller.RecordClipRequested += ToggleClip;
        }

        // Keep the record button and the clip chip in step with the recorder, and, once a
        // finished clip is held and no dialog is open, offer the report dialog.
        private void TickReports()
        {
            var recording = ClipRecorder.Recording;
            // Minutes and zero-padded seconds. Example: 75.4 s gives "1:15".
            var elapsed = $"{(int)ClipRecorder.Seconds / 60}:{(int)ClipRecorder.Seconds % 60:00}";
            if (clipChip != null)
            {
                var text = ClipRecorder.Finishing ? "Saving the clip…" : $"Clip {elapsed} / 0:30 · Stop";
                var chipText = clipChip.Q<Label>(null, "clip-chip-text");
                // Labels are written only when their text differs, which avoids relayout every
                // frame.
                if (chipText.text != text) chipText.text = text;
                clipChip.EnableInClassList("finishing", ClipRecorder.Finishing);
            }
            if (recordClipButton != null)
            {
                var text = recording ? $"Stop clip {elapsed}" : ClipRecorder.Finishing ? "Saving…" : "Record clip";
                if (recordClipLabel.text != text) recordClipLabel.text = text;
                recordClipButton.EnableInClassList("recording", recording);
            }
            // A finished clip waits while any dialog is open or a screenshot is being grabbed. It
            // is taken and cleared before use, so the next tick does not offer it again.
            if (finishedClip != null && !DialogOpen && !reportGrabbing)
            {
                var result = finishedClip;
                finishedClip = null;
                // A clip that failed produces a notice, and its file is deleted.
                if (result.Problem != null) { ReportProblem(result.Problem, CaptureReportCaptureNoticeKey, null); TryDelete(result.Path); }
                else OpenReportDialog(new PendingCapture { Kind = "clip", Clip = result, Metadata = clipMetadata ?? CaptureReports.Metadata(bootstrap, controller, SiteMode, "clip", uiHidden) });
                clipMetadata = null;
            }
            // A failure shown from outside the dialog clears itself a while later: a
            // screenshot that did not send interrupts nothing, so it must not stay until
            // somebody dismisses it.
            if (captureNoticeClearAt > 0f && Time.unscaledTime >= captureNoticeClearAt)
            {
                captureNoticeClearAt = 0f;
                FailureNotice.Clear(CaptureReportCaptureNoticeKey);
                FailureNotice.Clear(CaptureReportSaveNoticeKey);
            }
            if (feedbackNoticeClearAt > 0f && Time.unscaledTime >= feedbackNoticeClearAt)
            {
                feedbackNoticeClearAt = 0f;
                FailureNotice.Clear(FeedbackSubmitNoticeKey);
                FailureNotice.Clear(FeedbackScreenshotNoticeKey);
            }
            // A connected session ticks with its client and stopping token. With no session, the
            // tick gets no client and the destroy token. A session that exists but is not
            // connected skips the tick.
            var session = controller.Session; if (session != null && session.Connected) CaptureReports.Tick(session.Client, session.Stopping); else if (controller.Session == null) CaptureReports.Tick(null, destroyCancellationToken);
        }

        // The still just grabbed holds the interface; a second grab with it hidden gives the
        // clean one, and both go to done (clean first).
        void CaptureInterface(byte[] withInterface, RectInt read, Action<byte[], byte[]> done)
        {
            if (withInterface == null) { reportGrabbing = false; ReportProblem("The screenshot could not be taken."); return; }
            Captures.Grab(read, HideInterfaceForShot, ShowInterfaceAfterShot, (clean, _, problem) =>
            {
                if (clean == null) { reportGrabbing = false; ReportProblem(problem); return; }
                done(clean, withInterface);
            });
        }

        // Grab the whole window and offer it in the send dialog.
        public void SendScreenshot()
        {
            // Refuses a second grab, or a grab while the dialog is open.
            if (reportGrabbing || ReportDialogOpen) return;
            reportGrabbing = true;
            var area = Captures.WholeWindow();     // the whole window, bars and all
            // The first callback clears reportGrabbing; the last one receives the pixels. The
            // dialog waits for CaptureInterface to return both stills.
            Captures.Grab(area,
                () => reportGrabbing = false,
                null,
                (pixels, grabbed, problem) =>
                {
                    CaptureInterface(pixels, grabbed, (clean, withInterface) =>
                    {
                        // reportGrabbing stays set until both stills exist, which blocks new grabs
                        // and a clip dialog in the meantime.
                        reportGrabbing = false;
                        OpenReportDialog(new PendingCapture
                        {
                            Kind = "screenshot",
                            // The other still travels too: switching between them is a click on the dialog.
                            GameOnly = clean, WithInterface = withInterface,
                            Area = area,
                            Metadata = CaptureReports.Metadata(bootstrap, controller, SiteMode, "screenshot", uiHidden),
                        });
                    });
                });
        }

        // Everything across the interface that could cover the game: each panel of ours, and
        // the root of each document that is not ours. Only what was still visible is
        // remembered, to be shown again.
        private void HideInterfaceForShot()
        {
            void Hide(VisualElement element)
            {
                // Elements whose inline visibility is already hidden are skipped, so the restore
                // step will not reveal them.
                if (element.style.visibility == Visibility.Hidden) return;
                element.style.visibility = Visibility.Hidden;
                hiddenForShot.Add(element);
            }
            foreach (var panel in InterfacePanels()) Hide(panel);
            foreach (var other in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                // Our own document root is skipped; our panels were already hidden one by one
                // above.
                if (other == document) continue;
                var root = other.rootVisualElement;
                if (root != null) Hide(root);
            }
            // A second call before the restore would overwrite the saved hover with true, so each
            // hide needs exactly one ShowInterfaceAfterShot.
            hoverBeforeShot = SiteController.HideHover;
            SiteController.HideHover = true;
        }

        // Restore only what was hidden, and the hover as it was.
        private void ShowInterfaceAfterShot()
        {
            // StyleKeyword.Null removes the inline visibility, letting the stylesheets decide
            // again.
            foreach (var element in hiddenForShot) element.style.visibility = StyleKeyword.Null;
            hiddenForShot.Clear();
            SiteController.HideHover = hoverBeforeShot;
        }

        // Start recording, or stop. The dialog is offered once the stopped clip is ready.
        public void ToggleClip()
        {
            // Stopping returns at once. The recorder later sets finishedClip through the callback
            // given at start.
            if (ClipRecorder.Recording) { ClipRecorder.Stop(); return; }
            if (ClipRecorder.Finishing || ReportDialogOpen || reportGrabbing) return;
            // Metadata is taken before starting, so it describes the moment recording began. It is
            // kept only if the start succeeds.
            var metadata = CaptureReports.Metadata(bootstrap, controller, SiteMode, "clip", uiHidden);
            var problem = ClipRecorder.Start(CaptureReports.FilesFolder, result => finishedClip = result);
            if (problem != null) { ReportProblem("The clip did not start: " + problem, CaptureReportCaptureNoticeKey, null); return; }
            clipMetadata = metadata;
        }

        // The send dialog: the capture, a note, and Cancel or Send. On a touch screen the
        // phone layout opens instead.
        private void OpenReportDialog(PendingCapture capture)
        {
            // The phone layout takes the capture and builds its own dialog.
            if (touchActive) { OpenMobileReportDialog(capture); return; }

            reportCapture = capture;
            var clip = capture.Kind == "clip";
            var box = Box(null, "help-dialog", "glass", "report-dialog");
            var dialog = reportDialog = new Dialog { Box = box, Backdrop = "backdrop-help", Parent = "devbar" };
            // Closing releases the pictures; a clip that was shown but not sent is deleted.
            bool sent = false, opened = false;
            // On close, the pictures are released. A clip is deleted only if the dialog opened and
            // Send was not pressed. reportCapture is cleared only while it still holds this
            // capture, so a newer capture survives.
            dialog.OnClose = () => { ReleaseReportPictures(capture); if (!sent && clip && opened) TryDelete(capture.Clip.Path); if (reportCapture == capture) reportCapture = null; reportChoices = null; };
            DialogHeader(box, dialog, "SEND TO THE TEAM", clip ? "Send clip" : "Send screenshot").tooltip = "Close without sending (Esc)";
            var columns = Box(DialogBody(box), "report-columns");
            // The capture itself, the thing being sent.
            reportPicture = Box(columns, "report-picture");
            reportPicture.name = "report-picture";
            var side = Box(columns, "report-side");
            if (clip)
            {
                // The poster is the clip's first frame; without one, the picture stays empty.
                var poster = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Capture report clip picture" };
                if (capture.Clip.FirstFrame != null && poster.LoadImage(capture.Clip.FirstFrame))
                    capture.PictureWith = poster;
                else UnityEngine.Object.Destroy(poster);
                var c = capture.Clip;
                Text(side, $"{c.Seconds:0.#} s · {c.Frames} frames · {FeedbackPackage.Megabytes(c.Bytes)} · {c.Width} × {c.Height}", "report-info");
            }
            else
            {
                // Both stills are made; the game-only one shows first.
                capture.PictureWith = Picture(capture.WithInterface, capture.Area);
                capture.PictureWithout = Picture(capture.GameOnly, capture.Area);
                reportChoices = SettingsChoices(Box(side, "report-choice-row"),
                    ("Game only", "report-game-only", () => ShowReportPicture(false)),
                    ("With the interface", "report-with-interface", () => ShowReportPicture(true)));
            }
            // Opens on the game-only still. For a clip, the poster shows whichever choice is made.
            ShowReportPicture(false);
            Text(side, "Note (optional)", "feedback-label");
            reportNote = new TextField { maxLength = 500, multiline = false };
            reportNote.name = "report-note";
            reportNote.AddToClassList("feedback-input");
            reportNote.AddToClassList("report-note");
            reportNote.textEdition.placeholder = clip ? "What should we look at?" : "What's wrong here?";
            side.Add(reportNote);
            Text(side, "We'll send your build, device, place and recent log.", "feedback-note", "report-what");
            var buttons = Box(box, "dialog-actions");
            Btn(buttons, RazeCancelLabel, () => CloseDialog(dialog), "dialog-button", "report-cancel").tooltip = "Close without sending (Esc)";
            Btn(buttons, "Send", () =>
            {
                // sent is set before CloseDialog, so OnClose keeps the clip file for SendReport.
                sent = true;
                var note = reportNote.value;       // read now: the dialog releases its fields on close
                var withInterface = capture.Interface;
                CloseDialog(dialog);
                _ = SendCaptureReport(capture, note, withInterface);
            }, "dialog-button", "primary-button", "report-send");
            if (!touchActive) dialog.Focus = reportNote;
            // If the dialog cannot open, a clip's path goes into the notice so the file is not
            // lost. A screenshot is simply dropped.
            opened = OpenDialog(dialog, SurfaceScope.App);
            if (opened)
            {
                // Notices left from earlier failed captures or refused sends are cleared once the
                // dialog shows.
                FailureNotice.Clear(CaptureReportCaptureNoticeKey);
                FailureNotice.Clear("feedback-outbox:refused");
            }
            else if (clip) ReportProblem("The send dialog couldn't open. Your clip is saved on this device.", CaptureReportCaptureNoticeKey, capture.Clip.Path);
        }

        // A still made from grabbed pixels.
        private static Texture2D Picture(byte[] pixels, UnityEngine.RectInt area)
        {
            var texture = new Texture2D(area.width, area.height, TextureFormat.RGBA32, false) { name = "Capture report picture" };
            // The pixel array must hold area.width × area.height × 4 bytes.
            texture.LoadRawTextureData(pixels);
            // Uploads without mipmaps and drops the readable CPU copy.
            texture.Apply(false, true);
            return texture;
        }

        // Show one of the two stills and keep the choice on the capture; the phone
        // layout's thumbnail follows the same choice.
        private void ShowReportPicture(bool withInterface)
        {
            if (reportCapture == null) return;
            // Only screenshots record the choice; a clip's Interface flag is left as it was.
            if (reportCapture.Kind == "screenshot") reportCapture.Interface = withInterface;
            if (reportChoices != null) ShowChoice(reportChoices, withInterface ? 1 : 0);
            // Clips always show PictureWith, the poster. A missing picture clears the background.
            var picture = reportCapture.Kind == "clip" || withInterface ? reportCapture.PictureWith : reportCapture.PictureWithout;
            var background = picture != null ? new StyleBackground(picture) : (StyleBackground)StyleKeyword.None;
            reportPicture.style.backgroundImage = background;
            // The phone layout's thumbnail and caption follow the same choice, and the caption
            // changes only for screenshots.
            if (mobileReport != null)
            {
                if (mobileReport.ThumbBtn != null) mobileReport.ThumbBtn.style.backgroundImage = background;
                if (mobileReport.ThumbCaption != null && !mobileReport.IsClip)
                    mobileReport.ThumbCaption.text = withInterface ? "With UI" : "Game only";
                PlaceMobileReportPicture();
            }
        }
    }
}
