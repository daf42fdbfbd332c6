/*
 * Synthesizes short mono chimes by summing decaying sine partials into float buffers, then turns
 * them into Unity audio clips on demand. Synthesize picks a recipe by chime index and seeds a
 * generator from the chime and take, so every take is reproducible. Each note is built through
 * Ring or Rub, then AddMode and AddPartial, and Settled scales the finished buffer to a target
 * loudness. Prepare starts one background task per chime that fills all takes, and Clip polls that
 * task, builds and caches the AudioClip on first request, then drops the raw samples.
 */
using UnityEngine;

namespace Torlavex.Live
{
    public static class PlantGlintChime
    {
        public const int ShippedChime = 6;

        /// <summary>
        /// Position in this array is the chime index used by Synthesize, Prepare and Clip: 0 and 1
        /// have their own recipes, 2 to 4 are brushes, and 5 to 7 are ringing brushes.
        /// </summary>
        public static readonly string[] Chimes =
            { "mark tree", "bell bloom", "brush 3", "brush 5", "brush 7", "ring 10", "ring 12", "ring 14" };

        public const int Rate = 44100;
        /// <summary>
        /// Every recipe indexes six-entry per-take tables, so Takes cannot exceed six.
        /// </summary>
        public const int Takes = 6;

        static readonly int[] BrushBars = { 3, 5, 7 };
        /// <summary>
        /// Target RMS, per chime, of the loudest 0.4 s window after Settled.
        /// </summary>
        static readonly double[] Levels =
            { 0.0205, 0.0215, 0.0215, 0.0215, 0.0215, 0.0215, 0.0215, 0.0215 };

        /// <summary>
        /// One vibration mode of a struck note: Ratio multiplies the note pitch, Gain its level and
        /// Fade its decay rate, and a positive Beat splits it into two partials that many hertz
        /// apart.
        /// </summary>
        readonly struct Mode
        {
            public readonly double Ratio;
            public readonly double Gain;
            public readonly double Fade;
            public readonly double Beat;

            public Mode(double ratio, double gain, double fade, double beat = 0)
            {
                Ratio = ratio;
                Gain = gain;
                Fade = fade;
                Beat = beat;
            }
        }

        /// <summary>
        /// Ringing-brush parameters: Bars struck notes, a base count of Strays, Fade as the
        /// per-second decay rate of the notes, and Reach as the seconds over which strays are
        /// spread after the sweep.
        /// </summary>
        readonly struct RingRecipe
        {
            public readonly int Bars;
            public readonly int Strays;
            public readonly double Fade;
            public readonly double Reach;

            public RingRecipe(int bars, int strays, double fade, double reach)
            {
                Bars = bars;
                Strays = strays;
                Fade = fade;
                Reach = reach;
            }
        }

        /// <summary>
        /// Inharmonic mode set that Ring uses for every struck note; higher modes are quieter and,
        /// through Fade, die faster.
        /// </summary>
        static readonly Mode[] Bar =
        {
            new Mode(1.0, 1.00, 1.0, beat: 0.9),
            new Mode(2.756, 0.26, 1.5),
            new Mode(5.404, 0.05, 2.4),
            new Mode(8.933, 0.02, 3.4)
        };

        static readonly Mode[] Glass =
        {
            new Mode(1.0, 1.00, 1.0, beat: 1.3),
            new Mode(2.32, 0.55, 1.2, beat: 2.1),
            new Mode(4.25, 0.32, 1.6, beat: 3.4),
            new Mode(6.63, 0.16, 2.2, beat: 4.7),
            new Mode(9.38, 0.06, 3.0)
        };

        static readonly RingRecipe[] Rings =
        {
            new RingRecipe(10, 2, 6.0, 0.2),
            new RingRecipe(12, 3, 5.3, 0.28),
            new RingRecipe(14, 4, 4.45, 0.36)
        };

        /// <summary>
        /// AddMode skips any partial above this frequency.
        /// </summary>
        const double TopHz = 16000;
        /// <summary>
        /// AddPartial stops once a partial's envelope falls to this amplitude.
        /// </summary>
        const double Silence = 2e-5;
        const double EndFadeSeconds = 0.12;
        /// <summary>
        /// Seconds of ring added after a brush sweep, and the shortest sweep MarkTree uses.
        /// </summary>
        const double BrushRing = 0.45;

        /// <summary>
        /// Sample buffers per chime and per take. The Prepare task publishes a chime's set only
        /// after all its takes are made, and Clip nulls each take once its clip has the data.
        /// </summary>
        static readonly float[][][] samples = new float[Chimes.Length][][];
        static readonly AudioClip[][] clips = new AudioClip[Chimes.Length][];
        /// <summary>
        /// One synthesis task per chime; a non-null entry means synthesis has started, and the
        /// array also serves as the lock in Prepare.
        /// </summary>
        static readonly System.Threading.Tasks.Task[] making = new System.Threading.Tasks.Task[Chimes.Length];
        static readonly bool[] faultLogged = new bool[Chimes.Length];

        /// <summary>
        /// Seeded from the tick count, so the take order differs between runs.
        /// </summary>
        static readonly TakeOrder takeOrder = new TakeOrder(
            Takes, System.Environment.TickCount);

        public static int NextTake() => takeOrder.Next();

        public static void Prepare(int chime)
        {
            // The lock makes the check and the start one step, so concurrent callers cannot start
            // two tasks for one chime.
            lock (making)
            {
                if (making[chime] != null) return;

                making[chime] = System.Threading.Tasks.Task.Run(() =>
                {
                    var set = new float[Takes][];
                    for (int take = 0; take < Takes; take++) set[take] = Synthesize(chime, take);
                    // Assigned only after the loop, so Clip never sees a partly filled set.
                    samples[chime] = set;
                });
            }
        }

        /// <summary>
        /// Returns null while synthesis is running or after it has failed, so callers must cope
        /// with a missing clip and ask again later. AudioClip creation happens here on the caller's
        /// thread; only sample synthesis runs in the task.
        /// </summary>
        public static AudioClip Clip(int chime, int take)
        {
            Prepare(chime);
            // Prepare guarantees the task exists, so this only checks whether it has finished.
            if (!making[chime].IsCompleted) return null;
            if (making[chime].IsFaulted)
            {
                if (!faultLogged[chime])
                    Debug.LogError($"Plant glint: the {Chimes[chime]} chime failed to make its samples: " +
                                   $"{making[chime].Exception?.GetBaseException()}");
                faultLogged[chime] = true;
                return null;
            }
            if (samples[chime] == null) return null;

            if (clips[chime] == null) clips[chime] = new AudioClip[Takes];
            if (clips[chime][take] == null)
            {
                var samplesNow = samples[chime][take];
                // An empty slot is synthesized again on the calling thread; Synthesize is
                // deterministic, so the result is the same.
                if (samplesNow == null) samplesNow = Synthesize(chime, take);
                var clip = AudioClip.Create(
                    $"glint chime {Chimes[chime]} {take + 1}", samplesNow.Length, 1, Rate, false);
                clip.SetData(samplesNow, 0);
                clips[chime][take] = clip;
                // The buffer is dropped once the clip has its data; later calls return the cached
                // clip.
                samples[chime][take] = null;
            }
            return clips[chime][take];
        }

        /// <summary>
        /// The generator seed depends only on chime and take, so the same pair always yields the
        /// same samples; for chime 3, take 2 the seed is 25079 + 4 * 1009 + 2 * 131 = 29377. Valid
        /// chimes are 0 to 7 and valid takes are 0 to 5.
        /// </summary>
        public static float[] Synthesize(int chime, int take)
        {
            var dice = new System.Random(
                25079 + new[] { 0, 2, 3, 4, 5, 6, 7, 8 }[chime] * 1009 + take * 131);
            switch (chime)
            {
                case 0: return Settled(MarkTree(dice, take), Levels[chime]);
                case 1: return Settled(BellBloom(dice, take), Levels[chime]);
                case 2: case 3: case 4:
                    return Settled(Brush(dice, take, BrushBars[chime - 2]), Levels[chime]);
                // Chimes 5 to 7 map to Rings[0] to Rings[2].
                default: return Settled(RingingBrush(dice, take, Rings[chime - 5]), Levels[chime]);
            }
        }

        /// <summary>
        /// Normalizes by the loudest 0.4 s window rather than by the peak sample. A running sum of
        /// squares over 17640 samples finds the highest window energy, and the gain makes that
        /// window's RMS equal level. The sum is divided by the full window length even when the
        /// buffer is shorter. The array is scaled in place and returned.
        /// </summary>
        static float[] Settled(float[] s, double level)
        {
            const int window = Rate * 2 / 5;
            double sum = 0, loudest = 0;
            for (int i = 0; i < s.Length; i++)
            {
                sum += s[i] * s[i];
                // Subtracts the sample that leaves the window, so sum always covers only the most
                // recent window samples.
                if (i >= window) sum -= s[i - window] * s[i - window];
                loudest = System.Math.Max(loudest, sum);
            }

            double gain = level / System.Math.Sqrt(loudest / window);
            for (int i = 0; i < s.Length; i++) s[i] = (float)(s[i] * gain);
            return s;
        }

        /// <summary>
        /// Builds a rising run of struck bars, followed by a few high strays, in a 1.9 s buffer.
        /// </summary>
        static float[] MarkTree(System.Random dice, int take)
        {
            var s = new float[Rate * 19 / 10];

            // Each take has a starting degree and a count of degrees the run climbs; take must be
            // 0 to 5.
            var shapes = new[] { (4, 10), (5, 11), (6, 9), (3, 11), (5, 10), (4, 11) };
            var shape = shapes[take];

            int count = 16 + dice.Next(6);
            // The sweep lasts 0.45 to 0.8 s and holds 16 to 21 notes.
            double sweep = BrushRing + 0.35 * dice.NextDouble();
            double spacing = sweep / count;

            for (int k = 0; k < count; k++)
            {
                double t = k / (double)(count - 1);
                // Onsets follow t to the power 0.8, so the gaps shrink along the run: 16 notes
                // over 0.6 s give a first gap of about 0.069 s and a last gap of about 0.032 s.
                // Every note but the first is moved by up to 17.5% of the mean spacing.
                double start = sweep * System.Math.Pow(t, 0.8) +
                               (k == 0 ? 0 : spacing * 0.35 * (dice.NextDouble() - 0.5));
                // The degree climbs from the take's start by its span, and 35% of notes move one
                // step up or down.
                int degree = shape.Item1 + (int)System.Math.Round(t * shape.Item2) +
                             (dice.NextDouble() < 0.35 ? dice.Next(3) - 1 : 0);

                // Loudness rises on a quarter sine from 0.2 to full at t = 0.72, then swell eases
                // it down to 0.6 by the last note.
                double rise = 0.2 + 0.8 * System.Math.Sin(System.Math.PI / 2 * System.Math.Min(1, t / 0.72));
                double swell = 1 - 0.4 * Smooth((t - 0.72) / 0.28);

                // The first quarter of the run gets up to 14 ms of extra attack.
                double attack = 0.006 + 0.003 * dice.NextDouble() + 0.014 * (1 - Smooth(t / 0.25));
                Ring(s, start, Pitch(degree, dice), 0.026 * rise * swell * Jitter(dice),
                    attack, 3.0 + 1.6 * t, Bar, dice);
            }

            // Four to six quieter strays follow the sweep near the top of the run, spread over
            // about 0.55 s.
            int strays = 4 + dice.Next(3);
            for (int j = 0; j < strays; j++)
            {
                double t = j / (double)strays;
                Ring(s, sweep + 0.06 + t * 0.55 + 0.05 * dice.NextDouble(),
                    Pitch(shape.Item1 + shape.Item2 - 3 + dice.Next(5), dice),
                    0.012 * (1 - 0.6 * t) * Jitter(dice), 0.007, 3.6, Bar, dice);
            }

            return s;
        }

        static float[] Brush(System.Random dice, int take, int bars)
        {
            // With 5 bars and a draw of 0.5, span = round(4 * 1.275) = 5 and take 0 gives bottom =
            // 10 - round(3) = 7; the clamp keeps bottom plus span at or below 17, so the top
            // degree is 12.
            int span = (int)System.Math.Round((bars - 1) * (1.1 + 0.35 * dice.NextDouble()));
            int bottom = new[] { 10, 9, 11, 9, 10, 11 }[take] - (int)System.Math.Round(0.6 * span);
            span = System.Math.Min(17 - bottom, span);

            double spacing = 0.03 + 0.014 * dice.NextDouble();
            double sweep = spacing * (bars - 1);
            // An exponent below one makes the later gaps shorter, so the run speeds up.
            double hastening = 0.7 + 0.25 * dice.NextDouble();
            var s = new float[(int)((sweep + BrushRing) * Rate)];

            for (int k = 0; k < bars; k++)
            {
                double t = k / (double)(bars - 1);
                // The first and last onsets are exact, so the buffer length computed from sweep
                // holds the whole run.
                double start = sweep * System.Math.Pow(t, hastening) +
                               (k == 0 || k == bars - 1 ? 0 : spacing * 0.3 * (dice.NextDouble() - 0.5));
                // Level in decibels: -12 dB at the first note, rising linearly to 0 dB at t = 0.6,
                // then easing down 4 dB over the last 20%; t = 0 gives 0.251 and t = 1 gives
                // 0.631.
                double level = System.Math.Pow(10, (-12 * (1 - System.Math.Min(1, t / 0.6)) -
                                                    4 * Smooth((t - 0.8) / 0.2)) / 20);
                // The first note gets up to 45 ms of extra attack, shrinking with the square of
                // the remaining run.
                double attack = 0.007 + 0.003 * dice.NextDouble() + 0.045 * (1 - t) * (1 - t);

                // Decay rates of 7.5 to 10.5 per second keep these notes short; AddPartial still
                // fades whatever reaches the end of the buffer.
                Ring(s, start, Pitch(bottom + (int)System.Math.Round(t * span), dice),
                    0.026 * level * Jitter(dice), attack, 7.5 + 3.0 * t, Bar, dice);
            }
            return s;
        }

        /// <summary>
        /// Follows Brush, but with more bars, a narrower pitch span, the recipe's slower decay and
        /// a tail of strays.
        /// </summary>
        static float[] RingingBrush(System.Random dice, int take, RingRecipe recipe)
        {
            int bars = recipe.Bars;
            int span = (int)System.Math.Round((bars - 1) * (0.75 + 0.25 * dice.NextDouble()));
            int bottom = new[] { 10, 9, 11, 9, 10, 11 }[take] - (int)System.Math.Round(0.6 * span);
            span = System.Math.Min(17 - bottom, span);

            double spacing = 0.03 + 0.014 * dice.NextDouble();
            double sweep = spacing * (bars - 1);
            double hastening = 0.7 + 0.25 * dice.NextDouble();
            int strays = recipe.Strays + dice.Next(2);

            // The buffer covers the sweep, the stray reach and 3.4 / Fade seconds of ring; for
            // Rings[0] that last term is 3.4 / 6, about 0.57 s.
            var s = new float[(int)((sweep + 0.09 + recipe.Reach + 3.4 / recipe.Fade) * Rate)];

            for (int k = 0; k < bars; k++)
            {
                double t = k / (double)(bars - 1);
                double start = sweep * System.Math.Pow(t, hastening) +
                               (k == 0 || k == bars - 1 ? 0 : spacing * 0.3 * (dice.NextDouble() - 0.5));
                double level = System.Math.Pow(10, (-12 * (1 - System.Math.Min(1, t / 0.6)) -
                                                    4 * Smooth((t - 0.8) / 0.2)) / 20);
                double attack = 0.007 + 0.003 * dice.NextDouble() + 0.045 * (1 - t) * (1 - t);

                Ring(s, start, Pitch(bottom + (int)System.Math.Round(t * span), dice),
                    0.026 * level * Jitter(dice), attack, recipe.Fade * (1 + 0.25 * t),
                    Bar, dice);
            }

            for (int j = 0; j < strays; j++)
            {
                double t = j / (double)strays;
                double start = sweep + 0.05 + t * recipe.Reach + 0.04 * dice.NextDouble();
                // Later strays are quieter: for Rings[0], one starting 0.25 s after the sweep gets
                // 0.012 * e^-1.05, about 0.0042.
                double level = 0.012 * System.Math.Exp(-0.7 * recipe.Fade * (start - sweep));
                // Degree 17 is the ceiling used throughout. Degree(17) is about 10548 Hz, so every
                // Bar mode above the fundamental exceeds TopHz and is skipped.
                Ring(s, start,
                    Pitch(System.Math.Min(17, bottom + span - 3 + dice.Next(5)), dice),
                    level * Jitter(dice), 0.007, recipe.Fade * 1.15,
                    Bar, dice);
            }

            return s;
        }

        /// <summary>
        /// Builds a rubbed glass tone under a five-note phrase, followed by a shower of high
        /// strays, in a 1.95 s buffer.
        /// </summary>
        static float[] BellBloom(System.Random dice, int take)
        {
            var s = new float[Rate * 195 / 100];

            // One phrase per take. The per-note arrays in the loop are indexed by position in the
            // phrase, so every phrase must have exactly five entries.
            var phrases = new[]
            {
                new[] { 5, 7, 8, 10, 12 }, new[] { 5, 6, 8, 9, 11 }, new[] { 5, 8, 9, 10, 13 },
                new[] { 6, 7, 9, 10, 12 }, new[] { 6, 8, 9, 11, 13 }, new[] { 7, 8, 10, 11, 14 }
            };
            var phrase = phrases[take];

            // Starts at time zero, one degree below the first phrase note.
            Rub(s, 0, Pitch(phrase[0] - 1, dice), 0.012, 0.14, 3.0, dice);

            double onset = 0.09 + 0.02 * dice.NextDouble();
            var gaps = new double[] { 0.075, 0.09, 0.11, 0.14 };
            // Lilt scales every gap by 0.8 to 1.35 and also stretches how widely the strays are
            // spread.
            double lilt = 0.8 + 0.55 * dice.NextDouble();

            for (int i = 0; i < phrase.Length; i++)
            {
                bool last = i == phrase.Length - 1;
                double level = new[] { 0.026, 0.016, 0.011, 0.011, 0.014 }[i];
                double attack = new[] { 0.017, 0.024, 0.029, 0.03, 0.033 }[i];
                Ring(s, onset, Pitch(phrase[i], dice), level * Jitter(dice), attack,
                    last ? 2.6 : 3.2, Bar, dice);
                if (!last) onset += gaps[i] * lilt * (0.87 + 0.26 * dice.NextDouble());
            }

            // 13 to 17 strays climb up to five degrees above the phrase top, plus a random 0 to 2,
            // clamped at degree 17, and fade to half level.
            int strays = 13 + dice.Next(5);
            int top = phrase[phrase.Length - 1];
            for (int k = 0; k < strays; k++)
            {
                double t = k / (double)strays;
                Ring(s, EndFadeSeconds + 0.68 * lilt * t + 0.05 * dice.NextDouble(),
                    Pitch(System.Math.Min(17, top + 1 + (int)(t * 5) + dice.Next(3)), dice),
                    0.012 * (1 - 0.5 * t) * Jitter(dice),
                    0.006 + 0.003 * dice.NextDouble(), 5.5 + dice.NextDouble() * 2, Bar, dice);
            }

            return s;
        }

        /// <summary>
        /// Detunes each note by up to 3 cents either way.
        /// </summary>
        static double Pitch(int degree, System.Random dice) =>
            Degree(degree) * System.Math.Pow(2, (dice.NextDouble() - 0.5) * 6 / 1200);

        /// <summary>
        /// A random gain within ±1.5 dB, about 0.84 to 1.19.
        /// </summary>
        static double Jitter(System.Random dice) =>
            System.Math.Pow(10, (dice.NextDouble() - 0.5) * 3 / 20);

        /// <summary>
        /// Uses a five-step scale of 0, 2, 4, 7 and 9 semitones with five degrees per octave above
        /// 1046.5 Hz; degree 7 is octave 1, step 4 semitones, so 1046.5 * 2^(1 + 4/12) is about
        /// 2637 Hz.
        /// </summary>
        static double Degree(int degree)
        {
            int octave = degree / 5;
            return 1046.5 * System.Math.Pow(2, octave + new[] { 0, 2, 4, 7, 9 }[degree % 5] / 12.0);
        }

        /// <summary>
        /// Clamped smoothstep: 0 at or below 0, 1 at or above 1, and 0.5 at 0.5.
        /// </summary>
        static double Smooth(double x)
        {
            x = System.Math.Max(0, System.Math.Min(1, x));
            return x * x * (3 - 2 * x);
        }

        static void Ring(float[] s, double start, double pitch, double level, double attack,
                         double decay, Mode[] modes, System.Random dice)
        {
            foreach (var mode in modes)
                AddMode(s, start, pitch, level, attack, decay, mode, dice);
        }

        /// <summary>
        /// Like Ring, but uses the Glass modes and stretches each mode's attack by 0.35 per ratio
        /// step above one, so the mode at ratio 4.25 rises about 2.14 times slower.
        /// </summary>
        static void Rub(float[] s, double start, double pitch, double level, double attack,
                        double decay, System.Random dice)
        {
            foreach (var mode in Glass)
                AddMode(s, start, pitch, level, attack * (1 + 0.35 * (mode.Ratio - 1)), decay,
                    mode, dice);
        }

        /// <summary>
        /// Every partial draws one random phase, so a mode skipped above TopHz draws nothing and
        /// shifts all later draws; changing TopHz, the mode tables or any pitch changes every
        /// following note of the take.
        /// </summary>
        static void AddMode(float[] s, double start, double pitch, double level, double attack,
                            double decay, Mode mode, System.Random dice)
        {
            double f = pitch * mode.Ratio;
            if (f > TopHz) return;
            double v = level * mode.Gain;
            // A beating mode is split into two partials Beat hertz apart that carry 72% and 28% of
            // the level.
            if (mode.Beat > 0)
            {
                AddPartial(s, start, f - mode.Beat / 2, v * 0.72, attack, decay * mode.Fade, dice.NextDouble());
                AddPartial(s, start, f + mode.Beat / 2, v * 0.28, attack, decay * mode.Fade, dice.NextDouble());
            }
            else
                AddPartial(s, start, f, v, attack, decay * mode.Fade, dice.NextDouble());
        }

        /// <summary>
        /// Adds one decaying sine into s, starting at the first sample at or after start. The sine
        /// comes from rotating the phasor (cr, ci) by w each sample rather than from calling Sin
        /// for each sample. Amplitude falls by a factor of e every 1/decay seconds, so a level of
        /// 0.026 with decay 3 reaches Silence after about ln(1300) / 3, roughly 2.4 s.
        /// </summary>
        static void AddPartial(float[] s, double start, double hz, double level, double attack,
                               double decay, double phase)
        {
            int from = (int)System.Math.Ceiling(start * Rate);
            double w = 2 * System.Math.PI * hz / Rate;
            double c = System.Math.Cos(w), q = System.Math.Sin(w);
            double cr = System.Math.Cos(phase * 2 * System.Math.PI);
            double ci = System.Math.Sin(phase * 2 * System.Math.PI);
            double ratio = System.Math.Exp(-decay / Rate);
            double v = level;
            double rise = attack * Rate;
            const double release = Rate * 0.12;

            for (int n = from; n < s.Length && v > Silence; n++)
            {
                double a = v;
                int age = n - from;
                // Sine-squared attack ramp lasting attack seconds.
                if (age < rise)
                {
                    double e = System.Math.Sin(System.Math.PI / 2 * age / rise);
                    a *= e * e;
                }
                // The last 0.12 s of the buffer fades linearly to zero, so every clip ends silent
                // whatever is still ringing.
                int left = s.Length - 1 - n;
                if (left < release) a *= left / release;
                s[n] += (float)(a * ci);
                // Complex multiply by (c, q); the old cr is held in next because the ci update
                // still needs it.
                double next = cr * c - ci * q;
                ci = cr * q + ci * c;
                cr = next;
                v *= ratio;
            }
        }
    }
}
