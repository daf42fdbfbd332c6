/*
 * Chooses, once per process, between two stores for per-device settings. With -userData, settings
 * live in a dictionary loaded lazily from prefs.json in that folder and written back by Save or on
 * quit. Without it, calls go straight to PlayerPrefs. Every getter, setter, HasKey and DeleteKey
 * checks Isolated first and routes accordingly. The isolated store protects an unreadable file: it
 * is moved to a .bad name, and if that fails Save refuses to overwrite it. The class also caches
 * data folders for other threads and moves iOS game data from Documents to Application Support.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlavex
{
    /// <summary> A small key-value store for settings on this device. With `-userData` on the command line
    /// the settings live in a `prefs.json` in that folder, so separate instances stay isolated from each
    /// other; without it, this is Unity's `PlayerPrefs`. </summary>
    public static class DevicePrefs
    {
        /// <summary>
        /// Keys for FailureNotice; a successful Save clears the write notice.
        /// </summary>
        public const string ReadNoticeKey = "device-prefs-read";
        public const string WriteNoticeKey = "device-prefs-write";
        private const string Flag = "-userData";
        /// <summary>
        /// Bounds the .bad suffixes: 101 names are tried, .bad and then .bad-1 to .bad-100.
        /// </summary>
        private const int MaxBadBackups = 100;
        private const string ReadFailureText = "Your saved settings could not be read. Check your settings, or send a report if a world is missing.";
        private const string WriteFailureText = "Your settings could not be saved. Check your disk space and permissions, then try again.";
        private const string WriteRefusedText = "New settings were not saved so your earlier settings stay safe. Check permissions or send a report.";

        /// <summary>
        /// Set once by UserDataFolder or UseFolderForTests; null means the store is not isolated.
        /// </summary>
        private static string folder;
        private static bool resolved;
        /// <summary>
        /// Null until the first isolated access; Save also treats null as nothing loaded.
        /// </summary>
        private static Dictionary<string, JToken> values;
        /// <summary>
        /// Set by Set and by a DeleteKey that removed something; cleared only after a successful
        /// write.
        /// </summary>
        private static bool dirty;
        /// <summary>
        /// Set when an unreadable file could not be moved aside; only UseFolderForTests clears it.
        /// </summary>
        private static bool refuseOverwrite;
        private static bool folderCreationFailed;
        /// <summary>
        /// When set, PreserveUnreadable calls this instead of File.Move.
        /// </summary>
        internal static Action<string, string> MoveFileForTest;

        /// <summary> A test hook must not outlive its run in the editor. </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetTestHooksOnLoad()
        {
            // Clears the hook at each subsystem registration in the editor, so a value left by one
            // run is not used by the next.
            if (Application.isEditor) MoveFileForTest = null;
        }

        /// <summary> This device's user-files folder, or null when it has none to be different from the
        /// shared one. Resolved once and then fixed. </summary>
        public static string UserDataFolder
        {
            get
            {
                // After the first call the answer never changes.
                if (resolved) return folder;
                resolved = true;
                string found = LaunchArguments.Value(Flag);
                // A missing or blank argument means not isolated, so PlayerPrefs is used.
                if (string.IsNullOrWhiteSpace(found)) { folder = null; return null; }
                // A relative path resolves against the working directory at the time of first
                // access.
                folder = Path.GetFullPath(found);
                // On failure the folder is still returned, so the game stays isolated and never
                // falls back to the shared PlayerPrefs.
                try { Directory.CreateDirectory(folder); }
                catch (Exception e)
                {
                    // The settings then start empty instead of being read from a folder that is not there.
                    folderCreationFailed = true;
                    FailureNotice.ReportPlayerAffecting(WriteNoticeKey, WriteFailureText,
                        folder + ": " + e.GetType().Name + ": " + e.Message + "; could not create -userData folder");
                }
                Debug.Log("Device preferences: " + PrefsPath + " and user files in " + folder + " (-userData), not the shared PlayerPrefs.");
                return folder;
            }
        }

        /// <summary> Test-only: point at a folder, or null to go back to resolving from the arguments. </summary>
        public static void UseFolderForTests(string path)
        {
            // Save is subscribed only once values exists, so it is unsubscribed exactly when a
            // subscription was made.
            if (values != null) Application.quitting -= Save;
            values = null;
            dirty = false;
            refuseOverwrite = false;
            folderCreationFailed = false;
            MoveFileForTest = null;
            // UserDataFolder then returns this folder without reading the launch arguments.
            resolved = true;
            folder = path == null ? null : Path.GetFullPath(path);
            if (folder != null) Directory.CreateDirectory(folder);
        }

        /// <summary> Unity's paths are read here, on the main thread, so other threads can use the cached values. </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void PrimeFoldersOnMainThread()
        {
            // The discards only fill the caches.
            _ = DocumentsFolder;
            _ = AppDataFolder;
        }

        private static readonly object AppDataGate = new object();
        private static string appDataFolder;
        private static string documentsFolder;

        /// <summary> Game data that stays on this machine. Unlike `UserDataFolder`, it has no command-line override. </summary>
        public static string AppDataFolder
        {
            get
            {
                // Read into a local so the check and the return see one value; the lock is taken
                // only while the cache is empty.
                var found = appDataFolder;
                if (found != null) return found;
                lock (AppDataGate) return appDataFolder ?? (appDataFolder = ResolveAppDataFolder());
            }
        }

        /// <summary> `persistentDataPath`: on iOS, the Documents folder the Files app surfaces. </summary>
        public static string DocumentsFolder
        {
            get
            {
                var found = documentsFolder;
                if (found != null) return found;
                lock (AppDataGate) return documentsFolder ?? (documentsFolder = Application.persistentDataPath);
            }
        }

        /// <summary> Everything a build writes about itself: the `-userData` folder when one was given, so
        /// instances can stay separate, and otherwise `AppDataFolder`. </summary>
        public static string DataFolder => UserDataFolder ?? AppDataFolder;

        /// <summary>
        /// Resolves to the same path as DocumentsFolder.
        /// </summary>
        private static string ResolveAppDataFolder() => Application.persistentDataPath;

        /// <summary> Where iOS keeps files the user never sees: `Library/Application Support` in the app's container. </summary>
        public static string ResolveIosAppSupportFolder(string persistentDataPath, string home)
        {
            // Trims trailing separators before taking the parent. Example: "/var/app/Documents/"
            // gives "/var/app", and the result is "/var/app/Library/Application Support".
            string containerLibrary = !string.IsNullOrEmpty(persistentDataPath)
                ? Path.GetDirectoryName(persistentDataPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                : null;
            // Used when persistentDataPath is empty or has no parent.
            if (string.IsNullOrEmpty(containerLibrary)) containerLibrary = home;
            // With neither, persistentDataPath comes back unchanged.
            return string.IsNullOrEmpty(containerLibrary)
                ? persistentDataPath
                : Path.Combine(containerLibrary, "Library", "Application Support");
        }

        /// <summary> Moves the game's own folders, files and message logs from Documents to Application Support,
        /// never over anything already there. Returns how many items moved. </summary>
        public static int MigrateDocumentsToAppSupport(string documentsDir, string appSupportDir)
        {
            if (string.IsNullOrEmpty(documentsDir) || string.IsNullOrEmpty(appSupportDir)) return 0;
            // Both paths are normalised; the comparison is case-sensitive.
            if (string.Equals(Path.GetFullPath(documentsDir), Path.GetFullPath(appSupportDir), StringComparison.Ordinal)) return 0;
            if (!Directory.Exists(documentsDir)) return 0;
            Directory.CreateDirectory(appSupportDir);
            int moved = 0;
            foreach (string name in InternalDirs)
            {
                string source = Path.Combine(documentsDir, name);
                string target = Path.Combine(appSupportDir, name);
                // Skips when the source is missing or the target exists, so nothing in Application
                // Support is ever overwritten and Documents keeps its copy.
                if (!Directory.Exists(source) || Directory.Exists(target)) continue;
                // A failed item is logged and the rest still move; the count includes only
                // successful moves.
                try { Directory.Move(source, target); moved++; }
                catch (Exception e) { Debug.LogWarning("Device preferences: could not move folder " + name + " to Application Support (" + e.Message + ")."); }
            }
            foreach (string name in InternalFiles)
            {
                string source = Path.Combine(documentsDir, name);
                string target = Path.Combine(appSupportDir, name);
                if (!File.Exists(source) || File.Exists(target)) continue;
                try { File.Move(source, target); moved++; }
                catch (Exception e) { Debug.LogWarning("Device preferences: could not move file " + name + " to Application Support (" + e.Message + ")."); }
            }
            try
            {
                // Matches top-level files in Documents only. A failure to list them is logged, and
                // the items already moved still count.
                foreach (string log in Directory.GetFiles(documentsDir, "messages-v1-*.json"))
                {
                    string name = Path.GetFileName(log);
                    string target = Path.Combine(appSupportDir, name);
                    if (File.Exists(target)) continue;
                    try { File.Move(log, target); moved++; }
                    catch (Exception e) { Debug.LogWarning("Device preferences: could not move " + name + " to Application Support (" + e.Message + ")."); }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Device preferences: could not scan message logs in " + documentsDir + " (" + e.Message + ").");
            }
            if (moved > 0) Debug.Log("Device preferences: moved " + moved + " game-data item(s) from Documents to Application Support.");
            return moved;
        }

        /// <summary>
        /// Valid only once folder is set; it is used only on isolated paths.
        /// </summary>
        private static string PrefsPath => Path.Combine(folder, "prefs.json");

        /// <summary>
        /// The first use triggers argument resolution.
        /// </summary>
        private static bool Isolated => UserDataFolder != null;

        /// <summary> The isolated settings, read on first use. An unreadable file is moved aside rather than
        /// overwritten; if that fails, Save refuses to write over it. </summary>
        private static Dictionary<string, JToken> Values
        {
            get
            {
                if (values != null) return values;
                // Assigned before reading, so after any failure the store stays empty and later
                // calls do not retry the read.
                values = new Dictionary<string, JToken>();
                // When the folder could not be created, the store starts empty without touching
                // the disk.
                if (!folderCreationFailed)
                {
                    try
                    {
                        // Each top-level property becomes one entry; nested values are kept as
                        // tokens.
                        foreach (var (key, value) in JObject.Parse(File.ReadAllText(PrefsPath))) values[key] = value;
                    }
                    catch (FileNotFoundException) { }
                    catch (Exception e)
                    {
                        // Ensures the store starts empty after any failure.
                        values.Clear();
                        string preserved = PreserveUnreadable(PrefsPath, out string reason);
                        // A failed move blocks every later write over the file.
                        if (preserved == null) refuseOverwrite = true;
                        string detail = preserved != null
                            ? PrefsPath + ": " + e.GetType().Name + ": " + e.Message + "; preserved as " + preserved
                            : PrefsPath + ": " + e.GetType().Name + ": " + e.Message + "; could not move to .bad ("
                                + (reason ?? "original left in place") + "); Save will not overwrite it";
                        FailureNotice.ReportPlayerAffecting(ReadNoticeKey, ReadFailureText, detail);
                    }
                }
                // Runs once per load, because once values is non-null the getter returns early.
                Application.quitting += Save;
                return values;
            }
        }

        public static bool HasKey(string key)
        {
            if (!Isolated) return PlayerPrefs.HasKey(key);
            return Values.ContainsKey(key);
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            if (!Isolated) return PlayerPrefs.GetInt(key, defaultValue);
            // A stored value of another type gives the default; "5" stored as a string reads as
            // defaultValue.
            if (!Values.TryGetValue(key, out var token) || token.Type != JTokenType.Integer) return defaultValue;
            return (int)token;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            if (!Isolated) return PlayerPrefs.GetFloat(key, defaultValue);
            // Integer tokens are accepted too, so a stored 3 reads as 3f.
            if (!Values.TryGetValue(key, out var token) || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)) return defaultValue;
            return (float)token;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            if (!Isolated) return PlayerPrefs.GetString(key, defaultValue);
            if (!Values.TryGetValue(key, out var token) || token.Type != JTokenType.String) return defaultValue;
            return (string)token;
        }

        public static void SetInt(string key, int value)
        {
            if (Isolated) Set(key, value);
            else PlayerPrefs.SetInt(key, value);
        }

        public static void SetFloat(string key, float value)
        {
            if (Isolated) Set(key, value);
            else PlayerPrefs.SetFloat(key, value);
        }

        public static void SetString(string key, string value)
        {
            // Null is stored as an empty string, so GetString later finds a String token.
            if (Isolated) Set(key, value ?? "");
            else PlayerPrefs.SetString(key, value);
        }

        public static void DeleteKey(string key)
        {
            if (!Isolated) { PlayerPrefs.DeleteKey(key); return; }
            // Only a real removal marks the store dirty; deleting an absent key causes no write.
            dirty |= Values.Remove(key);
        }

        /// <summary> Writes a temporary file and swaps it in, so a failed write never leaves half a file. </summary>
        public static void Save()
        {
            if (!Isolated) { PlayerPrefs.Save(); return; }
            // No write when nothing changed or the file was never loaded.
            if (!dirty || values == null) return;
            // dirty stays true, so each later Save, including the one on quit, repeats the notice.
            if (refuseOverwrite)
            {
                FailureNotice.ReportPlayerAffecting(WriteNoticeKey, WriteRefusedText,
                    PrefsPath + ": refused to overwrite unreadable file because .bad backup failed");
                return;
            }
            string temporary = PrefsPath + ".tmp";
            try
            {
                var json = new JObject();
                foreach (var pair in values) json[pair.Key] = pair.Value;
                File.WriteAllText(temporary, json.ToString(Formatting.Indented));
                // Replace swaps the temporary file over the existing one; a first save moves it
                // into place instead.
                if (File.Exists(PrefsPath)) File.Replace(temporary, PrefsPath, null);
                else File.Move(temporary, PrefsPath);
                // Cleared only after the file is in place, so a failure leaves the changes pending
                // for the next Save.
                dirty = false;
                FailureNotice.Clear(WriteNoticeKey);
            }
            catch (Exception e)
            {
                FailureNotice.ReportPlayerAffecting(WriteNoticeKey, WriteFailureText, PrefsPath + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary> Moves an unreadable file aside to `.bad` (or `.bad-N`), so the next Save cannot erase the
        /// evidence. Returns the new path, or null with the reason when it could not. </summary>
        private static string PreserveUnreadable(string path, out string failureReason)
        {
            failureReason = null;
            try
            {
                // A file that vanished since the read failure is reported with a reason rather
                // than retried.
                if (!File.Exists(path)) { failureReason = "file no longer exists"; return null; }
                string destination = path + ".bad";
                // Example: with .bad and .bad-1 taken, the file moves to .bad-2.
                for (int suffix = 0; suffix <= MaxBadBackups; suffix++)
                {
                    string candidate = suffix == 0 ? destination : destination + "-" + suffix;
                    if (File.Exists(candidate) || Directory.Exists(candidate)) continue;
                    try
                    {
                        // Only a name-collision IOException moves on to the next suffix; any other
                        // error ends the search in the outer catch.
                        if (MoveFileForTest != null) MoveFileForTest(path, candidate);
                        else File.Move(path, candidate);
                        return candidate;
                    }
                    catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate))
                    {
                        // another process won this name; try the next
                    }
                }
                failureReason = "all backup names up to " + destination + "-" + MaxBadBackups + " already exist";
                return null;
            }
            catch (Exception e)
            {
                // For example access denied: the reason is kept, and the caller then refuses to
                // overwrite.
                failureReason = e.GetType().Name + ": " + e.Message;
                return null;
            }
        }

        private static void Set(string key, JToken value)
        {
            // Goes through Values, so the first Set loads the file, and Save writes loaded and new
            // keys together.
            Values[key] = value;
            dirty = true;
        }

        /// <summary>
        /// Top-level names under Documents that migration moves; they include CrashReport's two
        /// marker files.
        /// </summary>
        private static readonly string[] InternalDirs =
            { "packs", "world-cache", "command-log", "then-now", "timelapse", "Reports", "Captures", "Feedback", "Gameplay configs" };
        private static readonly string[] InternalFiles =
            { "session.json", "crash-scan.json", "site-warmup.txt", "world-load-in-progress.json", "draw-rescue.txt", "draw-rescue.used.txt" };
    }
}
