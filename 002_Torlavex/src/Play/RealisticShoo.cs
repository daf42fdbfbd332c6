/*
 * Holds the device-local switch between the regular raccoon shoo sound and a gunshot clip, and
 * plays that clip at a volume that depends on distance. The preference is read from DevicePrefs
 * once and then cached, and setting it updates the cache before persisting. Fire always counts the
 * shot and records its volume and distance. It plays only when sound is on and the clip has
 * loaded, creating one persistent 2D AudioSource on first use. Clip loads lazily from Resources
 * and logs its absence once.
 */
using System;
using UnityEngine;

namespace Torlavex.Play
{
    /// The raccoon shoo's realistic mode: a Resources gunshot clip replaces
    /// the regular sound, its gain falling off with distance.  The
    /// preference is this device's setting, kept in DevicePrefs.
    public static class RealisticShoo
    {
        const string PreferenceKey = "Torlavex.Dev.realisticShoo";
        public const string ClipPath = "Sounds/realistic-shoo-gunshot";
        /// The shot's max gain, applied straight on the AudioSource.
        public const float Gain = 0.55f;
        public const float NearMeters = 40f;

        /// <summary>
        /// Null until the first read or write; after that, DevicePrefs is not read again this
        /// session.
        /// </summary>
        static bool? preference;
        static AudioClip clip;
        static bool clipMissingReported;
        static AudioSource source;

        public static bool Preference
        {
            get
            {
                if (preference is bool value) return value;
                try { preference = DevicePrefs.GetInt(PreferenceKey, 0) != 0; }
                catch (Exception) { preference = false; }
                return preference.Value;   // a platform without local prefs sees the regular mode
            }
            set
            {
                preference = value;
                try { DevicePrefs.SetInt(PreferenceKey, value ? 1 : 0); DevicePrefs.Save(); }
                catch (Exception) { }      // no local prefs on this platform, the toggle holds the session
            }
        }

        /// The mode button's face: the shoo pip regular, the revolver pip
        /// realistic.
        public static string ShooIcon => Preference ? "revolver" : "shoo";

        /// The shots fired this device session.
        public static int Shots { get; private set; }
        /// Volume and distance of the last shot fired (the tagged gain; the
        /// distance is the source the decision carried, sound or not).
        public static (float Volume, float Distance)? LastShot { get; private set; }

        /// The gunshot clip, loaded once from Resources; a missing clip is
        /// reported once.
        public static AudioClip Clip
        {
            get
            {
                // While the clip is null, the load is retried on every access, and the flag below
                // keeps the error to a single log.
                if (clip == null) clip = Resources.Load<AudioClip>(ClipPath);
                if (clip == null && !clipMissingReported)
                {
                    clipMissingReported = true;
                    Debug.LogError("Realistic Shoo: the gunshot Resources/" + ClipPath + ".wav is missing.");
                }
                return clip;
            }
        }

        /// The tagged gain: Gain at any distance up to NearMeters, falling
        /// off by the inverse square root beyond.
        public static float Volume(float distanceMeters) =>
            Gain * Mathf.Sqrt(NearMeters / Mathf.Max(NearMeters, distanceMeters));

        /// Count the shot, remember its decision, and ring the clip when the
        /// sound is on.
        public static void Fire(float distanceMeters, bool soundOn)
        {
            // The shot is counted and recorded even with sound off or the clip missing, so Shots
            // and LastShot track decisions rather than playback.
            Shots++;
            // Example: 160 m gives 0.55 × √(40/160) = 0.275, while 10 m stays at 0.55.
            float volume = Volume(distanceMeters);
            LastShot = (volume, distanceMeters);
            if (!soundOn || Clip == null) return;
            if (source == null)
            {
                GameObject holder = new GameObject("Realistic Shoo");
                // The holder survives scene loads, so one AudioSource serves the whole session.
                UnityEngine.Object.DontDestroyOnLoad(holder);
                source = holder.AddComponent<AudioSource>();
                // Fully 2D: the distance falloff comes only from the volume passed to PlayOneShot,
                // not from 3D attenuation.
                source.spatialBlend = 0f;
                source.playOnAwake = false;
            }
            // PlayOneShot lets rapid shots overlap on the one source instead of cutting each other
            // off.
            source.PlayOneShot(Clip, volume);
        }
    }
}
