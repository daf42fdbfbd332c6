/*
 * Turns a JSON sound catalog into hourly profiles, bird species, dog, rooster and goat sounds, and
 * sites, then lets the caller audit it and read from it while the world runs. Parse fills
 * everything in one pass in a fixed order: profiles, then species, then the animals, then sites.
 * The species order matters because it fixes the index that every site's rate arrays use. Parse
 * itself only rejects site rates that name an unknown species, so Problems, given a clip lookup,
 * checks everything else. At run time For, Profile.At and the static helpers turn hours, ground
 * share, elapsed seconds and random numbers into levels and clip choices; the static helpers touch
 * no catalog state.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Torlavex.Live
{
    /// <summary>
    /// One instance holds the whole catalog: Parse fills its lists and dictionaries, other code
    /// only reads them afterwards, and nothing here removes an entry.
    /// </summary>
    public sealed class AmbienceCatalog
    {
        // A 24-hour factor curve: hours[i] runs from hour 0 to hour 24, factors[i] is the swing there.
        public sealed class Profile
        {
            public readonly float[] hours;
            public readonly float[] factors;

            /// <summary>
            /// Keeps both arrays exactly as given and checks nothing; At relies on them being the
            /// same length with hours in ascending order, which Problems checks instead.
            /// </summary>
            public Profile(float[] hours, float[] factors)
            {
                this.hours = hours;
                this.factors = factors;
            }

            /// <summary>
            /// Wraps the hour into [0, 24) and interpolates in a straight line between the two
            /// steps around it. Example: steps (0, 0.2), (6, 1), (24, 0.2) at hour 27 wrap to 3,
            /// which falls in the first segment; t = 3/6 = 0.5, so the result is 0.2 + 0.8·0.5 =
            /// 0.6.
            /// </summary>
            public float At(float hour)
            {
                // Using Floor rather than a remainder also wraps negative hours forward, so -1
                // becomes 23.
                hour -= 24f * (float)Math.Floor(hour / 24f);
                for (int i = 1; i < hours.Length; i++)
                {
                    // The first step that is not before the hour closes the segment; an hour
                    // exactly on a step gets t = 1 and so returns that step's factor.
                    if (!(hour > hours[i]))
                    {
                        float span = hours[i] - hours[i - 1];
                        // Two steps at the same hour give a zero span, and the curve then jumps
                        // straight to the later factor instead of dividing by zero.
                        float t = span > 0f ? (hour - hours[i - 1]) / span : 1f;
                        return factors[i - 1] + (factors[i] - factors[i - 1]) * t;
                    }
                }
                // Reached only when the hour lies past every step, or when there is a single step.
                // After wrapping, a profile that ends at 24 never gets here.
                return factors[^1];
            }
        }

        /// <summary>
        /// One bird species as read from the catalog. Its profile names an entry in the profiles
        /// dictionary, and its clips are named id-1 through id-clips.
        /// </summary>
        public sealed class Species
        {
            public string id, name, profile;
            public string tag;         // the diagnostic overlay's short name; defaults to the id
            public int clips;
            public float level, perBird;   // perBird: the extra level each further bird adds (0.15 = +15%)
            /// <summary>
            /// Height and bout gap are read from two-element arrays; bout gap falls back to 2–5 and
            /// bout to 0 when left out.
            /// </summary>
            public float heightMin, heightMax, bout, boutGapMin, boutGapMax;
            public int wildlife = -1;  // the simulation's Wildlife index; -1 = not a species of wildlife
            public float distanceMin = 20f;   // the range of distances a call is placed at
            public float distanceMax = 90f;
        }

        // A domestic animal's sound: a clip, its level, and how far its voice carries.
        public sealed class AnimalSound
        {
            public string id, tag, name;   // tag: the diagnostic overlay's short name
            public int clips;
            public float level;
            public float reach = 250f;  // the distance over which the voice dies away, in world units
        }

        // A ground bed: a clip that carries a profile, and how loud it runs before that profile.
        public sealed class Bed
        {
            /// <summary>
            /// The profile names an entry in the catalog's profiles dictionary; swing defaults to 0
            /// when the JSON omits it.
            /// </summary>
            public string clip, profile;
            public float level, swing;
            public float gapEveryMin, gapEveryMax, gapLengthMin, gapLengthMax;  // the repeated lulls; 0 = none
            public string land;    // how the sound scales with the ground's cover: "bare" or "native"; null = not at all
            /// <summary>
            /// LandGain returns this value when the cover term is 0, and Problems keeps it within
            /// 0–1.
            /// </summary>
            public float landFloor;   // the least it falls to
            public float gapDepth = 1f;   // how far down a lull goes: 1 = to silence
        }

        // A site: its beds and the call rates of each species there.
        public sealed class Site
        {
            // One rate array per species, parallel to the species table.
            public float[] background;
            public float[] native;   // the calls over habitat
            public float[] bare;     // the calls over open ground
            /// <summary>
            /// Beds keep the order of the site's JSON beds array.
            /// </summary>
            public readonly List<Bed> beds = new();

            // What bird species `s` is calling here, blended by the habitat's share of the ground.
            public float LandRate(int s, float share) => native[s] * share + bare[s] * (1f - share);

            // What the ground adds on top of the rate `shownRate` already given; never below zero.
            public float LandExtra(int s, float share, float shownRate) =>
                Math.Max(0f, LandRate(s, share) - shownRate);

            // Whether species `s` is heard at this site at all.
            public bool Heard(int s) => background[s] > 0f || native[s] > 0f || bare[s] > 0f;
        }

        /// <summary>
        /// Keyed by profile name; species, beds, the goats and the wind all look their curves up
        /// here by that name.
        /// </summary>
        public readonly Dictionary<string, Profile> profiles = new();
        /// <summary>
        /// A species' position in this list is the index s used by every Site rate array and
        /// returned by ByWildlife.
        /// </summary>
        public readonly List<Species> species = new();
        public readonly List<AnimalSound> dog = new();
        public readonly List<AnimalSound> goat = new();
        /// <summary>
        /// Null when the catalog has no rooster object.
        /// </summary>
        public AnimalSound rooster;
        public string goatProfile;   // the goats' activity follows this profile
        public const string WindProfile = "wind";   // the shared wind's profile
        public const string BareLand = "bare";       // a bed's "land": open ground…
        public const string NativeLand = "native";   //   …or cover
        /// <summary>
        /// Parse sets it to 1 when the JSON leaves it out, as it sets windSwing to 0.45.
        /// </summary>
        public float master = 1f;
        public float windSwing = 0.45f;   // how far gusts run from the even mean
        /// <summary>
        /// Private, and read only through For and SiteIds; For needs a "default" entry to fall back
        /// on.
        /// </summary>
        readonly Dictionary<string, Site> sites = new();

        // The animal's voice for a catalog id ("dog-sniff") — the same id keys its clips.
        public AnimalSound DogSoundFor(string id) => dog.Find(d => d.id == id);
        /// <summary>
        /// Looks up one of the two fixed ids, goat-kid or goat-bleat, which Problems treats as the
        /// only valid goat ids; returns null when that sound is not in the list.
        /// </summary>
        public AnimalSound GoatSoundFor(bool kid) => goat.Find(g => g.id == (kid ? "goat-kid" : "goat-bleat"));

        // How lively the goats are at `hour` — 1 when there is no goat profile.
        public float GoatActivity(float hour)
        {
            // A missing profile name and a name with no matching profile both give the neutral 1,
            // so goats without a profile still sound at full activity.
            if (goatProfile == null || !profiles.TryGetValue(goatProfile, out var profile)) return 1f;
            return profile.At(hour);
        }

        // The short name the diagnostic overlay lists a clip under: the species' tag and the clip's number ("lark 3"),
        //   or what the bed is called ("bed outback night").
        public string Label(string clip)
        {
            // Bed clips drop their bed- prefix and turn dashes into spaces, so bed-outback-night
            // becomes "outback night".
            if (clip.StartsWith("bed-")) return clip.Substring(4).Replace('-', ' ');
            // Splitting at the last dash keeps dashed ids whole: dog-sniff-2 gives id dog-sniff
            // and number 2. A clip with no dash, or a dash only at position 0, is returned
            // unchanged.
            int dash = clip.LastIndexOf('-');
            if (dash > 0)
            {
                string id = clip.Substring(0, dash);
                // Species are searched first, then dog, rooster and goat sounds, and the first
                // matching id sets the label; a clip that matches nothing falls through and is
                // returned unchanged.
                foreach (var s in species)
                    if (s.id == id) return $"{s.tag} {clip.Substring(dash + 1)}";
                var dog = DogSoundFor(id);
                if (dog != null) return $"Bridge {dog.tag} {clip.Substring(dash + 1)}";   // a domestic animal — one sounding of it
                if (rooster != null && rooster.id == id) return $"rooster {rooster.tag} {clip.Substring(dash + 1)}";
                var goat = this.goat.Find(g => g.id == id);
                if (goat != null) return $"{goat.tag} {clip.Substring(dash + 1)}";
            }
            return clip;
        }

        // The gain that scales a bed to its ground: 1 when the bed has no land; otherwise the floor plus the rest
        // weighted by sin (native) or cos (bare) of the habitat's share along a quarter turn.
        public static float LandGain(Bed bed, float share)
        {
            if (bed.land == null) return 1f;
            // Clamping the share keeps the angle within a quarter turn, so the cover term stays in
            // 0–1 even for out-of-range shares.
            float angle = Math.Clamp(share, 0f, 1f) * (float)Math.PI / 2f;
            // Any land value other than native, including ones Problems would report, takes the
            // cos branch and so behaves as bare.
            float cover = bed.land == NativeLand ? (float)Math.Sin(angle) : (float)Math.Cos(angle);
            // Example: share 0.5 gives an angle of π/4 and a cover of about 0.707; with landFloor
            // 0.2 the gain is 0.2 + 0.8·0.707 ≈ 0.77 for either land. Share 1 gives a native bed
            // full gain and a bare bed only its floor.
            return bed.landFloor + (1f - bed.landFloor) * cover;
        }

        // "master" and "windSwing" are the catalog-wide tuning; the rest are profiles, species, animals and sites.
        public static AmbienceCatalog Parse(string json)
        {
            // The profiles, species and sites keys are required: if one is missing, the cast
            // yields null and the foreach over it throws.
            var root = JObject.Parse(json);
            var c = new AmbienceCatalog
            {
                master = root.Value<float?>("master") ?? 1f,
                windSwing = root.Value<float?>("windSwing") ?? 0.45f
            };
            foreach (var (name, node) in (JObject)root["profiles"])
            {
                // Each profile is an array of [hour, factor] pairs, read in order and not sorted.
                var steps = (JArray)node;
                var hours = new float[steps.Count];
                var factors = new float[steps.Count];
                for (int i = 0; i < steps.Count; i++)
                {
                    hours[i] = steps[i][0].Value<float>();
                    factors[i] = steps[i][1].Value<float>();
                }
                c.profiles[name] = new Profile(hours, factors);
            }
            // Species are added in JSON order, which fixes their indices. Height is required,
            // while distance and boutGap fall back to 20–90 and 2–5.
            foreach (var node in (JArray)root["species"])
                c.species.Add(new Species
                {
                    id = node.Value<string>("id"),
                    name = node.Value<string>("name"),
                    profile = node.Value<string>("profile"),
                    tag = node.Value<string>("tag") ?? node.Value<string>("id"),
                    wildlife = node.Value<int?>("wildlife") ?? -1,
                    clips = node.Value<int>("clips"),
                    level = node.Value<float>("level"),
                    perBird = node.Value<float?>("perBird") ?? 0f,
                    heightMin = node["height"][0].Value<float>(),
                    heightMax = node["height"][1].Value<float>(),
                    distanceMin = node["distance"]?[0]?.Value<float>() ?? 20f,
                    distanceMax = node["distance"]?[1]?.Value<float>() ?? 90f,
                    bout = node.Value<float?>("bout") ?? 0f,
                    boutGapMin = node["boutGap"]?[0]?.Value<float>() ?? 2f,
                    boutGapMax = node["boutGap"]?[1]?.Value<float>() ?? 5f,
                });
            // The dog section is optional; the pattern skips it when sounds is absent or is not an
            // array.
            if (root["dog"]?["sounds"] is JArray dog)
                foreach (var node in dog)
                    c.dog.Add(new AnimalSound
                    {
                        id = node.Value<string>("id"),
                        tag = node.Value<string>("tag") ?? node.Value<string>("id"),
                        name = node.Value<string>("name"),
                        clips = node.Value<int>("clips"),
                        level = node.Value<float>("level"),
                        reach = node.Value<float?>("reach") ?? 250f,
                    });
            // The rooster is optional, and its tag falls back to "crow" rather than to its id.
            if (root["rooster"] is JObject rooster)
                c.rooster = new AnimalSound
                {
                    id = rooster.Value<string>("id"),
                    tag = rooster.Value<string>("tag") ?? "crow",
                    name = rooster.Value<string>("name"),
                    clips = rooster.Value<int>("clips"),
                    level = rooster.Value<float>("level"),
                    reach = rooster.Value<float?>("reach") ?? 250f,
                };
            // The goat object is optional, but when it is present its sounds array is required.
            if (root["goat"] is JObject goat)
            {
                c.goatProfile = goat.Value<string>("profile");
                foreach (var node in (JArray)goat["sounds"])
                    c.goat.Add(new AnimalSound
                    {
                        id = node.Value<string>("id"),
                        tag = node.Value<string>("tag") ?? node.Value<string>("id"),
                        name = node.Value<string>("name"),
                        clips = node.Value<int>("clips"),
                        level = node.Value<float>("level"),
                        reach = node.Value<float?>("reach") ?? 250f,
                    });
            }
            foreach (var (siteId, node) in (JObject)root["sites"])
            {
                // The arrays are sized to the full species list, so a species the site never names
                // reads 0 everywhere and Heard returns false for it.
                var site = new Site
                {
                    background = new float[c.species.Count],
                    native = new float[c.species.Count],
                    bare = new float[c.species.Count]
                };
                // Every site needs a beds array. The gaps object is optional, and each missing gap
                // figure becomes 0, meaning no lulls, with a depth of 1.
                foreach (var bed in (JArray)node["beds"])
                {
                    var gaps = bed["gaps"];
                    site.beds.Add(new Bed
                    {
                        clip = bed.Value<string>("clip"),
                        profile = bed.Value<string>("profile"),
                        level = bed.Value<float>("level"),
                        swing = bed.Value<float?>("swing") ?? 0f,
                        gapEveryMin = gaps?["every"]?[0]?.Value<float>() ?? 0f,
                        gapEveryMax = gaps?["every"]?[1]?.Value<float>() ?? 0f,
                        gapLengthMin = gaps?["length"]?[0]?.Value<float>() ?? 0f,
                        gapLengthMax = gaps?["length"]?[1]?.Value<float>() ?? 0f,
                        gapDepth = gaps?["depth"]?.Value<float>() ?? 1f,
                        land = bed.Value<string>("land"),
                        landFloor = bed.Value<float?>("landFloor") ?? 0f,
                    });
                }
                // Every site also needs a background object. A name that is not in the species
                // list aborts the whole parse with a FormatException that names the site.
                foreach (var (name, value) in (JObject)node["background"])
                {
                    int s = c.species.FindIndex(sp => sp.id == name);
                    if (s < 0) throw new FormatException($"Ambience site {siteId}: unknown species {name}.");
                    site.background[s] = value.Value<float>();
                }
                // Each land group is one rate array per species again — a site without one simply has nothing to call from it.
                foreach (var (key, into) in new[] { (NativeLand, site.native), (BareLand, site.bare) })
                {
                    // When land or one of its groups is absent, or is not an object, that rate
                    // array stays all zeros.
                    if (!(node["land"]?[key] is JObject rates)) continue;
                    foreach (var (name, value) in rates)
                    {
                        int s = c.species.FindIndex(sp => sp.id == name);
                        if (s < 0) throw new FormatException($"Ambience site {siteId}: unknown species {name} in land.{key}.");
                        into[s] = value.Value<float>();
                    }
                }
                // Sites are stored under their JSON key; the key "default" is the one For falls
                // back to.
                c.sites[siteId] = site;
            }
            return c;
        }

        /// <summary>
        /// An unknown or null id falls back to the default site. With no default site the indexer
        /// throws KeyNotFoundException, which is why Problems requires one.
        /// </summary>
        public Site For(string siteId) => siteId != null && sites.TryGetValue(siteId, out var site) ? site : sites["default"];
        public IEnumerable<string> SiteIds => sites.Keys;

        /// <summary>
        /// A linear scan that returns the index of the first species whose wildlife index matches,
        /// or -1 when none does.
        /// </summary>
        public int ByWildlife(uint wildlife)
        {
            for (int s = 0; s < species.Count; s++)
                if (species[s].wildlife == (int)wildlife) return s;
            return -1;
        }

        // Everything an audit must refuse: references that dangle, ranges that are reversed, curves a ring
        // could not play — so a catalog that gets through cannot be silently nonsense.
        public List<string> Problems(Func<string, bool> clipExists)
        {
            // Gathers every message rather than stopping at the first, so one audit lists them
            // all; an empty list means the catalog passed.
            var problems = new List<string>();
            foreach (var (name, profile) in profiles)
            {
                // Requiring the first hour to be 0 and the last 24 lets At always find a segment
                // after wrapping. Equal neighbouring hours still pass and make a sudden step.
                if (profile.hours.Length < 2 || profile.hours[0] != 0f || profile.hours[^1] != 24f)
                    problems.Add($"Profile {name} must run from hour 0 to hour 24.");
                for (int i = 1; i < profile.hours.Length; i++)
                    if (profile.hours[i] < profile.hours[i - 1])
                        problems.Add($"Profile {name}: hours must not decrease.");
            }
            foreach (var s in species)
            {
                if (!profiles.ContainsKey(s.profile)) problems.Add($"Species {s.id}: unknown profile {s.profile}.");
                // PickClip can only avoid repeating a clip when it has two or more to choose from.
                if (s.clips < 2)
                    problems.Add($"Species {s.id}: needs at least 2 clips so that no clip plays twice in a row.");
                // Clip names take the form id-1 through id-clips, the same shape Label splits at
                // the last dash.
                for (int n = 1; n <= s.clips; n++)
                    if (!clipExists($"{s.id}-{n}")) problems.Add($"Species {s.id}: missing clip {s.id}-{n}.");
                if (s.heightMax < s.heightMin || s.boutGapMax < s.boutGapMin)
                    problems.Add($"Species {s.id}: a range has its maximum below its minimum.");
            }
            foreach (var d in dog)
            {
                if (d.clips < 2)
                    problems.Add($"Dog sound {d.id}: needs at least 2 clips so that no clip plays twice in a row.");
                for (int n = 1; n <= d.clips; n++)
                    if (!clipExists($"{d.id}-{n}")) problems.Add($"Dog sound {d.id}: missing clip {d.id}-{n}.");
                if (d.level <= 0f || d.level > 1f || d.reach <= 0f)
                    problems.Add($"Dog sound {d.id}: level must be in (0, 1] and reach above 0.");
            }
            if (rooster is { } rc)
            {
                // The rooster must use the fixed id rooster-crow.
                if (rc.id != "rooster-crow") problems.Add($"Rooster sound: its id must be rooster-crow, not {rc.id}.");
                if (rc.clips < 2) problems.Add($"Rooster sound {rc.id}: needs at least 2 clips.");
                for (int n = 1; n <= rc.clips; n++)
                    if (!clipExists($"{rc.id}-{n}")) problems.Add($"Rooster sound {rc.id}: missing clip {rc.id}-{n}.");
                if (rc.level <= 0f || rc.level > 1f || rc.reach <= 0f)
                    problems.Add($"Rooster sound {rc.id}: level must be in (0, 1] and reach above 0.");
            }
            foreach (var g in goat)
            {
                // These are the only two ids GoatSoundFor can return.
                if (g.id != "goat-bleat" && g.id != "goat-kid")
                    problems.Add($"Goat sound {g.id}: its id must be goat-bleat or goat-kid.");
                if (g.clips < 2) problems.Add($"Goat sound {g.id}: needs at least 2 clips so that no clip plays twice in a row.");
                for (int n = 1; n <= g.clips; n++)
                    if (!clipExists($"{g.id}-{n}")) problems.Add($"Goat sound {g.id}: missing clip {g.id}-{n}.");
                if (g.level <= 0f || g.level > 1f || g.reach <= 0f)
                    problems.Add($"Goat sound {g.id}: level must be in (0, 1] and reach above 0.");
            }
            // The goat profile is checked only when there are goat sounds; goats with an unknown
            // profile would otherwise sound at a flat 1 through GoatActivity.
            if (goat.Count > 0 && (goatProfile == null || !profiles.ContainsKey(goatProfile)))
                problems.Add($"The goats' profile {goatProfile} is unknown.");
            foreach (var (siteId, site) in sites)
            {
                foreach (var bed in site.beds)
                {
                    if (!profiles.ContainsKey(bed.profile))
                        problems.Add($"Site {siteId}: bed {bed.clip} has unknown profile {bed.profile}.");
                    if (!clipExists(bed.clip)) problems.Add($"Site {siteId}: missing bed {bed.clip}.");
                    if (bed.land != null && bed.land != BareLand && bed.land != NativeLand)
                        problems.Add($"Site {siteId}: bed {bed.clip} has land {bed.land}; it must be bare or native.");
                    if (bed.landFloor < 0f || bed.landFloor > 1f)
                        problems.Add($"Site {siteId}: bed {bed.clip} has a land floor outside 0–1.");
                    // Lulls are checked only when gapEveryMax is above 0; a bed with no gaps
                    // object reads all zeros and passes.
                    if (bed.gapEveryMax > 0f && (bed.gapEveryMin <= 0f || bed.gapEveryMax < bed.gapEveryMin ||
                        bed.gapLengthMin <= 0f || bed.gapLengthMax < bed.gapLengthMin || bed.gapDepth < 0f || bed.gapDepth > 1f))
                        problems.Add($"Site {siteId}: bed {bed.clip} has bad lulls (every and length need 0 < min <= max; depth 0–1).");
                }
            }
            if (!sites.ContainsKey("default")) problems.Add("The catalog needs a \"default\" site.");
            if (!profiles.ContainsKey(WindProfile))
                problems.Add($"The catalog needs a \"{WindProfile}\" profile: the shared wind (SiteWind) follows it.");
            return problems;
        }

        // A different clip from the last, whatever number `random` — in [0, 1) — picks: no twice in a row.
        public static int PickClip(int count, int last, double random)
        {
            // With one clip or none, the answer is always 1, so a repeat cannot be avoided.
            if (count <= 1) return 1;
            // With no valid last clip, any clip from 1 to count may come; Min keeps a random value
            // at or near 1 from going past count.
            if (last < 1 || last > count) return 1 + Math.Min(count - 1, (int)(random * count));
            // Draws from count - 1 slots and then steps over the last clip. Example: count 4, last
            // 2, random 0.5 gives pick 1 + min(2, 1) = 2; that is not below last, so the result
            // becomes 3.
            int pick = 1 + Math.Min(count - 2, (int)(random * (count - 1)));
            return pick < last ? pick : pick + 1;
        }

        // The chance that `perMinute` happens at least once during `seconds`, as a rate independent of
        // how often the world is asked: 1 - e^(-rate·t), so a rate needs no tuning to a frame rate. Zero
        // for no rate or no time.
        public static double EventChance(float perMinute, float seconds) =>
            perMinute <= 0f || seconds <= 0f ? 0 : 1 - Math.Exp(-perMinute * seconds / 60d);

        // The even mean 1 with two undulations swinging ±swing around it.
        public static float Swing(float time, float swing, float period1, float period2, float phase1, float phase2) =>
            1f + swing * (0.6f * (float)Math.Sin(2 * Math.PI * time / period1 + phase1) +
                          0.4f * (float)Math.Sin(2 * Math.PI * time / period2 + phase2));
    }
}
