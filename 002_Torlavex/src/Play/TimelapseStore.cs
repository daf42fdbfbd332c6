/*
 * Keeps timelapse frames as numbered JPEGs in per-world, per-film folders, each film described by
 * a film.json that lists its committed frames. Every public read or write takes the one Gate lock
 * and resolves the root (override, cached launch flag or device default). It then calls the locked
 * helpers: EnsureActiveFilmLocked finds or rolls the film for a camera's (cell, n),
 * ReadFilmsLocked scans and parses film.json files, and WriteMetaLocked writes them atomically and
 * bumps the change counter. SaveFrame writes the JPEG before the meta that lists it. It then fires
 * FrameSaved outside the lock with a cloned snapshot, and UpdateFilmOutput later records the
 * rendered video without touching the frame list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// Durable on-device storage for timelapse frames. A frame is committed once its numbered JPEG is
    /// written atomically and the film's self-describing film.json lists it.
    /// Layout: &lt;root&gt;/timelapse/
    /// {siteSlug}-{hash}/c{cell}-n{n}-f{k}/{NNNNNN}.jpg + film.json (+ film.mp4 once rendered) — human-readable
    /// folders you can inspect with plain tools.
    /// Override the root with the -timelapseFolder command-line argument, or with FolderOverride when the
    /// app can resolve a public media directory before capture touches the files.
    /// </summary>
    public static class TimelapseStore
    {
        /// <summary>
        /// Stamped into every new film.json; readers drop any file whose version is greater, so
        /// raising this makes older builds ignore newer films instead of rewriting them.
        /// </summary>
        public const int FormatVersion = 1;
        public const string MetaFileName = "film.json";
        public const string FolderFlag = "-timelapseFolder";

        /// <summary>
        /// Late app-owned root replacement. The start activity uses this when Android exposes a more useful
        /// documents-visible timelapse folder after the managed host has already begun. Callers own flushing
        /// older captures before changing it, because pending work holds paths from the previous root.
        /// </summary>
        public static string FolderOverride;

        /// <summary>Committed frame: its film.json now lists it, so it survives a cold start.</summary>
        public sealed class FrameRecord
        {
            public int index;           // 1-based, strictly increasing, never reused within a film
            public string file;         // "NNNNNN.jpg"
            public int width;           // image px as taken
            public int height;
            public long bytes;          // JPEG size on disk
            public long gameDay;
            public double gameHour;     // fractional 0..24 at shutter
            public string takenAtUtc;   // "O" round-trip, DateTimeKind.Utc
            public bool isFirst;
        }

        /// <summary>
        /// film.json of one film. worldKey/siteId/cell/n/x/z/floor/on/yaw/pitch/fov/hour/poseKey make each
        /// folder self-explanatory with no server or database, and the film.* fields record the device's own
        /// MP4 output (null/0 until it is rendered). version is the format gate: readers skip folders NEWER
        /// than FormatVersion.
        /// </summary>
        public sealed class FilmMeta
        {
            /// <summary>
            /// A film.json with no version field deserializes with this default, so it is read as
            /// the current format.
            /// </summary>
            public int version = FormatVersion;
            public string filmId;       // "c" + SafeSlug(cell) + "-n" + n + "-f" + k — the folder name
            public string worldKey;
            public string siteId;
            public string cell;
            public long n;
            public long x, z;
            public long? floor, on;
            public int yaw, pitch, fov, hour;
            public string poseKey;      // with cell+n this identifies the camera's current pose
            public bool active = true;  // false once the camera left or its pose changed (film and frames stay on disk)
            public string createdAtUtc;
            public long? lastSlot;       // slot of the last saved frame batch
            /// <summary>
            /// The initializer only covers a missing field; an explicit JSON null replaces it,
            /// which is why every reader resets null to an empty list.
            /// </summary>
            public List<FrameRecord> frames = new List<FrameRecord>();
            public string filmFileName;  // "film.mp4"; null until the encode succeeds
            public string filmPath;      // absolute path of the same artifact
            public string mediaStoreUri; // set when a public MediaStore copy was made
            public int encodedFrames;    // how many committed frames the MP4 contains
        }

        /// <summary>Fired (off any lock) after a frame is committed and its meta updated.</summary>
        public static event Action<string, FilmMeta, FrameRecord> FrameSaved;

        static readonly object Gate = new object();   // one gate for every read/write in this class
        /// <summary>
        /// Filled once by the Folder getter and never cleared in this class, so later changes to
        /// the launch flag or device prefs are not picked up.
        /// </summary>
        static string cachedFolder;
        static long changeVersion;                    // bumped after every meta write (gallery repaint signal)

        /// <summary>Increments after every on-disk content change. Non-blocking poll — never waits for the writer
        /// gate.</summary>
        public static long ChangeVersion => System.Threading.Volatile.Read(ref changeVersion);

        /// <summary>The timelapse root directory (created lazily by each write). The resolved default is cached
        /// on first access; <see cref="FolderOverride"/> always wins over it.</summary>
        public static string Folder
        {
            // Not taken under Gate, so concurrent first accesses may each call ResolveFolder and
            // assign the cache. When FolderOverride is set, the cache is neither read nor filled.
            get
            {
                // Explicit override wins every time. Otherwise the cached ResolveFolder() (the -timelapseFolder
                // flag / device prefs), resolved lazily on first access.
                return FolderOverride ?? cachedFolder ?? (cachedFolder = ResolveFolder());
            }
        }

        /// <summary>
        /// Forces <see cref="Folder"/> to resolve and cache now, so a later reader sees a warm value.
        /// Idempotent and cheap; a later <see cref="FolderOverride"/> still wins.
        /// </summary>
        public static void PrimeFolder()
        {
            // Only the getter's side effect matters; if FolderOverride is already non-null, the ??
            // short-circuits and nothing is cached.
            _ = Folder;
        }

        static string ResolveFolder()
        {
            // A non-empty flag value is made absolute against the current working directory;
            // otherwise the root is a timelapse subfolder of DevicePrefs.DataFolder.
            string raw = LaunchArguments.Value(FolderFlag);
            if (!string.IsNullOrEmpty(raw)) return Path.GetFullPath(raw);
            return Path.Combine(DevicePrefs.DataFolder, "timelapse");
        }

        /// <summary>
        /// Example: siteId "North Field" gives slug "north_field", so the folder is "north_field-"
        /// plus 12 hex digits. A blank siteId becomes "site", and a blank worldKey hashes the slug
        /// instead, so different sites with no key still get different folders.
        /// </summary>
        public static string WorldFolder(string worldKey, string siteId, string rootFolder = null)
        {
            string root = rootFolder ?? Folder;
            string slug = SafeSlug(string.IsNullOrWhiteSpace(siteId) ? "site" : siteId);
            // A hash of the world key keeps the folder short and distinct no matter how long or odd the key
            // is; the readable slug stays so the tree reads.
            string hash = ShortHash(string.IsNullOrWhiteSpace(worldKey) ? slug : worldKey);
            return Path.Combine(root, $"{slug}-{hash}");
        }

        public static string FilmFolder(string worldKey, string siteId, string filmId, string rootFolder = null)
        {
            // Slugging the id again keeps a caller-supplied filmId from adding path separators or
            // any character other than lowercase letters, digits, hyphen and underscore.
            return Path.Combine(WorldFolder(worldKey, siteId, rootFolder), SafeSlug(filmId));
        }

        public static string FramePath(string worldKey, string siteId, string filmId, string file, string rootFolder = null)
        {
            // GetFileName strips any directory part, so a file value such as "sub/000001.jpg"
            // still resolves inside the film folder.
            return Path.Combine(FilmFolder(worldKey, siteId, filmId, rootFolder), Path.GetFileName(file));
        }

        /// <summary>
        /// A film belongs to the camera identity (cell, n). The pose is metadata, not identity: a camera whose
        /// pose changed rolls into a fresh ACTIVE film and the old one is marked inactive (meta only — frames
        /// and any rendered MP4 are never rewritten, and nothing here deletes).
        /// Returns the active film for (spec.Cell, spec.N), creating it if absent or opening a fresh one if its
        /// pose changed.
        /// </summary>
        public static FilmMeta EnsureActiveFilm(string worldKey, string siteId, TimelapseCamera.Spec spec, DateTime? utcNow = null, string rootFolder = null)
        {
            if (spec == null) throw new ArgumentNullException(nameof(spec));
            // The whole read-decide-write sequence runs under Gate, so concurrent callers in this
            // class see each other's new film instead of each creating one.
            lock (Gate) return EnsureActiveFilmLocked(worldKey, siteId, spec, utcNow ?? DateTime.UtcNow, rootFolder ?? Folder);
        }

        /// <summary>
        /// Ensures an active film for every live camera and marks inactive every active film whose (cell, n)
        /// is not among them.
        /// </summary>
        public static void SyncCameras(string worldKey, string siteId, IReadOnlyList<TimelapseCamera.Spec> liveCameras, DateTime? utcNow = null, string rootFolder = null)
        {
            DateTime now = utcNow ?? DateTime.UtcNow;
            string root = rootFolder ?? Folder;
            lock (Gate)
            {
                string worldDir = WorldFolder(worldKey, siteId, root);
                bool haveList = liveCameras != null && liveCameras.Count > 0;
                if (!haveList && !Directory.Exists(worldDir)) return;   // nothing to do; don't create the world folder for a no-op sync
                // Read once and shared with every EnsureActiveFilmLocked call below. Those calls
                // flip active flags on these same objects and append new films, so the final loop
                // sees the updated state and skips films just created for live cameras.
                var films = ReadFilmsLocked(worldDir);
                var live = new HashSet<string>(StringComparer.Ordinal);   // cell/n identities that still exist
                if (haveList)
                    foreach (var spec in liveCameras) { live.Add(spec.CameraKey); EnsureActiveFilmLocked(worldKey, siteId, spec, now, root, films); }   // this pose's film is (or becomes) there: identity + roll
                foreach (var old in films)
                {
                    if (!old.active) continue;                    // never reopen or rewrite an inactive film
                    // This matches an entry in live only when spec.CameraKey produces the same
                    // cell + "/" + n form.
                    string key = old.cell + "/" + old.n;
                    if (live.Contains(key)) continue;             // still standing here (any pose: pose rolls were applied above)
                    old.active = false;
                    WriteMetaLocked(Path.Combine(worldDir, old.filmId), old);
                }
            }
        }

        /// <summary>
        /// Commits one frame under the gate as the next numbered JPEG of the camera's active film and lists it
        /// in film.json. Exceptions propagate to the caller. FrameSaved fires outside the lock after a
        /// successful write.
        /// </summary>
        public static (FilmMeta meta, FrameRecord frame, string path) SaveFrame(
            string worldKey, string siteId, TimelapseCamera.Spec spec, byte[] jpeg,
            int width, int height, long gameDay, double gameHour, long? slot, bool isFirst,
            DateTime? utcNow = null, string rootFolder = null)
        {
            if (spec == null) throw new ArgumentNullException(nameof(spec));
            // Both argument checks throw before the lock is taken or anything touches the disk.
            if (jpeg == null || jpeg.Length == 0) throw new ArgumentException("JPEG bytes must be non-empty.", nameof(jpeg));
            DateTime now = utcNow ?? DateTime.UtcNow;
            string root = rootFolder ?? Folder;
            FilmMeta meta;
            FrameRecord frame;
            string path;
            lock (Gate)
            {
                // This may roll to a new film when the pose changed, so the frame always lands in
                // the film for the camera's current pose.
                meta = EnsureActiveFilmLocked(worldKey, siteId, spec, now, root);
                string filmDir = Path.Combine(WorldFolder(worldKey, siteId, root), meta.filmId);
                // Ensures the folder exists before the JPEG write, even for a film whose meta
                // already existed.
                Directory.CreateDirectory(filmDir);
                // The next index is one past the last listed frame, not Count + 1, so numbering
                // never reuses a number after a gap. Example: listed indices 1, 2, 5 give 6, and
                // the file 000006.jpg.
                int index = meta.frames.Count > 0 ? meta.frames[meta.frames.Count - 1].index + 1 : 1;
                // D6 zero-pads to six digits; past 999999 the name simply grows to seven digits.
                string file = index.ToString("D6", CultureInfo.InvariantCulture) + ".jpg";
                path = Path.Combine(filmDir, file);
                // The JPEG is written first and the meta second. A failure between them leaves an
                // unlisted JPEG, never a listed frame without a file, and the next save computes
                // the same index and replaces that file.
                WriteBytesAtomic(path, jpeg);
                frame = new FrameRecord
                {
                    index = index,
                    file = file,
                    width = width,
                    height = height,
                    bytes = jpeg.Length,
                    gameDay = gameDay,
                    gameHour = Math.Round(gameHour, 4),
                    takenAtUtc = now.ToString("O", CultureInfo.InvariantCulture),
                    isFirst = isFirst
                };
                meta.frames.Add(frame);
                // lastSlot only moves forward: with lastSlot 7, a save with slot 5 keeps 7, and a
                // null slot leaves it unchanged.
                if (slot.HasValue && (!meta.lastSlot.HasValue || slot.Value > meta.lastSlot.Value)) meta.lastSlot = slot.Value;
                WriteMetaLocked(filmDir, meta);
                meta = CloneMeta(meta);   // the listener gets a snapshot — it must not see later mutations unlocked
            }
            // Listener exceptions are logged and swallowed, so the committed frame is still
            // returned to the caller.
            try { FrameSaved?.Invoke(path, meta, frame); }
            catch (Exception e) { Debug.LogWarning("TimelapseStore: FrameSaved listener threw (" + e.GetType().Name + ": " + e.Message + ")."); }
            return (meta, frame, path);
        }

        /// <summary>
        /// Every readable film of the world, oldest first (createdAtUtc, then filmId). Unreadable film.json is
        /// skipped with a Debug.LogWarning; film.json newer than FormatVersion is skipped silently. Neither is
        /// rewritten or deleted.
        /// </summary>
        public static List<FilmMeta> ReadFilms(string worldKey, string siteId, bool activeOnly = false, string rootFolder = null)
        {
            string root = rootFolder ?? Folder;
            lock (Gate)
            {
                var all = ReadFilmsLocked(WorldFolder(worldKey, siteId, root));
                // Filtering happens after ReadFilmsLocked has sorted, so active films keep their
                // oldest-first order.
                if (activeOnly) all.RemoveAll(m => !m.active);
                return all;
            }
        }

        public static FilmMeta ReadActiveFilm(string worldKey, string siteId, string cell, long n, string rootFolder = null)
        {
            string root = rootFolder ?? Folder;
            // Because the list is sorted oldest first, the oldest film is returned if more than
            // one active film matches (cell, n). Cell comparison is exact and case-sensitive.
            lock (Gate) return ReadFilmsLocked(WorldFolder(worldKey, siteId, root)).FirstOrDefault(m => m.active && m.cell == cell && m.n == n);
        }

        /// <summary>
        /// The committed meta of one known film folder, without scanning the whole world folder.
        /// Null when the folder or its film.json is absent/unreadable/newer-format.
        /// </summary>
        public static FilmMeta ReadFilmById(string worldKey, string siteId, string filmId, string rootFolder = null)
        {
            // A null or empty id returns null without taking the lock or touching the disk.
            if (string.IsNullOrEmpty(filmId)) return null;
            string root = rootFolder ?? Folder;
            lock (Gate)
            {
                string metaPath = Path.Combine(FilmFolder(worldKey, siteId, filmId, root), MetaFileName);
                if (!File.Exists(metaPath)) return null;
                try
                {
                    var meta = JsonConvert.DeserializeObject<FilmMeta>(File.ReadAllText(metaPath, Encoding.UTF8));
                    // This applies the same acceptance rules as ReadFilmsLocked, so this method
                    // and a full scan agree on which films exist.
                    if (meta == null || meta.version > FormatVersion || string.IsNullOrEmpty(meta.filmId)) return null;
                    meta.frames ??= new List<FrameRecord>();
                    return meta;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("TimelapseStore: skipping unreadable " + metaPath + " (" + e.Message + ").");
                    return null;
                }
            }
        }

        /// <summary>
        /// Records the rendered video product without changing committed frame history. JPEGs are immutable
        /// evidence, while film.mp4 is a regenerable view of the first N committed frames.
        /// </summary>
        public static bool UpdateFilmOutput(
            string worldKey, string siteId, string filmId,
            string filmFileName, string filmPath, string mediaStoreUri, int encodedFrames,
            string rootFolder = null)
        {
            // A null or empty id returns false without taking the lock or touching the disk.
            if (string.IsNullOrEmpty(filmId)) return false;
            string root = rootFolder ?? Folder;
            lock (Gate)
            {
                string filmDir = FilmFolder(worldKey, siteId, filmId, root);
                string metaPath = Path.Combine(filmDir, MetaFileName);
                if (!File.Exists(metaPath)) return false;
                try
                {
                    var meta = JsonConvert.DeserializeObject<FilmMeta>(File.ReadAllText(metaPath, Encoding.UTF8));
                    if (meta == null || meta.version > FormatVersion) return false;
                    meta.frames ??= new List<FrameRecord>();
                    // Null or empty strings keep the stored value, so a later call can add a
                    // MediaStore uri without resending the path; encodedFrames is always
                    // overwritten, even with 0.
                    if (!string.IsNullOrEmpty(filmFileName)) meta.filmFileName = filmFileName;
                    if (!string.IsNullOrEmpty(filmPath)) meta.filmPath = filmPath;
                    if (!string.IsNullOrEmpty(mediaStoreUri)) meta.mediaStoreUri = mediaStoreUri;
                    meta.encodedFrames = encodedFrames;
                    WriteMetaLocked(filmDir, meta);
                    return true;
                }
                catch (Exception e)
                {
                    // IO and JSON failures are logged and reported as false, never thrown.
                    Debug.LogWarning("TimelapseStore: could not update film output metadata in " + metaPath + " (" + e.Message + ").");
                    return false;
                }
            }
        }

        // --- locked internals ---

        static FilmMeta EnsureActiveFilmLocked(string worldKey, string siteId, TimelapseCamera.Spec spec, DateTime now, string root, List<FilmMeta> cachedList = null)
        {
            // SyncCameras passes its already-read list, which is filtered here and whose FilmMeta
            // objects are changed in place; other callers get a fresh scan of the world folder.
            string worldDir = WorldFolder(worldKey, siteId, root);
            var films = (cachedList ?? ReadFilmsLocked(worldDir)).Where(m => m.cell == spec.Cell && m.n == spec.N).ToList();   // identity = (cell, n) only
            // On the sorted list this picks the oldest film marked active if several are.
            FilmMeta active = films.FirstOrDefault(m => m.active);
            if (active != null && string.Equals(active.poseKey, spec.PoseKey, StringComparison.Ordinal))
            {
                // Same pose: an hour that differs is updated in place without rolling the film.
                if (active.hour != spec.Hour)
                {
                    active.hour = spec.Hour;
                    WriteMetaLocked(Path.Combine(worldDir, active.filmId), active);
                }
                return active;
            }
            // Either no film yet, or the camera's pose changed: the old film (meta only) is marked inactive;
            // nothing here deletes. The new film gets the id {cell}-n{n}-f{k}, with k one above the highest
            // suffix among the camera's films (or higher while that folder already exists), so every film folder is unique.
            foreach (var old in films)
            {
                // Every active film of this identity is deactivated, not only the first, so after
                // a roll exactly one is active.
                if (old.active)
                {
                    old.active = false;
                    WriteMetaLocked(Path.Combine(worldDir, old.filmId), old);
                }
            }
            // Example: cell "A1", n 3 gives prefix "ca1-n3-f"; existing ca1-n3-f1 and ca1-n3-f2
            // make the new id ca1-n3-f3. Ids whose tail does not parse as an integer are ignored.
            string prefix = "c" + SafeSlug(spec.Cell) + "-n" + spec.N + "-f";
            int maxSuffix = 0;
            foreach (var old in films)
                if (old.filmId != null && old.filmId.StartsWith(prefix, StringComparison.Ordinal) &&
                    int.TryParse(old.filmId.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int k) && k > maxSuffix)
                    maxSuffix = k;
            int next = maxSuffix + 1;
            while (Directory.Exists(Path.Combine(worldDir, prefix + next))) next++;
            string filmId = prefix + next;
            string filmDir = Path.Combine(worldDir, filmId);
            Directory.CreateDirectory(filmDir);
            var meta = new FilmMeta
            {
                version = FormatVersion,
                filmId = filmId,
                worldKey = worldKey,
                siteId = siteId,
                cell = spec.Cell,
                n = spec.N,
                x = spec.X,
                z = spec.Z,
                floor = spec.Floor,
                on = spec.On,
                yaw = spec.Yaw,
                pitch = spec.Pitch,
                fov = spec.Fov,
                hour = spec.Hour,
                poseKey = spec.PoseKey,
                active = true,
                createdAtUtc = now.ToString("O", CultureInfo.InvariantCulture),
                lastSlot = null,
                frames = new List<FrameRecord>()
            };
            WriteMetaLocked(filmDir, meta);
            // Appending keeps SyncCameras' shared list current, so a later spec for the same
            // camera in the same sync finds this film instead of creating another.
            cachedList?.Add(meta);
            return meta;
        }

        /// <summary>Scans worldDir's film folders. Caller holds Gate. Never writes.</summary>
        static List<FilmMeta> ReadFilmsLocked(string worldDir)
        {
            var results = new List<FilmMeta>();
            // A missing world folder yields an empty list, and nothing is created.
            if (!Directory.Exists(worldDir)) return results;
            foreach (string dir in Directory.GetDirectories(worldDir))
            {
                string metaPath = Path.Combine(dir, MetaFileName);
                // Subfolders without a film.json are skipped silently, unlike unreadable ones,
                // which are logged.
                if (!File.Exists(metaPath)) continue;
                try
                {
                    var meta = JsonConvert.DeserializeObject<FilmMeta>(File.ReadAllText(metaPath, Encoding.UTF8));
                    if (meta == null || meta.version > FormatVersion || string.IsNullOrEmpty(meta.filmId)) continue;   // newer format = reserved, never rewritten
                    meta.frames ??= new List<FrameRecord>();   // JSON null must not survive the gate — consumers read meta.frames unconditionally
                    results.Add(meta);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("TimelapseStore: skipping unreadable " + metaPath + " (" + e.Message + ").");
                }
            }
            // createdAtUtc is written in the "O" round-trip format, so timestamps with the same
            // offset sort by time as plain ordinal strings; filmId breaks ties.
            results.Sort((a, b) =>
            {
                int c = string.CompareOrdinal(a.createdAtUtc, b.createdAtUtc);
                return c != 0 ? c : string.CompareOrdinal(a.filmId, b.filmId);
            });
            return results;
        }

        /// <summary>Caller holds Gate. Creates filmDir if needed, then writes film.json atomically.</summary>
        static void WriteMetaLocked(string filmDir, FilmMeta meta)
        {
            Directory.CreateDirectory(filmDir);
            // Indented output keeps the file readable by hand in the inspectable folders.
            string json = JsonConvert.SerializeObject(meta, Formatting.Indented);
            WriteBytesAtomic(Path.Combine(filmDir, MetaFileName), Encoding.UTF8.GetBytes(json));
            System.Threading.Interlocked.Increment(ref changeVersion);   // gallery/editor pollers see the change next frame
        }

        /// <summary>
        /// Stage-and-replace: the destination never exists half-written. File.Replace for an existing
        /// destination, File.Move otherwise, falling back to delete + move when Replace is unsupported on the
        /// platform.
        /// </summary>
        static void WriteBytesAtomic(string path, byte[] data)
        {
            // There is one fixed .tmp name beside the target; callers hold Gate, so two writes in
            // this class never use it at the same time.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            try
            {
                // Replace is called with no backup file, so the previous content is discarded once
                // the staged file takes its place.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (PlatformNotSupportedException)
            {
                // The target is removed first because File.Move throws when the destination
                // exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
        }

        static FilmMeta CloneMeta(FilmMeta meta)
        {
            // A JSON round trip yields a deep copy, with a new frames list and new FrameRecord
            // objects, so later changes under the lock do not reach the listener's copy.
            string json = JsonConvert.SerializeObject(meta);
            return JsonConvert.DeserializeObject<FilmMeta>(json);
        }

        /// <summary>
        /// Examples: "Tree Cell#7" becomes "tree_cell_7", null or empty becomes "x", and any
        /// non-ASCII letter becomes "_". Results longer than 48 characters are cut to 48.
        /// </summary>
        static string SafeSlug(string value)
        {
            if (string.IsNullOrEmpty(value)) return "x";
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-')
                    sb.Append(char.ToLowerInvariant(ch));
                else
                    sb.Append('_');
            }
            string slug = sb.ToString();
            return slug.Length <= 48 ? slug : slug.Substring(0, 48);
        }

        /// <summary>
        /// Takes the first 6 bytes of the SHA-256 of the UTF-8 text as 12 lowercase hex digits, so
        /// the same key always maps to the same folder name.
        /// </summary>
        static string ShortHash(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
                var sb = new StringBuilder(12);
                for (int i = 0; i < 6; i++) sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();   // 12 hex chars
            }
        }
    }
}
