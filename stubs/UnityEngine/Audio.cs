// Stands in for Unity: audio (AudioSource, AudioClip, AudioListener, filters, settings). Not the engine; only what Torlavex calls.
// Clips keep their sample data; playing and stopping change state only, nothing is heard.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public sealed class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        /// <summary>
        /// The stream flag is ignored here, whereas Unity uses it to make a streamed clip. Every
        /// clip in this stub gets a zeroed buffer of lengthSamples × channels floats, which SetData
        /// and GetData work on; for example, 44100 samples in stereo gives 88200 floats.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            int count = Math.Min(data.Length, this.data.Length - start);
            Array.Copy(data, 0, this.data, start, count);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            int count = Math.Min(data.Length, this.data.Length - start);
            Array.Copy(this.data, start, data, 0, count);
            return true;
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        // A clip read from a file, with the channels, rate and length its header gives: WAV (the fmt and
        // data chunks) or Ogg Vorbis (the identification header and the last page's sample position).
        // The samples are not decoded. Another format gives a clip of no length.
        internal static AudioClip FromFile(string file)
        {
            var b = File.ReadAllBytes(file);
            var clip = new AudioClip();
            string Tag(int at) => at + 4 <= b.Length ? Encoding.ASCII.GetString(b, at, 4) : "";
            if (Tag(0) == "RIFF" && Tag(8) == "WAVE")
            {
                int blockAlign = 0;
                long dataSize = 0;
                for (long at = 12; at + 8 <= b.Length;)
                {
                    var size = BitConverter.ToUInt32(b, (int)at + 4);
                    if (Tag((int)at) == "fmt " && at + 22 <= b.Length)
                    {
                        clip.channels = BitConverter.ToInt16(b, (int)at + 10);
                        clip.frequency = BitConverter.ToInt32(b, (int)at + 12);
                        blockAlign = BitConverter.ToInt16(b, (int)at + 20);
                    }
                    else if (Tag((int)at) == "data") dataSize = Math.Min(size, b.Length - at - 8);
                    at += 8 + size + (size & 1);
                }
                if (blockAlign > 0) clip.samples = (int)(dataSize / blockAlign);
            }
            else if (Tag(0) == "OggS" && b.Length > 27 && 27 + b[26] + 16 <= b.Length && Encoding.ASCII.GetString(b, 27 + b[26] + 1, 6) == "vorbis")
            {
                var header = 27 + b[26];
                clip.channels = b[header + 11];
                clip.frequency = BitConverter.ToInt32(b, header + 12);
                for (var at = b.Length - 14; at >= 0; at--)
                    if (Tag(at) == "OggS") { clip.samples = (int)BitConverter.ToInt64(b, at + 6); break; }
            }
            return clip;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AnimationCurve rolloffCurve;
        AudioClip playing;
        bool paused;
        float startedAt, pausedAt;
        // The clip's clock: it stands still while paused.
        float Now => paused ? pausedAt : Time.realtimeSinceStartup;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public bool bypassReverbZones { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public bool isPlaying
        {
            get
            {
                if (playing == null || paused) return false;
                if (loop) return true;
                return Time.realtimeSinceStartup - startedAt < playing.length / Mathf.Max(Math.Abs(pitch), 1e-6f);
            }
        }

        public float time
        {
            get
            {
                if (playing == null) return 0f;
                float t = (Now - startedAt) * Math.Abs(pitch);
                return loop && playing.length > 0f ? t % playing.length : Math.Min(t, playing.length);
            }
            set => startedAt = Now - value / Mathf.Max(Math.Abs(pitch), 1e-6f);
        }

        public void Play()
        {
            playing = clip;
            paused = false;
            startedAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// The body is empty in this stub, so the clip and volume scale are ignored and the
        /// source's state does not change. Unity plays the clip once on this source, on top of what
        /// it is already playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }

        public void Stop()
        {
            playing = null;
            paused = false;
        }

        public void Pause()
        {
            if (playing == null || paused) return;
            pausedAt = Time.realtimeSinceStartup;
            paused = true;
        }

        public void UnPause()
        {
            if (paused) startedAt += Time.realtimeSinceStartup - pausedAt;
            paused = false;
        }

        /// <summary>
        /// Only the CustomRolloff curve is kept in this stub. Curves for SpatialBlend,
        /// ReverbZoneMix and Spread are dropped, whereas Unity applies each of these types to the
        /// source.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff) rolloffCurve = curve;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize;
        public int sampleRate;
        public int numRealVoices;
        public int numVirtualVoices;
    }

    public sealed class AudioSettings
    {
        /// <summary>
        /// This stub uses a fixed configuration of stereo at 48000 Hz. outputSampleRate and
        /// GetConfiguration always report these values, whereas Unity reports the configuration the
        /// audio output is running with.
        /// </summary>
        static AudioConfiguration configuration = new AudioConfiguration
        {
            speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512,
        };

        public static int outputSampleRate => configuration.sampleRate;
        public static AudioConfiguration GetConfiguration() => configuration;
    }
}
