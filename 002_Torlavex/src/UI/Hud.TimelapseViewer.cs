/*
 * Runs two overlays of the HUD: the time-lapse film list, with its frame viewer, save-to-photos
 * flow and remove confirmation, and the Plan Map dialog with its flags. The time-lapse code shares
 * state through fields: timelapsePendingSave and timelapsePendingRemove hold the entry awaiting an
 * action, and the counters timelapseSaveGeneration and timelapseViewerGeneration are bumped to
 * void work started earlier, so late results are dropped. File checks and reads run on Task.Run,
 * and coroutines poll each frame until the task completes, so UI elements are only touched back on
 * the main thread. TimelapseListBack closes layers innermost first. The Plan Map dialog registers
 * pointer callbacks and a repeating timer that calls FitPlanMap, which picks the picture and its
 * scale, and RefreshPlanMapFlags, which redraws the flags only when a key string changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        #region Timelapse

        /// <summary>Removes the camera that is waiting for confirmation. Afterwards the list is
        /// refreshed, or closed when nothing is left in it.</summary>
        void ConfirmRemoveTimelapse()
        {
            // The pending entry is taken and the confirm state cleared first, so the confirm box
            // is closed whichever branch returns below.
            var goTile = timelapsePendingRemove;
            timelapseRemoveOpen = false;
            timelapsePendingRemove = null;
            if (timelapseRemoveBox != null)
                timelapseRemoveBox.style.display = DisplayStyle.None;
            // With nothing pending or no controller there is nothing to remove, so the whole list
            // closes instead of staying half open.
            if (goTile == null || controller == null)
            {
                CloseTimelapseList();
                return;
            }
            // A null return means success; any other value is an error, turned into message text
            // by DecorProblem.
            var err = controller.RemoveTimelapse(goTile.Cell, goTile.DecorN);
            if (err != null)
            {
                // On failure the list panel is put back to Flex and the toast explains the
                // problem; the list is not rebuilt.
                if (timelapseListPanel != null)
                    timelapseListPanel.style.display = DisplayStyle.Flex;
                ShowPhotoToast(controller.DecorProblem(err), null, null, 2.5f);
                return;
            }
            RefreshTimelapseButtons();
            // Entries are built from the current cameras and the stored films only to learn
            // whether anything remains. The count is all that is used here; PopulateTimelapseList
            // rebuilds the visible rows itself.
            var entries = BuildTimelapseEntries(
                controller.TimelapseCameras(),
                TimelapseStore.ReadFilms(
                    controller.TimelapseWorldKey, controller.TimelapseSiteId),
                controller.TimelapseWorldKey, controller.TimelapseSiteId);
            // For example, removing the last camera when no films are stored leaves zero entries,
            // and the list closes.
            if (entries.Count == 0)
            {
                CloseTimelapseList();
                return;
            }
            if (timelapseListPanel != null)
                timelapseListPanel.style.display = DisplayStyle.Flex;
            PopulateTimelapseList(true);
        }

        /// <summary>
        /// Saves one film's video to the device. Where the host asks for permission first, the
        /// ask is shown in place of the list before anything is saved.
        /// </summary>
        void StartSaveTimelapseVideo(TimelapseListEntry entry)
        {
            // A press is ignored with no entry, no host, or a save already running, so a second
            // tap cannot start a parallel save.
            if (entry == null || PhotoMode.Host == null || timelapseSavingVideo)
                return;
            // The entry is stored before any ask, so ContinueTimelapseSaveAsk and
            // SavePendingTimelapseVideo both pick up this same entry.
            timelapsePendingSave = entry;
            // The ask appears only when the host both shows video saving and asks for permission
            // first; otherwise the save starts at once.
            if (PhotoMode.Host.SaveVideoToPhotosShown && PhotoMode.Host.AsksPermissionFirst)
            {
                timelapseSaveAskOpen = true;
                if (timelapseListPanel != null)
                    timelapseListPanel.style.display = DisplayStyle.None;
                timelapseSaveAsk.style.display = DisplayStyle.Flex;
                return;
            }
            StartCoroutine(SavePendingTimelapseVideo());
        }

        /// <summary>
        /// Confirms the permission ask: hides it, brings the list back only if it is still open,
        /// then starts the save for the entry stored by StartSaveTimelapseVideo.
        /// </summary>
        void ContinueTimelapseSaveAsk()
        {
            timelapseSaveAskOpen = false;
            if (timelapseSaveAsk != null)
                timelapseSaveAsk.style.display = DisplayStyle.None;
            if (timelapseListOpen && timelapseListPanel != null)
                timelapseListPanel.style.display = DisplayStyle.Flex;
            StartCoroutine(SavePendingTimelapseVideo());
        }

        /// <summary>
        /// Saves timelapsePendingSave. It waits up to five real seconds, probing every 0.2 s, until
        /// the film file exists and no encode runs, then hands the file to the host and toasts the
        /// outcome. A bump of timelapseSaveGeneration makes it stop at its next check.
        /// </summary>
        IEnumerator SavePendingTimelapseVideo()
        {
            var entry = timelapsePendingSave;
            // The guard is repeated because Continue and Try Again start this coroutine directly.
            if (entry == null || PhotoMode.Host == null || timelapseSavingVideo)
                yield break;
            // The generation taken here identifies this run; TimelapseListLeft bumps it to abandon
            // the run.
            int saveGen = ++timelapseSaveGeneration;
            // LastTimelapseSave reads null while a save is under way, until the new result is
            // written.
            LastTimelapseSave = null;
            timelapseSavingVideo = true;
            // The list is rebuilt after the saving flag is set, so it is drawn with the save in
            // progress.
            if (timelapseListOpen)
                PopulateTimelapseList(true);

            // Re-resolve the film's path and name, and wait until the file exists and no
            // encode is running.
            var mp4Path = entry.FilmPath;
            var fileName = entry.FilmFileName;
            // Real time is used, so the five-second deadline does not depend on the game's time
            // scale. When the deadline passes the loop ends and the save still goes ahead with the
            // last path found.
            float waitUntil = Time.realtimeSinceStartup + TimelapseSaveWaitMaxSeconds;
            while (Time.realtimeSinceStartup < waitUntil
                   && PhotoMode.Active && saveGen == timelapseSaveGeneration)
            {
                // Each probe gets its own copies of the entry's fields, so the background task
                // reads fixed values.
                var probePath = mp4Path;
                var probeId = entry.FilmId;
                var probeWorld = entry.WorldKey;
                var probeSite = entry.SiteId;
                // The probe runs on the thread pool, so the file checks and the store read stay
                // off the main thread.
                var probe = System.Threading.Tasks.Task.Run(() =>
                {
                    var path = probePath;
                    var name = fileName;
                    bool exists = !string.IsNullOrEmpty(path) && System.IO.File.Exists(path);
                    // With a film id, the stored record wins: its path replaces the entry's, and
                    // an empty stored name falls back to DefaultFileName.
                    if (!string.IsNullOrEmpty(probeId))
                    {
                        var meta = TimelapseStore.ReadFilmById(
                            probeWorld, probeSite, probeId);
                        if (meta != null && !string.IsNullOrEmpty(meta.filmPath))
                        {
                            path = meta.filmPath;
                            name = string.IsNullOrEmpty(meta.filmFileName)
                                ? TimelapseFilm.DefaultFileName(meta)
                                : meta.filmFileName;
                            exists = System.IO.File.Exists(path);
                        }
                    }
                    return (path, name, exists);
                });
                // Polled once a frame, so the coroutine never blocks the main thread.
                while (!probe.IsCompleted)
                    yield return null;
                // A newer generation or the end of photo mode while the probe ran ends this run
                // without touching the entry.
                if (saveGen != timelapseSaveGeneration || !PhotoMode.Active)
                    yield break;
                // A faulted probe keeps the previous path and name and is retried after the pause.
                if (!probe.IsFaulted)
                {
                    mp4Path = probe.Result.path;
                    fileName = probe.Result.name;
                    // The resolved path and name are written back to the entry, so a Try Again
                    // starts from them.
                    entry.FilmPath = mp4Path;
                    entry.FilmFileName = fileName;
                    // The loop ends early only when the file exists and no encode runs; a null
                    // host counts as not encoding.
                    if (probe.Result.exists && !(PhotoMode.Host?.TimelapseEncoding ?? false))
                        break;
                }
                // With 0.2 s between probes, the five-second deadline allows at most about 25 of
                // them.
                float nextCheck = Time.realtimeSinceStartup + TimelapseSavePollSeconds;
                while (Time.realtimeSinceStartup < nextCheck
                       && PhotoMode.Active && saveGen == timelapseSaveGeneration)
                    yield return null;
            }
            if (saveGen != timelapseSaveGeneration || !PhotoMode.Active)
                yield break;

            PhotoSaveResult result = null;
            // The host's save runs as a nested coroutine and reports through the callback; if it
            // never reports, result stays null and the failure branch below is taken.
            yield return PhotoMode.Host.SaveVideo(
                mp4Path, fileName, r => result = r);
            // A superseded run records nothing; TimelapseListLeft, which bumps the generation, has
            // already cleared the saving flag and the pending entry.
            if (saveGen != timelapseSaveGeneration)
                yield break;
            // The result is recorded and the list redrawn even when photo mode has ended; only the
            // toast needs photo mode.
            LastTimelapseSave = result;
            timelapseSavingVideo = false;
            if (timelapseListOpen)
                PopulateTimelapseList(true);
            if (!PhotoMode.Active)
                yield break;
            // Like the photo: say where it landed, or refuse once with the only fix, or say what
            // went wrong once.
            if (result?.Outcome == PhotoSaveOutcome.Saved)
            {
                // The pending entry is cleared only on success; after a refusal or a failure it is
                // kept for the retry.
                timelapsePendingSave = null;
                var where = SavedPlace(result.Where);
                // FellBack marks a save placed elsewhere because the chosen folder is missing, and
                // the toast says so.
                ShowPhotoToast(result.FellBack
                        ? "Saved to " + where + ". The chosen folder is gone."
                        : "Saved to " + where,
                    null, null, 2.5f);
            }
            else if (result?.Outcome == PhotoSaveOutcome.Refused)
            {
                // A refusal offers only the settings button, with no retry.
                ShowPhotoToast("Couldn't save. Allow Torlavexation to add videos in Settings.",
                    "Open Settings", () => PhotoMode.Host.OpenSettings());
            }
            else
            {
                // Any other outcome, a null result included, offers Try Again, which reruns this
                // coroutine on the same pending entry; the host's Reason is appended when present.
                ShowPhotoToast(result?.Reason == null ? "Couldn't save the film."
                        : "Couldn't save the film. " + result.Reason,
                    "Try Again", () => StartCoroutine(SavePendingTimelapseVideo()));
            }
        }

        /// <summary>
        /// Watch a film one frame at a time, in its own order, starting on the first day. It
        /// steps one frame at a time and plays at one second a frame, going back to the first
        /// frame after the last.
        ///
        /// Watching hides the list and the back button brings it back. Each frame is loaded
        /// off the main thread into one reused texture.
        /// </summary>
        void OpenTimelapseViewer(TimelapseListEntry entry)
        {
            // The viewer opens only from an open list and only for a film with at least one frame.
            if (entry == null || entry.Frames == null || entry.Frames.Count == 0
                || !timelapseListOpen)
                return;
            // Earlier playback is stopped first; this bumps the viewer generation, so a frame
            // still loading for a previous film is dropped.
            StopTimelapseViewerPlayback();
            timelapseViewerEntry = entry;
            // The frames are copied, so a change to entry.Frames during viewing cannot shift the
            // indexes.
            timelapseViewerFrames = new List<TimelapseStore.FrameRecord>(entry.Frames);
            timelapseViewerIndex = 0;
            // Playback starts by itself only with two or more frames; a single frame shows as a
            // still with the controls disabled.
            timelapseViewerPlaying = timelapseViewerFrames.Count > 1;
            timelapseViewerOpen = true;
            timelapseListPanel.style.display = DisplayStyle.None;
            timelapseViewerTitle.text = entry.DisplayName;
            // The slider is one-based: frame index i shows as i + 1, so twelve frames give a range
            // of 1 to 12.
            timelapseViewerScrub.lowValue = 1;
            timelapseViewerScrub.highValue = Mathf.Max(1, timelapseViewerFrames.Count);
            timelapseViewerScrub.SetValueWithoutNotify(1);
            timelapseViewerScrub.style.display = timelapseViewerFrames.Count > 1
                ? DisplayStyle.Flex
                : DisplayStyle.None;
            UpdateTimelapseViewerButtons();
            PlaceTimelapseList();
            timelapseViewer.style.display = DisplayStyle.Flex;
            ShowTimelapseViewerFrame(0);
            if (timelapseViewerFrames.Count > 1)
                timelapseViewerRoutine = StartCoroutine(TimelapseViewerLoop());
        }

        void CloseTimelapseViewer()
        {
            // Stopping playback also clears the image and destroys the texture, so nothing from
            // this film lingers.
            StopTimelapseViewerPlayback();
            timelapseViewerOpen = false;
            timelapseViewerEntry = null;
            timelapseViewerFrames = null;
            if (timelapseViewer != null)
                timelapseViewer.style.display = DisplayStyle.None;
            if (timelapseListOpen && timelapseListPanel != null)
            {
                timelapseListPanel.style.display = DisplayStyle.Flex;
                // Rebuild the list now that it shows again.
                PopulateTimelapseList(false);
            }
        }

        void ToggleTimelapseViewerPlay()
        {
            if (!timelapseViewerOpen || timelapseViewerFrames == null
                || timelapseViewerFrames.Count <= 1)
                return;
            timelapseViewerPlaying = !timelapseViewerPlaying;
            // The timer is reset, so pressing Play waits a full second before the next frame
            // instead of jumping at once.
            timelapseViewerNextAt = Time.realtimeSinceStartup + 1f / TimelapsePlaybackFps;
            UpdateTimelapseViewerButtons();
        }

        void StepTimelapseViewer(int delta)
        {
            if (!timelapseViewerOpen || timelapseViewerFrames == null
                || timelapseViewerFrames.Count <= 1)
                return;
            // A manual step always pauses playback.
            timelapseViewerPlaying = false;
            UpdateTimelapseViewerButtons();
            int count = timelapseViewerFrames.Count;
            // Wraps both ways. The C# remainder keeps the sign of the dividend, so count is added
            // back: with 5 frames, index 0 and delta -1, (-1 % 5 + 5) % 5 = 4.
            int next = ((timelapseViewerIndex + delta) % count + count) % count;
            ShowTimelapseViewerFrame(next);
        }

        void UpdateTimelapseViewerButtons()
        {
            // Play, Prev and Next are enabled only with more than one frame, and drawn at 0.4
            // opacity otherwise.
            bool canStep = timelapseViewerFrames != null && timelapseViewerFrames.Count > 1;
            if (timelapseViewerPlay != null)
            {
                timelapseViewerPlay.text = timelapseViewerPlaying ? "Pause" : "Play";
                timelapseViewerPlay.SetEnabled(canStep);
                timelapseViewerPlay.style.opacity = canStep ? 1f : 0.4f;
            }
            if (timelapseViewerPrev != null)
            {
                timelapseViewerPrev.SetEnabled(canStep);
                timelapseViewerPrev.style.opacity = canStep ? 1f : 0.4f;
            }
            if (timelapseViewerNext != null)
            {
                timelapseViewerNext.SetEnabled(canStep);
                timelapseViewerNext.style.opacity = canStep ? 1f : 0.4f;
            }
        }

        void ShowTimelapseViewerFrame(int index)
        {
            // An index out of range, or a closed viewer, is ignored.
            if (timelapseViewerEntry == null || timelapseViewerFrames == null
                || index < 0 || index >= timelapseViewerFrames.Count)
                return;
            timelapseViewerIndex = index;
            // Every frame shown, by hand or by the loop, restarts the one-second wait before the
            // loop advances.
            timelapseViewerNextAt = Time.realtimeSinceStartup + 1f / TimelapsePlaybackFps;
            var frame = timelapseViewerFrames[index];
            // SetValueWithoutNotify moves the slider without firing its change event.
            timelapseViewerScrub.SetValueWithoutNotify(index + 1);
            // The first frame's game day is passed as the base for the counter text.
            long first = timelapseViewerFrames[0].gameDay;
            timelapseViewerCounter.text = TimelapseViewerCounterText(
                frame, index + 1, timelapseViewerFrames.Count, first);
            string path = TimelapseStore.FramePath(
                timelapseViewerEntry.WorldKey, timelapseViewerEntry.SiteId,
                timelapseViewerEntry.FilmId, frame.file);
            // Each request gets a new generation, so only the latest load may draw; quick steps
            // cannot show an older frame after a newer one.
            int generation = ++timelapseViewerGeneration;
            StartCoroutine(LoadTimelapseViewerFrame(path, generation));
        }

        IEnumerator LoadTimelapseViewerFrame(string path, int generation)
        {
            // The read runs on the thread pool; a missing file gives null instead of an exception.
            var read = System.Threading.Tasks.Task.Run(() =>
            {
                if (!System.IO.File.Exists(path))
                    return null;
                return System.IO.File.ReadAllBytes(path);
            });
            while (!read.IsCompleted)
                yield return null;
            // The result is dropped if the read failed, a newer frame was requested, or the viewer
            // closed.
            if (read.IsFaulted || generation != timelapseViewerGeneration || !timelapseViewerOpen)
                yield break;
            var bytes = read.Result;
            if (bytes == null || bytes.Length == 0)
                yield break;
            // One texture is made per viewing and reused for every frame; LoadImage resizes it to
            // the decoded image, so the 2x2 size is only a start.
            if (timelapseViewerTexture == null)
                timelapseViewerTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Bytes that do not decode leave the image as it was.
            if (!timelapseViewerTexture.LoadImage(bytes, false))
                yield break;
            timelapseViewerImage.style.backgroundImage = new StyleBackground(
                Background.FromTexture2D(timelapseViewerTexture));
            timelapseViewerImage.MarkDirtyRepaint();
        }

        IEnumerator TimelapseViewerLoop()
        {
            // The loop checks every frame and ends itself once photo mode ends or the viewer
            // closes.
            while (PhotoMode.Active && timelapseViewerOpen)
            {
                yield return null;
                if (!timelapseViewerPlaying || timelapseViewerFrames == null
                    || timelapseViewerFrames.Count <= 1
                    || Time.realtimeSinceStartup < timelapseViewerNextAt)
                    continue;
                // Playback wraps from the last frame back to the first.
                int next = (timelapseViewerIndex + 1) % timelapseViewerFrames.Count;
                ShowTimelapseViewerFrame(next);
            }
            // The handle is cleared when the loop ends by itself, so a later stop finds no routine
            // to stop.
            timelapseViewerRoutine = null;
        }

        void StopTimelapseViewerPlayback()
        {
            // Bumping the generation lets any load still in flight finish without drawing.
            timelapseViewerGeneration++;
            timelapseViewerPlaying = false;
            if (timelapseViewerRoutine != null)
            {
                StopCoroutine(timelapseViewerRoutine);
                timelapseViewerRoutine = null;
            }
            if (timelapseViewerImage != null)
                timelapseViewerImage.style.backgroundImage = StyleKeyword.None;
            if (timelapseViewerTexture != null)
            {
                // The texture was created here with new, so it is destroyed here; the next load
                // makes a fresh one.
                UnityEngine.Object.Destroy(timelapseViewerTexture);
                timelapseViewerTexture = null;
            }
        }

        /// <summary>One press-release back. First dismisses a toast that offers an action, then
        /// closes the innermost overlay. True when something was open.</summary>
        bool TimelapseListBack()
        {
            // A toast counts as an open layer only while its action button shows; a toast with no
            // action does not take the back press.
            if (TimelapseOverlayOpen && photoToastBox != null
                && photoToastBox.style.display == DisplayStyle.Flex
                && photoToastAction != null
                && photoToastAction.style.display == DisplayStyle.Flex)
            {
                photoToastBox.style.display = DisplayStyle.None;
                // The pending entry is dropped only when no save is running.
                if (!timelapseSavingVideo)
                    timelapsePendingSave = null;
                return true;
            }
            // The order is toast, save ask, remove confirm, viewer, then list, so each press
            // closes the innermost layer only.
            if (timelapseSaveAskOpen)
            {
                timelapseSaveAskOpen = false;
                // Cancelling the ask drops the pending entry, so no save starts.
                timelapsePendingSave = null;
                if (timelapseSaveAsk != null)
                    timelapseSaveAsk.style.display = DisplayStyle.None;
                if (timelapseListOpen && timelapseListPanel != null)
                    timelapseListPanel.style.display = DisplayStyle.Flex;
                return true;
            }
            if (timelapseRemoveOpen)
            {
                CloseTimelapseRemoveConfirm();
                return true;
            }
            if (timelapseViewerOpen)
            {
                CloseTimelapseViewer();
                return true;
            }
            if (timelapseListOpen)
            {
                CloseTimelapseList();
                return true;
            }
            // False tells the caller nothing here was open.
            return false;
        }

        /// <summary>Leaves the list: a save in progress or waiting is dropped, then the list
        /// closes.</summary>
        void TimelapseListLeft()
        {
            // Bumping the save generation makes a running save coroutine stop at its next check
            // without recording its result.
            timelapseSaveGeneration++;
            timelapseSavingVideo = false;
            timelapsePendingSave = null;
            CloseTimelapseList();
        }
        #endregion

        #region Plan Map

        /// <summary>The Plan Map: the land's plan picture with the flags placed on it, in its
        /// own dialog, opened from the Map row of the Land drawer.</summary>
        public bool PlanMapOpen => pmDialog != null && dialogs.Contains(pmDialog);

        /// <summary>The picture the Plan Map shows and its scale, for a test.</summary>
        public (Torlavex.Play.PlanMapPictures.Picture Shown, float Scale) PlanMapShownForTest =>
            (pmShown, pmScale);

        /// <summary>Which flag is picked up, for a test.</summary>
        public int PlanMapPickedForTest => pmPicked;

        /// <summary>The picture itself, where the tiles are positioned, for a test.</summary>
        public VisualElement PlanMapPictureForTest => pmPicture;

        /// <summary>The Map button on the Land row, for a test: shown only while the Plan Map is
        /// available.</summary>
        public Button PlanMapButtonForTest => landMap;

        /// <summary>The Take down button under a picked flag, for a test.</summary>
        public Button PlanMapTakeDownForTest => pmTakeDown;

        /// <summary>The controller's most recent place or take-down action, for a test that drags the
        /// flag through the event path and checks which command it chose. Null if there has not
        /// been one yet.</summary>
        public JObject PlanMapLastActionForTest { get; private set; }

        /// <summary>The panel point of a cell on the picture, for a test. Null unless the picture
        /// is up and the cell is on this land.</summary>
        public Vector2? PlanMapPointForTest(string cell)
        {
            // Null until FitPlanMap has chosen a picture.
            if (pmShown == null || pmPicture == null) return null;
            if (controller?.Site == null
                || !controller.Site.CellsByIndex.TryGetValue(cell, out var c)) return null;
            // Picture coordinates times the scale, plus the picture's panel origin: origin (100,
            // 50), picture point (40, 20) and scale 0.5 give (120, 60).
            return pmPicture.worldBound.position + pmShown.ToPicture(c.x, c.z) * pmScale;
        }

        /// <summary>The hex under a panel point on the picture, for a test.</summary>
        public string PlanMapHexAtForTest(Vector2 panel)
            => pmPicture == null ? null : PlanMapHexAt(panel - pmPicture.worldBound.position);

        /// <summary>
        /// The pictures for the current site, looked up by its siteId; null with no site, which
        /// makes the map unavailable.
        /// </summary>
        Torlavex.Play.PlanMapPictures PlanMapHere
        {
            get
            {
                var site = controller?.Site;
                return site == null ? null : Torlavex.Play.PlanMapPictures.For(site.siteId);
            }
        }

        /// <summary>The map is available only in the site view, only where the land has a
        /// picture, and in the orchard tutorial only once the "map" step is reached.</summary>
        public bool PlanMapAvailable
        {
            get
            {
                if (PlanMapHere == null || !SiteMode) return false;
                var tu = TutorialNow;
                // Outside the orchard tutorial, or once it is won, only the site view and a
                // picture are needed.
                if (tu == null || !tu.IsOrchard || tu.Won) return true;
                // With "map" at index 3 of the orchard steps, Step must be 4 or more; if "map" is
                // not among the steps, the map stays unavailable during that tutorial.
                int mapStep = System.Array.IndexOf(Tutorial.OrchardSteps, "map");
                return mapStep >= 0 && tu.Step >= mapStep + 1;
            }
        }

        /// <summary>The whole picture, unless the orchard tutorial is still running.</summary>
        bool PlanMapWhole =>
            !(TutorialNow is var tu && tu != null && tu.IsOrchard && !tu.Won);

        /// <summary>The Map row on the Land drawer: a divider and a button, both hidden until
        /// the map is available.</summary>
        void BuildLandMap(VisualElement row)
        {
            landMapDivider = Box(row, "land-dogs-divider", "land-map-divider");
            landMapDivider.name = "land-map-divider";
            landMap = Btn(row, "Map", OpenPlanMap, "land-map", "w7");
            landMap.name = "land-map";
            landMap.tooltip = "The plan for this land. Place flags to mark it out.";
            // Both start hidden; RefreshLandMap shows them once the map is available.
            Show(landMapDivider, false);
            Show(landMap, false);
        }

        /// <summary>Shows or hides the Map row as availability changes, and closes the map
        /// when it stops being available.</summary>
        void RefreshLandMap()
        {
            bool available = PlanMapAvailable;
            // The class test equals availability only when the shown state is wrong: hidden while
            // available, or shown while not. Only then are both toggled.
            if (landMap != null && landMap.ClassListContains("hidden") == available)
            {
                Show(landMap, available);
                Show(landMapDivider, available);
            }
            if (fr5Map != null && available != fr5MapShown)
                ApplyFrame5Map(available);
            // The dialog closes if availability ends while it is open.
            if (!available && PlanMapOpen)
                CloseDialog(pmDialog);
        }

        /// <summary>Opens the Plan Map dialog: the land's picture with its flags, which can be
        /// picked up, dragged and taken down.</summary>
        public void OpenPlanMap()
        {
            // A second press while open, or a press while unavailable, does nothing.
            if (PlanMapOpen || !PlanMapAvailable) return;
            // The same centred dialog family as Help.
            var box = Box(null, "help-dialog", "glass", "plan-map-dialog");
            box.name = "plan-map-dialog";
            var dialog = pmDialog = new Dialog { Box = box, Backdrop = "backdrop-help" };
            DialogHeader(box, dialog, null, "Map");
            pmPicture = Box(box, "plan-map-picture");
            pmPicture.name = "plan-map-picture";
            pmFlags = Box(pmPicture, "plan-map-flags");
            pmFlags.name = "plan-map-flags";
            pmTakeDown = Btn(pmPicture, "Take down", TakeDownPickedFlag,
                "dialog-button", "plan-map-take-down", "w7");
            pmTakeDown.name = "plan-map-take-down";
            // Per-open state is reset: a null pmFlagsKey forces the first flag draw, and a null
            // pmShown forces FitPlanMap to set the picture.
            pmIcons.Clear();
            pmFlagsKey = null;
            pmPicked = pmDragging = 0;
            pmShown = null;
            // Pointer handlers sit on the picture only; flags receive no events of their own.
            pmPicture.RegisterCallback<PointerDownEvent>(PlanMapDown);
            pmPicture.RegisterCallback<PointerMoveEvent>(PlanMapMove);
            pmPicture.RegisterCallback<PointerUpEvent>(PlanMapUp);
            // A phone that backgrounds mid-drag can drop pointer capture on the picture with no
            // pointerup: the flag drag would otherwise stay armed forever.
            pmPicture.RegisterCallback<PointerCaptureOutEvent>(_ => EndPlanMapDrag());
            // On close, pmDialog is cleared only if it is still this dialog, the refresh timer is
            // paused and dropped, and any pick or drag is reset.
            dialog.OnClose = () =>
            {
                if (pmDialog == dialog) pmDialog = null;
                pmRefresh?.Pause(); pmRefresh = null;
                pmPicked = pmDragging = 0;
            };
            // If the dialog does not open, the refresh timer is never started.
            if (!OpenDialog(dialog, SurfaceScope.Site)) return;
            // A flag has no tap publisher (only the picture has), so it stays pass-through.
            pmPicture.pickingMode = PickingMode.Position;
            pmFlags.pickingMode = PickingMode.Ignore;
            // Take down stays hidden until a flag is picked.
            Show(pmTakeDown, false);
            FitPlanMap();
            // Re-fit and redraw the flags on a timer, as the layout settles and the flags change.
            pmRefresh = root.schedule.Execute(() => { FitPlanMap(); RefreshPlanMapFlags(); })
                .Every(TeachSmallEaseBackMs);
        }

        /// <summary>Pick the Plan Map picture that fits the dialog layer (or the root while the
        /// layer has no size yet), less the dialog header and insets, and scale it to fit.</summary>
        void FitPlanMap()
        {
            var here = PlanMapHere;
            if (here == null || pmPicture == null || root == null) return;
            // The dialog layer is used once it has width; before the first layout the root's
            // layout stands in.
            var r = dialogLayer != null && dialogLayer.contentRect.width > 1f
                ? dialogLayer.contentRect
                : root.layout;
            float w = r.width, h = r.height;
            // Size is NaN before layout; the fit returns and is retried on the next timer tick.
            if (float.IsNaN(w) || float.IsNaN(h) || w < 1f || h < 1f) return;
            // The header row's height is measured; when it is not laid out yet,
            // PhotoWordsProbeSize stands in.
            float headH = pmDialog?.Box?.Q(null, DialogHeaderRow)?.layout.height ?? 0f;
            if (float.IsNaN(headH) || headH < 1f) headH = PhotoWordsProbeSize;
            float inset = touchActive ? CloseXTouchDesktop : 24f;
            // Example: a 1000 by 800 area with inset 24 and a header of 40 gives w = 1000 - 72 =
            // 928 and h = 800 - 72 - 40 - 8 = 680.
            w -= 2f * (inset + 12f); h -= 2f * (inset + 12f) + headH + 8f;
            // A space under 50 on either side keeps the current fit.
            if (w < 50f || h < 50f) return;
            // Pick receives whether the whole picture is allowed and the aspect ratio, 928 / 680
            // or about 1.36 in the example.
            var shown = here.Pick(PlanMapWhole, w / h);
            if (shown == null) return;
            // The smaller ratio keeps both sides inside: a 1200 by 900 picture in 928 by 680 gives
            // min(0.773, 0.756) = 0.756.
            float scale = Mathf.Min(w / shown.Width, h / shown.Height);
            // The same picture at almost the same scale is skipped, so the timer does not redo the
            // layout on every tick.
            if (shown == pmShown && Mathf.Abs(scale - pmScale) < 0.0005f) return;
            // The texture is loaded only when the picture itself changes.
            if (shown != pmShown)
                pmPicture.style.backgroundImage = Resources.Load<Texture2D>(shown.Texture);
            pmShown = shown; pmScale = scale;
            pmPicture.style.width = shown.Width * scale;
            pmPicture.style.height = shown.Height * scale;
            pmFlagsKey = null; // the picture moved; the tiles with it
            RefreshPlanMapFlags();
        }

        /// <summary>Draw every flag the land holds on the picture, whenever the flags, the scale
        /// or the picked flag have changed.</summary>
        void RefreshPlanMapFlags()
        {
            if (pmFlags == null || pmShown == null || controller?.Site == null) return;
            // The flags the world holds, across cells; those off this land are skipped below.
            var held = Torlavex.Play.PlanFlags.Of(controller.World);
            // The key joins the flags' text, the scale and the picked flag, so a redraw happens
            // only when one of them changes.
            string key = string.Join(",", held) + "|" + pmScale + "|" + pmPicked;
            if (key == pmFlagsKey) return;
            pmFlagsKey = key;
            // A picked flag that no longer exists is unpicked before drawing.
            if (pmPicked != 0 && !held.Exists(f => f.n == pmPicked)) pmPicked = 0;
            // Every redraw rebuilds all tiles and the icon map from scratch.
            pmFlags.Clear();
            pmIcons.Clear();
            foreach (var f in held)
            {
                var foot = FlagFoot(f);
                if (foot == null) continue; // its cell is not on this land
                var tile = FlagIcon(f.n);
                PlaceFlagIcon(tile, foot.Value);
                if (f.n == pmPicked) tile.AddToClassList("plan-map-flag-picked");
                pmFlags.Add(tile);
                pmIcons[f.n] = tile;
            }
            PlaceTakeDown();
        }

        /// <summary>Where a flag's cell falls on the shown picture, at the picture's scale; null
        /// when the cell is not on this land.</summary>
        Vector2? FlagFoot(Torlavex.Play.PlanFlags.Flag flag)
        {
            // Same mapping as PlanMapPointForTest without the panel origin, so the foot is
            // relative to the picture's top left.
            if (!controller.Site.CellsByIndex.TryGetValue(flag.cell, out var c)) return null;
            return pmShown.ToPicture(c.x, c.z) * pmScale;
        }
        #endregion
    }
}
