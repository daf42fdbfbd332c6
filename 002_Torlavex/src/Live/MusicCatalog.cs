/*
 * Turns the music settings JSON into a catalog and answers which songs play when. Parse reads the
 * groups of hours and sorts them by start hour, then attaches each top-level track to the groups
 * it names. Any track left in no group must be played by a tutorial. After that it reads the
 * optional globe entry and builds the panel list `all` and each track's `groupsText`. GroupAt
 * relies on that sorting to find the hour's group, and NextTrack deals a shuffled round from a
 * list the caller keeps. MusicChoice sits on top of one catalog and tracks whether the player
 * follows the hour or has pinned a song, using the catalog's wrap-around After and Before.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Torlavex.Live {

    /// <summary>
    /// The music, from music.json: the songs and the hours they play at.
    ///
    /// Each song plays in the hour it says it belongs to. A track may be in
    /// several hours: then it is a song that stays on while the hour changes. A
    /// track in none of them plays in none, for the tutorials to use.
    ///
    /// Pure data and pure logic: no scene and no audio behind this.
    /// </summary>
    public sealed class MusicCatalog {

        /// <summary>
        /// One playable song. `group` is its home group: for songs in several groups of hours, the
        /// first group its entry names. For others, the tutorial Opening or Win group, or the globe
        /// group.
        /// </summary>
        public sealed class Track {
            public string clip;
            public string title;
            public float gain = 1f;
            public Group group;
            /// <summary>null: a song of whatever site is playing.</summary>
            public string[] sites;
            /// <summary>what unlocks it, or null.</summary>
            public string unlockedBy;
            public string groupsText; // "Any hour" when it is in all of them.

            /// <summary>
            /// With no site list the song fits any site, even a null one. With a list, the site
            /// must be non-null and appear in it exactly as written.
            /// </summary>
            public bool PlaysAt(string site) {
                return sites == null || (site != null && Array.IndexOf(sites, site) >= 0);
            }
        }

        /// <summary>
        /// A tutorial's songs. Parse leaves `opening` or `win` null when the entry lists none, so
        /// callers must check for null.
        /// </summary>
        public sealed class TutorialMusic {
            public string id;
            public Group opening; // may be empty
            public Group win; // may be empty
            public float winFadeOut = 5f;
        }

        /// <summary>
        /// `from` is the start hour, between 0 and 24, for groups of hours. Tutorial and globe
        /// groups use -1, and GroupAt never sees them.
        /// </summary>
        public sealed class Group {
            public string id;
            public string name;
            public float from;
            public readonly List<Track> tracks = new List<Track>();
        }

        /// <summary>
        /// These defaults match the fallbacks in Parse, so a catalog made with `new` behaves like
        /// one parsed from JSON without these keys.
        /// </summary>
        public float level = 0.2f;
        public float fadeIn = 3f;
        public float fadeOut = 2f;
        public float crossFade = 4f;
        public float landingFade = 10f;
        /// <summary>
        /// After Parse this is sorted by `from` in ascending order, which GroupAt's early break
        /// depends on.
        /// </summary>
        public readonly List<Group> groups = new List<Group>();
        public readonly List<TutorialMusic> tutorials = new List<TutorialMusic>();
        /// <summary>
        /// The panel order: tracks of the groups of hours in group order, each once, then tracks
        /// that only tutorials use, then the globe's tracks.
        /// </summary>
        public readonly List<Track> all = new List<Track>();
        public Group globe;
        public const string GlobeId = "globe";

        /// <summary>
        /// A linear search by id. A null id, or an id with no match, gives null.
        /// </summary>
        public TutorialMusic TutorialOf(string id) {
            if (id == null) return null;
            foreach (var byTutorial in tutorials) {
                if (byTutorial.id == id) return byTutorial;
            }
            return null;
        }

        public int TrackCount { get { return all.Count; } }

        /// <summary>The track after <paramref name="track"/>, in the list the panel shows.</summary>
        public Track After(Track track) { return Step(track, 1); }

        /// <summary>The track before it, likewise.</summary>
        public Track Before(Track track) { return Step(track, -1); }

        /// <summary>
        /// C# `%` keeps the sign of the dividend, so adding the count and taking `%` again wraps
        /// backwards. For example, with 5 tracks, at 0 and by -1: (-1 % 5) is -1, plus 5 gives 4,
        /// and 4 % 5 is 4, the last track.
        /// </summary>
        Track Step(Track track, int by) {
            if (all.Count == 0) return null;
            int at = track == null ? -1 : all.IndexOf(track);
            // A null track, or one not in the list, starts from an end: After gives the first
            // track and Before gives the last.
            if (at < 0) return all[by > 0 ? 0 : all.Count - 1];
            return all[(((at + by) % all.Count) + all.Count) % all.Count];
        }

        /// <summary>A song's name from its file name, before the list has said one.</summary>
        public static string TitleOf(string clip) {
            // Turns both separators into spaces and capitalises the first letter, so
            // "dark-river_theme" becomes "Dark river theme".
            if (string.IsNullOrEmpty(clip)) return "";
            string words = clip.Replace('-', ' ').Replace('_', ' ');
            return char.ToUpperInvariant(words[0]) + words.Substring(1);
        }

        public static MusicCatalog Parse(string json) {
            // Missing numeric keys read as null through `float?` and fall back to the defaults
            // shown. Malformed JSON makes JObject.Parse throw before any checks run.
            var root = JObject.Parse(json);
            var catalog = new MusicCatalog {
                level = root.Value<float?>("level") ?? 0.2f,
                fadeIn = root.Value<float?>("fadeIn") ?? 3f,
                fadeOut = root.Value<float?>("fadeOut") ?? 2f,
                crossFade = root.Value<float?>("crossFade") ?? 4f,
            };

            var groupsJson = root["groups"] as JArray;
            if (groupsJson == null || groupsJson.Count == 0) throw new FormatException("music.json: \"groups\" must list at least one group.");
            foreach (JToken entry in groupsJson) {
                var group = new Group {
                    id = entry.Value<string>("id"),
                    from = entry.Value<float>("from"),
                };
                if (string.IsNullOrEmpty(group.id)) throw new FormatException("music.json: a group has no \"id\".");
                if (group.id == GlobeId) throw new FormatException("music.json: \"globe\" is the globe song's own entry, not a group of hours.");
                // The range is half-open, so 24 is rejected, while GroupAt folds any hour into the
                // same 0-to-24 range.
                if (group.from < 0f || group.from >= 24f) throw new FormatException($"music.json: group {group.id} starts at {group.from}, outside 0 to 24.");
                // The display name is the id with its first letter capitalised: "dawn" becomes
                // "Dawn". The empty check above makes `id[0]` valid.
                group.name = char.ToUpperInvariant(group.id[0]) + group.id.Substring(1);
                ReadTracks(entry, group);
                catalog.groups.Add(group);
            }
            // GroupAt walks this list in order and stops at the first group that starts later, so
            // the sort must happen before any lookup.
            catalog.groups.Sort((a, b) => a.from.CompareTo(b.from));

            // Maps clips to tracks so tutorials can name them. TryAdd keeps the first track per
            // clip among the tracks written inside groups, so a later group's track with the same
            // clip is never reachable by name.
            var byClip = new Dictionary<string, Track>();
            foreach (Group group in catalog.groups) {
                foreach (Track track in group.tracks) byClip.TryAdd(track.clip, track);
            }

            // A track not in any group of hours plays in none of them. A tutorial may use it.
            var orphans = new List<Track>();
            var tracksJson = root["tracks"] as JArray;
            if (tracksJson != null) {
                foreach (JToken entry in tracksJson) {
                    var track = ReadTrack(entry, "tracks");
                    // Here a duplicate clip is an error, whether it clashes with a track written
                    // inside a group or with an earlier top-level track.
                    if (!byClip.TryAdd(track.clip, track)) throw new FormatException("music.json: the track " + track.clip + " is written twice.");
                    var names = entry["groups"] as JArray;
                    if (names != null) {
                        foreach (JToken id in names) {
                            // Group names must match an id exactly. The `?? throw` stops an
                            // unknown name right away instead of leaving a null group.
                            Group group = catalog.groups.Find(g => g.id == (string)id) ?? throw new FormatException($"music.json: the track {track.clip} names the group {id}, which is not a group of hours.");
                            if (group.tracks.Contains(track)) throw new FormatException($"music.json: the track {track.clip} names the group {id} twice.");
                            group.tracks.Add(track);
                            // Only the first named group becomes the home group. Later names add
                            // the track to more groups without changing its home.
                            track.group ??= group;
                        }
                    }
                    if (track.group == null) orphans.Add(track);
                }
            }

            JArray tutorialsJson = root["tutorials"] as JArray;
            if (tutorialsJson != null) {
                foreach (JToken entry in tutorialsJson) {
                    string id = entry.Value<string>("id");
                    if (string.IsNullOrEmpty(id)) throw new FormatException("music.json: a tutorial has no \"id\".");
                    if (catalog.TutorialOf(id) != null) throw new FormatException("music.json: the tutorial " + id + " is written twice.");
                    var byTutorial = new TutorialMusic { id = id, winFadeOut = entry.Value<float?>("winFadeOut") ?? 5f };
                    var opening = entry["opening"] as JArray;
                    // An empty opening array leaves `opening` null, and the loop below then runs
                    // zero times, so it never touches the null group.
                    if (opening != null && opening.Count > 0) byTutorial.opening = new Group { id = id + "-opening", name = "Opening", from = -1f };
                    // Each opening clip must already be known from the groups or the top-level
                    // tracks. Named throws otherwise, and a null clip counts as unknown.
                    if (opening != null) foreach (JToken clip in opening) byTutorial.opening.tracks.Add(Named(byClip, (string)clip, id));

                    string win = entry.Value<string>("win");
                    if (win != null && win.Length > 0) {
                        byTutorial.win = new Group { id = id + "-win", name = "Win", from = -1f };
                        byTutorial.win.tracks.Add(Named(byClip, win, id));
                    }
                    // This check runs after the groups are built, so a bad value still fails the
                    // whole parse.
                    if (byTutorial.winFadeOut < 0f) throw new FormatException("music.json: the tutorial " + id + " has a negative \"winFadeOut\".");
                    catalog.tutorials.Add(byTutorial);
                }
            }

            // A track with no group of hours must be one a tutorial plays, or it would play in no place at all.
            foreach (Track track in orphans) {
                // The first tutorial that plays the track sets its home, preferring its opening
                // group over its win group. The `track.group == null` guard keeps later tutorials
                // from overwriting it.
                foreach (TutorialMusic byTutorial in catalog.tutorials) {
                    if (track.group == null && (byTutorial.opening?.tracks.Contains(track) == true
                                             || byTutorial.win?.tracks.Contains(track) == true)) {
                        track.group = byTutorial.opening?.tracks.Contains(track) == true ? byTutorial.opening : byTutorial.win;
                    }
                }
                if (track.group == null) throw new FormatException("music.json: the track " + track.clip + " names no group of hours, and no tutorial plays it.");
            }

            // Contains stops a track that sits in several groups of hours from showing twice in
            // the panel. It keeps the place of its first group.
            foreach (Group group in catalog.groups) {
                foreach (Track track in group.tracks) {
                    if (!catalog.all.Contains(track)) catalog.all.Add(track);
                }
            }
            catalog.all.AddRange(orphans);

            var globeJson = root[GlobeId] as JObject;
            if (globeJson != null) {
                // The globe group is built like a group of hours, using its own `tracks` array,
                // but it is kept out of `groups`, so GroupAt never picks it.
                catalog.globe = new Group { id = GlobeId, name = "Globe", from = -1f };
                ReadTracks(globeJson, catalog.globe);
                if (catalog.globe.tracks.Count == 0) throw new FormatException("music.json: \"globe\" lists no tracks.");
                // landingFade is only read here, so without a globe entry it keeps its default.
                catalog.landingFade = globeJson.Value<float?>("landingFade") ?? 10f;
                catalog.all.AddRange(catalog.globe.tracks);
            }

            foreach (Track track in catalog.all) {
                // Lists the groups of hours holding this track, in start-hour order.
                List<Group> holding = catalog.groups.FindAll(group => group.tracks.Contains(track));
                // If no group of hours holds the track, it shows its home group's name, such as
                // "Opening" or "Globe". If it sits in every group and there is more than one
                // group, it shows "Any hour". Otherwise it shows a comma list, for example "Dawn,
                // Night".
                track.groupsText =
                    holding.Count == 0 ? track.group?.name ?? "" :
                    holding.Count > 1 && holding.Count == catalog.groups.Count ? "Any hour" :
                    string.Join(", ", holding.ConvertAll(group => group.name));
            }
            return catalog;
        }

        /// <summary>
        /// Looks up a tutorial's clip by name. An unknown clip stops the parse with the tutorial's
        /// id in the message.
        /// </summary>
        static Track Named(Dictionary<string, Track> byClip, string clip, string tutorial) {
            if (clip == null || !byClip.TryGetValue(clip, out var track)) {
                throw new FormatException("music.json: the tutorial " + tutorial + " names the track " + clip + ", which the list does not have.");
            }
            return track;
        }

        /// <summary>
        /// Tracks written inside a group belong to that group alone. A group with no `tracks` array
        /// is kept with no songs.
        /// </summary>
        static void ReadTracks(JToken entry, Group group) {
            var tracksJson = entry["tracks"] as JArray;
            if (tracksJson == null) return;
            foreach (JToken token in tracksJson) {
                Track track = ReadTrack(token, group.id);
                track.group = group;
                group.tracks.Add(track);
            }
        }

        /// <summary>
        /// Reads one track's fields. A missing or blank title falls back to TitleOf, and `where`
        /// names the source in error messages.
        /// </summary>
        static Track ReadTrack(JToken json, string where) {
            string clip = json.Value<string>("clip");
            if (string.IsNullOrEmpty(clip)) throw new FormatException("music.json: a track of " + where + " has no \"clip\".");
            string title = json.Value<string>("title");
            var track = new Track {
                clip = clip,
                gain = json.Value<float?>("gain") ?? 1f,
                title = string.IsNullOrWhiteSpace(title) ? TitleOf(clip) : title,
                unlockedBy = json.Value<string>("unlockedBy"),
            };
            var sites = json["sites"] as JArray;
            if (sites != null) {
                track.sites = new string[sites.Count];
                for (int i = 0; i < sites.Count; ++i) {
                    // Every site must be a non-empty JSON string. Numbers or nulls in the list are
                    // rejected rather than converted.
                    if (sites[i].Type != JTokenType.String || string.IsNullOrEmpty((string)sites[i])) throw new FormatException("music.json: the track " + clip + " has a site that is not a name.");
                    track.sites[i] = (string)sites[i];
                }
                // An empty list would match no site at all, so the only way to say every site is
                // to leave `sites` out.
                if (track.sites.Length == 0) throw new FormatException("music.json: the track " + clip + " lists no sites; leave \"sites\" out for every site.");
            }
            return track;
        }

        /// <summary>The song that plays in <paramref name="hour"/>, the last one whose hour has passed.</summary>
        public Group GroupAt(float hour) {
            if (groups.Count == 0) return null;
            // Folds any hour, negative or past 24, into 0 to 24. With groups starting at 6, 12 and
            // 20: -1 becomes 23 and picks the 20 group, 25 becomes 1 and also picks it, and 13
            // picks the 12 group.
            hour = ((hour % 24f) + 24f) % 24f;
            Group group = groups[groups.Count - 1]; // before the first group's hour, the day's last group plays on
            foreach (Group candidate in groups) {
                if (candidate.from > hour) break;
                group = candidate;
            }
            return group;
        }

        /// <summary>
        /// The track to play after <paramref name="last"/>: a shuffled round in which every
        /// song runs once before any of them comes round again. Returns -1 when there are no
        /// songs, and 0 of them repeated when there is only one. Nothing is kept here: the
        /// caller holds <paramref name="order"/> for as long as this hour's songs.
        /// </summary>
        public static int NextTrack(int count, List<int> order, int last, Random random) {
            // The caller's `order` holds the indices still due in this round, and each call takes
            // the head. A new round is shuffled only once the list runs empty.
            if (count <= 0) return -1;
            if (order.Count == 0) {
                for (int i = 0; i < count; i++) order.Add(i);
                for (int i = count - 1; i > 0; i--) { // Fisher-Yates
                    int j = random.Next(i + 1);
                    (order[i], order[j]) = (order[j], order[i]);
                }
                // Only the first song of a new round is checked against the last one played. For
                // example, with 3 songs, last 2 and a shuffle of [2,0,1], the swap gives [1,0,2].
                if (count > 1 && order[0] == last) (order[0], order[count - 1]) = (order[count - 1], order[0]); // never the same song twice
            }
            // With a count of 1, each round is just [0], so every call returns 0.
            int first = order[0];
            order.RemoveAt(0);
            return first;
        }
    }

    /// <summary>
    /// What you have left the music on: Follow the hour, which is how it starts, or one
    /// song of your choice. Pure: no track is moved here.
    /// </summary>
    public sealed class MusicChoice {
        /// <summary>Past this long into a chosen song, Back goes to its beginning instead of the previous one.</summary>
        public const float RestartAfter = 3f;

        /// <summary>
        /// Shared with the caller, who owns it. Next, Previous and NextGroup read its panel list
        /// and groups.
        /// </summary>
        readonly MusicCatalog catalog;

        /// <summary>True while the hour's own songs play.</summary>
        public bool Follow { get; set; } = true;

        /// <summary>
        /// Starts in Follow mode with nothing pinned or held.
        /// </summary>
        public MusicChoice(MusicCatalog catalog) { this.catalog = catalog; }

        /// <summary>Cleared whenever a song is picked.</summary>
        public bool Held { get; set; }

        /// <summary>The song you pinned; cleared by <see cref="Started"/>.</summary>
        public MusicCatalog.Track Chosen { get; private set; }

        /// <summary>
        /// Picking pins the song and leaves Follow mode. Only setting Follow back to true from
        /// outside returns to the hour's music. A null pick changes nothing.
        /// </summary>
        public void Pick(MusicCatalog.Track track) {
            if (track == null) return;
            Chosen = track;
            Follow = false;
            Held = false;
        }

        /// <summary>The song after <paramref name="current"/> in the list, wrapping at the end, and pinned.</summary>
        public MusicCatalog.Track Next(MusicCatalog.Track current) {
            MusicCatalog.Track track = catalog.After(current);
            Pick(track);
            return track;
        }

        /// <summary>The song before <paramref name="current"/>, or its own beginning past <see cref="RestartAfter"/> in, wrapping at the ends, and pinned.</summary>
        public MusicCatalog.Track Previous(MusicCatalog.Track current, float elapsed) {
            // Past 3 seconds into the current song, Back replays it. At 3 seconds or less, or with
            // no current song, it steps to the previous song, wrapping from the first to the last.
            MusicCatalog.Track track = current != null && elapsed > RestartAfter ? current : catalog.Before(current);
            Pick(track);
            return track;
        }

        /// <summary>The chosen song has started: nothing is pinned any more.</summary>
        public void Started() { Chosen = null; }

        /// <summary>
        /// The group to play next: while not following the hour, the group of the song after
        /// <paramref name="current"/>; otherwise the globe's when <paramref name="globe"/> is set
        /// and there is one, else the hour's.
        /// </summary>
        public MusicCatalog.Group NextGroup(MusicCatalog.Track current, float hour, bool globe = false) {
            // While a song is pinned, this returns the home group of the song after `current`.
            // That is what keeps the same song playing across the hour change. It can be null only
            // if the catalog has no tracks.
            if (!Follow) return catalog.After(current)?.group;
            return globe && catalog.globe != null ? catalog.globe : catalog.GroupAt(hour);
        }
    }
}
