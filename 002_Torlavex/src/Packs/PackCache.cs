/*
 * Maps pack catalog entries to disk paths: a root resolved once, one folder per platform, and
 * names taken from each entry's sha256.
 */
using System.IO;

namespace Torlavex.Packs
{
    public static class PackCache
    {
        private static string root;

        public static string Folder(string platform)
        {
            return Path.Combine(Root(), platform);
        }

        private static string Root()
        {
            // The first call caches the root; a non-empty -packCache launch value, made absolute,
            // wins, otherwise a packs folder under the app data folder is used.
            if (root != null) return root;
            string lab = LaunchArguments.Value("-packCache");
            string r = lab != null && lab.Length > 0 ? Path.GetFullPath(lab) : Path.Combine(DevicePrefs.AppDataFolder, "packs");
            root = r;
            return r;
        }

        public static string BundlePath(PackCatalog catalog, PackCatalog.Bundle bundle)
        {
            return Path.Combine(Folder(catalog.platform), "bundles", bundle.sha256 + ".bundle");
        }

        public static string FilePath(PackCatalog catalog, PackCatalog.MapFile file)
        {
            return Path.Combine(Folder(catalog.platform), "files", file.sha256);
        }
    }
}
