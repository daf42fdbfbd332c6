/*
 * Maps region ids to display names from a JSON catalog in Resources, which is loaded and parsed on
 * the first Name call and kept for the session. Parse takes the object under "regions" and keeps
 * only entries with a non-empty name. Name returns null for an empty id or an unnamed one, logging
 * each unnamed id once.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Play
{
    /// The player-facing name of a region id, read from Resources/regions.json
    /// (names only).  The Seed Bank titles a plant's result with it.  An id
    /// the catalog doesn't name is reported once, and the title leaves the
    /// region out.
    public static class Regions
    {
        static Dictionary<string, string> names;
        static readonly HashSet<string> reported = new();

        /// Region id to display name; an entry without a name is skipped.
        public static Dictionary<string, string> Parse(string json)
        {
            Dictionary<string, string> result = new();
            // A missing or non-object "regions" value yields an empty map rather than an error.
            if (JObject.Parse(json)["regions"] is JObject regions)
                foreach (KeyValuePair<string, JToken> entry in regions)
                {
                    string id = entry.Key;
                    string name = (string)entry.Value?["name"];
                    if (!string.IsNullOrEmpty(name)) result[id] = name;
                }
            return result;
        }

        public static string Name(string regionId)
        {
            if (string.IsNullOrEmpty(regionId)) return null;
            if (names == null)
            {
                TextAsset payload = Resources.Load<TextAsset>("regions");
                // A missing asset leaves an empty map, so every id gets null and is reported once.
                names = payload != null ? Parse(payload.text) : new Dictionary<string, string>();
            }
            if (names.TryGetValue(regionId, out string name)) return name;
            // HashSet.Add returns false on repeats, which keeps each id's error to a single log.
            if (reported.Add(regionId))
                Debug.LogError("Regions: Resources/regions.json has no name for region \"" + regionId + "\". " +
                    "The Seed Bank's title leaves the region out.");
            return null;
        }
    }
}
