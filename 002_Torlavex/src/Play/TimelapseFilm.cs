/*
 * Supports turning timelapse photos into a video file. It picks the output folder, bitrate tier
 * and an encodable frame size, builds the film's file name, moves the finished temporary file into
 * place with retries, and checks that the result looks like an MP4. OutputFolder resolves once per
 * session through ResolveOutputFolderFor, whose inputs are passed in so the platform choice can
 * run without querying the OS. DefaultFileName and ResolveFileName build names from
 * TimelapseStore.FilmMeta using PrettySiteName and ParseGeneration, and ReplaceFileWithRetry wraps
 * AtomicReplaceOnce.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>Helpers for the timelapse-to-video encode: output folder, bitrate, frame size, file naming and safe file replacement.</summary>
    public static class TimelapseFilm
    {
        /// <summary>
        /// At one frame per second, each frame lasts one second of video.
        /// </summary>
        public const int FramesPerSecond = 1;

        /// <summary>Launch flag: override the output directory.</summary>
        public const string FolderFlag = "-timelapseFilmFolder";

        /// <summary>Subfolder inside the user's movies/videos folder that holds the films.</summary>
        public const string SubfolderName = "Torlavexation";

        /// <summary>Bitrate tier for a frame whose long edge is under 2000px.</summary>
        public const int Bitrate1080p = 5000000;

        /// <summary>Bitrate tier for a frame whose long edge is 2000px or more.</summary>
        public const int Bitrate1440p = 10000000;

        /// <summary>Session-only override of the output folder.</summary>
        public static string FolderOverride;

        /// <summary>
        /// Set on the first read of OutputFolder and never cleared, so later changes to launch
        /// arguments or preferences go unseen for the rest of the session. FolderOverride bypasses
        /// the cached value without replacing it.
        /// </summary>
        static string cachedOutputFolder;

        /// <summary>Where a film is written: the session override if set, else the folder resolved
        /// once and cached for the session.</summary>
        public static string OutputFolder
        {
            get
            {
                return FolderOverride
                    ?? cachedOutputFolder
                    ?? (cachedOutputFolder = ResolveOutputFolder());
            }
        }

        /// <summary>Resolves and caches the output folder ahead of use.</summary>
        public static void PrimeOutputFolder()
        {
            // Reading the property forces the resolve-and-cache step to happen now rather than on
            // first use.
            _ = OutputFolder;
        }

        static string ResolveOutputFolder()
        {
            return ResolveOutputFolderFor(LaunchArguments.Value(FolderFlag), LaunchArguments.Unattended,
                DevicePrefs.UserDataFolder, Application.platform, DevicePrefs.DocumentsFolder,
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        }

        /// <summary>Resolution precedence:
        /// 1. Folder flag: its full path.
        /// 2. Unattended run with a usable userDataFolder: its `timelapse-films` subfolder.
        /// 3. The platform default.
        /// Parameterised; no platform or OS query here.</summary>
        public static string ResolveOutputFolderFor(string folderFlagValue, bool unattended,
            string userDataFolder, RuntimePlatform platform,
            string iosDocuments, string userProfile, string myVideos)
        {
            if (!string.IsNullOrWhiteSpace(folderFlagValue))
                return Path.GetFullPath(folderFlagValue);

            // Unattended runs put films beside their user data instead of in the user's video
            // folders.
            if (unattended && !string.IsNullOrWhiteSpace(userDataFolder))
                return Path.Combine(userDataFolder, "timelapse-films");

            return ResolveDefaultFolderForPlatform(platform, iosDocuments, userProfile, myVideos);
        }

        /// <summary>Platform default folder:
        /// iOS → Documents root, macOS → user Movies, Windows → user Videos,
        /// anything else → Documents; all but iOS get the subfolder.</summary>
        public static string ResolveDefaultFolderForPlatform(RuntimePlatform platform,
            string iosDocuments, string userProfile, string myVideos)
        {
            switch (platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    return iosDocuments;
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    // macOS tries <profile>/Movies first, then the special videos folder, then the
                    // documents folder passed in.
                    return Path.Combine(!string.IsNullOrEmpty(userProfile) ? Path.Combine(userProfile, "Movies") :
                        !string.IsNullOrEmpty(myVideos) ? myVideos :
                        iosDocuments, SubfolderName);
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer:
                    // Windows tries the special videos folder first, then <profile>/Videos, then
                    // the documents folder.
                    return Path.Combine(!string.IsNullOrEmpty(myVideos) ? myVideos :
                        !string.IsNullOrEmpty(userProfile) ? Path.Combine(userProfile, "Videos") :
                        iosDocuments, SubfolderName);
                default:
                    // Null documents becomes empty here, which leaves just the subfolder name as a
                    // relative path.
                    return Path.Combine(iosDocuments ?? "", SubfolderName);
            }
        }

        /// <summary>Picks the bitrate tier for an output frame size: a long edge under 2000px gets
        /// the 1080p tier, anything larger the 1440p tier.</summary>
        public static int BitrateForSize(int width, int height)
        {
            // 1920x1080 gives 5,000,000; 2560x1440 and 3840x2160 give 10,000,000.
            return Math.Max(width, height) < 2000 ? Bitrate1080p : Bitrate1440p;
        }

        /// <summary>H.264 wants non-zero, even frame dimensions.</summary>
        public static (int width, int height) EvenSize(int width, int height)
        {
            // Clearing the low bit rounds odd sizes down, so 1921 becomes 1920, and the floor of 2
            // stops a width or height of 0 or 1 from giving an empty frame.
            int w = Math.Max(2, width & ~1), h = Math.Max(2, height & ~1);
            return (w, h);
        }

        /// <summary>
        /// The default file name for a finished film: "Torlavexation &lt;site&gt; Camera &lt;n&gt;.mp4",
        /// with " (g)" added when the film id carries a generation above 1.
        /// </summary>
        public static string DefaultFileName(TimelapseStore.FilmMeta meta)
        {
            if (meta == null) throw new ArgumentNullException(nameof(meta));
            string brand = PrettySiteName(meta.siteId);
            // Site "north-ridge_02", n 3 and film id "x-f2" give "Torlavexation North Ridge 02
            // Camera 3 (2).mp4"; an n of 0 or less is shown as 1.
            long number = meta.n > 0 ? meta.n : 1;
            int generation = ParseGeneration(meta.filmId);
            string suffix = generation > 1 ? " (" + generation.ToString(CultureInfo.InvariantCulture) + ")" : "";
            return "Torlavexation " + brand + " Camera " + number.ToString(CultureInfo.InvariantCulture) + suffix + ".mp4";
        }

        /// <summary>The explicit name if the player set one, else the default name; with an output
        /// folder, the default name is made free of existing files there.</summary>
        public static string ResolveFileName(TimelapseStore.FilmMeta meta, string outputFolder,
            Func<string, bool> fileExists = null)
        {
            // A name the player chose is returned unchanged, with no collision check. With a
            // folder, PhotoRules.FreePath gets the existence check (File.Exists unless the caller
            // supplies another), and only the file-name part of its result is kept.
            if (!string.IsNullOrEmpty(meta.filmFileName)) return meta.filmFileName;
            string baseName = DefaultFileName(meta);
            if (string.IsNullOrEmpty(outputFolder)) return baseName;
            Func<string, bool> exists = fileExists ?? File.Exists;
            return Path.GetFileName(PhotoRules.FreePath(outputFolder, baseName, exists));
        }

        /// <summary>
        /// Replaces <paramref name="destinationPath"/> with <paramref name="tempPath"/>, retrying
        /// with growing delays on IO and access errors. Any other exception fails at once.
        /// </summary>
        public static bool ReplaceFileWithRetry(string tempPath, string destinationPath, out string error,
            int maxAttempts = 6, int initialDelayMs = 150,
            Action<string, string> replaceAction = null, Action<int> sleepAction = null)
        {
            error = null;
            if (string.IsNullOrEmpty(tempPath) || string.IsNullOrEmpty(destinationPath))
            {
                error = "Temp or destination path is empty.";
                return false;
            }
            var attemptReplace = replaceAction ?? AtomicReplaceOnce;
            var sleep = sleepAction ?? Thread.Sleep;
            // With the defaults, the delays are 150, 300, 600 and 1200 ms and then 1500 ms at the
            // cap, which makes five sleeps across six attempts. A maxAttempts of zero or less
            // still makes one attempt.
            int delay = Math.Max(1, initialDelayMs);
            for (int attempt = 1; attempt <= Math.Max(1, maxAttempts); attempt++)
            {
                try
                {
                    string dir = Path.GetDirectoryName(destinationPath);
                    // The destination folder is created on every attempt, so a missing folder does
                    // not fail the attempt.
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    attemptReplace(tempPath, destinationPath);
                    return true;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // error keeps the message of the latest failure, and the final attempt returns
                    // without sleeping.
                    error = e.GetType().Name + ": " + e.Message;
                    if (attempt >= maxAttempts) return false;
                    sleep(delay);
                    delay = Math.Min(delay * 2, 1500);
                }
                catch (Exception e)
                {
                    // Other errors won't heal with a retry. Fail fast.
                    error = e.GetType().Name + ": " + e.Message;
                    return false;
                }
            }
            return false;
        }

        static void AtomicReplaceOnce(string tempPath, string destinationPath)
        {
            try
            {
                // File.Replace needs an existing destination, so an absent one is handled with a
                // plain move instead.
                if (File.Exists(destinationPath))
                {
                    // No backup file.
                    File.Replace(tempPath, destinationPath, null);
                }
                else
                {
                    File.Move(tempPath, destinationPath);
                }
            }
            catch (PlatformNotSupportedException)
            {
                // Where File.Replace is unsupported: delete, then move.
                if (File.Exists(destinationPath)) File.Delete(destinationPath);
                // Between the delete and this move, the destination file briefly does not exist.
                File.Move(tempPath, destinationPath);
            }
        }

        /// <summary>
        /// Cheap read-back probe for an MP4: at least 12 bytes with "ftyp" at offset 4-7.
        /// </summary>
        public static bool LooksLikeMp4(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    // In an MP4, bytes 4 to 7 hold the "ftyp" box type. A file shorter than 12
                    // bytes, a short read, or any open or read error counts as not an MP4.
                    if (stream.Length < 12) return false;
                    var head = new byte[12];
                    if (stream.Read(head, 0, 12) < 12) return false;
                    return head[4] == (byte)'f' && head[5] == (byte)'t' && head[6] == (byte)'y' && head[7] == (byte)'p';
                }
            }
            catch (Exception) { return false; }
        }

        static string PrettySiteName(string siteId)
        {
            // Splits on non-alphanumerics and capitalises each word; empty input reads as "Site".
            if (string.IsNullOrWhiteSpace(siteId)) return "Site";
            // "  my_site-2 " splits into my, site and 2 and reads "My Site 2". "---" leaves only
            // empty pieces, which are skipped, so it falls back to "Site".
            var pieces = Regex.Split(siteId.Trim(), "[^A-Za-z0-9]+");
            var words = new StringBuilder();
            foreach (var piece in pieces)
            {
                if (string.IsNullOrEmpty(piece)) continue;
                if (words.Length > 0) words.Append(' ');
                words.Append(char.ToUpperInvariant(piece[0]));
                if (piece.Length > 1) words.Append(piece.Substring(1).ToLowerInvariant());
            }
            return words.Length > 0 ? words.ToString() : "Site";
        }

        // "...-f<N>" → N; anything else → 1.
        static int ParseGeneration(string filmId)
        {
            if (string.IsNullOrEmpty(filmId)) return 1;
            int i = filmId.LastIndexOf("-f", StringComparison.Ordinal);
            int n;
            // The last "-f" in the id wins, and everything after it must parse as an integer of at
            // least 1: "cam-f3" gives 3, while "cam-f0" and "cam-final" both give 1.
            return i >= 0 && int.TryParse(filmId.Substring(i + 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1
                ? n : 1;
        }
    }
}
