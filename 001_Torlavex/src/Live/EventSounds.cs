/*
 * Renders short sound cues sample by sample into float arrays at a fixed 44.1 kHz rate, normalises
 * each array to its own peak and wraps it in a mono AudioClip. Each cue is synthesised on first
 * request and then kept in a static field or array slot, so later requests return the same clip.
 * Every random choice comes from seeded WildlifeFlight hashes, so a given cue or variant always
 * renders identically. Normalize must run last in every renderer, because the raw levels of each
 * synthesis path are arbitrary.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// Synthesized one-shot event cues. Each is rendered once at a fixed rate into a mono clip for
    /// Unity's Play() (2D) and cached.
    /// </summary>
    public static class EventSounds
    {
        /// <summary>Fixed render rate; the host resamples for output.</summary>
        public const int Rate = 44100;
        /// <summary>
        /// Number of distinct call and peep variants; the cache arrays are sized by these, so a
        /// variant outside 0 to count-1 throws IndexOutOfRangeException.
        /// </summary>
        public const int NeneCalls = 4, GoslingPeeps = 3;
        /// <summary>
        /// Lazily filled caches that stay null until the matching cue is first requested.
        /// </summary>
        private static AudioClip clap, rustle;
        private static AudioClip[] calls, peeps;

        // Harmonic amplitudes of the call's buzzy source: 1 / h^0.85 for the first 14 harmonics.
        private static readonly float[] CallHarmonics = Enumerable.Range(1, 14).Select(h => 1f / Mathf.Pow(h, 0.85f)).ToArray();

        /// <summary>Player commit: a filtered noise burst over a short low thump.</summary>
        public static AudioClip WingClap => clap ?? (clap = Make("pueo-wing-clap", WingClapSamples()));
        /// <summary>Player drop: a rustle of short crackling grains over a faint hiss.</summary>
        public static AudioClip CapsuleRustle => rustle ?? (rustle = Make("aalii-capsule-rustle", RustleSamples()));

        /// <summary>One nene call: a buzzy harmonic source through two body resonances (the call model).</summary>
        public static AudioClip NeneCall(int variant)
        {
            // The ref local aliases the array slot, so the assignment on the next line stores the
            // new clip in the cache rather than in a copy.
            ref var clip = ref (calls ?? (calls = new AudioClip[NeneCalls]))[variant];
            return clip ?? (clip = Make($"nene-call-{variant + 1}", NeneCallSamples(variant)));
        }

        /// <summary>One gosling peep: the fundamental gliding up 12-20% over 80-130 ms, with a quiet second harmonic.</summary>
        public static AudioClip GoslingPeep(int variant)
        {
            ref var clip = ref (peeps ?? (peeps = new AudioClip[GoslingPeeps]))[variant];
            return clip ?? (clip = Make($"gosling-peep-{variant + 1}", GoslingPeepSamples(variant)));
        }

        private static AudioClip Make(string name, float[] samples)
        {
            // Mono, non-streamed clip at Rate, one frame per sample.
            var clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        // Deterministic counter-based white noise in [-1, 1).
        private static float Noise(uint seed, int i) =>
            (WildlifeFlight.Pcg(seed ^ WildlifeFlight.Pcg((uint)i)) & 0xFFFFFF) / 8388608f - 1f;

        // ---------------------------------------------------------------- player commit: wing clap (90 ms)
        public static float[] WingClapSamples()
        {
            // 0.09 s × 44100 = 3969 samples.
            const int n = 3969; // 90 ms
            var samples = new float[n];
            // Noise burst through a 900 Hz state-variable filter (low-pass out), a 180 Hz thump and a brief tick.
            float lpA = 0f, lp = 0f;
            // Frequency coefficient of a state-variable filter, 2·sin(π·fc/Rate); for 900 Hz it is
            // about 0.128.
            float w = 2f * Mathf.Sin(Mathf.PI * 900f / Rate);
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)Rate;
                // Linear 3 ms attack into a 25 ms exponential decay.
                var kAir = Mathf.Min(1f, t / 0.003f) * Mathf.Exp(-t / 0.025f);
                var air = Noise(49577u, i) * kAir;
                lpA += w * lp;               // low-pass
                // The 0.7 factor is the filter's damping; only the low-pass state lpA reaches the
                // output.
                var hp = air - lpA - 0.7f * lp;
                lp += w * hp;                // band-pass
                var burst = Mathf.Sin(1130.9734f * t) * Mathf.Min(1f, t / 0.004f) * Mathf.Exp(-t / 0.03f);
                // A 2 ms decaying noise tick at a quarter level gives the sharp onset.
                var bleed = Noise(1449u, i) * Mathf.Exp(-t / 0.002f) * 0.25f;
                samples[i] = 0.8f * lpA + 0.35f * burst + bleed;
            }
            Normalize(samples, 0.9f);
            return samples;
        }

        // ---------------------------------------------------------------- player drop: rustle (1.6 s)
        public static float[] RustleSamples()
        {
            // 1.6 s × 44100 = 70560 samples.
            const int n = 70560; // 1.6 s
            var samples = new float[n];
            // pos is -1 while no grain plays, so grains never overlap.
            int pos = -1, len = 0;
            uint grainSeed = 0u;
            float prevGrain = 0f, prevBed = 0f;
            for (var i = 0; i < n; i++)
            {
                var x = i / (float)n;
                // Grain density swells and fades over the clip, up to ~60 grains per second.
                var density = Mathf.Sin(Mathf.PI * Mathf.Pow(x, 0.7f));
                // The per-sample start chance is density·60/Rate, which averages about 60 grains
                // per second at full density.
                if (pos < 0 && (WildlifeFlight.Pcg((uint)i * 2654435761u ^ 32343u) & 0xFFFF) / 65536f < density * 60f / Rate)
                {
                    pos = 0;
                    grainSeed = WildlifeFlight.Pcg((uint)i);
                    // Length is 2 to 5 ms from the seed's low byte: 88 to 220 samples.
                    len = (int)((0.002f + 0.003f * (grainSeed & 0xFF) / 255f) * Rate);
                }
                var s = 0f;
                if (pos >= 0)
                {
                    var p = pos / (float)len;
                    // Decays by e^-5 over the grain; the seed's second byte sets its level between
                    // 0.4 and 1.0.
                    var grain = Noise(grainSeed, pos) * Mathf.Exp(-p * 5f) * (0.4f + 0.6f * ((grainSeed >> 8) & 0xFF) / 255f);
                    // Subtracting 0.6 of the previous grain sample tilts the crackle toward high
                    // frequencies.
                    s = grain - prevGrain * 0.6f;
                    prevGrain = grain;
                    if (++pos >= len) pos = -1;
                }
                // Faint high-passed hiss bed under the grains.
                var bed = Noise(16725u, i);
                // A first difference of white noise, scaled by density, so the hiss follows the
                // grain swell.
                s += 0.04f * density * (bed - prevBed);
                prevBed = bed;
                samples[i] = s;
            }
            Normalize(samples, 0.6f);
            return samples;
        }

        // ---------------------------------------------------------------- nene call: one or two honks
        public static float[] NeneCallSamples(int variant)
        {
            var seed = (uint)(44670 + variant * 40503);
            // Even variants honk twice, odd ones once.
            var count = variant % 2 == 0 ? 2 : 1;
            var callLength = 0.26f + 0.06f * WildlifeFlight.Rand(seed, 1u);
            const float gap = 0.1f;
            // Two 0.3 s honks give (0.6 + 0.1 + 0.05)·44100 = 33075 samples.
            var n = (int)((count * callLength + (count - 1) * gap + 0.05f) * Rate);
            var samples = new float[n];
            var f0 = 340f + 70f * WildlifeFlight.Rand(seed, 2u);
            // Two state-variable resonators: 650 Hz and 1900 Hz.
            float lo1 = 0f, bp1 = 0f, lo2 = 0f, bp2 = 0f;
            float w1 = 2f * Mathf.Sin(Mathf.PI * 650f / Rate);
            float w2 = 2f * Mathf.Sin(Mathf.PI * 1900f / Rate);
            var phase = 0d;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)Rate;
                var call = Mathf.FloorToInt(t / (callLength + gap));
                var local = t - call * (callLength + gap);
                // Gaps and the trailing 0.05 s are written as silence and skip the filter update.
                if (call >= count || local > callLength)
                {
                    samples[i] = 0f;
                    continue;
                }
                var r = local / callLength;
                // The pitch rises up to 12% near r ≈ 0.36 and falls to 0.82·f0 by the end; a
                // second honk sits 5% lower.
                var freq = f0 * (1f + 0.12f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, r * 1.4f)) - 0.18f * r * r - 0.05f * call);
                phase += freq / Rate;
                // Keeping only the fractional cycle holds theta in [0, 2π) so the float sine stays
                // precise.
                var theta = (float)(2.0 * Math.PI * (phase - Math.Floor(phase)));
                // Harmonic sum by the sine recurrence sin((k+1)x) = 2cos(x) sin(kx) - sin((k-1)x).
                var twoCos = 2f * Mathf.Cos(theta);
                var prev = 0f;
                // The recurrence starts from sin(0) = 0 and sin(θ), so step k adds harmonic k+1.
                var cur = Mathf.Sin(theta);
                var source = 0f;
                // At 448 Hz the 14th harmonic is about 6.3 kHz, far below the 22.05 kHz Nyquist
                // limit.
                for (var k = 0; k < CallHarmonics.Length; k++)
                {
                    source += cur * CallHarmonics[k];
                    var next = twoCos * cur - prev;
                    prev = cur;
                    cur = next;
                }
                source += 0.15f * Noise(seed, i);
                // A 30 ms attack and an 80 ms release keep each honk from clicking.
                var env = Mathf.Min(1f, local / 0.03f) * Mathf.Min(1f, (callLength - local) / 0.08f);
                var x = source * env;
                lo1 += w1 * bp1;
                var hp1 = x - lo1 - 0.35f * bp1;
                bp1 += w1 * hp1;
                lo2 += w2 * bp2;
                var hp2 = x - lo2 - 0.3f * bp2;
                bp2 += w2 * hp2;
                // Two band-pass resonances plus 8% of the dry source.
                samples[i] = bp1 + 0.55f * bp2 + 0.08f * x;
            }
            Normalize(samples, 0.8f);
            return samples;
        }

        // ---------------------------------------------------------------- gosling peep
        public static float[] GoslingPeepSamples(int variant)
        {
            var seed = (uint)(40681 + variant * 9541);
            var length = 0.08f + 0.05f * WildlifeFlight.Rand(seed, 1u);
            var n = (int)(length * Rate);
            var samples = new float[n];
            var startFreq = 3100f + 300f * WildlifeFlight.Rand(seed, 2u);
            // The end frequency is 12 to 20% above the start if Rand yields 0 to 1.
            var endFreq = startFreq * (1.12f + 0.08f * WildlifeFlight.Rand(seed, 3u));
            var phase = 0d;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)Rate;
                var r = t / length;
                // Gliding on sqrt(r) makes most of the rise happen early in the peep.
                var freq = Mathf.Lerp(startFreq, endFreq, Mathf.Sqrt(r));
                phase += freq / Rate;
                // 8 ms attack and a 30 ms fade to zero at the clip's end.
                var env = Mathf.Min(1f, t / 0.008f) * Mathf.Min(1f, (length - t) / 0.03f);
                // The 4π term adds the second harmonic at 0.18 amplitude.
                var tone = Mathf.Sin((float)(2.0 * Math.PI * phase)) + 0.18f * Mathf.Sin((float)(4.0 * Math.PI * phase));
                samples[i] = tone * env;
            }
            Normalize(samples, 0.7f);
            return samples;
        }

        /// <summary>
        /// Scales every sample so the largest magnitude becomes peak; a max of 0.45 with peak 0.9
        /// doubles each sample.
        /// </summary>
        private static void Normalize(float[] samples, float peak)
        {
            // The 1e-6 floor avoids division by zero on an all-silent array.
            var max = 1e-6f;
            foreach (var s in samples)
                max = Mathf.Max(max, Mathf.Abs(s));
            for (var i = 0; i < samples.Length; i++)
                samples[i] *= peak / max;
        }
    }
}
