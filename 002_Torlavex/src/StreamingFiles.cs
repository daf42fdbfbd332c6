/*
 * Locates the streaming files and unpacks the game's bundled data out of APK archives into a
 * folder, once. AppFiles lists the base APK followed by the other APKs beside it. CopyOnce
 * extracts the assets/Torlavex/ entries of each APK, in that order, through Extract into a
 * .partial folder. It then writes the marker, swaps that folder into place and removes every other
 * folder under the same parent. Once the target holds the marker, later calls return at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex
{
    /// Where the player's streaming files are, and the code that unpacks them once out of the
    /// app's packages into a folder of their own.
    ///
    /// The root is the StreamingAssets folder.
    public static class StreamingFiles
    {
        public const string GameFolder = "Torlavex";
        /// <summary>
        /// Entry names inside an APK start with this prefix. It is also the part Extract strips, so
        /// files land under target/Torlavex/.
        /// </summary>
        public const string ApkFolder = "assets/";
        /// <summary>
        /// Written last into the unpacked folder, so its presence means the unpack completed.
        /// </summary>
        public const string CompleteMarker = ".complete";

        /// <summary>
        /// Cached by Root on first read and never reset.
        /// </summary>
        static string root;

        /// Where the player's files are, found on first use.
        public static string Root => root ?? (root = Resolve());

        /// Runs before the first scene loads. A failure here is logged.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Prepare()
        {
            try
            {
                // Reading Root here resolves and caches the path before any scene needs it; an
                // exception is logged rather than stopping start up.
                _ = Root;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError(e.Message);
            }
        }

        static string Resolve()
        {
            return Application.streamingAssetsPath;
        }

        /// The given APK first, then every other APK in its folder in ordinal order.
        public static string[] AppFiles(string baseApk)
        {
            var apks = new List<string> { baseApk };
            try
            {
                // Listing the folder can fail; the catch below then returns the base APK alone.
                var found = Directory.GetFiles(Path.GetDirectoryName(baseApk), "*.apk");
                // An ordinal sort gives the same order on every device and culture. That order
                // decides which APK's file wins when two APKs hold the same name, because later
                // extraction overwrites.
                Array.Sort(found, StringComparer.Ordinal);
                foreach (var candidate in found)
                {
                    // Full paths are compared so the base APK is not listed twice, even when it
                    // was given as a relative path.
                    if (!string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(baseApk), StringComparison.Ordinal))
                    {
                        apks.Add(candidate);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                UnityEngine.Debug.LogWarning($"StreamingFiles: cannot list the APKs beside {baseApk}: {e.Message}");
            }
            return apks.ToArray();
        }

        public static void CopyOnce(string apk, string target) =>
            CopyOnce(new[] { apk }, target);

        /// Nothing is done when the target carries its marker. Out to {target}.partial first and
        /// moved over at the end, so {target} is never half-unpacked.
        public static void CopyOnce(IReadOnlyList<string> apks, string target)
        {
            // A previous complete unpack leaves the marker, and only its presence is checked.
            if (File.Exists(Path.Combine(target, CompleteMarker)))
            {
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            string parent = Path.GetDirectoryName(target);
            string unpacking = target + ".partial";
            int count;
            long bytes;
            try
            {
                // A .partial folder left by an interrupted run is cleared first, so no stale files
                // mix with the new ones.
                if (Directory.Exists(unpacking))
                {
                    Directory.Delete(unpacking, recursive: true);
                }
                count = 0;
                bytes = 0;
                foreach (var apk in apks)
                {
                    // Every APK adds to the same folder, and a file already written from an
                    // earlier APK is overwritten by the later one.
                    var (n, b) = Extract(apk, prefix: ApkFolder + GameFolder + "/", strip: ApkFolder, unpacking);
                    count += n;
                    bytes += b;
                }
                // Finding no entries at all counts as a failure, so an empty folder never gets the
                // marker.
                if (count == 0)
                {
                    throw new IOException($"the app has no {ApkFolder}{GameFolder}/ files in {string.Join(", ", apks)}");
                }
                // The marker goes inside .partial before the move. The target therefore never
                // shows the marker without every file beside it.
                File.WriteAllText(Path.Combine(unpacking, CompleteMarker), $"{count} files, {bytes} bytes\n");
                if (Directory.Exists(target))
                {
                    // Directory.Move needs a destination that does not exist, so any earlier
                    // target is removed first.
                    Directory.Delete(target, recursive: true);
                }
                Directory.Move(unpacking, target);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
            {
                // Every I/O, permission or archive error is rewrapped as one IOException with a
                // message for the player, and the original is kept as the inner exception. This
                // includes the .. name check in Extract.
                throw new IOException(
                    $"Torlavexation cannot unpack its map data (about 300 MB) to {target}: {e.Message} Free some space on this device, then start the game again.", e);
            }
            // Every other folder beside the target goes: each is an older copy.
            foreach (var folder in Directory.GetDirectories(parent))
            {
                // Only the target itself is kept. A folder that cannot be deleted is logged, and
                // the remaining folders are still tried.
                if (!string.Equals(folder, target, StringComparison.Ordinal))
                {
                    try
                    {
                        Directory.Delete(folder, recursive: true);
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogWarning($"StreamingFiles: cannot delete the old copy {folder}: {e.Message}");
                    }
                }
            }
            string what = apks.Count == 1 ? "the APK" : $"{apks.Count} APKs";
            // Integer division gives whole mebibytes, so 314572800 bytes logs as 300 MB.
            UnityEngine.Debug.Log($"StreamingFiles: copied {count} files ({bytes / (1024 * 1024)} MB) from {what} to {target} in {stopwatch.Elapsed.TotalSeconds:F1} s.");
        }

        /// Every file entry under the prefix goes to the target with strip taken off its name.
        /// Returns the number of files and their bytes.
        public static (int, long) Extract(string zip, string prefix, string strip, string target)
        {
            int count = 0;
            long bytes = 0;
            // One 1 MiB buffer is reused for every entry of this archive.
            var buffer = new byte[1 << 20];
            using (var stream = File.OpenRead(zip))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries ending in / are directory records. Only file entries under the
                    // prefix are copied.
                    if (!entry.FullName.StartsWith(prefix, StringComparison.Ordinal) || entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Only strip is removed, not the whole prefix. With strip assets/, the entry
                    // assets/Torlavex/maps/a.bin becomes Torlavex/maps/a.bin.
                    string relative = entry.FullName.Substring(strip.Length);
                    // Any name containing .. is refused, so no entry is written above target. The
                    // exception aborts the whole unpack in CopyOnce.
                    if (relative.Contains(".."))
                    {
                        throw new InvalidDataException($"unexpected file name {entry.FullName}");
                    }
                    string output = Path.Combine(target, relative);
                    // Folders are created for each file because directory entries were skipped.
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    using (var from = entry.Open())
                    using (var to = File.Create(output))
                    {
                        int read;
                        while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            to.Write(buffer, 0, read);
                        }
                    }
                    count++;
                    // entry.Length is the uncompressed size, so the total counts the bytes
                    // written, not the bytes read from the APK.
                    bytes += entry.Length;
                }
                return (count, bytes);
            }
        }
    }
}
