/*
 * Stores and restores a client's copy of a shared world as one ASCII file per key, named by a hash
 * of server, world, site and player. Save writes a header of versions, key and stamp, plus the
 * leaves, through a temp file and then lets Evict trim the folder. Open reads a file back, deletes
 * it if its header does not fit the key or it cannot be parsed, and marks it as used. LoadInto
 * feeds what Open found into an empty WorldSyncStore and discards any file the store refuses or
 * whose load throws. ForgetServer and ForgetSite scan every header to delete matches, and every
 * deletion goes through Delete, which logs rather than throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net
{
    // One world cache per server, world, site and player, so a player who moves between sites does not lose
    // the ground of the others. A cached world enters the store exactly as a snapshot would: WorldSyncStore.TakeLeaves
    // checks the leaves against the root the header records, so a damaged or edited file is refused and deleted.
    // At most MaxFiles are kept, the least recently used evicted first.
    //
    // The file is ASCII, a header followed by the hex leaves in its "cells" section:
    //   {"format":"torlavex-world-cache","version":1,"key":{...},"protocolVersion":1,"syncVersion":1,
    //    "rulesetVersion":"...","siteDataSha256":"...",
    //    "generation":0,"revision":0,"root":"","stepAt":0,"simulatedAt":0,"savedAt":0,"globals":{...}}
    public static class WorldCache
    {
        /// <summary>
        /// Read on every access to Folder and never cached, so setting or clearing it redirects all
        /// later saves, opens and evictions at once.
        /// </summary>
        public static string FolderOverride;
        /// <summary>
        /// Written into every header and checked first by Key.Mismatch, together with Version, so a
        /// file of another format or version is refused before its key is looked at.
        /// </summary>
        public const string Format = "torlavex-world-cache";
        public const int Version = 1;
        /// <summary>
        /// Evict keeps this many .wld files, counted over the whole folder rather than per server
        /// or player.
        /// </summary>
        public const int MaxFiles = 4;
        /// <summary>
        /// Used both to build file names and to glob the folder, so the scans in ForgetServer,
        /// ForgetSite and Evict see only files that end in it.
        /// </summary>
        public const string Extension = ".wld";

        // Where the cache lives: the override, else the -worldCacheFolder launch argument, else world-cache in
        // the app's data folder.
        private static string folder;
        /// <summary>
        /// The launch argument or default is resolved once and kept in folder; the override is
        /// checked first each time and is never stored there.
        /// </summary>
        public static string Folder => FolderOverride ?? folder ?? (folder = LaunchArguments.Value("-worldCacheFolder")
            ?? Path.Combine(DevicePrefs.AppDataFolder, "world-cache"));

        // What a cache file is a cache of: the server, the world, the site whose grid this is, and the player.
        // These four name the file; the versions and the site data are checked against its header.
        public sealed class Key
        {
            public string Server;
            // Recorded in the header only; ForgetServer and ForgetSite match on it as well as on Server.
            public string Address;
            public string World;
            public string Site;
            public string UserId;
            /// <summary>
            /// The versions are not part of FileName, so a change of version reuses the same file
            /// name and Mismatch then refuses and deletes the old file.
            /// </summary>
            public int ProtocolVersion = 1;
            public int SyncVersion = 1;
            public string RulesetVersion;
            public string SiteDataSha256;

            public Key() { }

            /// <summary>A key in the order a save names it: the server (which is also its address), the
            /// user, the site, the world namespace, and the versions of the site data and ruleset.</summary>
            public Key(string server, string userId, string site, string world, string siteDataSha256, string rulesetVersion)
            {
                Server = server; Address = server; UserId = userId; Site = site; World = world;
                SiteDataSha256 = siteDataSha256; RulesetVersion = rulesetVersion;
            }

            public string FileName
            {
                get
                {
                    // Null parts hash as empty strings, so a null and an empty Site name the same
                    // file; the newline separators keep the split between the fields from changing
                    // the digest.
                    using var sha = SHA256.Create();
                    byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(
                        string.Join("\n", Server ?? "", World ?? "", Site ?? "", UserId ?? "")));
                    // The first 16 of the 32 digest bytes, each as two lowercase hex digits, give
                    // a 32-character name plus ".wld".
                    return string.Concat(digest.Take(16).Select(b => b.ToString("x2"))) + Extension;
                }
            }

            /// <summary>
            /// Address falls back to Server, so ForgetServer can match an address even when none
            /// was set.
            /// </summary>
            public JObject ToJson() => new JObject
            {
                ["server"] = Server ?? "",
                ["address"] = Address ?? Server ?? "",
                ["world"] = World ?? "",
                ["site"] = Site ?? "",
                ["userId"] = UserId ?? "",
            };

            /// <summary>
            /// Returns the first reason the header is not usable for this key, or null when it is;
            /// Open deletes the file on any non-null answer.
            /// </summary>
            public string Mismatch(JObject header)
            {
                // A missing format or version reads as null and so mismatches as well.
                if ((string)header["format"] != Format || (int?)header["version"] != Version)
                    return $"it is not a {Format} version {Version} file";
                if (header["key"] is not JObject stored || (string)stored["server"] != (Server ?? "")
                    || (string)stored["world"] != (World ?? "") || (string)stored["site"] != (Site ?? "")
                    || (string)stored["userId"] != (UserId ?? ""))
                    return "it belongs to another server, world, site or player";
                if ((int?)header["protocolVersion"] != ProtocolVersion)
                    return $"it is of protocol {(int?)header["protocolVersion"]}, not {ProtocolVersion}";
                if ((int?)header["syncVersion"] != SyncVersion)
                    return $"it is of sync version {(int?)header["syncVersion"]}, not {SyncVersion}";
                // A null RulesetVersion on the key only accepts an empty one in the header, which
                // is what Save writes for null.
                if ((string)header["rulesetVersion"] != (RulesetVersion ?? ""))
                    return $"it is of ruleset {(string)header["rulesetVersion"]}, not {RulesetVersion}";
                // The site data is only checked when this key knows it.
                if (!string.IsNullOrEmpty(SiteDataSha256) && (string)header["siteDataSha256"] != SiteDataSha256)
                    return "it is of other site data";
                return null;
            }
        }

        /// <summary>
        /// The sync position written into the header; Open reads it back and LoadInto turns it into
        /// a WorldSyncStore.SavedState.
        /// </summary>
        public sealed class Stamp
        {
            public long Revision;
            public long Generation;
            public string Root;
            /// <summary>
            /// Nullable: Save writes null when unset, and Open reads null back.
            /// </summary>
            public long? StepAt, SimulatedAt;
            public long SavedAt;
        }

        // What a successful Open found: the stamp the header recorded, the globals, and the hex leaves as text
        // for the entry to decode the way a frame's are.
        public sealed class Opened
        {
            public Stamp Stamp;
            public JObject Globals;
            /// <summary>
            /// The leaves as the file yields them, handed on without copying.
            /// </summary>
            public IEnumerable<(string Key, FlatJson Text)> Hexes;
            /// <summary>
            /// Where the file was read from, so Discard can delete exactly this file.
            /// </summary>
            public string Path;

            // The globals first, then the hexes.
            public IEnumerable<(string Key, FlatJson Text)> Leaves()
            {
                // One buffer is reused for every global, so each yielded text is overwritten by
                // the next and must be used before the sequence advances.
                var global = new FlatJson();
                foreach (var prop in Globals.Properties())
                {
                    // Leaves is an iterator, so this exception is thrown while the consumer
                    // enumerates it, inside TakeLeaves when LoadInto is the caller.
                    if (!FlatJson.From(prop.Value, global, true))
                        throw new FormatException($"World cache: the global leaf {prop.Name} is not JSON.");
                    yield return (prop.Name, global);
                }
                foreach (var (key, text) in Hexes)
                    yield return (key, text);
            }
        }

        /// <summary>
        /// LoadInto maps Missing and Mismatch straight across and every other status to Unreadable.
        /// </summary>
        public enum OpenStatus { Ok, Missing, Mismatch, Unreadable }

        public enum LoadStatus
        {
            Loaded, Missing, Mismatch, Unreadable, RootMismatch, Exception,
            // The names the bootstrap reports them by.
            Skipped = Mismatch, Damaged = RootMismatch, Failed = Exception,
        }

        // A load's ways out: loaded, nothing worth saying (a missing file), a stale or foreign cache; and the
        // faults: an unreadable file, leaves that do not give the root, or an exception while loading.
        public readonly struct LoadOutcome
        {
            public readonly LoadStatus Status;
            public readonly Opened Opened;
            public readonly string Why;
            public readonly Exception Error;
            /// <summary>
            /// Missing and Mismatch are ordinary ways out with nothing to report, so they are not
            /// faults.
            /// </summary>
            public bool IsFault => Status is LoadStatus.Unreadable or LoadStatus.RootMismatch or LoadStatus.Exception;
            public LoadOutcome(LoadStatus status, Opened opened, string why, Exception error = null)
            {
                Status = status;
                Opened = opened;
                Why = why;
                Error = error;
            }
        }

        /// <summary>
        /// Turns token leaves into FlatJson text; each call of the factory starts a fresh pass over
        /// hexes(), but every pass shares the one buffer made here.
        /// </summary>
        public static long Save(Key key, Stamp stamp, JObject globals,
            Func<IEnumerable<KeyValuePair<string, JToken>>> hexes)
        {
            var flat = new FlatJson();
            return Save(key, stamp, globals, () => Flatten(hexes, flat));
        }

        private static IEnumerable<(string Key, FlatJson Text)> Flatten(
            Func<IEnumerable<KeyValuePair<string, JToken>>> hexes, FlatJson flat)
        {
            foreach (var hex in hexes())
            {
                // Thrown lazily while Save's encoder enumerates, before the temp file is written,
                // so no cache file is touched.
                if (!FlatJson.From(hex.Value, flat, true))
                    throw new FormatException($"World cache: the hex leaf {hex.Key} is not JSON.");
                yield return (hex.Key, flat);
            }
        }

        // Returns the length of the text written.
        public static long Save(Key key, Stamp stamp, JObject globals,
            Func<IEnumerable<(string Key, FlatJson Text)>> hexes)
        {
            // Made on every save because Forget or the user may have removed the folder since the
            // last one.
            Directory.CreateDirectory(Folder);
            ExcludeFromBackups();
            // The whole file is built in memory as one string before anything is written to disk.
            string boot = WorldFileText.EncodeWithFlatMap(new JObject
            {
                ["format"] = Format,
                ["version"] = Version,
                ["key"] = key.ToJson(),
                ["protocolVersion"] = key.ProtocolVersion,
                ["syncVersion"] = key.SyncVersion,
                ["rulesetVersion"] = key.RulesetVersion ?? "",
                ["siteDataSha256"] = key.SiteDataSha256 ?? "",
                ["generation"] = stamp.Generation,
                ["revision"] = stamp.Revision,
                ["root"] = stamp.Root ?? "",
                ["stepAt"] = stamp.StepAt,
                ["simulatedAt"] = stamp.SimulatedAt,
                ["savedAt"] = stamp.SavedAt,
                ["globals"] = globals ?? new JObject(),
            }, "cells", hexes);
            string path = Path.Combine(Folder, key.FileName);
            // Through a file of its own: a save interrupted mid-write must not leave a file under the same
            // name that the next load reads whole.
            string temp = path + ".tmp";
            // Written as ASCII, which Open also assumes when it reads the file back.
            File.WriteAllText(temp, boot, Encoding.ASCII);
            try
            {
                // Replace swaps the file in one step with no backup copy kept; Move covers the
                // first save under this name.
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else
                    File.Move(temp, path);
            } catch (PlatformNotSupportedException)
            {
                // No File.Replace here: remove the old one first.
                File.Delete(path);
                // Between the delete and the move there is no file under this name, and an Open in
                // that gap reports Missing.
                File.Move(temp, path);
            }
            // Runs after the move, so the file just written carries the newest write time and is
            // normally among those kept.
            Evict();
            // In characters, which for ASCII text equals the bytes written.
            return boot.Length;
        }

        /// <summary>
        /// For callers that only need the reason, not the status.
        /// </summary>
        public static Opened Open(Key key, out string why) => Open(key, out _, out why);

        // Every structural problem with the file is reported as Unreadable and the file deleted.
        public static Opened Open(Key key, out OpenStatus status, out string why)
        {
            // Found by name alone; the header decides whether the file really is this key's.
            string path = Path.Combine(Folder, key.FileName);
            why = null;
            if (!File.Exists(path))
            {
                status = OpenStatus.Missing;
                why = "there is no cache file";
                return null;
            }
            try
            {
                // Anything in the read or parse that throws one of the exceptions listed below
                // lands in the Unreadable catch, and the file is deleted.
                var (header, leaves) = WorldFileText.OpenWithFlatMap(File.ReadAllText(path, Encoding.ASCII), "cells");
                if (key.Mismatch(header) is { } mismatch)
                {
                    // A stale cache is dead: keeping it makes the next open discover the same thing.
                    status = OpenStatus.Mismatch;
                    why = mismatch;
                    Delete(path);
                    return null;
                }
                var opened = new Opened
                {
                    Globals = header["globals"] as JObject ?? new JObject(),
                    Hexes = leaves,
                    Stamp = new Stamp
                    {
                        Revision = (long)header["revision"],
                        Generation = (long)header["generation"],
                        Root = (string)header["root"],
                        StepAt = (long?)header["stepAt"],
                        SimulatedAt = (long?)header["simulatedAt"],
                        SavedAt = (long?)header["savedAt"] ?? 0,
                    },
                    Path = path,
                };
                // Touched so that eviction drops the least recently used file.
                try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                status = OpenStatus.Ok;
                return opened;
            }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
            {
                status = OpenStatus.Missing;
                why = "there is no cache file";
                return null;
            }
            catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException
                or InvalidCastException or ArgumentException or NullReferenceException or OverflowException)
            {
                status = OpenStatus.Unreadable;
                why = $"the file cannot be read ({e.Message})";
                Delete(path);
                return null;
            }
        }

        public static LoadOutcome LoadInto(Key key, WorldSyncStore store)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (store == null) throw new ArgumentNullException(nameof(store));
            // Loaded before any frame is read, so the store must be as fresh as a new empty one.
            if (store.Revision is not null) throw new InvalidOperationException("WorldCache.LoadInto requires an empty store.");
            Opened opened = null;
            try
            {
                // Assigned before anything else can throw, so the catch below knows whether there
                // is a file path to discard.
                opened = Open(key, out var openStatus, out var openWhy);
                if (opened is not { } file)
                    return openStatus switch
                    {
                        OpenStatus.Missing => new(LoadStatus.Missing, null, openWhy),
                        OpenStatus.Mismatch => new(LoadStatus.Mismatch, null, openWhy),
                        _ => new(LoadStatus.Unreadable, null, openWhy),
                    };
                var s = file.Stamp;
                // The leaves are decoded lazily as TakeLeaves enumerates them, so a leaf that
                // fails to decode throws here and reaches the catch, not the one in Open.
                if (!store.TakeLeaves(new WorldSyncStore.SavedState(s.Revision, s.Generation, s.Root, s.StepAt,
                    s.SimulatedAt), file.Leaves(), null))
                {
                    // Discarded here, so the next load does not find the same file again.
                    Discard(file);
                    return new(LoadStatus.RootMismatch, null, "its leaves do not give its root (a damaged or edited file)");
                }
                return new(LoadStatus.Loaded, file, null);
            }
            catch (Exception e)
            {
                try
                {
                    // When Open itself threw, there is no Opened, so the file is found again by
                    // key; both paths delete it.
                    if (opened != null) Discard(opened); else Forget(key);
                }
                catch (Exception forget) { Debug.LogWarning($"World cache: cleanup after load failure also failed: {forget.Message}"); }
                return new(LoadStatus.Exception, null, $"loading it failed ({e.GetType().Name}: {e.Message})", e);
            }
        }

        /// <summary>
        /// Deletes by name only, without reading the header, and does nothing if the file is
        /// absent.
        /// </summary>
        public static void Forget(Key key) => Delete(Path.Combine(Folder, key.FileName));

        public static void Discard(Opened opened)
        {
            // Does nothing for a null Opened or one without a Path.
            if (opened?.Path is { } path) Delete(path);
        }

        // Every cache of this server, matched by its name or its address, as given or normalized.
        public static void ForgetServer(string server)
        {
            // With no folder there is nothing to forget.
            if (!Directory.Exists(Folder)) return;
            foreach (string path in Directory.GetFiles(Folder, "*" + Extension))
            {
                try
                {
                    var (header, _) = WorldFileText.OpenWithFlatMap(File.ReadAllText(path, Encoding.ASCII), "cells");
                    JToken key = header["key"];
                    // A file is skipped only when neither its server nor its address equals the
                    // raw name, and either Normalize gives null or neither field equals the
                    // normalized form.
                    if ((string)key?["server"] != server
                        && (string)key?["address"] != server
                        && (ServerSetting.Normalize(server) is not { } normalized
                            || (string)key?["address"] != normalized && (string)key?["server"] != normalized))
                        continue;
                    // Deleted whatever world, site or player it belongs to.
                    Delete(path);
                } catch (Exception e) when (e is FormatException or IOException)
                {
                    // A cache that will not open has nothing behind it worth logging: dropped silently.
                    Delete(path);
                }
            }
        }

        // Every cache of this server's world and site; returns how many files were deleted.
        public static int ForgetSite(string server, string world, string site)
        {
            if (!Directory.Exists(Folder)) return 0;
            int n = 0;
            // Normalized once, outside the loop; a null result limits matching to the raw name.
            string normalized = ServerSetting.Normalize(server);
            foreach (string path in Directory.GetFiles(Folder, "*" + Extension))
            {
                try
                {
                    var (header, _) = WorldFileText.OpenWithFlatMap(File.ReadAllText(path, Encoding.ASCII), "cells");
                    JToken key = header["key"];
                    bool byAddress = (string)key?["server"] == server || (string)key?["address"] == server
                        || normalized != null && ((string)key?["address"] == normalized
                            || (string)key?["server"] == normalized);
                    // Both the world and the site must also match, compared exactly and without
                    // normalization.
                    if (!byAddress || (string)key?["world"] != world || (string)key?["site"] != site) continue;
                    Delete(path); n++;
                } catch (Exception e) when (e is FormatException or IOException)
                {
                    // A file that will not parse is deleted and counted even though its site is
                    // unknown.
                    Delete(path); n++;
                }
            }
            return n;
        }

        // Keeps the MaxFiles most recently used caches. A leftover temp file is a save that never finished
        // and is dropped once it is ten minutes old.
        public static void Evict()
        {
            if (!Directory.Exists(Folder)) return;
            // Newest write time first, ties broken by ordinal name so the order is fixed; with six
            // files, the two oldest are deleted.
            foreach (var path in Directory.GetFiles(Folder, "*" + Extension)
                .Select(path => new FileInfo(path))
                .OrderByDescending(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal)
                .ToList()
                .Skip(MaxFiles))
                Delete(path.FullName);
            // Matches only the temp names Save leaves behind, so a save in progress, being younger
            // than ten minutes, survives.
            foreach (string path in Directory.GetFiles(Folder, "*" + Extension + ".tmp"))
                if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddMinutes(-10)) Delete(path);
        }

        /// <summary>
        /// A file already gone is not an error, and failures are logged instead of thrown, so
        /// callers' loops and cleanup carry on.
        /// </summary>
        private static void Delete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Debug.LogWarning($"World cache: could not delete {path}: {e.Message}");
            }
        }

        private static bool excluded;
        private static void ExcludeFromBackups()
        {
            if (excluded || FolderOverride != null)
                return;
            excluded = true;
        }
    }
}
