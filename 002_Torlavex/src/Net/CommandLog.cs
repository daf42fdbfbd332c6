/*
 * Stores the commands the host has not yet accepted, one file per world key, so offline play
 * survives a restart. Save writes the whole log through a temporary file and replaced in one step,
 * or deletes it when no commands remain. Open reads it back, checks its header against the key,
 * deletes a log meant for another key, format or protocol, and moves a corrupt one aside as .bad.
 * Entry carries the stream id, revisions, play time, the ordered commands and the per-command
 * offsets between those calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Net
{
    /// <summary>Commands not yet accepted by the host, persisted per world key.</summary>
    public static class CommandLog
    {
        public const string Format = "torlavex-command-log";
        public const int Version = 1;
        /// <summary>The extension that replaces the world file's own in the command log's file name.</summary>
        public const string Extension = ".commands";
        public const int MaxCommands = 5000;
        public const string FullMessage = "You have made many changes offline. Connect to keep playing.";
        /// <summary>
        /// Caches the folder resolved from the flag or app data on first use. FolderOverride is
        /// checked on every access and never cached.
        /// </summary>
        static string folder;
        /// <summary>FolderOverride, else the -commandLogFolder launch flag, else a folder under the app data folder.</summary>
        public static string Folder => FolderOverride ?? (folder ??= LaunchArguments.Value("-commandLogFolder") ?? Path.Combine(DevicePrefs.AppDataFolder, "command-log"));
        public static string FolderOverride;

        /// <summary>
        /// Path.ChangeExtension swaps the key file's extension, so a file name "w1.world" gives
        /// "w1.commands" inside Folder.
        /// </summary>
        static string PathOf(WorldCache.Key key) => Path.Combine(Folder, Path.ChangeExtension(key.FileName, Extension));

        public static string Encode(WorldCache.Key key, CommandLog.Entry entry)
        {
            var file = new JObject
            {
                ["format"] = Format,
                ["version"] = Version,
                ["key"] = key.ToJson(),
                ["protocolVersion"] = key.ProtocolVersion,
                ["rulesetVersion"] = key.RulesetVersion ?? "",
                ["clientId"] = entry.ClientId,
                ["generation"] = entry.Generation,
                ["baseRevision"] = entry.BaseRevision,
                ["savedAt"] = entry.SavedAt,
                ["commands"] = new JArray(entry.Commands)
            };
            // Absent fields read back as zero.
            if (entry.Offsets.Count > 0 || entry.PlayedMs > 0)
            {
                // BaseStepAt is nullable and is written as JSON null when unset.
                file["baseStepAt"] = entry.BaseStepAt;
                file["baseEditRevision"] = entry.BaseEditRevision;
                file["playedMs"] = entry.PlayedMs;
                var offsets = new JObject();
                // Only commands in the list are visited, so an offset whose command is gone is
                // dropped here.
                foreach (var command in entry.Commands) // Command order only: a stale id left in the map must not outlive its command.
                {
                    var id = (string)command["id"];
                    // Commands without an id or without a recorded offset get no offset entry.
                    if (id != null && entry.Offsets.TryGetValue(id, out long offset)) offsets[id] = offset;
                }
                file["offsets"] = offsets;
            }
            return WorldFileText.Encode(file);
        }

        public static void Save(WorldCache.Key key, CommandLog.Entry entry)
        {
            var path = PathOf(key);
            // An empty log is removed rather than written, so Open later reports Missing.
            if (entry.Commands.Count == 0) { Delete(path); return; }
            Directory.CreateDirectory(Folder);
            var temporary = path + ".tmp";
            // Writing to a side file first means a failed write leaves the previous log intact.
            File.WriteAllText(temporary, Encode(key, entry), Encoding.ASCII);
            // File.Replace needs an existing destination, so the first save moves the file into
            // place instead.
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }

        public enum OpenOutcome { Ok, Missing, Mismatch, Unreadable }

        public static CommandLog.Entry Open(WorldCache.Key key, out string why)
            => Open(key, out var _, out why);

        public static CommandLog.Entry Open(WorldCache.Key key, out OpenOutcome outcome, out string why)
            => Open(key, out outcome, out why, out _);

        /// <summary>Reads the command log; a file for another key or version is deleted, an unreadable one is moved aside.</summary>
        public static CommandLog.Entry Open(WorldCache.Key key, out OpenOutcome outcome, out string why, out string preservedPath)
        {
            var path = PathOf(key);
            why = null;
            preservedPath = null;
            // A missing file is not an error: the outcome is Missing, and why is set.
            if (!File.Exists(path)) { outcome = OpenOutcome.Missing; why = "there is no command log"; return null; }
            JObject file;
            CommandLog.Entry entry;
            try
            {
                file = (JObject)WorldFileText.Decode(File.ReadAllText(path, Encoding.ASCII));
                why = Mismatch(key, file);
                // A log for another key, format or protocol is deleted, not preserved.
                if (why != null) { outcome = OpenOutcome.Mismatch; Delete(path); return null; }
                // This is thrown inside the try so the catch below preserves the file as
                // unreadable.
                if (file["commands"] is not JArray commands) throw new FormatException("the command list is missing");
                // Generation has no default, so a missing or non-numeric value fails its cast and
                // lands in the catch. Negative play time is clamped to zero.
                entry = new CommandLog.Entry { ClientId = (string)file["clientId"], Generation = (long)file["generation"], BaseRevision = (long?)file["baseRevision"], SavedAt = (long?)file["savedAt"] ?? 0, BaseStepAt = (long?)file["baseStepAt"], BaseEditRevision = (long?)file["baseEditRevision"] ?? 0, PlayedMs = Math.Max(0, (long?)file["playedMs"] ?? 0) };
                foreach (var command in commands) entry.Commands.Add(command is JObject o ? o : throw new FormatException("a command entry is not an object"));
                // Offsets that are not integers are skipped, and negative ones are clamped to
                // zero.
                if (file["offsets"] is JObject offsets) foreach (var (id, offset) in offsets) if (offset is JValue { Type: JTokenType.Integer } value) entry.Offsets[id] = Math.Max(0, (long)value);
                outcome = OpenOutcome.Ok;
                return entry;
            }
            catch (Exception e) when (e is FormatException or IOException or InvalidCastException or ArgumentException
                or NullReferenceException or UnauthorizedAccessException or OverflowException)
            {
                // Only the listed parse, IO and conversion failures get here, and any other
                // exception propagates to the caller.
                outcome = OpenOutcome.Unreadable;
                preservedPath = PreserveUnreadable(path);
                why = "the command log cannot be read (" + e.Message + ")";
                return null;
            }
        }

        static string Mismatch(WorldCache.Key key, JObject header)
        {
            // Format and version are checked first, because the later fields only mean something
            // in a version 1 file.
            if ((string)header["format"] != Format || (int?)header["version"] != Version) return $"it is not a {Format} version {Version} file";
            // Null key parts compare as empty strings, matching how an absent field is read.
            if (header["key"] is not JObject other || (string)other["server"] != (key.Server ?? "") || (string)other["world"] != (key.World ?? "") || (string)other["site"] != (key.Site ?? "") || (string)other["userId"] != (key.UserId ?? "")) return "it belongs to another server, world, site or player";
            if ((int?)header["protocolVersion"] != key.ProtocolVersion) return $"its commands are of protocol {(int?)header["protocolVersion"]}";
            // The stored stream id must match the same pattern ClientStreamIds enforces.
            if (!ClientStreamIds.IsClientId((string)header["clientId"])) return "it has no valid stream id";
            return null;
        }

        public static void Forget(WorldCache.Key key) { Delete(PathOf(key)); }

        /// <summary>Moves an unreadable command log to path+".bad" (or the first free numbered ".bad-N") instead of losing it.</summary>
        static string PreserveUnreadable(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var bad = path + ".bad";
                var destination = bad;
                // Tries .bad, then .bad-1 to .bad-99 in turn, moving the file to the first name
                // that is free.
                for (int suffix = 1; suffix <= 100; suffix++)
                {
                    if (!File.Exists(destination))
                    {
                        try { File.Move(path, destination); return destination; }
                        catch (IOException) when (File.Exists(destination)) { /* another open/preserve won the race; try the next suffix */ }
                    }
                    destination = bad + "-" + suffix;
                }
                // When all hundred names are taken, the file overwrites .bad.
                File.Replace(path, bad, null); return bad;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // On failure the file stays where it is and null is returned, so the caller gets
                // no preserved path.
                UnityEngine.Debug.LogWarning("Command log: could not preserve " + path + " as .bad: " + e.Message);
                return null;
            }
        }

        static void Delete(string path)
        {
            // Delete failures are logged and swallowed, so Save and Open never throw from here.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                UnityEngine.Debug.LogWarning("Command log: could not delete " + path + ": " + e.Message);
            }
        }

        public sealed class Entry
        {
            public string ClientId;
            public long Generation;
            /// <summary>
            /// Null when the log has no base revision, and it is saved as JSON null.
            /// </summary>
            public long? BaseRevision;
            public long SavedAt;
            public long? BaseStepAt;
            /// <summary>0 on an entry saved without the field.</summary>
            public long BaseEditRevision;
            public long PlayedMs;
            /// <summary>
            /// Kept in the order the commands are sent and saved in, and this order also decides
            /// which offsets are written.
            /// </summary>
            public List<JObject> Commands = new();
            /// <summary>The offset recorded for each command, by command id.</summary>
            public Dictionary<string, long> Offsets = new(StringComparer.Ordinal);
        }
    }
}
