/*
 * Runs the overlay's photo mode: it places the photo box, toast and caption inside the safe
 * insets, takes a frame through PhotoMode.Host, and either saves it at once or waits on the
 * permission prompt before SavePending writes it. photoBusy and photoPending carry state between
 * the shutter, the shot coroutine and the save, and a frame that has not been saved is offered
 * again rather than retaken. Save results appear as toasts whose single action button is rebuilt
 * for each toast, and captions push aside toasts that only report. Static builders style rows,
 * sliders, chips, grid lines and panels. The time-lapse section adds test hooks and a reset to its
 * idle state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// The always-on overlay. Placement lives in InterfaceLayout (phone/PC notches, touch thumbs).
    /// </summary>
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // ---------- photo mode: a second bottom-right box, mode replies, and a save toast ----------

        private void PlacePhotoLayer()
        {
            // Returns before touching photoBox or photoToastBox, which the lines below use without
            // null checks of their own.
            if (photoLayer == null)
            {
                return;
            }
            InterfaceLayout.Insets safe = InterfaceLayout.SafeInsets(InterfaceLayout.Scale());
            // With a safe right inset of 20, the box's right edge sits at 26 on a phone and at 36
            // elsewhere.
            float edge = InterfaceLayout.Phone ? 6f : 16f;     // the bottom & -right margins
            photoBox.style.right = safe.Right + edge;
            photoBox.style.bottom = safe.Bottom + edge;
            // The toast hangs from the top with the same edge, and the words are placed again
            // because on phones their top depends on the toast.
            photoToastBox.style.top = safe.Top + edge;
            PlacePhotoWordsTop();
        }

        /// <summary>
        /// On phones the words sit below the toast while it shows (unless they are large);
        /// elsewhere they sit at a fixed share of the screen height. Showing new words calls
        /// this too, since the toast may have come or gone.
        /// </summary>
        private void PlacePhotoWordsTop()
        {
            if (photoWords == null)
            {
                return;
            }
            InterfaceLayout.Insets safe = InterfaceLayout.SafeInsets(InterfaceLayout.Scale());
            if (InterfaceLayout.Phone)
            {
                // Reads the inline style, so the toast counts as shown only when this code set its
                // display to Flex.
                bool toast = photoToastBox != null &&
                             photoToastBox.style.display == DisplayStyle.Flex;
                // Layout height is NaN or zero before the first layout pass, so a height of 50 is
                // used until a real one is measured.
                float toastHeight = toast && !float.IsNaN(photoToastBox.layout.height) &&
                                    photoToastBox.layout.height > 0f
                    ? photoToastBox.layout.height : 50f;
                // A shown toast 44 high, small words and a safe top of 30 give 30 + 6 + 44 + 6 =
                // 86; large words or no toast give 36.
                photoWords.style.top = safe.Top + (toast && !photoWordsLarge
                    ? 6f + toastHeight + 6f : 6f);
                return;
            }
            // Off phones the top is a percentage of the parent, so it ignores both the safe inset
            // and the toast.
            photoWords.style.top = new Length(InterfaceLayout.Touch ? 14f : 28f, LengthUnit.Percent);
        }

        /// <summary>
        /// The shutter: takes a new frame, or offers the pending one again when it has not been
        /// saved yet.
        /// </summary>
        private void TakePhoto()
        {
            // photoBusy blocks a second shutter press while a take or save coroutine is still
            // running.
            if (!PhotoMode.Active || photoBusy || PhotoMode.Host == null)
            {
                return;
            }
            if (TimelapseBusy)
            {
                return;  // a second lens would talk over the lapse's frames
            }
            // A frame already taken but not yet saved is offered again instead of shooting
            // another, so a refused or failed save is not lost by tapping again.
            if (photoPending != null)
            {
                // Tapping the shutter again asks again rather than silently re-saving.
                if (PhotoMode.Host.AsksPermissionFirst)
                {
                    photoAsk.style.display = DisplayStyle.Flex;
                }
                else
                {
                    StartCoroutine(SavePending());
                }
                return;
            }
            // The only path that captures a fresh frame.
            StartCoroutine(Shoot());
        }

        private IEnumerator Shoot()
        {
            // Set before the first yield so that taps during capture hit the photoBusy guard in
            // TakePhoto.
            photoBusy = true;
            // Hides a leftover toast from the last attempt before the new one begins.
            photoToastBox.style.display = DisplayStyle.None;
            PhotoShot taken = null;
            // Host.Take reports through the callback; taken stays null if it never calls back, and
            // the check below treats that as failure.
            yield return PhotoMode.Host.Take(shot => { taken = shot; });
            // The tone and the dim play whether or not the capture succeeded.
            Tones.Play(2400f, 0.025f, 0.35f);   // the shutter
            // Started as its own coroutine so the fade runs alongside the rest of this method
            // instead of delaying the save.
            StartCoroutine(Dim());
            // Covers both a missing shot and a shot without JPEG bytes.
            if (taken?.Jpeg == null)
            {
                photoBusy = false;
                // Try Again calls TakePhoto, which would return at once if photoBusy had not been
                // cleared just above.
                ShowPhotoToast("Couldn't take the photo.", "Try Again", TakePhoto);
                yield break;
            }
            photoPending = taken;
            if (PhotoMode.Host.AsksPermissionFirst)
            {
                photoAsk.style.display = DisplayStyle.Flex;
                // The frame stays in photoPending, and the prompt's buttons decide what happens to
                // it next.
                photoBusy = false;   // waiting on a button, not the OS
                yield break;
            }
            // Yielding the save keeps this coroutine running until it ends, and SavePending sets
            // and clears photoBusy itself.
            yield return SavePending();
        }

        private IEnumerator Dim()
        {
            // A quick flash up to 0.35 over 0.06 s, then a fall back to 0 over 0.25 s, run one
            // after the other.
            yield return Fade(photoVeil, 0f, 0.35f, 0.06f);
            yield return Fade(photoVeil, 0.35f, 0f, 0.25f);
        }

        /// <summary>Writes the pending shot, or fails with words that say what to do next.</summary>
        private IEnumerator SavePending()
        {
            // Nothing to save once the shot has been written or when none was taken.
            if (photoPending == null)
            {
                yield break;
            }
            photoBusy = true;
            PhotoSaveResult result = null;
            // Same callback pattern as Take; if Save never reports, result stays null and falls to
            // the default case.
            yield return PhotoMode.Host.Save(photoPending, r => { result = r; });
            // Stored before the branch, so a null or failed result is recorded too.
            LastPhotoSave = result;
            photoBusy = false;
            // result?.Outcome is null when no result came back, which matches no case and lands in
            // default.
            switch (result?.Outcome)
            {
                case PhotoSaveOutcome.Saved:
                    // Only a successful save drops the pending frame; refused and failed saves
                    // keep it so the shutter or Try Again can reuse it.
                    photoPending = null;
                    // With FellBack the words add that the chosen folder is gone; this toast has
                    // no action and hides after 2.5 s.
                    ShowPhotoToast(result.FellBack
                        ? "Saved to " + SavedPlace(result.Where) + ". The chosen folder is gone."
                        : "Saved to " + SavedPlace(result.Where), null, null, 2.5f);
                    break;
                case PhotoSaveOutcome.Refused:
                    // This toast has an action, so it stays until tapped.
                    ShowPhotoToast("Couldn't save. Allow Torlavexation to add photos in Settings.",
                        "Open Settings", () => PhotoMode.Host.OpenSettings());
                    break;
                default:
                    // Try Again restarts SavePending on the same pending frame; it does not
                    // capture a new one.
                    ShowPhotoToast(result?.Reason == null
                            ? "Couldn't save."
                            : "Couldn't save. " + result.Reason,
                        "Try Again", () => StartCoroutine(SavePending()));
                    break;
            }
        }

        /// <summary>The saved-to place as worded in the toast, against the user's home folder.</summary>
        private static string SavedPlace(string where)
        {
            // The profile path is read on each call and passed as the home folder.
            return PhotoRules.SavedFolder(where,
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        }

        /// <summary>
        /// Shows a toast in place of the words. The action is replaced each time, so a tap
        /// always means the toast now on screen.
        /// </summary>
        /// <param name="seconds">When above zero, hides the toast after this many seconds.</param>
        private void ShowPhotoToast(string text, string action = null, Action run = null, float seconds = 0f)
        {
            // The words are blanked and made invisible, not removed, so the toast takes their
            // place.
            if (photoWords != null)
            {
                photoWords.text = "";
                photoWords.style.opacity = 0f;
            }
            photoToast.text = text;
            photoToastBox.style.display = DisplayStyle.Flex;
            // A new Clickable replaces the old one, so handlers never pile up across toasts.
            photoToastAction.clickable = new Clickable(() =>
            {
                // The toast hides before run executes, so a run that shows another toast leaves
                // that new toast on screen.
                photoToastBox.style.display = DisplayStyle.None;
                run?.Invoke();
            });
            photoToastAction.text = action ?? "";
            // No action text means no button, and ShowPhotoWords reads that hidden button as a
            // toast that only reports.
            photoToastAction.style.display = action == null ? DisplayStyle.None : DisplayStyle.Flex;
            photoToastSerial++;
            if (seconds > 0f)
            {
                // The expiry notes the toast count at its start so it can tell whether this toast
                // is still the one on screen.
                StartCoroutine(HideToastAfter(text, seconds));
            }
        }

        private int photoToastSerial;

        private IEnumerator HideToastAfter(string text, float seconds)
        {
            int mine = photoToastSerial;
            // Uses real time, so the wait is the same whatever Time.timeScale is.
            float until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until)
            {
                yield return null;
            }
            // Only this toast's own expiry: a newer one owns the label by then.
            if (photoToast.text == text && photoToastSerial == mine)
            {
                photoToastBox.style.display = DisplayStyle.None;
            }
        }

        /// <summary>A photo state's words, filled in over a short pause.</summary>
        private void ShowPhotoWords(string text, bool large, float seconds = 0.7f)
        {
            // Stored before placement because PlacePhotoWordsTop reads it.
            photoWordsLarge = large;
            // A toast without an action only reports; new words replace it. One with an action
            // stays until tapped.
            if (photoToastBox != null &&
                photoToastBox.style.display == DisplayStyle.Flex &&
                photoToastAction.style.display == DisplayStyle.None)
            {
                photoToastBox.style.display = DisplayStyle.None;
            }
            // Placed after a report toast is hidden, so on phones the top falls back to the small
            // offset.
            PlacePhotoWordsTop();
            photoWords.text = text;
            // Large words start at PhotoWordsProbeSize and small words at 17.
            photoWords.style.fontSize = large ? PhotoWordsProbeSize : 17f;
            // Starts at zero opacity before the fade-in runs.
            photoWords.style.opacity = 0f;
            StartCoroutine(ShowPhotoWords(text, seconds, large));
        }

        /// <summary>Sizes the words from their measured width against the layer's width.</summary>
        private void FitPhotoWords()
        {
            if (photoLayer == null || photoWords == null)
            {
                return;
            }
            // Both widths are NaN or zero before the first layout, and in that case the font size
            // is left unchanged.
            float layerWidth = photoLayer.layout.width;
            float wordsWidth = photoWords.MeasureTextSize(photoWords.text, 0f,
                VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            if (float.IsNaN(layerWidth) || layerWidth <= 0f || float.IsNaN(wordsWidth) || wordsWidth <= 0f)
            {
                return;
            }
            // Scales from a basis of 32: words measured 400 wide in a 1200-wide layer get 32 *
            // 1200 / 400 = 96.
            photoWords.style.fontSize = 32f * layerWidth / wordsWidth;
        }

        /// <summary>
        /// The words' measured width as a share of the layer's width, or NaN before layout.
        /// </summary>
        public float PhotoWordsShareForTest
        {
            get
            {
                // A NaN layer width passes this check, but the division below then gives NaN, the
                // same answer.
                if (photoWords == null || photoLayer == null || photoLayer.layout.width <= 0f)
                {
                    return float.NaN;
                }
                return photoWords.MeasureTextSize(photoWords.text, 0f,
                    VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x / photoLayer.layout.width;
            }
        }

        private static IEnumerator Fade(VisualElement element, float from, float to, float seconds)
        {
            float start = Time.realtimeSinceStartup;
            while (true)
            {
                // Opacity is written before the end check, so the last frame always lands exactly
                // on the target.
                float t = Mathf.Clamp01((Time.realtimeSinceStartup - start) / seconds);
                element.style.opacity = Mathf.Lerp(from, to, t);
                if (t >= 1f)
                {
                    break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Stretches the element over its parent by pinning all four edges at zero.
        /// </summary>
        private static void Fill(VisualElement element)
        {
            element.style.position = Position.Absolute;
            element.style.left = 0f;
            element.style.top = 0f;
            element.style.right = 0f;
            element.style.bottom = 0f;
        }


        private static VisualElement GridLine(bool vertical, float at)
        {
            // Ignoring picking means the lines never take taps from what lies under them.
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.style.position = Position.Absolute;
            line.style.backgroundColor = new Color(1f, 1f, 1f, 0.45f);
            if (vertical)
            {
                line.style.left = new Length(at * 100f, LengthUnit.Percent);
                line.style.top = 0f;
                line.style.bottom = 0f;
                line.style.width = 1f;
            }
            else
            {
                line.style.top = new Length(at * 100f, LengthUnit.Percent);
                line.style.left = 0f;
                line.style.right = 0f;
                line.style.height = 1f;
            }
            return line;
        }

        /// <summary>
        /// One radius, fill, border colour and width go to every corner and side alike.
        /// </summary>
        private static void Rounded(VisualElement element, float radius, Color fill, Color border, float width = 1f)
        {
            element.style.borderTopLeftRadius = radius;
            element.style.borderTopRightRadius = radius;
            element.style.borderBottomLeftRadius = radius;
            element.style.borderBottomRightRadius = radius;
            element.style.backgroundColor = fill;
            element.style.borderTopColor = border;
            element.style.borderBottomColor = border;
            element.style.borderLeftColor = border;
            element.style.borderRightColor = border;
            element.style.borderTopWidth = width;
            element.style.borderBottomWidth = width;
            element.style.borderLeftWidth = width;
            element.style.borderRightWidth = width;
        }

        private static VisualElement PhotoPanel(string name)
        {
            // Absolute, so callers set its position themselves.
            var panel = new VisualElement { name = name, style = { position = Position.Absolute } };
            Rounded(panel, 12f, new Color(0.08f, 0.1f, 0.09f, 0.82f), new Color(1f, 1f, 1f, 0.12f), 1f);
            panel.style.paddingLeft = 14f;
            panel.style.paddingRight = 14f;
            panel.style.paddingTop = 10f;
            panel.style.paddingBottom = 10f;
            return panel;
        }

        private VisualElement PhotoRow(string title)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = PhotoRowHeight;
            // Only rows after the first get the gap, so the first row sits right against the box's
            // padding.
            if (photoBoxBody.childCount > 0)
            {
                row.style.marginTop = PhotoRowGap;
            }
            var label = new Label(title);
            UiFonts.Apply(label);
            label.style.color = Color.white;
            label.style.fontSize = PhotoFontSize;
            // A fixed width makes the controls in every row start at the same x.
            label.style.width = InterfaceLayout.Touch ? 92f : 88f;
            // Zeroed, not only sized: the label's own edges add nothing to its fixed width.
            label.style.marginLeft = 0f;
            label.style.marginRight = 0f;
            label.style.paddingLeft = 0f;
            label.style.paddingRight = 0f;
            label.style.flexShrink = 0f;
            row.Add(label);
            photoBoxBody.Add(row);
            return row;
        }

        private Slider PhotoSlider(string title, string name, float low, float high, Action<float> changed)
        {
            VisualElement row = PhotoRow(title);
            if (InterfaceLayout.Phone)
            {
                // On phones the slider row takes XpFloatRise as its height in place of
                // PhotoRowHeight.
                row.style.height = XpFloatRise;
            }
            var slider = new Slider(low, high, SliderDirection.Horizontal, 0f) { name = name };
            slider.style.flexGrow = 1f;
            slider.style.marginLeft = 0f;
            slider.style.marginRight = 0f;
            // Unity also raises this callback when code sets value, though not through
            // SetValueWithoutNotify.
            slider.RegisterValueChangedCallback(e => changed(e.newValue));
            row.Add(slider);
            return slider;
        }

        private Button PhotoChip(VisualElement row, string text, string name, Action click,
                                 bool fill)
        {
            var chip = new Button(click) { name = name, text = text };
            chip.AddToClassList("photo-chip");
            UiFonts.Apply(chip);
            chip.style.fontSize = PhotoFontSize;
            chip.style.height = InterfaceLayout.Touch ? 44f : PhotoRowHeight - 2f;
            // Gaps sit between chips; a filling first chip starts right after the title.
            chip.style.marginLeft = fill && row.childCount == 1 ? 0f : 6f;
            chip.style.marginRight = 0f;
            chip.style.marginTop = 0f;
            chip.style.marginBottom = 0f;
            chip.style.paddingLeft = fill ? 4f : 10f;
            chip.style.paddingRight = fill ? 4f : 10f;
            chip.style.paddingTop = 0f;
            chip.style.paddingBottom = 0f;
            chip.style.unityTextAlign = TextAnchor.MiddleCenter;
            chip.style.whiteSpace = WhiteSpace.NoWrap;
            if (fill)
            {
                // A basis of 0 with a grow of 1 splits the free width evenly among filling chips,
                // whatever their text.
                chip.style.flexGrow = 1f;
                chip.style.flexBasis = 0f;
            }
            row.Add(chip);
            return chip;
        }


        // ---------- time lapse ----------

        // -- seams --
        public string TimelapseStageForTest => timelapseStage.ToString().ToLowerInvariant();
        /// <summary>
        /// Each hook forwards to the private method of the same name, so tests run the same code
        /// with no extra checks.
        /// </summary>
        public int TimelapseHourForTest => timelapseHour;

        public void StartTimelapseForTest()
        {
            StartTimelapse();
        }

        public void StepTimelapseHourForTest(int by)
        {
            StepTimelapseHour(by);
        }

        public void ConfirmTimelapseForTest()
        {
            ConfirmTimelapse();
        }

        public void CancelTimelapseForTest()
        {
            CancelTimelapse();
        }

        /// <summary>Where the portal's tip sits, or (false, _) when nothing is shown.</summary>
        public (bool shown, Vector2 tip) TimelapseMarkerForTest =>
            (timelapseMarkerShown, timelapseMarkerTip);

        /// <summary>
        /// Returns the time lapse to its idle state: the stage panels hidden and the fading parts
        /// shown at full opacity.
        /// </summary>
        private void ShowTimelapseButton()
        {
            // Without a photo layer there is nothing to attach the time-lapse parts to.
            if (photoLayer == null)
            {
                return;
            }
            // Rebuilds whenever the time-lapse parts belong to a different layer than the current
            // photo layer.
            if (timelapseLayer != photoLayer)
            {
                BuildTimelapse();
            }
            timelapseStage = TimelapseStage.None;
            timelapsePlaceBar.style.display = DisplayStyle.None;
            timelapsePanel.style.display = DisplayStyle.None;
            timelapseWordsBox.style.display = DisplayStyle.None;
            HideTimelapseMarker();
            // Fades stop before opacity is set to 1, so a running fade cannot overwrite it on the
            // next frame.
            StopTimelapseFades();
            foreach (VisualElement part in TimelapseFadedParts())
            {
                part.style.display = DisplayStyle.Flex;
                part.style.opacity = 1f;
            }
            TimelapseListLeft();
            RefreshTimelapseButtons();
        }
    }
}
