/*
 * Builds and runs the time-lapse camera flow inside the photo layer. BuildTimelapse creates the
 * button row, the Cancel bar, the aiming panel, the prompt and the pin, and sets each one's
 * display from timelapseStage, so a rebuild in mid-placement shows the right parts. StartTimelapse
 * moves the stage from None to Placing and starts TimelapseFrames, which ticks the controller each
 * frame and either moves the pin or passes a spot to BeginTimelapseAim, which moves the stage to
 * Aiming. ConfirmTimelapse and CancelTimelapse both finish in CloseTimelapse, which sets the stage
 * back to None and fades the photo box in again. timelapseFades holds the running fade coroutines,
 * and timelapseDisabled holds the picking modes taken from the faded parts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        private void BuildTimelapse()
        {
            // Without the photo layer or the box body there is nothing to attach to, so the method
            // returns before it changes any state.
            if (photoLayer == null || photoBoxBody == null)
            {
                return;
            }

            // Leave a previous layer before attaching the rows.
            if (timelapseLayer != null && timelapseLayer != photoLayer)
            {
                TimelapseListLeft();
            }
            // Stop any fades still running from an earlier placement.
            StopTimelapseFades();
            // Recording the layer lets the next build notice a new layer and run the leave step
            // above only in that case.
            timelapseLayer = photoLayer;

            // The row of time-lapse buttons under the Photo button.
            photoTimelapseRow = new VisualElement { name = "photo-timelapse-row" };
            photoTimelapseRow.style.flexDirection = FlexDirection.Row;
            photoTimelapseRow.style.alignItems = Align.Center;
            photoTimelapseRow.style.marginTop = PhotoRowGap;
            photoBoxBody.Add(photoTimelapseRow);
            // Both halves get flexGrow 1 and flexBasis 0, so they split the row evenly whatever
            // their label lengths; while the list half is hidden, this button takes the whole
            // width.
            photoTimelapse = new Button(StartTimelapse) { name = "photo-timelapse", text = "Set up a time-lapse camera" };
            photoTimelapse.AddToClassList("photo-chip");
            UiFonts.Apply(photoTimelapse);
            photoTimelapse.style.fontSize = PhotoFontSize;
            // Touch screens get 44-unit buttons and other screens 36-unit ones; the list half
            // below uses the same rule so the two halves match.
            photoTimelapse.style.height = InterfaceLayout.Touch ? 44 : 36;
            photoTimelapse.style.flexGrow = 1; photoTimelapse.style.flexBasis = 0;
            photoTimelapse.style.marginTop = photoTimelapse.style.marginBottom =
                photoTimelapse.style.marginLeft = photoTimelapse.style.marginRight = 0;
            photoTimelapse.style.paddingLeft = photoTimelapse.style.paddingRight = 10;
            photoTimelapse.style.paddingTop = photoTimelapse.style.paddingBottom = 0;
            photoTimelapse.style.unityTextAlign = TextAnchor.MiddleCenter;
            photoTimelapse.style.whiteSpace = WhiteSpace.NoWrap;
            photoTimelapseRow.Add(photoTimelapse);
            photoTimelapseList = new Button(OpenTimelapseList) { name = "photo-timelapse-list", text = "Cameras" };
            photoTimelapseList.AddToClassList("photo-chip");
            UiFonts.Apply(photoTimelapseList);
            photoTimelapseList.style.fontSize = PhotoFontSize;
            photoTimelapseList.style.height = InterfaceLayout.Touch ? 44 : 36;
            photoTimelapseList.style.flexGrow = 1; photoTimelapseList.style.flexBasis = 0;
            photoTimelapseList.style.marginTop = photoTimelapseList.style.marginBottom =
                photoTimelapseList.style.marginRight = 0;
            photoTimelapseList.style.marginLeft = 6; // a gap between the two halves
            photoTimelapseList.style.paddingLeft = photoTimelapseList.style.paddingRight = 10;
            photoTimelapseList.style.paddingTop = photoTimelapseList.style.paddingBottom = 0;
            photoTimelapseList.style.unityTextAlign = TextAnchor.MiddleCenter;
            photoTimelapseList.style.whiteSpace = WhiteSpace.NoWrap;
            // The list half starts hidden; RefreshTimelapseButtons runs only after both buttons
            // exist.
            photoTimelapseList.style.display = DisplayStyle.None;
            photoTimelapseRow.Add(photoTimelapseList);
            RefreshTimelapseButtons();

            // Cancel bar shown while the camera is being placed.
            timelapsePlaceBar = PhotoPanel("timelapse-place");
            // Left at 50% plus a translate of minus 50% of the bar's own width centres the bar
            // horizontally, whatever its width.
            timelapsePlaceBar.style.left = new Length(50, LengthUnit.Percent);
            timelapsePlaceBar.style.translate = new Translate(new Length(-50, LengthUnit.Percent), 0);
            timelapsePlaceBar.Add(TimelapseButton("timelapse-place-cancel", RazeCancelLabel, CancelTimelapse, false));
            // Because display follows the stage, a rebuild during placement shows the bar again
            // instead of dropping it.
            timelapsePlaceBar.style.display = timelapseStage == TimelapseStage.Placing
                ? DisplayStyle.Flex : DisplayStyle.None;
            photoLayer.Add(timelapsePlaceBar);

            // The aiming panel: title, hour picker and Cancel/Confirm.
            timelapsePanel = PhotoPanel("timelapse-panel");
            timelapsePanel.style.left = new Length(50, LengthUnit.Percent);
            timelapsePanel.style.translate = new Translate(new Length(-50, LengthUnit.Percent), 0);
            // The 94% cap keeps a margin on narrow screens, and the title's Normal white space
            // lets it wrap rather than overflow.
            timelapsePanel.style.maxWidth = new StyleLength(new Length(94, LengthUnit.Percent));
            timelapsePanel.style.alignItems = Align.Center;

            var title = new Label("Adjust the camera position and zoom") { name = "timelapse-title" };
            UiFonts.Apply(title);
            title.style.color = Color.white;
            title.style.whiteSpace = WhiteSpace.Normal;
            title.style.unityTextAlign = TextAnchor.MiddleCenter;
            timelapsePanel.Add(title);

            var hourRow = TimelapseRow();
            var hourLabel = new Label("Take a photo every day at") { name = "timelapse-hour-label" };
            UiFonts.Apply(hourLabel);
            hourLabel.style.color = Color.white;
            hourLabel.style.marginRight = 6;
            hourRow.Add(hourLabel);
            // The arrows step the hour by minus one and plus one; StepTimelapseHour wraps the
            // result into 0 to 23.
            hourRow.Add(TimelapseButton("timelapse-hour-earlier", "‹", () => StepTimelapseHour(-1), false));
            // The text starts from timelapseHour as it stands; BeginTimelapseAim writes it again
            // when aiming begins.
            timelapseHourText = new Label(TimelapseCamera.HourText(timelapseHour)) { name = "timelapse-hour" };
            UiFonts.Apply(timelapseHourText);
            timelapseHourText.style.color = Color.white;
            // A fixed minimum width for the hour text stops the row from collapsing around short
            // hour strings.
            timelapseHourText.style.minWidth = 72;
            timelapseHourText.style.unityTextAlign = TextAnchor.MiddleCenter;
            hourRow.Add(timelapseHourText);
            hourRow.Add(TimelapseButton("timelapse-hour-later", "›", () => StepTimelapseHour(1), false));
            timelapsePanel.Add(hourRow);

            var buttons = TimelapseRow();
            buttons.Add(TimelapseButton("timelapse-cancel", RazeCancelLabel, CancelTimelapse, false));
            buttons.Add(TimelapseButton("timelapse-confirm", "Confirm", ConfirmTimelapse, true));
            timelapsePanel.Add(buttons);
            timelapsePanel.style.display = timelapseStage == TimelapseStage.Aiming
                ? DisplayStyle.Flex : DisplayStyle.None;
            photoLayer.Add(timelapsePanel);

            // The placement prompt near the top of the layer.
            timelapseWordsBox = PhotoPanel("timelapse-words");
            // Ignore picking on the box and its label lets pointer presses reach the site under
            // the prompt, which placement needs.
            timelapseWordsBox.pickingMode = PickingMode.Ignore;
            timelapseWordsBox.style.left = new Length(50, LengthUnit.Percent);
            timelapseWordsBox.style.top = new StyleLength(new Length(14, LengthUnit.Percent));
            timelapseWordsBox.style.translate = new Translate(new Length(-50, LengthUnit.Percent), 0);
            var timelapseWords = new Label("Select a position for the camera") { name = "timelapse-words-text", pickingMode = PickingMode.Ignore };
            UiFonts.Apply(timelapseWords);
            timelapseWords.style.color = Color.white;
            timelapseWords.style.fontSize = 17;
            timelapseWords.style.unityTextAlign = TextAnchor.MiddleCenter;
            timelapseWordsBox.Add(timelapseWords);
            timelapseWordsBox.style.display = timelapseStage == TimelapseStage.Placing
                ? DisplayStyle.Flex : DisplayStyle.None;
            photoLayer.Add(timelapseWordsBox);

            // The pin: a disc over a short stem whose tip marks the spot.
            timelapseMarker = new VisualElement { name = "timelapse-marker", pickingMode = PickingMode.Ignore };
            timelapseMarker.style.position = Position.Absolute;
            timelapseMarker.style.width = TimelapseMarkerDisc;
            timelapseMarker.style.height = 35;
            timelapseMarker.style.alignItems = Align.Center;
            timelapseMarkerRing = new VisualElement { name = "timelapse-marker-disc", pickingMode = PickingMode.Ignore };
            timelapseMarkerRing.style.width = TimelapseMarkerDisc;
            timelapseMarkerRing.style.height = TimelapseMarkerDisc;
            timelapseMarkerRing.style.flexShrink = 0;
            timelapseMarkerRing.style.alignItems = Align.Center;
            timelapseMarkerRing.style.justifyContent = Justify.Center;
            Rounded(timelapseMarkerRing, 13, new Color(0.08f, 0.10f, 0.09f, 0.82f),
                TimelapseFreeColor, 2);
            timelapseMarkerRing.Add(VectorIcon.PhotoCamera(15));
            timelapseMarker.Add(timelapseMarkerRing);
            timelapseMarkerStem = new VisualElement { name = "timelapse-marker-stem", pickingMode = PickingMode.Ignore };
            timelapseMarkerStem.style.width = 2;
            timelapseMarkerStem.style.height = TimelapseMarkerStemHeight;
            timelapseMarkerStem.style.flexShrink = 0;
            timelapseMarkerStem.style.backgroundColor = TimelapseFreeColor;
            timelapseMarker.Add(timelapseMarkerStem);
            // The colour now on the pin's parts is recorded so that PlaceTimelapseMarker rewrites
            // the border and stem styles only when the colour changes.
            timelapseMarkerColor = TimelapseFreeColor;
            timelapseMarker.style.display = DisplayStyle.None;
            // Behind the layer's other children.
            photoLayer.Insert(0, timelapseMarker);

            // A rebuild during a placement keeps the faded parts hidden.
            if (timelapseStage != TimelapseStage.None)
            {
                // With no photo box the list is empty and nothing is hidden.
                foreach (var part in TimelapseFadedParts())
                {
                    part.style.display = DisplayStyle.None;
                }
            }
            BuildTimelapseList();
            // The toast and the veil go to the front after the new panels are added; the veil goes
            // last, so it ends on top of everything.
            photoToastBox.BringToFront();
            photoVeil.BringToFront();

            // Re-place the bars whenever the layer's geometry changes.
            photoLayer.RegisterCallback<GeometryChangedEvent>(_ => PlaceTimelapse());
            // PlaceTimelapse returns early until the Cancel bar exists, so this first call places
            // the bars now instead of waiting for the first geometry event.
            PlaceTimelapse();
        }

        /// <summary>
        /// A centred horizontal row with an 8-unit top gap, used for the hour picker and for the
        /// Cancel/Confirm pair.
        /// </summary>
        private VisualElement TimelapseRow()
        {
            return new VisualElement { style =
            { flexDirection = FlexDirection.Row, alignItems = Align.Center,
              justifyContent = Justify.Center, marginTop = 8 } };
        }

        /// <summary>A button for the time-lapse bars. On a touch screen it
        /// takes a 44-unit minimum height; labels get a 96-unit minimum width,
        /// single-character arrows a 36-unit one.</summary>
        private static Button TimelapseButton(string name, string text,
            Action clicked, bool primary)
        {
            var button = new Button(clicked) { name = name, text = text };
            UiFonts.Apply(button);
            // Only Confirm passes primary, so it is the one button that gets the primary-button
            // class.
            if (primary)
            {
                button.AddToClassList("primary-button");
            }
            if (InterfaceLayout.Touch)
            {
                button.style.minHeight = 44;
            }
            // Ordinary Cancel/Confirm get one width policy; the tiny hour arrows
            // keep a shorter minimum.
            button.style.minWidth = text.Length > 1
                ? 96 : 36;
            return button;
        }

        /// <summary>Keeps the Cancel bar and the aiming panel above the
        /// bottom safe inset, then places the camera list.</summary>
        private void PlaceTimelapse()
        {
            // The Cancel bar and the aiming panel are always built together, so checking one also
            // covers the panel.
            if (timelapsePlaceBar == null)
            {
                return;
            }
            var insets = InterfaceLayout.SafeInsets(InterfaceLayout.Scale());
            // For example, a bottom inset of 20 on a phone puts both bars 26 units up; on other
            // screens the same inset gives 36.
            float fromBottom = InterfaceLayout.Phone ? 6f : 16f;
            timelapsePlaceBar.style.bottom = insets.Bottom + fromBottom;
            timelapsePanel.style.bottom = insets.Bottom + fromBottom;
            PlaceTimelapseList();
        }

        /// <summary>The parts faded out while a camera is placed: the photo
        /// box, when there is one.</summary>
        private IEnumerable<VisualElement> TimelapseFadedParts()
        {
            // The sequence is empty when there is no photo box, so every loop over the faded parts
            // then does nothing.
            if (photoBox != null) yield return photoBox;
        }

        private void StartTimelapse()
        {
            // Any of these conditions turns the button into a no-op: photo mode inactive, no host,
            // photoBusy, a placement already running, the overlay open, or no controller.
            if (!PhotoMode.Active || PhotoMode.Host == null || photoBusy
                || timelapseStage != TimelapseStage.None || TimelapseOverlayOpen
                || controller == null)
            {
                return;
            }
            // The camera cap: refused with a reason.
            if (controller.TimelapseCameras().Count >= 5)
            {
                ShowPhotoToast(controller.DecorProblem("decor-camera-limit"));
                return;
            }
            // When the controller declines, the stage stays None and nothing on screen has changed
            // yet.
            if (!controller.BeginTimelapse())
            {
                return;
            }
            timelapseStage = TimelapseStage.Placing;
            // Each placement starts at hour 12, whatever hour the previous camera used.
            timelapseHour = 12;
            // Hide the prompt and toast, and fade the photo box out while placing.
            photoAsk.style.display = DisplayStyle.None;
            photoToastBox.style.display = DisplayStyle.None;
            // Stopping earlier fades first keeps two coroutines from driving the same part's
            // opacity at once.
            StopTimelapseFades();
            foreach (var part in TimelapseFadedParts())
            {
                // The part is disabled and made unpickable before its fade starts, so it cannot
                // take clicks while it fades out.
                DisableTimelapseFaded(part);
                timelapseFades.Add(StartCoroutine(RunApproachFade(part)));
            }
            photoWords.text = "";
            photoWords.style.opacity = 0;
            timelapseWordsBox.style.display = DisplayStyle.Flex;
            timelapsePlaceBar.style.display = DisplayStyle.Flex;
            // The flag stops a second frame loop; TimelapseFrames sets it on entry and clears it
            // on exit.
            if (!timelapseFramesRunning)
            {
                StartCoroutine(TimelapseFrames());
            }
        }

        /// <summary>Runs each frame while photo mode lasts: during placement
        /// it ticks the controller and moves the pin; afterwards it keeps the
        /// pin on the camera's spot until the spot is gone.</summary>
        private IEnumerator TimelapseFrames()
        {
            timelapseFramesRunning = true;
            // Each pass waits one frame first and then checks photo mode and the controller again,
            // because either may have changed during the wait.
            while (PhotoMode.Active && controller != null)
            {
                yield return null;
                if (!PhotoMode.Active || controller == null)
                {
                    break;
                }

                if (timelapseStage == TimelapseStage.Placing)
                {
                    // When the first value is present it is the spot to aim from and ends
                    // placement; a problem key is turned into toast text by DecorProblem.
                    var (refused, problem) = controller.TickTimelapse();
                    if (problem != null)
                    {
                        ShowPhotoToast(controller.DecorProblem(problem));
                    }
                    if (refused != null)
                    {
                        BeginTimelapseAim(refused.Value);
                    }
                    else if (controller.TimelapseGhost is { } hint)
                    {
                        PlaceTimelapseMarker(hint.Foot,
                            hint.Refusal == null
                                ? TimelapseFreeColor : TimelapseRefusedColor);
                    }
                    else
                    {
                        HideTimelapseMarker();
                    }
                    // Placing frames skip the after-placement branch below.
                    continue;
                }
                if (controller.TimelapseFoot is { } spot)
                {
                    // This branch runs while aiming and after the panel closes; the ghost is kept
                    // on each frame for as long as the spot exists.
                    controller.KeepTimelapseGhost();
                    // The pin shows only once the panel has closed and no
                    // photo aim is running.
                    if (timelapseStage != TimelapseStage.None || PhotoMode.Host?.Aiming == true)
                    {
                        HideTimelapseMarker();
                    }
                    else
                    {
                        PlaceTimelapseMarker(spot.Foot, TimelapseFreeColor);
                    }
                }
                else
                {
                    // Spot gone: hide the pin, and stop once the panel is closed.
                    HideTimelapseMarker();
                    // While aiming the loop keeps running even without a spot; it stops only once
                    // the spot is gone and the stage is None.
                    if (timelapseStage == TimelapseStage.None)
                    {
                        break;
                    }
                }
            }
            HideTimelapseMarker();
            // Clearing the flag on every exit path lets the next StartTimelapse start a new loop.
            timelapseFramesRunning = false;
        }

        /// <summary>A world point's position on the window, or none when the
        /// point is behind the field camera.</summary>
        private Vector2? WindowPoint(Vector3 world)
        {
            var cam = controller?.FieldCamera;
            if (cam == null)
            {
                return null;
            }
            var screen = cam.WorldToScreenPoint(world);
            // The z value is the point's depth in front of the camera; 0.1 or less counts as
            // behind it and yields no position.
            if (screen.z <= 0.1f)
            {
                return null;
            }
            return FixedCanvas.ToWindow(new Vector2(screen.x, screen.y));
        }

        /// <summary>Positions the pin with its tip over a world point, in the
        /// given colour. The pin is hidden when the point cannot be projected
        /// or falls outside the layer.</summary>
        private void PlaceTimelapseMarker(Vector3 foot, Color color)
        {
            // A missing pin, a missing panel or a point that cannot be projected all hide the pin.
            if (!(timelapseMarker != null && root?.panel is { } vp) ||
                WindowPoint(foot) is not { } point)
            {
                HideTimelapseMarker();
                return;
            }
            // Window pixels to panel, then layer positions.
            var panelPoint = RuntimePanelUtils.ScreenToPanel(vp,
                new Vector2(point.x, Screen.height - point.y) * ActionToast.CaptureScale);
            var local = photoLayer.WorldToLocal(panelPoint);
            // A point outside the layer hides the pin.
            var box = photoLayer.layout;
            // A NaN x, or any coordinate below zero or beyond the layer's width or height, hides
            // the pin instead of drawing it off the layer.
            if (float.IsNaN(local.x) || local.x < 0 || local.y < 0 ||
                local.x > box.width || local.y > box.height)
            {
                HideTimelapseMarker();
                return;
            }
            if (color != timelapseMarkerColor)
            {
                timelapseMarkerColor = color;
                timelapseMarkerRing.style.borderTopColor = color;
                timelapseMarkerRing.style.borderBottomColor = color;
                timelapseMarkerRing.style.borderLeftColor = color;
                timelapseMarkerRing.style.borderRightColor = color;
                timelapseMarkerStem.style.backgroundColor = color;
            }
            // Taking 13 from x centres the 26-wide pin on the point; taking 37 from y (2 + 26 + 9)
            // puts the stem tip 2 units above it. For a local point of (200, 300), the pin gets
            // left 187 and top 263, so it spans 263 to 298.
            timelapseMarker.style.left = local.x - 13;
            timelapseMarker.style.top = local.y - TimelapseMarkerGap - TimelapseMarkerDisc - TimelapseMarkerStemHeight;
            timelapseMarker.style.display = DisplayStyle.Flex;
            // The tip is kept in panel coordinates, not layer coordinates, with the same 2-unit
            // lift.
            timelapseMarkerTip = new Vector2(panelPoint.x, panelPoint.y - TimelapseMarkerGap);
            timelapseMarkerShown = true;
        }

        /// <summary>Hides the pin.</summary>
        private void HideTimelapseMarker()
        {
            // The shown flag is cleared even when the pin was never built.
            timelapseMarkerShown = false;
            if (timelapseMarker != null)
            {
                timelapseMarker.style.display = DisplayStyle.None;
            }
        }

        private void BeginTimelapseAim(SiteController.TimelapseSpot foot)
        {
            // The placement prompt, the pin and the Cancel bar are hidden before the host is asked
            // to aim.
            timelapseWordsBox.style.display = DisplayStyle.None;
            HideTimelapseMarker();
            // The aiming panel carries its own Cancel.
            timelapsePlaceBar.style.display = DisplayStyle.None;
            // The aim starts at TimelapseCamera.Eye of the spot's foot, with the spot's yaw, zero
            // pitch and the host's current lens.
            if (!PhotoMode.Host.BeginAim(TimelapseCamera.Eye(foot.Foot), foot.Yaw, 0, PhotoMode.Host.Lens))
            {
                // The stage is still Placing here, so CancelTimelapse passes its guard, skips
                // EndAim and ends the controller's placement.
                CancelTimelapse();
                return;
            }
            timelapseStage = TimelapseStage.Aiming;
            // The text is written again because StartTimelapse reset the hour to 12.
            timelapseHourText.text = TimelapseCamera.HourText(timelapseHour);
            timelapsePanel.style.display = DisplayStyle.Flex;
        }

        private void StepTimelapseHour(int by)
        {
            // The hour wraps both ways: 23 plus 1 gives 0, and 0 minus 1 gives -1 in C#, which the
            // step below turns into 23.
            timelapseHour = (timelapseHour + by) % 24;
            if (timelapseHour < 0)
            {
                timelapseHour += 24;
            }
            // The label exists only after BuildTimelapse has run.
            if (timelapseHourText != null)
            {
                timelapseHourText.text = TimelapseCamera.HourText(timelapseHour);
            }
        }

        private void ConfirmTimelapse()
        {
            // Confirm works only while aiming, so a late second click after the panel closes does
            // nothing.
            if (timelapseStage != TimelapseStage.Aiming || PhotoMode.Host == null)
            {
                return;
            }
            // The aim is read before EndAim is called further down.
            var (yaw, pitch, focus) = PhotoMode.Host.Aim;
            var refused = controller.SubmitTimelapse(yaw, pitch, focus,
                timelapseHour, out var accepted);
            // An accepted camera takes its first photo before the aim ends.
            if (refused == null && accepted != null)
            {
                PhotoMode.Host.CaptureTimelapseFirst(accepted);
            }
            PhotoMode.Host.EndAim();
            if (refused != null)
            {
                // A refused camera ends the placement.
                controller.EndTimelapse();
            }
            CloseTimelapse();
            // The toast shows a fixed success line, or the refusal key turned into text by
            // DecorProblem.
            ShowPhotoToast(refused == null ? "Camera is set." : controller.DecorProblem(refused));
        }

        private void CancelTimelapse()
        {
            // When no placement is running a Cancel does nothing, so a repeated press has no
            // effect.
            if (timelapseStage == TimelapseStage.None)
            {
                return;
            }
            // Only an Aiming stage with a host still aiming has an aim to end; a cancel from
            // Placing goes straight to the controller.
            if (timelapseStage == TimelapseStage.Aiming && PhotoMode.Host is { Aiming: true })
            {
                PhotoMode.Host.EndAim();
            }
            controller?.EndTimelapse();
            CloseTimelapse();
        }

        private void CloseTimelapse()
        {
            // The stage returns to None first, so on its next frame TimelapseFrames leaves the
            // placing branch and puts the pin at the spot, if one remains.
            timelapseStage = TimelapseStage.None;
            timelapseWordsBox.style.display = DisplayStyle.None;
            timelapsePlaceBar.style.display = DisplayStyle.None;
            timelapsePanel.style.display = DisplayStyle.None;
            // Stop the fade-out before fading the parts back in.
            StopTimelapseFades();
            RefreshTimelapseButtons();
            foreach (var part in TimelapseFadedParts())
            {
                part.style.display = DisplayStyle.Flex;
                // Each fade starts from the part's current opacity; a box caught at 0.4 in its
                // fade-out fades from 0.4 up to 1.
                timelapseFades.Add(StartCoroutine(Fade(part, part.resolvedStyle.opacity, 1, PhotoFade)));
            }
        }

        /// <summary>Fades a part out from where it stands while a time-lapse spot is placed, then
        /// takes it out of the layout; closing shows it again and fades it back in.</summary>
        private IEnumerator RunApproachFade(VisualElement part)
        {
            yield return Fade(part, part.resolvedStyle.opacity, 0f, PhotoFade);
            part.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Disables a faded part and makes its whole tree ignore picking,
        /// recording each element's former picking mode.
        /// </summary>
        private void DisableTimelapseFaded(VisualElement part)
        {
            // Only the part itself is disabled, but picking is switched to Ignore on every element
            // in its tree.
            part.SetEnabled(false);
            IgnoreTree(part);
            void IgnoreTree(VisualElement element)
            {
                // Only elements that were pickable are recorded for restoration.
                if (element.pickingMode != PickingMode.Ignore)
                {
                    timelapseDisabled.Add((element, element.pickingMode));
                    element.pickingMode = PickingMode.Ignore;
                }

                // Children are visited even when their parent was already Ignore, because a
                // pickable child can still sit under an unpickable parent.
                foreach (var child in element.Children())
                {
                    IgnoreTree(child);
                }
            }
        }
    }
}
