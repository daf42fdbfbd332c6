/*
 * Builds the capture controls and the developer character creator for the on-screen interface. A
 * capture click goes through CaptureClicked. It stops a running recording, starts a region drag,
 * or calls Capture with the whole window or a dragged box converted to screen pixels by
 * WindowArea. The region state (selecting, region, regionDragStart) is shared by the pointer
 * handlers, StartRegion and CancelRegion. UpdateFeedbackGroup runs each tick to refresh the
 * buttons, clear old messages and re-hide interface opened while hidden. The character creator's
 * dialog is built once, on first open, and each refresh re-marks its choices through the ccRefresh
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        private void PlaceCaptureMenu()
        {
            // Nothing is placed until the menu is open and both the feedback group and the root
            // exist.
            if (!CaptureMenuOpen || feedbackGroup == null || root == null) return;
            // The feedback group's bounds are converted into root-local coordinates, which is the
            // space the menu's left and bottom styles use.
            var ui = root.WorldToLocal(feedbackGroup.worldBound);
            // Written as !(x > 0) so that a zero or NaN size, as before the first layout pass,
            // also skips placement.
            if (!(ui.width > 0f) || !(root.layout.width > 0f) || !(root.layout.height > 0f)) return;
            var window = SurfaceArea();
            // The window area is shifted into the same root-local space as the feedback group
            // bounds.
            window.position -= root.worldBound.position;
            var scale = MenuScale(captureMenu);
            // Before the menu has been laid out its size reads as zero, so SolderaMoveMaxDistance and
            // PhotoWordsProbeSize stand in for width and height.
            var width = (captureMenu.layout.width > 0f ? captureMenu.layout.width : SolderaMoveMaxDistance) * scale;
            var height = (captureMenu.layout.height > 0f ? captureMenu.layout.height : PhotoWordsProbeSize) * scale;
            // While the interface is hidden the menu's bottom edge sits at the window's bottom;
            // otherwise it sits 8 scaled units above the feedback group.
            var top = uiHidden ? window.yMax : ui.yMin - 8f * scale;
            // The box is centred horizontally on the feedback group, with its bottom edge at top,
            // and is passed through SurfaceLayout.Inside with the window.
            var rect = SurfaceLayout.Inside(new Rect(ui.center.x - width / 2f, top - height, width, height), window);
            SetIfChanged(captureMenu.style.left, v => captureMenu.style.left = v, rect.xMin);
            // UI Toolkit's y grows downward, so the bottom offset is measured up from the root's
            // bottom. For example, a root 1080 high and rect.yMax 1000 give bottom 80.
            SetIfChanged(captureMenu.style.bottom, v => captureMenu.style.bottom = v, root.layout.height - rect.yMax);
        }
        
        /// <summary>Test hook: put the capture menu up without a click.</summary>
        public void OpenCaptureMenuForTest(bool open) => ShowCaptureMenu(open);
        
        private void CaptureClicked(CapturePurpose purpose)
        {
            // The shift flag is read once and reset, so a shift from this click cannot carry over
            // to the next one.
            var shift = shiftPress || KeyInput.Shift; shiftPress = false;
            // Recording a second time stops the one running, before anything else.
            if (purpose == CapturePurpose.Recording && (Captures.Recording || Captures.Finishing))
            {
                Captures.StopRecording();
                return;
            }
            // Say what is missing for a recording instead of starting it.
            if (purpose == CapturePurpose.Recording && Captures.RecordingProblem is { } missing)
            {
                CaptureMessage(missing, true);
                return;
            }
            // Shift always draws a new box, discarding one made earlier.
            if (shift) { StartRegion(purpose); return; }
            // A second click on the same purpose, after a box was dragged, captures that box. The
            // region layer is hidden by CancelRegion before the capture starts.
            if (selecting == purpose && region is Rect chosen)
            {
                var rect = WindowArea(chosen);
                CancelRegion();
                Capture(purpose, rect, chosen);
                return;
            }
            // The purpose is armed but no box is drawn yet, so nothing is captured.
            if (selecting == purpose) { CaptureMessage("Drag a box first, or press Esc."); return; }
            // Any other armed selection is dropped before the whole window is captured.
            CancelRegion();
            Capture(purpose, Captures.WholeWindow(), null);
        }
        
        private void Capture(CapturePurpose purpose, RectInt area, Rect? box)
        {
            if (purpose == CapturePurpose.Screenshot)
            {
                // The capturing flag ignores further screenshot clicks until the save callback
                // clears it.
                if (capturing) return;
                capturing = true;
                CaptureMessage("Saving…");
                // The menu is hidden while the shot is taken, so it is out of shot.
                Captures.Screenshot(area, () => SetCaptureMenuVisible(false), () => SetCaptureMenuVisible(true),
                    (path, error) =>
                    {
                        // The flag is cleared on both success and failure, so a failed save does
                        // not block later shots.
                        capturing = false;
                        if (path != null) LastCapturePath = path;
                        CaptureMessage(path != null ? $"Saved “{Path.GetFileName(path)}”." : error, problem: error != null);
                    });
                return;
            }
            // StartRecording returns a problem text when it cannot start, or null. Its callback
            // runs when the take ends, with a path or a note.
            var problem = Captures.StartRecording(area, (path, note) =>
            {
                Show(regionOutline, false);
                if (path != null) LastCapturePath = path;
                // Without a path the note is shown alone and marked as a problem; with a path any
                // note is appended after the file name.
                CaptureMessage(path != null ? $"Saved “{Path.GetFileName(path)}”." + (note != null ? " " + note : "") : note,
                    problem: path == null);
            });
            if (problem != null) { CaptureMessage($"Recording did not start: {problem}", problem: true); return; }
            CaptureMessage("Recording. Click ■ to stop.");
            // Keep the outline on screen while recording, marking the recorded box.
            if (box is Rect kept)
            {
                // The outline sits 3 units outside each edge of the root-local box, so it is 6
                // wider and 6 taller than the box.
                regionOutline.style.left = kept.xMin - 3f;
                regionOutline.style.top = kept.yMin - 3f;
                regionOutline.style.width = kept.width + 6f;
                regionOutline.style.height = kept.height + 6f;
                Show(regionOutline, true);
            }
        }
        
        /// <summary>The menu steps out of the way for a screenshot only; it stays
        /// laid out, invisibly, so the frame keeps its layout and size.</summary>
        private void SetCaptureMenuVisible(bool visible) => captureMenu.style.visibility = visible
            ? StyleKeyword.Null : new StyleEnum<Visibility>(Visibility.Hidden);
        
        /// <summary>
        /// A null text is shown as empty, which hides the status. UpdateFeedbackGroup clears the
        /// message once captureStatusUntil passes.
        /// </summary>
        private void CaptureMessage(string text, bool problem = false)
        {
            captureStatus.text = text ?? "";
            Show(captureStatus, captureStatus.text.Length > 0);
            captureStatus.EnableInClassList("problem", problem);
            // Problems stay up for 10 seconds and other messages for 5.
            captureStatusUntil = Time.unscaledTime + (problem ? 10f : 5f);
            if (problem) Debug.LogWarning("Feedback captures: " + text);
        }
        
        private void StartRegion(CapturePurpose purpose)
        {
            // Arming a purpose forgets any earlier box or drag in progress.
            selecting = purpose;
            region = null;
            regionDragStart = null;
            Show(regionBox, false);
            regionHint.text = "Drag a box.";
            Show(regionLayer, true);
            // The menu is moved to the end of its siblings, so it is drawn and picked above them.
            captureMenu.BringToFront();
        }
        
        private void CancelRegion()
        {
            selecting = CapturePurpose.None;
            region = null;
            regionDragStart = null;
            Show(regionLayer, false);
        }
        
        private void RegionPointerDown(PointerDownEvent e)
        {
            // Only the primary button (0) starts a drag.
            if (e.button != 0) return;
            // The drag starts as a zero-size box at the press point.
            regionDragStart = (Vector2)e.localPosition;
            region = new Rect(e.localPosition, Vector2.zero);
            // Capturing the pointer keeps move and up events on the layer even when the pointer
            // leaves it.
            regionLayer.CapturePointer(e.pointerId);
            ShowRegion();
            e.StopPropagation();
        }
        
        private void RegionPointerMove(PointerMoveEvent e)
        {
            // Moves without a press in progress are ignored.
            if (!(regionDragStart is Vector2 from)) return;
            // Min and max normalise the box, so a drag up and left still gives a positive size.
            // For example, from (100,50) to (40,80) gives x 40–100 and y 50–80, which is 60 × 30.
            region = Rect.MinMaxRect(Mathf.Min(from.x, e.localPosition.x), Mathf.Min(from.y, e.localPosition.y),
                Mathf.Max(from.x, e.localPosition.x), Mathf.Max(from.y, e.localPosition.y));
            ShowRegion();
            e.StopPropagation();
        }
        
        private void RegionPointerUp(PointerUpEvent e)
        {
            // An up without a matching down does nothing.
            if (regionDragStart is null) return;
            regionDragStart = null;
            regionLayer.ReleasePointer(e.pointerId);
            // A click without a drag is not a region; keep nothing chosen.
            if (region is Rect r && (r.width < 4f || r.height < 4f))
            {
                region = null;
                Show(regionBox, false);
            }
            e.StopPropagation();
        }
        
        /// <summary>Shows the drawn box and its size in pixels of the screen.</summary>
        private void ShowRegion()
        {
            if (!(region is Rect r)) return;
            regionBox.style.left = r.xMin;
            regionBox.style.top = r.yMin;
            regionBox.style.width = r.width;
            regionBox.style.height = r.height;
            // The label shows the box's size in real screen pixels, which can differ from its
            // interface units.
            var actual = WindowArea(r);
            regionSize.text = $"{actual.width} × {actual.height}";
            Show(regionBox, true);
        }
        
        /// <summary>A box drawn on the window, in pixels of the actual screen: the
        /// window fills it exactly, so only the scale differs between the two.</summary>
        private RectInt WindowArea(Rect box)
        {
            var screen = Captures.WholeWindow();
            // The interface-to-screen scale is taken per axis. Max(1, …) keeps a zero layout size
            // from dividing by zero.
            var sx = screen.width / Mathf.Max(1f, root.layout.width);
            var sy = screen.height / Mathf.Max(1f, root.layout.height);
            var x = screen.x + Mathf.RoundToInt(box.xMin * sx);
            // Interface y runs downward while the capture area's y is measured from the bottom, so
            // the box's lower edge is flipped. Example: a 960 × 540 root on a 1920 × 1080 window,
            // with a box at x 100, yMax 440, 200 × 100, gives x 200, y 200 and 400 × 200.
            var y = screen.y + Mathf.RoundToInt((root.layout.height - box.yMax) * sy);
            return Captures.Clamp(new RectInt(x, y, Mathf.RoundToInt(box.width * sx), Mathf.RoundToInt(box.height * sy)));
        }
        
        private bool CaptureHoldsKeys => CaptureSelecting;

        public void DragCaptureRegionForTest(Vector2 from, Vector2 to) => InterfaceClick.Drag(regionLayer, from, to);
        private void SetInterfaceHidden(bool hidden)
        {
            // uiHidden is set before PlaceCaptureMenu, because placement reads it to choose the
            // anchor.
            uiHidden = hidden;
            if (!hidden) worldOnly = false; // Show UI shows the whole interface again.
            hideUiButton.text = hidden ? "Show UI" : "Hide UI";
            captureMenu.EnableInClassList("faded", hidden);
            SiteController.HideHover = hidden;
            dirty = true;
            PlaceCaptureMenu();
            // Showing restores only what this code hid: each visibility goes back to its
            // stylesheet value and each opacity to default. The lists are then emptied so the next
            // hide starts fresh.
            if (!hidden)
            {
                foreach (var element in hiddenByCapture) element.style.visibility = StyleKeyword.Null;
                hiddenByCapture.Clear();
                foreach (var document in clearedByWorldOnly) document.style.opacity = StyleKeyword.Null;
                clearedByWorldOnly.Clear();
                return;
            }
            ApplyInterfaceHidden();
        }

        /// <summary>Hides the interface except the capture controls, remembering
        /// what it hid; what was hidden already is left alone.</summary>
        private void ApplyInterfaceHidden()
        {
            void HideElement(VisualElement element)
            {
                // The capture menu, region layer, outline and frShowUi are never hidden, so
                // capturing and showing the interface again stay possible.
                if (element == captureMenu || element == regionLayer || element == regionOutline || element == frShowUi)
                    return;
                // Elements already hidden by other code are left out of the list, so Show UI does
                // not reveal them.
                if (element.style.visibility == Visibility.Hidden) return;
                element.style.visibility = Visibility.Hidden;
                hiddenByCapture.Add(element);
            }
            // In world-only mode every document root, this Hud's own included, is made transparent
            // and hidden instead of per-panel hiding.
            if (worldOnly)
            {
                foreach (var roomUi in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                {
                    var document = roomUi.rootVisualElement;
                    // The Contains check makes the repeated calls from UpdateFeedbackGroup skip
                    // documents already cleared.
                    if (document == null || clearedByWorldOnly.Contains(document)) continue;
                    // Clear every document's interface; its opacity is restored as a
                    // whole on Show UI.
                    document.style.opacity = 0f;
                    clearedByWorldOnly.Add(document);
                    // Visibility is recorded only when this code changed it, so Show UI restores
                    // only those.
                    if (document.style.visibility != Visibility.Hidden)
                    {
                        document.style.visibility = Visibility.Hidden;
                        hiddenByCapture.Add(document);
                    }
                }
                return;
            }
            // This Hud's own panels are hidden one by one, which lets HideElement spare the
            // capture controls.
            foreach (var element in InterfacePanels()) HideElement(element);
            foreach (var ui in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                // This Hud's own document is skipped here; hiding its root would also hide the
                // capture controls inside it.
                if (ui == document)
                    continue;
                if (ui.rootVisualElement is { } overlay)
                    HideElement(overlay);
            }
        }
        
        /// <summary>Keeps the capture buttons current; while the interface is
        /// hidden, elements opened since are hidden here too.</summary>
        private void UpdateFeedbackGroup()
        {
            if (captureMenu == null) return;
            // While hidden, the interface is re-scanned every 0.2 seconds, so panels opened since
            // then are hidden too.
            if (uiHidden && Time.unscaledTime >= nextHiddenScan)
            {
                nextHiddenScan = Time.unscaledTime + 0.2f;
                ApplyInterfaceHidden();
            }
            var recording = Captures.Recording;
            recordButton.EnableInClassList("recording", recording);
            recordButton.EnableInClassList("finishing", Captures.Finishing);
            var seconds = Mathf.FloorToInt(Captures.RecordingSeconds);
            // Elapsed time shows as minutes and two-digit seconds, for example 125 seconds becomes
            // "2:05". While the take finishes "…" is shown instead.
            recordTime.text = recording ? $"{seconds / 60}:{seconds % 60:00}" : Captures.Finishing ? "…" : "";
            // The record icon reads the recording state when drawn, so it is repainted only when
            // that state flips.
            if (recording != recordIconStop) { recordIconStop = recording; recordIcon.MarkDirtyRepaint(); }
            cameraButton.EnableInClassList("selecting", selecting == CapturePurpose.Screenshot);
            recordButton.EnableInClassList("selecting", selecting == CapturePurpose.Recording);
            if (CaptureSelecting) regionHint.EnableInClassList("has-box", region.HasValue);
            // Expired messages are cleared, but never during a recording, so the stop hint stays
            // up.
            if (captureStatus.text.Length > 0 && Time.unscaledTime > captureStatusUntil && !recording)
                CaptureMessage("");
        }
        
        // Circles as 40-segment polylines.
        private static void Circle(Painter2D p, Vector2 center, float radius)
        {
            // Each call starts a new path; the caller strokes or fills it afterwards.
            p.BeginPath();
            for (int i = 0; i < 40; i++)
            {
                var angle = i * MathF.PI * 2f / PhotoWordsProbeSize;
                var point = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                if (i == 0) p.MoveTo(point); else p.LineTo(point);
            }
            p.ClosePath();
        }
        
        // Camera: a block on a shutter lug with a round lens socket.
        private static VectorIcon CameraIcon(float size) => new VectorIcon("camera", size, (p, s) =>
        {
            // Line width and every point are multiplied by s, so the icon scales with its size.
            p.lineWidth = 1.8f * s;
            p.BeginPath();
            p.MoveTo(new Vector2(3f, 8f) * s);
            p.LineTo(new Vector2(7.5f, 8f) * s);
            p.LineTo(new Vector2(9f, 5.5f) * s);
            p.LineTo(new Vector2(15f, 5.5f) * s);
            p.LineTo(new Vector2(16.5f, 8f) * s);
            p.LineTo(new Vector2(21f, 8f) * s);
            p.LineTo(new Vector2(21f, 19f) * s);
            p.LineTo(new Vector2(3f, 19f) * s);
            p.ClosePath();
            // The body is stroked before Circle begins a new path, which would otherwise replace
            // it.
            p.Stroke();
            Circle(p, new Vector2(12f, 13f) * s, 3.6f * s);
            p.Stroke();
        }) { Stroke = new Color32(0x23, 0x1C, 0x00, 0xFF) };

        // Record: a red dot at rest; while a take is running, a white stop square.
        private static VectorIcon RecordIcon(float size, Func<bool> recording = null) => new VectorIcon("record", size,
            (p, s) =>
            {
                // A supplied recording delegate takes precedence; without one the icon follows
                // Captures.Recording.
                var active = recording?.Invoke() ?? Captures.Recording;
                p.fillColor = active ? Color.white : new Color32(0xD6, 0x2B, 0x2B, 0xFF);
                if (active) { p.BeginPath(); p.MoveTo(new Vector2(7f, 7f) * s); p.LineTo(new Vector2(17f, 7f) * s);
                              p.LineTo(new Vector2(17f, 17f) * s); p.LineTo(new Vector2(7f, 17f) * s); p.ClosePath(); }
                else Circle(p, new Vector2(12f, 12f) * s, 6.5f * s);
                p.Fill();
            })
        {
            OverPicture = (p, s) =>
            {
                // The overlay draws only while recording; at rest nothing is added over the
                // picture.
                if (!Captures.Recording) return;
                // Over a picture the stop square is drawn in the record colour.
                p.fillColor = new Color32(0xD6, 0x2B, 0x2B, 0xFF);
                p.BeginPath();
                p.MoveTo(new Vector2(7f, 7f) * s); p.LineTo(new Vector2(17f, 7f) * s);
                p.LineTo(new Vector2(17f, 17f) * s); p.LineTo(new Vector2(7f, 17f) * s); p.ClosePath();
                p.Fill();
            }
        };
        
        /// <summary>
        /// The host is the bootstrap object when it implements ICharacterCreator, and null
        /// otherwise.
        /// </summary>
        private ICharacterCreator CharacterCreatorHost => bootstrap as ICharacterCreator;
        /// <summary>
        /// The page counts as open only when its dialog exists and is in the open dialogs list.
        /// </summary>
        private bool CcPageOpen => ccDialog != null && dialogs.Contains(ccDialog);
        
        /// <summary>A dev-menu entry that opens the character creator.</summary>
        private void BuildCharacterCreatorEntry(VisualElement parent)
        {
            // With CharacterCreatorInDev off, no entry is built and characterCreatorEntry stays
            // unset.
            if (!CharacterCreatorInDev) return;
            characterCreatorEntry = Btn(parent, "Character creator",
                () => OpenCharacterCreator(), "dev-button");
            characterCreatorEntry.name = "dev-character-creator";
            characterCreatorEntry.tooltip = "Character creator: build a character · saved on this device";
            // The entry exists but stays hidden when there is no host to open.
            Show(characterCreatorEntry, CharacterCreatorHost != null);
        }
        
        private void OpenCharacterCreator()
        {
            var host = CharacterCreatorHost;
            // Reopening while the page is already open does nothing.
            if (host == null || CcPageOpen) return;
            var catalog = host.Catalog;
            if (catalog == null)
            {
                Toast.Show("This build has no character creator data. Rebuild it with Resources/Characters.");
                return;
            }
            if (touchActive) Feedback.Raise(Feedback.Kind.ToolChanged);
            // The dialog is built on first open and reused on later opens.
            if (ccDialog == null) BuildCharacterCreator(catalog);

            // Each open reloads the saved record. When it cannot be read, the problem is logged
            // and the defaults are used.
            ccRecord = CharacterRecord.Load(out var problem);
            if (problem != null) Debug.LogWarning("Character creator: " + problem + ". It starts from the defaults.");
            KeepHairstyle(host);
            // The stage is opened and reset to idle motion, whole body and the rest yaw before the
            // record is shown.
            host.OpenStage();
            host.Motion = "idle";
            host.FaceView = false;
            host.Yaw = CharacterCreatorRestYaw;
            host.Show(ccRecord);
            // Clearing ccShown and ccFit makes the next fit and refresh work everything out again.
            ccShown = null;
            ccFit = null;

            // Opened as a dialog, like the other pages.
            if (OpenDialog(ccDialog, SurfaceScope.Site)) { FitCharacterCreator(); RefreshCharacterCreator(); }
        }
        
        private void CharacterCreatorClosed()
        {
            // Setting ccDragPointer to -1 ends any drag still in progress on the view.
            ccDragPointer = -1;
            CharacterCreatorHost?.CloseStage();
            ccShown = null;
            // The view's background image is cleared on close.
            if (ccView != null) ccView.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            // Focus goes back to the entry only while it is displayed.
            if (characterCreatorEntry != null && Displayed(characterCreatorEntry)) ReturnFocus(characterCreatorEntry);
        }
        
        private void BuildCharacterCreator(CharacterCatalog catalog)
        {
            // The stylesheet is loaded once and cached; when it is missing the dialog is still
            // built without it.
            if (ccStyles == null) ccStyles = Resources.Load<StyleSheet>("UI/CharacterCreator");

            ccBox = Box(null, "cc-dialog");
            ccBox.name = "character-creator";
            if (Frame5Room) AddRoomFrame(ccBox);
            if (ccStyles != null) ccBox.styleSheets.Add(ccStyles);
            // The dialog ties ticking and closing to this class. The surface's Close calls
            // CloseDialog only while the page is open, so a second close does nothing.
            ccDialog = new Dialog
            {
                Box = ccBox, Backdrop = "backdrop-help",
                Tick = TickCharacterCreator,
                OnClose = CharacterCreatorClosed,
                Surface = new Surface
                {
                    Id = "character-creator", Kind = SurfaceKind.Page, Scope = SurfaceScope.Site,
                    Attach = SurfaceAttach.Screen, Layer = SurfaceLayer.Dialog, Modality = SurfaceModality.Modal,
                    Element = ccBox, Owner = this, Close = () => { if (CcPageOpen) CloseDialog(ccDialog); },
                },
            };

            var header = Box(ccBox, "cc-header");
            var titles = Box(header, "cc-titles");
            Text(titles, "Character creator", "cc-title", "w6");
            Text(titles, "Your choices save on this device.", "cc-subtitle");
            ccBack = Btn(header, "Back", () => CloseDialog(ccDialog), "cc-back", "w6");
            UiClicks.Soft(ccBack);
            ccBack.name = "character-creator-back";
            // Back is the element that receives focus when the dialog opens.
            ccDialog.Focus = ccBack;

            ccBody = Box(ccBox, "cc-body");
            ccStagePane = Box(ccBody, "cc-stage-pane");
            ccView = Box(ccStagePane, "cc-view", "pickable");
            ccView.name = "character-creator-view";
            ccViewNote = Text(ccView, "", "cc-view-note");
            BuildCharacterDrag();

            // The stage's own controls: which motion, and whole body or face.
            var stageBar = Box(ccStagePane, "cc-view-bar");
            // Both stage controls read their current value from the host on each refresh. With no
            // host, no motion is marked and the frame control marks "body".
            CcSegments(stageBar, "cc-motion", new[] { ("idle", "Idle"), ("walk", "Walk") },
                () => CharacterCreatorHost?.Motion, key => { var h = CharacterCreatorHost; if (h != null) h.Motion = key; });
            CcSegments(stageBar, "cc-frame", new[] { ("body", "Whole body"), ("face", "Face") },
                () => CharacterCreatorHost is { FaceView: true } ? "face" : "body", key =>
                {
                    var h = CharacterCreatorHost;
                    if (h != null) h.FaceView = key == "face";
                });

            // Only the option panel scrolls: the stage keeps its full height.
            ccScroll = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Auto,
                touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped,
                mouseWheelScrollSize = PhotoWordsProbeSize,
            };
            ccScroll.AddToClassList("cc-column");
            ccBody.Add(ccScroll);

            var sex = CcSection(ccScroll, "Sex", null);
            // Only "male" is labelled Male; every other sex key is labelled Female.
            CcSegments(sex, "cc-sex", catalog.Sexes.Select(s => (s, s == "male" ? "Male" : "Female")).ToArray(),
                () => ccRecord?.Sex, ChooseSex);

            // The looks: skin as swatches, shapes as choices.
            foreach (var feature in catalog.Features)
            {
                // Among colour features only skin gets a picker here; eye and hair colours get
                // their swatch rows below.
                if (feature.IsColour && feature.Key == "skin") BuildSkinPicker(catalog, feature);
                else if (!feature.IsColour) BuildShapePicker(feature);
            }
            BuildSwatches("eye", "Eye color", catalog.EyeColours, () => ccRecord.EyeColour, (int i) => ccRecord.EyeColour = i);
            BuildSwatches("hair", "Hair color", catalog.HairColours, () => ccRecord.HairColour, (int i) => ccRecord.HairColour = i);
            BuildHairstyles(catalog);

            // The dialog refits whenever its geometry changes, for example when the window is
            // resized.
            ccBox.RegisterCallback<GeometryChangedEvent>(_ => FitCharacterCreator());
        }
        
        /// <summary>
        /// When current is given, the heading gains a value label that is refreshed through
        /// ccRefresh. With later set, the section also gets the "Next slice" tag.
        /// </summary>
        private VisualElement CcSection(VisualElement parent, string title, Func<string> current, bool later = false)
        {
            var panel = Box(parent, "cc-section");
            if (later) panel.AddToClassList("cc-later");
            var heading = Box(panel, "cc-section-heading");
            Text(heading, title, "cc-section-title", "w6");
            if (later) Text(heading, "Next slice", "cc-tag", "w6");
            if (current != null)
            {
                var value = Text(heading, "", "cc-section-value");
                ccRefresh.Add(() => value.text = current());
            }
            return panel;
        }
        
        /// <summary>Plain buttons, not a radio group; the chosen one is marked on
        /// each refresh.</summary>
        private void CcSegments(VisualElement parent, string name, (string Key, string Label)[] choices,
            Func<string> chosen, Action<string> choose)
        {
            // The group's name is also the prefix of each button name, such as "cc-motion-idle".
            var group = Box(parent, "cc-segments");
            group.name = name;
            var buttons = new List<(Button Button, string Key)>();
            for (int i = 0; i < choices.Length; i++)
            {
                var (key, label) = choices[i];
                // Each click applies the choice and then refreshes, so the marking updates at
                // once.
                var button = Btn(group, label, () => { choose(key); RefreshCharacterCreator(); }, "cc-segment");
                button.name = name + "-" + key;
                // The first and last buttons get their own classes for the ends of the row.
                if (i == 0) button.AddToClassList("cc-first");
                if (i == choices.Length - 1) button.AddToClassList("cc-last");
                buttons.Add((button, key));
            }
            // On each refresh exactly the button whose key equals chosen() gets cc-on; none is
            // marked when nothing matches or chosen() returns null.
            ccRefresh.Add(() =>
            {
                var on = chosen();
                foreach (var (button, key) in buttons) button.EnableInClassList("cc-on", key == on);
            });
        }
    }
}
