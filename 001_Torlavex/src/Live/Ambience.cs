/*
 * Drives a site's nature sound from one MonoBehaviour. Update loads a shared JSON catalog once and
 * builds its pools of AudioSources lazily. Each frame it then places a virtual ear near the camera
 * target, levels the looping sound beds, tends the playing voices and starts new bird calls and
 * their follow-up bouts. Animals are fed in from outside every frame through DogFrame, PantFrame,
 * BarkFrame and RoosterFrame, and a feed more than five frames old counts as gone. Clips load
 * asynchronously into a static cache, so most play paths skip or retry while a clip is still null.
 * The static catalog, caches and failure flags outlive instances until ResetCatalogForTest clears
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// Nature sound: the site's beds, bird calls around the listener, and the
    /// voices of the site's animals. Its audio objects live under their own
    /// GameObject as a child of the SiteBootstrap, so they go with it.
    /// </summary>
    public sealed class Ambience : MonoBehaviour, ISoundscape
    {
        /// <summary>
        /// Radius in metres around the ear, used when counting birds in view and when picking which
        /// visible bird a call comes from.
        /// </summary>
        public const float NearRadius = 35f;

        // The ear sits at most this far from the orbit target, along the line
        // to the camera.
        public const float EarOffset = 20f;

        /// <summary>
        /// Clears only the statics that still point at this component, so a newer Ambience
        /// registered by Attach in the meantime keeps its place.
        /// </summary>
        void OnDestroy()
        {
            if (instance == this) instance = null;
            if (Soundscape.Current == (ISoundscape)this) Soundscape.Current = null;
        }

        /// <summary>
        /// Pool size for bird calls. Call takes the first free voice and steals the oldest one only
        /// when dev or takeVoice is set.
        /// </summary>
        const int VoiceCount = 6;
        /// <summary>
        /// Capacity of the pending array. MaybeBout drops a follow-up call when all eight entries
        /// are in use.
        /// </summary>
        const int MaxPending = 8;
        /// <summary>
        /// Caps a species' counted birds at three, both for the call chance and for the index of
        /// the bird that speaks. It also sets MostRoosterVoices below.
        /// </summary>
        const int MaxShownPerSpecies = 3;
        /// <summary>
        /// Spontaneous calls start only while fewer than four of the six bird voices play. Bout
        /// follow-ups, CallFrom and SignCall do not check this.
        /// </summary>
        const int MaxBusyForNewCall = 4;
        /// <summary>
        /// Pool for PlayEffect. When all four are busy the effect is dropped and counted in
        /// EffectsLeftOut, never stolen.
        /// </summary>
        const int EffectVoiceCount = 4;
        /// <summary>
        /// Seconds between refreshes of the shown bird counts in Update.
        /// </summary>
        const float CountSeconds = 1f;
        /// <summary>
        /// Least number of seconds between a new spontaneous call and the last call started through
        /// Call, whatever started it.
        /// </summary>
        const float MinGap = 0.35f;

        // The great owl's wildlife species number.
        const int GreatOwl = 2;

        /// <summary>
        /// FailureNotice key for catalog failures. A successful Load clears it.
        /// </summary>
        public const string CatalogFailureKey = "nature-sounds";
        /// <summary>
        /// FailureNotice key under which every missing clip is reported together.
        /// </summary>
        public const string ClipFailureKey = "ambience-clip";
        /// <summary>
        /// Resources subfolder for every clip; clip names are appended to it as given.
        /// </summary>
        const string ClipFolder = "Ambience/";
        /// <summary>
        /// A notice spells out at most three missing clip names and counts the rest.
        /// </summary>
        const int MaxListedMissingClips = 3;
        /// <summary>
        /// Parsed catalog, shared by all instances. It is null until Load succeeds and is kept
        /// until ResetCatalogForTest.
        /// </summary>
        static AmbienceCatalog catalog;
        /// <summary>
        /// catalogTried marks that a first load attempt was made. failureShown limits the catalog
        /// failure message to one per failure.
        /// </summary>
        static bool catalogTried, failureShown;
        /// <summary>
        /// Site id that SiteWind was last configured for. A different id makes Update call
        /// SiteWind.Configure again.
        /// </summary>
        static string windSite;
        /// <summary>
        /// Short reason of the last failed Load, for the message Prepare shows.
        /// </summary>
        static string catalogError;
        /// <summary>
        /// Newest attached component. Current, Silence and the static Prepare reach it through this
        /// field.
        /// </summary>
        static Ambience instance;

        SiteBootstrap bootstrap;
        Torlavex.Play.SiteController controller;
        AmbienceCatalog.Site site;
        Voice[] voices;
        Voice[] effects;
        BedVoice[] beds;
        Voice dogVoice;
        Voice pantVoice;
        /// <summary>
        /// Fed by DogFrame each frame and read by UpdateDog: head position, current utterance,
        /// server time and panting amount.
        /// </summary>
        Vector3 dogHead;
        DogUtterance? dogSaying;
        /// <summary>
        /// Utterance last started on dogVoice, so each utterance plays at most once.
        /// </summary>
        DogUtterance? dogPlayed;
        double dogNow;
        float dogPanting;
        /// <summary>
        /// Last pant clip number, passed to PickClip for the next choice.
        /// </summary>
        int lastPant;
        /// <summary>
        /// Number of live entries at the front of pending.
        /// </summary>
        int pendingCount;
        /// <summary>
        /// Last clip number per catalog species index, sized in Build and read by Call and
        /// MaybeBout.
        /// </summary>
        int[] lastClip;
        /// <summary>
        /// Owl landing count seen last. A change makes Update check for a landing call.
        /// </summary>
        int heardLandings;
        /// <summary>
        /// Timings recorded since the last TakeUpdateTimes. Taken modulo the ring length, it also
        /// gives the write index.
        /// </summary>
        int updateCount;
        /// <summary>
        /// Area of one hex, computed once by HexAreaOf on the first successful SampleLand; zero
        /// means not yet computed.
        /// </summary>
        float landHexArea;
        /// <summary>
        /// Set once the dog clips have been requested, so the requests are not repeated.
        /// </summary>
        bool dogClipsRequested;
        bool squawkClipsRequested;

        /// <summary>
        /// Clip number played when the great owl has just landed. It is skipped when the owl
        /// species has fewer clips than this.
        /// </summary>
        public const int PueoLandingClip = 6;
        /// <summary>
        /// Gain of the landing call. Because it is not 1, CallTag logs the call as ",soft".
        /// </summary>
        public const float PueoLandingGain = 0.5f;
        /// <summary>
        /// Floor of the wind bed's altitude fade. It also serves as a 0.05-second margin: an
        /// utterance or crow that has less left than this is not started.
        /// </summary>
        public const float HighWind = 0.05f;
        /// <summary>
        /// Seconds to fade a sound out on Stop or on muting a bed. A fadeRate of 1/StopFade takes a
        /// full voice to silence in 0.15 s.
        /// </summary>
        public const float StopFade = 0.15f;
        /// <summary>
        /// Level of a startled chicken's squawk, passed to PlayEffect.
        /// </summary>
        public const float SquawkLevel = 0.4f;
        /// <summary>
        /// Static gain multiplied into every bed and voice level, shared by all instances.
        /// </summary>
        public static float RestGain = 1f;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so statics left over from an
        /// earlier play session are cleared even when the Editor skips a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetOnLoad()
        {
            ResetCatalogForTest();
        }

        /// <summary>Test hook: reset static state between tests.</summary>
        public static void ResetCatalogForTest()
        {
            // Dropping the catalog and flags makes the next Update load again. The clip caches go
            // too, because a cached null would otherwise keep a clip counted as missing.
            catalog = null;
            catalogTried = false;
            failureShown = false;
            windSite = null;
            catalogError = null;
            CatalogTextLoaderForTest = null;
            clips.Clear();
            loading.Clear();
            missingClips.Clear();
            missingClipOrder.Clear();
            // Label rows cache catalog-derived text.
            labels.Clear();
            rows.Clear();
        }

        /// <summary>Test hook: loads the nature catalog JSON instead of
        /// Resources.Load&lt;TextAsset&gt;. Return null to simulate a missing
        /// TextAsset; throw to simulate corrupt JSON.</summary>
        public static Func<string> CatalogTextLoaderForTest;

        /// <summary>
        /// Ring buffer of Update durations in milliseconds. Once it wraps, the oldest entries are
        /// overwritten.
        /// </summary>
        readonly float[] updateTimes = new float[8192];
        /// <summary>
        /// Measures how much land lies around the ear; its Share scales bed gains and the species'
        /// extra land calls.
        /// </summary>
        readonly LandSound land = new LandSound();
        /// <summary>
        /// Reused by SoundStates to collect the names of voices that play and are not fading.
        /// </summary>
        readonly HashSet<string> playingNow = new HashSet<string>();
        /// <summary>
        /// Goat calls dropped because their clip was not loaded or all three goat voices were busy.
        /// </summary>
        public int GoatCallsLeftOut { get; private set; }
        /// <summary>
        /// Highest number of goat voices seen playing in one frame.
        /// </summary>
        public int MaxGoatVoices { get; private set; }
        /// <summary>
        /// Spontaneous calls that were placed at a bird in view rather than at an unseen spot.
        /// </summary>
        public int ShownCalls { get; private set; }

        /// <summary>Dev: milliseconds per Update since the last look.</summary>
        public (double mean, double p99, double max, int n) TakeUpdateTimes()
        {
            // After more than 8192 updates only the ring's contents count; sorting makes their
            // wrapped order irrelevant.
            var n = Math.Min(updateCount, updateTimes.Length);
            if (n == 0) return (0d, 0d, 0d, 0);
            var sorted = new float[n];
            Array.Copy(updateTimes, sorted, n);
            Array.Sort(sorted);
            var sum = 0d;
            foreach (var value in sorted) sum += value;
            // Resetting the count starts the next measuring window empty.
            updateCount = 0;
            // The p99 index is (int)(0.99 n), capped at n − 1. With n = 200 that is sorted[198];
            // with n = 50 it is sorted[49], the maximum itself.
            return (sum / n, sorted[Math.Min(n - 1, (int)(0.99 * n))], sorted[n - 1], n);
        }

        public static Ambience Current => instance;
        public bool Playing => playing;
        /// <summary>
        /// Catalog master gain, or 1 before a catalog is loaded.
        /// </summary>
        public static float Master => catalog?.master ?? 1f;
        public LandSound Land => land;
        int ISoundscape.LandSamples => land.Samples;
        float ISoundscape.LandShare => land.Share;
        /// <summary>
        /// When set, every call appends one invariant-culture CSV line: time, sound id, clip,
        /// source kind, metres, then a tag or a reason.
        /// </summary>
        public List<string> CallLog { get; set; }
        /// <summary>
        /// Highest number of busy bird voices, measured right after each Call.
        /// </summary>
        public int MaxVoices { get; private set; }
        /// <summary>
        /// Effects dropped because all effect voices were busy.
        /// </summary>
        public int EffectsLeftOut { get; private set; }

        /// <summary>Dev: what every call that is playing right now was asked.</summary>
        public string FilterCheck()
        {
            var builder = new StringBuilder();
            // voices is non-null only after Build, which creates effects at the same time, so both
            // arrays exist here.
            if (voices != null)
                foreach (var array in new[] { voices, effects })
                    foreach (var voice in array)
                        if (voice.source.isPlaying)
                            builder.Append($"{voice.source.clip.name}: set {voice.cutoff:0} Hz, filter {voice.filter.cutoffFrequency:0} Hz; ");
            return builder.Length > 0 ? builder.ToString() : "no call playing";
        }

        public static Ambience Attach(SiteBootstrap bootstrap, Torlavex.Play.SiteController controller)
        {
            var go = new GameObject("Ambience");
            // The new component becomes the static instance and Soundscape.Current at once. The
            // Soundscape delegates point at this class's static methods, so they reach whichever
            // instance is current.
            instance = go.AddComponent<Ambience>();
            Soundscape.Current = instance;
            Soundscape.Prepare = Prepare;
            Soundscape.Silence = Silence;
            Soundscape.AltitudeFade = AltitudeFade;
            Soundscape.Label = Label;
            // As a child so it goes when the bootstrap is destroyed.
            if (bootstrap != null)
                instance.transform.SetParent(bootstrap.transform, false);
            instance.bootstrap = bootstrap;
            instance.controller = controller;
            return instance;
        }

        /// <summary>The exception's message, trimmed to its first line.</summary>
        static string FailureReason(Exception exception)
        {
            // A null exception gives "unknown error"; a blank message falls back to the
            // exception's type name.
            var reason = string.IsNullOrWhiteSpace(exception?.Message)
                ? exception?.GetType().Name ?? "unknown error"
                : exception.Message.Trim();
            var breakIndex = reason.IndexOfAny(new[] { '\r', '\n' });
            return breakIndex < 0 ? reason : reason.Substring(0, breakIndex).Trim();
        }

        static string CatalogFailureMessage(string reason) => "Nature sounds could not load (ambience is silent): " + reason;

        static bool Load()
        {
            // Set before any return, so Update's first-attempt branch runs only once, even when
            // loading fails.
            catalogTried = true;
            // An already parsed catalog is kept; nothing is read again.
            if (catalog != null) return true;
            try
            {
                string text;
                if (CatalogTextLoaderForTest != null)
                {
                    text = CatalogTextLoaderForTest();
                }
                else
                {
                    var asset = Resources.Load<TextAsset>("Ambience/ambience");
                    text = asset != null ? asset.text : null;
                }

                // A missing asset is turned into an exception, so it goes through the same
                // reporting as corrupt JSON.
                if (text == null)
                    throw new InvalidOperationException("Resources/Ambience/ambience.json is missing from the build.");
                catalog = AmbienceCatalog.Parse(text);
                catalogError = null;
                // Success re-arms failureShown and clears the notice, so a later failure would be
                // shown again.
                failureShown = false;
                FailureNotice.Clear(CatalogFailureKey);
                return true;
            }
            catch (Exception error)
            {
                // The full message stays log-only when it differs from the reason.
                var reason = FailureReason(error);
                // The untrimmed-to-one-line message is passed as the log text only when it differs
                // from the short reason, for example a multi-line parse error.
                var raw = error.Message?.Trim();
                var log = !string.IsNullOrEmpty(raw) && !string.Equals(raw, reason, StringComparison.Ordinal)
                    ? raw
                    : null;
                catalogError = reason;
                FailureNotice.Report(CatalogFailureKey,
                    CatalogFailureMessage(reason),
                    log);
                // catalog stays null, so later calls to Prepare or Load try again.
                return false;
            }
        }

        public static void Prepare()
        {
            // On a successful load nothing else happens and no message is shown.
            if (Load()) return;
            if (instance?.controller == null || failureShown) return;
            // Set even when controller.Messages is null, so the message is attempted only once per
            // failure.
            failureShown = true;
            if (instance.controller.Messages != null)
                instance.controller.DebugMessage(CatalogFailureMessage(catalogError));
        }

        public static void Silence()
        {
            // Before any Attach, or after the instance is destroyed, this does nothing.
            if (instance != null) instance.StopAll();
        }

        /// <summary>
        /// Loaded clips by name. A null value records a clip known to be missing, so it is neither
        /// reloaded nor reported twice.
        /// </summary>
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Asynchronous requests still in flight, keyed by clip name.
        /// </summary>
        static readonly Dictionary<string, ResourceRequest> loading = new Dictionary<string, ResourceRequest>();
        /// <summary>
        /// Names already reported as missing. With missingClipOrder, which keeps the order they
        /// were found in, it builds the combined notice.
        /// </summary>
        static readonly HashSet<string> missingClips = new HashSet<string>(StringComparer.Ordinal);
        static readonly List<string> missingClipOrder = new List<string>();

        static AudioClip Clip(string name)
        {
            // A blank name is reported as "(unnamed)" but is not cached, so every later call
            // reports through the duplicate check again.
            if (string.IsNullOrWhiteSpace(name))
            {
                ReportMissingClip(name);
                return null;
            }

            // A cached null is returned as null here, which stops both a new load and a new
            // report.
            if (clips.TryGetValue(name, out var clip)) return clip;
            if (!loading.TryGetValue(name, out var request))
            {
                // The first request only starts the load and returns null. Callers must call again
                // on later frames until the request is done.
                request = Resources.LoadAsync<AudioClip>(ClipFolder + name);
                // If no request object comes back, the clip is settled at once as missing.
                if (request == null) return FinishClipLoad(name, null);
                loading[name] = request;
                return null;
            }

            // While still loading, every call returns null without starting anything new.
            if (!request.isDone) return null;
            loading.Remove(name);
            // A finished request that is not an AudioClip counts as missing.
            return FinishClipLoad(name, request.asset as AudioClip);
        }

        static AudioClip FinishClipLoad(string name, AudioClip clip)
        {
            if (clip == null)
                ReportMissingClip(name);
            // Cached even when null, which settles the name for good until the caches are cleared.
            clips[name] = clip;
            return clip;
        }

        static void ReportMissingClip(string clipName)
        {
            var name = string.IsNullOrWhiteSpace(clipName) ? "(unnamed)" : clipName.Trim();
            // Each missing clip is reported once.
            if (!missingClips.Add(name)) return;
            missingClipOrder.Add(name);
            // Read before Report, so an extra error line naming this clip is written only when the
            // key had already been logged before this report.
            var logged = FailureNotice.WasLogged(ClipFailureKey);
            var full = "Resources/" + ClipFolder + name;
            // The notice text always lists every clip missing so far under one key; the full
            // Resources path goes to the log text.
            FailureNotice.Report(ClipFailureKey, FormatMissingClips(missingClipOrder), full);
            if (logged)
                UnityEngine.Debug.LogError("FailureNotice [" + ClipFailureKey + "]: Ambience clip missing from build (silent): " + name + ". (" + full + ")");
        }

        static string FormatMissingClips(List<string> missing)
        {
            // With five missing clips a, b, c, d, e the text reads "Ambience clips missing from
            // build (silent): a, b, c (+2 more)."
            if (missing.Count == 1)
                return "Ambience clip missing from build (silent): " + missing[0] + ".";
            var builder = new StringBuilder("Ambience clips missing from build (silent): ");
            var listed = Mathf.Min(missing.Count, MaxListedMissingClips);
            for (var i = 0; i < listed; i++)
            {
                if (i > 0) builder.Append(", ");
                builder.Append(missing[i]);
            }
            var more = missing.Count - listed;
            if (more > 0) builder.Append(" (+").Append(more).Append(" more)");
            builder.Append('.');
            return builder.ToString();
        }

        /// <summary>
        /// True while beds have been started and sound is on; StopAll sets it false.
        /// </summary>
        bool playing;
        /// <summary>
        /// time counts seconds only in frames that play sound, so pending calls, gaps and dips
        /// pause while sound is off. nextCount is when shown counts are next refreshed.
        /// </summary>
        float time, nextCount;
        /// <summary>
        /// One generator shared by every random choice of this instance.
        /// </summary>
        readonly System.Random random = new System.Random();
        /// <summary>
        /// ear is set each frame by PlaceEar; cameraPosition lets Heard shift sources so that
        /// distances count from the ear.
        /// </summary>
        Vector3 ear, cameraPosition;

        public static AudioClip LoadClipForTest(string name)
        {
            // Clip may only start an asynchronous load; the rest below turns that into a result on
            // the first call.
            var clip = Clip(name);
            if (clip != null || string.IsNullOrWhiteSpace(name) || clips.ContainsKey(name)) return clip;
            // A request still pending is dropped and replaced by a synchronous Resources.Load, so
            // a test gets the clip, or a reported miss, at once.
            if (loading.TryGetValue(name, out var request))
            {
                if (request.isDone)
                    return Clip(name);
                loading.Remove(name);
                return FinishClipLoad(name, Resources.Load<AudioClip>(ClipFolder + name));
            }
            return null;
        }

        void Build()
        {
            // Picks the catalog's entry for this site id; a null id is passed through to
            // catalog.For as it is.
            site = catalog.For(bootstrap.Site?.siteId);
            lastClip = new int[catalog.species.Count];

            voices = new Voice[VoiceCount];
            // Bird voices, effect voices, the site dog's voice and pant voice, adopted dogs' pant
            // and bark voices, and roosters all get their own child objects from MakeVoice.
            for (var i = 0; i < VoiceCount; i++) voices[i] = MakeVoice("Call " + i);
            effects = new Voice[EffectVoiceCount];
            for (var i = 0; i < EffectVoiceCount; i++) effects[i] = MakeVoice("Effect " + i);
            dogVoice = MakeVoice("Bridge voice");
            pantVoice = MakeVoice("Bridge panting");
            pantSlots = new PantSlot[AdoptedPantVoiceCount];
            for (var i = 0; i < pantSlots.Length; i++)
                pantSlots[i] = new PantSlot { voice = MakeVoice("Dog panting " + i) };
            barkSlots = new BarkSlot[AdoptedBarkVoiceCount];
            for (var i = 0; i < barkSlots.Length; i++)
                barkSlots[i] = new BarkSlot { voice = MakeVoice("Dog bark " + i) };
            roosters = new RoosterSlot[RoosterVoiceCount];
            for (var i = 0; i < roosters.Length; i++)
                roosters[i] = new RoosterSlot { voice = MakeVoice("Rooster " + i), frame = -100 };
            if (SiteAnimals.Active?.Crows != null && catalog.rooster != null) RequestRoosterClips();
            if (SiteAnimals.Active != null) RequestSquawkClips();
            BuildGoats();
            // Starts loading every clip of species that have a wildlife number or are heard at
            // this site; SoundStates lists species by the same test.
            for (var s = 0; s < catalog.species.Count; s++)
            {
                var species = catalog.species[s];
                if (species.wildlife >= 0 || site.Heard(s))
                    for (var number = 1; number <= species.clips; number++)
                        Clip(species.id + "-" + number);
            }
            // Bed and dog clips are also requested up front, so they are usually ready when first
            // played.
            foreach (var bed in site.beds) Clip(bed.clip);
            if (SiteAnimals.Active?.Voice != null)
                foreach (var sound in catalog.dog)
                    for (var number = 1; number <= sound.clips; number++) Clip(sound.id + "-" + number);

            beds = new BedVoice[site.beds.Count];
            for (var i = 0; i < beds.Length; i++)
            {
                var entry = site.beds[i];
                var hostObject = gameObject;
                AudioLowPassFilter filter = null;
                // Each wind bed gets its own child object holding two sources and a low-pass
                // filter; any other bed adds a single source to the Ambience object itself.
                if (entry.profile == "wind")
                {
                    hostObject = new GameObject("Wind bed " + i);
                    hostObject.transform.SetParent(transform, false);
                }
                var source = hostObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = true;
                // Beds are non-positional (spatialBlend 0) and start silent; UpdateBeds raises
                // their volume.
                source.spatialBlend = 0f;
                source.volume = 0f;
                AudioSource other = null;
                if (entry.profile == "wind")
                {
                    // A second source turns the loop's seam into a crossfade.
                    other = hostObject.AddComponent<AudioSource>();
                    other.playOnAwake = false;
                    other.loop = true;
                    other.spatialBlend = 0f;
                    other.volume = 0f;
                    filter = hostObject.AddComponent<AudioLowPassFilter>();
                    // Starts at the resting cutoff of 2400 Hz; UpdateBeds follows SiteWind.Level
                    // from then on.
                    filter.cutoffFrequency = WindCutoff(1f);
                    filter.lowpassResonanceQ = 0.8f;
                }
                // Each bed gets random swing periods and phases, so beds of the same kind do not
                // rise and fall together, and a random first gap time.
                beds[i] = new BedVoice
                {
                    source = source, other = other, filter = filter, bed = entry,
                    profile = catalog.profiles[entry.profile],
                    period1 = Range(23f, 41f), period2 = Range(61f, 97f),
                    phase1 = Range(0f, 6.283f),
                    phase2 = Range(0f, 6.283f),
                    nextGap = Range(entry.gapEveryMin, entry.gapEveryMax)
                };
            }

            // A launch argument such as "-landShare 0.5" pins the land share. It is parsed with
            // the invariant culture, so a comma decimal does not parse.
            if (float.TryParse(Torlavex.LaunchArguments.Value("-landShare"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pinned)) land.Pin(pinned);
        }

        Voice MakeVoice(string name)
        {
            var voiceObject = new GameObject(name);
            voiceObject.transform.SetParent(transform, false);
            var source = voiceObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 3D with no Doppler shift and a spread of EarOffset, i.e. 20 degrees.
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.spread = EarOffset;
            // The custom curve's keys are fractions of maxDistance. Dog, rooster and goat voices
            // later set maxDistance to the sound's reach, which stretches the whole curve: a reach
            // of 500 m keeps full level to 20 m.
            source.rolloffMode = AudioRolloffMode.Custom;
            // Halving with each doubling of distance past 10 m, silent at 250 m.
            source.maxDistance = 250f;
            // With 250 m: full level to 10 m (0.04), 0.5 at 20 m, 0.25 at 40 m, 0.125 at 80 m,
            // 0.0625 at 160 m, then down to 0 at 250 m.
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.04f, 1f), new Keyframe(0.08f, 0.5f),
                new Keyframe(0.16f, 0.25f), new Keyframe(0.32f, 0.125f), new Keyframe(0.64f, 0.0625f),
                new Keyframe(1f, 0f)));
            var filter = voiceObject.AddComponent<AudioLowPassFilter>();
            // Open until told otherwise.
            filter.cutoffFrequency = 22000f;
            // fade starts at 1 so Tend's volume formula is neutral until a fade-out begins.
            return new Voice { source = source, filter = filter, fade = 1f };
        }

        /// <summary>
        /// Uniform between min and max. Callers pass min ≤ max, or zero spans.
        /// </summary>
        float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);

        void StartBeds()
        {
            // Set first, so Update treats sound as playing even while some beds still wait for
            // their clip.
            playing = true;
            foreach (var bed in beds)
            {
                if (bed.started) continue;
                // A clip still loading leaves the bed unstarted; Update calls StartBeds again next
                // frame.
                var clip = Clip(bed.bed.clip);
                if (clip == null) continue;
                bed.started = true;
                bed.source.clip = clip;
                // Volume and level start at 0, so the bed fades in through UpdateBeds' smoothing
                // instead of jumping in.
                bed.source.volume = 0f;
                bed.level = 0f;
                bed.distance = 0f;
                // A random start point, so the loop is not heard from its beginning every time
                // sound comes on.
                bed.source.time = RandomPoint(clip);
                bed.source.Play();
                bed.fade = 1f;
                // Taking the current spell here prevents an immediate crossfade in the first
                // UpdateBeds.
                bed.spell = SiteWind.Current;
                if (bed.other != null)
                {
                    // The second source is stopped and given the same clip, ready for the next
                    // crossfade.
                    bed.other.Stop();
                    bed.other.clip = clip;
                }
            }
        }

        /// <summary>How far the wind's low-pass stays open at this multiple of
        /// the resting level.</summary>
        public static float WindCutoff(float level)
        {
            // Level 1 or below gives 2400 Hz; 1.75 gives 2400 + 1200 × 0.5 = 3000 Hz; 2.5 or above
            // gives 3600 Hz.
            return 2400f + 1200f * Mathf.Clamp01((level - 1f) / 1.5f);
        }

        /// <summary>
        /// Leaves at least the last second of the clip to play; a clip shorter than one second
        /// starts at 0.
        /// </summary>
        float RandomPoint(AudioClip clip) =>
            Range(0f, Mathf.Max(0f, clip.length - 1f));

        void StopAll()
        {
            // Clearing playing and marking beds unstarted makes the next sounding Update call
            // StartBeds again.
            playing = false;
            // Scheduled bout calls are discarded rather than played later.
            pendingCount = 0;
            if (voices != null)
                foreach (var v in voices) v.source.Stop();
            if (effects != null)
                foreach (var v in effects) v.source.Stop();
            // dogVoice and pantVoice are made by Build together with voices, so the voices check
            // covers them.
            if (voices != null)
            {
                dogVoice.source.Stop();
                pantVoice.source.Stop();
            }
            dogPlayed = null;
            if (pantSlots != null)
                for (var i = 0; i < pantSlots.Length; i++)
                {
                    pantSlots[i].voice.source.Stop();
                    pantSlots[i].dog = null;
                }
            // Pant and bark slot ownership is released on both sides, so every dog has to claim a
            // voice again.
            foreach (var panter in panters.Values) panter.slot = -1;
            if (barkSlots != null)
                for (var i = 0; i < barkSlots.Length; i++)
                {
                    barkSlots[i].voice.source.Stop();
                    barkSlots[i].dog = null;
                }
            foreach (var barker in barkers.Values) { barker.slot = -1; barker.played = null; }
            if (roosters != null)
                for (var i = 0; i < roosters.Length; i++) { roosters[i].voice.source.Stop(); roosters[i].played = null; }
            if (goatVoices != null)
                for (var i = 0; i < goatVoices.Length; i++) { goatVoices[i].source.Stop(); goatSpeakers[i]?.Speak(Array.Empty<float>(), 1f); goatSpeakers[i] = null; }
            if (beds != null)
                foreach (var bed in beds)
                {
                    bed.source.Stop();
                    bed.other?.Stop();
                    bed.started = false;
                }
        }

        void Update()
        {
            // The profiler marker covers the whole method, including its early returns.
            using var _p = Torlavex.PerfMarkers.Ambience.Auto();
            // Without a controller nothing runs, not even the timing record at the end.
            if (controller == null) return;
            var stamp = System.Diagnostics.Stopwatch.GetTimestamp();
            // Unscaled time, capped at 0.1 s, so a paused timescale does not stop the sound and a
            // long hitch moves fades and schedules on by at most a tenth of a second.
            var frame = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Without lighting the day profiles are read at noon.
            var hour = bootstrap.Lighting != null ? bootstrap.Lighting.hour : 12f;

            var sound = controller.SoundOn && controller.SiteActive;
            // The first attempt shows a failure message only when sound is on; with sound off the
            // catalog is loaded quietly.
            if (!catalogTried)
            {
                if (sound) Prepare();
                else Load();
            }

            var wind = bootstrap.Site?.siteId ?? "default";
            // Wind is configured from the catalog whenever the site id changes, including the
            // first frame after the catalog loads.
            if (catalog != null && windSite != wind)
            {
                windSite = wind;
                SiteWind.Configure(
                    catalog.profiles.TryGetValue("wind", out var windProfile) ? windProfile.At : null,
                    catalog.windSwing, wind);
            }
            // SiteWind advances even while sound is off, so the wind is where it should be when
            // sound returns.
            SiteWind.Tick(hour, frame, SiteWind.GameHours((long)Math.Floor(bootstrap.ServerNow)));

            // From Update the catalog is retried only until a failure message has been shown;
            // after that no further load is tried from here.
            if (sound && catalog == null && !failureShown) Prepare();
            if (!sound || catalog == null)
            {
                // Sound off or no catalog: everything stops once, then Update returns each frame
                // until sound is back.
                if (playing) StopAll();
                return;
            }
            // Voices, beds and pools are built lazily, on the first frame with sound and a
            // catalog.
            if (voices == null) Build();
            // Beds whose clip is still loading stay unstarted, so StartBeds runs each frame until
            // all of them have begun.
            if (!playing || Array.Exists(beds, bed => !bed.started)) StartBeds();
            time += frame;

            var zoom = PlaceEar();
            // SampleLand reads the ear that PlaceEar has just set, so PlaceEar must come first.
            land.Tick(time, frame, SampleLand);
            // Stored for calls made outside Update, such as CallFrom, SignCall, PlayEffect and
            // PlayGoat.
            earZoom = zoom;
            UpdateBeds(hour, zoom);

            // Voices are tended before new calls are chosen, so voices that faded out this frame
            // count as free in Busy below.
            for (var i = 0; i < voices.Length; i++) Tend(ref voices[i], zoom, frame);
            for (var i = 0; i < effects.Length; i++) Tend(ref effects[i], zoom, frame);
            UpdateDog(zoom, frame);
            UpdateAdoptedPants(zoom, frame);
            UpdateAdoptedBarks(zoom, frame);
            UpdateRoosters(zoom, frame);
            UpdateGoats(zoom, frame, hour);

            var living = bootstrap.Living != null ? bootstrap.Living.Creatures : null;

            if (time >= nextCount)
            {
                nextCount = time + CountSeconds;
                // CountBirds fills the shown counts per wildlife number within NearRadius of the
                // ear; without living creatures all counts are zero.
                if (living != null) living.CountBirds(ear, NearRadius, shown);
                else Array.Clear(shown, 0, shown.Length);
                var owl = living != null ? living.OwlPosition : null;
                // 3600 is 60 squared: an owl within 60 m of the ear counts as one shown owl and
                // overrides what CountBirds wrote for it.
                if (owl.HasValue && (owl.Value - ear).sqrMagnitude < 3600f)
                    shown[GreatOwl] = 1;
                else shown[GreatOwl] = 0;
            }

            // A changed landing count is not enough; the owl must also have landed less than one
            // second ago in living time.
            if (living != null && living.OwlLandings != heardLandings)
            {
                heardLandings = living.OwlLandings;
                var index = catalog.species.FindIndex(x => x.wildlife == GreatOwl);
                var roost = living.OwlVisit;
                var justLanded = roost.HasValue && living.Time - roost.Value.Landed < 1f;
                // A zoom of 0.02 or less, i.e. a high camera, suppresses calls here, in the
                // pending queue and in the spontaneous loop alike.
                if (index >= 0 && justLanded && zoom > 0.02f)
                {
                    var owl = living.OwlPosition;
                    if (owl.HasValue && PueoLandingClip <= catalog.species[index].clips)
                        Call(index, owl.Value, zoom, true, PueoLandingClip, PueoLandingGain);
                }
            }

            // Walking backwards, each due entry is replaced by the last live one, which has
            // already been visited, so no entry is skipped or run twice.
            for (var i = pendingCount - 1; i >= 0; i--)
            {
                if (pending[i].at > time) continue;
                var due = pending[i];
                pending[i] = pending[--pendingCount];
                // Due calls are removed even when they are not played, so a high camera or an
                // inactive hour ends the bout.
                if (zoom <= 0.02f) continue;
                if (catalog.profiles[catalog.species[due.species].profile].At(hour) <= 0f) continue;
                if (!Call(due.species, due.world, zoom, due.shown)) continue;
                // Only a call that really started schedules the next one, with one fewer left, so
                // a failed call ends the bout.
                MaybeBout(due.species, due.world, due.left - 1, due.shown);
            }

            if (zoom > 0.02f && time - lastCall > MinGap && Busy() < MaxBusyForNewCall)
                for (var i = 0; i < catalog.species.Count; i++)
                {
                    var species = catalog.species[i];
                    var activity = catalog.profiles[species.profile].At(hour);
                    if (activity <= 0f) continue;
                    // Birds that CountBirds saw are capped at three; species without a wildlife
                    // number have no visible birds.
                    var near = species.wildlife >= 0 ? Mathf.Min(MaxShownPerSpecies, shown[species.wildlife]) : 0;
                    var arrivals = species.perBird * near;
                    var landExtra = site.LandExtra(i, land.Share, arrivals);
                    var far = site.background[i] + landExtra;
                    // With activity 0.5, perBird 0.2, three birds near and far 0.4: arrivals 0.6,
                    // chance 0.5 × (0.6 + 0.4) = 0.5, which EventChance turns into a chance for
                    // this frame.
                    var chance = activity * (arrivals + far);
                    if (random.NextDouble() >= AmbienceCatalog.EventChance(chance, frame)) continue;

                    // The call comes from a visible bird with probability arrivals / (arrivals +
                    // far), 0.6 in the example above.
                    var fromShown = arrivals > 0f && random.NextDouble() < arrivals / (arrivals + far);
                    Vector3 world = default;
                    // If no visible bird's position can be found the call falls back to an unseen
                    // spot.
                    var wasShown = fromShown && ShownPlace(species, near, out world);
                    // An unseen call is placed nearby with probability landExtra / far, the share
                    // of far calls that the land adds.
                    if (!wasShown) world = UnseenPlace(species, landExtra > 0f && random.NextDouble() * far < landExtra);

                    // A call that cannot start, because no voice is free or its clip is still
                    // loading, still ends the species loop for this frame.
                    if (!Call(i, world, zoom, wasShown)) break;
                    if (wasShown) ShownCalls++;
                    // Every spontaneous call may start a bout of up to three follow-ups.
                    MaybeBout(i, world, 3, wasShown);
                    // At most one spontaneous call starts per frame, and species earlier in the
                    // catalog are tried first.
                    break;
                }

            // Milliseconds from Stopwatch ticks, recorded both as an all-time maximum and in the
            // ring buffer.
            var elapsed = (System.Diagnostics.Stopwatch.GetTimestamp() - stamp) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            UpdateMsMax = Math.Max(UpdateMsMax, elapsed);
            updateTimes[updateCount++ % updateTimes.Length] = (float)elapsed;
        }

        public double UpdateMsMax { get; private set; }

        int Busy()
        {
            // Counts bird voices only; effect, dog, rooster and goat voices are not included.
            var n = 0;
            foreach (var v in voices) if (v.source.isPlaying) n++;
            return n;
        }

        /// <summary>The camera's height above the ground.</summary>
        public float Altitude { get; private set; }

        float PlaceEar()
        {
            // Prefers the camera controller, then the main camera.
            var camera = bootstrap.CameraController != null
                ? bootstrap.CameraController.transform
                : (Camera.main != null ? Camera.main.transform : null);
            if (camera == null)
            {
                ear = cameraPosition = Vector3.zero;
                Altitude = 0f;
                // Without any camera the ear sits at the origin and nothing is faded by height.
                return 1f;
            }
            cameraPosition = camera.position;
            var anchor = bootstrap.CameraController != null ? bootstrap.CameraController.Target : cameraPosition;
            // At most EarOffset metres from the target, along the line to the camera.
            var span = cameraPosition - anchor;
            var spanDistance = span.magnitude;
            // With the target at the origin and the camera 100 m away, the ear sits 20 m from the
            // target toward the camera; a camera 12 m away puts the ear at the camera itself.
            ear = spanDistance > 0.001f
                ? anchor + span * (Mathf.Min(spanDistance, EarOffset) / spanDistance)
                : anchor;
            // Height above the ground under the camera. The site's ground lookup takes the negated
            // z, as SampleLand and UnseenPlace also do.
            Altitude = cameraPosition.y - bootstrap.GroundY(cameraPosition.x, -cameraPosition.z);
            return AltitudeFade(Altitude);
        }

        /// <summary>Full level up to 10 m, eased to none by 300 m.</summary>
        public static float AltitudeFade(float height)
        {
            if (height <= 10f) return 1f;
            // Logarithmic between 10 m and 300 m (10 × 30), eased with smoothstep: at about 54.8
            // m, the geometric middle, t is 0.5 and the fade is 0.5; at 300 m it is 0.
            var t = Mathf.Clamp01(Mathf.Log(height / 10f) / Mathf.Log(30f));
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>The wind never fades below HighWind with height.</summary>
        public static float WindAltitudeFade(float height) =>
            HighWind + (1f - HighWind) * AltitudeFade(height);

        public float DipNow => dipNow;

        /// <summary>
        /// Puts a source at the same offset from the camera as the sound has from the ear, so
        /// distance and direction are heard as if from the ear.
        /// </summary>
        Vector3 Heard(Vector3 world) => cameraPosition + (world - ear);
        /// <summary>
        /// Zoom from the last PlaceEar, for calls started outside Update.
        /// </summary>
        float earZoom = 1f;

        float? SampleLand()
        {
            var siteData = bootstrap.Site;
            var view = bootstrap.View;
            // Returns null, meaning no sample this time, when the site cells, world or ecology are
            // not ready.
            if (siteData?.cells == null || view?.World == null || view.Ecology == null) return null;
            var cells = Torlavex.Net.WorldCells.Of(view.World);
            if (cells == null || !view.Ecology.TryIndex(cells, out var index)) return null;
            // Computed once; the hex spacing is taken as fixed for the site.
            if (landHexArea <= 0f) landHexArea = HexAreaOf(siteData);
            var now = (long)bootstrap.ServerNow;
            var x = ear.x;
            // The land is measured within 35 m of the ear, in site coordinates where z is negated.
            var z = -ear.z;
            return land.Measure(Torlavex.Play.CrownSpace.CellsNear(siteData, x, z, 35d), index.InHex,
                plant => StageOf(plant, now), x, z, landHexArea);
        }

        static int StageOf(PlantIndex.Plant plant, long now)
        {
            // An unanchored plant uses its stored growth; an anchored one is evaluated at the
            // current server second, falling back to the stored growth when that gives none.
            if (!plant.Anchored) return plant.Growth;
            var growth = Torlavex.Net.WorldAnchors.Evaluate(ref plant.Anchor, now).Growth;
            return (int)(growth ?? plant.Growth);
        }

        /// <summary>Hex area from the median spacing between neighbouring cells.</summary>
        static float HexAreaOf(SiteData siteData)
        {
            var spacings = new List<float>();
            foreach (var cell in siteData.cells)
            {
                if (cell.neighbors == null || siteData.CellsByIndex == null) continue;
                foreach (var id in cell.neighbors)
                    if (siteData.CellsByIndex.TryGetValue(id, out var neighbor))
                        spacings.Add(Mathf.Sqrt((neighbor.x - cell.x) * (neighbor.x - cell.x) + (neighbor.z - cell.z) * (neighbor.z - cell.z)));
                // The search stops after the first cell that brings the total to 300 spacings, so
                // a few more than 300 may be collected.
                if (spacings.Count >= 300) break;
            }
            // Without any neighbouring pair a spacing of 3 m is assumed.
            if (spacings.Count == 0) return LandSound.HexArea(3f);
            spacings.Sort();
            // The median, the middle element after sorting, so a few odd links do not skew the
            // area.
            return LandSound.HexArea(spacings[spacings.Count / 2]);
        }

        void UpdateBeds(float hour, float zoom)
        {
            // Smoothing factor with a 2-second time constant; at 60 frames per second t is about
            // 0.0083 per frame.
            var t = 1f - Mathf.Exp(-Time.unscaledDeltaTime / 2f);
            // dipNow moves toward dipGain until dipUntil, then back toward 1, with a 0.25-second
            // time constant. It scales every bed, wind included.
            dipNow += ((time < dipUntil ? dipGain : 1f) - dipNow) * (1f - Mathf.Exp(-Time.unscaledDeltaTime / 0.25f));

            foreach (var bed in beds)
            {
                // Moves linearly, so a mute or unmute completes in StopFade, 0.15 s.
                bed.mute = Mathf.MoveTowards(bed.mute, bed.muted ? 0f : 1f, Time.unscaledDeltaTime / StopFade);
                if (bed.bed.profile == "wind")
                {
                    // Eases toward the same value WindAltitudeFade would give for this zoom, so
                    // the wind never drops below HighWind at height.
                    bed.distance += (HighWind + (1f - HighWind) * zoom - bed.distance) * t;
                    // Wind loudness is the product of master, rest gain, bed level,
                    // SiteWind.Level, the height fade, mute, dip and the land gain; it does not
                    // follow the hour profile.
                    var amplitude = Master * RestGain * bed.bed.level * SiteWind.Level * bed.distance * bed.mute * dipNow
                        * AmbienceCatalog.LandGain(bed.bed, land.Share);
                    // A stronger wind opens the low-pass, from 2400 Hz at rest up to 3600 Hz.
                    if (bed.filter != null) bed.filter.cutoffFrequency = WindCutoff(SiteWind.Level);
                    // A new gust starts on the other source and crossfades in.
                    if (bed.other != null && bed.fade >= 1f && bed.spell != SiteWind.Current
                        && bed.source.clip != null)
                    {
                        bed.spell = SiteWind.Current;
                        // The incoming source starts at a random point of the same clip, silent,
                        // and rises over the crossfade.
                        bed.other.time = RandomPoint(bed.source.clip);
                        bed.other.volume = 0f;
                        bed.other.Play();
                        bed.fade = 0f;
                    }
                    if (bed.fade < 1f)
                    {
                        // Equal-power crossfade.
                        bed.fade = Mathf.Min(1f, bed.fade + Time.unscaledDeltaTime / 6f);
                        // Cosine and sine keep summed power constant: halfway, at π/4, each source
                        // is at 0.707 of the amplitude.
                        var angle = bed.fade * Mathf.PI * 0.5f;
                        bed.source.volume = amplitude * Mathf.Cos(angle);
                        bed.other.volume = amplitude * Mathf.Sin(angle);
                        if (bed.fade >= 1f)
                        {
                            // After the swap, source is again the audible one and other is idle
                            // for the next gust.
                            bed.source.Stop();
                            (bed.source, bed.other) = (bed.other, bed.source);
                        }
                    }
                    else bed.source.volume = amplitude;
                    continue;
                }

                // Slow loudness swing from two sine periods, set per bed at Build.
                var swing = AmbienceCatalog.Swing(time, bed.bed.swing, bed.period1, bed.period2, bed.phase1, bed.phase2);
                var gap = 1f;
                if (bed.bed.gapEveryMax > 0f)
                {
                    // A fresh gap is only taken once the previous one is over.
                    if (time >= bed.nextGap && time >= bed.gapEnd)
                    {
                        // The next gap is scheduled from the end of this one, so gaps never
                        // overlap.
                        bed.gapEnd = time + Range(bed.bed.gapLengthMin, bed.bed.gapLengthMax);
                        bed.nextGap = bed.gapEnd + Range(bed.bed.gapEveryMin, bed.bed.gapEveryMax);
                    }
                    // During a gap the target drops to gapDepth; a depth of 0 means full silence.
                    if (time < bed.gapEnd) gap = bed.bed.gapDepth;
                }
                // lull follows with an 8-second time constant, so gaps fade in and out slowly.
                bed.lull += (gap - bed.lull) * (1f - Mathf.Exp(-Time.unscaledDeltaTime / 8f));
                if (gap == 0f && bed.lull < 0.01f && !bed.moved && bed.source.clip != null)
                {
                    // Moved once per silent lull.
                    bed.source.time = RandomPoint(bed.source.clip);
                    bed.moved = true;
                }
                // Any time outside a full-silence gap re-arms the jump for the next silent lull.
                if (gap > 0f) bed.moved = false;
                // Unlike wind, other beds follow the hour profile and fade fully with height
                // through zoom.
                var target = Master * RestGain * bed.bed.level * bed.profile.At(hour) * swing * bed.lull * zoom
                    * AmbienceCatalog.LandGain(bed.bed, land.Share);
                // Level eases toward the target with the same 2-second smoothing as the wind
                // distance.
                bed.level += (target - bed.level) * t;
                bed.source.volume = bed.level * bed.mute * dipNow;
            }
        }

        bool ShownPlace(AmbienceCatalog.Species species, int near, out Vector3 world)
        {
            // The great owl has at most one position; without it the call is not from a visible
            // bird.
            if (species.wildlife == GreatOwl)
            {
                var owl = bootstrap.Living?.Creatures?.OwlPosition;
                world = owl ?? Vector3.zero;
                return owl.HasValue;
            }
            var living = bootstrap.Living?.Creatures;
            if (living == null) { world = Vector3.zero; return false; }
            var found = false; world = Vector3.zero;
            // Up to two picks among the near birds. A settled bird ends the search; otherwise the
            // last bird found is used even if it was not settled.
            for (var pick = 0; pick < 2; pick++)
            {
                if (living.BirdPosition(ear, NearRadius, (uint)species.wildlife,
                        random.Next(near), out var position, out var settled))
                {
                    world = position; found = true;
                    if (settled) break;
                }
            }
            return found;
        }

        Vector3 UnseenPlace(AmbienceCatalog.Species species, bool nearby = false)
        {
            var bearing = Range(0f, 2f * Mathf.PI);
            var outer = species.distanceMax;
            var inner = species.distanceMin;
            if (nearby)
            {
                // A nearby spot is kept within 30 m, and its inner bound within half the outer
                // one.
                outer = Mathf.Min(outer, 30f);
                inner = Mathf.Min(inner, 0.5f * outer);
            }
            // Area-uniform so they do not press against the edge of the view.
            var distance = Mathf.Sqrt(Range(inner * inner, outer * outer));
            var x = ear.x + Mathf.Cos(bearing) * distance;
            var z = ear.z + Mathf.Sin(bearing) * distance;
            // The height is added above the ground at that spot.
            var ground = bootstrap.GroundY(x, -z);
            return new Vector3(x, ground + Range(species.heightMin, species.heightMax), z);
        }

        bool Call(int s, Vector3 world, float zoom, bool fromShown = false, int only = 0, float gain = 1f,
            bool dev = false, bool takeVoice = false, bool sign = false)
        {
            var species = catalog.species[s];
            // Takes the first free bird voice; only dev and takeVoice calls may steal the oldest.
            var slot = VoiceFor(voices.Length, i => voices[i].source.isPlaying, i => voices[i].started, dev | takeVoice);
            if (slot < 0) return false;
            // A positive only forces that clip number; otherwise PickClip chooses from the
            // species' clips and the last one played.
            var number = only > 0 ? only : AmbienceCatalog.PickClip(species.clips, lastClip[s], random.NextDouble());
            var clip = Clip(ClipName(species.id, number));
            // A clip still loading or missing ends the call before the voice is touched, and the
            // caller sees false.
            if (clip == null) return false;
            lastClip[s] = number;
            // Every started call resets the MinGap timer for spontaneous calls.
            lastCall = time;
            ref var voice = ref voices[slot];
            voice.world = world;
            voice.source.transform.position = Heard(world);
            var distance = Vector3.Distance(world, ear);
            // The low-pass is set once from the distance at start and is not updated as the ear
            // moves.
            voice.cutoff = voice.filter.cutoffFrequency = CutoffFor(distance);
            voice.source.clip = clip;
            // Detunes by up to half a semitone: a factor between 2^(−0.5/12) ≈ 0.971 and
            // 2^(0.5/12) ≈ 1.029.
            voice.source.pitch = Mathf.Pow(2f, Range(-0.5f, 0.5f) / 12f);
            // Level varies by ±2 dB: with EarOffset at 20 the factor runs from 10^(−0.1) ≈ 0.794
            // to 10^(0.1) ≈ 1.259.
            voice.baseVolume = Master * RestGain * species.level * gain * Mathf.Pow(10f, Range(-2f, 2f) / EarOffset);
            voice.fade = 1f;
            voice.fadeRate = 0f;
            voice.started = time;
            voice.source.volume = Mathf.Clamp01(voice.baseVolume * zoom);
            // Stopping first makes a stolen or reused source restart from the beginning.
            voice.source.Stop();
            voice.source.Play();
            CallCounts[species.id] = CallCounts.TryGetValue(species.id, out var count) ? count + 1 : 1;
            MaxVoices = Math.Max(MaxVoices, Busy());
            // A shown landing call at 18.2 m logs "12.34,id,id-6,shown,18.2,soft"; CallTag
            // supplies the last field.
            CallLog?.Add(FormattableString.Invariant(
                $"{time:0.00},{species.id},{clip.name},{(fromShown ? "shown" : "unseen")},{distance:0.0}{CallTag(dev, sign, gain, only)}"));
            Played(clip.name, sign ? "from a hint sign beyond the view" : fromShown ? "from a bird in view" : "from an unseen bird", distance, dev);
            return true;
        }

        /// <summary>The first free voice, or when taking one, the one that
        /// started longest ago.</summary>
        public static int VoiceFor(int count, Func<int, bool> busy, Func<int, float> started, bool take)
        {
            // A free voice always wins; otherwise, when taking, the one with the earliest start
            // time.
            for (var i = 0; i < count; i++)
                if (!busy(i)) return i;
            if (!take || count == 0) return -1;
            // With three busy voices started at 5, 2 and 9 seconds, index 1 is taken. Without take
            // the result is -1, and so it is for an empty pool.
            var oldest = 0;
            for (var i = 1; i < count; i++)
                if (started(i) < started(oldest)) oldest = i;
            return oldest;
        }

        public static string CallTag(bool dev, bool sign, float gain, int only)
        {
            // Tags take precedence in this order: dev, sign, a gain other than 1 ("soft"), a
            // forced clip ("arrival"), then none.
            if (dev) return ",dev";
            if (sign) return ",sign";
            if (gain != 1f) return ",soft";
            return only > 0 ? ",arrival" : "";
        }

        public bool CallFrom(uint wildlifeSpecies, Vector3 head)
        {
            if (voices == null || catalog == null || !playing) return false;
            var index = catalog.ByWildlife(wildlifeSpecies);
            // A call from outside at the creature's head: clip 1, logged as shown, and allowed to
            // steal the oldest bird voice.
            return index >= 0 && Call(index, head, earZoom, true, 1, 1f, false, true);
        }

        public bool SignCall(uint wildlifeSpecies, int clip, Vector3 at)
        {
            if (voices == null || catalog == null || !playing) return false;
            var index = catalog.ByWildlife(wildlifeSpecies);
            // A sign call plays the given clip as an unseen call tagged ",sign" and does not steal
            // a busy voice.
            return index >= 0 && Call(index, at, earZoom, false, clip, 1f, false, false, true);
        }

        public bool PlayEffect(AudioClip clip, Vector3 world, float level, string id, float pitch = 1f, string from = "from a special event")
        {
            if (effects == null || catalog == null || !playing || clip == null) return false;
            // Takes the first free effect voice only; there is no stealing here.
            var slot = -1;
            for (var i = 0; i < effects.Length; i++)
                if (!effects[i].source.isPlaying) { slot = i; break; }
            if (slot < 0)
            {
                EffectsLeftOut++;
                return false;
            }
            ref var voice = ref effects[slot];
            voice.world = world;
            voice.source.transform.position = Heard(world);
            var distance = Vector3.Distance(world, ear);
            voice.cutoff = voice.filter.cutoffFrequency = CutoffFor(distance);
            voice.source.clip = clip;
            voice.source.pitch = pitch;
            voice.baseVolume = Master * RestGain * level;
            voice.fade = 1f;
            voice.fadeRate = 0f;
            voice.started = time;
            // Uses the zoom stored by the last Update; the effect then fades with height through
            // Tend.
            voice.source.volume = Mathf.Clamp01(voice.baseVolume * earZoom);
            voice.source.Stop();
            voice.source.Play();
            CallCounts[id] = CallCounts.TryGetValue(id, out var count) ? count + 1 : 1;
            CallLog?.Add(FormattableString.Invariant($"{time:0.00},{id},{clip.name},event,{distance:0.0}"));
            Played(clip.name, @from, distance, false);
            return true;
        }

        /// <summary>Lowers the beds to the gain for the given seconds.</summary>
        public void Dip(float gain, float seconds)
        {
            // The gain is clamped to 0–1 and the dip lasts from the current sound time; a new Dip
            // replaces the previous one.
            dipGain = Mathf.Clamp01(gain);
            dipUntil = time + seconds;
        }

        void Tend(ref Voice v, float zoom, float dt)
        {
            if (!v.source.isPlaying) return;
            // Sources follow the ear every frame, because Heard depends on both the ear and the
            // camera.
            v.source.transform.position = Heard(v.world);
            if (v.fadeRate > 0f)
            {
                // A fade-out runs only once fadeRate is set; with StopFade 0.15 the rate is about
                // 6.67 per second, and a full voice reaches zero in 0.15 s.
                v.fade -= v.fadeRate * dt;
                if (v.fade <= 0f)
                {
                    v.source.Stop();
                    // Resetting fade and fadeRate after the stop leaves the voice ready for its
                    // next call at full level.
                    v.fade = 1f;
                    v.fadeRate = 0f;
                    return;
                }
            }
            v.source.volume = Mathf.Clamp01(v.baseVolume * zoom * v.fade);
        }

        public LastSound Last { get; private set; }

        void Played(string clip, string from, float meters, bool dev)
        {
            // Snapshot of the latest sound started, with its source description and distance.
            Last = new LastSound { clip = clip, @from = @from, meters = meters, at = time, dev = dev };
        }

        /// <summary>Dev: plays one sound by clip name; returns an empty string
        /// or why it did not play.</summary>
        public string Play(string clip)
        {
            // Dog and rooster names are handled first, because these play through the site's
            // animals even while sound is off.
            if (BridgeVoice.TryParse(clip, out _, out _))
            {
                var animals = SiteAnimals.Active;
                if (animals == null || animals.Voice == null) return "Bridge is not on this site.";
                if (!animals.Say(clip)) return "Bridge has no clip " + clip + ".";
                if (voices != null && !dogClipsRequested) RequestDogClips();
                // The animal already received the clip, so with sound off only its mouth moves,
                // and the message says so.
                if (controller == null || !controller.SoundOn) return "Sound is off: Bridge moves her mouth only.";
                return "";
            }
            if (RoosterVoice.TryParse(clip, out _))
            {
                var animals = SiteAnimals.Active;
                if (animals?.Crows == null) return "No rooster is on this site.";
                if (!animals.Crow(clip)) return "The roosters have no clip " + clip + ".";
                if (controller == null || !controller.SoundOn) return "Sound is off: the rooster crows silently.";
                return "";
            }
            // Every other sound needs the catalog, the built voices and sound playing.
            if (catalog == null || voices == null || !playing) return "Turn sound on to play a sound.";
            if (GoatVoice.TryParse(clip, out var kid, out var goatNumber))
            {
                // The number must lie between 1 and the catalog's clip count for that goat kind.
                if (goatNumber < 1 || goatNumber > (catalog.GoatSoundFor(kid)?.clips ?? 0)) return "Unknown sound " + clip + ".";
                if (chorus == null || !chorus.Nearest(out var goat)) return "No goat is near the view.";
                if (!goatClipsRequested) RequestGoatClips();
                // The first request of a clip only starts its load; the caller is asked to try
                // again.
                if (Clip(clip) == null) return "Loading; try again.";
                // A kid's voice is raised by 8 percent over the goat's own pitch.
                var pitch = goat.pitch * (kid ? 1.08f : 1f);
                if (!PlayGoat(in goat, kid, goatNumber, pitch, "the Dev tools")) return "No voice is free.";
                // The mouth timing is sent only after the sound has actually started.
                goat.goat.Speak(goatTiming.Mouth(kid, goatNumber), pitch);
                return "";
            }
            if (beds != null)
                foreach (var bed in beds)
                    if (bed.bed.clip == clip)
                    {
                        // Playing a bed's clip only unmutes that bed; it does not restart it.
                        bed.muted = false;
                        return "";
                    }
            var dash = clip.LastIndexOf('-');
            // The name is split at its last dash: "wren-2" gives id "wren" and number 2.
            if (dash <= 0 || !int.TryParse(clip.Substring(dash + 1), out var number)) return "Unknown sound " + clip + ".";
            var index = catalog.species.FindIndex(x => x.id == clip.Substring(0, dash));
            if (index < 0 || number < 1 || number > catalog.species[index].clips) return "Unknown sound " + clip + ".";
            var species = catalog.species[index];
            var near = species.wildlife >= 0 ? Mathf.Min(MaxShownPerSpecies, shown[species.wildlife]) : 0;
            Vector3 world = default;
            // A species with birds in view is placed at one of them, otherwise at an unseen spot.
            var fromShown = near > 0 && ShownPlace(species, near, out world);
            if (!fromShown) world = UnseenPlace(species, false);
            // Zoom comes from the last stored altitude, since this runs outside Update.
            var zoom = AltitudeFade(Altitude);
            if (Clip(clip) == null) return "Loading; try again.";
            // A dev call may steal the oldest bird voice, so "No voice is free." appears only when
            // the clip is missing or no bird voices exist.
            if (!Call(index, world, zoom, fromShown, number, 1f, true)) return "No voice is free.";
            return "";
        }

        /// <summary>Dev: fades out every voice playing this clip, or mutes the bed.</summary>
        public void Stop(string clip)
        {
            // Dog names hush the site's animals, then fade every dog voice that plays this clip.
            if (BridgeVoice.TryParse(clip, out _, out _))
            {
                SiteAnimals.Active?.Hush();
                if (voices != null && dogVoice.source.isPlaying && dogVoice.source.clip != null && dogVoice.source.clip.name == clip)
                    dogVoice.fadeRate = 1f / StopFade;
                if (voices != null && pantVoice.source.isPlaying && pantVoice.source.clip != null && pantVoice.source.clip.name == clip)
                    pantVoice.fadeRate = 1f / StopFade;
                if (pantSlots != null)
                    for (var i = 0; i < pantSlots.Length; i++)
                        if (pantSlots[i].voice.source.isPlaying && pantSlots[i].voice.source.clip != null && pantSlots[i].voice.source.clip.name == clip)
                            pantSlots[i].voice.fadeRate = 1f / StopFade;
                if (barkSlots != null)
                    for (var i = 0; i < barkSlots.Length; i++)
                        if (barkSlots[i].voice.source.isPlaying && barkSlots[i].voice.source.clip != null && barkSlots[i].voice.source.clip.name == clip)
                            barkSlots[i].voice.fadeRate = 1f / StopFade;
                return;
            }
            if (RoosterVoice.TryParse(clip, out _))
            {
                // Cancels pending crows and fades any rooster voice playing this clip.
                SiteAnimals.Active?.Crows?.Cancel();
                if (roosters != null)
                    for (var i = 0; i < roosters.Length; i++)
                        if (roosters[i].voice.source.isPlaying && roosters[i].voice.source.clip != null && roosters[i].voice.source.clip.name == clip)
                            roosters[i].voice.fadeRate = 1f / StopFade;
                return;
            }
            if (beds != null)
                foreach (var bed in beds)
                    if (bed.bed.clip == clip)
                    {
                        // Stopping a bed only mutes it, so Play with the same clip brings it back.
                        bed.muted = true;
                        return;
                    }
            if (voices == null) return;
            if (goatVoices != null)
                for (var i = 0; i < goatVoices.Length; i++)
                    if (goatVoices[i].source.isPlaying && goatVoices[i].source.clip != null && goatVoices[i].source.clip.name == clip)
                    {
                        goatVoices[i].fadeRate = 1f / StopFade;
                        // The goat's mouth gets an empty timing, so it stops moving with the
                        // sound.
                        goatSpeakers[i]?.Speak(Array.Empty<float>(), 1f);
                    }
            for (var i = 0; i < voices.Length; i++)
                if (voices[i].source.isPlaying && voices[i].source.clip != null && voices[i].source.clip.name == clip)
                    voices[i].fadeRate = 1f / StopFade;
            for (var i = 0; i < effects.Length; i++)
                if (effects[i].source.isPlaying && effects[i].source.clip != null && effects[i].source.clip.name == clip)
                    effects[i].fadeRate = 1f / StopFade;
        }

        // ---------------------------------------------------------- the dog

        int dogFrame = -100;

        void RequestDogClips()
        {
            // Marked first; missing clips are reported by Clip and not retried.
            dogClipsRequested = true;
            foreach (var sound in catalog.dog)
                for (var n = 1; n <= sound.clips; n++) Clip(ClipName(sound.id, n));
        }

        /// <summary>The dog's own utterance clock, called every frame she is
        /// on the site.</summary>
        public void DogFrame(Vector3 head, DogUtterance? saying, double now, float panting)
        {
            dogHead = head;
            dogSaying = saying;
            dogNow = now;
            dogPanting = panting;
            // The frame stamp lets UpdateDog treat the dog as gone after more than five frames
            // without a call here.
            dogFrame = Time.frameCount;
        }

        void UpdateDog(float zoom, float dt)
        {
            if (catalog == null || catalog.dog.Count == 0) return;
            // After more than five frames without DogFrame both dog voices stop at once, with no
            // fade.
            if (Time.frameCount - dogFrame > 5)
            {
                if (dogVoice.source.isPlaying) dogVoice.source.Stop();
                if (pantVoice.source.isPlaying) pantVoice.source.Stop();
                dogPlayed = null;
                return;
            }
            if (!dogClipsRequested) RequestDogClips();

            if (dogSaying != null)
            {
                var saying = dogSaying.Value;
                // Same compares the utterances, so one utterance fed over many frames starts only
                // once.
                if (dogPlayed == null || !dogPlayed.Value.Same(saying))
                {
                    dogPlayed = saying;
                    // Offset is how far the server clock already is into the utterance: one that
                    // started 0.3 s ago plays from 0.3 s into its clip. A future start or one
                    // within 0.05 s of its end is skipped, though still marked as played.
                    var offset = (float)(dogNow - saying.start);
                    if (offset >= 0f && offset < saying.length - HighWind)
                        PlayDog(ref dogVoice, saying.Clip, offset, saying.why);
                }
            }
            dogVoice.world = dogHead;
            Tend(ref dogVoice, zoom, dt);

            // The pant yields while a bark is playing.
            var barking = dogVoice.source.isPlaying;
            var panting = DogVisual.PantVolume(dogPanting) > 0f && !barking;
            // A pant clip starts only while panting and no other pant is playing; the next clip is
            // chosen against the last one.
            if (panting && !pantVoice.source.isPlaying)
            {
                var sound = catalog.DogSoundFor(BridgeVoice.Ids[5]);
                if (sound != null)
                {
                    var n = AmbienceCatalog.PickClip(sound.clips, lastPant, random.NextDouble());
                    if (PlayDog(ref pantVoice, ClipName(sound.id, n), 0f, "she pants after a run")) lastPant = n;
                }
            }
            if (pantVoice.source.isPlaying)
            {
                // When panting stops the pant fades out over 0.4 s; while it goes on, the fade
                // follows the pant volume each frame.
                if (!panting && pantVoice.fadeRate <= 0f) pantVoice.fadeRate = 1f / 0.4f;
                else if (panting && pantVoice.fadeRate <= 0f) pantVoice.fade = DogVisual.PantVolume(dogPanting);
            }
            pantVoice.world = dogHead;
            Tend(ref pantVoice, zoom, dt);
        }

        bool PlayDog(ref Voice v, string name, float offset, string why)
        {
            // Only names that BridgeVoice can parse are played; the parsed call selects the
            // catalog sound.
            if (!BridgeVoice.TryParse(name, out var call, out _)) return false;
            var sound = catalog.DogSoundFor(BridgeVoice.Ids[(int)call]);
            var clip = sound != null ? Clip(name) : null;
            // A missing clip or an offset past its end plays nothing.
            if (clip == null || offset >= clip.length) return false;
            v.world = dogHead;
            v.source.transform.position = Heard(dogHead);
            var distance = Vector3.Distance(dogHead, ear);
            v.cutoff = v.filter.cutoffFrequency = CutoffFor(distance);
            // The sound's reach becomes maxDistance, which stretches the custom rolloff curve made
            // in MakeVoice.
            v.source.maxDistance = sound.reach;
            v.source.clip = clip;
            v.source.pitch = 1f;
            v.baseVolume = Master * RestGain * sound.level;
            // Only the pant on the dedicated pant voice starts at the panting volume; every other
            // dog sound starts at full fade.
            v.fade = call == DogCall.Pant && v.source == pantVoice.source ? DogVisual.PantVolume(dogPanting) : 1f;
            v.fadeRate = 0f;
            v.started = time;
            v.source.Stop();
            v.source.time = offset;
            v.source.Play();
            CallCounts[sound.id] = CallCounts.TryGetValue(sound.id, out var dogCount) ? dogCount + 1 : 1;
            CallLog?.Add(FormattableString.Invariant($"{time:0.00},{sound.id},{clip.name},bridge,{distance:0.0},{why}"));
            Played(clip.name, "from Bridge", distance, why == "the Dev tools");
            return true;
        }

        // ---------------------------------------------- adopted dogs' pants

        const int AdoptedPantVoiceCount = 3;
        PantSlot[] pantSlots;
        /// <summary>
        /// Adopted dogs that pant, keyed by dog id and fed by PantFrame.
        /// </summary>
        readonly Dictionary<string, Panter> panters = new Dictionary<string, Panter>();
        /// <summary>
        /// Reused list of ids to remove, since a dictionary cannot be changed while it is
        /// enumerated.
        /// </summary>
        readonly List<string> pantersGone = new List<string>();

        public void PantFrame(string dog, Vector3 head, float panting, float pitch)
        {
            if (dog == null) return;
            // A dog seen for the first time gets an entry with no voice slot.
            if (!panters.TryGetValue(dog, out var panter)) panters[dog] = panter = new Panter();
            panter.head = head;
            panter.panting = panting;
            panter.pitch = pitch;
            panter.frame = Time.frameCount;
        }

        /// <summary>
        /// Current volume of the site dog's pant voice, or 0 before Build or while it is silent.
        /// </summary>
        public float BridgePantingVolume => voices != null && pantVoice.source.isPlaying ? pantVoice.source.volume : 0f;

        /// <summary>
        /// Sum of the volumes of all adopted pant voices that play, fading ones included.
        /// </summary>
        public float AdoptedPantingVolume
        {
            get
            {
                var sum = 0f;
                if (pantSlots != null)
                    foreach (var slot in pantSlots) if (slot.voice.source.isPlaying) sum += slot.voice.source.volume;
                return sum;
            }
        }

        /// <summary>
        /// Counts only playing slots that still have an owner, so voices fading after Release are
        /// left out.
        /// </summary>
        public int AdoptedPantsPlaying
        {
            get
            {
                var sum = 0;
                if (pantSlots != null)
                    foreach (var slot in pantSlots) if (slot.dog != null && slot.voice.source.isPlaying) sum++;
                return sum;
            }
        }

        void UpdateAdoptedPants(float zoom, float dt)
        {
            if (pantSlots == null || catalog == null) return;
            pantersGone.Clear();
            foreach (var (dog, panter) in panters)
                if (Time.frameCount - panter.frame > 5) pantersGone.Add(dog);
            // A dog unfed for more than five frames gives up its slot, which fades out, and is
            // forgotten.
            foreach (var dog in pantersGone)
            {
                if (panters[dog].slot >= 0) Release(panters[dog].slot);
                panters.Remove(dog);
            }
            // A slot whose dog has gone or stopped panting is given up.
            for (var i = 0; i < pantSlots.Length; i++)
            {
                var held = pantSlots[i].dog;
                // A slot is released when its dog is gone or its pant volume has fallen to zero.
                if (held != null && (!panters.TryGetValue(held, out var holder) || DogVisual.PantVolume(holder.panting) <= 0f))
                    Release(i);
            }
            // A panting dog without a voice takes a free one, or the one of a
            // dog clearly farther away.
            foreach (var (dog, panter) in panters)
            {
                if (panter.slot >= 0 || DogVisual.PantVolume(panter.panting) <= 0f) continue;
                var distance = Vector3.Distance(panter.head, ear);
                var free = -1;
                var farthest = -1;
                // Only a slot whose dog is more than 2 m farther away can be taken: a new dog at
                // 10 m takes the slot of a dog at 15 m but not one at 11.5 m.
                var farthestDistance = distance + 2f;
                for (var i = 0; i < pantSlots.Length; i++)
                {
                    if (pantSlots[i].dog == null)
                    {
                        // Among free slots, one whose voice has stopped is preferred over one
                        // still fading after Release.
                        if (free < 0 || !pantSlots[i].voice.source.isPlaying) free = i;
                    }
                    else
                    {
                        var other = Vector3.Distance(panters[pantSlots[i].dog].head, ear);
                        if (other > farthestDistance) { farthestDistance = other; farthest = i; }
                    }
                }
                // A free slot wins over taking a farther dog's slot; with neither, this dog stays
                // without a voice this frame.
                var slot = free >= 0 ? free : farthest;
                if (slot < 0) continue;
                if (pantSlots[slot].dog != null) Release(slot);
                // The old sound is cut at once, fading or not, so the new dog's pant starts
                // cleanly below.
                pantSlots[slot].voice.source.Stop();
                pantSlots[slot].voice.fadeRate = 0f;
                pantSlots[slot].dog = dog;
                panter.slot = slot;
            }

            for (var i = 0; i < pantSlots.Length; i++)
            {
                ref var slot = ref pantSlots[i];
                if (slot.dog != null)
                {
                    if (!dogClipsRequested) RequestDogClips();
                    var panter = panters[slot.dog];
                    var volume = DogVisual.PantVolume(panter.panting);
                    slot.voice.world = panter.head;
                    // A held slot that is silent starts a new pant clip; while it plays, the fade
                    // follows the dog's pant volume.
                    if (!slot.voice.source.isPlaying)
                    {
                        var sound = catalog.DogSoundFor(BridgeVoice.Ids[5]);
                        if (sound != null) PlayPant(ref slot, sound, panter, volume);
                    }
                    else if (slot.voice.fadeRate <= 0f) slot.voice.fade = volume;
                }
                // Every slot is tended, released ones too, so their fade-outs finish and the
                // sources stop.
                Tend(ref slot.voice, zoom, dt);
            }
        }

        void Release(int slot)
        {
            var dog = pantSlots[slot].dog;
            if (dog != null && panters.TryGetValue(dog, out var panter)) panter.slot = -1;
            pantSlots[slot].dog = null;
            // A released voice fades out over 0.4 s unless it is already fading.
            if (pantSlots[slot].voice.source.isPlaying && pantSlots[slot].voice.fadeRate <= 0f)
                pantSlots[slot].voice.fadeRate = 1f / 0.4f;
        }

        void PlayPant(ref PantSlot slot, AmbienceCatalog.AnimalSound sound, Panter p, float volume)
        {
            // Each slot remembers its own last clip, so the same dog rarely repeats a pant at
            // once.
            var number = AmbienceCatalog.PickClip(sound.clips, slot.last, random.NextDouble());
            var clip = Clip(ClipName(sound.id, number));
            if (clip == null) return;
            ref var v = ref slot.voice;
            v.world = p.head;
            v.source.transform.position = Heard(p.head);
            var distance = Vector3.Distance(p.head, ear);
            v.cutoff = v.filter.cutoffFrequency = CutoffFor(distance);
            v.source.maxDistance = sound.reach;
            v.source.clip = clip;
            v.source.pitch = p.pitch;
            v.baseVolume = Master * RestGain * sound.level;
            v.fade = volume;
            v.fadeRate = 0f;
            v.started = time;
            v.source.Stop();
            v.source.time = 0f;
            v.source.Play();
            slot.last = number;
            CallCounts[sound.id] = CallCounts.TryGetValue(sound.id, out var pantCount) ? pantCount + 1 : 1;
            CallLog?.Add(FormattableString.Invariant($"{time:0.00},{sound.id},{clip.name},{slot.dog},{distance:0.0},it pants"));
            Played(clip.name, "from " + slot.dog, distance, false);
        }

        // ---------------------------------------------- adopted dogs' barks

        const int AdoptedBarkVoiceCount = 3;
        BarkSlot[] barkSlots;
        /// <summary>
        /// Adopted dogs that bark, keyed by dog id and fed by BarkFrame.
        /// </summary>
        readonly Dictionary<string, Barker> barkers = new Dictionary<string, Barker>();
        readonly List<string> barkersGone = new List<string>();

        public void BarkFrame(string dog, Vector3 head, DogUtterance? saying, double now, float pitch)
        {
            if (dog == null) return;
            if (!barkers.TryGetValue(dog, out var barker)) barkers[dog] = barker = new Barker();
            barker.head = head;
            barker.saying = saying;
            barker.now = now;
            barker.pitch = pitch;
            barker.frame = Time.frameCount;
        }

        public int AdoptedBarksPlaying
        {
            get
            {
                var sum = 0;
                if (barkSlots != null)
                    foreach (var slot in barkSlots)
                        if (slot.dog != null && slot.voice.source.isPlaying) sum++;
                return sum;
            }
        }

        void UpdateAdoptedBarks(float zoom, float dt)
        {
            if (barkSlots == null || catalog == null) return;
            // Dog clips are requested as soon as any adopted dog has reported in.
            if (barkers.Count > 0 && !dogClipsRequested) RequestDogClips();
            barkersGone.Clear();
            foreach (var (dog, barker) in barkers)
                if (Time.frameCount - barker.frame > 5) barkersGone.Add(dog);
            foreach (var dog in barkersGone)
            {
                // A gone dog's slot loses its owner but its voice plays on to the end of the clip.
                if (barkers[dog].slot >= 0) barkSlots[barkers[dog].slot].dog = null;
                barkers.Remove(dog);
            }
            foreach (var (dog, barker) in barkers)
            {
                if (barker.saying == null) continue;
                var saying = barker.saying.Value;
                // Each utterance plays once per dog.
                if (barker.played != null && barker.played.Value.Same(saying)) continue;
                barker.played = saying;
                var offset = (float)(barker.now - saying.start);
                // A future start or one within 0.05 s of its end is skipped, but stays marked as
                // played.
                if (offset < 0f || offset >= saying.length - HighWind) continue;
                var sound = catalog.DogSoundFor(BridgeVoice.Ids[(int)saying.kind]);
                if (sound == null) continue;
                var slot = barker.slot;
                if (slot < 0)
                {
                    // A free voice, or the one of the dog farthest away.
                    var distance = Vector3.Distance(barker.head, ear);
                    // The first stopped voice is taken at once. Otherwise the slot of the farthest
                    // dog beyond this one is taken; a playing slot with no known owner counts as
                    // infinitely far, so it goes first.
                    for (var i = 0; i < barkSlots.Length; i++)
                    {
                        if (!barkSlots[i].voice.source.isPlaying) { slot = i; break; }
                        var n = barkSlots[i].dog;
                        var other = n != null && barkers.TryGetValue(n, out var placed)
                            ? Vector3.Distance(placed.head, ear) : float.MaxValue;
                        if (other > distance) { distance = other; slot = i; }
                    }
                    if (slot < 0) continue;
                    // The previous owner loses its slot and must claim one again for its next
                    // bark.
                    if (barkSlots[slot].dog != null
                        && barkers.TryGetValue(barkSlots[slot].dog, out var previous))
                        previous.slot = -1;
                    barkSlots[slot].dog = dog;
                    barker.slot = slot;
                }
                // A dog keeps its slot after a bark ends and reuses it for the next one.
                PlayBark(ref barkSlots[slot], sound, saying, barker, offset);
            }

            for (var i = 0; i < barkSlots.Length; i++)
            {
                ref var slot = ref barkSlots[i];
                // Held voices follow their dog's head; all slots are tended so fades finish.
                if (slot.dog != null && barkers.TryGetValue(slot.dog, out var held)) slot.voice.world = held.head;
                Tend(ref slot.voice, zoom, dt);
            }
        }

        void PlayBark(ref BarkSlot slot, AmbienceCatalog.AnimalSound sound, DogUtterance said, Barker b, float offset)
        {
            var clip = Clip(said.Clip);
            // A missing or still loading clip, or an offset past its end, plays nothing, and the
            // utterance stays marked as played.
            if (clip == null || offset >= clip.length) return;
            ref var v = ref slot.voice;
            v.world = b.head;
            v.source.transform.position = Heard(b.head);
            var distance = Vector3.Distance(b.head, ear);
            v.cutoff = v.filter.cutoffFrequency = CutoffFor(distance);
            v.source.maxDistance = sound.reach;
            v.source.clip = clip;
            v.source.pitch = b.pitch;
            v.baseVolume = Master * RestGain * sound.level;
            v.fade = 1f;
            v.fadeRate = 0f;
            v.started = time;
            v.source.Stop();
            v.source.time = offset;
            v.source.Play();
            CallCounts[sound.id] = CallCounts.TryGetValue(sound.id, out var barkCount) ? barkCount + 1 : 1;
            CallLog?.Add(FormattableString.Invariant($"{time:0.00},{sound.id},{clip.name},{slot.dog},{distance:0.0},{said.why}"));
            Played(clip.name, "from " + slot.dog, distance, false);
        }

        // ---------------------------------------------- chickens and roosters

        void RequestSquawkClips()
        {
            squawkClipsRequested = true;
            // Four squawk clips are requested, named by AnimalStartle.SquawkClip.
            for (var n = 1; n <= 4; n++) Clip(AnimalStartle.SquawkClip(n));
        }

        public bool ChickenSquawk(Vector3 beak, int clip, float pitch)
        {
            if (!squawkClipsRequested) RequestSquawkClips();
            var sound = Clip(AnimalStartle.SquawkClip(clip));
            // Returns false when the clip is still loading or missing, or when every effect voice
            // is busy.
            return sound != null && PlayEffect(sound, beak, SquawkLevel, "chicken-squawk",
                pitch, "from a startled chicken");
        }

        const int RoosterVoiceCount = 4;
        /// <summary>
        /// At most 4 × (3 + 1) = 16 rooster voices.
        /// </summary>
        const int MostRoosterVoices = RoosterVoiceCount * (MaxShownPerSpecies + 1);
        RoosterSlot[] roosters;
        /// <summary>
        /// Set after the first over-limit rooster, so the error is logged only once.
        /// </summary>
        bool roosterVoicesShort;
        bool roosterClipsRequested;

        void RequestRoosterClips()
        {
            roosterClipsRequested = true;
            for (var n = 1; n <= catalog.rooster.clips; n++) Clip(RoosterVoice.ClipName(n));
        }

        /// <summary>Called every frame a rooster's clock advances.</summary>
        public void RoosterFrame(int slot, Vector3 head, Crow? crow, double now, float pitch)
        {
            if (roosters == null || slot < 0) return;
            // The pool grows to fit the slot number it is fed, up to MostRoosterVoices; a slot of
            // 16 or more is refused.
            if (slot >= roosters.Length)
            {
                if (slot >= MostRoosterVoices)
                {
                    if (!roosterVoicesShort) UnityEngine.Debug.LogError($"Ambience: rooster {slot} has no voice; at most {MostRoosterVoices} roosters crow aloud.");
                    roosterVoicesShort = true;
                    return;
                }
                var grown = roosters.Length;
                // Array.Resize copies the existing slots, structs and all, so voices already
                // playing are kept.
                Array.Resize(ref roosters, slot + 1);
                for (var i = grown; i < roosters.Length; i++)
                    roosters[i] = new RoosterSlot { voice = MakeVoice("Rooster " + i), frame = -100 };
            }
            ref var r = ref roosters[slot];
            r.head = head;
            r.crow = crow;
            r.now = now;
            r.pitch = pitch;
            r.frame = Time.frameCount;
        }

        void UpdateRoosters(float zoom, float dt)
        {
            if (catalog?.rooster == null || roosters == null) return;
            for (var i = 0; i < roosters.Length; i++)
            {
                ref var r = ref roosters[i];
                // A rooster unfed for more than five frames is stopped at once and may crow again
                // when it returns.
                if (Time.frameCount - r.frame > 5)
                {
                    if (r.voice.source.isPlaying) r.voice.source.Stop();
                    r.played = null;
                    continue;
                }
                if (!roosterClipsRequested) RequestRoosterClips();
                if (r.crow != null)
                {
                    // Once per crow per voice.
                    var crow = r.crow.Value;
                    if (r.played == null || !r.played.Value.Same(crow))
                    {
                        var offset = (float)(r.now - crow.start);
                        // Played is set only when the crow really starts, so a crow whose clip is
                        // still loading is tried again next frame at a later offset.
                        if (offset >= 0f && offset < crow.length - HighWind
                            && PlayRooster(ref r, crow, offset))
                            r.played = crow;
                    }
                }
                r.voice.world = r.head;
                Tend(ref r.voice, zoom, dt);
            }
        }

        bool PlayRooster(ref RoosterSlot r, Crow crow, float offset)
        {
            var sound = catalog.rooster;
            var clip = Clip(crow.Clip);
            if (clip == null || offset >= clip.length) return false;
            ref var v = ref r.voice;
            v.world = r.head;
            v.source.transform.position = Heard(r.head);
            var distance = Vector3.Distance(r.head, ear);
            v.cutoff = v.filter.cutoffFrequency = CutoffFor(distance);
            v.source.maxDistance = sound.reach;
            v.source.clip = clip;
            // Each crow varies the rooster's own pitch by up to ±1.5 percent.
            v.source.pitch = r.pitch * Range(0.985f, 1.015f);
            v.baseVolume = Master * RestGain * sound.level;
            v.fade = 1f;
            v.fadeRate = 0f;
            v.started = time;
            v.source.Stop();
            v.source.time = offset;
            v.source.Play();
            CallCounts[sound.id] = CallCounts.TryGetValue(sound.id, out var roosterCount) ? roosterCount + 1 : 1;
            CallLog?.Add(FormattableString.Invariant($"{time:0.00},{sound.id},{clip.name},rooster {crow.chicken},{distance:0.0},{crow.why}"));
            // A crow marked local is recorded as a dev sound in Last.
            Played(clip.name, $"from rooster {crow.chicken}", distance, crow.local);
            return true;
        }

        // ---------------------------------------------------------- goats

        const int GoatVoiceCount = 3;
        /// <summary>
        /// Built only when the catalog has goat sounds; null otherwise, which makes every goat path
        /// return early.
        /// </summary>
        Voice[] goatVoices;
        GoatChorus chorus;
        GoatVoice.Timing goatTiming;
        bool goatClipsRequested;
        /// <summary>
        /// The goat speaking on each goat voice, so Stop and StopAll can reach its mouth and Tend
        /// can follow its head.
        /// </summary>
        readonly IGoatCaller[] goatSpeakers = new IGoatCaller[GoatVoiceCount];

        void BuildGoats()
        {
            // With no goat sounds in the catalog neither goat voices nor a chorus exist.
            if (catalog.goat.Count == 0) return;
            goatVoices = new Voice[GoatVoiceCount];
            for (var i = 0; i < goatVoices.Length; i++) goatVoices[i] = MakeVoice("Goat " + i);
            // If the timing data fails to load the voices remain but no chorus is made, so goats
            // stay silent.
            try { goatTiming = GoatVoice.Timing.Load(); }
            catch (Exception error)
            {
                UnityEngine.Debug.LogError("Ambience: goats are silent: " + error.Message);
                controller?.DebugMessage("Goat sounds could not load: " + error.Message);
                return;
            }
            // Deterministic off the site.
            chorus = new GoatChorus(GoatVoice.Seed(bootstrap.Site?.siteId), goatTiming,
                CountGoats, SayGoat);
        }

        void CountGoats(Vector3 at, float radius, double nowMs, List<GoatCaller> into)
        {
            // The list is cleared first, so it holds only callers from the current view.
            into.Clear();
            bootstrap.View?.GoatCallers(at, radius, nowMs, into);
        }

        void RequestGoatClips()
        {
            goatClipsRequested = true;
            foreach (var sound in catalog.goat)
                for (var n = 1; n <= sound.clips; n++) Clip(ClipName(sound.id, n));
        }

        void UpdateGoats(float zoom, float dt, float hour)
        {
            if (goatVoices == null) return;
            var activeVoices = 0;
            for (var i = 0; i < goatVoices.Length; i++)
            {
                ref var voice = ref goatVoices[i];
                // A finished voice forgets its speaker.
                if (!voice.source.isPlaying) { goatSpeakers[i] = null; continue; }
                activeVoices++;
                var h = goatSpeakers[i];
                // A playing voice follows its goat's head until the goat is gone, then stays where
                // it last was.
                if (h != null && !h.Gone) voice.world = h.Head;
                Tend(ref voice, zoom, dt);
            }
            MaxGoatVoices = Math.Max(MaxGoatVoices, activeVoices);
            // The chorus is ticked only when the camera is low enough and the living world runs,
            // so no new goat calls are chosen otherwise.
            if (chorus == null || zoom <= 0.02f || LivingWorld.Paused) return;
            chorus.Tick(bootstrap.ServerNow, ear, catalog.GoatActivity(hour));
            // Goat clips are requested once the chorus first has goats.
            if (!goatClipsRequested && chorus.Goats.Count > 0) RequestGoatClips();
        }

        public void GoatStartled(in GoatCaller goat)
        {
            // Ignored while sound is not playing or without a chorus.
            if (playing && chorus != null) chorus.Startle(in goat, bootstrap.ServerNow);
        }

        bool SayGoat(in GoatCaller goat, bool kid, int number, float pitch, string why)
        {
            // The callback given to GoatChorus; it plays exactly as a dev request would.
            return PlayGoat(in goat, kid, number, pitch, why);
        }

        bool PlayGoat(in GoatCaller goat, bool kid, int number, float pitch, string why)
        {
            var sound = catalog.GoatSoundFor(kid);
            var name = GoatVoice.ClipName(kid, number);
            var clip = sound != null ? Clip(name) : null;

            var slot = -1;
            // Goats take only a free voice; they never steal one.
            for (var i = 0; i < goatVoices.Length; i++)
                if (!goatVoices[i].source.isPlaying) { slot = i; break; }
            // Both a missing or loading clip and a full pool count as a left-out goat call.
            if (clip == null || slot < 0)
            {
                GoatCallsLeftOut++;
                return false;
            }

            ref var voice = ref goatVoices[slot];
            var head = goat.goat.Head;
            voice.world = head;
            voice.source.transform.position = Heard(head);
            var distance = Vector3.Distance(head, ear);
            voice.cutoff = voice.filter.cutoffFrequency = CutoffFor(distance);
            voice.source.maxDistance = sound.reach;
            voice.source.clip = clip;
            voice.source.pitch = pitch * Range(0.985f, 1.015f);
            // Level varies by ±1.5 dB: a factor from about 0.841 to 1.189.
            voice.baseVolume = Master * RestGain * sound.level * Mathf.Pow(10f, Range(-1.5f, 1.5f) / EarOffset);
            voice.fade = 1f;
            voice.fadeRate = 0f;
            voice.started = time;
            voice.source.volume = Mathf.Clamp01(voice.baseVolume * earZoom);
            voice.source.Stop();
            voice.source.Play();
            // The speaker is recorded after the voice starts, so UpdateGoats moves the sound with
            // the goat.
            goatSpeakers[slot] = goat.goat;
            CallCounts[sound.id] = CallCounts.TryGetValue(sound.id, out var goatCount) ? goatCount + 1 : 1;
            CallLog?.Add(FormattableString.Invariant($"{time:0.00},{sound.id},{name},{goat.id},{distance:0.0},{why}"));
            Played(name, "from goat " + goat.id, distance, why == "the Dev tools");
            return true;
        }

        // ---------------------------------------------------------- calls

        void MaybeBout(int s, Vector3 world, int left, bool shown)
        {
            var species = catalog.species[s];
            // A bout ends when no calls are left or the pending queue is full.
            if (left <= 0 || pendingCount >= MaxPending) return;
            // Each follow-up happens with the species' bout probability.
            if (random.NextDouble() >= species.bout) return;
            // The gap is counted from the end of the last clip; a clip not loaded or missing
            // counts as 2 s long.
            var length = clips.TryGetValue(species.id + "-" + lastClip[s], out var clip) && clip != null
                ? clip.length : 2f;
            // The follow-up keeps the spot and the shown flag of the call that led to it.
            pending[pendingCount++] = new Pending
            {
                at = time + length + Range(species.boutGapMin, species.boutGapMax),
                species = s, world = world, left = left, shown = shown
            };
        }

        public static float CutoffFor(float distance)
        {
            // Open at 22000 Hz up to 15 m, then falling with distance to a 4000 Hz floor: 30 m
            // gives about 15000 Hz, 100 m about 7750 Hz, and the floor is reached near 333 m.
            return distance <= 15f ? 22000f : Mathf.Max(4000f, 22000f * Mathf.Pow(15f / distance, 0.55f));
        }

        /// <summary>Every sound's state, for the sound panel.</summary>
        public bool SoundStates(List<SoundState> into)
        {
            into.Clear();
            if (catalog == null) return false;
            // Before Build the site is looked up again, so the panel can list sounds before
            // anything plays.
            var place = site ?? catalog.For(bootstrap.Site?.siteId);
            playingNow.Clear();
            if (voices != null)
            {
                // Voices fading out after Stop are not reported as playing.
                foreach (var v in voices) if (v.source.isPlaying && v.source.clip != null && v.fadeRate <= 0f) playingNow.Add(v.source.clip.name);
                foreach (var v in effects) if (v.source.isPlaying && v.source.clip != null && v.fadeRate <= 0f) playingNow.Add(v.source.clip.name);
                if (dogVoice.source.isPlaying && dogVoice.source.clip != null && dogVoice.fadeRate <= 0f) playingNow.Add(dogVoice.source.clip.name);
                if (pantVoice.source.isPlaying && pantVoice.source.clip != null && pantVoice.fadeRate <= 0f) playingNow.Add(pantVoice.source.clip.name);
                foreach (var v in pantSlots) if (v.voice.source.isPlaying && v.voice.source.clip != null && v.voice.fadeRate <= 0f) playingNow.Add(v.voice.source.clip.name);
                foreach (var v in roosters) if (v.voice.source.isPlaying && v.voice.source.clip != null && v.voice.fadeRate <= 0f) playingNow.Add(v.voice.source.clip.name);
                if (goatVoices != null) foreach (var v in goatVoices) if (v.source.isPlaying && v.source.clip != null && v.fadeRate <= 0f) playingNow.Add(v.source.clip.name);
            }
            for (var i = 0; i < place.beds.Count; i++)
            {
                var bed = place.beds[i];
                var live = beds != null && i < beds.Length ? beds[i] : null;
                // A bed counts as playing only above 0.001 volume, so muted or silent beds read as
                // off.
                var volume = live != null && live.source.isPlaying ? live.source.volume : 0f;
                var label = LabelFor(bed.clip);
                into.Add(new SoundState { clip = bed.clip, label = label, row = label, name = bed.clip, bed = true, playing = volume > 0.001f, volume = volume, muted = live != null && live.muted });
            }
            for (var s = 0; s < catalog.species.Count; s++)
            {
                var species = catalog.species[s];
                // Lists the same species as Build loads: those with a wildlife number or heard at
                // this site.
                if (species.wildlife < 0 && !place.Heard(s)) continue;
                for (var n = 1; n <= species.clips; n++)
                {
                    var name = ClipName(species.id, n);
                    into.Add(new SoundState { clip = name, label = LabelFor(name), row = species.tag,
                        name = species.name, number = n, playing = playingNow.Contains(name) });
                }
            }
            var siteAnimals = SiteAnimals.Active;
            if (siteAnimals?.Voice != null)
            {
                var saying = siteAnimals.Saying;
                // A dog clip also counts as playing while the animal is saying it, even with sound
                // off.
                var spoken = saying == null ? null : saying.Value.Clip;
                foreach (var sound in catalog.dog)
                {
                    var row = RowFor(sound);
                    for (var n = 1; n <= sound.clips; n++)
                    {
                        var name = ClipName(sound.id, n);
                        into.Add(new SoundState { clip = name, label = LabelFor(name), row = row,
                            name = sound.name, number = n, dog = true, playing = playingNow.Contains(name) || spoken == name });
                    }
                }
            }
            if (siteAnimals?.Crows != null && catalog.rooster != null)
            {
                var sound = catalog.rooster;
                for (var n = 1; n <= sound.clips; n++)
                {
                    var name = RoosterVoice.ClipName(n);
                    into.Add(new SoundState { clip = name, label = LabelFor(name), row = "rooster " + sound.tag,
                        name = sound.name, number = n, dog = true, playing = playingNow.Contains(name) });
                }
            }
            foreach (var sound in catalog.goat)
                for (var n = 1; n <= sound.clips; n++)
                {
                    var name = ClipName(sound.id, n);
                    into.Add(new SoundState { clip = name, label = LabelFor(name), row = sound.tag,
                        name = sound.name, number = n, playing = playingNow.Contains(name) });
                }
            return true;
        }

        static string ClipName(string id, int n)
        {
            // Caches the "id-n" string under the key "id#n", so the name is not rebuilt every
            // frame.
            var key = id + "#" + n;
            return labels.TryGetValue(key, out var label) ? label : labels[key] = id + "-" + n;
        }
        static readonly Dictionary<string, string> labels = new Dictionary<string, string>();

        static string RowFor(AmbienceCatalog.AnimalSound sound)
        {
            // Caches the "Bridge" row text per sound object; ResetCatalogForTest clears it with
            // the catalog.
            return rows.TryGetValue(sound, out var row) ? row : rows[sound] = "Bridge " + sound.tag;
        }
        static readonly Dictionary<AmbienceCatalog.AnimalSound, string> rows = new Dictionary<AmbienceCatalog.AnimalSound, string>();

        static string LabelFor(string clip)
        {
            // Caches the catalog's label per clip name. It shares the labels dictionary with
            // ClipName, whose keys use '#'.
            return labels.TryGetValue(clip, out var label) ? label : labels[clip] = catalog.Label(clip);
        }

        /// <summary>The catalog's label for a clip, for the call log.</summary>
        public static string Label(string clip) => catalog == null ? clip : LabelFor(clip);

        /// <summary>
        /// Bout follow-ups waiting for their time; only the first pendingCount entries are live.
        /// </summary>
        readonly Pending[] pending = new Pending[MaxPending];
        readonly int[] shown = new int[22];
        /// <summary>
        /// Starts far in the past, so MinGap does not hold back the first call.
        /// </summary>
        float lastCall = -10f;
        float dipGain = 1f;
        /// <summary>
        /// dipUntil in the past means no dip is active.
        /// </summary>
        float dipUntil = -1f;
        float dipNow = 1f;
        /// <summary>
        /// Number of calls per sound id since this component was created, counting every kind of
        /// voice.
        /// </summary>
        public readonly Dictionary<string, int> CallCounts = new Dictionary<string, int>();

        /// <summary>
        /// A class, so the foreach loops in StartBeds, StopAll and UpdateBeds can change a bed's
        /// state in place.
        /// </summary>
        sealed class BedVoice
        {
            public AudioSource source, other;
            public AudioLowPassFilter filter;
            public AmbienceCatalog.Bed bed;
            public AmbienceCatalog.Profile profile;
            /// <summary>
            /// distance is the wind's eased height fade; nextGap and gapEnd are sound times for the
            /// gap schedule.
            /// </summary>
            public float period1, period2, phase1, phase2, distance, nextGap, gapEnd;
            public bool started, moved;
            /// <summary>
            /// The wind spell when the last crossfade began; a new spell starts the next one.
            /// </summary>
            public SiteWind.Spell spell;
            public bool muted;
            /// <summary>
            /// level is the eased volume of non-wind beds, lull the eased gap factor, fade the
            /// crossfade progress and mute the eased unmuted share.
            /// </summary>
            public float level, lull = 1f, fade = 1f, mute = 1f;
        }
        /// <summary>
        /// A class, so entries read from the panters dictionary can be changed without being stored
        /// back.
        /// </summary>
        sealed class Panter
        {
            public Vector3 head;
            public float panting, pitch;
            public int frame;
            /// <summary>
            /// Index of the pant slot held by this dog, or -1 for none.
            /// </summary>
            public int slot = -1;
        }
        /// <summary>
        /// Per-dog bark state. played holds the last utterance started, so each utterance plays
        /// once.
        /// </summary>
        sealed class Barker
        {
            public Vector3 head;
            public DogUtterance? saying, played;
            public double now;
            public float pitch;
            public int frame;
            public int slot = -1;
        }
        /// <summary>
        /// A struct: changes must go through a ref or an array index, as the code does.
        /// </summary>
        struct BarkSlot { public Voice voice; public string dog; }
        /// <summary>
        /// last is the slot's last pant clip number, for PickClip.
        /// </summary>
        struct PantSlot { public Voice voice; public string dog; public int last; }
        /// <summary>
        /// A scheduled follow-up: at is in sound time, left is how many more may follow it, shown
        /// is copied from the first call.
        /// </summary>
        struct Pending
        {
            public float at;
            public int species;
            public Vector3 world;
            public int left;
            public bool shown;
        }
        /// <summary>
        /// A struct held in a growable array; it is reached by ref so feeds and plays change the
        /// stored slot.
        /// </summary>
        struct RoosterSlot
        {
            public Voice voice;
            public Vector3 head;
            public Crow? crow;
            public Crow? played;
            public double now;
            public float pitch;
            public int frame;
        }

        /// <summary>
        /// A struct, so every change must go through a ref or an array index; a copy in a plain
        /// local changes nothing in the pool.
        /// </summary>
        struct Voice
        {
            public AudioSource source;
            public AudioLowPassFilter filter;
            public Vector3 world;
            public float cutoff, baseVolume, fade, fadeRate, started;
        }
    }
}
