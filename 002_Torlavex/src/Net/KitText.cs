/*
 * Supplies the desktop kit's folder name and the line that tells the player how to restart the
 * world server, per platform. On a Mac, RestartServer reads the enclosing app's name from the data
 * path through MacKitApp, so the line names whatever the outer bundle is called.
 */
using UnityEngine;

namespace Torlavex.Net
{
    /// <summary>
    /// The kit folder name and its short restart line per platform.
    /// </summary>
    public static class KitText
    {
        /// <summary>Whether this is a Windows build.</summary>
        public static bool Windows(RuntimePlatform platform) =>
            platform == RuntimePlatform.WindowsPlayer || platform == RuntimePlatform.WindowsEditor;

        public static string Folder(RuntimePlatform platform) =>
            Windows(platform) ? "Torlavexation-Windows" : "Torlavexation";

        /// <summary>
        /// The line telling the player how to restart the world server: quit the game, then open
        /// the kit again.
        /// </summary>
        public static string RestartServer(RuntimePlatform platform, string kitApp = null)
        {
            // Windows builds always get the fixed folder text, and kitApp is ignored.
            if (Windows(platform)) return "Quit Torlavexation. Then double-click Torlavexation in the Torlavexation-Windows folder.";
            if (kitApp == null) kitApp = MacKitApp(Application.dataPath);
            if (kitApp == null)
                return "Quit Torlavexation. Then open Torlavexation again from the Torlavexation folder (not the game inside it).";
            return $"Quit {kitApp}. Then open {kitApp} again. That starts its world server.";
        }

        /// <summary>The kit's own .app name when this copy runs from inside one (the name is whatever the tester renamed the kit to).</summary>
        public static string MacKitApp(string dataPath)
        {
            // Example: a data path ".../Worlds.app/Contents/Resources/Game.app/Contents" contains
            // the inner marker, i points at the ".app" after "Worlds", and the name comes out as
            // "Worlds" without its extension.
            int i = dataPath?.Replace('\\', '/').IndexOf(".app/Contents/Resources/Game.app/", System.StringComparison.Ordinal) ?? -1;
            // A path that ends at the inner Game.app itself, with no trailing slash, is accepted
            // too.
            if (i < 0 && dataPath != null && dataPath.Replace('\\', '/').EndsWith(".app/Contents/Resources/Game.app", System.StringComparison.Ordinal))
                i = dataPath.Length - ".app/Contents/Resources/Game.app".Length;
            // An i of 0 means nothing comes before ".app", so there is no name and null is
            // returned.
            if (i <= 0) return null;
            var bundle = dataPath.Substring(0, i).Replace('\\', '/');
            var name = bundle.Substring(bundle.LastIndexOf('/') + 1);
            return name.Length > 0 ? name : null;
        }
    }
}
