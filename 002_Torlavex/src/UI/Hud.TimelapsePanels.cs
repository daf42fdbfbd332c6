/*
 * Builds the time-lapse overlay once and then positions it. BuildTimelapseList creates one dimming
 * scrim in photoLayer and adds four hidden panels as its children: the camera list, the remove
 * confirmation, the save prompt and the frame viewer. Their buttons call handler methods elsewhere
 * in this partial class. TimelapseCloseButton and TimelapseActionButton give every button the same
 * touch- or phone-dependent size and one of three colour styles. The viewer's scrub slider reads
 * and writes the shared viewer state fields, and the build ends with PlaceTimelapseList, which
 * needs the panels to exist and centres them in the safe-area band using photoLayer's current
 * layout.
 */
using System;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Builds the time-lapse camera list, its remove confirmation, the save prompt
        /// and the frame viewer, all centered in the shared HUD modal stratum.
        /// </summary>
        private void BuildTimelapseList()
        {
            // Without photoLayer nothing is built, so every timelapse field this method assigns
            // stays as it was.
            if (photoLayer == null)
            {
                return;
            }

            // Touch and phone are read once, so every size chosen below is fixed when the overlay
            // is built.
            bool touch = InterfaceLayout.Touch;
            bool phone = InterfaceLayout.Phone;

            // The shared modal scrim is the only click-dismiss target; clicks on its
            // panels do not close it.
            timelapseModalScrim = new VisualElement { name = "timelapse-modal-scrim" };
            Fill(timelapseModalScrim);
            // The panels below are all children of this scrim, so hiding it hides every panel, and
            // each panel also starts hidden on its own.
            timelapseModalScrim.style.backgroundColor = new Color(0f, 0f, 0f, 0.56f);
            timelapseModalScrim.style.display = DisplayStyle.None;
            timelapseModalScrim.RegisterCallback<PointerDownEvent>(
                (PointerDownEvent e) =>
                {
                    // StopPropagation keeps a press on the bare scrim from also reaching
                    // photoLayer or elements above it once TimelapseListBack has handled it.
                    if (e.target == timelapseModalScrim)
                    {
                        TimelapseListBack();
                        e.StopPropagation();
                    }
                });
            // The scrim must be in photoLayer before PlaceTimelapseList reads photoLayer's layout
            // to centre the panels inside it.
            photoLayer.Add(timelapseModalScrim);

            timelapseListPanel = PhotoPanel("timelapse-list");
            Rounded(timelapseListPanel, 14f,
                new Color(0.08f, 0.1f, 0.09f, 0.94f),
                new Color(1f, 1f, 1f, 0.16f), 1f);
            // PlaceTimelapseList sets left and top to the centre of the safe band, and shifting by
            // -50% of the panel's own size puts the panel's centre on that point instead of its
            // top-left corner.
            timelapseListPanel.style.translate = new Translate(
                new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent));
            // Phones get 12 px side padding instead of 16, and 10 instead of 14 above and below.
            timelapseListPanel.style.paddingLeft = phone ? 12 : 16;
            timelapseListPanel.style.paddingRight = phone ? 12 : 16;
            timelapseListPanel.style.paddingTop = phone ? 10 : 14;
            timelapseListPanel.style.paddingBottom = phone ? 10 : 14;
            timelapseListPanel.style.display = DisplayStyle.None;
            timelapseModalScrim.Add(timelapseListPanel);

            VisualElement timelapseListHeader = new VisualElement { name = "timelapse-list-header" };
            timelapseListHeader.style.flexDirection = FlexDirection.Row;
            timelapseListHeader.style.alignItems = Align.Center;
            timelapseListHeader.style.justifyContent = Justify.SpaceBetween;
            timelapseListHeader.style.marginBottom = phone ? 8 : 10;
            // With flexShrink 0 the header keeps its full height, so when the panel reaches its
            // maxHeight only the scroll view below gives up space.
            timelapseListHeader.style.flexShrink = 0f;
            timelapseListPanel.Add(timelapseListHeader);

            VisualElement timelapseListTitleWrap = new VisualElement();
            timelapseListTitleWrap.style.flexDirection = FlexDirection.Row;
            timelapseListTitleWrap.style.alignItems = Align.Center;

            Label timelapseListTitle = new Label("Time-lapse cameras") { name = "timelapse-list-title" };
            UiFonts.Apply(timelapseListTitle);
            timelapseListTitle.style.color = Color.white;
            timelapseListTitle.style.fontSize = touch ? 18 : 17;
            timelapseListTitle.style.unityFontStyleAndWeight = FontStyle.Bold;
            timelapseListTitleWrap.Add(timelapseListTitle);

            timelapseListCount = new Label { name = "timelapse-list-count" };
            UiFonts.Apply(timelapseListCount);
            timelapseListCount.style.color = new Color(1f, 1f, 1f, 0.68f);
            timelapseListCount.style.fontSize = 14f;
            timelapseListCount.style.marginLeft = 10f;
            timelapseListTitleWrap.Add(timelapseListCount);
            timelapseListHeader.Add(timelapseListTitleWrap);

            // The close button calls CloseTimelapseList, while a press on the scrim calls
            // TimelapseListBack, so the two exits run different handlers.
            timelapseListHeader.Add(TimelapseCloseButton("timelapse-list-close", CloseTimelapseList));

            // Growing and shrinking lets the scroll view take whatever height is left under the
            // header, so a long list scrolls inside the panel's maxHeight instead of stretching
            // it.
            timelapseListScroll = new ScrollView(ScrollViewMode.Vertical) { name = "timelapse-list-scroll" };
            timelapseListScroll.style.flexGrow = 1f;
            timelapseListScroll.style.flexShrink = 1f;
            timelapseListPanel.Add(timelapseListScroll);
            timelapseRemoveBox = PhotoPanel("timelapse-remove-confirm");
            Rounded(timelapseRemoveBox, 14f,
                new Color(0.08f, 0.1f, 0.09f, 0.96f),
                new Color(1f, 1f, 1f, 0.18f), 1f);
            // The fixed 340 px width is capped at 90% of the parent: in a 300 px wide parent the
            // box becomes 270 px.
            timelapseRemoveBox.style.width = 340f;
            timelapseRemoveBox.style.maxWidth = new Length(90f, LengthUnit.Percent);
            timelapseRemoveBox.style.translate = new Translate(
                new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent));
            timelapseRemoveBox.style.paddingLeft = SolderaApproachMeters;
            timelapseRemoveBox.style.paddingRight = SolderaApproachMeters;
            timelapseRemoveBox.style.paddingTop = 16f;
            timelapseRemoveBox.style.paddingBottom = 16f;
            timelapseRemoveBox.style.display = DisplayStyle.None;
            timelapseModalScrim.Add(timelapseRemoveBox);

            timelapseRemoveTitle = new Label { name = "timelapse-remove-title" };
            UiFonts.Apply(timelapseRemoveTitle);
            timelapseRemoveTitle.style.color = Color.white;
            timelapseRemoveTitle.style.fontSize = SolderaApproachMeters;
            timelapseRemoveTitle.style.unityFontStyleAndWeight = FontStyle.Bold;
            timelapseRemoveTitle.style.whiteSpace = WhiteSpace.Normal;
            timelapseRemoveBox.Add(timelapseRemoveTitle);

            timelapseRemoveNote = new Label("Its saved film stays on this device.")
            {
                name = "timelapse-remove-note"
            };
            UiFonts.Apply(timelapseRemoveNote);
            timelapseRemoveNote.style.color = new Color(1f, 1f, 1f, 0.78f);
            timelapseRemoveNote.style.fontSize = 14f;
            timelapseRemoveNote.style.whiteSpace = WhiteSpace.Normal;
            timelapseRemoveNote.style.marginTop = 6f;
            timelapseRemoveBox.Add(timelapseRemoveNote);

            VisualElement timelapseRemoveActions = new VisualElement { name = "timelapse-remove-actions" };
            timelapseRemoveActions.style.flexDirection = FlexDirection.Row;
            timelapseRemoveActions.style.justifyContent = Justify.FlexEnd;
            timelapseRemoveActions.style.alignItems = Align.Center;
            timelapseRemoveActions.style.marginTop = 16f;
            timelapseRemoveBox.Add(timelapseRemoveActions);

            // Remove gets the caution style, and Cancel below gets the primary (filled white)
            // style.
            timelapseRemoveYes = TimelapseActionButton(
                "timelapse-remove-yes",
                "Remove",
                ConfirmRemoveTimelapse,
                caution: true);
            timelapseRemoveYes.style.minWidth = 96f;
            timelapseRemoveActions.Add(timelapseRemoveYes);

            timelapseRemoveCancel = TimelapseActionButton(
                "timelapse-remove-cancel",
                RazeCancelLabel,
                CloseTimelapseRemoveConfirm,
                primary: true);
            timelapseRemoveCancel.style.minWidth = 96f;
            // Action buttons come with zero margins, so this 8 px margin is the only gap between
            // Remove and Cancel.
            timelapseRemoveCancel.style.marginLeft = 8f;
            timelapseRemoveActions.Add(timelapseRemoveCancel);

            timelapseSaveAsk = PhotoPanel("timelapse-save-ask");
            Rounded(timelapseSaveAsk, 14f,
                new Color(0.08f, 0.1f, 0.09f, 0.96f),
                new Color(1f, 1f, 1f, 0.18f), 1f);
            timelapseSaveAsk.style.width = 320f;
            // As with the remove box, 320 px is capped at 90% of the parent width.
            timelapseSaveAsk.style.maxWidth = new Length(90f, LengthUnit.Percent);
            timelapseSaveAsk.style.translate = new Translate(
                new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent));
            timelapseSaveAsk.style.display = DisplayStyle.None;

            Label timelapseSaveAskText = new Label(
                "Torlavexation saves your time-lapse film to your Photos library.");
            UiFonts.Apply(timelapseSaveAskText);
            timelapseSaveAskText.style.whiteSpace = WhiteSpace.Normal;
            timelapseSaveAskText.style.color = Color.white;
            timelapseSaveAskText.style.fontSize = 15f;
            timelapseSaveAskText.style.marginBottom = 12f;
            timelapseSaveAsk.Add(timelapseSaveAskText);

            // Continue is the prompt's only button; a press on the bare scrim still runs
            // TimelapseListBack.
            Button timelapseSaveAskOk = TimelapseActionButton(
                "timelapse-save-ask-continue",
                "Continue",
                ContinueTimelapseSaveAsk,
                primary: true);
            timelapseSaveAsk.Add(timelapseSaveAskOk);
            timelapseModalScrim.Add(timelapseSaveAsk);

            timelapseViewer = PhotoPanel("timelapse-viewer");
            Rounded(timelapseViewer, 14f,
                new Color(0.06f, 0.08f, 0.07f, 0.96f),
                new Color(1f, 1f, 1f, 0.16f), 1f);
            timelapseViewer.style.translate = new Translate(
                new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent));
            timelapseViewer.style.paddingLeft = phone ? 10 : 14;
            timelapseViewer.style.paddingRight = phone ? 10 : 14;
            timelapseViewer.style.paddingTop = phone ? 8 : 12;
            timelapseViewer.style.paddingBottom = phone ? 8 : 12;
            // The viewer's width and height are set later by PlaceTimelapseList, not here.
            timelapseViewer.style.display = DisplayStyle.None;
            timelapseModalScrim.Add(timelapseViewer);

            VisualElement viewerHeader = new VisualElement { name = "timelapse-viewer-header" };
            viewerHeader.style.flexDirection = FlexDirection.Row;
            viewerHeader.style.alignItems = Align.Center;
            viewerHeader.style.justifyContent = Justify.SpaceBetween;
            viewerHeader.style.marginBottom = phone ? 6 : 8;
            // Header and controls both refuse to shrink, so inside the viewer's fixed height only
            // the stage gives up space.
            viewerHeader.style.flexShrink = 0f;
            timelapseViewer.Add(viewerHeader);

            timelapseViewerTitle = new Label { name = "timelapse-viewer-title" };
            UiFonts.Apply(timelapseViewerTitle);
            timelapseViewerTitle.style.color = Color.white;
            timelapseViewerTitle.style.fontSize = touch ? 17 : 16;
            timelapseViewerTitle.style.unityFontStyleAndWeight = FontStyle.Bold;
            viewerHeader.Add(timelapseViewerTitle);

            viewerHeader.Add(TimelapseCloseButton("timelapse-viewer-close", CloseTimelapseViewer));

            // The stage grows into the height left between header and controls but never drops
            // below 120 px; hidden overflow clips the image to its 8 px rounded corners.
            timelapseViewerStage = new VisualElement { name = "timelapse-viewer-stage" };
            timelapseViewerStage.style.flexGrow = 1f;
            timelapseViewerStage.style.flexShrink = 1f;
            timelapseViewerStage.style.minHeight = 120f;
            timelapseViewerStage.style.backgroundColor = Color.black;
            timelapseViewerStage.style.borderTopLeftRadius = 8f;
            timelapseViewerStage.style.borderTopRightRadius = 8f;
            timelapseViewerStage.style.borderBottomLeftRadius = 8f;
            timelapseViewerStage.style.borderBottomRightRadius = 8f;
            timelapseViewerStage.style.overflow = Overflow.Hidden;
            timelapseViewer.Add(timelapseViewerStage);

            // Ignoring picking lets presses pass through the image to the stage beneath it.
            timelapseViewerImage = new VisualElement
            {
                name = "timelapse-viewer-image",
                pickingMode = PickingMode.Ignore
            };
            Fill(timelapseViewerImage);
            timelapseViewerImage.style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
            timelapseViewerImage.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
            timelapseViewerImage.style.backgroundRepeat = new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat);
            // Contain scales each frame to fit the stage whole without cropping, centred, with the
            // black stage showing in any leftover space.
            timelapseViewerImage.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
            timelapseViewerStage.Add(timelapseViewerImage);

            VisualElement timelapseViewerControls = new VisualElement { name = "timelapse-viewer-controls" };
            timelapseViewerControls.style.flexDirection = FlexDirection.Row;
            timelapseViewerControls.style.alignItems = Align.Center;
            timelapseViewerControls.style.marginTop = phone ? 6 : 8;
            timelapseViewerControls.style.flexShrink = 0f;
            timelapseViewer.Add(timelapseViewerControls);

            // The play toggle starts with the label "Pause"; its 76 or 68 px minimum width is set
            // on top of the shared button height.
            timelapseViewerPlay = TimelapseActionButton("timelapse-viewer-play", "Pause", ToggleTimelapseViewerPlay);
            timelapseViewerPlay.style.minWidth = touch ? 76 : 68;
            timelapseViewerControls.Add(timelapseViewerPlay);

            // Prev and next call StepTimelapseViewer with -1 and +1; the touch minimum width of 44
            // px matches the touch button height.
            timelapseViewerPrev = TimelapseActionButton(
                "timelapse-viewer-prev",
                "‹",
                () => StepTimelapseViewer(-1));
            timelapseViewerPrev.style.minWidth = touch ? 44 : 34;
            timelapseViewerPrev.style.marginLeft = 6f;
            timelapseViewerControls.Add(timelapseViewerPrev);

            // The slider starts with both ends at 1 and counts frames from 1, while
            // timelapseViewerIndex counts from 0.
            timelapseViewerScrub = new SliderInt(1, 1, SliderDirection.Horizontal, 0f)
            {
                name = "timelapse-viewer-scrub"
            };
            timelapseViewerScrub.style.flexGrow = 1f;
            timelapseViewerScrub.style.marginLeft = 8f;
            timelapseViewerScrub.style.marginRight = 8f;
            timelapseViewerScrub.RegisterValueChangedCallback(
                (ChangeEvent<int> e) =>
                {
                    // Changes while the viewer is closed or has no frames are ignored, so nothing
                    // below can index an empty list.
                    if (!timelapseViewerOpen || timelapseViewerFrames == null || timelapseViewerFrames.Count == 0)
                    {
                        return;
                    }

                    // Converts the 1-based slider value to a 0-based index and clamps it: with 10
                    // frames, value 10 gives 9 and an out-of-range 12 also gives 9.
                    int index = Mathf.Clamp(e.newValue - 1, 0, timelapseViewerFrames.Count - 1);
                    // Setting the slider to the frame already shown does nothing, so only a move
                    // to a different frame stops playback.
                    if (index != timelapseViewerIndex)
                    {
                        // Playing is cleared before the buttons are refreshed, so
                        // UpdateTimelapseViewerButtons sees the paused state before the new frame
                        // is shown.
                        timelapseViewerPlaying = false;
                        UpdateTimelapseViewerButtons();
                        ShowTimelapseViewerFrame(index);
                    }
                });
            timelapseViewerControls.Add(timelapseViewerScrub);

            timelapseViewerNext = TimelapseActionButton(
                "timelapse-viewer-next",
                "›",
                () => StepTimelapseViewer(1));
            timelapseViewerNext.style.minWidth = touch ? 44 : 34;
            timelapseViewerControls.Add(timelapseViewerNext);

            // The counter neither wraps nor shrinks, so when the row narrows the growing scrub
            // slider takes up the change.
            timelapseViewerCounter = new Label { name = "timelapse-viewer-counter" };
            UiFonts.Apply(timelapseViewerCounter);
            timelapseViewerCounter.style.color = new Color(1f, 1f, 1f, 0.85f);
            timelapseViewerCounter.style.fontSize = touch ? 14 : 13;
            timelapseViewerCounter.style.whiteSpace = WhiteSpace.NoWrap;
            timelapseViewerCounter.style.marginLeft = 10f;
            timelapseViewerCounter.style.flexShrink = 0f;
            timelapseViewerControls.Add(timelapseViewerCounter);

            // Runs last because it positions and sizes the panels created above.
            PlaceTimelapseList();
        }

        private static VisualElement TimelapseCloseButton(string name, Action clicked)
        {
            bool touch = InterfaceLayout.Touch;
            // On touch screens the button is 44 px across, 32 px otherwise; the same d sets the
            // face radius below.
            float d = touch ? 44f : 32f;
            RoundButton close = new RoundButton(name, d, clicked, 44f);
            // Without touch the round face is hidden and only the icon shows; on touch a radius of
            // d / 2 (22 px) makes the face a full circle.
            if (!touch)
            {
                close.Face.style.display = DisplayStyle.None;
            }
            else
            {
                Rounded(close.Face, d / 2f,
                    new Color(1f, 1f, 1f, 0.12f),
                    new Color(1f, 1f, 1f, 0.25f), 1f);
            }

            // The cross is drawn at 14 on touch and 12 otherwise, and placed with 15 or 13.
            VectorIcon icon = VectorIcon.Close(touch ? 14 : 12);
            icon.Stroke = Color.white;
            close.SetIcon(icon, touch ? 15f : 13f);
            close.tooltip = "Close";
            // Not shrinking keeps the close button its full size when the header's title is long.
            close.style.flexShrink = 0f;
            return close;
        }

        /// <summary>
        /// All three styles share one size: 44 px tall on touch and 32 px otherwise, 14 px text on
        /// phones and PhotoFontSize elsewhere.
        /// </summary>
        private static Button TimelapseActionButton(
            string name,
            string text,
            Action clicked,
            bool primary = false,
            bool caution = false)
        {
            bool touch = InterfaceLayout.Touch;
            bool phone = InterfaceLayout.Phone;
            Button button = new Button(clicked) { name = name, text = text };
            UiFonts.Apply(button);
            button.style.fontSize = phone ? 14 : PhotoFontSize;
            button.style.height = touch ? 44 : 32;
            // All margins are zeroed so the caller decides spacing, as the remove dialog does with
            // its 8 px left margin on Cancel.
            button.style.marginLeft = 0f;
            button.style.marginRight = 0f;
            button.style.marginTop = 0f;
            button.style.marginBottom = 0f;
            button.style.paddingLeft = phone ? 10 : 12;
            button.style.paddingRight = phone ? 10 : 12;
            button.style.paddingTop = 0f;
            button.style.paddingBottom = 0f;
            button.style.unityTextAlign = TextAnchor.MiddleCenter;
            button.style.whiteSpace = WhiteSpace.NoWrap;
            button.style.flexShrink = 0f;

            // Primary is checked first, so a button given both primary and caution gets the
            // primary style.
            if (primary)
            {
                // Primary is a near-opaque white fill with dark text that uses the panels'
                // background colour.
                Rounded(button, 8f,
                    new Color(1f, 1f, 1f, 0.9f),
                    new Color(1f, 1f, 1f, 0.9f), 1f);
                button.style.color = new Color(0.08f, 0.1f, 0.09f);
            }
            else if (caution)
            {
                // Caution draws its fill and border from TimelapseCaution* and uses pinkish text.
                Rounded(button, 8f, TimelapseCautionFill, TimelapseCautionBorder, 1f);
                button.style.color = new Color(1f, 0.84f, 0.82f);
            }
            else
            {
                Rounded(button, 8f,
                    new Color(1f, 1f, 1f, 0.08f),
                    new Color(1f, 1f, 1f, 0.3f), 1f);
                button.style.color = Color.white;
            }

            return button;
        }

        /// <summary>Center time-lapse panels in the integral HUD modal band.</summary>
        private void PlaceTimelapseList()
        {
            // Needs both photoLayer and the list panel, so this does nothing if BuildTimelapseList
            // returned early.
            if (photoLayer == null || timelapseListPanel == null)
            {
                return;
            }

            InterfaceLayout.Insets safe = InterfaceLayout.SafeInsets(InterfaceLayout.Scale());
            Rect bounds = photoLayer.layout;
            // Before the first layout pass the size is NaN or zero, so 800 by 500 is used instead.
            // A layer 1000 by 600 with 40 px left and right insets and 20 px top inset (not phone)
            // gives a band of 920 by 580 and a centre of (500, 310).
            float layerW = float.IsNaN(bounds.width) || bounds.width <= 0f ? 800f : bounds.width;
            float layerH = float.IsNaN(bounds.height) || bounds.height <= 0f ? 500f : bounds.height;
            float margin = InterfaceLayout.Phone ? 12f : 24f;
            // The band never goes below 320 by 220 and a panel's limit never below 300 by 200,
            // even if the insets leave less room than that.
            float bandW = Mathf.Max(320f, layerW - safe.Left - safe.Right);
            float bandH = Mathf.Max(220f, layerH - safe.Top - safe.Bottom);
            // Each panel limit is the band less a 24 px margin on each side (12 on phones): for
            // the 920 by 580 band, that is 872 by 532.
            float maxPanelW = Mathf.Max(300f, bandW - margin * 2f);
            float maxPanelH = Mathf.Max(200f, bandH - margin * 2f);
            float centerX = safe.Left + bandW * 0.5f;
            float centerY = safe.Top + bandH * 0.5f;

            // Only left and top are set here; the -50% translate on each panel turns that point
            // into the panel's centre.
            void CenterInSafe(VisualElement panel)
            {
                if (panel == null)
                {
                    return;
                }

                panel.style.left = centerX;
                panel.style.top = centerY;
            }

            CenterInSafe(timelapseListPanel);
            CenterInSafe(timelapseViewer);
            CenterInSafe(timelapseRemoveBox);
            CenterInSafe(timelapseSaveAsk);

            // The list panel is 640 wide unless the band is narrower, and its height is limited by
            // ProjectNoticeWidth and maxPanelH, whichever is smaller. For the 872 px limit, the
            // list stays 640.
            timelapseListPanel.style.width = Mathf.Min(640f, maxPanelW);
            timelapseListPanel.style.maxHeight = Mathf.Min(ProjectNoticeWidth, maxPanelH);
            // The viewer gets a fixed size rather than a maximum: for the 872 by 532 limits it
            // becomes 872 by 532, since both are below 960 by 640.
            timelapseViewer.style.width = Mathf.Min(960f, maxPanelW);
            timelapseViewer.style.height = Mathf.Min(640f, maxPanelH);
        }
    }
}
