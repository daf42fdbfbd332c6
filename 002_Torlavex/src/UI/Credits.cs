/*
 * Reads the bundled credits JSON into groups of attributed entries, with licenses shared by key.
 * Load fetches the text asset, passes it to Parse and keeps a successful result in a static field,
 * so later calls return the same instance. A failure is logged and returns null but is not cached,
 * so the next call tries again. Parse builds licenses, then groups, then entries, because each
 * entry looks up the other two by key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex.UI
{
    /// The credits document, read from Resources/credits.json.
    public sealed class Credits
    {
        public sealed class License
        {
            public string Name;
            public string Url;
        }

        /// <summary>
        /// Every string field is null when its key is absent from the entry; License is null when
        /// the entry names no license or one the document does not list.
        /// </summary>
        public sealed class Entry
        {
            public string Id;
            public string Title;
            public string Author;
            public string AuthorUrl;
            public string Source;
            public string Changes;
            public string Note;
            public string Unresolved;
            public License License;
        }

        public sealed class Group
        {
            public string Id;
            public string Title;
            public string Section;
            /// <summary>
            /// Filled by Parse in the order the entries appear in the document.
            /// </summary>
            public readonly List<Entry> Entries = new List<Entry>();
        }

        static Credits loaded;
        public readonly List<Group> Groups = new List<Group>();

        /// <summary>
        /// Recounted on every read by summing over all groups, empty ones included.
        /// </summary>
        public int EntryCount => Groups.Sum(group => group.Entries.Count);

        /// The groups of one section, holding entries.
        public IEnumerable<Group> Section(string section)
            => Groups.Where(group => group.Section == section && group.Entries.Count > 0);

        /// Null and logged when the credits file is missing or cannot be read.
        public static Credits Load()
        {
            // Only a successful parse is ever stored, so null here can follow a failed earlier
            // attempt.
            if (loaded != null)
                return loaded;
            var asset = Resources.Load<TextAsset>("credits");
            if (asset == null)
            {
                Debug.LogError("Credits: Resources/credits.json (the shared package) is missing from this build.");
                return null;
            }
            try
            {
                return loaded = Parse(asset.text);
            }
            catch (Exception error)
            {
                Debug.LogError("Credits: credits.json cannot be read: " + error.Message);
                return null;
            }
        }

        /// The document itself. Throws FormatException when the document
        /// is not the v1 credits document.
        public static Credits Parse(string json)
        {
            JObject root = JObject.Parse(json);
            // A missing format or version reads as null and fails this check, so documents without
            // them are rejected.
            if ((string)root["format"] != "torlavex-credits" || (int?)root["version"] != 1)
                throw new FormatException("credits.json must have format torlavex-credits and version 1.");
            var document = new Credits();
            var licenses = new Dictionary<string, License>();
            // A missing or non-object licenses value gives no licenses rather than an error.
            foreach (JProperty license in (root["licenses"] as JObject)?.Properties()
                ?? Enumerable.Empty<JProperty>())
                licenses[license.Name] = new License
                {
                    Name = (string)license.Value["name"],
                    Url = (string)license.Value["url"]
                };
            var groups = new Dictionary<string, Group>();
            foreach (JToken token in root["groups"] as JArray ?? new JArray())
            {
                var group = new Group
                {
                    Id = (string)token["id"],
                    Title = (string)token["title"],
                    Section = (string)token["section"]
                };
                // If two groups share an id, the later one replaces the earlier in this lookup and
                // receives all their entries; both stay in Groups, and Section skips the empty
                // one.
                groups[group.Id] = group;
                document.Groups.Add(group);
            }
            foreach (JToken token in root["entries"] as JArray ?? new JArray())
            {
                // Entries with no group, or a group id that no group declares, are dropped without
                // notice.
                if (!groups.TryGetValue((string)token["group"] ?? "", out Group group))
                    continue;
                group.Entries.Add(new Entry
                {
                    Id = (string)token["id"],
                    Title = (string)token["title"],
                    Author = (string)token["author"],
                    AuthorUrl = (string)token["authorUrl"],
                    Source = (string)token["source"],
                    Changes = (string)token["changes"],
                    Note = (string)token["note"],
                    Unresolved = (string)token["unresolved"],
                    License = licenses.GetValueOrDefault((string)token["license"] ?? "")
                });
            }
            return document;
        }
    }
}
