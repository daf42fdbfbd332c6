/*
 * Loads one project's JSON export by id and checks its format tag, version, id and map. Each
 * result is cached per id, including null when no file exists. MapOf resolves a project to its map
 * and falls back to the id itself. Unlike the override cache, this cache ignores write times, so a
 * changed export is read again only after Forget empties it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Torlavex.World
{
    /// <summary>
    /// A project export's identity and tutorial. The export names the map it
    /// is built from, so the project id is never read as the map.
    /// </summary>
    public sealed class SiteProject
    {
        public const string Format = "torlavex-unity-project";

        /// <summary>
        /// The export version this reader understands; documents that do not
        /// carry it are refused.
        /// </summary>
        public const int SupportedVersion = 1;

        /// <summary>
        /// These fields are filled by Json.NET by name from the export, and Find checks the first
        /// four.
        /// </summary>
        public string format;
        public int version;
        public string id;
        public string map;
        public string name;

        /// <summary>
        /// The hash of the site data the export was taken from.
        /// </summary>
        public string siteDataSha256;

        /// <summary>The hash of the map's site data.</summary>
        public string mapSiteDataSha256;

        public string rulesetVersion;

        public SiteData.TutorialData tutorial;

        /// <summary>
        /// The folder holding the project exports, one file per project,
        /// rebuilt by unity/tools/site-exports.sh.
        /// </summary>
        public static string Folder => Path.Combine(Torlavex.StreamingFiles.Root, "Torlavex", "Generated", "projects");

        /// <summary>
        /// A null value records that no export existed, so a missing file is not probed again until
        /// Forget.
        /// </summary>
        static readonly Dictionary<string, SiteProject> cache = new(StringComparer.Ordinal);

        /// <summary>
        /// One project's export, or null when its build has not run. A file
        /// that is there but not a supported export, or that names another
        /// project or no map, throws.
        /// </summary>
        public static SiteProject Find(string projectId)
        {
            // Null or empty ids return null without being cached, and MapOf then hands back the
            // same id.
            if (string.IsNullOrEmpty(projectId)) return null;
            lock (cache)
            {
                // The hit may be null, which means no export was found on an earlier call.
                if (cache.TryGetValue(projectId, out var hit)) return hit;
                var path = Path.Combine(Folder, projectId + ".json");
                SiteProject project = null;
                if (File.Exists(path))
                {
                    // A file whose whole content is JSON null deserializes to null, so
                    // project?.format is null and the check below throws instead of caching a
                    // null.
                    project = JsonConvert.DeserializeObject<SiteProject>(File.ReadAllText(path));
                    if (project?.format != Format || project.version != SupportedVersion)
                        throw new InvalidDataException($"Unsupported project export {path} ({project?.format} v{project?.version}). Re-run unity/tools/site-exports.sh.");
                    if (project.id != projectId || string.IsNullOrEmpty(project.map))
                        throw new InvalidDataException($"The project export {path} names project \"{project.id}\" and map \"{project.map}\"; it must name {projectId} and its map. Re-run unity/tools/site-exports.sh.");
                }
                // A file that fails either check throws before this line, so it is never cached
                // and the next call reads and checks it again.
                return cache[projectId] = project;
            }
        }

        /// <summary>A project's map id; with no export the project id is the map's own.</summary>
        public static string MapOf(string projectId) => Find(projectId)?.map ?? projectId;

        // A save between runs has to rebuild rather than serve the stale read.
        public static void Forget()
        {
            lock (cache) cache.Clear();
        }
    }
}
