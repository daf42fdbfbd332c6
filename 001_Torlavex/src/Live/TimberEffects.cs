/*
 * Plays the sound and raises the dust of every tree fall that a DeadTreeView reports. Attach
 * subscribes to the view's crack, crash, snap and landing events, starts loading the clip bank,
 * and builds the two particle systems. Each event goes to Play, which picks a clip and places it
 * on one of four 3D voices, and to Puff or PuffSmall, which emit a dust billow. LateUpdate then
 * runs every frame: it fires delayed second puffs, pauses everything while falls are held, and
 * streams grains along each live cloud the view lists, within a per-frame budget.
 * DeadTreeView.FeelOn and SoundFitOn choose between two tunings of nearly every number.
 */
using System;
using System.Collections.Generic;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace Torlavex.Live
{
    //Owns every sound and the plume of dust that belongs to a fallen tree, whichever way it
    //fell. Where a tree falls of its own and sound fitting is on, its sound comes from where
    //it actually is and carries across the landscape at a fixed reference distance, so a pack
    //of them reads as a landscape rather than as a timber yard. A tree the player razes keeps
    //the old fixed-volume voice.
    public sealed class TimberEffects : MonoBehaviour
    {
        //Indices into the bank.
        public const int Crack = 0;
        public const int Crash = 1;

        /// <summary>
        /// Built per index from TimberSounds, so Crack and Crash must stay 0 and 1 to line up with
        /// ClipCounts and lastClip.
        /// </summary>
        static readonly string[] Names = { TimberSounds.Name(Crack), TimberSounds.Name(Crash) };
        public static readonly int[] ClipCounts = { TimberSounds.ClipCount(Crack), TimberSounds.ClipCount(Crash) };

        //The grain palette. Timber's tone is owned here.
        static readonly Color LeafGrain = new Color(0.47f, 0.5f, 0.34f, 1f);
        /// <summary>
        /// LeafGrain and BarkGrain colour grains only when FeelOn is off; with it on, the cloud's
        /// own leaf and bark colours are used instead.
        /// </summary>
        static readonly Color BarkGrain = new Color(0.56f, 0.49f, 0.42f, 1f);
        /// <summary>
        /// DustColor tints the plain puffs and every small settling puff; CloudColor tints the
        /// puffs made with FeelOn.
        /// </summary>
        static readonly Color DustColor = new Color(0.76f, 0.6f, 0.47f, 1f);
        static readonly Color CloudColor = new Color(0.62f, 0.52f, 0.41f, 1f);
        /// <summary>
        /// Fallback when a bark texture is missing, is still being read back, or cannot be read
        /// back.
        /// </summary>
        public static readonly Color BarkAsh = new Color(0.50f, 0.44f, 0.37f, 1f);
        /// <summary>
        /// Tree height at which a puff's particles keep their base size; Puff scales the size by
        /// height over this, clamped to 0.6–1.2.
        /// </summary>
        const float ReferenceHeight = 8f;
        /// <summary>
        /// The number of sounds that can overlap; a fifth sound takes over the oldest voice.
        /// </summary>
        const int VoiceCount = 4;

        //The reference distance at which a sound carries at the level it was made.
        public const float CarryMeters = 10f;
        //A falling giant remains a landmark, not a nuisance from every field.
        public const float SilentMeters = 350f;
        /// <summary>
        /// NaturalGain's linear 70 m taper begins at this distance and reaches zero at
        /// NaturalSilentMeters.
        /// </summary>
        public const float NaturalFadeMeters = 130f;
        public const float NaturalSilentMeters = 200f;

        /// <summary>
        /// Particle caps for the billow system and the grain system; the grain cap is lower on
        /// mobile.
        /// </summary>
        public const int MaxDust = 400;
        public const int MaxGrains = 1200;
        public const int MaxGrainsMobile = 500;
        public const int MaxGrainsPerFrame = 60;
        public const int MaxGrainsPerFrameMobile = 24;

        //The drift a settled cloud is carried at, metres per second, independent of wind:
        //calm air is not still air.
        public const float CalmDrift = 1.1f;

        //How much the wind speeds it beyond that floor.
        public const float DriftPerStrength = 1f;

        /// <summary>
        /// With FeelOn, a tree's grain rate is this many per second per metre of height, clamped
        /// between the two rates below.
        /// </summary>
        public const float GrainsPerMeter = 24f;
        public const float MinGrainRate = 16f;
        public const float MaxGrainRate = 180f;

        //The pitch a snapped branch is played at.
        public const float SnapPitch = 1.7f;
        /// <summary>
        /// Besides a snap's height fraction, this value is reused as a dust height bound, the
        /// small-puff spread factor and the grains' stretch scale.
        /// </summary>
        public const float SnapLevel = 0.3f;

        //The second puff of each fall, and how far behind the crash it goes.
        const double SecondPuffMs = 180d;

        /// <summary>
        /// Gain is 1 out to CarryMeters, then falls as CarryMeters/meters, times a taper that
        /// reaches zero at 200 m; for example 20 m gives 0.5, 130 m gives 10/130 ≈ 0.077, and 165 m
        /// gives 10/165 × 0.5 ≈ 0.03.
        /// </summary>
        public static float NaturalGain(float meters)
        {
            if (meters <= CarryMeters)
            {
                return 1f;
            }
            return CarryMeters / meters * Mathf.Clamp01((NaturalSilentMeters - meters) / 70f);
        }

        /// <summary>
        /// A straight line from 1 at CarryMeters to 0 at SilentMeters, clamped; 180 m gives 170/340
        /// = 0.5. It matches the Linear rolloff that Voice gives razed trees.
        /// </summary>
        public static float RazeGain(float meters)
        {
            return Mathf.Clamp01((SilentMeters - meters) / (SilentMeters - CarryMeters));
        }

        //A curve that gives the source's own level out to the carry point and rolls off in
        //one continuous law, rather than holding at full until the second distance and then
        //falling steeply.
        public static AnimationCurve NaturalCurve()
        {
            // The curve's x runs from 0 to 1 across the source's maxDistance, which Voice sets to
            // NaturalSilentMeters; so key i stands for i × 5 m, and key 3 (15 m) holds 10/15 ≈
            // 0.67.
            const int keys = 40;
            float Gain(int i)
            {
                return NaturalGain(i * NaturalSilentMeters / keys);
            }
            var frames = new Keyframe[keys + 1];
            for (var i = 0; i <= keys; i++)
            {
                // Tangents are the finite-difference slopes in curve units, where one step is
                // 1/keys of x, hence the multiply by keys. The first and last keys get a flat
                // outer tangent.
                var before = i > 0 ? (Gain(i) - Gain(i - 1)) * keys : 0f;
                var after = i < keys ? (Gain(i + 1) - Gain(i)) * keys : 0f;
                frames[i] = new Keyframe((float)i / keys, Gain(i), before, after);
            }
            return new AnimationCurve(frames);
        }

        /// <summary>
        /// Sound plays only when a controller is attached and it reports both sound on and an
        /// active site.
        /// </summary>
        bool SoundOn
        {
            get
            {
                return controller != null && controller.SoundOn && controller.SiteActive;
            }
        }

        /// <summary>
        /// Shared across instances and keyed by texture, so each bark texture is read back at most
        /// once.
        /// </summary>
        static readonly Dictionary<Texture, Color> BarkMeans = new();
        public static Color BarkColor(Texture bark)
        {
            if (bark == null)
            {
                return BarkAsh;
            }
            if (BarkMeans.TryGetValue(bark, out var mean))
            {
                return mean;
            }
            // Ash is stored before the readback starts, so calls made while it is pending return
            // ash and never start a second request.
            BarkMeans[bark] = BarkAsh;
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                return BarkAsh;
            }
            //Read the bark's own texture back and average it, so a grey ash tree raises grey
            //dust and a dark wood raises dark dust.
            var small = RenderTexture.GetTemporary(4, 4, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Downsamples the bark into a 4×4 target, so the readback averages 16 pixels.
            Graphics.Blit(bark, small);
            AsyncGPUReadback.Request(small, 0, request =>
            {
                // The temporary texture is released in the callback, after the GPU has finished
                // with it, and it is released even on error.
                RenderTexture.ReleaseTemporary(small);
                if (request.hasError)
                {
                    return;
                }
                // Each Color32 converts to a 0–1 Color as it is summed, so dividing by the pixel
                // count gives the mean directly.
                var data = request.GetData<Color32>(0);
                Color sum = default(Color);
                foreach (var pixel in data)
                {
                    sum += pixel;
                }
                // On error or empty data, the cached ash stays for good.
                if (data.Length > 0)
                {
                    BarkMeans[bark] = new Color(sum.r / data.Length, sum.g / data.Length, sum.b / data.Length, 1f);
                }
            });
            // The first call for a texture always answers ash; the real mean is seen only by later
            // calls.
            return BarkAsh;
        }

        public static Color LeafColor(string species)
        {
            // Uses the species' top leaf colour when it parses as an HTML colour, otherwise
            // LeafGrain.
            return species != null && ColorUtility.TryParseHtmlString(Torlavex.Vegetation.LeafShapes.Of(species).ColorTop, out var top)
                ? top
                : LeafGrain;
        }

        SiteController controller;
        DeadTreeView trees;
        /// <summary>
        /// Created on the first sound and used in turn, with nextVoice as the next slot.
        /// </summary>
        AudioSource[] voices;
        AudioListener listener;
        /// <summary>
        /// Built once on the first natural-distance sound, then reused.
        /// </summary>
        AnimationCurve naturalCurve;
        int nextVoice;
        ParticleSystem dust;
        ParticleSystem grains;
        /// <summary>
        /// Rotates the cloud at which grain emission starts each frame, so a spent budget does not
        /// always starve the same clouds.
        /// </summary>
        int grainStart;
        /// <summary>
        /// Milliseconds held so far; it is added to the pending second puffs once falls resume.
        /// </summary>
        double holdShift;
        /// <summary>
        /// Last clip index played per sound, so Pick can avoid an immediate repeat; -1 means none
        /// yet.
        /// </summary>
        readonly int[] lastClip = { -1, -1 };
        /// <summary>
        /// Maps a clip name such as "&lt;name&gt;-1" to its load request; Pick and ProbeCarry read
        /// clips only from here.
        /// </summary>
        readonly Dictionary<string, ResourceRequest> loading = new Dictionary<string, ResourceRequest>();
        readonly System.Random random = new System.Random();
        /// <summary>
        /// Second puffs waiting for trees.Now to reach AtMs, in milliseconds.
        /// </summary>
        readonly List<(double AtMs, Vector3 Point, float Height)> secondPuffs = new List<(double AtMs, Vector3 Point, float Height)>();

        public DeadTreeView Trees { get { return trees; } }
        public int Cracks { get; private set; }
        public int Crashes { get; private set; }
        public int Snaps { get; private set; }
        //How many cracked or razed trees have asked to play and were played.
        public int Played { get; private set; }
        public int Landings { get; private set; }
        public int Silent { get; private set; }
        public int GrainsEmitted { get; private set; }
        public int GrainsPeak { get; private set; }

        /// <summary>
        /// Returns null with no view. Otherwise it makes a child object, wires the four events, and
        /// builds both particle systems up front; if the dust shader is missing, Dust disables the
        /// component.
        /// </summary>
        public static TimberEffects Attach(Transform parent, SiteController controller, DeadTreeView trees)
        {
            if (trees == null)
            {
                return null;
            }
            var effects = new GameObject("Timber").AddComponent<TimberEffects>();
            effects.transform.SetParent(parent, false);
            effects.controller = controller;
            effects.trees = trees;
            trees.Cracked += effects.OnCracked;
            trees.Crashed += effects.OnCrashed;
            trees.Snapped += effects.OnSnapped;
            trees.YoungLanded += effects.OnLanded;
            // Must come after the fields are set: Preload only needs Names, but the event handlers
            // need controller and trees.
            effects.Preload();
            effects.Dust();
            effects.Grains();
            return effects;
        }

        /// <summary>
        /// Unsubscribes so the view stops calling into a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            if (trees == null)
            {
                return;
            }
            trees.Cracked -= OnCracked;
            trees.Crashed -= OnCrashed;
            trees.Snapped -= OnSnapped;
            trees.YoungLanded -= OnLanded;
        }

        //Starts every clip of the bank loading up front, so a fall never reads one on the
        //frame its sound is wanted.
        void Preload()
        {
            // Clip numbers are 1-based, so a bank with ClipCounts 3 loads "<name>-1" to "<name>-3"
            // from Resources/Ambience.
            for (var sound = 0; sound < Names.Length; sound++)
            {
                for (var number = 1; number <= ClipCounts[sound]; number++)
                {
                    var name = string.Format("{0}-{1}", Names[sound], number);
                    // Skips a name that is already requested, so a repeated name is not loaded
                    // twice.
                    if (loading.ContainsKey(name))
                    {
                        continue;
                    }
                    var request = Resources.LoadAsync<AudioClip>("Ambience/" + name);
                    loading[name] = request;
                    // Once the asset arrives, its sample data is loaded too if it is still
                    // unloaded, so playing it never waits.
                    request.completed += _ =>
                    {
                        if (request.asset is AudioClip clip && clip.loadState == AudioDataLoadState.Unloaded)
                        {
                            clip.LoadAudioData();
                        }
                    };
                }
            }
        }

        void OnCracked(string id, Vector3 foot, float height)
        {
            Cracks++;
            // Lifts the source above the foot by a fifth of the height, capped at 1.5 m: a 5 m
            // tree sounds from 1 m, a 10 m tree from 1.5 m.
            Play("crack", id, Crack, foot + Vector3.up * Mathf.Min(1.5f, height * 0.2f), height);
        }

        //A cracking crown parts with a small mechanical snap.
        void OnSnapped(string id, Vector3 at, float height)
        {
            Snaps++;
            // Reuses the crack bank at a higher pitch and at a level of its own. A 1 m tree sounds
            // 0.3 m up, and the lift is capped at 0.5 m.
            Play("snap", id, Crack, at + Vector3.up * Mathf.Min(0.5f, height * SnapLevel),
                height, SnapPitch, TimberSounds.SnapLevelFor(height));
            PuffSmall(at, height);
        }

        //A young tree touching the ground makes a small puff of settling dust.
        void OnLanded(string id, Vector3 at, float height)
        {
            Landings++;
            PuffSmall(at, height);
        }

        void OnCrashed(string id, Vector3 strike, Vector3 middle, float height)
        {
            // The crash sound plays for every fall; the animal startle below skips shrub falls and
            // needs an active animal site.
            Crashes++;
            Play("crash", id, Crash, strike, height);
            if (!trees.ShrubFall(id))
            {
                var animalsSite = SiteAnimals.Active;
                if (animalsSite != null)
                {
                    animalsSite.TreeThud(strike, id, AnimalStartle.SeedOf(controller != null ? controller.World : null));
                }
            }
            // Without FeelOn there is a single full puff at the strike.
            if (!DeadTreeView.FeelOn)
            {
                Puff(strike, height);
                return;
            }
            //A smaller cloud at the strike now, and a second one at the trunk's middle a
            //moment later.
            Puff(strike, height, 0.7f);
            // Queued in trees.Now milliseconds and emitted by LateUpdate at half share.
            secondPuffs.Add((trees.Now + SecondPuffMs, middle, height));
        }

        void Play(string producer, string id, int sound, Vector3 at, float height,
            float pitch = 1f, float level = -1f)
        {
            using var frame = PerfMarkers.TimberSound.Auto();
            // Only a natural fall with sound fitting on gets distance culling and the custom
            // curve; every other sound uses the linear raze rolloff and is never culled here.
            var natural = trees.NaturalFall(id);
            // The default level of -1 means use the bank's level for this height; any value of
            // zero or more is used as given.
            var realDistance = natural && DeadTreeView.SoundFitOn;
            //A sound may state its own level.
            var volume = level >= 0 ? level : TimberSounds.Level(sound, height);
            // With no listener this is 0, so the too-far check never fires.
            var meters = ListenerMeters(at);
            string outcome;
            if (!SoundOn)
            {
                outcome = "sound off";
            }
            else if (realDistance && meters >= NaturalSilentMeters)
            {
                Silent++;
                outcome = "too far";
            }
            else
            {
                // When no clip in the bank has loaded yet, the sound is skipped and logged rather
                // than waited for.
                var clip = Pick(sound);
                if (clip != null)
                {
                    // Pitch is jittered by ±5%, so a snap's 1.7 lands between about 1.615 and
                    // 1.785.
                    Voice(clip, at, pitch * (1f + Range(-0.05f, 0.05f)), volume, realDistance);
                    Played++;
                    outcome = "played";
                }
                else
                {
                    outcome = "clip not loaded";
                }
            }
            // The logged carry is the gain of whichever rolloff the voice used.
            Report(producer, id, natural, height, meters, volume,
                realDistance ? NaturalGain(meters) : RazeGain(meters), outcome);
        }

        void Voice(AudioClip clip, Vector3 at, float pitch, float volume, bool realDistance)
        {
            if (voices == null)
            {
                voices = MakeVoices();
            }
            // Round-robin: with four voices, the fifth sound restarts the voice of the first,
            // cutting it off.
            var source = voices[nextVoice];
            nextVoice = (nextVoice + 1) % voices.Length;
            source.transform.position = at;
            source.pitch = pitch;
            source.volume = volume;
            source.clip = clip;
            // Rolloff, max distance and curve are set on every play because each voice serves both
            // natural and raze sounds. Linear rolloff falls from minDistance (CarryMeters) to
            // maxDistance (350 m).
            source.rolloffMode = realDistance ? AudioRolloffMode.Custom : AudioRolloffMode.Linear;
            //A natural fall plays from where it is and carries across the landscape; the
            //falloff continues past the carry point to a distant shimmer.
            source.maxDistance = realDistance ? NaturalSilentMeters : SilentMeters;
            // The custom curve is read against 0..maxDistance, which is why maxDistance must be
            // 200 m here.
            if (realDistance)
            {
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                    naturalCurve ?? (naturalCurve = NaturalCurve()));
            }
            source.Play();
        }

        float ListenerMeters(Vector3 at)
        {
            // The listener is looked up lazily and again after it is destroyed.
            if (listener == null)
            {
                listener = FindAnyObjectByType<AudioListener>();
            }
            return listener != null ? Vector3.Distance(listener.transform.position, at) : 0f;
        }

        //What became of one fall's sound: whose it was, where, how high, how far away, and
        //whether it was played, or held back for being too far.
        void Report(string producer, string id, bool natural, float height, float meters,
            float volume, float carry, string outcome)
        {
            // FallNote may return null; the log then shows "plant" and growth 0.
            var note = trees.FallNote(id);
            // Invariant formatting keeps the decimal point the same in every locale.
            Debug.Log(FormattableString.Invariant(
                $"Timber sound: {producer} {(natural ? "natural" : "raze")} {id} {note?.Item1 ?? "plant"} growth {note?.Item2 ?? 0}, {height:0.0} m tall, {meters:0} m away: level {volume:0.00}, carry {carry:0.000}, {outcome} (t {Time.realtimeSinceStartup:0.0} s; {Cracks} cracks, {Crashes} crashes, {Snaps} snaps, {Landings} landings, {Silent} too far, {Played} played)"));
        }

        //A crash at a given distance, to measure the sound itself rather than the game
        //around it.
        public bool ProbeCarry(bool realDistance, float meters)
        {
            if (listener == null)
            {
                listener = FindAnyObjectByType<AudioListener>();
            }
            if (listener == null)
            {
                return false;
            }
            // Plays only the first crash clip, straight ahead of the listener at the given
            // distance. It changes no counters and does not touch lastClip.
            var crashName = Names[Crash] + "-1";
            if (!loading.TryGetValue(crashName, out var request) || !request.isDone
                || !(request.asset is AudioClip clip))
            {
                return false;
            }
            // Answers false, and plays nothing, while there is no listener or the clip has not
            // loaded.
            Voice(clip, listener.transform.position + listener.transform.forward * meters, 1f, 1f, realDistance);
            return true;
        }

        AudioClip Pick(int sound)
        {
            // Walks the bank in a circle from a random start, taking the first loaded clip that is
            // not the last one played. With 3 clips, last 1 and start 1, it tries 1 (skipped),
            // then 2, then 0.
            var count = ClipCounts[sound];
            var start = random.Next(count);
            for (var step = 0; step < count; step++)
            {
                var index = (start + step) % count;
                // A one-clip bank may repeat. With more clips, if only the last-played clip is
                // loaded, the result is null.
                if (index != lastClip[sound] || count <= 1)
                {
                    if (loading.TryGetValue(string.Format("{0}-{1}", Names[sound], index + 1), out var request)
                        && request.isDone && request.asset is AudioClip clip)
                    {
                        lastClip[sound] = index;
                        return clip;
                    }
                }
            }
            return null;
        }

        AudioSource[] MakeVoices()
        {
            // Each voice is a child of this object, fully 3D with no Doppler; the distances set
            // here are the raze defaults that Voice overrides per sound.
            var sources = new AudioSource[VoiceCount];
            for (var i = 0; i < VoiceCount; i++)
            {
                var child = new GameObject(string.Format("Timber voice {0}", i + 1));
                child.transform.SetParent(transform, false);
                var source = child.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.dopplerLevel = 0f;
                source.spread = 60f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = CarryMeters;
                source.maxDistance = SilentMeters;
                sources[i] = source;
            }
            return sources;
        }

        float Range(float min, float max)
        {
            // Uniform in [min, max) from the instance's own System.Random.
            return min + (float)random.NextDouble() * (max - min);
        }

        //The large soil of a tree coming down: many grains over a billow, under the site's
        //own wind. A sapling's is somewhat smaller.
        void Puff(Vector3 point, float height, float share = 1f)
        {
            using var frame = PerfMarkers.TimberPuff.Auto();
            var system = Dust();
            if (system == null)
            {
                return;
            }
            var feel = DeadTreeView.FeelOn;
            // Feel example for an 8 m tree: spread clamp(3.6, 1.5, 5) = 3.6 m, count clamp(72, 30,
            // 80) = 72, halved on mobile to 36, and a 0.7 share gives round(25.2) = 25.
            var spread = Mathf.Clamp(height * (feel ? 0.45f : 0.35f), 1.5f, 5f);
            var count = feel ? Mathf.Clamp(Mathf.RoundToInt(height * 9f), 30, 80) : Mathf.Clamp(Mathf.RoundToInt(height * 4.5f), 16, 48);
            if (feel && QualityTier.Mobile)
            {
                count /= 2;
            }
            if (share < 1f)
            {
                // A partial puff never drops below 8 particles.
                count = Mathf.Max(8, Mathf.RoundToInt(count * share));
            }
            var emit = new ParticleSystem.EmitParams();
            if (feel)
            {
                // Velocity over lifetime belongs to the whole system, so this retunes the drift of
                // every billow particle still alive, not only the new ones.
                DriftWithWind(system);
            }
            for (var i = 0; i < count; i++)
            {
                var angle = Range(0, Mathf.PI * 2f);
                // The square root spreads particles evenly over the disc's area instead of
                // bunching them at the centre.
                var radius = Mathf.Sqrt(Range(0, 1f)) * spread;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // With FeelOn, particles start between 0.3 and 1.1 m up, since the bounds reuse
                // SnapLevel and CalmDrift.
                emit.position = point + direction * radius + Vector3.up * (feel ? Range(SnapLevel, CalmDrift) : Range(0.1f, 0.6f));
                emit.velocity = feel
                    ? direction * Range(1.2f, 4.5f) + Vector3.up * Range(0.8f, 3f)
                    : direction * Range(0.4f, 1.6f) + Vector3.up * Range(0.15f, 0.6f);
                // A 4 m tree scales by clamp(0.5, 0.6, 1.2) = 0.6, so small trees keep a visible
                // billow.
                emit.startSize = (feel ? Range(1.6f, 3.4f) : Range(1.5f, 3.2f)) * Mathf.Clamp(height / ReferenceHeight, 0.6f, 1.2f);
                emit.startLifetime = feel ? Range(1.4f, 2.8f) : Range(2.2f, 4f);
                emit.rotation = Range(0, 360f);
                var base0 = feel ? CloudColor : DustColor;
                // Each particle is shaded by 0.88–1.06 of the base colour to break up flat tone.
                var tone = Range(0.88f, 1.06f);
                emit.startColor = new Color(base0.r * tone, base0.g * tone, base0.b * tone,
                    feel ? Range(0.36f, 0.58f) : Range(0.45f, 0.75f));
                system.Emit(emit, 1);
            }
        }

        //Drifting dust carries the wind: the direction it is moving, and only as fast as its
        //own floor and what the gust adds above it.
        static void DriftWithWind(ParticleSystem system)
        {
            // The wind's 2D direction maps x to world x and y to world z; the third value is
            // ignored.
            var (direction, strength, _) = Grass.WindField.Current();
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // Strength 1 gives 0.45 × (1.1 + 1) ≈ 0.95 m/s, and negative strength counts as zero,
            // so calm air still drifts at about 0.5 m/s.
            var speed = 0.45f * (CalmDrift + DriftPerStrength * Mathf.Max(0f, strength));
            velocity.x = new ParticleSystem.MinMaxCurve(direction.x * speed);
            velocity.y = new ParticleSystem.MinMaxCurve(0f);
            velocity.z = new ParticleSystem.MinMaxCurve(direction.y * speed);
        }

        //The small settling-dust puff at a young tree's base where it lands.
        void PuffSmall(Vector3 point, float height)
        {
            using var frame = PerfMarkers.TimberPuff.Auto();
            var system = Dust();
            if (system == null)
            {
                return;
            }
            if (DeadTreeView.FeelOn)
            {
                DriftWithWind(system);
            }
            // A 1 m tree gives 7 particles and a 0.3 m spread; from about 2.7 m upward it caps at
            // 12.
            var count = Mathf.Clamp(Mathf.RoundToInt(4f + height * 3f), 4, 12);
            var spread = Mathf.Clamp(height * SnapLevel, 0.2f, 1.2f);
            var emit = new ParticleSystem.EmitParams();
            for (var i = 0; i < count; i++)
            {
                var angle = Range(0, Mathf.PI * 2f);
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                emit.position = point + direction * (Mathf.Sqrt(Range(0, 1f)) * spread) + Vector3.up * (DeadTreeView.FeelOn ? Range(0.25f, 0.6f) : Range(0.05f, SnapLevel));
                emit.velocity = direction * Range(0.2f, 0.8f) + Vector3.up * Range(0.2f, 0.6f);
                emit.startSize = Range(0.5f, 1.2f);
                emit.startLifetime = Range(1.2f, 2.2f);
                emit.rotation = Range(0, 360f);
                var base0 = DustColor;
                var tone = Range(0.88f, 1.06f);
                emit.startColor = new Color(base0.r * tone, base0.g * tone, base0.b * tone, Range(0.35f, 0.6f));
                system.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Does nothing without a view. Order matters: handle the hold first, then release the
        /// shifted second puffs, then stream grains.
        /// </summary>
        void LateUpdate()
        {
            if (trees == null)
            {
                return;
            }
            using var frame = PerfMarkers.Timber.Auto();
            //While falls are held the clouds stand too, and the pending second puffs are
            //shifted by the time held.
            if (trees.HoldFalls)
            {
                if (dust != null && !dust.isPaused)
                {
                    dust.Pause();
                }
                if (grains != null && !grains.isPaused)
                {
                    grains.Pause();
                }
                // Unscaled time keeps adding while falls are held, so each pending puff keeps the
                // delay it had left when the hold began.
                holdShift += Time.unscaledDeltaTime * 1000f;
                return;
            }
            if (dust != null && dust.isPaused)
            {
                dust.Play();
            }
            if (grains != null && grains.isPaused)
            {
                grains.Play();
            }
            // The shift is applied once, on the first unheld frame, and then cleared.
            if (holdShift > 0)
            {
                for (var i = 0; i < secondPuffs.Count; i++)
                {
                    var pending = secondPuffs[i];
                    secondPuffs[i] = (pending.AtMs + holdShift, pending.Point, pending.Height);
                }
                holdShift = 0;
            }
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (var i = secondPuffs.Count - 1; i >= 0; i--)
            {
                if (trees.Now >= secondPuffs[i].AtMs)
                {
                    Puff(secondPuffs[i].Point, secondPuffs[i].Height, 0.5f);
                    secondPuffs.RemoveAt(i);
                }
            }
            var dusts = trees.Dusts;
            if (dusts == null || dusts.Count == 0)
            {
                return;
            }
            // A zero delta (paused game time) emits nothing, and so does a missing grain system.
            var delta = Time.deltaTime;
            if (delta <= 0f || Grains() == null)
            {
                return;
            }
            var now = trees.Now;
            var (wind, gust, _) = Grass.WindField.Current();
            var windVelocity = new Vector3(wind.x, 0f, wind.y);
            var drift = (DeadTreeView.FeelOn ? CalmDrift : 0.35f) + (DeadTreeView.FeelOn ? DriftPerStrength : 1.5f) * Mathf.Max(0f, gust);
            // The per-frame cap is shared by all clouds; when it is spent, the clouds left over
            // wait for the next frame.
            var budget = QualityTier.Mobile ? MaxGrainsPerFrameMobile : MaxGrainsPerFrame;
            var emit = new ParticleSystem.EmitParams();
            var count = dusts.Count;
            // Advancing before the loop means a different cloud goes first each frame; it wraps by
            // the current cloud count.
            grainStart = (grainStart + 1) % count;
            for (var k = 0; k < count && budget > 0; k++)
            {
                var cloud = dusts[(grainStart + k) % count];
                // Progress runs 0–1 over the cloud's lifetime; a cloud not started yet or already
                // finished is skipped.
                var progress = (now - cloud.AtMs) / cloud.Ms;
                if (progress < 0 || progress > 1)
                {
                    continue;
                }
                //The grain count is tied to the height of the tree that made it.
                var detail = DeadTreeView.FeelOn
                    ? Mathf.Clamp(GrainsPerMeter * cloud.Height, MinGrainRate, MaxGrainRate)
                    : Mathf.Clamp(30f * cloud.Height, MinGrainRate, 220f);
                //Most of a burst of grains falls inside its first instant and remains for
                //seconds.
                if (DeadTreeView.FeelOn)
                {
                    // Tapers the rate from full at progress 0 to 35% at the end: a 5 m tree's
                    // 120/s becomes about 81/s halfway.
                    detail *= 0.35f + 0.65f * Mathf.Clamp01(1f - (float)progress);
                }
                // Random rounding keeps fractional rates right on average: 81/s at 60 fps is 1.35
                // per frame, so 2 grains come 35% of the time and 1 otherwise.
                var due = Mathf.Min(budget, Mathf.FloorToInt(detail * delta + Range(0f, 1f)));
                budget -= due;
                // Grains ride the line from foot to tip; amount near 1 early on places them near
                // the tip, sliding toward the foot as progress grows.
                var line = cloud.Tip - cloud.Foot;
                // A lying trunk scatters grains sideways along a horizontal perpendicular; a
                // standing one uses a disc around the line point.
                var across = cloud.Lying ? Vector3.Cross(Vector3.up, line).normalized : Vector3.zero;
                var scale = Mathf.Clamp(cloud.Height * 0.25f, 0.7f, 1.6f);
                // The first frames of a new bark texture get ash, until its readback lands.
                var wood = DeadTreeView.FeelOn ? TimberEffects.BarkColor(cloud.BarkTile) : BarkGrain;
                for (var j = 0; j < due; j++)
                {
                    var amount = Mathf.Clamp01(1f - (float)progress + Range(-0.08f, 0.08f));
                    // With FeelOn, spread never shrinks below 0.8 m or below 40% of the radius;
                    // without it, it shrinks to 25% of the radius.
                    var spread = DeadTreeView.FeelOn ? Mathf.Max(0.8f, cloud.Radius * Mathf.Max(0.4f, amount)) : cloud.Radius * Mathf.Max(0.25f, amount);
                    Vector3 place;
                    if (cloud.Lying)
                    {
                        place = cloud.Foot + line * amount + across * (Range(-1f, 1f) * spread) + Vector3.up * Range(0.05f, 0.1f + 0.7f * spread);
                    }
                    else
                    {
                        var around = Range(0, Mathf.PI * 2f);
                        place = cloud.Foot + line * amount + new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around))
                              * (Mathf.Sqrt(Range(0, 1f)) * spread);
                    }
                    emit.position = place;
                    // Drift is the wind times a random 0.6–1.1 share of the drift speed, plus a
                    // gentle lift and some jitter.
                    emit.velocity = windVelocity * (drift * Range(0.6f, CalmDrift)) + Vector3.up * Range(0.15f, 0.5f)
                        + (DeadTreeView.FeelOn ? new Vector3(Range(-0.5f, 0.5f), Range(-0.05f, 0.2f), Range(-0.5f, 0.5f))
                                               : new Vector3(Range(-0.2f, 0.2f), Range(-0.05f, 0.1f), Range(-0.2f, 0.2f)));
                    emit.startSize = (DeadTreeView.FeelOn ? Range(0.035f, 0.1f) : Range(0.04f, 0.12f)) * scale;
                    emit.startLifetime = DeadTreeView.FeelOn ? Range(2.3f, 4.2f) : Range(0.9f, 1.6f);
                    emit.rotation = Range(0, 360f);
                    // On a lying tree, grains past 45% of the way to the tip are foliage and the
                    // rest are bark; a standing cloud is 70% foliage at random.
                    var foliage = cloud.Lying ? amount > 0.45f : Range(0f, 1f) < 0.7f;
                    var tone1 = Range(0.9f, 1.08f);
                    var base1 = foliage ? (DeadTreeView.FeelOn ? cloud.Leaf : LeafGrain) : wood;
                    emit.startColor = new Color(base1.r * tone1, base1.g * tone1, base1.b * tone1, DeadTreeView.FeelOn ? Range(0.35f, 0.7f) : Range(0.75f, 0.95f));
                    grains.Emit(emit, 1);
                }
                GrainsEmitted += due;
            }
            // Measured after this frame's emissions, so it records the highest live count seen.
            GrainsPeak = Mathf.Max(GrainsPeak, grains.particleCount);
        }

        //Produced once, so it is not rebuilt every frame.
        ParticleSystem Grains()
        {
            // Built once; the FeelOn settings read below are fixed at creation and do not follow
            // later changes of FeelOn.
            if (grains != null)
            {
                return grains;
            }
            // Without the shader it logs and returns null every call, so grains stop but the
            // component stays enabled.
            var shader = Resources.Load<Shader>("Fallen/TimberDust");
            if (shader == null)
            {
                Debug.LogError("Timber: no dust shader (Resources/Fallen/TimberDust.shader); a razed plant's dust has no grains.");
                return null;
            }
            var child = new GameObject("Timber grains");
            child.transform.SetParent(transform, false);
            grains = child.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuring, so the system starts empty and its settings
            // apply from the start.
            grains.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = grains.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;   //the cloud stands where the tree did
            // When the cap is full, new grains do not appear; the per-frame budget keeps emission
            // well under it.
            main.maxParticles = QualityTier.Mobile ? MaxGrainsMobile : MaxGrains;
            main.gravityModifier = 0f;   //each grain's height comes only from where it was placed and the drift that carries it
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var emission = grains.emission;
            // Emission and shape are off: every grain comes from an explicit Emit call.
            emission.enabled = false;
            var shape = grains.shape;
            shape.enabled = false;
            var sizeOverLife = grains.sizeOverLifetime;
            sizeOverLife.enabled = true;
            // Grains shrink to 45% of their start size over their life.
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.45f));
            var fade = grains.colorOverLifetime;
            fade.enabled = true;
            var grainFade = new Gradient();
            // Alpha fades in over the first 6% of life, holds near 0.9 until 45%, then fades to
            // zero.
            grainFade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(DeadTreeView.FeelOn ? Color.white : new Color(0.86f, 0.83f, 0.8f), 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.06f),
                    new GradientAlphaKey(0.9f, 0.45f),
                    new GradientAlphaKey(0f, 1f),
                });
            fade.color = grainFade;
            var noise = grains.noise;
            noise.enabled = true;
            noise.quality = ParticleSystemNoiseQuality.Low;
            noise.octaveCount = DeadTreeView.FeelOn ? 2 : 1;
            noise.strength = DeadTreeView.FeelOn ? 0.7f : 0.35f;   //it breaks the line of grains
            noise.frequency = DeadTreeView.FeelOn ? 0.4f : 0.7f;
            noise.scrollSpeed = DeadTreeView.FeelOn ? 0.25f : 0.4f;
            var renderer = child.GetComponent<ParticleSystemRenderer>();
            // With FeelOn, grains stretch along their velocity, by a length of 3 times their size
            // plus a third of their speed.
            renderer.renderMode = DeadTreeView.FeelOn ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            renderer.velocityScale = SnapLevel;   //a short stretch along the drift, so still grains stay round
            renderer.lengthScale = 3f;
            var material = new Material(shader) { name = "Timber grains" };
            // Both systems share one shader; this value differs between grains and billow and
            // between the two tunings.
            material.SetFloat("_Billow", DeadTreeView.FeelOn ? 2f : 0f);
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Grains are left unsorted; the billow below sorts by distance.
            renderer.sortMode = ParticleSystemSortMode.None;
            renderer.minParticleSize = 0.006f;
            grains.Play();
            return grains;
        }

        //The large soil is a billow, not grains.
        ParticleSystem Dust()
        {
            // Built once. Attach calls it first, so a missing shader is caught before any fall.
            if (dust != null)
            {
                return dust;
            }
            var shader = Resources.Load<Shader>("Fallen/TimberDust");
            if (shader == null)
            {
                Debug.LogError("Timber: no dust shader (Resources/Fallen/TimberDust.shader); the crash makes no dust.");
                // Disabling the component stops LateUpdate, so grains stop too, and every later
                // puff returns at once.
                enabled = false;
                return null;
            }
            var child = new GameObject("Timber dust");
            child.transform.SetParent(transform, false);
            dust = child.AddComponent<ParticleSystem>();
            dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = dust.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = MaxDust;
            // Slightly negative gravity makes the billow rise slowly.
            main.gravityModifier = -0.01f;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var emission = dust.emission;
            emission.enabled = false;
            var shape = dust.shape;
            shape.enabled = false;
            var sizeOverLife = dust.sizeOverLifetime;
            sizeOverLife.enabled = true;
            // With FeelOn, particles double in size over their life; otherwise they grow from 0.7
            // to 1.9 times.
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, DeadTreeView.FeelOn ? AnimationCurve.EaseInOut(0f, 1f, 1f, 2f) : AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.9f));
            // Caps speed at 0.3 m/s with damping, so the burst velocities of up to 4.5 m/s from
            // Puff slow to a drift.
            var limit = dust.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.limit = 0.3f;
            limit.dampen = DeadTreeView.FeelOn ? 0.05f : 0.08f;
            var fade = dust.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // With FeelOn, the billow is opaque from the first frame and fades from 40%; otherwise
            // it fades in over the first 12%.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                DeadTreeView.FeelOn
                    ? new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(1f, 0.03f), new GradientAlphaKey(0.5f, 0.4f), new GradientAlphaKey(0f, 1f) }
                    : new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            var renderer = child.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            var material = new Material(shader) { name = "Timber dust" };
            material.SetFloat("_Billow", DeadTreeView.FeelOn ? 1f : 0f);
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Distance sorting draws the overlapping translucent billows from back to front.
            renderer.sortMode = ParticleSystemSortMode.Distance;
            dust.Play();
            return dust;
        }
    }
}
