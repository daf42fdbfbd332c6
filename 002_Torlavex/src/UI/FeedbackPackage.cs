/*
 * Checks a player's feedback draft and writes it as one gzipped tar archive. The archive holds a
 * JSON document, an optional log and the attached files. Write first calls AttachmentProblem to
 * check the count, presence, type and combined size of the attachments. It then builds the JSON
 * with each file's name, archive path, size and SHA-256, and streams every entry through
 * WriteEntry into a temporary file. Entry names pass through SafeName and Unique so they are ASCII
 * and distinct. The real size is compared with MaxBytes only after the archive is closed and
 * renamed, because compression makes it unknown beforehand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlavex.UI
{
    /// <summary>
    /// Packs feedback for delivery, or refuses it before anything is written.
    ///
    /// The package is a gzipped tar: feedback.json, player-log.txt and any attachments. The limits
    /// are checked before archiving, so a too-large file is not archived at all.
    ///
    ///   archive on disk 60 MB, at most 20 attachments
    ///
    /// Compressing a video buys almost nothing, so the written file may be slightly larger than its
    /// contents; the disk limit is asked about the finished package.
    /// </summary>
    public static class FeedbackPackage
    {
        /// <summary>
        /// The disk limit for a finished package; Write deletes any archive larger than this, which
        /// is 62,914,560 bytes.
        /// </summary>
        public const long MaxBytes = 60 * 1024L * 1024;
        public const int MaxAttachments = 20;
        /// <summary>
        /// Name, email and text are cut to these character counts by Clip rather than rejected.
        /// </summary>
        public const int MaxText = 20000;
        public const int MaxName = 100;
        public const int MaxEmail = 254;

        // Room kept for feedback.json, the log and the tar headers around the attachments.
        private const long Overhead = 3 * 1024L * 1024;

        /// <summary>The content type an attachment's file name takes, or null when there is none.</summary>
        public static string TypeOf(string path)
        {
            // The extension is looked up case-insensitively in Types, so "shot.PNG" gives
            // "image/png"; an extension not in Types gives null.
            return Types.TryGetValue(Path.GetExtension(path) ?? "", out string type) ? type : null;
        }

        public static bool IsVideo(string path)
        {
            // True for .mp4, .mov and .m4v, whose content types are the only ones beginning
            // "video/".
            return TypeOf(path)?.StartsWith("video/") == true;
        }

        /// <summary>
        /// Why these attachments cannot be archived, or null.
        /// </summary>
        public static string AttachmentProblem(IReadOnlyList<string> paths)
        {
            // The checks run in this order and the first failure is returned: count, then each
            // file's presence and type in list order, then the combined size.
            if (paths.Count > MaxAttachments)
            {
                return $"Attach at most {MaxAttachments} files.";
            }

            long total = 0;
            foreach (string path in paths)
            {
                if (!File.Exists(path))
                {
                    return $"“{Path.GetFileName(path)}” is no longer there. Remove it from the list.";
                }

                if (TypeOf(path) == null)
                {
                    return $"“{Path.GetFileName(path)}” is not an image or a video.";
                }

                // Sizes are read from disk here and again in Write, and WriteEntry rejects a file
                // whose length no longer matches the size Write recorded.
                total += new FileInfo(path).Length;
            }

            // Attachments may use MaxBytes less Overhead, which is 57 MB; for example, 58 MB of
            // files gives "The attachments are 58 MB, over the 57 MB limit."
            long limit = MaxBytes - Overhead;
            if (total > limit)
            {
                return $"The attachments are {Megabytes(total)}, over the {Megabytes(limit)} "
                    + "limit. Remove a video or record a shorter one.";
            }

            return null;
        }

        /// <summary>Examples: "4.1 MB", "910 KB".</summary>
        public static string Megabytes(long bytes)
        {
            // From one mebibyte up, sizes below 10 MB show one decimal and larger ones show none:
            // 4,300,000 bytes reads "4.1 MB" and 15,000,000 reads "14 MB".
            if (bytes >= 1024 * 1024)
            {
                double megabytes = bytes / 1048576.0;
                return megabytes.ToString(bytes < 10 * 1024 * 1024 ? "0.0" : "0",
                    CultureInfo.InvariantCulture) + " MB";
            }

            // Below 1 MB the kilobytes are truncated, with 1 KB as the floor: 931,840 bytes gives
            // "910 KB", and 0 or 300 bytes give "1 KB".
            return $"{Math.Max(1, bytes / 1024)} KB";
        }

        /// <summary>
        /// Write the package into <paramref name="folder"/> and return its path and identifier.
        /// Each attachment's SHA-256 is recorded in feedback.json.
        /// </summary>
        public static (string path, string packageId) Write(
            FeedbackDraft draft, JObject metadata, string log, string folder, DateTime now,
            string prefix = "Feedback")
        {
            // Attachments are checked before anything touches the disk, so a refused draft leaves
            // no file or folder behind.
            string problem = AttachmentProblem(draft.Attachments);
            if (problem != null)
            {
                throw new InvalidOperationException(problem);
            }

            if (draft.Empty)
            {
                throw new InvalidOperationException(
                    "Write something or attach a picture before you submit.");
            }

            // Thirty-two lowercase hex digits with no hyphens, returned to the caller and also
            // written into feedback.json.
            string packageId = Guid.NewGuid().ToString("N");

            // Attachments keep their names where they can.
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            JArray attachments = new JArray();
            // Each attachment is opened later through its delegate, so only one attachment file is
            // open at a time while the archive is written.
            var contents = new List<(string entry, Func<Stream> open, long size)>();
            foreach (string file in draft.Attachments)
            {
                // Names are compared case-insensitively, so "Shot.png" followed by "shot.png" are
                // stored as "Shot.png" and "shot (2).png".
                string entry = "attachments/" + Unique(SafeName(Path.GetFileName(file)), used);
                // This one size goes into both the JSON and the tar header; WriteEntry throws if
                // the bytes read later differ from it.
                long size = new FileInfo(file).Length;
                // The player's own file name is kept here, even when the archive entry had to be
                // renamed.
                attachments.Add(new JObject
                {
                    ["name"] = Path.GetFileName(file),
                    ["path"] = entry,
                    ["size"] = size,
                    ["sha256"] = Sha256(file),
                    ["type"] = TypeOf(file),
                });
                contents.Add((entry, () => File.OpenRead(file), size));
            }

            // Format and version label the document layout, and metadata falls back to an empty
            // object when the caller passes null.
            JObject document = new JObject
            {
                ["format"] = "torlavex-feedback",
                ["version"] = 1,
                ["packageId"] = packageId,
                ["createdAt"] = now.ToUniversalTime().ToString(
                    "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["name"] = Clip(draft.Name, MaxName),
                ["email"] = Clip(draft.Email, MaxEmail),
                ["text"] = Clip(draft.Text, MaxText),
                ["metadata"] = metadata ?? new JObject(),
                ["attachments"] = attachments,
            };

            // The document is encoded once so its exact byte count is known for the tar header.
            byte[] document_bytes = Encoding.UTF8.GetBytes(document.ToString(Formatting.Indented));
            // A null or empty log produces no bytes, and then no player-log.txt entry is written
            // below.
            byte[] log_bytes = Encoding.UTF8.GetBytes(log ?? "");

            Directory.CreateDirectory(folder);
            // The name uses the local time to the second; if that file exists, " (2)", " (3)" and
            // so on are tried until a free name is found.
            string path = Path.Combine(folder, $"{prefix} " +
                now.ToString("yyyy-MM-dd 'at' HH.mm.ss", CultureInfo.InvariantCulture) + ".tar.gz");
            for (int alternative = 2; File.Exists(path); alternative++)
            {
                path = Path.Combine(folder, $"{prefix} " + now.ToString(
                    "yyyy-MM-dd 'at' HH.mm.ss", CultureInfo.InvariantCulture) +
                    $" ({alternative}).tar.gz");
            }

            // The archive is built under a temporary name and renamed only once it is whole.
            string temporary = path + ".part";
            // The using block ends before File.Move, so the gzip trailer is flushed and the file
            // closed before it is renamed.
            try
            {
            using (FileStream file = File.Create(temporary))
            using (GZipStream gzip = new GZipStream(file, CompressionLevel.Fastest))
            {
                // feedback.json is always the first entry, followed by the log and then the
                // attachments in draft order.
                WriteEntry(gzip, "feedback.json", new MemoryStream(document_bytes),
                    document_bytes.Length, now);
                if (log_bytes.Length > 0)
                {
                    WriteEntry(gzip, "player-log.txt", new MemoryStream(log_bytes),
                        log_bytes.Length, now);
                }

                foreach ((string entry, Func<Stream> open, long size) in contents)
                {
                    using Stream data = open();
                    WriteEntry(gzip, entry, data, size, now);
                }

                gzip.Write(new byte[1024], 0, 1024); // two zero blocks: end of a tar
            }
            }
            catch
            {
                File.Delete(temporary);
                throw;
            }

            File.Move(temporary, path);

            // The compressed size is known only now, so an oversized package is deleted before the
            // error is thrown and never stays in the folder.
            if (new FileInfo(path).Length > MaxBytes)
            {
                File.Delete(path);
                throw new InvalidOperationException(
                    $"The package is over {Megabytes(MaxBytes)}. Remove a video or record a shorter one.");
            }

            return (path, packageId);
        }

        /// <summary>
        /// A name safe inside the archive: characters other than letters, digits, spaces and
        /// ._()- become underscores, the stem is cut to 70 characters and the extension is
        /// lower-cased.
        /// </summary>
        public static string SafeName(string name)
        {
            // Example: "My clip!.MOV" becomes "My clip_.mov", and a stem made only of spaces trims
            // to nothing and becomes "attachment".
            string extension = Path.GetExtension(name) ?? "";
            string stem = Path.GetFileNameWithoutExtension(name) ?? "";
            string kept = new Regex(@"[^A-Za-z0-9 ._()-]").Replace(stem, "_").Trim();
            if (kept.Length == 0)
            {
                kept = "attachment";
            }

            // A stem of at most 70 characters, plus "attachments/", a numbering suffix and a short
            // extension, fits the 100-byte ustar name field that WriteEntry enforces.
            if (kept.Length > 70)
            {
                kept = kept.Substring(0, 70);
            }

            // Only letters, digits and dots survive in the extension, so every character of the
            // result is ASCII and encodes to one byte in the tar header.
            return kept + new Regex(@"[^A-Za-z0-9.]").Replace(extension, "").ToLowerInvariant();
        }

        private static string Unique(string name, HashSet<string> used)
        {
            string result = name;
            // HashSet.Add returns false for a name already taken, so "shot.png" is retried as
            // "shot (2).png", then "shot (3).png", until one is new; the accepted name stays
            // recorded in used.
            for (int alternative = 2; !used.Add(result); alternative++)
            {
                result = $"{Path.GetFileNameWithoutExtension(name)} ({alternative})"
                    + Path.GetExtension(name);
            }

            return result;
        }

        private static string Clip(string text, int limit)
        {
            // Null becomes an empty string, and longer text is cut to its first limit UTF-16
            // characters.
            return (text ?? "").Length <= limit ? (text ?? "") : text.Substring(0, limit);
        }

        private static string Sha256(string path)
        {
            using SHA256 hash = SHA256.Create();
            using FileStream file = File.OpenRead(path);
            // Gives 64 lowercase hex characters; the whole file is read once here and again when
            // it is archived.
            return string.Concat(hash.ComputeHash(file).Select(b => b.ToString("x2")));
        }

        /// <summary>One ustar entry: a 512-byte header, the data, and padding to a whole block.</summary>
        private static void WriteEntry(Stream output, string name, Stream data, long size,
            DateTime now)
        {
            byte[] header = new byte[512];
            void Octal(int offset, int length, long value)
            {
                // Fields are zero-padded octal digits ending in NUL that fill the field exactly:
                // size 1000 in the 12-byte field is "00000001750" followed by NUL.
                string text = Convert.ToString(value, 8).PadLeft(length - 1, '0') + "\0";
                Encoding.ASCII.GetBytes(text, 0, text.Length, header, offset);
            }

            byte[] name_bytes = Encoding.ASCII.GetBytes(name);
            // The ustar name field holds 100 bytes; longer names are refused rather than split
            // into the prefix field.
            if (name_bytes.Length > 100)
            {
                throw new InvalidOperationException($"The archive name {name} is too long.");
            }

            Array.Copy(name_bytes, header, name_bytes.Length);
            // Mode 0644, with owner and group ids 0.
            Octal(100, 8, Convert.ToInt32("644", 8));
            Octal(108, 8, 0);
            Octal(116, 8, 0);
            Octal(124, 12, size);
            // The modification time is in Unix seconds, and DateTimeOffset converts a local or
            // unspecified now using the local offset.
            Octal(136, 12, new DateTimeOffset(now).ToUnixTimeSeconds());
            for (int i = 148; i < 156; i++)
            {
                header[i] = (byte)' '; // the checksum is computed over the header with spaces
            }

            // Type flag '0' marks a regular file, followed by the "ustar" magic with its NUL and
            // the version "00".
            header[156] = (byte)'0';
            Encoding.ASCII.GetBytes("ustar\0", 0, 6, header, 257);
            header[263] = (byte)'0';
            header[264] = (byte)'0';

            // The checksum is the sum of all 512 bytes, with its own field counted as spaces,
            // written as six octal digits, a NUL and a space.
            string checksum = Convert.ToString(header.Sum(b => b), 8).PadLeft(6, '0') + "\0 ";
            Encoding.ASCII.GetBytes(checksum, 0, 8, header, 148);
            output.Write(header, 0, 512);

            byte[] buffer = new byte[81920];
            long written = 0;
            // Data is copied in 80 KB chunks and counted, so the total can be checked against the
            // size already written into the header.
            for (int read; (read = data.Read(buffer, 0, buffer.Length)) > 0; written += read)
            {
                output.Write(buffer, 0, read);
            }

            // A mismatch would misalign every later header, so the whole package is abandoned
            // instead.
            if (written != size)
            {
                throw new IOException($"{name} changed while it was packed.");
            }

            // Data is padded to a 512-byte boundary: size 1000 needs 24 zero bytes, and size 1024
            // needs none.
            int padding = (int)((512 - size % 512) % 512);
            if (padding > 0)
            {
                output.Write(new byte[padding], 0, padding);
            }
        }

        /// <summary>
        /// Keys match regardless of case, and only these nine extensions can be attached.
        /// </summary>
        private static readonly Dictionary<string, string> Types =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [".png"] = "image/png",
                [".jpg"] = "image/jpeg",
                [".jpeg"] = "image/jpeg",
                [".gif"] = "image/gif",
                [".heic"] = "image/heic",
                [".webp"] = "image/webp",
                [".mp4"] = "video/mp4",
                [".mov"] = "video/quicktime",
                [".m4v"] = "video/x-m4v",
            };
    }
}
