/*
 * Builds and runs a two-page report dialog for phones and tablets. OpenMobileReportDialog prepares
 * the preview pictures, builds the element tree, wires buttons, gestures and geometry callbacks,
 * and then opens the dialog. The two pages sit side by side in a track inside a clipping viewport.
 * SetMobileReportStep picks a target page, TickMobileReport eases SlideProgress toward it each
 * tick, and ApplyMobileReportTrack turns that progress into a horizontal translate. Zoom and pan
 * of the first-page picture live in the shared MobileReportView held in mobileReport; buttons,
 * wheel, double tap and pinch change them. PlaceMobileReport sizes the bars and compose area from
 * the root size, safe insets and keyboard room, and reruns whenever those change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        /// <summary>
        /// Builds the whole dialog for one capture and opens it. The order matters: mobileReport
        /// must be set before SetMobileReportStep runs, because that method returns early without
        /// it. OpenDialog comes last so the tree is complete when the dialog shows. OnClose clears
        /// reportCapture, mobileReport and reportChoices again, but only if they still belong to
        /// this dialog.
        /// </summary>
        private void OpenMobileReportDialog(PendingCapture capture)
        {
            reportCapture = capture;
            // The capture kind decides the layout. "clip" gets a duration and size line with no
            // picture choice; any other kind is treated as a screenshot with a Game only / With UI
            // choice.
            bool clip = capture.Kind == "clip";
            bool tablet = tabletActive;
            // Report pictures: the frame with the interface and the game-only frame.
            if (clip)
            {
                // Only the first frame is loaded as a preview; the clip itself stays on disk.
                Texture2D frame = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Capture report clip picture" };
                // LoadImage replaces the 2×2 placeholder size with the decoded frame's size. When
                // the frame is missing or can't be decoded, the texture is destroyed instead of
                // kept, and PictureWith is left as it was.
                if (capture.Clip.FirstFrame != null && frame.LoadImage(capture.Clip.FirstFrame)) capture.PictureWith = frame;
                else Destroy(frame);
            }
            else
            {
                // Both pictures are prepared here, before any layout, because PlaceMobileReport
                // reads the shown picture's width and height for the thumbnail aspect ratio.
                capture.PictureWith = Picture(capture.WithInterface, capture.Area);
                capture.PictureWithout = Picture(capture.GameOnly, capture.Area);
            }
            // The tablet or phone class is fixed for the dialog's life. Later size changes only
            // rerun PlaceMobileReport and never switch between the two layouts.
            VisualElement screen = Box(null, "report-mobile-screen", tablet ? "report-mobile-tablet" : "report-mobile-phone");
            screen.name = "report-mobile-screen";
            // Tick hands TickMobileReport to the dialog, and that tick is what drives the page
            // slide and the relayout checks.
            Dialog dialog = new Dialog
            {
                Box = screen,
                Backdrop = "backdrop-photo",
                CloseOutside = false,
                Tick = TickMobileReport
            };
            reportDialog = dialog;
            MobileReportView view = new MobileReportView
            {
                Box = screen,
                IsTablet = tablet,
                IsClip = clip
            };
            view.Dialog = dialog;
            // sent and opened are captured by the closures below. Send sets sent before closing,
            // and opened is known only after OpenDialog returns, so OnClose reads both at close
            // time.
            bool sent = false;
            bool opened = false;
            // These identity checks keep a newer dialog's state intact if this one closes after
            // another report has replaced reportCapture or mobileReport. The clip file is deleted
            // only when nothing was sent and the dialog really opened; if it never opened, the
            // clip is kept and the tester is told where it is.
            dialog.OnClose = delegate
            {
                ReleaseReportPictures(capture);
                if (!sent && clip && opened) TryDelete(capture.Clip.Path);
                if (reportCapture == capture) reportCapture = null;
                if (mobileReport == view) mobileReport = null;
                reportChoices = null;
            };

            // ---- Top bar (title/back, dots, close) ----
            view.TopBar = Box(screen, "report-mobile-top");
            view.TopRow = Box(view.TopBar, "report-mobile-top-row");
            VisualElement topLeft = Box(view.TopRow, "report-mobile-top-left");
            view.Title = Text(topLeft, clip ? "Send clip" : "Send screenshot", "report-mobile-title", "w6");
            // The back button starts hidden. SetMobileReportStep shows it only on the second page,
            // in place of the title.
            view.BackBtn = Btn(topLeft, string.Empty, () => SetMobileReportStep(0), "report-mobile-back", "report-back", "hidden");
            view.BackBtn.name = "report-back";
            UiClicks.Soft(view.BackBtn);
            VisualElement backPill = Box(view.BackBtn, "report-mobile-back-pill");
            VectorIcon backChev = VectorIcon.ChevronSide(tablet ? 14 : 13, false);
            backChev.StrokeToken = "text";
            backChev.AddToClassList("report-mobile-back-chev");
            backPill.Add(backChev);
            Text(backPill, clip ? "Preview" : "Screenshot", "report-mobile-back-label", "w6");
            // The position indicator: two tappable dots in the top bar, outside the sliding track.
            VisualElement dotsWrap = Box(view.TopRow, "report-mobile-dots");
            VisualElement dotsRow = Box(dotsWrap, "report-mobile-dots-row");
            // Each dot jumps straight to its page. Only the inner mark carries the active class,
            // and SetMobileReportStep toggles it.
            view.Dot1 = Btn(dotsRow, string.Empty, () => SetMobileReportStep(0), "report-mobile-dot-btn");
            view.Dot1.name = "report-step-dot-1";
            view.Dot1Mark = Box(view.Dot1, "report-mobile-dot", "report-mobile-dot-active");
            view.Dot2 = Btn(dotsRow, string.Empty, () => SetMobileReportStep(1), "report-mobile-dot-btn");
            view.Dot2.name = "report-step-dot-2";
            view.Dot2Mark = Box(view.Dot2, "report-mobile-dot");
            VisualElement topRight = Box(view.TopRow, "report-mobile-top-right");
            // Closing this way never sets sent, so a clip is deleted by OnClose.
            CloseX(topRight, "dialog-close", () => CloseDialog(dialog), "report-mobile-close").tooltip = "Close without sending (Esc)";

            // ---- Viewport clips the track; the track is the only element that translates. ----
            view.Viewport = Box(screen, "report-mobile-viewport");
            view.Track = Box(view.Viewport, "report-mobile-track");

            // ---- Step 1 (first page): zoom frame + bottom bar ----
            VisualElement step1 = Box(view.Track, "report-mobile-page", "report-mobile-step1");
            // The stage is the gesture surface bound just below. Its geometry callback reruns
            // PlaceMobileReportPicture.
            view.Stage = Box(step1, "report-mobile-stage", "pickable");
            view.Stage.name = "report-stage";
            reportPicture = Box(view.Stage, "report-mobile-picture");
            reportPicture.name = "report-picture";
            BindMobileStageGestures(view);

            view.BottomBar = Box(step1, "report-mobile-bottom");
            VisualElement bottomRow = Box(view.BottomBar, "report-mobile-bottom-row");
            VisualElement botLeft = Box(bottomRow, "report-mobile-bot-left");
            if (clip)
            {
                ClipRecorder.Result result = capture.Clip;
                // {0:0.#} keeps at most one decimal and drops a trailing zero. For example, 7.24 s
                // shows as "7.2 s" and 12.0 s shows as "12 s", followed by the size from
                // Megabytes.
                Text(botLeft, string.Format("{0:0.#} s · {1}",
                    result.Seconds, FeedbackPackage.Megabytes(result.Bytes)), "report-mobile-clip-info", "w5");
            }
            else
            {
                VisualElement segWrap = Box(botLeft, "report-mobile-seg");
                UnityEngine.UIElements.Button gameOnlyBtn = Btn(segWrap, "Game only", () => ShowReportPicture(false), "report-mobile-seg-btn", "report-game-only", "w6");
                gameOnlyBtn.name = "report-game-only";
                UnityEngine.UIElements.Button withUiBtn = Btn(segWrap, "With UI", () => ShowReportPicture(true), "report-mobile-seg-btn", "report-with-interface", "w6");
                withUiBtn.name = "report-with-interface";
                // reportChoices is set only for screenshots, and OnClose sets it back to null.
                reportChoices = new List<UnityEngine.UIElements.Button> { gameOnlyBtn, withUiBtn };
            }
            VisualElement botCenter = Box(bottomRow, "report-mobile-bot-center");
            VisualElement zoom = Box(botCenter, "report-mobile-zoom");
            // The buttons ask for half-step changes. StepMobileReportZoom rounds the result to the
            // 0.5 grid and clamps it to 1–4.
            view.ZoomOutBtn = Btn(zoom, "−", () => StepMobileReportZoom(-0.5f), "report-mobile-zoom-btn", "report-mobile-zoom-sym", "w6");
            view.ZoomOutBtn.name = "report-zoom-out";
            Box(zoom, "report-mobile-zoom-sep");
            // 1× resets zoom and pan together.
            view.ZoomResetBtn = Btn(zoom, "1×", ResetMobileReportZoom, "report-mobile-zoom-btn", "report-mobile-zoom-val", "w6");
            view.ZoomResetBtn.name = "report-zoom-reset";
            Box(zoom, "report-mobile-zoom-sep");
            view.ZoomInBtn = Btn(zoom, "+", () => StepMobileReportZoom(0.5f), "report-mobile-zoom-btn", "report-mobile-zoom-sym", "w6");
            view.ZoomInBtn.name = "report-zoom-in";
            VisualElement botRight = Box(bottomRow, "report-mobile-bot-right");
            view.NextBtn = Btn(botRight, string.Empty, () => SetMobileReportStep(1), "report-mobile-next", "report-next", "w7");
            view.NextBtn.name = "report-next";
            Text(view.NextBtn, "Next", "report-mobile-next-label", "w7");
            VectorIcon nextChev = VectorIcon.ChevronSide(tablet ? 15 : 13, true);
            nextChev.StrokeToken = "disc-ink";
            nextChev.AddToClassList("report-mobile-next-chev");
            view.NextBtn.Add(nextChev);

            // ---- Step 2 (second page): thumb + note + footer + send ----
            view.Step2 = Box(view.Track, "report-mobile-page", "report-mobile-step2", "pickable");
            view.Compose = Box(view.Step2, "report-mobile-compose");
            // Thumbnail — tap it to go back to the first page.
            VisualElement thumbCol = Box(null, "report-mobile-thumb-col");
            view.ThumbBtn = Btn(thumbCol, string.Empty, () => SetMobileReportStep(0), "report-mobile-thumb", "report-thumb");
            view.ThumbBtn.name = "report-thumb";
            VisualElement expandBadge = Box(view.ThumbBtn, "report-mobile-expand");
            VectorIcon expandGlyph = VectorIcon.Expand(tablet ? 16 : 14);
            expandGlyph.StrokeToken = "text";
            expandBadge.Add(expandGlyph);
            // The caption reads "Game only" for every screenshot; for a clip it shows the length,
            // for example "4.5 s clip".
            view.ThumbCaption = Text(thumbCol, clip ? string.Format("{0:0.#} s clip", capture.Clip.Seconds) : "Game only", "report-mobile-caption", "w5");
            // Note — the free-text field.
            reportNote = new TextField { maxLength = 500, multiline = true };
            reportNote.name = "report-note";
            reportNote.AddToClassList("report-note");
            reportNote.AddToClassList("report-mobile-note");
            reportNote.textEdition.placeholder = clip ? "What should we look at? (optional)" : "What's wrong here? (optional)";
            // Select-all is off for the multiline note.
            reportNote.selectAllOnFocus = false;
            reportNote.selectAllOnMouseUp = false;
            reportNote.focusable = false;   // only while Step 2 is showing
            view.Footer = Text(null, "Includes build, device, place, and recent log.", "report-mobile-footer");
            // Send sets sent before CloseDialog, so OnClose keeps the clip file. The note text and
            // the interface flag are read before CloseDialog runs OnClose, then SendReport gets
            // those saved values.
            view.SendBtn = Btn(null, "Send", () =>
            {
                sent = true;
                string note2 = reportNote.value;
                bool withInterface = capture.Interface;
                CloseDialog(dialog);
                _ = SendCaptureReport(capture, note2, withInterface);
            }, "primary-button", "report-send", "report-mobile-send", "w7");
            view.SendBtn.name = "report-send";
            if (tablet)
            {
                // Compose becomes a row: the thumb column and a note column that takes the rest.
                view.Compose.AddToClassList("report-mobile-compose-tablet");
                view.Compose.Add(thumbCol);
                VisualElement noteCol = Box(view.Compose, "report-mobile-note-col");
                noteCol.Add(reportNote);
                // Footer and send share one action row under the note.
                VisualElement tablActs = Box(noteCol, "report-mobile-tablet-actions");
                tablActs.Add(view.Footer);
                tablActs.Add(view.SendBtn);
            }
            else
            {
                // On phones, one row holds the thumb, the note and a Send column. The footer sits
                // under the row, and PlaceMobileReport hides it while the keyboard is up.
                view.ComposeRow = Box(view.Compose, "report-mobile-row");
                view.ComposeRow.Add(thumbCol);
                view.ComposeRow.Add(reportNote);
                view.SendCol = Box(view.ComposeRow, "report-mobile-send-col");
                view.SendCol.Add(view.SendBtn);
                view.Compose.Add(view.Footer);
            }
            BindMobileStep2Swipe(view);
            // mobileReport is published only after the tree is built. The step, zoom and track
            // helpers and TickMobileReport all read it and return early while it is null.
            mobileReport = view;

            // ---- Geometry ----
            screen.RegisterCallback<GeometryChangedEvent>(delegate { PlaceMobileReport(); });
            view.Stage.RegisterCallback<GeometryChangedEvent>(delegate { PlaceMobileReportPicture(); });
            view.Viewport.RegisterCallback<GeometryChangedEvent>(delegate { ApplyMobileReportTrack(); });
            // The dialog starts on the game-only picture and on the first page with no animation,
            // so it never opens in the middle of a slide.
            ShowReportPicture(false);
            SetMobileReportStep(0, true);
            // OpenDialog may refuse to open. Its result feeds both the OnClose delete rule and the
            // notice below.
            opened = OpenDialog(dialog, SurfaceScope.App);
            if (opened)
            {
                // Only after a real open are the earlier notices under these two keys cleared and
                // the layout run at once, rather than waiting for the first geometry event.
                FailureNotice.Clear(CaptureReportCaptureNoticeKey);
                FailureNotice.Clear("feedback-outbox:refused");
                PlaceMobileReport();
            }
            // The clip stays on disk when the dialog couldn't open; tell the tester so.
            if (!opened && clip)
            {
                ReportProblem("The send dialog couldn't open. Your clip is saved on this device.",
                    CaptureReportCaptureNoticeKey, capture.Clip.Path);
            }
        }

        // One-finger pan while zoomed, two-finger pinch to change the zoom. Tracks up to two pointers by id.
        private void BindMobileStageGestures(MobileReportView view)
        {
            // ReportStageGestures holds the handlers: drag to pan or swipe on, pinch and wheel to
            // zoom, double tap to toggle the zoom.
            VisualElement stage = view.Stage;
            var gestures = new ReportStageGestures { view = view, stage = stage, hud = this };
            stage.RegisterCallback<PointerDownEvent>(gestures.OnPointerDown);
            stage.RegisterCallback<PointerMoveEvent>(gestures.OnPointerMove);
            stage.RegisterCallback<PointerUpEvent>(gestures.OnPointerUp);
            stage.RegisterCallback<PointerCancelEvent>(gestures.OnPointerCancel);
            stage.RegisterCallback<WheelEvent>(gestures.OnWheel);
        }

        /// <summary>
        /// Records the pinch baseline from the first two entries in Pointers, ignoring any third
        /// finger. The distance is floored at 8 so UpdateMobilePinch never divides by a near-zero
        /// start distance. Setting DragMoved stops the lift after a pinch from counting as a tap.
        /// </summary>
        private static void StartMobilePinch(MobileReportView view)
        {
            Vector2 a = default(Vector2), b = default(Vector2);
            int n = 0;
            foreach (Vector2 p in view.Pointers.Values)
            {
                if (n == 0) a = p;
                else if (n == 1) { b = p; break; }
                n++;
            }
            view.Pinching = true;
            view.Swiping = false;
            view.DragMoved = true;
            view.PinchStartDist = Mathf.Max(8, Vector2.Distance(a, b));
            view.PinchStartZoom = view.Zoom;
            view.PinchStartPan = view.Pan;
            view.PinchStartMid = (a + b) * 0.5f;
        }

        /// <summary>
        /// Zoom follows the ratio of the current finger distance to the starting one, clamped to
        /// 1–4. The pan is the start pan measured from the starting midpoint, scaled, then placed
        /// at the current midpoint; midpoints are taken from the stage centre. Example: start zoom
        /// 1, pan 0, midpoint 50 right of centre, fingers spread from 100 to 200 apart without
        /// moving: zoom becomes 2 and pan x is (0−50)·2+50 = −50.
        /// </summary>
        private void UpdateMobilePinch(MobileReportView view)
        {
            Vector2 a = default(Vector2), b = default(Vector2);
            int n = 0;
            foreach (Vector2 p in view.Pointers.Values)
            {
                if (n == 0) a = p;
                else if (n == 1) { b = p; break; }
                n++;
            }
            float dist = Mathf.Max(8, Vector2.Distance(a, b));
            Vector2 mid = (a + b) * 0.5f;
            float z = Mathf.Clamp(view.PinchStartZoom * (dist / view.PinchStartDist), MobileReportMinZoom, MobileReportMaxZoom);
            float scale = z / Mathf.Max(0.01f, view.PinchStartZoom);
            Vector2 center = new Vector2(view.StageWidth * 0.5f, view.StageHeight * 0.5f);
            Vector2 mid0 = view.PinchStartMid - center;
            view.Zoom = z;
            view.Pan = (view.PinchStartPan - mid0) * scale + (mid - center);
            PlaceMobileReportPicture();
        }

        // Pointer handling on the second page: a horizontal swipe slides between the pages.
        private void BindMobileStep2Swipe(MobileReportView view)
        {
            // ReportStep2Swipe holds the handlers: a swipe right on the note goes back to the
            // picture; presses on the note or a button keep their own input.
            VisualElement layer = view.Step2;
            var swipe = new ReportStep2Swipe { hud = this, step2 = layer, view = view };
            layer.RegisterCallback<PointerDownEvent>(swipe.OnPointerDown);
            layer.RegisterCallback<PointerMoveEvent>(swipe.OnPointerMove);
            layer.RegisterCallback<PointerUpEvent>(swipe.OnPointerUp);
            layer.RegisterCallback<PointerCancelEvent>(swipe.OnPointerCancel);
        }

        /// <summary>
        /// Rounds the requested zoom to the nearest half step within 1–4 and skips changes under
        /// 0.01. The pan is scaled by the same factor, and dropped at 1×. Example: zoom 2, pan
        /// (40,0), +0.5 gives zoom 2.5, scale 1.25 and pan (50,0).
        /// </summary>
        private void StepMobileReportZoom(float delta)
        {
            if (mobileReport == null) return;
            float z = Mathf.Clamp(Mathf.Round((mobileReport.Zoom + delta) * 2) * 0.5f, MobileReportMinZoom, MobileReportMaxZoom);
            if (Mathf.Abs(z - mobileReport.Zoom) < 0.01f) return;
            float scale = z / Mathf.Max(0.01f, mobileReport.Zoom);
            mobileReport.Zoom = z;
            mobileReport.Pan = z <= 1.01f ? Vector2.zero : mobileReport.Pan * scale;
            PlaceMobileReportPicture();
        }

        private void ResetMobileReportZoom()
        {
            if (mobileReport == null) return;
            mobileReport.Zoom = 1; mobileReport.Pan = Vector2.zero;
            PlaceMobileReportPicture();
        }

        /// <summary>
        /// Zoom past 1.05 resets to 1×; otherwise the zoom jumps to 2.5 with pan −1.5 times the
        /// tap's offset from centre. That is what UpdateMobilePinch gives for a zero start pan at
        /// scale 2.5: a tap 40 right of centre gives (0−40)·2.5+40 = −60.
        /// </summary>
        private void ToggleMobileReportDoubleTapZoom(Vector2 localPos)
        {
            if (mobileReport == null) return;
            if (mobileReport.Zoom > 1.05f) { ResetMobileReportZoom(); return; }
            Vector2 center = new Vector2(mobileReport.StageWidth * 0.5f, mobileReport.StageHeight * 0.5f);
            Vector2 toTap = localPos - center;
            mobileReport.Zoom = MobileReportDoubleTapZoom;
            mobileReport.Pan = -toTap * 1.5f;
            PlaceMobileReportPicture();
        }

        // Step 0 = first page (zoom the photo), Step 1 = second page (thumb + note + send). The track slides by
        // SlideProgress in [0,1].
        private void SetMobileReportStep(int step, bool instant = false)
        {
            if (mobileReport == null) return;
            MobileReportView view = mobileReport;
            // Any other step value is clamped onto the nearest page. Step and SlideTarget change
            // at once; SlideProgress is left for TickMobileReport to ease unless instant is set.
            step = Mathf.Clamp(step, 0, 1);
            view.Step = step; view.SlideTarget = step;
            if (step == 0)
            {
                // Back toward the photo: blur the note and drop its keyboard so it doesn't float over page 1.
                if (reportNote != null)
                {
                    // The instant step at open skips the blur and the keyboard shutdown. Either
                    // way, the note is made unfocusable so focus can't reach it from the first
                    // page.
                    if (!instant)
                    {
                        if (FocusedElement == reportNote) reportNote.Blur();
                        TouchScreenKeyboard kb = KeyboardCover.TextEdition(reportNote)?.touchScreenKeyboard;
                        // Closes the note's own keyboard and drops the dialogKeyboard reference if
                        // it was that one. Any other keyboard still held in dialogKeyboard is
                        // closed as well.
                        if (kb != null) { kb.active = false; if (kb == dialogKeyboard) dialogKeyboard = null; }
                        if (dialogKeyboard != null) { dialogKeyboard.active = false; dialogKeyboard = null; }
                    }
                    reportNote.focusable = false;
                }
            }
            else
            {
                if (reportNote != null) reportNote.focusable = true;
            }
            Show(view.Title, step == 0);
            Show(view.BackBtn, step == 1);
            view.Dot1Mark.EnableInClassList("report-mobile-dot-active", step == 0);
            view.Dot2Mark.EnableInClassList("report-mobile-dot-active", step == 1);
            if (instant)
            {
                view.SlideFrom = view.SlideProgress = step;
                view.SlideT = 1f;
                ApplyMobileReportTrack();
            }
            else
            {
                view.SlideFrom = view.SlideProgress;
                view.SlideT = 0f;
                // The duration scales with the distance left to travel, using at least a quarter
                // of MobileReportSlideDuration and never less than 0.06 s. Settling from 0.8 to 1
                // travels 0.2, below the quarter floor, so it takes a quarter of the full
                // duration.
                view.SlideDur = Mathf.Max(0.06f, MobileReportSlideDuration * Mathf.Max(0.25f, Mathf.Abs(view.SlideTarget - view.SlideFrom)));
            }
        }

        // Drives the time-based slide, and relayouts if the screen, safe insets, or keyboard moved.
        private void TickMobileReport()
        {
            MobileReportView view = mobileReport;
            if (view == null) return;
            Rect l = root.layout;
            // Relayout runs only when the root size, keyboard room or safe insets differ from the
            // values PlaceMobileReport last stored, within half a unit, so steady ticks skip it.
            if (Mathf.Abs(l.width - view.LastLayoutW) > .5f || Mathf.Abs(l.height - view.LastLayoutH) > .5f ||
                Mathf.Abs(keyboardRoom - view.LastKeyboardRoom) > .5f || !phSafe.Equals(view.LastSafe))
            {
                PlaceMobileReport();
            }
            // While a finger drags the track, it owns SlideProgress and the easing waits.
            if (view.Swiping || view.Step2Swiping)
            {
                return;
            }
            // Once the full time has passed and progress is within 0.001 of the target, it snaps
            // exactly to the target once and then stops updating.
            if (view.SlideT >= 1f && Mathf.Abs(view.SlideProgress - view.SlideTarget) < .001f)
            {
                if (view.SlideProgress != view.SlideTarget)
                {
                    view.SlideProgress = view.SlideTarget;
                    ApplyMobileReportTrack();
                }
                return;
            }
            // Time is unscaled, so a paused or slowed game doesn't stall the slide, and each tick
            // advances by at least a 60th of a second. The ease-out 1−(1−t)³ gives 0.875 at t =
            // 0.5, so most of the move happens early.
            view.SlideT = Mathf.Clamp01(view.SlideT + Mathf.Max(Time.unscaledDeltaTime, 1f / 60f) / Mathf.Max(0.01f, view.SlideDur));
            float t = 1f - Mathf.Pow(1f - view.SlideT, 3f);
            view.SlideProgress = Mathf.Lerp(view.SlideFrom, view.SlideTarget, t);
            ApplyMobileReportTrack();
        }

        // The one thing that moves: the track, shifted by one viewport width per page.
        private void ApplyMobileReportTrack()
        {
            MobileReportView view = mobileReport;
            if (view == null) return;
            // The width falls back to the root width before the viewport has a size, and nothing
            // moves if both are still empty. The stored width is what the swipe handler divides
            // by. Example: progress 0.5 in a 400-wide viewport shifts the track by −200.
            float w = view.Viewport.contentRect.width;
            if (w <= 1) w = root.layout.width;
            if (w <= 1) return;
            view.ViewportWidth = w;
            view.Track.style.translate = new StyleTranslate(new Translate(-view.SlideProgress * w, 0));
        }

        // Manual layout of the bars, the pages and the compose area, for phones and tablets.
        private void PlaceMobileReport()
        {
            MobileReportView view = mobileReport;
            if (view == null || root == null) return;
            float W = root.layout.width, H = root.layout.height;
            if (W <= 1f || H <= 1f) return;
            view.LastLayoutW = W; view.LastLayoutH = H;
            view.LastKeyboardRoom = keyboardRoom; view.LastSafe = phSafe;
            bool tablet = view.IsTablet;
            // short_ marks low or narrow phones. It adds a class to the dialog box and tightens
            // the padding and row caps below.
            bool short_ = !tablet && (H < ShortPhoneBelow || W < Frame5DecorTabletNeeds);
            view.Box.EnableInClassList("report-mobile-short", short_);

            // Horizontal padding: at least 16 on phones, at least the close-X touch size on tablets. The top and
            // bottom bars take up the safe insets.
            float padL = tablet ? Mathf.Max(phContent.Left, CloseXTouchDesktop) : Mathf.Max(phContent.Left, 16f);
            float padR = tablet ? Mathf.Max(phContent.Right, CloseXTouchDesktop) : Mathf.Max(phContent.Right, 16f);
            view.PadL = padL; view.PadR = padR;
            view.TopBar.style.paddingTop = phSafe.Top;
            view.TopBar.style.paddingLeft = padL;
            view.TopBar.style.paddingRight = padR;
            // The bottom bar's bottom padding is the safe inset, but never less than its own top
            // padding: 12 on tablets, 7 on phones.
            float barBottom = Mathf.Max(phSafe.Bottom, tablet ? 12f : 7f);
            view.BottomBar.style.paddingTop = tablet ? 12f : 7f;
            view.BottomBar.style.paddingBottom = barBottom;
            view.BottomBar.style.paddingLeft = padL;
            view.BottomBar.style.paddingRight = padR;

            // The body starts under the top bar, which is at least as tall as the close X.
            float barH = Mathf.Max(tablet ? 56f : CcCellDesktop, CloseXSizeNow.Item2 + 2f);
            float bodyTop = phSafe.Top + barH + 1f;
            // While the keyboard is up, its height replaces the bottom safe inset as the space the
            // second page keeps clear. The content height is what remains under the top bar, never
            // negative; the content width is never under 120.
            bool kb = keyboardRoom > .5f;
            float obsBottom = kb ? keyboardRoom : phSafe.Bottom;
            view.Step2.style.paddingLeft = padL;
            view.Step2.style.paddingRight = padR;
            view.Step2.style.paddingBottom = obsBottom;
            float contentAreaW = Mathf.Max(120f, W - padL - padR);
            float contentAreaH = Mathf.Max(0f, H - bodyTop - obsBottom);
            // Aspect ratio of the picture shown; falls back to the screen's.
            Texture2D shownPicture = reportCapture == null ? null :
                (reportCapture.Kind == "clip" || reportCapture.Interface) ? reportCapture.PictureWith : reportCapture.PictureWithout;
            // Clips and screenshots with the interface shown use PictureWith; other screenshots
            // use PictureWithout. A 1600×900 picture gives an aspect of 1.78.
            float imgAspect = shownPicture != null && shownPicture.height > 0 ? (float)shownPicture.width / shownPicture.height : W / H;

            if (tablet)
            {
                // Tablet: the thumb beside a note column that takes the rest of the height.
                float topPad = contentAreaH < 240f ? 12f : 24f;
                view.Compose.style.paddingTop = topPad;
                // The tablet thumb is 34% of the content width, capped at 304, with its height
                // taken from the aspect. If that height exceeds the room (at most 220, at least
                // 48), the height is capped and the width recomputed, never below 64. Example:
                // content 800 wide at 16:9 gives 272 by 153.
                float thumbMaxH = Mathf.Min(220f, Mathf.Max(48f, contentAreaH - topPad - 30f));
                float thumbSlotW = Mathf.Min(304f, Mathf.Round(contentAreaW * 0.34f));
                float thumbSlotH = Mathf.Round(thumbSlotW / imgAspect);
                if (thumbSlotH > thumbMaxH) { thumbSlotH = thumbMaxH; thumbSlotW = Mathf.Max(64f, Mathf.Round(thumbSlotH * imgAspect)); }
                view.ThumbBtn.style.width = thumbSlotW;
                view.ThumbBtn.style.height = thumbSlotH;
                // The note gets the height left after the top padding and a fixed 84 reserved
                // below it. It is kept between 56 and a cap of at most 220, or at the cap when
                // that is smaller.
                float noteTextMaxH = Mathf.Min(220f, Mathf.Max(56f, contentAreaH - topPad - (38f + 36f + 2f)));
                float noteRectH = Mathf.Clamp(contentAreaH - topPad - (38f + 36f + 10f), Mathf.Min(56f, noteTextMaxH), noteTextMaxH);
                reportNote.style.height = noteRectH;
                // The caption shows only if 24 units remain under the thumb.
                Show(view.ThumbCaption, (contentAreaH >= topPad + thumbSlotH + 24f));
                Show(view.Footer, true);
            }
            else
            {
                // Phone padding is 4 under 90 units of content height, 8 on short phones, and 10
                // otherwise.
                float compactPad = contentAreaH < 90f ? 4f : short_ ? 8f : 10f;
                view.Compose.style.paddingTop = compactPad;
                view.Compose.style.paddingBottom = compactPad;
                Show(view.Footer, !kb);
                // With the keyboard up the row takes all the content height; otherwise it is capped.
                float rowMaxH = Mathf.Min(Mathf.Max(GraphicsMapListLeastDesktop, contentAreaH - compactPad * 2 - CloseXTouchDesktop), short_ ? 132f : 156f);
                float rowH = kb ? Mathf.Max(44f, contentAreaH - compactPad * 2) : rowMaxH;
                view.ComposeRow.style.height = rowH;
                // The caption shows only while the row is tall enough.
                bool showCaption = rowH >= GraphicsMapListLeastDesktop;
                Show(view.ThumbCaption, showCaption);
                // Thumb slot: 152 wide on narrow screens, 176 on wider ones, shrunk to fit the row's height.
                float thumbSlotW = W < Frame5DecorTabletNeeds ? 152f : 176f;
                float thumbSlotH = Mathf.Round(thumbSlotW / imgAspect);
                // When the caption shows, the thumb leaves 26 below it. Example: a 156 row caps
                // the thumb at 130, so a 176-wide 16:9 thumb of 99 fits unchanged.
                float thumbMaxH = Mathf.Max(44f, showCaption ? rowH - 26f : rowH);
                if (thumbSlotH > thumbMaxH) { thumbSlotH = thumbMaxH; thumbSlotW = Mathf.Max(64f, Mathf.Round(thumbSlotH * imgAspect)); }
                view.ThumbBtn.style.width = thumbSlotW;
                view.ThumbBtn.style.height = thumbSlotH;
                // Send is as tall as the row, held between 44 and 56.
                view.SendBtn.style.height = Mathf.Clamp(rowH, 44f, 56f);
            }

            // The picture and the track depend on sizes just set above, so they are placed last.
            PlaceMobileReportPicture();
            ApplyMobileReportTrack();
        }
    }
}
