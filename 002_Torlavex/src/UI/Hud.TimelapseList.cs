/*
 * Drives the photo-mode time-lapse controls: a row with a set-up button and a list button, plus a
 * modal list of standing cameras and kept films with thumbnails, Watch, Save and Remove actions,
 * and a remove confirmation. Opening the list resets the change-tracking fields, builds the rows
 * with a forced populate and starts a coroutine that polls twice a second. The poll compares the
 * store's ChangeVersion, the encoding flag and the standing count before asking for a rebuild, and
 * the populate then skips the rebuild when its text signature is unchanged. Thumbnails are read
 * off the main thread and cached by frame path. A generation counter, raised on every rebuild and
 * on close, lets late loads discard themselves. Closing stops the poll, clears the dialog flags,
 * destroys the cached textures and brings the shutter box back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>Shows the Time-lapse row only once it is relevant: unlocked, or
        /// the camera was owned before (switching it off no longer hides the saved
        /// time-lapses). Shows one button while there is nothing to pick between,
        /// and two once a camera stands or a film is kept.</summary>
        private void RefreshTimelapseButtons()
        {
            // Returns without touching any display style when one of the three elements is
            // missing, so the row keeps whatever state it had.
            if (photoTimelapseRow == null || photoTimelapse == null || photoTimelapseList == null) return;
            var unlocked = TimelapseCamera.Unlocked(controller?.World);
            // With no controller both counts stay zero, so the row then depends only on the unlock
            // check.
            int cameras = controller?.TimelapseCameras()?.Count ?? 0;
            int saved = 0;
            if (controller != null)
            {
                // Counts only films whose active flag is false and that have at least one frame.
                // For example, one active film and two inactive films with frames give saved = 2,
                // while an inactive film with an empty or null frame list is not counted.
                foreach (var f in TimelapseStore.ReadFilms(controller.TimelapseWorldKey, controller.TimelapseSiteId))
                    if (!f.active && f.frames != null && f.frames.Count > 0) saved++;
            }
            bool has = cameras > 0 || saved > 0;
            // The row is hidden only when the camera is locked and there is nothing to list. A
            // locked player with kept films still gets the row, with just the list button.
            if (!unlocked && !has)
            {
                photoTimelapseRow.style.display = DisplayStyle.None;
                return;
            }
            photoTimelapseRow.style.display = DisplayStyle.Flex;
            // Hiding the set-up button while locked leaves the list button alone in the row, which
            // is why its left margin is dropped below.
            photoTimelapse.style.display = unlocked ? DisplayStyle.Flex : DisplayStyle.None;
            if (has)
            {
                // At five standing the button is disabled and greyed out, with
                // the cap as its tooltip.
                bool full = cameras >= 5;
                photoTimelapse.text = "New camera";
                photoTimelapse.tooltip = full
                    ? string.Format("Limit of {0} cameras reached", 5)
                    : "Set up a time-lapse camera";
                photoTimelapse.SetEnabled(!full);
                photoTimelapse.style.opacity = full ? 0.45f : 1f;
                photoTimelapseList.style.display = DisplayStyle.Flex;
                photoTimelapseList.style.marginLeft = unlocked ? 6 : 0;
                // Cameras take precedence in the label. With 2 cameras and 3 saved films it reads
                // "Cameras (2)", and with 0 cameras and 3 saved films it reads "Films (3)".
                photoTimelapseList.text = cameras > 0
                    ? "Cameras (" + cameras.ToString(CultureInfo.InvariantCulture) + ")"
                    : "Films (" + saved.ToString(CultureInfo.InvariantCulture) + ")";
            }
            else
            {
                // Single-button state: the set-up button carries the full wording, any earlier cap
                // tooltip, disabled state and dimming are undone, and the list button is hidden.
                photoTimelapse.text = "Set up a time-lapse camera";
                photoTimelapse.tooltip = null;
                photoTimelapse.SetEnabled(true);
                photoTimelapse.style.opacity = 1f;
                photoTimelapseList.style.display = DisplayStyle.None;
            }
        }

        // ----- Time-lapse management list -----------------------------------

        /// <summary>Opens the management list: the capture prompt, the
        /// notification and the shutter box are taken down, and the list is
        /// shown over its scrim.</summary>
        private void OpenTimelapseList()
        {
            // The list opens only while photo mode is active with a host, no photo is being taken,
            // the time-lapse stage is idle and a controller exists. In any other case the call
            // does nothing.
            if (!PhotoMode.Active || PhotoMode.Host == null || photoBusy
                || timelapseStage != TimelapseStage.None || controller == null) return;
            if (photoWords != null)
            {
                photoWords.text = "";
                photoWords.style.opacity = 0f;
            }
            photoAsk.style.display = DisplayStyle.None;
            photoToastBox.style.display = DisplayStyle.None;
            // Only the list itself is marked open. The viewer, remove and save flags are cleared
            // so the poll is not held back by a dialog left over from before.
            timelapseListOpen = true;
            timelapseViewerOpen = false;
            timelapseRemoveOpen = false;
            timelapseSaveAskOpen = false;
            // Resetting the tracking fields to values no real state produces keeps a stale
            // signature from matching. The forced populate below then records the actual values.
            timelapseListSignature = null;
            timelapseLastStoreVersion = -1;
            timelapseLastStandingCount = -1;
            if (photoBox != null) photoBox.style.display = DisplayStyle.None;
            timelapseModalScrim.style.display = DisplayStyle.Flex;
            timelapseListPanel.style.display = DisplayStyle.Flex;
            timelapseViewer.style.display = DisplayStyle.None;
            timelapseRemoveBox.style.display = DisplayStyle.None;
            timelapseSaveAsk.style.display = DisplayStyle.None;
            PlaceTimelapseList();
            PopulateTimelapseList(true);
            // Stops any poll still running so that only one coroutine ever drives the list.
            if (timelapseListPoll != null) StopCoroutine(timelapseListPoll);
            timelapseListPoll = StartCoroutine(PollTimelapseList());
        }

        private void CloseTimelapseList()
        {
            // The poll is stopped first so it cannot start a rebuild while the list is being torn
            // down.
            if (timelapseListPoll != null)
            {
                StopCoroutine(timelapseListPoll);
                timelapseListPoll = null;
            }
            // Playback is stopped without checking whether the viewer is open, so closing from any
            // sub-state leaves nothing playing.
            StopTimelapseViewerPlayback();
            timelapseListOpen = false;
            timelapseViewerOpen = false;
            timelapseRemoveOpen = false;
            timelapseSaveAskOpen = false;
            timelapsePendingRemove = null;
            // The pending save is kept while a video save is running, and is dropped only when the
            // prompt was merely open.
            if (timelapsePendingSave != null && !timelapseSavingVideo)
            {
                timelapsePendingSave = null;
                // Leaving while the save prompt was open: a notification still
                // offering its action is taken down.
                if (photoToastBox != null && photoToastAction != null
                    && photoToastAction.style.display == DisplayStyle.Flex)
                    photoToastBox.style.display = DisplayStyle.None;
            }
            // Resetting the tracking fields makes the next open start from scratch rather than
            // compare against this session.
            timelapseListSignature = null;
            timelapseLastStoreVersion = -1;
            timelapseLastStandingCount = -1;
            // This also raises the thumbnail generation, so loads still in flight drop their
            // result instead of using a destroyed texture.
            ClearTimelapseThumbTextures();
            if (timelapseModalScrim != null) timelapseModalScrim.style.display = DisplayStyle.None;
            if (timelapseListPanel != null) timelapseListPanel.style.display = DisplayStyle.None;
            if (timelapseViewer != null) timelapseViewer.style.display = DisplayStyle.None;
            if (timelapseRemoveBox != null) timelapseRemoveBox.style.display = DisplayStyle.None;
            if (timelapseSaveAsk != null) timelapseSaveAsk.style.display = DisplayStyle.None;
            // The shutter box comes back only if photo mode is still active and no time-lapse
            // capture has begun. The button row is then refreshed because cameras or films may
            // have changed while the list was open.
            if (PhotoMode.Active && photoBox != null && timelapseStage == TimelapseStage.None)
            {
                photoBox.style.display = DisplayStyle.Flex;
                photoBox.style.opacity = 1f;
                RefreshTimelapseButtons();
            }
        }

        /// <summary>Keeps the list and its thumbnails in step with the store,
        /// the encoder and the standing cameras, checking twice a second.
        /// Rebuilds only when something actually changed.</summary>
        private IEnumerator PollTimelapseList()
        {
            // The loop ends as soon as photo mode ends or the list closes, and the check is
            // repeated after every frame of waiting.
            while (PhotoMode.Active && timelapseListOpen)
            {
                // Real time is used, so the half-second interval is not stretched or frozen by
                // Time.timeScale.
                float until = Time.realtimeSinceStartup + TimelapseListPollSeconds;
                while (Time.realtimeSinceStartup < until && PhotoMode.Active && timelapseListOpen) yield return null;
                // Re-checked after the wait so that a list closed during the wait never triggers a
                // rebuild.
                if (!PhotoMode.Active || !timelapseListOpen) break;
                // No rebuild while the viewer or a dialog sits over the list.
                if (timelapseViewerOpen || timelapseRemoveOpen || timelapseSaveAskOpen || controller == null) continue;
                // These three cheap reads decide whether a populate is worthwhile. The populate
                // still compares the full signature, so a changed version with identical rows
                // leaves the visible elements alone.
                long version = TimelapseStore.ChangeVersion;
                bool encoding = PhotoMode.Host?.TimelapseEncoding == true;
                int standing = controller.TimelapseCameras().Count;
                if (version != timelapseLastStoreVersion || encoding != timelapseLastEncoding || standing != timelapseLastStandingCount)
                    PopulateTimelapseList(false);
            }
            // Reached only when the loop ends by itself; clearing the handle keeps a later Open or
            // Close from stopping a finished coroutine.
            timelapseListPoll = null;
        }

        /// <summary>Rebuilds the rows of the list from the current state: the
        /// standing cameras, then the films kept by cameras already removed.</summary>
        private void PopulateTimelapseList(bool force)
        {
            if (controller == null || timelapseListScroll == null) return;
            var standing = controller.TimelapseCameras();
            string world = controller.TimelapseWorldKey;
            string site = controller.TimelapseSiteId;
            long version = TimelapseStore.ChangeVersion;
            bool encoding = PhotoMode.Host?.TimelapseEncoding == true;
            // The observed values are stored before the signature comparison, so the poll stops
            // asking for a rebuild even when this call returns early.
            timelapseLastStoreVersion = version;
            timelapseLastStandingCount = standing.Count;
            timelapseLastEncoding = encoding;
            var films = TimelapseStore.ReadFilms(world, site);
            var entries = BuildTimelapseEntries(standing, films, world, site);
            string signature = TimelapseListSignature(entries, standing.Count, encoding, timelapseSavingVideo);
            // A forced call always rebuilds. Otherwise an identical signature means the current
            // rows already match and nothing is touched.
            if (!force && signature == timelapseListSignature) return;
            timelapseListSignature = signature;
            if (timelapseListCount != null)
            {
                // The count is shown whenever a camera stands or the camera is unlocked. With two
                // standing it reads "2 / 5".
                bool any = standing.Count > 0 || TimelapseCamera.Unlocked(controller.World);
                timelapseListCount.style.display = any ? DisplayStyle.Flex : DisplayStyle.None;
                timelapseListCount.text = standing.Count.ToString(CultureInfo.InvariantCulture)
                    + " / " + 5.ToString(CultureInfo.InvariantCulture);
            }
            // Collects the latest-frame paths the new rows will show, compared ordinally. Cached
            // textures for any other path are destroyed before the old rows go away.
            var needed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in entries)
                if (!string.IsNullOrEmpty(e.LatestFramePath)) needed.Add(e.LatestFramePath);
            EvictUnusedThumbTextures(needed);
            timelapseListScroll.Clear();
            // The new generation invalidates thumbnail loads started by earlier builds, whose
            // target elements were just removed by Clear.
            int generation = ++timelapseThumbGeneration;
            bool phone = InterfaceLayout.Phone;
            bool saveShown = PhotoMode.Host?.SaveVideoShown == true;
            string saveLabel = PhotoMode.Host?.SaveVideoToPhotosShown == true
                ? "Save film to Photos"
                : "Save";
            // With no entries a placeholder label replaces the rows. The count label above has
            // already been updated.
            if (entries.Count == 0)
            {
                var empty = new Label("No time-lapse cameras yet.") { name = "timelapse-list-empty" };
                UiFonts.Apply(empty);
                empty.style.color = new Color(1f, 1f, 1f, 0.72f);
                empty.style.fontSize = 15;
                empty.style.marginTop = 12;
                empty.style.marginBottom = 12;
                empty.style.unityTextAlign = TextAnchor.MiddleCenter;
                timelapseListScroll.Add(empty);
                return;
            }
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var row = new VisualElement { name = "timelapse-row-" + i };
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                Rounded(row, 10f, new Color(1f, 1f, 1f, 0.06f), new Color(1f, 1f, 1f, 0.14f));
                row.style.paddingLeft = 8;
                row.style.paddingRight = 8;
                row.style.paddingTop = 8;
                row.style.paddingBottom = 8;
                // The last row gets no bottom margin, so spacing exists only between rows.
                row.style.marginBottom = i + 1 < entries.Count ? 8 : 0;
                timelapseListScroll.Add(row);

                // Thumbnail: the latest frame, with a camera icon standing in
                // until it has loaded.
                var thumb = new VisualElement { name = "timelapse-thumb-" + i };
                thumb.style.width = phone ? 80f : 104f;
                thumb.style.height = phone ? 45f : 58f;
                thumb.style.flexShrink = 0;
                thumb.style.alignItems = Align.Center;
                thumb.style.justifyContent = Justify.Center;
                thumb.style.overflow = Overflow.Hidden;
                Rounded(thumb, 6f, new Color(0f, 0f, 0f, 0.45f), new Color(1f, 1f, 1f, 0.16f));
                thumb.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Cover);
                thumb.style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
                thumb.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
                var icon = VectorIcon.PhotoCameraOutline(20f);
                icon.Stroke = new Color(1f, 1f, 1f, 0.72f);
                icon.pickingMode = PickingMode.Ignore;
                thumb.Add(icon);
                // Only entries with frames get a clickable thumbnail and an image load. The others
                // keep the camera icon and are inert.
                if (entry.FrameCount > 0)
                {
                    // The lambda captures entry, which is declared inside the loop, so each
                    // thumbnail opens its own entry.
                    thumb.RegisterCallback<ClickEvent>(_ => OpenTimelapseViewer(entry));
                    if (!string.IsNullOrEmpty(entry.LatestFramePath))
                    {
                        // A cache hit is applied at once and hides the icon. Otherwise the image
                        // is loaded asynchronously, tagged with this build's generation.
                        if (timelapseThumbCache.TryGetValue(entry.LatestFramePath, out var cached)
                            && cached != null)
                        {
                            thumb.style.backgroundImage =
                                Background.FromTexture2D(cached);
                            icon.style.display = DisplayStyle.None;
                        }
                        else StartCoroutine(LoadTimelapseThumbnail(entry.LatestFramePath, thumb, icon, generation));
                    }
                }
                row.Add(thumb);

                var text = new VisualElement();
                text.style.flexGrow = 1;
                text.style.flexShrink = 1;
                text.style.minWidth = 84;
                text.style.marginLeft = phone ? 8f : 10f;
                text.style.marginRight = phone ? 8f : 10f;
                row.Add(text);
                var nameLabel = new Label(entry.DisplayName) { name = "timelapse-name-" + i };
                UiFonts.Apply(nameLabel);
                nameLabel.style.color = Color.white;
                nameLabel.style.fontSize = phone ? 15f : 16f;
                nameLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
                nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
                nameLabel.style.overflow = Overflow.Hidden;
                nameLabel.style.textOverflow = TextOverflow.Ellipsis;
                text.Add(nameLabel);
                var meta = new Label(TimelapseRowSummary(entry)) { name = "timelapse-meta-" + i };
                UiFonts.Apply(meta);
                meta.style.color = new Color(1f, 1f, 1f, 0.72f);
                meta.style.fontSize = phone ? 12f : 13f;
                meta.style.whiteSpace = WhiteSpace.NoWrap;
                meta.style.overflow = Overflow.Hidden;
                meta.style.textOverflow = TextOverflow.Ellipsis;
                meta.style.marginTop = 2;
                text.Add(meta);
                var actions = new VisualElement();
                actions.style.flexDirection = FlexDirection.Row;
                actions.style.alignItems = Align.Center;
                actions.style.flexShrink = 0;
                row.Add(actions);
                // Watch stays in the row even without frames but is disabled and dimmed, keeping
                // the button layout the same across rows.
                bool canWatch = entry.FrameCount > 0;
                var watch = TimelapseActionButton("timelapse-watch-" + i, "Watch", () => OpenTimelapseViewer(entry), false, false);
                watch.SetEnabled(canWatch);
                watch.style.opacity = canWatch ? 1f : 0.4f;
                actions.Add(watch);
                // The Save button appears only when the host reports it as shown, and its label
                // switches to the Photos wording when that option is shown.
                if (saveShown)
                {
                    var video = TimelapseActionButton("timelapse-save-" + i, saveLabel, () => StartSaveTimelapseVideo(entry), false, false);
                    video.style.marginLeft = 6;
                    // Save is enabled only when the entry has frames, either its film file exists
                    // on disk or an encode is running, and no video save is in progress. An entry
                    // with frames, a missing film file and no encoding stays disabled.
                    bool filmPresent = !string.IsNullOrEmpty(entry.FilmPath) && File.Exists(entry.FilmPath);
                    bool canSave = entry.FrameCount > 0 && (filmPresent || encoding) && !timelapseSavingVideo;
                    video.SetEnabled(canSave);
                    video.style.opacity = canSave ? 1f : 0.4f;
                    actions.Add(video);
                }
                // Only standing cameras can be removed. Kept films from removed cameras get no
                // Remove button.
                if (entry.Standing)
                {
                    var remove = TimelapseActionButton("timelapse-remove-" + i, "Remove", () => OpenTimelapseRemoveConfirm(entry), false, true);
                    remove.style.marginLeft = 6;
                    actions.Add(remove);
                }
            }
        }

        /// <summary>
        /// Any difference in these fields makes PopulateTimelapseList rebuild. For one standing
        /// camera while encoding and not saving, the text starts "1|10". LatestFramePath is not
        /// part of it, so a new thumbnail path shows only after one of these fields changes.
        /// </summary>
        private static string TimelapseListSignature(List<TimelapseListEntry> entries, int standingCount, bool encoding, bool saving)
        {
            var sb = new StringBuilder();
            sb.Append(standingCount).Append('|').Append(encoding ? '1' : '0').Append(saving ? '1' : '0');
            foreach (var e in entries)
                sb.Append(';').Append(e.Standing ? 'S' : 'P').Append(e.Cell).Append('/').Append(e.DecorN)
                  .Append(':').Append(e.DisplayName)
                  .Append(':').Append(e.Hour).Append(':').Append(e.FrameCount).Append(':').Append(e.EncodedFrames)
                  .Append(':').Append(e.FilmPath ?? "");
            return sb.ToString();
        }

        private IEnumerator LoadTimelapseThumbnail(string path, VisualElement target, VisualElement placeholder, int generation)
        {
            // The file is read on a thread-pool task so the main thread is not blocked. A missing
            // file yields null instead of an exception.
            var read = Task.Run(() => File.Exists(path) ? File.ReadAllBytes(path) : null);
            while (!read.IsCompleted) yield return null;
            // The result is dropped when the read failed, a rebuild or close raised the
            // generation, the list closed, or the target element is no longer in a panel. The icon
            // then stays in place.
            if (read.IsFaulted || generation != timelapseThumbGeneration || !timelapseListOpen || target.panel == null) yield break;
            var bytes = read.Result;
            if (bytes == null || bytes.Length == 0) yield break;
            // Another load for the same path may have filled the cache while this one waited. That
            // texture is reused rather than decoding a second copy.
            if (!timelapseThumbCache.TryGetValue(path, out var tex) || tex == null)
            {
                // The 2×2 size is only a starting point because LoadImage resizes the texture to
                // the image. Passing true marks it non-readable, so the CPU-side pixel copy is
                // released.
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(bytes, true))
                {
                    // A texture that fails to decode is destroyed at once and never cached, so the
                    // camera icon remains.
                    Destroy(tex);
                    yield break;
                }
                timelapseThumbCache[path] = tex;
            }
            target.style.backgroundImage = Background.FromTexture2D(tex);
            if (placeholder != null) placeholder.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because changing a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private void EvictUnusedThumbTextures(HashSet<string> needed)
        {
            List<string> remove = null;
            foreach (var kv in timelapseThumbCache)
                if (!needed.Contains(kv.Key)) (remove ?? (remove = new List<string>())).Add(kv.Key);
            if (remove == null) return;
            foreach (var path in remove)
            {
                if (timelapseThumbCache[path] != null) Destroy(timelapseThumbCache[path]);
                timelapseThumbCache.Remove(path);
            }
        }

        private void ClearTimelapseThumbTextures()
        {
            // The generation is raised before the textures are destroyed, so every pending load
            // sees the change and stops.
            timelapseThumbGeneration++;
            foreach (var kv in timelapseThumbCache)
                if (kv.Value != null) Destroy(kv.Value);
            timelapseThumbCache.Clear();
        }

        /// <summary>Asks for confirmation before a standing camera is removed;
        /// the list is hidden meanwhile, and the note shows only when the
        /// camera has recorded frames.</summary>
        private void OpenTimelapseRemoveConfirm(TimelapseListEntry entry)
        {
            // Ignored for kept films, for a null entry, or when the list is no longer open.
            if (entry == null || !entry.Standing || !timelapseListOpen) return;
            timelapsePendingRemove = entry;
            timelapseRemoveOpen = true;
            // While the confirmation is shown, the list is hidden and the poll skips rebuilds
            // because timelapseRemoveOpen is set.
            timelapseListPanel.style.display = DisplayStyle.None;
            timelapseRemoveTitle.text = "Remove " + entry.DisplayName + "?";
            // The note is shown only for a camera that has recorded frames.
            timelapseRemoveNote.style.display = entry.FrameCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            timelapseRemoveBox.style.display = DisplayStyle.Flex;
            // Initial focus goes to Cancel rather than to the removing action.
            timelapseRemoveCancel.Focus();
        }

        private void CloseTimelapseRemoveConfirm()
        {
            timelapseRemoveOpen = false;
            timelapsePendingRemove = null;
            if (timelapseRemoveBox != null) timelapseRemoveBox.style.display = DisplayStyle.None;
            // The list panel comes back only if the list is still open, so closing the
            // confirmation after the list itself closed shows nothing.
            if (timelapseListOpen && timelapseListPanel != null)
                timelapseListPanel.style.display = DisplayStyle.Flex;
        }

    }
}
