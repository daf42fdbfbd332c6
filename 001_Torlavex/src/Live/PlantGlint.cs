/*
 * Greets newly created sprouts with a particle sparkle and a chime once they are seen close up on
 * the active site. PlantGlint listens to the view's PlantCreated event and offers each plant to a
 * VolunteerWatch. The watch queues accepted plants under a shared VolunteerSession count, a
 * per-session cap and a minimum gap between greetings. Each frame, Update runs Tick, which re-arms
 * the watch from SiteShows. When something waits, Tick asks Next for the first queued sprout that
 * InView accepts, then plays the sparkle and chime and raises VolunteerGreeted. Attach must be
 * used to build the component, because it wires the watch, the event and the chime before any
 * Update runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex.Live
{
    /// <summary>
    /// A sparkle and a chime welcoming a newly sprouted plant on the site.
    /// </summary>
    public sealed class PlantGlint : MonoBehaviour
    {
        /// <summary>
        /// The cap handed to the watch. Once the shared session has greeted this many plants,
        /// sprouts not forced by the backyard rule are refused or dropped.
        /// </summary>
        public const int SessionGlints = 5;

        /// <summary>What still counts as a sprout, in growth units.</summary>
        public const int SproutSize = 2;

        /// <summary>Whether invasive sprouts are greeted too.</summary>
        public const bool GlintInvasive = false;

        /// <summary>Zoomed in far enough to see a sprout, not the whole estate.</summary>
        public const float ViewMeters = 90f;

        /// <summary>How long a sprout may wait to come into view, in seconds.</summary>
        public const float WaitSeconds = 300f;

        /// <summary>The least time between two glints, in seconds.</summary>
        public const float GapSeconds = 1.6f;

        /// <summary>How far above the plant the sparkle opens.</summary>
        public const float Lift = 0.35f;

        /// <summary>
        /// Bound on the number of distinct ids kept in each created-count dictionary. An id already
        /// present keeps counting past it.
        /// </summary>
        const int NoteCap = 512;

        /// <summary>
        /// Static, so the greeted count is shared by every PlantGlint and outlives a destroyed
        /// component. ResetForRestart does not zero it.
        /// </summary>
        public static readonly VolunteerSession Session = new VolunteerSession();

        SiteBootstrap bootstrap;
        SiteController controller;
        /// <summary>
        /// Set only in Attach. Update, Tick and OnPlantCreated use it without a null check, so
        /// Attach is the required way to create the component.
        /// </summary>
        VolunteerWatch<PlantVisual> watch;
        /// <summary>
        /// Holds one delegate for InView, so Next receives the same delegate every frame rather
        /// than a new one per call.
        /// </summary>
        Func<Vector3, bool> inView;
        /// <summary>
        /// Assigned in Step just before each Next call. InView reads it, so InView depends on that
        /// assignment having happened.
        /// </summary>
        Camera viewCamera;
        ParticleSystem particles;
        GameObject particleRoot;
        /// <summary>
        /// Unscaled time after which the sparkle may be switched off. Zero means no sparkle is
        /// pending, and Tick treats any other value as work to do.
        /// </summary>
        float particlesEndAt;
        /// <summary>
        /// Set by Hold. While true, the sparkle stays paused and Step does not switch it off, even
        /// past particlesEndAt.
        /// </summary>
        bool held;
        AudioSource[] voices;
        /// <summary>
        /// Round-robin index into voices.
        /// </summary>
        int nextVoice;

        /// <summary>
        /// Cell, species and native flag captured when a sprout is accepted, so VolunteerGreeted
        /// can report them later. An entry is removed on greeting, and the whole map is cleared
        /// once nothing waits.
        /// </summary>
        readonly Dictionary<string, (string Cell, string Species, bool Native)> volunteerMeta
            = new Dictionary<string, (string Cell, string Species, bool Native)>();
        /// <summary>
        /// Reused buffers for Sparkle. customData holds the per-particle stamps built during
        /// emission, and particleData receives the system's whole Custom1 stream.
        /// </summary>
        readonly List<Vector4> customData = new List<Vector4>(64);
        readonly List<Vector4> particleData = new List<Vector4>(96);
        /// <summary>
        /// A fixed seed makes positions, sizes, pitches and volumes follow the same sequence on
        /// every run.
        /// </summary>
        readonly System.Random random = new System.Random(24301);
        /// <summary>
        /// Per-id counts for NoteFor of creations from a natural record versus a provisional
        /// prediction. They are recorded only while the watch is armed.
        /// </summary>
        readonly Dictionary<string, int> createdAsRecord = new Dictionary<string, int>();
        readonly Dictionary<string, int> createdAsPrediction = new Dictionary<string, int>();

        /// <summary>
        /// Read through PlantGlintLooks.ArgumentIndex with the flag name, a default of 0 and the
        /// number of looks. Sparkle indexes Looks with it directly.
        /// </summary>
        public int LookIndex = PlantGlintLooks.ArgumentIndex("-glintLook", 0, PlantGlintLooks.Looks.Length);
        /// <summary>
        /// Read the same way for the chime, with a default of 6 and the number of chimes.
        /// </summary>
        public int ChimeIndex = PlantGlintLooks.ArgumentIndex("-glintChime", 6, PlantGlintChime.Chimes.Length);
        /// <summary>
        /// When false, OnPlantCreated only records in QualifiedForTest whether each plant would
        /// qualify, and offers nothing.
        /// </summary>
        public bool FromWorld = true;

        /// <summary>
        /// Raised after a watched sprout is greeted, with its id, cell index, species and native
        /// flag. Here and direct Play calls never raise it.
        /// </summary>
        public event Action<string, string, string, bool> VolunteerGreeted;

        /// <summary>Counters for the measurement and for tests.</summary>
        public int Played { get; private set; }

        /// <summary>
        /// Chimed counts every Chime call. Sounded counts only the calls that actually played a
        /// clip. Offered counts sprouts the watch accepted.
        /// </summary>
        public int Chimed { get; private set; }
        public int Sounded { get; private set; }
        /// <summary>
        /// The point of the last Play, including the Lift that callers add before calling it.
        /// </summary>
        public Vector3 LastAt { get; private set; }
        public string LastVolunteer { get; private set; }
        public int Offered { get; private set; }

        /// <summary>Whether a sprout is waiting to be greeted.</summary>
        public bool WaitsFor(string id) => watch != null && watch.WaitsFor(id);

        /// <summary>Identify why a plant was greeted or ignored; diagnostic only.</summary>
        public string NoteFor(string id)
        {
            if (id == null) return "no id";
            int fromRecord = createdAsRecord.TryGetValue(id, out int r) ? r : 0;
            int fromPrediction = createdAsPrediction.TryGetValue(id, out int p) ? p : 0;
            string m = $"created {fromRecord} time(s) from a record, ";
            m += $"{fromPrediction} from a prediction; ";
            m += "the watch: ";
            // A stored refusal takes precedence. An id offered without one was either queued (and
            // perhaps greeted), or refused without a stored reason: not natural, neither armed nor
            // forced, or past the refusal bound.
            m += watch?.RefusalOf(id) ?? (watch != null && watch.WasOffered(id) ? "seen before: taken, or refused while disarmed" : "never asked");
            return m;
        }

        /// <summary>Whether each plant created outside the world qualifies, for tests.</summary>
        public readonly Dictionary<string, bool> QualifiedForTest = new Dictionary<string, bool>();

        /// <summary>The session restarted: every sprout is asked again.</summary>
        public void ResetForRestart()
        {
            // Clears the offered ids, the queue and the refusals so every id can be asked about
            // again. The static session count and the counters keep their values.
            watch?.ResetOffered();
            volunteerMeta.Clear();
            createdAsRecord.Clear();
            createdAsPrediction.Clear();
        }

        /// <summary>
        /// The queue is cleared before Arm(false), because disarming alone keeps forced entries.
        /// With nothing pending, Tick re-arms only on a frame where the full SiteShows check runs.
        /// </summary>
        public void ForgetWaitingForTest() { watch?.ClearWaiting(); watch?.Arm(false); volunteerMeta.Clear(); }

        public int Waiting => watch?.Waiting ?? 0;
        public bool Armed => watch?.Armed ?? false;

        /// <summary>Sparkle particles alive right now, and whether the sparkle is on.</summary>
        public int Particles => particles != null && particleRoot.activeSelf ? particles.particleCount : 0;
        public bool SparkleOn => particleRoot != null && particleRoot.activeSelf;

        public static PlantGlint Attach(SiteBootstrap bootstrap, SiteController controller)
        {
            // The glint lives on a child of the bootstrap, so it is destroyed with it.
            var glint = new GameObject("Plant glint").AddComponent<PlantGlint>();
            glint.transform.SetParent(bootstrap.transform, false);
            glint.bootstrap = bootstrap;
            glint.controller = controller;
            // The forced rule: a native plant in the yard of an unwon tutorial backyard is greeted
            // even when disarmed, past the cap or past the wait. It applies until the tutorial
            // progress has said "sprouted" for that tutorial.
            glint.watch = new VolunteerWatch<PlantVisual>(Session, cap: SessionGlints, gapSeconds: GapSeconds, waitSeconds: WaitSeconds, sproutSize: SproutSize, invasive: GlintInvasive, place: PlantAt, alwaysGreet: plant =>
            {
                // A null plant gives a null Status, so it is never forced.
                if (plant?.Status != "native") return false;

                Tutorial backyard = controller?.Tutorial;
                if (backyard == null || !backyard.IsBackyard || backyard.Won) return false;

                string cell = plant.Cell?.index;
                return cell != null && backyard.Site.yard.Contains(cell) && !Tutorials.TutorialProgress.Said(backyard.Id, "sprouted");
            });
            glint.inView = glint.InView;
            // Without a view at attach time the component never subscribes, so no world plant is
            // ever offered.
            if (bootstrap.View != null) bootstrap.View.PlantCreated += glint.OnPlantCreated;

            PlantGlintChime.Prepare(glint.ChimeIndex);
            return glint;
        }

        void OnDestroy()
        {
            // Unsubscribes so the view no longer calls into a destroyed component.
            if (bootstrap != null && bootstrap.View != null) bootstrap.View.PlantCreated -= OnPlantCreated;
        }

        /// <summary>
        /// The watch's place callback. A visual without a root counts as gone, which makes Next
        /// drop its entry. Otherwise the sparkle point sits Lift above the plant.
        /// </summary>
        static ValueTuple<bool, Vector3> PlantAt(PlantVisual visual)
        {
            if (visual == null || visual.Root == null) return (false, default);

            return (true, visual.Position + Vector3.up * Lift);
        }

        // ------------------------------------------------------------------ events

        void OnPlantCreated(string id, PlantVisual visual, PlantIndex.Plant source)
        {
            // Exceptions are logged and swallowed so they do not propagate into the view's
            // PlantCreated raise.
            try
            {
                if (!FromWorld)
                {
                    // A null id is skipped. Otherwise the last result for an id wins.
                    if (id != null) QualifiedForTest[id] = watch.Qualifies(source);
                    return;
                }

                // A prediction is not a shoot: it is counted for the note, but never offered.
                bool provisional = bootstrap.View != null && bootstrap.View.IsProvisional(id);
                // Counted only while armed, and only for natural or provisional plants. A null id
                // is never counted, and Offer refuses it.
                if (id != null && watch.Armed && (source?.Natural == true || provisional))
                {
                    Dictionary<string, int> bucket = provisional ? createdAsPrediction : createdAsRecord;
                    // An id already present keeps counting. A new id is added only while the
                    // bucket holds fewer than NoteCap ids, so the 513th distinct id is not
                    // recorded.
                    if (bucket.TryGetValue(id, out int previous))
                        bucket[id] = previous + 1;
                    else if (bucket.Count < NoteCap)
                        bucket[id] = 1;
                }
                // A provisional plant returns before Offer, so its id stays unasked and a later
                // real creation can still be offered.
                if (provisional) return;

                // Offer returns true only for an id never asked about before that passes arming,
                // cap and qualification. Only then are its metadata kept and Offered incremented.
                if (watch.Offer(id, source, visual, Time.unscaledTime))
                {
                    volunteerMeta[id] = (source?.Cell?.index,
                                         source?.Species,
                                         source?.Status == "native");
                    Offered++;
                }
            }
            catch (Exception error) { Debug.LogException(error); }
        }

        // ------------------------------------------------------------------ watching

        bool SiteShows()
        {
            WorldView view = bootstrap.View;
            // True only when the view exists with a world loaded, the site rather than the world
            // is shown, and the controller reports the site active. A camera controller must also
            // exist, and any director must be in Site mode and not traveling.
            return view != null
                && view.World != null
                && !view.ShowingWorld
                && controller != null && controller.SiteActive
                && bootstrap.CameraController != null
                && (bootstrap.Director == null
                    || (bootstrap.Director.Current == Globe.GameDirector.Mode.Site && !bootstrap.Director.Traveling));
        }

        /// <summary>Looking near enough that a sprout is a plant and not a speck.</summary>
        bool InView(Vector3 at)
        {
            // Viewport x and y run from 0 to 1 across the screen, and z is the depth in front of
            // the camera.
            Vector3 point = viewCamera.WorldToViewportPoint(at);
            // Points behind the camera, or less than one unit in front of it, are never in view.
            if (point.z <= 1f) return false;

            // The same scale the screen already zooms with, not a new yardstick of it.
            if (CameraControl.ViewZoom.DetailDistance(point.z) >= ViewMeters) return false;

            // Keeps a margin of 6% at the left and right and 8% at the top and bottom. For
            // example, a point at x 0.05 or y 0.95 keeps waiting.
            return point.x > 0.06f && point.x < 0.94f && point.y > 0.08f && point.y < 0.92f;
        }

        // ------------------------------------------------------------------ measurement

        /// <summary>On for the measurement harness only: the real path takes no clock.</summary>
        public static bool Measure;
        /// <summary>
        /// Call counts, stopwatch ticks and bytes allocated on this thread by Tick, split by
        /// whether a sparkle or a waiting sprout was pending before the call.
        /// </summary>
        public (int Invocations, long Ticks, long Bytes) Idle, Busy;
        /// <summary>
        /// Optional buffer supplied by the caller. The first idle calls store their tick counts in
        /// it, up to its length.
        /// </summary>
        public long[] IdleSamples;

        void Update()
        {
            if (!Measure) { Tick(); return; }
            // Busy is judged before Tick runs, so a call that ends the sparkle still counts as
            // busy.
            bool busy = particlesEndAt != 0f || watch.Waiting > 0;
            long start = Stopwatch.GetTimestamp(), bytes = GC.GetAllocatedBytesForCurrentThread();
            Tick();
            long ticks = Stopwatch.GetTimestamp() - start, allocated = GC.GetAllocatedBytesForCurrentThread() - bytes;
            if (busy) { Busy = (Busy.Invocations + 1, Busy.Ticks + ticks, Busy.Bytes + allocated); return; }
            // The index is the idle count before this call, so samples fill from slot 0.
            if (IdleSamples != null && Idle.Invocations < IdleSamples.Length) IdleSamples[Idle.Invocations] = ticks;
            Idle = (Idle.Invocations + 1, Idle.Ticks + ticks, Idle.Bytes + allocated);
        }

        void Tick()
        {
            // The cheap exit: nothing waiting, no sparkle pending, and the arming matching what
            // SiteShowsCheap reports. On fourteen frames in fifteen it echoes Armed, so while idle
            // the full site check runs only every fifteenth frame.
            if (watch.Waiting == 0 && particlesEndAt == 0f && watch.Armed == SiteShowsCheap()) return;

            using (PerfMarkers.PlantGlint.Auto()) Step();
        }

        /// <summary>Whether the site is on screen, asked once in fifteen frames while nothing waits.</summary>
        bool SiteShowsCheap() => Time.frameCount % 15 != 0 ? watch.Armed : SiteShows();

        /// <summary>
        /// Re-arms from the full site check, retires a finished sparkle, then greets at most one
        /// waiting sprout.
        /// </summary>
        void Step()
        {
            float now = Time.unscaledTime;
            // Disarming here drops every unforced waiting sprout.
            watch.Arm(SiteShows());
            // Setting particlesEndAt back to zero is what lets Tick take its cheap exit again.
            if (particlesEndAt != 0f && !held && now >= particlesEndAt)
            {
                particlesEndAt = 0f;
                particleRoot.SetActive(false);
            }
            // Forced sprouts stay queued while disarmed, but Next hands nothing out until the
            // watch is armed again.
            if (watch.Waiting == 0 || !watch.Armed)
            {
                if (watch.Waiting == 0 && volunteerMeta.Count > 0) volunteerMeta.Clear();
                return;
            }

            // While the coach is busy on screen, the sprout waits.
            Hud coach = bootstrap.Interface;
            // Returning here keeps the sprout queued. Unforced entries may still expire on a later
            // Next if the coach stays busy past WaitSeconds.
            if (coach != null && coach.CoachBusyForGlint) return;

            viewCamera = bootstrap.CameraController.GetComponent<Camera>();
            if (viewCamera == null) return;

            // Next applies the gap, expiry, cap and view tests, and removes the entry it returns.
            if (watch.Next(inView, now, out PlantVisual plant, out string id, out Vector3 at))
            {
                LastVolunteer = id;
                // An id without metadata yields default values: a null cell and species, and
                // false.
                volunteerMeta.TryGetValue(id, out var meta);
                volunteerMeta.Remove(id);
                Play(at, plant);
                VolunteerGreeted?.Invoke(id, meta.Cell, meta.Species, meta.Native);
            }
            if (watch.Waiting == 0 && volunteerMeta.Count > 0) volunteerMeta.Clear();
        }

        /// <summary>Offers a plant to the watch as a fresh native sprout, for tests.</summary>
        public bool OfferForTest(string id)
        {
            // Builds a synthetic natural native plant of growth 1 for an existing visual. Growth 1
            // is within SproutSize, so the plant can pass Qualifies.
            var visual = bootstrap.View?.PlantOf(id);
            if (visual == null) return false;

            // The cell the site's own record has for it.
            string site = null;
            // Searches the controller's world data for the cell whose residents include this id.
            // The cell's property name becomes the reported cell, or null if no cell matches.
            var cells = controller?.World?["cells"] as JObject;
            if (cells != null)
            {
                foreach (var property in cells.Properties())
                {
                    foreach (JObject resident in SiteRules.Residents(property.Value))
                    {
                        if ((string)resident["id"] == id)
                        {
                            site = property.Name;
                            break;
                        }
                    }
                    // The inner break leaves only the resident loop, so this stops the cell loop
                    // as well.
                    if (site != null) break;
                }
            }

            var plant = new PlantIndex.Plant
            {
                Id = id, Species = visual.Species, Natural = true, Growth = 1, Status = "native",
            };
            // Offer still applies the once-per-id rule, arming, the cap and the forced test.
            bool offered = watch.Offer(id, plant, visual, Time.unscaledTime);
            if (offered) volunteerMeta[id] = (site, visual.Species, true);
            return offered;
        }

        // ------------------------------------------------------------------ the playing

        /// <summary>Plays a glint at the selected plant, the selected cell or the view's middle, and says where.</summary>
        public string Here()
        {
            // Starts at the camera controller's target, or the origin without one. The selected
            // plant is preferred, then the selected cell.
            Vector3 at = bootstrap.CameraController != null ? bootstrap.CameraController.Target : Vector3.zero;
            string where = "Glint played at the view's middle";

            var plant = bootstrap.View?.PlantOf(controller?.SelectedResidentId);
            if (plant != null && plant.Root != null)
            {
                at = plant.Position;
                where = $"Glint played on the selected plant ({plant.Species})";
            }
            else if (controller?.SelectedCell is { } cell)
            {
                // The cell is set on the ground height at its position.
                at = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
                where = $"Glint played at hex {cell.index}";
            }

            // Plays with a null plant, raises no VolunteerGreeted, and leaves the watch and the
            // session count untouched.
            Play(at + Vector3.up * Lift, null);
            return where + (controller == null || !controller.SoundOn ? " (sound is off: no chime)" : "");
        }

        public void Play(Vector3 at, PlantVisual plant)
        {
            // Callers pass the final point, Lift included.
            Played++;
            LastAt = at;
            Sparkle(at);
            Chime(at);
        }

        void Sparkle(Vector3 at)
        {
            // The camera is on its own rig, as everywhere else in this scene.
            Camera camera = bootstrap.CameraController != null
                ? bootstrap.CameraController.GetComponent<Camera>() : Camera.main;
            // Without any camera nothing is shown, but Play still calls Chime afterwards.
            if (camera == null) return;

            EnsureParticles();
            // The system is started only when it is switched on. A sparkle already running just
            // receives more particles.
            if (!particleRoot.activeSelf)
            {
                particleRoot.SetActive(true);
                particles.Play();
            }
            // A held sparkle stays paused even as new particles arrive.
            if (held) particles.Pause();

            // Scaled by the camera's distance, so the sparkle reads about the same size at any zoom.
            float scale = Mathf.Clamp(CameraControl.ViewZoom.DetailDistance(Vector3.Distance(camera.transform.position, at)), 6f, 140f) * 0.03f;
            var look = PlantGlintLooks.Looks[LookIndex];
            Vector3 right = camera.transform.right;

            int before = particles.particleCount;
            float lifetime = 0f;

            // Each sprite's twinkles are staggered by their start; the custom data carries the
            // shape, where in its life each one begins, and a random phase.
            foreach (var sprite in look.Sprites)
            {
                for (int index = 0; index < sprite.Count; index++)
                {
                    float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                    // The square root of a uniform number spreads the points evenly over a disc of
                    // radius Spread times scale, instead of bunching them at its centre.
                    float reach = sprite.Spread * scale * Mathf.Sqrt((float)random.NextDouble());
                    Vector3 spread = new Vector3(
                        Mathf.Cos(angle) * reach,
                        sprite.Height * scale + (float)(random.NextDouble() - 0.5) * sprite.Spread * scale * 0.6f,
                        Mathf.Sin(angle) * reach);
                    // A sideways drift along the camera's right, up to half of Drift times scale
                    // either way.
                    Vector3 settle = right * (float)(random.NextDouble() - 0.5) * sprite.Drift * scale;
                    // Each particle of a sprite begins Stagger later than the one before. For
                    // example, with Start 0.1, Stagger 0.05 and Seconds 0.5, index 2 starts at 0.2
                    // and ends at 0.7.
                    float start = sprite.Start + index * sprite.Stagger, end = start + sprite.Seconds;
                    lifetime = Mathf.Max(lifetime, end);

                    particles.Emit(new ParticleSystem.EmitParams
                    {
                        position = at + spread,
                        velocity = Vector3.up * sprite.Rise * scale / Mathf.Max(0.1f, sprite.Seconds) + settle,
                        startSize = sprite.Size * scale * (1f + ((float)random.NextDouble() - 0.5f) * sprite.SizeJitter),
                        startLifetime = end, startColor = sprite.Color, applyShapeToPosition = false,
                    }, 1);
                    // x is the shape, y the fraction of life at which the particle begins (0.2 /
                    // 0.7 ≈ 0.29 in the example above), z a constant 1, and w a random phase. The
                    // stamps follow the emission order.
                    customData.Add(new Vector4((int)sprite.Shape, start / end, 1f, (float)random.NextDouble()));
                }
            }

            // The custom data is read, stamped for the new particles, and written back whole.
            var data = particleData;
            particles.GetCustomParticleData(data, ParticleSystemCustomData.Custom1);
            // The stamps go into the last made entries of the stream. With 90 particles before, 12
            // asked for and a limit of 96, made is 6 and only the first 6 stamps are used.
            int made = Mathf.Clamp(particles.particleCount - before, 0, Mathf.Min(customData.Count, data.Count));
            int base_ = data.Count - made;
            for (int index = 0; index < made; index++) data[base_ + index] = customData[index];
            particles.SetCustomParticleData(data, ParticleSystemCustomData.Custom1);
            // Cleared so that stamps never carry over to the next glint.
            customData.Clear();

            // The end time only moves later, with a quarter second of margin after the longest
            // lifetime, so overlapping glints keep the sparkle on until the last one finishes.
            particlesEndAt = Mathf.Max(particlesEndAt, Time.unscaledTime + lifetime + 0.25f);
            // Warns when a glint asks for more particles than the system can hold.
            if (before + look.Count > particles.main.maxParticles)
                Debug.LogWarning($"Plant glint: {before + look.Count} particles asked for, {particles.main.maxParticles} at most.");
        }

        void EnsureParticles()
        {
            // Built lazily on the first sparkle, then reused.
            if (particles != null) return;

            particleRoot = new GameObject("Plant glint sparkle");
            particleRoot.transform.SetParent(transform, false);
            // It starts inactive and cleared. Emission and shape are turned off below, so
            // particles appear only through Emit.
            particleRoot.SetActive(false);
            particles = particleRoot.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = particles.main;
            // Looping keeps the system playing between glints. World space keeps emitted particles
            // where they were placed.
            main.loop = true;
            main.duration = 5f;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            // The limit of 96 matches particleData's initial capacity.
            main.maxParticles = 96;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // Particles keep ageing while off-screen, so the end time computed in Sparkle stays
            // meaningful.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var emission = particles.emission;
            emission.enabled = false;
            var shape = particles.shape;
            shape.enabled = false;

            var render = particleRoot.GetComponent<ParticleSystemRenderer>();
            render.renderMode = ParticleSystemRenderMode.Billboard;
            render.alignment = ParticleSystemRenderSpace.View;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = false;
            render.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            render.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Caps each billboard at half the viewport's size.
            render.maxParticleSize = 0.5f;
            // What the shader reads: position, color, UV, the custom data and the particle's age.
            render.SetActiveVertexStreams(new List<ParticleSystemVertexStream> {
                ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV, ParticleSystemVertexStream.Custom1XYZW,
                ParticleSystemVertexStream.AgePercent });
            var shader = Resources.Load<Shader>("Glint/PlantGlint");
            if (shader == null) Debug.LogError("Plant glint: the shader Resources/Glint/PlantGlint.shader is missing from the build.");
            // A fallback shows the error shader if the asset is missing.
            render.sharedMaterial = new Material(shader != null ? shader : Shader.Find("Hidden/InternalErrorShader"))
            {
                name = "Plant glint",
            };
            // The look's shared gain is set once, at creation.
            render.sharedMaterial.SetFloat("_Intensity", PlantGlintLooks.Gain);
        }

        /// <summary>Pauses the sparkle, or lets it run on.</summary>
        public void Hold(bool on)
        {
            // The flag is stored even before the system exists, so the first Sparkle pauses at
            // once.
            held = on;
            if (particles == null) return;
            // Resuming plays only an active system, so an ended sparkle is not restarted.
            if (on) particles.Pause();
            else if (particleRoot.activeSelf) particles.Play();
        }

        /// <summary>Simulates the sparkle's particles by themselves, without moving the game clock.</summary>
        public void StepSparkle(float seconds)
        {
            // Advances the particles by exactly the given seconds without restarting them. It
            // works while held and does nothing when the sparkle is off.
            if (particles != null && particleRoot.activeSelf) particles.Simulate(seconds, true, false, false);
        }

        void Chime(Vector3 at)
        {
            Chimed++;
            // The sparkle shows whether or not the sound is on.
            if (controller == null || !controller.SoundOn || !controller.SiteActive) return;

            if (voices == null) voices = MakeVoices();
            // With no clip nothing plays, and Sounded stays unchanged.
            AudioClip clip = PlantGlintChime.Clip(ChimeIndex, PlantGlintChime.NextTake());
            if (clip == null) return;

            Sounded++;
            AudioSource voice = voices[nextVoice];
            // Alternates between the two voices.
            nextVoice = (nextVoice + 1) % voices.Length;

            voice.transform.position = at;
            // A slight random pitch and volume, so repeated chimes do not sound the same.
            voice.pitch = 1f + ((float)random.NextDouble() - 0.5f) * 0.016f;
            // A volume offset of ±1.5 dB is turned into a factor by 10^(dB/20), from about 0.84 to
            // 1.19.
            voice.PlayOneShot(clip, Mathf.Pow(10f, ((float)random.NextDouble() - 0.5f) * 3f / 20f));
        }

        AudioSource[] MakeVoices()
        {
            // Two, not one: a chime still ringing as the next begins must sound both.
            var all = new AudioSource[2];

            for (int i = 0; i < all.Length; i++)
            {
                var voice = new GameObject($"Plant glint chime {i + 1}");
                voice.transform.SetParent(transform, false);
                var source = voice.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // Mostly positional, with a quarter of the chime heard as 2D.
                source.spatialBlend = 0.75f;
                source.dopplerLevel = 0f;
                source.spread = 60f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                // Logarithmic rolloff keeps the chime at full volume within 30 units and fades it
                // out to 250.
                source.minDistance = 30f;
                source.maxDistance = 250f;
                all[i] = source;
            }

            return all;
        }
    }

    /// <summary>
    /// A mutable counter shared by reference. VolunteerWatch increments Greeted and compares it
    /// with its cap.
    /// </summary>
    public sealed class VolunteerSession
    {
        /// <summary>Plants greeted this session.</summary>
        public int Greeted;
    }

    /// <summary>Queues newly created sprouts and hands them out one at a time as they come into view, within the session's cap.</summary>
    public sealed class VolunteerWatch<T> where T : class
    {
        readonly VolunteerSession session;
        readonly int cap;
        readonly int sproutSize;
        readonly float gapSeconds;
        readonly float waitSeconds;
        readonly bool invasive;
        readonly Func<T, ValueTuple<bool, Vector3>> place;
        readonly Func<PlantIndex.Plant, bool> alwaysGreet;

        /// <summary>
        /// When the queue is full, Offer drops the oldest entry, forced or not, to admit the new
        /// one.
        /// </summary>
        public const int MaxWaiting = 32;

        /// <summary>
        /// Kept in offer order. Next scans from the front, so the oldest sprout in view is greeted
        /// first.
        /// </summary>
        readonly List<(string Id, T Item, float Since, bool Forced)> waiting = new List<(string, T, float, bool)>(MaxWaiting);
        /// <summary>
        /// Every id passed to Offer since the last reset, accepted or refused. It makes each id a
        /// one-time question.
        /// </summary>
        readonly HashSet<string> offered = new HashSet<string>();
        /// <summary>
        /// Negative infinity lets the first greeting pass the gap test at any time.
        /// </summary>
        float lastGreeted = float.NegativeInfinity;

        /// <summary>What a sprout was refused for, so a trial ending in silence says which condition was missed.</summary>
        readonly Dictionary<string, (string Reason, float Growth, string Status, bool Forced, int GreetedAt)> refusals
            = new Dictionary<string, (string, float, string, bool, int)>();

        public VolunteerWatch(VolunteerSession session, int cap, float gapSeconds, float waitSeconds,
            int sproutSize, bool invasive, Func<T, (bool, Vector3)> place,
            Func<PlantIndex.Plant, bool> alwaysGreet = null)
        {
            // Stores the settings. The watch starts disarmed with nothing waiting.
            this.session = session;
            this.cap = cap;
            this.gapSeconds = gapSeconds;
            this.waitSeconds = waitSeconds;
            this.sproutSize = sproutSize;
            this.invasive = invasive;
            this.place = place;
            this.alwaysGreet = alwaysGreet;
        }

        /// <summary>The session restarted: what it asked of the last one no longer stands.</summary>
        public void ResetOffered() { offered.Clear(); waiting.Clear(); refusals.Clear(); }

        /// <summary>What a planting that was never asked about was, and what closed the question.</summary>
        public string RefusalOf(string id)
        {
            // Null for a null id, or for an id with no stored reason.
            if (id == null || !refusals.TryGetValue(id, out var refusal)) return null;

            // Example: "no volunteer (growth 3, status native, forced False, greeted 2)".
            return $"{refusal.Reason} (growth {refusal.Growth}, status {refusal.Status ?? "none"}, forced {refusal.Forced}, greeted {refusal.GreetedAt})";
        }

        /// <summary>Whether this id was ever offered this session, whatever closed the question.</summary>
        public bool WasOffered(string id) => id != null && offered.Contains(id);

        /// <summary>
        /// The offered ids are kept, so cleared ids cannot be offered again until ResetOffered.
        /// </summary>
        public void ClearWaiting() => waiting.Clear();

        public int Waiting => waiting.Count;
        public bool Armed { get; private set; }

        public bool WaitsFor(string id)
        {
            // A linear scan, bounded by MaxWaiting.
            foreach (var entry in waiting) if (entry.Id == id) return true;
            return false;
        }

        /// <summary>
        /// A natural, newly appearing plant no larger than sproutSize, and not invasive unless
        /// allowed. With a sproutSize of 2, growth 2 passes and growth 3 fails.
        /// </summary>
        public bool Qualifies(PlantIndex.Plant plant) =>
            plant != null && plant.Natural && !plant.PreExisting && plant.Growth <= sproutSize
            && (invasive || plant.Status != "invasive");

        /// <summary>Disarming drops the waiting sprouts that are not forced.</summary>
        public void Arm(bool on)
        {
            // Repeated calls with the same value do nothing.
            if (on == Armed) return;
            Armed = on;
            // Forced entries survive disarming.
            if (!on) waiting.RemoveAll(entry => !entry.Forced);
        }

        /// <summary>Offers a created sprout for later greeting; each id is asked about once.</summary>
        public bool Offer(string id, PlantIndex.Plant plant, T item, float now)
        {
            if (id == null) return false;
            // A second offer of the same id is refused, whatever happened to the first.
            if (!offered.Add(id)) return false;   // already asked about this one

            // The forced test runs first and lets a plant past both the arming and the cap.
            // Qualifies still applies, so a forced plant that is not a qualifying sprout is
            // refused.
            bool forced = alwaysGreet != null && alwaysGreet(plant);
            // The first failing check names the refusal, in this order: arming, cap,
            // qualification.
            string refusal = !Armed && !forced ? "not armed"
                : !forced && session.Greeted >= cap ? "the session's glints are spent"
                : !Qualifies(plant) ? "no volunteer"
                : null;
            if (refusal != null)
            {
                // Only natural plants remember why, and only up to a bound.
                if (plant != null && plant.Natural && (Armed || forced) && refusals.Count < 512)
                    refusals[id] = (refusal, plant.Growth, plant.Status, forced, session.Greeted);
                return false;
            }
            if (waiting.Count >= MaxWaiting) waiting.RemoveAt(0);
            // The wait is measured from the offer time.
            waiting.Add((id, item, now, forced));
            return true;
        }

        /// <summary>Next waiting sprout to greet, if the gap since the last has passed, it is in view and the session allows; expired entries are removed.</summary>
        public bool Next(Func<Vector3, bool> inView, float now, out T item, out string id, out Vector3 at)
        {
            item = default; id = null; at = default;
            if (!Armed) return false;
            // Example: after a greeting at 10.0 with a gap of 1.6, 11.5 returns false and 11.6 may
            // greet.
            if (now - lastGreeted < gapSeconds) return false;

            for (int index = 0; index < waiting.Count; index++)
            {
                var entry = waiting[index];
                var (alive, position) = place(entry.Item);
                // A gone plant is dropped even if forced. An unforced one also expires once more
                // than waitSeconds have passed, so an entry offered at 100 is dropped only after
                // 400.
                if (!alive || (!entry.Forced && now - entry.Since > waitSeconds)) { waiting.RemoveAt(index--); continue; }
                // With the cap reached, unforced entries are dropped rather than kept.
                if (!entry.Forced && session.Greeted >= cap) { waiting.RemoveAt(index--); continue; }
                // An entry out of view keeps its place and its wait time.
                if (!inView(position)) continue;

                waiting.RemoveAt(index);
                // A forced greeting past the cap does not raise the count above cap.
                if (session.Greeted < cap) session.Greeted++;
                lastGreeted = now;
                item = entry.Item; id = entry.Id; at = position;
                return true;
            }
            return false;
        }
    }
}
