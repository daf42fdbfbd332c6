using System;
using System.IO;
using UnityEngine;

namespace Torlavex.UI
{
    // Opens the folder a log is written to in the platform's folder
    // window, by its file:// address, on the desktop platforms that have
    // one.
    public static class LogFolder
    {
        // The folder of a log path, with a leading ~/ taken as the
        // user's own folder.
        public static string Of(string logPath)
        {
            // ~/logs/game.log becomes the personal folder joined with logs/game.log; any other
            // path, a bare ~ included, is used as given.
            string path = logPath.StartsWith("~/", StringComparison.Ordinal)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), logPath.Substring(2))
                : logPath;
            // Null for a root path, which Open's catch then reports as an error.
            return Path.GetDirectoryName(path);
        }

        public static bool HasFolderWindow(RuntimePlatform platform) =>
            platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor
            || platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor
            || platform == RuntimePlatform.LinuxPlayer || platform == RuntimePlatform.LinuxEditor;

        // The file:// address for a folder, checkable anywhere, which the
        // window itself is not.
        public static string Address(string folder)
        {
            // Backslashes become slashes first, so Windows and Unix paths split alike.
            string[] parts = folder.Replace('\\', '/').Split('/');
            var escaped = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                escaped[i] = i == 0 && parts[i].Length == 2 && parts[i][1] == ':' && char.IsLetter(parts[i][0])
                    ? parts[i]
                    : Uri.EscapeDataString(parts[i]);
            string joined = string.Join("/", escaped);
            return "file://" + (joined.StartsWith("/", StringComparison.Ordinal) ? "" : "/") + joined;
        }

        // The folder the game last asked its platform to show, and what the
        // asking came back with: null when it worked, otherwise the reason a
        // player was given.
        public static string LastFolder { get; private set; }
        public static string LastError { get; private set; }
        public static string LastAddress { get; private set; }
        public static int Opened { get; private set; }

        // Set by tests that would otherwise open a window.
        public static bool DryRunForTest;

        public static string Open(string logPath, RuntimePlatform platform)
        {
            string folder = null;
            string error = null;
            try
            {
                folder = Of(logPath);
                // Created first, so a log folder that does not exist yet still opens; any failure
                // lands in the catch.
                Directory.CreateDirectory(folder);
                if (!HasFolderWindow(platform))
                    error = "this device has no folder window.";
                else
                {
                    LastAddress = Address(folder);
                    // A mismatch is reported rather than opening a different place.
                    if (!SameFolder(LastAddress, folder))
                        error = "its address " + LastAddress + " does not name it.";
                    else if (DryRunForTest)
                        Debug.Log("LogFolder (dry run): Application.OpenURL(" + LastAddress + ")");
                    else
                        Application.OpenURL(LastAddress);
                }
            }
            catch (Exception exception) { error = exception.Message; }
            // Set whether or not it worked; Opened counts every call, failed ones included.
            LastFolder = folder;
            LastError = error == null ? null : "Could not open the log folder " + (folder ?? logPath) + ": " + error;
            Opened++;
            if (LastError != null) Debug.LogError(LastError);
            else Debug.Log("Opened the log folder " + folder + " (" + LastAddress + ").");
            // Null means success; otherwise it is the message a player can be shown.
            return LastError;
        }

        static bool SameFolder(string address, string folder)
        {
            string path = Uri.UnescapeDataString(address.Substring("file://".Length));
            // Drops the slash before a drive letter, so /C:/Logs compares as C:/Logs.
            if (path.Length > 2 && path[0] == '/' && path[2] == ':') path = path.Substring(1);
            // Case-sensitive, after trailing slashes are trimmed from both sides.
            return string.Equals(path.TrimEnd('/'), folder.Replace('\\', '/').TrimEnd('/'), StringComparison.Ordinal);
        }
    }
}
