/*
 * Builds, writes, lists and reads world snapshot files, and reads server repair reports. Write
 * puts a small header object first (Header via Stats, then WithHeader), gzips the result to a
 * .part file and renames it into place. List calls Read on every matching file, and Read tries
 * ReadHeader first, parsing the whole file only when no header leads it. Every read goes through
 * OpenText, which checks for the gzip magic bytes and caps the decompressed or plain size at
 * MaximumBytes, and every parse keeps date-like strings as strings. DatafileRepairReport turns a
 * 400 refusal's repair object into prompt lines and builds the import payload, with or without
 * repair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;

namespace Torlavex.Presentation
{
    /// <summary>
    /// The device's library of saved site files. A datafile is a named snapshot of one site,
    /// kept in the datafiles folder (named by a launch argument, or under the user data or
    /// Documents folder).
    /// </summary>
    public static class DatafileLibrary
    {
        /// <summary>Files are exchanged gzipped; .torlavex-world.json is accepted too.</summary>
        public const string Extension = ".torlavex-world.json.gz";

        /// <summary>
        /// Stem strips this uncompressed form and List accepts it, but Write always produces the
        /// gzipped Extension.
        /// </summary>
        public const string PlainExtension = ".torlavex-world.json";

        /// <summary>Top-level field written first, so one read of the head names the file and
        /// gives its stats without parsing the whole world.</summary>
        public const string HeaderField = "devSave";

        /// <summary>
        /// 64 MiB, always measured on the uncompressed JSON: bytes to be written, decompressed
        /// bytes for gzip, or file length for a plain file.
        /// </summary>
        public const long MaximumBytes = 64 * 1024 * 1024;

        /// <summary>
        /// Integer division of the limit by 1 MiB, giving "64 MiB" for use in error messages.
        /// </summary>
        private static string Limit => (MaximumBytes / (1024 * 1024)) + " MiB";

        /// <summary>Always English: machinery output (file names) is one format everywhere,
        /// and the date-separator character would otherwise follow the device locale.</summary>
        public static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// A -datafilesFolder launch argument wins outright; otherwise a Datafiles subfolder of the
        /// user data folder, or of Documents when that is null.
        /// </summary>
        public static string Folder => LaunchArguments.Value("-datafilesFolder")
            ?? System.IO.Path.Combine(DevicePrefs.UserDataFolder ?? DevicePrefs.DocumentsFolder, "Datafiles");

        /// <summary>Default name for a new save: the site's name plus the local time, to the
        /// minute.</summary>
        public static string DefaultName(string siteName, DateTimeOffset localTime) =>
            siteName + " – " + localTime.ToString("MMM d h:mm tt", English);

        /// <summary>Letters, digits, spaces, underscores and hyphens, however the name came to be.</summary>
        public static string FileNameFor(string name)
        {
            // Every disallowed character, including dots and non-ASCII letters, becomes a hyphen;
            // e.g. "Ridge/North: v2.1" becomes "Ridge-North- v2-1".
            string stem = Regex.Replace(name ?? "", @"[^A-Za-z0-9 _-]", "-");
            // Runs of hyphens collapse to one, so "a//b" ends as "a-b" rather than "a--b".
            stem = Regex.Replace(stem, @"-{2,}", "-");
            // After the first replacement only spaces remain as whitespace, so this collapses runs
            // of spaces, then trims spaces and hyphens from both ends.
            stem = Regex.Replace(stem, @"\s{2,}", " ").Trim(' ', '-', '.');
            // Caps the stem at 80 characters and trims again so the cut leaves no trailing space
            // or hyphen before the extension.
            if (stem.Length > 80) stem = stem.Substring(0, 80).TrimEnd(' ', '-');
            // A null or empty name, or one made only of trimmed characters such as "---", falls
            // back to "Datafile".
            return (stem.Length == 0 ? "Datafile" : stem) + Extension;
        }

        /// <summary>Plants, restored hexes, goats present, and fence pieces of a world.</summary>
        public static (int Plants, int Restored, int Goats, int FencePosts, int FenceLines)
            Stats(JObject world)
        {
            // Plants counts every entry across all cells; restored counts cells rather than
            // entries.
            int plants = 0, restored = 0;
            // When the view is null, plants and restored both stay zero.
            WorldCells.View cells = WorldCells.Of(world);
            if (cells != null)
            {
                foreach (var (_, token) in cells)
                {
                    var rules = SiteRules.Entries(token);
                    plants += rules.Count;
                    // The bool? cast reads a missing preExisting as null, which is not true, so a
                    // cell is restored when any entry lacks a true flag; e.g. entries [true,
                    // missing] count, [true, true] do not.
                    if (rules.Any(entry => (bool?)entry.Item2["preExisting"] != true)) restored++;
                }
            }
            // Goats, fence posts and fence segments are array lengths; a null world or a non-array
            // field gives 0.
            return (
                plants,
                restored,
                world?["goats"] is JArray goats ? goats.Count : 0,
                world?["fencePosts"] is JArray posts ? posts.Count : 0,
                world?["fenceSegments"] is JArray lines ? lines.Count : 0);
        }

        /// <summary>
        /// Added beside the Stats tuple by Header and Read; a null world or non-array cows gives 0.
        /// </summary>
        public static int CowCount(JObject world) =>
            world?["cows"] is JArray cows ? cows.Count : 0;

        /// <summary>
        /// Builds the object Write places first; its stats are the same counts Read shows, so the
        /// list can show them without parsing the world.
        /// </summary>
        public static JObject Header(JObject datafile, string name, string siteId, string siteName)
        {
            var (plants, restored, goats, posts, lines) = Stats(datafile["world"] as JObject);
            // savedAt is copied only when the datafile holds it as a string; otherwise the current
            // UTC time in round-trip "o" format is used.
            return new JObject
            {
                ["kind"] = "developer-datafile",
                ["version"] = 1,
                ["name"] = name,
                ["savedAt"] = datafile["savedAt"]?.Type == JTokenType.String
                    ? (string)datafile["savedAt"]
                    : DateTimeOffset.UtcNow.ToString("o"),
                ["siteId"] = siteId,
                ["siteName"] = siteName,
                ["stats"] = new JObject
                {
                    ["plants"] = plants,
                    ["restoredHexes"] = restored,
                    ["goats"] = goats,
                    ["cows"] = CowCount(datafile["world"] as JObject),
                    ["fencePosts"] = posts,
                    ["fenceLines"] = lines
                }
            };
        }

        /// <summary>
        /// Returns a new object whose first property is the header, followed by deep copies of the
        /// other properties in their order; ReadHeader depends on the header coming first. Any
        /// existing header is dropped, so a re-saved file never holds two, and the input is left
        /// unchanged.
        /// </summary>
        public static JObject WithHeader(JObject datafile, JObject header)
        {
            var out_ = new JObject { [HeaderField] = header };
            foreach (var field in datafile.Properties())
                if (field.Name != HeaderField) out_[field.Name] = field.Value.DeepClone();
            return out_;
        }

        /// <summary>Writes the file into the library (creating it) and returns its path.</summary>
        public static string Write(string folder, JObject datafile, string name,
                                   string siteId, string siteName)
        {
            // CreateDirectory does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(folder);
            string stem = FileNameFor(name);
            // The stem without the extension, used to build numbered names.
            string baseStem = Stem(stem);
            string path = System.IO.Path.Combine(folder, stem);
            // Never overwrites: tries "(2)", "(3)" and so on until a path is free; e.g. with
            // Ridge.torlavex-world.json.gz present, the new file becomes "Ridge
            // (2).torlavex-world.json.gz".
            for (int i = 2; System.IO.File.Exists(path); i++)
                path = System.IO.Path.Combine(folder, $"{baseStem} ({i}){Extension}");
            // UTF-8 without a byte order mark, compact formatting; the size check applies to these
            // uncompressed bytes, matching the limit the readers enforce.
            byte[] json = new UTF8Encoding(false)
                .GetBytes(WithHeader(datafile, Header(datafile, name, siteId, siteName))
                    .ToString(Formatting.None));
            // Checked before anything is written, so an oversized world leaves no file behind.
            if (json.Length > MaximumBytes)
                throw new InvalidDataException(
                    $"This world is larger than the {Limit} datafile limit, so it was not saved.");
            // The .part name matches none of List's filters, so an interrupted write never shows
            // up in the library.
            string part = path + ".part";
            using (var file = System.IO.File.Create(part))
            using (var gzip = new GZipStream(file, CompressionLevel.Optimal))
                gzip.Write(json, 0, json.Length);
            // Both using blocks have closed by now, so the gzip data is complete before the
            // rename.
            System.IO.File.Move(part, path);
            return path;
        }

        /// <summary>The library's datafiles, newest first.</summary>
        public static List<DatafileEntry> List(
            string folder, Func<IEnumerable<string>, string> projectFor = null) =>
            !System.IO.Directory.Exists(folder) ? new List<DatafileEntry>()
            : new DirectoryInfo(folder).GetFiles().Where(f =>
                f.Name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
                || f.Name.EndsWith(PlainExtension, StringComparison.OrdinalIgnoreCase)
                || (f.Name.Contains("torlavex")
                    && (f.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                        || f.Name.EndsWith(".json.gz", StringComparison.OrdinalIgnoreCase))))
                .Select(f => Read(f, projectFor))
                .OrderByDescending(e => e.SavedAt ?? DateTimeOffset.MinValue)
                .ToList();

        /// <summary>
        /// Never throws for bad content: any failure is recorded in Problem. With a header every
        /// field comes from it; otherwise the whole file is parsed, the same counts are computed,
        /// and projectFor maps the world's cell ids to a site name.
        /// </summary>
        public static DatafileEntry Read(FileInfo file,
            Func<IEnumerable<string>, string> projectFor = null)
        {
            // Name starts as the file name without its extensions and is replaced by the header's
            // name when one is present.
            var entry = new DatafileEntry { Path = file.FullName, Name = Stem(file.Name) };
            try
            {
                var header = ReadHeader(file.FullName);
                if (header != null)
                {
                    entry.HasHeader = true;
                    entry.Name = (string)header["name"] ?? entry.Name;
                    entry.SiteName = (string)header["siteName"];
                    // A missing or unparseable savedAt falls back to the file's last write time.
                    entry.SavedAt = Time((string)header["savedAt"]) ?? file.LastWriteTimeUtc;
                    var stats = header["stats"] as JObject;
                    // Missing stats, or missing fields in it, read as 0.
                    entry.Plants = (int?)stats?["plants"] ?? 0;
                    entry.RestoredHexes = (int?)stats?["restoredHexes"] ?? 0;
                    entry.Goats = (int?)stats?["goats"] ?? 0;
                    entry.Cows = (int?)stats?["cows"] ?? 0;
                    entry.FencePosts = (int?)stats?["fencePosts"] ?? 0;
                    entry.FenceLines = (int?)stats?["fenceLines"] ?? 0;
                    return entry;
                }
                // A file without a leading header is parsed in full, which reads the whole world.
                JObject parsed;
                using (TextReader text = OpenText(file.FullName)) parsed = Parse(text);
                var world = parsed["world"] as JObject;
                // Only a string savedAt is parsed; any other type uses the last write time.
                entry.SavedAt = Time(parsed["savedAt"]?.Type == JTokenType.String
                    ? (string)parsed["savedAt"] : null) ?? file.LastWriteTimeUtc;
                var (plants, restored, goats, posts, lines) = Stats(world);
                entry.Plants = plants;
                entry.RestoredHexes = restored;
                entry.Goats = goats;
                entry.Cows = CowCount(world);
                entry.FencePosts = posts;
                entry.FenceLines = lines;
                // SiteName stays null when no projectFor is given; a world with no cells passes an
                // empty id list.
                entry.SiteName = projectFor?.Invoke(WorldCells.Of(world)?.Ids
                    ?? Enumerable.Empty<string>());
            }
            catch (Exception error)
            {
                // Bad JSON, bad gzip and the size limit all arrive here as exceptions and share
                // this message.
                entry.Problem = "Cannot read this file: " + error.Message;
                // Clears any time set before the failure, so a damaged file sorts last in List.
                entry.SavedAt = null;
            }
            return entry;
        }

        /// <summary>The header of a saved file: the one JSON object at the head, read without
        /// touching the rest of the file (the world is megabytes).</summary>
        public static JObject ReadHeader(string path)
        {
            // Reading stops after the header value, so only the bytes up to it (plus reader
            // buffering) are decompressed.
            using (var text = OpenText(path))
            using (var reader = new JsonTextReader(text) { DateParseHandling = DateParseHandling.None })
            {
                // Content that does not start with an object throws, and Read turns that into a
                // Problem.
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                    throw new InvalidDataException("Not a JSON object.");
                // Null when the first property is not devSave, including an empty object; Read
                // then parses the whole file.
                if (!reader.Read() || reader.TokenType != JsonToken.PropertyName
                    || (string)reader.Value != HeaderField) return null;
                // Moves onto the value; a header that is not an object also yields null.
                return reader.Read() ? JToken.ReadFrom(reader) as JObject : null;
            }
        }

        /// <summary>
        /// Full load for importing: JSON errors become one message, and the top-level format must
        /// be "torlavex-world-datafile". Size and gzip errors from OpenText are already
        /// InvalidDataException and pass through as they are.
        /// </summary>
        public static JObject Load(string path)
        {
            JObject parsed;
            try { using (TextReader text = OpenText(path)) parsed = Parse(text); }
            catch (JsonException) { throw new InvalidDataException("Invalid JSON. Choose a world datafile."); }
            if ((string)parsed["format"] != "torlavex-world-datafile")
                throw new InvalidDataException("This is not a world datafile.");
            return parsed;
        }

        /// <summary>Strict: date-like strings stay strings, so world data is not rewritten by
        /// Newtonsoft's default DateTime parsing.</summary>
        public static JObject Parse(string text) => Parse(new StringReader(text));

        /// <summary>
        /// Every parse in this class goes through here, so none converts date strings.
        /// </summary>
        private static JObject Parse(TextReader text)
        {
            using (var reader = new JsonTextReader(text) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        /// <summary>
        /// Strips the full game extension, gzipped or plain; any other name loses a trailing .gz
        /// and then its last extension, e.g. "ridge.torlavex.json.gz" becomes "ridge.torlavex".
        /// </summary>
        private static string Stem(string fileName) =>
            fileName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring(0, fileName.Length - Extension.Length)
                : fileName.EndsWith(PlainExtension, StringComparison.OrdinalIgnoreCase)
                    ? fileName.Substring(0, fileName.Length - PlainExtension.Length)
                    : Path.GetFileNameWithoutExtension(
                        fileName.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                            ? fileName.Substring(0, fileName.Length - 3) : fileName);

        /// <summary>Opens a gzipped or plain datafile as UTF-8 text, refusing anything larger
        /// than the size limit.</summary>
        private static TextReader OpenText(string path)
        {
            // The caller owns the returned reader, whose disposal closes the file; on any failure
            // before the return, the file is disposed here.
            FileStream file = File.OpenRead(path);
            try
            {
                // Reads the two gzip magic bytes 1F 8B, then rewinds so the chosen reader starts
                // at the beginning; a file shorter than two bytes reads -1 and is treated as
                // plain.
                int first = file.ReadByte(), second = file.ReadByte();
                file.Position = 0;
                // The compressed length says nothing about the JSON size, so for gzip the limit is
                // counted on decompressed bytes as they are read.
                if (first == 0x1F && second == 0x8B)
                    return new StreamReader(new LimitedStream(new GZipStream(file, CompressionMode.Decompress),
                        MaximumBytes, Limit), new UTF8Encoding(false));
                // A plain file is checked by its length before any reading.
                if (file.Length > MaximumBytes)
                    throw new InvalidDataException("Datafile exceeds the " + Limit + " limit.");
                return new StreamReader(file, new UTF8Encoding(false));
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Read-only wrapper that counts the bytes passing through and throws once the total passes
        /// the limit; it also rewords gzip decoding errors as a damaged-file message.
        /// </summary>
        private sealed class LimitedStream : Stream
        {
            private readonly Stream inner;
            private readonly long limit;
            private readonly string limitText;
            private long total;

            public LimitedStream(Stream inner, long limit, string limitText)
            {
                this.inner = inner;
                this.limit = limit;
                this.limitText = limitText;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read;
                try { read = inner.Read(buffer, offset, count); }
                catch (Exception error) when (error is InvalidDataException || error is IOException) {
                    throw new InvalidDataException("This file is damaged: it is not valid gzip.");
                }
                total += read;
                // The check follows the read, so reading exactly the limit is allowed and the
                // throw comes on the first byte beyond it.
                if (total > limit)
                    throw new InvalidDataException("Datafile exceeds the " + limitText + " limit.");
                return read;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            /// <summary>
            /// Position reports the bytes read so far; setting it is unsupported.
            /// </summary>
            public override long Position { get => total; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            /// <summary>
            /// Disposing the wrapper disposes the inner GZipStream as well.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
        }

        /// <summary>
        /// Null, empty or unparseable text yields null; a string without an offset is taken as UTC.
        /// </summary>
        private static DateTimeOffset? Time(string value) =>
            DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset time)
                ? (DateTimeOffset?)time : null;
    }

    /// <summary>The repair report the server sends with a refusal of a lossy import, and the
    /// payload to send when the developer accepts repairing. The report holds kind identifiers,
    /// texts and counts in the server's order; this class only counts, orders and words them.</summary>
    public sealed class DatafileRepairReport
    {
        /// <summary>
        /// Lines shows at most this many kinds and adds one line for the rest.
        /// </summary>
        public const int ShownKinds = 8;

        public const string Promise =
            "Load with repairs fixes these problems in the loaded world only. The file stays "
            + "unchanged. Save the world afterwards to keep a repaired copy. The server keeps a "
            + "backup of the current world.";

        /// <summary>
        /// The server's total when it sends an integer, otherwise the sum of the kept kinds'
        /// counts.
        /// </summary>
        public int Total { get; private set; }

        /// <summary>
        /// The server's summary, or "N problems found." built from Total.
        /// </summary>
        public string Summary { get; private set; }

        public IReadOnlyList<Kind> Kinds { get; private set; }

        /// <summary>Null when the token is not a report of this version or lists no usable
        /// kind.</summary>
        public static DatafileRepairReport Parse(JToken token)
        {
            // Anything but a version 1 object with a kinds array is rejected.
            if (!(token is JObject report) || (int?)report["version"] != 1
                || !(report["kinds"] is JArray kinds)) return null;
            // Kinds without string text or a positive integer count are dropped; examples keep
            // only strings, at most three, and a missing kind id becomes an empty string.
            var list = kinds.OfType<JObject>()
                .Where(kind => kind["text"]?.Type == JTokenType.String && kind["count"]?.Type == JTokenType.Integer
                               && (int)kind["count"] > 0)
                .Select(kind => new Kind
                {
                    Id = (string)kind["kind"] ?? "",
                    Text = (string)kind["text"],
                    Count = (int)kind["count"],
                    Examples = (kind["examples"] as JArray)?.Where(e => e.Type == JTokenType.String)
                                   .Select(e => (string)e).Take(3).ToList()
                               ?? new List<string>()
                })
                .ToList();
            // A report whose kinds were all dropped counts as no report.
            if (list.Count == 0) return null;
            // e.g. kinds with counts 3 and 5 and no integer total give Total 8 and Summary "8
            // problems found.".
            int total = report["total"]?.Type == JTokenType.Integer
                ? (int)report["total"] : list.Sum(kind => kind.Count);
            return new DatafileRepairReport
            {
                Total = total,
                Summary = (string)report["summary"] ?? $"{total} problems found.",
                Kinds = list
            };
        }

        /// <summary>The report of a lossy-import refusal: only an HTTP 400 reply carries one.</summary>
        public static DatafileRepairReport FromRefusal(int status, JObject reply) =>
            status != 400 ? null : Parse(reply?["repair"]);

        /// <summary>The prompt's report: up to ShownKinds kinds in the server's own order, each
        /// with one example, and the count of kinds that did not fit.</summary>
        public IReadOnlyList<string> Lines()
        {
            // The first example's trailing dots are trimmed and one is added back, so "bad fence."
            // and "bad fence" both end as "bad fence.".
            var lines = Kinds.Take(ShownKinds).Select(kind =>
                kind.Examples.Count > 0 ? kind.Text + " For example: " + kind.Examples[0].TrimEnd('.') + "." : kind.Text)
                .ToList();
            // e.g. 11 kinds give 8 lines plus "3 more kinds of problems are in the report."; 9
            // kinds give the singular line; 8 or fewer add nothing.
            int more = Kinds.Count - ShownKinds;
            if (more > 0) lines.Add(more == 1
                ? "1 more kind of problem is in the report."
                : $"{more} more kinds of problems are in the report.");
            return lines;
        }

        /// <summary>
        /// Summary's trailing period is trimmed so it reads well inside the parentheses.
        /// </summary>
        public string LoadedStatus(string backupId) =>
            $"Datafile loaded with repairs ({Summary.TrimEnd('.')}). The file is unchanged; save "
            + $"the world to keep the repaired version. Backup: {backupId}";

        /// <summary>The whole import: the file, the revision it is judged against, and the
        /// import id.</summary>
        public static JObject ImportPayload(JObject datafile, JObject snapshot,
                                            string importId, bool repair)
        {
            var payload = new JObject { ["datafile"] = datafile };
            // A missing snapshot or revision leaves expectedRevision as a JSON null.
            payload["expectedRevision"] = snapshot?["world"]?["revision"];
            // generation falls back to 0 when the snapshot lacks it.
            payload["generation"] = snapshot?["generation"] ?? 0;
            payload["importId"] = importId;
            // expectedEditRevision is sent only when the snapshot holds an integer editRevision;
            // otherwise the field is absent.
            if (snapshot?["editRevision"] is JValue editRevision
                && editRevision.Type == JTokenType.Integer) payload["expectedEditRevision"] = editRevision;
            // repair is left out entirely rather than sent as false.
            if (repair) payload["repair"] = true;
            return payload;
        }

        /// <summary>
        /// One report entry after Parse: text and a positive count always present, Examples never
        /// null and at most three long.
        /// </summary>
        public sealed class Kind
        {
            public string Id;
            public string Text;
            public int Count;
            public IReadOnlyList<string> Examples;
        }
    }
}
