/*
 * Decides from a seed when each rooster in a ChickenFlock crows, with which clip and pitch, and
 * answers time queries about it. Timing turns the clip JSON into lengths, syllable windows and
 * voice groups; the constructor picks the roosters and fixes each one's voice and pitch. Own
 * combines each rooster's per-slot draw (Chosen) with a per-window filler for silence (FillOf),
 * and Answer, AnswerNow and Answers derive replies to other roosters' own crows. Current and
 * Between are the public queries; they walk slot ranges through these memoised checks. A crow set
 * by Force takes precedence in Current until Cancel clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// The rooster's crow: each cock may crow once per 9-second slot, more
    /// often inside a bout, and a 90-second window decides whether it is in one.
    ///
    /// The rest of the flock can answer - a cock within 150m of a crowing cock
    /// may, 45% of the time, answer 0.8 to 4.8 seconds after the crow ends.
    /// A stretch of slots in which nobody was chosen still gets one crow, from
    /// whichever cock can fit it.
    ///
    /// The schedule is a pure function: the same (chicken, slot) always
    /// owns the same crow whoever has looked at them.
    ///
    /// <c>Dev tools &gt; Poultry &gt; Crow now</c> plays one: the drawer's button
    /// carries <c>rooster-crow-n</c>, and <see cref="Force"/> starts that number
    /// on whichever cock is nearest. <see cref="Forces"/> is how the flock tells
    /// such a crow apart from one from the schedule: it is this client's alone.
    /// </summary>
    public sealed class RoosterVoice
    {
        /// <summary>
        /// Prefix of every clip name: clip 3 is named "rooster-crow-3", and TryParse reads the
        /// number back from such a name.
        /// </summary>
        public const string Id        = "rooster-crow";
        /// <summary>
        /// Slot k covers seconds [k*9, (k+1)*9), and each rooster gets at most one own crow per
        /// slot.
        /// </summary>
        public const double Slot      = 9d;
        /// <summary>
        /// Bout length in seconds: slots whose k*9/90 share a floor share one bout draw, so slots 0
        /// to 9 roll together and slots 10 to 19 roll together.
        /// </summary>
        public const double Window    = 90d;
        /// <summary>
        /// Seconds before a crow's start that Fits also needs inside the segment; Force also starts
        /// its crow this long after now.
        /// </summary>
        public const float RunUp      = 1.2f;
        public const float After      = 0.5f;
        /// <summary>
        /// Scaled by activity and capped at 0.9: at dawn's 2.5 a cock is in a bout for a window
        /// with chance 0.375.
        /// </summary>
        public const float BoutChance = 0.15f;
        public const float InBout     = 0.5f;
        /// <summary>
        /// Per-slot chance outside a bout, scaled by activity and capped at 0.5: 0.075 at activity
        /// 2.5 and 0.03 at activity 1.
        /// </summary>
        public const float Single     = 0.03f;
        /// <summary>
        /// Floor on the per-slot chance for a cock whose segment is marked Wall, scaled by activity
        /// capped at 1, so 0.35 at activity 1 or more.
        /// </summary>
        public const float OnWall     = 0.35f;
        /// <summary>Slots in a fill window: a window in which no cock was
        /// chosen still gets one crow.</summary>
        public const int FillSlots    = 13;
        /// <summary>Activity in morning twilight, easing to 1 as the sun
        /// climbs.</summary>
        public const float Dawn       = 2.5f;

        /// <summary>How far a cock can hear another cock.</summary>
        public const float AnswerMeters  = 150f;
        /// <summary>Chance that a cock that heard will crow in return.</summary>
        public const float AnswerChance  = 0.45f;
        /// <summary>Breath between one crow ending and an answer starting.</summary>
        public const float AnswerAfter   = 0.8f;
        /// <summary>Random extra wait before an answer, up to this many seconds.</summary>
        public const float AnswerSpread  = 4f;

        /// <summary>
        /// Every array is indexed by clip number from 1, so index 0 of lengths holds 0 and index 0
        /// of syllables holds null.
        /// </summary>
        public sealed class Timing
        {
            public float[] lengths = Array.Empty<float>();
            /// <summary>
            /// One flat array per clip of [start, end, start, end, ...] seconds, one pair per entry
            /// of its "mouth" list.
            /// </summary>
            public float[][] syllables = Array.Empty<float[]>();
            /// <summary>
            /// One array per source bird, holding that bird's clip numbers in rising order; voices
            /// appear in the order their bird is first met.
            /// </summary>
            public int[][] voices = Array.Empty<int[]>();

            /// <summary>
            /// The clip count, because slot 0 of lengths is unused.
            /// </summary>
            public int Count => lengths.Length - 1;

            /// <summary>The clips' own timing - one syllable window list per
            /// call. Missing or unreadable is an error. A Resources asset, so
            /// it exists in every build.</summary>
            public static Timing Load()
            {
                // Resources paths leave out the file extension, so this loads rooster-voice.json.
                var asset = Resources.Load<TextAsset>("Ambience/rooster-voice");
                if (asset == null)
                    throw new InvalidOperationException(
                        "Resources/Ambience/rooster-voice.json is missing. Run unity/tools/audio/build-ambience.py --only \"rooster-*\".");
                return Parse(asset.text);
            }

            public static Timing Parse(string json)
            {
                // Sorted by clip number; two names that parse to the same number keep only the
                // later entry.
                var clips = new SortedDictionary<int, JToken>();
                foreach (var (name, token) in JObject.Parse(json))
                {
                    if (!TryParse(name, out var number))
                        throw new FormatException(
                            "rooster-voice.json: " + name + " is not a rooster clip.");
                    clips[number] = token;
                }
                // A file with no clips, or with only one, is refused here before any arrays are
                // built.
                if (clips.Count < 2)
                    throw new FormatException("rooster-voice.json: a rooster needs at least two clips.");

                // A rooster crows in one of several voices: the clips group by
                // the bird recording their syllables were carved from, in
                // clip order within each voice. A clip with no "bird" does not
                // say which voice it carries - refused.
                var timing = new Timing
                {
                    lengths = new float[clips.Count + 1],
                    syllables = new float[clips.Count + 1][],
                };
                // The position of a bird in this list is its voice index in timing.voices.
                var sources = new List<(string Bird, List<int> Numbers)>();
                // Numbers must run without gaps from 1 to the count: keys 1, 2 and 4 give a count
                // of 3, so clip 3 is reported missing.
                for (int n = 1; n <= clips.Count; n++)
                {
                    if (!clips.TryGetValue(n, out var clip))
                        throw new FormatException("rooster-voice.json: " + ClipName(n) + " is missing.");
                    timing.lengths[n] = clip.Value<float>("length");
                    // Each mouth entry is read as a two-element [start, end] array.
                    var mouth = (JArray)clip["mouth"];
                    var syllables = new float[mouth.Count * 2];
                    for (int s = 0; s < mouth.Count; s++)
                    {
                        syllables[2 * s] = mouth[s][0].Value<float>();
                        syllables[2 * s + 1] = mouth[s][1].Value<float>();
                    }
                    timing.syllables[n] = syllables;
                    string bird = (string)clip["bird"]
                        ?? throw new FormatException("rooster-voice.json: " + ClipName(n) +
                            " needs \"bird\" (its source recording).");
                    // A bird seen for the first time opens a new voice; later clips from it join
                    // that voice.
                    int v = sources.FindIndex(b => b.Bird == bird);
                    if (v < 0) { sources.Add((bird, new List<int>())); v = sources.Count - 1; }
                    sources[v].Numbers.Add(n);
                }
                timing.voices = sources.Select(b => b.Numbers.ToArray()).ToArray();
                return timing;
            }

            /// <summary>A clip's length in seconds, 2 for an unknown number.</summary>
            public float Length(int number)
            {
                // Numbers of 0 or less, or past the last clip, fall back to 2 seconds instead of
                // throwing.
                return number >= 1 && number < lengths.Length ? lengths[number] : 2f;
            }

            /// <summary>The longest clip's length.</summary>
            public float Longest => lengths.Max();

            /// <summary>Whether this clip, <paramref name="into"/> seconds into
            /// it, is carrying a syllable.</summary>
            public bool Sounding(int number, float into)
            {
                // Windows are half-open: a syllable [0.2, 0.6) sounds at 0.2 but not at 0.6.
                if (number < 1 || number >= syllables.Length) return false;
                var w = syllables[number];
                for (int k = 0; k + 1 < w.Length; k += 2)
                    if (into >= w[k] && into < w[k + 1]) return true;
                return false;
            }
        }

        /// <summary>
        /// Cache of built names for clips 1 to 31, so repeated lookups do not format a new string
        /// each time.
        /// </summary>
        static readonly string[] names = new string[32];

        public static string ClipName(int number)
        {
            if (number < 1 || number >= names.Length) return $"{Id}-{number}";
            // A ref into the array, so the first call stores the string that later calls return.
            ref string name = ref names[number];
            return name ?? (name = $"{Id}-{number}");
        }

        /// <summary>
        /// Accepts only "rooster-crow-" followed by an integer of at least 1: "rooster-crow-0" and
        /// "rooster-crow-x" both return false.
        /// </summary>
        public static bool TryParse(string clip, out int number)
        {
            number = 0;
            return clip != null
                && clip.StartsWith(Id + "-", StringComparison.Ordinal)
                && int.TryParse(clip.Substring(Id.Length + 1), out number)
                && number >= 1;
        }

        /// <summary>The cocks, and each one's voice and pitch - fixed at
        /// construction, so a bird keeps its own throat between crows.</summary>
        public readonly int[] Roosters;
        /// <summary>
        /// Parallel to Roosters: the index into timing.voices of each rooster's voice.
        /// </summary>
        readonly int[] voiceOf;
        public readonly float[] Pitch;

        readonly ChickenFlock flock;
        readonly Timing timing;
        readonly uint seed;
        /// <summary>
        /// Seconds back from t within which a slot's crow can still be under way: the longest clip
        /// plus 0.5 plus one slot. A longest clip of 4 s gives 13.5.
        /// </summary>
        readonly double reach;

        public List<string> Log;

        public Timing Clips => timing;

        /// <summary>Memo of each rooster's own crow per slot, and of each
        /// answer per heard crow, valid while the activity is unchanged.</summary>
        readonly Dictionary<(int Rooster, long Window), (float Activity, bool Own, Crow Crow)> owns
            = new Dictionary<(int Rooster, long Window), (float Activity, bool Own, Crow Crow)>();
        /// <summary>
        /// Keyed by the heard crow's chicken and exact start time, so each heard crow gets its own
        /// memo entry.
        /// </summary>
        readonly Dictionary<(int Listener, int Heard, double Start), (float Activity, bool Answered, Crow Crow)>
            answers = new Dictionary<(int Listener, int Heard, double Start), (float Activity, bool Answered, Crow Crow)>();

        /// <summary>Who, if anyone, rings out each window's silent slot - the
        /// answer depends on every cock's own crow, so it is memoised per
        /// window rather than recomputed per listener per query.</summary>
        readonly Dictionary<long, (bool Filled, int Rooster, long Slot, Crow Crow)> fills
            = new Dictionary<long, (bool Filled, int Rooster, long Slot, Crow Crow)>();

        /// <summary>
        /// A draw that depends only on the seed, the chicken, the slot split into its low and high
        /// 32 bits, and the salt; each salt below gives an independent roll for the same chicken
        /// and slot.
        /// </summary>
        float Unit(int chicken, long slot, uint salt) =>
            (float)AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(seed ^ 0xC40Bu,
                unchecked((uint)(chicken * unchecked((int)0x9E3779B1u))) ^ (uint)slot,
                (uint)(slot >> 32), salt));

        /// <summary>
        /// The single pending forced crow; a new Force replaces any earlier one.
        /// </summary>
        Crow? forced;

        public RoosterVoice(ChickenFlock flock, Timing timing, uint seed)
        {
            this.flock = flock ?? throw new ArgumentNullException(nameof(flock));
            this.timing = timing ?? throw new ArgumentNullException(nameof(timing));
            this.seed = seed;
            // Holds flock indices. Everywhere else in this class, r is a position in this array,
            // while chicken and crow.chicken are flock indices.
            Roosters = Enumerable.Range(0, flock.Count)
                .Where(i => flock.Look(i).IsRooster && !flock.UsesLive(i) && !flock.Roams(i))
                .ToArray();
            voiceOf = new int[Roosters.Length];
            Pitch = new float[Roosters.Length];
            // A seeded offset, so voices are dealt in turn from a random start: with 3 voices and
            // start 2, the roosters get voices 2, 0, 1, 2 and so on.
            int start = (int)(Unit(0, 0L, 0x5EEDu) * timing.voices.Length);
            for (int i = 0; i < Roosters.Length; i++)
            {
                voiceOf[i] = (start + i) % timing.voices.Length;
                // 0.96 plus 0.08 times a per-chicken draw: a draw of 0.5 gives 1.0.
                Pitch[i] = 0.96f + 0.08f * Unit(Roosters[i], 0L, 0x917Cu);
            }
            // Longest clip plus half a second plus one slot; Current's backward search starts this
            // far before t.
            this.reach = timing.Longest + 0.5f + 9d;
        }

        /// <summary>How much crowing there is at this hour, read off the sun's
        /// altitude: in the morning none before it is 6 degrees below the
        /// horizon, <see cref="Dawn"/> through twilight, easing to 1 as the sun
        /// climbs; in the afternoon fading out as the sun sets.</summary>
        public static float Activity(float hour)
        {
            // Converts the sun direction's vertical component to degrees; the clamp keeps Asin
            // inside its domain.
            float altitude = Mathf.Asin(Mathf.Clamp(
                SiteLighting.SunDirection(hour).y, -1f, 1f)) * Mathf.Rad2Deg;
            // Morning: below -6 degrees there is no crowing; at -6 degrees activity is 2.5, at +6
            // degrees it is 1.75, and from +12 degrees it is 1.
            if (Mathf.Repeat(hour, 24f) < 12f)
                return altitude >= -6f ? Mathf.Lerp(Dawn, 1f, Mathf.Clamp01(altitude / 12f)) : 0f;
            // Afternoon: 1 while the sun is up, 0.5 at -1 degree, and 0 from -2 degrees down.
            return Mathf.Clamp01((altitude + 2f) / 2f);
        }

        /// <summary>Whether this cock may, starting at <paramref name="start"/>,
        /// give itself the crow's whole duration: grazing or perching, not
        /// sitting, with the run-up and the aftermath inside its segment, and
        /// on its own schedule throughout.</summary>
        bool Fits(int chicken, double start, float length)
        {
            // The crow must fall in the segment that holds its start; a crow that would cross into
            // the next segment is refused.
            var seg = flock.SegmentAt(chicken, start);
            if (seg.kind != ChickenFlock.Kind.Graze && seg.kind != ChickenFlock.Kind.Perch)
                return false;
            if ((seg.marks & ChickenFlock.Marks.Sit) != 0) return false;
            // Half a second of margin on both sides: in a segment [100, 120] a 3-second crow may
            // start only between 101.7 and 116.5.
            if (start - RunUp < seg.start + 0.5d || start + length + 0.5d > seg.end)
                return false;
            return flock.OnOwnSchedule(chicken, start - RunUp, start + length);
        }

        bool Own(int r, long k, float activity, out Crow crow)
        {
            // The cached result counts only for exactly the same activity; any other value
            // recomputes and overwrites the entry.
            if (owns.TryGetValue((r, k), out var cached) && cached.Activity == activity)
            { crow = cached.Crow; return cached.Own; }
            bool own = OwnNow(r, k, activity, out crow);
            // The whole memo is dropped past 4096 entries to bound its size; entries are rebuilt
            // on demand.
            if (owns.Count > 4096) owns.Clear();
            owns[(r, k)] = (activity, own, crow);
            return own;
        }

        bool OwnNow(int r, long k, float activity, out Crow crow)
        {
            crow = default;

            // At zero activity nothing crows, not even the silence filler.
            if (activity <= 0) return false;

            // This cock's own draw.
            if (Chosen(r, k, activity, out crow)) return true;

            // ...and the slot that ends a window nobody rolled for at all.
            if (activity < 1f) return false;
            // Floor keeps negative slots in the right window: slot 27 is in window 2 (slots 26 to
            // 38), and slot -1 is in window -1. The filler is found at activity 1 and returned
            // only for its one rooster and slot, and only when activity is at least 1.
            var (filled, ringer, ringShut, ringing) = FillOf((long)Math.Floor((double)k / FillSlots));
            if (!filled || ringer != r || ringShut != k) return false;
            crow = ringing;
            return true;
        }

        /// <summary>The crow this cock would give slot <paramref name="k"/>,
        /// without asking whether it is chosen.</summary>
        Crow Plan(int r, long k)
        {
            // The plan is a pure function of the rooster and slot; Chosen, FillOf and the walls
            // check all read the same crow from it.
            int chicken = Roosters[r];
            int[] lines = timing.voices[voiceOf[r]];
            // A draw of exactly 1 would index past the end, so Math.Min clamps it to the last
            // clip.
            int number = lines[Math.Min(lines.Length - 1, (int)(Unit(chicken, k, 3) * lines.Length))];
            float length = timing.Length(number);
            // The start falls 0.3 s into the slot plus a draw times the room left: in slot 10 with
            // a 3-second clip, it lies between 90.3 and 95.0, so the crow ends by 98.0. Clips
            // longer than 7.7 s always start 0.3 s in.
            return new Crow
            {
                chicken = chicken,
                number = number,
                start = k * Slot + 0.3d + Unit(chicken, k, 4) * Math.Max(0d, Slot - length - 1.3d),
                length = length,
                clap = Unit(chicken, k, 5) < 0.4f,
            };
        }

        bool Chosen(int r, long k, float activity, out Crow crow)
        {
            crow = default;
            int chicken = Roosters[r];
            // For slot 25, 225 / 90 = 2.5, so bout 2. Salt 1 differs from the per-slot salts, so
            // the bout roll is independent of the slot rolls.
            long bout  = (long)Math.Floor(k * Slot / Window);
            bool inBout = Unit(chicken, bout, 1) < Mathf.Min(0.9f, BoutChance * activity);
            float chance = inBout ? InBout : Mathf.Min(0.5f, Single * activity);
            // Planned before the roll because the wall check reads the segment at the planned
            // start.
            var plan = Plan(r, k);

            // A cock on a wall gets at least the wall's chance.
            if ((flock.SegmentAt(chicken, plan.start).marks & ChickenFlock.Marks.Wall) != 0)
                chance = Mathf.Max(chance, OnWall * Mathf.Min(1f, activity));

            // A winning roll still fails when the crow does not fit the cock's current activity
            // segment.
            if (Unit(chicken, k, 2) >= chance || !Fits(chicken, plan.start, plan.length))
                return false;

            plan.why = inBout ? "a bout" : "a single crow";
            crow = plan;
            return true;
        }

        /// <summary>Who fills window <paramref name="window"/> when no rooster
        /// was chosen in any of its slots: the (cock, slot) with the lowest
        /// draw whose crow fits. Memoised - the search reads every cock's
        /// every slot and every cock asks.</summary>
        (bool Filled, int Rooster, long Slot, Crow Crow) FillOf(long window)
        {
            // Memoised per window regardless of activity: the search below always runs at activity
            // 1.
            if (fills.TryGetValue(window, out var cached)) return cached;

            var answer = (Filled: false, Rooster: 0, Slot: 0L, Crow: default(Crow));
            long first = window * FillSlots;
            bool silent = true;
            // Every rooster's every slot is checked at activity 1; the loop stops at the first
            // chosen crow, and then the window gets no filler.
            for (long k = first; silent && k < first + FillSlots; k++)
                for (int r = 0; silent && r < Roosters.Length; r++)
                    silent = !Chosen(r, k, 1f, out _);
            if (silent)
            {
                // Lowest draw first.
                var order = new List<(float Draw, int Rooster, long Slot)>();
                // Draws for every rooster and slot pair, with a salt of their own, kept apart from
                // the Chosen rolls.
                for (long k = first; k < first + FillSlots; k++)
                    for (int r = 0; r < Roosters.Length; r++)
                        order.Add((Unit(Roosters[r], k, 0xF111u), r, k));
                // Ties on the draw fall to the lower rooster, then the lower slot, so the order is
                // the same on every run.
                order.Sort((a, b) => a.Draw != b.Draw ? a.Draw.CompareTo(b.Draw)
                    : a.Rooster != b.Rooster ? a.Rooster.CompareTo(b.Rooster)
                    : a.Slot.CompareTo(b.Slot));
                foreach (var (_, r, k) in order)
                {
                    var plan = Plan(r, k);
                    // Pairs whose crow does not fit are skipped; if none fit, the window stays
                    // silent and unfilled.
                    if (!Fits(plan.chicken, plan.start, plan.length)) continue;
                    plan.why = "a crow ending a silence";
                    answer = (true, r, k, plan);
                    break;
                }
            }

            // Dropped wholesale past 1024 windows; FillOf recomputes any window again on demand.
            if (fills.Count > 1024) fills.Clear();
            fills[window] = answer;
            return answer;
        }

        /// <summary>Whether this listener crows over <paramref name="heard"/>.
        /// Memoised per (listener, heard crow), invalidated by activity.</summary>
        bool Answer(int r, Crow heard, float activity, out Crow crow)
        {
            // The heard start is compared exactly, so the key matches only the same crow from the
            // same planning path.
            var key = (r, heard.chicken, heard.start);
            if (answers.TryGetValue(key, out var cached) && cached.Activity == activity)
            { crow = cached.Crow; return cached.Answered; }
            bool answered = AnswerNow(r, heard, activity, out crow);
            if (answers.Count > 4096) answers.Clear();
            answers[key] = (activity, answered, crow);
            return answered;
        }

        /// <summary>The answer, unless this cock would already be answering an
        /// earlier crow from another rooster with an answer that overlaps
        /// this one.</summary>
        bool AnswerNow(int r, Crow heard, float activity, out Crow crow)
        {
            // Every other rooster is checked, including the heard one's own earlier crows. If this
            // cock would also answer an earlier crow with an overlapping reply, the later answer
            // is dropped and the earlier crow wins.
            if (!Answers(r, heard, activity, out crow)) return false;
            for (int other = 0; other < Roosters.Length; other++)
            {
                if (other == r) continue;
                // Goes far enough back to cover any earlier crow whose answer could still reach
                // this one: the full answer delay, the longest clip twice, the run-up and one more
                // second.
                long lo = (long)Math.Floor((crow.start - AnswerAfter - AnswerSpread - timing.Longest
                    - RunUp - 1.0d - timing.Longest) / Slot);
                // Only rivals that started no later than the heard crow are considered.
                long hi = (long)Math.Floor(heard.start / Slot);
                for (long k = lo; k <= hi; k++)
                {
                    if (!Own(other, k, activity, out var rival) || rival.start > heard.start) continue;
                    // At the same instant, only a lower-numbered chicken's
                    // crow counts as the earlier one.
                    if (rival.start == heard.start && rival.chicken >= heard.chicken)
                        continue;
                    // Overlap test with each answer's span extended 2.2 s early (run-up plus one
                    // second): answers at 100 and 102, each 3 s long, collide.
                    if (Answers(r, rival, activity, out var rivalAnswer)
                        && rivalAnswer.start - RunUp - 1d < crow.start + crow.length
                        && crow.start - RunUp - 1d < rivalAnswer.start + rivalAnswer.length)
                        return false;
                }
            }
            return true;
        }

        /// <summary>Answer(r, heard) without the sibling check - the check
        /// asks this for every rival, and must not recurse through every
        /// rooster's answers.</summary>
        bool Answers(int r, Crow heard, float activity, out Crow crow)
        {
            crow = default;
            int chicken = Roosters[r];
            // A cock never answers itself.
            if (chicken == heard.chicken) return false;

            // The roll is made per slot of the heard crow and salted with the heard chicken, so
            // each crowing neighbour gets its own 45% roll.
            long slot = (long)Math.Floor(heard.start / Slot);
            if (Unit(chicken, slot, (uint)(0xA45E ^ heard.chicken)) >= AnswerChance) return false;
            // Only a cock near the one that crowed can hear it.
            if (Vector2.Distance(flock.Normal(chicken, heard.start).position,
                    flock.Normal(heard.chicken, heard.start).position) > AnswerMeters)
                return false;

            // Drawn from this cock's own voice, with salts distinct from its own-crow plan.
            var lines = timing.voices[voiceOf[r]];
            int number = lines[Math.Min(lines.Length - 1,
                (int)(Unit(chicken, slot, 0xA460u) * lines.Length))];
            float length = timing.Length(number);
            // The answer waits 0.8 s plus up to 4 s after the heard crow ends: a crow at 100
            // lasting 3 s is answered between 103.8 and 107.8.
            double start = heard.start + heard.length + AnswerAfter
                + Unit(chicken, slot, 0xA461u) * AnswerSpread;
            if (!Fits(chicken, start, length)) return false;
            // No answer that would overlap this cock's own crows.
            for (long k = (long)Math.Floor((start - Slot - RunUp) / Slot);
                 k <= (long)Math.Floor((start + length + Slot) / Slot); k++)
                if (Own(r, k, activity, out var own) && own.start - RunUp - 1d < start + length
                    && start - RunUp - 1d < own.start + own.length)
                    return false;

            // Answers never carry a clap, unlike own crows, which clap 40% of the time.
            crow = new Crow
            {
                chicken = chicken, number = number, start = start, length = length,
                clap = false, why = "an answer",
            };
            return true;
        }

        /// <summary>Starts <paramref name="clip"/> on the cock nearest
        /// <paramref name="near"/> after a run-up (the drawer's Crow-Now).
        /// Fails when the name is not a rooster clip, the number is past the
        /// last clip, or there is no cock to crow at all.</summary>
        public bool Force(string clip, double now, Vector2 near)
        {
            // TryParse already rejects numbers below 1; numbers above the clip count are rejected
            // here. Neither activity nor Fits is checked.
            if (!TryParse(clip, out int number) || number > timing.Count
                || Roosters.Length == 0) return false;
            // The nearest cock by squared distance at now; on a tie, OrderBy keeps the first in
            // Roosters order.
            int chicken = Roosters
                .OrderBy(c => (flock.Normal(c, now).position - near).sqrMagnitude)
                .First();
            forced = new Crow
            {
                chicken = chicken, number = number, start = now + RunUp,
                length = timing.Length(number), clap = true, why = "the Dev tools",
                local = true,
            };
            return true;
        }

        /// <summary>Lifts a forced crow, if one was pending.</summary>
        public void Cancel() => forced = null;

        /// <summary>Whether <paramref name="crow"/> is the forced one.</summary>
        public bool Forces(Crow crow)
        {
            // Matches on chicken and exact start only, so a crow from the schedule that shares
            // both also counts as forced.
            return forced.HasValue && forced.Value.chicken == crow.chicken
                && forced.Value.start == crow.start;
        }

        /// <summary>The crow in progress at <paramref name="t"/> for this
        /// cock, if any - a forced one first, then its own, else one it is
        /// answering.</summary>
        public Crow? Current(int r, double t, float activity)
        {
            // The forced crow is returned whenever its Showing holds at t, even at zero activity.
            if (forced.HasValue && forced.Value.chicken == Roosters[r]
                && forced.Value.Showing(t))
                return forced.Value;

            if (activity <= 0) return null;
            // The own slots that can still be sounding at t, then any
            // neighbour's call this cock could be answering.
            for (long k = (long)Math.Floor((t - reach) / Slot);
                 k <= (long)Math.Floor((t + RunUp) / Slot); k++)
                if (Own(r, k, activity, out var crow) && crow.Showing(t)) return crow;
            for (int other = 0; other < Roosters.Length; other++)
            {
                if (other == r) continue;
                // Answers start at least AnswerAfter after a heard crow ends, so crows starting
                // later than this bound are skipped.
                double hi = t + RunUp - AnswerAfter;
                // Goes back far enough for a heard crow whose answer, with the full delay and the
                // longest clip, could still cover t.
                long lo = (long)Math.Floor((t - reach - AnswerAfter - AnswerSpread
                    - timing.Longest) / Slot);
                for (long k = lo; k <= (long)Math.Floor(hi / Slot); k++)
                {
                    // Only other roosters' own crows are answered, never their answers, so answer
                    // chains do not form.
                    if (!Own(other, k, activity, out var crow)) continue;
                    if (Answer(r, crow, activity, out var answer) && answer.Showing(t))
                        return answer;
                }
            }
            return null;
        }

        /// <summary>Every crow of this cock, its own and its answers, that
        /// starts from <paramref name="from"/> up to <paramref name="to"/>,
        /// in order of start.</summary>
        public List<Crow> Between(int r, double from, double to, float activity)
        {
            var result = new List<Crow>();
            // Own crows count when their start falls in [from, to); the slot walk covers every
            // slot that could hold such a start.
            for (long k = (long)Math.Floor(from / Slot); k <= (long)Math.Floor(to / Slot); k++)
                if (Own(r, k, activity, out var crow) && crow.start >= from && crow.start < to)
                    result.Add(crow);
            for (int other = 0; other < Roosters.Length; other++)
            {
                if (other == r) continue;
                // A neighbour's call this far back can still be answered
                // inside the span.
                long lo = (long)Math.Floor((from - timing.Longest - AnswerAfter
                    - AnswerSpread) / Slot);
                for (long k = lo; k <= (long)Math.Floor(to / Slot); k++)
                    if (Own(other, k, activity, out var crow)
                        && Answer(r, crow, activity, out var answer)
                        && answer.start >= from && answer.start < to)
                        result.Add(answer);
            }
            // Own crows and answers from each neighbour are gathered separately, so one final sort
            // by start puts them in order.
            result.Sort((a, b) => a.start.CompareTo(b.start));
            return result;
        }
    }
}
