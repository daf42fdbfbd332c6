/*
 * Builds the photo-mode panel and keeps it in step with the grid, collapse and save-place state
 * that the rest of the HUD holds. BuildPhotoBox creates every element once and then calls
 * SetPhotoBoxMinimized to apply the current collapsed state. That call runs RefreshPhotoChoices,
 * which repaints the grid switch and rebuilds the save-to dropdown through RefreshPhotoSaveTo.
 * Dropdown picks go through ChoosePhotoPlace, and the "select folder" entry starts a coroutine
 * that waits on the host's folder picker. PhotoPlace and the stored picked folder in DevicePrefs
 * decide what the dropdown offers and shows. The public ForTest members let tests read and drive
 * this state without the native picker.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        void BuildPhotoBox(bool touch)
        {
            // Phone layouts get tighter padding: 16 at the sides and 10 at the bottom, against 20
            // and 14 elsewhere.
            bool phone = InterfaceLayout.Phone;
            float horizontalPadding = phone ? 16f : 20f;
            float bottomPadding = phone ? 10f : 14f;
            photoBox = PhotoPanel("photo-box");
            photoBox.style.paddingLeft = horizontalPadding;
            photoBox.style.paddingRight = horizontalPadding;
            photoBox.style.paddingBottom = bottomPadding;
            photoBox.style.width = PhotoBoxWidth;
            photoLayer.Add(photoBox);
            photoBoxBody = new VisualElement { name = "photo-box-body" };
            photoBox.Add(photoBoxBody);

            // The lens range comes from the host's LensRange tuple. Both slider callbacks write
            // straight to the host, so the camera changes while the slider is dragged.
            photoLens = PhotoSlider("Lens", "photo-lens", Torlavex.Play.PhotoMode.Host.LensRange.Item1,
                Torlavex.Play.PhotoMode.Host.LensRange.Item2, v => Torlavex.Play.PhotoMode.Host.Lens = v);
            // Reverses the slider's direction along its track. The range set above stays the same.
            photoLens.inverted = true;
            photoExposure = PhotoSlider("Exposure", "photo-exposure", -2f, 2f, v => Torlavex.Play.PhotoMode.Host.Exposure = v);

            var gridRow = PhotoRow("Grid");
            if (touch) gridRow.style.height = 44f;
            // The grid toggle starts from photoGridOn, so a rebuilt panel shows the switch state
            // the player last chose.
            photoGridToggle = AsSwitch(new Toggle { name = "photo-grid-toggle", value = photoGridOn });
            photoGridToggle.AddToClassList("photo-switch");
            photoGridToggle.style.flexShrink = 0f;
            photoGridToggle.style.width = 48f;
            // Margins and padding are zeroed so the switch is exactly 48 wide and fills the row
            // height, 44 on touch.
            photoGridToggle.style.height = touch ? 44f : CloseXTouchDesktop;
            photoGridToggle.style.marginLeft = 0f;
            photoGridToggle.style.marginRight = 0f;
            photoGridToggle.style.marginTop = 0f;
            photoGridToggle.style.marginBottom = 0f;
            photoGridToggle.style.paddingLeft = 0f;
            photoGridToggle.style.paddingRight = 0f;
            photoGridToggle.style.paddingTop = 0f;
            photoGridToggle.style.paddingBottom = 0f;
            photoGridToggle.style.justifyContent = Justify.Center;
            // Each Q lookup can return null if the toggle's internal layout differs, so every
            // restyle is guarded.
            var photoGridInput = photoGridToggle.Q(null, Toggle.inputUssClassName);
            if (photoGridInput != null)
            {
                photoGridInput.style.flexGrow = 1f;
                photoGridInput.style.flexShrink = 0f;
                photoGridInput.style.flexBasis = StyleKeyword.Auto;
                photoGridInput.style.flexDirection = FlexDirection.Row;
                photoGridInput.style.alignItems = Align.Center;
                photoGridInput.style.justifyContent = Justify.Center;
            }
            // The checkmark element becomes the switch track. Its default check image is cleared,
            // and its column direction means alignItems, set in RefreshPhotoChoices, moves the
            // knob left or right.
            var photoGridBox = photoGridToggle.Q(null, Toggle.checkmarkUssClassName);
            if (photoGridBox != null)
            {
                photoGridBox.style.width = 48f;
                photoGridBox.style.height = CloseXTouchDesktop;
                photoGridBox.style.flexShrink = 0f;
                photoGridBox.style.paddingLeft = 3f;
                photoGridBox.style.paddingRight = 3f;
                photoGridBox.style.paddingTop = 3f;
                photoGridBox.style.paddingBottom = 3f;
                photoGridBox.style.flexDirection = FlexDirection.Column;
                photoGridBox.style.justifyContent = Justify.Center;
                photoGridBox.style.backgroundImage = new StyleBackground(StyleKeyword.None);
            }
            var photoGridKnob = photoGridToggle.Q("switch-knob");
            if (photoGridKnob != null)
            {
                photoGridKnob.style.display = DisplayStyle.Flex;
                photoGridKnob.style.width = 20f;
                photoGridKnob.style.height = 20f;
                photoGridKnob.style.flexShrink = 0f;
            }
            // Only user changes reach SetPhotoGrid. RefreshPhotoChoices uses
            // SetValueWithoutNotify, so repainting never loops back here.
            photoGridToggle.RegisterValueChangedCallback(e => SetPhotoGrid(e.newValue));
            gridRow.Add(photoGridToggle);

            // When PhotoSaveToShown is false, photoSaveTo stays null, and RefreshPhotoSaveTo and
            // the test seams skip the dropdown.
            if (PhotoSaveToShown)
            {
                var row = PhotoRow("Save to");
                photoSaveTo = new DropdownField { name = "photo-save-to" };
                photoSaveTo.style.flexGrow = 1f;
                photoSaveTo.style.marginLeft = 0f;
                photoSaveTo.style.marginRight = 0f;
                photoSaveTo.style.marginTop = 0f;
                photoSaveTo.style.marginBottom = 0f;
                photoSaveTo.style.fontSize = PhotoFontSize;
                UiFonts.Apply(photoSaveTo);
                // ChoosePhotoPlace needs the previous value so that it can put the dropdown back
                // when the "select folder" entry is picked.
                photoSaveTo.RegisterValueChangedCallback(e => ChoosePhotoPlace(e.previousValue, e.newValue));
                var input = photoSaveTo.Q(null, "unity-base-popup-field__input");
                if (input != null)
                {
                    Rounded(input, 8f, new Color(1f, 1f, 1f, 0.08f),
                        new Color(1f, 1f, 1f, 0.3f), 1f);
                    input.style.height = 34f;
                    input.style.marginLeft = 0f;
                    input.style.marginRight = 0f;
                    input.style.paddingLeft = 10f;
                    input.style.paddingRight = 10f;
                    input.style.paddingTop = 0f;
                    input.style.paddingBottom = 0f;
                    input.style.alignItems = Align.Center;
                    input.style.color = Color.white;
                }
                var text = photoSaveTo.Q(null, "unity-base-popup-field__text");
                if (text != null)
                {
                    text.style.color = Color.white;
                    text.style.fontSize = PhotoFontSize;
                    text.style.marginTop = 0f;
                    text.style.marginBottom = 0f;
                }
                var arrow = photoSaveTo.Q(null, "unity-base-popup-field__arrow");
                if (arrow != null)
                {
                    arrow.style.unityBackgroundImageTintColor = Color.white;
                }
                row.Add(photoSaveTo);
            }

            // Cleared first so that a touch build leaves it null. SetPhotoBoxMinimized checks for
            // null to tell whether a hint exists.
            photoHint = null;
            if (!touch)
            {
                // The keyboard hint is only built for non-touch layouts and is only shown while
                // the panel is collapsed.
                photoHint = new VisualElement { name = "photo-hint", pickingMode = PickingMode.Ignore };
                photoHint.style.flexDirection = FlexDirection.Row;
                photoHint.style.alignItems = Align.Center;
                photoHint.style.justifyContent = Justify.Center;
                photoHint.Add(HintPart("WASD to move + mouselook", "photo-hint-move"));
                var hintSeparator = new VisualElement { name = "photo-hint-sep", pickingMode = PickingMode.Ignore };
                hintSeparator.style.width = 1f;
                hintSeparator.style.minWidth = 1f;
                hintSeparator.style.height = 12f;
                hintSeparator.style.flexShrink = 0f;
                hintSeparator.style.backgroundColor = new Color(1f, 1f, 1f, 0.28f);
                hintSeparator.style.marginLeft = 7f;
                hintSeparator.style.marginRight = 7f;
                photoHint.Add(hintSeparator);
                photoHint.Add(HintPart("Z/X to lower/raise", "photo-hint-elev"));
                photoBox.Add(photoHint);
            }
            photoSeparator = new VisualElement { name = "photo-h-sep", pickingMode = PickingMode.Ignore };
            photoSeparator.style.height = 1f;
            photoSeparator.style.minHeight = 1f;
            photoSeparator.style.flexShrink = 0f;
            photoSeparator.style.backgroundColor = new Color(1f, 1f, 1f, 0.18f);
            photoSeparator.style.marginBottom = phone ? 8f : 14f;
            photoBox.Add(photoSeparator);
            // Sizes depend on phone first, then touch, then desktop. For example, a desktop take
            // button is 56 across, with actions 45 high and the options chip 144 wide.
            float takeSize = phone ? CaptureCellPhone : touch ? 64f : 56f;
            float actionButtonHeight = phone ? 44f : touch ? 51f : 45f;
            float sectionGap = phone ? 12f : 16f;
            float sectionSeparatorWidth = touch ? 1.5f : 1f;
            float optionsButtonWidth = phone ? 148.5f : touch ? 151.5f : 144f;
            float exitButtonWidthGap = phone ? 10f : 11f;
            float exitButtonWidth = phone ? 76f : touch ? GraphicsMapListLeastDesktop : 76f;
            var actionRow = new VisualElement { name = "photo-box-row" };
            actionRow.style.flexDirection = FlexDirection.Row;
            actionRow.style.alignItems = Align.Center;
            actionRow.style.justifyContent = Justify.FlexEnd;
            actionRow.style.marginTop = 0f;
            photoBox.Add(actionRow);
            photoTake = new Button(TakePhoto) { name = "photo-take", text = "" };
            photoTake.AddToClassList("photo-take");
            photoTake.style.width = takeSize;
            photoTake.style.height = takeSize;
            photoTake.style.flexShrink = 0f;
            photoTake.style.marginLeft = 0f;
            photoTake.style.marginRight = 0f;
            photoTake.style.marginTop = 0f;
            photoTake.style.marginBottom = 0f;
            photoTake.style.paddingLeft = 0f;
            photoTake.style.paddingRight = 0f;
            photoTake.style.paddingTop = 0f;
            photoTake.style.paddingBottom = 0f;
            photoTake.style.alignItems = Align.Center;
            photoTake.style.justifyContent = Justify.Center;
            // A corner radius of half the size makes the take button a circle: 56 gives a radius
            // of 28, and the camera icon is drawn at 28.
            Rounded(photoTake, takeSize / 2f, new Color(1f, 1f, 1f, 0.95f),
                new Color(0f, 0f, 0f, 0.35f), 3f);
            var photoCamera = VectorIcon.PhotoCameraOutline(takeSize * 0.5f);
            photoCamera.Stroke = new Color(0.08f, 0.1f, 0.09f);
            photoCamera.pickingMode = PickingMode.Ignore;
            photoTake.Add(photoCamera);
            // Touch layouts get no tooltip, because there is no hover and no Enter key to mention.
            photoTake.tooltip = touch ? null : "Take Photo (Enter)";
            actionRow.Add(photoTake);
            var photoActionSeparator = new VisualElement { name = "photo-v-sep", pickingMode = PickingMode.Ignore };
            photoActionSeparator.style.width = sectionSeparatorWidth;
            photoActionSeparator.style.minWidth = sectionSeparatorWidth;
            photoActionSeparator.style.height = phone ? 36f : touch ? 44f : 38f;
            photoActionSeparator.style.backgroundColor = new Color(1f, 1f, 1f, 0.22f);
            photoActionSeparator.style.marginLeft = sectionGap;
            photoActionSeparator.style.marginRight = sectionGap;
            photoActionSeparator.style.flexShrink = 0f;
            actionRow.Add(photoActionSeparator);
            // The options chip toggles the collapsed state. Its caption, set here to "Close
            // Options", is rewritten by SetPhotoBoxMinimized.
            photoOptions = PhotoChip(actionRow, "Close Options", "photo-options",
                () => SetPhotoBoxMinimized(!photoBoxMinimized), false);
            photoOptions.style.width = optionsButtonWidth;
            photoOptions.style.height = actionButtonHeight;
            photoOptions.style.marginLeft = 0f;
            photoOptions.style.flexShrink = 0f;
            var photoExit = PhotoChip(actionRow, "Exit", "photo-exit",
                () => LeavePhotoMode(true), false);
            // Local function used by the hint above. It strips margins and padding so the hint row
            // stays one compact, non-wrapping line of labels.
            Label HintPart(string text, string partName)
            {
                var label = new Label(text) { name = partName, pickingMode = PickingMode.Ignore };
                UiFonts.Apply(label);
                label.style.fontSize = 12.5f;
                label.style.color = new Color(1f, 1f, 1f, 0.78f);
                label.style.whiteSpace = WhiteSpace.NoWrap;
                label.style.marginLeft = 0f;
                label.style.marginRight = 0f;
                label.style.marginTop = 0f;
                label.style.marginBottom = 0f;
                label.style.paddingLeft = 0f;
                label.style.paddingRight = 0f;
                label.style.paddingTop = 0f;
                label.style.paddingBottom = 0f;
                return label;
            }
            photoExit.style.width = exitButtonWidth;
            photoExit.style.height = actionButtonHeight;
            photoExit.style.marginLeft = exitButtonWidthGap;
            photoExit.style.flexShrink = 0f;
            photoExit.tooltip = touch ? null : "Exit Photo Mode (Esc)";
            // Must run last, because it touches photoOptions, photoSeparator and photoHint, which
            // only exist once everything above has been built.
            SetPhotoBoxMinimized(photoBoxMinimized);
        }

        /// <summary>
        /// Stores the collapsed state, then shows either the controls body or the keyboard hint,
        /// never both.
        /// </summary>
        void SetPhotoBoxMinimized(bool minimized)
        {
            photoBoxMinimized = minimized;
            bool phone = InterfaceLayout.Phone;
            bool touch = InterfaceLayout.Touch;
            photoBoxBody.style.display = minimized ? DisplayStyle.None : DisplayStyle.Flex;
            if (photoHint != null)
            {
                photoHint.style.display = minimized ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // The line above the action row is hidden only when collapsed on touch, where the body
            // is hidden and no hint exists, so nothing would sit above it.
            bool separatorShown = !minimized || photoHint != null;
            photoSeparator.style.display = separatorShown ? DisplayStyle.Flex : DisplayStyle.None;
            photoSeparator.style.marginTop = minimized ? 10f : phone ? 8f : 14f;
            // The top padding shrinks when collapsed: phone 12 to 10, touch 16 to 14, desktop 16
            // to 10.
            photoBox.style.paddingTop = phone ? (minimized ? 10f : 12f) : touch ? (minimized ? 14f : 16f) : (minimized ? 10f : 16f);
            photoBox.style.width = PhotoBoxWidth;
            photoOptions.text = minimized ? "Options…" : "Close Options";
            // Repaints the switch and dropdown, which is also how the initial build gets its first
            // paint.
            RefreshPhotoChoices();
        }

        /// <summary>
        /// Lets tests read whether the panel is collapsed.
        /// </summary>
        public bool PhotoBoxMinimizedForTest => photoBoxMinimized;

        /// <summary>
        /// Does nothing until BuildPhotoBox has created the panel.
        /// </summary>
        void RefreshPhotoChoices()
        {
            if (photoBox == null) return;
            if (photoGridToggle != null)
            {
                // Syncs the switch without raising its change event, so state set elsewhere shows
                // without re-running SetPhotoGrid.
                photoGridToggle.SetValueWithoutNotify(photoGridOn);
                var checkBox = photoGridToggle.Q(null, Toggle.checkmarkUssClassName);
                if (checkBox != null)
                {
                    // On: the knob sits at the right end of a gold track and is painted dark. Off:
                    // it sits at the left of a faint white track and is painted light.
                    checkBox.style.alignItems = photoGridOn ? Align.FlexEnd : Align.FlexStart;
                    Color gold = new Color(0.965f, 0.827f, 0.431f, 1f);
                    Rounded(checkBox, 7f,
                        photoGridOn ? gold : new Color(1f, 1f, 1f, 0.16f),
                        photoGridOn ? gold : new Color(1f, 1f, 1f, 0.34f), 1f);
                }
                var knob = photoGridToggle.Q("switch-knob");
                if (knob != null)
                {
                    Rounded(knob, 4f,
                        photoGridOn ? new Color(0.08f, 0.1f, 0.09f, 1f) : new Color(1f, 1f, 1f, 0.88f),
                        Color.clear, 0f);
                }
            }
            RefreshPhotoSaveTo();
        }

        void SetPhotoGrid(bool on)
        {
            // Updates the stored flag, the grid overlay and the switch's look together, so the
            // three never disagree.
            photoGridOn = on;
            photoGrid.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            RefreshPhotoChoices();
        }

        string PhotoPickedFolder
        {
            // While the save place is a folder the player chose, that is the picked folder.
            // Otherwise the folder saved under PhotoPickedKey is used, or empty if none was saved.
            get => Torlavex.Play.PhotoRules.IsOwnFolder(PhotoPlace) ? PhotoPlace : DevicePrefs.GetString(PhotoPickedKey, "");
        }

        // Keep the last picked folder in the dropdown even after a pick of Downloads
        // or Desktop. Called when the dropdown is rebuilt.
        void KeepPickedFolder()
        {
            // Only writes when RunPlace is null and the current place is a chosen folder that
            // differs from the stored one, so repeated refreshes don't rewrite the same value.
            if (Torlavex.Play.PhotoMode.RunPlace == null && Torlavex.Play.PhotoRules.IsOwnFolder(PhotoPlace)
                && DevicePrefs.GetString(PhotoPickedKey, "") != PhotoPlace)
            {
                DevicePrefs.SetString(PhotoPickedKey, PhotoPlace);
            }
        }

        void RefreshPhotoSaveTo()
        {
            if (photoSaveTo == null) return;
            // Runs first so that PhotoPickedFolder, read just below, already holds the current
            // folder.
            KeepPickedFolder();
            string place = PhotoPlace;
            bool own = Torlavex.Play.PhotoRules.IsOwnFolder(place);
            string picked = PhotoPickedFolder;
            // Choices are always Downloads, Desktop, then the picked folder's label if there is
            // one, then the "select folder" entry.
            var list = new List<string> { "Downloads", "Desktop" };
            if (Torlavex.Play.PhotoRules.IsOwnFolder(picked)) list.Add(PhotoFolderLabel(picked));
            list.Add(PhotoSelectFolder);
            photoSaveTo.choices = list;
            // Any place that is not a chosen folder and not "Desktop" shows as Downloads. A chosen
            // folder such as D:/Shots shows as "Shots", with the full path as its tooltip.
            photoSaveTo.SetValueWithoutNotify(own ? PhotoFolderLabel(place) : (place == "Desktop" ? "Desktop" : "Downloads"));
            photoSaveTo.tooltip = own ? place : null;
        }

        // === Test seams — the folder picker is a native window.
        public List<string> PhotoSaveToChoicesForTest => photoSaveTo?.choices;
        /// <summary>
        /// Lets tests read the dropdown's current choices and value, or null when it was not built.
        /// </summary>
        public string PhotoSaveToValueForTest => photoSaveTo?.value;
        /// <summary>
        /// Assigning value, unlike SetValueWithoutNotify, raises the change event, so this runs the
        /// same path as a player's pick.
        /// </summary>
        public void ChoosePhotoSaveToForTest(string choice) { if (photoSaveTo != null) photoSaveTo.value = choice; }

        static string PhotoFolderLabel(string path)
        {
            // Trailing separators are trimmed first, because GetFileName of "D:/Shots/" would be
            // empty.
            string name = Path.GetFileName(path.TrimEnd('/', '\\'));
            // Falls back to the full path when the name is empty or equals a fixed choice. For
            // example, "D:/Shots/Downloads" stays a full path, so it can't be mistaken for the
            // Downloads entry.
            return string.IsNullOrEmpty(name) || name == "Downloads" || name == "Desktop" || name == PhotoSelectFolder ? path : name;
        }

        void ChoosePhotoPlace(string was, string chosen)
        {
            // "Select folder" is an action, not a place. The dropdown goes back to its previous
            // value, and the picker opens unless a pick is already running.
            if (chosen == PhotoSelectFolder)
            {
                photoSaveTo.SetValueWithoutNotify(was);
                if (!photoPickingFolder) StartCoroutine(PickPhotoFolder());
                return;
            }
            // A chosen label is matched against the fixed names first, then against the picked
            // folder's label. Anything else leaves PhotoPlace unchanged.
            if (chosen == "Downloads" || chosen == "Desktop") PhotoPlace = chosen;
            else if (Torlavex.Play.PhotoRules.IsOwnFolder(PhotoPickedFolder) && chosen == PhotoFolderLabel(PhotoPickedFolder)) PhotoPlace = PhotoPickedFolder;
            // Rebuilding from PhotoPlace makes the dropdown show the real save place even when the
            // choice was ignored.
            RefreshPhotoSaveTo();
        }

        IEnumerator PickPhotoFolder()
        {
            // Set before yielding so that a second "select folder" pick during the native dialog
            // doesn't start another coroutine.
            photoPickingFolder = true;
            string picked = null;
            // The picker opens at the current place and hands its result back through the
            // callback.
            yield return Torlavex.Play.PhotoMode.Host.PickFolder(PhotoPlace, p => picked = p);
            // Cleared before the result is used, so a cancelled pick still allows the picker to
            // open again.
            photoPickingFolder = false;
            UsePickedPhotoFolder(picked);
        }

        void UsePickedPhotoFolder(string picked)
        {
            // A null or empty result means nothing was picked. The save place and stored folder
            // stay as they were.
            if (string.IsNullOrEmpty(picked)) return;
            // Stored before PhotoPlace is set, so the folder stays in the dropdown after the
            // player later switches to Downloads or Desktop.
            DevicePrefs.SetString(PhotoPickedKey, picked);
            PhotoPlace = picked;
            RefreshPhotoSaveTo();
        }

        // === Test seam — feed what the folder picker would hand back.
        public void PickPhotoFolderForTest(string folder) => UsePickedPhotoFolder(folder);

        /// <summary>A photo just landed: reveal the parts the mode hid.</summary>
        void ShowPhotoParts()
        {
            // Does nothing when the photo layer has not been built.
            if (photoLayer == null) return;
            RestoreTimelapseFaded();
            photoBox.style.display = DisplayStyle.Flex;
            photoBox.style.opacity = 1f;
            photoWords.style.display = DisplayStyle.Flex;
            photoAsk.style.display = DisplayStyle.None;
            photoToastBox.style.display = DisplayStyle.None;
            // The grid comes back only if the player had it switched on.
            photoGrid.style.display = photoGridOn ? DisplayStyle.Flex : DisplayStyle.None;
            // The veil is put back in the layout but left fully transparent.
            photoVeil.style.display = DisplayStyle.Flex;
            photoVeil.style.opacity = 0f;
        }
    }
}
