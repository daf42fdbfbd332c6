/*
 * Handles the timelapse flow's exit path on the HUD and builds its list rows and viewer text.
 * Leaving runs through TimelapseBack or TimelapseLeft, which close lists, stop fade coroutines,
 * put back the picking modes recorded in timelapseDisabled, end aiming and show the timelapse
 * panels again. BuildTimelapseEntries matches active films to cameras by a "cell/n" key and turns
 * camera specs and film metadata into rows. The static text helpers format with the invariant
 * culture, so their output does not change with the player's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;
namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // Snap every faded chrome part back to full opacity and its input.
        private void RestoreTimelapseFaded()
        {
            // Each faded element gets back the picking mode recorded for it. Clearing the list
            // afterwards means a second restore finds nothing stale to reapply.
            foreach ((VisualElement e, PickingMode mode) in timelapseDisabled) e.pickingMode = mode;
            timelapseDisabled.Clear();
            foreach (VisualElement part in TimelapseFadedParts()) part.SetEnabled(true);
        }

        // Stop any fade still running and snap what it left behind, so nothing is left half-faded.
        private void StopTimelapseFades()
        {
            // Entries may be null, so each is checked before stopping. The list is emptied so
            // later fades start from nothing.
            foreach (Coroutine fade in timelapseFades)
                if (fade != null) StopCoroutine(fade);
            timelapseFades.Clear();
            // Restoring comes after every coroutine is stopped, so no fade step can run after the
            // snap and dim a part again.
            RestoreTimelapseFaded();
        }

        // Esc's ladder: an open list closes first; otherwise leave the timelapse.
        // With no timelapse stage there is nothing to step back to, so the caller falls
        // through to the rest of the chain.
        private bool TimelapseBack()
        {
            if (TimelapseListBack()) return true;
            if (timelapseStage == Hud.TimelapseStage.None) return false;
            CancelTimelapse();
            return true;
        }

        /// <summary>
        /// Tears down in a fixed order: the list, then fades, then aiming, then the stage and the
        /// controller, and finally the timelapse panels shown again and the marker hidden.
        /// </summary>
        private void TimelapseLeft()
        {
            TimelapseListLeft();
            StopTimelapseFades();
            // The property pattern also rejects a null Host, so EndAim runs only when the stage is
            // Aiming and a host is actually aiming.
            if (timelapseStage == Hud.TimelapseStage.Aiming && PhotoMode.Host is { Aiming: true })
                PhotoMode.Host.EndAim();
            timelapseStage = Hud.TimelapseStage.None;
            controller?.EndTimelapse();
            // Each element is null-checked, so this teardown also runs when these parts were never
            // built.
            if (timelapseWordsBox != null) timelapseWordsBox.style.display = DisplayStyle.Flex;
            if (timelapsePlaceBar != null) timelapsePlaceBar.style.display = DisplayStyle.Flex;
            if (timelapsePanel != null) timelapsePanel.style.display = DisplayStyle.Flex;
            HideTimelapseMarker();
        }

        // Any timelapse flow (a stage in progress or one of its overlays) keeps the HUD busy.
        private bool TimelapseBusy => timelapseStage != Hud.TimelapseStage.None || TimelapseOverlayOpen;
        // Any of the timelapse's own overlays is up.
        private bool TimelapseOverlayOpen => timelapseListOpen || timelapseViewerOpen || timelapseRemoveOpen || timelapseSaveAskOpen;
        public bool TimelapseListOpenForTest => timelapseListOpen;
        public bool TimelapseViewerOpenForTest => timelapseViewerOpen;
        /// <summary>
        /// Reports a one-based frame: index 0 reads as 1. A closed viewer reads 0.
        /// </summary>
        public int TimelapseViewerFrameForTest => timelapseViewerOpen ? timelapseViewerIndex + 1 : 0;
        /// <summary>
        /// Reads 0 when the viewer is closed or has no frame list.
        /// </summary>
        public int TimelapseViewerTotalForTest => timelapseViewerOpen ? (timelapseViewerFrames?.Count ?? 0) : 0;
        public PhotoSaveResult LastTimelapseSave { get; private set; }

        // The list sheet's rows: one per standing camera (with its active film, if any),
        // then past films that still hold frames, newest first.
        public static List<TimelapseListEntry> BuildTimelapseEntries(
            IReadOnlyList<TimelapseCamera.Spec> cameras,
            IReadOnlyList<TimelapseStore.FilmMeta> films,
            string worldKey, string siteId, string storeRoot = null)
        {
            var entries = new List<TimelapseListEntry>();
            // Active films are keyed "cell/n". A camera finds its film only when its CameraKey
            // equals that string. A later active film with the same key replaces an earlier one.
            var liveByKey = new Dictionary<string, TimelapseStore.FilmMeta>(StringComparer.Ordinal);
            var pastFilms = new List<TimelapseStore.FilmMeta>();
            if (films != null)
                foreach (TimelapseStore.FilmMeta f in films)
                {
                    if (f == null) continue;
                    // Null metas are skipped. Inactive films with no frames are dropped, so every
                    // past film here holds at least one frame.
                    if (f.active) liveByKey[string.Format("{0}/{1}", f.cell, f.n)] = f;
                    else if (f.frames != null && f.frames.Count > 0) pastFilms.Add(f);
                }
            if (cameras != null)
                for (int i = 0; i < cameras.Count; i++)
                {
                    TimelapseCamera.Spec spec = cameras[i];
                    // Cameras are numbered by list position, so the third spec becomes "Camera 3".
                    var number = i + 1;
                    liveByKey.TryGetValue(spec.CameraKey, out TimelapseStore.FilmMeta filmMeta);
                    List<TimelapseStore.FrameRecord> frames = filmMeta != null ? filmMeta.frames : null;
                    // A camera with no active film still gets a row, with zero frames and null
                    // film fields.
                    frames ??= new List<TimelapseStore.FrameRecord>();
                    // The latest path is built from the last frame record: with 3 frames,
                    // frames[2].
                    var latest = frames.Count > 0 && filmMeta != null
                        ? TimelapseStore.FramePath(worldKey, siteId, filmMeta.filmId, frames[frames.Count - 1].file, storeRoot)
                        : null;
                    // The frame list is copied, so the row does not share the store's list.
                    entries.Add(new TimelapseListEntry
                    {
                        Standing = true,
                        Cell = spec.Cell,
                        DecorN = spec.N,
                        DisplayNumber = number,
                        DisplayName = "Camera " + number.ToString(CultureInfo.InvariantCulture),
                        Hour = spec.Hour,
                        FilmId = filmMeta != null ? filmMeta.filmId : null,
                        FilmPath = filmMeta != null ? filmMeta.filmPath : null,
                        FilmFileName = filmMeta != null
                            ? (string.IsNullOrEmpty(filmMeta.filmFileName)
                                ? TimelapseFilm.DefaultFileName(filmMeta)
                                : filmMeta.filmFileName)
                            : null,
                        FrameCount = frames.Count,
                        EncodedFrames = filmMeta != null ? filmMeta.encodedFrames : 0,
                        LatestFramePath = latest,
                        Frames = new List<TimelapseStore.FrameRecord>(frames),
                        WorldKey = worldKey,
                        SiteId = siteId,
                    });
                }
            // Past films are walked from the end of the list backwards, numbering
            // them in that order.
            var pastNumber = 0;
            // With pastFilms [A, B, C], C becomes number 1, B 2 and A 3. Every one has a frame, so
            // the last-index lookup below always has an element.
            for (int i = pastFilms.Count - 1; i >= 0; i--)
            {
                pastNumber++;
                TimelapseStore.FilmMeta film = pastFilms[i];
                List<TimelapseStore.FrameRecord> frames = film.frames;
                // DecorN falls back to 1 when n is zero or negative. A lone past film is named
                // without a number.
                entries.Add(new TimelapseListEntry
                {
                    Standing = false,
                    Cell = film.cell,
                    DecorN = film.n > 0 ? film.n : 1L,
                    DisplayNumber = pastNumber,
                    DisplayName = pastFilms.Count == 1
                        ? "Past film"
                        : "Past film " + pastNumber.ToString(CultureInfo.InvariantCulture),
                    Hour = film.hour,
                    FilmId = film.filmId,
                    FilmPath = film.filmPath,
                    FilmFileName = string.IsNullOrEmpty(film.filmFileName)
                        ? TimelapseFilm.DefaultFileName(film)
                        : film.filmFileName,
                    FrameCount = frames.Count,
                    EncodedFrames = film.encodedFrames,
                    LatestFramePath = TimelapseStore.FramePath(worldKey, siteId, film.filmId, frames[frames.Count - 1].file, storeRoot),
                    Frames = new List<TimelapseStore.FrameRecord>(frames),
                    WorldKey = worldKey,
                    SiteId = siteId,
                });
            }
            // Standing cameras always come before past films.
            return entries;
        }

        /// <summary>
        /// 1 gives "1 photo". 0 gives "0 photos" and 5 gives "5 photos".
        /// </summary>
        public static string TimelapseFrameCountWords(int count) =>
            count == 1 ? "1 photo" : count.ToString(CultureInfo.InvariantCulture) + " photos";

        public static string TimelapseRowSummary(TimelapseListEntry entry)
        {
            // A null entry yields an empty summary rather than an exception.
            if (entry == null) return "";
            return TimelapseCamera.HourText(entry.Hour) + " · " + Hud.TimelapseFrameCountWords(entry.FrameCount);
        }

        // The viewer's counter: "Day n · HH:mm · i / total", day being 1-based from the
        // given base day. Pure, for the renderer test.
        public static string TimelapseViewerCounterText(TimelapseStore.FrameRecord frame, int oneBasedIndex, int total, long? baseGameDay = null)
        {
            // A null frame or a non-positive total yields an empty string.
            if (frame == null || total <= 0) return "";
            var baseDay = baseGameDay ?? 0L;
            // With base day 10 and gameDay 12, day is 3. Days before the base clamp to 1. With no
            // base, gameDay 0 reads as Day 1.
            var day = Math.Max(1L, frame.gameDay - baseDay + 1L);
            // The fractional hour is floored first: 14.75 becomes 14 before HourText formats it.
            var time = TimelapseCamera.HourText(Mathf.FloorToInt((float)frame.gameHour));
            return "Day " + day.ToString(CultureInfo.InvariantCulture) + " · " + time
                + " · " + oneBasedIndex.ToString(CultureInfo.InvariantCulture) + " / " + total.ToString(CultureInfo.InvariantCulture);
        }
    }
}
