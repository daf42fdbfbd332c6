/*
 * Turns a film's stored frame JPEGs into one mp4 on a single background worker. Frame-save events
 * and world catch-up both funnel into Enqueue, which drops a job whose key is already waiting and
 * starts DrainQueue only when no worker runs. DrainQueue hands each job to BuildFilmSync, which
 * skips current films, encodes to a temp file, moves it over the final file and then records the
 * output in the store metadata. Prime must run on the main thread first so that platform and play
 * state are cached for the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torlavex.Play;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex.Photo
{
    /// <summary>
    /// Encodes the trusted frame JPEGs recorded by <see cref="TimelapseStore"/>
    /// into the visible mp4. One queue, one producer (the save hook), one
    /// consumer (this worker) - so encodes can never overlap and re-stamp a
    /// partial file. Catch-up runs on the same queue at login.
    /// </summary>
    public static class TimelapseFilmBuilder
    {
        const int AppleInterfaceVersion = 1;
        const int AppleNeedRebuild = -2;
        /// <summary>
        /// Guards Pending, QueuedKeys and workerRunning together, so the enqueue check and the
        /// worker's exit decision can never interleave.
        /// </summary>
        static readonly object QueueGate = new object();
        static readonly Queue<Job> Pending = new Queue<Job>();
        /// <summary>
        /// Holds the same storeRoot|worldKey|siteId|filmId keys as the jobs in Pending. A key is
        /// removed at dequeue, not at completion.
        /// </summary>
        static readonly HashSet<string> QueuedKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set under the lock in Enqueue and cleared under the lock only when DrainQueue finds the
        /// queue empty, so at most one drain task runs.
        /// </summary>
        static bool workerRunning;
        /// <summary>
        /// Counts the job being processed after it has left Pending, so IsBusy stays true while
        /// BuildFilmSync works.
        /// </summary>
        static int inFlight;
        static bool subscribed;
        /// <summary>
        /// Written by Prime on the main thread and read from the worker, which uses OSXEditor when
        /// Prime has not run.
        /// </summary>
        static RuntimePlatform cachedPlatform = RuntimePlatform.OSXEditor;
        static bool platformCached;
        static bool cachedIsPlaying;

        /// <summary>
        /// Edit-mode playtests should not silently write lots of extra MP4s.
        /// Leave false for normal Editor runs; catch-up still completes and
        /// repairs any incomplete film the next time play mode starts. Set true
        /// only when deliberately exercising live saves in a Unity Editor.
        /// </summary>
        public static bool AutoBuildInEditMode = false;

        public static string LastBuiltPath { get; private set; }
        public static string LastError { get; private set; }
        /// <summary>Films successfully encoded or repaired this session.</summary>
        public static int BuiltCount { get; private set; }
        public static bool IsBusy
        {
            get
            {
                lock (QueueGate) return workerRunning || Pending.Count > 0 || Volatile.Read(ref inFlight) > 0;
            }
        }
        /// <summary>
        /// Called as (tempPath, jpegs, width, height, fps, bitrate). When set, it replaces
        /// EncodePlatform and also skips the Android MediaStore step.
        /// </summary>
        public static Func<string, IReadOnlyList<string>, int, int, int, int, (bool ok, string error)> EncoderOverrideForTests;

        struct Job
        {
            public string WorldKey, SiteId, FilmId, StoreRoot, OutputFolder;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Install()
        {
            // Prime subscribes on its first call, so the subscribed flag keeps the FrameSaved
            // handler attached only once, whichever of the two runs first.
            Prime();
            if (subscribed) return;
            subscribed = true;
            TimelapseStore.FrameSaved += OnFrameSaved;
        }

        /// <summary>Caches Unity paths that this module may need after quit.
        /// Main thread only; safe to call again when a world opens.</summary>
        public static void Prime()
        {
            TimelapseStore.PrimeFolder();
            TimelapseFilm.PrimeOutputFolder();
            cachedPlatform = Application.platform;
            cachedIsPlaying = Application.isPlaying;
            platformCached = true;
            if (!subscribed)
            {
                subscribed = true;
                TimelapseStore.FrameSaved += OnFrameSaved;
            }
        }

        /// <summary>
        /// Clears only the session statistics. Queued or running jobs are left alone.
        /// </summary>
        public static void ResetStatsForTests()
        {
            LastBuiltPath = null;
            LastError = null;
            BuiltCount = 0;
        }

        /// <summary>
        /// Blocks the calling thread, polling IsBusy every 15 ms. It returns false once timeoutMs
        /// has passed with work still pending.
        /// </summary>
        public static bool WaitForIdle(int timeoutMs = 30000)
        {
            var stopwatch = Stopwatch.StartNew();
            while (IsBusy)
            {
                if (stopwatch.ElapsedMilliseconds >= timeoutMs) return false;
                Thread.Sleep(15);
            }
            return true;
        }

        /// <summary>Queues incomplete films for the world.</summary>
        public static void CatchUpWorld(string worldKey, string siteId)
        {
            // Refreshes the cached folders so that root and output match the current Unity paths.
            Prime();
            string root = TimelapseStore.Folder;
            string output = TimelapseFilm.OutputFolder;
            foreach (var meta in TimelapseStore.ReadFilms(worldKey, siteId, false, root))
            {
                if (meta.frames == null || meta.frames.Count == 0) continue;
                // A film is queued when frames were added since the last encode, when it has no
                // recorded path, or when the recorded file is gone. Films with no frames are never
                // queued.
                if (meta.encodedFrames < meta.frames.Count
                    || string.IsNullOrEmpty(meta.filmPath)
                    || !File.Exists(meta.filmPath))
                    Enqueue(worldKey, siteId, meta.filmId, root, output);
            }
        }

        static void OnFrameSaved(string framePath, TimelapseStore.FilmMeta meta, TimelapseStore.FrameRecord frame)
        {
            if (meta == null || string.IsNullOrEmpty(meta.filmId)) return;
            // cachedIsPlaying comes from the last Prime, so edit-mode saves build only when
            // AutoBuildInEditMode is true.
            if (!cachedIsPlaying && !AutoBuildInEditMode) return;
            // The frame path is expected as root/world/film/frame. For example, R/W/F/0001.jpg
            // climbs three parents to R. If a parent is null, the store's default folder is used.
            string filmDir = Path.GetDirectoryName(framePath);
            string worldDir = filmDir != null ? Path.GetDirectoryName(filmDir) : null;
            string root = worldDir != null ? Path.GetDirectoryName(worldDir) : TimelapseStore.Folder;
            Enqueue(meta.worldKey, meta.siteId, meta.filmId, root, TimelapseFilm.OutputFolder);
        }

        public static void Enqueue(string worldKey, string siteId, string filmId, string storeRoot, string outputFolder)
        {
            // For example, "R|w1|s1|f1". Because the key leaves QueuedKeys at dequeue, a save
            // arriving during an encode queues a second pass that picks up the new frame.
            string key = storeRoot + "|" + worldKey + "|" + siteId + "|" + filmId;
            lock (QueueGate)
            {
                if (!QueuedKeys.Add(key)) return;  // identical job already waiting
                Pending.Enqueue(new Job
                {
                    WorldKey = worldKey, SiteId = siteId, FilmId = filmId,
                    StoreRoot = storeRoot, OutputFolder = outputFolder
                });
                // The flag is raised before Task.Run and inside the lock, so a second Enqueue
                // cannot start another worker.
                if (!workerRunning)
                {
                    workerRunning = true;
                    Task.Run(DrainQueue);
                }
            }
        }

        static void DrainQueue()
        {
            while (true)
            {
                Job job;
                lock (QueueGate)
                {
                    // The empty check and the flag reset share the lock with Enqueue. A job added
                    // concurrently therefore either is seen here or starts a new worker.
                    if (Pending.Count == 0)
                    {
                        workerRunning = false;
                        return;
                    }
                    job = Pending.Dequeue();
                    QueuedKeys.Remove(job.StoreRoot + "|" + job.WorldKey + "|" + job.SiteId + "|" + job.FilmId);
                }

                // This runs outside the lock, but workerRunning is still true, so IsBusy has no
                // false gap.
                Interlocked.Increment(ref inFlight);
                try
                {
                    if (!BuildFilmSync(job.WorldKey, job.SiteId, job.FilmId,
                        job.StoreRoot, job.OutputFolder, out string finalPath, out string error))
                    {
                        // These statistics reflect only the most recent job. Success clears an
                        // earlier LastError.
                        LastError = error;
                        Debug.LogWarning("TimelapseFilmBuilder: could not update film " + job.FilmId + ": " + error);
                    }
                    else
                    {
                        LastError = null;
                        LastBuiltPath = finalPath;
                        BuiltCount++;
                    }
                }
                catch (Exception ex)
                {
                    LastError = ex.GetType().Name + ": " + ex.Message;
                    Debug.LogWarning("TimelapseFilmBuilder: unexpected failure on " + job.FilmId + ": " + LastError);
                }
                finally
                {
                    Interlocked.Decrement(ref inFlight);
                }
            }
        }

        /// <summary>
        /// The method returns true when the film is already current, and DrainQueue counts that as
        /// built too. Metadata is written only after the new file is in place, so a failure leaves
        /// encodedFrames behind and catch-up rebuilds the film later.
        /// </summary>
        public static bool BuildFilmSync(string worldKey, string siteId, string filmId,
            string storeRoot, string outputFolder, out string finalPath, out string error)
        {
            finalPath = null;
            error = null;
            var meta = TimelapseStore.ReadFilmById(worldKey, siteId, filmId, storeRoot);
            if (meta == null || meta.frames == null || meta.frames.Count == 0)
            {
                error = "Film metadata has no frames.";
                return false;
            }
            string filmDir = TimelapseStore.FilmFolder(worldKey, siteId, filmId, storeRoot);
            var jpegs = new List<string>(meta.frames.Count);
            foreach (var frame in meta.frames)
            {
                // Only the file name of frame.file is used. Any directory stored with it is
                // ignored in favour of the film folder.
                string path = Path.Combine(filmDir, Path.GetFileName(frame.file));
                if (!File.Exists(path))
                {
                    error = "Missing stored frame JPEG: " + path;
                    return false;
                }
                jpegs.Add(path);
            }
            // Output size comes from the first frame only, passed through EvenSize, and the
            // bitrate is derived from that size.
            var even = TimelapseFilm.EvenSize(meta.frames[0].width, meta.frames[0].height);
            int width = even.Item1;
            int height = even.Item2;
            int bitrate = TimelapseFilm.BitrateForSize(width, height);

            var platform = platformCached ? cachedPlatform : RuntimePlatform.OSXEditor;
            bool android = platform == RuntimePlatform.Android;
            bool ios = platform == RuntimePlatform.IPhonePlayer;
            string publicName = TimelapseFilm.ResolveFileName(meta, android ? null : outputFolder);
            string finalInWorld;
            string tempPath;
            // On Android the film stays in the film folder as film.mp4. Elsewhere it goes to the
            // output folder under the public name. The temp file sits in the film folder on iOS,
            // and elsewhere it is a dot-prefixed sibling, for example .Sunrise.tmp.mp4 for
            // Sunrise.mp4.
            if (android)
            {
                Directory.CreateDirectory(filmDir);
                finalInWorld = Path.Combine(filmDir, "film.mp4");
                tempPath = Path.Combine(filmDir, "film.tmp.mp4");
            }
            else
            {
                Directory.CreateDirectory(outputFolder);
                finalInWorld = Path.Combine(outputFolder, publicName);
                tempPath = ios ? Path.Combine(filmDir, "film.tmp.mp4")
                    : Path.Combine(outputFolder, "." + Path.GetFileNameWithoutExtension(publicName) + ".tmp.mp4");
            }

            // The film is current when every frame is encoded, the stored path matches
            // case-insensitively, the file exists and, on Android, a MediaStore URI is recorded.
            if (meta.encodedFrames == jpegs.Count && string.Equals(meta.filmPath, finalInWorld, StringComparison.OrdinalIgnoreCase)
                && File.Exists(finalInWorld)
                && (!android || !string.IsNullOrEmpty(meta.mediaStoreUri)))
            {
                finalPath = finalInWorld;
                return true;
            }

            // True only when exactly one frame is new, for example 9 encoded of 10, and the
            // existing file sits at the same final path. Its path is then passed to
            // EncodePlatform; otherwise null is passed.
            bool appendTail = meta.encodedFrames == jpegs.Count - 1
                && meta.encodedFrames > 0
                && !string.IsNullOrEmpty(meta.filmPath)
                && string.Equals(meta.filmPath, finalInWorld, StringComparison.OrdinalIgnoreCase)
                && File.Exists(finalInWorld);

            try
            {
                bool ok;
                if (EncoderOverrideForTests != null)
                {
                    // The fps argument is 1, so each stored frame lasts one second of video.
                    var result = EncoderOverrideForTests(tempPath, jpegs, width, height, 1, bitrate);
                    ok = result.ok;
                    error = result.error;
                }
                else
                {
                    ok = EncodePlatform(appendTail ? finalInWorld : null, jpegs, tempPath,
                        width, height, 1, bitrate,
                        meta.encodedFrames, out error);
                }
                if (!ok)
                {
                    TryDelete(tempPath);
                    return false;
                }

                string publishError = null;
                // The encoder writes only the temp file, so the visible film is replaced in one
                // step, with publishError carrying the reason on failure.
                if (!TimelapseFilm.ReplaceFileWithRetry(tempPath, finalInWorld, out publishError))
                {
                    TryDelete(tempPath);
                    error = "Could not replace film file " + finalInWorld + ": " + publishError;
                    return false;
                }

                string uri = meta.mediaStoreUri;
                if (android && EncoderOverrideForTests == null)
                {
                    if (!PublishAndroidMediaStore(finalInWorld, publicName, uri, out uri, out string mediaStoreError))
                    {
                        error = mediaStoreError;
                        return false;
                    }
                }
                // Records jpegs.Count as encoded, which makes the next CatchUpWorld treat this
                // film as complete.
                TimelapseStore.UpdateFilmOutput(worldKey, siteId, filmId, publicName, finalInWorld, uri, jpegs.Count, storeRoot);
                finalPath = finalInWorld;
                return true;
            }
            finally
            {
                // Runs on every exit, including exceptions. After a successful replace the temp
                // file is usually gone, and TryDelete then does nothing.
                TryDelete(tempPath);
            }
        }

        /// <summary>
        /// Ignores null or empty paths and swallows every delete failure, so cleanup never replaces
        /// the real error.
        /// </summary>
        static void TryDelete(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }

        static bool EncodePlatform(string existingMp4, IReadOnlyList<string> jpegPaths, string tempMp4,
            int width, int height, int fps, int bitrate, int expectedExistingFrames, out string error)
        {
            // Encodes the full JPEG list into tempMp4 through TimelapseWindowsEncoder.EncodeJpegs.
            return TimelapseWindowsEncoder.EncodeJpegs(tempMp4, jpegPaths, width, height, fps, bitrate, out error);
        }

        #region Android

        static bool PublishAndroidMediaStore(string localMp4, string displayName, string existingUri, out string newUri, out string error)
        {
            newUri = existingUri;
            error = null;
            return true;
        }
        #endregion
    }
}
