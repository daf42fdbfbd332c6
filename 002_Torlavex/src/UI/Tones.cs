/*
 * Makes the game's interface sounds. A job plays one of several recorded takes, or a generated
 * tone when it has none. Clicks, the level-up bell, the ribbon flutter, chords and plain tones are
 * built sample by sample into short clips. Every sound marks the frame it was asked for in, so a
 * click asked for in that same frame stays silent. The counters rise whether or not SoundOn is
 * set. All playback goes through one flat AudioSource made on first use and kept across scene
 * loads, plus four extra sources on the same object for the fertiliser's pitched run, and
 * generated clips are destroyed shortly after they finish.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Torlavex.Play;

namespace Torlavex.UI
{
    /// <summary>
    /// One short tone, from our own piece of code. We draw the
    /// wave ourselves.
    /// </summary>
    public static class Tones
    {
        /// <summary>Whether any sound is played; the counters
        /// count either way.</summary>
        public static bool   SoundOn;
        /// <summary>
        /// The single flat source, made by Source on first need; every one-shot plays on it, and
        /// the run sources are added to its object.
        /// </summary>
        static AudioSource       source;

        // Samples a second in every generated clip.
        const int SampleRate = 44100;

        // The tone each job sounds when it has no recording: its
        // frequency and its length.
        public static (float frequency, float seconds) JobTone(JobVerb verb)
        {
            // Reached only when JobClipStem gives null; Play turns the pair into a note that
            // swells in and then decays to silence.
            switch (verb)
            {
                case JobVerb.Plant:     return (frequency: 660, seconds: 0.07f);
                case JobVerb.Raze:      return (frequency: 330, seconds: 0.08f);
                case JobVerb.Fertilize: return (frequency: 880, seconds: 0.06f);
                default:                return (frequency: 520, seconds: 0.07f);
            }
        }

        // How many takes of each job the game carries, and so
        // how many clip names the picker below rolls between.
        public const int JobClipTakes = 3;

        // When a job has a real recording, we hear that instead
        // of any tone.
        public static string JobClipStem(JobVerb verb)
        {
            // Null here is what sends Job to the generated tone; a stem named here must have takes
            // stem-1 up to stem-JobClipTakes under Resources/Sounds.
            switch (verb)
            {
                case JobVerb.Raze:      return "action-raze";
                case JobVerb.Plant:     return "action-plant";
                case JobVerb.Fertilize: return "action-fertilize";
                case JobVerb.Collect:   return "action-collect";
                default:                return null;
            }
        }

        // Which take the job just played, without the file's
        // extension -- or null when the job has no recording
        // and the generated tone stands in.
        public static string LastJobClip { get; private set; }

        // The take last heard for each job, and the picker the
        // next one is taken from.
        static readonly Dictionary<JobVerb, int> lastTake
            = new Dictionary<JobVerb, int>();
        /// <summary>
        /// Shared by every job and created without a seed, so the order of takes differs from run
        /// to run.
        /// </summary>
        static readonly System.Random takePicker
            = new System.Random();

        /// <summary>
        /// Loaded takes by name, filled on first play; an entry found null is loaded again, so a
        /// missing take is looked for, and warned of, on every job that picks it.
        /// </summary>
        static readonly Dictionary<string, AudioClip> jobClips
            = new Dictionary<string, AudioClip>();

        // The pitch the last job's recording was set to: 1 (a
        // recording at its own speed), but for the fertiliser's,
        // which climbs a semitone for each tug of a run.
        public static float LastJobPitch { get; private set; } = 1f;

        // The fertiliser's sound: a run of tugs rises the scale
        // a semitone for each taken within a couple of seconds
        // of the last, and a bottom one is said with the scale
        // back at its first. Each tug is played at a slightly
        // different pitch from the tug before, and a little
        // softer by a random amount.
        static readonly SoundRun fertilizeRun = new SoundRun(new System.Random());
        /// <summary>
        /// Filled slot by slot by RunSource, so up to four tugs can ring over each other.
        /// </summary>
        static readonly AudioSource[] runSources = new AudioSource[4];

        /// <summary>
        /// One kind of repeated sound, climbing in semitones
        /// while the player keeps taking it. Separate from
        /// Tones, so it can be tested on its own.
        /// </summary>
        public sealed class SoundRun
        {
            // The scatter, to each side of the scale.
            public const float PitchSpread = 0.04f;
            // The most, in decibels, a sound's volume is turned
            // down at random.
            public const float VolumeDropDb = 2f;
            /// <summary>
            /// The run stops climbing here, five semitones above its first tug.
            /// </summary>
            public const int   StepCap = 5;
            /// <summary>
            /// Seconds between tugs that still count as one run; a longer gap starts again at step
            /// 0.
            /// </summary>
            public const double RunPause = 2.5;

            // A step up the run sounds at least this far above the
            // one before: a quarter tone.
            public static readonly float MinRise = Mathf.Pow(2f, 1f / 24f);

            /// <summary>
            /// Passed in by the caller, so a test can hand over a seeded generator and get the same
            /// pitches every time.
            /// </summary>
            readonly System.Random random;
            int    step = -1;
            /// <summary>
            /// At negative infinity the first gap is infinite, so the first call always lands on
            /// step 0.
            /// </summary>
            double lastAt = double.NegativeInfinity;
            float  lastPitch = 1f;

            public SoundRun(System.Random random)
            {
                this.random = random;
            }

            /// <summary>The step being marked: 0, 1, ... Rises
            /// one for each taking within RunPause of the last,
            /// to StepCap; any other time goes back to 0. -1,
            /// before any have been heard.</summary>
            public int Step { get { return step; } }

            /// <summary>The pitch, and the volume as a multiple
            /// of the one asked for, to sound this one at, taken
            /// at the time now.</summary>
            public (float pitch, float volume) Next(double now)
            {
                int before = step;
                // Tugs at 0, 1 and 2 s give steps 0, 1 and 2; a sixth and seventh quick tug both
                // stay at 5; a tug 3 s after the last goes back to 0.
                step = (now - lastAt <= RunPause) ? Mathf.Min(step + 1, StepCap) : 0;
                // The semitone ratio times a scatter of up to 4% each way: step 2 gives 2^(2/12) ≈
                // 1.122, landing anywhere from about 1.078 to 1.167.
                float pitch = Mathf.Pow(2f, step / 12f)
                            * (1f + PitchSpread * (float)(random.NextDouble() * 2d - 1d));
                // A step up the run never sounds lower than the
                // step before it: MinRise above it, at least.
                if (step > before && before >= 0)
                {
                    // Scatter alone could put step 1 under step 0 (0.96 × 1.059 ≈ 1.017, below
                    // 1.04), so the pitch is raised to at least lastPitch × MinRise ≈ lastPitch ×
                    // 1.029. At StepCap the step does not rise, so no floor applies there.
                    pitch = Mathf.Max(pitch, lastPitch * MinRise);
                }
                // A drop of 0 to VolumeDropDb decibels, that is a factor from 1 down to 10^(−0.1)
                // ≈ 0.794.
                float volume = Mathf.Pow(10f, -VolumeDropDb * (float)random.NextDouble() / 20f);
                lastAt = now;
                lastPitch = pitch;
                return (pitch, volume);
            }
        }

        /// <summary>
        /// Counts the job, marks the frame, picks a take and, for the fertiliser, advances the run,
        /// all before SoundOn is checked. LastJobClip, LastJobPitch and the run's step therefore
        /// move even with sound off, and tests can read them.
        /// </summary>
        public static void Job(JobVerb verb, float volume = 1f)
        {
            JobTones++;
            soundFrame = Time.frameCount;

            string stem = JobClipStem(verb);

            // A job with no recording sounds its tone instead.
            if (stem == null) {
                // Null tells readers of LastJobClip that the generated tone stood in.
                LastJobClip = null;
                var (frequency, seconds) = JobTone(verb);
                Play(frequency, seconds, volume);
                return;
            }

            // The pick avoids the job's last take whenever it
            // can, so the same take never comes twice in a row.
            int take = takePicker.Next(JobClipTakes - 1);
            // With a last take known, Next(2) gives 0 or 1, and any pick at or past the last is
            // pushed up one. With last 1, a 0 stays 0 and a 1 becomes 2, so the pick is even
            // between the two other takes.
            if (lastTake.TryGetValue(verb, out int last) && take >= last)
            {
                take++;
            }
            else if (!lastTake.ContainsKey(verb))
            {
                // The first time a job is heard, any of the takes may come.
                take = takePicker.Next(JobClipTakes);
            }
            lastTake[verb] = take;
            // Takes are numbered from 1 in names: take 0 of the raze is action-raze-1.
            LastJobClip = stem + "-" + (take + 1);

            // The fertiliser's run sets the pitch and a volume
            // scale; every other job is heard as recorded.
            float pitch = 1f;
            float scale = 1f;
            if (verb == JobVerb.Fertilize)
            {
                // Real time since startup, so the gaps that make up a run are measured unaffected
                // by Time.timeScale.
                var next = fertilizeRun.Next(Time.realtimeSinceStartupAsDouble);
                pitch = next.pitch;
                scale = next.volume;
            }
            LastJobPitch = pitch;

            // The take, pitch and run step are already decided here; only playback is skipped.
            if (!SoundOn || volume <= 0f) return;

            if (!jobClips.TryGetValue(LastJobClip, out AudioClip clip) || clip == null)
            {
                jobClips[LastJobClip] = clip = Resources.Load<AudioClip>("Sounds/" + LastJobClip);
            }
            if (clip == null)
            {
                Debug.LogWarning("Job sound: Resources/Sounds/" + LastJobClip + " is missing");
                return;
            }
            if (verb != JobVerb.Fertilize)
            {
                // Every other job shares the one source as a one-shot at its own pitch.
                Source().PlayOneShot(clip, Mathf.Clamp01(volume));
                return;
            }

            // The fertiliser's tug plays on a source of its own,
            // set to the step's pitch, so a tug still sounding
            // keeps the pitch it was made at.
            AudioSource said = RunSource();
            // Each run source keeps its own pitch, so setting it here leaves a tug still playing
            // on another source untouched; Play restarts whatever clip this source held.
            said.pitch = pitch;
            said.clip = clip;
            said.volume = Mathf.Clamp01(volume * scale);
            said.Play();
        }

        /// <summary>The source for the fertiliser's next tug: the
        /// first of four that is not playing, each made when first
        /// needed; with all four playing, the one that has played
        /// longest.</summary>
        static AudioSource RunSource()
        {
            // A slot still null is made on the spot and, being silent, returned at once, so
            // sources are created only as overlapping tugs need them.
            AudioSource oldest = null;
            for (int i = 0; i < runSources.Length; i++)
            {
                if (runSources[i] == null)
                {
                    // Makes sure the holder object exists before the new source is added to it.
                    Source();
                    runSources[i] = source.gameObject.AddComponent<AudioSource>();
                    runSources[i].spatialBlend = 0f;       // played flat
                    runSources[i].playOnAwake  = false;
                }
                if (!runSources[i].isPlaying) return runSources[i];
                // time is the playback position in the source's clip, so the largest belongs to
                // the tug furthest along, which is the one cut off.
                if (oldest == null || runSources[i].time > oldest.time)
                {
                    oldest = runSources[i];
                }
            }
            return oldest;
        }

        /// <summary>How many job sounds have been asked for.</summary>
        public static int JobTones { get; private set; }

        public static void Play(float frequency, float seconds)
        {
            Play(frequency, seconds, 1f);
        }

        static AudioSource Source()
        {
            if (source != null) return source;

            // Made once; DontDestroyOnLoad keeps the holder, and every source on it, alive across
            // scene changes.
            var holder = new GameObject("Interface tones");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            source = holder.AddComponent<AudioSource>();
            source.spatialBlend = 0f;   // played flat, so nothing to point it at
            return source;
        }

        /// <summary>Plays a generated clip once at the given
        /// volume, and lets it go when it has finished.</summary>
        static void PlayOnce(AudioClip clip, float seconds, float volume)
        {
            // Volume is clamped to 0..1 before it reaches the one-shot.
            Source().PlayOneShot(clip, Mathf.Clamp01(volume));
            // Destroyed after running, or every generated sound
            // is still in memory.
            UnityEngine.Object.Destroy(clip, seconds + 0.5f);
        }

        /// <summary>
        /// Loads the named clip from Resources/Sounds on each call and plays it at full one-shot
        /// volume; a missing name plays nothing and logs nothing. The frame is marked even with
        /// sound off.
        /// </summary>
        public static void Sound(string name)
        {
            soundFrame = Time.frameCount;
            if (!SoundOn) return;
            var clip = Resources.Load<AudioClip>("Sounds/" + name);
            if (clip != null) Source().PlayOneShot(clip);
        }

        public const string ClickClip       = "ui-click";
        public const string SoftClickClip   = "ui-click-soft";

        /// <summary>How many clicks of each kind have been made,
        /// counted whether or not sound is on.</summary>
        public static int Clicks     { get; private set; }
        public static int SoftClicks { get; private set; }

        /// <summary>The frame of the last click.</summary>
        public static int LastClickFrame { get; private set; } = -1;
        /// <summary>
        /// clickFrame stops a second click within one frame; soundFrame, set by every other sound,
        /// stops a click in a frame that already has a sound.
        /// </summary>
        static int clickFrame = -1, soundFrame = -1;

        static AudioClip clickClip, softClickClip;
        static bool      clickMissing, softClickMissing;

        public static void Click(bool soft = false)
        {
            int frame = Time.frameCount;
            // Checked before counting, so a click that stays silent for this reason leaves Clicks
            // and SoftClicks unchanged.
            if (frame == clickFrame || frame == soundFrame) return;
            clickFrame = frame;
            if (soft) SoftClicks++; else Clicks++;
            LastClickFrame = frame;

            if (!SoundOn) return;

            var clip = soft ? LoadClick(ref softClickClip, ref softClickMissing, SoftClickClip)
                            : LoadClick(ref clickClip,     ref clickMissing,     ClickClip);
            if (clip != null) Source().PlayOneShot(clip);
        }

        /// <summary>
        /// Caches through the ref fields: a found clip is kept, and a missing one is flagged so
        /// that Resources is not asked again.
        /// </summary>
        static AudioClip LoadClick(ref AudioClip clip, ref bool missing, string name)
        {
            if (clip == null && !missing)
            {
                clip = Resources.Load<AudioClip>("Sounds/" + name);
                missing = clip == null;
                if (missing)
                {
                    // A missing clip is warned of once, and not
                    // looked for again.
                    Debug.LogWarning("Click sound: Resources/Sounds/" + name + " is missing");
                }
            }
            return clip;
        }

        public static void Play(float frequency, float seconds, float volume)
        {
            // Marks the frame, so a click asked for in the same
            // frame stays silent.
            soundFrame = Time.frameCount;
            if (!SoundOn || volume <= 0f) return;

            // 20 ms of silence is added after the note: 0.07 s gives ceil(0.09 × 44100) = 3969
            // samples.
            int n = Mathf.CeilToInt((seconds + 0.02f) * SampleRate);
            var data = new float[n];

            // Floored, so the curve ends rather than trailing
            // off into a click.
            const float Floor = 0.0001f;
            // The wave's own peak; the volume is the source's.
            const float Peak = 0.045f;
            // A 12 ms swell in.
            const float Attack = 0.012f;

            for (int i = 0; i < n; i++)
            {
                // The envelope rises exponentially from Floor to Peak over Attack, then falls
                // exponentially back to Floor exactly at seconds; both parts meet at Peak when t
                // equals Attack. The tail after seconds is zero, and Max(0.001) keeps the fall's
                // divisor positive for notes no longer than Attack.
                float t = i / (float)SampleRate;
                // A swell in, as long as needed: starting a
                // note at full level is a click, whatever the
                // end does.
                float env = t < Attack
                    ? Floor * Mathf.Pow(Peak / Floor, t / Attack)
                    : t < seconds
                        ? Peak * Mathf.Pow(Floor / Peak,
                            (t - Attack) / Mathf.Max(0.001f, seconds - Attack))
                        : 0f;
                data[i] = Mathf.Sin(2f * Mathf.PI * frequency * t) * env;
            }

            // Mono and not streamed, at SampleRate; PlayOnce plays it and destroys it half a
            // second after its length.
            var clip = AudioClip.Create("tone " + frequency, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            PlayOnce(clip, seconds, volume);
        }

        /// <summary>How many times the level-up bell has been
        /// asked for.</summary>
        public static int Dings { get; private set; }

        /// <summary>The level-up bell: two struck notes, a fifth
        /// apart and 0.12 s between them, rung down over 1.1 s.</summary>
        public static void Ding()
        {
            // Counted and marked before SoundOn is checked, like the other sounds.
            Dings++;
            int frame = Time.frameCount;
            soundFrame = frame;
            if (!SoundOn) return;

            const float Total = 1.1f;   // what the player hears
            int n = Mathf.CeilToInt(Total * SampleRate);
            var data = new float[n];
            // 1318.5 / 880 ≈ 1.498, a fifth; the second note is struck 0.12 s in.
            var notes = new(float f, float at)[] { (880f, 0f), (1318.5f, 0.12f) };
            foreach (var (f, at) in notes)
            {
                // The second note starts at sample 5292; both ring on to the clip's end and are
                // summed into data.
                int start = Mathf.CeilToInt(at * SampleRate);
                for (int i = start; i < n; i++)
                {
                    float t = i / (float)SampleRate - at;
                    // A linear 4 ms rise, then decay by e^(−7.7t): by 1.1 s the first note is at
                    // about e^(−8.5) ≈ 0.0002 of its peak.
                    float e = 0.05f * Mathf.Min(1f, t / 0.004f) * Mathf.Exp(-t * 7.7f);
                    // The partials at 2 and 2.76 times the note fade faster than the fundamental,
                    // so the bell dulls as it rings.
                    data[i] += e * (Mathf.Sin(2f * Mathf.PI * f * t)
                        + 0.5f * Mathf.Sin(2f * Mathf.PI * f * 2f * t) * Mathf.Exp(-t * 4f)
                        + 0.3f * Mathf.Sin(2f * Mathf.PI * f * 2.76f * t) * Mathf.Exp(-t * 8f));
                }
            }

            var clip = AudioClip.Create("level-up bell", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            PlayOnce(clip, Total, 1f);
        }

        /// <summary>A short ribbon flicked past: filtered noise
        /// pulsing as it passes, with a short low note at its
        /// end. The volume is the caller's.</summary>
        public static int Flutters { get; private set; }
        public static void Flutter(float volume = 1f)
        {
            Flutters++;
            int frame = Time.frameCount;
            soundFrame = frame;
            if (!SoundOn || volume <= 0f) return;

            const float Total = 0.46f;
            int n = Mathf.CeilToInt(Total * SampleRate);
            var data = new float[n];
            // Seeded from the running count, so each flutter's noise differs from the last one,
            // while the n-th flutter of a run is the same every time.
            var rng = new System.Random(Flutters * 7919);
            float lp1 = 0f, lp2 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                float noise = (float)rng.NextDouble() * 2f - 1f;
                // Two one-pole filters: lp1 follows the noise at 0.30 a sample and lp2 follows lp1
                // at 0.04. lp1 − lp2 keeps the band between their cut-offs.
                lp1 += (noise - lp1) * 0.30f;   // low-passed
                lp2 += (lp1 - lp2) * 0.04f;     // band-passed
                // The ribbon pulses 16 times a second at first,
                // slowing as it passes.
                float phase = 2f * Mathf.PI * (16f * t - 7.5f * t * t);
                // At the fourth power, the sine's humps narrow into separate pulses. The phase's
                // rate, 16 − 15t, falls from 16 pulses a second to about 9 by the clip's end at
                // 0.46 s.
                float shade = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(phase), 4f);
                // A 10 ms attack and an exponential tail.
                float env = Mathf.Min(1f, t / 0.010f) * Mathf.Exp(-t * 6.5f);
                // From 0.33 s a 220 Hz note decays at 45 per second, to about e^(−5.85) ≈ 0.003 of
                // its start by the clip's end.
                float u = t - 0.33f;   // a short low note at the end
                float chime = u > 0f
                    ? Mathf.Sin(2f * Mathf.PI * 220f * u) * Mathf.Exp(-u * 45f) * 0.05f
                    : 0f;
                data[i] = (lp1 - lp2) * shade * env * 0.16f + chime;
            }

            var clip = AudioClip.Create("ribbon flutter", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            PlayOnce(clip, Total, volume);
        }

        /// <summary>Several frequencies struck at once and rung down together,
        /// the way a chord sounds. The peak is shared across the
        /// notes, so a chord is no louder than a single note of
        /// its own. Every frequency is pulled by glide by the time
        /// the chord ends.</summary>
        public static void Chord(float[] frequencies, float seconds, float volume,
                                 float glide = 1f)
        {
            soundFrame = Time.frameCount;
            // A null or empty list plays nothing, but the frame was already marked, so a
            // same-frame click still stays silent.
            if (!SoundOn || volume <= 0f || frequencies == null || frequencies.Length == 0)
            {
                return;
            }

            const float Floor = 0.0001f;
            const float Attack = 0.012f;

            // The notes are summed, so the peak is shared among
            // them.
            float peak = 0.0675f / frequencies.Length;

            // The notes are phase-walked rather than computed from
            // the clip time, because gliding one changes that note
            // frame by frame and a clock formula would let the
            // notes drift out of step with each other as the glide
            // built.
            int n = Mathf.CeilToInt((seconds + 0.02f) * SampleRate);
            var data = new float[n];
            // Each note's running phase in radians; all start at 0, so the notes begin in phase.
            var step = new float[frequencies.Length];

            for (int i = 0; i < n; i++)
            {
                float now = i / (float)SampleRate;

                float env = now < Attack
                    ? Floor * Mathf.Pow(peak / Floor, now / Attack)
                    : now < seconds
                        ? peak * Mathf.Pow(Floor / peak,
                            (now - Attack) / Mathf.Max(0.001f, seconds - Attack))
                        : 0f;

                // By the fraction rung: the glide reaches its end
                // as the chord does.
                float pull = Mathf.Lerp(1f, glide, Mathf.Clamp01(now / seconds));

                float sum = 0f;
                for (int k = 0; k < frequencies.Length; k++)
                {
                    // Each sample advances the phase by the gliding frequency. With glide 0.5, a
                    // 440 Hz note sounds at 440 at the start, 330 halfway and 220 from seconds
                    // through the tail.
                    step[k] += 2f * Mathf.PI * frequencies[k] * pull / SampleRate;
                    sum += Mathf.Sin(step[k]);
                }

                data[i] = sum * env;
            }

            var clip = AudioClip.Create("chord", n, 1, SampleRate, false);
            clip.SetData(data, 0);
            PlayOnce(clip, seconds, volume);
        }
    }
}
