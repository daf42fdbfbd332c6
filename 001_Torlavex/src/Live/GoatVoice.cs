/*
 * Decides, deterministically, when a flock calls, which goat calls, with which clip and pitch, and
 * whether anyone answers, and loads the clip timings. Every draw goes through Unit, a hash of a
 * seed, a key and a per-purpose salt, so the same site seed and slot always give the same result
 * and a replayed slot repeats itself. The rate builds up from each goat's Nearness and Weight,
 * through PerMinute and a 45 s SpellGain, to the chance of a call in each slot in CallIn.
 * Timing.Parse reads the clip table once, and Timing's lookups serve it from then on.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    /// The goats' voice: one ear for the flock - the goats near you - and enough rules to make it
    /// sound like more goats than the count, not the clips, sets.
    public static class GoatVoice
    {
        // The clip layers.
        public const string Adult = "goat-bleat";
        public const string Kid = "goat-kid";

        /// <summary>
        /// A slot is 3 s and a spell 45 s, so every spell covers 15 slots.
        /// </summary>
        public const double Slot = 3.0,
            Spell = 45.0;
        /// <summary>
        /// Spells are quiet on 40% of draws at gain 0.2 and lively otherwise at 1.53, so the
        /// long-run mean gain is 0.4 x 0.2 + 0.6 x 1.53, about 1.0.
        /// </summary>
        public const float MostPerMinute = 6f,
            Herd = 4f,
            QuietShare = 0.4f,
            QuietGain = 0.2f,
            LivelyGain = 1.53f,
            NearMeters = 35f,
            HearMeters = 120f,
            KidWeight = 4f,
            EatingWeight = 0.5f;

        public const float AnswerChance = 0.3f,
            MotherChance = 0.8f,
            AnswerMeters = 45f,
            AnswerGapMin = 0.3f,
            AnswerGapMax = 2f,
            KidPitch = 1.08f,
            FirstCallMin = 1f,
            FirstCallMax = 4f;

        // The hash salts - changing one would change every goat's voice.
        private const uint SaltChance = 1,
            SaltOffset = 2,
            SaltSpell = 3,
            SaltPick = 4,
            SaltAnswer = 5,
            SaltGap = 6,
            SaltClip = 7,
            SaltVoice = 8,
            SaltPitch = 9,
            SaltFirst = 10;

        /// <summary>
        /// Cached clip names for the numbers 1 to 31; index 0 is never used.
        /// </summary>
        private static readonly string[] adultNames = new string[32];
        private static readonly string[] kidNames = new string[32];

        /// FNV-1a over the site's id, over its UTF-16 code units, the multiply wrapping mod 2^32.
        public static uint Seed(string siteId)
        {
            unchecked
            {
                uint hash = 2166136261u;
                string value = siteId ?? "";
                for (var i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash *= 16777619u;
                }
                return hash ^ 0x60a7;
            }
        }

        /// How much one goat counts by its distance: half at NearMeters, falling off beyond,
        /// gone past HearMeters.
        public static float Nearness(float meters)
        {
            // At 35 m a goat counts 0.5, at 70 m 0.2, at 120 m about 0.08, and past 120 m nothing.
            return meters > HearMeters ? 0f : 1f / (1f + meters * meters / (NearMeters * NearMeters));
        }

        /// The most goats can bleat in a minute, whatever their number: the count sets that
        /// saturation, it is not what is heard.
        public static float PerMinute(float goats) =>
            goats <= 0f ? 0f : MostPerMinute * (1f - Mathf.Exp(-goats / Herd));

        /// One 45 s spell's share, dealt the same for every site and all session.
        public static float SpellGain(uint seed, long spell)
        {
            // The 64-bit spell is folded to 32 bits by xoring its high and low halves, the same
            // fold every slot key in this class uses.
            var draw = Unit(seed, (uint)spell ^ (uint)(spell >> 32), SaltSpell);
            return draw < QuietShare ? QuietGain : LivelyGain;
        }

        /// Does this 3 s slot carry a call? `offset` is where in the slot it lands.
        /// Deterministic in (seed, slot), so a pass that replays a slot says the same thing.
        public static bool CallIn(
            uint seed,
            long slot,
            float goats,
            float activity,
            out float offset
        )
        {
            var key = (uint)slot ^ (uint)(slot >> 32);
            // The offset is drawn even when no call comes, spread evenly over the 3 s slot.
            offset = (float)Slot * Unit(seed, key, SaltOffset);

            var spell = (long)Math.Floor(slot * Slot / Spell);
            // Calls per second: for an Effective of 4 at activity 1 in a lively spell, this is 6 x
            // (1 - e^-1) x 1.53 / 60, about 0.097.
            var rate = PerMinute(goats) * activity * SpellGain(seed, spell) / 60f;
            // This is the chance of at least one Poisson event in 3 s: with the rate above it is 1
            // - e^-0.29, about 0.25, and a quiet spell brings it down to about 0.04.
            return rate > 0f && Unit(seed, key, SaltChance) < 1f - Mathf.Exp(-rate * 3f);
        }

        /// Who is called, for one slot: the lowest score takes it - an exponential race, so the chance
        /// of winning is proportional to the weight. `goat` is the goat's own seed, so two goats
        /// score apart even when they stand together.
        public static float Score(uint seed, long slot, uint goat, float weight)
        {
            // The goat key is mixed into the seed so that each goat draws its own number for the
            // same slot, and the draw is floored at 1e-7 so the log stays finite.
            var draw = Mathf.Max(Unit(seed ^ (goat * 2654435761u), (uint)slot ^ (uint)(slot >> 32), SaltPick), 1e-7f);
            // -ln(u)/w is exponential with rate w, and the smallest of several such values belongs
            // to goat i with chance w_i over the sum of all weights. A zero weight is raised to
            // 1e-6, so such a goat scores very high but can still win when it is alone.
            return -Mathf.Log(draw) / Mathf.Max(weight, 1e-6f);
        }

        /// How much a goat counts for the chorus: its nearness, a kid over the herd, and a goat
        /// with its mouth full barely bleats.
        public static float Weight(in GoatCaller goat) =>
            Nearness(goat.meters) * (goat.kid ? KidWeight : 1f) * (goat.eating ? EatingWeight : 1f);

        /// Does this call bring an answer, and after what gap?
        public static bool Answers(uint seed, long slot, bool kid, out float gap)
        {
            var key = (uint)slot ^ (uint)(slot >> 32);
            // The gap is spread evenly between 0.3 and 2 s, and it uses a different salt from the
            // yes-or-no draw.
            gap = AnswerGapMin + (AnswerGapMax - AnswerGapMin) * Unit(seed, key, SaltGap);
            return Unit(seed, key, SaltAnswer) < (kid ? MotherChance : AnswerChance);
        }

        /// How many seconds after its birth a kid first calls.
        public static float FirstCallAfter(uint goat) =>
            FirstCallMin + (FirstCallMax - FirstCallMin) * Unit(goat, 0, SaltFirst);

        /// This goat's voice, within a narrow band.
        public static float PitchOf(uint goat) => 0.96f + 0.08f * Unit(goat, 0, SaltPitch);

        /// Which clip the goat calls with in this slot: from its own source recording's group
        /// (`animals`), and never the last clip used where the group has another.
        public static int ClipFor(uint goat, long slot, int[][] animals, int last)
        {
            // The group is fixed for each goat because it depends on the goat key alone; only the
            // clip within the group changes with the slot.
            var mine = AnimalOf(goat, animals);
            // The modulo keeps the index inside the group should the product reach the group's
            // length.
            var at = (int)(Unit(goat, (uint)slot ^ (uint)(slot >> 32), SaltClip) * mine.Length) % mine.Length;
            // A repeat of the last clip is avoided by stepping to the next clip in the group,
            // wrapping at the end; a group of one clip repeats.
            return mine[at] == last && mine.Length > 1 ? mine[(at + 1) % mine.Length] : mine[at];
        }

        private static int[] AnimalOf(uint goat, int[][] animals)
        {
            var total = 0;
            foreach (var group in animals) total += group.Length;
            // A group is chosen with chance in proportion to its clip count: with groups of 3
            // clips and 1 clip, a pick of 0 to 2 lands in the first and 3 in the second. Groups
            // made by Parse are never empty, so the total is at least one.
            var pick = (int)(Unit(goat, 0, SaltVoice) * total) % total;
            foreach (var group in animals)
                if (pick < group.Length) return group;
                else pick -= group.Length;
            return animals[0];
        }

        /// A goat may call only with a state, while alive and not lying down.
        public static bool MayCall(JObject state, float lying) =>
            state is not null && state["deathAt"] is null && lying <= 0.5f;

        /// Reads a clip name: goat-bleat-1 is an adult clip and goat-kid-1 a kid's.
        public static bool TryParse(string clip, out bool kid, out int number)
        {
            kid = false;
            number = 0;
            if (clip is null)
                return false;
            // The number follows the last dash, so goat-bleat-12 splits into goat-bleat and 12. A
            // leading dash, no dash, a non-number or a number below 1 fails, and so does any other
            // prefix.
            var dash = clip.LastIndexOf('-');
            if (dash <= 0 || !int.TryParse(clip.Substring(dash + 1), out number) || number < 1)
                return false;
            var layer = clip.Substring(0, dash);
            kid = layer == Kid;
            return kid || layer == Adult;
        }

        /// The pool's clip name for a number, computed once: this is called every 3 s slot.
        public static string ClipName(bool kid, int number)
        {
            var layer = kid ? Kid : Adult;
            var names = kid ? kidNames : adultNames;
            // Numbers outside 1 to 31 are formatted afresh on every call rather than cached.
            if (number < 1 || number >= names.Length)
                return $"{layer}-{number}";
            return names[number] ??= $"{layer}-{number}";
        }

        /// A hash of (a, b) into [0, 1), salted per purpose so two draws about the same thing do not
        /// agree.
        private static float Unit(uint a, uint b, uint salt)
        {
            unchecked
            {
                // a, b and the salt are each spread by their own odd multiplier and combined, then
                // shifted and multiplied twice to mix the bits; dividing by 2^32 brings the 32-bit
                // result into the unit range.
                var h = a ^ (b * 2654435769u) ^ (salt * 2246822507u);
                h = (h ^ (h >> 16)) * 2146121005u;
                h = (h ^ (h >> 15)) * 2221713035u;
                h ^= h >> 16;
                return h / 4294967296.0f;
            }
        }

        /// How long each clip is, and where it opens and closes its mouth, read from goat-voice.json.
        public sealed class Timing
        {
            /// <summary>
            /// These arrays are indexed by clip number with index 0 left unused, and each mouth
            /// array holds its points as flat pairs.
            /// </summary>
            public float[] adultLength = Array.Empty<float>();
            public float[] kidLength = Array.Empty<float>();
            public float[][] adultMouth = Array.Empty<float[]>();
            public float[][] kidMouth = Array.Empty<float[]>();

            /// The clips grouped by their source recording: low adult voices, high adult voices,
            /// and kids.
            public int[][] low = Array.Empty<int[]>(),
                high = Array.Empty<int[]>(),
                kids = Array.Empty<int[]>();

            public int[][] AnimalsFor(bool kid, bool buck) => kid ? kids : buck ? low : high;

            /// <summary>
            /// An unknown number falls back to a 1 s length and an empty mouth.
            /// </summary>
            public float Length(bool kid, int number) =>
                number >= 1 && number < (kid ? kidLength : adultLength).Length
                    ? (kid ? kidLength : adultLength)[number]
                    : 1f;

            public float[] Mouth(bool kid, int number) =>
                number >= 1 && number < (kid ? kidMouth : adultMouth).Length
                    ? (kid ? kidMouth : adultMouth)[number]
                    : Array.Empty<float>();

            public static Timing Parse(string json)
            {
                var adult = new System.Collections.Generic.SortedDictionary<int, JToken>();
                var kid = new System.Collections.Generic.SortedDictionary<int, JToken>();
                // Entries are keyed by clip number in sorted dictionaries; two names with the same
                // number, such as goat-bleat-1 and goat-bleat-01, keep only the later entry.
                foreach (var (name, entry) in JObject.Parse(json))
                {
                    if (!TryParse(name, out var isKid, out var number))
                        throw new FormatException($"goat-voice.json: {name} is not a goat clip.");
                    (isKid ? kid : adult)[number] = entry;
                }
                if (adult.Count < 2 || kid.Count < 2)
                    throw new FormatException(
                        "goat-voice.json: goats need at least two adult clips and two kid clips."
                    );

                var parsed = new Timing();
                (parsed.adultLength, parsed.adultMouth) = Read(adult, false);
                (parsed.kidLength, parsed.kidMouth) = Read(kid, true);
                // An adult clip is low only when its low field is true; a missing or false field
                // makes it high.
                parsed.low = Group(adult, entry => entry.Value<bool?>("low") == true);
                parsed.high = Group(adult, entry => entry.Value<bool?>("low") != true);
                parsed.kids = Group(kid, _ => true);
                if (parsed.low.Length == 0 || parsed.high.Length == 0)
                    throw new FormatException("goat-voice.json: goats need low and high adult voices.");
                return parsed;
            }

            private static (float[] lengths, float[][] mouths) Read(
                System.Collections.Generic.SortedDictionary<int, JToken> entries,
                bool kid
            )
            {
                // Clips must be numbered 1 to n with no gaps: with clips 1, 2 and 4 the count is
                // 3, so clip 3 is looked for and the parse throws.
                var lengths = new float[entries.Count + 1];
                var mouths = new float[entries.Count + 1][];
                for (var i = 1; i <= entries.Count; i++)
                {
                    if (!entries.TryGetValue(i, out var entry))
                        throw new FormatException(
                            $"goat-voice.json: {ClipName(kid, i)} is missing."
                        );
                    lengths[i] = entry.Value<float>("length");
                    var points = (JArray)entry["mouth"];
                    // Each point is a two-number array, stored as consecutive values, so
                    // [[a,b],[c,d]] becomes a, b, c, d.
                    var flat = new float[points.Count * 2];
                    for (var p = 0; p < points.Count; p++)
                    {
                        flat[2 * p] = points[p][0].Value<float>();
                        flat[2 * p + 1] = points[p][1].Value<float>();
                    }
                    mouths[i] = flat;
                }
                return (lengths, mouths);
            }

            private static int[][] Group(
                System.Collections.Generic.SortedDictionary<int, JToken> entries,
                System.Func<JToken, bool> keep
            )
            {
                var animals = new System.Collections.Generic.List<
                    (string, System.Collections.Generic.List<int>)
                >();
                // Groups are made in order of first appearance by ascending clip number and hold
                // their numbers in that order; the animal field is required only on kept entries.
                foreach (var (number, entry) in entries)
                {
                    if (!keep(entry))
                        continue;
                    var animal =
                        (string)entry["animal"]
                        ?? throw new FormatException(
                            $"goat-voice.json: clip {number} needs \"animal\" (its source recording)."
                        );
                    var found = animals.FindIndex(a => a.Item1 == animal);
                    if (found < 0)
                    {
                        animals.Add((animal, new System.Collections.Generic.List<int>()));
                        found = animals.Count - 1;
                    }
                    animals[found].Item2.Add(number);
                }
                var groups = new int[animals.Count][];
                for (var i = 0; i < groups.Length; i++)
                    groups[i] = animals[i].Item2.ToArray();
                return groups;
            }

            public static Timing Load()
            {
                // Read through Unity's Resources, so the asset must sit under Resources/Ambience;
                // a missing asset throws.
                var asset = Resources.Load<TextAsset>("Ambience/goat-voice");
                if (asset == null)
                    throw new InvalidOperationException(
                        "Resources/Ambience/goat-voice.json is missing. Run unity/tools/audio/build-ambience.py."
                    );
                return Parse(asset.text);
            }
        }
    }
}
