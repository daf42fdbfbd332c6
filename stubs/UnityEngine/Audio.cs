// Stands in for Unity: audio (AudioSource, AudioClip, AudioListener, filters, settings). Not the engine; only what Torlavex calls.
// Clips keep their sample data; playing and stopping change state only, nothing is heard.
using System;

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
    }

    public sealed class AudioSource : Behaviour
    {
        AnimationCurve rolloffCurve;
        AudioClip playing;
        bool paused;
        float startedAt;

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
                float t = (Time.realtimeSinceStartup - startedAt) * Math.Abs(pitch);
                return loop && playing.length > 0f ? t % playing.length : Math.Min(t, playing.length);
            }
            set => startedAt = Time.realtimeSinceStartup - value / Mathf.Max(Math.Abs(pitch), 1e-6f);
        }

        public void Play()
        {
            playing = clip;
            paused = false;
            startedAt = Time.realtimeSinceStartup;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }

        public void Stop()
        {
            playing = null;
            paused = false;
        }

        public void Pause() => paused = playing != null;
        public void UnPause() => paused = false;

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
        static AudioConfiguration configuration = new AudioConfiguration
        {
            speakerMode = AudioSpeakerMode.Stereo, dspBufferSize = 1024, sampleRate = 48000, numRealVoices = 32, numVirtualVoices = 512,
        };

        public static int outputSampleRate => configuration.sampleRate;
        public static AudioConfiguration GetConfiguration() => configuration;
    }
}
