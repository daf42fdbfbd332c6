/*
 * Parses site override JSON files and keeps each parsed object keyed by path together with the
 * file's last write time, so an unchanged file is served from memory and a rewritten one is parsed
 * again. Prepare warms the cache for one site, and other readers reach the same entries by calling
 * Read with the path PathOf builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Torlavex.World
{
    /// <summary>
    /// The shared parse cache for the site override documents. One file backs
    /// several callers, such as the weather presets, so it is parsed once and
    /// served to all of them rather than read and parsed per caller.
    /// </summary>
    public static class SiteOverrides
    {
        static readonly Dictionary<string, (DateTime, JObject)> cache = new(StringComparer.Ordinal);

        /// <summary>
        /// The parsed document, cached on its path and the file's write time.
        /// Callers only read it, so one parse serves every caller.
        /// </summary>
        public static JObject Read(string path)
        {
            var stamp = File.GetLastWriteTimeUtc(path);
            // Any difference in the stamp counts as stale, whether the file is newer or older, and
            // the cached object is then replaced.
            lock (cache) if (cache.TryGetValue(path, out var hit) && hit.Item1 == stamp) return hit.Item2;
            var json = JObject.Parse(File.ReadAllText(path));
            lock (cache) cache[path] = (stamp, json);
            return json;
        }

        public static string PathOf(string siteId) =>
            Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");

        /// <summary>
        /// Reads the site's override document into the parse cache when it
        /// exists, so the first caller that needs it does not pay for the read
        /// and parse.
        /// </summary>
        public static void Prepare(string siteId)
        {
            var path = PathOf(siteId);
            // Read would throw on a missing file, so a site without overrides and an empty id are
            // both skipped here.
            if (!string.IsNullOrEmpty(siteId) && File.Exists(path)) Read(path);
        }
    }
}
